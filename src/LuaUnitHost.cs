/// <summary>
/// Finds the Lua host a battle unit brings with it: an enemy's own script (its brain and hooks).
/// Party members carry no script of their own.
/// </summary>
public static class LuaUnitHost
{
    public static EnemyHeader ForMember(BattleUnit unit)
        => (unit as BattleEnemy)?.enemyMember?.enemyHeader;
}
