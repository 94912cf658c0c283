using System;
using System.Collections;
using UnityEngine;

// The pose a battler should be shown in, and the rule for choosing one.
//
// The pose hook may run Lua that suspends, so the decision is a coroutine,
// not a return value. The order:
//
//   1. the victory fanfare outranks everything
//   2. state from FromState
//   3. unless the victory screen is up or the unit is down, ask its pose hook
//   4. a downed unit is dead, whatever the hook said
public static class BattleUnitPose
{
    public static string FromState(BattleUnit unit)
    {
        if (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing)
            return "victory";
        if (unit.CurrHP < 1) return "dead";
        bool isCurrentTurnUnit =
            BattleController.Instance.isActionInProgress &&
            BattleController.Instance.currentUnit == unit;
        // The unit taking its action right now is not shown in a charge pose even if it is still
        // flagged as charging.
        if (unit.IsCharging && !isCurrentTurnUnit)
        {
            // Reads PendingCharge without a null check whenever IsCharging is true. Action types
            // other than skill and spell fall through to the later checks.
            switch (unit.PendingCharge.Source.Type)
            {
                case ActionType.Skill: return "ready";
                case ActionType.Spell: return "casting";
            }
        }
        if (unit.isCritical()) return "kneel";
        if (unit.IsDefending) return "defend";
        return "idle";
    }

    // Resolves the pose in the order above and hands it to result: the state
    // fallback, the hook's answer when it gives one, and the dead override.
    // Only waits on the hook while the unit is alive and no victory screen shows.
    public static IEnumerator Resolve(BattleUnit unit, Action<string> result)
    {
        string anim = FromState(unit);
        // The hook is asked only for a living unit with no victory screen, so a downed or
        // victorious unit never waits on Lua.
        if (!(BattleHud.Current is { IsVictoryScreenShowing: true }) && unit.CurrHP > 0f)
        {
            bool done = false;
            string hookAnim = null;
            yield return LuaHookDispatcher.WhatAnimationShouldIBe(unit, r => { hookAnim = r; done = true; });
            // The hook's callback may fire after a Lua suspension, so this waits for it rather
            // than trusting the coroutine's end.
            yield return new WaitUntil(() => done);
            // A null or empty hook answer keeps the state-derived pose.
            if (!string.IsNullOrEmpty(hookAnim)) anim = hookAnim;
        }
        // Checked after the hook so that a unit downed while the hook ran, or a hook answer, can
        // never show a dead unit alive.
        if (unit.CurrHP < 1f) anim = "dead";
        result(anim);
    }
}
