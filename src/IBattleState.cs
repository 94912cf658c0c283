using System.Collections.Generic;

/// <summary>
/// What a battle shows of itself to those who watch or decide for it (policies, observation
/// builders, the headless drive): whose turn it is, what is being aimed, the two sides and the
/// turn and charge queues.
/// </summary>
public interface IBattleState
{
    BattleUnit currentUnit { get; }
    ActionInstance currentAction { get; }
    bool isTakingTurn { get; }
    bool isActionInProgress { get; }
    bool isEndingTurn { get; }
    bool battleInProgress { get; }
    bool IsTargetSelecting { get; }

    List<BattlePlayer> playerUnits { get; }
    List<BattleEnemy> enemyUnits { get; }
    Queue<BattleUnit> readyQueue { get; }
    Queue<ActionInstance> chargeQueue { get; }
    IReadOnlyList<BattleUnit> Roster { get; }

    List<BattleUnit> GetTargetCandidates(ActionInstance action);
    bool IsValidHoverTarget(BattleUnit unit, TargetingRule rule);
}
