using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Ascension: the harder runs after a win.
///
/// Layers are defined as DATA in Settings/ascension.json (levels, elite territory
/// and cushion settings). The battle-side steps live in Data/System/ascension.lua.
/// Nothing here names a specific layer or level beyond the queries below.
/// </summary>
public static class Ascension
{
    [Serializable]
    public class Layer
    {
        public int level;
        public string id;
        public string name;
        public string description;
    }

    /// <summary>
    /// Elite territory tuning read from the config: a chance multiplier, the number
    /// of extra elites per map, and whether elites may be placed diagonally.
    /// </summary>
    [Serializable]
    public class EliteTerritorySettings
    {
        public float chanceMultiplier = 2.6f;
        public int extraElitesPerMap = 3;
        public bool diagonalElites = true;
    }

    /// <summary>
    /// Enemy multipliers that apply while the cushion is in force.
    /// </summary>
    [Serializable]
    public class CushionSettings
    {
        public float enemyHpMultiplier = 1f;
        public float enemyDamageMultiplier = 1f;
        public float enemyChargeSpeedMultiplier = 1f;
        /// <summary>Negative = keep the squad's own restPercent untouched.</summary>
        public float restPercent = -1f;
    }

    [Serializable]
    private class Config
    {
        public List<Layer> levels = new List<Layer>();
        public EliteTerritorySettings eliteTerritory = new EliteTerritorySettings();
        public CushionSettings cushion = new CushionSettings();
    }

    public const int MaxLevel = 10;
    private const string ConfigPath = "Settings/ascension.json";
    private const string RulesScriptPath = "Data/System/ascension.lua";

    private static Config config;

    private static Config Settings
    {
        get
        {
            if (config == null) config = LoadConfig();
            return config;
        }
    }

    private static Config LoadConfig()
    {
        try
        {
            string path = Path.Combine(Application.streamingAssetsPath, ConfigPath);
            if (File.Exists(path))
            {
                Config c = JsonConvert.DeserializeObject<Config>(File.ReadAllText(path));
                if (c != null)
                {
                    // Entries that are null or have a blank id are dropped, and the rest are
                    // sorted by level, so LayerAt, LayersUpTo and the full_strength lookup only
                    // ever see usable layers.
                    c.levels = (c.levels ?? new List<Layer>())
                        .Where(l => l != null && !string.IsNullOrWhiteSpace(l.id))
                        .OrderBy(l => l.level)
                        .ToList();
                    // A config that omits these sections still gets default settings, so the
                    // public accessors never return null.
                    if (c.eliteTerritory == null) c.eliteTerritory = new EliteTerritorySettings();
                    if (c.cushion == null) c.cushion = new CushionSettings();
                    return c;
                }
            }
            Debug.LogError("[Ascension] Settings/ascension.json missing or empty; every run plays as Ascension 0.");
        }
        catch (Exception e)
        {
            Debug.LogError("[Ascension] Could not read Settings/ascension.json: " + e.Message);
        }
        // On a missing file, bad JSON or a null result, this returns an empty config with default
        // settings: no layers, so Has is always false.
        return new Config();
    }

    public static IReadOnlyList<Layer> AllLayers => Settings.levels;
    public static EliteTerritorySettings EliteTerritory => Settings.eliteTerritory;
    public static CushionSettings Cushion => Settings.cushion;

    /// <summary>
    /// Whether the cushion is in force. It stops at the level of the "full_strength"
    /// layer; without that layer it always applies.
    /// </summary>
    private static bool CushionApplies
    {
        get
        {
            if (fullStrengthLevel == null)
            {
                Layer f = Settings.levels.FirstOrDefault(l => string.Equals(l.id, "full_strength", StringComparison.OrdinalIgnoreCase));
                // Cached on first use and never reset. Without a full_strength layer, int.MaxValue
                // keeps the cushion in force at every level.
                fullStrengthLevel = f != null ? f.level : int.MaxValue;
            }
            // Example: with full_strength at level 3, levels 0 to 2 get the cushion and level 3
            // and above do not.
            return Level < fullStrengthLevel.Value;
        }
    }

    private static int? fullStrengthLevel;

