using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game-facing widget object: <c>ui.FindFrame("x"):SetPoint(...)</c>. Thin handles — the
/// host owns every frame; these only expose the WoW widget vocabulary scripts actually use.
/// </summary>
[MoonSharpUserData]
public sealed class UiFrameApi
{
    [MoonSharpHidden] public readonly UiFrame Frame;

    [MoonSharpHidden]
    public UiFrameApi(UiFrame f)
    {
        Frame = f;
    }

    UiHost Host => Frame.Host;

    static DynValue T(UiFrame f)
    {
        return f == null ? DynValue.Nil : DynValue.NewTable(f.Lua);
    }

    static float N(DynValue v, float d = 0)
    {
        return v != null && v.Type == DataType.Number ? (float)v.Number : d;
    }

    public string GetName()
    {
        return Frame.FrameName;
    }

    public string GetKind()
    {
        return Frame.Kind;
    }

    public DynValue GetParent()
    {
        return T(Frame.ParentFrame);
    }

    public void Show()
    {
        SetShown(true);
    }

    public void Hide()
    {
        SetShown(false);
    }

    public bool IsShown()
    {
        return Frame.gameObject.activeSelf;
    }

    public bool IsVisible()
    {
        return Frame.gameObject.activeInHierarchy;
    }

    public void SetShown(bool on)
    {
        // An unchanged state returns early, so the host is not marked dirty for no change.
        if (Frame.gameObject.activeSelf == on)
        {
            return;
        }

        Frame.gameObject.SetActive(on);
        Host.MarkDirty();
    }

    public void SetAlpha(float a)
    {
        // The CanvasGroup is added on first use and reused afterwards. Its alpha also applies to
        // every child of the frame.
        if (!Frame.TryGetComponent(out CanvasGroup group))
        {
            group = Frame.gameObject.AddComponent<CanvasGroup>();
        }
        group.alpha = a;
    }

    public void SetScale(float s)
    {
        // The z scale is kept at 1 so only the flat UI axes are scaled.
        Frame.transform.localScale = new Vector3(s, s, 1);
    }

    /// <summary>Rotate the frame about its pivot by a number of degrees.</summary>
    public void SetRotation(float degrees)
    {
        Frame.transform.localRotation = Quaternion.Euler(0, 0, degrees);
    }

    public void SetPoint(string point, DynValue a = null, DynValue b = null, DynValue c = null, DynValue d = null)
    {
        UiAnchorDef anchor = new UiAnchorDef {Point = (point ?? "CENTER").ToUpperInvariant()};
        // Nil and missing arguments are dropped first, so the remaining ones are read by position
        // and not by parameter slot. For example, SetPoint("TOP", nil, "BOTTOM", 0, -4) reads
        // "BOTTOM" as the relative point.
        List<DynValue> args = new[] {a, b, c, d}.Where(x => x != null && !x.IsNil()).ToList();
        int i = 0;
        // A frame passed as a table or userdata is the relative target. A frame that resolves to
        // null, or to this frame's own parent, leaves RelativeTo null.
        if (i < args.Count && (args[i].Type == DataType.Table || args[i].Type == DataType.UserData))
        {
            UiFrame rel = UiApi.FrameOf(args[i]);
            // An anchor to the parent needs no name: absence means the parent.
            anchor.RelativeTo = rel != null && rel != Frame.ParentFrame ? Register(rel) : null;
            i++;
        }
        else if (i < args.Count && args[i].Type == DataType.String && i + 1 < args.Count && args[i + 1].Type == DataType.String)
        {
            anchor.RelativeTo = args[i].String;
            i++;
        }

        if (i < args.Count && args[i].Type == DataType.String)
        {
            anchor.RelativePoint = args[i++].String.ToUpperInvariant();
        }

        if (i < args.Count)
        {
            // Offsets that are not numbers become 0 instead of failing.
            anchor.X = N(args[i++]);
        }

        if (i < args.Count)
        {
            anchor.Y = N(args[i++]);
        }

        // One anchor per point — a later SetPoint of the same point replaces.
        Frame.Anchors.RemoveAll(x => x.Point == anchor.Point);
        Frame.Anchors.Add(anchor);
        // Anchors are reapplied after every change so the RectTransform matches the anchor list
        // straight away.
        Frame.ApplyAnchors();
    }

