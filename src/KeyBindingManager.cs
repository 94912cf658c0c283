using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Manages keyboard input bindings for the game.
/// Allows remapping controls at runtime with per-action key support.
/// </summary>
public class KeyBindingManager
{
    /// <summary>
    /// Set by Initialize; null until then, so static readers such as NavigationInputHelper treat a
    /// missing instance as no input.
    /// </summary>
    public static KeyBindingManager Instance { get; private set; }

    public const int KeySlot = 0;
    public const int AltKeySlot = 1;
    public const int ControllerSlot = 2;

    // Supports up to 3 keys per action.
    private Dictionary<GameAction, KeyCode[]> bindings = new Dictionary<GameAction, KeyCode[]>();

    // Fired after a remap changes any binding, after a reset, and when the
    // active gamepad family changes (so key texts can be rebuilt).
    public static event Action BindingsChanged;

    /// <summary>
    /// Static constructor, so the family-change hook is registered once per domain, not once per
    /// instance.
    /// </summary>
    static KeyBindingManager()
    {
        // A gamepad family switch changes no binding, but key texts show button glyphs, so
        // listeners still rebuild.
        GamepadInput.ActiveFamilyChanged += () => BindingsChanged?.Invoke();
    }

    // Built-in default bindings: keyboard, alternate keyboard and controller slot per action.
    private readonly Dictionary<GameAction, KeyCode[]> defaultBindings = new Dictionary<GameAction, KeyCode[]>
    {
        { GameAction.FieldMenu, new KeyCode[]{ KeyCode.Tab, KeyCode.None, KeyCode.JoystickButton7 } },
        { GameAction.ToggleMultiTarget, new KeyCode[]{ KeyCode.Tab, KeyCode.None, KeyCode.JoystickButton4 } },
        { GameAction.ToggleBattleSpeed, new KeyCode[]{ KeyCode.F, KeyCode.None, KeyCode.JoystickButton5 } },
        { GameAction.ToggleTickDisplay, new KeyCode[]{ KeyCode.C, KeyCode.None, KeyCode.JoystickButton6 } },
        { GameAction.ToggleFormation, new KeyCode[]{ KeyCode.R, KeyCode.None, KeyCode.JoystickButton5 } },
        { GameAction.ToggleStatusLock, new KeyCode[]{ KeyCode.G, KeyCode.None, KeyCode.JoystickButton2 } },
        { GameAction.ToggleKeyItemBarLock, new KeyCode[]{ KeyCode.L, KeyCode.None, KeyCode.JoystickButton8 } },
        { GameAction.NavigateUp, new KeyCode[]{ KeyCode.UpArrow, KeyCode.W, KeyCode.None } },
        { GameAction.NavigateDown, new KeyCode[]{ KeyCode.DownArrow, KeyCode.S, KeyCode.None } },
        { GameAction.NavigateLeft, new KeyCode[]{ KeyCode.LeftArrow, KeyCode.A, KeyCode.None } },
        { GameAction.NavigateRight, new KeyCode[]{ KeyCode.RightArrow, KeyCode.D, KeyCode.None } },
        { GameAction.Confirm, new KeyCode[]{ KeyCode.Return, KeyCode.E, KeyCode.JoystickButton0 } },
        { GameAction.Cancel, new KeyCode[]{ KeyCode.Q, KeyCode.Escape, KeyCode.JoystickButton1 } },
        { GameAction.OpenCombatLog, new KeyCode[]{ KeyCode.J, KeyCode.None, KeyCode.JoystickButton3 } },
        { GameAction.PreviousMember, new KeyCode[]{ KeyCode.Z, KeyCode.PageUp, KeyCode.JoystickButton4 } },
        { GameAction.NextMember, new KeyCode[]{ KeyCode.X, KeyCode.PageDown, KeyCode.JoystickButton5 } },
        { GameAction.ViewMap, new KeyCode[]{ KeyCode.M, KeyCode.None, KeyCode.JoystickButton6 } },
        { GameAction.TakeAll, new KeyCode[]{ KeyCode.T, KeyCode.None, KeyCode.JoystickButton2 } },
        { GameAction.ToggleAutoBattle, new KeyCode[]{ KeyCode.B, KeyCode.None, KeyCode.JoystickButton9 } },
    };

