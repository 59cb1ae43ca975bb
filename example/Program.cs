// The start: plays the Unity player's part for the game's first scenes, on the engine stand-in.
// dotnet run --project example -- NICKNAME
using System;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        // Every argument is joined with spaces, so "-- Li Ming" gives "Li Ming"; with no arguments
        // the nickname is "Learner".
        string nickname = args.Length > 0 ? string.Join(" ", args) : "Learner";

        // Order matters: reset, run the game assembly's load-time methods, register the builders,
        // and only then load the login scene.
        EngineHost.Reset();
        EngineHost.RunInitializeOnLoadMethods(typeof(GameManager).Assembly);
        GameScenes.Register();
        EngineHost.LoadScene(GameScenes.LogIn);
        // One frame lets the login scene's scripts start before the field's prefilled text is
        // read.
        EngineHost.RunFrame();

        var input = UnityEngine.Object.FindObjectOfType<TMPro.TMP_InputField>();
        Console.WriteLine($"Login field prefilled: \"{input.text}\"");
        input.text = nickname;
        Console.WriteLine($"Typed nickname: \"{nickname}\", clicking Log In");
        EngineHost.Click(GameObject.Find("LoginButton"));
        EngineHost.RunFrame();
        // Still on the login scene after the click and a frame means the nickname was rejected;
        // this exits with code 1.
        if (EngineHost.ActiveScene == GameScenes.LogIn)
        {
            Console.WriteLine("The nickname is empty, so login ignored it");
            EngineHost.Quit();
            return 1;
        }
        // The scene change may take several frames; the extra frame afterwards lets the new
        // scene's scripts fill their texts.
        EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.LevelSelection);
        EngineHost.RunFrame();
        Console.WriteLine("Scene: " + EngineHost.ActiveScene);

        var map = UnityEngine.Object.FindObjectOfType<LevelSelectionManager>().transform;
        Console.WriteLine("Nickname: " + map.Find("NameText").GetComponent<TMPro.TextMeshProUGUI>().text);
        // Plain strips rich-text tags such as colour tags from the time text before it is printed.
        Console.WriteLine(SceneKit.Plain(map.Find("TimeCostText").GetComponent<TMPro.TextMeshProUGUI>().text));
        foreach (var node in map.Find("LevelNodes").GetComponentsInChildren<LevelNode>())
            Console.WriteLine($"  {node.name}: {(node.IsCompleted ? "completed" : node.IsUnlocked ? "unlocked" : "locked")}");

        Console.WriteLine("Clicking Node1");
        EngineHost.Click(map.Find("LevelNodes/Node1").gameObject);
        var preview = map.Find("PreviewPanel");
        Console.WriteLine("Preview: " + string.Join(" | ", preview.GetComponentsInChildren<TMPro.TextMeshProUGUI>()
            .Where(t => t.name != "Label").Select(t => t.text)));

        Console.WriteLine("Clicking Start");
        EngineHost.Click(preview.Find("StartButton").gameObject);
        EngineHost.RunUntil(() => EngineHost.ActiveScene != GameScenes.LevelSelection);
        Console.WriteLine("Loaded scene: " + EngineHost.ActiveScene);

        EngineHost.Quit();
        // The exit code is 0 only when EngineHost recorded no errors during the run.
        return EngineHost.Errors.Count == 0 ? 0 : 1;
    }
}
