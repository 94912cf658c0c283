using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The concrete checks, each a scenario over <see cref="HarnessFlows"/>.
/// </summary>
public static partial class HarnessScenarios
{

    public static IEnumerator SleepForTwoTurns(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, seed: Seed);
        if (!ctx.Passed) yield break;
        // Set after the run starts so enemy turns resolve at once and the long waits below stay
        // short.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        // A charging enemy is chosen so the check can also see Sleep interrupting the charge.
        var sleeper = bc.enemyUnits.FirstOrDefault(e => e.IsAlive() && e.IsCharging);
        if (!ctx.Check(sleeper != null, "an enemy is charging, to put to sleep", null)) yield break;

        var applied = false;
        // Runs on the battle controller so the cast continues while this coroutine waits on the
        // flag.
        bc.StartCoroutine(PutToSleep());

        yield return ctx.WaitUntil(() => applied, 10f, "Sleep lands");
        if (!ctx.Passed) yield break;

        var sleep = sleeper.member.GetAllActiveStatuses().FirstOrDefault(s => s.Header.Id == "sleep");
        // Sleep must start at exactly two turns, cancel the charge and reset readiness to zero all
        // at once.
        if (!ctx.Check(sleep is { RemainingTurns: 2 } && !sleeper.IsCharging && sleeper.Rp == 0,
            $"{sleeper.UnitName} sleeps for 2 turns with its charge interrupted",
            $"turns {sleep?.RemainingTurns}, charging {sleeper.IsCharging}, rp {sleeper.Rp}")) yield break;

        // The counter: both slept turns tick it up at the enemy's turn start.
        yield return ctx.Screenshot("asleep");

        var readinessMax = MasterSettings.Instance.internalSettings.readinessMax;
        var gained = new System.Collections.Generic.Dictionary<int, float>();
        var watching = true;
        bc.StartCoroutine(WatchReadiness());

