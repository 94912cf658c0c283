using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The two on-hover prompts shown while a living unit is hovered.
///
/// The inspect row pairs a magnifier with the key that opens the inspect sheet:
/// the right mouse button with the mouse, the Cancel binding on keyboard or
/// controller.
///
/// The other row is the effect mini-bar's toggle key, shown in keyboard mode
/// beside the first effect icon and tinted while the mini-bar is locked in.
/// </summary>
public class BattleHoverPrompts : MonoBehaviour
{
    [SerializeField] private GameObject inspectRow;

    [Header("Inspect (right-click on mouse, Cancel on controller)")]
    [Tooltip("File under StreamingAssets/Sprites/Icons/Input/keyboard for the right mouse button. Named after KeyCode.Mouse1, matching the folder.")]
    [SerializeField] private string mouseRightIconName = "mouse1";

    [SerializeField] private Image inspectPrompt;

    [Tooltip("File under StreamingAssets/Sprites/Icons/Input/ui for the magnifier.")]
    [SerializeField] private string inspectGlyphName = "inspect";

    [Tooltip("Magnifier size; sits a little smaller than the keycap beside it.")]
    [SerializeField] private float inspectGlyphSize = 30f;

    [Tooltip("Keycap size inside the plate.")]
    [SerializeField] private float inspectPromptSize = 36f;

    [SerializeField] private Image inspectGlyph;

    [Tooltip("Plate size. Matches the speed-up button so the two stack as an identical pair.")]
    [SerializeField] private Vector2 plateSize = new Vector2(96f, 44f);

    [Tooltip("Backing plate behind the inspect hint, matching the speed-up button.")]
    [SerializeField] private Color plateColor = new Color(0f, 0f, 0f, 0.35f);

    [Header("Effect mini-bar (ToggleStatusLock)")]
    [SerializeField] private GameObject effectsRow;
    [Tooltip("Offset from the first effect icon, in canvas units. Negative X sits left of it.")]
    [SerializeField] private Vector2 effectsOffset = new Vector2(-44f, 0f);
    [SerializeField] private Image effectsPrompt;
    [SerializeField] private Color effectsNormalColor = Color.white;
    [Tooltip("Tint while the mini-bar is locked in. Matches MultiTargetPrompt's active gold so 'this toggle is on' looks the same everywhere.")]
    [SerializeField] private Color effectsActiveColor = new Color(1f, 0.85f, 0.35f);

    private bool lastPromptWasController;
    private bool lastPromptWasKeyboard;
    private bool lastPromptWasLocked;

    private RectTransform effectsRect;

    private void Awake()
    {
        effectsRect = effectsRow != null ? effectsRow.transform as RectTransform : null;
        EnsureInspectGlyph();
    }

