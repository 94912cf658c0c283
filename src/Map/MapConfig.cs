using System.Collections.Generic;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// Everything the map generator needs to lay out one act's map: the layers from the first
    /// floor to the boss, the node kinds and the pool random nodes are drawn from, how many paths
    /// start and end, and the node-type rules. Built from slaymap_config.json by
    /// MapConfigJsonLoader, or in code by MapManager when no file is there.
    /// </summary>
    public class MapConfig : ScriptableObject
    {
        public List<NodeBlueprint> nodeBlueprints = new List<NodeBlueprint>();
        public List<NodeType> randomNodes = new List<NodeType>();
        public IntMinMax numOfPreBossNodes;
        public IntMinMax numOfStartingNodes;
        /// <summary>Paths walked beyond the ones needed to join every start and pre-boss node.</summary>
        public int extraPaths;
        /// <summary>One node per layer, in a single line.</summary>
        public bool linear;
        public List<MapLayer> layers = new List<MapLayer>();
        /// <summary>Null for the built-in config, which rolls node types by the layers' randomizeNodes alone.</summary>
        public MapGenerationRules rules;
        public Dictionary<string, MapGenerationRules> actWeightPresets = new Dictionary<string, MapGenerationRules>();

        [Tooltip("How many columns a layer can hold: no layer has more nodes than this.")]
        [SerializeField] private int gridWidth = 7;

        /// <summary>The number of columns a layer has, at least 1.</summary>
        public int GridWidth => Mathf.Max(1, gridWidth);
    }
}
