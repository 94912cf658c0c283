/*
 * Runs one floor of the field. It holds the placed room objects, per-room Lua variables and the
 * tilemaps used for collision, and it drives everything that happens on a player step.
 * OnPlayerStep counts steps and applies damage once the step limit is passed. It then asks each
 * object's movement script for a next cell and resolves all requested moves together, dropping any
 * that collide. SpawnFieldObject and RemoveObject keep roomObjects, the view and fog registration
 * in step. Removing a formation calls CheckAllEnemiesDead, which schedules a delayed per-room
 * clear and a one-time all-clear; spawning a formation or starting an encounter cancels a pending
 * room clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.Tilemaps;

public class FloorController : MonoBehaviour
{
    /// <summary>
    /// Incremented only on steps taken in a dungeon pool, and used as the displayed count only when
    /// there is no ExpeditionState.
    /// </summary>
    public int stepCount;

    /// <summary>
    /// SpawnFieldObject adds every spawned object here and RemoveObject takes it out; movement,
    /// walkability and enemy checks all scan this list.
    /// </summary>
    public List<RoomObjectInstance> roomObjects = new List<RoomObjectInstance>();

    public Dictionary<string, DynValue> RoomVariables { get; private set; } = new Dictionary<string, DynValue>();

    public RoomHeader header;


    public int movementSpeed = 4;

    /// <summary>
    /// Set in Awake by the first controller; any later duplicate destroys its own GameObject.
    /// </summary>
    public static FloorController Instance { get; private set; }

    public Tilemap groundTilemap;
    public Tilemap collisionTilemap;
    public Tilemap overheadTilemap;
    public Tilemap objectTilemap;
    /// <summary>
    /// Static, so every controller shares it; when false, OnPlayerStep still counts steps and runs
    /// hooks but skips all object movement.
    /// </summary>
    public static bool EnemyMovementEnabled = true;
    /// <summary>
    /// Collision checks read the list forms; Awake fills the single tilemap fields from them.
    /// </summary>
    public List<Tilemap> groundTilemaps = new List<Tilemap>();
    public List<Tilemap> collisionTilemaps = new List<Tilemap>();
    public List<Tilemap> overheadTilemaps = new List<Tilemap>();
    public List<Tilemap> objectTilemaps = new List<Tilemap>();

    public bool isStarted;
    /// <summary>
    /// Only this class writes it and nothing here clears it, so the global all-clear hooks fire at
    /// most once per controller.
    /// </summary>
    private bool _clearedFired = false;
    /// <summary>
    /// Room rectangles used by GetRoomIndexFromMap when no FogOfWarController exists.
    /// </summary>
    public List<MapFile.RoomRect> mapRooms = new List<MapFile.RoomRect>();
    /// <summary>
    /// Rooms whose clear hooks have already fired; a formation spawning in a room removes that room
    /// again.
    /// </summary>
    private HashSet<int> _clearedRooms = new HashSet<int>();
    /// <summary>
    /// Running delayed clear confirmations per room; an entry here stops CheckAllEnemiesDead from
    /// scheduling a second one for the same room.
    /// </summary>
    private Dictionary<int, UnityEngine.Coroutine> _pendingRoomClear = new Dictionary<int, UnityEngine.Coroutine>();

    private int _currentPlayerRoomIndex = int.MinValue;
    /// <summary>
    /// Lowercased job ids already given to recruits in each room, so GetRandomRecruitJob can avoid
    /// repeating a job within one room.
    /// </summary>
    private Dictionary<int, HashSet<string>> _roomRecruitJobs = new Dictionary<int, HashSet<string>>();

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // Without a FieldSceneLoader, the serialized tilemap lists and fields are left exactly as
        // they are.
        if (FieldSceneLoader.Instance != null)
        {
            // Load from FieldSceneLoader - append to existing lists or set if empty
            if (groundTilemaps.Count == 0)
                groundTilemaps.AddRange(FieldSceneLoader.Instance.GroundTilemaps);

            if (collisionTilemaps.Count == 0)
                collisionTilemaps.AddRange(FieldSceneLoader.Instance.CollisionTilemaps);

            if (overheadTilemaps.Count == 0)
                overheadTilemaps.AddRange(FieldSceneLoader.Instance.OverheadTilemaps);

            if (objectTilemaps.Count == 0)
                objectTilemaps.AddRange(FieldSceneLoader.Instance.ObjectTilemaps);
            
            // A list that is still empty after the loader step gets the matching single tilemap
            // field, if one is set.
            if (groundTilemaps.Count == 0 && groundTilemap != null)
                groundTilemaps.Add(groundTilemap);

            if (collisionTilemaps.Count == 0 && collisionTilemap != null)
                collisionTilemaps.Add(collisionTilemap);

            if (overheadTilemaps.Count == 0 && overheadTilemap != null)
                overheadTilemaps.Add(overheadTilemap);

            if (objectTilemaps.Count == 0 && objectTilemap != null)
                objectTilemaps.Add(objectTilemap);

            // Any unset single field then takes the first list entry, so groundTilemap, which is
            // used for world-to-cell conversion, exists whenever its list is non-empty.
            if (groundTilemap == null)
                groundTilemap = groundTilemaps.FirstOrDefault();

            if (collisionTilemap == null)
                collisionTilemap = collisionTilemaps.FirstOrDefault();

            if (overheadTilemap == null)
                overheadTilemap = overheadTilemaps.FirstOrDefault();

            if (objectTilemap == null)
                objectTilemap = objectTilemaps.FirstOrDefault();
            
        }
    }

    void Update()
    {

    }

    /// <summary>
    /// Null or empty keys are ignored; an existing key is overwritten.
    /// </summary>
    public void SetRoomVar(string key, DynValue value)
    {
        if (!string.IsNullOrEmpty(key))
            RoomVariables[key] = value;
    }

    /// <summary>
    /// A missing key yields DynValue.Nil instead of an exception, so Lua sees nil.
    /// </summary>
    public DynValue GetRoomVar(string key)
    {
        return RoomVariables.TryGetValue(key, out var v) ? v : DynValue.Nil;
    }

    public void ClearRoomVar(string key)
    {
        RoomVariables.Remove(key);
    }

    public void ClearAllRoomVars()
    {
        RoomVariables.Clear();
    }

    /// <summary>
    /// Resets per-room recruit job tracking.
    /// </summary>
    public void ResetRecruitJobs()
    {
        // Clears only the recruit job history, not room variables or cleared-room state.
        _roomRecruitJobs.Clear();
    }
    
    private void HandleRoomStart()
    {
        
    }

    public void OnPlayerStep(Vector2Int playerCell)
    {

        // Steps are counted only while the expedition's current pool is a dungeon pool; outside
        // one the counters stay put, but the rest of the step logic still runs.
        if (ExpeditionState.Instance != null && RoomPools.IsDungeonPool(ExpeditionState.Instance.currentRoomPool))
        {
            stepCount++;
            ExpeditionState.Instance.floorStepCount++;
        }

        // The expedition's floorStepCount takes priority over the local stepCount whenever an
        // ExpeditionState exists.
        int effectiveSteps = ExpeditionState.Instance != null ? ExpeditionState.Instance.floorStepCount : stepCount;

        StepCounterUI.UpdateAllDisplays(effectiveSteps);
        

        int roomIndex = GetRoomIndexForCell(playerCell);
        if (roomIndex != _currentPlayerRoomIndex)
        {
            _currentPlayerRoomIndex = roomIndex;
        }

        FogOfWarController.Instance?.OnPlayerStep(playerCell);

        // The step hook is started as a coroutine; anything it does after its first yield happens
        // after the movement below has already been resolved.
        StartCoroutine(LuaRoomObjectHooks.onStep(effectiveSteps));

        // Each step past MaxSteps deals damage scaled by how far over it is. With MaxSteps 100,
        // step 103 gives overSteps 3 and the next step gives 4, so the penalty grows with every
        // step.
        if (StepCounterUI.AreCountersEnabled)
        {
            var stepUI = StepCounterUI.Instance;
            if (stepUI != null && effectiveSteps > stepUI.MaxSteps)
            {
                int overSteps = effectiveSteps - stepUI.MaxSteps;
                ApplyStepDamage(overSteps);
            }
        }
        if (!EnemyMovementEnabled)
            return;

        // Movement is resolved in phases: collect each mover's requested cell, check walkability,
        // cancel contested targets, cancel moves into cells that stay occupied, then apply what
        // remains.
        var moves = new List<(RoomObjectInstance obj, int destX, int destY)>();

        // Iterates a copy of roomObjects, so changes to the list while movement scripts run do not
        // break the loop.
        foreach (var obj in roomObjects.ToList())
        {
            string movementId = obj.moverId;
            if (string.IsNullOrEmpty(movementId))
            {
                continue;
            }

            // Objects with no mover id, or whose lowercased id has no movement entry, stay where
            // they are.
            var mv = GameDatabase.Instance.GetMovement(movementId.ToLowerInvariant());
            if (mv == null)
            {
                continue;
            }

            // A new FieldMovementLua wraps the movement on each step and is asked for the next
            // cell given the player's current cell.
            var fieldMove = new FieldMovementLua(mv);
            var (nextX, nextY) = fieldMove.InvokeGetNextCell(obj, playerCell.x, playerCell.y);

            // No actual movement requested
            if (nextX == obj.x && nextY == obj.y)
                continue;

            moves.Add((obj, nextX, nextY));
        }

        // Precompute target cells of all pending moves
        var movingSet = moves.Select(m => m.obj).ToHashSet();

        var targetLookup = new Dictionary<RoomObjectInstance, (int x, int y)>();
        var initialWalkable = new Dictionary<RoomObjectInstance, bool>();

        // Compute target cells and initial walkability
        foreach (var (obj, tx, ty) in moves)
        {
            targetLookup[obj] = (tx, ty);
            // The walkability check ignores every object that is moving this step, treating their
            // current cells as vacated; formations also treat active spikes as blocked.
            initialWalkable[obj] = IsCellWalkable(tx, ty, movingSet, obj.isFormation);
        }

        // Counts how many walkable moves want each cell.
        Dictionary<(int x, int y), int> desiredCellCounts = new();
        
        foreach (var kv in targetLookup)
        {
            if (initialWalkable[kv.Key])
            {
                (int x, int y) pos = kv.Value;
                desiredCellCounts.TryGetValue(pos, out int c);
                desiredCellCounts[pos] = c + 1;
            }
        }
        
        // A cell wanted by two or more movers is denied to all of them. For example, two
        // formations both heading to (4,2) both stay put; neither one wins.
        foreach (var kv in targetLookup)
        {
            if (initialWalkable[kv.Key] && desiredCellCounts[kv.Value] > 1)
            {
                initialWalkable[kv.Key] = false;
                continue;
            }
        }

        // Block moves into cells held by objects that are not moving away
        bool blockedChanged = true;
        // Repeats until nothing changes, because denying one move can deny others in a chain. If A
        // moves into B's cell and B is denied, A is denied too, and a mover into A's cell is
        // denied on the next pass.
        while (blockedChanged)
        {
            blockedChanged = false;
            foreach (var (obj, tx, ty) in moves)
            {
                if (!initialWalkable[obj])
                    continue;

                // Only the first object found at the target cell is checked. A cell held by an
                // object that is not moving, or whose own move was denied, blocks the mover; an
                // object moving away lets it in, so two objects can swap cells.
                var other = roomObjects.FirstOrDefault(o => o.x == tx && o.y == ty);
                if (other != null)
                {
                    if (!targetLookup.ContainsKey(other) || !initialWalkable[other])
                    {
                        initialWalkable[obj] = false;
                        blockedChanged = true;
                    }
                }
            }
        }

        // Apply and fire collision hooks
        foreach (var kv in targetLookup)
        {
            // Moves are applied only after all checks, so the order of roomObjects does not decide
            // which mover wins.
            if (! initialWalkable[kv.Key])
                continue;
            MoveFieldObject(kv.Key, kv.Value.x, kv.Value.y);
            // After a formation moves, every other object now on its cell gets onFormationCollide,
            // with the formation wrapped as a RoomObjectLua.
            if (kv.Key.isFormation){ // fire hook for formations
                foreach (var o in roomObjects.ToList())
                {
                    if (o == kv.Key)
                        continue;
                    if (o.x == kv.Value.x && o.y == kv.Value.y)
                    {
                        StartCoroutine(LuaRoomObjectHooks.RunHookCoroutine(o, "onFormationCollide", new RoomObjectLua(kv.Key)));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the fog controller's room lookup first, then the nearest map rectangle, and returns -1
    /// when neither is available.
    /// </summary>
    private int GetRoomIndexForCell(Vector2Int cell)
    {
        if (FogOfWarController.Instance != null)
            return FogOfWarController.Instance.GetRoomIndex(cell);

        if (mapRooms != null && mapRooms.Count > 0)
            return GetRoomIndexFromMap(cell);

        return -1;
    }

    /// <summary>
    /// A tile on any collision tilemap blocks first. Then each object on the cell that is not in
    /// ignore blocks if its header blocks movement. Spikes block only when avoidSpikes is set and
    /// their isOn value reads as active; a spikes object with no isOn entry does not block.
    /// </summary>
    public bool IsCellWalkable(int x, int y, HashSet<RoomObjectInstance> ignore = null, bool avoidSpikes = false)
    {
        Vector3Int cell = new Vector3Int(x, y, 0);

        foreach (var tm in collisionTilemaps)
        {
            if (tm != null && tm.HasTile(cell))
            {
                return false;
            }
        }

        foreach (var obj in roomObjects)
        {
            if (obj.x == x && obj.y == y)
            {
                if (ignore != null && ignore.Contains(obj))
                    continue;
                if (obj.Header.BlocksMovement)
                    return false;
                if (avoidSpikes)
                {
                    if (obj.Header.Id == "spikes" || obj.Header.Id == "timed_spikes")
                    {
                        if (obj.Data.TryGetValue("isOn", out var state))
                        {
                            bool isActive = false;
                            // isOn is read from whatever type is stored: bools are used as they
                            // are, numbers count as on when non-zero, and anything else is on
                            // unless its text is "0" or "false" in any case.
                            if (state is bool b)
                                isActive = b;
                            else if (state is int i)
                                isActive = i != 0;
                            else if (state is long l)
                                isActive = l != 0;
                            else if (state is float f)
                                isActive = f != 0f;
                            else if (state is double d)
                                isActive = d != 0;
                            else
                                isActive = state != null && state.ToString() != "0" && state.ToString().ToLowerInvariant() != "false";

                            if (isActive)
                                return false;
                        }
                    }
                }
            }
        }
        return true;
    }

    private bool IsPlayerAtCell(int x, int y)
    {
        // Looks up the player and converts its world position through groundTilemap on every call;
        // with no player or no ground tilemap, the cell counts as free of the player.
        var player = FindObjectOfType<RoomPlayerController>();
        if (player == null || groundTilemap == null)
            return false;
            
        Vector3Int playerCell = groundTilemap.WorldToCell(player.transform.position);
        return playerCell.x == x && playerCell.y == y;
    }

    /// <summary>
    /// Tries the cell itself, then its neighbours, and returns the first that is walkable and,
    /// unless ignorePlayer is set, not under the player. On failure it returns false with the
    /// original cell; SpawnFieldObject does not check the result, so a failed search leaves the
    /// spawn at the requested cell.
    /// </summary>
    private bool TryFindOpenAdjacentCell(int x, int y, out int ox, out int oy, bool ignorePlayer = false)
    {
        // First check if the target cell itself is safe to spawn on
        if (IsCellWalkable(x, y) && (ignorePlayer || !IsPlayerAtCell(x, y)))
        {
            ox = x;
            oy = y;
            return true;
        }

        // Order matters: for a blocked (5,5) the search tries (6,5), (4,5), (5,6) and (5,4) before
        // any diagonal.
        var dirs = new[]
        {
            (dx: 1, dy: 0),
            (dx: -1, dy: 0),
            (dx: 0, dy: 1),
            (dx: 0, dy: -1),
            (dx: 1, dy: 1),
            (dx: 1, dy: -1),
            (dx: -1, dy: 1),
            (dx: -1, dy: -1)
        };

        foreach (var (dx, dy) in dirs)
        {
            int nx = x + dx;
            int ny = y + dy;
            if (IsCellWalkable(nx, ny) && (ignorePlayer || !IsPlayerAtCell(nx, ny)))
            {
                ox = nx;
                oy = ny;
                return true;
            }
        }

        ox = x;
        oy = y;
        return false;
    }
    
    /// <summary>
    /// Updates the instance's coordinates first. When the room index changes, it re-registers the
    /// actor with fog tracking under the new room, then moves the visual. spawnRoomIndex keeps the
    /// room the object spawned in.
    /// </summary>
    public void MoveFieldObject(RoomObjectInstance obj, int newX, int newY)
    {
        obj.x = newX;
        obj.y = newY;

        // Update roomIndex when object crosses into a new room
        if (FogOfWarController.Instance != null)
        {
            int newRoomIndex = FogOfWarController.Instance.GetRoomIndex(new Vector2Int(newX, newY));
            if (newRoomIndex != obj.roomIndex)
            {
                // Update visibility tracking - remove from old room, add to new room
                var actor = RoomView.Instance?.GetActorFor(obj);
                if (actor != null)
                {
                    FogOfWarController.Instance.UnregisterObject(actor);
                    FogOfWarController.Instance.RegisterObject(actor, newRoomIndex);
                }
                obj.roomIndex = newRoomIndex;
            }
        }

        RoomView.Instance.MoveActorTo(obj, newX, newY);
    }

    /// <summary>
    /// Empty override strings fall back to the formation's own sprite and movement. The formation
    /// is spawned through SpawnFieldObject as a "formation" field object, and then formationId and
    /// any exp or jp overrides are written into its Data.
    /// </summary>
    public RoomObjectInstance SpawnFormation(string formationId, int x, int y,
                                         string fieldSpriteOverride = "",
                                         string fieldMovementOverride = "",
                                         int? expOverride = null,
                                         int? jpOverride = null)
    {
        var formation = GameDatabase.Instance.GetFormation(formationId);
        if (formation == null)
        {
            // An unknown id logs every known formation id and returns null.
            var available = string.Join(", ", GameDatabase.Instance.FormationDb.All.Select(f => f.Id));
            Debug.LogError($"[FloorController] Formation '{formationId}' not found in database. Available formations: {available}");
            return null;
        }

        FieldObjectSpawnJson spawnData = new FieldObjectSpawnJson
        {
            fieldSprite = string.IsNullOrEmpty(fieldSpriteOverride) ? formation.Json.fieldSprite : fieldSpriteOverride,
            fieldObjectId = "formation",
            fieldMovement = string.IsNullOrEmpty(fieldMovementOverride) ? formation.Json.fieldMovement : fieldMovementOverride,
            x = x,
            y = y,
            data = new()
        };

        var obj = SpawnFieldObject(spawnData, isFormation: true);
        obj.Data["formationId"] = formationId;
        if (expOverride.HasValue)
            obj.Data["exp"] = expOverride.Value;
        if (jpOverride.HasValue)
            obj.Data["jp"] = jpOverride.Value;

        // Ensure roomIndex is set immediately so visibility filtering works correctly
        // on the first frame before OnPlayerStep is called.
        if (FogOfWarController.Instance != null)
        {
            int correctRoomIndex = FogOfWarController.Instance.GetRoomIndex(new Vector2Int(obj.x, obj.y));
            obj.roomIndex = correctRoomIndex;
        }

        return obj;
    }

    /// <summary>
    /// Relocation is triggered by a collision tile (unless ignoreTiles is set), a blocking object,
    /// or the player (unless ignorePlayer is set) on the requested cell. With relocateIfBlocked
    /// false, the object is placed on the requested cell regardless.
    /// </summary>
    public RoomObjectInstance SpawnFieldObject(FieldObjectSpawnJson objJson, bool isFormation = false, bool relocateIfBlocked = true)
    {
        int spawnX = objJson.x;
        int spawnY = objJson.y;
        Vector3Int requestedCell = new Vector3Int(objJson.x, objJson.y, 0);
        bool tileBlocks = collisionTilemaps.Any(tm => tm != null && tm.HasTile(requestedCell));
        bool objectBlocks = roomObjects.Any(o => o.x == objJson.x && o.y == objJson.y && o.Header.BlocksMovement);
        bool playerAtCell = !objJson.ignorePlayer && IsPlayerAtCell(objJson.x, objJson.y);

        if (relocateIfBlocked && ((tileBlocks && !objJson.ignoreTiles) || objectBlocks || playerAtCell))
        {
            TryFindOpenAdjacentCell(objJson.x, objJson.y, out spawnX, out spawnY, objJson.ignorePlayer);
        }

        // The chosen cell is written back into objJson, so the caller's spawn data is changed.
        objJson.x = spawnX;
        objJson.y = spawnY;

        // The room index comes from fog first, then the map rectangles, and otherwise stays -1.
        int spawnRoom = -1;
        if (FogOfWarController.Instance != null)
        {
            spawnRoom = FogOfWarController.Instance.GetRoomIndex(new Vector2Int(spawnX, spawnY));
        }
        else if (mapRooms != null && mapRooms.Count > 0)
        {
            spawnRoom = GetRoomIndexFromMap(new Vector2Int(spawnX, spawnY));
        }

        var obj = new RoomObjectInstance(objJson.fieldObjectId);
        // An unknown field object id returns null before anything is added to roomObjects or the
        // view.
        if (obj.Header == null)
        {
            Debug.LogError($"[FloorController] Field object '{objJson.fieldObjectId}' not found. Skipping spawn.");
            return null;
        }
        roomObjects.Add(obj);
        obj.roomIndex = spawnRoom;
        // spawnRoomIndex keeps the spawn room for AreAllEnemiesDeadInRoom even after the object
        // moves.
        obj.spawnRoomIndex = spawnRoom;
        obj.x = objJson.x;
        obj.y = objJson.y;

        // A formation spawning in a room means that room is no longer cleared
        if (isFormation && spawnRoom >= 0)
        {
            _clearedRooms.Remove(spawnRoom);
            // Also cancel any pending clear check
            if (_pendingRoomClear.TryGetValue(spawnRoom, out var pendingCoroutine))
            {
                StopCoroutine(pendingCoroutine);
                _pendingRoomClear.Remove(spawnRoom);
            }
        }

        // Spawn data is copied into Data and overwrites any existing keys.
        if (objJson.data != null)
        {
            foreach (var kvp in objJson.data)
            {
                obj.Data[kvp.Key] = kvp.Value;
            }
        }

        // A non-empty fieldSprite entry in Data replaces the spawn's sprite.
        if (obj.Data.TryGetValue("fieldSprite", out var dataSprite))
        {
            string spriteStr = Convert.ToString(dataSprite);
            if (!string.IsNullOrEmpty(spriteStr))
            {
                objJson.fieldSprite = spriteStr;
            }
        }

        // Recruits get a job. A jobId from the spawn data is kept; otherwise a random job not yet
        // used in this room is picked. The job id also serves as the sprite when no sprite was
        // given or the sprite equals the header's default icon.
        if (obj.Header?.Json?.id?.ToLowerInvariant() == "recruit")
        {
            // Recruit history is grouped by spawn room, including -1 when no room could be found.
            if (!_roomRecruitJobs.TryGetValue(spawnRoom, out var roomJobs))
            {
                roomJobs = new HashSet<string>();
                _roomRecruitJobs[spawnRoom] = roomJobs;
            }

            obj.Data.TryGetValue("jobId", out var jobIdObj);
            string jobId = Convert.ToString(jobIdObj);
            if (string.IsNullOrEmpty(jobId))
            {
                string randomJob = GetRandomRecruitJob(roomJobs);
                if (!string.IsNullOrEmpty(randomJob))
                {
                    jobId = randomJob;
                    obj.Data["jobId"] = randomJob;
                }
            }
            
            // Track this job's jobId for this room
            if (!string.IsNullOrEmpty(jobId))
            {
                roomJobs.Add(jobId.ToLowerInvariant());
            }

            string defaultIcon = obj.Header?.Json?.iconId;
            if (string.IsNullOrEmpty(objJson.fieldSprite) || objJson.fieldSprite == defaultIcon)
            {
                objJson.fieldSprite = jobId;
            }
        }

        // Sprite fallback order: the spawn or Data sprite, then the header's fieldSpriteId, then
        // its iconId.
        string spriteId = objJson.fieldSprite;
        if (string.IsNullOrEmpty(spriteId))
        {
            spriteId = obj.Header?.Json?.fieldSpriteId;
            if (string.IsNullOrEmpty(spriteId))
                spriteId = obj.Header?.Json?.iconId;
        }
        obj.spriteId = spriteId;
        obj.moverId = objJson.fieldMovement;
        obj.isFormation = isFormation;

        // The visual is created before fog registration because the actor to register is looked up
        // from RoomView just after.
        RoomView.Instance.CreateVisualForObject(obj);

        // Register with room-based visibility system using the actual room index
        if (FogOfWarController.Instance != null)
        {
            // Recalculate room index from the object's final cell
            int correctRoomIndex = FogOfWarController.Instance.GetRoomIndex(new Vector2Int(obj.x, obj.y));
            obj.roomIndex = correctRoomIndex;
            var actor = RoomView.Instance.GetActorFor(obj);
            if (actor != null)
            {
                FogOfWarController.Instance.RegisterObject(actor, correctRoomIndex);
            }
        }

        // onObjectLoad runs last, once the object is in roomObjects, positioned and known to the
        // view.
        StartCoroutine(LuaRoomObjectHooks.RunHookCoroutine(obj, "onObjectLoad"));
        return obj;
    }

    /// <summary>
    /// The actor is fetched before RoomView.RemoveObject and unregistered from fog after it.
    /// Removing a formation re-runs the clear checks, which may schedule room clears and the
    /// all-clear hooks.
    /// </summary>
    internal void RemoveObject(RoomObjectInstance source)
    {
        roomObjects.Remove(source);
        var actor = RoomView.Instance.GetActorFor(source);
        RoomView.Instance.RemoveObject(source);

        // Unregister from room-based visibility system
        if (FogOfWarController.Instance != null && actor != null)
        {
            FogOfWarController.Instance.UnregisterObject(actor);
        }

        if (source.Header?.Json?.id?.ToLowerInvariant() == "formation")
        {
            CheckAllEnemiesDead();
        }
    }

    public bool AreAllEnemiesDead()
    {
        // Any object whose header id is "formation" counts as a living enemy, anywhere on the
        // floor.
        return !roomObjects.Any(o => o.Header?.Json?.id?.ToLowerInvariant() == "formation");
    }

    public bool AreAllEnemiesDeadInRoom(int roomIndex)
    {
        // A formation counts for both its spawn room and its current room, so one that wandered
        // away still keeps its spawn room from clearing.
        return !roomObjects.Any(o =>
            o.Header?.Json?.id?.ToLowerInvariant() == "formation" &&
            (o.spawnRoomIndex == roomIndex || o.roomIndex == roomIndex));
    }

    private bool HasPendingBattles(int roomIndex)
    {
        var state = ExpeditionState.Instance;
        if (state == null)
            return false;

        // A room has pending battles when the expedition variable pending_battle_<room> is a
        // number above zero; any other type counts as none.
        string pendingKey = $"pending_battle_{roomIndex}";
        var pendingValue = state.GetExpeditionVars(pendingKey);
        return pendingValue.Type == DataType.Number && pendingValue.Number > 0;
    }

    public void CheckAllEnemiesDead()
    {
        // Determine room to confirm; fall back to player's current room (or 0) if FogOfWar is unavailable.
        List<int> roomsToCheck = new List<int>();
        if (FogOfWarController.Instance != null)
        {
            // With fog, every room index from 0 to RoomCount-1 is checked; otherwise only the
            // player's room, or room 0 when there is no player or ground tilemap.
            for (int r = 0; r < FogOfWarController.Instance.RoomCount; r++)
            {
                roomsToCheck.Add(r);
            }
        }
        else
        {
            var player = FindObjectOfType<RoomPlayerController>();
            if (player != null && groundTilemap != null)
            {
                var cell = groundTilemap.WorldToCell(player.transform.position);
                int roomIndex = mapRooms != null && mapRooms.Count > 0 ? GetRoomIndexFromMap(new Vector2Int(cell.x, cell.y)) : 0;
                roomsToCheck.Add(roomIndex);
            }
            else
            {
                roomsToCheck.Add(0);
            }
        }

        foreach (var roomIndex in roomsToCheck)
        {
            // Negative indexes, which mean no room, are skipped.
            if (roomIndex < 0) continue;

            // A room is scheduled only when it has no formations, has not been cleared, has no
            // pending battles and has no confirmation already running.
            if (AreAllEnemiesDeadInRoom(roomIndex) && !_clearedRooms.Contains(roomIndex) && !HasPendingBattles(roomIndex) && !_pendingRoomClear.ContainsKey(roomIndex))
            {
                // Schedule a confirmation check after a brief delay to allow
                // any in-progress recruit converts to complete before declaring cleared.
                _pendingRoomClear[roomIndex] = StartCoroutine(ConfirmRoomCleared(roomIndex));
            }
        }

        // Keep global all-clear behavior but base it on all enemies (not room-specific)
        if (AreAllEnemiesDead() && !_clearedFired)
        {
            // Set before the hooks start, so a removal made while the hooks run cannot fire them a
            // second time.
            _clearedFired = true;

            var ground = groundTilemap;
            // The ground tilemap's size is passed to the dispatcher hook, so groundTilemap must be
            // set by this point.
            int roomW = ground.size.x;
            int roomH = ground.size.y;

            StartCoroutine(LuaRoomObjectHooks.onAllEnemiesDead());

            StartCoroutine(LuaHookDispatcher.Run("onAllEnemiesDead", roomW, roomH));
        }
    }

    /// <summary>
    /// Waits half a second, then re-checks both conditions. Only if they still hold is the room
    /// marked cleared and both onRoomCleared hooks started. The pending entry is removed either
    /// way, so a later CheckAllEnemiesDead can schedule the room again.
    /// </summary>
    private System.Collections.IEnumerator ConfirmRoomCleared(int roomIndex)
    {
        yield return new WaitForSeconds(0.5f);
        
        // Re-check that room is still confirmed clear after delay
        if (AreAllEnemiesDeadInRoom(roomIndex) && !HasPendingBattles(roomIndex))
        {
            _clearedRooms.Add(roomIndex);
            StartCoroutine(LuaRoomObjectHooks.onRoomCleared(roomIndex));
            StartCoroutine(LuaHookDispatcher.Run("onRoomCleared", roomIndex));
        }
        
        _pendingRoomClear.Remove(roomIndex);
    }

    
    /// <summary>
    /// The battle room comes from the numeric expedition variable current_battle_room, or else from
    /// the fog room under the player. A pending clear for that room is stopped so the room is not
    /// declared cleared while the battle starts, and then the battle transition plays.
    /// </summary>
    public void StartEncounter(string formationId)
    {
        int battleRoomIndex = -1;
        var expeditionState = ExpeditionState.Instance;
        if (expeditionState != null)
        {
            var vars = expeditionState.GetExpeditionVars("current_battle_room");
            if (vars.Type == DataType.Number)
                battleRoomIndex = (int)vars.Number;
        }

        if (battleRoomIndex < 0 && FogOfWarController.Instance != null && groundTilemap != null)
        {
            var player = FindObjectOfType<RoomPlayerController>();
            if (player != null)
            {
                var cell = groundTilemap.WorldToCell(player.transform.position);
                battleRoomIndex = FogOfWarController.Instance.GetRoomIndex(new Vector2Int(cell.x, cell.y));
            }
        }

        if (battleRoomIndex >= 0 && _pendingRoomClear.TryGetValue(battleRoomIndex, out var pendingClear))
        {
            StopCoroutine(pendingClear);
            _pendingRoomClear.Remove(battleRoomIndex);
        }

        TransitionManager.Instance.PlayRandomBattleTransition(formationId);
    }

    public void EndEncounter()
    {
        GameFlowController.Instance.EndBattle();
    }

    public static void PlayFieldDamageFx()
    {
        if (ScreenFlashManager.Instance != null)
        {
            // A faint red flash at alpha 0.05.
            ScreenFlashManager.Instance.Flash(new Color(1f, 0f, 0f, 0.05f), -1f);
        }

        // Find pixelation effect if it exists
        var pixelate = UnityEngine.Object.FindObjectOfType<PixelateTransition>();
        if (pixelate != null && Instance != null)
        {
            // The coroutine is started on Instance because this method is static and cannot start
            // coroutines itself; without an Instance the pixelate effect is skipped.
            Instance.StartCoroutine(pixelate.PlayReverseWithDuration(0.1f));
        }
    }

    /// <summary>
    /// Returns the first rectangle that contains the cell. Otherwise it returns the rectangle with
    /// the smallest squared distance to its nearest edge cell, and ties keep the lower index. For a
    /// 5x5 room at (0,0) and cell (7,2), dx is 7-4=3 and dy is 0, giving 9.
    /// </summary>
    public int GetRoomIndexFromMap(Vector2Int cell)
    {
        if (mapRooms == null || mapRooms.Count == 0)
            return -1;

        int bestIndex = -1;
        int bestDist = int.MaxValue;

        for (int i = 0; i < mapRooms.Count; i++)
        {
            var r = mapRooms[i];
            var rect = new RectInt(r.x, r.y, r.width, r.height);

            if (rect.Contains(new Vector2Int(cell.x, cell.y)))
            {
                return i;
            }

            int dx = 0;
            if (cell.x < rect.xMin)
                dx = rect.xMin - cell.x;
            else if (cell.x > rect.xMax - 1)
                dx = cell.x - (rect.xMax - 1);

            int dy = 0;
            if (cell.y < rect.yMin)
                dy = rect.yMin - cell.y;
            else if (cell.y > rect.yMax - 1)
                dy = cell.y - (rect.yMax - 1);

            int dist = dx * dx + dy * dy;
            if (dist < bestDist)
            {
                bestDist = dist;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Prefers jobs that are neither globally unlocked nor held non-temporarily by any party
    /// member; if every job is unlocked, all jobs are eligible. Jobs in exclude are then removed,
    /// and an empty result falls back to all jobs. For example, with 5 jobs and 2 unlocked there
    /// are 3 candidates; if the room already has all 3, the pick comes from all 5.
    /// </summary>
    private static string GetRandomRecruitJob(HashSet<string> exclude = null)
    {
        var jobs = new List<JobJson>(GameDatabase.Instance.GetAll<JobJson>());
        // With no jobs in the database, an empty string is returned and the recruit gets no job.
        if (jobs.Count == 0)
            return string.Empty;

        var unlocked = new HashSet<string>();
        foreach (var u in ExpeditionState.Instance.GloballyUnlockedJobs)
            unlocked.Add(u.ToLowerInvariant());

        var party = ExpeditionState.Instance?.party;
        if (party != null)
        {
            foreach (var member in party.PartyMembers)
            {
                if (member.currentJob != null && !member.currentJob.isTemporary)
                    unlocked.Add(member.currentJob.jobId.ToLowerInvariant());
                foreach (var job in member.AvailableJobs)
                {
                    if (!job.isTemporary && !string.IsNullOrEmpty(job.jobId))
                        unlocked.Add(job.jobId.ToLowerInvariant());
                }
            }
        }

        var candidates = jobs
            .Where(j => !unlocked.Contains(j.id.ToLowerInvariant()))
            .ToList();

        var pool = candidates.Count > 0 ? candidates : jobs;

        // Exclude jobs already used by other recruits in this room
        if (exclude != null && exclude.Count > 0)
        {
            pool = pool.Where(j => !exclude.Contains(j.id.ToLowerInvariant())).ToList();
        }

        // If all jobs are used, reset and use all jobs again
        if (pool.Count == 0)
        {
            pool = jobs;
        }

        // The draw comes from the Job stream of ExpeditionRNG.
        int index = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, pool.Count);
        return pool[index].id;
    }

    /// <summary>
    /// Each member loses overSteps percent of final max HP, so 3 steps over with 200 max HP costs 6
    /// HP. With non-lethal field damage on, a living member who would drop to zero or below is left
    /// at 1; otherwise HP is floored at 0.
    /// </summary>
    private void ApplyStepDamage(int overSteps)
    {
        var party = ExpeditionState.Instance?.party;
        if (party == null)
            return;

        PlayFieldDamageFx();

        bool nonLethal = MasterSettings.Instance?.gameplayOptions?.nonLethalFieldDamage ?? false;

        foreach (var member in party.PartyMembers)
        {
            float damage = member.GetFinalStat("maxhp") * overSteps / 100f;
            float newHp = member.CurrHP - damage;
            if (nonLethal && member.CurrHP > 0f && newHp <= 0f)
            {
                newHp = 1f;
            }
            member.CurrHP = Mathf.Max(0f, newHp);
        }
    }
}
