using UnityEngine;

/// Battle log hotspot. Shared corners own positioning/input; this keeps log path.
public class BattleLogButton : BattleCornerButton
{
    /// <summary>
    /// Corner slot 1 of the shared battle corners.
    /// </summary>
    protected override int Slot => 1;
    protected override string GlyphName => "combatlog";
    protected override KeyBindingManager.GameAction PromptAction =>
        KeyBindingManager.GameAction.OpenCombatLog;

    protected override void OnClicked()
    {
        BattlePauseMenu.Instance?.OpenLog();
    }
}
