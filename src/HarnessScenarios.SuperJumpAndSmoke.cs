using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class HarnessScenarios
{
    /// <summary>
    /// Six casts of Super Jump in one battle: three at Combat Speed Super Fast (barSpeed 0),
    /// then three at normal speed. Every other player turn is answered with DEF, and the
    /// enemies get enough max HP that the battle outlasts the casts.
    ///
    /// What each cast has to do:
    ///   - ask first, answered with Confirm,
    ///   - send the whole party up,
    ///   - give nobody a turn mid-air,
    ///   - start every Jump charging at readiness 0,
    ///   - bring every jumper back down.
    /// </summary>
    static IEnumerator SuperJumpTurns(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        // Enemy turns resolve at once, so the bar comes back around promptly between casts.
        var options = MasterSettings.Instance.gameplayOptions;
        // This stays on for the rest of the scenario; only barSpeed is put back at the end.
        options.instantEnemyTurns = true;
        // Read before the loop sets barSpeed to 0, so the normal-speed casts and the final restore
        // use the value the run started with.
        float normalBarSpeed = options.barSpeed;

        // A full party, everyone strong enough to stay up, and every member learns Super Jump.
        var run = ExpeditionState.Instance;
        run.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (var member in run.party.PartyMembers)
        {
            member.LearnActive("super_jump");
            // Heart and lungs at 20 are set before HP and MP are filled, so CurrHP and CurrMP
            // start at the raised maximums.
            member.SetBaseStat("heart", 20f);
            member.SetBaseStat("lungs", 20f);
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        foreach (var e in bc.enemyUnits)
        {
            // The flat 100000 max HP keeps enemies alive through all six casts and the DEF turns;
            // CurrHP is then raised to match, since raising the maximum alone leaves it where it
            // was.
            e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            e.CurrHP = e.MaxHP;
        }

        var party = bc.playerUnits.Cast<BattleUnit>().ToList();

        // Six casts: three at Combat Speed Super Fast (barSpeed 0), then three at normal
        // speed.
        for (int cast = 1; cast <= 6; cast++)
        {
            bool fast = cast <= 3;
            options.barSpeed = fast ? 0f : normalBarSpeed;
            string label = $"cast {cast} ({(fast ? "super fast" : "normal speed")})";

            // Whoever's turn it is casts. Everyone alive is healed to full first, and the
            // caster's MP is refilled.
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            // Unlike the other waits, this checks the turn itself rather than ctx.Passed, so a
            // cast that cannot start ends the scenario here.
            if (!HarnessFlows.IsPlayerTurn()) yield break;
            var caster = bc.currentUnit;
            // The jumpers are fixed before the cast: a member already KO'd is never expected to go
            // up, and the counts in the checks below are measured against this list.
            var jumpers = party.Where(u => u.IsAlive()).ToList();
            foreach (var u in jumpers)
                u.CurrHP = u.MaxHP;
            // MP is refilled every cast so the six casts never fail for lack of MP; only the
            // caster's MP matters because only the caster pays.
            caster.CurrMP = caster.MaxMP;
            bc.BeginActionSelection("super_jump");
            yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                $"{label}: Super Jump asks to confirm");
            if (!bc.targetSelectorUI.IsSelecting) yield break;

            // Give the prompt a moment to accept input before Confirm arrives.
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

            // Until every jumper has gone up and come back down: record each Jump's readiness
            // when it starts charging, and any player who acts while in the air. Every player
            // turn given meanwhile is answered with DEF.
            var rpAtCharge = new Dictionary<BattleUnit, float>();
            // An airborne unit is added every frame it is up; the sets make repeats harmless.
            var wentUp = new HashSet<BattleUnit>();
            var landed = new HashSet<BattleUnit>();
            var turnsMidAir = new List<string>();
            BattleUnit lastActor = null;
            const float timeout = 60f;
            // Real time, so the 60 second limit still counts when barSpeed is 0 or the time scale
            // changes.
            float deadline = Time.realtimeSinceStartup + timeout;
            // The wait also ends when the battle ends, so a battle won mid-jump does not run out
            // the full timeout.
            while (landed.Count < jumpers.Count && !HarnessFlows.BattleOver()
                   && Time.realtimeSinceStartup < deadline)
            {
                foreach (var u in jumpers)
                {
                    // Readiness is captured only the first frame a Jump charge is seen, so later
                    // charging progress does not overwrite the starting value the check compares
                    // to 0.
                    if (u.PendingCharge?.Id == "jump" && !rpAtCharge.ContainsKey(u))
                        rpAtCharge[u] = u.Rp;
                    if (Airborne(u)) wentUp.Add(u);
                    // "Landed" means it went up and is down again, or it was KO'd.
                    else if (wentUp.Contains(u) || !u.IsAlive()) landed.Add(u);
                }

                var actor = bc.isTakingTurn ? bc.currentUnit : null;
                // Comparing with lastActor records each turn once, not once per frame while that
                // turn lasts.
                if (actor != null && actor != lastActor
                    && !actor.IsEnemy && Airborne(actor))
                    turnsMidAir.Add($"{actor.UnitName} (readiness {actor.Rp:0.##}, " +
                                    $"charging {actor.PendingCharge?.Id ?? "nothing"})");
                lastActor = actor;

                // Answering player turns with DEF keeps the bar moving so jumpers can land;
                // otherwise the loop would sit on a waiting player turn until the timeout.
                if (HarnessFlows.IsPlayerTurn())
                {
                    yield return ctx.Wait(0.3f);
                    yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                    // DEF may either end the turn or open a target prompt; both are accepted, and
                    // the prompt is confirmed.
                    yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f,
                        "DEF takes the turn");
                    if (bc.IsTargetSelecting)
                        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                }
                else yield return null;
            }

            ctx.Check(wentUp.Count == jumpers.Count,
                      $"{label}: {caster.UnitName}'s Super Jump sends the whole party up",
                      $"up: {Names(wentUp)}; party: {Names(jumpers)}");
            ctx.Check(turnsMidAir.Count == 0, $"{label}: nobody gets a turn mid-air",
                      turnsMidAir.Count == 0 ? null : string.Join("; ", turnsMidAir));
            // Exact equality with 0 is intended: readiness must be reset, not merely low.
            ctx.Check(rpAtCharge.Count == jumpers.Count && rpAtCharge.Values.All(rp => rp == 0f),
                      $"{label}: every Jump starts charging at readiness 0",
                      string.Join(", ", jumpers.Select(u =>
                          u.UnitName + " " + (rpAtCharge.TryGetValue(u, out float rp)
                              ? rp.ToString("0.##") : "never charged"))));
            ctx.Check(landed.Count == jumpers.Count, $"{label}: every jumper lands",
                      $"landed: {Names(landed)}; battle over {HarnessFlows.BattleOver()}");
            if (HarnessFlows.BattleOver()) yield break;
            // Reset so the first actor of the next cast is not skipped for matching the last actor
            // of this one.
            lastActor = null;
        }

        // Restored only on a run that gets through all casts; an early yield break leaves barSpeed
        // at whatever the last cast set.
        options.barSpeed = normalBarSpeed;
    }

    /// <summary>
    /// Delay in battle: an ally charging Fireball is Delayed by another ally, and her charge
    /// goes back by half its charge time; Delay on an ally who isn't charging changes nothing.
    ///
    /// The first cast of the battle has no cooldown, and the tooltip says each cast adds a
    /// turn to it. The first ally to cast Delay three times sits out 0 turns between the first
    /// two casts and 1 between the next two, and the tooltip then announces the grown
    /// cooldown.
    /// </summary>
    static IEnumerator DelayTargets(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        // A full party; every member learns both Delay and Fireball.
        var run = ExpeditionState.Instance;
        run.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (var member in run.party.PartyMembers)
        {
            member.LearnActive("delay");
            member.LearnActive("fireball");

            member.SetBaseStat("lungs", 20f);
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        foreach (var e in bc.enemyUnits)
        {
            e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            e.CurrHP = e.MaxHP;
        }

        // A charging ally: whoever acts first starts charging Fireball at the first living
        // enemy.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        BattleUnit charger = bc.currentUnit;
        bc.BeginActionSelection("fireball");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                                   "Fireball asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        // The first living enemy is picked because some enemies may already be down; First throws
        // if none is alive.
        bc.targetSelectorUI.ConfirmSelection(bc.enemyUnits.First(e => e.IsAlive()));
        yield return ctx.WaitUntil(() => charger.IsCharging, 5f,
                                   $"{charger.UnitName} starts charging Fireball");
        if (!ctx.Passed) yield break;

        // The next player turn belongs to another ally while the first is still charging.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        BattleUnit caster = bc.currentUnit;
        // If the same ally got the next turn, or the charge already fired, the Delay checks below
        // would not test a charging target, so the scenario stops.
        if (!ctx.Check(caster != charger && charger.IsCharging,
                       "another ally acts while it charges",
                       $"{caster.UnitName} acting, {charger.UnitName} charging " +
                       $"{charger.PendingCharge?.Id ?? "nothing"}")) yield break;

        // The first cast of a battle has no cooldown, and the tooltip says the cooldown grows
        // by a turn with each cast.
        caster.CurrMP = caster.MaxMP;
        var delay = caster.GetOrCreateActionInstance("delay");
        string tooltip = delay.GetDescription() ?? "";
        // Cooldown is the next cast's cooldown and currentCooldown the turns still to wait; both
        // must be 0 and the ability castable on the battle's first use.
        ctx.Check(delay.Cooldown == 0 && delay.currentCooldown == 0
                  && BattleAbilityListMenuEntry.IsCastable(caster, delay),
                  "Delay starts the battle with no cooldown",
                  $"cooldown {delay.Cooldown}, waiting {delay.currentCooldown}");
        // "Next cast" only appears once the cooldown has grown, so its absence confirms the
        // tooltip is in its first-cast form.
        ctx.Check(tooltip.Contains("each cast adds 1 turn to its cooldown") && !tooltip.Contains("Next cast"),
                  "the tooltip says the cooldown grows with each cast", tooltip);

        // The targeter opens on the enemies, not on the ally.
        bc.BeginActionSelection("delay");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                                   "Delay asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        var hovered = bc.targetSelectorUI.CurrentHoveredUnit;
        ctx.Check(hovered != null && hovered.IsEnemy, "the cursor starts on the enemies",
                  hovered?.UnitName ?? "nothing");
        yield return ctx.Screenshot("delay_targeting");

        // Set the charging ally's charge to 80% of its charge time and confirm Delay on her.
        float chargeTime = LuaCombatRules.GetChargeTime(charger.PendingCharge);
        // With a charge time of 100, the charge is set to 80, and half the charge time back gives
        // about 30; starting at 80% keeps the result above 0 so the ally is still charging.
        float cpSet = chargeTime * 0.8f;
        charger.Cp = cpSet;
        bc.targetSelectorUI.ConfirmSelection(charger);
        yield return ctx.WaitUntil(() => !bc.targetSelectorUI.IsSelecting, 3f,
                                   "Delay takes the charging ally as its target");
        if (!ctx.Passed) yield break;

        // Her charge comes back down by half her charge time, and she is still charging.
        yield return ctx.WaitUntil(() => charger.Cp < cpSet - 1f || !charger.IsCharging, 5f,
                                   "Delay lands", false);
        float expected = cpSet - chargeTime * 0.5f;
        // A tolerance of 1 either way absorbs charge gained between Delay landing and the check.
        ctx.Check(charger.IsCharging && charger.Cp <= expected + 1f && charger.Cp >= expected - 1f,
                  "the ally's charge goes back by half its charge time",
                  $"charge {charger.Cp:0.##} / {chargeTime:0.##}, was {cpSet:0.##}, expected about {expected:0.##}");

        // The next player turn casts Delay on an ally who isn't charging, which changes
        // nothing.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        BattleUnit second = bc.currentUnit;
        BattleUnit idle = bc.playerUnits.Cast<BattleUnit>().FirstOrDefault(
            u => u != second && u != charger && u.IsAlive() && !u.IsCharging);
        if (!ctx.Check(idle != null, "an ally who isn't charging", $"{second.UnitName} acting")) yield break;
        second.CurrMP = second.MaxMP;
        bc.BeginActionSelection("delay");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                                   "Delay asks for a target again");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        float rpBefore = idle.Rp;
        bc.targetSelectorUI.ConfirmSelection(idle);
        yield return ctx.WaitUntil(() => !bc.targetSelectorUI.IsSelecting, 3f,
                                   "Delay takes the idle ally as its target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);
        // Readiness may only rise, since the bar can advance during the one second wait; any drop
        // would mean Delay pushed the idle ally back.
        ctx.Check(!idle.IsCharging && idle.Cp == 0f && idle.Rp >= rpBefore,
                  "the idle ally is untouched",
                  $"charging {idle.PendingCharge?.Id ?? "nothing"}, charge {idle.Cp:0.##}, " +
                  $"readiness {rpBefore:0.##} -> {idle.Rp:0.##}");

        // From here every player turn casts Delay on an enemy when it can and attacks
        // otherwise, until one ally has cast it three times. sittingOut counts each ally's
        // turns since their last cast; gaps[who] holds what they sat out between two of
        // their casts.
        var sittingOut = new Dictionary<BattleUnit, int>();
        var gaps = new Dictionary<BattleUnit, List<int>>();
        // If the same ally cast both Delays above, that was their second cast with no turn of
        // theirs between, which counts as a gap of 0.
        if (second == caster)
            // The same ally cast both Delays above, with no turn of theirs between them.
            gaps[caster] = new List<int> { 0 };
        bool cooldownsRight = true;
        string cooldownLog = "";
        BattleUnit thirdCaster = null;
        // Capped at 60 turns so a Delay that never comes off cooldown ends the loop instead of
        // waiting forever.
        for (int turn = 0; turn < 60 && thirdCaster == null; turn++)
        {
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            BattleUnit u = bc.currentUnit;
            // Everyone is refilled each turn so neither HP nor MP decides whether Delay is
            // castable; only the cooldown does.
            foreach (var p in bc.playerUnits) { p.CurrHP = p.MaxHP; p.CurrMP = p.MaxMP; }
            var inst = u.GetOrCreateActionInstance("delay");
            bool castable = BattleAbilityListMenuEntry.IsCastable(u, inst);
            // Read before casting; the wait below detects the cast by this count going up.
            int done = inst.castsThisBattle;
            if (!gaps.ContainsKey(u)) gaps[u] = new List<int>();
            var foe = bc.enemyUnits.First(e => e.IsAlive());
            if (castable)
            {
                // A gap is recorded only from the second cast on, since a first cast has no
                // earlier cast to measure from.
                if (done > 0) gaps[u].Add(sittingOut.TryGetValue(u, out int waited) ? waited : 0);
                sittingOut[u] = 0;
                bc.BeginActionSelection("delay");
                yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                                           $"{u.UnitName}'s Delay asks for a target");
                if (!ctx.Passed) yield break;
                bc.targetSelectorUI.ConfirmSelection(foe);
                yield return ctx.WaitUntil(() => inst.castsThisBattle > done, 5f,
                                           $"{u.UnitName} casts Delay");
                if (!ctx.Passed) yield break;
                int casts = inst.castsThisBattle;
                // Cast k leaves Delay waiting k turns, with a cooldown of k.
                if (casts != done + 1 || inst.currentCooldown != casts || inst.Cooldown != casts)
                    cooldownsRight = false;
                cooldownLog += $"{u.UnitName} cast {casts}: waiting {inst.currentCooldown}, " +
                               $"next {inst.Cooldown}; ";
                if (casts == 3) thirdCaster = u;
            }
            else
            {
                sittingOut[u] = (sittingOut.TryGetValue(u, out int w) ? w : 0) + 1;
                bc.BeginActionSelection("attack");
                yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                                           $"{u.UnitName}'s attack asks for a target");
                if (!ctx.Passed) yield break;
                bc.targetSelectorUI.ConfirmSelection(foe);
                // An attack may end the turn or just close the prompt; either counts, then a short
                // wait lets it resolve before the next turn.
                yield return ctx.WaitUntil(() => bc.currentUnit != u || !bc.targetSelectorUI.IsSelecting,
                                           5f, $"{u.UnitName} attacks");
                if (!ctx.Passed) yield break;
                yield return ctx.Wait(0.5f);
            }
        }
        ctx.Check(cooldownsRight, "cast k puts Delay on a k-turn countdown (base 0, +1 a cast)",
                  cooldownLog);
        if (!ctx.Check(thirdCaster != null, "an ally gets to cast Delay three times",
                       cooldownLog))
            yield break;
        var waits = gaps[thirdCaster];
        // Cooldown 1 after the first cast is spent by the turn it was cast on, so the ally sits
        // out 0; after the second cast, 1 turn.
        ctx.Check(waits.Count == 2 && waits[0] == 0 && waits[1] == 1,
                  "between casts the ally sits out 0 turns, then 1",
                  $"{thirdCaster.UnitName}: {string.Join(", ", waits)}");
        // The tooltip now announces the grown cooldown.
        var final = thirdCaster.GetOrCreateActionInstance("delay");
        string finalTooltip = final.GetDescription() ?? "";
        ctx.Check(finalTooltip.Contains("Next cast's cooldown: 3 turns."),
                  "the tooltip shows the grown cooldown", finalTooltip);
        yield return ctx.Screenshot("delay_cooldown");
    }

    /// <summary>
    /// The death screen's NEW RUN opens the ascension picker on the level just played;
    /// Cancel closes the picker and leaves the death screen up, and NEW RUN opens it again.
    /// Confirming a level starts a new run at it. The victory screen's NEW RUN opens the
    /// picker on the level the win carries forward and starts a run there.
    /// </summary>
    static IEnumerator GameOverNewRun(HarnessContext ctx)
    {
        // Ascension 3 going in, with up to Ascension 10 selectable in the picker.
        yield return HarnessFlows.StartNewRun(ctx, Seed, 3);
        if (!ctx.Passed) yield break;
        // Lets Ascension 5 and 6 be picked whatever this profile has unlocked; cleared at the end,
        // but only if the scenario gets that far.
        AscensionPicker.ForceSelectableMax = 10;

        ctx.Check(ExpeditionState.Instance.AscensionLevel == 3, "the run starts at Ascension 3",
                  ExpeditionState.Instance.AscensionLevel.ToString());

        // Lock the map tracker, freeze the game and bring up the death screen.
        Map.MapPlayerTracker.Instance.Locked = true;
        // Time is frozen here as a death does; the later check confirms the new run turns it back
        // on.
        Time.timeScale = 0f;
        GameOverWindow.Show();
        yield return ctx.WaitUntil(() => GameOverWindow.IsShowing, 5f,
                                   "the death screen comes up");
        if (!ctx.Passed) yield break;
        // Let the screen settle before reading its selection.
        yield return ctx.Wait(1.2f);

        ctx.Check(CurrentSelectable() == "RetrySeedButton", "RETRY SEED is pre-selected",
                  CurrentSelectable());

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        ctx.Check(CurrentSelectable() == "NewRunButton", "Right moves to NEW RUN",
                  CurrentSelectable());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => AscensionPicker.IsOpen, 3f,
                                   "NEW RUN opens the ascension picker");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(PickerHighlight() == "ASCENSION 3",
                  "it opens on the level just played", PickerHighlight());
        yield return ctx.Screenshot("death_picker");

        // Cancel closes the picker, and the death screen behind it stays up with NEW RUN
        // still selected.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !AscensionPicker.IsOpen, 3f, "Cancel closes the picker");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(GameOverWindow.IsShowing, "the death screen is still up", null);
        ctx.Check(CurrentSelectable() == "NewRunButton", "NEW RUN is still selected",
                  CurrentSelectable());
        yield return ctx.Screenshot("death_after_cancel");

        // Confirm opens the picker again.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => AscensionPicker.IsOpen, 3f,
                                   "NEW RUN opens the picker again after Cancel");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        // Down twice: from Ascension 3 to Ascension 5.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(PickerHighlight() == "ASCENSION 5", "Down twice reaches Ascension 5",
                  PickerHighlight());

        // Kept so the wait below can tell a fresh map from the dying run's map, which would
        // otherwise already report ready.
        Map.MapView deathMap = Map.MapView.Instance;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // A new run at the highlighted level: wait for a fresh map, so the old one cannot
        // report itself ready.
        yield return ctx.WaitUntil(
            () => !GameOverWindow.IsShowing && HarnessFlows.MapReady()
                  && Map.MapView.Instance != deathMap,
            60f, "Confirm starts a new run");
        if (!ctx.Passed) yield break;

        ctx.Check(ExpeditionState.Instance.AscensionLevel == 5, "at the picked level",
                  ExpeditionState.Instance.AscensionLevel.ToString());
        ctx.Check(Time.timeScale > 0f, "with time running again", Time.timeScale.ToString());

        // Close the new run's opening field menu before the next window.
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);

        // The victory screen.
        Map.MapPlayerTracker.Instance.Locked = true;
        GameOverWindow.ShowVictory();
        yield return ctx.WaitUntil(() => GameOverWindow.IsShowing, 5f,
                                   "the victory screen comes up");
        if (!ctx.Passed) yield break;
        // Let the screen settle before reading its selection.
        yield return ctx.Wait(1.2f);

        // A win that unlocked the next ascension carries the picker to Ascension 6.
        int expected = GameObject.Find("AscensionUnlocked") != null ? 6 : 5;

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        ctx.Check(CurrentSelectable() == "NewRunButton", "Right moves to NEW RUN",
                  CurrentSelectable());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => AscensionPicker.IsOpen, 3f,
                                   "the victory screen's NEW RUN opens the picker");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(PickerHighlight() == $"ASCENSION {expected}",
                  "it opens on the level the win carries forward", PickerHighlight());
        yield return ctx.Screenshot("victory_picker");

        // Confirm starts a new run at that level, as from the death screen.
        Map.MapView victoryMap = Map.MapView.Instance;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(
            () => !GameOverWindow.IsShowing && HarnessFlows.MapReady()
                  && Map.MapView.Instance != victoryMap,
            60f, "Confirm starts a new run");
        if (!ctx.Passed) yield break;

        ctx.Check(ExpeditionState.Instance.AscensionLevel == expected, "at that level",
                  ExpeditionState.Instance.AscensionLevel.ToString());

        AscensionPicker.ForceSelectableMax = null;
    }

    /// <summary>
    /// A new run starts with one Revive Seed in hand. Continue brings back the saved
    /// inventory without granting another, and a second new run starts with one again.
    /// </summary>
    static IEnumerator StartingItems(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        ctx.Check(RevivesInHand() == 1, "a new run starts with 1 Revive Seed", InventorySummary());

        // Add a second Revive Seed, save, and Continue: the saved inventory comes back as it
        // was left, with no grant added to it.
        ExpeditionState.Instance.Inventory.Add("consumable:revive_seed", 1);
        RunSaveService.Save();

        // A new tracker instance marks the continued run's map, not the one already loaded.
        Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;
        RunLauncher.ContinueRun(RunSaveService.Load());
        yield return ctx.WaitUntil(
            () => HarnessFlows.MapReady() && Map.MapPlayerTracker.Instance != tracker, 60f,
            "Continue reaches the map");
        if (!ctx.Passed) yield break;

        ctx.Check(RevivesInHand() == 2, "Continue keeps the saved 2 Revive Seeds (no second grant)",
                  InventorySummary());

        // A second new run starts with exactly one Revive Seed again.
        tracker = Map.MapPlayerTracker.Instance;
        // Starts a fresh run directly, without the death screen, to check the grant happens on
        // every new run.
        RunLauncher.BeginRun(true, Seed, 0);
        yield return ctx.WaitUntil(
            () => HarnessFlows.MapReady() && Map.MapPlayerTracker.Instance != tracker, 60f,
            "a second new run reaches the map");
        if (!ctx.Passed) yield break;

        ctx.Check(RevivesInHand() == 1, "the next new run starts with 1 Revive Seed again",
                  InventorySummary());

        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);
    }

    /// <summary>Start from nothing, reach a battle, take screenshots along the way.</summary>
    static IEnumerator Smoke(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        yield return ctx.Screenshot("map");

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        yield return ctx.Screenshot("battle_player_turn");
    }

    // Names for the helpers these scenarios read state through.
    static bool Airborne(BattleUnit u) => IsJumping(u);
    static string Names(IEnumerable<BattleUnit> units) => UnitNames(units);
    static string CurrentSelectable() => HarnessFlows.HoverName();
    static string PickerHighlight() => AscensionHeader();
    static int RevivesInHand() => ReviveSeedCount();
}
