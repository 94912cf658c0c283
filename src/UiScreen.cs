using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

// One opened screen: a Canvas above the game whose menu cursor and input are driven here rather
// than by the primitives. The screen owns the stack of these; Host.Call knows nothing about focus.

public sealed class UiScreen : MonoBehaviour, INavigationRouter
{
    /// <summary>
    /// Opening order, newest last; Top is the last entry and CloseAll walks a copy because Close
    /// removes from this list.
    /// </summary>
    static readonly List<UiScreen> Open = new();
    /// <summary>
    /// Only these actions reach a lua OnAction, once per frame each while pressed; Cancel is
    /// handled apart so it can also come from the mouse.
    /// </summary>
    static readonly KeyBindingManager.GameAction[] ActionKeys =
    {
        KeyBindingManager.GameAction.ToggleFormation,
        KeyBindingManager.GameAction.PreviousMember,
        KeyBindingManager.GameAction.NextMember,
        KeyBindingManager.GameAction.ViewMap,
        KeyBindingManager.GameAction.TakeAll,
        KeyBindingManager.GameAction.ToggleKeyItemBarLock,
    };
    /// <summary>
    /// Shared scratch for GetWorldCorners, so ScreenBox allocates nothing; it assumes calls are
    /// never interleaved.
    /// </summary>
    static readonly Vector3[] Corners = new Vector3[4];

    public UiHost Host { get; private set; }
    public string Id { get; private set; }
    public UiFrame Root { get; private set; }
    public event Action Closed;

    // True while any screen is open.
    public static bool AnyOpen => Open.Count > 0;
    public static UiScreen Top => Open.Count > 0 ? Open[Open.Count - 1] : null;
    /// <summary>
    /// The most recently opened match wins when two screens share an id; null means none is open.
    /// </summary>
    public static UiScreen Opened(string id) => Open.LastOrDefault(s => s != null && s.Id == id);
    public static List<UiScreen> Shown() => Open.Where(s => s != null && !s.IsHidden).ToList();

    // A screen hidden with SetHidden still holds the cursor - that is the point, you close what
    // opened on top of it first. But it must neither draw nor react.
    public bool IsHidden => GetComponent<Canvas>() is { } c && !c.enabled;

    /// <summary>
    /// Order matters: the screen joins the stack and takes focus before OnShow, so a lua OnShow
    /// that opens another screen pushes it above this one.
    /// </summary>
    public void Bind(UiHost host, string id, UiFrame root)
    {
        Host = host;
        Id = id;
        Root = root;
        // Remembered so Update ignores the keypress that opened this screen.
        openedFrame = Time.frameCount;
        Open.Add(this);
        var nav = FieldCursorNavigator.Instance;
        nav.PushFocus(this);
        nav.SyncInputState();
        focused = true;
        // Before OnShow: a lua OnShow may open another screen over this one, and that inner screen
        // must play its own ceremony rather than finding ours already mid-flight.
        pop = root.GetComponent<SmoothScaler>();
        Host.Call(root, "OnShow");
        Refresh();
        // A Focus call from OnShow wins; otherwise the first enabled button is taken.
        if (!focusAsked) FocusFirst();
    }

    bool focused, closing;
    UiFrame wantFocus;
    int openedFrame;
    bool focusAsked;
    SmoothScaler pop;
    bool refreshWhenLanded;

    public void Focus(UiFrame f)
    {
        focusAsked = true;
        wantFocus = f;
        Refresh();
    }

    // Lua rarely asks - opening a screen from another screen's button, which is created several
    // phases after ours. Failing to pick one leaves the cursor nowhere and every actuating key dead.
    void FocusFirst()
    {
        // Prefers an enabled button but settles for a disabled one, so the cursor still lands
        // somewhere on a screen whose buttons are all greyed out.
        var f = Buttons().FirstOrDefault(b => b.ButtonEnabled) ?? Buttons().FirstOrDefault();
        if (f != null) Focus(f);
    }

