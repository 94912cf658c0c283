/*
 * Plays the weird encounter through the running game and checks each step, then checks the
 * formation data behind it. Scenario starts a seeded run and gives it a simulated party. It checks
 * the six formations and the event pools, then plays the event into its fight, fights the Starmen
 * to watch the rows close up, builds an ordinary fight to see the grid reset, and plays every
 * formation headlessly. Every result goes through the shared HarnessContext, and several steps
 * stop early once ctx.Passed is false, so one failure does not bury the report. LookWatch hooks
 * canvas rendering for the whole first fight, from its first frames back to the map.
 */
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The encounter through its doors: out on the map, the weird event opens, the player
/// faces it, the fight begins in its own look, plays to the end, and the game comes back
/// as it left.
///
/// Then the fights themselves, in the look: every foe shows its own unrestyled sprite,
/// the HUD's windows and text reskinned, the backdrop drawn behind the units, and the
/// fight's own track. The rows close ranks when a foe ahead falls, an ordinary fight gets
/// the game's grid back, and every formation is played through headlessly.
/// </summary>
public static class HarnessWeirdBattle
{
    /// <summary>
    /// Handed to StartNewRun, so every harness run of this scenario starts from the same seed.
    /// </summary>
    private const string Seed = "harness-seed-1";
    /// <summary>
    /// One id serves three lookups: the pool membership check, the event header's weight, and the
    /// event screen the fight is opened from.
    /// </summary>
    private const string EventId = "weird_encounter";

    /// <summary>
    /// The formations every stage covers. CheckContent validates each one, PlayFromEvent requires
    /// the event to have queued one of them, and PlayAllHeadless fights them in this order.
    /// </summary>
    private static readonly string[] Formations =
    {
        "eb_hippie_gang", "eb_town_strays", "eb_gallery", "eb_melting_clock", "eb_starmen", "eb_sphere",
    };

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Nothing below can run without a live run, so a failed start ends the scenario here.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
            yield break;

        var state = ExpeditionState.Instance;
        // The party is swapped before any fight is built, so every battle in this scenario,
        // headless ones included, is fought by this simulated party.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(8, 4);

        // Both data checks run before the early return, so one run reports broken formations and a
        // broken pool together.
        CheckContent(ctx);
        CheckPools(ctx);
        if (!ctx.Passed)
            yield break;

