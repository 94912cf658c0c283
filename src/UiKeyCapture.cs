using System;
using System.Linq;
using UnityEngine;
using MoonSharp.Interpreter;

/// <summary>
/// Waits for the player to press something, and sets the binding being edited when they do.
///
/// A persistent `MonoBehaviour` that polls for a press each frame while waiting, with the key
/// binding manager in capture mode, and reports its progress through a status hint.
/// </summary>
public sealed class UiKeyCapture : MonoBehaviour
{
    private static UiKeyCapture instance;

    private bool waiting;
    private int startedFrame;
    private float deadline;

    public static bool Active { get { return instance != null && instance.waiting; } }
    public static KeyBindingManager.GameAction Action { get; private set; }
    public static int Slot { get; private set; }

    public static string Hint { get; private set; }
    public static bool Warn { get; private set; }

    /// <summary>Sets the status line and tells the screens that the bindings changed.</summary>
    public static void Say(string hint, bool warn)
    {
        Hint = hint;
        Warn = warn;
        UiHost.FireAll("BINDINGS_CHANGED");
    }

    public static void Begin(string action, int slot)
    {
        KeyBindingManager.GameAction a;
        // Slots 0 and 1 are keyboard keys, slot 2 a pad button; an unknown action or other slot is
        // ignored silently.
        if (!Enum.TryParse(action, true, out a) || slot < 0 || slot > KeyBindingManager.ControllerSlot) return;

        if (instance == null)
        {
            GameObject go = new GameObject("UiKeyCapture");
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<UiKeyCapture>();
        }
        // Starting a new capture ends the old one first, so BeginCapture and EndCapture stay
        // paired.
        if (instance.waiting) instance.End();

        Action = a;
        Slot = slot;
        instance.waiting = true;
        instance.startedFrame = Time.frameCount;
        // Unscaled time, so the six-second limit still runs when the game is paused or slowed.
        instance.deadline = Time.unscaledTime + 6f;

        KeyBindingManager.BeginCapture();
        Say(slot == KeyBindingManager.ControllerSlot ? "Press a button  -  Esc to keep the old one" : "Press a key  -  Esc to keep the old one, Backspace to clear", false);
    }

    private void End()
    {
        waiting = false;
        KeyBindingManager.EndCapture();
    }

    /// <summary>
    /// Keeps the binding manager from being left in capture mode if the object is disabled
    /// mid-capture.
    /// </summary>
    private void OnDisable()
    {
        if (waiting) End();
    }

    private void Update()
    {
        // Nothing is read on the frame capture began.
        if (!waiting || Time.frameCount == startedFrame) return;

        bool pad = Slot == KeyBindingManager.ControllerSlot;
        KeyCode? pressed = ControlsPage.ReadPress(pad);

        if (pressed == KeyCode.Escape)
        {
            UiSounds.Cancel();
            End();
            Say(null, false);
            return;
        }
        // A left or right mouse click cancels instead of binding.
        if (!pressed.HasValue
            && (CursorModeService.GetMouseButtonDown(0) || CursorModeService.GetMouseButtonDown(1)))
        {
            End();
            Say(null, false);
            return;
        }
        // The timeout applies only on a frame with no press, so a press arriving late still binds.
        if (!pressed.HasValue && Time.unscaledTime > deadline)
        {
            End();
            Say("Nothing was pressed; the binding is unchanged.", true);
            return;
        }
        if (!pressed.HasValue) return;

        var bindings = KeyBindingManager.Instance;
        // On the pad slot Backspace and Delete bind as they are; only keyboard slots treat them as
        // clearing.
        KeyCode key = (!pad && (pressed == KeyCode.Backspace || pressed == KeyCode.Delete))
            ? KeyCode.None : pressed.Value;

        // Backspace or Delete clears a keyboard slot, unless the action needs a key and its
        // other slot is already empty.
        string actionName = ControlsPage.Rows.FirstOrDefault(r => r.Item1 == Action).Item2 ?? Action.ToString();
        string what = actionName;
        // For the pad slot this checks keyboard slot 0.
        int other = Slot == KeyBindingManager.KeySlot ? KeyBindingManager.AltKeySlot : KeyBindingManager.KeySlot;
        if (key == KeyCode.None && Array.IndexOf(ControlsPage.NeedsAKey, Action) >= 0 && bindings.GetKey(Action, other) == KeyCode.None)
        {
            UiSounds.Error();
            End();
            Say(what + " needs at least one key.", true);
            return;
        }

        // Capture ends before SetKey, so the manager is out of capture mode when the new key is
        // stored.
        End();
        bindings.SetKey(Action, Slot, key);
        UiSounds.Confirm();

        // A cleared slot can clash with nothing, so no check is made.
        string clash = key == KeyCode.None ? null : ControlsPage.ConflictWith(Action, Slot, key);
        if (clash != null)
            Say(ControlsPage.KeyName(key) + " is also " + clash + "'s key.", true);
        else
            Say(what + ": " + ControlsPage.KeyName(key), false);
    }
}