    IEnumerable<UiFrame> Buttons()
    {
        // Root is null before Bind, and after destruction it compares equal to null, so both yield
        // no buttons.
        if (Root == null) return Enumerable.Empty<UiFrame>();
        return Root.GetComponentsInChildren<UiFrame>(false)
            .Where(f => f.IsButton && f.isActiveAndEnabled);
    }

    /// <summary>
    /// A screen whose root has no SmoothScaler never counts as popping.
    /// </summary>
    bool Popping => pop != null && pop.IsAnimating;

    // Roster and membership change under us (a character cycled, a slot freed), so the cursor list
    // is recomputed from the live hierarchy rather than registered once.
    public void Refresh()
    {
        // Skipped before Bind and during Close, so a closing screen cannot reclaim the cursor.
        if (!focused || closing) return;
        // The grow still owns the root's scale. Rewriting it now is what put the menu back to full
        // size underneath the bounce and left the cursor a frame ahead of it; and stacking two
        // SmoothScalers on one transform made the second read the first one's mid-flight scale as
        // its home, so each screen grew from a slice of the last.
        if (Popping) { refreshWhenLanded = true; return; }
        var nav = FieldCursorNavigator.Instance;
        if (!nav.HasFocus(this)) return;  // a state pushed on top owns the cursor until it pops

        // Rebuilt on every call, so a button that went inactive drops out of the hover targets at
        // once.
        var buttons = Buttons().Cast<MonoBehaviour>().ToList();
        nav.SetHoverTargets(buttons, true);
        // A request can outlive the button it named - the slot did not survive. Keeping the old one
        // would have the next refresh steal the cursor from wherever it now is.
        if (wantFocus != null && wantFocus.isActiveAndEnabled && buttons.Contains(wantFocus))
        {
            nav.ForceHover(wantFocus, true);
            wantFocus = null;
        }
        else if (nav.CurrentHover == null && FieldCursorNavigator.UsingKeyboard && buttons.Count > 0)
        {
            // The cursor left for a screen or dialog while this was shown. By the keyboard this one
            // owns again, nothing points anywhere and ENTER goes unheard. Never steal it by the mouse.
            nav.ForceHover(buttons[0], false);
        }
    }

    void LateUpdate()
    {
        if (closing) return;
        if (refreshWhenLanded && !Popping)
        {
            refreshWhenLanded = false;
            Refresh();
            // The wantFocus clause is what falls back to the first button when nothing asked for
            // another: without one, a screen the pointer is already over leaves the cursor held
            // somewhere an ENTER keypress can never reach.
            if (wantFocus == null && FieldCursorNavigator.Instance.CurrentHover == null) FocusFirst();
        }
        // HasInstance is checked first so a torn-down navigator reads as not focused instead of
        // creating or throwing.
        bool has = FieldCursorNavigator.HasInstance && FieldCursorNavigator.Instance.HasFocus(this);
        // Regaining focus: the old top may have changed while we were covered, and the roster or
        // membership may have changed with it. Focus is the game's busy signal, so nothing else
        // notices - this is what lets a settings screen stop dead the frame the pause menu is up
        // and have the cursor back the frame both pages are gone.
        if (has && !hadFocus)
        {
            hadFocus = true;
            Host.Call(Root, "OnFocus");
            Refresh();
            if (wantFocus == null && FieldCursorNavigator.Instance.CurrentHover == null) FocusFirst();
        }
        // Also records a loss of focus, so the next regain plays OnFocus again; it starts true so
        // Bind's own focus does not fire OnFocus twice.
        hadFocus = has;
        // Host.TakeDirty presumably clears the flag, so lua changes cause one Refresh rather than
        // one every frame.
        if (has && Host != null && Host.TakeDirty()) Refresh();
        // The navigator rewrites SelectedFrame from the pointer every frame, keyboard included, and
        // nothing raises HoverStart for a selection that arrives pre-made - so the row the cursor is
        // on reads idle. OnHovered puts it at full scale; calling it every frame would drive the
        // grow from mid-flight to mid-flight, so it is kept off the row already hovered. The tooltip
        // follows the row once it is hovered.
        if (has && FieldCursorNavigator.UsingKeyboard
            && FieldCursorNavigator.Instance.CurrentHover is UiFrame h && h != null && h.isActiveAndEnabled
            && h.GetComponentInParent<UiScreen>() == this)
        {
            // Returns here so the tooltip waits until the next frame, when the row reads as
            // hovered.
            if (!h.Hovered) { h.OnHovered(); return; }
            if (!string.IsNullOrEmpty(h.Tooltip)
                && (Host.Tooltip.Owner != h || !Host.Tooltip.IsShown))
                Host.Tooltip.ShowFor(h, h.Tooltip);
            return;
        }
        // Empty hover targets mean the roster rows went away under us (a swap, a MemberCycled);
        // without a cursor by the keyboard both move keys do nothing and CONFIRM walks the list.
        if (has && FieldCursorNavigator.Instance.HoverTargets.Count == 0)
        {
            Refresh();
            if (FieldCursorNavigator.UsingKeyboard && FieldCursorNavigator.Instance.CurrentHover == null && wantFocus == null)
                FocusFirst();
        }
    }

