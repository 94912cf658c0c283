using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Reads the per-venue looks from hd2d.json and caches one <see cref="Hd2dLook"/> per backdrop.
/// </summary>
public static class Hd2dLooks
{
    /// <summary>
    /// The file's defaults, then the backdrop's own entry, over the built-in values. With no haze colour written
    /// anywhere the haze takes the wall's own colour; with no rim colour the rim takes the sun's, or a lightened haze.
    /// </summary>
    public static Hd2dLook For(Sprite backdrop)
    {
        // A null backdrop uses the key "" and is cached under it like any other.
        string key = backdrop != null ? backdrop.name.ToLowerInvariant() : "";
        if (Cache.TryGetValue(key, out var cached)) return cached;

        var file = Load();
        var look = new Hd2dLook { Id = key };
        // Defaults go first and the backdrop's own entry after, so any field the entry sets wins.
        Apply(look, file.defaults);
        Entry own = null;
        if (file.backgrounds != null)
            foreach (var pair in file.backgrounds)
                if (string.Equals(pair.Key, key, System.StringComparison.OrdinalIgnoreCase)) { own = pair.Value; break; }
        Apply(look, own);

        // Only a haze colour written somewhere in the file stops the one sampled from the wall.
        if (own?.hazeColor == null && file.defaults?.hazeColor == null && backdrop != null)
            look.HazeColor = WallColour(backdrop, look.Horizon);
        if (own?.rimColor == null && file.defaults?.rimColor == null)
            look.RimColor = look.HasSun ? look.SunColor : Color.Lerp(look.HazeColor, Color.white, 0.5f);

        Cache[key] = look;
        return look;
    }

    /// <summary>
    /// Drops the loaded file and every cached look, so the next <see cref="For"/> reads the file again.
    /// </summary>
    public static void Reload()
    {
        file = null;
        Cache.Clear();
    }

    static readonly Dictionary<string, Hd2dLook> Cache = new Dictionary<string, Hd2dLook>();
    static FileData file;

    [System.Serializable]
    class Entry
    {
        public float? horizon, gap, glow, rays, haze, rim, farBlur, nearBlur, bloomThreshold, bloom,
            contrast, saturation, exposure, vignette, motes, shadow, shadowLength, drift, lean, zoom;
        public float[] sun, sunColor, hazeColor, light, rimColor, shadows, highlights, motesColor;
        public bool? floor;
        public MotionEntry motion;
    }

    [System.Serializable]
    class MotionEntry
    {
        public float? speed, spacing, streak, thickness, lights, ribs, feather;
        public float[] lightColor;
        public List<AreaEntry> areas;
    }

    [System.Serializable]
    class AreaEntry { public float[] rect, dir, lightAt; }

    [System.Serializable]
    class FileData
    {
        public Entry defaults;
        public Dictionary<string, Entry> backgrounds;
    }

    /// <summary>
    /// A missing file or a bad hand-edit reads as the built-in values: one wrong number in the file
    /// shouldn't take a battle with it.
    /// </summary>
    static FileData Load()
    {
        if (file != null) return file;
        // The empty FileData is stored before the read, so a failed read isn't retried until
        // Reload.
        file = new FileData();
        string path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Backgrounds", "hd2d.json");
        try
        {
            if (File.Exists(path))
                file = JsonConvert.DeserializeObject<FileData>(File.ReadAllText(path)) ?? new FileData();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[Hd2dLooks] Couldn't read hd2d.json: " + e.Message);
            file = new FileData();
        }
        return file;
    }

    static void Apply(Hd2dLook look, Entry e)
    {
        if (e == null) return;
        look.Floor = e.floor ?? look.Floor;
        look.Horizon = e.horizon ?? look.Horizon;
        look.Gap = e.gap ?? look.Gap;
        if (e.sun != null && e.sun.Length >= 2)
        {
            look.HasSun = true;
            look.SunPosition = new Vector2(e.sun[0], e.sun[1]);
        }
        look.SunColor = ColourOf(e.sunColor, look.SunColor);
        look.Glow = e.glow ?? look.Glow;
        look.Rays = e.rays ?? look.Rays;
        look.Haze = e.haze ?? look.Haze;
        look.HazeColor = ColourOf(e.hazeColor, look.HazeColor);
        look.Light = ColourOf(e.light, look.Light);
        look.Rim = e.rim ?? look.Rim;
        look.RimColor = ColourOf(e.rimColor, look.RimColor);
        look.FarBlur = e.farBlur ?? look.FarBlur;
        look.NearBlur = e.nearBlur ?? look.NearBlur;
        look.BloomThreshold = e.bloomThreshold ?? look.BloomThreshold;
        look.Bloom = e.bloom ?? look.Bloom;
        look.Shadows = ColourOf(e.shadows, look.Shadows);
        look.Highlights = ColourOf(e.highlights, look.Highlights);
        look.Contrast = e.contrast ?? look.Contrast;
        look.Saturation = e.saturation ?? look.Saturation;
        look.Exposure = e.exposure ?? look.Exposure;
        look.Vignette = e.vignette ?? look.Vignette;
        look.Motes = e.motes ?? look.Motes;
        look.MotesColor = ColourOf(e.motesColor, look.MotesColor);
        look.Shadow = e.shadow ?? look.Shadow;
        look.ShadowLength = e.shadowLength ?? look.ShadowLength;
        look.Drift = e.drift ?? look.Drift;
        look.Lean = e.lean ?? look.Lean;
        look.Zoom = e.zoom ?? look.Zoom;
        // A motion block replaces the one before it completely rather than merging; a motion with
        // no usable area comes back null and so clears it.
        if (e.motion != null) look.Motion = MotionOf(e.motion);
    }

