/*
 * Bridges battle events to Lua callbacks defined on status instances. Each public method picks
 * whose statuses to visit (the unit, caster, target, killer, observer, or an applier's sent
 * statuses) and snapshots them with ToList. For each status that registers the hook and exposes a
 * Lua function, it converts C# values into DynValues for that status's own Script and runs the
 * call. Most event hooks go through RunHookCoroutine, which also shows the status name in the info
 * box and wraps the call in a BattleLog scope. Hooks whose Lua return matters (cancel, skip,
 * animation, damage, targets, hit modifiers) have their own loops that chain or stop early on that
 * return, and they hand the outcome back through a callback because a coroutine can't return a
 * value; ModifyChargeTime, PreviewBeforeHit and PreviewDamage run synchronously and return
 * directly.
 */
using System.Collections;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;
using System.Linq;

/// <summary>
/// Static and without fields, so nothing carries over between calls; every entry point reads the
/// current statuses again.
/// </summary>
public static class LuaStatusHooks
{
    /// <summary>
    /// Runs a hook coroutine on a unit's active statuses.
    /// </summary>
    public static IEnumerator RunHookCoroutine(
        BattleUnit unit, 
        string hookName, 
        System.Func<StatusInstance, object[]> argsFactory
        )
    {
        // ToList copies the active statuses before any Lua runs, so statuses a hook adds don't
        // join this loop, and ones a hook removes are still reached by it.
        var statuses = unit.member.GetAllActiveStatuses().ToList();
        // Freezing applies only to turn start and turn end. If any status has a truthy
        // freeze_statuses battle variable, only the freezing statuses run their hook. Example: A
        // (freeze_statuses = true) and B both register onTurnStart; frozen is true, so B is
        // skipped and only A runs. For onHit or any other name, frozen stays false and both run.
        bool frozen = (hookName == "onTurnStart" || hookName == "onTurnEnd") && statuses.Any(FreezesStatuses);
        foreach (var inst in statuses)
        {
            if (frozen && !FreezesStatuses(inst)) continue;
            // onBattleApplyStatus bypasses the registration check, so for that hook any status
            // whose GetHookFunction yields a function is called; every other hook also needs
            // IsHookRegistered.
            if (!inst.IsHookRegistered(hookName) && hookName != "onBattleApplyStatus") continue;
            DynValue cb = inst.GetHookFunction(hookName);
            // A hook value that isn't a Lua function is skipped without error.
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;
            // The factory is invoked once per status that passed the checks, so each call can
            // embed that status (most wrappers put StatusLua(inst) last), and no arguments are
            // built for skipped statuses.
            object[] args = argsFactory(inst);
            DynValue[] luaArgs = new DynValue[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                // Each value is converted against this status's own Script, because each status
                // header carries its own Script.
                luaArgs[i] = DynValue.FromObject(script, args[i]);
            }

            string instName = inst.Header?.Json.displayName;
            // The name is shown and logged only when the header isn't marked hidden and
            // displayName is non-empty; a null Header yields a null name, so showInfo is false.
            bool showInfo = inst.Header?.Json.hidden != true && !string.IsNullOrEmpty(instName);
            bool didYield = false;
            if (showInfo)
            {
                InfoBoxController.Instance?.SetOverrideMessage(instName);
            }
            // When nothing is shown, the scope is the default value, and BattleLog.End is still
            // called with it, so begin and end stay paired on both paths.
            var logScope = showInfo ? BattleLog.BeginProc(unit, instName, true) : default;
            // The coroutine waits here until the Lua call finishes; onYielded records the yield
            // flag the executor reports, which feeds ClearOverrideMessage afterwards.
            yield return LuaExecutor.Instance.RunLua(cb, script, onYielded: (yielded) => didYield = yielded, args: luaArgs);
            BattleLog.End(logScope);
            if (showInfo){
                // Clears the override set before the call, passing the inverse of the recorded
                // yield flag.
                InfoBoxController.Instance?.ClearOverrideMessage(!didYield);
            }
        }
    }
    /// <summary>
    /// Reads freeze_statuses with Lua truthiness through CastToBool: a missing key is false, and
    /// any value other than nil or false, including 0, counts as true.
    /// </summary>
    private static bool FreezesStatuses(StatusInstance inst) =>
        inst.battleVariables.TryGetValue("freeze_statuses", out var v) && v.CastToBool();

    /// <summary>Synchronous, UI-friendly check. Never touches Lua.</summary>
    public static bool StatusesFrozen(BattleUnit unit) =>
        unit?.member != null && unit.member.GetAllActiveStatuses().Any(FreezesStatuses);

    /// <summary>
    /// Called when a status is applied to a unit, on that unit's statuses.
    /// </summary>
    public static IEnumerator RunOnBattleApplyStatusHooks(BattleUnit caster, BattleUnit unit, StatusInstance inst)
    {
        // Lua arguments: the status being applied, the receiving unit, the caster, then the
        // already-active status whose hook runs.
        return RunHookCoroutine(unit, "onBattleApplyStatus", (existingStatus) => new object[] { new StatusLua(inst), new BattleUnitLua(unit), new BattleUnitLua(caster), new StatusLua(existingStatus)});
    }

