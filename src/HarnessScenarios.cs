using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Map;
using UnityEngine;
using TMPro;

// ----------------------------------------------------------------------------
// Surveyed scenarios: one user action each, with the screen drawn between
// steps so a run reads as a storyboard.
// ----------------------------------------------------------------------------
public static partial class HarnessScenarios
{
    // The seed most scenarios start their run from, so each one replays the same run.
    const string Seed = "harness-seed-1";

    // A line of a recorded log, or a marker past its end.
    static string Line(List<string> lines, int index) => index < lines.Count ? lines[index] : "(ends)";

    // -- Retry the battle you are in, keeping progress made in it -------------

    // The persistent-var key the growth probes use, and the value a fight begins with.
    const string RetryProbeKey = "harness_retry_probe";
    const int RetryProbeStart = 15;

    // The member's first learned ability and sigil: the ones a growth probe rides on.
    static ActionMember ProbeAction(PartyMember m) => m.AllKnownActions.Values.FirstOrDefault(a => a.learned);
    static PassiveInstance ProbePassive(PartyMember m) => m.AllKnownPassives.Values.FirstOrDefault(p => p.learned);

    // A growth track proves the battle's own start is what returns: it begins
    // at 15, the fight grows it to 20, and Retry must put it back at 15 - on
    // the member, the ability and the sigil.

    static void SetGrowthProbes(PartyMember m, double value)
    {
        // One DynValue is shared by all three dictionaries; each slot is overwritten, so a later
        // call replaces all three at once.
        var dv = MoonSharp.Interpreter.DynValue.NewNumber(value);
        m.persistentVariables[RetryProbeKey] = dv;
        var ability = ProbeAction(m);
        // A member without a learned ability or sigil gets only the member probe; the other two
        // are skipped rather than created.
        if (ability != null) ability.persistentVariables[RetryProbeKey] = dv;
        var sigil = ProbePassive(m);
        if (sigil != null) sigil.persistentVariables[RetryProbeKey] = dv;
    }

    /// <summary>
    /// True in allAtStart only when every probe present reads the start value; a member with no
    /// learned ability or sigil is judged on the member alone.
    /// </summary>
    static string DescribeGrowthProbes(PartyMember m, out bool allAtStart)
    {
        // Reads a probe as its printed form, or "missing" when the key is absent, so a missing
        // value can never compare equal to the start value and pass.
        string Read(Dictionary<string, MoonSharp.Interpreter.DynValue> vars) =>
            vars.TryGetValue(RetryProbeKey, out var v) ? v.ToPrintString() : "missing";

        var lines = new List<string> { $"member {Read(m.persistentVariables)}" };
        var ability = ProbeAction(m);
        var sigil = ProbePassive(m);
        lines.Add(ability == null ? "no learned ability" : $"{ability.actionId} {Read(ability.persistentVariables)}");
        lines.Add(sigil == null ? "no learned sigil" : $"{sigil.passiveId} {Read(sigil.persistentVariables)}");
        // The start value is compared as text, the way ToPrintString writes it, so 15 must print
        // as "15" and not "15.0" for the check to pass.
        string start = RetryProbeStart.ToString();
        allAtStart = Read(m.persistentVariables) == start
                  && (ability == null || Read(ability.persistentVariables) == start)
                  && (sigil == null || Read(sigil.persistentVariables) == start);
        return string.Join(", ", lines) + $" (began {start})";
    }

    /// <summary>
    /// Retry must restore the battle's own start: gold, HP and growth as they were when the fight
    /// began, the same formation, no new node and an untouched autosave. Then the retried fight
    /// must replay the same log line for line.
    /// </summary>
    static IEnumerator RetryBattleStart(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 10f, "map is selectable");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        // The map autosaves every node you take, so the save on disk now is
        // the one Retry must NOT restore: gold banked since and hurt taken
        // since are what it must keep.
        string autosave = File.ReadAllText(RunSaveService.SavePath);
        var state = ExpeditionState.Instance;
        int savedGold = state.Gold;
        int savedFloor = state.currentFloorNumber;
        // Gold and HP change after the autosave, so a restore from disk would be caught: it would
        // bring back savedGold and the full HP.
        state.Gold += 250;
        var lead = state.party.PartyMembers[0];
        // Halves HP, rounded down, but never below 1. For example, 37 becomes 18, and 1 stays at
        // 1, so the lead stays alive.
        lead.CurrHP = Mathf.Max(1f, Mathf.Floor(lead.CurrHP * 0.5f));
        int startGold = state.Gold;
        float startHp = lead.CurrHP;
        // The path length is taken after entering nothing, so any node stepped onto by Retry would
        // show up as a longer path.
        int startPath = state.currentSlayMap.path.Count;

