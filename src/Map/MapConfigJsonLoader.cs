/*
 * Reads a map configuration as JSON from the streaming assets folder with Newtonsoft.Json into
 * plain serializable data classes, then turns that data into a MapConfig ScriptableObject with
 * node blueprints, layers, random node types and generation rules. LoadFromStreamingAssets returns
 * null for a blank path, a missing file or JSON that deserializes to null, and otherwise passes
 * the data to BuildConfig. BuildConfig converts each section and clamps its numbers, fills empty
 * blueprint, layer and random-node lists with defaults, then runs the blueprint coverage,
 * last-layer and node-count passes in that order. Node type strings match NodeType names ignoring
 * case, underscores, hyphens and spaces; an entry whose type matches nothing is dropped. File read
 * and JSON parse errors are not caught here and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Map
{
    [Serializable]
    public class MapConfigJsonData
    {
        public bool linear;
        public string name = "JsonMapConfig";
        /// <summary>
        /// Scales every layer's distance range, including the fallback layers; BuildConfig floors
        /// it at 0.1.
        /// </summary>
        public float layerDistanceMultiplier = 1f;
        public List<MapNodeBlueprintJsonData> nodeBlueprints = new List<MapNodeBlueprintJsonData>();
        public List<string> randomNodes = new List<string>();
        /// <summary>
        /// A null value is replaced with 2..3 by EnsureValid, and the range is then capped by
        /// ClampNodeCounts.
        /// </summary>
        public IntMinMax numOfPreBossNodes = new IntMinMax
        {
            min = 2,
            max = 3
        };
        public IntMinMax numOfStartingNodes = new IntMinMax
        {
            min = 3,
            max = 4
        };
        public int extraPaths = 2;
        public List<MapLayerJsonData> layers = new List<MapLayerJsonData>();
        public MapGenerationRulesJsonData rules = new MapGenerationRulesJsonData();
        /// <summary>
        /// Keys are normalized when converted, so "Act_1" and "act 1" end up as the same key.
        /// </summary>
        public Dictionary<string, MapGenerationRulesJsonData> actWeightPresets = new Dictionary<string, MapGenerationRulesJsonData>();
    }

    [Serializable]
    public class MapGenerationRulesJsonData
    {
        public bool useLegacyLayerRandomizeGate;
        public int bonusRecruitRolls;
        public float bonusRecruitChance;
        public float minorEnemyConversionFraction;
        public bool enableAdvancedNodeRules = true;
        public bool forceFirstLayerMinorEnemy = true;
        public int guaranteedEarlyMinorEnemyLayers = 1;
        public bool preventAdjacentElites = true;
        public bool preventEliteNearPreviousLayer = true;
        public bool forcePreBossRestSite = true;
        public bool forceSpecialLayers = true;
        public string forcedSpecialLayerType = "Recruit";
        public string specialLayerStrategy = "Relative";
        public int specialFixedLayer = 7;
        public float specialLayerPosition = 0.5f;
        public int guaranteedSpecialLayerCount = 2;
        public bool enableParentPathConstraints = true;
        public string actWeightPreset = "Custom";
        public bool preventRestAfterRest = true;
        public bool preventStoreAfterStore = true;
        public bool preventEliteAfterElite = true;
        public bool preventSameTypeSiblingsFromParent = true;
        public bool preventRestOnPreBossApproachLayer = true;
        public float eliteBaseChance = 0.05f;
        public float eliteChancePerLayer = 0.04f;
        public int eliteMinLayer = 5;
        public int maxElitesPerMap = 4;
        public float restSiteChance = 0.14f;
        public int restSiteMinLayer = 5;
        public float storeChance = 0.09f;
        public int storeMinLayer = 1;
        /// <summary>
        /// The three exact per-map counts are copied without clamping, so negative values such as
        /// the -1 below reach MapGenerationRules unchanged.
        /// </summary>
        public int exactStoresPerMap = 3;
        public int exactTreasuresPerMap = 3;
        public int exactRecruitsPerMap = -1;
        public float minorEnemyConversionTreasureShare = 0.5f;
        public float treasureChance = 0.10f;
        public int treasureMinLayer = 1;
        public float mysteryChance = 0.18f;
        public int mysteryMinLayer = 1;
    }

    [Serializable]
    public class MapNodeBlueprintJsonData
    {
        public string name;
        public string nodeType;
    }

    [Serializable]
    public class MapLayerJsonData
    {
        public string nodeType;
        public FloatMinMax distanceFromPreviousLayer = new FloatMinMax
        {
            min = 4f,
            max = 5f
        };
        public float nodesApartDistance = 2.2f;
        public float randomizePosition = 0.2f;
        public float randomizeNodes = 0.5f;
    }

    public static class MapConfigJsonLoader
    {
        /// <summary>
        /// Resolves the path the same way as LoadFromStreamingAssets, so a true result means a load
        /// attempt will at least find the file.
        /// </summary>
        public static bool Exists(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return false;

            // If relativePath is rooted, Path.Combine returns it unchanged, so absolute paths also
            // work here.
            string path = Path.Combine(Application.streamingAssetsPath, relativePath);
            return File.Exists(path);
        }

        public static MapConfig LoadFromStreamingAssets(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return null;

            string path = Path.Combine(Application.streamingAssetsPath, relativePath);
            if (!File.Exists(path))
                return null;

            string json = File.ReadAllText(path);
            // JSON text of null or an empty string deserializes to null, which is handled below
            // instead of being passed to BuildConfig.
            MapConfigJsonData data = JsonConvert.DeserializeObject<MapConfigJsonData>(json);
            if (data == null)
                return null;

            return BuildConfig(data);
        }

        private static MapConfig BuildConfig(MapConfigJsonData data)
        {
            // A zero or negative multiplier becomes 0.1, so a 4..5 layer distance shrinks to
            // 0.4..0.5 instead of collapsing or reversing.
            float layerDistanceMultiplier = Mathf.Max(0.1f, data.layerDistanceMultiplier);
            MapConfig config = ScriptableObject.CreateInstance<MapConfig>();
            config.name = string.IsNullOrWhiteSpace(data.name) ? "JsonMapConfig" : data.name;
            // EnsureValid fixes the deserialized range object in place and returns it, so the
            // config shares that instance.
            config.numOfStartingNodes = EnsureValid(data.numOfStartingNodes, 3, 4);
            config.numOfPreBossNodes = EnsureValid(data.numOfPreBossNodes, 2, 3);
            config.extraPaths = Mathf.Max(0, data.extraPaths);
            config.linear = data.linear;
            config.nodeBlueprints = BuildBlueprints(data.nodeBlueprints);
            config.randomNodes = BuildRandomNodes(data.randomNodes);
            config.layers = BuildLayers(data.layers, layerDistanceMultiplier);
            config.rules = BuildRules(data.rules);
            config.actWeightPresets = BuildActWeightPresets(data.actWeightPresets);

            // When no blueprint entry parsed, one generated blueprint is added for every NodeType
            // value.
            if (config.nodeBlueprints.Count == 0)
                AddFallbackBlueprints(config.nodeBlueprints);

            // With no usable layers the map gets two: a MinorEnemy layer at 4..5 and a Boss layer
            // at 5..6, both scaled by the multiplier.
            if (config.layers.Count == 0)
            {
                config.layers.Add(new MapLayer
                {
                    nodeType = NodeType.MinorEnemy,
                    distanceFromPreviousLayer = ScaleDistanceRange(new FloatMinMax { min = 4f, max = 5f }, layerDistanceMultiplier),
                    nodesApartDistance = 2.2f,
                    randomizePosition = 0.2f,
                    randomizeNodes = 0.5f
                });
                config.layers.Add(new MapLayer
                {
                    nodeType = NodeType.Boss,
                    distanceFromPreviousLayer = ScaleDistanceRange(new FloatMinMax { min = 5f, max = 6f }, layerDistanceMultiplier),
                    nodesApartDistance = 2f,
                    randomizePosition = 0f,
                    randomizeNodes = 0f
                });
            }

            if (config.randomNodes.Count == 0)
            {
                config.randomNodes.Add(NodeType.MinorEnemy);
                config.randomNodes.Add(NodeType.RestSite);
                config.randomNodes.Add(NodeType.Treasure);
                config.randomNodes.Add(NodeType.Store);
                config.randomNodes.Add(NodeType.Mystery);
            }

            // Coverage runs after the fallbacks so generated layers and random nodes also get
            // blueprints. It always adds a Boss blueprint, so the last layer still has one after
            // EnsureLayerOrdering forces it to Boss. ClampNodeCounts comes last.
            EnsureBlueprintCoverage(config);
            EnsureLayerOrdering(config);
            ClampNodeCounts(config);

            return config;
        }

        /// <summary>
        /// Adds a generated blueprint for each layer type, random node type and Boss that no
        /// blueprint covers yet; because each check looks at the growing list, a type used by
        /// several layers gets only one. Null entries in the list never count as coverage.
        /// </summary>
        private static void EnsureBlueprintCoverage(MapConfig config)
        {
            foreach (MapLayer layer in config.layers)
            {
                if (!config.nodeBlueprints.Exists(bp => bp != null && bp.nodeType == layer.nodeType))
                    AddBlueprint(config.nodeBlueprints, layer.nodeType);
            }

            foreach (NodeType randomNode in config.randomNodes)
            {
                if (!config.nodeBlueprints.Exists(bp => bp != null && bp.nodeType == randomNode))
                    AddBlueprint(config.nodeBlueprints, randomNode);
            }

            if (!config.nodeBlueprints.Exists(bp => bp != null && bp.nodeType == NodeType.Boss))
                AddBlueprint(config.nodeBlueprints, NodeType.Boss);
        }

        /// <summary>
        /// Forces the final layer to Boss whatever the JSON said, so layers MinorEnemy, RestSite
        /// end as MinorEnemy, Boss.
        /// </summary>
        private static void EnsureLayerOrdering(MapConfig config)
        {
            if (config.layers.Count == 0)
                return;

            config.layers[config.layers.Count - 1].nodeType = NodeType.Boss;
        }

        /// <summary>
        /// Min is clamped into 1..maxPerLayer and max into min..maxPerLayer, which keeps min no
        /// greater than max. With GridWidth 3 and starting nodes 5..7 the result is 3..3; a
        /// GridWidth of 0 or less gives maxPerLayer 1 and both ranges become 1..1.
        /// </summary>
        private static void ClampNodeCounts(MapConfig config)
        {
            int maxPerLayer = Mathf.Max(1, config.GridWidth);
            config.numOfStartingNodes.min = Mathf.Clamp(config.numOfStartingNodes.min, 1, maxPerLayer);
            config.numOfStartingNodes.max = Mathf.Clamp(config.numOfStartingNodes.max, config.numOfStartingNodes.min, maxPerLayer);
            config.numOfPreBossNodes.min = Mathf.Clamp(config.numOfPreBossNodes.min, 1, maxPerLayer);
            config.numOfPreBossNodes.max = Mathf.Clamp(config.numOfPreBossNodes.max, config.numOfPreBossNodes.min, maxPerLayer);
        }

        private static MapGenerationRules BuildRules(MapGenerationRulesJsonData source)
        {
            // A missing rules object falls back to the field initializer defaults of
            // MapGenerationRulesJsonData.
            source ??= new MapGenerationRulesJsonData();
            return new MapGenerationRules
            {
                enableAdvancedNodeRules = source.enableAdvancedNodeRules,
                forceFirstLayerMinorEnemy = source.forceFirstLayerMinorEnemy,
                guaranteedEarlyMinorEnemyLayers = Mathf.Max(0, source.guaranteedEarlyMinorEnemyLayers),
                preventAdjacentElites = source.preventAdjacentElites,
                preventEliteNearPreviousLayer = source.preventEliteNearPreviousLayer,
                forcePreBossRestSite = source.forcePreBossRestSite,
                forceSpecialLayers = source.forceSpecialLayers,
                forcedSpecialLayerType = string.IsNullOrWhiteSpace(source.forcedSpecialLayerType) ? "Recruit" : source.forcedSpecialLayerType,
                specialLayerStrategy = string.IsNullOrWhiteSpace(source.specialLayerStrategy) ? "Relative" : source.specialLayerStrategy,
                specialFixedLayer = Mathf.Max(0, source.specialFixedLayer),
                specialLayerPosition = Mathf.Clamp01(source.specialLayerPosition),
                guaranteedSpecialLayerCount = Mathf.Max(0, source.guaranteedSpecialLayerCount),
                enableParentPathConstraints = source.enableParentPathConstraints,
                useLegacyLayerRandomizeGate = source.useLegacyLayerRandomizeGate,
                actWeightPreset = string.IsNullOrWhiteSpace(source.actWeightPreset) ? "Custom" : source.actWeightPreset,
                preventRestAfterRest = source.preventRestAfterRest,
                preventStoreAfterStore = source.preventStoreAfterStore,
                preventEliteAfterElite = source.preventEliteAfterElite,
                preventSameTypeSiblingsFromParent = source.preventSameTypeSiblingsFromParent,
                preventRestOnPreBossApproachLayer = source.preventRestOnPreBossApproachLayer,
                eliteBaseChance = Mathf.Clamp01(source.eliteBaseChance),
                eliteChancePerLayer = Mathf.Clamp01(source.eliteChancePerLayer),
                eliteMinLayer = Mathf.Max(0, source.eliteMinLayer),
                maxElitesPerMap = Mathf.Max(0, source.maxElitesPerMap),
                restSiteChance = Mathf.Clamp01(source.restSiteChance),
                restSiteMinLayer = Mathf.Max(0, source.restSiteMinLayer),
                storeChance = Mathf.Clamp01(source.storeChance),
                storeMinLayer = Mathf.Max(0, source.storeMinLayer),
                exactStoresPerMap = source.exactStoresPerMap,
                exactTreasuresPerMap = source.exactTreasuresPerMap,
                exactRecruitsPerMap = source.exactRecruitsPerMap,
                bonusRecruitRolls = Mathf.Max(0, source.bonusRecruitRolls),
                bonusRecruitChance = Mathf.Clamp01(source.bonusRecruitChance),
                minorEnemyConversionFraction = Mathf.Clamp01(source.minorEnemyConversionFraction),
                minorEnemyConversionTreasureShare = Mathf.Clamp01(source.minorEnemyConversionTreasureShare),
                treasureChance = Mathf.Clamp01(source.treasureChance),
                treasureMinLayer = Mathf.Max(0, source.treasureMinLayer),
                mysteryChance = Mathf.Clamp01(source.mysteryChance),
                mysteryMinLayer = Mathf.Max(0, source.mysteryMinLayer)
            };
        }

        private static Dictionary<string, MapGenerationRules> BuildActWeightPresets(Dictionary<string, MapGenerationRulesJsonData> source)
        {
            var output = new Dictionary<string, MapGenerationRules>();
            if (source == null)
                return output;

            foreach (KeyValuePair<string, MapGenerationRulesJsonData> pair in source)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null)
                    continue;
                output[Normalize(pair.Key)] = BuildRules(pair.Value);
            }
            return output;
        }

        /// <summary>
        /// Fills the list with one generated blueprint for each NodeType value, in enum order.
        /// </summary>
        private static void AddFallbackBlueprints(List<NodeBlueprint> list)
        {
            foreach (NodeType type in System.Enum.GetValues(typeof(NodeType)))
                AddBlueprint(list, type);
        }

        /// <summary>
        /// Generated blueprints are named after the enum value and have no sprite.
        /// </summary>
        private static void AddBlueprint(List<NodeBlueprint> list, NodeType type)
        {
            NodeBlueprint blueprint = ScriptableObject.CreateInstance<NodeBlueprint>();
            blueprint.name = type.ToString();
            blueprint.nodeType = type;
            blueprint.sprite = null;
            list.Add(blueprint);
        }

        private static List<NodeBlueprint> BuildBlueprints(List<MapNodeBlueprintJsonData> source)
        {
            List<NodeBlueprint> list = new List<NodeBlueprint>();
            if (source == null)
                return list;

            foreach (MapNodeBlueprintJsonData data in source)
            {
                if (data == null || !TryParseNodeType(data.nodeType, out NodeType type))
                    continue;

                NodeBlueprint blueprint = ScriptableObject.CreateInstance<NodeBlueprint>();
                // A blank name falls back to the node type's enum name.
                blueprint.name = string.IsNullOrWhiteSpace(data.name) ? type.ToString() : data.name;
                blueprint.nodeType = type;
                blueprint.sprite = null;
                list.Add(blueprint);
            }
            return list;
        }

        private static List<NodeType> BuildRandomNodes(List<string> source)
        {
            List<NodeType> list = new List<NodeType>();
            if (source == null)
                return list;

            foreach (string raw in source)
            {
                if (TryParseNodeType(raw, out NodeType type) && !list.Contains(type))
                    list.Add(type);
            }
            return list;
        }

        private static List<MapLayer> BuildLayers(List<MapLayerJsonData> source, float layerDistanceMultiplier)
        {
            List<MapLayer> list = new List<MapLayer>();
            if (source == null)
                return list;

            foreach (MapLayerJsonData data in source)
            {
                if (data == null || !TryParseNodeType(data.nodeType, out NodeType type))
                    continue;

                list.Add(new MapLayer
                {
                    nodeType = type,
                    distanceFromPreviousLayer = ScaleDistanceRange(EnsureValid(data.distanceFromPreviousLayer, 4f, 5f), layerDistanceMultiplier),
                    nodesApartDistance = Mathf.Max(0.1f, data.nodesApartDistance),
                    randomizePosition = Mathf.Clamp01(data.randomizePosition),
                    randomizeNodes = Mathf.Clamp01(data.randomizeNodes)
                });
            }
            return list;
        }

        private static bool TryParseNodeType(string raw, out NodeType type)
        {
            if (!string.IsNullOrWhiteSpace(raw))
            {
                string normalized = Normalize(raw);
                foreach (NodeType candidate in System.Enum.GetValues(typeof(NodeType)))
                {
                    if (Normalize(candidate.ToString()) == normalized)
                    {
                        type = candidate;
                        return true;
                    }
                }
            }

            type = NodeType.MinorEnemy;
            return false;
        }

        private static string Normalize(string value)
        {
            return value
                .Trim()
                .ToLowerInvariant()
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty);
        }

        private static IntMinMax EnsureValid(IntMinMax value, int defaultMin, int defaultMax)
        {
            if (value == null)
                value = new IntMinMax { min = defaultMin, max = defaultMax };
            if (value.max < value.min)
                value.max = value.min;
            return value;
        }

        private static FloatMinMax EnsureValid(FloatMinMax value, float defaultMin, float defaultMax)
        {
            if (value == null)
                value = new FloatMinMax { min = defaultMin, max = defaultMax };
            if (value.max < value.min)
                value.max = value.min;
            return value;
        }

        private static FloatMinMax ScaleDistanceRange(FloatMinMax value, float multiplier)
        {
            float safeMultiplier = Mathf.Max(0.1f, multiplier);
            return new FloatMinMax
            {
                min = value.min * safeMultiplier,
                max = value.max * safeMultiplier
            };
        }
    }
}
