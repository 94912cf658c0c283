using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// Handles fog-of-war behaviour.  Depending on the game option "Fog of War"
/// the controller either reveals the whole map, discovers rooms when the
/// player enters them, or shows only the room the player is currently in.
/// All rooms that are hidden are covered by fog tiles across their whole area.
/// </summary>
public class FogOfWarController : MonoBehaviour
{
    public static FogOfWarController Instance { get; private set; }

    private Tilemap _fogMap;            // tilemap used for fog
    private Tile _fogTile;              // tile used to render fog

    private List<RectInt> _rooms = new List<RectInt>();                      // bounds per room
    private List<List<RoomObjectActor>> _objects = new List<List<RoomObjectActor>>(); // objects per room
    private bool[] _revealed;                // visited flag per room
    private int _currentRoom = -1;           // index of the most recent room
    private FogOfWarMode _mode = FogOfWarMode.None;

    public int RoomCount => _rooms.Count;

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    /// <summary>
    /// Convert the raw option string to <see cref="FogOfWarMode"/>.
    /// Unknown values default to <see cref="FogOfWarMode.None"/>.
    /// </summary>
    private FogOfWarMode ParseMode(string mode)
    {
        if (string.IsNullOrEmpty(mode)) return FogOfWarMode.None;
        switch (mode.ToLowerInvariant())
        {
            case "discover":
                return FogOfWarMode.Discover;
            case "strict":
                return FogOfWarMode.Strict;
            default:
                return FogOfWarMode.None;
        }
    }

    /// <summary>
    /// Set up the rooms and fog hiding.  Passing null or an empty list for
    /// <paramref name="rooms"/> treats the entire bounds of the ground
    /// tilemap as a single room.  When fog is active all rooms are hidden and
    /// only the starting room is revealed.  The startingRoomIndex parameter
    /// allows callers to specify which room index should be considered the
    /// starting room (e.g., when loading from a checkpoint).  The room under
    /// the player start cell is used as a fallback when no valid starting
    /// room index is provided.
    /// </summary>
    public void Initialize(List<MapFile.RoomRect> rooms,
                           Dictionary<int, List<RoomObjectActor>> objectsByRoom,
                           Tilemap fogMap,
                           Vector2Int playerCell,
                           int startingRoomIndex = -1)
    {
        _mode = ParseMode(MasterSettings.Instance?.gameplayOptions?.fogOfWar);
        _fogMap = fogMap;

        _rooms.Clear();
        _objects.Clear();

        if (rooms == null || rooms.Count == 0)
        {
            var b = FloorController.Instance.groundTilemap.cellBounds;
            _rooms.Add(new RectInt(b.xMin, b.yMin, b.size.x, b.size.y));
        }
        else
        {
            foreach (var r in rooms)
                _rooms.Add(new RectInt(r.x, r.y, r.width, r.height));
        }

        for (int i = 0; i < _rooms.Count; i++)
        {
            // Rooms without an entry get a fresh empty list, so _objects always has exactly one
            // list per room and indexes line up with _rooms.
            if (!objectsByRoom.TryGetValue(i, out var list))
                list = new List<RoomObjectActor>();
            _objects.Add(list);
        }

        // Allocated before the mode check so RegisterObject and OnPlayerStep can index it in every
        // mode.
        _revealed = new bool[_rooms.Count];

        // Without fog, every room is revealed immediately and no fog tiles
        // or hidden objects are created.
        if (_mode == FogOfWarMode.None)
        {
            // Every room starts revealed, so RegisterObject never hides objects while fog is off.
            for (int i = 0; i < _rooms.Count; i++)
                _revealed[i] = true;
            return;
        }

        // create a simple black tile to use as fog
        var tex = new Texture2D(1, 1);
        tex.SetPixel(0, 0, Color.black);
        tex.Apply();
            // One pixel at 1 pixel per unit makes the sprite exactly one cell in size.
            var sprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        _fogTile = ScriptableObject.CreateInstance<Tile>();
        _fogTile.sprite = sprite;

        // hide all rooms initially
        for (int i = 0; i < _rooms.Count; i++)
            FillRoom(i);

        // reveal the intended starting room.  If a valid starting room index
        // has been provided (e.g. from a checkpoint), use it; otherwise fall
        // back to determining the room under the player's start cell.
        int idx = startingRoomIndex;
        // An out-of-range checkpoint index, including the default -1, falls back to the room under
        // the player cell.
        if (idx < 0 || idx >= _rooms.Count)
        {
            idx = GetRoomIndex(playerCell);
        }
        RevealRoom(idx);
        _currentRoom = idx;
    }

