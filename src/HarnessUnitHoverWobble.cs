using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A unit the cursor arrives on wobbles once: a couple of swings of its sprite that die away to
/// rest within a quarter of a second. Staying on it doesn't wobble it again, and moving to another
/// unit wobbles that one and leaves the first at rest.
/// </summary>
public static class HarnessUnitHoverWobble
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        List<BattleUnit> drawn = bc.enemyUnits.Cast<BattleUnit>().Concat(bc.playerUnits)
            .Where(u => u.IsAlive() && BattleStage.ViewFor(u) is BattleActor).ToList();
        if (!ctx.Check(drawn.Count >= 2, "two units are drawn as sprites", drawn.Count.ToString())) yield break;
        BattleUnit first = drawn[0], second = drawn[1];
        // Start from a unit neither of the two, so the first hover is an arrival.
        BattleUnitHover.Hover(drawn.Count > 2 ? drawn[2] : bc.currentUnit);
        yield return ctx.Wait(0.5f);

        var swings = new List<float>();
        yield return Watch(ctx, first, () => BattleUnitHover.Hover(first), swings);
        ctx.Check(swings.Max(Mathf.Abs) > 1f && Mathf.Abs(swings.Last()) < 0.01f,
            $"arriving on {first.UnitName} wobbles it, and it comes to rest", Describe(swings));

        swings.Clear();
        yield return Watch(ctx, first, () => BattleUnitHover.Hover(first), swings);
        ctx.Check(swings.All(a => Mathf.Abs(a) < 0.01f), "staying on it doesn't wobble it again", Describe(swings));

        swings.Clear();
        var firstSwings = new List<float>();
        yield return Watch(ctx, second, () => BattleUnitHover.Hover(second), swings, first, firstSwings);
        ctx.Check(swings.Max(Mathf.Abs) > 1f && Mathf.Abs(swings.Last()) < 0.01f,
            $"moving on to {second.UnitName} wobbles that one", Describe(swings));
        ctx.Check(firstSwings.All(a => Mathf.Abs(a) < 0.01f), $"{first.UnitName} stays at rest", Describe(firstSwings));
        yield return ctx.Screenshot("hover_wobble");
    }

    // The sprite's tilt in degrees, every frame for half a second after the hover.
    static IEnumerator Watch(HarnessContext ctx, BattleUnit unit, System.Action hover, List<float> angles,
        BattleUnit other = null, List<float> otherAngles = null)
    {
        hover();
        for (int i = 0; i < 30; i++)
        {
            yield return null;
            angles.Add(Tilt(unit));
            if (other != null) otherAngles.Add(Tilt(other));
        }
    }

    static float Tilt(BattleUnit unit)
    {
        Transform sprite = (BattleStage.ViewFor(unit) as BattleActor)?.SpriteTransform;
        if (sprite == null) return 0f;
        float z = sprite.localRotation.eulerAngles.z;
        return z > 180f ? z - 360f : z;
    }

    static string Describe(List<float> angles) =>
        string.Join(" ", angles.Where((a, i) => i % 3 == 0).Select(a => a.ToString("0.#")));
}
