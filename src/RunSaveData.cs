using System.Collections.Generic;

/// <summary>
/// Serializable data for persisting a single party member's state.
/// </summary>
[System.Serializable]
public class PartyMemberSaveData
{
    /// <summary>
    /// RunHistory matches records to members by this name, then by Appearance, so renaming a member
    /// can split their history entry.
    /// </summary>
    public string Name;
    public string Backstory;
    /// <summary>Body ID.</summary>
    public string Appearance;
    public int PositionRow;
    public int PositionColumn;
    /// <summary>Current HP.</summary>
    public float CurrHP;
    /// <summary>Current MP.</summary>
    public float CurrMP;
    public int Level;
    public int Exp;
    public int UnspentStatPoints;
    public string CurrentJobId;
    public string Mainhand;
    public string Offhand;
    public string Chest;
    public string Helmet;
    public string RelicA;
    public string RelicB;
    public string PersonalityId;
    /// <summary>Stat investments spent on each base stat (e.g. "strength" → 3).</summary>
    public Dictionary<string, int> StatPointInvestments = new Dictionary<string, int>();
    /// <summary>Base stat values by stat id (e.g. "physicalAttack" → 25).</summary>
    public Dictionary<string, float> BaseStats = new Dictionary<string, float>();
    /// <summary>Jobs unlocked but not currently equipped.</summary>
    public List<JobInstanceSaveData> AvailableJobs = new List<JobInstanceSaveData>();
    /// <summary>Passives the member has learned.</summary>
    public List<PassiveSaveData> Passives = new List<PassiveSaveData>();
    /// <summary>Learned actions and their cooldowns.</summary>
    public List<ActionSaveData> Actions = new List<ActionSaveData>();
    /// <summary>Effects a member carries into the next battle.</summary>
    public List<HeldOverBuffSaveData> HeldOverBuffs = new List<HeldOverBuffSaveData>();
    /// <summary>
    /// No initializer, so unlike the collections above this can be null after loading.
    /// </summary>
    public Dictionary<string, double> PersistentVars;
    public MemberEpithets Epithets;
}

/// <summary>
/// A buff/debuff carried into the next battle.
/// </summary>
[System.Serializable]
public class HeldOverBuffSaveData
{
    public string statusId;
    /// <summary>
    /// Null is kept apart from any turn count, so readers must check HasValue before using it.
    /// </summary>
    public int? turns;
    /// <summary>The caster's battle slot for a caster-specific mark (-1 when there is none).</summary>
    public int casterSlot = -1;
}

/// <summary>
/// Serialized form of a single field map node: its point, kind, position and links.
/// </summary>
[System.Serializable]
public class MapNodeSaveData
{
    /// <summary>
    /// Map node links in incoming and outgoing refer to other nodes by this point.
    /// </summary>
    public Vector2IntData point;
    public Map.NodeType nodeType;
    public string blueprintName;
    public float positionX;
    public float positionY;
    public bool burning;
    public List<Vector2IntData> incoming = new List<Vector2IntData>();
    public List<Vector2IntData> outgoing = new List<Vector2IntData>();
}

/// <summary>
/// Serialized form of a field map: its nodes, the path walked so far, and the boss node.
/// </summary>
[System.Serializable]
public class MapSaveData
{
    public List<MapNodeSaveData> nodes = new List<MapNodeSaveData>();
    public List<Vector2IntData> path = new List<Vector2IntData>();
    public string bossNodeName;
    public string configName;
    /// <summary>The boss node's formation id.</summary>
    public string bossFormationId;
}

/// <summary>
/// Complete snapshot of an in-progress run.
/// </summary>
[System.Serializable]
public class RunSaveData
{
    public string currentRoomPool;
    public int currentFloorNumber;
    /// <summary>
    /// The run counters start at zero, so a fresh RunSaveData describes a run with nothing earned
    /// yet.
    /// </summary>
    public int Gold = 0;
    public int TotalExpAwarded = 0;
    public int TotalJpAwarded = 0;
    public int BattlesCompleted = 0;
    public float RunTimeSeconds = 0f;
    // Discoveries made this run only.
    public int NewDiscoveriesThisRun = 0;

    /// <summary>RNG seed for this run.</summary>
    public string seed;
    /// <summary>Per-role RNG call indices (e.g. shop, reward, party).</summary>
    public Dictionary<string, long> rngCallIndices = new Dictionary<string, long>();
    /// <summary>Formation ids drawn so far this run.</summary>
    public List<string> usedFormationIds;
    public string lastEliteFormationId;
    public string lastBossFormationId;
    /// <summary>Current act of the run.</summary>
    public int CurrentAct = 1;
    /// <summary>
    /// -1 is the value before one is recorded, because zero can be a real floor.
    /// </summary>
    public int BestFloorAtRunStart = -1;
    public int RareDroughtCounter;
    public List<string> UsedEventIds = new List<string>();
    public bool Act1BossDefeated;
    public bool PendingActClear;
    public int AscensionLevel;
    public int TwinFinaleStage;
    public int RiftStage;
    public int RiftUnlockedAscension;
    /// <summary>Boss reward picks the player must still take.</summary>
    public List<string> PendingBossRewardIds = new List<string>();
    public MetaRunState Meta;
    /// <summary>Current field map.</summary>
    public MapSaveData Map;
    public List<string> GloballyUnlockedJobs = new List<string>();
    /// <summary>Carried inventory snapshot.</summary>
    public List<InventorySlotSaveData> Inventory = new List<InventorySlotSaveData>();
    /// <summary>Per-floor shops: the item ids on each floor's shelves (floorKey → ids).</summary>
    public Dictionary<string, List<string>> floorShopItems;
    /// <summary>Per-floor shops: the prices of each floor's shelves (floorKey → prices).</summary>
    public Dictionary<string, System.Collections.Generic.List<int>> floorShopItemPrices;
    /// <summary>Per-floor count of free purchases used.</summary>
    public Dictionary<int, int> floorRobberyFreePurchasesUsed = new Dictionary<int, int>();
    /// <summary>Per-run expedition counters.</summary>
    public Dictionary<string, float> ExpeditionCounters = new Dictionary<string, float>();
    /// <summary>Party members in the run.</summary>
    public List<PartyMemberSaveData> PartyMembers = new List<PartyMemberSaveData>();
    /// <summary>Members waiting to return to the party.</summary>
    public List<PartyMemberSaveData> PendingReturningMembers = new List<PartyMemberSaveData>();
}
///<summary>
/// Serializable key/value pair of a base stat (e.g. "physicalAttack" → 25).
/// </summary>
[System.Serializable]
public class StatEntry
{
    public string Key;
    public float Value;
}
/// <summary>
/// Serializable representation of a single stat modifier (equipment, status, weather, etc.).
/// </summary>
[System.Serializable]
public class StatModifier
{
    public string StatId;
    public float Value;
    public StatModifierType Type;
    public string Source;

    /// <summary>
    /// statId must not be null, because ToLowerInvariant is called on it unconditionally.
    /// </summary>
    public StatModifier(string statId, float value, StatModifierType type, string source = null)
    {
        // Stat ids are stored in lower case, so "PhysicalAttack" and "physicalattack" land on the
        // same stat.
        StatId = statId.ToLowerInvariant();
        Value = value;
        Type = type;
        Source = source;
    }
}
