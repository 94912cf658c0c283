using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The Controls settings page: every rebindable action, a key and a controller column
/// each, one row per action. A cell is field UI with its own soft selection, so arrow
/// keys (or D-pad or stick) move between cells and Confirm starts a capture.
///
/// While a capture is waiting, KeyBindingManager refuses every bound action, and the
/// frame that started it is skipped, so the confirm that started it cannot instantly
/// bind "Return". What is pressed is read by polling, never from Input.inputString:
/// Escape produces no character. Esc while waiting keeps the old binding (mouse too),
/// Backspace/Delete clears a key column, anything else binds.
/// </summary>
public class ControlsPage : MonoBehaviour, ISettingsPage
{
    private const float CaptureSeconds = 6f;

    // Layout. Authored against a 1250 x 660 box.
    public const float Width = 1250f;
    public const float Height = 660f;
    private const float HeaderHeight = 44f;
    private const float HintHeight = 44f;
    private const float RowHeight = 58f;
    private const float LabelWidth = 430f;
    private const float CellWidth = 220f;
    private const float CellHeight = 48f;
    private const float CellGap = 20f;

    /// <summary>
    /// The menu actions. Their key columns cannot both be emptied, and apart from
    /// Confirm and Cancel their controller column shows "Stick / D-pad".
    /// </summary>
    public static readonly KeyBindingManager.GameAction[] NeedsAKey =
    {
        KeyBindingManager.GameAction.NavigateUp,
        KeyBindingManager.GameAction.NavigateDown,
        KeyBindingManager.GameAction.NavigateLeft,
        KeyBindingManager.GameAction.NavigateRight,
        KeyBindingManager.GameAction.Confirm,
        KeyBindingManager.GameAction.Cancel,
    };

    /// <summary>The bindable actions, top to bottom: the menu keys first, then the battle keys.</summary>
    public static readonly (KeyBindingManager.GameAction action, string label)[] Rows =
    {
        (KeyBindingManager.GameAction.Confirm, "Confirm"),
        (KeyBindingManager.GameAction.Cancel, "Cancel"),
        (KeyBindingManager.GameAction.NavigateUp, "Up"),
        (KeyBindingManager.GameAction.NavigateDown, "Down"),
        (KeyBindingManager.GameAction.NavigateLeft, "Left"),
        (KeyBindingManager.GameAction.NavigateRight, "Right"),
        (KeyBindingManager.GameAction.FieldMenu, "Menu / Pause"),
        (KeyBindingManager.GameAction.OpenCombatLog, "Combat Log"),
        (KeyBindingManager.GameAction.ToggleBattleSpeed, "Battle Speed"),
        (KeyBindingManager.GameAction.ToggleAutoBattle, "Autobattle"),
        (KeyBindingManager.GameAction.ToggleMultiTarget, "Target All"),
        (KeyBindingManager.GameAction.ToggleTickDisplay, "Show Ticks"),
        (KeyBindingManager.GameAction.ToggleStatusLock, "Lock Statuses"),
        (KeyBindingManager.GameAction.ToggleKeyItemBarLock, "Browse Relics"),
        (KeyBindingManager.GameAction.ToggleFormation, "Reorder Party"),
        (KeyBindingManager.GameAction.PreviousMember, "Previous Member"),
        (KeyBindingManager.GameAction.NextMember, "Next Member"),
        (KeyBindingManager.GameAction.ViewMap, "View Map"),
        (KeyBindingManager.GameAction.TakeAll, "Take All"),
    };

    private static readonly Color BackingColor = new Color(0f, 0f, 0f, 0.86f);
    private static readonly Color DimText = new Color(0.66f, 0.66f, 0.63f, 1f);
    private static readonly Color WarnText = new Color(1f, 0.72f, 0.4f, 1f);

    public bool IsOpen => gameObject.activeSelf;
    /// <summary>The action being captured, null when not. Exposed for the test.</summary>
    public string CapturingName => capturing == null ? null : capturing.name;
    public string HintText => hint != null ? hint.text : string.Empty;
    public IReadOnlyList<MonoBehaviour> HoverTargets => hoverTargets;

    private readonly List<BindingCell> cells = new List<BindingCell>();
    private readonly List<MonoBehaviour> hoverTargets = new List<MonoBehaviour>();

