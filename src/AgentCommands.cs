/*
 * Builds the run summary for a decision and attaches the commands that spend no turn.
 * AddInfoCommands or AddPartyCommands sets the decision's command list and a RunCommand delegate
 * that routes every name through Run. Run answers the three reading commands itself and passes any
 * other name to RunEdit only when edits were allowed. Every outcome comes back through the
 * AgentApplyResult that was passed in: Note adds text and Fail sets the error. AppendRun writes to
 * the decision's Body and puts a "run" key into its State.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Commands that do not spend a turn: reading ones on every screen, and party
/// edits (equipping, using items, spending stat points) between map nodes.
/// </summary>
public static class AgentCommands
{
    /// <summary>Everything that stays true between fights: where the run is,
    /// who's standing in it and what the bag holds. Also what the "party"
    /// command prints.</summary>
    /// <remarks>
    /// Default keeps the text to the run line and the party; full adds the bag
    /// and relics. The JSON always carries all of it.
    /// </remarks>
    public static void AppendRun(AgentDecision d, bool full = false, bool derived = false)
    {
        // With no expedition state, neither the body nor the state is touched.
        var state = ExpeditionState.Instance;
        if (state == null) return;

        var members = AgentParty.Members;
        // A member at index fielded or beyond is marked as not fighting, in both the text and the
        // JSON; with fielded 3 and five members, indices 3 and 4 are marked.
        var fielded = state.FieldedPartySize;

        d.Body.Append("Act ").Append(state.CurrentAct)
          .Append(", floor ").Append(state.currentFloorNumber)
          .Append(" | Gold ").Append(state.Gold)
          .Append(" | Ascension ").Append(state.AscensionLevel)
          .Append(" | Seed ").Append(state.seed).Append('\n');
        d.Body.Append("Party (first ").Append(fielded).Append(" fight):\n");
        for (int i = 0; i < members.Count; i++)
            d.Body.Append("  ").Append(AgentDescribe.MemberLine(members[i], i, i >= fielded)).Append('\n');

        if (full)
        {
            // The text bag leaves out key items, because they are listed as relics below; the JSON
            // inventory keeps them.
            var bag = state.Inventory.GetAll().Where(s => s.count > 0 && AgentDescribe.Kind(s.itemId) != "keyitem").ToList();
            d.Body.Append("Bag: ").Append(bag.Count == 0 ? "empty"
                : string.Join(", ", bag.Select(s => AgentDescribe.ItemName(s.itemId)
                    + (s.count > 1 ? " x" + s.count : "") + " [" + s.itemId + "]"))).Append('\n');

            var relics = state.GetOwnedKeyItems().ToList();
            if (relics.Count > 0)
                d.Body.Append("Relics: ").Append(string.Join(", ",
                    relics.Select(k => k.chargeCounter != null
                        ? string.Format("{0} ({1} charges)", k.displayName, state.GetCounter(k.chargeCounter))
                        : k.displayName))).Append('\n');
        }

        // The JSON carries every field whatever full is; only the text is shortened. State is
        // created when missing, and only its "run" key is replaced.
        var run = new JObject
        {
            ["act"] = state.CurrentAct, ["floor"] = state.currentFloorNumber, ["gold"] = state.Gold,
            ["ascension"] = state.AscensionLevel, ["seed"] = state.seed, ["fieldedSize"] = fielded,
            // derived widens each member with the live numbers even when the
            // text stays short.
            ["party"] = new JArray(members.Select((m, i) => AgentDescribe.MemberJson(m, i, i >= fielded, full || derived))),
            ["inventory"] = new JArray(state.Inventory.GetAll().Where(s => s.count > 0).ToList()
                .Select(s => InventoryJson(s, members))),
            ["relics"] = new JArray(state.GetOwnedKeyItems().Select(k => k.GetScopedId())),
            ["rift"] = state.RiftStage,
            ["shards"] = Rift.ShardCount(state)
        };
        (d.State ?? (d.State = new JObject()))["run"] = run;
    }

    /// <summary>Static facts about a bag slot, plus who could use it right now and
    /// which of their slots.</summary>
    private static JObject InventoryJson(InventorySlot s, List<PartyMember> members)
    {
        var kind = AgentDescribe.Kind(s.itemId);
        var j = new JObject { ["id"] = s.itemId, ["name"] = AgentDescribe.ItemName(s.itemId),
            ["count"] = s.count, ["kind"] = kind, ["price"] = AgentDescribe.Price(s.itemId) };
        // Consumables report only whether they have a field effect; a missing header counts as
        // false.
        if (kind == "consumable")
        {
            var header = GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(s.itemId);
            j["field"] = header != null && header.HasFieldEffect;
            return j;
        }
        // Items of any other kind are returned without fit data.
        if (kind != "weapon" && kind != "offhand" && kind != "chest" && kind != "relic") return j;
        // The natural slot is listed first: a weapon tries mainhand then offhand, and an offhand
        // item tries the reverse.
        var slots = kind == "weapon" ? new[] { "mainhand", "offhand" }
            : kind == "offhand" ? new[] { "offhand", "mainhand" }
            : kind == "chest"    ? new[] { "chest" }
                                 : new[] { "relicA", "relicB" };
        // fits checks one slot per kind: mainhand for weapons, relicA for relics, and the kind's
        // own name otherwise. So a weapon that only fits a member's offhand appears under
        // fitsSlots but not under fits.
        j["fits"] = new JArray(members.Where(m =>
            AgentParty.EquipRefusal(m, s.itemId, kind == "weapon" ? "mainhand" : kind == "relic" ? "relicA" : kind) == null)
            .Select(m => m.Name));
        var bySlot = new JObject();
        foreach (var m in members)
        {
            var fits = slots.Where(slot => AgentParty.EquipRefusal(m, s.itemId, slot) == null).ToList();
            // Members with no fitting slot are left out of fitsSlots rather than given an empty
            // list.
            if (fits.Count > 0) bySlot[m.Name] = new JArray(fits);
        }
        j["fitsSlots"] = bySlot;
        return j;
    }

    /// <summary>Reading commands, for any screen.</summary>
    public static void AddInfoCommands(AgentDecision d) => Attach(d, InfoCommands, false);

    /// <summary>Reading commands plus the party edits.</summary>
    public static void AddPartyCommands(AgentDecision d)
        => Attach(d, InfoCommands.Concat(PartyCommands), true);

    private static void Attach(AgentDecision d, IEnumerable<AgentCommandInfo> commands, bool allowEdits)
    {
        // Replaces any command list the decision already had.
        d.Commands = commands.ToList();
        // The lambda captures allowEdits, so the same command name is refused on one screen and
        // run on another.
        d.RunCommand = (name, r) => Run(name, r, allowEdits);
    }

    private static System.Collections.IEnumerator Run(string name, AgentApplyResult r, bool allowEdits)
    {
        string err = null;
        // Set before the switch and true only for the three reading names, whether or not the
        // command then succeeds.
        r.ChangedNothing = InfoCommands.Any(c => c.Name == name);
        switch (name)
        {
            case "inspect":
            {
                // Accepts member= or name=. FindMember reports a failed lookup through err, which
                // is failed at the end of Run.
                var member = AgentParty.FindMember(r.Arg("member") ?? r.Arg("name"), out err);
                if (member != null) r.Note(AgentDescribe.MemberSheet(member));
                break;
            }
            case "item":
            {
                var wanted = r.Arg("id") ?? r.Arg("item") ?? r.Arg("name");
                var id = AgentParty.FindInventoryItem(wanted, out err);
                // When the bag lookup fails but the database knows the raw id, the item is still
                // described and the lookup error is cleared.
                if (id == null && wanted != null && GameDatabase.Instance.Get(wanted) != null)
                { id = wanted; err = null; }   // works without a copy in the bag
                if (id != null) r.Note(AgentDescribe.ItemText(id, null));
                break;
            }
            case "party":
            {
                // A throwaway decision holds the full listing, so this decision's own body and
                // state stay as they were.
                var full = new AgentDecision();
                AppendRun(full, true);
                r.Note(full.Body.ToString());
                break;
            }
            default:
                // RunEdit sets its own failure on r, so Run stops here and skips the err check
                // below.
                if (allowEdits) { yield return RunEdit(name, r); yield break; }
                // A known party command gets a message saying where it works; any other name gets
                // an unknown-command error.
                err = PartyCommands.Any(c => c.Name == name)
                    ? "'" + name + "' only works on the map, between nodes"
                    : "unknown command '" + name + "'";
                break;
        }
        if (err != null) r.Fail(err);
    }

    /// <summary>Gear, consumables, sigil switches, stat points and party order.</summary>
    private static System.Collections.IEnumerator RunEdit(string name, AgentApplyResult r)
    {
        string err = null;
        PartyMember member = null;
        // swap names its two members through a and b, so it skips the member lookup that every
        // other edit needs.
        if (name != "swap")
        {
            member = AgentParty.FindMember(r.Arg("member"), out err);
            // The member lookup comes before the switch, so an unknown command name with no valid
            // member= reports the member error rather than the unknown-command one.
            if (member == null) { r.Fail(err); yield break; }
        }
        switch (name)
        {
            case "equip":
            {
                var item = AgentParty.FindInventoryItem(r.Arg("item"), out err);
                if (item != null) err = AgentParty.Equip(member, item, r.Arg("slot"));
                break;
            }
            case "unequip":
                err = AgentParty.Unequip(member, r.Arg("slot"));
                break;
            case "use":
            {
                var item = AgentParty.FindInventoryItem(r.Arg("item"), out err);
                // UseItem runs as a nested coroutine and receives r, so it can report through it;
                // err keeps whatever FindInventoryItem set.
                if (item != null) yield return AgentParty.UseItem(member, item, r);
                break;
            }
            case "sigil":
            {
                var onArg = r.Arg("on");
                // on stays null when omitted. "true", "1" and "on" mean true, with the words
                // matched case-insensitively; any other value means false.
                var on = onArg == null ? (bool?)null : onArg.Equals("true", System.StringComparison.OrdinalIgnoreCase)
                    || onArg == "1" || onArg.Equals("on", System.StringComparison.OrdinalIgnoreCase);
                err = AgentParty.TogglePassive(member, r.Arg("name") ?? r.Arg("sigil"), on);
                break;
            }
            case "spend":
            {
                // A missing, unparsable or below-one count becomes 1. For example, count=0 spends
                // one point, and count=3 makes up to three attempts, stopping at the first error
                // while keeping the points already spent.
                var count = int.TryParse(r.Arg("count"), out var n) ? Mathf.Max(1, n) : 1;
                for (int i = 0; i < count; i++) { err = AgentParty.SpendStatPoint(member, r.Arg("stat")); if (err != null) break; }
                break;
            }
            case "swap":
            {
                var a = AgentParty.FindMember(r.Arg("a"), out err);
                // b is looked up only when a was found, so err holds the first lookup failure.
                var b = a != null ? AgentParty.FindMember(r.Arg("b"), out err) : null;
                if (a != null && b != null) err = AgentParty.Swap(a, b);
                break;
            }
            case "row":
                err = AgentParty.ToggleRow(member);
                break;
            // Reached for any name that Run passed along without recognising it, once a member was
            // found.
            default: err = "unknown command '" + name + "'"; break;
        }
        if (err != null) r.Fail(err);
    }

    /// <summary>
    /// These names also set ChangedNothing in Run, and Run's switch has a case for each of them.
    /// </summary>
    private static readonly AgentCommandInfo[] InfoCommands = new[]
    {
        new AgentCommandInfo { Name = "inspect", Usage = "inspect member=<n|name>",
            Help = "full sheet: stats, gear, abilities, sigils" },
        new AgentCommandInfo { Name = "item", Usage = "item id=<id|name>",
            Help = "what an item, relic or piece of gear does" },
        new AgentCommandInfo { Name = "party",   Usage = "party",
            Help = "the whole party, bag and relics" },
    };

    /// <summary>
    /// On edit screens these follow the reading commands. Off the map, Run uses these names to tell
    /// an edit asked for too early from an unknown command.
    /// </summary>
    private static readonly AgentCommandInfo[] PartyCommands = new[]
    {
        new AgentCommandInfo { Name = "equip", Usage = "equip member=<n|name> item=<id|name> [slot=mainhand|offhand|chest|relicA|relicB]",
            Help = "wear gear from the bag" },
        new AgentCommandInfo { Name = "unequip", Usage = "unequip member=<n|name> slot=<slot>",
            Help = "put gear back in the bag" },
        new AgentCommandInfo { Name = "use", Usage = "use item=<id|name> member=<n|name>",
            Help = "use a field item (potion...) on a fighter" },
        new AgentCommandInfo { Name = "sigil",   Usage = "sigil member=<n|name> name=<sigil> [on=true|false]",
            Help = "switch a learned passive sigil on or off" },
        new AgentCommandInfo { Name = "spend",   Usage = "spend member=<n|name> stat=<stat> [count=1]",
            Help = "spend unspent stat points" },
        new AgentCommandInfo { Name = "swap", Usage = "swap a=<n|name> b=<n|name>",
            Help = "trade party slots (the first ones fight)" },
        new AgentCommandInfo { Name = "row",  Usage = "row member=<n|name>",
            Help = "move between the front and back row" },
    };
}
