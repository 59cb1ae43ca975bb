using UnityEngine;

/// <summary>
/// Sound on or off for the whole game through AudioListener.volume, kept in PlayerPrefs.
/// </summary>
public class SoundManager : MonoBehaviour
{
    private const string SOUND_ENABLED_KEY = "sound_enabled";

    public bool SoundEnabled { get; private set; } = true;

    private void Awake()
    {
        SoundEnabled = PlayerPrefs.GetInt(SOUND_ENABLED_KEY, 1) == 1;
        AudioListener.volume = SoundEnabled ? 1f : 0f;
    }

    public void Toggle()
    {
        SoundEnabled = !SoundEnabled;
        AudioListener.volume = SoundEnabled ? 1f : 0f;
        PlayerPrefs.SetInt(SOUND_ENABLED_KEY, SoundEnabled ? 1 : 0);
        PlayerPrefs.Save();
    }
}
