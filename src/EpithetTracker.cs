using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Watches one battle and grants titles to the party members who earned them.
/// Each hook reports a moment, and the moment's checks run through <see cref="Epithets.Passes"/>.
/// </summary>
public static class EpithetTracker
{
    private const string RunRevived = "revived";
    private const string RunKnockouts = "knockouts";
    private const string RunFirstToFall = "firstToFall";
    private const string RunSteals = "steals";
    private const string RunRevivesGiven = "revivesGiven";
    private const string RunStatusKills = "statusKills";
    private const string RunAct = "act";
    private const string RunActKnockouts = "actKnockouts";
    private const string RunActFights = "actFights";

    /// <summary>One battle's tallies for one unit.</summary>
    private sealed class Tally
    {
        public int damage, healing, hitsTaken, kills, turns, items, interrupts, evades, statuses;
        /// <summary>Times this member has come back from the floor, and gone down, this battle.</summary>
        public int revived, knockouts;
        /// <summary>Since his last revival.</summary>
        public int killsSinceRevive;
    }

    /// <summary>The current battle's tallies, one record per unit fielded.</summary>
    private static readonly Dictionary<BattleUnit, Tally> tallies = new Dictionary<BattleUnit, Tally>();
    /// <summary>The party at the battle's start.</summary>
    private static readonly List<BattlePlayer> party = new List<BattlePlayer>();
    /// <summary>The hit that took each unit down, kept until the kill resolves.</summary>
    private static readonly Dictionary<BattleUnit, (BattleUnit source, bool byStatus, ActionInstance action)> fatalHits
        = new Dictionary<BattleUnit, (BattleUnit, bool, ActionInstance)>();
    /// <summary>Foe kills credited to each action, this battle.</summary>
    private static readonly Dictionary<ActionInstance, int> actionKills = new Dictionary<ActionInstance, int>();
    /// <summary>Who landed the fatal blow, for every unit that has fallen.</summary>
    private static readonly Dictionary<BattleUnit, (BattleUnit source, bool byStatus, ActionInstance action)> falls
        = new Dictionary<BattleUnit, (BattleUnit, bool, ActionInstance)>();
    /// <summary>Foes that have felled a member of your party, so the match can avenge it.</summary>
    private static readonly HashSet<BattleUnit> felledAlly = new HashSet<BattleUnit>();
    /// <summary>How many members started the battle.</summary>
    private static int fielded;
    /// <summary>Foes felled this battle, minions aside.</summary>
    private static int foeKills;
    /// <summary>Damage, healing and hits taken by the whole party together, put on the table beside the per-unit counts.</summary>
    private static int partyDamage, partyHealing, partyHitsTaken;
    /// <summary>Has anyone in the party fallen yet, and who felled the last foe.</summary>
    private static bool anyFallen;
    private static BattleUnit lastKiller;
    /// <summary>What the foes were in this battle.</summary>
    private static string kind = "normal";
    /// <summary>Is this a duel, and is it a final that ends the climb?</summary>
    private static bool duel, final;
    /// <summary>The live action tree, so a check can see whether it is inside another's effect.</summary>
    private static readonly List<ActionInstance> actions = new List<ActionInstance>();
    /// <summary>The battle is open for tracking.</summary>
    private static bool open;
    /// <summary>
    /// Hooks are ignored outside Begin/Finish and while a simulation runs, so predicted outcomes
    /// never move counts or grant titles.
    /// </summary>
    private static bool Active => open && !BattleController.SimulationActive;

    /// <summary>
    /// A unit with UnpreviewedUnit set is a preview copy rather than the unit on the field, so it
    /// is never tallied or credited.
    /// </summary>
    private static bool Counts(BattleUnit unit) => unit != null && unit.UnpreviewedUnit == null;

    /// <summary>The roster slot behind a battle unit, or none for a foe.</summary>
    private static PartyMember MemberOf(BattleUnit unit) =>
        Counts(unit) && unit is BattlePlayer player ? player.partyMember : null;

    /// <summary>A member's epithet record, made on first use.</summary>
    private static MemberEpithets RecordOf(BattleUnit unit)
    {
        PartyMember member = MemberOf(unit);
        // A member's record is made the first time it is needed, so a null Epithets never stops a
        // grant or a count.
        return member == null ? null : member.Epithets ?? (member.Epithets = new MemberEpithets());
    }

