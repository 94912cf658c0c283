using Newtonsoft.Json;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Persistent singleton owning every content registry plus one combined index keyed by lowercase
/// scoped ID.
/// </summary>
public class GameDatabase : MonoBehaviour
{
    /// <summary>
    /// The singleton instance of the GameDatabase.
    /// </summary>
    public static GameDatabase Instance { get; private set; }

    //=========================================================================================
    //DATABASE INSTANCES
    //=========================================================================================
    #region Databases
    #region Multi-World Assets

    // Multi-World Assets (external errors).
    public WeaponDatabase WeaponDb { get; private set; }
    public OffhandDatabase OffhandDb { get; private set; }
    public ChestPieceDatabase ChestDb { get; private set; }
    public RelicDatabase RelicDb { get; private set; }
    public ConsumableDatabase ConsumableDb { get; private set; }
    public KeyItemDatabase KeyItemDb { get; private set; }
    public JobDatabase JobDb { get; private set; }
    public CoreStatDatabase CoreStatDb { get; private set; }
    public DerivedStatDatabase DerivedStatDb { get; private set; }

    #endregion

    #region World Assets
    // World Assets (internal errors).
    public RoomDatabase RoomDb { get; private set; }
    public FormationDatabase FormationDb { get; private set; }
    public FieldObjectDatabase FieldObjectDb { get; private set; }
    public MovementDatabase MovementDb { get; private set; }
    public EventDatabase EventDb { get; private set; }
    public ActionDatabase ActionDb { get; private set; }
    public PassiveDatabase PassiveDb { get; private set; }
    public EnemyDatabase EnemyDb { get; private set; }
    public StatusDatabase StatusDb { get; private set; }
    public PersonalityManager PersonalityDb { get; private set; }
    public BackstoryManager BackstoryDb { get; private set; }
    
    public NameManager NameDb { get; private set; }
    #endregion
    #endregion

    /// <summary>
    /// Combined index across all databases, keys lowercased; a later registration of the same key
    /// replaces the earlier one.
    /// </summary>
    private Dictionary<string, BaseJson> _lookup = new Dictionary<string, BaseJson>();
    /// <summary>
    /// Synthesized one-enemy formations, kept so repeat lookups return the same header instance.
    /// </summary>
    private Dictionary<string, FormationHeader> _singleEnemyCache = new Dictionary<string, FormationHeader>();
    /// <summary>
    /// Name of the source each key was registered from, used only in duplicate warnings.
    /// </summary>
    private Dictionary<string, string> _idSources = new Dictionary<string, string>();

