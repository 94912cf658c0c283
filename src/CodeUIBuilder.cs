using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds uGUI pieces in code: canvases, rects, panels, texts, bars and buttons,
/// for the screens that have no prefab of their own. Every screen lays itself out
/// on the same 1920x1080 design canvas.
/// </summary>
public static class CodeUIBuilder
{
    /// <summary>The design size every code-built canvas scales from.</summary>
    public static Vector2 ReferenceResolution => new Vector2(1920f, 1080f);

    /// <summary>The game's shared TMP font; null until TMP has its settings.</summary>
    public static TMP_FontAsset DefaultFont => TMP_Settings.defaultFontAsset;

    // Unity's built-in UI layer.
    private const int UiLayer = 5;

    /// <summary>
    /// An overlay canvas that scales from the reference resolution by the smaller of the
    /// width and height ratios, with a raycaster so its buttons take the pointer.
    /// A null parent leaves it at the scene root.
    /// </summary>
    public static Canvas CreateCanvas(Transform parent, string name, int sortingOrder)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.layer = UiLayer;
        if (parent != null) go.transform.SetParent(parent, false);

        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A nested canvas keeps its own order instead of inheriting the parent's.
        canvas.overrideSorting = true;
        canvas.sortingOrder = sortingOrder;

        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = ReferenceResolution;
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Shrink;

        go.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    /// <summary>An empty rect under the parent, at unit scale.</summary>
    public static RectTransform CreateRect(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.layer = UiLayer;
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.localScale = Vector3.one;
        return rect;
    }

    /// <summary>
    /// A flat coloured panel. With <paramref name="showBorder"/> it runs out to its parent's
    /// borders (a backdrop, a cover, a bar's fill); otherwise the caller places it.
    /// <paramref name="raycast"/> decides whether it catches the pointer.
    /// </summary>
    public static Image CreatePanel(Transform parent, string name, Color color,
        bool showBorder = false, bool raycast = false)
    {
        var rect = CreateRect(parent, name);
        rect.gameObject.AddComponent<CanvasRenderer>();
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = raycast;
        if (showBorder) Stretch(rect);
        return image;
    }

    /// <summary>A panel covering its parent until placed; <paramref name="raycast"/> decides
    /// whether it catches the pointer.</summary>
    public static Image CreatePanel(Transform parent, string name, Color color, bool raycast)
    {
        return CreatePanel(parent, name, color, true, raycast);
    }

