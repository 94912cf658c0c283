using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The player's hands. A proper virtual <see cref="BaseInput" />, attached to the built-in
/// pointer module and given over to every <see cref="StandaloneInputModule" />, so mouse,
/// hot-swapped pads and right-stick cursor are all the same device set as in real play:
/// presses go through the articulating pointer, frame by frame, whatever the cursor is over.
/// </summary>
public sealed class HarnessDevices : BaseInput
{
    /// <summary>
    /// Starts a few pixels in from the bottom-left corner, so the cursor begins on the screen
    /// rather than on its edge; Create places it there at once.
    /// </summary>
    Vector2 position = new Vector2(4, 4);
    /// <summary>
    /// One flag per mouse button, 0 to 2; each getter checks the index, so any other button reads
    /// as never pressed.
    /// </summary>
    readonly bool[] down = new bool[3], held = new bool[3], up = new bool[3];
    Vector2 wheel;

    public static HarnessDevices Create()
    {
        var go = new GameObject("Harness Devices");
        var devices = go.AddComponent<HarnessDevices>();
        Object.DontDestroyOnLoad(go);
        // Clears keys left held by an earlier run before the cursor is placed, so the first frame
        // starts with nothing pressed.
        SimulatedInput.ReleaseAll();
        CursorModeService.WatchSimulatedPointerForTest = true;
        devices.Place(devices.position);
        return devices;
    }

