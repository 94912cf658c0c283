using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Proves the Reset ability end to end in a real battle. Reset can't be cast before the caster
/// has had a turn. It puts an ally back to what Time Anchor recorded as the caster's last turn
/// ended, and that covers a living ally, a knocked-out ally, an ally charging an ability, and other
/// members taking turns between the caster's two.
/// </summary>
public static class HarnessReset
{
    const string Seed = "harness-seed-1";
    const string ResetId = "reset";
    const string SnapshotKey = "reset_snapshots_by_target_";
    const string LastActionPrefix = "unit_last_action_";

    static bool broken;
    static readonly List<string> turnLog = new List<string>();
    static readonly HashSet<BattleUnit> hadTurn = new HashSet<BattleUnit>();
    static bool checkedFirstTurn;

    static void Broke(HarnessContext ctx, string name, string detail = null)
    {
        ctx.Check(false, name, detail);
        broken = true;
    }

    static int Failures(HarnessContext ctx) => ctx.Steps.Count(s => !s.passed);

    /// <summary>
    /// Everything a Reset could change about a unit, statuses included, so a before/after pair can
    /// be compared field by field. Durations and appliers are part of a status and come along;
    /// charge progress and readiness are the unit's own counters.
    /// </summary>
    sealed class UnitState
    {
        public bool alive, hasDied, defending;
        public float hp, mp, barrier, rp, cp;
        public string pending;
        // One line per live buff or debuff: id, remaining turns, and who applied it.
        public List<string> statuses;
        public List<string> mods, cooldowns;
        public int row, turns;
    }

    static UnitState Capture(BattleUnit u)
    {
        return new UnitState
        {
            alive = u.IsAlive(), hasDied = u.HasDied, defending = u.IsDefending,
            hp = u.CurrHP, mp = u.CurrMP, barrier = u.barrier, rp = u.Rp, cp = u.Cp,
            pending = u.PendingCharge?.Id, row = u.Position != null ? u.Position.Row : -1,
            turns = u.TurnNumber,
            statuses = u.member.AllStatuses.Values
                .Where(s => !s.IsExpiring && (s.Header.Json.category == "buff" || s.Header.Json.category == "debuff"))
                .Select(s => s.Header.Id + " " + (s.RemainingTurns.HasValue ? s.RemainingTurns.Value.ToString() : "permanent")
                             + " from " + Name(s.Applier))
                .OrderBy(s => s, System.StringComparer.Ordinal).ToList(),
            mods = u.GetBattleModifierSnapshot().Select(m => m.StatId + " " + m.Type + " " + m.Value.ToString("0.###") + " (" + m.Source + ")")
                    .OrderBy(s => s, System.StringComparer.Ordinal).ToList(),
            cooldowns = u.ActiveActions.Where(kv => kv.Value.currentCooldown != 0).Select(kv => kv.Key + " " + kv.Value.currentCooldown)
                        .OrderBy(s => s, System.StringComparer.Ordinal).ToList()
        };
    }

    static string Name(BattleUnit u) => u != null ? $"{u.UnitName}#{u.UnitID}" : "nobody";
    static string Show(List<string> items) => items.Count > 0 ? "[" + string.Join(", ", items) + "]" : "[]";

    static string Describe(UnitState s)
    {
        return $"alive {s.alive}, KO {s.hasDied}, HP {s.hp:0.#}, MP {s.mp:0.#}, barrier {s.barrier:0.#}, "
             + $"Rp {s.rp:0.##}, Cp {s.cp:0.##}, charging {s.pending ?? "-"}, defending {s.defending}, row {s.row}, "
             + "statuses " + Show(s.statuses) + ", mods " + Show(s.mods) + ", cooldowns " + Show(s.cooldowns);
    }

    static string SnapshotOf(BattleUnit caster, BattleUnit u)
    {
        var all = BattleController.Instance.GetBattleVar(SnapshotKey + caster.UnitID);
        // Returns a readable string instead of throwing, since this only feeds the notes.
        if (all.Type != MoonSharp.Interpreter.DataType.Table) return "no snapshot";
        var s = all.Table.Get(u.UnitID.ToString());
        if (s.Type != MoonSharp.Interpreter.DataType.Table) return "no entry for " + Name(u);
        // Keys that don't cast to a number print as "nil".
        string N(string key) => s.Table.Get(key).CastToNumber() is double d ? d.ToString("0.##") : "nil";
        return $"HP {N("hp")}, MP {N("mp")}, barrier {N("barrier")}, Rp {N("rp")}, Cp {N("cp")}";
    }