    string Register(UiFrame rel)
    {
        return Host.NameOf(rel);
    }

    public void ClearAllPoints()
    {
        Frame.Anchors.Clear();
        Frame.ApplyAnchors();
    }

    /// <summary>Pin all four corners to the parent — the usual "fill the parent" call.</summary>
    public void SetAllPoints()
    {
        Frame.Anchors.Clear();
        Frame.Anchors.Add(new UiAnchorDef {Point = "TOPLEFT"});
        Frame.Anchors.Add(new UiAnchorDef {Point = "BOTTOMRIGHT"});
        Frame.ApplyAnchors();
    }

    public void SetRect(float x, float y, float w, float h)
    {
        Frame.SetRect(x, y, w, h);
    }

    public void SetSize(float w, float h)
    {
        // Width and height are stored before the anchors are reapplied, because ApplyAnchors reads
        // them.
        Frame.Width = w;
        Frame.Height = h;
        Frame.ApplyAnchors();
    }

    public void SetWidth(float w)
    {
        Frame.Width = w;
        Frame.ApplyAnchors();
    }

    public void SetHeight(float h)
    {
        Frame.Height = h;
        Frame.ApplyAnchors();
    }

    /// <summary>
    /// This reads the laid-out rect, so it can differ from the value last passed to SetWidth when
    /// anchors stretch the frame.
    /// </summary>
    public float GetWidth()
    {
        return Frame.Rect.rect.width;
    }

    public float GetHeight()
    {
        return Frame.Rect.rect.height;
    }

    public void SetScript(string handler, DynValue fn)
    {
        // Passing nil or no function removes the handler rather than storing a nil.
        if (fn == null || fn.IsNil())
        {
            Frame.Scripts.Remove(handler);
        }
        else
        {
            Frame.Scripts[handler] = fn;
        }
    }

    public DynValue GetScript(string handler)
    {
        return Frame.Scripts.TryGetValue(handler, out DynValue fn) ? fn : DynValue.Nil;
    }

    public void RegisterEvent(string ev)
    {
        Host.Register(Frame, ev);
    }

    public void UnregisterEvent(string ev)
    {
        Host.Unregister(Frame, ev);
    }

    /// <summary>Swap the backdrop frame-file at runtime.</summary>
    public void SetFrame(string frameName)
    {
        Frame.SetBackdrop(frameName);
    }

    /// <summary>The immediate child frames.</summary>
    public DynValue GetChildren()
    {
        Table t = new Table(Host.Lua);
        int i = 1;
        // This search is recursive and includes inactive frames. Only frames whose ParentFrame is
        // this frame are kept, so grandchildren are skipped. The resulting Lua array is 1-based.
        foreach (UiFrame c in Frame.Content.GetComponentsInChildren<UiFrame>(true))
        {
            if (c.ParentFrame == Frame)
            {
                t[i++] = c.Lua;
            }
        }

        return DynValue.NewTable(t);
    }

    public void Destroy()
    {
        // The frame is deactivated first because Unity destroys it only at the end of the frame,
        // and until then it would still show and react.
        Frame.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(Frame.gameObject);
    }

    // ---- Content ---------------------------------------------------------------------------

    public void SetText(DynValue text)
    {
        if (Frame.Text == null)
        {
            return;
        }

        // Nil clears the text to an empty string. Any other value is cast to a string and then
        // expanded through UiApi.Expand.
        Frame.Text.text = text == null || text.IsNil() ? "" : UiApi.Expand(text.CastToString(), Host);
        FitTextNow();
    }

    /// <summary>Fit a ContentSizeFitter'd text to its *current* text this frame, so a width read
    /// back in the same frame is not the previous frame's size.</summary>
    void FitTextNow()
    {
        TMP_Text text = Frame.Text;
        if (text == null || !text.TryGetComponent(out ContentSizeFitter fitter))
        {
            return;
        }

        RectTransform rt = text.rectTransform;
        Vector2 size = rt.sizeDelta;
        // Only the axes the fitter drives are overwritten, and the other axis keeps its sizeDelta.
        if (fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize)
        {
            size.x = text.preferredWidth;
        }

        if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
        {
            size.y = text.preferredHeight;
        }

        rt.sizeDelta = size;
    }

