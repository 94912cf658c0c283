using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Pure targeting rules. No UI, no statuses.</summary>
public static class BattleTargeting
{
    /// <summary>Battle-only targetability. <c>hide_targeting</c> blocks every rule kind.</summary>
    public static bool IsSelectable(BattleUnit unit)
    {
        // Any one active status whose hide_targeting variable is true is enough; a unit with no
        // active statuses stays selectable.
        foreach (var instance in unit.member.GetAllActiveStatuses())
        {
            if (instance.battleVariables.TryGetValue("hide_targeting", out var hide)
                && hide.CastToBool())
            {
                return false;
            }
        }
        return true;
    }

    // ---------------------------------------------------------------------
    // Canonical "what counts" predicates
    //
    // Other systems call these rather than re-deriving alive / corpse /
    // removed state, so the group queries and the hover-validity check
    // cannot drift apart.
    // ---------------------------------------------------------------------

    /// <summary>
    /// On the field and able to be targeted at all: not null, alive, and not
    /// removed from battle.
    /// </summary>
    private static bool IsOnField(BattleUnit unit)
    {
        return unit != null && unit.IsAlive() && !unit.IsRemovedFromBattle;
    }

    /// <summary>Whether this rule counts the dead as targetable (honorifics).</summary>
    public static bool IncludesDead(TargetingRule rule)
    {
        return rule == TargetingRule.AllyIncludingDead
            || rule == TargetingRule.AlliesIncludingDead
            || rule == TargetingRule.OptionalIncludingDead
            || rule == TargetingRule.OtherIncludingDeadAllies
            || rule == TargetingRule.Corpse;
    }

    /// <summary>
    /// Whether this is one of the <c>_other</c> rules, excluding the casting
    /// unit from its own set.
    /// </summary>
    public static bool ExcludesSelf(TargetingRule rule)
    {
        return rule == TargetingRule.Other
            || rule == TargetingRule.OtherIncludingDeadAllies
            || rule == TargetingRule.AllyOther
            || rule == TargetingRule.AlliesOther
            || rule == TargetingRule.RandomAllyOther
            || rule == TargetingRule.OptionalAllyOther;
    }

    /// <summary>
    /// True for a dead unit still on the field that has remains: its corpse.
    /// </summary>
    public static bool IsRemains(BattleUnit unit)
    {
        return unit != null
            && !unit.IsAlive()
            && unit.HasRemains
            && !unit.IsRemovedFromBattle;
    }

    /// <summary>Every corpse still on the field.</summary>
    public static List<BattleUnit> Remains(IEnumerable<BattleUnit> roster)
    {
        return roster.Where(IsRemains).ToList();
    }

    // ---------------------------------------------------------------------
    // Roster queries
    //
    // Every group selector funnels through these, so "who counts" is decided
    // once.
    // ---------------------------------------------------------------------

    /// <summary>Every unit in the roster, dead and alive alike.</summary>
    public static List<BattleUnit> All(IEnumerable<BattleUnit> roster)
    {
        return roster.Where(u => u != null).ToList();
    }

    /// <summary>Every unit still on the field: alive and not removed from battle.</summary>
    public static List<BattleUnit> AllAlive(IEnumerable<BattleUnit> roster)
    {
        // Dead units, corpses included, and removed units never appear here; rules that reach the
        // dead start from All instead.
        return roster.Where(IsOnField).ToList();
    }

    /// <summary>Every alive unit that can still be targeted.</summary>
    public static List<BattleUnit> AllAliveSelectable(IEnumerable<BattleUnit> roster)
    {
        return AllAlive(roster).Where(IsSelectable).ToList();
    }

    /// <summary>Every enemy still on the field, in roster order (positions untouched).</summary>
    public static List<BattleUnit> EnemiesAlive(IEnumerable<BattleUnit> roster)
    {
        // Same test as IsOnField plus the side flag, so this list and AllAlive agree on who is
        // still standing.
        return roster.Where(u => u != null && u.IsEnemy && u.IsAlive() && !u.IsRemovedFromBattle).ToList();
    }

