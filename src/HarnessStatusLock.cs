using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// Drives the lock-onto-status action with a hud pack loaded.
///
/// A foe is given a set of ailments and the fighter a set of friendly
/// statuses, then each unit is hovered, the lock key is pressed, the
/// cursor is checked to sit on a status icon with a finger pointing at it,
/// Right walks onto the next icon, and the lock key again lets go back
/// onto the unit's view. Afterwards the inspect menu is opened on both.
/// The classic pack is restored at the end.
/// </summary>
public static class HarnessStatusLock
{
    public static IEnumerator Run(HarnessContext ctx, string id)
    {
        yield return HarnessFlows.StartNewRun(ctx, "harness-status-lock");
        if (!ctx.Passed) yield break;

        HudPacks.Reload();
        HudPacks.SetChosen(id);
        // The finally block restores the classic pack on every exit, including the early yield
        // breaks after failed checks.
        try
        {
            // Instant enemy turns keep the wait for the player turn short.
            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
            ExpeditionState.Instance.party =
                PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

            yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            ctx.Check(HudPacks.CurrentId == id,
                "the fight is in " + id, HudPacks.CurrentId);

            BattleController bc = BattleController.Instance;
            BattleUnit foe = bc.Roster.First(u => u.IsEnemy && u.IsAlive());
            // This is read right after the player turn begins, so it is the unit whose turn it is.
            BattleUnit fighter = bc.currentUnit;

            // Ailments on the foe.
            var statuses = new (string id, int turns)[]
            {
                ("poison", 3), ("bleed", 2), ("blind", 1), ("hex", 2),
                ("marked", 2),
            };
            foreach (var (sid, turns) in statuses)
                yield return Apply(foe, sid, turns, bc);

            var friendly = new (string id, int turns)[]
            {
                ("protect", 3), ("haste", 2), ("regenerate", 4),
            };
            foreach (var (sid, turns) in friendly)
                yield return Apply(fighter, sid, turns, bc);

            // Gives the applied statuses time to show their icons before anything is hovered.
            yield return ctx.Wait(0.8f);

            // Keyboard mode hands the cursor to the navigator.
            CursorModeService.RequestKeyboardMode(true);

            yield return Lock(ctx, bc, foe, "foe", id);
            // The fighter pass is skipped once the foe pass has failed.
            if (!ctx.Passed) yield break;
            yield return Lock(ctx, bc, fighter, "fighter", id);

            // With nothing hovering, a baseline shot.
            BattleCursorNavigator.Instance?.ClearHover();
            yield return ctx.Wait(0.4f);
            yield return ctx.Screenshot("inspect_" + id + "_bare");

            // The inspect menu is opened on each unit in turn and closed again.
            foreach ((BattleUnit u, string who) in new[] { (foe, "foe"), (fighter, "fighter") })
            {
                UnitStatusDisplay.GetOrFindInstance()?.ShowForUnit(u);
                yield return ctx.Wait(0.9f);
                // Either inspect surface counts. The check passes if the battle inspect menu is
                // active or if the game's inspect state names this unit.
                ctx.Check(
                    BattleInspectMenu.Instance != null
                    && BattleInspectMenu.Instance.gameObject.activeInHierarchy
                    || (UiGame.InspectOpen && UiGame.InspectedUnit == u),
                    "inspect opens on the " + who, null);
                yield return ctx.Screenshot("inspect_" + id + "_" + who);
                BattleInspectMenu.Instance?.Hide();
                yield return ctx.Wait(0.6f);
            }
        }
        finally
        {
            HudPacks.SetChosen("classic");
        }
    }

