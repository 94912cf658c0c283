/*
 * One row in the battle item list: SetData fills name, count and icon from the consumable header,
 * and hovering points a finger at the row, shows the item's description and previews the forecast
 * as if the current unit used it. Hover is claimed under a shared scope, and unhover clears
 * fingers, forecast and message only if this row still owned it. Pointer events stand aside when
 * HoverSelectable manages the row or keyboard mode is active.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class BattleItemListMenuEntry : MonoBehaviour,
    IHoverTarget, IPointerEnterHandler, IPointerExitHandler
{
    private const string HoverScope = "battle.command_list";

    [Header("References")]
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private TextMeshProUGUI countText;
    [SerializeField] private Image iconImage;
    [SerializeField] private Image background;

    private RectTransform rectTransform;
    private RectTransform fingerAnchor;
    private BattleFinger currentFinger;
    private BattleUnit caster;
    private InventorySlot itemSlot;
    /// <summary>
    /// Null until SetData has run.
    /// </summary>
    public string ItemId => itemSlot?.itemId;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        fingerAnchor = rectTransform;
    }

    public void SetData(BattleUnit user, InventorySlot itemSlot)
    {
        caster = user;
        this.itemSlot = itemSlot;

        ConsumableHeader consumableHeader = GameDatabase.Instance
            .GetHeader<ConsumableJson, ConsumableHeader>(itemSlot.itemId);

        nameText.text = consumableHeader.Json.displayName;
        // A count shows only above one: 3 gives "x3", 1 gives empty text.
        countText.text = itemSlot.count > 1
            ? $"x{itemSlot.count}"
            : "";
        ItemIconLibrary.Apply(iconImage, consumableHeader.Json.iconId);

        nameText.color = MasterSettings.Instance.colorSettings.itemTextColor;
    }

    public void SetBackgroundColor(Color color)
    {
        if (background != null)
            background.color = color;
    }

    public void OnHovered()
    {
        CommandListMenu parentMenu =
            GetComponentInParent<CommandListMenu>();
        // Hover is ignored while the parent command list is closed; rows outside any
        // CommandListMenu still respond.
        if (parentMenu != null && !parentMenu.IsOpen)
            return;

        // Clears other hovers and all fingers so only this row's finger is shown.
        BattleEffectIconHoverTarget.ClearActiveHover();
        HoverStateOwnerGuard.Claim(HoverScope, this);
        BattleFingersManager.Instance.ClearAllFingers();
        currentFinger = BattleFingersManager.Instance.ShowFinger(
            transform, fingerAnchor
        );
        // Shifts the finger 36 units to the right of the anchor.
        currentFinger?.NudgeRight(36f);

        ConsumableHeader consumableHeader =
            GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(
                itemSlot.itemId);
        // The description is evaluated through Lua overrides against an action built for the
        // controller's current unit.
        ActionInstance action = ActionInstance.FromConsumable(
            consumableHeader,
            BattleController.Instance.currentUnit,
            itemSlot.itemId
        );
        // The info box message is set only when the header and its Json are present.
        if (consumableHeader != null && consumableHeader.Json != null)
        {
            InfoBoxController.Instance.SetHoverMessage(
                LuaJsonOverrides.GetDescription(
                    consumableHeader, new ActionLua(action)));
        }

        BattleController.Instance.PreviewForecastWithAction(
        ActionInstance.FromConsumable(
                consumableHeader,
                BattleController.Instance.currentUnit,
                itemSlot.itemId
            )
        );

        nameText.color = NesWindow.CursorText;
    }

    public void OnUnhovered()
    {
        bool ownsHover = HoverStateOwnerGuard.Release(HoverScope, this);
        // During target selection, fingers and forecast are left in place so the chosen item's
        // preview stays visible.
        if (ownsHover && !BattleController.Instance.IsTargetSelecting)
        {
            BattleFingersManager.Instance.ClearAllFingers();
            BattleController.Instance.RestoreNormalForecast();
        }
        if (ownsHover)
            InfoBoxController.Instance.ClearHoverMessage();

        background.color = Color.clear;
        nameText.color = MasterSettings.Instance.colorSettings.itemTextColor;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // When HoverSelectable manages the row, hover arrives through it instead, so pointer
        // events do nothing here.
        if (HoverSelectable.Manages(this))
            return;

        if (CursorModeService.IsKeyboardModeActive)
            return;

        OnHovered();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this))
            return;

        if (CursorModeService.IsKeyboardModeActive)
            return;

        OnUnhovered();
    }
}
