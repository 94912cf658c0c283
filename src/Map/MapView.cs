using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// The map screen's picture of the run map: the tile map with its roads, a node object on
    /// every node's tile, the party at the trailhead or on its node, and the scroll that carries
    /// them under the camera. It shows which nodes are walked, which can be picked, which are still
    /// ahead and which are cut off, and keeps that current as the party steps.
    /// </summary>
    public class MapView : MonoBehaviour
    {
        public static MapView Instance { get; private set; }

        [Tooltip("The configs this view has shown maps of; runtime configs join it as they load.")]
        public List<MapConfig> allMapConfigs = new List<MapConfig>();

        [Header("Node colours")]
        public Color visitedColor = Color.white;
        public Color lockedColor = new Color(0.72f, 0.72f, 0.72f, 1f);
        public Color unreachableColor = new Color(0.38f, 0.38f, 0.38f, 1f);

        [Header("Scene")]
        [Tooltip("The camera the map is seen through; the main camera when unset.")]
        [SerializeField] private Camera viewCamera;
        [Tooltip("Moves to scroll the map; carries the map root.")]
        [SerializeField] private MapScroll scroll;
        [Tooltip("Parent of the tiles, nodes and connection lines.")]
        [SerializeField] private GameObject mapRoot;

        private readonly List<MapNode> mapNodes = new List<MapNode>();
        private readonly List<GameObject> lines = new List<GameObject>();

        /// <summary>The map shown, or null before ShowMap.</summary>
        public Map Map { get; private set; }

        /// <summary>One node object per node of the shown map.</summary>
        public List<MapNode> MapNodes => mapNodes;

        public GameObject MapRoot => mapRoot;
        public MapScroll Scroll => scroll;
        public MapTileMap Tiles { get; private set; }
        public MapPartyWalker Party { get; private set; }
        public Camera ViewCamera => viewCamera != null ? viewCamera : Camera.main;

        /// <summary>The boss's node object, which bounds the scroll to the east.</summary>
        public MapNode BossNode => mapNodes.FirstOrDefault(n => n != null && n.Node.nodeType == NodeType.Boss);

        private void Awake()
        {
            Instance = this;
        }

        // The map's picture shows while its screen does: a map hidden under a fight is its root
        // switched off.
        private void OnEnable()
        {
            if (mapRoot != null) mapRoot.SetActive(true);
        }

        private void OnDisable()
        {
            if (mapRoot != null) mapRoot.SetActive(false);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public MapNode GetNode(Vector2Int point)
            => mapNodes.FirstOrDefault(n => n != null && n.Node.point.Equals(point));

        /// <summary>
        /// Draws a map: the tiles in the act's biome, a node on each node's tile with its links,
        /// the party where it stands, every node's state, and the scroll on the party.
        /// </summary>
        public void ShowMap(Map map)
        {
            if (map == null) return;
            Map = map;
            ClearNodes();

            if (Tiles == null)
            {
                var tilesObject = new GameObject("Tiles");
                tilesObject.transform.SetParent(mapRoot.transform, false);
                Tiles = tilesObject.AddComponent<MapTileMap>();
            }
            Tiles.Build(map);

            MapConfig config = allMapConfigs.LastOrDefault(c => c != null && c.name == map.configName);
            foreach (Node node in map.nodes)
            {
                var nodeObject = new GameObject($"Node {node.point.x},{node.point.y} {node.nodeType}");
                nodeObject.transform.SetParent(mapRoot.transform, false);
                nodeObject.transform.position = Tiles.CellWorld(MapTileMap.CellOf(node.point));
                MapNode mapNode = nodeObject.AddComponent<MapNode>();
                mapNode.SetUp(node, this, IconFor(config, node));
                mapNodes.Add(mapNode);
            }

            // The links as lines, which the tile roads stand in for: they are drawn only on a map
            // without tiles.
            foreach (Node node in map.nodes)
            {
                foreach (Vector2Int next in node.outgoing)
                {
                    var line = new GameObject($"Line {node.point.x},{node.point.y} -> {next.x},{next.y}");
                    line.transform.SetParent(mapRoot.transform, false);
                    line.AddComponent<LineRenderer>().enabled = Tiles == null || Tiles.Layer == null;
                    lines.Add(line);
                }
            }

            // The scroll settles first, so the party is placed where the map then lies.
            CenterOnParty();
            if (Party == null) Party = MapPartyWalker.Create(this, Tiles);
            Party?.PlaceAtRest(map);

            // The tiles were painted for the party's position already; only the nodes' states remain.
            SetAttainableNodes();
        }

        private void ClearNodes()
        {
            foreach (MapNode node in mapNodes)
                if (node != null) Destroy(node.gameObject);
            foreach (GameObject line in lines)
                if (line != null) Destroy(line);
            mapNodes.Clear();
            lines.Clear();
        }

        /// <summary>The blueprint's sprite when the config gives one, else the node's icon from the library.</summary>
        private static Sprite IconFor(MapConfig config, Node node)
        {
            NodeBlueprint blueprint = config?.nodeBlueprints?.FirstOrDefault(bp => bp != null && bp.name == node.blueprintName);
            return blueprint != null && blueprint.sprite != null && !node.burning ? blueprint.sprite : MapIconLibrary.GetIconForNode(node);
        }

        private void CenterOnParty()
        {
            if (scroll == null) return;
            if (Map.path.Count > 0)
            {
                MapNode here = GetNode(Map.path[Map.path.Count - 1]);
                if (here != null) scroll.CenterOnImmediate(here.transform.position);
            }
            else
            {
                scroll.CenterOnImmediate(Tiles.CellWorld(Tiles.StartCell));
            }
        }

        /// <summary>
        /// Sets every node's state from where the party stands: nodes it can step onto now are
        /// attainable, walked ones visited, those some road from here still reaches locked (ahead),
        /// and the rest unreachable.
        /// </summary>
        public void SetAttainableNodes()
        {
            if (Map == null) return;
            var walked = new HashSet<Vector2Int>(Map.path);
            HashSet<Vector2Int> ahead = Ahead(Map);
            foreach (MapNode mapNode in mapNodes)
            {
                if (mapNode == null) continue;
                Node node = mapNode.Node;
                NodeStates state;
                if (MapRules.CanStep(Map, node)) state = NodeStates.Attainable;
                else if (walked.Contains(node.point)) state = NodeStates.Visited;
                else if (ahead == null || ahead.Contains(node.point)) state = NodeStates.Locked;
                else state = NodeStates.Unreachable;
                mapNode.SetState(state);
            }
        }

        /// <summary>
        /// Every point some road from the current node still reaches; null before the first step,
        /// when everything is ahead. With Winged Boots and charges left, every later layer counts.
        /// </summary>
        private static HashSet<Vector2Int> Ahead(Map map)
        {
            if (map.path.Count == 0) return null;
            Node current = map.GetNode(map.path[map.path.Count - 1]);
            var ahead = new HashSet<Vector2Int>();
            if (current == null) return ahead;

            ExpeditionState state = ExpeditionState.Instance;
            if (state != null && state.HasKeyItem("winged_boots") && state.GetCounter(MapPlayerTracker.WingedBootsChargeKey) > 0)
            {
                foreach (Node node in map.nodes)
                    if (node.point.y > current.point.y) ahead.Add(node.point);
                return ahead;
            }

            var queue = new Queue<Node>();
            queue.Enqueue(current);
            while (queue.Count > 0)
            {
                foreach (Vector2Int point in queue.Dequeue().outgoing)
                {
                    if (!ahead.Add(point)) continue;
                    Node next = map.GetNode(point);
                    if (next != null) queue.Enqueue(next);
                }
            }
            return ahead;
        }

        /// <summary>Repaints the roads for the party's position: walked, open, or locked.</summary>
        public void SetLineColors()
        {
            if (Map == null) return;
            if (Tiles != null && Tiles.Layer != null) Tiles.RefreshState(Map);
        }
    }
}
