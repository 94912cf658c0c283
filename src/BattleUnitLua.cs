using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

[MoonSharpUserData]
public class BattleUnitLua : BattleLua
{
    public BattleUnit Source { get; }

    public IBattleUnitView View => BattleStage.ViewFor(Source);

    private IEnumerator FloatingText(string text, Color color, float duration)
        => BattleHud.Current.ShowFloatingTextBlocking(Source, text, color, duration);

    public BattleUnitLua(BattleUnit source)
    {
        Source = source;
    }

    public static BattleUnitLua For(BattleUnit unit)
    {
        if (unit == null) return null;
        return (unit as BattleEnemy) == null
            ? new BattlePlayerLua((BattlePlayer)unit)
            : new BattleEnemyLua((BattleEnemy)unit);
    }

    public string getName() => Source.UnitName;
    public int getUnitID() => Source.UnitID;
    public int getTurnNumber() => Source.TurnNumber;
    public float getHP() => Source.CurrHP;
    public float getCurrHP() => Source.CurrHP;

    public void setCurrHP(float value)
    {
        var from = Source.CurrHP;
        Source.CurrHP = value;
        BattleLog.HpChanged(Source, from, value);

        // Crossing from below 1 HP to at least 1 HP counts as a revive. For example, going from 0
        // to 12 triggers it, while going from 0.5 to 0.9 or from 5 to 12 does not.
        if (from < 1f && value >= 1f)
        {
            EpithetTracker.OnRevived(Source, null);
            // Only marks the revive as pending; HasDied is not cleared here and has its own
            // setter.
            Source.RevivePending = true;
        }
    }

    public void setHasDied(bool value)
    {
        Source.HasDied = value;
    }

    public float getMaxHP() => Source.MaxHP;
    public float getMaxMP() => Source.MaxMP;
    public float getMP() => Source.CurrMP;

    public float getHPPercent()
    {
        // No guard for a zero MaxHP, unlike getHPRatio, which uses the final maxhp stat and
        // returns 0 in that case.
        return (Source.CurrHP / Source.MaxHP);
    }

    public float getRP() => Source.Rp;

    public void setRP(float value)
    {
        // Dequeues first, then re-enqueues below only if the new value still reaches the
        // threshold. Lowering readiness under the maximum therefore pulls the unit out of the
        // ready queue.
        protectQueues();
        BattleLog.Changed(Source, "readiness", Source.Rp, value);
        Source.Rp = value;

        float readinessMax = MasterSettings.Instance.internalSettings.readinessMax;
        // Re-enqueues only a living unit that is not charging and has reached the readiness
        // maximum; the Contains check keeps the unit from being queued twice.
        if (!Source.IsCharging && Source.Rp >= readinessMax && Source.IsAlive() && !BattleController.Instance.readyQueue.Contains(Source))
            BattleController.Instance.readyQueue.Enqueue(Source);
    }

    public float getCP() => Source.Cp;

    public void setCP(float value)
    {
        protectQueues();
        // The charge change is logged only while a charge is pending; otherwise the value is
        // stored silently.
        if (Source.PendingCharge != null)
            BattleLog.Changed(Source, "charge", Source.Cp, value);
        Source.Cp = value;

        if (Source.PendingCharge != null)
        {
            // Charge completes once charge points reach the action's charge time, for example
            // charge time 3 and Cp 3.5 queues the action, and Cp 2.9 does not.
            float chargeTime = LuaCombatRules.GetChargeTime(Source.PendingCharge);

            // The Contains guard prevents a duplicate entry when Cp is set several times past the
            // threshold.
            if (Source.Cp >= chargeTime && !BattleController.Instance.chargeQueue.Contains(Source.PendingCharge))
                BattleController.Instance.chargeQueue.Enqueue(Source.PendingCharge);
        }

        // The readiness check is repeated here because protectQueues above also removed the unit
        // from the ready queue, and it must go back if it still qualifies.
        float readinessMax = MasterSettings.Instance.internalSettings.readinessMax;

        if (!Source.IsCharging && Source.Rp >= readinessMax && Source.IsAlive() && !BattleController.Instance.readyQueue.Contains(Source))
            BattleController.Instance.readyQueue.Enqueue(Source);
    }

    public float getBarrier() => Source.barrier;

    public void addBarrier(float value, BattleUnitLua source = null)
    {
        var prev = Source.barrier;
        // Passive hooks of the giver may scale the amount first; without a giver the raw value is
        // used.
        if (source?.Source != null) value = LuaPassiveHooks.ModifyBarrierGiven(source.Source, Source, value);
        // Barriers do not stack: the larger of the current and new barrier wins. For example, a
        // barrier of 30 plus 20 stays at 30, and a barrier of 30 plus 50 becomes 50.
        Source.barrier = Mathf.Max(Source.barrier, value);
        // Trimmed after the write so any limit TrimBarrier enforces applies to the stored value;
        // the log then records the trimmed result.
        Source.TrimBarrier();
        BattleLog.Changed(Source, "barrier", prev, Source.barrier);
    }

    public float getBarrierGiven(float amount, BattleUnitLua target = null)
        => LuaPassiveHooks.ModifyBarrierGiven(Source, target?.Source, amount);

    public float getHPLostToDamage() => Source.HPLostToDamage;

    public void setBarrier(float value)
    {
        var prev = Source.barrier;
        // Overwrites even a larger barrier, unlike addBarrier, which only raises it.
        Source.barrier = value;
        Source.TrimBarrier();
        BattleLog.Changed(Source, "barrier", prev, Source.barrier);
    }

    public float getCurrMP() => Source.CurrMP;

    public void setCurrMP(float value)
    {
        var prev = Source.CurrMP;
        Source.CurrMP = value;
        BattleLog.MpChanged(Source, prev, value);
    }

    /// <summary>
    /// Restores MP (capped at max MP) and yields a floating "+N MP"
    /// feedback which the core script auto-waits.
    /// </summary>
    public DynValue gainMP(float value)
    {
        var prev = Source.CurrMP;
        Source.CurrMP += value;
        // Capped against the final maxmp stat with modifiers, not the MaxMP property. For example,
        // with 90 of 100 MP, gaining 25 ends at 100.
        var max = Source.GetFinalStat("maxmp");
        if (Source.CurrMP > max) Source.CurrMP = max;
        BattleLog.MpChanged(Source, prev, Source.CurrMP);

        // Gaining zero MP, or having no view, yields nothing and returns nil, so the caller does
        // not wait.
        if (View != null && !Mathf.Approximately(value, 0f))
        {
            var script = LuaEnvironment.Instance.CoreScript;
            // The floater shows the requested amount, not the amount actually restored after the
            // cap. Gaining 25 at 90 of 100 still shows "+25 MP".
            var text = $"+{Mathf.RoundToInt(value)} MP";
            var color = new Color(0f, 1f, 1f); // cyan
            var duration = 2f;

            var routine = FloatingText(text, color, duration);
            var wrapped = DynValue.FromObject(script, routine);

            return DynValue.NewYieldReq(new[] { wrapped });
        }

        return DynValue.Nil;
    }