        // Give the lead a growth track both the ability and the sigil can
        // grow, so that is measurable too.
        if (ProbePassive(lead) == null)
            lead.AllKnownPassives["field_notes"] = new PassiveInstance
            { passiveId = "field_notes", learned = true, isActive = false, Owner = lead };
        // Set after the autosave and before the fight, so 15 is what the battle's own start sees
        // and the disk never had it.
        SetGrowthProbes(lead, RetryProbeStart);

        HarnessFlows.BattleRecorder firstLog = new HarnessFlows.BattleRecorder();
        // The recorder is disposed before Retry starts, so the first log holds only the first
        // fight's lines.
        using (firstLog)
        {
            ctx.Check(MapPlayerTracker.EnterBattle("soldier_butterfly_bunny"),
                "a fight starts straight from the map");
            yield return ctx.WaitUntil(() => BattleController.Instance != null
                && BattleController.Instance.battleInProgress,
                60f, "fight starts");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.PlayAttackScript(ctx, firstLog, attacks: 2);
        }
        if (!ctx.Passed) yield break;

        // Grow them again in the middle of the fight, so Retry has something
        // to put back to 15 - otherwise this would pass on a counter that
        // happens never to grow.
        SetGrowthProbes(lead, 20);
        // Retry is offered from the pause menu only during a battle, so a fight already ended here
        // would make the rest meaningless.
        bool midFight = BattleController.Instance != null && BattleController.Instance.battleInProgress;
        if (!ctx.Check(midFight, "the fight is still going, so it can be retried")) yield break;

        HarnessFlows.BattleRecorder secondLog = new HarnessFlows.BattleRecorder();
        using (secondLog)
        {
            // Kept so the wait below can tell a fresh controller from the one already running;
            // battleInProgress alone is already true.
            var oldController = BattleController.Instance;
            yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.Activate(ctx, "RetryButton");

            // The confirm step: a wrong click loses all the battle's progress.
            yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Confirm", 3f,
                "RETRY asks to confirm");
            if (!ctx.Passed) yield break;
            ctx.Check(UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Any(t => t.isActiveAndEnabled && t.text == "Restart this battle?"),
                "it asks to restart the battle");
            yield return ctx.Screenshot("retry_confirm");

            // NavigateUp moves onto Confirm before the press; a bare press would land on whatever
            // the dialog focuses first.
            yield return HarnessFlows.Activate(ctx, "ConfirmButton", KeyBindingManager.GameAction.NavigateUp);

            // The map must never show uncovered by a loading screen while the
            // fresh battle is on its way.
            int mapFrames = 0;
            // This runs every frame of the wait, so mapFrames counts each frame the map showed
            // with no loading screen over it.
            yield return ctx.WaitUntil(() =>
            {
                if (ScreenHost.IsVisible(GameScreen.Map) && UnityEngine.Object.FindAnyObjectByType<LoadingScreen>() == null)
                    mapFrames++;
                return BattleController.Instance != null && BattleController.Instance != oldController
                    && BattleController.Instance.battleInProgress;
            }, 90f, "retry lands in a fresh copy of the fight");
            if (!ctx.Passed) yield break;
            ctx.Check(mapFrames == 0, "retry never shows the map", $"{mapFrames} frames with the map uncovered");

