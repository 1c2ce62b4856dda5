// Stand-in for the Unity engine (UnityEngine): audio clips holding samples and audio sources that log what they would play.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        private int m_Samples, m_Channels, m_Frequency;
        private float[] m_Data = new float[0];

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? m_Samples / (float)m_Frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;

        /// <summary>Reads interleaved samples from <paramref name="offsetSamples"/> (per channel), wrapping round the clip.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_Data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(offsetSamples * m_Channels + i) % m_Data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_Data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) m_Data[(offsetSamples * m_Channels + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float m_PlayingUntil = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying => Time.time < m_PlayingUntil;

        private static float Duration(AudioClip c, float pitch) => c != null ? c.length / Mathf.Max(Mathf.Abs(pitch), 0.01f) : 0f;

        /// <summary>
        /// Plays even when the source is disabled or its object is inactive, unlike Unity, which
        /// warns and plays nothing in that case.
        /// </summary>
        public void Play()
        {
            if (clip == null) return;
            m_PlayingUntil = loop ? float.PositiveInfinity : Time.time + Duration(clip, pitch);
            Debug.Log($"[Audio] {name} plays '{clip.name}' (volume {volume:0.##}, pitch {pitch:0.##}{(loop ? ", looping" : "")}) at {transform.position}");
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            m_PlayingUntil = Mathf.Max(m_PlayingUntil, Time.time + Duration(clip, pitch));
            Debug.Log($"[Audio] {name} plays one shot '{clip.name}' (volume {volume * volumeScale:0.##}) at {transform.position}");
        }

        public void Stop() => m_PlayingUntil = float.NegativeInfinity;

        /// <summary>
        /// Only logs, unlike Unity, which creates a temporary object with an AudioSource at the
        /// point and destroys it once the clip ends.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            Debug.Log($"[Audio] plays '{clip.name}' at {position} (volume {volume:0.##})");
        }
    }
}
