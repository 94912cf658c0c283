using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Loads inventory item icons from StreamingAssets
/// (StreamingAssets/Sprites/Icons/Items/{item_id}.png) and caches them as sprites.
///
/// A missing file logs a warning and the slot shows no icon rather than throwing.
/// </summary>
public static class ItemIconLibrary
{
    /// <summary>Points <paramref name="image"/> at the icon for <paramref name="iconId"/>;
    /// hides it when the item has no icon.</summary>
    public static void Apply(Image image, string iconId)
    {
        if (null == image) return;

        var icon = GetIcon(iconId);
        image.sprite = icon;
        image.enabled = null != icon;
    }

    public static Sprite GetIcon(string iconId)
    {
        // Blank or whitespace ids are treated as "no icon" without logging.
        if (string.IsNullOrWhiteSpace(iconId)) return null;

        // Ids are lower-cased for both lookup and file name, so "Sword" and "sword" share one
        // cache entry and one file.
        var key = iconId.ToLowerInvariant();
        if (Cache.TryGetValue(key, out var cached)) return cached;

        var path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Icons", "Items", key + ".png");
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[ItemIconLibrary] No icon found for {iconId}");
            // Caching the miss means the warning is logged once per id, not on every Apply.
            Cache[key] = null;
            return null;
        }

        var bytes = File.ReadAllBytes(path);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // A file that fails to decode is cached as missing without a warning.
        if (!texture.LoadImage(bytes)) { Cache[key] = null; return null; }

        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Point;       // pixel art
        texture.anisoLevel = 0;

        var sprite = Sprite.Create(
            texture,
            new Rect(0, 0, texture.width, texture.height),
            Vector2.one * 0.5f,                      // centre pivot
            100f);
        sprite.name = key;
        Cache[key] = sprite;
        return sprite;
    }

    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
}
