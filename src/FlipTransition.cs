/*
 * Spins the screen image half a turn about its vertical axis while fading its tint between white
 * and black. RunEffect turns it from face-on white to turned-away black. PlayReverse captures the
 * screen into a render texture, plays the same motion backwards, then hides the image and frees
 * the texture.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Entrance: starting from flat, the front face rotates away 180°, exposing
/// the flat black underlayer. Exit: from black, the background rotates back in.
/// </summary>
public class FlipTransition : ScreenTransitionBase, IReversibleTransitionEffect, IVariableDurationTransitionEffect
{
    [SerializeField] private float duration = 0.5f;
    public float Duration { get => duration; set => duration = value; }

    protected override IEnumerator RunEffect()
    {
        RectTransform rect = screenImage.rectTransform;
        rect.localRotation = Quaternion.identity;
        screenImage.color = Color.white;

        // With a duration of 0 or less the loop body never runs and the image snaps to its end
        // state; at the default 0.5 s, elapsed 0.25 gives 90°, with the image edge-on and tinted
        // mid grey.
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float angle = Mathf.Lerp(0f, 180f, t);
            rect.localRotation = Quaternion.Euler(0f, angle, 0f);
            screenImage.color = Color.Lerp(Color.white, Color.black, t);
            yield return null;
        }

        // Frame steps rarely land exactly on duration, so the final angle and colour are set
        // explicitly.
        rect.localRotation = Quaternion.Euler(0f, 180f, 0f);
        screenImage.color = Color.black;
        yield return null;
    }

    // ------------------------------------------------------------------
    // Exit: the inverse of the entrance
    // ------------------------------------------------------------------

    public System.Collections.IEnumerator PlayReverse()
    {
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.black;
        RectTransform rect = screenImage.rectTransform;
        rect.localRotation = Quaternion.Euler(0f, 180f, 0f);

        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            float angle = Mathf.Lerp(180f, 0f, t);
            rect.localRotation = Quaternion.Euler(0f, angle, 0f);
            screenImage.color = Color.Lerp(Color.black, Color.white, t);
            yield return null;
        }

        rect.localRotation = Quaternion.identity;
        screenImage.color = Color.white;
        yield return null;

        // After one frame at full white the image is cleared and disabled before the render
        // texture is released and destroyed, so nothing draws from it afterwards.
        screenImage.color = Color.clear;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }
}
