using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-frame table of simulated input: held keys with their press/release
/// frames, plus simulated left stick, right stick and D-pad values.
/// A key held or released becomes visible on the next frame; its down/up
/// edge is reported on exactly that frame.
/// </summary>
public static class SimulatedInput
{
    /// <summary>
    /// A key counts only while held; downFrame on its own never reports a press.
    /// </summary>
    private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
    private static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
    private static readonly Dictionary<KeyCode, int> upFrame = new Dictionary<KeyCode, int>();
    private static Vector2 leftStick, rightStick, dPad;

    public static bool Active
    {
        get { return held.Count > 0 || leftStick != Vector2.zero || rightStick != Vector2.zero || dPad != Vector2.zero; }
    }

    public static void Hold(KeyCode key)
    {
        key = AnyPad(key);
        // A second Hold of a held key keeps the original down frame.
        if (held.Add(key)) downFrame[key] = Time.frameCount + 1;
    }
    public static void Release(KeyCode key)
    {
        key = AnyPad(key);
        // upFrame is set only if the key was held, so releasing an unheld key gives no up edge.
        if (held.Remove(key)) upFrame[key] = Time.frameCount + 1;
        downFrame.Remove(key);
    }
    // A pad's own button (Joystick1Button0 and on, twenty to a pad) is held as the any-pad
    // button that it reads as too.
    private static KeyCode AnyPad(KeyCode key) =>
        key >= KeyCode.Joystick1Button0 && key <= KeyCode.Joystick8Button19
            ? KeyCode.JoystickButton0 + (key - KeyCode.Joystick1Button0) % 20 : key;
    public static void SetLeftStick(Vector2 value) { leftStick = value; }
    public static void SetRightStick(Vector2 value) { rightStick = value; }
    public static void SetDPad(Vector2 value) { dPad = value; }

    public static void ReleaseAll()
    {
        held.Clear();
        downFrame.Clear();
        upFrame.Clear();
        leftStick = rightStick = dPad = Vector2.zero;
    }

    public static bool GetKey(KeyCode key)
    {
        // Held from its down frame on; the frame Hold is called, the key is not yet down.
        return held.Contains(key) && downFrame.TryGetValue(key, out int frame) && Time.frameCount >= frame;
    }
    public static bool GetKeyDown(KeyCode key)
    {
        return held.Contains(key) && downFrame.TryGetValue(key, out int frame) && Time.frameCount == frame;
    }
    public static bool GetKeyUp(KeyCode key)
    {
        // Independent of held, so a key re-held before its up frame still reports the up edge.
        return upFrame.TryGetValue(key, out int frame) && Time.frameCount == frame;
    }
    public static bool AnyMouseButtonDown()
    {
        return GetKeyDown(KeyCode.Mouse0) || GetKeyDown(KeyCode.Mouse1) || GetKeyDown(KeyCode.Mouse2);
    }
    public static Vector2 LeftStick { get { return leftStick; } }
    public static Vector2 RightStick { get { return rightStick; } }
    public static Vector2 DPad { get { return dPad; } }

    /// <summary>
    /// True while any simulated keyboard key (KeyCode 8 up to, but not including,
    /// the mouse buttons) is held.
    /// </summary>
    public static bool AnyKeyboardKeyHeld()
    {
        foreach (KeyCode key in held)
        {
            // Compares raw KeyCode values; 323 is where Unity's mouse buttons begin.
            if ((int) key >= 8 && (int) key < 323 && GetKey(key)) return true;
        }
        return false;
    }

    /// <summary>True while a simulated gamepad button is held, or any simulated
    /// stick or D-pad axis is past the deadzone.</summary>
    public static bool AnyPadInput(float deadzone)
    {
        foreach (KeyCode key in held)
            if (GamepadInput.IsPadButton(key) && GetKey(key)) return true;
        // Strictly greater, so a value equal to the deadzone does not count.
        return Mathf.Abs(leftStick.x) > deadzone || Mathf.Abs(leftStick.y) > deadzone
            || Mathf.Abs(rightStick.x) > deadzone || Mathf.Abs(rightStick.y) > deadzone
            || Mathf.Abs(dPad.x) > deadzone || Mathf.Abs(dPad.y) > deadzone;
    }

    /// <summary>Gamepad family reported for simulated input.</summary>
    public static GamepadInput.Family PadFamily = GamepadInput.Family.Xbox;
}
