/*
 * Runs one battle test in which no enemy can be targeted. It starts a seeded run, gives the party
 * a grenade and the Steal ability, enters the first battle and puts a long burrowed status on
 * every living enemy. It then tries Steal and the grenade by keyboard and the grenade by mouse.
 * After each refused pick, the local AssertReasonShown checks that nothing is pending and the same
 * unit keeps its turn. It also checks for the error sound, the info box text and that the cursor
 * can still move between units and commands. Results go through ctx.Check, and the scenario stops
 * early once ctx.Passed is false; DEF closes the turn at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

// Commands with no legal target.

public static class HarnessNoValidTargets
{
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // Each flow step is followed by this guard because every later step relies on the state
        // the earlier one set up.
        if (!ctx.Passed) yield break;
        // The grenade is added before the battle starts, so the ITEM list should already contain
        // it.
        ExpeditionState.Instance.Inventory.Add("grenade", 1);

        // An ability and an item that both need an enemy target.
        ExpeditionState.Instance.party.PartyMembers[0].LearnActive("steal");

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        BattleView view = BattleView.Instance;
        BattleCursorNavigator nav = BattleCursorNavigator.Instance;
        CommandMenu menu = view.CommandMenuRoot.GetComponent<CommandMenu>();
        BattleUnit actor = bc.currentUnit;
        CommandButton[] commands = menu.GetComponentsInChildren<CommandButton>(true);
        List<BattleEnemy> enemies = bc.enemyUnits.Where(e => e.IsAlive()).ToList();

        // Burrow every living enemy so that none of them can be targeted.
        foreach (BattleEnemy e in enemies)
        {
            // 99 turns keeps the status on through the single player turn this scenario plays.
            StatusInstance burrowed = new(GameDatabase.Instance.GetStatus("burrowed")) { RemainingTurns = 99 };
            bool applied = false;
            // BattleApplyStatus is a coroutine, so it runs on the controller, and the local flag
            // lets the harness wait for it with a 10 second timeout.
            bc.StartCoroutine(ApplyStatus());
            yield return ctx.WaitUntil(() => applied, 10f, $"{e.UnitName} burrows");
            if (!ctx.Passed) yield break;
            // ApplyStatus below is only a declaration; each iteration's call captures that
            // iteration's e, burrowed and applied.
            continue;

            System.Collections.IEnumerator ApplyStatus()
            {
                yield return e.member.BattleApplyStatus(burrowed, e, e, true);
                applied = true;
            }
        }

        // Proves the burrow really made every enemy unselectable; without it, the later checks
        // could pass or fail for reasons unrelated to targeting.
        if (!ctx.Check(enemies.All(e => !BattleTargeting.IsSelectable(e)),
                "every enemy is out of reach", null))
            yield break;

        yield return HarnessFlows.ActivateBattleCommand(ctx, "ABILITY");
        yield return ctx.WaitUntil(() => view.IsCommandListMenuShowing, 5f, "ABILITY opens the list");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        // Presses Down at most 10 times, stopping once Steal is hovered; if it is never reached,
        // the check below fails with the hovered object's description.
        for (int i = 0; i < 10 && (nav.CurrentHover as BattleAbilityListMenuEntry)?.actionInstance?.Id != "steal"; ++i)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);

        BattleAbilityListMenuEntry steal = nav.CurrentHover as BattleAbilityListMenuEntry;
        // CanCast is required so the refusal can only come from the missing targets, not from cost
        // or other limits.
        if (!ctx.Check(steal?.actionInstance?.Id == "steal" && steal.CanCast,
                "the cursor reaches a castable Steal", DescribeHover(NavHover())))
            yield break;

        // The time is taken before Confirm, so PlayedSince only counts sounds started by this
        // press.
        float since = Time.unscaledTime;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return AssertReasonShown("Steal by keyboard", "ability", since, keyboard: true);

        yield return ctx.Screenshot("steal_refused");

        // Same for an item.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ITEM");
        yield return ctx.WaitUntil(() => view.IsCommandListMenuShowing, 5f, "ITEM opens the list");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        for (int i = 0; i < 6 && (nav.CurrentHover as BattleItemListMenuEntry)?.ItemId != "grenade"; ++i)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);

        if (!ctx.Check((nav.CurrentHover as BattleItemListMenuEntry)?.ItemId == "grenade",
                "the cursor reaches the Grenade", DescribeHover(NavHover())))
            yield break;

        since = Time.unscaledTime;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return AssertReasonShown("Grenade by keyboard", "item", since, keyboard: true);

        // The same thing by the mouse.
        CursorModeService.InternalRequestMouseMode(true);
        yield return ctx.Frames(2);
        HarnessFlows.Click(commands.First(b => b.commandId == "item").gameObject);
        yield return ctx.WaitUntil(() => view.IsCommandListMenuShowing, 5f, "a click on ITEM opens the list");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        // In mouse mode the entry is found among active list objects by item id instead of through
        // the cursor hover.
        BattleItemListMenuEntry grenade = UnityEngine.Object.FindObjectsByType<BattleItemListMenuEntry>(FindObjectsSortMode.None)
                                              .FirstOrDefault(e => e.ItemId == "grenade" && e.gameObject.activeInHierarchy);
        if (!ctx.Check(grenade != null, "the list shows the Grenade", null)) yield break;

        since = Time.unscaledTime;
        HarnessFlows.Click(grenade.gameObject);
        yield return AssertReasonShown("Grenade by mouse", "item", since, keyboard: false);

        // The turn is still open: finish it.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
        // The turn counts as ended if another unit is acting or no turn is running.
        yield return ctx.WaitUntil(() => bc.currentUnit != actor || !bc.isTakingTurn, 10f, "DEF ends the turn");

        // Checks that a refused pick leaves the turn as it was and the cursor free to move.
        IEnumerator AssertReasonShown(string how, string command, float since, bool keyboard)
        {
            // Short pause so the refusal has settled before the state is read.
            yield return ctx.Wait(0.3f);

            ctx.Check(!bc.IsTargetSelecting && bc.currentAction == null,
                how + ": nothing is picked",
                $"selecting {bc.IsTargetSelecting}, action {bc.currentAction?.Id ?? "none"}");
            ctx.Check(bc.isTakingTurn && bc.currentUnit == actor && view.IsCommandMenuShowing,
                how + ": still " + actor.UnitName + "'s turn with the command menu up", null);
            ctx.Check(HarnessFlows.PlayedSince(since, "ui/error"), how + ": the error buzz plays", null);

            // If the reflected field was not found, HoverMessage is null, so message is null and
            // the check fails, reporting "nothing".
            string message = HoverMessage?.GetValue(InfoBoxController.Instance) as string;
            ctx.Check(message == "No valid targets.", how + ": the info box says why", message ?? "nothing");

            // At least five active command buttons must be among the cursor's hover targets.
            int commandTargets = nav.HoverTargets.Count(t => t is CommandButton c && c.gameObject.activeInHierarchy);
            ctx.Check(commandTargets >= 5, how + ": the cursor can reach the commands",
                $"{commandTargets} commands among {nav.HoverTargets.Count} targets");

            // Only the keyboard path expects the cursor to return to the command that opened the
            // list.
            if (keyboard)
                ctx.Check(NavHover() is CommandButton cmd && cmd.commandId == command,
                    how + ": the cursor is back on " + command, DescribeHover(NavHover()));

            List<string> walk = new() { DescribeHover(NavHover()) };
            bool onUnit = false;
            // Up to 6 Left steps, stopping at the first unit view; the Right loop below runs only
            // if a unit was reached and stops at the first CommandButton. Every hover is logged as
            // a path such as "Slime(enemy) > item".
            for (int i = 0; i < 6 && !onUnit; ++i)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft, 3);
                yield return ctx.Wait(0.1f);
                walk.Add(DescribeHover(NavHover()));
                onUnit = NavHover() is IBattleUnitView;
            }

            bool back = false;
            for (int i = 0; i < 6 && onUnit && !back; ++i)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
                yield return ctx.Wait(0.1f);
                walk.Add(DescribeHover(NavHover()));
                back = NavHover() is CommandButton;
            }

            ctx.Log(how + ": " + string.Join(" > ", walk));
            ctx.Check(onUnit && back, how + ": Left reaches a unit and Right comes back to the commands",
                walk.Last());
        }

        // A hover that is not a MonoBehaviour becomes null and is described as "nothing".
        MonoBehaviour NavHover() => nav.CurrentHover as MonoBehaviour;
    }

    // The info box's message is what these cases are about, and it is private.
    private static readonly FieldInfo HoverMessage =
        typeof(InfoBoxController).GetField("hoverMessage", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// Returns "nothing" for null, the unit name plus "(enemy)" for an enemy unit view, the bare
    /// name for an ally, and the GameObject name otherwise; Unity's == on mb also treats a
    /// destroyed object as null.
    /// </summary>
    internal static string DescribeHover(MonoBehaviour mb)
    {
        if (mb == null) return "nothing";
        if (mb is IBattleUnitView u) return u.Unit?.UnitName + (u.Unit?.IsEnemy == true ? "(enemy)" : "");
        return mb.gameObject.name;
    }
}