        // Order matters here: the two played fights leave a weird grid behind, and CheckGridResets
        // relies on that when it builds an ordinary fight next.
        yield return PlayFromEvent(ctx, state);
        yield return PlayRows(ctx);
        CheckGridResets(ctx, state);
        yield return PlayAllHeadless(ctx);
    }

    /// <summary>
    /// A weird fight opens the enemy grid up; an ordinary fight after it must be back on
    /// the game's 2 columns of 3 rows.
    /// </summary>
    private static void CheckGridResets(HarnessContext ctx, ExpeditionState state)
    {
        // An earlier failure can leave the battle state half torn down, so the grid check is
        // skipped rather than reported on top of it.
        if (!ctx.Passed)
            return;

        // The current formation is saved here and written back at the end, so building a throwaway
        // setup does not change which formation the run holds.
        string formation = state.currentFormation;
        state.currentFormation = "one_soldier";
        // The check reads BattleLayout straight after Build, with no fight started, so the grid
        // has to follow whatever formation is current at build time.
        BattleSetup.Build();
        ctx.Check(BattleLayout.EnemyGridCols == 2 && BattleLayout.EnemyGridRows == 3,
            "an ordinary fight goes back to 2 columns of 3 rows",
            $"{BattleLayout.EnemyGridCols}x{BattleLayout.EnemyGridRows}");

        // Puts back the formation that was current before the throwaway build.
        state.currentFormation = formation;
    }

    private static void CheckContent(HarnessContext ctx)
    {
        // Every problem found goes into one list and one check, so a single pass names each broken
        // formation, foe, sprite, track and backdrop instead of stopping at the first.
        var looks = WeirdLookData.Load();
        var problems = new System.Collections.Generic.List<string>();

        foreach (string id in Formations)
        {
            // The null-conditional makes a missing formation come back as null, which is logged
            // and skips the rest of that formation's checks.
            var formation = GameDatabase.Instance.GetFormation(id)?.Json;
            if (formation == null)
            {
                problems.Add($"{id}: no formation");
                continue;
            }

            if (formation.look != "weird")
                problems.Add($"{id}: look {formation.look}");
            if (!formation.elite)
                problems.Add($"{id}: not elite");
            if (!MusicPlayer.Exists(formation.music))
                problems.Add($"{id}: music {formation.music}");
            if (!MusicPlayer.Exists(formation.victoryMusic))
                problems.Add($"{id}: victory {formation.victoryMusic}");
            if (looks.Get(formation.lookBackground) == null)
                problems.Add($"{id}: backdrop {formation.lookBackground}");
            if (formation.transition != "TwirlTransition")
                problems.Add($"{id}: transition {formation.transition}");
            // Weird formations turn the enemy grid on its side: 3 columns of 2 rows, against the
            // ordinary 2 columns of 3 rows that CheckGridResets expects.
            if (formation.enemyColumns != 3
                || formation.enemyRows != 2)
                problems.Add($"{id}: grid {formation.enemyColumns}x{formation.enemyRows}");

            foreach (var slot in formation.enemySlots)
            {
                // Valid squares are columns 0 to 2 and rows 0 to 1. A slot at row 2 or column 3 is
                // reported as off the grid.
                if (slot.column < 0 || slot.column >= 3
                    || slot.row < 0 || slot.row >= 2)
                    problems.Add($"{id}: {slot.enemyId} off the grid at {slot.row},{slot.column}");

                // Two foes on one square would share one body.
                if (formation.enemySlots.Count(s => s.row == slot.row && s.column == slot.column) > 1)
                    problems.Add($"{id}: two foes at {slot.row},{slot.column}");

                // A foe in the back row needs somebody ahead of it.
                if (slot.row > 0 && !formation.enemySlots.Any(s => s.column == slot.column && s.row < slot.row))
                    problems.Add($"{id}: {slot.enemyId} in the back row with nobody ahead");
            }

            // A second pass over the same slots checks the foes themselves, so a foe used in
            // several formations is checked again in each one.
            foreach (var slot in formation.enemySlots)
            {
                var foe = GameDatabase.Instance.GetEnemy(slot.enemyId);
                if (foe == null)
                    problems.Add($"{id}: enemy {slot.enemyId}");
                else
                {
                    // The sprite is looked for as a file under streaming assets, at
                    // Sprites/Battle/Enemies/<enemyId>.png, not through the database.
                    if (!System.IO.File.Exists(System.IO.Path.Combine(Application.streamingAssetsPath,
                            "Sprites", "Battle", "Enemies", slot.enemyId + ".png")))
                        problems.Add($"{slot.enemyId}: sprite");
                    // Both fields have to be non-empty. Either one missing gives a single
                    // lore/tactics entry.
                    if (string.IsNullOrEmpty(foe.Json.lore) || string.IsNullOrEmpty(foe.Json.tactics))
                        problems.Add($"{slot.enemyId}: lore/tactics");
                }
            }
        }

        ctx.Check(problems.Count == 0, "every weird formation, foe, sprite, track and backdrop exists",
            string.Join("; ", problems));
    }

    private static void CheckPools(HarnessContext ctx)
    {
        // The weird encounter has to sit in the mystery pool of each of the three acts.
        for (int act = 1; act <= 3; act++)
        {
            ctx.Check(EventPools.GetPoolEvents($"act{act}_mystery").Contains(EventId),
                $"act{act}_mystery holds the weird encounter");
        }

        var header = GameDatabase.Instance.GetEvent(EventId);
        // Approximately is used because the weight is a float. A missing header shows as "missing"
        // in the detail instead of throwing.
        ctx.Check(header != null && Mathf.Approximately(header.Json.weight, 0.25f),
            "the weird encounter weighs a quarter of an event", header?.Json?.weight.ToString() ?? "missing");

        // The act draws one event a time from the pool, weighted, so count the draws directly.
        var counts = new System.Collections.Generic.Dictionary<string, int>();
        // Four thousand weighted draws from the act 1 pool stand in for the odds the map itself
        // would meet.
        for (int i = 0; i < 4000; i++)
        {
            string id = EventPools.GetRandomEvent("act1_mystery");
            // Counts each id drawn, starting any new id at 1.
            counts[id] = counts.TryGetValue(id, out int c) ? c + 1 : 1;
        }

        // Zero when the weird encounter never came up, which fails the check below.
        int weird = counts.TryGetValue(EventId, out int w) ? w : 0;
        // The average covers only the other ids that were drawn. DefaultIfEmpty gives 0 when
        // nothing else came up, and then weird < 0 fails the check.
        float others = counts.Where(c => c.Key != EventId).Select(c => (float)c.Value)
            .DefaultIfEmpty(0).Average();
        ctx.Log($"pool draws: weird {weird}/{4000}, other events average {others:0.0}");

        // Worked example: with nine other events of weight 1 beside the 0.25, each other event
        // comes up about 4000 / 9.25, roughly 432 times, and the weird one about 108. That is
        // under half of 432, which is 216, so it passes. The weird > 0 clause also makes sure it
        // comes up at all.
        ctx.Check(weird > 0 && weird < others * 0.5f,
            "the weird encounter comes up rarely (about a quarter as often as another event)",
            $"weird {weird}, others average {others:0.0}");
    }

    private static IEnumerator PlayFromEvent(HarnessContext ctx, ExpeditionState state)
    {
        // Open it the way MapEventTrigger does: frozen until the player has read it.
        var tracker = Map.MapPlayerTracker.Instance;
        // The callback handed to Show is the only thing here that unlocks the tracker. Waiting
        // later for Locked to be false shows that the event screen closed through its own path.
        tracker.Locked = true;
        EventScreenController.Show(EventId, () => tracker.Locked = false);

        yield return WaitForEventInput(ctx, "the weird encounter opens");
        if (!ctx.Passed)
            yield break;

        // Each option's text is the trimmed join of every active TMP text inside its entry, so a
        // label split across several texts still reads as one string.
        var options = EventScreenController.Instance.GetComponentsInChildren<EventOptionEntry>(false)
            .Select(e => string.Join(" ", e.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text.Trim())))
            .ToList();
        // The order matters as well as the words: the first Confirm below takes the option that is
        // already selected, and this flow expects that to be Face it.
        ctx.Check(options.Count == 2 && options[0].Contains("Face it") && options[1].Contains("Walk the other way"),
            "face it or walk away", string.Join(" | ", options));

        yield return ctx.Screenshot("weird_event");

        // Face it: the line the screen shows next, then the fight.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // A second wait for input: after Face it, the event shows one more line, and that line
        // needs its own Confirm before the fight is queued.
        yield return WaitForEventInput(ctx, "the swirl line");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // The timeout is long because the screen transition into the fight has to finish before
        // battleInProgress turns true.
        yield return ctx.WaitUntil(() => BattleController.Instance != null
            && BattleController.Instance.battleInProgress, 60f, "the weird fight starts");
        if (!ctx.Passed)
            yield break;

        string formation = state.currentFormation;
        // The formation comes from the run state the event wrote. It has to be one of the six, and
        // it has to be an elite fight.
        ctx.Check(Formations.Contains(formation) && GameDatabase.Instance.GetFormation(formation).Json.elite,
            "the event queued an act-1 weird formation, fought as an elite", formation);

        var look = WeirdLook.Current;
        ctx.Check(look != null, "the weird look is on");
        if (look == null)
            yield break;

        // Watch the whole fight's text from here on: nothing the look reskinned may flip
        // font or window frame once it has drawn.
        var watch = new LookWatch(look);

        // The cast gives null on any other stage type, which fails the check. Hd2d may be absent,
        // but the painted backdrop has to exist and be turned off.
        var stage = BattleStage.Current as SpriteBattleStage;
        ctx.Check(stage != null && (stage.Hd2d == null || !stage.Hd2d.enabled)
            && stage.Backdrop != null && !stage.Backdrop.enabled,
            "the HD-2D set and the painted backdrop are off");
        ctx.Check(look.Backdrop != null && look.Backdrop.isActiveAndEnabled,
            "the weird backdrop is drawn behind the units");

        int foes = BattleController.Instance.enemyUnits.Count;
        // The skipped foes go into the detail, so a mismatch names the foes whose sprite was not
        // swapped.
        ctx.Check(look.SwappedSprites == foes,
            "every foe shows its own unrestyled sprite", $"{look.SwappedSprites}/{foes}; skipped: {string.Join(", ", look.SkippedFoes)}");
        // These are lower bounds: more than 20 reskinned texts and more than 3 windows count as
        // the HUD having been reskinned.
        ctx.Check(look.SwappedFonts > 20 && look.SwappedWindows > 3,
            "the HUD's windows and text are reskinned", $"{look.SwappedFonts} texts, {look.SwappedWindows} windows");
        ctx.Check(MusicPlayer.Current == GameDatabase.Instance.GetFormation(formation).Json.music,
            "the formation's track plays", MusicPlayer.Current);

        var party = BattleController.Instance.playerUnits;
        ctx.Check(look.Boxes != null && look.Boxes.Members.Count() == party.Count, "a status box per fighting member",
            look.Boxes != null ? look.Boxes.Members.Count().ToString() : "none");

        // A short wait lets the stage settle before its renderers are read.
        yield return ctx.Wait(0.6f);

        // Nothing of the party may draw on the stage.
        var partyDraws = stage != null && stage.PartyContainer != null
            ? stage.PartyContainer.GetComponentsInChildren<Renderer>(true)
                .Where(r => !r.forceRenderingOff).Select(r => r.name).ToList()
            : new System.Collections.Generic.List<string> { "no stage" };
        ctx.Check(partyDraws.Count == 0,
            "nothing of the party draws on the stage", string.Join(", ", partyDraws));

        ctx.Check(look.FoeBars == foes, "each foe's own charge bar hangs under it",
            $"{look.FoeBars}/{foes}");

        // If no player turn arrives, the fight stops here without a check of its own. The wait has
        // already recorded its result in ctx.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!HarnessFlows.IsPlayerTurn())
            yield break;
        yield return ctx.Wait(0.4f);
        yield return ctx.Screenshot("weird_battle_menu");

        // Three foes side by side across the front row.
        var alive = BattleController.Instance.enemyUnits.Where(e => e.IsAlive()).ToList();
        // Screen heights come from each foe view's root through the stage camera. A spread under 2
        // pixels counts as one line.
        var lineY = alive.Select(e => stage.StageCamera.WorldToScreenPoint(stage.GetView(e).Root.position).y).ToList();
        ctx.Check(alive.Count == 3 && alive.All(e => !new BattleUnitLua(e).inBackRow())
            && lineY.Max() - lineY.Min() < 2f,
            "all three foes stand side by side in the front row",
            string.Join(", ", alive.Select((e, i) => $"{e.UnitName} {e.Position.Row},{e.Position.Column} y{lineY[i]:0}")));

        // These checks run in this order during the same player turn: charge bars and the paused
        // backdrop, the turn list, the party damage previews, the intent lines, then hovering and
        // inspecting a box.
        yield return CheckFoeBars(ctx, look, stage);
        CheckTurnList(ctx);
        CheckPartyIntents(ctx, look, stage);
        yield return CheckIntentLines(ctx, look);
        yield return HoverAndInspectBox(ctx, look);
        // The hover step ends with the turn still open. If something has ended it, nothing more
        // can be driven from the menu.
        if (!HarnessFlows.IsPlayerTurn())
            yield break;

        // ROW in the reskinned menu moves the member to the other row.
        var mover = BattleController.Instance.currentUnit;
        // Without a position the row starts at -1, so any row the member lands on counts as a
        // change.
        int rowBefore = mover.Position != null ? mover.Position.Row : -1;
        ctx.Log("rows: " + string.Join(", ",
            BattleController.Instance.playerUnits.Select(p => $"{p.UnitName} {p.Position?.Row}")));
        // The command menu is entered at DEF, and the flow then takes one step right to reach ROW
        // before confirming it.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", false);
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // log: false keeps the wait quiet, so the check after it reports the result once, with the
        // row before and after.
        yield return ctx.WaitUntil(() => mover.Position != null && mover.Position.Row != rowBefore,
            10f, "ROW moves the member", log: false);
        ctx.Check(mover.Position != null && mover.Position.Row != rowBefore,
            $"{mover.UnitName} changes rows", $"{rowBefore} -> {mover.Position?.Row}");
        // Give the box time to follow the shift.
        yield return ctx.Wait(0.8f);
        yield return ctx.Screenshot("weird_battle_rows");

        // The row change can hand the turn on, so the flow waits for a player turn again before
        // opening the ability list.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!HarnessFlows.IsPlayerTurn())
            yield break;
        yield return ctx.Wait(0.4f);

        // ABILITY: the ability list.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ABILITY", true);
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("weird_battle_abilities");
        // Cancel backs out of the ability list, so the next command starts from the main menu.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.4f);

        // Attack: pick a foe and let the exchange play out in the window.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK", true);
        yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting, 5f,
            "Attack asks for a target");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("weird_battle_target");
        // Confirms whichever foe the target cursor picked first. The exchange that follows is what
        // the narration is checked on.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // The narration tells the exchange: at least two lines.
        yield return ctx.WaitUntil(() => (look.Narration != null && look.Narration.Shown.Count >= 2)
            || HarnessFlows.BattleOver(), 30f, "the narration tells the fight");
        ctx.Log("narration: " + string.Join(" | ", look.Narration != null ? look.Narration.Shown : new System.Collections.Generic.List<string>()));
        // Every shown line has to start with "• " and hold no '<', so no rich-text tag shows up in
        // the narration.
        ctx.Check(look.Narration != null && look.Narration.Shown.All(l => l.StartsWith("• ") && !l.Contains("<")),
            "narration lines read as plain bullets");
        yield return ctx.WaitUntil(() => (look.Narration != null && look.Narration.Showing) || HarnessFlows.BattleOver(),
            10f, "the narration window is up");
        // HideOverrides has to be on for the weird fight and off again once it is over, which is
        // checked on the way back to the map.
        ctx.Check(InfoBoxController.HideOverrides, "action names go to the narration, not the InfoBox");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("weird_battle_narration");

        // Bring every member one point short of the next level, so the win levels them up.
        foreach (var unit in BattleController.Instance.playerUnits)
        {
            var member = unit.partyMember;
            // Max keeps any larger amount the member already has. For example, if the next level
            // needs 1200, Exp becomes at least 1199, so any experience from the win brings a
            // level-up.
            member.Exp = Mathf.Max(member.Exp, LuaLevelingRules.GetExpForLevel(member, member.Level + 1) - 1);
        }

        yield return HarnessFlows.WinFight(ctx);
        if (!HarnessFlows.BattleOver())
            yield break;

        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            20f, "the rewards come up");
        yield return ctx.Wait(0.8f);

        // The formation's victory track is up.
        ctx.Check(MusicPlayer.Current == "fights/eb_you_win", "the formation's victory track plays",
            MusicPlayer.Current);
        yield return ctx.Screenshot("weird_battle_victory");

        // The rewards screen shows each fighter's name and job, whole, in the weird font.
        CheckVictoryNames(ctx);

        yield return LevelUpByHand(ctx);

        // Back to the map, and the look has let go.
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady()
            && !Map.MapPlayerTracker.Instance.Locked, 30f, "back on the map");
        yield return ctx.WaitUntil(() => WeirdLook.Current == null, 10f, "the weird look goes with the fight");
        ctx.Check(!InfoBoxController.HideOverrides, "the InfoBox shows action names again after the fight");

        // Unhooks the watch before its counts are read, so nothing after the fight is added to
        // them.
        watch.Stop();
        ctx.Log($"look watch: {watch.Frames} frames, {watch.TextsSeen} texts, {watch.WindowsSeen} windows, " +
            $"{watch.WeirdTexts} in {WeirdLookKit.Font?.name}; in the game font: {string.Join(", ", watch.GameFontTexts)}");
        // More than 100 frames and more than 20 texts in the weird font show that the watch really
        // ran through the fight, not that it merely found no flips.
        ctx.Check(watch.Frames > 100 && watch.WeirdTexts > 20,
            "the watch saw the fight through to the map", $"{watch.Frames} frames, {watch.WeirdTexts} texts in the weird font");
        ctx.Check(watch.FontFlips.Count == 0,
            "no text changes font once it has drawn (fight, victory, level-ups)", string.Join("; ", watch.FontFlips));
        ctx.Check(watch.FrameFlips.Count == 0,
            "no window changes frame once it has drawn", string.Join("; ", watch.FrameFlips));
    }

    /// <summary>
    /// Every fighter's name and job on the rewards screen must be drawn whole, every
    /// letter visible, and in the weird font.
    /// </summary>
    private static void CheckVictoryNames(HarnessContext ctx)
    {
        // Only entries that are active and enabled count. With none found, ok starts false and the
        // check fails.
        var rows = Object.FindObjectsByType<VictoryPartyEntry>(FindObjectsSortMode.None)
            .Where(r => r.isActiveAndEnabled).ToList();
        var notes = new System.Collections.Generic.List<string>();
        bool ok = rows.Count > 0;

        foreach (var row in rows)
        {
            foreach (var text in new[] { row.nameText, row.jobText })
            {
                if (text == null)
                    continue;

                // ForceMeshUpdate brings textInfo up to date before the characters are counted.
                // Only the first characterCount entries are read, because the characterInfo array
                // can be longer than the text.
                text.ForceMeshUpdate();
                int visible = text.textInfo.characterInfo.Take(text.textInfo.characterCount)
                    .Count(c => c.isVisible);
                // The parsed text has any tags removed, and whitespace is not counted, because
                // spaces are never visible characters. A four-letter name passes only with 4
                // visible characters out of 4 letters.
                int letters = text.GetParsedText().Count(c => !char.IsWhiteSpace(c));

                // A text passes only when at least one letter is drawn, every letter is drawn, and
                // its font is the weird one.
                bool drawn = visible > 0 && visible == letters
                    && text.font == WeirdLookKit.Font;
                ok &= drawn;
                notes.Add($"'{text.GetParsedText()}' {visible}/{letters} drawn in {text.font?.name}");
            }
        }

        ctx.Check(ok, "the rewards screen shows each fighter's name and job, whole, in the weird font",
            string.Join("; ", notes));
    }

    /// <summary>
    /// Gives the victory flow time, then presses through it until a level-up screen comes
    /// up, and puts a stat point in there by hand.
    /// </summary>
    private static IEnumerator LevelUpByHand(HarnessContext ctx)
    {
        // The wait and the first Confirm move the flow past the rewards screen before the loop
        // starts looking for a level-up.
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // The menu is taken once, up front. If the battle or the menu is gone, the loop breaks on
        // its first pass and the check below fails.
        var menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        bool clicked = false;
        // At most 16 tries, 0.8 seconds apart, which is about 13 seconds. The loop stops once a
        // point has gone in, or once the victory flow is no longer active.
        for (int i = 0; i < 16 && !clicked; i++)
        {
            yield return ctx.Wait(0.8f);
            if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled
                || !menu.IsVictoryFlowActive)
                break;

            var select = menu.GetComponentsInChildren<PostVictoryContinueButton>().FirstOrDefault();
            // A level-up panel with the continue button showing is pressed past. The panel is
            // taken as the place to put a point only when that button is missing or inactive.
            if (menu.IsLevelUpPanelActive)
            {
                if (select == null || !select.isActiveAndEnabled)
                {
                    // A level-up screen: its stat rows' fonts before the click, and again
                    // after a stat point has gone in.
                    var before = StatRowFonts(menu);
                    yield return ctx.Screenshot("weird_level_up");
                    ctx.Log($"stat point on {HarnessFlows.HoverName()}: " +
                        $"{menu.GetSelectedEntry()?.partyMember?.UnspentStatPoints} left");
                    // The Confirm spends a point on the stat row that is selected. The wait after
                    // it gives the row time to redraw before its fonts are read again.
                    yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                    yield return ctx.Wait(0.1f);
                    var after = StatRowFonts(menu);
                    yield return ctx.Screenshot("weird_level_up_after_point");

                    string face = WeirdLookKit.Font != null ? WeirdLookKit.Font.name : "none";
                    // The weird font has to be among the stat row fonts before the click, and the
                    // set of fonts after the click has to equal the set before.
                    ctx.Check(before.Count > 0 && before.Contains(face) && after.SetEquals(before),
                        "the level-up stat rows draw in the weird font, and keep it when a point goes in",
                        "before " + string.Join("/", before) + ", after " + string.Join("/", after));
                    clicked = true;
                    break;
                }

                // Any other panel shown during the victory flow is pressed past with Confirm, and
                // the loop goes on.
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                continue;
            }

            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }

        ctx.Check(clicked, "the win brings a level-up screen to put a point in");
        // The rest of the level-ups are handed on, with the same menu reference the loop used.
        yield return HarnessAscension.AdvanceLevelUps(ctx, menu);
    }

    /// <summary>The font names drawn among a level-up screen's stat rows.</summary>
    private static System.Collections.Generic.HashSet<string> StatRowFonts(FieldMenu menu)
    {
        // Texts that are empty or have no font are left out, so the set holds only fonts that
        // actually draw something.
        return new System.Collections.Generic.HashSet<string>(menu.GetComponentsInChildren<CoreStatEntry>(false)
            .SelectMany(r => r.GetComponentsInChildren<TMP_Text>(false))
            .Where(t => t.font != null && !string.IsNullOrEmpty(t.text))
            .Select(t => t.font.name));
    }

    /// <summary>
    /// The Starmen in the weird look: two in the front row, the Super Starman behind,
    /// drawn higher. When the one ahead of it falls it closes ranks and moves down into
    /// the front line.
    /// </summary>
    private static IEnumerator PlayRows(HarnessContext ctx)
    {
        if (!ctx.Passed)
            yield break;

        // The Starmen are entered directly by formation id, so this fight does not go through the
        // event.
        yield return HarnessFlows.EnterFormation(ctx, "eb_starmen");
        if (!ctx.Passed)
            yield break;

        var bc = BattleController.Instance;
        var look = WeirdLook.Current;
        var stage = BattleStage.Current as SpriteBattleStage;
        // ctx.Check returns whether the check held, and the fight is left here when it did not.
        if (!ctx.Check(look != null && stage != null && stage.StageCamera != null,
                "the Starmen fight wears the weird look"))
            yield break;

        ctx.Check(BattleLayout.EnemyGridCols == 3 && BattleLayout.EnemyGridRows == 2,
            "a weird fight's enemy grid is 3 across, 2 deep",
            $"{BattleLayout.EnemyGridCols}x{BattleLayout.EnemyGridRows}");
        ctx.Check(bc.enemyUnits.Count == 3, "every foe takes the field", bc.enemyUnits.Count.ToString());

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!HarnessFlows.IsPlayerTurn())
            yield break;
        yield return ctx.Wait(0.5f);

        var cam = stage.StageCamera;
        // A local helper: the screen height of a unit's view root through the stage camera. It is
        // read again after the death to measure how far the leader moved.
        float ScreenY(BattleUnit u) => cam.WorldToScreenPoint(stage.GetView(u).Root.position).y;

        var alive = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
        var front = alive.Where(u => !InBackRow(u)).ToList();
        var back = alive.Where(u => InBackRow(u)).ToList();
        // The row split has to be exactly two in front and one behind. Any other split ends the
        // step with a list of each foe's row and column.
        if (!ctx.Check(front.Count == 2 && back.Count == 1,
                "two Starmen in the front row, the Super Starman in the back",
                string.Join(", ", alive.Select(f =>
                    $"{f.UnitName} {f.Position.Row},{f.Position.Column}{(InBackRow(f) ? " back" : "")}"))))
            yield break;

        var leader = back[0];
        float frontY = front.Average(f => ScreenY(f));
        // Unity screen y grows upward. The front foes have to sit within 2 pixels of their
        // average, and the back one has to stand more than 40 pixels above them.
        ctx.Check(front.All(f => Mathf.Abs(ScreenY(f) - frontY) < 2f) && ScreenY(leader) > frontY + 40f,
            "the front row stands low, the back row higher",
            $"front {string.Join("/", front.Select(f => ScreenY(f).ToString("0")))}, back {ScreenY(leader):0}");
        yield return ctx.Screenshot("weird_rows_front_back");

        // The foe ahead shares the leader's column. Beside is the other front foe, which later
        // serves as the front line's height.
        var ahead = front.FirstOrDefault(f => f.Position.Column == leader.Position.Column);
        var beside = front.FirstOrDefault(f => f != ahead);
        if (!ctx.Check(ahead != null && beside != null, "a Starman stands ahead of the Super Starman"))
            yield break;

        // The height is taken before the death, so the drop can be measured afterwards.
        float backY = ScreenY(leader);
        // The kill is made by hand: HP goes to 0, the unit is killed, and the controller's own
        // death handling runs as a coroutine on the controller. The wait below then looks for the
        // leader to reach row 0.
        ahead.CurrHP = 0f;
        bc.KillUnit(ahead);
        bc.StartCoroutine(bc.HandleDeathAndContinue(ahead));
        yield return ctx.WaitUntil(() => leader.Position.Row == 0 && !InBackRow(leader), 10f,
            "the Super Starman closes ranks");
        // Gives the leader's view time to finish moving before its height is read.
        yield return ctx.Wait(1.2f);

        float closedY = ScreenY(leader);
        // The leader has to drop more than 40 pixels from where it stood and end within 2 pixels
        // of the remaining front foe.
        ctx.Check(closedY < backY - 40f && Mathf.Abs(closedY - ScreenY(beside)) < 2f,
            "it moves down into the front line",
            $"{backY:0} -> {closedY:0}; front line {ScreenY(beside):0}");
        yield return ctx.Screenshot("weird_rows_closed_ranks");

        yield return HarnessFlows.WinFight(ctx);
        if (!HarnessFlows.BattleOver())
            yield break;

        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            20f, "the Starmen's rewards come up");
        // The victory screen is finished through the shared helper, and the look has to let go
        // afterwards, just as it does after the first fight.
        yield return HarnessAscension.FinishVictory(ctx);
        yield return ctx.WaitUntil(() => WeirdLook.Current == null, 10f, "the weird look goes with the Starmen fight");
    }

    internal static bool InBackRow(BattleUnit unit)
    {
        // A thin wrapper on BattleUnitLua. It is internal, so other harness classes can use the
        // same back-row test.
        return new BattleUnitLua(unit).inBackRow();
    }

    /// <summary>
    /// Every formation in the weird look played straight to its end on the game's own
    /// turn loop and enemy AI, with the headless presenter standing in for the display.
    /// </summary>
    private static IEnumerator PlayAllHeadless(HarnessContext ctx)
    {
        // The override is set before the first fight and cleared in the finally, once the loop
        // ends or throws.
        BattleController.PresenterOverride = new HeadlessBattlePresenter();
        var results = new System.Collections.Generic.List<string>();
        bool allEnded = true;

        try
        {
            foreach (string formation in Formations)
            {
                var log = new System.Collections.Generic.List<string>();
                // Each fight writes its lines into log. The last line tells how the fight ended.
                yield return HarnessFlows.FightHeadless(ctx, formation, 20f, log, true, true, true, false);

                string last = log.LastOrDefault() ?? "nothing";
                // A line starting with "stopped after" marks the turn cap. A capped fight counts
                // as ended, even though its last line may be neither won nor lost.
                bool capped = log.Any(l => l.StartsWith("stopped after"));
                // Any "stuck" line fails the fight, even if a result follows it.
                bool ended = !log.Contains("stuck")
                    && (last.StartsWith("won") || last.StartsWith("lost") || capped);
                if (capped)
                    last = "turn cap | " + last;

                allEnded &= ended;
                // Only the text before the first '|' is reported. A capped fight whose last line
                // is "won | ..." becomes "turn cap | won | ...", and is reported as "turn cap".
                results.Add($"{formation}: " + last.Split('|')[0].Trim());
                if (!ended)
                {
                    // Logs up to the last 12 lines of the fight log. Max keeps the skip count from
                    // going negative when the log is shorter than that.
                    ctx.Log($"{formation} log tail: " + string.Join(" / ",
                        HarnessFlows.LastFightLog.Skip(UnityEngine.Mathf.Max(0, HarnessFlows.LastFightLog.Count - 12))));
                }
            }
        }
        finally
        {
            BattleController.PresenterOverride = null;
        }

        ctx.Log("headless weird fights: " + string.Join("; ", results));
        ctx.Check(allEnded, "every weird formation plays to an end (or the turn cap) headlessly", string.Join("; ", results));
    }

    /// <summary>
    /// The short waits on either side let the screen's text and transition settle. The middle wait
    /// gives the screen 15 seconds to start taking input.
    /// </summary>
    private static IEnumerator WaitForEventInput(HarnessContext ctx, string what)
    {
        yield return ctx.Wait(0.25f);
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null
            && EventScreenController.Instance.IsTakingInput, 15f, what);
        yield return ctx.Wait(0.3f);
    }

    /// <summary>
    /// Each foe's charge bar must be as wide as its HP plate on screen, with its move
    /// named in the game's own font at full size and every letter drawn. Then the
    /// backdrop's own clock must keep moving with the game held still.
    /// </summary>
    private static IEnumerator CheckFoeBars(HarnessContext ctx, WeirdLook look, SpriteBattleStage stage)
    {
        // Set every bar off its width first, so the look has to size them again.
        var cam = stage != null ? stage.StageCamera : null;
        // Every bar is set to a width of -115 first, so the look has to size them again for the
        // check to pass.
        foreach (var rt in look.FoeBarRects.Values)
            rt.sizeDelta = new Vector2(-115f, rt.sizeDelta.y);

        // Two frames give the look its chance to lay the bars out again.
        yield return null;
        yield return null;

        // With no camera or no bars, ok starts false, so an empty set cannot pass.
        bool ok = cam != null && look.FoeBarRects.Count > 0;
        var notes = new System.Collections.Generic.List<string>();
        var corners = new Vector3[4];
        foreach (var (unit, rt) in look.FoeBarRects)
        {
            if (!rt.gameObject.activeInHierarchy)
                continue;

            rt.GetWorldCorners(corners);
            // World corners 0 and 2 are the bottom-left and top-right, so this is the bar's width.
            // It is compared, as pixels, with the plate's width on screen.
            float width = corners[2].x - corners[0].x;
            // The plate is the "Container" sprite that sits beside the view's HP fill. When it
            // cannot be found, the width is -1 and the bar fails.
            var plate = stage.GetView(unit)?.WorldBars?.Fill?.parent.Find("Container")?.GetComponent<SpriteRenderer>();
            float berry = plate != null && cam != null
                ? cam.WorldToScreenPoint(plate.bounds.max).x - cam.WorldToScreenPoint(plate.bounds.min).x
                : -1f;

            var caption = rt.transform.Find("Text")?.GetComponent<TMP_Text>();
            caption?.ForceMeshUpdate();
            int drawn = caption != null ? caption.textInfo.characterInfo.Take(caption.textInfo.characterCount)
                .Count(c => c.isVisible) : 0;

            // The caption material's outline width, for the log.
            var face = caption?.fontSharedMaterial;
            float edge = face != null && face.HasProperty(TMPro.ShaderUtilities.ID_OutlineWidth)
                ? face.GetFloat(TMPro.ShaderUtilities.ID_OutlineWidth) : 0f;

            // A bar has to be wider than 40 and within 4 pixels of its plate. Its caption has to
            // be at least size 26, in the default font, with no caption plate child, and with
            // every non-space letter drawn. An empty caption counts as fully drawn.
            bool narrower = width > 40f && Mathf.Abs(width - berry) < 4f;
            bool big = caption != null && caption.fontSize >= 26f;
            bool faithful = caption != null && caption.font == CodeUIBuilder.DefaultFont;
            bool plateFree = rt.Find("Weird Caption Plate") == null;
            bool all = string.IsNullOrEmpty(caption?.text) || drawn == caption.text.Replace(" ", "").Length;
            ok &= narrower && big && faithful && plateFree && all;
            notes.Add($"{unit.UnitName}: bar {width:0}px, floor bar {berry:0}px, " +
                $"'{caption?.text}' at {caption?.fontSize:0} in {caption?.font?.name}, {drawn} letters drawn, outline {edge:0.00}");
        }

        ctx.Check(ok, "each foe's charge bar is as wide as its HP bar, its move named in the game's edged font",
            string.Join("; ", notes));

        // Hold the game still: the backdrop's own clock has to move on regardless.
        var backdrop = look.Backdrop;
        // The time scale is saved and put back in the finally, so the game is not left frozen if
        // the coroutine throws.
        float scale = Time.timeScale;
        float before = backdrop != null ? backdrop.Clock : 0f;
        Time.timeScale = 0f;
        try
        {
            // Real time is used for the wait, because scaled time stands still at a time scale of
            // 0.
            float until = Time.realtimeSinceStartup + 0.3f;
            while (Time.realtimeSinceStartup < until)
                yield return null;
        }
        finally
        {
            Time.timeScale = scale;
        }

        float moved = backdrop != null ? backdrop.Clock - before : 0f;
        // The backdrop has to have moved more than 0.2 seconds during 0.3 seconds of real time.
        ctx.Check(moved > 0.2f, "the backdrop keeps animating while the game is paused",
            $"{moved:0.00}s in 0.3s at time scale 0");
    }

    private static void CheckPartyIntents(HarnessContext ctx, WeirdLook look, SpriteBattleStage stage)
    {
        var cam = stage != null ? stage.StageCamera : null;
        // Only preview lines that are drawn and aimed at a party member are checked. Name readouts
        // are left out.
        var lines = BattleIntentReadouts.Lines.Where(l => l.Drawn && l.Target != null
            && !l.Target.IsEnemy && l.Kind != BattleIntentReadouts.ReadoutKind.Name).ToList();
        if (!ctx.Check(lines.Count > 0 && cam != null && look.Boxes != null,
                "the foes' charges preview damage on the party",
                $"{BattleIntentReadouts.Lines.Count} lines"))
            return;

        // Every caption the fight already has, in the glyphs' own terms. A preview that
        // ends up in any of them is a preview in someone else's window.
        var captions = look.FoeBarRects.Values.Where(b => b != null && b.gameObject.activeInHierarchy)
            .Select(b => b.transform.Find("Text")?.GetComponent<TMP_Text>())
            .Where(t => t != null && t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text))
            .Select(t => (t.text, GlyphRect(t, null))).ToList();

        var notes = new System.Collections.Generic.List<string>();
        // ok starts false unless party emphasis is on and at least one caption exists to stay
        // clear of.
        bool ok = BattleIntentReadouts.PartyEmphasis && captions.Count > 0;
        var corners = new Vector3[4];
        foreach (var line in lines)
        {
            var box = look.Boxes.BoxRect(line.Target);
            var label = BattleIntentReadouts.LabelOf(line);
            if (box == null || label == null)
            {
                ok = false;
                continue;
            }

            box.GetWorldCorners(corners);
            // Corner 1 is the box's top-left, which gives the top edge. Corners 0 and 2 give its
            // left and right ends.
            float top = corners[1].y;
            float left = corners[0].x;
            float right = corners[2].x;
            Rect glyphs = GlyphRect(label, cam);

            // How far the drawn glyphs stand above the box's top edge, and the nearest
            // caption below it across the line.
            float over = glyphs.yMin - top;
            float under = captions.Count > 0 ? captions.Min(c => c.Item2.yMin) - glyphs.yMax : 0f;
            var captioned = captions.Where(c => c.Item2.Overlaps(glyphs)).Select(c => c.Item1).ToList();
            // Status icons are the enabled images under the box whose names start with "Status ".
            // Any of them overlapping the glyphs fails the preview.
            var iconed = box.GetComponentsInChildren<Image>(false)
                .Where(i => i.enabled && i.name.StartsWith("Status ")
                    && ScreenRect(i.rectTransform).Overlaps(glyphs))
                .Select(i => i.name).ToList();

            // Just above the box, inside its ends, clear of captions and status icons,
            // solid and large.
            ok &= over >= 0f && over < 12f && glyphs.xMax <= right && glyphs.xMin >= left
                && under >= 4f && captioned.Count == 0 && iconed.Count == 0
                && line.Alpha >= 1f && line.Size >= 1.5f;
            notes.Add($"{line.Target.UnitName} {line.Text}: {over:0}px over the box, {under:0}px under the move names, " +
                $"{right - glyphs.xMax:0}px in from its right end, over captions [{string.Join(",", captioned)}], " +
                $"icons [{string.Join(",", iconed)}], alpha {line.Alpha:0.00}, size {line.Size:0.00}");
        }

        notes.Add("captions " + string.Join(", ", captions.Select(c =>
            $"'{c.Item1}' y{c.Item2.yMin:0}-{c.Item2.yMax:0} x{c.Item2.xMin:0}-{c.Item2.xMax:0}")));
        // The damage numbers are the texts named "Intent..." under the combat number container.
        // There has to be at least one, and none of them may use the weird font.
        var lookFloor = CombatNumberManager.Instance != null ? CombatNumberManager.Instance.Container : null;
        var numbers = lookFloor != null
            ? lookFloor.GetComponentsInChildren<TMP_Text>(false).Where(t => t.name.StartsWith("Intent")).ToList()
            : new System.Collections.Generic.List<TMP_Text>();
        ok &= numbers.Count > 0 && numbers.All(t => t.font != WeirdLookKit.Font);
        notes.Add("fonts " + string.Join("/", numbers.Select(t => t.font != null ? t.font.name : "none").Distinct()));
        ctx.Check(ok, "the damage preview sits on the box's right end, clear of the foes' move names and the status icons, solid, large and edged",
            string.Join("; ", notes));
    }

    /// <summary>
    /// Outline of the glyphs a text draws, in world space and, when <paramref name="cam"/>
    /// is given, in that camera's screen space.
    /// </summary>
    private static Rect GlyphRect(TMP_Text text, Camera cam)
    {
        // ForceMeshUpdate comes first, so the character info matches the current text.
        text.ForceMeshUpdate();
        var info = text.textInfo;
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        for (int i = 0; i < info.characterCount; i++)
        {
            var ch = info.characterInfo[i];
            var glyph = ch.textElement != null ? ch.textElement.glyph : null;
            if (!ch.isVisible || glyph == null)
                continue;

            var m = glyph.metrics;
            // For each visible glyph: left is origin plus bearing times scale, top is baseline
            // plus bearing, and width and height extend it right and down. For example, origin 10,
            // bearing 2, scale 0.5 and width 20 give 11 to 21.
            float left = ch.origin + m.horizontalBearingX * ch.scale;
            float top = ch.baseLine + m.horizontalBearingY * ch.scale;
            x0 = Mathf.Min(x0, left);
            x1 = Mathf.Max(x1, left + m.width * ch.scale);
            y1 = Mathf.Max(y1, top);
            y0 = Mathf.Min(y0, top - m.height * ch.scale);
        }

        // With no visible glyph the bounds never move, x0 stays above x1, and the result is an
        // empty rect at zero.
        if (x0 > x1)
            return default;

        // The corners are taken from the text's local space into world space, then to screen space
        // when a camera is given.
        var a = text.transform.TransformPoint(new Vector3(x0, y0));
        var b = text.transform.TransformPoint(new Vector3(x1, y1));
        if (cam != null)
        {
            a = cam.WorldToScreenPoint(a);
            b = cam.WorldToScreenPoint(b);
        }

        // Min and max are taken again after projecting, so the rect stays well formed whichever
        // way the transform flips the corners.
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    private static Rect ScreenRect(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // Corners 0 and 2 are the bottom-left and top-right world corners.
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    /// <summary>
    /// The turn list shows, with its rows, and its texts keep the game's own font,
    /// never the weird one.
    /// </summary>
    private static void CheckTurnList(HarnessContext ctx)
    {
        // The list is found by its name "TurnsList". FindObjectsByType skips inactive objects by
        // default, so a list found this way is already active.
        var list = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t.name == "TurnsList");
        // The list has to be active, with a positive scale and width, so a list collapsed to
        // nothing does not count as showing.
        ctx.Check(list != null && list.gameObject.activeInHierarchy && list.lossyScale.x > 0f
            && list.rect.width > 0f, "the turn list shows",
            list == null ? "none" : $"scale {list.lossyScale.x}, width {list.rect.width}");
        if (list == null)
            return;

        var texts = list.GetComponentsInChildren<TMP_Text>(false).Where(t => !string.IsNullOrEmpty(t.text)).ToList();
        var faces = texts.Where(t => t.font == WeirdLookKit.Font).Select(t => t.text).ToList();
        int rows = list.GetComponentsInChildren<TurnEntry>(false).Count();
        // More than one text, at least one turn row, and not one text in the weird font.
        ctx.Check(texts.Count > 1 && rows > 0 && faces.Count == 0, "the turn list keeps the game's edged font",
            $"{texts.Count} texts in {string.Join("/", texts.Select(t => t.font != null ? t.font.name : "none").Distinct())}, " +
            $"{rows} rows; " + "in Orange Kid [" + string.Join(", ", faces) + "]");
    }

    /// <summary>
    /// A charging foe's intent line to each party member it targets runs from the foe to
    /// the middle of the member's box top. The foe here is one with a party target.
    /// </summary>
    private static IEnumerator CheckIntentLines(HarnessContext ctx, WeirdLook look)
    {
        var bc = BattleController.Instance;
        BattleFingersManager fingers = BattleFingersManager.Instance;
        var navigator = BattleView.Instance != null ? BattleView.Instance.CursorNavigator : null;
        var hud = BattleStage.HudCamera;
        // The foe has to be alive, charging, and have a pending charge with at least one target on
        // the party side.
        var foe = bc.enemyUnits.FirstOrDefault(e => e.IsAlive() && e.IsCharging && e.PendingCharge != null
            && e.PendingCharge.targets.Any(t => t != null && !t.IsEnemy));

        if (!ctx.Check(BattleFingersManager.IntentLinesEnabled && foe != null && fingers != null
                && navigator != null && hud != null && look.Boxes != null,
                "a foe charges at the party, with Intent Lines on",
                string.Join(", ", bc.enemyUnits.Select(e => e.UnitName + " " + (e.PendingCharge?.Id ?? "-")))))
            yield break;

        // Hovering the foe is what brings its intent lines up. The wait gives them time to draw.
        navigator.ForceHover(BattleStage.ViewFor(foe), false);
        yield return ctx.Wait(0.4f);

        // The foe's middle, between its root and its overhead point.
        var front = BattleStage.ScreenPoint(foe, BattleAnchor.Root);
        var mouthHigh = BattleStage.ScreenPoint(foe, BattleAnchor.Overhead);
        var middle = front.HasValue && mouthHigh.HasValue ? (front.Value + mouthHigh.Value) * 0.5f : Vector2.zero;

        var notes = new System.Collections.Generic.List<string>();
        bool ok = true;
        // Distinct means a member targeted twice is checked once.
        foreach (var target in foe.PendingCharge.targets.Where(t => t != null && !t.IsEnemy).Distinct())
        {
            var anchor = BattleStage.HudAnchor(target, BattleAnchor.Finger);
            // The line for this member is a finger that is not the inspect finger, draws as a
            // line, carries this charge's action id, and ends at the member's finger anchor.
            var line = fingers.ActiveFingers.FirstOrDefault(f => f != null && f != fingers.InspectFinger
                && f.IsLine && f.Action?.Id == foe.PendingCharge.Id && f.Anchor == anchor);
            var top = look.Boxes.ScreenTop(target, 0f);
            if (line == null || !top.HasValue || line.LineBlocks == 0)
            {
                ok = false;
                notes.Add($"{target.UnitName}: no line ({fingers.ActiveFingers.Count(f => f != null && f.IsLine)} lines up)");
                continue;
            }

            var head = (Vector2)hud.WorldToScreenPoint(line.LineEnds.Item1);
            var end = (Vector2)hud.WorldToScreenPoint(line.LineEnds.Item2);
            var delta = end - top.Value;
            // The line's end has to land within 8 pixels of the box top's middle, horizontally,
            // and between 0 and 24 pixels above it.
            bool aimed = Mathf.Abs(delta.x) < 8f && delta.y > 0f && delta.y < 24f;
            // The line's head has to lie nearer to the foe's middle than to the box, so the line
            // runs from the foe to the box and not the other way round.
            bool fromFront = Vector2.Distance(head, middle) < Vector2.Distance(head, top.Value);
            ok &= aimed && fromFront;
            notes.Add($"{target.UnitName}: {head:0} -> {end:0}, box top {top.Value:0}, {foe.UnitName} {middle:0}");
        }

        ctx.Check(ok, $"{foe.UnitName}'s intent line runs from it to the middle of the member's box top",
            string.Join("; ", notes));

        yield return ctx.Screenshot("weird_battle_intent_lines");

        // Clearing the hover lets the foe's lines go before the next step.
        navigator.ClearHover();
        yield return ctx.Wait(0.2f);
    }

    /// <summary>
    /// Pointing at a fighter's box is looking at them: the box lights up, the inspect
    /// finger points at it, a right click opens the member's status display and a second
    /// one closes it, and leaving the box lets go.
    /// </summary>
    private static IEnumerator HoverAndInspectBox(HarnessContext ctx, WeirdLook look)
    {
        var bc = BattleController.Instance;
        // A living member other than the acting unit is preferred. The acting unit is used only
        // when no other member is alive.
        var member = bc.playerUnits.Cast<BattleUnit>().FirstOrDefault(u => u.IsAlive() && u != bc.currentUnit)
            ?? bc.currentUnit;
        var box = look.Boxes != null ? look.Boxes.BoxRect(member) : null;
        var es = EventSystem.current;
        if (!ctx.Check(box != null && es != null, "a box and an EventSystem to point at"))
            yield break;

        // With a null camera, this gives the screen point of the box's centre as an overlay canvas
        // would draw it.
        var at = RectTransformUtility.WorldToScreenPoint(null, box.TransformPoint(box.rect.center));
        var hit = new System.Collections.Generic.List<RaycastResult>();
        // The raycast checks that the box, or one of its children, is the top hit at that point,
        // so nothing covers it.
        es.RaycastAll(new PointerEventData(es) { position = at }, hit);
        var under = hit.Count > 0 ? hit[0].gameObject : null;
        ctx.Check(under != null && under.transform.IsChildOf(box), "the pointer lands on the member's box",
            under != null ? under.name : "nothing");

        // Point the mouse at the box; keyboard mode comes back however this ends.
        CursorModeService.SimulatePointer(at);
        // Both calls come back off in the finally, even if a wait below fails or throws.
        CursorModeService.InternalRequestMouseMode(true);
        try
        {
            // Three frames give the cursor mode and the simulated pointer time to take hold before
            // the enter event is sent.
            yield return ctx.Frames(3);
            var ptr = new PointerEventData(es) { position = at };
            ExecuteEvents.Execute(box.gameObject, ptr, ExecuteEvents.pointerEnterHandler);
            yield return ctx.Wait(0.25f);

            var fingers = BattleFingersManager.Instance;
            ctx.Check(BattleUnitHover.Current == member, $"hovering {member.UnitName}'s box looks at them",
                BattleUnitHover.Current?.UnitName ?? "none");
            ctx.Check(look.Boxes.HoverLit(member), "the hovered box lights up");
            ctx.Check(fingers != null && fingers.InspectFinger != null
                && fingers.InspectFinger.isActiveAndEnabled, "the inspect finger points at the box");
            yield return ctx.Screenshot("weird_battle_box_hover");

            // Right click on the box opens the status display, a second one closes it.
            var right = new PointerEventData(es) { position = at, button = PointerEventData.InputButton.Right };
            // The click is sent straight to the box with the right button, so it goes through the
            // box's own click handler.
            ExecuteEvents.Execute(box.gameObject, right, ExecuteEvents.pointerClickHandler);
            yield return ctx.WaitUntil(() => UnitStatusDisplay.Instance != null
                && UnitStatusDisplay.Instance.IsVisible && UnitStatusDisplay.Instance.CurrentUnit == member,
                3f, "a right click on the box opens the member's status display");
            yield return ctx.Wait(0.6f);
            yield return ctx.Screenshot("weird_battle_box_inspect");

            // A fresh event object is used for the second click, so nothing the first click set on
            // its object carries over.
            right = new PointerEventData(es) { position = at, button = right.button };
            ExecuteEvents.Execute(box.gameObject, right, ExecuteEvents.pointerClickHandler);
            yield return ctx.WaitUntil(() => UnitStatusDisplay.Instance == null
                || !UnitStatusDisplay.Instance.IsVisible, 3f,
                "a second right click closes it");

            // Leaving the box lets go of it.
            var away = new Vector2(4f, 4f);
            CursorModeService.SimulatePointer(away);
            CursorModeService.InternalRequestMouseMode(true);
            yield return ctx.Frames(3);
            ExecuteEvents.Execute(box.gameObject, new PointerEventData(es) { position = away }, ExecuteEvents.pointerExitHandler);
            yield return ctx.Wait(0.2f);
            ctx.Check(BattleUnitHover.Current != member && !look.Boxes.HoverLit(member),
                "leaving the box lets go of the member",
                $"hovered {BattleUnitHover.Current?.UnitName ?? "none"}, lit {look.Boxes.HoverLit(member)}, " +
                $"keyboard {CursorModeService.IsKeyboardModeActive}");
        }
        finally
        {
            // The pointer is cleared and keyboard mode is asked for again, so the command menu
            // steps that follow run in keyboard mode.
            CursorModeService.SimulatePointer(null);
            CursorModeService.RequestKeyboardMode(true);
        }

        yield return ctx.Wait(0.3f);
    }

    /// <summary>
    /// Watches every text and window frame under the look's root each time the canvases
    /// render: once drawn, a text must keep its font and a window its frame.
    /// </summary>
    private sealed class LookWatch
    {
        /// <summary>
        /// Counts calls to Observe. While the watch is hooked, that is once for each time the
        /// canvases render.
        /// </summary>
        public int Frames { get; private set; }
        public int TextsSeen => fonts.Count;
        public int WindowsSeen => frames.Count;
        /// <summary>
        /// Counts the texts whose last recorded font is the weird one.
        /// </summary>
        public int WeirdTexts => fonts.Values.Count(f => f == WeirdLookKit.Font);
        /// <summary>
        /// Both flip lists stop growing at 12 entries, and GameFontTexts stops at 40, so a long
        /// fight keeps the log short.
        /// </summary>
        public readonly System.Collections.Generic.List<string> FontFlips = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<string> FrameFlips = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.HashSet<string> GameFontTexts = new System.Collections.Generic.HashSet<string>();

        private readonly WeirdLook look;
        private readonly Transform root;
        /// <summary>
        /// Fonts are keyed by instance id and hold each text's last font. Only a change from that
        /// font is reported.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, TMP_FontAsset> fonts = new System.Collections.Generic.Dictionary<int, TMP_FontAsset>();
        private readonly System.Collections.Generic.Dictionary<int, Sprite> frames = new System.Collections.Generic.Dictionary<int, Sprite>();
        /// <summary>
        /// Reused buffers. GetComponentsInChildren refills them on each render, without making new
        /// lists.
        /// </summary>
        private readonly System.Collections.Generic.List<TMP_Text> texts = new System.Collections.Generic.List<TMP_Text>();
        private readonly System.Collections.Generic.List<Image> images = new System.Collections.Generic.List<Image>();
        private readonly Sprite nesFrame;
        private readonly Sprite weirdFrame;
        private bool stopped;

        public LookWatch(WeirdLook look)
        {
            this.look = look;
            // The watch covers the whole hierarchy the look sits under, not just the look's own
            // children.
            root = look.transform.root;
            nesFrame = NesWindow.FrameSprite;
            // The two window frames are taken once, here. Only images that show one of them are
            // watched.
            weirdFrame = WeirdLookKit.WindowSprite(false);
            Canvas.willRenderCanvases += Observe;
        }

        public void Stop()
        {
            // Stop can run twice, once from Observe when the look is gone and once from the
            // scenario, so the second call does nothing.
            if (stopped)
                return;
            stopped = true;
            Canvas.willRenderCanvases -= Observe;
        }

        // Only what is drawn: enabled, and not scaled down to nothing.
        private static bool Drawn(Behaviour b) => b.enabled
            && Mathf.Abs(b.transform.lossyScale.x) > 0.0001f
            && Mathf.Abs(b.transform.lossyScale.y) > 0.0001f;

        private void Observe()
        {
            // Once the look or its root has been destroyed, the watch unhooks itself, so it does
            // not keep running after the fight.
            if (look == null || root == null)
            {
                Stop();
                return;
            }

            Frames++;
            // false leaves out inactive objects, so only texts that can be seen are counted.
            root.GetComponentsInChildren(false, texts);
            foreach (var text in texts)
            {
                if (!Drawn(text) || text.font == null || string.IsNullOrEmpty(text.text))
                    continue;

                int id = text.GetInstanceID();
                // The first sighting only records the font. Just the texts that begin in the
                // game's default font are listed, by their parent's path.
                if (!fonts.TryGetValue(id, out var was))
                {
                    fonts[id] = text.font;
                    // Texts first drawn in the game's own font, for the log.
                    if (text.font == CodeUIBuilder.DefaultFont && GameFontTexts.Count < 40)
                        GameFontTexts.Add(PathOf(text.transform.parent != null ? text.transform.parent : text.transform));
                }
                else if (was != text.font)
                {
                    if (FontFlips.Count < 12)
                        FontFlips.Add($"{PathOf(text.transform)} '{Short(text.text)}' {was.name} -> {text.font.name} " +
                            $"(frame {Frames})");
                    fonts[id] = text.font;
                }
            }

            root.GetComponentsInChildren(false, images);
            foreach (var image in images)
            {
                // An image is looked at only while it shows one of the two frames, so the change
                // caught here is from one frame to the other.
                if (!Drawn(image) || (image.sprite != nesFrame && image.sprite != weirdFrame))
                    continue;

                int id = image.GetInstanceID();
                if (!frames.TryGetValue(id, out var was))
                    frames[id] = image.sprite;
                else if (was != image.sprite)
                {
                    if (FrameFlips.Count < 12)
                        FrameFlips.Add($"{PathOf(image.transform)} {was.name} -> {image.sprite.name} (frame {Frames})");
                    frames[id] = image.sprite;
                }
            }
        }

        /// <summary>
        /// Strings longer than 24 characters are cut to their first 24, followed by "...".
        /// </summary>
        private static string Short(string s) => s.Length <= 24 ? s : s.Substring(0, 24) + "...";

        /// <summary>
        /// Builds a path of up to four names, root-most first. For example, a text three levels
        /// below a canvas reads "Canvas/Panel/Row/Text".
        /// </summary>
        private static string PathOf(Transform t)
        {
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 4 && t != null; i++, t = t.parent)
                parts.Insert(0, t.name);
            return string.Join("/", parts);
        }
    }
}
