/*
 * Runs one scripted fight per boss or elite rule and checks the result. Fight starts a seeded run,
 * swaps in a floor-nine party whose last member is a Wizard who knows Fireball and Ice Shard,
 * enters the named formation, and hands the controller to a check routine on the first party turn.
 * The checks drive an enemy's AI through Picks and read its pending charge after each think. They
 * kill units through Fell so that death hooks run, or act through HarnessFlows.Act and compare HP
 * before and after. Every check that leaves a charge pending clears it at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The bosses' and elites' own rules, each in its fight: what an enemy picks on its turn is read
/// off its pending charge after its AI has run, and what a hit does off the units it lands on.
/// </summary>
public static class HarnessEnemyRules
{
    /// <summary>
    /// Fixed seed, so every fight starts from the same run.
    /// </summary>
    const string Seed = "harness-seed-1";

    /// <summary>The Flame Mammoth shrugs off fire: Fireball takes less from it than Ice Shard from the same caster.</summary>
    public static IEnumerator MammothResist(HarnessContext ctx) => Fight(ctx, "flame_mammoth", MammothChecks);

    /// <summary>The Archmage silences a caster: its turns put Silence on the party's spellcaster.</summary>
    public static IEnumerator ArchmageSilence(HarnessContext ctx) => Fight(ctx, "archmage", ArchmageChecks);

    /// <summary>The Lich turns on whoever fells its Skeletons: its next move is aimed at that member.</summary>
    public static IEnumerator LichHatred(HarnessContext ctx) => Fight(ctx, "lich", LichHatredChecks);

    /// <summary>The Lich raises its Skeletons again once they have fallen.</summary>
    public static IEnumerator LichSkeletons(HarnessContext ctx) => Fight(ctx, "lich", LichSkeletonChecks);

    /// <summary>The Magus Sisters' Delta Attack needs all three standing: with one down, it is never picked.</summary>
    public static IEnumerator MagusSisters(HarnessContext ctx) => Fight(ctx, "magus_sisters", MagusChecks);

    /// <summary>A fallen sister raised by the others stands up again on the stage, drawn and in her place.</summary>
    public static IEnumerator SistersRaiseMotion(HarnessContext ctx) => Fight(ctx, "magus_sisters", RaiseChecks);

    /// <summary>The Dread Knight guards its escorts: a hit aimed at one lands on the Knight.</summary>
    public static IEnumerator DreadKnightGuard(HarnessContext ctx) => Fight(ctx, "dread_knight", GuardChecks);

    /// <summary>
    /// A run with a floor-nine party of four (a Wizard among them), straight into the formation,
    /// waiting for the first party turn before the checks.
    /// </summary>
    static IEnumerator Fight(HarnessContext ctx, string formation, Func<HarnessContext, BattleController, IEnumerator> checks)
    {
        // Each flow step is followed by a ctx.Passed check, so a failed step ends the fight before
        // later steps touch state that was never set up.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Set on the new run's settings and never reset here, so enemy turns resolve at once for
        // the rest of the run.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        // Replaces the run's party with a generated one of four members, built through floor nine.
        var party = PartyProgressionSimulator.CreatePartyThroughFloor(9, 4);
        ExpeditionState.Instance.party = party;
        PartyMember wizard = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("wizard");
        foreach (string id in new[] { "fireball", "ice_shard" }) wizard.LearnActive(id);
        // The Wizard takes the last slot (index 3 with four members); Caster later finds it
        // because it knows fireball.
        party.PartyMembers[party.PartyMembers.Count - 1] = wizard;
        // Every member, the new Wizard included, starts at final max HP and MP.
        foreach (var m in party.PartyMembers) { m.CurrHP = m.GetFinalStat("maxhp"); m.CurrMP = m.GetFinalStat("maxmp"); }

        yield return HarnessFlows.EnterFormation(ctx, formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // The checks get the controller only after the first party turn, so they start from a
        // state in which the party can act.
        yield return checks(ctx, BattleController.Instance);
        // Taken whether or not the checks passed, and named after the formation.
        yield return ctx.Screenshot(formation);
    }

    /// <summary>
    /// Lower-cased enemy id. A unit with no enemyMember or no id gives an empty string, so it never
    /// matches a formation name.
    /// </summary>
    static string Id(BattleEnemy e) => e.enemyMember?.EnemyID?.ToLowerInvariant() ?? "";

    /// <summary>
    /// Skips dead units and units removed from battle, and builds a fresh list on each call, so
    /// later deaths never change an earlier result.
    /// </summary>
    static List<BattleEnemy> Living(BattleController bc) => bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();

    /// <summary>
    /// The first living enemy with that id, or null when none stands.
    /// </summary>
    static BattleEnemy Find(BattleController bc, string id) => Living(bc).FirstOrDefault(e => Id(e) == id);

    /// <summary>
    /// The first living player unit whose member knows fireball. With Fight's swap that is the
    /// Wizard, unless an earlier member also knows the spell.
    /// </summary>
    static BattleUnit Caster(BattleController bc) =>
        bc.playerUnits.Cast<BattleUnit>().FirstOrDefault(u => u.IsAlive() && u.member is PartyMember m && m.AllKnownActions.ContainsKey("fireball"));

    /// <summary>
    /// Gives "nothing" when no charge is pending, so log strings and Contains checks never see
    /// null.
    /// </summary>
    static string Move(BattleEnemy e) => e.PendingCharge?.Id ?? "nothing";

    /// <summary>
    /// Gives " at " followed by the charge's target names, comma-joined, or an empty string when no
    /// charge is pending.
    /// </summary>
    static string Aim(BattleEnemy e) => e.PendingCharge == null ? "" : " at " + string.Join(",", e.PendingCharge.targets.Select(t => t?.UnitName));

    /// <summary>Lets the enemy pick its move up to that many times, stopping on a pick that passes.</summary>
    static IEnumerator Picks(HarnessContext ctx, BattleEnemy enemy, int times, Func<BattleEnemy, bool> wanted, List<string> picks)
    {
        // Each pass runs the AI once and records "move at targets". With times 3 and the second
        // pick wanted, two entries are logged and the loop stops. The charge left pending is
        // therefore the wanted one, or else the last one tried.
        for (int i = 0; i < times; i++)
        {
            yield return HarnessFlows.EnemyThinks(ctx, enemy);
            picks.Add(Move(enemy) + Aim(enemy));
            if (wanted(enemy)) yield break;
        }
    }

    /// <summary>Kills the enemy as a blow would: its death hook runs and its death is handled.</summary>
    static IEnumerator Fell(HarnessContext ctx, BattleController bc, BattleEnemy enemy)
    {
        // HP goes to zero before KillUnit, as after a lethal hit.
        enemy.CurrHP = 0f;
        bc.KillUnit(enemy);
        bool hooked = false;
        // The hook runs as its own coroutine on the controller; the wait fails if it hasn't
        // finished within 10 seconds.
        bc.StartCoroutine(Hook());
        yield return ctx.WaitUntil(() => hooked, 10f, enemy.UnitName + "'s death hook runs");
        // Death handling starts only after the hook and is not awaited; the fixed 0.8 s wait gives
        // it time before the caller goes on.
        bc.StartCoroutine(bc.HandleDeathAndContinue(enemy));
        yield return ctx.Wait(0.8f);

        // Sets the flag once LuaHookDispatcher has finished running onDeath for this enemy.
        IEnumerator Hook()
        {
            yield return LuaHookDispatcher.Run("onDeath", enemy);
            hooked = true;
        }
    }

    static IEnumerator MammothChecks(HarnessContext ctx, BattleController bc)
    {
        var mammoth = Find(bc, "flame_mammoth");
        var caster = Caster(bc);
        if (!ctx.Check(mammoth != null && caster != null, "the Flame Mammoth and a Wizard are in the fight")) yield break;
        // A flat 50000 bonus to max HP keeps both spells from killing the mammoth, so both damage
        // readings are complete. HP is then filled to the new maximum.
        mammoth.AddBattleModifier("maxhp", 50000f, StatModifierType.Flat, "harness");
        mammoth.CurrHP = mammoth.MaxHP;

        float before = mammoth.CurrHP;
        yield return HarnessFlows.Act(ctx, caster, "fireball", mammoth);
        // Damage is read as the drop in HP: 50800 before and 50740 after gives fire 60.
        float fire = before - mammoth.CurrHP;
        // MP is refilled between the casts, so Ice Shard isn't held back by what Fireball spent.
        caster.CurrMP = caster.GetFinalStat("maxmp");
        before = mammoth.CurrHP;
        yield return HarnessFlows.Act(ctx, caster, "ice_shard", mammoth);
        float ice = before - mammoth.CurrHP;
        ctx.Check(ice > 0f && fire < ice, "fire does less to the Flame Mammoth than ice", $"fire {fire}, ice {ice}");
    }

    static IEnumerator ArchmageChecks(HarnessContext ctx, BattleController bc)
    {
        var archmage = Find(bc, "archmage");
        var caster = Caster(bc);
        if (!ctx.Check(archmage != null && caster != null, "the Archmage and a Wizard are in the fight")) yield break;
        var picks = new List<string>();
        // Up to three picks, stopping on a move whose id contains "silence"; the check below reads
        // whichever pick is left pending.
        yield return Picks(ctx, archmage, 3, e => Move(e).Contains("silence"), picks);
        if (!ctx.Check(Move(archmage).Contains("silence"), "the Archmage picks its Silence", string.Join("; ", picks))) yield break;

        // The targets are copied to a list before acting, so the check reads the same units
        // whatever Act does to the charge.
        var silenced = archmage.PendingCharge.targets.ToList();
        // The Archmage carries out its own picked move on those targets.
        yield return HarnessFlows.Act(ctx, archmage, Move(archmage), silenced.ToArray());
        ctx.Check(silenced.Any(u => u.member.HasStatus("silence")), "its Silence lands",
            string.Join(", ", silenced.Select(u => u.UnitName + (u.member.HasStatus("silence") ? " silenced" : ""))));
        // Clears the leftover pick so that it doesn't stay pending on the Archmage.
        BattleUnitLua.For(archmage).clearPendingCharge();
    }

    static IEnumerator LichHatredChecks(HarnessContext ctx, BattleController bc)
    {
        var lich = Find(bc, "lich");
        var skeleton = Living(bc).FirstOrDefault(e => e != lich);
        // The slayer is any living member other than the one Caster finds; Caster is re-run for
        // each unit compared.
        var slayer = bc.playerUnits.Cast<BattleUnit>().FirstOrDefault(u => u.IsAlive() && u != Caster(bc));
        if (!ctx.Check(lich != null && skeleton != null && slayer != null, "the Lich, a Skeleton and a party member")) yield break;
        // One HP and no barrier, so a single attack fells the Skeleton.
        skeleton.CurrHP = 1f;
        skeleton.barrier = 0f;
        yield return HarnessFlows.Act(ctx, slayer, "attack", skeleton);
        if (!ctx.Check(!skeleton.IsAlive(), $"{slayer.UnitName} fells a Skeleton", skeleton.CurrHP.ToString())) yield break;

        var picks = new List<string>();
        // Up to two picks, stopping once the Lich's charge targets the slayer.
        yield return Picks(ctx, lich, 2, e => e.PendingCharge != null && e.PendingCharge.targets.Contains(slayer), picks);
        ctx.Check(lich.PendingCharge != null && lich.PendingCharge.targets.Contains(slayer),
            $"the Lich turns on {slayer.UnitName}", string.Join("; ", picks));
        BattleUnitLua.For(lich).clearPendingCharge();
    }

    static IEnumerator LichSkeletonChecks(HarnessContext ctx, BattleController bc)
    {
        var lich = Find(bc, "lich");
        // Captured while the Skeletons are alive, so the fallen ones can be recognised later among
        // the Lich's targets.
        var skeletons = Living(bc).Where(e => e != lich).ToList();
        if (!ctx.Check(lich != null && skeletons.Count > 0, "the Lich and its Skeletons", skeletons.Count.ToString())) yield break;
        // Felled one at a time; each death hook and its handling run before the next Skeleton
        // falls.
        foreach (var skeleton in skeletons) yield return Fell(ctx, bc, skeleton);
        ctx.Check(Living(bc).All(e => e == lich), "the Skeletons have fallen");

        var picks = new List<string>();
        // Up to three picks, stopping when any target is one of the fallen Skeletons.
        yield return Picks(ctx, lich, 3, e => e.PendingCharge != null && e.PendingCharge.targets.Any(t => skeletons.Contains(t)), picks);
        if (!ctx.Check(lich.PendingCharge != null && lich.PendingCharge.targets.Any(t => skeletons.Contains(t)),
                "the Lich calls on its fallen Skeletons", string.Join("; ", picks))) yield break;
        yield return HarnessFlows.Act(ctx, lich, Move(lich), lich.PendingCharge.targets.ToArray());
        // Passes when at least one Skeleton stands; the detail lists each Skeleton with its HP.
        ctx.Check(skeletons.Any(s => s.IsAlive()), "Skeletons stand again",
            string.Join(", ", skeletons.Select(s => s.UnitName + " " + s.CurrHP)));
        BattleUnitLua.For(lich).clearPendingCharge();
    }

    static IEnumerator MagusChecks(HarnessContext ctx, BattleController bc)
    {
        // cindy is the sister whose picks are watched, sandy is the one felled, and mindy only
        // needs to be present.
        var polly = Find(bc, "cindy");
        var fallen = Find(bc, "sandy");
        if (!ctx.Check(polly != null && fallen != null && Find(bc, "mindy") != null, "all three sisters are in the fight")) yield break;
        yield return Fell(ctx, bc, fallen);

        var picks = new List<string>();
        // Picks stops early on delta_attack, but the check below passes only when no logged pick
        // starts with it, so an early stop is the failing case.
        yield return Picks(ctx, polly, 3, e => Move(e) == "delta_attack", picks);
        ctx.Check(!picks.Any(p => p.StartsWith("delta_attack")), "with a sister down, Delta Attack is never picked", string.Join("; ", picks));
        BattleUnitLua.For(polly).clearPendingCharge();
    }

    static IEnumerator RaiseChecks(HarnessContext ctx, BattleController bc)
    {
        var fallen = Find(bc, "sandy");
        // Only cindy and mindy can be raisers; the fallen sister is left out.
        var sisters = Living(bc).Where(e => e != fallen && (Id(e) == "cindy" || Id(e) == "mindy")).ToList();
        if (!ctx.Check(fallen != null && sisters.Count > 0, "the sisters are in the fight")) yield break;
        yield return Fell(ctx, bc, fallen);

        BattleEnemy raiser = null;
        var picks = new List<string>();
        // Each sister gets up to two picks in turn, all logged in one list. The first sister whose
        // charge targets the fallen one becomes the raiser, and the rest are skipped.
        foreach (var sister in sisters)
        {
            yield return Picks(ctx, sister, 2, e => e.PendingCharge != null && e.PendingCharge.targets.Contains(fallen), picks);
            if (sister.PendingCharge != null && sister.PendingCharge.targets.Contains(fallen)) { raiser = sister; break; }
        }
        if (!ctx.Check(raiser != null, "a sister moves to raise the fallen one", string.Join("; ", picks))) yield break;
        yield return HarnessFlows.Act(ctx, raiser, Move(raiser), fallen);
        // A one-second wait lets the stage redraw the raised unit before her view is looked up.
        yield return ctx.Wait(1f);
        // The cast gives null when the stage has no view for her or the view is not a
        // MonoBehaviour.
        var view = BattleStage.ViewFor(fallen) as MonoBehaviour;
        ctx.Check(fallen.IsAlive() && view != null && view.gameObject.activeInHierarchy, "the raised sister stands on the stage again",
            $"hp {fallen.CurrHP}, view {(view != null ? view.name : "none")}");
        yield return ctx.Screenshot("sister_raised");
        BattleUnitLua.For(raiser).clearPendingCharge();
    }

    static IEnumerator GuardChecks(HarnessContext ctx, BattleController bc)
    {
        var knight = Find(bc, "dread_knight");
        // The escort is the first living enemy other than the Knight; the attacker is the first
        // living party member.
        var escort = Living(bc).FirstOrDefault(e => e != knight);
        var attacker = bc.playerUnits.Cast<BattleUnit>().FirstOrDefault(u => u.IsAlive());
        if (!ctx.Check(knight != null && escort != null && attacker != null, "the Dread Knight and an escort are in the fight")) yield break;
        float knightHp = knight.CurrHP, escortHp = escort.CurrHP;
        yield return HarnessFlows.Act(ctx, attacker, "attack", escort);
        // Passes only when the Knight lost HP and the escort's HP is unchanged within float
        // tolerance.
        ctx.Check(knight.CurrHP < knightHp && Mathf.Approximately(escort.CurrHP, escortHp),
            "the hit aimed at the escort lands on the Dread Knight",
            $"Knight {knightHp} -> {knight.CurrHP}, {escort.UnitName} {escortHp} -> {escort.CurrHP}");
    }
}
