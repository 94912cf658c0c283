using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// End-to-end, on the real battle flow, for Sunglasses, the boss relic that makes the party hit harder
/// but keeps it from seeing what an enemy is about to do.
///
/// While it is held, a charging enemy shows up in the battle log as "???", gets no intent finger and no
/// intent numbers, and its place in the turn-order list reads "???". A party member's own charge is still
/// named and still gets its finger. Taking the relic away lowers the party's damage by 40% and brings the
/// enemy's intent back.
///
/// Last, a save made while holding Blindfold comes back holding Sunglasses.
/// </summary>
public static class HarnessSunglasses
{
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";

    /// <summary>True if intent numbers are shown for an action by this caster.</summary>
    internal static bool HasIntentReadout(BattleUnit caster) =>
        BattleIntentReadouts.Shown.Any(r => r.Caster == caster);

    /// <summary>Every active turn-order entry.</summary>
    internal static TurnEntry[] FindTurnEntries() => UnityEngine.Object.FindObjectsByType<TurnEntry>(
        FindObjectsInactive.Exclude, FindObjectsSortMode.None);

    /// <summary>The turn-order entry for this unit's charge, or null if there is none.</summary>
    internal static TurnEntry FindChargeEntry(BattleUnit unit) =>
        FindTurnEntries().FirstOrDefault(e => e.Forecast != null && e.Forecast.Unit != null
                                  && e.Forecast.Unit.UnitID == unit.UnitID && e.Forecast.IsChargeCompletion);

    internal static string DescribeTurnList() =>
        string.Join(" | ", FindTurnEntries().Where(e => e.Forecast != null).Select(e =>
            $"{e.Forecast.Unit?.UnitName}#{e.Forecast.Unit?.UnitID}{(e.Forecast.IsChargeCompletion ? " charge" : "")} '{e.ActionText.text}'"));

    /// <summary>
    /// Strips rich-text tags non-greedily so log checks match the plain words; null becomes empty.
    /// </summary>
    private static string Plain(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, "<.*?>", string.Empty);

    private static string LogSince(int index) =>
        string.Join(" | ", BattleLog.Entries.Skip(index).Select(e => Plain(e.Text)));

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Instant enemy turns stop enemy animations from holding up the waits.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var db = GameDatabase.Instance;
        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (var m in state.party.PartyMembers) m.CurrHP = m.GetFinalStat("maxhp");

        var sunglasses = db.Get<KeyItemJson>("sunglasses");
        ctx.Check(sunglasses != null && sunglasses.bossOnly
                                      && db.Get<KeyItemJson>("blindfold") == null,
            "Sunglasses is a boss relic, and Blindfold is gone");
        ctx.Check(ItemIconLibrary.GetIcon("sunglasses") != null, "Sunglasses has an icon");
        ctx.Check(state.AddKeyItem("sunglasses") && state.HasKeyItem("sunglasses"), "Sunglasses is granted");
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var players = bc.playerUnits.Cast<BattleUnit>().Where(u => u.IsAlive()).ToList();
        var enemies = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        foreach (var u in players.Concat(enemies))
        {
            // A huge flat max HP on every unit keeps anyone from dying while charges are parked
            // and fired during the run.
            u.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            u.CurrHP = u.MaxHP;
        }
        var goblin = enemies[0];
        var caster = players[0];
        var otherPlayer = players[1];
        var fingers = BattleFingersManager.Instance;

        // Starts a charge and parks it with no charge time built up, so it does not go off while it is checked.
        ActionInstance parked = null;
        string chargeLog = "";
        float physicalWith = caster.GetFinalStat("outgoingphysicaldamagepercent");
        float magicWith = caster.GetFinalStat("outgoingmagicdamagepercent");
        IEnumerator ChargeParked(BattleUnit unit, string actionId, BattleUnit target)
        {
            // Clears any earlier charge so the wait below sees this action become pending, not a
            // leftover one.
            BattleUnitLua.For(unit).clearPendingCharge();
            var act = ActionInstance.FromAbility(db.GetAction(actionId), unit);
            act.SetTargets(new List<BattleUnit> { target });

            int mark = BattleLog.Entries.Count;
            bc.StartCharging(unit, act);
            yield return ctx.WaitUntil(() => unit.PendingCharge == act, 5f,
                $"{unit.UnitName} starts charging {actionId}", true);
            // Zeroing CP right after the charge starts is what keeps it parked; without it the
            // charge could resolve mid-check.
            unit.Cp = 0f;
            parked = act;
            chargeLog = LogSince(mark);
        }

        var damagePercents = typeof(BattleController).GetMethod("UpdateForecast",
            BindingFlags.NonPublic | BindingFlags.Instance);

        yield return ChargeParked(goblin, "fira", caster);
        if (!ctx.Passed) yield break;
        var firing = parked;
        // The log must hide both the action name and the target, so "Fira" must not appear
        // anywhere after the mark.
        ctx.Check(chargeLog.Contains("begins charging ???") && !chargeLog.Contains("Fira"),
            "the log says the goblin is charging ??? (not what, nor at whom)", chargeLog);

