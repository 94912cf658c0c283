/// <summary>
/// The action type an active (skill) sigil teaches; any other action type is a spell.
/// </summary>
public static class SigilActionType
{
    public const ActionType Active = ActionType.Skill;
}