    private void Awake()
    {
        // AddComponent inside PreloadContent runs Awake synchronously; this exit stops that object
        // from claiming Instance or loading twice.
        if (staging)
        {
            // We are being constructed as a preload stand-in.
            return;
        }
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        // A finished preload takes precedence: the scene's own component is removed and the staged
        // object, already marked DontDestroyOnLoad, becomes the singleton.
        if (staged != null)
        {
            // Content was staged ahead of time; adopt it instead of re-reading the disk.
            Instance = staged;
            staged = null;
            Destroy(this);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        InitializeAll();
    }

    // Staging: content is loaded and parsed across several frames. PreloadContent hands the
    // loaded database off through `staged`; the next Awake then adopts it.
    private const long PreloadSliceMs = 30;
    /// <summary>
    /// Set only around the AddComponent call in PreloadContent.
    /// </summary>
    private static bool staging = false;
    /// <summary>
    /// Set only once a preload has fully completed; cleared once an Awake adopts it.
    /// </summary>
    private static GameDatabase staged = null;

    /// <summary>
    /// Loads all gameplay content ahead of time, in sub-budget slices across successive frames.
    /// Does nothing if a database already exists or has already been staged.
    /// </summary>
    public static System.Collections.IEnumerator PreloadContent()
    {
        // Without this guard a second preload would build a parallel database.
        if (Instance != null || staged != null)
        {
            yield break;
        }
        staging = true;
        var scratchObject = new GameObject("GameDatabase");
        DontDestroyOnLoad(scratchObject);
        var db = scratchObject.AddComponent<GameDatabase>();
        staging = false;

        // The whole load is one pausable routine: nested routines are walked as a stack and
        // suspend points are yielded out, so the per-frame budget governs the entire load.
        var steps = Flatten(db.InitializeSteps());
        var frame = System.Diagnostics.Stopwatch.StartNew();
        // `Instance` reads as the in-progress database while a step runs and is cleared across
        // suspends, so a real scene's Awake never mistakes the staged object for its own singleton.
        while (true)
        {
            // Steps call into code that reaches GameDatabase.Instance (pools, managers), so it
            // must resolve to the database being built while a step runs.
            Instance = db;
            bool more;
            try
            {
                more = steps.MoveNext();
            }
            catch (Exception e)
            {
                // Any step throwing aborts the whole preload; nothing is staged and a later Awake
                // will load normally.
                UnityEngine.Debug.LogException(e);
                Instance = null;
                Destroy(scratchObject);
                yield break;
            }
            finally
            {
                // Only cleared when a step left it pointing at the staged object, so a singleton
                // set elsewhere is untouched.
                if (Instance == db)
                {
                    Instance = null;
                }
            }
            if (!more)
            {
                staged = db;
                yield break;
            }
            // Frames yield only between steps, so one long step can exceed the 30 ms budget; the
            // budget is checked, not enforced.
            if (frame.ElapsedMilliseconds >= PreloadSliceMs)
            {
                yield return null;
                frame.Restart();
                // A scene that beat the preload constructed its own database; this scratch
                // object is discarded.
                if (Instance != null)
                {
                    break;
                }
            }
        }
        // Another database won the race while this load was in flight.
        Destroy(scratchObject);
    }

    /// <summary>
    /// Pumps a database's full load as one uninterrupted pass.
    /// </summary>
    private void InitializeAll()
    {
        var steps = Flatten(InitializeSteps());
        while (steps.MoveNext())
        {
        }
    }

    /// <summary>
    /// When enabled, logs how long the content load took.
    /// </summary>
    public static bool LogLoadTiming = false;

    /// <summary>
    /// Turns a tree of enumerators into one flat sequence: a yielded IEnumerator is run to
    /// completion in place, any other yield becomes one suspend point.
    /// </summary>
    private static System.Collections.IEnumerator Flatten(System.Collections.IEnumerator root)
    {
        var stack = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var top = stack.Peek();
            if (!top.MoveNext())
            {
                stack.Pop();
                continue;
            }
            if (top.Current is System.Collections.IEnumerator nested)
            {
                stack.Push(nested);
            }
            else
            {
                yield return null;
            }
        }
    }

    // The database load, structured as an enumerator so it can be stepped either in one pass
    // or across frames.
    private System.Collections.IEnumerator InitializeSteps()
    {
        // Stopwatch exists only when timing is enabled, so the final log is skipped otherwise.
        var loadTimer = LogLoadTiming ? System.Diagnostics.Stopwatch.StartNew() : null;

        #region Setup
        WeaponDb = new ();
        // Each JSON database is loaded and then copied into the combined index before the next
        // starts.
        RegisterScoped(WeaponDb);

        OffhandDb = new ();
        RegisterScoped(OffhandDb);

        ChestDb = new ();
        RegisterScoped(ChestDb);

        RelicDb = new ();
        RegisterScoped(RelicDb);

        KeyItemDb = new ();
        RegisterScoped(KeyItemDb);

        JobDb = new ();
        RegisterScoped(JobDb);

        CoreStatDb = new ();
        RegisterScoped(CoreStatDb);

        DerivedStatDb = new ();
        RegisterScoped(DerivedStatDb);
        #endregion

        // Ordered before the scripted databases; the JSON loads run in a single uninterrupted
        // step.
        yield return null;

        #region Scripted
        ActionDb = new ();
        // Yielding the enumerator makes Flatten run it nested, so each file of this database is
        // its own suspend point.
        yield return RegisterScripted(ActionDb);

        PassiveDb = new ();
        yield return RegisterScripted(PassiveDb);

        EnemyDb = new ();
        yield return RegisterScripted(EnemyDb);

        ConsumableDb = new ();
        yield return RegisterScripted(ConsumableDb);

        StatusDb = new ();
        yield return RegisterScripted(StatusDb);

        RoomDb = new ();
        yield return RegisterScripted(RoomDb);

        MovementDb = new ();
        yield return RegisterScripted(MovementDb);

        EventDb = new ();
        yield return RegisterScripted(EventDb);

        FormationDb = new ();
        yield return RegisterScripted(FormationDb);

        FieldObjectDb = new ();
        yield return RegisterScripted(FieldObjectDb);
        #endregion

        #region Managers

        // Personality, Backstory, Name
        PersonalityDb = new ();
        // Managers and pools load after all registries; pools may look up content registered
        // above.
        PersonalityDb.Initialize();

        BackstoryDb = new ();
        BackstoryDb.Initialize();

        NameDb = new ();
        NameDb.Initialize();

        yield return null;

        // Pools
        FormationPools.Initialize();
        ItemPools.Initialize();
        ShopPools.Initialize();
        RoomPools.Initialize();
        EventPools.Initialize();
        FloorRules.Initialize();

        #endregion

        if (loadTimer != null)
        {
            UnityEngine.Debug.Log($"[GameDatabase] Content load took {loadTimer.ElapsedMilliseconds} ms.");
        }
    }