    /// <summary>The frame's text. Nil when the frame has no text element.</summary>
    public string GetText()
    {
        return Frame.Text == null ? null : Frame.Text.text;
    }

    /// <summary>The pixel width the frame's text wants at its font size.</summary>
    public float GetTextWidth()
    {
        if (Frame.Text == null)
        {
            return 0;
        }

        // The mesh is rebuilt so that preferredWidth reflects text set earlier in this frame.
        Frame.Text.ForceMeshUpdate();
        // Never past the frame's own width.
        float cap = Frame.Text.rectTransform.rect.width;
        // A width of zero or less means there is no usable rect, so no cap is applied.
        return Mathf.Min(Frame.Text.preferredWidth, cap > 0 ? cap : float.MaxValue);
    }

    /// <summary>The frame's top-left corner and size in its parent's local coordinates
    /// (y-down from the parent's top edge).</summary>
    public DynValue GetRect()
    {
        RectTransform rt = Frame.Rect;
        RectTransform parent = rt.parent as RectTransform;
        Rect r = rt.rect;
        // The top-left corner is the rect's (xMin, yMax) corner after scale and rotation, offset
        // by the local position. For example, a 100x40 rect with a centre pivot at (10, 5) gives a
        // top-left of (-40, 25).
        Vector2 topLeft = (Vector2)rt.localPosition
            + (Vector2)(rt.localRotation * new Vector3(r.xMin * rt.localScale.x, r.yMax * rt.localScale.y, 0));
        // With no parent RectTransform, the parent rect is all zeros, so the coordinates are
        // measured from the parent origin.
        Rect pr = parent != null ? parent.rect : default;
        float x = topLeft.x - pr.xMin;
        // The y value is flipped so that it grows downward from the parent's top edge.
        float y = pr.yMax - topLeft.y;
        return DynValue.NewTuple(
            DynValue.NewNumber(x),
            DynValue.NewNumber(y),
            DynValue.NewNumber(rt.rect.width),
            DynValue.NewNumber(rt.rect.height));
    }

    /// <summary>Set the normal style-file and render it instantly.</summary>
    public void SetStyle(string style)
    {
        Frame.StyleNormal = style;
        // Paint the right *state*: a hovered button keeps its lit style.
        UiFrame button = Frame.NearestButton();
        // The normal style is stored even when the lit style is the one painted, so that leaving
        // hover restores the new style.
        Frame.ApplyStyle(button != null && button.Hovered && Frame.StyleLit != null ? Frame.StyleLit : style);
        FitTextNow();
    }

    public void SetTextColor(DynValue colour)
    {
        if (Frame.Text != null)
        {
            Frame.Text.color = UiApi.ColourOf(Host, colour, Frame.Text.color);
        }
    }

    public void SetJustifyH(string h)
    {
        if (Frame.Text != null)
        {
            Frame.Text.alignment = UiHost.Alignment(h, null, Frame.Text.alignment);
        }
    }

    public void SetTexture(string spec)
    {
        UiApi.SetTexture(Frame, spec);
    }

    /// <summary>Tint an existing Image or text element in place — the WoW vocabulary is
    /// <c>SetVertexColor</c>.</summary>
    public void SetVertexColor(DynValue colour)
    {
        // An Image takes precedence over the text element when the frame has both.
        Graphic g = (Graphic) Frame.Image ?? Frame.Text;
        if (g != null)
        {
            Color c = UiApi.ColourOf(Host, colour, g.color);
            // Text elements take the colour directly, while Image colours go through
            // HudFrames.AsWrittenAny first.
            g.color = g is TMP_Text ? c : HudFrames.AsWrittenAny(c);
        }
    }

    /// <summary>Desaturate an Image in place — the WoW vocabulary is
    /// <c>SetDesaturated</c>. This tints the Image's own colour.</summary>
    public void SetDesaturated(bool on)
    {
        if (Frame.Image != null)
        {
            // The alpha is kept either way. Turning desaturation off resets the tint to white,
            // which discards any earlier SetVertexColor tint.
            Frame.Image.color = on
                ? new Color(0.45f, 0.45f, 0.5f, Frame.Image.color.a)
                : new Color(1, 1, 1, Frame.Image.color.a);
        }
    }

