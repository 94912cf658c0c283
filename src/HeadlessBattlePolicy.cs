using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Drives battle turns from the outside through an <see cref="IBattlePolicy"/>'s
/// decisions. This makes automated battle simulation reusable outside
/// <see cref="HeadlessBattleRunner"/>.</summary>
public static class HeadlessBattlePolicy
{
    /// <summary>Plays one battle to completion through <paramref name="policy"/>'s decisions. It
    /// returns immediately if no battle is in progress. The caller is expected to have started one
    /// and waited for <see cref="BattleController.Instance"/> itself.
    ///
    /// The policy is only asked once the battle actually waits on a target or an action. After
    /// <paramref name="maxTurns"/> player turns the battle is abandoned.</summary>
    public static IEnumerator DriveUntilBattleEnds(IBattleController bc, IBattlePolicy policy, int battleIndex,
        string formationId, int maxTurns)
    {
        int turnsTaken = 0;
        // The loop ends when the battle stops or bc is null, so a null controller returns at once.
        while (bc != null && bc.battleInProgress)
        {
            // Target selection: the policy picks one target per pick, and the pick is confirmed.
            if (bc.IsTargetSelecting && bc.currentAction != null)
            {
                var liveTc = bc as BattleController;
                // The check that the selector is really selecting only applies to a live
                // BattleController; any other controller is taken at its flags.
                if (liveTc == null || liveTc.TargetSelector == null || liveTc.TargetSelector.IsSelecting)
                {
                    yield return null;
                    var observation = BattleObservationBuilder.BuildForTarget(bc, battleIndex, formationId);
                    BattleUnit chosen = null;
                    bool answered = false;
                    yield return policy.ChooseTarget(bc, observation, a => { chosen = a; answered = true; });
                    // The policy may answer from a later frame or a callback, so the drive waits
                    // on the flag and not only on the policy's own coroutine.
                    yield return new WaitUntil(() => answered);
                    // A null answer confirms nothing, so the loop asks again on the next pass
                    // while selection stays open.
                    if (chosen != null) bc.ConfirmSelectedTarget(chosen);
                    yield return null;
                    continue;
                }
            }

            if (IsWaitingOnPlayerChoice(bc))
            {
                // Counts only turns where the policy is asked for an action; target picks do not
                // use up the cap.
                if (++turnsTaken > maxTurns)
                {
                    Debug.LogWarning($"[HeadlessBattlePolicy] Exceeded {maxTurns} player turns; " +
                                     "abandoning this battle.");
                    yield break;
                }

                var observation = BattleObservationBuilder.BuildForAction(bc, battleIndex, formationId);
                ActionInstance chosen = null;
                bool answered = false;
                yield return policy.ChooseAction(bc, observation, a => { chosen = a; answered = true; });
                yield return new WaitUntil(() => answered);
                if (chosen != null) bc.BeginActionSelection(chosen);
            }

            yield return null;
        }
    }

    /// <summary>True when a player character's turn is waiting on a choice. That means a turn is
    /// being taken and it is not ending, no action is in progress, no target is being selected,
    /// and no action has been picked yet. Under a <see cref="HeadlessBattlePresenter"/>, this is
    /// true only once the presenter reports player input as open.</summary>
    public static bool IsWaitingOnPlayerChoice(IBattleState bc)
    {
        if (!bc.isTakingTurn) return false;
        var presenter = BattleController.PresenterOverride as HeadlessBattlePresenter;
        // Under the headless presenter, the flags below can look ready before input really opens,
        // so the policy would be asked too early.
        if (presenter != null && !presenter.PlayerInputOpen) return false;
        return !bc.isEndingTurn
               && !bc.isActionInProgress
               && !bc.IsTargetSelecting
               && bc.currentAction == null
               && bc.currentUnit is BattlePlayer;
    }
}
