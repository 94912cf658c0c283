/*
 * Builds serializable snapshots of a battle for an outside chooser and defines the reply and
 * end-of-battle shapes it exchanges. BuildForAction and BuildForTarget both start from BuildBase,
 * which copies the acting unit, every player unit and every enemy unit through Snapshot. Each then
 * fills only its own part: the acting unit's castable actions for "choose_action", or the pending
 * action's accepted targets for "choose_target". The battle state is only read.
 */
using System.Collections.Generic;
using System.Linq;

[System.Serializable]
public class UnitSnapshot
{
    public int UnitId;
    public string UnitName;
    public bool IsEnemy;
    /// <summary>
    /// False for a unit that is removed from battle, even if it still counts as alive.
    /// </summary>
    public bool IsAlive;
    public float Hp;
    public float MaxHp;
    public float Mp;
    public float MaxMp;
    /// <summary>
    /// Copied from the unit's Rp.
    /// </summary>
    public float Readiness;
    public int Row;
    public int Column;
    public List<string> Statuses = new List<string>();
}

[System.Serializable]
public class ActionOption
{
    public string ActionId;
    public string DisplayName;
    public float Cost;
    public string CostType;
    public string Targeting;
    public int Cooldown;
    public bool IsInstant;
}

[System.Serializable]
public class TargetOption
{
    public int UnitId;
    public string UnitName;
    public bool IsEnemy;
    /// <summary>
    /// CurrHP divided by MaxHP, so 30 of 120 gives 0.25; 0 when MaxHP is 0 or below.
    /// </summary>
    public float HpFraction;
}

[System.Serializable]
public class BattleObservation
{
    // "choose_action" or "choose_target".
    public string RequestType;
    /// <summary>
    /// BattleIndex and FormationId come from the caller, not from the battle state.
    /// </summary>
    public int BattleIndex;

    public int TurnNumber;
    public string FormationId;

    // The unit whose turn it is; null when there is no current unit.
    public UnitSnapshot ActingUnit;

    public List<UnitSnapshot> Allies = new List<UnitSnapshot>();
    public List<UnitSnapshot> Enemies = new List<UnitSnapshot>();

    public List<ActionOption> AvailableActions = new List<ActionOption>();

    // "choose_target" only: the action being targeted, and who may be chosen.
    public string PendingActionId;
    public List<TargetOption> ValidTargets = new List<TargetOption>();
}

[System.Serializable]
public class BattleActionResponse
{
    public string ActionId;
    // Unit id of the chosen target; -1 when none is given.
    public int TargetUnitId = -1;
}

[System.Serializable]
public class BattleEndSummary
{
    public int BattleIndex;
    public bool Victory;
    public string FormationId;
    public int SurvivingPlayers;
    public float PartyHpFraction;

    /// <summary>
    /// The default marks a summary apart from the "choose_action" and "choose_target" observations.
    /// </summary>
    public string RequestType = "battle_end";
}

// Pure snapshot builder: reads the given battle state only, never mutates it.
public static class BattleObservationBuilder
{
    /// <summary>
    /// With no current unit, AvailableActions stays the empty list made by the field initializer.
    /// </summary>
    public static BattleObservation BuildForAction(IBattleState bc, int battleIndex, string formationId)
    {
        var obs = BuildBase(bc, battleIndex, formationId);
        obs.RequestType = "choose_action";

        if (bc.currentUnit != null)
        {
            // Actions still cooling down or refused by their canCast are left out, so every listed
            // option has Cooldown 0 or below.
            obs.AvailableActions = bc.currentUnit.ActiveActions.Values
                .Where(a => a.currentCooldown <= 0 && LuaCombatRules.EvaluateCanCast(bc.currentUnit, a))
                .Select(a => new ActionOption
                {
                    ActionId = a.Id,
                    DisplayName = a.GetDisplayName(),
                    Cost = a.ModifiedCost(),
                    CostType = a.CostType().ToString(),
                    Targeting = a.Targeting.ToString(),
                    Cooldown = a.currentCooldown,
                    IsInstant = LuaCombatRules.IsActionInstant(a),
                })
                .ToList();
        }
        return obs;
    }

    /// <summary>
    /// With no current action, PendingActionId stays null and ValidTargets stays empty.
    /// </summary>
    public static BattleObservation BuildForTarget(IBattleState bc, int battleIndex, string formationId)
    {
        var obs = BuildBase(bc, battleIndex, formationId);
        obs.RequestType = "choose_target";

        if (bc.currentAction != null)
        {
            obs.PendingActionId = bc.currentAction.Id;
            // Only the battle's target candidates for the pending action that its targeting accepts
            // as a hover target are offered.
            obs.ValidTargets = bc.GetTargetCandidates(bc.currentAction)
                .Where(u => bc.IsValidHoverTarget(u, bc.currentAction.Targeting))
                .Select(u => new TargetOption
                {
                    UnitId = u.UnitID,
                    UnitName = u.UnitName,
                    IsEnemy = u.IsEnemy,
                    HpFraction = u.MaxHP > 0 ? u.CurrHP / u.MaxHP : 0f,
                })
                .ToList();
        }
        return obs;
    }

    /// <summary>
    /// With no current unit, TurnNumber is 0 and ActingUnit is null. Allies and Enemies keep the
    /// order of playerUnits and enemyUnits.
    /// </summary>
    private static BattleObservation BuildBase(IBattleState bc, int battleIndex, string formationId)
    {
        var obs = new BattleObservation
        {
            BattleIndex = battleIndex,
            FormationId = formationId,
            TurnNumber = bc.currentUnit?.TurnNumber ?? 0,
            ActingUnit = Snapshot(bc.currentUnit),
        };
        foreach (var unit in bc.playerUnits) obs.Allies.Add(Snapshot(unit));
        foreach (var unit in bc.enemyUnits) obs.Enemies.Add(Snapshot(unit));
        return obs;
    }

    /// <summary>
    /// A null unit gives a null snapshot. A unit with no Position reads as row 0, column 0.
    /// Statuses holds the id from each status header.
    /// </summary>
    private static UnitSnapshot Snapshot(BattleUnit unit)
    {
        if (unit == null) return null;
        return new UnitSnapshot
        {
            UnitId = unit.UnitID,
            UnitName = unit.UnitName,
            IsEnemy = unit.IsEnemy,
            IsAlive = unit.IsAlive() && !unit.IsRemovedFromBattle,
            Hp = unit.CurrHP,
            MaxHp = unit.MaxHP,
            Mp = unit.CurrMP,
            MaxMp = unit.MaxMP,
            Readiness = unit.Rp,
            Row = unit.Position?.Row ?? 0,
            Column = unit.Position?.Column ?? 0,
            Statuses = unit.member.AllStatuses.Values.Select(s => s.Header.Json.id).ToList(),
        };
    }
}
