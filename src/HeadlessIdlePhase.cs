using System.Collections;

/// <summary>Between runs: nothing has been rolled yet, so the only move is to roll a run.</summary>
public sealed class HeadlessIdlePhase : AgentPhase, IFramelessPhase
{
    public override string Name => "title";

    public override State Probe()
    {
        // Ready only while no run exists.
        return HeadlessRun.Current != null ? State.Inactive : State.Ready;
    }

    public override void Build(AgentDecision d)
    {
        d.Body.Append("No run is going.\n");
        d.Prompt = "Start a run (or send new_run with a seed and ascension):";
        d.Add("New run (random seed)", r => StartRun(r.Arg("seed"), AgentRunControl.Ascension(r)));
    }

    /// <summary>Rolls (or replays, given a seed) a run.</summary>
    public static IEnumerator StartRun(string seed, int ascension)
    {
        // The live trace is marked abandoned before the new run replaces it.
        AgentTrace.Current?.RunAbandonedIfLive();
        // One frame is yielded when screens were cleared, so they are gone before the run starts.
        if (HeadlessRun.ClearScreens()) yield return null;
        // A blank or whitespace seed becomes null, which rolls a random run.
        HeadlessRun.Start(string.IsNullOrWhiteSpace(seed) ? null : seed, ascension);
        AgentTrace.Current?.RunStarted();
    }
}
