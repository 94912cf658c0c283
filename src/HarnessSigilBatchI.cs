/*
 * Runs one long coroutine scenario against a live game and records each expectation through
 * ctx.Check. It starts a seeded run, checks that a set of passives, actions and a status load with
 * their scripts and sit on their jobs, then rebuilds a four-member party. It then walks the rest
 * site, the field Items menu and a six-goblin battle in turn. Helpers at the bottom step through
 * the rest site screen, snapshot and compare the six core base stats, and fire actions through
 * precharge, the pre-execute hook, the executor and the post-execute hook. Every battle coroutine
 * runs on the battle controller with a timeout. Sections depend on order: stat snapshots come
 * before each use, goblins are stunned before spells, and toggled passives are restored before
 * later sections read damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Map;
using TMPro;
using UnityEngine;

/// <summary>
/// End-to-end checks for a batch of sigils: Asceticism at the rest site, Living off the Land
/// with Potions, Empty Mind, Spell Slots, Maelstrom, Proxy and Big Picture, Focus and Limit
/// Break cast at an ally, and Confuse and what a confused unit does with its turn.
/// </summary>
public static class HarnessSigilBatchI
{
    /// <summary>
    /// The same seed string goes to StartNewRun on every run of this scenario.
    /// </summary>
    const string Seed = "harness-seed-1";
    /// <summary>
    /// This one item id is used for the inventory add, the Items list lookup, PotionCount and the
    /// in-battle consumable action.
    /// </summary>
    const string Potion = "consumable:potion";
    /// <summary>
    /// The six base stats that Snapshot, StatsAre and Describe cover. Describe prints them in this
    /// order; StatsAre does not depend on the order.
    /// </summary>
    static readonly string[] CoreStats = { "arms", "bones", "brains", "feet", "heart", "lungs" };

    /// <summary>
    /// Sections are gated on ctx.Passed or Broke, so a failed step ends the scenario instead of
    /// running later checks against a broken state.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // StartNewRun is yielded as a nested coroutine, so nothing below runs until the new run is
        // up or has failed.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // This is set on the shared settings instance and is not put back at the end of the
        // scenario.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // --- the scripts load -------------------------------------------------
        var db = GameDatabase.Instance;
        // The null-conditional means an unknown id gives a failed check instead of an exception.
        foreach (var id in new[] {"proxy", "spell_slots", "empty_mind", "asceticism", "living_off_the_land"})
            ctx.Check(db.GetPassive(id)?.Table != null, $"passive {id} loads with its script");
        foreach (var id in new[] {"maelstrom", "confuse"})
            ctx.Check(db.GetAction(id)?.Table != null, $"action {id} loads with its script");
        var confusedSO = db.GetStatus("confused");
        // The ?. on Table short-circuits the whole condition, so Json is only read when the status
        // was found.
        ctx.Check(confusedSO?.Table != null && confusedSO.Json.category == "debuff"
            && confusedSO.Json.isCrowdControl && confusedSO.Json.usesDiminishingReturns,
            "Confused loads: a crowd-control debuff with diminishing returns");
        var mael = db.GetAction("maelstrom");
        ctx.Check(mael != null && mael.Type == ActionType.Spell && mael.Json.oncePerBattle
            && mael.Targeting == TargetingRule.Enemies, "Maelstrom is a once-per-battle Spell at every foe");
        var conf = db.GetAction("confuse");
        ctx.Check(conf != null && conf.Type == ActionType.Spell && conf.Targeting == TargetingRule.Any,
            "Confuse is a Spell at any one unit");
        var wizJ = db.Get<JobJson>("wizard");
        var witchJ = db.Get<JobJson>("witch");
        var monkJ = db.Get<JobJson>("monk");
        var rangerJ = db.Get<JobJson>("ranger");
        // All seven job memberships go into one check, so its failure does not say which sigil is
        // misplaced.
        ctx.Check(wizJ.actives.Contains("maelstrom") && wizJ.passives.Contains("proxy") && wizJ.passives.Contains("spell_slots")
            && witchJ.actives.Contains("confuse") && monkJ.passives.Contains("empty_mind") && monkJ.passives.Contains("asceticism")
            && rangerJ.passives.Contains("living_off_the_land"), "each sits on its job");

        // === Asceticism at the rest site =======================================
        if (!ctx.Passed) yield break;
        // The expedition's party is replaced wholesale by a simulated one; everything below works
        // on this new party.
        var exp = ExpeditionState.Instance;
        exp.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        // Roles are taken by index from this list, so the party must have at least four members.
        var roster = exp.party.PartyMembers.ToList();
        foreach (var m in roster)
        {
            // Every equipment slot is emptied, all passives are dropped and any personality is
            // switched off. Only what the scenario grants below is then in play.
            m.Mainhand = m.Offhand = m.Chest = m.Helmet = m.RelicA = m.RelicB = null;
            m.AllKnownPassives.Clear();
            if (m.Personality != null) m.Personality.isActive = false;
            // Every member gets the same Heart and Lungs before the role-specific setup.
            m.SetBaseStat("heart", 30); m.SetBaseStat("lungs", 20);
        }
        // The four roles are fixed by roster order: Wizard, Spell Slots holder, Hunter and Monk.
        var wizM = roster[0]; var sumM = roster[1]; var hunM = roster[2]; var monkM = roster[3];
        // The Wizard holds both Proxy and Asceticism. Relearn later replaces its whole passive
        // set, so Asceticism is gone from the Wizard after the Big Picture section.
        wizM.LearnPassive("proxy"); wizM.LearnPassive("asceticism"); wizM.LearnActive("mana_shield");
        // This base Brains feeds the Maelstrom expectation in bonus(), which reads the Wizard's
        // final Brains.
        wizM.SetBaseStat("brains", 10);
        sumM.LearnPassive("spell_slots"); sumM.LearnActive("fireball");
        hunM.LearnPassive("living_off_the_land"); hunM.LearnActive("confuse");
        // This leaves the Hunter at Arms 12, Bones 7, Brains 12, Feet 7, Heart 30 and Lungs 20.
        // Bones and Feet tie lowest at 7, which the first Potion check expects to break toward
        // Bones. After Bones goes to 8, Feet alone is lowest, as the battle Potion check expects.
        foreach (var (stat, v) in new[]{("arms",12f),("bones",7f),("brains",12f),("feet",7f)}) hunM.SetBaseStat(stat, v);
        monkM.LearnPassive("empty_mind"); monkM.LearnPassive("asceticism");
        // Toggles is a static field declared further down. It is already initialised when the type
        // is first used, so it can be read here.
        foreach (var p in Toggles) monkM.LearnPassive(p);
        // HP and MP are filled after the stat changes, so they match the new final maximums.
        foreach (var m in roster) { m.CurrHP = m.GetFinalStat("maxhp"); m.CurrMP = m.GetFinalStat("maxmp"); }
        // Only these two members hold Asceticism for the rest site checks.
        var holders = new[] { wizM, monkM };
        // Arms and Feet are snapshotted once per member and never retaken. Every later gainedOnly
        // call therefore measures the total gain since this point.
        var before = roster.ToDictionary(m => m, m => (arms: m.GetBaseStat("arms"), feet: m.GetBaseStat("feet")));
        // This is true only if each holder's Arms and Feet are exactly gain above the snapshot and
        // every other member's are unchanged. For example, after one skipped rest gainedOnly(1f)
        // wants the Wizard and Monk at +1 and the other two at +0.
        bool gainedOnly(float gain) => roster.All(m =>
        {
            float raised = holders.Contains(m) ? gain : 0f;
            return Mathf.Approximately(m.GetBaseStat("arms"), before[m].arms + raised)
                && Mathf.Approximately(m.GetBaseStat("feet"), before[m].feet + raised);
        });
        // This builds the failure detail: each member's Arms and Feet, from snapshot to now.
        string armsAndFeet() => string.Join("; ", roster.Select(m =>
            $"{m.Name} Arms {before[m].arms}->{m.GetBaseStat("arms")} Feet {before[m].feet}->{m.GetBaseStat("feet")}"));
        // A screen text counts only if it names Arms, Feet and both holders.
        bool namesHolders(string t) => t.Contains("Arms") && t.Contains("Feet") && t.Contains(wizM.Name) && t.Contains(monkM.Name);

        // This collects the text of each rest site page that FinishRestSite passes through.
        var seen = new List<string>();
        // The first visit takes the rest option, and no holder should gain anything.
        yield return ShowRestSite(ctx);
        if (!ctx.Passed) yield break;
        yield return PickOption(ctx, "Rest here");
        // Broke looks only at the latest recorded step, which here is PickOption's wait for the
        // option.
        if (Broke(ctx)) yield break;
        yield return FinishRestSite(ctx, seen);
        if (!ctx.Passed) yield break;
        ctx.Log("rested: " + string.Join(" || ", seen));
        // After resting, both holders should still match the snapshot.
        ctx.Check(gainedOnly(0f), "Asceticism: resting at the rest site gains nothing", armsAndFeet());

        // seen is emptied so this visit's texts are judged on their own.
        seen.Clear();
        yield return ShowRestSite(ctx);
        if (!ctx.Passed) yield break;
        yield return PickOption(ctx, "Continue on without resting");
        if (Broke(ctx)) yield break;
        yield return FinishRestSite(ctx, seen);
        if (!ctx.Passed) yield break;
        ctx.Log("moved on: " + string.Join(" || ", seen));
        // The snapshot is unchanged, so a gain of 1 is measured from before the first visit.
        ctx.Check(gainedOnly(1f), "leaving without resting: each holder +1 base Arms and +1 base Feet, nobody else", armsAndFeet());
        ctx.Check(seen.Any(namesHolders),
            "and the rest site says so, by name", string.Join(" || ", seen));

        // Meditation is only tried when the shard is offered and its key item isn't held yet;
        // otherwise the run just logs that the check was skipped.
        if (Rift.ShardsOffered(exp) && !exp.HasKeyItem("crystal_water"))
        {
            seen.Clear();
            yield return ShowRestSite(ctx);
            if (!ctx.Passed) yield break;
            yield return PickOption(ctx, "Meditate");
            if (Broke(ctx)) yield break;
            yield return FinishRestSite(ctx, seen);
            if (!ctx.Passed) yield break;
            ctx.Log("meditated: " + string.Join(" || ", seen));
            // This is two skipped rests since the snapshot, so each holder should be 2 above it:
            // for example Arms 5 becomes 7.
            ctx.Check(exp.HasKeyItem("crystal_water") && gainedOnly(2f),
                "meditating for the Water Shard is no rest either: +1 more each", armsAndFeet());
        }
        else
            ctx.Log("the Water Shard isn't on offer: meditating not checked");

        // === Living off the Land: a Potion from Items ===========================
        hunM.CurrHP = 1f; monkM.CurrHP = 1f;
        // Three Potions are added. Two are used from Items, and UseFromItems checks that the total
        // count falls by one each time.
        exp.Inventory.Add(Potion, 3);
        // Both snapshots are taken before any Potion, and StatsAre compares against them below.
        var hunBefore = Snapshot(hunM);
        var monkBefore = Snapshot(monkM);
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        // failOnTimeout ends the scenario at the next ctx.Passed gate if the menu never opens.
        yield return ctx.WaitUntil(() => HarnessFlows.FieldMenuOpen(), 5f, "the menu key opens the field menu", failOnTimeout: true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        var menu = FieldMenu.Instance;
        // The Items button is clicked rather than reached by keys; the state check below confirms
        // it took effect.
        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Items"));
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Items, 3f, "ITEMS opens Items", failOnTimeout: true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);

        yield return UseFromItems(ctx, menu, hunM);
        if (!ctx.Passed) yield break;
        // Bones and Feet tie at 7, and only Bones should move, to 8. The other five stats must be
        // unchanged.
        ctx.Check(StatsAre(hunM, hunBefore, "bones"), "Living off the Land: a Potion from Items raises the holder's lowest base stat; Bones and Feet tie at 7, Bones comes first", Describe(hunM, hunBefore));
        yield return UseFromItems(ctx, menu, monkM);
        if (!ctx.Passed) yield break;
        // The Monk lacks Living off the Land, so all six of its base stats should match the
        // snapshot.
        ctx.Check(StatsAre(monkM, monkBefore, null), "one used on a member without it raises nothing", Describe(monkM, monkBefore));

        // close the field menu
        yield return ctx.Screenshot("sigils_i_items");
        // Cancel is pressed up to eight times, stopping as soon as the menu reports closed. The
        // check below records whether it closed.
        for (int tries = 0; tries < 8 && HarnessFlows.FieldMenuOpen(); tries++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "the field menu closes");
        if (!ctx.Passed) yield break;

        // HP and MP are refilled before the fight, since the Potion section left two members at 1
        // HP.
        foreach (var m in roster) { m.CurrHP = m.GetFinalStat("maxhp"); m.CurrMP = m.GetFinalStat("maxmp"); }
        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;
        // The battle checks start on a player turn.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        // First throws if a member has no player unit, which would stop the coroutine.
        BattleUnit UnitFor(PartyMember member) => bc.playerUnits.Cast<BattleUnit>().First(u => u.member == member);
        var wizU = UnitFor(wizM);
        var slotsU = UnitFor(sumM);
        var hunU = UnitFor(hunM);
        var monkU = UnitFor(monkM);
        // Only living goblins are taken. The checks below index this list by position, so its
        // order fixes which goblin is probe, Fireball target, and so on.
        var goblins = bc.enemyUnits.Where(e => e.IsAlive()).Cast<BattleUnit>().ToList();
        if (!ctx.Check(goblins.Count == 6, "six goblins", goblins.Count.ToString())) yield break;

        // Each goblin gets flat battle modifiers on max HP, both evades and both charge speeds. It
        // is also put at full HP with no barrier and stunned, so later hits show up as plain HP
        // loss.
        foreach (var g in goblins)
        {
            // The huge max-HP modifier keeps goblins alive through repeated Maelstroms and
            // Fireballs.
            g.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            g.AddBattleModifier("physicalevade", -1000f, StatModifierType.Flat, "harness");
            g.AddBattleModifier("magicevade", -1000f, StatModifierType.Flat, "harness");
            g.AddBattleModifier("skillchargespeed", -1000f, StatModifierType.Flat, "harness");
            g.AddBattleModifier("spellchargespeed", -1000f, StatModifierType.Flat, "harness");
            // CurrHP is set after the max-HP modifier, so it takes the raised maximum.
            g.CurrHP = g.MaxHP;
            g.barrier = 0f;
            // The stun is applied through the battle controller so it goes through the normal
            // status path.
            yield return Stun(ctx, bc, g);
            if (Broke(ctx)) yield break;
            // Any charge the goblin had started is dropped after the stun.
            g.PendingCharge = null;
        }

        // === Empty Mind: only what is active counts ==========================
        var phys0 = monkU.GetFinalStat("outgoingphysicaldamagepercent");
        var mag0 = monkU.GetFinalStat("outgoingmagicdamagepercent");
        float physical() => monkU.GetFinalStat("outgoingphysicaldamagepercent");
        float magic() => monkU.GetFinalStat("outgoingmagicdamagepercent");
        string damage() => $"physical {physical():0.###}, magic {magic():0.###} (from {phys0:0.###}, {mag0:0.###})";
        // Both physical and magic must rise by the same amount, within 0.001. For example, if the
        // baseline were 1.0, raisedBy(0.2f) wants 1.2 for each.
        bool raisedBy(float by) => Mathf.Abs(physical() - phys0 - by) < 0.001f && Mathf.Abs(magic() - mag0 - by) < 0.001f;
        // Switching two of the three toggles off is expected to add 0.2.
        monkM.AllKnownPassives[Toggles[0]].isActive = false;
        monkM.AllKnownPassives[Toggles[1]].isActive = false;
        ctx.Check(raisedBy(0.2f),
            "Empty Mind: two passives switched off, +20% damage dealt, physical and magic", damage());
        monkM.AllKnownPassives[Toggles[2]].isActive = false;
        ctx.Check(raisedBy(0.3f), "three switched off, +30%", damage());
        // With Empty Mind itself off, the raise should drop back to zero even though three
        // passives are still off.
        monkM.AllKnownPassives["empty_mind"].isActive = false;
        ctx.Check(raisedBy(0f), "with Empty Mind itself switched off, nothing", damage());
        // All four are switched back on so later damage readings are not skewed.
        foreach (var p in Toggles.Append("empty_mind")) monkM.AllKnownPassives[p].isActive = true;
        ctx.Check(raisedBy(0f), "all back on: +0%", damage());

        // === Spell Slots: no MP at all ========================================
        ctx.Check(Mathf.Approximately(slotsU.GetFinalStat("maxmp"), 0) && slotsU.CurrMP <= 0,
            "Spell Slots: no MP", $"max {slotsU.GetFinalStat("maxmp")}, now {slotsU.CurrMP}");
        // cost is the full cost from GetCost, and ModifiedCost is read before each cast to see the
        // slot discount.
        var fire = slotsU.GetOrCreateActionInstance("fireball");
        var cost = fire.GetCost();
        var costs = new List<float>();
        // Three counted casts are made, each recording ModifiedCost first. After the first one, a
        // second Fireball in the same turn acts as the echo.
        for (int i = 0; i < 3; i++)
        {
            costs.Add(fire.ModifiedCost());
            // Only these non-immediate casts are meant to use a slot. The echo below goes through
            // Exec with its default immediate flag.
            yield return Exec(ctx, bc, slotsU, "fireball", goblins[5], immediate: false);
            if (Broke(ctx)) yield break;
            if (i == 0)
            {
                // a second of the same spell in one turn is an echo
                yield return Exec(ctx, bc, slotsU, "fireball", goblins[5]);
                if (Broke(ctx)) yield break;
            }
        }
        // The fourth reading comes after the three counted casts.
        costs.Add(fire.ModifiedCost());
        // This expects something like 0, 0, 0 and then the full cost: the first three at or below
        // zero, the fourth equal to cost.
        ctx.Check(cost > 0 && costs.Take(3).All(c => c <= 0) && Mathf.Approximately(costs[3], cost),
            "Spell Slots: the first 3 Spells cost nothing (an echo between them used no slot), the 4th its full cost",
            $"{string.Join(", ", costs)} (full {cost})");
        // The Spell Slots member has zero max MP, so paying the fourth Fireball's full cost should
        // be refused.
        ctx.Check(!LuaPassiveHooks.CanPayCost(slotsU, fire, fire.CostType(), fire.ModifiedCost()),
            "and with no MP the 4th can't be paid");

        // === Maelstrom counts the whole field =================================
        var probe = goblins[0];
        var losses = new List<float>();
        var counts = new List<int>();
        // This counts statuses on every living, non-removed unit of both sides whose category is
        // buff or debuff and that is neither expiring nor at zero remaining turns.
        int onField() => bc.playerUnits.Cast<BattleUnit>().Concat(bc.enemyUnits)
            .Where(u => u.IsAlive() && !u.IsRemovedFromBattle)
            .Sum(u => u.member.AllStatuses.Values.Count(s => !s.IsExpiring && s.RemainingTurns != 0
                && (s.Header.Json.category == "buff" || s.Header.Json.category == "debuff")));
        // The expected loss is max(1, Brains × n × the Wizard's outgoing magic percent × the
        // probe's incoming magic percent − the probe's resistance). For example, Brains 10, n 6,
        // both percents 1 and resistance 0 gives 60.
        float bonus(int n) => Mathf.Max(1f, wizU.GetFinalStat("brains") * n * wizU.GetFinalStat("outgoingmagicdamagepercent")
            * probe.GetFinalStat("incomingmagicdamagepercent") - probe.GetFinalStat("resistance"));
        // Two casts are made. Before the second, one buff on the Monk and one debuff on a goblin
        // are added, so the count should go up by two.
        for (int cast = 0; cast < 2; cast++)
        {
            if (cast == 1)
            {
                // The Wizard is passed as the applier for both statuses.
                yield return Apply(ctx, bc, "protect", monkU, wizU, turns: 3);
                yield return Apply(ctx, bc, "weaken", goblins[1], wizU, turns: 3);
                if (Broke(ctx)) yield break;
            }
            // The count is taken right before the cast, so it matches what Maelstrom sees.
            counts.Add(onField());
            // Barriers are cleared so each loss is HP only.
            foreach (var g in goblins) g.barrier = 0f;
            var hpBefore = goblins.ToDictionary(g => g, g => g.CurrHP);
            // Only goblins still alive are targeted; the hit check below then covers all six.
            yield return Exec(ctx, bc, wizU, "maelstrom", goblins.Where(g => g.IsAlive()).ToList());
            if (Broke(ctx)) yield break;
            yield return ctx.Wait(0.3f);
            losses.Add(hpBefore[probe] - probe.CurrHP);
            ctx.Check(goblins.All(g => g.CurrHP < hpBefore[g]), $"Maelstrom #{cast + 1} hits every goblin",
                string.Join(", ", goblins.Select(g => $"{hpBefore[g] - g.CurrHP}")));
        }

        // A tolerance of 1 HP allows for rounding between the formula and the game's damage.
        ctx.Check(counts[0] > 0 && Mathf.Abs(losses[0] - bonus(counts[0])) <= 1f,
            "Maelstrom: a foe takes the Wizard's Brains for each buff and debuff on the field",
            $"{counts[0]} on the field, {losses[0]} lost (want {bonus(counts[0])})");
        // The second count must be exactly two more, and the loss must follow bonus() with the new
        // count.
        ctx.Check(counts[1] == counts[0] + 2 && Mathf.Abs(losses[1] - bonus(counts[1])) <= 1f,
            "two more on the field, both sides, two Brains' more",
            $"{counts[1]} on the field, {losses[1]} lost (want {bonus(counts[1])})");

        // === Using a Potion on a unit in battle ===============================
        var potion = db.GetHeader<ConsumableJson, ConsumableHeader>(Potion);
        // The Hunter is snapshotted again after its Items Potion raised Bones to 8.
        var holderBefore = Snapshot(hunM);
        monkBefore = Snapshot(monkM);
        // UseInBattle aims the Potion at the user itself.
        yield return UseInBattle(ctx, bc, potion, hunU);
        if (Broke(ctx)) yield break;
        // With Bones now 8, Feet at 7 is the lowest, so only Feet should go up by one.
        ctx.Check(StatsAre(hunM, holderBefore, "feet"), "in a fight the holder's own Potion raises Feet, now its lowest", Describe(hunM, holderBefore));
        holderBefore = Snapshot(hunM);
        yield return UseInBattle(ctx, bc, potion, monkU);
        if (Broke(ctx)) yield break;
        // The Monk drinks here; neither the Hunter nor the Monk should change from their
        // snapshots.
        ctx.Check(StatsAre(hunM, holderBefore, null) && StatsAre(monkM, monkBefore, null),
            "another member's Potion raises nothing of its", Describe(hunM, holderBefore));

        // === Proxy =============================================================
        var mana = wizU.GetOrCreateActionInstance("mana_shield");
        // Targeting runs the modifyTargeting hook on the unit's own Mana Shield instance, and the
        // result is read from its Targeting.
        yield return Targeting(ctx, bc, wizU, mana);
        ctx.Check(mana.Targeting == TargetingRule.Ally, "Proxy: Mana Shield (Self) can target any ally", mana.Targeting.ToString());
        // Defend is built fresh from the ability, not taken from the unit's instances.
        var defend = ActionInstance.FromAbility(db.GetAction("defend"), wizU);
        yield return Targeting(ctx, bc, wizU, defend);
        ctx.Check(defend.Targeting == TargetingRule.Self, "Defend (a command) stays the Wizard's own", defend.Targeting.ToString());
        // Big Picture, whichever way round they were learned
        var orders = new[] { new[] { "proxy", "big_picture" }, new[] { "big_picture", "proxy" } };
        // Both learn orders are tried, so the result must not depend on which passive was learned
        // first.
        for (int o = 0; o < orders.Length; o++)
        {
            var order = orders[o];
            // Relearn clears all known passives before learning the given ones.
            HarnessSigilBatchI.Relearn(wizM, order);
            yield return Targeting(ctx, bc, wizU, mana);
            ctx.Check(mana.Targeting == TargetingRule.OptionalAlly,
                $"with Big Picture ({order[0]} learned first) the Self Spell can take the whole side", mana.Targeting.ToString());
        }
        // a Self Skill still gets one ally: Big Picture is for Spells
        var vanish = ActionInstance.FromAbility(db.GetAction("vanish"), wizU);
        yield return Targeting(ctx, bc, wizU, vanish);
        ctx.Check(vanish.Targeting == TargetingRule.Ally, "a Self Skill (Vanish) still gets one ally: Big Picture is for Spells", vanish.Targeting.ToString());
        // The Wizard is back to Proxy alone for the Mana Shield section.
        HarnessSigilBatchI.Relearn(wizM, new[] { "proxy" });

        // === Mana Shield onto the Monk ========================================
        yield return DefUntil(ctx, bc, () => HarnessFlows.IsPlayerTurn() && bc.currentUnit == wizU, 120f, "the Wizard's turn");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.4f);
        // The Wizard is filled to max MP, and that MP is the barrier the Monk is expected to get.
        wizU.CurrMP = wizU.MaxMP;
        var manaCost = wizU.CurrMP;
        wizU.barrier = 0f; monkU.barrier = 0f;
        // This goes through the real selection UI instead of Exec, so the targeter itself is
        // exercised.
        bc.BeginActionSelection("mana_shield");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Proxy: Mana Shield asks for a target", failOnTimeout: true);
        if (Broke(ctx)) yield break;
        // Both the Monk and the Wizard must be valid hover targets under the Ally rule.
        ctx.Check(bc.currentAction.Targeting == TargetingRule.Ally
            && bc.IsValidHoverTarget(monkU, TargetingRule.Ally) && bc.IsValidHoverTarget(wizU, TargetingRule.Ally),
            "any ally, the Wizard included", bc.currentAction.Targeting.ToString());
        // The Monk is confirmed as target, and the wait below polls until its barrier rises.
        bc.ConfirmSelectedTarget(monkU);
        yield return ctx.WaitUntil(() => monkU.barrier > 0, 5f, "the barrier lands on the Monk", failOnTimeout: true);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.5f);
        // The Monk's barrier must equal the MP snapshot, and the Wizard must have none.
        ctx.Check(Mathf.Approximately(monkU.barrier, manaCost) && wizU.barrier <= 0,
            "Mana Shield shields the ally for the Wizard's MP, and not the Wizard",
            $"Monk {monkU.barrier} (want {manaCost}), Wizard {wizU.barrier}");

        // === Focus and Limit Break onto an ally ==============================
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // Both crit chances are taken before Focus, so only the Monk should end up 20 higher.
        var monkCrit0 = monkU.GetFinalStat("critchance");
        var wizCrit0 = wizU.GetFinalStat("critchance");
        yield return Exec(ctx, bc, wizU, "focus", monkU);
        if (Broke(ctx)) yield break;
        ctx.Check(Mathf.Approximately(monkU.GetFinalStat("critchance"), monkCrit0 + 20) && Mathf.Approximately(wizU.GetFinalStat("critchance"), wizCrit0),
            "Focus cast at an ally raises its crit chance by 20, not the caster's",
            $"Monk {monkCrit0} -> {monkU.GetFinalStat("critchance")}, Wizard {wizCrit0} -> {wizU.GetFinalStat("critchance")}");
        yield return Exec(ctx, bc, wizU, "limit_break", slotsU);
        if (Broke(ctx)) yield break;
        // Limit Break should be on the Spell Slots member and not on the Wizard.
        ctx.Check(slotsU.member.HasStatus("limit_break") && !wizU.member.HasStatus("limit_break"),
            "Limit Break cast at an ally lands on it", $"{Statuses(slotsU)} / {Statuses(wizU)}");
        yield return Exec(ctx, bc, wizU, "tailwind", hunU);
        if (Broke(ctx)) yield break;
        // Tailwind is checked through the haste status it leaves on the Hunter.
        ctx.Check(hunU.member.HasStatus("haste") && !wizU.member.HasStatus("haste"),
            "a stolen monster Spell (Tailwind) cast at an ally lands on it", $"{Statuses(hunU)} / {Statuses(wizU)}");

        // === Confuse: it turns whatever the victim is charging, and changes its mind ===
        var g0 = goblins[2];
        var g1 = goblins[3];
        foreach (var g in new[] { g0, g1 })
        {
            // The stun is removed through the member's battle status path and run on the
            // controller.
            yield return Run(ctx, bc, g.member.BattleRemoveStatus("stun_nondiminishing", g, false, true, StatusEndReason.Removed),
                $"{g.UnitName} is let out of its stun");
            if (Broke(ctx)) yield break;
        }

        // Force keeps the action instance, so later checks can compare it by identity with
        // PendingCharge.
        var g0Attack = Force(bc, g0, "attack", wizU);
        yield return Exec(ctx, bc, hunU, "confuse", g0);
        if (Broke(ctx)) yield break;
        ctx.Check(g0.member.HasStatus("confused"), "Confuse lands on a goblin", Statuses(g0));
        // The same instance must still be pending, now with one target: a unit on the goblins'
        // side other than g0 itself.
        ctx.Check(g0.PendingCharge == g0Attack && g0Attack.targets.Count == 1 && g0Attack.targets[0].IsEnemy
            && g0Attack.targets[0] != g0, "its Attack charging at the Wizard turns on another goblin, intent and all",
            $"{Names(g0Attack.targets)}; still pending {g0.PendingCharge == g0Attack}; vars {string.Join(",", g0Attack.battleVariables.Keys)}; targeting {g0Attack.Targeting}");
        yield return ctx.Screenshot("sigils_i_confused");

        // a physical hit from a foe snaps it out
        yield return Exec(ctx, bc, monkU, "attack", g0);
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => !g0.member.HasStatus("confused"), 5f, "a physical hit snaps it out", failOnTimeout: true);
        if (Broke(ctx)) yield break;
        // Once Confused ends, the pending Attack's single target must be the Wizard again.
        ctx.Check(g0.PendingCharge == g0Attack && g0Attack.targets.Count == 1 && g0Attack.targets[0] == wizU,
            "and its Attack goes back to the Wizard", Names(g0Attack.targets));

        // a Spell does not
        var g1Attack = Force(bc, g1, "attack", wizU);
        yield return Exec(ctx, bc, hunU, "confuse", g1);
        if (Broke(ctx)) yield break;
        ctx.Check(g1.member.HasStatus("confused") && g1Attack.targets.Count == 1 && g1Attack.targets[0].IsEnemy,
            "a second goblin is Confused, its Attack turned", $"{Statuses(g1)}; {Names(g1Attack.targets)}");
        // Fireball is the Spell hit; both checks after it expect Confused to stay and the turned
        // target to remain a goblin.
        yield return Exec(ctx, bc, wizU, "fireball", g1);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.5f);
        ctx.Check(g1.member.HasStatus("confused") && g1Attack.targets.Count == 1 && g1Attack.targets[0].IsEnemy,
            "a Spell's hit doesn't snap it out", $"{Statuses(g1)}; {Names(g1Attack.targets)}");

        // a confused goblin's fresh Attack at the Wizard
        var writtenLater = ActionInstance.FromAbility(db.GetAction("attack"), g1);
        writtenLater.SetTargets(new List<BattleUnit> { wizU });
        yield return Run(ctx, bc, LuaStatusHooks.RunModifyTargets(g1, new List<BattleUnitLua> { BattleUnitLua.For(wizU) }, writtenLater, new List<BattleUnitLua>()),
            "a confused goblin's fresh Attack lands");
        ctx.Check(writtenLater.targets.Count == 1 && writtenLater.targets[0].IsEnemy,
            "its Attack at the Wizard turns on a goblin as it lands", Names(writtenLater.targets));

        // Cure cast at a goblin goes to the party instead
        var cureAtGoblin = ActionInstance.FromTemporaryAbility(db.GetAction("cure"), g1);
        cureAtGoblin.SetTargets(new List<BattleUnit> { goblins[4] });
        yield return Run(ctx, bc, LuaStatusHooks.RunModifyTargets(g1, new List<BattleUnitLua> { BattleUnitLua.For(goblins[4]) }, cureAtGoblin, new List<BattleUnitLua>()),
            "a confused goblin's Cure lands");
        ctx.Check(cureAtGoblin.targets.Count == 1 && !cureAtGoblin.targets[0].IsEnemy,
            "its Cure at a goblin goes to the party", Names(cureAtGoblin.targets));

        // a copy fired outside the turn order keeps its own aim
        var copyAim = ActionInstance.FromTemporaryAbility(db.GetAction("attack"), g1);
        copyAim.IsImmediate = true;
        copyAim.SetTargets(new List<BattleUnit> { wizU });
        yield return Run(ctx, bc, LuaStatusHooks.RunModifyTargets(g1, new List<BattleUnitLua> { BattleUnitLua.For(wizU) }, copyAim, new List<BattleUnitLua>()),
            "a confused goblin's copy lands");
        ctx.Check(copyAim.targets.Count == 1 && copyAim.targets[0] == wizU, "a copy fired outside the turn order keeps its aim", Names(copyAim.targets));

        // and a second Confuse on the same goblin is resisted
        yield return Exec(ctx, bc, hunU, "confuse", g0);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.3f);
        // The short wait above lets the status resolve before it is read.
        ctx.Check(!g0.member.HasStatus("confused"), "a second Confuse on the first goblin is resisted (diminishing returns)", Statuses(g0));

        // the two goblins go back under their stun, and no goblin is left charging
        foreach (var g in new[] { g0, g1 })
        {
            yield return Stun(ctx, bc, g);
            if (Broke(ctx)) yield break;
        }
        foreach (var g in goblins) { g.PendingCharge = null; bc.RemoveFromChargeQueue(g); }

        // === A party member Confused: no menu, and it turns on an ally =======
        yield return DefUntil(ctx, bc, () => HarnessFlows.IsPlayerTurn() && bc.currentUnit != slotsU, 120f,
            "a turn that isn't the Spell Slots member's");
        if (Broke(ctx)) yield break;
        // Exec fires Confuse at once, so it does not take the current turn's command.
        yield return Exec(ctx, bc, hunU, "confuse", slotsU);
        if (Broke(ctx)) yield break;
        ctx.Check(slotsU.member.HasStatus("confused"), "Confuse lands on a party member", Statuses(slotsU));
        var others = bc.playerUnits.Cast<BattleUnit>().Where(u => u != slotsU).ToList();
        // The other members lose evade and barrier, so a hit from the confused member shows as HP
        // loss.
        foreach (var u in others) { u.AddBattleModifier("physicalevade", -1000, StatModifierType.Flat, "harness"); u.barrier = 0; }
        var othersHp = others.ToDictionary(u => u, u => u.CurrHP);
        var gotInput = false;
        var aimedAtAlly = false;
        // This predicate runs on every poll and sets the two flags as it goes. It finishes once
        // Confused is gone, no charge is pending and some ally has lost HP.
        yield return DefUntil(ctx, bc, () =>
        {
            // A command prompt for the confused member while Confused counts as a failure.
            if (bc.AwaitingPlayerChoice && bc.currentUnit == slotsU && slotsU.member.HasStatus("confused"))
                gotInput = true;
            var charged = slotsU.PendingCharge;
            if (charged != null && charged.Id == "attack" && charged.targets.Count == 1
                && !charged.targets[0].IsEnemy && charged.targets[0] != slotsU)
                aimedAtAlly = true;
            return !slotsU.member.HasStatus("confused") && slotsU.PendingCharge == null
                && others.Any(u => u.CurrHP < othersHp[u]);
        }, 120f, "the confused member's turn comes and goes, and its Attack lands on an ally");
        // Both flags depend only on what the polls saw during the wait above.
        ctx.Check(!gotInput, "a confused party member gets no command menu");
        ctx.Check(aimedAtAlly, "on its turn it charges an Attack at an ally of its own");
        ctx.Log("allies' HP: " + string.Join(", ", others.Select(u => $"{u.UnitName} {othersHp[u]}->{u.CurrHP}")));
    }

    // --- the rest site screen --------------------------------------------------

    static IEnumerator ShowRestSite(HarnessContext ctx)
    {
        // The map tracker is locked while the screen is up, and the onClosed callback unlocks it.
        // FinishRestSite waits for that unlock.
        var tracker = MapPlayerTracker.Instance;
        tracker.Locked = true;
        EventScreenController.Show("rest_site", onClosed: () => tracker.Locked = false);
        // failOnTimeout ends the scenario at the caller's next gate if the screen never takes
        // input.
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput,
            10f, "the rest site opens", failOnTimeout: true);
        yield return ctx.Wait(0.6f);
    }

    // Match options by how their label starts.
    static EventOptionEntry Option(EventScreenController screen, string label)
        => screen.GetComponentsInChildren<EventOptionEntry>(false).FirstOrDefault(
            e => e.Label != null && e.Label.text != null && e.Label.text.StartsWith(label, StringComparison.Ordinal));

    /// <summary>
    /// The scenario waits until the option is listed, hovers it by index and presses Confirm. On
    /// failure it logs the screen's texts.
    /// </summary>
    static IEnumerator PickOption(HarnessContext ctx, string label)
    {
        var screen = EventScreenController.Instance;
        yield return ctx.WaitUntil(() => screen.IsTakingInput && Option(screen, label) != null, 10f,
            $"the rest site offers \"{label}\"", failOnTimeout: true);
        if (Broke(ctx)) { ctx.Log("offered: " + string.Join(" | ", HarnessAscension.EventTexts())); yield break; }
        screen.HoverIndex(Option(screen, label).Index);
        // One frame passes between the hover and the Confirm press.
        yield return null;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
    }

    /// <summary>
    /// The screen is advanced for up to six pages, recording each page's text and choosing its
    /// way-on option. It stops early once the screen is inactive.
    /// </summary>
    static IEnumerator FinishRestSite(HarnessContext ctx, List<string> seen)
    {
        var screen = EventScreenController.Instance;
        for (int step = 0; step < 6; step++)
        {
            // failOnTimeout is false, so a slow page just uses up one of the six tries.
            yield return ctx.WaitUntil(() => !screen.gameObject.activeInHierarchy || screen.IsTakingInput, 10f, "the rest site moves on", failOnTimeout: false);
            // An inactive screen means the site has closed and no more pages are left.
            if (!screen.gameObject.activeInHierarchy) break;
            yield return ctx.Wait(0.4f);
            // A page that isn't taking input yet is skipped without recording its text.
            if (!screen.gameObject.activeInHierarchy || !screen.IsTakingInput) continue;
            seen.Add(string.Join(" | ", HarnessAscension.EventTexts()));
            // "Continue on" is tried first and plain "Continue" second. Since matching is by label
            // prefix, the first matching entry in child order is taken.
            var cont = Option(screen, "Continue on") ?? Option(screen, "Continue");
            // seen[^1] is this page's text, attached to the failed check.
            if (!ctx.Check(cont != null, "the rest site offers a way on", seen[^1])) yield break;
            screen.HoverIndex(cont.Index);
            yield return null;
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.2f);
        }
        // After the loop, the screen must close within ten seconds.
        yield return ctx.WaitUntil(() => !screen.gameObject.activeInHierarchy, 10f, "the rest site closes", failOnTimeout: true);
        if (Broke(ctx)) yield break;
        // The map must unlock, which the onClosed callback from ShowRestSite does.
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 5f, "the map unlocks", failOnTimeout: true);
        yield return ctx.Wait(0.5f);
    }

    // --- Items, both sides -----------------------------------------------------

    static Dictionary<string, float> Snapshot(PartyMember m)
        => CoreStats.ToDictionary(s => s, s => m.GetBaseStat(s));

    /// <summary>
    /// A null raised means no stat may change. For example, raised "bones" with Bones 7 wants 8
    /// there and exact equality for the other five.
    /// </summary>
    static bool StatsAre(PartyMember m, Dictionary<string, float> was, string raised)
        => CoreStats.All(s => Mathf.Approximately(m.GetBaseStat(s), was[s] + (s == raised ? 1f : 0f)));

    static string Describe(PartyMember m, Dictionary<string, float> was)
        => string.Join(", ", CoreStats.Select(s => $"{s} {was[s]}->{m.GetBaseStat(s)}"));

    /// <summary>
    /// Counts are summed over every inventory stack holding the Potion.
    /// </summary>
    static int PotionCount()
        => ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == Potion).Sum(s => s.count);

    /// <summary>
    /// The Potion entry is clicked first and then the member's row. Success means the total Potion
    /// count falls by exactly one.
    /// </summary>
    static IEnumerator UseFromItems(HarnessContext ctx, FieldMenu menu, PartyMember member)
    {
        var count = PotionCount();
        // Only active list entries are searched, and the first one holding the Potion is used.
        var entry = menu.GetComponentsInChildren<ConsumableListEntry>(false)
            .FirstOrDefault(e => e.ItemSlot?.itemId == Potion);
        if (!ctx.Check(entry != null && entry.IsFieldUsable, "Items lists a Potion to use")) yield break;
        HarnessFlows.Click(entry.gameObject);
        yield return ctx.Wait(0.3f);
        // The target row is found by member identity among the active party entries.
        var target = menu.GetComponentsInChildren<ConsumablePartyEntry>(false).FirstOrDefault(e => e.Member == member);
        if (!ctx.Check(target != null, member.Name + " is on Items' party list")) yield break;
        HarnessFlows.Click(target.gameObject);
        yield return ctx.WaitUntil(() => PotionCount() == count - 1, 5f, "a Potion is used on " + member.Name, failOnTimeout: true);
        yield return ctx.Wait(0.3f);
    }

    /// <summary>
    /// The Potion is built as a consumable action whose only target is its own user.
    /// </summary>
    static IEnumerator UseInBattle(HarnessContext ctx, BattleController bc, ConsumableHeader item, BattleUnit user)
    {
        var action = ActionInstance.FromConsumable(item, user, Potion);
        action.SetTargets(new List<BattleUnit> { user });
        // Fire runs on the battle controller with a 15-second limit.
        yield return Run(ctx, bc, Fire(bc, action), user.UnitName + " drinks a Potion", 15f);
    }

    static string Statuses(BattleUnit unit)
        => string.Join(", ", unit.member.GetAllActiveStatuses().Select(s => s.Header.Id));

    /// <summary>
    /// A null list prints "none"; enemy units are marked with "(foe)".
    /// </summary>
    static string Names(IEnumerable<BattleUnit> units)
        => units == null ? "none" : string.Join(", ", units.Select(u => $"{u.UnitName}#{u.UnitID}{(u.IsEnemy ? " (foe)" : "")}"));

    /// <summary>
    /// All known passives are dropped first, so m ends up knowing exactly the listed ones.
    /// </summary>
    static void Relearn(PartyMember m, params string[] passives)
    {
        m.AllKnownPassives.Clear();
        foreach (var id in passives) m.LearnPassive(id);
    }

    // --- action plumbing -------------------------------------------------------

    static readonly string[] Toggles = { "discipline", "flow_state", "inner_peace" };

    /// <summary>
    /// The override is cleared first so each reading comes from this run of the hook and not an
    /// earlier one.
    /// </summary>
    static IEnumerator Targeting(HarnessContext ctx, BattleController bc, BattleUnit caster, ActionInstance action)
    {
        action.TargetingOverride = null;
        yield return Run(ctx, bc, LuaHookDispatcher.Run("modifyTargeting", new object[] { caster, action }),
            action.Id + "'s targeting for " + caster.UnitName);
    }

    /// <summary>
    /// The stun lasts 99 turns and names the current unit as applier.
    /// </summary>
    static IEnumerator Stun(HarnessContext ctx, BattleController bc, BattleUnit unit)
    {
        var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
        yield return Run(ctx, bc, unit.member.BattleApplyStatus(stun, unit, bc.currentUnit, true), unit.UnitName + " is stunned");
    }

    /// <summary>
    /// The status is given a fixed number of remaining turns and applied through the battle path.
    /// </summary>
    static IEnumerator Apply(HarnessContext ctx, BattleController bc, string statusId, BattleUnit target, BattleUnit applier, int turns)
    {
        var status = new StatusInstance(GameDatabase.Instance.GetStatus(statusId)) { RemainingTurns = turns };
        yield return Run(ctx, bc, target.member.BattleApplyStatus(status, target, applier, true), target.UnitName + " gets " + statusId);
    }

    /// <summary>
    /// The action is built from the ability, aimed at one target and started as the caster's
    /// charge. The controller then refreshes pending targets.
    /// </summary>
    static ActionInstance Force(BattleController bc, BattleUnit caster, string id, BattleUnit target)
    {
        var action = ActionInstance.FromAbility(GameDatabase.Instance.GetAction(id), caster);
        action.SetTargets(new List<BattleUnit> { target });
        caster.ForceStartAction(action);
        bc.RefreshPendingTargets();
        return action;
    }

    /// <summary>
    /// This wraps a single target in a list and passes it to the list overload.
    /// </summary>
    static IEnumerator Exec(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId, BattleUnit target,
        bool immediate = true)
        => Exec(ctx, bc, caster, actionId, new List<BattleUnit> { target }, immediate);

    static IEnumerator Exec(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId, List<BattleUnit> targets,
        bool immediate = true)
    {
        // A temporary ability instance is used, and IsImmediate is set from the caller.
        var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        action.IsImmediate = immediate;
        action.SetTargets(targets);
        yield return Run(ctx, bc, Fire(bc, action), caster.UnitName + " uses " + actionId + " on " + Names(targets), 15f);
    }

    /// <summary>
    /// The steps run in a fixed order: precharge, the onPreExecute hook, the executor, then the
    /// onActionExecuted hook. Each is awaited before the next starts.
    /// </summary>
    static IEnumerator Fire(BattleController bc, ActionInstance action)
    {
        yield return bc.PrechargeAction(action);
        yield return LuaHookDispatcher.Run("onPreExecute", new object[] { action });
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
        yield return LuaHookDispatcher.Run("onActionExecuted", new object[] { action });
    }

    /// <summary>
    /// The routine is started on the battle controller, and the harness only polls a flag with a
    /// time limit. A timeout records a failed step.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        bool done = false;
        bc.StartCoroutine(Wrap());
        yield return ctx.WaitUntil(() => done, seconds, name, failOnTimeout: true);

        // The local coroutine sets done only after the wrapped routine finishes.
        IEnumerator Wrap()
        {
            yield return routine;
            done = true;
        }
    }

    /// <summary>
    /// This is false when no step has been recorded yet.
    /// </summary>
    static bool Broke(HarnessContext ctx) => ctx.Steps.Count > 0 && !ctx.Steps[^1].passed;

    /// <summary>
    /// On each player turn it chooses DEF. It loops until done holds, the battle ends or the
    /// deadline passes, then records done as a check.
    /// </summary>
    static IEnumerator DefUntil(HarnessContext ctx, BattleController bc, Func<bool> done, float seconds, string name)
    {
        float deadline = Time.realtimeSinceStartup + seconds;
        while (!done() && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.2f);
                // done is checked again after a short wait, so a turn that has just met the
                // condition is not spent on DEF.
                if (done()) break;
                yield return ctx.Wait(0.3f);
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                if (Broke(ctx)) yield break;
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn", failOnTimeout: true);
                // If DEF asks for a target, Confirm accepts whichever one is selected.
                if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            else yield return null;
        }
        ctx.Check(done(), name, $"battle over {HarnessFlows.BattleOver()}");
    }
}
