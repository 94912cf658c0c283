using System;
using UnityEngine;

/// <summary>
/// Controller input that reads every connected pad and tracks which button layout is in use, so prompts can name the right buttons.
///
/// Each pad's axes are read through its own axes in the project's InputManager (Joy1Axis1 to Joy8Axis8).
/// </summary>
public static class GamepadInput
{
    /// <summary>The button and axis layouts there are names for.</summary>
    public enum Family { Xbox, PlayStation }

    /// <summary>What the prompt names: follow the pad in hand, or always one look.</summary>
    public enum IconStyle { Auto, Xbox, PlayStation }

    private enum Stick { Left, Right, DPad }

    /// <summary>
    /// One-based Unity axis numbers per stick, as used in the Joy{n}Axis{m} names.
    /// </summary>
    private readonly struct AxisLayout
    {
        public readonly int LeftX;
        public readonly int LeftY;
        public readonly int RightX;
        public readonly int RightY;
        public readonly int DPadX;
        public readonly int DPadY;

        public AxisLayout(int leftX, int leftY, int rightX, int rightY, int dPadX, int dPadY)
        {
            LeftX = leftX;
            LeftY = leftY;
            RightX = rightX;
            RightY = rightY;
            DPadX = dPadX;
            DPadY = dPadY;
        }
    }

    private const int MaxPads = 8;
    private const int ButtonCount = 20;
    private const int AxisCount = 8;
    private const float RescanSeconds = 1f;
    private const float StickDeadzone = 0.19f;
    private const float DPadDeadzone = 0.3f;
    /// <summary>
    /// Pad buttons here use the any-pad KeyCodes JoystickButton0 to 19; per-pad codes are only used
    /// for reading.
    /// </summary>
    private const KeyCode PadBase = KeyCode.JoystickButton0;
    private const KeyCode PadLastButton = KeyCode.JoystickButton19;

    private static int padCount;
    private static float nextScanTime;
    private static bool axesUnavailable;
    private static bool used;
    private static Family usedFamily;
    private static IconStyle? sessionIcons;

    public static Family ActiveFamily { get { Scan(); return ActiveFamilyNoScan(); } }

    /// <summary>
    /// Fires when the layout to show has changed: on a pad of another layout going into use, on the prompt setting changing, or when the pads change.
    /// </summary>
    public static event Action ActiveFamilyChanged;

    public static IconStyle Icons
    {
        get
        {
            if (sessionIcons.HasValue) return sessionIcons.Value;
            // A session choice wins, then the profile, then master settings; unknown or missing
            // ids fall through to Auto.
            return ParseIcons(ProfileService.ControllerIcons)
                ?? ParseIcons(MasterSettings.Instance?.gameplayOptions?.controllerIcons) ?? IconStyle.Auto;
        }
    }

    public static void SetIcons(IconStyle icons)
    {
        // Read before the change so the event fires only when the prompt's layout really moves.
        var before = PromptFamily;
        sessionIcons = icons;
        ProfileService.SetControllerIcons(IconsId(icons));

        if (PromptFamily != before) ActiveFamilyChanged?.Invoke();
    }

    /// <summary>The layout whose names the prompt uses: the chosen one, or the active one on Auto.</summary>
    public static Family PromptFamily => Icons switch
    {
        IconStyle.Xbox => Family.Xbox,
        IconStyle.PlayStation => Family.PlayStation,
        _ => ActiveFamily
    };

    public static string IconsId(IconStyle icons) => icons switch
    {
        IconStyle.Xbox => "xbox",
        IconStyle.PlayStation => "playstation",
        _ => "auto"
    };

    private static IconStyle? ParseIcons(string id) => id?.Trim().ToLowerInvariant() switch
    {
        "auto" => IconStyle.Auto,
        "xbox" => IconStyle.Xbox,
        "playstation" => IconStyle.PlayStation,
        _ => null
    };

    /// <summary>Input.GetKey with a pad's buttons going through its layout; the simulation first.</summary>
    public static bool GetKey(KeyCode key)
    {
        if (SimulatedInput.GetKey(key)) return true;
        // The key's offset from PadBase is an Xbox-order index, such as JoystickButton1 giving 1.
        return IsPadButton(key) ? ReadButton(key - PadBase, down: false) : Input.GetKey(key);
    }

    /// <summary>Input.GetKeyDown with a pad's buttons going through its layout; the simulation first.</summary>
    public static bool GetKeyDown(KeyCode key)
    {
        if (SimulatedInput.GetKeyDown(key)) return true;
        return IsPadButton(key) ? ReadButton(key - PadBase, down: true) : Input.GetKeyDown(key);
    }

