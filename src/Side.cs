/// <summary>Which side of the battlefield a unit stands on.</summary>
public enum Side
{
    Player,
    Enemy
}
