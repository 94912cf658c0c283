/*
 * Builds a small clickable button beside the battle's fast-forward button and keeps its look up to
 * date. Create makes the object, its background, glyph icon and prompt icon, then hands them to
 * the subclass instance it adds. After that, Refresh drives every visual change. It runs each
 * frame from Update, on pointer enter and exit, on Restate, and forced when key bindings change.
 * The prompt icon is re-fetched only when forced or when the controller/mouse mode flips. Enabling
 * subscribes to binding changes, and disabling unsubscribes and clears the hover flag.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// A small action button pinned to a battle screen corner. Subclasses give the
/// slot, the glyph, the prompt action and what a click does.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public abstract class BattleCornerButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
    /// <summary>
    /// Vertical spacing between slots, added once per slot step to the y offset.
    /// </summary>
    private const float Stride = 52f;

    private static readonly Color NormalColor = new Color(1f, 1f, 1f, 0.75f);
    private static readonly Color HoverColor = NesWindow.CursorText;
    private static readonly Color BackgroundColor = new Color(0f, 0f, 0f, 0.35f);
    private static readonly Color LitColor = Color.white;
    private static readonly Color LitBackgroundColor = new Color(0.25f, 0.5f, 0.25f, 0.7f);
    private static readonly Vector2 Size = new Vector2(96f, 44f);

    private Image background;
    private Image icon;
    private Image promptIcon;
    private bool isPointerInside;
    private bool lastPromptWasController;

    protected abstract int Slot { get; }
    protected abstract string GlyphName { get; }
    protected abstract KeyBindingManager.GameAction PromptAction { get; }
    protected abstract void OnClicked();

    /// <summary>
    /// When true, the background turns green and the icon white, unless the pointer is hovering.
    /// </summary>
    protected virtual bool IsLit => false;

    /// <summary>
    /// Lets a subclass show a change in IsLit at once instead of waiting for the next frame's
    /// Update.
    /// </summary>
    protected void Restate() => Refresh(false);

    /// <summary>
    /// Builds a corner button as a sibling of the battle's fast-forward button,
    /// spaced by slot below it.
    /// </summary>
    public static T Create<T>(RectTransform fastForward) where T : BattleCornerButton {
        // Returns null when there is nothing to parent beside, so callers must handle a missing
        // button.
        if (fastForward == null || fastForward.parent == null) return null;

        GameObject go = new GameObject(typeof(T).Name,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(fastForward.parent, false);

        Image image = go.GetComponent<Image>();
        image.color = BackgroundColor;
        image.raycastTarget = true;

        T button = go.AddComponent<T>();
        button.background = image;

        // Slot 0 gets y offset -76 - 52 * 1 = -128 and slot 1 gets -180, so each slot sits one
        // stride lower.
        CodeUIBuilder.Place(rect, Vector2.one, Vector2.one,
                new Vector2(-24f, -76f - Stride * (button.Slot + 1)), Size);

        button.icon = CreateChildImage(rect, "Icon", new Vector2(0.0f, 0.5f), new Vector2(8f, 0f), 28f);
        button.icon.sprite = InputIconLibrary.GetIcon("ui", button.GlyphName);
        // Hidden when the library has no sprite for the glyph, so no blank white box is drawn.
        button.icon.enabled = button.icon.sprite != null;

        button.promptIcon = CreateChildImage(rect, "Prompt", new Vector2(1f, 0.5f), new Vector2(-8f, 0f), 32f);
        // Forced so the prompt icon is filled even though lastPromptWasController starts as false.
        button.Refresh(true);

        if (SmashHud.On) SmashHud.StyleCorner(image);
        else if (PackBattleHud.On) PackBattleHud.StyleCorner(image);

        if (HandheldUi.Active) HandheldUi.ScaleFromCorner(rect, 1.25f);

        // A failure only logs; the button is still returned and works.
        if (!WorldBoundsHudInset.AddTargetBeside(rect, fastForward)) {
            Debug.LogWarning($"[{typeof(T).Name}] Fast-forward isn't inset; on wide screens the two may part.");
        }
        return button;
    }

    private static Image CreateChildImage(RectTransform parent, string name, Vector2 anchor, Vector2 position, float size) {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(size, size);

        Image image = go.GetComponent<Image>();
        image.raycastTarget = false;
        image.preserveAspect = true;
        return image;
    }

    protected virtual void OnEnable() => KeyBindingManager.BindingsChanged += OnBindingsChanged;
    protected virtual void OnDisable() {
        // Clearing this keeps a re-enabled button from coming back in the hover colour after a
        // missed exit event.
        isPointerInside = false;
        KeyBindingManager.BindingsChanged -= OnBindingsChanged;
    }
    private void OnBindingsChanged() => Refresh(true);

    private void Update() => Refresh(false);

    public void OnPointerClick(PointerEventData eventData) {
        // A null event is treated as a left click, so OnClicked still runs.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
        OnClicked();
    }

    public void OnPointerEnter(PointerEventData eventData) {
        isPointerInside = true;
        Refresh(false);
    }

    public void OnPointerExit(PointerEventData eventData) {
        isPointerInside = false;
        Refresh(false);
    }

    private void Refresh(bool forcePrompt) {
        // Hover takes priority over lit, and lit over normal.
        if (icon != null) icon.color = isPointerInside ? HoverColor : IsLit ? LitColor : NormalColor;
        if (background != null) background.color = IsLit ? LitBackgroundColor : BackgroundColor;
        if (promptIcon == null) return;

        bool isController = CursorModeService.UsingController;
        // Without this check, the prompt would be reapplied every frame, because Update calls
        // Refresh(false).
        if (!forcePrompt && isController == lastPromptWasController) return;

        lastPromptWasController = isController;
        InputIconLibrary.Apply(promptIcon, PromptAction);
    }
}