        // Wait out the two slept turns, fighting the turn back so the battle keeps moving.
        var deadline = Time.realtimeSinceStartup + 120f;
        var shown = false;
        // Stops as soon as the status instance is gone or the battle ends, whichever comes first;
        // the check below then tells the two apart.
        while (StillAsleep() && !HarnessFlows.BattleOver())
        {
            // Real time rather than game time, so a paused or slowed game still hits the 120
            // second limit.
            if (Time.realtimeSinceStartup > deadline)
            {
                ctx.Check(false, "the sleep wears off", "still asleep after 120s");
                break;
            }

            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.5f);
                // DEF spends the party turn without damaging the sleeper, which would otherwise
                // risk waking it early.
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                if (!ctx.Passed) break;
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || HarnessFlows.BattleOver(), 5f, "DEF takes the turn");
                // If DEF opened a target selector, confirming closes it so the turn can pass.
                if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
                continue;
            }

            // Takes the mid-sleep screenshot once, on the second slept turn after readiness has
            // built to at least 40% of its maximum, e.g. 40 of 100.
            if (!shown && sleep.RemainingTurns == 1 && sleeper.Rp >= readinessMax * 0.4f)
            {
                shown = true;
                yield return ctx.Screenshot("second_sleep_turn");
            }

            yield return null;
        }

        // One extra frame lets the watcher report the last turn before it is told to stop.
        yield return null;
        // Cleared before any early exit, so the watcher coroutine on the battle controller always
        // winds down.
        watching = false;
        if (!ctx.Passed) yield break;

        ctx.Check(!StillAsleep() && sleep.RemainingTurns <= 0,
            "the sleep runs out rather than being broken",
            $"asleep {StillAsleep()}, turns {sleep.RemainingTurns}, battle over {HarnessFlows.BattleOver()}");

        // The watcher files readiness under the sleep's remaining turns at the moment it reports,
        // so key 2 is the first slept turn and key 1 the second; a turn never reported reads as
        // zero and fails the check.
        var firstSlept = gained.GetValueOrDefault(2);
        var secondSlept = gained.GetValueOrDefault(1);
        ctx.Check(firstSlept >= readinessMax * 0.9f,
            "its first slept turn takes a readiness cycle", $"built {firstSlept:0.#}/{readinessMax}");
        ctx.Check(secondSlept >= readinessMax * 0.9f,
            "so does its second", $"built {secondSlept:0.#}/{readinessMax}");

        // And it acts afterwards, rather than idling behind the sleep.
        yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || sleeper.IsCharging,
            10f, "it acts once it wakes", false);
        yield return ctx.Screenshot("awake");

        IEnumerator PutToSleep()
        {
            yield return Coastlines(enemy: sleeper.member, library: "RunTest/sleep");
            applied = true;
        }

        IEnumerator WatchReadiness()
        {
            // A null sleep or one already gone keys under -1, which keeps those readings apart
            // from the two slept turns.
            yield return EnemyReadinessMonitor(sleeper, m => gained[sleep?.RemainingTurns ?? -1] = m, () => watching);
        }

        // Compares against the exact status instance found after Sleep landed, so a fresh sleep
        // applied later does not count as the same one still running.
        bool StillAsleep() => sleeper.member.GetAllActiveStatuses().Contains(sleep);
    }

    /// <summary>
    /// Toggling multi-target in the target selector aims the Cure at the whole party in one
    /// go, the way toggling on the Actives page does rather than making the player confirm it
    /// once per member. Then a second Cure on the next party turn, with the toggle off, goes to the
    /// chosen member alone.
    /// </summary>
    public static IEnumerator ToggleMultiTargetAimsTheWholeParty(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, seed: Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // Give everyone Cure to cast and the room to charge cast after cast.
        var eState = ExpeditionState.Instance;
        eState.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        foreach (var m in eState.party.PartyMembers)
        {
            m.LearnPassive("spellblade");
            m.LearnPassive("big_picture");
            m.LearnActive("cure");
            m.SetBaseStat("heart", 20f);
            m.CurrHP = m.GetFinalStat("maxhp");
            m.CurrMP = m.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var party = bc.playerUnits.Cast<BattleUnit>().ToList();
        var first = bc.currentUnit;
        var alive = party.Where(u => u.IsAlive()).ToList();
        // Counts are taken per unit before each cast, so the checks measure only what that cast
        // added.
        var before = party.ToDictionary(u => u, Stored);
        var mpAtStart = first.CurrMP;

        // One enemy means no cursor to toggle: the Big Picture tip about multi-targeting has
        // nothing to point at, so it must not appear. (Fresh profile, so its first viewing
        // would otherwise land here.)
        TutorialTips.ForceEnabled = true;
        // Marks every tip seen except Big Picture, so if any tip shows here it can only be that
        // one.
        TutorialTips.MarkSeenForTests(TutorialTips.AllIds.Where(id => id != "big_picture").ToList());
        yield return ChooseCure();
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        // The tip check only holds with a single enemy alive; with more, the assertion fails
        // rather than silently passing.
        ctx.Check(bc.enemyUnits.Count(u => u.IsAlive()) == 1 && !TutorialTips.IsShowing,
            "one enemy: the multi-target cursor brings no Big Picture tip",
            TutorialTips.CurrentTipId ?? "no tip");
        // Restores the default before the possible early exit, so later scenarios do not inherit
        // forced tips.
        TutorialTips.ForceEnabled = null;
        if (!ctx.Passed) yield break;

        // Cure, then flip multi-target on before confirming.
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.ToggleMultiTarget, 3);
        yield return ctx.Frames(2);

        // Copies the targets so the list is read as it stood when aimed, even if the action
        // changes it later.
        var aimed = (bc.currentAction.targets ?? new System.Collections.Generic.List<BattleUnit>()).ToList();
        // Matching both count and membership rules out extra or repeated targets.
        ctx.Check(bc.currentAction.IsMultiTargetToggled && alive.All(aimed.Contains) && aimed.Count == alive.Count,
            "toggling multi-target aims Cure at the whole party",
            string.Join(", ", aimed.Select(u => u.UnitName)));

        yield return ctx.Screenshot("multi_aimed");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => bc.currentAction == null, 5f, "Cure starts charging");

        // One cast stores a Cure in every weapon of the party.
        yield return WaitForStore(() => alive.All(u => u.Infusions.Count == before[u] + 1),
            "Cure is stored in every weapon");

        ctx.Log($"stored after the multi-target Cure: {Describe()}");
        ctx.Check(alive.All(u => u.Infusions.Count == before[u] + 1),
            "each member stores exactly one Cure", Describe());
        // Only the caster's MP is checked: one cast pays once even with several targets.
        ctx.Check(first.CurrMP < mpAtStart, $"{first.UnitName} pays for one Cure",
            $"{mpAtStart} -> {first.CurrMP}");
        yield return ctx.Screenshot("multi_stored");

        if (!ctx.Passed) yield break;

        // Next turn, Cure again without toggling: only the chosen member stores it.
        yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || HarnessFlows.IsPlayerTurn(),
            60f, "the next party turn");
        // A battle that ends after the first cast leaves nothing for the second half to test.
        if (!ctx.Passed || HarnessFlows.BattleOver()) yield break;
        yield return ctx.Wait(0.5f);

        // Whoever holds this turn may differ from the first caster.
        var sender = bc.currentUnit;
        before = party.ToDictionary(u => u, Stored);
        yield return ChooseCure();
        if (!ctx.Passed) yield break;

        // Single-target Cure opens the pointer on one party member.
        var initial = bc.targetSelectorUI.CurrentHoveredUnit;
        ctx.Check(!bc.currentAction.IsMultiTargetToggled, "a fresh Cure starts single-target", null);

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => bc.currentAction == null, 5f, "Cure starts charging");

        yield return WaitForStore(() => party.Sum(Stored) > party.Sum(u => before[u]), "Cure is stored");

        ctx.Log($"stored after the single-target Cure: {Describe()}");
        // The party total rising by exactly one, and on the aimed member, rules out the toggle
        // carrying over.
        ctx.Check(party.Sum(Stored) == party.Sum(u => before[u]) + 1
                  && Stored(initial) == before[initial] + 1,
            $"only {initial.UnitName} (slot {party.IndexOf(initial)}), the one aimed at, stores another Cure",
            Describe());
        yield return ctx.Screenshot("single_stored");

        static int Stored(BattleUnit u) => u.Infusions.Count;

        string Describe() => string.Join(" | ",
            party.Select((u, i) => $"slot {i} {u.UnitName} {u.Infusions.Count}"));

        IEnumerator ChooseCure()
        {
            yield return HarnessFlows.ActivateBattleCommand(ctx, "CURE");
        }

        // Waits until the cast is stored, or the battle ends first.
        IEnumerator WaitForStore(System.Func<bool> stored, string what)
        {
            // The battle ending also ends the wait, so the following checks report the counts
            // rather than hanging.
            yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || stored(), 60f, what);
        }
    }

    /// <summary>
    /// With the placeholder stage in use, the fight is still drawn in 3D. Asserted on the
    /// stage object itself rather than on the flag, so the title says what was drawn even if
    /// the stage under it is changed.
    /// </summary>
    public static IEnumerator PlaceholderStageDrawsTheFight(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, seed: Seed);
        if (!ctx.Passed) yield break;

        // Disposing the handle at the end of the scenario undoes the placeholder stage for later
        // scenarios.
        using var cardart = HarnessFlows.UsePlaceholderStage();

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        // Checked on the stage in use, so a stage swapped underneath fails this title.
        if (!ctx.Check(BattleStage.Current is PlaceholderBattleStage,
            "the 3D stage draws the fight", BattleStage.Current?.GetType().Name)) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        ctx.Check(bc.Roster.All(u => BattleStage.ViewFor(u) != null), "every unit has a 3D view",
            string.Join(", ", bc.Roster.Select(u => $"{u.UnitName}={BattleStage.ViewFor(u)}")));

        var player = bc.currentUnit;
        var hudAnchor = BattleStage.HudAnchor(player, BattleAnchor.CommandMenu);
        ctx.Log($"command menu at {BattleView.Instance.CommandMenuRoot.position}, " +
                $"{player.UnitName}'s projected anchor at {hudAnchor?.position}; " +
                $"stage camera {BattleStage.Current.StageCamera?.name}, " +
                $"HUD camera {BattleStage.HudCamera?.name}");

        yield return ctx.Screenshot("placeholder_player_turn");
        var turnAtStart = player.TurnNumber;

        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed) yield break;

        // The target must be a 3D unit view, not just any hovered element.
        yield return ctx.WaitUntil(() => BattleCursorNavigator.Instance != null
                                         && BattleCursorNavigator.Instance.CurrentHover is IBattleUnitView,
            5f, "Attack asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);

        var hover = BattleCursorNavigator.Instance?.CurrentHover as IBattleUnitView;
        var targeted = hover?.Unit;
        ctx.Check(targeted != null && targeted.IsEnemy, "the target cursor rests on an enemy's 3D view",
            targeted?.UnitName ?? "nothing");
        yield return ctx.Screenshot("placeholder_targeting");

        // Falls back to zero when nothing was targeted, so the log line still prints.
        var hpBefore = targeted?.CurrHP ?? 0f;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || HarnessFlows.IsPlayerTurn(),
            90f, "the attack resolves and the party's next turn comes");
        ctx.Log($"{targeted?.UnitName} HP {hpBefore} -> {targeted?.CurrHP}");

        // The wait above may end on battle over, so this waits again for a party turn before the
        // final screenshot.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        yield return ctx.Screenshot("placeholder_next_turn");
    }

    // Puts the status its library path ends in (RunTest/sleep: Sleep) on the member, the way a
    // cast of it lands: through the status's own apply, from whoever is acting.
    static IEnumerator Coastlines(BaseMember enemy, string library)
    {
        var bc = BattleController.Instance;
        var unit = bc.Roster.First(u => u.member == enemy);
        var status = GameDatabase.Instance.GetStatus(library.Substring(library.LastIndexOf('/') + 1));
        yield return enemy.BattleApplyStatus(new StatusInstance(status), unit, bc.currentUnit);
    }

    // Reports the readiness the enemy built up each time its readiness drops back (its turn
    // came), for as long as watching holds.
    static IEnumerator EnemyReadinessMonitor(BattleEnemy enemy, System.Action<float> report, System.Func<bool> watching)
    {
        float last = enemy.Rp;
        while (watching())
        {
            if (enemy.Rp < last) report(last);
            last = enemy.Rp;
            yield return null;
        }
    }
}
