/*
 * Builds and parses the binary frames of a streaming speech-recognition WebSocket protocol, with
 * no socket or engine code of its own. Outgoing frames are a 4-byte header, a big-endian 4-byte
 * payload length and a gzip-compressed payload. The first frame carries the JSON setup request,
 * and the audio frames that follow carry pieces cut by ChunkPcmAudio from the PCM that
 * ExtractPcmFromWav pulls out of a WAV. Incoming frames go through ParseServerPacket, which
 * decompresses response payloads and decodes them as UTF-8. ExtractTranscript then pulls the
 * recognised text out of that JSON by plain string search. All members are static and share no
 * mutable state.
 */
using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// 火山引擎 BigModel ASR 协议层 —— 纯数据序列化/反序列化。
/// 注意：此类只负责 [4B头部 + 可选序列号 + 4B长度 + gzip数据] 帧的构建和解析，
/// 不涉及 WebSocket 连接或任何 Unity API。
/// </summary>
public static class VolcengineProtocol
{
    // 协议常量
    private const int PROTOCOL_VERSION = 0b0001;
    /// <summary>
    /// Header size is counted in 4-byte units, so one unit means the 4-byte header that BuildHeader
    /// writes and that ParseServerPacket assumes.
    /// </summary>
    private const int HEADER_SIZE_UNITS = 0b0001;

    /// <summary>
    /// Message types, flags, serialization and compression each fill one 4-bit nibble of the
    /// header, so every value here must stay within 0 to 15.
    /// </summary>
    private const int MESSAGE_TYPE_FULL_CLIENT_REQUEST = 0b0001;
    private const int MESSAGE_TYPE_AUDIO_ONLY_REQUEST = 0b0010;
    private const int MESSAGE_TYPE_FULL_SERVER_RESPONSE = 0b1001;
    private const int MESSAGE_TYPE_ERROR = 0b1111;

    private const int SERIALIZATION_NONE = 0b0000;
    private const int SERIALIZATION_JSON = 0b0001;
    private const int COMPRESSION_NONE = 0b0000;
    private const int COMPRESSION_GZIP = 0b0001;

    // ======================== 帧构建 ========================

    /// <summary>构建 4 字节协议头</summary>
    private static byte[] BuildHeader(int messageType, int messageTypeFlags, int serialization, int compression)
    {
        // Each byte packs two nibbles, high then low. For example, a gzip JSON full client request
        // gives 0x11, 0x10, 0x11, 0x00. The last byte is always zero.
        return new[]
        {
            (byte)((PROTOCOL_VERSION << 4) | HEADER_SIZE_UNITS),
            (byte)((messageType << 4) | messageTypeFlags),
            (byte)((serialization << 4) | compression),
            (byte)0
        };
    }

    /// <summary>client full request：[4B header][4B size][gzip JSON]</summary>
    public static byte[] BuildFullClientRequestFrame(string jsonPayload)
    {
        byte[] header = BuildHeader(MESSAGE_TYPE_FULL_CLIENT_REQUEST, 0, SERIALIZATION_JSON, COMPRESSION_GZIP);
        byte[] payload = GzipCompress(System.Text.Encoding.UTF8.GetBytes(jsonPayload));
        byte[] size = new byte[4];
        // The length counts the compressed bytes, not the original JSON, and is written
        // big-endian.
        WriteUInt32BE(size, 0, (uint)payload.Length);
        return ConcatBytes(header, size, payload);
    }

    /// <summary>client audio frame：[4B header][4B size][gzip audio]</summary>
    public static byte[] BuildAudioRequestFrame(byte[] pcmAudio, bool isFinal)
    {
        // No sequence number is written, so only this flag nibble marks the last audio frame. The
        // recognizer sets it on the final chunk alone.
        int flags = isFinal ? 0b0010 : 0b0000; // NEG_SEQUENCE = 最后一帧
        // Serialization none: the payload is raw PCM, only gzip-compressed.
        byte[] header = BuildHeader(MESSAGE_TYPE_AUDIO_ONLY_REQUEST, flags, SERIALIZATION_NONE, COMPRESSION_GZIP);
        byte[] payload = GzipCompress(pcmAudio);
        byte[] size = new byte[4];
        WriteUInt32BE(size, 0, (uint)payload.Length);
        return ConcatBytes(header, size, payload);
    }

