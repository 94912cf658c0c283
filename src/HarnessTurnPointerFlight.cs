using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The turn pointer follows a unit under Flight: it rises and falls with the sprite while the
/// arrow over it keeps its own idle bob on top, and once the flight hover ends the pointer is
/// back on its anchor, where it started.
/// </summary>
public static class HarnessTurnPointerFlight
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed)
            yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed)
            yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed)
            yield break;

        BattleController bc = BattleController.Instance;
        BattleUnit member = bc.currentUnit;
        Transform pointer = BattleView.Instance.TurnPointer;
        BattleActor actor = BattleStage.ViewFor(member) as BattleActor;
        if (!ctx.Check(actor != null && actor.SpriteTransform != null, "the member is drawn by a sprite actor"))
            yield break;
        if (!ctx.Check(pointer != null && pointer.gameObject.activeInHierarchy, "the turn pointer is up over the member"))
            yield break;

        Bob arrow = pointer.GetComponentInChildren<Bob>();
        if (!ctx.Check(arrow != null, "the pointer's arrow has its idle bob"))
            yield break;

        // Stun every living goblin so the enemies stay put while the pointer is measured.
        foreach (BattleEnemy goblin in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
        {
            // RemainingTurns of 99 keeps the stun in place for the whole test, even though enemy
            // turns pass.
            StatusInstance stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing"))
            {
                RemainingTurns = 99
            };
            yield return Run(ctx, bc, goblin.member.BattleApplyStatus(stun, goblin, member), goblin.UnitName + " is stunned");
            if (!ctx.Passed)
                yield break;
        }

        // ---- on the ground: the pointer holds its anchor, and the arrow keeps its bob ------
        Sampler still = new Sampler();
        yield return still.Collect(pointer, arrow.transform, actor, 3.3f);
        // Half a pixel allows for rounding in the screen projection while still catching any real
        // drift.
        ctx.Check(still.PointerRange < 0.5f, "without Flight the pointer sits on its anchor", $"moved {still.PointerRange:0.00}px");
        ctx.Check(still.ArrowBobRange > 2f, "without Flight the arrow still bobs on its own",
            $"arrow bobbed {still.ArrowBobRange:0.0}px (screen {still.ArrowRange:0.0}px)");
        // The gap from the first grounded frame is the baseline that both the flying and the
        // landed samples are measured against.
        float restGap = still.FirstGap;

        // ---- Flight for the rest of the test ----
        StatusInstance flight = new StatusInstance(GameDatabase.Instance.GetStatus("flight"))
        {
            RemainingTurns = 99
        };
        yield return Run(ctx, bc, member.member.BattleApplyStatus(flight, member, member), "Flight lands on the member");
        if (!ctx.Passed)
            yield break;
        yield return ctx.Frames(3);
        ctx.Check(HarnessFlows.IsPlayerTurn() && bc.currentUnit == member && pointer.gameObject.activeInHierarchy,
            "still the member's turn, pointer up");

        // ---- in the air: the pointer follows the sprite; the arrow keeps its bob ------------
        Sampler flying = new Sampler();
        yield return flying.Collect(pointer, arrow.transform, actor, 3.3f);
        ctx.Check(flying.SpriteRange > 3f, "Flight bobs the sprite", $"sprite moved {flying.SpriteRange:0.0}px");
        // At least 85% of the sprite's travel, which leaves room for sampling jitter.
        ctx.Check(flying.PointerRange > flying.SpriteRange * 0.85f, "the pointer rises and falls as far as the sprite",
            $"pointer {flying.PointerRange:0.0}px, sprite {flying.SpriteRange:0.0}px");
        float maxGap = flying.MaxGapFrom(restGap);
        // Allowed gap drift grows with the bob: for a 10px bob the limit is 10 * 0.15 + 0.5 = 2px.
        ctx.Check(maxGap < flying.SpriteRange * 0.15f + 0.5f,
            "it keeps its gap over the sprite the whole way (Flight's lift included)",
            $"gap off by up to {maxGap:0.0}px over a {flying.SpriteRange:0.0}px bob, {flying.Count} frames");
        // The arrow's motion is taken relative to the pointer, so the flight bob cancels out and
        // only the idle bob is compared, to within 1px.
        ctx.Check(Mathf.Abs(flying.ArrowBobRange - still.ArrowBobRange) < 1f,
            "the arrow keeps its own bob on top of the flight bob",
            $"arrow bobbed {flying.ArrowBobRange:0.0}px over the pointer (idle {still.ArrowBobRange:0.0}px); on screen it moved {flying.ArrowRange:0.0}px");
        yield return ctx.Screenshot("flier_turn_pointer");

        // ---- and back down when the lift ends ------------------------------------------------
        actor.DisableFlightHover();
        yield return ctx.Frames(3);
        Sampler landed = new Sampler();
        yield return landed.Collect(pointer, arrow.transform, actor, 3.3f);
        // Besides standing still, the pointer has to come back to the exact grounded gap, within
        // half a pixel, and not stay at the lifted height.
        ctx.Check(landed.PointerRange < 0.5f && Mathf.Abs(landed.FirstGap - restGap) < 0.5f,
            "once Flight ends the pointer is back on its anchor, where it started",
            $"moved {landed.PointerRange:0.00}px, gap {landed.FirstGap:0.0} vs {restGap:0.0}");
        ctx.Check(landed.ArrowBobRange > 2f, "and the arrow still bobs", $"{landed.ArrowBobRange:0.0}px");
    }

    /// <summary>
    /// Runs a battle coroutine on the battle controller and waits up to ten seconds for it
    /// to finish, under the given check name.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        bool done = false;
        // The routine runs on the controller rather than the harness, so it is driven the same way
        // as battle code; the flag is set only once it finishes.
        bc.StartCoroutine(End());
        // If the routine never completes, the check fails after 10 seconds and the caller stops on
        // ctx.Passed.
        yield return ctx.WaitUntil(() => done, 10f, name);

        IEnumerator End()
        {
            yield return routine;
            done = true;
        }
    }

    /// <summary>
    /// Watches a stretch of frames for what the two bobs amounted to: the pointer's screen
    /// position, the arrow's (its parent carrying it), and how far apart they ran.
    /// </summary>
    class Sampler
    {
        readonly List<float> pointerYs = new List<float>();
        readonly List<float> arrowYs = new List<float>();
        readonly List<float> arrowBobs = new List<float>();
        readonly List<float> gaps = new List<float>();
        /// <summary>
        /// Starting at the float extremes means the first sample sets both bounds; SpriteRange
        /// reports 0 until then.
        /// </summary>
        float spriteMin = float.MaxValue, spriteMax = float.MinValue;

        public int Count => pointerYs.Count;
        public float PointerRange => Range(pointerYs);
        public float ArrowRange => Range(arrowYs); // includes the idle bob
        public float ArrowBobRange => Range(arrowBobs);
        public float SpriteRange => Count == 0 ? 0f : spriteMax - spriteMin;
        public float FirstGap => Count == 0 ? 0f : gaps[0];

        public float MaxGapFrom(float gap)
        {
            // With no samples this returns float.MaxValue, so the gap check fails instead of
            // passing on nothing.
            return Count == 0 ? float.MaxValue : gaps.Max(g => Mathf.Abs(g - gap));
        }

        static float Range(List<float> ys)
        {
            return ys.Count == 0 ? 0f : ys.Max() - ys.Min();
        }

        public IEnumerator Collect(Transform pointer, Transform arrow, BattleActor actor, float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                // Yielding before the first read means every sample comes from a rendered frame,
                // including the very first one.
                yield return null;
                float py = BattleStage.HudCamera.WorldToScreenPoint(pointer.position).y;
                float ay = BattleStage.HudCamera.WorldToScreenPoint(arrow.position).y;
                // The sprite goes through the stage's own projection, while the pointer and arrow
                // use the HUD camera, so all three end up in screen pixels.
                float sy = BattleStage.ScreenPointOf(actor.SpriteTransform).y;
                pointerYs.Add(py);
                arrowYs.Add(ay);
                arrowBobs.Add(ay - py);
                // A positive gap means the pointer sits above the sprite, since screen y increases
                // upward.
                gaps.Add(py - sy);
                spriteMin = Mathf.Min(spriteMin, sy);
                spriteMax = Mathf.Max(spriteMax, sy);
            }
        }
    }
}
