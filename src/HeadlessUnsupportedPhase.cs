/// <summary>The run has met something the head can't play yet: it says what and suggests starting
/// a new run.</summary>
public sealed class HeadlessUnsupportedPhase : AgentPhase, IFramelessPhase
{
    public override string Name => "unsupported";

    public override State Probe()
    {
        return HeadlessRun.Current?.At == HeadlessRun.Stage.Unsupported ? State.Ready : State.Inactive;
    }

    public override string Signature => HeadlessRun.Current.Reached;

    public override void Build(AgentDecision d)
    {
        d.Body.Append("The headless run reached ").Append(HeadlessRun.Current.Reached)
            .Append(", which it can't play yet (docs/headless_run.md).\n");
        d.Prompt = "Nothing to choose: start a new run.";
    }
}
