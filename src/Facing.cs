/// <summary>The way a walker in a field room looks.</summary>
public enum Facing
{
    Down,
    Up,
    Left,
    Right,
}
