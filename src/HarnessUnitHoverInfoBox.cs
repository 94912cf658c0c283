/*
 * Tests that an enemy's info box appears when the enemy is hovered and stays up while the real
 * pointer rests on a different enemy. After a new run and a six-goblin battle, it makes the
 * enemies durable and waits for a party turn with the command menu up. It parks a simulated
 * pointer on one goblin, found by raycasting a grid of screen points, then force-hovers up to
 * three others through the cursor navigator. For each it checks the message, its persistence, the
 * box scale and BattleUnitHover.Current, and finally hovers the parked goblin. The finally block
 * releases the simulated pointer.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Hovering an enemy pops its text box up and leaves it there while the mouse rests on another enemy.
/// </summary>
public static class HarnessUnitHoverInfoBox
{
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) { yield break; }

        var bc = BattleController.Instance;
        // Nothing but the hover is being tested, so keep the enemies from dying.
        foreach (var unit in bc.enemyUnits)
        {
            unit.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            // HP is set after the modifier so the raised maximum is filled.
            unit.CurrHP = unit.MaxHP;
        }
        // Waits up to 30 seconds for a player turn that is not in target selection.
        yield return ctx.WaitUntil(() => HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting, 30f,
            "a party turn with the command menu up");
        if (!ctx.Passed) { yield break; }
        // A half-second pause before the goblins are gathered.
        yield return ctx.Wait(0.5f);

        // Only living goblins with a view on stage can be hovered or raycast.
        var goblins = bc.enemyUnits.Cast<BattleEnemy>().Where(e => e.CurrHP > 0 && BattleStage.ViewFor(e) != null).ToList();
        // Three is the minimum: one parked and at least two hovered; with exactly three, Take(3)
        // yields only two.
        if (!ctx.Check(goblins.Count >= 3, "at least three goblins to hover", goblins.Count.ToString()))
        {
            yield break;
        }

        // Park the mouse on a goblin we are not about to test, so the switches below are real.
        var parked = goblins[0];
        var parkPoint = FindPointOn(BattleStage.ViewFor(parked));
        if (!ctx.Check(parkPoint.HasValue, "a screen point that hits " + parked.UnitName + "'s view"))
        {
            yield break;
        }
        // The simulated pointer stays on this goblin for the whole loop, so each forced hover
        // differs from what lies under it.
        CursorModeService.SimulatePointer(parkPoint.Value);

        var navigator = BattleView.Instance.CursorNavigator;
        var box = InfoBoxController.Instance;
        try
        {
            foreach (var unit in goblins.Skip(1).Take(3))
            {
                navigator.ForceHover(BattleStage.ViewFor(unit));
                // Two frames pass before the box is read.
                yield return ctx.Frames(2);
                var shown = box.CurrentMessage;
                ctx.Check(!string.IsNullOrEmpty(shown), "hovering " + unit.UnitName + " shows its text", shown ?? "<none>");

                // The message must outlive the time it takes someone to read it, while the mouse
                // still rests on the parked enemy.
                yield return ctx.Wait(0.6f);
                // The text must be unchanged, the box active, and its x scale above 0.5.
                ctx.Check(box.CurrentMessage == shown && box.gameObject.activeInHierarchy && box.transform.localScale.x > 0.5f,
                    unit.UnitName + "'s text is still up 0.6s later with the mouse resting on " + parked.UnitName,
                    $"message \"{box.CurrentMessage ?? "<none>"}\" scale {box.transform.localScale.x:0.00}");
                ctx.Check(ReferenceEquals(BattleUnitHover.Current, unit), unit.UnitName + " is still the hovered unit",
                    BattleUnitHover.Current?.UnitName ?? "nothing");
            }
            yield return ctx.Screenshot("hovered_enemy_infobox");

            // Hovering the goblin under the pointer should also keep a message up.
            navigator.ForceHover(BattleStage.ViewFor(parked));
            yield return ctx.Wait(0.6f);
            ctx.Check(!string.IsNullOrEmpty(box.CurrentMessage) && box.transform.localScale.x > 0.5f, "hovering " + parked.UnitName + ", under the mouse, keeps its text up",
                $"message \"{box.CurrentMessage ?? "<none>"}\" scale {box.transform.localScale.x:0.00}");
        }
        finally
        {
            // Runs whether the loop completes or the scenario ends early inside the try.
            CursorModeService.SimulatePointer(null);
        }
    }

    /// <summary>
    /// Returns the first screen point whose top raycast hit belongs to this view, or null.
    /// </summary>
    private static Vector2? FindPointOn(IBattleUnitView view)
    {
        // Needs an event system and a view that is a Component.
        if (EventSystem.current == null || !(view is Component component))
        {
            return null;
        }
        Vector2 center = BattleStage.ScreenPointOf(view.Root);
        var results = new List<RaycastResult>();
        // Scans dx from -40 to 40 and dy from 0 to 160 in steps of 8: 11 by 21, or 231 points,
        // around the view root's screen point.
        for (var dy = 0; dy <= 160; dy += 8)
        {
            for (var dx = -40; dx <= 40; dx += 8)
            {
                var data = new PointerEventData(EventSystem.current) { position = center + new Vector2(dx, dy) };
                results.Clear();
                EventSystem.current.RaycastAll(data, results);
                // Only the first, frontmost hit counts, and its parent view must be this one.
                if (results.Count > 0 && results[0].gameObject != null && results[0].gameObject.GetComponentInParent<IBattleUnitView>() == view)
                {
                    return data.position;
                }
            }
        }
        return null;
    }
}
