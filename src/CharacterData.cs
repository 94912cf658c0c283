/*
 * Holds the per-character state used both in the field and in battle, and the name rules for party
 * members. BaseMember keeps base and derived stats, passives, actions and status slots.
 * GetFinalStat layers the member's own, passive and status modifiers over a Lua-evaluated base on
 * every query. BattleApplyStatus is a coroutine that copies the incoming status, scales it for
 * diminishing returns, asks a Lua hook whether to cancel, then replaces or stacks onto the
 * existing slot. EnemyMember builds itself from an enemy header and keeps data-set derived stats.
 * MemberNames cleans raw input into a short name and writes a rename into the run's save.
 */
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

#region Base Member Class

#endregion

/// <summary>
/// Shared base for party and enemy members. Subclasses supply IsEnemy and their own field
/// modifiers.
/// </summary>
[Serializable]
public abstract class BaseMember
{

    public string Name;
    public BattlePosition Position;

    public float CurrHP;
    public float CurrMP;

    /// <summary>
    /// Set by EnsureStatsInitialized and serialized with the member. A member loaded with it true
    /// skips InitializeStats on its first stat read.
    /// </summary>
    [JsonProperty]
    private bool statsInitialized;

    /// <summary>
    /// List form of the base stats. InitializeStats copies it into baseStatDict, and SetBaseStat
    /// updates both so they stay in step.
    /// </summary>
    [JsonProperty]
    [SerializeField]
    protected List<StatEntry> baseStatList = new List<StatEntry>();

    /// <summary>
    /// Keys are lowercase. GetBaseStat and SetBaseStat lowercase every key before using it.
    /// </summary>
    [JsonProperty]
    protected Dictionary<string, float> baseStatDict = new Dictionary<string, float>();

    /// <summary>
    /// Party members get this rebuilt from cachedFinalStats by RecalculateDerivedStats. Enemies get
    /// it only through SetDerivedStat.
    /// </summary>
    [JsonProperty]
    protected Dictionary<string, float> derivedStatDict = new Dictionary<string, float>();

    /// <summary>
    /// Clamped derived-stat values from the last RecalculateDerivedStats, read through
    /// GetCachedFinalStat. GetFinalStat neither reads nor writes it.
    /// </summary>
    [JsonProperty]
    protected Dictionary<string, float> cachedFinalStats = new Dictionary<string, float>();

    public Dictionary<string, DynValue> battleVariables = new Dictionary<string, DynValue>();

    public Dictionary<string, DynValue> persistentVariables = new Dictionary<string, DynValue>();

    // Crowd-control resistance per status id, carried from one application to the next.
    public Dictionary<string, float> ccResist = new Dictionary<string, float>();
    /// <summary>
    /// When false, BattleApplyStatus skips resistance scaling and applies the full turn count.
    /// </summary>
    public bool ApplyCCDiminishingReturns = true;

    // Modifiers from sources that live on the member itself (equipped gear, field passives).
    public List<StatModifier> fieldModifiers = new List<StatModifier>();

    /// <summary>
    /// Keyed by passive or action id. Entries stay after being unlearned or deactivated, so the
    /// getters below filter on their flags.
    /// </summary>
    public Dictionary<string, PassiveInstance> AllKnownPassives = new Dictionary<string, PassiveInstance>();
    public Dictionary<string, ActionMember> AllKnownActions = new Dictionary<string, ActionMember>();

    public Dictionary<string, StatusInstance> AllStatuses = new Dictionary<string, StatusInstance>();


    /// <summary>
    /// Decides whether RecalculateDerivedStats runs, and which Lua wrapper FieldApplyStatus hands
    /// to onFieldApply.
    /// </summary>
    public abstract bool IsEnemy();

    /// <summary>
    /// Called by RecalculateDerivedStats right after fieldModifiers is cleared. Overrides add this
    /// member's own modifiers to that list.
    /// </summary>
    protected abstract void AddCustomFieldModifiers();
    /// <summary>
    /// Each ratio runs the full GetFinalStat pipeline twice and gives 0 when the maximum is 0 or
    /// below. For example, CurrHP 30 with maxhp 120 gives 0.25.
    /// </summary>
    public float HPRatio => GetFinalStat("maxhp") > 0 ? CurrHP / GetFinalStat("maxhp") : 0f;
    public float MPRatio => GetFinalStat("maxmp") > 0 ? CurrMP / GetFinalStat("maxmp") : 0f;