    // The current baseline: built-in defaults overlaid with the shipped settings file.
    // Key *changes* live in the player profile.
    private Dictionary<GameAction, KeyCode[]> baseBindings = new Dictionary<GameAction, KeyCode[]>();

    /// <summary>
    /// Maps an action to the single frame on which its injected press counts; older entries simply
    /// stop matching.
    /// </summary>
    private readonly Dictionary<GameAction, int> injectedPressFrames = new Dictionary<GameAction, int>();
    private readonly HashSet<GameAction> injectedHolds = new HashSet<GameAction>();

    /// <summary>
    /// Read-only baseline file under streaming assets; the game never writes it.
    /// </summary>
    private string basePath
    {
        get { return Path.Combine(Application.streamingAssetsPath, "Settings/keybindings.json"); }
    }

    public void Initialize()
    {
        // Instance is published before loading, so it is already set if LoadBindings throws part
        // way.
        Instance = this;
        LoadBindings();
    }

    /// <summary>Number of open modal readers (see <see cref="ReadAsModal"/>). While
    /// positive, overlays that normally block game keys don't block them.</summary>
    private static int modalReadDepth;

    // Game actions don't fire while the debug console is open, while a key is being
    // captured, or while a blocking overlay is shown (unless a modal reader is active).
    private static bool KeysBlocked
    {
        // Precedence: && binds tighter than ||, so the console and capture always block, and a
        // modal reader only lifts the overlay checks.
        get { return (DebugConsole.Instance != null && DebugConsole.Instance.isOpen)
                || IsCapturing
                || modalReadDepth == 0 && (TutorialTips.BlocksInput
                                           || NameEntryWindow.BlocksInput
                                           || ActTitleCard.BlocksInput
                                           || ScenePlayer.BlocksInput); }
    }

    // While the naming window captures typing, keys that serve as text entry are
    // not treated as game actions.
    private static bool IsTypingKey(KeyCode key)
    {
        // Printable characters (32-127), keypad keys, and Backspace, Return and Escape.
        return (key >= KeyCode.Space && key <= KeyCode.Delete)
            || (key >= KeyCode.Keypad0 && key <= KeyCode.KeypadEquals)
            || key == KeyCode.Backspace
            || key == KeyCode.Return
            || key == KeyCode.Escape;
    }

    /// <summary>
    /// Return, Escape and Backspace count as typing keys, so while the naming window captures
    /// typing, Confirm and Cancel on those keys are skipped too.
    /// </summary>
    private static bool SkipsKey(KeyCode key)
    {
        return NameEntryWindow.CapturesTyping && IsTypingKey(key);
    }

    // Key-capture mode: the options rebind panel polls every key while a row waits for
    // input. Gameplay must not also act on that press, so game actions are blocked while
    // capturing and on the frame capture ended.
    public static bool IsCapturing { get { return capturing || captureEndedFrame == Time.frameCount; } }
    /// <summary>
    /// True from BeginCapture until EndCapture; IsCapturing also covers the frame capture ended.
    /// </summary>
    private static bool capturing;

    // Last frame capture ended; -1 if capture has never ended.
    private static int captureEndedFrame = -1;

    /// <summary>
    /// Repeated calls are harmless; there is no nesting count, one EndCapture ends capture.
    /// </summary>
    public static void BeginCapture() { capturing = true; }

    // Called when a rebind ends — by binding or by Escape.
    public static void EndCapture()
    {
        // Ignoring an EndCapture without a capture keeps it from stamping captureEndedFrame and
        // blocking a frame of input.
        if (!capturing) return;
        capturing = false;
        captureEndedFrame = Time.frameCount;
    }