    /// <summary>
    /// Gives each of unit's active statuses a chance to veto applying inst. The outcome goes
    /// through onResult because the coroutine can't return it, and it is false when no hook
    /// cancels.
    /// </summary>
    public static IEnumerator RunOnBattleApplyOtherStatusHooks(BattleUnit caster, BattleUnit unit, 
                                                               StatusInstance inst, System.Action<bool> onResult)
    {
        bool cancel = false;
        // Snapshot taken before any hook runs, as in RunHookCoroutine; there is no freeze check,
        // info box or log scope on this path.
        var statuses = unit.member.GetAllActiveStatuses().ToList();
        
        foreach (var existingInst in statuses)
        {
            if (!existingInst.IsHookRegistered("onBattleApplyOtherStatus")) continue;

            DynValue cb = existingInst.GetHookFunction("onBattleApplyOtherStatus");
            if (cb.Type != DataType.Function) continue;

            Script script = existingInst.Header.Script;
            DynValue statusArg = DynValue.FromObject(script, new StatusLua(inst));
            DynValue targetArg = DynValue.FromObject(script, BattleUnitLua.For(unit));
            DynValue casterArg = DynValue.FromObject(script, BattleUnitLua.For(caster));
            DynValue existingArg = DynValue.FromObject(script, new StatusLua(existingInst));

            // Reset per status so one hook's answer can't carry into the next.
            bool ret = false;
            yield return LuaExecutor.Instance.RunLua(cb, script, onComplete: r =>
            {
                // Only a Lua boolean true cancels; nil and truthy non-booleans such as 1 or a
                // table are ignored.
                if(r.Type == DataType.Boolean)
                {
                    if(r.Boolean) ret = true;
                }
            }, args: new[] { statusArg, targetArg, casterArg, existingArg });

            // The first cancelling status stops the loop. Example: A, B and C register the hook
            // and B returns true; A and B run, C doesn't, and onResult gets true.
            if (ret)
            {
                cancel = true;
                break;
            }
        }
        // Reached on both paths, since break only leaves the loop.
        onResult(cancel);
    }

    /// <summary>
    /// Runs only the expiring status's own onStatusExpire hook, not the hooks of every status on
    /// the unit. A null instance, or a missing or non-function hook, ends the coroutine without
    /// running anything.
    /// </summary>
    public static IEnumerator RunOnStatusExpireHooks(BattleUnit unit, StatusInstance inst)
    {
        if (inst == null) yield break;
        if (!inst.IsHookRegistered("onStatusExpire")) yield break;

        DynValue cb = inst.GetHookFunction("onStatusExpire");
        if (cb.Type != DataType.Function) yield break;

        Script script = inst.Header.Script;

        // Argument order here is unit then status.
        DynValue unitArg   = DynValue.FromObject(script, new BattleUnitLua(unit));
        DynValue statusArg = DynValue.FromObject(script, new StatusLua(inst));

        // No info box or battle log scope is opened for expiry, unlike the RunHookCoroutine path.
        yield return LuaExecutor.Instance.RunLua(
            cb,
            script,
            onComplete: null,
            args: new[] { unitArg, statusArg }
        );
    }

    /// <summary>
    /// Called on battle start.
    /// </summary>
    public static IEnumerator RunOnBattleStartHooks(BattleUnit unit)
    {
        // As in most wrappers below, the factory builds the Lua argument list per status: here the
        // unit, then the status.
        return RunHookCoroutine(unit, "onBattleStart", (inst) => new object[] { new BattleUnitLua(unit), new StatusLua(inst) });
    }

    /// <summary>
    /// Called on turn start.
    /// </summary>
    public static IEnumerator RunOnTurnStartHooks(BattleUnit unit)
    {
        // onTurnStart is one of the two names that obey the freeze filter in RunHookCoroutine.
        return RunHookCoroutine(unit, "onTurnStart", (inst) => new object[] { new BattleUnitLua(unit), new StatusLua(inst) });
    }

    /// <summary>
    /// Called on turn finish.
    ///
    /// </summary>
    public static IEnumerator RunOnTurnEndHooks(BattleUnit unit)
    {
        // Also subject to the freeze filter, so a frozen unit runs only its freezing statuses'
        // onTurnEnd.
        return RunHookCoroutine(unit, "onTurnEnd", (inst) => new object[] { new BattleUnitLua(unit), new StatusLua(inst) });
    }

    /// <summary>
    /// Runs at battle end on the statuses of the player units.
    /// </summary>
    public static IEnumerator RunOnBattleEndHooks(bool victory)
    {
        // Player units are handled one after another, and a unit's hooks start only after the
        // previous unit's coroutine completes. Only playerUnits are visited.
        foreach (var player in BattleController.Instance.playerUnits)
        {
            // The victory flag is the second Lua argument, between the unit and the status.
            yield return RunHookCoroutine(player, "onBattleEnd", (inst) => new object[]
            {
                new BattleUnitLua(player), victory, new StatusLua(inst),
            });
        }
    }

    /// <summary>
    /// Runs when a unit gets hit by an action. On the caster's statuses. 
    /// </summary>
    public static IEnumerator RunOnHitHooks(
        BattleUnit caster,
        BattleUnit target,
        int damage,
        bool isCrit,
        ActionInstance action)
    {
        // Visits the caster's statuses. The action argument is null when no ActionInstance is
        // given, and there is no hit type, unlike onHitTaken.
        return RunHookCoroutine(caster, "onHit", (inst) => new object[] { new BattleUnitLua(caster), new BattleUnitLua(target), damage, isCrit, action != null ? new ActionLua(action) : null, new StatusLua(inst) });
    }

    public static IEnumerator RunOnHitTakenHooks(
        BattleUnit caster,
        BattleUnit target,
        int damage,
        bool isCrit,
        string hitType,
        ActionInstance action)
    {
        // Visits the target's statuses, but the caster is still the first argument; hitType comes
        // after the action and before the status.
        return RunHookCoroutine(target, "onHitTaken", (inst) => new object[] { new BattleUnitLua(caster), new BattleUnitLua(target), damage, isCrit, action != null ? new ActionLua(action) : null, hitType, new StatusLua(inst) });
    }

    /// <summary>
    /// Runs on the statuses of the unit if it crits.
    /// </summary>
    public static IEnumerator RunOnCritHooks(
        BattleUnit caster,
        BattleUnit target,
        int damage)
    {
        // Visits the caster's statuses with caster, target, damage and status.
        return RunHookCoroutine(caster, "onCrit", (inst) => new object[] { new BattleUnitLua(caster), new BattleUnitLua(target), damage, new StatusLua(inst) });
    }

