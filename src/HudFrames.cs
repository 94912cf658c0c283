using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds a <see cref="HudFrame"/> from the pack's spec and paints the
/// matching procedural sprite for its style. The rounded, skew and nes
/// shapes are 9-slice sources, so one art definition fits any rect.
/// </summary>
public static class HudFrames
{
    // In a Linear project translucent alpha is boosted so a partly
    // transparent overlay covers about as much as its authored value.
    public static Color AsWritten(Color c)
    {
        if (UnityEngine.QualitySettings.activeColorSpace == ColorSpace.Linear &&
            c.a > 0f && c.a < 1f)
        {
            // Opacity 0.5 becomes 1 - 0.5^2.2, about 0.78, so it covers the way the author saw it
            // in Gamma space; alpha 0 and 1 pass through unchanged.
            c.a = 1f - UnityEngine.Mathf.Pow(1f - c.a, 2.2f);
        }
        return c;
    }

    // Like AsWritten, but the alpha curve depends on the colour's luma:
    // dark colours take the boosted curve, bright ones the plain power curve.
    public static Color AsWrittenAny(Color c)
    {
        if (UnityEngine.QualitySettings.activeColorSpace != ColorSpace.Linear ||
            c.a <= 0f || c.a >= 1f)
            return c;
        // Rec. 709 luma weights, clamped so over-range colours still give a valid lerp factor.
        float luma = Mathf.Clamp01(0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b);
        float boosted = 1f - Mathf.Pow(1f - c.a, 2.2f);
        float plain = Mathf.Pow(c.a, 2.2f);
        // Luma 0 gives the boosted curve, luma 1 the plain one: alpha 0.5 spans about 0.78 (black)
        // to about 0.22 (white).
        c.a = Mathf.Lerp(boosted, plain, luma);
        return c;
    }

    public static HudFrame Parse(string name, JObject spec, HudPack pack)
    {
        var f = new HudFrame { Name = name };
        string type = (string)spec["type"] ?? "rounded";
        if (spec["shadow"] is JArray shadow && shadow.Count >= 2)
            f.Shadow = new Vector2((float)shadow[0], -(float)shadow[1]);
        if (spec["shadowColor"] != null)
            f.ShadowColor = pack.Color((string)spec["shadowColor"], f.ShadowColor);
        // Applied even when no shadowColor is given, so the default shadow colour is wired like
        // every other colour.
        f.ShadowColor = AsWritten(f.ShadowColor);
        f.UnitsPerPixel = spec["scale"] != null ? (float)spec["scale"] : 1f;
        if (type == "none") { f.None = true; return f; }
        if (type == "sprite")
        {
            var slice = spec["slice"] as JArray;
            // The spec lists slices as top, right, bottom, left; Unity borders take left, bottom,
            // right, top, hence the reordering.
            Vector4 s = slice != null && slice.Count >= 4
                ? new Vector4((float)slice[3], (float)slice[2], (float)slice[1], (float)slice[0]) // l b r t
                : Vector4.zero;
            f.Sprite = pack.LoadSprite((string)spec["sprite"], s,
                                       spec["pixel"] != null && (bool)spec["pixel"]);
            f.Tiled = spec["tile"] != null && (bool)spec["tile"];
            return f;
        }
        if (type == "nes")
        {
            Color fill = pack.Color((string)spec["fill"], new Color32(22, 22, 30, 255));
            f.Sprite = PaintNes(fill);
            // Read again because nes art defaults to 3 units per pixel, not the 1 set above.
            f.UnitsPerPixel = spec["scale"] != null ? (float)spec["scale"] : 3f;
            return f;
        }
        if (type == "skew")
        {
            Color fillA = pack.Color((string)spec["fill"], new Color(0, 0, 0, 0.8f));
            Color fillB = spec["fill2"] != null ? pack.Color((string)spec["fill2"], fillA) : fillA;
            Color border = pack.Color((string)spec["borderColor"], Color.clear);
            float borderPx = spec["border"] != null ? (float)spec["border"] : 0f;
            float skewPx = spec["skew"] != null ? (float)spec["skew"] : 16f;
            f.Sprite = PaintSkew(fillA, fillB, border, borderPx, skewPx);
            return f;
        }
        Color fillOnce = pack.Color((string)spec["fill"], new Color(0, 0, 0, 0.8f));
        // Without fill2 the gradient runs from the fill to itself and comes out flat.
        Color fillTwice = spec["fill2"] != null ? pack.Color((string)spec["fill2"], fillOnce) : fillOnce; // gradient: top
        Color borderColor = pack.Color((string)spec["borderColor"], Color.clear);
        Color bevel = spec["bevel"] != null ? pack.Color((string)spec["bevel"], Color.clear) : Color.clear;
        float border2 = spec["border"] != null ? (float)spec["border"] : 0f;
        float corner = spec["corner"] != null ? (float)spec["corner"] : 0f;
        // A corner of 999 or more asks for a capsule, painted with a 24px corner.
        f.Capsule = corner >= 999f;
        // The 24px corner is only a source size; HudCapsuleFit rescales it to half the live
        // height.
        float cornerPx = f.Capsule ? 24f : corner;
        f.CornerPixels = cornerPx;
        f.Sprite = PaintRounded(fillOnce, fillTwice, borderColor, bevel, border2,
                                cornerPx, type == "gradient",
                                spec["gamma"] != null && (bool)spec["gamma"]);
        return f;
    }

