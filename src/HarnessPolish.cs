using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Map;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Feedback-layer harness for the input/VFX pass: the title backdrop, the
/// map cursor's node motion, the world shake, and their switches. Every
/// check reads a printed state or a measured effect; the screenshots that
/// go with each are for the human eye only.
/// </summary>
public static class HarnessPolish
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // The title's backdrop: a full-bleed background behind every button,
        // alive from the first frame.
        yield return ctx.WaitUntil(
            () => UnityEngine.Object.FindAnyObjectByType<TitleBackdrop>() != null,
            60f,
            "the title has its backdrop");
        if (!ctx.Passed) yield break;

        TitleBackdrop backdrop = UnityEngine.Object.FindAnyObjectByType<TitleBackdrop>();
        Transform art = backdrop.transform.Find("Art");
        ctx.Check(art != null && art.GetComponent<Image>()?.sprite != null,
            "the backdrop shows a background");
        ctx.Check(backdrop.transform.GetSiblingIndex() == 0, "behind every button");

        // It fades in once, then holds and drifts.
        yield return ctx.WaitUntil(() => backdrop.FadedIn, 2f, "the title fades in");

        float start = backdrop.Drift;
        yield return ctx.Wait(1.5f);
        ctx.Check(Mathf.Abs(backdrop.Drift - start) > 0.5f, "the backdrop drifts",
            $"{start:F1} -> {backdrop.Drift:F1}");

        // Drift stays inside the art: it still covers every point of the
        // screen at its peak.
        RectTransform parent = backdrop.transform.parent as RectTransform;
        RectTransform artRect = art as RectTransform;
        if (parent != null && artRect != null)
        {
            float artWidth = artRect.rect.width * artRect.localScale.x;
            float artHeight = artRect.rect.height * artRect.localScale.y;
            float drift = Mathf.Abs(backdrop.Drift);
            // Each side of the art overhangs the screen by the drift, so the width must beat the
            // screen width by twice the current drift, e.g. a 1920 screen at drift 12 needs at
            // least 1943 after the 1 px slack. Height only has to cover, with no drift term.
            ctx.Check(artWidth >= parent.rect.width - 1f + 2f * drift
                      && artHeight >= parent.rect.height - 1f,
                "the art covers the screen wherever it has drifted",
                $"art {artWidth:F0}x{artHeight:F0}, screen {parent.rect.width:F0}x{parent.rect.height:F0}");
        }
        yield return ctx.Screenshot("title_backdrop");

        // --- The map cursor carries a node's identity ----------------------
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 3);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f,
            "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);   // the panel's entrance finishes
        yield return HarnessFlows.Activate(ctx, "Config", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);   // the page draws and the held cursor goes still
        yield return HarnessFlows.Activate(ctx, "Gameplay", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        // At most six presses, stopping as soon as the hovered row is ScreenShake.
        for (int i = 0; i < 6 && HarnessFlows.HoverName() != "ScreenShake"; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        if (!ctx.Check(HarnessFlows.HoverName() == "ScreenShake",
                "the Gameplay page has Screen Shake", "on " + HarnessFlows.HoverName()))
            yield break;
        // The static the battle reads and the printed row value must agree.
        ctx.Check(BattleStage.ScreenShakeEnabled
                  && HarnessPolish.ValueOf("ScreenShake") == "ON",
            "Screen Shake reads ON by default", HarnessPolish.ValueOf("ScreenShake"));

        // The switch reads back through the static the battle reads.
        // Turning it off is read back the same way.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
        ctx.Check(!BattleStage.ScreenShakeEnabled
                  && HarnessPolish.ValueOf("ScreenShake") == "OFF",
            "Right switches it off", HarnessPolish.ValueOf("ScreenShake"));
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("config_screen_shake_off");

        // Each Cancel backs out one level of the menu; this gives up after eight tries, and the
        // check below decides.
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Wait(0.4f);
        }
        if (!ctx.Check(!HarnessFlows.FieldMenuOpen(), "Cancel leaves the field menu")) yield break;

        var tracker = MapPlayerTracker.Instance;
        var view = MapView.Instance;
        yield return ctx.WaitUntil(() => !tracker.Locked && HarnessFlows.MapHighlight() != null,
            10f, "the keyboard cursor is on a node");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);   // the menu's panel finishes before the map moves

        var reachable = view.MapNodes.Where(n => n.State == NodeStates.Attainable).ToList();
        var locked = view.MapNodes.Where(n =>
                         n.State == NodeStates.Unreachable || n.State == NodeStates.Visited).ToList();
        MapNode from = HarnessFlows.MapHighlight();
        // The comparison node must be reachable and different from the cursor's node, so that it
        // idles rather than holds.
        MapNode start2 = reachable.FirstOrDefault(n => n != from);
        if (!ctx.Check(reachable.Count > 1 && start2 != null, "the first floor has more than one node to pick",
            $"{reachable.Count}"))
            yield break;

        // Breathing: the idle nodes swell above their resting size and
        // recede; the cursor's node grows and rests.
        float loMin = float.MaxValue, loMax = float.MinValue;
        float hiMin = float.MaxValue, hiMax = float.MinValue;
        float locDrift = 0f;
        // Unscaled time keeps the sampling window at 1.6 real seconds even if the game's time
        // scale is paused or changed.
        float deadline = Time.unscaledTime + 1.6f;
        while (Time.unscaledTime < deadline)
        {
            loMin = Mathf.Min(loMin, start2.IconScale); loMax = Mathf.Max(loMax, start2.IconScale);
            hiMin = Mathf.Min(hiMin, from.IconScale); hiMax = Mathf.Max(hiMax, from.IconScale);
            foreach (MapNode n in locked)
                locDrift = Mathf.Max(locDrift, Mathf.Abs(n.IconScale - 1f));
            yield return null;
        }
        // A reachable node's scale may rise above 1 but never dip below it. Allowing a 0.01 slack,
        // the swing must exceed 0.05 and stay under 1.11.
        ctx.Check(loMax - loMin > 0.05f && loMin > 0.99f && loMax < 1.11f,
            "reachable nodes breathe (up from their size, never below)",
            $"{loMin:F3}-{loMax:F3}");
        // The cursor's node rests near 1.2; the band of 1.17 to 1.23 leaves it no room to breathe.
        ctx.Check(hiMin > 1.17f && hiMax < 1.23f, "the cursor's node grows and holds still",
            $"{hiMin:F3}-{hiMax:F3}");
        // Locked nodes are Unreachable or Visited, and their scale must stay within 0.001 of 1 the
        // whole time.
        ctx.Check(locDrift < 0.001f, $"locked nodes ({locked.Count}) hold still", $"drift {locDrift:F4}");
        yield return ctx.Screenshot("map_cursor_node");

        // One key with a fallback: which way reaches another node depends on
        // where the cursor starts.
        MapNode after = null;
        float moveMark = Time.unscaledTime;
        // Down is tried first and Up only if Down left the highlight on the same node, since the
        // start node may sit at an edge in one direction.
        foreach (KeyBindingManager.GameAction step in new[] {
                     KeyBindingManager.GameAction.NavigateDown,
                     KeyBindingManager.GameAction.NavigateUp })
        {
            yield return ctx.Press(step, 3);
            after = HarnessFlows.MapHighlight();
            if (after != from) break;
        }
        if (ctx.Check(after != null && after != from, "the map cursor moves to another node"))
        {
            ctx.Check(HarnessFlows.PlayedSince(moveMark, "ui/cursor"), "moving it plays ui/cursor");
            yield return ctx.Wait(0.5f);
            // The half-second wait lets both nodes' scales ease over, so the new node is at the
            // held size and the old one has fallen back into the breathing band.
            ctx.Check(after.IconScale > 1.17f && from.IconScale < 1.12f,
                "the growth follows the cursor",
                $"new {after.IconScale:F3}, old {from.IconScale:F3}");
        }

        // Move to a fight node, then confirm it: the visited ring draws itself
        // in, and the node's icon pops.
        MapNode fight = HarnessFlows.MapHighlight();
        // This stops after four presses or on a null highlight, and the check below then ends the
        // scenario rather than picking a non-fight node.
        for (int i = 0; i < 4 && fight != null
                        && fight.Node.nodeType != NodeType.MinorEnemy; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
            fight = HarnessFlows.MapHighlight();
        }
        if (!ctx.Check(fight != null && fight.Node.nodeType == NodeType.MinorEnemy,
                "the cursor reaches a fight", fight?.Node.nodeType.ToString()))
            yield break;

        float confirmMark = Time.unscaledTime;
        // A single press, so the count below can require exactly one ui/confirm.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 1);
        int confirms = SoundPlayer.Recent.Count(r => r.time >= confirmMark && r.id == "ui/confirm");
        ctx.Check(confirms == 1, "Confirm on the map plays ui/confirm once", $"{confirms}");

        Image ring = fight.visitedCircleImage;
        if (ring != null)
        {
            // At 0.12 s the ring's fill is expected to be partway, strictly between 0 and 1.
            yield return ctx.Wait(0.12f);   // just into the draw
            float f = ring.fillAmount;
            ctx.Check(f > 0f && f < 1f, "the picked node's ring draws itself in", $"fill {f:F2}");
            ctx.Check(fight.IconScale > 1.05f, "and its icon pops", $"{fight.IconScale:F3}");
            yield return ctx.Screenshot("map_swirl_drawing");
            yield return ctx.Wait(0.5f);
            ctx.Check(ring.fillAmount >= 1f
                      && (fight.visitedCircle == null || fight.visitedCircle.enabled),
                "then the ring is whole", $"fill {ring.fillAmount:F2}");
        }

        // --- The world's hit reaction --------------------------------------
        // A crit jolts the battlefield; the actors stay in their slots and
        // flinch through their own offset.
        yield return ctx.WaitUntil(
            () => BattleController.Instance != null && BattleController.Instance.battleInProgress,
            60f, "fight starts");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var controller = BattleController.Instance;
        var stage = UnityEngine.Object.FindAnyObjectByType<SpriteBattleStage>();
        BattlePlayer pic = controller.playerUnits.First(p => p.IsAlive());
        var pView = BattleStage.ViewFor(pic) as BattleActor;
        BattleEnemy foe = controller.enemyUnits.First(e => e.IsAlive() && !e.IsRemovedFromBattle);
        var fView = BattleStage.ViewFor(foe) as BattleActor;
        if (!ctx.Check(stage != null && pView != null && fView != null, "the sprite stage holds both actors"))
            yield break;

        // The search covers inactive children too, and takes the first object named World under
        // the stage's root. If none is found, the shake-on checks fail, reporting "no World".
        Transform world = stage.transform.root.GetComponentsInChildren<Transform>(true)
                              .FirstOrDefault(t => t.name == "World");
        Vector3 worldRest = world != null ? world.localPosition : Vector3.zero;
        Vector3 actorRest = pView.transform.localPosition;
        // The sampler is a temporary object and is destroyed at the end of the scenario. Sampling
        // runs in LateUpdate, after the frame's animation has moved the offsets.
        var sampler = new GameObject("PolishSampler").AddComponent<PolishSampler>();
        sampler.Watch(stage, pView, fView);
        sampler.Reset();

        // Shake off: the crit's jolt does nothing, the hurt actor still
        // flinches. Shake on: the world kicks a few pixels.
        BattleStage.RaiseUnitHit(pic, 10, BattleController.HitType.PHYSICAL, crit: true);
        yield return ctx.Frames(12);
        // Exact zero holds only if the stage's shake offset never left zero during the 12 frames.
        // Screen Shake was switched off through the config page above, so this crit must be fully
        // suppressed.
        ctx.Check(sampler.MaxShake == 0f, "with Screen Shake off a crit doesn't jolt the field",
            $"{sampler.MaxShake:F4}");
        // A positive x sign for the party member and a negative one for the enemy below is how
        // "away from the other side" is told apart.
        ctx.Check(sampler.MaxKick(pView) > 0.01f && sampler.KickSign(pView) > 0f,
            "the struck party member still flinches, away from the enemies",
            $"{sampler.MaxKick(pView):F4} sign {sampler.KickSign(pView)}");

        BattleStage.SetScreenShakeEnabled(true);
        // The sampler still holds peaks from the shake-off crit; waiting first lets those
        // recoveries end so the Reset below starts from rest.
        yield return ctx.Wait(0.5f);   // let the off-frames' recoveries die down
        sampler.Reset();
        BattleStage.RaiseUnitHit(pic, 10, BattleController.HitType.PHYSICAL, crit: true);
        // Only three frames, so the world is read mid-jolt, before its recovery brings it back to
        // rest.
        yield return ctx.Frames(3);
        ctx.Check(world != null && world.localPosition != worldRest,
            "with Screen Shake on a crit jolts the battlefield",
            world != null ? $"{(world.localPosition - worldRest).magnitude:F4}" : "no World");
        yield return ctx.Screenshot("battle_crit_shake");
        yield return ctx.Wait(0.6f);   // the recovery finishes
        ctx.Check(sampler.MaxShake > 0.005f && sampler.MaxShake < 0.03f,
            "the jolt is a few pixels", $"{sampler.MaxShake:F4}");
        // Exact equality: the recovery has to restore the stored rest position, not just get close
        // to it.
        ctx.Check(world != null && world.localPosition == worldRest
                  && stage.ShakeOffset == Vector3.zero,
            "the battlefield settles back exactly",
            world != null ? $"{world.localPosition - worldRest}" : "no World");
        ctx.Check(pView.ImpactOffset == Vector2.zero
                  && pView.transform.localPosition == actorRest,
            "the sprite springs back home and the actor never left its slot",
            $"{pView.ImpactOffset} {pView.transform.localPosition - actorRest}");

        // A light hit without a crit: the ordinary flinch, no jolt, and a
        // miss moves nothing at all.
        sampler.Reset();
        BattleStage.RaiseUnitHit(pic, 1, BattleController.HitType.PHYSICAL, crit: false);
        // The miss goes to the enemy while the light hit goes to the party member, so a kick on
        // fView can only come from the miss.
        BattleStage.RaiseUnitHit(foe, 0, BattleController.HitType.MISS, crit: false);
        yield return ctx.Frames(12);
        ctx.Check(sampler.MaxShake == 0f, "a light hit doesn't jolt the field",
            $"{sampler.MaxShake:F4}");
        ctx.Check(sampler.MaxKick(fView) == 0f, "a miss doesn't flinch",
            $"{sampler.MaxKick(fView):F4}");

        // A real attack: the struck enemy flinches away from the party and
        // springs back.
        yield return ctx.Wait(0.5f);
        float enemyHpBefore = foe.CurrHP;
        sampler.Reset();
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => controller.IsTargetSelecting, 5f, "Attack asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        // The wait is not critical, so a battle that ends or an attack that misses falls through
        // to the logged branch below instead of stopping the scenario.
        yield return ctx.WaitUntil(() => foe.CurrHP < enemyHpBefore || HarnessFlows.BattleOver(),
            20f, "the attack lands", critical: false);
        yield return ctx.Wait(0.6f);   // the flinch plays out
        if (foe.CurrHP < enemyHpBefore)
        {
            ctx.Check(sampler.MaxKick(fView) > 0.02f && sampler.KickSign(fView) < 0f,
                "the struck enemy flinches away from the party",
                $"{sampler.MaxKick(fView):F4} sign {sampler.KickSign(fView)}");
            if (fView != null)
                ctx.Check(fView.ImpactOffset == Vector2.zero, "and springs back home",
                    $"{fView.ImpactOffset}");
        }
        else
        {
            ctx.Log($"the attack didn't land (HP {foe.CurrHP} of {enemyHpBefore});"
                    + " flinch checked on synthetic hits only");
        }

        UnityEngine.Object.Destroy(sampler.gameObject);
        yield break;
    }

    /// <summary>
    /// The printed state of a config row (its Value child); "<missing>" when
    /// the row or its label isn't there.
    /// </summary>
    internal static string ValueOf(string row)
    {
        GameObject obj = GameObject.Find(row);
        // A row with no child label named Value reads the same as a missing row.
        return obj == null ? "<missing>"
            : obj.GetComponentsInChildren<TMP_Text>()
                .FirstOrDefault(t => t.name == "Value")?.text
              ?? "<missing>";
    }

    /// <summary>
    /// Samples the peak battlefield shake and each watched actor's peak
    /// impact offset for the battle checks.
    /// </summary>
    class PolishSampler : MonoBehaviour
    {
        readonly Dictionary<BattleActor, Vector2> peaks = new Dictionary<BattleActor, Vector2>();
        SpriteBattleStage stage;
        public float MaxShake { get; private set; }

        public void Watch(SpriteBattleStage watchedStage, params BattleActor[] actors)
        {
            stage = watchedStage;
            foreach (BattleActor a in actors) peaks[a] = Vector2.zero;
        }

        public void Reset()
        {
            MaxShake = 0f;
            // Copying the keys to a list first, because the dictionary's values are reassigned
            // while its keys are being enumerated.
            foreach (BattleActor a in peaks.Keys.ToList()) peaks[a] = Vector2.zero;
        }

        public float MaxKick(BattleActor actor) =>
            actor != null && peaks.TryGetValue(actor, out Vector2 v) ? v.magnitude : 0f;

        public float KickSign(BattleActor actor) =>
            actor != null && peaks.TryGetValue(actor, out Vector2 v) ? Mathf.Sign(v.x) : 0f;

        void LateUpdate()
        {
            if (stage != null) MaxShake = Mathf.Max(MaxShake, stage.ShakeOffset.magnitude);
            foreach (BattleActor actor in peaks.Keys.ToList())
            {
                // A destroyed actor compares equal to null under Unity's equality, and it keeps
                // its last recorded peak.
                if (actor == null) continue;
                // The actor's impact offset mapped through its sprite root's
                // transform (not where the renderer ended up after the
                // battlefield's own jolt).
                Transform actorRoot = actor.spriteRenderer != null
                    ? actor.spriteRenderer.transform.parent : actor.transform;
                // TransformVector takes scale and rotation but not position, so a stage or World
                // jolt moving the root never shows up as a kick; only the actor's own impact
                // offset is measured.
                Vector2 rooted = actorRoot != null
                    ? (Vector2)actorRoot.TransformVector(actor.ImpactOffset)
                    : actor.ImpactOffset;
                // Only a larger magnitude replaces the peak, so KickSign reports the x direction
                // of the strongest flinch, not of the latest frame.
                if (rooted.magnitude > peaks[actor].magnitude) peaks[actor] = rooted;
            }
        }
    }
}
