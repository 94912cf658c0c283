using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Map;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The node the run picks its way between. Every node that can be walked to
/// is a choice, and accepting one walks the party there and opens it.
/// </summary>
public sealed class AgentMapPhase : AgentPhase
{
    /// <summary>
    /// Set by Probe on each Settling return and read back through Waiting, so it only describes the
    /// last probe.
    /// </summary>
    string waiting;

    public override string Name => "map";

    public override State Probe()
    {
        var tracker = MapPlayerTracker.Instance;
        var view = MapView.Instance;
        // Not trusted without the right screen up: the map's singletons can
        // outlive the map, idle but alive.
        if (!ScreenHost.Exists || !ScreenHost.IsFront(GameScreen.Map)
            || tracker == null || view == null || view.MapNodes.Count == 0) return State.Inactive;

        // A fight's screen can still be up over the map while it closes.
        if (BattleController.Instance != null)
            return Settle("a fight's screen is still up");

        // Walking to a node is a move these don't settle, so offering the map
        // while one is in flight invites a move over a half-drawn map.
        if (tracker.Locked) return Settle("the map is locked (a move)");

        // Everything here decides where the party goes, so it has to be
        // decided before you choose.
        var expedition = ExpeditionState.Instance;
        // A null ExpeditionState settles rather than goes inactive, since the map screen is
        // already known to be up.
        if (expedition == null || expedition.PendingBossRewardIds.Count > 0
            || expedition.PendingActClear || JobMastery.PendingMember() != null)
            return Settle("a boss reward, act clear or mastery is due");

        if (TransitionManager.Instance != null && TransitionManager.Instance.InTransition)
            return Settle("a transition is playing");

        // The party menu over the map is card management, and walking away
        // while it is open would change the scene under it.
        if (FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy)
            return Settle("the party menu is open");

        // Set before the count so a Settling result from an empty selection still reports why.
        waiting = "no node to pick";
        return Selectable(tracker, view).Count > 0 ? State.Ready : State.Settling;
    }

    public override string Waiting => waiting;

    State Settle(string why)
    {
        waiting = why;
        return State.Settling;
    }

    /// <summary>
    /// Sorted by floor, then x, so choices keep the same order between builds and between runs of
    /// one map.
    /// </summary>
    static List<MapNode> Selectable(MapPlayerTracker tracker, MapView view)
    {
        return view.MapNodes
            .Where(n => n != null && tracker.CanSelectNode(n))
            .OrderBy(n => n.Node.point.y).ThenBy(n => n.Node.point.x).ToList();
    }

    // The floor and how far along its path the party has walked.
    public override string Signature =>
        $"{ExpeditionState.Instance.currentFloorNumber}|{MapPlayerTracker.Instance.mapManager.CurrentMap.path.Count}";

    /// <summary>
    /// Every type not listed falls back to its enum name, so a new node type still gets a label.
    /// </summary>
    public static string NodeName(Node n)
    {
        switch (n.nodeType)
        {
            case NodeType.MinorEnemy: return "Fight";
            case NodeType.EliteEnemy: return n.burning ? "Elite (burning)" : "Elite";
            case NodeType.RestSite: return "Inn";
            case NodeType.Treasure: return "Treasure";
            case NodeType.Store: return "Shop";
            case NodeType.Boss: return "Boss";
            case NodeType.Mystery: return "Mystery";
            case NodeType.Recruit: return "Recruit";
            default: return n.nodeType.ToString();
        }
    }

    public override void Build(AgentDecision d)
    {
        var tracker = MapPlayerTracker.Instance;
        var view = MapView.Instance;
        var nodes = Selectable(tracker, view);

        // The choice holds the Node while Go needs its MapNode, so the lookup goes back through
        // the same selectable list; a node absent from it would throw at First.
        BuildChoice(d, tracker.mapManager.CurrentMap,
            nodes.Select(m => m.Node).ToList(),
            (n, r) => Go(tracker, nodes.First(m => m.Node == n), r));
    }