    /// <summary>
    /// Runs on the statuses of the unit if it missed.
    /// </summary>
    public static IEnumerator RunOnMissHooks(
        BattleUnit caster,
        BattleUnit target)
    {
        // Visits the caster's statuses with caster, target and status; no damage value is passed.
        return RunHookCoroutine(caster, "onMiss", (inst) => new object[] { new BattleUnitLua(caster), new BattleUnitLua(target), new StatusLua(inst) });
    }

    public static IEnumerator RunOnImmunityHooks(
        BattleUnit target,
        BattleUnit applier,
        StatusInstance instAttempt)
    {
        // Visits the statuses of the unit that resisted: the attempted status first, then target
        // and applier, and the resisting unit's own status last.
        return RunHookCoroutine(target, "onImmunity", (inst) => new object[] { new StatusLua(instAttempt), new BattleUnitLua(target), new BattleUnitLua(applier), new StatusLua(inst) });
    }

    /// <summary>
    /// Calls modifyChargeTime hooks from the caster's active statuses.
    /// Returns the (potentially modified) charge time.
    /// </summary>
    public static float ModifyChargeTime(ActionInstance action, ActionLua actionLua, float chargeTime)
    {
        // Returns the input unchanged when there is no action, caster or member.
        var caster = action?.caster;
        if (caster?.member == null) return chargeTime;

        // Unlike the coroutine hooks, this one calls each hook synchronously with Script.Call, so
        // the final value can be returned directly.
        var statuses = caster.member.GetAllActiveStatuses().ToList();
        foreach (var inst in statuses)
        {
            if (!inst.IsHookRegistered("modifyChargeTime")) continue;

            DynValue cb = inst.GetHookFunction("modifyChargeTime");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;
            try
            {
                // Hooks chain, and each receives the charge time left by the previous one.
                // Example: input 2.0; the first hook returns 1.5; the second receives 1.5 and
                // returns 3.0, so 3.0 is returned.
                DynValue result = script.Call(cb,
                    DynValue.FromObject(script, BattleUnitLua.For(caster)),
                    DynValue.FromObject(script, actionLua),
                    DynValue.NewNumber(chargeTime),
                    DynValue.FromObject(script, new StatusLua(inst)));
                // A non-number return (nil, boolean, table) leaves the value as it was.
                if (result.Type == DataType.Number)
                    chargeTime = (float)result.Number;
            }
            catch (ScriptRuntimeException ex)
            {
                // Only ScriptRuntimeException is caught: the failing status is logged and skipped,
                // chargeTime keeps its last value, and later statuses still run. Other exception
                // types propagate out of the method.
                Debug.LogError($"[LuaStatusHooks] modifyChargeTime error in status '{inst.Header.Id}': {ex.DecoratedMessage}");
            }
        }
        return chargeTime;
    }

    /// <summary>
    /// Runs at the end of an action's full execution (damage, coroutines, status application).
    /// </summary>
    public static IEnumerator RunOnActionExecutedHooks(ActionInstance action)
    {
        var caster = action.caster;
        // A caster without a member ends the coroutine at once; action itself is dereferenced, so
        // it must be non-null.
        if (caster?.member == null) yield break;

        var statuses = caster.member.GetAllActiveStatuses().ToList();
        foreach (var inst in statuses)
        {
            // Hooks receive only the action and the status; there is no unit argument.
            if (!inst.IsHookRegistered("onActionExecuted")) continue;

            DynValue cb = inst.GetHookFunction("onActionExecuted");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;
            DynValue actionArg = DynValue.FromObject(script, new ActionLua(action));
            DynValue statusArg = DynValue.FromObject(script, new StatusLua(inst));

            // Each status's hook finishes before the next starts, and no info box or log scope is
            // opened.
            yield return LuaExecutor.Instance.RunLua(
                cb,
                script,
                onComplete: null,
                args: new[] { actionArg, statusArg }
            );
        }
    }

    /// <summary>
    /// Runs during AbilityExecuteTime, before the action executes.
    /// </summary>
    public static IEnumerator RunOnPreExecuteHooks(ActionInstance action)
    {
        // Same loop shape and arguments (action, status) as RunOnActionExecutedHooks.
        var caster = action.caster;
        if (caster?.member == null) yield break;

        var statuses = caster.member.GetAllActiveStatuses().ToList();
        foreach (var inst in statuses)
        {
            if (!inst.IsHookRegistered("onPreExecute")) continue;

            DynValue cb = inst.GetHookFunction("onPreExecute");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;
            DynValue actionArg = DynValue.FromObject(script, new ActionLua(action));
            DynValue statusArg = DynValue.FromObject(script, new StatusLua(inst));

            yield return LuaExecutor.Instance.RunLua(
                cb,
                script,
                onComplete: null,
                args: new[] { actionArg, statusArg }
            );
        }
    }

    /// <summary>
    /// Runs the onActionSelect hook on a unit's active statuses.
    /// </summary>
    public static IEnumerator RunOnActionSelectHooks(BattleUnit unit, ActionInstance action)
    {
        // Unit, action, status; goes through the shared path, so the name is shown and logged.
        return RunHookCoroutine(
            unit,
            "onActionSelect",
            inst => new object[] { new BattleUnitLua(unit), new ActionLua(action), new StatusLua(inst) }
        );
    }

    /// <summary>
    /// Runs the onAllyAction hook on a unit's active statuses.
    /// </summary>
    public static IEnumerator RunOnAllyActionHooks(BattleUnit observer, BattleUnit ally, ActionInstance action)
    {
        // Visits the observer's statuses, not the acting ally's.
        return RunHookCoroutine(
            observer,
            "onAllyAction",
            inst => new object[] { new BattleUnitLua(observer), new BattleUnitLua(ally), new ActionLua(action), new StatusLua(inst) }
        );
    }