    /// <summary>A unit's tallies, or none for a foe.</summary>
    private static Tally TallyOf(BattleUnit unit)
    {
        // Foes and preview copies get no tally, and callers read that null as "skip".
        if (!Counts(unit) || !(unit is BattlePlayer))
        {
            return null;
        }
        if (!tallies.TryGetValue(unit, out Tally tally))
        {
            // A party unit that was not in the Begin list, such as a member joining mid-battle,
            // still gets a fresh tally on first use.
            tallies[unit] = tally = new Tally();
        }
        return tally;
    }

    /// <summary>
    /// Opens the tracker for a battle.
    /// </summary>
    /// <param name="players">The player units on the field, by index.</param>
    public static void Begin(IEnumerable<BattlePlayer> players)
    {
        // Every per-battle table is emptied first, because the class is static and would otherwise
        // carry the last fight's kills, falls and action tree over.
        tallies.Clear();
        party.Clear();
        fatalHits.Clear();
        falls.Clear();
        actionKills.Clear();
        felledAlly.Clear();
        actions.Clear();
        foeKills = partyDamage = partyHealing = partyHitsTaken = 0;
        anyFallen = false;
        lastKiller = null;
        open = true;
        ExpeditionState state = ExpeditionState.Instance;
        kind = Ascension.EncounterKind();
        duel = state?.Duelist != null;
        // A final is a boss fight whose clear also ends the run.
        final = kind == "boss" && Map.MapManager.ClearEndsRun(state);
        // The act counters start over when a member fights in a new act.
        int act = state?.CurrentAct ?? 1;
        foreach (BattlePlayer player in players ?? new List<BattlePlayer>())
        {
            PartyMember member = player?.partyMember;
            if (member == null)
            {
                continue;
            }
            party.Add(player);
            tallies[player] = new Tally();
            MemberEpithets record = member.Epithets ?? (member.Epithets = new MemberEpithets());
            // Titles marked new are only those won in this fight.
            record.newThisFight.Clear();
            // RunAct holds the act the act counters belong to. Once it differs, knockouts and
            // fights for the act restart at zero before this fight is counted.
            if (record.Count(RunAct) != act)
            {
                record.Set(RunAct, act);
                record.Set(RunActKnockouts, 0);
                record.Set(RunActFights, 0);
            }
            // This fight is counted here at the start, so a check in the middle of the battle
            // already sees it, the first fight of an act reading 1.
            record.Add(RunActFights, 1);
        }
        // fielded counts only the players that had a party member, and it sets the first-to-fall
        // rule in OnKnockedOut.
        fielded = party.Count;
    }

    /// <summary>
    /// Closes the battle, looking once more at the result now that it is written.
    /// </summary>
    /// <param name="victory">True when the party won.</param>
    public static void Finish(bool victory)
    {
        if (!open)
        {
            return;
        }
        // Victory checks run only for a real win, never for a simulated one.
        if (victory && !BattleController.SimulationActive)
        {
            foreach (BattlePlayer player in party)
            {
                Check("victory", player, null);
            }
        }
        // Closing after the victory checks lets them run while open is still true; hooks that
        // arrive later are then ignored.
        open = false;
        actions.Clear();
    }

    #region Hooks

    /// <summary>A battle unit has taken its turn.</summary>
    public static void OnTurn(BattleUnit unit)
    {
        if (Active && TallyOf(unit) is Tally tally)
        {
            tally.turns++;
        }
    }

    /// <summary>
    /// An action or a follow-up has started resolving.
    /// </summary>
    /// <param name="action">The action playing out.</param>
    /// <param name="isProc">True for a counter, a retaliation or a repeated turn.</param>
    public static void OnActionBegin(ActionInstance action, bool isProc)
    {
        if (!Active || action == null)
        {
            return;
        }
        // Nested actions are pushed in order, so the last entry is the innermost one, which
        // revives and steals with no named source fall back to.
        actions.Add(action);
        // Only an item used on the member's own action counts; a proc that repeats an item is not
        // tallied again.
        if (!isProc && action.Type == ActionType.Item && TallyOf(action.caster) is Tally tally)
        {
            tally.items++;
            Check("item", action.caster, null);
        }
    }

    /// <summary>The action has finished resolving.</summary>
    public static void OnActionEnd(ActionInstance action)
    {
        // LastIndexOf removes the innermost copy when the same instance is nested, and an end with
        // no matching begin does nothing.
        int at = actions.LastIndexOf(action);
        if (at >= 0)
        {
            actions.RemoveAt(at);
        }
    }

