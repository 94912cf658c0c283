using System.Collections;
using Newtonsoft.Json.Linq;

/// <summary>
/// One screen or decision an agent can be offered.
///
/// Every situation reduces to two questions: is this the thing
/// on screen right now, and what does the agent do with it. Probe answers the
/// first so a driver can tell that a panel swallowed a press or that a fight is
/// still settling, and Build answers the second as nothing but what is in front
/// of the player.
/// </summary>
public abstract class AgentPhase
{
    /// <summary>
    /// A driver acts only on Ready and Auto; Settling means wait and probe again, Inactive means
    /// try another phase.
    /// </summary>
    public enum State
    {
        /// <summary>Not this situation, or not the running game's.</summary>
        Inactive,

        /// <summary>
        /// This situation, but the game is still settling - a fight closing,
        /// cards arriving, the menu opening. Answering now would race what the
        /// game is about to do.
        /// </summary>
        Settling,

        /// <summary>The game is waiting on this phase's choice.</summary>
        Ready,

        /// <summary>
        /// Something the game owes itself before anything is offered, carried
        /// on through <see cref="Advance"/> rather than offered as a choice.
        /// </summary>
        Auto,
    }

    /// <summary>
    /// Stable across machines and runs, which is what a recording is keyed on.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Should not change game state, since a driver may call it every frame while waiting.
    /// </summary>
    public abstract State Probe();

    /// <summary>Fills in the phase section and anything else the choices reference.</summary>
    public abstract void Build(AgentDecision decision);

    /// <summary>
    /// Identifies the underlying decision regardless of where it ran, so a record
    /// can check it's being asked the same question it answered. Independent of
    /// the label on purpose: the label moves the instant the game reveals what it
    /// was about, and that's exactly what the check has to see through.
    /// </summary>
    public virtual string Signature => Name;

    /// <summary>
    /// The game's own line for what it's busy doing, shown while a remote client
    /// waits out a <see cref="State.Settling"/> phase rather than just that it is.
    /// </summary>
    public virtual string Waiting => "settling";

    /// <summary>
    /// Carries a game-owned <see cref="State.Auto"/> phase on. Does nothing
    /// unless a phase overrides it.
    /// </summary>
    public virtual IEnumerator Advance()
    {
        // Ends at once, so a phase that reports Auto without overriding this makes no progress.
        yield break;
    }
}
