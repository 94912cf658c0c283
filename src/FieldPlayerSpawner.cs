using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections;

public class FieldPlayerSpawner : MonoBehaviour
{
    [Tooltip("The Tilemap that contains your spawn-cell (e.g. 'Collision' or 'Ground').")]
    public Tilemap collisionTilemap;
    public Transform player;
    [Tooltip("The cell coordinate (in tile units) that you've chosen as the spawn point.")]
    public Vector3Int spawnCell;

    IEnumerator Start()
    {
        if (collisionTilemap == null || player == null)
            yield break;

        // Pick the spawn cell: a recorded room entry, the floor's entry point, the
        // generated map's spawn, the room's own spawn, and otherwise `spawnCell`.
        Vector3Int targetCell = spawnCell;
        // Only in play mode is the expedition state consulted; otherwise the inspector spawnCell
        // is used.
        if (Application.isPlaying)
        {
            var state = ExpeditionState.Instance;
            if (state != null)
            {
                bool resolved = false;
                Vector2Int entryOverride;
                if (state.TryConsumeRoomEntryOverride(out entryOverride))
                {
                    targetCell = new Vector3Int(entryOverride.x, entryOverride.y, 0);
                    // Put it back so later loads still see it.
                    state.SetRoomEntryOverride(entryOverride);
                    resolved = true;
                }

                if (!resolved && state.currentFloor != null && state.currentFloor.entryPoints.Count > 0)
                {
                    // Only honored while the loaded room belongs to this floor, or the
                    // map is the stitched floor.
                    var floor = state.currentFloor;
                    bool stitched = string.Equals(state.customEditorMap, "_stitched_floor");
                    bool ownRoom = string.IsNullOrEmpty(state.currentRoom) || floor.roomIds?.Contains(state.currentRoom) == true;
                    if (ownRoom || stitched)
                    {
                        // The room index is clamped into the entry list, so an index past the end
                        // uses the last entry.
                        int entryIndex = Mathf.Clamp(floor.currentRoomIndex, 0, floor.entryPoints.Count - 1);
                        var p = floor.entryPoints[entryIndex];
                        targetCell = new Vector3Int(p.x, p.y, 0);
                        resolved = true;
                    }
                }

                if (!resolved && state.generatedMap != null)
                {
                    var gm = state.generatedMap;
                    targetCell = new Vector3Int(gm.playerSpawn.x, gm.playerSpawn.y, 0);
                    resolved = true;
                }

                if (!resolved && !string.IsNullOrEmpty(state.currentRoom))
                {
                    // Assumes the database instance exists whenever a room id is set.
                    var json = GameDatabase.Instance.GetRoom(state.currentRoom)?.Json;
                    if (json != null)
                    {
                        targetCell = new Vector3Int(json.playerSpawnX, json.playerSpawnY, 0);
                        resolved = true;
                    }
                }
            }
        }

        // Tilemap cell (x,y) → center in world space
        Vector3 worldPos = collisionTilemap.GetCellCenterWorld(targetCell);
        // After this nudge the player stands on the right edge of the cell, not its centre.
        worldPos.x = worldPos.x + 0.5f; // nudge half a cell to the right

        player.transform.position = worldPos;
    }
}
