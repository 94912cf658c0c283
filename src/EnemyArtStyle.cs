/*
 * Turns enemy sprite sheets into black-outlined pixel-art frames. EnemyArtStyle works on Color32
 * arrays in four steps. Each public method copies the texture's bottom-up rows into a padded
 * top-down buffer, outlines it in place, flips the rows back and returns a point-filtered texture
 * with the pivot moved into the padded frame. EnemyFrames reads an enemy's anim.json once and cuts
 * each clip's frames from the top of its PNG. It outlines them with OutlineNative, packs them into
 * a strip and caches the result per lowercased id, nulls included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json.Linq;

/// <summary>
/// Redraws enemy sheets with a thick black outline. <see cref="Restyle"/> enlarges a sheet by
/// <see cref="Scale"/> and outlines it; <see cref="OutlineNative"/> outlines it at its own size.
/// Gated by <c>partyStyle</c> in the "Battle/Enemies" sheet settings (<see cref="SpriteSettings.GetFullSheetSettings"/>).
/// </summary>
public static class EnemyArtStyle {
    /// <summary>Enlargement factor of <see cref="Restyle"/>.</summary>
    public const float Scale = 1.5f;
    /// <summary>
    /// Transparent border on every side, so edge pixels and the outer ring have room; Restyle also
    /// adds it to the pivot.
    /// </summary>
    const int Pad = 2;
    static readonly Color32 Clear = new Color32(0, 0, 0, 0);
    static readonly Color32 Black = new Color32(0, 0, 0, 255);

    /// <summary>
    /// False when the sheet settings are missing as well as when partyStyle is off.
    /// </summary>
    public static bool Enabled => SpriteSettings.GetFullSheetSettings("Battle/Enemies")?.partyStyle ?? false;

    /// <summary>
    /// Pixel-art 3x upscale (Scale3x), a 2x2-majority downscale back to 1.5x, then black on every
    /// edge pixel and a 1px black ring just outside them.
    /// </summary>
    public static Texture2D Restyle(Texture2D raw, Vector2 rawPivot, out Vector2 pivot) {
        int w = raw.width, h = raw.height;

        // GetPixels32 gives rows bottom-up; the copy stores them top-down inside the Pad border,
        // the order every later step indexes in.
        var src = raw.GetPixels32();
        int bw = w + 2*Pad, bh = h + 2*Pad;
        var big = new Color32[bw * bh];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                big[(y + Pad) * bw + x + Pad] = src[(h - 1 - y) * w + x];

        var tri = Scale3x(big, bw, bh);
        // Halving the tripled size gives 1.5x, rounded down: a padded width of 36 becomes 108,
        // then 54; with an odd width like 11, the tripled 33 gives 16 and its last column is never
        // read.
        int ow = 3 * bw / 2, oh = 3 * bh / 2;
        var center = Majority2(tri, 3 * bw, ow, oh);
        // BlackenEdge must come first: after AddRing the ring would be the shape's edge, and the
        // sprite's outer pixels would keep their color.
        BlackenEdge(center, ow, oh);
        AddRing(center, ow, oh);

        var flip = new Color32[ow * oh];
        for (int y = 0; y < oh; y++)
            Array.Copy(center, y * ow, flip, (oh - 1 - y) * ow, ow);

        var tex = new Texture2D(ow, oh, TextureFormat.RGBA32, false) {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point, anisoLevel = 0, name = raw.name };
        tex.SetPixels32(flip);
        tex.Apply(false, false);
        // The pivot is tracked in padded, scaled pixels from the top, then turned back into a
        // bottom-up fraction. Example: a 32x32 sheet with pivot (0.5, 0) gives ow = oh = 54, px =
        // 27 and py = 51, so the pivot is (0.5, about 0.056).
        float px = (rawPivot.x * w + Pad) * Scale, py = ((1f - rawPivot.y) * h + Pad) * Scale;
        pivot = new Vector2(px / ow, 1f - py / oh);
        return tex;
    }

    /// <summary>
    /// Outlines a sheet at its own size: pixels below half alpha become clear, the rest opaque; the
    /// edge pixels turn black and rings are added outside them. <paramref name="density"/> scales the
    /// stroke thickness, rounded to whole pixels and never below 2.
    /// </summary>
    public static Texture2D OutlineNative(Texture2D raw, Vector2 rawPivot, out Vector2 pivot, float density = 1f) {
        // The stroke t is split into lower pixels blackened inside and upper rings outside; frame
        // leaves one clear pixel beyond the last ring. Density 1 gives t = 2 (1 in, 1 out, frame
        // 2); density 2 gives t = 4 (2 in, 2 out, frame 3).
        int t = Mathf.Max(2, Mathf.RoundToInt(2f * density));
        int lower = t / 2, upper = t - lower, frame = upper + 1;
        int w = raw.width, h = raw.height;
        var src = raw.GetPixels32();
        int bw = w + 2 * frame, bh = h + 2 * frame;
        var big = new Color32[bw * bh];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) {
                var p = src[(h - 1 - y) * w + x];
                // Alpha is made binary so soft edges don't leave faint pixels that the outline
                // steps, which test only alpha > 0, would treat as solid.
                big[(y + frame) * bw + x + frame] = p.a < 128 ? Clear : new Color32(p.r, p.g, p.b, 255);
            }

        BlackenEdge(big, bw, bh, lower);
        // Each call grows the outline one pixel, since the previous ring is opaque and counts as
        // solid on the next call.
        for (int i = 0; i < upper; i++)
            AddRing(big, bw, bh);

        var flip = new Color32[bw * bh];
        for (int y = 0; y < bh; y++)
            Array.Copy(big, y * bw, flip, (bh - 1 - y) * bw, bw);

        var tex = new Texture2D(bw, bh, TextureFormat.RGBA32, false) {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point, anisoLevel = 0, name = raw.name };
        tex.SetPixels32(flip);
        tex.Apply(false, false);
        // Padding is equal on all sides, so the bottom-up fraction needs no inversion: 32x32 at
        // density 1 with pivot (0.5, 0) gives (18/36, 2/36).
        pivot = new Vector2((rawPivot.x * w + frame) / bw, (rawPivot.y * h + frame) / bh);
        return tex;
    }

    /// <summary>
    /// Two clear pixels are equal whatever their RGB; clear never equals opaque; otherwise all four
    /// channels must match.
    /// </summary>
    static bool Same(Color32 p, Color32 q) =>
        p.a == 0 || q.a == 0 ? p.a == 0 && q.a == 0 : p.r == q.r && p.g == q.g && p.b == q.b && p.a == q.a;

    /// <summary>
    /// Each source pixel becomes a 3x3 block of an output three times as large; neighbors past the
    /// border are clamped, so edge pixels compare with themselves there.
    /// </summary>
    static Color32[] Scale3x(Color32[] a, int w, int h) {
        var d = new Color32[9 * w * h];
        int OW = 3 * w;
        for (int y = 0; y < h; y++) {
            int ym = Mathf.Max(0, y - 1), yp = Mathf.Min(h - 1, y + 1);
            for (int x = 0; x < w; x++) {
                int xm = Mathf.Max(0, x - 1), xp = Mathf.Min(w - 1, x + 1);
                var a01 = a[ym * w + xm]; var a10 = a[ym * w + x]; var a12 = a[ym * w + xp];
                var a00 = a[y * w + xm]; var a11 = a[y * w + x]; var a21 = a[y * w + xp];
                var a10b = a[yp * w + xm]; var a20 = a[yp * w + x]; var a22 = a[yp * w + xp];

                Color32 b11 = a11, b12 = a11, b13 = a11, b21 = a11, b22 = a11, b23 = a11, b31 = a11, b32 = a11, b33 = a11;
                // The block stays a flat copy of the center unless the vertical pair and the
                // horizontal pair both differ; then a corner or side takes a neighbor's color only
                // where the matching pair agrees.
                if (!Same(a10, a20) && !Same(a00, a21)) {
                    bool up = Same(a00, a10), acrossUp = Same(a10, a21), down = Same(a00, a20), acrossDown = Same(a20, a21);
                    if (up) b11 = a00;
                    if (up && !Same(a11, a12) || acrossUp && !Same(a11, a01)) b12 = a10;
                    if (acrossUp) b13 = a21;
                    if (up && !Same(a11, a10b) || down && !Same(a11, a01)) b21 = a00;
                    if (acrossUp && !Same(a11, a22) || acrossDown && !Same(a11, a12)) b23 = a21;
                    if (down) b31 = a00;
                    if (down && !Same(a11, a22) || acrossDown && !Same(a11, a10b)) b32 = a20;
                    if (acrossDown) b33 = a21;
                }
                int r0 = 3 * y * OW + 3 * x, r1 = r0 + OW, r2 = r1 + OW;
                d[r0] = b11; d[r0 + 1] = b12; d[r0 + 2] = b13;
                d[r1] = b21; d[r1 + 1] = b22; d[r1 + 2] = b23;
                d[r2] = b31; d[r2 + 1] = b32; d[r2 + 2] = b33;
            }
        }
        return d;
    }

    /// <summary>Each 2x2 of the tripled image returns its most common opaque color (darkest on ties);
    /// clear when three or four of them are clear.</summary>
    static Color32[] Majority2(Color32[] a, int w, int ow, int oh) {
        var d = new Color32[ow * oh];
        var ps = new Color32[4];
        for (int y = 0; y < oh; y++)
            for (int x = 0; x < ow; x++) {
                // Output pixel (x, y) reads the 2x2 block at (2x, 2y) of the tripled image, whose
                // row stride is w.
                int i = 2 * y * w + 2 * x;
                ps[0] = a[i]; ps[1] = a[i + 1]; ps[2] = a[i + w]; ps[3] = a[i + w + 1];
                int clear = 0, best = -1; long bestScore = long.MinValue;
                for (int k = 0; k < 4; k++) {
                    if (ps[k].a == 0) { clear++; continue; }
                    int votes = 0;
                    for (int m = 0; m < 4; m++) if (Same(ps[k], ps[m])) votes++;
                    // r + g + b is at most 765, far below 10000 per vote, so it only breaks ties,
                    // toward the darker color. Example: two red, one black, one clear give red
                    // 19745 against black 10000.
                    long score = (long)votes * 10000 - (ps[k].r + ps[k].g + ps[k].b);
                    if (score > bestScore) { bestScore = score; best = k; }
                }
                // Two opaque pixels beside two clear ones still give a color; best is negative
                // only when all four are clear.
                d[y * ow + x] = clear >= 3 || best < 0 ? Clear : ps[best];
            }
        return d;
    }

    static bool Solid(Color32[] a, int w, int h, int x, int y) =>
        x >= 0 && y >= 0 && x < w && y < h && a[y * w + x].a > 0;

    /// <summary>Pixels with at least one transparent 4-connected neighbor turn black, alpha kept;
    /// repeated <paramref name="depth"/> times inward.</summary>
    static void BlackenEdge(Color32[] a, int w, int h, int depth = 1) {
        // A separate mask is needed because blackening keeps alpha; clearing a pixel from it moves
        // the next pass one layer inward.
        var inside = new bool[a.Length];
        for (int i = 0; i < a.Length; i++) inside[i] = a[i].a > 0;
        bool In(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && inside[y * w + x];
        var edge = new bool[a.Length];
        for (int pass = 0; pass < depth; pass++) {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    edge[y * w + x] = inside[y * w + x]
                        && (!In(x - 1, y) || !In(x + 1, y) || !In(x, y - 1) || !In(x, y + 1));
            // All edges are found before any change, so one pass strips exactly one layer; pixels
            // on the buffer border always count as edges.
            for (int i = 0; i < a.Length; i++)
                if (edge[i]) { a[i] = new Color32(0, 0, 0, a[i].a); inside[i] = false; }
        }
    }

    /// <summary>1px black ring just outside the outermost pixels (4-connected).</summary>
    static void AddRing(Color32[] a, int w, int h) {
        // Collected in full before writing, so new black pixels don't count as solid within the
        // same call.
        var ring = new bool[a.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                ring[y * w + x] = a[y * w + x].a == 0
                    && (Solid(a, w, h, x - 1, y) || Solid(a, w, h, x + 1, y)
                        || Solid(a, w, h, x, y - 1) || Solid(a, w, h, x, y + 1));
        for (int i = 0; i < a.Length; i++)
            if (ring[i]) a[i] = Black;
    }
}

/// <summary>
/// One enemy's battle animations: every clip listed in its
/// <c>StreamingAssets/Sprites/Battle/Enemies/Revamp/&lt;id&gt;/anim.json</c> is outlined at native scale
/// (<see cref="EnemyArtStyle.OutlineNative"/>) and packed into one strip texture per clip.
/// The json's "actions" map action ids to clips ("alternate" = every other basic attack, "none" = no clip).
/// </summary>
public sealed class EnemyFrames {
    public const float Density = 1.0f;
    public const string Idle = "idle", Flinch = "flinch", Attack = "attack", AltAttack = "alt_attack";

    public float SpeedScale { get; private set; } = 1f;
    public float Fps { get; private set; } = 8f;
    /// <summary>
    /// Set from the json's "alternate" flag; only then do unmapped plain attacks switch between
    /// Attack and AltAttack.
    /// </summary>
    bool alternate;
    readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
    readonly Dictionary<string, string> actions = new Dictionary<string, string>();
    public EnemyFrames() {}

    static readonly Dictionary<string, EnemyFrames> Cache = new Dictionary<string, EnemyFrames>();

    /// <summary>Null when the enemy has no anim.json or no idle clip.</summary>
    public static EnemyFrames For(string enemyId) {
        if (string.IsNullOrEmpty(enemyId)) return null;
        string key = enemyId.ToLowerInvariant();
        // Nulls are cached too, so an enemy without art, or whose load threw, is tried once.
        if (Cache.TryGetValue(key, out var cached)) return cached;
        EnemyFrames v = null;
        try { v = Load(key); } catch (Exception e) { Debug.LogError($"[EnemyFrames] {key}: {e.Message}"); }
        Cache[key] = v;
        return v;
    }

    /// <summary>
    /// Null for a null name or an unloaded clip, so a name from ClipForAction may still give no
    /// clip.
    /// </summary>
    public Clip Get(string clip) => clip != null && clips.TryGetValue(clip, out var c) ? c : null;

    /// <summary>Which clip an action plays (default: attack, alternating when the pack declared
    /// alternate). "none" => null. Unknown ids play the alternate attack.</summary>
    public string ClipForAction(string actionId, ref int basicAttacks) {
        string id = actionId ?? Attack;
        if (actions.TryGetValue(id, out var v)) {
            if (v == "none") return null;
            // The caller's counter is incremented on every call here: counts 0 and 2 play Attack,
            // 1 and 3 play AltAttack.
            if (v == "alternate") { return basicAttacks++ % 2 == 1 ? AltAttack : Attack; }
            return v;
        }
        // Without alternate the counter isn't touched and plain attacks always play Attack; any
        // other unmapped id plays AltAttack.
        if (id == Attack || id == "ohandattack") return alternate && basicAttacks++ % 2 == 1 ? AltAttack : Attack;
        return AltAttack;
    }

    static EnemyFrames Load(string key) {
        string dir = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Enemies", "Revamp", key);
        string json = Path.Combine(dir, "anim.json");
        if (!File.Exists(json)) return null;
        var root = JObject.Parse(File.ReadAllText(json));
        var sheetSettings = SpriteSettings.GetFullSheetSettings("Battle/Enemies");
        float speed = Mathf.Max(0.05f, sheetSettings?.enemyFrameSpeed ?? 1f);
        float fps = root.Value<float?>("fps") ?? 8f;
        var f = new EnemyFrames {
            Fps = fps * speed, SpeedScale = speed,
            alternate = root.Value<bool?>("alternate") ?? false };
        if (root["actions"] is JObject acts)
            foreach (var p in acts) f.actions[p.Key] = p.Value?.ToString();
        // boost is the json's density, at least 1; it thickens the stroke and raises pixels per
        // unit. Example: default 128 * 1.5 * 1 gives 192 ppu, or 384 at density 2.
        float boost = Mathf.Max(1f, root.Value<float?>("density") ?? 1f);
        float ppu = (sheetSettings?.pixelsPerUnit ?? 128f) * EnemyArtStyle.Scale * boost;
        if (root["clips"] is JObject clipsJson) {
            foreach (var p in clipsJson) {
                // Non-object entries and missing files are skipped silently; "file" defaults to
                // the clip key plus .png.
                if (!(p.Value is JObject c)) continue;
                string path = Path.Combine(dir, c.Value<string>("file") ?? p.Key + ".png");
                if (!File.Exists(path)) continue;
                var pivot = c["pivot"] as JArray;
                var clip = LoadClip(path, c.Value<int>("frames"), c.Value<int>("w"), c.Value<int>("h"),
                    pivot != null ? new Vector2(pivot[0].Value<float>(), pivot[1].Value<float>())
                                  : new Vector2(c.Value<int>("w") / 2f, c.Value<int>("h") / 2f), boost, ppu, key + "_" + p.Key);
                if (clip != null) {
                    // Only idle loops unless the json says otherwise; clip fps falls back to the
                    // pack fps, then is scaled and floored at 0.5.
                    clip.loop    = c.Value<bool?>("loop")  ?? p.Key == Idle;
                    clip.fps     = Mathf.Max(0.5f, (c.Value<float?>("fps") ?? fps) * speed);
                    clip.seconds = Mathf.Max(0f,   c.Value<float?>("seconds") ?? 0f);
                    clip.impact  = c.Value<int?>("impact") ?? -1;
                    f.clips[p.Key] = clip;
                }
            }
        }
        // A pack without a loaded idle clip counts as no pack.
        return f.clips.ContainsKey(Idle) ? f : null;
    }

    /// <summary>
    /// Cuts frames from the sheet's top row, outlines each and packs them into one strip,
    /// destroying the temporary textures. The pixel pivot from the top-left becomes a bottom-up
    /// fraction: 64x64 with (32, 60) gives (0.5, 0.0625).
    /// </summary>
    static Clip LoadClip(string path, int count, int w, int h, Vector2 pivotPx, float density, float ppu, string name) {
        var src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        src.LoadImage(File.ReadAllBytes(path));
        // The count is capped by how many w-wide frames fit; w counts as at least 1 in the
        // division.
        count = Mathf.Min(count, src.width / Mathf.Max(1, w));
        if (count <= 0 || src.height < h) { UnityEngine.Object.Destroy(src); return null; }

        // The json's pivot is in pixels from the frame's top-left corner.
        var rawPivot = new Vector2(pivotPx.x / w, 1f - pivotPx.y / h);
        var outlined = new Texture2D[count];
        var pivots = new Vector2[count];
        var frame = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var all = src.GetPixels32();
        for (int i = 0; i < count; i++) {
            // GetPixels32 is bottom-up, so starting at row src.height - h takes the sheet's top h
            // rows.
            frame.SetPixels32(Block(all, src.width, i * w, src.height - h, w, h));
            frame.Apply(false, false);
            outlined[i] = EnemyArtStyle.OutlineNative(frame, rawPivot, out pivots[i], density);
        }
        UnityEngine.Object.Destroy(frame);
        UnityEngine.Object.Destroy(src);

        // All frames share w, h and density, so they come out the same size and the first sets the
        // strip's cell width.
        int fw = outlined[0].width, fh = outlined[0].height;
        var strip = new Texture2D(fw * count, fh, TextureFormat.RGBA32, false) {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point, anisoLevel = 0, name = name };
        for (int i = 0; i < count; i++) {
            strip.SetPixels32(i * fw, 0, fw, fh, outlined[i].GetPixels32());
            UnityEngine.Object.Destroy(outlined[i]);
        }
        strip.Apply(false, false);

        var sprites = new Sprite[count];
        for (int i = 0; i < count; i++) {
            sprites[i] = Sprite.Create(strip, new Rect(i * fw, 0, fw, fh), pivots[i], ppu);
            sprites[i].name = $"{name}_{i}";
        }
        return new Clip { frames = sprites };
    }

    /// <summary>
    /// Copies a w by h rectangle at (x, y) from rows width long, keeping row order; LoadClip's
    /// checks keep it inside the source.
    /// </summary>
    static Color32[] Block(Color32[] all, int width, int x, int y, int w, int h) {
        var b = new Color32[w * h];
        for (int row = 0; row < h; row++)
            Array.Copy(all, (y + row) * width + x, b, row * w, w);
        return b;
    }

    public sealed class Clip {
        public Sprite[] frames;
        public bool loop;
        public float seconds;
        public float fps = 8f;
        public int impact = -1;
    }
}
