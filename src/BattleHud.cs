using UnityEngine;
using UnityEngine.UI;
using MoonSharp.Interpreter;
using TMPro;

// The shared HUD surface for the engine core.
public static class BattleHud
{
    // The live hud for whichever variant this run uses: the BattleView when
    // one exists, otherwise the HeadlessBattleHud, otherwise none.
    public static IBattleHud Current => BattleView.Instance != null
        ? (IBattleHud)BattleView.Instance
        : (HeadlessBattleHud.Instance != null
            ? (IBattleHud)HeadlessBattleHud.Instance
            : null);
}
