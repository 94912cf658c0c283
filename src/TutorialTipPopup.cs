using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The one tip box the tutorial shows its pages in (see <see cref="TutorialTips"/>): a window
/// with the tip's title, the page's words, BACK and NEXT (GOT IT on the last page), and yellow
/// arrows settling beside whatever the page talks about. While it is up it holds the keys:
/// nothing beneath it hears them. Confirm turns the page, Cancel puts the tip away. A HUD
/// pack with its own "tip" screen draws the box instead and drives the pages through the
/// Pack calls here; the arrows stay the game's.
///
/// The arrow drawing and placement are shared with <see cref="LessonGuide"/>.
/// </summary>
public class TutorialTipPopup : MonoBehaviour
{
    private const int SortingOrder = 3000;
    private const float BoxWidth = 1040f;
    private const float BoxHeight = 380f;
    private const float ArrowSize = 60f;
    private const float ArrowGap = 18f;
    private const float BobAmplitude = 10f;
    private const float BobSpeed = 6f;
    private const float EdgeMargin = 24f;
    private const string DefaultKeyFormat = "[{0}]";

    private static readonly Color BackdropColor = new Color(0f, 0f, 0f, 0.35f);
    private static readonly Regex KeyToken = new Regex(@"\{([A-Za-z]+)\}", RegexOptions.Compiled);

    private static TutorialTipPopup instance;

    private Canvas canvas;
    private RectTransform box;
    private TextMeshProUGUI titleText;
    private TextMeshProUGUI bodyText;
    private TextMeshProUGUI pageText;
    private CodeUIButton nextButton;
    private CodeUIButton backButton;
    private Sprite arrowSprite;
    private readonly List<Image> arrows = new List<Image>();
    private readonly List<Vector2> arrowBase = new List<Vector2>();
    private readonly List<Vector2> arrowSide = new List<Vector2>();
    private readonly List<Rect> targetScratch = new List<Rect>();

    private TutorialTips.Pending showing;
    private int page;
    private bool open;
    private bool focusPushed;
    private int openedFrame;
    private int closedOnFrame = -1;
    private UiScreen packScreen;

    // ---- the state others read -------------------------------------------------------------

    public static bool IsOpen => instance != null && instance.open;

    /// <summary>Stays true for the rest of the frame the tip closed on, so the key that closed
    /// it is not read again by whatever takes input next.</summary>
    public static bool BlocksInput => instance != null && (instance.open || instance.closedOnFrame == Time.frameCount);

    public static string CurrentTipId => IsOpen ? instance.showing.id : null;

    public static int CurrentPage => IsOpen ? instance.page : 0;

    public static int PageCount => IsOpen ? instance.showing.tip.pages.Count : 0;

    /// <summary>The page on screen, its tokens and keys filled in.</summary>
    public static string CurrentText => IsOpen ? instance.PageText(instance.page, DefaultKeyFormat) : null;

    /// <summary>Arrows drawn around what the page points at.</summary>
    public static int ArrowCount
    {
        get
        {
            if (!IsOpen) return 0;
            int n = 0;
            foreach (Image arrow in instance.arrows)
                if (arrow != null && arrow.gameObject.activeSelf) n++;
            return n;
        }
    }

    /// <summary>Whether <paramref name="owner"/> is the tip holding the cursor: the box, or a pack's tip screen.</summary>
    public static bool IsFocusOwner(object owner)
    {
        if (!IsOpen || owner == null) return false;
        if (instance.packScreen != null) return owner == (object)instance.packScreen;
        return instance.focusPushed && owner == (object)instance;
    }

    /// <summary>The yellow every tip and pointer uses.</summary>
    public static Color HighlightColor() => NesWindow.CursorText;

    /// <summary>Makes sure the popup exists to pick up queued tips.</summary>
    public static void EnsureExists()
    {
        if (instance != null) return;
        var go = new GameObject("TutorialTipPopup");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<TutorialTipPopup>();
    }

    // ---- a pack's tip screen ---------------------------------------------------------------

    public static string PackTitle => IsOpen ? instance.showing.tip.title : null;

    public static string PackPosition => IsOpen ? instance.showing.tip.position : null;

    /// <summary>A page's words, with the keys written through <paramref name="keyFormat"/> ("[{0}]" by default).</summary>
    public static string PackPageText(int pageIndex, string keyFormat)
        => IsOpen ? instance.PageText(pageIndex, keyFormat ?? DefaultKeyFormat) : string.Empty;

    public static void PackNext() { if (IsOpen) instance.Next(); }

    public static void PackBack() { if (IsOpen) instance.Back(); }

    public static void PackClose() { if (IsOpen) instance.Close(); }

    // ---- the life of one tip -----------------------------------------------------------------

