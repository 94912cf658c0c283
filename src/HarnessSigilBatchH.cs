using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Batch H of the sigil review: the Dragoon's and the Blackguard's sigils. Each loads with its
/// script and sits on its job; then, learned by a party in a fight against six goblins, every
/// passive goes through the battle's start and each active is cast by the member who learned it,
/// at a goblin or an ally as it aims, running to its end without an error.
/// </summary>
public static class HarnessSigilBatchH
{
    const string Seed = "harness-seed-1";
    static readonly string[] Jobs = { "dragoon", "blackguard" };

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var db = GameDatabase.Instance;

        var actives = new List<string>();
        var passives = new List<string>();
        foreach (string jobId in Jobs)
        {
            JobJson job = db.Get<JobJson>(jobId);
            if (!ctx.Check(job != null, $"the {jobId} is a job")) continue;
            actives.AddRange((job.actives ?? new List<string>()).Select(id => id.ToLowerInvariant()));
            passives.AddRange((job.passives ?? new List<string>()).Select(id => id.ToLowerInvariant()));
        }
        var unloaded = actives.Where(id => db.GetAction(id)?.Table == null)
            .Concat(passives.Where(id => db.GetPassive(id)?.Table == null)).ToList();
        ctx.Check(actives.Count + passives.Count > 0 && unloaded.Count == 0, "every sigil of the batch loads with its script",
            unloaded.Count == 0 ? $"{actives.Count} actives, {passives.Count} passives" : string.Join(", ", unloaded));
        if (!ctx.Passed) yield break;

        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(6, 4);
        List<PartyMember> members = state.party.PartyMembers;
        // The sigils are dealt out across the party, every member knowing a share.
        for (int i = 0; i < passives.Count; i++) members[i % members.Count].LearnPassive(passives[i]);
        for (int i = 0; i < actives.Count; i++) members[i % members.Count].LearnActive(actives[i]);
        foreach (var m in members) { m.CurrHP = m.GetFinalStat("maxhp"); m.CurrMP = m.GetFinalStat("maxmp"); }

        int errors = ctx.Errors.Count;
        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(ctx.Errors.Count == errors, "the fight starts with every passive on without an error",
            ctx.Errors.Count > errors ? ctx.Errors[errors] : null);

        var bc = BattleController.Instance;
        for (int i = 0; i < actives.Count; i++)
        {
            if (HarnessFlows.BattleOver()) break;
            PartyMember owner = members[i % members.Count];
            BattleUnit caster = bc.playerUnits.Cast<BattleUnit>().FirstOrDefault(u => u.member == owner && u.IsAlive());
            if (caster == null) continue;
            caster.CurrMP = caster.GetFinalStat("maxmp");
            var action = ActionInstance.FromAbility(db.GetAction(actives[i]), caster);
            List<BattleUnit> targets = BattleTargeting.HoverTargets(bc, action, caster);
            BattleUnit target = targets.FirstOrDefault(t => t.IsEnemy) ?? targets.FirstOrDefault() ?? caster;
            errors = ctx.Errors.Count;
            yield return HarnessFlows.Act(ctx, caster, actives[i], target);
            ctx.Check(ctx.Errors.Count == errors, $"{caster.UnitName} casts {actives[i]} at {target.UnitName} without an error",
                ctx.Errors.Count > errors ? ctx.Errors[errors] : null);
            // The goblins are kept standing, so every active has a foe to go at.
            foreach (var goblin in bc.enemyUnits.Where(g => g.IsAlive())) goblin.CurrHP = goblin.MaxHP;
        }
        yield return ctx.Screenshot("sigils_h");
    }
}
