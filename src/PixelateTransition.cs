using System.Collections;
using UnityEngine;

/// <summary>
/// Captures the current frame into a RawImage and animates the shader's _BlockSize between 1
/// (sharp) and maxBlockSize (coarsest) to cover or reveal a scene change.
/// </summary>
public class PixelateTransition : ScreenTransitionBase, IReversibleTransitionEffect, IVariableDurationTransitionEffect
{
    [SerializeField] private float duration = 0.4f;
    [SerializeField] private float maxBlockSize = 64f;
    [SerializeField] private Material pixelateMaterial;

    public float Duration
    {
        get => duration;
        set => duration = value;
    }
    /// <summary>
    /// Coroutine that plays the pixelate-out effect with a custom duration.
    /// </summary>
    /// <param name="customDuration">Time in seconds to use for this play.</param>
    public IEnumerator PlayWithDuration(float customDuration)
    {
        // The override is restored only when Play runs to completion; a coroutine stopped midway
        // keeps customDuration as the serialized duration.
        float original = duration;
        duration = customDuration;
        yield return Play();
        duration = original;
    }
    // ──────────────────────────────────────────────────────────
    /// <summary>Runs the pixelate-in effect (back to clear).</summary>
    public IEnumerator PlayReverse()
    {
        // Each play makes its own capture, so every PlayReverse must reach its Release and
        // Destroy, or the texture stays allocated.
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.white;

        yield return RunEffectReverse();

        screenImage.color = Color.clear;
        screenImage.material = null;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }

    /// <summary>Runs the pixelate-in effect with a custom duration.</summary>
    /// <param name="customDuration">Time in seconds to use.</param>
    public IEnumerator PlayReverseWithDuration(float customDuration)
    {
        float original = duration;
        duration = customDuration;
        yield return PlayReverse();
        duration = original;
    }

    /// <summary>
    /// Unlike RunEffect this uses the base Timeline, which runs on unscaled time divided by speed
    /// and ends on exactly 1, so the final block size is always maxBlockSize. EaseIn makes the
    /// coarsening start slowly: at progress 0.5 the block is Lerp(1, 64, 0.25) = 16.75 with the
    /// default 64.
    /// </summary>
    protected override IEnumerator RunReveal(float speed)
    {
        // A per-play copy keeps _BlockSize changes off the shared pixelateMaterial asset; it is
        // destroyed once the effect finishes.
        var mat = new Material(pixelateMaterial);
        screenImage.material = mat;

        foreach (float progress in Timeline(duration, speed))
        {
            mat.SetFloat("_BlockSize", Mathf.Lerp(1f, maxBlockSize, EaseIn(progress)));
            yield return null;
        }

        screenImage.material = null;
        Destroy(mat);
    }

    protected override IEnumerator RunEffect()
    {
        var mat = new Material(pixelateMaterial);
        screenImage.material = mat;

        // Scaled deltaTime drives this loop, so it stalls while Time.timeScale is 0. A duration of
        // 0 or less skips the loop and jumps straight to the final block size.
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float block = Mathf.Lerp(1f, maxBlockSize, t);
            mat.SetFloat("_BlockSize", block);
            yield return null;
        }

        // Forces the end value, because the last loop frame usually stops just short of t = 1.
        mat.SetFloat("_BlockSize", maxBlockSize);
        yield return null;
        // The material is destroyed while screenImage still holds it; Play clears
        // screenImage.material afterwards.
        Destroy(mat);
    }

    IEnumerator RunEffectReverse()
    {
        var mat = new Material(pixelateMaterial);
        screenImage.material = mat;
        // Set before the first yield so the very first rendered frame is already fully pixelated
        // instead of sharp.
        mat.SetFloat("_BlockSize", maxBlockSize);

        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float block = Mathf.Lerp(maxBlockSize, 1f, t);
            mat.SetFloat("_BlockSize", block);
            yield return null;
        }

        mat.SetFloat("_BlockSize", 1f);
        yield return null;
        Destroy(mat);
    }

    /// <summary>
    /// Pixelates the captured frame, then leaves the image black.
    /// </summary>
    public IEnumerator PlayClose()
    {
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.white;

        var mat = new Material(pixelateMaterial);
        screenImage.material = mat;

        RectTransform rect = screenImage.rectTransform;
        rect.localScale = Vector3.one;       // single scale
        rect.anchoredPosition = Vector2.zero;

        // 2) Animate the shader’s _BlockSize just like RunEffect()
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float size = Mathf.Lerp(1f, maxBlockSize, t);
            mat.SetFloat("_BlockSize", size);
            yield return null;
        }
        mat.SetFloat("_BlockSize", maxBlockSize);
        yield return null;
        // reset visuals
        screenImage.color = Color.black;

        rect.localScale = Vector3.one;
        rect.anchoredPosition = Vector2.zero;
        screenImage.material = null;
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
        Destroy(mat);
    }

    /// <summary>
    /// Un-pixelates the captured frame, then hides the image.
    /// </summary>
    /// <param name="focus">Optional world object the image is offset towards.</param>
    public IEnumerator PlayOpen(Transform focus = null)
    {
        // 1) Capture current frame
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.color = Color.white;

        var mat = new Material(pixelateMaterial);
        screenImage.material = mat;

        RectTransform rect = screenImage.rectTransform;

        // 1) Keep a unit scale so only the shader’s block size changes
        rect.localScale = Vector3.one;

        // 2) Position the image at the focus point, or centred without one
        Vector2 anchored = Vector2.zero;
        if (focus != null)
        {
            // convert focus world position to screen point
            Vector3 screenPos = Camera.main.WorldToScreenPoint(focus.position);
            float scaleFactor = screenImage.canvas != null
                ? screenImage.canvas.rootCanvas.scaleFactor
                : 1f;
            // Screen points are measured from the bottom-left corner and anchoredPosition from the
            // canvas centre, so half the screen size is subtracted. Dividing by the root canvas
            // scaleFactor converts pixels into canvas units, for example 200 px right of centre at
            // scale 2 gives 100. The 0.0001 floor guards against division by zero.
            anchored = new Vector2(screenPos.x - Screen.width * 0.5f, screenPos.y - Screen.height * 0.5f) / Mathf.Max(0.0001f, scaleFactor);
        }
        rect.anchoredPosition = anchored;

        // 3) Start fully pixelated
        mat.SetFloat("_BlockSize", maxBlockSize);

        // 4) Animate _BlockSize from maxBlockSize → 1.0
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float currentBlock = Mathf.Lerp(maxBlockSize, 1f, t);
            mat.SetFloat("_BlockSize", currentBlock);
            yield return null;
        }

        mat.SetFloat("_BlockSize", 1f);

        // ── CLEAN UP ────────────────────────────────────────────────────────────
        // Restore RectTransform to “real” values before hiding
        rect.localScale = Vector3.one;
        rect.anchoredPosition = Vector2.zero;

        // Make sure alpha is fully restored/hidden
        screenImage.color = Color.clear;
        screenImage.material = null;

        // Hide and clear out
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
        Destroy(mat);
    }
}
