using System.Collections.Generic;
using System.Linq;
using Map;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Lays out one act's run map from a MapConfig. The layout comes first: paths are walked from
/// the starting nodes of the first layer to the nodes of the layer before the boss, one column at
/// most per layer and, wherever a way forward allows, without crossing another path; every
/// pre-boss node is joined to the single boss node. Node types follow: each layer's own type, rolled from the config's random
/// pool, or, with the advanced rules, by the chance, minimum layer and exact counts of each room
/// and the rules that keep two of a kind apart.
///
/// All randomness comes from Unity's global stream, which MapManager.GenerateForRun seeds from
/// the run seed and act, so the same seed and act give the same map.
/// </summary>
public static class MapGenerator
{
    /// <summary>A grid spot the paths pass through, before it becomes a Node.</summary>
    private sealed class Spot
    {
        public int layer;
        public int col;
        public NodeType type;
        public readonly List<Spot> next = new List<Spot>();
        public readonly List<Spot> prev = new List<Spot>();
    }

    private sealed class Layout
    {
        public MapConfig config;
        public MapGenerationRules rules;
        public int width;
        public int preBossLayer;
        public Spot[,] grid;
        public readonly List<Spot> spots = new List<Spot>();
        /// <summary>Layers whose type is set and never rolled.</summary>
        public readonly HashSet<int> fixedLayers = new HashSet<int>();
        public bool eliteTerritory;
        public int eliteCap;

        public Spot At(int layer, int col)
            => layer >= 0 && layer < grid.GetLength(0) && col >= 0 && col < width ? grid[layer, col] : null;

        public int Count(NodeType type) => spots.Count(s => s.type == type);
    }

    public static Map.Map GetMap(MapConfig config)
    {
        var layout = new Layout
        {
            config = config,
            rules = RulesFor(config),
            width = config.linear ? 1 : config.GridWidth
        };
        int layerCount = config.layers.Count;
        layout.grid = new Spot[layerCount, layout.width];
        layout.preBossLayer = layerCount - 2;

        BuildPaths(layout, layerCount);
        Dictionary<Spot, Vector2> positions = PlaceSpots(layout, layerCount);
        AssignTypes(layout, layerCount);

        var nodes = new List<Node>();
        foreach (Spot spot in layout.spots.OrderBy(s => s.layer).ThenBy(s => s.col))
        {
            var node = new Node(spot.type, BlueprintName(config, spot.type), new Vector2Int(spot.col, spot.layer))
            {
                position = positions[spot]
            };
            foreach (Spot p in spot.prev) node.AddIncoming(new Vector2Int(p.col, p.layer));
            foreach (Spot n in spot.next) node.AddOutgoing(new Vector2Int(n.col, n.layer));
            nodes.Add(node);
        }

        Node boss = nodes.First(n => n.nodeType == NodeType.Boss);
        return new Map.Map(config.name, boss.blueprintName, nodes, new List<Vector2Int>())
        {
            // The boss is locked in with the map, so the map can name what waits at its end.
            bossFormationId = FormationPools.RollBossFormationId()
        };
    }

    /// <summary>The config's rules, or the preset they name. Null means the plain layer rolls.</summary>
    private static MapGenerationRules RulesFor(MapConfig config)
    {
        MapGenerationRules rules = config.rules;
        if (rules == null || string.IsNullOrWhiteSpace(rules.actWeightPreset) || config.actWeightPresets == null) return rules;
        string key = Normalize(rules.actWeightPreset);
        if (key == "custom") return rules;
        return config.actWeightPresets.TryGetValue(key, out MapGenerationRules preset) && preset != null ? preset : rules;
    }

