using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// The Weapon Master's Weapon Throw drags its target from the back row into
/// the front row without moving anyone else, and each throw adds a stack of
/// Arsenal and raises the Weapon Master's attack.
/// </summary>
public static class HarnessWeaponThrow
{
    const string Seed = "harness-seed-1";
    const string Formation = "gilgamesh";
    const string StatusId = "arsenal";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Instant enemy turns keep waits short if the battle passes to the enemy side.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        // Four heroes through floor eight; only the first two are thrown at.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(8, 4);
        ctx.Check(SigilIconLibrary.GetStatusIcon(StatusId) != null, "Arsenal has an icon");
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        // The first living enemy is the Weapon Master.
        BattleUnit master = bc.enemyUnits.Cast<BattleUnit>().FirstOrDefault(e => e.IsAlive());
        if (!ctx.Check(master != null, "the Weapon Master is up"))
        {
            yield break;
        }

        // Stunned, so the Weapon Master takes no turn of its own during the test.
        StatusInstance stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing"))
            { RemainingTurns = 99 };
        // The last argument is passed as true; what it does is not shown here.
        yield return Run(ctx, bc, master.member.BattleApplyStatus(stun, master, bc.currentUnit, true),
            "the Weapon Master is stunned");
        if (!ctx.Passed) yield break;

        // Every hero is made sturdy, healed and put in the back row.
        var members = bc.playerUnits.Cast<BattleUnit>().ToList();
        foreach (BattleUnit m in members)
        {
            m.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            // Healing after the modifier fills the raised maximum, so no throw can knock a hero
            // out.
            m.CurrHP = m.MaxHP;
            m.ChangeRow(1);
        }

        float baseAttack = master.member.GetFinalStat("mhandattack");
        for (int throw_ = 1; throw_ <= 2; throw_++)
        {
            // Throw 1 targets hero 0 and throw 2 hero 1, so each hero is dragged at most once.
            BattleUnit target = members[throw_ - 1];
            ctx.Check(target.Position.Row == 1, $"{target.UnitName} starts in the back row");

            ActionInstance action =
                ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction("weapon_throw"), master);
            // Immediate, so the throw runs now rather than joining the turn queue.
            action.IsImmediate = true;
            action.SetTargets(target);
            yield return Run(ctx, bc,
                Throw(bc, action),
                $"the Weapon Master throws at {target.UnitName}");
            if (!ctx.Passed) yield break;

            ctx.Check(target.Position.Row == 0, $"throw {throw_}: {target.UnitName} is dragged into the front row",
                $"{target.Position.Row}");
            // Only heroes after the current target are checked; earlier targets already stand in
            // the front row.
            ctx.Check(members.Skip(throw_).All(p => p.Position.Row == 1),
                $"throw {throw_}: nobody else moves");
            float attack = master.member.GetFinalStat("mhandattack");
            // Each stack should add exactly 10 attack; after two throws that is base + 20.
            ctx.Check(StacksOf(master) == throw_ && Mathf.Approximately(attack, baseAttack + 10f * throw_),
                $"throw {throw_}: Arsenal x{throw_}, attack +{10 * throw_}",
                $"stacks {StacksOf(master)}, attack {baseAttack}->{attack}");
        }

        yield return ctx.Screenshot("weapon_throw");
    }

    /// <summary>Precharges, executes and reports the throw, one after another.</summary>
    static IEnumerator Throw(BattleController bc, ActionInstance action)
    {
        yield return bc.PrechargeAction(action);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action);
        yield return LuaHookDispatcher.Run("onActionExecuted", action);
    }

    /// <summary>Runs a routine on the controller and waits until it is done.</summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        bool done = false;
        // Run on the battle controller, so the routine lives with the battle; the flag lets the
        // wait below end as soon as it is done.
        bc.StartCoroutine(Track(routine, () => done = true));
        // A routine still running after 10 seconds fails the scenario under this name.
        yield return ctx.WaitUntil(() => done, 10f, name);
    }

    static IEnumerator Track(IEnumerator routine, System.Action onDone)
    {
        yield return routine;
        onDone();
    }

    static int StacksOf(BattleUnit unit)
        => unit.member.GetAllActiveStatuses()
            .Where(s => s.Header.Json.id == StatusId && !s.IsExpiring)
            .Select(s => s.RemainingTurns.GetValueOrDefault())
            .FirstOrDefault();
}
