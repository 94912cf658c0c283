using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// The coroutines behind harness-scenario.sh. Each returns its findings through ctx.Check and
/// ctx.Screenshot, so the script needs nothing but a process exit code. A new check is a
/// function here and a case in harness-scenario.sh, not a new mode on the game's entry point.
/// </summary>
public static partial class HarnessScenarios
{
    /// Rebinds controls on the real Controls page, and checks what Reset to Defaults puts back.
    ///
    /// Moves the cursor to a slot, presses Confirm, checks that the slot waits for a key, injects
    /// one, and checks where the binding went. Then the alternate and controller slots: a key
    /// another action uses binds with a warning, Escape keeps what was there, and Backspace clears
    /// an alternate key but not an action's last one. Last it picks Reset to Defaults, checks the
    /// keys that come back, and leaves for the Config screen.
    private static IEnumerator ControlsRebind(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        KeyBindingManager bindings = KeyBindingManager.Instance;
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(
            () => FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy,
            5f, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        // The config screen springs open; let the panel settle before driving it.
        yield return ctx.Wait(0.6f);

        yield return HarnessFlows.Activate(ctx, "Config", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        // The panel grows on a timer after opening; a shorter wait can land presses before its
        // rows exist.
        yield return ctx.Wait(0.8f); // the panel's open grows it on a timer
        yield return HarnessFlows.Activate(ctx, "Controls", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;

        ConfigPanel panel = Object.FindAnyObjectByType<ConfigPanel>();
        ControlsPage page = panel != null ? panel.Controls : null;
        yield return ctx.WaitUntil(() => page != null && page.IsOpen, 3f, "the Controls row opens the Controls page");
        if (!ctx.Passed) yield break;

        ctx.Check(HarnessFlows.HoverName() == "Confirm_Key", "the cursor starts on Confirm's key", HarnessFlows.HoverName());

        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("controls");

        // 1. Confirm on a slot waits for the next key.
        yield return NavigateTo(ctx, "OpenCombatLog_Key", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // Passes "not waiting" as the detail when CapturingName is null, so a failure says whether
        // capture never began or began on another slot.
        ctx.Check(page.CapturingName == "OpenCombatLog_Key", "Confirm waits for the new key", page.CapturingName ?? "not waiting");
        yield return ctx.Screenshot("controls_waiting");

        // Navigation and Cancel while waiting must not move the cursor or close the page.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        ctx.Check(page.IsOpen && page.CapturingName == "OpenCombatLog_Key" && HarnessFlows.HoverName() == "OpenCombatLog_Key",
                  "nothing else reacts while it waits", "waiting on " + (page.CapturingName ?? "nothing") + ", cursor on " + HarnessFlows.HoverName());

        page.InjectKey(KeyCode.K);
        // A few frames for the page to apply the injected key and leave capture before the binding
        // is read.
        yield return ctx.Frames(3);

        // Binding a slot must not dim it: it's still the row you're on.
        ctx.Check(page.CapturingName == null && bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 0) == KeyCode.K,
                  "K becomes the combat log key", ControlsPage.KeyName(bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 0)));
        Image lit = GameObject.Find("OpenCombatLog_Key")?.GetComponent<Image>();
        // An alpha over 0.5 is taken to mean the slot is still highlighted.
        ctx.Check(lit != null && lit.color.a > 0.5f, "the slot stays lit under the cursor",
                  lit != null ? lit.color.ToString() : "missing");

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.HoverName() == "ToggleBattleSpeed_Key", "the cursor moves again once it's bound", HarnessFlows.HoverName());

        // 2. Alternate key: F is Battle Speed's, so binding it comes with a warning.
        yield return NavigateTo(ctx, "OpenCombatLog_Key", KeyBindingManager.GameAction.NavigateUp);
        yield return NavigateTo(ctx, "OpenCombatLog_AltKey", KeyBindingManager.GameAction.NavigateRight);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        page.InjectKey(KeyCode.F);
        yield return ctx.Frames(3);
        ctx.Check(bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 1) == KeyCode.F
                  && page.HintText.Contains("Battle Speed"),
                  "a key Battle Speed uses binds, with a warning", page.HintText);
        yield return ctx.Screenshot("controls_conflict");

