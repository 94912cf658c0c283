/// <summary>
/// Kinds of battle log line, as the log records them: the result line ("Victory" or "Defeat") that
/// closes a fight is a <see cref="BattleLog.Kind.Battle"/> line.
/// </summary>
public static class BattleLogLineType
{
    public const BattleLog.Kind Result = BattleLog.Kind.Battle;
}
