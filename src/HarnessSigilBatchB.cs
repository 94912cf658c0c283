/*
 * Scenario hands each sigil's job id, its passives and its statuses, plus the batch's new
 * statuses, to HarnessScrap.UnknownIds, starts a fresh run and checks that HarnessScrap reports no
 * unknown ids. Inside Scenario, local helpers share captured locals: they build immediate actions,
 * drive hooks and record HP lost. The static Run helper starts any routine on the battle
 * controller and waits for it under a time limit. The other static helpers read statuses, format
 * units and statuses for messages, and strip tags from text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// The second pass over the passive and sigil battery: the Guardian, the Ranger, the Witch
/// and the Monk. It covers Haymaker's wind-up and its count of hits taken while charging,
/// the damage each passive shows, the Witch's poison and Bleed, and the Monk's combo.
/// </summary>
public static class HarnessSigilBatchB
{
    // The enemies under test are the six goblins.
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";

    /// <summary>Each sigil with the passives and statuses it brings.</summary>
    private static readonly (string Sigil, string[] Passives, string[] Statuses)[] Sigils =
    {
        ("guardian", new[] { "bastion", "shield_line" }, new[] { "haymaker", "stone_guard" }),
        ("ranger", new[] { "eagle_eye", "quarry", "spotter" }, new string[] { }),
        ("witch", new[] { "contagion", "malice", "siphon" }, new[] { "witch_doom", "bleed" }),
        ("monk", new[] { "pressure_point", "combo", "discipline" }, new[] { "roundhouse", "chi_strike" }),
    };

    /// <summary>The statuses that are new in this batch.</summary>
    private static readonly string[] NewStatuses =
    {
        "haymaker_windup", "stone_guard", "spotted", "bleed",
    };

    /// <summary>
    /// The locals declared first are captured by the local functions below, so bc, db, goblins,
    /// guard and the others must be assigned before any helper that reads them runs.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        BattleController bc;
        List<BattleUnit> goblins;
        GameDatabase db;
        int calculated;
        string hitsKey;
        BattleUnit guard, a0, b1;
        float lastHaymaker;
        BattleUnit monk;
        List<float> combo;
        List<BattleUnit> lit;
        ExpeditionState state;
        PassiveInstance disc;

        // First throws if no player unit belongs to the member, and Cast throws if an element is
        // not a BattleUnit.
        BattleUnit Unit(PartyMember m)
        {
            return bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m);
        }

        // Returns null when no goblin stands at that column and row, for example a cell that is
        // now empty.
        BattleUnit Lane(int column, int row)
        {
            return goblins.FirstOrDefault(g => g.Position.Column == column && g.Position.Row == row);
        }

        // Builds a one-off immediate action with the targets fixed up front, then runs it as a
        // single routine under Run's time limit, labelled with the caster and action id.
        IEnumerator Act(BattleUnit caster, string actionId, IEnumerable<BattleUnit> targets,
            bool preExecute = false, float seconds = 10f)
        {
            var action = ActionInstance.FromTemporaryAbility(db.GetAction(actionId), caster);
            action.IsImmediate = true;
            action.SetTargets(targets.ToList());

            IEnumerator Sequence()
            {
                // Precharge, then the optional onPreExecute hook, then execution, then
                // onActionExecuted; each step waits for the one before it to finish.
                yield return bc.PrechargeAction(action);
                if (preExecute)
                    yield return LuaHookDispatcher.Run("onPreExecute", new object[] { action });
                yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
                yield return LuaHookDispatcher.Run("onActionExecuted", new object[] { action });
            }

            yield return Run(ctx, bc, Sequence(), caster.UnitName + " uses " + actionId, seconds);
        }

        // Resetting calculated to -1 keeps a value from an earlier call from passing for this one
        // when the callback never fires.
        IEnumerator Calculate(BattleUnit caster, BattleUnit target, int damage, bool physical, string name)
        {
            calculated = -1;
            yield return Run(ctx, bc, LuaHookDispatcher.CalculateDamage(BattleUnitLua.For(caster),
                BattleUnitLua.For(target), damage, physical, value => calculated = value), name);
        }

        // An unset or non-number battle variable reads as 0, so a counter that was never written
        // still passes the equals-zero checks.
        double HaymakerHits()
        {
            var hits = bc.GetBattleVar(hitsKey);
            if (hits == null || hits.Type != DataType.Number)
                return 0d;
            return hits.Number;
        }

        // Precharging without executing puts the Guardian into wind-up. Then n physical hits from
        // b1 and one 5-point HP cost are sent through onHitTaken. With n = 2 there are three hook
        // calls and the expected count is 2. Next the same action executes against a0, and both
        // the status and the counter must clear.
        IEnumerator Haymaker(int hitsWhileCharging)
        {
            var haymakerAction = ActionInstance.FromTemporaryAbility(db.GetAction("haymaker"), guard);
            haymakerAction.IsImmediate = true;
            haymakerAction.SetTargets(new List<BattleUnit> { a0 });
            yield return Run(ctx, bc, bc.PrechargeAction(haymakerAction), "Haymaker winds up");

            ctx.Check(HasStatus(guard, "haymaker_windup") && HaymakerHits() == 0,
                string.Format("Haymaker ({0} hits): the wind-up starts at 0", hitsWhileCharging),
                string.Format("windup {0}, hits {1}", HasStatus(guard, "haymaker_windup"), HaymakerHits()));

            // While it charges, every hit the Guardian takes is counted - and HP paid as a cost
            // is not one of them.
            for (var i = 0; i < hitsWhileCharging; i++)
                yield return Run(ctx, bc, LuaHookDispatcher.Run("onHitTaken",
                    new object[] { b1, guard, 10, false, null, "physical" }),
                    "a goblin hits the winding-up Guardian");
            // The Guardian is both source and target here, with the damage kind given as cost.
            yield return Run(ctx, bc, LuaHookDispatcher.Run("onHitTaken",
                new object[] { guard, guard, 5, false, null, "cost" }), "the Guardian pays an HP cost mid-charge");
            ctx.Check(HaymakerHits() == hitsWhileCharging,
                string.Format("Haymaker counts {0} hits taken, not the HP cost", hitsWhileCharging),
                HaymakerHits().ToString());

            var before = a0.CurrHP;
            yield return Run(ctx, bc,
                LuaActionExecutor.Instance.ExecuteActionCoroutine(haymakerAction, null), "Haymaker lands");
            // The HP a0 lost to the landing, for example 40 before and 22 after gives 18.
            lastHaymaker = before - a0.CurrHP;

            yield return ctx.WaitUntil(() => !HasStatus(guard, "haymaker_windup"), 3f,
                "the wind-up comes off", false);
            ctx.Check(!HasStatus(guard, "haymaker_windup") && HaymakerHits() == 0,
                "Haymaker: the wind-up and its count clear when it lands",
                string.Format("windup {0}, hits {1}", HasStatus(guard, "haymaker_windup"), HaymakerHits()));
        }

        // Passes true so the onPreExecute hook runs, then appends the damage dealt. combo[i] is
        // therefore the damage of the i-th hit, in order.
        IEnumerator ComboHit(BattleUnit target)
        {
            var before = target.CurrHP;
            yield return Act(monk, "attack", new[] { target }, true);
            combo.Add(before - target.CurrHP);
        }

        // ToDictionary throws on a duplicate key, so lit must hold each goblin once.
        Dictionary<BattleUnit, float> Snapshot()
        {
            return lit.ToDictionary(g => g, g => g.CurrHP);
        }

        // Gives entries like "Goblin 5". Every unit in lit must be a key in before, or the lookup
        // throws.
        string Losses(Dictionary<BattleUnit, float> before)
        {
            return string.Join(", ", lit.Select(g => string.Format("{0} {1}", g.UnitName, before[g] - g.CurrHP)));
        }

        // Mathf.Approximately absorbs float rounding. An empty lit makes All return true.
        bool AllLost(Dictionary<BattleUnit, float> before, float amount)
        {
            return lit.All(g => Mathf.Approximately(before[g] - g.CurrHP, amount));
        }

        // The formation is set before onBattleEnd runs for each of the monk's passives, with true
        // passed as the second argument.
        IEnumerator WinFight(string formation)
        {
            state.currentFormation = formation;
            yield return Run(ctx, bc, LuaPassiveHooks.RunHookCoroutine(monk, "onBattleEnd",
                    passive => new object[] { BattleUnitLua.For(monk), true, new PassiveLua(passive) }),
                "a " + Ascension.EncounterKind() + " fight is won");
        }

        // Calls Discipline's onBattleStart function on its script directly and synchronously, not
        // through a coroutine.
        void StartDiscipline()
        {
            disc.GetHeader().Script.Call(disc.GetHookFunction("onBattleStart"),
                new object[] { BattleUnitLua.For(monk), new PassiveLua(disc) });
        }

        foreach (var sigil in Sigils)
        {
            foreach (var passive in sigil.Passives)
                HarnessScrap.UnknownIds(passive);
            // When the job lookup finds nothing, ?. passes a null id along with the sigil name.
            HarnessScrap.UnknownIds(ctx.Database.Get<JobJson>(sigil.Sigil)?.id, sigil.Sigil);
            foreach (var status in sigil.Statuses)
                HarnessScrap.UnknownIds(status);
        }
        HarnessScrap.UnknownIds(NewStatuses);
        RunBootstrap.NewRun(false);

        // On failure, the message gives the count and HarnessScrap's summary of the unknown ids.
        ctx.Check(HarnessScrap.TotalUnknownIds() == 0,
            "every id the sigil passives and statuses read back is a real entry",
            string.Format("{0} unknown id(s) fetched: {1}", HarnessScrap.TotalUnknownIds(),
                HarnessScrap.UnknownIdSummary()));
        yield break;
    }

    /// <summary>
    /// Gives "none" for no status. Otherwise it gives the id and the remaining turns, or "-" when
    /// there is no turn count, for example "bleed turns 3".
    /// </summary>
    private static string Describe(StatusInstance? status)
    {
        return status == null ? "none" : string.Format("{0} turns {1}", status.Header.Json.id,
            status.RemainingTurns.HasValue ? status.RemainingTurns.Value.ToString() : "-");
    }

    /// <summary>
    /// Formats each unit as Name@column,row and appends " dead" for fallen units.
    /// </summary>
    private static string Positions(IEnumerable<BattleUnit> units)
    {
        return string.Join(", ", units.Select(u => string.Format("{0}@{1},{2}{3}",
            u.UnitName, u.Position.Column, u.Position.Row, u.IsAlive() ? "" : " dead")));
    }

    /// <summary>
    /// Takes log entries from index onward, strips their tags and joins them with " | ".
    /// </summary>
    private static string LogSince(int index)
    {
        return string.Join(" | ", BattleLog.Entries.Skip(index).Select(entry => StripMarkup(entry.Text)));
    }

    /// <summary>
    /// Drive sets done only after routine finishes. If routine throws, Unity stops the coroutine,
    /// done stays false and the wait runs out after the given seconds.
    /// </summary>
    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name,
        float seconds = 10f)
    {
        var done = false;

        IEnumerator Drive()
        {
            yield return routine;
            done = true;
        }

        // Runs on the controller's coroutine scheduler, so the routine advances with the battle's
        // frames.
        bc.StartCoroutine(Drive());
        yield return ctx.WaitUntil(() => done, seconds, name, true);
    }

    /// <summary>
    /// HP and MP are filled last, after the gear is removed and the base stats are set, so they
    /// match the new maximums.
    /// </summary>
    internal static void ResetMember(PartyMember m)
    {
        foreach (var passive in m.AllKnownPassives.Values)
            passive.isActive = false;
        if (m.Personality != null)
            m.Personality.isActive = false;
        m.Mainhand = null;
        m.Offhand = null;
        m.Chest = null;
        m.Helmet = null;
        m.RelicA = null;
        m.RelicB = null;
        m.SetBaseStat("arms", 10f);
        m.SetBaseStat("bones", 8f);
        m.SetBaseStat("brains", 10f);
        m.SetBaseStat("feet", 10f);
        m.SetBaseStat("heart", 30f);
        m.SetBaseStat("lungs", 20f);
        m.CurrHP = m.GetFinalStat("maxhp");
        m.CurrMP = m.GetFinalStat("maxmp");
    }

    internal static void Learn(PartyMember m, string id)
    {
        // A passive the member already knows is flagged learned and active again instead of being
        // learned a second time.
        if (m.AllKnownPassives.TryGetValue(id, out var passive))
        {
            passive.learned = true;
            passive.isActive = true;
            return;
        }
        m.LearnPassive(id);
    }

    internal static bool HasStatus(BattleUnit unit, string status)
    {
        // A status that is expiring counts as absent.
        return unit.member.GetAllActiveStatuses().Any(s => s.Header.Json.id == status && !s.IsExpiring);
    }

    internal static StatusInstance ActiveStatus(BattleUnit unit, string status)
    {
        // Returns null when no matching status that is not expiring is found.
        return unit.member.GetAllActiveStatuses().FirstOrDefault(s => s.Header.Json.id == status && !s.IsExpiring);
    }

    internal static string StripTags(string text)
    {
        // The lazy pattern removes each tag on its own, so "<b>hit</b> 5" becomes "hit 5".
        return Regex.Replace(text, "<.*?>", string.Empty);
    }

    internal static string StripMarkup(string text)
    {
        // LogSince uses this to clean battle log text.
        return Regex.Replace(text, "<.*?>", string.Empty);
    }
}
