using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The battle-time lesson: when an enemy is charging a spell and the player has
/// an interrupt that can reach it, teach it on the spot.
///
/// This locks the acting character to one action, opens the command menu where
/// the toolset would normally be chosen from, and points at ABILITY, at the list
/// row, and at the caster. It only runs when the player can actually reach an
/// interrupt.
///
/// Finishing the lesson hands the match back as it was: the interrupt resolves
/// and every character in the party may be controlled as usual afterwards.
/// </summary>
public static class InterruptLesson
{
    public const string TipId = "interrupts";

    /// <summary>
    /// Stored separately from the tutorial's flag rather than sharing it.
    /// </summary>
    public const string DoneTipId = "interrupt_done";

    /// <summary>The battle the lesson is running in, while it is.</summary>
    private static BattleController battle;

    /// <summary>The character whose turn it is; the only one who may act.</summary>
    private static BattleUnit student;

    /// <summary>
    /// The caster the lesson was planned around, captured when it begins.
    /// </summary>
    private static BattleUnit namedCaster;

    /// <summary>
    /// Abilities that break off a charging spell. Several may be on offer, so the
    /// order is the toolset's: its first one that can reach a caster is the one
    /// taught.
    /// </summary>
    private static readonly string[] InterruptIds = { "pummel", "bash", "breath_taker" };

    /// <summary>
    /// The ability the player is asked to use, captured when the lesson begins.
    /// </summary>
    private static string interruptId;

    /// <summary>"Vex" — whoever the prompt names; null falls back to "The enemy".</summary>
    private static string casterName;

    /// <summary>"Casting Dispel" — whatever the enemy is mid-way through.</summary>
    private static string spellName;

    /// <summary>"Pummel" — the prompt names the exact button rather than the kind, so
    /// the player is told which one has to be chosen when both are on offer.</summary>
    private static string interruptName;

    /// <summary>True while the lesson is running — between Begin and finishing.</summary>
    public static bool Active => student != null && StillOn();

    /// <summary>
    /// True when the current action should be denied. Re-checked on every read
    /// rather than capturing "it is the student's turn" once, because the enemies
    /// act on their own, and their turns must not be locked.
    /// </summary>
    public static bool Locks
    {
        get
        {
            if (student == null)
            {
                return false;
            }

            // Undone rather than assumed: the fight broke while the lock was up —
            // there is nothing left to point at, so the player must not stay trapped.
            if (!StillOn())
            {
                Abandon();
                return false;
            }

            // Only the student's own turn is locked; enemy turns and turns of other party members
            // pass through.
            return battle.isTakingTurn && battle.currentUnit == student;
        }
    }

    /// <summary>The interrupt the toolset offers right now, for the prompt. Null once the lesson is over.</summary>
    public static string InterruptId => Active ? interruptId : null;

    /// <summary>The enemy being cast at right now, for the prompt. Null once the lesson is over.</summary>
    public static BattleUnit NamedCaster => Active ? namedCaster : null;

    /// <summary>
    /// Whether it is a player's turn and they can interrupt an enemy that is
    /// mid-cast right now.
    /// </summary>
    public static bool CanTeach()
    {
        // TryPlan also refreshes the cached names, so a passing check leaves the prompt text
        // ready.
        return TryPlan(out _, out _, out _);
    }

    /// <summary>
    /// Opens a lesson for the current player turn, if that player can interrupt
    /// someone right now; otherwise forgets the tip.
    /// </summary>
    internal static void Begin()
    {
        if (!TryPlan(out BattlePlayer player, out ActionInstance action, out BattleUnit caster))
        {
            TutorialTips.Forget(TipId);
            return;
        }

        battle = BattleController.Instance;
        student = player;
        namedCaster = caster;
        interruptId = action.Id;

        LessonGuide.Show(GuideStep);
        // The guide is shown before the menu is reopened, so the first arrow appears on the menu's
        // own frame.
        ReturnToCommands(player);
    }

