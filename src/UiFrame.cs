/*
 * Turns a script-driven UI element into a rendered Unity frame and keeps its look and position in
 * step with script state. Placement runs through ApplyAnchors, which either writes the
 * RectTransform once against the parent or hands the work to a UiAnchorFollow for anchors that
 * target another frame; Width, Height and Anchors must be set before it is called. Button art and
 * label styles are chosen from one cached state by RefreshButtonVisual, which the hover methods
 * call before they drive the pointer, tooltip, scroll reveal and the OnEnter and OnLeave scripts.
 * Unity lifecycle callbacks are forwarded to Host as OnShow, OnHide and OnUpdate calls, and the
 * shown and hidden ones wait until Start has run.
 */
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One rendered frame of an addon UI.
/// </summary>
public class UiFrame : MonoBehaviour, IHoverTarget
{
    public UiHost Host;
    public string Kind;
    public string FrameName;
    public Table Lua;
    public UiFrame ParentFrame;
    public readonly List<UiAnchorDef> Anchors = new();
    public bool ButtonEnabled = true;
    /// <summary>
    /// Last state drawn by RefreshButtonVisual: 0 normal, 1 hovered, 2 disabled. Starting at -1
    /// makes the first refresh draw even without force.
    /// </summary>
    private int visualState = -1;
    public bool Runtime;
    public bool PassKeys;
    public bool Hovered { get; private set; }
    public bool IsButton => Kind == "Button";

    public TMP_Text Text;
    public Image Image;
    public Image Fill;          // StatusBar's fill
    public ScrollRect Scroll;
    public RectTransform Content;
    public float Width, Height;
    public float Max = 1, Value;

    public readonly Dictionary<string, DynValue> Scripts = new();
    public readonly HashSet<string> Events = new();
    /// <summary>
    /// Follower added by ApplyAnchors for anchors that target a non-parent frame. Each ApplyAnchors
    /// call destroys it and may create a new one.
    /// </summary>
    private UiAnchorFollow follow;

    public RectTransform Rect => (RectTransform)transform;

    // Art: backdrop textures.

    public string FrameNormal, FrameLit, FrameOff;

    // Label styling so text follows button hover.

    public string StyleNormal, StyleLit, StyleOff;
    public string Tooltip;
    public string Finger;
    public bool FitText;

    public void SetBackdrop(string frameName)
    {
        // Texture frames skip the empty-name and fallback handling below; a found frame is applied
        // to the existing Image and nothing else changes.
        if (Kind == "Texture")
        {
            Host.Pack?.Frame(frameName)?.Apply(Image);
            return;
        }
        if (string.IsNullOrEmpty(frameName))
        {
            // Buttons keep their Image enabled here, because it is the surface their hover
            // raycasts hit.
            if (Image != null && Kind != "Button")
            {
                Image.enabled = false;
            }
            return;
        }

        EnsureBackdrop();
        var s = Host.Pack?.Frame(frameName);
        if (s != null)
        {
            s.Apply(Image);
        }
        else
        {
            // Missing pack or unknown name: the backdrop is hidden, though buttons turn it back on
            // just below.
            Image.enabled = false;
        }

        if (IsButton)
        {
            // A disabled Graphic takes no raycasts, so buttons without art get a fully
            // transparent, sprite-less image instead.
            if (!Image.enabled)
            {
                Image.enabled = true;
                Image.sprite = null;
                Image.color = new Color(1, 1, 1, 0);
            }
            Image.raycastTarget = true;
        }
    }

