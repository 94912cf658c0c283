/*
 * Lua wrapper for an enemy battle unit that exposes its header's tags, id, drop table and steal
 * pool, and its minion state. A unit counts as a minion through either a "minion" status or a
 * "minion" header tag, but setIsMinion only adds or removes the status. Drop and steal tables are
 * built on the core Lua script.
 */
using MoonSharp.Interpreter;

[MoonSharpUserData]
public class BattleEnemyLua : BattleUnitLua
{
    private readonly BattleEnemy enemy;

    public BattleEnemyLua(BattleEnemy foe) : base(foe)
    {
        enemy = foe;
    }

    /// <summary>
    /// Reads through the base Source rather than the typed enemy field.
    /// </summary>
    public float getDerivedStat(string stat) => ((BattleEnemy)Source).member.GetDerivedStat(stat);

    public bool hasTag(string tag) => enemy?.enemyMember?.enemyHeader != null && enemy.enemyMember.enemyHeader.HasTag(tag);

    public string getEnemyId() => enemy?.enemyMember?.enemyHeader?.Id;

    public bool getIsMinion()
    {
        if (enemy == null || enemy.enemyMember == null) return false;
        // The status is checked before the header tag; either one makes the unit a minion.
        if (enemy.enemyMember.HasStatus("minion")) return true;
        return enemy.enemyMember.enemyHeader != null && enemy.enemyMember.enemyHeader.HasTag("minion");
    }

    public void setIsMinion(bool value)
    {
        StatusHeader status = GameDatabase.Instance.GetStatus("minion");
        // Does nothing when the database has no "minion" status.
        if (status == null) return;
        if (value)
        {
            // The HasStatus check prevents a second copy of the status being applied.
            if (!enemy.enemyMember.HasStatus("minion"))
                enemy.enemyMember.FieldApplyStatus(new StatusInstance(status));
        }
        else
        {
            // Removing the status does not clear a "minion" header tag, so getIsMinion may still
            // return true.
            enemy.enemyMember.RemoveStatus("minion");
        }
    }

    /// <summary>
    /// Returns an empty table when the header has no drops; entries follow the authored order.
    /// </summary>
    public Table getDrops()
    {
        Script script = LuaEnvironment.Instance.CoreScript;
        Table result = new Table(script);
        if (enemy.enemyMember.enemyHeader.Json.drops != null)
        {
            foreach (EnemyDrop drop in enemy.enemyMember.enemyHeader.Json.drops)
            {
                Table entry = new Table(script);
                entry["itemId"] = drop.itemId;
                entry["chance"] = drop.chance;
                entry["weight"] = drop.weight;
                result.Append(DynValue.NewTable(entry));
            }
        }

        return result;
    }

    public Table getStealPool()
    {
        Script script = LuaEnvironment.Instance.CoreScript;
        Table result = new Table(script);
        if (enemy.enemyMember.enemyHeader.Json.stealPool != null)
        {
            foreach (EnemyDrop drop in enemy.enemyMember.enemyHeader.Json.stealPool)
            {
                Table entry = new Table(script);
                entry["itemId"] = drop.itemId;
                entry["chance"] = drop.chance;
                entry["weight"] = drop.weight;
                ItemJson item = GameDatabase.Instance.Get<ItemJson>(drop.itemId);
                // displayName is set only when the item is found in the database, so Lua must
                // handle it being absent.
                if (item != null) entry["displayName"] = item.displayName;
                result.Append(DynValue.NewTable(entry));
            }
        }
        return result;
    }
}