    private ConfigOptionEntry clickToAttackEntry;
    private ConfigOptionEntry resetEntry;
    private ScrollRect scroll;
    private TextMeshProUGUI hint;
    private Color highlightColor;
    private bool justReset;

    // Capture state.
    private BindingCell capturing;
    private int captureStartedFrame;
    private float captureDeadline;
    private KeyCode? injected;

    /// <summary>
    /// Builds the page under a full-screen parent. Hidden until opened.
    /// </summary>
    public static ControlsPage Create(Transform parent)
    {
        RectTransform root = CodeUIBuilder.CreateRect(parent, "ControlsPage");
        ControlsPage page = root.gameObject.AddComponent<ControlsPage>();
        page.Build(root);
        root.gameObject.SetActive(false);
        return page;
    }

    public void Open()
    {
        justReset = false;
        gameObject.SetActive(true);
        RefreshAll();
        SetHint(null);
        scroll.verticalNormalizedPosition = 1f;
    }

    public void Close()
    {
        CancelCapture(null);
        gameObject.SetActive(false);
    }

    private void OnEnable() { GamepadInput.ActiveFamilyChanged += RefreshAll; }
    private void OnDisable()
    {
        GamepadInput.ActiveFamilyChanged -= RefreshAll;
        // Deactivating the page from outside Close still releases KeyBindingManager's capture.
        CancelCapture(null);   // a capture must not outlive the page waiting on a key
    }

    // ------------------------------------------------------------------ capture

    private void BeginCapture(BindingCell cell)
    {
        // Starting a new capture over a running one ends the old one first, so KeyBindingManager
        // is never asked to begin twice without an end in between.
        if (capturing != null) CancelCapture(null);
        capturing = cell;
        // Recorded so Update can skip the frame this capture began on.
        captureStartedFrame = Time.frameCount;
        captureDeadline = Time.unscaledTime + CaptureSeconds;
        injected = null;
        KeyBindingManager.BeginCapture();
        cell.SetCapturing(true);
        SetHint(cell.IsController ? "Press a button  -  Esc to keep the old one"
                                  : "Press a key  -  Esc to keep the old one, Backspace to clear");
    }

    /// <summary>
    /// Feeds a key to the running capture as if it had been pressed on the next frame.
    /// </summary>
    public void InjectKey(KeyCode key) { injected = key; }

    private void Update()
    {
        if (capturing == null) return;

        // The frame that opened the capture carries Enter, the confirm that asked for it.
        // Skip it; BeginCapture has already told KeyBindingManager not to act on anything
        // that still arrives.
        if (Time.frameCount == captureStartedFrame) return;

        // An injected key takes the place of polling for exactly one frame and is cleared either
        // way, so a key injected once is never read twice.
        KeyCode? pressed = injected ?? ReadPress(capturing.IsController);
        injected = null;

        if (pressed == KeyCode.Escape)
        {
            UiSounds.Cancel();
            CancelCapture(null);
            return;
        }
        // Mouse clicks are checked only when nothing else was pressed this frame; a key and a
        // click on the same frame bind the key.
        if (pressed == null)
        {
            // A click elsewhere abandons the capture rather than binding the click.
            if (CursorModeService.GetMouseButtonDown(0) || CursorModeService.GetMouseButtonDown(1))
            {
                CancelCapture(null);
                return;
            }
            // The deadline is measured in unscaled time, so a paused or slowed game still times
            // the capture out after CaptureSeconds, six seconds from BeginCapture.
            if (Time.unscaledTime > captureDeadline)
            {
                CancelCapture("Nothing was pressed; the binding is unchanged.");
            }
            return;
        }

        BindingCell cell = capturing;
        // Backspace and Delete only clear on the keyboard side; in the controller column they
        // never arrive as a KeyCode to clear with, so whatever the pad reports is bound as it
        // stands.
        KeyCode binding = !cell.IsController && (pressed == KeyCode.Backspace || pressed == KeyCode.Delete)
            ? KeyCode.None : pressed.Value;
        Bind(cell, binding);
    }

