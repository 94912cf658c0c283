using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shared code UI for the pause screen and the vehicle menu: window frames, plates, titles,
/// dividers, scrollbars and the colours they use.
/// </summary>
public static class NesWindow
{
    /// <summary>The grey a disabled scrollbar takes.</summary>
    public static readonly Color Grey = new(0.49f, 0.49f, 0.49f, 1f);

    /// <summary>
    /// A window's body color, shared by the frame sprite's middle and each window's title plate.
    /// </summary>
    public static readonly Color Fill = new Color32(0x16, 0x16, 0x1E, 0xFF);

    /// <summary>
    /// The shared lit color: every lit label and every hovered or pressed scrollbar uses this yellow.
    /// </summary>
    public static readonly Color CursorText = new(1f, 0.92f, 0.25f, 1f);

    /// <summary>The scrollbar's track color.</summary>
    public static readonly Color ScrollTrack = new Color32(0x2E, 0x2E, 0x3C, 0xFF);

    /// <summary>The scrollbar's thumb color at rest.</summary>
    public static readonly Color ScrollThumb = new Color32(0xCE, 0xCE, 0xD6, 0xFF);

    /// <summary>The faint line <see cref="AddDivider"/> draws along a panel's top.</summary>
    public static readonly Color DividerColor = new(1f, 1f, 1f, 0.12f);

    /// <summary>
    /// The window frame's corner, one character per texel: 'o' black, 'w' white, 'k' the fill,
    /// '.' transparent. <see cref="BuildSprite"/> mirrors it into all four corners and stretches
    /// its last row and column along the edges and through the middle.
    /// </summary>
    private const int Slice = 6;
    private static readonly string[] Corner =
    {
        "...ooo",
        ".ooooo",
        ".oowww",
        "oowkkk",
        "oowkkk",
        "oowkkk",
    };

    private static Sprite frameSprite;

    private const string FrameName = "NesFrame";

    /// <summary>
    /// The frame hangs outside its window by this much on every side.
    /// </summary>
    public const float Outset = 3f * Pixel;

    /// <summary>
    /// One console pixel in reference units.
    /// </summary>
    public const float Pixel = 4f;

    /// <summary>
    /// The frame's band, in reference units.
    /// </summary>
    public const float Border = 6f * Pixel;

    /// <summary>
    /// A nested pane's inner offset from its window.
    /// </summary>
    public const float Inset = 4f * Pixel;

    /// <summary>The default indent, in reference units.</summary>
    public const float IndentWidth = 16f;

    /// <summary>The gutter a styled vertical scrollbar takes from its viewport, in reference units.</summary>
    public const float ScrollStrip = 16f;

    /// <summary>
    /// Every window's frame. Built once, and the same instance every time — many <c>Image</c>s
    /// referencing one sprite batch into a single draw call.
    /// </summary>
    public static Sprite FrameSprite => frameSprite != null ? frameSprite : (frameSprite = BuildSprite("NesWindowFrame", Corner));

    private static Sprite plateSprite;
    private static readonly string[] PlateCorner = { ".www", "wwww", "wwww", "wwww" };