    public void EnsureBackdrop()
    {
        if (Image != null)
        {
            return;
        }

        // Created once, lazily. As first sibling it draws behind other children, ignoreLayout
        // keeps parent layout groups from placing it, and full-stretch anchors with zero offsets
        // make it fill the frame.
        var go = new GameObject("Backdrop", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.layer = gameObject.layer;
        go.transform.SetParent(transform, false);
        go.transform.SetAsFirstSibling();
        go.AddComponent<LayoutElement>().ignoreLayout = true;
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        Image = go.GetComponent<Image>();
        Image.raycastTarget = IsButton;
        if (IsButton)
        {
            Image.color = new Color(1, 1, 1, 0);
        }
    }
    public void ApplyStyle(string style)
    {
        if (Text == null || string.IsNullOrEmpty(style)) return;
        HudText.Apply(Text, (Newtonsoft.Json.Linq.JToken)style, Host.Pack, 1f);
        // Autosizing is enabled once, ranging from the styled size down to half, for example 24
        // down to 12. Later styles leave that range as it is.
        if (FitText && !Text.enableAutoSizing)
        {
            Text.fontSizeMax = Text.fontSize;
            Text.fontSizeMin = Text.fontSize * 0.5f;
            Text.enableAutoSizing = true;
        }
    }

    public void RefreshButtonVisual(bool force = false)
    {
        if (!IsButton)
        {
            return;
        }

        // Disabled outranks hover: with ButtonEnabled false and Hovered true the state is 2.
        var state = !ButtonEnabled ? 2 : Hovered ? 1 : 0;
        if (state == visualState && !force)
        {
            return;
        }

        visualState = state;
        // Missing lit or off art falls back to normal art. With no art at all, an existing Image
        // is made transparent instead of hidden.
        var f = state switch { 2 => FrameOff ?? FrameNormal, 1 => FrameLit ?? FrameNormal, _ => FrameNormal };
        if (!string.IsNullOrEmpty(f))
        {
            SetBackdrop(f);
        }
        else if (Image != null)
        {
            Image.color = new Color(1, 1, 1, 0);
        }

        var s = state switch { 2 => StyleOff ?? StyleNormal, 1 => StyleLit ?? StyleNormal, _ => StyleNormal };
        if (!string.IsNullOrEmpty(s))
        {
            ApplyStyle(s);
        }

        // Without its own off style, a disabled button dims its text to 0.45 alpha. Any other
        // state brings the alpha back to 1.
        if (Text != null && state == 2 && StyleOff == null)
        {
            Text.alpha = 0.45f;
        }
        else if (Text != null && Text.alpha < 1f && state != 2)
        {
            Text.alpha = 1f;
        }

        if (TryGetComponent(out HoverButton hb))
        {
            hb.interactable = ButtonEnabled;
        }

        // Child FontStrings with a lit style follow this button's hover.
        if (litTexts == null || litTexts.Count == 0)
        {
            // Collects descendant FontStrings, inactive ones included, that have a lit style and
            // whose nearest button is this one, so labels of nested buttons are left to those
            // buttons. An empty result is searched again on every refresh.
            litTexts = GetComponentsInChildren<UiFrame>(true).Where(c => c != this
                && c.Kind == "FontString" && c.StyleLit != null && c.NearestButton() == this).ToList();
        }

        foreach (var label in litTexts)
        {
            if (label == null)
            {
                continue;
            }

            // Disabled counts as not lit, so those labels get their normal style.
            label.ApplyStyle(state == 1 ? label.StyleLit : label.StyleNormal);
        }
    }

    /// <summary>The nearest button among this frame and its ancestors.</summary>
    public UiFrame NearestButton()
    {
        // Walks ParentFrame links, not the Transform hierarchy, and returns this frame when it is
        // itself a button.
        for (var f = this; f != null; f = f.ParentFrame)
        {
            if (f.IsButton)
            {
                return f;
            }
        }

        return null;
    }

    private System.Collections.Generic.List<UiFrame> litTexts;

    public void OnHovered()
    {
        // The guard makes repeated hover calls harmless, so the pointer, tooltip and OnEnter fire
        // once for each hover.
        if (Hovered)
        {
            return;
        }

        Hovered = true;
        RefreshButtonVisual();
        var pointers = FieldMenuPointerManager.Instance;
        if (pointers != null && Host.ShowsFinger && Finger != "none")
        {
            // "edge" shows the pointer without a label to follow. Otherwise the pointer follows
            // FingerLabel's text. fingerAnchor is filled by reference and handed back to
            // ClearPointerAt on unhover.
            var attach = Finger == "edge" ? null : FingerLabel();
            pointers.ShowPointerAfterWords(Rect, attach, ref fingerAnchor, !ButtonEnabled);
        }
        GetComponentInParent<UiScrollKeeper>()?.Reveal(Rect);

        if (!string.IsNullOrEmpty(Tooltip))
        {
            Host.Tooltip.ShowFor(this, Tooltip);
        }

        Host.Call(this, "OnEnter");
    }

    public void OnUnhovered()
    {
        if (!Hovered)
        {
            return;
        }

        // While keyboard navigation still holds this frame as its current hover, a pointer leave
        // is ignored so the selection stays lit. A leave that the navigator starts itself still
        // proceeds.
        if (FieldCursorNavigator.HasInstance && !FieldCursorNavigator.IsUnhovering
            && FieldCursorNavigator.UsingKeyboard && FieldCursorNavigator.Instance.CurrentHover == this)
        {
            return;
        }

        Unhover();
    }

    private void Unhover()
    {
        if (!Hovered)
        {
            return;
        }

        Hovered = false;
        RefreshButtonVisual();
        var pointers = FieldMenuPointerManager.Instance;
        if (pointers != null && Host.ShowsFinger)
        {
            pointers.ClearPointerAt(Rect, fingerAnchor);
        }

        // Only the owner hides the tooltip, so leaving one frame cannot hide a tooltip just shown
        // for another.
        if (Host.Tooltip.Owner == this)
        {
            Host.Tooltip.Hide();
        }
        Host.Call(this, "OnLeave");
    }
    private RectTransform fingerAnchor;

    private TMP_Text FingerLabel()
    {
        // Own visible, non-empty text comes first, then the Lua fields Label, Name and Text in
        // that order. A null result means no label.
        if (Text != null && Text.isActiveAndEnabled && !string.IsNullOrEmpty(Text.text))
        {
            return Text;
        }

        foreach (var k in new[] { "Label", "Name", "Text" })
        {
            var f = UiApi.FrameOf(Lua.Get(k));
            if (f?.Text != null && f.Text.isActiveAndEnabled && !string.IsNullOrEmpty(f.Text.text))
            {
                return f.Text;
            }
        }

        return null;
    }

    /// <summary>
    /// Place per anchors. A sibling anchor is followed in LateUpdate, so it tracks the
    /// sibling's geometry as it moves.
    /// </summary>
    public void ApplyAnchors()
    {
        var rt = Rect;
        if (follow != null)
        {
            Destroy(follow);
            follow = null;
        }

        // With no anchors only the size is set, and the position stays as it was.
        if (Anchors.Count == 0)
        {
            rt.sizeDelta = new Vector2(Width, Height);
            return;
        }

        // True when any RelativeTo resolves to a frame other than ParentFrame. Names that do not
        // resolve count as the parent. The follower then places the frame from Anchors[0] alone.
        var sibling = Anchors.Any(a => !string.IsNullOrEmpty(a.RelativeTo)
            && Host.Resolve(a.RelativeTo, this) is { } t && t != ParentFrame);
        if (sibling)
        {
            follow = gameObject.AddComponent<UiAnchorFollow>();
            follow.Bind(this);
        }
        else
        {
            ApplyToParent(rt, Anchors, Width, Height);
        }
    }

    /// <summary>
    /// Unknown or null names map to the center. For example, "TOPRIGHT" gives (1, 1).
    /// </summary>
    public static Vector2 PointOf(string p) => p switch
    {
        "TOPLEFT" => new Vector2(0, 1), "TOP" => new Vector2(.5f, 1), "TOPRIGHT" => new Vector2(1, 1),
        "LEFT" => new Vector2(0, .5f), "CENTER" => new Vector2(.5f, .5f), "RIGHT" => new Vector2(1, .5f),
        "BOTTOMLEFT" => new Vector2(0, 0), "BOTTOM" => new Vector2(.5f, 0), "BOTTOMRIGHT" => new Vector2(1, 0),
        _ => new Vector2(.5f, .5f),
    };

    /// <summary>Anchor a RectTransform within its parent per addon anchor primitives.</summary>
    public static void ApplyToParent(RectTransform rt, List<UiAnchorDef> anchors, float width, float height)
    {
        var aMin = rt.anchorMin;
        var aMax = rt.anchorMax;
        var off = rt.offsetMin;
        var offMax = rt.offsetMax;
        var pivot = new Vector2(.5f, .5f);

        // Per axis: opposite-point pair (TOPLEFT+BOTTOMRIGHT) stretches, anything else sizes.
        for (var axis = 0; axis < 2; axis++) // 0 = x, 1 = y
        {
            UiAnchorDef low = null, high = null, any = null;
            foreach (var a in anchors)
            {
                var v = PointOf(a.Point)[axis];
                // Only the first anchor of each class counts on each axis. "TOP" is middle on x
                // and high on y.
                if (v == 0) { low ??= a; }
                else if (v == 1) { high ??= a; }
                else { any ??= a; }
            }

            var size = axis == 0 ? width : height;
            // Stretch: the anchors come from the relative points and the offsets from X and Y, so
            // Width or Height is ignored on this axis.
            if (low != null && high != null)
            {
                // Both edges: the addon sized this axis itself.
                aMin[axis] = PointOf(low.RelativePoint ?? low.Point)[axis];
                aMax[axis] = PointOf(high.RelativePoint ?? high.Point)[axis];
                off[axis] = axis == 0 ? low.X : low.Y;
                offMax[axis] = axis == 0 ? high.X : high.Y;
                pivot[axis] = .5f;
                continue;
            }

            // Size kept: one point, measured from its edge toward shrink.
            var a1 = low ?? high ?? any ?? anchors[0];
            var anchor = PointOf(a1.RelativePoint ?? a1.Point)[axis];
            var onSelf = PointOf(a1.Point)[axis];
            var ofs = axis == 0 ? a1.X : a1.Y;
            aMin[axis] = aMax[axis] = anchor;
            pivot[axis] = onSelf;
            off[axis] = ofs - onSelf * size;
            offMax[axis] = ofs + (1 - onSelf) * size;
        }

        rt.anchorMin = aMin;
        rt.anchorMax = aMax;
        rt.pivot = pivot;
        rt.offsetMin = off;
        rt.offsetMax = offMax;
    }

    /// <summary>Runtime geometry from script (CreateFrame then SetWidth/SetPoint).</summary>
    public void SetRect(float x, float y, float w, float h)
    {
        Anchors.Clear();
        // Replaces all anchors. y counts downward from the parent's top, so SetRect(10, 20, …)
        // puts the top-left 10 right and 20 down.
        Anchors.Add(new UiAnchorDef { Point = "TOPLEFT", RelativePoint = "TOPLEFT", X = x, Y = -y });
        Width = w;
        Height = h;
        ApplyAnchors();
    }

    public void RefreshBar()
    {
        if (Fill == null)
        {
            return;
        }

        // Example: Min 0, Max 200, Value 50 gives f 0.25, so the fill spans the left quarter. When
        // Max is not above Min the bar is empty.
        var f = Max > Min ? Mathf.Clamp01((Value - Min) / (Max - Min)) : 0f;
        var fr = Fill.rectTransform;
        fr.anchorMin = Vector2.zero;
        fr.anchorMax = new Vector2(f, 1);
        // Hides fractions too small to see instead of drawing a sliver.
        Fill.enabled = f > 0.001f;
    }

    public float Min;

    private void OnEnable()
    {
        if (Host == null)
        {
            return;
        }

        Host.MarkDirty();
        // Enabling before Start has run marks Host dirty but fires no OnShow.
        if (started)
        {
            Host.Call(this, "OnShow");
        }
    }

    /// <summary>OnShow and OnHide fire only once the frame has started.</summary>
    private void Start() => started = true;
    private bool started;

    private void OnDisable()
    {
        if (Host == null)
        {
            return;
        }

        Host.MarkDirty();
        if (Hovered)
        {
            // Goes straight to Unhover, past the keyboard hold in OnUnhovered, so the pointer and
            // tooltip are cleared when the frame is hidden.
            Unhover();
        }
        if (started)
        {
            Host.Call(this, "OnHide");
        }
    }

    private void Update()
    {
        // Only OnUpdate-registered frames.
        if (Host != null && Scripts.ContainsKey("OnUpdate"))
        {
            // Unscaled time keeps OnUpdate scripts running while the time scale is zero.
            Host.Call(this, "OnUpdate", DynValue.NewNumber(Time.unscaledDeltaTime));
        }
    }

    private void OnDestroy() => Host?.Forget(this);
}

/// <summary>
/// Has no effect without a Host.
/// </summary>
public sealed class UiAdjustableFrame : UiFrame, IHorizontalAdjustable
{
    /// <summary>Left/right input forwarded to the frame's OnLeftRight script.</summary>
    public void Adjust(int direction) => Host?.Call(this, "OnLeftRight", DynValue.NewNumber(direction));
}