    private void OnDestroy()
    {
        ReleaseFocus();
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (!open)
        {
            // Queued tips wait out the interrupt lesson's held turn (the abilities tip its list would raise).
            if (InterruptLesson.Locks) return;
            TutorialTips.Pending next = TutorialTips.TakeNext();
            if (next != null) Present(next);
            return;
        }

        if (Time.frameCount > openedFrame && (packScreen != null || focusPushed))
        {
            // The tip reads its keys as the modal owner: nothing beneath hears them meanwhile.
            using (KeyBindingManager.ReadAsModal())
            {
                var keys = KeyBindingManager.Instance;
                if (keys != null && keys.IsPressed(KeyBindingManager.GameAction.Cancel))
                {
                    UiSounds.Close();
                    Close();
                    return;
                }
            }
        }

        Bob(arrows, arrowBase, arrowSide);
    }

    private void LateUpdate()
    {
        // The arrows follow what they point at, which may still be moving into place.
        if (open) PlaceArrows();
    }

    private void Present(TutorialTips.Pending next)
    {
        EnsureBuilt();
        showing = next;
        page = 0;
        open = true;
        openedFrame = Time.frameCount;

        if (UiGame.PackReplaces("tip"))
        {
            UiScreen screen = MetaScreens.OpenModal("tip", SortingOrder);
            if (screen != null)
            {
                packScreen = screen;
                screen.Closed += () =>
                {
                    // The pack closing its own screen puts the tip away.
                    if (packScreen != screen) return;
                    packScreen = null;
                    Close();
                };
                // The pack draws the box; the arrows stay on this canvas.
                box.gameObject.SetActive(false);
                canvas.gameObject.SetActive(true);
                ShowPage();
                return;
            }
        }

        box.gameObject.SetActive(true);
        canvas.gameObject.SetActive(true);
        PlaceBox();
        var navigator = FieldCursorNavigator.Instance;
        navigator.PushFocus(this);
        focusPushed = true;
        ShowPage();
    }

    private void Next()
    {
        if (!open) return;
        if (page >= showing.tip.pages.Count - 1)
        {
            Close();
            return;
        }
        page++;
        ShowPage();
    }

    private void Back()
    {
        if (!open || page <= 0) return;
        page--;
        ShowPage();
    }

    private void Close()
    {
        if (!open) return;
        TutorialTips.Pending closing = showing;
        open = false;
        closedOnFrame = Time.frameCount;
        showing = null;
        foreach (Image arrow in arrows) arrow.gameObject.SetActive(false);
        canvas.gameObject.SetActive(false);
        ReleaseFocus();
        if (packScreen != null)
        {
            UiScreen screen = packScreen;
            packScreen = null;
            screen.Close();
        }
        TutorialTips.MarkShown(closing.id);
        closing.onClosed?.Invoke();
    }

