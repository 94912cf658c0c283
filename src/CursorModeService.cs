using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Arbitrates whether the mouse pointer or the gamepad/keyboard cursor owns
/// selection.
///
/// The cursor is hidden while keyboard/gamepad mode is active. The mouse
/// reclaims control only for *deliberate* input: a click anywhere, or the
/// pointer travelling past a share of the screen height. A hand resting on
/// the mouse must not flip modes back and forth.
///
/// The pointer's position is read through <see cref="PointerPosition"/>, which
/// serves the real cursor or the test harness's simulated one.
/// </summary>
public static class CursorModeService {
    /// <summary>
    /// Whether the gamepad currently owns the cursor. Set while a controller
    /// axis is held; cleared when a keyboard key is held.
    /// </summary>
    public static bool UsingController { get; private set; }

    // A real gamepad at rest drifts past the system-wide axis threshold, so
    // sharing that constant let idle drift read as fresh activity.
    private const float ControllerAxisDeadzone = 0.35f;

    // --- detection ---

    /// <summary>
    /// When set, the mouse watcher follows the simulated pointer instead of
    /// the physical mouse.
    /// </summary>
    internal static bool WatchSimulatedPointerForTest;

    /// <summary>
    /// When non-null, <see cref="PointerPosition"/> reads this instead of the
    /// physical mouse, so a test can drive the pointer with no OS cursor
    /// involvement.
    /// </summary>
    private static Vector2? simulatedPointer;

    /// <summary>
    /// Routes pointer reads to <paramref name="position"/>; pass null to read
    /// the real mouse again.
    /// </summary>
    public static void SimulatePointer(Vector2? position) {
        // Takes effect on the next pointer read; the watcher follows it only while
        // WatchSimulatedPointerForTest is set.
        simulatedPointer = position;
    }

    internal static void ReanchorWatcherForTest() => watcher?.ReanchorForTest();

    // --- simulated control ---

    /// <summary>
    /// Makes that family the active gamepad family and marks the controller
    /// as in use.
    /// </summary>
    public static void SimulateController(GamepadInput.Family family) {
        GamepadInput.SimulateUse(family);
        // Set directly, so the next poll can still clear it if a keyboard key is held.
        UsingController = true;
    }


    // --- pointer reads (simulated-aware) ---

    /// <summary>
    /// Where the pointer is, real mouse or simulated.
    /// </summary>
    public static Vector2 PointerPosition =>
        simulatedPointer ?? (Vector2)Input.mousePosition;

    /// <summary>
    /// The pointer the watcher follows: the simulated one only while a test
    /// asks for it to be watched, otherwise the physical mouse.
    /// </summary>
    private static Vector2 WatchedPointer =>
        WatchSimulatedPointerForTest && simulatedPointer.HasValue ? simulatedPointer.Value : (Vector2)Input.mousePosition;

    /// <summary>
    /// The button index is offset from Mouse0, so 0, 1 and 2 map to Mouse0, Mouse1 and Mouse2.
    /// </summary>
    public static bool GetMouseButton(int button) {
        // A simulated press is a held mouse button to the rest of the game.
        return Input.GetMouseButton(button) || SimulatedInput.GetKey((KeyCode)((int)KeyCode.Mouse0 + button));
    }

    public static bool GetMouseButtonDown(int button) {
        return Input.GetMouseButtonDown(button) || SimulatedInput.GetKeyDown((KeyCode)((int)KeyCode.Mouse0 + button));
    }

    public static bool GetMouseButtonUp(int button) {
        return Input.GetMouseButtonUp(button) || SimulatedInput.GetKeyUp((KeyCode)((int)KeyCode.Mouse0 + button));
    }

    /// <summary>
    /// Whether a pointer can exist at all: real hardware, or one the harness
    /// has placed.
    /// </summary>
    public static bool PointerPresent =>
        simulatedPointer != null || Input.mousePresent;


    private enum CursorMode {
        Mouse,
        Keyboard
    }

    /// <summary>
    /// Starts in mouse mode, so the first keyboard request raises KeyboardModeActivated.
    /// </summary>
    private static CursorMode currentMode = CursorMode.Mouse;

    // --- pointer exit/enter suppression during kb/gp mode ---

    /// <summary>
    /// Frame number of the last pointer move observed by the watcher.
    /// </summary>
    public static int LastPointerMoveFrame { get; private set; } = -1;

    /// <summary>
    /// True when keyboard/gamepad mode is active here or in either cursor
    /// navigator. While true, consumers should treat pointer exits as bogus
    /// and ignore them.
    /// </summary>
    public static bool IsKeyboardModeActive =>
        IsKeyboardMode || FieldCursorNavigator.UsingKeyboard || BattleCursorNavigator.UsingKeyboard;

