using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The run-long order of rooms: one current room index, plus per-room ids, entry and exit cells,
/// exit directions, parent links, anchor cells and any extra connections between rooms.
/// </summary>
[System.Serializable]
public class Floor
{
    /// <summary>Command limit every room on this floor shares.</summary>
    public int stepLimit;

    /// <summary>Room the player is in now.</summary>
    public int currentRoomIndex;

    /// <summary>
    /// Index of the room the run starts in, on the same indexing as roomIds.
    /// </summary>
    public int spawnRoomIndex;

    /// <summary>Room id per floor index.</summary>
    public List<string> roomIds = new List<string>();

    /// <summary>
    /// Entry cell per room, indexed like roomIds.
    /// </summary>
    public List<Vector2Int> entryPoints = new List<Vector2Int>();

    /// <summary>
    /// Exit cell per room, indexed like roomIds and exitDirections.
    /// </summary>
    public List<Vector2Int> exitPoints = new List<Vector2Int>();

    /// <summary>The wall side each room's exit cell faces.</summary>
    public List<Facing> exitDirections = new List<Facing>();

    /// <summary>Each room's parent room index.</summary>
    public List<int> parentIndices = new List<int>();

    /// <summary>Anchor cells per room, indexed by room index.</summary>
    public List<List<Vector2Int>> anchorPoints = new List<List<Vector2Int>>();

    /// <summary>Connections between rooms beyond the parent links.</summary>
    public List<FloorConnection> extraConnections = new List<FloorConnection>();

    [System.Serializable]
    public class FloorConnection
    {
        /// <summary>
        /// Room indices into the per-room lists, the same indexing as roomIds.
        /// </summary>
        public int fromIndex, toIndex;
        /// <summary>
        /// fromExit is a cell in the from room and toEntry a cell in the to room.
        /// </summary>
        public Vector2Int fromExit, toEntry;
        public Facing direction;
    }
}
