using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Anchors a screen-level HUD panel to a corner, edge or the centre of its
/// container. After <see cref="Set"/> is called, this component takes over the
/// transform every frame, shrinking the panel to fit the container and to keep
/// it clear of other placed panels.
/// </summary>
public sealed class HudPlace : MonoBehaviour
{
    private Vector2 anchor;
    private Vector2 pos;
    private Vector2? size;
    private float scale = 1f;
    // The biggest growth this panel wants this frame ignoring OTHER panels.
    private float wishGrowth = 1f;
    private Transform container;
    // The panel's visual-only scaler, if it has one.
    private SmoothScaler scaler;
    private bool scalerLooked;

    /// <summary>
    /// Apply a HUD placement now and keep it on every frame. <paramref name="sz"/>
    /// forces a fixed size; leave it null to reuse whatever rect the panel
    /// was built with.
    /// </summary>
    public void Set(string anchorName, Vector2 position, Vector2? sz, float sc)
    {
        anchor = AnchorOf(anchorName);
        pos = position;
        size = sz;
        scale = sc;
        container = FindContainer(transform);
        // Set can be called again to move the panel without adding it to the list twice.
        if (!Placed.Contains(this)) Placed.Add(this);
        // Applied at once so the panel appears in place before the next frame draws.
        LateUpdate();
    }

    private void OnDestroy()
    {
        Placed.Remove(this);
    }

    /// <summary>
    /// The container-space rect the panel occupies at scale <paramref name="s"/>.
    /// </summary>
    public Rect RectAt(float s)
    {
        if (!(container is RectTransform c)) return default;
        var rect = c.rect;
        // Corner-relative, as in LateUpdate, but from the container's rect origin without r.min.
        // Example: anchor (1,1), pos (10,20), container 800x600 gives a point of (790,580).
        var point = Vector2.Scale(anchor, rect.size)
            + new Vector2(anchor.x > 0.5f ? -pos.x : pos.x, anchor.y >= 0.5f ? -pos.y : pos.y);
        var size = this.size ?? ((RectTransform)transform).rect.size;
        var extent = size * s;
        return new Rect(point - Vector2.Scale(anchor, extent), extent);
    }

    /// <summary>
    /// True when this panel and <paramref name="other"/> live in the same
    /// screen area: the same container, or containers of the same size.
    /// </summary>
    private bool SharesArea(HudPlace other)
    {
        if (other.container == container) return true;
        return container is RectTransform a && other.container is RectTransform b
            && (a.rect.size - b.rect.size).sqrMagnitude < 1f;
    }

    /// <summary>
    /// The rect at the panel's own design scale.
    /// </summary>
    public Rect DesignRect => RectAt(scale);

    /// <summary>
    /// The largest growth up to <paramref name="g"/> at which this panel does not
    /// overlap <paramref name="other"/>, never below 1.
    /// </summary>
    private float GrowthBeside(HudPlace other, float g)
    {
        // The other panel is tested at the same growth, capped by its own wish but never below 1,
        // so two panels that both grow share the room.
        bool Clash(float x) => RectAt(scale * x).Overlaps(other.RectAt(
            other.scale * Mathf.Min(x, Mathf.Max(1f, other.wishGrowth))));

        if (other == this || other == null || g <= 1f || !SharesArea(other)) return g;

        // Already overlapping at baseline: leave the growth as it is.
        if (DesignRect.Overlaps(other.DesignRect)) return g;
        if (!Clash(g)) return g;

        // Never shrink BELOW baseline.
        float lo = 1f, hi = g;
        // 14 halvings narrow the answer to within (g-1)/16384 of the largest growth with no clash.
        for (int i = 0; i < 14; i++)
        {
            float mid = (lo + hi) * 0.5f;
            if (Clash(mid)) hi = mid; else lo = mid;
        }
        return lo;
    }

    public static Vector2 AnchorOf(string s)
    {
        switch (s)
        {
            case "top-left":     return new Vector2(0f, 1f);
            case "top":          return new Vector2(0.5f, 1f);
            case "top-right":    return new Vector2(1f, 1f);
            case "left":         return new Vector2(0f, 0.5f);
            case "center":       return new Vector2(0.5f, 0.5f);
            case "right":        return new Vector2(1f, 0.5f);
            case "bottom-left":  return new Vector2(0f, 0f);
            case "bottom":       return new Vector2(0.5f, 0f);
            case "bottom-right": return new Vector2(1f, 0f);
            // Unknown names fall back to top-left.
            default:             return new Vector2(0f, 1f);
        }
    }

