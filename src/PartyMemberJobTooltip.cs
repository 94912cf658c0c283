/// <summary>
/// Shows the current job's header description, or a placeholder when any link in the chain is null.
/// </summary>
public class PartyMemberJobTooltip : PartyMemberTooltipBase
{
    protected override string GetTooltipText()
    {
        PartyMember member = Member;
        JobInstance job = member?.currentJob;
        return job?.GetHeader()?.description ?? "(No job description)";
    }
}