    /// <summary>
    /// Rounded rectangle with optional vertical gradient, border and bevel.
    /// Painted sprites are cached by their parameters.
    /// </summary>
    public static Sprite PaintRounded(Color fill, Color fill2, Color border, Color bevel,
                                      float borderPx, float cornerPx, bool gradient,
                                      bool gamma = false)
    {
        // gamma picks the luma-weighted alpha wire; the cache key holds the
        // wired colours.
        System.Func<Color, Color> wire = gamma ? AsWrittenAny : AsWritten;
        fill = wire(fill); fill2 = wire(fill2); border = wire(border); bevel = wire(bevel);
        // The key uses the wired colours, so the same colour wired two ways (gamma on or off)
        // gives two separate sprites.
        string key = $"r|{fill}|{fill2}|{border}|{bevel}|{borderPx}|{cornerPx}|{gradient}";
        // A cached sprite whose texture Unity has destroyed compares equal to null, so it is
        // painted again.
        if (Painted.TryGetValue(key, out Sprite cached) && cached != null) return cached;
        // The slice border must hold the whole corner plus the border and a 2px antialiasing
        // margin. Corner 12 with border 3 gives pad 14.
        int pad = Mathf.CeilToInt(Mathf.Max(cornerPx, borderPx) + 2f);
        int span = 64;
        // A vertical gradient needs a tall middle to run across; without one
        // the middle stays a few pixels, and the width always does.
        int w = pad * 2 + 4, h = pad * 2 + (gradient ? span : 4);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        var px = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float dist = RoundedDistance(x + 0.5f, y + 0.5f, w, h, cornerPx);
                // A pixel centre on the edge (distance 0) gets half coverage; half a pixel inside
                // is full.
                float cov = Mathf.Clamp01(dist + 0.5f);
                if (cov <= 0f) { px[y * w + x] = Color.clear; continue; }
                // v is 1 at the top row and 0 at the bottom, so fill2 is the top colour.
                float v = (y + 0.5f) / h;
                Color c = gradient ? Color.Lerp(fill, fill2, v) : fill;
                if (borderPx > 0f && dist < borderPx + 0.5f)
                    c = Color.Lerp(border, c, Mathf.Clamp01(dist - borderPx + 0.5f));
                // The bevel is a band about 1.5px wide just inside the border.
                if (bevel.a > 0f && dist >= borderPx + 0.5f && dist < borderPx + 2f)
                    c = Color.Lerp(c, bevel, 0.85f);
                // Straight alpha: coverage goes into alpha only.
                c.a *= cov;
                px[y * w + x] = c;
            }
        tex.SetPixels(px);
        // Passing true makes the texture non-readable and frees its CPU copy; later SetPixels
        // calls on it would fail.
        tex.Apply(false, true);
        var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect,
                              new Vector4(pad, pad, pad, pad));
        Painted[key] = s;
        return s;
    }

    /// <summary>
    /// Sharp-cornered skewed parallelogram, 64 px tall: the top edge is
    /// shifted <c>skew</c> px to the right (negative leans left), with
    /// antialiased slanted sides. <c>fill2</c> is the top end of a vertical
    /// gradient and <c>border</c> outlines the shape.
    /// </summary>
    public static Sprite PaintSkew(Color fill, Color fill2, Color border,
                                   float borderPx, float skewPx)
    {
        fill = AsWritten(fill); fill2 = AsWritten(fill2); border = AsWritten(border);
        string key = $"s|{fill}|{fill2}|{border}|{borderPx}|{skewPx}";
        if (Painted.TryGetValue(key, out Sprite cached) && cached != null) return cached;
        // The pad must hold the full lean so that the slanted ends sit entirely inside the
        // unstretched left and right slices.
        int pad = Mathf.CeilToInt(Mathf.Abs(skewPx) + borderPx + 3f);
        int w = pad * 2 + 4, h = 64;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        var px = new Color[w * h];
        // cos converts horizontal distance into perpendicular distance to the slanted side, so the
        // antialiasing stays one pixel wide.
        float cos = Mathf.Cos(Mathf.Atan2(Mathf.Abs(skewPx), h));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float fx = x + 0.5f, fy = y + 0.5f;
                // Each row is shifted by its share of the whole lean.
                float lean = skewPx * (fy / h);
                // With a negative skew the bottom row starts |skew| px in, so the top row can lean
                // left without leaving the texture.
                float l = 1f + Mathf.Max(0f, -skewPx) + lean;
                float r = w - 1f - Mathf.Max(0f, skewPx) + lean;
                float dist = Mathf.Min(Mathf.Min((fx - l) * cos, (r - fx) * cos),
                                       Mathf.Min(fy, h - fy));
                float cov = Mathf.Clamp01(dist + 0.5f);
                if (cov <= 0f) { px[y * w + x] = Color.clear; continue; }
                Color c = Color.Lerp(fill, fill2, fy / h);
                if (borderPx > 0f && dist < borderPx + 0.5f)
                    c = Color.Lerp(border, c, Mathf.Clamp01(dist - borderPx + 0.5f));
                c.a *= cov;
                px[y * w + x] = c;
            }
        tex.SetPixels(px);
        tex.Apply(false, true);
        // Sides keep the slanted padding; top and bottom only need the border.
        int border9 = Mathf.CeilToInt(borderPx + 2f);
        var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect,
                              new Vector4(pad, border9, pad, border9));
        Painted[key] = s;
        return s;
    }

    /// <summary>
    /// Signed distance to the rounded rectangle filling w x h; positive
    /// inside, so Clamp01(d+0.5) is the antialiased coverage.
    /// </summary>
    private static float RoundedDistance(float x, float y, int w, int h, float r)
    {
        float hx = w * 0.5f, hy = h * 0.5f;
        // Standard rounded-box SDF: q is the distance past the inner rectangle that is shrunk by
        // r.
        float qx = Mathf.Abs(x - hx) - (hx - r);
        float qy = Mathf.Abs(y - hy) - (hy - r);
        float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        return -outside;
    }

    public static Sprite Circle()
    {
        if (Painted.TryGetValue("circle", out Sprite cached) && cached != null) return cached;
        const int s = 128;
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        var px = new Color[s * s];
        Vector2 c = new Vector2(s / 2f, s / 2f);
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                // White, so the Image colour tints it; the edge pixels are antialiased over one
                // pixel.
                float dist = s / 2f - new Vector2(x + 0.5f - c.x, y + 0.5f - c.y).magnitude;
                px[y * s + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(dist + 0.5f));
            }
        tex.SetPixels(px);
        tex.Apply(false, true);
        var spr = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(.5f, .5f), 100f);
        Painted["circle"] = spr;
        return spr;
    }

    /// <summary>
    /// NES-style panel: black outline, white ring, black ring, then the fill.
    /// The outermost corner texels are cut clear. Point-filtered 16x16,
    /// sliced four texels on every side.
    /// </summary>
    public static Sprite PaintNes(Color fill)
    {
        string key = $"nes|{fill}";
        if (Painted.TryGetValue(key, out Sprite cached) && cached != null) return cached;
        const int n = 16;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Point
        };
        var px = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Ring index: distance to the nearest edge.
                int d = Mathf.Min(Mathf.Min(x, n - 1 - x), Mathf.Min(y, n - 1 - y));
                bool corner = (x < 2 || x > n - 3) && (y < 2 || y > n - 3);
                // d 0, 1, 2 give the black outline, white ring and black ring; d 3 and deeper is
                // fill, so the 4-texel slice keeps every ring in the corners.
                Color c = d == 2 ? Color.black : d == 1 ? Color.white : d == 0 ? Color.black : fill;
                // This clears the texels where x-distance plus y-distance is under 2, which are
                // the three outermost texels of each corner.
                if (corner && Mathf.Min(x, n - 1 - x) + Mathf.Min(y, n - 1 - y) < 2)
                    c = Color.clear;
                px[y * n + x] = c;
            }
        tex.SetPixels(px);
        tex.Apply(false, true);
        var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect,
                              new Vector4(4, 4, 4, 4));
        Painted[key] = s;
        return s;
    }

    /// <summary>
    /// Grows with every distinct parameter set and is never cleared.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Painted = new Dictionary<string, Sprite>();
}