    /// <summary>
    /// Runs the onInterrupt hook on the interrupter's active statuses.
    /// </summary>
    public static IEnumerator RunOnInterruptHooks(BattleUnit interrupter, BattleUnit interrupted, ActionInstance interruptedAction)
    {
        // Argument order is interrupter, interrupted action, interrupted unit, status; in
        // onInterrupted the two units swap places.
        return RunHookCoroutine(
            interrupter,
            "onInterrupt",
            inst => new object[] { new BattleUnitLua(interrupter), new ActionLua(interruptedAction), new BattleUnitLua(interrupted), new StatusLua(inst) }
        );
    }

    /// <summary>
    /// Runs the onInterrupted hook on the interrupted unit's active statuses.
    /// </summary>
    public static IEnumerator RunOnInterruptedHooks(BattleUnit interrupted, BattleUnit interrupter, ActionInstance interruptedAction)
    {
        // Visits the interrupted unit's statuses, with that unit as the first argument.
        return RunHookCoroutine(
            interrupted,
            "onInterrupted",
            inst => new object[] { new BattleUnitLua(interrupted), new ActionLua(interruptedAction), new BattleUnitLua(interrupter), new StatusLua(inst) }
        );
    }

    /// <summary>
    /// Lets statuses rewrite the target list in two passes: first each of the caster's statuses,
    /// then the statuses of each unit that is a target after the first pass. Results come back in
    /// place: originalTargets is overwritten with the final set, and modifiedTargetsOut gets it
    /// appended only if some hook returned a table.
    /// </summary>
    public static IEnumerator RunModifyTargets(
        BattleUnit caster,
        List<BattleUnitLua> originalTargets,
        ActionInstance action,
        List<BattleUnitLua> modifiedTargetsOut)
    {
        // Set once any hook returns a table, even if that table lists the same units.
        bool modified = false;
        // Working copy; originalTargets itself isn't changed until the end.
        var current = new List<BattleUnitLua>(originalTargets);
        var sets = caster.member.GetAllActiveStatuses().ToList();

        foreach (var inst in sets)
        {
            if (!inst.IsHookRegistered("modifyTargets")) continue;
            DynValue cb = inst.GetHookFunction("modifyTargets");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;
            var tbl = DynValue.NewTable(script);
            // A fresh Lua table is built for every hook from the current list, so each hook sees
            // the targets as the previous hook left them. Edits a script makes to the table it got
            // count only if it returns a table.
            foreach (var t in current) tbl.Table.Append(UserData.Create(t));

            DynValue casterArg = DynValue.FromObject(script, new BattleUnitLua(caster));
            DynValue targetsArg = tbl;
            DynValue actionArg = DynValue.FromObject(script, new ActionLua(action));
            DynValue statusArg = DynValue.FromObject(script, new StatusLua(inst));

            // Stays nil if onComplete is never invoked, which leaves the targets as they were.
            DynValue returnValue = DynValue.Nil;

            string instName = inst.Header?.Json.displayName;
            bool showInfo = inst.Header?.Json.hidden != true && !string.IsNullOrEmpty(instName);
            bool didYield = false;
            if (showInfo)
            {
                InfoBoxController.Instance?.SetOverrideMessage(instName);
            }
            var logScope = showInfo ? BattleLog.BeginProc(caster, instName, true) : default;
            yield return LuaExecutor.Instance.RunLua(
                cb,
                script,
                onComplete: r => returnValue = r,
                onYielded: yielded => didYield = yielded,
                args: new[] { casterArg, targetsArg, actionArg, statusArg }
            );

            // Any returned table replaces the whole set, and values that aren't BattleUnitLua
            // userdata are dropped, so an empty table or one of plain numbers clears all targets.
            // Example: targets [X, Y]; the hook returns {Y, Z, 5}; current becomes [Y, Z].
            if (returnValue.Type == DataType.Table)
            {
                var prev = current;
                modified = true;
                current = new List<BattleUnitLua>();
                foreach (var v in returnValue.Table.Values)
                    if (v.Type == DataType.UserData && v.ToObject() is BattleUnitLua t) current.Add(t);
                // Cache on the action immediately so subsequent Lua code sees the redirected set.
                action.SetTargets(current.Select(t => t.Source).ToList());
                // Retargeting is logged only for shown statuses; hidden ones change targets
                // without a log entry.
                if (showInfo) BattleLog.Retargeted(action, prev.Select(t => t.Source), current.Select(t => t.Source));
            }

            BattleLog.End(logScope);
            if (showInfo){
                InfoBoxController.Instance?.ClearOverrideMessage(!didYield);
            }
        }

        // The second pass walks this copy of the first pass's result, so units added or removed by
        // target-side hooks don't change which units are visited. Each hook still receives and
        // replaces the live current list.
        var targets = new List<BattleUnitLua>(current);

        foreach (var target in targets)
        {
            // Each target's statuses are snapshotted when that target is reached, after earlier
            // targets' hooks have run.
            var statuses = target.Source.member.GetAllActiveStatuses().ToList();
            foreach (var inst in statuses)
            {
                if (!inst.IsHookRegistered("modifyTargets")) continue;

                DynValue cb = inst.GetHookFunction("modifyTargets");
                if (cb.Type != DataType.Function) continue;

                Script script = inst.Header.Script;

                var tbl = DynValue.NewTable(script);
                foreach (var t in current)
                    tbl.Table.Append(UserData.Create(t));

                // The caster stays the first argument even though the hook belongs to a target's
                // status.
                DynValue casterArg = DynValue.FromObject(script, new BattleUnitLua(caster));
                DynValue targetsArg = tbl;
                DynValue actionArg = DynValue.FromObject(script, new ActionLua(action));
                DynValue statusArg = DynValue.FromObject(script, new StatusLua(inst));

                DynValue returnValue = DynValue.Nil;

                string instName = inst.Header?.Json.displayName;
                bool showInfo = inst.Header?.Json.hidden != true && !string.IsNullOrEmpty(instName);
                bool didYield = false;
                if (showInfo)
                {
                    InfoBoxController.Instance?.SetOverrideMessage(instName);
                }
                // The log scope belongs to the target that owns the status, not the caster.
                var logScope = showInfo ? BattleLog.BeginProc(target.Source, instName, true) : default;
                yield return LuaExecutor.Instance.RunLua(
                    cb,
                    script,
                    onComplete: r => returnValue = r,
                    onYielded: yielded => didYield = yielded,
                    args: new[] { casterArg, targetsArg, actionArg, statusArg }
                );

                // Same replacement rule as the caster pass, including immediate caching on the
                // action.
                if (returnValue.Type == DataType.Table)
                {
                    var prev = current;
                    modified = true;
                    current = new List<BattleUnitLua>();
                    foreach (var v in returnValue.Table.Values)
                        if (v.Type == DataType.UserData && v.ToObject() is BattleUnitLua t) current.Add(t);
                    action.SetTargets(current.Select(t => t.Source).ToList());
                    if (showInfo) BattleLog.Retargeted(action, prev.Select(t => t.Source), current.Select(t => t.Source));
                }
                BattleLog.End(logScope);
                if (showInfo){
                    InfoBoxController.Instance?.ClearOverrideMessage(!didYield);
                }
            }
        }

        // originalTargets is overwritten even when no hook changed anything, in which case it gets
        // the same units back.
        originalTargets.Clear();
        originalTargets.AddRange(current);
        // Only cache on the action if a hook actually modified the set.
        if (modified) action.SetTargets(current.Select(t => t.Source).ToList());
        // Only appended to and never cleared, so anything the list already held stays ahead of the
        // new targets.
        if (modified) modifiedTargetsOut.AddRange(current);
    }

