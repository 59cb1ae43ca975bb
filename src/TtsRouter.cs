using System;
using UnityEngine;

/// <summary>
/// Routes every speak request to the cloud engine (Volcengine) when there is one, and to the
/// on-device TtsManager when there is none or when the cloud engine reports an error. Owns the
/// AudioSource that the cloud engine plays on.
/// </summary>
public class TtsRouter : MonoBehaviour
{
    /// <summary>Raised when the audio starts playing.</summary>
    public event Action OnAudioStarted;

    /// <summary>
    /// Raised when playback ends, or when speaking fails with no engine left, so that no caller
    /// waits forever.
    /// </summary>
    public event Action OnPlaybackFinished;

    private VolcengineTtsManager _cloud;
    private TtsManager _local;
    private AudioSource _audioSource;
    private string _lastText;
    private string _lastSpeaker;

    /// <summary>Either engine may be null.</summary>
    public void Initialize(VolcengineTtsManager cloud, TtsManager local)
    {
        _cloud = cloud;
        _local = local;
        _audioSource = GetComponent<AudioSource>();
        if (_audioSource == null)
            _audioSource = gameObject.AddComponent<AudioSource>();
        _audioSource.playOnAwake = false;

        if (_cloud != null)
        {
            _cloud.OnAudioReady += _ => OnAudioStarted?.Invoke();
            _cloud.OnPlaybackFinished += () => OnPlaybackFinished?.Invoke();
            _cloud.OnError += OnCloudError;
        }
        if (_local != null)
        {
            _local.OnAudioStarted += () => OnAudioStarted?.Invoke();
            _local.OnPlaybackFinished += () => OnPlaybackFinished?.Invoke();
        }
    }

    public void Speak(string text) => Speak(text, null);

    public void Speak(string text, string speaker)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            Debug.LogWarning("[TtsRouter] Speak called with empty text");
            OnPlaybackFinished?.Invoke();
            return;
        }

        _lastText = text;
        _lastSpeaker = speaker;
        if (_cloud != null)
            _cloud.Speak(text, _audioSource, speaker);
        else
            SpeakLocal();
    }

    /// <summary>Speed 0.5, 1 or 2: Volcengine's speech rate -50, 0 or 100, and TtsManager's rate.</summary>
    public void SetSpeed(float speed)
    {
        _cloud?.SetSpeechRate(Mathf.RoundToInt((speed - 1f) * 100f));
        _local?.SetRate(speed);
    }

    public void Stop()
    {
        _cloud?.Stop(_audioSource);
        _local?.Stop();
    }

    private void OnCloudError(string message)
    {
        Debug.LogWarning("[TtsRouter] Cloud TTS failed, falling back to the device: " + message);
        SpeakLocal();
    }

    private void SpeakLocal()
    {
        if (_local != null)
            _local.Speak(_lastText, _lastSpeaker);
        else
            OnPlaybackFinished?.Invoke();
    }
}
