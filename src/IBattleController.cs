/// <summary>
/// A battle that can also be played from outside: besides its state, it takes the player's choice
/// of action and the confirmation of a target.
/// </summary>
public interface IBattleController : IBattleState
{
    void BeginActionSelection(ActionInstance action);
    void ConfirmSelectedTarget(BattleUnit unit);
}
