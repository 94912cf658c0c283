/*
 * Shows one equipped slot, either its item or "Empty". Hovering previews the slot's submenu and
 * the item's modifiers through the EquipmentPanel singleton. A left click pins the modifiers
 * display to this item. Unless the field menu is in read-only inspect, the click also selects the
 * slot's submenu.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(HoverSelectable))]
public class EquippedEquipmentEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private Image iconImage;

    public EquipmentJson equipmentData;
    private EquipmentPanel.EquipSlot slotType;

    public void Initialize(EquipmentPanel.EquipSlot slotType, EquipmentJson equipment)
    {
        this.slotType = slotType;
        equipmentData = equipment;
        // The tooltip target is looked up on every call and must be present. An empty slot clears
        // its text.
        var tooltip = GetComponent<FieldMenuTooltipTarget>();

        if (equipment == null)
        {
            tooltip.tooltipDescription = "";
            nameText.text = "Empty";
            ItemIconLibrary.Apply(iconImage, null);
            return;
        }

        nameText.text = equipment.displayName;
        tooltip.tooltipDescription = equipmentData.description;

        ItemIconLibrary.Apply(iconImage, equipment.iconId);
    }

    public void OnHovered()
    {
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
        NesWindow.Light(nameText, true);
        // The submenu preview runs even for an empty slot, but modifiers are shown only when there
        // is an item.
        EquipmentPanel.Instance?.PreviewSubmenuForHoveredSlot(slotType, false);
        if (equipmentData != null)
            EquipmentPanel.Instance?.ShowModifiers(equipmentData, false);
    }

    public void OnUnhovered()
    {
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        NesWindow.Light(nameText, false);
        EquipmentPanel.Instance?.HideModifiers();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        var menu = FieldMenu.For(this);
        // Clicks are ignored while the menu is animating.
        if (menu != null && menu.IsAnimating) return;
        // Pinning happens before the read-only check, so inspecting still pins an item's modifiers
        // while slot selection stays blocked. An empty slot passes null.
        EquipmentPanel.Instance?.LockModifiersTo(equipmentData);
        if (FieldMenu.For(this) != null && FieldMenu.For(this).IsReadOnlyInspect) return;
        EquipmentPanel.Instance?.SelectSubmenuSlot(slotType, true);
    }
}
