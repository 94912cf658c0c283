/*
 * Shows one shop category as a window whose rows sit in a fixed-column grid inside a masked
 * viewport and scroll by whole lines. Create makes the window and calls Build, which sets up the
 * viewport, the grid content, the empty-message label and the two arrows. Populate then replaces
 * the rows. A single float, scroll, is the content's upward offset in pixels. Populate, Reveal and
 * the mouse wheel in Update each change it and then call ApplyScroll, which keeps it a whole
 * number of lines between zero and MaxScroll, moves the content and toggles the arrows.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// One Cyber Knight's Shell category window: a titled NES window whose rows
// stack from the top inside a scrolling mask. Empty categories show only the
// window, its title and the centered message.
public class ShopCategoryWindow : MonoBehaviour
{
    public const float RowHeight = 62f;
    private const float InsetLeft = 34f;
    private const float InsetRight = 40f;
    private const float InsetTop = 40f;
    private const float InsetBottom = 26f;
    private const float ColumnGap = 64f;

    private readonly List<ShopRow> rows = new List<ShopRow>();
    private RectTransform viewport;
    private RectTransform content;
    private GridLayoutGroup grid;
    private TextMeshProUGUI emptyLabel;
    private RectTransform moreAbove;
    private RectTransform moreBelow;
    private int columns = 1;
    private float scroll;

    private static Sprite arrowSprite;

    public ShopCategory Category { get; private set; }
    public IReadOnlyList<ShopRow> Rows => rows;
    public RectTransform Rect => (RectTransform)transform;
    public RectTransform Viewport => viewport;
    public bool ShowsMoreAbove => moreAbove.gameObject.activeSelf;
    public bool ShowsMoreBelow => moreBelow.gameObject.activeSelf;

    public static ShopCategoryWindow Create(Transform parent, ShopCategory category, Rect area, int columns)
    {
        Image window = NesWindow.Create(parent, ShopCategories.Title(category), true);
        ShopScreenView.PlaceTopLeft(window.rectTransform, area);
        ShopCategoryWindow sheet = window.gameObject.AddComponent<ShopCategoryWindow>();
        sheet.Category = category;
        // Columns are at least one, so the divisions in CellSize, Reveal and MaxScroll never
        // divide by zero.
        sheet.columns = Mathf.Max(1, columns);
        sheet.Build(area.size);
        return sheet;
    }

    private void Build(Vector2 size)
    {
        NesWindow.AddTitle(GetComponent<Image>(), ShopCategories.Title(Category), EventDetailCard.Gold(), 30f);

        viewport = CodeUIBuilder.CreateRect(transform, "Viewport");
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = new Vector2(InsetLeft, InsetBottom);
        // The viewport sits 34 px from the left, 40 px from the right, 40 px below the top and 26
        // px above the bottom. RectMask2D clips any row outside it.
        viewport.offsetMax = new Vector2(-InsetRight, -InsetTop);
        viewport.gameObject.AddComponent<RectMask2D>();

        content = CodeUIBuilder.CreateRect(viewport, "Rows");
        // The content spans the viewport's width and hangs from its top edge, so raising
        // anchoredPosition.y scrolls later rows into view. The size fitter grows its height to fit
        // the grid.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;

        grid = content.gameObject.AddComponent<GridLayoutGroup>();
        grid.cellSize = CellSize(size);
        // Rows fill left to right before starting the next line. Spacing is horizontal only, so
        // lines stack exactly RowHeight apart, which all the line arithmetic relies on.
        grid.spacing = new Vector2(ColumnGap, 0f);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = columns;
        grid.startAxis = GridLayoutGroup.Axis.Horizontal;
        grid.childAlignment = TextAnchor.UpperLeft;
        ContentSizeFitter fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        emptyLabel = CodeUIBuilder.CreateText(viewport, "Empty", string.Empty, 30f, NesWindow.Grey);
        emptyLabel.characterSpacing = 6f;
        CodeUIBuilder.Stretch(emptyLabel.rectTransform);

        moreAbove = CreateArrow("More Above", up: true);
        moreBelow = CreateArrow("More Below", up: false);
    }

    private Vector2 CellSize(Vector2 windowSize)
    {
        // Columns share the inner width left after the gaps, rounded down. An 800 px window with 2
        // columns gives (800 − 74 − 64) / 2 = 331 px per cell.
        float width = Mathf.Floor((windowSize.x - InsetLeft - InsetRight - ColumnGap * (columns - 1)) / columns);
        return new Vector2(width, RowHeight);
    }

    // Rebuilds the rows from the shared ordering. Rows past the visible
    // lines still exist; scrolling (or revealing) shows them.
    public void Populate(IEnumerable<ShopRowData> entries, string emptyText,
        Action<ShopRow> onPress, Action<ShopRow> onHover, Action<ShopRow> onUnhover)
    {
        Clear();
        foreach (ShopRowData data in entries)
        {
            ShopRow row = ShopRow.Create(this, content, grid.cellSize, onPress, onHover, onUnhover);
            row.Set(data.ItemId, data.Item, data.Price, data.StockIndex, data.Count);
            rows.Add(row);
        }
        emptyLabel.text = rows.Count == 0 ? emptyText : string.Empty;
        // The layout is rebuilt now so rows get their grid positions this frame. The previous
        // scroll is kept and clamped to the new row count.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        scroll = Mathf.Clamp(scroll, 0f, MaxScroll());
        ApplyScroll();
    }

    public void Clear()
    {
        foreach (ShopRow row in rows)
        {
            if (row == null)
            {
                continue;
            }
            // Rows are hidden and detached first because Destroy only takes effect later in the
            // frame, and the grid should stop laying them out at once. The null check skips rows
            // that were already destroyed.
            row.gameObject.SetActive(false);
            row.transform.SetParent(null, false);
            Destroy(row.gameObject);
        }
        rows.Clear();
    }

    // Scrolls just enough (one whole line) to bring a row into view.
    public void Reveal(ShopRow row)
    {
        int index = rows.IndexOf(row);
        if (index < 0)
        {
            return;
        }
        int line = index / columns;
        int first = FirstLine();
        if (line < first)
        {
            first = line;
        }
        else if (line >= first + VisibleLines())
        {
            first = line - VisibleLines() + 1;
        }
        scroll = first * RowHeight;
        ApplyScroll();
    }

    private int FirstLine()
    {
        return Mathf.RoundToInt(scroll / RowHeight);
    }

    private int VisibleLines()
    {
        // Only full lines count: a 434 px viewport fits 7 lines of 62 px. A viewport shorter than
        // one row still counts as one line.
        return Mathf.Max(1, Mathf.FloorToInt(viewport.rect.height / RowHeight));
    }

    // Lines move in whole rows and stop at the last full window.
    private float MaxScroll()
    {
        // The line count is the row count divided by columns, rounded up. 15 rows in 2 columns
        // make 8 lines, so with 7 visible the maximum scroll is one line, 62 px.
        int lines = (rows.Count + columns - 1) / columns;
        return Mathf.Max(0, lines - VisibleLines()) * RowHeight;
    }

    private void ApplyScroll()
    {
        // Scroll snaps to the nearest whole line and is then clamped. The 1 px margins keep
        // rounding from flashing an arrow at either end.
        scroll = Mathf.Clamp(FirstLine() * RowHeight, 0f, MaxScroll());
        content.anchoredPosition = new Vector2(0f, scroll);
        moreAbove.gameObject.SetActive(scroll > 1f);
        moreBelow.gameObject.SetActive(scroll < MaxScroll() - 1f);
    }

    private void Update()
    {
        float wheel = Input.mouseScrollDelta.y;
        if (Mathf.Abs(wheel) < 0.01f || MaxScroll() <= 0f || CursorModeService.IsKeyboardModeActive)
        {
            return;
        }
        // The pointer test uses the whole window rect, frame included, not just the viewport.
        if (!RectTransformUtility.RectangleContainsScreenPoint(Rect, CursorModeService.PointerPosition))
        {
            return;
        }
        // Each wheel event moves exactly one line, whatever its size. Scrolling up, a positive y,
        // lowers scroll toward the top.
        scroll -= Mathf.Sign(wheel) * RowHeight;
        ApplyScroll();
    }

    // Up/Down arrows at the window's inside corners, shown while more rows
    // lie above or below.
    private RectTransform CreateArrow(string name, bool up)
    {
        Image arrow = CodeUIBuilder.CreatePanel(transform, name, Color.white);
        arrow.sprite = ArrowSprite();
        RectTransform rect = arrow.rectTransform;
        rect.anchorMin = new Vector2(1f, up ? 1f : 0f);
        rect.anchorMax = rect.anchorMin;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(-28f, up ? -46f : 32f);
        rect.sizeDelta = new Vector2(20f, 12f);
        if (!up)
        {
            // The down arrow reuses the upward sprite, turned 180 degrees.
            rect.localRotation = Quaternion.Euler(0f, 0f, 180f);
        }
        arrow.gameObject.SetActive(false);
        return rect;
    }

    private static Sprite ArrowSprite()
    {
        if (arrowSprite != null)
        {
            return arrowSprite;
        }
        // The sprite is built once and shared by every window through the static cache. Point
        // filtering keeps the tiny triangle crisp when scaled up.
        Texture2D texture = new Texture2D(5, 3, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.DontSave;
        Color32[] pixels = new Color32[5 * 3];
        for (int y = 0; y < 3; y++)
        {
            for (int x = 0; x < 5; x++)
            {
                // Texture rows count from the bottom: row 0 fills all 5 pixels, row 1 the middle
                // 3, and row 2 only the centre, so the triangle points up.
                bool filled = Mathf.Abs(x - 2) <= 2 - y;
                pixels[y * 5 + x] = filled ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        arrowSprite = Sprite.Create(texture, new Rect(0f, 0f, 5f, 3f), new Vector2(0.5f, 0.5f), 100f);
        arrowSprite.hideFlags = HideFlags.DontSave;
        return arrowSprite;
    }
}
