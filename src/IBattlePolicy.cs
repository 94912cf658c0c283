using System;
using System.Collections;

/// <summary>
/// Decides for the party in a battle played without a player: picks the action to begin and the
/// target to confirm, answering through the callback (possibly frames later), and hears how each
/// battle ended.
/// </summary>
public interface IBattlePolicy
{
    IEnumerator ChooseAction(IBattleState bc, BattleObservation observation, Action<ActionInstance> submit);
    IEnumerator ChooseTarget(IBattleState bc, BattleObservation observation, Action<BattleUnit> submit);
    IEnumerator OnBattleEnd(BattleEndSummary summary);
}
