/*
 * Drives one run through the Round Table key item and checks each visible effect in turn. It
 * builds a six-member party and compares boss relic offers across three acts. It compares the
 * fielded members before and after taking the item. It then enters a fight and checks the unit
 * count, the party panel row layout, the fifth column's placement, the fifth unit's turn and
 * command menu, and the victory rewards list. Steps that later steps depend on end the coroutine
 * when ctx.Passed turns false, while layout checks only record a failure and carry on. WorldRect
 * and Inside turn RectTransforms into world-space rects and compare them with a small tolerance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The Round Table holds five: the first five fight, the sixth watches, and the wider
/// party panel still shows them all.
/// </summary>
public static class HarnessRoundTable
{
    /// <summary>
    /// Passed to StartNewRun so every run of this scenario starts from the same seed.
    /// </summary>
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var state = ExpeditionState.Instance;

        // Six members: the tier-4 party plus a fresh thief and wizard.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        state.AddPartyMember(PartyMemberGenerator.CreatePartyMemberWithDefaultStats("thief", null, null));
        state.AddPartyMember(PartyMemberGenerator.CreatePartyMemberWithDefaultStats("wizard", null, null));
        var members = state.party.PartyMembers.ToList();
        if (!ctx.Check(members.Count == 6, "the party has six members", $"{members.Count}")) yield break;
        // Sets each member to the final value of their maxhp stat, so everyone starts the fight at
        // full health.
        foreach (var m in members) m.CurrHP = m.GetFinalStat("maxhp");

        // Act 2's boss offers the Round Table and no other act's does; act-free relics come
        // from every act.
        var act = state.CurrentAct;
        // The loop overwrites state.CurrentAct for each tested act, and the saved act is put back
        // afterwards. Acts 1 and 3 expect no round_table among the candidates, act 2 expects it,
        // and all three expect meat_grinder.
        foreach (var testedAct in new[] { 1, 2, 3 })
        {
            state.CurrentAct = testedAct;
            var offered = LootRoller.KeyItemCandidates(true).Select(k => k.id).ToList();
            // Comparing Contains against testedAct == 2 lets one check cover presence in act 2 and
            // absence in acts 1 and 3.
            ctx.Check(offered.Contains("round_table") == (testedAct == 2),
                testedAct == 2 ? "the Act 2 boss can offer the Round Table"
                    : $"the Act {testedAct} boss can't offer the Round Table", $"{offered.Count} boss relics");
            ctx.Check(offered.Contains("meat_grinder"),
                $"Act {testedAct}'s boss still offers act-free boss relics (Meat Grinder)");
        }
        state.CurrentAct = act;

        // Without it the party is the first four.
        ctx.Check(state.FieldedMembers().SequenceEqual(members.Take(4)), "without the Round Table the first four fight",
            string.Join(", ", state.FieldedMembers().Select(m => m.Name)));

        // AddKeyItem's boolean result is what is checked as the item being taken.
        ctx.Check(state.AddKeyItem("round_table"), "the Round Table is taken");
        ctx.Check(state.FieldedPartySize == 5, "the Round Table seats five", $"{state.FieldedPartySize}");
        // With six members and a fielded size of five, Take(5) expects party order to decide the
        // fighters, leaving members[5] out.
        ctx.Check(state.FieldedMembers().SequenceEqual(members.Take(5)), "with it the first five fight and the sixth sits out",
            string.Join(", ", state.FieldedMembers().Select(m => m.Name)));

        // On the field: five fighters, the sixth standing by, and a weaker fight.
        yield return HarnessFlows.EnterFormation(ctx, "soldier_butterfly_bunny");
        // Later steps read BattleController state, which only exists once the formation has been
        // entered.
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        var fielded = bc.playerUnits.ToList();
        ctx.Check(fielded.Count == 5, "five party members are on the field", $"{fielded.Count}");
        ctx.Check(fielded.Select(p => p.partyMember).SequenceEqual(members.Take(5)),
            "the fielded five are the first five in party order");
        // members[5] is the sixth member, the one expected to sit out.
        ctx.Check(fielded.All(p => p.partyMember != members[5]), members[5].Name + " (sixth) sits out");
        var enemies = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
        // The Count > 0 term keeps the check from passing vacuously when no live enemies are
        // found.
        ctx.Check(enemies.Count > 0 && !enemies.Any(e => e.battleModifiers.Any(m => m.Source == "round_table")),
            "enemies get no extra HP from the Round Table");

        // The party panel: a row per fielded member, all inside the panel's own box, and
        // the rows shrink to make room rather than piling past the bottom edge.
        var view = BattleView.Instance;
        // A null entry means a fielded unit has no panel row, and the coroutine stops because
        // later lines cast each entry's transform.
        var lowerEntries = fielded.Select(p => view.GetLowerEntry(p)).ToList();
        if (!ctx.Check(lowerEntries.All(e => e != null), "every fielded member has a party panel row")) yield break;
        // The panel rect comes from the first row's parent, so this relies on all rows sharing
        // that parent.
        var panelRect = WorldRect((RectTransform)lowerEntries[0].transform.parent);
        var rows = lowerEntries.Select(e => WorldRect((RectTransform)e.transform)).ToList();
        ctx.Check(rows.All(r => Inside(r, panelRect)), "all five rows sit inside the party panel",
            $"panel {panelRect} rows {string.Join(" ", rows)}");
        // Zip pairs each row with the next one in fielded order. The next row's top must not rise
        // more than 0.5 above the previous row's bottom. With a.yMin = 300, b.yMax = 300.4 passes
        // and 300.6 fails.
        ctx.Check(rows.Zip(rows.Skip(1), (a, b) => b.yMax <= a.yMin + 0.5f).All(x => x),
            "the rows stack top to bottom without overlapping");
        // Each row's width must be within one unit of the panel's width.
        ctx.Check(rows.All(r => Mathf.Abs(r.width - panelRect.width) < 1f), "the shrunken rows still span the panel",
            $"panel width {panelRect.width:F0}, rows {string.Join(" ", rows.Select(r => r.width.ToString("F0")))}");

        // The fifth stands in the fifth column; the wider ground is painted.
        var fifth = fielded[4];
        // Columns count from zero, so column 4 is the fifth.
        ctx.Check(fifth.Position.Column == 4, "the fifth stands in the fifth column", $"{fifth.Position.Column}");
        // Finds the ground renderer by object name. Its sprite name ending in "5" is taken as the
        // five-column ground, and the detail text falls back to "missing".
        var ground = UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None)
            .FirstOrDefault(r => r.name == "party grid background thin");
        ctx.Check(ground != null && ground.sprite != null && ground.sprite.name.EndsWith("5"),
            "the party ground is the five-column one", ground != null && ground.sprite != null ? ground.sprite.name : "missing");

        // ScreenPoint returns a nullable value, so HasValue is checked before its coordinates are
        // used.
        var fifthAt = BattleStage.ScreenPoint(fifth, BattleAnchor.Root);
        ctx.Log($"fifth fighter root at {fifthAt}, party panel top at {panelRect.yMax:F0}");
        ctx.Check(fifthAt.HasValue && fifthAt.Value.y > panelRect.yMax && fifthAt.Value.x < Screen.width,
            "the fifth fighter stands on screen above the party panel");
        yield return ctx.Screenshot("five_fighters");

        // A turn for the fifth seat, and its command menu fits the screen from there too.
        float deadline = Time.realtimeSinceStartup + 90f;
        // Passes each player unit's turn until the fifth unit acts or the battle ends. The
        // 90-second deadline uses real time, so it keeps running even if the game's time scale
        // changes.
        while (bc.currentUnit != fifth && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            // During enemy turns or between turns, the loop waits one frame and tests again.
            if (!HarnessFlows.IsPlayerTurn()) { yield return null; continue; }
            var unit = bc.currentUnit;
            if (unit == fifth) break;
            yield return ctx.Wait(0.3f);
            // Ends the current unit's turn by choosing pass_turn.
            bc.BeginActionSelection("pass_turn");
            // Waits up to 10 seconds for the turn to leave this unit before looping again.
            yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != unit, 10f,
                unit.UnitName + " passes");
            if (!ctx.Passed) yield break;
        }
        // Runs whichever way the loop ended, so the check that follows reports a deadline or
        // battle-over exit as the fifth not getting a turn.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        if (ctx.Check(bc.currentUnit == fifth, "the fifth fighter gets a turn", bc.currentUnit?.UnitName))
        {
            var menuRect = (RectTransform)view.CommandMenuRoot;
            var menuCanvas = menuRect.GetComponentInParent<Canvas>().rootCanvas;
            // For an overlay canvas, WorldToScreenPoint takes a null camera; other render modes
            // use the canvas's own camera.
            var cam = menuCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : menuCanvas.worldCamera;
            var corners = new Vector3[4];
            menuRect.GetWorldCorners(corners);
            var screenCorners = corners.Select(c => RectTransformUtility.WorldToScreenPoint(cam, c)).ToList();
            // The lowest corner gives the menu's bottom and the rightmost corner gives its right
            // edge; the right edge may pass Screen.width by one pixel.
            float bottom = screenCorners.Min(p => p.y), right = screenCorners.Max(p => p.x);
            ctx.Log($"fifth's command menu spans y {bottom:F0}-{screenCorners.Max(p => p.y):F0}, x up to {right:F0}");
            ctx.Check(bottom > panelRect.yMax && right <= Screen.width + 1f,
                "the fifth's command menu sits on screen above the party panel");
            yield return ctx.Screenshot("fifth_fighters_turn");
        }

        // Win, then the rewards: five EXP rows on the victory screen, all in view.
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => view.IsVictoryScreenShowing, 30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(2.5f);
        // Only active entries are counted, sorted top to bottom by world y.
        var entries = UnityEngine.Object.FindObjectsByType<VictoryPartyEntry>(FindObjectsSortMode.None)
            .Where(e => e.isActiveAndEnabled).OrderByDescending(e => e.transform.position.y).ToList();
        ctx.Check(entries.Count == 5, "the rewards list all five fighters", $"{entries.Count}");
        // Guards the use of entries[0] below when no rows were found.
        if (entries.Count > 0)
        {
            // The viewport is taken as the grandparent of the first entry.
            var viewportRect = WorldRect((RectTransform)entries[0].transform.parent.parent);
            var entryRects = entries.Select(e => WorldRect((RectTransform)e.transform)).ToList();
            ctx.Check(entryRects.All(r => Inside(r, viewportRect)), "every fighter's EXP row shows without scrolling",
                $"viewport {viewportRect} rows {string.Join(" ", entryRects)}");
        }
        yield return ctx.Screenshot("five_fighters_rewards");
    }

    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so corners 0 and 2
    /// give the min and max of an unrotated rect.
    /// </summary>
    private static Rect WorldRect(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    /// <summary>
    /// Allows slack on every edge. With the default slack of 1, an inner xMax of 500.8 against an
    /// outer xMax of 500 still counts as inside.
    /// </summary>
    private static bool Inside(Rect inner, Rect outer, float slack = 1f) =>
        inner.xMin >= outer.xMin - slack && inner.xMax <= outer.xMax + slack
        && inner.yMin >= outer.yMin - slack && inner.yMax <= outer.yMax + slack;
}
