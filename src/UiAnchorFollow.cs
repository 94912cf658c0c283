using UnityEngine;

/// <summary>
/// Anchors to a frame other than the parent: geometry read from that frame's rect, corners
/// carried into the parent's local space in LateUpdate, so it tracks transform effects.
/// </summary>
public sealed class UiAnchorFollow : MonoBehaviour
{
    private UiFrame frame;
    /// <summary>
    /// Shared buffer for all instances; filled and read within one call only.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    public void Bind(UiFrame f)
    {
        frame = f;
        LateUpdate();
    }

    private void LateUpdate()
    {
        // Does nothing while the frame is unparented or gone.
        if (frame == null || frame.Rect.parent is not RectTransform parent)
        {
            return;
        }

        var rt = frame.Rect;
        // Only the first anchor is followed; any others are ignored here.
        var a = frame.Anchors[0];
        var rel = frame.Host.Resolve(a.RelativeTo, frame);
        (rel != null ? rel.Rect : parent).GetWorldCorners(Corners);
        var rp = UiFrame.PointOf(a.RelativePoint ?? a.Point);

        // Bilinear interpolation over the four corners (order: BL, TL, TR, BR).
        var world = Vector3.Lerp(Vector3.Lerp(Corners[0], Corners[3], rp.x), Vector3.Lerp(Corners[1], Corners[2], rp.x), rp.y);
        // Going through world space keeps rotation and scale of both frames in the result.
        var local = (Vector2)parent.InverseTransformPoint(world);

        // Centre anchors, so the position is measured from the parent's centre, hence the
        // subtraction of rect.center below.
        rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
        rt.pivot = UiFrame.PointOf(a.Point);
        rt.sizeDelta = new Vector2(frame.Width, frame.Height);
        var desired = local - parent.rect.center + new Vector2(a.X, a.Y);

        // Skip the write when already in place: layout components on the parent
        // invalidate when a driven RectTransform rebuilds.
        if ((rt.anchoredPosition - desired).sqrMagnitude > 0.01f)
        {
            rt.anchoredPosition = desired;
        }
    }
}

/// <summary>Keeps a grid's cell size matching its first laid-out child.</summary>
public sealed class UiGridFit : MonoBehaviour
{
    private void LateUpdate()
    {
        if (!TryGetComponent(out UnityEngine.UI.GridLayoutGroup group))
        {
            return;
        }

        foreach (Transform child in transform)
        {
            if (!child.gameObject.activeSelf
                || child.TryGetComponent(out UnityEngine.UI.LayoutElement le) && le.ignoreLayout)
            {
                continue;
            }

            var size = ((RectTransform)child).sizeDelta;
            // Zero or negative sizes, from children not laid out yet, are skipped; only the first
            // active, layout-taking child is checked.
            if (size.x > 0 && size.y > 0 && group.cellSize != size)
            {
                group.cellSize = size;
            }
            break;
        }
    }
}

/// <summary>
/// Keeps scroll content at its head while the list opens. Once the user hovers a row,
/// the scroll position is left to follow that row.
/// </summary>
public sealed class UiScrollKeeper : MonoBehaviour
{
    public UnityEngine.UI.ScrollRect Scroll;

    private bool settled;
    private bool revealed;   // the user hovered a row; their column is shown as-is
    private SmoothScaler pop;
    /// <summary>
    /// Two frames past the end of the pop-in scale before letting go.
    /// </summary>
    private int settleFrames = 2;

    private void LateUpdate()
    {
        if (settled || Scroll == null || Scroll.content == null)
        {
            return;
        }

        // Dwell the head column past the pop-in, then settled forever.
        if (pop == null)
        {
            pop = GetComponentInParent<SmoothScaler>();
        }
        if (pop == null || !pop.IsAnimating)
        {
            if (--settleFrames <= 0)
            {
                settled = true;
            }
        }

        // Until a row is hovered, the content is pinned to the top and any scroll momentum is
        // dropped.
        if (!revealed && Scroll.content.anchoredPosition.y != 0)
        {
            Scroll.content.anchoredPosition = new Vector2(Scroll.content.anchoredPosition.x, 0);
            Scroll.velocity = Vector2.zero;
        }
    }

    /// <summary>Scrolls the content so a hovered row is inside the viewport.</summary>
    public void Reveal(RectTransform row)
    {
        if (Scroll == null || Scroll.content == null || Scroll.viewport == null)
        {
            return;
        }

        revealed = true;
        var vp = Scroll.viewport;
        row.GetWorldCorners(Corners);
        // Corner 1 is top-left and corner 0 bottom-left, so these hold the row's top and bottom in
        // viewport space despite their names.
        var rowMinY = vp.InverseTransformPoint(Corners[1]).y;
        var rowMaxY = vp.InverseTransformPoint(Corners[0]).y;

        var rect = vp.rect;
        var shift = 0f;
        if (rowMinY > rect.yMax)
        {
            shift = rowMinY - rect.yMax;
        }
        else if (rowMaxY < rect.yMin)
        {
            shift = rowMaxY - rect.yMin;
        }

        // Moves under half a unit are skipped to avoid jitter.
        if (Mathf.Abs(shift) > 0.5f)
        {
            Scroll.content.anchoredPosition -= new Vector2(0, shift);
        }
    }
    private static readonly Vector3[] Corners = new Vector3[4];
}
