/*
 * Builds the playable field inside the shared Field scene from whichever room source
 * ExpeditionState holds: a procedurally generated map, an editor map name, or a database room
 * whose tilemap is read from the same JSON folder. Awake registers the singleton and starts
 * Initialize, which steps InitializeCore through its own stack of enumerators so that a thrown
 * exception becomes a recorded failure. Each source builds tilemap layers under the grid, places
 * the player, copies the layer references into FloorController and spawns field objects, and then
 * a Lua floor-start hook runs. The editor path also registers spawn-marker overrides before
 * SpawnPlayer consumes them, clears door sockets and sets up fog of war.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;

/// <summary>
/// Loads the single shared "Field" scene and builds room content inside it.
/// </summary>
public class FieldSceneLoader : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to reach Awake; a later duplicate destroys its own GameObject.
    /// </summary>
    public static FieldSceneLoader Instance { get; private set; }
    
    /// <summary>
    /// Scene references assigned in the Inspector. gridContainer is the parent of every built
    /// tilemap layer, and player is the object that SpawnPlayer moves.
    /// </summary>
    [Header("Map Loader")]
    [SerializeField] Grid gridContainer;
    [SerializeField] GameObject fieldObjPrefab;
    [SerializeField] GameObject player;
    [SerializeField] Transform fieldObjContainer;

    /// <summary>
    /// Toggled by HideField and ShowField to hide or show the whole field at once.
    /// </summary>
    [Header("Field Root")]
    [Tooltip("Root GameObject containing all field scene elements")]
    [SerializeField] GameObject fieldRoot;

    /// <summary>
    /// Primary layers: the first tilemap of each role found during a load, or an empty one created
    /// as a fallback. Other components read these for cell coordinates and collision.
    /// </summary>
    Tilemap groundTilemap;
    Tilemap collisionTilemap;
    Tilemap overheadTilemap;
    Tilemap objectTilemap;
    /// <summary>True once the floor has finished loading and is ready to display.</summary>
    public bool IsReady { get; private set; }
    /// <summary>True once the initialization coroutine has finished, regardless of success/failure.</summary>
    public bool InitializationCompleted { get; private set; }
    /// <summary>True when initialization failed and the field should route back safely.</summary>
    public bool InitializationFailed { get; private set; }
    /// <summary>Human-readable failure reason for diagnostics.</summary>
    public string InitializationFailureReason { get; private set; }

    /// <summary>
    /// Every tilemap of each role, in load order. Copies of these lists are handed to
    /// FloorController and the player's components, so later changes here do not reach them.
    /// </summary>
    readonly List<Tilemap> groundTilemaps = new List<Tilemap>();
    readonly List<Tilemap> collisionTilemaps = new List<Tilemap>();
    readonly List<Tilemap> overheadTilemaps = new List<Tilemap>();
    readonly List<Tilemap> objectTilemaps = new List<Tilemap>();

    /// <summary>
    /// First sliced tileset of the last editor-map load. It is null when no tileset was listed or
    /// the first one failed to load.
    /// </summary>
    Sprite[] loadedTiles;

    /// <summary>Primary visual tilemap (for cell coordinate reference).</summary>
    public Tilemap GroundTilemap => groundTilemap;
    /// <summary>Primary collision tilemap.</summary>
    public Tilemap CollisionTilemap => collisionTilemap;
    /// <summary>Primary overhead tilemap.</summary>
    public Tilemap OverheadTilemap => overheadTilemap;
    /// <summary>Object tilemap containing door/entity cells.</summary>
    public Tilemap ObjectTilemap => objectTilemap;
    /// <summary>All visual tilemap layers.</summary>
    public IReadOnlyList<Tilemap> GroundTilemaps => groundTilemaps;
    /// <summary>All collision tilemap layers.</summary>
    public IReadOnlyList<Tilemap> CollisionTilemaps => collisionTilemaps;
    /// <summary>All overhead tilemap layers.</summary>
    public IReadOnlyList<Tilemap> OverheadTilemaps => overheadTilemaps;
    /// <summary>All object tilemap layers.</summary>
    public IReadOnlyList<Tilemap> ObjectTilemaps => objectTilemaps;

    // ------------------------------------------------------------------
    // Static helpers
    // ------------------------------------------------------------------

    public static void LoadField()
    {
        // Blocking load that replaces all open scenes with the Field scene; the new instance's
        // Awake then starts initialization.
        SceneManager.LoadScene("Field");
    }

    /// <summary>
    /// Coroutine wrapper that finishes once the Field scene has loaded and activated, so a caller
    /// can yield on it.
    /// </summary>
    public static IEnumerator LoadFieldAsync()
    {
        var op = SceneManager.LoadSceneAsync("Field");
        while (!op.isDone)
            yield return null;
    }

    /// <summary>
    /// Starts loading without activating. Unity holds progress at 0.9 until the caller sets
    /// allowSceneActivation to true on the returned operation, which lets a transition finish
    /// before the field appears.
    /// </summary>
    public static AsyncOperation BeginLoadField()
    {
        var op = SceneManager.LoadSceneAsync("Field");
        op.allowSceneActivation = false;
        return op;
    }

    /// <summary>
    /// Keeps one loader alive. A duplicate returns before starting initialization, so only the
    /// registered instance builds the room.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this.gameObject);
            return;
        }

        Instance = this;
        StartCoroutine(Initialize());
    }

    /// <summary>
    /// Runs InitializeCore with its own stack of nested enumerators instead of yielding it
    /// directly, because the try/catch that captures exceptions cannot wrap a yield return. The
    /// flags are reset first, so a caller polling InitializationCompleted sees only the outcome of
    /// this run.
    /// </summary>
    IEnumerator Initialize()
    {
        IsReady = false;
        InitializationCompleted = false;
        InitializationFailed = false;
        InitializationFailureReason = null;

        // The top of the stack is the innermost routine currently running; the routine below it
        // resumes when that one finishes.
        var routines = new Stack<IEnumerator>();
        routines.Push(InitializeCore());
        // Remembers the routine pushed in the previous step. This tells a routine that finishes
        // straight away apart from one that has already yielded at least once.
        IEnumerator pushed = null;
        while (routines.Count > 0)
        {
            object current;
            try
            {
                // MoveNext and Current are called inside try/catch because C# forbids yield return
                // inside a try that has a catch. An exception thrown by InitializeCore or a nested
                // routine it yields ends the loop and becomes a recorded failure instead of
                // silently stopping the coroutine.
                if (!routines.Peek().MoveNext())
                {
                    // As in the coroutine runner, a nested routine that ends without ever yielding
                    // hands its parent on a frame later.
                    if (!ReferenceEquals(routines.Pop(), pushed)) continue;
                    current = null;
                }
                else
                    current = routines.Peek().Current;
            }
            catch (Exception ex)
            {
                // The failure reason carries only the exception message. The loop stops, and any
                // routines still on the stack are abandoned.
                MarkInitializationFailed($"Unhandled field initialization error: {ex.Message}");
                break;
            }

            // Waits such as WaitUntil are IEnumerators too; they go to the runner like any yield.
            if (current is IEnumerator nested && !(nested is CustomYieldInstruction))
            {
                // Nested enumerators are stepped here rather than handed to Unity, so their
                // exceptions are caught too; CustomYieldInstruction values are left out of the
                // stack and go to Unity instead.
                routines.Push(nested);
                pushed = nested;
                continue;
            }

            // Any other value, such as null, WaitForSeconds or an AsyncOperation, goes straight to
            // Unity. The same stack resumes the next time the outer coroutine is stepped.
            pushed = null;
            yield return current;
        }

        // Ready simply mirrors the absence of a recorded failure. InitializationCompleted is set
        // last, so a poller that sees it true can already read IsReady and
        // InitializationFailureReason.
        IsReady = !InitializationFailed;
        if (!IsReady && !InitializationFailed)
            MarkInitializationFailed("Field initialization exited without reaching ready state.");

        InitializationCompleted = true;
    }

    IEnumerator InitializeCore()
    {
        // Clears leftover room views from a previous room so that the spawns below start from an
        // empty set.
        RoomView.Instance?.Clear();
        // Old room objects survive the scene transition. Clear them so SpawnFieldObject
        // creates fresh actors.
        if (FloorController.Instance != null)
        {
            FloorController.Instance.roomObjects.Clear();
            FloorController.Instance.ResetRecruitJobs();
        }
        

        var state = ExpeditionState.Instance;
        // Each early exit records a failure and ends the routine before any layer is built, so
        // IsReady stays false.
        if (state == null)
        {
            MarkInitializationFailed("ExpeditionState was null.");
            yield break;
        }

        // Verify we actually have a party and a room to load.
        if (state.party == null || (state.generatedMap == null && string.IsNullOrEmpty(state.currentRoom) && string.IsNullOrEmpty(state.customEditorMap)))
        {
            // A party is required, plus at least one room source: a generated map, an editor map
            // name or a database room id.
            MarkInitializationFailed("ExpeditionState missing party or room.");
            yield break;
        }
       
        // Sources are tried in a fixed order: a generated map wins over an editor map name, which
        // wins over a database room id.
        if (state.generatedMap != null)
        {
            // Layers are built synchronously before the player is placed, because SpawnPlayer
            // reads the ground layer's bounds and hands the collision and overhead layers to the
            // player's components.
            LoadGeneratedMap(state.generatedMap);
            SpawnPlayer(player);

            // FloorController receives list copies, so it keeps its own snapshot of the layers
            // built for this floor.
            FloorController.Instance.groundTilemap = groundTilemap;
            FloorController.Instance.collisionTilemap = collisionTilemap;
            FloorController.Instance.overheadTilemap = overheadTilemap;
            FloorController.Instance.groundTilemaps = new List<Tilemap>(groundTilemaps);
            FloorController.Instance.collisionTilemaps = new List<Tilemap>(collisionTilemaps);
            FloorController.Instance.overheadTilemaps = new List<Tilemap>(overheadTilemaps);

            FloorController.Instance.groundTilemaps = new List<Tilemap>(groundTilemaps);
            FloorController.Instance.collisionTilemaps = new List<Tilemap>(collisionTilemaps);
            FloorController.Instance.overheadTilemaps = new List<Tilemap>(overheadTilemaps);

            FloorController.Instance.groundTilemaps = new List<Tilemap>(groundTilemaps);
            FloorController.Instance.collisionTilemaps = new List<Tilemap>(collisionTilemaps);
            FloorController.Instance.overheadTilemaps = new List<Tilemap>(overheadTilemaps);

            // Objects on the current room's entry cell or on the next exit point are dropped so
            // that nothing spawns on a doorway. Example: currentRoomIndex 5 with 3 entry points
            // clamps to 2; the exit is exitPoints[3] if it exists, otherwise the entry cell
            // itself.
            var floor = ExpeditionState.Instance.currentFloor;
            var entities = new List<FieldObjectSpawnJson>(state.generatedMap.objects);
            if (floor != null && floor.entryPoints.Count > 0)
            {
                int idx = Mathf.Clamp(floor.currentRoomIndex, 0, floor.entryPoints.Count - 1);
                var entry = floor.entryPoints[idx];
                var exit = idx + 1 < floor.exitPoints.Count ? floor.exitPoints[idx + 1] : entry;
                entities.RemoveAll(o => (o.x == entry.x && o.y == entry.y) || (o.x == exit.x && o.y == exit.y));
            }
            // Each remaining generated object is spawned through FloorController.
            foreach (var obj in entities)
                FloorController.Instance.SpawnFieldObject(obj);
        }
        else if (!string.IsNullOrEmpty(state.customEditorMap))
        {
            // Load room from editor JSON (multi-floor dungeon mode or direct preview)
            yield return LoadEditorMapAsync(state.customEditorMap);
            // Runs after the editor map has finished, so the spawn-marker override it registered
            // is consumed here as the player's start cell. The editor loader already wires all
            // four layers and spawns its own objects, so this branch only reassigns the primary
            // layers.
            SpawnPlayer(player);

            FloorController.Instance.groundTilemap = groundTilemap;
            FloorController.Instance.collisionTilemap = collisionTilemap;
            FloorController.Instance.overheadTilemap = overheadTilemap;
        }
        else
        {
            // Database rooms are looked up by id. An unknown id fails initialization instead of
            // loading an empty field.
            var roomDef = GameDatabase.Instance.GetRoom(state.currentRoom);
            if (roomDef == null)
            {
                MarkInitializationFailed($"Room '{state.currentRoom}' not found in database.");
                yield break;
            }

            // A room may point at a shared tilemap file through tileMapId; otherwise the file
            // named after the room id is used.
            string tilemapSource = !string.IsNullOrEmpty(roomDef.Json.tileMapId)
                ? roomDef.Json.tileMapId
                : roomDef.Id;
            // The editor loader also spawns the objects placed on the map's object layers. The
            // room definition's own roomObjects are spawned on top of those below.
            yield return LoadTilemapAsync(tilemapSource);
            SpawnPlayer(player);

            FloorController.Instance.groundTilemap = groundTilemap;
            FloorController.Instance.collisionTilemap = collisionTilemap;
            FloorController.Instance.overheadTilemap = overheadTilemap;

            // Skip room objects placed on the current room's entry and exit tiles.
            var roomObjects = new List<FieldObjectSpawnJson>(roomDef.Json.roomObjects ?? new List<FieldObjectSpawnJson>());
            // Filtering applies only when the current room is one of the floor's rooms. It uses
            // the same pairing of an entry with the next exit as the generated branch.
            var stitchedFloor = ExpeditionState.Instance.currentFloor;
            if (stitchedFloor != null
                && ((!string.IsNullOrEmpty(state.currentRoom) && stitchedFloor.roomIds != null && stitchedFloor.roomIds.Contains(state.currentRoom))
                    || string.Equals(state.customEditorMap, "_stitched_floor"))
                && stitchedFloor.entryPoints.Count > 0)
            {
                int idx = Mathf.Clamp(stitchedFloor.currentRoomIndex, 0, stitchedFloor.entryPoints.Count - 1);
                var entry = stitchedFloor.entryPoints[idx];
                var exit = idx + 1 < stitchedFloor.exitPoints.Count ? stitchedFloor.exitPoints[idx + 1] : entry;
                roomObjects.RemoveAll(o => (o.x == entry.x && o.y == entry.y) || (o.x == exit.x && o.y == exit.y));
            }

            // A null roomObjects list was replaced by an empty one above, so a room without
            // objects spawns nothing here.
            foreach (var obj in roomObjects)
            {
                FloorController.Instance.SpawnFieldObject(obj);
            }
        }

        // Floor-start hook — fires after geometry + objects are loaded.
        int mapW = groundTilemap.size.x;
        // The hook receives the floor number and the size of the ground layer's cell bounds. It
        // runs after all geometry and objects exist, and yielding its result hands it to the
        // runner in Initialize.
        int mapH = groundTilemap.size.y;
        yield return LuaHookDispatcher.Run("onFloorStart", ExpeditionState.Instance.currentFloorNumber, mapW, mapH);
    }

    /// <summary>
    /// Sets the failure flag and reason and logs an error; a later call overwrites the reason. It
    /// stops nothing by itself, so callers yield break or break right after it.
    /// </summary>
    void MarkInitializationFailed(string reason)
    {
        InitializationFailed = true;
        InitializationFailureReason = reason;
        Debug.LogError($"[FieldSceneLoader] {reason}");
    }

    /// <summary>
    /// Loads the Battle scene additively without activating it and waits until progress reaches
    /// 0.9, where Unity holds a load whose activation is disallowed. It then asks for the scene to
    /// be unloaded.
    /// </summary>
    IEnumerator PreloadBattle()
    {
        var preload = SceneManager.LoadSceneAsync("Battle", LoadSceneMode.Additive);
        preload.allowSceneActivation = false;
        while (preload.progress < 0.9f)
            yield return null;
        SceneManager.UnloadSceneAsync("Battle");
    }

    /// <summary>
    /// Database rooms and editor maps share one file format, so a tilemap id is simply forwarded as
    /// the editor map name. A null id is turned into an empty string first.
    /// </summary>
    IEnumerator LoadTilemapAsync(string mapId)
    {
        if (string.IsNullOrEmpty(mapId))
            mapId = string.Empty;

        yield return LoadEditorMapAsync(mapId);
    }

    /// <summary>
    /// Builds Unity Tilemap objects from a procedurally generated map layout.
    /// Only needed when not loading from a hand-authored editor JSON.
    /// </summary>
    void LoadGeneratedMap(SimpleMapGenerator.GeneratedMap gen)
    {
        // Destroy any leftover tilemaps from a previous floor
        if (gridContainer != null)
        {
            // Destroy is deferred to the end of the frame, so the old layers still exist briefly
            // alongside the new ones created below.
            foreach (Transform child in gridContainer.transform)
                Destroy(child.gameObject);
        }

        // Visual layer — sits under overlays
        var visualGo = new GameObject("Visual");
        visualGo.transform.SetParent(gridContainer.transform, false);
        groundTilemap = visualGo.AddComponent<Tilemap>();
        var visualRenderer = visualGo.AddComponent<TilemapRenderer>();
        visualRenderer.sortingLayerName = "Default";
        visualRenderer.sortingOrder = 0;
        // The generated path creates exactly three layers. It overwrites the primary fields
        // directly and resets each role list to hold only that single tilemap.
        groundTilemaps.Clear();
        groundTilemaps.Add(groundTilemap);

        // Collision layer
        var collisionGo = new GameObject("Collision");
        collisionGo.transform.SetParent(gridContainer.transform, false);
        // The collision layer gets no renderer, so it holds blocking cells but draws nothing.
        collisionTilemap = collisionGo.AddComponent<Tilemap>();
        collisionTilemaps.Clear();
        collisionTilemaps.Add(collisionTilemap);

        // Overhead layer — drawn above the player (higher sorting order)
        var overheadGo = new GameObject("Overhead");
        overheadGo.transform.SetParent(gridContainer.transform, false);
        overheadTilemap = overheadGo.AddComponent<Tilemap>();
        var overheadRenderer = overheadGo.AddComponent<TilemapRenderer>();
        overheadRenderer.sortingLayerName = "Default";
        overheadRenderer.sortingOrder = 1;
        overheadTilemaps.Clear();
        overheadTilemaps.Add(overheadTilemap);

        // Both tilemaps are filled from the same generated layout: visual tiles go to the ground
        // layer and blocking cells to the collision layer.
        SimpleMapGenerator.BuildTilemap(gen, groundTilemap);
        SimpleMapGenerator.BuildCollisionTilemap(gen, collisionTilemap);

        // Store the whole generated map as a single room
        if (FloorController.Instance != null)
        {
            // The whole map becomes one room whose rectangle is the ground layer's cell bounds.
            // For example, cells spanning x -4..11 and y 0..7 give a room at (-4,0) sized 16 by 8.
            BoundsInt bounds = groundTilemap.cellBounds;
            FloorController.Instance.mapRooms = new List<MapFile.RoomRect>
            {
                new MapFile.RoomRect
                {
                    x = bounds.xMin, y = bounds.yMin,
                    width = bounds.size.x, height = bounds.size.y
                }
            };
        }

        // Center the grid on the visual tilemap's world bounds.
        if (gridContainer != null)
        {
            // Offsetting the grid by the negated local center places the middle of the ground
            // layer at the world origin, assuming the grid is unscaled and unrotated.
            gridContainer.transform.position = -groundTilemap.localBounds.center;
        }

        // A floor's stepLimit overrides the size-based default, which is used only outside a
        // dungeon floor.
        int stepCount = LuaEnvironment.GetDefaultRoomStepCount(gen.width, gen.height);
        StepCounterUI.SetAllMaxSteps(
            ExpeditionState.Instance.currentFloor != null
                ? ExpeditionState.Instance.currentFloor.stepLimit
                : stepCount);
    }

    /// <summary>
    /// Loads a tilemap from StreamingAssets/Data/Rooms/{mapName}.json (room editor format).
    /// Empty tileset entries are skipped; each layer becomes its own tilemap.
    /// Object layer tiles carry an object id and data for doors/exits/items.
    /// </summary>
    IEnumerator LoadEditorMapAsync(string mapName)
    {
        // Reads Data/Rooms/<name>.json under StreamingAssets with direct file IO. A missing file
        // is logged, and the routine ends without building layers or spawning objects.
        string path = Path.Combine(Application.streamingAssetsPath, "Data", "Rooms", $"{mapName}.json");
        if (!File.Exists(path))
        {
            Debug.LogError($"[FieldSceneLoader] Map file not found: {path}");
            yield break;
        }

        string json = File.ReadAllText(path);
        // Parsed with JsonUtility into MapFile; a null result ends the routine with nothing built.
        var map = JsonUtility.FromJson<MapFile>(json);
        if (map == null) yield break;
        var context = new MapLoadContext { map = map };
        if (FloorController.Instance != null)
            FloorController.Instance.mapRooms = new List<MapFile.RoomRect>(map.rooms);

        // Load one tileset per index in tilesetPaths; fall back to legacy tilesetPath
        loadedTiles = null;
        // A tile's tileset field indexes this list. A map without tilesetPaths falls back to its
        // single tilesetPath at index 0.
        var tilesetPaths = (map.tilesetPaths != null && map.tilesetPaths.Count > 0)
            ? map.tilesetPaths
            : new List<string> { map.tilesetPath };

        var loadedTilesets = new List<Sprite[]>();
        foreach (var tp in tilesetPaths)
        {
            // Empty and missing entries still add a null slot so that later tilesets keep their
            // index; tiles that point at a null slot draw nothing.
            if (string.IsNullOrEmpty(tp))
            {
                loadedTilesets.Add(null);
                continue;
            }
            string spritePath = Path.Combine(Application.streamingAssetsPath, "Sprites", "Tileset", tp);
            if (File.Exists(spritePath))
            {
                var tex = LoadTexture(spritePath);
                string baseName = Path.GetFileNameWithoutExtension(spritePath);
                // Tile height is passed as the slice height but tile width as pixels per unit, so
                // one tile is exactly one world unit wide.
                loadedTilesets.Add(SliceSpriteSheet(tex, map.tileWidth, map.tileHeight, map.tileWidth, baseName).ToArray());
            }
            else
            {
                Debug.LogWarning($"[FieldSceneLoader] Tileset not found: {spritePath}");
                loadedTilesets.Add(null);
            }
        }

        // Keep loadedTiles pointing at first tileset for any callers that reference it
        if (loadedTilesets.Count > 0)
            loadedTiles = loadedTilesets[0];

        // Destroy any leftover tilemaps from a previous floor/room
        if (gridContainer != null)
        {
            // Old layers are removed only after the tilesets have loaded and before the new layers
            // are created.
            foreach (Transform child in gridContainer.transform)
                Destroy(child.gameObject);
        }

        // Clear tile-object spawns from any previous load
        context.objectSpawns = new List<FieldObjectSpawnJson>();

        // Track explicit player start positions per room as we build tilemaps.
        var roomEntryOverrides = new Dictionary<int, Vector2Int>();

        // Each created renderer gets the next order in layer order. Ground, object and overhead
        // layers are renumbered later by ApplySortingOrders.
        int sortOrder = 0;
        // The ground, collision and overhead lists are emptied, but the primary fields are kept.
        // The first layer of a role becomes primary only while its field is still null.
        groundTilemaps.Clear();
        collisionTilemaps.Clear();
        overheadTilemaps.Clear();
        Tilemap fogTilemap = null;

        // Track per-room object actors for FogOfWarController visibility.
        Dictionary<int, List<RoomObjectActor>> fogRoomObjects = new Dictionary<int, List<RoomObjectActor>>();

        // A layer's role comes from its lowercased name: names starting with object, the name
        // visual or names starting with ground, names starting with collision, and names starting
        // with overhead. Any other layer is drawn but given no role.
        foreach (var layerData in map.layers)
        {
            string lname = layerData.name.ToLowerInvariant();

            if (lname.StartsWith("object"))
            {
                // Object / entity layer — sits above ground/collision, below overhead.
                // Render its tiles AND register spawns.
                var goObj = new GameObject(layerData.name);
                goObj.transform.SetParent(gridContainer.transform, false);
                var objTilemap = goObj.AddComponent<Tilemap>();

                var rendererObj = goObj.AddComponent<TilemapRenderer>();
                rendererObj.sortingLayerName = "Default";
                rendererObj.sortingOrder = sortOrder++;

                foreach (var t in layerData.tiles)
                {
                    // A spawn marker is neither drawn nor spawned. It records a player start for
                    // the room that contains it, or the nearest room, and a later marker in the
                    // same room replaces an earlier one.
                    if (!string.IsNullOrEmpty(t.objectId) && string.Equals(t.objectId, "spawn", StringComparison.OrdinalIgnoreCase))
                    {
                        int idx = FindRoomIndexForPoint(new Vector2Int(t.x, t.y), ref context);
                        roomEntryOverrides[idx] = new Vector2Int(t.x, t.y);
                        continue;
                    }

                    if (!string.IsNullOrEmpty(t.objectId))
                    {
                        // The sprite falls back from fieldSpriteId to iconId to the object id
                        // whenever the earlier value is null. An object id missing from the
                        // database still spawns, using its id as the sprite and ignoreTiles false.
                        var fieldObject = GameDatabase.Instance.GetFieldObject(t.objectId)?.Json;
                        var spawn = new FieldObjectSpawnJson
                        {
                            x = t.x,
                            y = t.y,
                            fieldObjectId = t.objectId,
                            fieldSprite = fieldObject?.fieldSpriteId ?? fieldObject?.iconId ?? t.objectId,
                            fieldMovement = "",
                            ignoreTiles = GameDatabase.Instance.GetFieldObject(t.objectId)?.IgnoreTiles ?? false,
                        };
                        // Per-tile data is a JSON object string, decoded with Newtonsoft into a
                        // dictionary that travels with the spawn.
                        if (!string.IsNullOrEmpty(t.data))
                            spawn.data = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(t.data);
                        context.objectSpawns.Add(spawn);
                    }
                    else
                    {
                        // Plain tile — render its sprite from the referenced tileset
                        if (t.tileset >= 0 && t.tileset < loadedTilesets.Count)
                        {
                            // On object layers, an out-of-range tileset or sprite index leaves the
                            // cell empty.
                            var sheet = loadedTilesets[t.tileset];
                            if (sheet != null && t.index >= 0 && t.index < sheet.Length)
                            {
                                var tile = ScriptableObject.CreateInstance<Tile>();
                                tile.sprite = sheet[t.index];
                                objTilemap.SetTile(new Vector3Int(t.x, t.y, 0), tile);
                            }
                        }
                    }
                }

                // The first object layer becomes the primary layer used for door and entity cells;
                // every object layer is still kept in objectTilemaps.
                if (objectTilemap == null)
                    objectTilemap = objTilemap;
                objectTilemaps.Add(objTilemap);
            }
            else
            {
                var go = new GameObject(layerData.name);
                go.transform.SetParent(gridContainer.transform, false);
                var tilemap = go.AddComponent<Tilemap>();

                var renderer = go.AddComponent<TilemapRenderer>();
                renderer.sortingLayerName = "Default";
                renderer.sortingOrder = sortOrder++;

                foreach (var t in layerData.tiles)
                {
                    // Unlike object layers, these layers place a Tile on every listed cell even
                    // when its sprite cannot be resolved, so the cell is occupied but draws
                    // nothing. This matters on collision layers, where ClearObjectSocket removes a
                    // tile to open a cell.
                    var tile = ScriptableObject.CreateInstance<Tile>();
                    if (t.tileset >= 0 && t.tileset < loadedTilesets.Count)
                    {
                        var sheet = loadedTilesets[t.tileset];
                        if (sheet != null && t.index >= 0 && t.index < sheet.Length)
                            tile.sprite = sheet[t.index];
                    }
                    tilemap.SetTile(new Vector3Int(t.x, t.y, 0), tile);
                }

                // A layer named exactly visual and any name starting with ground both count as
                // ground.
                if (lname == "visual" || lname.StartsWith("ground"))
                {
                    if (groundTilemap == null)
                        groundTilemap = tilemap;
                    groundTilemaps.Add(tilemap);
                }
                else if (lname.StartsWith("collision"))
                {
                    if (collisionTilemap == null)
                        collisionTilemap = tilemap;
                    collisionTilemaps.Add(tilemap);
                }
                else if (lname.StartsWith("overhead"))
                {
                    if (overheadTilemap == null)
                        overheadTilemap = tilemap;
                    overheadTilemaps.Add(tilemap);
                }
                // Unknown layer names: rendered but not registered with any special role
            }
        }


        // Build fog overlay tilemap regardless of layer contents.
        var goFog = new GameObject("FogOverlay");
        // The fog overlay is always created with order 1000, above every layer. It belongs to no
        // role list, so ApplySortingOrders leaves its order alone.
        goFog.transform.SetParent(gridContainer.transform, false);
        fogTilemap = goFog.AddComponent<Tilemap>();
        var fogRenderer = goFog.AddComponent<TilemapRenderer>();
        fogRenderer.sortingLayerName = "Default";
        fogRenderer.sortingOrder = 1000;

        // Ensure at least an empty Visual tilemap so FogOfWarController.Initialize can read bounds.
        if (groundTilemap == null)
        {
            // A fallback ground layer keeps later code that reads groundTilemap bounds working
            // when the map has no visual layer.
            var goVisual = new GameObject("Visual");
            goVisual.transform.SetParent(gridContainer.transform, false);
            groundTilemap = goVisual.AddComponent<Tilemap>();
            var rendVisual = goVisual.AddComponent<TilemapRenderer>();
            rendVisual.sortingLayerName = "Default";
            rendVisual.sortingOrder = sortOrder++;
            Debug.LogWarning("[FieldSceneLoader] No 'Visual' layer found; created empty tilemap.");
            groundTilemaps.Add(groundTilemap);
        }

        if (collisionTilemap == null)
        {
            // A fallback collision layer gets no renderer, matching the generated path.
            var goCollision = new GameObject("Collision");
            goCollision.transform.SetParent(gridContainer.transform, false);
            collisionTilemap = goCollision.AddComponent<Tilemap>();
            collisionTilemaps.Add(collisionTilemap);
            Debug.LogWarning("[FieldSceneLoader] No 'Collision' layers found; created empty tilemap.");
        }

        if (overheadTilemap == null)
        {
            var goOverhead = new GameObject("Overhead");
            goOverhead.transform.SetParent(gridContainer.transform, false);
            overheadTilemap = goOverhead.AddComponent<Tilemap>();
            var rendOverhead = goOverhead.AddComponent<TilemapRenderer>();
            rendOverhead.sortingLayerName = "Default";
            rendOverhead.sortingOrder = sortOrder++;
            Debug.LogWarning("[FieldSceneLoader] No 'Overhead' layer found; created empty tilemap.");
            overheadTilemaps.Add(overheadTilemap);
        }


        // Object tilemap is authoritative for door/entity placement. If missing, create an empty one.
        if (objectTilemap == null)
        {
            // A fallback object layer still receives its own sortOrder before ApplySortingOrders
            // renumbers it.
            var goObject = new GameObject("Object");
            goObject.transform.SetParent(gridContainer.transform, false);
            objectTilemap = goObject.AddComponent<Tilemap>();
            var rendObject = goObject.AddComponent<TilemapRenderer>();
            rendObject.sortingLayerName = "Default";
            rendObject.sortingOrder = sortOrder++;
            Debug.LogWarning("[FieldSceneLoader] No 'Object' layers found; created empty tilemap.");
            objectTilemaps.Add(objectTilemap);
        }

        // Register spawn marker override(s) before spawning the player.
        // On a stitched floor they become the rooms' entry points; otherwise a single
        // room entry override is set.
        var state = ExpeditionState.Instance;
        if (roomEntryOverrides.Count > 0)
        {
            // Overrides count as floor entry points when a floor is active and the current room is
            // either unset, one of the floor's rooms, or the stitched editor map.
            bool stitchedFloorSpawn = state?.currentFloor != null
                && (string.IsNullOrEmpty(state.currentRoom)
                    || (state.currentFloor.roomIds != null && state.currentFloor.roomIds.Contains(state.currentRoom))
                    || string.Equals(state.customEditorMap, "_stitched_floor"));

            if (state?.currentFloor != null && stitchedFloorSpawn)
            {
                foreach (var kvp in roomEntryOverrides)
                {
                    // entryPoints grows until the room index exists, padding with the same cell.
                    // For example, with 1 entry point and a marker for room 2, two copies are
                    // appended and index 2 is then set, so index 1 also holds room 2's marker.
                    while (state.currentFloor.entryPoints.Count <= kvp.Key)
                        state.currentFloor.entryPoints.Add(kvp.Value);
                    state.currentFloor.entryPoints[kvp.Key] = kvp.Value;
                }
            }
            else if (state != null)
            {
                // Use the override with the lowest room index.
                var selected = default(UnityEngine.Vector2Int);
                bool found = false;
                int bestKey = int.MaxValue;
                foreach (var kvp in roomEntryOverrides)
                {
                    if (!found || kvp.Key < bestKey)
                    {
                        found = true;
                        bestKey = kvp.Key;
                        selected = kvp.Value;
                    }
                }
                // The chosen cell is stored on ExpeditionState. SpawnPlayer, which runs after this
                // loader in InitializeCore, uses it as its first-priority start cell.
                if (found)
                    state.SetRoomEntryOverride(selected);
            }
        }

        // Wire the built tilemaps into FloorController.
        FloorController.Instance.groundTilemap = groundTilemap;
        FloorController.Instance.collisionTilemap = collisionTilemap;
        FloorController.Instance.overheadTilemap = overheadTilemap;
        FloorController.Instance.objectTilemap = objectTilemap;
        // Because these are list copies, a later load that rebuilds the role lists does not change
        // what FloorController holds.
        FloorController.Instance.groundTilemaps = new List<Tilemap>(groundTilemaps);
        FloorController.Instance.collisionTilemaps = new List<Tilemap>(collisionTilemaps);
        FloorController.Instance.overheadTilemaps = new List<Tilemap>(overheadTilemaps);
        FloorController.Instance.objectTilemaps = new List<Tilemap>(objectTilemaps);

        // Apply sorting orders now that all layers have been populated.
        ApplySortingOrders();

        // Center the grid on the visual tilemap's world bounds.
        if (gridContainer != null)
            gridContainer.transform.position = -groundTilemap.localBounds.center;

        // Clear collision and object tiles on the room door endpoints BEFORE
        // spawning field objects.
        state = ExpeditionState.Instance;
        // On a multi-room editor map the sockets are cleared for every room pair; otherwise only
        // around the current room. Example: currentRoomIndex 1 clears entryPoints[1],
        // exitPoints[2] (or entryPoints[1] again if that is absent) and entryPoints[2] when it
        // exists.
        var roomFloor = state?.currentFloor;
        if (roomFloor != null
            && (string.IsNullOrEmpty(state.currentRoom)
                || (roomFloor.roomIds != null && roomFloor.roomIds.Contains(state.currentRoom))
                || string.Equals(state.customEditorMap, "_stitched_floor"))
            && roomFloor.entryPoints.Count > 0)
        {
            if (!string.IsNullOrEmpty(state.customEditorMap) && roomFloor.roomIds != null && roomFloor.roomIds.Count > 1)
            {
                // Room i's entry is paired with exitPoints[i + 1], the same pairing used elsewhere
                // in this loader.
                for (int roomIdx = 0; roomIdx < roomFloor.entryPoints.Count; roomIdx++)
                {
                    ClearObjectSocket(roomFloor.entryPoints[roomIdx], ref context);
                    if (roomIdx + 1 < roomFloor.exitPoints.Count)
                        ClearObjectSocket(roomFloor.exitPoints[roomIdx + 1], ref context);
                }
            }
            else
            {
                int idx = Mathf.Clamp(roomFloor.currentRoomIndex, 0, roomFloor.entryPoints.Count - 1);
                var entry = roomFloor.entryPoints[idx];
                var exit = idx + 1 < roomFloor.exitPoints.Count ? roomFloor.exitPoints[idx + 1] : entry;
                ClearObjectSocket(entry, ref context);
                ClearObjectSocket(exit, ref context);

                // Also clear the next room's entry point (if present).
                if (idx + 1 < roomFloor.entryPoints.Count)
                {
                    var pairedExit = roomFloor.entryPoints[idx + 1];
                    ClearObjectSocket(pairedExit, ref context);
                }
            }
        }

        // Spawn tile-defined objects hidden; fog of war reveals them per room.
        foreach (var obj in context.objectSpawns)
        {
            // The fog controller hides it while its room is undiscovered and reveals it per room.
            var instance = FloorController.Instance.SpawnFieldObject(obj);
            // RoomView may have no actor for the instance. The object is then still given a room
            // index but is not added to the fog list.
            var actor = RoomView.Instance.GetActorFor(instance);

            // Room index containing this tile, used for per-room fog visibility.
            int roomIndex = 0;
            // The first room rectangle containing the cell wins. An object outside every room
            // falls back to room 0, not to the nearest room as spawn markers do.
            for (int ri = 0; ri < map.rooms.Count; ri++)
            {
                var r = map.rooms[ri];
                if (obj.x >= r.x && obj.x < r.x + r.width && obj.y >= r.y && obj.y < r.y + r.height)
                {
                    roomIndex = ri;
                    break;
                }
            }
            // Both room indices start at the room the object spawned in.
            instance.roomIndex = roomIndex;
            instance.spawnRoomIndex = roomIndex;
            if (!fogRoomObjects.TryGetValue(roomIndex, out var list))
            {
                list = new List<RoomObjectActor>();
                fogRoomObjects[roomIndex] = list;
            }
            if (actor != null)
                list.Add(actor);
        }

        // Step limit order: a floor's stepLimit wins, then the map's positive stepCount, then a
        // default derived from the size of the ground layer's cell bounds.
        int stepCount = map.stepCount > 0 ? map.stepCount
            : LuaEnvironment.GetDefaultRoomStepCount(groundTilemap.size.x, groundTilemap.size.y);
        StepCounterUI.SetAllMaxSteps(
            ExpeditionState.Instance.currentFloor != null
                ? ExpeditionState.Instance.currentFloor.stepLimit
                : stepCount
        );

        // Create a FogOfWarController if none exists.
        if (FogOfWarController.Instance == null)
        {
            // The new controller is read back through FogOfWarController.Instance just below.
            var fog = new GameObject("FogOfWar");
            fog.AddComponent<FogOfWarController>();
        }

        // The player's current world position is converted to a ground-layer cell for the fog's
        // starting view.
        var playerCell = groundTilemap.WorldToCell(player.transform.position);
        // -1 means no current room is known. With a floor, the room index is clamped into the
        // map's room list; for example, index 7 on a 4-room map becomes 3.
        int currentRoomIndex = -1;
        var floorForFog = ExpeditionState.Instance.currentFloor;
        if (floorForFog != null && floorForFog.entryPoints.Count > 0)
            currentRoomIndex = Mathf.Clamp(floorForFog.currentRoomIndex, 0, map.rooms.Count - 1);

        FogOfWarController.Instance.Initialize(
            map.rooms,
            fogRoomObjects,
            fogTilemap,
            new Vector2Int(playerCell.x, playerCell.y),
            currentRoomIndex
        );
    }

    /// <summary>
    /// Positions the player at the spawn point defined in the JSON, or center of map as fallback.
    /// </summary>
    public void SpawnPlayer(GameObject playerObj)
    {
        // Cell bounds have an exclusive max, so valid cells run from xMin to xMax - 1. These local
        // functions read groundTilemap only when called, which is after the null check below.
        bool IsCellWithinBounds(Vector3Int candidate)
        {
            var b = groundTilemap.cellBounds;
            return candidate.x >= b.xMin && candidate.x < b.xMax &&
                   candidate.y >= b.yMin && candidate.y < b.yMax;
        }

        // Example: bounds x 0..20 and y -5..5, both with exclusive max; a requested cell (25, -9)
        // clamps to (19, -5).
        Vector3Int ClampCellToBounds(Vector3Int candidate)
        {
            var b = groundTilemap.cellBounds;
            return new Vector3Int(
                Mathf.Clamp(candidate.x, b.xMin, b.xMax - 1),
                Mathf.Clamp(candidate.y, b.yMin, b.yMax - 1),
                0
            );
        }

        // Without a ground layer or a player there is nothing to measure or move.
        if (groundTilemap == null || playerObj == null)
            return;

        // Use defaults from the loaded map
        var cellPos = new Vector3Int(0, 0);
        var state = ExpeditionState.Instance;
        // Start cells are tried in priority order and the first one found wins; spawnSet stops
        // later sources from overwriting it.
        bool spawnSet = false;

        // Priority 1: explicit spawn override (e.g. set from a spawn marker tile)
        if (state.TryConsumeRoomEntryOverride(out var spawnOverride))
        {
            cellPos = new Vector3Int(spawnOverride.x, spawnOverride.y, 0);
            spawnSet = true;
        }

        // Priority 2: dungeon entry point for current room
        if (!spawnSet && state.currentFloor != null && state.currentFloor.entryPoints.Count > 0)
        {
            var floor = state.currentFloor;
            // The floor's entry point is used only when the room is unset or listed in the floor.
            // A room outside the floor falls through to the later sources.
            bool roomBelongsToFloor = string.IsNullOrEmpty(state.currentRoom)
                || (floor.roomIds != null && floor.roomIds.Contains(state.currentRoom));
            if (roomBelongsToFloor)
            {
                int idx = Mathf.Clamp(floor.currentRoomIndex, 0, floor.entryPoints.Count - 1);
                var entry = floor.entryPoints[idx];
                cellPos = new Vector3Int(entry.x, entry.y, 0);
                spawnSet = true;
            }
        }

        // Priority 3: generated map spawn point
        if (!spawnSet && state.generatedMap != null)
        {
            var gen = state.generatedMap;
            cellPos = new Vector3Int(gen.playerSpawn.x, gen.playerSpawn.y, 0);
            spawnSet = true;
        }

        // Priority 4: room JSON spawn (legacy / non-dungeon)
        if (!spawnSet && !string.IsNullOrEmpty(state.currentRoom))
        {
            var roomDef = GameDatabase.Instance.GetRoom(state.currentRoom).Json;
            cellPos = new Vector3Int(roomDef.playerSpawnX, roomDef.playerSpawnY, 0);
            spawnSet = true;
        }

        // Priority 5: fallback center
        if (!spawnSet)
        {
            var bounds = groundTilemap.cellBounds;
            // The center uses integer halving; for example, bounds xMin 0 with size 15 give x 7.
            cellPos = new Vector3Int(bounds.xMin + bounds.size.x / 2, bounds.yMin + bounds.size.y / 2, 0);
        }

        // Clamp to actual map bounds from the loaded tilemap.
        if (!IsCellWithinBounds(cellPos))
        {
            // An out-of-bounds start is clamped to the nearest edge cell and logged with both
            // cells.
            var requested = cellPos;
            cellPos = ClampCellToBounds(cellPos);
            Debug.LogWarning($"[FieldSceneLoader] Spawn cell {requested} was outside map bounds; clamped to {cellPos}.");
        }

        // Using the cell center keeps the player aligned to the grid.
        var worldPos = groundTilemap.GetCellCenterWorld(cellPos);

        // Inject tilemap references into the player's movement and overhead controllers.
        var playerController = playerObj.GetComponent<RoomPlayerController>();
        // The player gets the primary collision layer plus a copy of all collision layers, and
        // overhead fading gets the overhead layers the same way. Both components must be present
        // on the player object.
        playerController.collisionTilemap = collisionTilemap;
        playerController.collisionTilemaps = new List<Tilemap>(collisionTilemaps);

        var overheadFader = playerObj.GetComponent<OverheadFader>();
        overheadFader.overheadTilemap = overheadTilemap;
        overheadFader.overheadTilemaps = new List<Tilemap>(overheadTilemaps);

        playerObj.transform.position = worldPos;

        // Only reset step count when not inside a dungeon (per-floor in dungeon mode).
        if (state.currentFloor == null)
        {
            // Outside a dungeon floor, each placement resets the step counters; on a floor they
            // carry across rooms and only the display is refreshed.
            FloorController.Instance.stepCount = 0;
            state.floorStepCount = 0;
        }
        StepCounterUI.UpdateAllDisplays(state.floorStepCount);
        FloorCounterUI.Instance?.UpdateDisplay(ExpeditionState.Instance.currentFloorNumber);
    }

    /// <summary>
    /// Sets sortingOrder on every tilemap renderer in render order:
    /// visual layers (0..N) → object → overhead.
    /// </summary>
    void ApplySortingOrders()
    {
        // Orders are consecutive across the three lists; for example, 2 ground layers, 1 object
        // layer and 1 overhead layer get 0, 1, 2 and 3. Collision and unrecognized layers keep the
        // order they got while loading, and a tilemap without a renderer is skipped without using
        // a number.
        int order = 0;

        foreach (var tm in groundTilemaps)
        {
            var r = tm.GetComponent<TilemapRenderer>();
            if (r != null) r.sortingOrder = order++;
        }
        foreach (var tm in objectTilemaps)
        {
            var r = tm.GetComponent<TilemapRenderer>();
            if (r != null) r.sortingOrder = order++;
        }
        foreach (var tm in overheadTilemaps)
        {
            var r = tm.GetComponent<TilemapRenderer>();
            if (r != null) r.sortingOrder = order++;
        }
    }

    public void HideField()
    {
        // Toggling the root hides or shows everything under it without unloading the scene.
        fieldRoot?.SetActive(false);
    }

    public void ShowField()
    {
        fieldRoot?.SetActive(true);
    }

    static Texture2D LoadTexture(string filePath)
    {
        byte[] bytes = File.ReadAllBytes(filePath);
        // The 2x2 size is a placeholder, since LoadImage resizes the texture to the decoded image.
        // Clamp wrapping and no mip chain keep tile edges from bleeding.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.LoadImage(bytes);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Point;   // pixel art — always crisp
        tex.anisoLevel = 0;
        return tex;
    }

    /// <summary>
    /// Slices a spritesheet into tiles using the specified tile dimensions and pixels-per-unit.
    /// Rows are read from the top of the texture down.
    /// </summary>
    static List<Sprite> SliceSpriteSheet(Texture2D texture, int width, int height, float ppu, string baseName)
    {
        // Sprites are numbered in reading order from the top-left, because texture row 0 is at the
        // bottom. Example: a 64x32 sheet with 16-pixel tiles gives 4 columns and 2 rows; indices
        // 0-3 come from the top row (y 16) and 4-7 from the bottom row (y 0). Leftover pixels that
        // do not fill a whole tile are ignored.
        var sprites = new List<Sprite>();
        int cols = texture.width / width;
        int rows = texture.height / height;

        for (int row = rows - 1; row >= 0; row--)
        for (int col = 0; col < cols; col++)
        {
            var rect = new Rect(col * width, row * height, width, height);
            var sprite = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), ppu);
            sprite.name = $"{baseName}_{sprites.Count}";
            sprites.Add(sprite);
        }
        return sprites;
    }

    // ------------------------------------------------------------------
    // Room lookup and door socket helpers
    // ------------------------------------------------------------------

    struct MapLoadContext
    {
        /// <summary>
        /// Carries the parsed map and the pending object spawns for one editor-map load. Helpers
        /// take it by ref so they all edit the same spawn list.
        /// </summary>
        public MapFile map;
        public List<FieldObjectSpawnJson> objectSpawns;
    }

    /// <summary>
    /// Returns the room that contains the point, otherwise the room with the smallest squared
    /// distance from the point to its nearest edge cell, with ties going to the earlier room.
    /// Example: for a room at (0,0) sized 10x8 and the point (12,3), dx = 12 - 9 = 3 and dy = 0,
    /// giving distance 9. An empty room list gives 0.
    /// </summary>
    int FindRoomIndexForPoint(Vector2Int point, ref MapLoadContext context)
    {
        if (context.map.rooms == null || context.map.rooms.Count == 0) return 0;
        int closestIndex = 0;
        int closestDistance = int.MaxValue;
        for (int i = 0; i < context.map.rooms.Count; i++)
        {
            var room = context.map.rooms[i];
            var rect = new RectInt(room.x, room.y, room.width, room.height);
            if (rect.Contains(point)) return i;

            int dx = 0;
            if (point.x < rect.xMin) dx = rect.xMin - point.x;
            else if (point.x > rect.xMax - 1) dx = point.x - (rect.xMax - 1);

            int dy = 0;
            if (point.y < rect.yMin) dy = rect.yMin - point.y;
            else if (point.y > rect.yMax - 1) dy = point.y - (rect.yMax - 1);

            int d2 = dx * dx + dy * dy;
            if (d2 < closestDistance)
            {
                closestDistance = d2;
                closestIndex = i;
            }
        }
        return closestIndex;
    }

    /// <summary>
    /// Finds the first room whose rectangle contains the point, and onBorder marks that room's
    /// outermost ring of cells. Returns false with index -1 when no room contains the point.
    /// </summary>
    bool TryGetRoomAt(Vector2Int p, out int roomIndex, out bool onBorder, ref MapLoadContext context)
    {
        roomIndex = -1;
        onBorder = false;
        if (context.map.rooms == null || context.map.rooms.Count == 0) return false;
        for (int i = 0; i < context.map.rooms.Count; i++)
        {
            var r = context.map.rooms[i];
            if (p.x >= r.x && p.x < r.x + r.width && p.y >= r.y && p.y < r.y + r.height)
            {
                roomIndex = i;
                onBorder = (p.x == r.x || p.x == r.x + r.width - 1 || p.y == r.y || p.y == r.y + r.height - 1);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looks one cell outward across each edge the point sits on, which is two cells for a corner,
    /// and reports whether any of them lies in a different room. Example: in a room spanning x
    /// 0..9, a cell at x 9 checks x 10.
    /// </summary>
    bool BordersOtherRoom(Vector2Int p, int roomIndex, MapFile.RoomRect roomRect, ref MapLoadContext context)
    {
        var adjacent = new List<Vector2Int>();
        if (p.x == roomRect.x)                           adjacent.Add(new Vector2Int(p.x - 1, p.y));
        if (p.x == roomRect.x + roomRect.width - 1)      adjacent.Add(new Vector2Int(p.x + 1, p.y));
        if (p.y == roomRect.y)                           adjacent.Add(new Vector2Int(p.x, p.y - 1));
        if (p.y == roomRect.y + roomRect.height - 1)     adjacent.Add(new Vector2Int(p.x, p.y + 1));

        foreach (var neighbour in adjacent)
        {
            if (!TryGetRoomAt(neighbour, out int neighbourRoom, out _, ref context)) continue;
            if (neighbourRoom == roomIndex) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A socket is cleared only when the point lies outside every room, or on a room's border next
    /// to another room. Interior cells and borders facing empty space are left alone.
    /// </summary>
    void ClearObjectSocket(Vector2Int p, ref MapLoadContext context)
    {
        bool foundRoom = TryGetRoomAt(p, out int roomIndex, out bool onBorder, ref context);
        if (foundRoom && !onBorder)
            return;

        if (foundRoom)
        {
            var room = context.map.rooms[roomIndex];
            if (!BordersOtherRoom(p, roomIndex, room, ref context))
                return;
        }

        var cell = new Vector3Int(p.x, p.y, 0);

        // Every collision and object layer loses its tile at the cell, so the doorway becomes
        // passable and shows no object tile.
        foreach (var ct in collisionTilemaps)
        {
            ct?.SetTile(cell, null);
        }

        foreach (var ot in objectTilemaps)
        {
            ot?.SetTile(cell, null);
        }

        // Pending spawns on the cell are dropped, except floor_exit objects, which stay even on a
        // cleared socket. This works only because socket clearing runs before the spawn loop in
        // LoadEditorMapAsync.
        context.objectSpawns.RemoveAll(
            o => o.x == p.x && o.y == p.y && !string.Equals(o.fieldObjectId, "floor_exit", StringComparison.OrdinalIgnoreCase));
    }
}
