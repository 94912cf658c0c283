/*
 * Drives the party menu an event opens, either the stat-point screen or the job switch, through
 * agent decisions. The session is read fresh from the current run's event on each call and counts
 * only while the run is at an event with an open, unclosed menu. Job changes and stat spends raise
 * the session's Changes count, which is part of the signature, so each step yields a new decision;
 * closing the session lets the event's waiting routine go on.
 */
using System.Collections;
using UnityEngine;

/// <summary>On the stat-point menu or the job switch an event offered: the member's points spent
/// here, the class changed here, the menu closed when the event is done with it.</summary>
public sealed class HeadlessFieldSessionPhase : AgentPhase, IFramelessPhase
{
    private static HeadlessEvent.PartySession Session
        => HeadlessRun.Current?.At == HeadlessRun.Stage.Event ? HeadlessRun.Current.Event?.PartyMenu : null;

    public override string Name => Session?.JobSwitch == true ? "job_change" : "stat_points";

    public override State Probe()
    {
        var s = Session;
        return s == null || s.Closed ? State.Inactive : State.Ready;
    }

    public override string Signature
    {
        get
        {
            var s = Session;
            return $"{Name}|{s.Selected?.Name}|{s.Selected?.UnspentStatPoints}|{s.Changes}";
        }
    }

    public override void Build(AgentDecision d)
    {
        var s = Session;
        AgentFieldSessionPhase.BuildSession(d, s.JobSwitch, s.StatMember,
            (m, job, r) => ChangeJob(s, m, job, r),
            (m, key, r) => Spend(s, m, key, r),
            () => Close(s));
    }

    private static IEnumerator ChangeJob(HeadlessEvent.PartySession s, PartyMember m, JobInstance job, AgentApplyResult r)
    {
        if (s.Selected != m) { s.Selected = m; m.RecalculateDerivedStats(); }
        var was = AgentDescribe.JobName(m);
        PartyRules.ChangeJob(m, job, true);
        // The result of PartyRules.ChangeJob isn't used, so success is judged by whether the
        // member's current job id now matches the one asked for.
        if (m.currentJob?.jobId != job.jobId)
        {
            r.Fail(m.Name + " can't take up " + job.GetDisplayName());
            yield break;
        }

        m.RecalculateDerivedStats();
        s.Changes++;
        AgentLog.Note($"{m.Name}: {was} -> {AgentDescribe.JobName(m)}");
    }

    private static IEnumerator Spend(HeadlessEvent.PartySession s, PartyMember m, string key, AgentApplyResult r)
    {
        // The count defaults to 1 and is clamped between 1 and the unspent points; with 5 unspent
        // and a count of 9, the loop runs 5 times.
        int count = int.TryParse(r.Arg("count"), out var n) ? Mathf.Clamp(n, 1, Mathf.Max(1, m.UnspentStatPoints)) : 1;
        float before = m.GetBaseStat(key);
        for (int i = 0; i < count && m.UnspentStatPoints > 0; i++)
        {
            int points = m.UnspentStatPoints;
            PartyRules.SpendStatPoint(m, key);
            s.Changes++;
            // An unchanged point total means the spend was refused; Changes has already risen, so
            // the refusal still redraws.
            if (m.UnspentStatPoints == points) { r.Fail(key + " won't go higher"); yield break; }
        }

        AgentLog.Note($"{m.Name}: {key} {AgentDescribe.N(before)} -> {AgentDescribe.N(m.GetBaseStat(key))}");
    }

    private static IEnumerator Close(HeadlessEvent.PartySession s)
    {
        s.Close();
        yield break;
    }
}
