/// <summary>
/// The cost kinds an action can report through <see cref="ActionInstance.CostType"/>.
/// </summary>
public static class ActionCostType
{
    public const ResourceType MP = ResourceType.MP;
}