    /// <summary>
    /// Keeps the caster's name for the prompt once the spell is gone. The menu
    /// cancels the spell before it reports whether the interrupt landed, so this
    /// is captured here rather than read back later.
    /// </summary>
    public static void OnCancelled(BattleUnit interrupter, BattleUnit target, ActionInstance cancelled)
    {
        if (student == null || interrupter != student || target == null || cancelled == null)
        {
            return;
        }

        // An empty target name keeps the name captured earlier rather than wiping it.
        casterName = string.IsNullOrEmpty(target.UnitName) ? casterName : target.UnitName;
        spellName = cancelled.GetDisplayName();
    }

    /// <summary>
    /// Called once the student's interrupt has resolved. A landed interrupt flags
    /// the lesson done and lifts the lock; the match goes straight on.
    /// </summary>
    public static void OnInterruptResolved(BattleUnit interrupter, bool success)
    {
        if (student == null || interrupter != student)
        {
            return;
        }

        // A missed interrupt drops the lesson without flagging it done.
        if (!success)
        {
            // Abandon forgets the tip without flagging it done, so a later charge can teach it
            // again.
            Abandon();
            return;
        }

        Stop();
        TutorialTips.OnInterruptLessonDone();
    }

    /// <summary>Fills the names into a line of lesson copy, with the "no spell" fallback.</summary>
    public static string Fill(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return text
            .Replace("{caster}", casterName ?? "The enemy")
            .Replace("{spell}", spellName ?? "its spell")
            .Replace("{interrupt}", interruptName ?? "Pummel");
    }

    public static bool AllowsCommand(string commandId)
    {
        // Once the lock lifts, for example on an enemy's turn, every command is allowed again.
        return !Locks || commandId == "ability";
    }

    public static bool AllowsAction(ActionInstance action)
    {
        // A null action is let through, so a check with nothing chosen does not block the menu.
        return action == null || !Locks || action.Id == interruptId;
    }

    /// <summary>
    /// While the lock is up, the interrupt may only be aimed at an enemy that is
    /// mid-cast. Every other action targets as usual.
    /// </summary>
    public static bool AllowsTarget(ActionInstance action, BattleUnit unit)
    {
        // Only the taught interrupt is restricted, and only toward units mid-spell; other actions
        // keep their usual targets.
        return action == null || action.Id != interruptId || !Locks || IsCastingSpell(unit);
    }

    /// <summary>
    /// True when the unit is mid-cast on something an interrupt can break off —
    /// the spell the prompt names, and the only mark cast at while the lock is up.
    /// </summary>
    public static bool IsCastingSpell(BattleUnit unit)
    {
        return unit != null
            && unit.IsEnemy
            && unit.IsAlive()
            && !unit.IsRemovedFromBattle
            && unit.PendingCharge?.Type == ActionType.Spell;
    }

    /// <summary>
    /// The extra line shown inside the command menu: the ability entry explains
    /// the list, every other entry sends the player to ABILITY first.
    /// </summary>
    public static string CommandHint(string commandId)
    {
        return commandId == "ability"
            ? Fill("Interrupt {caster}'s {spell}: open the ability list.")
            : Fill("Interrupt {caster}'s {spell} first: open ABILITY.");
    }

    /// <summary>The note carried into the opened list, where the interrupt and its target are picked.</summary>
    public static string ListHint => Fill("Choose {interrupt}, then {caster}.");

    /// <summary>
    /// What the guide should point at right now. Null when there is nothing to
    /// point at: the lesson is over, an action is playing out, or the game is
    /// between the states these controls appear in.
    /// </summary>
    private static string GuideStep()
    {
        if (!Locks)
        {
            return null;
        }

        BattleView view = BattleView.Instance;
        // No arrow while an action plays out, so it does not point at menus mid-animation.
        if (view == null || battle.isActionInProgress)
        {
            return null;
        }

        // Targeting is checked before the list, since the list may still count as open underneath
        // the cursor.
        if (battle.IsTargetSelecting)
        {
            return "spell_casters@up";
        }

        if (ListOpen())
        {
            return "interrupt_rows@left";
        }

        if (!view.IsCommandMenuShowing)
        {
            return null;
        }

        return "command_ability@left";
    }

