using UnityEngine;

/// <summary>
/// Plays recorded clips on one AudioSource that is kept across scenes.
/// </summary>
public static class LocalAudioPlayer
{
    private static AudioSource _source;

    /// <summary>Plays the clip at the given speed (pitch); a new clip replaces the one playing.</summary>
    public static void Play(AudioClip clip, float speed)
    {
        if (clip == null) return;
        if (_source == null)
        {
            var go = new GameObject("LocalAudioPlayer");
            Object.DontDestroyOnLoad(go);
            _source = go.AddComponent<AudioSource>();
            _source.playOnAwake = false;
        }
        _source.Stop();
        _source.clip = clip;
        _source.pitch = speed;
        _source.Play();
    }
}
