using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Map;
using MoonSharp.Interpreter;

/// <summary>
/// This is all of the data that's tracked throughout a run
/// </summary>
[System.Serializable]
public class ExpeditionState : MonoBehaviour
{
    // ------------------------------------------------------------
    // inventory / gold / party
    // ------------------------------------------------------------
    public Inventory Inventory = new Inventory();
    public int Gold;
    public Party party = new Party();

    public List<string> GloballyUnlockedJobs = new List<string>();

    // ------------------------------------------------------------
    // counters that accumulate during a run
    // ------------------------------------------------------------
    public int TotalExpAwarded;
    public int TotalJpAwarded;
    public int BattlesCompleted;
    public float RunTimeSeconds;

    // -- map / room metadata ----------------
    public string currentFormation          = null;
    public string currentRoom               = null;
    public Map.Map currentSlayMap           = null;
    public int currentFloorNumber           = 0;
    public string currentRoomPool           = null;


    // Procedural map data
    public Floor currentFloor;
    public int floorStepCount;
    public SimpleMapGenerator.GeneratedMap generatedMap;

    // Floor references the map editor file
    public string customEditorMap;
    public string seed;
    // ------------------------------------------------------------
    // Persistent shop tracking
    // ------------------------------------------------------------
    public Dictionary<string, List<string>> floorShopItems = new Dictionary<string, List<string>>();

    public Dictionary<string, List<int>> floorShopItemPrices = new Dictionary<string, List<int>>();

    public Dictionary<int, int> floorRobberyFreePurchasesUsed = new Dictionary<int, int>();

    /// <summary>
    /// Cached passive instances for key item effects, keyed by lowercase passive id; cleared
    /// whenever a key item is gained or lost so the next enumeration rebuilds them.
    /// </summary>
    private readonly Dictionary<string, PassiveInstance> keyItemRunEffects = new Dictionary<string, PassiveInstance>();

    // -- Drought tracking --------------
    public int RareDroughtCounter;

    // -- Expedition report stats --------------
    public int NewDiscoveriesThisRun;
    public int BestFloorAtRunStart;

    // -- Act progression ------------------------
    public bool Act1BossDefeated;
    public int  CurrentAct = 1;

    public MetaRunState Meta = new MetaRunState();

    /// <summary>
    /// Event ids compare case-insensitively, so "Shrine" and "shrine" count as the same used event.
    /// </summary>
    public readonly HashSet<string> UsedEventIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    public List<string> PendingBossRewardIds = new List<string>();

    /// <summary>
    /// Whether the current act is the run's final act.
    /// </summary>
    public bool IsFinalAct
    {
        get
        {
            int fn = RunFinalAct;
            // A final act of 0 means no end, so IsFinalAct is never true then.
            return fn > 0 && CurrentAct >= fn;
        }
    }

    /// <summary>
    /// The run's final act, or 0 when the run has no end.
    /// </summary>
    /// <remarks>
    /// The general balance finalAct, capped by the run meta's finalAct.
    /// With the Rift open, at least act 4.
    /// </remarks>
    public int RunFinalAct
    {
        get
        {
            // With the Rift open the final act is at least 4 and never below the current act, so
            // the run never counts as past its end.
            if (RiftStage > 0) return Mathf.Max(CurrentAct, 4);
            int final = MasterSettings.Instance?.gameBalance?.generalBalance?.finalAct ?? 0;
            int cap   = Meta?.finalAct ?? 0;
            // The meta cap only lowers the balance value: balance 5 with cap 3 gives 3; balance 0
            // with cap 3 gives 3; a cap of 0 leaves the balance value.
            if (cap > 0) final = final > 0 ? Mathf.Min(final, cap) : cap;
            return final;
        }
    }
    /// <summary>Whether this run is the complete, unhandicapped adventure.</summary>
    public bool IsFullLengthRun
    {
        get
        {
            if (RiftStage > 0) return true;
            // Any meta cap below the balance final act makes the run count as shortened.
            return RunFinalAct == (MasterSettings.Instance?.gameBalance?.generalBalance?.finalAct ?? 0);
        }
    }

