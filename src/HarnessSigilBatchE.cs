using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Batch E of the sigil review:
/// Undo gives every ally back a quarter of the HP it lost since the Chronomancer's last turn end
/// (and the log says so), Blindside is instant and hits foes charging an ally for triple and foes
/// at the Thief or at nobody for single, and Stalwart doubles the Guardian barriers: Wyvern Stab,
/// Barrier on Crit, Tag and Brace.
/// </summary>
public static class HarnessSigilBatchE
{
    const string Seed = "harness-seed-1";
    const string Formation = "six_goblins";

    /// <summary>Reads the damage figure out of a target tooltip.</summary>
    static readonly System.Text.RegularExpressions.Regex DamageText =
        new System.Text.RegularExpressions.Regex(@"Damage: (?:\d+ ?x )?(\d+)");
    static readonly System.Text.RegularExpressions.Regex Tags =
        new System.Text.RegularExpressions.Regex(@"<[^>]*>");

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        var d = new Data { ctx = ctx };
        yield return HarnessFlows.StartNewRun(d.ctx, Seed);
        if (!d.ctx.Passed) yield break;

        // Enemy turns resolve instantly, so the waits below are not held up by foe animations.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        d.db = GameDatabase.Instance;

        // 1. The sigils load with their scripts.
        foreach (var passive in new[] { "undo", "stalwart" })
            d.ctx.Check(d.db.GetPassive(passive)?.Table != null,
                $"passive {passive} loads with its script");
        d.ctx.Check(d.db.GetAction("blindside")?.Table != null, "ability blindside loads with its script");
        if (!d.ctx.Passed) yield break;

        var blindsideDef = d.db.GetAction("blindside");
        d.ctx.Check(blindsideDef.Type == ActionType.Skill && blindsideDef.Json.cooldown == 2 &&
                    blindsideDef.Json.targeting == "Any" && blindsideDef.Json.defaultTargeting == "Enemy",
            "Blindside is a Skill at anyone (the cursor starts on the foes) with a 2-turn cooldown",
            $"{blindsideDef.Type}, cooldown {blindsideDef.Json.cooldown}, {blindsideDef.Json.targeting}");

