/*
 * Offers the run's recruit cards as an agent choice and recruits the picked index on the run. The
 * signature is the cards' names joined by commas, so a new set of cards makes a new decision.
 */
using System.Collections;
using System.Linq;

/// <summary>A new ally is on offer to recruit.</summary>
public sealed class HeadlessRecruitPhase : AgentPhase, IFramelessPhase
{
    public override string Name => "recruit";

    public override State Probe()
    {
        return HeadlessRun.Current?.At == HeadlessRun.Stage.Recruit ? State.Ready : State.Inactive;
    }

    public override string Signature => string.Join(",", HeadlessRun.Current.RecruitCards.Select(m => m.Name));

    public override void Build(AgentDecision d)
    {
        var run = HeadlessRun.Current;
        var cards = run.RecruitCards;
        AgentRecruitPhase.BuildChoice(d, cards, index => Accept(run, cards[index].Name, index));
    }

    private static IEnumerator Accept(HeadlessRun run, string name, int index)
    {
        AgentLog.Note($"Recruited {name}");
        run.Recruit(index);
        yield break;
    }
}
