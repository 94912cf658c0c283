using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One sheet for the whole shop: the Buy/Sell/Exit commands, the shopkeeper's line and the gold along the
/// top, five category windows below them, and the selected item's detail window at the bottom.
/// </summary>
public class ShopScreenView : MonoBehaviour
{
    /// <summary>
    /// The layout is on a 1920-wide canvas: 32 + 1856 = 1888 on the right, which leaves a 32px
    /// margin on that side too.
    /// </summary>
    private const float MarginX = 32f;     // the menu's own framing: 32px in from each edge
    private const float Width = 1856f;      // full width, out to x=1888
    private const float Gap = 24f;         // the one shared gap, left to right, top to bottom
    private const float TopY = 28f;        // distance from the canvas top to the top band
    private const float BandHeight = 112f; // the row of commands, shopkeeper and gold windows
    /// <summary>
    /// 164 = TopY 28 + BandHeight 112 + Gap 24, so the grid starts one gap under the top band.
    /// </summary>
    private const float GridY = 164f;      // distance from the canvas top to the category windows
    private const float WindowHeight = 262f; // a category window
    private const float RowGap = 22f;
    /// <summary>
    /// 734 = the second row at 448 + WindowHeight 262 + Gap 24. The detail window then ends at 734
    /// + 318 = 1052.
    /// </summary>
    private const float DetailY = 734f;    // distance from the canvas top to the detail window
    private const float DetailHeight = 318f;
    private const float CommandsWidth = 560f;   // just wide enough for BUY, SELL and EXIT
    private const float GoldWidth = 428f;
    private const float TextInset = 36f;        // text inset inside a window
    /// <summary>Shopkeeper text, in characters per second.</summary>
    private const float RevealPerSecond = 60f;

    /// <summary>
    /// Filled for every category by BuildCategories. AllRows, Window and Populate index it
    /// directly, so a category missing from it throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<ShopCategory, ShopCategoryWindow> windows = new Dictionary<ShopCategory, ShopCategoryWindow>();
    private readonly List<ShopCommand> commands = new List<ShopCommand>();
    private ShopCommand buyCommand;
    private ShopCommand sellCommand;
    private TextMeshProUGUI message;
    private float messageReveal;
    private TextMeshProUGUI goldAmount;

    // The detail window: one item's icon, two heading lines, its description and its stats.
    private ItemJson detailItem;
    private Image detailIcon;
    private TextMeshProUGUI detailName;
    private TextMeshProUGUI detailKind;
    private TextMeshProUGUI detailText;
    private TextMeshProUGUI detailStats;
    private RectTransform detailBody;
    private RectTransform detailWindow;   // the detail window's panel, for the keyword boxes
    private KeywordBoxStack keywordBoxes;

    public IReadOnlyList<ShopCommand> Commands => commands;
    /// <summary>The BUY command.</summary>
    public ShopCommand BuyCommand => buyCommand;
    /// <summary>The SELL command.</summary>
    public ShopCommand SellCommand => sellCommand;
    /// <summary>The BUY / SELL / EXIT window.</summary>
    public RectTransform CommandsRoot { get; private set; }
    /// <summary>The row the cursor or keyboard focus currently rests on.</summary>
    public ShopRow HoveredRow { get; private set; }
    /// <summary>The item on display, or null while the detail window is empty.</summary>
    public ItemJson DetailItem => detailItem;
    /// <summary>The shopkeeper's current line.</summary>
    public string ShopkeeperLine => message != null ? message.text : string.Empty;
    /// <summary>The gold amount as displayed.</summary>
    public string GoldText => goldAmount != null ? goldAmount.GetParsedText() : string.Empty;
    /// <summary>Every row of every window, in category order.</summary>
    public IEnumerable<ShopRow> AllRows =>
        ShopCategories.All.SelectMany(category => windows[category].Rows).Where(row => row != null);
    /// <summary>The window for one category.</summary>
    public ShopCategoryWindow Window(ShopCategory category) { return windows[category]; }

