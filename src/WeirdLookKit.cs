using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

// One place for this combat mode's skin: the window frame, the font, the
// shared colours and the odometer numbers.

/// <summary>The background look as authored - StreamingAssets/Data/WeirdBattle/weird_backgrounds.json.</summary>
public sealed class WeirdLookData
{
    public const string RelativePath = "Data/WeirdBattle/weird_backgrounds.json";
    public static string FullPath => Path.Combine(Application.streamingAssetsPath, RelativePath);

    public sealed class BackgroundJson
    {
        public List<LayerJson> layers = new List<LayerJson>();
    }

    public sealed class LayerJson
    {
        public string pattern = "stripes";
        public int band = 8;
        public float hAmp, hFreq, hSpeed;
        public bool interlace;
        public float vAmp, vFreq, vSpeed;
        public List<string> colors = new List<string>();
        public float cycle = 4f;
        public float scrollX, scrollY;
        public float alpha = 1f;
    }

    public Dictionary<string, BackgroundJson> backgrounds = new Dictionary<string, BackgroundJson>();

    /// <summary>
    /// Never returns null: a missing file, unreadable JSON or a JSON null all give empty data, so
    /// callers only need to handle unknown ids.
    /// </summary>
    public static WeirdLookData Load()
    {
        try
        {
            if (File.Exists(FullPath))
                return JsonConvert.DeserializeObject<WeirdLookData>(File.ReadAllText(FullPath)) ?? new WeirdLookData();
            Debug.LogWarning("[WeirdLook] Missing " + FullPath);
        }
        catch (Exception error)
        {
            Debug.LogError("[WeirdLook] Couldn't read " + FullPath + ": " + error.Message);
        }
        return new WeirdLookData();
    }

    public BackgroundJson Get(string id)
    {
        // A null id or an unknown id both give null rather than throwing.
        return id != null && backgrounds.TryGetValue(id, out BackgroundJson layers) ? layers : null;
    }
}

/// <summary>Shared measurements and small parts.</summary>
public static class WeirdLookKit
{
    // Art pixels to screen pixels.
    public const float Px = 4f;

    private static TMP_FontAsset font;
    private static bool fontTried;
    private static Sprite windowSprite;
    private static Sprite downWindowSprite;
    private static Sprite whiteSprite;