    public static bool IsPadButton(KeyCode key) => key >= PadBase && key <= PadLastButton;

    /// <summary>
    /// The pad button pressed this frame, in the Xbox numbering, for a key the player is about to bind; null when none is.
    /// </summary>
    public static KeyCode? ReadPressedButton()
    {
        Scan();
        // The first pad with a pressed button wins; buttons that have no Xbox-order match give -1
        // and are skipped.
        for (int pad = 0; pad < padCount; pad++)
            for (int button = 0; button < ButtonCount; button++)
                if (Input.GetKeyDown(padButtons[pad, button])
                    && ToButton(padFamilies[pad], button) is int at && at >= 0)
                {
                    MarkUsed(pad);
                    return PadBase + at;
                }

        return null;
    }

    /// <summary>Whether any button is held or any stick or D-pad axis is off the deadzone, on the simulation or any pad.</summary>
    public static bool AnyInput(float deadzone)
    {
        Scan();
        if (SimulatedInput.AnyPadInput(deadzone)) { MarkUsed(SimulatedInput.PadFamily); return true; }

        for (int pad = 0; pad < padCount; pad++)
        {
            bool touched = false;

            // Buttons are checked first; axes are only read when no button is held.
            for (int button = 0; button < ButtonCount && !touched; button++)
                touched = Input.GetKey(padButtons[pad, button]);

            if (!touched)
            {
                var axes = AxesOf(padFamilies[pad]);
                touched = Mathf.Abs(RawAxis(pad, axes.LeftX)) > deadzone
                    || Mathf.Abs(RawAxis(pad, axes.LeftY)) > deadzone
                    || Mathf.Abs(RawAxis(pad, axes.RightX)) > deadzone
                    || Mathf.Abs(RawAxis(pad, axes.RightY)) > deadzone
                    || Mathf.Abs(RawAxis(pad, axes.DPadX)) > deadzone
                    || Mathf.Abs(RawAxis(pad, axes.DPadY)) > deadzone;
            }

            if (touched) { MarkUsed(pad); return true; }
        }

        return false;
    }

    /// <summary>
    /// The prompt layout's name for a pad button, "Button n" past the named ones, or <c>null</c> for a key that is not a pad button.
    /// </summary>
    public static string ButtonName(KeyCode key)
    {
        if (!IsPadButton(key)) return null;

        // Names past the table, like Xbox button 12, come out as "Button 12".
        int button = key - PadBase, last = (PromptFamily == Family.PlayStation ? PlayStationNames : XboxNames).Length;
        return button < last ? (PromptFamily == Family.PlayStation ? PlayStationNames : XboxNames)[button] : $"Button {button}";
    }

    // Buttons are asked for in Xbox order; a PlayStation pad's are looked up at its own physical numbers.
    private static bool ReadButton(int button, bool down)
    {
        Scan();
        for (int pad = 0; pad < padCount; pad++)
        {
            // Xbox-order buttons 15 to 19 have no PlayStation button and are skipped for those
            // pads.
            if (!(ToPhysical(padFamilies[pad], button) is int at) || at < 0) continue;
            var key = padButtons[pad, at];
            if (down ? Input.GetKeyDown(key) : Input.GetKey(key)) return true;
        }
        return false;
    }

    // A PlayStation pad's physical button for each Xbox-order button, -1 where there is none, and the other way round.
    private static readonly int[] PlayStationButtons =
        { 1, 2, 0, 3, 4, 5, 8, 9, 10, 11, 6, 7, 12, 13, 14, -1, -1, -1, -1, -1 };
    /// <summary>
    /// Built in the static initializer, after PlayStationButtons since it is declared earlier.
    /// </summary>
    private static readonly int[] PlayStationButtonsInverse = Invert(PlayStationButtons);
    private static readonly string[] XboxNames =
        { "A", "B", "X", "Y", "LB", "RB", "View", "Menu", "L3", "R3" };
    private static readonly string[] PlayStationNames =
        { "Cross", "Circle", "Square", "Triangle", "L1", "R1", "Create", "Options", "L3", "R3", "L2", "R2", "PS", "Touchpad", "Mute" };

    internal static int ToPhysical(Family family, int button) =>
        family == Family.PlayStation ? PlayStationButtons[button] : button;