    /// <summary>
    /// Builds the whole sheet under a stretched rect in one pass. The detail window must exist
    /// before ShowDetail or ClearDetail runs.
    /// </summary>
    public static ShopScreenView Build(Transform root, System.Action onBuy, System.Action onSell, System.Action onExit)
    {
        RectTransform canvas = CodeUIBuilder.CreateRect(root, "NES Shop");
        CodeUIBuilder.Stretch(canvas);

        ShopScreenView view = canvas.gameObject.AddComponent<ShopScreenView>();
        view.BuildTopBand(canvas, onBuy, onSell, onExit);
        view.BuildCategories(canvas);
        view.BuildDetail(canvas);
        return view;
    }

    /// <summary>Anchors a window rect to the canvas's top-left corner, measured from there.</summary>
    public static void PlaceTopLeft(RectTransform rt, Rect area)
    {
        // A top-left anchor and pivot let area.y be given downward from the canvas top. It is
        // negated because Unity's y grows upward.
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(area.x, -area.y);
        rt.sizeDelta = area.size;
    }

    private void BuildTopBand(RectTransform screen, System.Action onBuy, System.Action onSell, System.Action onExit)
    {
        // Commands window, top-left: BUY, SELL and EXIT in one row.
        Image commandsArea = NesWindow.Create(screen, "Commands", false);
        PlaceTopLeft(commandsArea.rectTransform, new Rect(MarginX, TopY, CommandsWidth, BandHeight));
        NesWindow.AddTitle(commandsArea, "SHOP", EventDetailCard.Gold(), 30f, TopY);
        CommandsRoot = commandsArea.rectTransform;

        // A child of the window, inset from its frame.
        RectTransform slot = CodeUIBuilder.CreateRect(commandsArea.transform, "Row");
        slot.anchorMin = new Vector2(0f, 0f);
        slot.anchorMax = new Vector2(1f, 1f);
        // Inset 50 left, 24 bottom, 36 right and 30 top inside the window frame.
        slot.offsetMin = new Vector2(50f, Gap);
        slot.offsetMax = new Vector2(-36f, -30f);
        HorizontalLayoutGroup commandRow = slot.gameObject.AddComponent<HorizontalLayoutGroup>();
        commandRow.spacing = 84f;
        commandRow.childAlignment = TextAnchor.MiddleLeft;
        // The layout group only positions the commands. Each ShopCommand keeps its own size.
        commandRow.childControlWidth = false;
        commandRow.childControlHeight = false;
        commandRow.childForceExpandWidth = false;
        commandRow.childForceExpandHeight = false;
        buyCommand = ShopCommand.Create(slot, "BUY", 42f, onBuy);
        sellCommand = ShopCommand.Create(slot, "SELL", 42f, onSell);
        ShopCommand exit = ShopCommand.Create(slot, "EXIT", 42f, onExit);
        // List order is BUY, SELL, EXIT, the order exposed through Commands.
        commands.Add(buyCommand);
        commands.Add(sellCommand);
        commands.Add(exit);

        // Message window (left of the gold window): the shopkeeper's line. On handheld the band ends
        // short of the right edge.
        float bandRight = 1888f - (HandheldUi.Active ? 96f : 0f);
        // 616 = MarginX 32 + CommandsWidth 560 + Gap 24.
        float messageLeft = 616f;   // after the commands window and one gap
        float goldLeft = bandRight - GoldWidth;

        Image messageArea = NesWindow.Create(screen, "Shopkeeper", false);
        PlaceTopLeft(messageArea.rectTransform, new Rect(messageLeft, TopY, goldLeft - Gap - messageLeft, BandHeight));
        message = CodeUIBuilder.CreateText(messageArea.transform, "Line", string.Empty,
            TextInset, Color.white, TextAlignmentOptions.Left);
        // The line stays on one row and is cut with an ellipsis, so a long line never grows the
        // band.
        message.textWrappingMode = TextWrappingModes.NoWrap;
        message.overflowMode = TextOverflowModes.Ellipsis;
        Inset(message.rectTransform, 42f, Gap, TextInset, Gap);

        // Gold window (top-right): the party's wallet, the amount right-aligned.
        Image goldArea = NesWindow.Create(screen, "Gold", false);
        PlaceTopLeft(goldArea.rectTransform, new Rect(goldLeft, TopY, GoldWidth, BandHeight));
        NesWindow.AddTitle(goldArea, "GOLD", EventDetailCard.Gold(), 30f, TopY);
        goldAmount = CodeUIBuilder.CreateText(goldArea.transform, "Amount", "0",
            44f, GoldColor, TextAlignmentOptions.Right);
        goldAmount.textWrappingMode = TextWrappingModes.NoWrap;
        // Rich text is needed for the dim " G" suffix that SetGold appends.
        goldAmount.richText = true;
        Inset(goldAmount.rectTransform, TextInset, Gap, 42f, 16f);
    }

