/*
 * Drives a battle through a turn-list hover check: it starts a seeded run, enters the goblin
 * formation, and waits for the player's turn. It then hovers every goblin in three settings: on
 * the stage, after re-hovering ATTACK, and inside ATTACK's target cursor. After each hover, the
 * local Check compares every visible turn-list entry's tint against whether it belongs to the
 * hovered goblin. Check also bumps two counters that the closing checks read, so they only mean
 * something once every hover has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hovering a goblin must black out only that goblin's sprites in the turn list; every other
/// card stays white. Checked while hovering on the stage, straight off the ATTACK command and
/// inside the ATTACK target cursor, and after Cancel the whole list must be white again.
/// </summary>
public static class HarnessTurnListTint
{
    const string Seed = "harness-seed-1";
    const string Formation = "six_goblins"; // two or more, with a turn list for them

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed)
            yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed)
            yield break;

        BattleController bc = BattleController.Instance;
        List<BattleUnit> goblins = bc.enemyUnits.Cast<BattleUnit>().ToList();
        // Raise everyone's max HP so nobody falls while the checks run.
        foreach (BattleUnit g in goblins.Concat(bc.playerUnits))
        {
            g.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            // CurrHP is set after the modifier so each unit starts the checks at its raised
            // maximum rather than its old HP.
            g.CurrHP = g.MaxHP;
        }
        ctx.Check(goblins.Count >= 2, "the fight has several goblins", string.Join(", ", goblins.Select(Name)));

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed)
            yield break;

        BattleCursorNavigator navigator = BattleView.Instance.CursorNavigator;
        CommandButton attack = UnityEngine.Object.FindObjectsByType<CommandButton>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.isActiveAndEnabled && b.commandId == "attack");
        if (!ctx.Check(attack != null, "the command menu has ATTACK", null))
            yield break;

        // Shared with the local Check. redealt counts hovers that changed the order of unit IDs in
        // the list, and listed counts hovers whose goblin had an entry.
        int redealt = 0, listed = 0;

        foreach (BattleUnit goblin in goblins)
            yield return Check(goblin, "on the stage");

        // Each hover starts from the ATTACK button.
        foreach (BattleUnit goblin in goblins)
        {
            navigator.ForceHover(attack, true);
            yield return ctx.Frames(3);
            yield return Check(goblin, "straight off ATTACK");
        }

        navigator.ForceHover(attack, true);
        yield return ctx.Frames(3);
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed)
            yield break;
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting && bc.targetSelectorUI.IsSelecting, 5f, "ATTACK opens the target cursor");
        if (!ctx.Passed)
            yield break;
        yield return ctx.Frames(3);
        // Each goblin is hovered twice, forwards and then backwards, so the last goblin is hovered
        // twice in a row; for six goblins that is twelve checks here.
        foreach (BattleUnit goblin in goblins.Concat(goblins.AsEnumerable().Reverse()))
            yield return Check(goblin, "in the target cursor");

        yield return ctx.Wait(0.2f);
        yield return ctx.Screenshot("turn_list_tint_target_cursor");
        ctx.Log($"{redealt} hovers re-dealt the turn list, {listed} found their goblin in it");
        ctx.Check(redealt > 0, "some hovers re-dealt the turn list (otherwise this checks nothing)", $"{redealt}");
        // With n goblins there are 4n checks in all (n, n, then 2n), so this only asks that more
        // than n of them found their goblin listed.
        ctx.Check(listed > goblins.Count, "the hovered goblins were in the turn list", $"{listed}");

        // Cancel backs the cursor out, and with the cursor gone the list must be all white again
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !bc.IsTargetSelecting, 5f, "Cancel closes the target cursor");
        yield return ctx.Frames(3);
        ctx.Check(Entries().All(e => !Tinted(e)), "after Cancel no turn-list sprite is black", List());

        IEnumerator Check(BattleUnit goblin, string where)
        {
            string before = Deal();
            navigator.ForceHover(BattleStage.ViewFor(goblin), true);
            yield return ctx.Frames(3);
            // Comparing the ID sequence before and after the hover tells whether the hover itself
            // rebuilt the list.
            if (Deal() != before)
                redealt++;
            if (Entries().Any(e => Same(e.Forecast.Unit, goblin)))
                listed++;

            // An entry is wrong either way: black without being the goblin, or the goblin's own
            // entry left unblackened.
            var wrong = Entries().Where(e => Tinted(e) != Same(e.Forecast.Unit, goblin)).ToList();
            ctx.Check(wrong.Count == 0, where + ", hovering " + Name(goblin)
                + " blacks out only its own turn-list sprites",
                "before: " + before + " | now: " + List());
        }
    }

    /// <summary>
    /// Only active entries with a unit and a visible content wrapper count. They are sorted by
    /// sibling index so Deal's string follows that order.
    /// </summary>
    static List<TurnEntry> Entries() => UnityEngine.Object
        .FindObjectsByType<TurnEntry>(FindObjectsSortMode.None)
        .Where(e => e.isActiveAndEnabled && e.Forecast?.Unit != null && e.ContentWrapper != null
            && e.ContentWrapper.gameObject.activeInHierarchy)
        .OrderBy(e => e.transform.GetSiblingIndex())
        .ToList();

    static string Deal() => string.Join(",", Entries().Select(e => e.Forecast.Unit.UnitID));

    static string List() => string.Join(", ",
        Entries().Select(e => Name(e.Forecast.Unit) + (Tinted(e) ? " (black)" : "")));

    /// <summary>
    /// An entry with no sprite image counts as white. Alpha is ignored, so only near-zero RGB (each
    /// channel below 0.01) reads as black.
    /// </summary>
    static bool Tinted(TurnEntry e)
    {
        Color c = e.SpriteImage != null ? e.SpriteImage.color : Color.white;
        return c.r < 0.01f && c.g < 0.01f && c.b < 0.01f;
    }

    /// <summary>
    /// Units match by UnitID, and a null on either side never matches.
    /// </summary>
    static bool Same(BattleUnit a, BattleUnit b) => a != null && b != null
        && a.UnitID == b.UnitID;

    static string Name(BattleUnit u) => $"{u.UnitName} #{u.UnitID}";
}
