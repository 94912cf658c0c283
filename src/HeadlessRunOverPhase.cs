/// <summary>The run is over, and the one thing left to do is start the next one.</summary>
public sealed class HeadlessRunOverPhase : AgentPhase, IFramelessPhase
{
    private readonly AgentTrace trace;

    public HeadlessRunOverPhase(AgentTrace trace)
    {
        this.trace = trace;
    }

    public override string Name => HeadlessRun.Current?.Won == true ? "run_won" : "game_over";

    public override State Probe()
    {
        return HeadlessRun.Current?.At == HeadlessRun.Stage.Over ? State.Ready : State.Inactive;
    }

    /// <summary>
    /// The signature is where the run ended, so a different ending redraws.
    /// </summary>
    public override string Signature => HeadlessRun.Current.Reached;

    public override void Build(AgentDecision d)
    {
        // StartRun is passed in so the run-over choice can roll the next run directly.
        AgentRunOverPhase.BuildChoice(d, trace, HeadlessRun.Current.Won, HeadlessIdlePhase.StartRun);
    }
}
