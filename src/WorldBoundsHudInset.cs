using UnityEngine;
using System;

// Keeps screen-space HUD rects inside the screen area covered by a world
// backdrop: the backdrop's bounds are projected to screen pixels, turned into
// canvas units and added to each target's base offsets according to its anchors.
public class WorldBoundsHudInset : MonoBehaviour
{
    [SerializeField] private Renderer backdrop;
    [SerializeField] private Camera worldCamera;
    [SerializeField] private RectTransform[] targets;

    private Canvas canvas;
    private Vector2[] baseOffsetMin;
    private Vector2[] baseOffsetMax;
    // Not all-zeros, so the first LateUpdate always applies, even a zero inset.
    private Vector4 appliedInsets = new Vector4(-1, -1, -1, -1);

    void Start()
    {
        canvas = GetComponentInParent<Canvas>()?.rootCanvas;
        baseOffsetMin = new Vector2[targets.Length];
        baseOffsetMax = new Vector2[targets.Length];
        for (int i = 0; i < targets.Length; i++)
        {
            // Null entries keep their slot, so offsets stay aligned with target indexes.
            if (targets[i] == null) continue;
            baseOffsetMin[i] = targets[i].offsetMin;
            baseOffsetMax[i] = targets[i].offsetMax;
        }
    }

    // Adds a target to whichever inset already manages its sibling.
    public static bool AddTargetBeside(RectTransform target, RectTransform sibling)
    {
        if (target == null || sibling == null) return false;
        // Inactive insets count too.
        foreach (var inset in FindObjectsByType<WorldBoundsHudInset>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (inset.targets == null || Array.IndexOf(inset.targets, sibling) < 0) continue;
            inset.AddTarget(target);
            return true;
        }
        return false;
    }

    private void AddTarget(RectTransform target)
    {
        // Adding a target already in the list does nothing and still counts as success.
        if (Array.IndexOf(targets, target) >= 0) return;
        Array.Resize(ref targets, targets.Length + 1);
        targets[targets.Length - 1] = target;
        if (baseOffsetMin == null) return;  // Start not yet run; it sizes from targets.
        Array.Resize(ref baseOffsetMin, targets.Length);
        Array.Resize(ref baseOffsetMax, targets.Length);
        baseOffsetMin[targets.Length - 1] = target.offsetMin;
        baseOffsetMax[targets.Length - 1] = target.offsetMax;
        // Force a reapply on the next LateUpdate.
        appliedInsets = new Vector4(-1, -1, -1, -1);
    }

    void LateUpdate()
    {
        // Nothing to apply before Start has recorded the base offsets.
        if (baseOffsetMin == null) return;
        var insets = ComputeInsets();
        // Skip changes too small to see.
        if ((insets - appliedInsets).sqrMagnitude < 0.01f) return;
        appliedInsets = insets;
        Apply(insets);
    }

    // The backdrop's bounds in screen pixels, divided by the canvas scale.
    private Vector4 ComputeInsets()
    {
        var cam = worldCamera != null ? worldCamera : Camera.main;
        if (backdrop == null || cam == null || canvas == null || canvas.scaleFactor <= 0f)
            return Vector4.zero;
        // A hidden backdrop gives no inset.
        if (!backdrop.enabled || !backdrop.gameObject.activeInHierarchy)
            return Vector4.zero;

        var b = backdrop.bounds;
        var lo = Hd2dBattleLook.UnzoomedScreenPoint(cam, b.min);
        var hi = Hd2dBattleLook.UnzoomedScreenPoint(cam, b.max);
        float s = canvas.scaleFactor;
        return new Vector4(
            Mathf.Max(0f, lo.x) / s,
            Mathf.Max(0f, lo.y) / s,
            Mathf.Max(0f, Screen.width - hi.x) / s,
            Mathf.Max(0f, Screen.height - hi.y) / s);
    }

    private void Apply(Vector4 insets)
    {
        float left = insets.x, bottom = insets.y, right = insets.z, top = insets.w;
        for (int i = 0; i < targets.Length; i++)
        {
            var rt = targets[i];
            if (rt == null) continue;
            var a = rt.anchorMin;
            var c = rt.anchorMax;
            // Each offset moves by its anchor's share of each inset: an anchor at 0 takes the full
            // left/bottom inset, one at 1 the full right/top, one at 0.5 half of each.
            rt.offsetMin = baseOffsetMin[i] + new Vector2(left * (1f - a.x) - right * a.x, bottom * (1f - a.y) - top * a.y);
            rt.offsetMax = baseOffsetMax[i] + new Vector2(left * (1f - c.x) - right * c.x, bottom * (1f - c.y) - top * c.y);
        }
    }
}