    /// <summary>
    /// Clears every derived index and cache before reloading, otherwise stale entries and the
    /// bare-id index would survive the reload.
    /// </summary>
    public void ReloadLuaContent()
    {
        DebugScriptLoader.ClearCache();
        LuaEnvironment.Instance.ReloadCoreScript();
        _lookup.Clear();
        // Rebuilt lazily from the new registry on the next bare-id lookup.
        _byUnscopedId = null;
        _idSources.Clear();
        _singleEnemyCache.Clear();
        InitializeAll();
    }

    #region Full ID System
    /// <summary>
    /// Loads a JSON database synchronously and copies its entries into the combined index.
    /// </summary>
    private void RegisterScoped<T>(JsonAssetDatabase<T> db) where T : BaseJson
    {
        db.Initialize();
        foreach (var item in db.All)
        {
            string scopedId = db.GetScopedId(item.id);
            TryAdd(scopedId, item, "UnknownDatabase");
        }
    }

    /// <summary>
    /// Nested enumerator: per-file suspends of the database load are passed upward, then all
    /// headers' JSON is indexed in one pass.
    /// </summary>
    private System.Collections.IEnumerator RegisterScripted<TJson, THeader>(LuaAssetDatabase<TJson, THeader> db)
        where TJson : BaseJson
        where THeader : BaseHeader<TJson>
    {
        // The load itself proceeds a chunk at a time; each suspension yields upward so an
        // outer driver can resume inside this database's load wherever it stopped.
        var steps = db.InitializeSteps();
        while (steps.MoveNext())
        {
            yield return null;
        }

        foreach (var item in db.All)
        {
            string scopedId = db.GetScopedId(item.Json.id);
            TryAdd(scopedId, item.Json, "UnknownDatabase");
        }
    }
    #endregion

    /// <summary>
    /// Keys are lowercased so lookups are case-insensitive; null or empty IDs are dropped with an
    /// error.
    /// </summary>
    private void TryAdd(string id, BaseJson data, string source = "UnknownDatabase") 
    {
        id = id?.ToLowerInvariant();
        if (string.IsNullOrEmpty(id))
        {
            UnityEngine.Debug.LogError($"[GameDatabase] Encountered null or empty ID from {source}.");
            return;
        }

        if (_lookup.ContainsKey(id))
        {
            string existingSource = _idSources.TryGetValue(id, out var s) ? s : "Unknown";
            // A duplicate is only warned about; the new entry overwrites the old one.
            UnityEngine.Debug.LogWarning($"[GameDatabase] Duplicate scoped ID: '{id}' — adding to {source}, but already exists in {existingSource}.");
        }

        _lookup[id] = data;
        // Any mutation invalidates the bare-id index.
        _byUnscopedId = null;
        _idSources[id] = source;
    }

    // Bare-id lookup index: entries grouped by their id with the scope stripped, so a bare
    // lookup scans only same-named entries instead of the whole registry. The index is dropped
    // whenever the registry mutates so it can never serve a stale view.
    private Dictionary<string, List<BaseJson>> _byUnscopedId;

