using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Base for the centred full-screen panels. They share the same bones: a blocked
/// backdrop, a 1920x1080 design frame that fits whatever the window is, a Cancel
/// that closes, and the same rows and chips.
/// </summary>
public abstract class MetaOverlay : MonoBehaviour
{
    protected const float DesignWidth = 1920f;
    protected const float DesignHeight = 1080f;

    protected static readonly Color Gold = new Color(1f, 0.82f, 0.20f);
    protected static readonly Color Green = new Color(0.62f, 0.9f, 0.52f);
    protected static readonly Color BodyText = new Color(0.88f, 0.88f, 0.84f);
    protected static readonly Color DimText = new Color(0.66f, 0.66f, 0.63f);
    protected static readonly Color FaintText = new Color(0.42f, 0.42f, 0.4f);
    protected static readonly Color RowColor = new Color(0.13f, 0.13f, 0.17f, 0.96f);
    protected static readonly Color RowHighlight = new Color(0.85f, 0.68f, 0.25f);
    protected static readonly Color PanelColor = new Color(0.08f, 0.08f, 0.11f, 0.96f);
    protected static readonly Color CardColor = new Color(0.12f, 0.12f, 0.16f);
    protected static readonly Color BarBack = new Color(0.20f, 0.20f, 0.25f);
    protected static readonly Color BarFill = new Color(0.55f, 0.82f, 0.35f);

    protected RectTransform content;
    protected bool closing;
    private System.Action onClosed;
    private bool focusPushed;

    /// <summary>The buttons that may carry the cursor, in nav order.</summary>
    protected readonly List<MonoBehaviour> navTargets = new List<MonoBehaviour>();

    /// <summary>The worded rows: the NES window stands behind them, each to its own
    /// edge, never pulled away from the words.</summary>
    protected const float WindowReach = 24f;

    protected static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

    protected void BuildFrame(int sortingOrder, string canvasName, System.Action onClosed)
    {
        this.onClosed = onClosed;
        CodeUIBuilder.EnsureEventSystem();

        Canvas canvas = CodeUIBuilder.CreateCanvas(transform, canvasName, sortingOrder);

        var backdrop = CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", Color.black, true, true);
        CodeUIBuilder.AddHoverBlocker(backdrop);

        content = CodeUIBuilder.CreateRect(canvas.transform, "Content");
        CodeUIBuilder.Place(content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(DesignWidth, DesignHeight));

        // Fit the whole design inside the window; the content never grows past its
        // design size.
        Vector2 reference = CanvasReferenceSize();
        // Worked example: a 960x540 reference gives min(1, 0.5, 0.5) = 0.5, so the design frame is
        // shown at half size; a 3840x2160 reference still gives 1, because the 1f in the list caps
        // the scale.
        float fit = Mathf.Min(new[] { 1f, reference.x / DesignWidth, reference.y / DesignHeight });
        content.localScale = new Vector3(fit, fit, 1f);

        // Every overlay states itself the same way.
        UiWobble.Pop(content);

        var focus = FieldCursorNavigator.Instance;
        if (focus != null)
        {
            focus.PushFocus(this);
            focusPushed = true;
            focus.SetHoverTargets(null);
        }
    }

    /// <summary>The worded rows that sit directly on the content go behind one
    /// window, once.</summary>
    private void FrameRows()
    {
        // Rows are wrapped only once; later calls to RegisterNavigation, for example after a page
        // closes, must not stack windows.
        if (rowsFramed || content == null) { return; }
        rowsFramed = true;

        var rows = navTargets.OfType<CodeUIButton>()
            .Where(b => b != null && b.transform.parent == content && b.name != "BackButton")
            .Select(b => (RectTransform)b.transform).ToList();
        // One window holds any number of rows.
        if (rows.Count > 1) { NesWindow.Behind(rows, new Vector2(0f, WindowReach), "RowsWindow"); }
    }