    /// <summary>
    /// Sets a custom battle-only variable that persists until the unit is removed from battle.
    /// Compatible with passive listeners like onDamageCalc.
    /// </summary>
    public void setBattleVar(string key, DynValue value)
    {
        // Null or empty keys and null values are ignored, so a nil from Lua never erases a
        // variable; use clearBattleVar for that.
        if (string.IsNullOrEmpty(key) || value == null) return;
        Source.member.battleVariables[key] = value;
    }

    /// <summary>
    /// Retrieves a battle-only variable.
    /// Returns nil if the variable doesn't exist.
    /// </summary>
    public DynValue getBattleVar(string key)
    {
        if (string.IsNullOrEmpty(key))
            return DynValue.Nil;

        if (Source.member.battleVariables.TryGetValue(key, out var result))
            return result;

        return DynValue.Nil;
    }

    /// <summary>
    /// Removes a single battle variable (optional convenience function).
    /// </summary>
    public void clearBattleVar(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        Source.member.battleVariables.Remove(key);
    }

    /// <summary>
    /// Persistent KV store on the unit's member that survives battle end.
    /// </summary>
    public void setPersistentVar(string key, DynValue value)
    {
        // Same guard as setBattleVar: null or empty keys and null values are ignored.
        if (string.IsNullOrEmpty(key) || value == null) return;
        Source.member.persistentVariables[key] = value;
    }

    public DynValue getPersistentVar(string key)
    {
        if (string.IsNullOrEmpty(key)) return DynValue.Nil;
        if (Source.member.persistentVariables.TryGetValue(key, out var v))
            return v;
        return DynValue.Nil;
    }

    public void clearPersistentVar(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        Source.member.persistentVariables.Remove(key);
    }

    /// <summary>
    /// Per-action persistent KV. Lets a single member remember state for
    /// a specific action across battles. Reads/writes the ActionMember
    /// registered under <paramref name="actionId"/> (regardless of current
    /// Active state). Returns nil for unknown actions or unset keys.
    /// </summary>
    public DynValue getActionPersistentVar(string actionId, string key)
    {
        if (string.IsNullOrEmpty(actionId) || string.IsNullOrEmpty(key)) return DynValue.Nil;
        // Looks the action up in AllKnownActions, so it is found whether or not it is active. An
        // unknown id returns nil.
        if (!Source.member.AllKnownActions.TryGetValue(actionId, out var am)) return DynValue.Nil;
        if (am.persistentVariables.TryGetValue(key, out var v))
            return v;
        return DynValue.Nil;
    }

    public void setActionPersistentVar(string actionId, string key, DynValue value)
    {
        if (string.IsNullOrEmpty(actionId) || string.IsNullOrEmpty(key) || value == null) return;
        // An action the member does not know is skipped silently, and no entry is created for it.
        if (!Source.member.AllKnownActions.TryGetValue(actionId, out var am)) return;
        am.persistentVariables[key] = value;
    }

    // PascalCase aliases so C# code can call the persistent-var API;
    // Lua scripts use the camelCase form.
    public void SetPersistentVar(string key, DynValue value) => setPersistentVar(key, value);
    public DynValue GetPersistentVar(string key) => getPersistentVar(key);
    public void ClearPersistentVar(string key) => clearPersistentVar(key);
    public DynValue GetActionPersistentVar(string actionId, string key) => getActionPersistentVar(actionId, key);
    public void SetActionPersistentVar(string actionId, string key, DynValue value) => setActionPersistentVar(actionId, key, value);

    /// <summary>
    /// Starts a smooth, engine-side vertical hover for this unit. The hover runs
    /// asynchronously and the controlling Lua script keeps executing, so it stays
    /// live across many script calls without per-call Lua-yield overhead. `speed`
    /// defaults to 2.5.
    /// </summary>
    public void enableFlightHover(float amplitude, float baseOffset, float speed = 2.5f)
        => View?.EnableFlightHover(speed, amplitude, baseOffset);

    /// <summary>Stops the hover loop set by enableFlightHover.</summary>
    public void disableFlightHover()
        => View?.DisableFlightHover();

    /// <summary>
    /// Returns true if the unit has an active status with the given ID.
    /// </summary>
    public bool hasStatus(string statusId)
    {
        if (string.IsNullOrEmpty(statusId))
            return false;

        // Matches on the status JSON id, so any one status carrying that id is enough.
        return Source.member.AllStatuses.Values
            .Any(s => s.Header.Json.id == statusId);
    }

    /// <summary>
    /// Removes a status from the unit by ID. This will trigger onStatusEnd as expected.
    /// </summary>
    public void removeStatus(string statusId)
    {
        if (string.IsNullOrEmpty(statusId)) return;
        // Runs without being waited on, so the status end hook may still be playing when the
        // script continues.
        var routine = Source.member.BattleRemoveStatus(statusId, Source, false, true, StatusEndReason.Removed);
        LuaExecutor.Instance.Run(routine);
    }

    /// <summary>
    /// Yieldable counterpart of <see cref="removeStatus"/>. Returns a yield
    /// request so the caller can wait until the status's end hook has finished
    /// playing back.
    /// </summary>
    public DynValue removeStatusBlocking(string statusId, Script script)
    {
        if (string.IsNullOrEmpty(statusId))
            return DynValue.Nil;
        var routine = Source.member.BattleRemoveStatus(statusId, Source, false, true, StatusEndReason.Removed);
        return DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
    }

    /// <summary>
    /// Fetches a stat's value on the underlying party member, ignoring
    /// equipment and status modifiers. Useful for passives that compute
    /// bonuses from a stat without the modifiers feeding back into themselves.
    /// Only meaningful when the source is a player.
    /// </summary>
    public float getBaseStat(string stat)
    {
        // The direct cast throws for an enemy source.
        var player = (BattlePlayer)Source;
        return player.partyMember.GetBaseStat(stat);
    }

    /// <summary>
    /// Adds a persistent base-stat contribution on the underlying party
    /// member. Used by passives that ramp up their own source over time.
    /// Does nothing for enemies.
    /// </summary>
    public void addBaseStat(string stat, float amount)
    {
        // Guarded by a type test, so an enemy or a player without a party member is skipped.
        if (Source is BattlePlayer player && player.partyMember != null)
            new PartyMemberLua(player.partyMember).addBaseStat(stat, amount);
    }

    /// <summary>
    /// Returns the unit's character level, or 0 if not available.
    /// </summary>
    public int getLevel()
    {
        if (Source?.member is PartyMember pm)
            return pm.Level;

        return 0;
    }
    /// <summary>
    /// Returns a list of all active buffs on the unit.
    /// </summary>
    public List<StatusLua> getBuffs()
    {
        var result = new List<StatusLua>();
        foreach (var kvp in Source.member.AllStatuses)
        {
            var status = kvp.Value;
            if (status.Header.Json.category == "buff")
                result.Add(new StatusLua(status));
        }
        return result;
    }

    /// <summary>
    /// Returns a list of all active debuffs on the unit.
    /// </summary>
    public List<StatusLua> getDebuffs()
    {
        var result = new List<StatusLua>();
        foreach (var kvp in Source.member.AllStatuses)
        {
            var status = kvp.Value;
            if (status.Header.Json.category == "debuff")
                result.Add(new StatusLua(status));
        }
        return result;
    }
    
    public bool isCrowdControlled()
    {
        foreach (var status in Source.member.GetAllActiveStatuses())
        {
            // Both conditions are required: a crowd-control status that has not registered
            // onShouldSkipInput does not count.
            if (status.Header?.Json?.isCrowdControl == true && status.IsHookRegistered("onShouldSkipInput"))
                return true;
        }
        return false;
    }

