/*
 * Exercises the shared game services through the engine host. ProgressManager keeps per-user level
 * progress in PlayerPrefs under a "user_<nickname>/" key prefix, and it must survive an engine
 * reset, an unlock-all or reset, and corrupt stored data. GameManager's usage timer is saved on
 * pause, focus loss and quit, with no time counted twice. That timer stops once four levels are
 * done, and it can be reread and formatted. GoToLevel fades the screen in and out around the scene
 * load.
 */
using UnityEngine;
using Xunit;

public class GameServicesTests : GameTest
{
    /// <summary>
    /// The key function turns key "k" for nickname "Ann" into "user_Ann/k", so managers for
    /// different nicknames share PlayerPrefs but never share keys.
    /// </summary>
    private static ProgressManager ProgressOf(string nick) => new ProgressManager(k => "user_" + nick + "/" + k);

    /// <summary>
    /// The -1 default tells a missing key apart from a stored total of zero.
    /// </summary>
    private static float StoredTime(string nick) => PlayerPrefs.GetFloat("user_" + nick + "/app_total_time", -1f);

    [Fact]
    public void CompletingALevelUnlocksTheNextAndIsKeptAcrossRuns()
    {
        var progress = ProgressOf("Ann");
        Assert.True(progress.IsLevelUnlocked(1));
        Assert.False(progress.IsLevelUnlocked(2));

        progress.CompleteLevel(1);
        // Completing a level far out of sequence must not unlock level 3, as the asserts below
        // check.
        progress.CompleteLevel(42);
        Assert.True(progress.IsLevelCompleted(1));
        Assert.True(progress.IsLevelUnlocked(2));
        Assert.False(progress.IsLevelUnlocked(3));

        // Resetting onto the same DataPath stands for a new run, so everything below is read back
        // from storage.
        EngineHost.Reset(DataPath);
        var again = ProgressOf("Ann");
        Assert.True(again.IsLevelCompleted(1));
        Assert.True(again.IsLevelUnlocked(2));
        Assert.False(again.IsLevelCompleted(2));
        Assert.False(again.IsLevelUnlocked(3));
    }

    [Fact]
    public void ResetAndUnlockAll()
    {
        var progress = ProgressOf("Ben");
        progress.UnlockAll();
        for (int i = 1; i <= 5; i++)
            Assert.True(progress.IsLevelCompleted(i) && progress.IsLevelUnlocked(i));

        progress.ResetGame();
        Assert.True(progress.IsLevelUnlocked(1));
        for (int i = 2; i <= 5; i++) Assert.False(progress.IsLevelUnlocked(i));
        for (int i = 1; i <= 5; i++) Assert.False(progress.IsLevelCompleted(i));
    }

    [Fact]
    public void UsersKeepSeparateProgressAndBilingualFlags()
    {
        var ann = ProgressOf("Ann");
        var ben = ProgressOf("Ben");
        ann.CompleteLevel(1);
        ann.IsBilingual = true;

        Assert.True(ann.IsBilingual);
        Assert.False(ben.IsBilingual);
        Assert.False(ProgressOf("Ben").IsLevelCompleted(1));
        Assert.True(ProgressOf("Ann").IsLevelCompleted(1));
    }

    [Fact]
    public void CorruptStoredProgressFallsBackToTheDefaults()
    {
        // The progress key holds truncated JSON, and the manager is expected to fall back to level
        // 1 unlocked and nothing completed.
        PlayerPrefs.SetString("user_Cy/chinese_map_progress", "[{\"id\":1,\"completed\":tr");
        var progress = ProgressOf("Cy");
        Assert.True(progress.IsLevelUnlocked(1));
        Assert.False(progress.IsLevelCompleted(1));
        Assert.False(progress.IsLevelUnlocked(2));
    }

    [Fact]
    public void UsageTimeIsSavedOnPauseFocusLossAndQuitWithoutCountingTwice()
    {
        LogIn("Dee");
        float start = GameManager.Instance.TotalUsageTime;

        EngineHost.RunFor(2f);
        EngineHost.Pause(true);
        float afterPause = StoredTime("Dee");
        // Two seconds of frames, with a small margin for frame timing.
        Assert.InRange(afterPause - start, 1.9f, 2.2f);

        EngineHost.Focus(false);
        // Losing focus right after a pause must leave the saved total unchanged, so the same
        // interval is not added twice.
        Assert.Equal(afterPause, StoredTime("Dee"), 3);

        EngineHost.RunFor(1f);
        EngineHost.Focus(false);
        Assert.InRange(StoredTime("Dee") - afterPause, 0.9f, 1.2f);

        EngineHost.RunFor(1f);
        EngineHost.Quit();
        EngineHost.Reset(DataPath);
        // Quit must save the last second: 1 s before the second focus loss plus 1 s before quit
        // gives about 2 s over afterPause.
        Assert.InRange(StoredTime("Dee") - afterPause, 1.9f, 2.3f);
    }

    [Fact]
    public void UsageTimeFreezesOnceTheFourLevelsAreDone()
    {
        LogIn("Eli");
        for (int i = 1; i <= 4; i++) GameManager.Instance.Progress.CompleteLevel(i);
        // The level-selection scene is loaded again and given a frame after the four completions,
        // and the frozen check below depends on that step.
        EngineHost.LoadScene(GameScenes.LevelSelection);
        EngineHost.RunFrame();

        float frozen = GameManager.Instance.TotalUsageTime;
        EngineHost.RunFor(2f);
        EngineHost.Pause(true);
        Assert.Equal(frozen, GameManager.Instance.TotalUsageTime);
        Assert.Equal(frozen, StoredTime("Eli"));
    }

    [Fact]
    public void ReloadUsageTimeRereadsTheCurrentUsersTotal()
    {
        LogIn("Fay");
        PlayerPrefs.SetFloat("user_Fay/app_total_time", 75.5f);
        GameManager.Instance.ReloadUsageTime();
        Assert.Equal(75.5f, GameManager.Instance.TotalUsageTime, 3);
        // 75.5 s is 1 minute and 15.50 s; 59.996 s gives "00:59.99" and not "01:00.00", so
        // hundredths are cut off, not rounded.
        Assert.Equal("01:15.50", GameManager.FormatTimeMMSSFF(GameManager.Instance.TotalUsageTime));
        Assert.Equal("00:00.00", GameManager.FormatTimeMMSSFF(0f));
        Assert.Equal("00:59.99", GameManager.FormatTimeMMSSFF(59.996f));
    }

    [Fact]
    public void GoToLevelFadesThenLoadsTheLevelScene()
    {
        LogIn("Gil");
        var fade = GameManager.Instance.transform.Find("FadeCanvas").GetComponent<CanvasGroup>();
        Assert.Equal(Color.black, fade.GetComponent<UnityEngine.UI.Image>().color);

        GameManager.Instance.GoToLevel(3);
        EngineHost.RunFrames(5);
        // Five frames in, the fade is part way and the scene has not changed yet, so the load
        // waits for the fade.
        Assert.True(fade.alpha > 0f && fade.alpha < 1f);
        Assert.Equal(GameScenes.LevelSelection, EngineHost.ActiveScene);

        EngineHost.RunUntil(() => EngineHost.ActiveScene == "Level3Scene");
        // The screen is fully black when the level scene becomes active, and within 0.5 s it fades
        // clear again, with the GameManager kept across the load.
        Assert.Equal(1f, fade.alpha);
        EngineHost.RunFor(0.5f);
        Assert.Equal(0f, fade.alpha);
        Assert.True(GameManager.Instance != null);
    }
}
