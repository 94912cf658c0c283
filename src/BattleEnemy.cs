using System;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

[Serializable]
public class BattleEnemy : BattleUnit
{
    public EnemyMember enemyMember;

    /// <summary>
    /// Enemies start every battle at full health from their final maxhp stat, not a stored current
    /// value.
    /// </summary>
    public BattleEnemy(EnemyMember member) : base(member)
    {
        enemyMember = member;
        CurrHP = enemyMember.GetFinalStat("maxhp");
    }

    /// <summary>
    /// Whether the enemy's header marks it as anchored. The header carries the
    /// intent -- nothing here guesses at which enemy is anchored.
    /// </summary>
    public bool IsAnchored =>
        enemyMember?.enemyHeader?.Json?.anchored == true;

    /// <summary>How many columns its body covers; never below one.</summary>
    public int ColumnSpan =>
        Math.Max(1, enemyMember?.enemyHeader?.Json?.columnSpan ?? 1);
}