    public static IEnumerator RunModifyTargeting(BattleUnit caster, ActionInstance action)
    {
        // Visits the caster's statuses with caster, action and status; no return value is read.
        return RunHookCoroutine(caster, "modifyTargeting",
            inst => new object[]
            {
                new BattleUnitLua(caster),
                new ActionLua(action),
                new StatusLua(inst)
            });
    }

    public static IEnumerator RunOnReceiveHealHooks(
        BattleUnit healed, BattleUnit healer, float amount)
    {
        // healer may be null, and then the second Lua argument is null rather than a wrapper.
        return RunHookCoroutine(healed, "onReceiveHeal",
            inst => new object[]
            {
                new BattleUnitLua(healed),
                healer != null ? new BattleUnitLua(healer) : null,
                amount,
                new StatusLua(inst)
            });
    }

    public static IEnumerator RunOnGiveHealHooks(
        BattleUnit healer, BattleUnit healed, float amount, float overheal)
    {
        // Visits the healer's statuses; amount and then overheal follow the two units.
        return RunHookCoroutine(healer, "onGiveHeal",
            inst => new object[]
            {
                new BattleUnitLua(healer),
                new BattleUnitLua(healed),
                amount,
                overheal,
                new StatusLua(inst)
            });
    }

    public static IEnumerator RunOnDeathHooks(BattleUnit unit)
    {
        // Visits the dying unit's own statuses with unit and status.
        return RunHookCoroutine(unit, "onDeath",
            inst => new object[]
            {
                new BattleUnitLua(unit),
                new StatusLua(inst)
            });
    }

    /// <summary>Runs "onKill" on the killer's statuses.</summary>
    public static IEnumerator RunOnKillHooks(BattleUnit killer, BattleUnit killed, float overflow)
    {
        // Visits the killer's statuses; overflow is passed as given, between the killed unit and
        // the status.
        return RunHookCoroutine(killer, "onKill",
            inst => new object[]
            {
                new BattleUnitLua(killer),
                new BattleUnitLua(killed),
                overflow,
                new StatusLua(inst)
            });
    }

    /// <summary>Runs "onFatal" on the killer's statuses.</summary>
    public static IEnumerator RunOnFatalHooks(BattleUnit killer, BattleUnit killed, float overflow)
    {
        // Same owner and argument list as onKill; only the hook name differs.
        return RunHookCoroutine(killer, "onFatal",
            inst => new object[]
            {
                new BattleUnitLua(killer),
                new BattleUnitLua(killed),
                overflow,
                new StatusLua(inst)
            });
    }

    /// <summary>
    /// Runs onShouldSkipInput on all statuses. Returns true in the callback
    /// if any status wants to skip, false otherwise.
    /// </summary>
    public static IEnumerator RunOnShouldSkipInputHooks(BattleUnit unit, System.Action<bool> callback)
    {
        // One unit wrapper is shared by every call in this loop, while each status gets its own
        // StatusLua.
        BattleUnitLua unitLua = new BattleUnitLua(unit);
        var statuses = unit.member.GetAllActiveStatuses().ToList();
        foreach (var inst in statuses)
        {
            if (!inst.IsHookRegistered("onShouldSkipInput")) continue;

            DynValue cb = inst.GetHookFunction("onShouldSkipInput");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;

            DynValue unitArg   = DynValue.FromObject(script, unitLua);
            DynValue statusArg = DynValue.FromObject(script, new StatusLua(inst));

            bool shouldSkip = false;

            yield return LuaExecutor.Instance.RunLua(
                cb,
                script,
                onComplete: (DynValue result) =>
                {
                    // Only a Lua boolean true counts; any other return, including truthy
                    // non-booleans, means don't skip.
                    if (result.Type == DataType.Boolean && result.Boolean)
                        shouldSkip = true;
                },
                args: new[] { unitArg, statusArg }
            );

            // The first status that asks to skip ends the coroutine, so later statuses' hooks
            // don't run. Either this path or the end of the loop invokes callback, once, when the
            // coroutine runs to its end.
            if (shouldSkip)
            {
                callback(true);
                yield break;
            }
        }

        callback(false);
    }
    
