using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One line of a shop category window: the item's icon, its name, a count when there is more
/// than one, and its price. The cursor or the pointer on it shows the item in the detail window;
/// Confirm or a click buys (or sells) it. A line the party can't take right now is greyed.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class ShopRow : MonoBehaviour, IHoverTarget
{
    private const float IconSize = 40f;
    private const float PriceWidth = 130f;
    private const float FontSize = 30f;
    private static readonly Color DimColor = new Color(0.45f, 0.45f, 0.5f, 1f);
    private static readonly Color PriceColor = new Color(1f, 0.88f, 0.3f, 1f);

    private Image icon;
    private TextMeshProUGUI nameText;
    private TextMeshProUGUI priceText;
    private Action<ShopRow> onHover;
    private Action<ShopRow> onUnhover;
    private bool hovered;

    public ShopCategoryWindow Window { get; private set; }
    public string ItemId { get; private set; }
    public ItemJson Item { get; private set; }
    public int Price { get; private set; }
    /// <summary>The line's place in the shop's stock; -1 for a line of the party's own bag.</summary>
    public int StockIndex { get; private set; }
    public int Count { get; private set; }
    public bool Dimmed { get; private set; }
    public TMP_Text NameText => nameText;
    public RectTransform Rect => (RectTransform)transform;

    public static ShopRow Create(ShopCategoryWindow window, RectTransform content, Vector2 size,
        Action<ShopRow> onPress, Action<ShopRow> onHover, Action<ShopRow> onUnhover)
    {
        // Built inactive, so every part is in place before any component wakes.
        var root = new GameObject("Row", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        root.SetActive(false);
        root.layer = 5;
        root.transform.SetParent(content, false);
        ((RectTransform)root.transform).sizeDelta = size;
        var hit = root.GetComponent<Image>();
        // Clear but raycast: the whole line takes the pointer.
        hit.color = new Color(0f, 0f, 0f, 0f);
        hit.raycastTarget = true;

        var row = root.AddComponent<ShopRow>();
        row.Window = window;
        row.onHover = onHover;
        row.onUnhover = onUnhover;

        row.icon = CodeUIBuilder.CreatePanel(root.transform, "Icon", Color.white, false, false);
        row.icon.preserveAspect = true;
        CodeUIBuilder.Place(row.icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
            Vector2.zero, new Vector2(IconSize, IconSize));

        row.nameText = CodeUIBuilder.CreateText(root.transform, "Name", string.Empty, FontSize, Color.white,
            TextAlignmentOptions.Left);
        row.nameText.textWrappingMode = TextWrappingModes.NoWrap;
        // A long name shrinks to fit rather than being cut.
        row.nameText.enableAutoSizing = true;
        row.nameText.fontSizeMax = FontSize;
        row.nameText.fontSizeMin = FontSize * 0.6f;
        RectTransform nameRect = row.nameText.rectTransform;
        nameRect.anchorMin = Vector2.zero;
        nameRect.anchorMax = Vector2.one;
        nameRect.offsetMin = new Vector2(IconSize + 12f, 0f);
        nameRect.offsetMax = new Vector2(-PriceWidth, 0f);

        row.priceText = CodeUIBuilder.CreateText(root.transform, "Price", string.Empty, FontSize, PriceColor,
            TextAlignmentOptions.Right);
        row.priceText.textWrappingMode = TextWrappingModes.NoWrap;
        RectTransform priceRect = row.priceText.rectTransform;
        priceRect.anchorMin = new Vector2(1f, 0f);
        priceRect.anchorMax = Vector2.one;
        priceRect.pivot = new Vector2(1f, 0.5f);
        priceRect.offsetMin = new Vector2(-PriceWidth, 0f);
        priceRect.offsetMax = Vector2.zero;

        var button = root.AddComponent<HoverButton>();
        button.transition = Selectable.Transition.None;
        Navigation navigation = button.navigation;
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;
        button.onClick.AddListener(() => onPress?.Invoke(row));

        root.SetActive(true);
        return row;
    }

    /// <summary>What the line offers: the item, its price, where it sits in the stock and how many there are.</summary>
    public void Set(string itemId, ItemJson item, int price, int stockIndex, int count)
    {
        ItemId = itemId;
        Item = item;
        Price = price;
        StockIndex = stockIndex;
        Count = count;
        name = "Row " + itemId;

        Sprite sprite = item != null ? ItemIconLibrary.GetIcon(item.iconId) : null;
        icon.sprite = sprite;
        icon.enabled = sprite != null;
        string shown = item?.displayName ?? itemId ?? string.Empty;
        nameText.text = count > 1 ? shown + " x" + count : shown;
        priceText.text = price + "G";
        Paint();
    }

    /// <summary>Greys the line: the party can't take it right now.</summary>
    public void SetDimmed(bool dimmed)
    {
        Dimmed = dimmed;
        Paint();
    }

    private void Paint()
    {
        NesWindow.SetRestingColor(nameText, Dimmed ? DimColor : Color.white);
        priceText.color = Dimmed ? DimColor : PriceColor;
        icon.color = Dimmed ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
    }

    public void OnHovered()
    {
        if (hovered) return;
        hovered = true;
        NesWindow.Light(nameText, true);
        FieldMenuPointerManager.Instance?.ShowPointer(Rect);
        onHover?.Invoke(this);
    }

    public void OnUnhovered()
    {
        if (!hovered) return;
        hovered = false;
        NesWindow.Light(nameText, false);
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
        onUnhover?.Invoke(this);
    }

    private void OnDisable()
    {
        // A line taken away while hovered hands back the pointer it showed.
        if (hovered) OnUnhovered();
    }
}
