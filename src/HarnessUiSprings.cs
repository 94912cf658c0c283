/*
 * A harness scenario coroutine that drives the game from the title screen through OPTIONS, a new
 * run, the field menu and one battle with its pause menu. It samples transform scales every frame
 * over fixed unscaled-time windows, checking that each spring overshoots and then lands on its
 * rest scale. The steps must run in this order because each starts from the screen the previous
 * one leaves behind. The scenario stops early after steps whose failure would make later checks
 * meaningless. TurnRows rereads the battle's turn-list rows before and after the scenario feeds
 * reordered forecasts to the view.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using static KeyBindingManager.GameAction;

/// <summary>
/// Checks the UI's springs: the cursor's wobble and its settling, the pop of OPTIONS, the field
/// menu, the ability list and the pause menu, and the slides of the battle's turn list.
/// </summary>
public static class HarnessUiSprings
{
    /// <summary>
    /// Passed to StartNewRun, so every run of this scenario starts from the same seed.
    /// </summary>
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Allows up to 60 seconds for the title screen to appear before the check fails.
        yield return ctx.WaitUntil(
            () => Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        // ── The cursor wobbles where it ACTUALLY lands ─────────────────────────────────
        // Which element the cursor shows lives on the navigator, so that's the one read.

        CursorModeService.RequestKeyboardMode(true);
        // Recorded before the press so the check can tell the cursor really moved.
        string before = HarnessFlows.HoverName();
        yield return ctx.Press(NavigateDown, repeats: 1);
        var hovered = (FieldCursorNavigator.Instance.CurrentHover as MonoBehaviour)?.transform;
        if (ctx.Check(hovered != null && hovered.name != before,
                "Down moves the title cursor", $"{before} -> {hovered?.name}"))
        {
            var wobble = hovered.GetComponent<UiWobble>();
            // The test is that there is a bounce at all, not its phase.
            Vector3 rest = Vector3.one;
            float peak = 0f;
            // Unscaled time keeps the sampling window running even when Time.timeScale is changed.
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.35f)
            {
                // Keeps the largest distance of x scale from its rest across every frame, so any
                // frame of the bounce counts. For example, samples of 1.00, 1.08 and 0.97 give a
                // peak of 0.08, which passes the 0.02 threshold.
                peak = Mathf.Max(peak, Mathf.Abs(hovered.localScale.x - rest.x));
                yield return null;
            }
            ctx.Check(wobble != null && peak > 0.02f,
                "the button it lands on boings",
                $"peak {peak:F3}");
            // Unity's Vector3 == is an approximate comparison, so after this second the scale must
            // be within a tiny tolerance of rest, not bit-identical.
            yield return ctx.Wait(1.0f);
            ctx.Check(wobble != null && !wobble.IsWobbling && hovered.localScale == rest,
                "and settles on exactly its own scale",
                $"{hovered.localScale}");
        }

        // ── OPTIONS pops open; its backdrop stays put ──────────────────────────────────

        yield return HarnessFlows.Activate(ctx, "OptionsButton", NavigateDown);
        if (!ctx.Passed) yield break;
        Transform optionsContent = null;
        // The assignment inside the lambda keeps the found Content for use after the wait. It
        // stays null if the canvas or its child is missing.
        yield return ctx.WaitUntil(() =>
            (optionsContent = GameObject.Find("OptionsCanvas")?.transform.Find("Content")) != null,
            3f, "OPTIONS opens");
        if (optionsContent != null)
        {
            // Backdrop is a sibling of Content, and its scale at open time is the baseline it must
            // still have at the end.
            Transform backdrop = optionsContent.parent.Find("Backdrop");
            Vector3 rest = backdrop != null ? backdrop.localScale : Vector3.one;
            // Despite its name, peak tracks the smallest x scale, and grew tracks the largest.
            float peak = float.MaxValue, grew = 0f;
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 1.2f)
            {
                peak = Mathf.Min(peak, optionsContent.localScale.x);
                grew = Mathf.Max(grew, optionsContent.localScale.x);
                yield return null;
            }
            // The scale after 1.2 seconds is the reference. For example, with settled 0.9 the pop
            // must exceed 0.945 and dip below 0.9 at some point.
            float settled = optionsContent.localScale.x;
            // Compared with its resting size, not with 1.
            ctx.Check(grew > settled * 1.05f && peak < settled,
                "OPTIONS pops past its size and back",
                $"{peak:F3}-{grew:F3}, rest {settled:F3}");
            var wobble = optionsContent.GetComponent<UiWobble>();
            ctx.Check(wobble != null && !wobble.IsWobbling && backdrop != null && backdrop.localScale == rest,
                "and settles, the backdrop never moving",
                $"{optionsContent.localScale} / {backdrop?.localScale}");
        }
        // Sends up to four rounds of three Cancel presses and stops as soon as OPTIONS reports
        // closed.
        for (int i = 0; i < 4 && OptionsScreen.IsOpen; i++)
        {
            yield return ctx.Press(Cancel, 3);
            yield return ctx.Wait(0.3f);
        }
        ctx.Check(!OptionsScreen.IsOpen, "Cancel closes OPTIONS");

        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        // ── The field menu pops, and settles just past its size ────────────────────────

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 0);
        // Timing starts right after the key press, so arrived includes any delay before the menu
        // begins to grow.
        float start = Time.unscaledTime;
        yield return ctx.WaitUntil(() => FieldMenu.Instance != null, 2f, "the menu key opens the field menu");
        var menu = FieldMenu.Instance;
        var scaler = menu != null ? menu.GetComponent<SmoothScaler>() : null;
        if (!ctx.Check(scaler != null, "the field menu pops with a SmoothScaler")) yield break;

        // Every ratio below divides by ShownScale, so the checks also hold when the shown scale
        // isn't one.
        Vector3 shown = scaler.ShownScale;
        // arrived stays -1 until the scaler first stops animating. minY and maxY are filled only
        // after that.
        float arrived = -1f, maxX = 0f, minY = float.MaxValue, maxY = 0f;
        bool sawAnimating = false;
        int shot = 0;
        while (Time.unscaledTime - start < 1.4f)
        {
            Vector3 s = menu.transform.localScale;
            maxX = Mathf.Max(maxX, s.x / shown.x);
            // Sampling y only after arrival measures the squash during settling, not the opening
            // growth.
            if (arrived >= 0f) { minY = Mathf.Min(minY, s.y / shown.y); maxY = Mathf.Max(maxY, s.y / shown.y); }
            sawAnimating |= scaler.IsAnimating;
            // Set once, on the first frame IsAnimating is false after having been true. If
            // animation ends at 0.32 s, arrived becomes 0.32.
            if (arrived < 0f && sawAnimating && !scaler.IsAnimating) arrived = Time.unscaledTime - start;
            // Takes up to six screenshots, the first at once and then each time elapsed time
            // passes another 0.07 s. A screenshot's yield replaces the plain frame yield for that
            // frame.
            if (shot < 6 && Time.unscaledTime - start > shot * 0.07f)
            {
                yield return ctx.Screenshot($"field_menu_pop_{++shot}");
            }
            else
            {
                yield return null;
            }
        }
        // The overshoot must stay between 0.5% and 10% of the shown size.
        ctx.Check(maxX > 1.005f && maxX < 1.10f,
            "the field menu pops just past its size (gentle: it's nearly the whole screen)",
            $"peak x{maxX:F3}");
        ctx.Check(arrived > 0f && arrived < 0.5f,
            "and stops counting as animating once it first gets there",
            $"{arrived:F3}s");
        // Requires at least 0.002 of y movement after arrival, for example 0.999 to 1.002.
        ctx.Check(maxY - minY > 0.002f,
            "then eases back, a touch of squash", $"y {minY:F3}-{maxY:F3}");
        // Also requires IsSettling to be false, so the settle phase has finished, not just the
        // first approach.
        ctx.Check(menu.transform.localScale == shown && !scaler.IsSettling,
            "and lands on exactly its shown scale",
            $"{menu.transform.localScale} vs {shown}");

        // Closing: it pops wider still first. Its scale is read only while it's still shown.
        float peakClose = 0f;
        yield return ctx.Press(Cancel);
        float closeStart = Time.unscaledTime;
        while (Time.unscaledTime - closeStart < 0.6f)
        {
            // Once the menu deactivates, its scale no longer counts toward the closing peak.
            if (menu.gameObject.activeInHierarchy)
                peakClose = Mathf.Max(peakClose, menu.transform.localScale.x / shown.x);
            yield return null;
        }
        ctx.Check(peakClose > 1.02f, "closing winds up past its size first", $"peak x{peakClose:F3}");
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "then shuts and is gone");

        // Stops before entering battle if the run is no longer passing.
        if (!ctx.Passed) yield break;

        // ── In battle: the cursor's settle, the ticker's slide, the pause menu ─────────
        // One battle, all three, because they're the same kind of thing and a fight is
        // what gives them something to do.

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        yield return ctx.Press(NavigateDown, repeats: 1);
        var command = (BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour)?.transform;
        // The type test rejects both null and non-UI transforms. The else branch records a forced
        // failure that names what was found.
        if (command is RectTransform)
        {
            float maxDev = 0f;
            var wobble = command.GetComponent<UiWobble>();
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.3f)
            {
                // Measured against one rather than a captured rest, so the command's rest scale is
                // assumed to be one.
                maxDev = Mathf.Max(maxDev, Mathf.Abs(command.localScale.x - 1f));
                yield return null;
            }
            ctx.Check(wobble != null && maxDev > 0.02f,
                $"the command the cursor lands on ({command.name}) boings", $"peak {maxDev:F3}");
            yield return ctx.Wait(1f);
            ctx.Check(wobble != null && !wobble.IsWobbling && command.localScale == Vector3.one,
                "and settles exactly", $"{command.localScale}");
        }
        else ctx.Check(false, "the battle cursor is on a command button",
            command == null ? "nothing" : command.GetType().Name);

        // ABILITY's list pops open just past its size and lands exactly.
        yield return ctx.Press(NavigateUp, repeats: 1);
        // The wait lets the wobble from moving back up die down before ABILITY is activated.
        yield return ctx.Wait(1f);
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ABILITY");
        var list = Object.FindAnyObjectByType<CommandListMenu>();
        var listScaler = list != null ? list.GetComponent<SmoothScaler>() : null;
        if (ctx.Check(listScaler != null, "ABILITY opens the ability list", null))
        {
            shown = listScaler.ShownScale;
            float peak = 0f;
            float t0 = Time.unscaledTime;
            // Samples for one second, with the scale taken relative to the list's shown scale.
            while (Time.unscaledTime - t0 < 1f) { peak = Mathf.Max(peak, list.transform.localScale.x / shown.x); yield return null; }
            ctx.Check(peak > 1.005f && peak < 1.08f,
                "and pops past its size only a little",
                $"peak x{peak:F3}");
            ctx.Check(list.transform.localScale == shown,
                "landing exactly", $"{list.transform.localScale}");
        }
        yield return ctx.Press(Cancel, repeats: 3);
        // Comparing with null also covers a list that has been destroyed, which Unity reports as
        // null.
        yield return ctx.WaitUntil(() => list == null || !list.IsOpen, 3f, "Cancel closes the ability list");
        yield return ctx.Wait(0.8f);

        // The ticker. The view calls UpdateTurnList when the simulated FUTURE changes;
        // re-ordering the forecast is a change to that future, so it's the move the
        // notification answers.
        var view = BattleView.Instance;
        // Snapshot of the rows as displayed, top to bottom. shownEvents holds their forecasts in
        // that order.
        var rows = TurnRows();
        var shownEvents = rows.Select(e => e.Forecast).ToList();
        if (ctx.Check(shownEvents.Count >= 2, "the turn list shows at least two events",
                $"{shownEvents.Count}"))
        {
            // Rotates a copy so the top event moves to the bottom. For example, [A, B, C] becomes
            // [B, C, A]: A should slide down and B should slide up.
            var swapped = shownEvents.ToList();
            var top = swapped[0];
            swapped.RemoveAt(0);
            swapped.Add(top);
            view.UpdateTurnList(swapped, null);
            // One frame lets the view rebuild its rows before their offsets are read.
            yield return null;
            rows = TurnRows();
            // Rows are matched to events with ==, because the row order has changed.
            var oldTop = rows.FirstOrDefault(r => r.Forecast == top);
            var newTop = rows.FirstOrDefault(r => r.Forecast == swapped[0]);
            // A positive offset means the row is drawn above its new slot and is moving down. A
            // negative offset means the opposite.
            ctx.Check(oldTop != null && oldTop.SlideOffset > 1f,
                "an event moved down the list slides down from its old row",
                oldTop != null ? $"{oldTop.SlideOffset:F0}" : "not shown");
            ctx.Check(newTop != null && newTop.SlideOffset < -1f,
                "and the one it passed slides up",
                newTop != null ? $"{newTop.SlideOffset:F0}" : "not shown");
            yield return ctx.Wait(1f);
            ctx.Check(TurnRows().All(r => !r.IsSliding), "and they settle in their rows");

            // When the top event comes due the rest shift up a row. The advanced future is
            // built from what the list ACTUALLY shows.
            int clock = shownEvents[0].TicksUntilEvent;
            var advanced = shownEvents.Skip(1)
                .Select(e => new ForecastEvent
                {
                    Unit = e.Unit, Action = e.Action,
                    IsChargeCompletion = e.IsChargeCompletion,
                    CrowdControlStatus = e.CrowdControlStatus,
                    TicksUntilEvent = e.TicksUntilEvent - clock
                }).ToList();
            // Restores the original order and waits, so the advance starts from settled rows.
            view.UpdateTurnList(shownEvents, null);
            yield return ctx.Wait(1f);
            view.UpdateTurnList(advanced, null);
            yield return null;
            rows = TurnRows();
            // Every one of the first advanced.Count rows must be sliding up by more than one unit.
            int movedUp = rows.Take(advanced.Count).Count(r => r.SlideOffset < -1f);
            ctx.Check(movedUp == advanced.Count,
                "when the top event comes due the rest slide up a row",
                string.Join(", ", rows.Take(advanced.Count).Select(r => $"{r.SlideOffset:F0}")));
            yield return ctx.Wait(1f);
            // Returns the view to the controller's own forecast after the injected lists.
            BattleController.Instance.RestoreNormalForecast();
            yield return ctx.Wait(0.5f);
        }

        // The pause menu pops open, settles exactly, and Confirm squashes the button it's on.
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        // GameObject.Find returns only active objects, so the panel must already be shown.
        var panel = GameObject.Find("MainPanel")?.transform;
        if (ctx.Check(panel != null, "the pause menu has its main panel"))
        {
            float least = float.MaxValue, grew = 0f;
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 1.2f)
            {
                least = Mathf.Min(least, panel.localScale.x);
                grew = Mathf.Max(grew, panel.localScale.x);
                yield return null;
            }
            // The panel's rest scale is taken to be one: it must dip below 0.95 and rise above
            // 1.05.
            ctx.Check(least < 0.95f && grew > 1.05f,
                "the pause panel pops: from small, past its size",
                $"{least:F3}-{grew:F3}");
            ctx.Check(panel.localScale == Vector3.one,
                "and lands exactly", $"{panel.localScale}");
            yield return ctx.Screenshot("pause_settled");

            // The pause menu's buttons are read through the field navigator, not the battle one.
            var btn = (FieldCursorNavigator.Instance.CurrentHover as MonoBehaviour)?.transform;
            float least2 = float.MaxValue;
            yield return ctx.Press(Confirm);
            // Samples six frames right after Confirm, while the squash would be visible.
            for (int i = 0; i < 6 && btn != null; i++)
            {
                least2 = Mathf.Min(least2, btn.localScale.x);
                yield return null;
            }
            // Also passes if no button was hovered, or if Confirm already closed the menu.
            ctx.Check(btn == null || least2 < 0.99f || !BattlePauseMenu.BlocksBattleInput,
                "Confirm squashes the button (or it closed the menu first)", $"least {least2:F3}");
        }
        // Allows up to 3 seconds for the pause menu to stop blocking battle input.
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "the pause menu closes");
    }

    /// <summary>The turn list's rows, top to bottom.</summary>
    static System.Collections.Generic.List<TurnEntry> TurnRows() =>
        Object.FindObjectsByType<TurnEntry>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Where(e => e.Forecast?.Unit != null)
            .OrderByDescending(e => e.transform.position.y)
            .ToList();

}
