using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MoonSharp.Interpreter;

// =====================================================================================================================
// LuaPassiveHooks.cs
// -----------------------------------------------------------------------------------------------------------------
// Unity-side coroutine runners that invoke Lua passive hook functions on behalf of the battle engine and the
// post-battle flow. Every method here is a thin wrapper: look up the hook function on a PassiveInstance,
// build the argument DynValues (wrapping the C# side in its Lua-compatible LuaWrapper type), call it through
// LuaExecutor.Instance.RunLua (which handles both plain calls and yield-supporting coroutines uniformly), and
// optionally read a return value back out via the onResult callback.
//
// A few names to look out for here:
// - PassiveLua
//   In Lua, 'passive' itself is a type
// - BattleUnitLua
//   This is what is passed into Lua from this C#, as the raw BattleUnit is not Lua-compatible.
//   Same thing with ActionLua, PassiveLua, and all the other lua-compatible wrappers
// =====================================================================================================================


public static class LuaPassiveHooks
{
    // =================================================================================================================
    // Key items
    //
    // Key items are a third passive source alongside member levelups and equipped charms. They are represented as
    // PassiveInstances on the shared ExpeditionState and must participate in every other existing hook runner.
    // =================================================================================================================
    static IEnumerable<PassiveInstance> GetGlobalKeyItemRunEffects() =>
        ExpeditionState.Instance?.GetActiveKeyItemRunEffects() ?? Enumerable.Empty<PassiveInstance>();

    // Collapses the duplicate key-item entries created when each captured member receives the same run passive.
    // Without this, a key-item hook would run once per party member instead of once per key item.
    static IEnumerable<PassiveInstance> GetActivePassives(BattleUnit unit)
    {
        // A null unit yields no passives, so every runner built on this does nothing for it
        // instead of throwing.
        if (unit == null) return Enumerable.Empty<PassiveInstance>();

        IEnumerable<PassiveInstance> unitPassives = unit.member?.GetAllActivePassives()
            ?? Enumerable.Empty<PassiveInstance>();
        // Enemies never receive key-item run effects; only player-side units have them appended.
        if (unit.IsEnemy) return unitPassives;

        // Duplicates are dropped by passiveId, ignoring case, and the first entry in each group is
        // kept. The unit's own passives come before key items in the concatenation, so a member's
        // own copy of a passive wins over a key-item entry with the same id. Grouping keeps the
        // first-seen order of the ids, so hook order matches the order the unit lists its
        // passives, followed by any key items it doesn't already carry.
        return unitPassives
            .Concat(GetGlobalKeyItemRunEffects())
            .GroupBy(p => p.passiveId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First());
    }

    static IEnumerable<BattleUnit> GetBattleUnits()
    {
        BattleController bc = BattleController.Instance;
        if (bc == null)
            return Enumerable.Empty<BattleUnit>();
        // Player units are listed before enemy units, so every all-units runner visits the player
        // side first. Cast<BattleUnit>() lets the two lists concatenate as one sequence.
        return bc.playerUnits.Cast<BattleUnit>().Concat(bc.enemyUnits);
    }

    // =================================================================================================================
    // Core runner: called directly by hook methods unless a hook needs a return-value callback or typed DynValue
    // args.
    // =================================================================================================================
    public static System.Collections.IEnumerator RunHookCoroutine(BattleUnit unit, string hookName, Func<PassiveInstance, object[]> argsFactory)
    {
        foreach (PassiveInstance passive in GetActivePassives(unit))
        {
            if (!passive.IsHookRegistered(hookName)) continue;
            DynValue function = passive.GetHookFunction(hookName);
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            object[] args = argsFactory(passive);
            // Each argument is converted through FromObject, so a null entry, such as a missing
            // action or healer, reaches Lua as nil.
            DynValue[] luaArgs = args.Select(a => DynValue.FromObject(script, a)).ToArray();

            PassiveHeader header = passive.GetHeader();
            string hookDisplayName = header?.Json.displayName;
            // The info box and the battle log show a hook only when its passive has a display name
            // and isn't marked hidden. Silent passives still run; they just leave no visible
            // trace.
            bool showInfo = header?.Json.hidden != true && !string.IsNullOrEmpty(hookDisplayName);

            bool didYield = false;
            if (showInfo)
            {
                InfoBoxController.Instance?.SetOverrideMessage(hookDisplayName);
            }
            // When the hook isn't shown, a default Scope is created so BattleLog.End below can be
            // called unconditionally.
            BattleLog.Scope logScope = showInfo
                ? BattleLog.BeginProc(passive.Owner != null ? unit : null, hookDisplayName, false)
                : default;

            yield return LuaExecutor.Instance.RunLua(function, script,
                null,
                (yielded) => didYield = yielded,
                luaArgs);

            // The log scope is closed before the info box is cleared. Each passive's scope
            // therefore ends before the next passive's scope begins, and procs don't nest.
            BattleLog.End(logScope);
            if (showInfo)
            {
                // If the hook never yielded, the message is cleared at once. A yielding hook lets
                // the message clear normally so it stays visible while its coroutine plays out.
                InfoBoxController.Instance?.ClearOverrideMessage(!didYield);
            }
        }
    }

    public static System.Collections.IEnumerator RunOnInterruptHooks(BattleUnit interrupter, BattleUnit interrupted, ActionInstance interruptedAction)
    {
        yield return RunHookCoroutine(interrupter, "onInterrupt",
            passive => new object[] { new BattleUnitLua(interrupter), new ActionLua(interruptedAction), new BattleUnitLua(interrupted), new PassiveLua(passive) });
    }

    public static System.Collections.IEnumerator RunOnInterruptedHooks(BattleUnit interrupted, BattleUnit interrupter, ActionInstance interruptedAction)
    {
        yield return RunHookCoroutine(interrupted, "onInterrupted",
            passive => new object[] { new BattleUnitLua(interrupted), new ActionLua(interruptedAction), new BattleUnitLua(interrupter), new PassiveLua(passive) });
    }

    // Runs before any hitbox execution — allows passives to redirect or expand the target list.
    // The modified list is returned via an out param since coroutines can't return values directly.
    public static System.Collections.IEnumerator RunModifyTargets(BattleUnit caster, List<BattleUnitLua> originalTargets, ActionInstance action, List<BattleUnitLua> modifiedTargetsOut)
    {
        bool modified = false;
        // The working copy means the caller's list isn't touched while hooks run; it is written
        // back once, after every hook has had its turn.
        List<BattleUnitLua> current = new List<BattleUnitLua>(originalTargets);

        foreach (BattleUnit unit in GetBattleUnits())
        {
            // Dead units' passives don't get to retarget, even if they are registered for
            // modifyTargets.
            if (!unit.IsAlive()) continue;
            foreach (PassiveInstance passive in GetActivePassives(unit))
            {
                if (!passive.IsHookRegistered("modifyTargets")) continue;
                DynValue function = passive.GetHookFunction("modifyTargets");
                if (function.Type != DataType.Function) continue;
                Script script = passive.GetHeader().Script;

                // The Lua table is rebuilt from 'current' for every passive. Each modifyTargets
                // hook therefore sees the list left by the previous hook, and the hooks chain
                // instead of each seeing the original targets.
                DynValue luaTargets = DynValue.NewTable(script);
                foreach (BattleUnitLua t in current)
                    luaTargets.Table.Append(UserData.Create(t));

                DynValue luaCaster  = DynValue.FromObject(script, new BattleUnitLua(caster));
                DynValue luaAction  = DynValue.FromObject(script, new ActionLua(action));
                DynValue luaOwner   = DynValue.FromObject(script, new BattleUnitLua(unit));

                DynValue returnValue = DynValue.Nil;

                PassiveHeader header = passive.GetHeader();
                string hookDisplayName = header?.Json.displayName;
                bool showInfo = header?.Json.hidden != true && !string.IsNullOrEmpty(hookDisplayName);

                bool didYield = false;
                if (showInfo)
                {
                    InfoBoxController.Instance?.SetOverrideMessage(hookDisplayName);
                }
                BattleLog.Scope logScope = showInfo
                    ? BattleLog.BeginProc(passive.Owner != null ? unit : null, hookDisplayName, false)
                    : default;

                yield return LuaExecutor.Instance.RunLua(function, script,
                    (r) => returnValue = r,
                    (yielded) => didYield = yielded,
                    luaCaster, luaTargets, luaAction, luaOwner);

                // Only a returned table replaces the target list; its BattleUnitLua entries become the new targets.
                if (returnValue.Type == DataType.Table)
                {
                    // The pre-replacement list is kept only so the retarget log can show the
                    // before and after.
                    List<BattleUnitLua> previousTargets = current;
                    modified = true;
                    // A returned table replaces the whole list rather than merging into it.
                    // Entries that aren't BattleUnitLua userdata are dropped, so a table such as {
                    // unitA, 5, "x" } yields just [unitA], and an empty table clears every target.
                    current = new List<BattleUnitLua>();
                    foreach (DynValue val in returnValue.Table.Values)
                    {
                        if (val.Type == DataType.UserData && val.ToObject() is BattleUnitLua t)
                            current.Add(t);
                    }
                    // Sync the modified list back into the action so the engine's index lookup
                    // (used for hitbox sequencing) matches the list we're returning out
                    action.SetTargets(current.Select(t => t.Source).ToList());
                    if (showInfo)
                    {
                        BattleLog.Retargeted(action,
                            previousTargets.Select(t => t.Source),
                            current.Select(t => t.Source));
                    }
                }

                BattleLog.End(logScope);
                if (showInfo)
                {
                    InfoBoxController.Instance?.ClearOverrideMessage(!didYield);
                }
            }
        }

        // originalTargets is always overwritten with the final list, even when no hook changed it.
        // In that case it gets the same entries back.
        originalTargets.Clear();
        originalTargets.AddRange(current);

        if (modified)
            action.SetTargets(current.Select(t => t.Source).ToList());

        // The out list is filled only when at least one hook returned a table. A hook that
        // returned a table with no BattleUnitLua entries also leaves it empty, so an empty out
        // list alone doesn't tell the caller whether a hook retargeted to nothing or no hook
        // changed anything.
        if (modified)
            modifiedTargetsOut.AddRange(current);
    }

