/*
 * Drives a seeded test run as a coroutine. It checks that a batch of new sigils loads with its
 * scripts, sits on the right jobs and takes the right Mastery ranks. It then builds a
 * stripped-down four-member party, enters a six-goblin battle and casts abilities directly,
 * comparing HP, barrier and status results against expected numbers. Each result goes through
 * ctx.Check, and after each setup stage a false ctx.Passed ends the scenario early. Later checks
 * depend on earlier steps: goblins are made huge and stunned before any damage is measured, and
 * Reckoning targets rows that Roundhouse has already rearranged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class HarnessSigilBatchD
{
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // Setup stages stop the scenario as soon as a check has failed, so no later step runs on a
        // half-built state.
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var db = GameDatabase.Instance;

        // True only when the job's JobJson lists the id among its passives or its actives; a
        // missing job or null lists yield false instead of throwing.
        bool HasSigil(string job, string id)
        {
            var json = db.Get<JobJson>(job);
            return json != null && ((json.passives?.Contains(id) ?? false) || (json.actives?.Contains(id) ?? false));
        }

        foreach (var id in new[] { "light_of_dawn", "picking_off", "times_toll" })
            ctx.Check(db.GetPassive(id)?.Table != null, $"passive {id} loads with its script");
        foreach (var id in new[] { "bless", "hundred_needles", "earthquake", "landslide" })
            ctx.Check(db.GetAction(id)?.Table != null, $"ability {id} loads with its script");
        ctx.Check(db.GetStatus("blessed") != null, "the Blessed status loads");
        // The checks below call .Type and .Json on these lookups without null guards, so the
        // scenario stops here if any of them failed to load.
        if (!ctx.Passed) yield break;

        ctx.Check(HasSigil("priest", "bless") && HasSigil("priest", "light_of_dawn")
            && HasSigil("thief", "picking_off") && HasSigil("thief", "hundred_needles")
            && HasSigil("chronomancer", "times_toll") && HasSigil("guardian", "earthquake"),
            "each new sigil is on its job");

        var needles0 = db.GetAction("hundred_needles");
        // Builds a description-only instance for the first party member, so cost and charge come
        // from LuaCombatRules rather than from the raw JSON.
        var dt = ActionInstance.FromAbilityForDescription(needles0, ExpeditionState.Instance.party.PartyMembers.First());
        float cost = LuaCombatRules.GetCost(dt), charge = LuaCombatRules.GetChargeTime(dt);
        ctx.Check(needles0.Type == ActionType.Skill && needles0.Json.cooldown == 1 && cost == 0 && charge == 0,
            "Hundred Needles is a free, instant Skill with a 1-turn cooldown",
            $"{needles0.Type}, cooldown {needles0.Json.cooldown}, cost {cost}, charge {charge}");
        ctx.Check(db.GetAction("bless").Type == ActionType.Spell && db.GetAction("earthquake").Type == ActionType.Skill,
            "Bless is a Spell, Earthquake a Skill");
        ctx.Check(db.GetAction("bless").Json.oncePerBattle && db.GetAction("bless").Json.cooldown == 0,
            "Bless is once per battle, with no cooldown", $"cooldown {db.GetAction("bless").Json.cooldown}");
        ctx.Check(db.GetAction("landslide").Json.targeting == "Allies",
            "Landslide aims at the party", db.GetAction("landslide").Json.targeting);

        ctx.Check(MetaProgression.MaxRank >= 11, "Mastery has at least 11 ranks", $"{MetaProgression.MaxRank}");
        // For each job, the first 11 locked sigils are taken, and the job's new sigils must be the
        // last entries of that list. The priest has 6 new ones, so start is 11 - 6 = 5 and they
        // must sit at ranks 6-11; a 5-entry job such as the warrior needs ranks 7-11. The job must
        // also lock no more sigils than MaxRank.
        foreach (var job in NewByJob)
        {
            var sigils = MetaProgression.LockedSigilsOf(job.Key).Take(11).ToList();
            int start = sigils.Count - job.Value.Length;
            bool ok = sigils.Count == 11 && MetaProgression.LockedSigilsOf(job.Key).Count() <= MetaProgression.MaxRank
                && start >= 0 && sigils.Skip(start).SequenceEqual(job.Value);
            var where = job.Value.Length == 1 ? $"rank {start + 1}" : $"ranks {start + 1}-{sigils.Count}";
            ctx.Check(ok, $"{job.Key}: 11 Mastery sigils, its {job.Value.Length} new one(s) at Mastery {where}",
                string.Join(", ", sigils));
        }
        // These sigils must not appear among the locked ones at all, which means they are open
        // from the start.
        ctx.Check(!MetaProgression.LockedSigilsOf("priest").Contains("safeguard")
            && !MetaProgression.LockedSigilsOf("priest").Contains("resist")
            && !MetaProgression.LockedSigilsOf("conjurer").Contains("sylph"),
            "Safeguard and Resist (Protect and Shell's places) and Sylph (Flight's place) are open");

        var state = ExpeditionState.Instance;
        // Replaces the run's party. Roles below are assigned by list position (0 priest, 1 thief,
        // 2 chronomancer, 3 guardian), not by checking jobs.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        var members = state.party.PartyMembers.ToList();
        foreach (var m in members)
        {
            // Removing gear, passives and personality leaves only the sigils learned below to
            // affect the measured numbers.
            m.Mainhand = m.Offhand = m.Chest = m.Helmet = m.RelicA = m.RelicB = null;
            m.AllKnownPassives.Clear();
            if (m.Personality != null) m.Personality.isActive = false;
            m.SetBaseStat("heart", 30);
            m.SetBaseStat("lungs", 20);
        }
        var priest = members[0]; var thief = members[1]; var chrono = members[2]; var guard = members[3];
        priest.LearnPassive("light_of_dawn"); priest.LearnActive("bless");
        thief.LearnPassive("picking_off"); thief.LearnActive("hundred_needles");
        chrono.LearnPassive("times_toll");
        guard.LearnActive("landslide"); guard.LearnActive("earthquake");
        // The Earthquake check later requires Bones of at least 10.
        guard.SetBaseStat("bones", 12);
        // Refills HP and MP after the stat changes, since the maxima have moved.
        foreach (var m in members) { m.CurrHP = m.GetFinalStat("maxhp"); m.CurrMP = m.GetFinalStat("maxmp"); }

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        // First throws if no player unit belongs to the member.
        BattleUnit UnitOf(PartyMember m) => bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m);

        // Runs an action in four steps: precharge, the onPreExecute hook, execution, then the
        // onActionExecuted hook. Hooks such as the Blessed doubling can only react if they fire
        // around the execution.
        IEnumerator Perform(ActionInstance action)
        {
            yield return bc.PrechargeAction(action);
            yield return LuaHookDispatcher.Run("onPreExecute", action);
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
            yield return LuaHookDispatcher.Run("onActionExecuted", action);
        }

        // Casts a temporary copy of the ability and waits up to 15 seconds for it to finish.
        // immediate=true marks an out-of-turn copy and false an in-turn cast; the Bless checks
        // below depend on that difference.
        IEnumerator Use(BattleUnit caster, string actionId, IEnumerable<BattleUnit> targets, bool immediate)
        {
            var action = ActionInstance.FromTemporaryAbility(db.GetAction(actionId), caster);
            action.IsImmediate = immediate;
            action.SetTargets(targets.ToList());
            yield return Run(ctx, bc, Perform(action), caster.UnitName + " uses " + actionId, 15f);
        }

        IEnumerator UseOn(BattleUnit caster, string actionId, BattleUnit target, bool immediate = true)
            => Use(caster, actionId, new[] { target }, immediate);

        var pUnit = UnitOf(priest); var tUnit = UnitOf(thief); var cUnit = UnitOf(chrono); var gUnit = UnitOf(guard);
        var party = new List<BattleUnit> { pUnit, tUnit, cUnit, gUnit };

        // Light of Dawn: every party member opens the fight with Regenerate.
        var log = Log();
        // A unit that has already taken a turn may have used up its 1-turn Regenerate, so it
        // passes on TurnNumber alone.
        ctx.Check(party.All(u => Has(u, "regenerate") || u.TurnNumber >= 1) && log.Contains("Light of Dawn"),
            "Light of Dawn: every party member opens the fight with Regenerate",
            string.Join(", ", party.Select(u => $"{u.UnitName} regen {Turns(u, "regenerate")} turn {u.TurnNumber}")));
        // Only units still at turn 0 are held to exactly 1 remaining turn.
        ctx.Check(party.Where(u => u.TurnNumber == 0).All(u => Turns(u, "regenerate") == 1),
            "Light of Dawn's Regenerate lasts 1 turn",
            string.Join(", ", party.Select(u => $"{u.UnitName} {Turns(u, "regenerate")}")));

        var goblins = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        // Check returns its outcome, so a wrong goblin count ends the scenario here.
        if (!ctx.Check(goblins.Count == 6, "six goblins", $"{goblins.Count}")) yield break;
        foreach (var goblin in goblins)
        {
            // Bruisers, so nothing falls to a hit and the counting is exact.
            goblin.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            goblin.AddBattleModifier("magicevade", -1000f, StatModifierType.Flat, "harness");
            goblin.CurrHP = goblin.MaxHP;
            goblin.barrier = 0;
            var stun = new StatusInstance(db.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            yield return Run(ctx, bc, goblin.member.BattleApplyStatus(stun, goblin, bc.currentUnit, true),
                goblin.UnitName + " is stunned");
            if (!ctx.Passed) yield break;
        }
        // With crits ruled out, every damage figure below can be compared exactly.
        foreach (var u in party) u.AddBattleModifier("critchance", -1000f, StatModifierType.Flat, "harness");
        foreach (var u in party) u.barrier = 0;

        // Landslide (Ally AOE): each ally's barrier becomes their max HP; a bigger one is
        // left as it was.
        float ownBefore = tUnit.MaxHP * 2;
        // Twice its max HP is more than Landslide would give, so the Thief's barrier must come
        // through unchanged.
        tUnit.barrier = ownBefore;
        yield return Use(gUnit, "landslide", party, true);
        if (!ctx.Passed) yield break;
        ctx.Check(new[] { pUnit, cUnit, gUnit }.All(u => Mathf.Approximately(u.barrier, u.GetFinalStat("maxhp"))),
            "Landslide: every ally gets a barrier equal to their max HP",
            string.Join(", ", party.Select(u => $"{u.UnitName} {u.barrier}/{u.GetFinalStat("maxhp")}")));
        ctx.Check(Mathf.Approximately(tUnit.barrier, ownBefore),
            "Landslide leaves a bigger barrier as it was", $"{tUnit.barrier} vs {ownBefore}");

        // Earthquake: front and back alike, 20x Bones scaled by outgoing and incoming
        // damage, less armor, at least 1, floored.
        float bones = gUnit.GetFinalStat("bones"), outgoing = gUnit.GetFinalStat("outgoingphysicaldamagepercent");
        var before = goblins.ToDictionary(g => g, g => g.CurrHP);
        yield return Use(gUnit, "earthquake", goblins, true);
        if (!ctx.Passed) yield break;
        // Worked example: Bones 12, outgoing 1, incoming 1 and armor 5 give floor(12*20 - 5) =
        // 235. Armor above 240 would still leave 1.
        float Expect(BattleUnit g) => Mathf.Floor(Mathf.Max(1f, bones * 20f * outgoing * g.GetFinalStat("incomingphysicaldamagepercent") - g.GetFinalStat("armor")));
        // Each tuple holds the goblin, the HP it lost and the expected loss; the check allows a
        // difference of about 1 for rounding.
        var quakeGone = goblins.Select(g => (g, before[g] - g.CurrHP, Expect(g))).ToList();
        ctx.Check(bones >= 10 && quakeGone.All(q => Mathf.Abs(q.Item2 - q.Item3) < 1.01f),
            $"Earthquake: every goblin, front or back, takes 20x Bones ({bones}) less its armor",
            string.Join(", ", quakeGone.Select(q => $"{q.Item1.UnitName} row {q.Item1.Position.Row} -{q.Item2} (want {q.Item3})"))
                + $"; outgoing x{outgoing}");

        // Hundred Needles: a single target, so the drop is exactly 100.
        var one = goblins[0];
        float oneBefore = one.CurrHP;
        yield return UseOn(tUnit, "hundred_needles", one, true);
        ctx.Check(Mathf.Approximately(oneBefore - one.CurrHP, 100f), "Hundred Needles deals exactly 100", $"-{oneBefore - one.CurrHP}");

        // Bless: a cooldown Skill goes off once and the blessing stays.
        yield return UseOn(pUnit, "bless", tUnit, true);
        ctx.Check(Has(tUnit, "blessed"), "Bless puts Blessed on the Thief");
        oneBefore = one.CurrHP;
        // An in-turn cast while Blessed. Hundred Needles is a cooldown Skill, so it must hit once
        // and leave the blessing. The wait lets any follow-up resolve before HP is read.
        yield return UseOn(tUnit, "hundred_needles", one, false);
        yield return ctx.Wait(0.5f);
        ctx.Check(Mathf.Approximately(oneBefore - one.CurrHP, 100f) && Has(tUnit, "blessed"),
            "Bless skips a cooldown Skill: Hundred Needles goes off once (100) and the blessing stays",
            $"-{oneBefore - one.CurrHP}, blessed {Has(tUnit, "blessed")}");
        // Clears the Thief's blessing so that the next Bless starts fresh on the Guardian.
        yield return Run(ctx, bc, tUnit.member.BattleRemoveStatus("blessed", tUnit, false, true, StatusEndReason.Removed),
            "the blessing comes off");
        yield return UseOn(pUnit, "bless", gUnit, true);

        // An out-of-turn (immediate) Earthquake neither doubles nor spends the blessing.
        before = goblins.ToDictionary(g => g, g => g.CurrHP);
        yield return Use(gUnit, "earthquake", goblins, true);
        // The out-of-turn cast must match a single Expect and keep the Guardian's blessing.
        var immediateQuake = goblins.Select(g => (g, before[g] - g.CurrHP, Expect(g))).ToList();
        ctx.Check(immediateQuake.All(q => Mathf.Abs(q.Item2 - q.Item3) < 1.01f) && Has(gUnit, "blessed"),
            "an out-of-turn copy neither doubles nor spends the blessing",
            string.Join(", ", immediateQuake.Select(q => $"{q.Item1.UnitName} -{q.Item2} (want {q.Item3})")) + $"; blessed {Has(gUnit, "blessed")}");

        // Spent: the next Skill doubles, and the blessing is gone.
        before = goblins.ToDictionary(g => g, g => g.CurrHP);
        yield return Use(gUnit, "earthquake", goblins, false);
        yield return ctx.Wait(0.5f);
        // An in-turn cast doubles, so the expected loss is 2*Expect. The tolerance widens to about
        // 2 because each of the two hits is floored.
        var inTurnQuake = goblins.Select(g => (g, before[g] - g.CurrHP, 2 * Expect(g))).ToList();
        ctx.Check(inTurnQuake.All(q => Mathf.Abs(q.Item2 - q.Item3) < 2.01f) && !Has(gUnit, "blessed"),
            "Bless: the next Skill (Earthquake) goes off twice and the blessing is spent",
            string.Join(", ", inTurnQuake.Select(q => $"{q.Item1.UnitName} -{q.Item2} (want {q.Item3})")) + $"; blessed {Has(gUnit, "blessed")}");

        // Roundhouse kicks the front row back; a Blessed Reckoning aimed at the kicked
        // goblins then lands on the row as it stands.
        yield return UseOn(pUnit, "bless", gUnit, true);
        // Rows are recorded before the kick: row 0 is the front, row 1 the back, row 2 the rest.
        var frontBefore = goblins.Where(g => g.Position.Row == 0).ToList();
        var backBefore = goblins.Where(g => g.Position.Row == 1).ToList();
        var restBefore = goblins.Where(g => g.Position.Row == 2).ToList();
        var kickHp = goblins.ToDictionary(g => g, g => g.CurrHP);
        // Drop measures from whatever kickHp holds now, and kickHp is re-taken before each
        // Reckoning.
        float Drop(BattleUnit g) => kickHp[g] - g.CurrHP;
        string Rows() => string.Join(", ", goblins.Select(g => $"{g.UnitName} c{g.Position.Column} r{g.Position.Row} -{Drop(g)}"));
        yield return Use(gUnit, "roundhouse", frontBefore, false);
        yield return ctx.Wait(0.6f);
        float kick = frontBefore.Count > 0 ? Drop(frontBefore[0]) : 0f;
        // Expects two goblins in each of the first two rows, equal damage on the kicked pair only,
        // and the former back row now in row 0.
        ctx.Check(frontBefore.Count == 2 && backBefore.Count == 2 && kick > 0
            && frontBefore.All(g => Mathf.Approximately(Drop(g), kick)) && backBefore.Concat(restBefore).All(g => Drop(g) == 0)
            && backBefore.All(g => g.Position.Row == 0)
            && Has(gUnit, "blessed"),
            "a Blessed Roundhouse (a cooldown Skill) kicks the front row back once and leaves the blessing",
            Rows() + $"; blessed {Has(gUnit, "blessed")}");
        gUnit.CurrHP = gUnit.MaxHP - 40;
        kickHp = goblins.ToDictionary(g => g, g => g.CurrHP);
        // The out-of-turn Reckoning aimed at the kicked goblins gives the single-cast damage, read
        // on the goblins who stepped into row 0.
        yield return Use(gUnit, "reckoning", frontBefore, true);
        float once = backBefore.Count > 0 ? Drop(backBefore[0]) : 0f;
        var backBeforeBless = Rows();
        kickHp = goblins.ToDictionary(g => g, g => g.CurrHP);
        // The in-turn Blessed cast should then deal twice that to the same goblins, leave the
        // kicked and rear goblins untouched, and use up the blessing.
        yield return Use(gUnit, "reckoning", frontBefore, false);
        yield return ctx.Wait(0.6f);
        ctx.Check(once > 0 && backBefore.All(g => Mathf.Approximately(Drop(g), 2f * once))
            && frontBefore.Concat(restBefore).All(g => Drop(g) == 0) && !Has(gUnit, "blessed"),
            "a Blessed Reckoning aimed at the kicked goblins lands twice on the row as it stands (the goblins who stepped up)",
            $"one cast: {backBeforeBless}; Blessed: {Rows()}; blessed {Has(gUnit, "blessed")}");

        // Picking Off: x1.5 on a goblin alone in its row, x1 with a bystander.
        var mover = goblins[1]; var bystander = goblins[2];
        // Saves every goblin's row so it can be restored afterwards. For the test, all goblins go
        // to row 0 and only the mover goes to row 1, leaving it alone there while the bystander
        // shares row 0.
        var spread = goblins.ToDictionary(g => g, g => g.Position.Row);
        foreach (var g in goblins) g.Position.Row = 0;
        mover.Position.Row = 1;
        int alone = -1, crowded = -1, calc = -1;

        // calc is reset to -1 first, so a routine that never calls back leaves -1 and fails the
        // check. A 100-damage hit should come back as 150 on a lone goblin and 100 on a crowded
        // one.
        IEnumerator Damage(BattleUnit from, BattleUnit to, int damage)
        {
            calc = -1;
            yield return Run(ctx, bc, LuaHookDispatcher.CalculateDamage(BattleUnitLua.For(from), BattleUnitLua.For(to), damage, true, d => calc = d),
                $"a {damage}-damage hit from {from.UnitName} on {to.UnitName} is worked out");
        }

        yield return Damage(tUnit, mover, 100);
        alone = calc;
        yield return Damage(tUnit, bystander, 100);
        crowded = calc;
        foreach (var kv in spread) kv.Key.Position.Row = kv.Value;
        ctx.Check(alone == 150 && crowded == 100, "Picking Off: x1.5 on a foe alone in its row, x1 on one with a row mate",
            $"alone {alone}, crowded {crowded}");

        // Time's Toll: at the end of the Chronomancer's turn N every living goblin loses
        // N% of its max HP.
        while (cUnit.TurnNumber < 3) cUnit.IncrementTurn();
        int toll = cUnit.TurnNumber;
        var hpBeforeToll = goblins.ToDictionary(g => g, g => g.CurrHP);
        // Fires the turn-end hook for the Chronomancer directly instead of waiting for its turn to
        // end.
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onTurnEnd", cUnit), "the Chronomancer's turn ends", 15f);
        yield return ctx.Wait(0.5f);
        var okToll = goblins.Select(g => (g, hpBeforeToll[g] - g.CurrHP, Mathf.Floor(g.MaxHP * toll / 100f))).ToList();
        ctx.Check(okToll.All(t => Mathf.Abs(t.Item2 - t.Item3) < 0.5f),
            $"Time's Toll: after the Chronomancer's turn {toll}, every goblin loses {toll}% of its max HP",
            string.Join(", ", okToll.Select(t => $"{t.Item1.UnitName} -{t.Item2} (want {t.Item3})")));

        // Reads the log once at the end; every name must appear after tags are stripped.
        var combat = Log();
        foreach (var check in new[] { "Landslide", "Earthquake", "Hundred Needles", "Bless", "Time's Toll" })
            ctx.Check(combat.Contains(check), $"the combat log shows {check}");
        ctx.Log("combat log:\n" + combat);
        yield return ctx.Screenshot("sigils_d_battle");
    }

    // ---------- helpers ----------

    private static readonly Dictionary<string, string[]> NewByJob = new Dictionary<string, string[]>
    {
        ["warrior"] = new[] { "warrior_second_wind", "finisher", "duelist", "shatter_strike", "limit_break" },
        ["priest"] = new[] { "big_wall", "watchful", "requiem", "bless", "light_of_dawn", "vespers" },
        ["thief"] = new[] { "vanish", "accomplice", "picking_off", "hundred_needles", "blindside" },
        ["wizard"] = new[] { "arcane_surge", "ignite", "wizard_meteor", "field_notes", "rote_casting" },
        ["guardian"] = new[] { "bastion", "haymaker", "shield_line", "stone_guard", "earthquake" },
        ["ranger"] = new[] { "eagle_eye", "quarry", "spotter", "steady_shot", "storm_arrows" },
        ["witch"] = new[] { "witch_doom", "contagion", "malice", "siphon", "bleed" },
        ["monk"] = new[] { "pressure_point", "combo", "discipline", "roundhouse", "chi_strike" },
        ["dragoon"] = new[] { "rescue", "stalwart", "memento", "lifeward", "flight" },
        ["blackguard"] = new[] { "abyssal_pact", "carnage", "undying_rage", "dread_aura", "corpse_explosion" },
        ["chronomancer"] = new[] { "stasis", "reflect_ward", "harmony", "times_toll", "undo" },
        ["conjurer"] = new[] { "after_image", "afterglow", "mana_well", "holdover", "spirit_swap", "mentor" },
    };

    /// <summary>
    /// Joins every battle log entry, with its tags removed, one per line.
    /// </summary>
    private static string Log() => string.Join("\n", BattleLog.Entries.Select(e => strip(e.Text)));
    /// <summary>
    /// Statuses that are expiring count as absent here and in Find, so Turns gives 0 for both a
    /// missing status and an expiring one.
    /// </summary>
    private static bool Has(BattleUnit u, string status) => u.member.GetAllActiveStatuses().Any(s => s.Header.Json.id == status && !s.IsExpiring);
    private static StatusInstance Find(BattleUnit u, string status) => u.member.GetAllActiveStatuses().FirstOrDefault(s => s.Header.Json.id == status && !s.IsExpiring);
    private static int Turns(BattleUnit u, string status) => Find(u, status)?.RemainingTurns ?? 0;

    /// <summary>
    /// Starts the routine on the BattleController, wrapped so that a flag is set when it finishes,
    /// then waits until the flag is set or the time runs out. name labels the wait. Nothing stops
    /// the routine if the wait times out.
    /// </summary>
    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        bool done = false;
        IEnumerator Wrap()
        {
            yield return routine;
            done = true;
        }
        bc.StartCoroutine(Wrap());
        yield return ctx.WaitUntil(() => done, seconds, name, true);
    }

    /// <summary>
    /// A non-greedy match removes every tag separately, so bold-tagged text such as Bless comes out
    /// as plain Bless while the text between tags stays.
    /// </summary>
    internal static string strip(string text) => Regex.Replace(text, "<.*?>", string.Empty);
}
