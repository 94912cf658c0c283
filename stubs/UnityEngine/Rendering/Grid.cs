// A plain stand-in for Unity's Grid and GridLayout, written for this game so it runs as a .NET program.
// A grid maps between world positions and integer cells through its transform and cell size.
using System;

namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        // A tilemap takes its cells from the grid it sits under.
        internal virtual Grid LayoutGrid => null;

        public Vector3 cellSize => CellSizeCore;
        internal virtual Vector3 CellSizeCore => LayoutGrid != null ? LayoutGrid.cellSize : new Vector3(1f, 1f, 0f);

        public Vector3 CellToLocal(Vector3Int cellPosition)
            => new Vector3(cellPosition.x * cellSize.x, cellPosition.y * cellSize.y, cellPosition.z * cellSize.z);

        public Vector3Int LocalToCell(Vector3 localPosition)
        {
            Vector3 s = cellSize;
            return new Vector3Int(
                s.x != 0f ? (int)Math.Floor(localPosition.x / s.x) : 0,
                s.y != 0f ? (int)Math.Floor(localPosition.y / s.y) : 0,
                s.z != 0f ? (int)Math.Floor(localPosition.z / s.z) : 0);
        }
        public Vector3Int WorldToCell(Vector3 worldPosition) => LocalToCell(transform.InverseTransformPoint(worldPosition));
    }

    public sealed class Grid : GridLayout
    {
        public new Vector3 cellSize { get; set; } = new Vector3(1f, 1f, 0f);
        internal override Vector3 CellSizeCore => cellSize;
    }
}
