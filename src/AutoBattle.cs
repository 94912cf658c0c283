using System;

/// <summary>
/// AUTO: while it is on, each party member's turn picks itself. A member repeats the command it
/// chose last, at the target it chose last, when it can still afford and use it; Row is never
/// repeated, since it would only walk the member back. A member with nothing chosen yet attacks,
/// and that becomes its choice. Otherwise (the command can't be used now, or it finds no target)
/// the member falls back to Attack, or Defend when it can't attack, without forgetting its choice.
/// When even that finds nothing to do, the turn opens the command menu as usual.
/// Runs that lock the feature (<see cref="MetaRunState.autoBattleLocked"/>) leave it off.
/// </summary>
public static class AutoBattle
{
    private const string AttackId = "attack";
    private const string DefendId = "defend";
    private const string RowId = "row";

    public static bool On { get; private set; }

    /// <summary>Raised with the new setting whenever it switches.</summary>
    public static event Action<bool> Changed;

    public static bool AvailableThisRun => !(MetaProgression.Run?.autoBattleLocked ?? false);

    /// <summary>Switched on and allowed this run.</summary>
    public static bool Active => On && AvailableThisRun;

    public static void Set(bool on)
    {
        if (On == on) return;
        On = on;
        Changed?.Invoke(on);
    }

    public static void Toggle() => Set(!On);

    /// <summary>True when this member's turn will be picked by AUTO rather than by the player.</summary>
    public static bool WillPick(BattlePlayer player) => Active && Pick(player, out _) != null;

    /// <summary>Once per frame: answers the party turn that waits on a choice, once per turn.</summary>
    public static void Tick()
    {
        if (!Active) return;
        BattleController bc = BattleController.Instance;
        if (bc == null || !bc.AwaitingPlayerChoice || bc.AutoTriedThisTurn) return;
        if (!(bc.currentUnit is BattlePlayer player)) return;

        ActionInstance pick = Pick(player, out bool fallback);
        if (pick == null)
        {
            // Nothing to do on its own: this turn stays with the player.
            bc.AutoTriedThisTurn = true;
            return;
        }
        bc.BeginAutoAction(pick, fallback);
    }

    /// <summary>The command a member falls back to: Attack, or Defend when it can't attack.</summary>
    public static ActionInstance Fallback(BattlePlayer player)
    {
        ActionInstance attack = Usable(player, AttackId);
        return attack ?? Usable(player, DefendId);
    }

    private static ActionInstance Pick(BattlePlayer player, out bool fallback)
    {
        fallback = false;
        if (player == null) return null;
        string last = player.partyMember?.LastActionId;
        // With nothing chosen yet, Attack is the member's own choice; else its last choice is.
        string own = string.IsNullOrEmpty(last) ? AttackId : last;
        if (!string.Equals(own, RowId, StringComparison.OrdinalIgnoreCase))
        {
            ActionInstance repeat = Usable(player, own);
            if (repeat != null) return repeat;
        }
        fallback = true;
        return Fallback(player);
    }

    private static ActionInstance Usable(BattlePlayer player, string actionId)
    {
        // The command is taken up the way the command menu takes it up; an id with no action
        // behind it is no command.
        if (!player.ActiveActions.ContainsKey(actionId) && GameDatabase.Instance?.GetAction(actionId) == null)
            return null;
        ActionInstance action = player.GetOrCreateActionInstance(actionId);
        return action != null && BattleAbilityListMenuEntry.IsCastable(player, action) ? action : null;
    }
}
