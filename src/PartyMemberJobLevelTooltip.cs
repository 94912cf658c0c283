/// <summary>
/// Reports the JP left to the next job level: the next-level amount minus JP earned past the
/// current threshold, never below zero. For example, 200 − (350 − 300) gives 150. No member or job
/// gives empty text.
/// </summary>
public class PartyMemberJobLevelTooltip : PartyMemberTooltipBase
{
    protected override string GetTooltipText()
    {
        PartyMember member = Member;
        JobInstance job = member != null ? member.currentJob : null;
        if (job == null)
        {
            return "";
        }

        int currentLevelThreshold = LuaLevelingRules.GetJpForLevel(member, job.jobLevel);
        int remainingJp = LuaLevelingRules.GetJpForNextLevel(member, job.jobLevel) - (job.jobPoints - currentLevelThreshold);
        if (remainingJp < 0)
        {
            remainingJp = 0;
        }

        return $"{remainingJp} JP to next job level";
    }
}