    private static Sprite BuildSprite(string name, string[] corner)
    {
        // An odd size leaves a single centre texel between the mirrored corners, which is what the
        // sliced middle stretches. For the six-texel frame corner the texture is 13 by 13.
        int n = corner.Length, size = n * 2 + 1;
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false) { name = name };
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        // DontSave keeps the generated texture and sprite out of scenes and assets. They are
        // rebuilt whenever a property finds its cached sprite missing.
        texture.hideFlags = HideFlags.DontSave;
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; ++y)
            for (int x = 0; x < size; ++x)
            {
                // Distance to the nearest edge on each axis, capped at the corner's last row or
                // column, so the corner is mirrored into all four quadrants and its last row and
                // column repeat along the edges and through the centre texel.
                int du = Mathf.Min(Mathf.Min(size - 1 - y, y), n - 1), dv = Mathf.Min(Mathf.Min(x, size - 1 - x), n - 1);
                char cell = corner[du][dv];
                pixels[y * size + x] = cell switch
                {
                    'o' => new Color32(0, 0, 0, 255),            // black
                    'k' => Fill,                                 // body
                    'w' => new Color32(255, 255, 255, 255),      // highlights
                    _ => new Color32(0, 0, 0, 0),                // anything else: transparent
                };
            }
        texture.SetPixels32(pixels);
        // The texture is made unreadable once uploaded, so its pixels can't be edited after this
        // point. A new sprite would have to be built instead.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        // The border of n texels on every side matches the corner, so only the centre texel
        // stretches when sliced. At 25 pixels per unit the six-texel band draws as 24 units, which
        // is the same as Border.
        Sprite result = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
            25f, 0, SpriteMeshType.FullRect,
            new Vector4(n, n, n, n));
        result.name = name;
        result.hideFlags = HideFlags.DontSave;
        return result;
    }

    /// <summary>
    /// A plate's background: a white rounded-off block that takes its tint from the <c>Image</c>'s
    /// color. Every plate shares this one sprite instance.
    /// </summary>
    public static Sprite PlateSprite => plateSprite != null ? plateSprite : (plateSprite = BuildSprite("NesWindowPlate", PlateCorner));

    /// <summary>
    /// A window: a panel drawn with the sliced frame sprite, its middle filled.
    /// </summary>
    public static Image Create(Transform parent, string name, bool raycastTarget = false)
    {
        var window = CodeUIBuilder.CreatePanel(parent, name, Color.white, false, raycastTarget);
        window.sprite = FrameSprite;
        window.type = Image.Type.Sliced;
        window.fillCenter = true;
        return window;
    }

    /// <summary>
    /// Frames <paramref name="panel"/> with a child window stretched over it and hanging
    /// <paramref name="outset"/> beyond it on every side, drawn first so the panel's content sits
    /// on top. A solid background the panel already carried loses its colour, keeping any clip
    /// mask and raycast on it. Calling it again returns the frame already there.
    /// </summary>
    public static Image Wrap(RectTransform panel, float outset = Outset)
    {
        if (panel == null)
            return null;
        var existing = panel.Find(FrameName);
        if (existing != null)
            return existing.GetComponent<Image>();
        var frame = Create(panel, FrameName);
        // Placed as the first child, the frame draws beneath the panel's content.
        frame.transform.SetAsFirstSibling();
        // A panel that already carried a solid background gets the frame on top of it, and the
        // background loses its colour — any clip mask and raycast stay on the component.
        if (panel.TryGetComponent<Image>(out var backing))
            backing.color = Color.clear;
        // The frame's band stays the same number of reference pixels whatever the canvas's scale.
        float unitsPerPixel = UnitsPerReferencePixel(panel);
        // The multiplier is the inverse of units per reference pixel, so the frame's band covers
        // the same number of reference pixels on a scaled world-space canvas as on a screen-space
        // one.
        frame.pixelsPerUnitMultiplier = 1f / unitsPerPixel;
        outset *= unitsPerPixel;
        var frameRect = frame.rectTransform;
        frameRect.anchorMin = Vector2.zero;
        frameRect.anchorMax = Vector2.one;
        frameRect.pivot = new Vector2(0.5f, 0.5f);
        frameRect.offsetMin = new Vector2(-outset, -outset);
        frameRect.offsetMax = new Vector2(outset, outset);
        // With ignoreLayout set, a layout group on the panel won't move or resize the frame.
        frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        return frame;
    }

    /// <summary>
    /// How many of this canvas's units one reference pixel spans: 1 on a screen-space canvas, and
    /// on a world-space canvas its camera's height over a 1080-tall reference, divided by the
    /// canvas's own scale.
    /// </summary>
    private static float UnitsPerReferencePixel(Transform panel)
    {
        var canvas = panel.GetComponentInParent<Canvas>(true);
        canvas = canvas != null ? canvas.rootCanvas : null;
        if (canvas == null || canvas.renderMode != RenderMode.WorldSpace)
            return 1f;
        var camera = canvas.worldCamera;
        float scale = canvas.transform.lossyScale.y;
        // A perspective camera, a missing camera or a non-positive scale all fall back to 1. That
        // fallback also avoids dividing by zero.
        if (camera == null || !camera.orthographic || scale <= 0f)
            return 1f;
        // A worked example: an orthographic size of 5.4 gives a view 10.8 units tall, and 10.8
        // over 1080 is 0.01 units per reference pixel. Dividing by the canvas scale converts that
        // into the canvas's own units.
        return camera.orthographicSize * 2f / 1080f / scale;
    }

    /// <summary>
    /// Frames a content panel from beside it: a window created as the panel's sibling, just before
    /// it, taking no layout slot and following the panel's rect through
    /// <c>NesFrameFollower</c>. A solid background the panel carried loses its colour. Calling it
    /// again returns the frame already there.
    /// </summary>
    public static Image WrapBeside(RectTransform panel)
    {
        if (panel == null || panel.parent == null)
            return null;
        // The name is built from the panel's name, so each panel under the same parent finds its
        // own frame again. Two panels sharing a name would share this lookup.
        string name = panel.name + " " + FrameName;
        var existing = panel.parent.Find(name);
        if (existing != null)
            return existing.GetComponent<Image>();
        var frame = Create(panel.parent, name, false);
        // Taking the panel's index pushes the panel one slot later, so the frame draws just behind
        // it.
        frame.transform.SetSiblingIndex(panel.GetSiblingIndex());
        frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        float unitsPerPixel = UnitsPerReferencePixel(panel);
        frame.pixelsPerUnitMultiplier = 1f / unitsPerPixel;
        if (panel.TryGetComponent<Image>(out var backing))
            backing.color = Color.clear;
        NesFrameFollower.Attach(frame.rectTransform, panel, Outset * unitsPerPixel);
        return frame;
    }

    /// <summary>
    /// A window drawn behind a set of siblings: sized to the union of their bounds plus
    /// <paramref name="pad"/> on each side, and placed just before the first of them.
    /// </summary>
    public static Image Behind(IReadOnlyList<RectTransform> items, float pad, string name = "Window") =>
        Behind(items, new Vector2(pad, pad), name);

    public static Image Behind(IReadOnlyList<RectTransform> items, Vector2 pad, string name = "Window")
    {
        // The parent is taken from the first item alone. Items under any other parent are skipped
        // in the loop below.
        if (items == null || items.Count == 0 || items[0] == null)
            return null;
        var parent = items[0].parent as RectTransform;
        if (parent == null)
            return null;
        // Their union in the parent's own space; items under another parent are skipped.
        Bounds ink = default;
        bool any = false;
        int index = int.MaxValue;
        foreach (var item in items)
        {
            if (item == null || item.parent != parent)
                continue;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parent, item);
            if (any)
                ink.Encapsulate(bounds);
            else
                ink = bounds;
            any = true;
            index = Mathf.Min(index, item.GetSiblingIndex());
        }
        if (!any)
            return null;
        var backing = Create(parent, name);
        // The lowest sibling index among the items puts the backing behind all of them.
        backing.transform.SetSiblingIndex(index);
        var rect = backing.rectTransform;
        // Anchoring both corners at the parent's pivot means the anchored position is measured
        // from the pivot. That is the same origin the relative bounds use, so ink.center can be
        // used directly.
        rect.anchorMin = rect.anchorMax = parent.pivot;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = ink.center;
        rect.sizeDelta = new Vector2(ink.size.x + 2f * pad.x, ink.size.y + 2f * pad.y);
        return backing;
    }

    /// <summary>
    /// Indents a label's rendered text from its rect's edges without moving the rect, by widening
    /// the text's margins.
    /// </summary>
    public static void Indent(Transform label, float left = IndentWidth, float right = 0f)
    {
        var linework = label != null ? label.GetComponent<TMP_Text>() : null;
        if (linework == null)
            return;
        var margin = linework.margin;
        linework.margin = new Vector4(margin.x + left, margin.y, margin.z + right, margin.w);
    }

    /// <summary>
    /// Restyles an existing background as a window frame, growing it by
    /// <paramref name="outset"/> about its anchors. Does nothing if it already wears the frame.
    /// </summary>
    public static void Restyle(Image background, float outset = Outset) =>
        Restyle(background, new Vector2(outset, outset));

    public static void Restyle(Image background, Vector2 outset)
    {
        // Checking for the frame sprite keeps a second call from growing the rect by the outset
        // again.
        if (background == null || background.sprite == FrameSprite)
            return;
        background.sprite = FrameSprite;
        background.type = Image.Type.Sliced;
        background.fillCenter = true;
        background.color = Color.white;
        float unitsPerPixel = UnitsPerReferencePixel(background.transform);
        background.pixelsPerUnitMultiplier = 1f / unitsPerPixel;
        outset *= unitsPerPixel;
        var rect = background.rectTransform;
        // The offsets grow from whatever they already were, so the outset adds onto the rect's
        // existing size.
        rect.offsetMin -= outset;
        rect.offsetMax += outset;
    }

    /// <summary>
    /// Styles a vertical scrollbar as a flat strip inset from its parent's right edge: a plain
    /// track and a thumb filling it, tinted through the scrollbar's colour block, with no gamepad
    /// navigation. A scrollbar already styled, or one without a handle, is left alone. When the
    /// parent is the <c>ScrollRect</c> that owns it, the viewport is narrowed so content clears the
    /// strip.
    /// </summary>
    public static void StyleScrollbar(Scrollbar bar)
    {
        // The ScrollGutter component marks a scrollbar as already styled, so a second call leaves
        // it alone.
        if (bar == null || bar.handleRect == null || bar.TryGetComponent<ScrollGutter>(out _))
            return;
        // Only vertical scrollbars are styled. Horizontal ones return before anything is changed.
        if (bar.direction != Scrollbar.Direction.TopToBottom
                && bar.direction != Scrollbar.Direction.BottomToTop)
            return;
        var rect = (RectTransform)bar.transform;
        float s = UnitsPerReferencePixel(rect);
        float strip = Pixel * s;
        rect.anchorMin = new Vector2(1f, 0f);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(1f, 0.5f);
        rect.anchoredPosition = new Vector2(-strip, 0f);
        // Anchored to the right edge with a pivot on the right, the strip is two console pixels
        // wide and sits one pixel in from the edge. It is also shortened by one pixel at the top
        // and one at the bottom. At a scale of 1 that makes it 8 units wide, 4 units in, and 4
        // units short at each end.
        rect.sizeDelta = new Vector2(2f * strip, -2f * strip);
        // The strip is narrow; its hit area reaches a strip's width further on each side.
        var padding = new Vector4(-strip, 0f, -strip, 0f);
        if (bar.TryGetComponent<Image>(out var track))
        {
            track.sprite = null;
            track.color = ScrollTrack;
            track.raycastPadding = padding;
        }
        var handle = bar.handleRect;
        // The handle's sliding area fills the whole strip.
        if (handle.parent is RectTransform parent && parent != rect)
        {
            parent.anchorMin = Vector2.zero;
            parent.anchorMax = Vector2.one;
            parent.offsetMin = parent.offsetMax = Vector2.zero;
        }
        handle.sizeDelta = Vector2.zero;
        handle.anchoredPosition = Vector2.zero;
        if (handle.TryGetComponent<Image>(out var thumb))
        {
            thumb.sprite = null;
            thumb.color = Color.white;
            thumb.raycastPadding = padding;
            bar.targetGraphic = thumb;
        }
        bar.transition = Selectable.Transition.ColorTint;
        var colors = bar.colors;
        colors.normalColor = ScrollThumb;
        colors.selectedColor = ScrollThumb;
        colors.highlightedColor = CursorText;
        colors.pressedColor = CursorText;
        colors.disabledColor = Grey;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.06f;
        bar.colors = colors;
        // The gamepad never focuses the scrollbar.
        var navigation = bar.navigation;
        navigation.mode = Navigation.Mode.None;
        bar.navigation = navigation;
        var gutter = bar.gameObject.AddComponent<ScrollGutter>();
        if (rect.parent == null || !rect.parent.TryGetComponent<ScrollRect>(out var owner)
                || owner.verticalScrollbar != bar)
            return;
        // An owner that already expands its viewport around the scrollbar just gets the spacing.
        if (owner.verticalScrollbarVisibility == ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport)
        {
            // Spacing here is the ScrollStrip gutter less the strip's own width. At a scale of 1
            // that is 16 minus 8, leaving 8 units between the content and the bar.
            owner.verticalScrollbarSpacing = ScrollStrip * s - 2f * strip;
            if (owner.viewport != null && owner.viewport != owner.transform)
                owner.viewport.pivot = new Vector2(0f, owner.viewport.pivot.y);
            return;
        }
        // AutoHide hides the bar but leaves the viewport alone. From here the gutter narrows and
        // widens the viewport itself as the bar is enabled and disabled.
        owner.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        gutter.Viewport = owner.viewport != null && owner.viewport != owner.transform
            ? owner.viewport : null;
        gutter.Width = ScrollStrip * s;
        // OnEnable has already run when the component was added, while Viewport was still unset,
        // so the narrowing is applied here instead.
        if (bar.isActiveAndEnabled)
            gutter.Narrow(true);
    }

    /// <summary>
    /// Lights a label in the shared yellow for a cursor or a lit flag, restoring whatever its
    /// plain color was when it goes dark — unless something else recolored it meanwhile.
    /// </summary>
    public static void Light(TMP_Text label, bool lit)
    {
        if (label == null)
            return;
        if (lit)
        {
            // Only the first lighting records the colour, so lighting twice never saves the yellow
            // as the resting colour.
            if (!LitLabels.ContainsKey(label))
            {
                // Records are pruned only when a new label is added past the limit, so destroyed
                // labels cost nothing until the dictionary grows.
                if (LitLabels.Count > PruneLimit)
                    PruneDestroyed();
                LitLabels[label] = label.color;
            }
            label.color = CursorText;
        }
        else if (LitLabels.TryGetValue(label, out var resting))
        {
            LitLabels.Remove(label);
            // A label that was recoloured while lit keeps its new colour and is not reset.
            if (label.color == CursorText)
                label.color = resting;
        }
    }

    /// <summary>The color a label returns to when its light goes out — the plain color, not the
    /// cursor yellow.</summary>
    public static Color RestingColor(TMP_Text label) =>
        LitLabels.TryGetValue(label, out var resting) ? resting : label.color;

    /// <summary>Recolors a label — or, when it's lit, only its resting color, so the light
    /// restores the new color when it goes out.</summary>
    public static void SetRestingColor(TMP_Text label, Color color)
    {
        // A lit label keeps its yellow, and the new colour is stored to be restored when the light
        // goes out.
        if (LitLabels.ContainsKey(label))
            LitLabels[label] = color;
        else
            label.color = color;
    }

    /// <summary>Drops records keyed to labels destroyed without going dark.</summary>
    private static void PruneDestroyed()
    {
        var stale = new List<TMP_Text>();
        // Destroyed labels compare equal to null through Unity's overloaded equality operator,
        // even though the key object itself still exists.
        foreach (var label in LitLabels.Keys)
            if (label == null)
                stale.Add(label);
        foreach (var label in stale)
            LitLabels.Remove(label);
    }

    /// <summary>
    /// A faint line along the top of <paramref name="panel"/>, inset by <paramref name="inset"/>
    /// at both ends and drawn behind the panel's other children. Calling it again returns the
    /// divider already there.
    /// </summary>
    public static Image AddDivider(RectTransform panel, float inset = Inset)
    {
        if (panel == null)
            return null;
        var existing = panel.Find("Divider");
        if (existing != null && existing.TryGetComponent<Image>(out var found))
            return found;
        var divider = CodeUIBuilder.CreatePanel(panel, "Divider", DividerColor, false, false);
        divider.raycastTarget = false;
        divider.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        divider.transform.SetAsFirstSibling();
        var rect = divider.rectTransform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 1f);
        // The divider is one console pixel tall and hangs down from the panel's top edge.
        rect.offsetMin = new Vector2(inset, -Pixel);
        rect.offsetMax = new Vector2(-inset, 0f);
        return divider;
    }

    /// <summary>
    /// A plate: a panel drawn with the sliced <see cref="PlateSprite"/> in <paramref name="color"/>.
    /// </summary>
    public static Image CreatePlate(Transform parent, string name, Color color)
    {
        var plate = CodeUIBuilder.CreatePanel(parent, name, color, false, false);
        plate.sprite = PlateSprite;
        plate.type = Image.Type.Sliced;
        return plate;
    }

    /// <summary>
    /// A title tab on a window's top edge: a fill-coloured plate anchored at the top-left,
    /// <paramref name="left"/> in, that sizes itself to its centred, unwrapped text.
    /// </summary>
    public static TextMeshProUGUI AddTitle(Image window, string title, Color color, float fontSize, float left = 28f)
    {
        var plate = CodeUIBuilder.CreatePanel(window.transform, "Title", Fill, false, false);
        var rect = plate.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(left, -10f);
        var layout = plate.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(10, 10, 0, 0);
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        plate.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        // The height is fixed at the font size plus 4. The fitter only sizes the width, and the
        // -10 offset centres the tab across the window's top edge.
        rect.sizeDelta = new Vector2(0f, fontSize + 4f);
        var text = CodeUIBuilder.CreateText(plate.transform, "Text", title, fontSize, color, TextAlignmentOptions.Center);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.characterSpacing = 4f;
        return text;
    }

    private static readonly Dictionary<TMP_Text, Color> LitLabels = new();

    /// <summary>How many lit records may pile up before destroyed labels are pruned.</summary>
    private const int PruneLimit = 64;

    /// <summary>
    /// Narrows a scroll view's viewport by <see cref="Width"/> on its right while the scrollbar
    /// is enabled, and gives the width back when it is disabled.
    /// </summary>
    private sealed class ScrollGutter : MonoBehaviour
    {
        public RectTransform Viewport;
        public float Width;

        /// <summary>
        /// Serialising the applied width lets it survive domain reloads, so the viewport is given
        /// back exactly the amount that was taken.
        /// </summary>
        [SerializeField]
        private float applied;

        private void OnEnable()
        {
            Narrow(true);
        }

        private void OnDisable()
        {
            Narrow(false);
        }

        public void Narrow(bool narrow)
        {
            float target = narrow ? Width : 0f;
            // Approximately skips repeated calls, so enabling or disabling twice never shifts the
            // viewport twice.
            if (Viewport == null || Mathf.Approximately(target, applied))
                return;
            var offsetMax = Viewport.offsetMax;
            // Adding back what was applied and taking away the target makes the change relative to
            // the current offset. For example, going from 16 to 0 moves the right edge 16 units
            // outward.
            Viewport.offsetMax = new Vector2(offsetMax.x + applied - target, offsetMax.y);
            applied = target;
        }
    }
}