            // What it restores: the same battle, held at what it began with -
            // not whatever the autosave or the battle had done since.
            state = ExpeditionState.Instance;
            ctx.Check(state.currentFormation == "soldier_butterfly_bunny", "retry restarts the same fight", state.currentFormation);
            ctx.Check(state.Gold == startGold, "gold is as the fight began, not as the autosave has it",
                $"{state.Gold}; began {startGold}, autosave {savedGold}");
            ctx.Check(Mathf.Approximately(state.party.PartyMembers[0].CurrHP, startHp),
                "so is the lead's HP", $"{state.party.PartyMembers[0].CurrHP}, began {startHp}");
            string growth = DescribeGrowthProbes(state.party.PartyMembers[0], out bool growthReset);
            ctx.Check(growthReset, "so is growth kept in Lua persistent vars (member, ability, sigil)", growth);
            ctx.Check(state.currentSlayMap.path.Count == startPath && state.currentFloorNumber == savedFloor,
                "no node is stepped onto",
                $"path {state.currentSlayMap.path.Count} (was {startPath}), floor {state.currentFloorNumber} (was {savedFloor})");
            // A byte-for-byte match with the text read before the 250 gold was added.
            ctx.Check(File.ReadAllText(RunSaveService.SavePath) == autosave,
                "the autosave is left alone");

            yield return ctx.Screenshot("retried");