    /// <summary>
    /// Runs whatAnimationShouldIBe on all statuses. Returns the first
    /// non-null animation string found, or null if none.
    /// </summary>
    public static IEnumerator RunWhatAnimationShouldIBeHooks(BattleUnit unit, System.Action<string> callback)
    {
        // Shared unit wrapper, as in RunOnShouldSkipInputHooks.
        BattleUnitLua unitLua = new BattleUnitLua(unit);
        var statuses = unit.member.GetAllActiveStatuses().ToList();
        foreach (var inst in statuses)
        {
            if (!inst.IsHookRegistered("whatAnimationShouldIBe")) continue;

            DynValue cb = inst.GetHookFunction("whatAnimationShouldIBe");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;
            DynValue unitArg   = DynValue.FromObject(script, unitLua);
            DynValue statusArg = DynValue.FromObject(script, new StatusLua(inst));

            string anim = null;

            yield return LuaExecutor.Instance.RunLua(
                cb,
                script,
                onComplete: (DynValue result) =>
                {
                    // Only Lua strings are taken; numbers and other types leave anim null.
                    if (result.Type == DataType.String)
                        anim = result.String;
                },
                args: new[] { unitArg, statusArg }
            );

            // An empty string counts as no answer, and the next status is asked. Example: the
            // first status returns "" and the second returns a non-empty name; that name goes to
            // callback and the loop stops.
            if (!string.IsNullOrEmpty(anim))
            {
                callback(anim);
                yield break;
            }
        }

        // null, not an empty string, when no status gave a name.
        callback(null);
    }

    /// <summary>
    /// Runs calculateDamageTaken on the target unit's active statuses.
    /// Returns the potentially modified damage via callback.
    /// </summary>
    public static IEnumerator RunOnCalculateDamageHooks(
        BattleUnit caster,
        BattleUnit target,
        int rawDamage,
        bool isPhysical,
        System.Action<int> onResult)
    {
        // Hooks on the target's statuses chain, each receiving the damage left by the previous
        // one.
        int damage = rawDamage;
        var statuses = target.member.GetAllActiveStatuses().ToList();

        foreach (var inst in statuses)
        {
            if (!inst.IsHookRegistered("calculateDamageTaken")) continue;

            DynValue cb = inst.GetHookFunction("calculateDamageTaken");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;

            DynValue casterArg    = DynValue.FromObject(script, new BattleUnitLua(caster));
            DynValue targetArg    = DynValue.FromObject(script, new BattleUnitLua(target));
            // The running value, not rawDamage, is passed; this is what chains the hooks.
            DynValue damageArg    = DynValue.NewNumber(damage);
            DynValue physicalArg  = DynValue.NewBoolean(isPhysical);
            DynValue statusArg    = DynValue.FromObject(script, new StatusLua(inst));

            int before = damage;
            yield return LuaExecutor.Instance.RunLua(
                cb,
                script,
                onComplete: (DynValue result) =>
                {
                    // The Lua number is cast to int, truncating toward zero: 12.9 becomes 12 and
                    // -2.5 becomes -2. Non-number returns leave damage unchanged.
                    if (result.Type == DataType.Number)
                        damage = (int)result.Number;
                },
                args: new[] { casterArg, targetArg, damageArg, physicalArg, statusArg }
            );
            // Logged after every hook that ran, with before and after values even when they are
            // equal; the entry is attributed to the target.
            BattleLog.Modifier(target, inst.Header?.Json, true, "damage", before, damage);
        }

        onResult(damage);
    }

    /// <summary>
    /// Runs calculateDamageDealt on the caster's active statuses.
    /// Returns the potentially modified damage via callback.
    /// </summary>
    public static IEnumerator RunOnCalculateDamageDealtHooks(
        BattleUnit caster,
        BattleUnit target,
        int rawDamage,
        bool isPhysical,
        System.Action<int> onResult)
    {
        int damage = rawDamage;
        // Same chaining and truncation as RunOnCalculateDamageHooks, but over the caster's
        // statuses.
        var statuses = caster.member.GetAllActiveStatuses().ToList();

        foreach (var inst in statuses)
        {
            if (!inst.IsHookRegistered("calculateDamageDealt")) continue;

            DynValue cb = inst.GetHookFunction("calculateDamageDealt");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;

            DynValue casterArg   = DynValue.FromObject(script, new BattleUnitLua(caster));
            DynValue targetArg   = DynValue.FromObject(script, new BattleUnitLua(target));
            DynValue damageArg   = DynValue.NewNumber(damage);
            DynValue physicalArg = DynValue.NewBoolean(isPhysical);
            DynValue statusArg   = DynValue.FromObject(script, new StatusLua(inst));

            int before = damage;
            yield return LuaExecutor.Instance.RunLua(
                cb,
                script,
                onComplete: (DynValue result) =>
                {
                    if (result.Type == DataType.Number)
                        damage = (int)result.Number;
                },
                args: new[] { casterArg, targetArg, damageArg, physicalArg, statusArg }
            );
            // Attributed to the caster, the owner of these statuses.
            BattleLog.Modifier(caster, inst.Header?.Json, true, "damage", before, damage);
        }

        onResult(damage);
    }

    /// <summary>
    /// Combined result of beforeHit hooks: IgnoreDefense is a one-way flag that any hook can turn
    /// on and none can turn off, and CritBonus is the starting bonus plus every numeric critBonus
    /// returned.
    /// </summary>
    public struct BeforeHitModifiers
    {
        public bool  IgnoreDefense;
        public float CritBonus;

        /// <summary>
        /// Combines the beforeHit returns gathered for one strike with the flags it started with,
        /// as RunBeforeHitHooks combines them: a table's ignoreDefense (Lua truth) is OR'd and its
        /// critBonus is summed.
        /// </summary>
        public static BeforeHitModifiers From(IEnumerable<DynValue> results, bool ignoreDefense, float critBonus)
        {
            // Results are taken in order; nulls and non-table values are skipped. Example: start
            // false and 0.2, with results {critBonus = 0.1}, nil, {ignoreDefense = true, critBonus
            // = 0.05}; the result is IgnoreDefense true and CritBonus 0.35.
            foreach (DynValue ret in results)
            {
                if (ret == null || ret.Type != DataType.Table) continue;
                if (ret.Table.Get("ignoreDefense").CastToBool())
                    ignoreDefense = true;
                // A non-number critBonus, including a numeric string, is ignored.
                DynValue bonusVal = ret.Table.Get("critBonus");
                if (bonusVal.Type == DataType.Number)
                    critBonus += (float)bonusVal.Number;
            }
            return new BeforeHitModifiers { IgnoreDefense = ignoreDefense, CritBonus = critBonus };
        }
    }

