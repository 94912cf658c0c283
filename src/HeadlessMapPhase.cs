using System.Collections;
using Map;
using UnityEngine;

/// <summary>On the map, waiting on a floor: the game's own floor choice, taken by its own legality.</summary>
public sealed class HeadlessMapPhase : AgentPhase, IFramelessPhase
{
    public override string Name => "map";

    public override State Probe()
    {
        return HeadlessRun.Current?.At == HeadlessRun.Stage.Map ? State.Ready : State.Inactive;
    }

    /// <summary>The floor and the count of nodes taken on the map.</summary>
    public override string Signature
    {
        get
        {
            var run = HeadlessRun.Current;
            // Each step lengthens the path, so every move gives a new signature.
            return $"{ExpeditionState.Instance.currentFloorNumber}|{run.Map.path.Count}";
        }
    }

    public override void Build(AgentDecision d)
    {
        var run = HeadlessRun.Current;
        AgentMapPhase.BuildChoice(d, run.Map, MapRules.Selectable(run.Map),
            (node, r) => Go(run, node, r));
    }

    private static IEnumerator Go(HeadlessRun run, Node node, AgentApplyResult r)
    {
        // The node is checked again because the map may have moved on since the choice was built.
        if (!MapRules.CanStep(run.Map, node))
        {
            r.Fail("that node can't be reached from here");
            yield break;
        }

        AgentLog.Note($"Went to {AgentMapPhase.NodeName(node)} on floor {node.point.y + 1}");
        run.Step(node);
    }
}
