using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The party members' bodies. Every body is one battle sheet, <c>&lt;folder&gt;/&lt;bodyId&gt;.png</c>,
/// its frames side by side (square cells unless a sidecar <c>&lt;bodyId&gt;.json</c> gives
/// <c>cellWidth</c>/<c>cellHeight</c>). A member's look is its body with its job's hat
/// (<c>&lt;folder&gt;/Hats/&lt;jobId&gt;.png</c>, whose idle cell the sidecar
/// <c>{cellWidth, cellHeight, poses{idle{frame}}}</c> names) drawn on the head of every frame but
/// the flinch and the fallen ones; each look is combined once and reused.
///
/// The folder is <c>Sprites/Battle/Party</c>, or <c>Sprites/Battle/PartyPlush</c> with the
/// experimental art on. Bodies retired from the folder are drawn as their replacement, listed in
/// the folder's optional <c>retired.json</c> (<c>{"old": "new"}</c>).
///
/// The swing frames (mainhand windup and strike, offhand windup and strike) are drawn wider, the
/// body centred, and carry the weapon in that hand (<c>Sprites/Battle/Weapons/&lt;weaponId&gt;.png</c>):
/// raised on the windup, swung on the strike; a bow is drawn on the strike only. A shield swings nothing.
/// </summary>
public static class PartyArt
{
    private const string Folder = "Sprites/Battle/Party";
    private const string PlushFolder = "Sprites/Battle/PartyPlush";
    private const string HatsFolder = "Hats";
    private const string WeaponsFolder = "Sprites/Battle/Weapons";
    // Mainhand windup and strike, then the offhand's; these frames are twice as wide.
    private const int Windup = 4, Strike = 5, OffWindup = 12, OffStrike = 13;
    private static readonly int[] SwingFrames = { Windup, Strike, OffWindup, OffStrike };
    private const string RetiredFile = "retired.json";
    /// <summary>The job id asking for a body without any hat.</summary>
    private const string Hatless = "__hatless";
    // Frames that keep the bare body: the flinch and the fallen pose.
    private static readonly int[] BareFrames = { 9, 11 };
    private const float DefaultPixelsPerUnit = 64f;
    // A hat sits this share of its own height down over the top of the head.
    private const float HatOverlap = 0.25f;

    private sealed class Body
    {
        public Texture2D Texture;
        public int CellWidth, CellHeight, Frames;
    }

    private sealed class Hat
    {
        public Color32[] Pixels;
        public int Width, Height;
    }

    private static string loadedFolder;
    private static bool loaded;
    private static readonly List<string> variants = new List<string>();
    private static readonly Dictionary<string, string> retired = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Body> bodies = new Dictionary<string, Body>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Hat> hats = new Dictionary<string, Hat>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Hat> weapons = new Dictionary<string, Hat>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Sprite[]> looks = new Dictionary<string, Sprite[]>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The folder the bodies were read from, under StreamingAssets; null when none was found.</summary>
    public static string LoadedFolder { get { EnsureLoaded(); return loadedFolder; } }

    /// <summary>There are bodies to draw the party with.</summary>
    public static bool Enabled { get { EnsureLoaded(); return variants.Count > 0; } }

    /// <summary>Every body id, in name order.</summary>
    public static IReadOnlyList<string> Variants { get { EnsureLoaded(); return variants; } }

