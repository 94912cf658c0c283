/*
 * Builds new party members: a base member at level 1 with its job, name, appearance, personality,
 * backstory, passives and core stats, and a recruit that is then raised to match the experience
 * and job points the expedition has awarded so far. CreateRecruitAtCurrentProgress starts from
 * CreatePartyMemberWithDefaultStats and lets the Lua hook core.getRecruitExpAndJp override the
 * totals. It then learns one sigil per job level above 1, replays the level-up hooks for each
 * level gained, and spends the leftover stat points through the weighted PickRecruitStat draw on
 * the Recruit RNG stream.
 */
using MoonSharp.Interpreter;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Creates fresh PartyMember instances with starting stats.
///
/// Sigil learn path: guarded GameDatabase.GetPassive() then LearnPassive for
/// passives, else GameDatabase.GetAction() then LearnActive for actions, a no-op
/// when neither exists.
/// Recruits: name via NameManager.GetUniqueName, getRecruitExpAndJp override,
/// level-up hooks replayed, leftover unspent stat points auto-spent.
/// </summary>
public static class PartyMemberGenerator
{
    /// <summary>Null when jobId does not resolve.</summary>
    public static PartyMember CreatePartyMemberWithDefaultStats(string jobId,
                                                               string personalityId = null,
                                                               IEnumerable<PartyMember> alsoAvoid = null)
    {
        var jobHeader = GameDatabase.Instance.Get<JobJson>(jobId);
        if (jobHeader == null)
            return null;

        var createdMember = new PartyMember();

        var startingJob = new JobInstance
        {
            jobId = jobId,
            jobLevel = 1,
            jobPoints = 0
        };

        createdMember.currentJob = startingJob;
        createdMember.AvailableJobs.Add(startingJob);

        createdMember.Level = 1;
        createdMember.Name = NameManager.Instance.GetUniqueName(false, null);

        // The appearance roll receives the current party, the pending returning members and
        // alsoAvoid as one lazily built sequence.
        createdMember.Appearance = PartyArt.RollAppearance(MembersWithBodies(alsoAvoid));

        // An empty id and an id with no matching passive both fall through to a random
        // personality.
        var selectedPassiveHeader = string.IsNullOrEmpty(personalityId)
            ? null
            : GameDatabase.Instance.GetPassive(personalityId);

        if (selectedPassiveHeader == null)
            selectedPassiveHeader = PersonalityManager.Instance.GetRandomPersonality();

        createdMember.Backstory = BackstoryManager.Instance.GetRandomBackstory(
            PartyRaces.Of(createdMember)?.id,
            Mathf.Max(1, ExpeditionState.Instance?.CurrentAct ?? 1))?.text;

        var selectedPassiveInstance = new PassiveInstance
        {
            passiveId = selectedPassiveHeader.Id,
            Owner = createdMember,
            isActive = true
        };

        createdMember.Personality = selectedPassiveInstance;
        createdMember.OnPassiveEquip(createdMember.Personality);

        InnatePassiveUtils.GrantInnatePassives(createdMember);
        foreach (var passive in createdMember.GetAllActivePassives())
            createdMember.OnPassiveEquip(passive);

        // Every core stat starts at its configured start value, and the race's starting stats are
        // applied afterwards so that SetBaseStat does not overwrite them.
        foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
            createdMember.SetBaseStat(stat.id, stat.start);

        PartyRaces.ApplyStartingStats(createdMember);

        // HP and MP start full, measured after passives and race stats are in place.
        createdMember.CurrHP = createdMember.GetFinalStat("maxhp");
        createdMember.CurrMP = createdMember.GetFinalStat("maxmp");

        return createdMember;
    }

    private static IEnumerable<PartyMember> MembersWithBodies(IEnumerable<PartyMember> extra)
    {
        var state = ExpeditionState.Instance;
        if (state?.party?.PartyMembers != null)
            foreach (var member in state.party.PartyMembers) yield return member;
        if (state?.PendingReturningMembers != null)
            foreach (var member in state.PendingReturningMembers) yield return member;
        if (extra != null)
            foreach (var member in extra) yield return member;
    }

