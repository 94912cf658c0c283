using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Map;
using UnityEngine;

/// <summary>
/// Pins the tile map built from a node map: nodes stand on grid tiles, the lines and their colliders match the node positions
/// and the tile size, the road signs match the nodes' routes, the party's unmade first steps don't suggest a route the map lacks,
/// and the player still picks, walks and fights exactly as over the vector lines. Needs a window: the signs are other scenes' sprites.
/// </summary>
public static class HarnessTileMap
{
	const string Seed = "harness-seed-1";

	public static IEnumerator Scenario(HarnessContext ctx)
	{
		var start = HarnessFlows.StartNewRun(ctx, Seed);
		yield return start;
		if (!ctx.Passed) yield break;

		var view = MapView.Instance;
		var tiles = view.Tiles;
		if (!ctx.Check(tiles != null && tiles.Layer != null, "the map is drawn as tiles")) yield break;

		var bleeds = tiles.FalseRoutes(view.Map.nodes);
		ctx.Check(bleeds == 0, "no road suggests a route the map doesn't have", $"{bleeds} node(s) reach the wrong nodes");

		// Measures each node's drawn position against its cell's centre, and keeps the largest
		// gap.
		var offTile = view.MapNodes.Max(n => Vector2.Distance(n.transform.position, tiles.CellWorld(MapTileMap.CellOf(n.Node.point))));
		ctx.Check(offTile < 1e-3f, "every node stands on its grid tile", $"worst {offTile:F4}");

		var lines = view.MapRoot.GetComponentsInChildren<LineRenderer>(true);
		ctx.Check(lines.Length > 0 && lines.All(l => !l.enabled),
			"the dotted lines are gone", $"{lines.Count(l => l.enabled)} of {lines.Length} on");

		var party = view.Party;
		if (!ctx.Check(party != null && party.MemberCount >= 1, "the party is on the map", $"{party?.MemberCount}")) yield break;
		var firstLayer = view.MapNodes.Where(n => n.Node.point.y == 0).Min(n => n.transform.position.x);
		// The leader must stand more than one whole tile left of the leftmost first-layer node.
		ctx.Check(party.LeaderPosition.x < firstLayer - tiles.Tile, "waiting west of the first layer",
			$"leader x {party.LeaderPosition.x:F2}, first layer {firstLayer:F2}");

		ctx.Check(view.MapNodes.All(n => n.State != NodeStates.Unreachable), "nothing is greyed out before the first step",
			$"{view.MapNodes.Count(n => n.State == NodeStates.Unreachable)} grey");

		yield return ctx.Screenshot("tile_map");
		yield return ArrowsOverNodes(ctx, view, "before panning");

		var pan = 4 * tiles.Tile;
		view.Scroll.Pan(new Vector2(pan, 0));
		// Two frames are allowed for the pan to reach the node transforms before they are measured
		// again.
		yield return null;
		yield return null;
		// This is negative when the map moves left. It must be more than one tile, out of the four
		// panned.
		var leftBy = view.MapNodes.Where(n => n.Node.point.y == 0).Min(n => n.transform.position.x) - firstLayer;
		ctx.Check(leftBy < -tiles.Tile, "panning moves the map", $"{leftBy:F2}");
		yield return ArrowsOverNodes(ctx, view, "after panning");
		yield return ctx.Screenshot("tile_map_panned");
		view.Scroll.Pan(new Vector2(-pan, 0));
		yield return null;

		var trackerRef = MapPlayerTracker.Instance;
		yield return ctx.WaitUntil(() => !trackerRef.Locked && HarnessFlows.MapHighlight() != null, 10f, "the map takes input", failFatal: true);
		if (!ctx.Passed) yield break;

		// --- a first-layer fight walks once, straight along the lines, with no mid-walk stop, and the fight starts on arrival ---
		var fight = HarnessFlows.MapHighlight();
		// Tries at most four moves down. If the cursor is on nothing, it stops early and the check
		// below fails.
		for (var tries = 0; tries < 4 && fight != null && fight.Node.nodeType != NodeType.MinorEnemy; tries++)
		{
			yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, retries: 3);
			fight = HarnessFlows.MapHighlight();
		}

		if (!ctx.Check(fight != null && fight.Node.nodeType == NodeType.MinorEnemy, "the cursor is on a first-layer fight")) yield break;

