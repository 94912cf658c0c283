using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// The holdover rule: a buff (<c>category = "buff"</c>) that is not hidden, not expiring, has turns left
/// and sets none of the battle-state variables below carries into the next battle, together with its
/// remaining turns.
/// </summary>
public static class HoldoverRule
{
    /// <summary>The passive name, also used as the caption of the battle log entries.</summary>
    public const string PassiveName = "Holdover";

    /// <summary>Battle variables that define the battle they are set in rather than a lingering effect;
    /// a status with any of them set does not carry.</summary>
    private static readonly string[] BattleStateVars =
    {
        "hide_targeting",
        "ignore_snap",
        "freeze_statuses"
    };

    /// <summary>
    /// Whether <paramref name="inst"/> carries into the next battle.
    /// </summary>
    public static bool Carries(StatusInstance inst)
    {
        StatusJson json = inst?.Header?.Json;
        // A status with no header JSON never carries.
        if (json == null || inst.IsExpiring || json.hidden)
        {
            return false;
        }

        if (!string.Equals(json.category, "buff", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A null RemainingTurns means permanent and still carries; zero or fewer turns do not.
        if (inst.RemainingTurns.HasValue && inst.RemainingTurns.Value <= 0)
        {
            return false;
        }

        foreach (string name in BattleStateVars)
        {
            // A variable blocks carrying only when its value casts to true in Lua terms.
            if (inst.battleVariables.TryGetValue(name, out DynValue value) && value.CastToBool())
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Empties the held-over buff list of every party member and of every member pending return.
    /// </summary>
    public static void ForgetAll(ExpeditionState state)
    {
        if (state == null)
        {
            return;
        }

        foreach (PartyMember member in (state.party?.PartyMembers ?? new List<PartyMember>())
                     .Concat(state.PendingReturningMembers ?? new List<PartyMember>()))
        {
            member?.HeldOverBuffs?.Clear();
        }
    }

    /// <summary>
    /// Replaces the unit's list with the buffs in play at battle end, each with its remaining turns and
    /// the <see cref="PartyMember"/> of the applying unit; an applier that is not a party member leaves
    /// the list holder as caster. Returns the number of buffs kept.
    /// </summary>
    public static int Keep(BattleUnit unit)
    {
        // Only player units backed by a PartyMember can hold buffs; others keep nothing and return
        // 0.
        PartyMember acquirer = (unit as BattlePlayer)?.partyMember;
        if (acquirer == null)
        {
            return 0;
        }

        acquirer.HeldOverBuffs.Clear();
        // Iterates over a snapshot, since the status collection may change during the loop.
        foreach (StatusInstance inst in unit.member.GetAllActiveStatuses().ToList())
        {
            if (!Carries(inst))
            {
                continue;
            }

            acquirer.HeldOverBuffs.Add(new HeldOverBuff
            {
                statusId = inst.Header.Json.id,
                turns = inst.RemainingTurns,
                caster = (inst.Applier as BattlePlayer)?.partyMember ?? acquirer
            });
        }

        return acquirer.HeldOverBuffs.Count;
    }

    /// <summary>True when any party member holds a held-over buff.</summary>
    public static bool AnyHeld(IEnumerable<BattlePlayer> party)
    {
        return party != null && party.Any(p => p?.partyMember?.HeldOverBuffs is { Count: > 0 });
    }

    /// <summary>
    /// Grants each living party member's held-over buffs at battle start. A living copy for the same key
    /// is refreshed instead of doubled, with the carried turns replacing its own only when longer.
    /// </summary>
    public static IEnumerator ApplyAtBattleStart(IReadOnlyList<BattlePlayer> party)
    {
        if (party == null)
        {
            yield break;
        }

        // snapshot: the procs below trigger Lua that can, in principle, touch the list being walked.
        BattleLog.Scope scope = BattleLog.BeginProc(null, PassiveName, false);
        foreach (BattlePlayer unit in party.ToList())
        {
            PartyMember acquirer = unit?.partyMember;
            if (acquirer?.HeldOverBuffs == null || acquirer.HeldOverBuffs.Count == 0 || !unit.IsAlive())
            {
                continue;
            }

            foreach (HeldOverBuff held in acquirer.HeldOverBuffs.ToList())
            {
                StatusHeader header = GameDatabase.Instance.GetStatus(held.statusId);
                if (header == null)
                {
                    continue;
                }

                // The caster if still alive in the party, otherwise the holder.
                BattleUnit applier = party.FirstOrDefault(p => p != null && p.partyMember == held.caster && p.IsAlive()) ?? unit;

                string key = KeyFor(header, applier);
                // A null key (everyCopy) skips the refresh path, so each held copy is always added
                // as a new instance.
                if (key != null && unit.member.AllStatuses.TryGetValue(key, out StatusInstance living) && !living.IsExpiring)
                {
                    // A living copy is refreshed, not doubled; the remaining turns are a floor.
                    if (Outlasts(held.turns, living.RemainingTurns))
                    {
                        living.RemainingTurns = held.turns;
                        if (BattleLog.Records(unit))
                        {
                            BattleLog.Add(BattleLog.Kind.Status, $"{BattleLog.Name(unit)}'s {BattleLog.Status(header.Json.displayName ?? held.statusId)} carries over{Count(held.turns)}");
                        }
                    }
                    continue;
                }

                // RemainingTurns is also set on the applied copy afterwards, in case applying
                // recomputed the duration.
                var instance = new StatusInstance(header) { RemainingTurns = held.turns };
                yield return unit.member.BattleApplyStatus(instance, unit, applier, false);

                // Restore the carried duration on the applied copy, if there is one.
                if (key != null && unit.member.AllStatuses.TryGetValue(key, out StatusInstance created) && !created.IsExpiring)
                {
                    created.RemainingTurns = held.turns;
                }
            }
        }
        BattleLog.End(scope);
    }

    /// <summary>
    /// After a save load: maps each held buff without a caster to the party member at its stored slot,
    /// or to the holder when the slot is out of range, then marks the slot as resolved.
    /// </summary>
    public static void ResolveCasters(IReadOnlyList<PartyMember> party)
    {
        if (party == null)
        {
            return;
        }

        foreach (PartyMember member in party)
        {
            if (member?.HeldOverBuffs == null)
            {
                continue;
            }

            foreach (HeldOverBuff held in member.HeldOverBuffs)
            {
                if (held.caster == null)
                {
                    held.caster = held.casterSlot >= 0 && held.casterSlot < party.Count
                        ? party[held.casterSlot]
                        : member;
                }

                // Every entry is marked resolved, including ones that already had a caster.
                held.casterSlot = -1;
            }
        }
    }

    /// <summary>The status key of a copy applied by <paramref name="caster"/>: null for statuses that
    /// allow every copy, the id suffixed with the caster's unit id for per-applier statuses, otherwise
    /// the id.</summary>
    private static string KeyFor(StatusHeader header, BattleUnit caster)
    {
        if (header.Json.everyCopy)
        {
            return null;
        }
        return header.Json.perApplier && caster != null
            ? $"{header.Json.id}#{caster.UnitID}"
            : header.Json.id;
    }

    /// <summary>Whether a carried-over duration should replace the living one — only one greater than it ("the buff outlasts the battle"). An unlimited one outlasts any count.</summary>
    private static bool Outlasts(int? turns, int? than)
    {
        // A living copy with no turn limit is never replaced; a carried copy with no limit
        // replaces any finite count. For example, 5 replaces 3, 3 does not replace 3, and null
        // replaces 3.
        return than.HasValue && (!turns.HasValue || turns.Value > than.Value);
    }

    private static string Count(int? turns)
    {
        // An empty suffix is used for permanent or non-positive counts.
        return turns.HasValue && turns.Value > 0 ? $" ({turns.Value})" : string.Empty;
    }
}

/// <summary>
/// One buff carried into the next battle: the status, how long it had left, and the party member who
/// cast it — <see cref="casterSlot"/> is that member's place in the party, used to resolve the caster
/// after a save load.
/// </summary>
public class HeldOverBuff
{
    public string statusId;

    /// <summary>Remaining turns at battle end; null is permanent.</summary>
    public int? turns;

    public PartyMember caster;

    /// <summary>
    /// Party slot used to resolve <see cref="caster"/> after a save load; -1 once resolved or
    /// unresolvable, meaning the holder.
    /// </summary>
    public int casterSlot = -1;
}