    /// <summary>Five category windows: three across the top, two below, the key items window running out
    /// to the right edge.</summary>
    private void BuildCategories(RectTransform screen)
    {
        void Add(ShopCategory category, Rect area, int columns)
        {
            windows[category] = ShopCategoryWindow.Create(screen, category, area, columns);
        }

        // Three windows across the width, floored to whole pixels; the right-most takes the remainder.
        float width = Mathf.Floor((Width - Gap * 2f) / 3f);
        float x0 = MarginX;
        float x1 = x0 + width + Gap;
        float x2 = x1 + width + Gap;
        float thirdWidth = 1888f - x2;
        float topY = GridY;
        // 448 = GridY 164 + WindowHeight 262 + RowGap 22.
        float bottomY = 448f;   // the second row of windows

        Add(ShopCategory.Weapons,   new Rect(x0,          topY,     width,      WindowHeight), 1);
        Add(ShopCategory.Armor,     new Rect(x1,          topY,     width,      WindowHeight), 1);
        Add(ShopCategory.Relics,    new Rect(x2,          topY,     thirdWidth, WindowHeight), 1);
        Add(ShopCategory.Items,     new Rect(x0,          bottomY,  width,      WindowHeight), 1);
        // Key items start under Armor and run to x=1888, a width of 1230, with two columns.
        Add(ShopCategory.KeyItems,  new Rect(x1,          bottomY,  1888f - x1, WindowHeight), 2);
    }

    /// <summary>Fills every category window; a category with no entries gets an empty list showing
    /// <paramref name="emptyText"/>; <paramref name="dimmed"/> greys entries that cannot be used right now.</summary>
    public void Populate(IEnumerable<ShopRowData> entries, string emptyText,
        System.Action<ShopRow> onPress, System.Func<ShopRowData, bool> dimmed)
    {
        // The rows are rebuilt, so the hovered one is gone.
        HoveredRow = null;
        // Grouping uses ShopCategories.Of, so an entry whose category is not in ShopCategories.All
        // is never shown.
        var byCategory = entries.GroupBy(entry => ShopCategories.Of(entry.Item))
                                .ToDictionary(group => group.Key, group => group.ToList());
        foreach (ShopCategory category in ShopCategories.All)
        {
            // A category without entries still gets Populate with an empty list, so its old rows
            // are replaced and emptyText shows.
            List<ShopRowData> rows =
                byCategory.TryGetValue(category, out List<ShopRowData> found) ? found : new List<ShopRowData>();
            windows[category].Populate(rows, emptyText, onPress, HandleRowHovered, HandleRowUnhovered);
            for (int i = 0; i < rows.Count; i++)
            {
                // This assumes the window builds Rows in the same order and count as the rows
                // passed in. A null dimmed means no row is greyed.
                windows[category].Rows[i].SetDimmed(dimmed != null && dimmed(rows[i]));
            }
        }
    }

