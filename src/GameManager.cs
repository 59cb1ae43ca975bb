/*
 * Persistent singleton that finds or creates the app's shared services on its own GameObject,
 * exposes them, tracks total usage time per nickname in PlayerPrefs, and routes to scenes by name
 * through SceneLoader. Awake reads the last nickname first because both the progress store and the
 * time key build their PlayerPrefs keys from it. Usage time is the stored total plus the time
 * since the session started. Each save folds that live span into the total and restarts the span.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    /// <summary>
    /// Runs before the first scene loads and turns off vsync, so the 60 fps target takes effect.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void SetFixedFrameRate() {
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 60;
    }

    public ProgressManager Progress { get; private set; }
    public SceneLoader SceneLoader { get; private set; }

    public TtsRouter Tts { get; private set; }
    public DeepSeekChatManager DeepSeek { get; private set; }
    public SoundManager Sound { get; private set; }
    public string CurrentNickname { get; private set; }

    private const string TOTAL_TIME_KEY = "app_total_time";
    private const string LAST_NICKNAME_KEY = "last_nickname";
    private float _sessionStartTime;
    private float _accumulatedTime;
    private bool _timerStopped;

    /// <summary>
    /// An empty nickname keeps the base key unchanged; otherwise the nickname abc gives
    /// user_abc/app_total_time.
    /// </summary>
    private string UserKey(string baseKey)
    {
        string nick = CurrentNickname ?? "";
        return string.IsNullOrEmpty(nick) ? baseKey : "user_" + nick + "/" + baseKey;
    }

    void Awake()
    {
        // A second copy, for example from a reloaded scene, destroys itself, so only the first
        // instance and its services survive.
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        CurrentNickname = PlayerPrefs.GetString(LAST_NICKNAME_KEY, "");

        // Passes the key method itself, so progress keys follow whatever the nickname is at the
        // moment of each call.
        Progress = new ProgressManager(UserKey);
        SceneLoader = GetComponent<SceneLoader>();
        if (SceneLoader == null)
            SceneLoader = gameObject.AddComponent<SceneLoader>();

        var ttsRouter = GetComponent<TtsRouter>();
        if (ttsRouter == null)
            ttsRouter = gameObject.AddComponent<TtsRouter>();
        ttsRouter.Initialize(GetComponent<VolcengineTtsManager>(), GetComponentInChildren<TtsManager>());
        Tts = ttsRouter;

        DeepSeek = GetComponent<DeepSeekChatManager>();
        if (DeepSeek == null)
            DeepSeek = gameObject.AddComponent<DeepSeekChatManager>();

        Sound = GetComponent<SoundManager>();
        if (Sound == null)
            Sound = gameObject.AddComponent<SoundManager>();

        _accumulatedTime = PlayerPrefs.GetFloat(UserKey(TOTAL_TIME_KEY), 0f);
        _sessionStartTime = Time.time;
    }

    public float TotalUsageTime
    {
        get
        {
            if (_timerStopped) return _accumulatedTime;
            return _accumulatedTime + (Time.time - _sessionStartTime);
        }
    }

    public void ReloadUsageTime()
    {
        _accumulatedTime = PlayerPrefs.GetFloat(UserKey(TOTAL_TIME_KEY), 0f);
        _sessionStartTime = Time.time;
    }

    void OnApplicationQuit()
    {
        SaveTotalTime();
    }

    void OnApplicationPause(bool paused)
    {
        if (paused) SaveTotalTime();
    }

    void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus) SaveTotalTime();
    }

    public void SaveTotalTime()
    {
        if (_timerStopped) return;
        float sessionTime = Time.time - _sessionStartTime;
        if (sessionTime > 0)
        {
            // Restarting the span after adding it keeps the same seconds from being counted twice.
            _accumulatedTime += sessionTime;
            PlayerPrefs.SetFloat(UserKey(TOTAL_TIME_KEY), _accumulatedTime);
            PlayerPrefs.Save();
            _sessionStartTime = Time.time;
        }
    }

    public void StopTotalTime()
    {
        if (_timerStopped) return;
        // Saves first so the final span is kept; after that, saves do nothing and TotalUsageTime
        // stops growing.
        SaveTotalTime();
        _timerStopped = true;
    }

    public static string FormatTimeMMSSFF(float seconds)
    {
        if (seconds <= 0) return "00:00.00";
        int minutes = (int)(seconds / 60);
        int secs = (int)(seconds % 60);
        // For example, 125.678 gives 2 minutes, 5 seconds and 67 hundredths, formatted as
        // 02:05.67; the fraction is truncated, not rounded.
        int frac = (int)((seconds - (int)seconds) * 100);
        return string.Format("{0:D2}:{1:D2}.{2:00}", minutes, secs, frac);
    }

    public void GoToLevel(int levelId)
    {
        string sceneName = $"Level{levelId}Scene";
        SceneLoader.LoadScene(sceneName);
    }

    public void BackToMap()
    {
        SceneLoader.LoadScene("LevelSelectionScene");
    }

    public void GoToResult()
    {
        SceneLoader.LoadScene("ResultScene");
    }

    public bool AllLevelsCompleted
    {
        get
        {
            if (Progress == null) return false;
            // Checks levels 1 to 4 only; level 5's state does not affect the result.
            for (int i = 1; i <= 4; i++)
                if (!Progress.IsLevelCompleted(i)) return false;
            return true;
        }
    }
}
