/*
 * Shows one row of an equipment list with the item's name, stack count and icon. On hover, it
 * shows the pointer and tooltip and has its owning panel show the item's modifiers. isHovered
 * makes repeated hover or unhover calls do nothing, and UpdateBackgroundColor keeps the name
 * highlight in step with it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(HoverSelectable))]
public class EquipmentListEntry : MonoBehaviour, IHoverTarget
{
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text countText;
    [SerializeField] private Image iconImage;
    [SerializeField] private FieldMenuTooltipTarget tooltipTarget;
    [SerializeField] private Image background;

    private EquipmentJson equipmentData;
    private EquipmentPanelManager ownerPanel;

    private bool isHovered = false;

    /// <summary>
    /// With null equipment, the panel is still stored, but the labels, icon and tooltip are left as
    /// they were.
    /// </summary>
    public void Initialize(EquipmentJson equipment, int count, EquipmentPanelManager panel)
    {
        equipmentData = equipment;
        ownerPanel = panel;
        if (equipmentData == null) {
            return;
        }
        nameText.text = equipmentData.displayName;
        // The count appears only for stacks. For example, 3 shows as "x3" and 1 shows nothing.
        countText.text = count > 1 ? $"x{count}" : "";
        
        // Icon
        ItemIconLibrary.Apply(iconImage, equipmentData.iconId);

        // Falls back to a tooltip target on the same object when none is assigned.
        if (tooltipTarget == null) tooltipTarget = GetComponent<FieldMenuTooltipTarget>();
        if (tooltipTarget != null) tooltipTarget.tooltipDescription = equipmentData.description;
        UpdateBackgroundColor();
    }

    public void OnHovered()
    {
        if (isHovered) return;
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
        if (tooltipTarget != null && !string.IsNullOrEmpty(tooltipTarget.tooltipDescription))
        {
            FieldMenu.For(this)?.ShowTooltip(tooltipTarget.tooltipDescription);
        }

        if (equipmentData != null)
        {
            ownerPanel?.ShowModifiers(equipmentData);
        }

        isHovered = true;
        UpdateBackgroundColor();
    }

    public void OnUnhovered()
    {
        if (!isHovered) return;
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        ownerPanel?.HideModifiers();
        FieldMenu.For(this)?.ShowMetaData();
        isHovered = false;
        UpdateBackgroundColor();
    }

    /// <summary>
    /// The background is cleared in both states, so hover shows only as a lit name label. Without a
    /// background image, the label is not lit either.
    /// </summary>
    private void UpdateBackgroundColor()
    {
        if (background == null) return;
        background.color = Color.clear;
        NesWindow.Light(nameText, isHovered);
    }
}
