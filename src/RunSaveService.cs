/*
 * Saves an expedition run to one JSON file at SavePath and restores it. Snapshot gathers
 * ExpeditionState, the RNG call cursors and the static FormationPools into RunSaveData through
 * BuildSaveData and its member and map helpers, and Save writes the result. Load or FromSnapshot
 * turn the JSON back into RunSaveData, and ApplyToExpeditionState rebuilds inventory, party and
 * map onto a live state while ProfileService discovery is suppressed. On the way back in, renamed
 * item and passive ids are mapped to their current names, and entries whose ids no longer resolve
 * in GameDatabase are dropped. RenameInSave edits the stored JSON directly without a full load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Profiling;

/// <summary>
/// Plain int pair that stands in for Vector2Int in the JSON; ToData and ToVector convert between
/// the two.
/// </summary>
[Serializable]
public class Vector2IntData
{
    public int x;
    public int y;
}

/// <summary>
/// One inventory stack. Only slots with a positive count and a non-empty id are written, and on
/// load itemId passes through RenamedItemId.
/// </summary>
[Serializable]
public class InventorySlotSaveData
{
    public string itemId;
    public int count;
}

/// <summary>
/// Field-for-field copy of a JobInstance. A member's CurrentJobId is matched against jobId among
/// these on load.
/// </summary>
[Serializable]
public class JobInstanceSaveData
{
    public string jobId;
    public int jobLevel;
    public int jobPoints;
    public bool isTemporary;
    public bool mastered;
    public string masteryNewJob;
    public bool personal;
}

/// <summary>
/// On load, grantedByEquipment is checked again against the member's equipped gear. persistentVars
/// is null when the passive had no numeric variables.
/// </summary>
[Serializable]
public class PassiveSaveData
{
    public string passiveId;
    public bool learned;
    public bool isActive;
    public bool grantedByRace;
    public bool grantedByEquipment;
    public Dictionary<string, double> persistentVars;
}

/// <summary>
/// The action counterpart of PassiveSaveData. Ids that GameDatabase no longer knows are skipped on
/// load.
/// </summary>
[Serializable]
public class ActionSaveData
{
    public string actionId;
    public bool learned;
    public bool isActive;
    // Nullable — null on older saves; the load falls back to !isActive.
    public bool? isTemporary;
    public Dictionary<string, double> persistentVars;
}

/// <summary>
/// Static and stateless apart from the test fields. Run state lives in ExpeditionState,
/// ExpeditionRNG and FormationPools, which this class reads and overwrites.
/// </summary>
public static class RunSaveService
{
    // Test-only seams: redirect the save directory and force the next save to fail.
    public static string DirectoryOverride;
    /// <summary>
    /// One-shot: Save clears it before throwing, so only the next call fails, and that call writes
    /// nothing.
    /// </summary>
    public static bool FailNextSaveForTest;

    // Old ids from earlier saves mapped to their current names.
    private static readonly Dictionary<string, string> RenamedItems = new Dictionary<string, string>
    {
        { "blindfold", "sunglasses" }
    };
    /// <summary>
    /// Looked up with the default case-sensitive comparer against the exact saved id. Unlike item
    /// ids, there is no prefix split and no lowercasing.
    /// </summary>
    private static readonly Dictionary<string, string> RenamedPassives = new Dictionary<string, string>
    {
        { "pestilence", "miasma" }
    };

    /// <summary>
    /// Recomputed on every access, so setting DirectoryOverride redirects HasSave, Save, Load,
    /// DeleteSave and RenameInSave at once.
    /// </summary>
    public static string SavePath => Path.Combine(DirectoryOverride ?? Application.persistentDataPath, "slaymap_save.json");

    public static bool HasSave()
    {
        return File.Exists(SavePath);
    }

    /// <summary>
    /// Keeps any prefix up to the last colon and lowercases only the base for the lookup. Example:
    /// "pack:Blindfold" has its separator at 4, and base "blindfold" matches, giving
    /// "pack:sunglasses". Null, empty and unmatched ids come back unchanged.
    /// </summary>
    private static string RenamedItemId(string itemId)
    {
        if (string.IsNullOrEmpty(itemId))
        {
            return itemId;
        }

        int separator = itemId.LastIndexOf(':');
        string baseId = separator >= 0 ? itemId.Substring(separator + 1) : itemId;
        string renamed;
        if (!RenamedItems.TryGetValue(baseId.ToLowerInvariant(), out renamed))
        {
            return itemId;
        }

        // With no colon, separator is -1, so the prefix is Substring(0, 0), an empty string, and
        // only the new name remains.
        return itemId.Substring(0, separator + 1) + renamed;
    }

    public static void DeleteSave()
    {
        if (File.Exists(SavePath))
        {
            File.Delete(SavePath);
        }
    }

    /// <summary>
    /// When Snapshot returns null (no live state or map), nothing is written and any existing file
    /// stays as it was. Write errors propagate to the caller.
    /// </summary>
    public static void Save()
    {
        if (FailNextSaveForTest)
        {
            FailNextSaveForTest = false;
            throw new IOException("Save failed on purpose (harness).");
        }
        string json = Snapshot();
        if (json != null)
        {
            File.WriteAllText(SavePath, json);
        }
    }

    public static string Snapshot()
    {
        ExpeditionState state = ExpeditionState.Instance;
        // The map check makes a run with no current map unsaveable, so Save becomes a no-op for
        // it.
        if (state == null || state.currentSlayMap == null)
        {
            return null;
        }

        // Uses default serializer settings; FromSnapshot and Load read it back with the same
        // defaults.
        return JsonConvert.SerializeObject(BuildSaveData(state));
    }

    // Reads back the JSON produced by Snapshot.
    public static RunSaveData FromSnapshot(string json)
    {
        // Null or empty input gives null. Malformed JSON throws here, whereas Load catches and
        // logs.
        return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<RunSaveData>(json);
    }

    // Rewrites a member's name in the save file: the given party slot first,
    // then any party member with that name, then the returning members.
    public static bool RenameInSave(string oldName, string newName, int partyIndex)
    {
        // Returns false without touching the file for a missing save or an empty name. Read and
        // parse errors propagate.
        if (!HasSave() || string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName)) return false;
        JObject data = JObject.Parse(File.ReadAllText(SavePath));
        JArray party = data["PartyMembers"] as JArray;
        JArray bench = data["PendingReturningMembers"] as JArray;
        JToken target = null;
        // The slot hint is used only when it is in range and that entry's Name matches exactly.
        // Example: partyIndex 5 with three members skips to the name search over the party, then
        // over the returning members.
        if (party != null && partyIndex >= 0 && partyIndex < party.Count && eat(party[partyIndex], oldName))
            target = party[partyIndex];
        if (target == null)
            target = party != null ? party.FirstOrDefault(m => eat(m, oldName)) : null;
        if (target == null) target = bench != null ? bench.FirstOrDefault(m => eat(m, oldName)) : null;
        if (target == null) return false;
        // Only the first match is renamed, so a duplicate name elsewhere keeps its old value. The
        // whole parsed document is written back in compact form.
        target["Name"] = newName;
        File.WriteAllText(SavePath, data.ToString(Formatting.None));
        return true;
    }
    /// <summary>
    /// True only when the token is a JSON object whose Name equals the given string ordinally and
    /// case-sensitively. A missing Name reads as null and does not match a non-empty name.
    /// </summary>
    internal static bool eat(JToken member, string name)
    {
        JObject o = member as JObject;
        return o != null && (string)o["Name"] == name;
    }

    /// <summary>
    /// Read and deserialize failures are logged and returned as null, the same as a missing file.
    /// Only HasSave tells the two cases apart.
    /// </summary>
    public static RunSaveData Load()
    {
        if (!HasSave())
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<RunSaveData>(File.ReadAllText(SavePath));
        }
        catch (Exception ex)
        {
            Debug.LogError("[RunSaveService] Failed to load save: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Overwrites the state from the data. Party members must be built before caster resolution and
    /// job filtering, and the map comes last. Null data or a null state does nothing.
    /// </summary>
    public static void ApplyToExpeditionState(RunSaveData data, ExpeditionState state)
    {
        if (data == null || state == null)
        {
            return;
        }

        // The finally block guarantees EndSuppressDiscovery runs even if a step throws, so Begin
        // and End stay paired.
        ProfileService.BeginSuppressDiscovery();
        try
        {
        state.Gold = data.Gold;
        state.TotalExpAwarded = data.TotalExpAwarded;
        state.TotalJpAwarded = data.TotalJpAwarded;
        state.BattlesCompleted = data.BattlesCompleted;
        state.RunTimeSeconds = data.RunTimeSeconds;
        state.currentRoomPool = data.currentRoomPool;
        state.currentFloorNumber = data.currentFloorNumber;
        state.NewDiscoveriesThisRun = data.NewDiscoveriesThisRun;
        // Older saves store -1 here; fall back to the deepest floor ever reached.
        state.BestFloorAtRunStart = data.BestFloorAtRunStart >= 0
            ? data.BestFloorAtRunStart
            : ProfileService.DeepestFloorEver;
        state.Act1BossDefeated = data.Act1BossDefeated;
        // Older saves (0) resume in act 1.
        state.CurrentAct = Mathf.Max(1, data.CurrentAct);
        state.PendingActClear = data.PendingActClear;
        state.AscensionLevel = Ascension.Clamp(data.AscensionLevel);
        state.TwinFinaleStage = data.TwinFinaleStage;
        state.RiftStage = data.RiftStage;
        state.RiftUnlockedAscension = data.RiftUnlockedAscension;
        // Legacy saves (null Meta) start at defaults.
        state.Meta = data.Meta ?? new MetaRunState();
        state.RareDroughtCounter = data.RareDroughtCounter;
        // This collection is cleared and refilled rather than replaced, so entries from a previous
        // run on the same state do not survive.
        state.UsedEventIds.Clear();
        foreach (string eventId in data.UsedEventIds ?? new List<string>())
        {
            state.UsedEventIds.Add(eventId);
        }
        state.PendingBossRewardIds.Clear();
        foreach (string rid in data.PendingBossRewardIds ?? new List<string>())
        state.PendingBossRewardIds.Add(rid);
        // FormationPools is static, so these values are restored globally rather than on the state
        // object.
        FormationPools.LastEliteFormationId = data.lastEliteFormationId;
        FormationPools.LastBossFormationId = data.lastBossFormationId;
        FormationPools.RestoreUsedFormations(data.usedFormationIds);
        // Without a saved seed, state.seed and the RNG keep whatever they held before the call.
        if (!string.IsNullOrEmpty(data.seed))
        {
            state.seed = data.seed;
            ExpeditionRNG.Initialize(state.seed);
            // Seed first, then restore the saved call cursors.
            ExpeditionRNG.RestoreCallIndices(data.rngCallIndices);
        }
        state.GloballyUnlockedJobs = new List<string>(data.GloballyUnlockedJobs ?? new List<string>());
        // Copied so that later changes to the state do not write back into the loaded data.
        state.floorRobberyFreePurchasesUsed = new Dictionary<int, int>(data.floorRobberyFreePurchasesUsed ?? new Dictionary<int, int>());
        // Each shop list is copied individually, and a null list becomes an empty one.
        state.floorShopItems = (data.floorShopItems ?? new Dictionary<string, List<string>>())
            .ToDictionary(kvp => kvp.Key, kvp => new List<string>(kvp.Value ?? new List<string>()));
        state.floorShopItemPrices = (data.floorShopItemPrices ?? new Dictionary<string, List<int>>())
            .ToDictionary(kvp => kvp.Key, kvp => new List<int>(kvp.Value ?? new List<int>()));
        state.expeditionVariables.Clear();
        // Only numeric values were ever saved, so every restored variable is a number.
        foreach (KeyValuePair<string, float> kvp in data.ExpeditionCounters ?? new Dictionary<string, float>())
        {
            state.expeditionVariables[kvp.Key] = DynValue.NewNumber(kvp.Value);
        }

        // A fresh inventory, filled slot by slot with renamed ids applied.
        state.Inventory = new Inventory();
        foreach (InventorySlotSaveData slot in data.Inventory ?? new List<InventorySlotSaveData>())
        {
            state.Inventory.Add(RenamedItemId(slot.itemId), slot.count);
        }

        // Members are added in saved order. HoldoverRule resolves casters by their party slot
        // index, so the order must match the save.
        state.party = new Party { PartyMembers = new List<PartyMember>() };
        foreach (PartyMemberSaveData memberData in data.PartyMembers ?? new List<PartyMemberSaveData>())
        {
            state.party.PartyMembers.Add(BuildPartyMember(memberData));
        }
        // Rebind held-over buff casters from their saved party slots.
        HoldoverRule.ResolveCasters(state.party.PartyMembers);
        state.SyncJobsAcrossParty();

        // Returning members are built after caster resolution and take no part in it.
        state.PendingReturningMembers.Clear();
        foreach (PartyMemberSaveData memberData in data.PendingReturningMembers ?? new List<PartyMemberSaveData>())
        {
            state.PendingReturningMembers.Add(BuildPartyMember(memberData));
        }

        // Case-insensitive. Example: unlocked ["Knight", "mage"] with member jobs {"knight"} keeps
        // "Knight" and removes "mage".
        HashSet<string> knownJobs = new HashSet<string>(
            state.party.PartyMembers.Concat(state.PendingReturningMembers)
                .SelectMany(m => m.AvailableJobs)
                .Select(j => j.jobId),
            StringComparer.OrdinalIgnoreCase);
        state.GloballyUnlockedJobs.RemoveAll(jobId => !knownJobs.Contains(jobId));
        // A null Map in the data leaves currentSlayMap null, and Snapshot then returns null.
        state.currentSlayMap = BuildMap(data.Map);
        GoldCounterUI.UpdateAllDisplays(state.Gold);
        }
        finally { ProfileService.EndSuppressDiscovery(); }
    }

    /// <summary>
    /// The inverse of ApplyToExpeditionState. Lists and dictionaries are copied so that later state
    /// changes do not alter the data. Used formations are sorted ordinally, so the same set always
    /// serializes the same way.
    /// </summary>
    private static RunSaveData BuildSaveData(ExpeditionState state)
    {
        RunSaveData data = new RunSaveData
        {
            Gold = state.Gold,
            TotalExpAwarded = state.TotalExpAwarded,
            TotalJpAwarded = state.TotalJpAwarded,
            BattlesCompleted = state.BattlesCompleted,
            RunTimeSeconds = state.RunTimeSeconds,
            currentRoomPool = state.currentRoomPool,
            currentFloorNumber = state.currentFloorNumber,
            NewDiscoveriesThisRun = state.NewDiscoveriesThisRun,
            BestFloorAtRunStart = state.BestFloorAtRunStart,
            seed = state.seed,
            rngCallIndices = ExpeditionRNG.GetCallIndices(),
            RareDroughtCounter = state.RareDroughtCounter,
            Act1BossDefeated = state.Act1BossDefeated,
            CurrentAct = state.CurrentAct,
            PendingActClear = state.PendingActClear,
            AscensionLevel = state.AscensionLevel,
            TwinFinaleStage = state.TwinFinaleStage,
            RiftStage = state.RiftStage,
            RiftUnlockedAscension = state.RiftUnlockedAscension,
            Meta = state.Meta,
            UsedEventIds = new List<string>(state.UsedEventIds),
            PendingBossRewardIds = new List<string>(state.PendingBossRewardIds ?? new List<string>()),
            lastEliteFormationId = FormationPools.LastEliteFormationId,
            lastBossFormationId = FormationPools.LastBossFormationId,
            usedFormationIds = FormationPools.UsedFormations.OrderBy(id => id, StringComparer.Ordinal).ToList(),
            GloballyUnlockedJobs = new List<string>(state.GloballyUnlockedJobs ?? new List<string>()),
            floorRobberyFreePurchasesUsed = new Dictionary<int, int>(state.floorRobberyFreePurchasesUsed ?? new Dictionary<int, int>()),
            floorShopItems = (state.floorShopItems ?? new Dictionary<string, List<string>>())
                .ToDictionary(kvp => kvp.Key, kvp => new List<string>(kvp.Value ?? new List<string>())),
            floorShopItemPrices = (state.floorShopItemPrices ?? new Dictionary<string, List<int>>())
                .ToDictionary(kvp => kvp.Key, kvp => new List<int>(kvp.Value ?? new List<int>()))
        };

        // Only numeric DynValues are kept, and they are narrowed to float; other types are
        // dropped.
        foreach (KeyValuePair<string, DynValue> kvp in state.expeditionVariables)
        {
            if (kvp.Value.Type == DataType.Number)
            {
                data.ExpeditionCounters[kvp.Key] = (float)kvp.Value.Number;
            }
        }

        // Null, id-less and zero-count slots are left out.
        foreach (InventorySlot slot in state.Inventory.GetAll())
        {
            if (slot != null && slot.count > 0 && !string.IsNullOrEmpty(slot.itemId))
            {
                data.Inventory.Add(new InventorySlotSaveData { itemId = slot.itemId, count = slot.count });
            }
        }

        // A null party or a null returning list writes no members.
        foreach (PartyMember member in state.party?.PartyMembers ?? new List<PartyMember>())
        {
            data.PartyMembers.Add(BuildPartyMemberSaveData(member));
        }
        foreach (PartyMember member in state.PendingReturningMembers ?? new List<PartyMember>())
        {
            data.PendingReturningMembers.Add(BuildPartyMemberSaveData(member));
        }

        data.Map = BuildMapSaveData(state.currentSlayMap);
        return data;
    }

    /// <summary>
    /// Flattens a member. A missing Position becomes row 0, column 0. The current job and the
    /// personality are stored only as ids and are resolved again on load.
    /// </summary>
    private static PartyMemberSaveData BuildPartyMemberSaveData(PartyMember member)
    {
        PartyMemberSaveData data = new PartyMemberSaveData
        {
            Name = member.Name,
            Backstory = member.Backstory,
            Appearance = member.Appearance,
            PositionRow = member.Position?.Row ?? 0,
            PositionColumn = member.Position?.Column ?? 0,
            CurrHP = member.CurrHP,
            CurrMP = member.CurrMP,
            Level = member.Level,
            Exp = member.Exp,
            UnspentStatPoints = member.UnspentStatPoints,
            StatPointInvestments = new Dictionary<string, int>(member.StatPointInvestments ?? new Dictionary<string, int>()),
            CurrentJobId = member.currentJob?.jobId,
            Mainhand = member.Mainhand,
            Offhand = member.Offhand,
            Chest = member.Chest,
            Helmet = member.Helmet,
            RelicA = member.RelicA,
            RelicB = member.RelicB,
            PersonalityId = member.Personality?.passiveId,
            PersistentVars = SaveNumbers(member.persistentVariables),
            Epithets = member.Epithets?.Clone()
        };

        // Writes a base stat for every entry in CoreStatDb, so stats outside that table are not
        // saved.
        foreach (CoreStatJson stat in GameDatabase.Instance.CoreStatDb.All)
        {
            data.BaseStats[stat.id] = member.GetBaseStat(stat.id);
        }
        foreach (JobInstance job in member.AvailableJobs ?? new List<JobInstance>())
        {
            data.AvailableJobs.Add(new JobInstanceSaveData
            {
                jobId = job.jobId,
                jobLevel = job.jobLevel,
                jobPoints = job.jobPoints,
                isTemporary = job.isTemporary,
                mastered = job.mastered,
                masteryNewJob = job.masteryNewJob,
                personal = job.personal
            });
        }
        // Null entries are skipped. The id comes from the instance's passiveId, not from the
        // dictionary key.
        foreach (KeyValuePair<string, PassiveInstance> entry in member.AllKnownPassives)
        {
            PassiveInstance passive = entry.Value;
            if (passive != null)
            {
                data.Passives.Add(new PassiveSaveData
                {
                    passiveId = passive.passiveId,
                    learned = passive.learned,
                    isActive = passive.isActive,
                    grantedByRace = passive.grantedByRace,
                    grantedByEquipment = passive.grantedByEquipment,
                    persistentVars = SaveNumbers(passive.persistentVariables)
                });
            }
        }
        // As with passives, null actions are skipped and the id comes from the instance.
        foreach (KeyValuePair<string, ActionMember> entry in member.AllKnownActions)
        {
            ActionMember action = entry.Value;
            if (action == null) continue;
            data.Actions.Add(new ActionSaveData
            {
                actionId = action.actionId,
                learned = action.learned,
                isActive = action.isActive,
                isTemporary = action.isTemporary,
                persistentVars = SaveNumbers(action.persistentVariables)
            });
        }

        // Held-over buffs with their caster's party slot (-1 = self-cast or unknown).
        List<PartyMember> squad = ExpeditionState.Instance?.party?.PartyMembers;
        // casterSlot is -1 when there is no caster, the member cast it itself, or there is no live
        // party. Otherwise it is the caster's index in the live party, which is also -1 if the
        // caster is not in it. Example: a caster at party slot 2 stores 2.
        foreach (HeldOverBuff held in member.HeldOverBuffs ?? new List<HeldOverBuff>())
        {
            if (held == null || string.IsNullOrEmpty(held.statusId)) continue;
            data.HeldOverBuffs.Add(new HeldOverBuffSaveData
            {
                statusId = held.statusId,
                turns = held.turns,
                casterSlot = held.caster == null || held.caster == member || squad == null
                    ? -1 : squad.IndexOf(held.caster)
            });
        }
        return data;
    }

    /// <summary>
    /// Returns null rather than an empty dictionary when nothing is numeric. Example: {a: number 3,
    /// b: string} gives {a: 3}, and {b: string} alone gives null. LoadNumbers accepts the null.
    /// </summary>
    private static Dictionary<string, double> SaveNumbers(Dictionary<string, DynValue> vars)
    {
        Dictionary<string, double> numbers = null;
        foreach (KeyValuePair<string, DynValue> kvp in vars ?? new Dictionary<string, DynValue>())
        {
            if (kvp.Value != null && kvp.Value.Type == DataType.Number)
            {
                if (numbers == null)
                {
                    numbers = new Dictionary<string, double>();
                }
                numbers[kvp.Key] = kvp.Value.Number;
            }
        }

        return numbers;
    }

    /// <summary>
    /// Checks the six equipment slots in turn. Empty slots and ids with no EquipmentJson record are
    /// skipped, and the passive id must match a listed entry exactly.
    /// </summary>
    private static bool GearGrantsPassive(PartyMember member, string passiveId)
    {
        foreach (string gear in new[] { member.Mainhand, member.Offhand, member.Chest, member.Helmet, member.RelicA, member.RelicB })
        {
            if (string.IsNullOrEmpty(gear)) continue;
            EquipmentJson record = GameDatabase.Instance.Get<EquipmentJson>(gear);
            if (record?.passives != null && record.passives.Contains(passiveId)) return true;
        }
        return false;
    }

    /// <summary>
    /// Overwrites matching keys and leaves other existing keys in place.
    /// </summary>
    private static void LoadNumbers(Dictionary<string, double> saved, Dictionary<string, DynValue> into)
    {
        foreach (KeyValuePair<string, double> kvp in saved ?? new Dictionary<string, double>())
        {
            into[kvp.Key] = DynValue.NewNumber(kvp.Value);
        }
    }

    /// <summary>Builds a detached copy of a member through its save data,
    /// without equipment, held-over buffs or epithets.</summary>
    public static PartyMember CloneMember(PartyMember member)
    {
        // Only fields that survive the save round trip are kept. With no gear, equipment-granted
        // passives that are not learned are dropped, because GearGrantsPassive finds nothing to
        // grant them.
        PartyMemberSaveData data = BuildPartyMemberSaveData(member);
        data.Mainhand = data.Offhand = data.Chest = data.Helmet = data.RelicA = data.RelicB = null;
        data.HeldOverBuffs.Clear();
        data.Epithets = null;
        return BuildPartyMember(data);
    }

    /// <summary>
    /// Order matters. Gear is set first so GearGrantsPassive can check it, passives come before the
    /// personality so an existing instance can be reused, and base stats are applied before
    /// InitializeStats.
    /// </summary>
    private static PartyMember BuildPartyMember(PartyMemberSaveData data)
    {
        PartyMember member = new PartyMember
        {
            Name = data.Name,
            Backstory = data.Backstory,
            Appearance = data.Appearance,
            CurrHP = data.CurrHP,
            CurrMP = data.CurrMP,
            Level = data.Level,
            Exp = data.Exp,
            UnspentStatPoints = data.UnspentStatPoints,
            Mainhand = data.Mainhand,
            Offhand = data.Offhand,
            Chest = data.Chest,
            Helmet = data.Helmet,
            RelicA = data.RelicA,
            RelicB = data.RelicB
        };

        member.Position.Row = data.PositionRow;
        member.Position.Column = data.PositionColumn;
        LoadNumbers(data.PersistentVars, member.persistentVariables);
        member.Epithets = data.Epithets?.Clone() ?? new MemberEpithets();
        member.StatPointInvestments = new Dictionary<string, int>(data.StatPointInvestments ?? new Dictionary<string, int>());

        foreach (JobInstanceSaveData saved in data.AvailableJobs ?? new List<JobInstanceSaveData>())
        {
            member.AvailableJobs.Add(new JobInstance
            {
                jobId = saved.jobId,
                jobLevel = saved.jobLevel,
                jobPoints = saved.jobPoints,
                isTemporary = saved.isTemporary,
                mastered = saved.mastered,
                masteryNewJob = saved.masteryNewJob,
                personal = saved.personal
            });
        }

        if (!string.IsNullOrEmpty(data.CurrentJobId))
        {
            // Exact id match. An id absent from AvailableJobs leaves currentJob null.
            member.currentJob = member.AvailableJobs.FirstOrDefault(j => j.jobId == data.CurrentJobId);
        }

        foreach (PassiveSaveData saved in data.Passives ?? new List<PassiveSaveData>())
        {
            // Map renamed passive ids before looking them up.
            string renamedId;
            // The id in the saved object itself is rewritten, so every lookup below and the stored
            // key use the new name.
            if (saved.passiveId != null && RenamedPassives.TryGetValue(saved.passiveId, out renamedId))
                saved.passiveId = renamedId;
            if (GameDatabase.Instance.GetPassive(saved.passiveId) == null)
            {
                // Not a passive: a learned id that is an action is restored as an action.
                ActionHeader savedAction = GameDatabase.Instance.GetAction(saved.passiveId);
                // Learned ids that name actions are restored as active, permanent actions, and
                // unlearned ones are dropped. A matching entry in data.Actions, processed later,
                // replaces this one.
                if (savedAction != null && saved.learned)
                    member.AllKnownActions[saved.passiveId] = new ActionMember
                    { actionId = saved.passiveId, learned = true, isActive = true, isTemporary = false, Source = savedAction, Owner = member };
                continue;
            }
            // An equipment-granted passive is kept only if learned or still granted by equipped gear.
            bool gearPath = saved.grantedByEquipment && GearGrantsPassive(member, saved.passiveId);
            // Plain passives are always kept. Equipment-granted ones are kept when learned or when
            // gear still grants them. grantedByEquipment is recomputed, so a learned passive whose
            // gear is gone loses the flag.
            if (saved.grantedByEquipment && !saved.learned && !gearPath)
                continue;
            PassiveInstance passive = new PassiveInstance
            {
                passiveId = saved.passiveId,
                learned = saved.learned,
                isActive = saved.isActive,
                grantedByRace = saved.grantedByRace,
                grantedByEquipment = gearPath,
                Owner = member
            };
            LoadNumbers(saved.persistentVars, passive.persistentVariables);
            // A duplicate id replaces the earlier instance, but OnPassiveEquip still runs for each
            // occurrence.
            member.AllKnownPassives[saved.passiveId] = passive;
            member.OnPassiveEquip(passive);
        }

        // A personality not found among known passives gets its own instance. That instance is
        // equipped and held in Personality, but it is not added to AllKnownPassives.
        if (!string.IsNullOrEmpty(data.PersonalityId))
        {
            PassiveInstance personality;
            if (member.AllKnownPassives.TryGetValue(data.PersonalityId, out personality))
            {
                member.Personality = personality;
            }
            else
            {
                PassiveInstance p = new PassiveInstance { passiveId = data.PersonalityId, learned = true, isActive = true, Owner = member };
                member.OnPassiveEquip(p);
                member.Personality = p;
            }
        }


        foreach (ActionSaveData saved in data.Actions ?? new List<ActionSaveData>())
        {
            ActionHeader header = GameDatabase.Instance.GetAction(saved.actionId);
            // Action ids unknown to GameDatabase are dropped without a log.
            if (header == null) continue;
            ActionMember actionMemberState = new ActionMember
            {
                actionId = saved.actionId,
                learned = saved.learned,
                isActive = saved.isActive,
                // Older saves have no isTemporary; fall back to !isActive.
                isTemporary = saved.isTemporary ?? !saved.isActive,
                Source = header,
                Owner = member
            };
            LoadNumbers(saved.persistentVars, actionMemberState.persistentVariables);
            member.AllKnownActions[saved.actionId] = actionMemberState;
        }

        foreach (KeyValuePair<string, float> stat in data.BaseStats ?? new Dictionary<string, float>())
        {
            member.SetBaseStat(stat.Key, stat.Value);
        }

        member.InitializeStats();
        // HP and MP are assigned again after InitializeStats so that the saved values are the ones
        // that remain.
        member.CurrHP = data.CurrHP;
        member.CurrMP = data.CurrMP;
        foreach (HeldOverBuffSaveData held in data.HeldOverBuffs ?? new List<HeldOverBuffSaveData>())
        {
            if (held == null || string.IsNullOrEmpty(held.statusId)) continue;
            member.HeldOverBuffs.Add(new HeldOverBuff
            {
                statusId = held.statusId,
                turns = held.turns,
                caster = held.casterSlot < 0 ? member : null,
                casterSlot = held.casterSlot
            });
        }
        return member;
    }

    /// <summary>
    /// Null data gives a null map. Node links and the path are restored as grid points, not as node
    /// references.
    /// </summary>
    private static Map.Map BuildMap(MapSaveData data)
    {
        if (data == null)
        {
            return null;
        }

        List<Map.Node> nodes = new List<Map.Node>();
        foreach (MapNodeSaveData nodeData in data.nodes ?? new List<MapNodeSaveData>())
        {
            // The grid point identifies the node. position is separate float layout data restored
            // alongside it.
            Map.Node node = new Map.Node(nodeData.nodeType, nodeData.blueprintName, ToVector(nodeData.point))
            {
                position = new Vector2(nodeData.positionX, nodeData.positionY),
                burning = nodeData.burning
            };
            foreach (Vector2IntData data2 in nodeData.incoming ?? new List<Vector2IntData>())
            {
                node.AddIncoming(ToVector(data2));
            }
            foreach (Vector2IntData data2 in nodeData.outgoing ?? new List<Vector2IntData>())
            {
                node.AddOutgoing(ToVector(data2));
            }
            nodes.Add(node);
        }

        List<Vector2Int> path = new List<Vector2Int>();
        foreach (Vector2IntData pathData in data.path ?? new List<Vector2IntData>())
        {
            path.Add(ToVector(pathData));
        }

        return new Map.Map(data.configName, data.bossNodeName, nodes, path) { bossFormationId = data.bossFormationId };
    }

    /// <summary>
    /// Null node or path lists on the map are written as no entries.
    /// </summary>
    private static MapSaveData BuildMapSaveData(Map.Map map)
    {
        if (map == null)
        {
            return null;
        }

        MapSaveData data = new MapSaveData
        {
            bossNodeName = map.bossNodeName,
            configName = map.configName,
            bossFormationId = map.bossFormationId
        };

        foreach (Map.Node node in map.nodes ?? new List<Map.Node>())
        {
            MapNodeSaveData nodeData = new MapNodeSaveData
            {
                point = ToData(node.point),
                nodeType = node.nodeType,
                blueprintName = node.blueprintName,
                positionX = node.position.x,
                positionY = node.position.y,
                burning = node.burning
            };
            foreach (Vector2Int link in node.incoming)
            {
                nodeData.incoming.Add(ToData(link));
            }
            foreach (Vector2Int link in node.outgoing)
            {
                nodeData.outgoing.Add(ToData(link));
            }
            data.nodes.Add(nodeData);
        }

        foreach (Vector2Int pathPoint in map.path ?? new List<Vector2Int>())
        {
            data.path.Add(ToData(pathPoint));
        }

        return data;
    }

    private static Vector2IntData ToData(Vector2Int v)
    {
        return new Vector2IntData { x = v.x, y = v.y };
    }

    private static Vector2Int ToVector(Vector2IntData d)
    {
        return new Vector2Int(d.x, d.y);
    }
}
