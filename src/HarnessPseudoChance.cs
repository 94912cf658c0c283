/*
 * Tests PseudoChance.Roll first on its own and then inside a live battle. CheckRoller calls the
 * roller directly: Rolls reseeds ExpeditionRNG and resets PseudoChance before each sequence, and
 * Steady checks every sliding window of the results against floor/ceil bounds. Scenario then
 * starts a run, enters a goblin formation, stuns the goblins, pins stats with SetStat and fires
 * attacks through Strike. It reads the outcomes back from BattleLog through Attempts, not from the
 * roller. Run hosts each coroutine on the BattleController so the harness can wait on it with a
 * timeout, and each step stops as soon as ctx.Passed turns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Party;

/// <summary>
/// Checks the pseudo-random chance roller behind hit, evasion and crit rolls. A key's first
/// uncertain roll is random on each seed, and after it any n rolls in a row hold floor/ceil of
/// n x chance. Keys rolled in between each other do not disturb one another, and certain rolls
/// draw nothing. The same is then checked in battle, from the log, against stunned goblins.
/// </summary>
public static class HarnessPseudoChance
{
    const string Seed = "harness-seed-1";
    const string Formation = "six_goblins";
    const int RollerSeeds = 400;
    /// <summary>
    /// 99 rolls at 33% gives 99 x 0.33 = 32.67, so the floor/ceil bound on the total is 32 to 33,
    /// the range checked in CheckRoller. The same value also sets the stun length in turns.
    /// </summary>
    const int RollerRolls = 99;
    const int Swings = 24;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        CheckRoller(ctx);

        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // The party is replaced before the formation is entered, so the battle is built from this
        // simulated party.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        // Only living members with no infusions and no chance-on-hit action ids qualify, and the
        // first two of them become the attackers.
        var members = bc.playerUnits.Cast<BattleUnit>()
            .Where(u => u.IsAlive()
                && u.Infusions.Count == 0
                && u.GetPassiveAndEquipmentChanceOnHitActionIds().Count == 0)
            .ToList();
        var goblins = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        if (!ctx.Check(members.Count >= 2 && goblins.Count >= 2,
            "two party members without on-hit procs, and two goblins",
            $"{members.Count} members, {goblins.Count} goblins"))
            yield break;

        // Every goblin gets a large HP pool so it survives the swings, and a stun so it never acts.
        foreach (var goblin in goblins)
        {
            // The modifier is added before CurrHP is set, so CurrHP takes the raised MaxHP.
            goblin.AddBattleModifier("maxhp", 100000, StatModifierType.Flat, "harness");
            goblin.CurrHP = goblin.MaxHP;

            // The stun lasts 99 turns, which outlasts both batches of 24 swings. The current unit
            // is passed as the source.
            var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing"))
                { RemainingTurns = RollerRolls };
            yield return Run(ctx, bc,
                goblin.member.BattleApplyStatus(stun, goblin, bc.currentUnit, true),
                $"{goblin.UnitName} is stunned");
            if (!ctx.Passed) yield break;
        }

        var p1 = members[0];
        var p2 = members[1];
        var soft = goblins[0];
        var hard = goblins[1];

        // The single & evaluates every SetStat, so each stat reports its own check even after an
        // earlier one fails. Any failure ends the scenario.
        if (!(SetStat(ctx, p1, "physicalaccuracy", 100)
            & SetStat(ctx, p2, "physicalaccuracy", 100)
            & SetStat(ctx, p1, "critchance", 0) & SetStat(ctx, p2, "critchance", 0)
            & SetStat(ctx, soft, "physicalevade", 33)
            & SetStat(ctx, hard, "physicalevade", 0)))
            yield break;

        // 33 evasion against 100% accuracy, the two attackers swinging in turn.
        var from = BattleLog.Entries.Count;
        for (int i = 0; i < Swings; i++)
        {
            // Even swings go to p1 and odd swings to p2, so each attacker swings 12 times out of
            // 24.
            yield return Strike(i % 2 == 0 ? p1 : p2, soft);
            if (!ctx.Passed) yield break;
        }
        // A null attacker counts log entries on the goblin from either member, starting at the
        // entry index taken before the loop.
        var dodges = Attempts(from, null, soft).Select(x => x.miss).ToList();
        int dodged = dodges.Count(d => d);
        ctx.Check(dodges.Count >= Swings,
            $"every swing at the 33-evasion goblin rolled ({dodges.Count} attempts)",
            $"{dodges.Count} of {Swings}");
        // At 0.33, a window of 3 gives bounds floor(0.99)=0 to ceil(0.99)=1, and a window of 4
        // gives floor(1.32)=1 to ceil(1.32)=2. These are the bounds named in the message.
        ctx.Check(Steady(dodges, 0.33, 6, out var why),
            "33 evasion, two attackers in turn: at most 1 dodge in any 3 swings, "
                + "at least 1 in any 4",
            $"{Pattern(dodges, "M", "h")} {why}");
        // With 24 attempts, 24 x 0.33 = 7.92, so 7 or 8 dodges pass.
        ctx.Check(dodged >= (int)Math.Floor(dodges.Count * 0.33)
                && dodged <= (int)Math.Ceiling(dodges.Count * 0.33),
            "33 evasion dodges a third of the swings",
            $"{dodged} of {dodges.Count}");

        // 50% crit on one attacker: its hits alternate, and the other's hits in between do
        // not disturb it — both swinging in turn at the evasion-0 goblin.
        if (!SetStat(ctx, p1, "critchance", 50))
            yield break;
        // The start index is taken again so that only this second batch is read.
        from = BattleLog.Entries.Count;
        for (int i = 0; i < Swings; i++)
        {
            yield return Strike(i % 2 == 0 ? p1 : p2, hard);
            if (!ctx.Passed) yield break;
        }
        var attempts = Attempts(from, p1, hard).ToList();
        var other = Attempts(from, p2, hard).ToList();

        var p1Hits = attempts.Where(x => !x.miss).Select(x => x.crit).ToList();
        // p1 swings on the even indices, which gives 24 / 2 = 12 attempts.
        ctx.Check(attempts.Count >= Swings / 2 && attempts.All(x => !x.miss),
            "every swing at the 0-evasion goblin lands",
            Pattern(attempts.Select(x => x.miss).ToList(), "M", "h") ?? "");
        // At 0.5 a window of 2 gives floor(1)=ceil(1)=1, so any two consecutive hits must hold
        // exactly one crit, which forces strict alternation.
        ctx.Check(Steady(p1Hits, 0.5, 6, out why),
            "50% crit: exactly every other hit crits, with another member's hits between",
            $"{Pattern(p1Hits, "C", "h")} {why}");
        // The Count > 0 term stops All from passing on an empty list.
        ctx.Check(other.Count > 0 && other.All(x => !x.crit),
            "the 0% crit member never crits",
            Pattern(other.Select(x => x.crit).ToList(), "C", "h"));

        // An attack, run as the game runs it.
        IEnumerator Strike(BattleUnit caster, BattleUnit target)
        {
            var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction("attack"), caster);
            action.IsImmediate = true;
            action.SetTargets(new[] { target });
            // Precharge, execution and the onActionExecuted hook run in sequence as one routine,
            // so a single timeout in Run covers all three.
            yield return Run(ctx, bc, Execute(), $"{caster.UnitName} attacks {target.UnitName}");

            IEnumerator Execute()
            {
                yield return bc.PrechargeAction(action);
                yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
                yield return LuaHookDispatcher.Run("onActionExecuted", action);
            }
        }
    }

    // -----------------------------------------------------------------------------------------
    // The roller on its own: 400 seeds, every roll.
    // -----------------------------------------------------------------------------------------

    static void CheckRoller(HarnessContext ctx)
    {
        // Each failing case is counted, and only the first failing seed's details are kept for the
        // failure message.
        int firstHits = 0;
        int unsteady = 0;
        string unsteadyFirst = null;
        int offTally = 0;
        string offTallyFirst = null;
        for (int seed = 0; seed < RollerSeeds; seed++)
        {
            var rolls = Rolls("pseudo-" + seed, "evade", 0.33f, RollerRolls);
            if (rolls[0]) firstHits++;
            // Here windows go up to 12. For example, 12 x 0.33 = 3.96 allows 3 or 4 hits in any 12
            // consecutive rolls.
            if (!Steady(rolls, 0.33, 12, out var why))
            {
                unsteady++;
                if (unsteadyFirst == null) unsteadyFirst = $"seed {seed}: {Pattern(rolls, "M", "h")} {why}";
            }
            int tally = rolls.Count(r => r);
            if (tally < 32 || tally > 33)
            {
                offTally++;
                if (offTallyFirst == null) offTallyFirst = $"seed {seed}: {tally}";
            }
        }

        // Across 400 seeds the band 0.25–0.41 accepts 101 to 163 first-roll hits, around the
        // expected 132.
        float fraction = firstHits / (float)RollerSeeds;
        ctx.Check(fraction > 0.25f && fraction < 0.41f,
            "the first roll is random: a 33% chance lands first on about a third of seeds",
            $"{firstHits} of {RollerSeeds}");
        ctx.Check(unsteady == 0,
            $"33% over {RollerRolls} rolls, {RollerSeeds} seeds: any n rolls in a row hold "
                + "floor/ceil of n x 33%",
            unsteady == 0 ? null : $"{unsteady} seeds off, first {unsteadyFirst}");
        ctx.Check(offTally == 0,
            $"33% lands 32-33 times in {RollerRolls} rolls on every seed",
            offTally == 0 ? null : $"{offTally} seeds off, first {offTallyFirst}");

        // The same key and seed replay.
        var first = Pattern(Rolls("pseudo-replay", "evade", 0.33f, 30), "M", "h");
        // Rolls reinitializes ExpeditionRNG with the same seed string, so the second pattern must
        // match the first character for character.
        var again = Pattern(Rolls("pseudo-replay", "evade", 0.33f, 30), "M", "h");
        ctx.Check(first == again, "the same seed replays the same rolls", first + " vs " + again);

        // Two keys rolled in between each other each alternate on their own.
        ExpeditionRNG.Initialize("pseudo-keys");
        PseudoChance.Reset();
        var left = new List<bool>();
        var right = new List<bool>();
        for (int i = 0; i < 20; i++)
        {
            left.Add(PseudoChance.Roll(ExpeditionRNG.RNGType.CombatHit, "left", null, 0.5f));
            right.Add(PseudoChance.Roll(ExpeditionRNG.RNGType.CombatHit, "right", null, 0.5f));
            // On i = 0, 3, ..., 18, which is 7 times, "right" rolls twice. That leaves left with
            // 20 rolls and right with 27, so the two keys interleave unevenly.
            if (i % 3 == 0) right.Add(PseudoChance.Roll(ExpeditionRNG.RNGType.CombatHit, "right", null, 0.5f));
        }
        // At 0.5 a window of 4 must hold exactly 2 hits and a window of 2 exactly 1.
        ctx.Check(Steady(left, 0.5, 4, out _) && Steady(right, 0.5, 4, out _),
            "two keys rolled in between each other each alternate on their own",
            "left " + Pattern(left, "C", "h") + ", right " + Pattern(right, "C", "h"));

        // Certain lands and certain misses draw nothing.
        ExpeditionRNG.Initialize("pseudo-draws");
        PseudoChance.Reset();
        int draws = 0;
        // The local handler counts every ExpeditionRNG draw until it is unsubscribed after the
        // rolls below.
        void Count(ExpeditionRNG.RNGType type, long index) => draws++;
        ExpeditionRNG.Drawn += Count;

        bool certain = true;
        for (int i = 0; i < 5; i++)
        {
            // The &= accumulates results, so one wrong outcome out of the ten rolls makes the
            // check fail.
            certain &= !PseudoChance.Roll(ExpeditionRNG.RNGType.CombatHit, "certain", null, 0f);
            certain &= PseudoChance.Roll(ExpeditionRNG.RNGType.CombatHit, "certain", null, 1f);
        }
        // This snapshot separates draws made by the certain rolls from draws made by the 0.4
        // rolls.
        int certainDraws = draws;
        for (int i = 0; i < 10; i++)
            PseudoChance.Roll(ExpeditionRNG.RNGType.CombatHit, "certain", null, 0.4f);
        // The key "certain" has only seen 0% and 100% rolls so far, so the first 0.4 roll is its
        // first uncertain one. One draw is expected over all ten rolls.
        int keyDraws = draws - certainDraws;
        ExpeditionRNG.Drawn -= Count;

        ctx.Check(certain && certainDraws == 0,
            "0% never lands, 100% always lands, and neither draws",
            $"ok {certain}, {certainDraws} draws");
        ctx.Check(keyDraws == 1, "a key draws once, on its first uncertain roll",
            $"{keyDraws} draws over 10 rolls");
        // The roller is reset again before the battle part of the scenario runs.
        PseudoChance.Reset();
    }

    static List<bool> Rolls(string seed, string kind, float chance, int count)
    {
        // Every sequence starts from a freshly seeded generator and a reset roller, then rolls one
        // key at a fixed chance.
        ExpeditionRNG.Initialize(seed);
        PseudoChance.Reset();
        var rolls = new List<bool>(count);
        for (int i = 0; i < count; i++)
            rolls.Add(PseudoChance.Roll(ExpeditionRNG.RNGType.CombatHit, kind, null, chance));
        return rolls;
    }

    /// <summary>
    /// Whether every run of 1..maxWindow rolls in a row holds floor/ceil of its length x chance.
    /// </summary>
    static bool Steady(IReadOnlyList<bool> rolls, double chance, int maxWindow, out string why)
    {
        // Windows longer than the list are skipped. An empty list passes with an empty reason.
        for (int window = 1; window <= maxWindow && window <= rolls.Count; window++)
        {
            // The 1e-6 absorbs floating error. For example, 2 x 0.5 = 1 gives low = high = 1, and
            // a product a hair above an integer does not widen the range.
            int low = (int)Math.Floor(window * chance + 1e-6);
            int high = (int)Math.Ceiling(window * chance - 1e-6);
            for (int from = 0; from + window <= rolls.Count; from++)
            {
                int hits = 0;
                for (int i = from; i < from + window; i++) if (rolls[i]) hits++;
                if (hits < low || hits > high)
                {
                    // Positions are reported 1-based, for example "rolls 4-6".
                    why = $"({hits} in rolls {from + 1}-{from + window}, expected {low}-{high})";
                    return false;
                }
            }
        }
        why = "";
        return true;
    }

    /// <summary>
    /// For example, true, false, true with "M" and "h" gives "MhM".
    /// </summary>
    static string Pattern(IReadOnlyList<bool> rolls, string yes, string no)
        => string.Concat(rolls.Select(r => r ? yes : no));

    /// <summary>
    /// The attempts logged on a target from an entry on, in order, by one attacker or by anyone:
    /// a miss, or a hit and whether it was critical.
    /// </summary>
    static IEnumerable<(bool miss, bool crit)> Attempts(int from, BattleUnit attacker, BattleUnit target)
    {
        // A null attacker matches entries from anyone. Otherwise an entry must start with the
        // attacker's log name, compared ordinally.
        string who = attacker != null ? BattleLog.Name(attacker) : null;
        string missed = " misses " + BattleLog.Name(target);
        string hit = " hits " + BattleLog.Name(target) + " for ";
        var entries = BattleLog.Entries;
        for (int i = from; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (who != null && !entry.Text.StartsWith(who, StringComparison.Ordinal)) continue;
            // Only Miss entries containing " misses <target>" and Damage entries containing " hits
            // <target> for " count, and a hit counts as critical when its text contains
            // "(critical)". Every other entry is skipped.
            if (entry.Kind == BattleLog.Kind.Miss && entry.Text.Contains(missed))
                yield return (true, false);
            else if (entry.Kind == BattleLog.Kind.Damage && entry.Text.Contains(hit))
                yield return (false, entry.Text.Contains("(critical)"));
        }
    }

    /// <summary>
    /// Brings a stat to a value with a battle modifier, and checks that it got there.
    /// </summary>
    static bool SetStat(HarnessContext ctx, BattleUnit unit, string stat, float value)
    {
        // The difference is added as a flat modifier. For example, a current accuracy of 85 with a
        // target of 100 adds +15. No modifier is added when the stat is already within 0.001.
        float current = unit.GetFinalStat(stat);
        if (!Approximately(current, value))
            unit.AddBattleModifier(stat, value - current, StatModifierType.Flat, "harness_" + stat);
        float final = unit.GetFinalStat(stat);
        return ctx.Check(Approximately(final, value),
            $"{unit.UnitName}'s {stat} set to {value}", $"{final}");
    }

    static bool Approximately(float x, float y) => Math.Abs(x - y) < 0.001f;

    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        bool done = false;
        // The routine runs on the BattleController's coroutine host. The done flag is set only
        // after the nested routine finishes, and WaitUntil gives it 10 seconds under the given
        // name.
        bc.StartCoroutine(RunOnce());
        yield return ctx.WaitUntil(() => done, 10f, name, true);

        IEnumerator RunOnce()
        {
            yield return routine;
            done = true;
        }
    }
}
