/*
 * Shows one key item with its name, icon, charge badge and tooltip text. Hover shows the pointer
 * and the tooltip in the field menu, and unhover clears them and restores the menu's meta data.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(HoverSelectable))]
public class KeyItemListEntry : MonoBehaviour, IHoverTarget
{
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private Image iconImage;
    [SerializeField] private FieldMenuTooltipTarget tooltipTarget;
    [SerializeField] private Image background;

    /// <summary>
    /// Guards against repeated hover or unhover calls, so the pointer and tooltip are only shown or
    /// cleared on a real change.
    /// </summary>
    private bool isHovered = false;

    public void Initialize(KeyItemJson keyItem)
    {
        // A null item leaves the row as it was.
        if (keyItem == null)
            return;

        HoverSelectable.EnsureFor(this);
        nameText.text = keyItem.displayName;
        ItemIconLibrary.Apply(iconImage, keyItem.iconId);
        if (iconImage != null)
            KeyItemChargeBadge.Apply(iconImage.rectTransform, keyItem);

        if (tooltipTarget == null)
            tooltipTarget = GetComponent<FieldMenuTooltipTarget>();
        if (tooltipTarget != null)
            tooltipTarget.tooltipDescription = keyItem.description;

        UpdateBackgroundColor();
    }

    public void OnHovered()
    {
        if (isHovered)
            return;

        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);

        if (tooltipTarget != null && !string.IsNullOrEmpty(tooltipTarget.tooltipDescription))
            FieldMenu.For(this)?.ShowTooltip(tooltipTarget.tooltipDescription);

        isHovered = true;
        UpdateBackgroundColor();
    }

    public void OnUnhovered()
    {
        if (!isHovered)
            return;

        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        FieldMenu.For(this)?.ShowMetaData();

        isHovered = false;
        UpdateBackgroundColor();
    }

    private void UpdateBackgroundColor()
    {
        if (background == null)
            return;

        // UpdateBackgroundColor clears the background on every call; hover only changes the name
        // lighting.
        background.color = Color.clear;
        NesWindow.Light(nameText, isHovered);
    }
}
