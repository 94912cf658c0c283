using System.Collections;
using UnityEngine;

/// <summary>
/// The HUD surface the battle core draws numbers and text on: the shown <see cref="BattleView"/>
/// or the <see cref="HeadlessBattleHud"/> (see <see cref="BattleHud.Current"/>).
/// </summary>
public interface IBattleHud
{
    /// <summary>True while the victory screen is up.</summary>
    bool IsVictoryScreenShowing { get; }

    IEnumerator ShowCombatNumberBlocking(BattleUnit unit, int amount, BattleController.HitType type, bool isCrit = false);

    IEnumerator ShowCombatNumberTextBlocking(BattleUnit unit, string message);

    IEnumerator ShowCombatNumberTextBlocking(BattleUnit unit, string message, Color color);

    IEnumerator ShowFloatingTextBlocking(BattleUnit unit, string text, Color color, float duration);

    /// <summary>Runs a coroutine on the HUD's own object.</summary>
    Coroutine StartCoroutine(IEnumerator routine);
}