            // And the fight it returns to plays that way again.
            yield return HarnessFlows.PlayAttackScript(ctx, secondLog, attacks: 2);
        }
        if (!ctx.Passed) yield break;

        var first = firstLog.Lines;
        var second = secondLog.Lines;
        int divergence = -1;
        // Loops to the longer log, so one log that stops early counts as a divergence at its end,
        // not as a match.
        for (int i = 0; i < Mathf.Max(first.Count, second.Count); i++)
        {
            if (i >= first.Count || i >= second.Count || first[i] != second[i]) { divergence = i; break; }
        }
        // Guards against two empty logs matching trivially: at least one draw line must have been
        // recorded.
        ctx.Check(first.Count(l => l.StartsWith("draw")) > 0, "the script played a real fight", $"{first.Count} lines");
        ctx.Check(divergence == -1, "the retried fight replays exactly",
            divergence == -1 ? $"{first.Count} lines"
                             : $"line {divergence}:\n  first:  {Line(first, divergence)}\n  retry:  {Line(second, divergence)}");

        // Winning the retried battle goes back to the map, which autosaves it.
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f,
            "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(2.5f);
        var fieldMenu = BattleController.Instance.fieldMenu;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(1.5f);
        // The predicate always returns false, so no level-up stops it early.
        yield return AdvanceLevelUps(ctx, fieldMenu, () => false);
        yield return ctx.WaitUntil(() => BattleController.Instance == null
            && HarnessFlows.MapReady() && !MapPlayerTracker.Instance.Locked, 30f,
            "the won fight hands back to the map, unlocked");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        var saveAfter = RunSaveService.Load();
        // The path count must still equal startPath; gold only needs to be at least startGold,
        // since the win may pay rewards.
        ctx.Check(saveAfter != null && saveAfter.Map.path.Count == startPath && saveAfter.Gold >= startGold,
            "the map autosaves the won fight",
            saveAfter == null ? "no save" : $"path {saveAfter.Map.path.Count}, gold {saveAfter.Gold}");
        yield return ctx.Screenshot("map_after_retried_win");
    }

    // -- Growth gems survive leaving the battle (Dark Growth) ------------------

    // The lead's Dark Growth, its bonus and a summary of both.
    static PassiveInstance Gem() => DarkGrowth();
    static string GemBonus() => DarkGrowthBonus();
    static string GemDescription() => DarkGrowthState();

    // Puts the run back through Continue's file (restoreBattle) or Retry's in-memory snapshot.
    static void RoundTrip(bool restoreBattle) => ReloadRun(viaDisk: restoreBattle);

    // Dark Growth keeps its bonus in its passive's persistent vars. That bonus
    // must survive Retry's snapshot and a Continue from disk, whether the
    // passive is worn as a gem, learned, or both.

    static IEnumerator DarkGrowthSave(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 10f, "map is selectable");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        float baseHp = Lead().GetFinalStat("maxhp");
        Lead().RelicA = "relic:dark_growth";
        // Enumerating forces the equipment passives to be built, which is what puts the gem's
        // passive on the member.
        foreach (var _ in Lead().GetEquipmentPassiveInstances()) { } // grant it, as a wear would

        // An instance that is worn but not learned; a stray learned one would hide whether the gem
        // alone grants it.
        if (!ctx.Check(Gem() is { learned: false, grantedByEquipment: true },
            "the gem grants Dark Growth", GemDescription()))
            yield break;

        Gem().persistentVariables["dark_growth_bonus"] = MoonSharp.Interpreter.DynValue.NewNumber(RetryProbeStart);
        float grown = Lead().GetFinalStat("maxhp");
        // Expects the bonus to add to max HP one for one: base plus 15.
        ctx.Check(Mathf.Approximately(grown, baseHp + 15f), "a 15 bonus adds 15 max HP", $"{baseHp} -> {grown}");

        // The battle's own snapshot goes back over the growth, as Retry's does.
        RoundTrip(restoreBattle: false);
        ctx.Check(GemBonus() == "15" && Mathf.Approximately(Lead().GetFinalStat("maxhp"), grown),
            "the gem's bonus survives Retry's snapshot", GemDescription());

        // And a Continue: the file the run was saved to is read back.
        RoundTrip(restoreBattle: true);
        ctx.Check(GemBonus() == "15" && Mathf.Approximately(Lead().GetFinalStat("maxhp"), grown),
            "and a Continue from disk", GemDescription());

        // Once learned, the bonus stays with the gem worn and without it.
        yield return null;
        Gem().learned = true;
        Gem().persistentVariables["dark_growth_bonus"] = MoonSharp.Interpreter.DynValue.NewNumber(25);
        RoundTrip(restoreBattle: true);
        ctx.Check(Gem() is { learned: true, grantedByEquipment: true } && GemBonus() == "25",
            "a learned Dark Growth worn as a gem stays learned, bonus kept", GemDescription());

        Lead().RelicA = null;
        // Re-enumerated after taking the relic off, so the instance loses grantedByEquipment
        // before the next round trip.
        foreach (var _ in Lead().GetEquipmentPassiveInstances()) { }
        RoundTrip(restoreBattle: true);
        // Max HP must now be base plus 25, so the learned bonus still counts with nothing worn.
        ctx.Check(Gem() is { learned: true, grantedByEquipment: false } && GemBonus() == "25"
                  && Mathf.Approximately(Lead().GetFinalStat("maxhp"), baseHp + 25f),
            "without the gem it is still learned, bonus and max HP kept", GemDescription());

        yield return ctx.Screenshot("map_after_round_trips");
    }

    // ======================================================================
    // The field menu's Exit button
    // ======================================================================

    // The last main button (Exit): its label, the button, what the pointer hovers, and a point
    // that many button heights above its centre.
    static string LastButtonMainLabel() => ExitText();
    static Transform LastButtonOption() => ExitTransform();
    static string LastButtonOptionMainLabel() => PointerHoverName();
    static Vector2 PointAt(float heightsAbove) => ExitScreenPoint(heightsAbove);

    // Exit leaves the run for the main menu. The first press asks and the
    // second leaves; moving off the button takes the question back, and
    // coming back onto it does not ask by itself.
    static IEnumerator FieldMenuExit(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 10f, "map is selectable");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        var state = ExpeditionState.Instance;
        // 37 gold gained since the autosave, so the save on exit can be told from the autosave by
        // gold alone.
        state.Gold += 37;
        int gold = state.Gold;
        int floor = state.currentFloorNumber;

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        ctx.Check(LastButtonMainLabel() == "Main Menu", "the last button reads Main Menu", LastButtonMainLabel() ?? "missing");
        yield return ctx.Screenshot("field_menu");

        // With the pointer in mouse mode.
        CursorModeService.SimulatePointer(PointAt(0));
        CursorModeService.InternalRequestMouseMode(true);
        yield return ctx.Frames(2);
        ctx.Check(!CursorModeService.IsKeyboardModeActive, "mouse: in mouse mode");
        ctx.Check(LastButtonOptionMainLabel() == "Exit", "mouse: pointing at it hovers it, as the keys would", LastButtonOptionMainLabel());

        HarnessFlows.Click(LastButtonOption().gameObject);
        yield return ctx.Frames(5);
        // After 5 frames with the pointer still on it, the menu is still open and still asks.
        ctx.Check(HarnessFlows.FieldMenuOpen() && LastButtonMainLabel() == "Confirm?", "mouse: a click only asks, and it stays asked with the pointer on it", LastButtonMainLabel());
        yield return ctx.Wait(2.5f); //              past the pause menu's 2s suppression
        yield return ctx.Screenshot("field_menu_confirm_mouse");
        CursorModeService.SimulatePointer(PointAt(1.5f));
        yield return ctx.Frames(3);
        ctx.Check(LastButtonMainLabel() == "Main Menu", "mouse: pointing off it takes the question back", LastButtonMainLabel());

        CursorModeService.SimulatePointer(PointAt(0));
        yield return ctx.Frames(3);
        ctx.Check(LastButtonMainLabel() == "Main Menu", "mouse: pointing back at it doesn't ask by itself", LastButtonMainLabel());

        HarnessFlows.Click(LastButtonOption().gameObject);
        yield return ctx.Frames(5);
        ctx.Check(HarnessFlows.FieldMenuOpen() && LastButtonMainLabel() == "Confirm?", "mouse: a click asks again", LastButtonMainLabel());
        HarnessFlows.Click(LastButtonOption().gameObject);
        yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 30f,
            "mouse: the second click reaches the title screen");
        // Cleared before the early exit too, so a failed wait does not leave a simulated pointer
        // for later scenarios.
        CursorModeService.SimulatePointer(null);
        if (!ctx.Passed) yield break;

        // Leaving is a known exit, so the run is saved on the way out - with
        // the gold since the autosave.
        var saved = RunSaveService.Load();
        ctx.Check(saved != null && saved.Gold == gold && saved.currentFloorNumber == floor,
            "the run is saved on the way out, with what changed since the autosave",
            saved == null ? "no save" : $"gold {saved.Gold} (live {gold}), floor {saved.currentFloorNumber}");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("title");

        // And the run it saved is the run that comes back.
        UnityEngine.Object.FindAnyObjectByType<StartScreen>().ContinueRun();
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "Continue reaches the map");
        if (!ctx.Passed) yield break;
        state = ExpeditionState.Instance;
        ctx.Check(state.Gold == gold && state.currentFloorNumber == floor,
            "Continue picks the run up where it was left",
            $"gold {state.Gold}, floor {state.currentFloorNumber}");

        // The same with the keys.
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 10f, "map is selectable");
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the field menu opens again");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        ctx.Check(LastButtonMainLabel() == "Main Menu", "still reading Main Menu", LastButtonMainLabel() ?? "missing");

        yield return HarnessFlows.Activate(ctx, "Exit");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(HarnessFlows.FieldMenuOpen() && LastButtonMainLabel() == "Confirm?", "keys: the first press only asks", LastButtonMainLabel());
        yield return ctx.Wait(2.5f);
        yield return ctx.Screenshot("field_menu_confirm");

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
        // No wait after the presses; the label is expected to change within the press itself.
        ctx.Check(LastButtonMainLabel() == "Main Menu", "keys: moving off takes the question back", LastButtonMainLabel());
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.HoverName() == "Exit", "keys: back on it", HarnessFlows.HoverName());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        ctx.Check(HarnessFlows.FieldMenuOpen() && LastButtonMainLabel() == "Confirm?", "keys: it asks again", LastButtonMainLabel());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 30f,
            "keys: the second press reaches the title screen");
    }

    // Main Menu after a won fight, on the handheld layout with a controller.
    // The title must be reached, and still be reached when the save on the
    // way out fails.
    static IEnumerator FieldMenuExitAfterFight(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        var options = MasterSettings.Instance.gameplayOptions;
        string savedLayout = options.uiLayout;
        options.uiLayout = "handheld";
        // Both the layout and the controller are set before the fight; only the layout is put back
        // in finally.
        CursorModeService.SimulateController(GamepadInput.Family.Xbox);
        try
        {
            yield return HarnessFlows.EnterFirstBattle(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WinFight(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessAscension.FinishVictory(ctx);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(1f);

            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
            yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f,
                "the field menu opens on the map after the fight");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            yield return HarnessFlows.Activate(ctx, "Exit");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.3f);
            yield return ctx.Screenshot("main_menu_asked");
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 15f,
                "the second press reaches the title screen");
            if (!ctx.Passed) yield break;

            // Which screen the run came home to is the thing the player saw.
            ctx.Log("screens: " + ScreenHost.Describe());
            yield return ctx.Wait(0.5f);
            yield return ctx.Screenshot("title_after_fight");

            // And again from the run it left, this time with the save failing.
            UnityEngine.Object.FindAnyObjectByType<StartScreen>().ContinueRun();
            yield return ctx.WaitUntil(
                () => HarnessFlows.MapReady() && !MapPlayerTracker.Instance.Locked,
                60f, "Continue reaches the map");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.5f);
            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
            yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the field menu opens");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            yield return HarnessFlows.Activate(ctx, "Exit");
            if (!ctx.Passed) yield break;
            // Set only just before the confirming press, so Continue and menu opening save as
            // normal; finally clears it if the scenario stops early.
            RunSaveService.FailNextSaveForTest = true;
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 15f,
                "with the save failing, Main Menu still reaches the title");
            ctx.Log("screens: " + ScreenHost.Describe());
            // The deliberate failure is taken out of the caught exceptions, so exactly one must
            // have been logged and no other failure is counted.
            int swallowed = ctx.Exceptions.RemoveAll(e => e.Contains("Save failed on purpose"));
            ctx.Check(swallowed == 1, "the failed save was logged", swallowed.ToString());
        }
        finally
        {
            RunSaveService.FailNextSaveForTest = false;
            if (MasterSettings.Instance != null)
                MasterSettings.Instance.gameplayOptions.uiLayout = savedLayout;
        }
    }

    // ======================================================================
    // Re-entering a shop
    // ======================================================================

