using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The surface that draws a battle's units (sprite stage, placeholder stage or headless stage).
/// The presenter and the battle's scripts reach the views only through the current stage
/// (<see cref="BattleStage.Current"/>).
/// </summary>
public interface IBattleStage
{
    /// <summary>The camera the stage draws through; null when it draws nothing.</summary>
    Camera StageCamera { get; }

    /// <summary>Creates a view for every unit in the roster.</summary>
    void Build(IReadOnlyList<BattleUnit> roster);

    /// <summary>Adds a view for a unit that joined after the build.</summary>
    void AddUnit(BattleUnit unit);

    /// <summary>Hides the unit's view.</summary>
    void RemoveUnit(BattleUnit unit);

    /// <summary>Drops the unit from the stage entirely, with its remains.</summary>
    void ForgetUnit(BattleUnit unit);

    IBattleUnitView GetView(BattleUnit unit);

    /// <summary>Every view on the stage that still exists.</summary>
    IEnumerable<IBattleUnitView> Views { get; }

    void SetBackground(string backgroundId);

    /// <summary>World position of the unit's grid slot.</summary>
    Vector3 GetHomePosition(BattleUnit unit);

    IEnumerator PlayIntro();

    IEnumerator PlayUnitIntro(BattleUnit unit);

    /// <summary>How long one unit's intro slide takes.</summary>
    float UnitIntroSeconds { get; }

    void SnapAllHome();

    void SnapHome(BattleUnit unit);

    IEnumerator PlayDeath(BattleUnit unit);

    void ShowRemains(BattleUnit unit);

    void MoveRemains(BattleUnit unit);

    void ClearRemains(BattleUnit unit, bool burst);

    /// <summary>The unit's remains view, or null when it has none.</summary>
    IBattleUnitView GetRemains(BattleUnit unit);

    void PlayVictoryPoses();

    /// <summary>Lights the given party rows as warned; none clears them.</summary>
    void ShowRowWarnings(IReadOnlyList<int> partyRows);

    /// <summary>Fires projectiles from one unit at its targets; returns how long to wait for them.</summary>
    float LaunchProjectiles(BattleUnit from, IReadOnlyList<BattleUnit> targets, BattleProjectileSpec spec);

    /// <summary>Plays an effect on a unit's body; returns how long to wait for it.</summary>
    float PlayEffect(BattleUnit unit, BattleEffectSpec spec);

    /// <summary>The accepted unit under a screen point, or null.</summary>
    BattleUnit PickUnit(Vector2 screenPoint, System.Predicate<BattleUnit> accept);

    /// <summary>Hides or shows the stage while another stage stands in for it.</summary>
    void SetSuperseded(bool superseded);
}
