/*
 * Turns party, item, sigil and status data into plain strings and Newtonsoft JObjects for the
 * agent. Two text helpers underlie the rest: Plain strips markup and N formats numbers. Item
 * lookups go through GameDatabase.Instance and come back null for an empty id or a missing
 * database, in which case the names fall back to the raw id. MemberLine and MemberSheet give text
 * views of a member. MemberJson builds on Build and adds live HP, MP and position. The stat lists
 * cover whatever the database holds and are empty when there is no database.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

/// <summary>
/// The game's things put into words and JSON for the agent: members, items, sigils, statuses
/// and numbers, in plain text without the UI's markup.
/// </summary>
public static class AgentDescribe
{
    /// <summary>
    /// Matches one tag with no angle bracket inside it, so "&lt;b&gt;Fire&lt;/b&gt;" becomes
    /// "Fire"; tags are removed without leaving a space, so "a&lt;br&gt;b" becomes "ab".
    /// </summary>
    private static readonly Regex Markup = new Regex("<[^<>]*>");
    /// <summary>
    /// Only spaces and tabs collapse; newlines survive, which ItemText relies on when it joins stat
    /// lines.
    /// </summary>
    private static readonly Regex Spaces = new Regex("[ \t]+");

    /// <summary>Text without rich-text tags, its runs of spaces collapsed. Null stays null.</summary>
    public static string Plain(string text)
    {
        if (text == null) return null;
        // Tags go first, so the spaces left around a removed tag collapse as well: "Deals <b> 5
        // </b> dmg" becomes "Deals 5 dmg".
        return Spaces.Replace(Markup.Replace(text, string.Empty), " ").Trim();
    }

    /// <summary>A number as the agent reads it: whole numbers bare, others to one decimal.</summary>
    public static string N(float value)
    {
        // Anything within 0.05 of a whole number prints as that integer: 2.96 gives "3". Otherwise
        // "0.#" rounds to one decimal: 2.5 gives "2.5" and 2.94 gives "2.9". The invariant culture
        // keeps the decimal point a dot.
        float rounded = (float)System.Math.Round(value);
        return System.Math.Abs(value - rounded) < 0.05f
            ? ((int)rounded).ToString(CultureInfo.InvariantCulture)
            : value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    private static ItemJson Item(string itemId)
        => string.IsNullOrEmpty(itemId) ? null : GameDatabase.Instance?.Get<ItemJson>(itemId);

    public static string ItemName(string itemId) => Item(itemId)?.displayName ?? itemId;

    /// <summary>The item's database: weapon, offhand, chest, relic, keyitem or consumable; null if unknown.</summary>
    public static string Kind(string itemId) => Item(itemId)?.scope;

    /// <summary>What the shop pays for one; null for an unknown item.</summary>
    public static JToken Price(string itemId)
    {
        ItemJson item = Item(itemId);
        // An unknown item still yields a token, an explicit JSON null, so the field is present
        // rather than missing.
        return item != null ? new JValue(item.sellPrice) : JValue.CreateNull();
    }

    /// <summary>Name, description and what the gear does, for the given wearer when there is one.</summary>
    public static string ItemText(string itemId, BaseMember member = null)
    {
        ItemJson item = Item(itemId);
        if (item == null) return itemId;
        var text = new StringBuilder(item.displayName);
        if (!string.IsNullOrWhiteSpace(item.description)) text.Append(": ").Append(Plain(item.description));
        // The stat text is built for the given wearer, who may be null; its newlines become "; "
        // inside the parentheses.
        string stats = Plain(ShopItemTooltipHelper.BuildStatText(item, member));
        if (!string.IsNullOrEmpty(stats)) text.Append(" (").Append(stats.Replace("\n", "; ")).Append(')');
        return text.ToString();
    }

    public static string JobName(PartyMember member) => member?.currentJob?.GetDisplayName() ?? "no job";

    public static string PassiveText(PassiveInstance passive)
    {
        PassiveHeader header = passive.GetHeader();
        // A passive with no header is named by its raw id.
        if (header == null) return passive.passiveId;
        string description = Plain(LuaJsonOverrides.GetDescription<PassiveJson>(header, new PassiveLua(passive)));
        return string.IsNullOrEmpty(description) ? header.Json.displayName : header.Json.displayName + ": " + description;
    }

    /// <summary>An ability as the member would cast it: name, cost and description.</summary>
    public static string AbilityText(ActionHeader header, PartyMember member)
    {
        // The cost shown is ModifiedCost, only when positive, followed by the cost type's name,
        // e.g. "Fire (12 MP): ...".
        ActionInstance action = ActionInstance.FromAbilityForDescription(header, member);
        if (action == null) return "an unknown ability";
        var text = new StringBuilder(action.GetDisplayName());
        float cost = action.ModifiedCost();
        if (cost > 0) text.Append(" (").Append(N(cost)).Append(' ').Append(action.CostType()).Append(')');
        string description = Plain(action.GetDescription());
        if (!string.IsNullOrEmpty(description)) text.Append(": ").Append(description);
        return text.ToString();
    }

    /// <summary>A status's name, with the turns it has left when it counts them.</summary>
    public static string StatusText(StatusInstance status)
    {
        string name = status.Header?.Json?.displayName ?? status.Key;
        // Statuses that count turns read like "Poison 3t"; one without a turn count shows its name
        // alone.
        return status.RemainingTurns.HasValue ? $"{name} {status.RemainingTurns.Value}t" : name;
    }

    /// <summary>One line per member: slot, name, job and levels, HP and MP, and what is pending.</summary>
    public static string MemberLine(PartyMember m, int index, bool bench)
    {
        var line = new StringBuilder();
        // The index is zero-based and printed one-based: index 0 gives "1. ". A member without a
        // job shows "no job JL0".
        line.Append(index + 1).Append(". ").Append(m.Name)
            .Append(" (").Append(JobName(m)).Append(" JL").Append(m.currentJob?.jobLevel ?? 0)
            .Append(", Lv").Append(m.Level).Append(')')
            .Append(" HP ").Append(N(m.CurrHP)).Append('/').Append(N(m.GetFinalStat("maxhp")))
            .Append(" MP ").Append(N(m.CurrMP)).Append('/').Append(N(m.GetFinalStat("maxmp")));
        if (!m.isAlive) line.Append(" - down");
        if (bench) line.Append(" [bench]");
        if (m.UnspentStatPoints > 0) line.Append(" +").Append(m.UnspentStatPoints).Append(" stat points");
        return line.ToString();
    }

    /// <summary>The whole character sheet: stats, gear, sigils and abilities, one topic a line.</summary>
    public static string MemberSheet(PartyMember m)
    {
        var sheet = new StringBuilder();
        // With no race, nothing is added, so the job follows " - " directly.
        string race = PartyRaces.Of(m)?.name;
        sheet.Append(m.Name).Append(" - ").Append(string.IsNullOrEmpty(race) ? "" : race + " ")
             .Append(JobName(m)).Append(" JL").Append(m.currentJob?.jobLevel ?? 0)
             .Append(", Lv").Append(m.Level).Append('\n');
        sheet.Append("HP ").Append(N(m.CurrHP)).Append('/').Append(N(m.GetFinalStat("maxhp")))
             .Append(", MP ").Append(N(m.CurrMP)).Append('/').Append(N(m.GetFinalStat("maxmp"))).Append('\n');
        // Stats shows base values, while HP, MP and Derived show final ones.
        sheet.Append("Stats: ").Append(string.Join(", ", CoreStats().Select(s => s.displayName + " " + N(m.GetBaseStat(s.id)))));
        if (m.UnspentStatPoints > 0) sheet.Append(" (").Append(m.UnspentStatPoints).Append(" points to spend)");
        sheet.Append('\n');
        // The sheet keeps only derived stats flagged for the status screen, whereas MemberJson
        // with full lists every derived stat.
        List<DerivedStatJson> derived = DerivedStats().Where(s => s.showOnStatusScreen).ToList();
        if (derived.Count > 0)
            sheet.Append("Derived: ").Append(string.Join(", ", derived.Select(s => s.displayName + " " + N(m.GetFinalStat(s.id))))).Append('\n');
        sheet.Append("Gear: ").Append(string.Join(", ", AgentParty.Slots.Select(slot =>
            slot + " " + (string.IsNullOrEmpty(AgentParty.GetSlot(m, slot)) ? "-" : ItemName(AgentParty.GetSlot(m, slot)))))).Append('\n');
        if (m.Personality != null) sheet.Append("Personality: ").Append(PassiveText(m.Personality)).Append('\n');
        // The personality is left out here because it has its own line above.
        List<PassiveInstance> passives = m.GetAllLearnedPassives().Where(p => p != m.Personality).ToList();
        if (passives.Count > 0)
            sheet.Append("Sigils: ").Append(string.Join("; ", passives.Select(p => PassiveText(p) + (p.isActive ? "" : " (off)")))).Append('\n');
        List<ActionMember> actions = m.GetAllActiveActions().ToList();
        if (actions.Count > 0)
            sheet.Append("Abilities: ").Append(string.Join("; ", actions.Select(a => AbilityText(a.Source as ActionHeader, m)))).Append('\n');
        // Each section ends in a newline; only the last one is trimmed.
        return sheet.ToString().TrimEnd('\n');
    }

    /// <summary>A member as JSON: who, where, how hurt, gear and sigils; with full, the stats too.</summary>
    public static JObject MemberJson(PartyMember m, int index, bool bench, bool full)
    {
        // Build supplies the identity, stats, gear and sigils; the live values are laid over it.
        JObject j = Build(m);
        j["slot"] = index + 1;
        j["jobName"] = JobName(m);
        j["hp"] = m.CurrHP;
        j["maxHp"] = m.GetFinalStat("maxhp");
        j["mp"] = m.CurrMP;
        j["maxMp"] = m.GetFinalStat("maxmp");
        j["bench"] = bench;
        // Null when the member has no Position.
        j["row"] = m.Position?.Row;
        j["unspentStatPoints"] = m.UnspentStatPoints;
        // Without full, the derived stats are left out entirely.
        if (!full) return j;
        var derived = new JObject();
        foreach (DerivedStatJson stat in DerivedStats()) derived[stat.id] = m.GetFinalStat(stat.id);
        j["derived"] = derived;
        return j;
    }

    /// <summary>A member's build: job, levels, base stats, gear, sigils and abilities.</summary>
    public static JObject Build(PartyMember m)
    {
        var stats = new JObject();
        foreach (CoreStatJson stat in CoreStats()) stats[stat.id] = m.GetBaseStat(stat.id);
        var gear = new JObject();
        foreach (string slot in AgentParty.Slots)
        {
            string item = AgentParty.GetSlot(m, slot);
            // An empty slot is written as an explicit null, so every slot name is always a key.
            gear[slot] = string.IsNullOrEmpty(item) ? JValue.CreateNull() : new JValue(item);
        }
        var sigils = new JArray();
        // The sigils array holds every learned passive except the personality, then every learned
        // action, each with its own on flag.
        foreach (PassiveInstance p in m.GetAllLearnedPassives().Where(p => p != m.Personality))
            sigils.Add(new JObject { ["id"] = p.passiveId, ["name"] = p.GetHeader()?.Json.displayName, ["type"] = "passive", ["on"] = p.isActive });
        foreach (ActionMember a in m.GetAllLearnedActions())
            sigils.Add(new JObject { ["id"] = a.actionId, ["name"] = (a.Source as ActionHeader)?.Json.displayName, ["type"] = "ability", ["on"] = a.isActive });
        return new JObject
        {
            ["name"] = m.Name,
            ["job"] = m.currentJob?.jobId,
            ["jobLevel"] = m.currentJob?.jobLevel ?? 0,
            ["level"] = m.Level,
            ["race"] = PartyRaces.Of(m)?.name,
            ["personality"] = m.Personality?.passiveId,
            ["stats"] = stats,
            ["gear"] = gear,
            ["sigils"] = sigils,
        };
    }

    private static IEnumerable<CoreStatJson> CoreStats()
        => GameDatabase.Instance?.GetAll<CoreStatJson>() ?? Enumerable.Empty<CoreStatJson>();

    private static IEnumerable<DerivedStatJson> DerivedStats()
        => GameDatabase.Instance?.GetAll<DerivedStatJson>() ?? Enumerable.Empty<DerivedStatJson>();
}
