/*
 * Builds, in code, the UI pieces that several level scenes share: sentence slots, word cards, and
 * feedback, summary and dialogue panels, along with data helpers for summary configs and dialogue
 * lines. Each builder creates a small hierarchy with SceneKit's Node, Image, Text and Button
 * calls, adds the matching component and wires it through Set with alternating field names and
 * values. Templates such as the choice button and the summary cards go into the inactive holder
 * from Holder so they never show. Slot and WordCard share HintPanel, which returns its wiring
 * pairs for a second Set call.
 */
using UnityEngine;
using UnityEngine.UI;
using static SceneKit;

/// <summary>The prefabs and panels that several level scenes share, built as the scenes hold them.</summary>
public static class Prefabs
{
    /// <summary>
    /// Static, so every slot built in a run refers to the same correct and incorrect sprites.
    /// </summary>
    public static readonly Sprite SlotCorrect = Placeholder("slot-correct");
    public static readonly Sprite SlotIncorrect = Placeholder("slot-incorrect");

    /// <summary>An inactive holder for prefabs, outside every container that scripts clear.</summary>
    public static Transform Holder(Transform parent) => Node("Prefabs", parent).transform.Also(t => t.gameObject.SetActive(false));

    /// <summary>
    /// Runs the action on the transform and returns that same transform, which lets Holder
    /// deactivate the node within one expression.
    /// </summary>
    private static Transform Also(this Transform t, System.Action<Transform> action) { action(t); return t; }

    /// <summary>
    /// Builds the hint panel under a card or slot and returns its name-value pairs through fields,
    /// so the caller can add its own component first and pass the pairs in a later Set call.
    /// </summary>
    private static GameObject HintPanel(Transform parent, out object[] fields)
    {
        var hint = Image("HintPanel", parent, 0, 220, 300, 200);
        fields = new object[]
        {
            "_hintPanel", hint.gameObject,
            "_hintTitle", Text("HintTitle", hint.transform),
            "_hintPinyin", Text("HintPinyin", hint.transform),
            "_hintEngWord", Text("HintEngWord", hint.transform),
            "_hintEngSentence", Text("HintEngSentence", hint.transform),
            "_hintChiSentence", Text("HintChiSentence", hint.transform),
            "_starButton", Button("StarButton", hint.transform, "", 120, 60, 40, 40),
            "_speedButton", Button("SpeedButton", hint.transform, "x1", 120, 0, 40, 40),
            "_soundButton", Button("SoundButton", hint.transform, "", 120, -60, 40, 40),
        };
        return hint.gameObject;
    }

    public static GameObject Slot(Transform holder)
    {
        var slot = Node("Slot", holder, 0, 0, 100, 120);
        var background = Image("Background", slot.transform, 0, 0, 100, 120);
        var container = Image("CharacterContainer", slot.transform, 0, 0, 90, 110);
        var expand = Button("TopExpandButton", slot.transform, "", 0, 80, 40, 30);
        // The hint panel has to exist before the Set below, because _speedButtonLabel is looked up
        // beneath it at SpeedButton/Label; that lookup needs the speed button to have a child
        // named Label.
        var hint = HintPanel(slot.transform, out var hintFields);
        // The slot's click target is a Button added to the background image, separate from
        // TopExpandButton.
        slot.AddComponent<SentenceSlotUI>().Set(
            "_characterText", Text("CharacterText", container.transform),
            "_pinyinText", Text("PinyinText", container.transform, "", 0, 40),
            "_background", background,
            "_underlineRect", (RectTransform)Node("Underline", slot.transform, 0, -60, 100, 4).transform,
            "_button", background.gameObject.AddComponent<Button>(),
            "_characterContainer", container.gameObject,
            "_characterContainerImage", container,
            "_correctSprite", SlotCorrect,
            "_incorrectSprite", SlotIncorrect,
            "_topExpandCorrectSprite", Placeholder("expand-correct"),
            "_topExpandIncorrectSprite", Placeholder("expand-incorrect"),
            "_topExpandButton", expand,
            "_topExpandButtonImage", expand.GetComponent<Image>(),
            "_speedButtonLabel", hint.transform.Find("SpeedButton/Label").GetComponent<TMPro.TextMeshProUGUI>());
        // The hint panel's pairs go to the same SentenceSlotUI in a second call.
        slot.GetComponent<SentenceSlotUI>().Set(hintFields);
        return slot;
    }

    /// <summary>
    /// The pinyin and character texts are children of SelectButton, so they sit inside its 100 by
    /// 120 click area; the expand button holds a small Image child.
    /// </summary>
    public static GameObject WordCard(Transform holder)
    {
        var card = Node("WordCard", holder, 0, 0, 100, 140);
        var background = Image("Background", card.transform, 0, 0, 100, 140);
        var select = Button("SelectButton", card.transform, "", 0, 0, 100, 120);
        var expand = Button("TopExpandButton", card.transform, "", 0, 85, 40, 30);
        Image("Image", expand.transform, 0, 0, 30, 20);
        var hint = HintPanel(card.transform, out var hintFields);
        card.AddComponent<WordCardUI>().Set(
            "_pinyinText", Text("PinyinText", select.transform, "", 0, 40),
            "_characterText", Text("CharacterText", select.transform),
            "_selectButton", select,
            "_background", background,
            "_topExpandButton", expand,
            "_speedButtonLabel", hint.transform.Find("SpeedButton/Label").GetComponent<TMPro.TextMeshProUGUI>());
        // As in Slot, the hint pairs reach the WordCardUI through a second Set.
        card.GetComponent<WordCardUI>().Set(hintFields);
        return card;
    }