    private static Transform FindContainer(Transform t)
    {
        for (var p = t.parent; p != null; p = p.parent)
        {
            if (p.name == "ScreenUIContainer") return p;
        }
        var canvas = t.GetComponentInParent<Canvas>();
        return canvas != null ? canvas.rootCanvas.transform : t.parent;
    }

    private static readonly List<HudPlace> Placed = new();

    private void LateUpdate()
    {
        float room(float at0, float lo, float hi, float v)
        {
            // A panel on the left or bottom edge grows only toward the far edge; one on the right
            // or top edge grows only back toward the near edge; a centred panel grows both ways,
            // so it gets twice the smaller side.
            if (v <= 0.01f) return hi - at0;
            if (v >= 0.99f) return at0 - lo;
            return 2f * Mathf.Min(at0 - lo, hi - at0);
        }

        var self = (RectTransform)transform;
        var rt = container as RectTransform;
        if (rt == null || self.parent == null) return;
        var r = rt.rect;
        var point = r.min + Vector2.Scale(anchor, r.size);
        var inset = new Vector2(
            anchor.x > 0.5f ? -pos.x : pos.x,
            anchor.y >= 0.5f ? -pos.y : pos.y);
        var world = (Vector3)(point + inset);

        // Build the parent chain's local-to-container matrix from the bottom
        // up and invert it once.
        var parentMatrix = Matrix4x4.identity;
        // Parents outside the container are left out, so localTarget is in container space even
        // when panels sit at different depths.
        for (var t = self.parent; t != null && t != container; t = t.parent)
        {
            parentMatrix = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * parentMatrix;
        }
        var localTarget = parentMatrix.inverse.MultiplyPoint3x4(world);

        // The pivot matches the anchor so scaling grows the panel away from its anchored corner.
        self.pivot = anchor;

        // Shrink-to-fit: clamp the scale to the room left between the anchor
        // point and the container's edges. Skipped on a zero-sized panel.
        var target = scale * (HandheldUi.Active ? 1.25f : 1f);
        var baked = size ?? self.rect.size;
        if (baked.x > 0f && baked.y > 0f)
        {
            var pt = point + inset;
            float slackX = room(pt.x, r.xMin, r.xMax, anchor.x);
            float slackY = room(pt.y, r.yMin, r.yMax, anchor.y);
            // Room of 1 unit or less is ignored, so a panel touching an edge does not collapse to
            // zero. Example: 300 units of room over a 200-wide panel caps the scale at 1.5.
            if (slackX > 1f) target = Mathf.Min(target, slackX / baked.x);
            if (slackY > 1f) target = Mathf.Min(target, slackY / baked.y);
        }

        // Keep the unfitted growth, and let every other placed panel claw it back.
        if (scale > 0f)
        {
            // Growth is relative to the design scale: a 1.25 handheld target on scale 1 gives g =
            // 1.25, which other panels can only cut back toward 1.
            float g = target / scale;
            wishGrowth = Mathf.Max(1f, g);
            if (g > 1f)
            {
                foreach (var o in Placed)
                    g = Mathf.Min(g, GrowthBeside(o, g));
                target = scale * g;
            }
        }

        // The component is looked up only once; a SmoothScaler added later is never picked up.
        if (scaler == null && !scalerLooked)
        {
            scalerLooked = true;
            scaler = GetComponent<SmoothScaler>();
        }

        if (scaler != null)
        {
            // The tolerance keeps the scaler from being restarted every frame by float noise.
            if (Mathf.Abs(scaler.ShownScale.x - target) > 1e-4f)
                scaler.SetShownScaleWhileUp(target);
        }
        else if (self.localScale.x != target)
        {
            self.localScale = new Vector3(target, target, 1f);
        }

        if (size.HasValue)
        {
            self.anchorMin = self.anchorMax = new Vector2(0.5f, 0.5f);
            self.sizeDelta = size.Value;
        }

        // z is kept, and a change is written only past the tolerance, so the rect is not dirtied
        // every frame.
        if ((self.localPosition - localTarget).sqrMagnitude > 1e-4f)
        {
            self.localPosition = new Vector3(localTarget.x, localTarget.y, self.localPosition.z);
        }
    }
}
