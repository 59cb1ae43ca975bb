/*
 * Tests the vocabulary review scene. The cards list each word with its pinyin, and a card opens a
 * detail panel showing its readings and its part-of-speech panels with example sentences. A click
 * on the panel closes it only when it lands outside the inner card. The speak buttons either play
 * a local clip or show up as TTS requests recorded in Server.State.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ReviewTests : GameTest
{
    private const string V = "VocabCanvas";

    private void OpenVocabulary()
    {
        UseServices();
        ReviewScenes.Register();
        OpenScene(ReviewScenes.Vocabulary);
    }

    /// <summary>
    /// Both helpers read the current children again on each call, so after a click they return the
    /// newly built content.
    /// </summary>
    private static Transform[] Cards() => Obj(V + "/Cards").transform.Cast<Transform>().ToArray();
    private static Transform[] Readings() => Obj(V + "/DetailPanel/Card/PinyinContainer").transform.Cast<Transform>().ToArray();

    [Fact]
    public void VocabularyCardOpensItsDetailAndAClickOutsideClosesIt()
    {
        OpenVocabulary();
        Assert.Equal(new[] { ("行", "xíng"), ("好", "hǎo") },
            Cards().Select(c => (c.Find("WordText").GetComponent<TMPro.TMP_Text>().text, c.Find("PinyinText").GetComponent<TMPro.TMP_Text>().text)));
        Assert.False(Active(V + "/DetailPanel"));

        EngineHost.Click(Cards()[0]);
        Assert.True(Active(V + "/DetailPanel"));
        Assert.Equal("行", Text(V + "/DetailPanel/Card/WordText"));
        // The two readings of 行 appear as three children, with a "/" separator between them. Index
        // 2 is therefore the second reading, háng.
        Assert.Equal(new[] { "xíng", "/", "háng" }, Readings().Select(r => r.GetComponentInChildren<TMPro.TMP_Text>().text));
        // Child 1 of PosContainer is the sense numbered "2.", the one checked below.
        var pos = Obj(V + "/DetailPanel/Card/PosContainer").transform.GetChild(1);
        string PosText(string name) => pos.Find(name).GetComponent<TMPro.TMP_Text>().text;
        Assert.Equal(new[] { "2.", "银行", "yín háng", "n.", "wǒ qù yín háng.", "我去银行。", "I'm going to the bank." },
            new[] { "NumberText", "WordText", "PinyinText", "PosText", "SentenceExamPinyin", "SentenceExamText", "SentenceExamEng" }.Select(PosText));

        // Both clicks target the panel object itself, at different points. Inside the card it
        // stays open; at (50, 50) it closes.
        EngineHost.Click(Obj(V + "/DetailPanel"), Center(V + "/DetailPanel/Card"));
        Assert.True(Active(V + "/DetailPanel"));
        EngineHost.Click(Obj(V + "/DetailPanel"), new Vector2(50, 50));
        Assert.False(Active(V + "/DetailPanel"));

        EngineHost.Click(Cards()[1]);
        // A word with a single reading shows no separator.
        Assert.Equal(new[] { "hǎo" }, Readings().Select(r => r.GetComponentInChildren<TMPro.TMP_Text>().text));
        Click(V + "/BackButton");
        EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.LevelSelection);
    }

    [Fact]
    public void ReadingsPlayTheirClipOrAreSpokenAndExamplesAreSpoken()
    {
        OpenVocabulary();
        EngineHost.Click(Cards()[0]);

        // The first reading of 行 plays ReviewScenes.XingClip on the LocalAudioPlayer's
        // AudioSource.
        EngineHost.Click(Readings()[0].Find("PinyinSpeakBtn"));
        var player = GameObject.Find("LocalAudioPlayer").GetComponent<AudioSource>();
        Assert.Same(ReviewScenes.XingClip, player.clip);
        Assert.True(player.isPlaying);

        EngineHost.Click(Readings()[2].Find("PinyinSpeakBtn"));
        // The reading at index 2 is spoken through a TTS request, which is waited for until it
        // appears in the server state.
        EngineHost.RunUntil(() => Server.State.TtsRequests.Any(r => r.Text == "háng"));
        // "(Clone)" is the suffix Unity adds to the name of an instantiated copy.
        Click(V + "/DetailPanel/Card/PosContainer/PosPanel(Clone)/SentenceSpeakBtn");
        EngineHost.RunUntil(() => Server.State.TtsRequests.Any(r => r.Text == "你真行！"));
        // The reading that played a local clip must not also have been sent as a TTS request.
        Assert.DoesNotContain(Server.State.TtsRequests, r => r.Text == "xíng");
    }
}
