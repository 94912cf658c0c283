/*
 * Builds dungeon floors in two stages: the Generate overloads and GenerateFromRoomIds choose room
 * ids, and BuildFloor chains them so each room links to the one before it. For every link it
 * records a door on the parent, a door on the child and the direction between them, each in that
 * room's own tile coordinates. StitchRooms later reads each room's JSON again, gives rotatable
 * rooms a random rotation and mirror, and places every room beside its parent so the two doors
 * meet. It then merges all tiles into one MapFile and rewrites the Floor's door points into the
 * combined grid. Every random choice comes from the Room stream of ExpeditionRNG, and room files
 * are located through GetRoomPath.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Builds a floor comprised of rooms selected from specified pools and
/// arranged so that doors face each other.
/// </summary>
public static class FloorGenerator {
    /// <summary>
    /// A door spot read from a room file: pos is a tile on the room's outer wall in the room's own
    /// coordinates, and dir is the wall it lies on, which is also the way a door there leads out of
    /// the room.
    /// </summary>
    private struct Anchor {
        public Vector2Int pos;
        public Facing dir;
    }
    /// <summary>
    /// Resolves paths to room files in both deployed and development
    /// environments. Prefers the StreamingAssets path when present.
    /// </summary>
    private static string GetRoomPath(string roomId) {
        // The StreamingAssets path is tried first, and the StreamingAssets folder under
        // Application.dataPath is used only when the first is absent and the second exists.
        // Otherwise the first path is returned even if no file is there, so every caller checks
        // File.Exists itself.
        string streamPath = Path.Combine(Application.streamingAssetsPath, "Data", "Rooms", roomId + ".json");
        if (!File.Exists(streamPath)) {
            string devPath = Path.Combine(Application.dataPath, "StreamingAssets", "Data", "Rooms", roomId + ".json");
            if (File.Exists(devPath)) {
                return devPath;
            }
        }
        return streamPath;
    }
   
    // Shuffle helper
    private static void Shuffle<T>(List<T> list)
    {
        // Fisher–Yates shuffle from the back: each slot i swaps with a slot drawn from 0..i
        // inclusive, so every order is reachable, and a list of zero or one items is left
        // unchanged.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, i + 1);
            var temp = list[i];
            list[i] = list[j];
            list[j] = temp;
        }
    }
    /// <summary>
    /// Generates a floor from the specified room pool.
    /// </summary>
    public static Floor Generate(string poolId, int roomCount) {
        List<string> pool = RoomPools.GetPoolRooms(poolId);
        HashSet<string> used = new HashSet<string>();
        List<string> ids = new List<string>();

        // Rooms are drawn one at a time, and an already drawn room is skipped while any undrawn
        // room remains; ids can repeat only once the whole pool is used. Example: a pool of 3 and
        // roomCount 5 gives the 3 distinct rooms, then 2 picks from the full pool.
        for (int i = 0; i < roomCount; i++) {
            string roomId = string.Empty;
            // The list of undrawn rooms is rebuilt on every pass, so each pick scans the whole
            // pool.
            List<string> avail = pool.FindAll(r => !used.Contains(r));
            if (avail.Count > 0) {
                int pick = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, avail.Count);
                roomId = avail[pick];
            } else if (pool.Count > 0) {
                int pick = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, pool.Count);
                roomId = pool[pick];
            }

            // An empty pool leaves roomId empty, so nothing is added and the floor can end up with
            // fewer rooms than asked for, or none.
            if (!string.IsNullOrEmpty(roomId)) {
                used.Add(roomId);
                ids.Add(roomId);
            }
        }

        // The shuffle discards draw order, and BuildFloor links rooms in the shuffled order, so
        // the room at index 0, which becomes the spawn, is random as well.
        Shuffle(ids);

        Floor floor = BuildFloor(ids);
        floor.spawnRoomIndex = 0;
        floor.currentRoomIndex = 0;
        return floor;
    }
    /// <summary>
    /// Generates a floor using pools from a rule and a desired total room count.
    /// </summary>
    /// <param name="rule">Rule describing room and fight pools.</param>
    /// <param name="roomCount">Total number of rooms to include, including the spawn.</param>
    public static Floor Generate(FloorRules.Rule rule, int roomCount) {
        // Without a rule the floor falls back to the pool named default, with the same count.
        if (rule == null) {
            return Generate("default", roomCount);
        }

        HashSet<string> used = new HashSet<string>();
        List<string> ids = new List<string>();
        List<string> others = new List<string>();

        int spawnIndex = 0;
        // The fixed spawn room is marked used first, so the pools avoid drawing it while they
        // still have other rooms. It also joins the list that gets shuffled, so its index is only
        // known after the shuffle.
        if (!string.IsNullOrEmpty(rule.spawn_room)) {
            used.Add(rule.spawn_room);
            others.Add(rule.spawn_room);
        }

        // Appends count picks from one pool to others. The used set is shared across pools, so a
        // room drawn from the room pool is avoided by the fight and exit pools too. An empty pool
        // name or a count of zero or less adds nothing.
        void DrawFromPool(string pool, int count) {
            if (string.IsNullOrEmpty(pool) || count <= 0) {
                return;
            }
            List<string> poolRooms = RoomPools.GetPoolRooms(pool);
            for (int i = 0; i < count; i++) {
                string roomId = string.Empty;
                // Same rule as the single-pool Generate: undrawn rooms first, and repeats only
                // after the pool is exhausted.
                List<string> avail = poolRooms.FindAll(r => !used.Contains(r));
                if (avail.Count > 0) {
                    int pick = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, avail.Count);
                    roomId = avail[pick];
                } else if (poolRooms.Count > 0) {
                    int pick = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, poolRooms.Count);
                    roomId = poolRooms[pick];
                }
                if (!string.IsNullOrEmpty(roomId)) {
                    used.Add(roomId);
                    others.Add(roomId);
                }
            }
        }

        // roomCount rooms come from the room pool alone. Fights, exits and the spawn room are
        // added on top, so the floor can hold more than roomCount rooms.
        DrawFromPool(rule.room_pool, roomCount);
        int exitCount = 1;
        if (rule.exit_range != null && rule.exit_range.Length >= 2) {
            // Index draws here treat the upper bound as exclusive, so the +1 makes both ends of
            // exit_range reachable; for example, [1,3] yields 1, 2 or 3. Without a usable range,
            // exactly one exit room is drawn.
            exitCount = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, rule.exit_range[0], rule.exit_range[1] + 1);
        }
        DrawFromPool(rule.fight_pool, rule.num_fights);
        DrawFromPool(rule.exit_pool, exitCount);

        // Spawn, room, fight and exit rooms are mixed together, so in the chain BuildFloor builds
        // none of them sits at a fixed position.
        Shuffle(others);
        ids.AddRange(others);

        Floor floor = BuildFloor(ids);
        // The spawn index is looked up after shuffling, and with no spawn room it stays 0. ids
        // holds no empty entries here, so its positions match the floor's room indices.
        if (!string.IsNullOrEmpty(rule.spawn_room)) {
            spawnIndex = ids.IndexOf(rule.spawn_room);
        }
        floor.spawnRoomIndex = spawnIndex;
        floor.currentRoomIndex = spawnIndex;
        return floor;
    }
    /// <summary>
    /// Generates a floor using a predefined list of room ids.
    /// </summary>
    /// <param name="roomIds">Ordered list of room ids.</param>
    /// <param name="spawnIndex">Optional index of the spawn room. Defaults to 0.</param>
    public static Floor GenerateFromRoomIds(List<string> roomIds, int spawnIndex = 0) {
        // A null or empty list yields a blank Floor without reading any room files.
        if (roomIds == null || roomIds.Count == 0) {
            return new Floor();
        }

        Floor floor = BuildFloor(roomIds);
        // An out-of-range spawn index is moved to the nearest valid room. With 4 rooms, 7 becomes
        // 3 and -2 becomes 0. The count comes from floor.roomIds, which excludes empty ids.
        spawnIndex = Mathf.Clamp(spawnIndex, 0, floor.roomIds.Count - 1);
        floor.spawnRoomIndex = spawnIndex;
        floor.currentRoomIndex = spawnIndex;

        return floor;
    }
    /// <summary>
    /// Builds the underlying connection data for a sequence of rooms.
    /// </summary>
    private static Floor BuildFloor(List<string> roomIds) {
        // Links rooms into a single chain in which room k's parent is room k-1. For each link it
        // stores, at the child's index, the parent-side door in the parent's local tiles
        // (exitPoints), the child-side door in the child's local tiles (entryPoints) and the
        // direction from parent to child. available holds, per room, the anchors not yet spent on
        // a link.
        Floor floor = new Floor();
        List<List<Anchor>> available = new List<List<Anchor>>();
        floor.anchorPoints = new List<List<Vector2Int>>();
        floor.parentIndices = new List<int>();

        for (int i = 0; i < roomIds.Count; i++) {
            string roomId = roomIds[i];
            // Empty ids are dropped. available, anchorPoints and parentIndices grow only along
            // with floor.roomIds, so all of them share one index even when the input list has
            // gaps.
            if (string.IsNullOrEmpty(roomId)) {
                continue;
            }

            floor.roomIds.Add(roomId);

            // stepLimit is the sum of every room's step count, taken from its file or from the
            // size-based default.
            GetRoomSize(roomId, out int w, out int h, out int steps);
            floor.stepLimit += steps;
            List<Anchor> anchors = GetRoomAnchors(roomId);
            // available gets its own copy of the anchors. For every room after the first, the
            // original list becomes childAnchors below and replaces that copy once one anchor is
            // spent on the link to the parent.
            available.Add(new List<Anchor>(anchors));
            List<Vector2Int> positions = new List<Vector2Int>();
            foreach (Anchor a in anchors) {
                positions.Add(a.pos);
            }
            floor.anchorPoints.Add(positions);

            // The first room has no parent. It gets parent -1, an entry at its centre, e.g. (8,8)
            // for a 16x16 room, and a placeholder exit at (0,0) facing Right.
            if (floor.roomIds.Count == 1) {
                floor.parentIndices.Add(-1);
                floor.entryPoints.Add(new Vector2Int(w / 2, h / 2));
                floor.exitPoints.Add(Vector2Int.zero);
                floor.exitDirections.Add(Facing.Right);
                continue;
            }

            // The parent is always the room added just before, so the floor is a straight chain
            // with no branches.
            int parent = floor.roomIds.Count - 2;
            floor.parentIndices.Add(parent);

            List<Anchor> parentAnchors = available[parent];
            Anchor? parAnchor = null;
            // The parent's door is a random anchor it still has, removed from its available list
            // so no later link can reuse it. A parent with no anchors left leaves parAnchor null.
            if (parentAnchors.Count > 0) {
                int pick = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, parentAnchors.Count);
                parAnchor = parentAnchors[pick];
                parentAnchors.RemoveAt(pick);
            }

            // childAnchors is the same list object as anchors, whose positions were already copied
            // into anchorPoints. Removing from it only changes which anchors remain available.
            List<Anchor> childAnchors = anchors;
            Anchor? childAnchor = null;
            if (childAnchors.Count > 0) {
                if (parAnchor != null) {
                    // A child door on the opposite wall is preferred so the doors face each other:
                    // a parent door facing Right asks for a child anchor facing Left.
                    Facing need = Opposite(parAnchor.Value.dir);
                    int index = childAnchors.FindIndex(a => a.dir == need);
                    if (index >= 0) {
                        childAnchor = childAnchors[index];
                        childAnchors.RemoveAt(index);
                    }
                }
                // When no opposite-facing anchor exists, or there is no parent door, any child
                // anchor is taken at random.
                if (childAnchor == null) {
                    int pick = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, childAnchors.Count);
                    childAnchor = childAnchors[pick];
                    childAnchors.RemoveAt(pick);
                }
            }

            Facing dir;
            Vector2Int exitLocal;
            Vector2Int entryLocal;

            // Three cases follow. When there is a parent anchor, its wall sets the direction and
            // its tile becomes the exit.
            if (parAnchor != null) {
                dir = parAnchor.Value.dir;
                exitLocal = parAnchor.Value.pos;
                if (childAnchor != null) {
                    entryLocal = childAnchor.Value.pos;
                } else {
                    // The child has no anchors, so its entry goes on the child's wall facing the
                    // parent, at the same row or column, kept one tile away from the corners.
                    // Example: dir Right, exit (15,12) and child height 10 give entry (0,8), since
                    // 12 is clamped to 1..8.
                    entryLocal = dir switch {
                        Facing.Right => new Vector2Int(0, Mathf.Clamp(exitLocal.y, 1, h - 2)),
                        Facing.Left => new Vector2Int(w - 1, Mathf.Clamp(exitLocal.y, 1, h - 2)),
                        Facing.Up => new Vector2Int(Mathf.Clamp(exitLocal.x, 1, w - 2), 0),
                        _ => new Vector2Int(Mathf.Clamp(exitLocal.x, 1, w - 2), h - 1)
                    };
                }
            } else if (childAnchor != null) {
                // Only the child has an anchor, so the link runs opposite to that anchor's wall.
                // The parent's exit goes on the parent's wall facing dir, copying the anchor's row
                // or column clamped to the parent's 1..size-2 range.
                dir = Opposite(childAnchor.Value.dir);
                GetRoomSize(floor.roomIds[parent], out int pw, out int ph, out _);
                exitLocal = dir switch {
                    Facing.Right => new Vector2Int(pw - 1, Mathf.Clamp(childAnchor.Value.pos.y, 1, ph - 2)),
                    Facing.Left => new Vector2Int(0, Mathf.Clamp(childAnchor.Value.pos.y, 1, ph - 2)),
                    Facing.Up => new Vector2Int(Mathf.Clamp(childAnchor.Value.pos.x, 1, pw - 2), ph - 1),
                    _ => new Vector2Int(Mathf.Clamp(childAnchor.Value.pos.x, 1, pw - 2), 0)
                };
                entryLocal = childAnchor.Value.pos;
            } else {
                // Neither room has an anchor left, so a random direction is picked and the exit is
                // a random non-corner tile on that wall of the parent; NextInt(1, ph - 1) yields
                // rows 1..ph-2.
                Facing[] choices = { Facing.Right, Facing.Left, Facing.Up, Facing.Down };
                dir = choices[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, choices.Length)];
                GetRoomSize(floor.roomIds[parent], out int pw, out int ph, out _);
                exitLocal = dir switch {
                    Facing.Right => new Vector2Int(pw - 1, ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 1, ph - 1)),
                    Facing.Left => new Vector2Int(0, ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 1, ph - 1)),
                    Facing.Up => new Vector2Int(ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 1, pw - 1), ph - 1),
                    _ => new Vector2Int(ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 1, pw - 1), 0)
                };
                // The entry copies the exit's row or column onto the child's opposite wall,
                // clamped to the child's own non-corner range.
                entryLocal = dir switch {
                    Facing.Right => new Vector2Int(0, Mathf.Clamp(exitLocal.y, 1, h - 2)),
                    Facing.Left => new Vector2Int(w - 1, Mathf.Clamp(exitLocal.y, 1, h - 2)),
                    Facing.Up => new Vector2Int(Mathf.Clamp(exitLocal.x, 1, w - 2), 0),
                    _ => new Vector2Int(Mathf.Clamp(exitLocal.x, 1, w - 2), h - 1)
                };
            }

            // Link data sits at the child's index; index 0 only holds the placeholders set for the
            // first room.
            floor.exitDirections.Add(dir);
            floor.exitPoints.Add(exitLocal);
            floor.entryPoints.Add(entryLocal);

            // Puts back the child's anchors minus the one used for this link, ready for when this
            // room becomes the parent of the next.
            available[available.Count - 1] = childAnchors;
        }

        return floor;
    }

    /// <summary>
    /// Reads a room JSON file to determine its grid width and height.
    /// Defaults to 16x16 if the file is missing or invalid.
    /// </summary>
    private static void GetRoomSize(string roomId, out int width, out int height, out int stepCount) {
        // Starts from 16x16 and its default step count, so an absent file, an unparseable file or
        // an exception still returns usable values.
        width = 16;
        height = 16;
        stepCount = LuaEnvironment.GetDefaultRoomStepCount(width, height);
        try {
            string roomPath = GetRoomPath(roomId);
            if (!File.Exists(roomPath)) {
                return;
            }

            string json = File.ReadAllText(roomPath);
            MapFile map = JsonUtility.FromJson<MapFile>(json);
            if (map == null) {
                return;
            }

            // Size is the largest tile coordinate plus one on each axis, across all layers, with
            // tiles assumed to start at 0. A room whose tiles run 0..19 by 0..11 is 20x12.
            int maxX = 0;
            int maxY = 0;
            foreach (MapFile.LayerData layer in map.layers) {
                foreach (MapFile.TileData tile in layer.tiles) {
                    if (tile.x > maxX) maxX = tile.x;
                    if (tile.y > maxY) maxY = tile.y;
                }
            }

            width = maxX + 1;
            height = maxY + 1;
            // A positive stepCount in the file wins; zero or less falls back to the default for
            // the measured size.
            stepCount = map.stepCount > 0 ? map.stepCount : LuaEnvironment.GetDefaultRoomStepCount(width, height);
        } catch (System.Exception ex) {
            // Errors are logged and swallowed, and the out values keep whatever was set before the
            // failure.
            Debug.LogError($"[FloorGenerator] Failed to read room '{roomId}' size: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads a room JSON file to locate anchor tiles along its walls.
    /// Anchors are marked by tiles on the Objects layer with ObjectId "door_anchor".
    /// </summary>
    /// <param name="roomId">Identifier of the room to inspect.</param>
    /// <returns>List of perimeter anchors with position and wall direction.</returns>
    private static List<Anchor> GetRoomAnchors(string roomId) {
        // The file is read a second time through GetRoomSize, which gives the size that decides
        // which tiles are on the outer wall. An absent or unparseable file returns an empty list,
        // and anchors found before an exception are kept.
        List<Anchor> anchors = new List<Anchor>();
        try {
            string roomPath = GetRoomPath(roomId);
            if (!File.Exists(roomPath)) {
                return anchors;
            }

            string json = File.ReadAllText(roomPath);
            MapFile map = JsonUtility.FromJson<MapFile>(json);
            if (map == null) {
                return anchors;
            }

            GetRoomSize(roomId, out int width, out int height, out _);

            foreach (MapFile.LayerData layer in map.layers) {
                foreach (MapFile.TileData tile in layer.tiles) {
                    // Only tiles whose objectId is door_anchor count, on any layer.
                    if (tile.objectId != "door_anchor") continue;
					bool left = tile.x == 0;
					bool right = tile.x == width - 1;
					bool bottom = tile.y == 0;
					bool top = tile.y == height - 1;
					// A tile counts only if it touches exactly one wall; corners touch two and
					// interior tiles none, so both are skipped. In a 16x16 room, (0,5) is Left,
					// (7,15) is Up and (0,0) is dropped.
					int wallCount = (left ? 1 : 0) + (right ? 1 : 0) + (bottom ? 1 : 0) + (top ? 1 : 0);
					if (wallCount != 1) continue;
					Facing dir = left ? Facing.Left :
								 right ? Facing.Right :
								 bottom ? Facing.Down : Facing.Up;
					anchors.Add(new Anchor { pos = new Vector2Int(tile.x, tile.y), dir = dir });
                }
            }
        } catch (System.Exception ex) {
            Debug.LogError($"[FloorGenerator] Failed to read anchors from '{roomId}': {ex.Message}");
        }
        return anchors;
    }

    /// <summary>
    /// Maps each facing to its reverse; Right, and any other value, gives Left.
    /// </summary>
    private static Facing Opposite(Facing f) {
        return f switch {
            Facing.Up => Facing.Down,
            Facing.Down => Facing.Up,
            Facing.Left => Facing.Right,
            _ => Facing.Left
        };
    }

    /// <summary>
    /// Stitches multiple room files together into one MapFile.
    /// Rooms are placed along the floor's exit directions so their doors align.
    /// </summary>
    /// <param name="floor">Floor describing the rooms in order and their connections.</param>
    public static MapFile StitchRooms(Floor floor, bool? offsetRooms = null, List<List<Vector2Int>> anchorList = null) {
        // Helper to format coordinates and rectangles for debug logging.
        string FormatRect(RectInt rect) => string.Format("[{0},{1}]..[{2},{3}] ({4}x{5})", rect.xMin, rect.yMin, rect.xMax, rect.yMax, rect.width, rect.height);
        string FormatVec(Vector2Int vec) => $"({vec.x},{vec.y})";
        // Utility to convert a directional enum into a world vector.
        static Vector2Int ExitDirVector(Facing w) => w switch {
            Facing.Up => Vector2Int.up,
            Facing.Down => Vector2Int.down,
            Facing.Left => Vector2Int.left,
            _ => Vector2Int.right
        };

        // Apply rotation and flip transforms to a point inside a room
        static Vector2Int TransformPoint(Vector2Int p, int width, int height, int rotation, bool flipX, bool flipY) {
            // Mirrors first, then rotates by a multiple of 90 degrees inside the width x height
            // box; for 90 and 270 the result lives in a box of swapped size. Example: in a 16x10
            // room, point (15,3) on the right wall rotated 90 becomes (3,0) on the bottom wall of
            // the 10x16 result.
            int x = p.x;
            int y = p.y;
            if (flipX) {
                x = width - 1 - x;
            }
            if (flipY) {
                y = height - 1 - y;
            }
            // Normalises negative or large angles, so -90 becomes 270. Angles that are not a
            // multiple of 90 fall to the default and leave the point unrotated.
            rotation = (rotation % 360 + 360) % 360;
            switch (rotation) {
                case 90:
                    return new Vector2Int(y, width - 1 - x);
                case 180:
                    return new Vector2Int(width - 1 - x, height - 1 - y);
                case 270:
                    return new Vector2Int(height - 1 - y, x);
                default:
                    return new Vector2Int(x, y);
            }
        }

        // Adjust a facing direction based on rotation and flips.
        static Facing TransformFacing(Facing dir, int rotation, bool flipX, bool flipY) {
            // Uses the same order as TransformPoint, mirrors before rotation, so a door tile and
            // its facing stay on the same wall. Each 90-degree step turns the facing clockwise,
            // matching case 90 above: Right becomes Down, as in the (15,3) example.
            if (flipX) {
                if (dir == Facing.Left) dir = Facing.Right; else if (dir == Facing.Right) dir = Facing.Left;
            }
            if (flipY) {
                if (dir == Facing.Up) dir = Facing.Down; else if (dir == Facing.Down) dir = Facing.Up;
            }
            // For the multiples of 90 used here this gives 4 to 7 steps, which land on the same
            // facing as 0 to 3 because four turns return to the start. Example: 90 gives
            // (90+360)/90 = 5 steps, the same as one.
            int steps = (rotation % 360 + 360) / 90; // number of 90° steps
            for (int i = 0; i < steps; i++) {
                dir = dir switch {
                    Facing.Up => Facing.Right,
                    Facing.Right => Facing.Down,
                    Facing.Down => Facing.Left,
                    Facing.Left => Facing.Up,
                    _ => dir
                };
            }
            return dir;
        }

        // Determine whether a layer contains collision tiles.
        static bool IsCollisionLayer(string layerName) {
            // Any layer whose name starts with collision, in any letter case, is treated as
            // collision.
            return !string.IsNullOrEmpty(layerName) &&
                   layerName.StartsWith("collision", System.StringComparison.OrdinalIgnoreCase);
        }

        // Lays out a Floor's rooms on one grid and merges their tiles. The order is: load files
        // and tilesets, pick orientations, place rooms link by link, copy tiles, open doorways,
        // add extra links between touching rooms, move doors onto anchors, remove duplicate tiles.
        // The Floor passed in is changed in place: its door points become combined-grid
        // coordinates, links may get a new parent, and extra links are appended.
        if (floor == null || floor.roomIds == null) {
            return null;
        }

        // Start a log session for this generation job builder.
        MapGenerationDebugLogger.StartSession(nameof(FloorGenerator) + "." + nameof(StitchRooms), 0, 0, floor.roomIds.Count);
        MapGenerationDebugLogger.Log(
            $"Using offsetRooms={offsetRooms}, resolved={(offsetRooms ?? MasterSettings.Instance?.gameplayOptions?.offsetRooms ?? true)}, anchorsProvided={anchorList != null}");

        // The argument wins, then the gameplay setting, then true. With offset false, rects stays
        // null, so rooms are placed without any overlap check and the nudge and gap searches below
        // never run.
        bool offset = offsetRooms ?? MasterSettings.Instance?.gameplayOptions?.offsetRooms ?? true;
        MapFile combined = new MapFile();
        // Layers from all rooms are merged by name, so the tiles every room has on a layer of that
        // name end up in one LayerData.
        Dictionary<string, MapFile.LayerData> layers = new Dictionary<string, MapFile.LayerData>();
        // Wrapper to erase collision tiles from all rooms at a local coordinate.
        void ClearCollisionAt(Vector2Int point) {
            // Works in combined coordinates on the layers copied so far, which is why it is only
            // called after all rooms are merged.
            foreach (MapFile.LayerData layer in layers.Values) {
                if (!IsCollisionLayer(layer.name)) continue;
                layer.tiles.RemoveAll(t => t.x == point.x && t.y == point.y);
            }
        }
        // tilesets lists each distinct tileset path once, tilesetIndex maps a path to its slot,
        // and tilesetMaps holds, per loaded room, the slot for each of that room's own tileset
        // indices.
        List<string> tilesets = new List<string>();
        Dictionary<string, int> tilesetIndex = new Dictionary<string, int>();
        List<int[]> tilesetMaps = new List<int[]>();

        // Per-room arrays indexed like floor.roomIds. widths and heights are the file's size, rotW
        // and rotH the size after rotation, and offsets and ownRects where the room landed. A room
        // whose file fails to load keeps default values, including an empty rect at (0,0).
        Vector2Int cursor = Vector2Int.zero;
        List<RectInt> rects = offset ? new List<RectInt>() : null;
        Vector2Int[] offsets = new Vector2Int[floor.roomIds.Count];
        RectInt[] ownRects = new RectInt[floor.roomIds.Count];
        MapFile[] maps = new MapFile[floor.roomIds.Count];
        int[] widths = new int[floor.roomIds.Count];
        int[] heights = new int[floor.roomIds.Count];
        int[] rotW = new int[floor.roomIds.Count];
        int[] rotH = new int[floor.roomIds.Count];
        int[] rotations = new int[floor.roomIds.Count];
        bool[] mirrorX = new bool[floor.roomIds.Count];
        bool[] mirrorY = new bool[floor.roomIds.Count];
        bool[] anchored = new bool[floor.roomIds.Count];
        bool[] rotatable = new bool[floor.roomIds.Count];
        // A room counts as anchored when its anchorList entry has any points. Anchored links keep
        // the door exactly on the anchor tile during placement.
        if (anchorList != null) {
            for (int k = 0; k < anchored.Length && k < anchorList.Count; k++) {
                anchored[k] = anchorList[k].Count > 0;
            }
        }

        // Load rooms and track their unique tilesets. The combined file will
        // reference these by index so that rooms sharing a tileset reuse one entry.
        for (int i = 0; i < floor.roomIds.Count; i++) {
            string roomId = floor.roomIds[i];
            string path = GetRoomPath(roomId);
            // An absent or unparseable room leaves maps[i] null, and the orientation, placement
            // and copy loops skip it.
            if (!File.Exists(path)) {
                MapGenerationDebugLogger.Log($"Room '{roomId}' missing at path {path}; skipping.");
                continue;
            }

            string json = File.ReadAllText(path);
            MapFile map = JsonUtility.FromJson<MapFile>(json);
            if (map == null) {
                MapGenerationDebugLogger.Log($"Room '{roomId}' failed to deserialize; skipping.");
                continue;
            }
            maps[i] = map;
            rotatable[i] = map.rotatable;
            // Size comes from the tile bounding box, as in GetRoomSize, but starting from 0, so a
            // file with no tiles gives 0x0.
            DetermineRoomSize(map, out int w, out int h);
            widths[i] = w;
            heights[i] = h;
            rotW[i] = w;
            rotH[i] = h;
            MapGenerationDebugLogger.Log($"Loaded room '{roomId}' (rotatable={rotatable[i]}), size=({w}x{h}), anchors={(anchorList != null && i < (anchorList?.Count ?? 0) && (anchorList?[i].Count ?? 0) > 0)}.");

            // Files with a tilesetPaths list use it; single-path files fall back to tilesetPath as
            // a one-item list.
            var paths = (map.tilesetPaths != null && map.tilesetPaths.Count > 0)
                ? map.tilesetPaths
                : new List<string> { map.tilesetPath };

            // Builds the room's local-to-combined tileset table. Example: room A uses [t1,t2] and
            // room B uses [t2,t3], so tilesets becomes [t1,t2,t3] and B's table is [1,2].
            var remap = new int[paths.Count];
            for (int k = 0; k < paths.Count; k++) {
                string p = paths[k];
                if (!tilesetIndex.TryGetValue(p, out int index)) {
                    index = tilesets.Count;
                    tilesetIndex[p] = index;
                    tilesets.Add(p);
                }
                remap[k] = index;
            }
            tilesetMaps.Add(remap);

            // Seed the combined file metadata using the first room encountered.
            if (string.IsNullOrEmpty(combined.tilesetPath) && tilesets.Count > 0) {
                combined.tilesetPath = tilesets[0];
                combined.tileWidth = map.tileWidth;
                combined.tileHeight = map.tileHeight;
            }
        }
        // Pick an orientation for each room and transform its doorway points.
        for (int i = 0; i < floor.roomIds.Count; i++) {
            if (maps[i] == null) continue;

            int rot = 0;
            bool flipH = false;
            bool flipV = false;

            // Only rooms flagged rotatable get a random rotation of 0, 90, 180 or 270 and a coin
            // flip for each mirror. Other rooms keep their file orientation and use no RNG draws.
            if (rotatable[i]) {
                rot = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, 4) * 90;
                flipH = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, 2) == 0;
                flipV = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, 2) == 0;
            }
            rotations[i] = rot;
            mirrorX[i] = flipH;
            mirrorY[i] = flipV;
            MapGenerationDebugLogger.Log($"Room '{floor.roomIds[i]}' orientation: rot={rot}, flipH={flipH}, flipV={flipV}.");

            // Transform entry and exit points based on rotation/flip
            Vector2Int tEntry = floor.entryPoints[i];
            // The entry lies in this room's own frame, so it takes this room's orientation.
            tEntry = TransformPoint(tEntry, widths[i], heights[i], rot, flipH, flipV);
            floor.entryPoints[i] = tEntry;

            if (i > 0) {
                // The exit lies in the parent's frame, so it is turned with the parent's
                // orientation, which is already set because parents come earlier. The clamp turns
                // a negative parent index into 0 and a too-large one into i - 1.
                int parent = Mathf.Clamp(floor.parentIndices[i], 0, i - 1);
                Vector2Int tExit = floor.exitPoints[i];
                tExit = TransformPoint(tExit, widths[parent], heights[parent], rotations[parent], mirrorX[parent], mirrorY[parent]);
                floor.exitPoints[i] = tExit;
                floor.exitDirections[i] = TransformFacing(floor.exitDirections[i], rotations[parent], mirrorX[parent], mirrorY[parent]);
            } else {
                // Room 0 has no parent, so its placeholder exit and direction are turned with its
                // own orientation.
                Vector2Int tExit = floor.exitPoints[i];
                tExit = TransformPoint(tExit, widths[i], heights[i], rot, flipH, flipV);
                floor.exitPoints[i] = tExit;
                floor.exitDirections[i] = TransformFacing(floor.exitDirections[i], rot, flipH, flipV);
            }

            MapGenerationDebugLogger.Log(
                $"Room '{floor.roomIds[i]}' transformed entry={FormatVec(floor.entryPoints[i])}, exit={FormatVec(floor.exitPoints[i])}, dir={floor.exitDirections[i]} (pre-placement). Size after rot=({rotW[i]}x{rotH[i]}).");

            // A quarter turn swaps width and height; rotW and rotH are the footprint used for
            // placement.
            if (rot % 180 != 0) {
                rotW[i] = heights[i];
                rotH[i] = widths[i];
            } else {
                rotW[i] = widths[i];
                rotH[i] = heights[i];
            }

        }

        // Places rooms in index order, so each parent already has its offset and rect. A valid
        // spot has no overlap with any placed room (checked only when offset is on) and at least 3
        // tiles of shared wall span with the parent, measured by ComputeOverlapLength.
        for (int i = 0; i < floor.roomIds.Count; i++) {
            if (maps[i] == null) continue;

            int w = rotW[i];
            int h = rotH[i];

            // Room 0 sits at the origin, so its local points already equal combined ones.
            if (i == 0) {
                cursor = Vector2Int.zero;
            } else {
                int parent = Mathf.Clamp(floor.parentIndices[i], 0, i - 1);
                Vector2Int parentOffset = offsets[parent];
                Facing dir = floor.exitDirections[i];

                Vector2Int exitLocal = floor.exitPoints[i];
                if (dir == Facing.Right || dir == Facing.Left) {
                    // Moves the exit off the parent's corners using the rotated size, so it sits
                    // on a wall tile with wall on both sides.
                    exitLocal.y = Mathf.Clamp(exitLocal.y, 1, rotH[parent] - 2);
                } else {
                    exitLocal.x = Mathf.Clamp(exitLocal.x, 1, rotW[parent] - 2);
                }
                floor.exitPoints[i] = exitLocal;

                // parentExit is the exit in combined coordinates, and connect is the first tile
                // past the parent's wall, where the child's entry tile must land. Example: a
                // parent at (0,0) sized 16x12 with exit (15,5) facing Right gives connect (16,5);
                // an entry of (0,4) then puts the child at cursor (16,1).
                Vector2Int parentExit = exitLocal + parentOffset;
                Vector2Int connect = parentExit + ExitDirVector(dir);
                // A link is anchored when either end has anchors. Anchored links keep the entry
                // fixed and skip the wall candidates, sliding and clamping below.
                bool hasAnchoredLink = anchorList != null && ((i < anchored.Length && anchored[i]) || (parent < anchored.Length && anchored[parent]));
                MapGenerationDebugLogger.Log(
                    $"Placing room '{floor.roomIds[i]}' with parent '{floor.roomIds[parent]}' at index {parent}: exitLocal={FormatVec(exitLocal)}, parentOffset={FormatVec(parentOffset)}, connect={FormatVec(connect)}, anchored={hasAnchoredLink}.");

                Vector2Int entryLocal = floor.entryPoints[i];
                List<Vector2Int> candidates = new List<Vector2Int> { entryLocal };
                // For a link that is not anchored, every non-corner tile on the child's wall
                // facing the parent is also a candidate: for Right, the column x=0 at rows 1..h-2.
                if (!hasAnchoredLink) {
                    if (dir == Facing.Right || dir == Facing.Left) {
                        for (int y = 1; y < rotH[i] - 1; y++) {
                            Vector2Int local = dir == Facing.Right ? new Vector2Int(0, y) : new Vector2Int(w - 1, y);
                            if (!candidates.Contains(local)) candidates.Add(local);
                        }
                    } else {
                        for (int x = 1; x < w - 1; x++) {
                            Vector2Int local = dir == Facing.Up ? new Vector2Int(x, 0) : new Vector2Int(x, rotH[i] - 1);
                            if (!candidates.Contains(local)) candidates.Add(local);
                        }
                    }
                }

                // shuffle candidates for variety
                for (int c = 0; c < candidates.Count; c++) {
                    // Forward Fisher–Yates: slot c swaps with a slot from c to the end, so the
                    // original entry is not necessarily tried first.
                    int r = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, c, candidates.Count);
                    var tmp = candidates[c];
                    candidates[c] = candidates[r];
                    candidates[r] = tmp;
                }

                bool placed = false;
                bool usedGap = false;
                Vector2Int p = entryLocal;
                // orth runs along the shared wall and is the axis along which the entry tile
                // slides.
                Vector2Int orth = (dir == Facing.Right || dir == Facing.Left) ? Vector2Int.up : Vector2Int.right;

                // Try each candidate entry position
                foreach (var c in candidates) {
                    p = c;
                    // cursor is the room's bottom-left corner, chosen so that tile p lands on
                    // connect.
                    cursor = connect - p;

                    RectInt rect = new RectInt(cursor.x, cursor.y, w, h);
                    bool overlaps = false;
                    if (rects != null) {
                        foreach (var r in rects) {
                            if (rect.Overlaps(r)) { overlaps = true; break; }
                        }
                    }
                    // Adjacency is the span shared with the parent along the wall axis; 3 or more
                    // is required.
                    int adj = ComputeOverlapLength(rect, ownRects[parent], dir == Facing.Right || dir == Facing.Left);
                    if (!overlaps && adj >= 3) { placed = true; MapGenerationDebugLogger.Log($"Room '{floor.roomIds[i]}' placed via candidate {FormatVec(c)} with offset {FormatVec(cursor)}; adjacency={adj}."); break; }

                    // If original candidate failed due to adjacency, try sliding along the wall while keeping the minimum adjacency
                    if (!hasAnchoredLink) {
                        // Slides the doorway tile one way along the wall and then the other (sign
                        // +1, then -1), starting from the candidate. connect stays fixed, so the
                        // room shifts opposite to p, and each step retests overlap and adjacency.
                        for (int sign = 1; sign >= -1 && !placed; sign -= 2) {
                            p = c;
                            cursor = connect - p;
                            while (true) {
                                rect = new RectInt(cursor.x, cursor.y, w, h);
                                overlaps = false;
                                if (rects != null) {
                                    foreach (var r in rects) { if (rect.Overlaps(r)) { overlaps = true; break; } }
                                }
                                adj = ComputeOverlapLength(rect, ownRects[parent], dir == Facing.Right || dir == Facing.Left);
                                if (!overlaps && adj >= 3) { placed = true; MapGenerationDebugLogger.Log($"Room '{floor.roomIds[i]}' slid to {FormatVec(cursor)} using direction {sign} from candidate {FormatVec(c)}; adjacency={adj}."); break; }

                                Vector2Int nextP = p + orth * sign;
                                // Stops before p would reach a corner of the child's wall, that
                                // is, leave 1..size-2 along the wall.
                                bool outOfRange = (dir == Facing.Right || dir == Facing.Left) ? (nextP.y < 1 || nextP.y >= rotH[i] - 1) : (nextP.x < 1 || nextP.x >= w - 1);
                                if (outOfRange) break;
                                p = nextP;
                                cursor = connect - p;
                            }
                        }
                    }

                    if (placed) break;
                }

                // No candidate worked, so the search restarts from the original entry. The extra
                // searches below run only when offset is on and at least one room is placed.
                if (!placed) {
                    p = entryLocal;
                    cursor = connect - p;
                    if (offset && rects.Count > 0) {
                        // Determine direction of movement: parallel to door facing
                        Vector2Int moveDir = ExitDirVector(dir);

                        RectInt rect = new RectInt(cursor.x, cursor.y, w, h);
                        int step = 0;
                        // Caps the push steps: a 10x8 room with 3 placed rooms gets (10+8)*(3+2) =
                        // 90.
                        int maxSteps = (w + h) * (rects.Count + 2);

                        // Try moving along doorway direction to find an open slot
                        bool overlaps = true;
                        bool clampedForward = false;
                        if (!hasAnchoredLink) {
                            // Pushes the room one tile at a time in the link direction, away from
                            // the parent, while it overlaps something. It stops as soon as the
                            // child tile that would sit on connect falls outside the room's w x h
                            // box.
                            while (overlaps && step < maxSteps) {
                                overlaps = false;
                                foreach (var r in rects) {
                                    if (rect.Overlaps(r)) {
                                        overlaps = true;
                                        break;
                                    }
                                }
                                if (!overlaps) {
                                    break; // Found non-overlapping spot
                                }   
                                // Propose a new offset by moving along the door direction
                                Vector2Int newCursor = cursor + moveDir;

                                // Stop once the doorway would leave the room bounds
                                Vector2Int newEntry = connect - newCursor;
                                if (newEntry.x < 0 || newEntry.x >= w || newEntry.y < 0 || newEntry.y >= h) {
                                    clampedForward = true;
                                    break; // Stop trying — we've hit a wall boundary
                                }

                                // Accept new position and update cursor/rect
                                cursor = newCursor;
                                rect.position = cursor;
                                step++;
                            }
                            // Unless the doorway hit a wall, accept the nudged spot when it is free and adjacent enough
                            if (!clampedForward) {
                                // After the push, the spot is accepted only if it is free and
                                // still shares at least 3 wall tiles with the parent.
                                overlaps = false;
                                foreach (var r in rects) {
                                    if (rect.Overlaps(r)) {
                                        overlaps = true;
                                        break;
                                    }
                                }
                                int area = ComputeOverlapLength(
                                    rect,
                                    ownRects[parent],
                                    dir == Facing.Right || dir == Facing.Left);
                                placed = !overlaps && area >= 3;
                                if (placed) {
                                    MapGenerationDebugLogger.Log($"Room '{floor.roomIds[i]}' nudged along {dir} to offset {FormatVec(cursor)} after {step} attempts; adjacency={area}.");
                                }
                            }
                        }

                        // For anchored links the room may be re-parented, but only next to a room
                        // without anchors. The entry remains the anchor cell p, stored here in
                        // global coordinates.
                        if (!placed && hasAnchoredLink) {
                            // The anchored room may move to a new parent, chosen from earlier
                            // rooms that have no anchors, with its anchor tile p placed on the
                            // tile just outside that parent's wall.
                            if (FindAdjacentAvoidingAnchors(w, h, ownRects, i, anchored, p, out int anchorParent, out Facing anchorDir, out Vector2Int anchorOffset, out Vector2Int anchorExit)) {
                                cursor = anchorOffset;
                                parent = anchorParent;
                                dir = anchorDir;
                                parentExit = anchorExit;
                                connect = parentExit + ExitDirVector(dir);
                                floor.parentIndices[i] = parent;
                                floor.exitDirections[i] = dir;
                                floor.exitPoints[i] = parentExit;
                                placed = true;
                                // The entry is stored in combined coordinates as the anchor tile
                                // plus the new offset.
                                floor.entryPoints[i] = p + cursor;
                                usedGap = true;
                                MapGenerationDebugLogger.Log($"Room '{floor.roomIds[i]}' anchored gap placement: parent={parent}, dir={dir}, offset={FormatVec(cursor)}, exit={FormatVec(parentExit)}.");
                            }
                        } else if (!placed) {
                            // A room that is not anchored looks for any spot touching any earlier
                            // room. On success the link is re-parented, and both door points come
                            // back in combined coordinates.
                            if (FindAdjacentPlacement(w, h, ownRects, i, out int ap, out Facing ed, out Vector2Int tr, out Vector2Int er, out Vector2Int sr)) {
                                cursor = tr;
                                parent = ap;
                                dir = ed;
                                parentExit = er;
                                connect = parentExit + ExitDirVector(dir);
                                floor.parentIndices[i] = parent;
                                floor.exitDirections[i] = dir;
                                floor.exitPoints[i] = parentExit;
                                floor.entryPoints[i] = sr;
                                placed = true;
                                usedGap = true;
                                MapGenerationDebugLogger.Log($"Room '{floor.roomIds[i]}' placed in open gap: parent={parent}, dir={dir}, offset={FormatVec(cursor)}, exit={FormatVec(parentExit)}, entry={FormatVec(sr)}.");
                            }
                        }

                    }
                }

                // Reached whenever the original parent is kept, whether or not a valid spot was
                // found; the room stays at the last cursor set above.
                if (!usedGap) {
                    // fallback: clamp entry along doorway axis
                    Vector2Int off = connect - cursor;
                    if (!hasAnchoredLink) {
                        if (dir == Facing.Right || dir == Facing.Left) {
                            off.x = dir == Facing.Right ? 0 : w - 1;
                            off.y = Mathf.Clamp(off.y, 1, rotH[i] - 2);
                        } else {
                            off.y = dir == Facing.Up ? 0 : rotH[i] - 1;
                            off.x = Mathf.Clamp(off.x, 1, w - 2);
                        }
                    }
                    // From here on, this link's entry and exit are in combined coordinates.
                    floor.entryPoints[i] = off + cursor;
                    floor.exitPoints[i] = parentExit;
                    MapGenerationDebugLogger.Log($"Room '{floor.roomIds[i]}' final placement: rect={FormatRect(new RectInt(cursor.x, cursor.y, w, h))}, entryGlobal={FormatVec(floor.entryPoints[i])}, exitGlobal={FormatVec(parentExit)}, usedGap={usedGap}.");
                }
            }
            // Copy map layers into the combined result while maintaining
            // unique tilesets by remapping tile indices through the recorded
            // tile set mapping captured earlier.
            foreach (var layer in maps[i].layers) {
                // A layer is created the first time its name appears, and later rooms append to
                // it.
                if (!layers.TryGetValue(layer.name, out var target)) {
                    target = new MapFile.LayerData { name = layer.name };
                    layers[layer.name] = target;
                }
                foreach (var tile in layer.tiles) {
                    // Each tile is turned with the room's orientation using its unrotated size,
                    // then shifted by the room's offset.
                    Vector2Int local = TransformPoint(new Vector2Int(tile.x, tile.y), widths[i], heights[i], rotations[i], mirrorX[i], mirrorY[i]);
                    int idx = 0;
                    var remap = i < tilesetMaps.Count ? tilesetMaps[i] : null;
                    // A tileset index outside the room's table falls back to combined tileset 0.
                    if (remap != null && tile.tileset >= 0 && tile.tileset < remap.Length) {
                        idx = remap[tile.tileset];
                    }
                    target.tiles.Add(new MapFile.TileData {
                        x = local.x + cursor.x,
                        y = local.y + cursor.y,
                        index = tile.index,
                        tileset = idx,
                        objectId = tile.objectId,
                        data = tile.data
                    });
                }
            }
            // The rect is recorded after the room's tiles are copied, and later rooms test against
            // it; with offset off it goes only into ownRects.
            offsets[i] = cursor;
            ownRects[i] = new RectInt(cursor.x, cursor.y, w, h);
            if (offset) rects.Add(ownRects[i]);
        }

        // Clear collision along connection corridors
        for (int i = 1; i < floor.roomIds.Count; i++) {
            // Removes collision tiles at both ends of every parent link so the doorway is
            // walkable. Room 0 is skipped because its points are placeholders.
            ClearCollisionAt(floor.exitPoints[i]);
            ClearCollisionAt(floor.entryPoints[i]);
        }
        // Create links between rooms that are positioned exactly adjacent but
        // do not already touch. This opens free passage between those rooms.
        for (int i = 0; i < floor.roomIds.Count; i++) {
            for (int j = i + 1; j < floor.roomIds.Count; j++) {
                // Pairs involving an anchored room get no extra links, so anchored rooms keep only
                // their planned doors.
                if (anchorList != null) {
                    bool iAnchored = i < anchorList.Count && anchorList[i].Count > 0;
                    bool jAnchored = j < anchorList.Count && anchorList[j].Count > 0;
                    if (iAnchored || jAnchored) continue;
                }
                RectInt a = ownRects[i];
                RectInt b = ownRects[j];
                // Handles rooms whose left and right edges meet exactly. A pair gets a link only
                // with at least 3 shared rows, a non-empty range of rows clear of both rooms'
                // corners, and a 50% roll.
                if (a.xMax == b.xMin || b.xMax == a.xMin) {
                    int minOverlapY = ComputeOverlapLength(a, b, true);

                    // Example: a spans y 0..11 (yMax 12) and b spans y 4..13 (yMax 14), giving a
                    // shared length of 8 and door rows 5..10.
                    int start = Mathf.Max(a.yMin + 1, b.yMin + 1);
                    int end = Mathf.Min(a.yMax - 2, b.yMax - 2);
                    if (minOverlapY >= 3 && end >= start &&
                        ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, 2) == 0) {
                        int gy = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, start, end + 1);
                        if (a.xMax == b.xMin) {
                            // The exit is a's last column and the entry b's first column on the
                            // same row, so the two tiles are neighbours across the shared edge.
                            Vector2Int exit = new Vector2Int(a.xMax - 1, gy);
                            Vector2Int entry = new Vector2Int(b.xMin, gy);
                            floor.extraConnections.Add(new Floor.FloorConnection {
                                fromIndex = i,
                                toIndex = j,
                                fromExit = exit,
                                toEntry = entry,
                                direction = Facing.Right
                            });
                            // Extra-link points are also appended after the per-room slots in
                            // exitPoints and entryPoints, so those lists can grow past the room
                            // count.
                            floor.exitPoints.Add(exit);
                            floor.entryPoints.Add(entry);
                        } else {
                            Vector2Int exit = new Vector2Int(a.xMin, gy);
                            Vector2Int entry = new Vector2Int(b.xMax - 1, gy);
                            floor.extraConnections.Add(new Floor.FloorConnection {
                                fromIndex = i,
                                toIndex = j,
                                fromExit = exit,
                                toEntry = entry,
                                direction = Facing.Left
                            });
                            floor.exitPoints.Add(exit);
                            floor.entryPoints.Add(entry);
                        }
                    }
                } else if (a.yMax == b.yMin || b.yMax == a.yMin) {
                    // Same test for rooms stacked vertically, using columns instead of rows.
                    int minOverlapX = ComputeOverlapLength(a, b, false);

                    int start = Mathf.Max(a.xMin + 1, b.xMin + 1);
                    int end = Mathf.Min(a.xMax - 2, b.xMax - 2);
                    if (minOverlapX >= 3 && end >= start &&
                        ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, 2) == 0) {
                        int gx = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, start, end + 1);
                        if (a.yMax == b.yMin) {
                            Vector2Int exit = new Vector2Int(gx, a.yMax - 1);
                            Vector2Int entry = new Vector2Int(gx, b.yMin);
                            floor.extraConnections.Add(new Floor.FloorConnection {
                                fromIndex = i,
                                toIndex = j,
                                fromExit = exit,
                                toEntry = entry,
                                direction = Facing.Up
                            });
                            floor.exitPoints.Add(exit);
                            floor.entryPoints.Add(entry);
                        } else {
                            Vector2Int exit = new Vector2Int(gx, a.yMin);
                            Vector2Int entry = new Vector2Int(gx, b.yMax - 1);
                            floor.extraConnections.Add(new Floor.FloorConnection {
                                fromIndex = i,
                                toIndex = j,
                                fromExit = exit,
                                toEntry = entry,
                                direction = Facing.Down
                            });
                            floor.exitPoints.Add(exit);
                            floor.entryPoints.Add(entry);
                        }
                    }
                }
            }
        }

        // Opens the extra doorways the same way as the parent links.
        foreach (var conn in floor.extraConnections) {
            ClearCollisionAt(conn.fromExit);
            ClearCollisionAt(conn.toEntry);
        }
        // Assign unique doorways to anchors, reusing entry/exit/extra link slots in order.
        if (anchorList != null) {
            // Anchor points, given in the room file's coordinates, are turned and shifted like the
            // room's tiles to reach combined coordinates. Rooms past the end of anchorList get an
            // empty list.
            List<List<Vector2Int>> anchorGlobal = new List<List<Vector2Int>>();
            for (int i = 0; i < floor.roomIds.Count; i++) {
                if (i < anchorList.Count) {
                    List<Vector2Int> list = new List<Vector2Int>();
                    foreach (var a in anchorList[i]) {
                        Vector2Int local = TransformPoint(
                            a,
                            widths[i],
                            heights[i],
                            rotations[i],
                            mirrorX[i],
                            mirrorY[i]);
                        list.Add(local + offsets[i]);
                    }
                    anchorGlobal.Add(list);
                } else {
                    anchorGlobal.Add(new List<Vector2Int>());
                }
            }

            // Build a list per room of doorways that may take anchors.
            // Each entry records whether it is the parent side, whether it is an extra link, and which array slot holds the doorway.
            var doorways = new List<List<(bool parent, bool extra, int idx)>>();
            // Each room lists the door slots that touch it. For the link to room i, the parent
            // gets exit slot i and room i gets entry slot i; extra links add fromExit to the from
            // room and toEntry to the to room.
            for (int i = 0; i < floor.roomIds.Count; i++) {
                doorways.Add(new List<(bool parent, bool extra, int idx)>());
            }

            for (int i = 1; i < floor.roomIds.Count; i++) {
                // Same parent clamp as in placement, so the door is filed under the parent
                // placement used.
                int p = Mathf.Clamp(floor.parentIndices[i], 0, i - 1);
                doorways[p].Add((true, false, i));
                doorways[i].Add((false, false, i));
            }

            for (int e = 0; e < floor.extraConnections.Count; e++) {
                var conn = floor.extraConnections[e];
                doorways[conn.fromIndex].Add((true, true, e));
                doorways[conn.toIndex].Add((false, true, e));
            }

            // Assign unique doorways while preserving anchor points.
            // Prefer anchors that already coincide with a doorway slot.
            // Remaining anchors reuse leftover slots instead of moving them.
            for (int r = 0; r < floor.roomIds.Count; r++) {
                var anchors = anchorGlobal[r];
                // Rooms without anchors keep their doors where placement put them.
                if (anchors.Count == 0) continue; // keep existing slots
                bool[] used = new bool[anchors.Count];

                // Doors are handled in list order: parent and child links first, in room order,
                // then extra links. Each door takes an unused anchor on the same tile if one
                // exists, otherwise the first unused anchor, and the door is moved there.
                foreach (var node in doorways[r]) {
                    Vector2Int door = node.extra
                        ? (node.parent ? floor.extraConnections[node.idx].fromExit : floor.extraConnections[node.idx].toEntry)
                        : (node.parent ? floor.exitPoints[node.idx] : floor.entryPoints[node.idx]);
                    int match = -1;

                    // First pass: reuse an anchor that matches this doorway
                    for (int k = 0; k < anchors.Count; k++) {
                        if (!used[k] && door == anchors[k]) { match = k; break; }
                    }

                    // Second pass: fall back to any unused anchor without moving the doorway
                    if (match < 0) {
                        for (int k = 0; k < anchors.Count; k++) {
                            if (!used[k]) { match = k; break; }
                        }
                        // When a room has more doors than anchors, all anchors end up used and
                        // each extra door goes to anchor 0.
                        if (match < 0) match = 0; // no anchors (shouldn't happen)
                        
                        Vector2Int pick = anchors[match];
                        // Only this room's end of the link moves; the other end stays where it
                        // was.
                        if (node.extra) {
                            if (node.parent) floor.extraConnections[node.idx].fromExit = pick; else floor.extraConnections[node.idx].toEntry = pick;
                        } else {
                            if (node.parent) floor.exitPoints[node.idx] = pick; else floor.entryPoints[node.idx] = pick;
                        }
                    }

                    // The anchor is marked used either way, so two doors share an anchor only
                    // after all anchors are taken.
                    used[match] = true;
                }
            }
        }

        // Remove duplicate tiles that may result from stitching
        foreach (var layer in layers.Values) {
            // Within each layer, a tile is dropped when an earlier tile matches it on position,
            // tile index, tileset, objectId and data, with null objectId or data compared as
            // empty. Tiles that differ in any of these stay, even on the same cell. The first copy
            // is kept and order is preserved.
            HashSet<(int,int,int,int,string,string)> seen = new HashSet<(int,int,int,int,string,string)>();
            List<MapFile.TileData> unique = new List<MapFile.TileData>();
            foreach (var t in layer.tiles) {
                string objId = t.objectId ?? string.Empty;
                string data = t.data ?? string.Empty;
                var key = (t.x, t.y, t.index, t.tileset, objId, data);
                if (seen.Add(key)) {
                    unique.Add(t);
                }
            }
            layer.tiles = unique;
        }

        combined.layers = new List<MapFile.LayerData>(layers.Values);
        combined.tilesetPaths = new List<string>(tilesets);
        combined.rooms = new List<MapFile.RoomRect>();
        // Adds one rect per room in floor order, including an empty rect at (0,0) for rooms whose
        // file did not load.
        for (int i = 0; i < floor.roomIds.Count; i++) {
            RectInt r = ownRects[i];
            combined.rooms.Add(new MapFile.RoomRect { x = r.xMin, y = r.yMin, width = r.width, height = r.height });
        }

        return combined;
    }

    /// <summary>
    /// Determines the bounding box of tiles within a map.
    /// </summary>
    internal static void DetermineRoomSize(MapFile map, out int width, out int height) {
        // Gives the bounding size of tiles counted from 0: largest x + 1 by largest y + 1.
        // Negative coordinates never raise it, and an empty map is 0x0.
        width = 0;
        height = 0;
        foreach (MapFile.LayerData layer in map.layers) {
            foreach (MapFile.TileData tile in layer.tiles) {
                if (tile.x + 1 > width) width = tile.x + 1;
                if (tile.y + 1 > height) height = tile.y + 1;
            }
        }
    }

    /// <summary>
    /// Returns the length of the shared span of two rects on one axis. horizontal true compares y
    /// spans, for rooms side by side across a vertical wall; false compares x spans. The result is
    /// zero or negative when the spans don't meet. Example: y 0..12 and y 5..15 give 12 - 5 = 7.
    /// </summary>
    internal static int ComputeOverlapLength(RectInt a, RectInt b, bool horizontal) {
        if (horizontal) {
            int start = Mathf.Max(a.yMin, b.yMin);
            int end = Mathf.Min(a.yMax, b.yMax);
            return end - start;
        }
        int startX = Mathf.Max(a.xMin, b.xMin);
        int endX = Mathf.Min(a.xMax, b.xMax);
        return endX - startX;
    }

    /// <summary>
    /// Randomly searches for a free width x height spot touching one of the first count rects on
    /// one side. The spot needs at least 3 shared wall tiles and a door row or column clear of both
    /// rooms' corners. On success it returns the parent index, the direction from parent to new
    /// room, the new room's corner and both door tiles in combined coordinates.
    /// </summary>
    internal static bool FindAdjacentPlacement(int width, int height, RectInt[] rects, int count, out int parentIndex, out Facing dir, out Vector2Int offset, out Vector2Int exitGlobal, out Vector2Int entryGlobal) {
        parentIndex = -1;
        dir = Facing.Right;
        offset = Vector2Int.zero;
        exitGlobal = Vector2Int.zero;
        entryGlobal = Vector2Int.zero;
        if (count == 0) return false;
        Facing[] choices = { Facing.Right, Facing.Left, Facing.Up, Facing.Down };
        int attempts = 0;
        // Allows 8 tries per candidate parent, e.g. 24 for 3 rooms, and count 0 returns false at
        // once. Every rejected try counts, and running out returns false with parentIndex -1.
        int maxAttempts = count * 8;
        while (attempts < maxAttempts) {
            int p = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, count);
            RectInt pr = rects[p];
            Facing aDir = choices[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, choices.Length)];
            int x, y;
            switch (aDir) {
                case Facing.Right: {
                    // Range of y where the new room still shares at least one row with the parent;
                    // the 3-row rule is checked later.
                    int minY = pr.yMin - height + 1;
                    int maxY = pr.yMax - 1;
                    if (maxY < minY) { attempts++; continue; }
                    x = pr.xMax; y = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, minY, maxY + 1); break;
                }
                case Facing.Left: {
                    int minY = pr.yMin - height + 1;
                    int maxY = pr.yMax - 1;
                    if (maxY < minY) { attempts++; continue; }
                    x = pr.xMin - width; y = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, minY, maxY + 1); break;
                }
                case Facing.Up: {
                    int minX = pr.xMin - width + 1;
                    int maxX = pr.xMax - 1;
                    if (maxX < minX) { attempts++; continue; }
                    y = pr.yMax; x = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, minX, maxX + 1); break;
                }
                default: {
                    int minX = pr.xMin - width + 1;
                    int maxX = pr.xMax - 1;
                    if (maxX < minX) { attempts++; continue; }
                    y = pr.yMin - height; x = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, minX, maxX + 1); break;
                }
            }

            // Only the first count rects are checked, which are the rooms already placed.
            RectInt candidate = new RectInt(x, y, width, height);
            bool overlapsAny = false;
            for (int i = 0; i < count; i++) {
                if (candidate.Overlaps(rects[i])) { overlapsAny = true; break; }
            }
            if (overlapsAny) { attempts++; continue; }

            int overlapLength;
            if (aDir == Facing.Right || aDir == Facing.Left) {
                overlapLength = ComputeOverlapLength(candidate, pr, true);
                if (overlapLength < 3) { attempts++; continue; }

                // Example: parent (0,0) 16x12, new room 10 tall, Right, y drawn as 5. The
                // candidate sits at x 16 with rows 5..14 and a shared span of 7; door rows are
                // 6..10, exit (15,row) and entry (16,row).
                int start = Mathf.Max(pr.yMin + 1, candidate.yMin + 1);
                int end = Mathf.Min(pr.yMax - 2, candidate.yMax - 2);
                if (end < start) { attempts++; continue; }
                int exitY = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, start, end + 1);

                exitGlobal = aDir == Facing.Right
                    ? new Vector2Int(pr.xMax - 1, exitY)
                    : new Vector2Int(pr.xMin, exitY);
                entryGlobal = aDir == Facing.Right
                    ? new Vector2Int(candidate.xMin, exitY)
                    : new Vector2Int(candidate.xMax - 1, exitY);
            } else {
                overlapLength = ComputeOverlapLength(candidate, pr, false);
                if (overlapLength < 3) { attempts++; continue; }

                int start = Mathf.Max(pr.xMin + 1, candidate.xMin + 1);
                int end = Mathf.Min(pr.xMax - 2, candidate.xMax - 2);
                if (end < start) { attempts++; continue; }
                int exitX = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, start, end + 1);

                exitGlobal = aDir == Facing.Up
                    ? new Vector2Int(exitX, pr.yMax - 1)
                    : new Vector2Int(exitX, pr.yMin);
                entryGlobal = aDir == Facing.Up
                    ? new Vector2Int(exitX, candidate.yMin)
                    : new Vector2Int(exitX, candidate.yMax - 1);
            }

            parentIndex = p;
            dir = aDir;
            offset = candidate.position;
            return true;
        }
        return false;

    }

    /// <summary>
    /// Searches for an adjacent placement beside a room without anchors, keeping at least the minimum overlap with it.
    /// </summary>
    internal static bool FindAdjacentAvoidingAnchors(int width, int height, RectInt[] rects, int count, bool[] anchorRooms, Vector2Int anchorLocal, out int parentIndex, out Facing dir, out Vector2Int offset, out Vector2Int exitGlobal) {
        // Works like FindAdjacentPlacement, but skips any parent whose anchorRooms flag is set,
        // and places the room so its anchor tile anchorLocal sits on the tile just outside the
        // parent's wall. It returns no entry; the caller adds anchorLocal to the offset.
        parentIndex = -1;
        dir = Facing.Right;
        offset = Vector2Int.zero;
        exitGlobal = Vector2Int.zero;
        if (count == 0) return false;
        Facing[] choices = { Facing.Right, Facing.Left, Facing.Up, Facing.Down };
        int attempts = 0;
        int maxAttempts = count * 8;
        while (attempts < maxAttempts) {
            int p = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, count);
            if (anchorRooms != null && p < anchorRooms.Length && anchorRooms[p]) { attempts++; continue; }
            RectInt pr = rects[p];
            Facing aDir = choices[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, choices.Length)];
            if (aDir == Facing.Right || aDir == Facing.Left) {
                // The connect row's range keeps at least one row shared with the parent: offset.y
                // = connY - anchorLocal.y runs from pr.yMin - height + 1 to pr.yMax - 1.
                int minY = pr.yMin - height + 1 + anchorLocal.y;
                int maxY = pr.yMax - 1 + anchorLocal.y;
                if (maxY < minY) { attempts++; continue; }
                int connY = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, minY, maxY + 1);
                // Right puts connect in the column just past the parent's right edge, and Left in
                // the column just before its left edge.
                Vector2Int connect = new Vector2Int(aDir == Facing.Right ? pr.xMax : pr.xMin - 1, connY);
                offset = connect - anchorLocal;
            } else {
                int minX = pr.xMin - width + 1 + anchorLocal.x;
                int maxX = pr.xMax - 1 + anchorLocal.x;
                if (maxX < minX) { attempts++; continue; }
                int connX = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, minX, maxX + 1);
                Vector2Int connect = new Vector2Int(connX, aDir == Facing.Up ? pr.yMax : pr.yMin - 1);
                offset = connect - anchorLocal;
            }

            RectInt candidate = new RectInt(offset.x, offset.y, width, height);
            bool overlapsAny = false;
            for (int i = 0; i < count; i++) {
                if (candidate.Overlaps(rects[i])) { overlapsAny = true; break; }
            }
            // Same checks as FindAdjacentPlacement: no overlap with placed rooms, at least 3
            // shared tiles, and a non-empty corner-free door range.
            if (overlapsAny) { attempts++; continue; }

            if (aDir == Facing.Right || aDir == Facing.Left) {
                int overlapLength = ComputeOverlapLength(candidate, pr, true);
                if (overlapLength < 3) { attempts++; continue; }
                int start = Mathf.Max(pr.yMin + 1, candidate.yMin + 1);
                int end = Mathf.Min(pr.yMax - 2, candidate.yMax - 2);
                if (end < start) { attempts++; continue; }
                // The exit row is drawn from the shared interior rows, separately from the connect
                // row.
                int exitY = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, start, end + 1);
                exitGlobal = aDir == Facing.Right ? new Vector2Int(pr.xMax - 1, exitY) : new Vector2Int(pr.xMin, exitY);
            } else {
                int overlapLength = ComputeOverlapLength(candidate, pr, false);
                if (overlapLength < 3) { attempts++; continue; }
                int start = Mathf.Max(pr.xMin + 1, candidate.xMin + 1);
                int end = Mathf.Min(pr.xMax - 2, candidate.xMax - 2);
                if (end < start) { attempts++; continue; }
                int exitX = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, start, end + 1);
                exitGlobal = aDir == Facing.Up ? new Vector2Int(exitX, pr.yMax - 1) : new Vector2Int(exitX, pr.yMin);
            }

            parentIndex = p;
            dir = aDir;
            return true;
        }
        return false;
    }
}