		MapNode entered = null;
		var enteredAt = -1f;
		void OnEntered(MapNode n) { entered = n; enteredAt = Time.unscaledTime; }
		// This is a static event, so the handler is removed in the finally block. Otherwise it
		// would keep firing into this coroutine's variables after the scenario ends.
		MapPlayerTracker.NodeEntered += OnEntered;
		try
		{
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm, retries: 0);

			var positions = new List<Vector3>();
			var walked = false;
			var fightStartedDuring = false;
			var shot = false;
			var started = Time.unscaledTime;
			while (Time.unscaledTime - started < 6f)
			{
				// Samples are only taken while the party walks. The loop ends on the first frame
				// after a walk is seen, or after 6 seconds if none ever starts.
				if (party.IsWalking)
				{
					walked = true;
					positions.Add(party.LeaderPosition);
					fightStartedDuring |= BattleController.Instance != null && BattleController.Instance.battleInProgress;
					if (!shot && Time.unscaledTime - started > 0.3f)
					{
						shot = true;
						yield return ctx.Screenshot("party_walking");
						// The screenshot yield already takes a frame, so the loop skips its own
						// yield here and doesn't fall a frame behind.
						continue;
					}
				}
				else if (walked)
				{
					break;
				}
				yield return null;
			}

			// Taken as soon as the walk stops. Node entry is judged against this time, with 0.05 s
			// of slack for frame timing.
			var resolved = Time.unscaledTime;

			// The exit spills past the map, so what gets checked is the road the walk is cut from: the picked node's road, from the trailhead when that's where the walk starts.
			var trailhead = new List<Vector3> { tiles.CellWorld(tiles.StartCell) };
			var route = tiles.StartRoute(fight.Node.point);
			if (route != null)
			{
				trailhead.AddRange(route.Select(tiles.CellWorld));
			}
			trailhead.Add(tiles.CellWorld(MapTileMap.CellOf(fight.Node.point)));
			// With no frames sampled this is float.MaxValue, so the check fails instead of passing
			// on an empty walk.
			var offRoad = positions.Count > 0 ? positions.Max(p => DistanceToPolyline(p, trailhead)) : float.MaxValue;
			ctx.Check(route != null && offRoad < tiles.Tile * 0.05f, "along the trailhead's road",
				$"worst {offRoad / tiles.Tile:F3} tiles off it");

			// Compares each frame with the one before, with 1e-4 of slack for float jitter, so a
			// standstill frame still passes. With fewer than two samples Zip is empty and this
			// comes out true, which is why the frame count is checked on its own.
			var heldCourse = positions.Zip(positions.Skip(1), (a, b) => b.x >= a.x - 1e-4f).All(ok => ok);
			ctx.Check(walked && positions.Count > 5, "Confirm walks the party there", $"{positions.Count} frames walking");
			ctx.Check(heldCourse, "always rightward, never back the way it came");

			var arrived = tiles.CellWorld(MapTileMap.CellOf(fight.Node.point));
			ctx.Check(Vector2.Distance(party.LeaderPosition, arrived) < 0.01f, "and the leader stops on the fight's tile",
				$"{Vector2.Distance(party.LeaderPosition, arrived):F3} off");