        // Gives the UI a second to raise any finger or readout before checking they are absent.
        yield return ctx.Wait(1f);
        ctx.Check(fingers.ShowIntent(caster, firing) == null, "no intent finger for the goblin's charge");
        fingers.ClearAllFingers();
        ctx.Check(!HasIntentReadout(goblin),
            "no intent numbers for the goblin's charge",
            string.Join(", ", BattleIntentReadouts.Shown.Select(r => $"{r.Caster?.UnitName}: {r.Text}")));

        // Builds the goblin's charge to 90% of its charge time so the charge lands in the forecast
        // window, while staying short of going off during the check.
        goblin.Cp = LuaCombatRules.GetChargeTime(firing) * 0.9f;
        // UpdateForecast is non-public and reached by reflection; if it is not found the call is
        // skipped and the wait below has to pick up the list on its own.
        damagePercents?.Invoke(bc, null);
        yield return ctx.WaitUntil(() => FindChargeEntry(goblin) != null, 3f,
            "the turn list lists the goblin's charge", false);
        var entry = FindChargeEntry(goblin);
        ctx.Check(entry != null && entry.ActionText.text == "???",
            "the turn list shows the goblin's charge as ???", $"{(entry == null ? "no entry for it" : entry.ActionText.text)}; goblin #{goblin.UnitID}; list: {DescribeTurnList()}");

        yield return ChargeParked(caster, "cure", otherPlayer);
        if (!ctx.Passed) yield break;
        ctx.Check(chargeLog.Contains("Cure"), "a party member's charge is still named in the log", chargeLog);
        ctx.Check(fingers.ShowIntent(otherPlayer, parked) != null,
            "a party member's charge still gets its finger");
        fingers.ClearAllFingers();

        // The cure charge is cleared before removal so it does not resolve or skew the stat reads
        // that follow.
        BattleUnitLua.For(caster).clearPendingCharge();
        ctx.Check(state.RemoveKeyItem("sunglasses") && !state.HasKeyItem("sunglasses"),
            "Sunglasses is taken away");
        // One frame so stats recompute after the relic is removed before they are read.
        yield return null;
        float physical = caster.GetFinalStat("outgoingphysicaldamagepercent");
        float magic = caster.GetFinalStat("outgoingmagicdamagepercent");
        // The relic's bonus is additive on the outgoing-percent stats, so with and without should
        // differ by exactly 0.4 (for example 1.4 against 1.0), within float tolerance.
        ctx.Check(Mathf.Abs(physicalWith - physical - 0.4f) < 0.001f && Mathf.Abs(magicWith - magic - 0.4f) < 0.001f,
            "Sunglasses: the party deals 40% more damage (physical and magic)",
            $"physical {physical} -> {physicalWith}, magic {magic} -> {magicWith}");
        // The same parked goblin charge from earlier is reused, so intent comes back for an
        // existing charge without starting a new one.
        ctx.Check(fingers.ShowIntent(caster, firing) != null, "without Sunglasses, the goblin's charge gets its finger");
        fingers.ClearAllFingers();
        yield return ctx.WaitUntil(() => HasIntentReadout(goblin), 3f, "without Sunglasses, the goblin's intent numbers show", false);
        ctx.Check(HasIntentReadout(goblin), "without Sunglasses, the goblin's intent numbers show");

        // A save holding the old relic, from the same run, comes back holding the new one.
        state.AddKeyItem("sunglasses");
        string scoped = sunglasses.GetScopedId();
        string save = RunSaveService.Snapshot();
        // The scoped id is assumed to end in "sunglasses"; swapping that suffix for "blindfold"
        // keeps the scope prefix, so the altered id reads as the retired relic from the same run.
        string oldScoped = scoped.Substring(0, scoped.Length - "sunglasses".Length) + "blindfold";
        // Only quoted occurrences are replaced, so the id is swapped where it stands as a whole
        // JSON string and not inside longer text.
        string altered = save.Replace("\"" + scoped + "\"", "\"" + oldScoped + "\"");
        // If nothing changed, the snapshot does not hold the scoped id as a quoted string, and the
        // load check below would prove nothing, so it is skipped.
        if (ctx.Check(altered != save, "a save holding Blindfold can be made from this run", scoped))
        {
            // Removed first so that holding Sunglasses after the load can only come from the
            // swapped save entry.
            state.RemoveKeyItem("sunglasses");
            RunSaveService.ApplyToExpeditionState(RunSaveService.FromSnapshot(altered), state);
            ctx.Check(state.HasKeyItem("sunglasses") && !state.Inventory.GetAll().Any(s => s.itemId == oldScoped),
                "loading it swaps Blindfold for Sunglasses",
                string.Join(", ", state.Inventory.GetAll().Select(s => s.itemId)));
        }
    }
}
