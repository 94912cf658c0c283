using System;

namespace Map
{
    /// <summary>
    /// One layer (floor) of the map: the node type it starts from, how far it sits from the layer
    /// before, how far apart its nodes stand, and how much their positions and types are shuffled.
    /// </summary>
    [Serializable]
    public class MapLayer
    {
        public NodeType nodeType;
        public FloatMinMax distanceFromPreviousLayer;
        /// <summary>Distance between neighbouring nodes of the layer.</summary>
        public float nodesApartDistance;
        /// <summary>0 keeps every node on its spot; 1 moves it by up to half the node spacing.</summary>
        public float randomizePosition;
        /// <summary>Chance that a node of this layer takes a type from the config's random pool.</summary>
        public float randomizeNodes;
    }
}
