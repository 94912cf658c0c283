using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Reads back what the cameras drew into a buffer, rather than grabbing the screen.
///
/// The cameras render into a temporary texture, and Screen Space — Overlay canvases are
/// temporarily routed through a probe camera so that they are drawn into the same texture.
/// </summary>
public static class HarnessCapture
{
    private const int FallbackWidth = 1920;
    private const int FallbackHeight = 1080;

    /// <summary>Plane distance for overlay canvases routed through the probe camera.</summary>
    private const float PlaneDistance = 50f;

    /// <summary>An empty stretch of world for the probe camera, so that it sees nothing of the
    /// game's own cameras.</summary>
    private static readonly Vector3 CapturePosition = new Vector3(0f, -50000f, 0f);

    /// <summary>Writes what the cameras drew into <paramref name="path"/>; returns an error message
    /// instead, or null on success.</summary>
    public static string Capture(string path)
    {
        // A window narrower than 320 or shorter than 240 falls back to 1920x1080, so the capture
        // is never built from a tiny or zero size.
        int width = Screen.width >= 320 ? Screen.width : FallbackWidth;
        int height = Screen.height >= 240 ? Screen.height : FallbackHeight;

        var frame = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
        var priorTexture = RenderTexture.active;
        GameObject probe = null;
        var probed = new System.Collections.Generic.List<CanvasState>();
        Texture2D readback = null;

        try
        {
            // The temporary texture may hold an earlier frame's pixels, so it is cleared to black
            // before any camera draws.
            RenderTexture.active = frame;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = priorTexture;

            Canvas.ForceUpdateCanvases();
            RenderCameras(frame);

            probe = new GameObject("Harness Capture Camera");
            var camera = probe.AddComponent<Camera>();
            camera.enabled = false;           /* rendered by hand, below */
            camera.clearFlags = CameraClearFlags.Depth;
            camera.cullingMask = ~0;
            camera.orthographic = true;
            // An orthographic size of half the height makes one world unit equal one pixel; at
            // height 1080 the size is 540.
            camera.orthographicSize = height * 0.5f;
            camera.nearClipPlane = 0.01f;
            camera.farClipPlane = 100f;
            camera.transform.position = CapturePosition;
            // The probe clears only depth, so the overlays are drawn on top of the cameras' image
            // rather than replacing it.
            camera.targetTexture = frame;

            foreach (var canvas in OverlayRootCanvases())
            {
                probed.Add(new CanvasState
                {
                    canvas = canvas,
                    worldCamera = canvas.worldCamera,
                    planeDistance = canvas.planeDistance,
                });
                // Overlay canvases are never drawn by a camera, so they are routed through the
                // probe to reach the texture.
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = camera;
                canvas.planeDistance = PlaneDistance;
            }

            /* Settle the canvas geometry now, with the probe camera in place. */
            Canvas.ForceUpdateCanvases();

            // The probe is disabled and rendered once by hand, after the canvases have been
            // rebuilt for it.
            camera.Render();

            RenderTexture.active = frame;
            readback = new Texture2D(width, height, TextureFormat.RGB24, mipChain: false);
            // ReadPixels reads from RenderTexture.active, so the texture must be active first.
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            readback.Apply();

            File.WriteAllBytes(path, path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                ? readback.EncodeToJPG(quality: 92)
                : readback.EncodeToPNG());
            return null;
        }
        catch (Exception ex)
        {
            // The caller gets the error text instead of an exception, and the finally block still
            // restores every canvas.
            return ex.Message;
        }
        finally
        {
            RenderTexture.active = priorTexture;

            foreach (var state in probed)
            {
                // A canvas destroyed during the capture compares equal to null and is skipped.
                if (state.canvas == null) continue;
                // Only canvases that were Screen Space — Overlay were changed, so they are set
                // back to that mode.
                state.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                state.canvas.worldCamera = state.worldCamera;
                state.canvas.planeDistance = state.planeDistance;
            }
            if (probe != null) UnityEngine.Object.Destroy(probe);
            if (readback != null) UnityEngine.Object.Destroy(readback);
            RenderTexture.ReleaseTemporary(frame);
        }
    }

    /// <summary>Cameras with their own Target Texture first, then the rest, each group in
    /// ascending Depth order; a camera with nowhere else to draw renders into the target.</summary>
    private static void RenderCameras(RenderTexture target)
    {
        // Cameras that draw into textures go first, so anything that samples those textures sees
        // the current frame.
        foreach (var camera in Camera.allCameras
                 .OrderBy(c => c.targetTexture != null ? 0 : 1)
                 .ThenBy(c => c.depth)
                 .ToList())
        {
            if (camera.targetTexture != null)
            {
                camera.Render();
                continue;
            }

            /* A camera with no Target Texture draws straight to the window; aim it at the
             * readback buffer for the duration instead. */
            camera.targetTexture = target;
            try { camera.Render(); }
            finally { camera.targetTexture = null; }
        }
    }

    /// <summary>Active root Screen Space — Overlay Canvases. A canvas nested under another is
    /// drawn as part of its parent.</summary>
    private static System.Collections.Generic.IEnumerable<Canvas> OverlayRootCanvases()
        => UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
            .Where(c => c != null
                        && c.isActiveAndEnabled
                        && c.isRootCanvas
                        && c.renderMode == RenderMode.ScreenSpaceOverlay)
            .ToList();

    private struct CanvasState
    {
        public Canvas canvas;
        public Camera worldCamera;
        public float planeDistance;
    }
}
