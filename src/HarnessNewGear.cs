/*
 * Starts a run from a fixed seed and builds a party, then checks each listed gear item's data,
 * pool membership, icons and tooltip text. It next tests several gear effects on a party member
 * outside battle, equips four members and enters a six-goblin battle to test combat effects. Each
 * result is recorded through ctx.Check, and after each awaited step the scenario stops if
 * ctx.Passed is false. Battle routines run as coroutines on the BattleController through Run,
 * which waits up to ten seconds for each one. The steps depend on each other: later picks avoid
 * units used earlier, the bruiser's mainhand is swapped and then restored, and the Thunderbolt
 * must spend Quickened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

// Verification for the new gear: the drop pool's icons and tooltips,
// Shadowstep's back-row evade, Oath's full-HP bonus, and in battle Shatter
// (On Attack: Expose), Lacerate (On Attack: Poison), Blood Frenzy (On Kill:
// Fury), Sweep, Quickened Mind, Heartseeker, Execute, Scabbard, Refraction,
// Bulwark, Spellguard, Spikes, Second Wind, Riposte, Sanctuary and Concoction.
public static class HarnessNewGear
{
    const string Seed = "harness-seed-1";
    /// <summary>
    /// Formation handed to EnterFormation; the battle checks assume it yields exactly six live
    /// goblins, which the goblin count check confirms before going on.
    /// </summary>
    const string Formation = "six_goblins";

    /// <summary>The new items: weapons, off-hands and chest pieces.</summary>
    static readonly string[] Items = new[]
    {
        "weapon:headsmans_axe", "weapon:duelists_rapier", "weapon:serrated_kris",
        "weapon:storm_rod", "weapon:pilgrims_staff", "weapon:heartseeker_bow",
        "weapon:bonebreaker_flail", "weapon:crescent_glaive", "weapon:oathkeeper",
        "offhand:spiked_shield", "offhand:mirror_buckler", "offhand:tower_shield",
        "offhand:prism_lens", "chest:padded_gambeson", "chest:shadow_cloak",
        "chest:sages_robe", "chest:wolfpelt_vest", "chest:alchemists_coat"
    };

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Switched on only once the run has started, and left on for the rest of this scenario.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // ---- data and exposition --------------------------------------
        var state = ExpeditionState.Instance;
        // The party is replaced here, and at least four members are needed because party[0]
        // through party[3] are equipped below.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        var party = state.party.PartyMembers;
        var pool = ItemPools.GetPool("uncommon");
        foreach (var id in Items)
        {
            var json = GameDatabase.Instance.Get<EquipmentJson>(id);
            // Check returns its result, so an item that fails to load skips every later check;
            // those checks would otherwise read fields of a null json.
            if (!ctx.Check(json != null, id + " loads", null)) continue;
            ctx.Check(pool.Contains(id), id + " is in the uncommon pool");
            ctx.Check(ItemIconLibrary.GetIcon(json.iconId) != null, id + "'s icon exists", json.iconId);

            // Every passive and ability the item grants must show in its tooltip.
            var text = ShopItemTooltipHelper.BuildStatText(json, party[0]);
            // The null fallback makes an item with no passives simply skip the loop rather than
            // throw; the two loops below use the same fallback.
            foreach (var passiveId in json.passives ?? new List<string>())
            {
                var passive = GameDatabase.Instance.GetPassive(passiveId);
                // The script check comes before the Backliner skip, so Backliner must still load a
                // script.
                ctx.Check(passive != null && passive.Table != null, id + ": passive " + passiveId + " has a loaded script");
                // The Backliner passive is exempt from the icon and tooltip checks.
                if (passiveId == "backliner") continue;
                ctx.Check(SigilIconLibrary.GetPassiveIcon(passiveId) != null, id + ": passive " + passiveId + " has an icon");
                // The null guard is needed because the check above does not stop the loop; the
                // tooltip must contain "Learns " followed by the display name exactly.
                ctx.Check(passive != null && text.Contains("Learns " + passive.Json.displayName),
                    id + "'s tooltip teaches " + passiveId, text);
            }
            foreach (var actionId in json.chanceOnHitActions ?? new List<string>())
            {
                var action = GameDatabase.Instance.GetAction(actionId);
                ctx.Check(action != null && action.Table != null, id + ": chance-on-hit " + actionId + " has a loaded script");
                // Only the generic "Chance on Hit" phrase is searched for, so one such line in the
                // tooltip satisfies this check for every chance-on-hit entry of the item.
                ctx.Check(action != null && text.Contains("Chance on Hit"),
                    id + "'s tooltip shows its chance on hit", text);
            }
            foreach (var actionId in json.actives ?? new List<string>())
            {
                var action = GameDatabase.Instance.GetAction(actionId);
                ctx.Check(action != null, id + ": ability " + actionId + " loads");
                if (action == null) continue;
                ctx.Check(SigilIconLibrary.GetActiveIcon(actionId, action.Type) != null, id + ": ability " + actionId + " has an icon");
                ctx.Check(text.Contains(action.Json.displayName), id + "'s tooltip shows " + actionId, text);
            }
        }
        // And the Quickened status has an icon to name itself by.
        ctx.Check(SigilIconLibrary.GetStatusIcon("quickened") != null, "the Quickened status has an icon");

        // ---- Shadowstep ------------------------------------------------
        var scout = party[0];
        scout.Chest = "chest:shadow_cloak";
        // The original row is saved, evade is read in row 0 and then row 1, and the row is
        // restored; for example, front 10 and back 25 give the expected difference of 15.
        var row0 = scout.Position.Row; scout.Position.Row = 0;
        var front = scout.GetFinalStat("physicalevade");
        scout.Position.Row = 1;
        var back = scout.GetFinalStat("physicalevade");
        scout.Position.Row = row0;
        ctx.Check(Mathf.Approximately(back - front, 15f), "Shadowstep: +15 evade in the back row only",
            "front " + front + ", back " + back);

        // ---- Oath ------------------------------------------------------
        scout.Mainhand = "weapon:oathkeeper";
        // Full HP is compared with max HP minus one, so a deficit of a single point must already
        // drop the multiplier from 1.3 to 1.
        scout.CurrHP = scout.GetFinalStat("maxhp");
        var full = scout.GetFinalStat("outgoingphysicaldamagepercent");
        scout.CurrHP = scout.GetFinalStat("maxhp") - 1f;
        var hurt = scout.GetFinalStat("outgoingphysicaldamagepercent");
        ctx.Check(Mathf.Approximately(full, 1.3f) && Mathf.Approximately(hurt, 1f),
            "Oath: x1.3 damage at full HP, x1 once hurt", "full " + full + ", hurt " + hurt);

        // Spellguard: only a Defending unit is steadied against magic.
        scout.Offhand = "offhand:mirror_buckler";
        // A member outside battle is never Defending, so the buckler's magic reduction must not
        // show here.
        ctx.Check(Mathf.Approximately(scout.GetFinalStat("incomingmagicdamagepercent"), 1f),
            "Spellguard reads x1 magic damage out of battle (no Defend there)", scout.GetFinalStat("incomingmagicdamagepercent") + "");

        // Gear is set before the party enters battle, and SetUpMember also tops up HP and MP after
        // the new gear is applied.
        SetUpMember(party[0], "weapon:bonebreaker_flail", "offhand:tower_shield", "chest:wolfpelt_vest");
        SetUpMember(party[1], "weapon:serrated_kris",     "offhand:spiked_shield",  "chest:padded_gambeson");
        SetUpMember(party[2], "weapon:storm_rod",         "offhand:prism_lens",     "chest:sages_robe");
        SetUpMember(party[3], "weapon:crescent_glaive",   "offhand:mirror_buckler", "chest:alchemists_coat");

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;

        var bruiser = UnitOf(bc, party[0]);
        var kriser = UnitOf(bc, party[1]);
        var robed = UnitOf(bc, party[2]);
        var cleaver = UnitOf(bc, party[3]);

        // Only living enemies are kept, and the later lookups choose goblins from this list.
        var goblins = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        if (!ctx.Check(goblins.Count == 6, "six goblins", goblins.Count + "")) yield break;

        // Pad every goblin's HP and stun it, so the enemy side stands still.
        foreach (var g in goblins)
        {
            // The flat +100000 max HP, followed by a refill to the new maximum, keeps the test
            // attacks from killing goblins unless a goblin's HP is cut on purpose.
            g.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            g.CurrHP = g.MaxHP;
            var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            // The stun lasts 99 turns and is applied with the current unit as its source; each
            // application must finish before the next goblin is stunned.
            yield return Run(ctx, bc, g.member.BattleApplyStatus(stun, g, bc.currentUnit, true),
                g.UnitName + " is stunned");
            if (!ctx.Passed) yield break;
        }
        // The front-row goblins are sorted by column, so the victim is the leftmost one;
        // victims[0] throws if the front row is empty.
        var victims = goblins.Where(g => g.Position.Row == 0).OrderBy(g => g.Position.Column).ToList();
        var victim = victims[0];

        // ---- Shatter: the bruiser's Attack labels its target------------
        yield return ActionSpec(ctx, bc, bruiser, "attack", victim);
        if (!ctx.Passed) yield break;
        ctx.Check(HasStatus(victim, "expose_armor"), "Shatter: the flail's Attack Exposes its target");

        // Lacerate: the kris's Attack now procs Poison (chanceonhit forced).
        kriser.AddBattleModifier("chanceonhit", 100f, StatModifierType.Flat, "harness");
        // This picks the first goblin in row 1 and throws if that row is empty.
        var poisoned = goblins.First(g => g != victim && g.Position.Row == 1);
        yield return ActionSpec(ctx, bc, kriser, "attack", poisoned);
        if (!ctx.Passed) yield break;
        ctx.Check(HasStatus(poisoned, "poison"), "Lacerate: the kris's Attack procs Poison on its target");

        // Blood Frenzy: kill a back-row goblin for the wielder's Fury.
        var back2 = goblins.Last(g => g.Position.Row == 2);
        // Setting HP to 1 undoes the padding for this one goblin, so the flail's Attack kills it
        // and On Kill can fire.
        back2.CurrHP = 1;
        yield return ActionSpec(ctx, bc, bruiser, "attack", back2);
        if (!ctx.Passed) yield break;
        ctx.Check(!back2.IsAlive() && HasStatus(bruiser, "fury"),
            "Blood Frenzy: a killing blow gives Fury",
            "victim HP " + back2.CurrHP + ", fury " + HasStatus(bruiser, "fury"));

        // ---- Sweep: the glaive's Attack splashes the foes beside its target---
        var mid = victims.First();
        // Neighbours are living goblins in the same row whose column differs by exactly 1; for a
        // target at column 0, only a goblin at column 1 qualifies.
        var beside = goblins.Where(g => g.IsAlive() && g != mid && g.Position.Row == mid.Position.Row
            && Mathf.Abs(g.Position.Column - mid.Position.Column) == 1).ToList();
        var others = goblins.Where(g => g.IsAlive() && g != mid && !beside.Contains(g)).ToList();
        var besideBefore = beside.ToDictionary(g => g, g => g.CurrHP);
        // HP is snapshotted per goblin before the attack so the check can tell the splashed
        // goblins apart from the untouched ones.
        var othersBefore = others.ToDictionary(g => g, g => g.CurrHP);
        yield return ActionSpec(ctx, bc, cleaver, "attack", mid);
        if (!ctx.Passed) yield break;
        ctx.Check(beside.Count > 0 && beside.All(g => g.CurrHP < besideBefore[g]) && others.All(g => g.CurrHP == othersBefore[g]),
            "Sweep: the glaive's Attack also cuts the foes beside its target, nobody else", Dig(goblins));

        // ---- Quickened Mind ---------------------------------------------
        // The robe's wearer starts the battle Quickened.
        var thunder = robed.GetOrCreateActionInstance("thunderbolt");
        ctx.Check(HasStatus(robed, "quickened"), "Quickened Mind: the robe's wearer starts the fight Quickened");
        // Both values are required: an instant cast only proves something when the base charge
        // time is above zero.
        ctx.Check(Mathf.Approximately(LuaCombatRules.GetChargeTime(thunder), 0f) && LuaCombatRules.GetBaseChargeTime(thunder) > 0,
            "while Quickened, Thunderbolt is instant", LuaCombatRules.GetChargeTime(thunder) + " (base " + LuaCombatRules.GetBaseChargeTime(thunder) + ")");

        // A goblin starts charging an Attack on the flail's wearer, then its stun is lifted.
        var charger = goblins.First(g => g.IsAlive() && g != victim && g != poisoned && g != mid && !beside.Contains(g));
        var attack = ActionInstance.FromAbility(GameDatabase.Instance.GetAction("attack"), charger);
        attack.SetTargets(new[] { bruiser });
        // The Attack is started before the stun is lifted, leaving the goblin charging but free of
        // crowd control, which is the case Heartseeker must ignore.
        charger.ForceStartAction(attack);
        yield return Run(ctx, bc, charger.member.BattleRemoveStatus(
            "stun_nondiminishing", charger, true, false, StatusEndReason.Removed), "the charger's stun is lifted");
        if (!ctx.Passed) yield break;

        // ---- Heartseeker: only a crowd-controlled foe takes the bonus ----
        party[0].Mainhand = "weapon:heartseeker_bow";
        // Base damage is 100, so 150 means the x1.5 bonus applied and 100 means it did not.
        var chargingFree = LuaPassiveHooks.PreviewDamage(bruiser, charger, 100, true, true);
        var stunned = LuaPassiveHooks.PreviewDamage(bruiser, victim, 100, true, true);
        ctx.Check(stunned == 150 && chargingFree == 100,
            "Heartseeker: x1.5 against a crowd-controlled foe only (charging doesn't count)",
            "stunned " + stunned + ", charging but free " + chargingFree);

        // The stun is reapplied and a fresh Attack is started after it, so the charger is both
        // stunned and charging when the Thunderbolt's interrupt is checked.
        var restun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
        yield return Run(ctx, bc, charger.member.BattleApplyStatus(restun, charger, bc.currentUnit, true), "the charger is stunned again");
        if (!ctx.Passed) yield break;
        var reAttack = ActionInstance.FromAbility(GameDatabase.Instance.GetAction("attack"), charger);
        reAttack.SetTargets(new[] { bruiser });
        charger.ForceStartAction(reAttack);
        ctx.Check(charger.IsCharging, "the re-stunned charger is charging again");

        // ---- Execute: the axe doubles damage on a foe under 30% HP -------
        party[0].Mainhand = "weapon:headsmans_axe";
        // HP is set to 20% of max, below the 30% line, for one preview and then restored, so the
        // second preview sees the same goblin above the line.
        var savedHP = victim.CurrHP;
        victim.CurrHP = victim.MaxHP * 0.2f;
        var underLine = LuaPassiveHooks.PreviewDamage(bruiser, victim, 100, true, true);
        victim.CurrHP = savedHP;
        var overLine = LuaPassiveHooks.PreviewDamage(bruiser, victim, 100, true, true);
        ctx.Check(underLine == 200 && overLine == 100,
            "Execute: x2 against a foe under 30% HP only", "low " + underLine + ", high " + overLine);

        // ---- Scabbard: Excalibur caps any hit at a quarter of its bearer's max HP ---
        party[0].Mainhand = "weapon:excalibur";
        // The cap is a quarter of max HP rounded down, and at least 1; for example, max HP 130
        // gives floor(32.5) = 32.
        var capHP = Mathf.Max(1, Mathf.FloorToInt(bruiser.MaxHP * 0.25f));
        int capped = -1;
        // The victim is the attacker here and the bruiser is the target; the callback keeps the
        // damage that the hook chain settles on.
        yield return Run(ctx, bc, LuaHookDispatcher.CalculateDamage(BattleUnitLua.For(victim), BattleUnitLua.For(bruiser),
            100000, true, d => capped = d), "a huge hit lands on Excalibur's bearer");
        if (!ctx.Passed) yield break;
        var afterCap = LuaPassiveHooks.PreviewDamage(victim, bruiser, 100000, true, false);
        // A 1-damage preview must pass through unchanged, which shows the cap lowers only the hits
        // above it.
        var afterSmall = LuaPassiveHooks.PreviewDamage(victim, bruiser, 1, true, false);
        ctx.Check(capped == capHP && afterCap == capHP && afterSmall == 1,
            "Scabbard: no hit takes more than 25% of the bearer's max HP", "hit " + capped + ", preview " + afterCap + ", small " + afterSmall + ", cap " + capHP);
        // Restores the flail the bruiser was set up with.
        party[0].Mainhand = "weapon:bonebreaker_flail";

        // ---- Thunderbolt and Refraction ---------------------------------
        var boltBefore = goblins.Where(g => g.IsAlive()).ToDictionary(g => g, g => g.CurrHP);
        // immediate is false here, so the Thunderbolt goes through the charge path, where
        // Quickened applies.
        yield return ActionSpec(ctx, bc, robed, "thunderbolt", charger, false);
        if (!ctx.Passed) yield break;
        ctx.Check(charger.CurrHP < boltBefore[charger], "Thunderbolt damages its target", Dig(goblins));
        ctx.Check(!charger.IsCharging, "Thunderbolt interrupts a charging Skill");
        // Refraction: a single-target Spell also strikes one other foe.
        ctx.Check(boltBefore.Keys.Any(g => g != charger && g.CurrHP < boltBefore[g]), "Refraction: a single-target Spell also hits another goblin", Dig(goblins));

        // Quickened runs out once a charged Spell has used it.
        yield return ctx.WaitUntil(() => !HasStatus(robed, "quickened"), 5f, "a charged Spell uses Quickened up", true);
        if (!ctx.Passed) yield break;

        // ---- Bulwark: Defend grants a 15% max HP barrier ----------------
        bruiser.barrier = 0;
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onDefend", bruiser, true), "the flail's wearer Defends");
        var bulwark = Mathf.Floor(bruiser.MaxHP * 0.15f);
        ctx.Check(Mathf.Approximately(bruiser.barrier, bulwark), "Bulwark: Defend grants a barrier of 15% max HP", bruiser.barrier + " vs " + bulwark);
        // Running a second Defend must leave the barrier at the same value, not double it.
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onDefend", bruiser, true), "Defend again");
        ctx.Check(Mathf.Approximately(bruiser.barrier, bulwark), "Bulwark doesn't stack past 15%", bruiser.barrier + "");

        // ---- Spellguard: x0.5 magic damage, only while the wearer Defends ---
        cleaver.IsDefending = true;
        var defended = cleaver.GetFinalStat("incomingmagicdamagepercent");
        cleaver.IsDefending = false;
        var relaxed = cleaver.GetFinalStat("incomingmagicdamagepercent");
        ctx.Check(Mathf.Approximately(defended, 0.5f) && Mathf.Approximately(relaxed, 1f),
            "Spellguard: x0.5 magic damage while Defending only", "defending " + defended + ", not " + relaxed);

        // ---- Spikes: 30% of a physical hit comes back -------------------
        var hitter = goblins.First(g => g.IsAlive());
        var hpBefore = hitter.CurrHP;
        // The hook is given a 20-damage physical hit with the goblin as the attacker, so 30%
        // reflected means the goblin loses exactly 6 HP.
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onHitTaken", hitter, kriser, 20, false, null, "physical"), "a goblin hits the spiked shield");
        ctx.Check(Mathf.Approximately(hpBefore - hitter.CurrHP, 6f), "Spikes: 30% of a physical hit comes back", hpBefore + " -> " + hitter.CurrHP);

        // ---- Second Wind: under 50%, once -------------------------------
        kriser.CurrHP = kriser.MaxHP * 0.4f;
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onHitTaken", hitter, kriser, 10, false, null, "physical"), "the kris's wearer drops under half");
        ctx.Check(HasStatus(kriser, "protect") && HasStatus(kriser, "shell"), "Second Wind: Protect and Shell under half HP");

        // ---- Riposte ----------------------------------------------------
        party[1].Mainhand = "weapon:duelists_rapier";
        // The kris wearer now holds the rapier, and the goblin is passed as the foe it dodged.
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onDodge", kriser, hitter), "the rapier's wielder dodges");
        ctx.Check(HasStatus(kriser, "sharpened"), "Riposte: a dodge Sharpens the next attack");

        // ---- Sanctuary: the staff's row recovers, the other doesn't ------
        party[3].Mainhand = "weapon:pilgrims_staff";
        var players = bc.playerUnits.Cast<BattleUnit>().ToList();
        foreach (var u in players)
        {
            // The cleaver and the robed unit are put in row 1 and everyone else in row 0; everyone
            // is set to half HP so that any healing shows and is not capped.
            u.Position.Row = (u == cleaver || u == robed) ? 1 : 0;
            u.CurrHP = Mathf.Floor(u.MaxHP * 0.5f);
        }
        var hpNow = players.ToDictionary(u => u, u => u.CurrHP);
        yield return Run(ctx, bc, LuaHookDispatcher.Run("onTurnEnd", cleaver), "the staff's turn ends");
        // Only these four units are checked, even if there are more player units.
        ctx.Check(cleaver.CurrHP > hpNow[cleaver] && robed.CurrHP > hpNow[robed]
            && bruiser.CurrHP == hpNow[bruiser] && kriser.CurrHP == hpNow[kriser],
            "Sanctuary: the staff's row recovers HP, the other row doesn't", Dig(players));

        // ---- Concoction: 50% stronger consumables -----------------------
        ctx.Check(Mathf.Approximately(LuaPassiveHooks.ModifyItemPower(cleaver, 100f), 150f),
            "Concoction: consumables are 50% stronger", LuaPassiveHooks.ModifyItemPower(cleaver, 100f) + "");

        // ---- Log the battle for review ----------------------------------
        ctx.Log("combat log:\n" + string.Join("\n", BattleLog.Entries.Select(e =>
            $"{BattleLog.Seconds(e.Time),6} {e.Kind,-9} {new string(' ', 2 * e.Depth)}{StripRichText(e.Text)}")));
        yield return ctx.Screenshot("new_gear_battle");
    }

    /// <summary>Runs a routine on the battle controller and waits for it to finish.</summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        var done = false;
        // The routine is started on the battle controller rather than the harness, and Then sets
        // the flag that WaitUntil polls, with a ten-second limit.
        bc.StartCoroutine(Then(routine, () => done = true));
        yield return ctx.WaitUntil(() => done, 10f, name, true);
    }

    static IEnumerator Then(IEnumerator routine, Action onDone)
    {
        // Yielding the routine lets the nested coroutine run to the end before onDone; if the
        // routine throws, onDone never runs and the wait times out.
        yield return routine;
        onDone();
    }

    /// <summary>Has the caster use an action on a single target and waits for it.</summary>
    static IEnumerator ActionSpec(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId, BattleUnit target, bool immediate = true)
    {
        // A temporary ability instance is built for the caster, so it is not taken from the unit's
        // own actions.
        var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        // Immediate is true by default; passing false sends the action through the normal charge
        // path.
        action.IsImmediate = immediate;
        action.SetTargets(new[] { target });
        yield return Run(ctx, bc, Execute(bc, action), caster.UnitName + " uses " + actionId + " on " + target.UnitName);
    }

    static IEnumerator Execute(BattleController bc, ActionInstance action)
    {
        // Precharge, execution and the onActionExecuted hook are run in this order, so
        // after-action passives see the finished action.
        yield return bc.PrechargeAction(action);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
        yield return LuaHookDispatcher.Run("onActionExecuted", new object[] { action });
    }

    static BattleUnit UnitOf(BattleController bc, PartyMember m)
    {
        // First throws if the member has no unit in the battle.
        return bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m);
    }

    internal static void SetUpMember(PartyMember m, string main, string off, string chest)
    {
        m.Mainhand = main;
        m.Offhand = off;
        m.Chest = chest;
        // Heart and lungs are fixed so every member starts from the same base, and HP and MP are
        // filled only after gear and stats are set, so the maxima include them.
        m.SetBaseStat("heart", 30f);
        m.SetBaseStat("lungs", 20f);
        m.CurrHP = m.GetFinalStat("maxhp");
        m.CurrMP = m.GetFinalStat("maxmp");
    }

    internal static bool HasStatus(BattleUnit u, string status)
    {
        // Statuses that are expiring are not counted, so a status on its way out already reads as
        // gone.
        return u.member.GetAllActiveStatuses().Any(s => s.Header.Json.id == status && !s.IsExpiring);
    }

    /// <summary>Name, position and HP of each unit, for check details.</summary>
    internal static string Dig(IEnumerable<BattleUnit> units)
    {
        // Each unit is written as name@row,column=HP, joined with commas.
        return string.Join(", ", units.Select(u =>
            $"{u.UnitName}@{u.Position.Row},{u.Position.Column}={u.CurrHP}"));
    }

    internal static string StripRichText(string text)
    {
        // The lazy pattern removes each tag on its own; for example, "<b>Hit</b> 5" becomes "Hit
        // 5", while a greedy pattern would remove everything from the first < to the last >.
        return Regex.Replace(text, "<.*?>", string.Empty);
    }
}
