/*
 * Turns the open headless event's current prompt into an agent decision and hands the picked index
 * back to that event. Probe reports Settling while the event has no entries up, which is the gap
 * between a taken option and the next prompt its rules present.
 */
using System.Collections;

/// <summary>On an event: the options it offered, taken by what offered them.</summary>
public sealed class HeadlessEventPhase : AgentPhase, IFramelessPhase
{
    public override string Name => "event";

    public override State Probe()
    {
        var run = HeadlessRun.Current;
        if (run?.At != HeadlessRun.Stage.Event || run.Event == null) return State.Inactive;
        // Entries are cleared when an option is taken and set again by the next prompt.
        return run.Event.Entries == null ? State.Settling : State.Ready;
    }

    public override string Waiting => "the event's rules playing on";

    /// <summary>Which event, on which pick: a second prompt of the same event redraws.</summary>
    public override string Signature
    {
        get
        {
            var ev = HeadlessRun.Current.Event;
            return $"{ev.Id}|{ev.Picks}";
        }
    }

    public override void Build(AgentDecision d)
    {
        var ev = HeadlessRun.Current.Event;
        AgentEventPhase.BuildChoice(d, ev.Id, ev.Text, ev.Entries, (index, label, r) => Choose(ev, index, label, r));
    }

    private static IEnumerator Choose(HeadlessEvent ev, int index, string label, AgentApplyResult r)
    {
        if (ev.Entries == null || index < 0 || index >= ev.Entries.Count)
        {
            // The index is zero-based; the message shows it one-based.
            r.Fail($"option {index + 1} isn't up");
            yield break;
        }

        AgentLog.Note($"Chose \"{AgentDescribe.Plain(label)}\"");
        ev.Choose(index);
        yield break;
    }
}
