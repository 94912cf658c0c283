using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fit-only screen-edge guard for a HUD frame row. Unlike
/// <see cref="HudPlace"/> it never repositions the frames: it reads the
/// outermost visible frame's ContentWrapper corner and applies how far it
/// pokes past the parent container's edge as this rect's edge offset.
/// </summary>
public sealed class HudFitFrame : MonoBehaviour
{
    private RectTransform rows;
    private bool horizontal;
    private Vector4 pad;
    private static readonly Vector3[] Corners = new Vector3[4];

    public void Bind(RectTransform r, bool h, Vector4 padding)
    {
        rows = r;
        horizontal = h;
        pad = padding;
    }

    private void LateUpdate()
    {
        var self = (RectTransform)transform;
        var container = self.parent as RectTransform;
        if (rows == null || container == null) return;

        // Holds the furthest reach found: the right edge when horizontal, otherwise the depth
        // below the container's origin.
        float worst = float.MinValue;
        foreach (RectTransform d in rows)
        {
            if (!d.gameObject.activeInHierarchy) continue;
            // A frame with no ContentWrapper child is measured by its own rect.
            var content = d.Find("ContentWrapper") as RectTransform ?? d;
            if (!content.gameObject.activeSelf) continue;
            // A frame faded out to alpha 0 does not count.
            if (d.TryGetComponent(out CanvasGroup group) && group.alpha <= 0.01f) continue;
            content.GetWorldCorners(Corners);
            var p = container.InverseTransformPoint(horizontal ? Corners[2] : Corners[0]);
            worst = horizontal ? Mathf.Max(worst, p.x) : Mathf.Max(worst, -p.y);
        }
        // No visible frame leaves the offsets as they were last set.
        if (worst == float.MinValue) return;

        if (horizontal)
        {
            // Only ever pulls the right edge inward. Example: a reach of 810 with 10 padding
            // against xMax 800 gives an offsetMax.x of 0, since the result is capped at 0.
            float over = worst + pad.z - container.rect.xMax;
            self.offsetMax = new Vector2(Mathf.Min(0f, over), self.offsetMax.y);
        }
        else
        {
            // The bottom offset is kept at 0 or above, so this side can only rise and never sink
            // below the container.
            float over = -worst - pad.w - container.rect.yMin;
            self.offsetMin = new Vector2(self.offsetMin.x, Mathf.Max(0f, over));
        }
    }
}