    /// <summary>Declares "I read action presses as modal input": while the returned
    /// scope is held (in a using block), blocking overlays no longer suppress game
    /// actions.</summary>
    public static ModalReadScope ReadAsModal(bool allow = true) { return new ModalReadScope(allow); }

    /// <summary>
    /// A readonly struct, so a default-constructed scope has counted false and its Dispose never
    /// decrements the depth.
    /// </summary>
    public readonly struct ModalReadScope : IDisposable
    {
        private readonly bool counted;
        /// <summary>
        /// With allow false the scope is a no-op, letting callers write one using block whether or
        /// not they want modal reading.
        /// </summary>
        public ModalReadScope(bool allow) { counted = allow; if (allow) ++modalReadDepth; }
        public void Dispose() { if (counted) --modalReadDepth; }
    }

    /// <summary>Returns the slot keys for an action. If unbound, returns all-None.</summary>
    public KeyCode[] GetKeys(GameAction action)
    {
        // A fresh array for unbound actions, so callers may modify it; a bound array is the live
        // one and must be cloned before editing.
        return bindings.TryGetValue(action, out KeyCode[] keys) ? keys : new KeyCode[3];
    }

    public KeyCode GetKey(GameAction action, int slot)
    {
        KeyCode[] keys = GetKeys(action);
        return slot >= 0 && slot < keys.Length ? keys[slot] : KeyCode.None;
    }

    public KeyCode GetDefaultKey(GameAction action, int slot)
    {
        // Reads the baseline (defaults plus settings file), not the built-in table, so reset
        // targets match what ResetToDefaults restores.
        if (!baseBindings.TryGetValue(action, out KeyCode[] keys) || slot < 0 || slot >= keys.Length)
            return KeyCode.None;
        return keys[slot];
    }

    public void SetKey(GameAction action, int slot, KeyCode key)
    {
        // Only slots 0 to 2 are valid; anything else is silently ignored.
        if (slot < 0 || slot > ControllerSlot) return;
        // Cloned so the stored array is replaced rather than mutated, keeping baseBindings and any
        // caller-held array unaffected.
        KeyCode[] keys = (KeyCode[]) GetKeys(action).Clone();
        if (keys.Length < 3) Array.Resize(ref keys, 3);
        // Skipping an equal key avoids a profile write and a BindingsChanged event.
        if (keys[slot] == key) return;  // already bound; don't write needlessly
        keys[slot] = key;
        bindings[action] = keys;
        SaveOverrides();
    }

    /// <summary>Compatibility: assigns the keyboard and alternate-keyboard slots, preserving a gamepad slot if present.</summary>
    public void SetKeys(GameAction action, KeyCode primary, KeyCode secondary)
    {
        KeyCode[] existing = GetKeys(action);
        // Gamepad slot carried over; missing one becomes None.
        bindings[action] = new KeyCode[]{ primary, secondary, existing.Length > ControllerSlot ? existing[ControllerSlot] : KeyCode.None };
        SaveOverrides();
    }

    /// <summary>Reverts every binding to the baseline, and discards any profile key changes.</summary>
    public void ResetToDefaults()
    {
        // Clone, so later edits to bindings never alter the baseline.
        bindings = Clone(baseBindings);
        // Clearing the profile overlay means the next load also yields the baseline.
        ProfileService.SetKeyBindings(null);
        BindingsChanged?.Invoke();
    }

    /// <summary>True when the key bindings differ from the baseline.</summary>
    public bool HasRebinds
    {
        get
        {
            foreach (KeyValuePair<GameAction, KeyCode[]> pair in bindings)
            {
                // An action missing from the baseline counts as a rebind.
                if (!baseBindings.TryGetValue(pair.Key, out KeyCode[] baseKeys)) return true;
                if (!SameKeys(baseKeys, pair.Value)) return true;
            }
            return false;
        }
    }

