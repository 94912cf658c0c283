using UnityEngine;

/// <summary>
/// The victory screen as framed windows (<see cref="NesWindow"/>) tiled up from the bottom of the screen: the totals window
/// over the party window over the spoils window, and the command window (Continue) beside the
/// spoils window with their tops level. <see cref="Fit"/> sizes them to the rows of a victory.
/// </summary>
public class VictoryWindows : MonoBehaviour
{
    private const float Margin = 24f;
    private const float Gap = 12f;
    // How far each window's frame stands out from its panel.
    private const float Outset = 12f;
    private const float Padding = 20f;
    private const float TotalsHeight = 64f;
    private const float PartyRowHeight = 72f;
    private const float LootRowHeight = 48f;
    private const float CommandWidth = 340f;
    private const float MinLootRows = 2f;
    private const float DesignWidth = 1920f;

    [SerializeField] private RectTransform totals;
    [SerializeField] private RectTransform party;
    [SerializeField] private RectTransform items;
    [SerializeField] private RectTransform commands;

    /// <summary>The window with the EXP, JP and gold totals.</summary>
    public RectTransform Totals => totals;

    /// <summary>The command window holding the continue button.</summary>
    public RectTransform Commands => commands;

    /// <summary>The gap the windows keep between each other and from the screen's bottom edge.</summary>
    public float BottomGap => Gap;

    /// <summary>Frames the victory screen's panels as windows and lays them out empty.</summary>
    public static void Build(RectTransform victory)
    {
        if (victory == null) return;
        if (!victory.TryGetComponent(out VictoryWindows windows)) windows = victory.gameObject.AddComponent<VictoryWindows>();
        windows.totals = victory.Find("Totals") as RectTransform;
        windows.party = victory.Find("Party panel") as RectTransform;
        windows.items = victory.Find("Item Panel") as RectTransform;
        windows.commands = victory.Find("Bottom Panel") as RectTransform;
        foreach (RectTransform panel in new[] { windows.totals, windows.party, windows.items, windows.commands })
            NesWindow.Wrap(panel, Outset);
        windows.Fit(0, 0);
    }

    /// <summary>Sizes the windows to this many party rows and loot rows and tiles them.</summary>
    public void Fit(int partyRows, int lootRows)
    {
        var root = (RectTransform)transform;
        float width = root.rect.width > 0f ? root.rect.width : DesignWidth;
        float full = width - Margin * 2f;

        float itemsHeight = Padding * 2f + Mathf.Max(MinLootRows, lootRows) * LootRowHeight;
        // Panels stand a gap apart frame to frame.
        float step = Gap + Outset * 2f;
        float spoilsWidth = commands != null ? full - CommandWidth - step : full;
        float y = Margin;
        Place(items, Margin, y, spoilsWidth, itemsHeight);
        // The command window's top is level with the spoils window's; its layout sizes its height
        // to the buttons it holds.
        if (commands != null)
            Place(commands, Margin + spoilsWidth + step, y + itemsHeight, CommandWidth, commands.sizeDelta.y, 1f);
        y += itemsHeight + step;

        float partyHeight = Padding * 2f + Mathf.Max(1, partyRows) * PartyRowHeight;
        Place(party, Margin, y, full, partyHeight);
        y += partyHeight + step;

        Place(totals, Margin, y, full, TotalsHeight);
    }

    /// <summary>Places a panel from the root's bottom-left corner by its pivot: its bottom edge, or
    /// its top edge with a pivot of 1.</summary>
    private static void Place(RectTransform panel, float x, float y, float width, float height, float pivotY = 0f)
    {
        if (panel == null) return;
        panel.anchorMin = panel.anchorMax = Vector2.zero;
        panel.pivot = new Vector2(0f, pivotY);
        panel.sizeDelta = new Vector2(width, height);
        panel.anchoredPosition = new Vector2(x, y);
    }
}