    private static void EnsureLoaded()
    {
        // The plush bodies replace the usual ones when the experimental art is switched on.
        string wanted = ExperimentalArt.Enabled && Directory.Exists(Path.Combine(Application.streamingAssetsPath, PlushFolder))
            ? PlushFolder : Folder;
        if (loaded && (loadedFolder == null || loadedFolder == wanted)) return;
        loaded = true;
        variants.Clear();
        retired.Clear();
        bodies.Clear();
        hats.Clear();
        weapons.Clear();
        looks.Clear();
        loadedFolder = null;

        string directory = Path.Combine(Application.streamingAssetsPath, wanted);
        if (!Directory.Exists(directory))
        {
            Debug.LogWarning("[PartyArt] No party bodies at " + directory);
            return;
        }
        loadedFolder = wanted;
        foreach (string file in Directory.GetFiles(directory, "*.png").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            variants.Add(Path.GetFileNameWithoutExtension(file).ToLowerInvariant());

        string retiredPath = Path.Combine(directory, RetiredFile);
        if (File.Exists(retiredPath))
        {
            try
            {
                foreach (var pair in JObject.Parse(File.ReadAllText(retiredPath)))
                    if (pair.Value != null) retired[pair.Key] = pair.Value.ToString().ToLowerInvariant();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PartyArt] " + RetiredFile + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// The body a member is drawn with: their appearance, or its replacement when that body was
    /// retired. A member without one (an older save) gets a body picked from their name, the same
    /// one every time. Null when there are no bodies.
    /// </summary>
    public static string BodyId(PartyMember member)
    {
        EnsureLoaded();
        if (member == null || variants.Count == 0) return null;
        string look = member.Appearance;
        if (!string.IsNullOrEmpty(look))
        {
            look = look.ToLowerInvariant();
            if (retired.TryGetValue(look, out string replacement)) look = replacement;
            if (variants.Contains(look)) return look;
        }
        return variants[(int)(StableHash(member.Name ?? "") % (uint)variants.Count)];
    }

    /// <summary>The key a member's look is combined and cached under: body and job.</summary>
    public static string LookKey(PartyMember member) => LookKey(member, null);

    private static string LookKey(PartyMember member, string jobId) =>
        BodyId(member) + "/" + (JobOf(member, jobId) ?? Hatless);

    private static string JobOf(PartyMember member, string jobId) =>
        !string.IsNullOrEmpty(jobId) ? jobId.ToLowerInvariant() : member?.currentJob?.jobId?.ToLowerInvariant();

    /// <summary>
    /// A body for a new member, none of the given members already wear (when that leaves any).
    /// Null when there are no bodies.
    /// </summary>
    public static string RollAppearance(IEnumerable<PartyMember> avoid)
    {
        EnsureLoaded();
        if (variants.Count == 0) return null;
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (avoid != null)
            foreach (PartyMember member in avoid)
            {
                string body = BodyId(member);
                if (body != null) taken.Add(body);
            }
        List<string> free = variants.Where(v => !taken.Contains(v)).ToList();
        if (free.Count == 0) free = variants.ToList();
        return free[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Visual, 0, free.Count)];
    }

    /// <summary>
    /// The member's battle frames in the given job's look (their own job when none is given),
    /// combined once and reused. Empty when there is no art for them.
    /// </summary>
    public static Sprite[] BattleSheet(PartyMember member, string jobId = null)
    {
        EnsureLoaded();
        string bodyId = BodyId(member);
        if (bodyId == null) return Array.Empty<Sprite>();
        string job = JobOf(member, jobId) ?? Hatless;
        WeaponJson main = SwingWeapon(member.Mainhand), off = SwingWeapon(member.Offhand);
        string key = bodyId + "/" + job + "/" + main?.id + "/" + off?.id;
        if (looks.TryGetValue(key, out Sprite[] cached)) return cached;

        Body body = LoadBody(bodyId);
        Sprite[] frames = body == null ? Array.Empty<Sprite>() : Combine(bodyId, job, body, job == Hatless ? null : LoadHat(job), main, off);
        looks[key] = frames;
        return frames;
    }

    /// <summary>The member's resting frame in the given job's look; null without art.</summary>
    public static Sprite IdleSprite(PartyMember member, string jobId = null)
    {
        Sprite[] sheet = BattleSheet(member, jobId);
        if (sheet.Length == 0) return null;
        foreach (SpriteAnimationClip clip in SpriteSheetLibrary.GetSharedBattleClips())
            if (clip.name == "idle" && clip.frames.Count > 0 && clip.frames[0] < sheet.Length)
                return sheet[clip.frames[0]];
        return sheet[0];
    }

    private static Body LoadBody(string bodyId)
    {
        if (bodies.TryGetValue(bodyId, out Body known)) return known;
        Body body = null;
        string path = Path.Combine(Application.streamingAssetsPath, loadedFolder, bodyId + ".png");
        Texture2D texture = LoadTexture(path, "body_" + bodyId);
        if (texture != null)
        {
            int cellHeight = texture.height, cellWidth = texture.height;
            JObject sidecar = ReadSidecar(Path.ChangeExtension(path, ".json"));
            if (sidecar != null)
            {
                cellWidth = Mathf.Clamp(sidecar.Value<int?>("cellWidth") ?? cellWidth, 1, texture.width);
                cellHeight = Mathf.Clamp(sidecar.Value<int?>("cellHeight") ?? cellHeight, 1, texture.height);
            }
            body = new Body
            {
                Texture = texture, CellWidth = cellWidth, CellHeight = cellHeight,
                Frames = Mathf.Max(1, texture.width / cellWidth),
            };
        }
        bodies[bodyId] = body;
        return body;
    }

    private static Hat LoadHat(string jobId)
    {
        if (hats.TryGetValue(jobId, out Hat known)) return known;
        Hat hat = null;
        string path = Path.Combine(Application.streamingAssetsPath, loadedFolder, HatsFolder, jobId + ".png");
        Texture2D texture = LoadTexture(path, "hat_" + jobId);
        if (texture != null)
        {
            int cellWidth = texture.width, cellHeight = texture.height, frame = 0;
            JObject sidecar = ReadSidecar(Path.ChangeExtension(path, ".json"));
            if (sidecar != null)
            {
                cellWidth = Mathf.Clamp(sidecar.Value<int?>("cellWidth") ?? cellWidth, 1, texture.width);
                cellHeight = Mathf.Clamp(sidecar.Value<int?>("cellHeight") ?? cellHeight, 1, texture.height);
                frame = sidecar["poses"]?["idle"]?.Value<int?>("frame") ?? 0;
            }
            // The idle cell, from the top row of the sheet.
            int x = Mathf.Clamp(frame * cellWidth, 0, Mathf.Max(0, texture.width - cellWidth));
            int y = texture.height - cellHeight;
            Color32[] all = texture.GetPixels32();
            var pixels = new Color32[cellWidth * cellHeight];
            for (int row = 0; row < cellHeight; row++)
                for (int col = 0; col < cellWidth; col++)
                    pixels[row * cellWidth + col] = all[(y + row) * texture.width + x + col];
            hat = new Hat { Pixels = pixels, Width = cellWidth, Height = cellHeight };
        }
        hats[jobId] = hat;
        return hat;
    }

    private static Sprite[] Combine(string bodyId, string job, Body body, Hat hat, WeaponJson main, WeaponJson off)
    {
        int width = body.CellWidth, height = body.CellHeight, frames = body.Frames;
        Color32[] source = body.Texture.GetPixels32();
        int sourceWidth = body.Texture.width;
        // The bodies' cells are on the sheet's top row; texture rows run from the bottom.
        int sourceTop = body.Texture.height - height;
        int FrameWidth(int f) => Array.IndexOf(SwingFrames, f) < 0 ? width : width * 2;
        int sheetWidth = 0;
        for (int frame = 0; frame < frames; frame++) sheetWidth += FrameWidth(frame);

        var texture = new Texture2D(sheetWidth, height, TextureFormat.RGBA32, false)
        {
            name = "party_" + bodyId + "_" + job,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
        var pixels = new Color32[sheetWidth * height];
        var lefts = new int[frames];
        for (int frame = 0, left = 0; frame < frames; left += FrameWidth(frame), frame++)
        {
            lefts[frame] = left;
            int w = FrameWidth(frame), margin = (w - width) / 2;
            var cell = new Color32[w * height];
            for (int row = 0; row < height; row++)
                for (int col = 0; col < width; col++)
                    cell[row * w + margin + col] = source[(sourceTop + row) * sourceWidth + frame * width + col];
            if (hat != null && Array.IndexOf(BareFrames, frame) < 0) DrawHat(cell, w, height, hat);
            WeaponJson held = frame == Windup || frame == Strike ? main : frame == OffWindup || frame == OffStrike ? off : null;
            bool windup = frame == Windup || frame == OffWindup;
            // Raised behind the body on the windup (a bow isn't), swung out in front on the strike.
            if (held != null && !(windup && held.subType == "bow"))
                DrawWeapon(cell, w, height, LoadWeapon(held.id), windup ? margin / 2 : w - margin, windup ? height * 2 / 3 : height / 3);
            for (int row = 0; row < height; row++)
                Array.Copy(cell, row * w, pixels, row * sheetWidth + left, w);
        }
        texture.SetPixels32(pixels);
        texture.Apply(false, false);

        float pixelsPerUnit = SpriteSettings.GetSlicedSheetSettings("Battle/Jobs")?.pixelsPerUnit ?? DefaultPixelsPerUnit;
        var sprites = new Sprite[frames];
        for (int frame = 0; frame < frames; frame++)
        {
            // Feet on the pivot: the body stands on its slot.
            sprites[frame] = Sprite.Create(texture, new Rect(lefts[frame], 0, FrameWidth(frame), height), new Vector2(0.5f, 0f), pixelsPerUnit);
            sprites[frame].name = "party_" + bodyId + "_" + job + "_" + frame;
        }
        return sprites;
    }

    /// <summary>Draws the hat centred on the head: its lower part over the top of the body's opaque pixels.</summary>
    private static void DrawHat(Color32[] cell, int width, int height, Hat hat)
    {
        int top = -1, left = width, right = -1;
        for (int row = height - 1; row >= 0 && top < 0; row--)
            for (int col = 0; col < width; col++)
                if (cell[row * width + col].a > 25) { top = row; break; }
        if (top < 0) return;
        // The head's span is read on the top few rows.
        for (int row = top; row >= Mathf.Max(0, top - 3); row--)
            for (int col = 0; col < width; col++)
                if (cell[row * width + col].a > 25) { left = Mathf.Min(left, col); right = Mathf.Max(right, col); }
        int centre = (left + right + 1) / 2;
        int bottom = top + 1 - Mathf.RoundToInt(hat.Height * HatOverlap);
        int x0 = centre - hat.Width / 2;
        for (int row = 0; row < hat.Height; row++)
        {
            int y = bottom + row;
            if (y < 0 || y >= height) continue;
            for (int col = 0; col < hat.Width; col++)
            {
                int x = x0 + col;
                if (x < 0 || x >= width) continue;
                Color32 p = hat.Pixels[row * hat.Width + col];
                if (p.a > 25) cell[y * width + x] = p;
            }
        }
    }

    /// <summary>The weapon an equipped id names, when it is one (a shield or nothing is null).</summary>
    private static WeaponJson SwingWeapon(string id) =>
        string.IsNullOrEmpty(id) || GameDatabase.Instance == null ? null : GameDatabase.Instance.Get<EquipmentJson>(id) as WeaponJson;

    private static Hat LoadWeapon(string weaponId)
    {
        if (weapons.TryGetValue(weaponId, out Hat known)) return known;
        Texture2D texture = LoadTexture(Path.Combine(Application.streamingAssetsPath, WeaponsFolder, weaponId + ".png"), "weapon_" + weaponId);
        Hat art = texture == null ? null : new Hat { Pixels = texture.GetPixels32(), Width = texture.width, Height = texture.height };
        weapons[weaponId] = art;
        return art;
    }

    /// <summary>Draws the weapon centred on (x, y), kept a texel clear of the frame's sides and top.</summary>
    private static void DrawWeapon(Color32[] cell, int width, int height, Hat art, int x, int y)
    {
        if (art == null) return;
        int x0 = Mathf.Clamp(x - art.Width / 2, 1, Mathf.Max(1, width - 1 - art.Width));
        int y0 = Mathf.Clamp(y - art.Height / 2, 0, Mathf.Max(0, height - 1 - art.Height));
        for (int row = 0; row < art.Height && y0 + row < height - 1; row++)
            for (int col = 0; col < art.Width && x0 + col < width - 1; col++)
            {
                Color32 p = art.Pixels[row * art.Width + col];
                if (p.a > 25) cell[(y0 + row) * width + x0 + col] = p;
            }
    }

    private static Texture2D LoadTexture(string path, string name)
    {
        if (!File.Exists(path)) return null;
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point };
        if (!texture.LoadImage(File.ReadAllBytes(path), markNonReadable: false))
        {
            Debug.LogWarning("[PartyArt] Couldn't read " + path);
            return null;
        }
        return texture;
    }

    private static JObject ReadSidecar(string path)
    {
        if (!File.Exists(path)) return null;
        try { return JObject.Parse(File.ReadAllText(path)); }
        catch (Exception e)
        {
            Debug.LogWarning("[PartyArt] " + path + ": " + e.Message);
            return null;
        }
    }

    // FNV-1a over the characters: the same name picks the same body in every session.
    private static uint StableHash(string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return hash;
    }
}