    /// <summary>
    /// Hide the entire bounds of a room with the fog tile and deactivate
    /// objects contained inside.  Objects are still registered so they can
    /// be revealed later.
    /// </summary>
    private void FillRoom(int idx)
    {
        var b = _rooms[idx];
        for (int x = b.xMin; x < b.xMax; x++)
        {
            for (int y = b.yMin; y < b.yMax; y++)
            {
                _fogMap.SetTile(new Vector3Int(x, y, 0), _fogTile);
            }
        }

        foreach (var obj in _objects[idx])
        {
            // Destroyed actors compare equal to null in Unity and are skipped instead of throwing.
            if (obj != null)
                obj.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Clear the fog in the given room and activate its objects.
    /// </summary>
    private void RevealRoom(int idx)
    {
        if (idx < 0 || idx >= _rooms.Count)
            return;

        var b = _rooms[idx];
        for (int x = b.xMin; x < b.xMax; x++)
        {
            for (int y = b.yMin; y < b.yMax; y++)
            {
                _fogMap.SetTile(new Vector3Int(x, y, 0), null);
            }
        }

        foreach (var obj in _objects[idx])
        {
            if (obj != null)
                obj.gameObject.SetActive(true);
        }

        // The flag is set only here and never cleared, so in strict mode a room re-hidden by
        // FillRoom still counts as revealed.
        _revealed[idx] = true;
    }

    /// <summary>
    /// Called by the player when they move one tile.  Rooms are discovered
    /// based on the current mode and the objects inside them revealed
    /// accordingly.
    /// </summary>
    public void OnPlayerStep(Vector2Int cell)
    {
        int idx = GetRoomIndex(cell);
        // With at least one room GetRoomIndex never returns -1, so this return is taken only when
        // no rooms are set up.
        if (idx == -1)
            return;

        if (_mode == FogOfWarMode.Discover)
        {
            if (!_revealed[idx])
            {
                RevealRoom(idx);
            }
        }
        else if (_mode == FogOfWarMode.Strict)
        {
            // Strict mode acts only on a room change, so steps inside the current room leave fog
            // and objects untouched.
            if (idx != _currentRoom)
            {
                // re-hide previous room and reveal the new one
                if (_currentRoom >= 0)
                    FillRoom(_currentRoom);
                RevealRoom(idx);
            }
        }

        // remember the last room the player was in
        UpdateCurrentRoom(idx);
    }

    /// <summary>
    /// Update the current room tracker and persist it into the active floor
    /// definition so it can be saved at checkpoints.
    /// </summary>
    private void UpdateCurrentRoom(int idx)
    {
        _currentRoom = idx;
        var floor = ExpeditionState.Instance?.currentFloor;
        if (floor == null) return;
        // The saved index is clamped to the floor's own room list, which may hold fewer entries
        // than _rooms. With 3 room ids, idx 5 is saved as 2.
        int roomCount = floor.roomIds?.Count ?? 0;
        // An empty or null room list skips persisting, but _currentRoom is still updated above.
        if (roomCount <= 0) return;
        var clamped = Mathf.Clamp(idx, 0, roomCount - 1);
        floor.currentRoomIndex = clamped;
    }

    /// <summary>
    /// Return the index of the room that contains the given cell.  If not
    /// found, the room with the nearest bounds is returned instead.
    /// </summary>
    public int GetRoomIndex(Vector2Int cell)
    {
        int best = -1;
        int bestDist = int.MaxValue;
        for (int i = 0; i < _rooms.Count; i++)
        {
            var b = _rooms[i];
            if (b.Contains(cell))
                return i;
            // compute squared distance to room bounds as a fallback
            int dx = 0;
            // Distance is measured to the nearest cell inside the bounds; xMax is exclusive, hence
            // xMax - 1. A cell at x = 12 next to a room spanning 5..9 gives dx = 12 - 9 = 3.
            if (cell.x < b.xMin) dx = b.xMin - cell.x;
            else if (cell.x > b.xMax - 1) dx = cell.x - (b.xMax - 1);
            int dy = 0;
            if (cell.y < b.yMin) dy = b.yMin - cell.y;
            else if (cell.y > b.yMax - 1) dy = cell.y - (b.yMax - 1);
            // Squared distance keeps the comparison in integers without a square root. Ties keep
            // the earlier room because the comparison is strict.
            int distSq = dx * dx + dy * dy;
            if (distSq < bestDist)
            {
                bestDist = distSq;
                best = i;
            }
        }
        // Stays -1 only when there are no rooms; otherwise some room is always returned, even for
        // cells far outside every room.
        return best;
    }

    /// <summary>
    /// Add an object to our registry so it can be hidden/revealed with the
    /// fog.  Objects spawned at runtime (e.g. loot dropped by a monster)
    /// should call this so they remain visible only after their room has been
    /// revealed.  If the specified room has not been revealed yet the object
    /// is deactivated.
    /// </summary>
    public void RegisterObject(RoomObjectActor actor, int roomIndex)
    {
        if (actor == null || roomIndex < 0 || roomIndex >= _objects.Count)
            return;

        // The Contains check keeps an actor from being listed twice in the same room when it
        // registers again.
        if (!_objects[roomIndex].Contains(actor))
            _objects[roomIndex].Add(actor);

        // Keep the object hidden while its room is undiscovered.
        if (_revealed != null && _revealed.Length > roomIndex && !_revealed[roomIndex])
        {
            actor.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Remove an object from our registry.  Called when an object despawns
    /// (for example when loot is picked up) so that stale references
    /// don't accumulate in the per-room lists.
    /// </summary>
    public void UnregisterObject(RoomObjectActor actor)
    {
        if (actor == null) return;
        foreach (var list in _objects)
        {
            // The actor is removed from every room list, so the caller does not need to know which
            // room it was registered in.
            list.Remove(actor);
        }
    }

    /// <summary>
    /// Reveal every room immediately and switch fog off.
    /// </summary>
    public void RevealAllRooms()
    {
        // With fog already off, every room is already revealed and no fog tile exists, so nothing
        // is done.
        if (_mode == FogOfWarMode.None) return;
        for (int i = 0; i < _rooms.Count; i++)
            RevealRoom(i);
        // The mode switches to None only after the reveal loop, so later steps neither re-hide
        // rooms nor reveal them again.
        _mode = FogOfWarMode.None;
    }
}
