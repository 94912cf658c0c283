/*
 * Captures the screen into a RenderTexture, blurs it with a single shader pass, and shows the
 * result on a stretched RawImage, either in a new overlay canvas or inside an existing canvas
 * hierarchy. A typical path is one of the Capture methods, then BakeBlur, which consumes its
 * source, then CreateSnapshotCanvas or CreateFullScreenBackdrop. The class keeps no state, so the
 * caller owns every returned texture and object and frees them with ReleaseRenderTexture and
 * DestroyRuntimeObject. CopyCanvasScaler lets a new canvas scale its UI like an existing one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shared runtime snapshot blur.
/// It captures the currently rendered screen/cameras, bakes one blurred RenderTexture,
/// then callers display that same texture full-screen behind their own panel.
/// </summary>
public static class ScreenSnapshotBlur
{
    public static RenderTexture CaptureCurrentScreen(string textureName)
    {
        // Both sizes are kept at least 1, so the RenderTexture is never created with a zero
        // dimension when Screen reports 0.
        int width = Mathf.Max(1, Screen.width);
        int height = Mathf.Max(1, Screen.height);
        // Depth bits are 0 because this texture is filled by a screenshot copy, not rendered into
        // by a camera; the camera-based captures below ask for 24.
        RenderTexture target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
        {
            name = textureName
        };
        target.filterMode = FilterMode.Bilinear;
        target.wrapMode = TextureWrapMode.Clamp;
        target.Create();

        // The active render texture is saved and put back in case the capture call changes it.
        RenderTexture previousActive = RenderTexture.active;
        ScreenCapture.CaptureScreenshotIntoRenderTexture(target);
        RenderTexture.active = previousActive;

        return target;
    }

    public static RenderTexture CaptureScreenCameras(string textureName)
    {
        int width = Mathf.Max(1, Screen.width);
        int height = Mathf.Max(1, Screen.height);
        RenderTexture target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
        {
            name = textureName
        };
        target.filterMode = FilterMode.Bilinear;
        target.wrapMode = TextureWrapMode.Clamp;
        target.Create();

        RenderTexture previousActive = RenderTexture.active;
        // Cameras already drawing into their own textures are dropped, and the rest are sorted by
        // depth so they render into the shared target in the same order as on screen, each one
        // drawing over the last.
        List<Camera> cameras = new List<Camera>(Camera.allCameras);
        cameras.RemoveAll(c => c.targetTexture != null);
        cameras.Sort((a, b) => a.depth.CompareTo(b.depth));

        foreach (Camera camera in cameras)
        {
            camera.targetTexture = target;
            // The finally block resets each camera's target even if Render throws; null is the
            // right value to restore because cameras with a non-null target were filtered out
            // above.
            try
            {
                camera.Render();
            }
            finally
            {
                camera.targetTexture = null;
            }
        }

        RenderTexture.active = previousActive;
        return target;
    }

    public static RenderTexture CaptureCameraView(Camera camera, string textureName)
    {
        // A null camera yields null and allocates nothing.
        if (camera == null)
        {
            return null;
        }

        int width = Mathf.Max(1, Screen.width);
        int height = Mathf.Max(1, Screen.height);
        RenderTexture target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
        {
            name = textureName
        };
        target.filterMode = FilterMode.Bilinear;
        target.wrapMode = TextureWrapMode.Clamp;
        target.Create();

        RenderTexture previousActive = RenderTexture.active;
        // Unlike CaptureScreenCameras, this camera may already render into a texture, so its own
        // target is saved and restored.
        RenderTexture previousCameraTarget = camera.targetTexture;
        camera.targetTexture = target;
        camera.Render();
        camera.targetTexture = previousCameraTarget;
        RenderTexture.active = previousActive;

        return target;
    }

    public static RenderTexture BakeBlur(RenderTexture source, float blurSize)
    {
        if (source == null)
        {
            return null;
        }

        // The shader is looked up first as a Resources asset, then by shader name; if neither is
        // found the unblurred source comes back unreleased, so the caller receives a usable
        // texture either way.
        Shader blurShader = Resources.Load<Shader>("RuntimeSnapshotBlur");
        if (blurShader == null)
        {
            blurShader = Shader.Find("Hidden/Runtime Snapshot Blur");
        }

        if (blurShader == null)
        {
            Debug.LogWarning("[ScreenSnapshotBlur] Runtime blur shader was not found.");
            return source;
        }

        // Copying the source descriptor keeps size and format identical to the capture.
        RenderTexture target = new RenderTexture(source.descriptor)
        {
            name = source.name + " (Blurred)"
        };
        target.filterMode = FilterMode.Bilinear;
        target.wrapMode = TextureWrapMode.Clamp;
        target.Create();

        Material material = new Material(blurShader)
        {
            name = source.name + " Blur Material"
        };
        material.SetFloat("_BlurSize", blurSize);
        // After this Blit the source is released and destroyed, so a caller must not touch the
        // texture it passed in once a blur has been baked.
        Graphics.Blit(source, target, material);

        source.Release();
        UnityEngine.Object.Destroy(source);
        UnityEngine.Object.Destroy(material);

        return target;
    }

    public static GameObject CreateSnapshotCanvas(string objectName, int sortingOrder, RenderTexture texture, bool blocksRaycasts, bool flipVertically = true)
    {
        // DontDestroyOnLoad keeps the overlay alive across scene loads, so the caller has to
        // destroy it explicitly.
        GameObject canvasObject = new GameObject(objectName, typeof(RectTransform), typeof(Canvas));
        UnityEngine.Object.DontDestroyOnLoad(canvasObject);

        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = sortingOrder;

        // With blocksRaycasts, the GraphicRaycaster plus a raycast-target image let the snapshot
        // take pointer input that would otherwise reach UI on lower-sorted canvases.
        if (blocksRaycasts)
        {
            canvasObject.AddComponent<GraphicRaycaster>();
        }

        GameObject imageObject = new GameObject("Blurred Snapshot", typeof(RectTransform), typeof(RawImage));
        RectTransform rect = imageObject.GetComponent<RectTransform>();
        rect.SetParent(canvasObject.transform, false);
        // Anchors from 0 to 1 with zero offsets stretch the image over its whole parent.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        RawImage rawImage = imageObject.GetComponent<RawImage>();
        rawImage.texture = texture;
        rawImage.raycastTarget = blocksRaycasts;

        // A uvRect starting at y 1 with height -1 samples the texture upside down, flipping the
        // displayed image on platforms where graphicsUVStartsAtTop is true; callers can opt out
        // with flipVertically false.
        if (flipVertically && SystemInfo.graphicsUVStartsAtTop)
        {
            rawImage.uvRect = new Rect(0f, 1f, 1f, -1f);
        }

        return canvasObject;
    }

    public static GameObject CreateFullScreenBackdrop(Transform target, RenderTexture texture, string objectName, bool flipVertically = true)
    {
        if (target == null || texture == null)
        {
            return null;
        }

        Canvas targetCanvas = target.GetComponentInParent<Canvas>();
        Canvas rootCanvas = targetCanvas != null ? targetCanvas.rootCanvas : null;
        if (rootCanvas == null)
        {
            return null;
        }

        // The loop climbs from target to its ancestor directly under the root canvas; if target is
        // the root canvas itself, it climbs to the top of the hierarchy instead.
        Transform directChild = target;
        while (directChild.parent != null && directChild.parent != rootCanvas.transform)
        {
            directChild = directChild.parent;
        }

        GameObject imageObject = new GameObject(objectName, typeof(RectTransform), typeof(RawImage));
        RectTransform rect = imageObject.GetComponent<RectTransform>();
        rect.SetParent(rootCanvas.transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        // Moving the backdrop to that ancestor's index places it just before that branch, so it
        // draws behind target but above earlier siblings; otherwise it goes first, behind
        // everything in the root canvas.
        if (directChild.parent == rootCanvas.transform)
        {
            rect.SetSiblingIndex(directChild.GetSiblingIndex());
        }
        else
        {
            rect.SetAsFirstSibling();
        }

        RawImage rawImage = imageObject.GetComponent<RawImage>();
        rawImage.texture = texture;
        // The backdrop never takes clicks, unlike the optional blocking in CreateSnapshotCanvas.
        rawImage.raycastTarget = false;

        if (flipVertically && SystemInfo.graphicsUVStartsAtTop)
        {
            rawImage.uvRect = new Rect(0f, 1f, 1f, -1f);
        }

        return imageObject;
    }

    public static void CopyCanvasScaler(Canvas sourceCanvas, CanvasScaler destination)
    {
        CanvasScaler source = sourceCanvas != null ? sourceCanvas.GetComponent<CanvasScaler>() : null;
        // Returns quietly when either canvas has no scaler, leaving the destination unchanged.
        if (source == null || destination == null)
        {
            return;
        }

        destination.uiScaleMode = source.uiScaleMode;
        destination.referencePixelsPerUnit = source.referencePixelsPerUnit;
        destination.scaleFactor = source.scaleFactor;
        destination.referenceResolution = source.referenceResolution;
        destination.screenMatchMode = source.screenMatchMode;
        destination.matchWidthOrHeight = source.matchWidthOrHeight;
        destination.physicalUnit = source.physicalUnit;
        destination.fallbackScreenDPI = source.fallbackScreenDPI;
        destination.defaultSpriteDPI = source.defaultSpriteDPI;
        destination.dynamicPixelsPerUnit = source.dynamicPixelsPerUnit;
    }

    /// <summary>
    /// Taking the field by ref lets it be set to null afterwards, so a second call returns at once.
    /// </summary>
    public static void ReleaseRenderTexture(ref RenderTexture texture)
    {
        if (texture == null)
        {
            return;
        }

        texture.Release();
        UnityEngine.Object.Destroy(texture);
        texture = null;
    }

    /// <summary>
    /// Same pattern for any Unity object: destroy it, then clear the caller's field.
    /// </summary>
    public static void DestroyRuntimeObject<T>(ref T runtimeObject) where T : UnityEngine.Object
    {
        if (runtimeObject == null)
        {
            return;
        }

        UnityEngine.Object.Destroy(runtimeObject);
        runtimeObject = null;
    }
}