    private static IEnumerator Lock(
        HarnessContext ctx, BattleController bc, BattleUnit unit,
        string who, string id)
    {
        // The cursor on the unit first — the lock is a hover key.
        var navigator = BattleCursorNavigator.Instance;
        IHoverTarget view = BattleStage.ViewFor(unit);
        if (!ctx.Check(navigator != null && view != null,
                who + ": the cursor can hover " + unit.UnitName, null))
            yield break;
        // A persistent hover is used so the cursor stays on the unit until the lock key is
        // pressed.
        navigator.ForceHover(view);

        yield return ctx.Wait(0.3f);

        // The number of lockable icons is read before locking and decides whether the Right step
        // runs.
        int stops = UnitStatusDisplay.LockTargets(unit).Count;
        ctx.Check(stops > 0, who + ": " + unit.UnitName
              + "'s statuses have icons to lock onto", stops.ToString());

        yield return ctx.Press(KeyBindingManager.GameAction.ToggleStatusLock);
        yield return ctx.Wait(0.3f);

        var display = UnitStatusDisplay.Instance;
        ctx.Check(display != null && display.IsLocked
                  && display.CurrentUnit == unit,
            who + ": the lock key locks onto " + unit.UnitName,
            display == null ? "no display"
                : $"locked {display.IsLocked} on {display.CurrentUnit?.UnitName}");

        // The cursor sits on their bar rather than on the unit.
        IHoverTarget first = navigator.CurrentHover;
        bool onIcon = first is BattleEffectIconHoverTarget
                      || first is HudStatusHover;
        ctx.Check(onIcon, who + ": the cursor is on a status icon",
                  (first as Component)?.name ?? "nothing");

        // A finger should point at the icon the cursor is on.
        Vector2 iconAt = first is Component c
            ? ScreenPos(c.transform) : new Vector2(-9999f, -9999f);
        // Takes the distance to the closest active finger. With no manager or no active fingers
        // the result is float.MaxValue, so the check below fails rather than passing on an empty
        // set.
        float near = BattleFingersManager.Instance == null ? float.MaxValue
            : BattleFingersManager.Instance.ActiveFingers
                .Where(f => f != null && f.gameObject.activeInHierarchy)
                .Select(f => Vector2.Distance(ScreenPos(f.transform), iconAt))
                .DefaultIfEmpty(float.MaxValue).Min();
        // The 90px tolerance is set for a 1080-line screen and scales with height. At 720 lines it
        // becomes 60px.
        ctx.Check(near < 90f * Screen.height / 1080f,
            who + ": the finger points at it",
            $"nearest finger {near:0}px away");

        // Where the icon's own finger is, plus where every other finger is.
        if (first is HudStatusHover hsh)
        {
            string fingerAt = hsh.Finger == null
                ? "none"
                : $"at {ScreenPos(hsh.Finger.transform)} active {hsh.Finger.gameObject.activeInHierarchy}";
            ctx.Log($"{who}: icon at {iconAt}, its finger {fingerAt}"
                + "; fingers: "
                + string.Join("; ", BattleFingersManager.Instance.ActiveFingers
                    .Where(f => f != null)
                    .Select(f => $"{f.transform.parent?.name} at "
                        + $"{ScreenPos(f.transform)}")));
        }

        ctx.Log($"{id} {who}: {stops} stops, first {(first as Component)?.name}"
                + $" ({first?.GetType().Name})");
        yield return ctx.Screenshot($"status_lock_{id}_{who}");

        // Right walks onto the next icon along the glyph row.
        if (stops > 1)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
            yield return ctx.Wait(0.2f);
            IHoverTarget next = navigator.CurrentHover;
            // The new hover must be a different icon of one of the two icon types. Staying put, or
            // landing elsewhere, fails.
            ctx.Check(next != null && next != first
                      && (next is BattleEffectIconHoverTarget
                          || next is HudStatusHover),
                who + ": Right walks to the next icon",
                (next as Component)?.name ?? "nothing");
            yield return ctx.Screenshot($"status_lock_{id}_{who}_next");
        }

        // Again lets go, back on the unit's view.
        yield return ctx.Press(KeyBindingManager.GameAction.ToggleStatusLock);
        yield return ctx.Wait(0.3f);
        ctx.Check(display != null && !display.IsLocked,
            who + ": the lock key again lets go", null);
        // Releasing the lock should return the hover to exactly the view the lock started from.
        ctx.Check(navigator.CurrentHover == view,
            who + ": and the cursor is back on " + unit.UnitName,
            (navigator.CurrentHover as Component)?.name ?? "nothing");
    }

    /// <summary>
    /// Returns a screen-space point for a UI or world transform. An overlay canvas already places
    /// transforms in screen pixels, and a camera-rendered canvas needs its own camera. Anything
    /// else goes through the stage camera, then the main camera, and falls back to the raw
    /// position.
    /// </summary>
    private static Vector2 ScreenPos(Transform t)
    {
        var canvas = t.GetComponentInParent<Canvas>()?.rootCanvas;
        if (canvas != null)
        {
            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                return t.position;
            if (canvas.worldCamera != null)
                return RectTransformUtility.WorldToScreenPoint(
                    canvas.worldCamera, t.position);
        }
        var cam = BattleStage.Current?.StageCamera != null
            ? BattleStage.Current.StageCamera : Camera.main;
        return cam != null ? (Vector2)cam.WorldToScreenPoint(t.position)
                           : (Vector2)t.position;
    }

    private static IEnumerator Apply(BattleUnit unit, string statusId,
                                     int turns, BattleController bc)
    {
        var header = GameDatabase.Instance.GetStatus(statusId);
        // An unknown status id is skipped silently, so the icon count can come out lower than the
        // list.
        if (header == null) yield break;
        bool done = false;

        // Runs the status coroutine on the controller and raises a flag when it finishes. The
        // outer loop can then wait for it while staying on a five-second budget.
        IEnumerator ApplyAndMark()
        {
            yield return unit.member.BattleApplyStatus(
                new StatusInstance(header) { RemainingTurns = turns },
                unit, unit, true);
            done = true;
        }

        bc.StartCoroutine(ApplyAndMark());
        // Unscaled time keeps the timeout working when the time scale is changed or zero. A status
        // that never finishes stops the wait after five seconds instead of hanging the run.
        float deadline = Time.unscaledTime + 5f;
        while (!done && Time.unscaledTime < deadline) yield return null;
    }
}
