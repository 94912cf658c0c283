using UnityEngine;
using UnityEngine.UI;

// Scrolls a ScrollRect so its content's top edge meets the viewport's top,
// measured through every transform between them, so it also holds while an
// ancestor is being scaled.
public static class ScrollRectTop
{
    // Scale below which a transform counts as collapsed.
    private const float Collapsed = 0.00001f;

    public static void ScrollToTop(this ScrollRect scroll)
    {
        if (scroll == null || scroll.content == null) return;

        var content = scroll.content;
        var viewport = scroll.viewport != null ? scroll.viewport : scroll.transform as RectTransform;

        // Transform from the content's parent up to the viewport.
        var parent = Matrix4x4.identity;
        var t = content.parent;
        while (t != null && t != viewport)
        {
            // Premultiplying builds the chain child-to-ancestor, giving a matrix from the content
            // parent's space into the viewport's.
            parent = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * parent;
            t = t.parent;
        }

        // How much one unit of content-parent y moves in viewport y; the correction below divides
        // by it.
        float coupling = parent.m11;

        // Falls back to the plain normalized position when the content is not
        // under the viewport or the chain between them is collapsed.
        if (t == null || viewport == null || Mathf.Abs(coupling) < Collapsed)
        {
            scroll.verticalNormalizedPosition = 1f;
            scroll.StopMovement();
            return;
        }

        var off = parent * Matrix4x4.TRS(content.localPosition, content.localRotation, content.localScale);

        // The content's highest corner in viewport space.
        content.GetLocalCorners(Corners);
        float top = float.NegativeInfinity;
        // Uses the highest of all four corners, so rotated or flipped content still reports its
        // true top edge.
        foreach (var c in Corners) top = Mathf.Max(top, off.MultiplyPoint3x4(c).y);

        scroll.StopMovement();

        // Correction in the content parent's units.
        float corr = (viewport.rect.yMax - top) / coupling;
        if (Mathf.Abs(corr) <= 0.001f) return;

        var a = content.anchoredPosition;
        a.y += corr;
        content.anchoredPosition = a;
    }

    public static bool IsCollapsed(Transform t)
    {
        while (t != null)
        {
            var s = t.localScale;
            if (Mathf.Abs(s.x) < Collapsed || Mathf.Abs(s.y) < Collapsed) return true;
            t = t.parent;
        }
        return false;
    }

    /// <summary>
    /// Shared scratch buffer; the class is not safe to call from several threads at once.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
}
