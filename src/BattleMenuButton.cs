using UnityEngine;

/// Pause menu hotspot: slot 0 of the shared battle corners, under the fast-forward button.
public class BattleMenuButton : BattleCornerButton
{
    protected override int Slot => 0;
    protected override string GlyphName => "menu";
    protected override KeyBindingManager.GameAction PromptAction =>
        KeyBindingManager.GameAction.FieldMenu;

    protected override void OnClicked()
    {
        BattlePauseMenu.Instance?.Open();
    }
}
