/*
 * Slides a captured screen image off the canvas on the side opposite Direction, or slides a fresh
 * capture in from the Direction side back to centre. RunEffect runs inside the base Play, which
 * captures and later hides the image; PlayReverse captures, animates and cleans up by itself.
 * Subclasses supply only Direction, and offsets are Direction scaled by CodeUIBuilder.CanvasSize.
 */
using System.Collections;
using UnityEngine;

public abstract class SlideTransitionBase : ScreenTransitionBase, IReversibleTransitionEffect, IVariableDurationTransitionEffect
{
    [SerializeField] float duration = .5f;
    protected abstract Vector2 Direction { get; }

    public float Duration
    {
        get => duration;
        set => duration = value;
    }
    protected override IEnumerator RunEffect()
    {
        // Get the RectTransform of our screenImage
        RectTransform rect = screenImage.rectTransform;

        // Start at no offset
        rect.anchoredPosition = Vector2.zero;

        // Compute the canvas size so we can slide off‐screen
        Vector2 canvasSize = CodeUIBuilder.CanvasSize(screenImage);
        // With Direction (-1, 0) and a width of 800, target is (800, 0), so the image moves right
        // until it is off the canvas.
        Vector2 target = new Vector2(-Direction.x * canvasSize.x, -Direction.y * canvasSize.y);

        // A zero or negative duration skips the loop and sets the end position at once.
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            rect.anchoredPosition = Vector2.Lerp(Vector2.zero, target, t);
            yield return null;
        }

        rect.anchoredPosition = target;
        yield return null;
    }

    public IEnumerator PlayReverse()
    {
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.white;

        RectTransform rect = screenImage.rectTransform;
        Vector2 canvasSize = CodeUIBuilder.CanvasSize(screenImage);
        // Starts on the opposite side from where RunEffect exits, for example (-800, 0) with
        // Direction (-1, 0), and moves linearly back to zero.
        Vector2 start = new Vector2(Direction.x * canvasSize.x, Direction.y * canvasSize.y);
        rect.anchoredPosition = start;

        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            float t = Mathf.Clamp01(elapsed / duration);
            rect.anchoredPosition = Vector2.Lerp(start, Vector2.zero, t);
            yield return null;
        }

        rect.anchoredPosition = Vector2.zero;
        yield return null;

        screenImage.color = Color.clear;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }
}
