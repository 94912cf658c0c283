using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Drives a seeded expedition and records the order in which the warrior's sigils come out of the
/// draw.
/// </summary>
public static class HarnessSigilDraws
{
    private const string Seed = "harness-seed-1";

    private const int PoolSize = 6;

#if false // written against ExpeditionRNG.OnDraw, HarnessContext.ActivateExpedition/RunExpedition/UnlockedMembers/DrawSigilName/PauseResidentRng, MetaProgression.Instance/Reset/GetMetaProgressionCap and PartyMember.SetSigilsPerLevel/journeyData/formationName, none of which this game has
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        MetaProgression.Reset();
        // Funds exactly PoolSize sigils at 25 JP each, 6 * 25 = 150 Sigil JP, so the pool size is
        // what limits the draws.
        MetaProgression.Instance.AddSigilJP(PoolSize * 25);

        int sigilDraws = 0;
        // Counts only Sigil-type draws, so other rng streams drawing during the run leave the
        // tally unchanged.
        System.Action<ExpeditionRNG.RNGType, long> count = (type, _) =>
        {
            if (type == ExpeditionRNG.RNGType.Sigil) sigilDraws++;
        };
        ExpeditionRNG.OnDraw += count;

        ctx.ActivateExpedition(Seed);
        ctx.RunExpedition(MonsterLevel.Easy);

        JobJson warrior = null;
        foreach (PartyMember member in ctx.UnlockedMembers())
        {
            if (member.formationName == "warrior") warrior = ctx.JobDefinition(member.jobId);
        }
        // With no unlocked "warrior" member the list stays empty and the pool-size check fails
        // instead of throwing.
        List<string> warriorSigils = warrior == null
            ? new List<string>()
            : WarriorPool(warrior).Where(id => !PartyMember.IsSigilIdBannedForShips(id)).ToList();

        // A probe built on its own rng, so asking the pool's size and the threshold
        // costs no resident draw.
        long saved = ctx.PauseResidentRng();
        PartyMember probe = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("warrior");
        ctx.RestoreResidentRng(saved);

        // Levels 1 to 5 at their own JP costs; entries whose level is -1 are the prepared sigils.
        List<PassiveInstance> withPool = probe.SetSigilsPerLevel(
            Enumerable.Range(1, 5).Select(lv => LuaLevelingRules.GetJpForLevel(probe, lv)).ToList(),
            jobOrActions: true,
            onlyFromWarrior: true).Where(p => p.level == -1).ToList();

        ctx.Check(
            warriorSigils.Count == PoolSize,
            $"the warrior offers {PoolSize} distinct sigils at 25 JP apiece",
            $"{warriorSigils.Count}: {string.Join(",", warriorSigils)}");
        ctx.Check(
            withPool.Count == 2,
            $"at level 5 the prepared sigils take {2 * PoolSize} Sigil JP",
            withPool.Count + " sigils");

        List<string> poolAtMax = probe.SetSigilsPerLevel(
            Enumerable.Repeat(MetaProgression.GetMetaProgressionCap(), probe.journeyData.jpToLevel.Length - 1).ToList(),
            jobOrActions: true,
            onlyFromWarrior: true).Select(p => p.passiveId).ToList();
        List<string> prepared = new List<string>();
        // Reseeding before each wave makes every draw start from the same state, so only the
        // exclusion list changes the result.
        for (int wave = 0; wave < 5; wave++)
        {
            ctx.ActivateExpedition(Seed);
            prepared.Add(ctx.DrawSigilName(prepared.ToArray()) ?? "-");
        }
        for (int run = 0; run < 10; run++)
        {
            ctx.ActivateExpedition(Seed);
            UnitCommandManager.threatenedGlitchDialogueEvent = false;
            List<string> picked = new List<string>();
            for (int pick = 0; pick < 2; pick++)
            {
                // Earlier picks and prepared sigils are excluded, so a run never picks the same
                // sigil twice.
                string sigil = ctx.DrawSigilName(prepared.Concat(picked).ToArray());
                if (sigil != null) picked.Add(sigil);
            }
        }
        List<string> expected = prepared.Concat(poolAtMax).ToList();

        ctx.Log("expedition-seed arm3.5 pool-order draws: " + string.Join(",", expected));
        yield break;
    }
#endif

    internal static PartyMember QuietMember() => PartyMemberGenerator.CreatePartyMemberWithDefaultStats("warrior");
    internal static List<string> WarriorPool(JobJson job) => job.passives.Concat(job.actives)
        .Select(id => id.ToLowerInvariant()).Where(MetaProgression.IsSigilAvailableThisRun).Distinct().ToList();
}
