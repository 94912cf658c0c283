/*
 * Shared base for transitions that draw a captured frame on one RawImage. Play captures the screen
 * into the rt field, shows it, runs the subclass RunEffect, then hides the image and frees rt.
 * Cover and Reveal form a separate pair: Cover shows a texture supplied by the caller, and Reveal
 * animates it away with RunReveal, by default a fade over RevealDuration, then resets and hides
 * the image.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public abstract class ScreenTransitionBase : MonoBehaviour, ITransitionEffect, IRevealTransitionEffect
{
    [Tooltip("A full‐screen RawImage to render the captured screen.")]
    [SerializeField] protected RawImage screenImage;
    /// <summary>Main-screen image used while covering or revealing the frame.</summary>
    public RawImage CoverImage => screenImage;
    /// <summary>
    /// Set by Play and by subclass capture methods, each of which releases and destroys it when its
    /// animation ends.
    /// </summary>
    protected RenderTexture rt;
    protected abstract IEnumerator RunEffect();
    protected virtual float RevealDuration => 0.6f;

    /// <summary>Show a fresh snapshot that covers the screen, ready for script changes to be drawn behind it.</summary>
    public void Cover(Texture snapshot)
    {
        ResetImage();
        screenImage.texture = snapshot;
        screenImage.gameObject.SetActive(true);
    }

    /// <summary>Dissolve the current covering snapshot away. Only returns after the reveal has fully completed.</summary>
    public IEnumerator Reveal(float speed)
    {
        TransitionSounds.PlayReveal(this, speed);
        // Speed is floored at 0.01 so Timeline never divides by zero; the sound call still
        // receives the raw value.
        yield return RunReveal(Mathf.Max(0.01f, speed));
        ResetImage();
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
    }

    protected virtual IEnumerator RunReveal(float speed)
    {
        foreach (float t in Timeline(RevealDuration, speed))
        {
            SetAlpha(1f - t);
            yield return null;
        }
    }

    protected static System.Collections.IEnumerable Timeline(float seconds, float speed)
    {
        // Playing time is seconds divided by speed, for example 0.6 at speed 2 lasts 0.3 seconds.
        // Unscaled time keeps it running while Time.timeScale is 0, and the trailing 1 guarantees
        // the last step is reached.
        float duration = Mathf.Max(0.01f, seconds / speed);
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.unscaledDeltaTime)
        {
            yield return Mathf.Clamp01(elapsed / duration);
        }
        yield return 1f;
    }

    protected static float EaseIn(float t) => t * t;
    /// <summary>
    /// EaseOut mirrors EaseIn: an input of 0.5 gives 0.75 here and 0.25 from EaseIn.
    /// </summary>
    protected static float EaseOut(float t) => 1f - (1f - t) * (1f - t);
    protected void SetAlpha(float alpha)
    {
        Color c = screenImage.color;
        c.a = Mathf.Clamp01(alpha);
        screenImage.color = c;
    }

    protected void ResetImage()
    {
        // Restores the tint, material, UV rect and transform changes that subclass animations
        // make, so Cover and Reveal start and end from a neutral image.
        screenImage.color = Color.white;
        screenImage.material = null;
        screenImage.uvRect = new Rect(0f, 0f, 1f, 1f);
        RectTransform rect = screenImage.rectTransform;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        rect.anchoredPosition = Vector2.zero;
    }

    public IEnumerator Play()
    {
        // 2) Capture current viewport → RenderTexture
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.white;

        // 3) Let derived classes animate however they need
        yield return RunEffect();

        // 4) Clean up (hide + destroy)
        screenImage.color = Color.clear;
        screenImage.material = null;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }
}
