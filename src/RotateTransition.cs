/*
 * Spins a captured screen image about its centre while darkening it, and plays the same motion
 * backwards to uncover the screen. RunEffect runs inside the base Play, which supplies the
 * captured texture and hides it afterwards; PlayReverse does its own capture and cleanup. Both
 * read the shared duration and maxAngle fields and advance on scaled Time.deltaTime, unlike the
 * base Timeline, which uses unscaled time.
 */
using System.Collections;
using UnityEngine;

public class RotateTransition : ScreenTransitionBase, IReversibleTransitionEffect, IVariableDurationTransitionEffect
{
    [SerializeField] private float duration = 0.5f;
    [SerializeField] private float maxAngle = 180f;
    public float Duration
    {
        get => duration;
        set => duration = value;
    }
    protected override IEnumerator RunEffect()
    {
        RectTransform rect = screenImage.rectTransform;
        rect.localRotation = Quaternion.identity;
        screenImage.color = Color.white;

        // A zero or negative duration skips the loop, so the image jumps straight to the final
        // pose. With duration 0.5 and maxAngle 180, an elapsed time of 0.25 gives t 0.5, z 90 and
        // a mid-grey tint.
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float z = Mathf.Lerp(0f, maxAngle, t);
            rect.localRotation = Quaternion.Euler(0f, 0f, z);
            screenImage.color = Color.Lerp(Color.white, Color.black, t);
            yield return null;
        }

        rect.localRotation = Quaternion.Euler(0f, 0f, maxAngle);
        screenImage.color = Color.black;
        // Holds the black, fully rotated frame for one more frame before the base Play hides the
        // image.
        yield return null;
    }

    // ──────────────────────────────────────────────────────────
    /// <summary>Rotates back to upright and fades to clear.</summary>
    public IEnumerator PlayReverse()
    {
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.black;

        RectTransform rect = screenImage.rectTransform;
        rect.localRotation = Quaternion.Euler(0f, 0f, maxAngle);

        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float z = Mathf.Lerp(maxAngle, 0f, t);
            rect.localRotation = Quaternion.Euler(0f, 0f, z);
            screenImage.color = Color.Lerp(Color.black, Color.white, t);
            yield return null;
        }

        rect.localRotation = Quaternion.identity;
        screenImage.color = Color.white;
        yield return null;

        screenImage.color = Color.clear;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }
}
