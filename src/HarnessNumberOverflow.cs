/*
 * Starts a run, stretches the party's HP, MP and gold figures, then visits the field menu, a
 * status page, the map and a battle, scanning the digit-bearing texts that pass the visibility
 * filter for ink that runs past their rect or bar. A throwaway probe first proves the scan can
 * catch an overflow. Every scan writes into one sorted dictionary keyed by transform path plus
 * text, so a box seen on several screens is reported once, and the run passes only if that
 * dictionary ends empty. The saved layout setting is put back in the finally block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Audit: does any rendered number overflow its box? This walks every visible,
// filled TMP text, every bar's number, and compares each one's ink with its
// rect.
public static class HarnessNumberOverflow
{
    /// <summary>
    /// Matched against the parsed text, with rich-text tags removed, so a tag alone never makes a
    /// text count as a number.
    /// </summary>
    static readonly Regex Digit = new Regex(@"\d");

    public static IEnumerator Scenario(HarnessContext ctx) => Run(ctx, false);
    public static IEnumerator Handheld(HarnessContext ctx) => Run(ctx, true);

    static IEnumerator Run(HarnessContext ctx, bool handheld)
    {
        // Both stay null until the run starts, so an early break leaves the finally block nothing
        // to restore.
        string layout = null;
        GameplayOptions options = null;
        var found = new SortedDictionary<string, string>();

        try
        {
            yield return HarnessFlows.StartNewRun(ctx,
                handheld ? "number-overflow-handheld" : "number-overflow", 0);
            if (!ctx.Passed) yield break;

            options = MasterSettings.Instance.gameplayOptions;
            layout = options.uiLayout;
            if (handheld)
            {
                options.uiLayout = "handheld";
                ctx.Check(HandheldUi.Active, "the handheld layout is on");
            }
            options.instantEnemyTurns = true;

            // A probe: a long number in a small box must be caught by the scan.
            var reference = Object.FindAnyObjectByType<TextMeshProUGUI>()?.font;
            // The probe borrows the first scene text's font so it measures like real texts; with
            // none found it keeps the TMP default.
            var probeCanvas = new GameObject("OverflowProbe", typeof(Canvas))
                .GetComponent<Canvas>();
            probeCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var t = new GameObject("Probe", typeof(RectTransform))
                .AddComponent<TextMeshProUGUI>();
            t.rectTransform.SetParent(probeCanvas.transform, false);
            // At 60 by 30 units, with auto sizing floored at 18 and wrapping off, the
            // thirteen-character string is expected to stick out, so the check wants exactly one
            // hit.
            t.rectTransform.sizeDelta = new Vector2(60, 30);
            if (reference != null) t.font = reference;
            t.enableAutoSizing = true;
            t.fontSizeMin = 18;
            t.fontSizeMax = 40;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.text = "123456/123456";
            // One frame lets the new canvas lay out before it is measured.
            yield return null;

            var probeFound = new SortedDictionary<string, string>();
            // A separate dictionary keeps the probe's deliberate overflow out of the final result.
            Scan(ctx, "probe", probeCanvas.transform, probeFound);
            ctx.Check(probeFound.Count == 1,
                "the scan catches a number too long for its box",
                string.Join(" | ", probeFound.Values));
            Object.Destroy(probeCanvas.gameObject);

            var inv = ExpeditionState.Instance;
            inv.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
            var members = inv.party.PartyMembers.Take(4).ToList();
            for (int i = 0; i < members.Count; i++)
            {
                // The lead is big so its numbers run long.
                var m = members[i];
                // Only the lead (index 0) gets 150 in both stats; the others get 60 and 40.
                m.SetBaseStat("heart", i == 0 ? 150 : 60);
                m.SetBaseStat("lungs", i == 0 ? 150 : 40);
                // Filling HP and MP to their maximums makes current and max show the same widest
                // value.
                m.CurrHP = m.GetFinalStat("maxhp");
                m.CurrMP = m.GetFinalStat("maxmp");
            }
            // Four figures: the 9999 cap.
            inv.Gold = 9999;
            // Pushes the new gold to the on-screen counters immediately.
            GoldCounterUI.UpdateAllDisplays(inv.Gold);
            ctx.Log("party: " + string.Join(", ", members.Select(m =>
                $"{m.Name} HP {m.CurrHP}/{m.GetFinalStat("maxhp")} "
                + $"MP {m.CurrMP}/{m.GetFinalStat("maxmp")}")));

            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
            yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5,
                "the field menu opens", true);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            var menu = FieldMenu.Instance;
            if (handheld)
            {
                // Enlarge the menu's shown scale, capped at full size.
                var scaler = menu.GetComponent<SmoothScaler>();
                if (scaler != null)
                    scaler.SetShownScale(Mathf.Min(1f, scaler.ShownScale.x * 1.25f));
                yield return ctx.Wait(0.4f);
            }

            Scan(ctx, "field menu", null, found);
            yield return ctx.Screenshot("field_menu");

            yield return HarnessFlows.OpenMemberPage(
                ctx, menu, members[0], "Status", FieldMenu.FieldMenuState.Status);
            // The status page is scanned only if it opened; a failure there still falls through to
            // closing the menu.
            if (ctx.Passed)
            {
                yield return ctx.Wait(0.6f);
                Scan(ctx, "status page", null, found);
                yield return ctx.Screenshot("status_page");
            }

            // Up to eight Cancel presses back out of nested pages, stopping as soon as the menu is
            // closed.
            for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.Wait(0.4f);
            }
            if (!ctx.Check(!HarnessFlows.FieldMenuOpen(), "the field menu closes"))
                yield break;
            Scan(ctx, "map", null, found);

            yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            var bc = BattleController.Instance;
            // Pad the encounter: a boss well into four digits up top, and a
            // party member slowed almost to a stop.
            var boss = bc.enemyUnits.Where(e => e.IsAlive())
                .OrderBy(e => BattleStage.HudAnchor(e).position.y).First();
            // A flat modifier of 3800 minus the current maximum, so a boss with 40 max HP gets
            // +3760.
            boss.AddBattleModifier("maxhp",
                3800f - boss.MaxHP, StatModifierType.Flat, "harness");
            boss.CurrHP = boss.MaxHP;

            // The last living player unit that is not the one currently acting.
            var slow = bc.playerUnits.Last(
                p => p.IsAlive() && p != bc.currentUnit);
            // Removes 95% of final speed, so a speed of 20 gets -19.
            slow.AddBattleModifier("speed",
                -0.95f * slow.GetFinalStat("speed"), StatModifierType.Flat, "harness");

            yield return ctx.Wait(1f);
            Scan(ctx, "battle", null, found);
            yield return ctx.Screenshot("battle");

            // Hover each unit's card and scan again.
            var navigator = BattleView.Instance.CursorNavigator;
            foreach (BattleUnit unit in bc.playerUnits.Where(p => p.IsAlive())
                .Cast<BattleUnit>().Concat(new BattleUnit[] { boss }))
            {
                navigator.ForceHover(BattleStage.ViewFor(unit), false);
                yield return ctx.Wait(0.5f);
                Scan(ctx, $"battle, {unit.UnitName} hovered", null, found);
                // Only the first player unit's hover is screenshotted, and only if it was alive
                // and so in the loop.
                if (unit == bc.playerUnits[0])
                    yield return ctx.Screenshot("battle_lead_hovered");
            }

            // Report every overflow found.
            foreach (var kv in found)
                ctx.Log($"overflow: {kv.Key}: {kv.Value}");
            ctx.Check(found.Count == 0,
                "every number fits its box or bar",
                string.Join(" | ", found.Keys));
        }
        finally
        {
            // Runs on early breaks and exceptions alike, restoring the layout the run started
            // with.
            if (options != null) options.uiLayout = layout;
        }
    }

    static void Scan(HarnessContext ctx, string where, Transform root,
                     SortedDictionary<string, string> found)
    {
        int checkedCount = 0;
        // With no root the whole scene's active texts are searched; with a root, only its active
        // descendants.
        foreach (var text in (root != null
            ? root.GetComponentsInChildren<TMP_Text>(false)
            : Object.FindObjectsByType<TMP_Text>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None)))
        {
            if (text == null || !text.isActiveAndEnabled) continue;
            if (string.IsNullOrEmpty(text.text) || !Digit.IsMatch(text.GetParsedText())) continue;
            if (!Visible(text)) continue;

            // Rebuilds the mesh so textInfo and textBounds reflect the current string and
            // auto-sized font.
            text.ForceMeshUpdate();
            var info = text.textInfo;
            if (info == null || info.characterCount == 0) continue;
            checkedCount++;

            var rect = text.rectTransform;
            var bounds = text.textBounds;
            var local = rect.rect;
            string kind = "its box";

            // A number on a bar is measured against the bar it draws.
            var bar = rect.parent != null
                ? rect.parent.Find("Container") as RectTransform : null;
            // A sibling named "Container" is taken as the bar; the inequality skips a text that is
            // itself named that.
            if (bar != null && bar != rect)
            {
                var c = new Vector3[4];
                bar.GetWorldCorners(c);
                // Corners 0 and 2 are bottom-left and top-right in world space; taking min and max
                // after conversion keeps the rect valid under flips.
                var a = rect.InverseTransformPoint(c[0]);
                var b = rect.InverseTransformPoint(c[2]);
                local = Rect.MinMaxRect(
                    Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                    Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
                kind = "its bar";
            }

            // Horizontal spill only: with a box from -30 to 30 and ink from -34 to 28, this gives
            // max(4, -2) = 4.
            var over = Mathf.Max(local.xMin - bounds.min.x,
                                 bounds.max.x - local.xMax);
            var lines = info.lineCount;
            // Only a break in the middle of a long word counts: breaks
            // between words are the wrapping the layout asks for.
            var broke = lines > 1 && !text.text.Contains(" ")
                && !text.text.Contains("\n");
            // Spill of up to 1.5 units is tolerated.
            if (over <= 1.5f && !broke) continue;
            // Converts the spill to approximate screen pixels for the report.
            var px = over * Mathf.Abs(rect.lossyScale.x) * PixelsPerWorld(text);
            var path = Path(rect) + " \"" + text.GetParsedText() + "\"";
            // The first sighting is kept; because the key includes the text, a changed value is a
            // new entry.
            if (found.ContainsKey(path)) continue;

            found[path] = where + ": "
                + (broke ? $"breaks over {lines} lines, " : "")
                + $"{over:0.#} units (~{px:0} px) past {kind}, "
                + $"size {text.fontSize:0.#} (auto {text.enableAutoSizing}, "
                + $"min {text.fontSizeMin:0.#})";
        }
        ctx.Log($"{where}: checked {checkedCount} numbers, {found.Count} overflowing so far");
    }

    // Screen pixels per world unit, or 1 where that has no meaning.
    static float PixelsPerWorld(TMP_Text text)
    {
        // An overlay canvas already works in pixels, so it and a perspective camera both fall back
        // to 1.
        var canvas = text.canvas != null ? text.canvas.rootCanvas : null;
        if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay) return 1f;
        var cam = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
        if (cam == null || !cam.orthographic) return 1f;
        // For example a 1080-pixel screen with orthographic size 5 gives 108 pixels per unit.
        return Screen.height / (2f * cam.orthographicSize);
    }

    static bool Visible(TMP_Text text)
    {
        // Faint text, or a collapsed scale on either axis, counts as not drawn.
        if (text.color.a < 0.05f || text.alpha < 0.05f) return false;
        var s = text.rectTransform.lossyScale;
        if (Mathf.Abs(s.x) < 1e-5f || Mathf.Abs(s.y) < 1e-5f) return false;
        float alpha = 1f;
        // Group alphas multiply up the parents, stopping at a group that ignores its parents; 0.5
        // times 0.08 gives 0.04, which is hidden.
        for (var t = text.transform; t != null; t = t.parent)
        {
            var cg = t.GetComponent<CanvasGroup>();
            if (cg == null) continue;
            alpha *= cg.alpha;
            if (cg.ignoreParentGroups) break;
        }
        return alpha > 0.05f;
    }

    static string Path(Transform t)
    {
        var names = new List<string>();
        // At most five names from the text upward, with "(Clone)" stripped, joined root-first.
        for (int depth = 0; t != null && depth < 5; depth++, t = t.parent)
            names.Add(t.name.Replace("(Clone)", ""));
        names.Reverse();
        return string.Join("/", names);
    }
}