    private void HandleRowHovered(ShopRow row)
    {
        HoveredRow = row;
        // Only keyboard focus scrolls the row into view. With the mouse, the row under the pointer
        // is already visible.
        if (CursorModeService.IsKeyboardModeActive)
        {
            row.Window.Reveal(row);
        }
        ShowDetail(row.Item);
    }

    private void HandleRowUnhovered(ShopRow row)
    {
        // An unhover from a row that is no longer the hovered one must not clear a newer hover.
        if (HoveredRow == row)
        {
            HoveredRow = null;
        }
    }

    /// <summary>The wide window under the grid: the item's icon, name and kind along its top, its
    /// description and stats below.</summary>
    private void BuildDetail(RectTransform screen)
    {
        Image area = NesWindow.Create(screen, "Detail", false);
        // The detail window spans the same margins and width as the grid, 32 to 1888.
        PlaceTopLeft(area.rectTransform, new Rect(MarginX, DetailY, Width, DetailHeight));
        detailWindow = area.rectTransform;

        // Icon top-left, its heading beside it and the kind pinned top-right.
        detailIcon = CodeUIBuilder.CreatePanel(area.transform, "Icon", Color.white, false, false);
        detailIcon.preserveAspect = true;
        PlaceTopLeft(detailIcon.rectTransform, new Rect(TextInset, 32f, 56f, 56f));
        detailName = CodeUIBuilder.CreateText(area.transform, "Name", string.Empty,
            40f, Color.white, TextAlignmentOptions.Left);
        detailName.textWrappingMode = TextWrappingModes.NoWrap;
        detailName.overflowMode = TextOverflowModes.Ellipsis;
        detailName.rectTransform.anchorMin = new Vector2(0f, 1f);
        detailName.rectTransform.anchorMax = new Vector2(0.7f, 1f);
        detailName.rectTransform.pivot = new Vector2(0f, 1f);
        // The name starts at x=108, past the 56px icon at x=36 plus a 16px gap. It spans y 32 to
        // 88 down from the top, level with the icon.
        detailName.rectTransform.offsetMin = new Vector2(108f, -88f);
        detailName.rectTransform.offsetMax = new Vector2(0f, -32f);   // up to the window's top margin
        detailKind = CodeUIBuilder.CreateText(area.transform, "Kind", string.Empty,
            28f, DimText, TextAlignmentOptions.Right);
        detailKind.textWrappingMode = TextWrappingModes.NoWrap;
        detailKind.characterSpacing = 4f;   // tracked letter-spacing
        // The name and kind split the width at 70%.
        detailKind.rectTransform.anchorMin = new Vector2(0.7f, 1f);
        detailKind.rectTransform.anchorMax = new Vector2(1f, 1f);
        detailKind.rectTransform.pivot = new Vector2(1f, 1f);
        detailKind.rectTransform.offsetMin = new Vector2(0f, -88f);
        detailKind.rectTransform.offsetMax = new Vector2(-36f, -32f);

        // The body under the headings holds the description and stat columns.
        detailBody = CodeUIBuilder.CreateRect(area.transform, "Body");
        detailBody.anchorMin = Vector2.zero;
        detailBody.anchorMax = Vector2.one;
        detailBody.offsetMin = new Vector2(TextInset, 28f);
        // 102 from the top keeps the body under the 32–88 heading row with a 14px gap.
        detailBody.offsetMax = new Vector2(-36f, -102f);
        detailText = CodeUIBuilder.CreateText(detailBody, "Description", string.Empty,
            30f, Color.white, TextAlignmentOptions.TopLeft);
        detailText.textWrappingMode = TextWrappingModes.Normal;
        detailText.richText = true;   // keywords come back marked up from KeywordGlossary
        detailStats = CodeUIBuilder.CreateText(detailBody, "Stats", string.Empty,
            30f, Color.white, TextAlignmentOptions.TopLeft);
        detailStats.textWrappingMode = TextWrappingModes.Normal;
        detailStats.richText = true;

        // The window starts empty, so DetailItem is null until ShowDetail is given an item.
        ClearDetail();
    }

