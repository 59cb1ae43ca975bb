using System;
using System.IO;
using System.Linq;
using StandInServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test gets a fresh engine world and its own persistentDataPath.</summary>
public abstract class GameTest : IDisposable
{
    private static readonly Lazy<StandInServer> SharedServer = new Lazy<StandInServer>(() => new StandInServer());
    protected static StandInServer Server => SharedServer.Value;

    protected readonly string DataPath = Directory.CreateTempSubdirectory("chinese-learning-test").FullName;

    protected GameTest()
    {
        EngineHost.Reset(DataPath);
        GameScenes.ConfigureServices = null;
        GameScenes.Register();
    }

    public virtual void Dispose()
    {
        EngineHost.Reset();
        try { Directory.Delete(DataPath, true); } catch (IOException) { }
    }

    /// <summary>Points the GameManager's services at the stand-ins, with keys set unless told otherwise.</summary>
    protected static void UseServices(bool keys = true)
    {
        GameScenes.ConfigureServices = go =>
        {
            go.GetComponent<VolcengineTtsManager>().Set("_sseUrl", Server.TtsUrl, "_apiKey", keys ? "tts-key" : "");
            go.GetComponent<DeepSeekChatManager>().Set("_apiUrl", Server.ChatUrl, "_apiKey", keys ? "chat-key" : "");
            go.GetComponentInChildren<VolcengineAsrManager>().Set("_wsUrl", Server.AsrUrl, "_apiKey", keys ? "asr-key" : "");
        };
    }

    /// <summary>Builds the GameManager object, as the map does, then loads the scene and runs its first frame.</summary>
    protected static void OpenScene(string name)
    {
        EngineHost.Build(() => GameScenes.BuildGameManager());
        EngineHost.LoadScene(name);
        EngineHost.RunFrame();
    }

    /// <summary>Logs in with a nickname and waits for the map.</summary>
    protected static void LogIn(string nickname)
    {
        EngineHost.LoadScene(GameScenes.LogIn);
        EngineHost.RunFrame();
        UnityEngine.Object.FindObjectOfType<TMP_InputField>().text = nickname;
        EngineHost.Click(GameObject.Find("LoginButton"));
        EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.LevelSelection);
        EngineHost.RunFrame();
    }

    /// <summary>A scene object by path from a root object, e.g. "LevelSelectionCanvas/PreviewPanel".</summary>
    protected static GameObject Obj(string path)
    {
        var parts = path.Split('/', 2);
        var root = GameObject.Find(parts[0]);
        Assert.True(root != null, "no object " + parts[0]);
        var t = parts.Length == 1 ? root.transform : root.transform.Find(parts[1]);
        Assert.True(t != null, "no object " + path);
        return t.gameObject;
    }

    protected static string Text(string path) => Obj(path).GetComponent<TMP_Text>().text;
    protected static void Click(string path) => EngineHost.Click(Obj(path));
    protected static bool Active(string path) => Obj(path).activeInHierarchy;

    /// <summary>The texts that FloatingText shows right now.</summary>
    protected static string[] Floating() =>
        GameObject.Find("FloatingText")?.GetComponentsInChildren<FloatingTextItem>()
            .Select(i => i.GetComponent<TMP_Text>().text).ToArray() ?? Array.Empty<string>();

    protected static Vector2 Center(string path) => Obj(path).transform.position;

    /// <summary>Picks the open dialogue line's first choice and waits for its reply to show.</summary>
    protected static void ChooseFirst(string canvas)
    {
        EngineHost.Click(Obj(canvas + "/DialoguePanel/LineView/Choices").transform.GetChild(0));
        EngineHost.RunFor(0.6f);
    }

    /// <summary>Leaves a level's summary for the next scene; the level is then recorded as completed.</summary>
    protected static void GoNext(string canvas, int level, string nextScene)
    {
        Click(canvas + "/SummaryPanel/GoNextButton");
        EngineHost.RunUntil(() => EngineHost.ActiveScene == nextScene);
        Assert.True(GameManager.Instance.Progress.IsLevelCompleted(level));
    }
}