    static bool Near(float a, float b, float tolerance) => Mathf.Abs(a - b) <= tolerance;

    static void Compare(HarnessContext ctx, string who, UnitState want, UnitState before, UnitState got, UnitState settled)
    {
        // Everything is reported together so a failing case shows what Reset undid, not just the
        // first thing that differed.
        ctx.Notes.Add($"{who}: end of the caster's last turn: " + Describe(want));
        ctx.Notes.Add($"{who}: just before Reset:              " + Describe(before));
        ctx.Notes.Add($"{who}: the frame Reset finished:       " + Describe(got));
        ctx.Notes.Add($"{who}: 15 frames later:                " + Describe(settled));

        ctx.Check(settled.alive == want.alive && settled.hasDied == want.hasDied, who + ": knocked out or standing as before",
            $"alive {want.alive}/KO {want.hasDied} expected, got {settled.alive}/{settled.hasDied} (was {before.alive}/{before.hasDied})");
        ctx.Check(Near(got.hp, want.hp, 0.5f), who + ": HP reverts", $"{want.hp:0.#} expected, got {got.hp:0.#} (was {before.hp:0.#})");
        ctx.Check(Near(got.mp, want.mp, 0.5f), who + ": MP reverts", $"{want.mp:0.#} expected, got {got.mp:0.#} (was {before.mp:0.#})");
        ctx.Check(Near(got.barrier, want.barrier, 0.5f), who + ": barrier reverts", $"{want.barrier:0.#} expected, got {got.barrier:0.#} (was {before.barrier:0.#})");
        // Readiness and charge progress get a tolerance of 3, against 0.5 for HP, MP and barrier.
        // For example, a wanted Rp of 23.5 accepts anything from 20.5 to 26.5.
        ctx.Check(Near(got.rp, want.rp, 3.0f), who + ": readiness reverts", $"{want.rp:0.##} expected, got {got.rp:0.##} (was {before.rp:0.##})");
        ctx.Check(settled.pending == want.pending, who + ": charging what they were charging",
            (want.pending ?? "nothing") + " expected, got " + (settled.pending ?? "nothing") + " (was " + (before.pending ?? "nothing") + ")");
        ctx.Check(Near(got.cp, want.cp, 3.0f), who + ": charge progress reverts", $"{want.cp:0.##} expected, got {got.cp:0.##} (was {before.cp:0.##})");
        ctx.Check(settled.statuses.SequenceEqual(want.statuses), who + ": buffs and debuffs revert, turns and appliers included",
            Show(want.statuses) + " expected; the frame Reset finished " + Show(got.statuses) + ", 15 frames later " + Show(settled.statuses) + " (was " + Show(before.statuses) + ")");
        ctx.Check(settled.mods.SequenceEqual(want.mods), who + ": stat changes revert",
            Show(want.mods) + " expected, got " + Show(settled.mods) + " (was " + Show(before.mods) + ")");
        ctx.Check(settled.cooldowns.SequenceEqual(want.cooldowns), who + ": cooldowns revert", Show(want.cooldowns) + " expected, got " + Show(settled.cooldowns) + " (was " + Show(before.cooldowns) + ")");
        ctx.Check(settled.defending == want.defending, who + ": Defend stance reverts", $"{want.defending} expected, got {settled.defending} (was {before.defending})");
        ctx.Check(settled.row == want.row, who + ": row reverts", $"{want.row} expected, got {settled.row} (was {before.row})");
    }

    /// <summary>
    /// Runs a routine on the battle controller and waits up to ten seconds for it to finish.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, IEnumerator routine, string name)
    {
        bool done = false;
        BattleController.Instance.StartCoroutine(Await());
        // Waits up to ten seconds. On a timeout the step fails and broken is set.
        yield return ctx.WaitUntil(() => done, 10f, name);
        if (!done) Broke(ctx, name, "timed out");

        // A local iterator closing over done. Yielding the routine waits for it to finish before
        // done is set.
        IEnumerator Await() { yield return routine; done = true; }
    }

    static IEnumerator Apply(HarnessContext ctx, BattleUnit target, BattleUnit applier, string id, int? turns)
    {
        // A null turn count stores no remaining turns, which Capture shows as "permanent".
        var status = new StatusInstance(GameDatabase.Instance.GetStatus(id)) { RemainingTurns = turns };
        yield return Run(ctx, target.member.BattleApplyStatus(status, target, applier, true), id + " lands on " + target.UnitName);
    }