    public static PartyMember CreateRecruitAtCurrentProgress(string jobId,
                                                            string firstSigil = null,
                                                            string personalityId = null,
                                                            IEnumerable<PartyMember> alsoAvoid = null)
    {
        var member = CreatePartyMemberWithDefaultStats(jobId, personalityId, alsoAvoid);
        if (member == null)
            return null;

        var state = ExpeditionState.Instance;
        // Without expedition state both totals are zero, so the recruit stays at level 1.
        int currentExp = state?.TotalExpAwarded ?? 0;
        int currentJp = state?.TotalJpAwarded ?? 0;

        int recruitExp = currentExp;
        int recruitJp = currentJp;

        bool applied = false;
        var core = LuaEnvironment.Instance.CoreScript;
        var hook = core.Globals.Get("core").Table.Get("getRecruitExpAndJp");
        if (hook.Type == DataType.Function)
        {
            try
            {
                var output = core.Call(hook,
                    DynValue.FromObject(core, new PartyMemberLua(member)),
                    DynValue.NewNumber(currentExp),
                    DynValue.NewNumber(currentJp));

                // The hook may return either a tuple (exp, jp) or a table with exp and jp fields.
                // A non-number entry keeps its default, fractional values are truncated (150.9
                // becomes 150), and any other return shape leaves both totals unchanged.
                if (output.Type == DataType.Tuple && output.Tuple.Length >= 2)
                {
                    if (output.Tuple[0].Type == DataType.Number) recruitExp = (int)output.Tuple[0].Number;
                    if (output.Tuple[1].Type == DataType.Number) recruitJp = (int)output.Tuple[1].Number;
                    applied = true;
                }
                else if (output.Type == DataType.Table)
                {
                    var e = output.Table.Get("exp"); var j = output.Table.Get("jp");
                    if (e.Type == DataType.Number) recruitExp = (int)e.Number;
                    if (j.Type == DataType.Number) recruitJp = (int)j.Number;
                    applied = true;
                }
            }
            catch (ScriptRuntimeException e)
            {
                // Only Lua runtime errors are caught here; after logging, the recruit gets the
                // expedition totals.
                Debug.LogError("[PartyMemberGenerator] getRecruitExpAndJp error: " + e.DecoratedMessage);
            }
        }

        if (!applied)
        {
            recruitExp = currentExp;
            recruitJp = currentJp;
        }

        // Negative experience is clamped to zero before the XP-gain passive hook runs, and the
        // level is then derived from the final experience.
        member.Exp = LuaPassiveHooks.ModifyXpGain(member, Mathf.Max(0, recruitExp), false);
        member.Level = LuaLevelingRules.GetLvlForExp(member, member.Exp);
        member.currentJob.jobPoints = Mathf.Max(0, JobMastery.CapRecruitJp(member, recruitJp));
        member.currentJob.jobLevel = LuaLevelingRules.GetJlvlForJp(member, member.currentJob.jobPoints);

        // One sigil is learned per job level above 1, so job level 4 gives three, and a firstSigil
        // counts as one of them. At job level 1 a firstSigil is still learned and the count drops
        // to -1, which skips the loop.
        int sigilsToLearn = member.currentJob.jobLevel - 1;

        if (!string.IsNullOrEmpty(firstSigil))
        {
            LearnSigil(member, firstSigil);
            sigilsToLearn--;
        }

        for (int i = 0; i < sigilsToLearn; i++)
        {
            var recruitJsonHeader = member.currentJob.GetHeader();
            var randomSigilJson = recruitJsonHeader?.GetRandomSigils(member, 1);

            // When the job header is missing or returns no sigil, LearnSigil receives null and
            // does nothing, so fewer sigils are learned.
            string sigilIdToLearn = (randomSigilJson != null && randomSigilJson.Count > 0) ? randomSigilJson[0] : null;
            LearnSigil(member, sigilIdToLearn);
        }

        int targetLevel = member.Level;
        // Level stays at 1 while the hooks run, and each hook gets its level as an argument: a
        // target of 5 replays levels 2, 3, 4 and 5 before the real level is restored.
        member.Level = 1;

        for (int recruitLevel = 2; recruitLevel <= targetLevel; recruitLevel++)
        {
            LuaLevelingRules.OnLevelUp(member, recruitLevel);
            LuaPassiveHooks.RunOnLevelUpHooks(member, recruitLevel);
        }

        member.Level = targetLevel;
        // Leftover points are spent only after the level-up replay, then derived stats are
        // recalculated and HP and MP are refilled from the floored maxima.
        SpendRecruitStatPoints(member);
        member.RecalculateDerivedStats();
        member.CurrHP = Mathf.FloorToInt(member.GetFinalStat("maxhp"));
        member.CurrMP = Mathf.FloorToInt(member.GetFinalStat("maxmp"));

        return member;
    }