    private void ReleaseFocus()
    {
        if (!focusPushed) return;
        focusPushed = false;
        if (FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
    }

    /// <summary>The page's words, BACK from page two on, NEXT or GOT IT, and the page's arrows.</summary>
    private void ShowPage()
    {
        if (packScreen != null)
        {
            UiHost.FireAll("TIP_CHANGED");
        }
        else
        {
            titleText.text = showing.tip.title ?? string.Empty;
            bodyText.text = PageText(page, DefaultKeyFormat);
            int count = showing.tip.pages.Count;
            pageText.text = count > 1 ? $"{page + 1}/{count}" : string.Empty;
            bool last = page >= count - 1;
            nextButton.Label.text = last ? "GOT IT" : "NEXT";
            backButton.gameObject.SetActive(page > 0);

            var navigator = FieldCursorNavigator.Instance;
            var targets = new List<MonoBehaviour>();
            if (page > 0) targets.Add(backButton);
            targets.Add(nextButton);
            navigator.SetHoverTargets(targets);
            navigator.ForceHover(nextButton, true);
        }
        PlaceArrows();
    }

    private string PageText(int index, string keyFormat)
    {
        List<string> pages = showing?.tip.pages;
        if (pages == null || index < 0 || index >= pages.Count) return string.Empty;
        string text = pages[index] ?? string.Empty;
        if (showing.fill != null) text = showing.fill(text);
        // {Action} names the key bound to it now.
        return KeyToken.Replace(text, m =>
            Enum.TryParse(m.Groups[1].Value, false, out KeyBindingManager.GameAction _)
                ? string.Format(keyFormat, UiGame.KeyName(m.Groups[1].Value))
                : m.Value);
    }

    // ---- the window -----------------------------------------------------------------------

    private void EnsureBuilt()
    {
        if (canvas != null) return;
        CodeUIBuilder.EnsureEventSystem();
        canvas = CodeUIBuilder.CreateCanvas(transform, "TipCanvas", SortingOrder);

        var backdrop = CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", BackdropColor, true, true);
        CodeUIBuilder.AddHoverBlocker(backdrop);

        Image window = NesWindow.Create(canvas.transform, "TipBox", true);
        box = window.rectTransform;

        titleText = CodeUIBuilder.CreateText(box, "Title", string.Empty, 40f, HighlightColor(), TextAlignmentOptions.TopLeft);
        titleText.textWrappingMode = TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(titleText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(40f, -28f), new Vector2(BoxWidth - 200f, 50f));

        pageText = CodeUIBuilder.CreateText(box, "Page", string.Empty, 28f, NesWindow.Grey, TextAlignmentOptions.TopRight);
        CodeUIBuilder.Place(pageText.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
            new Vector2(-40f, -32f), new Vector2(140f, 40f));

        bodyText = CodeUIBuilder.CreateText(box, "Text", string.Empty, 32f, Color.white, TextAlignmentOptions.TopLeft);
        bodyText.textWrappingMode = TextWrappingModes.Normal;
        bodyText.richText = true;
        bodyText.rectTransform.anchorMin = Vector2.zero;
        bodyText.rectTransform.anchorMax = Vector2.one;
        bodyText.rectTransform.offsetMin = new Vector2(40f, 100f);
        bodyText.rectTransform.offsetMax = new Vector2(-40f, -90f);

        var buttonSize = new Vector2(200f, 60f);
        nextButton = CodeUIBuilder.CreateButton(box, "NextButton", "NEXT", buttonSize, 30f,
            new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 0f), Color.white, Next);
        CodeUIBuilder.Place((RectTransform)nextButton.transform, new Vector2(1f, 0f), new Vector2(1f, 0f),
            new Vector2(-32f, 28f), buttonSize);
        backButton = CodeUIBuilder.CreateButton(box, "BackButton", "BACK", buttonSize, 30f,
            new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 0f), Color.white, Back);
        CodeUIBuilder.Place((RectTransform)backButton.transform, new Vector2(1f, 0f), new Vector2(1f, 0f),
            new Vector2(-252f, 28f), buttonSize);
        foreach (CodeUIButton button in new[] { nextButton, backButton })
        {
            TMP_Text label = button.Label;
            button.Hovered += () => NesWindow.Light(label, true);
            button.Unhovered += () => NesWindow.Light(label, false);
        }

