/*
 * Turns a case-insensitive art id into a centered, bilinear sprite at 100 pixels per unit. It
 * loads the PNG from the events folder on first request and caches the sprite, or the failure,
 * under the lowercased id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Loads event artwork (PNG) from StreamingAssets/Sprites/Events at runtime, caches it,
/// and returns it as a Sprite.
/// </summary>
public static class EventArtLibrary {
    static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

    public static Sprite GetArt(string artId) {
        if (string.IsNullOrWhiteSpace(artId)) return null;
        string key = artId.ToLowerInvariant();

        if (Cache.TryGetValue(key, out var cached)) return cached;

        string path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Events", key + ".png");
        // Misses are cached as null, so the warning shows once and a file added later isn't found;
        // an undecodable PNG is cached as null without a warning.
        if (!File.Exists(path)) {
            Debug.LogWarning($"[EventArtLibrary] No artwork found for {artId}");
            Cache[key] = null;
            return null;
        }

        byte[] bytes = File.ReadAllBytes(path);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(bytes)) {
            Cache[key] = null;
            return null;
        }

        texture.wrapMode   = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.anisoLevel = 0;

        var sprite = Sprite.Create(
            texture,
            new Rect(0, 0, texture.width, texture.height),
            Vector2.one * 0.5f,
            100f   // 1 unit = 100 px
        );
        sprite.name = key;

        Cache[key] = sprite;
        return sprite;
    }
}
