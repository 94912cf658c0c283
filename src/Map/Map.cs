using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// One act's run map: its nodes, the points walked so far (the last one is where the party
    /// stands), and the boss it ends in. Built by MapGenerator, stored on the run state and saved
    /// by RunSaveService.
    /// </summary>
    public class Map
    {
        public List<Node> nodes;
        /// <summary>The points stepped onto, in order; empty before the first step.</summary>
        public List<Vector2Int> path;
        /// <summary>The blueprint name of the boss node.</summary>
        public string bossNodeName;
        /// <summary>The name of the config the map was generated from.</summary>
        public string configName;
        /// <summary>The boss node's formation, locked in when the map is made; empty rolls one on entry.</summary>
        public string bossFormationId;

        public Map(string configName, string bossNodeName, List<Node> nodes, List<Vector2Int> path)
        {
            this.configName = configName;
            this.bossNodeName = bossNodeName;
            this.nodes = nodes;
            this.path = path;
        }

        public Node GetBossNode()
        {
            return nodes.FirstOrDefault(n => n.nodeType == NodeType.Boss);
        }

        public Node GetNode(Vector2Int point)
        {
            return nodes.FirstOrDefault(n => n.point.Equals(point));
        }

        /// <summary>
        /// Whether a route can end on this node or run on from it toward the boss: the boss itself,
        /// or any node with a way forward. A node with neither is a dead end no route reaches the
        /// boss through.
        /// </summary>
        public static bool IsHostileRouteEnd(Node node)
        {
            return node != null && (node.nodeType == NodeType.Boss || node.outgoing.Count > 0);
        }
    }
}
