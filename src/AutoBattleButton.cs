/// <summary>
/// AUTO toggle: while it is on, the AI plays the player's units. The button is lit
/// while auto-battle is on and restyles whenever the setting changes.
/// </summary>
public class AutoBattleButton : BattleCornerButton
{
    protected override int Slot => 2;
    protected override string GlyphName => "autobattle";
    protected override KeyBindingManager.GameAction PromptAction => KeyBindingManager.GameAction.ToggleAutoBattle;
    protected override bool IsLit => AutoBattle.On;

    protected override void OnClicked() => AutoBattle.Toggle();

    /// <summary>
    /// Subscribes before Restate so the button shows the current setting and follows later changes.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        AutoBattle.Changed += OnSwitched;
        Restate();
    }

    /// <summary>
    /// Unsubscribes so a disabled button gets no restyles from the static event.
    /// </summary>
    protected override void OnDisable()
    {
        AutoBattle.Changed -= OnSwitched;
        base.OnDisable();
    }

    private void OnSwitched(bool _) => Restate();
}
