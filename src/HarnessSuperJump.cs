/*
 * Drives a live battle through four Super Jump casts and checks how a Berserked ally behaves
 * during each jump. A new run is started, and every party member is given super_jump and full HP
 * and MP. Enemies get a very large max HP so the battle lasts through all four casts. Each cast
 * waits for a player turn, Berserks an ally, and aims Super Jump through the target selector. It
 * then polls every frame until the party lands, recording readiness, aim and airborne state, and
 * answering player turns through DefendTurn, before running its checks. The shared
 * menuForBerserked, lastBerserker and tookAirborneShot carry across casts, and the final checks
 * read them after the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Super Jump sends the whole party into the air. A Berserked ally must go up with it, stay
// Berserked in the air, take no turn until it lands, and come down attacking. Every Jump must
// start charging at readiness 0 aimed at the chosen target, and must land on it, or on another
// living enemy when the chosen target is killed while the party is airborne.

public static class HarnessSuperJump
{
    /// <summary>
    /// Passed to StartNewRun and EnterFormation; if this formation leaves only one enemy standing
    /// on cast 4, the mid-air kill is skipped and only logged.
    /// </summary>
    private const string Seed = "harness-seed-1";
    private const string Formation = "four_soldiers_two_bulldogs";

    // Battle variable holding the last action a unit committed, named per unit
    // ("unit_last_action_<id>").
    private const string LastActionPrefix = "unit_last_action_";

    /// <summary>
    /// Coroutine run by the harness. A failed setup step, a missing turn or a missing target ends
    /// it with yield break; the per-cast result checks only record failures and let the run go on.
    /// </summary>
    public static IEnumerator BerserkedAlly(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // StartNewRun and EnterFormation report failure through ctx, so each is followed by a
        // check of ctx.Passed before the battle is touched.
        if (!ctx.Passed) yield break;

        var opts = MasterSettings.Instance.gameplayOptions;
        opts.instantEnemyTurns = true;
        // The normal bar speed is saved here so casts 3 and 4, and the end of the test, can put it
        // back after casts 1 and 2 set it to 0.
        float normalBarSpeed = opts.barSpeed;

        var es = ExpeditionState.Instance;
        es.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        foreach (var m in es.party.PartyMembers)
        {
            // Every member learns Super Jump, because the caster is whoever holds the turn when a
            // cast starts.
            m.LearnActive("super_jump");
            m.SetBaseStat("heart", 20f);
            m.SetBaseStat("lungs", 20f);
            // HP and MP are filled only after the base stats change, so they read the raised final
            // max values.
            m.CurrHP = m.GetFinalStat("maxhp");
            m.CurrMP = m.GetFinalStat("maxmp");
        }
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        foreach (BattleEnemy enemyUnit in bc.enemyUnits)
        {
            // The flat modifier, followed by a full heal, keeps enemies alive through the casts
            // and landings; cast 4 removes its target with KillUnit instead of damage.
            enemyUnit.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemyUnit.CurrHP = enemyUnit.MaxHP;
        }

        // Fixed roster of player units; each cast's jumpers are recomputed from the members of it
        // still alive.
        List<BattleUnit> roster = bc.playerUnits.Cast<BattleUnit>().ToList();
        var menuForBerserked = new List<string>();
        BattleUnit lastBerserker = null;   // outlives the casts: the last action check reads its unit id
        // Ensures only one airborne screenshot is taken across all four casts.
        bool tookAirborneShot = false;

        static bool IsJumping(BattleUnit u) => u.member.HasStatus("jump");
        static bool IsBerserked(BattleUnit u) => u.member.HasStatus("berserk");
        // Enemies are tagged with their unit id because two enemies can share a name, which would
        // make aim reports ambiguous.
        static string Short(BattleUnit u) => u == null ? "nobody" : (u.IsEnemy ? $"{u.UnitName} #{u.UnitID}" : u.UnitName);
        static string Shorts(IEnumerable<BattleUnit> units) => string.Join(", ", units.Select(Short));

        // Any player turn the harness is handed is answered with DEF; a Berserked unit being
        // offered the command menu is recorded.
        IEnumerator DefendTurn()
        {
            if (!HarnessFlows.IsPlayerTurn()) yield break;
            // A Berserked unit reaching this point has been handed the command menu; the list is
            // checked after all casts.
            if (IsBerserked(bc.currentUnit))
                menuForBerserked.Add(bc.currentUnit.UnitName);
            yield return ctx.Wait(0.3f);
            yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
            // DEF may finish the turn or open target selection, so the wait accepts either state,
            // and selection is confirmed.
            yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f,
                "DEF takes the turn", true);
            if (bc.IsTargetSelecting)
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        }

        // 1 = super fast battle bar, 2 = still super fast, 3 = normal speed, 4 = normal speed with
        // the chosen enemy killed while every Jump is charging. The bar is forced before every cast.
        for (int cast = 1; cast <= 4; cast++)
        {
            bool superFast = cast <= 2;
            bool killEnemy = cast == 4;
            // Casts 1 and 2 run at bar speed 0, the super fast bar; casts 3 and 4 use the saved
            // normal speed.
            opts.barSpeed = superFast ? 0f : normalBarSpeed;
            string label = $"cast {cast} ({(superFast ? "super fast" : "normal speed")})";

            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            // WaitForPlayerTurn can give up; without a player turn there is no caster, so the test
            // stops.
            if (!HarnessFlows.IsPlayerTurn()) yield break;
            BattleUnit caster = bc.currentUnit;
            var jumpers = roster.Where(u => u.IsAlive()).ToList();
            // Refilling HP and the caster's MP keeps damage and Super Jump's cost from blocking
            // later casts.
            foreach (var u in jumpers) u.CurrHP = u.MaxHP;
            caster.CurrMP = caster.MaxMP;

            // An ally still Berserked from an earlier cast is reused. Otherwise the first other
            // ally that was not the last one Berserked is picked. For example, cast 1 takes the
            // first non-caster; cast 2 reuses that ally if its 20 turns of Berserk have not run
            // out.
            BattleUnit berserked = jumpers.FirstOrDefault(u => u != caster && IsBerserked(u))
                                   ?? jumpers.FirstOrDefault(u => u != caster && u != lastBerserker);
            if (!ctx.Check(berserked != null, $"{label}: an ally to Berserk", $"party: {Shorts(jumpers)}"))
                yield break;
            if (!IsBerserked(berserked))
                yield return BerserkedAlly(ctx, berserked);
            if (!ctx.Check(IsBerserked(berserked), $"{label}: {berserked.UnitName} is Berserked before the cast"))
                yield break;
            lastBerserker = berserked;

            ctx.Log($"{label}: {caster.UnitName} casts; {berserked.UnitName} is Berserked, " +
                    $"readiness {berserked.Rp:0.##}, charging {berserked.PendingCharge?.Id ?? "nothing"}");

            // Open Super Jump's target selection; on even casts the cursor is moved down before
            // confirming, so the chosen target varies between casts.
            bc.BeginActionSelection("super_jump");
            yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                $"{label}: Super Jump asks for a target", true);

            if (!bc.targetSelectorUI.IsSelecting) yield break;
            yield return ctx.Wait(0.2f);
            // Casts 2 and 4 move the cursor down; casts 1 and 3 keep the default hover.
            if (cast % 2 == 0)
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);

            // Read after any cursor move and before Confirm, so this is the unit actually chosen.
            BattleUnit target = bc.targetSelectorUI.CurrentHoveredUnit;
            if (!ctx.Check(target != null && target.IsEnemy, $"{label}: Super Jump's cursor is on an enemy",
                           $"on {Short(target)}"))
                yield break;
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            ctx.Log($"{label}: aimed at {Short(target)}");

            // Watch the party go up and land, recording each Jump's readiness and aim when it
            // starts charging and its aim at landing.
            var rpAtCharge = new Dictionary<BattleUnit, float>();   // readiness when a jumper starts charging
            // Written only on the first frame a jumper is charging, alongside its readiness.
            var aimAtCharge = new Dictionary<BattleUnit, BattleUnit>();   // a jumper's aim when it first charges
            // Overwritten every frame a Jump is charging, so after the loop it holds the last aim
            // seen before the charge ended.
            var aimAtLanding = new Dictionary<BattleUnit, BattleUnit>();  // a jumper's latest aim
            var seenUp = new HashSet<BattleUnit>();
            bool went = false;
            var landed = new HashSet<BattleUnit>();
            var turnsWhileGoingUp = new List<string>();
            var workedMidAir = new List<string>();
            bool killedEnemy = false;
            BattleUnit previousActor = null;
            // Real time is used so the 60 second limit holds whatever the game's time scale is.
            float landingDeadline = Time.realtimeSinceStartup + 60f;
            while (landed.Count < jumpers.Count && !HarnessFlows.BattleOver()
                   && Time.realtimeSinceStartup < landingDeadline)
            {
                foreach (var u in jumpers)
                {
                    // Only a pending charge with id "jump" counts; other charges are ignored.
                    if (u.PendingCharge?.Id == "jump")
                    {
                        var chargeAim = u.PendingCharge.targets.FirstOrDefault();
                        if (!rpAtCharge.ContainsKey(u))
                        {
                            rpAtCharge[u] = u.Rp;
                            aimAtCharge[u] = chargeAim;
                        }
                        aimAtLanding[u] = chargeAim;
                    }

                    if (IsJumping(u))
                    {
                        // The Berserk state is sampled once, on the first frame the Berserked ally
                        // is seen airborne.
                        if (u == berserked && !seenUp.Contains(u))
                            went = IsBerserked(u);   // freshly airborne from this jump, still berserk?
                        seenUp.Add(u);
                    }
                    else if (seenUp.Contains(u) || !u.IsAlive())
                        landed.Add(u);
                }
                BattleUnit actor = bc.isTakingTurn ? bc.currentUnit : null;
                // Comparing with the previous frame's actor records a turn once, even though it
                // spans many frames; enemy turns are not recorded.
                if (actor != null && actor != previousActor && !actor.IsEnemy)
                {
                    if (IsJumping(actor))
                        turnsWhileGoingUp.Add($"{actor.UnitName} (readiness {actor.Rp:0.##}, " +
                                              $"charging {actor.PendingCharge?.Id ?? "nothing"})");
                    if (actor == berserked && !landed.Contains(berserked))
                        workedMidAir.Add($"readiness {actor.Rp:0.##}, " +
                                         $"charging {actor.PendingCharge?.Id ?? "nothing"}, " +
                                         $"airborne {IsJumping(actor)}");
                }
                previousActor = actor;
                if (jumpers.All(IsJumping))
                {
                    if (!tookAirborneShot)
                    {
                        tookAirborneShot = true;
                        yield return ctx.Screenshot("party_airborne_with_berserked_ally");
                        // After the screenshot yield, the frame is skipped and all states are
                        // sampled again.
                        continue;
                    }
                    // The chosen target is killed at most once, only after every jumper has
                    // started charging, so the recorded starting aim is the chosen target. It also
                    // needs at least one other living enemy to fall back on: with two living
                    // enemies 2 > 1 and the kill happens; with one it is skipped.
                    if (killEnemy && !killedEnemy && target.IsAlive() && rpAtCharge.Count == jumpers.Count
                        && bc.enemyUnits.Count(e => e.IsAlive() && !e.IsRemovedFromBattle) > 1)
                    {
                        killedEnemy = true;
                        ctx.Log($"{label}: {Short(target)} is killed mid-air");
                        bc.KillUnit(target);
                    }
                }
                // Player turns that come up during the flight are answered with DEF so the battle
                // keeps moving.
                if (HarnessFlows.IsPlayerTurn())
                    yield return DefendTurn();
                else
                    yield return null;
            }

            ctx.Check(seenUp.Contains(berserked), $"{label}: the Berserked {berserked.UnitName} goes up",
                      $"up: {Shorts(seenUp)}; {berserked.UnitName} charging {berserked.PendingCharge?.Id ?? "nothing"}");
            // Passes when the ally never went up, since the check above already reports that case.
            ctx.Check(!seenUp.Contains(berserked) | went, $"{label}: {berserked.UnitName} is still Berserked in the air");
            ctx.Check(seenUp.Count == jumpers.Count, $"{label}: {caster.UnitName}'s Super Jump sends the whole party up",
                      $"up: {Shorts(seenUp)}; party: {Shorts(jumpers)}");
            ctx.Check(workedMidAir.Count == 0, $"{label}: the Berserked {berserked.UnitName} takes no turn until it lands",
                      workedMidAir.Count == 0 ? null : string.Join("; ", workedMidAir));
            ctx.Check(turnsWhileGoingUp.Count == 0, $"{label}: nobody gets a turn mid-air",
                      turnsWhileGoingUp.Count == 0 ? null : string.Join("; ", turnsWhileGoingUp));
            // Readiness is compared exactly with 0; every jumper must also have been seen charging
            // at all.
            ctx.Check(rpAtCharge.Count == jumpers.Count && rpAtCharge.Values.All(rp => rp == 0f),
                      $"{label}: every Jump starts charging at readiness 0",
                      string.Join(", ", jumpers.Select(u => $"{u.UnitName} {(rpAtCharge.TryGetValue(u, out float rp) ? rp.ToString("0.##") : "never charged")}")));
            ctx.Check(jumpers.All(u => aimAtCharge.TryGetValue(u, out var aim) && aim == target),
                      $"{label}: every Jump is aimed at {Short(target)}, the chosen target",
                      string.Join(", ", jumpers.Select(u => $"{u.UnitName} -> {(aimAtCharge.TryGetValue(u, out var aim) ? Short(aim) : "never charged")}")));
            // After the kill, each landing aim must be a living enemy other than the dead target.
            if (killedEnemy)
                ctx.Check(jumpers.All(u => aimAtLanding.TryGetValue(u, out var aim) && aim != null
                                           && aim != target && aim.IsEnemy && aim.IsAlive()),
                          $"{label}: with {Short(target)} dead, every Jump lands on another living enemy",
                          string.Join(", ", jumpers.Select(u => $"{u.UnitName} -> {(aimAtLanding.TryGetValue(u, out var aim) ? Short(aim) : "never charged")}")));
            else
                ctx.Check(jumpers.All(u => aimAtLanding.TryGetValue(u, out var aim) && aim == target),
                          $"{label}: every Jump lands on {Short(target)}",
                          string.Join(", ", jumpers.Select(u => $"{u.UnitName} -> {(aimAtLanding.TryGetValue(u, out var aim) ? Short(aim) : "never charged")}")));
            if (killEnemy && !killedEnemy)
                ctx.Log($"{label}: only one enemy standing, so the dead-target fallback wasn't exercised");
            ctx.Check(landed.Count == jumpers.Count,
                      $"{label}: every jumper lands", $"landed: {Shorts(landed)}; battle over {HarnessFlows.BattleOver()}");
            // A finished battle has no next turn, so the remaining casts are skipped.
            if (HarnessFlows.BattleOver()) yield break;   // nobody can take the next cast's turn
        }

        // Undoes the bar speed of casts 1 and 2 for the rest of the battle.
        opts.barSpeed = normalBarSpeed;

        // After landing, the last Berserked ally's next action must be an attack.
        BattleUnit landedBerserker = lastBerserker;
        if (landedBerserker != null && landedBerserker.IsAlive() && IsBerserked(landedBerserker))
        {
            string lastActionKey = LastActionPrefix + landedBerserker.UnitID;
            ctx.Log($"{landedBerserker.UnitName}'s last action after landing: " +
                    (bc.GetBattleVar(lastActionKey).CastToString() ?? "none"));
            float resumeDeadline = Time.realtimeSinceStartup + 60f;
            // The battle variable is polled until the ally's last action is "attack", Berserk
            // wears off, the battle ends, or 60 real seconds pass.
            while (bc.GetBattleVar(lastActionKey).CastToString() != "attack"
                   && IsBerserked(landedBerserker) && !HarnessFlows.BattleOver()
                   && Time.realtimeSinceStartup < resumeDeadline)
            {
                if (HarnessFlows.IsPlayerTurn()) yield return DefendTurn();
                else yield return null;
            }
            ctx.Check(bc.GetBattleVar(lastActionKey).CastToString() == "attack",
                      $"the Berserked {landedBerserker.UnitName}'s next action after landing is an attack",
                      $"last action {bc.GetBattleVar(lastActionKey).CastToString() ?? "none"}; " +
                      $"berserked {IsBerserked(landedBerserker)}");
        }

        // Covers every DefendTurn call, both during the flights and after landing.
        ctx.Check(menuForBerserked.Count == 0, "a Berserked ally never gets the command menu",
                  menuForBerserked.Count == 0 ? null : string.Join(", ", menuForBerserked));

        yield return ctx.Screenshot("after_casts");
    }

    // Applies Berserk for 20 turns through the battle's status pipeline and waits until it has
    // been applied.
    private static IEnumerator BerserkedAlly(HarnessContext ctx, BattleUnit berserked)
    {
        // Set by the inner coroutine once BattleApplyStatus has finished, so the wait below ends
        // only after Berserk is in place.
        bool applied = false;

        IEnumerator Apply()
        {
            yield return berserked.member.BattleApplyStatus(
                new StatusInstance(GameDatabase.Instance.GetStatus("berserk")) { RemainingTurns = 20 },
                berserked, BattleController.Instance.currentUnit, showCombatText: true);
            applied = true;
        }

        // The status coroutine runs on the BattleController, and the unit whose turn it currently
        // is acts as the source; this coroutine only waits up to 10 seconds for the flag.
        BattleController.Instance.StartCoroutine(Apply());
        yield return ctx.WaitUntil(() => applied, 10f, $"Berserk is applied to {berserked.UnitName}", true);
    }
}
