/*
 * Presses the victory page's continue automatically during the fight stage, with no decision
 * built. Once a victory object exists it follows that object's flag; before then it waits until
 * the battle has ended and the headless battle HUD shows its victory screen.
 */
using System.Collections;
using UnityEngine;

/// <summary>Advances the victory page, which waits on its CONTINUE.</summary>
public sealed class HeadlessVictoryPhase : AgentPhase
{
    public override string Name => "auto";
    public override string Waiting => "the victory's CONTINUE";

    public override State Probe()
    {
        var run = HeadlessRun.Current;
        if (run == null || run.At != HeadlessRun.Stage.Fight) return State.Inactive;
        if (run.Victory != null)
            return run.Victory.AwaitingContinue ? State.Auto : State.Inactive;
        var bc = BattleController.Instance;
        var hud = HeadlessBattleHud.Instance;
        return bc != null && !bc.battleInProgress && hud != null && hud.IsVictoryScreenShowing
            ? State.Auto : State.Inactive;
    }

    public override IEnumerator Advance()
    {
        HeadlessRun.Current.ContinueVictory();
        yield break;
    }

    public override void Build(AgentDecision d)
    {
    }
}
