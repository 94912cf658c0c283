using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A still mouse is a resting hand, not a hand off the keys.
///
/// The battle cursor runs on the keyboard, so the tooltip and the turn list's
/// DEFEND preview follow it. A resting pointer's jiggle and slow drift must not
/// take over, and neither may a pointer exit sent to what the keys have under
/// the cursor. A real movement of the mouse still hands over to it.
///
/// The pointer is simulated and watched; the real cursor never enters.
/// </summary>
public static class HarnessMouseJitter
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // The finally resets the watch flag and the simulated pointer even when the scenario stops
        // early or fails, so later scenarios don't start with a held pointer.
        try
        {
            var run = Run(ctx);
            while (run.MoveNext())
                yield return run.Current;
        }
        finally
        {
            CursorModeService.WatchSimulatedPointerForTest = false;
            CursorModeService.SimulatePointer(null);
        }
    }

    static IEnumerator Run(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // Past the battle's open animation before the keys drive anything.
        yield return ctx.Wait(0.6f);

        // From here on the pointer is simulated, still, and watched.
        CursorModeService.WatchSimulatedPointerForTest = true;
        CursorModeService.SimulatePointer(Rest);
        yield return ctx.Frames(2);

        // DEFEND by keys.
        for (int i = 0; i < 8 && Command() != "defend"; i++)
            yield return ctx.Press(Command() == "row"
                ? KeyBindingManager.GameAction.NavigateRight
                : KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Check(Command() == "defend", "the battle cursor reaches DEFEND by keys",
            Command() ?? "nothing")) yield break;

        var box = InfoBoxController.Instance;
        yield return ctx.Wait(0.3f);
        // The tooltip text and turn-list preview are taken after the 0.3 s wait so they are the
        // settled DEFEND state the later checks compare against.
        var text = box.CurrentMessage;
        var preview = Snapshot();
        ctx.Check(!string.IsNullOrEmpty(text), "DEFEND's tooltip comes up", text ?? "<none>");
        ctx.Check(CursorModeService.IsKeyboardModeActive, "in keyboard mode");

        // And the mouse stays put: the jiggle of a resting hand, plus a slow
        // drift of 10 px a second.
        float start = Time.unscaledTime;
        float lostAt = -1f, t;
        // Over 3 seconds the 10 px a second drift adds up to 30 px, plus up to 3 px of jiggle on
        // each axis.
        for (int step = 0; (t = Time.unscaledTime - start) < 3f; )
        {
            // At about 60 fps a step every 6 frames gives roughly 10 jiggle positions a second.
            if (Time.frameCount % 6 == 0) step++;      // the ~10 Hz jitter
            CursorModeService.SimulatePointer(Rest + Jiggle[step % Jiggle.Length] +
                new Vector2(10f * t, 0f));
            // Only the first moment of leaving keyboard mode is kept, for the log.
            if (lostAt < 0f && !CursorModeService.IsKeyboardModeActive) lostAt = t;
            yield return null;
        }
        ctx.Check(lostAt < 0f && CursorModeService.IsKeyboardModeActive,
            "a resting hand's jiggle and drift keep the keys in charge",
            lostAt < 0f ? "never left" : $"mouse mode at {lostAt:0.00}s");
        ctx.Check(Command() == "defend", "the cursor stays on DEFEND", Command() ?? "nothing");
        ctx.Check(box.CurrentMessage == text && box.transform.localScale.x > 0.5f,
            "DEFEND's tooltip stays up",
            $"\"{box.CurrentMessage ?? "<none>"}\" scale {box.transform.localScale.x:0.00}");
        ctx.Check(Snapshot() == preview, "the turn list keeps DEFEND's preview", Snapshot());
        yield return ctx.Screenshot("defend_with_resting_mouse");

        // A pointer exit sent to what the keys have under the cursor must not
        // take it away from them.
        SendModuleExit(BattleCursorNavigator.Instance.CurrentHover as MonoBehaviour);
        yield return ctx.Frames(3);
        ctx.Check(Command() == "defend" && box.CurrentMessage == text && Snapshot() == preview,
            "a pointer exit from the still cursor leaves the keys' DEFEND alone",
            $"on {Command() ?? "nothing"}, tooltip \"{box.CurrentMessage ?? "<none>"}\"");

        // And a unit, reached by keys from the commands.
        for (int i = 0; i < 4 && BattleUnitHover.Current == null; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
        var unit = BattleUnitHover.Current;
        if (ctx.Check(unit != null, "Left from the commands reaches a unit",
            unit?.UnitName ?? "nothing"))
        {
            yield return ctx.Wait(0.3f);
            var unitText = box.CurrentMessage;
            var dropped = SendModuleExit(BattleStage.ViewFor(unit) as MonoBehaviour,
                () => BattleUnitHover.Current == unit);
            yield return ctx.Frames(3);
            ctx.Check(BattleUnitHover.Current == unit && box.CurrentMessage == unitText,
                $"a pointer exit from the still cursor leaves the keys' {unit.UnitName} alone",
                $"hover on {BattleUnitHover.Current?.UnitName ?? "nothing"}, box \"{box.CurrentMessage ?? "<none>"}\"{dropped}");
        }

        // And the line still holds: a real movement still hands the reins
        // back. Only a still position's samples are swallowed.
        var from = Rest + new Vector2(30f, 0f);
        for (int i = 1; i <= 4; i++)
        {
            CursorModeService.SimulatePointer(from + new Vector2(30f * i, 0f));
            yield return null;
        }
        yield return ctx.Frames(2);
        ctx.Check(CursorModeService.IsMouseMode, "moving the mouse 120 px hands over to it");
        ctx.Check(BattleCursorNavigator.Instance?.CurrentHover == null,
            "and the battle cursor lets go, as before", Command() ?? "nothing");
    }

    /// <summary>
    /// Sends <c>OnPointerExit</c> through the EventSystem to every object under
    /// <paramref name="target"/> that handles it. Returns, for the log, the
    /// first object whose exit broke <paramref name="holds"/>, or "".
    /// </summary>
    static string SendModuleExit(MonoBehaviour target, System.Func<bool> holds = null)
    {
        if (target == null || EventSystem.current == null) return "";
        // The event is placed at Rest, where the still pointer sits.
        var pointer = new PointerEventData(EventSystem.current) { position = Rest };
        var dropped = "";
        foreach (var go in target.GetComponentsInChildren<Transform>(true)
            .Select(t => t.gameObject))
        {
            if (go.GetComponents<IPointerExitHandler>().Length == 0) continue;
            // The condition is read before each exit so only the object whose exit actually broke
            // it is named, and only the first such object is recorded.
            bool held = holds?.Invoke() ?? true;
            ExecuteEvents.Execute(go, pointer, ExecuteEvents.pointerExitHandler);
            if (held && holds != null && !holds() && dropped.Length == 0)
                dropped = $"; dropped by {go.name} ({string.Join(", ", go
                    .GetComponents<IPointerExitHandler>().Select(h => h.GetType().Name))})";
        }
        return dropped;
    }

    static string Command() => (BattleCursorNavigator.Instance?.CurrentHover as CommandButton)
        ?.commandId;

    /// <summary>The turn list's entries top-down - the scenario's log of the turn list.</summary>
    static string Snapshot() => string.Join(", ", Object.FindObjectsByType<TurnEntry>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None)                // test reads what the game shows
        .OrderByDescending(r => r.transform.position.y)
        .Select(r => r.Forecast?.Unit is { } u
            ? $"{u.UnitName}{(r.Forecast.IsChargeCompletion ? "*" : "")}@{r.Forecast.TicksUntilEvent}"
            : "-"));
    /// <summary>
    /// Every simulated position is taken from this fixed screen point.
    /// </summary>
    static readonly Vector2 Rest = new(450f, 800f);
    static readonly Vector2[] Jiggle =
    {
        // A loose figure-eight within +-3 px: the wobble a hand at rest has,
        // sampled at 10 Hz above. Sign flips included, so a back-and-forth
        // must not hand the device back either.
        new(0f, 0f), new(2f, 1f), new(-1f, 2f), new(3f, -2f), new(-2f, -1f),
        new(1f, 3f), new(-3f, 1f), new(2f, -3f), new(0f, 2f), new(-2f, 0f),
    };
}