    // ---- StatusBar ---------------------------------------------------------------------------

    public void SetMinMaxValues(float min, float max)
    {
        Frame.Min = min;
        Frame.Max = max;
        // RefreshBar runs after every change to the range or the value, so the fill always matches
        // the current state.
        Frame.RefreshBar();
    }

    public void SetValue(float v)
    {
        Frame.Value = v;
        Frame.RefreshBar();
    }

    public float GetValue()
    {
        return Frame.Value;
    }

    /// <summary>Recolour the bar's fill art in place, without swapping its frame-file.</summary>
    public void SetFill(DynValue colour)
    {
        if (Frame.Fill != null)
        {
            Frame.Fill.color = HudFrames.AsWrittenAny(UiApi.ColourOf(Host, colour, Frame.Fill.color));
        }
    }

    // ---- Buttons -----------------------------------------------------------------------------

    public void Enable()
    {
        Frame.ButtonEnabled = true;
        Frame.RefreshButtonVisual(true);
    }

    public void Disable()
    {
        Frame.ButtonEnabled = false;
        Frame.RefreshButtonVisual(true);
    }

    public void SetEnabled(bool on)
    {
        Frame.ButtonEnabled = on;
        Frame.RefreshButtonVisual(true);
    }

    public bool IsEnabled()
    {
        return Frame.ButtonEnabled;
    }

    public void Click()
    {
        Host.Click(Frame, "LeftButton");
    }

    public bool IsHovered()
    {
        return Frame.Hovered;
    }

    /// <summary>Where the pointer sits across this frame's width, 0..1 — -1 under keyboard
    /// input or when the pointer is not over the frame.</summary>
    public float GetMouseFraction()
    {
        // Under keyboard input, -1 is returned even if the pointer happens to be over the frame.
        if (FieldCursorNavigator.UsingKeyboard)
        {
            return -1;
        }

        Canvas canvas = Frame.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the screen-to-local conversion. Other render
        // modes use the canvas camera.
        Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;
        RectTransform rt = Frame.Rect;
        // The pointer's own screen position, so a software cursor is followed too.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, CursorModeService.PointerPosition, camera, out Vector2 local))
        {
            return -1;
        }

        Rect r = rt.rect;
        if (!r.Contains(local))
        {
            return -1;
        }

        // Dividing by at least 1 keeps a zero-width rect from dividing by zero.
        return Mathf.Clamp01((local.x - r.xMin) / Mathf.Max(1f, r.width));
    }

    /// <summary>The tooltip spec the host builds the card from. Cleared by assigning nil.</summary>
    public void SetTooltip(DynValue spec)
    {
        Frame.Tooltip = spec == null || spec.IsNil() ? null : spec.CastToString();
    }

    /// <summary>Set the normal/lit/off faces as raw frame-file names, for buttons built at
    /// runtime. Applies the current face now.</summary>
    public void SetFrames(DynValue normal, DynValue lit = null, DynValue off = null)
    {
        // Any non-string argument, nil included, clears that face to null.
        Frame.FrameNormal = normal != null && normal.Type == DataType.String ? normal.String : null;
        Frame.FrameLit = lit != null && lit.Type == DataType.String ? lit.String : null;
        Frame.FrameOff = off != null && off.Type == DataType.String ? off.String : null;
        Frame.RefreshButtonVisual(true);
    }

    /// <summary>Style-name counterpart of <see cref="SetFrames"/>: name the styles that carry
    /// this button's face instead of the raw frame-file names.</summary>
    public void SetStyles(DynValue normal, DynValue lit = null, DynValue off = null)
    {
        Frame.StyleNormal = normal != null && normal.Type == DataType.String ? normal.String : null;
        Frame.StyleLit = lit != null && lit.Type == DataType.String ? lit.String : null;
        Frame.StyleOff = off != null && off.Type == DataType.String ? off.String : null;
        Frame.RefreshButtonVisual(true);
    }

    /// <summary>Move keyboard focus onto this very control.</summary>
    public void Focus()
    {
        UiScreen screen = Frame.GetComponentInParent<UiScreen>();
        if (screen != null)
        {
            screen.Focus(Frame);
        }
    }