    /// <summary>The same matching as the config loader: case, spaces, underscores and hyphens ignored.</summary>
    private static string Normalize(string value)
        => value.Trim().ToLowerInvariant().Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);

    private static string BlueprintName(MapConfig config, NodeType type)
    {
        NodeBlueprint blueprint = config.nodeBlueprints?.FirstOrDefault(bp => bp != null && bp.nodeType == type);
        return blueprint != null && !string.IsNullOrEmpty(blueprint.name) ? blueprint.name : type.ToString();
    }

    // ------------------------------------------------------------------ layout

    private static Spot Place(Layout layout, int layer, int col)
    {
        Spot spot = layout.grid[layer, col];
        if (spot != null) return spot;
        spot = new Spot { layer = layer, col = col, type = layout.config.layers[layer].nodeType };
        layout.grid[layer, col] = spot;
        layout.spots.Add(spot);
        return spot;
    }

    private static void Link(Spot from, Spot to)
    {
        if (from.next.Contains(to)) return;
        from.next.Add(to);
        to.prev.Add(from);
    }

    private static void BuildPaths(Layout layout, int layerCount)
    {
        int bossLayer = layerCount - 1;
        Spot boss = Place(layout, bossLayer, layout.width / 2);
        boss.type = NodeType.Boss;
        // A one-layer map is the boss alone.
        if (layout.preBossLayer < 0) return;

        if (layout.config.linear)
        {
            for (int layer = 0; layer < layout.preBossLayer; layer++)
                Link(Place(layout, layer, 0), Place(layout, layer + 1, 0));
        }
        else
        {
            List<int> starts = PickColumns(RollCount(layout.config.numOfStartingNodes, layout.width), layout.width);
            // When the first layer is the one before the boss, its starting nodes are its
            // pre-boss nodes too.
            List<int> ends = layout.preBossLayer == 0
                ? starts
                : PickColumns(RollCount(layout.config.numOfPreBossNodes, layout.width), layout.width);

            // The first paths pair starts with ends in column order, so every start and every
            // pre-boss node is on a path. An extra path leaves a random start for the end of its
            // own pairing or the next one, so it runs beside the paths already drawn.
            int main = Mathf.Max(starts.Count, ends.Count);
            int total = main + Mathf.Max(0, layout.config.extraPaths);
            for (int p = 0; p < total; p++)
            {
                int pair = p < main ? p : Random.Range(0, main);
                int toPair = p < main ? pair : Mathf.Min(main - 1, pair + Random.Range(0, 2));
                WalkPath(layout, starts[pair * starts.Count / main], ends[toPair * ends.Count / main]);
            }
        }

        for (int col = 0; col < layout.width; col++)
        {
            Spot last = layout.grid[layout.preBossLayer, col];
            if (last != null) Link(last, boss);
        }
    }

    private static int RollCount(IntMinMax range, int width)
    {
        return Mathf.Clamp(Random.Range(range.min, range.max + 1), 1, width);
    }

    /// <summary>Distinct random columns, in ascending order.</summary>
    private static List<int> PickColumns(int count, int width)
    {
        List<int> all = Enumerable.Range(0, width).ToList();
        Shuffle(all);
        return all.Take(count).OrderBy(c => c).ToList();
    }

    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            T swap = list[i];
            list[i] = list[j];
            list[j] = swap;
        }
    }

    /// <summary>
    /// One path from a starting column toward a pre-boss column: each layer moves at most one
    /// column and keeps the end reachable in the layers left, without crossing a link already drawn
    /// between the same two layers. Where every way to the end would cross, the path gives up on
    /// its end rather than cross, and crosses only when every way forward does.
    /// </summary>
    private static void WalkPath(Layout layout, int from, int to)
    {
        int col = from;
        Spot current = Place(layout, 0, col);
        for (int layer = 0; layer < layout.preBossLayer; layer++)
        {
            int stepsLeft = layout.preBossLayer - (layer + 1);
            var options = new List<int>();
            for (int c = col - 1; c <= col + 1; c++)
                if (c >= 0 && c < layout.width) options.Add(c);

            List<int> onCourse = options.Where(c => Mathf.Abs(c - to) <= stepsLeft).ToList();
            if (onCourse.Count == 0)
            {
                // Too far from the end to make it: head toward it as fast as the grid allows.
                int best = options.Min(c => Mathf.Abs(c - to));
                onCourse = options.Where(c => Mathf.Abs(c - to) == best).ToList();
            }
            Shuffle(onCourse);

            int chosen = onCourse.FirstOrDefault(c => !Crosses(layout, layer, col, c), -1);
            // Every way toward the end crosses: follow a link this node already has, or else give
            // up on the end for a way that crosses nothing, and cross only when none is left.
            if (chosen < 0) chosen = onCourse.FirstOrDefault(c => current.next.Any(n => n.col == c), -1);
            if (chosen < 0) chosen = options.FirstOrDefault(c => !Crosses(layout, layer, col, c), onCourse[0]);

            Spot next = Place(layout, layer + 1, chosen);
            Link(current, next);
            current = next;
            col = chosen;
        }
    }

    /// <summary>Whether a link from col to nextCol would cross a link already drawn out of this layer.</summary>
    private static bool Crosses(Layout layout, int layer, int col, int nextCol)
    {
        for (int c = 0; c < layout.width; c++)
        {
            Spot spot = layout.grid[layer, c];
            if (spot == null || c == col) continue;
            foreach (Spot n in spot.next)
            {
                if ((c < col && n.col > nextCol) || (c > col && n.col < nextCol)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each layer sits its config distance after the one before; nodes stand their layer's spacing
    /// apart around the middle column and are nudged by the layer's randomizePosition.
    /// </summary>
    private static Dictionary<Spot, Vector2> PlaceSpots(Layout layout, int layerCount)
    {
        var across = new float[layerCount];
        for (int layer = 1; layer < layerCount; layer++)
        {
            FloatMinMax distance = layout.config.layers[layer].distanceFromPreviousLayer;
            across[layer] = across[layer - 1] + (distance != null ? Random.Range(distance.min, distance.max) : 0f);
        }

        var positions = new Dictionary<Spot, Vector2>();
        float middle = (layout.width - 1) / 2f;
        foreach (Spot spot in layout.spots.OrderBy(s => s.layer).ThenBy(s => s.col))
        {
            MapLayer layer = layout.config.layers[spot.layer];
            float spacing = layer.nodesApartDistance;
            float offset = spot.type == NodeType.Boss && spot.layer == layerCount - 1 ? 0f : (spot.col - middle) * spacing;
            float nudge = layer.randomizePosition * spacing * 0.5f;
            positions[spot] = new Vector2(across[spot.layer] + Random.Range(-nudge, nudge), offset + Random.Range(-nudge, nudge));
        }
        return positions;
    }

    // ------------------------------------------------------------------ node types

    private static void AssignTypes(Layout layout, int layerCount)
    {
        int bossLayer = layerCount - 1;
        MapGenerationRules rules = layout.rules;
        List<NodeType> pool = layout.config.randomNodes ?? new List<NodeType>();

        if (rules == null || !rules.enableAdvancedNodeRules)
        {
            // The plain rule: each node keeps its layer's type, or with the layer's randomizeNodes
            // chance takes one from the random pool.
            foreach (Spot spot in layout.spots.OrderBy(s => s.layer).ThenBy(s => s.col))
            {
                if (spot.layer == bossLayer || pool.Count == 0) continue;
                if (Random.value < layout.config.layers[spot.layer].randomizeNodes)
                    spot.type = pool[Random.Range(0, pool.Count)];
            }
            return;
        }

        // Elite territory (Ascension 1 and up) makes elites likelier and places a few more.
        layout.eliteTerritory = Ascension.Level >= 1;
        Ascension.EliteTerritorySettings territory = Ascension.EliteTerritory;
        layout.eliteCap = rules.maxElitesPerMap + (layout.eliteTerritory ? Mathf.Max(0, territory.extraElitesPerMap) : 0);
        float eliteMultiplier = layout.eliteTerritory ? territory.chanceMultiplier : 1f;

        FixLayers(layout, bossLayer);

        foreach (Spot spot in layout.spots.OrderBy(s => s.layer).ThenBy(s => s.col))
        {
            if (layout.fixedLayers.Contains(spot.layer) || spot.type != NodeType.MinorEnemy) continue;
            MapLayer layer = layout.config.layers[spot.layer];
            // The legacy gate lets the layer's randomizeNodes decide whether the node is rolled.
            if (rules.useLegacyLayerRandomizeGate && !(Random.value < layer.randomizeNodes)) continue;
            spot.type = Roll(layout, spot, eliteMultiplier);
        }

        if (layout.eliteTerritory)
            PlaceRooms(layout, NodeType.EliteEnemy, layout.Count(NodeType.EliteEnemy) + Mathf.Max(0, territory.extraElitesPerMap), rules.eliteMinLayer);
        if (rules.exactStoresPerMap >= 0)
            PlaceRooms(layout, NodeType.Store, rules.exactStoresPerMap, rules.storeMinLayer);
        if (rules.exactTreasuresPerMap >= 0)
            PlaceRooms(layout, NodeType.Treasure, rules.exactTreasuresPerMap, rules.treasureMinLayer);
        if (rules.exactRecruitsPerMap >= 0)
            PlaceRooms(layout, NodeType.Recruit, rules.exactRecruitsPerMap, 1);
        for (int i = 0; i < rules.bonusRecruitRolls; i++)
        {
            if (Random.value < rules.bonusRecruitChance)
                PlaceRooms(layout, NodeType.Recruit, layout.Count(NodeType.Recruit) + 1, 1);
        }
        ConvertMinorEnemies(layout);
    }

    /// <summary>
    /// The layers whose type is decided before any roll: the early fights, the rest before the
    /// boss, the special layers, and every layer the config gives a type other than a fight.
    /// </summary>
    private static void FixLayers(Layout layout, int bossLayer)
    {
        MapGenerationRules rules = layout.rules;
        layout.fixedLayers.Add(bossLayer);
        for (int layer = 0; layer < bossLayer; layer++)
        {
            if (layout.config.layers[layer].nodeType != NodeType.MinorEnemy) layout.fixedLayers.Add(layer);
        }

        int early = rules.guaranteedEarlyMinorEnemyLayers;
        if (rules.forceFirstLayerMinorEnemy) early = Mathf.Max(early, 1);
        for (int layer = 0; layer < Mathf.Min(early, bossLayer); layer++)
            SetLayer(layout, layer, NodeType.MinorEnemy);

        if (rules.forcePreBossRestSite && layout.preBossLayer > 0)
            SetLayer(layout, layout.preBossLayer, NodeType.RestSite);

        if (!rules.forceSpecialLayers || rules.guaranteedSpecialLayerCount <= 0) return;
        NodeType special = ParseType(rules.forcedSpecialLayerType, NodeType.Recruit);
        // Special layers go between the early fights and the approach to the boss.
        int first = Mathf.Max(1, early);
        int last = layout.preBossLayer - (rules.forcePreBossRestSite ? 1 : 0);
        int count = rules.guaranteedSpecialLayerCount;
        var taken = new HashSet<int>();
        for (int k = 0; k < count; k++)
        {
            int wanted = string.Equals(Normalize(rules.specialLayerStrategy ?? ""), "fixed")
                ? rules.specialFixedLayer * (k + 1)
                // Spread around the relative position: one layer lands on it, two share the span
                // either side of it.
                : Mathf.RoundToInt(rules.specialLayerPosition * 2f * (k + 1) / (count + 1) * (bossLayer - 1));
            int layer = Mathf.Clamp(wanted, first, last);
            while (taken.Contains(layer) && layer < last) layer++;
            if (layer < first || layer > last || taken.Contains(layer)) continue;
            taken.Add(layer);
            SetLayer(layout, layer, special);
        }
    }

    private static void SetLayer(Layout layout, int layer, NodeType type)
    {
        layout.fixedLayers.Add(layer);
        foreach (Spot spot in layout.spots)
            if (spot.layer == layer) spot.type = type;
    }

    private static NodeType ParseType(string raw, NodeType fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        string key = Normalize(raw);
        foreach (NodeType type in System.Enum.GetValues(typeof(NodeType)))
            if (Normalize(type.ToString()) == key) return type;
        return fallback;
    }

    /// <summary>
    /// One roll over the rooms' chances, in the order elite, rest, store, treasure, mystery. A room
    /// below its minimum layer has no chance; a room placed by an exact count is not rolled; a room
    /// the rules forbid here stays a fight.
    /// </summary>
    private static NodeType Roll(Layout layout, Spot spot, float eliteMultiplier)
    {
        MapGenerationRules rules = layout.rules;
        int layer = spot.layer;
        var chances = new List<KeyValuePair<NodeType, float>>
        {
            new KeyValuePair<NodeType, float>(NodeType.EliteEnemy, layer >= rules.eliteMinLayer
                ? (rules.eliteBaseChance + rules.eliteChancePerLayer * (layer - rules.eliteMinLayer)) * eliteMultiplier : 0f),
            new KeyValuePair<NodeType, float>(NodeType.RestSite, layer >= rules.restSiteMinLayer ? rules.restSiteChance : 0f),
            new KeyValuePair<NodeType, float>(NodeType.Store, layer >= rules.storeMinLayer && rules.exactStoresPerMap < 0 ? rules.storeChance : 0f),
            new KeyValuePair<NodeType, float>(NodeType.Treasure, layer >= rules.treasureMinLayer && rules.exactTreasuresPerMap < 0 ? rules.treasureChance : 0f),
            new KeyValuePair<NodeType, float>(NodeType.Mystery, layer >= rules.mysteryMinLayer ? rules.mysteryChance : 0f),
        };

        float roll = Random.value;
        float sum = 0f;
        foreach (KeyValuePair<NodeType, float> chance in chances)
        {
            sum += Mathf.Max(0f, chance.Value);
            if (roll < sum) return Allowed(layout, spot, chance.Key) ? chance.Key : NodeType.MinorEnemy;
        }
        return NodeType.MinorEnemy;
    }

    /// <summary>Whether the rules let this spot become the given room.</summary>
    private static bool Allowed(Layout layout, Spot spot, NodeType type)
    {
        MapGenerationRules rules = layout.rules;
        bool parents = rules.enableParentPathConstraints;

        if (type == NodeType.EliteEnemy)
        {
            if (layout.Count(NodeType.EliteEnemy) >= layout.eliteCap) return false;
            if (rules.preventAdjacentElites && (IsType(layout.At(spot.layer, spot.col - 1), type) || IsType(layout.At(spot.layer, spot.col + 1), type)))
                return false;
            if (rules.preventEliteNearPreviousLayer)
            {
                for (int c = spot.col - 1; c <= spot.col + 1; c++)
                    if (IsType(layout.At(spot.layer - 1, c), type)) return false;
            }
            // In elite territory an elite may follow one diagonally; only straight on is barred.
            if (parents && rules.preventEliteAfterElite
                && spot.prev.Any(p => p.type == type && (!layout.eliteTerritory || !Ascension.EliteTerritory.diagonalElites || p.col == spot.col)))
                return false;
        }
        if (type == NodeType.RestSite)
        {
            if (parents && rules.preventRestAfterRest && spot.prev.Any(p => p.type == type)) return false;
            if (rules.preventRestOnPreBossApproachLayer && rules.forcePreBossRestSite && spot.layer == layout.preBossLayer - 1) return false;
        }
        if (type == NodeType.Store && parents && rules.preventStoreAfterStore && spot.prev.Any(p => p.type == type)) return false;

        if (parents && rules.preventSameTypeSiblingsFromParent && type != NodeType.MinorEnemy
            && spot.prev.Any(p => p.next.Any(sibling => sibling != spot && sibling.type == type)))
            return false;
        return true;
    }

    private static bool IsType(Spot spot, NodeType type) => spot != null && spot.type == type;

    /// <summary>
    /// Turns rolled fights into the given room until the map holds the wanted count, or no fight
    /// the rules allow is left. Never takes a room away.
    /// </summary>
    private static void PlaceRooms(Layout layout, NodeType type, int wanted, int minLayer)
    {
        while (layout.Count(type) < wanted)
        {
            List<Spot> candidates = layout.spots
                .Where(s => s.type == NodeType.MinorEnemy && !layout.fixedLayers.Contains(s.layer)
                            && s.layer >= minLayer && s.layer != layout.preBossLayer && Allowed(layout, s, type))
                .OrderBy(s => s.layer).ThenBy(s => s.col).ToList();
            if (candidates.Count == 0) return;
            candidates[Random.Range(0, candidates.Count)].type = type;
        }
    }

    /// <summary>
    /// A share of the fights left after every roll becomes an event, some of them treasure
    /// instead, as the rules split it.
    /// </summary>
    private static void ConvertMinorEnemies(Layout layout)
    {
        MapGenerationRules rules = layout.rules;
        if (rules.minorEnemyConversionFraction <= 0f) return;
        List<Spot> fights = layout.spots
            .Where(s => s.type == NodeType.MinorEnemy && !layout.fixedLayers.Contains(s.layer))
            .OrderBy(s => s.layer).ThenBy(s => s.col).ToList();
        Shuffle(fights);
        int convert = Mathf.FloorToInt(fights.Count * rules.minorEnemyConversionFraction);
        foreach (Spot spot in fights.Take(convert))
        {
            bool treasure = rules.exactTreasuresPerMap < 0 && spot.layer >= rules.treasureMinLayer
                            && Random.value < rules.minorEnemyConversionTreasureShare;
            NodeType type = treasure ? NodeType.Treasure : NodeType.Mystery;
            if (type == NodeType.Mystery && spot.layer < rules.mysteryMinLayer) continue;
            if (Allowed(layout, spot, type)) spot.type = type;
        }
    }
}
