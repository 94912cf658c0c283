/*
 * Runs a battle action's execute hook as a coroutine, wrapped in presentation, logging and
 * tracking steps. It shows the action's name as an override message. When the skip_execute flag is
 * set it returns early; otherwise it steps the caster forward, plays the cast effects, runs the
 * script, then steps back and closes the log. Both paths invoke onComplete and then clear the
 * message.
 */
using System;
using System.Collections;
using MoonSharp.Interpreter;
using UnityEngine;

public class LuaActionExecutor : LuaExecutor
{
    public static LuaActionExecutor Instance { get; private set; }

    protected new void Awake()
    {
        Instance = this;
    }

    public IEnumerator ExecuteActionCoroutine(
        ActionInstance instance,
        Action onComplete = null)
    {
        var header = instance.Source;
        var fn = header.OnExecute;

        var script = fn.Function.OwnerScript;
        var presenter = BattleController.Instance.Presenter;
        presenter.SetOverrideMessage(instance.GetDisplayName());

        // The skip flag is used up: it is reset to false, so it skips this execution only.
        if (instance.battleVariables.TryGetValue("skip_execute", out var shouldSkipExecute)
            && shouldSkipExecute.CastToBool())
        {
            instance.battleVariables["skip_execute"] = DynValue.NewBoolean(false);
            onComplete?.Invoke();
            presenter.ClearOverrideMessage(false);
            yield break;
        }
        
        var contextDyn = DynValue.FromObject(script, new ActionLua(instance));

        // A proc (is_proc set) does not step the caster forward or back, and the flag is passed on
        // to the log and trackers.
        bool isProc = instance.battleVariables.TryGetValue("is_proc", out var procFlag)
                      && procFlag.CastToBool();

        var logScope = BattleLog.BeginUse(instance, isProc);

        MetaProgression.OnActionUsed(instance, isProc);
        EpithetTracker.OnActionBegin(instance, isProc);

        if (!instance.caster.IsEnemy && instance.StepForward && !isProc)
            yield return presenter.StepForward(instance.caster);

        if (instance.caster.IsEnemy)
            yield return presenter.PlayEnemyAttackFlash(instance.caster);

        BattleSounds.PlayCast(instance);

        // While its script runs, the action is the one the caster is carrying out (its strikes
        // take their hit type from it); a proc inside it hands it back afterwards.
        ActionInstance outer = instance.caster.PendingAction;
        instance.caster.PendingAction = instance;
        yield return LuaExecutor.Instance.RunLua(fn, script, _ => { }, null, contextDyn);
        // Restoring the previous value lets a nested proc give the outer action back to the caster
        // once the proc finishes.
        instance.caster.PendingAction = outer;

        presenter.PlayReadyAnimation(instance.caster);

        if (!instance.caster.IsEnemy && instance.StepForward && !isProc)
            yield return presenter.StepBack(instance.caster);
        
        BattleLog.End(logScope);

        EpithetTracker.OnActionEnd(instance);

        onComplete?.Invoke();
        presenter.ClearOverrideMessage(false);
    }
    
}
