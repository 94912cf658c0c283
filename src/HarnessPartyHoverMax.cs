using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// Hovering a party member in battle swaps its HP and MP readouts from just the current value to
/// "current/max" in smaller numbers. The readouts go back to just the current number once the
/// cursor moves off.
/// </summary>
public static class HarnessPartyHoverMax
{
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Each early exit stops at the first failed setup step, so later checks don't run against
        // a missing battle.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;

        var battle = BattleController.Instance;
        // Pad the enemies' HP so none falls while the checks run.
        foreach (var enemy in battle.enemyUnits)
        {
            // The flat 100000 max-HP bonus, together with the refill to the new max, keeps every
            // enemy alive through the wait for the player's turn.
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;
        }

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var player = battle.playerUnits.FirstOrDefault(p => p.IsAlive());
        var enemy2 = battle.enemyUnits.FirstOrDefault(e => e.IsAlive());
        if (!ctx.Check(player != null && enemy2 != null, "a party member and an enemy to hover", null)) yield break;
        // Current HP is set to 60% of max (at least 1) and MP to 50%, so current and max differ
        // and "current/max" can't be mistaken for a single number. For example, max HP 50 gives
        // 30/50.
        player.CurrHP = Mathf.Max(1f, Mathf.Round(player.MaxHP * 0.6f));
        player.CurrMP = Mathf.Round(player.MaxMP * 0.5f);

        // The party member's HP and MP readouts on the lower screen.
        var playerEntry = BattleView.Instance.GetLowerEntry(player);
        var hpValue = playerEntry.transform.Find("HP/Value").GetComponent<TMP_Text>();
        var mpValue = playerEntry.transform.Find("MP/Value").GetComponent<TMP_Text>();
        var navigator = BattleView.Instance.CursorNavigator;
        var hp = Mathf.RoundToInt(player.CurrHP);
        var maxHp = Mathf.RoundToInt(player.MaxHP);
        var mp = Mathf.RoundToInt(player.CurrMP);
        var maxMp = Mathf.RoundToInt(player.MaxMP);

        // Cursor on the enemy: the party member shows just the current number, at its usual size.
        navigator.ForceHover(BattleStage.ViewFor(enemy2));
        // The one-second wait lets any earlier hover readout settle back before the baseline is
        // taken.
        yield return ctx.Wait(1f);
        ctx.Check(hpValue.text == hp.ToString(), $"unhovered, {player.UnitName}'s HP reads just {hp}", hpValue.text);
        ctx.Check(mpValue.text == mp.ToString(), $"unhovered, {player.UnitName}'s MP reads just {mp}", mpValue.text);
        // The mesh update makes fontSize reflect auto-sizing before the baseline size is read.
        hpValue.ForceMeshUpdate();
        mpValue.ForceMeshUpdate();
        var hpSize = hpValue.fontSize;
        var mpSize = mpValue.fontSize;

        // The hovered enemy's own readout shows no max.
        var ownEntry = BattleView.Instance.GetLowerEntry(enemy2);
        // An enemy may have no lower-screen entry. A null readout passes, because there is nothing
        // to show a max.
        var ownValue = ownEntry == null ? null : ownEntry.GetComponentsInChildren<TMP_Text>(true)
            .FirstOrDefault(t => t.name == "Value");
        ctx.Check(ownValue == null || !(ownValue.text ?? "").Contains("/"),
            $"hovered {enemy2.UnitName}'s own HP shows no max", ownValue?.text ?? "");

        // Now a party member.
        navigator.ForceHover(BattleStage.ViewFor(player));
        yield return ctx.Frames(2);

        ctx.Check(BattleUnitHover.Current == player, $"{player.UnitName} is the hovered unit",
            BattleUnitHover.Current?.UnitName ?? "nothing");
        ctx.Check(hpValue.text == $"{hp}/{maxHp}", $"hovered, HP reads {hp}/{maxHp}", hpValue.text);
        ctx.Check(mpValue.text == $"{mp}/{maxMp}", $"hovered, MP reads {mp}/{maxMp}", mpValue.text);

        hpValue.ForceMeshUpdate();
        mpValue.ForceMeshUpdate();
        // The current/max text must be at most 71% of the baseline size. For example, a 20-point
        // baseline allows at most 14.2.
        ctx.Check(hpValue.fontSize <= hpSize * 0.71f && mpValue.fontSize <= mpSize * 0.71f,
            "the current/max readouts are in smaller numbers",
            $"HP {hpValue.fontSize:0.#} vs {hpSize:0.#}, MP {mpValue.fontSize:0.#} vs {mpSize:0.#}");
        yield return ctx.Screenshot("party_hover_max");

        // Moving back to the enemy puts both back to just the current number.
        navigator.ForceHover(BattleStage.ViewFor(enemy2));
        yield return ctx.Frames(2);
        ctx.Check(hpValue.text == hp.ToString() && mpValue.text == mp.ToString(),
            "moving the cursor away puts both back to just current",
            $"HP \"{hpValue.text}\" MP \"{mpValue.text}\"");
        hpValue.ForceMeshUpdate();
        mpValue.ForceMeshUpdate();
        // Approximately is used because the font sizes are floats that may come back with rounding
        // differences after the mesh update.
        ctx.Check(Mathf.Approximately(hpValue.fontSize, hpSize) && Mathf.Approximately(mpValue.fontSize, mpSize),
            "and at their usual size", $"HP {hpValue.fontSize:0.#} MP {mpValue.fontSize:0.#}");
    }
}