    bool hadFocus = true;

    public bool TryRoute(IHoverTarget from, Vector2 direction, out IHoverTarget next)
    {
        next = null;
        // Only routes moves that start from this screen's own frames; anything else falls back to
        // the navigator's default.
        if (closing || Root == null || !(from is UiFrame src) || src == null || src.GetComponentInParent<UiScreen>() != this)
            return false;
        // Ties go to the vertical axis: a pure diagonal such as (1,1) reads as "up".
        string d = Mathf.Abs(direction.x) > Mathf.Abs(direction.y)
            ? (direction.x > 0 ? "right" : "left")
            : (direction.y > 0 ? "up" : "down");
        if (Root.Scripts.ContainsKey("OnNavigate"))
        {
            var hit = UiApi.FrameOf(Host.Call(Root, "OnNavigate", DynValue.NewTable(src.Lua), DynValue.NewString(d)));
            // A lua answer naming the same frame, a non-button or an inactive one is ignored, and
            // span routing is tried next.
            if (hit != null && hit != src && hit.IsButton && hit.isActiveAndEnabled) { next = hit; return true; }
        }
        // Span routing is opt-in and applies only when the root's lua sets navigation to "spans".
        var n = Root.Lua.Get("navigation");
        if (n.Type == DataType.String && n.String == "spans" && SpanTarget(src, direction) is { } sp)
        { next = sp; return true; }
        return false;
    }