#if false // written against a CurioBrowserUI and HarnessFlows.MapArrow/WhenMapArrivalCompletes map arrows this game does not have
    // A page pushes the overlays it will set the mode of, and pops that same
    // overlay by name when it leaves. The curio browser draws the map's
    // arrows and controls away while it is open, and leaving it must bring
    // them back.
    static IEnumerator ShopReentry(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => HarnessFlows.MapArrow("north") != null, 20f,
            "the first room's arrows appear");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 10f,
            "the arrows are on offer, not the exploring plate");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);

        // The curio open: browsing on, controls off, arrows gone.
        var arrow = HarnessFlows.MapArrow("north");
        // The arrival animation runs before the browser takes over, so both waits are needed.
        HarnessFlows.Activate(arrow.gameObject);
        yield return HarnessFlows.WhenMapArrivalCompletes(ctx, 30f, "the browser opens");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(
            () => CurioBrowserUI.Instance != null && CurioBrowserUI.Instance.IsBrowsing,
            10f, "the curio browser opens");
        yield return ctx.Wait(0.5f);
        ctx.Check(!MapArrowButton.ArrowsVisible, "it draws the map's arrows away");
        ctx.Check(!MapPlayerTracker.MapControlsEnabled, "the map's Cancel and facing drop");

        // Out with Cancel the way the player leaves a browser.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        // Checked right after the first Cancel: the browser is still open, so that press went to
        // whatever is above it.
        ctx.Check(CurioBrowserUI.Instance != null && CurioBrowserUI.Instance.IsBrowsing,
            "Cancel closes the browser itself, not the screen above it");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !CurioBrowserUI.Instance.IsBrowsing, 10f,
            "Cancel closes the browser");
        yield return ctx.Wait(0.5f);
        ctx.Check(HarnessFlows.MapArrow("north") != null, "the map brings its arrows back");
        ctx.Check(MapArrowButton.ArrowsVisible, "ArrowsVisible is put back on");
        ctx.Check(MapPlayerTracker.MapControlsEnabled, "and the map's controls with it");
    }
