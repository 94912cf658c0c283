using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A foe's charge aimed at a party member re-aims the moment that member falls: it never waits
/// on someone gone, the log says whom it now targets, and the next party turn sees the new aim.
/// </summary>
public static class HarnessLiveRetarget
{
    const string Seed = "harness-seed-1";
    const string Formation = "six_goblins";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;

        // A foe picks a move aimed at one member who isn't the one acting.
        BattleEnemy foe = null;
        var picks = new List<string>();
        foreach (var candidate in bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList())
        {
            for (int i = 0; i < 3 && foe == null; i++)
            {
                yield return HarnessFlows.EnemyThinks(ctx, candidate);
                var aim = candidate.PendingCharge?.targets;
                picks.Add($"{candidate.UnitName}: {candidate.PendingCharge?.Id ?? "nothing"} at {string.Join(",", aim?.Select(t => t?.UnitName) ?? new string[0])}");
                if (aim != null && aim.Count == 1 && aim[0] != null && !aim[0].IsEnemy && aim[0] != bc.currentUnit) foe = candidate;
            }
            if (foe != null) break;
        }
        if (!ctx.Check(foe != null, "a foe aims a charge at one party member", string.Join("; ", picks))) yield break;
        BattleUnit aimed = foe.PendingCharge.targets[0];

        int index = BattleLog.Entries.Count;
        bc.KillUnit(aimed);
        yield return ctx.Frames(2);
        var now = foe.PendingCharge?.targets ?? new List<BattleUnit>();
        ctx.Check(foe.PendingCharge != null && !now.Contains(aimed) && now.All(t => t != null && t.IsAlive()),
            $"{foe.UnitName}'s charge leaves the fallen {aimed.UnitName} at once",
            string.Join(", ", now.Select(t => t?.UnitName)));
        var said = BattleLog.Entries.Skip(index).Select(e => e.Text).FirstOrDefault(t => t.Contains("now targets"));
        ctx.Check(said != null, "the log says whom it now targets", said);
        ctx.Check(now.Count > 0 && now.All(t => !t.IsEnemy), "it is still aimed at the party",
            string.Join(", ", now.Select(t => t?.UnitName)));
        yield return ctx.Screenshot("live_retarget");
    }
}
