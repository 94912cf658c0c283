/*
 * Holds a player-side party member's lasting state (equipment slot ids, jobs, level, stat-point
 * spending, known passives and actions) on top of BaseMember's stat machinery. Stat points flow
 * through SpendStatPoint and RespecStats, which log each spend in StatPointInvestments so a respec
 * undoes exactly those points before re-deriving stats. The six equipment slots are each looked up
 * in GameDatabase to supply stat modifiers, granted passives, granted actions and chance-on-hit
 * action ids. Equipment and race passives are computed: each scan adds missing grants to
 * AllKnownPassives, then prunes grants that no longer apply, so GetAllActivePassives and
 * HasActivePassive run those scans before reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using Newtonsoft.Json;

[Serializable]
public class PartyMember : BaseMember
{
    public string Backstory;
    public string Appearance;
    public JobInstance currentJob;
    public string LastActionId;
    public string LastTargetName;
    public string Mainhand;
    public string Offhand;
    public string Chest;
    public string Helmet;
    public string RelicA;

    public string RelicB;
    public PassiveInstance Personality;
    public int Level;
    public int Exp;
    public int UnspentStatPoints; // Unspent character-sheet points.
    /// <summary>
    /// Jobs this member can switch to; UnlockJob adds at most one entry per lowercased jobId, and
    /// temporary entries can later be made permanent.
    /// </summary>
    public List<JobInstance> AvailableJobs = new List<JobInstance>();
    /// <summary>
    /// -1 means no target has been recorded; CopyTo carries it over along with LastTargetName.
    /// </summary>
    public int LastTargetId = -1;
    /// <summary>
    /// Persistent effects that outlast battles.
    /// </summary>
    public List<HeldOverBuff> HeldOverBuffs = new List<HeldOverBuff>();
    public MemberEpithets Epithets = new MemberEpithets();
    /// <summary>
    /// Points spent per stat key through SpendStatPoint; RespecStats subtracts each count from that
    /// base stat, refunds it, then empties the map.
    /// </summary>
    public Dictionary<string, int> StatPointInvestments = new Dictionary<string, int>();

    public PartyMember()
    {
        Position = new BattlePosition(Side.Player, 0, 0);

        AvailableJobs = new List<JobInstance>();

        ApplyCCDiminishingReturns = false;
    }
    /// <summary>
    /// Any CurrHP below 1 counts as dead.
    /// </summary>
    public bool isAlive => CurrHP >= 1;
    /// <summary>
    /// True only when a personality is set and active and its passiveId matches ignoring case; an
    /// inactive personality with the same id gives false.
    /// </summary>
    public bool HasPersonality(string passiveId)
    {
        return Personality != null &&
               Personality.isActive &&
               string.Equals(
                   Personality.passiveId,
                   passiveId,
                   StringComparison.OrdinalIgnoreCase);
    }

    // So we can add SP that are not part of the static character created at an adventurer's guild
    public void AddUnspentStatPoints(int amount)
    {
        UnspentStatPoints += amount;
    }

    /// <summary>
    /// Raises one base stat by exactly 1 when a point is left and the core stat's max allows it.
    /// Example: base 9 with max 10 becomes 10; at base 10 the proposed 11 exceeds 10, so it returns
    /// false with points untouched. A stat with no core entry, or no database instance, skips the
    /// cap check. The stat key is used as given; PartyRules lowercases it before calling.
    /// </summary>
    public bool SpendStatPoint(string stat)
    {
        if (UnspentStatPoints <= 0)
            return false;

        CoreStatJson core = GameDatabase.Instance?.GetCoreStat(stat);
        float proposedValue = GetBaseStat(stat) + 1f;
        if (core != null && proposedValue > core.max)
            return false;

        SetBaseStat(stat, proposedValue);

        UnspentStatPoints--;

        // Investments are recorded only after the stat has actually changed, so RespecStats never
        // refunds a refused spend.
        if (!StatPointInvestments.ContainsKey(stat))
            StatPointInvestments[stat] = 0;

        StatPointInvestments[stat]++;

        RecalculateDerivedStats();
        return true;
    }

    /// <summary>
    /// Undoes every recorded spend. Example: 3 points invested in a stat now at base 12 leave base
    /// 9 and add 3 unspent points. Points granted through AddUnspentStatPoints but never spent are
    /// unaffected.
    /// </summary>
    public void RespecStats()
    {
        foreach (var kv in StatPointInvestments)
        {
            string stat = kv.Key;
            int amount = kv.Value;

            SetBaseStat(stat, GetBaseStat(stat) - amount);
            UnspentStatPoints += amount;
        }

        // Cleared after the loop, since changing a dictionary while enumerating it throws.
        StatPointInvestments.Clear();

        RecalculateDerivedStats();
    }

    /// <summary>
    /// Adds one StatModifier per entry in each equipped item's statModifiers, tagged with the
    /// source "item:" plus the item id. Empty slots and ids the database doesn't know add nothing.
    /// </summary>
    protected override void AddCustomFieldModifiers()
    {
        void TryAdd(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
                return;

            EquipmentJson item = GameDatabase.Instance.Get<EquipmentJson>(itemId);
            if (item == null || item.statModifiers == null)
                return;

            foreach (StatModifierJson m in item.statModifiers)
            {
                // Only "flat" (any case) gives a Flat modifier; every other type string becomes
                // Percent.
                StatModifierType type =
                    m.type.ToLowerInvariant() == "flat"
                        ? StatModifierType.Flat
                        : StatModifierType.Percent;
                fieldModifiers.Add(new StatModifier(
                    m.stat,
                    m.value,
                    type,
                    "item:" + item.id));
            }
        }

        TryAdd(Mainhand);
        TryAdd(Offhand);
        TryAdd(Chest);
        TryAdd(Helmet);
        TryAdd(RelicA);
        TryAdd(RelicB);
    }

    /// <summary>
    /// Fills target for a before/after snapshot or a preview. Base stats, passives and actions are
    /// rebuilt as new objects and AvailableJobs gets a new list, while Personality, currentJob and
    /// Epithets are assigned as they are.
    /// </summary>
    public void CopyTo(PartyMember target)
    {
        target.Name = this.Name;
        target.Backstory = this.Backstory;
        target.Appearance = this.Appearance;
        target.Level = this.Level;
        target.CurrHP = this.CurrHP;
        target.CurrMP = this.CurrMP;
        // A new BattlePosition, so moving the copy does not move this member.
        target.Position = new BattlePosition(Position.Side, Position.Row, Position.Column);
        target.Personality = this.Personality;
        target.currentJob = this.currentJob;
        target.Mainhand = this.Mainhand;
        target.Offhand = this.Offhand;
        target.Chest = this.Chest;
        target.Helmet = this.Helmet;
        target.RelicA = this.RelicA;
        target.RelicB = this.RelicB;
        // A new list, so adding or removing jobs on one member leaves the other's list unchanged.
        target.AvailableJobs = new List<JobInstance>(this.AvailableJobs);
        target.LastActionId = LastActionId;
        target.LastTargetName = LastTargetName;
        target.LastTargetId = LastTargetId;
        target.Epithets = this.Epithets;

        // ---- Deep copy BASE stats ----
        target.baseStatList = new List<StatEntry>();
        foreach (StatEntry stat in baseStatList)
        {
            target.baseStatList.Add(new StatEntry
            {
                Key = stat.Key,
                Value = stat.Value
            });
        }

        target.AllKnownPassives = new Dictionary<string,PassiveInstance>();

        foreach (var kvp in AllKnownPassives)
        {
            // Each passive goes through Clone instead of being stored under the same reference.
            target.AllKnownPassives[kvp.Key] = kvp.Value.Clone();
        }

        // Deep-copy known actions so a preview cannot mutate the source's
        // battle variables or persistent variables.
        target.AllKnownActions = new Dictionary<string, ActionMember>();
        foreach (var kvp in AllKnownActions)
        {
            ActionMember source = kvp.Value;
            // Null action entries are skipped, so the copy has no key for them.
            if (source == null)
                continue;
            // Owner is set to target, not this member; each variable dictionary is a new
            // dictionary holding the same entries, and a null one becomes empty.
            ActionMember copy = new ActionMember
            {
                actionId = source.actionId,
                learned = source.learned,
                isActive = source.isActive,
                isTemporary = source.isTemporary,
                Owner = target,
                Source = source.Source,
                battleVariables = source.battleVariables != null
                    ? new Dictionary<string, DynValue>(source.battleVariables)
                    : new Dictionary<string, DynValue>(),
                persistentVariables = source.persistentVariables != null
                    ? new Dictionary<string, DynValue>(source.persistentVariables)
                    : new Dictionary<string, DynValue>()
            };

            target.AllKnownActions[kvp.Key] = copy;
        }

        // Derived values are computed from the freshly copied base list.
        target.InitializeStats();
    }

    public override bool IsEnemy()
    {
        return false;
    }

    // Equipment passives are computed (granted while equipped). Keep the ones granted by the
    // current loadout active; drop equipment-only ones (never learned) that are no longer equipped,
    // and keep learned ones while no longer marking them as granted by equipment.
    private void PruneInactiveEquipmentPassives(System.Collections.Generic.HashSet<string> equippedPassiveIds)
    {
        if (AllKnownPassives == null || AllKnownPassives.Count == 0)
            return;

        // Removals are collected and applied after the loop, since the dictionary cannot change
        // while it is enumerated.
        System.Collections.Generic.List<string> toRemove = null;
        foreach (var kvp in AllKnownPassives)
        {
            string id = kvp.Key;
            PassiveInstance p = kvp.Value;
            if (p == null || !p.grantedByEquipment) continue;
            if (equippedPassiveIds.Contains(id))
            {
                p.isActive = true;
                if (p.Owner == null) p.Owner = this;
            }
            else if (!p.learned)
            {
                if (toRemove == null) toRemove = new System.Collections.Generic.List<string>();
                toRemove.Add(id);
            }
            else
            {
                // Learned personally — stays, just not granted by gear right now.
                p.grantedByEquipment = false;
            }
        }
        if (toRemove == null) return;
        foreach (string id in toRemove)
        {
            PassiveInstance p;
            // The entry is looked up again so OnPassiveUnapply gets the stored instance; the key
            // is removed either way.
            if (AllKnownPassives.TryGetValue(id, out p)) OnPassiveUnapply(p);
            AllKnownPassives.Remove(id);
        }
    }
    /// <summary>
    /// Lazy iterator: nothing runs until it is enumerated, and the prune at the end runs only when
    /// the caller enumerates to the end. Each id is yielded once even if several items grant it,
    /// compared case-sensitively, unlike the race scan. A missing id becomes an unlearned equipment
    /// grant and is applied; an existing one is marked granted and active.
    /// </summary>
    public System.Collections.Generic.IEnumerable<PassiveInstance> GetEquipmentPassiveInstances()
    {
        System.Collections.Generic.HashSet<string> seen =
            new System.Collections.Generic.HashSet<string>();

        string[] equippedIds = new string[]
        {
        Mainhand,
        Offhand,
        Chest,
        Helmet,
        RelicA,
        RelicB
        };

        foreach (string equippedId in equippedIds)
        {
            if (string.IsNullOrEmpty(equippedId))
                continue;

            EquipmentJson equipmentDefinition =
                GameDatabase.Instance.Get<EquipmentJson>(equippedId);

            if (equipmentDefinition?.passives == null)
                continue;

            foreach (string passiveId in equipmentDefinition.passives)
            {
                // seen also becomes the set of still-equipped ids handed to the prune.
                if (!seen.Add(passiveId))
                    continue;

                PassiveInstance passive;

                if (!AllKnownPassives.TryGetValue(passiveId, out passive))
                {
                    passive = new PassiveInstance
                    {
                        passiveId = passiveId,

                        learned = false,

                        isActive = true,

                        grantedByEquipment = true,

                        Owner = this
                    };

                    AllKnownPassives[passiveId] = passive;

                    // Undone by OnPassiveUnapply once the item is no longer equipped.
                    OnPassiveEquip(passive);
                }
                else
                {
                    // A passive already known (learned, race-granted, or from an earlier scan) is
                    // reused without calling OnPassiveEquip again.
                    passive.grantedByEquipment = true;
                    passive.isActive = true;

                    if (passive.Owner == null)
                        passive.Owner = this;
                }

                yield return passive;
            }

        }

        // Drops equipment-only grants whose id is missing from seen, after a full enumeration.
        PruneInactiveEquipmentPassives(seen);
    }

    // Race passives are, like equipment passives, computed — granted while the member's appearance
    // belongs to that race — and pruning them never strips a passive the member learned.
    public System.Collections.Generic.List<PassiveInstance> GetRacePassiveInstances()
    {
        // Runs eagerly and returns a list, unlike the equipment scan. Ids are lowercased and
        // compared ignoring case, so two listed ids differing only in case grant one passive,
        // keyed in lowercase.
        System.Collections.Generic.List<PassiveInstance> result =
            new System.Collections.Generic.List<PassiveInstance>();

        // An unlisted appearance gives a null race: nothing is granted, and the prune then clears
        // every race grant.
        PartyRaces.Race race = PartyRaces.Of(this);
        System.Collections.Generic.HashSet<string> granted =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        foreach (string passiveId in race?.passives ?? new System.Collections.Generic.List<string>())
        {
            if (string.IsNullOrWhiteSpace(passiveId))
                continue;

            string key = passiveId.ToLowerInvariant();
            if (!granted.Add(key))
                continue;

            PassiveInstance passive;
            if (!AllKnownPassives.TryGetValue(key, out passive))
            {
                // races.json points at a passive that doesn't exist — say so once, then skip.
                if (GameDatabase.Instance?.GetPassive(key) == null)
                {
                    // The warn key pairs race id and passive id, so each missing pair is logged
                    // once per session.
                    PartyRaces.WarnOnce(
                        "passive:" + race.id + ":" + key,
                        "[PartyRaces] races.json: " + race.id + " grants passive \"" + key +
                        "\", but there's no Data/Passives file with that id; skipped.");
                    continue;
                }

                passive = new PassiveInstance
                {
                    passiveId = key,
                    learned = false,
                    isActive = true,
                    grantedByRace = true,
                    Owner = this
                };

                AllKnownPassives[key] = passive;

                // Undone by OnPassiveUnapply once the grant is pruned.
                OnPassiveEquip(passive);
            }
            else
            {
                // An existing entry (learned or granted by equipment) is marked race-granted and
                // active without being applied again.
                passive.grantedByRace = true;
                passive.isActive = true;
                if (passive.Owner == null)
                    passive.Owner = this;
            }

            result.Add(passive);
        }

        PruneRacePassives(granted);
        return result;
    }

    // Forget race grants whose passive id is no longer granted; keep anything still held for
    // another reason — learned, or granted by equipment.
    private void PruneRacePassives(System.Collections.Generic.HashSet<string> granted)
    {
        System.Collections.Generic.List<string> toRemove = null;

        foreach (var kvp in AllKnownPassives)
        {
            PassiveInstance passive = kvp.Value;

            // granted ignores case, so a key differing only in case from a granted id still counts
            // as granted.
            if (passive == null || !passive.grantedByRace || granted.Contains(kvp.Key))
                continue;

            // The race flag is cleared even on entries kept for another reason.
            passive.grantedByRace = false;

            if (!passive.learned && !passive.grantedByEquipment)
            {
                if (toRemove == null)
                    toRemove = new System.Collections.Generic.List<string>();

                toRemove.Add(kvp.Key);
            }
        }

        if (toRemove == null)
            return;

        foreach (string passiveId in toRemove)
        {
            // The indexer is used because each key was collected from the dictionary just above.
            OnPassiveUnapply(AllKnownPassives[passiveId]);
            AllKnownPassives.Remove(passiveId);
        }
    }

    /// <summary>
    /// Yields, in order: the personality unless its header marks it hidden; race grants not also
    /// granted by equipment; then the other innate, non-hidden known passives. A personality or
    /// race passive with no header or JSON counts as visible (json?.hidden != true), while in the
    /// last loop a missing JSON skips the passive. Enumerating it also refreshes race grants.
    /// </summary>
    public System.Collections.Generic.IEnumerable<PassiveInstance> GetPermanentPassiveInstances()
    {
        if (Personality != null)
        {
            PassiveJson json = Personality.GetHeader()?.Json;

            if (json?.hidden != true)
                yield return Personality;
        }

        // Race passives are granted, not learned, but still belong to this member permanently.
        foreach (PassiveInstance passive in GetRacePassiveInstances())
        {
            if (passive == Personality || passive.grantedByEquipment)
                continue;

            PassiveJson json = passive.GetHeader()?.Json;
            if (json?.hidden != true)
                yield return passive;
        }

        foreach (PassiveInstance passive in AllKnownPassives.Values)
        {
            // The grantedByRace check keeps race passives from the second loop from being yielded
            // again.
            if (passive == Personality || passive.grantedByEquipment || passive.grantedByRace)
                continue;

            PassiveJson json = passive.GetHeader()?.Json;

            if (json == null || !json.innate || json.hidden)
                continue;

            yield return passive;
        }
    }

    /// <summary>
    /// Yields one action per id across the six slots, first occurrence winning. A known action is
    /// reused and set active; an unknown one is built as a new ActionMember that is not stored in
    /// AllKnownActions, so each enumeration creates a new object. Ids with no action header are
    /// skipped.
    /// </summary>
    public System.Collections.Generic.IEnumerable<ActionMember> GetEquipmentActionMembers()
    {
        System.Collections.Generic.HashSet<string> seen =
            new System.Collections.Generic.HashSet<string>();

        string[] equippedIds = new string[]
        {
        Mainhand,
        Offhand,
        Chest,
        Helmet,
        RelicA,
        RelicB
        };

        foreach (string equippedId in equippedIds)
        {
            if (string.IsNullOrEmpty(equippedId))
                continue;

            EquipmentJson equipmentDefinition =
                GameDatabase.Instance.Get<EquipmentJson>(equippedId);

            if (equipmentDefinition?.actives == null)
                continue;

            foreach (string actionId in equipmentDefinition.actives)
            {
                if (!seen.Add(actionId))
                    continue;

                if (AllKnownActions.TryGetValue(actionId, out ActionMember existing))
                {
                    existing.isActive = true;
                    yield return existing;
                }
                else
                {
                    ActionHeader header =
                        GameDatabase.Instance.GetAction(actionId);

                    if (header != null)
                    {
                        yield return new ActionMember
                        {
                            actionId = actionId,
                            learned = true,
                            isActive = true,
                            Source = header,
                            Owner = this
                        };
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unlike the passive and action scans, ids are not deduplicated: two items listing the same id
    /// yield it twice. Empty ids are skipped.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> GetEquipmentChanceOnHitActionIds()
    {
        string[] equippedEquipmentIds = new string[]
        {
            Mainhand,
            Offhand,
            Chest,
            Helmet,
            RelicA,
            RelicB
        };

        foreach (string equipmentId in equippedEquipmentIds)
        {
            if (string.IsNullOrEmpty(equipmentId))
                continue;

            EquipmentJson equipment =
                GameDatabase.Instance.Get<EquipmentJson>(equipmentId);

            if (equipment?.chanceOnHitActions == null)
                continue;

            foreach (string actionId in equipment.chanceOnHitActions)
            {
                if (string.IsNullOrEmpty(actionId))
                    continue;

                yield return actionId;
            }
        }
    }
    /// <summary>
    /// Returns true when at least one equipped item can trigger an on-hit action.
    /// </summary>
    public bool HasEquipmentChanceOnHitActions()
    {
        // Stops at the first qualifying slot; true exactly when GetEquipmentChanceOnHitActionIds
        // would yield at least one id.
        return GrantsChanceOnHit(Mainhand) ||
               GrantsChanceOnHit(Offhand) ||
               GrantsChanceOnHit(Chest) ||
               GrantsChanceOnHit(Helmet) ||
               GrantsChanceOnHit(RelicA) ||
               GrantsChanceOnHit(RelicB);
    }
    /// <summary>
    /// Checks one equipped item for chance-on-hit action ids.
    /// </summary>
    private static bool GrantsChanceOnHit(string equipmentId)
    {
        if (string.IsNullOrEmpty(equipmentId))
            return false;

        EquipmentJson equipment = GameDatabase.Instance
            .Get<EquipmentJson>(equipmentId);

        List<string> actionIds = equipment?.chanceOnHitActions;

        return actionIds != null &&
               actionIds.Count > 0 &&
               actionIds.Exists(actionId =>
                   !string.IsNullOrEmpty(actionId));
    }
    /// <summary>
    /// Looks up the lowercased id; race grants are stored lowercased, so they match directly. The
    /// race refresh runs only when this member's race lists the id. Returning from inside the
    /// equipment loop ends that iterator before its prune runs.
    /// </summary>
    public bool HasActivePassive(string passiveId)
    {
        if (string.IsNullOrEmpty(passiveId))
            return false;

        passiveId = passiveId.ToLowerInvariant();

        // Refreshes the race grants before the lookup, as the equipment scan
        // below does for gear.
        if (PartyRaces.Grants(this, passiveId))
            GetRacePassiveInstances();

        // 1. Known passive instances, including runtime-modified passives
        if (AllKnownPassives.TryGetValue(passiveId, out PassiveInstance knownPassive)
            && knownPassive.isActive)
        {
            return true;
        }

        // 2. Computed equipment-granted passives
        foreach (PassiveInstance equipmentPassive in GetEquipmentPassiveInstances())
        {
            // Equipment ids are compared lowercased here, even though they are stored in their
            // authored case.
            if (equipmentPassive.passiveId.ToLowerInvariant() == passiveId)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Refreshes equipment and race grants, then yields base's active passives with repeated ids
    /// dropped, and last the personality if it is active and its id was not yielded yet. The empty
    /// loop exists only to drive the equipment iterator to its end.
    /// </summary>
    public override System.Collections.Generic.IEnumerable<PassiveInstance> GetAllActivePassives()
    {
        // Enumerating the equipment passives refreshes their grants and prunes unequipped ones.
        foreach (PassiveInstance equipmentPassive in GetEquipmentPassiveInstances())
        {
        }

        // Race passive grants are refreshed the same way.
        GetRacePassiveInstances();

        System.Collections.Generic.HashSet<string> seen =
            new System.Collections.Generic.HashSet<string>();

        // Returns normal learned/equipment passive instances from BaseMember.
        foreach (PassiveInstance passive in base.GetAllActivePassives())
        {
            if (seen.Add(passive.passiveId))
                yield return passive;
        }

        // Personality is transient, but hooks/calc should still see one.
        if (Personality != null && Personality.isActive && seen.Add(Personality.passiveId))
        {
            yield return Personality;
        }
    }

    /// <summary>
    /// Adds the lowercased job at level 1 with 0 points and returns true; a null or empty id
    /// returns false.
    /// </summary>
    public bool UnlockJob(
        string jobId,
        bool fireHook = true,
        bool temporary = false)
    {
        if (string.IsNullOrEmpty(jobId))
            return false;

        jobId = jobId.ToLowerInvariant();

        JobInstance existing =
            AvailableJobs.FirstOrDefault(j => j.jobId == jobId);

        if (existing != null)
        {
            // Re-unlocking can mark a temporary job permanent but never the reverse; it still
            // returns false, and the hook does not fire.
            if (!temporary && existing.isTemporary)
                existing.isTemporary = false;

            return false;
        }

        AvailableJobs.Add(new JobInstance
        {
            jobId       = jobId,
            jobLevel    = 1,
            jobPoints   = 0,
            isTemporary = temporary
        });

        if (fireHook)
        {
            // With no LuaExecutor instance the hook call is skipped entirely, but the job stays
            // added and true is still returned.
            LuaExecutor.Instance?.Run(
                LuaHookDispatcher.Run(
                    "onJobUnlock",
                    this,
                    jobId));
        }

        return true;
    }
}
