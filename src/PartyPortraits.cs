using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Portraits for the party panel, loaded from <c>StreamingAssets/Sprites/Portraits/&lt;bodyId&gt;.png</c> and cached,
/// so opening the panel doesn't re-read them. A portrait is keyed by the character's body id (see <see cref="PartyArt"/>).
/// Busts are loaded the same way from <c>StreamingAssets/Sprites/Portraits/Busts/&lt;bodyId&gt;.png</c>.
/// No art? <see cref="Show"/> leaves the image as it was and returns false.
///
/// A portrait can be shown in a uniform frame: <see cref="SetFramed"/> adds a child Image carrying a
/// pixel-art ring sprite, drawn by nine-slicing at the portrait's own size (so the ring stays crisp).
/// </summary>
public static class PartyPortraits
{
    public const string Folder = "Sprites/Portraits";
    public const int Size = 72;     // the portrait PNGs are Size × Size
    private const float PixelsPerUnit = 192f;

    private static readonly Dictionary<string, Sprite> cache = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Sprite> busts = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>The portrait's ring: a pixel-art frame with a transparent centre, nine-sliced so it draws at the
    /// portrait's size with crisp corners (baked at runtime; <see cref="FrameCorner"/> is its corner pattern).</summary>
    private const string FrameName = "PortraitFrame";
    public const string BustFolder = "Sprites/Portraits/Busts";
    public const int BustSize = 64;     // bust PNGs are BustSize × BustSize
    private static Sprite frameSprite;
    private const int FrameSlice = 3;

    // One corner of the ring, outermost row/column first: '.' transparent, 'o' ink, 'w' highlight.
    private static readonly string[] FrameCorner = { ".oo", "ooo", "oow" };

