/*
 * Handles the title screen. The phase is active only while the title is in front and the map is
 * not open, and it settles while a run launches or until a StartScreen exists.
 */
using UnityEngine;

public sealed class AgentTitlePhase : AgentPhase
{
    public override string Name => "title";
    public override string Waiting => waiting;
    string waiting;

    public override State Probe()
    {
        if (ScreenHost.Exists && ScreenHost.IsFront(GameScreen.Title) && !ScreenHost.IsOpen(GameScreen.Map))
        {
            if (AgentRunControl.Launching) { waiting = "a run is launching (" + ScreenHost.Describe() + ")"; return State.Settling; }

            waiting = "the title screen isn't up";
            return Object.FindAnyObjectByType<StartScreen>() != null? State.Ready : State.Settling;
        }
        return State.Inactive;
    }

    public override void Build(AgentDecision d)
    {
        d.Body.Append("The title screen. No run is going.\n");
        d.Prompt = "Start a run (or send new_run with a seed and ascension):";

        // Unlike the run-over choice, ascension here always comes from AgentRunControl.Ascension.
        d.Add("New run (random seed)", r => AgentRunControl.StartRun(r.Arg("seed"), AgentRunControl.Ascension(r)));
    }
}