#endif

    /// <summary>
    /// True only while a ShopMenu exists and shows.
    /// </summary>
    static bool ShopShowing() => ShopMenu.Instance != null && ShopMenu.Instance.IsShowing;

    // ======================================================================
    // Recruiting into a preferred job
    // ======================================================================

#if false // written against InscriptionRecruit, BattleController.recruitableJobs, Party.ReadUnspentRecruitChoices, PartyMember.jobClass/usedRecruitLetter and GameplayOptions.jobRecruitmentShuffling: a recruit-job-preference mechanic this game does not have
    // With job shuffling off, the recruit lands in the job the player chose,
    // and the recorded answer is spent on the recruit.
    static IEnumerator RecruitJobPreference(HarnessContext ctx)
    {
        var party = ExpeditionState.Instance.party;
        var shuffle = MasterSettings.Instance.gameplayOptions;
        // Restored only at the end; a scenario that stops early leaves shuffling off.
        bool wasShuffling = shuffle.jobRecruitmentShuffling;
        shuffle.jobRecruitmentShuffling = false;
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        if (!ctx.Check(BattleController.recruitableJobs.Contains("novice"),
            "the human has somewhere to sit other than the Fool's chair"))
            yield break;

        // Lead into the fight that pairs the curio: confirming it offers the
        // recruit, and confirming again is the player saying YES.
        const float offeredAt = 2f;
        // Passed as offeredAt - stepUp; BeforeFight uses the value as it stands.
        const float stepUp = 401f; // one node up, well clear of rounding
        yield return InscriptionRecruit.BeforeFight(ctx, party, offeredAt - stepUp);
        if (!ctx.Passed) yield break;

        // A real player stops to think before answering.
        const float thinking = 40f;
        yield return ctx.Wait(thinking);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        if (!ctx.Passed) yield break;
        int blanksOffered = ctx.Count("BattleController.RecruitSpacePopUp_Confirm");
        // One press must raise the slot pop-up at least twice.
        ctx.Check(blanksOffered >= 2, "the human is offered the job it pointed at, twice over",
            $"{blanksOffered} offers from the same press");
        ctx.Check(party.ReadUnspentRecruitChoices() == 1,
            "the player answered its query - the prompt remembering was the bug",
            $"reads back {party.ReadUnspentRecruitChoices()}");

        yield return ctx.Frames(3);
        yield return ctx.Screenshot("blank_slot_offer");

        // The offer came with its human standing at the chair, the mark drawn.
        // The rest is the same press the player makes at the chair: step the
        // slot (rerolls landing on the answer) and confirm the unit into the
        // member screen.
        ctx.Check(InscriptionRecruit.Mark() != null,
            "the screen is waiting on its slot");
        LogRecruitState(ctx, "offered");
        yield return new WaitForSecondsRealtime(thinking);
        ctx.Check(InscriptionRecruit.Mark().ChosenJob == "novice",
            "it landed on the answer recorded for this battle, not the class it was queued as",
            $"ChosenJob {InscriptionRecruit.Mark().ChosenJob}, choices now {party.ReadUnspentRecruitChoices()}");
        yield return ctx.Screenshot("blank_slot_landed");

        // The mark is pulled out once the human joins.
        yield return InscriptionRecruit.BeforeFight(ctx, party,
            InscriptionRecruit.Human().GetComponent<SpriteRenderer>().sortingOrder);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => InscriptionRecruit.Human().isRecruited, 30f,
            "the human joins the party");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("recruited");

        // -1 after the recruit joins means the answer was used up, where 1 meant one was still
        // unspent.
        ctx.Check(party.ReadUnspentRecruitChoices() == -1, "the answer was spent on the recruit");
        // Index 3 is the recruit only because the party starts with three members.
        ctx.Check(party.PartyMembers.Count == 4, "three members and the recruit", $"{party.PartyMembers.Count}");
        var recruited = party.PartyMembers[3];
        ctx.Check(recruited.jobClass.mixableName == "novice", "the chosen job is what was kept",
            recruited.jobClass.mixableName);
        ctx.Check(recruited.usedRecruitLetter == "A", "it restores from the Awakening save slot", recruited.usedRecruitLetter);

        shuffle.jobRecruitmentShuffling = wasShuffling;
    }