    /// <summary>
    /// Gives the inspect row its backing plate and magnifier, creating them where
    /// missing, then lays the row out: magnifier on the left, keycap on the right.
    /// </summary>
    private void EnsureInspectGlyph()
    {
        if (inspectRow == null || inspectPrompt == null) return;

        RectTransform rowRt = (RectTransform)inspectRow.transform;
        RectTransform keyRt = inspectPrompt.rectTransform;

        // The plate is added where the row has none.
        if (inspectRow.GetComponent<Image>() == null)
        {
            // The plate is created only when the row has no Image, so running this again from
            // OnEnable leaves an existing plate and its colour alone.
            Image plate = inspectRow.AddComponent<Image>();
            plate.color = plateColor;
            // The plate must not take raycasts, or it would block clicks on whatever sits under
            // the hint.
            plate.raycastTarget = false;

            // A newly added plate draws on the row itself, behind its children; moving the
            // magnifier and then the keycap to the end keeps the keycap drawn last, on top.
            if (inspectGlyph != null) inspectGlyph.transform.SetAsLastSibling();
            keyRt.SetAsLastSibling();
        }

        // The magnifier is created where none was assigned.
        if (inspectGlyph == null)
        {
            GameObject go = new GameObject("Glyph", typeof(RectTransform));
            go.GetComponent<RectTransform>().SetParent(inspectRow.transform, false);
            // The layer is copied from the row so the created magnifier renders with the same
            // cameras and culling as its siblings.
            go.layer = inspectRow.layer;

            inspectGlyph = go.AddComponent<Image>();
            inspectGlyph.preserveAspect = true;
            inspectGlyph.raycastTarget = false;
        }

        // Both icons are anchored to the plate's edges, so the plate size must be set before they
        // can land inside it.
        rowRt.sizeDelta = plateSize;

        RectTransform glyphRt = inspectGlyph.rectTransform;
        glyphRt.anchorMin = new Vector2(0f, 0.5f);
        glyphRt.anchorMax = new Vector2(0f, 0.5f);
        glyphRt.pivot = new Vector2(0f, 0.5f);
        // With a 96x44 plate, the 30-unit magnifier spans x 8 to 38 and the 36-unit keycap spans x
        // 52 to 88, leaving a 14-unit gap between them.
        glyphRt.anchoredPosition = new Vector2(8f, 0f);
        glyphRt.sizeDelta = new Vector2(inspectGlyphSize, inspectGlyphSize);

        keyRt.anchorMin = new Vector2(1f, 0.5f);
        keyRt.anchorMax = new Vector2(1f, 0.5f);
        keyRt.pivot = new Vector2(1f, 0.5f);
        keyRt.anchoredPosition = new Vector2(-8f, 0f);
        keyRt.sizeDelta = new Vector2(inspectPromptSize, inspectPromptSize);
    }

    private void OnEnable()
    {
        // The handler is added here and removed in OnDisable, so a disabled prompt takes no
        // binding events and is never subscribed twice.
        KeyBindingManager.BindingsChanged += OnBindingsChanged;

        // Awake skips the glyph when the row or keycap is unassigned, and it runs before OnEnable,
        // so this repeat call is a no-op once the glyph is built.
        EnsureInspectGlyph();
        if (inspectGlyph != null)
        {
            inspectGlyph.sprite = InputIconLibrary.GetIcon("ui", inspectGlyphName);
            // The magnifier is hidden when its sprite is missing, instead of drawing as an empty
            // white square.
            inspectGlyph.enabled = inspectGlyph.sprite != null;
        }

        // Forcing the refresh redraws the icons on every enable, whatever input mode was cached
        // from before the component was disabled.
        RefreshPrompts(force: true);
        Refresh();
    }

    private void OnDisable()
    {
        KeyBindingManager.BindingsChanged -= OnBindingsChanged;
    }

    private void OnBindingsChanged() => RefreshPrompts(force: true);

    private void Update() => Refresh();

    private void Refresh()
    {
        // Prompt icons are refreshed before the rows are shown, so a row never appears for a frame
        // with the sprites of the previous input mode.
        RefreshPrompts();

        BattleUnit hovered = ResolveHoveredUnit();
        bool has = hovered != null;

        // SetActive is called only when the state actually changes, since this runs every frame.
        if (inspectRow != null && inspectRow.activeSelf != has)
            inspectRow.SetActive(has);

        // The toggle key sits beside the mini-bar's first icon, in keyboard mode only.
        Transform first = has ? FirstEffectIcon(hovered) : null;
        // The toggle key is shown only in keyboard mode, and only when the hovered unit has at
        // least one effect icon to place it beside.
        bool show = first != null && CursorModeService.IsKeyboardMode;
        if (effectsRow != null && effectsRow.activeSelf != show)
            effectsRow.SetActive(show);
        if (show) PlaceBesideIcon(first);
    }