    // Orange Kid is built into a dynamic font asset at runtime, with the
    // default font's shader and the default font as fallback.
    public static TMP_FontAsset Font
    {
        get
        {
            // The flag is set before the attempt, so a failed build is not retried on every
            // access; later calls get the same result or the fallback.
            if (fontTried) return font;
            fontTried = true;
            try
            {
                var source = Resources.Load<Font>("Fonts & Materials/OrangeKid");
                if (source != null)
                {
                    // Sampling size 90 with padding 9 on a 1024 atlas; dynamic population adds
                    // glyphs as text first asks for them.
                    font = TMP_FontAsset.CreateFontAsset(source, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024,
                        AtlasPopulationMode.Dynamic, true);
                    TMP_FontAsset shader = CodeUIBuilder.DefaultFont;
                    // The material keeps its own texture and only borrows the default font's
                    // shader, so both fonts render with the same shading.
                    if (font != null && shader != null && shader.material != null)
                        font.material.shader = shader.material.shader;
                    if (font != null && shader != null)
                        font.fallbackFontAssetTable = new List<TMP_FontAsset> { shader };
                    if (font != null) font.name = "Orange Kid (runtime)";
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning("[WeirdLook] Couldn't make the font: " + error.Message);
                font = null;
            }
            // Any failure ends here, so callers get the default font, which may itself be null.
            if (font == null) font = CodeUIBuilder.DefaultFont;
            return font;
        }
    }

    // A text label in the right font and without word wrap.
    public static TextMeshProUGUI Text(RectTransform parent, string name, string content, float size,
        TextAlignmentOptions alignment)
    {
        var text = CodeUIBuilder.CreateText(parent, name, content, size, TextColor, alignment);
        // The builder's text is replaced with this style's font; if no font could be had, the
        // builder's own choice stays.
        if (Font != null) text.font = Font;
        text.enableWordWrapping = false;
        return text;
    }

    // The window frame: a 16x16 panel sliced with a 4-pixel border, its
    // corners rounded off.
    private static Color32 Transparent => new Color32(0, 0, 0, 0);

    public static Sprite WindowSprite(bool down = false)
    {
        // Each state is built once and cached separately, so normal and pressed windows never
        // share a sprite.
        if (!down && windowSprite != null) return windowSprite;
        if (down && downWindowSprite != null) return downWindowSprite;
        var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        // A light border, a grey rule right inside it and a dark fill; the
        // pressed state uses a red border and a dark red rule.
        var image = new Color32[256];
        Color32 border = down ? new Color32(232, 72, 64, 255) : new Color32(248, 248, 248, 255);
        Color32 accent = down ? new Color32(120, 32, 32, 255) : new Color32(136, 136, 152, 255);
        Color32 sheen = new Color32(12, 12, 20, 255);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                // The distance to the nearest edge, folded so all four sides and corners use the
                // same rule.
                int dx = Mathf.Min(x, 15 - x), dy = Mathf.Min(y, 15 - y);
                // Within three pixels of a corner the distance is measured
                // from a rounded arc; elsewhere from the nearest edge.
                float distance;
                if (dx < 3 && dy < 3)
                {
                    // The arc's centre sits three pixels in from the corner. For the corner pixel
                    // (0,0), cx = cy = 2.5, giving a distance of 3 - 3.54 = -0.54, so it is
                    // transparent. For (1,1) the distance is 0.88, which is border, and for (2,2)
                    // it is 2.29, which is fill.
                    float cx = 3 - dx - 0.5f, cy = 3 - dy - 0.5f;
                    distance = 3f - Mathf.Sqrt(cx * cx + cy * cy);
                }
                else distance = Mathf.Min(dx, dy);
                // Below 0 is outside the rounded shape, from 0 to 1 is the border, from 1 to 2 is
                // the rule, and everything else is fill.
                image[y * 16 + x] = distance < 0f ? Transparent : distance < 1f ? border
                    : distance < 2f ? accent : sheen;
            }
        texture.SetPixels32(image);
        texture.Apply();
        // The 4-pixel slice border matches the rounded corner and the rule, so stretching only the
        // centre keeps the corners crisp.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 25f, 0, SpriteMeshType.FullRect,
            new Vector4(4f, 4f, 4f, 4f));
        sprite.name = down ? "Weird Window (down)" : "Weird Window";
        if (down) downWindowSprite = sprite; else windowSprite = sprite;
        return sprite;
    }

    public static Sprite WhiteSprite
    {
        get
        {
            if (whiteSprite != null) return whiteSprite;
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            // Sixteen pixels fill the whole 4x4 texture.
            texture.SetPixels32(Enumerable.Repeat((Color32)Color.white, 16).ToArray());
            texture.Apply();
            whiteSprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            return whiteSprite;
        }
    }

    // One window rectangle in the style's white.
    public static RectTransform Window(RectTransform parent, string name, Vector2 anchor, Vector2 pivot,
        Vector2 position, Vector2 size)
    {
        var image = CodeUIBuilder.CreatePanel(parent, name, Color.white, false, false);
        image.sprite = WindowSprite();
        // Sliced, so the frame keeps its border width at any window size.
        image.type = Image.Type.Sliced;
        // The sprite is already the right size, so the border is not multiplied.
        image.pixelsPerUnitMultiplier = 1f;
        var rect = image.rectTransform;
        rect.anchorMin = rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    public static readonly Color TextColor = new Color(0.97f, 0.97f, 0.97f);
    public static readonly Color DimColor = new Color(0.5f, 0.5f, 0.56f);
    public static readonly Color MortalColor = new Color(1f, 0.36f, 0.3f);

    /// <summary>
    /// An odometer number: one rolling wheel per digit, so changed digits
    /// roll over while the rest stay put.
    /// </summary>
    public sealed class Odometer
    {
        private readonly TextMeshProUGUI[] current, next;
        private readonly int digits;
        private readonly float lineHeight;

        public Odometer(RectTransform parent, int digits, Vector2 rightTop, float digitWidth,
            float lineHeight, float fontSize)
        {
            this.digits = digits;
            this.lineHeight = lineHeight;
            current = new TextMeshProUGUI[digits];
            next = new TextMeshProUGUI[digits];
            for (int digit = 0; digit < digits; digit++)
            {
                // Each digit is a little window the two numbers slide past,
                // and it is masked so neither leaks into the others.
                var cell = CodeUIBuilder.CreateRect(parent, "Digit " + digit);
                cell.anchorMin = cell.anchorMax = new Vector2(0.5f, 1f);
                cell.pivot = new Vector2(1f, 1f);
                cell.anchoredPosition = rightTop + new Vector2(-digit * digitWidth, 0f);
                cell.sizeDelta = new Vector2(digitWidth, lineHeight);
                cell.gameObject.AddComponent<RectMask2D>();
                current[digit] = Digit(cell, "Now", digitWidth, lineHeight, fontSize);
                next[digit] = Digit(cell, "Next", digitWidth, lineHeight, fontSize);
            }
        }

        private static TextMeshProUGUI Digit(RectTransform cell, string name, float width, float height, float size)
        {
            var text = Text(cell, name, "0", size, TextAlignmentOptions.Center);
            var rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width + 8f, height);
            return text;
        }

        public void Set(float value, Color color)
        {
            // Negative values would give negative digits, so they show as zero.
            value = Mathf.Max(0f, value);
            for (int digit = 0; digit < digits; digit++)
            {
                float scale = Mathf.Pow(10f, digit);
                // Scale is 10 to the digit's power: 1 for the ones digit, 10 for the tens digit,
                // and so on.
                float whole = Mathf.Floor(value / scale);
                int shown = (int)(whole % 10f);
                // Fractional value left once this digit's own number is taken.
                float remainder = value - whole * scale;
                // A digit only rolls while every digit below it is at 9 and rolling over, as on a
                // real odometer. For 19.5, the ones digit has remainder 0.5 against a threshold of
                // 0, so progress is 0.5. The tens digit has remainder 9.5 against 9, so it is also
                // halfway from 1 to 2.
                float progress = Mathf.Clamp01(remainder > scale - 1f ? remainder - (scale - 1f) : 0f);
                current[digit].text = shown.ToString();
                next[digit].text = ((shown + 1) % 10).ToString();
                // Progress from 0 to 1 slides the current digit up by one line while the next
                // digit comes up from one line below, and the cell's mask clips both.
                current[digit].rectTransform.anchoredPosition = new Vector2(0f, progress * lineHeight);
                next[digit].rectTransform.anchoredPosition = new Vector2(0f, progress * lineHeight - lineHeight);
                // A number's empty leading digits are dimmed.
                bool quiet = digit > 0 && value < scale && progress <= 0f;
                Color fill = color; if (quiet) fill.a *= 0.3f;
                current[digit].color = fill;
                // The incoming digit is always drawn at full colour, because it only shows while
                // its own digit is becoming significant.
                next[digit].color = color;
            }
        }
    }
}