    // ======================== 帧解析 ========================

    /// <summary>解析 server 返回的帧</summary>
    public static VolcengineServerPacket ParseServerPacket(byte[] data, int offset, int length)
    {
        var view = new ReadOnlySpan<byte>(data, offset, length);
        // Fewer than 4 bytes cannot hold a header, so the frame is reported as Unknown rather than
        // read past its end.
        if (view.Length < 4)
            return new VolcengineServerPacket { type = VolcenginePacketType.Unknown };

        // Byte 0, which holds the version and header size, is not checked; the offsets below
        // assume a 4-byte header.
        int headerByte1 = view[1];
        int headerByte2 = view[2];
        int messageType = (headerByte1 >> 4) & 0x0F;
        int messageFlags = headerByte1 & 0x0F;
        int serialization = (headerByte2 >> 4) & 0x0F;
        int compression = headerByte2 & 0x0F;

        if (messageType == MESSAGE_TYPE_FULL_SERVER_RESPONSE)
        {
            // [4B header][4B seq][4B size][gzip JSON]
            if (view.Length < 12)
                return new VolcengineServerPacket { type = VolcenginePacketType.Unknown };

            int sequence = ReadInt32BE(data, offset + 4);
            uint size = ReadUInt32BE(data, offset + 8);
            int payloadStart = offset + 12;
            // The end is clamped to the bytes actually received. A declared size of 0xFFFFFFFF
            // casts to -1, so payloadEnd falls before payloadStart and the payload comes out
            // empty.
            int payloadEnd = Math.Min(payloadStart + (int)size, offset + length);

            byte[] rawPayload;
            if (payloadEnd > payloadStart)
            {
                byte[] tmp = new byte[payloadEnd - payloadStart];
                Buffer.BlockCopy(data, payloadStart, tmp, 0, tmp.Length);
                // 仅在有数据且标记为 GZIP 时解压
                if (compression == COMPRESSION_GZIP && tmp.Length > 0)
                    tmp = GzipDecompress(tmp);
                rawPayload = tmp;
            }
            else
            {
                rawPayload = Array.Empty<byte>();
            }

            string jsonStr = null;
            // Text is decoded only for JSON serialization; otherwise rawJson stays null, and the
            // recognizer skips Response packets without JSON.
            if (serialization == SERIALIZATION_JSON && rawPayload.Length > 0)
            {
                try { jsonStr = System.Text.Encoding.UTF8.GetString(rawPayload); }
                catch { }
            }

            // Flag values 0b0010 and 0b0011 both mark the last response, and the recognizer stops
            // reading once it sees isFinal.
            return new VolcengineServerPacket
            {
                type = VolcenginePacketType.Response,
                sequence = sequence,
                isFinal = (messageFlags == 0b0010 || messageFlags == 0b0011),
                rawJson = jsonStr,
                rawData = rawPayload,
            };
        }
        else if (messageType == MESSAGE_TYPE_ERROR)
        {
            // Error frames shorter than 12 bytes still report an error, with code 0, so the caller
            // fails instead of ignoring them.
            if (view.Length < 12)
                return new VolcengineServerPacket { type = VolcenginePacketType.Error, errorCode = 0, errorMessage = "Unknown server error" };

            int code = (int)ReadUInt32BE(data, offset + 4);
            // The message is plain UTF-8 with no compression. A length that overruns the frame, or
            // that casts to a negative number, leaves the message empty.
            int msgLen = (int)ReadUInt32BE(data, offset + 8);
            string msg = "";
            if (msgLen > 0 && offset + 12 + msgLen <= offset + length)
            {
                msg = System.Text.Encoding.UTF8.GetString(data, offset + 12, msgLen);
            }
            return new VolcengineServerPacket
            {
                type = VolcenginePacketType.Error,
                errorCode = code,
                errorMessage = msg,
            };
        }

        // Any other message type is returned as Unknown, and the recognizer ignores it.
        return new VolcengineServerPacket { type = VolcenginePacketType.Unknown };
    }

