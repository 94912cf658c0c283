using UnityEngine;

/// <summary>
/// A backdrop's front layer, if it has one, drawn after the cast at <see cref="SortingOrder"/>
/// and slid sideways by the offset the stage passes to <see cref="Sync"/>.
///
/// The sprite comes from <see cref="BattleBackgroundLibrary.GetForeground"/>; a backdrop without
/// one leaves the layer hidden.
/// </summary>
public sealed class Hd2dForeground
{
    /// <summary>Sorting order of the front layer, above the cast and its shadows.</summary>
    public const int SortingOrder = 30000;

    /// <summary>How strongly the front layer slides relative to the backdrop.</summary>
    public const float Parallax = 1.5f;

    readonly GameObject go;
    readonly SpriteRenderer renderer;

    public Hd2dForeground(Transform world)
    {
        go = new GameObject("HD-2D Foreground");
        go.transform.SetParent(world, false);
        renderer = go.AddComponent<SpriteRenderer>();
        // Layer 0 is the default sorting layer; only the order puts this layer in front.
        renderer.sortingLayerID = 0;
        renderer.sortingOrder = SortingOrder;
        go.SetActive(false);
    }

    /// <summary>The sprite this layer draws.</summary>
    public SpriteRenderer Renderer => renderer;

    public bool Showing => go != null && go.activeSelf && renderer.sprite != null;

    public void Show(Sprite backdrop)
    {
        if (go == null) return;
        renderer.sprite = BattleBackgroundLibrary.GetForeground(backdrop);
        // A backdrop without a front layer leaves the object inactive, and Showing then reads
        // false.
        go.SetActive(renderer.sprite != null);
    }

    public void Hide()
    {
        if (go != null) go.SetActive(false);
    }

    /// <summary>
    /// Mirrors the backdrop's transform (moving under the backdrop's parent if needed) plus a sideways slide,
    /// given in world units and divided by the parent's world scale.
    /// </summary>
    public void Sync(Transform backdrop, float slideWorld)
    {
        if (!Showing || backdrop == null) return;
        var t = go.transform;
        // The layer's local values are copied from the backdrop, so they only line up when both
        // share a parent.
        if (t.parent != backdrop.parent) t.SetParent(backdrop.parent, false);
        float parentScaleX = t.parent != null ? t.parent.lossyScale.x : 1;
        // Example: a slide of 2 world units under a parent scaled 4 becomes 0.5 local units.
        t.localPosition = backdrop.localPosition + new Vector3(slideWorld / (Mathf.Abs(parentScaleX) < 0.00001f ? 1 : parentScaleX), 0, 0);
        t.localRotation = backdrop.localRotation;
        t.localScale = backdrop.localScale;
    }

    public void Destroy()
    {
        if (go != null) Object.Destroy(go);
    }
}