        // The controller slot takes a controller button.
        yield return NavigateTo(ctx, "OpenCombatLog_Controller", KeyBindingManager.GameAction.NavigateRight);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        page.InjectKey(KeyCode.JoystickButton9);
        yield return ctx.Frames(3);
        ctx.Check(bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 2) == KeyCode.JoystickButton9, "R3 becomes the combat log button",
                  ControlsPage.KeyName(bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 2)));

        // Escape keeps what was there.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        page.InjectKey(KeyCode.Escape);
        yield return ctx.Frames(3);
        ctx.Check(page.CapturingName == null && bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 2) == KeyCode.JoystickButton9,
                  "Escape keeps what was there");

        // Returns to the alternate column first, so pressing up then walks that column to Up's
        // alternate slot.
        yield return NavigateTo(ctx, "OpenCombatLog_AltKey", KeyBindingManager.GameAction.NavigateLeft);

        // Backspace clears an alternate key.
        yield return NavigateTo(ctx, "NavigateUp_AltKey", KeyBindingManager.GameAction.NavigateUp);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        page.InjectKey(KeyCode.Backspace);
        yield return ctx.Frames(3);
        ctx.Check(bindings.GetKey(KeyBindingManager.GameAction.NavigateUp, 1) == KeyCode.None, "Backspace clears Up's alternate key");

        // But not an action's last key: the page refuses and says why, and the key stays.
        yield return NavigateTo(ctx, "NavigateUp_Key", KeyBindingManager.GameAction.NavigateLeft);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        page.InjectKey(KeyCode.Backspace);
        yield return ctx.Frames(3);
        // Up's first key is expected to still be UpArrow, with a hint containing "needs"
        // explaining the refusal.
        ctx.Check(bindings.GetKey(KeyBindingManager.GameAction.NavigateUp, 0) == KeyCode.UpArrow && page.HintText.Contains("needs"),
                  "Up's last key can't be cleared", page.HintText);

        yield return ctx.Screenshot("controls_rebound");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !page.IsOpen, 3f, "Cancel goes back to the Config rows");
        if (!ctx.Passed) yield break;
        ctx.Check(HarnessFlows.HoverName() == "Controls", "on the Controls row", HarnessFlows.HoverName());
        string customRow = GameObject.Find("Controls")?.transform.Find("Value")?.GetComponent<TMP_Text>()?.text;
        ctx.Check(customRow == "CUSTOM", "the Controls row says CUSTOM", customRow ?? "missing");

        // 3. Reset to Defaults: every binding back to its shipped keys.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => page.IsOpen, 3f, "the Controls page opens again");
        if (!ctx.Passed) yield break;

        // Up to 20 presses here, since the reset row sits below every binding row, further than
        // the default 12 reaches.
        yield return NavigateTo(ctx, "ResetControls", KeyBindingManager.GameAction.NavigateDown, 20);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // Checks one rebound slot of each kind: the primary and controller slots changed in steps
        // 1 and 2, and the alternate cleared with Backspace.
        ctx.Check(!bindings.HasRebinds
                  && bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 0) == KeyCode.J
                  && bindings.GetKey(KeyBindingManager.GameAction.OpenCombatLog, 2) == KeyCode.JoystickButton3
                  && bindings.GetKey(KeyBindingManager.GameAction.NavigateUp, 1) == KeyCode.W,
                  "Reset to Defaults puts every control back");
        yield return ctx.Screenshot("controls_reset");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !page.IsOpen, 3f, "Cancel leaves the Controls page");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);

        // Not just "not Controls": the panel used to come back one row low after any change
        // above it, and still read "Controls".
        ctx.Check(HarnessFlows.HoverName() != "Controls" && HarnessFlows.HoverName() != "Audio", "and then the Config screen",
                  HarnessFlows.HoverName());
    }

    /// Presses one direction until the cursor is on the named row, or gives up after maxPresses.
    private static IEnumerator NavigateTo(HarnessContext ctx, string name, KeyBindingManager.GameAction direction, int maxPresses = 12)
    {
        // Stops early once the cursor is on the row; the check after the loop fails the run if
        // maxPresses presses never reach it.
        for (int i = 0; i < maxPresses && HarnessFlows.HoverName() != name; i++)
            yield return ctx.Press(direction);
        ctx.Check(HarnessFlows.HoverName() == name, "cursor reaches " + name, "on " + HarnessFlows.HoverName());
    }

    /// Wins a fight with the whole party one point short of a level, and pauses on the level-up
    /// screen, the stat points screen and the continue prompt. Each time the pause menu freezes
    /// time, PARTY opens a read-only look at the party and comes back, and RESUME leaves the
    /// screen underneath as it was.
    private static IEnumerator VictoryPause(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        // One experience point short of the next level, so the win levels everyone up.
        foreach (BattlePlayer unit in BattleController.Instance.playerUnits)
        {
            PartyMember member = unit.partyMember;
            // Raises each member's experience to one point below the next level's threshold, never
            // lowers it. Example: at level 3 with a threshold of 120 for level 4, Exp becomes 119,
            // so any experience from the win levels everyone up. A member already past 119 keeps
            // their value.
            member.Exp = Mathf.Max(member.Exp, LuaLevelingRules.GetExpForLevel(member, member.Level + 1) - 1);
        }

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        FieldMenu menu = BattleController.Instance.fieldMenu;
        yield return ctx.WaitUntil(() => menu.isActiveAndEnabled && menu.IsVictoryFlowActive, 15f, "the level-up screens come up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);
        yield return ctx.Screenshot("level_up");

        // The level-up screen.
        string screen = LevelUpScreen(menu);
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        FieldMenuInspectOverlay overlay = FieldMenuInspectOverlay.Instance;
        // Passes when no overlay exists, or when one exists but is neither open nor opening. The
        // && binds tighter than ||.
        ctx.Check(overlay is null || !overlay.IsOpen && !overlay.IsBusy, "the menu key no longer opens the party screen directly");
        ctx.Check(Mathf.Approximately(Time.timeScale, 0f), "time is frozen", $"timeScale {Time.timeScale}");
        yield return ctx.Screenshot("level_up_paused");

        yield return HarnessFlows.Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
        // `?.IsOpen == true` treats a missing overlay the same as a closed one.
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance?.IsOpen == true, 5f, "PARTY opens the read-only field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("level_up_party");

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance?.IsOpen != true && BattlePauseMenu.Instance.PageName == "Main",
                                   5f, "the menu key returns from PARTY to the pause menu");
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.Activate(ctx, "ResumeButton", KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "RESUME closes the menu");
        if (!ctx.Passed) yield break;
        ctx.Check(Time.timeScale > 0f, "time resumes on close", $"timeScale {Time.timeScale}");
        ctx.Check(menu.IsVictoryFlowActive && LevelUpScreen(menu) == screen, "the level-up screen is as it was",
                  screen + " -> " + LevelUpScreen(menu));

        // The stat points screen.
        yield return AdvanceLevelUps(ctx, menu, () => menu.IsLevelUpPanelActive);
        if (!ctx.Check(menu.IsLevelUpPanelActive, "the stat points screen comes up")) yield break;
        yield return ctx.Wait(0.5f);

        // Records the selected member's unspent points, -1 when nothing is selected, and the stat
        // row under the cursor, so the check after RESUME can tell the pause spent nothing and put
        // the cursor back.
        PartyMember leveled = menu.GetSelectedEntry()?.partyMember;
        int points = leveled?.UnspentStatPoints ?? -1;
        IHoverTarget row = FieldCursorNavigator.Instance.CurrentHover;
        screen = LevelUpScreen(menu);
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.Screenshot("stat_points_paused");

        yield return HarnessFlows.Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance?.IsOpen == true, 5f, "PARTY opens over the stat points screen");
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance?.IsOpen != true && BattlePauseMenu.Instance.PageName == "Main",
                                   5f, "Cancel returns from PARTY to the pause menu");

        yield return HarnessFlows.Activate(ctx, "ResumeButton", KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "RESUME closes the menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(LevelUpScreen(menu) == screen && (leveled?.UnspentStatPoints ?? -1) == points, "the pause menu spends no stat points",
                  $"{screen}, {points} points -> {LevelUpScreen(menu)}, {leveled?.UnspentStatPoints} points");
        ctx.Check(row is CoreStatEntry && FieldCursorNavigator.Instance.CurrentHover == row, "the cursor is back on the stat row it left",
                  "left " + ((row as MonoBehaviour)?.name ?? "nothing") + ", on " + HarnessFlows.HoverName());

        // The continue prompt.
        yield return AdvanceLevelUps(ctx, menu, ContinueShowing);
        if (!ctx.Check(ContinueShowing(), "the continue prompt comes up")) yield break;

        screen = LevelUpScreen(menu);
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance?.IsOpen == true, 5f, "PARTY opens over the continue prompt");
        if (!ctx.Passed) yield break;
        // Checked while PARTY is still open: the same Confirm that chose PARTY must not also reach
        // the continue button underneath.
        ctx.Check(ContinueShowing() && LevelUpScreen(menu) == screen, "confirming PARTY does not press continue underneath",
                  screen + " -> " + LevelUpScreen(menu));
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance?.IsOpen != true && BattlePauseMenu.Instance.PageName == "Main",
                                   5f, "Cancel returns from PARTY to the pause menu");

        yield return HarnessFlows.Activate(ctx, "ResumeButton", KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "RESUME closes the menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(ContinueShowing() && LevelUpScreen(menu) == screen, "confirming RESUME does not press continue either",
                  screen + " -> " + LevelUpScreen(menu));

        // `() => false` never holds, so this only stops when the victory flow ends or the sixteen
        // steps run out.
        yield return AdvanceLevelUps(ctx, menu, () => false);
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady(), 30f,
                                   "the level-ups finish and the map comes back");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("map_after_level_ups");
    }

    /// A one-line description of where the level-up flow stands, to compare before and after.
    private static string LevelUpScreen(FieldMenu menu)
    {
        return $"{menu.GetSelectedEntry()?.partyMember?.Name} {menu.currentState} stats {menu.IsLevelUpPanelActive} continue {ContinueShowing()}";
    }

    private static bool ContinueShowing()
    {
        PostVictoryContinueButton button = Object.FindAnyObjectByType<PostVictoryContinueButton>();
        return button != null && button.isActiveAndEnabled;
    }

    /// Steps through the level-up flow until `until` holds or the flow ends: presses continue,
    /// puts in all stat points, or takes the sigil under the cursor.
    private static IEnumerator AdvanceLevelUps(HarnessContext ctx, FieldMenu menu, Func<bool> until)
    {
        // Sixteen steps at most, so a flow that never reaches `until` or its end cannot hang the
        // run. Each step waits one second.
        for (int i = 0; i < 16; i++)
        {
            // Leaves as soon as the battle or the victory flow is gone; the `until` test comes
            // after this, so `() => false` simply runs the flow to its end.
            if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive)
                yield break;
            if (until())
                yield break;

            if (ContinueShowing())
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            else if (menu.IsLevelUpPanelActive)
            {
                PartyMember member = menu.GetSelectedEntry()?.partyMember;
                // Zeroing the points before calling OnAllStatsPutIn stands in for spending them
                // one by one.
                if (member != null)
                    member.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
            }
            else
            {
                ctx.Log("sigil pick: taking " + HarnessFlows.HoverName());
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            yield return ctx.Wait(1f);
        }
    }

    /// Fights each formation twice headless, once on the sprite stage and once on the 3D
    /// placeholder stage, and checks that both logs match line for line.
    private static IEnumerator StageSwap(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        BattleController.PresenterOverride = new HeadlessBattlePresenter();
        // With RJ_SWEEP_ONLY set, the sweep's own filter decides the formations and
        // RJ_STAGE_SWAP_ALL is ignored. Otherwise RJ_STAGE_SWAP_ALL=1 takes every formation, and
        // anything else takes the StageSwapFormations list. Empty ids are always dropped.
        bool only = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RJ_SWEEP_ONLY"));
        bool all = Environment.GetEnvironmentVariable("RJ_STAGE_SWAP_ALL") == "1";
        List<string> formations = GameDatabase.Instance.GetAll<FormationJson>()
            .Select(f => f.id)
            .Where(id => !string.IsNullOrEmpty(id) && (only ? HarnessFlows.SweepIncludes(id) : all || StageSwapFormations.Contains(id)))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();

        List<string> diverged = new List<string>();
        int placeholderFights = 0;
        try
        {
            // Uncaps the frame rate so headless fights finish as fast as the machine allows; the
            // finally block puts it back to 60.
            Application.targetFrameRate = -1;
            foreach (string formation in formations)
            {
                List<string> sprite = new List<string>();
                List<string> placeholder = new List<string>();
                yield return HarnessFlows.FightHeadless(ctx, formation, 20f, sprite, false, false, false, false);

                int before = HarnessFlows.PlaceholderStagesCreated;
                using (HarnessFlows.UsePlaceholderStage())
                {
                    yield return HarnessFlows.FightHeadless(ctx, formation, 20f, placeholder, false, false, false, false);
                }
                // A fight counts toward the 3D total only if it raised the placeholder stage
                // counter, so a fight that silently kept the sprite stage fails the per-formation
                // count check below.
                if (HarnessFlows.PlaceholderStagesCreated > before)
                    placeholderFights++;

                int divergence = -1;
                // Walks to the longer log's length, so a log that is a prefix of the other still
                // counts as diverging, at the first line the shorter one lacks. The loop stops at
                // the first difference.
                for (int i = 0; i < Mathf.Max(sprite.Count, placeholder.Count) && divergence < 0; i++)
                {
                    if (i >= sprite.Count || i >= placeholder.Count || sprite[i] != placeholder[i])
                        divergence = i;
                }

                if (divergence >= 0)
                {
                    diverged.Add(formation);
                    ctx.Log(string.Format("{0} diverged at line {1} of {2}/{3}:\n  sprite: {4}\n  3D:     {5}\n",
                                          formation, divergence, sprite.Count, placeholder.Count,
                                          Line(sprite, divergence), Line(placeholder, divergence))
                            + "  before: " + string.Join(" / ", sprite.Skip(Mathf.Max(0, divergence - 6)).Take(Mathf.Min(6, divergence))));
                }
                else
                {
                    ctx.Log(string.Format("{0}: {1} draws on both stages, {2}",
                                          formation, sprite.Count(l => l.StartsWith("draw")), sprite.LastOrDefault() ?? "nothing logged"));
                }
            }
        }
        finally
        {
            BattleController.PresenterOverride = null;
            Time.timeScale = 1f;
            Application.targetFrameRate = 60;
        }

        ctx.Check(placeholderFights == formations.Count, "the 3D stage drew every second fight",
                  $"{placeholderFights} of {formations.Count}");
        ctx.Check(diverged.Count == 0, "every fight plays out the same on the sprite and 3D stages",
                  diverged.Count == 0
                      ? $"{formations.Count} formations"
                      : $"{diverged.Count} of {formations.Count} diverged: {string.Join(", ", diverged)}");
    }
}
