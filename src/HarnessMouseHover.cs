using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Mouse control of the field menu.
///
/// Hovering a main button or a party card lands the hover on it, and a button
/// the pointer has left isn't left tinted.
///
/// The pointer is simulated (CursorModeService.SimulatePointer), so the real
/// cursor never enters this scenario. The states are read back as text, and
/// pictures of the hovered states are recorded too, for a person reading the
/// log.
/// </summary>
public static class HarnessMouseHover
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // Each wait is followed by a Passed check, so a failed step ends the scenario instead of
        // running on against the wrong screen.
        if (!ctx.Passed) yield break;

        // The menu only opens on the map, once it has come up and is selectable.
        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10f,
            "map is selectable");
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f,
            "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        // Past the menu's own open animation, so the buttons are all laid out.
        yield return ctx.Wait(0.6f);

        var menu = FieldMenu.Instance;
        // Mouse mode is requested directly so the simulated pointer's hovers count; the two frames
        // let the switch take effect before it is checked.
        CursorModeService.InternalRequestMouseMode(true);
        yield return ctx.Frames(2);
        ctx.Check(!CursorModeService.IsKeyboardModeActive, "in mouse mode");

        // The main buttons. Their parent is how they are told apart from the
        // other HoverButtons in the menu.
        var buttons = menu.GetComponentsInChildren<HoverButton>(false)
            .Where(b => b.transform.parent.name == "FieldMenuMainButtons").ToArray();
        ctx.Check(buttons.Any(b => b.name == "Items") && buttons.Any(b => b.name == "Exit"),
            "the main buttons are HoverButtons",
            string.Join(", ", buttons.Select(b => b.name)));

        foreach (var b in buttons)
        {
            CursorModeService.SimulatePointer(
                ScreenPoint((RectTransform)b.transform, 0.5f, 0.5f));
            yield return ctx.Frames(2);
            ctx.Check(Hovered() == b.name, $"pointing at {b.name} hovers it",
                Hovered());
            if (b.name == "Items")
                yield return ctx.Screenshot("items_hovered");
        }

        // The character cards. A sweep over the card has to find a hover on
        // one of its bare spots.
        //
        // `activeInHierarchy` is what tells a shown card from a hidden one:
        // GetEntries() holds them all.
        var card = menu.partyList.GetEntries().FirstOrDefault(e =>
            e != null && e.gameObject.activeInHierarchy);
        if (!ctx.Check(card != null, "a party card is showing")) yield break;
        bool reached = false;
        // The sweep stops at the first point that hovers the card, so child widgets covering parts
        // of it don't fail the check as long as some spot is bare.
        foreach (var p in Grid((RectTransform)card.transform, 8, 4))
        {
            CursorModeService.SimulatePointer(p);
            yield return ctx.Frames(1);
            if (Hovered() == card.name) { reached = true; break; }
        }
        ctx.Check(reached, "a bare spot on a party card hovers the card",
            Hovered());
        yield return ctx.Wait(0.3f);

        // Nothing left behind. Apart from the selected one, no main button may
        // show a color other than its normal one.
        var selected = EventSystem.current?.currentSelectedGameObject;
        // The selected button is left out because it may show its selected color legitimately.
        var stale = buttons
            .Where(b => b.gameObject != selected && b.targetGraphic != null &&
                Tinted(b.targetGraphic.canvasRenderer.GetColor(),
                    b.colors.normalColor))
            .Select(b => b.name).ToArray();
        ctx.Check(stale.Length == 0, "buttons the pointer left aren't left tinted",
            string.Join(", ", stale));
        yield return ctx.Screenshot("card_hovered");

        // Let go, and the keys have the menu back.
        CursorModeService.SimulatePointer(null);
    }

    /// <summary>
    /// The four channel differences are summed, so a total over 0.05 counts as tinted; a shift of
    /// 0.02 in each of three channels already reaches 0.06.
    /// </summary>
    static bool Tinted(Color shown, Color normal) =>
        Mathf.Abs(shown.r - normal.r) + Mathf.Abs(shown.g - normal.g) +
        Mathf.Abs(shown.b - normal.b) + Mathf.Abs(shown.a - normal.a) > 0.05f;

    /// <summary>
    /// x runs left to right and y bottom to top across the rect, so (0.5, 0.5) is the center.
    /// Overlay canvases need a null camera for WorldToScreenPoint.
    /// </summary>
    static Vector2 ScreenPoint(RectTransform rect, float x, float y)
    {
        var canvas = rect.GetComponentInParent<Canvas>();
        var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera : null;
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // Corners come bottom-left, top-left, top-right, bottom-right, so this lerps along the
        // bottom edge and the next line along the top edge.
        var left = Vector3.Lerp(corners[0], corners[3], x);
        var right = Vector3.Lerp(corners[1], corners[2], x);
        return RectTransformUtility.WorldToScreenPoint(cam, Vector3.Lerp(left, right, y));
    }

    /// <summary>
    /// Points spread evenly across a rect, each at the center of its cell.
    /// </summary>
    static IEnumerable<Vector2> Grid(RectTransform rect, int columns, int rows)
    {
        // With 8 columns the x fractions run 0.0625, 0.1875 ... 0.9375, so no point lands on the
        // rect's edge.
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                yield return ScreenPoint(rect, (column + 0.5f) / columns, (row + 0.5f) / rows);
    }

    /// <summary>Name of the hovered selectable, or "nothing" - for the log.</summary>
    internal static string Hovered() =>
        (HoverSelectable.PointerHover as Component)?.gameObject.name ?? "nothing";
}
