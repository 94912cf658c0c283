/*
 * Moves the game between field rooms, a stitched procedural floor, the recruit, elite and inn
 * rooms, the map screen and battles, all through one instance that survives scene loads. Each
 * field entry writes which map to load into the shared ExpeditionState singleton (a room id, an
 * editor map name or a generated map) and then asks FieldSceneLoader to load the field, in a
 * blocking form, a coroutine form, or a form that returns the AsyncOperation. Procedural and
 * recruit floors are generated, stitched into one map, written under StreamingAssets as
 * "_stitched_floor" and then loaded by that name. Fixed rooms get a spawn point from database
 * metadata, the raw room JSON or the tile bounds, and it is stored as a room entry override.
 * StartBattle hides the current screen and loads the battle, and EndBattle reads the same state to
 * decide whether to restore the map screen or the field.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using MoonSharp.Interpreter;
using Newtonsoft.Json.Linq;

/// <summary>
/// Switches the game between field rooms, the map screen and battles.
/// </summary>
public class GameFlowController : MonoBehaviour
{
    /// <summary>
    /// Filled lazily by GetSlayRecruitSceneTransition and reused on later calls.
    /// </summary>
    private SlayRecruitSceneTransition slayRecruitSceneTransition;
    private const string RecruitRoomId = "recruit_room";
    private const string RecruitRoomPoolId = "act1_recruit_room";
    private const string RecruitRoomExitPoolId = "act1_exit";
    /// <summary>
    /// Expedition variable that counts PrepareRecruitRoom calls; AdjustRulesForRecruitRooms reads
    /// it to stop offering recruit exits.
    /// </summary>
    private const string RecruitRoomVisitsKey = "recruit_room_visits";
    private const string DefaultExitPoolId = "act1_exit";
    /// <summary>
    /// Number of exit rooms stitched beside the recruit room; EnsureRecruitExitRooms pads the
    /// picked list up to this count.
    /// </summary>
    private const int RecruitRoomExitCount = 2;
    /// <summary>
    /// Once the visit count reaches 3, floor rules whose exit pool is "act1_recruit_exit" are
    /// copied with DefaultExitPoolId instead.
    /// </summary>
    private const int MaxRecruitRoomVisits = 3;
    /// <summary>
    /// Expedition variable that makes EndBattleRoutine return to the map screen, but only when it
    /// holds the string SlayMapReturnScene.
    /// </summary>
    public const string BattleReturnSceneKey = "battle_return_scene";
    public const string SlayMapReturnScene = "SlayMapScene";

    public static GameFlowController Instance { get; private set; }

    private void Awake()
    {
        // A second instance destroys its own GameObject, so only the first one stays registered
        // and persists across scene loads.
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void EnterField(string roomId)
    {
        // Every entry path in this class sets this flag before it starts a scene load.
        BootstrapSettings.DisableBootstraps = true;
        // The room id is set and the editor map and generated map are cleared, so only the room id
        // remains as the map source.
        ExpeditionState.Instance.currentRoom = roomId;
        ExpeditionState.Instance.currentRoomPool = null;
        ExpeditionState.Instance.customEditorMap = null;
        ExpeditionState.Instance.generatedMap = null;
        FieldSceneLoader.LoadField();
    }

    /// <summary>
    /// Runs the same state setup as EnterField, then yields until the field load finishes.
    /// </summary>
    public System.Collections.IEnumerator EnterFieldAsync(string roomId)
    {
        BootstrapSettings.DisableBootstraps = true;
        ExpeditionState.Instance.currentRoom = roomId;
        ExpeditionState.Instance.currentRoomPool = null;
        ExpeditionState.Instance.customEditorMap = null;
        ExpeditionState.Instance.generatedMap = null;
        yield return FieldSceneLoader.LoadFieldAsync();
    }

    /// <summary>
    /// Runs the same state setup as EnterField and hands the load's AsyncOperation to the caller
    /// instead of waiting on it.
    /// </summary>
    public AsyncOperation BeginEnterField(string roomId)
    {
        BootstrapSettings.DisableBootstraps = true;
        ExpeditionState.Instance.currentRoom = roomId;
        ExpeditionState.Instance.currentRoomPool = null;
        ExpeditionState.Instance.customEditorMap = null;
        ExpeditionState.Instance.generatedMap = null;
        return FieldSceneLoader.BeginLoadField();
    }

    public void EnterEditorMap(string mapName)
    {
        BootstrapSettings.DisableBootstraps = true;
        // Selects a map by editor file name and clears the room, pool and generated map.
        ExpeditionState.Instance.customEditorMap = mapName;
        ExpeditionState.Instance.currentRoomPool = null;
        ExpeditionState.Instance.currentRoom = null;
        ExpeditionState.Instance.generatedMap = null;
        FieldSceneLoader.LoadField();
    }

    /// <summary>
    /// Builds a new floor from the rules for the next floor number, stitches its rooms into one map
    /// file and loads it, or falls back to loading the spawn room alone when stitching yields
    /// nothing.
    /// </summary>
    public void EnterProceduralField(int roomCount = 3)
    {
        BootstrapSettings.DisableBootstraps = true;

        // Room offsetting defaults to true when MasterSettings or its gameplay options are
        // missing.
        bool offsetRooms = MasterSettings.Instance?.gameplayOptions?.offsetRooms ?? true;

        ExpeditionState state = ExpeditionState.Instance;
        // Rules are looked up for currentFloorNumber + 1; for example, 0 looks up floor 1. They
        // may then be swapped for a copy whose recruit exits are replaced.
        FloorRules.Rule rules = AdjustRulesForRecruitRooms(FloorRules.GetRulesForFloor(state.currentFloorNumber + 1), state);
        string pool = rules?.room_pool;
        // A null rule or an empty room_pool falls back to the "act1_dungeon_1" pool.
        if (string.IsNullOrEmpty(pool)) pool = "act1_dungeon_1";
        ExpeditionState.Instance.currentRoomPool = pool;
        Floor floor = FloorGenerator.Generate(rules, roomCount: roomCount);
        ExpeditionState.Instance.currentFloor = floor;
        // A fresh floor starts with a step count of zero and the current room set to the spawn
        // room.
        ExpeditionState.Instance.floorStepCount = 0;
        floor.currentRoomIndex = floor.spawnRoomIndex;

        // Stitch all rooms into a single map file
        MapFile stitched = FloorGenerator.StitchRooms(floor, offsetRooms, floor.anchorPoints);
        if (stitched != null)
        {
            // Write the stitched map to StreamingAssets so the editor/loader can find it
            string roomsDir = Path.Combine(Application.streamingAssetsPath, "Data", "Rooms");
            Directory.CreateDirectory(roomsDir);
            string stitchedPath = Path.Combine(roomsDir, "_stitched_floor.json");
            // The stitched map overwrites the same pretty-printed JSON file on every call.
            File.WriteAllText(stitchedPath, JsonUtility.ToJson(stitched, true));
            string stitchedLua = Path.ChangeExtension(stitchedPath, ".lua");
            // The Lua companion file is created only when it is absent and is never overwritten,
            // so its content persists across floors.
            if (!File.Exists(stitchedLua))
                File.WriteAllText(stitchedLua, "return {}\n");
            // The stitched floor is then loaded by name as an editor map, with the room and
            // generated map cleared.
            ExpeditionState.Instance.customEditorMap = "_stitched_floor";
            ExpeditionState.Instance.generatedMap = null;
            ExpeditionState.Instance.currentRoom = null;
            // The floor number advances only on this stitched path, and only for pools whose id
            // contains "dungeon" in any case. "act1_dungeon_1" advances it, and
            // "act1_recruit_room" does not.
            if (IsDungeonRoomPool(pool))
                ExpeditionState.Instance.currentFloorNumber++;
        }
        else if (floor.roomIds.Count > 0)
        {
            // Fallback: go to start room directly
            ExpeditionState.Instance.currentRoom = floor.roomIds[floor.spawnRoomIndex];
            ExpeditionState.Instance.customEditorMap = null;
            ExpeditionState.Instance.generatedMap = null;
        }
        else
        {
            // No map source is changed here, so the field loads with whatever room, editor map and
            // generated map were already set.
            Debug.LogError("[GameFlowController] Generated floor had no rooms");
        }

        FieldSceneLoader.LoadField();
    }

    /// <summary>
    /// Runs the same floor generation and stitching steps as EnterProceduralField, then yields
    /// until the field load finishes.
    /// </summary>
    public System.Collections.IEnumerator EnterProceduralFieldAsync(int roomCount = 3)
    {
        BootstrapSettings.DisableBootstraps = true;

        bool offsetRooms = MasterSettings.Instance?.gameplayOptions?.offsetRooms ?? true;

        ExpeditionState state = ExpeditionState.Instance;
        FloorRules.Rule rules = AdjustRulesForRecruitRooms(FloorRules.GetRulesForFloor(state.currentFloorNumber + 1), state);
        string pool = rules?.room_pool;
        if (string.IsNullOrEmpty(pool)) pool = "act1_dungeon_1";
        ExpeditionState.Instance.currentRoomPool = pool;
        Floor floor = FloorGenerator.Generate(rules, roomCount: roomCount);
        ExpeditionState.Instance.currentFloor = floor;
        ExpeditionState.Instance.floorStepCount = 0;
        floor.currentRoomIndex = floor.spawnRoomIndex;

        MapFile stitched = FloorGenerator.StitchRooms(floor, offsetRooms, floor.anchorPoints);
        if (stitched != null)
        {
            string roomsDir = Path.Combine(Application.streamingAssetsPath, "Data", "Rooms");
            Directory.CreateDirectory(roomsDir);
            string stitchedPath = Path.Combine(roomsDir, "_stitched_floor.json");
            File.WriteAllText(stitchedPath, JsonUtility.ToJson(stitched, true));
            string stitchedLua = Path.ChangeExtension(stitchedPath, ".lua");
            if (!File.Exists(stitchedLua))
                File.WriteAllText(stitchedLua, "return {}\n");
            ExpeditionState.Instance.customEditorMap = "_stitched_floor";
            ExpeditionState.Instance.generatedMap = null;
            ExpeditionState.Instance.currentRoom = null;
            if (IsDungeonRoomPool(pool))
                ExpeditionState.Instance.currentFloorNumber++;
        }
        else if (floor.roomIds.Count > 0)
        {
            ExpeditionState.Instance.currentRoom = floor.roomIds[floor.spawnRoomIndex];
            ExpeditionState.Instance.customEditorMap = null;
            ExpeditionState.Instance.generatedMap = null;
        }
        else
        {
            Debug.LogError("[GameFlowController] Generated floor had no rooms");
        }

        yield return FieldSceneLoader.LoadFieldAsync();
    }

    /// <summary>
    /// Runs the same floor generation and stitching steps as EnterProceduralField and returns the
    /// field load's AsyncOperation.
    /// </summary>
    public AsyncOperation BeginEnterProceduralField(int roomCount = 3)
    {
        BootstrapSettings.DisableBootstraps = true;

        bool offsetRooms = MasterSettings.Instance?.gameplayOptions?.offsetRooms ?? true;

        ExpeditionState state = ExpeditionState.Instance;
        FloorRules.Rule rules = AdjustRulesForRecruitRooms(FloorRules.GetRulesForFloor(state.currentFloorNumber + 1), state);
        string pool = rules?.room_pool;
        if (string.IsNullOrEmpty(pool)) pool = "act1_dungeon_1";
        ExpeditionState.Instance.currentRoomPool = pool;
        Floor floor = FloorGenerator.Generate(rules, roomCount: roomCount);
        ExpeditionState.Instance.currentFloor = floor;
        ExpeditionState.Instance.floorStepCount = 0;
        floor.currentRoomIndex = floor.spawnRoomIndex;

        MapFile stitched = FloorGenerator.StitchRooms(floor, offsetRooms, floor.anchorPoints);
        if (stitched != null)
        {
            string roomsDir = Path.Combine(Application.streamingAssetsPath, "Data", "Rooms");
            Directory.CreateDirectory(roomsDir);
            string stitchedPath = Path.Combine(roomsDir, "_stitched_floor.json");
            File.WriteAllText(stitchedPath, JsonUtility.ToJson(stitched, true));
            string stitchedLua = Path.ChangeExtension(stitchedPath, ".lua");
            if (!File.Exists(stitchedLua))
                File.WriteAllText(stitchedLua, "return {}\n");
            ExpeditionState.Instance.customEditorMap = "_stitched_floor";
            ExpeditionState.Instance.generatedMap = null;
            ExpeditionState.Instance.currentRoom = null;
            if (IsDungeonRoomPool(pool))
                ExpeditionState.Instance.currentFloorNumber++;
        }
        else if (floor.roomIds.Count > 0)
        {
            ExpeditionState.Instance.currentRoom = floor.roomIds[floor.spawnRoomIndex];
            ExpeditionState.Instance.customEditorMap = null;
            ExpeditionState.Instance.generatedMap = null;
        }
        else
        {
            Debug.LogError("[GameFlowController] Generated floor had no rooms");
        }

        return FieldSceneLoader.BeginLoadField();
    }

    public void EnterRecruitMap(int width = 16, int height = 16)
    {
        // All recruit room setup happens in PrepareRecruitRoom before the field is loaded.
        PrepareRecruitRoom();
        FieldSceneLoader.LoadField();
    }

    public System.Collections.IEnumerator EnterRecruitMapAsync(int width = 16, int height = 16)
    {
        PrepareRecruitRoom();
        yield return FieldSceneLoader.LoadFieldAsync();
    }

    public AsyncOperation BeginEnterRecruitMap(int width = 16, int height = 16)
    {
        PrepareRecruitRoom();
        return FieldSceneLoader.BeginLoadField();
    }

    /// <summary>
    /// Sets up the recruit room with no floor and a cleared entry override. It first tries to
    /// stitch the room with its exit rooms; if that fails, it loads the room alone with a resolved
    /// spawn. It then counts the visit.
    /// </summary>
    private static void PrepareRecruitRoom()
    {
        BootstrapSettings.DisableBootstraps = true;

        ExpeditionState state = ExpeditionState.Instance;
        // The count is read before it is incremented, so a value of 0 marks the first visit, and
        // that keeps elite exits out of the exit picks.
        int visitCount = GetRecruitRoomVisitCount(state);
        bool isFirstRecruitRoom = visitCount == 0;

        state.currentRoom = RecruitRoomId;
        state.currentRoomPool = RecruitRoomPoolId;
        state.customEditorMap = null;
        state.generatedMap = null;
        state.currentFloor = null;
        state.floorStepCount = 0;
        // Clearing first keeps a spawn from an earlier room from carrying over when no new one is
        // resolved.
        state.ClearRoomEntryOverride();

        // When the stitched floor succeeds, no entry override is set; the spawn lookup runs only
        // for the single-room fallback.
        if (!(ShouldStitchRecruitRoom() && TryPrepareRecruitStitchedFloor(state, isFirstRecruitRoom)))
        {
            if (TryResolveRecruitSpawn(state.currentRoom, out Vector2Int spawn))
                state.SetRoomEntryOverride(spawn);
            else
                Debug.LogWarning("[GameFlowController] Failed to resolve recruit room spawn; player will use scene fallback.");
        }

        // The visit is counted whether the room was stitched or loaded alone.
        SetRecruitRoomVisitCount(state, visitCount + 1);
    }

    private static bool TryResolveRecruitSpawn(string roomId, out Vector2Int spawn)
    {
        return TryResolveRoomSpawn(roomId, out spawn);
    }

    /// <summary>
    /// A non-number value, such as nil or a string, reads as 0; a number is floored and clamped at
    /// zero, so 2.7 becomes 2 and -1 becomes 0.
    /// </summary>
    private static int GetRecruitRoomVisitCount(ExpeditionState state)
    {
        if (state == null) return 0;
        var value = state.GetExpeditionVars(RecruitRoomVisitsKey);
        if (value.Type == DataType.Number)
            return Mathf.Max(0, Mathf.FloorToInt((float)value.Number));
        return 0;
    }

    /// <summary>
    /// Stores the count as a Lua number under the visits key; a null state stores nothing.
    /// </summary>
    private static void SetRecruitRoomVisitCount(ExpeditionState state, int count)
    {
        if (state == null) return;
        state.SetExpeditionVars(RecruitRoomVisitsKey, DynValue.NewNumber(count));
    }

    private static bool ShouldStitchRecruitRoom()
    {
        // Returns true, so PrepareRecruitRoom always attempts the stitched recruit floor first.
        return true;
    }

    private static bool IsDungeonRoomPool(string poolId)
    {
        // Substring match ignoring case: "Act1_Dungeon_2" matches, while null and empty ids do
        // not.
        return !string.IsNullOrEmpty(poolId)
            && poolId.IndexOf("dungeon", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns the rules unchanged unless their exit_pool equals "act1_recruit_exit" (ignoring
    /// case) and the recruit room has been visited at least MaxRecruitRoomVisits times. With 3
    /// visits, a copy with exit_pool "act1_exit" is returned; with 2 visits, the original is
    /// returned. The copy leaves the shared rule object unchanged.
    /// </summary>
    private static FloorRules.Rule AdjustRulesForRecruitRooms(FloorRules.Rule baseRules, ExpeditionState state)
    {
        if (baseRules == null || state == null)
            return baseRules;

        if (!string.Equals(baseRules.exit_pool, "act1_recruit_exit", System.StringComparison.OrdinalIgnoreCase))
            return baseRules;

        if (GetRecruitRoomVisitCount(state) < MaxRecruitRoomVisits)
            return baseRules;

        return CloneRuleWithExitPool(baseRules, DefaultExitPoolId);
    }

    private static FloorRules.Rule CloneRuleWithExitPool(FloorRules.Rule baseRules, string exitPool)
    {
        if (baseRules == null)
            return null;

        // The two range arrays are cloned so the copy does not share them with the original rule;
        // the other fields are assigned directly.
        return new FloorRules.Rule
        {
            min_floor = baseRules.min_floor,
            max_floor = baseRules.max_floor,
            room_pool = baseRules.room_pool,
            fight_pool = baseRules.fight_pool,
            exit_pool = exitPool,
            num_fights = baseRules.num_fights,
            exit_range = baseRules.exit_range != null ? (int[])baseRules.exit_range.Clone() : null,
            room_range = baseRules.room_range != null ? (int[])baseRules.room_range.Clone() : null,
            spawn_room = baseRules.spawn_room
        };
    }

    /// <summary>
    /// Builds a floor whose room list starts with the recruit room and is followed by the picked
    /// exit rooms. It stitches that floor and writes it to the same "_stitched_floor" files the
    /// procedural floor uses, returning false when stitching yields nothing.
    /// </summary>
    private static bool TryPrepareRecruitStitchedFloor(ExpeditionState state, bool isFirstRecruitRoom)
    {
        if (state == null) return false;
        List<string> exitRooms = GetRecruitExitRooms(state, isFirstRecruitRoom);
        EnsureRecruitExitRooms(exitRooms);

        var roomIds = new List<string> { RecruitRoomId };
        roomIds.AddRange(exitRooms);

        Floor floor = FloorGenerator.GenerateFromRoomIds(roomIds);
        // The floor is stored before stitching and is reset to null on failure, so the single-room
        // fallback in PrepareRecruitRoom runs with no floor set.
        state.currentFloor = floor;

        bool offsetRooms = MasterSettings.Instance?.gameplayOptions?.offsetRooms ?? true;
        MapFile stitched = FloorGenerator.StitchRooms(floor, offsetRooms, floor.anchorPoints);
        if (stitched == null)
        {
            state.currentFloor = null;
            return false;
        }

        string roomsDir = Path.Combine(Application.streamingAssetsPath, "Data", "Rooms");
        Directory.CreateDirectory(roomsDir);
        string stitchedPath = Path.Combine(roomsDir, "_stitched_floor.json");
        File.WriteAllText(stitchedPath, JsonUtility.ToJson(stitched, true));
        string stitchedLua = Path.ChangeExtension(stitchedPath, ".lua");
        if (!File.Exists(stitchedLua))
            File.WriteAllText(stitchedLua, "return {}\n");

        state.customEditorMap = "_stitched_floor";
        state.generatedMap = null;
        // currentRoom was set to the recruit room by the caller and is cleared here so the
        // stitched editor map becomes the only map source.
        state.currentRoom = null;
        return true;
    }

    /// <summary>
    /// Picks up to RecruitRoomExitCount exit rooms at random from the act1 exit pool, preferring
    /// rooms it has not yet picked.
    /// </summary>
    private static List<string> GetRecruitExitRooms(ExpeditionState state, bool isFirstRecruitRoom)
    {
        var exitPool = RoomPools.GetPoolRooms(RecruitRoomExitPoolId);
        var exclusions = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "recruit_exit"
        };

        int currentFloorNumber = state != null ? state.currentFloorNumber : 0;
        // Elite exits are excluded on the first recruit visit or below floor 2. A second visit on
        // floor 1 still excludes them, while a second visit on floor 2 allows them.
        if (isFirstRecruitRoom || currentFloorNumber < 2)
            exclusions.Add("elite_exit");

        // "recruit_exit" is always removed, because EnsureRecruitExitRooms adds it only as
        // padding.
        exitPool.RemoveAll(id => exclusions.Contains(id));

        var selected = new List<string>();
        var used = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < RecruitRoomExitCount; i++)
        {
            // Once every pool room has been picked, the whole pool is drawn from again, so repeats
            // occur. For example, a pool of just ["a"] yields ["a", "a"].
            var candidates = exitPool.FindAll(room => !used.Contains(room));
            // The loop stops early only when the pool is empty after exclusions; the empty list is
            // then padded by EnsureRecruitExitRooms.
            if (candidates.Count == 0 && exitPool.Count == 0)
                break;

            var pickFrom = candidates.Count > 0 ? candidates : exitPool;
            // The index comes from the Room stream of ExpeditionRNG.
            int idx = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, pickFrom.Count);
            string pick = pickFrom[idx];
            // Null or empty ids are skipped without a retry, so fewer than RecruitRoomExitCount
            // rooms can be returned.
            if (!string.IsNullOrEmpty(pick))
            {
                selected.Add(pick);
                used.Add(pick);
            }
        }

        return selected;
    }

    /// <summary>
    /// Pads the list in place with "recruit_exit" until it holds RecruitRoomExitCount entries; zero
    /// picks become two "recruit_exit" entries.
    /// </summary>
    private static void EnsureRecruitExitRooms(List<string> exitRooms)
    {
        if (exitRooms == null) return;
        while (exitRooms.Count < RecruitRoomExitCount)
            exitRooms.Add("recruit_exit");
    }

    /// <summary>
    /// Tries three spawn sources in order: the database metadata, the explicit fields in the raw
    /// room JSON, and the center of the tile bounds. The first one that succeeds wins.
    /// </summary>
    private static bool TryResolveRoomSpawn(string roomId, out Vector2Int spawn)
    {
        // If every source fails, the spawn is left at (0,0) and false is returned.
        spawn = default;

        // Prefer loaded room metadata from GameDatabase.
        RoomHeader header = GameDatabase.Instance.GetRoom(roomId);
        if (header?.Json != null)
        {
            int x = header.Json.playerSpawnX;
            int y = header.Json.playerSpawnY;
            // A metadata spawn of (0,0) counts as unset and falls through, so a real spawn at the
            // origin can only come from the raw file.
            if (x != 0 || y != 0)
            {
                spawn = new Vector2Int(x, y);
                return true;
            }
        }

        // Explicit spawn in raw room file.
        if (TryReadExplicitSpawn(roomId, out spawn))
            return true;

        // Heuristic fallback: center of the tile bounding box.
        return TryInferSpawnFromMap(roomId, out spawn);
    }

    public void EnterEliteRoom()
    {
        // Elite room setup happens in PrepareEliteRoom before the field loads.
        PrepareEliteRoom();
        FieldSceneLoader.LoadField();
    }

    public System.Collections.IEnumerator EnterEliteRoomAsync()
    {
        PrepareEliteRoom();
        yield return FieldSceneLoader.LoadFieldAsync();
    }

    public AsyncOperation BeginEnterEliteRoom()
    {
        PrepareEliteRoom();
        return FieldSceneLoader.BeginLoadField();
    }

    public void EnterInnRoom()
    {
        // Inn room setup happens in PrepareInnRoom before the field loads.
        PrepareInnRoom();
        FieldSceneLoader.LoadField();
    }

    public System.Collections.IEnumerator EnterInnRoomAsync()
    {
        PrepareInnRoom();
        yield return FieldSceneLoader.LoadFieldAsync();
    }

    public AsyncOperation BeginEnterInnRoom()
    {
        PrepareInnRoom();
        return FieldSceneLoader.BeginLoadField();
    }

    /// <summary>
    /// Loads the fixed "elite_room" with no pool, floor or stitching, and sets an entry override
    /// when a spawn can be resolved.
    /// </summary>
    private static void PrepareEliteRoom()
    {
        BootstrapSettings.DisableBootstraps = true;

        ExpeditionState state = ExpeditionState.Instance;
        state.currentRoom = "elite_room";
        state.currentRoomPool = null;
        state.customEditorMap = null;
        state.generatedMap = null;
        state.currentFloor = null;
        state.floorStepCount = 0;
        // Clears any earlier override so an unresolved spawn does not reuse the previous room's
        // position.
        state.ClearRoomEntryOverride();

        if (TryResolveRoomSpawn(state.currentRoom, out Vector2Int spawn))
        {
            state.SetRoomEntryOverride(spawn);
        }
        else
        {
            Debug.LogWarning("[GameFlowController] Failed to resolve elite room spawn; player will use scene fallback.");
        }
    }

    /// <summary>
    /// Same as PrepareEliteRoom, but for the fixed "inn_room".
    /// </summary>
    private static void PrepareInnRoom()
    {
        BootstrapSettings.DisableBootstraps = true;

        ExpeditionState state = ExpeditionState.Instance;
        state.currentRoom = "inn_room";
        state.currentRoomPool = null;
        state.customEditorMap = null;
        state.generatedMap = null;
        state.currentFloor = null;
        state.floorStepCount = 0;
        state.ClearRoomEntryOverride();

        if (TryResolveRoomSpawn(state.currentRoom, out Vector2Int spawn))
        {
            state.SetRoomEntryOverride(spawn);
        }
        else
        {
            Debug.LogWarning("[GameFlowController] Failed to resolve inn room spawn; player will use scene fallback.");
        }
    }

    /// <summary>
    /// Reads playerSpawnX and playerSpawnY straight from the room's JSON file in StreamingAssets. A
    /// missing axis reads as 0, and unlike the metadata check, an explicit (0,0) is accepted.
    /// </summary>
    private static bool TryReadExplicitSpawn(string roomId, out Vector2Int spawn)
    {
        spawn = default;

        string roomPath = Path.Combine(Application.streamingAssetsPath, "Data", "Rooms", roomId + ".json");
        if (!File.Exists(roomPath))
            return false;

        try
        {
            var obj = JObject.Parse(File.ReadAllText(roomPath));
            bool hasX = obj.TryGetValue("playerSpawnX", out var xToken);
            bool hasY = obj.TryGetValue("playerSpawnY", out var yToken);
            // The lookup fails only when both keys are absent.
            if (!hasX && !hasY)
                return false;

            int x = hasX ? xToken.Value<int>() : 0;
            int y = hasY ? yToken.Value<int>() : 0;
            spawn = new Vector2Int(x, y);
            return true;
        }
        catch (System.Exception e)
        {
            // Parse errors and token conversion errors are logged, and the method returns false.
            Debug.LogWarning($"[GameFlowController] Failed parsing spawn metadata for room '{roomId}': {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// Infers a spawn at the center of the bounding box of every tile on every layer of the room's
    /// JSON map, rounding down.
    /// </summary>
    private static bool TryInferSpawnFromMap(string roomId, out Vector2Int spawn)
    {
        spawn = default;

        string roomPath = Path.Combine(Application.streamingAssetsPath, "Data", "Rooms", roomId + ".json");
        if (!File.Exists(roomPath))
            return false;

        try
        {
            MapFile map = JsonUtility.FromJson<MapFile>(File.ReadAllText(roomPath));
            if (map?.layers == null)
                return false;

            int minX = int.MaxValue;
            int maxX = int.MinValue;
            int minY = int.MaxValue;
            int maxY = int.MinValue;
            bool foundAny = false;

            foreach (var layer in map.layers)
            {
                // Layers with no tile list are skipped and do not affect the bounds.
                if (layer?.tiles == null) continue;
                foreach (var tile in layer.tiles)
                {
                    foundAny = true;
                    if (tile.x < minX) minX = tile.x;
                    if (tile.x > maxX) maxX = tile.x;
                    if (tile.y < minY) minY = tile.y;
                    if (tile.y > maxY) maxY = tile.y;
                }
            }

            // A map with no tiles on any layer gives no spawn.
            if (!foundAny)
                return false;

            // Example: tile x from 2 to 9 gives 2 + floor(3.5) = 5, and y from 0 to 4 gives 0 + 2
            // = 2, so the spawn is (5,2).
            int centerX = minX + Mathf.FloorToInt((maxX - minX) / 2f);
            int centerY = minY + Mathf.FloorToInt((maxY - minY) / 2f);
            spawn = new Vector2Int(centerX, centerY);
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[GameFlowController] Failed inferring spawn for room '{roomId}': {e.Message}");
        }

        return false;
    }

    public void EnterGeneratedBar(int width = 16, int height = 16)
    {
        BootstrapSettings.DisableBootstraps = true;
        // The bar map is generated in memory and stored as the generated map, while the room and
        // pool are cleared.
        ExpeditionState.Instance.generatedMap = SimpleMapGenerator.GenerateBar(width, height);
        ExpeditionState.Instance.currentRoomPool = null;
        ExpeditionState.Instance.currentRoom = null;
        FieldSceneLoader.LoadField();
    }

    public System.Collections.IEnumerator EnterGeneratedBarAsync(int width = 16, int height = 16)
    {
        BootstrapSettings.DisableBootstraps = true;
        // Same as EnterGeneratedBar, but yields until the field load finishes.
        ExpeditionState.Instance.generatedMap = SimpleMapGenerator.GenerateBar(width, height);
        ExpeditionState.Instance.currentRoomPool = null;
        ExpeditionState.Instance.currentRoom = null;
        yield return FieldSceneLoader.LoadFieldAsync();
    }

    public AsyncOperation BeginEnterGeneratedBar(int width = 16, int height = 16)
    {
        BootstrapSettings.DisableBootstraps = true;
        // Same as EnterGeneratedBar, but returns the load's AsyncOperation.
        ExpeditionState.Instance.generatedMap = SimpleMapGenerator.GenerateBar(width, height);
        ExpeditionState.Instance.currentRoomPool = null;
        ExpeditionState.Instance.currentRoom = null;
        return FieldSceneLoader.BeginLoadField();
    }

    public void EnterSlayRecruit()
    {
        BootstrapSettings.DisableBootstraps = true;
        // The scene switch itself is done by the transition component's enter sequence.
        GetSlayRecruitSceneTransition().PlayEnter();
    }

    public void ReturnToSlayMapFromRecruit()
    {
        BootstrapSettings.DisableBootstraps = true;
        // Runs the transition component's exit sequence.
        GetSlayRecruitSceneTransition().PlayExit();
    }

    /// <summary>
    /// Finds the transition component on this GameObject or adds one, then caches it in the field
    /// for later calls.
    /// </summary>
    private SlayRecruitSceneTransition GetSlayRecruitSceneTransition()
    {
        if (slayRecruitSceneTransition == null)
        {
            slayRecruitSceneTransition = GetComponent<SlayRecruitSceneTransition>();
            if (slayRecruitSceneTransition == null)
                slayRecruitSceneTransition = gameObject.AddComponent<SlayRecruitSceneTransition>();
        }

        return slayRecruitSceneTransition;
    }

    /// <summary>
    /// The return target is decided before anything is hidden. The map screen is hidden when
    /// returning to the map; otherwise the field is hidden.
    /// </summary>
    public void StartBattle(string formationId, bool holdStart = false)
    {
        bool returnToSlayMap = ShouldReturnToSlayMap();
        if (returnToSlayMap)
        {
            ScreenHost.SetVisible(GameScreen.Map, false);
        }
        else
        {
            FieldSceneLoader.Instance?.HideField();
        }
        BootstrapSettings.DisableBootstraps = true;
        ExpeditionState.Instance.currentFormation = formationId;
        // The formation id is recorded only for battles that return to the map screen; field
        // battles record null.
        RunLauncher.RecordBattleStart(returnToSlayMap ? formationId : null);
        BattleSceneLoader.LoadBattle(holdStart);
    }

    /// <summary>
    /// Forgets the recorded battle start, clears any duel, and runs the restore coroutine on this
    /// persistent object.
    /// </summary>
    public void EndBattle()
    {
        RunLauncher.ForgetBattleStart();
        ExpeditionState.Instance?.ClearDuel();
        StartCoroutine(EndBattleRoutine());
    }

    /// <summary>
    /// With no FieldSceneLoader, battles always return to the map. Otherwise they return to the map
    /// only when the return variable holds exactly SlayMapReturnScene.
    /// </summary>
    private static bool ShouldReturnToSlayMap()
    {
        if (FieldSceneLoader.Instance == null)
            return true;
        ExpeditionState state = ExpeditionState.Instance;
        if (state == null)
            return false;
        var value = state.GetExpeditionVars(BattleReturnSceneKey);
        return value.Type == DataType.String && value.String == SlayMapReturnScene;
    }

    public System.Collections.IEnumerator EndBattleRoutine()
    {
        if (ShouldReturnToSlayMap())
        {
            // The return variable is cleared so that a later field battle does not also return to
            // the map.
            ExpeditionState.Instance.ClearExpeditionVar(BattleReturnSceneKey);
            BootstrapSettings.DisableBootstraps = true;

            // Headless battle runs: no transition cover, no screen
            // juggling — just hand the outcome back.
            if (HeadlessRun.Current != null && HeadlessRun.Current.At == HeadlessRun.Stage.Fight)
            {
                // In a headless fight stage, only the outcome is handed back; no screens are
                // touched and the map tracker stays locked.
                HeadlessRun.Current.FightOver();
                yield break;
            }

            // When the map screen is not open, it is opened fresh after the battle unloads, with
            // no transition.
            if (!ScreenHost.IsOpen(GameScreen.Map))
            {
                BattleSceneLoader.Instance?.UnloadBattle();
                ScreenHost.Open(GameScreen.Map, true);
                UnlockSlayMap();
                yield break;
            }

            // The cover transition is skipped when there is no TransitionManager or when AgentMode
            // is active.
            bool transition = TransitionManager.Instance != null && !AgentMode.Active;
            if (transition)
                yield return TransitionManager.Instance.CoverWithLastBattleTransition();

            // The map is shown and brought to the front before the battle is unloaded, so the swap
            // happens under the cover.
            ScreenHost.SetVisible(GameScreen.Map, true);
            ScreenHost.BringToFront(GameScreen.Map);
            BattleSceneLoader.Instance?.UnloadBattle();
            ScreenHost.Close(GameScreen.Battle);

            // The cover comes off last, once the map beneath is shown.
            if (transition)
                yield return TransitionManager.Instance.RevealFromLastBattle();

            UnlockSlayMap();
            yield break;
        }

        // Field path: the field is shown, then covered, and then the battle is unloaded and its
        // screen closed before the reveal.
        FieldSceneLoader.Instance.ShowField();
        if (TransitionManager.Instance != null)
            yield return TransitionManager.Instance.CoverWithLastBattleTransition();

        BattleSceneLoader.Instance?.UnloadBattle();
        ScreenHost.Close(GameScreen.Battle);

        if (TransitionManager.Instance != null)
            yield return TransitionManager.Instance.RevealFromLastBattle();

        // Clears isMoving on the first RoomPlayerController found, if there is one.
        RoomPlayerController player = FindObjectOfType<RoomPlayerController>();
        if (player != null)
            player.isMoving = false;

        // Consume one pending battle for the room the battle was fought in.
        ExpeditionState state = ExpeditionState.Instance;
        if (state != null)
        {
            // Reads the room the battle was fought in and decrements that room's pending battle
            // counter, never below zero. Room 4 with a pending count of 2 sets "pending_battle_4"
            // to 1, and a count of 0 is left alone.
            var battleRoom = state.GetExpeditionVars("current_battle_room");
            if (battleRoom.Type == DataType.Number)
            {
                int battleRoomId = (int)battleRoom.Number;
                string key = $"pending_battle_{battleRoomId}";
                var pending = state.GetExpeditionVars(key);
                int pendingCount = pending.Type == DataType.Number ? (int)pending.Number : 0;
                if (pendingCount > 0)
                    state.SetExpeditionVars(key, DynValue.NewNumber(pendingCount - 1));
            }
        }

        // Waits one frame after the restore, then asks FloorController, if one exists, to check
        // whether all enemies are dead.
        yield return null;
        var floorController = FloorController.Instance;
        floorController?.CheckAllEnemiesDead();
    }

    /// <summary>
    /// Unlocks the map player tracker when one exists; both map return paths end here.
    /// </summary>
    private static void UnlockSlayMap()
    {
        if (Map.MapPlayerTracker.Instance != null)
            Map.MapPlayerTracker.Instance.Locked = false;
    }
}