    /// <summary>
    /// What was pressed this frame, or null when nothing was. Escape and Backspace come
    /// back as a plain KeyCode: they are messages to the capture, not bindings. On the
    /// keyboard side mouse and joystick codes are skipped.
    /// </summary>
    public static KeyCode? ReadPress(bool controller)
    {
        if (controller)
        {
            if (Input.GetKeyDown(KeyCode.Escape)) return KeyCode.Escape;
            return GamepadInput.ReadPressedButton();
        }
        // anyKeyDown is a cheap early out: without it every frame of a capture would poll each
        // keyboard code.
        if (!Input.anyKeyDown) return null;
        foreach (KeyCode key in KeyboardKeys)
        {
            if (Input.GetKeyDown(key)) return key;
        }
        return null;
    }

    private static KeyCode[] keyboardKeys;
    private static KeyCode[] KeyboardKeys
    {
        get
        {
            if (keyboardKeys != null) return keyboardKeys;
            var list = new List<KeyCode>();
            foreach (KeyCode key in System.Enum.GetValues(typeof(KeyCode)))
            {
                // Keyboard codes sit between None and Mouse0 in the KeyCode enum; everything from
                // Mouse0 up is mouse or joystick, which a key column must not bind.
                if (key <= KeyCode.None || key >= KeyCode.Mouse0) continue;
                // Enum.GetValues can list one value more than once when several KeyCode names
                // share it; the Contains check keeps each code once. The array is built once and
                // cached for every later call.
                if (!list.Contains(key)) list.Add(key);
            }
            return keyboardKeys = list.ToArray();
        }
    }

    private void Bind(BindingCell cell, KeyCode key)
    {
        KeyBindingManager manager = KeyBindingManager.Instance;
        KeyCode previous = manager.GetKey(cell.Action, cell.Slot);

        // A key column cannot be emptied while it is the only key a menu action has;
        // accepting it would leave the menus unusable.
        if (key == KeyCode.None && System.Array.IndexOf(NeedsAKey, cell.Action) >= 0
            && manager.GetKey(cell.Action, OtherKeySlot(cell.Slot)) == KeyCode.None)
        {
            UiSounds.Error();
            CancelCapture(RowLabel(cell.Action) + " needs at least one key.");
            return;
        }

        // The capture ends before SetKey so that KeyBindingManager stops refusing actions and the
        // cell leaves its "..." state before RefreshAll redraws it.
        EndCapture();
        manager.SetKey(cell.Action, cell.Slot, key);
        justReset = false;
        RefreshAll();
        UiSounds.Confirm();

        // Conflicts warn and bind anyway, rebinding over existing keys is the point.
        string conflict = key == KeyCode.None ? null : ConflictWith(cell, key);
        if (conflict != null)
        {
            SetHint(KeyName(key) + " is also " + conflict + "'s key.", warn: true);
            return;
        }
        // Rebinding a cell to the key it already had clears the hint instead of announcing the
        // same key.
        SetHint(previous == key ? null : RowLabel(cell.Action) + ": " + KeyName(key));
    }

    private static int OtherKeySlot(int slot) { return slot == KeyBindingManager.KeySlot ? KeyBindingManager.AltKeySlot : KeyBindingManager.KeySlot; }

    private static string ConflictWith(BindingCell cell, KeyCode key)
    {
        return ConflictWith(cell.Action, cell.Slot, key);
    }

    /// <summary>
    /// The label of another action already bound to `key` in the same kind of column
    /// (keyboard or controller), or null.
    /// </summary>
    public static string ConflictWith(KeyBindingManager.GameAction cellAction, int cellSlot, KeyCode key)
    {
        KeyBindingManager manager = KeyBindingManager.Instance;
        // Slot 2 is the controller column and slots 0 and 1 are the key columns; conflicts are
        // only looked for within the same kind.
        bool controller = cellSlot == KeyBindingManager.ControllerSlot;
        foreach (var (action, label) in Rows)
        {
            for (int slot = 0; slot <= KeyBindingManager.ControllerSlot; slot++)
            {
                if (action == cellAction && slot == cellSlot) continue;
                // Only actions listed in Rows are searched, so a conflict with an action not shown
                // on this page is never reported.
                if ((slot == KeyBindingManager.ControllerSlot) != controller) continue;
                if (manager.GetKey(action, slot) != key) continue;

                // The same action on its other key column is no conflict.
                if (action == cellAction) continue;
                return label;
            }
        }
        return null;
    }

    private void CancelCapture(string message)
    {
        // Safe to call with no capture running; Close, OnDisable and ResetToDefaults all call it
        // unconditionally.
        if (capturing == null) return;
        EndCapture();
        if (message != null)
        {
            SetHint(message, warn: true);
        }
        else
        {
            SetHint(null);
        }
    }