    /// <summary>
    /// Damage has been dealt to a unit.
    /// </summary>
    /// <param name="attacker">Who dealt it, or none for a status tick or the environment.</param>
    /// <param name="target">Who took it.</param>
    /// <param name="damage">How much.</param>
    /// <param name="hpBefore">Health before the hit.</param>
    /// <param name="byStatus">True for a damage-over-time tick.</param>
    public static void OnHit(BattleUnit attacker, BattleUnit target, int damage, float hpBefore, bool byStatus,
        ActionInstance action)
    {
        if (!Active || !Counts(target))
        {
            return;
        }
        // Only the hit that takes health from at least 1 to below 1 is stored, so overkill on a
        // unit already down never replaces its real killer.
        if (hpBefore >= 1f && target.CurrHP < 1f)
        {
            fatalHits[target] = (attacker, byStatus, action);
        }
        // Only direct hits from a foe on a member count as hits taken; status ticks and
        // environmental damage do not.
        if (!target.IsEnemy && !byStatus && attacker != null && attacker.IsEnemy && TallyOf(target) is Tally hurt)
        {
            hurt.hitsTaken++;
            partyHitsTaken++;
        }
        // Past this point only a party member's damage to a foe is counted.
        if (!target.IsEnemy || TallyOf(attacker) is not Tally tally)
        {
            return;
        }
        // Damage is capped at the health the target had, rounded up, so overkill is not credited:
        // 50 dealt to a foe on 12.3 HP counts 13, and negative damage counts 0.
        int dealt = Mathf.Max(0, Mathf.Min(damage, Mathf.CeilToInt(hpBefore)));
        tally.damage += dealt;
        partyDamage += dealt;
        // Only a blow of at least three times the target's remaining health is judged;
        // damage-over-time ticks never are.
        if (byStatus || damage < 3f * Mathf.Max(1f, hpBefore) || Epithets.At("hit").Count == 0)
        {
            return;
        }
        // A minion's maximum health is reported as zero.
        bool minion = IsMinion(target);
        Check("hit", attacker, e =>
        {
            Table tab = Sub(e, "hit");
            tab["damage"] = damage;
            tab["foe"] = true;
            tab["minion"] = minion;
            tab["targetHp"] = hpBefore;
            tab["targetMaxHp"] = minion ? 0f : target.MaxHP;
        });
    }

    /// <summary>The blow that felled this unit, or nothing.</summary>
    public static (BattleUnit source, bool byStatus, ActionInstance action)? FatalBlow(BattleUnit unit) =>
        unit != null && falls.TryGetValue(unit, out var blow) ? blow : (((BattleUnit source, bool byStatus, ActionInstance action)?)null);

    /// <summary>An attack missed.</summary>
    public static void OnMiss(BattleUnit attacker, BattleUnit target)
    {
        if (!Active || target == null || target.IsEnemy || (attacker != null && !attacker.IsEnemy))
        {
            return;
        }
        if (TallyOf(target) is Tally tally)
        {
            tally.evades++;
            Check("evade", target, null);
        }
    }

    /// <summary>Health has been restored to a unit.</summary>
    public static void OnHealed(BattleUnit healer, BattleUnit target, float healed, bool revived)
    {
        if (!Active || !Counts(target))
        {
            return;
        }
        if (healed >= 1f && !target.IsEnemy && TallyOf(healer) is Tally tally)
        {
            int point = Mathf.FloorToInt(healed);
            tally.healing += point;
            partyHealing += point;
        }
        if (revived)
        {
            OnRevived(target, healer);
        }
    }

    /// <summary>A unit has been brought back from the floor.</summary>
    public static void OnRevived(BattleUnit unit, BattleUnit reviver)
    {
        if (!Active || TallyOf(unit) is not Tally tally)
        {
            return;
        }
        if (reviver == null && actions.Count > 0)
        {
            reviver = actions[actions.Count - 1]?.caster;
        }
        tally.revived++;
        tally.killsSinceRevive = 0;
        RecordOf(unit)?.Add(RunRevived, 1);
        Check("revive", unit, null);
        if (reviver != unit && RecordOf(reviver) is { } giver)
        {
            giver.Add(RunRevivesGiven, 1);
            Check("reviveGiven", reviver, null);
        }
    }

    /// <summary>A follow-up swallowed an enemy's own action.</summary>
    public static void OnInterrupted(BattleUnit interrupter, BattleUnit target)
    {
        if (!Active || target == null || !target.IsEnemy || TallyOf(interrupter) is not Tally tally)
        {
            return;
        }
        tally.interrupts++;
        Check("interrupt", interrupter, null);
    }

    /// <summary>A status has been put on a unit.</summary>
    public static void OnStatusApplied(StatusInstance inst, BattleUnit target, BattleUnit applier)
    {
        if (!Active || !Counts(target) || inst?.Header?.Json is not { hidden: false })
        {
            return;
        }
        if (TallyOf(applier) is Tally tally)
        {
            tally.statuses++;
        }
    }

