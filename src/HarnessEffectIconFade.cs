using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// Checks that a row's effect icons stay faded at rest and come up for the unit that is
/// hovered, aimed at, pointed at through its icon, or locked on the status screen.
/// </summary>
public static class HarnessEffectIconFade
{
    /// <summary>The dim share of a row's normal alpha.</summary>
    private const float Faded = 0.35f;
    private const string StatusId = "doublecast";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // The finally runs even when the coroutine is stopped early or a step breaks out, so the
        // simulated pointer never outlives the test.
        try
        {
            yield return Run(ctx);
        }
        finally
        {
            // The harness owns what it made up about where the pointer is; nothing
            // downstream should read it once the test is over.
            CursorModeService.SimulatePointer(null);
        }
    }

    private static IEnumerator Run(HarnessContext ctx)
    {
        // The menu needs a pointer to open and a battle underfoot to list.
        CursorModeService.SimulatePointer(new Vector2(2f, 2f));
        yield return HarnessFlows.StartNewRun(ctx, seed: "harness-seed-1");
        if (!ctx.Passed) yield break;
        // Enemy turns must not hold up reaching the player's turn below.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        BattlePlayer member = bc.currentUnit as BattlePlayer;
        // Only a living enemy can be aimed at and hovered, so a dead one would leave nothing to
        // check.
        BattleUnit enemy = bc.enemyUnits.Cast<BattleUnit>().FirstOrDefault(e => e.IsAlive());
        if (!ctx.Check(member != null && enemy != null,
            "a party member's turn against a living enemy")) yield break;

        // Both rows need the same status so each has an icon whose alphas can be compared.
        yield return Apply(ctx, bc, member);
        if (!ctx.Passed) yield break;
        yield return Apply(ctx, bc, enemy);
        if (!ctx.Passed) yield break;
        // Gives the icons time to be built and take their resting alpha before the first read.
        yield return ctx.Wait(0.5f);

        BattleActor memberView = BattleStage.ViewFor(member) as BattleActor;
        BattleActor enemyView = BattleStage.ViewFor(enemy) as BattleActor;
        if (!ctx.Check(memberView != null && enemyView != null,
            "both units are drawn by a BattleActor")) yield break;
        if (!ctx.Check(Icon(memberView) != null && Icon(enemyView) != null,
            "both show a Doublecast icon")) yield break;

        // Whether anything is hovered right now is whatever the cursor was left over,
        // and is this test's business only in that it must not be a unit here.
        ctx.Log($"at rest: hover on {BattleUnitHover.Current?.UnitName ?? "nothing"}; " +
                $"{Describe(memberView)}; {Describe(enemyView)}");
        ctx.Check(IsFaded(memberView) && IsFaded(enemyView),
            "nothing hovered: both rows are faded", $"{Describe(memberView)}; {Describe(enemyView)}");

        // Read the faded alphas before anything brightens them, for the ratios below.
        float fadedIcon = IconAlpha(memberView);
        float fadedTurns = TurnsAlpha(memberView);
        yield return ctx.Screenshot("icons_faded");

        // Aiming an attack: the row of the unit the cursor lands on comes up, while the
        // member's own row stays faded. If that unit has no icon yet, give it one.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(
            () => bc.IsTargetSelecting && bc.targetSelectorUI.CurrentHoveredUnit != null,
            5f, "Attack's target cursor lands on a unit");
        if (!ctx.Passed) yield break;
        // Lets the fade settle after the cursor lands; reading at once could catch the row
        // mid-brighten.
        yield return ctx.Wait(0.4f);
        BattleUnit aimed = bc.targetSelectorUI.CurrentHoveredUnit;
        BattleActor aimedView = BattleStage.ViewFor(aimed) as BattleActor;
        // The cursor may land on a unit other than the prepared enemy, and without an icon that
        // unit's row has nothing to show.
        if (aimed != enemy && aimedView != null && Icon(aimedView) == null)
        {
            yield return Apply(ctx, bc, aimed);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(aimedView != null && IsUp(aimedView),
            $"the target cursor on {aimed.UnitName} brings its row up",
            aimedView != null ? Describe(aimedView) : "no view");
        ctx.Check(IsFaded(memberView), "the member's row stays faded while aiming at a foe",
            Describe(memberView));
        yield return ctx.Screenshot("icons_aimed");

        // Back out of the aim and everything should settle back where it was.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !bc.IsTargetSelecting, 5f,
            "the target cursor backs out");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        // A null view passes here because there is no row to fade.
        ctx.Check(aimedView == null || IsFaded(aimedView), "backing out fades the aimed row again",
            aimedView != null ? Describe(aimedView) : "no view");

        // Now resting on the member without moving the mouse.
        memberView.OnHovered();
        yield return ctx.Wait(0.3f);

        ctx.Check(IsUp(memberView), "hovering the member brings its row up", Describe(memberView));
        ctx.Check(IsFaded(enemyView), "the enemy's row stays faded", Describe(enemyView));
        float a = IconAlpha(memberView);
        float b = TurnsAlpha(memberView);
        // The resting reads were taken at the faded share, so dividing by the full alpha should
        // give back Faded: 0.35 full-alpha 1.0 reads as 0.35 faded, and a sprite that ignored the
        // fade would give 1.0 instead.
        ctx.Check(a > 0f && Mathf.Abs(fadedIcon / a - Faded) < 0.02f,
            "the icon's sprite is drawn at the faded share of its full alpha",
            $"faded {fadedIcon:0.000}, up {a:0.000}");
        // The turn count reads -1 when its text is inactive, so a missing or hidden count fails
        // the b > 0 guard rather than passing by accident.
        ctx.Check(b > 0f && Mathf.Abs(fadedTurns / b - Faded) < 0.02f,
            "and so is its turn count", $"faded {fadedTurns:0.000}, up {b:0.000}");
        yield return ctx.Screenshot("icons_member_hovered");

        memberView.OnUnhovered();
        yield return ctx.Wait(0.3f);
        ctx.Check(IsFaded(memberView), "leaving the member fades its row back", Describe(memberView));

        // The pointer on an icon, without hovering the unit it was drawn for. The mouse
        // has to hold the cursor for the pointer to count over the icon's own bounds.
        CursorModeService.InternalRequestMouseMode(true);
        yield return null;
        yield return null;
        ctx.Check(!CursorModeService.IsKeyboardModeActive, "the mouse has the cursor");
        // Icons are placed in the stage camera's world, so projecting through another camera would
        // put the pointer off the icon.
        Camera stage = BattleStage.Current?.StageCamera != null
            ? BattleStage.Current.StageCamera : Camera.main;
        BattleEffectIconHoverTarget icon = Icon(enemyView);
        CursorModeService.SimulatePointer(stage.WorldToScreenPoint(icon.transform.position));
        yield return ctx.Wait(0.3f);
        ctx.Check(IsUp(enemyView), "the pointer on the enemy's icon brings its row up",
            Describe(enemyView));
        // Confirms the row came up through the icon's own bounds and not through the unit being
        // hovered.
        ctx.Check(BattleUnitHover.Current != enemy, "without hovering the enemy itself",
            $"{BattleUnitHover.Current?.UnitName ?? "nothing"}");
        ctx.Check(IsFaded(memberView), "the member's row stays faded", Describe(memberView));
        yield return ctx.Screenshot("icons_pointer_on_enemy_icon");
        // Moves the pointer back to the corner, off every icon and unit.
        CursorModeService.SimulatePointer(new Vector2(2f, 2f));
        yield return ctx.Wait(0.3f);
        ctx.Check(IsFaded(enemyView), "the pointer leaving fades it back", Describe(enemyView));

        // Locking onto the member.
        UnitStatusDisplay status = UnitStatusDisplay.GetOrFindInstance();
        if (!ctx.Check(status != null, "the status display exists")) yield break;
        status.Lock(member);
        yield return ctx.Wait(0.3f);
        ctx.Check(status.IsLocked && IsUp(memberView), "locking onto the member brings its row up",
            $"locked {status.IsLocked}; {Describe(memberView)}");
        ctx.Check(IsFaded(enemyView), "the enemy's row stays faded", Describe(enemyView));
        yield return ctx.Screenshot("icons_member_locked");

        // Unlocking. Whether the hover comes back at all depends on where the pointer is
        // right now; what is owed is that it never settles on a member nobody is pointing at.
        status.Unlock();
        yield return ctx.Wait(0.3f);
        ctx.Log($"after unlock: hover on {BattleUnitHover.Current?.UnitName ?? "nothing"}, " +
                $"cursor on {(BattleCursorNavigator.Instance?.CurrentHover as Component)?.name ?? "nothing"}, keyboard {CursorModeService.IsKeyboardModeActive} " +
                $"(mode {CursorModeService.IsKeyboardMode}, battle nav {BattleCursorNavigator.UsingKeyboard}), " +
                $"icons hovered {memberView.GetActiveEffectIconHoverTargets().Count(t => t.IsHovered)}, " +
                $"locked {status.IsLocked}, aiming {bc.IsTargetSelecting}");
        // Unlocking may hand the hover back to the member if the cursor rests on it; that is
        // allowed, so the row is only required to stay up and is then left by hand.
        if (BattleUnitHover.Current == member)
        {
            ctx.Check(IsUp(memberView), "unlocked, the cursor back on the member keeps its row up",
                Describe(memberView));
            memberView.OnUnhovered();
            yield return ctx.Wait(0.3f);
        }
        ctx.Check(IsFaded(memberView), "off the unlocked member, its row fades back",
            Describe(memberView));
    }

    /// <summary>Puts Doublecast on a unit and waits until applying it has finished.</summary>
    private static IEnumerator Apply(HarnessContext ctx, BattleController bc, BattleUnit unit)
    {
        // Set by the inner coroutine; the wait below times out after ten seconds if it never
        // becomes true.
        bool done = false;

        // Through the unit's own coroutine, so done is only set once the status is on.
        IEnumerator ApplyStatus()
        {
            StatusInstance instance = new StatusInstance(GameDatabase.Instance.GetStatus(StatusId))
                { RemainingTurns = 99 };
            yield return unit.member.BattleApplyStatus(instance, unit, unit, true);
            done = true;
        }

        // Started on the battle controller so the application runs on that object, apart from the
        // harness coroutine.
        bc.StartCoroutine(ApplyStatus());
        yield return ctx.WaitUntil(() => done, 10f, $"Doublecast goes on {unit.UnitName}");
    }

    private static BattleEffectIconHoverTarget Icon(BattleActor view)
    {
        return view.GetActiveEffectIconHoverTargets()
            .FirstOrDefault(t => t.Status?.Header?.Id == StatusId);
    }

    private static float IconAlpha(BattleActor view)
    {
        Transform t = Icon(view)?.transform.Find("Icon");
        SpriteRenderer r = t != null ? t.GetComponent<SpriteRenderer>() : null;
        // -1 marks a missing icon or sprite, so any ratio check against it fails.
        return r != null ? r.color.a : -1f;
    }

    private static float TurnsAlpha(BattleActor view)
    {
        Transform t = Icon(view)?.transform.Find("Stacks");
        TMP_Text text = t != null ? t.GetComponent<TMP_Text>() : null;
        return text != null && text.gameObject.activeInHierarchy ? text.alpha : -1f;
    }

    private static bool IsFaded(BattleActor view) =>
        Mathf.Abs(view.EffectIconAlpha - Faded) < 0.01f;

    /// <summary>
    /// Anything above 0.99 counts as fully up, allowing for a fade that stops just short of 1.
    /// </summary>
    private static bool IsUp(BattleActor view) => view.EffectIconAlpha > 0.99f;

    private static string Describe(BattleActor view) =>
        $"{view.unit?.UnitName}: alpha {view.EffectIconAlpha:0.00}, " +
        $"icon {IconAlpha(view):0.000}, turns {TurnsAlpha(view):0.000}";
}
