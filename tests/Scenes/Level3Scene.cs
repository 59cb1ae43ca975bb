/*
 * Builds the level 3 scene in code. Step turns answer and distractor strings into sentence steps,
 * and Steps holds the two used here. Npc builds one street NPC with a hidden bubble and a click
 * overlay. Build creates the config and the dialogue (greeting, success and fail lines), the
 * street with three NPCs, the recorder view with its Level3SentenceBuilder, and the result tray.
 * It then creates the Level3Manager that refers to all of them. At the end the street background
 * is moved behind the NPCs.
 */
using UnityEngine;
using static Prefabs;
using static SceneKit;

/// <summary>Level3Scene: the street with its NPCs, the greeting, the recorder with two fill-in-the-blank steps.</summary>
public static class Level3Scene
{
    public const string Name = "Level3Scene";

    public static Level3SentenceStepSO Step(string template, string[] answers, params string[] distractors)
    {
        var step = ScriptableObject.CreateInstance<Level3SentenceStepSO>();
        // The template also serves as the title. Each "___" marks a blank, and the answers fill
        // the blanks in order.
        step.title = template;
        step.sentenceTemplate = template;
        step.speaker = "zh_male_grandpa";
        // Each string becomes a WordOption whose pinyin is "py:" plus the text. For example, "蓝色"
        // becomes pinyin "py:蓝色".
        step.correctAnswers = System.Array.ConvertAll(answers, a => new WordOption(a, "py:" + a));
        step.distractors = System.Array.ConvertAll(distractors, d => new WordOption(d, "py:" + d));
        return step;
    }

    /// <summary>
    /// One answer for the single blank in the first step, and two, 长 then 黑, for the second. Each
    /// step adds one distractor. Being static, these step assets are shared by every build.
    /// </summary>
    public static readonly Level3SentenceStepSO[] Steps =
    {
        Step("她穿___的衬衫。", new[] { "蓝色" }, "红色"),
        Step("她的头发又___又___。", new[] { "长", "黑" }, "短"),
    };

    public static void Register() => EngineHost.RegisterScene(Name, Build);

    /// <summary>An NPC as the street holds it: its image, a hidden bubble and the click overlay.</summary>
    public static Level3NPC Npc(Transform container, string id, bool key, string bubble, float x)
    {
        var npc = Image(id, container, x, 0, 150, 300);
        var bubbleImage = Image("Bubble", npc.transform, 0, 200, 250, 120);
        Text("BubbleTextChar", bubbleImage.transform, "", 0, 20);
        Text("BubbleTextEng", bubbleImage.transform, "", 0, -20);
        var click = Button("BubbleClick", npc.transform, "", 0, 180, 60, 60);
        // The overlay's label is hidden, so the click target shows no text.
        click.transform.Find("Label").gameObject.SetActive(false);
        // Set returns the component, which is what Npc returns. With a null bubble the English
        // text is null too; otherwise it is "en:" plus the Chinese text.
        return npc.gameObject.AddComponent<Level3NPC>().Set(
            "_npcId", id, "_isKeyNpc", key, "_bubbleTextZh", bubble, "_bubbleTextEn", bubble == null ? null : "en:" + bubble);
    }

