/// <summary>
/// Marks the object that accepts the player's battle commands (the command menu, the item list and
/// the target cursor all send theirs to it).
/// </summary>
public interface IBattleCommands
{
}