    internal static int ToButton(Family family, int physical) =>
        family == Family.PlayStation ? PlayStationButtonsInverse[physical] : physical;

    /// <remarks>
    /// The strongest reading of the simulation and every pad, each pad read through its own layout's axes.
    /// </remarks>
    public static Vector2 LeftStick => Strongest(Stick.Left);

    public static Vector2 RightStick => Strongest(Stick.Right);

    public static Vector2 DPad => Strongest(Stick.DPad);

    private static Vector2 Strongest(Stick stick)
    {
        Scan();
        // The simulated value is the starting best, so a real pad only wins when its reading is
        // stronger.
        var best = stick switch { Stick.Left => SimulatedInput.LeftStick, Stick.Right => SimulatedInput.RightStick, _ => SimulatedInput.DPad };

        for (int pad = 0; pad < padCount; pad++)
        {
            var axes = AxesOf(padFamilies[pad]);
            var value = stick switch
            {
                Stick.Left => new Vector2(Dead(RawAxis(pad, axes.LeftX), StickDeadzone), -Dead(RawAxis(pad, axes.LeftY), StickDeadzone)),
                Stick.Right => new Vector2(Dead(RawAxis(pad, axes.RightX), StickDeadzone), -Dead(RawAxis(pad, axes.RightY), StickDeadzone)),
                _ => new Vector2(Dead(RawAxis(pad, axes.DPadX), DPadDeadzone), Dead(RawAxis(pad, axes.DPadY), DPadDeadzone))};

            if (value.sqrMagnitude > best.sqrMagnitude) best = value;
        }
        return best;
    }

    // Zero inside the deadzone; past it the value is rescaled so it still reaches one.
    private static float Dead(float value, float deadzone)
    {
        var magnitude = Mathf.Abs(value);
        return magnitude <= deadzone ? 0f
            : Mathf.Sign(value) * Mathf.Min(1f, (magnitude - deadzone) / (1f - deadzone));
    }

    private static AxisLayout AxesOf(Family family) => family switch
    {
        Family.PlayStation => PlayStationAxes,
        _ => XboxAxes
    };

    private static float RawAxis(int pad, int axis)
    {
        // After the first missing axis every axis reads zero for the rest of the session.
        if (axesUnavailable) return 0f;

        // Axis numbers are one-based; the table is zero-based, so axis 1 is stored at index 0.
        try { return Input.GetAxisRaw(padAxes[pad, axis - 1]); }
        catch (ArgumentException)
        {
            // Logged once: axes are defined in ProjectSettings/InputManager.asset, and the buttons do not need them.
            axesUnavailable = true;
            Debug.LogError($"[GamepadInput] {padAxes[pad, axis - 1]} is missing from ProjectSettings/InputManager.asset; controller sticks and D-pad are off.");
            return 0f;
        }
    }

    /// <remarks>
    /// How a pad's buttons are laid out, read off its name: a PlayStation pad names itself "DualSense", "DualShock" or plain "Wireless Controller".
    /// Only on Windows is a pad read as PlayStation; everywhere else, and for any other name, Xbox is the default.
    /// </remarks>
    public static Family FamilyOf(string name)
    {
        if (string.IsNullOrEmpty(name)) return Family.Xbox;

        if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
            return Family.Xbox;

        var lower = name.Trim().ToLowerInvariant();
        return lower.Contains("dualsense") || lower.Contains("dualshock") || lower == "wireless controller"
            ? Family.PlayStation : Family.Xbox;
    }

    // Scanned at most once a frame and once a second, so a pad switched on mid-session is picked up.
    private static void Scan()
    {
        // Both guards go before the timer, so several callers in one frame cost one check.
        if (Time.frameCount == scannedFrame) return;
        scannedFrame = Time.frameCount;

        if (Time.unscaledTime < nextScanTime) return;
        nextScanTime = Time.unscaledTime + RescanSeconds;

        var names = Input.GetJoystickNames();
        // Unchanged names leave pad families and the used layout as they were.
        if (SameNames(names, padNames)) return;

        var before = ActiveFamilyNoScan();
        padNames = names;
        // More than eight pads are ignored, since button and axis tables hold eight.
        padCount = Mathf.Min(names.Length, MaxPads);
        for (int pad = 0; pad < padCount; pad++)
        {
            padFamilies[pad] = FamilyOf(names[pad]);
            // Empty names mark disconnected slots; they stay counted but log nothing.
            if (!string.IsNullOrEmpty(names[pad])) Debug.Log($"[GamepadInput] Pad {pad + 1}: \"{names[pad]}\", {padFamilies[pad]} layout.");
        }

        if (ActiveFamilyNoScan() != before) ActiveFamilyChanged?.Invoke();
    }