    public virtual IEnumerable<PassiveInstance> GetAllActivePassives() =>
        AllKnownPassives.Values.Where(p => p.isActive);

    public virtual IEnumerable<ActionMember> GetAllActiveActions() =>
        AllKnownActions.Values.Where(a => a.isActive);

    public virtual IEnumerable<ActionMember> GetAllLearnedActions() =>
        AllKnownActions.Values.Where(a => a.learned && !a.isTemporary);

    public virtual IEnumerable<PassiveInstance> GetAllLearnedPassives() =>
        AllKnownPassives.Values.Where(p => p.learned);

    // Statuses not yet consumed (RemainingTurns isn't <= 0).
    public virtual IEnumerable<StatusInstance> GetAllActiveStatuses() =>
        AllStatuses.Values.Where(s => !s.RemainingTurns.HasValue || s.RemainingTurns.Value > 0);

    // True if this unit currently has an active copy of the given status id.
    public bool HasStatus(string statusId) =>
        AllStatuses.Values.Any(inst => inst.Header.Json.id == statusId &&
                                       (!inst.RemainingTurns.HasValue || inst.RemainingTurns.Value > 0));

    // Slot key for an incoming copy: channel(+applier) grouping, or fresh per copy.
    private static int copySerial;
    /// <summary>
    /// Picks the AllStatuses slot. For status "poison", everyCopy gives "poison#copy1", then
    /// "poison#copy2"; perApplier with applier UnitID 3 gives "poison#3"; otherwise "poison".
    /// copySerial is static, so the counter is shared by all members.
    /// </summary>
    private static string StatusKey(StatusHeader header, BattleUnit applier)
    {
        if (header.Json.everyCopy)
            return $"{header.Json.id}#copy{++copySerial}";
        if (header.Json.perApplier && applier != null)
            return $"{header.Json.id}#{applier.UnitID}";
        return header.Json.id;
    }

    // Live copy of this status, preferring one that isn't expiring; across all channels.
    private StatusInstance FindStatus(string statusId)
    {
        // A direct key hit covers the plain-id slot. Otherwise any slot holding that status id is
        // searched, preferring one not yet expiring.
        if (AllStatuses.TryGetValue(statusId, out var byKey))
            return byKey;
        return AllStatuses.Values.FirstOrDefault(s => s.Header.Json.id == statusId && !s.IsExpiring)
               ?? AllStatuses.Values.FirstOrDefault(s => s.Header.Json.id == statusId);
    }

    // Attach a passive to this member. Its onApply hook runs once, on first attach; a passive already carried is not added twice.
    public bool LearnPassive(string passiveId)
    {
        // First sight of this id: the new instance is stored before OnPassiveEquip runs, so the
        // onApply hook already finds it in AllKnownPassives.
        if (!AllKnownPassives.TryGetValue(passiveId, out var instance))
        {
            instance = new PassiveInstance
            {
                passiveId = passiveId,
                learned = true,
                isActive = true,
                Owner = this,
            };
            AllKnownPassives[passiveId] = instance;
            OnPassiveEquip(instance);       // once, on first attach only
            return true;
        }

        // A known but unlearned passive is learned again and reactivated, and its onApply hook
        // runs once more.
        if (!instance.learned)
        {
            instance.learned = true;
            instance.isActive = true;
            if (instance.Owner == null)
                instance.Owner = this;
            OnPassiveEquip(instance);       // once, on first attach only
            return true;
        }

        // Already carried by this member.
        return false;
    }

    // Learn an action for good; a temporary copy becomes permanent.
    public bool LearnActive(string actionId)
    {
        // An id with no entry is only accepted when GameDatabase has its header. An unknown id
        // returns false and stores nothing.
        if (!AllKnownActions.TryGetValue(actionId, out var instance))
        {
            // Untracked action: valid if its header exists.
            var header = GameDatabase.Instance.GetAction(actionId);
            if (header == null)
                return false;

            instance = new ActionMember
            {
                actionId = actionId,
                learned = true,
                isActive = true,
                Source = header,
                Owner = this,
            };
            AllKnownActions[actionId] = instance;
            return true;
        }

        // A temporary copy is made permanent here and returns true. An already permanent, learned
        // action returns false.
        if (!instance.learned || instance.isTemporary)
        {
            instance.learned = true;
            instance.isActive = true;
            instance.isTemporary = false;
            return true;
        }

        // Already learned.
        return false;
    }

