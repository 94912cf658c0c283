/*
 * Runs one scripted battle that checks a batch of new passives, abilities and statuses end to end.
 * It first checks job lists, costs and cooldowns outside battle, then builds a four-member party
 * with stripped gear and fixed base stats. In battle the goblins are padded and stunned, and each
 * ability is forced through UseAction and Run, which drive the action and Lua hooks on the battle
 * controller. Results are read back through Has, Find, Turns and Stacks. Steps share the same
 * units, HP, readiness and row positions in order, so a later check depends on the state earlier
 * steps leave behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// A batch of sigils checked together in one battle against six goblins: Second Wind, Finisher,
/// Duelist, Shatter and Limit Break on the Warrior; Watchful, Requiem, Safeguard and Big Wall on
/// the Priest; Accomplice and Vanish on the Thief; Spirited, Arcane Surge, Ignite and Meteor on
/// the Wizard. The row setups are made by hand, with a direct write to `Position.Row`.
/// </summary>
public static class HarnessSigilBatchA
{
    /// <summary>
    /// Seed handed to StartNewRun, so the run's setup repeats from one execution of the scenario to
    /// the next.
    /// </summary>
    private const string Seed = "harness-seed-1";
    /// <summary>
    /// Enemy formation entered once the party is built; the scenario stops unless exactly six
    /// living goblins appear.
    /// </summary>
    private const string Formation = "six_goblins";

    /// <summary>
    /// Coroutine driven by the harness; every check reports through ctx, and the scenario stops
    /// early whenever ctx.Passed turns false, because later steps assume the earlier state exists.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // A fresh run must start before the database and expedition state below are read or
        // changed.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
            yield break;

        // Turned on before any battle starts and never turned back in this scenario.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var db = GameDatabase.Instance;

        // Each new passive must resolve and carry its script Table; a missing Table means the Lua
        // behaviour would not be attached.
        foreach (var id in NewPassives)
        {
            var passive = db.GetPassive(id);
            ctx.Check(passive != null && passive.Table != null, $"passive {id} loads with its script");
        }
        // Same load test for the new abilities, which later steps run through UseAction.
        foreach (var id in NewActives)
        {
            var action = db.GetAction(id);
            ctx.Check(action != null && action.Table != null, $"ability {id} loads with its script");
        }
        // Statuses only need to resolve; their effects are checked in battle.
        foreach (var id in NewStatuses)
        {
            ctx.Check(db.GetStatus(id) != null, $"status {id} loads");
        }
        // Stops before any dereference below would throw on a missing entry.
        if (!ctx.Passed)
            yield break;

        // --- Roles, costs and cooldowns ---------------------------------------------------
        var warrior = db.Get<JobJson>("warrior");
        // Job definitions are read straight from the database, not from a party member.
        var priest = db.Get<JobJson>("priest");
        var thief = db.Get<JobJson>("thief");
        var wizard = db.Get<JobJson>("wizard");
        // SigilCount adds passives and actives, and HasAll accepts an id found in either list.
        ctx.Check(SigilCount(warrior) >= 20
            && HasAll(warrior, new[] { "warrior_second_wind", "finisher", "duelist",
                                       "shatter_strike", "limit_break" }),
            "the Warrior lists its five new sigils, 20 in all", SigilCount(warrior).ToString());
        // Protect and Shell must be absent from the Priest's actives while Safeguard is present.
        ctx.Check(SigilCount(priest) >= 20
            && HasAll(priest, new[] { "safeguard", "big_wall", "watchful", "requiem",
                                      "bless", "light_of_dawn", "vespers" })
            && !priest.actives.Contains("protect") && !priest.actives.Contains("shell"),
            "the Priest has Safeguard in place of Protect and Shell, plus Big Wall, Watchful,"
            + " Requiem, Bless, Light of Dawn and Vespers (20 in all)",
            $"{SigilCount(priest)}: {string.Join(", ", priest.actives)}");
        ctx.Check(SigilCount(thief) >= 20
            && HasAll(thief, new[] { "vanish", "accomplice", "picking_off", "hundred_needles", "blindside" }),
            "the Thief lists Vanish, Accomplice, Picking Off, Hundred Needles and Blindside (20 in all)",
            SigilCount(thief).ToString());
        ctx.Check(SigilCount(wizard) >= 20
            && HasAll(wizard, new[] { "arcane_surge", "ignite", "wizard_meteor", "field_notes", "rote_casting" }),
            "the Wizard lists Arcane Surge, Ignite, Meteor, Field Notes and Rote Casting (20 in all)",
            SigilCount(wizard).ToString());

        // Type decides Skill versus Spell for each id; All fails if any one of the four is not a
        // Spell.
        ctx.Check(db.GetAction("shatter_strike").Type == ActionType.Skill
            && db.GetAction("vanish").Type == ActionType.Skill
            && new[] { "limit_break", "big_wall", "safeguard", "wizard_meteor" }
                .All(id => db.GetAction(id).Type == ActionType.Spell),
            "Shatter and Vanish are Skills; Limit Break, Big Wall, Safeguard and Meteor are Spells");
        // Only the flag in the JSON is read here; its effect in battle is not exercised.
        ctx.Check(db.GetAction("limit_break").Json.oncePerBattle
            && db.GetAction("big_wall").Json.oncePerBattle,
            "Limit Break and Big Wall are once per battle");
        // The cooldown value must be exactly 2; the detail string reports what was found.
        ctx.Check(db.GetAction("vanish").Json.cooldown == 2,
            "Vanish has a 2-turn cooldown", db.GetAction("vanish").Json.cooldown.ToString());
        // Changed in place, not replaced: who already knows an ability keeps it by id.
        ctx.Check(db.GetAction("protect") != null && db.GetAction("shell") != null,
            "Protect and Shell still load for members who already know them");
        ctx.Check(db.GetAction("wizard_meteor").Json.displayName == "Meteor"
            && db.GetAction("shatter_strike").Json.displayName == "Shatter"
            && db.GetPassive("warrior_second_wind").Json.displayName == "Second Wind",
            "Meteor, Shatter and Second Wind keep those names on their new ids");
        // Only the description text is matched here; the stat effect is measured further down.
        ctx.Check(db.GetPassive("spirited").Json.description.Contains("1 Max HP"),
            "Spirited's text says 1 Max HP per Max MP", db.GetPassive("spirited").Json.description);

        // Spirited, without a battle: max HP rises by the max MP.
        var expedition = ExpeditionState.Instance;
        // Replaces the expedition's party, so the party used from here on comes only from this
        // call.
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        var party = expedition.party.PartyMembers.ToList();
        // Gear and passives are cleared and heart and lungs set to 30 and 20, so stat readings
        // below come from base stats and the passives learned next, and HP and MP start full.
        foreach (var member in party)
        {
            member.Mainhand = null; member.Offhand = null; member.Chest = null;
            member.Helmet = null; member.RelicA = null; member.RelicB = null;
            member.AllKnownPassives.Clear();
            member.SetBaseStat("heart", 30f);
            member.SetBaseStat("lungs", 20f);
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }
        // Indexes follow the PartyMembers order; the code treats them as Warrior, Priest, Thief
        // and Wizard.
        var pc = party[0];
        var tb = party[1];
        var th = party[2];
        var wz = party[3];

        // Reads taken before Spirited is learned. For example, max MP 40 and max HP 120 must
        // become 160; the 0.01 tolerance allows float error.
        float baseMaxHp = wz.GetFinalStat("maxhp");
        float baseMaxMp = wz.GetFinalStat("maxmp");
        wz.LearnPassive("spirited");
        float withMaxHp = wz.GetFinalStat("maxhp");
        ctx.Check(Mathf.Abs(withMaxHp - baseMaxHp - baseMaxMp) < 0.01f,
            "Spirited: +1 max HP per point of max MP",
            $"{baseMaxHp} -> {withMaxHp}, max MP {baseMaxMp}");

        // Fireball is learned along with the new sigils so that Arcane Surge and Ignite have a
        // spell to act on.
        foreach (var id in new[] { "warrior_second_wind", "finisher", "duelist" }) pc.LearnPassive(id);
        pc.LearnActive("shatter_strike");
        pc.LearnActive("limit_break");
        tb.LearnPassive("watchful"); tb.LearnPassive("requiem");
        tb.LearnActive("safeguard"); tb.LearnActive("big_wall");
        th.LearnPassive("accomplice"); th.LearnActive("vanish");
        wz.LearnPassive("arcane_surge"); wz.LearnPassive("ignite");
        wz.LearnActive("wizard_meteor"); wz.LearnActive("fireball");
        // Learning passives such as Spirited can raise max HP, so HP and MP are refilled against
        // the new maxima.
        foreach (var member in party)
        {
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }
        // Duelist is a battle conditional: nothing at all outside one.
        ctx.Check(Mathf.Approximately(pc.GetFinalStat("outgoingphysicaldamagepercent"), 1f),
            "Duelist reads no bonus outside battle",
            pc.GetFinalStat("outgoingphysicaldamagepercent").ToString());

        // Enters the battle; the party above becomes the player units.
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed)
            yield break;
        // Units are only read once the player can act, so the battle controller's unit lists are
        // filled.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed)
            yield break;

        var bc = BattleController.Instance;
        // Maps a party member to its battle unit; First throws if the member has no unit on the
        // field.
        BattleUnit UnitOf(PartyMember m) => bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m);
        var war = UnitOf(pc);
        var pri = UnitOf(tb);
        var thf = UnitOf(th);
        var wiz = UnitOf(wz);
        var players = new List<BattleUnit> { war, pri, thf, wiz };
        // Only living enemies are counted, and the list is fixed here; Meteor later filters it
        // again with IsAlive.
        var goblins = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        if (!ctx.Check(goblins.Count == 6, "six goblins", goblins.Count.ToString()))
            yield break;

        // The goblins get a huge HP pool and a stun that does not wear off; the party loses its
        // evasion and any Reraise.
        foreach (var goblin in goblins)
        {
            // A flat +100000 max HP keeps every goblin alive through the whole scenario, and
            // CurrHP is refilled to the new maximum.
            goblin.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            goblin.CurrHP = goblin.MaxHP;
            // A 99-turn stun keeps the goblins from acting on their own; goblin attacks below are
            // forced through UseAction, which runs actions regardless of turns.
            var stun = new StatusInstance(db.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            // Each application runs through Run, so a stall fails the check by name within the
            // default 10 seconds.
            yield return Run(ctx, bc, goblin.member.BattleApplyStatus(stun, goblin, bc.currentUnit, true),
                $"{goblin.UnitName} is stunned");
            if (!ctx.Passed)
                yield break;
        }
        foreach (var unit in players)
        {
            // Flat -1000 evade makes the forced goblin attacks land, so the HP thresholds below
            // are crossed as planned.
            unit.AddBattleModifier("physicalevade", -1000f, StatModifierType.Flat, "harness");
            // Reraise would bring the Warrior back on its own, so it is taken off before the
            // Requiem and Big Wall steps.
            if (Has(unit, "reraise"))
                yield return Run(ctx, bc, unit.member.BattleRemoveStatus("reraise", unit, false, true),
                    $"{unit.UnitName}'s Reraise comes off");
        }

        // --- Finisher: Attack only, 30%, and every other action left alone ----------------
        int calc = -1;
        // The two front-row goblins by column; the rest make up the back line.
        var front = goblins.Where(g => g.Position.Row == 0).OrderBy(g => g.Position.Column).ToList();
        // At least two front-row goblins are needed, for the Shatter pair and to define the back
        // line.
        if (!ctx.Check(front.Count >= 2, "two goblins stand in the front row", front.Count.ToString()))
            yield break;
        // Everything not in the first two front slots; backLine[0] is the forced attacker, and
        // backLine[1] and backLine[2] are hit targets.
        var backLine = goblins.Where(g => g != front[0] && g != front[1]).ToList();
        var striker = backLine[0];

        // Rows are written directly. All party members go back, then the Warrior alone in front
        // gives Duelist its lone-row case.
        foreach (var u in players) u.Position.Row = 1;
        war.Position.Row = 0;
        // Duelist must give 1.35 for both physical and magic damage while alone; a value of 1
        // means no bonus.
        float loneLife = war.GetFinalStat("outgoingphysicaldamagepercent");
        float loneWind = war.GetFinalStat("outgoingmagicdamagepercent");
        // A second fighter close enough to share the row.
        thf.Position.Row = 0;
        // Thief joins the front row and stays there for the rest of the scenario, so Duelist reads
        // 1 from here on.
        float sharedLife = war.GetFinalStat("outgoingphysicaldamagepercent");
        ctx.Check(Mathf.Approximately(loneLife, 1.35f) && Mathf.Approximately(loneWind, 1.35f)
            && Mathf.Approximately(sharedLife, 1f),
            "Duelist: +35% damage alone in the row, none with a row mate",
            $"alone {loneLife}/{loneWind}, shared {sharedLife}");

        // The old HP is saved so the Finisher setup can be undone once the four readings are
        // taken.
        var doomed = backLine[1];
        var untouched = backLine[2];
        float doomedLifeBefore = doomed.CurrHP;
        // Twenty percent of max HP is under Finisher's 30% line, while untouched stays at full HP.
        doomed.CurrHP = doomed.MaxHP * 0.2f;
        // Baseline with no Attack in progress; with no bonus active the result must equal 100.
        yield return CalculateHit(war, doomed, 100);
        int noAttack = calc;

        // A temporary Attack is only opened and closed with its hooks; it never executes, so calc
        // reflects Finisher alone.
        var attack = ActionInstance.FromTemporaryAbility(db.GetAction("attack"), war);
        attack.SetTargets(new List<BattleUnit> { doomed });
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onPreExecute", attack), "the Warrior's Attack starts");
        // With the Attack open, Finisher must double the low target to 200 and leave the full-HP
        // one at 100.
        yield return CalculateHit(war, doomed, 100);
        int attackLow = calc;
        yield return CalculateHit(war, untouched, 100);
        int attackHigh = calc;
        // After onActionExecuted the bonus must be gone again, so afterAttack returns to 100.
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onActionExecuted", attack), "the Warrior's Attack ends");
        yield return CalculateHit(war, doomed, 100);
        int afterAttack = calc;
        doomed.CurrHP = doomedLifeBefore;

        ctx.Check(noAttack == 100 && attackLow == 200 && attackHigh == 100 && afterAttack == 100,
            "Finisher: the Attack deals double to a foe under 30% HP, and only the Attack",
            $"no Attack {noAttack}, Attack low {attackLow}, Attack high {attackHigh}, after {afterAttack}");

        // --- Shatter: the buffed foe takes twice, and its buff is gone --------------------
        var buffed = front[0];
        var bare = front[1];
        // A 10-turn Protect from the goblin on itself gives Shatter a buff to break.
        var protect = new StatusInstance(db.GetStatus("protect")) { RemainingTurns = 10 };
        yield return Run(ctx, bc, buffed.member.BattleApplyStatus(protect, buffed, buffed, true),
            "a front goblin gets Protect");
        // The other front goblin must carry no status whose category is buff, so it serves as the
        // bare comparison.
        ctx.Check(Has(buffed, "protect")
            && !bare.member.GetAllActiveStatuses().Any(s => s.Header.Json.category == "buff"),
            "one front goblin has a buff, the other none");
        float buffedLife = buffed.CurrHP;
        float bareLife = bare.CurrHP;
        // Crit chance is pushed far down under its own tag so a random crit can't skew the damage
        // ratio, and that tag is removed right after.
        war.AddBattleModifier("critchance", -1000f, StatModifierType.Flat, "harness_no_crit");
        yield return UseAction(ctx, bc, war, "shatter_strike", buffed);
        yield return UseAction(ctx, bc, war, "shatter_strike", bare);
        war.RemoveBattleModifier("critchance", StatModifierType.Flat, "harness_no_crit");
        float buffedGone = buffedLife - buffed.CurrHP;
        float bareGone = bareLife - bare.CurrHP;
        ctx.Check(!Has(buffed, "protect"), "Shatter breaks the target's buff before it swings");
        // Buffed damage must be about twice the bare damage, within 2 HP; for example, bare 30
        // accepts buffed 58 to 62.
        ctx.Check(bareGone > 0f && Mathf.Abs(buffedGone - 2f * bareGone) <= 2f,
            "Shatter: double damage when it broke a buff", $"buffed {buffedGone}, bare {bareGone}");

        // --- Second Wind ------------------------------------------------------------------
        war.CurrHP = Mathf.Ceil(war.MaxHP * 0.5f);
        float windHp = war.CurrHP;
        float windRp = war.Rp;
        yield return UseAction(ctx, bc, striker, "attack", war);
        // The heal must outweigh the hit and readiness must rise by at least 99.9, which allows
        // float error on the 100.
        ctx.Check(war.CurrHP > windHp && war.Rp >= windRp + 99.9f,
            "Second Wind: the first drop under half heals 25% of max HP and gives 100 readiness",
            $"HP {windHp} -> {war.CurrHP} of {war.MaxHP}, readiness {windRp} -> {war.Rp}");
        // Same setup again; now the hit must simply lower HP and readiness must not move.
        war.CurrHP = Mathf.Ceil(war.MaxHP * 0.5f);
        float windHp2 = war.CurrHP;
        float windRp2 = war.Rp;
        yield return UseAction(ctx, bc, striker, "attack", war);
        ctx.Check(war.CurrHP < windHp2 && Mathf.Approximately(war.Rp, windRp2),
            "Second Wind: only once a fight",
            $"HP {windHp2} -> {war.CurrHP}, readiness {windRp2} -> {war.Rp}");

        // --- Watchful ---------------------------------------------------------------------
        thf.CurrHP = Mathf.Ceil(thf.MaxHP * 0.5f);
        float watchRp = pri.Rp;
        yield return UseAction(ctx, bc, striker, "attack", thf);
        // Priest readiness must rise by exactly 50, within 0.01.
        ctx.Check(Mathf.Abs(pri.Rp - watchRp - 50f) < 0.01f,
            "Watchful: an ally dropping under half HP gives the Priest 50 readiness",
            $"{watchRp} -> {pri.Rp}, Thief HP {thf.CurrHP} of {thf.MaxHP}");
        // The baseline is re-read because the first trigger already changed it.
        watchRp = pri.Rp;
        yield return UseAction(ctx, bc, striker, "attack", thf);
        ctx.Check(Mathf.Approximately(pri.Rp, watchRp),
            "Watchful: another hit on an ally already under half gives nothing",
            $"{watchRp} -> {pri.Rp}");

        // --- Safeguard and Vanish ---------------------------------------------------------
        yield return UseAction(ctx, bc, pri, "safeguard", thf);
        // Turns reads RemainingTurns and gives 0 if the status is missing or expiring.
        ctx.Check(Turns(thf, "protect") == 10 && Turns(thf, "shell") == 10,
            "Safeguard: Protect and Shell for 10 turns",
            $"protect {Turns(thf, "protect")}, shell {Turns(thf, "shell")}");

        var vanish = thf.GetOrCreateActionInstance("vanish");
        // Base charge time must be 0 for the ability to count as instant.
        ctx.Check(Mathf.Approximately(LuaCombatRules.GetBaseChargeTime(vanish), 0f),
            "Vanish is instant", LuaCombatRules.GetBaseChargeTime(vanish).ToString());
        yield return UseAction(ctx, bc, thf, "vanish", thf);
        var vanished = Find(thf, "vanished");
        // Untargetable is shown as a battle variable hide_targeting on the vanished status; a
        // missing key or a false value fails the check.
        bool hidden = vanished != null
            && vanished.battleVariables.TryGetValue("hide_targeting", out var hideValue)
            && hideValue.CastToBool();
        ctx.Check(hidden, "Vanish: the Thief can't be targeted");
        // A crit chance of 100 or more from Sharpened makes the next hit a sure crit.
        ctx.Check(Has(thf, "sharpened") && thf.GetFinalStat("critchance") >= 100f,
            "Vanish: the next hit is a guaranteed crit (Sharpened)",
            $"crit chance {thf.GetFinalStat("critchance")}");

        // onTurnStart is fired by hand instead of waiting for the Thief's real turn; removal may
        // lag, so the wait allows up to 5 seconds.
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onTurnStart", thf), "the Thief's next turn opens");
        yield return ctx.WaitUntil(() => !Has(thf, "vanished"), 5f, "Vanished lifts");
        // Sharpened must outlast Vanished, since it is spent by a hit, not by the turn.
        ctx.Check(!Has(thf, "vanished") && Has(thf, "sharpened"),
            "Vanish wears off as the Thief's next turn opens; the sure crit waits for a hit");

        // --- Accomplice -------------------------------------------------------------------
        // A foe's crit gives nothing; an ally's crit and the Thief's own crit give 25.
        float cookA = thf.Rp;
        // The onCrit hook takes attacker, target and an amount; readiness is sampled after each
        // call to isolate each case.
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onCrit", wiz, backLine[1], 40),
            "the Wizard lands a crit");
        float cookB = thf.Rp;
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onCrit", thf, backLine[1], 40),
            "the Thief lands a crit");
        float cookC = thf.Rp;
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onCrit", backLine[1], thf, 40),
            "a goblin lands a crit");
        float cookD = thf.Rp;
        // Each step must add exactly 25 within 0.01; the goblin's crit must add nothing.
        ctx.Check(Mathf.Abs(cookB - cookA - 25f) < 0.01f
            && Mathf.Abs(cookC - cookB - 25f) < 0.01f
            && Mathf.Approximately(cookD, cookC),
            "Accomplice: +25 readiness for an ally's crit and the Thief's own, none for a foe's",
            $"{cookA} -> {cookB} -> {cookC} -> {cookD}");

        // --- Limit Break, by hand: the description shows it, and it runs out on its own ---
        float armsBefore = war.GetFinalStat("arms");
        float heartBefore = war.GetFinalStat("heart");
        float warMaxHp = war.MaxHP;
        // A null description becomes empty, so the check fails instead of throwing.
        string limitText = war.GetOrCreateActionInstance("limit_break").GetDescription() ?? "";
        ctx.Check(limitText.Contains($"+{Mathf.Floor(war.GetFinalStat("arms"))} Arms")
            && limitText.Contains($"+{Mathf.Floor(war.GetFinalStat("heart"))} Heart"),
            "Limit Break's text shows the stats it would add", limitText);

        yield return UseAction(ctx, bc, war, "limit_break", war);
        // The status lasts exactly 4 turns.
        ctx.Check(Turns(war, "limit_break") == 4, "Limit Break lasts 4 turns",
            Turns(war, "limit_break").ToString());
        // Arms and Heart must double exactly; max HP only needs to rise by more than half, since
        // it follows Heart.
        ctx.Check(Mathf.Approximately(war.GetFinalStat("arms"), 2f * armsBefore)
            && Mathf.Approximately(war.GetFinalStat("heart"), 2f * heartBefore)
            && war.MaxHP > warMaxHp * 1.5f,
            "Limit Break doubles the base stats (and max HP follows Heart)",
            $"arms {armsBefore} -> {war.GetFinalStat("arms")}, heart {heartBefore} -> "
            + $"{war.GetFinalStat("heart")}, max HP {warMaxHp} -> {war.MaxHP}");

        // HP is filled to the boosted maximum so that when the status ends, the clamp back to the
        // lower max is tested.
        war.CurrHP = war.MaxHP;
        // Four turn ends are fired by hand to run out the 4-turn status; the wait then allows up
        // to 5 seconds for removal.
        for (int turn = 0; turn < 4; turn++)
        {
            yield return Run(ctx, bc, LuaHookDispatcher.Run("onTurnEnd", war),
                $"the Warrior's turn {turn + 1} ends");
        }
        yield return ctx.WaitUntil(() => !Has(war, "limit_break"), 5f, "Limit Break runs out");
        // Stats must return to the pre-cast values, and current HP may be at most 0.01 over the
        // restored max.
        ctx.Check(Mathf.Approximately(war.GetFinalStat("arms"), armsBefore)
            && Mathf.Approximately(war.MaxHP, warMaxHp) && war.CurrHP <= war.MaxHP + 0.01f,
            "Limit Break ends after 4 turns: stats back, HP clamped to the max",
            $"arms {war.GetFinalStat("arms")}, max HP {war.MaxHP}, HP {war.CurrHP}");

        // --- Arcane Surge: more Fireball, magic damage up, physical untouched -------------
        var fireball = wiz.GetOrCreateActionInstance("fireball");
        ctx.Check(Mathf.Approximately(fireball.ModifiedCost(), 12f),
            "Arcane Surge: Fireball costs 12 MP instead of 8", fireball.ModifiedCost().ToString());
        // The Wizard is in row 1 with the Priest, and neither reading should include any row
        // bonus.
        ctx.Check(Mathf.Approximately(wiz.GetFinalStat("outgoingmagicdamagepercent"), 1.5f)
            && Mathf.Approximately(wiz.GetFinalStat("outgoingphysicaldamagepercent"), 1f),
            "Arcane Surge: +50% magic damage, physical untouched",
            $"magic {wiz.GetFinalStat("outgoingmagicdamagepercent")}, physical {wiz.GetFinalStat("outgoingphysicaldamagepercent")}");

        // --- Ignite: Fireball burns by Brains, the Attack commits no Burn -----------------
        int brains = Mathf.FloorToInt(wiz.GetFinalStat("brains"));
        var burned = backLine[1];
        // Stacks reads RemainingTurns of the status through Find, so an absent or expiring Burn
        // counts as 0.
        int burnBefore = Stacks(burned, "burn");
        yield return UseAction(ctx, bc, wiz, "fireball", burned);
        // Burn must rise by exactly Brains; for example Brains 9 and 0 stacks before must give 9.
        ctx.Check(Stacks(burned, "burn") == burnBefore + brains,
            "Ignite: Fireball stacks Burn equal to the Wizard's Brains",
            $"{burnBefore} -> {Stacks(burned, "burn")}, Brains {brains}");
        // A different goblin is used so Fireball's Burn can't blur the Attack reading.
        var struck = backLine[2];
        int struckBefore = Stacks(struck, "burn");
        yield return UseAction(ctx, bc, wiz, "attack", struck);
        ctx.Check(Stacks(struck, "burn") == struckBefore,
            "Ignite: an Attack adds no Burn", $"{struckBefore} -> {Stacks(struck, "burn")}");

        // --- Meteor: every foe still standing ---------------------------------------------
        var meteor = wiz.GetOrCreateActionInstance("wizard_meteor");
        // Cost is read with Arcane Surge in effect, so Meteor's 24 MP must read 36.
        ctx.Check(Mathf.Approximately(LuaCombatRules.GetBaseChargeTime(meteor), 400f)
            && Mathf.Approximately(meteor.ModifiedCost(), 36f),
            "Meteor: 400 to charge, 24 MP (36 with Arcane Surge)",
            $"charge {LuaCombatRules.GetBaseChargeTime(meteor)}, cost {meteor.ModifiedCost()}");
        // Only goblins alive now are targeted, and their HP and Burn are snapshotted for each
        // goblin before the cast.
        var alive = goblins.Where(g => g.IsAlive()).ToList();
        var hpBefore = alive.ToDictionary(g => g, g => g.CurrHP);
        var burnStart = alive.ToDictionary(g => g, g => Stacks(g, "burn"));
        yield return UseAction(ctx, bc, wiz, "wizard_meteor", alive);
        ctx.Check(alive.All(g => g.CurrHP < hpBefore[g]),
            "Meteor hits every foe",
            string.Join(", ", alive.Select(g => $"{g.UnitName} {hpBefore[g]} -> {g.CurrHP}")));
        // At least Brains more Burn on each goblin, so a goblin that already had Burn is still
        // counted.
        ctx.Check(alive.All(g => Stacks(g, "burn") >= burnStart[g] + brains),
            "Ignite: Meteor burns every foe it hits",
            string.Join(", ", alive.Select(g => $"{g.UnitName} {burnStart[g]} -> {Stacks(g, "burn")}")));

        // --- Requiem and the fallen, then the whole log -----------------------------------
        war.CurrHP = 1f;
        yield return UseAction(ctx, bc, striker, "attack", war);
        ctx.Check(!war.IsAlive(), "the Warrior falls", war.CurrHP.ToString());
        // A short real-time wait lets death triggers such as Requiem finish before statuses are
        // read.
        yield return ctx.Wait(0.5f);
        ctx.Check(Turns(pri, "protect") == 5 && Turns(pri, "shell") == 5
            && Turns(wiz, "protect") == 5 && Turns(wiz, "shell") == 5,
            "Requiem: the rest of the party gains Protect and Shell for 5 turns",
            $"Priest {Turns(pri, "protect")}/{Turns(pri, "shell")}, Wizard {Turns(wiz, "protect")}/{Turns(wiz, "shell")}");
        // Requiem adds to the turns left on an existing status instead of resetting them: 10 from
        // Safeguard plus 5 gives 15.
        ctx.Check(Turns(thf, "protect") == 15 && Turns(thf, "shell") == 15,
            "Requiem adds 5 turns to Safeguard's 10 (15)",
            $"Thief {Turns(thf, "protect")}/{Turns(thf, "shell")}");

        // Priest drops to 1 HP so Big Wall's heal can be measured from a known floor.
        pri.CurrHP = 1f;
        float priBefore = pri.CurrHP;
        float bigWallStart = Time.realtimeSinceStartup;
        // The fallen Warrior stays in the target list; the 60-second limit and the timing log
        // allow for a slow resolve.
        yield return UseAction(ctx, bc, pri, "big_wall", players, 60f);
        ctx.Log($"Big Wall took {Time.realtimeSinceStartup - bigWallStart:F1}s of real time to resolve");
        yield return ctx.Wait(0.3f);
        // Revived HP must be within 1 of half max rounded down.
        ctx.Check(war.IsAlive() && Mathf.Abs(war.CurrHP - Mathf.Floor(war.MaxHP * 0.5f)) <= 1f,
            "Big Wall revives the fallen Warrior at half his max HP",
            $"HP {war.CurrHP} of {war.MaxHP}");
        // Healing must be at least half max rounded down, less 1 for rounding.
        ctx.Check(pri.CurrHP >= priBefore + Mathf.Floor(pri.MaxHP * 0.5f) - 1f,
            "Big Wall heals the living for half their max HP",
            $"{priBefore} -> {pri.CurrHP} of {pri.MaxHP}");
        // Every player unit must carry each of the four statuses; the detail string lists the
        // turns left for each unit, or a dash.
        foreach (var id in new[] { "protect", "shell", "haste", "regenerate" })
        {
            ctx.Check(players.All(u => Has(u, id)), $"Big Wall gives everyone {id}",
                string.Join(", ", players.Select(u => $"{u.UnitName} " + (Has(u, id) ? Turns(u, id).ToString() : "-"))));
        }

        // Each passive that fired must show up in the combat log.
        var log = string.Join("\n", BattleLog.Entries.Select(e => string.Format("{0,6} {1,-9} {2}{3}",
            BattleLog.Seconds(e.Time), e.Kind, new string(' ', 2 * e.Depth), Plain(e.Text))));
        // Each name must appear somewhere in the joined log text.
        foreach (var needed in new[] { "Second Wind", "Watchful", "Accomplice", "Requiem" })
        {
            ctx.Check(log.Contains(needed), $"the combat log shows {needed} triggering");
        }
        ctx.Log("combat log:\n" + log);
        yield return ctx.Screenshot("sigils_a_battle");

        // The damage a hit of the given size from one unit on another works out to.
        IEnumerator CalculateHit(BattleUnit from, BattleUnit to, int damage)
        {
            calc = -1;
            // CalculateDamage reports its result through the callback, and Run waits for it to
            // finish.
            yield return Run(ctx, bc,
                LuaHookDispatcher.CalculateDamage(BattleUnitLua.For(from), BattleUnitLua.For(to),
                    damage, true, (int d) => calc = d),
                $"a {damage}-damage hit from {from.UnitName} on {to.UnitName} is worked out");
        }
    }

    /// <summary>
    /// Ids checked at load time for a passive and its script Table.
    /// </summary>
    private static readonly string[] NewPassives =
        { "warrior_second_wind", "finisher", "duelist", "watchful", "requiem",
          "accomplice", "arcane_surge", "ignite" };
    /// <summary>
    /// Ids checked at load time for an ability and its script Table.
    /// </summary>
    private static readonly string[] NewActives =
        { "shatter_strike", "limit_break", "big_wall", "safeguard", "vanish", "wizard_meteor" };
    /// <summary>
    /// Statuses only need to load; "limit_break" is used both as an ability id and as a status id.
    /// </summary>
    private static readonly string[] NewStatuses = { "limit_break", "vanished" };

    /// <summary>
    /// Single-target form; wraps the target in an array for the main overload.
    /// </summary>
    private static IEnumerator UseAction(HarnessContext ctx, BattleController bc, BattleUnit caster,
        string actionId, BattleUnit target, float seconds = 10f)
        => UseAction(ctx, bc, caster, actionId, new[] { target }, seconds);

    /// <summary>
    /// Runs an ability outside the normal turn flow, so stunned goblins and any party member can
    /// act on demand.
    /// </summary>
    private static IEnumerator UseAction(HarnessContext ctx, BattleController bc, BattleUnit caster,
        string actionId, IEnumerable<BattleUnit> targets, float seconds = 10f)
    {
        // A temporary instance is built for the caster, so the caster's own ability list and
        // cooldown state are not used.
        var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        // Marked immediate before targets are set and the routine runs.
        action.IsImmediate = true;
        action.SetTargets(targets.ToList());
        yield return Run(ctx, bc, Routine(),
            $"{caster.UnitName} uses {actionId}", seconds);

        // Hooks run in the normal order: precharge, onPreExecute, execute, onActionExecuted.
        // Passives tied to the start or end of an action, such as Finisher, only see that window.
        IEnumerator Routine()
        {
            yield return bc.PrechargeAction(action);
            yield return LuaHookDispatcher.Run("onPreExecute", action);
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action);
            yield return LuaHookDispatcher.Run("onActionExecuted", action);
        }
    }

    /// <summary>
    /// Each nested enumerator yielded inside a Unity coroutine runs to completion before the next
    /// line.
    /// </summary>
    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine,
        string name, float seconds = 10f)
    {
        // Runs the routine on the battle controller and waits until it is done.
        bool done = false;
        // Wrapper that flips done only after the whole routine, including nested yields, has
        // finished.
        IEnumerator Tracked()
        {
            yield return routine;
            done = true;
        }
        // Started on the battle controller, so the routine runs under that object's coroutine
        // runner while this harness coroutine polls done.
        bc.StartCoroutine(Tracked());
        // WaitUntil is given the time limit and the step name to report if done does not turn true
        // in time.
        yield return ctx.WaitUntil(() => done, seconds, name);
    }

    /// <summary>
    /// Expiring statuses are ignored, so a status marked to end no longer counts as present.
    /// </summary>
    private static bool Has(BattleUnit u, string status) => u.member.GetAllActiveStatuses()
        .Any(s => s.Header.Json.id == status && !s.IsExpiring);

    /// <summary>
    /// Gives the first live match, or null, which Turns and Stacks turn into 0.
    /// </summary>
    private static StatusInstance Find(BattleUnit u, string status) => u.member.GetAllActiveStatuses()
        .FirstOrDefault(s => s.Header.Json.id == status && !s.IsExpiring);

    private static int Turns(BattleUnit u, string status) => Find(u, status)?.RemainingTurns ?? 0;

    private static int Stacks(BattleUnit u, string status) => Find(u, status)?.RemainingTurns ?? 0;

    /// <summary>
    /// Null lists count as 0, so a job without passives or actives still gives a total.
    /// </summary>
    private static int SigilCount(JobJson job) => (job.passives?.Count ?? 0) + (job.actives?.Count ?? 0);

    /// <summary>
    /// An id passes if it is in either list; an empty id array passes.
    /// </summary>
    private static bool HasAll(JobJson job, string[] ids) => ids.All(i =>
        (job.passives?.Contains(i) ?? false) || (job.actives?.Contains(i) ?? false));

    /// <summary>
    /// Non-greedy match removes each tag on its own, so "&lt;b&gt;Watchful&lt;/b&gt;" becomes
    /// "Watchful".
    /// </summary>
    private static string Plain(string text) => Regex.Replace(text, "<.*?>", string.Empty);
}