    static IEnumerator Remove(HarnessContext ctx, BattleUnit target, string id)
    {
        return Run(ctx, target.member.BattleRemoveStatus(id, target, false, true, StatusEndReason.Removed), id + " comes off " + target.UnitName);
    }

    /// <summary>
    /// Sets how many turns a live status on the unit has left, directly on the status.
    /// </summary>
    static void SetTurns(BattleUnit unit, string id, int turns)
    {
        // Expiring copies are skipped, the same as in Capture. If no live status has the id,
        // nothing changes.
        var target = unit.member.AllStatuses.Values.FirstOrDefault(s => s.Header.Id == id && !s.IsExpiring);
        if (target != null) target.RemainingTurns = turns;
    }

    /// <summary>
    /// Starts <paramref name="caster"/> charging the given ability, aimed at the given targets.
    /// </summary>
    static void Charge(BattleUnit caster, string id, IEnumerable<BattleUnit> targets)
    {
        var instance = ActionInstance.FromAbility(GameDatabase.Instance.GetAction(id), caster);
        instance.SetTargets(targets);
        caster.ForceStartAction(instance);
        // Pending targets are refreshed after the forced start so the controller's target state
        // matches the new charge.
        BattleController.Instance.RefreshPendingTargets();
    }

    /// <summary>
    /// Drops a unit's charge: no charge in flight, no progress, and out of the charge queue.
    /// </summary>
    static void StopCharging(BattleUnit unit)
    {
        unit.PendingCharge = null;
        unit.Cp = 0f;
        // Clears the charge, its progress and its queue place together, so no stale queue entry
        // outlives the charge.
        BattleController.Instance.RemoveFromChargeQueue(unit);
    }

    static void Kill(BattleUnit unit)
    {
        var bc = BattleController.Instance;
        // HP goes to zero before KillUnit. The death handling then runs on the controller, and
        // DownChange waits for HasDied.
        unit.CurrHP = 0f;
        bc.KillUnit(unit);
        bc.StartCoroutine(bc.HandleDeathAndContinue(unit));
    }

    static float ReadinessMax => MasterSettings.Instance.internalSettings.readinessMax;

    /// <summary>
    /// Hands the next turn to <paramref name="caster"/>: every other party member is taken out of
    /// the ready queue and, if living and not charging, parked at zero readiness; the caster is
    /// set to full readiness.
    /// </summary>
    static void CasterGoesNext(BattleUnit caster)
    {
        var bc = BattleController.Instance;
        foreach (var p in bc.playerUnits)
        {
            if (p == caster) continue;
            bc.RemoveFromReadyQueue(p);
            // Charging members keep their readiness, so a charge in progress isn't disturbed. All
            // the others are taken out of the ready queue whatever their state.
            if (p.IsAlive() && !p.IsCharging) p.Rp = 0f;
        }
        caster.Rp = ReadinessMax;
    }

    /// <summary>
    /// Lets the other living, un-charging party members go first by raising their readiness to at
    /// least 98% of the cap.
    /// </summary>
    static void OthersGoFirst(BattleUnit caster)
    {
        foreach (var p in BattleController.Instance.playerUnits)
        {
            if (p == caster || !p.IsAlive() || p.IsCharging) continue;
            // Max keeps a higher gauge as it is. With a cap of 100, anyone below 98 is raised to
            // 98 and acts before the caster comes round again.
            p.Rp = Mathf.Max(p.Rp, ReadinessMax * 0.98f);
        }
    }

    /// <summary>
    /// Whether the combat rules allow <paramref name="unit"/> to cast Reset right now.
    /// </summary>
    static bool CanCastReset(BattleUnit unit) => LuaCombatRules.EvaluateCanCast(unit, unit.GetOrCreateActionInstance(ResetId));

    static void OnPartyTurn(HarnessContext ctx, BattleUnit u)
    {
        // Runs once per scenario, on the first turn of a member who hasn't acted yet, and only
        // after some ally has had a turn. That covers "first turn, even after an ally's", which
        // the opening check can't.
        if (!checkedFirstTurn && hadTurn.Count > 0 && !hadTurn.Contains(u))
        {
            checkedFirstTurn = true;
            ctx.Check(!CanCastReset(u), "Reset can't be cast on a member's first turn, even after an ally's",
                u.UnitName + "'s first turn, after " + string.Join(", ", turnLog));
        }
    }

