using System;
using UnityEngine;
using UnityEngine.UI;

public class FadeTransition : ScreenTransitionBase, IReversibleTransitionEffect, ITransitionEffect, IVariableDurationTransitionEffect
{
    [SerializeField] private float duration = 0.5f;

    public float Duration
    {
        get => duration;
        set => duration = value;
    }

    /// Fades a fresh capture of the screen in from black, then hides it.
    public System.Collections.IEnumerator PlayReverse()
    {
        // Capture the current screen and fade the copy in from black.
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.black;
        // Duration 0 or less skips the fade and shows the capture at white immediately.
        for (float timer = 0; timer < duration; timer += Time.deltaTime)
        {
            float factor = Mathf.Clamp01(timer / duration);
            screenImage.color = Color.Lerp(Color.black, Color.white, factor);
            yield return null;
        }
        // Snaps to white and holds a frame, since the loop ends short of factor 1.
        screenImage.color = Color.white;
        yield return null;
        // Hide the image and release the capture.
        screenImage.color = Color.clear;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        UnityEngine.Object.Destroy(rt);
    }

    /// <summary>
    /// Fades whatever texture the base set on screenImage; color tint alone darkens it to black.
    /// </summary>
    protected override System.Collections.IEnumerator RunEffect()
    {
        // Fade the screenshot out to black.
        for (float timer = 0; timer < duration; timer += Time.deltaTime)
        {
            float factor = Mathf.Clamp01(timer / duration);
            screenImage.color = Color.Lerp(Color.white, Color.black, factor);
            yield return null;
        }
        screenImage.color = Color.black;
        yield return null;
    }
}