    // =================================================================================================================
    // Targeting override — runs after resolution, before executor splits targets into player/enemy subsets.
    // Gives passives/statuses a chance to expand or alter how a move's targeting resolves (e.g. a charm that grants one more target).
    // =================================================================================================================
    public static System.Collections.IEnumerator RunModifyTargeting(BattleUnit caster, ActionInstance action)
    {
        // The override is consulted across both sides, so an enemy's passive can change how a
        // player's move resolves, and the reverse.
        foreach (BattleUnit unit in GetBattleUnits())
        {
            if (!unit.IsAlive()) continue;
            foreach (PassiveInstance passive in GetActivePassives(unit))
            {
                if (!passive.IsHookRegistered("modifyTargeting")) continue;
                DynValue function = passive.GetHookFunction("modifyTargeting");
                if (function.Type != DataType.Function) continue;
                Script script = passive.GetHeader().Script;

                DynValue luaCaster = DynValue.FromObject(script, new BattleUnitLua(caster));
                DynValue luaAction = DynValue.FromObject(script, new ActionLua(action));
                DynValue luaOwner  = DynValue.FromObject(script, new BattleUnitLua(unit));

                DynValue returnValue = DynValue.Nil;

                yield return LuaExecutor.Instance.RunLua(function, script,
                    (r) => returnValue = r,
                    null,
                    luaCaster, luaAction, luaOwner);

                // Only a string naming a TargetingRule is honoured, matched ignoring case. Any
                // other return value leaves the override untouched. Every unit is visited, so the
                // last passive returning a valid name decides the override.
                if (returnValue.Type == DataType.String && Enum.TryParse(returnValue.String, true, out TargetingRule rule))
                    action.TargetingOverride = rule;
            }
        }
    }

    public static System.Collections.IEnumerator RunBattleStartHooks(BattleUnit unit)
    {
        return RunHookCoroutine(unit, "onBattleStart",
            passive => new object[] { new BattleUnitLua(unit), new PassiveLua(passive) });
    }

    public static System.Collections.IEnumerator RunOnBattleApplyOtherStatusHooks(BattleUnit caster, BattleUnit unit, StatusInstance inst, System.Action<bool> onResult)
    {
        bool cancel = false;
        foreach (PassiveInstance passive in GetActivePassives(unit))
        {
            if (!passive.IsHookRegistered("onBattleApplyOtherStatus")) continue;
            DynValue function = passive.GetHookFunction("onBattleApplyOtherStatus");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            DynValue luaStatus = DynValue.FromObject(script, new StatusLua(inst));
            DynValue luaOwner = DynValue.FromObject(script, BattleUnitLua.For(unit));
            DynValue luaCaster = DynValue.FromObject(script, BattleUnitLua.For(caster));
            DynValue luaPassive = DynValue.FromObject(script, new PassiveLua(passive));

            bool ret = false;
            yield return LuaExecutor.Instance.RunLua(function, script, (r) => { if (r.Type == DataType.Boolean && r.Boolean == true) { ret = true; } },
                null, luaStatus, luaOwner, luaCaster, luaPassive);
            // The first hook that returns true cancels the status application and stops the loop.
            // Later passives on the unit are not run at all. Any return value other than boolean
            // true counts as no veto.
            if (ret) { cancel = true; break; }
        }
        // onResult is always invoked exactly once, with false when no passive is registered.
        onResult(cancel);
    }

    public static System.Collections.IEnumerator RunBattleEndHooks(bool victory)
    {
        // Every unit gets onBattleEnd, including dead ones, because there is no alive filter here.
        foreach (BattleUnit unit in GetBattleUnits())
        {
            yield return RunHookCoroutine(unit, "onBattleEnd",
                passive => new object[] { new BattleUnitLua(unit), victory, new PassiveLua(passive) });
        }
    }

    // =================================================================================================================
    // Runs once per already-alive unit other than the one that joined
    // =================================================================================================================
    public static System.Collections.IEnumerator RunUnitJoinedHooks(BattleUnit joined)
    {
        // The unit list is snapshotted with ToList because a hook may add or remove battlers while
        // this enumeration is still running.
        foreach (BattleUnit unit in GetBattleUnits().ToList())
        {
            // The joining unit never reacts to itself, and dead units don't react.
            if (unit == joined || !unit.IsAlive()) continue;
            yield return RunHookCoroutine(unit, "onUnitJoined",
                passive => new object[] { BattleUnitLua.For(unit), BattleUnitLua.For(joined), new PassiveLua(passive) });
        }
    }

    public static System.Collections.IEnumerator RunTurnStartHooks(BattleUnit unit)
    {
        return RunHookCoroutine(unit, "onTurnStart",
            passive => new object[] { new BattleUnitLua(unit), new PassiveLua(passive) });
    }

    public static System.Collections.IEnumerator RunTurnEndHooks(BattleUnit unit)
    {
        return RunHookCoroutine(unit, "onTurnEnd",
            passive => new object[] { new BattleUnitLua(unit), new PassiveLua(passive) });
    }

    public static System.Collections.IEnumerator RunOnDeathHooks(BattleUnit unit)
    {
        return RunHookCoroutine(unit, "onDeath",
            passive => new object[] { new BattleUnitLua(unit), new PassiveLua(passive) });
    }

    public static System.Collections.IEnumerator RunOnKillHooks(BattleUnit killer, BattleUnit target, float overflow)
    {
        return RunHookCoroutine(killer, "onKill",
            passive => new object[] { BattleUnitLua.For(killer), BattleUnitLua.For(target), overflow, new PassiveLua(passive) });
    }

    public static System.Collections.IEnumerator RunOnFatalHooks(BattleUnit killer, BattleUnit target, float overflow)
    {
        return RunHookCoroutine(killer, "onFatal",
            passive => new object[] { BattleUnitLua.For(killer), BattleUnitLua.For(target), overflow, new PassiveLua(passive) });
    }

    public static System.Collections.IEnumerator RunActionExecutedHooks(ActionInstance action)
    {
        // Without a caster there is no passive owner to look up, so the action is ignored.
        if (action?.caster == null) yield break;

        foreach (PassiveInstance passive in GetActivePassives(action.caster))
        {
            if (!passive.IsHookRegistered("onActionExecuted")) continue;
            DynValue function = passive.GetHookFunction("onActionExecuted");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            ActionLua luaAction = new ActionLua(action);
            PassiveLua luaPassive = new PassiveLua(passive);
            DynValue luaActionArg = DynValue.FromObject(script, luaAction);
            DynValue luaPassiveArg = DynValue.FromObject(script, luaPassive);
            yield return LuaExecutor.Instance.RunLua(function, script, null, null,
                luaActionArg, luaPassiveArg);
        }
    }

    // Runs after cost is deducted and before ComputeExecutionPlan / RunExecution. Reached from the start of
    // BattleController's RunExecution coroutine. Behavior changes passives use this to set
    // flags on PassiveInstance when placed inside of the 'onPreExecute' hook, and the corresponding flag predicates
    // gate which hitbox swaps are honored. Does in fact fire for no-target actions (Channel, Guard, Charge via no-target) because RunExecution always runs, and for the player even when 0 targets remain after interrupt processing.
    public static System.Collections.IEnumerator RunOnPreExecuteHooks(ActionInstance action)
    {
        // A null action or casterless action runs no pre-execute hooks.
        if (action?.caster == null) yield break;

        foreach (PassiveInstance passive in GetActivePassives(action.caster))
        {
            if (!passive.IsHookRegistered("onPreExecute")) continue;
            DynValue function = passive.GetHookFunction("onPreExecute");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            ActionLua luaAction = new ActionLua(action);
            PassiveLua luaPassive = new PassiveLua(passive);
            DynValue luaActionArg = DynValue.FromObject(script, luaAction);
            DynValue luaPassiveArg = DynValue.FromObject(script, luaPassive);
            yield return LuaExecutor.Instance.RunLua(function, script, null, null,
                luaActionArg, luaPassiveArg);
        }
    }

    public static System.Collections.IEnumerator RunOnHitHooks(BattleUnit caster, BattleUnit target, int damage, bool isCrit, ActionInstance action, string hitType)
    {
        return RunHookCoroutine(caster, "onHit", passive =>
            new object[] {
                new BattleUnitLua(caster),
                new BattleUnitLua(target),
                damage,
                isCrit,
                action != null ? new ActionLua(action) : null,
                hitType,
                new PassiveLua(passive)  
            });
    }

