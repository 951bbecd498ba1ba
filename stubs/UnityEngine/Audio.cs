// Stand-in for Unity's AudioSource, AudioClip, AudioListener and AudioRolloffMode: no sound is made, but settings, sample data and play state are kept.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        private AudioClip() { }

        public int samples { get; private set; }
        private int _channels;
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create needs positive samples, channels and frequency");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                _channels = channels,
                frequency = frequency,
                _data = new float[(long)lengthSamples * channels],
            };
        }

        // Interleaved samples from offsetSamples on, cut at the clip's end.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * _channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Sound runs on the audio clock, which a paused game (timeScale 0) does not stop.
        private bool _playing;
        private float _startsAt;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public float minDistance { get; set; } = 1f;
        [field: SerializeField] public float maxDistance { get; set; } = 500f;
        [field: SerializeField] public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        [field: SerializeField] public float dopplerLevel { get; set; } = 1f;
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public bool ignoreListenerPause { get; set; }
        [field: SerializeField] public int priority { get; set; } = 128;

        // True from Play until the clip has run its length at this pitch (for ever when looping), delays included.
        public bool isPlaying
        {
            get
            {
                if (!_playing || clip == null) return false;
                if (loop) return true;
                float runs = clip.length / Math.Max(Math.Abs(pitch), 1e-3f);
                return Time.unscaledTime < _startsAt + runs;
            }
        }

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            _playing = true;
            _startsAt = Time.unscaledTime + Math.Max(0f, delay);
        }

        public void Stop() => _playing = false;

        // Unity starts a play-on-awake source whenever it becomes enabled, and silences it when disabled.
        private void OnEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        private void OnDisable() => _playing = false;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