    /// <summary>
    /// Show the buttons the pointer can reach and put the cursor on the hovered one,
    /// or on the first when none is given.
    /// </summary>
    protected void RegisterNavigation(MonoBehaviour hovered)
    {
        FrameRows();

        // HasInstance is checked first so that reading Instance here does not depend on a
        // navigator existing.
        var focus = FieldCursorNavigator.HasInstance ? FieldCursorNavigator.Instance : null;
        if (focus == null) { return; }

        focus.SetHoverTargets(navTargets);
        if (hovered == null && navTargets.Count > 0)
        {
            hovered = navTargets[0];
        }

        if (hovered != null)
        {
            focus.ForceHover(hovered, true);
        }
    }

    /// <summary>A placed text; one line unless told to wrap.</summary>
    protected TextMeshProUGUI Text(Transform parent, string name, string text, float size,
        Color color, TextAlignmentOptions align, Vector2 anchor, Vector2 position,
        Vector2 box, bool wrap = false)
    {
        var label = CodeUIBuilder.CreateText(parent, name, text, size, color, align);
        label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        // One line that does not fit its box is ellipsised.
        if (!wrap) { label.overflowMode = TextOverflowModes.Ellipsis; }
        CodeUIBuilder.Place(label.rectTransform, anchor, anchor, position, box);
        return label;
    }

    /// <summary>The <see cref="CodeUIBuilder.CreatePanel"/>-shaped helper that knows the frame exists: parents default to
    /// the content rect and every use is placed.</summary>
    protected RectTransform Panel(string name, Color color, Vector2 anchor, Vector2 position, Vector2 size,
        Transform parent = null)
    {
        var image = CodeUIBuilder.CreatePanel(parent ?? content, name, color, false, false);
        CodeUIBuilder.Place(image.rectTransform, anchor, anchor, position, size);

        // Only the panel background takes the window outline.
        if (color == PanelColor)
        {
            NesWindow.Restyle(image, new Vector2(0f, WindowReach));
        }

        return image.rectTransform;
    }

    /// <summary>
    /// The shared button, registered with the cursor as it is built — so no screen
    /// has to remember to.
    /// </summary>
    protected CodeUIButton Button(string name, string label, Vector2 anchor, Vector2 position,
        Vector2 size, float fontSize, System.Action onClick, Transform parent = null)
    {
        var button = CodeUIBuilder.CreateButton(parent ?? content, name, label, size, fontSize,
            RowColor, RowHighlight, Color.white, onClick);
        CodeUIBuilder.Place((RectTransform)button.transform, anchor, anchor, position, size);
        navTargets.Add(button);
        return button;
    }

    /// <summary>
    /// The button that leaves this panel, in the bottom-right corner, styled as a
    /// window of its own.
    /// </summary>
    protected CodeUIButton BackButton(string label = "BACK")
    {
        var button = Button("BackButton", label, new Vector2(1f, 0f),
            new Vector2(-60f, 40f), new Vector2(220f, 56f),
            WindowReach, Cancel);
        NesWindow.Restyle(button.GetComponent<Image>(), 0f);
        return button;
    }

    private bool rowsFramed;

