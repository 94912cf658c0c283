using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json.Linq;

/// <summary>Optional <c>&lt;skillId&gt;.json</c> next to the strip; every field has a default, so an
/// effect without one still loads.</summary>
[Serializable]
public class BattleEffectStripInfo {
    public int frameWidth;
    public float arc;
    public float spin;
    public float fps          = 12f;
    public float pixelsPerUnit = 128f;
    public bool rotate        = true;
    public float duration     = 0.5f;
    public float scale        = 1f;
    public string impact      = "";
}

/// <summary>A loaded animation strip: its frames and the json's settings.</summary>
public sealed class BattleEffectStrip {
    public string Id { get; }
    public Sprite[] Frames { get; }
    public BattleEffectStripInfo Info { get; }
    /// <summary>Mean color of the opaque pixels.</summary>
    public Color AverageColor { get; }
    public BattleEffectStrip(string id, Sprite[] frames, BattleEffectStripInfo info, Color averageColor) {
        Id = id; Frames = frames; Info = info; AverageColor = averageColor;
    }

    /// <summary>
    /// A zero or negative fps falls back to 12, so FrameAt and Length never multiply or divide by
    /// zero.
    /// </summary>
    public float Fps => Info.fps > 0f ? Info.fps : 12f;

    public Sprite FrameAt(float seconds, bool loop) {
        int index = Mathf.FloorToInt(Mathf.Max(0f, seconds) * Fps);
        // Looping wraps, otherwise the last frame holds. Example: 12 fps at 0.5 s gives index 6;
        // with 4 frames that is frame 2 when looping and frame 3 when not.
        index = loop ? index % Frames.Length : Mathf.Min(index, Frames.Length - 1);
        return Frames[index];
    }
    public float Length => Frames.Length / Fps;
}

public static class BattleEffectLibrary {
    static readonly Dictionary<string, BattleEffectStrip> Cache = new Dictionary<string, BattleEffectStrip>();

    public static string FolderPath =>
        Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Effects");

    /// <summary>Returns the frames for an effect, or null if the PNG isn't there (or won't load).</summary>
    public static BattleEffectStrip Get(string id) {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Trimmed and lowercased, so " Fire" and "fire" share one cache entry and one file name.
        string key = id.Trim().ToLowerInvariant();
        if (Cache.TryGetValue(key, out var cached)) return cached;

        BattleEffectStrip strip = null;
        try { strip = Load(key); }
        catch (Exception e) { Debug.LogWarning($"[BattleEffectLibrary] Couldn't load effect '{key}': {e.Message}"); }

        if (strip == null) Debug.LogWarning($"[BattleEffectLibrary] No effect art for '{key}' in {FolderPath}");
        // Misses are cached as null too, so a missing or broken effect is tried and warned about
        // once per key.
        Cache[key] = strip;
        return strip;
    }

    public static bool Exists(string id) =>
        !string.IsNullOrWhiteSpace(id) && File.Exists(Path.Combine(FolderPath, id.Trim().ToLowerInvariant() + ".png"));

    static BattleEffectStrip Load(string key) {
        string path = Path.Combine(FolderPath, key + ".png");
        if (!File.Exists(path)) return null;

        var info = new BattleEffectStripInfo();
        string jsonPath = Path.Combine(FolderPath, key + ".json");
        if (File.Exists(jsonPath))
            JsonUtility.FromJsonOverwrite(File.ReadAllText(jsonPath), info);

        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!tex.LoadImage(File.ReadAllBytes(path))) return null;
        tex.wrapMode   = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Point;   // the whole game is pixel art
        tex.anisoLevel = 0;
        tex.name = key;

        // Frames are square (the strip's height) unless frameWidth says otherwise, laid side by side.
        int frameSize = info.frameWidth > 0 ? Mathf.Min(info.frameWidth, tex.width) : Mathf.Min(tex.height, tex.width);
        // Leftover columns are dropped: a 300x64 strip gives four 64px frames and ignores the last
        // 44px.
        int count = Mathf.Max(1, tex.width / frameSize);
        float ppu = info.pixelsPerUnit > 0f ? info.pixelsPerUnit : 128f;   // unscaled: 256px frames are 2u anyway
        var frames = new Sprite[count];
        for (int i = 0; i < count; i++) {
            // Each frame spans the full texture height, even when frameWidth makes it non-square.
            frames[i] = Sprite.Create(tex, new Rect(i * frameSize, 0, frameSize, tex.height),
                new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect);
            frames[i].name = $"{key}_{i}";
        }
        return new BattleEffectStrip(key, frames, info, AverageColor(tex));
    }

    /// <summary>Mean of the strip's opaque pixels; white when there are none.</summary>
    static Color AverageColor(Texture2D tex) {
        var px = tex.GetPixels32();
        long r = 0, g = 0, b = 0, n = 0;
        foreach (var p in px) {
            if (p.a < 128) continue;       // keyed background
            r += p.r; g += p.g; b += p.b; n++;
        }
        // The sums are long so large strips cannot overflow; channels come back in 0..1.
        return n == 0 ? Color.white : new Color(r / (255f * n), g / (255f * n), b / (255f * n));
    }
}
