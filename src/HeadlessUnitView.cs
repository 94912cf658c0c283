/*
 * Draws nothing: party views record clip names checked against the clip list in
 * battle_animations.json and wait out durations scaled by the animation speed option, while enemy
 * views ignore animation. Moves do not interpolate; they wait the scaled duration and then jump to
 * the end, and a ticket counter lets a newer move cancel an older one before it lands. Idle poses
 * resolve through BattleUnitPose.Resolve in a coroutine that a new request or disabling cancels.
 * Tints do nothing, and FlashColor only takes one frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One battler standing off-screen. Party members track their current clip and keep the
/// screen's animation timings; enemies never animate. Tint and flashes are render-only and
/// do nothing here.
/// </summary>
public sealed class HeadlessUnitView : BattleUnitViewBase
{
    /// <summary>
    /// Every view starts at "idle", including enemies, whose clip never changes.
    /// </summary>
    string currentClip = "idle";

    /// <summary>How many moves have been started on this view.</summary>
    public int MovesStarted => moveTicket;

    // Each move takes a new ticket; an older move that sees a newer ticket stops
    // without landing.
    int moveTicket;

    Coroutine poseRoutine;

    /// <summary>
    /// SlideIn multiplies this by its offset argument.
    /// </summary>
    const float OffScreenOffset = 1f;

    public void Build(BattleUnit battleUnit)
    {
        Bind(battleUnit);
        transform.localPosition = BattleLayout.GetSlotPosition(battleUnit);
    }

    public override Transform GetAnchor(BattleAnchor anchor) => transform;

    bool Animates => unit != null && !unit.IsEnemy;

    public override string CurrentAnimation => currentClip;

    public override void PlayAnimation(string clip, float speed = 1f)
    {
        // Empty or unknown clip names are ignored, so currentClip keeps the last valid clip. A
        // revertTo of "" therefore leaves the played clip in place.
        if (Animates && HasClip(clip))
            currentClip = clip;
    }

    public override IEnumerator PlayAnimationForDurationBlocking(string clip, float duration, float speed = 1f)
    {
        if (!Animates) yield break;
        // Example: duration 1, animationSpeed 2 and speed 1 give a wait of Wait.Duration(0.5).
        var rate = MasterSettings.Instance.gameplayOptions.animationSpeed * speed;
        PlayAnimation(clip);
        yield return new WaitForSeconds(Wait.Duration(duration / rate));
    }

    public override void PlayAnimationWithDuration(string clip, float duration, float speed = 1f, string revertTo = "")
    {
        // The caller does not wait; the clip reverts on its own after the scaled duration.
        if (Animates)
            StartCoroutine(PlayWithDuration(clip, duration, speed, revertTo));
    }

    IEnumerator PlayWithDuration(string clip, float duration, float speed, string revertTo)
    {
        var rate = MasterSettings.Instance.gameplayOptions.animationSpeed * speed;
        PlayAnimation(clip);
        yield return new WaitForSeconds(Wait.Duration(duration / rate));
        PlayAnimation(revertTo);
    }

    public override IEnumerator WaitForAnimationEnd(string clip)
    {
        // Sets the clip and takes one frame, as if the clip had just ended.
        if (!Animates || !HasClip(clip)) yield break;
        currentClip = clip;
        yield return null;
    }

    /// <summary>
    /// Resolves the unit's pose and plays it, replacing any pose still being resolved.
    /// </summary>
    public override void PlayIdlePose()
    {
        if (!Animates || !isActiveAndEnabled || !gameObject.activeInHierarchy)
            return;

        // Stopping the older routine means only the latest request applies its result.
        if (poseRoutine != null)
            StopCoroutine(poseRoutine);
        poseRoutine = StartCoroutine(PoseRoutine());
    }

    IEnumerator PoseRoutine()
    {
        string anim = null;
        yield return BattleUnitPose.Resolve(unit, r => anim = r);
        poseRoutine = null;
        // A null result from Resolve is ignored by PlayAnimation, which leaves the clip unchanged.
        PlayAnimation(anim);
    }

    void OnDisable()
    {
        // A stopped routine never clears its own handle, so it is reset here for the next
        // PlayIdlePose.
        if (poseRoutine != null)
        {
            StopCoroutine(poseRoutine);
            poseRoutine = null;
        }
    }

    public override IEnumerator FlashColor(Color color, float duration, float strength)
    {
        yield return null;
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
        => MoveLocal(transform.localPosition + (Vector3)offset, duration);

    public override IEnumerator MoveToPosition(Vector3 position, float duration)
        => MoveWorld(position, duration);

    /// <summary>
    /// The arc height changes neither the timing nor the landing point.
    /// </summary>
    public override IEnumerator MoveArcToPosition(Vector3 position, float height, float duration)
        => MoveWorld(position, duration);

    public override IEnumerator MoveHome(float duration)
    {
        yield return MoveLocal((Vector3)BattleLayout.GetSlotPosition(unit), duration);
    }

    // A move is lost once a newer move took the ticket or the view was destroyed.
    bool MoveLost(int ticket) => this == null || ticket != moveTicket;

    IEnumerator MoveLocal(Vector3 end, float duration)
    {
        duration = Wait.Duration(duration);
        // The ticket is taken when the move starts. Any later move, even from another coroutine,
        // makes this one stop at its next check.
        var ticket = ++moveTicket;
        var time = 0f;
        while (time < duration)
        {
            if (MoveLost(ticket))
                yield break;
            time += Time.deltaTime;
            yield return null;
        }

        // This re-check is needed because a newer move may start during the final yield.
        if (MoveLost(ticket))
            yield break;

        transform.localPosition = end;
    }

    IEnumerator MoveWorld(Vector3 end, float duration)
    {
        duration = Wait.Duration(duration);
        var ticket = ++moveTicket;
        var time = 0f;
        while (time < duration)
        {
            if (MoveLost(ticket))
                yield break;
            time += Time.deltaTime;
            yield return null;
        }

        if (MoveLost(ticket))
            yield break;

        // The current z is kept, so only the target's x and y apply.
        transform.position = new Vector3(end.x, end.y, transform.position.z);
    }

    public IEnumerator SlideIn(float offset, float duration)
    {
        var finalPos = BattleLayout.GetSlotPosition(unit);
        var horizontal = unit.IsEnemy ? -OffScreenOffset : OffScreenOffset;
        transform.localPosition = finalPos + new Vector2(horizontal * offset, 0f);

        // Example: MovesStarted is 4, and MoveLocal takes ticket 5. If the count is still 5
        // afterwards, nothing else moved and the slot is pinned. If another move took 6, the
        // position is left to it.
        var movesBefore = MovesStarted;
        yield return MoveLocal(finalPos, duration);

        if (this != null && MovesStarted == movesBefore + 1)
            transform.localPosition = finalPos;
    }

    [Serializable]
    sealed class ClipList
    {
        public List<SpriteAnimationClip> clips = new();
    }

    /// <summary>
    /// Loaded on first use and shared by all views. A missing file leaves the set empty, so every
    /// clip is refused.
    /// </summary>
    static HashSet<string> clipNames;

    static bool HasClip(string clip)
    {
        if (clipNames == null)
        {
            clipNames = new HashSet<string>(StringComparer.Ordinal);
            var path = System.IO.Path.Combine(Application.dataPath, "StreamingAssets/Data/battle_animations.json");
            if (System.IO.File.Exists(path))
            {
                var list = JsonUtility.FromJson<ClipList>(System.IO.File.ReadAllText(path));
                // A null list, null entries and nameless clips are skipped.
                foreach (var item in list?.clips ?? new List<SpriteAnimationClip>())
                    if (!string.IsNullOrEmpty(item?.name))
                        clipNames.Add(item.name);
            }
        }
        return !string.IsNullOrEmpty(clip) && clipNames.Contains(clip);
    }
}