    // 1 = neutral.
    public static float EnemyHpMultiplier        => CushionApplies ? Positive(Cushion.enemyHpMultiplier)        : 1f;
    public static float EnemyDamageMultiplier    => CushionApplies ? Positive(Cushion.enemyDamageMultiplier)    : 1f;
    public static float EnemyChargeSpeedMultiplier => CushionApplies ? Positive(Cushion.enemyChargeSpeedMultiplier) : 1f;

    /// <summary>The squad's own restPercent unless the cushion overrides it.</summary>
    public static float RestPercent(float basePercent)
    {
        // A negative override keeps basePercent. An override of 0 is still applied, unlike the
        // enemy multipliers.
        return CushionApplies && Cushion.restPercent >= 0f ? Cushion.restPercent : basePercent;
    }

    // A forgotten zero must not make things immortal or free.
    private static float Positive(float value) => value > 0f ? value : 1f;

    public static int Level => ExpeditionState.Instance != null ? ExpeditionState.Instance.AscensionLevel : 0;

    public static int Clamp(int level) => Mathf.Clamp(level, 0, MaxLevel);

    /// <summary>True when the expedition's current Ascension includes this layer.</summary>
    public static bool Has(string layerId) => Has(Level, layerId);

    public static bool Has(int level, string layerId)
    {
        // Level 0 and below never have a layer, even one defined at level 0.
        if (level <= 0 || string.IsNullOrEmpty(layerId)) return false;
        Layer l = Settings.levels.FirstOrDefault(x => string.Equals(x.id, layerId, StringComparison.OrdinalIgnoreCase));
        return l != null && l.level <= level;
    }

    public static IEnumerable<Layer> LayersUpTo(int level) => Settings.levels.Where(l => l.level <= level);

    /// <summary>The layer gained at exactly this Ascension.</summary>
    public static Layer LayerAt(int level) => Settings.levels.FirstOrDefault(l => l.level == level);

    public static string Label(int level) => level <= 0 ? string.Empty : string.Format("Ascension {0}", level);

    // ------------------------------------------------------------------
    // Battle-side layers (steps of ascension.lua)
    // ------------------------------------------------------------------

    private static MoonSharp.Interpreter.Script rulesScript;
    private static MoonSharp.Interpreter.Table rulesTable;
    private static bool rulesLoaded;

    /// <summary>
    /// The Lua table of Ascension battle steps, or null when ascension.lua is
    /// missing, fails to load or does not return a table. Loaded once.
    /// </summary>
    private static MoonSharp.Interpreter.Table RulesTable
    {
        get
        {
            if (rulesLoaded) return rulesTable;
            // Set before loading, so a failed or missing script is not retried on each access;
            // later calls return null.
            rulesLoaded = true;
            try
            {
                string path = Path.Combine(Application.streamingAssetsPath, RulesScriptPath);
                if (!File.Exists(path))
                {
                    Debug.LogError("[Ascension] " + RulesScriptPath + " not found; battle layers are off.");
                    return null;
                }
                rulesScript = LuaEnvironment.CreateConfiguredScript();
                rulesScript.Globals["__name"] = "ascension.lua";
                MoonSharp.Interpreter.DynValue result = rulesScript.DoString(File.ReadAllText(path), null, "ascension.lua");
                // A script that returns anything other than a table leaves the battle layers off,
                // just as a load failure does.
                rulesTable = result != null && result.Type == MoonSharp.Interpreter.DataType.Table ? result.Table : null;
            }
            catch (MoonSharp.Interpreter.InterpreterException ex)
            {
                Debug.LogError("[Ascension] ascension.lua failed to load: " + ex.DecoratedMessage);
                rulesTable = null;
            }
            return rulesTable;
        }
    }

    public const string WoundedPassiveId = "asc_wounded";

    /// <summary>
    /// Runs the onBattleStart step of ascension.lua, when there is an Ascension level
    /// or a burning fight, and the step exists.
    /// </summary>
    public static System.Collections.IEnumerator RunBattleStart()
    {
        // A burning fight runs the step even at Ascension 0.
        if (Level <= 0 && !Rift.IsBurningFight(ExpeditionState.Instance))
            yield break;
        if (LuaExecutor.Instance == null) yield break;
        MoonSharp.Interpreter.DynValue step = RulesTable?.Get("onBattleStart");
        if (step == null || step.Type != MoonSharp.Interpreter.DataType.Function) yield break;
        // The step gets the rules script's own environment, so it runs inside the script that
        // defined it.
        FormationLua env = new FormationLua { script = rulesScript };
        yield return LuaExecutor.Instance.RunLua(step, rulesScript, null, null,
            new[] { MoonSharp.Interpreter.DynValue.FromObject(rulesScript, env) });
    }

