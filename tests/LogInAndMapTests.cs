/*
 * Covers the login scene and the level selection map. On the login side it checks how the nickname
 * is trimmed, saved and prefilled. On the map it checks the time text, the unlocked, complete and
 * arrow states of the nodes, the preview panel, the locked message, and the sound and language
 * buttons. A restart is simulated with Quit, then Reset on the same DataPath, then registering the
 * scenes again, so that saved preferences carry over into the new session.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class LogInAndMapTests : GameTest
{
    private const string Map = "LevelSelectionCanvas";

    /// <summary>
    /// Returns the first TMP_InputField found in the loaded scene. The login scene is expected to
    /// hold one.
    /// </summary>
    private static TMP_InputField Field() => Object.FindObjectOfType<TMP_InputField>();

    private static void OpenLogIn()
    {
        EngineHost.LoadScene(GameScenes.LogIn);
        EngineHost.RunFrame();
    }

    [Fact]
    public void LogInSavesTheTrimmedNicknameAndOpensTheMap()
    {
        // The surrounding spaces must be trimmed in all three places the nickname ends up:
        // PlayerPrefs, the manager and the map's NameText.
        LogIn("  Alice  ");

        Assert.Equal("Alice", PlayerPrefs.GetString("last_nickname"));
        Assert.Equal("Alice", GameManager.Instance.CurrentNickname);
        Assert.Equal("Alice", Text(Map + "/NameText"));
    }

    [Fact]
    public void WhitespaceOnlyNicknameIsIgnoredAndTheLastNicknameIsPrefilled()
    {
        LogIn("Bob");
        EngineHost.Quit();

        // Reset reuses the same DataPath, so the nickname saved before Quit is still there to
        // prefill the field.
        EngineHost.Reset(DataPath);
        GameScenes.Register();
        OpenLogIn();
        Assert.Equal("Bob", Field().text);

        Field().text = "   ";
        EngineHost.Click(GameObject.Find("LoginButton"));
        // Five frames later the game is still on the login scene and the saved nickname is
        // unchanged, so a whitespace-only entry is rejected.
        EngineHost.RunFrames(5);
        Assert.Equal(GameScenes.LogIn, EngineHost.ActiveScene);
        Assert.Equal("Bob", PlayerPrefs.GetString("last_nickname"));
    }

    [Fact]
    public void MapShowsNicknameTimeAndNodeStates()
    {
        LogIn("Carol");
        // Only the "00:00." prefix is checked, after SceneKit.Plain, so any fractional part of the
        // seconds is allowed.
        Assert.StartsWith("Time Cost: 00:00.", SceneKit.Plain(Text(Map + "/TimeCostText")));
        var nodes = Obj(Map + "/LevelNodes").GetComponentsInChildren<LevelNode>();
        // A fresh player has exactly one of the five LevelNode components unlocked: the first, in
        // child order.
        Assert.Equal(new[] { true, false, false, false, false }, nodes.Select(n => n.IsUnlocked));
        Assert.True(Active(Map + "/LevelNodes/Node1/Arrow"));
        Assert.False(Active(Map + "/LevelNodes/Node1/Complete"));

        GameManager.Instance.Progress.CompleteLevel(1);
        // The map is loaded again so that its nodes reflect the progress after CompleteLevel(1).
        EngineHost.LoadScene(GameScenes.LevelSelection);
        EngineHost.RunFrame();

        Assert.True(Active(Map + "/LevelNodes/Node1/Complete"));
        Assert.False(Active(Map + "/LevelNodes/Node1/Arrow"));
        // The arrow moves from the completed Node1 to Node2, and Node3 still has none.
        Assert.True(Active(Map + "/LevelNodes/Node2/Arrow"));
        Assert.False(Active(Map + "/LevelNodes/Node3/Arrow"));
    }

    [Fact]
    public void NodeOpensItsPreviewAndStartLoadsTheLevel()
    {
        LogIn("Dan");
        Assert.False(Active(Map + "/PreviewPanel"));

        Click(Map + "/LevelNodes/Node1");
        Assert.True(Active(Map + "/PreviewPanel"));
        Assert.Equal("排列句子", Text(Map + "/PreviewPanel/Title"));
        Assert.Equal("pái liè jù zi", Text(Map + "/PreviewPanel/Pinyin"));
        Assert.Equal("1", Text(Map + "/PreviewPanel/LevelNumber"));

        Click(Map + "/PreviewPanel/StartButton");
        // Waits for the scene to change, then checks which scene it became.
        EngineHost.RunUntil(() => EngineHost.ActiveScene != GameScenes.LevelSelection);
        Assert.Equal("Level1Scene", EngineHost.ActiveScene);
    }

    [Fact]
    public void TrophyStartLoadsTheResultScene()
    {
        LogIn("Eve");
        // UnlockAll and a reload are needed before the trophy node can open its preview.
        GameManager.Instance.Progress.UnlockAll();
        EngineHost.LoadScene(GameScenes.LevelSelection);
        EngineHost.RunFrame();

        Click(Map + "/LevelNodes/NodeTrophy");
        Click(Map + "/PreviewPanel/StartButton");
        EngineHost.RunUntil(() => EngineHost.ActiveScene != GameScenes.LevelSelection);
        Assert.Equal("ResultScene", EngineHost.ActiveScene);
    }

    [Fact]
    public void LockedNodeFloatsItsMessage()
    {
        LogIn("Finn");
        // Node3 is locked for a new player, since only Node1 starts unlocked, so it shows no
        // preview.
        Click(Map + "/LevelNodes/Node3");
        Assert.False(Active(Map + "/PreviewPanel"));
        Assert.Contains("Locked. Complete the prerequisite level(s) first.", Floating());
    }

    [Fact]
    public void PressOutsideThePreviewClosesItAndAPressOnItKeepsIt()
    {
        LogIn("Gus");
        Click(Map + "/LevelNodes/Node1");

        // A press at the panel's own centre counts as inside, so the panel stays open.
        EngineHost.Press(Center(Map + "/PreviewPanel"));
        Assert.True(Active(Map + "/PreviewPanel"));

        EngineHost.Press(new Vector2(960, 1000));
        Assert.False(Active(Map + "/PreviewPanel"));

        // With the preview closed, Start has no level to load.
        Obj(Map + "/PreviewPanel").SetActive(true);
        Click(Map + "/PreviewPanel/StartButton");
        // One second is allowed for a load that must not happen.
        EngineHost.RunFor(1f);
        Assert.Equal(GameScenes.LevelSelection, EngineHost.ActiveScene);
    }

    [Fact]
    public void SoundButtonTogglesSoundAndTheChoiceIsKept()
    {
        LogIn("Hal");
        Click(Map + "/FuncBtns/SoundBtn");
        Assert.False(GameManager.Instance.Sound.SoundEnabled);
        // With sound off, the listener volume is 0 and the button is tinted gray.
        Assert.Equal(0f, AudioListener.volume);
        Assert.Equal(Color.gray, Obj(Map + "/FuncBtns/SoundBtn").GetComponent<UnityEngine.UI.Image>().color);
        Assert.Contains("Sound Off", Floating());

        EngineHost.Quit();
        EngineHost.Reset(DataPath);
        GameScenes.Register();
        // After the simulated restart the sound stays off, so the choice was saved.
        LogIn("Hal");
        Assert.False(GameManager.Instance.Sound.SoundEnabled);
        Assert.Equal(0f, AudioListener.volume);

        Click(Map + "/FuncBtns/SoundBtn");
        Assert.True(GameManager.Instance.Sound.SoundEnabled);
        Assert.Equal(1f, AudioListener.volume);
        Assert.Contains("Sound On", Floating());
    }

    [Fact]
    public void LanguageButtonFloatsItsMessage()
    {
        LogIn("Ivy");
        Click(Map + "/FuncBtns/LanguageBtn");
        Assert.Contains("Language feature not available", Floating());
    }
}
