/*
 * Holds one combatant's battle state around the BaseMember it wraps: current HP and MP, barrier,
 * charging and removal flags, grid position, runtime action instances, infusions and battle-only
 * stat modifiers. Final stats are recomputed on every read by GetFinalStat, which stacks field,
 * passive, battle and status modifiers on a Lua-scripted base, so MaxHP, MaxMP and Speed follow
 * the current modifier set. A strike is opened by BattleAttack on the attacker, which stores the
 * shared result on the defender; the defender's RollDodge and BattleDamage then read that stored
 * result. Clone makes preview copies that point back to their source through UnpreviewedUnit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

[System.Serializable]
public abstract class BattleUnit
{
    /// <summary>
    /// Shared reference to the persistent character; known actions, field modifiers and active
    /// statuses are read through it.
    /// </summary>
    public BaseMember member;

    public string UnitName;
    public float CurrHP;
    public float CurrMP;
    public float HPBeforeLastHit;
    public ActionInstance QueuedAction;

    public float Rp;
    public float Cp;
    /// <summary>
    /// Absorbs damage ahead of HP in TakeDamage; a value below 1 is dropped to 0 by TrimBarrier.
    /// </summary>
    public float barrier;

    /// <summary>
    /// Running total of HP taken away by TakeDamage only; heals and setCurrHP never change it.
    /// </summary>
    public float HPLostToDamage { get; private set; }
    public bool HasDied { get; set; }
    public int TurnNumber { get; private set; }
    /// <summary>
    /// Action being charged; non-null means IsCharging. BeginCasting and ForceStartAction set it,
    /// CancelCasting and MarkRemovedFromBattle clear it.
    /// </summary>
    public ActionInstance PendingCharge;

    public bool IsCharging => PendingCharge != null;
    public bool IsRemovedFromBattle { get; private set; }
    public bool IsOffStage { get; private set; }

    public void MarkOffStage() => IsOffStage = true;
    public void MarkOnStage() => IsOffStage = false;
    public bool HasRemains { get; private set; }
    /// <summary>
    /// Grid slot where remains were laid; HasRemains and RemainsSlot are set by separate calls, and
    /// ClearRemains resets both together.
    /// </summary>
    public (int Row, int Column)? RemainsSlot { get; private set; }

    public void LeaveRemains() => HasRemains = true;
    public void LayRemains(int row, int column) => RemainsSlot = (row, column);

    public void ClearRemains()
    {
        HasRemains = false;
        RemainsSlot = null;
    }

    public bool IsDefending;
    public bool IsStalling;

    public BattlePosition Position;
    /// <summary>
    /// Clone sets this to the unit it was copied from.
    /// </summary>
    public BattleUnit UnpreviewedUnit;
    internal bool InfusionProcActive;

    public float MaxHP => GetFinalStat("maxhp");
    public float MaxMP => GetFinalStat("maxmp");
    public float Speed => GetFinalStat("speed");
    public bool IsEnemy => member.IsEnemy();

    /// <summary>
    /// Unit-level view of known actions, filled lazily from the member's AllKnownActions or the
    /// database by GetOrCreateActionInstance and AddTemporaryAction.
    /// </summary>
    public Dictionary<string, ActionMember> AllKnownActions { get; private set; } =
        new Dictionary<string, ActionMember>();

    /// <summary>
    /// One runtime instance per action id; persistent variables are copied in on creation and
    /// written back to the member by RemoveTemporaryAction.
    /// </summary>
    public Dictionary<string, ActionInstance> ActiveActions { get; private set; } =
        new Dictionary<string, ActionInstance>();

    public Dictionary<string, ActionInstance> StandIns { get; } = new Dictionary<string, ActionInstance>();
    public List<StatusInstance> SentStatuses { get; } = new List<StatusInstance>();

    public List<StatModifier> battleModifiers = new List<StatModifier>();
    /// <summary>
    /// Stat values captured when the unit is built, stored under lower-case keys; the comparer also
    /// ignores case on lookup.
    /// </summary>
    private readonly Dictionary<string, float> battleStartStatSnapshot = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);

    private List<ActionHeader> infusions = new List<ActionHeader>();
    /// <summary>
    /// Action ids granted on-hit for this battle; the case-insensitive set keeps a single copy of
    /// each id whatever its casing.
    /// </summary>
    private readonly HashSet<string> battleChanceOnHitActionIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    public BattleUnit(BaseMember member)
    {
        this.member = member;
        UnitName = member.Name;
        // Taken at construction, before any battle modifier has been added to this unit.
        CaptureBattleStartStatSnapshot();
    }

    private void CaptureBattleStartStatSnapshot()
    {
        // Without a database nothing is cached now; GetBattleStartStat then caches each stat on
        // its first read instead.
        if (GameDatabase.Instance == null)
            return;

        foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
            CacheBattleStartStat(stat.id);

        foreach (var stat in GameDatabase.Instance.DerivedStatDb.All)
            CacheBattleStartStat(stat.id);

        // Added by name as well; if a stat list already cached them, the ContainsKey check keeps
        // that first value.
        CacheBattleStartStat("maxhp");
        CacheBattleStartStat("maxmp");
    }

    private void CacheBattleStartStat(string stat)
    {
        if (string.IsNullOrEmpty(stat))
            return;

        string lower = stat.ToLowerInvariant();
        // First capture wins; a later call for the same id never overwrites it.
        if (!battleStartStatSnapshot.ContainsKey(lower))
            battleStartStatSnapshot[lower] = member.GetFinalStat(lower);
    }

    public float GetBattleStartStat(string stat)
    {
        if (string.IsNullOrEmpty(stat))
            return 0f;

        string lower = stat.ToLowerInvariant();
        // A stat not captured at construction is read from the member now and cached, so its value
        // is fixed from this first read rather than from battle start.
        if (!battleStartStatSnapshot.TryGetValue(lower, out float value))
        {
            value = member.GetFinalStat(lower);
            battleStartStatSnapshot[lower] = value;
        }

        return value;
    }

    public bool isCritical()
    {
        // Strictly between 0 and a third of max HP; e.g. with MaxHP 90, HP 29 is critical while HP
        // 30 or 0 is not.
        if (CurrHP > 0 && CurrHP < MaxHP/3)
            return true;
        return false;
    }

    public void AddBattleModifier(string stat, float value, StatModifierType type, string source)
    {
        // A zero value would change nothing, so it returns before touching the list or HP and MP.
        if (string.IsNullOrEmpty(stat) || value == 0f)
            return;

        // Stored lower-case because GetFinalStat matches battle modifiers with a case-sensitive
        // comparison.
        stat = stat.ToLowerInvariant();
        // Maxima before the change, compared below to see whether max HP or MP grew.
        float oldMaxHp = MaxHP;
        float oldMaxMp = MaxMP;

        // At most one entry per stat, type and source: a repeat adds into the existing entry, and
        // an entry whose sum comes to about zero is dropped.
        var existing = battleModifiers.Find(mod => mod.StatId == stat && mod.Type == type && mod.Source == source);
        if (existing != null)
        {
            existing.Value += value;
            if (Mathf.Approximately(existing.Value, 0f))
                battleModifiers.Remove(existing);
        }
        else
        {
            battleModifiers.Add(new StatModifier(stat, value, type, source));
        }

        float newMaxHp = MaxHP;
        float newMaxMp = MaxMP;

        // Every link of the settings chain is null-checked; any missing link means current HP and
        // MP are only capped, never raised.
        bool scaleCurrentHpMp = MasterSettings.Instance != null
            && MasterSettings.Instance.gameBalance != null
            && MasterSettings.Instance.gameBalance.generalBalance != null
            && MasterSettings.Instance.gameBalance.generalBalance.battleStatUpsAffectCurrentHpMp;

        // Raised by the amount max grew; e.g. max HP 100 to 120 with HP 50 gives 70, capped at the
        // new max. A drop in max is handled only by the cap that follows.
        if (newMaxHp > oldMaxHp && scaleCurrentHpMp)
            CurrHP = Mathf.Min(newMaxHp, CurrHP + (newMaxHp - oldMaxHp));
        if (CurrHP > newMaxHp)
            CurrHP = newMaxHp;
        if (newMaxMp > oldMaxMp && scaleCurrentHpMp)
            CurrMP = Mathf.Min(newMaxMp, CurrMP + (newMaxMp - oldMaxMp));
        if (CurrMP > newMaxMp)
            CurrMP = newMaxMp;
    }

    public bool RemoveBattleModifier(string stat, StatModifierType type, string source)
    {
        if (string.IsNullOrEmpty(stat))
            return false;

        stat = stat.ToLowerInvariant();
        float oldMaxHp = MaxHP;
        float oldMaxMp = MaxMP;

        // Needs the exact stat, type and source triple; a modifier differing in any of them is
        // left alone and false is returned.
        var existing = battleModifiers.Find(mod => mod.StatId == stat && mod.Type == type && mod.Source == source);
        if (existing == null)
            return false;

        // After removal current HP and MP are only capped to the new maxima, never raised back.
        battleModifiers.Remove(existing);
        float newMaxHp = MaxHP;
        float newMaxMp = MaxMP;
        if (CurrHP > newMaxHp)
            CurrHP = newMaxHp;
        if (CurrMP > newMaxMp)
            CurrMP = newMaxMp;
        return true;
    }

    public ActionInstance GetOrCreateActionInstance(string actionId)
    {
        // An existing runtime instance is reused with its current persistent variables.
        if (ActiveActions.ContainsKey(actionId))
            return ActiveActions[actionId];

        // Lookup order is this unit's known actions, then the member's, then the database; a
        // database hit is stored on the member as learned and active so later lookups find it
        // there.
        if (!AllKnownActions.TryGetValue(actionId, out var member))
        {
            if (!this.member.AllKnownActions.TryGetValue(actionId, out member))
            {
                var ah = GameDatabase.Instance.GetAction(actionId);
                if (ah == null)
                {
                    Debug.LogError($"[BattleUnit] Action '{actionId}' not found in database.");
                    return null;
                }

                member = new ActionMember { actionId = actionId, learned = true, isActive = true, Source = ah, Owner = this.member };
                this.member.AllKnownActions[actionId] = member;
            }

            AllKnownActions[actionId] = member;
        }

        ActionInstance runtimeAction = new ActionInstance
        {
            member = member,
            caster = this
        };

        // Seeds the new instance with the member's stored variables; RemoveTemporaryAction copies
        // them back.
        foreach (var kv in member.persistentVariables)
            runtimeAction.persistentVariables[kv.Key] = kv.Value;

        ActiveActions[actionId] = runtimeAction;
        return runtimeAction;
    }

    public ActionInstance AddTemporaryAction(string actionId)
    {
        // An unknown id gives a null header, and the overload then returns null.
        var header = GameDatabase.Instance.GetAction(actionId);
        return AddTemporaryAction(header);
    }

    public ActionInstance AddTemporaryAction(ActionHeader header)
    {
        if (header == null)
            return null;

        string actionId = header.Json.id;
        // An action that is already active is returned as it is, only reactivated on its member
        // and given this header if it had no source.
        if (ActiveActions.TryGetValue(actionId, out var existingRuntime))
        {
            var existingMember = existingRuntime.member;
            if (existingMember != null)
            {
                existingMember.isActive = true;
                if (existingMember.Source == null)
                    existingMember.Source = header;
            }

            return existingRuntime;
        }

        // Actions the member doesn't know are added to it marked temporary, so
        // RemoveTemporaryAction can deactivate them later; known ones are only reactivated.
        if (!member.AllKnownActions.TryGetValue(actionId, out var actionMember))
        {
            actionMember = new ActionMember
            {
                actionId = actionId,
                learned = true,
                isActive = true,
                isTemporary = true,
                Source = header,
                Owner = member
            };

            member.AllKnownActions[actionId] = actionMember;
        }
        else
        {
            actionMember.isActive = true;
            if (actionMember.Source == null)
                actionMember.Source = header;
        }

        AllKnownActions[actionId] = actionMember;
        // The member is now in AllKnownActions, so this builds the runtime instance without a
        // database lookup.
        return GetOrCreateActionInstance(actionId);
    }

    public bool RemoveTemporaryAction(string actionId)
    {
        // Accepts any active action id, not only temporary ones.
        if (!ActiveActions.TryGetValue(actionId, out var runtimeAction))
            return false;

        // Writes the instance's variables back to the member's entry so a later
        // GetOrCreateActionInstance starts from them; only entries marked temporary are
        // deactivated.
        if (member.AllKnownActions.TryGetValue(actionId, out var persistentMember))
        {
            foreach (var kv in runtimeAction.persistentVariables)
                persistentMember.persistentVariables[kv.Key] = kv.Value;

            if (persistentMember.isTemporary)
                persistentMember.isActive = false;
        }

        ActiveActions.Remove(actionId);
        // The result reflects the AllKnownActions removal, so it is false when the action was
        // active but absent from that dictionary.
        return AllKnownActions.Remove(actionId);
    }

    public void ForceStartAction(ActionInstance action)
    {
        // Same as BeginCasting, but also drops stalling and defending and logs the charge start.
        PendingCharge = action;
        Cp = 0;
        Rp = 0;
        IsStalling = false;
        IsDefending = false;
        BattleLog.ChargeStarted(action);
    }

    public void setCurrHP(float value)
    {
        CurrHP = value;
    }

    public void SetPosition(Side side, int row, int column, float customWorldX = float.MinValue,
        float customWorldY = float.MinValue)
    {
        Position = new BattlePosition(side, row, column, customWorldX, customWorldY);
    }

    public void SwitchRow()
    {
        if (Position != null && Position.Side == Side.Player)
        {
            // Toggles between rows 0 and 1, and any other row becomes 0; enemy-side positions are
            // never changed.
            Position.Row = Position.Row == 0 ? 1 : 0;
        }
    }
    
    public int UnitID { get; private set; }
    /// <summary>
    /// Static, so one counter numbers units across all instances; IDs are unique only between calls
    /// to ResetIDCounter.
    /// </summary>
    private static int idCounter = 0;
    
    public void InitializeID()
    {
        // Post-increment: the first unit initialized after a reset gets 0.
        UnitID = idCounter++;
    }
    
    public static void ResetIDCounter()
    {
        idCounter = 0;
    }

    public void BeginCasting(ActionInstance action)
    {
        PendingCharge = action;
        Cp = 0;
        Rp = 0;
    }

    public void MarkRemovedFromBattle()
    {
        // Repeat calls return early and leave current state untouched.
        if (IsRemovedFromBattle)
            return;

        IsRemovedFromBattle = true;
        PendingCharge = null;
        QueuedAction = null;
        Rp = 0;
        Cp = 0;
        IsStalling = false;
        IsDefending = false;
    }

    public void ResetRemovalState()
    {
        // Only the flag is restored; the charge, queued action and stances cleared on removal stay
        // cleared.
        IsRemovedFromBattle = false;
    }

    public void IncrementTurn()
    {
        TurnNumber++;
    }

    public void ResetTurnNumber()
    {
        TurnNumber = 0;
    }


    public void CancelCasting()
    {
        PendingCharge = null;
        Cp = 0;
        Rp = 0;
    }


    public void AddInfusion(ActionHeader header)
    {
        if (header == null) return;
        // Duplicates are kept, so a header added twice lists its id twice in
        // GetChanceOnHitActionIds.
        infusions.Add(header);
    }

    public void SetInfusion(ActionHeader header)
    {
        infusions.Clear();
        // Replaces all infusions; a null header leaves the list empty.
        AddInfusion(header);
    }

    public void ClearInfusion() => infusions.Clear();

    public IReadOnlyList<ActionHeader> Infusions => infusions;

    public List<string> GetChanceOnHitActionIds()
    {
        // Order is infusion ids, then equipment ids, then battle-granted ids; unlike
        // GetEquipmentChanceOnHitActionIds, duplicates aren't removed.
        var ids = infusions.Select(i => i.Json.id).ToList();
        ids.AddRange(GetPassiveAndEquipmentChanceOnHitActionIds());
        return ids;
    }

    public void AddBattleChanceOnHitAction(string actionId)
    {
        if (!string.IsNullOrEmpty(actionId))
            battleChanceOnHitActionIds.Add(actionId);
    }

    public List<string> GetEquipmentChanceOnHitActionIds()
    {
        // Members that aren't party members have no equipment here, so they get an empty list.
        if (!(member is PartyMember partyMember))
            return new List<string>();

        return partyMember.GetEquipmentChanceOnHitActionIds()
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public List<string> GetPassiveAndEquipmentChanceOnHitActionIds()
    {
        var ids = new List<string>();
        if (member is PartyMember partyMember)
            ids.AddRange(partyMember.GetEquipmentChanceOnHitActionIds());

        ids.AddRange(battleChanceOnHitActionIds);
        return ids;
    }

    public bool HasChanceOnHitActions()
    {
        // Checks the same three sources GetChanceOnHitActionIds combines, without building the
        // list.
        return infusions.Count > 0
               || battleChanceOnHitActionIds.Count > 0
               || (member is PartyMember partyMember && partyMember.HasEquipmentChanceOnHitActions());
    }

    public const string OnHitEffectsStatusId = "on_hit_effects";
    private StatusInstance onHitEffectsMarker;

    public StatusInstance OnHitEffectsMarker
    {
        get
        {
            // No marker exists while the unit has no on-hit actions.
            if (!HasChanceOnHitActions())
                return null;

            // Rebuilt when its target isn't this unit, as on a clone, whose memberwise copy still
            // points at the source's marker.
            if (onHitEffectsMarker == null || !ReferenceEquals(onHitEffectsMarker.Target, this))
            {
                var header = GameDatabase.Instance.GetStatus(OnHitEffectsStatusId);
                // A missing status definition yields no marker and nothing is cached, so the
                // lookup repeats on the next read.
                if (header == null)
                    return null;

                onHitEffectsMarker = new StatusInstance(header)
                {
                    Key = OnHitEffectsStatusId,
                    Applier = this,
                    Target = this
                };
            }

            return onHitEffectsMarker;
        }
    }
    

    public List<StatModifier> GetBattleModifierSnapshot()
    {
        // Fresh StatModifier copies, so edits to the snapshot don't reach the live list.
        return battleModifiers.Select(m => new StatModifier(m.StatId, m.Value, m.Type, m.Source)).ToList();
    }

    public void SetBattleModifiers(List<StatModifier> mods)
    {
        // Copies each entry; null gives an empty list. Current HP and MP aren't capped here,
        // unlike in ClearBattleModifiers.
        battleModifiers = mods != null
            ? mods.Select(m => new StatModifier(m.StatId, m.Value, m.Type, m.Source)).ToList()
            : new List<StatModifier>();
    }

    public void ClearBattleModifiers()
    {
        battleModifiers.Clear();
        // Caps only: losing a max HP buff can lower current HP, but nothing is raised.
        if (CurrHP > MaxHP) CurrHP = MaxHP;
        if (CurrMP > MaxMP) CurrMP = MaxMP;
    }

    public float GetFinalStat(string stat)
    {
        stat = LuaCombatRules.LowerStatId(stat);

        // Base value from the Lua rules for this unit; every modifier group below stacks on it.
        float scriptedBase = LuaCombatRules.EvaluateStat(this, stat);
        float flatTotal = 0f;
        float percentTotal = 0f;
        float multTotal = 1f;

        // Field modifiers match the stat ignoring case; flat values add, percents add together and
        // multipliers multiply.
        foreach (var mod in member.fieldModifiers)
        {
            if (!mod.StatId.Equals(stat, System.StringComparison.OrdinalIgnoreCase))
                continue;
            if (mod.Type == StatModifierType.Flat)
                flatTotal += mod.Value;
            else if (mod.Type == StatModifierType.Percent)
                percentTotal += mod.Value;
            else if (mod.Type == StatModifierType.Multiplier)
                multTotal *= mod.Value;
        }

        // Passive modifiers are taken as already matching the stat; their StatId isn't checked.
        foreach (var mod in PassiveDatabase.GetDynamicStatModifiers(member, stat, this))
        {
            if (mod.Type == StatModifierType.Flat)
                flatTotal += mod.Value;
            else if (mod.Type == StatModifierType.Percent)
                percentTotal += mod.Value;
            else if (mod.Type == StatModifierType.Multiplier)
                multTotal *= mod.Value;
        }

        // Battle and status modifiers match the stat with a case-sensitive comparison.
        foreach (var mod in battleModifiers)
        {
            if (mod.StatId != stat) continue;
            if (mod.Type == StatModifierType.Flat)
                flatTotal += mod.Value;
            else if (mod.Type == StatModifierType.Percent)
                percentTotal += mod.Value;
            else if (mod.Type == StatModifierType.Multiplier)
                multTotal *= mod.Value;
        }

        foreach (var mod in StatusDatabase.GetStatusDynamicStatModifiers(member, stat))
        {
            if (mod.StatId != stat) continue;
            if (mod.Type == StatModifierType.Flat)
                flatTotal += mod.Value;
            else if (mod.Type == StatModifierType.Percent)
                percentTotal += mod.Value;
            else if (mod.Type == StatModifierType.Multiplier)
                multTotal *= mod.Value;
        }

        // E.g. base 100, flat +20, percents 0.1 and 0.15, multiplier 2: (100 + 20) × 1.25 × 2 =
        // 300, then clamped to the stat's range. Percents are fractions, so 0.25 means +25%.
        float afterMods = (scriptedBase + flatTotal) * (1f + percentTotal) * multTotal;
        return LuaCombatRules.ClampToStatRange(stat, afterMods);
    }

    public virtual ActionHeader GetNextAction()
    {
        return null;
    }

    public bool IsAlive()
    {
        // Alive means at least 1 HP, so a unit left with 0.5 HP counts as down.
        return CurrHP >= 1;
    }

    public virtual float CalculateSpeed()
    {
        return 1f;
    }

    public virtual void TakeDamage(int rawDamage)
    {
        float previousHp = CurrHP;
        // The barrier soaks damage first; only the overflow, held as a negative barrier, comes off
        // HP. E.g. barrier 5, damage 12, HP 30: barrier -7, HP 23, barrier 0, and HPLostToDamage
        // grows by 7.
        barrier -= rawDamage;
        if (barrier < 0)
        {
            // HP is floored at 0.
            CurrHP = Mathf.Max(0, CurrHP += barrier);
            barrier = 0;
        }

        TrimBarrier();
        // Counts only HP actually lost, so damage fully soaked by the barrier adds nothing.
        HPLostToDamage += Mathf.Max(0f, previousHp - CurrHP);
    }

    public void TrimBarrier()
    {
        // Any barrier below 1, fractional or negative, is set to 0.
        if (barrier < 1)
        {
            barrier = 0;
        }
    }

    public virtual void Heal(int amount)
    {
        // Knocked out means below 1 HP, the same line IsAlive uses.
        bool wasKnockedOut = CurrHP < 1f;
        CurrHP = Mathf.Min(MaxHP, CurrHP + amount);
        if (CurrHP > 0)
        {
            // HasDied clears at any HP above 0, even below the 1 HP IsAlive needs.
            HasDied = false;
        }
        if (wasKnockedOut && CurrHP >= 1f)
        {
            // A revive is flagged only when the heal crosses from below 1 HP to at least 1; the
            // flag isn't cleared here.
            RevivePending = true;
        }
    }

    public bool RevivePending;

    public void ChangeRow(int row)
    {
        // Position must already be set; unlike SwitchRow this applies to either side and any row.
        Position.Row = row;
    }

    public bool OccupiesColumn(int column)
    {
        if (Position == null)
            return false;

        // Only enemies span several columns; e.g. Column 2 with span 3 covers columns 2, 3 and 4.
        int span = this is BattleEnemy enemy ? enemy.ColumnSpan : 1;
        return column >= Position.Column && column < Position.Column + span;
    }

    public bool SharesColumnWith(BattleUnit other)
    {
        if (other?.Position == null || Position == null)
            return false;

        int span = this is BattleEnemy enemy ? enemy.ColumnSpan : 1;
        // Walks this unit's columns and asks the other unit about each, so spans on both sides
        // count.
        for (int column = Position.Column; column < Position.Column + span; column++)
        {
            if (other.OccupiesColumn(column))
                return true;
        }

        return false;
    }

    // ─── Strikes (hitAttempt) ──────────────────────────────────────────────

    /// <summary>The party member behind the unit (none for an enemy).</summary>
    public PartyMember PartyMemberBase => member as PartyMember;

    /// <summary>The unit's id in this battle, as hit logs print it.</summary>
    public int BattleUnitId => UnitID;

    public float getHP() => CurrHP;

    /// <summary>The action this unit is carrying out now (set while its script runs).</summary>
    public ActionInstance PendingAction { get; internal set; }

    /// <summary>1 while it is this unit's own turn, 0 otherwise.</summary>
    public float unitTurn => BattleController.Instance != null && ReferenceEquals(BattleController.Instance.currentUnit, this) ? 1f : 0f;

    /// <summary>Remains left on the field can be struck.</summary>
    public bool IsHitRemains => BattleTargeting.IsRemains(this);

    /// <summary>A living unit standing in the fight can be struck.</summary>
    public bool IsUnitTouchable => IsAlive() && !IsRemovedFromBattle && !IsOffStage;

    // The strike being resolved against this unit, from BattleAttack until the next one.
    private BattleAttackResult incomingAttack;

    /// <summary>Who a strike of this unit aimed at <paramref name="target"/> reaches: the target
    /// itself while it is still in the fight, else nobody; a foe's strike at a Guarded target
    /// reaches the one that guards it while that one stands.</summary>
    public BattleUnit GetAttackTargetUnit(BattleUnit target)
    {
        // Only the first guarded status is read; its applier takes the strike only while touchable
        // and on the other side from this attacker, so an ally's strike still reaches the target.
        if (target == null || target.IsRemovedFromBattle) return null;
        BattleUnit guard = target.member.GetAllActiveStatuses().FirstOrDefault(s => s.Header?.Id == "guarded")?.Applier;
        return guard != null && guard.IsUnitTouchable && guard.IsEnemy != IsEnemy ? guard : target;
    }

    /// <summary>The hit type of this unit's own strikes: magic while it carries out a spell,
    /// physical otherwise.</summary>
    public BattleController.HitType GetAttackingHitType()
        => PendingAction?.Type == ActionType.Spell ? BattleController.HitType.MAGIC : BattleController.HitType.PHYSICAL;

    /// <summary>
    /// Opens a strike of this unit at <paramref name="defender"/>: the defender learns of it (for
    /// its hit roll and damage), a defender hidden from targeting can't be struck, the BeforeAttack
    /// hooks have their say, and then the defender's beforeHit hooks. A BeforeAttack hook that
    /// returns false, or a table with miss = true, makes the strike miss; a table's hitType names
    /// the strike's hit type. beforeHit may make the strike ignore defense and change its crit
    /// chance.
    /// </summary>
    public IEnumerator BattleAttack(BattleUnit defender, BattleAttackResult result, IEnumerator beforeAttack, bool runHooks)
    {
        result.Attacker = this;
        result.Defender = defender;
        // Stored on the defender so its RollDodge and BattleDamage pick up this result and its
        // ignore-defense flag.
        defender.incomingAttack = result;
        // Set before the runHooks check, so it is recorded even when hooks are skipped.
        result.isMissTable = defender.member.GetAllActiveStatuses()
            .Any(s => s.battleVariables.TryGetValue("hide_targeting", out DynValue hidden) && hidden.CastToBool());

        if (!runHooks) yield break;
        if (beforeAttack != null) while (beforeAttack.MoveNext())
        {
            // Tuples are hook answers and are consumed here; any other yielded value is passed up
            // to the caller's coroutine.
            if (beforeAttack.Current is System.Tuple<BattleUnit, DynValue> said)
            {
                DynValue ask = said.Item2;
                if (ask.Type == DataType.Boolean && !ask.Boolean) result.MissAttack = true;
                if (ask.Type == DataType.Table)
                {
                    if (ask.Table.Get("miss").CastToBool()) result.MissAttack = true;
                    DynValue hitType = ask.Table.Get("hitType");
                    // The name is upper-cased before parsing, so lower-case names work; a name
                    // that parses to no hit type leaves the current one unchanged.
                    if (hitType.Type == DataType.String
                        && System.Enum.TryParse(hitType.String.ToUpperInvariant(), out BattleController.HitType named))
                        result.HitType = named;
                }
                continue;
            }
            yield return beforeAttack.Current;
        }

        // Runs after all BeforeAttack answers; the callback overwrites both the ignore-defense
        // flag and the crit bonus, starting from the current flag and a bonus of 0.
        yield return LuaHookDispatcher.BeforeHit(BattleUnitLua.For(this), BattleUnitLua.For(defender), result.IgnoreHitType, 0f, mods =>
        {
            result.IgnoreHitType = mods.IgnoreDefense;
            result.CritBonus = mods.CritBonus;
        });
    }

    /// <summary>
    /// This unit's hit roll against <paramref name="attacker"/>'s strike (the one opened by
    /// BattleAttack when no result is given): the core's checkMagicHit for magic strikes,
    /// checkPhysicalHit for the rest. An evaded strike shows its miss and runs onDodge.
    /// </summary>
    public IEnumerator RollDodge(BattleUnit attacker, BattleAttackResult result = null)
    {
        // Falls back to the strike stored by BattleAttack, else a fresh result for this attacker
        // and defender.
        result ??= incomingAttack ?? new BattleAttackResult { Attacker = attacker, Defender = this };
        result.isDodgeAttempted = true;
        // DEFAULT is resolved from the attacker's pending action; any type other than MAGIC, TRUE
        // included, uses the physical check.
        BattleController.HitType type = result.HitType == BattleController.HitType.DEFAULT
            ? attacker.GetAttackingHitType()
            : result.HitType;
        BattleUnitLua striker = BattleUnitLua.For(attacker);
        BattleUnitLua self = BattleUnitLua.For(this);
        bool hit = type == BattleController.HitType.MAGIC
            ? LuaCombatRules.CheckMagicHit(striker, self)
            : LuaCombatRules.CheckPhysicalHit(striker, self);
        result.Result = hit ? BattleAttackResult.Landed : BattleAttackResult.Missed;
        if (hit) yield break;

        // A hit has already returned; the miss text needs a controller, while the onDodge hook
        // runs either way.
        if (BattleController.Instance != null)
            yield return BattleController.Instance.Presenter.ShowMissText(this);
        yield return LuaHookDispatcher.Run("onDodge", attacker, this);
    }

    /// <summary>
    /// The damage a landed strike of <paramref name="power"/> deals this unit before the damage
    /// hooks: a crit multiplies the power by the attacker's critstrength, then the core's
    /// physical or magic damage-taken rule applies this unit's defense (unless the strike ignores
    /// it); true damage is the power itself. Nothing is taken yet.
    /// </summary>
    public int BattleDamage(float power, BattleController.HitType hitType, BattleUnit caster, ActionLua action, bool crit)
    {
        // E.g. power 40 with critstrength 1.5 becomes 60 before defense applies.
        if (crit && caster != null) power *= caster.GetFinalStat("critstrength");
        if (hitType == BattleController.HitType.DEFAULT && caster != null) hitType = caster.GetAttackingHitType();
        // Defense is ignored only when the stored strike came from this same caster, so a result
        // left from another attacker doesn't carry its flag over.
        bool ignoreDefense = incomingAttack != null && ReferenceEquals(incomingAttack.Attacker, caster) && incomingAttack.IgnoreHitType;

        switch (hitType)
        {
            case BattleController.HitType.TRUE:
                // True damage is truncated and at least 1, so power 0.7 still deals 1.
                return Mathf.Max(1, (int)power);
            case BattleController.HitType.MAGIC:
                return LuaCombatRules.CalculateMagicDamageTaken(action, power, BattleUnitLua.For(this), ignoreDefense);
            case BattleController.HitType.PHYSICAL:
            case BattleController.HitType.DEFAULT:
                return LuaCombatRules.CalculatePhysicalDamageTaken(action, power, BattleUnitLua.For(this), ignoreDefense);
            // Any other hit type deals nothing.
            default:
                return 0;
        }
    }

    public BattleUnit Clone()
    {
        // Memberwise copy: the member, dictionaries and lists other than infusions, including the
        // battle modifier list, are shared with the source.
        var clone = (BattleUnit)MemberwiseClone();
        // Position gets its own copy so moving the clone doesn't move the source; custom world
        // coordinates are reset to float.MinValue.
        if (Position != null)
            clone.Position = new BattlePosition(
                Position.Side, Position.Row, Position.Column,
                float.MinValue, float.MinValue);
        clone.UnpreviewedUnit = this;
        clone.PendingCharge = PendingCharge;
        // Own infusion list, so infusion changes on the clone stay on it; the proc flag starts
        // off.
        clone.infusions = new List<ActionHeader>(infusions);
        clone.InfusionProcActive = false;
        clone.TurnNumber = TurnNumber;
        clone.IsRemovedFromBattle = IsRemovedFromBattle;
        return clone;
    }
}
