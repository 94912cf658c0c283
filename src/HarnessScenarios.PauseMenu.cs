using System.Collections;
using Map;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The pause menu in a fight: the flow to it, the menu itself and its pages,
/// and the combat log.
/// </summary>
public static partial class HarnessScenarios
{
    // ------------------------------------------------------------------
    // The pause menu in a battle.
    //
    // The flow to it runs as a player takes it: a new run, the first fight,
    // and the escape key.
    // ------------------------------------------------------------------

    /// <summary>
    /// The pause menu in a battle — the flow to it, the live run behind it:
    /// opened on the escape key, time stops, nothing in the fight moves while
    /// its pages are open, and every page opens, moves and reads.
    /// </summary>
    static IEnumerator PauseMenu(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Mid-run state is seeded: floor 2, and a formation already used.
        ExpeditionState.Instance.currentFloorNumber = 2;
        // Marking this formation as used makes the fight's pick come from the rest of the pool, so
        // the retry check below compares against a formation chosen with that exclusion in place.
        FormationPools.RestoreUsedFormations(new[] { "soldier_butterfly_bunny" });
        // Captured before the fight so Continue can be checked to land on the floor the run was
        // saved on, here 2.
        int floorBeforeFight = ExpeditionState.Instance.currentFloorNumber;

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        // Held for the RETRY check: a fresh copy of the fight must carry this same formation.
        string formation = ExpeditionState.Instance.currentFormation;

        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(Mathf.Approximately(Time.timeScale, 0f), "time is frozen",
            $"timeScale {Time.timeScale}");
        ctx.Check(BattleController.Instance.IsPaused, "battle loop is parked", null);

        // Two fingerprints two seconds apart must match; any unit, timer or animation that
        // advances with time frozen shows up as a difference, printed as before -> after.
        string before = HarnessFlows.BattleFingerprint();
        yield return ctx.Wait(2f);
        string after = HarnessFlows.BattleFingerprint();
        ctx.Check(before == after, "nothing moves while paused", before == after ? null : before + "  ->  " + after);

        yield return ctx.Screenshot("pause_main");
        if (!ctx.Passed) yield break;

        // Cancel closes it — straight back to the fight.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f,
            "Cancel closes the menu", quiet: true);
        ctx.Check(Time.timeScale > 0f && !BattleController.Instance.IsPaused, "time resumes on close",
            $"timeScale {Time.timeScale}");
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        // The corner button is the other way in.
        var menuButton = Object.FindAnyObjectByType<BattleMenuButton>();
        var fastForward = Object.FindAnyObjectByType<FastForwardButton>();
        ctx.Check(menuButton != null && fastForward != null, "corner button and fast-forward are up");
        // With either button missing the placement checks are skipped; the failed check above
        // already records it.
        if (menuButton != null && fastForward != null)
        {
            // The two share a parent, the corner button directly under
            // fast-forward.
            var buttonRect = (RectTransform)menuButton.transform;
            var fastRect = (RectTransform)fastForward.transform;
            // A missing prompts object or child leaves inspectRect null, which fails the check
            // instead of throwing.
            var inspectRect = Object.FindAnyObjectByType<BattleHoverPrompts>()
                ?.transform.Find("InspectPrompt") as RectTransform;
            ctx.Check(buttonRect.parent == fastRect.parent && HarnessFlows.StacksUnder(buttonRect, fastRect),
                "corner button is under fast-forward", HarnessFlows.DescribeRects(buttonRect, fastRect));
            // And clear of the inspect hint.
            ctx.Check(inspectRect != null && HarnessFlows.IsBelow(buttonRect, inspectRect),
                "corner button is clear of the inspect hint's slot",
                HarnessFlows.DescribeRects(buttonRect, inspectRect));

            // A narrower backdrop pulls fast-forward in, and the corner button
            // must come in with it.
            var backdrop = HarnessFlows.HudInsetBackdrop();
            if (ctx.Check(backdrop != null, "the battle HUD inset has a backdrop"))
            {
                var scale = backdrop.transform.localScale;
                var fastBefore = fastRect.anchoredPosition;
                backdrop.transform.localScale = new Vector3(scale.x * 0.6f, scale.y, scale.z);
                // Two frames let the layout react to the new scale before anything is measured;
                // one frame can read positions from before the change.
                yield return null;
                yield return null;
                ctx.Check(fastRect.anchoredPosition.x < fastBefore.x - 1f,
                    "a narrower backdrop pulls fast-forward in",
                    $"{fastBefore} -> {fastRect.anchoredPosition}");
                ctx.Check(HarnessFlows.StacksUnder(buttonRect, fastRect),
                    "the corner button comes in under it", HarnessFlows.DescribeRects(buttonRect, fastRect));
                yield return ctx.Screenshot("narrow_backdrop_corner");
                // The scale is put back before the next check, or the rest of the scenario would
                // run against a narrowed HUD.
                backdrop.transform.localScale = scale;
                yield return null;
                yield return null;
                // Exact equality is asked of the restored position: fast-forward must return to
                // its very spot, not just near it.
                ctx.Check(fastRect.anchoredPosition == fastBefore
                          && HarnessFlows.StacksUnder(buttonRect, fastRect),
                    "both go back out with the backdrop", HarnessFlows.DescribeRects(buttonRect, fastRect));
            }
        }
        yield return ctx.Screenshot("battle_with_pause_button");
        if (!ctx.Passed) yield break;