/// <summary>
/// Keeps a window frame's bottom edge fitted to the lowest visible row of a panel's row container,
/// plus a padding; with no visible rows the frame rests at the panel's bottom.
/// </summary>
public class NesWindowFit : MonoBehaviour
{
    private RectTransform frame;
    private RectTransform panel;
    private RectTransform rows;
    private float outset;
    private float padding;

    /// <summary>
    /// Joins <paramref name="frame"/> to <paramref name="panel"/>'s <paramref name="rows"/>,
    /// keeping the frame's current bottom offset as its outset.
    /// </summary>
    public static NesWindowFit Attach(RectTransform frame, RectTransform panel, RectTransform rows, float padding)
    {
        if (frame == null || panel == null || rows == null)
            return null;
        var fit = frame.gameObject.AddComponent<NesWindowFit>();
        fit.frame = frame;
        fit.panel = panel;
        fit.rows = rows;
        // The frame's current bottom offset is read as the outset, so the frame has to be
        // positioned before it is attached.
        fit.outset = -frame.offsetMin.y;
        fit.padding = padding;
        return fit;
    }

    private void LateUpdate()
    {
        if (panel == null || rows == null)
            return;
        // MaxValue stands for "no visible row".
        float inkEnd = float.MaxValue;
        foreach (Transform row in rows)
        {
            if (!row.gameObject.activeInHierarchy)
                continue;
            if (row is not RectTransform rowRect || !Shows(rowRect))
                continue;
            rowRect.GetWorldCorners(Corners);
            // Lowest = smallest y, in the panel's own space.
            inkEnd = Mathf.Min(inkEnd, panel.InverseTransformPoint(Corners[0]).y);
        }
        // No visible rows: the frame rests at the panel's bottom. Otherwise it ends the padding
        // below the lowest row, clamped to the panel.
        float top = panel.rect.yMin;
        if (inkEnd < float.MaxValue)
            top = Mathf.Clamp(inkEnd - padding, panel.rect.yMin, panel.rect.yMax);
        var offsets = frame.offsetMin;
        // The offset is measured from the panel's bottom. With no visible rows this leaves the
        // frame at minus outset, which is where it started.
        offsets.y = top - panel.rect.yMin - outset;
        // The offset is written only when it changes, so layout isn't made dirty every frame.
        if (!Mathf.Approximately(offsets.y, frame.offsetMin.y))
            frame.offsetMin = offsets;
    }

    /// <summary>Whether a row shows anything — an enabled graphic with a non-clear color and,
    /// where it is a label, some text.</summary>
    private bool Shows(Transform row)
    {
        row.GetComponentsInChildren(false, graphics);
        foreach (var graphic in graphics)
        {
            // A graphic that is fully transparent, or nearly so, counts as hidden.
            if (!graphic.enabled || graphic.color.a <= 0.01f)
                continue;
            // A label counts only when it has text, while any other visible graphic counts as soon
            // as it is found.
            if (graphic is not TMP_Text linework || !string.IsNullOrEmpty(linework.text))
                return true;
        }
        return false;
    }

    private readonly List<Graphic> graphics = new();
    /// <summary>
    /// These corners are shared across all instances and refilled on each call. That works because
    /// LateUpdate runs on the main thread.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
}
