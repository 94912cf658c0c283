using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

// Routines that drive whole stretches of gameplay for automated test runs.
public static class HarnessFlows {
    const int SweepPlayerTurns = 20;
    const float SweepStallSeconds = 60f;
    const float SweepFightSeconds = 600f;
    const int SettleOpenFrames = 2;

    // Results of the last headless fight.
    public static bool DrawHp;
    public static float LastFightSeconds;
    public static int LastFightFrames;
    public static long LastFightTicks;
    static long ticksAtStart;

    // A new run opens on the map with the field menu up.

    public static IEnumerator StartNewRun(HarnessContext ctx, string seed, int ascension = 0) {
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
            SweepStallSeconds, "title screen loads");
        if (!ctx.Passed) {
            yield break;
        }
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("title");
        // The first argument to BeginRun is passed as true here.
        RunLauncher.BeginRun(true, seed, ascension);
        yield return ctx.WaitUntil(MapReady, SweepStallSeconds, "new run reaches the map");
        if (!ctx.Passed) {
            yield break;
        }
        // The map is driven with simulated keys, so keyboard mode is requested before the menu is
        // closed.
        CursorModeService.RequestKeyboardMode(true);
        yield return CloseOpeningFieldMenu(ctx);
    }

    // When the first shards are offered and the earth crystal is not held yet,
    // the recruit camp asks first; the bot confirms it.
    public static IEnumerator PassRecruitCamp(HarnessContext ctx) {
        var state = ExpeditionState.Instance;
        // When shards are not offered, or the earth crystal is already held, the camp does not ask
        // and there is nothing to confirm.
        if (!Rift.ShardsOffered(state) || state.HasKeyItem("crystal_earth")) {
            yield break;
        }
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput,
            10f, "the recruit camp asks first");
        if (!ctx.Passed) {
            yield break;
        }
        yield return ctx.Wait(0.4f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
    }

    public static IEnumerator CloseOpeningFieldMenu(HarnessContext ctx) {
        yield return ctx.WaitUntil(FieldMenuOpen, 10f, "opening field menu", false);
        yield return ctx.Wait(0.5f);
        // Cancel is pressed up to 8 times, checking after each press, because a single cancel may
        // only back out of a sub-page.
        for (int i = 0; i < 8 && FieldMenuOpen(); i++) {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(!FieldMenuOpen(), "opening field menu closes");
    }

    public static bool MapReady() {
        var tracker = Map.MapPlayerTracker.Instance;
        var view = Map.MapView.Instance;
        return ScreenHost.IsFront(GameScreen.Map) &&
               tracker != null && view != null &&
               view.MapNodes.Count > 0 && view.MapRoot != null;
    }

    public static bool FieldMenuOpen() {
        return FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy;
    }

    // Plays the fight with Attack each party turn, recording every turn.

    public static IEnumerator PlayAttackScript(HarnessContext ctx, BattleRecorder recorder, int attacks, bool meddle = false) {
        int turn = 1;
        while (true) {
            // The fight usually ends by something other than the party acting again,
            // so waiting for that turn alone can stall a bot that has already won.
            yield return ctx.WaitUntil(() => BattleOver() || IsPlayerTurn(),
                120f, $"party turn {turn} (or the fight ends)");
            if (!ctx.Passed) {
                yield break;
            }
            if (BattleOver()) {
                recorder.Add("fight over");
                recorder.Stop();
                yield break;
            }
            recorder.Add($"turn {turn}: {ExactFingerprint()}");
            // The turn line is recorded before this check, so the state at the start of the turn
            // after the last one played still appears in the log.
            if (turn > attacks) {
                recorder.Stop();
                yield break;
            }
            yield return ctx.Wait(0.5f);
            // On the first turn, walk through the pause menu's PARTY and MAP pages
            // and close it again before acting.
            if (meddle && turn == 1) {
                yield return OpenPauseMenuWithKey(ctx);
                yield return Activate(ctx, "PartyButton", KeyBindingManager.GameAction.NavigateDown);
                yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance is { IsOpen: true },
                    5f, "PARTY opens");
                yield return ctx.Wait(0.5f);
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Main",
                    5f, "back from PARTY");
                yield return Activate(ctx, "MapButton", KeyBindingManager.GameAction.NavigateDown);
                yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Map",
                    3f, "MAP opens");
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Main",
                    3f, "back from MAP");
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput,
                    3f, "the pause menu closes");
                if (!ctx.Passed) {
                    yield break;
                }
                yield return ctx.Wait(0.3f);
            }
            yield return ActivateBattleCommand(ctx, "ATTACK", true);
            if (!ctx.Passed) {
                yield break;
            }
            yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting,
                5f, "Attack asks for a target");
            if (!ctx.Passed) {
                yield break;
            }
            yield return ctx.Wait(0.2f);
            if (meddle) {
                // The target cursor comes back where it was.
                var target = BattleCursorNavigator.Instance?.CurrentHover;
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
                yield return ctx.Wait(0.2f);
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
                yield return ctx.Wait(0.2f);
                if (!ctx.Check(BattleCursorNavigator.Instance?.CurrentHover == target,
                        $"turn {turn}: the target cursor wanders and comes back")) {
                    yield break;
                }
            }
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

            // From the second turn on, open and close the pause menu while the
            // confirmed action is still playing out.
            if (meddle && turn >= 2) {
                // The delay grows with each turn (0.2 s on turn 2, 0.5 s on turn 5), so the pause
                // lands at a different point of each action's playback.
                yield return ctx.Wait(0.1f * turn);
                // The menu is opened only while an action is still resolving. If the fight has
                // ended or the party is already choosing again, this turn is skipped.
                if (!BattleOver() && !IsPlayerTurn()) {
                    yield return OpenPauseMenuWithKey(ctx);
                    yield return ctx.Wait(0.6f);
                    yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                    yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput,
                        3f, "the pause menu closes");
                    if (!ctx.Passed) {
                        yield break;
                    }
                }
            }
            turn++;
        }
    }

    // Wins the current fight by making the remaining enemies fragile: they die on
    // any hit, so the script never has to read damage numbers.

    public static IEnumerator WinFight(HarnessContext ctx) {
        int turn = 1;
        // At most six party turns are played here. The final wait then gives the fight 30 s to end
        // on its own.
        while (turn <= 6 && !BattleOver()) {
            yield return ctx.WaitUntil(() => BattleOver() || IsPlayerTurn(),
                120f, $"party turn {turn} (or the fight ends)");
            if (!ctx.Passed || BattleOver()) {
                break;
            }
            // One survivor gets fragile, the rest are finished off.
            var controller = BattleController.Instance;
            // Enemies that are dead or removed from battle are filtered out first, so KillUnit is
            // never called on them.
            var living = controller.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
            foreach (BattleEnemy extra in living.Skip(1)) {
                controller.KillUnit(extra);
            }
            if (living.Count > 0) {
                // HP 1 and no barrier mean any hit kills this enemy. When living is empty, nothing
                // is changed and the check below ends the loop.
                living[0].CurrHP = 1;
                living[0].barrier = 0;
            }
            yield return ctx.Wait(0.5f);
            // No foe to hit, or the victory screen is up: wait the outcome out.
            if (BattleOver() || living.Count == 0 || BattleView.Instance == null ||
                    BattleView.Instance.IsVictoryScreenShowing) {
                ctx.Log($"fight loop ends at turn {turn}: over {BattleOver()}, {living.Count} foes left, view {BattleView.Instance != null}, " +
                    $"victory {BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing}, unit {controller.currentUnit?.UnitName}");
                break;
            }
            if (IsPlayerTurn()) {
                yield return ActivateBattleCommand(ctx, "ATTACK", true);
                if (!ctx.Passed) {
                    yield break;
                }
                yield return ctx.WaitUntil(() => controller.IsTargetSelecting,
                    5f, "Attack asks for a target");
                if (!ctx.Passed) {
                    yield break;
                }
                yield return ctx.Wait(0.2f);
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            turn++;
        }
        yield return ctx.WaitUntil(BattleOver, 30f, "the fight is won");
    }

    public static bool BattleOver() {
        return BattleController.Instance == null || !BattleController.Instance.battleInProgress;
    }

    // A party member is acting and the command menu is up.
    public static bool IsPlayerTurn() {
        var controller = BattleController.Instance;
        var view = BattleView.Instance;
        return controller != null && view != null &&
               controller.isTakingTurn && controller.currentUnit != null &&
               !controller.currentUnit.IsEnemy && view.CommandMenuRoot.gameObject.activeInHierarchy &&
               view.IsCommandMenuShowing;
    }

    // Exact numbers between two runs of the same flow prove a replay is faithful: HP
    // and gauges in round-trip format.
    public static string ExactFingerprint() {
        var controller = BattleController.Instance;
        if (controller == null) {
            return "no battle";
        }
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The "R" format with the invariant culture prints each float so that it parses back to
        // the same value, with a '.' decimal separator on every machine.
        IEnumerable<string> units = controller.playerUnits.Cast<BattleUnit>().Concat(controller.enemyUnits)
            .Select(u => u.UnitName + " hp " + u.CurrHP.ToString("R", inv) + " rp " + u.Rp.ToString("R", inv) + " cp " + u.Cp.ToString("R", inv));
        return controller.currentUnit?.UnitName + " acts | " + string.Join(" | ", units);
    }

    // One number for "the whole fight moved this much": any unit's HP, Rp, or Cp
    // changing anywhere in the party or the enemies moves it.
    private static int UnitsChecksum(BattleController controller) {
        // Uses the usual 17/31 hash mix. In C#'s default unchecked context the int multiplications
        // wrap on overflow rather than throw. Only equality between two consecutive readings
        // matters here, not the actual value.
        int h = 17;
        foreach (BattleUnit u in controller.playerUnits.Cast<BattleUnit>().Concat(controller.enemyUnits)) {
            // Units are folded in list order, party first and then enemies, so the same values on
            // different units still change the sum.
            h = (h * 31 + u.CurrHP.GetHashCode()) * 31 + u.Rp.GetHashCode();
            h = h * 31 + u.Cp.GetHashCode();
        }
        return h;
    }

    // Extra logging while a sweep is narrowed down.
    private static bool DiagnoseSweep => SweepOnly.Length != 0;

    // RJ_SWEEP_ONLY narrows a sweep down to the named formations (comma
    // separated).
    static readonly string[] SweepOnly =
        (System.Environment.GetEnvironmentVariable("RJ_SWEEP_ONLY") ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries);

    public static bool SweepIncludes(string formation) {
        return SweepOnly.Length == 0 || SweepOnly.Contains(formation);
    }

    public static List<string> LastFightLog = new List<string>();

    // While the returned handle lives, every battle screen that opens gets a
    // placeholder stage.
    public static System.IDisposable UsePlaceholderStage() => new PlaceholderStageSwap();
    public static int PlaceholderStagesCreated { get; private set; }

    /// <summary>
    /// Each live handle adds its own subscription to the static handler, so two handles alive at
    /// once would add two stages to each battle screen.
    /// </summary>
    sealed class PlaceholderStageSwap : System.IDisposable {
        public PlaceholderStageSwap() { ScreenHost.Opened += OnOpened; }
        public void Dispose() { ScreenHost.Opened -= OnOpened; }

        static void OnOpened(GameScreen screen, GameObject root) {
            if (screen != GameScreen.Battle) {
                return;
            }
            var stage = new GameObject("PlaceholderBattleStage");
            // The stage is adopted into the battle screen before its component is added.
            ScreenHost.Adopt(stage, GameScreen.Battle);
            stage.AddComponent<PlaceholderBattleStage>();
            PlaceholderStagesCreated++;
        }
    }

    // Every unit's HP, appended to draw lines when DrawHp is on.
    private static string DrawHpText() {
        var bc = BattleController.Instance;
        if (bc == null) {
            return "";
        }
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var hps = bc.playerUnits.Cast<BattleUnit>().Concat(bc.enemyUnits)
            .Select(u => u.CurrHP.ToString("0.##", inv));
        return " | hp " + string.Join(",", hps);
    }

    // Loads one formation against a fixed party and lets a seeded random policy
    // play it out, logging every RNG draw and the outcome.
    public static IEnumerator FightHeadless(HarnessContext ctx, string formation, float timeScale,
                                            List<string> log, bool instant = false, bool sim = false,
                                            bool settled = false, bool host = false) {
        // The run state is reset and reseeded with a fixed seed before anything is loaded, so
        // every formation starts from the same party and RNG stream no matter what ran before it.
        var state = ExpeditionState.Instance;
        state.ResetRunState();
        state.seed = "replay-sweep";
        ExpeditionRNG.Initialize(state.seed);
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(9, 4);
        state.currentFormation = formation;
        // The policy's seed is derived from the fixed run seed and the formation name, so the same
        // formation always replays the same random choices, while different formations get
        // different ones.
        var policy = new RandomBattlePolicy(new System.Random(ExpeditionRNG.DeriveSeed(state.seed, formation)));
        // The controller that exists now is remembered so the wait below can't mistake a leftover
        // controller for the newly loaded battle.
        var before = BattleController.Instance;
        BattleController bc;
        void OnDraw(ExpeditionRNG.RNGType type, long index) {
            if (type != ExpeditionRNG.RNGType.Visual) {
                log.Add($"draw {type}#{index} {BattleController.Instance?.currentUnit?.UnitName}" + (DrawHp ? DrawHpText() : ""));
            }
        }
        // The global flags are captured before they change so that the finally block can put them
        // back exactly as it found them.
        bool instantBefore = Wait.Instant;
        bool simBefore = BattleSim.Active;
        // This subscription is made before the try, and the finally always removes it, including
        // when the routine leaves early through a yield break on a failed wait.
        ExpeditionRNG.Drawn += OnDraw;
        try {
        Wait.Instant = instant;
        BattleSim.Active = sim;
        BattleSim.Clear();
        BattleSim.TrackUnity = settled;
        BattleSim.ResetTracking();
        // Ticks are measured relative to this value, so LastFightTicks covers only this fight even
        // though BattleSim.Ticks keeps counting across fights.
        ticksAtStart = BattleSim.Ticks;
        BootstrapSettings.DisableBootstraps = true;
        if (host) {
            HeadlessBattleHost.Start(formation);
        } else {
            BattleSceneLoader.LoadBattle();
        }
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance != before,
            20f, $"{formation}: the battle loads");
        if (!ctx.Passed) {
            yield break;
        }
        bc = BattleController.Instance;
        bool resolved = false;
        bool victory = false;
        void OnResolved(bool v) { resolved = true; victory = v; }
        // The resolution handler is attached only after the new controller exists; it is detached
        // again once the drive loop is finished.
        bc.OnBattleResolved += OnResolved;
        yield return ctx.WaitUntil(() => bc.battleInProgress, 30f, $"{formation}: the battle starts");
        if (!ctx.Passed) {
            yield break;
        }
        string enemies = string.Join(",", bc.enemyUnits.Select(e => e.enemyMember?.EnemyID));
        log.Add($"fighting {state.currentFormation}: {enemies} vs " + string.Join(",", bc.playerUnits.Select(p => p.UnitName)));
        if (DiagnoseSweep) {
            ctx.Log(formation + ": controller " + bc.GetInstanceID() + " in " + (ScreenHost.Of(bc.gameObject)?.ToString() ?? bc.gameObject.scene.name) + ", enemies " + enemies +
                ", screens " + ScreenHost.Describe() + ", controllers " + UnityEngine.Object.FindObjectsByType<BattleController>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length);
        }
        Time.timeScale = timeScale;
        float t0 = Time.realtimeSinceStartup;
        int frame0 = Time.frameCount;
        // The settled drive makes its choices from the host's update and waits for the sim to
        // settle, while the other path leaves each choice to HeadlessBattlePolicy.
        var drive = settled
            ? SettledDrive(bc, policy, formation, SweepPlayerTurns)
            : HeadlessBattlePolicy.DriveUntilBattleEnds(bc, policy, 0, formation, SweepPlayerTurns);
        // A fight counts as stuck when nothing moves for a while, or when it
        // runs past the overall cap.
        float lastMove = t0;
        // Progress means either a new log line (an RNG draw or other entry) or a change in any
        // unit's HP, Rp or Cp. Any one of these resets the stall clock.
        int movedLog = log.Count;
        int movedSum = UnitsChecksum(bc);
        string stall = null;
        while (drive.MoveNext()) {
            float now = Time.realtimeSinceStartup;
            int sum = UnitsChecksum(bc);
            if (log.Count != movedLog || sum != movedSum) {
                movedLog = log.Count;
                movedSum = sum;
                lastMove = now;
            } else if (now - lastMove > SweepStallSeconds) {
                stall = $"nothing moved for {SweepStallSeconds:0}s";
            }
            // The overall cap is also counted in real time from t0: after 600 s the fight is
            // flagged even if it is still moving. The no-movement reason takes precedence when
            // both apply.
            if (stall == null && now > t0 + SweepFightSeconds) {
                stall = $"still going after {SweepFightSeconds:0}s, last moved {now - lastMove:0.#}s ago";
            }
            if (stall != null) {
                ctx.Check(false, formation + ": the fight keeps moving",
                    $"{stall}, on {(bc.currentUnit != null ? bc.currentUnit.UnitName : "nobody")}'s turn, taking {bc.isTakingTurn}, acting {bc.isActionInProgress}");
                ctx.Log(formation + " stuck:\n" + HarnessDiagnostics.DescribeBattle() + "\nlast draws: " + string.Join(" / ", log.Skip(Mathf.Max(0, log.Count - 12))));
                // Breaking out stops the drive from being advanced further. The outcome line below
                // still records the units' HP, followed by "stuck".
                break;
            }
            yield return drive.Current;
        }
        if (stall != null) {
            log.Add("stuck");
        } else if (bc.battleInProgress) {
            log.Add($"stopped after {SweepPlayerTurns} party turns");
        } else {
            // The battle can end a little before OnBattleResolved fires, so this waits for the
            // event. The final "false" argument is passed through to WaitUntil as given.
            yield return ctx.WaitUntil(() => resolved, SweepStallSeconds, $"{formation}: the battle resolves", false);
        }
        LastFightSeconds = Time.realtimeSinceStartup - t0;
        LastFightFrames = Time.frameCount - frame0;
        LastFightTicks = BattleSim.Ticks - ticksAtStart;
        LastFightLog = BattleLog.Entries.Select(e => e.Text).ToList();
        // The timescale is restored here and again in finally, so it is also reset on paths that
        // leave through yield break.
        Time.timeScale = 1f;
        bc.OnBattleResolved -= OnResolved;

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The outcome reads "unfinished" when the battle is still in progress, "unresolved" when
        // it ended without the event firing, and otherwise "won" or "lost".
        log.Add((!bc.battleInProgress ? (resolved ? (victory ? "won" : "lost") : "unresolved") : "unfinished") +
            " | " + string.Join(" | ", bc.playerUnits.Cast<BattleUnit>().Concat(bc.enemyUnits).Select(u => u.UnitName + " " + u.CurrHP.ToString("R", inv))));
        } finally {
            ExpeditionRNG.Drawn -= OnDraw;
            Time.timeScale = 1f;
            Wait.Instant = instantBefore;
            BattleSim.Clear();
            BattleSim.Active = simBefore;
            BattleSim.TrackUnity = false;
            BattleSim.ResetTracking();
        }

        // Unloading happens after the finally block, so it is skipped when an earlier failed wait
        // has already ended the routine.
        if (host) {
            HeadlessBattleHost.Close();
        } else {
            var loader = BattleSceneLoader.Instance;
            if (loader != null) {
                loader.UnloadBattle();
            } else {
                ScreenHost.Close(GameScreen.Battle);
            }
        }
        yield return ctx.WaitUntil(() => BattleController.Instance == null && !ScreenHost.IsOpen(GameScreen.Battle),
            20f, $"{formation}: the battle unloads");
    }

    // Drives a fight from the host's update: once a target or action choice has
    // been open for a couple of frames and the sim has settled, the policy makes
    // it. Ends when the battle does or after maxTurns party choices.
    public static IEnumerator SettledDrive(BattleController bc, IBattlePolicy policy, string formation, int maxTurns) {
        bool done = false;
        int turns = 0;
        int openFor = 0;
        // Step runs once per host update. A choice is made only after it has stayed open for
        // SettleOpenFrames (2) consecutive updates and BattleSim reports that the sim has settled.
        void Step() {
            if (done) {
                return;
            }
            if (bc == null || !bc.battleInProgress) {
                done = true;
                return;
            }
            bool pickingTarget = bc.IsTargetSelecting && bc.currentAction != null &&
                                 (bc.TargetSelector == null || bc.TargetSelector.IsSelecting);
            bool choosingAction = !pickingTarget && HeadlessBattlePolicy.IsWaitingOnPlayerChoice(bc);
            if (!pickingTarget && !choosingAction) {
                // Any update with no choice pending resets the counter, so a prompt that flickers
                // open for a single frame is never answered.
                openFor = 0;
                return;
            }
            // The counter increments before the comparison: it reads 1 on the first open frame and
            // 2 on the second, so with SettleOpenFrames at 2 the earliest answer comes on the
            // second frame.
            if (++openFor < SettleOpenFrames || !BattleSim.Settled) {
                return;
            }
            openFor = 0;
            // Picking a target does not count toward maxTurns. Only action choices do.
            if (pickingTarget) {
                BattleUnit target = null;
                RunNow(policy.ChooseTarget(bc, BattleObservationBuilder.BuildForTarget(bc, 0, formation), t => target = t));
                // If the policy returns no target or no action, nothing is confirmed and the same
                // prompt is offered again after two more open frames.
                if (target != null) {
                    bc.ConfirmSelectedTarget(target);
                }
                return;
            }
            // Turns are counted before the choice is made. With maxTurns at 20, the 21st action
            // prompt ends the drive without being answered.
            if (++turns > maxTurns) {
                done = true;
                return;
            }
            ActionInstance action = null;
            RunNow(policy.ChooseAction(bc, BattleObservationBuilder.BuildForAction(bc, 0, formation), a => action = a));
            if (action != null) {
                bc.BeginActionSelection(action);
            }
        }
        HarnessHost.Updating += Step;
        try {
            while (!done) {
                yield return null;
            }
        } finally {
            HarnessHost.Updating -= Step;
        }
    }

    // Runs a routine to its end right now, nested routines included.
    static void RunNow(IEnumerator routine) {
        // Nested enumerators are run inline, depth first. Any other yielded value, such as a wait
        // object, is skipped without waiting, so the whole routine finishes within a single call.
        while (routine.MoveNext()) {
            if (routine.Current is IEnumerator nested) {
                RunNow(nested);
            }
        }
    }

    // Clicks a thing the way the mouse does.
    public static void Click(GameObject target) => ExecuteEvents.Execute(target,
        new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
        ExecuteEvents.pointerClickHandler);

    public static GameObject MainButton(FieldMenu menu, string name) {
        var found = menu.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == name && t.parent != null && t.parent.name == "FieldMenuMainButtons");
        return found != null ? found.gameObject : null;
    }

    // Opens one member's card, then the page a main button shows for them.
    public static IEnumerator OpenMemberPage(HarnessContext ctx, FieldMenu menu, PartyMember member,
                                             string button, FieldMenu.FieldMenuState state) {
        var card = menu.partyList.GetEntries().FirstOrDefault(e => e != null && e.partyMember == member);
        // A missing card fails the check and ends the routine before anything is clicked.
        if (!ctx.Check(card != null, member?.Name + " has a card")) {
            yield break;
        }
        Click(card.gameObject);
        yield return ctx.WaitUntil(() => FieldMenu.IsMemberPage(menu.currentState) && menu.selectedEntry == card,
            3f, member.Name + "'s card opens their pages");
        if (!ctx.Passed) {
            yield break;
        }
        yield return ctx.Wait(0.5f);
        Click(MainButton(menu, button));
        yield return ctx.WaitUntil(() => menu.currentState == state && menu.selectedEntry == card,
            3f, "then " + button + " shows " + member.Name + "'s " + state);
    }

    // Presses a map node the way the mouse does.
    public static void ClickMapNode(Map.MapNode node) {
        ExecuteEvents.Execute(node.gameObject,
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left },
            ExecuteEvents.pointerDownHandler);
    }

    // The backdrop renderer the HUD inset keeps privately.
    public static Renderer HudInsetBackdrop() {
        var inset = UnityEngine.Object.FindAnyObjectByType<WorldBoundsHudInset>();
        // The private field is looked up once through reflection. If the field or the inset is
        // missing, the result is null.
        return inset != null ? InsetBackdropField?.GetValue(inset) as Renderer : null;
    }

    // "One above the other" reads the world corners, not the tree.
    public static bool IsBelow(RectTransform lower, RectTransform upper) {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. So this asks
        // whether lower's top edge sits strictly below upper's bottom edge.
        return Corners(lower)[1].y < Corners(upper)[0].y;
    }

    // Below, and lined up on the right edge.
    public static bool StacksUnder(RectTransform lower, RectTransform upper) {
        // The right edges (top-right x) must agree to within half a world unit.
        return IsBelow(lower, upper) && Mathf.Abs(Corners(lower)[2].x - Corners(upper)[2].x) < 0.5f;
    }

    public static string DescribeRects(params RectTransform[] rects) {
        return string.Join(", ", rects.Select(r => r == null
            ? "missing"
            : $"{r.name} {Corners(r)[0]:F0}-{Corners(r)[2]:F0}"));
    }

    static Vector3[] Corners(RectTransform rect) {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return corners;
    }

    public static Map.MapNode MapHighlight() =>
        Map.MapPlayerTracker.Instance != null
            ? MapHighlightField?.GetValue(Map.MapPlayerTracker.Instance) as Map.MapNode
            : null;

    static readonly FieldInfo MapHighlightField = typeof(Map.MapPlayerTracker)
        .GetField("keyboardHighlightedNode", BindingFlags.NonPublic | BindingFlags.Instance);

    static readonly FieldInfo InsetBackdropField = typeof(WorldBoundsHudInset)
        .GetField("backdrop", BindingFlags.NonPublic | BindingFlags.Instance);

    // Walks into a fight the way a player does: the first layer's leftmost fight.
    public static IEnumerator EnterFirstBattle(HarnessContext ctx) {
        yield return SelectFirstBattleNode(ctx);
        if (!ctx.Passed) {
            yield break;
        }
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress,
            SweepStallSeconds, "fight starts");
    }

    // Selects the first layer's leftmost fight without waiting for it to start.
    public static IEnumerator SelectFirstBattleNode(HarnessContext ctx) {
        var tracker = Map.MapPlayerTracker.Instance;
        yield return ctx.WaitUntil(() => !tracker.Locked, 10f, "map is selectable");
        if (!ctx.Passed) {
            yield break;
        }
        // Nodes are filtered to the bottom layer (y 0) and minor enemies, and the one with the
        // smallest x is chosen.
        var bottom = Map.MapView.Instance.MapNodes
            .Where(n => n.Node.point.y == 0 && n.Node.nodeType == Map.NodeType.MinorEnemy)
            .OrderBy(n => n.Node.point.x)
            .FirstOrDefault();
        if (!ctx.Check(bottom != null, "first layer has a fight")) {
            yield break;
        }
        tracker.SelectNode(bottom);
    }

    // Starts the named formation's fight directly.
    public static IEnumerator EnterFormation(HarnessContext ctx, string formation) {
        BootstrapSettings.DisableBootstraps = true;
        // The battle returns to the map scene when it ends.
        ExpeditionState.Instance.SetExpeditionVars("battle_return_scene",
            MoonSharp.Interpreter.DynValue.NewString("SlayMapScene"));
        var previous = BattleController.Instance;
        GameFlowController.Instance.StartBattle(formation, false);
        // A fight counts as started only once a new controller exists and its battle is in
        // progress.
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance != previous &&
                                         BattleController.Instance.battleInProgress,
            SweepStallSeconds, "the " + formation + " fight starts");
    }

    public static IEnumerator WaitForPlayerTurn(HarnessContext ctx) {
        yield return ctx.WaitUntil(() => {
            var controller = BattleController.Instance;
            var view = BattleView.Instance;
            return controller != null && view != null &&
                   controller.isTakingTurn && controller.currentUnit != null &&
                   !controller.currentUnit.IsEnemy && view.CommandMenuRoot.gameObject.activeInHierarchy &&
                   view.IsCommandMenuShowing;
        }, SweepStallSeconds, "party member's turn");
        yield return ctx.Wait(0.5f);
    }

    public static IEnumerator OpenPauseMenuWithKey(HarnessContext ctx) {
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance != null && BattlePauseMenu.Instance.IsShowing,
            5f, "menu key opens the pause menu");
    }

    // Walks the keyboard/gamepad cursor onto a button by name, then activates it.
    // Bots can't move a mouse, so this is how menu navigation gets exercised.
    public static IEnumerator Activate(HarnessContext ctx, string buttonName,
                                       KeyBindingManager.GameAction direction = KeyBindingManager.GameAction.NavigateDown) {
        // Up to 10 presses in the given direction. If the button is never reached, the check fails
        // and Confirm is never pressed.
        for (int i = 0; i < 10 && CurrentHoverName() != buttonName; i++) {
            yield return ctx.Press(direction);
        }
        if (!ctx.Check(CurrentHoverName() == buttonName, "cursor reaches " + buttonName,
                "on " + (CurrentHoverName() ?? "nothing"))) {
            yield break;
        }
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
    }

    // Walks down the battle commands until the labelled one is under the cursor.
    public static IEnumerator ActivateBattleCommand(HarnessContext ctx, string label, bool confirm = true) {
        // Up to 8 presses down. Labels are compared after trimming and upper-casing, so "ATTACK"
        // matches the label in any casing.
        for (int i = 0; i < 8 && BattleHoverLabel() != label; i++) {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        }
        if (!ctx.Check(BattleHoverLabel() == label, "battle cursor reaches " + label,
                "on " + (BattleHoverLabel() ?? "nothing"))) {
            yield break;
        }
        if (confirm) {
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }
    }

    static string BattleHoverLabel() {
        var hover = BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour;
        if (hover == null) {
            return null;
        }
        var label = hover.GetComponentInChildren<TMP_Text>();
        // When a button has no text child, its object name, upper-cased, stands in for the label.
        return label != null ? label.text.Trim().ToUpperInvariant() : hover.gameObject.name.ToUpperInvariant();
    }

    // Plays one action the way a turn plays it - precharge, the pre-execute hooks, the execution
    // and the after-action hooks - from the caster at the targets, on the battle controller so it
    // keeps its own frames, and waits up to ten seconds for it to end.
    public static IEnumerator Act(HarnessContext ctx, BattleUnit caster, string actionId, params BattleUnit[] targets) {
        var bc = BattleController.Instance;
        var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        action.IsImmediate = true;
        action.SetTargets(targets);
        bool done = false;
        bc.StartCoroutine(Sequence());
        yield return ctx.WaitUntil(() => done, 10f, caster.UnitName + " uses " + actionId);

        IEnumerator Sequence() {
            yield return bc.PrechargeAction(action);
            yield return LuaHookDispatcher.Run("onPreExecute", action);
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
            yield return LuaHookDispatcher.Run("onActionExecuted", action);
            done = true;
        }
    }

    // An enemy picks its move the way its turn has it pick: its AI runs to the end. The pick is
    // then its pending charge.
    public static IEnumerator EnemyThinks(HarnessContext ctx, BattleEnemy enemy) {
        BattleUnitLua.For(enemy).clearPendingCharge();
        bool done = false;
        BattleController.Instance.StartCoroutine(Think());
        yield return ctx.WaitUntil(() => done, 10f, enemy.UnitName + " picks its move");

        IEnumerator Think() {
            yield return LuaEnemyBehaviorExecutor.Instance.ExecuteAI(enemy, null);
            done = true;
        }
    }

    // Recorded audio, observed without waiting on a clip.
    public static bool PlayedSince(float since, string id) =>
        SoundPlayer.Recent.Any(r => r.time >= since && r.id == id);

    public static string HoverName() => CurrentHoverName() ?? "nothing";

    // Which button currently holds the shared cursor, by the game object's name.
    static string CurrentHoverName() {
        if (!FieldCursorNavigator.HasInstance) {
            return null;
        }
        var hover = FieldCursorNavigator.Instance.CurrentHover as MonoBehaviour;
        return hover != null ? hover.gameObject.name : null;
    }

    // A rounded snapshot of the fight: who acts, the turn flags, and each unit's HP and Rp.
    public static string BattleFingerprint() {
        var controller = BattleController.Instance;
        if (controller == null) {
            return "no battle";
        }
        IEnumerable<string> units = controller.playerUnits.Cast<BattleUnit>().Concat(controller.enemyUnits)
            .Select(u => $"{u.CurrHP:0.##}/{u.Rp:0.###}");
        // currentUnit is identified by its hash code, which is only meaningful for comparisons
        // within one session.
        return $"{controller.currentUnit?.GetHashCode()}|{controller.isTakingTurn}|{controller.isActionInProgress}|{string.Join(",", units)}";
    }

    // Collects a new battle's turn lines and RNG draws until stopped.
    public sealed class BattleRecorder : System.IDisposable {
        private bool stopped;

        /// <summary>
        /// The controller that exists when the recorder is created marks "not the new battle".
        /// Lines are kept only once a different controller appears.
        /// </summary>
        readonly BattleController before = BattleController.Instance;

        public readonly List<string> Lines = new List<string>();

        public BattleRecorder() {
            ExpeditionRNG.Drawn += OnDrawn;
        }

        public bool Recording =>
            !stopped && BattleController.Instance != null && BattleController.Instance != before;

        public void Add(string line) {
            if (Recording) {
                Lines.Add(line);
            }
        }
        public void Stop() => stopped = true;

        /// <summary>
        /// Disposing only unsubscribes. Stop only ends recording, so a recorder that is stopped but
        /// never disposed keeps listening to draws.
        /// </summary>
        public void Dispose() => ExpeditionRNG.Drawn -= OnDrawn;

        void OnDrawn(ExpeditionRNG.RNGType type, long index) {
            // Visual draws are left out here and in FightHeadless, so only draws that can affect
            // the fight show up in the logs.
            if (type != ExpeditionRNG.RNGType.Visual) {
                Add($"draw {type}#{index}");
            }
        }
    }
}
