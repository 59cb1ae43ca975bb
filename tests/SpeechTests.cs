/*
 * Tests speech output end to end in Level 1: the sentence speak button, its speed button, falling
 * back to the device voice, assembling SSE audio, cancelling with Stop, and playing recorded word
 * clips. OpenSolvedStep registers and solves a one-step level. It then logs each OnAudioStarted,
 * noting which of the two audio sources is playing, and each OnPlaybackFinished.
 * SpeakSentenceAndWait clears that log, presses Speak and runs frames until playback finishes.
 * Clip lengths are checked against espeak-ng renderings of the same text and rate, measured by
 * SpokenSeconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StandInServices;
using UnityEngine;
using Xunit;
using static Level1Scene;

public class SpeechTests : GameTest
{
    private const string B = "Level1Canvas/SentenceBuilder";
    /// <summary>
    /// Each entry is either "started:" followed by the router's and the device source's isPlaying
    /// values, or "finished".
    /// </summary>
    private readonly List<string> _events = new List<string>();

    private static AudioSource RouterSource => GameManager.Instance.GetComponent<AudioSource>();
    /// <summary>
    /// DeviceSource is null when the TtsManager object has no AudioSource, which is why the started
    /// handler checks it.
    /// </summary>
    private static AudioSource DeviceSource => GameManager.Instance.GetComponentInChildren<TtsManager>().GetComponent<AudioSource>();

    /// <summary>Level 1 with step 1 solved, so that its speak panel shows.</summary>
    private void OpenSolvedStep(WordOption first = null)
    {
        // A custom first word replaces 我, so a test can attach a recorded clip to it.
        Register(Step("我是学生", null, new[] { first ?? Word("我", "wǒ"), Word("是", "shì"), Word("学生", "xué sheng") }));
        OpenScene(Name);
        EngineHost.RunFrame();
        Obj("GuideCanvas").SetActive(false);
        // The cards are clicked in sentence order before Verify, which leaves the speak panel
        // showing.
        foreach (var c in new[] { "我", "是", "学生" })
            EngineHost.Click(Obj(B + "/WordBankContainer").GetComponentsInChildren<WordCardUI>().First(w => w.Character == c)
                .transform.Find("SelectButton"));
        Click(B + "/VerifyButton");
        EngineHost.RunUntil(() => Active(B + "/SentenceSpeakPanel"));
        // The handlers are added only after solving, so any speech during the solve is never
        // logged.
        GameManager.Instance.Tts.OnAudioStarted += () => _events.Add("started:" + RouterSource.isPlaying + ":" + (DeviceSource != null && DeviceSource.isPlaying));
        GameManager.Instance.Tts.OnPlaybackFinished += () => _events.Add("finished");
    }

    private void SpeakSentenceAndWait()
    {
        _events.Clear();
        Click(B + "/SentenceSpeakPanel/SpeakButton");
        EngineHost.RunUntil(() => _events.Contains("finished"));
    }

    /// <summary>
    /// Returns the newest server request with exactly this text; Last throws if there is none.
    /// </summary>
    private static TtsRequest LastRequest(string text) => Server.State.TtsRequests.Last(r => r.Text == text);

    /// <summary>How long espeak-ng speaks the text at Volcengine's speech rate.</summary>
    private static float SpokenSeconds(string text, int speechRate)
    {
        string wav = Path.GetTempFileName();
        // Maps the speech rate to espeak-ng's words per minute: 0 gives 175 and 100 gives 350,
        // while -50 gives 87.5, which Math.Round's round-to-even rule makes 88.
        string wordsPerMinute = Math.Round(175 * (1 + speechRate / 100.0)).ToString();
        Process.Start("espeak-ng", new[] { "-v", "cmn", "-s", wordsPerMinute, "-w", wav, text }).WaitForExit();
        // Subtracts the 44-byte WAV header, then divides by 2 bytes per 16-bit sample and by 22050
        // samples per second.
        float seconds = (new FileInfo(wav).Length - 44) / 2f / 22050f;
        File.Delete(wav);
        return seconds;
    }

    [Fact]
    public void SpeakButtonPlaysTheCloudVoiceOnTheRoutersSource()
    {
        UseServices();
        OpenSolvedStep();
        SpeakSentenceAndWait();

        var request = LastRequest("我是学生");
        Assert.Equal("zh_female_shuangkuaisisi_uranus_bigtts", request.Speaker);
        // started:True:False means the router's source played and the device voice did not.
        Assert.Equal(new[] { "started:True:False", "finished" }, _events);
        float spoken = SpokenSeconds("我是学生", request.SpeechRate);
        Assert.InRange(RouterSource.clip.length, spoken - 0.05f, spoken + 0.15f);
    }

    [Fact]
    public void SpeedButtonCyclesAndReachesTheRequest()
    {
        UseServices();
        OpenSolvedStep();
        string label = B + "/SentenceSpeakPanel/SpeedButton/Label";
        Assert.Equal("x1", Text(label));

        var seen = new List<(string, int)>();
        // Each press moves the label from x1 to x2, then x.5, then back to x1, and the request
        // sent after each press carries 100, -50 and 0.
        foreach (var expected in new[] { ("x2", 100), ("x.5", -50), ("x1", 0) })
        {
            Click(B + "/SentenceSpeakPanel/SpeedButton");
            SpeakSentenceAndWait();
            seen.Add((Text(label), LastRequest("我是学生").SpeechRate));
        }
        Assert.Equal(new[] { ("x2", 100), ("x.5", -50), ("x1", 0) }, seen);
    }

    [Fact]
    public void DeviceVoiceSpeaksWhenTheCloudHasNoKeysOrAnswersAnError()
    {
        UseServices(keys: false);
        OpenSolvedStep();
        int requests = Server.State.TtsRequests.Count;
        SpeakSentenceAndWait();
        // Without keys, no request reaches the server and only the device source plays; its clip
        // must match espeak-ng's length at rate 0 to two decimal places.
        Assert.Equal(new[] { "started:False:True", "finished" }, _events);
        Assert.Equal(requests, Server.State.TtsRequests.Count);
        Assert.Equal(SpokenSeconds("我是学生", 0), DeviceSource.clip.length, 2);

        // With a key but an empty resource id, the request is sent and answered with an error, yet
        // the device voice still speaks.
        var cloud = GameManager.Instance.GetComponent<VolcengineTtsManager>().Set("_apiKey", "tts-key", "_resourceId", "");
        string error = null;
        cloud.OnError += e => error = e;
        SpeakSentenceAndWait();
        Assert.Equal(new[] { "started:False:True", "finished" }, _events);
        Assert.Contains("服务未开通", error);
        Assert.Equal("我是学生", LastRequest("我是学生").Text);
    }

    [Fact]
    public void WithoutEnginesOrTextSpeakingStillFinishes()
    {
        EngineHost.Build(() => new GameObject("GameManager").AddComponent<GameManager>());
        int finished = 0;
        GameManager.Instance.Tts.OnPlaybackFinished += () => finished++;
        // A bare GameManager without speech engines still raises OnPlaybackFinished once inside
        // Run.
        EngineHost.Run(() => GameManager.Instance.Tts.Speak("你好"));
        Assert.Equal(1, finished);

        UseServices();
        EngineHost.Reset(DataPath);
        EngineHost.Build(() => GameScenes.BuildGameManager());
        int requests = Server.State.TtsRequests.Count;
        GameManager.Instance.Tts.OnPlaybackFinished += () => finished++;
        // Whitespace-only text finishes without a request or any sound; finished is shared with
        // the first half, so it reaches 2.
        EngineHost.Run(() => GameManager.Instance.Tts.Speak("   "));
        EngineHost.RunFor(0.5f);
        Assert.Equal(2, finished);
        Assert.Equal(requests, Server.State.TtsRequests.Count);
        Assert.False(RouterSource.isPlaying);
    }

    [Fact]
    public void SseChunksJoinInOrderAndAnErrorFrameIsReported()
    {
        byte[] mp3 = StandInServices.Services.SpeakMp3("学生", 0);
        // The three base64 frames cover the whole MP3: for a length of 1000 they would take 333,
        // 333 and 334 bytes.
        int third = mp3.Length / 3;
        string Frame(int code, string message, string data) =>
            $"event: 352\ndata: {{\"code\":{code},\"message\":\"{message}\",\"data\":{(data == null ? "null" : "\"" + data + "\"")}}}\n\n";
        string sse = Path.Combine(DataPath, "reply.sse");
        // After the three audio frames, reply.sse ends with a frame carrying code 20000000 and
        // null data.
        File.WriteAllText(sse, Frame(0, "", Convert.ToBase64String(mp3, 0, third))
            + Frame(0, "", Convert.ToBase64String(mp3, third, third))
            + Frame(0, "", Convert.ToBase64String(mp3, 2 * third, mp3.Length - 2 * third))
            + Frame(20000000, "ok", null));
        string failing = Path.Combine(DataPath, "error.sse");
        File.WriteAllText(failing, Frame(45000000, "quota exceeded", null));

        EngineHost.Build(() => GameScenes.BuildGameManager());
        var cloud = GameManager.Instance.GetComponent<VolcengineTtsManager>().Set("_apiKey", "k", "_sseUrl", "file://" + sse);
        AudioClip clip = null;
        string error = null;
        cloud.OnAudioReady += c => clip = c;
        cloud.OnError += e => error = e;
        EngineHost.Run(() => GameManager.Instance.Tts.Speak("学生"));
        EngineHost.RunUntil(() => clip != null);
        Assert.InRange(clip.length, SpokenSeconds("学生", 0) - 0.05f, SpokenSeconds("学生", 0) + 0.15f);

        cloud.Set("_sseUrl", "file://" + failing);
        EngineHost.Run(() => GameManager.Instance.Tts.Speak("学生"));
        EngineHost.RunUntil(() => error != null);
        Assert.Equal("语音合成失败: code=45000000 quota exceeded", error);
    }

    [Fact]
    public void StopCancelsAReplyStillOnItsWay()
    {
        UseServices();
        EngineHost.Build(() => GameScenes.BuildGameManager());
        var cloud = GameManager.Instance.GetComponent<VolcengineTtsManager>();
        bool started = false;
        GameManager.Instance.Tts.OnAudioStarted += () => started = true;
        int requests = Server.State.TtsRequests.Count;

        EngineHost.Run(() => GameManager.Instance.Tts.Speak("我们一起学习中文"));
        Assert.True(cloud.IsSpeaking);
        // Stop comes right after Speak, while the request is still in flight; the test then waits
        // for the server to record the request and for two more seconds.
        EngineHost.Run(() => GameManager.Instance.Tts.Stop());
        EngineHost.RunUntil(() => Server.State.TtsRequests.Count > requests);
        var until = DateTime.UtcNow.AddSeconds(2);
        EngineHost.RunUntil(() => DateTime.UtcNow > until);

        Assert.False(started);
        Assert.False(cloud.IsSpeaking);
        Assert.False(RouterSource.isPlaying);
    }

    [Fact]
    public void RecordedClipsPlayThroughLocalAudioPlayerInsteadOfSpeech()
    {
        // 16000 samples at 16000 Hz make a one-second clip.
        var clip = AudioClip.Create("wo", 16000, 1, 16000, false);
        OpenSolvedStep(new WordOption("我", "wǒ") { audio = clip });
        var card = Obj(B + "/WordBankContainer").GetComponentsInChildren<WordCardUI>().First(w => w.Character == "我");
        Click(B + "/RedoButton");
        // Redo is pressed, and the test waits for any speech to end before clearing the log.
        EngineHost.RunUntil(() => !GameManager.Instance.GetComponentInChildren<TtsManager>().IsSpeaking);
        _events.Clear();

        EngineHost.Click(card.transform.Find("SelectButton"));
        var player = GameObject.Find("LocalAudioPlayer").GetComponent<AudioSource>();
        Assert.Same(clip, player.clip);
        Assert.Equal(1f, player.pitch);
        Assert.True(player.isPlaying);
        EngineHost.RunFor(0.5f);
        Assert.Empty(_events);

        // At pitch 2 the one-second clip lasts about half a second, so it is still playing at 0.45
        // s and has stopped by 0.55 s.
        LocalAudioPlayer.Play(clip, 2f);
        Assert.Equal(2f, player.pitch);
        EngineHost.RunFor(0.45f);
        Assert.True(player.isPlaying);
        EngineHost.RunFor(0.1f);
        Assert.False(player.isPlaying);
    }
}