    /// <summary>Shows one item's icon, name, kind, description and stats.</summary>
    public void ShowDetail(ItemJson item)
    {
        // A null item empties the window rather than leaving the previous item showing.
        if (item == null) { ClearDetail(); return; }
        detailItem = item;
        Sprite sprite = ItemIconLibrary.GetIcon(item.iconId);
        detailIcon.sprite = sprite;
        detailIcon.enabled = sprite != null;
        detailName.text = item.displayName ?? string.Empty;
        detailKind.text = KindOf(item);
        // The description is dropped when it only repeats what the item grants; the stats are built for
        // the party member selected in the field menu.
        string description = !string.IsNullOrWhiteSpace(item.description)
            && !ShopItemTooltipHelper.DescriptionRepeatsGrant(item) ? item.description.Trim() : string.Empty;
        string stats = ShopItemTooltipHelper.BuildStatText(item, FieldMenu.Instance?.GetSelectedEntry()?.partyMember);
        // Two columns only when both a description and stats exist. Otherwise the one present
        // takes the width.
        bool columns = description.Length > 0 && !string.IsNullOrWhiteSpace(stats);
        // Annotate runs on the possibly empty description, so an empty description yields no
        // keywords.
        string annotated = KeywordGlossary.Annotate(description, out List<KeywordGlossary.Keyword> keywords);
        // Without a stats column, keywords stack their boxes beside the description.
        bool stacked = !columns && keywords.Count > 0;
        if (keywordBoxes == null && detailWindow != null)
        {
            keywordBoxes = KeywordBoxStack.Attach(detailWindow, detailText, 250f, 22f, default(KeywordBoxStack.Side));
        }
        if (keywordBoxes != null)
        {
            if (stacked)
            {
                KeywordBoxStack.Attach(detailWindow, detailText, detailWindow.rect.width * 0.38f, Gap,
                    KeywordBoxStack.Side.InsideRight, KeywordBoxStack.Side.Right);
            }
            else
            {
                KeywordBoxStack.Attach(detailWindow, detailText, 250f, 22f,
                    KeywordBoxStack.Side.Right, KeywordBoxStack.Side.InsideRight);
            }
            keywordBoxes.Show(keywords);
        }
        // Description 0–44% and stats 47–100% leave a 3% gutter between them. When stacked, the
        // description stops at 58%, leaving room for the keyword boxes.
        Columns(detailText.rectTransform, 0f, columns ? 0.44f : stacked ? 0.58f : 1f);
        Columns(detailStats.rectTransform, columns ? 0.47f : 0f, 1f);
        detailText.text = annotated;
        detailStats.text = stats ?? string.Empty;
        // Hidden columns are skipped by FitHeight, which checks activeSelf. So activation must
        // come before the FitHeight calls.
        detailText.gameObject.SetActive(description.Length > 0);
        detailStats.gameObject.SetActive(!string.IsNullOrWhiteSpace(stats));
        FitHeight(detailText);
        FitHeight(detailStats);
    }

    /// <summary>Empties the detail window.</summary>
    public void ClearDetail()
    {
        keywordBoxes?.Hide();
        detailItem = null;
        detailIcon.sprite = null;
        detailIcon.enabled = false;
        detailName.text = string.Empty;
        detailKind.text = string.Empty;
        detailText.text = string.Empty;
        detailStats.text = string.Empty;
    }

    /// <summary>Clears the detail window unless its item is still listed in one of the windows.</summary>
    public void ClearDetailUnlessListed()
    {
        // Reference equality: a different ItemJson instance with the same content counts as not
        // listed.
        if (detailItem != null && !AllRows.Any(row => ReferenceEquals(row.Item, detailItem)))
        {
            ClearDetail();
        }
    }

