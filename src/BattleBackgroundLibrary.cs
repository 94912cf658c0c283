using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Loads battle backdrops as PNGs from StreamingAssets, crops them to their content columns and
/// caches them by lowercase id, misses included.
/// </summary>
public static class BattleBackgroundLibrary
{
    private const string DefaultBackgroundId = "177221_12";
    private static StyledList styledList;

    [System.Serializable]
    private class StyledList
    {
        public float pixelScale = 1f;
        public List<string> styled = new List<string>();
        [System.NonSerialized] public HashSet<string> Ids = new HashSet<string>();
    }
    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
    private static readonly Dictionary<string, Sprite> Foregrounds = new Dictionary<string, Sprite>();
    private static readonly Dictionary<Sprite, Vector2> ArtRows = new Dictionary<Sprite, Vector2>();  // bottom & top of content in world units

    private const float PixelsPerUnit = 1024f;

    public static Sprite GetBackground(string backgroundId, bool smooth = false)
    {
        Sprite sprite = LoadSprite(backgroundId, smooth);
        if (sprite != null) return sprite;

        // log only if a background was geniunely requested but missing
        if (!string.IsNullOrWhiteSpace(backgroundId))
            Debug.LogWarning("[BattleBackgroundLibrary] No background found for " + backgroundId + ", using default");

        // Returns null when the default is missing too.
        return LoadSprite(DefaultBackgroundId, smooth);
    }

    // use for walking battle pans, where the nearest neighbour filtering would shimmer
    public static Sprite SmoothCopyOf(Sprite sprite)
    {
        if (sprite == null) return null;
        string id = sprite.name.ToLowerInvariant();
        Sprite cached;
        // Only a sprite cached here under its plain id gets a smooth copy. Anything else, and
        // unstyled art, comes back unchanged.
        if (!Cache.TryGetValue(id, out cached) || cached != sprite) return sprite;
        return LoadSprite(id, true) ?? sprite;
    }

    public static bool IsStyled(string backgroundId)
    {
        return !string.IsNullOrWhiteSpace(backgroundId) && Styled.Ids.Contains(backgroundId.ToLowerInvariant());
    }

    private static StyledList Styled
    {
        get
        {
            // Read once. A missing or unreadable file leaves no styled ids and a scale of 1.
            if (styledList != null) return styledList;
            styledList = new StyledList();
            string path = Path.Combine(
                Application.streamingAssetsPath,
                "Sprites",
                "Battle",
                "Backgrounds",
                "styled.json");
            try
            {
                if (File.Exists(path))
                    styledList = JsonUtility.FromJson<StyledList>(File.ReadAllText(path)) ?? new StyledList();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[BattleBackgroundLibrary] Couldn't read styled.json: " + e.Message);
                styledList = new StyledList();
            }
            // Ids is not serialized, so it is rebuilt here in lowercase, with blank entries
            // dropped.
            styledList.Ids = new HashSet<string>();
            foreach (string id in styledList.styled ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(id)) styledList.Ids.Add(id.ToLowerInvariant());
            // Keeps the pixels per unit positive.
            if (styledList.pixelScale <= 0f) styledList.pixelScale = 1f;
            return styledList;
        }
    }

    private static Sprite LoadSprite(string backgroundId, bool smooth)
    {
        if (string.IsNullOrWhiteSpace(backgroundId)) return null;
        string id = backgroundId.ToLowerInvariant();
        // Unstyled art is bilinear either way, so its plain and smooth requests share one cache
        // entry.
        bool styled = Styled.Ids.Contains(id);
        // styled art uses point filtering; its smooth copy uses bilinear filtering
        // and is cached under its own key
        string cacheKey = styled && smooth ? id + "#smooth" : id;
        Sprite cachedSprite;
        if (Cache.TryGetValue(cacheKey, out cachedSprite)) return cachedSprite;

        string path = Path.Combine(
            Application.streamingAssetsPath,
            "Sprites",
            "Battle",
            "Backgrounds",
            id + ".png");

        if (!File.Exists(path))
        {
            // Misses are cached as null, so each key reaches the disk once.
            Cache[cacheKey] = null;
            return null;
        }

        byte[] bytes = File.ReadAllBytes(path);
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(bytes))
        {
            Cache[cacheKey] = null;
            return null;
        }

        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = styled && !smooth ? FilterMode.Point : FilterMode.Bilinear;
        texture.anisoLevel = 0;