    /// <summary>Close the screen this frame lives on — WoW's
    /// HideUIPanel(self:GetParent()).</summary>
    public void CloseScreen()
    {
        UiScreen screen = Frame.GetComponentInParent<UiScreen>();
        screen?.Close();
    }
}

/// <summary>The <c>ggui.tooltip</c> namespace — drive the host's one shared tooltip
/// (<see cref="UiTooltip"/>), with the WoW <c>GameTooltip</c> build vocabulary.</summary>
[MoonSharpUserData]
public sealed class UiTooltipApi
{
    readonly UiHost host;

    [MoonSharpHidden]
    public UiTooltipApi(UiHost h)
    {
        host = h;
    }

    Color? C(DynValue v)
    {
        // A nil colour stays null, so the tooltip can apply its own default. Any other value falls
        // back to white if it cannot be read.
        return v == null || v.IsNil() ? null : (Color?) UiApi.ColourOf(host, v, Color.white);
    }

    /// <summary>Build against a frame: tooltips anchor to their owner (WoW's GameTooltip owner).</summary>
    public void SetOwner(DynValue frame, string anchor = null)
    {
        host.Tooltip.SetOwner(UiApi.FrameOf(frame), anchor);
    }

    public void ClearLines()
    {
        host.Tooltip.ClearLines();
    }

    public void SetText(string text, DynValue colour = null)
    {
        host.Tooltip.SetText(text, C(colour));
    }

    public void AddLine(string text, DynValue colour = null)
    {
        host.Tooltip.AddLine(text, C(colour), "tooltipText");
    }

    public void AddDoubleLine(string left, string right, DynValue lc = null, DynValue rc = null)
    {
        host.Tooltip.AddDoubleLine(left, right, C(lc), C(rc));
    }

    public void Show()
    {
        host.Tooltip.Show();
    }

    public void Hide()
    {
        host.Tooltip.Hide();
    }

    // Structured setters (the WoW GameTooltip family SetAction/SetSpell/SetItemByID rule):
    // build the card from game facts with the host's own words, instead of receiving a
    // pre-built caption.
    public void SetSigil(string id)
    {
        host.Tooltip.ClearLines();
        // Lines are cleared before filling so that a new card never keeps the lines of the
        // previous one.
        UiGame.FillTooltip(host.Tooltip, "sigil:" + id);
    }

    public void SetItem(string id)
    {
        host.Tooltip.ClearLines();
        UiGame.FillTooltip(host.Tooltip, "item:" + id);
    }

    public void SetStatus(string id)
    {
        host.Tooltip.ClearLines();
        UiGame.FillTooltip(host.Tooltip, "status:" + id);
    }

    public void SetStat(string name)
    {
        host.Tooltip.ClearLines();
        UiGame.FillTooltip(host.Tooltip, "stat:" + name);
    }

    public void SetMember(int index)
    {
        host.Tooltip.ClearLines();
        UiGame.FillTooltip(host.Tooltip, "member:" + index);
    }

    /// <summary>Escape hatch: fill one spec at the tooltip — the same "kind:id" grammar
    /// <see cref="UiFrame.Tooltip"/> accepts — or fall back to plain text.</summary>
    public void SetSpec(string spec)
    {
        host.Tooltip.ClearLines();
        // A spec that FillTooltip does not accept is shown as plain text.
        if (!UiGame.FillTooltip(host.Tooltip, spec))
        {
            host.Tooltip.SetText(spec);
        }
    }
}

/// <summary>The <c>ggui.theme</c> namespace: colours and frame-file names by name.</summary>
[MoonSharpUserData]
public sealed class UiThemeApi
{
    readonly UiHost host;

    [MoonSharpHidden]
    public UiThemeApi(UiHost h)
    {
        host = h;
    }

    public string Color(string name)
    {
        if (host.Pack == null)
        {
            // Without a pack, the colour is opaque white, the same default Pack.Color is given
            // below.
            return "#ffffffff";
        }

        UnityEngine.Color c = host.Pack.Color(name, UnityEngine.Color.white);
        // The result is always an 8-digit hex string of the form #RRGGBBAA.
        return "#" + ColorUtility.ToHtmlStringRGBA(c);
    }

    public bool HasFrame(string name)
    {
        return host.Pack != null && host.Pack.HasFrame(name);
    }

    public string Id()
    {
        return host.PackId;
    }
}
