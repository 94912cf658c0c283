/*
 * Routes named battle events from C# to Lua-side hooks. Run wraps RunStages in
 * InlineCoroutine.Run, and RunStages visits four switch-based stages in a fixed order: core,
 * status, passive, enemy. Each stage forwards the event only when the argument count and runtime
 * types match its own case, so one call can reach some stages and silently miss others. An
 * onRowChange with integer rows then also notifies every other eligible unit on the roster.
 * RunCollect gathers per-unit return values from status and enemy hooks, while CalculateDamage,
 * BeforeHit, BeforeApplyStatus, ShouldSkipInput and WhatAnimationShouldIBe run hook chains whose
 * results come back through callbacks, each waiting for its stages to report before moving on. The
 * only static state kept here is the set of passive hook names already warned about.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

// Top-level Lua-hook dispatcher. Run fans a scripted hook out across all
// source types (core, status, passive, and, where applicable, enemy
// brains). Callers don't need to know which sources exist — one call
// here covers them all.
public static class LuaHookDispatcher
{
    /// <summary>
    /// Holds each hook name that fell through RunPassiveHook's switch. HashSet.Add returns false on
    /// a repeat, so each unknown name is warned about once for the life of this static set, not
    /// once per call; nothing here ever clears it.
    /// </summary>
    private static readonly HashSet<string> UnrecognizedPassiveHooks = new HashSet<string>();

    // Generic dispatch over core + statuses + passives + the unit's enemy
    // brain.
    public static IEnumerator Run(string hookName, params object[] args)
    {
        // RunStages is an iterator method, so none of its stages begin until the returned routine
        // is stepped. The same params array goes to every stage, and each stage re-checks its
        // length and element types on its own.
        return InlineCoroutine.Run(RunStages(hookName, args));
    }

    private static IEnumerator RunStages(string hookName, object[] args)
    {
        // Runs the stages in this order, so state changed by a core hook (a status removed, HP
        // set) is what the status, passive and enemy stages then see.
        yield return RunCoreHooks(hookName, args);
        yield return RunStatusHook(hookName, args);
        yield return RunPassiveHook(hookName, args);
        yield return RunEnemyHook(hookName, args);

        // Observers run last, after the mover's own hooks in all four stages. The pattern matches
        // only when both rows arrive boxed as int, as ChangeRowRoutine and SetRowRoutine in
        // BattleUnitLua pass them; rows of another numeric type skip the observers and every
        // stage's onRowChange case too.
        if (hookName == "onRowChange" && args.Length == 3
            && args[0] is BattleUnit mover && args[1] is int fromRow && args[2] is int toRow)
        {
            yield return RunRowChangeObservers(mover, fromRow, toRow);
        }
    }

    /// <summary>
    /// Lets every other unit react to one unit's row move: for each eligible observer it runs that
    /// observer's status hooks for the other-unit row change, then its passive hooks.
    /// </summary>
    private static IEnumerator RunRowChangeObservers(BattleUnit mover, int fromRow, int toRow)
    {
        BattleController battle = BattleController.Instance;
        // No active battle means no roster to notify.
        if (battle == null)
            yield break;
        // SetRowRoutine raises onRowChange even when the row did not change; such a no-op move
        // notifies no observer, although the mover's own four stages have already run by now.
        if (fromRow == toRow)
            yield break;

        // Copies the roster so hooks that add, remove or reorder units mid-loop do not disturb
        // this enumeration. Units that leave during the loop are still visited and then face the
        // checks below.
        List<BattleUnit> roster = new List<BattleUnit>(battle.Roster);
        foreach (BattleUnit observer in roster)
        {
            // Skips the mover itself (by reference), dead units, off-stage units and units removed
            // from battle. These flags are read when the loop reaches each observer, so an earlier
            // observer's hook can change who is eligible later.
            if (ReferenceEquals(observer, mover) || !observer.IsAlive() || observer.IsOffStage || observer.IsRemovedFromBattle)
                continue;

            yield return LuaStatusHooks.RunOnOtherRowChangeHooks(observer, mover, fromRow, toRow);
            // Life is re-checked after the status hooks, so an observer killed during its own
            // status reaction gets no passive reaction.
            if (observer.IsAlive())
                yield return LuaPassiveHooks.RunOnOtherRowChangeHooks(observer, mover, fromRow, toRow);
        }
    }

    /// <summary>
    /// Forwards to LuaCoreHooks, and to LuaPartyHooks for party events, wrapping each BattleUnit in
    /// a fresh BattleUnitLua. Every case matches on exact argument count and runtime type; a call
    /// that fails the pattern does nothing here and raises no warning.
    /// </summary>
    private static IEnumerator RunCoreHooks(string hookName, object[] args)
    {
        switch (hookName)
        {
            case "onHit":
            {
                // Core onHit takes exactly four arguments (caster, target, damage, isCrit). The
                // status, passive and enemy onHit cases need six, so a four-argument call reaches
                // only this stage and a six-argument call skips it.
                if (args.Length == 4 && args[0] is BattleUnit caster && args[1] is BattleUnit target
                    && args[2] is int damage && args[3] is bool isCrit)
                    yield return LuaCoreHooks.OnHit(new BattleUnitLua(caster), new BattleUnitLua(target), damage, isCrit);
                break;
            }
            case "onCrit":
            {
                // Damage must be boxed as int here; a float damage skips the core onCrit.
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is int damage)
                    yield return LuaCoreHooks.OnCrit(new BattleUnitLua(caster), new BattleUnitLua(target), damage);
                break;
            }
            case "onMiss":
            {
                if (args.Length == 2 && args[0] is BattleUnit caster && args[1] is BattleUnit target)
                    yield return LuaCoreHooks.OnMiss(new BattleUnitLua(caster), new BattleUnitLua(target));
                break;
            }
            case "onDodge":
            {
                if (args.Length == 2 && args[0] is BattleUnit caster && args[1] is BattleUnit target)
                    yield return LuaCoreHooks.OnDodge(new BattleUnitLua(caster), new BattleUnitLua(target));
                break;
            }
            case "onImmunity":
            {
                // Only caster and target are type-checked. A null or non-status third slot gives
                // the core hook a nil status instead of skipping it, whereas the status, passive
                // and enemy onImmunity cases require a StatusInstance.
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target)
                {
                    StatusInstance status = args[2] as StatusInstance;
                    StatusLua statusLua = status != null ? new StatusLua(status) : null;
                    yield return LuaCoreHooks.OnImmunity(new BattleUnitLua(caster), new BattleUnitLua(target), statusLua);
                }
                break;
            }
            case "onTurnStart":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaCoreHooks.OnTurnStart(new BattleUnitLua(unit));
                break;
            }
            case "onTurnEnd":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaCoreHooks.OnTurnEnd(new BattleUnitLua(unit));
                break;
            }
            case "onDeath":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaCoreHooks.OnDeath(new BattleUnitLua(unit));
                break;
            }
            case "onKill":
            {
                // Core onKill needs damage as int, the passive and status onKill cases need float,
                // and the enemy case takes either. So Run("onKill", killer, victim, 30) reaches
                // core and enemy only, while Run("onKill", killer, victim, 30f) reaches status,
                // passive and enemy.
                if (args.Length == 3 && args[0] is BattleUnit killer && args[1] is BattleUnit victim && args[2] is int damage)
                    yield return LuaCoreHooks.OnKill(new BattleUnitLua(killer), new BattleUnitLua(victim), damage);
                break;
            }
            case "onFatal":
            {
                // Same int/float split as onKill: an int damage reaches core and enemy, a float
                // reaches status, passive and enemy.
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is int damage)
                    yield return LuaCoreHooks.OnFatal(new BattleUnitLua(caster), new BattleUnitLua(target), damage);
                break;
            }
            case "onActionSelect":
            {
                // The core and enemy stages wrap the action in a new ActionLua; the status and
                // passive stages get the raw ActionInstance.
                if (args.Length == 2 && args[0] is BattleUnit unit && args[1] is ActionInstance action)
                    yield return LuaCoreHooks.OnActionSelect(new BattleUnitLua(unit), new ActionLua(action));
                break;
            }
            case "onAllyAction":
            {
                if (args.Length == 3 && args[0] is BattleUnit observer && args[1] is BattleUnit ally && args[2] is ActionInstance action)
                    yield return LuaCoreHooks.OnAllyAction(new BattleUnitLua(observer), new BattleUnitLua(ally), new ActionLua(action));
                break;
            }
            case "onAllyDeath":
            {
                // Two or more arguments match and the rest are ignored here. FakeFallRoutine in
                // BattleUnitLua passes a third (the fallen unit again in the killer slot), which
                // only the enemy stage reads.
                if (args.Length >= 2 && args[0] is BattleUnit observer && args[1] is BattleUnit ally)
                    yield return LuaCoreHooks.OnAllyDeath(new BattleUnitLua(observer), new BattleUnitLua(ally));
                break;
            }
            case "onAllyHitTaken":
            {
                // The action slot (index 4) is not type-checked: a null or non-action there
                // becomes a nil action, while damage, isCrit and the damage-type string must match
                // exactly.
                if (args.Length == 6 && args[0] is BattleUnit observer && args[1] is BattleUnit ally
                    && args[2] is int damage && args[3] is bool isCrit && args[5] is string damageType)
                {
                    ActionInstance action = args[4] as ActionInstance;
                    yield return LuaCoreHooks.OnAllyHitTaken(new BattleUnitLua(observer), new BattleUnitLua(ally), damage, isCrit,
                        action != null ? new ActionLua(action) : null, damageType);
                }
                break;
            }
            case "onReceiveHeal":
            {
                // Core onReceiveHeal needs a real healer and a float amount. The passive stage
                // also accepts a null healer, the status stage accepts a null healer and an int
                // amount, and the enemy stage needs a healer but accepts int. An int amount of 25
                // with a healer therefore reaches the status and enemy stages only.
                if (args.Length == 3 && args[0] is BattleUnit target && args[1] is BattleUnit healer && args[2] is float amount)
                    yield return LuaCoreHooks.OnReceiveHeal(new BattleUnitLua(target), new BattleUnitLua(healer), amount);
                break;
            }
            case "onInterrupt":
            {
                // onInterrupt and onInterrupted name the same pair from opposite sides: the first
                // slot is the interrupter for onInterrupt and the interrupted unit for
                // onInterrupted.
                if (args.Length == 3 && args[0] is BattleUnit interrupter && args[1] is BattleUnit target && args[2] is ActionInstance action)
                    yield return LuaCoreHooks.OnInterrupt(new BattleUnitLua(interrupter), new BattleUnitLua(target), new ActionLua(action));
                break;
            }
            case "onInterrupted":
            {
                if (args.Length == 3 && args[0] is BattleUnit target && args[1] is BattleUnit interrupter && args[2] is ActionInstance action)
                    yield return LuaCoreHooks.OnInterrupted(new BattleUnitLua(target), new BattleUnitLua(interrupter), new ActionLua(action));
                break;
            }
            case "onDefend":
            {
                // Matches two or more arguments; SetDefendingRoutine in BattleUnitLua passes
                // exactly (unit, isDefending).
                if (args.Length >= 2 && args[0] is BattleUnit unit && args[1] is bool defending)
                    yield return LuaCoreHooks.OnDefend(new BattleUnitLua(unit), defending);
                break;
            }
            case "onRowChange":
            {
                if (args.Length == 3 && args[0] is BattleUnit unit && args[1] is int fromRow && args[2] is int toRow)
                    yield return LuaCoreHooks.OnRowChange(new BattleUnitLua(unit), fromRow, toRow);
                break;
            }
            case "onFloorStart":
            {
                // Floor, all-enemies-dead and room events carry plain integers rather than units;
                // the three floor values are passed through in order without being read here.
                if (args.Length >= 3 && args[0] is int first && args[1] is int second && args[2] is int third)
                    yield return LuaCoreHooks.OnFloorStart(first, second, third);
                break;
            }
            case "onAllEnemiesDead":
            {
                if (args.Length >= 2 && args[0] is int first && args[1] is int second)
                    yield return LuaCoreHooks.OnAllEnemiesDead(first, second);
                break;
            }
            case "onRoomCleared":
            {
                if (args.Length == 1 && args[0] is int room)
                    yield return LuaCoreHooks.OnRoomCleared(room);
                break;
            }
            case "onBattleEnd":
            {
                // onBattleEnd is also handled by the status, passive and enemy stages; here it
                // goes to the core hook with only the victory flag.
                if (args.Length == 1 && args[0] is bool victory)
                    yield return LuaCoreHooks.OnBattleEnd(victory);
                break;
            }
            case "onRecruit":
            {
                // Party events take a PartyMember rather than a BattleUnit and go to
                // LuaPartyHooks. onRecruit is also forwarded by the passive stage; onJobUnlock is
                // handled only here.
                if (args.Length == 1 && args[0] is PartyMember member)
                    yield return LuaPartyHooks.OnRecruit(member);
                break;
            }
            case "onJobUnlock":
            {
                if (args.Length == 2 && args[0] is PartyMember member && args[1] is string job)
                    yield return LuaPartyHooks.OnJobUnlock(member, job);
                break;
            }
        }
    }

    /// <summary>
    /// Forwards to LuaPassiveHooks with raw BattleUnit and ActionInstance objects rather than Lua
    /// wrappers. This is the only stage with a default branch, so any hook name it lacks logs a
    /// warning even when another stage handles it.
    /// </summary>
    private static IEnumerator RunPassiveHook(string hookName, object[] args)
    {
        switch (hookName)
        {
            case "onBattleApplyStatus":
            {
                // Same shape as the status stage's onBattleApplyStatus case, so one call with a
                // StatusInstance in the third slot reaches both.
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is StatusInstance status)
                    yield return LuaPassiveHooks.RunOnStatusBattleApplyHooks(caster, target, status);
                break;
            }
            case "onBattleStart":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaPassiveHooks.RunBattleStartHooks(unit);
                break;
            }
            case "onBattleEnd":
            {
                if (args.Length == 1 && args[0] is bool victory)
                    yield return LuaPassiveHooks.RunBattleEndHooks(victory);
                break;
            }
            case "onUnitJoined":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaPassiveHooks.RunUnitJoinedHooks(unit);
                break;
            }
            case "onHit":
            {
                // Only the first four slots are type-checked. The action becomes null when slot
                // four is not an ActionInstance, and slot five goes through as a string or null.
                // The status and enemy onHit cases do not forward a damage type at all.
                if (args.Length == 6 && args[0] is BattleUnit caster && args[1] is BattleUnit target
                    && args[2] is int damage && args[3] is bool isCrit)
                {
                    ActionInstance action = args[4] as ActionInstance;
                    yield return LuaPassiveHooks.RunOnHitHooks(caster, target, damage, isCrit, action, args[5] as string);
                }
                break;
            }
            case "onHitTaken":
            {
                // Unlike onHit, onHitTaken requires the damage type to be a string. The passive
                // and status calls put damageType before action, while the enemy call puts action
                // first; there is no core onHitTaken.
                if (args.Length == 6 && args[0] is BattleUnit target && args[1] is BattleUnit attacker
                    && args[2] is int damage && args[3] is bool isCrit && args[5] is string damageType)
                {
                    ActionInstance action = args[4] as ActionInstance;
                    yield return LuaPassiveHooks.RunOnHitTakenHooks(target, attacker, damage, isCrit, damageType, action);
                }
                break;
            }
            case "onCrit":
            {
                if (args.Length == 3 && args[0] is BattleUnit critCaster && args[1] is BattleUnit critTarget && args[2] is int dmg)
                {
                    // One crit event feeds two passive runs in sequence, the crit hooks first and
                    // then the ally-crit hooks, both with the same caster, target and damage.
                    yield return LuaPassiveHooks.RunOnCritHooks(critCaster, critTarget, dmg);
                    yield return LuaPassiveHooks.RunOnAllyCritHooks(critCaster, critTarget, dmg);
                }
                break;
            }
            case "onEnemyDeath":
            {
                if (args.Length >= 2 && args[0] is BattleUnit observer && args[1] is BattleUnit enemy)
                {
                    // The killer is optional: with only two arguments, or a non-unit third, the
                    // passive hooks get null. onEnemyDeath exists only in this stage.
                    BattleUnit killer = args.Length > 2 ? args[2] as BattleUnit : null;
                    yield return LuaPassiveHooks.RunOnEnemyDeathHooks(observer, enemy, killer);
                }
                break;
            }
            case "onAppliedStatusEnd":
            {
                // The end reason must arrive as a string; otherwise no passive sees the status
                // end.
                if (args.Length == 4 && args[0] is BattleUnit applier && args[1] is BattleUnit target
                    && args[2] is StatusInstance status && args[3] is string reason)
                    yield return LuaPassiveHooks.RunOnAppliedStatusEndHooks(applier, target, status, reason);
                break;
            }
            case "onMiss":
            {
                if (args.Length == 2 && args[0] is BattleUnit caster && args[1] is BattleUnit target)
                    yield return LuaPassiveHooks.RunOnMissHooks(caster, target);
                break;
            }
            case "onDodge":
            {
                if (args.Length == 2 && args[0] is BattleUnit caster && args[1] is BattleUnit target)
                    yield return LuaPassiveHooks.RunOnDodgeHooks(caster, target);
                break;
            }
            case "onImmunity":
            {
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is StatusInstance status)
                    yield return LuaPassiveHooks.RunOnImmunityHooks(caster, target, status);
                break;
            }
            case "onTurnStart":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaPassiveHooks.RunTurnStartHooks(unit);
                break;
            }
            case "onTurnEnd":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaPassiveHooks.RunTurnEndHooks(unit);
                break;
            }
            case "onDeath":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaPassiveHooks.RunOnDeathHooks(unit);
                break;
            }
            case "onKill":
            {
                // Damage must be boxed float here; an int damage reaches the core and enemy onKill
                // cases instead.
                if (args.Length == 3 && args[0] is BattleUnit killer && args[1] is BattleUnit victim && args[2] is float damage)
                    yield return LuaPassiveHooks.RunOnKillHooks(killer, victim, damage);
                break;
            }
            case "onFatal":
            {
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is float damage)
                    yield return LuaPassiveHooks.RunOnFatalHooks(caster, target, damage);
                break;
            }
            case "onActionExecuted":
            {
                // onActionExecuted and onPreExecute take only the action; the core and enemy
                // stages have no case for them, so only statuses and passives see them.
                if (args.Length == 1 && args[0] is ActionInstance action)
                    yield return LuaPassiveHooks.RunActionExecutedHooks(action);
                break;
            }
            case "onPreExecute":
            {
                if (args.Length == 1 && args[0] is ActionInstance action)
                    yield return LuaPassiveHooks.RunOnPreExecuteHooks(action);
                break;
            }
            case "onActionSelect":
            {
                if (args.Length == 2 && args[0] is BattleUnit unit && args[1] is ActionInstance action)
                    yield return LuaPassiveHooks.RunOnActionSelectHooks(unit, action);
                break;
            }
            case "onAllyAction":
            {
                if (args.Length == 3 && args[0] is BattleUnit observer && args[1] is BattleUnit ally && args[2] is ActionInstance action)
                    yield return LuaPassiveHooks.RunOnAllyActionHooks(observer, ally, action);
                break;
            }
            case "onAllyDeath":
            {
                if (args.Length >= 2 && args[0] is BattleUnit observer && args[1] is BattleUnit ally)
                    yield return LuaPassiveHooks.RunOnAllyDeathHooks(observer, ally);
                break;
            }
            case "onAllyHitTaken":
            {
                if (args.Length == 6 && args[0] is BattleUnit observer && args[1] is BattleUnit ally
                    && args[2] is int damage && args[3] is bool isCrit && args[5] is string damageType)
                {
                    ActionInstance action = args[4] as ActionInstance;
                    yield return LuaPassiveHooks.RunOnAllyHitTakenHooks(observer, ally, damage, isCrit, damageType, action);
                }
                break;
            }
            case "onReceiveHeal":
            {
                // A null never matches "is BattleUnit", so null is tested explicitly to keep heals
                // without a healer; the amount still has to be a float.
                if (args.Length == 3 && args[0] is BattleUnit target
                    && (args[1] == null || args[1] is BattleUnit) && args[2] is float amount)
                    yield return LuaPassiveHooks.RunOnReceiveHealHooks(target, args[1] as BattleUnit, amount);
                break;
            }
            case "modifyTargets":
            {
                // The status stage runs first with the same list objects, so any change its hooks
                // make to the targets or result lists is what the passive hooks see here.
                if (args.Length == 4 && args[0] is BattleUnit caster && args[1] is List<BattleUnitLua> targets
                    && args[2] is ActionInstance action && args[3] is List<BattleUnitLua> result)
                    yield return LuaPassiveHooks.RunModifyTargets(caster, targets, action, result);
                break;
            }
            case "modifyTargeting":
            {
                if (args.Length == 2 && args[0] is BattleUnit caster && args[1] is ActionInstance action)
                    yield return LuaPassiveHooks.RunModifyTargeting(caster, action);
                break;
            }
            case "onInterrupt":
            {
                if (args.Length == 3 && args[0] is BattleUnit interrupter && args[1] is BattleUnit target && args[2] is ActionInstance action)
                    yield return LuaPassiveHooks.RunOnInterruptHooks(interrupter, target, action);
                break;
            }
            case "onInterrupted":
            {
                if (args.Length == 3 && args[0] is BattleUnit target && args[1] is BattleUnit interrupter && args[2] is ActionInstance action)
                    yield return LuaPassiveHooks.RunOnInterruptedHooks(target, interrupter, action);
                break;
            }
            case "onDefend":
            {
                if (args.Length >= 2 && args[0] is BattleUnit unit && args[1] is bool defending)
                    yield return LuaPassiveHooks.RunOnDefendHooks(unit, defending);
                break;
            }
            case "onRowChange":
            {
                if (args.Length == 3 && args[0] is BattleUnit unit && args[1] is int fromRow && args[2] is int toRow)
                    yield return LuaPassiveHooks.RunOnRowChangeHooks(unit, fromRow, toRow);
                break;
            }
            case "onGiveHeal":
            {
                // Heal amounts may arrive as int or float; Convert.ToSingle turns either into
                // float, so an int 40 with overheal 0 becomes 40f and 0f. Arguments past the
                // fourth are ignored.
                if (args.Length >= 4 && args[0] is BattleUnit healer && args[1] is BattleUnit target
                    && (args[2] is int || args[2] is float) && (args[3] is int || args[3] is float))
                {
                    float amount = Convert.ToSingle(args[2]);
                    float overheal = Convert.ToSingle(args[3]);
                    yield return LuaPassiveHooks.RunOnGiveHealHooks(healer, target, amount, overheal);
                }
                break;
            }
            case "onRecruit":
            {
                if (args.Length == 1 && args[0] is PartyMember member)
                    yield return LuaPassiveHooks.RunOnRecruitHooks(member);
                break;
            }
            case "onRoomCleared":
            {
                if (args.Length == 1 && args[0] is int room)
                    yield return LuaPassiveHooks.RunOnRoomClearedHooks(room);
                break;
            }
            case "onRevived":
            {
                // onRevived and onEnemyAction are handled only here and in the status stage.
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaPassiveHooks.RunOnRevivedHooks(unit);
                break;
            }
            case "onEnemyAction":
            {
                if (args.Length == 3 && args[0] is BattleUnit observer && args[1] is BattleUnit enemy && args[2] is ActionInstance action)
                    yield return LuaPassiveHooks.RunOnEnemyActionHooks(observer, enemy, action);
                break;
            }
            default:
                // Add returns false once a name is recorded, so each unknown name warns once.
                // Names that only other stages handle, such as onFloorStart, onAllEnemiesDead,
                // onJobUnlock, onStatusExpire, onApplierTurn, onBattleApplyOtherStatus,
                // onShouldSkipInput and whatAnimationShouldIBe, also land here and warn once.
                if (UnrecognizedPassiveHooks.Add(hookName))
                    Debug.LogWarning("[LuaHookDispatcher] Unrecognized passive hook: " + hookName);
                break;
        }
    }

    /// <summary>
    /// Forwards to enemy scripts through LuaEnemyHooks, mostly via RunHook with the first unit as
    /// the owner whose script is asked and the Lua-facing argument array built here. This switch
    /// does not check which side the owner is on.
    /// </summary>
    private static IEnumerator RunEnemyHook(string hookName, object[] args)
    {
        switch (hookName)
        {
            case "onHit":
            {
                // As in the passive case, only the first four slots are typed; slot five's damage
                // type is not passed to enemy hit hooks.
                if (args.Length == 6 && args[0] is BattleUnit caster && args[1] is BattleUnit target
                    && args[2] is int damage && args[3] is bool isCrit)
                {
                    ActionInstance action = args[4] as ActionInstance;
                    yield return LuaEnemyHooks.RunOnHitHooks(caster, target, damage, isCrit, action);
                }
                break;
            }
            case "onHitTaken":
            {
                if (args.Length == 6 && args[0] is BattleUnit target && args[1] is BattleUnit attacker
                    && args[2] is int damage && args[3] is bool isCrit && args[5] is string damageType)
                {
                    ActionInstance action = args[4] as ActionInstance;
                    yield return LuaEnemyHooks.RunOnHitTakenHooks(target, attacker, damage, isCrit, action, damageType);
                }
                break;
            }
            case "onCrit":
            {
                // The array built here is exactly what the enemy's Lua function receives, so its
                // order (caster, target, damage) is that function's signature.
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is int damage)
                    yield return LuaEnemyHooks.RunHook(caster, "onCrit", new object[] { new BattleUnitLua(caster), new BattleUnitLua(target), damage });
                break;
            }
            case "onMiss":
            {
                if (args.Length == 2 && args[0] is BattleUnit caster && args[1] is BattleUnit target)
                    yield return LuaEnemyHooks.RunHook(caster, "onMiss", new object[] { new BattleUnitLua(caster), new BattleUnitLua(target) });
                break;
            }
            case "onDodge":
            {
                if (args.Length == 2 && args[0] is BattleUnit caster && args[1] is BattleUnit target)
                    yield return LuaEnemyHooks.RunHook(caster, "onDodge", new object[] { new BattleUnitLua(caster), new BattleUnitLua(target) });
                break;
            }
            case "onImmunity":
            {
                // Enemy onImmunity needs a real StatusInstance, unlike the core case, which
                // accepts an absent status.
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is StatusInstance status)
                    yield return LuaEnemyHooks.RunHook(caster, "onImmunity", new object[] { new BattleUnitLua(caster), new BattleUnitLua(target), new StatusLua(status) });
                break;
            }
            case "onTurnStart":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaEnemyHooks.RunHook(unit, "onTurnStart", new object[] { new BattleUnitLua(unit) });
                break;
            }
            case "onTurnEnd":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaEnemyHooks.RunHook(unit, "onTurnEnd", new object[] { new BattleUnitLua(unit) });
                break;
            }
            case "onDeath":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaEnemyHooks.RunHook(unit, "onDeath", new object[] { new BattleUnitLua(unit) });
                break;
            }
            case "onKill":
            {
                if (args.Length == 3 && args[0] is BattleUnit killer && args[1] is BattleUnit victim
                    && (args[2] is int || args[2] is float))
                {
                    // Damage is converted to float whatever its boxed type, so enemy onKill and
                    // onFatal fire for both int and float callers and always hand Lua a float.
                    float damage = Convert.ToSingle(args[2]);
                    yield return LuaEnemyHooks.RunHook(killer, "onKill", new object[] { new BattleUnitLua(killer), new BattleUnitLua(victim), damage });
                }
                break;
            }
            case "onFatal":
            {
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target
                    && (args[2] is int || args[2] is float))
                {
                    float damage = Convert.ToSingle(args[2]);
                    yield return LuaEnemyHooks.RunHook(caster, "onFatal", new object[] { new BattleUnitLua(caster), new BattleUnitLua(target), damage });
                }
                break;
            }
            case "onActionSelect":
            {
                if (args.Length == 2 && args[0] is BattleUnit unit && args[1] is ActionInstance action)
                    yield return LuaEnemyHooks.RunHook(unit, "onActionSelect", new object[] { new BattleUnitLua(unit), new ActionLua(action) });
                break;
            }
            case "onAllyAction":
            {
                if (args.Length == 3 && args[0] is BattleUnit observer && args[1] is BattleUnit ally && args[2] is ActionInstance action)
                    yield return LuaEnemyHooks.RunHook(observer, "onAllyAction", new object[] { new BattleUnitLua(observer), new BattleUnitLua(ally), new ActionLua(action) });
                break;
            }
            case "onAllyDeath":
            {
                if (args.Length >= 2 && args[0] is BattleUnit observer && args[1] is BattleUnit ally)
                {
                    // Uses BattleUnitLua.For rather than new BattleUnitLua, so Lua gets the player
                    // or enemy subclass and a nil killer when the third slot is absent or not a
                    // unit. The core and passive onAllyDeath cases never pass a killer on.
                    BattleUnit killer = args.Length >= 3 ? args[2] as BattleUnit : null;
                    yield return LuaEnemyHooks.RunHook(observer, "onAllyDeath", new object[] { BattleUnitLua.For(observer), BattleUnitLua.For(ally), BattleUnitLua.For(killer) });
                }
                break;
            }
            case "onAllyHitTaken":
            {
                if (args.Length == 6 && args[0] is BattleUnit observer && args[1] is BattleUnit ally
                    && args[2] is int damage && args[3] is bool isCrit && args[5] is string damageType)
                {
                    ActionInstance action = args[4] as ActionInstance;
                    yield return LuaEnemyHooks.RunHook(observer, "onAllyHitTaken", new object[]
                    {
                        new BattleUnitLua(observer), new BattleUnitLua(ally), damage, isCrit,
                        action != null ? new ActionLua(action) : null, damageType
                    });
                }
                break;
            }
            case "onReceiveHeal":
            {
                // Unlike the passive and status stages, a null healer fails this pattern and skips
                // the enemy hook.
                if (args.Length == 3 && args[0] is BattleUnit target && args[1] is BattleUnit healer
                    && (args[2] is int || args[2] is float))
                {
                    float amount = Convert.ToSingle(args[2]);
                    yield return LuaEnemyHooks.RunHook(target, "onReceiveHeal", new object[] { new BattleUnitLua(target), new BattleUnitLua(healer), amount });
                }
                break;
            }
            case "onGiveHeal":
            {
                if (args.Length >= 4 && args[0] is BattleUnit healer && args[1] is BattleUnit target
                    && (args[2] is int || args[2] is float) && (args[3] is int || args[3] is float))
                {
                    float amount = Convert.ToSingle(args[2]);
                    float overheal = Convert.ToSingle(args[3]);
                    yield return LuaEnemyHooks.RunHook(healer, "onGiveHeal", new object[] { new BattleUnitLua(healer), new BattleUnitLua(target), amount, overheal });
                }
                break;
            }
            case "onInterrupt":
            {
                if (args.Length == 3 && args[0] is BattleUnit interrupter && args[1] is BattleUnit target && args[2] is ActionInstance action)
                    yield return LuaEnemyHooks.RunHook(interrupter, "onInterrupt", new object[] { new BattleUnitLua(interrupter), new BattleUnitLua(target), new ActionLua(action) });
                break;
            }
            case "onInterrupted":
            {
                if (args.Length == 3 && args[0] is BattleUnit target && args[1] is BattleUnit interrupter && args[2] is ActionInstance action)
                    yield return LuaEnemyHooks.RunHook(target, "onInterrupted", new object[] { new BattleUnitLua(target), new BattleUnitLua(interrupter), new ActionLua(action) });
                break;
            }
            case "onDefend":
            {
                if (args.Length >= 2 && args[0] is BattleUnit unit && args[1] is bool defending)
                    yield return LuaEnemyHooks.RunHook(unit, "onDefend", new object[] { new BattleUnitLua(unit), defending });
                break;
            }
            case "onRowChange":
            {
                if (args.Length == 3 && args[0] is BattleUnit unit && args[1] is int fromRow && args[2] is int toRow)
                    yield return LuaEnemyHooks.RunHook(unit, "onRowChange", new object[] { new BattleUnitLua(unit), fromRow, toRow });
                break;
            }
            case "onBattleEnd":
            {
                if (args.Length == 1 && args[0] is bool victory)
                {
                    // Battle end has no owning unit, so each entry in enemyUnits runs its own
                    // onBattleEnd in list order, each receiving only the victory flag; dead
                    // enemies are not filtered out here.
                    foreach (BattleEnemy enemy in BattleController.Instance.enemyUnits)
                        yield return LuaEnemyHooks.RunHook(enemy, "onBattleEnd", new object[] { victory });
                }
                break;
            }
        }
    }

    /// <summary>
    /// Forwards to LuaStatusHooks with raw battle objects. Besides plain events it carries two
    /// query hooks whose answers are yielded out as DynValue yield requests, and
    /// onBattleApplyOtherStatus, which hands the caller's Action&lt;bool&gt; straight through.
    /// </summary>
    private static IEnumerator RunStatusHook(string hookName, object[] args)
    {
        switch (hookName)
        {
            case "onBattleApplyStatus":
            {
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is StatusInstance status)
                    yield return LuaStatusHooks.RunOnBattleApplyStatusHooks(caster, target, status);
                break;
            }
            case "onBattleApplyOtherStatus":
            {
                // The callback must be an Action<bool>, passed to the status hooks untouched, so
                // their answer reaches the caller directly. BeforeApplyStatus further down is the
                // variant that also asks passives.
                if (args.Length == 4 && args[0] is BattleUnit caster && args[1] is BattleUnit target
                    && args[2] is StatusInstance status && args[3] is Action<bool> callback)
                    yield return LuaStatusHooks.RunOnBattleApplyOtherStatusHooks(caster, target, status, callback);
                break;
            }
            case "onStatusExpire":
            {
                // onStatusExpire and onApplierTurn exist only in this stage.
                if (args.Length == 2 && args[0] is BattleUnit unit && args[1] is StatusInstance status)
                    yield return LuaStatusHooks.RunOnStatusExpireHooks(unit, status);
                break;
            }
            case "onBattleStart":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaStatusHooks.RunOnBattleStartHooks(unit);
                break;
            }
            case "onBattleEnd":
            {
                if (args.Length == 1 && args[0] is bool victory)
                    yield return LuaStatusHooks.RunOnBattleEndHooks(victory);
                break;
            }
            case "onTurnStart":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaStatusHooks.RunOnTurnStartHooks(unit);
                break;
            }
            case "onTurnEnd":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaStatusHooks.RunOnTurnEndHooks(unit);
                break;
            }
            case "onApplierTurn":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaStatusHooks.RunOnApplierTurnHooks(unit);
                break;
            }
            case "onDeath":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaStatusHooks.RunOnDeathHooks(unit);
                break;
            }
            case "onKill":
            {
                if (args.Length == 3 && args[0] is BattleUnit killer && args[1] is BattleUnit victim && args[2] is float damage)
                    yield return LuaStatusHooks.RunOnKillHooks(killer, victim, damage);
                break;
            }
            case "onFatal":
            {
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is float damage)
                    yield return LuaStatusHooks.RunOnFatalHooks(caster, target, damage);
                break;
            }
            case "onActionExecuted":
            {
                if (args.Length == 1 && args[0] is ActionInstance action)
                    yield return LuaStatusHooks.RunOnActionExecutedHooks(action);
                break;
            }
            case "onPreExecute":
            {
                if (args.Length == 1 && args[0] is ActionInstance action)
                    yield return LuaStatusHooks.RunOnPreExecuteHooks(action);
                break;
            }
            case "onActionSelect":
            {
                if (args.Length == 2 && args[0] is BattleUnit unit && args[1] is ActionInstance action)
                    yield return LuaStatusHooks.RunOnActionSelectHooks(unit, action);
                break;
            }
            case "onAllyAction":
            {
                if (args.Length == 3 && args[0] is BattleUnit observer && args[1] is BattleUnit ally && args[2] is ActionInstance action)
                    yield return LuaStatusHooks.RunOnAllyActionHooks(observer, ally, action);
                break;
            }
            case "onReceiveHeal":
            {
                // The most permissive heal pattern: the healer may be null and the amount int or
                // float, converted with Convert.ToSingle.
                if (args.Length == 3 && args[0] is BattleUnit target
                    && (args[1] == null || args[1] is BattleUnit) && (args[2] is int || args[2] is float))
                {
                    float amount = Convert.ToSingle(args[2]);
                    yield return LuaStatusHooks.RunOnReceiveHealHooks(target, args[1] as BattleUnit, amount);
                }
                break;
            }
            case "onGiveHeal":
            {
                if (args.Length >= 4 && args[0] is BattleUnit healer && args[1] is BattleUnit target
                    && (args[2] is int || args[2] is float) && (args[3] is int || args[3] is float))
                {
                    float amount = Convert.ToSingle(args[2]);
                    float overheal = Convert.ToSingle(args[3]);
                    yield return LuaStatusHooks.RunOnGiveHealHooks(healer, target, amount, overheal);
                }
                break;
            }
            case "onHit":
            {
                if (args.Length == 6 && args[0] is BattleUnit caster && args[1] is BattleUnit target
                    && args[2] is int damage && args[3] is bool isCrit)
                {
                    ActionInstance action = args[4] as ActionInstance;
                    yield return LuaStatusHooks.RunOnHitHooks(caster, target, damage, isCrit, action);
                }
                break;
            }
            case "onHitTaken":
            {
                if (args.Length == 6 && args[0] is BattleUnit target && args[1] is BattleUnit attacker
                    && args[2] is int damage && args[3] is bool isCrit && args[5] is string damageType)
                {
                    ActionInstance action = args[4] as ActionInstance;
                    yield return LuaStatusHooks.RunOnHitTakenHooks(target, attacker, damage, isCrit, damageType, action);
                }
                break;
            }
            case "onCrit":
            {
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is int damage)
                    yield return LuaStatusHooks.RunOnCritHooks(caster, target, damage);
                break;
            }
            case "onMiss":
            {
                if (args.Length == 2 && args[0] is BattleUnit caster && args[1] is BattleUnit target)
                    yield return LuaStatusHooks.RunOnMissHooks(caster, target);
                break;
            }
            case "onImmunity":
            {
                if (args.Length == 3 && args[0] is BattleUnit caster && args[1] is BattleUnit target && args[2] is StatusInstance status)
                    yield return LuaStatusHooks.RunOnImmunityHooks(caster, target, status);
                break;
            }
            case "onInterrupt":
            {
                if (args.Length == 3 && args[0] is BattleUnit interrupter && args[1] is BattleUnit target && args[2] is ActionInstance action)
                    yield return LuaStatusHooks.RunOnInterruptHooks(interrupter, target, action);
                break;
            }
            case "onInterrupted":
            {
                if (args.Length == 3 && args[0] is BattleUnit target && args[1] is BattleUnit interrupter && args[2] is ActionInstance action)
                    yield return LuaStatusHooks.RunOnInterruptedHooks(target, interrupter, action);
                break;
            }
            case "onDefend":
            {
                if (args.Length >= 2 && args[0] is BattleUnit unit && args[1] is bool defending)
                    yield return LuaStatusHooks.RunOnDefendHooks(unit, defending);
                break;
            }
            case "onRowChange":
            {
                if (args.Length == 3 && args[0] is BattleUnit unit && args[1] is int fromRow && args[2] is int toRow)
                    yield return LuaStatusHooks.RunOnRowChangeHooks(unit, fromRow, toRow);
                break;
            }
            case "modifyTargets":
            {
                // Runs before the passive modifyTargets case, on the same list objects.
                if (args.Length == 4 && args[0] is BattleUnit caster && args[1] is List<BattleUnitLua> targets
                    && args[2] is ActionInstance action && args[3] is List<BattleUnitLua> result)
                    yield return LuaStatusHooks.RunModifyTargets(caster, targets, action, result);
                break;
            }
            case "modifyTargeting":
            {
                if (args.Length == 2 && args[0] is BattleUnit caster && args[1] is ActionInstance action)
                    yield return LuaStatusHooks.RunModifyTargeting(caster, action);
                break;
            }
            case "onShouldSkipInput":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                {
                    bool skip = false;
                    // Every status answer is OR-ed in, so one status saying skip wins: answers
                    // false, true, false give true.
                    yield return LuaStatusHooks.RunOnShouldSkipInputHooks(unit, r => { skip |= r; });
                    // The answer leaves as a yielded yield request holding a boolean, so a caller
                    // stepping Run must pick it out of the yielded values; ShouldSkipInput below
                    // returns its answer through a callback instead.
                    yield return DynValue.NewYieldReq(new[] { DynValue.NewBoolean(skip) });
                }
                break;
            }
            case "whatAnimationShouldIBe":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                {
                    string anim = null;
                    // Each reported animation overwrites the previous one, so the last answer
                    // wins; with no answer the yielded value is nil.
                    yield return LuaStatusHooks.RunWhatAnimationShouldIBeHooks(unit, r => { anim = r; });
                    yield return DynValue.NewYieldReq(new[] { anim != null ? DynValue.NewString(anim) : DynValue.Nil });
                }
                break;
            }
            case "onRevived":
            {
                if (args.Length == 1 && args[0] is BattleUnit unit)
                    yield return LuaStatusHooks.RunOnRevivedHooks(unit);
                break;
            }
            case "onEnemyAction":
            {
                if (args.Length == 3 && args[0] is BattleUnit observer && args[1] is BattleUnit enemy && args[2] is ActionInstance action)
                    yield return LuaStatusHooks.RunOnEnemyActionHooks(observer, enemy, action);
                break;
            }
            case "onAllyHitTaken":
            {
                // The action slot is cast with "as", so an absent action arrives as null rather
                // than skipping the case.
                if (args.Length == 6 && args[0] is BattleUnit observer && args[1] is BattleUnit ally
                    && args[2] is int damage && args[3] is bool isCrit && args[5] is string damageType)
                    yield return LuaStatusHooks.RunOnAllyHitTakenHooks(observer, ally, damage, isCrit, damageType, args[4] as ActionInstance);
                break;
            }
        }
    }

    /// <summary>A hook's return as RunCollect hands it over: whose hook returned it, and what.</summary>
    public readonly struct HookReturn<T>
    {
        /// <summary>
        /// The unit whose status or enemy hook produced Value, which in RunCollect is either the
        /// caster or the target.
        /// </summary>
        public BattleUnit Member { get; }
        public T Value { get; }

        public HookReturn(BattleUnit member, T value)
        {
            Member = member;
            Value = value;
        }

        /// <summary>The value, when the hook returned one (not nil).</summary>
        public IEnumerable<T> IsNotNil()
            => Value == null || (Value is DynValue d && d.IsNil()) ? Array.Empty<T>() : new[] { Value };
    }

    /// <summary>
    /// Runs the named hook on the statuses of the caster and then the target, and on an enemy's
    /// own script, with (caster, target, extra). What
    /// <paramref name="collect"/> makes of each return is yielded as (unit, value) pairs for the
    /// caller that steps this routine; the hooks' own waits are yielded as they come.
    /// <paramref name="scriptFor"/> names the script a unit's own hook runs in.
    /// </summary>
    public static IEnumerator RunCollect<TValue, TItem>(string hookName, BattleUnit caster, BattleUnit target, object extra,
        Func<HookReturn<TValue>, IEnumerable<Tuple<BattleUnit, TItem>>> collect, Func<BattleUnit, Script> scriptFor)
    {
        // Runs the caster's hooks before the target's. If caster and target are the same unit, it
        // appears twice in this array, so its hooks run and are collected twice.
        string hook = hookName;
        foreach (BattleUnit unit in new[] { caster, target })
        {
            // A null unit, or one without a member, contributes nothing; the other unit is still
            // processed.
            if (unit?.member == null) continue;
            // The list is built before any of this unit's hooks run, so statuses it gains or loses
            // from those hooks do not change what runs for it in this call. The target's list is
            // built only after the caster's hooks have finished.
            var hooks = new List<(DynValue fn, Script script, object own)>();
            // A status counts only when the hook is registered and resolves to an actual Lua
            // function; that function runs in the status header's script and receives the status
            // itself as a fourth argument.
            foreach (StatusInstance inst in unit.member.GetAllActiveStatuses())
                if (inst.IsHookRegistered(hook) && inst.GetHookFunction(hook) is { Type: DataType.Function } statusHook)
                    hooks.Add((statusHook, inst.Header.Script, new StatusLua(inst)));
            // An enemy's own hook runs after its statuses, in the script that scriptFor names for
            // that unit, and gets no fourth argument.
            if (unit is BattleEnemy enemy && enemy.enemyMember.IsHookRegistered(hook)
                && enemy.enemyMember.GetHookFunction(hook) is { Type: DataType.Function } enemyHook)
                hooks.Add((enemyHook, scriptFor(unit), null));

            foreach (var (fn, script, own) in hooks)
            {
                DynValue ret = DynValue.Nil;
                // Arguments are created with the script of the hook being called. Both units go
                // through BattleUnitLua.For, so a null caster or target arrives in Lua as nil.
                var args = new List<DynValue>
                {
                    DynValue.FromObject(script, BattleUnitLua.For(caster)),
                    DynValue.FromObject(script, BattleUnitLua.For(target)),
                    DynValue.FromObject(script, extra),
                };
                if (own != null) args.Add(DynValue.FromObject(script, own));
                // RunLua's callback stores the return, and a null return is turned into Nil so the
                // conversion below always has a value to work on.
                yield return LuaExecutor.Instance.RunLua(fn, script, r => ret = r ?? DynValue.Nil, null, args.ToArray());
                // A DynValue result passes through untouched so collect can test for nil itself;
                // any other TValue goes through MoonSharp's ToObject, so with TValue float a Lua
                // 1.5 becomes 1.5f.
                TValue value = typeof(TValue) == typeof(DynValue) ? (TValue)(object)ret : ret.ToObject<TValue>();
                // Whatever collect returns is yielded item by item between the hooks' own waits,
                // so the caller stepping this routine must tell Tuple items from wait objects by
                // type. HookReturn.IsNotNil gives collect a zero-or-one sequence to build on.
                foreach (Tuple<BattleUnit, TItem> item in collect(new HookReturn<TValue>(unit, value)))
                    yield return item;
            }
        }
    }

    public static IEnumerator CalculateDamage(BattleUnitLua casterLua, BattleUnitLua targetLua, int rawDamage, bool isPhysical, Action<int> onComplete)
    {
        // Runs five damage-modifying stages in a fixed order and hands the final figure to
        // onComplete.
        return InlineCoroutine.Run(CalculateDamageSteps(casterLua, targetLua, rawDamage, isPhysical, onComplete));
    }

    private static IEnumerator CalculateDamageSteps(BattleUnitLua casterLua, BattleUnitLua targetLua, int rawDamage, bool isPhysical, Action<int> onComplete)
    {
        int damage = rawDamage;
        bool done = false;
        // Each stage reports through this one callback, which both stores the new figure and marks
        // that stage as finished.
        Action<int> setDamage = newDmg =>
        {
            damage = newDmg;
            done = true;
        };

        // The current damage is passed by value, so each stage sees the previous stage's result: a
        // raw 100 that the core hook sets to 120 reaches the passive dealt stage as 120. A stage
        // that never calls setDamage leaves the WaitUntil below waiting forever, so each stage
        // must report even when it changes nothing.
        yield return LuaCoreHooks.OnCalculateDamage(casterLua, targetLua, damage, isPhysical, setDamage);
        yield return new WaitUntil(() => done);
        // Reset before the next stage so its WaitUntil does not pass on the previous stage's flag.
        done = false;

        // After the core hook the order is passive dealt, status dealt, status, then passive;
        // moving a step changes which hooks see which intermediate value.
        yield return LuaPassiveHooks.RunOnCalculateDamageDealtHooks(casterLua.Source, targetLua.Source, damage, isPhysical, setDamage);
        yield return new WaitUntil(() => done);
        done = false;

        yield return LuaStatusHooks.RunOnCalculateDamageDealtHooks(casterLua.Source, targetLua.Source, damage, isPhysical, setDamage);
        yield return new WaitUntil(() => done);
        done = false;

        yield return LuaStatusHooks.RunOnCalculateDamageHooks(casterLua.Source, targetLua.Source, damage, isPhysical, setDamage);
        yield return new WaitUntil(() => done);
        done = false;

        yield return LuaPassiveHooks.RunOnCalculateDamageHooks(casterLua.Source, targetLua.Source, damage, isPhysical, setDamage);
        // No reset after the last stage, since nothing waits on the flag again.
        yield return new WaitUntil(() => done);

        // Called exactly once per routine, after all five stages have reported.
        onComplete(damage);
    }

    public static IEnumerator BeforeHit(BattleUnitLua casterLua, BattleUnitLua targetLua, bool ignoreDefense, float critBonus, Action<LuaStatusHooks.BeforeHitModifiers> onComplete)
    {
        return InlineCoroutine.Run(BeforeHitSteps(casterLua, targetLua, ignoreDefense, critBonus, onComplete));
    }

    private static IEnumerator BeforeHitSteps(BattleUnitLua casterLua, BattleUnitLua targetLua, bool ignoreDefense, float critBonus, Action<LuaStatusHooks.BeforeHitModifiers> onComplete)
    {
        // mods starts as the struct default but is replaced by the status hooks' report; the
        // routine waits for that report, so onComplete gets the default only if the hooks report
        // it.
        LuaStatusHooks.BeforeHitModifiers mods = default(LuaStatusHooks.BeforeHitModifiers);
        bool done = false;
        yield return LuaStatusHooks.RunBeforeHitHooks(casterLua.Source, targetLua.Source, ignoreDefense, critBonus, m =>
        {
            mods = m;
            done = true;
        });
        yield return new WaitUntil(() => done);
        onComplete(mods);
    }

    public static IEnumerator BeforeApplyStatus(BattleUnitLua casterLua, BattleUnitLua targetLua, StatusInstance inst, Action<bool> onComplete)
    {
        return InlineCoroutine.Run(BeforeApplyStatusSteps(casterLua, targetLua, inst, onComplete));
    }

    private static IEnumerator BeforeApplyStatusSteps(BattleUnitLua casterLua, BattleUnitLua targetLua, StatusInstance inst, Action<bool> onComplete)
    {
        // Status hooks are asked first; their answer is kept but does not stop the passive stage,
        // which runs as well.
        bool cancel = false;
        bool done = false;
        yield return LuaStatusHooks.RunOnBattleApplyOtherStatusHooks(casterLua.Source, targetLua.Source, inst, r =>
        {
            cancel = r;
            done = true;
        });
        yield return new WaitUntil(() => done);

        bool passiveCancel = false;
        bool passiveDone = false;
        // Passive hooks are asked second, with their own flags, so their report cannot overwrite
        // the status answer before the two are combined.
        yield return LuaPassiveHooks.RunOnBattleApplyOtherStatusHooks(casterLua.Source, targetLua.Source, inst, r =>
        {
            passiveCancel = r;
            passiveDone = true;
        });
        yield return new WaitUntil(() => passiveDone);

        // Either layer can cancel: status true with passive false gives true, and only false from
        // both lets the status apply.
        cancel |= passiveCancel;
        onComplete(cancel);
    }

    public static IEnumerator ShouldSkipInput(BattleUnit unit, Action<bool> onComplete)
    {
        return InlineCoroutine.Run(ShouldSkipInputSteps(unit, onComplete));
    }

    private static IEnumerator ShouldSkipInputSteps(BattleUnit unit, Action<bool> onComplete)
    {
        bool skip = false;
        bool done = false;
        // Takes the status answer as reported; unlike the onShouldSkipInput case in RunStatusHook
        // it does not OR repeated answers, so if the callback fires more than once the last one
        // wins.
        yield return LuaStatusHooks.RunOnShouldSkipInputHooks(unit, r =>
        {
            skip = r;
            done = true;
        });
        yield return new WaitUntil(() => done);
        onComplete(skip);
    }

    public static IEnumerator WhatAnimationShouldIBe(BattleUnit unit, Action<string> onComplete)
    {
        return InlineCoroutine.Run(WhatAnimationShouldIBeSteps(unit, onComplete));
    }

    private static IEnumerator WhatAnimationShouldIBeSteps(BattleUnit unit, Action<string> onComplete)
    {
        string anim = null;
        bool done = false;
        // Only status hooks decide the animation; null means none of them named one.
        yield return LuaStatusHooks.RunWhatAnimationShouldIBeHooks(unit, r =>
        {
            anim = r;
            done = true;
        });
        yield return new WaitUntil(() => done);
        onComplete(anim);
    }
}
