/*
 * Starts a run from a fixed seed and checks which tile biome the map is drawn in. It first checks
 * that the first act draws grassland. It then checks what MapBiome.ForRun picks for acts 1 to 3
 * and for the Rift by writing the act and rift stage into the shared ExpeditionState. Next it
 * forces each MapBiome.Kind in turn through the static MapTileMap.ForcedBiome, redraws the map,
 * and checks roads and node positions before taking a screenshot. A finally block clears the
 * forced biome and restores the act and rift stage, so the last redraw shows the act's own biome.
 */
using System.Collections;
using System.Linq;
using Map;
using UnityEngine;

public static class HarnessMapBiomes
{
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // StartNewRun reports failure through ctx.Passed, and none of the checks below mean
        // anything without a started run.
        if (!ctx.Passed)
        {
            yield break;
        }

        var view = MapView.Instance;
        var state = ExpeditionState.Instance;
        if (!ctx.Check(view != null && view.Tiles != null && state != null, "the map is drawn as tiles"))
        {
            yield break;
        }

        ctx.Check(view.Tiles.Biome?.Id == MapBiome.Kind.Grassland, "Act 1 is grassland", $"{view.Tiles.Biome?.Id}");

        // Both values are saved because the checks below write them into the shared state; they
        // are restored right after the Rift check and again in the finally block.
        int act = state.CurrentAct;
        int riftStage = state.RiftStage;
        try
        {
            var byAct = new[] { MapBiome.Kind.Grassland, MapBiome.Kind.Works, MapBiome.Kind.Ruins };
            // act1 runs from 1 to 3 and indexes byAct at act1 - 1, so act 2 must give byAct[1],
            // Works.
            for (int act1 = 1; act1 <= 3; act1++)
            {
                state.CurrentAct = act1;
                ctx.Check(MapBiome.ForRun(state) == byAct[act1 - 1], $"Act {act1} draws {byAct[act1 - 1]}", $"{MapBiome.ForRun(state)}");
            }
            // A fourth act with rift stage 1 is expected to give the Rift biome.
            state.CurrentAct = 4;
            state.RiftStage = 1;
            ctx.Check(MapBiome.ForRun(state) == MapBiome.Kind.Rift, "the Rift draws the starfield", $"{MapBiome.ForRun(state)}");
            state.CurrentAct = act;
            state.RiftStage = riftStage;

            foreach (MapBiome.Kind kind in System.Enum.GetValues(typeof(MapBiome.Kind)))
            {
                MapTileMap.ForcedBiome = kind;
                // The view is redrawn with its own map so that view.Tiles is rebuilt under the
                // forced biome, and it is read only after the wait.
                view.ShowMap(view.Map);
                yield return ctx.Wait(0.4f);

                var tiles = view.Tiles;
                if (!ctx.Check(tiles != null && tiles.Biome?.Id == kind, $"{kind}: the map redraws in it", $"{tiles?.Biome?.Id}"))
                {
                    // A failed redraw skips the road and position checks for that kind only; the
                    // loop goes on to the next kind.
                    continue;
                }
                int falseRoutes = tiles.FalseRoutes(view.Map.nodes);
                // worst is the largest distance between a node's world position and the point
                // CellWorld gives for the cell its map point falls in, so under 0.001 means every
                // node sits on its tile.
                float worst = view.MapNodes.Max(n => Vector2.Distance(n.transform.position, tiles.CellWorld(MapTileMap.CellOf(n.Node.point))));
                ctx.Check(falseRoutes == 0 && worst < 0.001f, $"{kind}: roads honest, nodes on their tiles", $"{falseRoutes} false, worst {worst:F4}");
                yield return ctx.Screenshot("biome_" + kind.ToString().ToLowerInvariant());
            }
        }
        finally
        {
            // ForcedBiome is static, and clearing it is what the closing grassland check relies
            // on.
            MapTileMap.ForcedBiome = null;
            state.CurrentAct = act;
            state.RiftStage = riftStage;
        }

        // This redraw uses no forced biome and the restored act, so it should match the grassland
        // seen at the start.
        view.ShowMap(view.Map);
        yield return ctx.Wait(0.3f);
        ctx.Check(view.Tiles?.Biome?.Id == MapBiome.Kind.Grassland, "back to the act's own look");
    }
}
