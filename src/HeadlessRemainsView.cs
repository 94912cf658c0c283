/*
 * Holds an enemy's remains as a bound, invisible object sitting on the fallen unit's slot, with
 * every anchor resolving to its own transform. Every animation, tint and move call returns without
 * changing anything. CurrentAnimation always reads "dead", so awaiting any of its coroutines costs
 * no frames.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// One enemy's standing remains, kept apart from the unit's own view.
/// Never animates, tints or moves.
/// </summary>
public sealed class HeadlessRemainsView : BattleUnitViewBase
{
    public void Build(BattleUnit fallen)
    {
        Bind(fallen);
        // The position is set once here. The stage's MoveRemains later re-seats it by setting
        // localPosition directly.
        transform.localPosition = BattleLayout.GetSlotPosition(fallen);
    }

    /// <summary>
    /// Every anchor kind resolves to this same transform.
    /// </summary>
    public override Transform GetAnchor(BattleAnchor anchor) => transform;

    public override void PlayAnimation(string clip, float speed = 1f)
    {
    }

    public override IEnumerator PlayAnimationForDurationBlocking(string clip, float duration, float speed = 1f)
    {
        yield break;
    }

    public override void PlayAnimationWithDuration(string clip, float duration, float speed = 1f, string revertTo = "")
    {
    }

    public override IEnumerator WaitForAnimationEnd(string clip)
    {
        yield break;
    }

    public override string CurrentAnimation => "dead";

    public override void PlayIdlePose()
    {
    }

    public override IEnumerator FlashColor(Color color, float duration, float strength)
    {
        yield break;
    }

    public override void SetTint(Color tint)
    {
    }

    public override void ClearTint()
    {
    }

    public override void PushTint(Color tint)
    {
    }

    public override void PopTint()
    {
    }

    public override void SetHoverTint(bool on)
    {
    }

    public override IEnumerator MoveByOffset(Vector2 offset, float duration)
    {
        yield break;
    }

    public override IEnumerator MoveToPosition(Vector3 position, float duration)
    {
        yield break;
    }

    public override IEnumerator MoveArcToPosition(Vector3 position, float height, float duration)
    {
        yield break;
    }

    /// <summary>
    /// The move ends without moving; only the stage repositions remains.
    /// </summary>
    public override IEnumerator MoveHome(float duration)
    {
        yield break;
    }
}
