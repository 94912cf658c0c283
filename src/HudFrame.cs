using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One config-addressable frame: a 9-slice (or Tiled) Image drawn with its
/// sprite in white, optionally a capsule fitted to its height, and optionally
/// a drop shadow behind it.
/// Usage: frame.Apply(image) styles the image; the caller sizes it.
/// </summary>
public sealed class HudFrame
{
    public string Name;
    public Sprite Sprite;
    public float CornerPixels;       // >0: fixed border padding
    public bool Capsule;             // pill: fitted by HudCapsuleFit
    public bool None;                // no plate
    public bool Tiled;               // drawn Tiled instead of Sliced

    /// <summary>
    /// The frame's shadow offset: non-zero adds a copy of the plate's sprite
    /// behind the plate.
    /// </summary>
    public Vector2 Shadow;
    public Color ShadowColor = new Color(0, 0, 0, 0.45f);
    public float UnitsPerPixel = 1;  // source resolution pixels per sprite unit

    public void Apply(Image image) => Apply(image, 1f);

    /// <param name="unit">Layout-METRIC correction (local units per target
    /// resolution px) for parent chains that render at another scale.</param>
    public void Apply(Image image, float unit)
    {
        if (image == null) return;
        if (None || Sprite == null)
        {
            image.enabled = false;
            RemoveShadow(image.transform);
            return;
        }
        image.enabled = true;
        image.sprite = Sprite;
        image.type = Tiled ? Image.Type.Tiled : Image.Type.Sliced;
        image.color = Color.white;
        // Dividing by UnitsPerPixel*unit keeps border thickness in target pixels whatever the
        // canvas scale; the 0.0001 floor avoids division by zero.
        image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.0001f, UnitsPerPixel * unit);
        if (Capsule)
            GetOrAdd<HudCapsuleFit>(image.gameObject).Bind(this);
        // Re-applying with a zero shadow removes a shadow left by an earlier apply.
        if (Shadow != default) AddShadow(image);
        else RemoveShadow(image.transform);
    }

    /// <summary>
    /// The SpriteRenderer variant: the frame's sprite as a Sliced
    /// SpriteRenderer of the given size.
    /// </summary>
    public void Apply(SpriteRenderer renderer, Vector2 size)
    {
        if (renderer == null) return;
        // This variant adds no shadow or capsule fit and leaves the multiplier untouched.
        if (None || Sprite == null) { renderer.enabled = false; return; }   // None frame = no housing
        renderer.enabled = true;
        renderer.sprite = Sprite;
        renderer.drawMode = SpriteDrawMode.Sliced;
        renderer.color = Color.white;
        renderer.size = size;
    }

    const string ShadowSuffix = "_HudShadow";

    /// The shadow child: a sliced Image with the plate's sprite, a sibling
    /// placed before the plate so it paints behind it, following the plate
    /// through HudFollow.
    void AddShadow(Image image)
    {
        var parent = image.transform.parent;
        // A parentless plate has no sibling slot, so it gets no shadow.
        if (parent == null) return;
        var name = image.name + ShadowSuffix;
        // Found by name so repeated Apply calls reuse one shadow rather than stacking copies.
        var existing = parent.Find(name);
        Image s;
        if (existing != null) s = existing.GetComponent<Image>();
        else
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            s = go.GetComponent<Image>();
            s.raycastTarget = false;
            go.AddComponent<LayoutElement>().ignoreLayout = true;
        }
        // Taking the plate's index pushes the plate one place later, so the shadow ends up
        // directly behind it.
        if (s.transform.GetSiblingIndex() > image.transform.GetSiblingIndex())
            s.transform.SetSiblingIndex(image.transform.GetSiblingIndex());
        s.sprite = Sprite;
        s.type = Image.Type.Sliced;
        s.pixelsPerUnitMultiplier = image.pixelsPerUnitMultiplier;
        s.color = ShadowColor;
        GetOrAdd<HudFollow>(s.gameObject).Bind((RectTransform)image.transform, Shadow);
    }

    static void RemoveShadow(Transform t)
    {
        var shadow = t.parent != null ? t.parent.Find(t.name + ShadowSuffix) : null;
        // Destroy is deferred to the end of the frame, so the old shadow still draws once.
        if (shadow != null) Object.Destroy(shadow.gameObject);
    }

    static T GetOrAdd<T>(GameObject go) where T : Component
    {
        var c = go.GetComponent<T>();
        return c != null ? c : go.AddComponent<T>();
    }

}
