/*
 * Sets up the game's MoonSharp Lua runtime. A lazily created singleton first registers the C#
 * wrapper and JSON record types with UserData so Lua can read them. It then loads core.lua from
 * StreamingAssets into a script built by CreateConfiguredScript. That factory is public and
 * static, so any caller gets a script with the same bridge: a module loader rooted at
 * Data/System/Core and Data/System, and globals that read or change the current expedition,
 * battle, floor, item pools and meta-progression. LoadSystemScript overrides a few globals, adds
 * its own require, and runs the file; ReloadSystemScripts then seeds helper modules into
 * package.loaded.
 */
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using UnityEngine;
using System.IO;

/// <summary>
/// Singleton that owns the shared core script. The private constructor runs Initialize, and
/// Instance calls Initialize again only when the flag is still false.
/// </summary>
public class LuaEnvironment {
    private static LuaEnvironment _instance;
    /// <summary>
    /// Set at the very start of Initialize, before any registration or script loading, so a second
    /// call returns at once even if that earlier work threw partway through.
    /// </summary>
    private bool initialized = false;

    /// <summary>
    /// The first access constructs the instance, and its constructor does the full registration and
    /// core.lua load. Later accesses return the same object.
    /// </summary>
    public static LuaEnvironment Instance {
        get {
            if (_instance == null) {
                _instance = new LuaEnvironment();
            } else if (!_instance.initialized) {
                _instance.Initialize();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Null when core.lua is missing or does not return a table. Each ReloadSystemScripts call
    /// replaces it with a brand-new Script, so references taken earlier keep pointing at the old
    /// one.
    /// </summary>
    public Script CoreScript { get; private set; }

    private LuaEnvironment() {
        Initialize();
    }

    /// <summary>
    /// Type registration must run before any script is created, so Lua sees these wrappers as
    /// userdata. The system scripts are loaded only afterwards, at the end.
    /// </summary>
    public void Initialize() {
        if (initialized) return;
        initialized = true;

        UserData.RegisterType<BattleLua>();
        UserData.RegisterType<FormationLua>();
        UserData.RegisterType<ExpeditionLua>();
        UserData.RegisterType<RoomLua>();
        UserData.RegisterType<UnitMemberLua>();
        UserData.RegisterType<PartyMemberLua>();
        UserData.RegisterType<EnemyMemberLua>();
        UserData.RegisterType<BattleUnitLua>();
        
        // The list types use reflection access so that List properties returned by the wrappers
        // can be indexed and their methods called from Lua.
        UserData.RegisterType<List<ExpeditionLua>>(InteropAccessMode.Reflection);
        UserData.RegisterType<List<BattleUnitLua>>(InteropAccessMode.Reflection);
        UserData.RegisterType<List<UnitMemberLua>>(InteropAccessMode.Reflection);
        UserData.RegisterType<List<StatusLua>>(InteropAccessMode.Reflection);
        UserData.RegisterType<BattleEnemyLua>();
        UserData.RegisterType<BattlePlayerLua>();
        UserData.RegisterType<EnemyBehaviorLua>();
        UserData.RegisterType<ActionLua>();
        UserData.RegisterType<PassiveLua>();
        UserData.RegisterType<StatusLua>();
        UserData.RegisterType<HitterLua>();
        UserData.RegisterType<EquipmentLua>();
        UserData.RegisterType<RoomObjectLua>();
        UserData.RegisterType<FieldMovementLua>();
        UserData.RegisterType<FieldItemContextLua>();
        UserData.RegisterType<EventLua>();
        UserData.RegisterType<LuaRNG>();
        UserData.RegisterType<System.Collections.IEnumerator>(); // For coroutine objects returned by Lua
        UserData.RegisterType<ResumeToken>();
        
        // Registers the JSON definition records so that data objects handed to Lua expose their
        // fields.
        UserData.RegisterType<BaseJson>();
        UserData.RegisterType<ActionJson>();
        UserData.RegisterType<PassiveJson>();
        UserData.RegisterType<ConsumableJson>();
        UserData.RegisterType<FieldObjectJson>();
        UserData.RegisterType<FieldObjectSpawnJson>();
        UserData.RegisterType<FormationJson>();
        UserData.RegisterType<MovementJson>();
        UserData.RegisterType<PassiveJson>();
        UserData.RegisterType<RoomJson>();
        UserData.RegisterType<StatusJson>();
        UserData.RegisterType<EventJson>();
        UserData.RegisterType<HitResult>();

        // Load system scripts
        ReloadSystemScripts();
    }

    /// <summary>
    /// Returns null when the file is absent or its top-level chunk returns something other than a
    /// table. The globals below are assigned before the file runs, so core.lua's top-level code can
    /// already call them.
    /// </summary>
    private Script LoadSystemScript(string fileName) {
        string path = Path.Combine(Application.streamingAssetsPath, "Data/System/Core", fileName);
        if (!File.Exists(path)) {
            Debug.LogWarning($"[LuaEnvironment] System script not found: {path}");
            return null;
        }

        // CreateConfiguredScript has already installed globals with many of these same names; each
        // assignment below replaces that entry on this script only.
        Script script = CreateConfiguredScript();

        // Shared functions
        script.Globals["DerivedStatMin"] = (System.Func<string, double>)(id => { 
            var stat = GameDatabase.Instance.GetDerivedStat(id); 
            return stat?.min ?? double.NegativeInfinity; 
        });
        // Mirrors DerivedStatMin: an unknown id yields positive infinity, so the upper clamp never
        // applies.
        script.Globals["DerivedStatMax"] = (System.Func<string, double>)(id => { 
            var stat = GameDatabase.Instance.GetDerivedStat(id); 
            return stat?.max ?? double.PositiveInfinity; 
        });
        script.Globals["IsCoreStat"] = (System.Func<string, bool>)IsCoreStat;

        // This replaces the LuaRNG instance that CreateConfiguredScript created, so the core
        // script ends up with a fresh generator object of its own.
        script.Globals["rng"] = UserData.Create(new LuaRNG()); // Single default stream for reward vars.

        // Builds a new 1-based table on every call, wrapping each member in a new PartyMemberLua.
        // When there is no party, the result is an empty table rather than nil.
        script.Globals["GetParty"] = (System.Func<Table>)(() => {
            Table t = new Table(script);
            var members = ExpeditionState.Instance.party?.PartyMembers;
            if (members != null) {
                int i = 1;
                foreach (var m in members) {
                    t.Set(i++, UserData.Create(new PartyMemberLua(m)));
                }
            }
            return t;
        });
        // Returns 4 when there is no expedition.
        script.Globals["GetFieldedPartySize"] = (System.Func<int>)(() => ExpeditionState.Instance?.FieldedPartySize ?? 4);
        // Returns an empty table whenever no BattleController exists, for example outside combat.
        script.Globals["GetBattlePlayers"] = (System.Func<Table>)(() => {
            Table t = new Table(script);
            if (BattleController.Instance != null) {
                int i = 1;
                foreach (var p in BattleController.Instance.playerUnits) {
                    t.Set(i++, UserData.Create(new BattlePlayerLua(p)));
                }
            }
            return t;
        });
        // Returns a copy, so Lua changes to the list never reach the expedition's own collection.
        script.Globals["GetUnlockedJobs"] = (System.Func<List<string>>)(() => {
            return new List<string>(ExpeditionState.Instance.GloballyUnlockedJobs);
        });
        script.Globals["GetAllJobIds"] = (System.Func<List<string>>)(() => {
            List<string> jobs = new List<string>();
            // Keeps only jobs that MetaProgression reports as available in the current run, in
            // database order.
            foreach (var j in GameDatabase.Instance.JobDb.All) if (MetaProgression.IsJobAvailableThisRun(j.id)) jobs.Add(j.id);
            return jobs;
        });
        script.Globals["GetAllCoreStatIds"] = (System.Func<List<string>>)(() => {
            List<string> stats = new List<string>();
            foreach (var s in GameDatabase.Instance.CoreStatDb.All) stats.Add(s.id);
            return stats;
        });
        script.Globals["GetSigilDisplayName"] = (System.Func<string, string>)(id => {
            // Passives and actions share the id grammar; passive first.
            var p = GameDatabase.Instance.Get<PassiveJson>(id);
            if (p != null) return p.displayName;
            var a = GameDatabase.Instance.Get<ActionJson>(id);
            // When neither the passive nor the action table knows the id, the raw id comes back
            // unchanged, for example "foo" returns "foo".
            return a?.displayName ?? id;
        });
        // Core stats are checked before derived stats, and the raw id is the last resort.
        script.Globals["GetStatDisplayName"] = (System.Func<string, string>)(id => {
            var s = GameDatabase.Instance.GetCoreStat(id);
            if (s != null) return s.displayName;
            var d = GameDatabase.Instance.GetDerivedStat(id);
            return d?.displayName ?? id;
        });
        script.Globals["GetJobDisplayName"] = (System.Func<string, string>)(id => {
            var j = GameDatabase.Instance.GetJob(id);
            return j?.displayName ?? id;
        });
        script.Globals["GetActionType"] = (System.Func<string, string>)(id => {
            var a = GameDatabase.Instance.GetAction(id);
            // Otherwise returns the enum name in lower case.
            return a?.Type.ToString().ToLowerInvariant(); // null when the action id doesn't exist
        });
        // Each Lua table key is turned into a string and each value into a CLR object. A nil table
        // leaves data null. ignorePlayer is not set here, unlike in SpawnFieldObjectExact.
        script.Globals["SpawnFieldObject"] = (System.Action<string, int, int, string, string, Table>)((id, x, y, sprite, move, dataTbl) => {
            var spawn = new FieldObjectSpawnJson { x = x, y = y, fieldObjectId = id, fieldSprite = sprite, fieldMovement = move, data = null };
            if (dataTbl != null) {
                var data = new Dictionary<string, object>();
                foreach (var pair in dataTbl.Pairs) data[pair.Key.CastToString()] = pair.Value.ToObject();
                spawn.data = data;
            }
            FloorController.Instance.SpawnFieldObject(spawn);
        });
        // Identical to SpawnFieldObject except that the spawn record sets ignorePlayer to true.
        script.Globals["SpawnFieldObjectExact"] = (System.Action<string, int, int, string, string, Table>)((id, x, y, sprite, move, dataTbl) => {
            var spawn = new FieldObjectSpawnJson { x = x, y = y, fieldObjectId = id, fieldSprite = sprite, fieldMovement = move, data = null, ignorePlayer = true };
            if (dataTbl != null) {
                var data = new Dictionary<string, object>();
                foreach (var pair in dataTbl.Pairs) data[pair.Key.CastToString()] = pair.Value.ToObject();
                spawn.data = data;
            }
            FloorController.Instance.SpawnFieldObject(spawn);
        });
        script.Globals["IsCellWalkable"] = (System.Func<int, int, bool>)((x, y) => FloorController.Instance.IsCellWalkable(x, y));

        // The callback asks ctx for the calling script rather than capturing this one, so the wait
        // is built for whichever script made the call.
        Table waitTable = new Table(script);
        waitTable["seconds"] = DynValue.NewCallback((ctx, args) => {
            float seconds = (float)args[0].Number;
            return Wait.seconds(ctx.GetScript(), seconds);
        });
        script.Globals["Wait"] = waitTable;

        // Modules are resolved through the configured script loader and recorded in package.loaded.
        script.Globals["require"] = DynValue.NewCallback((ctx, args) => {
            string moduleName = args[0].CastToString();
            // The module text comes from the configured loader, cast to ScriptLoaderBase. Any
            // result that is not a string is treated as a missing module and raises a Lua error.
            string moduleCode = ((ScriptLoaderBase)script.Options.ScriptLoader).LoadFile(moduleName, script.Globals) as string;
            if (moduleCode == null) {
                throw new ScriptRuntimeException("Could not load Lua module '" + moduleName + "'");
            }
            // Every call compiles and runs the module again, using its name as the chunk name.
            // package.loaded is only written here, never read, so a seeded entry is replaced by
            // the fresh result.
            DynValue module = script.DoString(moduleCode, null, moduleName);
            script.Globals.Get("package").Table.Get("loaded").Table.Set(moduleName, module);
            return module;
        });

        // The file runs inside the script configured above, with the file name as the chunk name
        // used in error messages.
        string code = File.ReadAllText(path);
        DynValue result = script.DoString(code, null, fileName);
        // __name is set only after the chunk has run, so core.lua's top-level code cannot see it.
        script.Globals["__name"] = fileName;
        // A non-table result makes this method return null, which leaves CoreScript null and skips
        // PreloadHelpers.
        if (result.Type != DataType.Table) {
            Debug.LogError("[LuaEnvironment] core.lua did not return a table!");
            return null;
        }
        // The returned module table is published as the global core for later calls into this
        // script.
        script.Globals["core"] = result;

        return script;
    }

    /// <summary>Key items spawn with the Lua-facing grammar "keyitem:&lt;scope&gt;:&lt;base-item-id&gt;".</summary>
    private static bool IsKeyItemId(string id) =>
        !string.IsNullOrWhiteSpace(id) && id.StartsWith("keyitem:", System.StringComparison.OrdinalIgnoreCase)
        && GameDatabase.Instance?.Get<KeyItemJson>(id) != null;

    /// <summary>
    /// Replaces the core script with a new one and, only when it loaded, seeds the helper modules.
    /// </summary>
    public void ReloadSystemScripts() {
        CoreScript = LoadSystemScript("core.lua");
        if (CoreScript != null) {
            PreloadHelpers(CoreScript);
        }
    }

    /// <summary>Runs the helper modules core.lua requires and seeds their results straight into
    /// package.loaded under their module names.</summary>
    private static void PreloadHelpers(Script script) {
        // Both helpers are read from Data/System rather than Data/System/Core, and they run after
        // core.lua has already executed.
        string[] helpers = { "helper", "room_defaults" };
        Table loaded = script.Globals.Get("package").Table.Get("loaded").Table;
        foreach (var helper in helpers) {
            string path = Path.Combine(Application.streamingAssetsPath, "Data/System", helper + ".lua");
            // A missing helper file is skipped without any log message.
            if (!File.Exists(path)) continue;
            string code = File.ReadAllText(path);
            DynValue result = script.DoString(code, null, helper + ".lua");
            // Only a table result is recorded; any other return value leaves package.loaded
            // unchanged for that name.
            if (result.Type == DataType.Table) loaded.Set(helper, result);
        }
    }

    /// <summary>
    /// Same effect as ReloadSystemScripts.
    /// </summary>
    public void ReloadCoreScript() {
        ReloadSystemScripts();
    }

    /// <summary>
    /// True when statId is a declared core stat.
    /// </summary>
    public static bool IsCoreStat(string statId) =>
        GameDatabase.Instance.CoreStatDb.Get(statId) != null;

    /// <summary>
    /// Step count of a w x h room. Taken from room_defaults' <c>getDefaultStepCount</c> when the
    /// core script provides it; otherwise (w+h) * 1.25 floored.
    /// </summary>
    public static int GetDefaultRoomStepCount(int width, int height) {
        // Reading Instance builds the environment on first use, which also loads core.lua.
        Script script = Instance.CoreScript;
        // Without a core script the fallback formula applies; for example, 6 by 4 gives (10 ×
        // 1.25) = 12.5, truncated to 12.
        if (script == null) return (int)((width + height) * 1.25f);
        try {
            DynValue require = script.Globals.Get("require");
            // The Lua path is taken only when the global require is a Lua function; any other type
            // skips straight to the fallback.
            if (require.Type == DataType.Function) {
                DynValue helper = require.Function.Call(DynValue.NewString("room_defaults"));
                if (helper.Type == DataType.Table) {
                    DynValue fn = helper.Table.Get("getDefaultStepCount");
                    if (fn.Type == DataType.Function) {
                        DynValue result = script.Call(fn, DynValue.NewNumber(width), DynValue.NewNumber(height));
                        // The Lua result is truncated toward zero, so 12.9 becomes 12. Non-number
                        // results fall through to the formula.
                        if (result.Type == DataType.Number) return (int)result.Number;
                    }
                }
            }
        } catch (ScriptRuntimeException e) {
            Debug.LogError("[LuaEnvironment] getDefaultStepCount runtime error: " + e.DecoratedMessage);
        } catch (System.Exception e) {
            Debug.LogError("[LuaEnvironment] getDefaultStepCount error: " + e.Message);
        }
        return (int)((width + height) * 1.25f);
    }

    /// <summary>
    /// Each call returns a fresh script. Every lambda below captures that script, so the tables
    /// they build belong to it. Callers that need the core-only globals must go through
    /// LoadSystemScript.
    /// </summary>
    public static Script CreateConfiguredScript() {
	        Script script = new Script(CoreModules.Preset_Complete);
        LuaMainStacks.Shrink(script);
	        // Lua print output goes to the Unity console with a "[Lua]" prefix.
	        script.Options.DebugPrint = s => { Debug.Log("[Lua] " + s); };
	
	        DebugScriptLoader loader = new DebugScriptLoader();
        // In each path, "?" is replaced by the module name. Backslashes become forward slashes,
        // and the Core folder comes first, so require("helper") tries Core/helper.lua before
        // System/helper.lua.
        loader.ModulePaths = new[] { 
            Application.streamingAssetsPath.Replace("\\", "/") + "/Data/System/Core/?.lua" ,
            Application.streamingAssetsPath.Replace("\\", "/") + "/Data/System/?.lua"
        };
        // LUA_PATH is ignored, so only the two paths above are searched.
        loader.IgnoreLuaPathGlobal = true;
        script.Options.ScriptLoader = loader;

        // The flag is read at each call, so toggling DamageBreakdowns takes effect without
        // rebuilding the script.
        script.Globals["AdvancedTooltips"] = (System.Func<bool>)(() => DamageBreakdowns.Enabled);
        script.Globals["RecordDamageBreakdown"] = (System.Func<string, string, int>)DamageBreakdowns.Record;

        StoryLua.Register(script);

        Table waitTable = new Table(script);
        waitTable["seconds"] = DynValue.NewCallback((ctx, args) => {
            float seconds = (float)args[0].Number;
            return Wait.seconds(ctx.GetScript(), seconds);
        });
        script.Globals["Wait"] = waitTable;

        // play returns whether BattleSounds reported success. Volume and pitch default to 1 when
        // they are missing or not numbers. A call with no arguments passes nil as the sound.
        Table soundTable = new Table(script);
        soundTable["play"] = DynValue.NewCallback((ctx, args) => {
            float volume = args.Count > 1 && args[1].Type == DataType.Number ? (float)args[1].Number : 1f;
            float pitch = args.Count > 2 && args[2].Type == DataType.Number ? (float)args[2].Number : 1f;
            return DynValue.NewBoolean(BattleSounds.PlayValue(args.Count > 0 ? args[0] : DynValue.Nil, volume, pitch));
        });
        // exists is false for no argument or a non-string argument.
        soundTable["exists"] = DynValue.NewCallback((ctx, args) =>
            DynValue.NewBoolean(args.Count > 0 && args[0].Type == DataType.String && SoundLibrary.Exists(args[0].String)));
        script.Globals["Sound"] = soundTable;

        // Every configured script gets its own LuaRNG object.
        script.Globals["rng"] = UserData.Create(new LuaRNG());

        script.Globals["GetParty"] = (System.Func<Table>)(() => {
            Table t = new Table(script);
            var members = ExpeditionState.Instance.party?.PartyMembers;
            if (members != null) {
                int i = 1;
                foreach (var m in members) {
                    t.Set(i++, UserData.Create(new PartyMemberLua(m)));
                }
            }
            return t;
        });
        script.Globals["GetFieldedPartySize"] = (System.Func<int>)(() => ExpeditionState.Instance?.FieldedPartySize ?? 4);
        script.Globals["GetBattlePlayers"] = (System.Func<Table>)(() => {
            Table t = new Table(script);
            if (BattleController.Instance != null) {
                int i = 1;
                foreach (var p in BattleController.Instance.playerUnits) {
                    t.Set(i++, UserData.Create(new BattlePlayerLua(p)));
                }
            }
            return t;
        });
        script.Globals["GetUnlockedJobs"] = (System.Func<List<string>>)(() => {
            return new List<string>(ExpeditionState.Instance.GloballyUnlockedJobs);
        });
        script.Globals["GetAllJobIds"] = (System.Func<List<string>>)(() => {
            List<string> jobs = new List<string>();
            foreach (var j in GameDatabase.Instance.JobDb.All) if (MetaProgression.IsJobAvailableThisRun(j.id)) jobs.Add(j.id);
            return jobs;
        });
        script.Globals["GetAllCoreStatIds"] = (System.Func<List<string>>)(() => {
            List<string> stats = new List<string>();
            foreach (var s in GameDatabase.Instance.CoreStatDb.All) stats.Add(s.id);
            return stats;
        });
        script.Globals["GetSigilDisplayName"] = (System.Func<string, string>)(id => {
            var p = GameDatabase.Instance.Get<PassiveJson>(id);
            if (p != null) return p.displayName;
            var a = GameDatabase.Instance.Get<ActionJson>(id);
            return a?.displayName ?? id;
        });
        script.Globals["GetStatDisplayName"] = (System.Func<string, string>)(id => {
            var s = GameDatabase.Instance.GetCoreStat(id);
            if (s != null) return s.displayName;
            var d = GameDatabase.Instance.GetDerivedStat(id);
            return d?.displayName ?? id;
        });
        script.Globals["GetJobDisplayName"] = (System.Func<string, string>)(id => {
            var j = GameDatabase.Instance.GetJob(id);
            return j?.displayName ?? id;
        });
        script.Globals["GetActionType"] = (System.Func<string, string>)(id => {
            var a = GameDatabase.Instance.GetAction(id);
            return a?.Type.ToString().ToLowerInvariant();
        });
	        script.Globals["SpawnFieldObject"] = (System.Action<string, int, int, string, string, Table>)((id, x, y, sprite, move, dataTbl) => {
            var spawn = new FieldObjectSpawnJson { x = x, y = y, fieldObjectId = id, fieldSprite = sprite, fieldMovement = move, data = null };
            if (dataTbl != null) {
                var data = new Dictionary<string, object>();
                foreach (var pair in dataTbl.Pairs) data[pair.Key.CastToString()] = pair.Value.ToObject();
                spawn.data = data;
            }
            FloorController.Instance.SpawnFieldObject(spawn);
        });
        script.Globals["SpawnFieldObjectExact"] = (System.Action<string, int, int, string, string, Table>)((id, x, y, sprite, move, dataTbl) => {
            var spawn = new FieldObjectSpawnJson { x = x, y = y, fieldObjectId = id, fieldSprite = sprite, fieldMovement = move, data = null, ignorePlayer = true };
            if (dataTbl != null) {
                var data = new Dictionary<string, object>();
                foreach (var pair in dataTbl.Pairs) data[pair.Key.CastToString()] = pair.Value.ToObject();
                spawn.data = data;
            }
            FloorController.Instance.SpawnFieldObject(spawn);
        });
        script.Globals["IsCellWalkable"] = (System.Func<int, int, bool>)((x, y) => FloorController.Instance.IsCellWalkable(x, y));

	        // Inventory/economy/formation/event pools.
        script.Globals["AddItem"] = (System.Action<string, int>)((id, count) => {
            if (LuaEnvironment.IsKeyItemId(id)) ExpeditionState.Instance.AddKeyItem(id);
            else ExpeditionState.Instance.Inventory.Add(id, count);
            BattleLog.ItemObtained(id, count);
            EpithetTracker.OnItemObtained();
            TutorialTips.OnItemGained(id);
        });
        script.Globals["AddGold"] = (System.Action<int>)(amount => ExpeditionState.Instance.AddGold(amount));
        // Reports 0 gold when no expedition exists.
        script.Globals["GetGold"] = (System.Func<int>)(() => ExpeditionState.Instance != null ? ExpeditionState.Instance.Gold : 0);
        // Sums the counts across battle item slots, so slots holding 2 and 3 give 5.
        script.Globals["GetBattleItemCount"] = (System.Func<int>)(() => {
            if (ExpeditionState.Instance == null) return 0;
            int n = 0;
            foreach (var slot in ExpeditionState.Instance.Inventory.GetBattleItems()) n += slot.count;
            return n;
        });
	        script.Globals["HasKeyItem"] = (System.Func<string, bool>)(id => ExpeditionState.Instance != null && ExpeditionState.Instance.HasKeyItem(id));
	        // Rift (progression system).
	        script.Globals["RiftKnown"] = (System.Func<bool>)(() => Rift.ShardsOffered(ExpeditionState.Instance));
	        script.Globals["IsBurningFight"] = (System.Func<bool>)(() => Rift.IsBurningFight(ExpeditionState.Instance));
	        script.Globals["GetShardCount"] = (System.Func<int>)(() => Rift.ShardCount(ExpeditionState.Instance));
	        script.Globals["ShardLastChance"] = (System.Func<string, bool>)(id => Rift.IsLastChance(ExpeditionState.Instance, id));
	        // Returns false when there is no expedition or the id is not a shard; otherwise
	        // returns whatever AddKeyItem reports.
	        script.Globals["TakeShard"] = (System.Func<string, bool>)(id => ExpeditionState.Instance != null
	            && Rift.IsShard(id) && ExpeditionState.Instance.AddKeyItem(id));
	        // Removes every shard id from the key items, then sets the rift stage to 1. Nothing
	        // happens without an expedition.
	        script.Globals["EnterRift"] = (System.Action)(() => {
	            var e = ExpeditionState.Instance;
	            if (e == null) return;
	            foreach (var shard in Rift.ShardIds) e.RemoveKeyItem(shard);
	            e.RiftStage = 1;
	        });
	        // Collects the active action ids of every relic in the spell_relics pool. Blanks are
	        // skipped, and duplicates are dropped case-insensitively with the first spelling kept,
	        // so "Fire" then "fire" yields only "Fire". Order follows the pool, then each relic's
	        // actives.
	        script.Globals["GetSpellPool"] = (System.Func<Table>)(() => {
	            Table t = new Table(script);
	            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
	            foreach (var equipId in ItemPools.GetPool("spell_relics")) {
	                var relic = GameDatabase.Instance?.Get<EquipmentJson>(equipId);
	                if (relic?.actives == null) continue;
	                foreach (var actionId in relic.actives) {
	                    if (string.IsNullOrWhiteSpace(actionId) || !seen.Add(actionId)) continue;
	                    t.Append(DynValue.NewString(actionId));
	                }
	            }
	            return t;
	        });
	        // Act progression.
	        script.Globals["GetCurrentAct"] = (System.Func<int>)(() => ExpeditionState.Instance != null ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct) : 1);
	        // The new act counts from at least 1, so a stored 0 or 1 both become 2. The slay map,
	        // used event ids and last elite and boss formation ids are reset, so the new act
	        // starts without them.
	        script.Globals["AdvanceAct"] = (System.Action)(() => {
	            var e = ExpeditionState.Instance;
	            if (e == null) return;
	            e.CurrentAct = Mathf.Max(1, e.CurrentAct) + 1;
	            e.PendingActClear = false;
	            e.currentSlayMap = null;
	            e.UsedEventIds.Clear();
	            FormationPools.LastEliteFormationId = string.Empty;
	            FormationPools.LastBossFormationId = string.Empty;
	        });
	        // Run-end ledger.
	        script.Globals["GetRunStat"] = (System.Func<string, double>)(name => {
	            var e = ExpeditionState.Instance;
	            if (e == null) return 0d;
	            switch ((name ?? string.Empty).ToLowerInvariant()) {
	                case "exp": return e.TotalExpAwarded;
	                case "jp": return e.TotalJpAwarded;
	                case "battles": return e.BattlesCompleted;
	                case "gold": return e.Gold;
	                case "floor": return e.currentFloorNumber;
	                case "time": return e.RunTimeSeconds;
	                default: return 0d;
	            }
	        });
	        // Copies the pending ids into a new array table; it is empty without an expedition.
	        script.Globals["GetPendingBossRewards"] = (System.Func<Table>)(() => {
	            Table t = new Table(script);
	            var e = ExpeditionState.Instance;
	            if (e != null) foreach (var id in e.PendingBossRewardIds) t.Append(DynValue.NewString(id));
	            return t;
	        });
	        // All pending rewards are cleared whether or not the claim succeeds, so a blank id
	        // returns false yet still empties the list.
	        script.Globals["ClaimBossReward"] = (System.Func<string, bool>)(id => {
	            var e = ExpeditionState.Instance;
	            if (e == null) return false;
	            bool taken = !string.IsNullOrWhiteSpace(id) && e.AddKeyItem(id);
	            e.PendingBossRewardIds.Clear();
	            return taken;
	        });
	        // Threads the value through the named hook of each effect passive on every owned key
	        // item, with each numeric result feeding the next. For example, 10 becomes 12 under
	        // one hook and 15 under the next, so 15 is returned. Non-number results are ignored.
	        // Each hook runs in its passive's own script, and a Lua error there is logged and
	        // skipped.
	        script.Globals["RunEffectNumber"] = (System.Func<string, double, double>)((hookName, value) => {
	            var e = ExpeditionState.Instance;
	            if (e == null || string.IsNullOrWhiteSpace(hookName)) return value;
	            foreach (var item in e.GetOwnedKeyItems()) {
	                if (item?.keyItemEffects == null) continue;
	                foreach (var passiveId in item.keyItemEffects) {
	                    var header = GameDatabase.Instance?.GetPassive(passiveId);
	                    var fn = header?.Table?.Get(hookName);
	                    if (fn == null || fn.Type != DataType.Function) continue;
	                    try {
	                        var result = header.Script.Call(fn, value);
	                        if (result.Type == DataType.Number) value = result.Number;
	                    } catch (ScriptRuntimeException ex) {
	                        Debug.LogError($"[LuaEnvironment] RunEffectNumber '{hookName}' failed in '{passiveId}': {ex.DecoratedMessage}");
	                    }
	                }
	            }
	            return value;
	        });
	        script.Globals["GetAscension"] = (System.Func<int>)(() => Ascension.Level);
	        script.Globals["InnJobsOpen"] = (System.Func<bool>)(() => MetaProgression.InnJobsThisRun);
	        script.Globals["JobMasteryEnabled"] = (System.Func<bool>)(() => JobMastery.Enabled);
	        script.Globals["JobMasteryLevel"] = (System.Func<int>)(() => JobMastery.Level);
	        // Returns nil when no member is waiting on a mastery choice.
	        script.Globals["GetJobMasteryMember"] = (System.Func<DynValue>)(() => {
	            var member = JobMastery.PendingMember();
	            return member != null ? UserData.Create(new PartyMemberLua(member)) : DynValue.Nil;
	        });
	        // Each row holds id, name and isNew. isNew is true only for the choice matching the
	        // member's current job's masteryNewJob, compared case-insensitively. The table is
	        // empty when no member is pending.
	        script.Globals["GetJobMasteryChoices"] = (System.Func<Table>)(() => {
	            Table t = new Table(script);
	            var member = JobMastery.PendingMember();
	            if (member == null) return t;
	            string replacementId = member.currentJob?.masteryNewJob;
	            int i = 1;
	            foreach (var choice in JobMastery.ChoicesFor(member)) {
	                Table row = new Table(script);
	                row["id"] = choice.jobId;
	                row["name"] = choice.GetDisplayName();
	                row["isNew"] = string.Equals(choice.jobId, replacementId, System.StringComparison.OrdinalIgnoreCase);
	                t.Set(i++, DynValue.NewTable(row));
	            }
	            return t;
	        });
	        script.Globals["TakeUpMasteryJob"] = (System.Func<string, bool>)(jobId =>
	            JobMastery.TakeUpJob(JobMastery.PendingMember(), jobId));
	        script.Globals["AscensionHas"] = (System.Func<string, bool>)(id => Ascension.Has(id));
	        // Adds one to the value from Ascension.Roll. A null key is passed as an empty string,
	        // and a count of 0 or less is passed as 1.
	        script.Globals["AscensionRoll"] = (System.Func<string, int, int>)((key, count) =>
	            Ascension.Roll(key ?? string.Empty, System.Math.Max(1, count)) + 1);
	        // Converts the Lua double to float for Ascension and widens the result back.
	        script.Globals["AscensionRestPercent"] = (System.Func<double, double>)(basePercent => Ascension.RestPercent((float)basePercent));
	        script.Globals["GetEncounterKind"] = (System.Func<string>)(() => Ascension.EncounterKind());
	        script.Globals["HealWounds"] = (System.Func<int>)(() => Ascension.HealWounds());
	        script.Globals["GetTwinFinaleBossName"] = (System.Func<string>)(() => Ascension.TwinFinaleBossName());
	        script.Globals["GetCurrentFloorNumber"] = (System.Func<int>)(() => ExpeditionState.Instance.currentFloorNumber);
	        // A null current room is returned as an empty string.
	        script.Globals["GetCurrentRoomId"] = (System.Func<string>)(() => ExpeditionState.Instance.currentRoom ?? string.Empty);
	        script.Globals["IsAct1BossDefeated"] = (System.Func<bool>)(() => ExpeditionState.Instance != null && ExpeditionState.Instance.Act1BossDefeated);
	        // formationId is always set, but exp and jp appear only when the pick carries them, so
	        // Lua sees nil otherwise.
	        script.Globals["GetRandomFormationForFloor"] = (System.Func<int, Table>)(floor => {
	            var c = FormationPools.GetRandomFormationForFloor(floor);
	            Table t = new Table(script);
	            t["formationId"] = c.formationId;
	            if (c.exp.HasValue) t["exp"] = DynValue.NewNumber(c.exp.Value);
	            if (c.jp.HasValue) t["jp"] = DynValue.NewNumber(c.jp.Value);
	            return t;
	        });
	        // Same table shape as GetRandomFormationForFloor, drawn from the elite pool.
	        script.Globals["GetRandomEliteFormationForFloor"] = (System.Func<int, Table>)(floor => {
	            var c = FormationPools.GetRandomEliteFormation(floor);
	            Table t = new Table(script);
	            t["formationId"] = c.formationId;
	            if (c.exp.HasValue) t["exp"] = DynValue.NewNumber(c.exp.Value);
	            if (c.jp.HasValue) t["jp"] = DynValue.NewNumber(c.jp.Value);
	            return t;
	        });
	        // Same table shape again, drawn from the boss pool.
	        script.Globals["GetRandomBossFormationForFloor"] = (System.Func<int, Table>)(floor => {
	            var c = FormationPools.GetRandomBossFormation(floor);
	            Table t = new Table(script);
	            t["formationId"] = c.formationId;
	            if (c.exp.HasValue) t["exp"] = DynValue.NewNumber(c.exp.Value);
	            if (c.jp.HasValue) t["jp"] = DynValue.NewNumber(c.jp.Value);
	            return t;
	        });
	        script.Globals["GetRandomItem"] = (System.Func<string, string>)(rarity => ItemPools.GetRandomItem(rarity));
	        // Copies the pool into a 1-based array table.
	        script.Globals["GetItemPool"] = (System.Func<string, Table>)(poolId => {
	            var items = ItemPools.GetPool(poolId);
	            Table t = new Table(script);
	            for (int i = 0; i < items.Count; i++) t[i + 1] = items[i];
	            return t;
	        });
	        // A null roll becomes an empty string, so Lua always receives a string.
	        script.Globals["RollLootItem"] = (System.Func<string>)(() => LootRoller.RollWeightedItem()?? "");
	        // A nil table falls back to the unrestricted roll. Otherwise only the string values
	        // are kept, and non-strings are dropped, before rolling from that pool.
	        script.Globals["RollLootItemFrom"] = (System.Func<Table, string>)(poolTable => {
	            if (poolTable == null) return LootRoller.RollWeightedItem() ?? "";
	            List<string> pool = new List<string>();
	            foreach (var v in poolTable.Values) if (v.Type == DataType.String) pool.Add(v.String);
	            return LootRoller.RollWeightedItem(true, pool) ?? "";
	        });
	        // Copies the shop pool into a 1-based array table.
	        script.Globals["GetShopItems"] = (System.Func<string, Table>)(poolId => {
	            var items = ShopPools.GetItems(poolId);
	            Table t = new Table(script);
	            for (int i = 0; i < items.Count; i++) t[i + 1] = items[i];
	            return t;
	        });
	        script.Globals["GetRandomRoom"] = (System.Func<string, string>)(poolId => RoomPools.GetRandomRoom(poolId));
	        // Reads the rule for the floor after the current one and draws from the Room RNG
	        // stream. It returns 3 when there is no rule or room_range has fewer than two entries.
	        script.Globals["GetNextFloorRoomCount"] = (System.Func<int>)(() => {
	            var nextRule = FloorRules.GetRulesForFloor(ExpeditionState.Instance.currentFloorNumber + 1);
	            if (nextRule != null && nextRule.room_range != null && nextRule.room_range.Length >= 2) {
	                return ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, nextRule.room_range[0], nextRule.room_range[1] + 1);
	            }
	            return 3;
	        });
	        script.Globals["GenerateFloor"] = (System.Func<string, int, Floor>)((poolId, count) => FloorGenerator.Generate(poolId, count));
	        script.Globals["GetItemDisplayName"] = (System.Func<string, string>)(id => GameDatabase.Instance.Get<ItemJson>(id)?.displayName ?? id);
	        script.Globals["GetItemSellPrice"] = (System.Func<string, int>)(id => GameDatabase.Instance.Get<ItemJson>(id)?.sellPrice ?? 0);
	        // An unknown item has price 0 and no variance. A negative variance is treated as 0.
	        // The price is clamped at 0 before the passive hook, so base 5 with a roll of -8
	        // reaches the hook as 0.
	        script.Globals["RollShopPrice"] = (System.Func<string, int>)(id => {
	            var item = GameDatabase.Instance.Get<ItemJson>(id);
	            int price = item != null ? item.buyPrice : 0;
	            int variance = Mathf.Max(0, item != null ? item.buyPriceVariance : 0);
	            // With no variance, the base price goes straight through the passive
	            // shop-price hook.
	            if (variance <= 0) return LuaPassiveHooks.ModifyShopPrice(Mathf.Max(0, price));
	            int roll = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.General, -variance, variance + 1);
	            return LuaPassiveHooks.ModifyShopPrice(Mathf.Max(0, price + roll));
	        });
	        // Key items are removed whole and the count is ignored. Every step is null-safe, so a
	        // call with no expedition does nothing.
	        script.Globals["RemoveItem"] = (System.Action<string, int>)((id, count) => {
	            if (LuaEnvironment.IsKeyItemId(id)) ExpeditionState.Instance?.RemoveKeyItem(id);
	            else ExpeditionState.Instance?.Inventory?.Remove(id, count);
	        });
	        script.Globals["GetOwnedKeyItems"] = (System.Func<Table>)(() => {
	            Table t = new Table(script);
	            var expedition = ExpeditionState.Instance;
	            // Returns each owned key item's scoped id rather than its base id.
	            if (expedition != null) foreach (var keyItem in expedition.GetOwnedKeyItems()) t.Append(DynValue.NewString(keyItem.GetScopedId()));
	            return t;
	        });
	        // Returns at most count ids, with earlier picks passed back in on each roll. The loop
	        // stops early once no id can be rolled, and a count of 0 or less returns an empty
	        // table.
	        script.Globals["RollKeyItems"] = (System.Func<int, bool, Table>)((count, bossOnly) => {
	            Table t = new Table(script);
	            if (ExpeditionState.Instance == null) return t;
	            List<string> rolled = new List<string>();
	            for (int i = 0; i < count; i++) {
	                string id = bossOnly
	                    ? LootRoller.RollUnownedKeyItem(true, rolled)
	                    : null;
	                if (id == null) id = LootRoller.RollUnownedKeyItem(false, rolled); // empty boss tier falls back to the general roll
	                if (id == null) break;
	                rolled.Add(id);
	                t.Append(DynValue.NewString(id));
	            }
	            return t;
	        });
	        script.Globals["UnlockJobForParty"] = (System.Action<string>)(jobId => ExpeditionState.Instance?.UnlockJobForAll(jobId));
	        // Returns an empty table when no PersonalityManager exists.
	        script.Globals["GetPersonalityIds"] = (System.Func<Table>)(() => {
	            Table t = new Table(script);
	            if (PersonalityManager.Instance != null) {
	                foreach (var p in PersonalityManager.Instance.GetAllPersonalities()) t.Append(DynValue.NewString(p.Id));
	            }
	            return t;
	        });
	        // An unknown stat reports a start value of 0.
	        script.Globals["GetCoreStatStart"] = (System.Func<string, int>)(statId => GameDatabase.Instance.GetCoreStat(statId)?.start ?? 0);
	        // Skips null slots, empty ids and slots with a count of 0 or less; each remaining slot
	        // becomes a row with id and count.
	        script.Globals["GetInventoryItems"] = (System.Func<Table>)(() => {
	            Table t = new Table(script);
	            var inv = ExpeditionState.Instance?.Inventory;
	            if (inv != null) {
	                int i = 1;
	                foreach (var slot in inv.GetAll()) {
	                    if (slot == null || slot.count <= 0 || string.IsNullOrEmpty(slot.itemId)) continue;
	                    Table row = new Table(script);
	                    row["id"] = slot.itemId;
	                    row["count"] = slot.count;
	                    t[i++] = row;
	                }
	            }
	            return t;
	        });
	        // Counts one free purchase per party member with the "robbery" passive active, minus
	        // those already used on the current floor, never below 0. For example, two robbers
	        // with one use on floor 3 leaves 1. The count is keyed by floor number, so a new floor
	        // starts at zero.
	        script.Globals["GetShopFreePurchasesRemaining"] = (System.Func<int>)(() => {
	            var e = ExpeditionState.Instance;
	            var party = e?.party?.PartyMembers;
	            if (e == null || party == null) return 0;
	            int robberCount = 0;
	            foreach (var member in party) {
	                if (member == null || !member.HasActivePassive("robbery")) continue;
	                robberCount++;
	            }
	            if (robberCount <= 0) return 0;
	            int floorUsed = 0;
	            e.floorRobberyFreePurchasesUsed?.TryGetValue(e.currentFloorNumber, out floorUsed);
	            return Mathf.Max(0, robberCount - floorUsed);
	        });
	        // Adds one use for the current floor, creating the per-floor dictionary on first use.
	        script.Globals["ConsumeShopFreePurchase"] = (System.Action)(() => {
	            var e = ExpeditionState.Instance;
	            if (e == null) return;
	            if (e.floorRobberyFreePurchasesUsed == null) e.floorRobberyFreePurchasesUsed = new Dictionary<int, int>();
	            e.floorRobberyFreePurchasesUsed.TryGetValue(e.currentFloorNumber, out int floorUsed);
	            e.floorRobberyFreePurchasesUsed[e.currentFloorNumber] = floorUsed + 1;
	        });
	        // Reads one field from a status definition's Lua table. The value is turned into a CLR
	        // object and back into this script, because the table belongs to the status's own
	        // script. Empty arguments, a missing status or a nil field give nil.
	        script.Globals["GetStatusValue"] = (System.Func<string, string, DynValue>)((statusId, field) => {
	            if (string.IsNullOrEmpty(statusId) || string.IsNullOrEmpty(field)) return DynValue.Nil;
	            var status = GameDatabase.Instance.GetStatus(statusId);
	            if (status?.Table == null) return DynValue.Nil;
	            var value = status.Table.Get(field);
	            if (value.IsNil() || value.Type == DataType.Void) return DynValue.Nil;
	            return DynValue.FromObject(script, value.ToObject());
	        });
	        // Each of these recruit menu calls does nothing when the wrapper, its member or the
	        // menu instance is missing.
	        script.Globals["ShowRecruitSummary"] = (System.Action<PartyMemberLua>)(luaMem => { if (luaMem?.partyMember != null) RecruitSummaryMenu.Instance?.ShowSummary(luaMem.partyMember); });
	        script.Globals["ShowRecruitStats"] = (System.Action<PartyMemberLua>)(luaMem => { if (luaMem?.partyMember != null) RecruitSummaryMenu.Instance?.ShowStats(luaMem.partyMember); });
	        script.Globals["ShowRecruitEquip"] = (System.Action<PartyMemberLua>)(luaMem => { if (luaMem?.partyMember != null) RecruitSummaryMenu.Instance?.ShowEquipment(luaMem.partyMember); });
	        script.Globals["ShowRecruitSigils"] = (System.Action<PartyMemberLua>)(luaMem => { if (luaMem?.partyMember != null) RecruitSummaryMenu.Instance?.ShowSigils(luaMem.partyMember); });
	        script.Globals["HideRecruitSummary"] = (System.Action)(() => RecruitSummaryMenu.Instance?.Hide());

	        // The finished script has no core table or system globals of its own; LoadSystemScript
	        // adds those for the core script.
	        return script;
	    }
	}
