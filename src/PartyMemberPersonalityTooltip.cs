/// <summary>
/// Builds a fresh PassiveInstance that holds the personality header's Id and asks LuaJsonOverrides
/// for that header's description through a PassiveLua wrapper.
/// </summary>
public class PartyMemberPersonalityTooltip : PartyMemberTooltipBase
{
    protected override string GetTooltipText()
    {
        PassiveInstance passiveInstance = new PassiveInstance();
        PassiveHeader personalityHeader = Member?.Personality?.GetHeader();
        passiveInstance.passiveId = personalityHeader?.Id;
        return LuaJsonOverrides.GetDescription<PassiveJson>(personalityHeader, new PassiveLua(passiveInstance));
    }
}