    /// <summary>
    /// The node choice half of Build, over game data alone so a caller can
    /// supply its own way of walking to the chosen node.
    /// </summary>
    public static void BuildChoice(AgentDecision d, Map.Map map,
        IReadOnlyList<Node> selectable, Func<Node, AgentApplyResult, IEnumerator> go)
    {
        // Shared run commands go in before the map so every phase's decision opens the same way.
        AgentCommands.AppendRun(d, true, false);

        // Everything ahead before you pick one of the nodes you can reach.
        AppendMap(d, map);
        d.Prompt = "Choose the next node:";

        // An empty path means no node has been walked yet, so here stays null and no label claims
        // the party stands there.
        var here = map.path.Count > 0 ? map.path[map.path.Count - 1] : (Vector2Int?)null;

        foreach (var node in selectable)
        {
            // Outgoing links that don't resolve to a node are dropped rather than listed.
            var then = node.outgoing.Select(map.GetNode).Where(x => x != null)
                .Select(x => $"{NodeName(x)}@{x.point.x}").ToList();

            // Where the node you'd reach is the one the party stands on, the
            // label has to say so.
            var label = here.HasValue && here.Value == node.point
                ? "Reopen the shop here"
                : $"{NodeName(node)} (floor {node.point.y + 1}, x{node.point.x})";

            // The JObject carries the node's type and grid point, so a policy can match it to the
            // "map" state without parsing the label.
            d.Add(label,
                r => go(node, r),
                then.Count > 0 ? "then: " + string.Join(", ", then) : null,
                null,
                new JObject
                {
                    ["type"] = node.nodeType.ToString(),
                    ["x"] = node.point.x,
                    ["y"] = node.point.y,
                    ["burning"] = node.burning,
                });
        }

        AgentCommands.AddPartyCommands(d);
    }

    /// <summary>
    /// Everything ahead, from where the party stands, for an agent that
    /// routes with thought rather than best-first. Each floor is listed along
    /// its x axis with the links out of every node.
    /// </summary>
    static void AppendMap(AgentDecision d, Map.Map map)
    {
        // Points already walked, marked visited in the structured nodes so a policy can tell the
        // route taken.
        var visited = new HashSet<Vector2Int>(map.path);
        var here = map.path.Count > 0 ? map.path[map.path.Count - 1] : (Vector2Int?)null;
        // Floors below the party's own are left out; with no path yet, every floor from 0 is
        // listed.
        var from = here?.y ?? 0;

        var floors = map.nodes.Where(n => n.point.y >= from)
            .GroupBy(n => n.point.y).OrderBy(g => g.Key);

        var sb = new StringBuilder();
        sb.Append("Map ahead (floor: node@x -> next x's; * = you are here):\n");

        var nodes = new JArray();
        foreach (var floor in floors)
        {
            // Floors print one-based, so y = 0 shows as F1, matching the "floor" in the choice
            // labels.
            sb.Append("  F").Append(floor.Key + 1).Append(": ");
            sb.Append(string.Join(" | ", floor.OrderBy(n => n.point.x).Select(n =>
                $"{(here == n.point ? "*" : "")}{NodeName(n)}@{n.point.x}" +
                (n.outgoing.Count > 0 ? " -> " + string.Join(",", n.outgoing.Select(o => o.x)) : ""))));
            sb.Append('\n');

            foreach (var n in floor)
                nodes.Add(new JObject
                {
                    ["x"] = n.point.x,
                    ["y"] = n.point.y,
                    ["type"] = n.nodeType.ToString(),
                    ["burning"] = n.burning,
                    ["visited"] = visited.Contains(n.point),
                    ["next"] = new JArray(n.outgoing.Select(o => new JArray(o.x, o.y))),
                });
        }

        d.Body.Append(sb);
        // Structured too, so a policy doesn't have to pull it back out of the
        // body text.
        d.State["map"] = new JObject
        {
            ["here"] = here == null ? null : new JArray(here.Value.x, here.Value.y),
            ["boss"] = map.bossFormationId,
            ["nodes"] = nodes,
        };
    }

    /// <summary>
    /// Checked again here because the map can change between building the choice and applying it.
    /// </summary>
    static IEnumerator Go(MapPlayerTracker tracker, MapNode node, AgentApplyResult r)
    {
        if (!tracker.CanSelectNode(node))
        {
            r.Fail("that node can't be reached from here");
            yield break;
        }

        AgentLog.Note($"Went to {NodeName(node.Node)} on floor {node.Node.point.y + 1}");

        tracker.SelectNode(node);
        // One frame for the selection to take hold before its effect is judged.
        yield return null;

        // Walked is what is judged: a locked map is a move in flight, and an
        // open shop is the node having opened.
        if (!tracker.Locked && (ShopMenu.Instance == null || !ShopMenu.Instance.IsShowing))
            r.Fail("the map didn't take the move");
    }
}
