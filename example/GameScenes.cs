// The game's first scenes as the player loads them: the login scene and the level map with the
// persistent GameManager object and its services. Scenes and art are not written; these builders
// make the objects that the scripts look up.
using System;
using UnityEngine;
using static SceneKit;

/// <summary>
/// Builds each scene's objects in code and registers the builders with EngineHost under scene
/// names; Program calls Register and then loads LogIn.
/// </summary>
public static class GameScenes
{
    /// <summary>
    /// Program compares EngineHost.ActiveScene with these names, so they must be the same strings
    /// the builders are registered under in Register.
    /// </summary>
    public const string LogIn = "LogInScene";
    public const string LevelSelection = "LevelSelectionScene";

    /// <summary>Called with the GameManager object when it is built, to fill its services' Inspector settings.</summary>
    public static Action<GameObject> ConfigureServices;

    /// <summary>
    /// Five entries, the same count as the map nodes built in BuildLevelSelection; only level 1
    /// passes true as its last argument.
    /// </summary>
    public static readonly LevelData[] Levels =
    {
        new LevelData(1, "排列句子", "Sentence Order", "把字块排成正确的句子。", "Put the word blocks in the right order.", "pái liè jù zi", true),
        new LevelData(2, "林阿姨的衣服", "Aunt Lin's Outfit", "和林阿姨对话，再帮她换衣服。", "Talk with Aunt Lin, then dress her up.", "lín ā yí de yī fu", false),
        new LevelData(3, "街上问路", "Asking on the Street", "和街上的人说话，用语音描述林阿姨。", "Talk to people on the street and describe Aunt Lin aloud.", "jiē shang wèn lù", false),
        new LevelData(4, "找到林阿姨", "Find Aunt Lin", "在岔路口选对方向，在广场找到林阿姨。", "Choose the right road and find Aunt Lin in the square.", "zhǎo dào lín ā yí", false),
        new LevelData(5, "奖杯", "Trophy", "查看你的成绩。", "See your results.", "jiǎng bēi", false),
    };

    /// <summary>
    /// Must run before EngineHost.LoadScene is called with either name, as Program does.
    /// </summary>
    public static void Register()
    {
        EngineHost.RegisterScene(LogIn, BuildLogIn);
        EngineHost.RegisterScene(LevelSelection, BuildLevelSelection);
    }

    public static void BuildLogIn()
    {
        var canvas = Canvas("LogInCanvas").transform;
        var input = Add<TMPro.TMP_InputField>("NicknameInput", canvas, 0, 60, 400, 60);
        var button = Button("LoginButton", canvas, "Log In", 0, -60);
        // LogInScene sits on the button's object and gets the input field through its serialized
        // field _nicknameInput, as the Inspector would set it.
        button.gameObject.AddComponent<LogInScene>().Set("_nicknameInput", input);
    }

    /// <summary>The GameManager object: the manager, its cloud services, and its on-device ones as children.</summary>
    public static GameObject BuildGameManager()
    {
        var go = new GameObject("GameManager");
        go.AddComponent<VolcengineTtsManager>();
        go.AddComponent<DeepSeekChatManager>();
        // The on-device TTS and the recognizer are child objects, while the cloud TTS and chat
        // managers are components on the root object.
        new GameObject("TtsManager", typeof(TtsManager)).transform.SetParent(go.transform, false);
        new GameObject("VolcengineAsrManager", typeof(VolcengineAsrManager)).transform.SetParent(go.transform, false);
        // Runs after all four service components exist and before GameManager is added, so the
        // settings it writes are already in place when GameManager is attached.
        ConfigureServices?.Invoke(go);
        go.AddComponent<GameManager>();
        return go;
    }

    public static void BuildLevelSelection()
    {
        // Each build of this scene makes a new GameManager object along with the map.
        BuildGameManager();

        var config = ScriptableObject.CreateInstance<LevelSelectionConfigSO>();
        // Made in memory, not loaded as an asset; levels refers to the same Levels array, not a
        // copy.
        config.levels = Levels;

        var map = Canvas("LevelSelectionCanvas").transform;
        // With raycastTarget off, the full-screen background takes no clicks, so the nodes and
        // buttons drawn over it still get them.
        Image("Background", map, 0, 0, 1920, 1080).raycastTarget = false;
        // Both texts start empty; Program prints them after the scene has run a frame.
        var name = Text("NameText", map, "", -700, 480);
        var time = Text("TimeCostText", map, "", 700, 480, 360);

        var preview = Image("PreviewPanel", map, 0, 0, 800, 500);
        // A child of the preview panel, so Program finds it by the path PreviewPanel/StartButton.
        var start = Button("StartButton", preview.transform, "Start", 0, -180);

        var funcBtns = Node("FuncBtns", map, 860, -460, 200, 100);
        // Both function buttons are built but are handed to no script here.
        Button("SoundBtn", funcBtns.transform, "", -50, 0, 80, 80);
        Button("LanguageBtn", funcBtns.transform, "", 50, 0, 80, 80);

        var nodes = Node("LevelNodes", map, 0, 0, 1920, 1080);
        string[] nodeNames = { "Node1", "Node2", "Node3", "Node4", "NodeTrophy" };
        for (int i = 0; i < nodeNames.Length; i++)
        {
            // x = -850 + i * 120: Node1 sits at -850 and NodeTrophy (i = 4) at -370, all at y =
            // -420.
            var node = Image(nodeNames[i], nodes.transform, -850 + i * 120, -420, 100, 100);
            // The Number child shows i + 1, so NodeTrophy shows "5".
            node.gameObject.AddComponent<LevelNode>().Set(
                "_completeObj", Image("Complete", node.transform).gameObject,
                "_arrowObj", Image("Arrow", node.transform, 0, 70, 40, 40).gameObject,
                "_numberObj", Text("Number", node.transform, (i + 1).ToString()).gameObject);
        }

        // The manager sits on the canvas root, which Program finds with FindObjectOfType and then
        // searches for children by name.
        map.gameObject.AddComponent<LevelSelectionManager>().Set(
            "_levelConfig", config,
            "_previewPanel", preview.gameObject,
            "_previewTitle", Text("Title", preview.transform, "", 0, 150),
            "_previewPinyin", Text("Pinyin", preview.transform, "", 0, 110),
            "_previewDescription", Text("Description", preview.transform, "", 0, 40, 700),
            "_previewDescriptionEn", Text("DescriptionEn", preview.transform, "", 0, -20, 700),
            "_previewLevelNumber", Text("LevelNumber", preview.transform, "", -350, 200, 60),
            "_startButton", start,
            "_nameText", name,
            "_timeCostText", time);
    }
}