    // -- Ascension --------------------
    public int AscensionLevel = 0;

    // -- Twin finale -----------------------
    public int  TwinFinaleStage;

    // -- Rift ---------------------
    public int  RiftStage;

    /// <summary>Highest Ascension beaten while the Rift was open. 0 = never beaten.</summary>
    public int  RiftUnlockedAscension;

    /// <summary>Set right after the act-clear VICTORY beat that recorded a full
    /// clear, so the following expedition-rules screen reads as "You cleared the
    /// adventure" instead of the usual end-of-act savepoint. Consumed (and
    /// cleared) by <see cref="ActClearController"/>.</summary>
    public bool PendingActClear;


    public static ExpeditionState Instance { get; private set; }

    public void Awake()
    {
        // singleton pleasantries
        if (Instance != null && Instance != this)
        {
            // A second copy, for example from reloading the scene that holds this object, destroys
            // itself so Instance keeps the first one's state.
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        // seeded before any generation or expedition-var reads
        if (string.IsNullOrEmpty(seed)) seed = System.Guid.NewGuid().ToString();
        ExpeditionRNG.Initialize(seed);
    }


    public void ResetRunState()
    {
        Inventory = new Inventory();
        party = new Party { PartyMembers = new List<PartyMember>() };
        // Gold is pushed to the counters right away so the display doesn't keep last run's total.
        Gold = MasterSettings.Instance?.gameBalance?.generalBalance?.startingGold ?? 0;
        GoldCounterUI.UpdateAllDisplays(Gold);
        TotalExpAwarded = 0;
        TotalJpAwarded = 0;
        BattlesCompleted = 0;
        RunTimeSeconds = 0f;
        currentFormation = null;
        currentRoom = null;
        currentSlayMap = null;
        currentFloorNumber = 0;
        NewDiscoveriesThisRun = 0;
        // Snapshot of the profile's best floor before this run, used to tell which floors count as
        // new.
        BestFloorAtRunStart = ProfileService.DeepestFloorEver;
        currentRoomPool = null;
        currentFloor = null;
        floorStepCount = 0;
        generatedMap = null;
        customEditorMap = null;
        expeditionVariables.Clear();
        floorShopItems.Clear();
        floorShopItemPrices.Clear();
        floorRobberyFreePurchasesUsed.Clear();
        keyItemRunEffects.Clear();
        KeyItemBarController.UpdateAllDisplays();
        PendingReturningMembers.Clear();
        PendingBossRewardIds.Clear();
        GloballyUnlockedJobs.Clear();
        Act1BossDefeated    = false;
        CurrentAct          = 1;
        // The ascension chosen before the run is clamped to the valid range before it is stored.
        AscensionLevel      = Ascension.Clamp(BootstrapSettings.PendingAscension);
        TwinFinaleStage     = 0;
        RiftStage           = 0;
        RiftUnlockedAscension = 0;
        PendingActClear     = false;
        Meta = MetaProgression.BeginRun(BootstrapSettings.PendingTutorial,
                                        BootstrapSettings.PendingLeaderJob);
        UsedEventIds.Clear();
        RareDroughtCounter = 0;
        FormationPools.LastEliteFormationId = string.Empty;
        FormationPools.LastBossFormationId  = string.Empty;
        FormationPools.ResetUniqueAct1();
        ClearRoomEntryOverride();
        // The seed is re-seeded last, after every other reset, so generation for the new run
        // starts from a known RNG state.
        seed = string.IsNullOrEmpty(BootstrapSettings.PendingSeed) ? System.Guid.NewGuid().ToString() : BootstrapSettings.PendingSeed;
        ExpeditionRNG.Initialize(seed);
    }

    // ------------------------------------------------------------
    // expedition variables (free-form values set from scripts)
    // 
    // subscribe to ExpeditionVarChanged to track a specific key
    // ------------------------------------------------------------
    public Dictionary<string, DynValue> expeditionVariables = new Dictionary<string, DynValue>();

    public static event System.Action<string> ExpeditionVarChanged;

    public void SetExpeditionVars(string key, DynValue value)
    {
        if (string.IsNullOrEmpty(key)) return;
        var script = LuaEnvironment.Instance?.CoreScript;
        // Values are stored as copies owned by the core script, since a table from an event's
        // script can't be reused under another script.
        if (script != null) value = CloneDynValue(value, script);
        expeditionVariables[key] = value;
        ExpeditionVarChanged?.Invoke(key);
    }

    public DynValue GetExpeditionVars(string key, Script script = null)
    {
        if (string.IsNullOrEmpty(key)) return DynValue.Nil;
        if (!expeditionVariables.TryGetValue(key, out var val)) return DynValue.Nil;
        // Reads return a fresh copy, so changing the returned table never changes the stored
        // value.
        if (script == null) script = LuaEnvironment.Instance?.CoreScript;
        return CloneDynValue(val, script);
    }

    public void ClearExpeditionVar(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        // Listeners hear about a clear only when a key was really there.
        if (expeditionVariables.Remove(key)) ExpeditionVarChanged?.Invoke(key);
    }

    /// <summary>
    /// Queue a lone matchup: the next battle fields only 'member'.
    /// The roster index (1-based) rides the expedition-variable bag under a private key.
    /// </summary>
    public void QueueDuel(PartyMember member)
    {
        int idx = party?.PartyMembers?.IndexOf(member) ?? -1;
        // A member who isn't in the party queues nothing and leaves any earlier duel in place.
        if (idx >= 0) SetExpeditionVars(DuelMemberKey, DynValue.NewNumber(idx + 1));
    }

    /// <summary>The member the current battle is a duel for, if any.</summary>
    public PartyMember Duelist
    {
        get
        {
            var dv = GetExpeditionVars(DuelMemberKey);
            var members = party?.PartyMembers;
            if (dv.Type != DataType.Number || members == null) return null;
            // Stored 1-based, so index 1 maps to slot 0; a roster change that shrinks the party
            // below the index yields null.
            int i = (int)dv.Number - 1;
            return i >= 0 && i < members.Count ? members[i] : null;
        }
    }

    public void ClearDuel() => ClearExpeditionVar(DuelMemberKey);

    // Expedition-variable key holding the duelist's 1-based roster index.
    private const string DuelMemberKey = "duel_member";

    /// <summary>Key item id that grants one extra fielded seat.</summary>
    public const string RoundTableKeyItem = "round_table";

    // fallback when activePartySize is unset
    private const int DefaultFieldedPartySize = 4;

    /// <summary>How many members a battle may field: activePartySize (or the
    /// default), plus one for the Round Table key item.</summary>
    public int FieldedPartySize
    {
        get
        {
            int n = MasterSettings.Instance?.gameBalance?.generalBalance?.activePartySize ?? 0;
            if (n <= 0) n = DefaultFieldedPartySize;
            // The Round Table seat is added after the fallback, so with no activePartySize set and
            // the item owned, 5 are fielded.
            if (HasKeyItem(RoundTableKeyItem)) n++;
            return n;
        }
    }

    /// <summary>The members a battle will actually field: the party in order (or the lone duelist),
    /// capped at <see cref="FieldedPartySize"/>.</summary>
    public List<PartyMember> FieldedMembers()
    {
        // A duel fields the lone member and nobody else.
        var duel = Duelist;
        if (duel != null) return new List<PartyMember> { duel };

        var members = party?.PartyMembers;
        // Null slots are skipped before the cap, so they never use up a seat.
        return members != null
            ? members.Where(m => m != null).Take(FieldedPartySize).ToList()
            : new List<PartyMember>();
    }

    // one-shot player spawn cell for the next room entry
    private bool _hasRoomEntryOverride;
    private Vector2Int _roomEntryOverride;

    public void SetRoomEntryOverride(Vector2Int cell)
    {
        _hasRoomEntryOverride = true;
        _roomEntryOverride = cell;
    }

    public void ClearRoomEntryOverride()
    {
        _hasRoomEntryOverride = false;
        _roomEntryOverride = Vector2Int.zero;
    }

    public bool TryConsumeRoomEntryOverride(out Vector2Int cell)
    {
        if (_hasRoomEntryOverride)
        {
            cell = _roomEntryOverride;
            // One-shot: the flag drops on read, so only the next room entry uses this cell.
            _hasRoomEntryOverride = false;
            return true;
        }

        cell = default;
        return false;
    }

    /// <summary>
    /// Deep-clone a DynValue into a target script, since MoonSharp tables
    /// are tied to the script that owns them.
    /// </summary>
    private static DynValue CloneDynValue(DynValue val, Script target)
    {
        if (val.Type == DataType.Table)
        {
            var newTable = new Table(target);
            // Keys are cloned too, since a table key is itself script-bound.
            foreach (var pair in val.Table.Pairs)
            {
                DynValue k = CloneDynValue(pair.Key, target);
                DynValue v = CloneDynValue(pair.Value, target);
                newTable.Set(k, v);
            }
            return DynValue.NewTable(newTable);
        }
        if (val.Type == DataType.Tuple && val.Tuple != null)
        {
            var src = val.Tuple;
            var clones = new DynValue[src.Length];
            for (int i = 0; i < src.Length; i++)
                clones[i] = CloneDynValue(src[i], target);
            return DynValue.NewTuple(clones);
        }
        // Primitives (numbers, strings, bools, nil): round-trip through .NET object.
        return DynValue.FromObject(target, val.ToObject());
    }

    public bool AddKeyItem(string keyItemId)
    {
        if (string.IsNullOrWhiteSpace(keyItemId)) return false;

        // Ids are lowercased before lookup, so grants are case-insensitive.
        keyItemId = keyItemId.ToLowerInvariant();
        var keyItem = GameDatabase.Instance?.Get<KeyItemJson>(keyItemId);
        if (keyItem == null) return false;

        string scopedId = keyItem.GetScopedId();
        // Key items are unique: a second grant of one already owned adds nothing and returns
        // false.
        bool alreadyOwned = Inventory.GetAll().Any(slot => string.Equals(slot.itemId, scopedId, System.StringComparison.OrdinalIgnoreCase) && slot.count > 0);
        if (!alreadyOwned)
        {
            Inventory.Add(scopedId, 1);
            // The effect cache is emptied so the new item's passives are built on the next
            // enumeration.
            keyItemRunEffects.Clear();
            KeyItemBarController.UpdateAllDisplays();

            // Each effect's onAcquire hook runs once, on the grant itself.
            RunKeyItemAcquireHook(keyItem);

            // Stats are recomputed after the hook so anything onAcquire changes is included.
            RefreshPartyStats();
        }

        return !alreadyOwned;
    }

    private void RefreshPartyStats()
    {
        if (party?.PartyMembers == null) return;
        foreach (var member in party.PartyMembers)
            member?.RecalculateDerivedStats();
    }

    private static void RunKeyItemAcquireHook(KeyItemJson keyItem)
    {
        if (keyItem?.keyItemEffects == null) return;

        foreach (var effectId in keyItem.keyItemEffects)
        {
            var header = GameDatabase.Instance?.GetPassive(effectId);
            var onAcquire = header?.Table?.Get("onAcquire");
            if (onAcquire == null || onAcquire.Type != DataType.Function) continue;

            try
            {
                // Only script runtime errors are caught here; any other exception escapes to the
                // caller after the item is already added.
                header.Script.Call(onAcquire);
            }
            catch (ScriptRuntimeException ex)
            {
                Debug.LogError($"[{nameof(ExpeditionState)}] onAcquire failed for '{effectId}': {ex.DecoratedMessage}");
            }
        }
    }

    public bool RemoveKeyItem(string keyItemId)
    {
        if (string.IsNullOrWhiteSpace(keyItemId)) return false;

        keyItemId = keyItemId.ToLowerInvariant();
        var keyItem = GameDatabase.Instance?.Get<KeyItemJson>(keyItemId);
        if (keyItem == null) return false;

        string scopedId = keyItem.GetScopedId();
        bool ownedCopy = Inventory.GetAll().Any(slot => string.Equals(slot.itemId, scopedId, System.StringComparison.OrdinalIgnoreCase) && slot.count > 0);
        // Only an owned copy can be removed; returns false otherwise.
        if (!ownedCopy) return false;

        Inventory.Remove(scopedId, 1);
        keyItemRunEffects.Clear();
        KeyItemBarController.UpdateAllDisplays();
        RefreshPartyStats();
        return true;
    }

    /// <summary>
    /// Read numeric counter (0 if unset), it's convenient to keep using expedition
    /// variables as counters, it avoids adding many extra fields.
    /// </summary>
    public int GetCounter(string key)
    {
        DynValue dv = GetExpeditionVars(key);
        return dv.Type == DataType.Number ? (int)dv.Number : 0;
    }

    public void SetCounter(string key, int value)
    {
        SetExpeditionVars(key, DynValue.NewNumber(value));
    }

    public void AddCounter(string key, int amount)
    {
        // Read then write, so an unset counter starts from 0; AddCounter("x", -2) on a new key
        // stores -2.
        SetCounter(key, GetCounter(key) + amount);
    }

    // reduces by 1, returns false if nothing remained
    public bool TryConsumeCounter(string key)
    {
        int cur = GetCounter(key);
        // Returns false without writing when the counter is 0 or negative.
        if (cur <= 0) return false;
        SetCounter(key, cur - 1);
        return true;
    }

    /// <summary>
    /// Whether the expedition carries at least one copy of keyItemId key item.
    /// </summary>
    public bool HasKeyItem(string keyItemId)
    {
        if (string.IsNullOrWhiteSpace(keyItemId)) return false;

        keyItemId = keyItemId.ToLowerInvariant();
        var keyItem = GameDatabase.Instance?.Get<KeyItemJson>(keyItemId);
        if (keyItem == null) return false;

        string scopedId = keyItem.GetScopedId();
        return Inventory.GetAll().Any(slot => string.Equals(slot.itemId, scopedId, System.StringComparison.OrdinalIgnoreCase) && slot.count > 0);
    }

    /// <summary>
    /// The key items the expedition owns.
    /// </summary>
    public IEnumerable<KeyItemJson> GetOwnedKeyItems()
    {
        foreach (var slot in Inventory.GetAll())
        {
            if (slot == null || slot.count <= 0) continue;
            var keyItem = GameDatabase.Instance?.GetKeyItem(slot.itemId);
            if (keyItem != null) yield return keyItem;
        }
    }

    /// <summary>
    /// Lua passives granted by owned key items, same contract as cards.
    /// </summary>
    public IEnumerable<PassiveInstance> GetActiveKeyItemRunEffects()
    {
        // A passive granted by several owned items is yielded only once.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var slot in Inventory.GetAll())
        {
            if (slot == null || slot.count <= 0 || string.IsNullOrWhiteSpace(slot.itemId)) continue;

            var keyItem = GameDatabase.Instance?.Get<KeyItemJson>(slot.itemId);
            if (keyItem?.keyItemEffects == null) continue;

            foreach (var rawId in keyItem.keyItemEffects)
            {
                if (string.IsNullOrWhiteSpace(rawId)) continue;

                string passiveId = rawId.ToLowerInvariant();
                if (!seen.Add(passiveId)) continue;

                // A new instance runs onApply once, when first built; cached ones are reused and
                // don't run it again.
                if (!keyItemRunEffects.TryGetValue(passiveId, out var instance))
                {
                    instance = new PassiveInstance
                    {
                        passiveId = passiveId,
                        learned = false,
                        isActive = true,
                        Owner = null
                    };
                    keyItemRunEffects[passiveId] = instance;
                    ApplyRunEffectOnAcquire(instance);
                }

                if (instance.isActive)
                    yield return instance;
            }
        }

        // Passives no longer granted are dropped, but only when the caller enumerates to the end.
        List<string> stale = null;
        foreach (var passiveId in keyItemRunEffects.Keys)
            if (!seen.Contains(passiveId)) (stale ??= new List<string>()).Add(passiveId);
        if (stale != null)
            foreach (var passiveId in stale) keyItemRunEffects.Remove(passiveId);
    }

    private static void ApplyRunEffectOnAcquire(PassiveInstance instance)
    {
        var header = instance?.GetHeader();
        DynValue onApply = header?.Table?.Get("onApply");
        if (onApply != null && onApply.Type == DataType.Function)
        {
            var context = new PassiveLua(instance);
            // Unlike onAcquire, an error from onApply is not caught and stops the enumeration.
            header.Script.Call(onApply, context);
        }
    }

    public void AddGold(int amount)
    {
        // The amount is not checked, so a negative amount can take gold below zero.
        Gold += amount;
        GoldCounterUI.UpdateAllDisplays(Gold);
    }

    public void RecordBattleRewards(int exp, int jp)
    {
        TotalExpAwarded += exp;
        TotalJpAwarded += jp;
        BattlesCompleted++;
        ProfileService.NotifyBattleWon();
    }

    /// <summary>
    /// New recruits join at the back of the battle line.
    /// </summary>
    public void AddPartyMember(PartyMember member)
    {
        if (member == null) return;

        if (party != null && party.PartyMembers != null)
        {
            int column = -1;
            foreach (var existing in party.PartyMembers)
            {
                if (existing == null) continue;
                column = Mathf.Max(column, existing.Position.Column);
            }
            // The recruit goes one column past the rearmost member; with an empty party she takes
            // column 0.
            member.Position.Column = column + 1;
        }

        // Throws if party or its member list is null, since the guard above only skips the column
        // step.
        party.PartyMembers.Add(member);
        SyncJobsAcrossParty();

        if (LuaExecutor.Instance != null)
            LuaExecutor.Instance.Run(HandleRecruit(member));
    }

    private System.Collections.IEnumerator HandleRecruit(PartyMember member)
    {
        yield return LuaHookDispatcher.Run("onRecruit", member);
    }

    /// <summary>
    /// Permanent removal path.
    /// </summary>
    public bool RemovePartyMember(PartyMember member)
    {
        if (!DetachPartyMember(member)) return false;
        // Gear goes back to the inventory only after a successful detach, so a member not in the
        // party keeps hers.
        ReturnEquipmentToInventory(member);
        return true;
    }

    private void ReturnEquipmentToInventory(PartyMember member)
    {
        string[] gear =
        {
            member.Mainhand, member.Offhand, member.Chest,
            member.Helmet, member.RelicA, member.RelicB
        };
        foreach (var itemId in gear)
            if (!string.IsNullOrEmpty(itemId)) Inventory.Add(itemId, 1);

        // Slots are emptied after the items are added, so each piece exists in one place only.
        member.Mainhand = member.Offhand = member.Chest = null;
        member.Helmet = member.RelicA = member.RelicB = null;
    }

    private bool DetachPartyMember(PartyMember member)
    {
        if (member == null || party?.PartyMembers == null) return false;
        if (!party.PartyMembers.Remove(member)) return false;

        var ordered = party.PartyMembers
            .Where(remaining => remaining != null)
            .OrderBy(remaining => remaining.Position.Column)
            .ToList();
        // Remaining members are packed into columns 0..n-1 in their old order, closing the gap
        // left by the removed member.
        for (int i = 0; i < ordered.Count; i++)
            ordered[i].Position.Column = i;
        return true;
    }

    public List<PartyMember> PendingReturningMembers = new List<PartyMember>();

    /// <summary>
    /// Temporary benching path: the member leaves the line and waits in the
    /// returning queue.
    /// </summary>
    public bool BenchMemberForReturn(PartyMember member)
    {
        if (!DetachPartyMember(member)) return false;
        // Benched members queue first in, first out, so the earliest benched returns first.
        PendingReturningMembers.Add(member);
        return true;
    }

    /// <summary>
    /// Gives back the oldest benched member, if any, and removes her from the
    /// reserve queue.
    /// </summary>
    public bool TryReclaimReturningMember(out PartyMember member)
    {
        if (PendingReturningMembers.Count == 0)
        {
            member = null;
            return false;
        }

        member = PendingReturningMembers[0];
        PendingReturningMembers.RemoveAt(0);
        return true;
    }

    /// <summary>
    /// Rejoins a benched member as the back-most (rear support) member.
    /// </summary>
    public void RejoinPartyMember(PartyMember member)
    {
        if (member == null) return;

        int column = -1;
        foreach (var existing in party.PartyMembers)
        {
            if (existing == null) continue;
            column = Mathf.Max(column, existing.Position.Column);
        }
        member.Position.Column = column + 1;

        party.PartyMembers.Add(member);
        SyncJobsAcrossParty();
    }

    private System.Collections.IEnumerator ShowRecruitJobMenu(PartyMember member)
    {
        FieldMenu menu = null;
        while (menu == null)
        {
            menu = FieldMenu.Instance ?? FindObjectOfType<FieldMenu>(true);
            yield return null;
        }

        if (FieldMenu.Instance == null) FieldMenu.Instance = menu;
        if (!menu.gameObject.activeInHierarchy) menu.gameObject.SetActive(true);
        menu.Open();

        yield return null;
        menu.EmulateClickPartyMember(member);
        menu.OnMenuStateRequested(FieldMenu.FieldMenuState.Jobs, true);
    }

    /// <summary>
    /// Permanently unlocks a job for every current party member and records it globally.
    /// </summary>
    public void UnlockJobForAll(string jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return;
        jobId = jobId.ToLowerInvariant();

        if (!GloballyUnlockedJobs.Contains(jobId))
            GloballyUnlockedJobs.Add(jobId);

        // A null entry in the party throws here, unlike the null-skipping loops elsewhere.
        foreach (var member in party.PartyMembers)
            member.UnlockJob(jobId, false, false);
    }

    public void UnlockAllJobsForAll()
    {
        foreach (var job in GameDatabase.Instance.GetAll<JobJson>())
            UnlockJobForAll(job.id);
    }

    /// <summary>
    /// Brings every member to parity with anyone in the current party.
    /// </summary>
    public void SyncJobsAcrossParty()
    {
        var allUnlocked = new HashSet<string>();
        foreach (var member in party.PartyMembers)
        {
            // only permanent, shared jobs spread
            if (member.currentJob != null && !member.currentJob.isTemporary && !member.currentJob.personal)
                allUnlocked.Add(member.currentJob.jobId.ToLowerInvariant());

            foreach (var inst in member.AvailableJobs)
                if (!inst.isTemporary && !inst.personal && !string.IsNullOrEmpty(inst.jobId))
                    allUnlocked.Add(inst.jobId.ToLowerInvariant());
        }

        // Each unlock also records the job globally, so recruits joining later get it through the
        // next sync.
        foreach (var jobId in allUnlocked)
            UnlockJobForAll(jobId);
    }

    private void Update()
    {
        // the run clock uses unscaled time
        RunTimeSeconds += Time.unscaledDeltaTime;
    }
}
