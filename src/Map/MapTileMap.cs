using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// The run map drawn as a tile map: every node stands on its own grid cell, layers run west to
    /// east, and each link between two nodes is a road of cells between them. The ground, the
    /// scenery and the roads are painted into one texture in the act's biome (40px per tile); the
    /// roads are repainted as the party walks (walked, open or locked), and an arrow hangs over
    /// each node that can be picked. The party starts at a trailhead west of the first layer.
    ///
    /// Roads are laid so that two of them share a cell only when they leave the same node or
    /// enter the same node, so no road suggests a route the map does not have.
    /// </summary>
    public class MapTileMap : MonoBehaviour
    {
        /// <summary>Pixels per tile in the painted texture; every biome paints a 40px tile.</summary>
        private const int TilePixels = 40;
        /// <summary>Cells from one layer to the next (west to east).</summary>
        private const int LayerStride = 3;
        /// <summary>Cells from one column of a layer to the next (south to north).</summary>
        private const int ColumnStride = 2;
        /// <summary>Column of the first layer; the trailhead sits one stride west of it.</summary>
        private const int FirstLayerColumn = 9;
        /// <summary>Rows left free under the first column and over the last.</summary>
        private const int RowMargin = 2;
        /// <summary>Road cells west of the trailhead where the party waits in line.</summary>
        private const int LeadInCells = 5;

        /// <summary>Draws every map in this biome instead of the act's own, while set.</summary>
        public static MapBiome.Kind? ForcedBiome;

        [Tooltip("World size of one tile.")]
        [SerializeField] private float tileSize = 1f;

        /// <summary>World size of one tile.</summary>
        public float Tile => tileSize;

        /// <summary>The painted ground, roads and scenery. Null until the first Build.</summary>
        public SpriteRenderer Layer { get; private set; }

        /// <summary>The biome the current map is painted in.</summary>
        public MapBiome Biome { get; private set; }

        /// <summary>Where the party waits before its first step: one stride west of the first layer.</summary>
        public Vector2Int StartCell { get; private set; }

        /// <summary>How many cells the painted map spans, west to east and south to north.</summary>
        public Vector2Int GridSize => new Vector2Int(cellsWide, cellsHigh);

        /// <summary>The arrows over the nodes that can be picked right now.</summary>
        public IEnumerable<Transform> ReachArrows => arrows.Where(a => a != null && a.gameObject.activeSelf).Select(a => a.transform);

        private sealed class Road
        {
            public Vector2Int from;      // node point, or the trailhead's marker
            public Vector2Int to;
            public bool fromTrailhead;
            public List<Vector2Int> cells;
        }

        private enum RoadState { Locked, Open, Walked }

        private static readonly Vector2Int TrailheadPoint = new Vector2Int(int.MinValue, int.MinValue);

        private readonly List<Road> roads = new List<Road>();
        private readonly Dictionary<Vector2Int, List<Road>> roadsByCell = new Dictionary<Vector2Int, List<Road>>();
        private readonly HashSet<Vector2Int> leadIn = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> nodeCells = new HashSet<Vector2Int>();
        private readonly List<SpriteRenderer> arrows = new List<SpriteRenderer>();
        private PixelCanvas canvas;
        private Texture2D texture;
        private int cellsWide;
        private int cellsHigh;
        private static Sprite arrowSprite;

        // ------------------------------------------------------------------ grid

        /// <summary>The cell a node point stands on: its layer sets the column, its column the row.</summary>
        public static Vector2Int CellOf(Vector2Int point)
            => new Vector2Int(FirstLayerColumn + point.y * LayerStride, RowMargin + point.x * ColumnStride);

        /// <summary>The world position of a cell's centre.</summary>
        public Vector3 CellWorld(Vector2Int cell) => CellWorld(new Vector2(cell.x, cell.y));

        /// <summary>The world position of a point on the cell grid; whole numbers are cell centres.</summary>
        public Vector3 CellWorld(Vector2 cell)
            => transform.TransformPoint(new Vector3((cell.x + 0.5f) * Tile, (cell.y + 0.5f) * Tile, 0f));

        /// <summary>The cell under a world position.</summary>
        public Vector2Int CellAt(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            return new Vector2Int(Mathf.FloorToInt(local.x / Tile), Mathf.FloorToInt(local.y / Tile));
        }

        /// <summary>Whether a cell is part of a road, a node's plot or the trailhead's lead-in.</summary>
        public bool IsRoad(Vector2Int cell) => roadsByCell.ContainsKey(cell) || nodeCells.Contains(cell) || leadIn.Contains(cell);

        /// <summary>
        /// The road cells between two linked nodes, in walking order, without the two nodes' own
        /// cells. Null when no road joins them.
        /// </summary>
        public List<Vector2> Route(Vector2Int from, Vector2Int to)
        {
            Road road = roads.FirstOrDefault(r => !r.fromTrailhead && r.from == from && r.to == to);
            return road?.cells.Select(c => new Vector2(c.x, c.y)).ToList();
        }

        /// <summary>The road cells from the trailhead into a first-layer node, without either end. Null when none.</summary>
        public List<Vector2> StartRoute(Vector2Int to)
        {
            Road road = roads.FirstOrDefault(r => r.fromTrailhead && r.to == to);
            return road?.cells.Select(c => new Vector2(c.x, c.y)).ToList();
        }

        /// <summary>
        /// How many nodes have a road that runs into another road going somewhere else: a shared
        /// cell between two roads that neither leave nor enter the same node suggests a route the
        /// map does not have.
        /// </summary>
        public int FalseRoutes(IEnumerable<Node> nodes)
        {
            List<Road> all = BuildRoads(nodes.ToList());
            var cellRoads = new Dictionary<Vector2Int, List<Road>>();
            foreach (Road road in all)
                foreach (Vector2Int cell in road.cells)
                {
                    if (!cellRoads.TryGetValue(cell, out List<Road> list)) cellRoads[cell] = list = new List<Road>();
                    list.Add(road);
                }

            var bleeding = new HashSet<Vector2Int>();
            foreach (Road road in all.Where(r => !r.fromTrailhead))
            {
                bool bleeds = road.cells.Any(cell => cellRoads[cell].Any(other =>
                    other != road && !SameSource(other, road) && other.to != road.to));
                if (bleeds) bleeding.Add(road.from);
            }
            return bleeding.Count;
        }

        private static bool SameSource(Road a, Road b)
            => a.fromTrailhead == b.fromTrailhead && (a.fromTrailhead || a.from == b.from);

        /// <summary>
        /// A road from one cell to another a layer stride east: one step east, north or south
        /// along that column to the halfway row, then on along the next column to the end's row.
        /// A straight road runs along its row.
        /// </summary>
        private static List<Vector2Int> RoadCells(Vector2Int start, Vector2Int end)
        {
            var cells = new List<Vector2Int>();
            int step = end.y > start.y ? 1 : -1;
            int middle = start.y + (end.y - start.y) / 2;
            int firstColumn = start.x + 1;
            int lastColumn = end.x - 1;

            for (int y = start.y; ; y += step)
            {
                cells.Add(new Vector2Int(firstColumn, y));
                if (y == middle) break;
            }
            for (int x = firstColumn + 1; x < lastColumn; x++)
                cells.Add(new Vector2Int(x, middle));
            if (lastColumn > firstColumn)
            {
                for (int y = middle; ; y += step)
                {
                    cells.Add(new Vector2Int(lastColumn, y));
                    if (y == end.y) break;
                }
            }
            else if (middle != end.y)
            {
                // A single column between the two ends carries the whole climb.
                for (int y = middle + step; ; y += step)
                {
                    cells.Add(new Vector2Int(firstColumn, y));
                    if (y == end.y) break;
                }
            }
            return cells;
        }

        private List<Road> BuildRoads(List<Node> nodes)
        {
            var list = new List<Road>();
            Vector2Int trailhead = TrailheadFor(nodes);
            foreach (Node node in nodes.Where(n => n.point.y == 0).OrderBy(n => n.point.x))
            {
                list.Add(new Road
                {
                    from = TrailheadPoint,
                    to = node.point,
                    fromTrailhead = true,
                    cells = RoadCells(trailhead, CellOf(node.point))
                });
            }
            foreach (Node node in nodes.OrderBy(n => n.point.y).ThenBy(n => n.point.x))
            {
                foreach (Vector2Int next in node.outgoing)
                {
                    list.Add(new Road
                    {
                        from = node.point,
                        to = next,
                        cells = RoadCells(CellOf(node.point), CellOf(next))
                    });
                }
            }
            return list;
        }

        /// <summary>The trailhead faces the boss's row, a stride west of the first layer.</summary>
        private static Vector2Int TrailheadFor(List<Node> nodes)
        {
            Node boss = nodes.First(n => n.nodeType == NodeType.Boss);
            return new Vector2Int(FirstLayerColumn - LayerStride, CellOf(boss.point).y);
        }

        // ------------------------------------------------------------------ painting

        /// <summary>
        /// Lays the map out on the grid and paints it in its biome: ground and scenery everywhere,
        /// a plinth under every node, and the roads in their current state.
        /// </summary>
        public void Build(Map map)
        {
            Biome = MapBiome.For(ForcedBiome ?? MapBiome.ForRun(ExpeditionState.Instance));

            roads.Clear();
            roadsByCell.Clear();
            leadIn.Clear();
            nodeCells.Clear();

            StartCell = TrailheadFor(map.nodes);
            roads.AddRange(BuildRoads(map.nodes));
            foreach (Road road in roads)
                foreach (Vector2Int cell in road.cells)
                {
                    if (!roadsByCell.TryGetValue(cell, out List<Road> list)) roadsByCell[cell] = list = new List<Road>();
                    list.Add(road);
                }
            foreach (Node node in map.nodes) nodeCells.Add(CellOf(node.point));
            for (int x = StartCell.x - LeadInCells; x <= StartCell.x; x++) leadIn.Add(new Vector2Int(x, StartCell.y));

            int maxLayer = map.nodes.Max(n => n.point.y);
            int maxColumn = map.nodes.Max(n => n.point.x);
            cellsWide = CellOf(new Vector2Int(0, maxLayer)).x + LayerStride;
            cellsHigh = CellOf(new Vector2Int(maxColumn, 0)).y + RowMargin + 1;

            if (Layer == null)
            {
                var layerObject = new GameObject("TileLayer");
                layerObject.transform.SetParent(transform, false);
                Layer = layerObject.AddComponent<SpriteRenderer>();
                Layer.sortingOrder = -10;
            }
            if (texture == null || texture.width != cellsWide * TilePixels || texture.height != cellsHigh * TilePixels)
            {
                if (texture != null) Destroy(texture);
                texture = new Texture2D(cellsWide * TilePixels, cellsHigh * TilePixels, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                Layer.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero, TilePixels / Tile);
            }
            canvas = new PixelCanvas(texture.width, texture.height);

            for (int c = 0; c < cellsWide; c++)
            {
                for (int r = 0; r < cellsHigh; r++)
                {
                    var cell = new Vector2Int(c, r);
                    Vector2Int px = CanvasPixel(cell);
                    Biome.DrawGround(canvas, px, c, r);
                    if (!IsRoad(cell)) Biome.DrawScenery(canvas, px, cell);
                }
            }
            foreach (Vector2Int cell in nodeCells) PaintPlinth(cell);
            PaintRoads(map);
            Upload();
            RefreshArrows(map);
        }

        /// <summary>
        /// Repaints the roads for where the party now stands, and hangs the arrows over the nodes
        /// it can pick.
        /// </summary>
        public void RefreshState(Map map)
        {
            if (canvas == null || map == null) return;
            PaintRoads(map);
            Upload();
            RefreshArrows(map);
        }

        /// <summary>The canvas pixel of a cell's top-left corner; the canvas counts rows from the top.</summary>
        private Vector2Int CanvasPixel(Vector2Int cell)
            => new Vector2Int(cell.x * TilePixels, (cellsHigh - 1 - cell.y) * TilePixels);

        private void PaintPlinth(Vector2Int cell)
        {
            Vector2Int px = CanvasPixel(cell);
            canvas.Fill(px.x + S(4), px.y + S(8), px.x + S(36), px.y + S(36), Biome.PlinthEdge);
            canvas.Fill(px.x + S(5), px.y + S(9), px.x + S(35), px.y + S(35), Biome.PlinthTop);
            canvas.Fill(px.x + S(5), px.y + S(9), px.x + S(35), px.y + S(11), Biome.PlinthRim);
        }

        private void PaintRoads(Map map)
        {
            var walked = new HashSet<(Vector2Int, Vector2Int)>();
            for (int i = 1; i < map.path.Count; i++) walked.Add((map.path[i - 1], map.path[i]));
            Vector2Int? first = map.path.Count > 0 ? map.path[0] : (Vector2Int?)null;

            foreach (KeyValuePair<Vector2Int, List<Road>> entry in roadsByCell)
            {
                RoadState state = RoadState.Locked;
                foreach (Road road in entry.Value)
                {
                    RoadState own = StateOf(map, road, walked, first);
                    if (own > state) state = own;
                }
                PaintRoadCell(entry.Key, state);
            }
            foreach (Vector2Int cell in leadIn) PaintRoadCell(cell, map.path.Count > 0 ? RoadState.Walked : RoadState.Open);
        }

        private static RoadState StateOf(Map map, Road road, HashSet<(Vector2Int, Vector2Int)> walked, Vector2Int? first)
        {
            if (road.fromTrailhead)
            {
                if (first.HasValue) return first.Value == road.to ? RoadState.Walked : RoadState.Locked;
                return MapRules.CanStep(map, map.GetNode(road.to)) ? RoadState.Open : RoadState.Locked;
            }
            if (walked.Contains((road.from, road.to))) return RoadState.Walked;
            bool fromHere = map.path.Count > 0 && map.path[map.path.Count - 1] == road.from;
            return fromHere && MapRules.CanStep(map, map.GetNode(road.to)) ? RoadState.Open : RoadState.Locked;
        }

        private void PaintRoadCell(Vector2Int cell, RoadState state)
        {
            Vector2Int px = CanvasPixel(cell);
            Color32 fill = state == RoadState.Walked ? Biome.RoadWalked : state == RoadState.Open ? Biome.RoadOpen : Biome.RoadLocked;
            canvas.Fill(px.x + S(6), px.y + S(6), px.x + S(34), px.y + S(34), Biome.RoadEdge);
            canvas.Fill(px.x + S(8), px.y + S(8), px.x + S(32), px.y + S(32), fill);
            if (state == RoadState.Walked)
            {
                // Footprints on the road already walked.
                canvas.Fill(px.x + S(13), px.y + S(14), px.x + S(17), px.y + S(19), Biome.Footprint);
                canvas.Fill(px.x + S(23), px.y + S(21), px.x + S(27), px.y + S(26), Biome.Footprint);
            }
        }

        private void Upload()
        {
            texture.SetPixels32(canvas.Flipped());
            texture.Apply();
        }

        private void RefreshArrows(Map map)
        {
            List<Node> open = MapRules.Selectable(map);
            while (arrows.Count < open.Count)
            {
                var arrow = new GameObject("ReachArrow").AddComponent<SpriteRenderer>();
                arrow.transform.SetParent(transform, false);
                arrow.sprite = ArrowSprite();
                arrow.sortingOrder = 150;
                arrows.Add(arrow);
            }
            for (int i = 0; i < arrows.Count; i++)
            {
                bool shown = i < open.Count;
                arrows[i].gameObject.SetActive(shown);
                // A tile over the node, pointing down at it.
                if (shown) arrows[i].transform.position = CellWorld(CellOf(open[i].point)) + new Vector3(0f, Tile * 1.01f, -0.3f);
            }
        }

        /// <summary>A small down-pointing arrow, drawn once.</summary>
        private Sprite ArrowSprite()
        {
            if (arrowSprite != null) return arrowSprite;
            const int size = 16;
            var art = new PixelCanvas(size, size);
            var edge = new Color32(40, 30, 20, 255);
            var body = new Color32(255, 236, 160, 255);
            for (int row = 0; row < 12; row++)
            {
                // The arrow narrows toward its tip at the bottom row.
                int half = row < 5 ? 3 : 8 - (row - 5);
                int centre = size / 2;
                art.Fill(centre - half - 1, row + 2, centre + half + 1, row + 3, edge);
                if (half > 0) art.Fill(centre - half, row + 2, centre + half, row + 3, body);
            }
            var arrowTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            arrowTexture.SetPixels32(art.Flipped());
            arrowTexture.Apply();
            arrowSprite = Sprite.Create(arrowTexture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size / (0.6f * Tile));
            return arrowSprite;
        }

        private void OnDestroy()
        {
            if (texture != null) Destroy(texture);
        }

        // ------------------------------------------------------------------ shared with the biomes

        /// <summary>A measure on the 40px tile, in the texture's pixels.</summary>
        public static int S(float v) => Mathf.RoundToInt(v * TilePixels / 40f);

        /// <summary>A well-mixed hash of a tile coordinate: the same cell always paints the same.</summary>
        public static uint Hash(int c, int r)
        {
            unchecked
            {
                uint h = (uint)c * 0x8DA6B343u ^ (uint)r * 0xD8163841u;
                h ^= h >> 15;
                h *= 0x2C1B3C6Du;
                h ^= h >> 12;
                h *= 0x297A2D39u;
                h ^= h >> 15;
                return h;
            }
        }

        /// <summary>
        /// The pixels the map is painted into. Rows count from the top, as the painters draw
        /// (scenery stands with its foot at the bottom of its tile); Flipped hands them over bottom
        /// row first, as a texture takes them. Everything drawn is clipped to the canvas.
        /// </summary>
        public sealed class PixelCanvas
        {
            private readonly Color32[] pixels;
            public int Width { get; }
            public int Height { get; }

            public PixelCanvas(int width, int height)
            {
                Width = width;
                Height = height;
                pixels = new Color32[width * height];
            }

            /// <summary>Fills the rectangle from (x0, y0) up to but not including (x1, y1).</summary>
            public void Fill(int x0, int y0, int x1, int y1, Color32 color)
            {
                x0 = Mathf.Max(0, x0); y0 = Mathf.Max(0, y0);
                x1 = Mathf.Min(Width, x1); y1 = Mathf.Min(Height, y1);
                for (int y = y0; y < y1; y++)
                {
                    int row = y * Width;
                    for (int x = x0; x < x1; x++) pixels[row + x] = color;
                }
            }

            /// <summary>Fills the ellipse inscribed in the rectangle from (x0, y0) to (x1, y1).</summary>
            public void Ellipse(int x0, int y0, int x1, int y1, Color32 color)
            {
                float cx = (x0 + x1) * 0.5f, cy = (y0 + y1) * 0.5f;
                float rx = Mathf.Max(0.5f, (x1 - x0) * 0.5f), ry = Mathf.Max(0.5f, (y1 - y0) * 0.5f);
                for (int y = Mathf.Max(0, y0); y < Mathf.Min(Height, y1); y++)
                {
                    float dy = (y + 0.5f - cy) / ry;
                    for (int x = Mathf.Max(0, x0); x < Mathf.Min(Width, x1); x++)
                    {
                        float dx = (x + 0.5f - cx) / rx;
                        if (dx * dx + dy * dy <= 1f) pixels[y * Width + x] = color;
                    }
                }
            }

            /// <summary>The pixels bottom row first.</summary>
            public Color32[] Flipped()
            {
                var flipped = new Color32[pixels.Length];
                for (int y = 0; y < Height; y++)
                    System.Array.Copy(pixels, y * Width, flipped, (Height - 1 - y) * Width, Width);
                return flipped;
            }
        }
    }
}
