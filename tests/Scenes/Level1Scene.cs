/*
 * Builds the level 1 scene in code for tests. Step and Word create the config data, and Register
 * stores a factory that calls Build with the given steps each time the scene loads. Build creates
 * the canvas, the sentence builder and its owl animation, and one step marker per step. It then
 * creates the Level1Manager that refers to all of these, and finally a separate guide canvas.
 * Every component receives its references as name/value pairs through Set.
 */
using UnityEngine;
using static SceneKit;

/// <summary>Level1Scene as the scene holds it: the manager, the builder with the owl, the guide.</summary>
public static class Level1Scene
{
    public const string Name = "Level1Scene";

    /// <summary>
    /// Because distractors is a params array, a step may be given no distractors at all.
    /// </summary>
    public static Level1StepSO Step(string title, string feedback, WordOption[] correct, params WordOption[] distractors)
    {
        var step = ScriptableObject.CreateInstance<Level1StepSO>();
        step.title = title;
        step.feedbackText = feedback;
        step.correctSequence = correct;
        step.distractors = distractors;
        return step;
    }

    /// <summary>
    /// The title is the character itself and the English is "en:" plus the character. For example,
    /// Word("学", "xué") gets the English "en:学".
    /// </summary>
    public static WordOption Word(string character, string pinyin) =>
        new WordOption(character, pinyin) { title = character, engWord = "en:" + character };

    /// <summary>
    /// The lambda captures the steps array, so every load of the scene builds from the same step
    /// assets.
    /// </summary>
    public static void Register(params Level1StepSO[] steps) => EngineHost.RegisterScene(Name, () => Build(steps));

    public static void Build(Level1StepSO[] steps)
    {
        var config = ScriptableObject.CreateInstance<Level1ConfigSO>();
        config.steps = steps;

        var canvas = Canvas("Level1Canvas").transform;
        // The slot, word card, summary and owl templates are all placed under this holder.
        var holder = Prefabs.Holder(canvas);
        var feedback = Prefabs.Feedback(canvas);

        var builderGo = Node("SentenceBuilder", canvas, 0, 0, 1600, 800);
        var b = builderGo.transform;
        var verify = Button("VerifyButton", b, "Check", 600, -300);
        var speakPanel = Node("SentenceSpeakPanel", b, 0, 250, 300, 80);
        // The speed button starts out labelled "x1".
        var speed = Button("SpeedButton", speakPanel.transform, "x1", -60, 0, 60, 60);
        builderGo.AddComponent<SentenceBuilder>().Set(
            "_questionTitle", Text("QuestionTitle", b, "", 0, 350),
            "_illustrationImage", Image("Illustration", b, -600, 200),
            "_slotsContainer", Node("SlotsContainer", b, 0, 100, 800, 150).transform,
            "_slotPrefab", Prefabs.Slot(holder),
            "_wordBankContainer", Node("WordBankContainer", b, 0, -150, 800, 200).transform,
            "_wordCardPrefab", Prefabs.WordCard(holder),
            "_verifyButton", verify,
            "_verifyButtonImage", verify.GetComponent<UnityEngine.UI.Image>(),
            "_verifyButtonText", verify.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>(),
            "_verifySprite", Placeholder("check"),
            "_nextSprite", Placeholder("next"),
            "_redoButton", Button("RedoButton", b, "Redo", 400, -300),
            "_sentenceSpeakPanel", speakPanel,
            "_speedButton", speed,
            "_speedButtonLabel", speed.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>(),
            "_speakButton", Button("SpeakButton", speakPanel.transform, "", 60, 0, 60, 60),
            "_feedbackPanel", feedback);
        // The owl animation sits on the same object as the SentenceBuilder and uses two
        // placeholder jump frames.
        builderGo.AddComponent<OwlJumpAnimation>().Set(
            "_owlPrefab", Image("Owl", holder).gameObject,
            "_jumpFrames", new[] { Placeholder("owl-1"), Placeholder("owl-2") });

        var stepParents = new GameObject[steps.Length];
        for (int i = 0; i < steps.Length; i++)
        {
            // The markers are spaced 100 apart starting at -300. With three steps they sit at
            // -300, -200 and -100, each with SubSequence and Current children.
            stepParents[i] = Node("Step" + (i + 1), canvas, -300 + i * 100, 450, 80, 40);
            Node("SubSequence", stepParents[i].transform);
            Node("Current", stepParents[i].transform);
        }

        // The manager is added last, after the builder and the step markers it refers to already
        // exist.
        canvas.gameObject.AddComponent<Level1Manager>().Set(
            "_config", config,
            "_summaryPanel", Prefabs.Summary(canvas, holder),
            "_summaryConfig", Prefabs.SummaryConfig("学生", "我是学生。"),
            "_sentenceBuilder", builderGo.GetComponent<SentenceBuilder>(),
            "_stepParents", stepParents,
            "_backButton", Button("BackButton", canvas, "Back", -850, 480));

        // The guide: an active GuideCanvas with the HighlightGuide on an inactive child.
        var guideCanvas = Canvas("GuideCanvas", 50).transform;
        var guide = Node("Guide", guideCanvas, 0, 0, 1920, 1080, typeof(CanvasGroup));
        var hint = Text("HintText", guide.transform, "Tap here to see the word's details", 0, 0, 400, 60);
        // The overlay is black with an alpha of 0.6.
        Node("Overlay", guide.transform, 0, 0, 1920, 1080).AddComponent<UIGuideOverlay>().color = new Color(0, 0, 0, 0.6f);
        // The overlay was created after the hint, so the hint is moved to the last sibling to draw
        // above it in UI order.
        hint.transform.SetAsLastSibling();
        guide.AddComponent<HighlightGuide>().Set("_canvasGroup", guide.GetComponent<CanvasGroup>(), "_hintText", hint.rectTransform);
        // The guide is turned off only after its CanvasGroup and HighlightGuide are in place.
        guide.SetActive(false);
    }
}