    /// <summary>One column's geometry: the full body height, between the given fractions of its width.</summary>
    private static void Columns(RectTransform rt, float from, float to)
    {
        rt.anchorMin = new Vector2(from, 0f);
        rt.anchorMax = new Vector2(to, 1f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>Shrinks one column's font until its wrapped text fits the body's height.</summary>
    private void FitHeight(TextMeshProUGUI text)
    {
        // An inactive column keeps whatever font size it had.
        if (!text.gameObject.activeSelf)
        {
            return;
        }
        // Forces a layout rebuild so detailBody.rect reflects the anchors that Columns just set,
        // before measuring.
        LayoutRebuilder.ForceRebuildLayoutImmediate(detailBody);
        // The column width is the body width times its anchor span, clamped to at least 1 so an
        // empty rect cannot give zero.
        float width = Mathf.Max(1f, detailBody.rect.width
            * (text.rectTransform.anchorMax.x - text.rectTransform.anchorMin.x));
        float height = detailBody.rect.height;
        const float designedSize = 32f;
        // The size is reset to 32 on every call, so a short text after a long one grows back.
        text.fontSize = designedSize;
        // No smaller than 20.
        while (text.fontSize > 20f && text.GetPreferredValues(text.text, width, 0f).y > height)
        {
            text.fontSize -= 2f;   // stay on even sizes
        }
    }

    private static string KindOf(ItemJson item)
    {
        if (item is WeaponJson weapon)
        {
            // Two spaces separate the kind from the subtype, for example "WEAPON  SWORD".
            return string.IsNullOrEmpty(weapon.subType) ? "WEAPON" : "WEAPON  " + weapon.subType.ToUpperInvariant();
        }
        switch (ShopCategories.Of(item))
        {
            // Offhand armour names its slot.
            case ShopCategory.Armor: return string.Equals(item.scope, "offhand", System.StringComparison.OrdinalIgnoreCase) ? "OFFHAND" : "ARMOR";
            case ShopCategory.Relics: return "RELIC";
            case ShopCategory.KeyItems: return "KEY ITEM";
            default: return "ITEM";
        }
    }

    public void SetTab(bool buying)
    {
        // The active tab's verb reads at full weight, the inactive one stays dim.
        buyCommand.SetActive(buying);
        sellCommand.SetActive(!buying);
    }

    public void SetGold(int gold)
    {
        // For 120 this gives "120<color=#...> G</color>". GoldText parses it as "120 G".
        goldAmount.text = gold + "<color=#" + ColorUtility.ToHtmlStringRGB(DimText) + "> G</color>";
    }

    /// <summary>Shows a shopkeeper line, then reveals it a glyph at a time through TMP's
    /// maxVisibleCharacters, counting up from zero.</summary>
    public void Say(string line)
    {
        // A null line becomes empty, so Update sees length 0 and stops at once.
        message.text = line ?? string.Empty;
        messageReveal = 0f;
        // Starting at 0 hides the whole line until Update counts it up.
        message.maxVisibleCharacters = 0;
    }

    private void Update()
    {
        // Nothing to do once every character is visible, or before the view is built.
        if (message == null || message.maxVisibleCharacters >= message.text.Length)
        {
            return;
        }
        // Unscaled time keeps the reveal running while timeScale is 0. At 60 per second, a
        // 30-character line takes 0.5s.
        messageReveal += Time.unscaledDeltaTime * RevealPerSecond;
        // Clamped to the text length so the stop check above is reached exactly.
        message.maxVisibleCharacters = Mathf.Min(message.text.Length, Mathf.FloorToInt(messageReveal));
    }

    /// <summary>
    /// Stretches to the parent, then insets each edge by the given pixels.
    /// </summary>
    private static void Inset(RectTransform rt, float left, float bottom, float right, float top)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
    }

    private static readonly Color DimText = new Color(0.72f, 0.72f, 0.76f, 1f);
    private static readonly Color GoldColor = new Color(1f, 0.88f, 0.3f, 1f);
}