    /// <summary>
    /// Keys only by the plain status id, ignoring everyCopy and perApplier. A repeat overwrites the
    /// stored turn count with the new one rather than adding to it.
    /// </summary>
    public void FieldApplyStatus(StatusInstance inst)
    {
        // Field-side equivalent of BattleApplyStatus: a repeat refreshes in place and re-runs no lifecycle hook.
        var header = inst.Header;
        string key = header.Json.id;

        if (AllStatuses.TryGetValue(key, out var existing))
        {
            existing.RemainingTurns = inst.RemainingTurns;
            return;
        }

        inst.Key = key;
        AllStatuses[key] = inst;

        var dv = header?.Table?.Get("onFieldApply");
        if (dv is not null && dv.Type == DataType.Function)
        {
            var statusLua = new StatusLua(inst);

            //fine ill dynamic cast -.-
            UnitMemberLua memberLua = this.IsEnemy() ? new EnemyMemberLua(this) : new PartyMemberLua(this);


            header.Script.Call(dv, statusLua, memberLua);
        }
    }

    /// <summary>
    /// Only the "buff" and "debuff" categories add turn counts on reapply. A null header or Json
    /// gives false.
    /// </summary>
    public static bool StacksOnReapply(StatusHeader header)
    {
        var json = header?.Json;
        return json != null && (json.category == "buff" || json.category == "debuff");
    }

    /// <summary>
    /// Stores the status in this member's AllStatuses and updates this member's ccResist. The order
    /// is guards, copy, diminishing returns, Lua cancel check, replace or stack, store, then hooks
    /// and text.
    /// </summary>
    public IEnumerator BattleApplyStatus(StatusInstance inst, BattleUnit target, BattleUnit applier = null, bool showCombatText = true)
    {
        if (inst == null || target == null)
            yield break;
        if (!target.IsAlive())
            yield break;

        // Units out of the battle or hidden from targeting take no new statuses.
        if (target.IsRemovedFromBattle || target.member.GetAllActiveStatuses().Any(s =>
                s.battleVariables.TryGetValue("hide_targeting", out var hidden) && hidden.CastToBool()))
            yield break;

        // With no applier the target counts as its own applier, so SentStatuses and the hooks
        // always get a unit.
        if (applier == null)
            applier = target;

        // Every application works on its own copy.
        var source = inst;
        // Only the turn count and ExactTurns carry over from the caller's instance. The caller's
        // object is never stored, so it can be reused for the next target.
        inst = new StatusInstance(source.Header)
        {
            RemainingTurns = source.RemainingTurns,
            ExactTurns = source.ExactTurns,
            Applier = applier,
            Target = target,
        };

        // Remembers the resistance from before scaling, so a cancel by the Lua hook can undo the
        // update.
        bool hadResist = ccResist.TryGetValue(inst.Header.Json.id, out var priorResist);
        bool drScaled = false;
        // Only a positive, finite turn count is scaled. A status with no RemainingTurns never
        // builds up resistance.
        if (ApplyCCDiminishingReturns && inst.RemainingTurns.HasValue && inst.RemainingTurns.Value > 0
            && StatusUsesDiminishingReturns(inst.Header.Json.id))
        {
            int turns = ApplyDiminishingReturnsScaling(inst.Header.Json.id, inst.RemainingTurns.Value);
            // When scaling reaches zero turns the status counts as resisted. The resistance
            // written by ApplyDiminishingReturnsScaling is kept in this case.
            if (turns <= 0)
            {
                BattleLog.StatusResisted(inst, target);
                yield return LuaHookDispatcher.Run("onImmunity", new object[] { target, applier, inst });
                yield break;
            }
            inst.RemainingTurns = turns;
            drScaled = true;
        }

        // The hook reports through a callback. If the callback has not fired when the hook
        // coroutine ends, WaitUntil holds the application until it does.
        bool cancel = false;
        bool done = false;
        yield return LuaHookDispatcher.BeforeApplyStatus(new BattleUnitLua(applier), new BattleUnitLua(target), inst, r =>
        {
            cancel = r;
            done = true;
        });
        if (!done)
            yield return new WaitUntil(() => done);

        if (cancel)
        {
            // Puts ccResist back to how it was, removing the entry if there was none, so a
            // cancelled application builds no resistance.
            if (drScaled)
            {
                if (hadResist) ccResist[inst.Header.Json.id] = priorResist;
                else ccResist.Remove(inst.Header.Json.id);
            }
            BattleLog.StatusResisted(inst, target);
            yield return LuaHookDispatcher.Run("onImmunity", new object[] { target, applier, inst });
            yield break;
        }

        var header = inst.Header;
        inst.Key = StatusKey(header, applier);
        bool refreshed = false;

        // The old copy leaves its applier's SentStatuses even when it is already expiring. An
        // expiring copy is neither stacked nor removed here; the new one simply takes the slot.
        if (AllStatuses.TryGetValue(inst.Key, out var existing))
        {
            existing.Applier?.SentStatuses.Remove(existing);
            if (!existing.IsExpiring)
            {
                // Stacking example: an existing "buff" with 2 turns and a new application of 3
                // gives 5, with ReplacedStacks 2. A category that does not stack, or ExactTurns,
                // keeps the new 3.
                inst.ReplacedStacks = existing.RemainingTurns.GetValueOrDefault();
                if (!inst.ExactTurns && StacksOnReapply(header)
                    && inst.RemainingTurns.GetValueOrDefault() > 0 && existing.RemainingTurns.GetValueOrDefault() > 0)
                    inst.RemainingTurns += existing.RemainingTurns.Value;

                refreshed = true;
                BattleLog.QuietRemoval(existing);
                // Removal finishes before the new instance is stored. Its identity check therefore
                // removes only the old copy. The Refreshed reason skips onAppliedStatusEnd, and
                // the false flag hides the removal text.
                yield return BattleRemoveStatus(existing, target, false, false, StatusEndReason.Refreshed);
            }
        }

        AllStatuses[inst.Key] = inst;
        BattleLog.StatusApplied(inst, target, applier, refreshed);
        MetaProgression.OnStatusApplied(inst, target, applier);
        EpithetTracker.OnStatusApplied(inst, target, applier);
        // Lets BattleRemoveStatus and later refreshes take the instance back out of the applier's
        // list.
        applier.SentStatuses.Add(inst);

        // Only a status flagged for diminishing returns, sent by a party unit onto an enemy,
        // counts as crowd control for the tip.
        if (target.IsEnemy && !applier.IsEnemy && header.Json.usesDiminishingReturns)
            TutorialTips.OnCrowdControlLanded();

        yield return LuaHookDispatcher.Run("onBattleApplyStatus", new object[] { applier, target, inst });

        // The text needs the status's showCombatText flag, the caller's flag, a live HUD and a
        // non-empty display name.
        if (showCombatText && header.Json.showCombatText && BattleHud.Current != null && !string.IsNullOrEmpty(header.Json.displayName))
            yield return BattleHud.Current.ShowCombatNumberTextBlocking(target, header.Json.displayName.ToUpper());
    }

