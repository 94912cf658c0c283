using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One stack in the Items page's consumable list: the item's icon, name and count. An item
/// with a field effect can be used from here: Confirm or a click picks it, and the panel then
/// asks which member it is for; one without reads greyed. The cursor on it shows the item's
/// description. The row's parts are its child texts named Name and Count and its Icon image.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class ConsumableListEntry : MonoBehaviour, IHoverTarget
{
    private static readonly Color UnusableColor = new Color(0.5f, 0.5f, 0.55f, 1f);

    private TextMeshProUGUI nameText;
    private TextMeshProUGUI countText;
    private Image icon;
    private HoverButton button;
    private ConsumablesPanelManager manager;
    private bool hovered;

    public ConsumableHeader Header { get; private set; }
    public InventorySlot ItemSlot { get; private set; }

    /// <summary>Whether the item does something used from the field menu.</summary>
    public bool IsFieldUsable => ConsumablesPanelManager.CanApply(Header);

    /// <summary>What the info box shows for the item.</summary>
    public string TooltipDescription { get; private set; }

    private RectTransform Rect => (RectTransform)transform;

    public void Initialize(ConsumableHeader header, InventorySlot slot, ConsumablesPanelManager owner)
    {
        Header = header;
        ItemSlot = slot;
        manager = owner;
        FindParts();

        ConsumableJson json = header?.Json;
        string shown = json?.displayName ?? slot?.itemId ?? string.Empty;
        if (nameText != null)
        {
            nameText.text = shown;
            NesWindow.SetRestingColor(nameText, IsFieldUsable ? Color.white : UnusableColor);
        }
        if (countText != null) countText.text = slot != null ? "x" + slot.count : string.Empty;
        if (icon != null)
        {
            Sprite sprite = json != null ? ItemIconLibrary.GetIcon(json.iconId) : null;
            icon.sprite = sprite;
            icon.enabled = sprite != null;
        }
        TooltipDescription = json != null && !string.IsNullOrWhiteSpace(json.description)
            ? KeywordGlossary.Highlight(json.description.Trim()) : string.Empty;

        if (button == null && !TryGetComponent(out button)) button = gameObject.AddComponent<HoverButton>();
        button.transition = Selectable.Transition.None;
        button.onClick.RemoveListener(Pick);
        button.onClick.AddListener(Pick);
    }

    private void Pick()
    {
        manager?.SelectConsumable(this);
    }

    /// <summary>While the panel asks for a member the list takes no picks.</summary>
    public void SetInteractable(bool interactable)
    {
        if (button != null) button.interactable = interactable;
    }

    private void FindParts()
    {
        foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (text.name == "Name") nameText ??= text;
            else if (text.name == "Count") countText ??= text;
        }
        if (nameText == null) nameText = GetComponentInChildren<TextMeshProUGUI>(true);
        foreach (Image image in GetComponentsInChildren<Image>(true))
            if (image.name == "Icon") icon ??= image;
    }

    public void OnHovered()
    {
        if (hovered) return;
        hovered = true;
        NesWindow.Light(nameText, true);
        FieldMenuPointerManager.Instance?.ShowPointer(Rect, !IsFieldUsable);
        FieldMenu fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null && !fieldMenu.IsHoverBlocked && !string.IsNullOrEmpty(TooltipDescription))
            fieldMenu.ShowTooltip(TooltipDescription);
    }

    public void OnUnhovered()
    {
        if (!hovered) return;
        hovered = false;
        NesWindow.Light(nameText, false);
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
        FieldMenu fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null && !fieldMenu.IsHoverBlocked) fieldMenu.ShowMetaData();
    }

    private void OnDisable()
    {
        if (hovered) OnUnhovered();
    }
}
