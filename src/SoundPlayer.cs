using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays one-shot sounds from the SoundLibrary through a small pool of sources, at the volume of
/// their bar: world and battle sounds at the Sound bar, menu sounds at the Menu Sounds bar. Every
/// sound that plays is also noted in Recent with the unscaled time it started, so what played can
/// be checked without listening.
/// </summary>
public sealed class SoundPlayer : MonoBehaviour
{
    private const int Voices = 8;
    private const int RecentKept = 256;

    private static SoundPlayer instance;
    private static readonly List<(string id, float time)> recent = new List<(string id, float time)>();

    private readonly List<AudioSource> sources = new List<AudioSource>();
    private int next;

    /// <summary>The last sounds played, oldest first.</summary>
    public static IReadOnlyList<(string id, float time)> Recent => recent;

    /// <summary>Plays a sound at the Sound bar. Returns false, and plays nothing, when the library
    /// has no such sound.</summary>
    public static bool Play(string id, float volume = 1f, float pitch = 1f)
    {
        return PlayAt(id, SoundSettings.SoundGain * volume, pitch);
    }

    /// <summary>Plays a menu sound at the Menu Sounds bar.</summary>
    public static bool PlayMenu(string id, float volume = 1f)
    {
        return PlayAt(id, SoundSettings.MenuSoundGain * volume, 1f);
    }

    private static bool PlayAt(string id, float gain, float pitch)
    {
        string key = SoundLibrary.Normalize(id);
        AudioClip clip = SoundLibrary.Get(key);
        if (clip == null) return false;

        recent.Add((key, Time.unscaledTime));
        if (recent.Count > RecentKept) recent.RemoveAt(0);

        // The player object is made on the first sound and kept across scene loads.
        if (instance == null)
        {
            var go = new GameObject("SoundPlayer");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<SoundPlayer>();
        }
        AudioSource source = instance.NextSource();
        source.clip = clip;
        source.volume = Mathf.Clamp01(gain);
        source.pitch = pitch;
        source.Play();
        return true;
    }

    /// <summary>Sources are used round-robin, so a new sound cuts off the oldest of the pool rather
    /// than one still ringing.</summary>
    private AudioSource NextSource()
    {
        while (sources.Count < Voices)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            sources.Add(s);
        }
        AudioSource source = sources[next];
        next = (next + 1) % sources.Count;
        return source;
    }
}