    UiFrame SpanTarget(UiFrame from, Vector2 dir)
    {
        var a = ScreenBox(from);
        // Set for up and down moves: the candidate must overlap horizontally and is measured
        // vertically.
        bool horiz = Mathf.Abs(dir.y) >= Mathf.Abs(dir.x);
        UiFrame best = null;
        float gap = float.MaxValue, across = float.MaxValue;
        foreach (var f in Buttons())
        {
            if (f == from) continue;
            var b = ScreenBox(f);
            float forward = horiz
                ? (dir.y > 0 ? b.yMin - a.yMax : a.yMin - b.yMax)
                : (dir.x > 0 ? b.xMin - a.xMax : a.xMin - b.xMax);
            // Must lie along the axis: a button two rows away that happens to sit at the same
            // height is not above, it is a further step.
            float lap = horiz
                ? Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin)
                : Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            // Allows up to 8 units of overlap in the travel direction, so tightly packed or
            // slightly overlapping buttons still count as next.
            if (forward < -8f || lap <= 0f) continue;
            float off = horiz ? Mathf.Abs(b.center.x - a.center.x) : Mathf.Abs(b.center.y - a.center.y);
            // Gaps within 2 units count as equal and the more centred one wins. Example: gaps 10
            // and 11 tie and the smaller offset is chosen; a gap of 7 beats both outright.
            if (forward < gap - 2f || (forward <= gap + 2f && off < across))
            { best = f; gap = Mathf.Min(forward, gap); across = off; }
        }
        return best;
    }

    static Rect ScreenBox(UiFrame f)
    {
        f.Rect.GetWorldCorners(Corners);
        // Min and max over all four corners keep the box right even when the frame is rotated or
        // mirrored.
        return Rect.MinMaxRect(Mathf.Min(Corners[0].x, Corners[1].x, Corners[2].x, Corners[3].x),
            Mathf.Min(Corners[0].y, Corners[1].y, Corners[2].y, Corners[3].y),
            Mathf.Max(Corners[0].x, Corners[1].x, Corners[2].x, Corners[3].x),
            Mathf.Max(Corners[0].y, Corners[1].y, Corners[2].y, Corners[3].y));
    }

    public void SetHidden(bool hidden)
    {
        // The Canvas alone - the screen's GameObject stays active, so the screens opened over it
        // can still call into it.
        var canvas = GetComponent<Canvas>();
        // Written only when the value changes, so repeated calls do not dirty the canvas.
        if (canvas != null && canvas.enabled == hidden) canvas.enabled = !hidden;
    }

    public static void CloseAll() { foreach (var s in Open.ToList()) s.Close(); }

    void Update()
    {
        // Nothing runs for the frame it opened. A keypress that opened a thing does not also act
        // on that thing.
        if (closing || Root == null || Top != this || Time.frameCount == openedFrame) return;
        // Focus is the one thing that says this window is the game right now. Without it these
        // fired into whichever screens were still on the stack under the pause menu, and cancel
        // closed one.
        if (!FieldCursorNavigator.HasInstance || !FieldCursorNavigator.Instance.HasFocus(this)) return;
        // Capture has to be testable, or every screen built on a binding fires inside the dialog
        // for it.
        if (KeyBindingManager.IsCapturing || NameEntryWindow.BlocksInput || TutorialTips.BlocksInput) return;

        var km = KeyBindingManager.Instance;
        // A missing KeyBindingManager disables actions and key cancel, but right-click still
        // counts as cancel.
        if (km != null && Root.Scripts.ContainsKey("OnAction"))
            foreach (var g in ActionKeys)
                if (km.IsPressed(g)) Host.Call(Root, "OnAction", DynValue.NewString(g.ToString()));

        bool cancel = km != null && km.IsPressed(KeyBindingManager.GameAction.Cancel);
        // Mouse-back counts as cancel as well.
        if (!cancel && Input.GetMouseButtonDown(1)) cancel = true;

        if (cancel && Root.Scripts.ContainsKey("OnCancel")) Host.Call(Root, "OnCancel");
    }

    public void Close()
    {
        // Guards against Close being re-entered from OnHide or from CloseAll.
        if (closing) return;
        closing = true;
        // OnHide runs while the screen is still on the stack and focused, before anything is torn
        // down.
        Host.Call(Root, "OnHide");
        Host.Tooltip.Hide();
        // Releasing removes this from the stack, so the cursor falls to the screen beneath.
        ReleaseFocus();
        Destroy(gameObject);
    }

    void ReleaseFocus()
    {
        // Safe to run twice, once from Close and again from OnDestroy; focused stops the navigator
        // release from repeating.
        Open.Remove(this);
        if (focused && FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
        if (focused) FieldMenuPointerManager.Instance?.ClearPointer();
        focused = false;
    }

    void OnDestroy()
    {
        ReleaseFocus();
        // Raised after focus is released, so listeners already see the screen beneath as Top.
        Closed?.Invoke();
    }
}