    // ======================== JSON 解析 ========================

    /// <summary>从响应 JSON 中提取转写文本。不依赖 System.Text.Json，使用字符串搜索解析。</summary>
    public static string ExtractTranscript(string json)
    {
        if (string.IsNullOrEmpty(json)) return "";
        string resultKey = "\"result\":";
        // The text is searched for only after the first "result": key. The text key must be
        // followed directly by a quote, with no whitespace, as in "text":"...".
        int resultStart = json.IndexOf(resultKey, StringComparison.Ordinal);
        if (resultStart < 0) return "";

        string textKey = "\"text\":\"";
        int textStart = json.IndexOf(textKey, resultStart + resultKey.Length, StringComparison.Ordinal);
        if (textStart < 0) return "";
        textStart += textKey.Length;

        // The text ends at the first quote that no backslash escapes.
        int textEnd = textStart;
        while (textEnd < json.Length && json[textEnd] != '"') textEnd += json[textEnd] == '\\' ? 2 : 1;
        // Without a closing quote nothing is returned, rather than a partial string. For example,
        // in a\"b" the escaped quote is stepped over and the text is a\"b before unescaping.
        if (textEnd >= json.Length) return "";

        return UnescapeJson(json.Substring(textStart, textEnd - textStart));
    }

    private static string UnescapeJson(string s)
    {
        // Only \", \\, \n, \r and \t are translated; any other escape is left as written.
        if (s.IndexOf('\\') < 0) return s;
        return s.Replace("\\\"", "\"").Replace("\\\\", "\\")
                 .Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t");
    }

    // ======================== WAV/PCM 工具 ========================

    /// <summary>从 WAV 文件中提取 PCM 数据（找到 "data" 块）</summary>
    public static byte[] ExtractPcmFromWav(byte[] wavData)
    {
        // Input that is too short or lacks a RIFF tag is returned unchanged, and the recognizer
        // then chunks it as if it were raw PCM.
        if (wavData.Length < 12) return wavData;
        if (ReadFourCC(wavData, 0) != "RIFF") return wavData;

        // Chunks start after the 12-byte RIFF header. In the recognizer's own WAV, the 16-byte fmt
        // chunk sits at offset 12 and the data chunk at 36, so the PCM starts at byte 44.
        int pos = 12;
        while (pos + 8 <= wavData.Length)
        {
            string chunkId = ReadFourCC(wavData, pos);
            uint size = ReadUInt32LE(wavData, pos + 4);
            int dataStart = pos + 8;
            // A data chunk whose size is all ones (unknown length, as streaming writers emit) runs
            // to the end of the input.
            if (chunkId == "data" && size == uint.MaxValue) size = (uint)(wavData.Length - dataStart);
            // This is computed as a long so that a huge size cannot overflow. A chunk that runs
            // past the input ends the search, and the whole WAV is returned.
            long dataEnd = dataStart + (long)size;
            if (dataEnd > wavData.Length) break;
            if (chunkId == "data")
            {
                byte[] pcm = new byte[size];
                Buffer.BlockCopy(wavData, dataStart, pcm, 0, (int)size);
                return pcm;
            }
            // A chunk with an odd size is followed by one pad byte, so the next chunk starts at an
            // even offset.
            pos = (int)dataEnd + (int)(size % 2);
        }
        return wavData;
    }

