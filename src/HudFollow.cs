using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps a capsule frame's corners a half-height pill: rescales the Image's
/// pixels-per-unit multiplier whenever the rect's height changes.
/// </summary>
[ExecuteAlways]
public sealed class HudCapsuleFit : MonoBehaviour
{
    private HudFrame frame;
    private Image image;
    private float lastHeight = -1f;

    public void Bind(HudFrame f)
    {
        frame = f;
        image = GetComponent<Image>();
        // Resetting forces a recompute even when the height has not changed since the last frame
        // it was bound.
        lastHeight = -1f;
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (frame == null || image == null) return;
        float h = ((RectTransform)transform).rect.height;
        // A zero-height rect (not yet laid out) is skipped and tried again on a later frame.
        if (Mathf.Approximately(h, lastHeight) || h <= 0f) return;
        lastHeight = h;
        // width cancels out of the pill; height is the only input.
        image.pixelsPerUnitMultiplier = frame.CornerPixels / Mathf.Max(1f, h * 0.5f);
    }
}

/// <summary>
/// Mirrors a host element onto a backdrop element behind it: same anchors,
/// pivot, size, position (plus offset), rotation and scale. Destroys itself
/// once the host is gone.
/// </summary>
public sealed class HudFollow : MonoBehaviour
{
    private RectTransform target;
    private Vector2 offset;

    public void Bind(RectTransform t, Vector2 o)
    {
        target = t;
        offset = o;
        LateUpdate();
    }

    private void LateUpdate()
    {
        // Backdrops are owned by their host; once the host is destroyed the backdrop goes too.
        if (target == null) { Destroy(gameObject); return; }
        var rt = (RectTransform)transform;
        rt.anchorMin = target.anchorMin;
        rt.anchorMax = target.anchorMax;
        rt.pivot = target.pivot;
        // Copying sizeDelta rather than the rect size matches only when both share a parent,
        // because anchors are copied as well.
        rt.sizeDelta = target.sizeDelta;
        rt.anchoredPosition = target.anchoredPosition + offset;
        rt.localRotation = target.localRotation;
        rt.localScale = target.localScale;
        // When both sides carry an Image, the backdrop shows only while the
        // host's Image is enabled and the host is active.
        var host = GetComponent<Image>();
        if (host != null && target.TryGetComponent<Image>(out var img))
            host.enabled = img.enabled && target.gameObject.activeInHierarchy;
    }
}