    /// <summary>
    /// Whether a pointer exit should be honoured: always outside keyboard mode,
    /// and inside it only while <see cref="SendClearingExits"/> is running.
    /// </summary>
    public static bool PointerExitCounts => !IsKeyboardModeActive || clearingMouseHover > 0;

    // Nested depth, so a clear inside a clear cannot end the window early.
    private static int clearingMouseHover;

    /// <summary>
    /// Runs <paramref name="send"/> with <see cref="PointerExitCounts"/> forced
    /// true, so the pointer exits it sends are honoured even in keyboard mode.
    /// </summary>
    public static void SendClearingExits(System.Action send) {
        // The counter goes down in finally, so an exception thrown by send cannot leave exits
        // honoured for good.
        clearingMouseHover++;
        try {
            send();
        } finally {
            clearingMouseHover--;
        }
    }

    private static event System.Action mouseModeActivated;
    private static event System.Action keyboardModeActivated;

    /// <summary>
    /// Event fired when mouse mode is activated from keyboard/gamepad mode.
    /// </summary>
    public static event System.Action MouseModeActivated {
        // Subscribing creates the watcher, so anyone listening gets mode changes without calling
        // Initialize.
        add {
            EnsureWatcher();
            mouseModeActivated += value;
        }
        remove {
            mouseModeActivated -= value;
        }
    }

    /// <summary>
    /// Event fired when keyboard/gamepad mode is activated.
    /// </summary>
    public static event System.Action KeyboardModeActivated {
        add {
            EnsureWatcher();
            keyboardModeActivated += value;
        }
        remove {
            keyboardModeActivated -= value;
        }
    }

    // Watcher that detects mouse movement after kb/gp mode starts.
    // Must be a MonoBehaviour so it can run Update().
    private static CursorWatcher watcher;

    /// <summary>
    /// Attaches the mouse-movement watcher. UI scenes (e.g. Title) call this early in Start().
    /// </summary>
    public static void Initialize() {
        EnsureWatcher();
    }

    private static void EnsureWatcher() {
        if (watcher != null) return;
        // In edit mode no watcher is made, and the mode requests below then do nothing.
        if (!Application.isPlaying) return;

        GameObject watcherGO = new GameObject("CursorModeWatcher");
        // DontSave keeps the watcher out of saved scenes; it persists through DontDestroyOnLoad in
        // Awake.
        watcherGO.hideFlags = HideFlags.DontSave;
        watcher = watcherGO.AddComponent<CursorWatcher>();
    }

    private static void StopUnityNavigation() {
        EventSystem eventSystem = EventSystem.current;
        // Runs every frame, so Unity's built-in UI navigation stays off even if something turns it
        // back on.
        if (eventSystem != null && eventSystem.sendNavigationEvents) {
            eventSystem.sendNavigationEvents = false;
        }
    }

    private class CursorWatcher : MonoBehaviour {
        // Keyboard-to-mouse switching is a movement threshold, not a hover
        // timer: a hand resting on the mouse is not a deliberate move.
        private const float MoveShare = 0.015f;
        private const float MinMovePixels = 8f;
        /// <summary>
        /// In seconds of unscaled time, so the window still ends while the game is paused or time
        /// is scaled.
        /// </summary>
        private const float MoveWindow = 0.35f;

        private Vector2 anchor;
        private float anchorTime;
        private bool watchingMouse;
        private bool ignoreNextMove;
        private Vector2 lastPointer;

        /// <summary>
        /// At 1080 px this is 16.2 px; below about 534 px the 8 px floor applies.
        /// </summary>
        private static float MoveThreshold =>
            Mathf.Max(MinMovePixels, Screen.height * MoveShare);

        private void Reanchor() {
            anchor = WatchedPointer;
            anchorTime = Time.unscaledTime;
        }

        public void ReanchorForTest() {
            Reanchor();
        }

        private void Awake() {
            // The watcher outlives scene loads, so EnsureWatcher builds it only once.
            DontDestroyOnLoad(gameObject);
            Reanchor();
        }

        public bool IsWatching => watchingMouse;

        public void StartWatching(bool ignoreNext) {
            watchingMouse = true;
            ignoreNextMove = ignoreNext;
            // Re-anchoring on entry means the threshold is measured from where the pointer sat
            // when keyboard mode began.
            Reanchor();
        }

        public void StopWatching() {
            // Neither outcome may inherit the other's state: a pending "ignore"
            // surviving a mouse press would swallow the very click that asked
            // for the mouse back, and movement pending while control is handed
            // to the controller would reclaim it on the next move.
            watchingMouse = false;
            ignoreNextMove = false;
            Reanchor();
        }

