/*
 * Builds the level 2 scene in code. Dialogue supplies the opening conversation, and DressUp
 * supplies the puzzle data: a clue, two tabs, three categories and three colours. Build first
 * places the category panel, dress option and colour option templates under the holder. It then
 * builds the DressUpController with its preview card layers, clue panel, tabs and buttons, and
 * finally the Level2Manager, which ties the dialogue panel, the controller and the summary
 * together. The string keys must line up across the parts: the layer keys match the category keys
 * in DressUp, and the tab keys match its tab entries.
 */
using UnityEngine;
using UnityEngine.UI;
using static Prefabs;
using static SceneKit;

/// <summary>Level2Scene: the dialogue panel, then the dress-up puzzle with two tabs and three layered categories.</summary>
public static class Level2Scene
{
    public const string Name = "Level2Scene";
    /// <summary>
    /// These four sprites are created once for the class and shared by every Build, so each
    /// DressOptionCard receives these exact objects for its four states.
    /// </summary>
    public static readonly Sprite Normal = Placeholder("card"), Selected = Placeholder("card-selected"),
        Right = Placeholder("card-right"), Wrong = Placeholder("card-wrong");

    /// <summary>
    /// Only the first line offers choices, two of them. The second line has none.
    /// </summary>
    public static DialogueSO Dialogue() => Lines(
        Line("你好！你是新来的学生吗？", "Hello! Are you the new student?", "nǐ hǎo! nǐ shì xīn lái de xué sheng ma?",
            Choice("是的，我是学生。", "Yes, I am a student.", "shì de, wǒ shì xué sheng."),
            Choice("不是。", "No.", "bú shì.")),
        Line("请帮我换衣服吧。", "Please help me change clothes.", "qǐng bāng wǒ huàn yī fu ba."));

    /// <summary>
    /// Wraps any number of lines in a new DialogueSO.
    /// </summary>
    public static DialogueSO Lines(params DialogueLine[] lines)
    {
        var so = ScriptableObject.CreateInstance<DialogueSO>();
        so.lines = lines;
        return so;
    }

    /// <summary>
    /// Everything except the Chinese name is derived from the key. For example, Option("long",
    /// "长发") gets the pinyin "py:long", the sprite "long" and the preview "preview-long".
    /// </summary>
    private static DressUpOption Option(string key, string name) =>
        new DressUpOption { key = key, chineseName = name, pinyin = "py:" + key, sprite = Placeholder(key), previewSprite = Placeholder("preview-" + key) };

    public static DressUpConfigSO DressUp()
    {
        var c = ScriptableObject.CreateInstance<DressUpConfigSO>();
        c.clueSpeaker = "zh_female_clue";
        // The clue describes long black hair, a blue shirt and a red short skirt, and each of
        // these appears among the options and colours below.
        c.clueDetails = new[]
        {
            new ClueDetailItem { character = "长长的黑头发，", pinyin = "cháng cháng de hēi tóu fa" },
            new ClueDetailItem { character = "蓝色的衬衫，红色的短裙。", pinyin = "lán sè de chèn shān, hóng sè de duǎn qún" },
        };
        c.auntLinBase = Placeholder("aunt-lin");
        c.previewHanzi = "林阿姨";
        c.previewPinyin = "lín ā yí";
        // The hairstyle tab holds one category, hair. The clothes tab holds two, upper and lower.
        // These three keys are the ones the preview layers in Build use.
        c.tabs = new[]
        {
            new DressUpTab { tabKey = "hairstyle", tabName = "发型", pinyin = "fà xíng", categories = new[]
            {
                new DressUpCategory { categoryKey = "hair", options = new[] { Option("long", "长发"), Option("short-curly", "短卷发") } },
            } },
            new DressUpTab { tabKey = "clothes", tabName = "衣服", pinyin = "yī fu", categories = new[]
            {
                new DressUpCategory { categoryKey = "upper", options = new[] { Option("shirt", "衬衫"), Option("t-shirt", "T恤") } },
                new DressUpCategory { categoryKey = "lower", options = new[] { Option("short-skirt", "短裙"), Option("trousers", "裤子") } },
            } },
        };
        c.colorOptions = new[]
        {
            new ColorOption { key = "black", chineseName = "黑色", pinyin = "hēi sè", color = Color.black },
            new ColorOption { key = "blue", chineseName = "蓝色", pinyin = "lán sè", color = Color.blue },
            new ColorOption { key = "red", chineseName = "红色", pinyin = "hóng sè", color = Color.red },
        };
        return c;
    }

    public static void Register() => EngineHost.RegisterScene(Name, Build);