    public static System.Collections.IEnumerator RunOnHitTakenHooks(BattleUnit caster, BattleUnit target, int damage, bool isCrit, string hitType, ActionInstance action)
    {
        return RunHookCoroutine(target, "onHitTaken", passive =>
            new object[] {
                new BattleUnitLua(caster),
                new BattleUnitLua(target),
                damage,
                isCrit,
                action != null ? new ActionLua(action) : null,
                hitType,
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnCritHooks(BattleUnit caster, BattleUnit target, int damage)
    {
        return RunHookCoroutine(caster, "onCrit", passive =>
            new object[] {
                new BattleUnitLua(caster),
                new BattleUnitLua(target),
                damage,
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnMissHooks(BattleUnit caster, BattleUnit target)
    {
        return RunHookCoroutine(caster, "onMiss", passive =>
            new object[] {
                new BattleUnitLua(caster),
                new BattleUnitLua(target),
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnDodgeHooks(BattleUnit dodger, BattleUnit attacker)
    {
        return RunHookCoroutine(dodger, "onDodge", passive =>
            new object[] {
                new BattleUnitLua(dodger),
                new BattleUnitLua(attacker),
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnActionSelectHooks(BattleUnit unit, ActionInstance action)
    {
        return RunHookCoroutine(unit, "onActionSelect", passive =>
            new object[] {
                new BattleUnitLua(unit),
                new ActionLua(action),
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnAllyActionHooks(BattleUnit observer, BattleUnit ally, ActionInstance action)
    {
        return RunHookCoroutine(observer, "onAllyAction", passive =>
            new object[] {
                new BattleUnitLua(observer),
                new BattleUnitLua(ally),
                new ActionLua(action),
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnAllyDeathHooks(BattleUnit observer, BattleUnit dead)
    {
        return RunHookCoroutine(observer, "onAllyDeath", passive =>
            new object[] {
                new BattleUnitLua(observer),
                new BattleUnitLua(dead),
                new PassiveLua(passive)
            });
    }

    // Remaining allies of the hit unit react to it being hit/damaged, whether or not the hit killed it. A killing
    // blow also fires onAllyDeath afterward. Runs after the hit resolves, so the unit's HP is already final.
    public static System.Collections.IEnumerator RunOnAllyHitTakenHooks(BattleUnit observer, BattleUnit ally, int damage, bool isCrit, string hitType, ActionInstance action)
    {
        return RunHookCoroutine(observer, "onAllyHitTaken", passive =>
            new object[] {
                new BattleUnitLua(observer),
                new BattleUnitLua(ally),
                damage,
                isCrit,
                action != null ? new ActionLua(action) : null,
                hitType,
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnAllyCritHooks(BattleUnit critter, BattleUnit target, int damage)
    {
        // With no critter there is no side to compare against, so nothing runs.
        if (critter == null) yield break;
        // The list is snapshotted because hooks may change the battle rosters mid-loop.
        foreach (BattleUnit unit in GetBattleUnits().ToList())
        {
            // A unit never receives onAllyCrit for its own crit; onCrit covers that case.
            if (unit == critter) continue;
            // Only units on the critter's own side react. The critter itself and dead or removed
            // units are skipped.
            if (unit.IsEnemy != critter.IsEnemy) continue;
            if (!unit.IsAlive() || unit.IsRemovedFromBattle) continue;

            yield return RunHookCoroutine(unit, "onAllyCrit", passive =>
                new object[] {
                    BattleUnitLua.For(unit),
                    BattleUnitLua.For(critter),
                    target != null ? BattleUnitLua.For(target) : null,
                    damage,
                    new PassiveLua(passive)
                });
        }
    }

    // Every other member of the dead unit's side reacts to the kill. killer is nil when the unit died of a script
    // (TakeScriptDeathForJson), which has no responsible battler.
    public static System.Collections.IEnumerator RunOnEnemyDeathHooks(BattleUnit observer, BattleUnit dead, BattleUnit killer)
    {
        return RunHookCoroutine(observer, "onEnemyDeath", passive =>
            new object[] {
                BattleUnitLua.For(observer),
                BattleUnitLua.For(dead),
                killer != null ? BattleUnitLua.For(killer) : null,
                new PassiveLua(passive)
            });
    }

    // Fires after a status the passive's owner applied to a target ends, EXCEPT for reason 'replaced' so a status
    // instance overwriting itself doesn't count as ending. 'reason' matches the strings in TickStatusesAtTurnEnd
    // ("expired" | "duration" | "removed"); consumeChargeStatus's later inst.Remove("consumed") would otherwise
    // double-fire the same hook, so that path is handled at its existing consume sites.
    public static System.Collections.IEnumerator RunOnAppliedStatusEndHooks(BattleUnit applier, BattleUnit target, StatusInstance inst, string reason)
    {
        // All three are required. A missing applier, target or status skips the hook entirely
        // rather than passing nil into Lua.
        if (applier == null || target == null || inst == null) yield break;
        yield return RunHookCoroutine(applier, "onAppliedStatusEnd", passive =>
            new object[] {
                BattleUnitLua.For(applier),
                BattleUnitLua.For(target),
                new StatusLua(inst),
                reason,
                new PassiveLua(passive)
            });
    }

    // Notifies the HEALED unit's passives/statuses that it just received a heal — even when it was healed by the
    // unit's own action (a self-heal charm) rather than another unit. amount is the FINAL heal the unit received
    // (after healingPowerModifier, caster-side modifyHealing, and barrier-block arbitration); overheal is HP that
    // was wasted because the unit was already at max, so amount - overheal is effectively HP gained.
    //
    // healer is nil when the unit restored its own HP via PartyMember.RestoreHP (a key-item or on-enter effect)
    // rather than via a battler's ApplyHealing — there was no separate caster, so the hook receives nil.
    public static System.Collections.IEnumerator RunOnReceiveHealHooks(BattleUnit target, BattleUnit healer, float amount)
    {
        return RunHookCoroutine(target, "onReceiveHeal", passive =>
            new object[] {
                new BattleUnitLua(target),
                healer != null ? new BattleUnitLua(healer) : null,
                amount,
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnCalculateDamageHooks(BattleUnit caster, BattleUnit target, int rawDamage, bool isPhysical, Action<int> onComplete)
    {
        int runningDamage = rawDamage;

        foreach (PassiveInstance passive in GetActivePassives(target))
        {
            if (!passive.IsHookRegistered("calculateDamageTaken")) continue;
            DynValue function = passive.GetHookFunction("calculateDamageTaken");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            DynValue luaCaster = DynValue.FromObject(script, new BattleUnitLua(caster));
            DynValue luaTarget = DynValue.FromObject(script, new BattleUnitLua(target));
            // The damage passed in is the running total, not rawDamage. Each calculateDamageTaken
            // hook sees the previous hook's result. For example, 20 raw damage, halved by one hook
            // and then given +3 by the next, ends at 13.
            DynValue luaDamage = DynValue.NewNumber(runningDamage);
            DynValue luaPhysical = DynValue.NewBoolean(isPhysical);
            DynValue luaPassive = DynValue.FromObject(script, new PassiveLua(passive));

            int before = runningDamage;
            yield return LuaExecutor.Instance.RunLua(function, script,
                (result) => { if (result.Type == DataType.Number) runningDamage = (int)result.Number; },
                null,
                luaCaster, luaTarget, luaDamage, luaPhysical, luaPassive);
            // The modifier is logged even when the hook returned nothing and the value didn't
            // change; before and after are then equal.
            BattleLog.Modifier(passive.Owner != null ? target : null, passive.GetHeader()?.Json, false,
                "damage", before, runningDamage);
        }

        onComplete?.Invoke(runningDamage);
    }

    public static System.Collections.IEnumerator RunOnCalculateDamageDealtHooks(BattleUnit caster, BattleUnit target, int rawDamage, bool isPhysical, Action<int> onComplete)
    {
        int runningDamage = rawDamage;

        // Use 'caster' to get PassiveInstance as 'unit' of 'GetActivePassives' is what is executing modifyDamageDealt
        if (caster != null)
        {
            foreach (PassiveInstance passive in GetActivePassives(caster))
            {
                if (!passive.IsHookRegistered("modifyDamageDealt")) continue;
                DynValue function = passive.GetHookFunction("modifyDamageDealt");
                if (function.Type != DataType.Function) continue;
                Script script = passive.GetHeader().Script;

                DynValue luaCaster = DynValue.FromObject(script, new BattleUnitLua(caster));
                DynValue luaTarget = DynValue.FromObject(script, new BattleUnitLua(target));
                DynValue luaDamage = DynValue.NewNumber(runningDamage);
                DynValue luaPhysical = DynValue.NewBoolean(isPhysical);
                DynValue luaPassive = DynValue.FromObject(script, new PassiveLua(passive));

                int before = runningDamage;
                yield return LuaExecutor.Instance.RunLua(function, script,
                    (result) => { if (result.Type == DataType.Number) runningDamage = (int)result.Number; },
                    null,
                    luaCaster, luaTarget, luaDamage, luaPhysical, luaPassive);
                BattleLog.Modifier(passive.Owner != null ? caster : null, passive.GetHeader()?.Json, false,
                    "damage", before, runningDamage);
            }
        }

        // onComplete is optional. When it is null, the chained result is computed and discarded.
        onComplete?.Invoke(runningDamage);
    }

    // =================================================================================================================
    // Damage preview — chains each wielder's pure previewDamageTaken preview hook over a starting figure, defaulting
    // to the raw damage when none are registered, exactly like the real pipelines. Pure Lua functions can't yield, so
    // these run synchronously instead of as a coroutine.
    // =================================================================================================================
    public static int PreviewDamage(BattleUnit caster, BattleUnit target, int damage, bool isPhysical, bool dealt, BattleLua preview = null)
    {
        // The dealt preview runs on the attacker's passives and the taken preview on the
        // defender's, the same split as the two real pipelines.
        BattleUnit wielder = dealt ? caster : target;
        if (wielder == null) return damage;
        string realHook = dealt ? "modifyDamageDealt" : "calculateDamageTaken";
        string previewHook = dealt ? "previewDamageDealt" : "previewDamageTaken";
        foreach (PassiveInstance passive in GetActivePassives(wielder))
        {
            // A passive counts only if it registers the real hook, but its preview companion is
            // what gets called. A passive with only a preview hook is skipped, and one with only
            // the real hook contributes nothing to the preview.
            if (!passive.IsHookRegistered(realHook)) continue;
            DynValue function = passive.GetHookFunction(previewHook);
            if (function == null || function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            DynValue result = CallPreview(script, function, passive.passiveId,
                DynValue.FromObject(script, new BattleUnitLua(caster)),
                DynValue.FromObject(script, new BattleUnitLua(target)),
                DynValue.NewNumber(damage),
                DynValue.NewBoolean(isPhysical),
                DynValue.FromObject(script, new PassiveLua(passive)),
                preview != null ? DynValue.FromObject(script, preview) : DynValue.Nil);
            // Same truncation as the real pipeline: a preview returning 9.9 shows 9.
            if (result.Type == DataType.Number) damage = (int)result.Number;
        }
        return damage;
    }

    // Runs each caster passive's 'previewPreExecute' hook over a preview ACTION and returns the first non-null
    // favicon key the hook returns (nil = no override), exactly mirroring RunOnPreExecuteHooks. The action is the
    // shared ActionInstance itself — never executed, just cost-cleared — so override setters that write onto it
    // (copy_favicon, swap_favicon, set_target_effective, copy_target_effective) persist onto the action and
    // resolveTargetedEffective reads them back out. 'targets' is the hypothetical target list the preview resolved,
    // since _InputResult may still be null at preview time.
    public static string PreviewPreExecute(ActionInstance action, IEnumerable<BattleUnit> targets)
    {
        if (action?.caster == null) return null;
        foreach (PassiveInstance passive in GetActivePassives(action.caster))
        {
            // As with damage previews, the gate is the real onPreExecute hook, while
            // previewPreExecute is the function called.
            if (!passive.IsHookRegistered("onPreExecute")) continue;
            DynValue function = passive.GetHookFunction("previewPreExecute");
            if (function == null || function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            DynValue result = CallPreview(script, function, passive.passiveId,
                DynValue.FromObject(script, ActionLua.ForPreview(action, targets)),
                DynValue.FromObject(script, new PassiveLua(passive)));
            // The first passive returning a string decides the result, and later passives are not
            // run. Any non-string return passes on to the next passive.
            if (result.Type == DataType.String) return result.String;
        }
        return null;
    }

    static IEnumerable<PassiveInstance> GetMemberPassives(BaseMember member)
    {
        if (member == null) return Enumerable.Empty<PassiveInstance>();

        // Same key-item injection as the battle-unit path: a key item whose target
        // can be this member must be previewed as well as resolved in battle.
        IEnumerable<PassiveInstance> memberPassives = member.GetAllActivePassives()
            ?? Enumerable.Empty<PassiveInstance>();
        // Enemies never see key items here, matching GetActivePassives.
        if (member.IsEnemy()) return memberPassives;

        return memberPassives
            .Concat(GetGlobalKeyItemRunEffects())
            .GroupBy(p => p.passiveId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First());
    }

    // Chains every hook wielder's matching member hook over a starting figure, defaulting to the raw value when
    // none are registered, exactly like ModifyHealReceived. The real hook's preview companion is previewed when
    // one is registered.
    static float RunMemberHook(BaseMember member, string hook, float amount, BattleLua preview)
    {
        foreach (PassiveInstance passive in GetMemberPassives(member))
        {
            if (!passive.IsHookRegistered(hook)) continue;
            DynValue function = passive.GetHookFunction(hook);
            if (function == null || function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            // The wrapper type follows the member's side, so Lua sees an enemy member or a party
            // member accordingly.
            UnitMemberLua luaMember = member.IsEnemy() ? (UnitMemberLua)new EnemyMemberLua(member)
                                                       : new PartyMemberLua(member);
            // Only modifyPower has a preview companion in this chain. Every other member hook
            // calls the real function, which is then expected to be pure, since it runs
            // synchronously here.
            DynValue previewFunction = hook == "modifyPower" ? passive.GetHookFunction("previewModifyPower") : null;
            DynValue result = previewFunction != null && previewFunction.Type == DataType.Function
                ? CallPreviewQuietly(script, previewFunction,
                    DynValue.FromObject(script, luaMember),
                    DynValue.NewNumber(amount),
                    DynValue.FromObject(script, new PassiveLua(passive)),
                    preview != null ? DynValue.FromObject(script, preview) : DynValue.Nil)
                : CallPreviewQuietly(script, function,
                    DynValue.FromObject(script, luaMember),
                    DynValue.NewNumber(amount),
                    DynValue.FromObject(script, new PassiveLua(passive)));
            // The value stays a float here, with no truncation, unlike the damage chains. A hook
            // returning 1.5 × 10 yields 15.0, and 10 / 3 stays 3.333….
            if (result.Type == DataType.Number) amount = (float)result.Number;
        }
        return amount;
    }

    // Member-side power chain exactly as ActionInstance.EffectivePower applies it for an actual proc/hit: item
    // multiplier → universal power modifier → charged/instant modifier → per-hit level scaling. Proc sources
    // (status/passive/run-item) bypass the modifier, so they short-circuit.
    public static float PreviewMemberPower(BaseMember member, float power, bool isItem, bool? charged, bool isProc, BattleLua preview)
    {
        // Proc sources skip the item, universal and charge steps, but still pass through
        // modifyHitPower. For example, power 10 from a status proc only goes through
        // modifyHitPower.
        if (!isProc)
        {
            // The order matters when hooks mix adding and multiplying. With power 10, an item hook
            // adding 5 and then a universal ×2 gives 30; in the opposite order it would be 25.
            if (isItem) power = RunMemberHook(member, "modifyItemPower", power, preview);
            power = RunMemberHook(member, "modifyPower", power, preview);
            // A null charged value means the action has no charge state, so neither the charged
            // nor the instant modifier applies.
            if (charged.HasValue)
                power = RunMemberHook(member, charged.Value ? "modifyChargedPower" : "modifyInstantPower", power, preview);
        }
        return RunMemberHook(member, "modifyHitPower", power, preview);
    }

    // Healing side — matches ActionInstance.EffectiveHealing: the same chain, ending in 'modifyHealing' instead of
    // 'modifyHitPower'.
    public static float PreviewMemberHealing(BaseMember member, float amount, bool isItem, bool? charged, bool isProc, BattleLua preview)
    {
        if (!isProc)
        {
            // The healing chain also runs modifyItemPower, modifyPower and the charge hooks; only
            // its final step differs from the power chain.
            if (isItem) amount = RunMemberHook(member, "modifyItemPower", amount, preview);
            amount = RunMemberHook(member, "modifyPower", amount, preview);
            if (charged.HasValue)
                amount = RunMemberHook(member, charged.Value ? "modifyChargedPower" : "modifyInstantPower", amount, preview);
        }
        return RunMemberHook(member, "modifyHealing", amount, preview);
    }

    // Non-coroutine calls (preview hooks are required to be pure Lua). CallPreviewQuietly absorbs any error and
    // yields nil; CallPreview also logs a warning, so a failing preview hook doesn't silently discard its modifier.
    static DynValue CallPreviewQuietly(Script script, DynValue func, params DynValue[] args)
    {
        // This catches InterpreterException, which covers syntax as well as runtime errors, so no
        // error from a preview hook escapes into the UI. The failure returns nil, and nil leaves
        // the chained value unchanged.
        try { return script.Call(func, args); }
        catch (InterpreterException) { return DynValue.Nil; }
    }

    internal static DynValue CallPreview(Script script, DynValue func, string ownerId, params DynValue[] args)
    {
        try { return script.Call(func, args); }
        catch (InterpreterException e)
        {
            // The warning uses the owner id so the failing passive can be found; the returned nil
            // still leaves the chained value as it was.
            Debug.LogWarning($"[DamagePreview] '{ownerId}' preview hook failed: {e.DecoratedMessage}");
            return DynValue.Nil;
        }
    }

    public static System.Collections.IEnumerator RunOnRoomClearedHooks(int roomIndex)
    {
        // Room-cleared hooks run only on key-item run effects; member passives never see this
        // hook.
        foreach (PassiveInstance passive in GetGlobalKeyItemRunEffects())
        {
            if (!passive.IsHookRegistered("onRoomCleared")) continue;
            DynValue function = passive.GetHookFunction("onRoomCleared");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            DynValue luaRoomIndex = DynValue.NewNumber(roomIndex);
            DynValue luaPassive = DynValue.FromObject(script, new PassiveLua(passive));
            yield return LuaExecutor.Instance.RunLua(function, script,
                null,
                null,
                luaRoomIndex, luaPassive);
        }
    }

    public static System.Collections.IEnumerator RunOnGiveHealHooks(BattleUnit healer, BattleUnit healed, float amount, float overheal)
    {
        return RunHookCoroutine(healer, "onGiveHeal", passive =>
            new object[] {
                new BattleUnitLua(healed),
                new BattleUnitLua(healer),  
                amount,
                overheal,
                new PassiveLua(passive)
            });
    }

    // =================================================================================================================
    // onBattleApplyStatus hook (PassiveHeader / bonusStatus charms). Runs the caster's passives when it applies a
    // status during battle (e.g. a charm that triggers on status application)
    // =================================================================================================================
    public static System.Collections.IEnumerator RunOnStatusBattleApplyHooks(BattleUnit caster, BattleUnit target, StatusInstance instApply)
    {
        return RunHookCoroutine(caster, "onBattleApplyStatus", passive =>
            new object[] {
                new StatusLua(instApply),
                new BattleUnitLua(target),
                new BattleUnitLua(caster),
                new PassiveLua(passive)
            });
    }

    // Fires on the TARGET's passives when it blocks a harmful hit whose result is StatusImmune — i.e. one
    // carrying a status the target is immune to. The status the attempt was announced to carry; by the time
    // this hook runs, StatusInstance.ApplyStatusToTarget has already decremented its stacks for the discarded
    // attempt and fired its own withdrawal notice. Passives must read the status for name/id only — its
    // stacks are stale. Never fires for heals, buffs, or purely-elemental immunities.
    public static System.Collections.IEnumerator RunOnImmunityHooks(BattleUnit target, BattleUnit applier, StatusInstance instAttempt)
    {
        return RunHookCoroutine(target, "onImmunity", passive =>
            new object[] {
                new StatusLua(instAttempt),
                new BattleUnitLua(target),
                new BattleUnitLua(applier),
                new PassiveLua(passive)
            });
    }

    // =================================================================================================================
    // modifyCost — chains all passives on the caster. Returns the modified cost value.
    // =================================================================================================================
    static float NormalizeResourceCost(ResourceType type, float cost)
    {
        // Zero and negative costs are returned unchanged, including fractional negatives.
        if (cost <= 0f) return cost;
        // HP costs are floored, so 4.9 HP costs 4. MP keeps its fraction, so 4.9 MP stays 4.9.
        if (type == ResourceType.HP) return Mathf.Floor(cost);
        return cost;
    }

    public static float ModifyCost(BattleUnit caster, ActionInstance action, float baseCost)
    {
        // No normalization happens here. Each modifyCost hook gets the raw running value, and HP
        // flooring is applied later by CanPayCost and SpendResource.
        float result = baseCost;
        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("modifyCost")) continue;
            DynValue function = passive.GetHookFunction("modifyCost");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(caster)),
                    DynValue.FromObject(script, new ActionLua(action)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                // A hook that errors, or returns a non-number, leaves the cost as the previous
                // hook left it.
                if (ret.Type == DataType.Number)
                    result = (float)ret.Number;
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyCost error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // =================================================================================================================
    // canPayCost — chained; each hook receives the answer so far. Caller passes its computed default.
    // =================================================================================================================
    public static bool CanPayCost(BattleUnit caster, ActionInstance action, ResourceType type, float cost)
    {
        // Normalize so the 'default' passed into hooks reflects the same HP flooring the deduction uses —
        // HP can't be fractional, and we'd otherwise hand hooks a non-integer 'default' that the MP-style
        // flow couldn't legitimately produce. Hooks then see consistent inputs regardless of cost source.
        cost = NormalizeResourceCost(type, cost);
        // 'result' starts as the engine's default: can pay if the resource pool covers the floored cost.
        bool result = type == ResourceType.MP ? caster.CurrMP >= cost : caster.CurrHP >= cost;

        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("canPayCost")) continue;
            DynValue function = passive.GetHookFunction("canPayCost");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(caster)),
                    DynValue.FromObject(script, new ActionLua(action)),
                    DynValue.NewString(type.ToString().ToLowerInvariant()),
                    DynValue.NewNumber(cost),
                    DynValue.FromObject(script, new PassiveLua(passive)),
                    DynValue.NewBoolean(result));

                if (ret.Type == DataType.Boolean)
                    result = ret.Boolean;
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] canPayCost error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }

        // Ally cover is asked only when the passives said no. The shortfall is the missing amount:
        // a 10 MP cost with 6 MP gives a shortfall of 4. If the caster already has enough, the
        // shortfall isn't positive and no ally is asked.
        if (!result && caster != null)
        {
            float current = type == ResourceType.MP ? caster.CurrMP : caster.CurrHP;
            // This uses the full pool for both types. SpendResource's own shortfall keeps 1 HP
            // back, so the two figures can differ for HP costs.
            float shortfall = cost - current;
            if (shortfall > 0f && AnyAllyCoversCost(caster, action, type, shortfall))
                result = true;
        }

        // Status hooks (e.g. Blindfolded forces MP moves to miss), after passives per "Passives Take Priority".
        // Same chaining; default = result so far, which already reflects passives.
        var statuses = caster?.member?.GetAllActiveStatuses();
        if (statuses != null)
        {
            // The status list is snapshotted in case a hook adds or removes statuses while it
            // runs.
            foreach (StatusInstance inst in statuses.ToList())
            {
                if (!inst.IsHookRegistered("canPayCost")) continue;
                DynValue function = inst.GetHookFunction("canPayCost");
                if (function.Type != DataType.Function) continue;
                Script script = inst.Header.Script;

                try
                {
                    DynValue ret = script.Call(function,
                        DynValue.FromObject(script, new BattleUnitLua(caster)),
                        DynValue.FromObject(script, new ActionLua(action)),
                        DynValue.NewString(type.ToString().ToLowerInvariant()),
                        DynValue.NewNumber(cost),
                        DynValue.FromObject(script, new StatusLua(inst)),
                        DynValue.NewBoolean(result));

                    if (ret.Type == DataType.Boolean)
                        result = ret.Boolean;
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaPassiveHooks] canPayCost error in status '{inst.Header.Json.id}': {e.DecoratedMessage}");
                }
            }
        }

        return result;
    }

    // =================================================================================================================
    // onSpendResource — runs after the cost is decided. Passives and statuses may replace the amount spent;
    // HP costs floor the incoming value (HP is integral); MP costs pass through.
    // =================================================================================================================
    // Returns the amount the caller should subtract via SubtractCost.
    public static float SpendResource(BattleUnit caster, ActionInstance action, ResourceType type, float cost)
    {
        // Flooring happens before the first hook and again after each numeric return. A hook
        // returning 3.9 for an HP cost passes 3 on to the next hook.
        float result = NormalizeResourceCost(type, cost);
        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("onSpendResource")) continue;
            DynValue function = passive.GetHookFunction("onSpendResource");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(caster)),
                    DynValue.FromObject(script, new ActionLua(action)),
                    DynValue.NewString(type.ToString().ToLowerInvariant()),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                    result = NormalizeResourceCost(type, (float)ret.Number);
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] onSpendResource error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }

        // Status hooks (e.g. Bloodlust bleeds -1 HP per HP-priced move) — after passives.
        var statuses = caster?.member?.GetAllActiveStatuses();
        if (statuses != null)
        {
            foreach (StatusInstance inst in statuses.ToList())
            {
                // Once the cost reaches zero or below, the remaining status hooks are skipped. A
                // free move therefore can't be given a cost back by a status, while passives above
                // always all run.
                if (result <= 0f) break;
                if (!inst.IsHookRegistered("onSpendResource")) continue;
                DynValue function = inst.GetHookFunction("onSpendResource");
                if (function.Type != DataType.Function) continue;
                Script script = inst.Header.Script;

                try
                {
                    DynValue ret = script.Call(function,
                        DynValue.FromObject(script, new BattleUnitLua(caster)),
                        DynValue.FromObject(script, new ActionLua(action)),
                        DynValue.NewString(type.ToString().ToLowerInvariant()),
                        DynValue.NewNumber(result),
                        DynValue.FromObject(script, new StatusLua(inst)));

                    if (ret.Type == DataType.Number)
                        result = NormalizeResourceCost(type, (float)ret.Number);
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaPassiveHooks] onSpendResource error in status '{inst.Header.Json.id}': {e.DecoratedMessage}");
                }
            }
        }

        // Cost protection: allies of the caster may cover what the caster can no longer pay, so a helper keeps its
        // move when an ally drains the pot below the move's cost. Run AFTER the resource hooks so allies pay the FINAL
        // modified amount, and at this single deduction chokepoint so the execution, interrupt-FAILED, and pass-abort
        // paths all cover.
        if (result > 0f && caster != null)
        {
            // For HP, the caster keeps 1 HP, so only CurrHP - 1 counts as payable. For example,
            // CurrHP 10 and cost 12 gives canPay 9 and a shortfall of 3. MP can be spent down to
            // zero.
            float canPay = type == ResourceType.MP ? caster.CurrMP : Mathf.Max(0f, caster.CurrHP - 1f);
            float shortfall = result - canPay;
            if (shortfall > 0f)
                result = Mathf.Max(0f, result - CoverAllyCost(caster, action, type, shortfall));
        }

        return result;
    }

    // =================================================================================================================
    // Cost-protection passive hooks — let a member's passives defend an ALLY's cost or change which party
    // members may wear an item, independent of anything the member carries itself.
    //
    // canCoverAllyCost(ally, mover, action, costType, shortfall, passive) -> bool
    //     Consulted on each LIVING allied fielded member's passives (never the caster's own) to ask whether
    //     it can cover `mover`'s last `shortfall` of `costType` on `action`. The mirror of canPayCost — that one asks
    //     whether the would-be payer can pay; this one asks whether its carriers want in. Return true to raise a hand.
    //
    // coverAllyCost(ally, mover, action, costType, shortfall, passive) -> number
    //     The work the yes actually does: return how much of the shortfall this passive absorbs. The caster pays
    //     whatever the passives leave. Summed across carriers until the shortfall is covered.
    //
    // canEquip(member, equipment, allowed) -> bool
    //     Last word on one member donning one item, after the engine's own fixed line (Key: '<member>' equip check).
    //     `allowed` is the line's answer and the default; each hook receives the answer so far and may replace it.
    //     A hook that errors is logged and skipped.
    // =================================================================================================================

    // The caster's living, non-downed allies — yourself and downed members never react.
    static IEnumerable<BattleUnit> LivingAlliesOf(BattleUnit unit)
    {
        // Allies are the same side, alive and not removed, and never the unit itself. The list is
        // materialized so hooks that change the rosters don't disturb the loop.
        return GetBattleUnits().Where(u => u != unit && u.IsEnemy == unit.IsEnemy && u.IsAlive() && !u.IsRemovedFromBattle).ToList();
    }

    static bool AnyAllyCoversCost(BattleUnit caster, ActionInstance action, ResourceType type, float shortfall)
    {
        foreach (BattleUnit ally in LivingAlliesOf(caster))
        {
            foreach (PassiveInstance passive in GetActivePassives(ally))
            {
                if (!passive.IsHookRegistered("canCoverAllyCost")) continue;
                DynValue function = passive.GetHookFunction("canCoverAllyCost");
                if (function.Type != DataType.Function) continue;
                Script script = passive.GetHeader().Script;
                try
                {
                    DynValue ret = script.Call(function,
                        DynValue.FromObject(script, BattleUnitLua.For(ally)),
                        DynValue.FromObject(script, BattleUnitLua.For(caster)),
                        DynValue.FromObject(script, new ActionLua(action)),
                        DynValue.NewString(type.ToString().ToLowerInvariant()),
                        DynValue.NewNumber(shortfall),
                        DynValue.FromObject(script, new PassiveLua(passive)));
                    // The first ally hook to return true answers for everyone; later allies and
                    // passives aren't asked.
                    if (ret.Type == DataType.Boolean && ret.Boolean == true) return true;
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaPassiveHooks] canCoverAllyCost error in '{passive.passiveId}': {e.DecoratedMessage}");
                }
            }
        }
        return false;
    }

    // The amount that the relevant passives will give for whatever is still 'shortfall'
    static float CoverAllyCost(BattleUnit caster, ActionInstance action, ResourceType type, float shortfall)
    {
        float covered = 0f;
        foreach (BattleUnit ally in LivingAlliesOf(caster))
        {
            foreach (PassiveInstance passive in GetActivePassives(ally))
            {
                // The check comes before each passive, so the last contributor can overshoot. For
                // example, with a shortfall of 5, one passive giving 4 and the next 3 makes
                // covered 7. The caller clamps the caster's share at zero.
                if (covered >= shortfall) return covered;
                if (!passive.IsHookRegistered("coverAllyCost")) continue;
                DynValue function = passive.GetHookFunction("coverAllyCost");
                if (function.Type != DataType.Function) continue;
                Script script = passive.GetHeader().Script;
                try
                {
                    DynValue ret = script.Call(function,
                        DynValue.FromObject(script, BattleUnitLua.For(ally)),
                        DynValue.FromObject(script, BattleUnitLua.For(caster)),
                        DynValue.FromObject(script, new ActionLua(action)),
                        DynValue.NewString(type.ToString().ToLowerInvariant()),
                        DynValue.NewNumber(shortfall - covered),
                        DynValue.FromObject(script, new PassiveLua(passive)));
                    // Zero, negative and non-number returns contribute nothing, so a hook can't
                    // raise the caster's cost through cover.
                    if (ret.Type == DataType.Number && ret.Number > 0) covered += (float)ret.Number;
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaPassiveHooks] coverAllyCost error in '{passive.passiveId}': {e.DecoratedMessage}");
                }
            }
        }
        return covered;
    }

    public static bool CanEquip(PartyMember member, EquipmentJson equipment, bool allowed)
    {
        bool result = allowed;
        // Only the member's own passives are consulted; key-item run effects don't take part in
        // equip checks.
        foreach (PassiveInstance passive in member.GetAllActivePassives())
        {
            if (!passive.IsHookRegistered("canEquip")) continue;
            DynValue function = passive.GetHookFunction("canEquip");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new PartyMemberLua(member)),
                    DynValue.FromObject(script, new EquipmentLua(equipment)),
                    DynValue.FromObject(script, new PassiveLua(passive)),
                    DynValue.NewBoolean(result));
                // The last boolean wins; each hook receives the answer so far and may flip it
                // either way.
                if (ret.Type == DataType.Boolean) result = ret.Boolean;
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] canEquip error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // =================================================================================================================
    // modifyCostType — chains all passives on the caster. Returns the (possibly substituted) cost type.
    // Substituting changes which pool subsequent hooks (canPayCost, onSpendResource) treat as
    // the cost's home pool — e.g. swapping an MP cost to HP means HP-skip-unless-HP-priced now exempts it.
    // Invalid return values fall back to the original baseType.
    // =================================================================================================================
    public static ResourceType ModifyCostType(BattleUnit caster, ActionInstance action, ResourceType baseType)
    {
        ResourceType result = baseType;
        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("modifyCostType")) continue;
            DynValue function = passive.GetHookFunction("modifyCostType");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                // The current type goes in as a lowercase name, and a returned name is parsed
                // ignoring case. For example, "HP" and "hp" both select the hp pool.
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(caster)),
                    DynValue.FromObject(script, new ActionLua(action)),
                    DynValue.NewString(result.ToString().ToLowerInvariant()),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                // Names that don't parse keep the previous result, which may already be a
                // substitution made by an earlier passive.
                if (ret.Type == DataType.String && Enum.TryParse(ret.String, true, out ResourceType parsed))
                    result = parsed;
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyCostType error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // modifyPower — chains all passives on the caster. Returns the modified power value.
    // =================================================================================================================
    public static float ModifyPower(BattleUnit caster, float basePower, BattleLua preview = null)
    {
        float result = basePower;
        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("modifyPower")) continue;
            DynValue function = passive.GetHookFunction("modifyPower");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            // In a preview, a passive with a previewModifyPower companion uses only that function,
            // and the real hook isn't run or logged. A passive without a companion runs its real
            // hook even during a preview.
            if (preview != null)
            {
                DynValue previewFunction = passive.GetHookFunction("previewModifyPower");
                if (previewFunction != null && previewFunction.Type == DataType.Function)
                {
                    DynValue fine = CallPreview(script, previewFunction, passive.passiveId,
                        DynValue.FromObject(script, new BattleUnitLua(caster)),
                        DynValue.NewNumber(result),
                        DynValue.FromObject(script, new PassiveLua(passive)),
                        DynValue.FromObject(script, preview));
                    if (fine.Type == DataType.Number) result = (float)fine.Number;
                    // Skips the real call so a preview never runs the real modifyPower or writes
                    // to the battle log.
                    continue;
                }
            }

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(caster)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                {
                    // The log records each change as before and after values, and is written only
                    // when the hook returned a number.
                    BattleLog.ModifierWhileResolving(passive.Owner != null ? caster : null,
                        passive.GetHeader()?.Json, false,
                        "power", result, (float)ret.Number);
                    result = (float)ret.Number;
                }
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyPower error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // =================================================================================================================
    // modifyHealing — chains all passives on the caster. Returns the modified healing value.
    // =================================================================================================================
    public static float ModifyHealing(BattleUnit healer, float baseAmount)
    {
        float result = baseAmount;
        foreach (PassiveInstance passive in GetActivePassives(healer))
        {
            if (!passive.IsHookRegistered("modifyHealing")) continue;
            DynValue function = passive.GetHookFunction("modifyHealing");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(healer)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                {
                    BattleLog.ModifierWhileResolving(passive.Owner != null ? healer : null,
                        passive.GetHeader()?.Json, false,
                        "healing", result, (float)ret.Number);
                    result = (float)ret.Number;
                }
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyHealing error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // =================================================================================================================
    // modifyBarrierGiven(giver, target, barrier, passive) -> barrierAmount
    // Chains giver-side passives before target-side barrier resolution. Used by GivenBarrierModifierJson.
    // =================================================================================================================
    public static float ModifyBarrierGiven(BattleUnit giver, BattleUnit target, float baseAmount)
    {
        float result = baseAmount;
        // With no giver, the barrier passes through unmodified.
        if (giver == null) return result;

        foreach (PassiveInstance passive in GetActivePassives(giver))
        {
            if (!passive.IsHookRegistered("modifyBarrierGiven")) continue;
            DynValue function = passive.GetHookFunction("modifyBarrierGiven");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, BattleUnitLua.For(giver)),
                    target != null ? DynValue.FromObject(script, BattleUnitLua.For(target)) : DynValue.Nil,
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                {
                    BattleLog.ModifierWhileResolving(passive.Owner != null ? giver : null,
                        passive.GetHeader()?.Json, false,
                        "barrier", result, (float)ret.Number);
                    result = (float)ret.Number;
                }
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyBarrierGiven error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }

        return result;
    }

    // =================================================================================================================
    // modifyItemPower — chains passives with the item-action multiplier, including queued and proc-like paths.
    // =================================================================================================================
    public static float ModifyItemPower(BattleUnit caster, float basePower)
    {
        float result = basePower;
        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("modifyItemPower")) continue;
            DynValue function = passive.GetHookFunction("modifyItemPower");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(caster)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                {
                    BattleLog.ModifierWhileResolving(passive.Owner != null ? caster : null,
                        passive.GetHeader()?.Json, false,
                        "item power", result, (float)ret.Number);
                    result = (float)ret.Number;
                }
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyItemPower error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // =================================================================================================================
    // modifyChargedPower — chains passives when the action was charged.
    // =================================================================================================================
    public static float ModifyChargedPower(BattleUnit caster, float basePower)
    {
        float result = basePower;
        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("modifyChargedPower")) continue;
            DynValue function = passive.GetHookFunction("modifyChargedPower");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(caster)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                {
                    BattleLog.ModifierWhileResolving(passive.Owner != null ? caster : null,
                        passive.GetHeader()?.Json, false,
                        "power", result, (float)ret.Number);
                    result = (float)ret.Number;
                }
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyChargedPower error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // =================================================================================================================
    // modifyInstantPower — chains passives when the action was not charged.
    // =================================================================================================================
    public static float ModifyInstantPower(BattleUnit caster, float basePower)
    {
        float result = basePower;
        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("modifyInstantPower")) continue;
            DynValue function = passive.GetHookFunction("modifyInstantPower");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(caster)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                {
                    BattleLog.ModifierWhileResolving(passive.Owner != null ? caster : null,
                        passive.GetHeader()?.Json, false,
                        "power", result, (float)ret.Number);
                    result = (float)ret.Number;
                }
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyInstantPower error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }


    // =================================================================================================================
    // The caster's power chain before a strike (hitAttempt): modifyPower, then modifyChargedPower or
    // modifyInstantPower by the charge time of the action striking. Procs keep their power.
    // =================================================================================================================
    public static float PreHitPowerMultiplier(BattleUnit caster, float power, bool physical, bool isProc, BattleLua context, LuaStatusHooks.BeforeHitModifiers preHit)
    {
        if (isProc || caster == null) return power;
        power = ModifyPower(caster, power, null);
        if (context is ActionLua action)
            power = action.getChargeTime() > 0f ? ModifyChargedPower(caster, power) : ModifyInstantPower(caster, power);
        return power;
    }

    // The strike's final multipliers, after the random spread: modifyHitPower.
    public static float ModifyPowerMultipliers(BattleUnit caster, float power, bool physical, BattleLua preview)
        => caster == null ? power : ModifyHitPower(caster, power);

    // =================================================================================================================
    // modifyHitPower — universal final multiplier, run after every per-source modifier has chained.
    // Fires once per hit for actions that deal damage (per-hit level padding targets this hook).
    // =================================================================================================================
    public static float ModifyHitPower(BattleUnit caster, float basePower)
    {
        float result = basePower;
        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("modifyHitPower")) continue;
            DynValue function = passive.GetHookFunction("modifyHitPower");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(caster)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                {
                    BattleLog.ModifierWhileResolving(passive.Owner != null ? caster : null,
                        passive.GetHeader()?.Json, false,
                        "power", result, (float)ret.Number);
                    result = (float)ret.Number;
                }
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyHitPower error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // =================================================================================================================
    // modifyHealReceived — runs on the HEALED unit's passives and statuses (receiver-side, the mirror of modifyHealing/
    // caster-side). Chains down whatever's left-over into a combined new value.
    // =================================================================================================================
    public static float ModifyHealReceived(BattleUnit healed, BattleUnit healer, float baseAmount, bool preview = false)
    {
        float result = baseAmount;
        foreach (PassiveInstance passive in GetActivePassives(healed))
        {
            if (!passive.IsHookRegistered("modifyHealReceived")) continue;
            DynValue function = passive.GetHookFunction("modifyHealReceived");
            if (function.Type != DataType.Function) continue;
            // In a preview, previewHealReceived replaces the real function when present. Without
            // one, the real function runs even during a preview.
            if (preview)
            {
                DynValue previewFn = passive.GetHookFunction("previewHealReceived");
                if (previewFn is { Type: DataType.Function }) function = previewFn;
            }
            Script script = passive.GetHeader().Script;

            try
            {
                // Passives get a wrapper around the healer even when it is null, whereas the
                // status loop below passes nil for a missing healer.
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(healed)),
                    DynValue.FromObject(script, new BattleUnitLua(healer)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));
                if (ret.Type == DataType.Number)
                {
                    BattleLog.ModifierWhileResolving(passive.Owner != null ? healed : null,
                        passive.GetHeader()?.Json, false,
                        "healing", result, (float)ret.Number);
                    result = (float)ret.Number;
                }
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyHealReceived error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }

        // Status-sourced receive-heal hooks (e.g. Rose Awakening multiplies heals received while exhausted)
        // ride the same chain, so they compose with passives multiplicatively rather than overwriting.
        var statuses = healed?.member?.GetAllActiveStatuses();
        // With no status list, the passive-chained value is the final answer.
        if (statuses == null) return result;
        foreach (StatusInstance inst in statuses.ToList())
        {
            if (!inst.IsHookRegistered("modifyHealReceived")) continue;
            DynValue function = inst.GetHookFunction("modifyHealReceived");
            if (function.Type != DataType.Function) continue;
            if (preview)
            {
                DynValue previewFn = inst.GetHookFunction("previewHealReceived");
                if (previewFn is { Type: DataType.Function }) function = previewFn;
            }
            Script script = inst.Header.Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new BattleUnitLua(healed)),
                    healer != null ? DynValue.FromObject(script, new BattleUnitLua(healer)) : DynValue.Nil,
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new StatusLua(inst)));
                if (ret.Type == DataType.Number)
                {
                    // Status changes are logged against the healed unit directly, with the status
                    // flag set, whereas passives use their owner.
                    BattleLog.ModifierWhileResolving(healed, inst.Header?.Json, true,
                        "healing", result, (float)ret.Number);
                    // Statuses see the result the passives produced. A ×2 passive followed by a
                    // ×1.5 status turns 10 into 30.
                    result = (float)ret.Number;
                }
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyHealReceived error in status '{inst.Header.Json.id}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    public static System.Collections.IEnumerator RunOnDefendHooks(BattleUnit unit, bool isDefending)
    {
        return RunHookCoroutine(unit, "onDefend",
            passive => new object[] { new BattleUnitLua(unit), isDefending, new PassiveLua(passive) });
    }

    public static System.Collections.IEnumerator RunOnRowChangeHooks(BattleUnit unit, int fromRow, int toRow)
    {
        return RunHookCoroutine(unit, "onRowChange",
            passive => new object[] {
                new BattleUnitLua(unit),
                fromRow,
                toRow,
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnOtherRowChangeHooks(BattleUnit observer, BattleUnit mover, int fromRow, int toRow)
    {
        return RunHookCoroutine(observer, "onOtherRowChange",
            passive => new object[] {
                BattleUnitLua.For(observer),
                BattleUnitLua.For(mover),
                fromRow,
                toRow,
                new PassiveLua(passive)
            });
    }

    public static System.Collections.IEnumerator RunOnRevivedHooks(BattleUnit unit)
    {
        return RunHookCoroutine(unit, "onRevived",
            passive => new object[] { BattleUnitLua.For(unit), new PassiveLua(passive) });
    }

    // Remaining living battlers on either side (including downed actors) observe each successful
    // action after it has resolved. Backup summons and enemy scripts yield nil for actor: they commit
    // no normal action even if other battlers are downed or incapacitated.
    public static System.Collections.IEnumerator RunOnEnemyActionHooks(BattleUnit observer, BattleUnit actor, ActionInstance action)
    {
        return RunHookCoroutine(observer, "onEnemyAction",
            passive => new object[] {
                BattleUnitLua.For(observer),
                BattleUnitLua.For(actor),
                new ActionLua(action),
                new PassiveLua(passive)
            });
    }

    // =================================================================================================================
    // modifyXpGain(member, xp, passive) -> xp
    // Synchronous (no yielding) — XP is computed in code, not battle flow.
    // =================================================================================================================
    public static int ModifyXpGain(PartyMember member, int baseXp, bool includeRunEffects = false)
    {
        int result = baseXp;
        // Key items join only when includeRunEffects is set. The same passiveId is then counted
        // once, with the member's own copy taking precedence.
        IEnumerable<PassiveInstance> passives = includeRunEffects
            ? member.GetAllActivePassives().Concat(GetGlobalKeyItemRunEffects())
                .GroupBy(p => p.passiveId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
            : member.GetAllActivePassives();
        foreach (PassiveInstance passive in passives)
        {

            if (!passive.IsHookRegistered("modifyXpGain")) continue;
            DynValue function = passive.GetHookFunction("modifyXpGain");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new PartyMemberLua(member)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                    result = (int)ret.Number;
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyXpGain error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // Similar to XP gain hook, modifies how many sigils the player can choose from when levelling up
    public static int ModifySigilChoiceCount(PartyMember member, int baseCount)
    {
        int result = baseCount;
        // A null member keeps the base count rather than throwing.
        if (member == null) return result;
        foreach (PassiveInstance passive in member.GetAllActivePassives())
        {
            if (!passive.IsHookRegistered("modifySigilChoices")) continue;
            DynValue function = passive.GetHookFunction("modifySigilChoices");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new PartyMemberLua(member)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));
                // Truncated like XP, so 3.7 choices becomes 3.
                if (ret.Type == DataType.Number) result = (int)ret.Number;
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifySigilChoices error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    public static int ModifyJpGain(PartyMember member, int baseJp)
    {
        int result = baseJp;

        // Passives on this member
        foreach (PassiveInstance passive in member.GetAllActivePassives().Concat(GetGlobalKeyItemRunEffects())
            .GroupBy(p => p.passiveId, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            if (!passive.IsHookRegistered("modifyJpGain")) continue;
            DynValue function = passive.GetHookFunction("modifyJpGain");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new PartyMemberLua(member)),
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));
                if (ret.Type == DataType.Number) result = (int)ret.Number;
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyJpGain error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }

        // The party aura runs after the member's own and key-item JP hooks, on the
        // already-modified value.
        return ModifyPartyJpGain(member, result);
    }

    // =================================================================================================================
    // modifyChargeTime — chains passives on the caster. Returns the modified charge time in seconds.
    // =================================================================================================================
    public static float ModifyChargeTime(ActionInstance action, ActionLua actionLua, float chargeTime)
    {
        BattleUnit caster = action?.caster;
        // No caster means the charge time is returned untouched.
        if (caster == null) return chargeTime;
        foreach (PassiveInstance passive in GetActivePassives(caster))
        {
            if (!passive.IsHookRegistered("modifyChargeTime")) continue;
            DynValue function = passive.GetHookFunction("modifyChargeTime");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                // The caller's ActionLua is passed as is rather than creating a new wrapper, so
                // every hook shares one wrapper object.
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, BattleUnitLua.For(caster)),
                    DynValue.FromObject(script, actionLua),
                    DynValue.NewNumber(chargeTime),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                    chargeTime = (float)ret.Number;
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyChargeTime error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return chargeTime;
    }

    // Cheap "does this unit have any hook on 'hook'?" check. HookRunner uses this to skip
    // unit types with no relevant passive instantly instead of spinning up a coroutine chain that just returns
    // immediately.
    public static bool HasHook(BattleUnit unit, string hook)
        => unit != null && GetActivePassives(unit).Any(p => p.IsHookRegistered(hook));

    // =================================================================================================================
    // onAfterVictory — fires once after a won reward. Passives are collected front-to-back across the fielded members
    // and deduplicated by passiveId, so a sigil granted by a passive is seen once no matter how many members own it.
    // =================================================================================================================
    public static void RunAfterVictory(IEnumerable<PartyMember> fielded, IEnumerable<PartyMember> party)
    {
        // Passives come only from fielded members and are deduplicated by id across members, first
        // member first. Each surviving passive is then called once per party member.
        List<PassiveInstance> passives = fielded
            .Where(m => m != null).SelectMany(m => m.GetAllActivePassives())
            .Where(p => p.IsHookRegistered("onAfterVictory"))
            .GroupBy(p => p.passiveId, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .ToList();
        // Targeted at every surviving member (mirrors onBuy's `all = true`), alive or downed — a downed member
        // stays in the party across a won battle and is doing support/utility work that should count.
        var targets = party.Where(m => m != null).ToList();

        foreach (PassiveInstance passive in passives)
        {
            DynValue function = passive.GetHookFunction("onAfterVictory");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            foreach (PartyMember target in targets)
            {
                try
                {
                    script.Call(function,
                        DynValue.FromObject(script, new PartyMemberLua(target)),
                        DynValue.FromObject(script, new PassiveLua(passive)));
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaPassiveHooks] onAfterVictory error in '{passive.passiveId}': {e.DecoratedMessage}");
                }
            }
        }
    }

    // =================================================================================================================
    // Party-wide JP aura: chained across the passives of the fielded members when the member is fielded, otherwise
    // across the member's own passives, deduplicated by passiveId.
    // =================================================================================================================
    static int ModifyPartyJpGain(PartyMember member, int jp)
    {
        List<PartyMember> fielded = ExpeditionState.Instance?.FieldedMembers();
        // A member who isn't fielded, or any member when there is no expedition, only gets its own
        // aura passives.
        List<PartyMember> scope = fielded != null && fielded.Contains(member)
            ? fielded
            : new List<PartyMember> { member };
        // Key items don't contribute to the aura; they already ran in ModifyJpGain.
        IEnumerable<PassiveInstance> partyPassives = scope
            .SelectMany (m => m.GetAllActivePassives())
            .Where      (p => p.IsHookRegistered("modifyPartyJpGain"))
            .GroupBy    (p => p.passiveId, StringComparer.OrdinalIgnoreCase).Select(g => g.First());

        foreach (PassiveInstance passive in partyPassives)
        {
            DynValue function = passive.GetHookFunction("modifyPartyJpGain");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;
            try
            {
                DynValue ret = script.Call(function,
                    DynValue.FromObject(script, new PartyMemberLua(member)),
                    DynValue.NewNumber(jp),
                    DynValue.FromObject(script, new PassiveLua(passive)));
                if (ret.Type == DataType.Number)
                    jp = (int)ret.Number;
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyPartyJpGain error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }

        return jp;
    }

    // =================================================================================================================
    // modifyShopPrice(price, passive) -> price
    // Global buy-price hook. Unlike the per-member hooks above this takes no PartyMember — it chains across the
    // active key-item run effects. The price never drops below zero.
    // =================================================================================================================
    public static int ModifyShopPrice(int basePrice)
    {
        // A negative base price is clamped to zero before any hook sees it.
        int result = Mathf.Max(0, basePrice);

        foreach (PassiveInstance passive in GetGlobalKeyItemRunEffects())
        {
            if (!passive.IsHookRegistered("modifyShopPrice")) continue;
            DynValue function = passive.GetHookFunction("modifyShopPrice");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                DynValue ret = script.Call(function,
                    DynValue.NewNumber(result),
                    DynValue.FromObject(script, new PassiveLua(passive)));

                if (ret.Type == DataType.Number)
                    result = Mathf.Max(0, Mathf.RoundToInt((float)ret.Number));
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] modifyShopPrice error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
        return result;
    }

    // =================================================================================================================
    // modifyDropChance(chance, passive) -> chance
    // =================================================================================================================
    public static float ModifyDropChance(float baseChance)
    {
        float result = baseChance;
        List<PartyMember> party = ExpeditionState.Instance.party?.PartyMembers;
        if (party == null) return result;
        // This loop doesn't deduplicate. Two members carrying the same passive both apply it, so a
        // ×1.5 charm on two members gives ×2.25.
        foreach (PartyMember m in party)
        {
            foreach (PassiveInstance passive in m.GetAllActivePassives())
            {
                if (!passive.IsHookRegistered("modifyDropChance")) continue;
                DynValue function = passive.GetHookFunction("modifyDropChance");
                if (function.Type != DataType.Function) continue;
                Script script = passive.GetHeader().Script;

                try
                {
                    DynValue ret = script.Call(function,
                        DynValue.NewNumber(result),
                        DynValue.FromObject(script, new PassiveLua(passive)));

                    if (ret.Type == DataType.Number)
                        result = (float)ret.Number;
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaPassiveHooks] modifyDropChance error in '{passive.passiveId}': {e.DecoratedMessage}");
                }
            }
        }
        return result;
    }

    // =================================================================================================================
    // onLevelUp(member, newLevel, passive) -> void
    // Fires every time a member crosses a level via XP absorption.
    // =================================================================================================================
    public static void RunOnLevelUpHooks(PartyMember member, int newLevel)
    {
        // Key-item run effects aren't consulted for level-ups, only the member's own passives.
        foreach (PassiveInstance passive in member.GetAllActivePassives())
        {
            if (!passive.IsHookRegistered("onLevelUp")) continue;
            DynValue function = passive.GetHookFunction("onLevelUp");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            try
            {
                script.Call(function,
                    DynValue.FromObject(script, new PartyMemberLua(member)),
                    DynValue.NewNumber(newLevel),
                    DynValue.FromObject(script, new PassiveLua(passive)));
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaPassiveHooks] onLevelUp error in '{passive.passiveId}': {e.DecoratedMessage}");
            }
        }
    }

    // =================================================================================================================
    // onRecruit(member, passive) -> coroutine
    // Runs once per recruit, right after the member has been constructed but before it is appended to the party.
    // Yield-capable like onBattleStart, so recruit-onset effects may run coroutines rather than being forced sync.
    // =================================================================================================================
    public static System.Collections.IEnumerator RunOnRecruitHooks(PartyMember member)
    {
        // This runs before the member joins the party, so the hooks see the member on its own and
        // not as part of the party.
        foreach (PassiveInstance passive in member.GetAllActivePassives())
        {
            if (!passive.IsHookRegistered("onRecruit")) continue;
            DynValue function = passive.GetHookFunction("onRecruit");
            if (function.Type != DataType.Function) continue;
            Script script = passive.GetHeader().Script;

            DynValue luaMember = DynValue.FromObject(script, new PartyMemberLua(member));
            DynValue luaPassive = DynValue.FromObject(script,     new PassiveLua(passive));

            yield return LuaExecutor.Instance.RunLua(function, script,
                null,
                null,
                luaMember, luaPassive);
        }
    }
}
