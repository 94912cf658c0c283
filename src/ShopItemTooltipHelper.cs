/*
 * Builds the rich-text strings for shop item tooltips, using TextMeshPro color tags.
 * BuildModifierText joins an item's trimmed description with the equipment block from
 * BuildEquipmentModifierText, dropping the description when DescriptionRepeatsGrant finds a
 * granted passive or action named in it. BuildStatText exposes that block directly. The block
 * reads names and descriptions from GameDatabase.Instance, a weapon's notch count from
 * ExpeditionState through NotchTail, and action colors from MasterSettings.
 */
using System.Linq;
using System.Text;
using TMPro;

using MoonSharp.Interpreter;
using UnityEngine;

public static class ShopItemTooltipHelper
{
    public static string NotchTail(WeaponJson weapon)
    {
        ExpeditionState state = ExpeditionState.Instance;
        if (weapon == null || state == null)
        {
            return string.Empty;
        }
        // The count is an expedition variable keyed by the weapon's scoped id. A missing or
        // non-number value counts as zero, and a fraction is truncated, so 2.7 shows as +2.
        DynValue notchValue = state.GetExpeditionVars($"notches_{weapon.GetScopedId()}");
        int notches = notchValue != null && notchValue.Type == DataType.Number ? (int)notchValue.Number : 0;
        if (notches <= 0)
        {
            return string.Empty;
        }
        // The string starts with a comma so it can be appended straight onto the Power line.
        return $", Notches: <color=#FFFF00>+{notches}</color>";
    }

