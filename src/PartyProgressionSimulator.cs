/*
 * Builds a party as it would stand after clearing floors 1 through the requested floor, without
 * running any real battles. A job list is picked and one member starts. Each fight on each floor
 * pays EXP and JP through the Lua leveling rules. Floors whose exit pool mentions "recruit" add
 * new members, who are caught up to the running reward totals, and every join re-shares all
 * unlocked jobs across the party. At the end, members are topped up with random sigils and healed
 * to full; sigil picks and job shuffling draw from ExpeditionRNG, so results depend on its state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Utility that fast-forwards a four-member expedition party through the specified floor count.
/// Battles are pulled directly from the formation pools, rewards are resolved manually, and random
/// jobs/skills are granted to mimic a natural overworld party composition.
/// </summary>
public static class PartyProgressionSimulator
{
    private const int DefaultPartySize = 4;

    /// <summary>
    /// Thin wrapper over the detailed version that drops the reward totals and battle count.
    /// </summary>
    public static Party CreatePartyThroughFloor(
        int floorNumber,
        int desiredPartySize = DefaultPartySize,
        IEnumerable<string> preferredJobOrder = null)
    {
        return CreatePartyThroughFloorDetailed(floorNumber, desiredPartySize, preferredJobOrder).Party;
    }

    public static SimulationResult CreatePartyThroughFloorDetailed(
        int floorNumber,
        int desiredPartySize = DefaultPartySize,
        IEnumerable<string> preferredJobOrder = null)
    {
        // Zero or negative inputs are clamped up, so floor 0 still simulates floor 1 and a size of
        // 0 becomes a single member.
        floorNumber = Mathf.Max(1, floorNumber);
        desiredPartySize = Mathf.Max(1, desiredPartySize);

        // Make sure formation data is ready.
        FormationPools.Initialize();
        FloorRules.Initialize();

        // Index 0 is the founding member and the remaining entries are the recruit order; the list
        // never holds more than desiredPartySize ids.
        var jobSequence = BuildJobSequence(desiredPartySize, preferredJobOrder);
        var party = new Party { PartyMembers = new List<PartyMember>() };
        if (jobSequence.Count == 0)
        {
            return new SimulationResult(party, 0, 0, 0);
        }

        var unlockedJobs = new HashSet<string>();
        // If the founder cannot be created, the party comes back empty with zero totals instead of
        // trying the next job in the sequence.
        var firstMember = CreateMember(jobSequence[0], 0);
        if (firstMember == null)
        {
            return new SimulationResult(party, 0, 0, 0);
        }

        party.PartyMembers.Add(firstMember);
        unlockedJobs.Add(firstMember.currentJob.jobId.ToLowerInvariant());

        int totalExp = 0;
        int totalJp = 0;
        int recruitIndex = 1;
        int battlesSimulated = 0;

        // Unlocks the founder's job for the founder before any rewards are paid.
        ApplyJobSharing(party.PartyMembers, unlockedJobs);

        for (int floor = 1; floor <= floorNumber; floor++)
        {
            var floorRules = FloorRules.GetRulesForFloor(floor);
            // A floor with no rules, or with a zero or negative fight count, still runs exactly
            // one fight.
            int numFights = floorRules?.num_fights ?? 1;
            numFights = Mathf.Max(1, numFights);

            for (int fight = 0; fight < numFights; fight++)
            {
                var rewards = FormationPools.GetRewardsForFloor(floor);
                int fightExp = rewards.exp;
                int fightJp = rewards.jp;

                // Totals add the full per-fight reward before it is split or changed by hooks;
                // recruits are later scaled from these sums.
                totalExp += fightExp;
                totalJp += fightJp;

                ApplyBattleRewards(party.PartyMembers, fightExp, fightJp);
                battlesSimulated++;
            }

            // Case-insensitive substring test, so an exit pool such as "Recruit_A" or
            // "act2_recruit" both count.
            bool needsRecruit = floorRules != null &&
                                !string.IsNullOrEmpty(floorRules.exit_pool) &&
                                floorRules.exit_pool.IndexOf("recruit", StringComparison.OrdinalIgnoreCase) >= 0;

            // Several recruits can join on the same floor until the party is full or the sequence
            // runs out. A job whose member fails to build still uses up its slot, so the final
            // party can be smaller than requested.
            while (needsRecruit && party.PartyMembers.Count < desiredPartySize && recruitIndex < jobSequence.Count)
            {
                string jobId = jobSequence[recruitIndex++];
                var member = CreateMember(jobId, party.PartyMembers.Count);
                if (member == null)
                {
                    continue;
                }

                // Scaling runs before the Add so the catch-up applies only to the newcomer. The
                // sharing call after it then gives the newcomer every job unlocked so far and
                // gives the others the new job.
                ApplyRecruitScaling(member, totalExp, totalJp);
                party.PartyMembers.Add(member);
                unlockedJobs.Add(jobId.ToLowerInvariant());
                ApplyJobSharing(party.PartyMembers, unlockedJobs);
            }
        }

        FinalizeParty(party.PartyMembers);
        return new SimulationResult(party, totalExp, totalJp, battlesSimulated);
    }

    /// <summary>
    /// Fixed floor 9 with the default size and no preferred jobs, so the job mix is random.
    /// </summary>
    public static Party CreatePartyThroughFloorNine()
    {
        return CreatePartyThroughFloor(9, DefaultPartySize);
    }

    #region Helpers

    /// <summary>
    /// Preferred ids come first, in the order given, and invalid or repeated ones are skipped. The
    /// rest is filled from a shuffled copy of every database job. For example, size 4 with
    /// preferred ["Mage", "mage", "bogus"] yields "mage" plus three shuffled jobs other than mage.
    /// </summary>
    private static List<string> BuildJobSequence(int desiredSize, IEnumerable<string> preferredOrder)
    {
        var sequence = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (preferredOrder != null)
        {
            foreach (string jobId in preferredOrder)
            {
                if (!TryNormalizeJobId(jobId, out string normalized))
                {
                    continue;
                }

                if (seen.Add(normalized))
                {
                    sequence.Add(normalized);
                    if (sequence.Count >= desiredSize)
                    {
                        return sequence;
                    }
                }
            }
        }

        // A null result from the database is treated as an empty job list.
        var allJobs = new List<JobJson>(GameDatabase.Instance.GetAll<JobJson>() ?? Enumerable.Empty<JobJson>());
        ShuffleJobs(allJobs);

        foreach (var job in allJobs)
        {
            if (job == null)
            {
                continue;
            }

            // Database ids are lowercased directly, without the lookup that preferred ids go
            // through.
            string normalized = job.id.ToLowerInvariant();
            if (seen.Add(normalized))
            {
                sequence.Add(normalized);
                if (sequence.Count >= desiredSize)
                {
                    break;
                }
            }
        }

        // This fallback is reached only when neither the preferred list nor the database produced
        // any job.
        if (sequence.Count == 0 && TryNormalizeJobId("warrior", out string fallback))
        {
            sequence.Add(fallback);
        }

        return sequence;
    }

    /// <summary>
    /// Returns the database record's own id, lowercased, rather than the caller's spelling. It
    /// fails for null, empty or unknown ids.
    /// </summary>
    private static bool TryNormalizeJobId(string jobId, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrEmpty(jobId))
        {
            return false;
        }

        var job = GameDatabase.Instance.GetJob(jobId.ToLowerInvariant());
        if (job == null)
        {
            return false;
        }

        normalized = job.id.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// The new member gets the given column, initialized stats, and current HP and MP set to their
    /// floored maximums.
    /// </summary>
    private static PartyMember CreateMember(string jobId, int column)
    {
        var member = PartyMemberGenerator.CreatePartyMemberWithDefaultStats(jobId);
        if (member == null)
        {
            return null;
        }

        member.Position.Column = column;
        member.InitializeStats();
        member.CurrHP = Mathf.FloorToInt(member.GetFinalStat("maxhp"));
        member.CurrMP = Mathf.FloorToInt(member.GetFinalStat("maxmp"));
        return member;
    }

    /// <summary>
    /// The Lua rules decide each member's share. The shares are turned into lookups, and a member
    /// missing from a distribution gets 0, which the apply methods then ignore. If a member appears
    /// twice, the last entry wins.
    /// </summary>
    private static void ApplyBattleRewards(List<PartyMember> members, int expReward, int jpReward)
    {
        if (members == null || members.Count == 0)
        {
            return;
        }

        var expDistribution = LuaLevelingRules.DistributeExp(expReward, members);
        var expByMember = new Dictionary<PartyMember, int>();
        foreach (var entry in expDistribution)
        {
            PartyMember member = entry.member;
            int amount = entry.amount;
            expByMember[member] = amount;
        }

        var jpDistribution = LuaLevelingRules.DistributeJp(jpReward, members);
        var jpByMember = new Dictionary<PartyMember, int>();
        foreach (var entry in jpDistribution)
        {
            PartyMember member = entry.member;
            int amount = entry.amount;
            jpByMember[member] = amount;
        }

        foreach (var member in members)
        {
            if (member == null)
            {
                continue;
            }

            expByMember.TryGetValue(member, out int xpGain);
            jpByMember.TryGetValue(member, out int jpGain);

            ApplyXpGain(member, xpGain);
            ApplyJpGain(member, jpGain);
        }
    }

    private static void ApplyXpGain(PartyMember member, int xpGain)
    {
        if (member == null || xpGain <= 0)
        {
            return;
        }

        // Passive hooks can change the amount before it is added to the member's running Exp.
        xpGain = LuaPassiveHooks.ModifyXpGain(member, xpGain);

        int originalLevel = member.Level;
        member.Exp += xpGain;

        // Cumulative Exp is compared with the threshold for the next level, so one gain can pass
        // several levels. For example, a level 3 member crossing the level 4 and level 5
        // thresholds fires OnLevelUp for 4 and then 5. member.Level still holds the old value
        // while those hooks run.
        while (LuaLevelingRules.GetExpForLevel(member, originalLevel + 1) <= member.Exp)
        {
            originalLevel++;
            LuaLevelingRules.OnLevelUp(member, originalLevel);
            LuaPassiveHooks.RunOnLevelUpHooks(member, originalLevel);
        }

        member.Level = originalLevel;
        member.RecalculateDerivedStats();
        // The clamp only caps HP and MP at the new maximum; it does not heal.
        member.CurrHP = Mathf.Clamp(member.CurrHP, 0, Mathf.FloorToInt(member.GetFinalStat("maxhp")));
        member.CurrMP = Mathf.Clamp(member.CurrMP, 0, Mathf.FloorToInt(member.GetFinalStat("maxmp")));
    }

    private static void ApplyJpGain(PartyMember member, int jpGain)
    {
        if (member == null || member.currentJob == null || jpGain <= 0)
        {
            return;
        }

        jpGain = LuaPassiveHooks.ModifyJpGain(member, jpGain);

        // The starting job level is kept so that sigils are granted only for the levels gained
        // here.
        int previousJobLevel = member.currentJob.jobLevel;
        int jobLevel = previousJobLevel;
        member.currentJob.jobPoints += jpGain;

        // Same multi-level loop as for EXP, checked against total job points.
        while (LuaLevelingRules.GetJpForLevel(member, jobLevel + 1) <= member.currentJob.jobPoints)
        {
            jobLevel++;
            LuaLevelingRules.OnJobLevelUp(member, jobLevel);
        }

        member.currentJob.jobLevel = jobLevel;
        GrantRandomSigilsForLevels(member, previousJobLevel, jobLevel);
    }

    /// <summary>
    /// The recruit receives the full cumulative totals rather than per-member shares. EXP goes
    /// through the gain hook once, as a single lump.
    /// </summary>
    private static void ApplyRecruitScaling(PartyMember recruit, int totalExp, int totalJp)
    {
        if (recruit == null || recruit.currentJob == null)
        {
            return;
        }

        int clampedExp = Mathf.Max(0, totalExp);
        int clampedJp = Mathf.Max(0, totalJp);

        recruit.Exp = LuaPassiveHooks.ModifyXpGain(recruit, clampedExp);
        recruit.Level = LuaLevelingRules.GetLvlForExp(recruit, recruit.Exp);

        recruit.currentJob.jobPoints = clampedJp;
        int previousJobLevel = recruit.currentJob.jobLevel;
        // The job level is derived directly from the JP total, and sigils are granted for every
        // level from the previous one up to the derived level.
        recruit.currentJob.jobLevel = LuaLevelingRules.GetJlvlForJp(recruit, clampedJp);
        GrantRandomSigilsForLevels(recruit, previousJobLevel, recruit.currentJob.jobLevel);

        // Level is reset to 1 so the level-up rules and hooks replay once for each level from 2 to
        // the derived level, as if the recruit had leveled normally; the real level is restored
        // afterwards.
        int recruitLevel = recruit.Level;
        recruit.Level = 1;
        for (int level = 2; level <= recruitLevel; level++)
        {
            LuaLevelingRules.OnLevelUp(recruit, level);
            LuaPassiveHooks.RunOnLevelUpHooks(recruit, level);
        }
        recruit.Level = recruitLevel;

        // Stat points are spent after the replay, and derived stats are recalculated before the
        // full heal.
        PartyMemberGenerator.SpendRecruitStatPoints(recruit);

        recruit.RecalculateDerivedStats();
        recruit.CurrHP = Mathf.FloorToInt(recruit.GetFinalStat("maxhp"));
        recruit.CurrMP = Mathf.FloorToInt(recruit.GetFinalStat("maxmp"));
    }

    /// <summary>
    /// Calls UnlockJob for every pair of unlocked job and member. Empty ids and null members are
    /// skipped.
    /// </summary>
    private static void ApplyJobSharing(List<PartyMember> members, HashSet<string> unlockedJobs)
    {
        if (members == null || unlockedJobs == null)
        {
            return;
        }

        foreach (string jobId in unlockedJobs)
        {
            if (string.IsNullOrEmpty(jobId))
            {
                continue;
            }

            foreach (var member in members)
            {
                member?.UnlockJob(jobId, false);
            }
        }
    }

    /// <summary>
    /// Pads under-skilled members with random sigils until the header has granted at least
    /// (current job level - 1) skills — one skill per job level above the first.
    /// </summary>
    private static void FinalizeParty(List<PartyMember> members)
    {
        if (members == null)
        {
            return;
        }

        for (int i = 0; i < members.Count; i++)
        {
            PartyMember member = members[i];
            if (member == null)
            {
                continue;
            }

            // Columns are rewritten to match list order.
            member.Position.Column = i;
            EnsureMinimumRandomSigils(member);
            member.RecalculateDerivedStats();
            member.CurrHP = Mathf.FloorToInt(member.GetFinalStat("maxhp"));
            member.CurrMP = Mathf.FloorToInt(member.GetFinalStat("maxmp"));
        }
    }

    /// <summary>
    /// The passive table is checked first, so an id found in both tables is learned only as a
    /// passive. An id found in neither table is ignored.
    /// </summary>
    private static void LearnSigil(PartyMember member, string sigilId)
    {
        if (string.IsNullOrEmpty(sigilId) || member == null)
        {
            return;
        }

        if (GameDatabase.Instance.GetPassive(sigilId) != null)
        {
            member.LearnPassive(sigilId);
        }
        else if (GameDatabase.Instance.GetAction(sigilId) != null)
        {
            member.LearnActive(sigilId);
        }
    }

    /// <summary>
    /// Makes one random draw for each job level gained, starting no lower than level 2. For
    /// example, previous 1 and new 4 draws for levels 2, 3 and 4, while previous 0 and new 1 draws
    /// nothing. Empty draws are skipped.
    /// </summary>
    private static void GrantRandomSigilsForLevels(PartyMember member, int previousLevel, int newLevel)
    {
        if (member?.currentJob == null)
        {
            return;
        }

        JobJson header = member.currentJob.GetHeader();
        if (header == null)
        {
            return;
        }

        previousLevel = Mathf.Max(0, previousLevel);
        // Guards against a new level below the previous one, which would otherwise make the loop
        // run backwards.
        newLevel = Mathf.Max(previousLevel, newLevel);

        for (int level = Mathf.Max(previousLevel + 1, 2); level <= newLevel; level++)
        {
            string sigilId = header.GetRandomSigils(member, 1).FirstOrDefault();
            if (!string.IsNullOrEmpty(sigilId))
            {
                LearnSigil(member, sigilId);
            }
        }
    }

    private static void EnsureMinimumRandomSigils(PartyMember member)
    {
        if (member?.currentJob == null)
        {
            return;
        }

        JobJson header = member.currentJob.GetHeader();
        if (header == null)
        {
            return;
        }

        // A job at level 1 or below needs no sigils.
        int jobLevel = Mathf.Max(1, member.currentJob.jobLevel);
        int minimumSigils = Mathf.Max(0, jobLevel - 1);
        if (minimumSigils <= 0)
        {
            return;
        }

        // Only sigils listed on this job's header count toward the minimum; sigils learned from
        // other jobs are ignored.
        var headerSigilIds = new HashSet<string>(
            (header.passives ?? Enumerable.Empty<string>())
                .Concat(header.actives ?? Enumerable.Empty<string>())
                .Select(id => id.ToLowerInvariant()),
            StringComparer.OrdinalIgnoreCase);

        int grantedCount = 0;
        foreach (var passive in member.GetAllLearnedPassives())
        {
            if (passive != null && !string.IsNullOrEmpty(passive.passiveId) && headerSigilIds.Contains(passive.passiveId))
            {
                grantedCount++;
            }
        }

        foreach (var active in member.GetAllLearnedActions())
        {
            if (active != null && !string.IsNullOrEmpty(active.actionId) && headerSigilIds.Contains(active.actionId))
            {
                grantedCount++;
            }
        }

        // For example, job level 5 needs 4 sigils; with 1 already counted, up to 3 more are drawn.
        // Drawing stops at the first empty result, and a negative shortfall skips the loop.
        int missing = minimumSigils - grantedCount;
        for (int i = 0; i < missing; i++)
        {
            string sigilId = header.GetRandomSigils(member, 1).FirstOrDefault();
            if (string.IsNullOrEmpty(sigilId))
            {
                break;
            }

            LearnSigil(member, sigilId);
        }
    }

    /// <summary>
    /// Fisher–Yates shuffle on the Job RNG stream; each step swaps position i with a random index
    /// from 0 through i.
    /// </summary>
    private static void ShuffleJobs(List<JobJson> jobs)
    {
        if (jobs == null)
        {
            return;
        }

        for (int i = jobs.Count - 1; i > 0; i--)
        {
            int swapIndex = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, i + 1);
            (jobs[i], jobs[swapIndex]) = (jobs[swapIndex], jobs[i]);
        }
    }

    /// <summary>
    /// Totals are raw per-fight rewards summed before distribution or hooks, and BattlesSimulated
    /// counts fights. The early exits report all three as zero.
    /// </summary>
    public readonly struct SimulationResult
    {
        public SimulationResult(Party party, int totalExp, int totalJp, int battlesSimulated)
        {
            Party = party;
            TotalExp = totalExp;
            TotalJp = totalJp;
            BattlesSimulated = battlesSimulated;
        }

        public Party Party { get; }
        public int TotalExp { get; }
        public int TotalJp { get; }
        public int BattlesSimulated { get; }
    }

    #endregion
}
