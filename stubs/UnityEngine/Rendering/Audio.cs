// A plain stand-in for Unity's audio classes, written for this game so it runs as a .NET program.
// No sound is played: clips keep their samples and sources keep their settings and play state.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] m_Data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels],
            };
        }

        // Writes interleaved samples starting at a sample frame; what doesn't fit is dropped.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int start = offsetSamples * channels;
            if (start < 0 || start >= m_Data.Length) return false;
            Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Play state is kept against the real clock; a clip that doesn't loop ends after its length
        // over its pitch.
        double m_StartedAt = -1;
        float m_StartTime;
        bool m_Paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }

        static double Now => AudioSettings.dspTime;

        public void Play()
        {
            m_Paused = false;
            m_StartTime = 0f;
            m_StartedAt = Now;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public static class AudioSettings
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        // The audio system's clock in seconds, running from start-up.
        public static double dspTime => s_Clock.Elapsed.TotalSeconds;
    }
}