    /// <summary>
    /// Resolves the id through FindStatus, so it removes a copy from any channel and prefers one
    /// that is not expiring.
    /// </summary>
    public IEnumerator BattleRemoveStatus(string statusId, BattleUnit target, bool ignoreExpiringFlag = false, bool showCombatText = true, StatusEndReason reason = StatusEndReason.Removed)
    {
        if (string.IsNullOrEmpty(statusId) || target == null)
            yield break;

        var inst = FindStatus(statusId);
        if (inst == null)
            yield break;

        yield return BattleRemoveStatus(inst, target, ignoreExpiringFlag, showCombatText, reason);
    }

    public IEnumerator BattleRemoveStatus(StatusInstance inst, BattleUnit target, bool ignoreExpiringFlag = false, bool showCombatText = true, StatusEndReason reason = StatusEndReason.Removed)
    {
        if (inst == null || target == null)
            yield break;

        // An instance with no Key is looked up under its plain status id.
        string key = inst.Key ?? inst.Header.Json.id;
        // A stale instance no longer in its slot is ignored, so removing an old copy cannot drop a
        // newer one under the same key.
        if (!AllStatuses.TryGetValue(key, out var current) || !ReferenceEquals(current, inst))
            yield break;
        // A copy already being removed is skipped unless the caller forces it.
        if (inst.IsExpiring && !ignoreExpiringFlag)
            yield break;

        // Marked before the hook runs, so a removal started from inside onStatusExpire returns
        // early instead of running twice.
        inst.IsExpiring = true;
        yield return LuaHookDispatcher.Run("onStatusExpire", new object[] { target, inst });

        // A hook may have replaced the slot meanwhile.
        if (AllStatuses.TryGetValue(key, out current) && ReferenceEquals(current, inst))
            AllStatuses.Remove(key);

        BattleLog.StatusRemoved(inst, target);
        inst.Applier?.SentStatuses.Remove(inst);

        // Maps the reason to the string given to the applier's hook: Expired gives "expired",
        // Death gives "death", and any other reason except Refreshed and BattleEnd gives
        // "removed".
        if (inst.Applier != null && reason != StatusEndReason.Refreshed && reason != StatusEndReason.BattleEnd)
        {
            string why = reason == StatusEndReason.Expired ? "expired"
                       : reason == StatusEndReason.Death ? "death"
                       : "removed";
            yield return LuaHookDispatcher.Run("onAppliedStatusEnd", new object[] { inst.Applier, target, inst, why });
        }

        // Only party units go back to the idle pose, and only when BattleStage has a view for
        // them.
        if (!target.IsEnemy)
            BattleStage.ViewFor(target)?.PlayIdlePose();

        if (showCombatText && inst.Header.Json.showCombatText && !string.IsNullOrEmpty(inst.Header.Json.displayName) && BattleHud.Current != null)
            yield return BattleHud.Current.ShowCombatNumberTextBlocking(target, "-" + inst.Header.Json.displayName.ToUpper(), new Color(1f, 0.4f, 0.8f, 1f));
    }

