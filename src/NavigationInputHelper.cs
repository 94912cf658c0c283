using UnityEngine;

/// <summary>
/// Shared input-handling logic for the UI navigation system: direction
/// recognition and repeat timing, consolidated so callers delegate to a
/// single implementation.
///
/// Internal visibility is used deliberately — this is an implementation
/// detail, not part of the public input API.
/// </summary>
internal static class NavigationInputHelper
{
    // Navigation repeat timing.
    internal const float RepeatDelay = 0.35f;
    /// <summary>
    /// Example: holding Down moves at 0s, again at 0.35s, then every 0.08s (0.43s, 0.51s, ...).
    /// Unscaled time, so pause or slow motion does not change it.
    /// </summary>
    internal const float RepeatInterval = 0.08f;

    /// <summary>
    /// The stick must pass 0.5 on an axis before the D-pad is even read.
    /// </summary>
    private const float StickThreshold = 0.5f;
    /// <summary>
    /// The D-pad needs almost a full press, 0.9, to count.
    /// </summary>
    private const float DPadThreshold = 0.9f;

    // Per-frame stick direction snapshots let IsDirectionPressed treat a stick
    // direction first reached this frame as a fresh press. Refreshed at most
    // once per frame from any IsDirectionPressed caller.
    private static int stickCacheFrame = -1;
    private static Vector2? currentFrameStickDir = null;
    private static Vector2? previousFrameStickDir = null;

    /// <summary>
    /// Core repeat-gating sequence: recognises navigation presses from
    /// KeyBindingManager, rapid-fires while held (0.35s delay + 0.08s
    /// cadence), and honours the navigationConsumed latch until all
    /// navigation input is released. Returns the direction to move, or
    /// null if nothing was read.
    /// </summary>
    internal static Vector2? GetNavigationDirection(ref bool navigationConsumed,
        ref Vector2? lastNavigationDir, ref float nextNavigationRepeatTime)
    {
        // With no manager every navigation read is empty, not an exception.
        if (KeyBindingManager.Instance == null)
            return null;

        // While latched nothing moves, even a fresh press; the latch keeps a held key from acting
        // in a newly focused panel.
        if (navigationConsumed)
        {
            // Release the latch only once every navigation input is physically up.
            if (!AnyNavigationHeld())
            {
                navigationConsumed = false;
                lastNavigationDir = null;
            }
            return null;
        }

        // A fresh press wins over a held direction and restarts the delay.
        Vector2? current = GetPressedNavigationDirection();

        if (current.HasValue)
        {
            lastNavigationDir = current;
            nextNavigationRepeatTime = Time.unscaledTime + RepeatDelay;
            return current;
        }

        Vector2? held = GetHeldNavigationDirection();

        if (!held.HasValue)
        {
            lastNavigationDir = null;
            return null;
        }

        // Changing held direction, such as a stick rolling from up to right, counts as a new press
        // with a full delay.
        if (!lastNavigationDir.HasValue || held.Value != lastNavigationDir.Value)
        {
            lastNavigationDir = held;
            nextNavigationRepeatTime = Time.unscaledTime + RepeatDelay;
            return held;
        }

        if (Time.unscaledTime >= nextNavigationRepeatTime)
        {
            nextNavigationRepeatTime = Time.unscaledTime + RepeatInterval;
            return held;
        }

        return null;
    }

    /// <summary>
    /// Call when focus changes (e.g. entering an item list, swapping
    /// targets, toggling a panel) so the next keypress triggers a fresh
    /// navigation rather than inheriting a stale lastNavigationDir.
    /// </summary>
    internal static void SyncNavigationState(ref bool navigationConsumed,
        ref Vector2? lastNavigationDir, ref float nextNavigationRepeatTime)
    {
        // Latches if anything is still held, so the key that caused the focus change cannot move
        // the new focus.
        navigationConsumed = AnyNavigationHeld();
        lastNavigationDir = null;
        // Zero together with a null lastNavigationDir means the next held read is taken as new.
        nextNavigationRepeatTime = 0f;
    }

