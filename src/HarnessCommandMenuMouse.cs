using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// The BATTLE-COMMAND mouse flow, driven on a live battle (ConsoleHarness scenario
/// "cmd-menu-mouse"). The cursor is parked over the menu first, then:
/// - a right-click out of the target selection leaves the unit's turn standing,
/// - a right-click out of the ability list leaves the turn standing,
/// - a right-click over nothing leaves the turn standing,
/// - and each time the cursor can still walk across to an enemy and back to the commands.
/// Last, ATTACK picked with the keyboard opens the target cursor.
/// </summary>
public static class HarnessCommandMenuMouse
{
    /// <summary>
    /// A fixed seed gives the same first battle and unit on every run.
    /// </summary>
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var view = BattleView.Instance;
        var nav = BattleCursorNavigator.Instance;
        var menu = view.CommandMenuRoot.GetComponent<CommandMenu>();
        var actor = bc.currentUnit;
        var buttons = menu.GetComponentsInChildren<CommandButton>(true);
        // First throws if the menu has no button with that id.
        GameObject B(string id) => buttons.First(b => b.commandId == id).gameObject;

        IEnumerator ParkOverMenu()
        {
            // Mouse mode makes the next Cancel act as a right-click over the hovered point.
            CursorModeService.InternalRequestMouseMode(true);
            yield return ctx.Frames(2);
        }

        IEnumerator BackOut()
        {
            // Cancel is sent first in every case, backing out of target selection or the list;
            // the menu is then reset to its stateless state in every case.
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.WaitUntil(() => !bc.IsTargetSelecting && !view.IsCommandListMenuShowing, 5f,
                                       "the right-click backs out");
            yield return ctx.Frames(2);
            menu.ReturnToStateless();
            yield return ctx.Wait(0.3f);
        }

        IEnumerator AssertStillActing(string after)
        {
            // The same unit must still be acting, so backing out must not spend or pass the turn.
            ctx.Check(bc.isTakingTurn && bc.currentUnit == actor && view.IsCommandMenuShowing && !bc.IsTargetSelecting,
                      $"{after}: still {actor.UnitName}'s turn with the command menu up");

            // The cursor can still reach the commands: Left walks to an enemy unit and
            // Right walks back onto a command.
            int commands = nav.HoverTargets.Count(t => t is CommandButton cb && cb.gameObject.activeInHierarchy);
            // At least five active command buttons have to be hover targets, or the walk below
            // cannot land on one.
            ctx.Check(commands >= 5, $"{after}: the cursor can reach the commands",
                      $"{commands} commands among {nav.HoverTargets.Count} targets");
            var walk = new System.Collections.Generic.List<string>
            {
                Describe(nav.CurrentHover as MonoBehaviour)
            };
            bool onEnemy = false;
            // Up to eight presses each way; the walk back is skipped when no enemy was reached.
            for (int i = 0; i < 8 && !onEnemy; i++)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft, 3);
                yield return ctx.Wait(0.1f);
                walk.Add(Describe(nav.CurrentHover as MonoBehaviour));
                // Only an enemy unit ends the walk left; an ally under the cursor keeps it going.
                onEnemy = nav.CurrentHover is IBattleUnitView u && u.Unit?.IsEnemy == true;
            }
            bool backOnCommand = false;
            for (int i = 0; i < 8 && onEnemy && !backOnCommand; i++)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
                yield return ctx.Wait(0.1f);
                walk.Add(Describe(nav.CurrentHover as MonoBehaviour));
                backOnCommand = nav.CurrentHover is CommandButton;
            }
            ctx.Log($"{after}: {string.Join(" > ", walk)}");
            ctx.Check(onEnemy, $"{after}: Left reaches an enemy", walk.Last());
            ctx.Check(backOnCommand, $"{after}: Right comes back to the commands", walk.Last());
        }

        yield return ParkOverMenu();

        // 1. ATTACK from the mouse, then a right-click out of the target selection.
        HarnessFlows.Click(B("attack"));
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "a click on ATTACK opens the target cursor");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        yield return BackOut();
        yield return AssertStillActing("right-click out of targeting");
        yield return ctx.Screenshot("after_targeting_right_click");
        yield return ParkOverMenu();

        // 2. ABILITIES from the mouse, then the same.
        HarnessFlows.Click(B("ability"));
        yield return ctx.WaitUntil(() => view.IsCommandListMenuShowing, 5f,
                                   "a click on ABILITY opens the list");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        yield return BackOut();
        ctx.Check(!view.IsCommandListMenuShowing, "the right-click closes the ability list");
        yield return AssertStillActing("right-click out of the ability list");

        // 3. A right-click over nothing, then ATTACK picked with the keyboard.
        yield return ParkOverMenu();
        yield return BackOut();
        yield return AssertStillActing("right-click over nothing");
        // This ends the scenario on target selection with the turn open.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK", true);
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f,
                                   "ATTACK picked with the keyboard opens the target cursor");
        yield return ctx.Screenshot("attack_by_keyboard");
    }

    private static string Describe(MonoBehaviour mb)
    {
        if (mb == null) return "nothing";
        if (mb is IBattleUnitView view)
            return view.Unit?.UnitName + (view.Unit is { IsEnemy: true } ? "(enemy)" : "");
        return mb.gameObject.name;
    }
}