    /// <summary>
    /// Does nothing when the header, its table or an onApply function is missing. The hook receives
    /// only the passive wrapper.
    /// </summary>
    public void OnPassiveEquip(PassiveInstance instance)
    {
        var header = instance.GetHeader();
        var dv = header?.Table?.Get("onApply");
        if (dv is not null && dv.Type == DataType.Function)
        {
            var passiveLua = new PassiveLua(instance);
            header.Script.Call(dv, passiveLua);
        }
    }

    public void OnPassiveUnapply(PassiveInstance instance)
    {
        var header = instance.GetHeader();
        var dv = header?.Table?.Get("onUnapply");
        if (dv is not null && dv.Type == DataType.Function)
        {
            var passiveLua = new PassiveLua(instance);
            header.Script.Call(dv, passiveLua);
        }
    }

    /// <summary>
    /// Synchronous field-side removal. Unlike BattleRemoveStatus, the slot is removed before the
    /// onExpire hook runs.
    /// </summary>
    public void RemoveStatus(string statusId)
    {
        var inst = FindStatus(statusId);
        if (inst == null) return;

        // mirror BattleRemoveStatus
        if (inst.IsExpiring) return;
        inst.IsExpiring = true;

        AllStatuses.Remove(inst.Key ?? statusId);

        var header = inst.Header;
        var dv = header?.Table?.Get("onExpire");
        if (dv is not null && dv.Type == DataType.Function)
        {
            var statusLua = new StatusLua(inst);
            header.Script.Call(dv, statusLua);
        }

        inst.Applier?.SentStatuses.Remove(inst);
    }

    /// <summary>
    /// Reads the flag from the database entry for the id, not from the instance's own header.
    /// </summary>
    private static bool StatusUsesDiminishingReturns(string id)
    {
        var header = GameDatabase.Instance.GetStatus(id);
        return header != null && header.Json.usesDiminishingReturns;
    }

    /// <summary>
    /// Resistance starts at 1 when there is no entry. The Lua rule returns the new turn count and
    /// the new resistance, and the resistance is stored on every call.
    /// </summary>
    private int ApplyDiminishingReturnsScaling(string id, int baseTurns)
    {
        float resistance = 1f;
        if (ccResist.TryGetValue(id, out var r))
            resistance = r;

        var result = LuaCombatRules.ApplyCrowdControlScaling(this, id, baseTurns, resistance);
        ccResist[id] = result.Item2;
        return result.Item1;
    }

    public void setCurrHP(float value) { CurrHP = value; }
    public void setCurrMP(float value) { CurrMP = value; }
    public float getCurrHP() { return CurrHP; }

    public float getCurrMP() { return CurrMP; }