    public static void Build()
    {
        var canvas = Canvas("Level2Canvas").transform;
        var holder = Holder(canvas);

        // This template and the two card templates below are parented to the holder and passed to
        // the controller as prefabs.
        var category = Node("CategoryPanel", holder, 0, 0, 600, 300);
        Node("DressOptionContainer", category.transform, 0, 60, 600, 150);
        Node("ColorOptionContainer", category.transform, 0, -100, 600, 80);

        var dress = Node("DressOption", holder, 0, 0, 120, 150);
        var dressSelect = Button("SelectButton", dress.transform, "", 0, 0, 120, 150);
        // A dress card's select button starts with the Normal sprite.
        dressSelect.GetComponent<Image>().sprite = Normal;
        dress.AddComponent<DressOptionCard>().Set(
            "_previewImage", Image("Preview", dress.transform, 0, 20, 80, 80),
            "_normalSprite", Normal, "_selectedSprite", Selected, "_correctSprite", Right, "_wrongSprite", Wrong,
            "_nameText", Text("NameText", dress.transform, "", 0, -40),
            "_pinyinText", Text("PinyinText", dress.transform, "", 0, -60),
            "_selectBtn", dressSelect,
            "_speakBtn", Button("SpeakButton", dress.transform, "", 50, 60, 30, 30));

        var color = Node("ColorOption", holder, 0, 0, 80, 80);
        color.AddComponent<ColorOptionCard>().Set(
            "_colorSwatch", Image("Swatch", color.transform, 0, 0, 60, 60),
            "_nameText", Text("NameText", color.transform, "", 0, -30),
            "_pinyinText", Text("PinyinText", color.transform, "", 0, -45),
            "_selectBtn", Button("SelectButton", color.transform, "", 0, 0, 80, 80),
            "_speakBtn", Button("SpeakButton", color.transform, "", 30, 30, 20, 20),
            "_selectedIndicator", Image("SelectedIndicator", color.transform, 0, 40, 20, 20).gameObject);

        var controllerGo = Node("DressUp", canvas, 0, 0, 1920, 1080);
        var panel = Node("DressUpPanel", controllerGo.transform, 0, 0, 1920, 1080).transform;
        var previewCard = Image("PreviewCard", panel, -500, 0, 500, 800);
        var layers = new[] { "hair", "upper", "lower" };
        var layerEntries = new LayerImageEntry[layers.Length];
        for (int i = 0; i < layers.Length; i++)
            layerEntries[i] = new LayerImageEntry { categoryKey = layers[i], image = Image("Layer-" + layers[i], previewCard.transform, 0, 200 - i * 200, 300, 200) };

        var clue = Node("Clue", panel, 500, 400, 600, 200).transform;
        // The container is nested inside DetailInfoPanel, under the clue.
        var detailContainer = Node("DetailInfoContainer", Node("DetailInfoPanel", clue, 0, -200, 500, 300).transform, 0, 0, 500, 300);
        var template = Node("DetailInfo", detailContainer.transform, 0, 0, 400, 60);
        Text("DetailInfoPinyinText", template.transform, "", 0, 15);
        Text("DetailInfoCText", template.transform, "", 0, -15);
        // The row template holds a pinyin text and a character text, and it is left inactive when
        // passed as _detailInfoTemplate.
        template.SetActive(false);
        var speed = Button("ClueSpeedButton", clue, "x1", 250, 0, 60, 60);

        var tabs = new TabButtonEntry[2];
        string[] tabKeys = { "hairstyle", "clothes" };
        // The tab keys follow the same order as the tabs in DressUp. The buttons sit at x = 100
        // and 300, and each entry reuses its button's Label for the tab name.
        for (int i = 0; i < 2; i++)
        {
            var tab = Button("Tab" + (i + 1), panel, "", 100 + i * 200, 300);
            tabs[i] = new TabButtonEntry
            {
                tabKey = tabKeys[i], button = tab,
                pinyinText = Text("TabPinyin", tab.transform, "", 0, 20), labelText = tab.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>(),
            };
        }

        var verify = Button("VerifyButton", panel, "Check", 700, -450);
        verify.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>().color = Color.white;
        controllerGo.AddComponent<DressUpController>().Set(
            "_dressUp", DressUp(),
            "_dressUpPanel", panel.gameObject,
            "_previewPinyin", Text("PreviewPinyin", panel, "", -500, 450),
            "_previewHanzi", Text("PreviewHanzi", panel, "", -500, 420),
            "_clue", clue.gameObject,
            "_viewDetailBtn", Button("ViewDetailButton", clue, "View Details", 0, 0),
            "_clueText", Text("ClueText", clue, "", 0, 60),
            "_cluePinyin", Text("CluePinyin", clue, "", 0, 90),
            "_clueSpeakBtn", Button("ClueSpeakButton", clue, "", 180, 0, 60, 60),
            "_clueSpeedBtn", speed,
            "_detailInfoContainer", detailContainer,
            "_detailInfoTemplate", template,
            "_collapseBtn", Button("CollapseButton", clue, "", -250, 0, 60, 60),
            "_collapseButtonImage", Image("CollapseImage", clue, -250, -60, 40, 40).gameObject,
            "_auntLinBase", Image("AuntLinBase", previewCard.transform, 0, 0, 400, 700),
            "_layerImages", layerEntries,
            "_tabButtons", tabs,
            "_tabNormalSprite", Placeholder("tab"),
            "_tabSelectedSprite", Placeholder("tab-selected"),
            "_optionsPanelContainer", Node("Options", panel, 300, -100, 900, 700).transform,
            "_categoryPanelPrefab", category,
            "_dressOptionPrefab", dress,
            "_colorOptionPrefab", color,
            "_verifyBtn", verify,
            "_resetBtn", Button("ResetButton", panel, "Reset", 500, -450),
            "_feedbackText", Text("FeedbackText", panel, "", 300, -380));

        // The manager is added last, once the controller it refers to exists.
        canvas.gameObject.AddComponent<Level2Manager>().Set(
            "_dialogue", Dialogue(),
            "_dialoguePanel", Prefabs.Dialogue(canvas, holder),
            "_dressUpController", controllerGo.GetComponent<DressUpController>(),
            "_titleLabel", Text("Title", canvas, "第二关", 0, 500),
            "_bilingualTitleLabel", Text("BilingualTitle", canvas, "", 0, 470),
            "_infoPanel", Image("InfoPanel", canvas, 800, 300, 200, 200).gameObject.AddComponent<InfoPanel>(),
            "_backBtn", Button("BackButton", canvas, "Back", -850, 480),
            "_summaryPanel", Summary(canvas, holder),
            "_summaryConfig", SummaryConfig("衬衫", "她穿蓝色的衬衫。"));
    }
}
