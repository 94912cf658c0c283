/// <summary>
/// The "Fog of War" game option for the field mode: no fog, rooms discovered once entered, or
/// only the room the player stands in shown.
/// </summary>
public enum FogOfWarMode
{
    None,
    Discover,
    Strict
}
