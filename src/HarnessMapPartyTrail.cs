/*
 * Starts a run and tests how the party walker on the tile map shows members as they join and
 * leave. After three recruits join, it checks that four walkers stand in single file on road
 * cells. It then starts a walk to the leftmost node of the first row and samples the widest gap
 * each frame. Next it appends that node to the map's path, places the party at rest, and checks
 * positions and draw order. The appended entry is removed in a finally block. Later it removes one
 * recruit and adds three more, checking that four walk out of six members and five while the
 * "round_table" key item is held. Each check reads MemberGround, the members' ground positions,
 * with the leader at index 0.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Map;
using UnityEngine;

public static class HarnessMapPartyTrail
{
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
        {
            yield break;
        }

        var state = ExpeditionState.Instance;
        var view = MapView.Instance;
        var tiles = view.Tiles;
        var party = view.Party;
        if (!ctx.Check(tiles != null && party != null, "the map is drawn as tiles, with the party on it"))
        {
            yield break;
        }
        // A new run's party holds only the leader, on the map and in ExpeditionState.
        ctx.Check(party.MemberCount == 1 && state.party.PartyMembers.Count == 1,
            "a new run's leader walks alone", $"{party.MemberCount} on the map, {state.party.PartyMembers.Count} in the party");

        // Three allies join the leader: the four walk.
        var recruits = PartyProgressionSimulator.CreatePartyThroughFloor(4).PartyMembers.Skip(1).Take(3).ToList();
        // The recruits are members two to four of a party simulated through floor 4, skipping the
        // leader at index 0; the list is kept because recruits[0] is removed later.
        foreach (PartyMember recruit in recruits)
        {
            state.AddPartyMember(recruit);
        }
        yield return ctx.Wait(0.5f);

        ctx.Check(party.MemberCount == 4, "all four appear on the map",
            $"{party.MemberCount} on the map, {state.party.PartyMembers.Count} in the party");
        ctx.Check(InSingleFile(party, tiles, out string gaps), "at the trailhead they wait in single file", gaps);
        ctx.Check(OnRoad(party, tiles, out string where), "all of them on the road or the trailhead", where);
        yield return ctx.Screenshot("party_at_trailhead");

        // The walk to the first node: the gap between them holds all the way.
        Vector2Int first = view.MapNodes.Where(n => n.Node.point.y == 0).OrderBy(n => n.Node.point.x).First().Node.point;
        // The walk runs as a coroutine on the view, so this scenario can sample the party each
        // frame while it moves.
        view.StartCoroutine(party.WalkTo(view.Map, null, first));
        float started = Time.unscaledTime;
        float worst = 0f;
        bool shot = false;
        int frames = 0;
        // The loop ends when the walk finishes or after 6 seconds of unscaled time, whichever
        // comes first.
        while (party.IsWalking && Time.unscaledTime - started < 6f)
        {
            yield return null;
            frames++;
            worst = Mathf.Max(worst, WorstGap(party, tiles));
            // One screenshot is taken about 0.35 seconds into the walk, while the party is still
            // moving.
            if (!shot && Time.unscaledTime - started > 0.35f)
            {
                shot = true;
                yield return ctx.Screenshot("party_walking");
            }
        }
        // More than five frames shows that the walk took time, and a widest gap under 1.05 tiles
        // shows that nobody fell behind.
        ctx.Check(frames > 5 && worst < 1.05f, "walking, each member keeps a tile behind the one ahead",
            $"{frames} frames, widest gap {worst:F2} tiles");

        // Standing still sets them out evenly on the road in, each on his own tile.
        view.Map.path.Add(first);
        try
        {
            // The node just added is the path's last entry, so resting places the leader on it and
            // the followers on the road leading in.
            party.PlaceAtRest(view.Map);
            yield return ctx.Frames(2);
            ctx.Check(party.MemberGround.Count == 4 && tiles.CellAt(party.MemberGround[0]) == MapTileMap.CellOf(first),
                "the leader stands on the node");
            ctx.Check(OnRoad(party, tiles, out where), "the followers wait on its road in, not the grass", where);

            // The walker draws each member in the order he stands: whoever is lower on the map, in front.
            var srs = party.GetComponentsInChildren<SpriteRenderer>().Where(r => r.name.StartsWith("PartyMember")).ToList();
            // Two members more than 0.01 apart in height pass only if the lower one has the higher
            // sortingOrder; a member at y 1.0 must outrank one at y 2.0, and pairs within 0.01
            // pass either way.
            bool below = srs.All(a => srs.All(b => a == b
                || (a.transform.position.y < b.transform.position.y - 0.01f) == (a.sortingOrder > b.sortingOrder)
                || Mathf.Abs(a.transform.position.y - b.transform.position.y) <= 0.01f));
            ctx.Check(srs.Count == 4 && below, "whoever stands lower draws in front",
                string.Join(", ", srs.Select(r => $"{r.name} y{r.transform.position.y:F2} #{r.sortingOrder}")));
            yield return ctx.Screenshot("party_on_first_node");
        }
        finally
        {
            // This removes the entry added before the try block, and resting again returns the
            // party to where it stood before.
            view.Map.path.RemoveAt(view.Map.path.Count - 1);
            party.PlaceAtRest(view.Map);
        }

        // One leaves the party, then three more join: only the four who fight walk.
        state.RemovePartyMember(recruits[0]);
        yield return ctx.Wait(0.5f);
        ctx.Check(party.MemberCount == 3 && state.party.PartyMembers.Count == 3,
            "one leaves the party: three walk", $"{party.MemberCount} on the map");
        ctx.Check(InSingleFile(party, tiles, out gaps) && OnRoad(party, tiles, out where), "still in single file on the road", $"{gaps}; {where}");

        // Three remaining members plus three new ones make six in the party, but only the fielded
        // four should walk.
        foreach (PartyMember recruit in PartyProgressionSimulator.CreatePartyThroughFloor(4).PartyMembers.Skip(1).Take(3))
        {
            state.AddPartyMember(recruit);
        }
        yield return ctx.Wait(0.5f);
        ctx.Check(party.MemberCount == 4 && state.party.PartyMembers.Count == 6,
            "six in the party: the four who fight walk", $"{party.MemberCount} on the map");

        // The Round Table puts a fifth fighter on the road; while it is held they walk too.
        state.AddKeyItem("round_table");
        // The key item is removed in finally, so the party size change does not outlast this
        // scenario.
        try
        {
            yield return ctx.Wait(0.5f);
            ctx.Check(party.MemberCount == 5, "with the Round Table the fifth fighter walks too",
                $"{party.MemberCount} on the map, {state.FieldedPartySize} fight");
            ctx.Check(InSingleFile(party, tiles, out gaps) && OnRoad(party, tiles, out where), "five in single file on the road", $"{gaps}; {where}");
            yield return ctx.Screenshot("party_of_five");
        }
        finally
        {
            state.RemoveKeyItem("round_table");
        }
    }

    /// <summary>
    /// Returns the largest distance between neighbouring members, in tiles, and 0 when fewer than
    /// two members stand on the map.
    /// </summary>
    private static float WorstGap(MapPartyWalker party, MapTileMap tiles)
    {
        float worst = 0f;
        for (int i = 1; i < party.MemberGround.Count; i++)
        {
            worst = Mathf.Max(worst, Vector3.Distance(party.MemberGround[i], party.MemberGround[i - 1]) / tiles.Tile);
        }
        return worst;
    }

    /// <summary>
    /// Lists each neighbour gap in tiles, as WorstGap does; single file needs at least one gap, and
    /// every gap must lie between 0.7 and 1.05 tiles, so 0.95, 1.00, 0.98 passes and 0.5 fails.
    /// </summary>
    private static bool InSingleFile(MapPartyWalker party, MapTileMap tiles, out string detail)
    {
        var gaps = Enumerable.Range(1, Mathf.Max(0, party.MemberGround.Count - 1))
            .Select(i => Vector3.Distance(party.MemberGround[i], party.MemberGround[i - 1]) / tiles.Tile).ToList();
        detail = string.Join(", ", gaps.Select(g => g.ToString("F2")));
        return gaps.Count >= 1 && gaps.All(g => g > 0.7f && g < 1.05f);
    }

    /// <summary>
    /// Maps each member's ground position to its cell and passes only if there is at least one cell
    /// and every cell is road; off-road cells are marked as grass in the detail text.
    /// </summary>
    private static bool OnRoad(MapPartyWalker party, MapTileMap tiles, out string detail)
    {
        var cells = party.MemberGround.Select(tiles.CellAt).ToList();
        detail = string.Join(" ", cells.Select(c => $"{c}{(tiles.IsRoad(c) ? "" : "(grass)")}"));
        return cells.Count > 0 && cells.All(tiles.IsRoad);
    }
}
