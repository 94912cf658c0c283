using UnityEngine;

/// <summary>
/// Grabs what is on screen into a texture of its own, for the screen transitions to animate
/// while the next screen is built underneath. The caller owns the texture: it releases and
/// destroys it when the transition ends.
/// </summary>
public static class ScreenCaptureUtility
{
    public static RenderTexture CaptureToRenderTexture(int width, int height)
    {
        var texture = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height), 0, RenderTextureFormat.ARGB32);
        texture.Create();
        ScreenCapture.CaptureScreenshotIntoRenderTexture(texture);
        return texture;
    }
}
