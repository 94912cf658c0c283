/// <summary>
/// Who an action may be aimed at, read by name (ignoring case) from the action and consumable data
/// and from the scripts' targeting hooks. Single-target rules open the target cursor; the plural,
/// row, faction and random rules spread from the hovered unit; None and Self need no cursor.
/// </summary>
public enum TargetingRule
{
    None,
    Self,
    Enemy,
    Enemies,
    RandomEnemy,
    OptionalEnemy,
    Ally,
    Allies,
    AllyOther,
    AlliesOther,
    AllyIncludingDead,
    AlliesIncludingDead,
    RandomAlly,
    RandomAllyOther,
    OptionalAlly,
    OptionalAllyOther,
    OptionalIncludingDead,
    Other,
    OtherIncludingDeadAllies,
    Any,
    All,
    RandomAny,
    OptionalAny,
    Faction,
    RandomFaction,
    FrontRowFaction,
    AllFrontRow,
    EntireRow,
    Corpse,
    // Other names that the multi-target toggle and its prompt read for the rules that widen to a
    // whole side when toggled.
    Friendlies = OptionalIncludingDead,
    Foes = OptionalEnemy,
    RandomMulti = OptionalIncludingDead,
    ChooseSpread = OptionalAny,
    AttackerMulti = OptionalEnemy
}
