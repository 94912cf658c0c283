using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Background music. One track plays at a time, chosen by MusicDirector; a track is a WAV file
/// under StreamingAssets/Music named by its id ("act1/map" is Music/act1/map.wav). Each track
/// keeps its own place, so coming back to a screen carries its track on from where it was
/// rather than restarting it. A track with a loop (the "smpl" chunk of its file) repeats that
/// section instead of ending; one without plays once and stops. The music plays at the Music
/// bar's gain; Silenced mutes the output while everything else carries on.
/// </summary>
public sealed class MusicPlayer : MonoBehaviour
{
    private const string Folder = "Music";
    private const string Extension = ".wav";

    private sealed class Track
    {
        public string Id;
        public AudioClip Clip;
        public int Frequency;
        public int Frames;
        public int LoopStart;
        public int LoopEnd;
        /// <summary>In sample frames from the start of the file.</summary>
        public double Position;
        public bool Ended;
        public bool HasLoop => LoopStart >= 0 && LoopEnd > LoopStart;
    }

    private static MusicPlayer instance;
    private static readonly Dictionary<string, Track> decoded = new Dictionary<string, Track>();
    private static Track playing;

    private AudioSource source;

    /// <summary>Mutes the music's output; tracks are still chosen and still advance.</summary>
    public static bool Silenced;

    /// <summary>The track the game wants now, whether or not it can play.</summary>
    public static string Current { get; private set; }

    /// <summary>The track actually playing, or null (no file for the wanted track, or it ended).</summary>
    public static string Playing => playing?.Id;

    /// <summary>The gain the music plays at.</summary>
    public static float OutputVolume { get; private set; }

    /// <summary>Where the playing track is, in sample frames, and its loop section.</summary>
    public static (int position, int loopStart, int loopEnd, bool hasLoop) Cursor =>
        playing == null ? (0, 0, 0, false)
        : playing.HasLoop ? ((int)playing.Position, playing.LoopStart, playing.LoopEnd, true)
        : ((int)playing.Position, 0, 0, false);

    public static bool Exists(string track) => !string.IsNullOrEmpty(track) && File.Exists(PathOf(track));

    /// <summary>Whether the track is decoded and ready to start at once.</summary>
    public static bool IsDecoded(string track) =>
        !string.IsNullOrEmpty(track) && decoded.TryGetValue(track, out var t) && t != null;

    /// <summary>Moves the playing track to the given seconds before its loop end.</summary>
    public static void SeekNearLoopEnd(float seconds)
    {
        if (playing == null || !playing.HasLoop) return;
        playing.Position = Mathf.Max(playing.LoopStart, playing.LoopEnd - seconds * playing.Frequency);
    }

    /// <summary>Switches to the track, carrying on from its own place. Asking again for the
    /// current track changes nothing, so a track that ended stays ended while it is wanted.</summary>
    internal static void Request(string track)
    {
        if (track == Current) return;
        Current = track;
        playing = Load(track);
        if (playing != null && playing.Ended)
        {
            playing.Ended = false;
            playing.Position = 0;
        }
        if (instance == null) return;
        if (playing == null)
        {
            instance.source.clip = null;
            return;
        }
        instance.source.clip = playing.Clip;
        instance.source.pitch = 1f;
        instance.Apply();
        instance.source.Play();
    }

    /// <summary>Decodes a track ahead of time so it can start without a pause.</summary>
    internal static void Prepare(string track)
    {
        Load(track);
    }

    private static Track Load(string track)
    {
        if (string.IsNullOrEmpty(track)) return null;
        if (decoded.TryGetValue(track, out var known)) return known;
        if (!Exists(track)) return null;
        AudioClip clip = SoundLibrary.Decode(PathOf(track), track,
            out int frequency, out int frames, out int loopStart, out int loopEnd);
        // A file that can't be read is remembered as null so it is not decoded again.
        Track loaded = clip == null ? null : new Track
        {
            Id = track, Clip = clip, Frequency = frequency, Frames = frames,
            LoopStart = loopStart, LoopEnd = loopEnd,
        };
        decoded[track] = loaded;
        return loaded;
    }

    private static string PathOf(string track) =>
        Path.Combine(Application.streamingAssetsPath, Folder, track.Replace('\\', '/') + Extension);

    /// <summary>The player lives for the whole session, from before the first scene, so the title
    /// has its music before any run exists.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        if (instance != null) return;
        var go = new GameObject("MusicPlayer");
        DontDestroyOnLoad(go);
        go.AddComponent<MusicPlayer>();
    }

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        // Music carries on under a pause menu.
        source.ignoreListenerPause = true;
    }

    private void Update()
    {
        MusicDirector.Refresh();
        // Unscaled, so the music keeps its place while the game is paused or sped up.
        Advance(Time.unscaledDeltaTime);
        Apply();
    }

    private void Apply()
    {
        OutputVolume = SoundSettings.MusicGain;
        source.volume = Silenced ? 0f : OutputVolume;
    }

    private static void Advance(float seconds)
    {
        if (playing == null) return;
        playing.Position += seconds * (double)playing.Frequency;
        if (playing.HasLoop)
        {
            // Past the loop end the track goes on from the loop start by the same amount.
            while (playing.Position >= playing.LoopEnd)
                playing.Position -= playing.LoopEnd - playing.LoopStart;
        }
        else if (playing.Position >= playing.Frames)
        {
            playing.Ended = true;
            playing = null;
            instance.source.clip = null;
        }
    }
}
