/*
 * Generates 300 seeded maps per act for acts 2 and 3 from their JSON configs and tallies the
 * recruit nodes on each map. It logs the average, fewest, most and a histogram, then checks the
 * minimum, the share of maps with more than two recruits and the recruit-only rows. CurrentAct is
 * switched to each act while its maps are generated and put back at the end.
 */
using System.Collections;
using System.Linq;
using Map;
using static Party;
using UnityEngine;

/// <summary>
/// Generates 300 maps for acts 2 and 3 and checks that every map has at least 2 recruit nodes,
/// that some but not all maps roll extra ones, and that no row is made up of recruit nodes alone.
/// </summary>
public static class HarnessRecruitNodes
{
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, "recruit-nodes", 0);
        if (!ctx.Passed) yield break;

        var state = ExpeditionState.Instance;
        int savedAct = state.CurrentAct;
        for (int act = 2; act <= 3; act++)
        {
            var path = $"Settings/slaymap_config_act{act}.json";
            var config = Map.MapConfigJsonLoader.LoadFromStreamingAssets(path);
            if (!ctx.Check(config != null, $"act {act} config loads", path)) continue;
            // The act is set before generation, and a config that fails to load skips that act
            // without changing it.
            state.CurrentAct = act;

            int fewest = int.MaxValue, most = 0, total = 0, withExtras = 0, forced = 0;
            var histogram = new int[8];
            for (int i = 0; i < 300; i++)
            {
                var map = MapManager.GenerateForRun(config, $"recruit-nodes-{i}", act);
                var recruits = map.nodes.Where(n => n.nodeType == NodeType.Recruit).ToList();
                int n = recruits.Count;
                fewest = Mathf.Min(fewest, n);
                most = Mathf.Max(most, n);
                total += n;
                if (n > 2) withExtras++;
                // Counts of 7 or more share the last bucket.
                histogram[Mathf.Min(n, histogram.Length - 1)]++;
                // For each distinct row holding a recruit, the row counts as forced when every
                // node in it is a recruit and it has more than one node. Single-node rows are
                // never counted.
                forced += recruits.Select(r => r.point.y).Distinct()
                    .Count(y => map.nodes.Where(nn => nn.point.y == y).All(nn => nn.nodeType == NodeType.Recruit)
                        && map.nodes.Count(nn => nn.point.y == y) > 1);
            }

            ctx.Log($"act {act}: recruits per map avg {total / 300f:F2}, fewest {fewest}, most {most}, "
                + $"maps with extras {withExtras}/300, histogram [{string.Join(", ", histogram.Select((c, i) => $"{i}:{c}"))}]");
            ctx.Check(fewest >= 2, $"act {act}: every map has at least 2 recruits", $"fewest {fewest}");
            // Passes when 31 to 299 of the 300 maps have more than two recruits.
            ctx.Check(withExtras > 30 && withExtras < 300, $"act {act}: some maps roll extra recruits, not all", $"{withExtras}/300");
            ctx.Check(forced == 0, $"act {act}: no forced recruit rows", $"{forced} rows");
            // One frame passes between acts.
            yield return null;
        }

        state.CurrentAct = savedAct;
    }
}