    /// <summary>Every alive enemy that can still be targeted.</summary>
    public static List<BattleUnit> EnemiesAliveSelectable(IEnumerable<BattleUnit> roster)
    {
        return EnemiesAlive(roster).Where(IsSelectable).ToList();
    }

    /// <summary>
    /// Whether the enemy has another alive enemy sharing its column in a lower
    /// row -- i.e. someone stands in front of it.
    /// </summary>
    public static bool IsEnemyBackRow(BattleEnemy enemy, IEnumerable<BattleEnemy> enemies)
    {
        foreach (var other in enemies)
        {
            // Dead or removed enemies never shield anyone, so a back-row enemy becomes front row
            // once the enemy ahead of it falls.
            if (other == enemy || !other.IsAlive() || other.IsRemovedFromBattle) continue;
            // Row numbers grow away from the front: any living enemy in a shared column with a
            // smaller row puts this one at the back.
            if (other.SharesColumnWith(enemy) && other.Position.Row < enemy.Position.Row)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Every alive front-row enemy.</summary>
    public static List<BattleUnit> FrontRowEnemiesAlive(
        IEnumerable<BattleUnit> roster, IEnumerable<BattleEnemy> enemies)
    {
        return roster.Where(u =>
        {
            var e = u as BattleEnemy;
            // Only BattleEnemy instances pass; the enemies list alone decides who blocks, so an
            // enemy missing from it blocks nobody.
            return e != null && e.IsAlive() && !e.IsRemovedFromBattle && !IsEnemyBackRow(e, enemies);
        }).ToList();
    }

    /// <summary>Every alive front-row enemy that can still be targeted.</summary>
    public static List<BattleUnit> FrontRowEnemiesSelectable(
        IEnumerable<BattleUnit> roster, IEnumerable<BattleEnemy> enemies)
    {
        return FrontRowEnemiesAlive(roster, enemies).Where(IsSelectable).ToList();
    }

    /// <summary>Every player unit still in the front row (row 0), alive but not corpses.</summary>
    public static List<BattleUnit> FrontRowAlliesAlive(IEnumerable<BattleUnit> roster)
    {
        return roster.Where(u =>
        {
            var p = u as BattlePlayer;
            // Allies have no blocking test: row 0 is the front row even when it is empty and
            // someone stands in row 1.
            return p != null && p.IsAlive() && !p.IsRemovedFromBattle && p.Position.Row == 0;
        }).ToList();
    }

    /// <summary>Every alive player unit still in the front row (row 0) that can still be retargeted.</summary>
    public static List<BattleUnit> FrontRowAlliesSelectable(IEnumerable<BattleUnit> roster)
    {
        return FrontRowAlliesAlive(roster).Where(IsSelectable).ToList();
    }

    /// <summary>
    /// Whether the unit may be hovered as a target under the given rule, with
    /// <paramref name="currentUnit"/> as the acting unit.
    /// </summary>
    public static bool IsValidHoverTarget(BattleUnit unit, TargetingRule rule, BattleUnit currentUnit)
    {
        // Removal is checked before the rule, so no rule, including Corpse or the dead-inclusive
        // ones, can reach a removed unit.
        if (unit == null || unit.IsRemovedFromBattle) return false;
        if (!IsSelectable(unit)) return false;

        switch (rule)
        {
            case TargetingRule.Enemy:
            case TargetingRule.Enemies:
            case TargetingRule.AllFrontRow:
            case TargetingRule.RandomEnemy:
            case TargetingRule.OptionalEnemy:
                return unit.IsEnemy && unit.IsAlive();
            case TargetingRule.Ally:
            case TargetingRule.AllyIncludingDead:
            case TargetingRule.Allies:
            case TargetingRule.AlliesIncludingDead:
            case TargetingRule.RandomAlly:
            case TargetingRule.OptionalAlly:
            case TargetingRule.OptionalIncludingDead:
                return !unit.IsEnemy && (unit.IsAlive() || IncludesDead(rule));
            case TargetingRule.AllyOther:
            case TargetingRule.AlliesOther:
            case TargetingRule.RandomAllyOther:
                return !unit.IsEnemy && unit != currentUnit && unit.IsAlive();
            case TargetingRule.Other:
                return unit != currentUnit && unit.IsAlive();
            case TargetingRule.OtherIncludingDeadAllies:
                // A living unit of either side or a dead ally passes; a dead enemy never does.
                return unit != currentUnit && (!unit.IsEnemy || unit.IsAlive());
            case TargetingRule.FrontRowFaction:
            case TargetingRule.EntireRow:
            case TargetingRule.Faction:
            case TargetingRule.RandomFaction:
            case TargetingRule.Any:
            case TargetingRule.All:
            case TargetingRule.RandomAny:
            case TargetingRule.OptionalAny:
            case TargetingRule.Self:
                // These rules accept anything on the field that is selectable, dead or alive, on
                // either side.
                return true;
            case TargetingRule.Corpse:
                // Only a dead unit that still has remains qualifies; a dead unit without remains
                // cannot be hovered.
                return IsRemains(unit);
            default:
                // A rule not listed here can never be hovered.
                return false;
        }
    }

    /// <summary>
    /// The index of the matching candidate whose slot is nearest the origin's
    /// slot. Returns -1 with no candidates, no origin, or no match.
    /// </summary>
    public static int ClosestIndex(
        IReadOnlyList<BattleUnit> candidates,
        BattleUnit origin,
        Predicate<BattleUnit> match)
    {
        if (candidates == null || origin == null)
        {
            return -1;
        }

        // Distances are between slot positions, not row and column numbers, so the layout decides
        // which slot counts as nearest.
        var from = BattleLayout.GetSlotPosition(origin);
        var best = float.PositiveInfinity;
        var bestIndex = -1;

        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (candidate == null || !match(candidate))
            {
                continue;
            }

            var delta = BattleLayout.GetSlotPosition(candidate) - from;
            // Squared distance keeps the same order as true distance without a square root.
            var distance = delta.sqrMagnitude;
            // Strict less-than keeps the first candidate on a tie, so equal distances resolve by
            // list order.
            if (distance < best)
            {
                best = distance;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// The index of the match in the lowest occupied row -- the advanced
    /// extreme of a side's own row numbering, never a positional left or
    /// right. -1 once no candidate matches.
    /// </summary>
    public static int FrontRowIndex(
        IReadOnlyList<BattleUnit> candidates,
        Predicate<BattleUnit> match)
    {
        if (candidates == null)
        {
            return -1;
        }

        var bestIndex = -1;
        var bestRow = int.MaxValue;

        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            // Units without a position are skipped rather than treated as row 0.
            if (candidate == null || !match(candidate) || candidate.Position == null)
            {
                continue;
            }

            var row = candidate.Position.Row;
            // Equal rows do not replace the best, so the earliest match in the lowest row wins.
            if (row >= bestRow)
            {
                continue;
            }

            bestRow = row;
            bestIndex = i;
        }

        return bestIndex;
    }

    public static List<BattleUnit> HoverTargets(BattleController controller, ActionInstance action, BattleUnit unit)
    {
        var rule = action.Targeting;
        var roster = controller.Roster;
        // Every group below starts from alive and selectable units, so corpses only join through
        // the rules that use All.
        var allAlive = AllAliveSelectable(roster);
        switch (rule)
        {
            case TargetingRule.Enemies:
            case TargetingRule.Faction:
                // The side is taken from the hovered unit, so hovering an ally under Enemies
                // highlights every ally.
                return allAlive.FindAll(u => u.IsEnemy == unit.IsEnemy);
            case TargetingRule.AllFrontRow:
                return FrontRowEnemiesSelectable(roster, controller.enemyUnits);
            case TargetingRule.FrontRowFaction:
                // Front row of the clicked unit's own side: the side is the
                // thing it names, so the click only picks which side.
                return unit.IsEnemy
                    ? FrontRowEnemiesSelectable(roster, controller.enemyUnits)
                    : FrontRowAlliesSelectable(roster);
            case TargetingRule.EntireRow:
                // Despite the name, this collects the hovered unit's side in the hovered unit's
                // column.
                return allAlive.FindAll(u => u.IsEnemy == unit.IsEnemy && u.OccupiesColumn(unit.Position.Column));
            case TargetingRule.Allies:
                return allAlive.FindAll(u => !u.IsEnemy);
            case TargetingRule.AlliesIncludingDead:
                // Dead allies are included here, but hide_targeting still removes them.
                return All(roster).FindAll(u => !u.IsEnemy && !u.IsRemovedFromBattle && IsSelectable(u));
            case TargetingRule.AllyIncludingDead:
                // A single pick: only the hovered unit is highlighted, even if it is dead.
                return new List<BattleUnit> { unit };
            case TargetingRule.AlliesOther:
                return allAlive.FindAll(u => !u.IsEnemy && u != action.caster);
            case TargetingRule.All:
                return allAlive;
            case TargetingRule.RandomEnemy:
                return allAlive.FindAll(u => u.IsEnemy);
            case TargetingRule.RandomAlly:
                return allAlive.FindAll(u => !u.IsEnemy);
            case TargetingRule.RandomAllyOther:
                return allAlive.FindAll(u => !u.IsEnemy && u != action.caster);
            case TargetingRule.RandomFaction:
                return allAlive.FindAll(u => u.IsEnemy == unit.IsEnemy);
            case TargetingRule.RandomAny:
                return allAlive;
            case TargetingRule.OptionalAlly:
            case TargetingRule.OptionalEnemy:
            case TargetingRule.OptionalAny:
            case TargetingRule.OptionalIncludingDead:
                // Toggled off, the rule acts as a single pick. Toggled on, OptionalIncludingDead
                // takes every valid unit from both sides, dead included, while the others keep
                // only living units on the hovered unit's side.
                var candidates = action.IsMultiTargetToggled
                    ? (rule == TargetingRule.OptionalIncludingDead
                        ? All(roster).FindAll(u => controller.IsValidHoverTarget(u, rule) && IsSelectable(u))
                        : allAlive.FindAll(u => controller.IsValidHoverTarget(u, rule) && u.IsEnemy == unit.IsEnemy))
                    : new List<BattleUnit> { unit };
                return candidates;
            default:
                // Single-target rules and Self highlight only the hovered unit.
                return new List<BattleUnit> { unit };
        }
    }

    /// <summary>
    /// Order resolved targets right-to-left, then top-to-bottom using their
    /// resolution positions.
    /// </summary>
    /// <example>matrix:
    /// |R1C1|R1C2|
    /// |R2C1|R2C2|
    /// </example>
    public static List<T> OrderRightToLeftTopToBottom<T>(
        IEnumerable<T> targets,
        Func<T, BattleUnit> unitOf)
    {
        if (targets == null) return new List<T>();
         // Larger y sorts first, then larger x, so with y growing upward the order is top row
         // first, right to left within a row; OrderBy is stable, so full ties keep input order.
         return targets
             .OrderByDescending(target => ResolutionPosition(unitOf(target)).y)
             .ThenByDescending(target => ResolutionPosition(unitOf(target)).x)
             .ToList();
    }

    /// <summary>
    /// Where a target resolves: its slot position. Units without a position
    /// sort last.
    /// </summary>
    private static Vector2 ResolutionPosition(BattleUnit unit)
    {
        // Negative infinity makes units without a position sort last under both descending keys.
        return unit?.Position == null
            ? new Vector2(float.NegativeInfinity, float.NegativeInfinity)
            : BattleLayout.GetSlotPosition(unit);
    }
}
