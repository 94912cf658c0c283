// A non-interactive battle presenter: forwards to the regular presenter and tracks
// whether player input is open.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class HeadlessBattlePresenter : IBattlePresenter
{
    /// <summary>
    /// Every forwarded member goes to this one instance, created with the presenter, so whatever
    /// UnityBattlePresenter does for a call still happens here.
    /// </summary>
    readonly UnityBattlePresenter inner = new UnityBattlePresenter();

    /// <summary>
    /// Reports the presenter as non-interactive to whoever reads IsInteractive.
    /// </summary>
    public bool IsInteractive => false;
    /// <summary>
    /// This and OnRunWon are the only members that neither forward to inner nor change state.
    /// </summary>
    public void OnDefeat() { }
    public void OnRunWon() { }

    /// <summary>
    /// The flag is cleared when PlayIntro is called, before the caller steps through the returned
    /// intro coroutine.
    /// </summary>
    public IEnumerator PlayIntro() { PlayerInputOpen = false; return inner.PlayIntro(); }
    public void BuildBattlefield(IReadOnlyList<BattleUnit> roster, string backgroundId)
        => inner.BuildBattlefield(roster, backgroundId);
    public void ShowScreenUI() => inner.ShowScreenUI();
    public void SnapAllActorsToPosition() => inner.SnapAllActorsToPosition();
    public int TurnListLength => inner.TurnListLength;
    public void HideCommandMenu() => inner.HideCommandMenu();
    public void OnActionBegin(BattleUnit caster) => inner.OnActionBegin(caster);
    public void OnTurnBegin(BattleUnit unit) => inner.OnTurnBegin(unit);
    // True while a player turn is waiting for input.
    public bool PlayerInputOpen { get; private set; }
    public void OnPlayerTurnBegin(BattlePlayer player)
    {
        // Raised before the inner call, so anything the inner presenter starts already sees input
        // open.
        PlayerInputOpen = true;
        // The command menu's Attack, Defend and Row stand among the member's actions, where a
        // policy chooses, as the menu makes them when pressed.
        foreach (var id in new[] { "attack", "defend", "row" }) player.GetOrCreateActionInstance(id);
        // Inner receives the player only after the three action instances exist.
        inner.OnPlayerTurnBegin(player);
    }
    /// <summary>
    /// Input closes before the inner presenter handles the end of the turn.
    /// </summary>
    public void OnPlayerTurnEnd(BattlePlayer player) { PlayerInputOpen = false; inner.OnPlayerTurnEnd(player); }
    /// <summary>
    /// Clears the flag for any unit's turn end, not only a player's.
    /// </summary>
    public void OnTurnEnd(BattleUnit unit) { PlayerInputOpen = false; inner.OnTurnEnd(unit); }
    public void OnNoValidTargets(BattlePlayer player, ActionInstance action)
        => inner.OnNoValidTargets(player, action);
    public void ClearHover() => inner.ClearHover();
    public void SetHoverTargets(IEnumerable<BattleUnit> units) => inner.SetHoverTargets(units);
    public void ForceHover(BattleUnit unit) => inner.ForceHover(unit);
    public void RemoveHoverTarget(BattleUnit unit) => inner.RemoveHoverTarget(unit);
    public void UpdateTurnList(IReadOnlyList<ForecastEvent> events, BattleUnit previewedUnit = null)
        => inner.UpdateTurnList(events, previewedUnit);
    public void SetLockedMessage(string message) => inner.SetLockedMessage(message);
    public void ClearLockedMessage() => inner.ClearLockedMessage();
    /// <summary>
    /// The inner coroutine is returned as-is, so the caller's yield drives its timing unchanged;
    /// the other IEnumerator members work the same way.
    /// </summary>
    public IEnumerator PlayIntentAnimation(ActionInstance action) { return inner.PlayIntentAnimation(action); }
    public void UpdateFingerPosition(BattleUnit hovered) => inner.UpdateFingerPosition(hovered);
    public void FlashUnit(BattleUnit unit, Color color, float duration, float strength)
        => inner.FlashUnit(unit, color, duration, strength);
    public void PlayReadyAnimation(BattleUnit unit) => inner.PlayReadyAnimation(unit);
    public void SetOverrideMessage(string message) => inner.SetOverrideMessage(message);
    public void ClearOverrideMessage(bool instantHide = false)
        => inner.ClearOverrideMessage(instantHide);
    public IEnumerator StepForward(BattleUnit unit) { return inner.StepForward(unit); }
    public IEnumerator StepBack(BattleUnit unit) { return inner.StepBack(unit); }
    public IEnumerator PlayEnemyAttackFlash(BattleUnit unit) { return inner.PlayEnemyAttackFlash(unit); }
    public void FlashScreen(Color color) => inner.FlashScreen(color);
    public IEnumerator PlayHealAnimation(BattleUnit unit, float duration, int amount, bool isCrit)
        { return inner.PlayHealAnimation(unit, duration, amount, isCrit); }
    public IEnumerator ShowMissText(BattleUnit unit) { return inner.ShowMissText(unit); }
    public IEnumerator PlayHitAnimation(BattleUnit unit, float duration, int damage,
        BattleController.HitType hitType, bool isCrit)
        { return inner.PlayHitAnimation(unit, duration, damage, hitType, isCrit); }
    public void AddUnit(BattleEnemy enemy) => inner.AddUnit(enemy);
    public void PlayUnitIntroAsync(BattleEnemy enemy) => inner.PlayUnitIntroAsync(enemy);
    public void SnapActorToPosition(BattleEnemy enemy) => inner.SnapActorToPosition(enemy);
    public IEnumerator PlayDeathSequence(BattleUnit unit) { return inner.PlayDeathSequence(unit); }
    public void ShowRemains(BattleUnit unit) => inner.ShowRemains(unit);
    public void MoveRemains(BattleUnit unit) => inner.MoveRemains(unit);
    public void ClearRemains(BattleUnit unit, bool burst) => inner.ClearRemains(unit, burst);
    public IEnumerator MoveEnemyToRow(BattleEnemy enemy, int newRow)
        { return inner.MoveEnemyToRow(enemy, newRow); }
    public void RemoveUnit(BattleUnit unit) => inner.RemoveUnit(unit);
    /// <summary>
    /// The allocation lists and loot pass through unchanged, as the same references.
    /// </summary>
    public void OnVictory(List<(PartyMember member, int xp)> xpAllocations,
                          List<(PartyMember member, int jp)> jpAllocations,
                          int totalXp, int totalJp, int totalGold, List<string> loot)
        => inner.OnVictory(xpAllocations, jpAllocations, totalXp, totalJp, totalGold, loot);
    public void ClearLevelUpHighlight() => inner.ClearLevelUpHighlight();
    public void OnVictoryContinueClicked() => inner.OnVictoryContinueClicked();
    public void HighlightMemberForLevelUp(PartyMember member) => inner.HighlightMemberForLevelUp(member);
}
