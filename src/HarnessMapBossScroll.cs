/*
 * Starts a run from a fixed seed and checks that the tile map's camera scroll can reach the boss
 * and return to the party at two screen aspects. It first checks that every node icon carries
 * eight outline sprites. For each aspect it sets the camera aspect and redraws the map. It then
 * pans right for sixty frames and checks that the boss node ends near the camera's centre. After
 * that it pans left for sixty frames and checks that the party leader lies between the starting
 * left edge and the centre. The finally block resets the camera aspect, and the map is redrawn
 * once more at that aspect.
 */
using System.Collections;
using System.Linq;
using Map;
using UnityEngine;

public static class HarnessMapBossScroll
{
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
        {
            yield break;
        }

        var view = MapView.Instance;
        var cam = view.ViewCamera;
        if (!ctx.Check(cam != null && cam.orthographic && view.Tiles != null, "the tile map and its camera are up"))
        {
            yield break;
        }

        // A node counts only with exactly eight child renderers named IconOutline, inactive ones
        // included because of the true argument.
        int ringed = view.MapNodes.Count(n => n.GetComponentsInChildren<SpriteRenderer>(true).Count(r => r.name == "IconOutline") == 8);
        ctx.Check(ringed == view.MapNodes.Count, "every node icon has its dark border", $"{ringed} of {view.MapNodes.Count}");

        try
        {
            // Each aspect is width over height: 16/9 is about 1.7778, and 16/10 is 1.6.
            foreach ((string name, float aspect) in new[] { ("16:9", 1.7777778f), ("16:10", 1.6f) })
            {
                cam.aspect = aspect;
                view.ShowMap(view.Map);
                yield return ctx.Wait(0.3f);

                // Scroll, Tiles and the boss node are read after each redraw rather than once
                // before the loop.
                var scroll = view.Scroll;
                var tiles = view.Tiles;
                var boss = view.MapNodes.First(n => n.Node.nodeType == NodeType.Boss);

                // orthographicSize is half the visible height, so times aspect gives half the
                // width; a size of 5 at 16:9 gives about 8.89 world units.
                float halfWidth = cam.orthographicSize * cam.aspect;
                // Both edges are taken before any panning, so they describe the starting view;
                // left is what the party is later checked against.
                float right = cam.transform.position.x + halfWidth;
                float left = cam.transform.position.x - halfWidth;

                // The boss lies far ahead, past the right edge: scroll right until it is in the middle of the screen.
                for (int i = 0; i < 60; i++)
                {
                    // Sixty pans of 5 units push far past the boss, so the check only passes if
                    // the scroll ends with the boss centred however hard it is pushed.
                    scroll.Pan(new Vector2(5f, 0f));
                    yield return null;
                }
                float x = boss.transform.position.x;
                // The boss may sit at most half a tile from the camera's centre.
                ctx.Check(Mathf.Abs(x - cam.transform.position.x) < 0.5f * tiles.Tile,
                    $"{name}: scrolled right, the boss comes to the middle of the screen",
                    $"boss at {x:F2}, screen middle {cam.transform.position.x:F2}, right edge {right:F2}");
                yield return ctx.Screenshot("boss_end_" + name.Replace(':', 'x'));

                // And back: the party is there too, left of the middle.
                for (int i = 0; i < 60; i++)
                {
                    scroll.Pan(new Vector2(-5f, 0f));
                    yield return null;
                }
                // With no party the position is NaN, every comparison with it is false, and the
                // check fails.
                float px = view.Party != null ? view.Party.LeaderPosition.x : float.NaN;
                ctx.Check(px > left && px < cam.transform.position.x, $"{name}: scrolled back, the party is in view",
                    $"leader at {px:F2}, left edge {left:F2}");
                if (name == "16:9")
                {
                    yield return ctx.Screenshot("start_end");
                }
            }
        }
        finally
        {
            // ResetAspect lets the camera take its aspect from the screen again, and being in
            // finally it also runs if the scenario stops early.
            cam.ResetAspect();
        }
        view.ShowMap(view.Map);
        yield return ctx.Wait(0.2f);
    }
}