    /// <summary>
    /// Returns the entries whose key ends in ":name", or null when none; keys without a colon are
    /// never indexed.
    /// </summary>
    private List<BaseJson> EntriesNamed(string unscopedId)
    {
        if (_byUnscopedId == null)
        {
            _byUnscopedId = new Dictionary<string, List<BaseJson>>(System.StringComparer.Ordinal);
            foreach (var pair in _lookup)
            {
                // LastIndexOf takes the part after the final colon, e.g. "job:knight" files under
                // "knight".
                int colon = pair.Key.LastIndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                string name = pair.Key.Substring(colon + 1);
                if (!_byUnscopedId.TryGetValue(name, out var bucket))
                {
                    _byUnscopedId[name] = bucket = new List<BaseJson>(1);
                }
                bucket.Add(pair.Value);
            }
        }
        _byUnscopedId.TryGetValue(unscopedId, out var entries);
        return entries;
    }

    // IDs without a `:` are matched against the unscoped name across all scopes.
    public T Get<T>(string scopedId) where T : BaseJson
    {
        scopedId = scopedId?.ToLowerInvariant();
        if (string.IsNullOrEmpty(scopedId))
        {
            return null;
        }

        // An exact key of the wrong type falls through to the bare-name search.
        if (_lookup.TryGetValue(scopedId, out var data) &&
            data is T typedData)
            return typedData;
  
        // A scoped ID that misses returns null with no log.
        if (!scopedId.Contains(":"))
        {
            T found = null;
            int matchCount = 0;

            var entries = EntriesNamed(scopedId);
            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    if (entry is T match)
                    {
                        if (found == null) found = match;
                        matchCount++;
                    }
                }
            }

            // Ambiguous bare names return null and log each candidate rather than picking one.
            if (matchCount == 1) return found;
            if (matchCount > 1)
            {
                foreach (var entry in entries)
                {
                    if (entry is T match)
                    {
                        UnityEngine.Debug.LogError($"  - {match.id}");
                    }
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning($"[GameDatabase] No match found for ID '{scopedId}'");
            }
        }