    /// <summary>
    /// Runs beforeHit hooks on the target's statuses before damage calculation.
    /// Returns combined modifiers: ignoreDefense is OR'd, critBonus is summed.
    /// </summary>
        public static IEnumerator RunBeforeHitHooks(
        BattleUnit caster,
        BattleUnit target,
        bool ignoreDefense,
        float critBonus,
        System.Action<BeforeHitModifiers> onResult)
    {
        // Starts from the caller's values, so hooks can only add to them.
        bool combinedIgnoreDefense = ignoreDefense;
        float combinedCritBonus    = critBonus;
        var statuses = target.member.GetAllActiveStatuses().ToList();

        foreach (var inst in statuses)
        {
            if (!inst.IsHookRegistered("beforeHit")) continue;

            DynValue cb = inst.GetHookFunction("beforeHit");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;

            DynValue casterArg      = DynValue.FromObject(script, new BattleUnitLua(caster));
            DynValue targetArg      = DynValue.FromObject(script, new BattleUnitLua(target));
            // Each hook gets the running combined values, so a later hook sees what earlier ones
            // set. Example: start critBonus 0.1; the first hook returns critBonus 0.2; the second
            // hook receives 0.3.
            DynValue ignoreDefArg   = DynValue.NewBoolean(combinedIgnoreDefense);
            DynValue critBonusArg   = DynValue.NewNumber(combinedCritBonus);
            DynValue statusArg      = DynValue.FromObject(script, new StatusLua(inst));

            DynValue ret = DynValue.Nil;
            yield return LuaExecutor.Instance.RunLua(
                cb,
                script,
                onComplete: (DynValue r) => ret = r,
                args: new[] { casterArg, targetArg, ignoreDefArg, critBonusArg, statusArg }
            );

            // Only a table return matters; a bare true or a number is ignored.
            if (ret.Type == DataType.Table)
            {
                if (ret.Table.Get("ignoreDefense").CastToBool())
                    combinedIgnoreDefense = true;
                DynValue bonusVal = ret.Table.Get("critBonus");
                if (bonusVal.Type == DataType.Number)
                    combinedCritBonus += (float)bonusVal.Number;
            }
        }

        // When no hook returns a table, onResult gets the starting values back unchanged.
        onResult(new BeforeHitModifiers
        {
            IgnoreDefense = combinedIgnoreDefense,
            CritBonus     = combinedCritBonus
        });
    }

    /// <summary>
    /// Side-effect-free pass over the target's statuses for targeting
    /// preview. Mirrors RunBeforeHitHooks (ignoreDefense + critBonus only)
    /// so the targeting UI and the actual crit roll read from the same modifiers.
    /// Falls back to the raw base modifiers when no hook is registered.
    /// </summary>
    public static BeforeHitModifiers PreviewBeforeHit(
        BattleUnit caster,
        BattleUnit target,
        bool ignoreDefense,
        float critBonus)
    {
        bool combinedIgnoreDefense = ignoreDefense;
        float combinedCritBonus    = critBonus;

        // Same filters and argument order as RunBeforeHitHooks, but each call goes through
        // LuaPassiveHooks.CallPreview synchronously, together with the status id, instead of the
        // coroutine executor.
        foreach (var inst in target.member.GetAllActiveStatuses().ToList())
        {
            if (!inst.IsHookRegistered("beforeHit")) continue;
            DynValue cb = inst.GetHookFunction("beforeHit");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;
            var casterArg    = DynValue.FromObject(script, new BattleUnitLua(caster));
            var targetArg    = DynValue.FromObject(script, new BattleUnitLua(target));
            var ignoreDefArg = DynValue.NewBoolean(combinedIgnoreDefense);
            var critBonusArg = DynValue.NewNumber(combinedCritBonus);
            var statusArg    = DynValue.FromObject(script, new StatusLua(inst));

            // Running values are passed in, and the return is merged by the same rule as From and
            // RunBeforeHitHooks, so hooks returning the same tables on both paths yield the same
            // modifiers.
            DynValue ret = LuaPassiveHooks.CallPreview(
                script, cb, inst.Header?.Json?.id,
                casterArg, targetArg, ignoreDefArg, critBonusArg, statusArg);

            if (ret.Type == DataType.Table)
            {
                if (ret.Table.Get("ignoreDefense").CastToBool())
                    combinedIgnoreDefense = true;
                DynValue bonusVal = ret.Table.Get("critBonus");
                if (bonusVal.Type == DataType.Number)
                    combinedCritBonus += (float)bonusVal.Number;
            }
        }

        return new BeforeHitModifiers
        {
            IgnoreDefense = combinedIgnoreDefense,
            CritBonus     = combinedCritBonus,
        };
    }