        var expedition = ExpeditionState.Instance;
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        var party = expedition.party.PartyMembers.ToList();
        foreach (var m in party)
        {
            // Gear, passives and personality are stripped so that only the sigils learned below
            // change the numbers. The base stats are set the same for all four members.
            m.Mainhand = null;
            m.Offhand = null;
            m.Chest = null;
            m.Helmet = null;
            m.RelicA = null;
            m.RelicB = null;
            m.AllKnownPassives.Clear();
            if (m.Personality != null) m.Personality.isActive = false;
            m.SetBaseStat("heart", 30f);
            m.SetBaseStat("lungs", 20f);
            m.SetBaseStat("bones", 5f);
        }
        var chr = party[0];
        var thf = party[1];
        var skn = party[2];
        var pdc = party[3];
        chr.LearnPassive("undo");
        thf.LearnActive("blindside");
        skn.LearnPassive("stalwart");
        skn.LearnPassive("barr_on_crit");
        skn.LearnActive("wyvern_stab");
        skn.LearnActive("rescue");
        skn.LearnActive("brace");
        pdc.LearnActive("brace");
        foreach (var m in party)
        {
            // HP and MP are filled after learning, since learned passives may change the final max
            // stats.
            m.CurrHP = m.GetFinalStat("maxhp");
            m.CurrMP = m.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFormation(d.ctx, Formation);
        if (!d.ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(d.ctx);
        if (!d.ctx.Passed) yield break;
        d.bc = BattleController.Instance;
        BattleUnit Unit(PartyMember m) => d.bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m);
        var chrUnit = Unit(chr);
        var theUnit = Unit(thf);
        var sknUnit = Unit(skn);
        var pdcUnit = Unit(pdc);
        var party4 = new List<BattleUnit> { chrUnit, theUnit, sknUnit, pdcUnit };
        var goblins = d.bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        // Every later step indexes into six goblins, so the run stops if the formation differs.
        if (!d.ctx.Check(goblins.Count == 6, "six goblins", $"{goblins.Count}")) yield break;

        // Runs an ability at once, out of turn.
        System.Collections.IEnumerator Attack(BattleUnit caster, string actionId,
            IEnumerable<BattleUnit> targets)
        {
            var action = ActionInstance.FromTemporaryAbility(d.db.GetAction(actionId), caster);
            // The action is marked immediate so it resolves out of turn, with no wait on the turn
            // order.
            action.IsImmediate = true;
            action.SetTargets(targets.ToList());
            yield return Run(ctx, d.bc, Pipeline(action), $"{caster.UnitName} uses {actionId}", 15f);
        }

        System.Collections.IEnumerator Attacks(BattleUnit caster, string actionId, BattleUnit target) =>
            Attack(caster, actionId, new[] { target });

        // Ends the Chronomancer's turn, which closes Undo's window and opens the next.
        System.Collections.IEnumerator TurnEnd(string what) =>
            Run(ctx, d.bc, LuaHookDispatcher.Run("onTurnEnd", chrUnit), what, 15f);

        // Lines a foe up with a pending Attack at the given unit.
        ActionInstance AimAt(BattleUnit foe, BattleUnit at)
        {
            var charge = ActionInstance.FromAbility(d.db.GetAction("attack"), foe);
            charge.SetTargets(new List<BattleUnit> { at });
            foe.PendingCharge = charge;
            return charge;
        }

        // The goblins are made sturdy, unable to evade and stunned, so only the harness acts.
        foreach (var g in goblins)
        {
            // The large max HP keeps every goblin alive through repeated Blindsides. The evade
            // penalty makes every hit land, so each damage figure is repeatable.
            g.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            g.AddBattleModifier("physicalevade", -1000f, StatModifierType.Flat, "harness");
            // This is set after the modifier, so the goblin starts at its raised maximum.
            g.CurrHP = g.MaxHP;
            g.barrier = 0f;
            var stun = new StatusInstance(d.db.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            yield return Run(ctx, d.bc, g.member.BattleApplyStatus(stun, g, d.bc.currentUnit, true),
                $"{g.UnitName} is stunned");
            if (!d.ctx.Passed) yield break;
        }
        foreach (var ally in party4)
        {
            // No ally can crit. A crit would change the damage figures and fire Barrier on Crit
            // outside its own check.
            ally.AddBattleModifier("critchance", -1000f, StatModifierType.Flat, "harness");
            ally.AddBattleModifier("physicalevade", -1000f, StatModifierType.Flat, "harness");
            ally.barrier = 0f;
        }
        var striker = goblins[5];
        // The extra attack makes each hit cost enough HP to get past the knight's 8 barrier and
        // still leave a measurable loss.
        striker.AddBattleModifier("mhandattack", 30f, StatModifierType.Flat, "harness");
        // This first turn end opens a fresh window, so losses from before the setup do not count.
        yield return TurnEnd("the Chronomancer's turn ends (opening window)");

        // 2. A goblin's Attacks hurt the Thief, the knight through its barrier, and the
        //    Chronomancer: the window loss is what each of them has lost on top of its barrier.
        foreach (var ally in party4)
        {
            // Everyone starts at full HP with no barrier, so each loss is measured from a clean
            // state.
            ally.CurrHP = ally.MaxHP;
            ally.barrier = 0f;
        }
        var theBefore = theUnit.CurrHP;
        yield return Attacks(striker, "attack", theUnit);
        var thiefLost = theBefore - theUnit.CurrHP;
        // The barrier soaks part of the two hits, and only the HP drop below it is counted.
        sknUnit.barrier = 8f;
        var sknBefore = sknUnit.CurrHP;
        yield return Attacks(striker, "attack", sknUnit);
        yield return Attacks(striker, "attack", sknUnit);
        var knightLost = sknBefore - sknUnit.CurrHP;
        var chrBefore = chrUnit.CurrHP;
        yield return Attacks(striker, "attack", chrUnit);
        yield return Attacks(striker, "attack", chrUnit);
        var chronoLost = chrBefore - chrUnit.CurrHP;
        // A loss of at least 4 makes the floored quarter at least 1, so the mend can be seen. For
        // example, a loss of 7 mends 1 and a loss of 12 mends 3.
        d.ctx.Check(thiefLost >= 4 && knightLost >= 4 && chronoLost >= 4,
            "the goblin's Attacks take HP off the Thief, the knight (through an 8 barrier) and the Chronomancer",
            $"Thief -{thiefLost}, knight -{knightLost}, Chronomancer -{chronoLost}");

        // 3. Her turn ends: everyone gets a quarter of their own window's loss back, the
        //    Chronomancer included, and the log says so. Her next turn heals nobody.
        var before = party4.ToDictionary(u => u, u => u.CurrHP);
        // The current log length is taken so that only entries from this turn end are searched.
        var logStart = BattleLog.Entries.Count;
        yield return TurnEnd("the Chronomancer's turn ends");
        // The short wait lets the heal and its log line land before the checks.
        yield return ctx.Wait(0.3f);
        d.ctx.Check(Mathf.Approximately(theUnit.CurrHP, before[theUnit] + Floor(thiefLost)) &&
                    Mathf.Approximately(sknUnit.CurrHP, before[sknUnit] + Floor(knightLost)) &&
                    Mathf.Approximately(chrUnit.CurrHP, before[chrUnit] + Floor(chronoLost)) &&
                    Mathf.Approximately(pdcUnit.CurrHP, before[pdcUnit]),
            "Undo: every ally, the Chronomancer too, gets back a quarter of the HP it lost (after barriers); one who lost none gets nothing",
            string.Join(", ", party4.Select(u => $"{u.UnitName} {before[u]} -> {u.CurrHP}")) +
            $"; want +{Floor(thiefLost)}/+{Floor(knightLost)}/+{Floor(chronoLost)}/+0");
        d.ctx.Check(LogSince(logStart).Contains("Undo"), "the combat log shows Undo",
            LogSince(logStart));
        // A second turn end with no new losses checks that the window was reset.
        before = party4.ToDictionary(u => u, u => u.CurrHP);
        yield return TurnEnd("the Chronomancer's next turn ends with nothing lost");
        yield return ctx.Wait(0.3f);
        d.ctx.Check(party4.All(u => Mathf.Approximately(u.CurrHP, before[u])),
            "Undo: the window starts over, so a turn with nothing lost heals nobody",
            string.Join(", ", party4.Select(u => $"{u.UnitName} {before[u]} -> {u.CurrHP}")));

        // 4. An ally that is down at the turn end doesn't get mended, and once revived it
        //    doesn't get back what it lost before it fell.
        theUnit.CurrHP = 1f;
        yield return Attacks(striker, "attack", theUnit);
        yield return ctx.WaitUntil(() => !theUnit.IsAlive(), 5f, "the Thief falls", true);
        yield return ctx.Wait(0.5f);
        before = party4.ToDictionary(u => u, u => u.CurrHP);
        yield return TurnEnd("the Chronomancer's turn ends with the Thief down");
        yield return ctx.Wait(0.3f);
        d.ctx.Check(!theUnit.IsAlive() && party4.All(u => Mathf.Approximately(u.CurrHP, before[u])),
            "Undo: an ally who is down at the turn end gets nothing",
            $"Thief HP {theUnit.CurrHP}");
        yield return Attacks(pdcUnit, "revive", theUnit);
        yield return ctx.WaitUntil(() => theUnit.IsAlive(), 5f, "the Thief is revived", true);
        // HP is set to half after the revival, so the figure under test does not depend on how
        // much Revive restores.
        theUnit.CurrHP = Mathf.Floor(theUnit.MaxHP / 2f);
        var revivedHP = theUnit.CurrHP;
        yield return TurnEnd("the Chronomancer's turn ends after the revival");
        yield return ctx.Wait(0.3f);
        d.ctx.Check(theUnit.IsAlive() && Mathf.Approximately(theUnit.CurrHP, revivedHP),
            "Undo: revived, the Thief doesn't get back what it lost before it fell",
            $"{revivedHP} -> {theUnit.CurrHP}");

        // 5. Blindside: triple damage at a foe charging at an ally, plain damage at one
        //    charging at the Thief or at nobody.
        foreach (var ally in party4) ally.CurrHP = ally.MaxHP;
        // The front row sorted by column gives a fixed choice of goblins between runs.
        var ordered = goblins.Where(g => g.Position.Row == 0).OrderBy(g => g.Position.Column).ToList();
        if (!d.ctx.Check(ordered.Count >= 2, "two goblins stand in the front row", $"{ordered.Count}")) yield break;
        var onKnight = ordered[0];
        var onThief = ordered[1];
        var bystander = ordered[1];
        theUnit.Position.Row = 0;
        AimAt(onKnight, sknUnit);
        var onThiefCharge = AimAt(onThief, theUnit);
        // TargetDamage reads its estimate from this instance.
        d.blindside = theUnit.GetOrCreateActionInstance("blindside");
        var awayEstimate = TargetDamage(d, onKnight);
        var agreeingEstimate = TargetDamage(d, onThief);
        // The charge is cleared to read the estimate at a foe charging nobody. It is restored
        // below so the real strike still sees the charge at the Thief.
        bystander.PendingCharge = null;
        var idleEstimate = TargetDamage(d, bystander);
        onThief.PendingCharge = onThiefCharge;
        d.ctx.Check(Mathf.Approximately(LuaCombatRules.GetBaseChargeTime(d.blindside), 0f) &&
                    Mathf.Approximately(d.blindside.ModifiedCost(), 3f),
            "Blindside is instant and costs 3 MP",
            $"charge {LuaCombatRules.GetBaseChargeTime(d.blindside)}, cost {d.blindside.ModifiedCost()}");
        // The estimate: triple at the goblin lined up against the knight, single at the one
        // charging at the Thief and at the one charging at nobody.
        d.ctx.Check(agreeingEstimate > 0 && awayEstimate == 3 * agreeingEstimate && idleEstimate == agreeingEstimate,
            "Blindside's estimate is x3 on a foe charging at an ally, x1 on one charging at the Thief or not charging",
            $"away {awayEstimate}, at the Thief {agreeingEstimate}, idle {idleEstimate}");
        var awayBefore = onKnight.CurrHP;
        var agreedBefore = onThief.CurrHP;
        yield return Attacks(theUnit, "blindside", onKnight);
        yield return Attacks(theUnit, "blindside", onThief);
        var awayLost = awayBefore - onKnight.CurrHP;
        var agreedLost = agreedBefore - onThief.CurrHP;
        // The charge is cleared again so this strike lands on a goblin charging nobody.
        bystander.PendingCharge = null;
        var chargedWrong = bystander.CurrHP;
        yield return Attacks(theUnit, "blindside", bystander);
        var wrongLost = chargedWrong - bystander.CurrHP;
        d.ctx.Check(agreedLost > 0 && Mathf.Approximately(awayLost, 3f * agreedLost) &&
                    Mathf.Approximately(wrongLost, agreedLost) &&
                    Mathf.Approximately(awayLost, awayEstimate),
            "Blindside: triple damage to a goblin charging at the knight, plain damage to one charging at the Thief and one not charging",
            $"away -{awayLost}, at the Thief -{agreedLost}, idle -{wrongLost} (estimate {awayEstimate})");

        // 6. Stalwart: Wyvern Stab gives every ally twice its 25% of the damage dealt as barrier.
        onKnight.PendingCharge = null;
        onThief.PendingCharge = null;
        var target = goblins[3];
        foreach (var ally in party4) ally.barrier = 0f;
        var stabHP = target.CurrHP;
        yield return Attacks(sknUnit, "wyvern_stab", target);
        var dealt = stabHP - target.CurrHP;
        // Example: a stab that deals 40 gives 40 × 0.25 × 2 = 20 barrier to every ally.
        d.stab = dealt * 0.25f * 2f;
        d.ctx.Check(dealt > 0 && party4.All(u => Mathf.Abs(u.barrier - d.stab) < 0.01f),
            "Stalwart: Wyvern Stab gives every ally twice its 25% of the damage dealt",
            $"dealt {dealt}, want {d.stab}: " + string.Join(", ", party4.Select(u => $"{u.UnitName} {u.barrier}")));

        // 7. Barrier on Crit gives the others twice 20% of a 40 crit (16).
        foreach (var ally in party4) ally.barrier = 0f;
        // The crit hook is fired directly with 40 damage. 20% of 40 is 8, and doubled that is 16.
        yield return Run(ctx, d.bc, LuaHookDispatcher.Run("onCrit", sknUnit, target, 40),
            "the knight lands a crit");
        d.ctx.Check(party4.Where(u => u != sknUnit).All(u => Mathf.Abs(u.barrier - 16f) < 0.01f) &&
                    Mathf.Approximately(sknUnit.barrier, 0f),
            "Stalwart: Barrier on Crit gives the others twice 20% of a 40 crit (16)",
            string.Join(", ", party4.Select(u => $"{u.UnitName} {u.barrier}")));

        // 8. Tag: Stalwart doubles its barrier, and the descriptions show the doubled amounts.
        var doubled = Mathf.Floor(sknUnit.GetFinalStat("maxhp") * 0.15f);
        var tagText = Tags.Replace(
            sknUnit.GetOrCreateActionInstance("rescue").GetDescription() ?? string.Empty, string.Empty);
        d.ctx.Check(tagText.Contains("Absorbs up to: " + (2f * doubled)),
            "Tag's description shows the doubled barrier", tagText);
        var stabText = Tags.Replace(
            sknUnit.GetOrCreateActionInstance("wyvern_stab").GetDescription() ?? string.Empty, string.Empty);
        d.ctx.Check(stabText.Contains("up to 50%"),
            "Wyvern Stab's description shows the doubled share", stabText);

        // Two goblins aim at the knight and the Guardian; the Guardian already holds more
        // barrier than a plain Tag would give.
        foreach (var ally in party4) ally.barrier = 0f;
        // One more than the plain amount means only the doubled top-up can raise the Guardian's
        // barrier.
        pdcUnit.barrier = doubled + 1f;
        var strikers = goblins.Where(g => g.IsAlive()).Take(2).ToList();
        if (!d.ctx.Check(strikers.Count == 2, "two goblins still standing", $"{strikers.Count}")) yield break;
        var atKnight = AimAt(strikers[0], sknUnit);
        var atPriest = AimAt(strikers[1], pdcUnit);

        yield return Attacks(sknUnit, "rescue", pdcUnit);
        d.ctx.Check(Mathf.Abs(pdcUnit.barrier - 2f * doubled) < 0.01f &&
                    Mathf.Abs(sknUnit.barrier - 2f * doubled) < 0.01f,
            "Stalwart: Tag's barrier doubles on both, topping up past one the plain barrier wouldn't beat",
            $"Guardian {pdcUnit.barrier}, knight {sknUnit.barrier} vs {2f * doubled}");
        d.ctx.Check(atKnight.targets.Count == 1 && atKnight.targets[0] == pdcUnit &&
                    atPriest.targets.Count == 1 && atPriest.targets[0] == sknUnit,
            "Tag: the goblin's Attack at the knight now aims at the Guardian, and the one at the Guardian at the knight",
            string.Join(",", atKnight.targets.Select(t => t.UnitName)) + " / " +
            string.Join(",", atPriest.targets.Select(t => t.UnitName)));

        // Brace: Stalwart doubles the knight's own cast, on itself and on the others; a Brace
        // someone else casts isn't doubled.
        strikers[0].PendingCharge = null;
        strikers[1].PendingCharge = null;
        foreach (var ally in party4) ally.barrier = 0f;
        var max = sknUnit.GetFinalStat("maxhp");
        yield return Attack(sknUnit, "brace", party4);
        // Both figures are shares of the knight's max HP, since the knight is the caster: 40% on
        // itself and 20% on each of the others.
        d.ctx.Check(Mathf.Abs(sknUnit.barrier - max * 0.4f) < 0.01f &&
                    party4.Where(u => u != sknUnit).All(u => Mathf.Abs(u.barrier - max * 0.2f) < 0.01f),
            "Stalwart: the knight's own Brace is doubled, on itself (40%) and on the others (20%)",
            string.Join(", ", party4.Select(u => $"{u.UnitName} {u.barrier}")) + $" of knight max HP {max}");

        foreach (var ally in party4) ally.barrier = 0f;
        var maxGivers = pdcUnit.GetFinalStat("maxhp");
        yield return Attack(pdcUnit, "brace", party4);
        // With the Guardian casting, the figures use the Guardian's max HP: 10% on the knight and
        // 20% on itself.
        d.ctx.Check(Mathf.Abs(sknUnit.barrier - maxGivers * 0.1f) < 0.01f &&
                    Mathf.Abs(pdcUnit.barrier - maxGivers * 0.2f) < 0.01f,
            "Stalwart: a Brace someone else casts on the knight isn't doubled",
            $"knight {sknUnit.barrier}, Guardian {pdcUnit.barrier} of max HP {maxGivers}");

        var logText = LogSince(0);
        foreach (var name in new[] { "Blindside", "Wyvern Stab", "Tag" })
            d.ctx.Check(logText.Contains(name), $"the combat log shows {name}");
        d.ctx.Log("combat log:\n" + logText);
        yield return ctx.Screenshot("sigils_e_battle");
    }

    /// <summary>
    /// The estimate Blindside's tooltip gives for a goblin's pending hit, right now.
    /// </summary>
    static int TargetDamage(Data d, BattleUnit target)
    {
        var text = Tags.Replace(d.blindside.GetTargetTooltip(target) ?? string.Empty, string.Empty);
        var m = DamageText.Match(text);
        // A missing figure returns -1, so every check that needs a positive or matching estimate
        // fails instead of passing on zero.
        return m.Success ? int.Parse(m.Groups[1].Value) : -1;
    }

    /// <summary>
    /// The combat log from the given entry on, one line per entry, tags stripped.
    /// </summary>
    static string LogSince(int start) => string.Join("\n",
        BattleLog.Entries.Skip(start).Select(e => StripTags(e.Text)));

    // One in four, floored: the mend is the window's loss over four.
    static float Floor(float lost) => Mathf.Floor(lost / 4f);

    /// <summary>
    /// The non-greedy match removes each tag on its own rather than everything from the first
    /// "&lt;" to the last "&gt;".
    /// </summary>
    static string StripTags(string text) => Regex.Replace(text, "<.*?>", string.Empty);

    class Data
    {
        public HarnessContext ctx;
        public GameDatabase db;
        public BattleController bc;
        public ActionInstance blindside;
        public float stab;
    }

    /// <summary>Steps an out-of-turn action through: the charge (instant here anyway) is not the
    /// thing under test, the effect is.</summary>
    static IEnumerator Pipeline(ActionInstance action)
    {
        // The steps run in the order of a normal cast: precharge, then the pre-execute hook, then
        // the effect, then the executed hook. Hooks that react to the action see it in the same
        // sequence.
        yield return BattleController.Instance.PrechargeAction(action);
        yield return LuaHookDispatcher.Run("onPreExecute", action);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
        yield return LuaHookDispatcher.Run("onActionExecuted", action);
    }

    /// <summary>
    /// Runs any battle coroutine to its end: a hung coroutine surfaces as a failed wait, never
    /// as a stalled board.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        var done = false;
        // Starting the routine on the battle controller ties it to the battle's own coroutine
        // host. The flag is set only after the routine finishes normally, so a routine that hangs
        // or throws leaves it false and the wait below fails once its time runs out.
        bc.StartCoroutine(WithFlag());
        yield return ctx.WaitUntil(() => done, seconds, name, true);

        IEnumerator WithFlag()
        {
            yield return routine;
            done = true;
        }
    }
}
