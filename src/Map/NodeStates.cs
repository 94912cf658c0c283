namespace Map
{
    /// <summary>
    /// How a node is drawn: walked already, one step away, still ahead on some road, or cut off
    /// from every road that leaves the current node.
    /// </summary>
    public enum NodeStates
    {
        Locked,
        Visited,
        Attainable,
        Unreachable
    }
}
