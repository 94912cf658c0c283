/*
 * Sorts catalog items into the five shop menu categories and names each category's window. It also
 * defines the per-row data a category window lists and the text command used in the shop menus. Of
 * picks a category from an item's runtime type, Title maps a category to its heading, and All
 * fixes the order in which categories appear. ShopCommand builds its own UI in Create and keeps
 * its look in step with two flags, hovered and active, through Refresh.
 */
using System;

using MoonSharp.Interpreter;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

// The Cyber Knight's Shell filing for one catalog item. Key items file under
// KEY ITEMS; weapons under WEAPONS; equipment splits into ARMOR and RELICS by
// its scope; everything else is ITEMS. The order WEAPONS ARMOR RELICS ITEMS
// KEY ITEMS is the fixed menu order.
public static class ShopCategories
{
    /// <summary>
    /// Iterating this array gives the menu order. A category added here but not to Title gets the
    /// ITEMS heading through Title's default.
    /// </summary>
    public static readonly ShopCategory[] All =
    {
        ShopCategory.Weapons,
        ShopCategory.Armor,
        ShopCategory.Relics,
        ShopCategory.Items,
        ShopCategory.KeyItems,
    };

    public static ShopCategory Of(ItemJson item)
    {
        // The first matching case wins, so an item that matches several types takes the earliest
        // case. A null item matches no type pattern and falls to default as ITEMS.
        switch (item)
        {
            case KeyItemJson _:
                return ShopCategory.KeyItems;
            case WeaponJson _:
                return ShopCategory.Weapons;
            case EquipmentJson equipment:
                // The comparison ignores case, so "Relic" also files under RELICS. A null scope,
                // or any other scope, files under ARMOR.
                return string.Equals(equipment.scope, "relic", StringComparison.OrdinalIgnoreCase)
                    ? ShopCategory.Relics
                    : ShopCategory.Armor;
            default:
                return ShopCategory.Items;
        }
    }

    public static string Title(ShopCategory category)
    {
        switch (category)
        {
            case ShopCategory.Weapons:
                return "WEAPONS";
            case ShopCategory.Armor:
                return "ARMOR";
            case ShopCategory.Relics:
                return "RELICS";
            case ShopCategory.KeyItems:
                return "KEY ITEMS";
            default:
                return "ITEMS";
        }
    }
}

// One listed item.
public readonly struct ShopRowData
{
    public readonly string ItemId;
    public readonly ItemJson Item;
    public readonly int Price;
    public readonly int StockIndex;
    public readonly int Count;

    /// <summary>
    /// Count defaults to 1 when a caller lists a single item.
    /// </summary>
    public ShopRowData(string itemId, ItemJson item, int price, int stockIndex, int count = 1)
    {
        ItemId = itemId;
        Item = item;
        Price = price;
        StockIndex = stockIndex;
        Count = count;
    }
}

// A menu command: white text that turns yellow on hover; while active, a
// white plate sits behind it and the text turns black.
public class ShopCommand : MonoBehaviour, IHoverTarget
{
    private TextMeshProUGUI label;
    private Image plate;
    private bool hovered;
    private bool active;

    public HoverButton Button { get; private set; }
    public RectTransform Rect => (RectTransform)transform;

    public static ShopCommand Create(Transform parent, string text, float fontSize, Action onPress)
    {
        // The root starts inactive so every component added below is assigned before the object is
        // activated at the end of Create. Its fully transparent Image only catches pointer
        // raycasts across the command's rect.
        GameObject root = new GameObject(text, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        Graphic graphic = root.GetComponent<Image>();
        graphic.color = new Color(0f, 0f, 0f, 0f);
        graphic.raycastTarget = true;
        ShopCommand command = root.AddComponent<ShopCommand>();
        command.plate = NesWindow.CreatePlate(root.transform, "Plate", Color.white);
        RectTransform plateRect = command.plate.rectTransform;
        plateRect.anchorMin = Vector2.zero;
        plateRect.anchorMax = Vector2.one;
        // The plate overhangs the rect by 10 px on each side and by 2 px above and below.
        plateRect.offsetMin = new Vector2(-10f, -2f);
        plateRect.offsetMax = new Vector2(10f, 2f);
        command.plate.enabled = false;
        command.label = CodeUIBuilder.CreateText(root.transform, "Label", text, fontSize, Color.white);
        command.label.textWrappingMode = TextWrappingModes.NoWrap;
        command.label.characterSpacing = 4f;
        CodeUIBuilder.Stretch(command.label.rectTransform);

        // The rect hugs the measured text: a 120 px wide label at font size 30 gives a 128 × 44
        // rect.
        float width = command.label.GetPreferredValues(text).x;

        RectTransform selfRect = (RectTransform)root.transform;
        selfRect.sizeDelta = new Vector2(width + 8f, fontSize + 14f);

        command.Button = root.AddComponent<HoverButton>();
        // With no Selectable transition, colors change only through Refresh. With navigation off,
        // keyboard navigation never moves between commands through the Selectable system.
        command.Button.transition = Selectable.Transition.None;
        Navigation sheetNavigation = command.Button.navigation;
        sheetNavigation.mode = Navigation.Mode.None;
        command.Button.navigation = sheetNavigation;
        command.Button.onClick.AddListener(() => onPress?.Invoke());
        root.SetActive(true);
        return command;
    }

    public void SetActive(bool value)
    {
        active = value;
        Refresh();
    }

    private static readonly Color Hovered = new Color(1f, 0.92f, 0.25f, 1f);

    private void Refresh()
    {
        plate.enabled = active;
        // Active wins over hover: an active command reads black on the white plate whether or not
        // it is hovered.
        label.color = active ? Color.black : hovered ? Hovered : Color.white;
    }

    // Mouse pointing also shows the field menu pointer at the command.
    public void OnHovered()
    {
        // The guard keeps repeated hover events from showing the pointer again.
        if (hovered)
        {
            return;
        }
        hovered = true;
        Refresh();
        FieldMenuPointerManager.Instance?.ShowPointer(Rect);
    }

    public void OnUnhovered()
    {
        if (!hovered)
        {
            return;
        }
        hovered = false;
        Refresh();
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
    }

    private void OnDisable()
    {
        // Clearing the hover here takes the pointer off a command that is no longer shown.
        if (hovered)
        {
            OnUnhovered();
        }
    }
}
