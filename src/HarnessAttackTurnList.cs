/*
 * Drives a scripted battle as a coroutine: it starts a seeded run, enters the six_goblins
 * formation, waits for the player's turn and moves the battle cursor onto ATTACK. It records the
 * turn list while ATTACK is hovered, then presses Confirm and samples the list every frame for 1.5
 * unscaled seconds. The setup steps stop the scenario as soon as ctx.Passed turns false or the
 * ATTACK check fails. Rows, Snapshot and HoverLabel read the scene afresh on each call, and the
 * closing checks compare what was sampled against the settled preview.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

/// <summary>
/// The turn list shown once ATTACK is confirmed and the target cursor opens
/// has to be ATTACK's own preview: nothing may be dealt in between, and no
/// row may slide.
/// </summary>
public static class HarnessAttackTurnList
{
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);

        // Presses NavigateDown at most eight times and stops once the hover reads ATTACK; if it
        // never does, the check below fails and reports whatever is hovered.
        for (int i = 0; i < 8; i++)
        {
            if (HoverLabel() == "ATTACK") break;
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        }
        if (!ctx.Check(HoverLabel() == "ATTACK",
            "the battle cursor is on ATTACK", HoverLabel() ?? "nothing")) yield break;

        // Give the navigator a beat to step off ATTACK and back on.
        string startList = Snapshot();
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        yield return ctx.Wait(0.6f);
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp, 3);
        ctx.Check(HoverLabel() == "ATTACK", "back on ATTACK", HoverLabel() ?? "nothing");
        // The wait lets any rows still sliding finish before the check that the list has settled.
        yield return ctx.Wait(1.2f);

        ctx.Log("the turn opened with: " + startList);
        ctx.Check(Rows().All(r => !r.IsSliding), "the list has settled on ATTACK's preview", null);
        string preview = Snapshot();
        ctx.Log("ATTACK's preview: " + preview);

        BattleController bc = BattleController.Instance;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // Watch the list while the target cursor has the screen: any row dealt
        // in here is a row confirming the action said wasn't coming, which is
        // what sliding looked like in-game.
        List<string> dealt = new List<string>();
        // Because last starts as the preview, a snapshot equal to the preview records nothing, and
        // each later change adds one entry tagged with its frame number.
        string last = preview;
        bool slid = false;
        List<string> slidRows = new List<string>();
        float start = Time.unscaledTime;
        // Unscaled time keeps the window at 1.5 seconds even if the game's time scale changes.
        while (Time.unscaledTime - start < 1.5f)
        {
            string now = Snapshot();
            if (now != last)
            {
                dealt.Add($"frame {Time.frameCount}: {now}");
                last = now;
            }
            foreach (TurnEntry row in Rows().Where(r => r.IsSliding))
            {
                slid = true;
                string who = row.Forecast?.Unit?.UnitName ?? "?";
                // Each sliding unit is listed once, and a row without a forecast unit is listed as
                // "?".
                if (!slidRows.Contains(who)) slidRows.Add(who);
            }
            yield return null;
        }

        foreach (string f in dealt) ctx.Log("dealt " + f);

        // bc was taken before Confirm was pressed, so this reads the same controller's state after
        // the window.
        ctx.Check(bc.IsTargetSelecting, "Confirm opens the target cursor", null);
        ctx.Check(Snapshot() == preview,
            "the target cursor's list is ATTACK's preview", Snapshot());
        ctx.Check(dealt.Count == 0,
            "nothing else is dealt in between", string.Join(" | ", dealt));
        ctx.Check(!slid, "and no row slides", string.Join(", ", slidRows));

        yield return ctx.Screenshot("attack_target_turn_list");
    }

    /// <summary>
    /// Sorting by descending world y lists rows top to bottom, and inactive rows are left out.
    /// </summary>
    private static List<TurnEntry> Rows() =>
        Object.FindObjectsByType<TurnEntry>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
              .OrderByDescending(r => r.transform.position.y).ToList();

    private static string Snapshot() => string.Join(", ", Rows().Select(r =>
        r.Forecast?.Unit != null
            ? $"{r.Forecast.Unit.UnitName}{(r.Forecast.IsChargeCompletion ? "*" : "")}@{r.Forecast.TicksUntilEvent}"
            : "-"));

    private static string HoverLabel()
    {
        BattleCursorNavigator nav = BattleCursorNavigator.Instance;
        MonoBehaviour hover = nav?.CurrentHover as MonoBehaviour;
        if (hover == null) return null;
        TMP_Text label = hover.GetComponentInChildren<TMP_Text>();
        // Label text is trimmed and upper-cased, so " Attack " becomes "ATTACK"; with no TMP_Text
        // child, the GameObject's name is used.
        return label != null ? label.text.Trim().ToUpperInvariant() : hover.gameObject.name.ToUpperInvariant();
    }
}