    public bool isAlive => Source.IsAlive();
    public bool isEnemy => Source.IsEnemy;
    // Anchored enemies never shift rows; row-editing actions (targeting,
    // switching, position-changing trinkets) must check this and abort if true.
    public bool isAnchored => (Source as BattleEnemy)?.IsAnchored == true;
    /// <summary>
    /// True if the unit spans <paramref name="column"/> on its current row.
    /// </summary>
    public bool occupiesColumn(int column) => Source.OccupiesColumn(column);
    /// <summary>
    /// Null-checked all the way down, so a missing settings object reads as false rather than
    /// throwing.
    /// </summary>
    public bool areInstantEnemyTurnsEnabled() => MasterSettings.Instance != null
        && MasterSettings.Instance.gameplayOptions != null
        && MasterSettings.Instance.gameplayOptions.instantEnemyTurns;
    public bool isCritical => Source.isCritical();

    public void incrementTurn()
    {
        Source.IncrementTurn();
    }

    /// <summary>
    /// Useful for target/predicate comparisons. Avoids accidentally relying on
    /// the default DynValue identity check by exposing a native equality method.
    /// </summary>
    public bool equals(BattleUnitLua other) => other != null && other.Source == Source;

    public DynValue setDefending(Script script, bool isDefending)
    {
        var routine = SetDefendingRoutine(isDefending);
        var result = DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
        // The yield request is also stored in the script global __yield, alongside being returned.
        script.Globals["__yield"] = result;
        return result;
    }

    private IEnumerator SetDefendingRoutine(bool isDefending)
    {
        // The pose is replayed only on an actual change, so setting the same guard twice does not
        // restart it.
        var changed = Source.IsDefending != isDefending;
        Source.IsDefending = isDefending;
        // A changed guard on a party unit replays its idle pose so the
        // panel mirrors the unit's actual state.
        if (changed && !Source.IsEnemy)
            View?.PlayIdlePose();
        // onDefend fires for every call, including one that leaves the guard unchanged.
        yield return LuaHookDispatcher.Run("onDefend", Source, isDefending);
    }
    
    public virtual bool isDefending()
    {
        return Source.IsDefending;
    }

    /// <summary>
    /// True when this unit occupies the back row of its column. An enemy
    /// counts as backline whenever a living enemy stands in front of it on
    /// the shared column.
    /// </summary>
    public bool inBackRow()
    {
        return IsInBackRow(Source);
    }

    private static bool IsInBackRow(BattleUnit unit)
    {
        if (unit?.Position == null) return false;
        // Players use the fixed row index, where row 1 is the back row. For enemies, row depth is
        // relative to the others.
        if (!(unit is BattleEnemy enemy)) return unit.Position.Row == 1;

        var battle = BattleController.Instance;
        if (battle == null) return false;
        foreach (var other in battle.enemyUnits)
        {
            // Skips itself, dead units and units without a position; only a living enemy sharing a
            // column and on a lower row makes this enemy backline.
            if (other == enemy) continue;
            if (!other.IsAlive()) continue;
            if (other.Position == null) continue;
            if (!other.SharesColumnWith(enemy)) continue;
            if (other.Position.Row < enemy.Position.Row) return true;
        }
        return false;
    }

    public void setTint(float r, float g, float b, float a = 1f)
        => View?.SetTint(new Color(r, g, b, a));

    public void clearTint()
        => View?.ClearTint();

    /// <summary>
    /// Re-resolves the unit's appearance on its view. Used when a status
    /// changes the body sprite mid-battle so idle / low-HP states reflect the
    /// transformed form.
    /// </summary>
    public void refreshSprite()
    {
        View?.RefreshAppearance();
    }

    public DynValue getMainhand()
    {
        if (!(Source is BattlePlayer player))
            return DynValue.Nil;

        string eqId = player.partyMember.Mainhand;
        if (string.IsNullOrEmpty(eqId))
            return DynValue.Nil;

        var eq = GameDatabase.Instance.Get<EquipmentJson>(eqId);
        if (eq == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(eq));
    }

    public DynValue getOffhand()
    {
        if (!(Source is BattlePlayer player))
            return DynValue.Nil;

        string eqId = player.partyMember.Offhand;
        if (string.IsNullOrEmpty(eqId))
            return DynValue.Nil;

        var eq = GameDatabase.Instance.Get<EquipmentJson>(eqId);
        if (eq == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(eq));
    }

    public DynValue getChest()
    {
        if (!(Source is BattlePlayer player))
            return DynValue.Nil;

        string eqId = player.partyMember.Chest;
        if (string.IsNullOrEmpty(eqId))
            return DynValue.Nil;

        var eq = GameDatabase.Instance.Get<EquipmentJson>(eqId);
        if (eq == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(eq));
    }

    public DynValue getHelmet()
    {
        if (!(Source is BattlePlayer player))
            return DynValue.Nil;

        string eqId = player.partyMember.Helmet;
        if (string.IsNullOrEmpty(eqId))
            return DynValue.Nil;

        var eq = GameDatabase.Instance.Get<EquipmentJson>(eqId);
        if (eq == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(eq));
    }
    
    public DynValue getRelicA()
    {
        if (!(Source is BattlePlayer player))
            return DynValue.Nil;

        string eqId = player.partyMember.RelicA;
        if (string.IsNullOrEmpty(eqId))
            return DynValue.Nil;

        var eq = GameDatabase.Instance.Get<EquipmentJson>(eqId);
        if (eq == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(eq));
    }
    
    public DynValue getRelicB()
    {
        if (!(Source is BattlePlayer player))
            return DynValue.Nil;

        string eqId = player.partyMember.RelicB;
        if (string.IsNullOrEmpty(eqId))
            return DynValue.Nil;

        var eq = GameDatabase.Instance.Get<EquipmentJson>(eqId);
        if (eq == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(eq));
    }

    public void playAnimation(string name, float speed = 1f)
    {
        View?.PlayAnimation(name, speed);
    }

  public void playAnimationForDurationAsync(string name, float duration, float speed = 1f, string revertTo = "")
    {
        View?.PlayAnimationWithDuration(name, duration, speed, revertTo);
    }

    /// <summary>
    /// Shows floating text over the unit in a Lua color table {r,g,b} and
    /// yields until it has played. Spoken lines are also written to the battle log.
    /// </summary>
    public DynValue showFloatingTextForDurationBlocking(string text, DynValue colorTable, Script script, float duration)
    {
        // The log line is written before the view check, so the text is recorded even when nothing
        // can be shown. CANCEL and IMMUNE are left out because other code logs those events.
        if (BattleLog.Records(Source) && !string.IsNullOrWhiteSpace(text) && !EchoesLoggedEvent(text))
            BattleLog.Add(BattleLog.Kind.Info, $"{BattleLog.Name(Source)}: \"{BattleLog.Quote(text.Trim())}\"");

        if (View == null || colorTable.Type != DataType.Table)
        {
            Debug.LogWarning("[BattleUnitLua] showFloatingText failed: no view or bad color table");
            return DynValue.Nil;
        }

        var t = colorTable.Table;
        // Only the first three entries are read, so alpha is always 1.
        float r = (float)t.Get(1).Number;
        float g = (float)t.Get(2).Number;
        float b = (float)t.Get(3).Number;
        var color = new Color(r, g, b);

        var routine = FloatingText(text, color, duration);
        var wrapped = DynValue.FromObject(script, routine);
        return DynValue.NewYieldReq(new[] { wrapped });
    }

