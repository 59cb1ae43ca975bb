/*
 * Tests the cloud service clients against hand-built frames, a local test server and file URLs.
 * The tests cover the binary frame protocol for speech recognition, WAV and PCM handling,
 * transcript extraction, how the chat manager reports errors, and cancelling a recording. Gzip,
 * Gunzip and Frame build and read the byte layouts that the protocol assertions compare against.
 * The chat and recording tests build the GameManager through GameScenes and reach the clients
 * through GameManager.Instance.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

public class ServiceClientTests : GameTest
{
    /// <summary>
    /// The inner using closes the GZipStream before ToArray, and closing is what writes the
    /// compressed tail; reading ms while the stream was still open would give incomplete data.
    /// </summary>
    private static byte[] Gzip(string text)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    private static string Gunzip(byte[] data, int offset)
    {
        using var gz = new GZipStream(new MemoryStream(data, offset, data.Length - offset), CompressionMode.Decompress);
        return new StreamReader(gz).ReadToEnd();
    }

    /// <summary>
    /// Builds a 12-byte header followed by the payload: the type goes in byte 1 and byte 3 stays
    /// zero, with the sequence in bytes 4 to 7 and the payload length in bytes 8 to 11, both
    /// big-endian. On a little-endian machine, Reverse turns 3 into 00 00 00 03.
    /// </summary>
    private static byte[] Frame(byte type, int sequence, byte[] payload)
    {
        var f = new byte[12 + payload.Length];
        f[0] = 0x11; f[1] = type; f[2] = 0x11;
        BitConverter.GetBytes(sequence).Reverse().ToArray().CopyTo(f, 4);
        BitConverter.GetBytes(payload.Length).Reverse().ToArray().CopyTo(f, 8);
        payload.CopyTo(f, 12);
        return f;
    }

    [Fact]
    public void ProtocolBuildsClientFramesAndParsesServerFrames()
    {
        var request = VolcengineProtocol.BuildFullClientRequestFrame("{\"a\":\"你好\"}");
        Assert.Equal(new byte[] { 0x11, 0x10, 0x11, 0x00 }, request.Take(4));
        // A client request has a 4-byte header, then a big-endian length covering everything after
        // the first 8 bytes, then the gzipped JSON.
        Assert.Equal(request.Length - 8, BitConverter.ToInt32(request.Skip(4).Take(4).Reverse().ToArray()));
        Assert.Equal("{\"a\":\"你好\"}", Gunzip(request, 8));
        Assert.Equal(0x20, VolcengineProtocol.BuildAudioRequestFrame(new byte[10], false)[1]);
        Assert.Equal(0x22, VolcengineProtocol.BuildAudioRequestFrame(new byte[10], true)[1]);

        var json = "{\"result\":{\"text\":\"她说：\\\"你好\\\\n\"}}";
        var partial = VolcengineProtocol.ParseServerPacket(Frame(0x91, 3, Gzip(json)), 0, 12 + Gzip(json).Length);
        Assert.Equal((VolcenginePacketType.Response, 3, false), (partial.type, partial.sequence, partial.isFinal));
        Assert.Equal(json, partial.rawJson);
        var final = VolcengineProtocol.ParseServerPacket(Frame(0x93, -4, Gzip("{}")), 0, 12 + Gzip("{}").Length);
        Assert.Equal((-4, true), (final.sequence, final.isFinal));

        // 20 is the 12-byte header plus the 8 bytes of "bad auth"; in an error frame, the error
        // code sits in the slot Frame uses for the sequence.
        var error = VolcengineProtocol.ParseServerPacket(Frame(0xF0, 45000001, Encoding.UTF8.GetBytes("bad auth")), 0, 20);
        Assert.Equal((VolcenginePacketType.Error, 45000001, "bad auth"), (error.type, error.errorCode, error.errorMessage));
        // The 3-byte frame ends inside the header and the 8-byte one ends before its size field,
        // so both parse as Unknown; the 6-byte error frame yields code 0 and a default message.
        Assert.Equal(VolcenginePacketType.Unknown, VolcengineProtocol.ParseServerPacket(new byte[] { 0x11, 0x91, 0x11 }, 0, 3).type);
        Assert.Equal(VolcenginePacketType.Unknown, VolcengineProtocol.ParseServerPacket(new byte[] { 0x11, 0x91, 0x11, 0, 0, 0, 0, 1 }, 0, 8).type);
        var shortError = VolcengineProtocol.ParseServerPacket(new byte[] { 0x11, 0xF0, 0, 0, 0, 0 }, 0, 6);
        Assert.Equal((VolcenginePacketType.Error, 0, "Unknown server error"), (shortError.type, shortError.errorCode, shortError.errorMessage));
    }

    [Fact]
    public void ProtocolReadsWavChunksPcmAndExtractsTranscripts()
    {
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(new byte[4]);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(4); w.Write(new byte[] { 1, 2, 3, 4 });
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, VolcengineProtocol.ExtractPcmFromWav(wav.ToArray()));
        // Offset 28 is the data chunk's size field: 12 bytes of RIFF header, then 12 for the LIST
        // chunk with its 3 bytes padded to 4, then 4 for "data". Setting that size to -1 still
        // yields the 4 bytes left in the file.
        wav.Position = 28; w.Write(-1);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, VolcengineProtocol.ExtractPcmFromWav(wav.ToArray()));
        var raw = new byte[] { 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9, 9 };
        // Input without a RIFF header comes back as the very same array.
        Assert.Same(raw, VolcengineProtocol.ExtractPcmFromWav(raw));

        // 20000 bytes split into three 6400-byte chunks plus the remaining 800; empty input still
        // yields one empty chunk.
        Assert.Equal(new[] { 6400, 6400, 6400, 800 }, VolcengineProtocol.ChunkPcmAudio(new byte[20000]).Select(c => c.Length));
        Assert.Equal(new[] { 0 }, VolcengineProtocol.ChunkPcmAudio(new byte[0]).Select(c => c.Length));

        Assert.Equal("第一行\n第二行", VolcengineProtocol.ExtractTranscript("{\"result\":{\"text\":\"第一行\\n第二行\"}}"));
        Assert.Equal("", VolcengineProtocol.ExtractTranscript("{\"text\":\"没有结果\"}"));
        Assert.Equal("", VolcengineProtocol.ExtractTranscript(null));
    }

    [Fact]
    public void ChatManagerReportsMissingKeysHttpErrorsAndEmptyChoices()
    {
        EngineHost.Build(() => GameScenes.BuildGameManager());
        var chat = GameManager.Instance.DeepSeek;
        // With no API key set, ChatSimpleAsync returns null while ChatAsync throws.
        Assert.Null(EngineHost.Wait(() => chat.ChatSimpleAsync("你好")));
        Assert.Throws<InvalidOperationException>(() => EngineHost.Wait(() => chat.ChatAsync("你好")));

        chat.Set("_apiKey", "chat-key", "_apiUrl", Server.BaseUrl + "/v1/missing");
        // An HTTP 404 from the test server becomes an exception whose message is also stored in
        // LastError, and IsBusy is cleared afterwards.
        var http = Assert.Throws<Exception>(() => EngineHost.Wait(() => chat.ChatAsync("你好")));
        Assert.StartsWith("DeepSeek API error (404)", http.Message);
        Assert.Equal(http.Message, chat.LastError);
        Assert.False(chat.IsBusy);

        string empty = Path.Combine(DataPath, "empty.json");
        File.WriteAllText(empty, "{\"choices\":[]}");
        chat.Set("_apiUrl", "file://" + empty);
        var none = Assert.Throws<Exception>(() => EngineHost.Wait(() => chat.ChatAsync("你好")));
        Assert.StartsWith("DeepSeek 返回了空的 choices", none.Message);

        // CleanContent drops the text before a fenced json block along with the fences, and it
        // trims surrounding whitespace.
        Assert.Equal("{\"passed\": true}", DeepSeekChatManager.CleanContent("好的：\n```json\n{\"passed\": true}\n```\n"));
        Assert.Equal("{\"passed\": false}", DeepSeekChatManager.CleanContent("  {\"passed\": false}  "));
    }

    [Fact]
    public void CancelRecordingStopsTheMicrophoneWithoutAResult()
    {
        UseServices();
        EngineHost.Build(() => GameScenes.BuildGameManager());
        var asr = GameManager.Instance.GetComponentInChildren<VolcengineAsrManager>();
        int events = 0;
        asr.OnResult += _ => events++;
        asr.OnError += (_, _) => events++;
        EngineHost.MicrophoneInput = new float[16000];

        asr.StartRecording();
        Assert.True(asr.IsRecording);
        Assert.True(Microphone.IsRecording(null));
        asr.CancelRecording();
        Assert.False(asr.IsRecording);
        Assert.False(Microphone.IsRecording(null));

        // Calling StopRecordingAndRecognize after a cancel, then running for a second, must raise
        // neither OnResult nor OnError and must leave IsProcessing false.
        EngineHost.Run(asr.StopRecordingAndRecognize);
        EngineHost.RunFor(1f);
        Assert.Equal(0, events);
        Assert.False(asr.IsProcessing);
    }
}