    // IsPressed fires when any bound key goes down. IsPressedIgnoringKeysOf is for
    // callers reading two actions that could share a key — e.g. Cancel vs PreviousMember
    // — so a shared key doesn't fire both at once.
    /// <summary>Pressed this frame, unless keys are blocked; an injected press always counts.</summary>
    public bool IsPressed(GameAction action)
    {
        // Block check first: an injected press is still refused while keys are blocked, despite
        // the summary.
        if (KeysBlocked) return false;
        // Injected presses bypass the bindings, so they fire even for an action with no keys.
        if (IsInjectedPress(action)) return true;
        bool pressed = false;
        if (bindings.TryGetValue(action, out KeyCode[] keys))
            foreach (KeyCode key in keys)
                if (!SkipsKey(key) && GamepadInput.GetKeyDown(key)) { pressed = true; break; }
        return pressed;
    }

    public bool IsPressedIgnoringKeysOf(GameAction action, GameAction other)
    {
        if (KeysBlocked) return false;
        if (IsInjectedPress(action)) return true;
        if (!bindings.TryGetValue(action, out KeyCode[] keys)) return false;
        // otherKeys stays null when the other action is unbound; then no key is excluded.
        bindings.TryGetValue(other, out KeyCode[] otherKeys);
        foreach (KeyCode key in keys)
            if (key != KeyCode.None && !SkipsKey(key) && GamepadInput.GetKeyDown(key))
                if (otherKeys == null || Array.IndexOf(otherKeys, key) < 0) return true;
        return false;
    }

    public bool IsHeld(GameAction action)
    {
        if (KeysBlocked) return false;
        if (IsInjectedHeld(action)) return true;
        if (bindings.TryGetValue(action, out KeyCode[] keys))
            foreach (KeyCode key in keys) if (key != KeyCode.None && !SkipsKey(key) && GamepadInput.GetKey(key)) return true;
        return false;
    }

    /// <summary>Injects a press of the action, seen on the next frame only.
    /// Injected presses are not suppressed by KeysBlocked.</summary>
    public void InjectPress(GameAction action)
    {
        // Plus one because the press should be seen on the following frame, not the current one.
        injectedPressFrames[action] = Time.frameCount + 1;
    }

    /// <summary>Injected HELD state. Starting a hold also injects a press;
    /// the hold lasts until released. Exposed through
    /// <see cref="IsInjectedHeld"/>.</summary>
    public void InjectHold(GameAction action, bool held)
    {
        // The press is injected only when the hold starts, so re-holding an already held action
        // gives no new press.
        if (held) { if (injectedHolds.Add(action)) InjectPress(action); }
        else injectedHolds.Remove(action);
    }

    private bool IsInjectedPress(GameAction action)
    {
        // Exact frame match, so a press that was missed on its frame is never seen later.
        return injectedPressFrames.TryGetValue(action, out int frame)
            && frame == Time.frameCount;
    }

    public bool IsInjectedHeld(GameAction action)
    {
        // Also true on the frame of a lone injected press, so KeysReleased sees that press as
        // still down.
        return injectedHolds.Contains(action) || IsInjectedPress(action);
    }

    /// <summary>True while any injected hold is active or an injected press falls on this frame.</summary>
    public bool HasInjectedInput
    {
        get
        {
            if (injectedHolds.Count > 0) return true;
            int frame = Time.frameCount;
            foreach (int f in injectedPressFrames.Values) if (f == frame) return true;
            return false;
        }
    }