    private static Sprite FrameSprite
    {
        get
        {
            // Built once and reused by every framed portrait; HideFlags.DontSave keeps the baked
            // texture out of saved scenes.
            if (frameSprite != null) return frameSprite;
            // The texture is 7×7 (n = 2·3+1): three rows/columns of ring per side around one
            // centre pixel, which nine-slicing stretches to the portrait's size.
            int n = FrameSlice * 2 + 1;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = FrameName };
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontSave;
            var pixels = new Color32[n * n];
            int last = FrameCorner.Length - 1;
            for (int y = 0; y < n; y++)
            {
                // Distance from the nearer edge, capped at the corner pattern's last index, so the
                // pattern is mirrored onto all four corners; e.g. y = 5 in a 7-high texture gives
                // row 1.
                int row = Mathf.Min(Mathf.Min(n - 1 - y, y), last);
                for (int x = 0; x < n; x++)
                {
                    // Along the edges the capped column repeats the pattern's last column, which
                    // is what the slices stretch into the sides.
                    int col = Mathf.Min(Mathf.Min(x, n - 1 - x), last);
                    // Pixels three or more in from both edges are the centre; with n = 7 that is
                    // only (3,3), always left transparent.
                    bool inside = Mathf.Min(x, n - 1 - x) >= FrameSlice && Mathf.Min(y, n - 1 - y) >= FrameSlice;
                    Color32 c;
                    if (inside)
                        c = new Color32(0, 0, 0, 0);
                    else
                    {
                        switch (FrameCorner[row][col])
                        {
                            case 'o': c = new Color32(0, 0, 0, 255); break;
                            case 'w': c = new Color32(255, 255, 255, 255); break;
                            default: c = new Color32(0, 0, 0, 0); break;
                        }
                    }
                    pixels[y * n + x] = c;
                }
            }
            tex.SetPixels32(pixels);
            // Second argument true makes the texture non-readable after upload, freeing its CPU
            // copy.
            tex.Apply(false, true);
            // Borders equal FrameSlice on every side so exactly the 3-pixel ring forms the fixed
            // corners and edges of the nine-slice.
            frameSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(.5f, .5f), 25f, 0, SpriteMeshType.FullRect,
                new Vector4(FrameSlice, FrameSlice, FrameSlice, FrameSlice));
            frameSprite.name = FrameName;
            return frameSprite;
        }
    }

    public static string PathFor(string bodyId) => Path.Combine(Application.streamingAssetsPath, Folder, bodyId + ".png");
    public static string BustPathFor(string bodyId) => Path.Combine(Application.streamingAssetsPath, BustFolder, bodyId + ".png");

    /// <summary>The portrait for a body id, or null if there's no portrait. Cached either way once looked up.</summary>
    public static Sprite ForBody(string bodyId)
    {
        if (string.IsNullOrEmpty(bodyId)) return null;
        if (cache.TryGetValue(bodyId, out var s)) return s;
        s = Load(PathFor(bodyId), bodyId, "Portrait_");
        // A null result is cached too, so a missing portrait logs its warning once and later calls
        // skip the disk.
        cache[bodyId] = s;
        return s;
    }

    /// <summary>The portrait for a party member, by the body id <see cref="PartyArt"/> gives for it.</summary>
    public static Sprite For(PartyMember member) => ForBody(PartyArt.BodyId(member));

    /// <summary>The bust for a body id, or null if there's none. Cached once looked up.</summary>
    public static Sprite BustForBody(string bodyId)
    {
        if (string.IsNullOrEmpty(bodyId)) return null;
        if (busts.TryGetValue(bodyId, out var s)) return s;
        s = Load(BustPathFor(bodyId), bodyId, "Bust_");
        // Misses are cached as null as well, so a missing bust isn't searched for again.
        busts[bodyId] = s;
        return s;
    }

    /// <summary>The bust for a party member — see <see cref="BustForBody"/>.</summary>
    public static Sprite BustFor(PartyMember member) => BustForBody(PartyArt.BodyId(member));

    /// <summary>Sets a member's portrait on an Image component. Returns false if there's none. Shows or hides the
    /// ring around it according to <paramref name="framed"/> (<see cref="SetFramed"/>).</summary>
    public static bool Show(Image image, PartyMember member, bool framed = true)
    {
        var s = For(member);
        // The lookup runs before the null check, so a missing portrait is looked up (and cached)
        // even when image is null.
        if (image == null || s == null) return false;
        image.sprite = s;
        image.preserveAspect = true;
        image.enabled = true;
        SetFramed(image, framed);
        return true;
    }

    /// <summary>Shows (or hides) the portrait's ring on an Image — a child Image holding <see cref="FrameSprite">the ring sprite</see>,
    /// nine-sliced so it draws at the portrait's own size. The child is created on first use.</summary>
    public static void SetFramed(Image image, bool on)
    {
        if (image == null) return;
        var t = image.transform.Find(FrameName);
        // Hiding never creates the child; the ring object only exists once a portrait has been
        // framed.
        if (t == null) { if (!on) return; t = CreateFrame(image).transform; }
        t.gameObject.SetActive(on);
    }

    private static Image CreateFrame(Image image)
    {
        var go = new GameObject(FrameName, typeof(RectTransform), typeof(Image), typeof(LayoutElement)) { layer = image.gameObject.layer };
        // The ring is a child of the portrait; without ignoreLayout a layout group on the portrait
        // would size or place it.
        go.GetComponent<LayoutElement>().ignoreLayout = true;           // never steal a child slot in a layout group
        var rt = (RectTransform)go.transform;
        rt.SetParent(image.transform, false);
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(.5f, .5f);
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;       // fill the portrait exactly
        var img = go.GetComponent<Image>();
        img.sprite = FrameSprite;
        img.type = Image.Type.Sliced;   // nine-slice at the rect's size: corners stay crisp
        img.fillCenter = false;
        // The ring must not catch clicks meant for the portrait beneath it.
        img.raycastTarget = false;
        return img;
    }

    private static Sprite Load(string path, string bodyId, string prefix = "Portrait_")
    {
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[PartyPortraits] no portrait for '{bodyId}' ({path})");
            return null;
        }
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = prefix + bodyId };
        tex.filterMode = FilterMode.Point;      // pixel art: keep it crisp
        tex.wrapMode = TextureWrapMode.Clamp;
        // LoadImage resizes the 2×2 placeholder to the PNG's real size; a false return leaves no
        // sprite and nothing is cached for it here, the caller caches the null.
        if (!tex.LoadImage(File.ReadAllBytes(path), markNonReadable: false))
        {
            Debug.LogWarning($"[PartyPortraits] couldn't read {path}"); return null;
        }
        // Filter mode is set again after LoadImage to make sure the loaded image stays
        // point-filtered.
        tex.filterMode = FilterMode.Point;
        // Rect uses the loaded size, so PNGs that aren't Size × Size still load whole.
        var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), PixelsPerUnit, 0, SpriteMeshType.FullRect);
        sprite.name = prefix + bodyId;
        return sprite;
    }
}

public static class SigilIconLibrary
{
    public static Sprite GetPassiveIcon(string sigilId)
    {
        return GetIconFromFolders(sigilId, "Passives");
    }

    public static Sprite GetActiveIcon(string sigilId, ActionType actionType)
    {
        string preferred = actionType == ActionType.Skill ? "Skills" : "Spells";
        string fallback = actionType == ActionType.Skill ? "Spells" : "Skills";
        return GetIconFromFolders(sigilId, preferred, fallback);
    }

