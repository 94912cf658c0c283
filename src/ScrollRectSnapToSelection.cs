using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Keeps the highlighted list entry inside the ScrollRect's viewport. Scrolling
// or dragging by hand releases the snap until the highlighted entry changes.
// Does nothing while the viewport or an ancestor is collapsed to zero scale.
[RequireComponent(typeof(ScrollRect))]
public class ScrollRectSnapToSelection : MonoBehaviour, IScrollHandler, IBeginDragHandler
{
    [SerializeField] private ScrollRect scrollRect;

    private GameObject releasedFor;

    /// <summary>
    /// Returns null for a null rect; otherwise reuses the existing component, so at most one is
    /// added per ScrollRect.
    /// </summary>
    public static ScrollRectSnapToSelection GetOrAdd(ScrollRect rect)
    {
        if (rect == null) return null;
        var s = rect.GetComponent<ScrollRectSnapToSelection>();
        if (s == null) s = rect.gameObject.AddComponent<ScrollRectSnapToSelection>();
        return s;
    }

    private void Awake()
    {
        if (scrollRect == null) scrollRect = GetComponent<ScrollRect>();

        // See ScrollbarGrab. Only vertical: that is the axis that scrolls.
        var bar = scrollRect != null ? scrollRect.verticalScrollbar : null;
        // The TryGetComponent check keeps repeated Awake calls or several owners from stacking
        // grab handlers on one scrollbar.
        if (bar != null && !bar.TryGetComponent(out ScrollbarGrab _))
            bar.gameObject.AddComponent<ScrollbarGrab>().Owner = this;
    }

    // A release does not survive a disable/enable cycle.
    private void OnDisable()
    {
        releasedFor = null;
    }

    public void OnScroll(PointerEventData eventData) => Release();
    public void OnBeginDrag(PointerEventData eventData) => Release();

    /// <summary>
    /// Runs every frame, so any highlight change is followed without needing an event.
    /// </summary>
    void Update()
    {
        var target = Target();
        // With nothing highlighted inside the content, any earlier release is forgotten, so the
        // next highlight snaps again.
        if (target == null)
        {
            releasedFor = null;
            return;
        }
        if (target == releasedFor)
        {
            // The player scrolled away from this entry; leave the view alone
            // until the highlight moves on.
            return;
        }
        // The highlight moved on from the released entry, so snapping resumes.
        releasedFor = null;
        if (target.TryGetComponent(out RectTransform rt))
            ScrollToMakeVisible(rt);
    }

    // The field-command cursor's hover first, then BattleView's cursor, then
    // the EventSystem's selection, each only if it sits inside the content.
    private GameObject Target()
    {
        if (scrollRect == null || scrollRect.content == null) return null;

        var battle = BattleView.Instance?.CursorNavigator?.CurrentHover as MonoBehaviour;
        var field = FieldCursorNavigator.Instance?.CurrentHover as MonoBehaviour;
        // Field is checked before battle, so when both cursors hover inside this content the field
        // cursor wins.
        if (field != null && field.transform.IsChildOf(scrollRect.content)) return field.gameObject;
        if (battle != null && battle.transform.IsChildOf(scrollRect.content)) return battle.gameObject;

        var selected = EventSystem.current?.currentSelectedGameObject;
        return selected != null && selected.transform.IsChildOf(scrollRect.content) ? selected : null;
    }

    // Flushes the canvas layout first, so a freshly built item is measured at
    // its settled size.
    public void SnapTo(RectTransform item)
    {
        if (item == null) return;
        ScrollToMakeVisible(item, flushLayout: true);
    }

    private void ScrollToMakeVisible(RectTransform item, bool flushLayout = false)
    {
        var content = scrollRect.content;
        if (content == null) return;

        var viewport = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.transform as RectTransform;
        if (viewport == null) return;

        // An opening animation may hold an ancestor, viewport included, at zero scale.
        if (ScrollRectTop.IsCollapsed(viewport)) return;

        if (flushLayout) Canvas.ForceUpdateCanvases();

        // Content no taller than the viewport cannot scroll; this also keeps the division below
        // away from zero.
        var scrollSpace = content.rect.height - viewport.rect.height;
        if (scrollSpace <= 0f) return;

        // Measure the item in the viewport's own local space.
        var b = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, item);
        // Tolerance in viewport units below which an overflow is ignored, so float noise does not
        // nudge the view each frame.
        const float w = 0.001f;

        float overflow = 0f;
        // Positive when the item pokes above the viewport, negative when below; only the top is
        // fixed when it overflows both ways.
        if (b.max.y > viewport.rect.yMax) overflow = b.max.y - viewport.rect.yMax;
        else if (b.min.y < viewport.rect.yMin) overflow = b.min.y - viewport.rect.yMin;

        if (Mathf.Abs(overflow) <= w) return;

        // Converts units to normalized scroll; e.g. 30 units over 300 of scroll space raises the
        // position by 0.1, moving the content down.
        var delta = overflow / scrollSpace;
        scrollRect.verticalNormalizedPosition = Mathf.Clamp01(scrollRect.verticalNormalizedPosition + delta);
    }

    // Wheel and drag take over until the highlighted entry changes.
    private void Release()
    {
        // Records the current target, so the view stays put only while that same entry is
        // highlighted; null releases nothing.
        releasedFor = Target();
    }

    // Lets a press or drag on the scrollbar release the snap as well.
    private sealed class ScrollbarGrab : MonoBehaviour, IBeginDragHandler, IPointerDownHandler
    {
        public ScrollRectSnapToSelection Owner;

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData) => Owner?.Release();
        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData) => Owner?.Release();
    }
}
