/// <summary>Whose turns a turn queue holds.</summary>
public enum TurnPhase
{
    Player
}
