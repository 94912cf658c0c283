/*
 * Builds a job's idle sprite by reading the PNG named after the lowercased job id from the
 * subfolder given in the "Jobs" sprite settings, then cutting one frame from it using those
 * settings' size, pivot and pixels per unit.
 */
using System.IO;
using UnityEngine;

public static class JobSpriteLoader
{
    public static int spriteWidth = 32;
    public static int spriteHeight = 32;

    public static Sprite GetIdleSpriteForJob(string jobId)
    {
        SingleSpriteSettings settings = SpriteSettings.GetSingleSpriteSettings("Jobs");
        if (settings == null)
        {
            Debug.LogError("[JobSpriteLoader] Missing single sprite settings for Jobs");
            return null;
        }

        string path = Path.Combine(Application.streamingAssetsPath,
            "Sprites",
            settings.subfolder,
            jobId.ToLower() + ".png");

        byte[] fileData = File.ReadAllBytes(path);
        // LoadImage resizes this 2x2 placeholder to the PNG's real dimensions.
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.LoadImage(fileData);

        // These public statics are overwritten on each call that finds settings, so they hold the
        // last frame size loaded.
        spriteWidth = settings.spriteWidth;
        spriteHeight = settings.spriteHeight;

        // Calculate rect from bottom-left
        Rect rect = new Rect(
            x: 0,
            y: tex.height - spriteHeight,
            width: spriteWidth,
            height: spriteHeight
        );

        Vector2 pivot = settings.pivot;

        return Sprite.Create(tex, rect, pivot, settings.pixelsPerUnit);
    }
}
