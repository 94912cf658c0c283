using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// What an event's Lua needs from whoever shows the event: the on-screen event screen, or
/// the headless runner. Each routine runs to its end and reports through its callback.
/// </summary>
public interface IEventHost
{
    /// <summary>Offers the choices under a prompt and reports the 0-based pick.</summary>
    IEnumerator PresentDetailedChoiceRoutine(string prompt, List<EventScreenController.ChoiceEntryData> entries, Action<int> onChosen);

    /// <summary>Shows a consequence's text and waits for the player; true when it was shown.</summary>
    IEnumerator ShowResultTextRoutine(string text, Action<bool> onDone);

    /// <summary>Lets the player change jobs; true when a change was made.</summary>
    IEnumerator OpenJobSwitchRoutine(Action<bool> onDone);

    /// <summary>Lets the player spend a member's stat points; true when any were spent.</summary>
    IEnumerator OpenStatAllocationRoutine(PartyMember member, Action<bool> onDone);

    /// <summary>Queues a fight with the formation to start once the event closes.</summary>
    void QueueFight(string formationId);
}
