using System;

namespace Map
{
    /// <summary>
    /// The node-type rules the map generator follows once the layout stands: which layers are
    /// forced, the chance of each special room and the layer it may appear from, fixed counts per
    /// map, and the rules that keep two of a kind from following each other.
    /// MapConfigJsonLoader fills it from slaymap_config.json.
    /// </summary>
    [Serializable]
    public class MapGenerationRules
    {
        // General.
        public bool enableAdvancedNodeRules;
        public bool forceFirstLayerMinorEnemy;
        public int guaranteedEarlyMinorEnemyLayers;
        public bool enableParentPathConstraints;
        /// <summary>Names an entry of MapConfig.actWeightPresets to use instead of these rules;
        /// "Custom" keeps these.</summary>
        public string actWeightPreset;
        /// <summary>The layer's randomizeNodes chance decides whether a node is rolled at all.</summary>
        public bool useLegacyLayerRandomizeGate;

        // Elites.
        public bool preventAdjacentElites;
        public float eliteBaseChance;
        public float eliteChancePerLayer;
        public int eliteMinLayer;
        public int maxElitesPerMap;

        // Rest sites, stores, treasures and mysteries.
        public bool forcePreBossRestSite;
        public float restSiteChance;
        public int restSiteMinLayer;
        public float storeChance;
        public int storeMinLayer;
        /// <summary>-1 rolls stores by chance; 0 or more places exactly that many.</summary>
        public int exactStoresPerMap;
        /// <summary>-1 rolls treasures by chance; 0 or more places exactly that many.</summary>
        public int exactTreasuresPerMap;
        public float treasureChance;
        public int treasureMinLayer;
        public float mysteryChance;
        public int mysteryMinLayer;

        // Special layers: whole layers of one type (recruits by default).
        public bool forceSpecialLayers;
        public string forcedSpecialLayerType;
        /// <summary>"Relative" places the layers by specialLayerPosition, "Fixed" from specialFixedLayer.</summary>
        public string specialLayerStrategy;
        public int specialFixedLayer;
        public float specialLayerPosition;
        public int guaranteedSpecialLayerCount;

        // Recruits and conversions.
        /// <summary>-1 leaves recruits to the special layers; 0 or more tops the map up to that many.</summary>
        public int exactRecruitsPerMap;
        public int bonusRecruitRolls;
        public float bonusRecruitChance;
        /// <summary>Share of the plain fights turned into events or treasure at the end.</summary>
        public float minorEnemyConversionFraction;
        public float minorEnemyConversionTreasureShare;

        // What may not follow what.
        public bool preventRestAfterRest;
        public bool preventStoreAfterStore;
        public bool preventEliteAfterElite;
        public bool preventSameTypeSiblingsFromParent;
        public bool preventRestOnPreBossApproachLayer;
        public bool preventEliteNearPreviousLayer;
    }
}
