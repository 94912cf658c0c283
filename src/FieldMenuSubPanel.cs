/*
 * Base class for menu panels that slide between an off-screen position and GetTargetPosition;
 * subclasses choose the direction. Show activates the panel and runs SlideIn. Hide runs SlideOut,
 * which deactivates the panel at the end. IsSliding compares unscaled time against a deadline set
 * when each slide starts.
 */
using UnityEngine;
using System.Collections;

public abstract class FieldMenuSubPanel : MonoBehaviour
{
    [SerializeField]
    protected float animationDuration = 0.4f;

    protected bool isAnimating = false;
    // A slide counts as in progress until a fixed time derived from the
    // animation duration, rather than by querying the panel's position.
    private float slideEndsAt = -1f;
    public abstract PanelType Type { get; }

    protected abstract IEnumerator SlideIn();
    protected abstract IEnumerator SlideOut();
    public abstract Vector2 GetTargetPosition();

    public bool IsAnimating => isAnimating;
    /// <summary>
    /// Reads false once the deadline passes or the panel is inactive, even if a coroutine is still
    /// finishing.
    /// </summary>
    public bool IsSliding => isActiveAndEnabled && Time.unscaledTime < slideEndsAt;

    public virtual void Show()
    {
        gameObject.SetActive(true);
        StartCoroutine(SlideIn());
    }

    public virtual void Hide()
    {
        StartCoroutine(SlideOut());
    }

    public virtual bool IsReady()
    {
        RectTransform rt = (RectTransform)transform;
        // Ready means active and either resting at its target or currently animating.
        return gameObject.activeSelf && (IsAtTargetPosition() || isAnimating);
    }
    public bool IsAtTargetPosition(float tolerance = 0.1f)
    {
        RectTransform rt = (RectTransform)transform;
        return Vector2.Distance(rt.anchoredPosition, GetTargetPosition()) < tolerance;
    }

    protected IEnumerator AnimatePanel(Vector2 start, Vector2 end)
    {
        RectTransform rt = (RectTransform)transform;

        // Set initial position before activating,
        // so OnEnable doesn't capture a stale position
        rt.anchoredPosition = start;
        gameObject.SetActive(true);
        isAnimating = true;

        // The deadline is fixed when the slide starts; a later slide overwrites it.
        slideEndsAt = Time.unscaledTime + Wait.Duration(animationDuration);
        float t = 0f;
        while (t < 1f)
        {
            t += Wait.UnscaledDelta / animationDuration;
            // Lerp clamps t, so the last frame's overshoot past 1 still lands on end.
            rt.anchoredPosition = Vector2.Lerp(start, end, t);
            yield return null;
        }

        // Force position one final time after loop
        rt.anchoredPosition = end;
        isAnimating = false;
    }

    protected IEnumerator AnimatePanelOut(Vector2 start, Vector2 end)
    {
        RectTransform rt = (RectTransform)transform;

        isAnimating = true;
        slideEndsAt = Time.unscaledTime + Wait.Duration(animationDuration);
        float t = 0f;
        while (t < 1f)
        {
            t += Wait.UnscaledDelta / animationDuration;
            rt.anchoredPosition = Vector2.Lerp(start, end, t);
            yield return null;
        }
        rt.anchoredPosition = end;


        isAnimating = false;
        // A later Show works because it reactivates the object before starting SlideIn.
        gameObject.SetActive(false);
    }
}