        // A pixelScale of 2 gives 2048 pixels per unit, halving styled art in world units.
        float ppu = styled ? PixelsPerUnit * Styled.pixelScale : PixelsPerUnit;
        // crop to the content columns, with the pivot keeping the texture centre at the origin
        int contentMinY, contentMaxY;
        // Content rows feed the art extent: height 1024 at 1024 ppu with rows 100 to 899 gives
        // bottom -0.402 and top 0.379.
        RectInt rect = FindContentColumns(texture, out contentMinY, out contentMaxY);
        // Keeps the texture centre at the origin after cropping. A 2048-wide texture cropped to x
        // 256, width 1024, gives pivot x (1024 - 256) / 1024 = 0.75. Pivot y is always 0.5 because
        // the full height is kept.
        Vector2 pivot = new Vector2(
            (texture.width * 0.5f - rect.x) / rect.width,
            (texture.height * 0.5f - rect.y) / rect.height);
        Sprite sprite = Sprite.Create(texture, new Rect(rect.x, rect.y, rect.width, rect.height), pivot, ppu);
        sprite.name = id;
        // record where the content rows land, in world units relative to the centre
        ArtRows[sprite] = new Vector2(
            (contentMinY - texture.height * 0.5f) / ppu,
            (contentMaxY + 1 - texture.height * 0.5f) / ppu);

        Cache[cacheKey] = sprite;
        return sprite;
    }

    // the foreground layer for a background (.../Foreground/<name>.png), or null if this
    // background has none. same scale as the main sheet
    public static Sprite GetForeground(Sprite background)
    {
        if (background == null || background.texture == null) return null;
        string id = background.name.ToLowerInvariant();
        // Names ending in "#smooth" share the plain id's foreground.
        if (id.EndsWith("#smooth")) id = id.Substring(0, id.Length - "#smooth".Length);

        Sprite cached;
        if (Foregrounds.TryGetValue(id, out cached)) return cached;

        Sprite result = null;
        string path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Backgrounds", "Foreground", id + ".png");
        if (File.Exists(path))
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (texture.LoadImage(File.ReadAllBytes(path)))
            {
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                texture.anisoLevel = 0;
                // same world scale as the main sheet: the ppu scales by the width ratio between the foreground and the main sheet's texture
                float ppu = background.pixelsPerUnit * texture.width / Mathf.Max(1f, background.texture.width);
                result = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), ppu);
                result.name = id + "_foreground";
            }
            else
            {
                Object.Destroy(texture);
            }
        }

        Foregrounds[id] = result;  // cached even when there is none, so the lookup happens once
        return result;
    }

    // where the main art actually lands in world units, around centre
    public static bool TryGetArtExtent(Sprite sprite, out float bottom, out float top)
    {
        bottom = top = 0f;
        Vector2 extent;
        // Only sprites made by LoadSprite have an entry. Others return false with both values at
        // 0.
        if (sprite == null || !ArtRows.TryGetValue(sprite, out extent)) return false;
        bottom = extent.x;
        top = extent.y;
        return true;
    }

    // the horizontal extent of the opaque content, with the full height kept
    // minY/maxY receive the content row extent
    private static RectInt FindContentColumns(Texture2D tex, out int minY, out int maxY)
    {
        int w = tex.width;
        int h = tex.height;
        Color32[] px = tex.GetPixels32();
        int minX = w;
        int maxX = -1;
        minY = h;
        maxY = -1;
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                // Skips pixels with alpha of 8 or less, or with every channel at 12 or less.
                Color32 c = px[row + x];
                // needs some real opacity *and* colour - near-transparent and near-black pixels are skipped
                if (c.a <= 8 || (c.r <= 12 && c.g <= 12 && c.b <= 12)) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                // Rows are scanned upward from row 0, the bottom, so the last hit is the top row.
                maxY = y;
            }
        }
        if (maxX < 0)
        {
            // With no content the whole texture is kept and its full height reported.
            minY = 0;
            maxY = h - 1;
            return new RectInt(0, 0, w, h);
        }
        return new RectInt(minX, 0, maxX - minX + 1, h);
    }
}
