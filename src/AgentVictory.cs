/*
 * Drives an agent through two field-menu flows: the rewards after a won battle (pick a sigil, or
 * spend level-up stat points), and the job changes or stat spending done between battles. Each
 * phase reports through Probe whether its screen is live, settling or ready to act on. Signature
 * summarises what is on screen, and Build fills an AgentDecision with one option per action. Those
 * options carry coroutines that either click the real UI entries or fall back to AgentParty. The
 * static Build helpers take callbacks, so building the options stays apart from carrying them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

// The reward flow after a battle won: which sigil a member learns, and which
// core stat a point goes to.
public sealed class AgentRewardsPhase : AgentPhase
{
    private static FieldMenu Menu => BattleController.Instance?.fieldMenu;
    public override string Name
        => Menu != null && Menu.currentState == FieldMenu.FieldMenuState.PickSigil ? "sigil_pick" : "level_up";

    /// <summary>
    /// Set by Probe and reported through Waiting; it only describes the wait when Probe returns
    /// Settling.
    /// </summary>
    private string waiting;
    public override string Waiting => waiting;

    /// <summary>
    /// Reports Inactive until the battle is over and the victory flow is active on an enabled menu.
    /// It reports Settling while the menu animates, or while the sigil panel has no entries yet. It
    /// reports Ready for a sigil pick with entries, or for the Status level-up panel when the
    /// selected member has at least one unspent point. Otherwise it reports Inactive.
    /// </summary>
    public override State Probe()
    {
        var bc = BattleController.Instance;
        if (bc == null || bc.battleInProgress) return State.Inactive;
        var fm = bc.fieldMenu;
        if (fm == null || !fm.isActiveAndEnabled || !fm.IsVictoryFlowActive) return State.Inactive;
        if (fm.IsAnimating) { waiting = "the menu is sliding"; return State.Settling; }
        waiting = "the sigil choices aren't built";
        if (fm.currentState == FieldMenu.FieldMenuState.PickSigil)
            return SigilEntries(fm).Count > 0 ? State.Ready : State.Settling;
        return fm.IsLevelUpPanelActive && fm.currentState == FieldMenu.FieldMenuState.Status
               && fm.GetSelectedEntry()?.partyMember?.UnspentStatPoints is > 0
            ? State.Ready : State.Inactive;
    }

    // The dictionary's keys are the offers.
    public override string Signature
    {
        get
        {
            var fm = Menu;
            var m = fm.GetSelectedEntry()?.partyMember;
            // Joins the menu state, member, point count and sigil ids, so spending a point or
            // rerolling the choices yields a new signature.
            return $"{fm.currentState}|{m?.Name}|{m?.UnspentStatPoints}|"
                   + string.Join(",", SigilEntries(fm).Keys);
        }
    }

    /// <summary>
    /// Reads the panel's private sigilEntries dictionary by reflection. When that read returns null
    /// it falls back to an empty dictionary, so callers can use Count and Keys without a null
    /// check.
    /// </summary>
    static Dictionary<string, SigilEntry> SigilEntries(FieldMenu fm)
        => AgentReflect.Field<Dictionary<string, SigilEntry>>(fm.GetPanel<SigilPanel>(FieldMenu.FieldMenuState.PickSigil),
                                                              "sigilEntries") ?? new Dictionary<string, SigilEntry>();

    public override void Build(AgentDecision d)
    {
        var fm = Menu; var m = fm.GetSelectedEntry()?.partyMember;
        // The run line goes into the decision before the phase's own options, and the info
        // commands are added after them.
        AgentCommands.AppendRun(d, false, false);
        if (fm.currentState == FieldMenu.FieldMenuState.PickSigil)
        {
            var entries = SigilEntries(fm);
            var panel = fm.GetPanel<SigilPanel>(FieldMenu.FieldMenuState.PickSigil);
            // The reroll entry is optional; with none, no reroll callback is passed and no reroll
            // option is offered.
            var reroll = AgentReflect.Field<SigilEntry>(panel, "rerollEntry");
            BuildSigilPick(d, m, entries.Keys.ToList(),
                (id, note) => Click(entries[id], note),
                reroll != null ? (System.Func<IEnumerator>)(() => Click(reroll, "Rerolled the sigil choices")) : null);
        }
        else
        {
            BuildStatPoints(d, m, (key, r) => SpendRow(fm, m, key, r), () => KeepPoints(m));
        }
        AgentCommands.AddInfoCommands(d);
    }

    public static void BuildSigilPick(AgentDecision d, PartyMember m, IReadOnlyList<string> sigils,
                                      Func<string, string, IEnumerator> pick, Func<IEnumerator> reroll)
    {
        d.Body.Append(m?.Name).Append(" reached ").Append(AgentDescribe.JobName(m)).Append(" and learns one sigil.\n");
        if (m != null)
            d.State["pick"] = new JObject { ["name"] = m.Name, ["job"] = m.currentJob?.jobId,
                                            ["jobLevel"] = m.currentJob?.jobLevel ?? 0, ["level"] = m.Level };
        d.Prompt = "Choose a sigil to learn:";
        foreach (var sigil in sigils)
        {
            // The passive lookup decides the kind. An id with a passive definition is described as
            // a passive, and any other id is described as an ability.
            var passive = GameDatabase.Instance.GetPassive(sigil);
            var text = passive != null
                ? "Passive " + AgentDescribe.PassiveText(new PassiveInstance { passiveId = sigil })
                : "Ability " + AgentDescribe.AbilityText(GameDatabase.Instance.GetAction(sigil), m);
            // The lambda captures this iteration's sigil id, which is later passed back to pick to
            // find the matching entry.
            var keep = sigil;
            d.Add(text, r => pick(keep, m?.Name + " learned " + AgentDescribe.Plain(text)),
                data: new JObject { ["sigil"] = sigil, ["type"] = passive != null ? "passive" : "active" });
        }
        if (reroll != null)
        {
            // The charge count is read while the options are built, so the label shows the count
            // at that moment.
            int charges = ExpeditionState.Instance.GetCounter("sigil_reroll_charges");
            d.Add($"Reroll the choices (Fixed Dice, {charges} left)", r => reroll());
        }
    }

    /// <summary>
    /// Logs the note first, then clicks the entry. Because it yields nothing, the coroutine ends in
    /// the same step.
    /// </summary>
    static IEnumerator Click(SigilEntry entry, string note)
    {
        AgentLog.Note(note);
        entry.OnPointerClick(AgentReflect.LeftClick());
        yield break;
    }

    public static void BuildStatPoints(AgentDecision d, PartyMember m,
                                       Func<string, AgentApplyResult, IEnumerator> spend, Func<IEnumerator> keep)
    {
        d.State["pick"] = new JObject { ["name"] = m.Name, ["job"] = m.currentJob?.jobId,
                                        ["jobLevel"] = m.currentJob?.jobLevel ?? 0, ["level"] = m.Level };
        d.Body.Append(m.Name).Append(" leveled up to ").Append(m.Level)
         .Append(" with ").Append(m.UnspentStatPoints).Append(" stat point(s) to spend.\n")
         .Append(AgentDescribe.MemberSheet(m));
        d.Prompt = "Spend a point (args count=N spends several):";
        // One option per core stat. "no points left" takes priority over "at its limit". For
        // example, a stat at 10 with max 10 gets "at its limit" only while points remain; with 0
        // points every row says "no points left".
        foreach (var def in GameDatabase.Instance.CoreStatDb.All)
        {
            string key = def.id;
            float before = m.GetBaseStat(key);
            var flavour = AgentDescribe.Plain(def.description);
            d.Add($"+1 {def.longName ?? def.displayName} ({AgentDescribe.N(before)})",
                  r => spend(key, r), flavour,
                  m.UnspentStatPoints <= 0 ? "no points left" : before >= def.max ? "at its limit" : null,
                  new JObject { ["stat"] = key });
        }
        // The points can stay banked for later.
        d.Add("Keep the rest for later", r => keep());
    }

    // A row the CoreStatsPanel didn't draw still spends, through AgentParty.
    static IEnumerator SpendRow(FieldMenu fm, PartyMember m, string key, AgentApplyResult r)
    {
        // The count argument is clamped to between 1 and the unspent points. For example, count=5
        // with 3 points spends 3, and count=0 or a missing or non-numeric value spends 1. With 0
        // points the bound is 1, but the loop does not run at all.
        int n = int.TryParse(r.Arg("count"), out var c) ? Mathf.Clamp(c, 1, Mathf.Max(1, m.UnspentStatPoints)) : 1;
        var before = m.GetBaseStat(key);
        for (int i = 0; i < n && m.UnspentStatPoints > 0; i++)
        {
            // The panel and its row are looked up again on each pass rather than kept from an
            // earlier click.
            var panel = fm.GetPanel<CoreStatsPanel>(FieldMenu.FieldMenuState.Status);
            var entry = panel?.GetHoverTargets().OfType<CoreStatEntry>()
                              .FirstOrDefault(e => e != null && string.Equals(e.BaseStatKey, key,
                                                                              StringComparison.OrdinalIgnoreCase));
            int unspent = m.UnspentStatPoints;
            if (entry != null) entry.OnPointerClick(AgentReflect.LeftClick());
            else AgentParty.SpendStatPoint(m, key);
            // If the point count did not drop, the spend had no effect. The loop stops and fails,
            // and points already spent in earlier passes stay spent.
            if (m.UnspentStatPoints == unspent) { r.Fail(key + " won't go higher"); yield break; }
            // Waits one frame between points, before the next lookup.
            yield return null;
        }
        AgentLog.Note(m.Name + ": " + key + " " + AgentDescribe.N(before) + " -> " + AgentDescribe.N(m.GetBaseStat(key)));
    }

    static IEnumerator KeepPoints(PartyMember m)
    {
        AgentLog.Note($"{m.Name} kept {m.UnspentStatPoints} stat point(s) for later");
        // Ends the victory flow with the remaining points left unspent on the member.
        BattleController.Instance.PostVictoryFlow();
        yield break;
    }
}

// Job changes at the inn, and stat points spent between battles, on the field menu.
public sealed class AgentFieldSessionPhase : AgentPhase
{
    public override string Name => FieldMenu.Instance != null && FieldMenu.Instance.IsJobSwitchSession
                                   ? "job_change" : "stat_points";

    /// <summary>
    /// Reports Inactive unless the menu is active in the hierarchy and either a job-switch or a
    /// stat-allocation session is open. While the menu animates or no entry is selected, it reports
    /// Settling.
    /// </summary>
    public override State Probe()
    {
        var fm = FieldMenu.Instance;
        if (fm == null || !fm.gameObject.activeInHierarchy
            || (!fm.IsJobSwitchSession && !fm.IsStatAllocationSession))
            return State.Inactive;
        return fm.IsAnimating || fm.GetSelectedEntry() == null ? State.Settling : State.Ready;
    }

    public override string Signature
    {
        get
        {
            var m = FieldMenu.Instance.GetSelectedEntry()?.partyMember;
            // Includes every member's current job id, so a completed job change alters the
            // signature even when the selected member stays the same.
            return $"{Name}|{m?.Name}|{m?.UnspentStatPoints}|"
                   + string.Join(",", AgentParty.Members.Select(x => x.currentJob?.jobId));
        }
    }

    public override void Build(AgentDecision d)
    {
        var fm = FieldMenu.Instance;
        BuildSession(d, fm.IsJobSwitchSession, fm.GetSelectedEntry()?.partyMember,
            (m, job, r) => ChangeJob(fm, m, job, r), (m, key, r) => Spend(fm, m, key, r), () => CloseMenu(fm));
    }

    /// <summary>
    /// A job-switch session always builds the job options, and any other session builds the stat
    /// options for statMember. Either way, close is the finishing option.
    /// </summary>
    public static void BuildSession(AgentDecision d, bool jobSwitch, PartyMember statMember,
                                    Func<PartyMember, JobInstance, AgentApplyResult, IEnumerator> changeJob,
                                    Func<PartyMember, string, AgentApplyResult, IEnumerator> spend,
                                    Func<IEnumerator> close)
    {
        AgentCommands.AppendRun(d, false, false);
        if (jobSwitch)
            BuildJobChange(d, changeJob, close);
        else
            BuildStatPoints(d, statMember, spend, close);
        AgentCommands.AddInfoCommands(d);
    }

    // One option per job a member could switch to, with its job level.
    static void BuildJobChange(AgentDecision d, Func<PartyMember, JobInstance, AgentApplyResult, IEnumerator> changeJob,
                               Func<IEnumerator> close)
    {
        d.Body.Append("The inn: anyone may change job. Each job keeps its own level; "
                      + "learned sigils stay with the member.\n");
        d.Prompt = "Change a job, or finish:";
        foreach (var m in AgentParty.Members)
            foreach (var job in m.AvailableJobs)
            {
                // Skips null jobs and the member's current job, so only real switches are offered.
                if (job == null || job.jobId == m.currentJob?.jobId) continue;
                bool mastered = JobMastery.IsClosed(job);
                var member = m; var target = job;
                d.Add($"{m.Name}: {AgentDescribe.JobName(m)} -> {job.GetDisplayName()} JL{job.jobLevel}",
                      r => changeJob(member, target, r),
                      note: mastered ? "mastered (closed for good)" : null,
                      data: new JObject
                      {
                          ["member"] = m.Name, ["job"] = job.jobId, ["jobLevel"] = job.jobLevel,
                          ["pool"] = new JArray((job.GetHeader()?.passives ?? new List<string>())
                                                .Concat(job.GetHeader()?.actives ?? new List<string>())),
                      });
            }
        d.Add("Done changing jobs", r => close());
    }

    static IEnumerator ChangeJob(FieldMenu fm, PartyMember m, JobInstance job, AgentApplyResult r)
    {
        // The job is applied through the selected member, so the menu first selects m. It then
        // waits up to 300 frames until the animation stops and m is selected, and carries on after
        // that limit even if neither happened.
        if (fm.GetSelectedEntry()?.partyMember != m)
        {
            fm.EmulateClickPartyMember(m);
            for (int i = 0; i < 300 && (fm.IsAnimating || fm.GetSelectedEntry()?.partyMember != m); i++) yield return null;
        }
        var from = AgentDescribe.JobName(m);
        fm.OnJobSelected(job);
        // Success is judged by the member's current job afterwards. If it is unchanged, the
        // coroutine fails without recalculating or logging.
        if (m.currentJob?.jobId != job.jobId) { r.Fail(m.Name + " can't take up " + job.GetDisplayName()); yield break; }
        // Derived stats are recalculated only after the new job is confirmed.
        m.RecalculateDerivedStats();
        AgentLog.Note(m.Name + ": " + from + " -> " + AgentDescribe.JobName(m));
    }

    static void BuildStatPoints(AgentDecision d, PartyMember m,
                                Func<PartyMember, string, AgentApplyResult, IEnumerator> spend, Func<IEnumerator> close)
    {
        d.State["pick"] = new JObject { ["name"] = m.Name, ["job"] = m.currentJob?.jobId,
                                        ["jobLevel"] = m.currentJob?.jobLevel ?? 0, ["level"] = m.Level };
        d.Body.Append(m.Name).Append(" has ").Append(m.UnspentStatPoints).Append(" stat point(s) to spend.\n")
         .Append(AgentDescribe.MemberSheet(m));
        d.Prompt = "Spend a point (args count=N spends several):";
        foreach (var def in GameDatabase.Instance.CoreStatDb.All)
        {
            string key = def.id;
            float before = m.GetBaseStat(key);
            d.Add($"+1 {def.longName ?? def.displayName} ({AgentDescribe.N(before)})", r => spend(m, key, r),
                  AgentDescribe.Plain(def.description),
                  m.UnspentStatPoints <= 0 ? "no points left" : before >= def.max ? "at its limit" : null,
                  new JObject { ["stat"] = key });
        }
        // The finishing option carries a note while any point is still unspent.
        d.Add("Done", r => close(), note: m.UnspentStatPoints > 0 ? "spend every point first" : null);
    }

    // A row the CoreStatsPanel didn't draw still spends, through AgentParty.
    static IEnumerator Spend(FieldMenu fm, PartyMember m, string key, AgentApplyResult r)
    {
        // Same clamping as the victory version: the count is between 1 and the unspent points, and
        // defaults to 1.
        int n = int.TryParse(r.Arg("count"), out var c) ? Mathf.Clamp(c, 1, Mathf.Max(1, m.UnspentStatPoints)) : 1;
        var before = m.GetBaseStat(key);
        for (int i = 0; i < n && m.UnspentStatPoints > 0; i++)
        {
            var panel = fm.GetPanel<CoreStatsPanel>(FieldMenu.FieldMenuState.Status);
            var entry = panel?.GetHoverTargets().OfType<CoreStatEntry>()
                              .FirstOrDefault(e => e != null && string.Equals(e.BaseStatKey, key,
                                                                              StringComparison.OrdinalIgnoreCase));
            int unspent = m.UnspentStatPoints;
            if (entry != null) entry.OnPointerClick(AgentReflect.LeftClick());
            else AgentParty.SpendStatPoint(m, key);
            // An unchanged point count means the stat took no point. The remaining count is
            // abandoned, but earlier points are kept.
            if (m.UnspentStatPoints == unspent) { r.Fail(key + " won't go higher"); yield break; }
            yield return null;
        }
        AgentLog.Note(m.Name + ": " + key + " " + AgentDescribe.N(before) + " -> " + AgentDescribe.N(m.GetBaseStat(key)));
    }

    /// <summary>
    /// Closes the field menu and ends at once.
    /// </summary>
    static IEnumerator CloseMenu(FieldMenu fm) { fm.Close(); yield break; }
}
