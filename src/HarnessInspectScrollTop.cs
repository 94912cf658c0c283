using System.Collections.Generic;
using System.Linq;

// gate scenario inspect-scroll-top: a description taller than the inspect panel gives its scroll list
// somewhere to scroll to - down. Opening that unit again (or any unit) must put every list back at the top,
// including one left mid-way down when its panel was closed - and every list, not only the one that happens
// to be in view.
//
// Checked mechanically, not by eyeballing: what is checked is the gap between each list's content top and
// its viewport top - so a pass here is the list actually sitting at its top, not a screenshot that looks
// top-like.
public static class HarnessInspectScrollTop
{
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";

    public static System.Collections.IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController battle = BattleController.Instance;

        // The panel is opened on the first living party member; a second one (or, failing that, a living
        // enemy) is the unit switched to.
        List<BattleUnit> living = battle.playerUnits.Cast<BattleUnit>().Where(u => u.IsAlive()).ToList();
        BattleUnit hero = living[0];
        // Falls back to the first living enemy when only one party member is alive; First() throws
        // if none is.
        BattleUnit other = living.Count > 1 ? living[1] : battle.enemyUnits.Cast<BattleUnit>().First(u => u.IsAlive());

        UnitStatusDisplay status = UnitStatusDisplay.GetOrFindInstance();
        BattleInspectMenu inspect = BattleInspectMenu.GetOrFindInstance();
        if (!ctx.Check(status != null && inspect != null, "the battle inspect panel exists")) yield break;

        status.ShowForUnit(hero);
        // Lists are measured only after the pop animation ends, since the panel's size is still
        // changing while it scales.
        yield return WaitSettled(ctx, inspect);
        foreach (UnityEngine.UI.ScrollRect rect in Lists(inspect)) ctx.Log($"list {Describe(rect)}");
        // Guards the premise: if no list overflows, every top check below passes trivially.
        ctx.Check(Lists(inspect).Any(Scrollable),
            "at least one inspect list has more than fits (the case being tested)",
            string.Join("; ", Lists(inspect).Select(Describe)));
        CheckAllAtTop(ctx, inspect, "first open");
        yield return ctx.Screenshot("first_open");

        // Each of the ways to get a panel away has to leave nothing scrolled: scrolling down and then
        // closing, closing instantly, and opening a different unit over a panel that is open already.
        yield return ScrollAllToBottom(ctx, inspect, "before the animated close");
        inspect.Hide();
        // Waits for the animated close to deactivate the panel, so the reopen happens from a fully
        // closed state.
        yield return ctx.WaitUntil(
            () => !inspect.gameObject.activeSelf, timeoutSeconds: 3f, description: "the animated close finishes");
        status.ShowForUnit(hero);
        yield return WaitSettled(ctx, inspect);
        CheckAllAtTop(ctx, inspect, "reopened after the animated close");
        yield return ctx.Screenshot("after_animated_close");

        yield return ScrollAllToBottom(ctx, inspect, "before the instant close");
        inspect.HideInstant();
        // Two frames let the instant close take effect before reopening.
        yield return ctx.Frames(2);
        status.ShowForUnit(hero);
        yield return WaitSettled(ctx, inspect);
        CheckAllAtTop(ctx, inspect, "reopened after the instant close");

        yield return ScrollAllToBottom(ctx, inspect, "before switching units");
        // Opened over a panel that is still open, with no close in between.
        status.ShowForUnit(other);
        yield return WaitSettled(ctx, inspect);
        CheckAllAtTop(ctx, inspect, "switched to another unit while open");
        yield return ctx.Screenshot("switched_unit");

        // Interrupted: start closing and bring it straight back before the close finishes.
        status.ShowForUnit(hero);
        yield return WaitSettled(ctx, inspect);
        yield return ScrollAllToBottom(ctx, inspect, "before the interrupted close");
        inspect.Hide();
        // Three frames is meant to land inside the close animation, before the panel deactivates.
        yield return ctx.Frames(3);
        status.ShowForUnit(hero);
        yield return WaitSettled(ctx, inspect);
        CheckAllAtTop(ctx, inspect, "reopened while closing");

