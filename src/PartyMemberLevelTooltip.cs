/// <summary>
/// Reports the EXP left to the next level: the next-level amount minus EXP earned past the current
/// threshold, never below zero. No member gives empty text.
/// </summary>
public class PartyMemberLevelTooltip : PartyMemberTooltipBase
{
    protected override string GetTooltipText()
    {
        PartyMember member = Member;
        if (member == null)
        {
            return "";
        }

        int currentLevelThreshold = LuaLevelingRules.GetExpForLevel(member, member.Level);
        int remainingExp = LuaLevelingRules.GetExpForNextLevel(member, member.Level) - (member.Exp - currentLevelThreshold);
        if (remainingExp < 0)
        {
            remainingExp = 0;
        }

        return $"{remainingExp} EXP to next level";
    }
}
