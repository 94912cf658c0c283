/*
 * Stands in for the battle HUD without drawing anything. Combat numbers and floating text wait one
 * frame when the unit has a combat-text anchor on the stage, and end at once otherwise. Turn
 * starts hand the player to CommandMenu unless the victory flag is up or auto-battle will pick.
 * OpenLine and CloseLines keep one open flag plus a ticket that rises with every open.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// The battle HUD, built off-screen — nothing is shown, but the waits a shown HUD would
/// make still happen.
/// </summary>
public sealed class HeadlessBattleHud : MonoBehaviour, IBattleHud
{
    public static HeadlessBattleHud Instance { get; private set; }

    void OnEnable() => Instance = this;

    void OnDisable()
    {
        // The guard keeps a HUD enabled later registered when an older one is disabled.
        if (Instance == this) Instance = null;
    }

    public bool IsVictoryScreenShowing { get; set; }

    /// <summary>
    /// Neither type nor isCrit changes the wait; only whether the anchor exists does.
    /// </summary>
    public IEnumerator ShowCombatNumberBlocking(BattleUnit unit, int amount, BattleController.HitType type,
        bool isCrit = false)
    {
        if (BattleStage.HudAnchor(unit, BattleAnchor.CombatText) != null)
            yield return Hold();
    }

    public IEnumerator ShowCombatNumberTextBlocking(BattleUnit unit, string message)
    {
        if (BattleStage.HudAnchor(unit, BattleAnchor.CombatText) == null)
            yield break;

        yield return Hold();
    }

    /// <summary>
    /// Color and duration are dropped, so all text shares the same one-frame wait.
    /// </summary>
    public IEnumerator ShowCombatNumberTextBlocking(BattleUnit unit, string message, Color color)
        => ShowCombatNumberTextBlocking(unit, message);

    public IEnumerator ShowFloatingTextBlocking(BattleUnit unit, string text, Color color, float duration)
        => ShowCombatNumberTextBlocking(unit, text);

    // A full frame.
    static IEnumerator Hold()
    {
        yield return null;
    }

    public void OnPlayerTurnBegin(BattlePlayer player)
    {
        // Auto-picked players and an open victory screen skip menu preparation.
        if (IsVictoryScreenShowing || AutoBattle.WillPick(player))
            return;
        CommandMenu.PrepareFor(player);
    }

    public void ShowCommandMenu(BattlePlayer player)
    {
        if (!IsVictoryScreenShowing)
            CommandMenu.PrepareFor(player);
    }

    /// <summary>
    /// Counts targets that would show a finger: the target is non-null, has a Finger anchor, and
    /// the caster's intent is not hidden. Example: three targets, one null and one without an
    /// anchor, gives 1.
    /// </summary>
    public int IntentFingers(ActionInstance action)
        => action.targets
            .Where(t => t != null && !Sunglasses.HidesIntentOf(action.caster)
                                  && BattleStage.HudAnchor(t, BattleAnchor.Finger) != null)
            .Count();

    public bool LineOpen { get; private set; }

    public int LineTicket { get; private set; }

    /// <summary>Opens a line and returns its ticket.</summary>
    public int OpenLine()
    {
        LineOpen = true;
        // The pre-increment makes the first ticket 1, and CloseLines never resets it.
        return ++LineTicket;
    }

    /// <summary>Closes the line; answers whether one was open.</summary>
    public bool CloseLines()
    {
        // Repeated closes report true only for the first one.
        if (!LineOpen) return false;
        LineOpen = false;
        return true;
    }

    Coroutine IBattleHud.StartCoroutine(IEnumerator routine) => base.StartCoroutine(routine);
}