    // A description that already names the passive or action the equipment
    // grants reads as the grant rather than flavor, so the expanded tooltip
    // skips the flavor line and leaves the grant to the modifier block.
    public static bool DescriptionRepeatsGrant(ItemJson item)
    {
        EquipmentJson equipment = item as EquipmentJson;
        if (equipment == null || string.IsNullOrWhiteSpace(equipment.description))
        {
            return false;
        }
        // Both lists may be null. Each id is looked up as a passive first, and as an action only
        // when the passive lookup yields no name.
        var grantIds = (equipment.actives ?? System.Linq.Enumerable.Empty<string>())
            .Concat(equipment.passives ?? System.Linq.Enumerable.Empty<string>());
        foreach (string granted in grantIds)
        {
            string name = GameDatabase.Instance.GetPassive(granted)?.Json.displayName
                ?? GameDatabase.Instance.GetAction(granted)?.Json.displayName;
            // The match is a substring test that ignores case, so one granted name anywhere in the
            // description is enough. Ids with no name are skipped.
            if (!string.IsNullOrEmpty(name)
                && equipment.description.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    // Expanded tooltip copy: the authored description (unless it restates a
    // grant) followed by the shared color-coded equipment block.
    public static string BuildModifierText(ItemJson item)
    {
        StringBuilder builder = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(item?.description) && !DescriptionRepeatsGrant(item))
        {
            builder.AppendLine(item.description.Trim());
        }

        string statText = BuildEquipmentModifierText(
            item as EquipmentJson,
            FieldMenu.Instance?.GetSelectedEntry()?.partyMember);
        if (!string.IsNullOrWhiteSpace(statText))
        {
            if (builder.Length > 0)
            {
                // A blank line separates the description from the block.
                builder.AppendLine();
            }
            builder.AppendLine(statText);
        }

        // Trim drops the trailing newline that AppendLine leaves.
        return builder.ToString().Trim();
    }

    // Shell modifier block: one color-coded "+N Stat" line per stat modifier,
    // one color-coded "Learns <Name> - <description>" line per learned
    // passive or action, and one color-coded "Chance on Hit - <action
    // description>" line per on-hit proc.
    // Colors: green #00FF00 for stat gains, red #FF5555 for stat losses;
    // learned passives amber #FFA500 with a pale #FFD484 description;
    // learned actions with the menus' spell/skill colors; chance on hit
    // seafoam #66D9D1.
    public static string BuildStatText(ItemJson item, BaseMember member = null)
    {
        // Any item that is not equipment gives an empty string.
        return BuildEquipmentModifierText(item as EquipmentJson, member);
    }

    private static string BuildEquipmentModifierText(EquipmentJson item, BaseMember member)
    {
        // The result is empty when the item is not equipment or when all four lists are null.
        if (item == null
            || (item.statModifiers == null
                && item.passives == null
                && item.chanceOnHitActions == null
                && item.actives == null))
        {
            return string.Empty;
        }

        StringBuilder builder = new StringBuilder();

        // Weapons lead with their attack profile: the "Power" / "Charge Time"
        // row.
        if (item is WeaponJson weapon)
        {
            // Variance widens power both ways: power 10 with variance 2 reads "8 to 12", and
            // variance 0 reads "10". A charge time of zero or less reads Instant.
            int lowPower = weapon.weaponPower - weapon.weaponPowerVariance;
            int highPower = weapon.weaponPower + weapon.weaponPowerVariance;
            string chargeText = weapon.chargeTime > 0f ? weapon.chargeTime.ToString() : "Instant";
            string powerText = lowPower == highPower
                ? $"{lowPower}"
                : $"{lowPower} to {highPower}";
            builder.AppendLine("Power: <color=#FFFF00>" + powerText
                + "</color>, Charge Time: <color=#FFFF00>" + chargeText + "</color>"
                + NotchTail(weapon));
        }

        if (item.statModifiers != null)
        {
            foreach (StatModifierJson modifier in item.statModifiers)
            {
                // Percent modifiers are stored as fractions, so 0.15 shows as +15% and −0.05 as
                // −5% in red. The sign sits outside the color tag and the magnitude inside.
                float displayValue = modifier.type == "percent" ? modifier.value * 100f : modifier.value;
                string color = displayValue >= 0f ? "#00FF00" : "#FF5555";
                string sign = displayValue >= 0f ? "+" : "−";
                string suffix = modifier.type == "percent" ? "%" : "";
                DerivedStatJson derived = GameDatabase.Instance.GetDerivedStat(modifier.stat);
                CoreStatJson core = GameDatabase.Instance.GetCoreStat(modifier.stat);
                // The label prefers short names over display names and derived stats over core
                // stats, and falls back to the raw stat id.
                string statName = derived?.shortName
                    ?? derived?.displayName
                    ?? core?.shortName
                    ?? core?.displayName
                    ?? modifier.stat;

                builder.AppendLine($"{sign}<color={color}>{Mathf.Abs(displayValue)}{suffix}</color> {statName}");
            }
        }

        if (item.passives != null)
        {
            foreach (string passiveId in item.passives)
            {
                PassiveHeader header = GameDatabase.Instance.GetPassive(passiveId);
                string name = header?.Json.displayName ?? passiveId;
                PassiveInstance instance = new PassiveInstance();
                instance.passiveId = passiveId;
                // The description comes from LuaJsonOverrides, given a new PassiveInstance that
                // has only its passive id set. An unknown passive still gets a line under its raw
                // id.
                string description = LuaJsonOverrides.GetDescription<PassiveJson>(header, new PassiveLua(instance));
                builder.AppendLine("<color=#FFA500>Learns " + name + "</color> - <color=#FFD484>" + description + "</color>");
            }
        }

        if (item.chanceOnHitActions != null)
        {
            foreach (string actionId in item.chanceOnHitActions)
            {
                ActionHeader header = GameDatabase.Instance.GetAction(actionId);
                // Unknown action ids get no line, here or in the actives loop below.
                if (header != null)
                {
                    string description = header.Json.description;
                    builder.AppendLine("<color=#66D9D1>Chance on Hit</color> - <color=#66D9D1>" + description + "</color>");
                }
            }
        }

        if (item.actives != null)
        {
            foreach (string actionId in item.actives)
            {
                ActionHeader header = GameDatabase.Instance.GetAction(actionId);
                if (header != null)
                {
                    string name = header.Json.displayName;
                    // The description is built for the given member when an instance results, and
                    // otherwise falls back to the action's authored description.
                    string description = ActionInstance.FromAbilityForDescription(header, member)
                        ?.GetDescription(null) ?? header.Json.description;
                    // The in-battle menus' colors for spells and skills.
                    ColorSettings colors = MasterSettings.Instance.colorSettings;
                    bool isSpell = header.Type == ActionType.Spell;
                    Color nameColor = isSpell ? colors.spellTextColor : colors.skillTextColor;
                    Color descriptionColor = isSpell ? colors.spellInfoTextColor : colors.skillInfoTextColor;
                    // Only RGB goes into the tag, so the alpha of the settings colors is dropped.
                    string nameHtml = ColorUtility.ToHtmlStringRGB(nameColor);
                    string descriptionHtml = ColorUtility.ToHtmlStringRGB(descriptionColor);
                    builder.AppendLine($"<color=#{nameHtml}>Learns {name}</color> - <color=#{descriptionHtml}>{description}</color>");
                }
            }
        }

        return builder.ToString().Trim();
    }
}
