/// <summary>
/// The resource an action's cost is paid in, named (ignoring case) by the scripts' getCostType:
/// mana, health, or readiness.
/// </summary>
public enum ResourceType
{
    MP,
    HP,
    Rp
}