    internal static void SpendRecruitStatPoints(PartyMember member)
    {
        if (member == null || member.UnspentStatPoints <= 0
            || !MasterSettings.Instance.gameBalance.Leveling.randomizeRecruitStatPoints)
            return;

        var stat_keys = new List<string>();
        foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
            stat_keys.Add(stat.id);

        // The count is taken once, so the loop spends exactly the starting number of points even
        // as SpendStatPoint changes UnspentStatPoints, using one Recruit-stream draw per point.
        int pts = member.UnspentStatPoints;
        for (int i = 0; i < pts && stat_keys.Count > 0; i++)
            member.SpendStatPoint(
                PickRecruitStat(member, stat_keys, ExpeditionRNG.NextFloat(ExpeditionRNG.RNGType.Recruit)));
    }

    /// <summary>
    /// Weighted recruit point allocation: every stat weighs 1, the member's
    /// race's favored stat weighs MasterSettings raceFavoredStatWeight.
    /// Autodidact personality and the Autodidact passive hold weight 1
    /// everywhere. The roll is a [0,1) draw (Recruit stream in production).
    /// </summary>
    internal static string PickRecruitStat(PartyMember member, IReadOnlyList<string> stats, float roll)
    {
        bool autodidactic = member != null
            && (member.HasPersonality("autodidactic") || member.HasActivePassive("autodidactic"));
        // An autodidactic member has no favored stat, so every stat weighs 1.
        string favored = autodidactic ? null : PartyRaces.FavoredStat(member);
        // A negative configured weight counts as 0, and a weight of 0 means the favored stat is
        // never picked.
        float favoredWeight = Mathf.Max(0f, MasterSettings.Instance.gameBalance.Leveling.raceFavoredStatWeight);
        float Weight(string stat) =>
            favored != null && string.Equals(stat, favored, System.StringComparison.OrdinalIgnoreCase)
                ? favoredWeight
                : 1f;

        float totalWeight = 0f;
        foreach (var stat in stats) totalWeight += Weight(stat);
        // With six stats and a favored weight of 3 the total is 8, so a roll of 0.5 gives a target
        // of 4. If the favored stat is second, the target falls to 3, then 0, then -1, so the
        // third stat is returned and the favored one covers targets from 1 up to 4.
        float target = Mathf.Clamp01(roll) * totalWeight;
        foreach (var stat in stats)
        {
            target -= Weight(stat);
            if (target < 0f) return stat;
        }
        // Reached when a roll of 1 brings the target exactly to 0 without going below it, or when
        // rounding leaves a small remainder.
        return stats[stats.Count - 1];
    }

    private static void LearnSigil(PartyMember member, string sigilId)
    {
        if (member == null || string.IsNullOrEmpty(sigilId))
            return;

        // Passives are checked first, so an id found in both the passive and action tables is
        // learned as a passive.
        if (GameDatabase.Instance.GetPassive(sigilId) != null)
        {
            member.LearnPassive(sigilId);
            return;
        }

        if (GameDatabase.Instance.GetAction(sigilId) != null)
        {
            member.LearnActive(sigilId);
        }
    }
}