#endif

    static IEnumerator CloseFieldMenu(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 10f, "opening field menu", live: false);
        yield return ctx.Wait(0.5f);
        // At most 8 Cancels, each 0.4s apart, so a menu that never closes fails the check instead
        // of looping forever.
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "opening field menu closes");
    }

    // ======================================================================
    // Config menu
    // ======================================================================

    // Config from the field menu: its categories, the audio bars stepped with
    // Left and Right, and the Graphics rows.
    static IEnumerator ConfigMenu(HarnessContext ctx)
    {
        // The volume bars live in the profile, which a batch-mode run records only when forced.
        ProfileService.ForceRecordInBatchMode = true;
        try { yield return ConfigMenuBody(ctx); }
        finally { ProfileService.ForceRecordInBatchMode = false; }
    }

    static IEnumerator ConfigMenuBody(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Fixed starting volumes make the steps below predictable: 0.8 minus three tenths is 0.5,
        // and 0.7 plus six tenths is capped at 1.
        SoundSettings.SetSoundVolume(0.8f);
        SoundSettings.SetMenuSoundVolume(0.7f);

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => FieldMenu.Instance != null
            && FieldMenu.Instance.gameObject.activeInHierarchy, 5f, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("field_menu");

        yield return HarnessFlows.Activate(ctx, "Config");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);
        yield return ctx.Screenshot("config");

        ctx.Check(HarnessFlows.HoverName() == "Audio",
            "Config opens on its categories, on Audio", "on " + HarnessFlows.HoverName());
        foreach (var category in new[] { "Gameplay", "Graphics", "Controls" })
            ctx.Check(GameObject.Find(category) != null, "category " + category);
        if (!ctx.Passed) yield break;

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        ctx.Check(HarnessFlows.HoverName() == "SoundVolume",
            "Audio opens on the Sound bar", "on " + HarnessFlows.HoverName());
        if (!ctx.Passed) yield break;

        // Left makes it quieter, in tenths, and nothing moves.
        float mark = Time.unscaledTime;
        float sound = SoundSettings.SoundVolume;
        for (int i = 0; i < 3; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
        // Compared within 0.01, since ten-percent steps in floats do not land exactly.
        ctx.Check(Mathf.Abs(SoundSettings.SoundVolume - (sound - 0.3f)) < 0.01f,
            "three Lefts take Sound down 30%",
            $"{sound:0.##} -> {SoundSettings.SoundVolume:0.##}");
        ctx.Check(HarnessFlows.PlayedSince(mark, "battle/hit"),
            "changing Sound plays a preview");
        ctx.Check(HarnessFlows.HoverName() == "SoundVolume",
            "left/right adjust instead of moving the cursor");

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.HoverName() == "MenuSoundVolume",
            "Down reaches the Menu Sounds bar", "on " + HarnessFlows.HoverName());
        for (int i = 0; i < 6; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        ctx.Check(Mathf.Approximately(SoundSettings.MenuSoundVolume, 1f),
            "Right tops Menu Sounds out at 100%", $"{SoundSettings.MenuSoundVolume:0.##}");

        // Held moves it again, step after step.
        yield return ctx.Hold(KeyBindingManager.GameAction.NavigateLeft, 0.9f);
        // After six Rights it is at 1; held 0.9s it must step at least three times to reach 0.7 or
        // below, 0.71 allowing for rounding.
        ctx.Check(SoundSettings.MenuSoundVolume <= 0.71f,
            "holding Left keeps stepping down", $"{SoundSettings.MenuSoundVolume:0.##}");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("config_adjusted");

        // Back out to the categories, then into Graphics.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.4f);
        ctx.Check(HarnessFlows.HoverName() == "Audio",
            "Cancel goes back to the categories, on Audio", "on " + HarnessFlows.HoverName());

        yield return HarnessFlows.Activate(ctx, "Graphics");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        foreach (var row in new[] { "DisplayMode", "Resolution", "VSync", "FrameRate", "BatterySaver" })
            ctx.Check(GameObject.Find(row) != null, "Graphics row " + row);
        ctx.Check(HarnessFlows.HoverName() == "DisplayMode",
            "Graphics opens on Display Mode", "on " + HarnessFlows.HoverName());

        // Two rows down is VSync; Right flips it.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        // Read after reaching the row, so the flip is measured from whatever VSync was when the
        // scenario began.
        bool vSync = PowerSaver.VSync;
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        ctx.Check(HarnessFlows.HoverName() == "VSync" && PowerSaver.VSync != vSync,
            "Right on VSync flips it", "on " + HarnessFlows.HoverName());
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("config_graphics");

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        ctx.Check(PowerSaver.VSync == vSync, "and back");

        // PowerSaver is session state, and a harness run must not repaint the
        // rest of the suite's process.
        PowerSaver.ResetSession();

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.4f);
        ctx.Check(HarnessFlows.HoverName() == "Graphics",
            "Cancel comes back on Graphics", "on " + HarnessFlows.HoverName());

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);
        // Checked only by what focus is not on: neither Graphics nor Audio.
        ctx.Check(HarnessFlows.HoverName() != "Graphics" && HarnessFlows.HoverName() != "Audio",
            "Cancel again leaves the Config screen", "on " + HarnessFlows.HoverName());
    }
}