    /// <summary>
    /// Initialization runs first so a later InitializeStats cannot overwrite this value from an old
    /// list. The value is clamped when the core stat defines a range. Derived stats are not
    /// recomputed here.
    /// </summary>
    public void SetBaseStat(string key, float value)
    {
        EnsureStatsInitialized();
        key = key.ToLowerInvariant();

        var j = GameDatabase.Instance?.GetCoreStat(key);
        if (j != null) value = Mathf.Clamp(value, j.min, j.max);

        if (baseStatDict.ContainsKey(key))
        {
            baseStatDict[key] = value;
            var entry = baseStatList.Find(e => e.Key.ToLowerInvariant() == key);
            if (entry != null) entry.Value = value;
        }
        else
        {
            baseStatDict[key] = value;
            baseStatList.Add(new StatEntry { Key = key, Value = value });
        }
    }

    /// <summary>
    /// No initialization and no clamping happen here. Enemies set their derived stats only this
    /// way.
    /// </summary>
    public void SetDerivedStat(string key, float value)
    {
        key = key.ToLowerInvariant();
        derivedStatDict[key] = value;
    }

    /// <summary>
    /// Unknown keys read as 0, as they do in GetDerivedStat.
    /// </summary>
    public float GetBaseStat(string key)
    {
        EnsureStatsInitialized();
        return baseStatDict.TryGetValue(key.ToLowerInvariant(), out var value) ? value : 0;
    }
    public float GetDerivedStat(string key)
    {
        EnsureStatsInitialized();
        return derivedStatDict.TryGetValue(key.ToLowerInvariant(), out var value) ? value : 0;
    }

    /// <summary>
    /// Does not initialize stats, so it returns 0 for every key until RecalculateDerivedStats has
    /// run.
    /// </summary>
    public float GetCachedFinalStat(string key)
    {
        key = key.ToLowerInvariant();
        return cachedFinalStats.TryGetValue(key, out var value) ? value : 0;
    }

    /// <summary>
    /// Works as (evaluated + flat) × (1 + summed percent) × product of multipliers, then clamps.
    /// For example, evaluated 100, flat +20, percents 0.1 and 0.15, and multiplier 1.5 give 120 ×
    /// 1.25 × 1.5 = 225.
    /// </summary>
    public virtual float GetFinalStat(string stat)
    {
        stat = LuaCombatRules.LowerStatId(stat);
        float total = LuaCombatRules.EvaluateStat(this, stat);
        float flatBonus = 0;
        float percentBonus = 0f;
        float multiplier = 1f;

        // Always pull live: passives and statuses recompute each query. Modifiers from
        // sources that live on the member (equipped gear) come through fieldModifiers.
        foreach (var mod in fieldModifiers)
        {
            if (!mod.StatId.Equals(stat, StringComparison.OrdinalIgnoreCase))
                continue;

            if (mod.Type == StatModifierType.Flat)
                flatBonus += mod.Value;
            else if (mod.Type == StatModifierType.Percent)
                percentBonus += mod.Value;
            else if (mod.Type == StatModifierType.Multiplier)
                multiplier *= mod.Value;
        }

        // Passive modifiers are used as returned for this stat, with no StatId filter here.
        foreach (var mod in PassiveDatabase.GetDynamicStatModifiers(this, stat))
        {
            if (mod.Type == StatModifierType.Flat)
                flatBonus += mod.Value;
            else if (mod.Type == StatModifierType.Percent)
                percentBonus += mod.Value;
            else if (mod.Type == StatModifierType.Multiplier)
                multiplier *= mod.Value;
        }

        foreach (var mod in StatusDatabase.GetStatusDynamicStatModifiers(this, stat))
        {
            // Status modifiers must match the lowered stat id exactly; fieldModifiers above match
            // ignoring case.
            if (mod.StatId != stat) continue;
            if (mod.Type == StatModifierType.Flat)
                flatBonus += mod.Value;
            else if (mod.Type == StatModifierType.Percent)
                percentBonus += mod.Value;
            else if (mod.Type == StatModifierType.Multiplier)
                multiplier *= mod.Value;
        }

        float finalValue = (total + flatBonus) * (1f + percentBonus) * multiplier;
        return LuaCombatRules.ClampToStatRange(stat, finalValue);
    }

