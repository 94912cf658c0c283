/*
 * Plays the post-fight rewards of the run's victory as agent decisions: a sigil pick or stat-point
 * spending for one member at a time. The victory is read only during the fight stage, and the
 * phase stays inactive while the victory awaits its continue, has no member, or has nothing left
 * at its step (no sigils, or no unspent points). The signature mixes step, member, remaining
 * points and the victory's pick count, so each answered question redraws.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>Sigil picks and stat points, as the run's victory plays them, one question at a time.</summary>
public sealed class HeadlessRewardsPhase : AgentPhase, IFramelessPhase
{
    private static HeadlessVictory Victory =>
        HeadlessRun.Current?.At == HeadlessRun.Stage.Fight ? HeadlessRun.Current.Victory : null;

    public override string Name => Victory?.At == HeadlessVictory.Step.SigilPick ? "sigil_pick" : "level_up";

    public override State Probe()
    {
        var v = Victory;
        if (v == null || v.AwaitingContinue || v.Member == null) return State.Inactive;
        if (v.At == HeadlessVictory.Step.SigilPick)
            return v.Sigils.Count > 0 ? State.Ready : State.Inactive;
        if (v.At == HeadlessVictory.Step.StatPoints)
            return v.Member.UnspentStatPoints > 0 ? State.Ready : State.Inactive;
        return State.Inactive;
    }

    public override string Signature
    {
        get
        {
            var v = Victory;
            return $"{v.At}|{v.Member?.Name}|{v.Member?.UnspentStatPoints}|{v.Picks}";
        }
    }

    public override void Build(AgentDecision d)
    {
        var v = Victory;
        var member = v.Member;
        AgentCommands.AppendRun(d, false, false);
        // Sigil ids are deduplicated for the listing, Learn takes the first offered sigil with the
        // chosen id, and the reroll command is offered only when the victory shows a reroll.
        if (v.At == HeadlessVictory.Step.SigilPick)
            AgentRewardsPhase.BuildSigilPick(d, member, v.Sigils.Select(s => s.SigilId).Distinct().ToList(),
                (id, note) => Learn(v, id, note), v.RerollShown ? () => Reroll(v) : null);
        else
            AgentRewardsPhase.BuildStatPoints(d, member, (key, r) => Spend(v, member, key, r), () => Keep(v, member));
        AgentCommands.AddInfoCommands(d);
    }

    private static IEnumerator Learn(HeadlessVictory v, string id, string note)
    {
        AgentLog.Note(note);
        v.Learn(v.Sigils.FirstOrDefault(s => s.SigilId == id));
        yield break;
    }

    private static IEnumerator Reroll(HeadlessVictory v)
    {
        AgentLog.Note("Rerolled the sigil choices");
        v.Reroll();
        yield break;
    }

    private static IEnumerator Spend(HeadlessVictory v, PartyMember m, string key, AgentApplyResult r)
    {
        // The count is clamped between 1 and the unspent points, and the loop also stops early
        // once points run out or the victory's Spend refuses.
        int count = int.TryParse(r.Arg("count"), out var n) ? Mathf.Clamp(n, 1, Mathf.Max(1, m.UnspentStatPoints)) : 1;
        float before = m.GetBaseStat(key);
        for (int i = 0; i < count && m.UnspentStatPoints > 0; i++)
        {
            if (!v.Spend(key)) { r.Fail(key + " won't go higher"); yield break; }
        }
        AgentLog.Note($"{m.Name}: {key} {AgentDescribe.N(before)} -> {AgentDescribe.N(m.GetBaseStat(key))}");
    }

    private static IEnumerator Keep(HeadlessVictory v, PartyMember m)
    {
        AgentLog.Note($"{m.Name} kept {m.UnspentStatPoints} stat point(s) for later");
        v.KeepPoints();
        yield break;
    }
}
