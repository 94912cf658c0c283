using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What battle code may ask of the thing that draws one battle unit, whichever stage draws it
/// (sprite actors, placeholder bodies, headless stand-ins, remains piles). Every view is also a
/// hover target, so the cursor navigators can hover and confirm it.
/// </summary>
public interface IBattleUnitView : IHoverTarget
{
    /// <summary>The unit this view draws.</summary>
    BattleUnit Unit { get; }

    /// <summary>The view's root transform.</summary>
    Transform Root { get; }

    /// <summary>World position of the view.</summary>
    Vector3 Position { get; }

    /// <summary>Where the root would be after adding an offset.</summary>
    Vector3 GetOffsetPosition(Vector2 offset);

    /// <summary>The transform for an anchor point; null when the view has none for it.</summary>
    Transform GetAnchor(BattleAnchor anchor);

    void PlayAnimation(string clip, float speed = 1);

    IEnumerator PlayAnimationForDurationBlocking(string clip, float duration, float speed = 1);

    void PlayAnimationWithDuration(string clip, float duration, float speed = 1, string revertTo = "");

    IEnumerator WaitForAnimationEnd(string clip);

    string CurrentAnimation { get; }

    void PlayIdlePose();

    IEnumerator FlashColor(Color color, float duration, float strength);

    void SetTint(Color tint);

    void ClearTint();

    void SetHoverTint(bool on);

    void SetHoverRaise(bool on);

    void PlayHoverWobble();

    void SetTargetHighlight(bool on);

    void SetTurnMarker(bool on);

    void RefreshAppearance();

    /// <summary>Portrait for HUD panels; idlePose picks the at-rest frame. Null when there is no art.</summary>
    Sprite GetPortrait(bool idlePose = false);

    IEnumerator MoveByOffset(Vector2 offset, float duration);

    IEnumerator MoveToPosition(Vector3 position, float duration);

    IEnumerator MoveArcToPosition(Vector3 position, float height, float duration);

    IEnumerator MoveHome(float duration);

    void AddOutlinePulse(string id, Color color);

    void RemoveOutlinePulse(string id);

    void SetBodyOffset(Vector2 offset);

    void ResetBodyOffset();

    void EnableFlightHover(float speed, float amplitude, float baseOffset);

    void DisableFlightHover();

    /// <summary>Hover targets for the effect icons currently shown on this view.</summary>
    List<BattleEffectIconHoverTarget> GetActiveEffectIconHoverTargets();

    /// <summary>The view's own world-space bars, or null when it has none.</summary>
    BattleBarWidget WorldBars { get; }

    /// <summary>World-space bounds of the drawn body; false when nothing is drawn.</summary>
    bool TryGetDrawnBounds(out Bounds bounds);

    /// <summary>Runs a coroutine on the view, so it stops with the view.</summary>
    Coroutine StartCoroutine(IEnumerator routine);
}