    public void Dispose()
    {
        SimulatedInput.ReleaseAll();
        // Done before clearing the simulated pointer, so the real watcher takes over rather than
        // seeing a null position.
        CursorModeService.WatchSimulatedPointerForTest = false; // hand the real watcher back its RightStick
        CursorModeService.SimulatePointer(null);
        // Includes inactive modules, since Update may have claimed modules that have since been
        // switched off.
        foreach (var module in Object.FindObjectsByType<StandaloneInputModule>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (module.inputOverride == this)
                module.inputOverride = null;
        Object.Destroy(gameObject);
    }

    // Game scenes carry their own modules; claim each one that has appeared since the
    // last frame, so nothing drives its UI on our account.
    void Update()
    {
        foreach (var module in Object.FindObjectsByType<StandaloneInputModule>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (module.inputOverride != this)
                module.inputOverride = this;
    }

    public override bool mousePresent => true;
    public override Vector2 mousePosition => position;
    public override Vector2 mouseScrollDelta => wheel;
    public override bool touchSupported => false;
    public override int touchCount => 0;

    public override bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && down[button];
    public override bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && up[button];
    public override bool GetMouseButton(int button) => button >= 0 && button < 3 && held[button];

    // Simulated keys count as the button; everything else is the project's own.
    public override bool GetButtonDown(string buttonName) => buttonName switch
    {
        "Submit" => SimulatedInput.GetKeyDown(KeyCode.Return) || SimulatedInput.GetKeyDown(KeyCode.KeypadEnter)
            || SimulatedInput.GetKeyDown(KeyCode.Space) || base.GetButtonDown(buttonName),
        "Cancel" => SimulatedInput.GetKeyDown(KeyCode.Escape) || base.GetButtonDown(buttonName),
        "Horizontal" => SimulatedInput.GetKeyDown(KeyCode.LeftArrow) || SimulatedInput.GetKeyDown(KeyCode.RightArrow)
            || SimulatedInput.GetKeyDown(KeyCode.A) || SimulatedInput.GetKeyDown(KeyCode.D) || base.GetButtonDown(buttonName),
        "Vertical" => SimulatedInput.GetKeyDown(KeyCode.UpArrow) || SimulatedInput.GetKeyDown(KeyCode.DownArrow)
            || SimulatedInput.GetKeyDown(KeyCode.W) || SimulatedInput.GetKeyDown(KeyCode.S) || base.GetButtonDown(buttonName),
        _ => base.GetButtonDown(buttonName),
    };

    // Sticks and d-pad keys both move the menu, whichever the player happens to be holding.
    public override float GetAxisRaw(string axisName)
    {
        switch (axisName)
        {
            case "Horizontal":
                float x = Axis(KeyCode.RightArrow, KeyCode.LeftArrow) + Axis(KeyCode.D, KeyCode.A);
                // Keys win over the stick: any key press gives a full -1 or +1, and the stick is
                // read only when the keys cancel or are up. Right and A held together give 0, so
                // the stick decides.
                float sx = Mathf.Abs(x) > 0f ? Mathf.Sign(x) : SimulatedInput.LeftStick.x;
                // A zero here falls through to the project's own axis, so real input still works
                // beside the simulated one.
                return Mathf.Abs(sx) > 0f ? sx : base.GetAxisRaw(axisName);
            case "Vertical":
                float y = Axis(KeyCode.UpArrow, KeyCode.DownArrow) + Axis(KeyCode.W, KeyCode.S);
                float sy = Mathf.Abs(y) > 0f ? Mathf.Sign(y) : SimulatedInput.LeftStick.y;
                return Mathf.Abs(sy) > 0f ? sy : base.GetAxisRaw(axisName);
            default: return base.GetAxisRaw(axisName);
        }
    }

    static float Axis(KeyCode positive, KeyCode negative)
        => (SimulatedInput.GetKey(positive) ? 1f : 0f) - (SimulatedInput.GetKey(negative) ? 1f : 0f);

    // ---- Keys and sticks ----

    /// Down, two frames, up (long enough for hold-style input to notice).
    public IEnumerator Tap(KeyCode key, int settleFrames = 3)
    {
        // Two frames held, so anything polling once a frame sees the key both down and held before
        // the release.
        SimulatedInput.Hold(key); yield return null; yield return null;
        SimulatedInput.Release(key);
        for (int i = 0; i < settleFrames; i++) yield return null;
    }

    public IEnumerator HoldFor(KeyCode key, float seconds)
    {
        SimulatedInput.Hold(key);
        // Unscaled time, so the hold lasts as long when the game is paused or sped up.
        float until = Time.unscaledTime + seconds;
        while (Time.unscaledTime < until) yield return null;
        SimulatedInput.Release(key); yield return null; yield return null;
    }

    public IEnumerator PadTap(int button, GamepadInput.Family family = GamepadInput.Family.Xbox, int settleFrames = 3)
    {
        SimulatedInput.PadFamily = family;
        // Button numbers count up from JoystickButton0, so button 2 gives JoystickButton2; this
        // relies on those KeyCodes being consecutive.
        yield return Tap((KeyCode)(KeyCode.JoystickButton0 + button), settleFrames);
    }

    public IEnumerator Stick(Vector2 direction, int frames = 4, GamepadInput.Family family = GamepadInput.Family.Xbox, int settleFrames = 3)
    {
        SimulatedInput.PadFamily = family;
        // Normalised, so a diagonal gives a unit vector rather than magnitude 1.41; a zero vector
        // stays zero.
        SimulatedInput.SetLeftStick(direction.normalized);
        for (int i = 0; i < frames; i++) yield return null;
        SimulatedInput.SetLeftStick(Vector2.zero);
        for (int i = 0; i < settleFrames; i++) yield return null;
    }

    public IEnumerator DPad(Vector2 direction, int frames = 3, GamepadInput.Family family = GamepadInput.Family.Xbox, int settleFrames = 3)
    {
        SimulatedInput.PadFamily = family;
        SimulatedInput.SetDPad(direction.normalized);
        for (int i = 0; i < frames; i++) yield return null;
        SimulatedInput.SetDPad(Vector2.zero);
        for (int i = 0; i < settleFrames; i++) yield return null;
    }

    // ---- The pointer ----

    public Vector2 Position => position;

    /// Where the cursor is now, no journey and no press. For setting the cursor mode's
    /// scene: a hard cut, as when play finds the mouse sitting over a menu already.
    public void Place(Vector2 at)
    {
        position = at;
        // Buttons are cleared so a cut never carries a press from one place to another.
        ClearButtons();
        CursorModeService.SimulatePointer(at);
        // Reanchoring makes the watcher treat the new spot as the start, not as a move it should
        // react to.
        CursorModeService.ReanchorWatcherForTest();
    }

    /// Walk the cursor there over a few frames, as a hand would, so things may notice it arriving.
    public IEnumerator MoveTo(Vector2 at, int frames = 4, int settleFrames = 3)
    {
        ClearButtons();
        Vector2 from = position;
        // At least one step, so frames 0 still arrives at the target. With 4 frames from (0,0) to
        // (100,0) the cursor reads 25, 50, 75, 100.
        frames = Mathf.Max(1, frames);
        for (int i = 1; i <= frames; i++)
        {
            position = Vector2.Lerp(from, at, (float)i / frames);
            CursorModeService.SimulatePointer(position);
            yield return null;
        }
        for (int i = 0; i < settleFrames; i++) yield return null;
    }

    /// Click where the cursor is now, without moving it.
    public IEnumerator ClickHere(int button = 0, int settleFrames = 2)
    {
        ClearButtons();
        // Down and held last exactly one frame, then up lasts one frame, matching the one-frame
        // edges real buttons report.
        down[button] = held[button] = true;
        // The key mirror lets code that reads Mouse0 as a key see the same click.
        SimulatedInput.Hold((KeyCode)(KeyCode.Mouse0 + button));
        yield return null;
        down[button] = held[button] = false;
        up[button] = true;
        SimulatedInput.Release((KeyCode)(KeyCode.Mouse0 + button));
        yield return null;
        up[button] = false;
        for (int i = 0; i < settleFrames; i++) yield return null;
    }

    public IEnumerator Click(Vector2 at, int button = 0)
    {
        yield return MoveTo(at);
        yield return ClickHere(button);
    }

    public IEnumerator Scroll(float notches)
    {
        // The wheel delta lasts one frame, so each call scrolls once.
        wheel = new Vector2(0f, notches);
        yield return null;
        wheel = Vector2.zero;
        yield return null; yield return null;
    }

    void ClearButtons() { for (int i = 0; i < 3; i++) down[i] = held[i] = up[i] = false; }

    /// A rect's centre in screen space, for when something is still clicked by mouse.
    public static Vector2 CentreOf(RectTransform rect)
    {
        var canvas = rect.GetComponentInParent<Canvas>()?.rootCanvas;
        // Overlay canvases map straight to screen pixels and need no camera; other modes go
        // through the root canvas's camera.
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        return RectTransformUtility.WorldToScreenPoint(cam, rect.TransformPoint(rect.rect.center));
    }
}