    /// <summary>将 PCM 字节数组按 durationMs 切块</summary>
    public static byte[][] ChunkPcmAudio(byte[] pcm, int durationMs = 200)
    {
        // 16kHz * 2 bytes(16-bit) = 32000 bytes/s, 200ms = 6400 bytes
        int bytesPerMs = 32;
        // The rate of 32 bytes per millisecond assumes 16 kHz, 16-bit mono audio. A duration of
        // zero or less still gives one-byte chunks.
        int chunkSize = Math.Max(1, durationMs * bytesPerMs);
        // Ceiling division: 10000 bytes in 6400-byte chunks gives 2 chunks, of 6400 and 3600
        // bytes.
        int count = (pcm.Length + chunkSize - 1) / chunkSize;
        var chunks = new byte[count][];
        for (int i = 0; i < count; i++)
        {
            int start = i * chunkSize;
            int end = Math.Min(start + chunkSize, pcm.Length);
            chunks[i] = new byte[end - start];
            Buffer.BlockCopy(pcm, start, chunks[i], 0, chunks[i].Length);
        }
        // Empty PCM still yields one empty chunk, so the caller always has a final frame to flag.
        return chunks.Length > 0 ? chunks : new[] { Array.Empty<byte>() };
    }

    // ======================== 字节序工具 ========================

    private static byte[] GzipCompress(byte[] data)
    {
        using (var ms = new MemoryStream())
        {
            // The gzip stream must be disposed before ToArray so that its trailer is flushed;
            // MemoryStream.ToArray still works after the stream is closed.
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: false))
                gz.Write(data, 0, data.Length);
            return ms.ToArray();
        }
    }

    private static byte[] GzipDecompress(byte[] data)
    {
        using (var ms = new MemoryStream(data))
        using (var gz = new GZipStream(ms, CompressionMode.Decompress))
        using (var result = new MemoryStream())
        {
            // Reads to the end of the gzip data, and corrupt input throws InvalidDataException.
            gz.CopyTo(result);
            return result.ToArray();
        }
    }

    private static void WriteUInt32BE(byte[] buffer, int offset, uint value)
    {
        // Writes big-endian, most significant byte first. For example, 6400 (0x1900) is written as
        // 00 00 19 00.
        buffer[offset] = (byte)((value >> 24) & 0xFF);
        buffer[offset + 1] = (byte)((value >> 16) & 0xFF);
        buffer[offset + 2] = (byte)((value >> 8) & 0xFF);
        buffer[offset + 3] = (byte)(value & 0xFF);
    }

    private static uint ReadUInt32BE(byte[] buffer, int offset)
    {
        return ((uint)buffer[offset] << 24) |
               ((uint)buffer[offset + 1] << 16) |
               ((uint)buffer[offset + 2] << 8) |
               (uint)buffer[offset + 3];
    }

    /// <summary>
    /// WAV chunk sizes are little-endian, unlike the frame fields.
    /// </summary>
    private static uint ReadUInt32LE(byte[] buffer, int offset)
    {
        return (uint)buffer[offset] |
               ((uint)buffer[offset + 1] << 8) |
               ((uint)buffer[offset + 2] << 16) |
               ((uint)buffer[offset + 3] << 24);
    }

    private static int ReadInt32BE(byte[] buffer, int offset)
    {
        // Values of 0x80000000 and above come back negative.
        uint val = ReadUInt32BE(buffer, offset);
        return (int)val;
    }

    private static string ReadFourCC(byte[] data, int offset)
    {
        // The caller must keep offset + 4 within the array.
        return System.Text.Encoding.ASCII.GetString(data, offset, 4);
    }

    private static byte[] ConcatBytes(byte[] a, byte[] b, byte[] c)
    {
        byte[] result = new byte[a.Length + b.Length + c.Length];
        Buffer.BlockCopy(a, 0, result, 0, a.Length);
        Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
        Buffer.BlockCopy(c, 0, result, a.Length + b.Length, c.Length);
        return result;
    }
}
