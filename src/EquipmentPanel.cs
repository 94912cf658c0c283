/*
 * Drives the equipment panel of the field menu: it shows a party member's five equipped slots,
 * gives those slot displays to the cursor navigator as hover targets, and points a submenu panel
 * at the slot being hovered or selected. Slot choices reach the submenu as scope strings, and a
 * pending scope is kept that other code can peek at or consume once. A tooltip lists an item's
 * description, weapon power, stat modifiers, learned passives and actions. One item can be locked
 * so that hovers from outside the submenu cannot replace it, and hiding the tooltip falls back to
 * that locked item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class EquipmentPanel : FieldMenuSubPanelLeft
{
    /// <summary>
    /// Shared by every panel and ordered by most recent registration, so the last entry is the
    /// panel that Instance returns.
    /// </summary>
    private static readonly List<EquipmentPanel> ActivePanels = new();

    /// <summary>
    /// Both Awake and OnEnable register the panel; RegisterInstance keeps that from adding it
    /// twice.
    /// </summary>
    private void Awake() => RegisterInstance();
    private void OnEnable() => RegisterInstance();

    private void OnDisable() => UnregisterInstance();

    private void OnDestroy() => UnregisterInstance();

    private void RegisterInstance()
    {
        // Removing first keeps each panel in the list at most once and moves it to the end. A
        // panel registered in Awake and again in OnEnable therefore appears once, as the latest.
        ActivePanels.Remove(this);
        ActivePanels.Add(this);
    }

    private void UnregisterInstance() => ActivePanels.Remove(this);

    /// <summary>
    /// Returns null when no panel is registered. When the latest panel is disabled, the one
    /// registered before it becomes Instance again.
    /// </summary>
    public static EquipmentPanel Instance
        => ActivePanels.Count > 0 ? ActivePanels[^1] : null;

    public enum EquipSlot { Mainhand, Offhand, Chest, RelicA, RelicB }

    public EquippedEquipmentEntry rhandDisplay;
    public EquippedEquipmentEntry lhandDisplay;
    public EquippedEquipmentEntry chestDisplay;
    public EquippedEquipmentEntry relicADisplay;
    public EquippedEquipmentEntry relicBDisplay;
    [SerializeField] public EquipmentSubmenuPanel submenuPanel;
    [SerializeField] private AdvancedTextDisplayer tooltipTextDisplayer;
    private EquipmentJson lockedItem;
    private bool isOverrideActive;
    private bool isOverrideFromSubmenu;
    private string pendingSlotScope;
    private string selectedSlotScope;

    protected override System.Collections.IEnumerator SlideOut()
    {
        // Clearing first drops the lock, the slot selection and the tooltip text before the panel
        // leaves, and the submenu hides over the same animation duration.
        ClearLockedItem();
        if (submenuPanel != null)
            submenuPanel.Hide(animationDuration);
        return base.SlideOut();
    }

    protected override System.Collections.IEnumerator SlideIn()
    {
        if (submenuPanel != null)
            submenuPanel.SlideIn(animationDuration);
        return base.SlideIn();
    }

    public void SetPendingSubmenuSlot(string scope, bool focusSubmenuEntry = true)
    {
        // The scope is recorded even when submenuPanel is null, so ConsumePendingSubmenuSlot can
        // still report it.
        pendingSlotScope = scope;
        submenuPanel?.PopulateForSlot(scope, focusSubmenuEntry);
    }

    /// <summary>
    /// Open the submenu for the given slot (weapon/offhand/chest/relic...) and optionally
    /// move the cursor there (focusSubmenuEntry: false means preview only).
    /// </summary>
    public void ShowSubmenuForSlot(EquipSlot slot, bool focusSubmenuEntry = true)
    {
        string scope = GetScopeForSlot(slot);
        if (!string.IsNullOrEmpty(scope))
            SetPendingSubmenuSlot(scope, focusSubmenuEntry);
    }

    /// <summary>
    /// Hover-over-slot behavior: shows the hovered slot's options in the submenu, unless a
    /// slot was already selected (selectedSlotScope), in which case the submenu stays on that slot.
    /// </summary>
    public void PreviewSubmenuForHoveredSlot(EquipSlot hoveredSlot, bool focusSubmenuEntry = true)
    {
        // While a slot is selected, a preview-only hover does nothing, and a focusing hover
        // repopulates the selected slot instead of the hovered one. For example, with Chest
        // selected, hovering RelicA with focus true populates "chest".
        if (!string.IsNullOrEmpty(selectedSlotScope) && !focusSubmenuEntry)
            return;
        string scope = !string.IsNullOrEmpty(selectedSlotScope)
            ? selectedSlotScope
            : GetScopeForSlot(hoveredSlot);
        if (!string.IsNullOrEmpty(scope))
            SetPendingSubmenuSlot(scope, focusSubmenuEntry);
    }

    /// <summary>
    /// Locks the submenu to the given slot and populates it.
    /// </summary>
    public void SelectSubmenuSlot(EquipSlot slot, bool focusSubmenuEntry = true)
    {
        // A slot with no scope sets the selection to null, which clears it without repopulating
        // the submenu.
        selectedSlotScope = GetScopeForSlot(slot);
        if (!string.IsNullOrEmpty(selectedSlotScope))
            SetPendingSubmenuSlot(selectedSlotScope, focusSubmenuEntry);
    }

    /// <summary>
    /// These scope strings are what the submenu receives and what SelectedSlotScope and the pending
    /// scope expose. Values outside the enum map to null, which every caller treats as "do
    /// nothing".
    /// </summary>
    private string GetScopeForSlot(EquipSlot slot) => slot switch
    {
        EquipSlot.Mainhand => "weapon",
        EquipSlot.Offhand => "offhand",
        EquipSlot.Chest => "chest",
        EquipSlot.RelicA => "relica",
        EquipSlot.RelicB => "relicb",
        _ => null
    };

    public string SelectedSlotScope => selectedSlotScope;

    public string PeekPendingSubmenuSlot()
        => pendingSlotScope;

    public string ConsumePendingSubmenuSlot()
    {
        // Reading clears the value, so a second call returns null until another slot is set.
        var scope = pendingSlotScope;
        pendingSlotScope = null;
        return scope;
    }

    public void ShowEquipmentFor(PartyMember member)
    {
        SetSlot(rhandDisplay, member.Mainhand, EquipSlot.Mainhand);
        SetSlot(lhandDisplay, member.Offhand, EquipSlot.Offhand);
        SetSlot(chestDisplay, member.Chest, EquipSlot.Chest);
        SetSlot(relicADisplay, member.RelicA, EquipSlot.RelicA);
        SetSlot(relicBDisplay, member.RelicB, EquipSlot.RelicB);

        // Drop any slot lock left over from a previous member.
        selectedSlotScope = null;
        // The submenu is emptied so it shows no options from the previous member until a slot is
        // hovered or selected.
        submenuPanel?.Clear();

        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        if (nav != null)
        {
            // The fixed order is right hand, left hand, chest, relic A, relic B, with unassigned
            // displays filtered out. This is a deferred query, so each enumeration filters the
            // array again.
            IEnumerable<MonoBehaviour> hoverTargets = new MonoBehaviour[]
                {
                    rhandDisplay,
                    lhandDisplay,
                    chestDisplay,
                    relicADisplay,
                    relicBDisplay
                }
                .Where(mb => mb != null);

            nav.SetHoverTargets(hoverTargets);

            // The first assigned display, normally the right-hand slot, receives the initial
            // hover.
            MonoBehaviour firstTarget = hoverTargets.FirstOrDefault();
            if (firstTarget != null)
                nav.ForceHover(firstTarget);
        }
    }

    /// <summary>
    /// A missing display is logged and skipped. An empty id shows the slot as empty. An id that is
    /// not found, or is not equipment, logs a warning and also shows the slot with a null item.
    /// </summary>
    private void SetSlot(EquippedEquipmentEntry display, string itemId, EquipSlot slot)
    {
        if (display == null)
        {
            Debug.LogError($"[EquipmentPanel] Display not assigned for slot {slot}");
            return;
        }

        if (string.IsNullOrEmpty(itemId))
        {
            display.Initialize(slot, null);
            return;
        }

        var item = GameDatabase.Instance.Get(itemId) as EquipmentJson;
        if (item == null)
            Debug.LogWarning($"[EquipmentPanel] Could not find or cast item '{itemId}' for slot {slot}");

        display.Initialize(slot, item);
    }

    public void ShowModifiers(EquipmentJson item, bool fromSubmenu = false)
    {
        // While an item is locked, requests for any other item are ignored unless they come from
        // the submenu. A null item from outside the submenu is also ignored here, because it
        // differs from the lock.
        if (lockedItem != null && !fromSubmenu && item != lockedItem)
            return;

        var hasDescription = !string.IsNullOrWhiteSpace(item?.description);
        // An item with no description and all four lists null has nothing to show. If it is the
        // locked item, the text is blanked immediately; otherwise HideModifiers either re-shows
        // the locked item or clears the tooltip.
        if (item == null ||
            (!hasDescription &&
             item.statModifiers == null &&
             item.passives == null &&
             item.chanceOnHitActions == null &&
             item.actives == null))
        {
            if (item != null && item == lockedItem)
            {
                isOverrideActive = false;
                isOverrideFromSubmenu = false;
                tooltipTextDisplayer.DisplayTextImmediately("");
            }
            else
                HideModifiers();
            return;
        }

        isOverrideActive = true;
        isOverrideFromSubmenu = fromSubmenu;

        var sb = new System.Text.StringBuilder();

        // The description is left out when the helper reports that it repeats the granted lines.
        if (hasDescription && !ShopItemTooltipHelper.DescriptionRepeatsGrant(item))
            sb.AppendLine(item.description);

        // Combat power for weapons (base slot damage, no stat mods).
        if (item is WeaponJson wpn)
        {
            // For example, power 10 with variance 2 shows "8 to 12", and variance 0 shows "10". A
            // charge time of zero or less shows "Instant".
            int pLow  = wpn.weaponPower - wpn.weaponPowerVariance;
            int pHigh = wpn.weaponPower + wpn.weaponPowerVariance;
            string charge = wpn.chargeTime > 0f ? wpn.chargeTime.ToString() : "Instant";
            string powerText = pLow == pHigh ? $"{pLow}" : $"{pLow} to {pHigh}";
            sb.AppendLine($"Power: <color=#FFFF00>{powerText}</color>, Charge Time: <color=#FFFF00>{charge}</color>" + ShopItemTooltipHelper.NotchTail(wpn));
        }

        if (item.statModifiers != null)
        {
            foreach (var stat in item.statModifiers)
            {
                // Percent modifiers are stored as fractions, so 0.15 shows as green "+15%" and a
                // flat −3 shows as red "−3". Zero counts as positive and shows "+0". The sign is
                // written outside the color tag, and the magnitude comes from Mathf.Abs.
                float signed  = stat.type == "percent" ? stat.value * 100f : stat.value;
                string color  = signed >= 0f ? "#00FF00" : "#FF5555";
                string sign   = signed >= 0f ? "+" : "−";
                string suffix = stat.type == "percent" ? "%" : "";

                var derived   = GameDatabase.Instance.GetDerivedStat(stat.stat);
                var core      = GameDatabase.Instance.GetCoreStat(stat.stat);
                // The label prefers a derived stat's short name, then its display name, then the
                // core stat's names, and finally the raw stat id.
                var statLabel = derived?.shortName ?? derived?.displayName
                              ?? core?.shortName    ?? core?.displayName
                              ?? stat.stat;

                sb.AppendLine($"{sign}<color={color}>{Mathf.Abs(signed)}{suffix}</color> {statLabel}");
            }
        }

        if (item.passives != null)
        {
            foreach (var passiveId in item.passives)
            {
                var passiveHeader = GameDatabase.Instance.GetPassive(passiveId);
                // A passive that is not found uses its raw id as the name, and the description is
                // still requested with the null header.
                var passiveName = passiveHeader?.Json.displayName ?? passiveId;
                var passiveDesc = LuaJsonOverrides.GetDescription(
                    passiveHeader,
                    new PassiveLua(new PassiveInstance { passiveId = passiveId }));
                sb.AppendLine($"<color=#FFA500>Learns {passiveName}</color> - <color=#FFD484>{passiveDesc}</color>");
            }
        }

        if (item.chanceOnHitActions != null)
        {
            foreach (var actionId in item.chanceOnHitActions)
            {
                var actionHeader = GameDatabase.Instance.GetAction(actionId);
                // Action ids that are not found are skipped without any text.
                if (actionHeader != null)
                {
                    string actionDesc = actionHeader.Json.description;
                    sb.AppendLine($"<color=#66D9D1>Chance on Hit</color> - <color=#66D9D1>{actionDesc}</color>");
                }
            }
        }

        if (item.actives != null)
        {
            // The member selected in the field menu is used to build the active's description and
            // may be null. If no description is built, the action's JSON description is used
            // instead.
            PartyMember gear = FieldMenu.For(this)?.GetSelectedEntry()?.partyMember;
            foreach (var actionId in item.actives)
            {
                var actionHeader = GameDatabase.Instance.GetAction(actionId);
                if (actionHeader != null)
                {
                    string actionName = actionHeader.Json.displayName;
                    string actionDesc = ActionInstance.FromAbilityForDescription(actionHeader, gear)?.GetDescription()
                                        ?? actionHeader.Json.description;
                    var colorSettings = MasterSettings.Instance.colorSettings;
                    bool isSpell = actionHeader.Type == ActionType.Spell;
                    Color nameColor = isSpell ? colorSettings.spellTextColor : colorSettings.skillTextColor;
                    Color descColor = isSpell ? colorSettings.spellInfoTextColor : colorSettings.skillInfoTextColor;
                    string nameHex = ColorUtility.ToHtmlStringRGB(nameColor);
                    string descHex = ColorUtility.ToHtmlStringRGB(descColor);
                    sb.AppendLine($"<color=#{nameHex}>Learns {actionName}</color> - <color=#{descHex}>{actionDesc}</color>");
                }
            }
        }

        // Keyword boxes are set up once, on the first tooltip shown. The avoid callback is
        // evaluated later and returns the submenu panel only while it is showing.
        if (tooltipTextDisplayer.KeywordBoxes == null)
        {
            tooltipTextDisplayer.UseKeywordBoxes(0f,
                KeywordBoxStack.Side.Below,
                KeywordBoxStack.Side.Above,
                KeywordBoxStack.Side.Right);
            tooltipTextDisplayer.KeywordBoxes?.SetAvoid("equippable items",
                () => (submenuPanel != null && submenuPanel.IsShowing) ? submenuPanel.Panel : null);
        }

        // The locked item's text appears immediately; any other item goes through DisplayText.
        if (item == lockedItem)
        {
            tooltipTextDisplayer.DisplayTextImmediately(sb.ToString());
            return;
        }

        tooltipTextDisplayer.DisplayText(sb.ToString());
    }

    public EquipmentJson GetLockedItem() => lockedItem;

    /// <summary>
    /// The lock is set before ShowModifiers runs so that its first check passes and the locked text
    /// displays immediately. Passing null unlocks the tooltip and blanks it.
    /// </summary>
    public void LockModifiersTo(EquipmentJson equipment)
    {
        // Sets the lock target and shows it.
        lockedItem = equipment;
        isOverrideActive = false;
        isOverrideFromSubmenu = false;
        ShowModifiers(equipment);
    }

    /// <summary>
    /// Besides unlocking, this drops the slot selection and empties the submenu. SlideOut calls it.
    /// </summary>
    public void ClearLockedItem()
    {
        lockedItem = null;
        isOverrideActive = false;
        isOverrideFromSubmenu = false;
        selectedSlotScope = null;
        submenuPanel?.Clear();
        tooltipTextDisplayer.DisplayTextImmediately("");
    }

    public void HideModifiers()
    {
        isOverrideActive = false;
        isOverrideFromSubmenu = false;
        // Re-showing the locked item passes ShowModifiers' filter because the item equals the
        // lock.
        if (lockedItem != null)
            ShowModifiers(lockedItem);
        else
            tooltipTextDisplayer.DisplayText("");
    }
}