    /// <summary>
    /// Moves the effects row beside the icon: icon → screen → this canvas, then
    /// the offset in local units.
    /// </summary>
    private void PlaceBesideIcon(Transform icon)
    {
        if (effectsRect == null) return;
        RectTransform parent = effectsRect.parent as RectTransform;
        if (parent == null) return;

        Canvas canvas = parent.GetComponentInParent<Canvas>();
        // Screen Space Overlay canvases need a null camera for the screen-to-local conversion; any
        // other render mode uses the canvas's world camera.
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera : null;

        Vector2 screen;
        // An icon may be a UI element on a canvas or a world-space object, and each kind is
        // projected to the screen through a different camera.
        if (icon is RectTransform iconRt)
        {
            Canvas iconCanvas = iconRt.GetComponentInParent<Canvas>();
            if (iconCanvas != null)
            {
                Camera iconCam = iconCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? iconCanvas.worldCamera : null;
                screen = RectTransformUtility.WorldToScreenPoint(iconCam, icon.position);
            }
            else
            {
                Camera iconCam = Camera.main;
                // Without a main camera there is no projection, so the row simply keeps its
                // previous position.
                if (iconCam == null) return;
                screen = iconCam.WorldToScreenPoint(icon.position);
            }
        }
        else
        {
            // World-space status icon → screen, then through this overlay.
            Camera iconCam = Camera.main;
            if (iconCam == null) return;
            screen = iconCam.WorldToScreenPoint(icon.position);
        }

        // When the conversion fails, the row keeps its last position instead of taking a wrong
        // one.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, cam, out Vector2 local))
            effectsRect.anchoredPosition = local + effectsOffset;
    }

    /// <summary>Whether the mini-bar is locked in.</summary>
    private static bool StatusLocked =>
        UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked;

    /// <summary>
    /// The unit under the cursor navigator, else under the mouse, else the one
    /// the locked mini-bar is showing. Units with no HP left count as none.
    /// </summary>
    private static BattleUnit ResolveHoveredUnit()
    {
        // The cursor navigator comes first, so controller or keyboard hover wins over a stale
        // mouse hover.
        BattleUnit unit = BattleCursorNavigator.Instance?.CurrentHover is IBattleUnitView view ? view.Unit : null;

        if (unit == null) unit = BattleUnitHover.Current;

        if (unit == null && StatusLocked) unit = UnitStatusDisplay.Instance.CurrentUnit;

        // Units below 1 HP count as dead, so neither prompt shows for them even while the locked
        // mini-bar is still displaying one.
        if (unit == null || unit.CurrHP < 1f) return null;

        return unit;
    }

    /// <summary>
    /// The first of the mini-bar's lock targets for the unit, or null when it has none.
    /// </summary>
    private static Transform FirstEffectIcon(BattleUnit unit)
    {
        var targets = UnitStatusDisplay.LockTargets(unit);
        return targets.Count > 0 ? targets[0].transform : null;
    }

    private void RefreshPrompts(bool force = false)
    {
        bool controller = CursorModeService.UsingController;
        bool keyboard = CursorModeService.IsKeyboardMode;
        bool locked = StatusLocked;
        // Sprites are reassigned only when controller mode, keyboard mode or lock state changes,
        // or when forced, not on every frame.
        if (!force && controller == lastPromptWasController && keyboard == lastPromptWasKeyboard
            && locked == lastPromptWasLocked) return;

        lastPromptWasController = controller;
        lastPromptWasKeyboard = keyboard;
        lastPromptWasLocked = locked;

        // The inspect keycap depends on the input mode and the effects key depends on the lock
        // state, so both are redone whenever any of the three values changes.
        ApplyInspectPrompt(controller);

        InputIconLibrary.Apply(effectsPrompt, KeyBindingManager.GameAction.ToggleStatusLock);
        if (effectsPrompt != null)
            effectsPrompt.color = locked ? effectsActiveColor : effectsNormalColor;
    }

    private void ApplyInspectPrompt(bool controller)
    {
        if (inspectPrompt == null) return;

        Sprite icon;
        if (controller || CursorModeService.IsKeyboardMode)
        {
            icon = InputIconLibrary.GetIconForAction(
                KeyBindingManager.GameAction.Cancel,
                preferController: controller);
        }
        else
        {
            // In mouse mode the hint always shows the right mouse button, whatever the Cancel
            // binding is.
            icon = InputIconLibrary.GetIcon("keyboard", mouseRightIconName);
        }

        inspectPrompt.sprite = icon;
        inspectPrompt.enabled = icon != null;
    }
}
