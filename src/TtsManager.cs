/*
 * Speaks Chinese text on the device. Speak stops any current speech, then runs espeak-ng on a
 * worker task to write a temporary WAV. It turns the WAV's 16-bit samples into an AudioClip and
 * plays it on an AudioSource that is added to this object on first use. A request counter lets
 * Stop or a newer Speak discard a synthesis that finishes late. Update polls the source every
 * frame and raises OnPlaybackFinished once the clip stops; empty text and failed synthesis raise
 * it right away.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// On-device speech synthesis: the system's synthesizer (espeak-ng, voice cmn) writes a WAV, which
/// plays as an AudioClip on this object's own AudioSource.
/// </summary>
public class TtsManager : MonoBehaviour, IChineseTts
{
    /// <summary>
    /// espeak-ng's speed in words per minute at rate 1. Rate 2 gives 350, and rate 0.5 gives 87.5,
    /// which rounds to 88.
    /// </summary>
    private const int BASE_WORDS_PER_MINUTE = 175;

    public event Action OnAudioStarted;

    /// <summary>Raised when playback ends, or when synthesis fails.</summary>
    public event Action OnPlaybackFinished;

    private AudioSource _audioSource;
    private float _rate = 1f;
    /// <summary>
    /// Incremented by every Speak and every Stop; a Speak plays only if the counter is unchanged
    /// when its synthesis returns.
    /// </summary>
    private int _request;
    /// <summary>
    /// True only between Play and the frame where Update sees the clip end, so OnPlaybackFinished
    /// fires once per clip.
    /// </summary>
    private bool _playing;

    public bool IsSpeaking { get; private set; }

    public void SetRate(float rate) { _rate = rate; }

    public async void Speak(string text, string speaker = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            Debug.LogWarning("[TtsManager] Speak called with empty text");
            OnPlaybackFinished?.Invoke();
            return;
        }

        Stop();
        // Stop has already incremented the counter, so this number is newer than any synthesis
        // still running.
        int request = ++_request;
        IsSpeaking = true;
        AudioClip clip = null;
        try
        {
            int wordsPerMinute = Mathf.RoundToInt(BASE_WORDS_PER_MINUTE * _rate);
            byte[] wav = await Task.Run(() => Synthesize(text, wordsPerMinute));
            clip = WavToClip(wav);
        }
        catch (Exception e)
        {
            Debug.LogError("[TtsManager] Synthesis failed: " + e.Message);
        }
        // A newer Speak or a Stop took over while synthesizing.
        if (request != _request) return;

        if (clip == null)
        {
            Debug.LogError("[TtsManager] No audio for: " + text);
            IsSpeaking = false;
            OnPlaybackFinished?.Invoke();
            return;
        }

        if (_audioSource == null)
            _audioSource = gameObject.AddComponent<AudioSource>();
        _audioSource.clip = clip;
        _audioSource.Play();
        _playing = true;
        OnAudioStarted?.Invoke();
    }

    public void Stop()
    {
        _request++;
        _playing = false;
        IsSpeaking = false;
        if (_audioSource != null)
            _audioSource.Stop();
    }

    private void Update()
    {
        // _audioSource is never null here when _playing is true, because _playing is set only
        // after the source exists.
        if (!_playing || _audioSource.isPlaying) return;
        _playing = false;
        IsSpeaking = false;
        OnPlaybackFinished?.Invoke();
    }

    private static byte[] Synthesize(string text, int wordsPerMinute)
    {
        // A unique file per call, so overlapping syntheses never share a path; the finally block
        // deletes it, even on failure.
        string wavPath = System.IO.Path.Combine(Application.temporaryCachePath, $"tts_{Guid.NewGuid():N}.wav");
        var info = new ProcessStartInfo("espeak-ng") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { "-v", "cmn", "-s", wordsPerMinute.ToString(), "-w", wavPath, text })
            info.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(info);
            // Standard error is read to the end before WaitForExit, so a full pipe cannot block
            // the process from exiting.
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception("espeak-ng exited with " + process.ExitCode + ": " + error);
            return System.IO.File.ReadAllBytes(wavPath);
        }
        finally
        {
            try { System.IO.File.Delete(wavPath); } catch { }
        }
    }

    private static AudioClip WavToClip(byte[] wav)
    {
        byte[] pcm = VolcengineProtocol.ExtractPcmFromWav(wav);
        // If the same array comes back, or fewer than two bytes come back, the result is null,
        // which Speak reports as no audio.
        if (pcm == wav || pcm.Length < 2) return null;
        // Offsets 22 and 24 are the channel count and the sample rate in a standard WAV header;
        // the samples are read as 16-bit little-endian.
        int channels = BitConverter.ToInt16(wav, 22);
        int frequency = BitConverter.ToInt32(wav, 24);
        var samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
        // The length is in frames: 44100 PCM bytes give 22050 samples, which is 22050 frames in
        // mono or 11025 in stereo.
        var clip = AudioClip.Create("tts", samples.Length / channels, channels, frequency, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
