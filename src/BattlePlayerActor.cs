/*
 * Player-side battle view that plays a body pose worked out from the unit's state, and serves a
 * command-menu anchor and a turn shadow. PlayAnimationIShouldBe restarts one coroutine, which
 * resolves the pose through BattleUnitPose.Resolve and then plays it, unless a one-shot started in
 * the meantime.
 */
using System.Collections;
using UnityEngine;

public class BattlePlayerActor : BattleActor
{
    [SerializeField] public Transform commandMenuAnchor;
    [SerializeField] public GameObject turnShadow;
    private Coroutine _playAnimCoroutine;

    public override Transform GetAnchor(BattleAnchor anchor)
    {
        // Returns the serialized field, which is null if it was never assigned. All other anchors
        // go to the base class.
        if (anchor == BattleAnchor.CommandMenu)
        {
            return commandMenuAnchor;
        }

        return base.GetAnchor(anchor);
    }

    public override void PlayIdlePose()
    {
        PlayAnimationIShouldBe();
    }

    public override void SetTurnMarker(bool on)
    {
        if (turnShadow != null)
        {
            turnShadow.SetActive(on);
        }
    }

    /// <summary>
    /// Re-read the player's current job so the sprite follows job changes
    /// made after the initial spawn.
    /// </summary>
    public override void RefreshAppearance()
    {
        if (unit is BattlePlayer player)
        {
            RefreshSpriteForJob(player.partyMember.currentJob.jobId);
        }
    }

    /// <summary>
    /// The player's body pose as a pure function of unit state — see
    /// <see cref="BattleUnitPose"/>.
    /// </summary>
    public string WhatAnimationShouldIBe()
    {
        return BattleUnitPose.FromState(unit);
    }

    public void PlayAnimationIShouldBe()
    {
        // Coroutines cannot start on an inactive object, so the request is dropped.
        if (!isActiveAndEnabled || gameObject == null || !gameObject.activeInHierarchy)
        {
            return;
        }
        // Stopping the previous run means only the newest request plays its pose.
        if (_playAnimCoroutine != null)
        {
            StopCoroutine(_playAnimCoroutine);
        }

        // Records the animator's play count so the routine can tell later whether a new play
        // started.
        _playAnimCoroutine = StartCoroutine(PlayAnimationRoutine(animator != null ? animator.PlayCount : 0));
    }

    private void OnDisable()
    {
        if (_playAnimCoroutine != null)
        {
            StopCoroutine(_playAnimCoroutine);
            _playAnimCoroutine = null;
        }
    }

    private IEnumerator PlayAnimationRoutine(int playCountAtRequest)
    {
        string anim = null;

        yield return BattleUnitPose.Resolve(unit, r => anim = r);
        // Cleared before playing so the finished routine is not stopped by a later request.
        _playAnimCoroutine = null;
        // If a new play started since the request and it is a one-shot, the resolved pose is
        // dropped so it does not cut the one-shot short.
        if (animator != null && animator.PlayCount != playCountAtRequest && animator.IsPlayingOneShot)
        {
            yield break;
        }

        PlayAnimation(anim);
    }
}
