/*
 * Drives Level3Scene: a street of NPC bubbles, and a dialogue with the grandpa that opens a
 * recorder-based sentence builder. The builder starts in voice mode and can switch to sentence
 * mode, where word cards fill the blanks. In voice mode a test sets the server's Transcript, feeds
 * synthesized speech through EngineHost.MicrophoneInput, stops the recording and reads the verdict
 * in the feedback panel. Tests also cover the error texts for no microphone, silence and a missing
 * chat key, the answer button after two wrong checks, and bubble timing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class Level3Tests : GameTest
{
    private const string C = "Level3Canvas";
    private const string B = C + "/RecorderView/SentenceBuilder";
    private const string Panel = C + "/Feedback/FeedbackPanel";
    private const string Feedback = Panel + "/FeedbackText";

    private void Open(bool keys = true)
    {
        // With keys false, each service gets an empty API key.
        UseServices(keys);
        Level3Scene.Register();
        OpenScene(Level3Scene.Name);
    }

    /// <summary>The key NPC's greeting, through to the recorder.</summary>
    private static void ToRecorder()
    {
        Click(C + "/StreetView/Npcs/grandpa/BubbleClick");
        Assert.True(Active(C + "/DialoguePanel"));
        ChooseFirst(C);
        Assert.Equal("是的。", Text(C + "/DialoguePanel/LineView/DialogueTextArea/CharText"));
        Click(C + "/DialoguePanel");
        Assert.Equal("我看见她了。", Text(C + "/DialoguePanel/LineView/DialogueTextArea/CharText"));
        Click(C + "/DialoguePanel");
        Assert.True(Active(B));
        EngineHost.RunFrame();
    }

    private static void Pick(params string[] words)
    {
        foreach (var w in words)
            EngineHost.Click(Obj(B + "/WordBankContainer").GetComponentsInChildren<WordCardUI>().First(c => c.Character == w)
                .transform.Find("SelectButton"));
    }

    private static void CheckRight()
    {
        Click(B + "/VerifyButton");
        // A pass is detected by the label turning to "Next", which can take several frames.
        EngineHost.RunUntil(() => Text(B + "/VerifyButton/Label") == "Next");
    }

    /// <summary>espeak-ng reading the sentence, at the recognizer's 16 kHz.</summary>
    private static float[] Recording(string sentence)
    {
        // The WAV is read as a 44-byte header followed by 16-bit samples taken to be at 22050 Hz.
        // These are resampled to 16 kHz by nearest lower index: 22050 source samples give 16000,
        // and output sample 1 reads source 1 (1.378 cut down). Dividing by 32768 maps each sample
        // into -1 to 1.
        string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        Process.Start("espeak-ng", new[] { "-v", "cmn", "-w", wav, sentence }).WaitForExit();
        byte[] bytes = File.ReadAllBytes(wav);
        File.Delete(wav);
        int count = (bytes.Length - 44) / 2;
        var samples = new float[count * 16000 / 22050];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = BitConverter.ToInt16(bytes, 44 + (int)(i * 22050L / 16000) * 2) / 32768f;
        return samples;
    }

    private static void Record(float[] heard)
    {
        // A null input stands for no microphone, so no recording starts and there is nothing to
        // stop.
        EngineHost.MicrophoneInput = heard;
        Click(B + "/VoiceInputButton");
        if (heard == null) return;
        Assert.Equal("Recording...Click to stop", Text(B + "/RecordText"));
        // The recorder runs for the clip's length plus 0.1 s, so 16000 samples of silence take 1.1
        // s.
        EngineHost.RunFor(heard.Length / 16000f + 0.1f);
        Click(B + "/VoiceInputButton");
        EngineHost.RunUntil(() => Active(Panel));
    }

    private static void Confirm()
    {
        Click(Panel + "/ConfirmButton");
        EngineHost.RunFor(0.6f);
    }

    /// <summary>Reads a sentence into the recorder, checks the verdict and confirms it.</summary>
    private static void Say(string sentence, string verdict)
    {
        Server.State.Transcript = sentence;
        // The audio is made without the final "。", while the feedback must quote the sentence in
        // full, period included.
        Record(Recording(sentence.TrimEnd('。')));
        Assert.StartsWith("你朗读的句子：\n" + sentence + "\n\n" + verdict, Text(Feedback));
        Confirm();
    }

    [Fact]
    public void SentenceModePlayThroughToLevelFour()
    {
        Open();
        ToRecorder();
        Assert.Equal("她穿___的衬衫。", Text(B + "/QuestionTitle"));
        // The builder starts in voice mode, so this switch shows the word bank and the button then
        // offers "Voice Mode".
        Click(B + "/ModeSwitchButton");
        Assert.Equal("Voice Mode", Text(B + "/ModeSwitchButton/Label"));

        Pick("蓝色");
        CheckRight();
        // A correct sentence is spoken with the grandpa's voice.
        Assert.Contains(Server.State.TtsRequests, r => r.Text == "她穿蓝色的衬衫。" && r.Speaker == "zh_male_grandpa");
        Click(B + "/VerifyButton");
        Assert.Equal("她的头发又___又___。", Text(B + "/QuestionTitle"));
        Assert.True(Active(B + "/SentenceSpeakPanel/SpeakButton") && Active(B + "/SentenceSpeakPanel/SpeedButton"));

        Pick("长", "黑");
        CheckRight();
        Click(B + "/VerifyButton");
        // Finishing the last step closes the recorder and goes back to the grandpa's dialogue.
        Assert.False(Active(C + "/RecorderView"));
        Assert.Equal("对，就是她！", Text(C + "/DialoguePanel/LineView/DialogueTextArea/CharText"));

        Click(C + "/DialoguePanel");
        Assert.True(Active(C + "/SummaryPanel"));
        GoNext(C, 3, "Level4Scene");
    }

    [Fact]
    public void VoiceModeRecordsRecognizesAndEvaluates()
    {
        Open();
        ToRecorder();
        Assert.Equal("Sentence Builder", Text(B + "/ModeSwitchButton/Label"));
        Assert.False(Active(B + "/WordBankContainer"));

        // A wrong color gets "Not quite." and the step stays the same.
        Say("她穿红色的衬衫。", "Not quite.");
        Assert.Equal("她穿___的衬衫。", Text(B + "/QuestionTitle"));

        Say("她穿蓝色的衬衫。", "Great!");
        Assert.Equal("她的头发又___又___。", Text(B + "/QuestionTitle"));

        // Silence after a pass is not a pass: the step stays.
        Record(new float[16000]);
        Assert.StartsWith("Recognition failed.", Text(Feedback));
        Confirm();
        Assert.Equal("她的头发又___又___。", Text(B + "/QuestionTitle"));

        Say("她的头发又长又黑。", "Great!");
        Assert.Equal("对，就是她！", Text(C + "/DialoguePanel/LineView/DialogueTextArea/CharText"));
    }

    [Fact]
    public void RecorderReportsNoMicrophoneSilenceAndAMissingChatKey()
    {
        Open();
        ToRecorder();

        Record(null);
        Assert.Equal("No microphone detected. Check your device and try again.\n(No microphone detected)", Text(Feedback));
        Confirm();

        Record(new float[16000]);
        Assert.Equal("Recognition failed. Please try again.\n(No valid speech recognized)", Text(Feedback));
        Confirm();

        // With the chat key cleared, a recorded answer gets the network error text instead of a
        // verdict.
        GameManager.Instance.DeepSeek.Set("_apiKey", "");
        Server.State.Transcript = "她穿蓝色的衬衫。";
        Record(Recording("她穿蓝色的衬衫"));
        Assert.Equal("网络异常，请重试", Text(Feedback));
        Confirm();

        // With no transcript listener the builder judges the reading itself, and its pass advances.
        Obj(B).GetComponent<Level3SentenceBuilder>().OnVoiceTranscript = null;
        Record(Recording("她穿蓝色的衬衫"));
        Assert.Equal("你朗读的句子：她穿蓝色的衬衫。", Text(Feedback));
        Confirm();
        Assert.Equal("她的头发又___又___。", Text(B + "/QuestionTitle"));
    }

    [Fact]
    public void TwoWrongChecksOfferTheAnswer()
    {
        // With no service keys the sentence-mode check still works on its own.
        Open(keys: false);
        ToRecorder();
        Click(B + "/ModeSwitchButton");
        Pick("红色");
        Click(B + "/VerifyButton");
        Assert.Equal("再想想！", Text(Feedback));
        Assert.False(Active(B + "/ViewAnswerButton"));
        Confirm();

        // The wrong card is returned by clicking its slot, so the same wrong word can be checked a
        // second time.
        EngineHost.Click(Obj(B + "/SlotsContainer").GetComponentInChildren<SentenceSlotUI>().transform.Find("Background"));
        Pick("红色");
        Click(B + "/VerifyButton");
        // The answer button appears only after the second wrong check.
        Assert.True(Active(B + "/ViewAnswerButton"));
    }

    [Fact]
    public void BubblesShowOneAtATimeAndHideAfterFiveSeconds()
    {
        Open(keys: false);
        const string Npcs = C + "/StreetView/Npcs";
        Click(Npcs + "/npc1/BubbleClick");
        Assert.True(Active(Npcs + "/npc1/Bubble"));
        Assert.Equal("今天天气真好！", Text(Npcs + "/npc1/Bubble/BubbleTextChar"));
        Assert.False(Active(Npcs + "/npc1/BubbleClick"));

        EngineHost.RunFor(3f);
        // Clicking another NPC hides the open bubble early and brings back its click target.
        Click(Npcs + "/npc2");
        Assert.False(Active(Npcs + "/npc1/Bubble"));
        Assert.True(Active(Npcs + "/npc1/BubbleClick"));
        Assert.True(Active(Npcs + "/npc2/Bubble"));

        // A bubble stays for five seconds: still shown at 4.9 s and gone by 5.1 s.
        EngineHost.RunFor(4.9f);
        Assert.True(Active(Npcs + "/npc2/Bubble"));
        EngineHost.RunFor(0.2f);
        Assert.False(Active(Npcs + "/npc2/Bubble"));

        // The grandpa opens the dialogue instead of a bubble.
        Click(Npcs + "/grandpa");
        Assert.False(Active(Npcs + "/grandpa/Bubble"));
        Assert.True(Active(C + "/DialoguePanel"));
    }
}
