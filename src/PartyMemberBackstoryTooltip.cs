/// <summary>
/// Shows the member's backstory, or a placeholder when the member or the backstory is null.
/// </summary>
public class PartyMemberBackstoryTooltip : PartyMemberTooltipBase
{
    protected override string GetTooltipText()
    {
        return Member?.Backstory ?? "(No backstory)";
    }
}