    /// <summary>
    /// Rebuilds the cached derived stats from formulas plus this member's own Flat and Percent
    /// modifiers. Multipliers, passives and statuses do not enter the cache.
    /// </summary>
    public void RecalculateDerivedStats()
    {
        // Enemies keep the derived stats set from their data.
        if (IsEnemy())
            return;

        derivedStatDict.Clear();
        fieldModifiers.Clear();
        cachedFinalStats.Clear();

        // Collect this member's own modifiers first (gear), then every *derived* stat from its formula.
        AddCustomFieldModifiers();

        // For example, an evaluated 50 with flat +10 and percent 0.2 caches 72, clamped to the
        // definition's min and max.
        foreach (var def in GameDatabase.Instance.DerivedStatDb.All)
        {
            var key = def.id.ToLowerInvariant();                          // formulas reference stats by lowercase id
            float evaluated = LuaCombatRules.EvaluateStat(this, key);
            float flatBonus = 0f;
            float percentBonus = 0f;

            foreach (var mod in fieldModifiers)
            {
                if (!mod.StatId.Equals(key, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (mod.Type == StatModifierType.Flat) flatBonus += mod.Value;
                else if (mod.Type == StatModifierType.Percent) percentBonus += mod.Value;
            }

            float final = Mathf.Clamp((evaluated + flatBonus) * (1f + percentBonus), def.min, def.max);
            cachedFinalStats[key] = final;
        }

        // Keep derivedStatDict in sync as the materialized cache (serialized, fast to read).
        foreach (var kvp in cachedFinalStats)
            derivedStatDict[kvp.Key] = kvp.Value;

        // The caps use the live GetFinalStat, including passives and statuses. HP and MP are only
        // lowered here, never raised.
        float maxHp = GetFinalStat("maxhp");
        float maxMp = GetFinalStat("maxmp");

        if (CurrHP > maxHp)
            CurrHP = maxHp;

        if (CurrMP > maxMp)
            CurrMP = maxMp;
    }

    /// <summary>
    /// The flag is set before InitializeStats runs. Any GetBaseStat or GetDerivedStat call made
    /// during it then returns at once instead of starting initialization again.
    /// </summary>
    private void EnsureStatsInitialized()
    {
        if (statsInitialized) return;
        statsInitialized = true;
        InitializeStats();
    }

    /// <summary>
    /// Rebuilds baseStatDict from the list with lowercase keys, so a later entry with the same key
    /// wins. It then recomputes derived stats.
    /// </summary>
    public void InitializeStats()
    {
        baseStatDict = new Dictionary<string, float>();
        foreach (var entry in this.baseStatList)
            baseStatDict[entry.Key.ToLowerInvariant()] = entry.Value;

        RecalculateDerivedStats();
    }
}

/// <summary>
/// Enemy member built from an EnemyHeader. It adds no field modifiers, and its derived stats come
/// from data rather than formulas.
/// </summary>
[Serializable]
public class EnemyMember : BaseMember
{
    public string EnemyID;
    public EnemyHeader enemyHeader;

    // Names of the Lua hooks registered for this enemy.
    private HashSet<string> registeredLuaHooks = new HashSet<string>();

    public EnemyMember()
    {
        Position = new BattlePosition(Side.Enemy, 0, 0);
    }

    protected override void AddCustomFieldModifiers()
    {
    }

    /// <summary>
    /// Order matters: passives first, then derived-stat defaults and overrides, then
    /// InitializeStats. Because IsEnemy is true, RecalculateDerivedStats leaves those values alone.
    /// HP and MP then start full.
    /// </summary>
    public void InitializeFromHeader(EnemyHeader def)
    {
        EnemyID = def.Json.id;
        Name = def.Json.displayName;
        enemyHeader = def;

        // Clearing first means each listed passive is learned fresh and runs its onApply hook.
        AllKnownPassives.Clear();

        if (def.Json.passives != null)
        {
            foreach (var pid in def.Json.passives)
            {
                if (!string.IsNullOrWhiteSpace(pid))
                    LearnPassive(pid.Trim());
            }
        }

        // Non-zero default values are the baseline; each enemy's "derivedStats" entries override on top.
        foreach (var d in GameDatabase.Instance.DerivedStatDb.All)
            if (d.defaultValue != 0f)
                SetDerivedStat(d.id, d.defaultValue);
        // Header entries override the defaults, but only for ids DerivedStatDb knows. Other keys
        // are ignored.
        var dsDict = def.Json.derivedStats;
        if (dsDict != null)
        {
            foreach (var kvp in dsDict)
            {
                var key = kvp.Key;
                if (GameDatabase.Instance.DerivedStatDb.Contains(key))
                    SetDerivedStat(key, kvp.Value);
            }
        }

        InitializeStats();
        CurrHP = GetFinalStat("maxhp");
        CurrMP = GetFinalStat("maxmp");
    }

    public override bool IsEnemy()
    {
        return true;
    }

    /// <summary>
    /// Names are lowercased on both registration and lookup, so hook checks ignore case.
    /// </summary>
    public void RegisterLuaHook(string hookName)
    {
        if (!string.IsNullOrEmpty(hookName))
            registeredLuaHooks.Add(hookName.ToLowerInvariant());
    }

    public bool IsHookRegistered(string hookName)
    {
        return registeredLuaHooks.Contains(hookName.ToLowerInvariant());
    }

    // Live lookup from the enemy's script table.
    public DynValue GetHookFunction(string hookName) => enemyHeader?.Table?.Get(hookName);
}


// Rules for character names, shared by naming a character and the in-game rename. Plain letters, digits, spaces and
// a few punctuation marks: nothing else.
public static class MemberNames
{
    /// <summary>
    /// Clean cuts longer names to this many characters.
    /// </summary>
    public const int MaxLength = 8;
    public const string Symbols = "'-.";

    /// <summary>
    /// Only ASCII letters and digits count, so accented letters are dropped.
    /// </summary>
    public static bool IsAllowed(char c)
        => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
            || c == ' ' || Symbols.IndexOf(c) >= 0;

    // Scrub a raw input down to an allowed name.
    public static string Clean(string raw)
    {
        // Example: "  Ann\t\tMarie!! " gives "Ann Marie". That is 9 characters, so it is cut to
        // "Ann Mari". A cut that ends on a space, such as "Abcdefg hij", gives "Abcdefg".
        if (string.IsNullOrEmpty(raw)) return string.Empty;

        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (char ch in raw)
        {
            char c = char.IsWhiteSpace(ch) ? ' ' : ch;       // tabs and newlines read as plain spaces
            if (!IsAllowed(c)) continue;
            // Skips leading spaces and repeats. A dropped character between two spaces still
            // leaves a single space, so "a ! b" gives "a b".
            if (c == ' ' && (sb.Length == 0 || sb[sb.Length - 1] == ' ')) continue;  // one space between words
            sb.Append(c);
        }

        var name = sb.ToString().Trim();
        return name.Length > MaxLength ? name.Substring(0, MaxLength).TrimEnd() : name;
    }

    // Is this string safe to hand to a name field without changing it?
    public static bool IsValid(string name) => !string.IsNullOrEmpty(name) && Clean(name) == name;

    // Rename a party member mid-run and write the new name to the save right away. True is a rename that was kept.
    public static bool Rename(PartyMember member, string raw)
    {
        // A null or empty input, or one that cleans to nothing, returns false and leaves the name
        // unchanged.
        string name = Clean(raw);
        if (member == null || name.Length == 0) return false;
        // An unchanged name counts as kept without writing the save.
        if (name == member.Name) return true;

        string before = member.Name;
        // The new name is set before saving, so it stays on the member even if saving fails.
        member.Name = name;
        Persist(member, before);
        return true;
    }

    /// <summary>
    /// Does nothing outside a started run. It does a full save when the map player exists and is
    /// unlocked. Otherwise it patches the save on disk by old name and party index, with -1 when
    /// the member is not in the party.
    /// </summary>
    private static void Persist(PartyMember member, string before)
    {
        var state = ExpeditionState.Instance;
        if (state == null || state.currentSlayMap == null) return;   // only a started run has a save to update
        try
        {
            var player = Map.MapPlayerTracker.Instance;
            if (player != null && !player.Locked)
            {
                // The map player is free to move: a full save writes the new name out.
                RunSaveService.Save();
                return;
            }

            int index = state.party?.PartyMembers?.IndexOf(member) ?? -1;
            // A false result only logs, and the next autosave carries the new name.
            if (!RunSaveService.RenameInSave(before, member.Name, index))
                Debug.Log($"[MemberNames] {before} isn't in the save on disk yet; the next autosave names them {member.Name}.");
        }
        catch (Exception e)
        {
            // The new name stays on the member for this session either way.
            Debug.LogError($"[MemberNames] Saving {before}'s new name {member.Name} failed.");
            Debug.LogException(e);
        }
    }
}
