/*
 * A command-list button that, when hovered, claims a shared hover scope, shows one battle finger
 * at its anchor, sets info-box text and previews the battle forecast for its commandId. Unhovering
 * releases the scope and undoes those effects. Pointer events are ignored whenever HoverSelectable
 * manages this button, leaving HoverSelectable to call OnHovered and OnUnhovered itself.
 * PointerOver records the button the mouse last entered.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class CommandButton : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// All command buttons share this scope, so ownership passes between them as hover moves.
    /// </summary>
    private const string HoverScope = "battle.command_list";

    [Tooltip("Which action this button represents (e.g. attack, defend, row, etc.)")]
    public string commandId;

    [Tooltip("Optional override for where the finger should point.")]
    [SerializeField] private RectTransform fingerAnchor;

    private RectTransform rectTransform;
    private BattleFinger currentFinger;

    /// <summary>
    /// Set on pointer enter and cleared on pointer exit or disable, but only by the button that
    /// holds it.
    /// </summary>
    public static CommandButton PointerOver { get; private set; }

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        if (fingerAnchor == null)
            fingerAnchor = rectTransform;
    }

    public void OnHovered()
    {
        HoverStateOwnerGuard.Claim(HoverScope, this);
        // Fingers are cleared first so that only this button's finger is visible.
        BattleFingersManager.Instance.ClearAllFingers();

        currentFinger = BattleFingersManager.Instance.ShowFinger(
            transform,
            fingerAnchor
        );

        // Lesson hints take precedence over every other command description.
        if (InterruptLesson.Locks)
        {
            InfoBoxController.Instance.SetHoverMessage(InterruptLesson.CommandHint(commandId));
        }
        else if (commandId == "ability")
        {
            // The "ability" row is the battle-state hub for "Choose Ability" — the hover message must
            // change with its enabled state (disabled when no ability is usable).
            var btn = !TryGetComponent<UnityEngine.UI.Button>(out var buttonComponent) || buttonComponent.interactable;
            InfoBoxController.Instance.SetHoverMessage(btn ? "Use an ability." : "Knows no abilities.");
        }
        else if (commandId == "item")
        {
            InfoBoxController.Instance.SetHoverMessage("Use an item.");
        }
        else if (!string.IsNullOrEmpty(commandId))
        {
            var action = GameDatabase.Instance.GetAction(commandId);
            var controller = BattleController.Instance;
            // When the action, its JSON, the controller or the current unit is missing, no message
            // or forecast is set.
            if (action != null && action.Json != null && controller != null && controller.currentUnit != null)
            {
                var actionInstance = ActionInstance.FromAbility(action, controller.currentUnit);
                if (actionInstance != null)
                {
                    InfoBoxController.Instance.SetHoverMessage(LuaJsonOverrides.GetDescription<ActionJson>(action, new ActionLua(actionInstance)));

                    if (commandId == "stall")
                    {
                        controller.PreviewStallForecast();
                    }
                    else
                    {
                        controller.PreviewForecastWithCommandId(commandId);
                    }
                }
            }
        }
    }

    public void OnUnhovered()
    {
        // Release returns false when another button already owns the scope, so a late unhover
        // cannot wipe that button's finger and message.
        if (!HoverStateOwnerGuard.Release(HoverScope, this)) return;

        // Fingers are kept while the unit status display is locked.
        if (UnitStatusDisplay.Instance == null || !UnitStatusDisplay.Instance.IsLocked)
        {
            BattleFingersManager.Instance.ClearAllFingers();
        }
        InfoBoxController.Instance.ClearHoverMessage();

        // During target selection the forecast belongs to the targeting flow, so it is not
        // restored here.
        if (!BattleController.Instance.IsTargetSelecting)
        {
            BattleController.Instance.RestoreNormalForecast();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this))
            return;
        // In keyboard mode, pointer entry must not steal focus from the keyboard cursor.
        if (CursorModeService.IsKeyboardModeActive)
            return;

        PointerOver = this;
        OnHovered();
    }

    private void OnDisable()
    {
        // Prevents a disabled button from remaining the recorded pointer target.
        if (PointerOver == this)
        {
            PointerOver = null;
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this))
            return;
        // Exits are ignored when CursorModeService says they should not count, so focus stays on
        // this button.
        if (!CursorModeService.PointerExitCounts)
            return;

        if (PointerOver == this)
        {
            PointerOver = null;
        }

        OnUnhovered();
    }
}
