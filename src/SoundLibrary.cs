using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// The game's sound effects, one WAV file each under StreamingAssets/Sounds. A sound's id is its
/// path below that folder without the extension, in lower case with forward slashes
/// ("battle/hit" is Sounds/battle/hit.wav). Files are indexed on first use and decoded into clips
/// the first time each is asked for.
/// </summary>
public static class SoundLibrary
{
    private const string Folder = "Sounds";
    private const string Extension = ".wav";

    private static Dictionary<string, string> files;
    private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

    /// <summary>Every indexed sound id.</summary>
    public static IEnumerable<string> AllIds
    {
        get { EnsureIndexed(); return files.Keys.ToList(); }
    }

    public static bool Exists(string id)
    {
        EnsureIndexed();
        return files.ContainsKey(Normalize(id));
    }

    /// <summary>The sound's clip, or null when no file has that id or the file can't be read.</summary>
    public static AudioClip Get(string id)
    {
        EnsureIndexed();
        string key = Normalize(id);
        if (clips.TryGetValue(key, out var clip)) return clip;
        if (!files.TryGetValue(key, out string path)) return null;
        clip = Decode(path, key, out _, out _, out _, out _);
        // A file that fails to decode is remembered as null so it is not read again every play.
        clips[key] = clip;
        return clip;
    }

    /// <summary>The id form of a name: trimmed, lower case, forward slashes, with no extension and
    /// no leading "sounds/". " Battle\Hit.wav " becomes "battle/hit".</summary>
    public static string Normalize(string id)
    {
        if (string.IsNullOrEmpty(id)) return string.Empty;
        string key = id.Trim().Replace('\\', '/').ToLowerInvariant().TrimStart('/');
        if (key.EndsWith(Extension, StringComparison.Ordinal)) key = key.Substring(0, key.Length - Extension.Length);
        string prefix = Folder.ToLowerInvariant() + "/";
        if (key.StartsWith(prefix, StringComparison.Ordinal)) key = key.Substring(prefix.Length);
        return key;
    }

    private static void EnsureIndexed()
    {
        if (files != null) return;
        files = new Dictionary<string, string>();
        string root = Path.Combine(Application.streamingAssetsPath, Folder);
        if (!Directory.Exists(root))
        {
            Debug.LogWarning("[SoundLibrary] No sound folder at " + root + "; every sound is silent.");
            return;
        }
        foreach (string path in Directory.GetFiles(root, "*" + Extension, SearchOption.AllDirectories))
            files[Normalize(Path.GetRelativePath(root, path))] = path;
    }

    /// <summary>
    /// Reads a PCM (8, 16, 24 or 32 bit) or 32-bit float WAV file into a clip. Also reports the
    /// sample rate, the length in sample frames and the first loop of a "smpl" chunk, if the file
    /// has one (loopEnd is then exclusive, else both are -1). Returns null when the file is not a
    /// WAV this can read.
    /// </summary>
    internal static AudioClip Decode(string path, string name,
        out int frequency, out int frames, out int loopStart, out int loopEnd)
    {
        frequency = 0; frames = 0; loopStart = -1; loopEnd = -1;
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || Tag(bytes, 0) != "RIFF" || Tag(bytes, 8) != "WAVE")
            {
                Debug.LogError($"[SoundLibrary] {path} is not a WAV file.");
                return null;
            }

            int format = 0, channels = 0, bits = 0, dataAt = -1, dataLength = 0;
            for (int at = 12; at + 8 <= bytes.Length;)
            {
                string tag = Tag(bytes, at);
                int size = BitConverter.ToInt32(bytes, at + 4);
                int body = at + 8;
                if (tag == "fmt ")
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    frequency = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format in its sub-format GUID.
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(bytes, body + 24);
                }
                else if (tag == "data")
                {
                    dataAt = body;
                    dataLength = Math.Min(size, bytes.Length - body);
                }
                else if (tag == "smpl" && size >= 60 && BitConverter.ToInt32(bytes, body + 28) > 0)
                {
                    // The first sample loop: its start and its inclusive last frame.
                    loopStart = BitConverter.ToInt32(bytes, body + 44);
                    loopEnd = BitConverter.ToInt32(bytes, body + 48) + 1;
                }
                // Chunks are padded to an even length.
                at = body + size + (size & 1);
            }

            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool ieee = format == 3 && bits == 32;
            if (dataAt < 0 || channels <= 0 || frequency <= 0 || !(pcm || ieee))
            {
                Debug.LogError($"[SoundLibrary] {path}: unsupported WAV (format {format}, {bits} bit).");
                return null;
            }

            int width = bits / 8;
            int count = dataLength / width;
            frames = count / channels;
            var samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                int p = dataAt + i * width;
                samples[i] = ieee ? BitConverter.ToSingle(bytes, p) : bits switch
                {
                    8 => (bytes[p] - 128) / 128f,
                    16 => BitConverter.ToInt16(bytes, p) / 32768f,
                    24 => ((bytes[p] | bytes[p + 1] << 8 | (sbyte)bytes[p + 2] << 16)) / 8388608f,
                    _ => BitConverter.ToInt32(bytes, p) / 2147483648f,
                };
            }
            if (loopStart < 0 || loopEnd <= loopStart || loopEnd > frames) { loopStart = -1; loopEnd = -1; }

            AudioClip clip = AudioClip.Create(name, frames, channels, frequency, false);
            clip.SetData(samples, 0);
            return clip;
        }
        catch (Exception e)
        {
            Debug.LogError($"[SoundLibrary] Could not read {path}: {e.Message}");
            return null;
        }
    }

    private static string Tag(byte[] bytes, int at) =>
        at + 4 <= bytes.Length ? System.Text.Encoding.ASCII.GetString(bytes, at, 4) : string.Empty;
}