    public static Sprite GetStatusIcon(string statusId)
    {
        return GetIconFromFolders(statusId, "Statuses");
    }

    private static Sprite GetIconFromFolders(string sigilId, params string[] folders)
    {
        if (string.IsNullOrWhiteSpace(sigilId))
            return null;

        // Lookups ignore case: the id is lower-cased for both the cache key and the file name.
        string safe = sigilId.ToLowerInvariant();
        // The hit cache is shared across folders, so an id cached as a skill icon is returned for
        // a spell lookup too, and passive and status ids share it as well.
        if (Cache.TryGetValue(safe, out var cached))
            return cached;

        foreach (var folder in folders)
        {
            // Misses are kept per folder because an id missing in one folder may exist in the
            // fallback one.
            if (MissCache.TryGetValue(folder, out var missed) && missed.Contains(safe))
                continue; // known miss — skip disk hit

            string path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Icons", folder, safe + ".png");
            if (!File.Exists(path))
            {
                // Creates the folder's miss set only on its first miss; the assignment stores and
                // returns the same set.
                missed ??= MissCache[folder] = new HashSet<string>();
                missed.Add(safe);
                continue;
            }

            byte[] png = File.ReadAllBytes(path);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // An unreadable file is neither cached nor marked as a miss, so it is read again on
            // every lookup.
            if (!texture.LoadImage(png))
                continue;

            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 0;

            var sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                Vector2.one * 0.5f,
                100f
            );
            sprite.name = safe;
            Cache[safe] = sprite;
            return sprite;
        }

        return null;
    }

    private static readonly Dictionary<string, Sprite> Cache = new();
    private static readonly Dictionary<string, HashSet<string>> MissCache = new();
}
[System.Serializable]
public class SpriteAnimationClip
{
    public string name;
    public List<int> frames = new();
    public float frameRate = 8f;
    public bool loop;
    public bool flipX;
    public bool ignoreSpeed;
}

public class SpriteAnimator : MonoBehaviour
{
    private SpriteRenderer spriteRenderer;
    private Sprite[] sprites;
    private Dictionary<string, SpriteAnimationClip> clipDict = new();

    public string CurrentClipName { get; private set; } = "";
    public int PlayCount { get; private set; }
    private Coroutine currentCoroutine;
    private bool isPlaying = false;
    public float speedMultiplier = 1f; // for animation only, not clip speed
    public bool IsPlaying{ get { return isPlaying; } }
    /// <summary>
    /// A clip name that isn't registered counts as not one-shot.
    /// </summary>
    public bool IsPlayingOneShot => isPlaying && clipDict.TryGetValue(CurrentClipName, out var c) && !c.loop;

    // Position of a looping clip within its cycle, in [0, 1), used as the starting point on
    // Play() so that a loop can resume mid-cycle instead of restarting at frame 0.
    // 0, the default, starts every Play() from the clip's first frame.
    public float loopPhase;

    public SpriteAnimationClip GetClip(string name)
    {
        clipDict.TryGetValue(name, out var clip);
        return clip;
    }

