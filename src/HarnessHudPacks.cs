/*
 * Runs a battle in the HUD pack named by id and checks its layout and readouts at several points
 * in the fight: idle, hovering a member, walking the command strip, the ability list, aiming an
 * attack, and three later turns. The coroutine loads the pack, builds a party with spells and key
 * items, enters a six-goblin fight and stacks statuses on two members and two foes before the
 * checks begin. Every check reports through ctx.Check, and steps that later code depends on stop
 * the coroutine once ctx.Passed turns false. ScreenRect and Rects turn RectTransforms into screen
 * rectangles through one shared static corner buffer, and the finally block puts the "classic"
 * pack back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Drives a fight in the chosen HUD pack and checks the battle HUD: ATB ribbon, body borders, pointer,
// command strip, commands, list rows.
//
// It has to hold up to the things that reshuffle the HUD mid-fight — an inspect hover, aiming at a
// target, the ability list, the cursor walking the command strip, and each member's turn
// coming around. Those are the moments where a pack quietly breaks.
public static class HarnessHudPacks
{
    /// <summary>
    /// A fixed seed for StartNewRun, so every run of this harness starts from the same seed.
    /// </summary>
    private const string Seed = "harness-hud-packs";

    public static System.Collections.IEnumerator Run(HarnessContext ctx, string id)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        // Nothing below can run without a started run, so a failed start ends the coroutine here.
        if (!ctx.Passed) yield break;

        HudPacks.Reload();
        var pack = HudPacks.Find(id);
        // On failure, the check's detail lists the id of every loaded pack, so a misspelled id
        // shows what was actually available.
        if (!ctx.Check(pack != null, "the '" + id + "' pack loads", string.Join(", ", HudPacks.Packs.Select(p => p.Id)))) yield break;
        HudPacks.SetChosen(id);

        try
        {
            // This setting is turned on before the fight so the turn loop further down waits
            // through enemy turns with no animation.
            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
            var es = ExpeditionState.Instance;
            es.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
            es.Inventory.Add("potion", 3);
            foreach (string twist in new[] { "ration_tin", "betting_slip", "sapphire_sprout" }) es.AddKeyItem(twist);
            // Every member learns the same five spells so the ability list opened later has rows
            // to lay out.
            foreach (var member in es.party.PartyMembers)
                foreach (string spell in new[] { "fireball", "ice_shard", "cure", "protect", "drain" })
                    member.LearnActive(spell);

            yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            ctx.Check(PackBattleHud.On && HudPacks.CurrentId == id,
                      "the fight is in the " + id + " pack", HudPacks.CurrentId);

            var bc = BattleController.Instance;
            // The lists keep roster order, and later code indexes party[0], party[2], foes[0] and
            // foes[1]. The roster therefore needs at least three party members and two foes, or
            // those lookups throw.
            var party = bc.Roster.Where(u => !u.IsEnemy).ToList();
            var foes = bc.Roster.Where(u => u.IsEnemy).ToList();

            // party[0] gets the most statuses, nine in all. It is the "buffed fighter" whose field
            // icons are counted further down.
            foreach (var (statusId, turns) in new[] { ("protect", 3), ("haste", 2), ("regenerate", 4), ("reflect", 2), ("fury", 3), ("blessed", 2), ("guard_stance", 1), ("insight", 3), ("bleed", 2) })
                yield return Apply(party[0], statusId, turns, bc);
            foreach (var (statusId, turns) in new[] { ("shell", 4), ("mending", 3), ("poison", 2), ("blind", 1), ("hex", 2) })
                yield return Apply(party[2], statusId, turns, bc);
            foreach (var (statusId, turns) in new[] { ("poison", 3), ("bleed", 2), ("blind", 1), ("hex", 2), ("marked", 2), ("expose_armor", 2), ("horrify", 1) })
                yield return Apply(foes[0], statusId, turns, bc);
            foreach (var (statusId, turns) in new[] { ("haste", 2), ("protect", 3), ("slow", 2), ("burn", 4) })
                yield return Apply(foes[1], statusId, turns, bc);
            // Gives the HUD time to show the newly applied statuses before anything is measured.
            yield return ctx.Wait(0.8f);

            // The relic row stays clear of the turn-order ribbon.
            var keyItemBar = UnityEngine.Object.FindObjectsByType<KeyItemBarController>(FindObjectsSortMode.None).FirstOrDefault();
            // The parent of the first TurnEntry is taken as the ribbon area; the search includes
            // inactive entries.
            RectTransform entryArea = BattleView.Instance != null
                ? BattleView.Instance.GetComponentsInChildren<TurnEntry>(true).FirstOrDefault()?.transform.parent as RectTransform
                : null;
            // If either the key-item bar or the ribbon area is missing, the relic check is skipped
            // without a failure.
            if (keyItemBar != null && entryArea != null)
            {
                var bar = Rects(keyItemBar.GetComponentsInChildren<KeyItemBarSlot>().Select(x => (RectTransform)x.transform));
                // Only entries that forecast a unit and have a positive x scale count, so
                // collapsed or empty ribbon slots don't raise false overlaps.
                var entries = Rects(entryArea.GetComponentsInChildren<TurnEntry>().Where(x => x.Forecast?.Unit != null && x.transform.localScale.x > 0f).Select(x => (RectTransform)x.transform));
                // Every bar slot is tested against every visible entry. Rect.Overlaps needs a real
                // intersection, so slots whose edges only touch pass.
                ctx.Check(!bar.Any(r => entries.Any(q => r.Overlaps(q))), id + ": relics clear of the turn list");
            }
            ctx.Check(pack.Warnings.Count == 0, id + ": the pack has no load warnings", string.Join("; ", pack.Warnings));

            // Every HUD region — the ATB ribbon, the key-item bar, the member panels, the command
            // strip — needs to land on screen.
            var offscreen = new List<string>();
            foreach (var place in UnityEngine.Object.FindObjectsByType<HudPlace>(FindObjectsSortMode.None))
            {
                if (!place.isActiveAndEnabled) continue;
                var cg = place.GetComponent<CanvasGroup>();
                if (cg != null && cg.alpha < 0.01f) continue; // a hidden chip holds no screen space
                var r = (RectTransform)place.transform;
                Canvas canvas = r.GetComponentInParent<Canvas>()?.rootCanvas;
                // A null camera makes WorldToScreenPoint treat world coordinates as screen pixels,
                // which is right for overlay canvases.
                Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;
                var corners = new Vector3[4];
                r.GetWorldCorners(corners);
                // GetWorldCorners returns the corners in the order bottom-left, top-left,
                // top-right, bottom-right, so indices 0 and 2 give the minimum and maximum.
                Vector2 lo = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 hi = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                // Two pixels of slack allow for rounding. A region with lo.x = -1.5 passes, while
                // one with lo.x = -3 is reported.
                if (lo.x < -2f || lo.y < -2f || hi.x > Screen.width + 2f || hi.y > Screen.height + 2f)
                    offscreen.Add($"{place.name} ({lo.x:0},{lo.y:0})-({hi.x:0},{hi.y:0})");
            }
            ctx.Check(offscreen.Count == 0, $"{id}: every HUD region is on the {Screen.width}x{Screen.height} screen",
                      string.Join("; ", offscreen));

            // And two regions whose design rects sit apart can't overlap on screen. Hidden or
            // collapsed regions hold no ground.
            var places = UnityEngine.Object.FindObjectsByType<HudPlace>(FindObjectsSortMode.None)
                                           .Where(p => p.isActiveAndEnabled
                                                       && (p.GetComponent<CanvasGroup>() == null || p.GetComponent<CanvasGroup>().alpha >= 0.01f)
                                                       && p.transform.lossyScale.x > 0.01f).ToList();
            var crossing = new List<string>();
            for (int i = 0; i < places.Count; i++)
                for (int j = i + 1; j < places.Count; j++)
                {
                    // Pairs whose design rects overlap are meant to share space, so only pairs
                    // designed apart are measured.
                    if (places[i].DesignRect.Overlaps(places[j].DesignRect)) continue;
                    Rect a = ScreenRect((RectTransform)places[i].transform), b = ScreenRect((RectTransform)places[j].transform);
                    // Overlap is the smaller max minus the larger min. For example, a spanning x
                    // 0..100 and b spanning 90..200 gives 100 - 90 = 10. Regions that sit apart
                    // give a negative value.
                    float overlapX = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
                    float overlapY = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
                    // Both axes must overlap by more than two pixels, so a shared edge or a
                    // one-pixel bleed isn't reported.
                    if (overlapX > 2f && overlapY > 2f)
                        crossing.Add($"{places[i].name} over {places[j].name} by {overlapX:0}x{overlapY:0}");
                }
            ctx.Check(crossing.Count == 0,
                      $"{id}: HUD regions that sit apart don't overlap on the {Screen.width}x{Screen.height} screen",
                      string.Join("; ", crossing));

            var buffedView = BattleStage.ViewFor(party[0]) as BattleActor;
            // A missing or non-BattleActor view counts as zero icons, which fails the check.
            int activeStatusCount = buffedView != null ? buffedView.GetActiveEffectIconHoverTargets().Count : 0;
            ctx.Check(activeStatusCount > 0, id + ": the buffed fighter shows its statuses on the field", activeStatusCount.ToString());
            yield return ctx.Screenshot(id + "_commands");

            // Hovering a party member: its HP readout must not repeat a max the pack already shows.
            var hovered = party[0];
            BattleUnitHover.Hover(hovered);
            yield return ctx.Wait(0.3f);
            HudUnitEntry onMember = UnityEngine.Object.FindObjectsByType<HudUnitEntry>(FindObjectsSortMode.None)
                .FirstOrDefault(e => e.GetComponent<LowerEntryUI>()?.LinkedUnit == hovered);
            TMPro.TMP_Text hp = onMember != null ? onMember.transform.Find("HP/Value")?.GetComponent<TMPro.TMP_Text>() : null;
            bool hasMax = onMember != null && onMember.transform.Find("HudHpMax") != null;
            // The check runs only when the pack shows a separate max (HudHpMax) and the HP text
            // exists. A slash in the HP text would then repeat the max.
            if (hp != null && hasMax)
                ctx.Check(!hp.text.Contains("/"), id + ": hovered HP shows no second max", hp.text);
            yield return ctx.Screenshot(id + "_hover");
            BattleUnitHover.Unhover(hovered);

            // Navigation is enabled and focus is put on "attack" so the Down walk starts from a
            // known button.
            BattleView.Instance?.CommandMenuRoot?.GetComponent<CommandMenu>()?.EnableNavigation();
            BattleView.Instance?.CommandMenuRoot?.GetComponent<CommandMenu>()?.FocusCommandButton("attack");
            yield return ctx.Wait(0.2f);

            // The cursor walking down the command strip.
            var walked = new List<string>();
            // The hover is recorded before each press. The list holds the starting focus plus the
            // results of the first five presses, and where the sixth press lands is never
            // recorded.
            for (int i = 0; i < 6; i++)
            {
                walked.Add(BattleCursorNavigator.Instance?.CurrentHover is MonoBehaviour h ? h.name : "nothing");
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
            }
            ctx.Log("Down walk: " + string.Join(" > ", walked));
            ctx.Check(walked.Contains("DEF") && walked.Contains("ITEM") && walked.Contains("ABILITY"),
                      id + ": Down reaches ABILITY, ITEM and DEF", string.Join(" > ", walked));
            yield return ctx.Wait(0.3f);
            yield return ctx.Screenshot(id + "_cursor");

            yield return HarnessFlows.ActivateBattleCommand(ctx, "ABILITY", true);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            yield return ctx.Screenshot(id + "_abilities");

            // The ability list's column headings.
            var headings = UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t.name.StartsWith("Heading_") && t.isActiveAndEnabled).Select(t => t.text).ToList();
            ctx.Check(headings.Contains("NAME") && headings.Contains("COST"),
                      id + ": the list's column headings show", string.Join(", ", headings));
            // Cancel closes the ability list and returns to the command strip before ATTACK is
            // chosen.
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Wait(0.4f);

            yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK", true);
            if (!ctx.Passed) yield break;
            // Targeting must begin within five seconds, because the foe-tag check below only makes
            // sense while aiming.
            yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, id + ": ATTACK aims");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.4f);
            yield return ctx.Screenshot(id + "_target");

            // A foe's tag must sort above its sprite, or it hides under the body it names.
            var overlaid = UnityEngine.Object.FindObjectsByType<HudFoeTag>(FindObjectsSortMode.None)
                .Select(t => (foe: t, view: t.GetComponentInParent<BattleActor>(), tag: t.GetComponent<Canvas>()))
                .Where(x => x.view != null && x.view.spriteRenderer != null
                            && x.tag.enabled && x.tag.sortingOrder <= x.view.spriteRenderer.sortingOrder)
                .Select(x => $"{x.view.name} tag {x.tag.sortingOrder} body {x.view.spriteRenderer.sortingOrder}")
                .ToList();
            ctx.Check(overlaid.Count == 0, id + ": foe tags draw over their bodies while aimed at", string.Join("; ", overlaid));

            // A readout number that wraps onto a second line has outgrown its column.
            var wrapped = UnityEngine.Object.FindObjectsByType<HudUnitEntry>(FindObjectsSortMode.None)
                .SelectMany(e => e.GetComponentsInChildren<TMPro.TMP_Text>())
                .Where(t => t.isActiveAndEnabled && t.name == "Value" && t.textInfo != null && t.textInfo.lineCount > 1)
                .Select(t => t.text).ToList();
            ctx.Check(wrapped.Count == 0, id + ": readout numbers stay on one line", string.Join(", ", wrapped));
            // Confirm attacks the aimed foe and ends targeting, which lets the turn loop begin.
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);

            // Up to three player turns are spent on DEF so the HUD cycles through members. The
            // loop stops early if the battle ends or a check fails.
            for (int round = 0; round < 3 && ctx.Passed; round++)
            {
                yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || (HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting),
                                           30f, "a member's turn comes up");
                if (!ctx.Passed || HarnessFlows.BattleOver()) break;
                yield return ctx.Wait(0.5f);
                // The acting unit is remembered so the wait below can tell when the turn has moved
                // on.
                var current = bc.currentUnit;
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
                // Any one of these ends the wait: a different unit is acting, no turn is in
                // progress, or DEF has asked for a target.
                yield return ctx.WaitUntil(() => bc.currentUnit != current || !bc.isTakingTurn || bc.IsTargetSelecting,
                                           10f, "DEF takes the turn");
                // If DEF entered targeting, Confirm accepts the default target so the turn can
                // finish.
                if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            }
            // Waits once more for a player turn, or the battle's end, so the final screenshot
            // shows the HUD after several turns.
            yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || (HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting),
                                       30f, "a member's turn comes up");
            yield return ctx.Wait(0.6f);
            yield return ctx.Screenshot(id + "_later");
        }
        finally { HudPacks.SetChosen("classic"); }
    }

    // Applies a status that wears off after the given number of turns.
    private static System.Collections.IEnumerator Apply(BattleUnit unit, string statusId, int turns, BattleController bc)
    {
        // Unknown status ids and null units are skipped without a failure. The source is the
        // current acting unit, or the target itself when none is set.
        var header = GameDatabase.Instance.GetStatus(statusId);
        if (header == null || unit == null) yield break;
        yield return unit.member.BattleApplyStatus(new StatusInstance(header) { RemainingTurns = turns }, unit, bc.currentUnit ?? unit, true);
    }

    /// <summary>
    /// Gives the screen-space rectangle of rt through the same camera choice as the on-screen
    /// check. The min/max pairing keeps the width and height positive even if a camera flips an
    /// axis.
    /// </summary>
    private static Rect ScreenRect(RectTransform rt)
    {
        // Fills the shared Corners buffer. It is read right away, before any other call can
        // overwrite it.
        rt.GetWorldCorners(Corners);
        Canvas canvas = rt.GetComponentInParent<Canvas>()?.rootCanvas;
        Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;
        var lo = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
        var hi = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
        return Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y), Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
    }

    // Scratch for GetWorldCorners, which writes four corners into a caller-supplied array.
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// Same conversion as ScreenRect, applied to each item. Null or inactive transforms are
    /// dropped, so the result can be shorter than the input.
    /// </summary>
    private static List<Rect> Rects(IEnumerable<RectTransform> items)
    {
        var list = new List<Rect>();
        foreach (var rt in items)
        {
            if (rt == null || !rt.gameObject.activeInHierarchy) continue;
            rt.GetWorldCorners(Corners);
            Canvas canvas = rt.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;
            var lo = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            var hi = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            list.Add(Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y), Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y)));
        }
        return list;
    }
}
