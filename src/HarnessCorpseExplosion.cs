/*
 * Drives one seeded battle against six goblins to exercise Corpse Explosion and records every
 * expectation through ctx.Check. It strips a floor-4 party to bare base stats and makes the
 * goblins stunned, easy to hit and, except for the first victim, very sturdy. It then kills units
 * one at a time and checks where their remains go, how the spell aims, what damage it deals, and
 * how piles move when slots fill up. Each phase uses the corpses left by the one before it, so the
 * order of the steps matters. The static helpers at the bottom kill and stun units, run coroutines
 * against a timeout, pass turns with DEF and read the battle log as plain text. After each wait,
 * Broke stops the scenario at the first failed step.
 */
#pragma warning disable 0219
#pragma warning disable 0414
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class HarnessCorpseExplosion
{
    /// <summary>
    /// The seed goes to StartNewRun together with 0, and Formation names the encounter that
    /// EnterFormation sets up later.
    /// </summary>
    const string Seed = "harness-seed-1";
    const string Formation = "six_goblins";

    /// <summary>
    /// Corpse Explosion: a fallen goblin leaves its bones at the back of its lane while the goblins
    /// behind it step up. The spell aims at those bones alone and bursts them, hitting every living
    /// goblin for the corpse's max HP as magic damage. A fallen ally's body is a corpse too. More
    /// piles each keep a free slot of their own, are pushed aside by goblins stepping or summoned
    /// onto them, vanish when no slot is left, and a pending charge re-aims when its target is used up.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // bc is captured by FreeSlot and BonesSettled at the end of Scenario, so it must hold the
        // battle controller before either of them is called.
        var bc = default(BattleController);
        var goblins = default(List<BattleUnit>);
        var backRow = default(int);
        var victim = default(BattleUnit);
        var lane = default(int);

        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        // Enemy turns resolve at once, so the DefUntil loops below reach the party's turns well
        // within their time limits.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var db = GameDatabase.Instance;
        var def = db.GetAction("corpse_explosion");
        // Later lines read def.Json and def.Type, so the scenario stops here if the action or its
        // script failed to load.
        if (!ctx.Check(def?.Table != null, "Corpse Explosion loads with its script")) yield break;
        ctx.Check(def.Type == ActionType.Spell && def.Json.targeting == "Corpse",
                  "Corpse Explosion is a Spell aimed at a corpse", $"{def.Type}, {def.Json.targeting}");
        // The parse ignores case, so the JSON string only has to match the enum name up to letter
        // case.
        ctx.Check(System.Enum.TryParse(def.Json.targeting, true, out TargetingRule rule) && rule == TargetingRule.Corpse,
                  "its targeting parses as TargetingRule.Corpse");

        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        var members = state.party.PartyMembers.ToList();
        // Clearing gear, relics, passives and personality leaves only base stats in play, so the
        // damage expected by Want depends on values this scenario controls.
        foreach (var m in members)
        {
            m.Mainhand = null; m.Offhand = null; m.Chest = null; m.Helmet = null;
            m.RelicA = null; m.RelicB = null;
            m.AllKnownPassives.Clear();
            if (m.Personality != null) m.Personality.isActive = false;
            m.SetBaseStat("heart", 30f);
            m.SetBaseStat("lungs", 20f);
        }
        // Only the Blackguard (members[0]) carries Corpse Explosion.
        foreach (var member in members) member.AllKnownActions.Remove("corpse_explosion");
        var blackguard = members[0];
        blackguard.LearnActive("corpse_explosion");
        // HP and MP are refilled after the base stats change, because maxhp and maxmp may have
        // moved with heart and lungs.
        foreach (var m in members) { m.CurrHP = m.GetFinalStat("maxhp"); m.CurrMP = m.GetFinalStat("maxmp"); }

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        bc = BattleController.Instance;
        // First throws if a member has no battle unit, so each party member must be on the field.
        var partyUnit = new Func<PartyMember, BattleUnit>(m => bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m));
        var bg = partyUnit(blackguard);
        var units = members.Select(partyUnit).ToList();
        // units[1] is the ally that is later killed, burst, revived and killed again; it never
        // casts in this scenario.
        var caster = units[1];
        foreach (var unit in units)
            unit.AddBattleModifier("critchance", -1000f, StatModifierType.Flat, "harness"); // steady damage to compare

        // Six goblins: the one to fall first stands in the front row with its whole lane behind it.
        goblins = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        if (!ctx.Check(goblins.Count == 6, "six goblins", $"{goblins.Count}")) yield break;
        // backRow is the index of the last enemy row.
        backRow = BattleLayout.EnemyGridRows - 1;
        // A lane is full when its front goblin has backRow others in its column: with three rows,
        // backRow is 2 and the victim sits at row 0 with goblins at rows 1 and 2.
        victim = goblins.FirstOrDefault(g => g.Position.Row == 0 &&
                     goblins.Count(o => o != g && o.Position.Column == g.Position.Column) == backRow);
        if (!ctx.Check(victim != null, "a front goblin has a full lane behind it", Layout(goblins))) yield break;
        lane = victim.Position.Column;
        var rest = goblins.Where(g => g != victim).ToList();

        // Sturdy, easy to hit and stunned, the goblins stay put while the party acts.
        foreach (var g in goblins)
        {
            // The victim keeps its own max HP because that value is the corpse's power; the others
            // gain 100000 max HP so that every burst leaves them alive to be measured.
            if (g != victim)
                g.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            // A magicevade of -1000 makes the burst land on every goblin, so each one's HP loss
            // can be compared with Want.
            g.AddBattleModifier("magicevade", -1000f, StatModifierType.Flat, "harness");
            g.CurrHP = g.MaxHP; g.barrier = 0;
            yield return Stun(ctx, bc, g);
            if (Broke(ctx)) yield break;
        }

        var spell = bg.GetOrCreateActionInstance("corpse_explosion");
        // Both the cast check and the candidate list must be empty while nothing has fallen.
        ctx.Check(!LuaCombatRules.EvaluateCanCast(bg, spell) && bc.GetTargetCandidates(spell).Count == 0,
                  "before anything falls, Corpse Explosion has nothing to aim at");

        // === The fallen goblin leaves its bones; the goblins behind step up =====================
        Kill(bc, victim);
        // The wait needs both conditions: the unit has left the stage and its remains view exists.
        yield return ctx.WaitUntil(() => victim.IsOffStage && BattleStage.RemainsFor(victim) != null, 10, "the fallen goblin leaves its bones");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.5f);

        // With backRow 2, the two goblins left in the lane must end at rows [0, 1], each one row
        // ahead of where it stood.
        var rows = rest.Where(g => g.Position.Column == lane).Select(g => g.Position.Row).OrderBy(r => r).ToList();
        ctx.Check(rows.SequenceEqual(Enumerable.Range(0, backRow)), "the goblins behind step up", Layout(rest));

        // The bones drop onto the slot the step-up freed.
        var bones = BattleStage.RemainsFor(victim) as BattleRemainsView;
        ctx.Check(victim.HasRemains && BattleTargeting.IsRemains(victim) && bones != null,
                  "a fallen foe has remains, drawn as bones");
        var pileAt = victim.RemainsSlot;
        // RemainsSlot is a (row, column) pair, so Item1 is compared with backRow and Item2 with
        // the lane.
        ctx.Check(pileAt.HasValue && pileAt.Value.Item1 == backRow && pileAt.Value.Item2 == lane,
                  "its bones go to the back of its lane, the slot the step-up freed",
                  $"bones at {victim.RemainsSlot}, lane {lane}");
        // The bones must sit within 0.01 of the slot centre horizontally and below it vertically,
        // which puts them where a unit's feet would be.
        ctx.Check(bones != null && bones.Slot == victim.RemainsSlot.Value && Mathf.Abs(bones.Root.position.x - bones.SlotCenter.x) < 0.01f && bones.Root.position.y < bones.SlotCenter.y,
                  "the drawn bones lie on that slot, at a unit's feet",
                  $"bones {bones?.Root.position}, slot {bones?.SlotCenter}");
        ctx.Check(!rest.Any(g => g.IsAlive() && victim.RemainsSlot.HasValue && OnSlot(g, victim.RemainsSlot.Value)),
                  "no living goblin stands on the bones");
        ctx.Check(BattleStage.ViewFor(victim) == null, "the fallen goblin's own view is gone");

        yield return ctx.Screenshot("corpse_bones");

        // === Corpse Explosion shows the bones ====================================================
        var skull = bones != null ? bones.GetComponent<Renderer>() : null;
        ctx.Check(skull != null && skull.enabled, "with Corpse Explosion learned, the skull shows");
        // Turning off the spell's member should hide the skull while keeping the remains; the
        // short waits let the view catch up before each check.
        spell.member.isActive = false;
        yield return ctx.Wait(0.1f);
        ctx.Check(skull != null && !skull.enabled && victim.HasRemains, "without Corpse Explosion the skull is hidden, the remains stay");
        spell.member.isActive = true;
        yield return ctx.Wait(0.1f);
        ctx.Check(skull != null && skull.enabled, "Corpse Explosion back on, the skull shows again");

        // DefUntil keeps passing the party's turns with DEF until the Blackguard is the unit to
        // act, for up to 120 seconds.
        yield return DefUntil(ctx, bc, () => HarnessFlows.IsPlayerTurn() && bc.currentUnit == bg, 120, "the Blackguard's turn");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.4f);
        ctx.Check(LuaCombatRules.EvaluateCanCast(bg, spell),
                  "with a corpse on the field it can be cast");
        // Opening selection for the spell fills bc.currentAction, whose Targeting drives the
        // candidate and hover checks below.
        bc.BeginActionSelection("corpse_explosion");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5, "Corpse Explosion asks for a target");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.3f);
        var action = bc.currentAction;
        var candidates = bc.GetTargetCandidates(action);
        ctx.Check(candidates.Count == 1 && candidates[0] == victim, "the cursor offers the bones alone", string.Join(", ", candidates.Select(c => c.UnitName)));
        ctx.Check(rest.All(g => !bc.IsValidHoverTarget(g, action.Targeting)) && !bc.IsValidHoverTarget(bg, action.Targeting),
                  "living units aren't valid targets");
        var hover = BattleView.Instance.CursorNavigator.HoverTargets;
        ctx.Check(hover.Contains(bones), "the keyboard cursor walks to the bones",
                  string.Join(", ", hover.Select(t => t != null ? t.name : "null")));

        var at = BattleStage.ScreenPoint(victim, BattleAnchor.Root);
        // The screen point is nudged 4 pixels off the remains' root before picking, and the filter
        // only accepts units that are valid for Corpse targeting.
        var picked = at.HasValue ? BattleStage.Current.PickUnit(at.Value + new Vector2(0, 4), u => bc.IsValidHoverTarget(u, action.Targeting)) : null;
        ctx.Check(picked == victim, "the mouse picks the bones", $"at {at}, picked {picked?.UnitName ?? "nobody"}");
        ctx.Check(BattleStage.HudAnchor(victim, BattleAnchor.Finger) != null, "the target finger has somewhere to hang");
        ctx.Check(BattleUnitHover.IsRemainsSelectable() && BattleUnitHover.IsCorpseSelectable(), "aiming at remains makes them selectable");
        yield return ctx.Screenshot("corpse_aim");

        // === The bones go off ====================================================================
        var power = Mathf.Floor(victim.GetFinalStat("maxhp"));
        var living = Living(bc);
        var before = living.ToDictionary(g => g, g => g.CurrHP);
        // logMark records the current log length so that LogSince later returns only the entries
        // written by this cast.
        var logMark = BattleLog.Entries.Count;
        bc.ConfirmSelectedTarget(victim);
        yield return ctx.WaitUntil(() => !bc.targetSelectorUI.IsSelecting, 3, "the bones are confirmed");
        // The spell may resolve before this wait sees a pending charge, so both outcomes are
        // accepted here and again in the check that follows.
        yield return ctx.WaitUntil(() => bg.PendingCharge != null || !victim.HasRemains, 3, "the Blackguard charges Corpse Explosion");
        ctx.Check(bg.PendingCharge == null ? !victim.HasRemains : bg.PendingCharge.targets.SequenceEqual(new[] { victim }),
                  "...at the bones", bg.PendingCharge == null ? "already gone off" : string.Join(", ", bg.PendingCharge.targets.Select(t => t.UnitName)));
        yield return DefUntil(ctx, bc, () => !victim.HasRemains, 120, "Corpse Explosion goes off");
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => living.All(g => g.CurrHP < before[g]), 20, "every goblin is hit", false);
        yield return ctx.Wait(0.6f);

        // outgoing is read once for Want, which computes floor(max(1, power × outgoing × incoming
        // − resistance)); for example, power 40, outgoing 1, incoming 1 and resistance 5 give 35.
        var outgoing = bg.GetFinalStat("outgoingmagicdamagepercent");
        var hits = living.Select(g => (g: g, taken: before[g] - g.CurrHP, want: Want(g, power))).ToList();
        // Five hits are expected because the victim is gone from the six; the 1.01 tolerance
        // allows for one point of rounding between the game and Want.
        ctx.Check(power > 0 && hits.Count == 5 && hits.All(b => Mathf.Abs(b.taken - b.want) < 1.01f),
                  $"every living goblin takes the fallen goblin's max HP ({power}) as magic damage, less resistance",
                  string.Join(", ", hits.Select(b => $"{b.g.UnitName} -{b.taken} (want {b.want})")));
        ctx.Check(!victim.HasRemains && BattleStage.RemainsFor(victim) == null && !bc.IsValidHoverTarget(victim, TargetingRule.Corpse),
                  "the bones are gone and can't be burst again");
        var log = LogSince(logMark);
        ctx.Check(log.Contains("Corpse Explosion") && log.Contains("remains burst"),
                  "the combat log shows the spell and the bones bursting", log);
        ctx.Check(!LuaCombatRules.EvaluateCanCast(bg, spell),
                  "with the only corpse used up, it can't be cast");

        // === A fallen ally is a corpse ===========================================================
        Kill(bc, caster);
        yield return ctx.Wait(0.6f);
        // An ally's corpse is its own body: it has remains and keeps its unit view, but no bones
        // view is created.
        ctx.Check(caster.HasRemains && BattleTargeting.IsRemains(caster) && BattleStage.RemainsFor(caster) == null && BattleStage.ViewFor(caster) != null,
                  "a fallen ally is a corpse, its body (no bones)");
        ctx.Check(bc.GetTargetCandidates(spell).Contains(caster) && LuaCombatRules.EvaluateCanCast(bg, spell),
                  "Corpse Explosion can aim at the fallen ally");
        var allyPower = Mathf.Floor(caster.GetFinalStat("maxhp"));
        living = Living(bc);
        before = living.ToDictionary(g => g, g => g.CurrHP);
        // Exec fires the spell directly at the ally without going through target selection.
        yield return Exec(ctx, bc, bg, "corpse_explosion", caster);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.4f);
        var hits1 = living.Select(g => (g: g, taken: before[g] - g.CurrHP, want: Want(g, allyPower))).ToList();
        ctx.Check(hits1.All(b => Mathf.Abs(b.taken - b.want) < 1.01f),
                  $"bursting the ally hits every goblin for the ally's max HP ({allyPower})",
                  string.Join(", ", hits1.Select(b => $"{b.g.UnitName} -{b.taken} (want {b.want})")));
        ctx.Check(!caster.HasRemains && !caster.IsAlive() && BattleStage.ViewFor(caster) != null && !bc.GetTargetCandidates(spell).Contains(caster),
                  "the burst ally still lies there, no longer a corpse");

        // Revived, the ally is living again; fallen again, it is a corpse again.
        caster.Heal(Mathf.CeilToInt(caster.MaxHP));
        ctx.Check(caster.IsAlive() && !BattleTargeting.IsRemains(caster), "revived, the ally is no corpse");
        Kill(bc, caster);
        yield return ctx.Wait(0.4f);
        ctx.Check(BattleTargeting.IsRemains(caster), "fallen again, the ally is a corpse again");

        // === More goblins fall: each pile takes the back-most free slot of its lane ==============
        var killed = new List<BattleUnit>();
        // The three living goblins furthest back fall first, so each later pile has to find room
        // among the piles already on the field.
        foreach (var g in rest.Where(g => g.IsAlive()).OrderByDescending(g => g.Position.Row).Take(3).ToList())
        {
            Kill(bc, g);
            killed.Add(g);
            yield return ctx.WaitUntil(() => g.IsOffStage && BattleStage.RemainsFor(g) != null, 10, $"{g.UnitName} leaves its bones");
            if (Broke(ctx)) yield break;
            yield return ctx.Wait(0.4f);
            if (g.RemainsSlot.HasValue)
            {
                var slot = g.RemainsSlot.Value;
                var laneFoes = Living(bc).Where(o => o.Position.Column == slot.Item2).ToList();
                // The rows checked run from just behind the pile to the back row: a pile at row 0
                // with three rows checks rows 1 and 2, and a pile on the back row checks none.
                // Each of those rows must hold bones or a living goblin in the pile's lane.
                var backmost = Enumerable.Range(slot.Item1 + 1, BattleLayout.EnemyGridRows - 1 - slot.Item1)
                    .All(r => bc.EnemySlotHasRemains(r, slot.Item2) || laneFoes.Any(o => o.Position.Row == r));
                ctx.Check(backmost, g.UnitName + "'s bones lie on the back-most free slot of their lane",
                          $"bones at {slot} | {Layout(Living(bc))}");
            }
        }
        var alive = Living(bc);
        // Every pile must sit on a slot no living goblin stands on, and no two piles may share a
        // slot.
        ctx.Check(killed.All(f => f.RemainsSlot.HasValue && !alive.Any(g => OnSlot(g, f.RemainsSlot.Value))) &&
                  killed.Select(f => f.RemainsSlot).Distinct().Count() == killed.Count,
                  "every pile of bones has a free slot of its own",
                  $"{string.Join(", ", killed.Select(f => $"{f.UnitName} at {f.RemainsSlot}"))} | {Layout(alive)}");

        // A goblin stepping onto bones pushes them to a free slot.
        var goblinMember = ((BattleEnemy)victim).enemyMember.EnemyID;
        var hasStanding = killed.FirstOrDefault(f => f.HasRemains && Living(bc).Any(g => g.Position.Column == f.RemainsSlot.Value.Item2));
        if (ctx.Check(hasStanding != null && FreeSlot().HasValue, "bones with a living goblin in their lane, and a free slot"))
        {
            var under = hasStanding.RemainsSlot.Value;
            // The first living goblin in the pile's lane is moved onto the pile's row;
            // SettleRemains is then called so the bones get pushed away.
            Living(bc).First(g => g.Position.Column == under.Item2).ChangeRow(under.Item1);
            bc.SettleRemains();
            yield return ctx.Wait(0.5f);
            ctx.Check(BonesSettled(hasStanding) && hasStanding.RemainsSlot.Value != under,
                      "a goblin stepping onto bones pushes them to a free slot",
                      $"{under} -> {hasStanding.RemainsSlot}");
        }

        // A goblin summoned onto bones pushes them to a free slot while there is one.
        var summonOnto = killed.FirstOrDefault(f => f.HasRemains);
        // Summoning onto the bones can only push them aside while FreeSlot still finds an empty
        // slot.
        if (ctx.Check(summonOnto != null && FreeSlot().HasValue, "bones to summon onto, and a free slot", FreeSlot()?.ToString()))
        {
            var sumAt = summonOnto.RemainsSlot.Value;
            var summoned = bc.SummonEnemy(goblinMember, sumAt.Item1, sumAt.Item2);
            if (!ctx.Check(summoned != null, "a goblin is summoned onto the bones", $"{sumAt}")) yield break;
            yield return Stun(ctx, bc, summoned);
            yield return ctx.Wait(0.5f);
            ctx.Check(BonesSettled(summonOnto) && summonOnto.RemainsSlot.Value != sumAt,
                      "with room left, the summon pushes the bones to a free slot", $"{sumAt} -> {summonOnto.RemainsSlot}");
        }

        // ...and with no free slot left, the summon takes the pile's slot: the bones are gone.
        var last = killed.FirstOrDefault(f => f.HasRemains);
        // This branch runs only when the grid is full, so the summon cannot push the last bones
        // anywhere and must remove them.
        if (ctx.Check(last != null && !FreeSlot().HasValue, "every slot is taken by a goblin or bones",
                      Layout(Living(bc)) + " | bones " + string.Join(", ", killed.Where(f => f.HasRemains).Select(f => f.RemainsSlot))))
        {
            var sumAt = last.RemainsSlot.Value;
            logMark = BattleLog.Entries.Count;
            var summoned = bc.SummonEnemy(goblinMember, sumAt.Item1, sumAt.Item2);
            if (!ctx.Check(summoned != null, "a goblin is summoned onto the last bones' slot", $"{sumAt}")) yield break;
            yield return Stun(ctx, bc, summoned);
            yield return ctx.Wait(0.5f);
            ctx.Check(!last.HasRemains && BattleStage.RemainsFor(last) == null && !bc.EnemySlotHasRemains(sumAt.Item1, sumAt.Item2),
                      "with no room left, the summon's slot loses its bones");
            ctx.Check(LogSince(logMark).Contains("remains are gone"), "the log says the bones are gone", LogSince(logMark));
        }

        // === A pending Corpse Explosion re-aims when its target vanishes ==========================
        var spares = killed.Where(f => f.HasRemains).ToList();
        if (ctx.Check(spares.Count == 2, "two piles of bones left for the re-aim", string.Join(", ", spares.Select(p => p.UnitName))))
        {
            // The charge is built by hand and set as pending, so it can be checked without
            // casting; consuming its target should re-aim it at the remaining bones first and then
            // at the ally's body.
            var charge = ActionInstance.FromTemporaryAbility(def, bg);
            charge.SetTargets(new List<BattleUnit> { spares[0] });
            bg.PendingCharge = charge;
            bc.ConsumeRemains(spares[0], true);
            ctx.Check(charge.targets.SequenceEqual(new[] { spares[1] }), "used-up bones: the charge re-aims at the other bones",
                      string.Join(", ", charge.targets.Select(t => t.UnitName)));
            bc.ConsumeRemains(spares[1], true);
            ctx.Check(charge.targets.SequenceEqual(new[] { caster }), "no bones left: it re-aims at the ally's body",
                      string.Join(", ", charge.targets.Select(t => t.UnitName)));
            // Clearing the pending charge stops it from firing in a later turn.
            bg.PendingCharge = null;
            yield return ctx.Wait(0.3f);
            ctx.Check(spares.All(g => BattleStage.RemainsFor(g) == null), "used-up bones leave the stage");
        }

        // The whole battle log is written out as plain text for reading after the run.
        ctx.Log("combat log:\n" + LogSince(0));
        yield return ctx.Screenshot("corpse_done");

        // Expected burst damage on a goblin for a corpse of the given power.
        float Want(BattleUnit unit, float p) =>
            Mathf.Floor(Mathf.Max(1f, p * outgoing * unit.GetFinalStat("incomingmagicdamagepercent") - unit.GetFinalStat("resistance")));

        (int, int)? FreeSlot()
        {
            // The scan goes column by column and front row first, returning the first slot with
            // neither a living goblin nor bones; it returns null when every slot is taken.
            for (int col = 0; col < BattleLayout.EnemyGridCols; col++)
                for (int row = 0; row < BattleLayout.EnemyGridRows; row++)
                    if (!Living(bc).Any(u => OnSlot(u, (row, col))) && !bc.EnemySlotHasRemains(row, col))
                        return (row, col);
            return null;
        }

        // The pile still has remains on a slot no living goblin stands on, drawn on that slot.
        bool BonesSettled(BattleUnit pile) =>
            pile.HasRemains && pile.RemainsSlot.HasValue &&
            !Living(bc).Any(u => OnSlot(u, pile.RemainsSlot.Value)) &&
            BattleStage.RemainsFor(pile) is BattleRemainsView view && view.Slot == pile.RemainsSlot.Value;
    }

    /// <summary>
    /// Units removed from battle are excluded even if they are still counted as alive, so summons
    /// and step-ups are judged only against goblins on the field.
    /// </summary>
    static List<BattleUnit> Living(BattleController bc) =>
        bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
    /// <summary>
    /// OccupiesColumn decides the column, so a unit spanning several columns counts as standing on
    /// each of them.
    /// </summary>
    static bool OnSlot(BattleUnit unit, (int row, int col) slot) =>
        unit.Position != null && unit.Position.Row == slot.row && unit.OccupiesColumn(slot.col);
    static string Layout(IEnumerable<BattleUnit> units) =>
        string.Join(" ", units.Select(u => $"{u.UnitName}@{u.Position.Row},{u.Position.Column}"));
    /// <summary>
    /// The stun lasts 99 turns and goes through BattleApplyStatus with the current unit as its
    /// source; Run waits for the application to finish or time out.
    /// </summary>
    static IEnumerator Stun(HarnessContext ctx, BattleController bc, BattleUnit unit)
    {
        var plan = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
        yield return Run(ctx, bc, unit.member.BattleApplyStatus(plan, unit, bc.currentUnit, true), unit.UnitName + " is stunned");
    }
    /// <summary>
    /// HandleDeathAndContinue is started but not awaited, so each caller waits on its own condition
    /// before going on.
    /// </summary>
    static void Kill(BattleController bc, BattleUnit unit)
    {
        unit.CurrHP = 0;
        bc.KillUnit(unit);
        bc.StartCoroutine(bc.HandleDeathAndContinue(unit));
    }
    /// <summary>
    /// The action is immediate and given its target up front, then runs precharge, the pre-execute
    /// hook, execution and the executed hook in that order, with up to 15 seconds in all.
    /// </summary>
    static IEnumerator Exec(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId, BattleUnit target)
    {
        var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        action.IsImmediate = true;
        action.SetTargets(new List<BattleUnit> { target });
        IEnumerator Go()
        {
            yield return bc.PrechargeAction(action);
            yield return LuaHookDispatcher.Run("onPreExecute", action);
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
            yield return LuaHookDispatcher.Run("onActionExecuted", action);
        }
        yield return Run(ctx, bc, Go(), caster.UnitName + " uses " + actionId, 15);
    }
    /// <summary>
    /// The routine runs on the battle controller as a nested coroutine; done is set only when it
    /// ends, so a routine that stalls makes WaitUntil fail after the given number of seconds.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10)
    {
        var done = false;
        bc.StartCoroutine(Wrapper());
        yield return ctx.WaitUntil(() => done, seconds, name);
        IEnumerator Wrapper() { yield return routine; done = true; }
    }

    /// <summary>
    /// An empty step list counts as not broken; otherwise only the most recent step decides.
    /// </summary>
    static bool Broke(HarnessContext ctx) => ctx.Steps.Count > 0 && !ctx.Steps.Last().passed;

    // Log entries carry rich-text tags; the log assertions read the plain words
    static string LogSince(int index)
    {
        // An index at or past the end of the log gives an empty string.
        return string.Join("\n", BattleLog.Entries.Skip(index).Select(e => Plain(e.Text)));
    }

    /// <summary>
    /// The lazy pattern strips each tag on its own, so "&lt;b&gt;Corpse&lt;/b&gt; Explosion"
    /// becomes "Corpse Explosion"; null text becomes empty.
    /// </summary>
    static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, "<.*?>", string.Empty);

    // Passes the party's turns with DEF until done() holds, the battle ends or time runs out
    static IEnumerator DefUntil(HarnessContext ctx, BattleController bc, Func<bool> done, float seconds, string name)
    {
        // The deadline uses real time, so a change to the time scale does not stretch or shrink
        // the limit.
        float deadline = Time.realtimeSinceStartup + seconds;
        while (!done() && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.2f);
                // Checking again after the first short wait avoids spending a DEF on the very turn
                // that done() was waiting for.
                if (done()) break;
                yield return ctx.Wait(0.3f);
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                if (Broke(ctx)) yield break;
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting,
                                           5, "DEF takes the turn");
                // If DEF opened target selection instead of ending the turn, Confirm is pressed to
                // finish it.
                if (bc.IsTargetSelecting)
                    yield return ctx.Press(KeyBindingManager.GameAction.Confirm, frames: 3);
            }
            else
            {
                // On other units' turns the loop waits a single frame and then checks again.
                yield return null;
            }
        }
        // The final check records a pass or a failure under name, whether the loop ended on
        // done(), the end of the battle or the deadline.
        ctx.Check(done(), name, $"battle over {HarnessFlows.BattleOver()}");
    }
}
