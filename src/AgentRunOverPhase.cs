/*
 * Becomes ready while the game-over window shows. It reports the end of the run to the trace,
 * summarises the run, and offers a new run or a retry of the same seed. Both choices start through
 * startRun, which defaults to AgentRunControl.StartRun.
 */
using System;
using System.Collections;
using UnityEngine;

public sealed class AgentRunOverPhase : AgentPhase
{
    readonly AgentTrace trace;
    readonly Func<string, int, IEnumerator> startRun;

    public AgentRunOverPhase(AgentTrace trace, Func<string, int, IEnumerator> startRun = null)
    {
        this.trace = trace;
        this.startRun = startRun ?? AgentRunControl.StartRun;
    }

    public override string Name => GameOverWindow.IsVictory ? "run_won" : "game_over";

    public override State Probe() => GameOverWindow.IsShowing ? State.Ready : State.Inactive;

    public override void Build(AgentDecision d) => BuildChoice(d, trace, GameOverWindow.IsVictory, startRun);

    public static void BuildChoice(AgentDecision d, AgentTrace trace, bool won, Func<string, int, IEnumerator> startRun)
    {
        var run = ExpeditionState.Instance;
        // RunEnded is called each time this choice is built.
        trace.RunEnded(won);

        d.Body.Append(won ? "RUN WON. " : "THE PARTY FELL. ")
              .Append(string.Format("Reached act {0}, floor {1}, {2} battles won, seed {3}, ascension {4}.\n",
                  run?.CurrentAct, run?.currentFloorNumber, run?.BattlesCompleted, run?.seed, run?.AscensionLevel));

        AgentCommands.AppendRun(d, false, true);
        d.Prompt = "The run is over:";

        string seed = run?.seed;
        int ascension = run?.AscensionLevel ?? 0;

        // Without an ascension argument, the new run keeps the ended run's ascension, or 0 when
        // there is no run state. The retry reuses the captured seed and ascension.
        d.Add("New run (random seed)", r => startRun(r.Arg("seed"), r.Arg("ascension") != null ? AgentRunControl.Ascension(r) : ascension));
        d.Add("Retry this seed (" + seed + ")", r => startRun(seed, ascension));
    }
}