        // A mouse click on the corner button is the same as the key.
        ExecuteEvents.Execute(menuButton.gameObject,
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
            ExecuteEvents.pointerClickHandler);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance != null && BattlePauseMenu.Instance.IsShowing,
            3f, "corner button opens the menu", quiet: true);
        if (!ctx.Passed) yield break;

        // RESUME, by its key this time.
        CursorModeService.RequestKeyboardMode(true);
        yield return HarnessFlows.Activate(ctx, "ResumeButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "RESUME closes the menu", quiet: true);
        if (!ctx.Passed) yield break;

        // ------------------------------------------------------------------
        // PARTY — the party sheet, read-only.
        // ------------------------------------------------------------------
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance is { IsOpen: true }, 5f,
            "PARTY opens the read-only field menu", quiet: true);
        if (!ctx.Passed) yield break;
        // Two frames of layout and the sheet's sprites before the shot.
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("pause_party");

        // Cancel comes back to the battle's own menu — not all the way out.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance is not { IsOpen: true }
                                         && BattlePauseMenu.Instance.PageName == "Main",
            5f, "Cancel returns from PARTY to the menu", quiet: true);
        if (!ctx.Passed) yield break;

        // ------------------------------------------------------------------
        // MAP — the map, opened in place and handed back on Cancel.
        // ------------------------------------------------------------------
        yield return HarnessFlows.Activate(ctx, "MapButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Map", 3f, "MAP opens the map",
            quiet: true);
        if (!ctx.Passed) yield break;
        var mapRoot = MapView.Instance.MapRoot;
        // The map is not built here but shown from the map scene kept loaded in the background, so
        // it must be active while the page is open.
        ctx.Check(mapRoot.activeInHierarchy, "map is borrowed from the hidden map scene");
        yield return ctx.Screenshot("pause_map");

        // The arrow keys pan the map.
        var scrollBefore = MapView.Instance.Scroll.transform.localPosition;
        yield return ctx.Hold(KeyBindingManager.GameAction.NavigateRight, 0.8f);
        var scrollAfter = MapView.Instance.Scroll.transform.localPosition;
        ctx.Check(scrollAfter != scrollBefore, "arrow keys pan the map",
            $"{scrollBefore} -> {scrollAfter}");
        yield return ctx.Screenshot("pause_map_panned");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Main", 3f,
            "Cancel returns from MAP to the menu", quiet: true);
        // The map must be hidden again and its scroll put back to where it stood before panning,
        // so the map scene finds it untouched.
        ctx.Check(!mapRoot.activeSelf
                  && MapView.Instance.Scroll.transform.localPosition == scrollBefore,
            "map is handed back exactly as it was");
        if (!ctx.Passed) yield break;

        // ------------------------------------------------------------------
        // RETRY — a fresh copy of the same fight.
        // ------------------------------------------------------------------
        var oldController = BattleController.Instance;
        yield return HarnessFlows.Activate(ctx, "RetryButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Confirm", 3f,
            "RETRY asks to confirm", quiet: true);
        if (!ctx.Passed) yield break;
        yield return ctx.Screenshot("pause_retry_confirm");

        yield return HarnessFlows.Activate(ctx, "ConfirmButton", KeyBindingManager.GameAction.NavigateUp);
        // All three conditions are needed: a new instance alone could still be setting up, and
        // battleInProgress alone would pass on the old fight.
        yield return ctx.WaitUntil(() => BattleController.Instance != null
                                         && BattleController.Instance != oldController
                                         && BattleController.Instance.battleInProgress,
            // A real battle reload takes seconds.
            timeout: 90f, "retry lands in a fresh copy of the fight", quiet: true);
        if (!ctx.Passed) yield break;

        ctx.Check(ExpeditionState.Instance.currentFormation == formation,
            "retry restarts the same fight", $"{formation} -> {ExpeditionState.Instance.currentFormation}");
        ctx.Check(Mathf.Approximately(Time.timeScale, 1f), "retried fight runs at normal time",
            $"timeScale {Time.timeScale}");
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        yield return ctx.Screenshot("retried_battle");
        if (!ctx.Passed) yield break;

        // ------------------------------------------------------------------
        // MAIN MENU — back to the title screen, the run safe, and still
        // continuable from there.
        // ------------------------------------------------------------------
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.Activate(ctx, "MainMenuButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Confirm", 3f,
            "MAIN MENU asks to confirm", quiet: true);
        yield return HarnessFlows.Activate(ctx, "ConfirmButton", KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.WaitUntil(() => Object.FindAnyObjectByType<StartScreen>() != null,
            timeout: 30f, "MAIN MENU reaches the title screen", quiet: true);
        if (!ctx.Passed) yield break;
        // The title fades in, so the shot waits a moment.
        ctx.Check(RunSaveService.HasSave(), "the run is still there to continue");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("title_after_main_menu");

        // Continue is called directly on the title screen rather than pressed through its UI.
        Object.FindAnyObjectByType<StartScreen>().ContinueRun();
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "Continue reaches the map", quiet: true);
        if (!ctx.Passed) yield break;
        ctx.Check(ExpeditionState.Instance.currentFloorNumber == floorBeforeFight,
            "Continue resumes just before the fight",
            $"floor {ExpeditionState.Instance.currentFloorNumber}, expected {floorBeforeFight}");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("continued_map");
    }

    // ------------------------------------------------------------------
    // The combat log: the narrated battle, its button, and the list it
    // opens — scrollable, frozen behind, and set down again on its own key
    // or with Cancel back to the pause menu.
    // ------------------------------------------------------------------
    static IEnumerator CombatLog(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        var controller = BattleController.Instance;

        // Two turns' worth of entries is enough to prove the shape; more than
        // a screenful is added below with filler.
        for (int i = 0; i < 2 && !HarnessFlows.BattleOver(); i++)
        {
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            // The acting unit is remembered so the wait can tell the attack has resolved once the
            // turn passes to someone else.
            var attacker = controller.currentUnit;
            yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => controller.IsTargetSelecting, 5f, "Attack asks for a target",
                quiet: true);
            if (!ctx.Passed) yield break;
            // A short pause lets target selection settle before Confirm, or the press may land
            // before it is listening.
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            // The command resolves and the next unit is up again.
            yield return ctx.WaitUntil(() => controller.currentUnit != attacker || HarnessFlows.BattleOver(),
                45f, "the attack resolves", quiet: true);
            if (!ctx.Passed) yield break;
        }
        if (!ctx.Check(!HarnessFlows.BattleOver(), "the fight is still on after two attacks")) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var entries = BattleLog.Entries;
        // The log is dumped with time, kind and indentation by depth, two spaces per level, so a
        // failing run can be read from the output alone.
        ctx.Log("combat log:\n" + string.Join("\n", System.Linq.Enumerable.Select(entries,
            e => $"{BattleLog.Seconds(e.Time),6} {e.Kind,-9} {new string(' ', 2 * e.Depth)}{StripMarkup(e.Text)}")));

        ctx.Check(entries.Count > 0 && entries[0].Kind == BattleLog.Kind.Battle,
            "the log opens with the battle's start", entries.Count > 0 ? StripMarkup(entries[0].Text) : "empty");
        ctx.Check(System.Linq.Enumerable.Any(entries, e => e.Kind == BattleLog.Kind.Turn),
            "turns are logged");
        ctx.Check(System.Linq.Enumerable.Any(entries,
                e => e.Kind == BattleLog.Kind.Action && StripMarkup(e.Text).Contains("Attack")),
            "the party's attacks are logged");
        ctx.Check(System.Linq.Enumerable.Any(entries,
                e => e.Kind is BattleLog.Kind.Damage or BattleLog.Kind.Miss),
            "hits (or misses) are logged");
        // An enemy action is known by text starting with that enemy's name; matches are on
        // stripped text, so markup tags do not break StartsWith.
        ctx.Check(System.Linq.Enumerable.Any(entries,
                e => e.Kind == BattleLog.Kind.Action
                     && System.Linq.Enumerable.Any(controller.enemyUnits,
                            u => StripMarkup(e.Text).StartsWith(u.UnitName))),
            "the enemies' actions are logged");
        // Each entry is compared with the one before it; a step back of over 0.001 s counts as out
        // of order, so equal or near-equal times do not. An empty or single-entry log yields a
        // range of zero and counts nothing.
        int disordered = System.Linq.Enumerable.Count(
            System.Linq.Enumerable.Range(1, System.Math.Max(0, entries.Count - 1)),
            l => entries[l].Time < entries[l - 1].Time - 0.001f);
        ctx.Check(disordered == 0, "entries run in time order", $"{disordered} step(s) back in time");

        // Two of the same monster tell themselves apart by a letter.
        var duplicate = System.Linq.Enumerable.ToList(System.Linq.Enumerable
            .Select(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.GroupBy(controller.enemyUnits, u => u.UnitName),
                g => System.Linq.Enumerable.Count(g) > 1), g => g.Key));
        string summary = System.Linq.Enumerable.FirstOrDefault(
            System.Linq.Enumerable.Select(entries, e => StripMarkup(e.Text)),
            t => t.StartsWith("Enemies:")) ?? "no Enemies line";
        // This is only checked when the drawn formation has two enemies of one name; otherwise
        // there is nothing to tell apart, and only the first shared name is tested as NAME A and
        // NAME B.
        if (duplicate.Count > 0)
            ctx.Check(summary.Contains(duplicate[0] + " A") && summary.Contains(duplicate[0] + " B"),
                "enemies that share a name are told apart with letters", summary);

        // A screenful plus, so the scrolled-back half is real text, not empty
        // space.
        for (int l = 0; l < 80; l++)
            BattleLog.Add(BattleLog.Kind.Info, $"harness filler {l + 1}");

        var logButton = Object.FindAnyObjectByType<BattleLogButton>();
        var pauseButton = Object.FindAnyObjectByType<BattleMenuButton>();
        if (!ctx.Check(logButton != null && pauseButton != null, "the LOG and pause plates are up")) yield break;
        var logRect = (RectTransform)logButton.transform;
        var menuRect = (RectTransform)pauseButton.transform;
        ctx.Check(logRect.parent == menuRect.parent && HarnessFlows.StacksUnder(logRect, menuRect),
            "the LOG plate is under the pause button", HarnessFlows.DescribeRects(logRect, menuRect));
        // A narrower inset backdrop brings the buttons in toward the middle —
        // the LOG plate must come in beside them.
        var backdrop = HarnessFlows.HudInsetBackdrop();
        if (ctx.Check(backdrop != null, "the battle HUD inset has a backdrop"))
        {
            var scale = backdrop.transform.localScale;
            backdrop.transform.localScale = new Vector3(scale.x * 0.6f, scale.y, scale.z);
            yield return null;
            yield return null;
            ctx.Check(HarnessFlows.StacksUnder(logRect, menuRect),
                "a narrower backdrop brings it in with the pause button",
                HarnessFlows.DescribeRects(logRect, menuRect));
            backdrop.transform.localScale = scale;
            yield return null;
            yield return null;
        }
        yield return ctx.Screenshot("battle_with_log_button");

        // The mouse on the plate opens it exactly as the key does.
        ExecuteEvents.Execute(logButton.gameObject,
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
            ExecuteEvents.pointerClickHandler);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance != null
                                         && BattlePauseMenu.Instance.IsShowing
                                         && BattlePauseMenu.Instance.PageName == "Log",
            3f, "the LOG plate opens the combat log", quiet: true);
        if (!ctx.Passed) yield break;

        var page = BattlePauseMenu.Instance.LogPage;
        ctx.Check(Mathf.Approximately(Time.timeScale, 0f) && controller.IsPaused,
            "the fight is frozen under the log", $"timeScale {Time.timeScale}");
        // Entries is read after the filler was added, so the count includes all eighty lines.
        ctx.Check(page.DrawnEntries == entries.Count, "every entry is drawn",
            $"{page.DrawnEntries} of {entries.Count}");
        // Opens on the newest entries, bottom end up.
        ctx.Check(page.ScrollPosition < 0.01f, "it opens on the newest entries",
            $"scroll {page.ScrollPosition:F2}");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("combat_log");

        // The controller scrolls it.
        CursorModeService.RequestKeyboardMode(true);
        float before = page.ScrollPosition;
        yield return ctx.Hold(KeyBindingManager.GameAction.NavigateUp, 0.6f);
        ctx.Log($"scroll {before:F2} -> {page.ScrollPosition:F2}");
        // The held up arrow must raise the position by more than 0.01, so a tiny drift does not
        // pass as scrolling.
        ctx.Check(page.ScrollPosition > before + 0.01f, "the up arrow scrolls back",
            $"{before:F2} -> {page.ScrollPosition:F2}");
        yield return ctx.Screenshot("combat_log_scrolled");

        // One way back to the fight, whatever opened it.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f,
            "Cancel goes straight back to the fight", quiet: true);
        if (!ctx.Passed) yield break;
        ctx.Check(Time.timeScale > 0f && !controller.IsPaused, "the fight runs again",
            $"timeScale {Time.timeScale}");

        // PAUSE -> COMBAT LOG, and Cancel comes back to the battle's own menu
        // with the cursor on the button that sent us.
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.Activate(ctx, "CombatLogButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Log", 3f,
            "COMBAT LOG opens the log", quiet: true);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Main", 3f,
            "Cancel returns from the log to the menu", quiet: true);
        if (!ctx.Passed) yield break;
        // Returning from the log must leave the cursor on the button that opened it, not reset to
        // the top.
        ctx.Check(BattlePauseMenu.Instance.IsShowing
                  && HarnessFlows.HoverName() == "CombatLogButton",
            "the cursor is back on COMBAT LOG", HarnessFlows.HoverName());
        yield return ctx.Screenshot("pause_menu_with_log");

        // From the menu, the log key opens the log and takes it back again.
        yield return ctx.Press(KeyBindingManager.GameAction.OpenCombatLog);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Log", 3f,
            "the log key opens the log from the menu", quiet: true);
        if (!ctx.Passed) yield break;
        // The log key toggles: pressed again on the log page it returns to the main page rather
        // than closing the menu.
        yield return ctx.Press(KeyBindingManager.GameAction.OpenCombatLog);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Main", 3f,
            "the log key goes back to the menu", quiet: true);

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "Cancel closes the menu",
            quiet: true);
        if (!ctx.Passed) yield break;

        // The plate's prompt reads the log key.
        var labelled = logButton.transform.Find("Prompt")?.GetComponent<Image>()?.sprite;
        // The sprite name is tied to the keyboard binding for the log key; changing that default
        // binding changes this name.
        ctx.Check(labelled != null && labelled.name == "keyboard/j", "the LOG plate shows the log key's prompt",
            labelled != null ? labelled.name : "no sprite");

        // And the key is the way from the battle itself — toggling, so the
        // same key also puts it away.
        yield return ctx.Press(KeyBindingManager.GameAction.OpenCombatLog);
        // Opened from the fight, the log appears inside the pause menu, so both IsShowing and the
        // page name are required.
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.IsShowing
                                         && BattlePauseMenu.Instance.PageName == "Log",
            3f, "the log key opens the log from the fight", quiet: true);
        if (!ctx.Passed) yield break;
        ctx.Check(Mathf.Approximately(Time.timeScale, 0f), "the fight is frozen under it",
            $"timeScale {Time.timeScale}");
        yield return ctx.Press(KeyBindingManager.GameAction.OpenCombatLog);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f,
            "the log key closes it again", quiet: true);
        ctx.Check(Time.timeScale > 0f && !controller.IsPaused, "and the fight runs again",
            $"timeScale {Time.timeScale}");
    }

    static string StripMarkup(string text) => StripTags(text);
}
