/// <summary>
/// Named attachment points on a battle unit's view, where HUD pieces (fingers, combat numbers,
/// the command menu, intent lines, the turn pointer) are placed.
/// </summary>
public enum BattleAnchor
{
    /// <summary>The unit's root transform.</summary>
    Root,
    /// <summary>The middle of the drawn body.</summary>
    Center,
    /// <summary>Where the selection finger points.</summary>
    Finger,
    /// <summary>Above the head: dialogue, intent readouts, status rows.</summary>
    Overhead,
    /// <summary>Where combat numbers and floating text rise from.</summary>
    CombatText,
    /// <summary>Where the command menu opens beside a party member.</summary>
    CommandMenu,
    /// <summary>Where an intent line ends on a targeted unit.</summary>
    IntentEnd,
    /// <summary>Where the current-turn pointer sits.</summary>
    TurnPointer,
}