        private void Update() {
            PollActiveDevice();
            StopUnityNavigation();

            // Check for pointer movement. This runs independently of
            // watchingMouse so the frame counter keeps updating even when
            // the watcher is idle.
            Vector2 mousePos = WatchedPointer;
            if (mousePos != lastPointer) {
                lastPointer = mousePos;
                LastPointerMoveFrame = Time.frameCount;
            }

            if (!watchingMouse) {
                // While idle, the anchor follows the pointer, so starting to watch never counts
                // earlier motion.
                Reanchor();
                return;
            }

            // A click is unambiguous intent: take the mouse immediately.
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) ||
                Input.GetMouseButtonDown(2)
                || SimulatedInput.AnyMouseButtonDown()) {
                // Passed as mouse-driven so it gets past the suppression that keyboard mode sets.
                InternalRequestMouseMode(fromMouseMovement: true);
                Reanchor();
                return;
            }

            // Movement only counts when it is away from the anchored position
            // and beyond a threshold that scales with screen size - roughly
            // 1.5% of the height, floored at 8 px.
            if ((WatchedPointer - anchor).magnitude > MoveThreshold) {
                // The first move past the threshold is only swallowed when StartWatching asked for
                // it.
                if (ignoreNextMove) {
                    // The first move after entering keyboard mode is ignored.
                    ignoreNextMove = false;
                    Reanchor();
                    return;
                }

                InternalRequestMouseMode(fromMouseMovement: true);
                Reanchor();
                return;
            }

            // Slow drift re-anchors after a short window so it never adds up
            // to a move.
            if (Time.unscaledTime - anchorTime > MoveWindow) {
                // For example, 5 px every 0.4 s never reaches a 16 px threshold, because the
                // anchor resets after 0.35 s.
                Reanchor();
            }
        }
    }

    /// <summary>
    /// Polls the active device: a held gamepad axis marks the controller as
    /// in use, a held keyboard key clears it.
    /// </summary>
    private static void PollActiveDevice() {
        // Drift past the global axis threshold registered as fresh activity on
        // a resting pad: its own deadzone is what makes "resting" mean still.
        if (GamepadInput.AnyInput(ControllerAxisDeadzone)) {
            // The gamepad check comes first, so a moving stick wins over a key held in the same
            // frame.
            UsingController = true;
            return;
        }

        // A held keyboard key hands control back from the controller.
        if ((Input.anyKey && AnyKeyboardKeyHeld())
            || SimulatedInput.AnyKeyboardKeyHeld()) {
            UsingController = false;
        }
    }

    // Scans the keyboard key codes, from Backspace up to the first mouse button.
    private static bool AnyKeyboardKeyHeld() {
        // Depends on the KeyCode order, with keyboard codes below Mouse0.
        for (KeyCode key = KeyCode.Backspace; (int)key < (int)KeyCode.Mouse0; key++) {
            if (Input.GetKey(key))
                return true;
        }
        return false;
    }
    
    private static bool mouseModeSuppressed = false;

    /// <summary>
    /// Explicitly request mouse mode (e.g. from menu close). Stops the
    /// mouse-move watcher as well. Ignored while keyboard mode suppresses it.
    /// </summary>
    public static void RequestMouseMode() {
        EnsureWatcher();
        InternalRequestMouseMode();
    }

    internal static void InternalRequestMouseMode(bool fromMouseMovement = false) {
        EnsureWatcher();
        if (watcher == null) return;
        
        // Calls not driven by the mouse are dropped while keyboard mode holds; mouse-driven ones
        // always go through.
        if (mouseModeSuppressed && !fromMouseMovement) return;

        CursorMode previous = currentMode;
        // The watcher stops before the mode flips, so an ignore still pending cannot swallow a
        // later click.
        watcher.StopWatching();
        currentMode = CursorMode.Mouse;

        // Force cursor visible for mouse mode
        Cursor.visible = true;

        // Mouse mode lifts the suppression, so explicit requests work again until the next
        // keyboard request.
        mouseModeSuppressed = false;

        if (previous == CursorMode.Keyboard) {
            // Fires only on a real change from keyboard mode; repeated requests in mouse mode are
            // silent.
            mouseModeActivated?.Invoke();
        }
    }

    /// <summary>
    /// Explicitly request keyboard/gamepad mode. 
    /// </summary>
    public static void RequestKeyboardMode(bool ignoreNextMouseMove = false) {
        EnsureWatcher();
        if (watcher == null) return;

        CursorMode previous = currentMode;
        // Repeated keyboard requests re-anchor and reset the ignore flag but raise no event.
        currentMode = CursorMode.Keyboard;

        // Hide the system cursor for kb/gp mode.
        Cursor.visible = false;

        watcher.StartWatching(ignoreNextMouseMove);

        // Only real mouse input may return to mouse mode from here.
        mouseModeSuppressed = true;

        if (previous == CursorMode.Mouse) {
            keyboardModeActivated?.Invoke();
        }
    }

    public static bool IsMouseMode {
        get {
            // Reading the mode also creates the watcher, so a later switch back to the mouse can
            // be detected.
            EnsureWatcher();
            return currentMode == CursorMode.Mouse;
        }
    }

    public static bool IsKeyboardMode => !IsMouseMode;
}