    /// <summary>
    /// "normal", "elite" or "boss", from the expedition's current formation.
    /// </summary>
    public static string EncounterKind()
    {
        string formation = ExpeditionState.Instance?.currentFormation;
        if (string.IsNullOrEmpty(formation)) return "normal";
        if (FormationPools.IsBossFormation(formation)) return "boss";
        if (FormationPools.IsEliteFormation(formation)) return "elite";
        return "normal";
    }

    /// <summary>
    /// A boss of the current act other than the given one, picked deterministically
    /// per act with Roll so a reload always yields the same boss.
    /// </summary>
    public static string TwinFinaleBossId(string firstBossId)
    {
        List<string> option = FormationPools.CurrentActBossRoster().Where(id =>
            !string.IsNullOrEmpty(id) && !string.Equals(id, firstBossId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (option.Count == 0) return null;
        int act = ExpeditionState.Instance != null ? ExpeditionState.Instance.CurrentAct : 1;
        // The key depends only on the act, so each act settles on one second boss for a given
        // seed, no matter when this is asked.
        return option[Roll(string.Format("twin_finale|act{0}", act), option.Count)];
    }

    /// <summary>The second boss's name, for the results screen. Null with nowhere to look.</summary>
    public static string TwinFinaleBossName()
    {
        string id = TwinFinaleBossId(ExpeditionState.Instance?.currentSlayMap?.bossFormationId);
        if (string.IsNullOrEmpty(id)) return null;
        return GameDatabase.Instance?.GetFormation(id)?.Json?.displayName;
    }

    /// <summary>
    /// A deterministic pick in [0, count) for one choice at this expedition's seed.
    /// `key` must be unique per roll; the same key always gives the same result.
    /// </summary>
    public static int Roll(string key, int count)
    {
        // With one option or none, the result is 0 and no RNG call is made; callers must still
        // handle count 0 themselves.
        if (count <= 1) return 0;
        // With no expedition, the seed becomes an empty string. The "Ascension|" prefix keeps
        // these keys apart from other keyed rolls.
        return ExpeditionRNG.KeyedInt(ExpeditionState.Instance?.seed ?? string.Empty, "Ascension|" + key, 0, count);
    }

    /// <summary>
    /// True when the member carries an active wound marker. null is not wounded.
    /// </summary>
    public static bool IsWounded(BaseMember member)
    {
        return member != null
            && member.AllKnownPassives.TryGetValue(WoundedPassiveId, out PassiveInstance p)
            && p.isActive;
    }

    /// <summary>
    /// Wounds a member when the "lingering_wounds" layer is active. Writes the
    /// AllKnownPassives entry keyed on the id, so wounding twice is one wound, and
    /// caps current HP at the resulting max HP.
    /// </summary>
    public static bool Wound(PartyMember member)
    {
        if (member == null || IsWounded(member) || !Has("lingering_wounds")) return false;
        // Writing to the indexer instead of calling Add avoids a duplicate-key throw if an
        // inactive entry is already there; that entry is replaced.
        member.AllKnownPassives[WoundedPassiveId] = new PassiveInstance
        {
            passiveId = WoundedPassiveId,
            learned = false,
            isActive = true,
            Owner = member
        };
        // The marker is added first so that the max HP read here already includes the wound.
        // Current HP is only lowered here, never raised.
        if (member.CurrHP > member.GetFinalStat("maxhp")) member.CurrHP = member.GetFinalStat("maxhp");
        return true;
    }

    /// <summary>Removes the wound marker from every party member. Returns how many healed.</summary>
    public static int HealWounds()
    {
        List<PartyMember> party = ExpeditionState.Instance?.party?.PartyMembers;
        if (party == null) return 0;
        int healed = 0;
        foreach (PartyMember m in party)
        {
            if (m == null) continue;
            // Remove also drops an inactive marker and counts it as healed.
            if (m.AllKnownPassives.Remove(WoundedPassiveId)) healed++;
        }
        return healed;
    }
}
