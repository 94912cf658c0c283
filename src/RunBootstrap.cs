using System.Collections;
using UnityEngine;
using System.Linq;

public static class RunBootstrap
{
    /// Generate a fresh random run state: leader job + sigil, etc.
    /// When countRun is true the run is counted on the profile and in the run history.
    public static void NewRun(bool countRun)
    {
        if (ExpeditionState.Instance != null)
        {
            // Clear any state left over from a previous run.
            ExpeditionState.Instance.ResetRunState();
        }

        var allJobs = new System.Collections.Generic.List<JobJson>(GameDatabase.Instance.GetAll<JobJson>());
        var geoJob = MetaProgression.PickLeaderJob(allJobs);

        var lead = PartyMemberGenerator.CreatePartyMemberWithDefaultStats(geoJob.id, MetaProgression.TutorialLeaderPersonality, null);

        // The leader starts with JP just short of job level 3.
        int startJp = LuaLevelingRules.GetJpForLevel(lead, 3);
        // For example, if level 3 needs 100 JP the leader starts with 95, and the job level is
        // then derived from that.
        lead.currentJob.jobPoints = startJp - 5;
        lead.currentJob.jobLevel = LuaLevelingRules.GetJlvlForJp(lead, lead.currentJob.jobPoints);

        // A fixed tutorial sigil takes priority; otherwise one random sigil is picked that passes
        // the filter.
        var germSigil = (MetaProgression.TutorialLeaderSigil ?? geoJob.GetRandomSigils(lead, 1, id =>
        {
            // Filter out any pick flagged disableLearnStart.
            var p2 = GameDatabase.Instance.GetPassive(id);
            if (p2 != null && p2.Json.disableLearnStart) return false;
            var a2 = GameDatabase.Instance.GetAction(id);
            if (a2 != null && a2.Json.disableLearnStart) return false;
            return true;
        }).FirstOrDefault());
        // A sigil id is checked as a passive first, then as an action; one matching neither is
        // ignored.
        if (!string.IsNullOrEmpty(germSigil))
        {
            if (GameDatabase.Instance.GetPassive(germSigil) != null)
                lead.LearnPassive(germSigil);
            else if (GameDatabase.Instance.GetAction(germSigil) != null)
                lead.LearnActive(germSigil);
        }

        // Stats are initialised after the sigil and before innate passives, so the max HP and MP
        // read below include both.
        lead.InitializeStats();
        InnatePassiveUtils.GrantInnatePassives(lead);

        // The leader starts with full HP and MP (floored).
        float maxHp = lead.GetFinalStat("maxhp");
        float maxMp = lead.GetFinalStat("maxmp");
        lead.CurrHP = Mathf.FloorToInt(maxHp);
        lead.CurrMP = Mathf.FloorToInt(maxMp);

        // The run starts with the leader alone in a fresh party.
        ExpeditionState.Instance.party = new Party { PartyMembers = new System.Collections.Generic.List<PartyMember>() };
        // The starting JP counts as already awarded.
        ExpeditionState.Instance.TotalJpAwarded = lead.currentJob.jobPoints;
        ExpeditionState.Instance.AddPartyMember(lead);
        ExpeditionState.Instance.SyncJobsAcrossParty();

        // Grant the items configured under generalBalance.startingItems.
        var startingItems = MasterSettings.Instance?.gameBalance?.generalBalance?.startingItems;
        if (startingItems != null)
            foreach (var kvp in startingItems)
                if (kvp.Value > 0) ExpeditionState.Instance.Inventory.Add(kvp.Key, kvp.Value);

        if (countRun)
        {
            // Profile-wide run tally.
            ProfileService.NotifyRunStarted();
            // Recorded onto the run history entry.
            RunHistory.BeginRun();
        }
    }

    // Open the field menu so the player lands directly on the leader's jobs panel.
    public static System.Collections.IEnumerator OpenFieldMenuOnLeader()
    {
        yield return StoryInterludes.RunStart();
        var member = ExpeditionState.Instance?.party?.PartyMembers?.FirstOrDefault();
        FieldMenu menu = null;
        // Waits a frame at a time until a field menu exists, including an inactive one.
        while (menu == null)
        {
            menu = FieldMenu.Instance ?? UnityEngine.Object.FindObjectOfType<FieldMenu>(true);
            yield return null;
        }
        if (FieldMenu.Instance == null) FieldMenu.Instance = menu;
        menu.Open();
        // Waits one frame after Open before clicking the party member.
        yield return null;
        if (member != null)
        {
            menu.EmulateClickPartyMember(member);
            menu.OnMenuStateRequested(FieldMenu.FieldMenuState.Jobs, true);
        }
        TutorialTips.OnRunStartMenu();
    }
}