    protected virtual void Update()
    {
        if (closing) { return; }
        // Cancel is checked before the right click, and the method returns at once, so one frame
        // never cancels twice.
        if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel))
        {
            Cancel();
            return;
        }

        if (CursorModeService.GetMouseButtonDown(1))
        {
            Cancel();
        }
    }

    /// <summary>Back out of this screen, and give whoever spawned it their say.</summary>
    protected void Cancel()
    {
        if (closing) { return; }

        UiSounds.Close();
        // Close sets closing first, so it runs before the callback and a second Cancel or Update
        // returns early.
        Close();
        // The callback is taken and cleared before it is invoked, so a re-entrant Cancel from
        // inside it can never run it twice.
        var closedCallback = onClosed;
        onClosed = null;
        closedCallback?.Invoke();
    }

    protected void Close()
    {
        if (closing) { return; }
        closing = true;
        OnClosing();

        if (focusPushed && FieldCursorNavigator.HasInstance)
        {
            var focus = FieldCursorNavigator.Instance;
            if (focus != null)
            {
                focus.SetHoverTargets(null);
                focus.PopFocus(this);
            }

            focusPushed = false;
        }

        // Deactivating first stops this frame's remaining Update and input on the panel, because
        // Destroy only takes effect at the end of the frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    protected virtual void OnClosing()
    {
    }

    protected virtual void OnDestroy()
    {
        // Safety net for every destroy path, cursor focus must never leak.
        if (focusPushed && FieldCursorNavigator.HasInstance)
        {
            var focus = FieldCursorNavigator.Instance;
            if (focus != null)
            {
                // Close already pops focus and clears focusPushed, so this only runs when the
                // object is destroyed some other way.
                focus.ReleaseFocusOwnedBy(this);
            }

            focusPushed = false;
        }
    }

    /// <summary>
    /// Waits for the databases before building; if they never come up, shows a
    /// fallback with a way back.
    /// </summary>
    protected IEnumerator StandUpDatabaseThen(System.Action build)
    {
        if (GameDatabase.Instance == null)
        {
            yield return LoadingScreen.StandUpPersistentData();
            if (GameDatabase.Instance == null)
            {
                Debug.LogError($"[{GetType().Name}] Databases never came up.");
                Text(content, "Unavailable", "UNAVAILABLE", 34f, DimText,
                    TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 60f));
                BackButton();
                RegisterNavigation(null);
                yield break;
            }
        }

        try
        {
            build();
        }
        catch (System.Exception e)
        {
            // A failed build still leaves a way out of the panel.
            Debug.LogError($"[{GetType().Name}] Build failed: {e}");
            // The back button is added only when the build made no buttons at all, so a partly
            // built panel keeps its own.
            if (navTargets.Count == 0) { BackButton(); }
            RegisterNavigation(null);
        }
    }

    /// <summary>
    /// The reference resolution stretched to whatever the window actually is, using
    /// the smaller of the width and height scales, reported back in the reference
    /// axes so the caller divides by <c>DesignWidth/DesignHeight</c>.
    /// </summary>
    private static Vector2 CanvasReferenceSize()
    {
        Vector2 reference = CodeUIBuilder.ReferenceResolution;
        // A zero screen size falls back to the reference axis, so the scale comes out as 1 rather
        // than 0.
        float width = Screen.width > 0 ? Screen.width : reference.x;
        float height = Screen.height > 0 ? Screen.height : reference.y;

        float scale = Mathf.Min(width / reference.x, height / reference.y);
        // A scale at or near zero would blow up the divisions, so the plain reference is returned
        // instead. Example: a 1920x1080 reference in a 2560x1080 window gives scale min(1.333, 1)
        // = 1, so the result is 2560x1080.
        return scale <= 0.0001f ? reference : new Vector2(width / scale, height / scale);
    }

    /// <summary>A bar that can be told how full it is.</summary>
    protected Image Bar(Transform parent, string name, Vector2 anchor, Vector2 position,
        Vector2 size, float fill)
    {
        var rect = CodeUIBuilder.CreateBar(parent, name, size, BarBack, BarFill, out Image image);
        CodeUIBuilder.Place(rect, anchor, anchor, position, size);
        CodeUIBuilder.SetBarFill(image, Mathf.Clamp01(fill));
        return image;
    }

    /// <summary>Progress through the current rank, for any bar that wants to show it.</summary>
    protected static float RankProgress(int jp)
    {
        int rank = MetaProgression.RankFor(jp);
        if (rank >= MetaProgression.MaxRank) { return 1f; }

        // Rank 0 counts from 0 JP rather than from RankThreshold(0), so the first bar starts
        // empty.
        int floor = rank == 0 ? 0 : MetaProgression.RankThreshold(rank);
        int next = MetaProgression.RankThreshold(rank + 1);
        // A threshold that does not rise would divide by zero or go negative, so the bar reads
        // full instead.
        if (next <= floor) { return 1f; }
        // Example: floor 100, next 300 and jp 250 give (250-100)/200 = 0.75.
        return Mathf.Clamp01((float)(jp - floor) / (next - floor));
    }

    /// <summary>What moving up takes, worded the way Renown is worded.</summary>
    protected static string NextRankText(int jp)
    {
        int rank = MetaProgression.RankFor(jp);
        return rank >= MetaProgression.MaxRank
            ? "Max Renown"
            : $"{MetaProgression.RankThreshold(rank + 1) - jp} JP to Renown {rank + 1}";
    }
}
