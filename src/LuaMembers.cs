/*
 * Exposes party members, passives and rooms to Lua scripts through MoonSharp. PartyMemberLua wraps
 * a PartyMember: it resolves equipped item ids through GameDatabase into EquipmentLua userdata or
 * nil, and changes stats, jobs, passives and personality. After a passive or personality change it
 * recalculates derived stats and pulls current HP and MP down to the new maxima. PassiveLua wraps
 * a PassiveInstance, keeps script variables on that instance, and finds its owner among battle
 * units or else as a party member. RoomLua forwards room variables, spawns and encounters to
 * FloorController, and starts scene changes inside a room-transition callback.
 */
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public class PartyMemberLua : UnitMemberLua
{
    public PartyMember partyMember;
    /// <summary>
    /// The explicit cast throws InvalidCastException when given a BaseMember that is not a
    /// PartyMember, so only party members can be wrapped.
    /// </summary>
    public PartyMemberLua(BaseMember member) : base(member)
    {
        this.partyMember = (PartyMember)member;
    }
    public bool isAlive
    {
        get { return partyMember.isAlive; }
    }
    public int getSwitchedOffPassiveCount()
    {
        if (partyMember != null)
        {
            // Counts learned passives that are switched off and whose header JSON exists and is
            // not hidden. Passives with a missing header or JSON are left out of the count.
            return partyMember.GetAllLearnedPassives().Count(p => !p.isActive && p.GetHeader()?.Json is { hidden: false });
        }
        return 0;
    }
    public DynValue getMainhand()
    {
        // An empty slot and an id with no EquipmentJson both return nil, so Lua sees no difference
        // between them. The other slot getters below follow the same pattern.
        if (string.IsNullOrEmpty(partyMember.Mainhand))
        {
            return DynValue.Nil;
        }
        string item = partyMember.Mainhand;
        EquipmentJson equip = GameDatabase.Instance.Get<EquipmentJson>(item);
        if (equip == null)
        {
            return DynValue.Nil;
        }
        return UserData.Create(new EquipmentLua(equip));
    }
    public bool hasPassive(string id)
    {
        if (string.IsNullOrEmpty(id) || partyMember == null)
            return false;
        // A known passive counts only while it is active. Otherwise the id can still match the
        // member's personality or a passive granted by the member's race.
        if (partyMember.AllKnownPassives.TryGetValue(id, out var passive) && passive.isActive)
            return true;
        return partyMember.HasPersonality(id) || PartyRaces.Grants(partyMember, id);
    }
    public string getRace()
    {
        // Returns null when no race resolves for the member.
        return PartyRaces.Of(partyMember)?.id;
    }
    public void addUnspentStatPoints(int statPoints)
    {
        // The value is added with no bounds, so a negative argument takes points away.
        partyMember.UnspentStatPoints += statPoints;
    }
    public int getUnspentStatPoints()
    {
        return partyMember.UnspentStatPoints;
    }
    public bool spendStatPoint(string stat)
    {
        return partyMember.SpendStatPoint(stat);
    }
    public void unlockJob(string jobId, bool fireHook = true, bool temporary = false)
    {
        partyMember.UnlockJob(jobId, fireHook, temporary);
    }
    // Learns a passive or an action by id.
    public bool learnSigil(string sigilId)
    {
        if (string.IsNullOrEmpty(sigilId))
        {
            return false;
        }
        // The passive lookup runs first, so an id that exists as both a passive and an action is
        // only learned as a passive. The result is whatever LearnPassive returns.
        if (GameDatabase.Instance.GetPassive(sigilId) != null)
        {
            return partyMember.LearnPassive(sigilId);
        }
        return GameDatabase.Instance.GetAction(sigilId) != null && partyMember.LearnActive(sigilId);
    }
    // Up to count of the job's sigils; empty for an unknown job.
    public DynValue getRandomSigilsForJob(string jobId, int count = 3)
    {
        // The table belongs to this wrapper's script when one is set and falls back to the core
        // script otherwise.
        Table table = new Table(script ?? LuaEnvironment.Instance.CoreScript);
        JobJson job = GameDatabase.Instance.GetJob(jobId);
        if (job == null)
        {
            return DynValue.NewTable(table);
        }
        // Lua sequences start at 1, so the entries are numbered 1, 2, 3 and so on.
        int index = 1;
        foreach (string sigil in job.GetRandomSigils(partyMember, count, null))
        {
            table[index++] = DynValue.NewString(sigil);
        }
        return DynValue.NewTable(table);
    }
    /// <summary>
    /// Holds both passive and action ids in one set that ignores case, so later lookups match ids
    /// regardless of capitalisation.
    /// </summary>
    private static HashSet<string> LearnedSigilIds(PartyMember member)
    {
        return new HashSet<string>(
            member.GetAllLearnedPassives().Select(p => p.passiveId)
                .Concat(member.GetAllLearnedActions().Select(a => a.actionId)),
            StringComparer.OrdinalIgnoreCase);
    }
    // Sigils the other member knows and this one doesn't: the other's current job first, once per id, lowercased; empty when there is no other member.
    public DynValue getUnknownSigilsFrom(PartyMemberLua other)
    {
        Table table = new Table(script ?? LuaEnvironment.Instance.CoreScript);
        if (other?.partyMember == null)
        {
            return DynValue.NewTable(table);
        }
        HashSet<string> known = LearnedSigilIds(this.partyMember);
        HashSet<string> theirs = LearnedSigilIds(other.partyMember);
        // Only sigils listed by some job are returned. For example, say the other member's current
        // job lists actives [a, b] and another job lists [B, c]. If the other member knows a, b
        // and c and this member knows a, the result is b then c. The duplicate B is dropped by the
        // case-insensitive Distinct.
        string currentId = other.getCurrentJob();
        JobJson currentJob = currentId != null ? GameDatabase.Instance.GetJob(currentId) : null;
        int index = 1;
        // OrderBy is stable, so the current job comes first and every other job keeps its JobDb
        // order. Within each job, actives come before passives.
        foreach (string id in GameDatabase.Instance.JobDb.All
                     .OrderBy(job => ReferenceEquals(job, currentJob) ? 0 : 1)
                     .SelectMany(job => (job.actives ?? Enumerable.Empty<string>()).Concat(job.passives ?? Enumerable.Empty<string>()))
                     .Where(id => !string.IsNullOrEmpty(id) && theirs.Contains(id) && !known.Contains(id))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Ids are lowercased on output even though every comparison above ignores case.
            table[index++] = DynValue.NewString(id.ToLowerInvariant());
        }
        return DynValue.NewTable(table);
    }
    public void levelUp()
    {
        // Raises Exp to the threshold of the next level only when it is below that threshold, so
        // any surplus is kept. For example, at level 4 with 60 Exp and a level-5 threshold of 100,
        // Exp becomes 100 and Level becomes 5.
        int targetLevel = partyMember.Level + 1;
        int minExp = LuaLevelingRules.GetExpForLevel(partyMember, targetLevel);
        if (partyMember.Exp < minExp)
        {
            partyMember.Exp = minExp;
        }
        // The level is set before the leveling rules and passive hooks run, so both see the new
        // level.
        partyMember.Level = targetLevel;
        LuaLevelingRules.OnLevelUp(partyMember, targetLevel);
        LuaPassiveHooks.RunOnLevelUpHooks(partyMember, targetLevel);
    }
    public void addBaseStat(string statId, float amount)
    {
        if (string.IsNullOrEmpty(statId))
        {
            return;
        }
        // Derived stats are recalculated right after the base stat changes, so final stats include
        // the new amount.
        partyMember.SetBaseStat(statId, partyMember.GetBaseStat(statId) + amount);
        partyMember.RecalculateDerivedStats();
    }
    public bool isSameUnit(PartyMemberLua other)
    {
        // Compares the wrapped members by reference, so two separate wrappers around the same
        // member count as the same unit.
        return other != null && ReferenceEquals(partyMember, other.partyMember);
    }
    public string getCurrentJob()
    {
        return partyMember.currentJob?.jobId;
    }
    public bool canEquip(string itemId)
    {
        if (string.IsNullOrEmpty(itemId))
        {
            return false;
        }
        EquipmentJson item = GameDatabase.Instance.Get<EquipmentJson>(itemId);
        // With no current job header the job check passes. An unknown item id reaches the hook as
        // null, and the hook makes the final decision with jobAllows as an input.
        JobJson currentJob = this.partyMember.currentJob?.GetHeader();
        bool jobAllows = currentJob == null || currentJob.CanEquip(item);
        return LuaPassiveHooks.CanEquip(this.partyMember, item, jobAllows);
    }
    public DynValue getChest()
    {
        if (string.IsNullOrEmpty(partyMember.Chest))
        {
            return DynValue.Nil;
        }
        EquipmentJson equip = GameDatabase.Instance.Get<EquipmentJson>(partyMember.Chest);
        if (equip == null)
        {
            return DynValue.Nil;
        }
        return UserData.Create(new EquipmentLua(equip));
    }
    public DynValue getHelmet()
    {
        if (string.IsNullOrEmpty(partyMember.Helmet))
        {
            return DynValue.Nil;
        }
        EquipmentJson equip = GameDatabase.Instance.Get<EquipmentJson>(partyMember.Helmet);
        if (equip == null)
        {
            return DynValue.Nil;
        }
        return UserData.Create(new EquipmentLua(equip));
    }
    public DynValue getRelicA()
    {
        if (string.IsNullOrEmpty(partyMember.RelicA))
        {
            return DynValue.Nil;
        }
        EquipmentJson equip = GameDatabase.Instance.Get<EquipmentJson>(partyMember.RelicA);
        if (equip == null)
        {
            return DynValue.Nil;
        }
        return UserData.Create(new EquipmentLua(equip));
    }
    public DynValue getRelicB()
    {
        if (string.IsNullOrEmpty(partyMember.RelicB))
        {
            return DynValue.Nil;
        }
        EquipmentJson equip = GameDatabase.Instance.Get<EquipmentJson>(partyMember.RelicB);
        if (equip == null)
        {
            return DynValue.Nil;
        }
        return UserData.Create(new EquipmentLua(equip));
    }
    public void unequipMainhand()
    {
        if (string.IsNullOrEmpty(partyMember.Mainhand))
        {
            return;
        }
        // The item goes back to the expedition inventory before the slot is cleared. The equipment
        // panel is refreshed only if one exists, and the other unequip methods do the same.
        ExpeditionState.Instance.Inventory.Add(partyMember.Mainhand, 1);
        partyMember.Mainhand = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }
    public void unequipChest()
    {
        if (string.IsNullOrEmpty(partyMember.Chest))
        {
            return;
        }
        ExpeditionState.Instance.Inventory.Add(partyMember.Chest, 1);
        partyMember.Chest = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }
    public void unequipRelicA()
    {
        if (string.IsNullOrEmpty(partyMember.RelicA))
        {
            return;
        }
        ExpeditionState.Instance.Inventory.Add(partyMember.RelicA, 1);
        partyMember.RelicA = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }
    public void unequipRelicB()
    {
        if (string.IsNullOrEmpty(partyMember.RelicB))
        {
            return;
        }
        ExpeditionState.Instance.Inventory.Add(partyMember.RelicB, 1);
        partyMember.RelicB = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }
    public void unequipOffhand()
    {
        if (string.IsNullOrEmpty(partyMember.Offhand))
        {
            return;
        }
        ExpeditionState.Instance.Inventory.Add(partyMember.Offhand, 1);
        partyMember.Offhand = null;
        EquipmentPanel.Instance?.ShowEquipmentFor(partyMember);
    }
    /// <summary>
    /// Builds the table on the script passed in as an argument, not on the wrapper's own script.
    /// </summary>
    public DynValue getAvailableJobIds(Script script)
    {
        Table table = new Table(script);
        int index = 1;
        foreach (JobInstance job in partyMember.AvailableJobs)
        {
            table[index++] = DynValue.NewString(job.jobId);
        }
        return DynValue.NewTable(table);
    }
    public void setCurrentJob(string jobId)
    {
        if (string.IsNullOrEmpty(jobId))
        {
            return;
        }
        // Matches ids without regard to case by lowercasing both sides, and the first match wins.
        // An unknown id leaves the current job unchanged.
        var jobInstance = partyMember.AvailableJobs.FirstOrDefault(j => j.jobId.ToLowerInvariant() == jobId.ToLowerInvariant());
        // A closed job can't be equipped
        if (jobInstance != null && !JobMastery.IsClosed(jobInstance))
        {
            partyMember.currentJob = jobInstance;
        }
    }
    public bool isJobMastered(string jobId)
    {
        if (string.IsNullOrEmpty(jobId))
		{
			return false;
		}
		// Looks up the available job with a case-insensitive ordinal comparison and reports
		// whether JobMastery treats it as closed.
		return JobMastery.IsClosed(partyMember.AvailableJobs.FirstOrDefault(j => string.Equals(j.jobId, jobId, StringComparison.OrdinalIgnoreCase)));
    }
    public string getPersonality()
    {
        return partyMember.Personality?.passiveId;
    }
    public bool setPersonality(string personalityId)
    {
        // Rejects an empty id, a missing PersonalityManager, an id that is not a personality, and
        // a personality the member already has.
        if (string.IsNullOrEmpty(personalityId) || PersonalityManager.Instance == null
            || !PersonalityManager.Instance.IsPersonality(personalityId)
            || partyMember.HasPersonality(personalityId))
        {
            return false;
        }
        // Clear the old one first.
        PassiveInstance old = partyMember.Personality;
        if (old != null)
        {
            // The old personality's effects are unapplied first. It is removed from
            // AllKnownPassives only when the stored entry is that exact instance, so a separate
            // passive with the same id stays.
            partyMember.OnPassiveUnapply(old);
            if (partyMember.AllKnownPassives.TryGetValue(old.passiveId, out var current) && ReferenceEquals(current, old))
            {
                partyMember.AllKnownPassives.Remove(old.passiveId);
            }
        }
        // The new personality is stored only in the Personality field and is not added to
        // AllKnownPassives.
        PassiveInstance instance = new PassiveInstance { passiveId = personalityId, learned = true, isActive = true, Owner = partyMember };
        partyMember.OnPassiveEquip(instance);
        partyMember.Personality = instance;
        // Clamps because the changed personality may lower max HP or MP.
        ClampToMaxima();
        return true;
    }
    public bool grantPassive(string passiveId)
    {
        // Only passives marked ruleGranted in the database can be granted this way.
        PassiveJson passive = string.IsNullOrEmpty(passiveId) ? null : GameDatabase.Instance.GetPassive(passiveId)?.Json;
        if (passive == null || !passive.ruleGranted)
        {
            return false;
        }
        // Refuses when an entry exists and is active or learned. An inactive, unlearned entry is
        // overwritten by the new instance.
        if (partyMember.AllKnownPassives.TryGetValue(passiveId, out var existing) && (existing.isActive || existing.learned))
        {
            return false;
        }
        // learned = false marks the passive as rule-granted, which removePassive requires before
        // it will remove it.
        PassiveInstance instance = new PassiveInstance { passiveId = passiveId, learned = false, isActive = true, Owner = partyMember };
        partyMember.AllKnownPassives[passiveId] = instance;
        partyMember.OnPassiveEquip(instance);
        ClampToMaxima();
        return true;
    }
    public bool removePassive(string passiveId)
    {
        // Removes only rule-granted entries that were not learned and did not come from equipment
        // or race. A missing header gives null, null != true is true, and so the removal is
        // refused.
        if (string.IsNullOrEmpty(passiveId) || !partyMember.AllKnownPassives.TryGetValue(passiveId, out var instance) ||
            instance.learned || instance.grantedByEquipment || instance.grantedByRace || instance.GetHeader()?.Json.ruleGranted != true)
        {
            return false;
        }
        partyMember.OnPassiveUnapply(instance);
        partyMember.AllKnownPassives.Remove(passiveId);
        ClampToMaxima();
        return true;
    }
    /// <summary>
    /// Recalculates first so the maxima reflect the change. Values are only lowered, never raised:
    /// for example, max HP dropping from 120 to 100 with CurrHP at 110 sets CurrHP to 100.
    /// </summary>
    private void ClampToMaxima()
    {
        partyMember.RecalculateDerivedStats();
        float maxHp = partyMember.GetFinalStat("maxhp");
        float maxMp = partyMember.GetFinalStat("maxmp");
        if (partyMember.CurrHP > maxHp) partyMember.CurrHP = maxHp;
        if (partyMember.CurrMP > maxMp) partyMember.CurrMP = maxMp;
    }
}
[MoonSharpUserData]
public class PassiveLua : BattleLua
{
    private readonly PassiveInstance instance;
    public PassiveLua(PassiveInstance passiveInstance)
    {
        this.instance = passiveInstance;
        // The wrapper runs on the script belonging to the passive's header.
        this.script = passiveInstance.GetHeader().Script;
    }
    // Hidden passives stay unnamed.
    internal override string LogSource
    {
        get
        {
            PassiveJson json = instance.GetHeader()?.Json;
            // Hidden passives, or passives without JSON, give a null log source.
            return json is { hidden: false } ? json.displayName : null;
        }
    }
    public void SetPassiveBattleVar(string key, DynValue value)
    {
        // Writes go to a dictionary on the wrapped instance, so every wrapper of the same instance
        // sees the same values.
        instance.battleVariables[key] = value;
    }
    public DynValue GetPassiveBattleVar(string key)
    {
        // A missing key returns nil instead of throwing.
        if (!instance.battleVariables.TryGetValue(key, out DynValue val))
        {
            return DynValue.Nil;
        }
        return val;
    }
    public void SetPassivePersistentVar(string key, DynValue value)
    {
        // Kept in a separate dictionary from the battle variables on the same instance.
        instance.persistentVariables[key] = value;
    }
    public DynValue GetPassivePersistentVar(string key)
    {
        if (!instance.persistentVariables.TryGetValue(key, out DynValue val))
        {
            return DynValue.Nil;
        }
        return val;
    }
    public void registerHook(string hookName)
    {
        this.instance.RegisterLuaHook(hookName);
    }
    public BattleUnitLua getOwner()
    {
        BaseMember owner = this.instance.Owner;
        if (owner == null || BattleController.Instance == null)
        {
            return null;
        }
        // Searches player units and then enemy units for the one whose member is the owner,
        // compared by reference. Returns null outside battle or when the owner has no unit.
        BattleUnit unit = BattleController.Instance.playerUnits.Cast<BattleUnit>().Concat(BattleController.Instance.enemyUnits).FirstOrDefault(u => ReferenceEquals(u.member, owner));
        if (unit == null)
        {
            return null;
        }
        return new BattleUnitLua(unit);
    }
    public PartyMemberLua getMember()
    {
        if (this.instance.Owner is PartyMember pm)
        {
            return new PartyMemberLua(pm);
        }
        return null;
    }
    public ExpeditionLua getCaster()
    {
        // Prefers the battle unit. Without one it falls back to the party member wrapper, which is
        // null for an owner that is not a party member.
        BattleUnitLua ownerUnit = getOwner();
        if (ownerUnit != null)
        {
            return ownerUnit;
        }
        return getMember();
    }
}
[MoonSharpUserData]
public abstract class RoomLua : ExpeditionLua
{
    private bool tokenResult;
    public RoomLua()
    {
    }
    public DynValue GetRoomVar(string key)
    {
        return FloorController.Instance.GetRoomVar(key);
    }
    public void SetRoomVar(string key, DynValue value)
    {
        FloorController.Instance.SetRoomVar(key, value);
    }
    public void ClearRoomVar(string key)
    {
        FloorController.Instance.ClearRoomVar(key);
    }
    public void ClearAllRoomVars()
    {
        FloorController.Instance.ClearAllRoomVars();
    }
    public void SpawnFormation(string formationId, int x, int y, string fieldSpriteOverride = "", string fieldMovementOverride = "", DynValue expOverride = null, DynValue jpOverride = null)
    {
        // Only number values become overrides. Nil or any other type gives null, which means no
        // override. Fractions are truncated toward zero, so 12.7 becomes 12.
        int? expOverrideInt = (expOverride != null && expOverride.Type == DataType.Number) ? (int?)expOverride.Number : null;
        int? jpOverrideInt = (jpOverride != null && jpOverride.Type == DataType.Number) ? (int?)jpOverride.Number : null;

        RoomObjectInstance spawnedObj = FloorController.Instance.SpawnFormation(formationId, x, y, fieldSpriteOverride, fieldMovementOverride, expOverrideInt, jpOverrideInt);
        if (spawnedObj != null)
        {
            // Applies only when this is a RoomObjectLua. The spawned object gets the caller's room
            // index, and its actor is unregistered and then registered again under that room for
            // fog of war.
            RoomObjectLua lua = this as RoomObjectLua;
            if (lua != null)
            {
                spawnedObj.roomIndex = lua.roomIndex;
                spawnedObj.spawnRoomIndex = lua.roomIndex;
                if (FogOfWarController.Instance != null)
                {
                    RoomObjectActor actor = RoomView.Instance?.GetActorFor(spawnedObj);
                    if (actor != null)
                    {
                        FogOfWarController.Instance.UnregisterObject(actor);
                        FogOfWarController.Instance.RegisterObject(actor, lua.roomIndex);
                    }
                }
            }
        }
    }
    public void StartEncounter(string formationId)
    {
        FloorController.Instance.StartEncounter(formationId);
    }
    public void EnterProceduralField(int roomCount = 3)
    {
        // The field entry runs as a callback handed to the room transition, with roomCount
        // captured for that callback. The other Enter methods below work the same way.
        TransitionManager.Instance.PlayRoomTransition(() => GameFlowController.Instance.BeginEnterProceduralField(roomCount));
    }
    public void EnterField(string roomId)
    {
        // An empty room id returns before any transition starts.
        if (string.IsNullOrEmpty(roomId))
        {
            return;
        }
        TransitionManager.Instance.PlayRoomTransition(() => GameFlowController.Instance.BeginEnterField(roomId));
    }
    public void EnterRecruitMap(int width = 16, int height = 16)
    {
        TransitionManager.Instance.PlayRoomTransition(() => GameFlowController.Instance.BeginEnterRecruitMap(width, height));
    }
    public void EnterGeneratedBar(int width = 16, int height = 16)
    {
        TransitionManager.Instance.PlayRoomTransition(() => GameFlowController.Instance.BeginEnterGeneratedBar(width, height));
    }
    public void EnterEliteRoom()
    {
        TransitionManager.Instance.PlayRoomTransition(() => GameFlowController.Instance.BeginEnterEliteRoom());
    }
    public void EnterInnRoom()
    {
        TransitionManager.Instance.PlayRoomTransition(() => GameFlowController.Instance.BeginEnterInnRoom());
    }
}
