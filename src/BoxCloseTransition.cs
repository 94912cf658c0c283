using System;
using UnityEngine;
using UnityEngine.UI;

public class BoxCloseTransition : ScreenTransitionBase, IReversibleTransitionEffect, ITransitionEffect, IVariableDurationTransitionEffect
{
    [Tooltip("Total duration of the box close (seconds)")]
    [SerializeField] private float duration = 0.8f;

    public float Duration
    {
        get => duration;
        set => duration = value;
    }

    protected override System.Collections.IEnumerator RunEffect()
    {
        RectTransform rect = screenImage.rectTransform;
        // Create a temporary full-screen black image behind the screenshot
        GameObject bg = new GameObject("BoxCloseBG", typeof(RectTransform), typeof(Image));
        RectTransform bgRT = (RectTransform)bg.transform;
        bgRT.SetParent(rect.parent, false);
        // Taking the image's sibling index puts the black background directly behind it once the
        // image moves last.
        bgRT.SetSiblingIndex(rect.GetSiblingIndex());
        bgRT.anchorMin = Vector2.zero; bgRT.anchorMax = Vector2.one;
        bgRT.offsetMin = Vector2.zero; bgRT.offsetMax = Vector2.zero;
        bg.GetComponent<Image>().color = Color.black;

        // Move screenshot to front
        rect.SetAsLastSibling();
        screenImage.color = Color.white;
        rect.localScale = Vector3.one;

        // Duration 0 or less skips the loop and jumps straight to the end scale.
        for (float timer = 0; timer < duration; timer += Time.deltaTime)
        {
            float p = Mathf.Clamp01(timer / duration);
            // Scale down screenshot from 1 -> 0
            float s = Mathf.Lerp(1f, 0f, p);
            rect.localScale = new Vector3(s, s, 1f);
            yield return null;
        }

        // Sets the exact end scale, since the loop exits before p reaches 1; one extra frame shows
        // it before the background is removed.
        rect.localScale = Vector3.zero;
        yield return null;
        // Once the background is gone, only the shrunken image remains; PlayHoldBlack then turns
        // it black at full size.
        UnityEngine.Object.Destroy(bg);
    }

    /// Reverse box opening: captures the screen and grows it back from a point over a
    /// black background, then hides the image and releases the capture.
    public System.Collections.IEnumerator PlayReverse()
    {
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.white;
        yield return RunEffectReverse();
        screenImage.color = Color.clear;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        // Released and destroyed after the image drops its texture reference, so the image never
        // shows a freed capture.
        rt.Release();
        UnityEngine.Object.Destroy(rt);
    }

    /// Plays the close on a fresh capture and then holds fully black.
    public System.Collections.IEnumerator PlayHoldBlack()
    {
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.white;
        yield return RunEffect();
        // Leave the image fully black at full size with the screenshot gone.
        screenImage.texture = null;
        screenImage.color = Color.black;
        screenImage.rectTransform.localScale = Vector3.one;
        rt.Release();
        UnityEngine.Object.Destroy(rt);
    }

    private System.Collections.IEnumerator RunEffectReverse()
    {
        RectTransform rect = screenImage.rectTransform;
        // Black background appears
        GameObject bg = new GameObject("BoxOpenBG", typeof(RectTransform), typeof(Image));
        RectTransform bgRT = (RectTransform)bg.transform;
        bgRT.SetParent(rect.parent, false);
        bgRT.SetSiblingIndex(rect.GetSiblingIndex());
        bgRT.anchorMin = Vector2.zero; bgRT.anchorMax = Vector2.one;
        bgRT.offsetMin = Vector2.zero; bgRT.offsetMax = Vector2.zero;
        bg.GetComponent<Image>().color = Color.black;

        // Bring screenshot to front and animate opening
        rect.SetAsLastSibling();
        rect.localScale = Vector3.zero;
        screenImage.color = Color.white;

        for (float timer = 0; timer < duration; timer += Time.deltaTime)
        {
            float p = Mathf.Clamp01(timer / duration);
            // Scale up screenshot from 0 -> 1
            float s = Mathf.Lerp(0f, 1f, p);
            rect.localScale = new Vector3(s, s, 1f);
            yield return null;
        }

        rect.localScale = Vector3.one;
        yield return null;
        UnityEngine.Object.Destroy(bg);
    }
}
