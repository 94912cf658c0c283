using System;
using System.Collections.Generic;

/// <summary>
/// The balance numbers (MasterSettings.gameBalance), read from Settings/game_balance.json.
/// Multipliers and rates default to 1, which leaves the content's own numbers as they are.
/// </summary>
[Serializable]
public class GameBalance
{
    [Serializable]
    public class LevelingSettings
    {
        /// <summary>Multiplier on the EXP a victory awards.</summary>
        public float expRate = 1f;
        /// <summary>Multiplier on the JP a victory awards.</summary>
        public float jpRate = 1f;
        /// <summary>Recruits spend their unspent stat points at random when they join.</summary>
        public bool randomizeRecruitStatPoints = true;
        /// <summary>Weight of the race's favored stat in that draw, against 1 for every other stat.</summary>
        public float raceFavoredStatWeight = 1.5f;
        /// <summary>Sigils offered per job level; 0 or less means the default of 3.</summary>
        public int sigilsOfferedPerJobLevel;
        /// <summary>Job level that masters a job; 1 or less means the default of 6.</summary>
        public int jobMasteryLevel;
        /// <summary>Stat bonus a mastered job grants; 0 or less means the default of +2.</summary>
        public int jobMasteryStatBonus;
    }

    [Serializable]
    public class RewardSettings
    {
        /// <summary>Multiplier on the gold a victory awards.</summary>
        public float gold = 1f;
        /// <summary>Multiplier on every enemy drop's chance.</summary>
        public float lootChance = 1f;
    }

    /// <summary>One side's multipliers. Speed and charge speed drive the battle clock and must
    /// stay above 0; the others scale enemy stats only.</summary>
    [Serializable]
    public class UnitMultipliers
    {
        public float speed = 1f;
        public float chargeSpeed = 1f;
        public float hp = 1f;
        public float physicalDamage = 1f;
        public float spellPower = 1f;
    }

    [Serializable]
    public class GeneralBalance
    {
        /// <summary>Enemies pay their actions' MP costs.</summary>
        public bool enemiesUseMP;
        /// <summary>A battle buff to max HP or MP raises the current value by the same amount.</summary>
        public bool battleStatUpsAffectCurrentHpMp = true;
        /// <summary>The act whose boss ends the run in victory; 0 means no act does.</summary>
        public int finalAct = 3;
        public int startingGold;
        /// <summary>Item id to count, put in the inventory when a run begins.</summary>
        public Dictionary<string, int> startingItems = new Dictionary<string, int>();
        /// <summary>Key items added to each shop's stock.</summary>
        public int shopKeyItemCount;
        public int shopKeyItemPrice;
        public int shopKeyItemPriceVariance;
        /// <summary>Members fielded in a battle; 0 or less means the default of 4.</summary>
        public int activePartySize;
    }

    public LevelingSettings Leveling = new LevelingSettings();
    public RewardSettings Rewards = new RewardSettings();
    public UnitMultipliers PlayerMultipliers = new UnitMultipliers();
    public UnitMultipliers EnemyMultipliers = new UnitMultipliers();
    public GeneralBalance generalBalance = new GeneralBalance();
}