    /// <summary>
    /// Speaks a dialogue line from this unit and yields until it is dismissed.
    /// opts may hold a display "name" and an "auto" advance time.
    /// </summary>
    public DynValue talkBlocking(string text, DynValue opts, Script script)
    {
        if (string.IsNullOrWhiteSpace(text))
            return DynValue.Nil;

        // An opts table may override the speaker name and set the auto-advance time. Entries of
        // any other type keep the defaults of the unit name and 0.
        string speaker = Source.UnitName;
        float auto = 0f;
        if (opts != null && opts.Type == DataType.Table)
        {
            var name = opts.Table.Get("name");
            if (name.Type == DataType.String) speaker = name.String;
            var autoValue = opts.Table.Get("auto");
            if (autoValue.Type == DataType.Number) auto = (float)autoValue.Number;
        }

        // The line is logged before the view check, so it is recorded even when no dialogue can be
        // shown and nil is returned.
        BattleDialogue.Log(Source, speaker, text);
        if (View == null || BattleDialogue.Instance == null)
            return DynValue.Nil;

        var routine = BattleDialogue.Say(Source, speaker, text, auto);
        return DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
    }

    /// <summary>
    /// Fire-and-forget speech bubble. opts may hold "name", "duration" and
    /// "delay". Returns how long the bark lasts in seconds.
    /// </summary>
    public float bark(string text, DynValue opts)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0f;

        string speaker = Source.UnitName;
        float duration = 0f;
        float delay = 0f;
        if (opts != null && opts.Type == DataType.Table)
        {
            var name = opts.Table.Get("name");
            if (name.Type == DataType.String) speaker = name.String;
            var durationValue = opts.Table.Get("duration");
            if (durationValue.Type == DataType.Number) duration = (float)durationValue.Number;
            var delayValue = opts.Table.Get("delay");
            if (delayValue.Type == DataType.Number) delay = (float)delayValue.Number;
        }

        // Without a view or dialogue instance the bark is only logged and reports a duration of 0.
        if (View == null || BattleDialogue.Instance == null)
        {
            BattleDialogue.Log(Source, speaker, text);
            return 0f;
        }

