// A plain stand-in for Unity's tilemaps, written for this game so it runs as a .NET program.
// A tilemap keeps a real dictionary of the tiles set on its cells and takes its cell size from the
// Grid above it; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject
    {
    }

    public class Tile : TileBase
    {
        public Sprite sprite { get; set; }
    }

    public sealed class Tilemap : GridLayout
    {
        readonly Dictionary<Vector3Int, TileBase> m_Tiles = new Dictionary<Vector3Int, TileBase>();
        // The cell area grows to take in every cell a tile was set on (Unity shrinks it only on request).
        Vector3Int m_Origin, m_Size;

        internal override Grid LayoutGrid => GetComponentInParent<Grid>();

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) { m_Tiles.Remove(position); return; }
            m_Tiles[position] = tile;
            Grow(position);
        }

        void Grow(Vector3Int p)
        {
            if (m_Size.x == 0 || m_Size.y == 0 || m_Size.z == 0)
            {
                m_Origin = p;
                m_Size = new Vector3Int(1, 1, 1);
                return;
            }
            Vector3Int min = m_Origin, max = m_Origin + m_Size;
            min = new Vector3Int(System.Math.Min(min.x, p.x), System.Math.Min(min.y, p.y), System.Math.Min(min.z, p.z));
            max = new Vector3Int(System.Math.Max(max.x, p.x + 1), System.Math.Max(max.y, p.y + 1), System.Math.Max(max.z, p.z + 1));
            m_Origin = min;
            m_Size = max - min;
        }

        public TileBase GetTile(Vector3Int position) => m_Tiles.TryGetValue(position, out var t) && t != null ? t : null;
        public bool HasTile(Vector3Int position) => GetTile(position) != null;

        public Vector3Int size => m_Size;
        public BoundsInt cellBounds => new BoundsInt(m_Origin, m_Size);

        // The cell area in the tilemap's own units.
        public Bounds localBounds
        {
            get
            {
                Vector3 s = cellSize;
                var min = new Vector3(m_Origin.x * s.x, m_Origin.y * s.y, m_Origin.z * s.z);
                var extent = new Vector3(m_Size.x * s.x, m_Size.y * s.y, m_Size.z * s.z);
                return new Bounds(min + extent * 0.5f, extent);
            }
        }

        // The middle of a cell (tiles are anchored at the cell's centre).
        Vector3 GetCellCenterLocal(Vector3Int position)
        {
            Vector3 s = cellSize;
            return CellToLocal(position) + new Vector3(s.x * 0.5f, s.y * 0.5f, 0f);
        }

        public Vector3 GetCellCenterWorld(Vector3Int position) => transform.TransformPoint(GetCellCenterLocal(position));
    }

    public sealed class TilemapRenderer : Renderer
    {
        public TilemapRenderer() { sharedMaterial = SpritesDefault; }
    }
}
