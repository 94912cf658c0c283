namespace Map
{
    /// <summary>What a map node holds: a fight, an event or a stop.</summary>
    public enum NodeType
    {
        MinorEnemy,
        EliteEnemy,
        RestSite,
        Treasure,
        Store,
        Boss,
        Mystery,
        Recruit
    }
}
