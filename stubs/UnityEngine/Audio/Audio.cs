// Stand-in for Unity (not Unity's code): AudioClip and AudioSource; no sound is mixed, each sound that starts prints one line. See README.
using System;
using System.Globalization;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        [SerializeField] private int m_Samples, m_Frequency;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (frequency <= 0) throw new ArgumentException("frequency must be positive");
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Frequency = frequency };
        }

        public float length => (float)m_Samples / m_Frequency;
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f, m_SpatialBlend;
        [SerializeField] private bool m_Loop, m_PlayOnAwake = true;
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private float m_StartTime;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }

        // Sound runs in real time; it ends after the clip's length unless it loops.
        public bool isPlaying => m_Playing && m_Clip != null && (m_Loop || Time.unscaledTime - m_StartTime < m_Clip.length);

        public void Play()
        {
            // An inactive or disabled source returns silently here, where Unity logs a warning
            // that a disabled audio source cannot play.
            if (m_Clip == null || !isActiveAndEnabled) return;
            m_Playing = true;
            m_StartTime = Time.unscaledTime;
            Announce(m_Clip, m_Volume);
        }

        public void Stop() => m_Playing = false;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // A null clip returns silently in this stub, where Unity logs a warning.
            if (clip == null || !isActiveAndEnabled) return;
            Announce(clip, m_Volume * volumeScale);
        }

        private void Announce(AudioClip c, float v) =>
            Console.WriteLine("[Audio] " + gameObject.name + ": " + c.name + " (volume " + v.ToString("0.00", CultureInfo.InvariantCulture) + ")");

        private void OnEnable() { if (m_PlayOnAwake) Play(); }
        private void OnDisable() => m_Playing = false;
    }
}