        inspect.HideInstant();
    }

    /// <summary>
    /// Inactive lists are included so a list scrolled and then hidden is still found; only vertical
    /// lists with content are counted.
    /// </summary>
    private static IEnumerable<UnityEngine.UI.ScrollRect> Lists(BattleInspectMenu inspect)
        => inspect.GetComponentsInChildren<UnityEngine.UI.ScrollRect>(true)
            .Where(r => r.content != null && r.vertical);

    private static UnityEngine.RectTransform Viewport(UnityEngine.UI.ScrollRect rect)
        => rect.viewport != null ? rect.viewport : (UnityEngine.RectTransform)rect.transform;

    private static bool Scrollable(UnityEngine.UI.ScrollRect rect)
        => rect.gameObject.activeInHierarchy && rect.content.rect.height > Viewport(rect).rect.height + 1f;

    // The gap between the viewport's top edge and the content's top edge, in the viewport's units: zero when
    // the list sits at its top.
    private static float TopGap(UnityEngine.UI.ScrollRect rect)
    {
        UnityEngine.RectTransform viewport = Viewport(rect);
        UnityEngine.Bounds bounds = UnityEngine.RectTransformUtility.CalculateRelativeRectTransformBounds(
            viewport, rect.content);
        // Positive when the content's top sits below the viewport top; negative when scrolled down
        // and the content extends above it.
        return viewport.rect.yMax - bounds.max.y;
    }

    private static string Describe(UnityEngine.UI.ScrollRect rect)
        => $"{Path(rect.transform)}: content {rect.content.rect.height:0.#} / view {Viewport(rect).rect.height:0.#}, " +
            $"pos {rect.verticalNormalizedPosition:0.###}, top gap {TopGap(rect):0.#}, " +
            $"{rect.movementType}, active {rect.gameObject.activeInHierarchy}";

    private static string Path(UnityEngine.Transform t)
    {
        List<string> parts = new List<string>();
        // The walk stops at the BattleInspectMenu object, so paths are relative to the panel and
        // leave out its own name.
        for (UnityEngine.Transform p = t; p != null && p.GetComponent<BattleInspectMenu>() == null; p = p.parent)
            parts.Insert(0, p.name);
        return string.Join("/", parts);
    }

    private static System.Collections.IEnumerator WaitSettled(HarnessContext ctx, BattleInspectMenu inspect)
    {
        SmoothScaler scaler = inspect.GetComponent<SmoothScaler>();
        yield return ctx.WaitUntil(
            () => inspect.gameObject.activeInHierarchy && (scaler == null || scaler.PopRemaining <= 0f),
            timeoutSeconds: 3f, description: "the inspect panel finishes popping open");
        // A few frames after the pop so layout and scroll positions have updated.
        yield return ctx.Frames(5);
    }

    // The bottom is reached by writing each list's position directly rather than by simulated input.
    private static System.Collections.IEnumerator ScrollAllToBottom(
        HarnessContext ctx, BattleInspectMenu inspect, string when)
    {
        foreach (UnityEngine.UI.ScrollRect rect in Lists(inspect).Where(Scrollable))
        {
            // Stopping any velocity first keeps inertia from moving the list off the written
            // position.
            rect.StopMovement();
            // 0 is the bottom in Unity's normalized vertical position; 1 is the top.
            rect.verticalNormalizedPosition = 0f;
        }
        yield return ctx.Frames(5);

        List<UnityEngine.UI.ScrollRect> left = Lists(inspect).Where(Scrollable)
            .Where(r => r.verticalNormalizedPosition > 0.01f).ToList();
        // Confirms the scroll took, otherwise a later top check would prove nothing about
        // resetting.
        ctx.Check(left.Count == 0, $"every scrolling list is at its bottom {when}",
            string.Join("; ", left.Select(Describe)));
    }

    private static void CheckAllAtTop(HarnessContext ctx, BattleInspectMenu inspect, string when)
    {
        List<UnityEngine.UI.ScrollRect> scrollable = Lists(inspect).Where(Scrollable).ToList();
        List<UnityEngine.UI.ScrollRect> notTop = scrollable
            .Where(r => UnityEngine.Mathf.Abs(TopGap(r)) > 0.5f).ToList();
        ctx.Check(notTop.Count == 0, $"{when}: every list is at its top",
            notTop.Count == 0
                ? string.Join("; ", scrollable.Select(Describe))
                : string.Join("; ", notTop.Select(Describe)));
    }
}