			ctx.Check(!fightStartedDuring, "the fight doesn't start before they arrive");
			yield return ctx.WaitUntil(() => entered != null, 3f, "the node is entered", failFatal: true);
			// The handler must have seen the very node that was picked, not just any node, and
			// only once the walk was over.
			ctx.Check(entered == fight && enteredAt >= resolved - 0.05f, "only once they've arrived",
				entered == null ? "never" : $"{enteredAt - resolved:+0.000;-0.000}s after the walk");
		}
		finally
		{
			MapPlayerTracker.NodeEntered -= OnEntered;
		}

		yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 60f, "fight starts", failFatal: true);
		if (!ctx.Passed) yield break;

		// --- the fight, then back onto the map ---
		yield return WinAndReturn(ctx);
		if (!ctx.Passed) yield break;

		// The battle may have replaced the map objects, so the view, tiles and party are looked up
		// again, not reused from before the fight.
		view = MapView.Instance;
		tiles = view.Tiles;
		party = view.Party;
		// Matched by grid point, because the MapNode object from before the fight may no longer be
		// the one in the view.
		var afterFight = view.MapNodes.First(n => n.Node.point.Equals(fight.Node.point));
		ctx.Check(party != null && Vector2.Distance(party.LeaderPosition, tiles.CellWorld(MapTileMap.CellOf(afterFight.Node.point))) < 0.01f,
			"back on the map the party stands on the fight's node");
		NodeStateChecks(ctx, view, afterFight);
		yield return ctx.Screenshot("tile_map_after_fight");

		yield return ctx.WaitUntil(() => HarnessFlows.MapHighlight() != null, 10f, "the cursor is on the next floor", failFatal: true);
		var onNext = HarnessFlows.MapHighlight();
		if (!ctx.Passed || onNext == null) yield break;

		var route2 = tiles.Route(afterFight.Node.point, onNext.Node.point);
		if (!ctx.Check(route2 != null, "the picked node has a road from here")) yield break;
		var path = new List<Vector3> { tiles.CellWorld(MapTileMap.CellOf(afterFight.Node.point)) };
		path.AddRange(route2.Select(tiles.CellWorld));
		path.Add(tiles.CellWorld(MapTileMap.CellOf(onNext.Node.point)));

		var drift = 0f;
		var samples = 0;
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm, retries: 0);
		var started2 = Time.unscaledTime;
		while (Time.unscaledTime - started2 < 6f)
		{
			if (party.IsWalking)
			{
				drift = Mathf.Max(drift, DistanceToPolyline(party.LeaderPosition, path));
				samples++;
			}
			else if (samples > 0)
			{
				break;
			}
			yield return null;
		}
		ctx.Check(samples > 3 && drift < tiles.Tile * 0.05f, "the walk follows the road tile by tile",
			$"{samples} frames, worst {drift / tiles.Tile:F3} tiles off the road");
	}

	static void NodeStateChecks(HarnessContext ctx, MapView view, MapNode here)
	{
		// Walked colour, and it's the only bright one: the steps recede into the gradient.
		ctx.Check(here.State == NodeStates.Visited && here.sr != null && here.sr.color == Color.white,
			"the walked node is white", $"{here.State} {here.sr?.color}");

		// Grey is "provably unreachable", which is exactly the nodes no road leads to, given that every road they do send out comes true.
		var map = view.Map;
		// A forward sweep over the floors in y order: the sweep only walks out from nodes already
		// marked, so each floor is finished before the next one reads it. The result is every
		// point some road from here can still reach.
		var ahead = new HashSet<Vector2Int> { here.Node.point };
		foreach (var n in map.nodes.Where(n => n.point.y >= here.Node.point.y).OrderBy(n => n.point.y))
		{
			if (!ahead.Contains(n.point)) continue;
			// Outgoing points are added even when they lie on lower floors. Only floors at or
			// above here are swept, so those points never spread any further.
			foreach (var o in n.outgoing) ahead.Add(o);
		}

		var wrong = view.MapNodes
			.Where(n => n != here && (n.State == NodeStates.Unreachable) == ahead.Contains(n.Node.point))
			.Select(n => $"{n.Node.point} {n.State}").ToList();
		ctx.Check(wrong.Count == 0, "exactly the nodes no path from here reaches are grey", string.Join(", ", wrong));

		var behind = view.MapNodes.Where(n => n.Node.point.y <= here.Node.point.y && n != here).ToList();
		// Needs at least one node behind. Every node on this floor or below, other than here, must
		// be grey.
		ctx.Check(behind.Count > 0 && behind.All(n => n.State == NodeStates.Unreachable), "the rest of the floor behind is grey",
			$"{behind.Count(n => n.State != NodeStates.Unreachable)} of {behind.Count} not");

		var skipped = view.MapNodes.Where(n => n.Node.point.y == here.Node.point.y + 1 && !here.Node.outgoing.Contains(n.Node.point)).ToList();
		ctx.Check(skipped.All(n => n.State == NodeStates.Unreachable), "next-floor nodes off the paths are grey",
			$"{skipped.Count} off-path, {skipped.Count(n => n.State != NodeStates.Unreachable)} not grey");

		var open = view.MapNodes.Where(n => n.State == NodeStates.Attainable).ToList();
		// Bright means the strongest channel is at full. The node can still carry a hue.
		ctx.Check(open.Count > 0 && open.All(n => n.sr != null && n.sr.color.maxColorComponent > 0.99f), "the next steps are bright",
			string.Join(", ", open.Select(n => n.sr == null ? null : n.sr.color.ToString())));

		var held = view.MapNodes.Where(n => n.State == NodeStates.Unreachable && n.sr != null).ToList();
		// Grey is checked as r, g and b being equal, so any brightness passes.
		ctx.Check(held.All(n => Mathf.Approximately(n.sr.color.r, n.sr.color.g) && Mathf.Approximately(n.sr.color.g, n.sr.color.b)),
			"the cut-off nodes are drawn grey");
		ctx.Notes.Add($"node states: {open.Count} open, {held.Count} grey, " +
			$"{view.MapNodes.Count(n => n.State == NodeStates.Locked)} ahead, " +
			$"{view.MapNodes.Count(n => n.State == NodeStates.Visited)} walked");
	}

	// How far a point is from a polyline, in world units.
	static float DistanceToPolyline(Vector3 p, List<Vector3> points)
	{
		// With fewer than two points no segment exists, and this stays float.MaxValue.
		var best = float.MaxValue;
		for (var i = 0; i + 1 < points.Count; i++)
		{
			var a = (Vector2)points[i];
			var b = (Vector2)points[i + 1];
			var q = (Vector2)p;
			var ab = b - a;
			// A segment of zero length, made by two identical points, is measured from its first
			// point, so there is no divide by zero.
			var t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(q - a, ab) / ab.sqrMagnitude) : 0f;
			best = Mathf.Min(best, Vector2.Distance(q, a + ab * t));
		}
		return best;
	}

	static IEnumerator WinAndReturn(HarnessContext ctx)
	{
		yield return HarnessFlows.WinFight(ctx);
		if (!ctx.Passed) yield break;

		yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing, 30f, "the rewards come up", failFatal: true);
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(1f);
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm, retries: 3);

		// Gold, every character's XP, then one level-up each waiting on allocation.
		var menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
		// Caps the victory flow at 24 one-second steps. It ends earlier once the menu closes or
		// the flow stops.
		for (var i = 0; i < 24; i++)
		{
			yield return ctx.Wait(1f);
			if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive)
				break;

			if (menu.IsLevelUpPanelActive)
			{
				// Put nothing in: spending points would scale the stats and move the hp the thaw expects.
				var member = menu.GetSelectedEntry()?.partyMember;
				// Clears the points before confirming, so the panel closes with the stats left as
				// they were.
				if (member != null) member.UnspentStatPoints = 0;
				menu.OnAllStatsPutIn();
			}
			else
			{
				yield return ctx.Press(KeyBindingManager.GameAction.Confirm, retries: 3);
			}
		}

		yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady() && !MapPlayerTracker.Instance.Locked,
			30f, "back on the map", failFatal: true);
	}

	// There's an arrow over every node left to pick, and none over any other node: the signs are there to be followed, not coloured.
	static IEnumerator ArrowsOverNodes(HarnessContext ctx, MapView view, string when)
	{
		var tiles = view.Tiles;
		var arrows = tiles.ReachArrows.Where(a => a.gameObject.activeInHierarchy).ToList();
		var open = view.MapNodes.Where(n => n.State == NodeStates.Attainable).ToList();

		// Each arrow sits on the centre line of its cell, with a tile of lead from the end that reads it to the end that struck: whatever's measured from the node is the distance along that line and the offset from it, and where the lead ends on a tile's edge doesn't change which node the arrow's pointing at.
		var worst = 0f;
		foreach (var arrow in arrows)
		{
			var nearest = float.MaxValue;
			foreach (var n in open)
			{
				var d = arrow.position - n.transform.position;
				// Zero when the arrow is straight over an open node: no x offset, and a y lift of
				// 1.01 tiles give or take 0.07. For example, with a 1-unit tile an arrow 1.05
				// above the node scores 0, and one 1.2 above scores 0.12.
				nearest = Mathf.Min(nearest, Mathf.Abs(d.x) + Mathf.Max(0f, Mathf.Abs(d.y - tiles.Tile * 1.01f) - tiles.Tile * 0.07f));
			}
			worst = Mathf.Max(worst, nearest);
		}

		ctx.Check(arrows.Count > 0 && arrows.Count == open.Count && worst < 0.02f * tiles.Tile, when + ": each arrow is over a node that can be picked",
			$"{arrows.Count} arrows, {open.Count} nodes, worst {worst / tiles.Tile:F3} tiles off");
		yield break;
	}
}
