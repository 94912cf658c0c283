using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class BattleAbilityListMenuEntry : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler
{
    private const string HoverScope = "battle.command_list";

    [Header("References")]
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private TextMeshProUGUI speedText;
    [SerializeField] private TextMeshProUGUI cooldownText;
    [SerializeField] private Image background;

    [Tooltip("Optional override for where the finger should point.")]
    [SerializeField] private RectTransform fingerAnchor;

    private RectTransform rectTransform;
    private BattleUnit caster;
    private bool canCast;
    [HideInInspector] public ActionInstance actionInstance;
    private Color originalTextColor;

    public static readonly Color GreyedOut = new Color(0.5f, 0.5f, 0.5f, 0.75f);

    /// <summary>
    /// Whether the caster can currently use this entry.
    /// Public so CommandMenu can check before executing.
    /// </summary>
    public bool CanCast => canCast;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();

        if (fingerAnchor == null)
            fingerAnchor = rectTransform;
    }

    public void SetData(BattleUnit unit, ActionInstance instance)
    {
        caster = unit;
        actionInstance = instance;

        // The interrupt lesson can forbid an action the caster could otherwise use.
        canCast = IsCastable(unit, instance) && InterruptLesson.AllowsAction(instance);

        float cost = instance.ModifiedCost();
        ResourceType costType = instance.CostType();

        nameText.text = instance.GetDisplayName();
        nameText.color = TypeColor();

        // An HP cost is shown rounded down to a whole number; other costs show as they are, and a
        // zero cost shows nothing.
        costText.text = cost > 0 ? (costType == ResourceType.HP ? Mathf.FloorToInt(cost).ToString() : cost.ToString()) : "";
        costText.color = costType == ResourceType.HP
            ? MasterSettings.Instance.colorSettings.hpTextColor
            : MasterSettings.Instance.colorSettings.mpTextColor;

        int chargeDisplay = LuaCombatRules.GetChargeDisplay(caster, instance);
        speedText.text = chargeDisplay > 0 ? chargeDisplay.ToString() : "";
        speedText.color = MasterSettings.Instance.colorSettings.rpTextColorOpaque;

        if (instance.Cooldown > 0)
        {
            // While the action is ready, the full cooldown length is shown; otherwise the turns
            // left are shown.
            cooldownText.text = instance.currentCooldown == 0
                ? instance.Cooldown.ToString()
                : $"{instance.currentCooldown}";
            cooldownText.color = MasterSettings.Instance.colorSettings.cdTextColorOpaque;
        }
        else
        {
            cooldownText.text = "";
        }

        // The greyout is applied only when the action cannot be used, and SetData restores nothing
        // else, so colours must be set afresh above.
        if (!canCast)
        {
            ApplyGreyout();
        }
    }

    /// <summary>
    /// Whether this action can currently be used. One readiness rule for
    /// display, hover preview, and the command handler.
    /// </summary>
    public static bool IsCastable(BattleUnit unit, ActionInstance instance)
    {
        if (unit == null || instance == null)
        {
            return false;
        }
        // Cooldown must be at or below zero, and a once-per-battle action must not have been used.
        return LuaCombatRules.EvaluateCanCast(unit, instance)
            && LuaPassiveHooks.CanPayCost(unit, instance, instance.CostType(), instance.ModifiedCost())
            && instance.currentCooldown <= 0
            && (!instance.OncePerBattle || !instance.usedThisBattle);
    }

    public void RefreshDisplay()
    {
        if (caster != null && actionInstance != null)
        {
            SetData(caster, actionInstance);
        }
    }

    private void ApplyGreyout()
    {
        nameText.color = GreyedOut;
        costText.color = GreyedOut;
        speedText.color = GreyedOut;
        cooldownText.color = GreyedOut;
        if (background != null)
            background.color = new Color(0f, 0f, 0f, 0.5f);
    }

    public void SetBackgroundColor(Color color)
    {
        if (background != null)
            background.color = color;
    }

    /// <summary>
    /// Shows the entry's description and finger, and previews the action when it can
    /// be used. Ignored while the owning command list is closed.
    /// </summary>
    public void OnHovered()
    {
        var commandList = GetComponentInParent<CommandListMenu>();
        // Entries in a closed list ignore hovers, so stray pointer events do not overwrite the
        // info box.
        if (commandList != null && !commandList.IsOpen) return;

        // Clear any effect-icon hover before drawing this entry's description.
        BattleEffectIconHoverTarget.ClearActiveHover();

        // The hover slot is claimed before anything is drawn so a later release by an older entry
        // cannot clear this one.
        HoverStateOwnerGuard.Claim(HoverScope, this);
        // During target selection the target fingers stay put.
        if (!BattleController.Instance.IsTargetSelecting)
            BattleFingersManager.Instance.ClearAllFingers();

        string desc = actionInstance?.GetDescription();
        if (!string.IsNullOrEmpty(desc))
            InfoBoxController.Instance.SetHoverMessage(desc);

        // Point at the entry, nudged a little to the right.
        BattleFingersManager.Instance
            .ShowFinger(transform, fingerAnchor)
            ?.NudgeRight(36f);

        // Usable entries alone preview the forecast and light the name.
        if (!canCast) return;

        // Preview damage
        BattleController.Instance.PreviewForecastWithAction(actionInstance);

        // Highlight the name in the cursor colour.
        nameText.color = NesWindow.CursorText;
    }

    private Color TypeColor()
    {
        if (actionInstance == null || actionInstance.Type != ActionType.Spell)
        {
            return MasterSettings.Instance.colorSettings.skillTextColor;
        }
        return MasterSettings.Instance.colorSettings.spellTextColor;
    }

    public void OnUnhovered()
    {
        // Only the entry that still holds the hover slot clears fingers, forecast and
        // the hover message.
        bool ours = HoverStateOwnerGuard.Release(HoverScope, this);
        if (ours && !BattleController.Instance.IsTargetSelecting)
        {
            BattleFingersManager.Instance.ClearAllFingers();
            BattleController.Instance.RestoreNormalForecast();
        }

        // Unusable entries keep their greyed colours and never set a preview, so there is nothing
        // to undo.
        if (!canCast) return;

        if (ours) InfoBoxController.Instance.ClearHoverMessage();

        if (background != null)
            background.color = Color.clear;
        nameText.color = TypeColor();
    }

    /// <summary>
    /// Stock-EventSystem adapter only; entries managed by HoverSelectable receive
    /// their hover from it instead.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        // HoverSelectable already drives hover for managed entries; handling it here too would
        // hover them twice.
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        OnHovered();
    }

    /// <summary>Stock-EventSystem adapter only -- see OnPointerEnter.</summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        OnUnhovered();
    }
}
