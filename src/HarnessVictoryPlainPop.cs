/*
 * Checks that the victory panel pops in cleanly: it starts a run, enters a six-goblin formation,
 * reads the battle view's victoryPanel field by reflection and starts a per-frame sampler on the
 * view before the fight is won. The sampler and the scenario share local state: the peak scale
 * ratio, the widest x/y gap and whether a part-grown frame was seen. Once the screen has settled,
 * sampling stops and the checks judge those values and the final scale.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// The victory panel's pop-in: it grows out of nothing to its shown size without going past
/// it and without squashing.
/// </summary>
public static class HarnessVictoryPlainPop
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;

        var view = BattleView.Instance;
        // The field may hold a GameObject or a Component, so both are resolved to a Transform; a
        // missing field leaves the panel null and fails the SmoothScaler check.
        object field = typeof(BattleView).GetField("victoryPanel",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.Instance)?.GetValue(view);
        Transform panel = field is GameObject go ? go.transform : (field as Component)?.transform;
        SmoothScaler scaler = panel != null ? panel.GetComponent<SmoothScaler>() : null;
        if (!ctx.Check(scaler != null, "the victory panel has its SmoothScaler")) yield break;
        Vector3 shown = scaler.ShownScale;

        float peak = 0f, squash = 0f;
        bool sampling = true, sawGrow = false;
        // Started before the win so that the pop-in's first frames are sampled.
        Coroutine sample = view.StartCoroutine(Sample());

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => view.IsVictoryScreenShowing,
            20f, "the victory screen comes up", required: true);
        yield return ctx.Wait(1.5f);

        sampling = false;
        view.StopCoroutine(sample);
        ctx.Check(sawGrow, "it grows in");
        // The small margin over 1 lets a frame at exactly its shown size pass despite float
        // rounding.
        ctx.Check(peak <= 1.0001f, "never past its size",
            $"peak x{peak:F4}");
        ctx.Check(squash <= 0.0001f, "and never squashes",
            $"width and height up to {squash:F4} apart");
        ctx.Check(panel.localScale == shown, "it ends at its size",
            $"{panel.localScale} (shown {shown})");
        yield return ctx.Screenshot("victory_screen");

        IEnumerator Sample()
        {
            while (sampling)
            {
                // Inactive frames are skipped, and so is a zero shown size, which would divide by
                // zero.
                if (panel != null && panel.gameObject.activeInHierarchy
                    && shown.x > 0f && shown.y > 0f)
                {
                    float sx = panel.localScale.x / shown.x;
                    float sy = panel.localScale.y / shown.y;
                    peak = Mathf.Max(peak, sx, sy);
                    squash = Mathf.Max(squash, Mathf.Abs(sx - sy));
                    // With ShownScale (2,2) and localScale (1,1), sx and sy are both 0.5: the peak
                    // becomes at least 0.5, the gap stays 0 and it counts as a grow frame.
                    sawGrow |= sx > 0.01f && sx < 0.99f;
                }
                yield return null;
            }
        }
    }
}
