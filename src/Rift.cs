using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The Crystal Rift — the won run's new game+. The last **crystal shards**
/// lie in the run's final act. Win the true final boss with all four and the rift
/// splits open.
/// </summary>
public static class Rift
{
    // The rift pass runs as Act 4.
    public const int Act = 4;

    /// <summary>
    /// Order fixes nothing but the count: HasAllShards compares ShardCount against this length, so
    /// adding a shard here raises the bar to open the rift.
    /// </summary>
    public static readonly string[] ShardIds = { Wind, Water, Fire, Earth };
    public const string Wind = "crystal_wind", Water = "crystal_water",
                        Fire = "crystal_fire", Earth = "crystal_earth",
                        OpenEventId = "rift_open";

    /// <summary>Is the rift known this run (profile memory)?</summary>
    public static bool Known => MetaProgression.RiftThisRun;

    /// <summary>Does THIS run offer the shards? False once inside the rift.</summary>
    public static bool ShardsOffered(ExpeditionState state)
        => Known && !InRift(state);

    /// <summary>
    /// Lower-cased before the lookup, so "Crystal_Wind" counts as a shard, while the ids themselves
    /// are all lower case.
    /// </summary>
    public static bool IsShard(string keyItemId)
        => !string.IsNullOrEmpty(keyItemId) && ShardIds.Contains(keyItemId.ToLowerInvariant());

    /// <summary>
    /// A null state counts as zero shards held, which keeps HasAllShards false.
    /// </summary>
    public static int ShardCount(ExpeditionState state)
        => state == null ? 0 : ShardIds.Count(state.HasKeyItem);

    public static bool HasAllShards(ExpeditionState state) => ShardCount(state) == ShardIds.Length;

    /// <summary>Standing on a burning elite node in an elite formation: the one place
    /// the Fire shard is fought for.</summary>
    public static bool IsBurningFight(ExpeditionState state)
    {
        var map = state?.currentSlayMap;
        // The last path entry is the node the player stands on; with no path yet there is no
        // current node.
        if (map?.path == null || map.path.Count == 0) return false;
        Map.Node node = map.GetNode(map.path[map.path.Count - 1]);
        return node != null && node.burning && node.nodeType == Map.NodeType.EliteEnemy
               && FormationPools.IsEliteFormation(state.currentFormation);
    }

    /// <summary>Are we in the echo-world (rift stage > 0)?</summary>
    public static bool InRift(ExpeditionState state) => state != null && state.RiftStage > 0;

    /// <summary>
    /// Is the slate whole? The rift opens on a full-length run's final act once all
    /// four shards are held.
    /// </summary>
    public static bool Opens(ExpeditionState state)
        => state != null && state.RiftStage == 0 && Known && state.IsFinalAct
           && state.IsFullLengthRun && HasAllShards(state);

    /// <summary>
    /// Which encounter a shard is fought in: Wind from a chest, Water from a
    /// rest-site, Earth from a recruit stop, Fire from a burning elite.
    /// </summary>
    static bool Offers(Map.Node node, string shardId)
    {
        // The cases compare against the shard constants exactly, so callers must lower-case the id
        // first; any other string offers nothing.
        switch (shardId)
        {
            case Wind: return node.nodeType == Map.NodeType.Treasure;
            case Water: return node.nodeType == Map.NodeType.RestSite;
            case Earth: return node.nodeType == Map.NodeType.Recruit;
            // A plain elite node does not offer Fire; it must also be burning, matching
            // IsBurningFight.
            case Fire: return node.nodeType == Map.NodeType.EliteEnemy && node.burning;
            default: return false;
        }
    }

    /// <summary>
    /// The last-chance check: this shard is still missing, the road ahead offers
    /// no encounter for it, and every other missing shard is still offered ahead.
    /// Full-length runs on their final act only.
    /// </summary>
    public static bool IsLastChance(ExpeditionState state, string shardId)
    {
        // Normalised here so the HasKeyItem and Offers checks below see the same lower-case id
        // that IsShard accepted.
        shardId = shardId?.ToLowerInvariant();
        if (state == null || !IsShard(shardId) || !ShardsOffered(state)
            || state.HasKeyItem(shardId) || !state.IsFinalAct || !state.IsFullLengthRun)
            return false;

        var map = state.currentSlayMap;
        // Without a current position or a node list there is no road to judge, so no shard is
        // treated as a last chance.
        if (map?.path == null || map.path.Count == 0 || map.nodes == null) return false;
        Map.Node current = map.GetNode(map.path[map.path.Count - 1]);
        if (current == null) return false;

        // Built once and reused for this shard and for every other missing shard below.
        var ahead = NodesAhead(state, map, current);

        // the road carries no encounter tied to THIS shard.
        if (ahead.Any(n => Offers(n, shardId))) return false;
        // every other shard still missing is offered on the road.
        return ShardIds.Where(id => id != shardId && !state.HasKeyItem(id))
                       .All(id => ahead.Any(n => Offers(n, id)));
    }

    /// <summary>Where the player CAN still go from here: with winged boots and
    /// charges left, every node further up the map counts; otherwise only nodes
    /// reachable along outgoing edges count.</summary>
    private static List<Map.Node> NodesAhead(ExpeditionState state, Map.Map map, Map.Node current)
    {
        // Boots with charges left let the player jump to any higher row, so every node with a
        // larger y counts; with zero charges they add nothing.
        if (state.HasKeyItem("winged_boots") && state.GetCounter("winged_boots_charges") > 0)
            return map.nodes.Where(n => n.point.y > current.point.y).ToList();
        // Breadth-first walk over outgoing edges; the seen set keeps nodes where paths merge from
        // being queued twice. The current node is not added unless an edge loops back to it.
        var seen = new HashSet<UnityEngine.Vector2Int>();
        var ahead = new List<Map.Node>();
        var queue = new Queue<Map.Node>();
        queue.Enqueue(current);
        while (queue.Count > 0)
            foreach (UnityEngine.Vector2Int pt in queue.Dequeue().outgoing)
                if (seen.Add(pt))
                {
                    Map.Node n = map.GetNode(pt);
                    // Edge targets that don't resolve to a node are skipped and not explored
                    // further.
                    if (n != null) { ahead.Add(n); queue.Enqueue(n); }
                }
        return ahead;
    }
}