    /// <summary>A text in the default font; it takes no raycasts.</summary>
    public static TextMeshProUGUI CreateText(Transform parent, string name, string text, float fontSize,
        Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Center)
    {
        var rect = CreateRect(parent, name);
        rect.gameObject.AddComponent<CanvasRenderer>();
        var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        if (DefaultFont != null) label.font = DefaultFont;
        label.text = text ?? string.Empty;
        label.fontSize = fontSize;
        label.color = color;
        label.alignment = alignment;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// A button: a tinted panel with a centred label. It turns to the highlight colour
    /// while hovered and runs <paramref name="onClick"/> on a click or on Confirm.
    /// </summary>
    public static CodeUIButton CreateButton(Transform parent, string name, string label, Vector2 size,
        float fontSize, Color normal, Color highlight, Color textColor, Action onClick)
    {
        var image = CreatePanel(parent, name, normal, false, true);
        image.rectTransform.sizeDelta = size;

        var text = CreateText(image.rectTransform, "Label", label, fontSize, textColor, TextAlignmentOptions.Center);
        Stretch(text.rectTransform);

        // The target is added before the selectable, which gathers its hover targets as it wakes.
        var button = image.gameObject.AddComponent<CodeUIButton>();
        button.Configure(image, text, normal, highlight);

        var hover = image.gameObject.AddComponent<HoverButton>();
        hover.transition = Selectable.Transition.None;
        hover.targetGraphic = image;
        if (onClick != null) hover.onClick.AddListener(() => onClick());
        return button;
    }

    /// <summary>
    /// A bar: a trough in <paramref name="back"/> with a fill child in
    /// <paramref name="fillColor"/>, handed back through <paramref name="fill"/>; it starts full.
    /// </summary>
    public static RectTransform CreateBar(Transform parent, string name, Vector2 size, Color back, Color fillColor,
        out Image fill)
    {
        var trough = CreatePanel(parent, name, back, false, false);
        trough.rectTransform.sizeDelta = size;

        fill = CreatePanel(trough.rectTransform, "Fill", fillColor, true, false);
        return trough.rectTransform;
    }

    /// <summary>Fills a bar from <see cref="CreateBar"/> to a fraction of its width.</summary>
    public static void SetBarFill(Image fill, float fraction)
    {
        if (fill == null) return;
        float f = Mathf.Clamp01(fraction);
        RectTransform rect = fill.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = new Vector2(f, 1f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        fill.fillAmount = f;
        // An empty bar shows no sliver.
        fill.enabled = f > 0f;
    }

    /// <summary>Anchors, pivot, position and size in one call.</summary>
    public static void Place(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
    {
        if (rect == null) return;
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }

    /// <summary>Fills the parent edge to edge.</summary>
    public static void Stretch(RectTransform rect)
    {
        if (rect == null) return;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// The size of the root canvas the component is drawn on, in canvas units; the
    /// reference resolution when it is on none yet.
    /// </summary>
    public static Vector2 CanvasSize(Component component)
    {
        Canvas canvas = component != null ? component.GetComponentInParent<Canvas>() : null;
        if (canvas != null) canvas = canvas.rootCanvas;
        if (canvas != null)
        {
            Vector2 size = ((RectTransform)canvas.transform).rect.size;
            if (size.x > 0f && size.y > 0f) return size;
        }
        return ReferenceResolution;
    }

    /// <summary>Makes sure the scene has an event system, so code-built buttons take input.</summary>
    public static void EnsureEventSystem()
    {
        if (EventSystem.current != null || UnityEngine.Object.FindObjectOfType<EventSystem>() != null) return;
        var go = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        UnityEngine.Object.DontDestroyOnLoad(go);
    }

    /// <summary>
    /// Titles a window and returns the masked viewport between the title and the row of its BACK
    /// button, for the content the window scrolls.
    /// </summary>
    public static RectTransform CreateTitledViewport(RectTransform window, string title, float width,
        float padding, float titleHeight, float backHeight)
    {
        TextMeshProUGUI text = CreateText(window, "Title", title, 44f, Color.white);
        Place(text.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -padding * 0.5f), new Vector2(width, titleHeight));

        RectTransform viewport = CreateRect(window, "ViewPort");
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = new Vector2(padding, padding * 2f + backHeight);
        viewport.offsetMax = new Vector2(-padding, -(titleHeight + padding * 0.5f));
        viewport.gameObject.AddComponent<RectMask2D>();
        return viewport;
    }

    /// <summary>
    /// Lets the window scroll its content up and down in the viewport, clamped and without
    /// inertia, from the given position (0 at the bottom, 1 at the top); then adds the window's
    /// BACK button and puts the cursor on it, the only thing to hover.
    /// </summary>
    public static ScrollRect AddScrollAndBack(RectTransform window, RectTransform viewport, RectTransform content,
        float position, float padding, Vector2 backSize, Color buttonColor, Color highlightColor, Action onBack)
    {
        ScrollRect scroll = window.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        scroll.verticalNormalizedPosition = position;

        CodeUIButton back = CreateButton(window, "BackButton", "BACK", backSize, 36f,
            buttonColor, highlightColor, Color.white, onBack);
        Place((RectTransform)back.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0f, padding), backSize);

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        navigator.SetHoverTargets(new MonoBehaviour[] { back });
        navigator.ForceHover(back);
        return scroll;
    }

    /// <summary>
    /// One frame of a scrolling window: held up scrolls toward the top, held down toward the
    /// bottom, by the given share of the whole a second. Unscaled: what opened the window may be
    /// frozen under it.
    /// </summary>
    public static void ScrollByHeldKeys(ScrollRect scroll, float speed)
    {
        if (scroll == null) return;
        KeyBindingManager keys = KeyBindingManager.Instance;
        if (keys == null) return;
        float direction = (keys.IsHeld(KeyBindingManager.GameAction.NavigateUp) ? 1f : 0f)
                          - (keys.IsHeld(KeyBindingManager.GameAction.NavigateDown) ? 1f : 0f);
        if (direction == 0f) return;
        scroll.verticalNormalizedPosition = Mathf.Clamp01(
            scroll.verticalNormalizedPosition + direction * speed * Time.unscaledDeltaTime);
    }

    /// <summary>
    /// Makes a backdrop catch the pointer and keep it: hovers stop at it, so what lies
    /// beneath the screen is not hovered through it.
    /// </summary>
    public static void AddHoverBlocker(Image image)
    {
        if (image == null) return;
        AddHoverBlocker(image.gameObject);
    }

    public static void AddHoverBlocker(GameObject target)
    {
        if (target == null) return;
        var image = target.GetComponent<Image>();
        if (image != null) image.raycastTarget = true;
        if (target.GetComponent<HoverBlocker>() == null) target.AddComponent<HoverBlocker>();
    }

    /// <summary>Takes the pointer-enter itself, so it goes no further down.</summary>
    public sealed class HoverBlocker : MonoBehaviour, IPointerEnterHandler
    {
        public void OnPointerEnter(PointerEventData eventData)
        {
            eventData?.Use();
        }
    }
}