    /// <summary>
    /// Side-effect-free damage preview for target/skill UI. Calls statuses that
    /// opt into previewDamageTaken/previewDamageDealt.
    /// </summary>
    public static int PreviewDamage(BattleUnit caster, BattleUnit target,
                                    int damage, bool isPhysical, bool dealt, BattleLua preview = null)
    {
        // dealt picks whose statuses are consulted: the caster's for damage dealt, the target's
        // for damage taken. A null owner or member returns damage unchanged.
        BattleUnit owner = dealt ? caster : target;
        if (owner?.member == null) return damage;
        string hook = dealt ? "calculateDamageDealt" : "calculateDamageTaken";
        string previewHook = dealt ? "previewDamageDealt" : "previewDamageTaken";

        foreach (var inst in owner.member.GetAllActiveStatuses().ToList())
        {
            // The gate checks the real hook name, but the function called is the preview one. A
            // status must register calculateDamageTaken (or Dealt) and also define
            // previewDamageTaken (or Dealt) to affect the preview; one that only registers the
            // preview name is never consulted.
            if (!inst.IsHookRegistered(hook)) continue;
            DynValue cb = inst.GetHookFunction(previewHook);
            // Unlike the other loops, this one also tolerates a null function value.
            if (cb == null || cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;
            // The sixth argument carries the optional BattleLua preview object, or nil when none
            // is given.
            DynValue ret = LuaPassiveHooks.CallPreview(script, cb, inst.Header?.Json?.id,
                DynValue.FromObject(script, new BattleUnitLua(caster)),
                DynValue.FromObject(script, new BattleUnitLua(target)),
                DynValue.NewNumber(damage),
                DynValue.NewBoolean(isPhysical),
                DynValue.FromObject(script, new StatusLua(inst)),
                preview != null ? DynValue.FromObject(script, preview) : DynValue.Nil);
            // Chained and truncated to int like the real damage hooks. Example: damage 20; the
            // first preview returns 15.6, which becomes 15; the second receives 15.
            if (ret.Type == DataType.Number)
                damage = (int)ret.Number;
        }

        return damage;
    }

    /// <summary>
    /// Runs the onDefend hook on a unit's active statuses.
    /// </summary>
    public static IEnumerator RunOnDefendHooks(BattleUnit unit, bool isDefending)
    {
        // isDefending is the second Lua argument, between the unit and the status.
        return RunHookCoroutine(unit, "onDefend",
            inst => new object[]
            {
                new BattleUnitLua(unit),
                isDefending,
                new StatusLua(inst)
            });
    }

    /// <summary>
    /// Fires on the unit's statuses after it changes row.
    /// </summary>
    public static IEnumerator RunOnRowChangeHooks(BattleUnit unit, int fromRow, int toRow)
    {
        // Both rows are passed as given, with no check that they differ.
        return RunHookCoroutine(unit, "onRowChange",
            inst => new object[]
            {
                new BattleUnitLua(unit),
                fromRow,
                toRow,
                new StatusLua(inst)
            });
    }

    /// <summary>Fires on observer's statuses when another unit finishes a row swap.</summary>
    public static IEnumerator RunOnOtherRowChangeHooks(BattleUnit observer, BattleUnit mover, int fromRow, int toRow)
    {
        // Visits the observer's statuses, with the moving unit second.
        return RunHookCoroutine(observer, "onOtherRowChange",
            inst => new object[] { BattleUnitLua.For(observer), BattleUnitLua.For(mover), fromRow, toRow, new StatusLua(inst) });
    }

    public static IEnumerator RunOnRevivedHooks(BattleUnit unit)
    {
        // Visits the revived unit's own statuses with unit and status.
        return RunHookCoroutine(unit, "onRevived",
            inst => new object[] { BattleUnitLua.For(unit), new StatusLua(inst) });
    }

    /// <summary>
    /// Runs the onEnemyAction hook on the observer's statuses.
    /// </summary>
    public static IEnumerator RunOnEnemyActionHooks(BattleUnit observer, BattleUnit actor, ActionInstance action)
    {
        // Visits the observer's statuses, with the acting enemy second and its action third.
        return RunHookCoroutine(observer, "onEnemyAction",
            inst => new object[]
            {
                BattleUnitLua.For(observer),
                BattleUnitLua.For(actor),
                new ActionLua(action),
                new StatusLua(inst),
            });
    }

    /// <summary>
    /// Fires on every observer status when an ally takes a hit.
    /// <paramref name="action"/> is the action that caused the ally's hit, or null for
    /// non-action damage sources.
    /// </summary>
    public static IEnumerator RunOnAllyHitTakenHooks(
        BattleUnit observer, BattleUnit ally,
        int damage, bool isCrit, string hitType, ActionInstance action)
    {
        // Same order as onHitTaken, with the observer in the caster's place: observer, ally,
        // damage, isCrit, action or null, hitType, status.
        return RunHookCoroutine(observer, "onAllyHitTaken",
            inst => new object[]
            {
                BattleUnitLua.For(observer),
                BattleUnitLua.For(ally),
                damage, isCrit,
                action != null ? new ActionLua(action) : null,
                hitType,
                new StatusLua(inst),
            });
    }

    /// <summary>
    /// Unlike the other hooks, this one visits the statuses the applier has placed on units
    /// (SentStatuses), not the applier's own statuses.
    /// </summary>
    public static IEnumerator RunOnApplierTurnHooks(BattleUnit applier)
    {
        // Freezing is judged on the applier's own statuses: if any has freeze_statuses set, no
        // sent status runs its hook. This is all or nothing, unlike RunHookCoroutine, where the
        // freezing statuses still run.
        if (StatusesFrozen(applier)) yield break;
        // Copy of SentStatuses, so hooks that add or remove sent statuses don't alter this
        // iteration.
        var sentStatuses = new List<StatusInstance>(applier.SentStatuses);
        foreach (var inst in sentStatuses)
        {
            if (!inst.IsHookRegistered("onApplierTurn")) continue;
            DynValue cb = inst.GetHookFunction("onApplierTurn");
            if (cb.Type != DataType.Function) continue;

            Script script = inst.Header.Script;
            DynValue applierArg = DynValue.FromObject(script, new BattleUnitLua(applier));
            // A status without a Target gets nil as the second argument instead of a wrapper.
            DynValue targetArg  = inst.Target != null
                ? DynValue.FromObject(script, new BattleUnitLua(inst.Target))
                : DynValue.Nil;
            DynValue statusArg  = DynValue.FromObject(script, new StatusLua(inst));

            // No info box, log scope or yield tracking here; each hook completes before the next
            // starts.
            yield return LuaExecutor.Instance.RunLua(cb, script,
                onComplete: null,
                args: new[] { applierArg, targetArg, statusArg });
        }
    }
}