        return BattleDialogue.Bark(Source, speaker, text, duration, delay);
    }

    public void forceStartAction(DynValue actionDyn)
    {
        var action = actionDyn?.UserData?.Object as ActionLua;
        if (action == null)
        {
            Debug.LogWarning("[BattleUnitLua] forceStartAction received invalid action.");
            return;
        }

        var instance = action.instance;
        Source.ForceStartAction(instance);
    }

    public void takeDamage(int amount)
    {
        Source.TakeDamage(amount);
    }

    public void heal(int amount)
    {
        Source.Heal(amount);
    }

    public void stall()
    {
        BattleController.Instance.StallNow(Source);
    }

    public float getFinalStat(string id) => Source.GetFinalStat(id);

    public float getBattleStartStat(string id) => Source.GetBattleStartStat(id);

    public DynValue waitForAnimationEnd(string stateName, Script script)
    {
        var view = View;
        if (view == null)
            return DynValue.Nil;

        var routine = view.WaitForAnimationEnd(stateName);
        var yieldResult = DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
        script.Globals["__yield"] = yieldResult;
        return yieldResult;
    }

    public DynValue moveLocalOffset(float dx, float dy, float duration, Script script)
    {
        var view = View;
        if (view == null)
        {
            Debug.LogError("[BattleUnitLua] View is null!");
            return DynValue.Nil;
        }

        var routine = view.MoveByOffset(new Vector2(dx, dy), duration);
        var yieldResult = DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
        script.Globals["__yield"] = yieldResult;
        return yieldResult;
    }

    public void setSpriteOffset(float dx, float dy)
        => View?.SetBodyOffset(new Vector2(dx, dy));

    public void resetSpriteOffset()
        => View?.ResetBodyOffset();

    public DynValue moveAbsolutePosition(float x, float y, float duration, Script script)
    {
        var view = View;
        if (view == null)
            return DynValue.Nil;

        // Keeps the current z so that moving in x and y does not change the draw depth.
        var current = view.Position;
        var routine = view.MoveToPosition(new Vector3(x, y, current.z), duration);
        var wrapped = DynValue.FromObject(script, routine);
        return DynValue.NewYieldReq(new[] { wrapped });
    }

    public DynValue moveArcWorld(float x, float y, float height, float duration, Script script)
    {
        var view = View;
        if (view == null)
            return DynValue.Nil;

        var current = view.Position;
        var routine = view.MoveArcToPosition(new Vector3(x, y, current.z), height, duration);
        var wrapped = DynValue.FromObject(script, routine);
        return DynValue.NewYieldReq(new[] { wrapped });
    }

    /// <summary>
    /// Moves the unit to a world position given as a Lua table {x, y[, z]}.
    /// </summary>
    public DynValue moveToPosition(DynValue position, float duration, Script script)
    {
        var view = View;
        if (view == null || !TryReadPosition(position, view, out var target))
            return DynValue.Nil;

        var routine = view.MoveToPosition(target, duration);
        return DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
    }

    /// <summary>
    /// Moves the unit along an arc to a world position given as a Lua table {x, y[, z]}.
    /// </summary>
    public DynValue moveArcToPosition(DynValue position, float height, float duration, Script script)
    {
        var view = View;
        if (view == null || !TryReadPosition(position, view, out var target))
            return DynValue.Nil;

        var routine = view.MoveArcToPosition(target, height, duration);
        return DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
    }

    // Reads {x, y[, z]}; a missing z keeps the mover's current depth.
    private static bool TryReadPosition(DynValue position, IBattleUnitView mover, out Vector3 result)
    {
        // A non-table returns false with a zero vector, and callers then return nil. Missing x or
        // y entries are not checked here.
        result = default(Vector3);
        if (position.Type != DataType.Table)
            return false;

        var t = position.Table;
        var z = t.Get(3);
        result = new Vector3(
            (float)t.Get(1).Number,
            (float)t.Get(2).Number,
            z.Type == DataType.Number ? (float)z.Number : mover.Position.z);
        return true;
    }

    private static DynValue PositionTable(Vector3 position, Script script)
    {
        var table = new Table(script);
        table[1] = DynValue.NewNumber(position.x);
        table[2] = DynValue.NewNumber(position.y);
        table[3] = DynValue.NewNumber(position.z);
        return DynValue.NewTable(table);
    }

    /// <summary>
    /// Yieldable variant of <see cref="playAnimationForDurationAsync"/>. Holds
    /// the caller's script until the held animation window elapses.
    /// </summary>
    public DynValue playAnimationForDurationBlocking(string name, float duration, float speed, Script script)
    {
        var view = View;
        if (view == null)
            return DynValue.Nil;

        var routine = view.PlayAnimationForDurationBlocking(name, duration, speed);
        var yieldResult = DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
        script.Globals["__yield"] = yieldResult;
        return yieldResult;
    }

    public DynValue fakeFall(Script script)
    {
        var routine = FakeFallRoutine();
        var result  = DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
        script.Globals["__yield"] = result;
        return result;
    }

    // Fires onAllyDeath for the unit's living allies without actually killing it.
    private IEnumerator FakeFallRoutine()
    {
        var battle = BattleController.Instance;
        if (battle == null) yield break;
        if (!Source.IsAlive()) yield break;

        BattleLog.Add(BattleLog.Kind.Unit, $"{BattleLog.Name(Source)} drops as if fallen");

        IEnumerable<BattleUnit> side = Source.IsEnemy
            ? battle.enemyUnits.Cast<BattleUnit>()
            : battle.playerUnits.Cast<BattleUnit>();

        foreach (var ally in side.Where(u => u != Source && u.IsAlive() && !u.IsRemovedFromBattle).ToList())
            yield return LuaHookDispatcher.Run("onAllyDeath", ally, Source, Source);
    }

    public DynValue changeRow(Script script)
    {
        var battle = BattleController.Instance;
        // Units outside the roster or off stage have no row to change.
        if (battle == null || !battle.Roster.Contains(Source) || Source.IsOffStage)
            return DynValue.Nil;

        var routine = ChangeRowRoutine();
        var yieldResult = DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
        script.Globals["__yield"] = yieldResult;
        return yieldResult;
    }

    private IEnumerator ChangeRowRoutine()
    {
        var prev = Source.Position.Row;
        yield return ToggleRowRoutine();
        var curr = Source.Position.Row;
        // onRowChange fires even when the row did not change, for example for an enemy, where prev
        // equals curr.
        yield return LuaHookDispatcher.Run("onRowChange", Source, prev, curr);
    }

    private IEnumerator ToggleRowRoutine()
    {
        // Enemy rows never toggle here; setRow is the route that moves an enemy.
        if (Source.Position.Side == Side.Enemy) yield break;

        var curr = Source.Position.Row;
        // Players have two rows only: 0 flips to 1 and any other value flips to 0.
        var dest = curr == 0 ? 1 : 0;

        yield return SwitchRowRoutine(dest);
    }

    private IEnumerator SwitchRowRoutine(int row)
    {
        if (Source.Position.Side == Side.Enemy) yield break;

        var curr = Source.Position.Row;
        if (row == curr) yield break;

        BattleLog.RowChanged(Source, row);
        Source.ChangeRow(row);
        // Projections key off the unit's row, so a row switch re-aims its
        // marked (not yet fired) actions.
        BattleController.Instance?.RefreshPendingTargets();
        // The direction sign nudges the sprite 0.15 units: +0.15 going from row 0 to 1, and -0.15
        // going back.
        float dir = (row - curr);
        var view = View;
        if (view != null)
            yield return view.MoveByOffset(new Vector2(0.15f * dir, 0), 0.25f);
    }

    /// <summary>
    /// Returns the unit's current world position as {x, y, z}.
    /// Used by Lua scripts to compute smooth arc destinations for moveArcToPosition().
    /// </summary>   
    public DynValue getWorldPosition(Script script)
    {
        var view = View;
        if (view == null)
            return DynValue.Nil;

        return PositionTable(view.Position, script);
    }

    /// <summary>
    /// Returns the unit's sprite world position plus a local offset,
    /// derived from the unit's current world position via its view.
    /// Useful for placing attack effects relative to where the sprite
    /// is currently displayed.
    /// </summary>
    public DynValue getWorldPositionOffset(float dx, float dy, Script script)
    {
        var view = View;
        if (view == null)
            return DynValue.Nil;

        return PositionTable(view.GetOffsetPosition(new Vector2(dx, dy)), script);
    }

    /// <summary>
    /// Returns where this unit belongs at ease: its stage home position.
    /// Unlike getWorldPosition, this is stable while a move animation or
    /// idle bob is playing.
    /// </summary>
    public DynValue getHomeWorldPosition(Script script)
    {
        var stage = BattleStage.Current;
        if (stage == null)
            return DynValue.Nil;

        return PositionTable(stage.GetHomePosition(Source), script);
    }

    /// <summary>
    /// Flashes the sprite to a target color and back over the specified duration.
    /// </summary>
    public DynValue flashColor(Color color, float duration, float flashStrength, Script script)
    {
        var view = View;
        if (view == null)
        {
            Debug.LogWarning("[BattleUnitLua] View is null in flashColor()");
            return DynValue.Nil;
        }

        var routine = view.FlashColor(color, duration, flashStrength);
        var wrapped = DynValue.FromObject(script, routine);
        return DynValue.NewYieldReq(new[] { wrapped });
    }

    /// <summary>
    /// Convenience overload that accepts a Lua color table {r,g,b}.
    /// </summary>
    public DynValue flashColor(DynValue colorTable, float duration, float flashStrength, Script script)
    {
        if (View == null || colorTable.Type != DataType.Table)
        {
            Debug.LogWarning("[BattleUnitLua] flashColor failed: no view or bad color table");
            return DynValue.Nil;
        }

        var t = colorTable.Table;
        float r = (float)t.Get(1).Number;
        float g = (float)t.Get(2).Number;
        float b = (float)t.Get(3).Number;

        return flashColor(new Color(r, g, b), duration, flashStrength, script);
    }
    
    /// <summary>
    /// Launches an on-hit projectile from this unit at the given targets and
    /// holds the calling action until every volley has run its course. See
    /// Docs/LuaAPI/BattleEffects.md for the full options table.
    /// </summary>
    public DynValue launchProjectileBlocking(DynValue targets, string id, DynValue opts, Script script)
        => BattleEffectsLua.WaitFor(BattleEffectsLua.Launch(Source, targets, id, opts), script);

    /// <summary>
    /// Fire-and-forget launchProjectileBlocking: the unit never waits on the
    /// projectile. Returns the flight duration in seconds.
    /// </summary>
    public float launchProjectile(DynValue targets, string id, DynValue opts)
        => BattleEffectsLua.Launch(Source, targets, id, opts);

    /// <summary>
    /// Plays a cast effect from this unit and holds the calling action until
    /// it has played. See Docs/LuaAPI/BattleEffects.md.
    /// </summary>
    public DynValue playEffectBlocking(string id, DynValue opts, Script script)
        => BattleEffectsLua.WaitFor(BattleEffectsLua.Play(Source, id, opts), script);

    /// <summary>
    /// Fire-and-forget counterpart of playEffectBlocking. Returns the duration in seconds.
    /// </summary>
    public float playEffect(string id, DynValue opts)
        => BattleEffectsLua.Play(Source, id, opts);

    public DynValue getPendingCharge()
    {
        var action = Source.PendingCharge;
        if (action == null)
            return DynValue.Nil;

        return UserData.Create(new ActionLua(action));
    }

    public UnitMemberLua getMember()
    {
        return Source.IsEnemy
            ? new EnemyMemberLua((EnemyMember)Source.member)
            : new PartyMemberLua((PartyMember)Source.member);
    }

    public void reaimCharge()
    {
        BattleController.Instance?.RefreshPendingTarget(Source);
    }

    /// <summary>
    /// Returns the unit's HP captured at the start of its most recent
    /// damage application, so a passive taking the damage can compare
    /// prev/new and trigger on phase shifts ("dropped below X%").
    /// </summary>
    public float getHPBeforeLastHit()
    {
        return Source.HPBeforeLastHit;
    }

    /// <summary>
    /// Swaps this unit's single-target charges with the ally's and returns
    /// how many swapped (0 when there is no ally or battle).
    /// </summary>
    public int swapChargesWith(BattleUnitLua ally)
    {
        if (ally == null || BattleController.Instance == null) return 0;
        return BattleController.Instance.SwapSingleTargetCharges(Source, ally.Source);
    }

    /// <summary>
    /// Snapshot of this unit's most recent committed action: its history
    /// record ({id, type, hidden, targets = {BattleUnit...}}) rebuilt fresh
    /// from the current history list.
    /// </summary>
    public DynValue getLastActionRecord(Script script)
    {
        var battle = BattleController.Instance;
        if (battle == null) return DynValue.Nil;

        var history = battle.ActionHistory;
        for (int i = history.Count - 1; i >= 0; i--)
        {
            // Walks the history newest first, so the first match is this unit's latest action.
            var (user, source, targets) = history[i];
            if (user != Source) continue;
            var record = new Table(script);
            record.Set("id", DynValue.NewString(source.Id));
            record.Set("type", DynValue.NewString(
                source is ActionHeader header ? header.Type.ToString().ToLowerInvariant() : "consumable"));
            record.Set("hidden", DynValue.NewBoolean(source is ActionHeader hdr && hdr.Json.hideFromActionScreen));
            var list = new Table(script);
            // A null target list gives an empty targets table rather than a missing field.
            foreach (var target in targets ?? new List<BattleUnit>())
                list.Append(DynValue.FromObject(script, For(target)));
            record.Set("targets", DynValue.NewTable(list));
            return DynValue.NewTable(record);
        }
        return DynValue.Nil;
    }

    /// <summary>
    /// Swaps this unit's column with another party member's, played as two
    /// slides on a coroutine so the caller's action can yield over this
    /// unit's slide. Row is untouched.
    /// </summary>
    public DynValue swapColumnWith(BattleUnitLua other, Script script)
    {
        // Only two different party units may swap; an enemy on either side returns nil.
        if (other == null || other.Source == Source || Source.IsEnemy || other.Source.IsEnemy)
            return DynValue.Nil;

        var routine = SwapColumnRoutine(other.Source);
        var yieldResult = DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
        script.Globals["__yield"] = yieldResult;
        return yieldResult;
    }

    private IEnumerator SwapColumnRoutine(BattleUnit other)
    {
        var position = Source.Position;
        var otherPosition = other.Position;
        int otherColumn = other.Position.Column;
        int column = Source.Position.Column;
        // Both columns are read before either is written; writing first would copy one column onto
        // both units.
        position.Column = otherColumn;
        otherPosition.Column = column;

        // Targets are refreshed after both columns change, so re-aiming never sees a half-finished
        // swap.
        BattleController.Instance?.RefreshPendingTargets();
        BattleView.Instance?.SwapPartyRows(Source, other);

        var view = View;
        var otherView = BattleStage.ViewFor(other);
        if (otherView != null)
            LuaExecutor.Instance.Run(otherView.MoveHome(0.25f));
        if (view != null)
            yield return view.MoveHome(0.25f);
    }

    /// <summary>
    /// Drops this unit's pending charge and removes it from the charge queue.
    /// </summary>
    public void clearPendingCharge()
    {
        Source.PendingCharge = null;
        BattleController.Instance.RemoveFromChargeQueue(Source);
    }

    /// <summary>
    /// Removes this unit from the battle without killing it.
    /// </summary>
    public void removeFromBattle()
    {
        BattleController.Instance?.RemoveUnitFromBattle(Source);
    }

    public float getHPRatio()
    {
        float max = Source.GetFinalStat("maxhp");
        return max > 0 ? Source.CurrHP / max : 0f;
    }

    public float getMPRatio()
    {
        float max = Source.GetFinalStat("maxmp");
        return max > 0 ? Source.CurrMP / max : 0f;
    }

    private void protectQueues()
    {
        // Runs before every readiness or charge write so the unit is never left queued on a value
        // that no longer qualifies; the setters re-enqueue it afterwards only if the new value
        // still does.
        BattleController.Instance.RemoveFromReadyQueue(Source);
        // Rebuilds the charge queue without this unit's pending charge, keeping the order of every
        // other entry; a null PendingCharge leaves every non-null entry in place.
        BattleController.Instance.chargeQueue = new Queue<ActionInstance>(BattleController.Instance.chargeQueue.Where(u => u != Source.PendingCharge));
    }

    public void addOutlinePulse(string id, Table colorTable)
    {
        var view = View;
        if (view == null) return;

        // Unlike the floating-text colours, alpha is read from the fourth entry, so the table
        // needs four numbers.
        Color color = new Color(
            (float)colorTable.Get(1).Number,
            (float)colorTable.Get(2).Number,
            (float)colorTable.Get(3).Number,
            (float)colorTable.Get(4).Number);

        view.AddOutlinePulse(id, color);
    }

    public void removeOutlinePulse(string id)
    {
        View?.RemoveOutlinePulse(id);
    }

    private IEnumerator _ApplyModifierAndGetFloatText(DynValue table, Script script)
    {
        if (table.Type != DataType.Table)
        {
            Debug.LogError("[BattleUnitLua] addBattleStatModifier requires a table");
            yield break;
        }

        // Units removed from battle or hidden from targeting take no
        // modifiers at all.
        if (Source.IsRemovedFromBattle || Source.member.GetAllActiveStatuses()
            .Any(s => s.battleVariables.TryGetValue("hide_targeting", out var d) && d.CastToBool()))
            yield break;

        var t = table.Table;
        string stat = t.Get("stat")?.CastToString();
        // A missing value defaults to 0 and a missing type to flat. Any type other than percent or
        // multiplier is treated as flat.
        float value = (float)(t.Get("value")?.CastToNumber() ?? 0);
        string typeStr = t.Get("type")?.CastToString()?.ToLowerInvariant() ?? "flat";
        string source = t.Get("source")?.CastToString() ?? "lua";
        bool showText = t.Get("showText").IsNil() || t.Get("showText").CastToBool();
        // Cap enforcement is the default. Lua calls must explicitly
        // opt in to bypassing the cap.
        bool applyAtLimit = t.Get("applyAtLimit")?.CastToBool() ?? false;

        if (string.IsNullOrEmpty(stat))
        {
            Debug.LogWarning("[BattleUnitLua] missing 'stat' field in addBattleStatModifier");
            yield break;
        }

        // Pre-flight: if the stat has a min/max declared in GameDatabase
        // and the stat is already pinned at that bound in the desired
        // direction, the modifier is a no-op. Skip it, optionally
        // flashing "IMMUNE". applyAtLimit lets explicit Lua callers skip the
        // guard.
        StatModifierType statType = typeStr switch
        {
            "percent" => StatModifierType.Percent,
            "multiplier" => StatModifierType.Multiplier,
            _ => StatModifierType.Flat
        };

        StatJson statDef = GameDatabase.Instance.GetCoreStat(stat);
        if (statDef == null) statDef = GameDatabase.Instance.GetDerivedStat(stat);
        if (statDef != null && !applyAtLimit)
        {
            // Multipliers are judged against 1 and the other types against 0. For example, a
            // multiplier of 0.8 lowers the stat and a flat -5 lowers it.
            bool wantsLower = statType == StatModifierType.Multiplier ? value < 1f : value < 0f;
            bool wantsHigher = statType == StatModifierType.Multiplier ? value > 1f : value > 0f;
            float current = Source.GetFinalStat(stat);
            // The modifier is pinned when it pushes toward a bound the stat already sits at. For
            // example, with a minimum of 0 and a current value of 0, a -3 modifier is skipped.
            bool pinned = (wantsLower && current <= statDef.min) || (wantsHigher && current >= statDef.max);
            if (pinned)
            {
                if (showText && BattleLog.Records(Source))
                    BattleLog.Add(BattleLog.Kind.Status,
                        $"{BattleLog.Name(Source)}'s {StatShortName(stat)} can't go any {(wantsHigher ? "higher" : "lower")}");
                if (showText && View != null)
                    yield return FloatingText("IMMUNE", new Color(1f, 1f, 0f), 2f);
                yield break;
            }
        }

        Source.AddBattleModifier(stat, value, statType, source);

        // Real change (not the no-op sentinel) — journal it.
        if (showText && BattleLog.Records(Source)
            && !Mathf.Approximately(value, statType == StatModifierType.Multiplier ? 1f : 0f))
        {
            string amount = statType switch
            {
                StatModifierType.Percent => (value > 0 ? "+" : "") + BattleLog.Number(value) + "%",
                StatModifierType.Multiplier => "x" + value.ToString("0.##",
                    System.Globalization.CultureInfo.InvariantCulture),
                _ => (value > 0 ? "+" : "") + BattleLog.Number(value)
            };
            BattleLog.Add(BattleLog.Kind.Status,
                $"{BattleLog.Name(Source)} gets {amount} {StatShortName(stat)}");
        }

        // The floater checks against 0 even for multipliers. A multiplier of 1 still shows "+1",
        // and a multiplier of 1.5 rounds to "+2".
        if (showText && View != null && !Mathf.Approximately(value, 0f))
        {
            string statName = stat.ToUpper();
            CoreStatJson core = GameDatabase.Instance.CoreStatDb.Get(stat);
            if (core != null) statName = core.shortName.ToUpper();
            else
            {
                var derived = GameDatabase.Instance.DerivedStatDb.Get(stat);
                if (derived != null) statName = derived.shortName.ToUpper();
            }

            int rounded = Mathf.RoundToInt(value);
            string sign = rounded > 0 ? "+" : "";
            string text = $"{sign}{rounded} {statName}";

            var color = new Color(1f, 1f, 0f);
            var duration = 2f;

            var routine = FloatingText(text, color, duration);

            yield return routine;
        }
    }

    public DynValue addBattleStatModifier(DynValue table, Script script)
    {
        var routine = _ApplyModifierAndGetFloatText(table, script);

        // The routine is never null, so a routine is always started and the returned nil does not
        // mean failure.
        if (routine != null)
            LuaExecutor.Instance.Run(routine);

        return DynValue.Nil;
    }

    public DynValue addBattleStatModifierBlocking(DynValue table, Script script)
    {
        var routine = _ApplyModifierAndGetFloatText(table, script);

        if (routine == null)
            return DynValue.Nil;

        var wrapped = DynValue.FromObject(script, routine);
        return DynValue.NewYieldReq(new[] { wrapped });
    }

    /// <summary>
    /// Returns true if the unit has an active instance of the named passive,
    /// or if a party member's personality or race grants it.
    /// </summary>
    public bool hasPassive(string id)
    {
        if (string.IsNullOrEmpty(id) || Source.member == null) return false;
        if (Source.member.AllKnownPassives.TryGetValue(id, out var passive) && passive.isActive)
            return true;

        return Source.member is PartyMember pm && (pm.HasPersonality(id) || PartyRaces.Grants(pm, id));
    }

    /// <summary>
    /// Returns the race id of a party member, or nil for enemies.
    /// </summary>
    public string getRace()
    {
        if (!(Source.member is PartyMember pm))
            return null;

        return PartyRaces.Of(pm)?.id;
    }

    public void addTemporaryAction(string actionId)
    {
        // No null check on the header, unlike addInfusion.
        var header = GameDatabase.Instance.GetAction(actionId);
        Source.AddTemporaryAction(header);
    }

    /// <summary>
    /// Returns the action ids of every currently-active action on this unit.
    /// Useful for checking what skills a status or enemy currently grants.
    /// </summary>
    public List<string> getActiveActionIds() => Source.ActiveActions.Keys.ToList();

    /// <summary>
    /// True only if the action is active on this unit and its member entry
    /// is both active and learned.
    /// </summary>
    public bool hasAction(string actionId)
    {
        if (string.IsNullOrEmpty(actionId)) return false;
        return Source.ActiveActions.TryGetValue(actionId, out var am)
            && am.member != null && am.member.isActive && am.member.learned;
    }

    /// <summary>
    /// Returns the action ids of every non-temporary action this unit has
    /// learned. Unlike <c>getActiveActionIds</c>, this includes learned
    /// actions that are currently inactive.
    /// </summary>
    public List<string> getLearnedActionIds()
        => Source.AllKnownActions
            .Where(kv => kv.Value.learned && !kv.Value.isTemporary)
            .Select(kv => kv.Key)
            .ToList();

    /// <summary>
    /// Returns the battle cooldown of the named action instance for this unit.
    /// Returns 0 if no instance is available.
    /// </summary>
    public int getActionCooldown(string actionId)
    {
        // GetOrCreateActionInstance may create an instance just to read its cooldown; a null
        // result reads as 0.
        var inst = Source.GetOrCreateActionInstance(actionId);
        return inst?.currentCooldown ?? 0;
    }

    /// <summary>
    /// Sets the battle cooldown of the named action instance. Battle-only.
    /// </summary>
    public void setActionCooldown(string actionId, int value)
    {
        var inst = Source.GetOrCreateActionInstance(actionId);
        if (inst != null) inst.currentCooldown = value;
    }

    public void addInfusion(string actionId, BattleUnitLua caster = null)
    {
        var header = GameDatabase.Instance.GetAction(actionId);
        if (header == null)
            return;

        Source.AddInfusion(header);

        var infusedName = header.Json.displayName;
        if (BattleLog.Records(Source))
        {
            // Attribute the gain when we know who stored it; caster-less
            // calls keep the plain passive voice.
            var item = BattleLog.Action(infusedName);
            BattleLog.Add(BattleLog.Kind.Status, caster != null
                ? $"{BattleLog.Name(caster.Source)} stores {item} in {BattleLog.Name(Source)}'s weapon"
                : $"{BattleLog.Name(Source)}'s weapon stores {item}");
        }

        var hud = BattleHud.Current;
        if (View != null && hud != null && !string.IsNullOrEmpty(infusedName))
            hud.StartCoroutine(FloatingText($"+{infusedName.ToUpperInvariant()}", InfusionTextColor, 1f));
    }

    public void setInfusion(string actionId)
    {
        var header = GameDatabase.Instance.GetAction(actionId);
        Source.SetInfusion(header);
    }

    public void clearInfusion()
    {
        Source.ClearInfusion();
    }

    public List<string> getInfusionIds()
    {
        return Source.Infusions.Select(i => i.Json.id).ToList();
    }

    // --- Chance-on-hit actions ---------------------------------------------

    public List<string> getChanceOnHitActionIds()
    {
        return Source.GetChanceOnHitActionIds();
    }

    public void addChanceOnHitAction(string actionId)
    {
        Source.AddBattleChanceOnHitAction(actionId);
    }

    public Table getBattleModifiers(Script script)
    {
        Table table = new Table(script);
        int index = 1;

        foreach (var mod in Source.GetBattleModifierSnapshot())
        {
            Table entry = new Table(script);
            entry["stat"] = mod.StatId;
            entry["value"] = mod.Value;
            entry["type"] = mod.Type.ToString().ToLowerInvariant();
            entry["source"] = mod.Source;

            table[index++] = entry;
        }

        return table;
    }

    public void setBattleModifiers(DynValue table)
    {
        if (table.Type != DataType.Table)
        {
            // Anything other than a table clears every modifier.
            Source.SetBattleModifiers(new List<StatModifier>());
            return;
        }

        List<StatModifier> list = new List<StatModifier>();

        foreach (DynValue value in table.Table.Values)
        {
            if (value.Type != DataType.Table)
                continue;

            var t = value.Table;
            string stat = t.Get("stat")?.CastToString();
            float amount = (float)(t.Get("value")?.CastToNumber() ?? 0);
            string typeStr = t.Get("type")?.CastToString()?.ToLowerInvariant() ?? "flat";
            string source = t.Get("source")?.CastToString();

            StatModifierType type = typeStr switch
            {
                "percent" => StatModifierType.Percent,
                "multiplier" => StatModifierType.Multiplier,
                _ => StatModifierType.Flat
            };

            // Entries without a stat are dropped silently. Unlike addBattleStatModifier, there is
            // no bound check, log or floater, and a missing source stays null.
            if (!string.IsNullOrEmpty(stat))
                list.Add(new StatModifier(stat, amount, type, source));
        }

        Source.SetBattleModifiers(list);
    }

    public void clearBattleModifiers()
    {
        Source.ClearBattleModifiers();
    }

    /// <summary>
    /// Clears every battle stat modifier, playing the plain-voice log line and
    /// the yellow per-stat "-N STAT" floaters. Yieldable — callers wait so the
    /// floaters land — but the clear has already happened by the time it's returned.
    /// </summary>
    public DynValue clearBattleModifiersBlocking(Script script)
    {
        var routine = ClearBattleModifiersRoutine();
        return DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
    }

    private IEnumerator ClearBattleModifiersRoutine()
    {
        var snapshot = Source.GetBattleModifierSnapshot();
        // Exits early when there are no modifiers, so no empty log line is written.
        if (snapshot.Count == 0) yield break;

        // Clears before any floater plays, so the stats have already changed by the time the
        // caller waits.
        Source.ClearBattleModifiers();
        if (BattleLog.Records(Source))
            BattleLog.Add(BattleLog.Kind.Status, $"{BattleLog.Name(Source)}'s stat changes are cleared");

        if (View == null) yield break;

        var yellow = new Color(1f, 1f, 0f);
        foreach (var mod in snapshot)
        {
            if (Mathf.Approximately(mod.Value, 0f)) continue;

            string statName = mod.StatId.ToUpper();
            CoreStatJson core = GameDatabase.Instance.CoreStatDb.Get(mod.StatId);
            if (core != null) statName = core.shortName.ToUpper();
            else
            {
                var derived = GameDatabase.Instance.DerivedStatDb.Get(mod.StatId);
                if (derived != null) statName = derived.shortName.ToUpper();
            }

            // The floater shows the reverse of each removed value: removing +5 shows "-5", and
            // removing -3 shows "+3".
            int rounded = Mathf.RoundToInt(-mod.Value);
            string sign = rounded > 0 ? "+" : "";
            string text = $"{sign}{rounded} {statName}";

            yield return FloatingText(text, yellow, 2f);
        }
    }

    private static bool EchoesLoggedEvent(string text)
    {
        var t = text.Trim();
        return string.Equals(t, "CANCEL", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "IMMUNE", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Short display name for a core/derived stat id ("atk", "wis"...).</summary>
    private static string StatShortName(string stat)
    {
        CoreStatJson core = GameDatabase.Instance.CoreStatDb.Get(stat);
        if (core != null) return core.shortName.ToUpper();
        DerivedStatJson derived = GameDatabase.Instance.DerivedStatDb.Get(stat);
        if (derived != null) return derived.shortName.ToUpper();
        return stat.ToUpper();
    }

    /// <summary>
    /// Returns this unit's current grid coordinates in battle
    /// (see BattlePosition.Column/Row).
    /// </summary>
    public int getRow() => Source.Position.Row;
    public int getColumn() => Source.Position.Column;

    /// <summary>True if this unit counts as remains.</summary>
    public bool hasRemains() => BattleTargeting.IsRemains(Source);

    /// <summary>
    /// Binds this fallen unit as remains (false if that fails or there is no
    /// battle). burst=false binds it where it lies instead of bursting it to a
    /// random open slot first.
    /// </summary>
    public bool consumeRemains(bool burst = true)
        => BattleController.Instance != null && BattleController.Instance.ConsumeRemains(Source, burst);

    /// <summary>
    /// Records this unit's battle buffs for the next battle. Returns
    /// how many persisted (0 if the unit is dead or removed from battle).
    /// </summary>
    public int keepBuffsForNextBattle()
        => !Source.IsAlive() || Source.IsRemovedFromBattle ? 0 : HoldoverRule.Keep(Source);

    /// <summary>
    /// Moves this unit to a row within its existing column and slides its
    /// view home to the new position.
    /// </summary>
    public DynValue setRow(int row, Script script)
    {
        var routine = SetRowRoutine(row);
        var yieldResult = DynValue.NewYieldReq(new[] { DynValue.FromObject(script, routine) });
        script.Globals["__yield"] = yieldResult;
        return yieldResult;
    }

    private IEnumerator SetRowRoutine(int row)
    {
        // Anchored enemies are fixed by design, so set_row no-ops rather
        // than dragging an anchor off its authored spot.
        if (isAnchored) yield break;
        int prev = Source.Position.Row;
        var moved = row != prev;
        if (moved) BattleLog.RowChanged(Source, row);
        // Called even when the row is unchanged. Logging, re-aiming and settling remains happen
        // only on a real move.
        Source.ChangeRow(row);
        if (moved)
        {
            // Re-aim charges whose projection keys off this unit's position.
            BattleController.Instance?.RefreshPendingTargets();
            // Moving an enemy can reshape the enemy lines, so remains are re-settled.
            if (Source.IsEnemy) BattleController.Instance?.SettleRemains();
        }
        var view = View;
        if (view != null)
        {
            yield return view.MoveHome(0.25f);

            // Enemies keep a separate UI entry; this rebuilds its anchors so
            // the HP/status panel follows the moved model.
            if (Source.IsEnemy && BattleView.Instance != null)
                BattleView.Instance.UpdateEnemyEntryPosition(Source);
        }
        // Unlike changeRow, this fires for enemies too, and also when the row is unchanged.
        yield return LuaHookDispatcher.Run("onRowChange", Source, prev, row);
    }

    private static readonly Color InfusionTextColor = new Color(1f, 0.847f, 0.42f);
}