        return null;
    }

    public THeader GetHeader<TJson, THeader>(string scopedId)
    where TJson : BaseJson
    where THeader : BaseHeader<TJson>
    {
        // Throws on null, unlike Get<T>.
        scopedId = scopedId.ToLowerInvariant();
        // Lookup against the relevant LuaAssetDatabase by its scoped ID (e.g. "edible_item:basic_food").
        var db = (typeof(THeader) switch
        {
            var t when t == typeof(ConsumableHeader) => ConsumableDb as LuaAssetDatabase<TJson, THeader>,
            var t when t == typeof(ActionHeader) => ActionDb as LuaAssetDatabase<TJson, THeader>,
            var t when t == typeof(PassiveHeader) => PassiveDb as LuaAssetDatabase<TJson, THeader>,
            var t when t == typeof(EnemyHeader) => EnemyDb as LuaAssetDatabase<TJson, THeader>,
            var t when t == typeof(StatusHeader) => StatusDb as LuaAssetDatabase<TJson, THeader>,
            var t when t == typeof(RoomHeader) => RoomDb as LuaAssetDatabase<TJson, THeader>,
            var t when t == typeof(FormationHeader) => FormationDb as LuaAssetDatabase<TJson, THeader>,
            var t when t == typeof(FieldObjectHeader) => FieldObjectDb as LuaAssetDatabase<TJson, THeader>,
            var t when t == typeof(MovementHeader) => MovementDb as LuaAssetDatabase<TJson, THeader>,
            var t when t == typeof(EventHeader) => EventDb as LuaAssetDatabase<TJson, THeader>,
            _ => null
        });

        if (db == null)
        {
            UnityEngine.Debug.LogError($"[GameDatabase] No matching header database found for {typeof(THeader).Name}");
            return null;
        }
        return db.Get(scopedId);
    }

    public List<T> GetAllMatches<T>(string id) where T : BaseJson
    {
        var results = new List<T>();
        string lowerId = id?.ToLowerInvariant() ?? "";

        foreach (var kvp in _lookup)
        {
            // Plain suffix test, not split on the colon: "a" matches every key ending in "a".
            if (kvp.Key.EndsWith(lowerId)) // e.g. 'event:generic_1'
            {
                if (kvp.Value is T typed)
                    results.Add(typed);
            }
        }

        return results;
    }

    public IEnumerable<T> GetAll<T>() where T : BaseJson
    {
        foreach (var entry in _lookup.Values)
        {
            if (entry is T typed)
                yield return typed;
        }
    }

    /// <summary>
    /// Gets data by its fully scoped ID.
    /// </summary>
    /// <param name="scopedId">The scoped ID of the data to retrieve.</param>
    public BaseJson Get(string scopedId)
    {
        // Exact key only; bare names are not resolved here, and null input throws.
        return _lookup.TryGetValue(scopedId.ToLowerInvariant(), out var data) ? data : null;
    }

    /// <summary>
    /// Checks if any data object is registered with a given scoped ID.
    /// </summary>
    /// <param name="scopedId">The scoped ID to check.</param>
    public bool Contains(string scopedId) => _lookup.ContainsKey(scopedId.ToLowerInvariant());

    //=========================================================================================
    //UNIVERSAL/JSON ID ACCESS MANAGERS
    //=========================================================================================
    #region JSON ID Managers

    public WeaponJson GetWeapon(string id) => WeaponDb.Get(id);

    public EquipmentJson GetOffhand(string id) => OffhandDb.Get(id);

    public EquipmentJson GetChest(string id) => ChestDb.Get(id);
    
    public EquipmentJson GetRelic(string id) => RelicDb.Get(id);
    
    public KeyItemJson GetKeyItem(string id) => KeyItemDb.Get(id);

    public JobJson GetJob(string id) => JobDb.Get(id);

    public CoreStatJson GetCoreStat(string id) => CoreStatDb.Get(id);

    public DerivedStatJson GetDerivedStat(string id) => DerivedStatDb.Get(id);

    #endregion

    //=========================================================================================
    //UNIVERSAL/LUA ID ACCESS MANAGERS
    //=========================================================================================
    #region Lua ID Managers
    public ActionHeader GetAction(string id) => ActionDb.Get(id);

    public EnemyHeader GetEnemy(string id) => EnemyDb.Get(id);

    public PassiveHeader GetPassive(string id) => PassiveDb.Get(id);

    public ConsumableHeader GetConsumable(string id) => ConsumableDb.Get(id);

    public RoomHeader GetRoom(string id) => RoomDb.Get(id);
    
    public MovementHeader GetMovement(string id) => MovementDb.Get(id);

    public FormationHeader GetFormation(string id)
    {
        var formation = FormationDb.Get(id);
        if (formation != null)
        {
            return formation;
        }

        // Falls back to a synthesized one-enemy formation when the ID names an enemy.
        string cacheKey = id.Contains(":") ? id.ToLowerInvariant() : FormationDb.GetScopedId(id);
        if (_singleEnemyCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        var enemy = EnemyDb.Get(id);
        if (enemy == null)
        {
            return null;
        }

        // Fixed sprite and movement are used for every synthesized formation.
        var json = new FormationJson
        {
            id = id.ToLowerInvariant(),
            scope = "formation",
            displayName = enemy.Json.displayName,
            description = "Single enemy: " + enemy.Json.displayName,
            fieldSprite = "blue_hooded",
            fieldMovement = "chaser"
        };
        json.enemySlots = new List<EnemySlotJson>
        {
            new EnemySlotJson { column = 0, row = 0, enemyId = enemy.Id }
        };

        // Synthesized formations get an empty Lua table in a fresh script, no behaviour beyond
        // defaults.
        var script = LuaEnvironment.CreateConfiguredScript();
        var table = new MoonSharp.Interpreter.Table(script);
        var header = new FormationHeader(json, script, table);
        _singleEnemyCache[cacheKey] = header;
        return header;
    }

    public StatusHeader GetStatus(string id) => StatusDb.Get(id);

    public FieldObjectHeader GetFieldObject(string id) => FieldObjectDb.Get(id);

    public EventHeader GetEvent(string id) => EventDb.Get(id);

    #endregion
}
