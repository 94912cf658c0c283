/*
 * Lets the player edit a party member's name of up to eight characters, then passes the cleaned
 * name to a callback, or null if the player cancels. Open makes one window object on first use,
 * kept across scene loads, and calls Present. Present builds the code UI once and seeds the text
 * buffer from the member's cleaned name. It then either hands off to the pack's rename screen or
 * shows the built canvas and pushes cursor focus. While open, Update redraws the field and reads
 * keys. Grid buttons, pack calls and keys all end in Type, RubOut, Done or Close, which share the
 * text buffer. Close resets state before it runs the callback, and frame stamps let BlocksInput
 * keep swallowing input on the frame the window closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Modal name entry for a party member: a glyph grid and three command buttons
/// under the portrait and the name. Shown through the UI pack's "rename" screen
/// when one is registered, otherwise built in code.
/// </summary>
public class NameEntryWindow : MonoBehaviour, INavigationRouter
{
    /// <summary>
    /// The one shared window; Open creates it on first use and OnDestroy clears it.
    /// </summary>
    private static NameEntryWindow instance;

    /// <summary>
    /// Non-null while the pack's rename screen stands in for the built canvas; most actions check
    /// it to choose between firing pack events and driving the built UI.
    /// </summary>
    private UiScreen packScreen;
    private Canvas canvas;
    private RectTransform panel;
    private Image portrait;
    private TextMeshProUGUI field;
    private CodeUIButton spaceButton;
    private CodeUIButton backButton;
    private CodeUIButton doneButton;
    private PartyMember member;
    private Action<string> onClosed;
    private bool open;
    /// <summary>
    /// Set only when Present pushed focus on the navigator, so ReleaseFocus releases only what was
    /// pushed; the pack path never sets it.
    /// </summary>
    private bool focusPushed;
    /// <summary>
    /// Unscaled time at which a held Cancel next rubs out a letter.
    /// </summary>
    private float nextRepeatAt;
    /// <summary>
    /// Field text and blink phase last drawn, so RefreshField rebuilds the rich text only when one
    /// of them changes.
    /// </summary>
    private string shownField;
    private bool shownLit;
    /// <summary>
    /// The running shake, so a new shake can stop the old one first.
    /// </summary>
    private UnityEngine.Coroutine shake;

    public static bool IsOpen
    {
        get { return instance != null && instance.open; }
    }

    public static bool BlocksInput
    {
        // Stays true for the rest of the frame the window closed on, so callers checking it on
        // that frame still treat input as taken.
        get { return instance != null && (instance.open || instance.closedOnFrame == Time.frameCount); }
    }

    public static bool CapturesTyping
    {
        get { return instance != null && instance.open; }
    }

    public static bool IsFocusOwner(object owner)
    {
        // With a pack screen, only that screen owns focus; otherwise only this window does, and
        // only after Present pushed it.
        if (instance == null || !instance.open) return false;
        if (instance.packScreen != null) return owner == (object)instance.packScreen;
        return instance.focusPushed && owner == (object)instance;
    }

    public static void PackType(char c)
    {
        // Pack calls are routed through Activate, so they share the one-action-per-frame limit
        // with the built buttons; false means no keyboard sound.
        if (!IsOpen) return;
        instance.Activate(delegate { instance.Type(c, false); });
    }

    public static void PackRubOut()
    {
        if (!IsOpen) return;
        instance.Activate(delegate { instance.RubOut(false); });
    }

    public static void PackDone()
    {
        if (!IsOpen) return;
        instance.Activate(delegate { instance.Done(false); });
    }

    public static void PackCancel()
    {
        if (!IsOpen) return;
        instance.Activate(delegate { instance.Close(false); });
    }

    public static string CurrentText
    {
        // Null rather than empty while closed.
        get { return IsOpen ? instance.text.ToString() : null; }
    }

    public static PartyMember Member
    {
        get { return IsOpen ? instance.member : null; }
    }

    public static GameObject CellFor(char letter)
    {
        CodeUIButton cell;
        // Does not check that the window is open; null before the grid is first built or for a
        // glyph not in Rows.
        return instance != null && instance.cellsByLetter.TryGetValue(letter, out cell)
            ? cell.gameObject : null;
    }

    public static GameObject SpaceButton
    {
        get { return instance != null && instance.spaceButton != null ? instance.spaceButton.gameObject : null; }
    }

    public static GameObject BackButton
    {
        get { return instance != null && instance.backButton != null ? instance.backButton.gameObject : null; }
    }

    public static GameObject DoneButton
    {
        get { return instance != null && instance.doneButton != null ? instance.doneButton.gameObject : null; }
    }

    public static RectTransform Panel
    {
        get { return instance != null ? instance.panel : null; }
    }

    public static void Open(PartyMember member, Action<string> onClosed)
    {
        // A second Open while one is pending is ignored, so the pending callback is never
        // replaced.
        if (member == null || IsOpen) return;

        if (instance == null)
        {
            var go = new GameObject("NameEntryWindow");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<NameEntryWindow>();
        }

        instance.Present(member, onClosed);
    }

    private void OnDestroy()
    {
        ReleaseFocus();
        // Only clears the static if it still points here.
        if (instance == this) instance = null;
    }

    private void Present(PartyMember who, Action<string> closed)
    {
        // A build failure is logged and the window stays closed without calling the callback.
        try { EnsureBuilt(); }
        catch (Exception e)
        {
            Debug.LogError("[NameEntryWindow] Could not build the name entry window: " + e);
            return;
        }

        member = who;
        onClosed = closed;

        text.Clear();
        text.Append(MemberNames.Clean(who.Name));

        // Falls back to the idle sprite when there is no portrait; the frame is shown only for a
        // real portrait.
        portrait.sprite = PartyPortraits.For(who) ?? PartyArt.IdleSprite(who, null);
        portrait.enabled = portrait.sprite != null;
        PartyPortraits.SetFramed(
            portrait, PartyPortraits.For(who) != null);

        // Clearing the cache forces the next RefreshField to redraw, even if the text equals what
        // was last shown.
        shownField = null;
        // Resets the hold, so a Cancel held from before does not start repeating.
        cancelHeldSince = -1f;
        open = true;
        // Update and Activate skip this frame, so the press that opened the window does not also
        // type or close.
        openedFrame = Time.frameCount;

        if (PresentInPack())
        {
            // The pack screen handles its own input and navigation.
            return;
        }

        Fit();
        canvas.gameObject.SetActive(true);
        RefreshField();

        EventSystem.current?.SetSelectedGameObject(null);

        var s = FieldCursorNavigator.Instance;
        s.PushFocus(this);
        focusPushed = true;
        s.SetHoverTargets(navTargets);
        // The cursor starts on the first cell, A.
        s.ForceHover(grid[0][0], false);
        UiSounds.Open();
    }

    private void Close(bool named)
    {
        // A second close, such as from the pack screen's Closed event, does nothing.
        if (!open) return;

        // Taken before the state is reset; passed on only when named is true.
        string result = MemberNames.Clean(text.ToString());

        open = false;
        closedOnFrame = Time.frameCount;

        if (canvas != null) canvas.gameObject.SetActive(false);
        if (packScreen != null)
        {
            var screen = packScreen;
            // packScreen is cleared before screen.Close(), so the Closed handler from
            // PresentInPack sees a different screen and does not call Close again.
            packScreen = null;
            screen.Close();
        }
        ReleaseFocus();

        // The callback and member are cleared before the call, so the callback can open the window
        // again for another member without its state being wiped afterwards.
        var cb = onClosed;
        onClosed = null;
        member = null;

        if (cb == null) return;

        // An exception from the callback is logged, not rethrown.
        try { cb(named ? result : null); }
        catch (Exception e)
        {
            Debug.LogError("[NameEntryWindow] After naming " + (named ? result : "nobody") + ": " + e);
        }
    }

    private void ReleaseFocus()
    {
        if (!focusPushed) return;
        focusPushed = false;

        // Checks HasInstance before touching Instance.
        if (!FieldCursorNavigator.HasInstance) return;

        var s = FieldCursorNavigator.Instance;
        s.SetHoverTargets(null);
        s.ReleaseFocusOwnedBy(this);
    }

    private void Update()
    {
        if (!open) return;
        // Redrawn every frame, so the cursor blinks even with no input.
        RefreshField();

        // Not on the frame the window opens on.
        if (Time.frameCount <= openedFrame) return;

        // The debug console takes the keyboard while it is open.
        if (DebugConsole.Instance != null && DebugConsole.Instance.isOpen) return;

        // Stops only if the keyboard closed the window; otherwise the bound actions are read as
        // well.
        if (ReadKeyboard()) return;

        using (KeyBindingManager.ReadAsModal())
        {
            var keys = KeyBindingManager.Instance;
            if (keys == null) return;

            // Field menu jumps to DONE.
            if (keys.IsPressed(KeyBindingManager.GameAction.FieldMenu))
            {
                UiSounds.Cursor();
                if (packScreen != null) packScreen.Host.Call(packScreen.Root, "OnAction", DynValue.NewString("FieldMenu"));
                else FieldCursorNavigator.Instance.ForceHover(doneButton, true);
                return;
            }

            // An empty name makes Cancel close the window as a cancel; otherwise it rubs out one
            // letter and starts the repeat timer. Example: "Ann" with Cancel pressed at t=10
            // becomes "An", and holding from t=10.4 removes one more letter every 0.07 s.
            if (keys.IsPressed(KeyBindingManager.GameAction.Cancel) || CursorModeService.GetMouseButtonDown(1))
            {
                cancelHeldSince = Time.unscaledTime;
                nextRepeatAt = Time.unscaledTime + RepeatDelay;

                if (text.Length == 0) { UiSounds.Close(); Close(false); return; }
                RubOut(true);
                return;
            }

            // Holding Cancel keeps rubbing out, but never closes the window.
            if (cancelHeldSince >= 0f && keys.IsHeld(KeyBindingManager.GameAction.Cancel))
            {
                // Repeats stop once the name is empty.
                if (Time.unscaledTime >= nextRepeatAt && text.Length > 0)
                {
                    nextRepeatAt = Time.unscaledTime + RepeatEvery;
                    RubOut(true);
                }
            }
            else
            {
                // Letting go clears the hold, so the next repeat needs a fresh press.
                cancelHeldSince = -1f;
            }
        }
    }

    /// <summary>
    /// Returns true only when the window has closed.
    /// </summary>
    private bool ReadKeyboard()
    {
        // Escape and Return are read straight from the keys.
        if (KeyDown(KeyCode.Escape))
        {
            UiSounds.Close();
            Close(false);
            return true;
        }

        if (KeyDown(KeyCode.Return) || KeyDown(KeyCode.KeypadEnter))
        {
            Done(true);
            // Done may refuse an empty name and leave the window open; returning false then lets
            // the bound actions still be read.
            return !open;
        }

        // Real and simulated typing are merged and handled alike.
        string typed = Input.inputString + SimulatedTyping();
        for (int i = 0; i < typed.Length; i++)
        {
            char c = typed[i];

            if (c == '\b') { RubOut(true); continue; }
            // Newlines are skipped, since Return is handled above.
            if (c == '\n' || c == '\r') continue;

            Type(c, true);
        }

        return false;
    }

    private static bool KeyDown(KeyCode key)
    {
        // Simulated input counts as a key press too.
        return Input.GetKeyDown(key) || SimulatedInput.GetKeyDown(key);
    }

    // The keys read from simulated input: editing keys, letters and figures.
    private static readonly KeyCode[] SimulatedKeys = BuildSimulatedKeys();

    private static KeyCode[] BuildSimulatedKeys()
    {
        var keys = new List<KeyCode>
        {
            KeyCode.Backspace, KeyCode.Space, KeyCode.Quote, KeyCode.Minus, KeyCode.Period
        };

        // Relies on A to Z and Alpha0 to Alpha9 being consecutive KeyCode values; SimulatedTyping
        // uses the same arithmetic.
        for (KeyCode k = KeyCode.A; k <= KeyCode.Z; k++) keys.Add(k);
        for (KeyCode k = KeyCode.Alpha0; k <= KeyCode.Alpha9; k++) keys.Add(k);

        return keys.ToArray();
    }

    // The simulated keys pressed this frame, written as the characters they
    // would have typed.
    private static string SimulatedTyping()
    {
        if (!SimulatedInput.Active) return string.Empty;

        // Shift changes only the letters.
        bool shift = SimulatedInput.GetKey(KeyCode.LeftShift)
                  || SimulatedInput.GetKey(KeyCode.RightShift);

        var typed = new StringBuilder();

        // Characters are appended in SimulatedKeys order, not in the order they were pressed.
        foreach (KeyCode key in SimulatedKeys)
        {
            if (!SimulatedInput.GetKeyDown(key)) continue;

            // Example: C with Shift gives 'A' + 2 = 'C', and Alpha7 gives '0' + 7 = '7'; any other
            // key is punctuation, with Period as the last case.
            if (key >= KeyCode.A && key <= KeyCode.Z)
                typed.Append((char)((shift ? 'A' : 'a') + (key - KeyCode.A)));
            else if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
                typed.Append((char)('0' + (key - KeyCode.Alpha0)));
            else
                typed.Append(key == KeyCode.Backspace ? '\b'
                           : key == KeyCode.Space ? ' '
                           : key == KeyCode.Quote ? '\''
                           : key == KeyCode.Minus ? '-'
                           : '.');
        }

        return typed.ToString();
    }

    // One activation per frame, and none on the frame the window opens.
    private void Activate(Action action)
    {
        // The frame stamp drops any second activation in the same frame.
        if (!open || lastActivationFrame == Time.frameCount || Time.frameCount <= openedFrame) return;
        lastActivationFrame = Time.frameCount;
        action();
    }

    private void Type(char c, bool fromKeyboard)
    {
        // A disallowed character is dropped with no sound.
        if (!MemberNames.IsAllowed(c)) return;

        // A space is refused at the start of the name or after another space.
        bool doubledSpace = c == ' ' && (text.Length == 0 || text[text.Length - 1] == ' ');

        // When full, or on a refused space, the error sound plays. Example: the eighth letter is
        // appended and then the cursor moves to DONE; a ninth plays the error and moves the cursor
        // again.
        if (text.Length >= MaxLength || doubledSpace)
        {
            UiSounds.Error();
            if (text.Length >= MaxLength) ToDoneFromKeys();
            return;
        }

        text.Append(c);

        if (fromKeyboard) UiSounds.Cursor();
        RefreshField();
        Changed();

        if (text.Length >= MaxLength) ToDoneFromKeys();
    }

    private void ToDoneFromKeys()
    {
        // Acts only in keyboard mode; the pack gets RENAME_FULL instead of the cursor moving.
        if (!CursorModeService.IsKeyboardModeActive) return;

        if (packScreen != null) UiHost.FireAll("RENAME_FULL");
        else FieldCursorNavigator.Instance.ForceHover(doneButton, false);
    }

    private void Changed()
    {
        if (packScreen != null) UiHost.FireAll("RENAME_CHANGED");
    }

    private void RubOut(bool sound)
    {
        // Rubbing out an empty name only plays the error sound.
        if (text.Length == 0) { UiSounds.Error(); return; }

        text.Length--;
        if (sound) UiSounds.Cancel();

        RefreshField();
        Changed();
    }

    private void Done(bool fromKeyboard)
    {
        // Refuses a name that is empty after cleaning; the pack is sent RENAME_REFUSED, and the
        // built UI shakes the field instead.
        if (MemberNames.Clean(text.ToString()).Length == 0)
        {
            UiSounds.Error();
            if (packScreen != null) { UiHost.FireAll("RENAME_REFUSED"); return; }
            Shake();
            return;
        }

        if (fromKeyboard) UiSounds.Confirm();
        Close(true);
    }

    // Shakes the name field to refuse an empty name.
    private void Shake()
    {
        if (shake != null) StopCoroutine(shake);
        shake = StartCoroutine(ShakeField());
    }

    private IEnumerator ShakeField()
    {
        var rt = field.rectTransform;
        var home = rt.anchoredPosition;

        for (float t = 0f; t < 0.3f; t += Time.unscaledDeltaTime)
        {
            // Offset is sin(t*70)*10*(1 - t/0.3); at t=0.15 the peak is 5 units, fading to 0 at
            // 0.3 s, about 3.3 swings in all.
            rt.anchoredPosition = home + new Vector2(Mathf.Sin(t * 70f) * 10f * (1f - t / 0.3f), 0f);
            yield return null;
        }

        // Restores the exact start position once the shake ends.
        rt.anchoredPosition = home;
        shake = null;
    }

    private void RefreshField()
    {
        // With 0.4 s phases: at t=1.0, floor(2.5)=2 is even, so the cursor is lit; at t=1.3,
        // floor(3.25)=3, so it is dark.
        bool lit = Mathf.FloorToInt(Time.unscaledTime / BlinkSeconds) % 2 == 0;
        string now = text.ToString();

        if (now == shownField && lit == shownLit) return;
        shownField = now;
        shownLit = lit;

        // Monospaced, so the blinking underscore marks where the next letter
        // goes; the free slots after it are grey.
        var sb = new StringBuilder();
        sb.Append("<mspace=").Append(SlotEm.ToString(CultureInfo.InvariantCulture)).Append("em>");
        sb.Append(now);

        // Example: "Ann" leaves 5 slots, drawn as one blinking underscore and four grey ones; a
        // full name of 8 letters gets none.
        int rest = MaxLength - now.Length;
        if (rest > 0)
        {
            var cursorColor = NesWindow.CursorText;
            // In the dark phase the cursor is dimmed to 30% alpha, not removed, so the slot stays
            // visible.
            cursorColor.a = lit ? 1f : 0.3f;
            sb.Append("<color=#" + ColorUtility.ToHtmlStringRGBA(cursorColor) + ">_</color>");

            if (rest > 1) sb.Append("<color=#" + ColorUtility.ToHtmlStringRGB(NesWindow.Grey) + ">"
                                  + new string('_', rest - 1) + "</color>");
        }

        field.text = sb.ToString();
    }

    // Opens the UI pack's "rename" screen when one is registered.
    private bool PresentInPack()
    {
        // Cleared first, so a failed pack open falls back to the built UI.
        packScreen = null;

        var host = UiHost.Current;
        if (host == null || !host.HasScreen("rename")) return false;

        EventSystem.current?.SetSelectedGameObject(null);

        // Uses the same sorting order as the built canvas.
        var screen = MetaScreens.OpenModal("rename", SortingOrder);
        if (screen == null) return false;

        packScreen = screen;
        // If the pack screen closes itself while still current, this counts as a cancel.
        screen.Closed += () =>
        {
            if (packScreen == screen)
            {
                packScreen = null;
                Close(false);
            }
        };

        UiSounds.Open();
        return true;
    }

    // Grid navigation: left and right wrap within a row, up and down go to
    // the nearest cell of the next row.
    public bool TryRoute(IHoverTarget from, Vector2 direction, out IHoverTarget next)
    {
        // Anything that is not a grid button routes back to the first cell.
        next = grid[0][0];

        var fromButton = from as CodeUIButton;
        int r = fromButton != null ? grid.FindIndex(cells => cells.Contains(fromButton)) : -1;
        if (r < 0) return true;

        var row = grid[r];
        int i = row.IndexOf(fromButton);

        if (Mathf.Abs(direction.x) > Mathf.Abs(direction.y))
        {
            int step = direction.x > 0f ? 1 : -1;
            // Wraps within the row; example: right from M (index 12 of 13) gives (12+1+13)%13 = 0,
            // which is A.
            next = row[(i + step + row.Count) % row.Count];
            return true;
        }

        // Up moves to the row above and wraps. With five glyph rows plus the command row, up from
        // row 0 gives (0-1+6)%6 = 5, the command row.
        int to = (r + (direction.y > 0f ? -1 : 1) + grid.Count) % grid.Count;
        // All cells share one anchor, so their x positions can be compared directly. Example: down
        // from BACK at x=824 wraps to row 0, where 104+120c is nearest at c=6, which is G. On a
        // tie the first cell wins.
        float x = ((RectTransform)fromButton.transform).anchoredPosition.x;

        CodeUIButton nearest = null;
        float best = float.PositiveInfinity;
        foreach (var cell in grid[to])
        {
            float d = Mathf.Abs(((RectTransform)cell.transform).anchoredPosition.x - x);
            if (d < best) { best = d; nearest = cell; }
        }
        next = nearest;
        return true;
    }

    private void Fit()
    {
        float scale = 1f;

        // Only the handheld UI scales; otherwise the panel stays at 1.
        if (HandheldUi.Active)
        {
            float valid = Mathf.Min(
                Screen.width / CodeUIBuilder.ReferenceResolution.x,
                Screen.height / CodeUIBuilder.ReferenceResolution.y);

            // The screen width in reference units; the reference width is used if the screen
            // reports zero size.
            float virtualWidth = valid > 0f ? Screen.width / valid : CodeUIBuilder.ReferenceResolution.x;

            // Fill the screen width less a margin on either side, up to 1.25x.
            scale = Mathf.Min(1.25f, (virtualWidth - 2f * 44f) / Width);
        }

        panel.localScale = new Vector3(scale, scale, 1f);
    }

    private void EnsureBuilt()
    {
        // The canvas marks the UI as built, so later Opens reuse it.
        if (canvas != null) return;

        CodeUIBuilder.EnsureEventSystem();

        canvas = CodeUIBuilder.CreateCanvas(transform, "NameEntryCanvas", SortingOrder);
        canvas.gameObject.SetActive(false);

        var backdrop = CodeUIBuilder.CreatePanel(
            canvas.transform, "Backdrop", new Color(0f, 0f, 0f, 0.55f), true);
        CodeUIBuilder.AddHoverBlocker(backdrop.gameObject);

        var window = NesWindow.Create(canvas.transform, "Window");
        panel = window.rectTransform;
        CodeUIBuilder.Place(panel,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(Width, Height));

        const float nameWidth = 381.12f;
        // Portrait, a 32 gap and the name field are centred as one group: 128+32+381.12 = 541.12,
        // so left = (1648-541.12)/2 = 553.44.
        const float group = PortraitSize + 32f + nameWidth;
        float left = (Width - group) / 2f;
        const float headerMiddle = -Pad - HeaderHeight / 2f;

        portrait = CodeUIBuilder.CreatePanel(panel, "Portrait", Color.white, false);
        portrait.preserveAspect = true;
        CodeUIBuilder.Place(portrait.rectTransform,
            new Vector2(0f, 1f), new Vector2(0f, 0.5f),
            new Vector2(left, headerMiddle), new Vector2(PortraitSize, PortraitSize));

        field = CodeUIBuilder.CreateText(panel, "Name", string.Empty, FieldSize, Color.white,
            TextAlignmentOptions.Left);
        field.richText = true;
        field.textWrappingMode = TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(field.rectTransform,
            new Vector2(0f, 1f), new Vector2(0f, 0.5f),
            new Vector2(left + PortraitSize + 32f, headerMiddle), new Vector2(nameWidth, 88f));

        // -(44+150+28) = -222; the glyph rows hang below this line.
        float gridTop = -(Pad + HeaderHeight + GridGap);
        const float dividerY = 44f;

        const float gridHeight = 384f;
        var gridHolder = CodeUIBuilder.CreateRect(panel, "Grid");
        CodeUIBuilder.Place(gridHolder,
            new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(0f, gridTop + 14f), new Vector2(Width, gridHeight));
        NesWindow.AddDivider(gridHolder, dividerY);

        for (int r = 0; r < Rows.Length; r++)
        {
            var row = new List<CodeUIButton>();

            for (int c = 0; c < Rows[r].Length; c++)
            {
                char letter = Rows[r][c];
                // Cells are parented to the panel, not to gridHolder. Each loop iteration captures
                // its own letter, so each cell types its own glyph.
                var cell = CodeUIBuilder.CreateButton(
                    panel, "Letter " + letter, letter.ToString(),
                    new Vector2(PitchX, PitchY), LetterSize,
                    Color.clear, Color.clear, Color.white,
                    () => Activate(() => Type(letter, false)));

                // Column c is centred at 44+(c+0.5)*120, from 104 to 1544; row r is centred at
                // -222-(r+0.5)*74.
                CodeUIBuilder.Place((RectTransform)cell.transform,
                    new Vector2(0f, 1f), new Vector2(0.5f, 0.5f),
                    new Vector2(44f + (c + 0.5f) * PitchX, gridTop - (r + 0.5f) * PitchY),
                    new Vector2(PitchX, PitchY));

                row.Add(cell);
                cellsByLetter[letter] = cell;
            }

            grid.Add(row);
        }

        // -222 - 5*74 - 16 = -608, giving a commandsMiddle of -608 - 18 - 19 = -645.
        float commandsTop = gridTop - Rows.Length * PitchY - CommandGap;
        float commandsMiddle = commandsTop - 2f * 18f / 2f - 19f;

        // (1648-88)/3 = 520 per command slot.
        const float thirds = (Width - 2f * 44f) / 3f;

        CodeUIButton Command(string label, int slot, Action action)
        {
            // Every command goes through Activate, like the glyph cells.
            var button = CodeUIBuilder.CreateButton(panel, label, label,
                new Vector2(thirds, PitchY), CommandSize,
                Color.clear, Color.clear, Color.white,
                () => Activate(action));

            CodeUIBuilder.Place((RectTransform)button.transform,
                new Vector2(0f, 1f), new Vector2(0.5f, 0.5f),
                new Vector2(44f + (slot + 0.5f) * thirds, commandsMiddle),
                new Vector2(thirds, PitchY));

            return button;
        }

        spaceButton = Command("SPACE", 0, () => Type(' ', false));
        backButton = Command("BACK", 1, () => RubOut(false));
        doneButton = Command("DONE", 2, () => Done(false));

        // The command row.
        grid.Add(new List<CodeUIButton> { spaceButton, backButton, doneButton });

        // The hover targets follow grid order: glyph rows first, commands last.
        foreach (var row in grid) navTargets.AddRange(row);
    }

    /// <summary>
    /// One list per row of Rows, then the command row last; TryRoute relies on these indices.
    /// </summary>
    private readonly List<List<CodeUIButton>> grid = new List<List<CodeUIButton>>();
    private readonly Dictionary<char, CodeUIButton> cellsByLetter = new Dictionary<char, CodeUIButton>();
    private readonly List<MonoBehaviour> navTargets = new List<MonoBehaviour>();
    private readonly StringBuilder text = new StringBuilder();

    /// <summary>
    /// -1 means no frame has been recorded yet.
    /// </summary>
    private int openedFrame = -1;
    private int closedOnFrame = -1;
    private int lastActivationFrame = -1;
    private float cancelHeldSince = -1f;

    // The glyph grid: capitals, small letters, figures and punctuation.
    internal static readonly string[] Rows =
    {
        "ABCDEFGHIJKLM",
        "NOPQRSTUVWXYZ",
        "abcdefghijklm",
        "nopqrstuvwxyz",
        "0123456789'-."
    };

    // Seconds before a held Cancel starts repeating, and between repeats.
    private const float RepeatDelay = 0.4f;
    private const float RepeatEvery = 0.07f;

    // The cursor is lit for this long, then dark for as long.
    private const float BlinkSeconds = 24f / 60f;

    /// <summary>
    /// Caps the text and sets how many slots the field draws.
    /// </summary>
    private const int MaxLength = 8;
    /// <summary>
    /// Shared by the built canvas and the pack modal.
    /// </summary>
    private const int SortingOrder = 2400;
    private const float PitchX = 120f;
    private const float PitchY = 74f;
    private const float LetterSize = 52f;
    private const float CommandSize = 44f;
    private const float Pad = 44f;
    private const float HeaderHeight = 150f;
    private const float PortraitSize = 128f;
    private const float FieldSize = 72f;
    // The width of a name slot, in ems of the field's size.
    private const float SlotEm = 0.62f;
    private const float GridGap = 28f;
    private const float CommandGap = 16f;
    private const float Width = 1648f;
    private const float Height = 718f;
}