        arrowSprite = BuildArrowSprite(HighlightColor());
        canvas.gameObject.SetActive(false);
    }

    /// <summary>"top" puts the box along the top of the screen; anything else centres it.</summary>
    private void PlaceBox()
    {
        bool top = string.Equals(showing.tip.position, "top", StringComparison.OrdinalIgnoreCase);
        CodeUIBuilder.Place(box, top ? new Vector2(0.5f, 1f) : new Vector2(0.5f, 0.5f),
            top ? new Vector2(0.5f, 1f) : new Vector2(0.5f, 0.5f),
            top ? new Vector2(0f, -40f) : Vector2.zero, new Vector2(BoxWidth, BoxHeight));
    }

    /// <summary>An arrow beside each thing the page's arrow line names, aimed away from the box.</summary>
    private void PlaceArrows()
    {
        if (!open || canvas == null) return;
        List<string> lines = showing.tip.arrows;
        string target = lines != null && page < lines.Count ? lines[page] : null;
        int used = 0;
        if (!string.IsNullOrEmpty(target))
        {
            var canvasRect = (RectTransform)canvas.transform;
            Rect bounds = canvasRect.rect;
            Rect avoid = box.gameObject.activeSelf ? LocalRect(canvasRect, box) : new Rect(-100000f, -100000f, 0f, 0f);
            string id = ParseSide(target, out Vector2? side);
            targetScratch.Clear();
            TutorialTargets.Resolve(id, targetScratch);
            foreach (Rect screen in targetScratch)
            {
                if (!ScreenToLocal(canvasRect, screen, out Rect rect)) continue;
                ArrowSpot(rect, avoid, bounds, side, out Vector2 spot, out Vector2 away);
                Image arrow = GetArrow(used);
                while (arrowBase.Count <= used)
                {
                    arrowBase.Add(Vector2.zero);
                    arrowSide.Add(Vector2.up);
                }
                arrowBase[used] = spot;
                arrowSide[used] = away;
                PointArrow(arrow, away);
                arrow.gameObject.SetActive(true);
                used++;
            }
        }
        for (int i = used; i < arrows.Count; i++) arrows[i].gameObject.SetActive(false);
    }

    private Image GetArrow(int index)
    {
        while (arrows.Count <= index)
        {
            Image arrow = CodeUIBuilder.CreatePanel(canvas.transform, "Arrow" + arrows.Count, Color.white, false, false);
            arrow.sprite = arrowSprite;
            arrow.preserveAspect = true;
            arrow.raycastTarget = false;
            CodeUIBuilder.Place(arrow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(ArrowSize, ArrowSize));
            arrow.gameObject.SetActive(false);
            arrows.Add(arrow);
        }
        return arrows[index];
    }

    private static Rect LocalRect(RectTransform canvasRect, RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        Vector2 min = canvasRect.InverseTransformPoint(corners[0]);
        Vector2 max = canvasRect.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    // ---- arrows, shared with the lesson guide ---------------------------------------------------

    /// <summary>
    /// Splits a target line into its target id and the side its arrow sits on: "menu_equip@left"
    /// is menu_equip with the arrow on its left. No side (or an unknown one) leaves it null.
    /// </summary>
    public static string ParseSide(string target, out Vector2? side)
    {
        side = null;
        if (string.IsNullOrEmpty(target)) return target;
        int at = target.LastIndexOf('@');
        if (at < 0) return target.Trim();
        switch (target.Substring(at + 1).Trim().ToLowerInvariant())
        {
            case "left": side = Vector2.left; break;
            case "right": side = Vector2.right; break;
            case "up": case "top": case "above": side = Vector2.up; break;
            case "down": case "bottom": case "below": side = Vector2.down; break;
        }
        return target.Substring(0, at).Trim();
    }

    /// <summary>A screen rect in the canvas's own space; false when it cannot be mapped.</summary>
    public static bool ScreenToLocal(RectTransform canvasRect, Rect screen, out Rect local)
    {
        local = default;
        if (canvasRect == null) return false;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen.min, null, out Vector2 min)) return false;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen.max, null, out Vector2 max)) return false;
        local = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        return true;
    }

    /// <summary>
    /// Where an arrow at <paramref name="target"/> sits (<paramref name="spot"/>) and which way
    /// it stands off from it (<paramref name="away"/>): on <paramref name="side"/> when one is
    /// given, else on the side of the target facing away from <paramref name="avoid"/> (the tip
    /// box), else above a target in the lower half of the screen and below one in the upper.
    /// The spot is kept inside <paramref name="bounds"/>.
    /// </summary>
    public static void ArrowSpot(Rect target, Rect avoid, Rect bounds, Vector2? side, out Vector2 spot, out Vector2 away)
    {
        if (side.HasValue && side.Value != Vector2.zero)
        {
            away = side.Value.normalized;
        }
        else if (avoid.width > 0f && avoid.height > 0f)
        {
            Vector2 from = target.center - avoid.center;
            away = Mathf.Abs(from.x) > Mathf.Abs(from.y)
                ? new Vector2(Mathf.Sign(from.x), 0f)
                : new Vector2(0f, from.y >= 0f ? 1f : -1f);
        }
        else
        {
            away = target.center.y < bounds.center.y ? Vector2.up : Vector2.down;
        }

        float reach = (Mathf.Abs(away.x) * target.width + Mathf.Abs(away.y) * target.height) * 0.5f
                      + ArrowGap + ArrowSize * 0.5f;
        spot = target.center + away * reach;
        float half = ArrowSize * 0.5f + EdgeMargin;
        spot.x = Mathf.Clamp(spot.x, bounds.xMin + half, Mathf.Max(bounds.xMin + half, bounds.xMax - half));
        spot.y = Mathf.Clamp(spot.y, bounds.yMin + half, Mathf.Max(bounds.yMin + half, bounds.yMax - half));
    }

    /// <summary>Turns the arrow so its point faces back along <paramref name="away"/>, at the target.</summary>
    public static void PointArrow(Image arrow, Vector2 away)
    {
        if (arrow == null) return;
        // The sprite points down; the point faces -away.
        Vector2 facing = -away;
        float angle = Mathf.Atan2(facing.y, facing.x) * Mathf.Rad2Deg + 90f;
        arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
    }

    /// <summary>Moves each shown arrow to and fro along its side, so the eye finds it.</summary>
    public static void Bob(List<Image> arrows, List<Vector2> bases, List<Vector2> sides)
    {
        float swing = BobAmplitude * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * BobSpeed));
        for (int i = 0; i < arrows.Count && i < bases.Count && i < sides.Count; i++)
        {
            Image arrow = arrows[i];
            if (arrow == null || !arrow.gameObject.activeSelf) continue;
            arrow.rectTransform.anchoredPosition = bases[i] + sides[i] * swing;
        }
    }

    /// <summary>A small solid arrowhead pointing down, in <paramref name="color"/>.</summary>
    public static Sprite BuildArrowSprite(Color color)
    {
        const int size = 16;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color32[size * size];
        Color32 ink = color;
        Color32 clear = new Color32(0, 0, 0, 0);
        for (int y = 0; y < size; y++)
        {
            // Row 0 is the bottom: the point. Each row up is wider by one pixel each side.
            int half = y / 2;
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = Mathf.Abs(x - (size - 1) / 2f) <= half + 0.5f ? ink : clear;
        }
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
    }
}
