/*
 * Gives Lua scripts access to one status effect on a battle unit: its metadata, tags, applier and
 * target, and two key-value stores kept on the status instance, one for the current battle and one
 * persistent. Its remaining-turn counter can be read, set or counted down, and reaching zero
 * starts the status's removal through the target member. decrement starts that removal in the
 * background via LuaExecutor, while decrementBlocking returns it as a yield request so the calling
 * Lua code waits until removal finishes.
 */
using System.Collections;
using System.Collections.Generic;
using MoonSharp.Interpreter;

[MoonSharpUserData]
public class StatusLua : BattleLua {
    readonly StatusInstance instance;
    internal override string LogSource
    {
        get
        {
            var json = instance.Header?.Json;
            // A status that has no header JSON, or whose JSON is marked hidden, reports no log
            // source.
            return json == null || json.hidden ? null : json.displayName;
        }
    }

    public StatusLua(StatusInstance statusInstance) {
        instance = statusInstance;
        script = statusInstance.Header.Script;
    }

    /// <summary>Persist a temporary Lua value for this status during the battle.</summary>
    public void SetPassiveBattleVar(string key, DynValue value) {
        instance.battleVariables[key] = value;
    }
    public DynValue GetPassiveBattleVar(string key) {
        if (!instance.battleVariables.TryGetValue(key, out var v))
            return DynValue.Nil;
        return v;
    }
    public void SetPassivePersistentVar(string key, DynValue value) {
        instance.persistentVariables[key] = value;
    }
    public DynValue GetPassivePersistentVar(string key) {
        if (!instance.persistentVariables.TryGetValue(key, out var v))
            return DynValue.Nil;
        return v;
    }
    public string getId() => instance.Header.Id;
    public bool isExpiring() => instance.IsExpiring;
    public string getCategory() => instance.Header.Json.category;
    public bool isCrowdControl() => instance.Header.Json.isCrowdControl;
    public bool usesDiminishingReturns() => instance.Header.Json.usesDiminishingReturns;
    public bool stacksOnReapply() => BaseMember.StacksOnReapply(instance.Header);
    public bool hasTag(string tag) {
        if (string.IsNullOrEmpty(tag)) {
            return false;
        }
        var tags = instance.Header.Json.tags;
        if (tags == null) {
            return false;
        }
        // Both sides are lowercased, so "Poison" matches a stored tag "poison"; null entries in
        // the tag list are skipped.
        string normalized = tag.ToLowerInvariant();
        foreach (var t in tags) {
            if (t != null && t.ToLowerInvariant() == normalized) {
                return true;
            }
        }
        return false;
    }
    public DynValue GetApplier() => instance.Applier != null
        ? DynValue.FromObject(instance.Header.Script, new BattleUnitLua(instance.Applier))
        : DynValue.Nil;

    public DynValue getCaster() => GetApplier();
    public void registerHook(string hookName) => instance.RegisterLuaHook(hookName);
    public DynValue getTarget() => instance.Target != null
        ? DynValue.FromObject(instance.Header.Script, new BattleUnitLua(instance.Target))
        : DynValue.Nil;

    /// <summary>
    /// A status with no turn counter reports -1.
    /// </summary>
    public int getRemainingTurns() => instance.RemainingTurns ?? -1;

    /// <summary>
    /// Stacks are read from the same RemainingTurns counter, but a null counter reports 0 here
    /// instead of -1.
    /// </summary>
    public int getStacks() => instance.RemainingTurns ?? 0;

    /// <summary>
    /// Subtracts the stacks recorded as replaced from the current count; for example, 5 stacks with
    /// 3 replaced gives 2.
    /// </summary>
    public int getAddedStacks() => getStacks() - instance.ReplacedStacks;

    public void setRemainingTurns(int turns) => instance.RemainingTurns = turns;

    public void decrement() {
        // Counters that are null, already at or below zero, or on a status already expiring are
        // left untouched, so a status cannot be expired twice through this path. For example, 1
        // drops to 0 and starts expiry, and the next call returns early.
        if (instance.RemainingTurns == null ||
            instance.IsExpiring ||
            instance.RemainingTurns <= 0) return;

        instance.RemainingTurns = instance.RemainingTurns - 1;

        if (instance.RemainingTurns <= 0 && instance.Target != null) {
            var coroutine = ExpireStatusCoroutine();
            if (coroutine != null)
                LuaExecutor.Instance.Run(coroutine);
        }
    }

    public DynValue decrementBlocking() {
        if (instance.RemainingTurns == null ||
            instance.IsExpiring ||
            instance.RemainingTurns <= 0)
            return DynValue.Nil;

        instance.RemainingTurns = instance.RemainingTurns - 1;

        if (instance.RemainingTurns <= 0 && instance.Target != null) {
            var coroutine = ExpireStatusCoroutine();
            return coroutine == null
                ? DynValue.Nil
                : DynValue.NewYieldReq(new[] { DynValue.FromObject(script, coroutine) });
        }

        return DynValue.Nil;
    }

    IEnumerator ExpireStatusCoroutine() {
        if (instance.Target == null)
            return null;

        // The flag is set before removal starts, so later decrements see it and stop. Removal is
        // then requested with ignoreExpiringFlag set to true.
        instance.IsExpiring = true;
        return instance.Target.member.BattleRemoveStatus(
            instance,
            instance.Target,
            ignoreExpiringFlag: true,
            showCombatText: true,
            StatusEndReason.Expired
        );
    }
}