    private void EndCapture()
    {
        capturing?.SetCapturing(false);
        capturing = null;
        injected = null;
        KeyBindingManager.EndCapture();
    }

    // ------------------------------------------------------------------ build

    private void Build(RectTransform root)
    {
        ColorSettings colors = MasterSettings.Instance?.colorSettings;
        // A pending selection colour that is fully transparent falls back to amber; otherwise its
        // alpha is forced to 1 so the cell highlight is always opaque.
        highlightColor = colors != null && colors.pendingSelectionColor.a > 0.001f
            ? new Color(colors.pendingSelectionColor.r, colors.pendingSelectionColor.g, colors.pendingSelectionColor.b, 1f)
            : new Color(1f, 0.82f, 0.2f, 1f);

        Image backing = CodeUIBuilder.CreatePanel(root, "Backing", BackingColor);
        // The backing extends 40 past each side and 20 below; the top reaches up by CellGap.
        backing.rectTransform.offsetMin = new Vector2(-40f, -20f);   // breathing room past the box
        backing.rectTransform.offsetMax = new Vector2(40f, CellGap);

        string[] headers = { "KEY", "ALT KEY", "CONTROLLER" };
        for (int slot = 0; slot < headers.Length; slot++)
        {
            TextMeshProUGUI head = CodeUIBuilder.CreateText(root, "Column_" + headers[slot],
                headers[slot], 26f, DimText, TextAlignmentOptions.Center);
            CodeUIBuilder.Place(head.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(CellX(slot), 0f), new Vector2(CellWidth, HeaderHeight));
        }

        BuildList(root);

        hint = CodeUIBuilder.CreateText(root, "Hint", string.Empty, 26f, DimText, TextAlignmentOptions.Center);
        hint.textWrappingMode = TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(hint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            Vector2.zero, new Vector2(Width, HintHeight));
    }

    private void BuildList(RectTransform root)
    {
        RectTransform area = CodeUIBuilder.CreateRect(root, "ScrollArea");
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        // The list sits between the column headers and the hint, with an 8 gap above the hint.
        area.offsetMin = new Vector2(0f, HintHeight + 8f);
        area.offsetMax = new Vector2(0f, -HeaderHeight);

        scroll = area.gameObject.AddComponent<ScrollRect>();

        GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(CanvasRenderer),
            typeof(Image), typeof(RectMask2D));
        viewport.transform.SetParent(area, false);
        RectTransform viewportRect = (RectTransform)viewport.transform;
        CodeUIBuilder.Stretch(viewportRect);
        Image viewportImage = viewport.GetComponent<Image>();
        viewportImage.color = Color.clear;   // invisible, but still a raycast target for scrolling
        viewportImage.raycastTarget = true;

        RectTransform content = CodeUIBuilder.CreateRect(viewportRect, "Content");
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;

        scroll.viewport = viewportRect;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        scroll.scrollSensitivity = 40f;

        float y = 0f;
        foreach (var (action, label) in Rows)
        {
            TextMeshProUGUI rowLabel = CodeUIBuilder.CreateText(content, "Label_" + action,
                label, 36f, Color.white, TextAlignmentOptions.Left);
            rowLabel.textWrappingMode = TextWrappingModes.NoWrap;
            CodeUIBuilder.Place(rowLabel.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, y), new Vector2(LabelWidth, RowHeight));

            for (int slot = 0; slot <= KeyBindingManager.ControllerSlot; slot++)
            {
                // Navigation actions show a fixed "Stick / D-pad" label in the controller column
                // and get no cell, so nothing can be bound there; Confirm and Cancel still get a
                // controller cell.
                bool controllerNA = slot == KeyBindingManager.ControllerSlot && System.Array.IndexOf(NeedsAKey, action) >= 0
                                    && action != KeyBindingManager.GameAction.Confirm
                                    && action != KeyBindingManager.GameAction.Cancel;
                // Cells sit 5 below the row top, so a 48 cell is centred in a 58 row.
                Vector2 pos = new Vector2(CellX(slot), y - 5f);
                if (controllerNA)
                {
                    // Navigation on the pad is the stick/D-pad and is not remappable here.
                    TextMeshProUGUI na = CodeUIBuilder.CreateText(content, "Stick_" + action,
                        "Stick / D-pad", 26f, DimText, TextAlignmentOptions.Center);
                    CodeUIBuilder.Place(na.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                        pos, new Vector2(CellWidth, CellHeight));
                    continue;
                }

                BindingCell cell = BindingCell.Create(content, this, action, slot, highlightColor);
                CodeUIBuilder.Place((RectTransform)cell.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    pos, new Vector2(CellWidth, CellHeight));
                cells.Add(cell);
                hoverTargets.Add(cell);
            }

