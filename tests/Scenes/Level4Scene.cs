/*
 * Builds the fourth level's scene in code: a fork view whose two road buttons offer a hospital and
 * a square, and a square view holding two NPCs, plus a dialogue panel and a summary panel on the
 * same canvas. Build creates the hierarchy, then adds a Level4Manager and hands it Config's data
 * and every created part as name-value pairs. Register ties the scene name to Build so EngineHost
 * can build the scene on demand.
 */
using UnityEngine;
using static Prefabs;
using static SceneKit;

/// <summary>Level4Scene: the fork road with its two buttons, and the square with two NPCs.</summary>
public static class Level4Scene
{
    public const string Name = "Level4Scene";
    /// <summary>
    /// Created once and kept static, so the NPC data from every Config call refers to the same
    /// sprite objects.
    /// </summary>
    public static readonly Sprite AuntLin = Placeholder("aunt-lin"), Stranger = Placeholder("stranger");

    public static Level4ConfigSO Config()
    {
        var c = ScriptableObject.CreateInstance<Level4ConfigSO>();
        // Two road choices, hospital first and square second, each with pinyin, characters,
        // English and an icon.
        c.selectionBtns = new[]
        {
            new MapSelectionBtnData { pinyin = "yī yuàn", chinese = "医院", english = "Hospital", icon = Placeholder("hospital") },
            new MapSelectionBtnData { pinyin = "guǎng chǎng", chinese = "广场", english = "Square", icon = Placeholder("square") },
        };
        // Only the aunt_lin entry has isCorrect set; the stranger gets one line and aunt_lin two,
        // the first of which carries a single reply choice.
        c.npcs = new[]
        {
            new Level4NPCData { npcId = "stranger", npcSprite = Stranger, dialogueLines = new[] { Line("我不是林阿姨。", "I'm not Aunt Lin.", "wǒ bú shì lín ā yí.") } },
            new Level4NPCData { npcId = "aunt_lin", npcSprite = AuntLin, isCorrect = true, dialogueLines = new[]
            {
                Line("你找我吗？", "Are you looking for me?", "nǐ zhǎo wǒ ma?", Choice("是的，林阿姨！", "Yes, Aunt Lin!", "shì de, lín ā yí!")),
                Line("谢谢你！", "Thank you!", "xiè xie nǐ!"),
            } },
        };
        c.bookIcon = Placeholder("book");
        c.ellipsisBubble = Placeholder("ellipsis");
        c.bubbleClickSprite = Placeholder("bubble-click");
        return c;
    }

    public static void Register() => EngineHost.RegisterScene(Name, Build);

    /// <summary>
    /// Makes a 300 by 300 road button whose pinyin, character and English labels stack at y 60, 20
    /// and -20 above an 80 by 80 icon at y -80; every label starts empty.
    /// </summary>
    private static UnityEngine.UI.Button RoadButton(string name, Transform parent, float x)
    {
        var button = Button(name, parent, "", x, 0, 300, 300);
        Text("Pinyin", button.transform, "", 0, 60);
        Text("Char", button.transform, "", 0, 20);
        Text("Eng", button.transform, "", 0, -20);
        Image("Icon", button.transform, 0, -80, 80, 80);
        return button;
    }

    public static void Build()
    {
        var canvas = Canvas("Level4Canvas").transform;
        // The holder receives the dialogue choice template and the summary card templates built
        // below, which keeps them inactive.
        var holder = Holder(canvas);

        var banner = Image("Banner", canvas, 0, 400, 800, 100);
        // The fork and square views both fill the 1920 by 1080 canvas from its centre, so they
        // overlap.
        var fork = Node("ForkRoadView", canvas, 0, 0, 1920, 1080).transform;
        var selections = Node("MapSelections", fork, 0, 0, 1000, 400).transform;
        var warning = Image("ForkRoadWarning", fork, 0, 200, 600, 150);

        var square = Node("SquareView", canvas, 0, 0, 1920, 1080).transform;
        var npcs = Node("Npcs", square, 0, -200, 1600, 400).transform;
        // Two NPCs built by Level3Scene's helper, placed 600 units apart in the Npcs row.
        Level3Scene.Npc(npcs, "stranger", false, null, -300);
        Level3Scene.Npc(npcs, "aunt_lin", false, null, 300);
        var back = Button("SquareBackButton", square, "", -850, 380, 80, 80);

        // Each string names the manager field for the object after it; the road buttons are
        // parented to MapSelections, and the square's back button supplies both _squareBackBtn
        // and, through its own Image, _squareBackIcon.
        canvas.gameObject.AddComponent<Level4Manager>().Set(
            "_config", Config(),
            "_summaryConfig", SummaryConfig("广场", "林阿姨在广场。"),
            "_bannerText", Text("BannerText", banner.transform, "", 0, 0, 800),
            "_topOrnament", Image("TopOrnament", canvas, 0, 500, 1920, 80).gameObject,
            "_bookIcon", Image("BookIcon", canvas, -700, 500, 60, 60),
            "_titleLabel", Text("Title", canvas, "", 0, 500),
            "_bilingualTitleLabel", Text("BilingualTitle", canvas, "", 0, 470),
            "_homeButton", Button("HomeButton", canvas, "", -850, 480, 80, 80),
            "_squareBackBtn", back,
            "_squareBackIcon", back.GetComponent<UnityEngine.UI.Image>(),
            "_forkRoadView", fork.gameObject,
            "_mapSelections", selections.gameObject,
            "_hospitalBtn", RoadButton("HospitalButton", selections, -300),
            "_squareBtn", RoadButton("SquareButton", selections, 300),
            "_forkRoadWarning", warning.gameObject,
            "_forkRoadWarningText", Text("WarningText", warning.transform, "", 0, -20, 560),
            "_forkRoadWarningPinyin", Text("WarningPinyin", warning.transform, "", 0, 30, 560),
            "_streetViewContainer", square.gameObject,
            "_npcContainer", npcs,
            "_dialoguePanel", Dialogue(canvas, holder),
            "_summaryPanel", Summary(canvas, holder));
    }
}
