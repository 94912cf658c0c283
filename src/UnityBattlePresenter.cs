/*
 * Turns battle-flow calls into scene work by delegating to the current BattleStage, the BattleView
 * and InfoBoxController singletons, and HeadlessBattleHud when no view exists. The static
 * properties read these singletons again on every access, so each call sees whatever currently
 * exists. Methods that return IEnumerator do nothing until the caller runs them as coroutines, and
 * many of them stop early when the unit has no view. Most calls raise BattleStage events alongside
 * the visual work so that listeners stay in step with the battle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UnityBattlePresenter : IBattlePresenter
{
  private static IBattleStage Stage => BattleStage.Current;
  /// <summary>
  /// Unity's overloaded == treats a destroyed view as null; converting it to a real null lets the
  /// ?. calls below skip it.
  /// </summary>
  private static BattleView View => BattleView.Instance == null ? null : BattleView.Instance;
  private static InfoBoxController InfoBox => InfoBoxController.Instance == null ? null : InfoBoxController.Instance;
  /// <summary>
  /// The headless HUD is used only when no BattleView exists.
  /// </summary>
  private static HeadlessBattleHud Headless => View != null ? null : HeadlessBattleHud.Instance;

  public void BuildBattlefield(IReadOnlyList<BattleUnit> roster, string backgroundId)
  {
    // The stage is built before the HUD so that the hover targets handed to the cursor already
    // exist.
    Stage.Build(roster);
    if (View != null) { View.BuildHud(roster); View.CursorNavigator?.SetHoverTargets(BattleStage.AllHoverTargets()); }
    Stage.SetBackground(backgroundId);
  }
  public IEnumerator PlayIntro() => Stage.PlayIntro();
  public void ShowScreenUI() => View?.ShowScreenUI();
  public void SnapAllActorsToPosition() => Stage.SnapAllHome();
  /// <summary>
  /// Reports 0 when there is no view, as in headless runs.
  /// </summary>
  public int TurnListLength => View != null ? View.TurnEntryCount : 0;

  public void HideCommandMenu() => View?.HideCommandMenu();
  public void OnActionBegin(BattleUnit caster) { View?.OnActionBegin(caster); BattleStage.RaiseActionBegan(caster); }
  public void OnTurnBegin(BattleUnit unit) { View?.OnTurnBegin(unit); BattleStage.RaiseTurnBegan(unit); }
  public void OnPlayerTurnBegin(BattlePlayer player)
  {
    if (View != null) View.OnPlayerTurnBegin(player);
    else Headless?.OnPlayerTurnBegin(player);
  }
  public void OnPlayerTurnEnd(BattlePlayer player) => View?.HideCommandMenu();
  public void OnTurnEnd(BattleUnit unit) { View?.OnTurnEnd(unit); BattleStage.RaiseTurnEnded(unit); }
  /// <summary>
  /// After the error sound, clears all fingers and reopens the command menu with the failed action
  /// focused, so the player can choose again.
  /// </summary>
  public void OnNoValidTargets(BattlePlayer player, ActionInstance action)
  {
    UiSounds.Error();
    if (BattleFingersManager.Instance != null)
      BattleFingersManager.Instance.ClearAllFingers();
    var view = View;
    // Headless runs only reopen their own command menu and show no message.
    if (view == null) { Headless?.ShowCommandMenu(player); return; }
    view.ShowCommandMenu(player, true);
    view.CommandMenuRoot.GetComponent<CommandMenu>().FocusCommandFor(action);
    InfoBoxController.Instance.SetHoverMessage("No valid targets.");
  }

  public void ClearHover() => View?.CursorNavigator?.ClearHover();
  public void SetHoverTargets(IEnumerable<BattleUnit> units) => View?.CursorNavigator?.SetHoverTargets(BattleStage.HoverTargetsFor(units));
  public void ForceHover(BattleUnit unit) { var t = BattleStage.ViewOrRemainsFor(unit); if (t != null) View?.CursorNavigator?.ForceHover(t, false); }
  /// <summary>
  /// Only a view or remains that is a MonoBehaviour can be removed as a hover target.
  /// </summary>
  public void RemoveHoverTarget(BattleUnit unit) { if (BattleStage.ViewOrRemainsFor(unit) is MonoBehaviour mb) View?.CursorNavigator?.RemoveHoverTarget(mb); }

  public void UpdateTurnList(IReadOnlyList<ForecastEvent> events, BattleUnit previewedUnit = null) => View?.UpdateTurnList(events, previewedUnit);
  public void SetLockedMessage(string message) => InfoBox?.SetLockedMessage(message);
  public void ClearLockedMessage() => InfoBox?.ClearLockedMessage();

  /// <summary>
  /// Shows a pointing finger on each target and makes the fingers and the caster wiggle and flash.
  /// It waits out the wiggle, then removes the fingers. Example: the default wiggle is 2s, and at
  /// speed level 2 it becomes 1s.
  /// </summary>
  public IEnumerator PlayIntentAnimation(ActionInstance action)
  {
    // Headless: there are no finger pools — wait out the (scaled) wiggle window only.
    if (Headless != null)
    {
      // Skips the wait when there are no intent fingers.
      if (Headless.IntentFingers(action) == 0) yield break;
      float duration = MasterSettings.Instance?.internalSettings?.intentWiggleDuration ?? 2f;
      if (BattleInputHandler.SpeedLevel >= 2) duration *= 0.5f;
      // A non-positive duration still yields one frame.
      if (duration > 0f) yield return new WaitForSeconds(Wait.Duration(duration));
      else yield return null;
      yield break;
    }
    var view = View;
    var fingerManager = BattleFingersManager.Instance;
    if (view == null || fingerManager == null) yield break;

    // May be null, in which case the caster flash is skipped but the fingers still show.
    var caster = BattleStage.ViewFor(action.caster);
    var spawnedFingers = new List<BattleFinger>();

    foreach (var target in action.targets)
    {
      if (target == null) continue;
      var finger = fingerManager.ShowIntent(target, action, GetIntentColor(action.caster));
      if (finger == null) continue;
      // Pins the finger at its anchor's current position instead of letting it follow the anchor.
      finger.transform.position = finger.Anchor.position;
      finger.SetFollowAnchor(false);
      finger.IsTelegraph = true;
      spawnedFingers.Add(finger);
    }
    // Without any finger, no sound plays and nothing waits.
    if (spawnedFingers.Count == 0) yield break;

    BattleSounds.PlayDefault("charge");

    var internalSettings = MasterSettings.Instance?.internalSettings;
    float wiggleDuration = internalSettings?.intentWiggleDuration ?? 2f;
    float wiggleAmplitude = internalSettings?.intentWiggleAmplitude ?? 0.05f;
    float wiggleSpeed = internalSettings?.intentWiggleSpeed ?? 10f;

    if (BattleInputHandler.SpeedLevel >= 2) wiggleDuration *= 0.5f;

    if (caster != null)
    {
      float speedScale = MasterSettings.Instance != null ? MasterSettings.Instance.gameplayOptions.animationSpeed : 1f;
      // The flash is scaled by animationSpeed with a 0.01s floor. Example: a 1s wiggle at
      // animationSpeed 1.5 gives a 1.5s flash.
      float flashDuration = Mathf.Max(wiggleDuration * speedScale, 0.01f);
      caster.StartCoroutine(caster.FlashColor(Color.white, flashDuration, 0.5f));
    }

    foreach (var finger in spawnedFingers)
      finger.StartWiggle(wiggleAmplitude, wiggleSpeed, wiggleDuration);

    if (wiggleDuration > 0f) yield return new WaitForSeconds(Wait.Duration(wiggleDuration));
    else yield return null;

    // Fingers are removed only after the wait has finished.
    foreach (var finger in spawnedFingers)
      fingerManager.RemoveFinger(finger);
  }

  private static Color? GetIntentColor(BattleUnit caster)
  {
    // Null lets the finger manager use its default color for player casters.
    if (caster == null || !caster.IsEnemy) return null;
    return BattleFingersManager.EnemyIntentColor;
  }

  public void UpdateFingerPosition(BattleUnit hovered)
  {
    var hoverAnchor = BattleStage.HudAnchor(hovered, BattleAnchor.Root);
    if (hoverAnchor != null && View != null)
      View.BattleFingers.UpdateWorldFinger(hoverAnchor.position);
  }

  public void PlayReadyAnimation(BattleUnit unit) => BattleStage.ViewFor(unit)?.PlayIdlePose();

  public void FlashUnit(BattleUnit unit, Color color, float duration, float strength)
  {
    var view = BattleStage.ViewFor(unit);
    if (view != null) view.StartCoroutine(view.FlashColor(color, duration, strength));
  }

  public void SetOverrideMessage(string message) => InfoBox?.SetOverrideMessage(message);
  public void ClearOverrideMessage(bool instantHide = false) => InfoBox?.ClearOverrideMessage(instantHide);

  /// <summary>
  /// Moves the unit 0.2 units left over 0.1s.
  /// </summary>
  public IEnumerator StepForward(BattleUnit unit)
  {
    var view = BattleStage.ViewFor(unit);
    if (view == null) yield break;
    yield return view.MoveByOffset(new Vector2(-0.2f, 0), 0.1f);
  }

  public IEnumerator StepBack(BattleUnit unit)
  {
    var view = BattleStage.ViewFor(unit);
    if (view == null) yield break;
    // Units that ignore snapping undo the step by moving 0.2 back. Other units return to their
    // home position.
    if (BattleStage.ShouldIgnoreSnap(unit))
      yield return view.MoveByOffset(new Vector2(0.2f, 0), 0.1f);
    else
      yield return view.MoveHome(0.1f);
  }

  /// <summary>
  /// Flashes white twice with a 0.15s pause between the flashes.
  /// </summary>
  public IEnumerator PlayEnemyAttackFlash(BattleUnit unit)
  {
    var view = BattleStage.ViewFor(unit);
    if (view == null) yield break;

    yield return view.FlashColor(Color.white, 0.15f, 0.5f);
    yield return Wait.WaitForSeconds(0.15f);
    yield return view.FlashColor(Color.white, 0.15f, 0.5f);
  }

  public void FlashScreen(Color color) => ScreenFlashManager.Instance?.Flash(color, -1f);

  public IEnumerator PlayHealAnimation(BattleUnit unit, float duration, int amount, bool isCrit)
  {
    var view = BattleStage.ViewFor(unit);
    if (view == null) yield break;

    // The heal event is raised before the visuals, which then run in order: the flash, the number,
    // then the idle pose.
    BattleStage.RaiseUnitHealed(unit, amount, isCrit);

    yield return view.FlashColor(Color.green, duration, 0.5f);
    yield return BattleHud.Current.ShowCombatNumberBlocking(unit, amount, BattleController.HitType.HEAL, isCrit);
    PlayReadyAnimation(unit);
  }

  public IEnumerator ShowMissText(BattleUnit unit) => BattleHud.Current.ShowCombatNumberTextBlocking(unit, "MISS");

  public IEnumerator PlayHitAnimation(BattleUnit unit, float duration, int damage, BattleController.HitType hitType, bool isCrit)
  {
    var view = BattleStage.ViewFor(unit);
    if (view == null) yield break;

    // The hit event is raised before any animation starts.
    BattleStage.RaiseUnitHit(unit, damage, hitType, isCrit);

    // Flash, the "hit" clip and the combat number run concurrently.
    float speedMulti = Mathf.Max(0.01f, MasterSettings.Instance.gameplayOptions.animationSpeed);
    // Only the flash is scaled by animationSpeed; the clip waits the unscaled duration.
    var flash = view.FlashColor(Color.red, duration * speedMulti, 0.5f);
    var clip = PlayHitAnimationClip(view, duration);
    var number = BattleHud.Current.ShowCombatNumberBlocking(view.Unit, damage, hitType, isCrit);

    yield return LuaExecutor.Instance.RunConcurrently(flash, clip, number);
  }

  // Plays the "hit" clip on non-enemy units, then restores the previous animation (or the idle pose).
  private static IEnumerator PlayHitAnimationClip(IBattleUnitView view, float duration)
  {
    if (view.Unit.IsEnemy) yield break;

    // An empty string marks that there was no previous animation, which leads to the idle pose
    // later.
    string prev = view.CurrentAnimation ?? "";
    view.PlayAnimation("hit", 1f);
    yield return Wait.WaitForSeconds(duration);
    if (view.CurrentAnimation != "hit") yield break; // superseded by a later animation
    if (!string.IsNullOrEmpty(prev)) view.PlayAnimation(prev, 1f);
    else view.PlayIdlePose();
  }

  /// <summary>
  /// Registers the enemy on the stage, adds its HUD and snaps it home before making it hoverable.
  /// </summary>
  public void AddUnit(BattleEnemy enemy)
  {
    Stage.AddUnit(enemy);
    View?.AddUnitHud(enemy);
    Stage.SnapHome(enemy);
    if (BattleStage.ViewFor(enemy) is MonoBehaviour mb) View?.CursorNavigator?.AddHoverTarget(mb);
  }
  /// <summary>
  /// Runs on BattleHud.Current so the caller does not wait for the intro; if there is no HUD, the
  /// intro never runs.
  /// </summary>
  public void PlayUnitIntroAsync(BattleEnemy enemy) => BattleHud.Current?.StartCoroutine(Stage.PlayUnitIntro(enemy));
  public void SnapActorToPosition(BattleEnemy enemy) => Stage.SnapHome(enemy);

  public IEnumerator PlayDeathSequence(BattleUnit unit)
  {
    // The death sound plays for every unit, including party members.
    BattleSounds.PlayDefault("death");
    // Only enemies play a death animation.
    if (!unit.IsEnemy) yield break;
    if (BattleStage.ViewFor(unit) == null) yield break;
    yield return Stage.PlayDeath(unit);
    // Waits one frame before the enemy's turn-list entry is swapped for a placeholder.
    yield return null;
    View?.ReplaceEnemyEntryWithPlaceholder(unit);
  }
  public void ShowRemains(BattleUnit unit) => Stage?.ShowRemains(unit);
  public void MoveRemains(BattleUnit unit) => Stage?.MoveRemains(unit);
  public void ClearRemains(BattleUnit unit, bool burst)
  {
    if (BattleStage.RemainsFor(unit) is MonoBehaviour mb)
    {
      // The unit is unhovered first so that the cursor does not keep a target that is being
      // removed.
      if (BattleUnitHover.Current == unit) BattleUnitHover.Unhover(unit);
      View?.CursorNavigator?.RemoveHoverTarget(mb);
    }
    Stage?.ClearRemains(unit, burst);
  }

  public IEnumerator MoveEnemyToRow(BattleEnemy enemy, int newRow)
  {
    var view = BattleStage.ViewFor(enemy);
    if (view == null) yield break;
    // Updates the turn-list entry before the 0.25s move home.
    View?.UpdateEnemyEntryPosition(enemy);
    yield return view.MoveHome(0.25f);
  }

  public void RemoveUnit(BattleUnit unit)
  {
    // Units without a view are left untouched.
    if (BattleStage.ViewFor(unit) == null) return;
    RemoveHoverTarget(unit);
    ClearHover();
    View?.RemoveUnitHud(unit);
    // Removed from the stage last, after the hover and HUD entries that point at its view.
    Stage.RemoveUnit(unit);
  }

  public void OnVictory(List<(PartyMember member, int xp)> xpAllocations, List<(PartyMember member, int jp)> jpAllocations, int totalXp, int totalJp, int totalGold, List<string> loot)
  {
    if (View != null)
    {
      View.OnVictory(xpAllocations, jpAllocations, totalXp, totalJp, totalGold, loot);
    }
    else if (Headless != null)
    {
      // Headless runs only set a flag, which OnVictoryContinueClicked clears.
      Headless.IsVictoryScreenShowing = true;
    }
  }
  public bool IsInteractive => true;

  public void OnDefeat()
  {
    if (Headless != null)
    {
      HeadlessRun.EndRun(won: false);
      return;
    }
    // Freezes game time before showing the game-over window.
    Time.timeScale = 0f;
    GameOverWindow.Show();
  }

  public void OnRunWon()
  {
    // Victory poses play in both modes, before the headless run ends.
    BattleStage.Current?.PlayVictoryPoses();
    if (Headless != null)
    {
      HeadlessRun.EndRun(won: true);
      return;
    }
    GameOverWindow.ShowVictory();
  }

  public void ClearLevelUpHighlight() => View?.ClearLevelUpHighlight();
  public void OnVictoryContinueClicked()
  {
    if (View != null) View.OnVictoryContinueClicked();
    else if (Headless != null) Headless.IsVictoryScreenShowing = false;
  }
  public void HighlightMemberForLevelUp(PartyMember member) => View?.HighlightMemberForLevelUp(member);
}
