/// <summary>
/// What kind of command an action is. Spells charge with spell charge speed, every other kind with
/// skill charge speed; Item is the kind every consumable reports and never comes from action data.
/// </summary>
public enum ActionType
{
    Skill,
    Spell,
    Ability,
    Item
}
