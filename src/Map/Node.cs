using System.Collections.Generic;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// One node of the run map. Its point is its place on the grid (x the column, y the layer), and
    /// its links to the nodes before and after it are kept as those nodes' points, so a map can be
    /// saved and rebuilt without object references.
    /// </summary>
    public class Node
    {
        public readonly Vector2Int point;
        public readonly List<Vector2Int> incoming = new List<Vector2Int>();
        public readonly List<Vector2Int> outgoing = new List<Vector2Int>();
        public NodeType nodeType;
        public readonly string blueprintName;
        /// <summary>Where the node sits in the map's own layout, before any view places it.</summary>
        public Vector2 position;
        /// <summary>An elite marked by the run seed as the one that guards the Fire shard.</summary>
        public bool burning;

        public Node(NodeType nodeType, string blueprintName, Vector2Int point)
        {
            this.nodeType = nodeType;
            this.blueprintName = blueprintName;
            this.point = point;
        }

        /// <summary>Links a node of the layer before to this one; a link is kept once.</summary>
        public void AddIncoming(Vector2Int p)
        {
            if (incoming.Contains(p)) return;
            incoming.Add(p);
        }

        /// <summary>Links this node to one of the layer after; a link is kept once.</summary>
        public void AddOutgoing(Vector2Int p)
        {
            if (outgoing.Contains(p)) return;
            outgoing.Add(p);
        }
    }
}
