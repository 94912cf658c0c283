/*
 * Declares everything the battle loop calls to show a battle, so the same loop can drive the
 * battle screen or a run that takes no input. The methods that return IEnumerator can be run as
 * coroutines: the intro, intent, step forward and back, the enemy attack flash, heals, misses,
 * hits, deaths and row moves. The void methods return at once. IsInteractive tells the loop
 * whether any input can arrive.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Everything the battle loop shows: the battlefield, turns, hovers, animations, numbers and the
/// outcome screens. <see cref="UnityBattlePresenter"/> draws them on the battle screen;
/// <see cref="HeadlessBattlePresenter"/> runs the same visuals without taking input.
/// </summary>
public interface IBattlePresenter
{
    /// <summary>False when nobody is there to give input (a simulated battle).</summary>
    bool IsInteractive { get; }

    void BuildBattlefield(IReadOnlyList<BattleUnit> roster, string backgroundId);
    IEnumerator PlayIntro();
    void ShowScreenUI();
    void SnapAllActorsToPosition();
    int TurnListLength { get; }

    void HideCommandMenu();
    void OnActionBegin(BattleUnit caster);
    void OnTurnBegin(BattleUnit unit);
    void OnPlayerTurnBegin(BattlePlayer player);
    void OnPlayerTurnEnd(BattlePlayer player);
    void OnTurnEnd(BattleUnit unit);
    void OnNoValidTargets(BattlePlayer player, ActionInstance action);

    void ClearHover();
    void SetHoverTargets(IEnumerable<BattleUnit> units);
    void ForceHover(BattleUnit unit);
    void RemoveHoverTarget(BattleUnit unit);

    /// <summary>
    /// previewedUnit defaults to null, so a call without it passes no previewed unit.
    /// </summary>
    void UpdateTurnList(IReadOnlyList<ForecastEvent> events, BattleUnit previewedUnit = null);
    void SetLockedMessage(string message);
    void ClearLockedMessage();
    void SetOverrideMessage(string message);
    /// <summary>
    /// instantHide defaults to false when it is left out.
    /// </summary>
    void ClearOverrideMessage(bool instantHide = false);

    IEnumerator PlayIntentAnimation(ActionInstance action);
    void UpdateFingerPosition(BattleUnit hovered);
    void FlashUnit(BattleUnit unit, Color color, float duration, float strength);
    void PlayReadyAnimation(BattleUnit unit);
    IEnumerator StepForward(BattleUnit unit);
    IEnumerator StepBack(BattleUnit unit);
    IEnumerator PlayEnemyAttackFlash(BattleUnit unit);
    void FlashScreen(Color color);
    IEnumerator PlayHealAnimation(BattleUnit unit, float duration, int amount, bool isCrit);
    IEnumerator ShowMissText(BattleUnit unit);
    IEnumerator PlayHitAnimation(BattleUnit unit, float duration, int damage, BattleController.HitType hitType, bool isCrit);

    /// <summary>
    /// Units can join mid-battle: adding a unit, its intro and its snap to position take a
    /// BattleEnemy, while the death sequence, remains and removal take any BattleUnit.
    /// </summary>
    void AddUnit(BattleEnemy enemy);
    void PlayUnitIntroAsync(BattleEnemy enemy);
    void SnapActorToPosition(BattleEnemy enemy);
    IEnumerator PlayDeathSequence(BattleUnit unit);
    void ShowRemains(BattleUnit unit);
    void MoveRemains(BattleUnit unit);
    void ClearRemains(BattleUnit unit, bool burst);
    IEnumerator MoveEnemyToRow(BattleEnemy enemy, int newRow);
    void RemoveUnit(BattleUnit unit);

    /// <summary>
    /// Victory arrives in one call: the XP and JP lists pair each member with an amount, followed
    /// by the totals, the gold and the loot names.
    /// </summary>
    void OnVictory(List<(PartyMember member, int xp)> xpAllocations, List<(PartyMember member, int jp)> jpAllocations,
        int totalXp, int totalJp, int totalGold, List<string> loot);
    void OnDefeat();
    void OnRunWon();
    void ClearLevelUpHighlight();
    void OnVictoryContinueClicked();
    void HighlightMemberForLevelUp(PartyMember member);
}
