/// <summary>
/// Lua wrapper for a single enemy member.
/// </summary>
public class EnemyMemberLua : UnitMemberLua
{
    /// <summary>
    /// The EnemyMember associated with this object.
    /// </summary>
    public EnemyMember enemyMember;

    public EnemyMemberLua(BaseMember member) : base(member)
    {
        // The cast throws unless the member is an EnemyMember, so this wrapper must only be built
        // for enemies.
        enemyMember = (EnemyMember) member;
    }

    /// <summary>
    /// Gets whether this enemy is a minion.
    /// </summary>
    public bool getIsMinion() { return enemyMember.HasStatus("minion"); }
    public void setIsMinion(bool value) {
        StatusHeader minionStatus = GameDatabase.Instance.GetStatus("minion");
        // If the database has no minion status, setting the flag does nothing in either direction.
        if (minionStatus == null) return;

        if (value)
        {
            // Checked first so that repeated calls never stack a second minion status.
            if (!enemyMember.HasStatus("minion"))
                enemyMember.FieldApplyStatus(new StatusInstance(minionStatus));
        }
        else
        {
            enemyMember.RemoveStatus("minion");
        }
    }
}
