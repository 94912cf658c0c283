/*
 * Builds a scrollable list of the equipment in the expedition inventory and registers it with the
 * field cursor navigator, placing header targets first and list entries after them. Configure must
 * supply the scene references first. Each refresh destroys the old entries, rebuilds them from the
 * inventory, attaches scroll snapping and resets the hover targets. It also renders an item's
 * modifier tooltip into its own displayer, in the same format as the equipment panel but with no
 * lock.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class EquipmentPanelManager : MonoBehaviour
{
    /// <summary>
    /// Only entries created by this manager are tracked here, and every refresh destroys and
    /// replaces them.
    /// </summary>
    private readonly List<EquipmentListEntry> equipmentEntries = new();

    // Slot header targets, placed ahead of the list entries in the navigation targets.
    private List<MonoBehaviour> headerTargets = new List<MonoBehaviour>();

    private ScrollRect equipmentScrollRect;
    private Transform equipmentListRoot;
    private GameObject equipmentListEntryPrefab;
    private GameObject modifierTooltipPanel;
    private AdvancedTextDisplayer modifierTooltipDisplayer;
    /// <summary>
    /// Until Configure is called, every reference is null. Population then returns early, and the
    /// tooltip steps skip their null targets.
    /// </summary>
    public void Configure(ScrollRect equipmentScrollRect, Transform equipmentListRoot, GameObject equipmentListEntryPrefab, GameObject modifierTooltipPanel, AdvancedTextDisplayer modifierTooltipDisplayer)
    {
        this.equipmentScrollRect = equipmentScrollRect;
        this.equipmentListRoot = equipmentListRoot;
        this.equipmentListEntryPrefab = equipmentListEntryPrefab;
        this.modifierTooltipPanel = modifierTooltipPanel;
        this.modifierTooltipDisplayer = modifierTooltipDisplayer;
    }

    public void SetHeaderTargets(IEnumerable<MonoBehaviour> targets)
    {
        // A null sequence becomes an empty list, and null elements are dropped. The navigation is
        // rebuilt immediately using the current entries.
        headerTargets = targets?.Where(target => target != null).ToList() ?? new List<MonoBehaviour>();
        UpdateListNavigationTargets();
    }

    /// <summary>
    /// ShowItems and Enable both trigger a full rebuild; only ShowItems can request a preferred
    /// hover target.
    /// </summary>
    public void ShowItems(MonoBehaviour preferredHoverTarget = null)
    {
        Refresh(preferredHoverTarget);
    }

    public void Enable()
    {
        Refresh();
    }

    public void Disable()
    {
        // Disabling clears the pointer and the tooltip text and shows the member metadata, but it
        // does not destroy the list entries.
        FieldMenuPointerManager.Instance?.ClearPointer();
        HideModifiers();
        FieldMenu.For(this)?.ShowMetaData();
    }

    private void Refresh(MonoBehaviour preferredHoverTarget = null)
    {
        // Clearing comes before populating so that no old entries stay tracked. The navigation
        // update runs last so its targets point at the new entries; the old objects, whose Destroy
        // is deferred, are already out of the list.
        ClearEntries();
        PopulateEquipment();
        AttachSnapper();
        UpdateListNavigationTargets(preferredHoverTarget);
    }

    private void ClearEntries()
    {
        foreach (var entry in equipmentEntries)
        {
            if (entry != null)
                Destroy(entry.gameObject);
        }
        equipmentEntries.Clear();
    }

    private void PopulateEquipment()
    {
        if (equipmentListRoot == null || equipmentListEntryPrefab == null)
            return;

        // A vertical normalized position of 1 scrolls the list back to the top.
        if (equipmentScrollRect != null)
            equipmentScrollRect.verticalNormalizedPosition = 1f;

        var inventory = ExpeditionState.Instance?.Inventory;
        if (inventory == null)
            return;

        // Iterate all items in inventory
        foreach (var slot in inventory.GetAll())
        {
            // Empty slots and slots with a zero or negative count get no entry.
            if (slot == null || slot.count <= 0)
                continue;

            // Check if item is equipment
            var equipment = GameDatabase.Instance.Get<EquipmentJson>(slot.itemId);
            if (equipment != null)
            {
                // Instantiate list item
                var entryGo = Instantiate(equipmentListEntryPrefab, equipmentListRoot);
                // The component is added when the prefab lacks it, so every tracked entry has one.
                var entry = entryGo.GetComponent<EquipmentListEntry>();
                if (entry == null)
                    entry = entryGo.AddComponent<EquipmentListEntry>();

                // Initialize with item and count
                entry.Initialize(equipment, slot.count, this);
                equipmentEntries.Add(entry);
            }
        }
    }

    public void ShowModifiers(EquipmentJson item)
    {
        // An item with no description and all four lists null clears the tooltip instead of
        // showing an empty box.
        var hasDescription = !string.IsNullOrWhiteSpace(item?.description);
        if (item == null ||
            (!hasDescription &&
             item.statModifiers == null &&
             item.passives == null &&
             item.chanceOnHitActions == null &&
             item.actives == null))
        {
            HideModifiers();
            return;
        }

        var sb = new System.Text.StringBuilder();

        if (hasDescription && !ShopItemTooltipHelper.DescriptionRepeatsGrant(item))
            sb.AppendLine(item.description);

        if (item is WeaponJson wpn)
        {
            // The range is power minus and plus variance, so 10 with variance 2 shows "8 to 12". A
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
                // Percent values are fractions scaled by 100, so 0.15 shows as "+15%". The sign
                // sits outside the color tag, and Mathf.Abs gives the magnitude.
                float signed  = stat.type == "percent" ? stat.value * 100f : stat.value;
                string color  = signed >= 0f ? "#00FF00" : "#FF5555";
                string sign   = signed >= 0f ? "+" : "−";
                string suffix = stat.type == "percent" ? "%" : "";

                var derived   = GameDatabase.Instance.GetDerivedStat(stat.stat);
                var core      = GameDatabase.Instance.GetCoreStat(stat.stat);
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
                // An unknown passive falls back to its raw id as the name, and its description is
                // still requested.
                var passiveHeader = GameDatabase.Instance.GetPassive(passiveId);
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
                // Unknown action ids add no line.
                var actionHeader = GameDatabase.Instance.GetAction(actionId);
                if (actionHeader != null)
                {
                    string actionDesc = actionHeader.Json.description;
                    sb.AppendLine($"<color=#66D9D1>Chance on Hit</color> - <color=#66D9D1>{actionDesc}</color>");
                }
            }
        }

        if (item.actives != null)
        {
            // The selected party member, which may be null, shapes the active's description. If no
            // description is built, the JSON description is used.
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

        // Ensure the box is enabled
        if (modifierTooltipPanel != null && !modifierTooltipPanel.activeSelf)
            modifierTooltipPanel.SetActive(true);

        if (modifierTooltipDisplayer != null)
        {
            modifierTooltipDisplayer.DisplayText(sb.ToString());
        }
    }

    public void HideModifiers()
    {

        // Clear text
        if (modifierTooltipDisplayer != null)
        {
            // Only the text is blanked; the tooltip panel stays active.
            modifierTooltipDisplayer.DisplayText("");
        }
    }

    private void AttachSnapper()
    {
        // This runs on every refresh, after the new entries exist.
        if (equipmentScrollRect != null)
            ScrollRectSnapToSelection.GetOrAdd(equipmentScrollRect);
    }

    private void UpdateListNavigationTargets(MonoBehaviour preferredHoverTarget = null)
    {
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        if (nav == null)
            return;

        // Each entry contributes the hover target found on its GameObject, and entries without one
        // are left out of navigation.
        List<MonoBehaviour> listTargets = equipmentEntries
            .Select(entry => HoverTargetUtils.GetHoverTarget(entry.gameObject))
            .Where(mb => mb != null)
            .ToList();

        // Headers come first, so the default hover lands on the first header whenever one exists.
        // Nulls are filtered again because Unity objects destroyed after SetHeaderTargets compare
        // equal to null.
        List<MonoBehaviour> targets = headerTargets
            .Concat(listTargets)
            .Where(mb => mb != null)
            .ToList();

        nav.SetHoverTargets(targets);

        // The preferred target is used only if it is in the new target list; otherwise the first
        // target is hovered, or nothing when the list is empty.
        MonoBehaviour firstTarget = preferredHoverTarget != null && targets.Contains(preferredHoverTarget)
            ? preferredHoverTarget
            : targets.FirstOrDefault();
        if (firstTarget != null)
            nav.ForceHover(firstTarget);
    }
}