    /// <summary>An item has been stolen by the caster of the current action.</summary>
    public static void OnItemObtained()
    {
        if (!Active || actions.Count == 0)
        {
            return;
        }
        BattleUnit winner = actions[actions.Count - 1]?.caster;
        if (RecordOf(winner) is not { } record)
        {
            return;
        }
        record.Add(RunSteals, 1);
        Check("steal", winner, null);
    }

    /// <summary>A unit has been killed.</summary>
    public static void OnKilled(BattleUnit victim)
    {
        if (!Active || !Counts(victim))
        {
            return;
        }
        // The blow is taken out of fatalHits even when the kill is not credited, and it is kept in
        // falls for FatalBlow to read.
        bool blowSeen = fatalHits.TryGetValue(victim, out var blow);
        fatalHits.Remove(victim);
        if (blowSeen)
        {
            falls[victim] = blow;
        }
        // With no hit recorded, blow is the default tuple, so the killer is null and nobody is
        // credited.
        BattleUnit killer = blow.source;
        if (!victim.IsEnemy)
        {
            OnKnockedOut(victim, killer);
            // A member felled by an ally's hand is judged as a kill for that ally.
            if (killer != null && killer != victim && !killer.IsEnemy
                && TallyOf(killer) is Tally clean)
            {
                Check("kill", killer, e => FillKill(e, foe: false, ally: true,
                    blow.byStatus, 0, avenged: false));
            }
            return;
        }
        // Minions do not count toward foeKills, lastKiller or any kill tally.
        if (IsMinion(victim))
        {
            return;
        }
        foeKills++;
        // lastKiller is set even for a foe's or environmental kill, so "lastKill" can turn false
        // for a member who is then no longer the last to fell a foe.
        lastKiller = killer;
        if (TallyOf(killer) is not Tally tally)
        {
            return;
        }
        tally.kills++;
        tally.killsSinceRevive++;
        int byAction = 0;
        // Kills the killing action has made this battle, this one included.
        // A status tick is not credited to an action.
        if (blow.action != null && !blow.byStatus)
        {
            // A missing entry leaves byAction at 0, so the first kill of an action counts 1 and a
            // second foe felled by the same action counts 2.
            actionKills.TryGetValue(blow.action, out byAction);
            actionKills[blow.action] = ++byAction;
        }
        if (blow.byStatus)
        {
            RecordOf(killer)?.Add(RunStatusKills, 1);  // a kill that was paid for by a status's own damage
        }
        // Did this foe fell a member of the party earlier?
        bool avenged = felledAlly.Contains(victim);
        Check("kill", killer, e => FillKill(e, foe: true, ally: false, blow.byStatus,
            byAction, avenged));
    }

    /// <summary>A party member has been knocked out.</summary>
    private static void OnKnockedOut(BattleUnit victim, BattleUnit killer)
    {
        if (TallyOf(victim) is not Tally tally)
        {
            return;
        }
        // Remember the foe, so that its own death counts as avenging.
        if (killer != null && killer.IsEnemy)
        {
            // Only a foe is remembered; an ally's or environmental knockout avenges nobody.
            felledAlly.Add(killer);
        }
        tally.knockouts++;
        if (!(RecordOf(victim) is { } record))
        {
            return;
        }
        record.Add(RunKnockouts, 1);
        record.Add(RunActKnockouts, 1);
        // First to fall needs at least two members fielded; otherwise no one can be first among
        // others. anyFallen is still set either way.
        bool first = !anyFallen && !(fielded < 2);
        anyFallen = true;
        if (first)
        {
            record.Add(RunFirstToFall, 1);
        }
        Check("knockout", victim, e =>
            e[RunFirstToFall] = first);
    }

    #endregion

    #region Checking

    /// <summary>
    /// Evaluates a moment's checks against one party member, granting what is earned.
    /// </summary>
    /// <param name="moment">The kind of match being reported.</param>
    /// <param name="unit">
    /// The member the report is about — the tallies it reads and the record it writes.
    /// </param>
    /// <param name="extra">Fills the moment's own details onto the table.</param>
    private static void Check(string moment, BattleUnit unit, Action<Table> extra)
    {
        PartyMember member = MemberOf(unit);
        if (member == null)
        {
            return;
        }
        Table sub = null;
        foreach (Epithets.Def def in Epithets.At(moment))
        {
            if (!Epithets.CanEarn(member, def))
            {
                continue;
            }
            // The table is built lazily, only once a title is open to earn, and then reused for
            // every definition at this moment.
            sub ??= Context(moment, unit, member, extra);
            if (Epithets.Passes(def, sub))
            {
                Epithets.Grant(member, def, unit);
            }
        }
    }

