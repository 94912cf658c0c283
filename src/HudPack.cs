/*
 * Reads one pack folder's `hud.json`, or its `hud.xml` through XmlTheme, into a JObject, and fills
 * case-insensitive tables of colours, font files, text styles and frames. Other code then resolves
 * names through Color, Frame, LoadSprite, Font and TextStyle at the point of use; sprites and
 * fonts are built on first request and cached. HudFonts keeps a static font cache shared by every
 * pack, and XmlTheme turns XML into the same JSON shape, so the rest of the code reads one format.
 * Problems go into Warnings instead of stopping the load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

/// A HUD pack: a folder under StreamingAssets/Huds with a `hud.json` (`hud.xml`
/// is accepted too) and, optionally, a Lua script next to it.
///
/// A pack states what things look like: colours, fonts, frames, pictures and
/// text styles.
public sealed class HudPack
{
    public string Id;
    public string Name;
    public int Order;
    public string Folder;
    public JObject Json;
    public JObject Battle;
    public JObject Screens;
    public string LuaFile;

    private readonly Dictionary<string, Color> colors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> fontFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TMP_FontAsset> fonts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HudFrame> frames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Sprite> sprites = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JObject> textStyles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Warnings added during Load are logged once at its end; later ones from Color, Frame,
    /// LoadSprite and Font are only appended to the list.
    /// </summary>
    public readonly List<string> Warnings = new();

    public static HudPack Load(string folder)
    {
        string json = Path.Combine(folder, "hud.json");
        string xml = Path.Combine(folder, "hud.xml");
        // With neither file present the folder is not a pack and null is returned.
        if (!File.Exists(json) && !File.Exists(xml)) return null;

        JObject root;
        try
        {
            // When both files exist, the JSON one is read and the XML one is ignored.
            root = File.Exists(json)
                ? JObject.Parse(File.ReadAllText(json))
                : XmlTheme.Read(xml);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[HudPack] {json}: {ex.Message}");
            return null;
        }

        // Example: folder `Huds/Neon` with no `id`, `name` or `order` gives Id "neon", Name "NEON"
        // and Order 100. Battle is never null, but Screens and LuaFile may be.
        var pack = new HudPack
        {
            Folder = folder,
            Json = root,
            Id = ((string)root["id"] ?? Path.GetFileName(folder)).ToLowerInvariant(),
            Name = (string)root["name"] ?? Path.GetFileName(folder).ToUpperInvariant(),
            Order = root["order"] != null ? (int)root["order"] : 100,
            Battle = root["battle"] as JObject ?? new JObject(),
            Screens = root["screens"] as JObject,
            LuaFile = (string)root["lua"],
        };

        if (root["colors"] is JObject cs)
            foreach (var p in cs.Properties())
                pack.colors[p.Name] = ParseColor((string)p.Value, UnityEngine.Color.magenta, pack.Warnings, p.Name);

        if (root["fonts"] is JObject fs)
            foreach (var p in fs.Properties()) pack.fontFiles[p.Name] = (string)p.Value;

        if (root["text"] is JObject tx)
            foreach (var p in tx.Properties())
                if (p.Value is JObject o) pack.textStyles[p.Name] = o;

        if (root["frames"] is JObject fr)
            foreach (var p in fr.Properties())
                if (p.Value is JObject o) pack.frames[p.Name] = HudFrames.Parse(p.Name, o, pack);

        foreach (var w in pack.Warnings) Debug.LogWarning($"[HudPack {pack.Id}] {w}");
        return pack;
    }

    /// A `#RRGGBB(AA)` in the pack, or a named colour from `colors`. Garbage
    /// never throws — it falls back, and a named colour that can't be read
    /// shows up magenta.
    public Color Color(string nameOrHex, Color fallback)
    {
        if (string.IsNullOrEmpty(nameOrHex)) return fallback;
        // Pack names are checked first; anything else is read as hex. A bare HTML name such as
        // "gold" becomes "#gold", fails, warns and returns the fallback.
        if (colors.TryGetValue(nameOrHex, out var named)) return named;
        return ParseColor(nameOrHex, fallback, Warnings, nameOrHex);
    }

    public Color Color(JToken token, Color fallback) =>
        token != null ? Color((string)token, fallback) : fallback;

    public bool HasColor(string name) => !string.IsNullOrEmpty(name) && colors.ContainsKey(name);

    private static Color ParseColor(string s, Color fallback, List<string> warnings, string what)
    {
        if (string.IsNullOrEmpty(s)) return fallback;
        // Example: "ff8800" becomes "#ff8800" and parses to orange; "#ff880080" adds half alpha.
        var text = s.StartsWith("#") ? s : "#" + s;
        if (ColorUtility.TryParseHtmlString(text, out var c)) return c;
        warnings?.Add($"colour '{what}': can't read '{s}'");
        return fallback;
    }

    public HudFrame Frame(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (frames.TryGetValue(name, out var f)) return f;
        Warnings.Add($"no frame '{name}'");
        // Storing null means a missing frame is warned about once, and HasFrame reports false for
        // it afterwards.
        frames[name] = null;
        return null;
    }

    public HudFrame Frame(JToken token) => token != null ? Frame((string)token) : null;

    public bool HasFrame(string name) => !string.IsNullOrEmpty(name) && frames.TryGetValue(name, out var f) && f != null;

    /// A path relative to the pack's folder; `/` works on every platform.
    public string FilePath(string relative)
    {
        if (string.IsNullOrEmpty(relative)) return null;
        return Path.Combine(Folder, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    /// A picture from the pack. `border` is the 9-slice border in texture
    /// pixels (left, bottom, right, top) for panel-like art.
    public Sprite LoadSprite(string relative, Vector4 border = default, bool pixel = false)
    {
        if (string.IsNullOrEmpty(relative)) return null;
        // The key includes border and filtering, so one file asked for with different settings
        // gets a separate texture and sprite per combination.
        var key = relative + "|" + border + "|" + pixel;
        if (sprites.TryGetValue(key, out var sprite)) return sprite;

        var path = FilePath(relative);
        if (!File.Exists(path))
        {
            Warnings.Add($"missing image '{relative}'");
            // A missing image is cached as null, so it warns only once.
            sprites[key] = null;
            return null;
        }
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        // LoadImage resizes the 2×2 placeholder to the image, and the final true marks the texture
        // non-readable after upload.
        ImageConversion.LoadImage(tex, File.ReadAllBytes(path), true);
        tex.filterMode = pixel ? FilterMode.Point : FilterMode.Bilinear;
        // Sprites are centre-pivoted at 100 pixels per unit; the border makes 9-slice drawing
        // possible.
        sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
            100f, 0, SpriteMeshType.Tight, border);
        sprite.name = Path.GetFileNameWithoutExtension(relative);
        sprites[key] = sprite;
        return sprite;
    }

    public TMP_FontAsset Font(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (fonts.TryGetValue(name, out var font)) return font;
        // A name absent from `fonts` is used directly as a file path or a `builtin:` reference.
        string file = fontFiles.TryGetValue(name, out var f) ? f : name;
        font = HudFonts.Get(file, this);
        // Failures are cached as null too, so each bad font warns once per pack.
        fonts[name] = font;
        if (font == null) Warnings.Add($"font '{name}' ({file}) didn't load");
        return font;
    }

    /// A text style: a bare JSON string is a `text.<name>` reference, an object
    /// is inline (optionally with `use`).
    public JObject TextStyle(JToken token)
    {
        if (token is JObject o) return UseStyle(o);
        // A string that names no style yields null, as does a null token.
        if (token != null && textStyles.TryGetValue((string)token, out var named)) return named;
        return null;
    }

    private JObject UseStyle(JObject o)
    {
        if (o["use"] != null && textStyles.TryGetValue((string)o["use"], out var from))
        {
            // The named style is cloned so merging never changes the stored copy; keys from the
            // inline object override it. `use` is resolved one level only.
            var merged = (JObject)from.DeepClone();
            merged.Merge(o);
            return merged;
        }
        return o;
    }
}

/// Font loading: a runtime font asset made from the pack's font file, falling
/// back to the game's own sans font for missing glyphs.
public static class HudFonts
{
    /// <summary>
    /// Keys are full file paths or `builtin:&lt;name&gt;`, so packs sharing a font file share one
    /// asset.
    /// </summary>
    private static readonly Dictionary<string, TMP_FontAsset> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static TMP_FontAsset Get(string file, HudPack pack)
    {
        if (string.IsNullOrEmpty(file)) return null;
        // Built-in names skip the pack folder entirely.
        if (file.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase))
            return Builtin(file.Substring("builtin:".Length));
        var path = pack.FilePath(file);
        if (Cache.TryGetValue(path, out var hit)) return hit;
        if (!File.Exists(path))
        {
            // A missing file is cached as null and not checked again.
            Cache[path] = null;
            return null;
        }
        TMP_FontAsset asset = null;
        try
        {
            // Face 0, sampled at 90 points with 9 padding, into 1024×1024 SDF atlases.
            asset = TMP_FontAsset.CreateFontAsset(path, 0, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024);
            if (asset != null)
            {
                asset.name = Path.GetFileNameWithoutExtension(path);
                // Dynamic population adds glyphs as text asks for them; multi-atlas lets the font
                // grow past one texture.
                asset.atlasPopulationMode = AtlasPopulationMode.Dynamic;
                asset.isMultiAtlasTexturesEnabled = true;
                var fb = Builtin("sans");
                // The built-in sans is added as fallback for glyphs the pack font lacks, unless it
                // is that same asset.
                if (fb != null && fb != asset)
                    asset.fallbackFontAssetTable = new List<TMP_FontAsset> { fb };
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[HudFonts] {path}: {ex.Message}");
            // A failed build is cached as null, so it is not retried.
            asset = null;
        }
        Cache[path] = asset;
        return asset;
    }

    /// The game's own fonts: pixel → BoldPixels, everything else → Liberation.
    public static TMP_FontAsset Builtin(string name)
    {
        string key = "builtin:" + name;
        if (Cache.TryGetValue(key, out var hit)) return hit;
        // Only "pixel", in any case, picks the pixel font; every other name gets Liberation, or
        // TMP's default if that resource is absent.
        TMP_FontAsset font = name.ToLowerInvariant() switch
        {
            "pixel" => Resources.Load<TMP_FontAsset>("Fonts & Materials/BoldPixels SDF"),
            _ => Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF") ?? TMP_Settings.defaultFontAsset,
        };
        Cache[key] = font;
        return font;
    }
}

/// Reads the XML pack shape: every attribute and every repeating child becomes
/// JSON. Element names are kept as written.
public static class XmlTheme
{
    public static JObject Read(string path)
    {
        // With no resolver, external DTDs and entities are not fetched.
        var doc = new System.Xml.XmlDocument { XmlResolver = null };
        doc.Load(path);
        return Object(doc.DocumentElement);
    }

    private static JObject Object(System.Xml.XmlElement e)
    {
        var o = new JObject();
        foreach (System.Xml.XmlAttribute a in e.Attributes) o[a.Name] = Value(a.Value);
        var children = new List<System.Xml.XmlElement>();
        foreach (var n in e.ChildNodes) if (n is System.Xml.XmlElement c) children.Add(c);
        // Children are grouped by name: `<frame/>` once becomes a value, `<frame/><frame/>`
        // becomes an array of two.
        foreach (var group in System.Linq.Enumerable.GroupBy(children, c => c.Name))
        {
            var items = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(group, Token));
            o[group.Key] = items.Count == 1 ? items[0] : new JArray(items);
        }
        return o;
    }

    private static JToken Token(System.Xml.XmlElement e)
    {
        // An element with no attributes and no child elements becomes a scalar from its trimmed
        // text.
        if (e.Attributes.Count == 0 && !System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<System.Xml.XmlElement>(e.ChildNodes)))
            return Value(e.InnerText.Trim());
        return Object(e);
    }

    private static JToken Value(string s)
    {
        if (s == "true") return true;
        if (s == "false") return false;
        var inv = CultureInfo.InvariantCulture;
        if (double.TryParse(s, NumberStyles.Float, inv, out var d))
            return Math.Abs(d % 1) < 1e-9 && Math.Abs(d) < int.MaxValue ? (JToken)(long)d : d;
        var parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Space-separated numbers become an array: "10 20 30 40" gives [10,20,30,40]; "10 px"
        // stays a string.
        if (parts.Length > 1 && System.Linq.Enumerable.All(parts, p => double.TryParse(p, NumberStyles.Float, inv, out _)))
            return new JArray(System.Linq.Enumerable.Select(parts, p => (JToken)Value(p)));
        return s;
    }
}
