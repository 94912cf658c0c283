/*
 * Checks the hit flash for a living party member and then a living enemy by starting the
 * presenter's physical hit animation on each and sampling the sprite material's _FlashAmount and
 * _FlashColor once per frame for 45 frames. Sampling tracks the peak amount and its colour, the
 * number of lit frames and the last time a frame was lit. To pass, the peak must be at least 0.3
 * in a strongly red colour, and the flash must still be lit at least 0.2 s after the start.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// A struck party member and a struck enemy must both flash red, and the hit colour must span
/// the whole hit animation.
/// </summary>
public static class HarnessHitFlash
{
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Any run will do.
        yield return HarnessFlows.StartNewRun(ctx, "harness-seed-1");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController controller = BattleController.Instance;
        BattleUnit player = controller.playerUnits.First(p => p.IsAlive());
        BattleUnit enemy = controller.enemyUnits.First(e => e.IsAlive() && !e.IsRemovedFromBattle);

        foreach (var (unit, label) in new[] { (player, "party member"), ((BattleUnit)enemy, "enemy") })
        {
            // Struck the way a battle strikes: through PlayHitAnimation.
            var actor = BattleStage.ViewFor(unit) as BattleActor;
            // sr stays null when the view is not a BattleActor or has no sprite transform, and the
            // check then ends the scenario.
            var sr = actor != null && actor.SpriteTransform != null
                ? actor.SpriteTransform.GetComponent<SpriteRenderer>()
                : null;
            if (!ctx.Check(sr != null, "the " + label + " has a sprite renderer")) yield break;

            float peak = 0f;
            Color colour = Color.clear;
            int lit = 0;
            float started = Time.time;
            float lastLit = 0f;
            controller.StartCoroutine(controller.Presenter.PlayHitAnimation(unit, 0.25f, 0, BattleController.HitType.PHYSICAL, false));
            for (int i = 0; i < 45; i++)
            {
                yield return null;
                var mat = sr.material;
                // A missing property reads as -1, so lit and peak stay at zero and the red check
                // fails.
                float f = mat.HasProperty("_FlashAmount") ? mat.GetFloat("_FlashAmount") : -1f;
                if (f > 0f) { lit++; lastLit = Time.time - started; }
                // The colour is captured at the peak frame, so a peak of 0.8 with colour (1, 0.1,
                // 0.1) passes while a white peak fails.
                if (f > peak) { peak = f; colour = mat.GetColor("_FlashColor"); }
                // Only the party member is photographed, on the third sampled frame.
                if (i == 2 && unit == player)
                {
                    // A party member mid-flash.
                    yield return ctx.Screenshot("party_hit_flash");
                }
            }
            // The note records the shader, sprite, tint and animation speed alongside the
            // measurements for diagnosing a failed check.
            ctx.Notes.Add($"{label}: shader {sr.sharedMaterial?.shader?.name}, sprite {sr.sprite?.name}, colour {sr.color}, peak {peak:F2} {colour}, lit {lit} frames for {lastLit:F2}s, animation speed {MasterSettings.Instance.gameplayOptions.animationSpeed}");
            ctx.Check(peak >= 0.3f && colour.r > 0.8f && colour.g < 0.3f && colour.b < 0.3f,
                      "a struck " + label + " flashes red", $"peak {peak:F2}, colour {colour}, lit {lit} frames for {lastLit:F2}s");
            ctx.Check(lastLit >= 0.2f, "the " + label + "'s red lasts the whole hit",
                      $"{lastLit:F2}s");
        }
    }
}
