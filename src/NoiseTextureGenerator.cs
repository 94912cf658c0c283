/*
 * Builds a point-filtered, repeating single-channel texture filled with random bytes drawn from
 * the Visual RNG stream.
 */
using UnityEngine;

/// <summary>
/// Builds the shared noise texture every noise style samples.
/// </summary>
public static class NoiseTextureGenerator
{
    public static Texture2D CreateNoise(int width = 64, int height = 64)
    {
        var tex = new Texture2D(width, height, TextureFormat.R8, false);
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Repeat;

        // One grey value per pixel; the R8 format keeps only the red channel.
        Color32[] pixels = new Color32[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            byte value = (byte)ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Visual, 0, 256);
            pixels[i] = new Color32(value, value, value, 255);
        }

        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }
}