    /// <summary>A FeedbackPanel on its own object, with the panel that it shows as a child.</summary>
    public static FeedbackPanel Feedback(Transform parent)
    {
        // The FeedbackPanel component sits on host, while the visible 600 by 300 panel is a child
        // passed as _panel, holding the text, an OK confirm button and a choice indicator.
        var host = Node("Feedback", parent);
        var panel = Image("FeedbackPanel", host.transform, 0, 0, 600, 300);
        return host.AddComponent<FeedbackPanel>().Set(
            "_panel", panel.gameObject,
            "_feedbackText", Text("FeedbackText", panel.transform, "", 0, 50, 500, 120),
            "_confirmButton", Button("ConfirmButton", panel.transform, "OK", 0, -100),
            "_choiceIndicator", Image("ChoiceIndicator", panel.transform, -100, -100, 30, 30).gameObject);
    }

    /// <summary>An inactive summary panel; its card prefabs go in the holder.</summary>
    public static SummaryPanelView Summary(Transform parent, Transform holder)
    {
        var panel = Image("SummaryPanel", parent, 0, 0, 1600, 900);
        // The two card templates are created in the holder, so they stay inactive and outside the
        // WordCards and SentenceCards containers.
        var wordCard = Image("SummaryWordCard", holder);
        Text("Text", wordCard.transform);
        var sentenceCard = Image("SummarySentenceCard", holder);
        Text("Text", sentenceCard.transform);
        var view = panel.gameObject.AddComponent<SummaryPanelView>().Set(
            "_sideSpeakerText", Text("SideSpeakerText", panel.transform, "", -600, 300),
            "_wordCardContainer", Node("WordCards", panel.transform, 0, 200, 1200, 150).transform,
            "_wordCardPrefab", wordCard.gameObject,
            "_sentenceCardContainer", Node("SentenceCards", panel.transform, 0, 0, 1200, 150).transform,
            "_sentenceCardPrefab", sentenceCard.gameObject,
            "_goNextBtn", Button("GoNextButton", panel.transform, "Go Next", 0, -350));
        // The panel is deactivated only after the view component has been added and wired.
        panel.gameObject.SetActive(false);
        return view;
    }

    /// <summary>
    /// Makes a summary config with exactly one word card and one sentence card holding the given
    /// texts.
    /// </summary>
    public static LevelSummarySO SummaryConfig(string word, string sentence)
    {
        var config = ScriptableObject.CreateInstance<LevelSummarySO>();
        config.wordCards = new[] { new WordCardData { text = word } };
        config.sentenceCards = new[] { new SentenceCardData { text = sentence } };
        return config;
    }

    /// <summary>A DialoguePanel with its DialogueLineView; the choice button prefab goes in the holder.</summary>
    public static DialoguePanel Dialogue(Transform parent, Transform holder)
    {
        var panel = Image("DialoguePanel", parent, 0, -300, 1600, 400);
        // The choice button template goes in the holder, with its English label at y -25 and its
        // ChooseIndicator hidden from the start.
        var choice = Button("ChoiceButton", holder, "", 0, 0, 400, 80);
        Text("ChoiceTextEn", choice.transform, "", 0, -25);
        Image("ChooseIndicator", choice.transform, -180, 0, 30, 30).gameObject.SetActive(false);
        // The DialogueLineView gets its own full-size child of the panel, and the DialoguePanel on
        // the panel receives it as _lineView in the final line.
        var view = Node("LineView", panel.transform, 0, 0, 1600, 400).AddComponent<DialogueLineView>();
        var textArea = Node("DialogueTextArea", view.transform, 0, 0, 1200, 200);
        // Arguments are evaluated left to right, so SpeedButton already exists when the next
        // argument looks up SpeedButton/Label beneath it.
        view.Set(
            "_speakerImage", Image("SpeakerImage", view.transform, -700, 100, 150, 150),
            "_speakerName", Text("SpeakerName", view.transform, "", -700, 0),
            "_dialogueTextPinyin", Text("PinyinText", textArea.transform, "", 0, 50, 1100),
            "_dialogueTextChar", Text("CharText", textArea.transform, "", 0, 0, 1100),
            "_dialogueTextArea", textArea,
            "_choicesContainer", Node("Choices", view.transform, 0, 0, 1200, 300),
            "_choiceBtnPrefab", choice.gameObject,
            "_speakBtn", Button("SpeakButton", view.transform, "", 700, 100, 60, 60),
            "_speedBtn", Button("SpeedButton", view.transform, "x1", 700, 0, 60, 60),
            "_speedBtnLabel", view.transform.Find("SpeedButton/Label").GetComponent<TMPro.TextMeshProUGUI>(),
            "_translateBtn", Button("TranslateButton", view.transform, "", 700, -100, 60, 60));
        return panel.gameObject.AddComponent<DialoguePanel>().Set("_lineView", view);
    }

    /// <summary>
    /// Every line gets the same fixed speakerName; when no choices are passed, choices is an empty
    /// array, not null.
    /// </summary>
    public static DialogueLine Line(string text, string en, string pinyin, params DialogueChoice[] choices) => new DialogueLine
    {
        speakerName = "林阿姨", dialogueText = text, dialogueTextEn = en, pinyin = pinyin, choices = choices,
    };

    public static DialogueChoice Choice(string text, string en, string pinyin) =>
        new DialogueChoice { choiceText = text, choiceTextEn = en, choicePinyin = pinyin };
}