    // The baseline is the built-in defaults overlaid with Settings/keybindings.json from
    // streaming assets; the game never creates or rewrites that file, and unreadable
    // content is logged while the built-in defaults stay in effect. Key changes are a
    // SPARSE overlay kept in the player profile: only actions that differ from the
    // baseline are stored.
    private void LoadBindings()
    {
        // Rebuilt from the built-in table each load so a removed settings entry falls back to the
        // default.
        baseBindings = Clone(defaultBindings);
        if (File.Exists(basePath))
        {
            try
            {
                // A null result from an empty file is accepted by Overlay as no changes.
                Overlay(baseBindings, JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(basePath)));
            }
            catch (Exception e)
            {
                // A bad file must not kill menu/battle input — the embedded
                // defaults stay in effect, and the log is the report.
                Debug.LogError("[KeyBindingManager] Unreadable " + basePath + "; using the built-in bindings. " + e.Message);
            }
        }
        // Profile changes are overlaid on a copy, never on baseBindings.
        bindings = Clone(baseBindings);
        Overlay(bindings, ProfileService.KeyBindings);
    }

    /// <summary>
    /// Unknown action names and null lists are skipped; unparsable key names leave that slot
    /// unchanged; slots past 3 are ignored.
    /// </summary>
    private static void Overlay(Dictionary<GameAction, KeyCode[]> target, IReadOnlyDictionary<string, string[]> raw)
    {
        if (raw == null) return;
        foreach (KeyValuePair<string, string[]> pair in raw)
        {
            if (pair.Value == null || !Enum.TryParse(pair.Key, out GameAction action)) continue;
            // Actions absent from target start as all-None, so a partial list leaves the other
            // slots None.
            KeyCode[] keys = target.TryGetValue(action, out KeyCode[] existing) ? (KeyCode[]) existing.Clone() : new KeyCode[3];
            for (int slot = 0; slot < 3 && slot < pair.Value.Length; slot++)
                if (Enum.TryParse(pair.Value[slot], out KeyCode key)) keys[slot] = key;
            target[action] = keys;
        }
    }

    /// <summary>
    /// Stores only actions that differ from the baseline; an empty result clears the profile entry
    /// with null.
    /// </summary>
    private void SaveOverrides()
    {
        var overrides = new Dictionary<string, string[]>();
        foreach (KeyValuePair<GameAction, KeyCode[]> pair in bindings)
        {
            if (!baseBindings.TryGetValue(pair.Key, out KeyCode[] baseKeys) || !SameKeys(baseKeys, pair.Value))
                overrides[pair.Key.ToString()] = Array.ConvertAll(pair.Value, key => key.ToString());
        }
        ProfileService.SetKeyBindings(overrides.Count > 0 ? overrides : null);
        // Now the profile's override is authoritative — rebuild key texts etc
        BindingsChanged?.Invoke();
    }

    /// <summary>
    /// Shorter arrays are padded with None, so [Tab] equals [Tab, None, None].
    /// </summary>
    private static bool SameKeys(KeyCode[] a, KeyCode[] b)
    {
        for (int slot = 0; slot < 3; slot++)
            if ((slot < a.Length ? a[slot] : KeyCode.None) != (slot < b.Length ? b[slot] : KeyCode.None)) return false;
        return true;
    }

    /// <summary>
    /// Deep copy: each key array is cloned so the two dictionaries never share arrays.
    /// </summary>
    private static Dictionary<GameAction, KeyCode[]> Clone(Dictionary<GameAction, KeyCode[]> source)
    {
        var copy = new Dictionary<GameAction, KeyCode[]>();
        foreach (KeyValuePair<GameAction, KeyCode[]> pair in source)
            copy[pair.Key] = (KeyCode[]) pair.Value.Clone();
        return copy;
    }

    public enum GameAction
    {
        FieldMenu,
        ToggleMultiTarget,
        ToggleBattleSpeed,
        ToggleTickDisplay,
        ToggleFormation,
        ToggleStatusLock,
        ToggleKeyItemBarLock,
        NavigateUp,
        NavigateDown,
        NavigateLeft,
        NavigateRight,
        Confirm,
        Cancel,
        OpenCombatLog,
        PreviousMember,
        NextMember,
        ViewMap,
        TakeAll,
        ToggleAutoBattle,
    }
}