            y -= RowHeight;
        }

        y -= 16f;

        clickToAttackEntry = ConfigOptionEntry.Create(content, "ClickToAttack", "Click Foe to Attack",
            () => CommandMenu.ClickToAttackEnabled ? "ON" : "OFF",
            _ => CommandMenu.SetClickToAttackEnabled(!CommandMenu.ClickToAttackEnabled),
            true);
        CodeUIBuilder.Place((RectTransform)clickToAttackEntry.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(0f, y), new Vector2(VolumeBarEntry.RowWidth, 80f));
        hoverTargets.Add(clickToAttackEntry);

        y -= 80f;

        resetEntry = ConfigOptionEntry.Create(content, "ResetControls", "Reset to Defaults",
            () => justReset ? "DONE" : string.Empty, _ => ResetToDefaults(), false);
        CodeUIBuilder.Place((RectTransform)resetEntry.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(0f, y), new Vector2(VolumeBarEntry.RowWidth, 80f));
        hoverTargets.Add(resetEntry);

        y -= 80f;
        // y has gone negative by the full list height. With 19 rows: 19 * 58 + 16 + 80 + 80 =
        // 1278, the content height.
        content.sizeDelta = new Vector2(0f, -y);

        ScrollRectSnapToSelection.GetOrAdd(scroll);
    }

    /// <summary>
    /// Column x for slot 0, 1 and 2 is 430, 670 and 910; the 20 matches CellGap.
    /// </summary>
    private static float CellX(int slot) { return LabelWidth + slot * (CellWidth + CellGap); }

    /// <summary>
    /// Defaults go straight away rather than asking again.
    /// </summary>
    private void ResetToDefaults()
    {
        CancelCapture(null);
        // With no KeyBindingManager present the reset does nothing, but the page still reports
        // success.
        KeyBindingManager.Instance?.ResetToDefaults();
        justReset = true;
        RefreshAll();
        SetHint("Every control is back to its default.");
    }

    private void RefreshAll()
    {
        foreach (BindingCell cell in cells) cell.Refresh();
        clickToAttackEntry?.Refresh();
        resetEntry?.Refresh();
    }

    private void SetHint(string message, bool warn = false)
    {
        if (hint == null) return;
        hint.text = message ?? string.Empty;
        hint.color = warn ? WarnText : DimText;
    }

    private static string RowLabel(KeyBindingManager.GameAction action)
    {
        foreach (var (a, label) in Rows)
        {
            if (a == action) return label;
        }
        // An action missing from Rows falls back to its enum name.
        return action.ToString();
    }

    /// <summary>Key cap text. Punctuation is labelled the way a keyboard reads it.</summary>
    public static string KeyName(KeyCode key)
    {
        if (key == KeyCode.None) return "-";
        // Controller buttons are stored as KeyCodes, and Unity gives Joystick1Button0
        // the label "joystick button 0" , not how anyone points at that button.
        if (GamepadInput.IsPadButton(key)) return GamepadInput.ButtonName(key);
        // Digit keys read as the bare digit: Alpha7 becomes "7" and Keypad7 "Num 7".
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)key - (int)KeyCode.Alpha0).ToString();
        if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return "Num " + ((int)key - (int)KeyCode.Keypad0);
        switch (key)
        {
            case KeyCode.Return: return "Enter";
            case KeyCode.Escape: return "Esc";
            case KeyCode.UpArrow: return "Up";
            case KeyCode.DownArrow: return "Down";
            case KeyCode.LeftArrow: return "Left";
            case KeyCode.RightArrow: return "Right";
            case KeyCode.LeftShift: return "L Shift";
            case KeyCode.RightShift: return "R Shift";
            case KeyCode.LeftControl: return "L Ctrl";
            case KeyCode.RightControl: return "R Ctrl";
            case KeyCode.LeftAlt: return "L Alt";
            case KeyCode.RightAlt: return "R Alt";
            case KeyCode.BackQuote: return "`";
            case KeyCode.Backslash: return "\\";
            case KeyCode.KeypadEnter: return "Num Enter";
            default: return key.ToString();
        }
    }

    // ------------------------------------------------------------------ widgets

    /// <summary>
    /// One binding cell. A cell is a soft-selectable button: the highlight is the same
    /// colour every pending selection uses, so arrow keys behave as they do on every
    /// other field screen.
    /// </summary>
    private sealed class BindingCell : MonoBehaviour, IHoverTarget, IPointerClickHandler
    {
        private static readonly Color NormalBack = new Color(1f, 1f, 1f, 0.08f);
        private static readonly Color DarkText = new Color(0.08f, 0.08f, 0.1f, 1f);

        public KeyBindingManager.GameAction Action { get; private set; }
        public int Slot { get; private set; }
        public bool IsController => Slot == KeyBindingManager.ControllerSlot;

        private ControlsPage page;
        private Image background;
        private Image icon;
        private TextMeshProUGUI text;
        private Color highlight;
        private bool hovered;
        private bool waiting;

        public static BindingCell Create(Transform parent, ControlsPage page, KeyBindingManager.GameAction action,
            int slot, Color highlight)
        {
            string[] slots = { "Key", "AltKey", "Controller" };
            GameObject go = new GameObject(action + "_" + slots[slot], typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            // Built inactive and switched on only once wired, so components that react to
            // activation see page, Action and the images already set.
            go.SetActive(false);
            go.transform.SetParent(parent, false);

            BindingCell cell = go.AddComponent<BindingCell>();
            cell.page = page;
            cell.Action = action;
            cell.Slot = slot;
            cell.highlight = highlight;
            cell.background = go.GetComponent<Image>();
            cell.background.raycastTarget = true;

            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            iconObject.transform.SetParent(go.transform, false);
            cell.icon = iconObject.GetComponent<Image>();
            cell.icon.raycastTarget = false;
            cell.icon.preserveAspect = true;
            CodeUIBuilder.Place(cell.icon.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(46f, 46f));

            cell.text = CodeUIBuilder.CreateText(go.transform, "Text", string.Empty, 30f,
                Color.white, TextAlignmentOptions.Center);
            cell.text.textWrappingMode = TextWrappingModes.NoWrap;
            CodeUIBuilder.Stretch(cell.text.rectTransform);

            // Transition None: the highlight and the waiting state are this class's own
            // colours, set by Refresh rather than by the Selectable.
            HoverSelectable selectable = go.AddComponent<HoverSelectable>();
            selectable.transition = Selectable.Transition.None;
            Navigation navigation = selectable.navigation;
            // Navigation.Mode.None keeps the EventSystem from moving between cells on its own;
            // movement comes from the soft selection instead.
            navigation.mode = Navigation.Mode.None;
            selectable.navigation = navigation;

            go.SetActive(true);
            cell.Refresh();
            return cell;
        }

        public void Refresh()
        {
            bool lit = hovered || waiting;
            background.color = lit ? highlight : NormalBack;
            text.color = lit ? DarkText : Color.white;

            if (waiting)
            {
                icon.enabled = false;
                text.text = "...";
                return;
            }

            // Without a KeyBindingManager each cell reads as unbound and shows "-".
            KeyCode key = (KeyBindingManager.Instance != null ? KeyBindingManager.Instance.GetKey(Action, Slot) : KeyCode.None);
            // An empty binding has no icon and falls back to the text cap.
            Sprite glyph = key == KeyCode.None ? null
                : InputIconLibrary.GetIcon(IsController
                    ? InputIconLibrary.ControllerStyle : "keyboard", key);
            icon.sprite = glyph;
            icon.enabled = glyph != null;
            text.text = glyph != null ? string.Empty : KeyName(key);
        }

        public void SetCapturing(bool on)
        {
            waiting = on;
            Refresh();
        }

        public void OnHovered()
        {
            hovered = true;
            Refresh();
        }

        public void OnUnhovered()
        {
            hovered = false;
            Refresh();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the left button starts a capture; a null event, as from code, is treated as a
            // left click.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            page.BeginCapture(this);
        }
    }
}
