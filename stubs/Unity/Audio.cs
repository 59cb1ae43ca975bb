// Stand-in for the Unity engine's sound: AudioClip (samples in memory), AudioSource (plays for
// the clip's length in game time), AudioListener.volume, and Microphone, a stand-in device that
// hears the samples the host gives it (no samples: no device).
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, MPEG, WAV }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>
        /// Writing past the clip's end is cut short here, and an offset beyond the end returns
        /// false. Unity instead wraps the rest of the data round to the clip's start.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int count = Math.Min(data.Length, _data.Length - start);
            if (count < 0) return false;
            Array.Copy(data, 0, _data, start, count);
            return true;
        }

        /// <summary>
        /// Reading past the end stops at the last sample here, and the rest of data keeps its old
        /// values. Unity wraps round and reads on from the clip's start.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int count = Math.Min(data.Length, _data.Length - start);
            if (count < 0) return false;
            Array.Copy(_data, start, data, 0, count);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] internal AudioClip clipValue;
        [SerializeField] internal float pitchValue = 1f;
        [SerializeField] internal bool playOnAwakeFlag = true;
        private float _startTime = -1f;

        public AudioClip clip { get => clipValue; set => clipValue = value; }
        public float pitch { get => pitchValue; set => pitchValue = value; }
        public bool playOnAwake { get => playOnAwakeFlag; set => playOnAwakeFlag = value; }

        public void Play() { _startTime = clip != null ? Time.time : -1f; }
        public void Stop() { _startTime = -1f; }

        /// <summary>Seconds played, in the clip's own time.</summary>
        public float time => _startTime < 0 ? 0 : (Time.time - _startTime) * Math.Abs(pitch);

        public bool isPlaying =>
            _startTime >= 0 && clip != null && isActiveAndEnabled && pitch != 0 && time < clip.length;
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public static class Microphone
    {
        internal static float[] input;
        private static AudioClip _clip;
        private static float _startTime;

        public static string[] devices => input != null ? new[] { "Stand-in Microphone" } : Array.Empty<string>();

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (input == null) return null;
            _clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            _clip.SetData(input, 0);
            _startTime = Time.time;
            return _clip;
        }

        /// <summary>Samples heard so far: the elapsed time's worth, up to what the host gave.</summary>
        public static int GetPosition(string deviceName)
        {
            if (_clip == null) return 0;
            int elapsed = (int)((Time.time - _startTime) * _clip.frequency);
            return Math.Min(Math.Min(elapsed, input?.Length ?? 0), _clip.samples);
        }

        public static bool IsRecording(string deviceName) => _clip != null;
        public static void End(string deviceName) { _clip = null; }
        internal static void Reset() { input = null; _clip = null; }
    }
}