    /// <summary>
    /// Spends the current party turn on Defend and waits until the turn has passed to someone else.
    /// </summary>
    static IEnumerator Defend(HarnessContext ctx)
    {
        var bc = BattleController.Instance;
        var acting = bc.currentUnit;
        yield return ctx.Wait(0.3f);
        int failures = Failures(ctx);
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
        // A rise in failed steps means ActivateBattleCommand recorded a failure. The scenario is
        // marked broken so later steps don't act on a turn that never happened.
        if (Failures(ctx) > failures) { broken = true; yield break; }
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn");
        // DEF can open target selection, and Confirm is pressed to finish it so the turn can end.
        if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => bc.currentUnit != acting || HarnessFlows.BattleOver(), 15f, "DEF ends the turn");
        if (bc.currentUnit == acting && !HarnessFlows.BattleOver()) { Broke(ctx, acting.UnitName + "'s DEF ends the turn"); yield break; }
        // Only turns that really passed on are logged. PlayUntil and OnPartyTurn rely on hadTurn
        // and turnLog for "who has acted".
        hadTurn.Add(acting); turnLog.Add(Name(acting));
    }

    /// <summary>
    /// Plays party turns by Defending until <paramref name="stop"/> accepts the unit whose turn it
    /// is, for at most 30 turns.
    /// </summary>
    static IEnumerator PlayUntil(HarnessContext ctx, System.Func<BattleUnit, bool> stop, string what)
    {
        var bc = BattleController.Instance;
        for (int i = 0; i < 30; i++)
        {
            yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || HarnessFlows.IsPlayerTurn(), 90f, "a party turn (" + what + ")");
            // Either the fight ended or no party turn came within 90 seconds. Both end the case,
            // since a Reset needs a party turn.
            if (HarnessFlows.BattleOver() || !HarnessFlows.IsPlayerTurn()) { Broke(ctx, "the fight goes on until " + what, HarnessFlows.BattleOver() ? "the fight ended" : "no party turn came up"); yield break; }
            OnPartyTurn(ctx, bc.currentUnit);
            if (stop(bc.currentUnit)) yield break;
            yield return Defend(ctx);
            if (broken) yield break;
        }
        // Reached only when stop accepted none of 30 party turns.
        Broke(ctx, "the fight reaches " + what, "30 party turns went by");
    }

    /// <summary>
    /// Casts Reset on <paramref name="target"/> while <paramref name="caster"/>'s turn is still
    /// open, and captures the target the frame Reset finished and 15 frames later.
    /// </summary>
    static IEnumerator CastReset(HarnessContext ctx, BattleUnit caster, BattleUnit target, string who,
        System.Action<UnitState, UnitState> result)
    {
        var bc = BattleController.Instance;
        // Refills MP so a lack of MP is never why the cast fails.
        caster.CurrMP = caster.MaxMP; // Enough MP for the cast.
        // Without a castable Reset the case can't go on, so it stops as broken.
        if (!ctx.Check(CanCastReset(caster), who + ": the caster can cast Reset on their next turn")) { broken = true; yield break; }
        ctx.Check(BattleTargeting.IsValidHoverTarget(target, TargetingRule.OtherIncludingDeadAllies, caster),
            who + ": Reset can target " + target.UnitName, $"alive {target.IsAlive()}");

        bc.BeginActionSelection(ResetId);
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, who + ": Reset asks for a target");
        if (!bc.targetSelectorUI.IsSelecting) { Broke(ctx, who + ": Reset asks for a target"); yield break; }
        // A short pause after selection opens, before the target is confirmed.
        yield return ctx.Wait(0.2f);

        string key = LastActionPrefix + caster.UnitID;
        bc.targetSelectorUI.ConfirmSelection(target);
        float until = Time.realtimeSinceStartup + 15f;
        // Polls each frame until the caster's last-action battle variable reads as Reset, since
        // that is the only sign here that the cast resolved. The 15 second limit uses real time,
        // so it is not stretched or shrunk by game time scale, and a fight that ends first stops
        // the wait.
        while (bc.GetBattleVar(key).CastToString() != ResetId)
        {
            if (Time.realtimeSinceStartup > until || HarnessFlows.BattleOver())
                { Broke(ctx, who + ": Reset goes off", $"battle over {HarnessFlows.BattleOver()}"); yield break; }
            yield return null;
        }
        // "got" is taken the first frame Reset is seen as done. Compare reads HP, MP, barrier,
        // readiness and charge progress from it, so later gauge growth or ticks can't mask the
        // revert.
        var got = Capture(target);
        yield return ctx.Frames(15);
        // "settled" is taken 15 frames on. Compare reads the life state, charge, statuses,
        // modifiers, cooldowns, stance and row from it, so a revert that only lands a few frames
        // later still passes.
        var settled = Capture(target);
        // A changed TurnNumber means the target acted inside the 15 frames, so durations in
        // "settled" may be one lower than the snapshot without Reset being at fault.
        if (settled.turns != got.turns) ctx.Notes.Add(who + $": {target.UnitName} took a turn within 15 frames of the Reset; statuses may have ticked");
        result(got, settled);
    }

    /// <summary>
    /// One case: plays until a party member accepted by <paramref name="eligible"/> has the turn,
    /// picks the target with <paramref name="pick"/>, runs <paramref name="setUp"/> on that turn,
    /// captures the target as the turn ends, runs <paramref name="change"/>, and on the caster's
    /// next turn casts Reset and checks the target came back exactly as it was captured.
    /// </summary>
    static IEnumerator ResetCase(HarnessContext ctx, string who, System.Func<BattleUnit, bool> eligible,
        System.Func<BattleUnit, BattleUnit> pick, System.Func<BattleUnit, BattleUnit, IEnumerator> setUp,
        System.Func<BattleUnit, BattleUnit, IEnumerator> change, bool othersBetween, System.Action<BattleUnit, BattleUnit> result)
    {
        var bc = BattleController.Instance;
        // Each case has a different caster, because eligible rejects anyone already in casters.
        yield return PlayUntil(ctx, eligible, who + ": a caster's turn"); if (broken) yield break;
        var caster = bc.currentUnit;
        var target = pick(caster);
        if (target == null) { Broke(ctx, who + ": someone to Reset"); yield break; }
        ctx.Notes.Add($"{who}: {Name(caster)} Resets {Name(target)}");
        // Adds the caster to casters before the setup runs.
        result(caster, target);

        yield return setUp(caster, target); if (broken) yield break;
        yield return Defend(ctx); if (broken) yield break;

        // The snapshot is taken at the end of this turn; what it should be is what the unit is
        // about to go back to.
        var want = Capture(target);
        ctx.Notes.Add(who + ": Time Anchor's snapshot of " + target.UnitName + " as " + caster.UnitName + "'s turn ends: " + SnapshotOf(caster, target));
        if (!othersBetween && bc.currentUnit != null && !bc.currentUnit.IsEnemy)
            ctx.Notes.Add(who + ": " + bc.currentUnit.UnitName + "'s turn had already started when " + caster.UnitName + "'s ended");

        // Either the other members go first, or the next turn goes straight back to the caster.
        if (othersBetween) OthersGoFirst(caster); else CasterGoesNext(caster);
        yield return change(caster, target); if (broken) yield break;
        // The change step can move the turn on, for example when a knockout runs the death
        // handling. Readiness is then handed back to the caster so no other member acts before the
        // caster's next turn.
        if (!othersBetween && bc.currentUnit != caster) CasterGoesNext(caster);

        int logStart = turnLog.Count;
        yield return PlayUntil(ctx, u => u == caster, who + ": " + caster.UnitName + "'s next turn"); if (broken) yield break;
        var between = turnLog.Skip(logStart).ToList();
        ctx.Notes.Add($"{who}: party turns in between: [{string.Join(", ", between)}]; the snapshot now holds {target.UnitName} at {SnapshotOf(caster, target)}");
        // With othersBetween, at least one other party turn must come in between. Without it, none
        // may, or the case would not test the reset straight after the caster's own turn.
        ctx.Check(othersBetween ? between.Count > 0 : between.Count == 0,
            who + (othersBetween ? ": other members take turns between the caster's two" : ": no other member's turn comes between (setup)"),
            string.Join(", ", between));

        var before = Capture(target);
        UnitState got = null, settled = null;
        yield return CastReset(ctx, caster, target, who, (g, s) => { got = g; settled = s; });
        // got stays null when CastReset stopped early without a result, so there is nothing to
        // compare.
        if (broken || got == null) yield break;
        Compare(ctx, who, want, before, got, settled);
    }

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // These fields are static and outlive a run, so every scenario starts from a clean log and
        // flags.
        broken = false;
        checkedFirstTurn = false;
        turnLog.Clear();
        hadTurn.Clear();

        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        // Enemy turns are made instant so the waits only pay for party turns.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var es = ExpeditionState.Instance;
        es.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        foreach (var m in es.party.PartyMembers)
        {
            m.LearnActive(ResetId);
            m.CurrHP = m.GetFinalStat("maxhp");
            m.CurrMP = m.GetFinalStat("maxmp");
        }
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        // Four living members are needed: each of the four cases uses a different caster.
        if (!ctx.Check(bc.playerUnits.Count(p => p.IsAlive()) >= 4, "four party members fight", bc.playerUnits.Count.ToString())) yield break;
        ctx.Check(bc.playerUnits.All(p => p.member.AllKnownPassives.ContainsKey("time_anchor")), "every party member has the innate Time Anchor");

        // Enemies are made near unkillable and stunned, so they neither act nor end the fight.
        foreach (var e in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
        {
            // Adds 100000 to max HP before HP is refilled to the new maximum.
            e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            e.CurrHP = e.MaxHP;
            // The stun is credited to the unit whose turn it is. 99 turns outlasts the scenario.
            yield return Apply(ctx, e, bc.currentUnit, "stun_nondiminishing", 99);
            if (broken) yield break;
        }

        var foe = bc.enemyUnits.First(e => e.IsAlive());
        ctx.Check(!CanCastReset(bc.currentUnit), "Reset can't be cast before the caster has had a turn",
            bc.currentUnit.UnitName + " on the fight's first party turn");
        var casters = new HashSet<BattleUnit>();
        var commands = new[] { "attack", "defend", "stall", ResetId };

        // 1. Reset a living party member with abilities on cooldown, statuses applied by an enemy
        //    and by the caster, barrier up, readiness, MP, stat modifiers, a row change and the
        //    Defend stance.
        IEnumerator LivingDown(BattleUnit caster, BattleUnit t)
        {
            // Up to two learned active abilities that aren't basic commands.
            var onCluster = t.member.AllKnownActions.Values.Where(m => m.learned && m.isActive && !commands.Contains(m.actionId)).Select(m => m.actionId).Take(2).ToList();
            ctx.Check(onCluster.Count > 0, "1. living ally: the target has an ability to put on cooldown", string.Join(", ", onCluster));
            foreach (var id in onCluster) t.GetOrCreateActionInstance(id);
            // The first ability starts at cooldown 2. LivingChange adds 3, so Reset must bring it
            // from 5 back to 2, while any other one goes from 3 back to none.
            if (onCluster.Count > 0) t.GetOrCreateActionInstance(onCluster[0]).currentCooldown = 2;
            t.CurrHP = Mathf.Round(t.MaxHP * 0.6f);
            t.CurrMP = Mathf.Round(t.MaxMP * 0.4f);
            t.barrier = 25f;
            // For example, with a cap of 100 this is 23.5 readiness, kept low so it can't pass for
            // a full gauge.
            t.Rp = ReadinessMax * 0.235f;
            t.AddBattleModifier("magicattack", 7f, StatModifierType.Flat, "harness_before");
            yield return Apply(ctx, t, caster, "protect", 3);
            yield return Apply(ctx, t, foe, "slow", 2);
        }
        IEnumerator LivingChange(BattleUnit caster, BattleUnit t)
        {
            // Every ability but the basic commands goes further on cooldown.
            foreach (var id in t.ActiveActions.Keys.Where(id => !commands.Contains(id)).ToList()) t.GetOrCreateActionInstance(id).currentCooldown += 3;
            t.CurrHP = Mathf.Round(t.MaxHP * 0.3f);
            t.CurrMP = Mathf.Round(t.MaxMP * 0.9f);
            t.barrier = 90f;
            t.AddBattleModifier("magicattack", 50f, StatModifierType.Flat, "harness_after");
            t.AddBattleModifier("speed", 0.25f, StatModifierType.Percent, "harness_after");
            t.IsDefending = true;
            // Flips between rows 0 and 1 so the row always differs from the recorded one.
            if (t.Position != null) t.ChangeRow(t.Position.Row == 0 ? 1 : 0);
            yield return Remove(ctx, t, "slow");
            // Poison comes from the enemy, so the status check also tests that the applier is
            // restored.
            yield return Apply(ctx, t, foe, "poison", 4);
            // Protect's turns go from 3 up to 7, so the revert has to restore the duration and not
            // just the status being present.
            SetTurns(t, "protect", 7);
        }
        yield return ResetCase(ctx, "1. living ally", u => !casters.Contains(u), caster =>
            bc.playerUnits.FirstOrDefault(p => p != caster && p.IsAlive()), LivingDown, LivingChange, false,
            (caster, target) => casters.Add(caster));
        if (broken) yield break;

        yield return ctx.Screenshot("living_ally");

        // 2. Reset a party member who was knocked out after the caster's turn ended.
        BattleUnit fallen = null;
        IEnumerator DownSetUp(BattleUnit caster, BattleUnit u)
        {
            fallen = u;
            u.CurrHP = Mathf.Round(u.MaxHP * 0.55f);
            yield return Apply(ctx, u, caster, "protect", 3);
        }
        IEnumerator DownChange(BattleUnit caster, BattleUnit u)
        {
            Kill(u);
            yield return ctx.WaitUntil(() => u.HasDied, 10f, "2. knocked-out ally: " + u.UnitName + " is knocked out");
            if (!u.HasDied) { Broke(ctx, "2. knocked-out ally: " + u.UnitName + " is knocked out"); yield break; }
            yield return ctx.Wait(1f);
        }
        yield return ResetCase(ctx, "2. knocked-out ally", u => !casters.Contains(u), caster =>
            bc.playerUnits.FirstOrDefault(p => p != caster && p.IsAlive() && casters.Contains(p))
            ?? bc.playerUnits.FirstOrDefault(p => p != caster && p.IsAlive()), DownSetUp, DownChange, false,
            (caster, target) => casters.Add(caster));
        if (broken) yield break;
        yield return ctx.Wait(0.5f);
        var pose = BattleStage.ViewFor(fallen);
        ctx.Check(pose != null && pose.CurrentAnimation != "dead", "2. knocked-out ally: they're standing after the Reset",
            "pose " + (pose?.CurrentAnimation ?? "(no view)"));
        ctx.Check(bc.GetLivingPlayers().Contains(fallen as BattlePlayer), "2. knocked-out ally: they count as alive in the fight");
        int turnsThen = fallen.TurnNumber;
        yield return ctx.Screenshot("revived_ally");

        // 3. Reset a party member who was charging one ability and then switched to another.
        IEnumerator ChargeSetUp(BattleUnit caster, BattleUnit v)
        {
            Charge(v, "landslide", bc.enemyUnits.Where(e => e.IsAlive()).Cast<BattleUnit>().ToList());
            v.Cp = 40f;
            yield break;
        }
        IEnumerator ChargeChange(BattleUnit caster, BattleUnit v)
        {
            StopCharging(v);
            Charge(v, "fireball", new[] { foe });
            v.Cp = 10f;
            yield break;
        }
        yield return ResetCase(ctx, "3. charging ally", u => !casters.Contains(u), caster =>
            bc.playerUnits.FirstOrDefault(p => p != caster && p.IsAlive() && p != fallen && !p.IsCharging),
            ChargeSetUp, ChargeChange, false,
            (caster, target) => casters.Add(caster));
        if (broken) yield break;
        yield return ctx.Screenshot("charging_ally");

        // 4. Someone else's turns in between.
        yield return ResetCase(ctx, "4. others' turns between", u => !casters.Contains(u), caster =>
            bc.playerUnits.FirstOrDefault(p => p != caster && p.IsAlive() && !p.IsCharging),
            (caster, w) => { w.CurrHP = Mathf.Round(w.MaxHP * 0.5f); return Apply(ctx, w, caster, "protect", 3); },
            (caster, w) => { w.CurrHP = Mathf.Round(w.MaxHP * 0.2f); return Remove(ctx, w, "protect"); },
            true, (caster, target) => casters.Add(caster));
        if (broken) yield break;
        // Checked only after case 4, so the revived member has had time for at least one turn of
        // their own.
        ctx.Check(fallen.TurnNumber > turnsThen, "2. knocked-out ally: they take turns again after the Reset",
            $"{fallen.UnitName}: {turnsThen} turns at the Reset, {fallen.TurnNumber} now");
        ctx.Notes.Add("party turns: " + string.Join(", ", turnLog));
    }
}