    public static void Build()
    {
        var config = ScriptableObject.CreateInstance<Level3ConfigSO>();
        config.backgroundSprite = Placeholder("street");
        config.ellipsisBubble = Placeholder("ellipsis");
        config.bubbleClickSprite = Placeholder("bubble-click");

        var dialogue = ScriptableObject.CreateInstance<Level3DialogueSO>();
        dialogue.greetingLines = new[]
        {
            Line("你在找林阿姨吗？", "Are you looking for Aunt Lin?", "nǐ zài zhǎo lín ā yí ma?", Choice("是的。", "Yes.", "shì de.")),
            Line("我看见她了。", "I saw her.", "wǒ kàn jiàn tā le."),
        };
        dialogue.successLines = new[] { Line("对，就是她！", "Yes, that's her!", "duì, jiù shì tā!") };
        dialogue.failLine = Line("好像不太对。", "That doesn't sound right.", "hǎo xiàng bú tài duì.");

        var canvas = Canvas("Level3Canvas").transform;
        var holder = Holder(canvas);
        var feedback = Feedback(canvas);
        feedback.transform.SetAsLastSibling();

        var street = Node("StreetView", canvas, 0, 0, 1920, 1080);
        var npcs = Node("Npcs", street.transform, 0, -200, 1800, 400).transform;
        // The two plain NPCs have bubble text. The key NPC, grandpa, has none and stands furthest
        // right, at x = 400.
        Npc(npcs, "npc1", false, "今天天气真好！", -600);
        Npc(npcs, "npc2", false, "我在等公交车。", -200);
        Npc(npcs, "grandpa", true, null, 400);

        var recorder = Node("RecorderView", canvas, 0, 0, 1600, 900);
        var r = recorder.transform;
        var builderGo = Node("SentenceBuilder", r, 0, 0, 1600, 900);
        var b = builderGo.transform;
        var verify = Button("VerifyButton", b, "Check", 600, -350);
        var speakPanel = Node("SentenceSpeakPanel", b, 0, 300, 400, 80);
        var speed = Button("SpeedButton", speakPanel.transform, "x1", -60, 0, 60, 60);
        // The mode switch button is given a width of 240.
        var mode = Button("ModeSwitchButton", b, "", -600, -350, 240);
        var voice = Button("VoiceInputButton", b, "", 0, -350, 100, 100);
        builderGo.AddComponent<Level3SentenceBuilder>().Set(
            "_questionTitle", Text("QuestionTitle", b, "", 0, 400),
            "_illustrationImage", Image("Illustration", b, -600, 250),
            "_slotsContainer", Node("SlotsContainer", b, 0, 100, 1200, 150).transform,
            "_slotPrefab", Slot(holder),
            "_wordBankContainer", Node("WordBankContainer", b, 0, -150, 1000, 200).transform,
            "_wordCardPrefab", WordCard(holder),
            "_verifyButton", verify,
            "_verifyButtonImage", verify.GetComponent<UnityEngine.UI.Image>(),
            "_verifyButtonText", verify.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>(),
            "_redoButton", Button("RedoButton", b, "Redo", 400, -350),
            "_modeSwitchButton", mode,
            "_modeSwitchLabel", mode.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>(),
            "_voiceInputButton", voice,
            "_voiceInputButtonImage", voice.GetComponent<UnityEngine.UI.Image>(),
            "_recordText", Text("RecordText", b, "", 0, -250, 400),
            "_feedbackPanel", feedback,
            "_sentenceSpeakPanel", speakPanel,
            "_speakButton", Button("SpeakButton", speakPanel.transform, "", 60, 0, 60, 60),
            "_speedButton", speed,
            "_speedButtonLabel", speed.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>(),
            "_viewAnswerButton", Button("ViewAnswerButton", b, "View Answer", 600, -250));

        // The pass and fail buttons and their labels are also passed to the manager.
        var tray = Node("ResultTray", canvas, 0, -400, 800, 150).transform;
        var pass = Button("PassSubmitButton", tray, "通过并提交", -200, 0);
        var fail = Button("FailSubmitButton", tray, "普通提交", 200, 0);

        canvas.gameObject.AddComponent<Level3Manager>().Set(
            "_config", config,
            "_dialogue", dialogue,
            "_sentenceSteps", Steps,
            "_topOrnament", Image("TopOrnament", canvas, 0, 500, 1920, 80).gameObject,
            "_titleLabel", Text("Title", canvas, "第三关", 0, 500),
            "_bilingualTitleLabel", Text("BilingualTitle", canvas, "", 0, 470),
            "_homeButton", Button("HomeButton", canvas, "", -850, 480, 80, 80),
            "_streetView", street,
            "_streetBackground", Image("Background", street.transform, 0, 0, 1920, 1080),
            "_npcContainer", npcs,
            "_dialoguePanel", Dialogue(canvas, holder),
            "_sentenceBuilder", builderGo.GetComponent<Level3SentenceBuilder>(),
            "_recorderView", recorder,
            "_recorderBlur", Image("RecorderBlur", canvas, 0, 0, 1920, 1080).gameObject,
            "_resultTray", tray.gameObject,
            "_passSubmitBtn", pass,
            "_failSubmitBtn", fail,
            "_passSubmitLabel", pass.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>(),
            "_failSubmitLabel", fail.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>(),
            "_summaryPanel", Summary(canvas, holder),
            "_summaryConfig", SummaryConfig("头发", "她的头发又长又黑。"));
        // Background is created inside the manager's Set call, after Npcs already exists under the
        // street. Moving it to the first sibling puts it behind the NPCs in UI draw order.
        street.transform.Find("Background").SetAsFirstSibling();
    }
}
