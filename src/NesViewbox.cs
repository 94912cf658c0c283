using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Makes a slide container of the field menu a viewbox on its window: what it holds is clipped
/// to the window's inside (the window's rect less <c>inset</c>), so a page sliding in appears
/// from the window's edge rather than from across the screen. A two-card container (the side
/// and bottom pages, which sit between the party cards above and below) is clipped at the
/// window's left and right edges only and keeps its own top and bottom.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class NesViewbox : MonoBehaviour
{
    private RectTransform window;
    private float inset;
    private bool twoCard;
    private RectMask2D mask;

    private static readonly Vector3[] Corners = new Vector3[4];

    public static void Attach(RectTransform container, RectTransform window, float inset, bool twoCard)
    {
        if (container == null || window == null) return;
        if (!container.TryGetComponent(out NesViewbox viewbox)) viewbox = container.gameObject.AddComponent<NesViewbox>();
        viewbox.window = window;
        viewbox.inset = inset;
        viewbox.twoCard = twoCard;
        viewbox.mask = container.TryGetComponent(out RectMask2D mask) ? mask : container.gameObject.AddComponent<RectMask2D>();
        viewbox.Clip();
    }

    private void LateUpdate()
    {
        Clip();
    }

    /// <summary>Sets the mask's padding so its open area is the window's inside, in this rect's space.</summary>
    private void Clip()
    {
        if (window == null || mask == null) return;
        var self = (RectTransform)transform;
        window.GetWorldCorners(Corners);
        Vector2 min = self.InverseTransformPoint(Corners[0]);
        Vector2 max = self.InverseTransformPoint(Corners[2]);
        Rect r = self.rect;

        float left = Mathf.Max(0f, min.x + inset - r.xMin);
        float right = Mathf.Max(0f, r.xMax - (max.x - inset));
        float bottom = twoCard ? 0f : Mathf.Max(0f, min.y + inset - r.yMin);
        float top = twoCard ? 0f : Mathf.Max(0f, r.yMax - (max.y - inset));
        // RectMask2D padding is left, bottom, right, top.
        var padding = new Vector4(left, bottom, right, top);
        if (mask.padding != padding) mask.padding = padding;
    }
}
