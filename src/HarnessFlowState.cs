/*
 * Teaches the first party member the flow_state passive and switches it off with a click on its
 * row on the Passives page. It then saves, loads the save back into ExpeditionState, and checks
 * that the off state and every derived stat survive. Switching the passive back on must restore
 * the stats read while it was first on. Stats are compared as formatted strings, so a change in
 * any derived stat shows.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// The Monk's Flow State is a passive the player switches: on the Passives page a click turns it
/// off and another turns it back on, the Monk's stats follow each switch, and the choice is kept
/// through a save and a Continue.
/// </summary>
public static class HarnessFlowState
{
    const string Seed = "harness-seed-1";
    const string Id = "flow_state";

    /// <summary>
    /// Reads the private passive field of PassiveListEntry. If the field isn't found this is null,
    /// Row() finds nothing, and the page check fails.
    /// </summary>
    static readonly FieldInfo PassiveField = typeof(PassiveListEntry).GetField("passive", BindingFlags.NonPublic | BindingFlags.Instance);

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        var header = GameDatabase.Instance.GetPassive(Id);
        if (!ctx.Check(header?.Table != null, "Flow State loads with its script")) yield break;
        ctx.Check(GameDatabase.Instance.Get<JobJson>("monk")?.passives?.Contains(Id) == true, "it is on the Monk's list");

        var monk = ExpeditionState.Instance.party.PartyMembers[0];
        monk.LearnPassive(Id);
        // The instance is held here, so the click's effect is read straight from it.
        PassiveInstance flow = monk.AllKnownPassives[Id];
        ctx.Check(flow.learned && flow.isActive, "learned, it starts switched on");

        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10f, "map is selectable");
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        FieldMenu menu = FieldMenu.Instance;
        yield return HarnessFlows.OpenMemberPage(ctx, menu, monk, "Passives", FieldMenu.FieldMenuState.Passives);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        // Re-queried on each call, searching only active rows for the one bound to flow_state.
        PassiveListEntry Row() => menu.GetComponentsInChildren<PassiveListEntry>(false)
            .FirstOrDefault(e => (PassiveField?.GetValue(e) as PassiveInstance)?.passiveId == Id);
        if (!ctx.Check(Row() != null, "the Passives page lists Flow State")) yield break;

        string on = Stats(monk);
        HarnessFlows.Click(Row().gameObject);
        yield return ctx.Frames(2);
        ctx.Check(!flow.isActive, "a click switches it off");
        string off = Stats(monk);
        ctx.Log($"stats on: {on}\nstats off: {off}");
        yield return ctx.Screenshot("flow_state_off");

        // Kept through the save and a Continue from it.
        RunSaveService.Save();
        // The monk is then read again from the state, so the checks see what the load applied and
        // not the object from before the save.
        RunSaveService.ApplyToExpeditionState(RunSaveService.Load(), ExpeditionState.Instance);
        monk = ExpeditionState.Instance.party.PartyMembers[0];
        ctx.Check(monk.AllKnownPassives.TryGetValue(Id, out var kept) && kept.learned && !kept.isActive,
            "switched off, it stays off through a save and a Continue");
        ctx.Check(Stats(monk) == off, "and so do the stats", Stats(monk));

        // Switched back directly on the loaded instance, without going through the menu.
        PassiveListEntry.Toggle(monk, kept);
        ctx.Check(kept.isActive && Stats(monk) == on, "switched back on, the stats are as they were", Stats(monk));
    }

    /// <summary>
    /// Lists every derived stat by id with at most two decimals, such as "maxhp 120, maxmp 30.25".
    /// </summary>
    static string Stats(PartyMember m) =>
        string.Join(", ", GameDatabase.Instance.DerivedStatDb.All.Select(s => $"{s.id} {m.GetFinalStat(s.id):0.##}"));
}