    /// <summary>Builds the data table every check reads, with defaults for the moment details.</summary>
    private static Table Context(string moment, BattleUnit unit, PartyMember member, Action<Table> extra)
    {
        Table table = Epithets.NewTable();
        table["event"] = moment;
        int standing = 0;
        foreach (BattlePlayer player in party)
        {
            if (player.IsAlive())
            {
                standing++;
            }
        }
        Table fight = Sub(table, "fight");
        fight["kind"] = kind;
        fight["duel"] = duel;
        fight["final"] = final;
        fight["fielded"] = fielded;
        fight["standing"] = standing;
        fight["foeKills"] = foeKills;
        fight["damage"] = partyDamage;
        fight["healing"] = partyHealing;
        fight["hitsTaken"] = partyHitsTaken;
        Tally tally = TallyOf(unit) ?? new Tally();
        Table self = Sub(table, "me");
        self["alive"] = unit.IsAlive();
        self["hp"] = unit.CurrHP;
        // Maximum health is filled only for victory checks and is 0 at every other moment.
        self["maxhp"] = moment == "victory" ? unit.MaxHP : 0f;
        self["startedFight"] = party.Contains(unit as BattlePlayer);
        self["damage"] = tally.damage;
        self["healing"] = tally.healing;
        self["hitsTaken"] = tally.hitsTaken;
        self["kills"] = tally.kills;
        self["turns"] = tally.turns;
        self["items"] = tally.items;
        self["interrupts"] = tally.interrupts;
        self["evades"] = tally.evades;
        self["statuses"] = tally.statuses;
        self[RunRevived] = tally.revived;
        self[RunKnockouts] = tally.knockouts;
        self["killsSinceRevive"] = tally.killsSinceRevive;
        self["lastKill"] = lastKiller != null && lastKiller == unit;
        MemberEpithets record = member.Epithets ?? (member.Epithets = new MemberEpithets());
        int mostActFights = 0;
        foreach (BattlePlayer player in party)
        {
            MemberEpithets theirs = player.partyMember?.Epithets;
            // Only members whose counters belong to the same act are compared, so stale counts
            // from an earlier act never raise the most.
            if (theirs != null && theirs.Count(RunAct) == record.Count(RunAct))
            {
                mostActFights = Mathf.Max(mostActFights, theirs.Count(RunActFights));
            }
        }
        Table run = Sub(table, "run");
        run[RunRevived] = record.Count(RunRevived);
        run[RunKnockouts] = record.Count(RunKnockouts);
        run[RunFirstToFall] = record.Count(RunFirstToFall);
        run[RunSteals] = record.Count(RunSteals);
        run[RunRevivesGiven] = record.Count(RunRevivesGiven);
        run[RunStatusKills] = record.Count(RunStatusKills);
        run[RunActKnockouts] = record.Count(RunActKnockouts);
        run[RunActFights] = record.Count(RunActFights);
        run["actFightsMost"] = mostActFights;
        // Defaults are written before extra runs, so a check always finds every field and the
        // moment's own details overwrite them.
        FillKill(table, foe: false, ally: false, byStatus: false, byAction: 0, avenged: false);
        Table hit = Sub(table, "hit");
        hit["damage"] = 0;
        hit["foe"] = false;
        hit["minion"] = false;
        hit["targetHp"] = 0;
        hit["targetMaxHp"] = 0;
        table[RunFirstToFall] = false;
        extra?.Invoke(table);
        return table;
    }

    /// <summary>Fills the kill details of the table.</summary>
    private static void FillKill(Table e, bool foe, bool ally, bool byStatus, int byAction, bool avenged)
    {
        Table kill = Sub(e, "kill");
        kill["foe"] = foe;
        kill["ally"] = ally;
        kill["byStatus"] = byStatus;
        kill["actionKills"] = byAction;
        kill["felledAlly"] = avenged;
    }

    /// <summary>Returns a nested table under the outer one, making it if absent.</summary>
    private static Table Sub(Table e, string key)
    {
        // Reusing an existing table lets extra update the defaults Context wrote instead of
        // replacing them.
        DynValue value = e.Get(key);
        if (value.Type == DataType.Table)
        {
            return value.Table;
        }
        Table sub = new Table(e.OwnerScript);
        e[key] = sub;
        return sub;
    }

    /// <summary>Is this unit a foe carrying the minion status?</summary>
    private static bool IsMinion(BattleUnit unit) =>
        unit is BattleEnemy enemy && enemy.enemyMember != null && enemy.enemyMember.HasStatus("minion");

    #endregion
}