    public void Initialize(Sprite[] spritesheet, List<SpriteAnimationClip> clips)
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (spriteRenderer == null)
            Debug.LogWarning("no sprite renderer found.");
        sprites = spritesheet;        
        if (clips.Count == 0) Debug.LogWarning("[SpriteAnimator] No animation clips provided.");
        clipDict.Clear();
        foreach (var clip in clips)
        { 
            // On duplicate names the first clip wins; later ones are dropped silently.
            if (!clipDict.ContainsKey(clip.name))
                clipDict.Add(clip.name, clip);
        }
        // Falls back to 1x when the settings or their gameplay options aren't available.
        speedMultiplier = MasterSettings.Instance?.gameplayOptions?.animationSpeed ?? 1f;
        if (!Play("idle", 1))
        {
            Debug.LogWarning("[SpriteAnimator] 'idle' clip missing.");
            // fallback to first clip
            if (clips.Count > 0)
                Play(clips[0].name, 1);
        }
    }

    public bool Play(string clipName, float speed = 1f)
    {
        if (!clipDict.TryGetValue(clipName, out var clip))
        {
            Debug.LogWarning($"[SpriteAnimator] Clip '{clipName}' not found.");
            return false;
        }

        // Already playing this clip: just refresh flipX and return true, so repeated calls don't restart it from frame 0.
        if (isPlaying && CurrentClipName == clipName)
        {
            // Only flipX is refreshed; a new speed argument is ignored while the same clip keeps
            // playing.
            spriteRenderer.flipX = clip.flipX;
            return true;
        }

        // Stopping clears isPlaying before the new clip starts, so the same-clip check above can't
        // match a clip that has finished.
        Stop();
        spriteRenderer.flipX = clip.flipX;

        CurrentClipName = clipName;
        // Counts every real (re)start, including starts on an inactive object, but not repeated
        // calls for the running clip.
        PlayCount++;

        // An inactive object can't run a coroutine: show the clip's first frame instead.
        if (!isActiveAndEnabled)
        {
            if (clip.frames.Count > 0 && sprites != null && spriteRenderer != null)
            {
                int index0 = clip.frames[0];
                if (index0 >= 0 && index0 < sprites.Length)
                    spriteRenderer.sprite = sprites[index0];
            }
            // Returns true although nothing animates; enabling the object later doesn't restart
            // the clip.
            return true;
        }

        currentCoroutine = StartCoroutine(PlayAnimation(clip, speed));
        return true;
    }

    public void Stop()
    {
        if (currentCoroutine != null)
        {
            StopCoroutine(currentCoroutine);
            currentCoroutine = null;
        }
        isPlaying = false;
    }

    private IEnumerator PlayAnimation(SpriteAnimationClip clip, float speed)
    {
        isPlaying = true;

        int index = 0;
        float timer = 0f;

        // Resume a looping clip partway through its cycle rather than at frame 0 — see loopPhase.
        if (clip.loop && clip.frames.Count > 1 && loopPhase > 0f)
        {
            // Example: loopPhase 0.6 on a 5-frame clip gives pos 3.0, so frame 3 with zero
            // elapsed; 0.7 gives frame 3 with 0.5 of a frame already elapsed.
            float pos = Mathf.Repeat(loopPhase, 1f) * clip.frames.Count;
            index = Mathf.Min((int)pos, clip.frames.Count - 1);
            timer = (pos - index) * FrameDelay(clip, speed);
        }

        while (true)
        {
            // Recomputed each frame so changes to speedMultiplier take effect mid-clip.
            float delay = FrameDelay(clip, speed);
            // A clip with no frames throws here on the first tick.
            int frameIndex = clip.frames[index];
            if (frameIndex < sprites.Length)
                spriteRenderer.sprite = sprites[frameIndex];

            timer += Time.deltaTime;
            // At most one frame advances per rendered frame, even if deltaTime covers several
            // frame delays; leftover time carries over.
            if (timer >= delay)
            {
                timer -= delay;
                index++;
                if (index >= clip.frames.Count)
                {
                    // A one-shot clip stays on its last frame when it ends.
                    if (!clip.loop) break;
                    index = 0;
                }
            }

            yield return null;
        }
        isPlaying = false;
    }

    // Effective seconds per frame for a clip at a playback speed; clip.ignoreSpeed pins it to 1x,
    // speedMultiplier is the player's animation-speed setting.
    private float FrameDelay(SpriteAnimationClip clip, float speed)
    {
        float s = clip.ignoreSpeed ? 1f : speed * speedMultiplier;
        // Zero or negative speed is clamped to 0.01, i.e. 100× slower, rather than dividing by
        // zero.
        if (s <= 0f) s = 0.01f;
        // A non-positive frame rate is treated as 1 frame per second.
        float frameRate = clip.frameRate <= 0 ? 1f : clip.frameRate;
        return 1f / (frameRate * s);
    }

    public Sprite GetFirstFrameOf(string clipName)
    {
        if (!clipDict.TryGetValue(clipName, out var clip))
        {
            Debug.LogWarning($"[SpriteAnimator] Clip '{clipName}' not found.");
            return null;
        }

        if (clip.frames.Count == 0)
        {
            Debug.LogWarning($"[SpriteAnimator] Clip '{clipName}' has no frames.");
            return null;
        }

        int spriteIndex = clip.frames[0];
        if (spriteIndex < 0 || spriteIndex >= sprites.Length)
        {
            Debug.LogWarning($"[SpriteAnimator] Frame index {spriteIndex} is out of range for clip '{clipName}'.");
            return null;
        }

        return sprites[spriteIndex];
    }

    public void SetFrame(int frameIndex)
    {
        if (sprites == null || spriteRenderer == null)
            return;

        if (frameIndex < 0 || frameIndex >= sprites.Length)
        {
            Debug.LogWarning($"[SpriteAnimator] Frame index {frameIndex} is out of range.");
            return;
        }

        // currentCoroutine isn't cleared here; a later Stop calls StopCoroutine again on the
        // finished coroutine.
        if (currentCoroutine != null)
            StopCoroutine(currentCoroutine);

        isPlaying = false;
        spriteRenderer.sprite = sprites[frameIndex];
    }

}