    /// <summary>
    /// True while any navigation key, or a left-stick / D-pad direction, is held.
    /// </summary>
    internal static bool AnyNavigationHeld()
    {
        return KeyBindingManager.Instance != null && (
               KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateUp) ||
               KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateDown) ||
               KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateLeft) ||
               KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateRight) ||
               GetStickDirection().HasValue);
    }

    /// <summary>
    /// True on the frame the action is pressed, or on the frame the stick
    /// first points in the given direction.
    /// </summary>
    internal static bool IsDirectionPressed(KeyBindingManager.GameAction action, Vector2 direction)
    {
        if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(action))
            return true;

        // The snapshot is taken once per frame; callers must call this at most once a frame per
        // direction set, or the previous value is lost for frames with no caller.
        if (Time.frameCount != stickCacheFrame)
        {
            previousFrameStickDir = currentFrameStickDir;
            currentFrameStickDir = GetStickDirection();
            stickCacheFrame = Time.frameCount;
        }

        // A stick already pointing that way last frame is not a new press.
        return currentFrameStickDir.HasValue && currentFrameStickDir.Value == direction &&
               (!previousFrameStickDir.HasValue || previousFrameStickDir.Value != direction);
    }

    /// <summary>
    /// True when no key bound to the action is still down and no injected
    /// hold of it is active.
    /// </summary>
    internal static bool KeysReleased(KeyBindingManager.GameAction action)
    {
        if (KeyBindingManager.Instance == null)
            return true;

        // Reads GamepadInput directly, so it is not affected by KeysBlocked or the typing filter.
        if (KeyBindingManager.Instance.IsInjectedHeld(action))
            return false;
        foreach (KeyCode key in KeyBindingManager.Instance.GetKeys(action))
            if (key != KeyCode.None && GamepadInput.GetKey(key)) return false;
        return true;
    }

    private static Vector2? GetPressedNavigationDirection()
    {
        // Order sets priority when several are down: up, down, left, right.
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.NavigateUp))
            return Vector2.up;

        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.NavigateDown))
            return Vector2.down;

        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.NavigateLeft))
            return Vector2.left;

        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.NavigateRight))
            return Vector2.right;

        return null;
    }

    private static Vector2? GetHeldNavigationDirection()
    {
        if (KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateUp))
            return Vector2.up;

        if (KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateDown))
            return Vector2.down;

        if (KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateLeft))
            return Vector2.left;

        if (KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.NavigateRight))
            return Vector2.right;

        // Keys take priority over the stick and D-pad.
        return GetStickDirection();
    }

    internal static Vector2? GetStickDirection()
    {
        // The in-game debug console is typed with keyboard only — the stick
        // shouldn't pan its scroll views.
        if (DebugConsole.Instance != null && DebugConsole.Instance.isOpen)
            return null;

        Vector2 stick = GamepadInput.LeftStick;
        float x = stick.x;
        float y = stick.y;

        // The D-pad is consulted only when the stick is inside its threshold on both axes.
        if (Mathf.Abs(x) < StickThreshold && Mathf.Abs(y) < StickThreshold)
        {
            Vector2 dpad = GamepadInput.DPad;

            if (Mathf.Abs(dpad.x) < DPadThreshold && Mathf.Abs(dpad.y) < DPadThreshold)
                return null;

            x = dpad.x;
            y = dpad.y;
        }

        // The larger axis wins; a tie goes to horizontal. Example: (0.6, 0.6) gives right.
        return Mathf.Abs(x) >= Mathf.Abs(y)
            ? (x > 0f ? Vector2.right : Vector2.left)
            : (y > 0f ? Vector2.up : Vector2.down);
    }

    /// <summary>
    /// Reads the right stick's raw horizontal axis; zero while the debug
    /// console is open.
    /// </summary>
    internal static float GetRightStickHorizontal()
    {
        if (DebugConsole.Instance != null && DebugConsole.Instance.isOpen)
            return 0f;

        return GamepadInput.RightStick.x;
    }

    /// <summary>
    /// Reads the right stick's raw vertical axis; zero while the debug
    /// console is open.
    /// </summary>
    internal static float GetRightStickVertical()
    {
        if (DebugConsole.Instance != null && DebugConsole.Instance.isOpen)
            return 0f;

        return GamepadInput.RightStick.y;
    }
}
