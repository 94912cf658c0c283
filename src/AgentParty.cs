/*
 * Resolves members and inventory items from loose text keys, then changes equipment, uses
 * consumables outside battle through their Lua scripts, switches passives on or off, spends stat
 * points and reorders the lineup. All state lives on ExpeditionState.Instance: its party list and
 * its inventory. Gear, passive and stat changes end with RecalculateDerivedStats, so derived
 * values match the change before anything reads them. The string-returning mutators give null on
 * success and an error message on refusal, logging through AgentLog.Note only on success. UseItem
 * is a coroutine and reports failure through its AgentApplyResult instead.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Party management for the agent: finding members and items, equipment, field items, sigils, stat points
/// and positions.
/// A member is its slot number or name. An item is an inventory item_id or its exact display name.
/// </summary>
public static class AgentParty
{
    /// <summary>
    /// The party's own list is returned, not a copy, so Swap reorders the real lineup. With no
    /// expedition or party, a new empty list comes back and changes to it go nowhere.
    /// </summary>
    public static List<PartyMember> Members => ExpeditionState.Instance?.party?.PartyMembers ?? new List<PartyMember>();

    /// <summary> member=: numeral = 1-based slot; else exact name, then unique starts-with. </summary>
    public static PartyMember FindMember(string key, out string error)
    {
        error = null;
        var party = Members;
        if (string.IsNullOrWhiteSpace(key))
        {
            error = "name a member (member=<slot number or name>)";
            return null;
        }
        key = key.Trim();
        // Any numeral is read as a 1-based slot and never as a name: with three members, "2" gives
        // party[1] and "4" is an error.
        if (int.TryParse(key, out int slot))
        {
            if (slot >= 1 && slot <= party.Count) return party[slot - 1];
            error = "no member in slot " + slot + " (1-" + party.Count + ")";
            return null;
        }
        // An exact case-insensitive name wins before any prefix match. With members "Al" and
        // "Alice", the key "Al" returns Al, while "A" matches both and fails as ambiguous.
        PartyMember exact = party.FirstOrDefault(m =>
            string.Equals(m.Name, key, System.StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        List<PartyMember> matches = party.Where(m =>
            m.Name != null && m.Name.StartsWith(key, System.StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 1) return matches[0];
        // Both messages list the candidates: the whole party when nothing matched, or only the
        // matching names when more than one did.
        error = matches.Count == 0 ? "no member called '" + key + "' (party: " + string.Join(", ", party.Select(m => m.Name)) + ")" : "'" + key + "' matches " + string.Join(", ", matches.Select(m => m.Name));
        return null;
    }

    /// <summary> item=: an inventory item_id (kind-qualified or not) or its exact display name. </summary>
    public static string FindInventoryItem(string key, out string error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(key)) { error = "name an item (item=<id or name>)"; return null; }
        key = key.Trim();
        // Only stacks with a positive count are searched, so an item whose count has dropped to
        // zero is reported as not in the inventory.
        var slots = ExpeditionState.Instance.Inventory.GetAll().Where(s => s.count > 0).ToList();
        // An exact full-id match returns at once, before the looser matching below can find
        // several hits.
        foreach (var s in slots) if (string.Equals(s.itemId, key, System.StringComparison.OrdinalIgnoreCase)) return s.itemId;
        var hits = slots.Where(s =>
        {
            // For a kind-qualified id such as "kind:x", only the part after the first colon is
            // compared, so "x" finds it. An id with no colon is compared whole.
            int colon = s.itemId.IndexOf(':');
            if (string.Equals(colon >= 0 ? s.itemId.Substring(colon + 1) : s.itemId, key, System.StringComparison.OrdinalIgnoreCase)) return true;
            var j = GameDatabase.Instance.Get(s.itemId)?.displayName;
            return j != null && string.Equals(j, key, System.StringComparison.OrdinalIgnoreCase);
        }).ToList();
        // A single loose hit returns the stored full id. Several hits fail and ask for the full
        // id.
        if (hits.Count == 1) return hits[0].itemId;
        error = hits.Count == 0
            ? "no '" + key + "' in the inventory"
            : "'" + key + "' matches " + string.Join(", ", hits.Select(m => m.itemId)) + "; use the full id";
        return null;
    }

    // -- equipment -----------------------------------------------------------

    /// <summary> "mainhand|offhand|chest|relicA|relicB"; also weapon / shield / armor / body / relic1 / a /
    /// b ..., case-insensitively. </summary>
    public static readonly string[] Slots = { "mainhand", "offhand", "chest", "relicA", "relicB" };
    /// <summary>
    /// Returns lowercase canonical names ("relica", "relicb"), not the mixed-case spellings in
    /// Slots, and null for anything unrecognised. The switch statements in GetSlot, SetSlot and
    /// EquipRefusal compare against these lowercase forms.
    /// </summary>
    static string NormalizeSlot(string slot)
    {
        if (string.IsNullOrEmpty(slot)) return null;
        switch (slot.Trim().ToLowerInvariant())
        {
            case "mainhand": case "weapon": case "main": return "mainhand";
            case "offhand": case "shield": case "off": return "offhand";
            case "chest": case "armor": case "body": return "chest";
            case "relica": case "relic1": case "a": return "relica";
            case "relicb": case "relic2": case "b": return "relicb";
            default: return null;
        }
    }

    /// <summary>
    /// Null means either an empty slot or an unrecognised slot name, and callers can't tell these
    /// apart.
    /// </summary>
    public static string GetSlot(PartyMember m, string slot)
    {
        switch (NormalizeSlot(slot))
        {
            case "mainhand": return m.Mainhand;
            case "offhand": return m.Offhand;
            case "chest": return m.Chest;
            case "relica": return m.RelicA;
            case "relicb": return m.RelicB;
            default: return null;
        }
    }

    /// <summary>
    /// An unrecognised slot name changes nothing and reports nothing.
    /// </summary>
    static void SetSlot(PartyMember m, string slot, string value)
    {
        switch (NormalizeSlot(slot))
        {
            case "mainhand": m.Mainhand = value; break;
            case "offhand": m.Offhand = value; break;
            case "chest": m.Chest = value; break;
            case "relica": m.RelicA = value; break;
            case "relicb": m.RelicB = value; break;
        }
    }

    /// <summary> The slot an item goes in when the request doesn't say. </summary>
    static string DefaultSlot(PartyMember m, string itemId)
    {
        switch (AgentDescribe.Kind(itemId))
        {
            case "weapon": return "mainhand";
            case "offhand": return "offhand";
            case "chest": return "chest";
            // A relic goes to A if A is empty, otherwise to B if B is empty. When both are filled
            // it goes to A, so Equip returns A's current relic to the bag.
            case "relic": return string.IsNullOrEmpty(m.RelicA) ? "relica" : (string.IsNullOrEmpty(m.RelicB) ? "relicb" : "relica");
            default: return null;
        }
    }

    /// <summary> The reason this item can't go in that slot now, or null if it can: the item's kind, the
    /// member's job and the game's passive gates. </summary>
    public static string EquipRefusal(PartyMember m, string itemId, string slot)
    {
        var item = GameDatabase.Instance.Get<EquipmentJson>(itemId);
        if (item == null) return AgentDescribe.ItemName(itemId) + " isn't gear";
        string kind = AgentDescribe.Kind(itemId);
        string s = NormalizeSlot(slot);
        // Mainhand takes a weapon or a shield-tagged offhand item. Offhand takes an offhand item
        // or a weapon. The passive gates further down decide the crossed cases.
        bool fits = s == "mainhand" ? kind == "weapon" || (kind == "offhand" && item.tags != null && item.tags.Contains("shield"))
            : s == "offhand" ? kind == "offhand" || kind == "weapon"
            : s == "chest" ? kind == "chest"
            : (s == "relica" || s == "relicb") ? kind == "relic" : false;
        if (!fits) return item.displayName + " doesn't go in the " + slot + " slot";
        var header = m.currentJob?.GetHeader();
        // A member with no job header counts as allowed. The Lua passive hook gets this verdict
        // and gives the final answer.
        bool jobOk = header == null || header.CanEquip(item);
        if (!LuaPassiveHooks.CanEquip(m, item, jobOk))
            return m.Name + " (" + AgentDescribe.JobName(m) + ") can't equip " + item.displayName;
        // The Dual Wield and Shield Mastery checks run only after the item already fits the slot
        // and the job allows it.
        if (s == "offhand" && kind == "weapon" && !m.HasActivePassive("dual_wield"))
            return "a weapon in the offhand needs Dual Wield";
        if (s == "mainhand" && kind == "offhand" && !m.HasActivePassive("shield_mastery"))
            return "a shield in the main hand needs Shield Mastery";
        return null;
    }

    public static string Equip(PartyMember m, string itemId, string slot)
    {
        // An explicit slot name that isn't recognised falls back to the item's default slot
        // instead of being refused.
        if (string.IsNullOrEmpty(slot)) slot = DefaultSlot(m, itemId);
        else slot = NormalizeSlot(slot) ?? DefaultSlot(m, itemId);
        // DefaultSlot returns null for any item kind that isn't gear, which is why that case is
        // reported here.
        if (slot == null) return AgentDescribe.ItemName(itemId) + " isn't gear";
        string refusal = EquipRefusal(m, itemId, slot);
        if (refusal != null) return refusal;
        var inv = ExpeditionState.Instance.Inventory;
        // Get<EquipmentJson> can't be null here, because EquipRefusal returned null only after
        // finding the item. The scoped id is what the slot stores and what is removed from the
        // inventory, even if the caller gave a loose id.
        string full = GameDatabase.Instance.Get<EquipmentJson>(itemId).GetScopedId();
        string previous = GetSlot(m, slot);
        SetSlot(m, slot, full);
        // The item that was in the slot goes back to the bag as one copy, and then one copy of the
        // new item leaves it.
        if (!string.IsNullOrEmpty(previous)) inv.Add(previous, 1);
        inv.Remove(full, 1);
        Refresh(m);
        AgentLog.Note(m.Name + " equipped " + AgentDescribe.ItemName(full) + " (" + slot + ")"
            + (string.IsNullOrEmpty(previous) ? "" : ", " + AgentDescribe.ItemName(previous) + " back in the bag"));
        return null;
    }

    public static string Unequip(PartyMember m, string slot)
    {
        string s = NormalizeSlot(slot);
        if (s == null) return "no slot '" + slot + "' (mainhand, offhand, chest, relicA, relicB)";
        string current = GetSlot(m, s);
        // Clearing an empty slot is refused rather than treated as success.
        if (string.IsNullOrEmpty(current)) return m.Name + "'s " + slot + " slot is already empty";
        SetSlot(m, s, null);
        ExpeditionState.Instance.Inventory.Add(current, 1);
        Refresh(m);
        AgentLog.Note(m.Name + " took off " + AgentDescribe.ItemName(current));
        return null;
    }

    /// <summary> Re-derives the member's stats after a gear change. </summary>
    static void Refresh(PartyMember m)
    {
        // The result is thrown away. The call is there only for the work of enumerating the
        // member's equipment passives, which happens before the stats are recalculated.
        m.GetEquipmentPassiveInstances().ToList();
        m.RecalculateDerivedStats();
    }

    // -- items outside battle -------------------------------------------------

    /// <summary> The members field items can target outside a battle. </summary>
    public static List<PartyMember> ItemTargets()
    {
        var field = ExpeditionState.Instance;
        // At least four members are offered even when the fielded size is smaller. Take stops at
        // the party size, so a party of three gives three.
        return Members.Take(Mathf.Max(4, field.FieldedPartySize)).ToList();
    }
    /// <summary> Runs the consumable's own field validate and field effect scripts on the target, uses the
    /// item up unless the effect says otherwise, and reports the member's HP and MP before and after. </summary>
    public static IEnumerator UseItem(PartyMember target, string itemId, AgentApplyResult result)
    {
        var header = GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(itemId);
        // Items with no field effect header are refused before any script runs.
        if (header == null || !header.HasFieldEffect)
        {
            result.Fail(AgentDescribe.ItemName(itemId) + " can't be used outside battle");
            yield break;
        }
        // Membership is decided by ItemTargets, so a member past the fielded count (minimum four)
        // is treated as benched.
        if (!ItemTargets().Contains(target))
        {
            result.Fail(target.Name + " is benched; field items go to fighters only");
            yield break;
        }
        // HP and MP are taken before the scripts run so the log line can show the change.
        float hpBefore = target.CurrHP, mpBefore = target.CurrMP;
        var validate = header.FieldValidate;
        if (validate != null && validate.Type == DataType.Function)
        {
            // Defaults to true, so a validate script that returns nothing or a non-boolean allows
            // the use. Only an explicit false refuses.
            DynValue ok2 = DynValue.NewBoolean(true);
            var scriptV = validate.Function.OwnerScript;
            yield return LuaExecutor.Instance.RunLua(validate, scriptV, v => ok2 = v, null,
                DynValue.FromObject(scriptV, new FieldItemContextLua(header, target)));
            if (ok2.Type == DataType.Boolean && !ok2.Boolean)
            {
                result.Fail(AgentDescribe.ItemName(itemId) + " would do nothing for " + target.Name + " now");
                yield break;
            }
        }
        var fn = header.FieldEffect;
        if (fn == null || fn.Type != DataType.Function) { result.Fail(AgentDescribe.ItemName(itemId) + " has no field effect"); yield break; }
        // Also defaults to true: the item is used up unless the effect script returns exactly
        // false.
        DynValue used = DynValue.NewBoolean(true);
        var scriptE = fn.Function.OwnerScript;
        yield return LuaExecutor.Instance.RunLua(fn, scriptE, v => used = v, null,
            DynValue.FromObject(scriptE, new FieldItemContextLua(header, target)));
        bool consumed = used.Type != DataType.Boolean || used.Boolean;
        if (consumed)
        {
            // The item is removed from the inventory before the used-item hooks run. When the item
            // isn't consumed, neither step happens.
            ExpeditionState.Instance.Inventory.Remove(itemId, 1);
            ConsumablesPanelManager.RunFieldItemUsedHooks(target, header);
        }
        AgentLog.Note("Used " + AgentDescribe.ItemName(itemId) + " on " + target.Name
            + ": HP " + AgentDescribe.N(hpBefore) + " -> " + AgentDescribe.N(target.CurrHP)
            + ", MP " + AgentDescribe.N(mpBefore) + " -> " + AgentDescribe.N(target.CurrMP) + (consumed ? "" : " (not used up)"));
    }

    // -- sigils ---------------------------------------------------------------

    /// <summary> A learned, non-hidden passive by its id or its exact display name. </summary>
    public static PassiveInstance FindLearnedPassive(PartyMember m, string key, out string error)
    {
        error = null;
        // Hidden passives and those with no header are left out, both for matching and for the
        // list shown in the error.
        var passives = m.GetAllLearnedPassives().Where(p => p.GetHeader() != null && !p.GetHeader().Json.hidden).ToList();
        // A match on the passive id wins over a match on a display name.
        var hit = passives.FirstOrDefault(p => string.Equals(p.passiveId, key, System.StringComparison.OrdinalIgnoreCase))
            ?? passives.FirstOrDefault(p => string.Equals(p.GetHeader().Json.displayName, key, System.StringComparison.OrdinalIgnoreCase));
        if (hit == null)
            error = m.Name + " has no learned sigil '" + key + "' (has: " + string.Join(", ", passives.Select(p => p.GetHeader().Json.displayName)) + ")";
        return hit;
    }

    /// <summary> on null = toggle. Flipping one also runs its apply hooks and fixes the derived stats. </summary>
    public static string TogglePassive(PartyMember m, string key, bool? on)
    {
        string error;
        var passive = FindLearnedPassive(m, key, out error);
        if (passive == null) return error;
        // Passives granted by race, or listed as permanent, are refused in both directions.
        if (passive.grantedByRace || m.GetPermanentPassiveInstances().Contains(passive))
            return passive.GetHeader().Json.displayName + " is permanent";
        bool before = passive.isActive;
        bool target = on ?? !before;
        // Asking for the state the passive already has returns success without logging or
        // recalculating.
        if (target == before) return null;
        // a sigil that gear grants can't be switched off the member.
        if (!target && m.GetEquipmentPassiveInstances().Any(p => p.passiveId == passive.passiveId))
            return passive.GetHeader().Json.displayName + " comes from gear and stays on";
        passive.isActive = target;
        // pausing unapplies the passive, resuming equips it again.
        if (before && !passive.isActive) m.OnPassiveUnapply(passive);
        else if (!before && passive.isActive) m.OnPassiveEquip(passive);
        // Runs after the equip or unapply hook so the derived stats include what the hook changed.
        m.RecalculateDerivedStats();
        AgentLog.Note(m.Name + ": " + passive.GetHeader().Json.displayName + " " + (target ? "on" : "off"));
        return null;
    }

    // -- stat points ----------------------------------------------------------

    /// <summary> A stat by config id or by its short/display/long name, case-insensitively. </summary>
    public static string CoreStatId(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        key = key.Trim();
        foreach (var s in GameDatabase.Instance.CoreStatDb.All)
            if (string.Equals(s.id, key, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.shortName, key, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.displayName, key, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.longName, key, System.StringComparison.OrdinalIgnoreCase)) return s.id;
        return null;
    }

    /// <summary> Spends one stat point, then runs the game's core onStatUp hook with the member before and
    /// after. </summary>
    public static string SpendStatPoint(PartyMember m, string statKey)
    {
        string id = CoreStatId(statKey);
        if (id == null) return "no stat '" + statKey + "' (" + string.Join(", ", GameDatabase.Instance.CoreStatDb.All.Select(s => s.shortName ?? s.id)) + ")";
        // An empty point pool is checked before the snapshot and the spend.
        if (m.UnspentStatPoints <= 0) return m.Name + " has no stat points";
        // A full copy of the member before the spend, passed to onStatUp as the before state
        // alongside the live member.
        var before = new PartyMember();
        m.CopyTo(before);
        float oldValue = m.GetBaseStat(id);
        // A false return from the member's SpendStatPoint is reported as the stat being at its
        // limit. Nothing is recalculated and the hook doesn't run.
        if (!m.SpendStatPoint(id)) return m.Name + "'s " + statKey + " is at its limit";
        m.RecalculateDerivedStats();
        var consts = LuaEnvironment.Instance.CoreScript;
        var hook = consts.Globals.Get("core").Table.Get("onStatUp");
        // The onStatUp hook is optional: the call is made only when core.onStatUp is a function.
        if (hook.Type == DataType.Function)
            consts.Call(hook, new PartyMemberLua(before), new PartyMemberLua(m), DynValue.NewString(id));
        AgentLog.Note(m.Name + ": " + statKey + " " + AgentDescribe.N(oldValue) + " -> " + AgentDescribe.N(m.GetBaseStat(id)));
        return null;
    }

    // -- positions ------------------------------------------------------------

    /// <summary> Trades the two members' party slots and columns; refused during a queued duel, where the
    /// lineup order is the duelist's pick. </summary>
    public static string Swap(PartyMember a, PartyMember b)
    {
        var party = Members;
        int ia = party.IndexOf(a), ib = party.IndexOf(b);
        // IndexOf gives -1 for someone not in the party, so outsiders and a member paired with
        // itself are both refused.
        if (ia < 0 || ib < 0 || ia == ib) return "pick two different members";
        // The duel check comes after the members are validated, so bad input is reported first.
        if (ExpeditionState.Instance.Duelist != null) return "a duel is queued; the order picks the duelist";
        (party[ia], party[ib]) = (party[ib], party[ia]);
        // After the swap, every member's column is renumbered to its 0-based list index, keeping
        // column and slot order equal.
        for (int i = 0; i < party.Count; i++) party[i].Position.Column = i;
        AgentLog.Note("Swapped " + a.Name + " and " + b.Name);
        return null;
    }

    public static string ToggleRow(PartyMember m)
    {
        if (m.Position == null) return m.Name + " has no position";
        // Row 1 is the back row. Any row other than 1 becomes 1, and row 1 becomes 0 (front).
        m.Position.Row = m.Position.Row == 1 ? 0 : 1;
        AgentLog.Note(m.Name + " moved to the " + (m.Position.Row == 1 ? "back" : "front") + " row");
        return null;
    }
}