    /// <summary>
    /// Up to <see cref="Hd2dMotion.MaxAreas"/> areas, each needing a four-number <c>rect</c>. Without a <c>dir</c> an area
    /// moves left; without a <c>lightAt</c> its light sits centred across the rect, 35% of the way along its height.
    /// Null when no area is usable.
    /// </summary>
    static Hd2dMotion MotionOf(MotionEntry e)
    {
        var motion = new Hd2dMotion
        {
            Speed = e.speed ?? 500f,
            Spacing = Mathf.Max(1, e.spacing ?? 150f),
            Streak = Mathf.Max(0.5f, e.streak ?? 28f),
            Thickness = Mathf.Max(0.5f, e.thickness ?? 5f),
            Lights = e.lights ?? 0.9f,
            LightColor = ColourOf(e.lightColor, new Color(1f, 0.8f, 0.48f)),
            Ribs = Mathf.Clamp01(e.ribs ?? 0.35f),
            Feather = Mathf.Max(0.5f, e.feather ?? 6f),
        };
        foreach (var area in e.areas ?? new List<AreaEntry>())
        {
            if (area?.rect == null || area.rect.Length < 4 || motion.Areas.Count >= Hd2dMotion.MaxAreas) continue;
            var dir = area.dir != null && area.dir.Length >= 2 ? new Vector2(area.dir[0], area.dir[1]) : Vector2.left;
            // A zero-length dir would normalise to zero, so it falls back to left as well.
            if (dir.sqrMagnitude < 1e-6f) dir = Vector2.left;
            var lightAt = area.lightAt != null && area.lightAt.Length >= 2
                ? new Vector2(area.lightAt[0], area.lightAt[1])
                : new Vector2((area.rect[0] + area.rect[2]) * 0.5f, area.rect[1] + (area.rect[3] - area.rect[1]) * 0.35f);
            motion.Areas.Add(new Hd2dMotion.Area
            {
                Rect = new Vector4(area.rect[0], area.rect[1], area.rect[2], area.rect[3]),
                Dir = dir.normalized,
                LightAt = lightAt,
            });
        }
        return motion.Areas.Count > 0 ? motion : null;
    }

    static Color ColourOf(float[] rgb, Color fallback)
    {
        if (rgb == null || rgb.Length < 3) return fallback;
        // With only three numbers, the alpha is taken from the fallback.
        return new Color(rgb[0], rgb[1], rgb[2], rgb.Length > 3 ? rgb[3] : fallback.a);
    }

    /// <summary>
    /// The wall's own colour, averaged over every other pixel above the horizon, then lightened a third of the way toward white.
    /// </summary>
    static Color WallColour(Sprite backdrop, float horizon)
    {
        var tex = backdrop.texture;
        if (tex == null || !tex.isReadable) return new Color(0.8f, 0.85f, 0.9f);

        var rect = backdrop.textureRect;
        // Uses the full texture height, not rect.height, so the horizon is measured on the whole
        // sheet.
        int xMin = (int)rect.x, w = (int)rect.width, h = tex.height;
        // Rows count from the bottom, so the part above a horizon of 0.38 runs from about 62% of
        // the height up to the top row.
        int top = h - 1, bottom = Mathf.Clamp(Mathf.RoundToInt(h * (1 - horizon)), 0, top);

        // Reads the whole sheet, so row * tex.width + x indexes it in sheet coordinates.
        var px = tex.GetPixels32();
        double r = 0, g = 0, b = 0;
        int n = 0;
        for (int y = bottom; y <= top; y += 2)
        {
            int row = y * tex.width;
            for (int x = xMin; x < xMin + w; x += 2)
            {
                var c = px[row + x];
                if (c.a < 16 || (c.r < 12 && c.g < 12 && c.b < 12)) continue;   // transparent or near-black pixels don't count
                r += c.r; g += c.g; b += c.b; n++;
            }
        }
        if (n == 0) return new Color(0.8f, 0.85f, 0.9f);

        return Color.Lerp(new Color((float)(r / n / 255), (float)(g / n / 255), (float)(b / n / 255)), Color.white, 0.33f);
    }
}
