/*
 * Builds a tooltip panel of pooled text lines on the owner's root canvas, fills it, then sizes and
 * places it beside the frame it describes. Callers name an owner, clear the lines, add a title and
 * further lines, then call Show. The used count is the state these calls share: added lines take
 * pooled text objects in order, and ClearLines only hides them for reuse. Show does nothing until
 * at least one line has been added. Hide deactivates the panel and forgets the owner.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A GameTooltip replacement, one per UiApi.Show. Lines wrap at a fixed width.

public sealed class UiTooltip
{
    /// <summary>
    /// Text wraps at this fixed width, so only the panel's height follows its content.
    /// </summary>
    const float Width = 460f;

    public UiFrame Owner { get; private set; }
    private readonly UiHost host;
    private RectTransform root, lines;
    private Image back;
    private readonly List<TMP_Text> pool = new();
    /// <summary>
    /// Pooled lines below this index are in use; lines at or past it are hidden and wait for
    /// NextLine.
    /// </summary>
    private int used;
    /// <summary>
    /// Place reads this: ANCHOR_LEFT puts the panel left of the owner, ANCHOR_BOTTOM lowers it to
    /// the owner's bottom edge, and any other value puts it to the right.
    /// </summary>
    public string Anchor = "ANCHOR_RIGHT";

    public UiTooltip(UiHost h) => host = h;

    public bool IsShown => root != null && root.gameObject.activeInHierarchy;
    public IEnumerable<string> ShownLines => pool.Take(used).Select(t => t.text);
    public RectTransform Rect => root;

    public void EnsureBuilt(Transform canvas)
    {
        // The panel is rebuilt only when it moves to another canvas, and its pooled lines are
        // destroyed with it, which is why the pool is emptied.
        if (root != null && root.parent == canvas) return;
        if (root != null) Object.Destroy(root.gameObject);
        pool.Clear();

        var go = new GameObject("GameTooltip", typeof(RectTransform), typeof(CanvasGroup));
        go.layer = 5;
        go.transform.SetParent(canvas, false);
        root = (RectTransform)go.transform;
        root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
        // With a top-left pivot, the position Place sets is the panel's top-left corner.
        root.pivot = new Vector2(0f, 1f);
        // The panel never takes pointer rays, so it cannot steal hover from its owner.
        go.GetComponent<CanvasGroup>().blocksRaycasts = false;

        var bg = new GameObject("Back", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        bg.layer = 5;
        bg.transform.SetParent(root, false);
        var br = (RectTransform)bg.transform;
        br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
        br.offsetMin = br.offsetMax = Vector2.zero;
        back = bg.GetComponent<Image>();
        back.raycastTarget = false;
        // Uses the pack's tooltip frame when the pack has one, otherwise the sliced window sprite.
        var ttFrame = host.Pack?.Frame(host.Pack != null && host.Pack.HasFrame("tooltip") ? "tooltip" : null);
        if (ttFrame != null) ttFrame.Apply(back);
        else { back.sprite = NesWindow.FrameSprite; back.type = Image.Type.Sliced; }

        var ln = new GameObject("Lines", typeof(RectTransform),
            typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        ln.layer = 5;
        ln.transform.SetParent(root, false);
        lines = (RectTransform)ln.transform;
        lines.anchorMin = lines.anchorMax = new Vector2(0f, 1f);
        lines.pivot = new Vector2(0f, 1f);
        var vlg = ln.GetComponent<VerticalLayoutGroup>();
        vlg.padding = new RectOffset(22, 22, 18, 18);
        vlg.spacing = 6f;
        vlg.childControlWidth = vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        ln.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        lines.sizeDelta = new Vector2(Width, 0f);

        // The panel is built hidden; only Show turns it on.
        go.SetActive(false);
    }

    public void ClearLines()
    {
        used = 0;
        foreach (var t in pool) t.gameObject.SetActive(false);
    }

    TMP_Text NextLine(string style)
    {
        TMP_Text t;
        if (used < pool.Count)
            t = pool[used];
        else
        {
            var go = new GameObject("Line", typeof(RectTransform)) { layer = 5 };
            go.transform.SetParent(lines, false);
            t = go.AddComponent<TextMeshProUGUI>();
            pool.Add(t);
        }
        used++;
        t.gameObject.SetActive(true);
        // Each line is set up again here because a reused line may still carry an earlier style,
        // size or colour.
        host.SetupText(t, new UiDef { Kind = "FontString", Attrs = { ["wrap"] = "true" } });
        t.fontSize = 24f;
        if (host.Pack?.TextStyle(style) != null) HudText.Apply(t, style, host.Pack);
        t.textWrappingMode = TextWrappingModes.Normal;
        t.alignment = TextAlignmentOptions.TopLeft;
        return t;
    }

    public void SetText(string text, Color? colour = null)
    {
        ClearLines();
        var t = NextLine("tooltipTitle");
        // Without a pack title style, the title gets a larger size and the cursor text colour.
        if (host.Pack?.TextStyle("tooltipTitle") == null)
        {
            t.fontSize = 28f;
            t.color = NesWindow.CursorText;
        }
        t.text = UiApi.Expand(text, host);
        if (colour != null) t.color = colour.Value;
    }

    public void AddLine(string text, Color? colour = null, string style = "tooltipText")
    {
        var t = NextLine(style);
        t.text = UiApi.Expand(text, host);
        if (colour != null) t.color = colour.Value;
    }

    public void AddDoubleLine(string left, string right, Color? lc = null, Color? rc = null)
    {
        var t = NextLine("tooltipText");
        // Both halves share one text component, so their colours become rich text tags.
        string L = lc != null ? $"<color=#{ColorUtility.ToHtmlStringRGB(lc.Value)}>{left}</color>" : left;
        string R = rc != null ? $"<color=#{ColorUtility.ToHtmlStringRGB(rc.Value)}>{right}</color>" : right;
        // The right half starts at 78% of the line's width, so a long left half can run into it.
        t.text = L + "<pos=78%>" + R;
    }

    public void SetOwner(UiFrame owner, string anchor = null)
    {
        Owner = owner;
        if (anchor != null) Anchor = anchor;
        if (owner != null)
            EnsureBuilt(owner.GetComponentInParent<Canvas>().rootCanvas.transform);
    }

    public void ShowFor(UiFrame owner, string spec)
    {
        SetOwner(owner);
        ClearLines();
        // FillTooltip gets the spec first; if it returns false, the spec itself becomes the title.
        if (!UiGame.FillTooltip(this, spec)) SetText(spec);
        Show();
    }

    public void Show()
    {
        if (root == null || used == 0) return;
        root.gameObject.SetActive(true);
        // The layout is forced now so the lines' height is known this frame. The panel then takes
        // that size before it is placed.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(lines);
        root.sizeDelta = lines.sizeDelta;
        Place();
    }

    public void Hide()
    {
        if (root != null) root.gameObject.SetActive(false);
        Owner = null;
    }

    static readonly Vector3[] Corners = new Vector3[4];

    void Place()
    {
        if (Owner == null) return;
        if (root.parent is not RectTransform parent) return;

        Owner.Rect.GetWorldCorners(Corners);
        // Corner 1 is the owner's top-left and corner 3 its bottom-right, both moved into the
        // parent's local space.
        var o0 = (Vector2)parent.InverseTransformPoint(Corners[1]);
        var o2 = (Vector2)parent.InverseTransformPoint(Corners[3]);
        var size = root.sizeDelta;
        var r = parent.rect;

        float x = Anchor == "ANCHOR_LEFT" ? o0.x - size.x - 16f : o2.x + 16f;
        // This flips the panel left if it would overflow on the right. For example, with parent x
        // from -960 to 960, an owner from 700 to 900 and a width of 460: 916+460 passes 952, so x
        // becomes 700-476=224.
        if (x + size.x > r.xMax - 8f) x = o0.x - size.x - 16f;
        if (x < r.xMin + 8f) x = Mathf.Clamp(o0.x, r.xMin + 8f, r.xMax - size.x - 8f);
        float y = Anchor == "ANCHOR_BOTTOM" ? o2.y - 10f : o0.y;
        // The panel hangs down from its top edge, so y is clamped to keep all of it inside an
        // 8-unit margin.
        y = Mathf.Clamp(y, r.yMin + size.y + 8f, r.yMax - 8f);

        root.localPosition = new Vector3(x, y, 0f);
        // Making it the last sibling draws it above the rest of the canvas.
        root.SetAsLastSibling();
    }
}
