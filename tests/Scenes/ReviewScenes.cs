/*
 * Builds two scenes in code: a vocabulary review screen and a chat test panel. Words supplies a
 * two-entry vocabulary. BuildVocabulary creates inactive card, pinyin and part-of-speech templates
 * in a holder, then a full-screen detail panel and a VocabReviewScene that receives the vocabulary
 * and these parts. BuildChat wires input fields, buttons and text areas to a DeepSeekChatTestUI
 * along with the GameManager's DeepSeek client, so a GameManager must exist before it runs.
 * Register maps each scene name to its builder.
 */
using UnityEngine;
using static SceneKit;

/// <summary>The vocabulary review screen and the chat test panel, as their scenes hold them.</summary>
public static class ReviewScenes
{
    public const string Vocabulary = "VocabReviewScene";
    public const string Chat = "DeepSeekChatTestScene";
    /// <summary>
    /// 8000 samples at 16000 Hz on one channel, so the clip lasts 0.5 seconds; only the first
    /// reading of 行 uses it.
    /// </summary>
    public static readonly AudioClip XingClip = AudioClip.Create("xing", 8000, 1, 16000, false);

    public static VocabularySO Words()
    {
        var v = ScriptableObject.CreateInstance<VocabularySO>();
        v.entries = new[]
        {
            new VocabEntry
            {
                // This entry has two readings and two part-of-speech entries; the second entry has
                // one of each, and its example leaves the sentence pinyin and English unset.
                word = "行",
                pinyins = new[] { new PinyinEntry { text = "xíng", audio = XingClip }, new PinyinEntry { text = "háng" } },
                posEntries = new[]
                {
                    new VocabPosEntry { word = "行", wordPinyin = "xíng", partOfSpeech = "adj.", sentencePinyin = "nǐ zhēn xíng!", sentenceCn = "你真行！", sentenceEn = "You're really capable!" },
                    new VocabPosEntry { word = "银行", wordPinyin = "yín háng", partOfSpeech = "n.", sentencePinyin = "wǒ qù yín háng.", sentenceCn = "我去银行。", sentenceEn = "I'm going to the bank." },
                },
            },
            new VocabEntry
            {
                word = "好",
                pinyins = new[] { new PinyinEntry { text = "hǎo" } },
                posEntries = new[] { new VocabPosEntry { word = "好", wordPinyin = "hǎo", partOfSpeech = "adj.", sentenceCn = "很好。" } },
            },
        };
        return v;
    }

    public static void Register()
    {
        EngineHost.RegisterScene(Vocabulary, BuildVocabulary);
        EngineHost.RegisterScene(Chat, BuildChat);
    }

    public static void BuildVocabulary()
    {
        var canvas = Canvas("VocabCanvas").transform;
        var holder = Prefabs.Holder(canvas);

        var card = Image("VocabCard", holder, 0, 0, 200, 200);
        card.gameObject.AddComponent<UnityEngine.UI.Button>();
        // The card template carries a Button and a VocabCard, with the pinyin text placed 60 units
        // above the word text.
        card.gameObject.AddComponent<VocabCard>().Set("_wordText", Text("WordText", card.transform), "_pinyinText", Text("PinyinText", card.transform, "", 0, 60));

        // The pinyin and part-of-speech templates get no component of their own, only the named
        // children created below.
        var pinyinPanel = Node("PinyinPanel", holder, 0, 0, 200, 60);
        Text("PinyinText", pinyinPanel.transform);
        Button("PinyinSpeakBtn", pinyinPanel.transform, "", 80, 0, 40, 40);

        var posPanel = Node("PosPanel", holder, 0, 0, 800, 200);
        foreach (var name in new[] { "NumberText", "WordText", "PinyinText", "PosText", "SentenceExamPinyin", "SentenceExamText", "SentenceExamEng" })
            Text(name, posPanel.transform);
        Button("SentenceSpeakBtn", posPanel.transform, "", 350, 0, 40, 40);

        // The detail panel covers the whole canvas, and its 1000 by 800 card supplies the rect
        // passed as _cardRect.
        var detail = Image("DetailPanel", canvas, 0, 0, 1920, 1080);
        var detailCard = Image("Card", detail.transform, 0, 0, 1000, 800);
        detail.gameObject.AddComponent<VocabCardDetail>().Set(
            "_wordText", Text("WordText", detailCard.transform, "", 0, 350),
            "_wordPinyinContainer", Node("PinyinContainer", detailCard.transform, 0, 250, 900, 80).transform,
            "_pinyinPanelPrefab", pinyinPanel,
            "_posContainer", Node("PosContainer", detailCard.transform, 0, -100, 900, 500).transform,
            "_posPanelPrefab", posPanel,
            "_cardRect", detailCard.rectTransform);

        canvas.gameObject.AddComponent<VocabReviewScene>().Set(
            "_vocabulary", Words(),
            "_cardContainer", Node("Cards", canvas, 0, 0, 1600, 800).transform,
            "_cardPrefab", card.gameObject,
            "_detailPanel", detail.GetComponent<VocabCardDetail>(),
            "_backBtn", Button("BackButton", canvas, "Back", -850, 480));
        // The Cards container and the Back button are created after the detail panel, inside the
        // Set call. Moving the panel to the last sibling makes it draw over them, because later
        // siblings render on top in Unity UI.
        detail.transform.SetAsLastSibling();
    }

    public static void BuildChat()
    {
        var canvas = Canvas("ChatCanvas").transform;
        // The HistoryScroll node has the same position and size as the history text: y -50, 1200
        // by 500.
        canvas.gameObject.AddComponent<DeepSeekChatTestUI>().Set(
            "_deepSeek", GameManager.Instance.DeepSeek,
            "_systemPromptInput", Add<TMPro.TMP_InputField>("SystemPromptInput", canvas, 0, 400, 1200, 100),
            "_userInput", Add<TMPro.TMP_InputField>("UserInput", canvas, 0, 280, 1200, 100),
            "_sendButton", Button("SendButton", canvas, "Send", 700, 280),
            "_cancelButton", Button("CancelButton", canvas, "Cancel", 700, 200),
            "_statusText", Text("StatusText", canvas, "", 700, 400),
            "_historyText", Text("HistoryText", canvas, "", 0, -50, 1200, 500),
            "_historyScrollRect", (RectTransform)Node("HistoryScroll", canvas, 0, -50, 1200, 500).transform,
            "_logText", Text("LogText", canvas, "", 0, -420, 1200, 200),
            "_presetEvalButton", Button("PresetEvalButton", canvas, "Eval", -700, 200),
            "_presetChatButton", Button("PresetChatButton", canvas, "Chat", -500, 200));
    }
}