    public static bool ListOpen()
    {
        Transform root = BattleView.Instance != null ? BattleView.Instance.CommandListMenuRoot : null;
        CommandListMenu list = root != null ? root.GetComponent<CommandListMenu>() : null;
        return list != null && list.IsOpen;
    }

    /// <summary>
    /// Whether the lesson is still healthy: the same battle, still in progress,
    /// and the student still alive. Re-read rather than trusted once, since
    /// running home, quitting to the map or losing can end any of these.
    /// </summary>
    private static bool StillOn()
    {
        return battle != null
            && battle == BattleController.Instance
            && battle.battleInProgress
            && student != null
            && student.IsAlive();
    }

    /// <summary>The battle was cut off: lift the lock and forget the tip.</summary>
    private static void Abandon()
    {
        Stop();
        TutorialTips.Forget(TipId);
    }

    private static void Stop()
    {
        battle = null;
        student = null;
        namedCaster = null;
        interruptId = null;
        LessonGuide.Hide(GuideStep);
    }

    /// <summary>
    /// Whether a lesson could be taught right now, and with what: the character
    /// acting, an interrupt of theirs that can reach a spell being cast, and the
    /// caster it would land on. Shared between checking and beginning so the two
    /// cannot disagree about what is on offer.
    /// </summary>
    private static bool TryPlan(
        out BattlePlayer player, out ActionInstance action, out BattleUnit caster)
    {
        player = null;
        action = null;
        caster = null;

        BattleController b = BattleController.Instance;
        if (b == null || !b.battleInProgress || !b.isTakingTurn)
        {
            return false;
        }

        player = b.currentUnit as BattlePlayer;
        if (player == null || !player.IsAlive())
        {
            return false;
        }

        // Their own toolset, in its own order, so the lesson teaches the same
        // button the menu would have offered.
        foreach (ActionInstance candidate in CommandListMenu.ListedAbilities(player))
        {
            if (!InterruptIds.Contains(candidate.Id) || !BattleAbilityListMenuEntry.IsCastable(player, candidate))
            {
                continue;
            }

            // Someone the ability can actually reach — same test the cursor uses,
            // so the player is not sent at a target it then refuses.
            BattleUnit reachable = SpellCasters(b, player, candidate).FirstOrDefault();
            if (reachable == null)
            {
                continue;
            }

            action = candidate;
            caster = reachable;
            break;
        }

        if (action == null)
        {
            return false;
        }

        // Set on every successful plan, including a plain CanTeach, so the names always track the
        // latest check.
        casterName = string.IsNullOrEmpty(caster.UnitName) ? null : caster.UnitName;
        spellName = caster.PendingCharge.GetDisplayName();

        // The exact row it lives on, since choosing between the interrupts is
        // what is being taught.
        interruptName = action.GetDisplayName();
        return true;
    }

    private static IEnumerable<BattleUnit> SpellCasters(
        BattleController b, BattlePlayer player, ActionInstance action)
    {
        for (int i = 0; i < b.enemyUnits.Count; i++)
        {
            BattleEnemy enemy = b.enemyUnits[i];
            if (IsCastingSpell(enemy)
                && BattleTargeting.IsValidHoverTarget(enemy, action.Targeting, player))
            {
                yield return enemy;
            }
        }
    }

    /// <summary>
    /// Puts the command menu onto the student, the same place a normal turn
    /// opens. Reuses the menus rather than drawing a lesson-specific prompt: the
    /// lock keeps the player honest, and every row the prompt names is one they
    /// could reach on their own.
    /// </summary>
    private static void ReturnToCommands(BattlePlayer player)
    {
        BattleView view = BattleView.Instance;
        CommandMenu commandMenu = view != null && view.CommandMenuRoot != null
            ? view.CommandMenuRoot.GetComponent<CommandMenu>()
            : null;

        if (commandMenu == null)
        {
            return;
        }

        // An open list or target cursor is backed out first, so the menu reopens on its top level
        // where ABILITY is pointed at.
        if (ListOpen() || battle.IsTargetSelecting)
        {
            commandMenu.ReturnToStateless();
        }

        // Opened silently, as every turn is.
        view.ShowCommandMenu(player, true);
    }
}
