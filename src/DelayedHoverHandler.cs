/*
 * Shows a hover on the sibling IHoverTarget only after the pointer has rested for hoverDelay
 * seconds, and clears it as soon as the pointer leaves. A coroutine handle is kept so that a
 * re-entry restarts the wait and an exit cancels it. Keyboard mode suppresses the hover both when
 * the pointer enters and when the wait ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
public class DelayedHoverHandler : MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler
{
    [SerializeField] private float hoverDelay = 0.1f;

    private IHoverTarget target;
    private Coroutine hoverRoutine;

    private void Awake()
    {
        // Looked up once here; if none is found, hover calls are skipped through the
        // null-conditional calls below.
        target = GetComponent<IHoverTarget>();
        if (target == null)
            Debug.LogWarning($"{name} has DelayedHoverHandler but no IHoverTarget attached.");
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (CursorModeService.IsKeyboardModeActive) return;
        // Re-entering before the delay ends restarts the timer rather than stacking a second
        // coroutine.
        if (hoverRoutine != null)
            StopCoroutine(hoverRoutine);

        hoverRoutine = StartCoroutine(HoverAfterDelay());
    }

    private System.Collections.IEnumerator HoverAfterDelay()
    {
        // Realtime wait, so the delay still elapses while Time.timeScale is zero.
        yield return new WaitForSecondsRealtime(hoverDelay);
        // Checked again because keyboard mode may have switched on during the wait.
        if (CursorModeService.IsKeyboardModeActive) yield break;
        target?.OnHovered();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (hoverRoutine != null)
        {
            StopCoroutine(hoverRoutine);
            hoverRoutine = null;
        }

        // Called even if the delayed hover never fired, so the target gets an unhover on every
        // exit.
        target?.OnUnhovered();
    }
}
