/*
 * Scales the full-screen image from 1 up to maxScale while tinting it from white to black, and
 * PlayReverse plays that backwards over a fresh screen capture. Both loops use scaled
 * Time.deltaTime, so pausing time stalls them. After the loop the end state is set outright, since
 * the last step can stop short of t = 1.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Zoom: the screen grows as it fades from white to black.
/// </summary>
public class ZoomTransition : ScreenTransitionBase, IReversibleTransitionEffect, IVariableDurationTransitionEffect
{
    [SerializeField] private float duration = 0.5f;
    [SerializeField] private float maxScale = 2f; // scale at which the zoom completes

    public float Duration { get => duration; set => duration = value; }

    protected override IEnumerator RunEffect()
    {
        RectTransform rect = screenImage.rectTransform;

        rect.localScale = Vector3.one;
        screenImage.color = Color.white;

        for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime)
        {
            // With duration 0.5 and 0.25 seconds elapsed, t = 0.5, giving scale 1.5 at the default
            // maxScale and a mid grey tint.
            float t = Mathf.Clamp01(elapsed / duration);

            // scale
            float scale = Mathf.Lerp(1f, maxScale, t);
            rect.localScale = Vector3.one * scale;

            // fade to black
            screenImage.color = Color.Lerp(Color.white, Color.black, t);

            yield return null;
        }

        // force end state
        rect.localScale = Vector3.one * maxScale;
        screenImage.color = Color.black;

        // hold the final frame once more
        yield return null;
    }

    public System.Collections.IEnumerator PlayReverse()
    {
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);

        screenImage.color = Color.black;

        RectTransform rect = screenImage.rectTransform;
        // Starts from the zoomed, black end state that RunEffect leaves behind.
        rect.localScale = Vector3.one * maxScale;

        for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float scale = Mathf.Lerp(maxScale, 1f, t);
            rect.localScale = Vector3.one * scale;
            screenImage.color = Color.Lerp(Color.black, Color.white, t);
            yield return null;
        }

        rect.localScale = Vector3.one;
        screenImage.color = Color.white;

        yield return null;

        // Made clear and inactive before the capture is released, so the image never shows a
        // released texture.
        screenImage.color = Color.clear;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }
}