    // The layout last used; before any use, the first named pad's; with no pad, Xbox.
    private static Family ActiveFamilyNoScan()
    {
        if (used) return usedFamily;

        for (int pad = 0; pad < padCount; pad++)
            if (!string.IsNullOrEmpty(padNames[pad])) return padFamilies[pad];
        return Family.Xbox;
    }

    // The layout in use follows the pad that gave input.
    private static void MarkUsed(int pad) => MarkUsed(padFamilies[pad]);

    private static void MarkUsed(Family family)
    {
        var before = ActiveFamilyNoScan();
        used = true;
        usedFamily = family;
        if (usedFamily != before) ActiveFamilyChanged?.Invoke();
    }

    /// <summary>For <see cref="SimulatedInput"/>: a simulated press moves the layout in use as a real one does.</summary>
    public static void SimulateUse(Family family) => MarkUsed(family);

    private static bool SameNames(string[] a, string[] b)
    {
        if (a.Length != b.Length) return false;

        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;

        return true;
    }

    // Physical button -> Xbox-order button; -1 where there is none.
    private static int[] Invert(int[] map)
    {
        var inverse = new int[ButtonCount];
        for (int i = 0; i < inverse.Length; i++) inverse[i] = -1;
        // Each physical index in the map must be below ButtonCount.
        for (int i = 0; i < map.Length; i++) if (map[i] >= 0) inverse[map[i]] = i;
        return inverse;
    }

    private static KeyCode[,] BuildPadButtons()
    {
        var buttons = new KeyCode[MaxPads, ButtonCount];
        for (int pad = 0; pad < MaxPads; pad++)
            for (int button = 0; button < ButtonCount; button++)
                buttons[pad, button] = (KeyCode)Enum.Parse(typeof(KeyCode), $"Joystick{pad + 1}Button{button}");
        return buttons;
    }

    private static string[,] BuildPadAxes()
    {
        var axes = new string[MaxPads, AxisCount];
        for (int pad = 0; pad < MaxPads; pad++)
            for (int axis = 0; axis < AxisCount; axis++)
                axes[pad, axis] = $"Joy{pad + 1}Axis{axis + 1}";
        return axes;
    }

    /// <summary>A readout of the layouts, each pad's name, axes and held buttons, and the sticks: for a controller test screen.</summary>
    public static string Describe()
    {
        // The timer and frame marker are reset so the readout always rescans.
        nextScanTime = 0;
        scannedFrame = -1;
        Scan();

        var text = new System.Text.StringBuilder();
        text.Append($"Active layout: {ActiveFamily}. Prompts: {PromptFamily} (Controller Icons {Icons}). {padCount} pad slot(s).");

        for (int pad = 0; pad < padCount; pad++)
        {
            text.Append($"\nPad {pad + 1}: \"{padNames[pad]}\" ({padFamilies[pad]})\n  axes");
            for (int axis = 1; axis <= AxisCount; axis++) text.Append($" {axis}:{RawAxis(pad, axis):+0.00;-0.00}");

            text.Append("\n  held");
            bool any = false;
            for (int button = 0; button < ButtonCount; button++)
                if (Input.GetKey(padButtons[pad, button]))
                {
                    int named = ToButton(padFamilies[pad], button);
                    text.Append($" {button}{(named >= 0 && named != button ? $"(as {named})" : string.Empty)}");
                    any = true;
                }
            if (!any) text.Append(" nothing");
        }

        var left = LeftStick;
        var right = RightStick;
        var dpad = DPad;
        text.Append($"\nLeft {left:F2}  Right {right:F2}  D-pad {dpad:F2}");
        return text.ToString();
    }

    /// <summary>
    /// The layout tables are declared after the arrays, but none is read until runtime.
    /// </summary>
    private static readonly AxisLayout XboxAxes = new AxisLayout(1, 2, 4, 5, 6, 7);
    private static readonly AxisLayout PlayStationAxes = new AxisLayout(1, 2, 3, 6, 7, 8);

    private static readonly KeyCode[,] padButtons = BuildPadButtons();
    private static readonly string[,] padAxes = BuildPadAxes();
    private static readonly Family[] padFamilies = new Family[MaxPads];
    private static string[] padNames = Array.Empty<string>();
    private static int scannedFrame = -1;
}
