using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

// The "On-Hit Effects" status icon: shown while the battle unit carries a chance on
// hit (gear, a battle grant) or still has a stored spell set to fire on a physical
// hit; its tooltip lists every effect that hits can set off, with counts. Then the
// proc paths that do NOT go through Attack itself: Kick (a physical Skill), Split
// Shot, Sweep, Counter and Undying Rage must set off the on-hit effects too, while
// a magic move sets off neither.
public static class HarnessOnHitIcon
{
    const string Seed = "harness-seed-1";
    // The standing formation for the chance-on-hit range checks: six goblins across, so Kick
    // reaches two of them, the Undying Rage swing has a target and Sweep a side cut.
    const string Formation = "six_goblins";
    // The id of the display-only marker status.
    const string MarkerId = "on_hit_effects";
    static bool castDone;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Enemy turns resolve instantly, so waiting for the player's turn does not stall on enemy
        // animations.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        // A party built through floor 4 for the six-goblin formation.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var foes = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        // Make every goblin near unkillable and stunned, so the battle stays put through every check.
        foreach (BattleUnit g in foes)
        {
            // The flat max HP bonus does not refill current HP, so CurrHP is set to the new
            // maximum on the next line.
            g.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            g.CurrHP = g.MaxHP;
            // RemainingTurns of 99 keeps every goblin stunned for every turn the checks take.
            var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            yield return Run(ctx, bc, g.member.BattleApplyStatus(stun, g, bc.currentUnit, true),
                $"{g.UnitName} is stunned");
            if (!ctx.Passed) yield break;
        }

        // The unit must start with no chance on hit, or the first "no icon" check could not hold.
        var unit = bc.playerUnits.Cast<BattleUnit>().FirstOrDefault(u => u.IsAlive() && !u.HasChanceOnHitActions());
        if (!ctx.Check(unit?.member is PartyMember, "a party member with no chance on hit",
            string.Join(", ", bc.playerUnits.Select(u => $"{u.UnitName}: {string.Join("/", u.GetChanceOnHitActionIds())}"))))
            yield break;
        var member = (PartyMember)unit.member;
        var cure = GameDatabase.Instance.GetAction("cure");
        if (!ctx.Check(cure != null, "the Cure action loads"))
            yield break;

        // No chance on hit, no marker: icons appear and disappear with their content.
        yield return Frames();
        // The icon is driven by content alone: none here, one for stored spells, and none again
        // once they are cleared.
        ctx.Check(Markers(unit).Count == 0, "no chance on hit: no On-Hit Effects icon", Row(unit));
        unit.AddInfusion(cure);
        unit.AddInfusion(cure);
        yield return Frames();
        ctx.Check(Markers(unit).Count == 1, "two stored Cures: one On-Hit Effects icon", Row(unit));
        unit.ClearInfusion();
        yield return Frames();
        ctx.Check(Markers(unit).Count == 0, "clearing the stored spells takes the icon down", Row(unit));

        // The rest runs against the full content: a Filthy Dagger, Drain and Poison granted
        // for the battle and two stored Cures, so a strike sets off Drain x2, Poison, Cure x2.
        member.Mainhand = "weapon:filthy_dagger";
        unit.AddBattleChanceOnHitAction("drain");
        unit.AddBattleChanceOnHitAction("poison");
        unit.AddInfusion(cure);
        unit.AddInfusion(cure);
        yield return Frames();
        // A missing view gives an empty list, so the checks below fail instead of throwing.
        var targets = BattleStage.ViewFor(unit)?.GetActiveEffectIconHoverTargets() ?? new List<BattleEffectIconHoverTarget>();
        var markers = Markers(unit);
        ctx.Check(markers.Count == 1, "gear, battle grants and stored spells share one icon", Row(unit));
        ctx.Check(targets.Count > 0 && targets[0].Status?.Header.Id == MarkerId, "the icon leads the row", Row(unit));
        // Compared by reference: the row's icon must be this exact marker object, not just one
        // with the same id.
        var marker = unit.OnHitEffectsMarker;
        if (!ctx.Check(marker != null && markers.Count == 1 && markers[0].Status == marker,
            "the icon shows the unit's marker"))
            yield break;
        ctx.Check(marker.Header.Json.category == "generic", "the marker is generic (yellow)",
            marker.Header.Json.category);
        ctx.Check(SigilIconLibrary.GetStatusIcon(MarkerId) != null, "the marker has an icon");
        ctx.Check(!unit.member.HasStatus(MarkerId) && unit.member.AllStatuses.Values.All(s => s.Header.Id != MarkerId),
            "the marker is display only: never in the member's statuses");

        // The tooltip: the chance over every copy and each stored spell counted,
        // so the player never sums it up.
        int chance = Mathf.RoundToInt(unit.GetFinalStat("chanceonhit"));
        string expected = $"Chance on Hit: {chance}%. Each rolls separately on a hit: " +
            $"{ActionName("cure")} x2, {ActionName("drain")} x2, {ActionName("poison")}.";
        // Rich-text tags are removed before comparing, so only the visible words are checked
        // against the expected text.
        string tooltip = StripTags(LuaJsonOverrides.GetDescription<StatusJson>(marker.Header, new StatusLua(marker)));
        ctx.Check(tooltip == expected, "the tooltip gives Chance on Hit and every effect, copies counted",
            $"got \"{tooltip}\", expected \"{expected}\"");
        // The message is read before unhovering, because unhovering may clear the info box.
        markers[0].OnHovered();
        string actual = StripTags(InfoBoxController.Instance?.CurrentMessage);
        yield return ctx.Screenshot("on_hit_icon_hovered");
        markers[0].OnUnhovered();
        ctx.Check(actual == expected, "hovering the icon shows that tooltip", actual ?? "(no message)");

        var inspect = BattleInspectMenu.GetOrFindInstance();
        if (ctx.Check(inspect != null, "the inspect menu exists"))
        {
            inspect.ShowForUnit(unit);
            bool listed = inspect.GetComponentsInChildren<StatusesPanel>(true)
                .SelectMany(p => p.GetComponentsInChildren<TMP_Text>(true))
                .Any(t => t.text == marker.Header.Json.displayName);
            inspect.HideInstant();
            ctx.Check(listed, "the inspect panel lists On-Hit Effects");
        }

        // The procs go through Attack's hit context, so a guaranteed chance and accuracy
        // make the assertion exact: 100% Chance on Hit sets off Drain x2, Poison and Cure x2.
        unit.AddBattleModifier("chanceonhit", 100f, StatModifierType.Flat, "harness_chanceonhit");
        // Accuracy is raised so the Attack cannot miss; a miss would set off nothing.
        unit.AddBattleModifier("physicalaccuracy", 1000f, StatModifierType.Flat, "harness_accuracy");
        var foe = foes.First(g => g.IsAlive());
        // Log entries from before this index are skipped, so only this Attack's procs are counted.
        int before = BattleLog.Entries.Count;
        var attack = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction("attack"), unit);
        attack.IsImmediate = true;
        attack.SetTargets(new[] { foe });
        yield return Run(ctx, bc, Execute(bc, attack), $"{unit.UnitName} attacks {foe.UnitName}");
        if (!ctx.Passed) yield break;

        var procs = BattleLog.Entries.Skip(before)
            .Where(e => e.Kind == BattleLog.Kind.Action && e.Text.Contains("(proc)"))
            .Select(e => e.Text).ToList();
        // Each count is a substring match on the display name, so it counts every proc line that
        // mentions that action.
        ctx.Check(Count(procs, "drain") == 2 && Count(procs, "poison") == 1 && Count(procs, "cure") == 2,
            "100% Chance on Hit: Drain x2, Poison and Cure x2 each proc on one Attack",
            $"drain {Count(procs, "drain")}, poison {Count(procs, "poison")}, cure {Count(procs, "cure")}: {string.Join(" | ", procs)}");

        // Kick (physical) casts the stored spells on every hit: both goblins, Cure twice each.
        var targets2 = foes.Where(g => g.IsAlive()).Take(2).ToList();
        int kick = CastLocal(bc, unit, "kick", targets2);
        yield return ctx.WaitUntil(() => castDone, 60f, $"{unit.UnitName} kicks");
        if (!ctx.Passed) yield break;
        // Kick hits two goblins and carries two stored Cures, so 2 × 2 = 4 Cure procs are
        // expected.
        int curesAtKick = CureProcsSince(kick);
        ctx.Check(curesAtKick == 2 * targets2.Count,
            "Kick, a physical Skill, casts both stored Cures on every goblin it hits",
            $"{curesAtKick} Cure procs over {targets2.Count} goblins");

        // A magic Skill casts neither on-hit effect.
        int fire = CastLocal(bc, unit, "fireball", new List<BattleUnit> { targets2[0] });
        yield return ctx.WaitUntil(() => castDone, 30f, $"{unit.UnitName} casts Fireball");
        if (!ctx.Passed) yield break;
        // Fireball targets a single goblin, and being magic it must log no Cure procs at all.
        ctx.Check(CureProcsSince(fire) == 0, "Fireball (magic) casts no stored spell", $"{CureProcsSince(fire)} Cure procs");

        // Split Shot: the arrows ride the same hit context as the Attack, so their hit sets off
        // the on-hit effects once, like a copy of the weapon would -- the length guard makes an
        // endless split impossible, so the swing finishes.
        var snapshot = foes.Where(g => g.IsAlive()).ToList();
        member.LearnPassive("split_shot");
        int before2 = BattleLog.Entries.Count;
        // Split Shot adds one arrow hit to the Attack's own, so the expected shape is for two
        // hits: "cure 4, drain 4, poison 2".
        yield return Run(ctx, bc, Attack(bc, unit, "attack", snapshot[0]), $"an Attack with Split Shot finishes (no endless splitting)", 60f);
        ctx.Log("Split Shot log:\n" + LogSince(before2));
        if (!ctx.Passed) yield break;
        ctx.Check(CuresAndSpells(before2) == AllowedCurSpellsForHits(2), "Split Shot: its arrow sets off the on-hit effects too, once (the Attack's and the arrow's)",
            $"{CuresAndSpells(before2)}, want {AllowedCurSpellsForHits(2)}");
        // Each passive is switched off after its check, so the next count holds only that check's
        // mechanic, not an extra Split Shot arrow or Sweep cut.
        member.AllKnownPassives["split_shot"].isActive = false;

        // Sweep: each side cut lands, so the effects set off once per cut.
        var splash = snapshot.Where(g => g.IsAlive()).OrderByDescending(g => SplashCount(snapshot, g)).First();
        // Side cuts are living foes in the same row, one column left or right of the target. A
        // target with two such neighbours gives 1 + 2 = 3 hits. The target with the most
        // neighbours is chosen so that cuts > 0 whenever any target has a neighbour.
        int cuts = SplashCount(snapshot, splash);
        member.LearnPassive("sweep");
        int before3 = BattleLog.Entries.Count;
        yield return Run(ctx, bc, Attack(bc, unit, "attack", splash), "an Attack with Sweep finishes", 60f);
        ctx.Log("Sweep log:\n" + LogSince(before3));
        if (!ctx.Passed) yield break;
        ctx.Check(cuts > 0 && CuresAndSpells(before3) == AllowedCurSpellsForHits(1 + cuts),
            $"Sweep: each of its {cuts} side cuts sets off the on-hit effects too",
            $"{CuresAndSpells(before3)}, want {AllowedCurSpellsForHits(1 + cuts)}");
        member.AllKnownPassives["sweep"].isActive = false;

        // Counter: the hunter's swing is countered, and the counter swing is found by its
        // log line starting with the unit's name (the original swing sets off nothing: the
        // hunter has no on-hit effects to fire).
        var hunter = snapshot[1];
        member.LearnPassive("counter");
        // The hunter's swing must land for Counter to answer it, so its accuracy is raised the
        // same way as the unit's.
        hunter.AddBattleModifier("physicalaccuracy", 1000f, StatModifierType.Flat, "harness_accuracy");
        // The unit is healed to full first, so the hunter's hit cannot knock it out before it
        // counters.
        unit.CurrHP = unit.MaxHP;
        int before4 = BattleLog.Entries.Count;
        yield return Run(ctx, bc, Attack(bc, hunter, "attack", unit), $"{hunter.UnitName} attacks and is countered", 60f);
        ctx.Log("Counter log:\n" + LogSince(before4));
        if (!ctx.Passed) yield break;
        // Strip does not accept null; it is only used on names and log text that are expected to
        // be present.
        string unitName = Strip(BattleLog.Name(unit));
        // The trailing space stops a longer name that starts with the unit's name from matching.
        bool counterLogged = BattleLog.Entries.Skip(before4).Any(e => e.Kind == BattleLog.Kind.Action
            && Strip(e.Text).StartsWith(unitName + " ") && e.Text.Contains(ActionName("attack")));
        ctx.Check(counterLogged && CuresAndSpells(before4) == AllowedCurSpellsForHits(1), "Counter: the counter swing sets off the on-hit effects",
            $"countered {counterLogged}; {CuresAndSpells(before4)}, want {AllowedCurSpellsForHits(1)}");
        member.AllKnownPassives["counter"].isActive = false;

        // Undying Rage: the extra bounding swing sets off every on-hit effect.
        int before5 = BattleLog.Entries.Count;
        yield return Run(ctx, bc, Attack(bc, unit, "undying_strike", snapshot[0]), "Undying Rage's extra swing finishes", 60f);
        ctx.Log("Undying Rage log:\n" + LogSince(before5));
        if (!ctx.Passed) yield break;
        ctx.Check(CuresAndSpells(before5) == AllowedCurSpellsForHits(1), "Undying Rage: its extra swing sets off every on-hit effect",
            $"{CuresAndSpells(before5)}, want {AllowedCurSpellsForHits(1)}");

        // A plain physical move sets off stored spells and chance-on-hit alike,
        // and a magic move still sets off none.
        int before6 = BattleLog.Entries.Count;
        yield return Run(ctx, bc,
            Attack(bc, unit, "porcupine_attack", snapshot[0]), "a plain physical move finishes", 60f);
        if (!ctx.Passed) yield break;
        // porcupine_attack is the plain physical case; like Attack, it must give the full one-hit
        // shape.
        ctx.Check(CuresAndSpells(before6) == AllowedCurSpellsForHits(1), "a physical hit without the flag sets off stored spells and chance-on-hit alike",
            $"{CuresAndSpells(before6)}, want {AllowedCurSpellsForHits(1)}");

        int before7 = BattleLog.Entries.Count;
        yield return Run(ctx, bc, Attack(bc, unit, "fireball", snapshot[0]), "a Fireball finishes", 60f);
        if (!ctx.Passed) yield break;
        // A magic hit must give the zero-hit shape: "cure 0, drain 0, poison 0".
        ctx.Check(CuresAndSpells(before7) == AllowedCurSpellsForHits(0), "a magic hit sets off neither kind",
            $"{CuresAndSpells(before7)}, want {AllowedCurSpellsForHits(0)}");
    }

    /// <summary>
    /// This is a substring match on the display name; if the action is missing from the database,
    /// the raw id is used instead.
    /// </summary>
    static int Count(List<string> texts, string actionId) =>
        texts.Count(t => t.Contains(ActionName(actionId)));

    // Fires the action through the battle's own cast sequence and says when it has finished.
    static IEnumerator Cast(ActionInstance inst)
    {
        var bc = BattleController.Instance;
        yield return bc.PrechargeAction(inst);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(inst, null);
        yield return LuaHookDispatcher.Run("onActionExecuted", new object[] { inst });
        castDone = true;
    }

    // Fires a prepared action through the battle's own cast sequence.
    static IEnumerator Execute(BattleController bc, ActionInstance inst)
    {
        yield return bc.PrechargeAction(inst);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(inst, null);
        yield return LuaHookDispatcher.Run("onActionExecuted", new object[] { inst });
    }

    // Starts the unit's action at the given targets through Cast; returns the log
    // index the action starts at.
    static int CastLocal(BattleController bc, BattleUnit unit, string actionId, List<BattleUnit> targets)
    {
        int before = BattleLog.Entries.Count;
        var inst = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), unit);
        inst.IsImmediate = true;
        inst.SetTargets(targets);
        // Cast only sets this flag when it finishes, so it has to be reset before the coroutine
        // starts; otherwise the caller's WaitUntil would see the previous cast's true and return
        // at once.
        castDone = false;
        // This is not awaited here: the caller waits on castDone, and the returned index marks
        // where this action's log entries begin.
        bc.StartCoroutine(Cast(inst));
        return before;
    }

    // A local attack from one battler at one target, awaited to the end of its sequence.
    static IEnumerator Attack(BattleController bc, BattleUnit by, string actionId, BattleUnit at)
    {
        var attack = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), by);
        attack.IsImmediate = true;
        attack.SetTargets(new[] { at });
        yield return bc.PrechargeAction(attack);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(attack, null);
        yield return LuaHookDispatcher.Run("onActionExecuted", new object[] { attack });
    }

    static int CureProcsSince(int index) => BattleLog.Entries.Skip(index)
        .Count(e => e.Kind == BattleLog.Kind.Action && e.Text.Contains("(proc)")
            && e.Text.Contains(ActionName("cure")));

    /// <summary>
    /// Only living foes count; the centre target itself is excluded.
    /// </summary>
    static int SplashCount(List<BattleUnit> foes, BattleUnit targetInCenter) =>
        foes.Where(o => o != targetInCenter && o.IsAlive()
            && o.Position.Row == targetInCenter.Position.Row
            && Math.Abs(o.Position.Column - targetInCenter.Position.Column) == 1).Count();

    // The numbers of Cure, Drain and Poison procs the log has reported since an index, as a
    // checkable shape ("cure 4, drain 4, poison 2").
    static string CuresAndSpells(int from)
    {
        // Only Action entries marked "(proc)" are counted. An action's own cast line is left out,
        // so a plain Cure cast would not count.
        var procs = BattleLog.Entries.Skip(from)
            .Where(e => e.Kind == BattleLog.Kind.Action && e.Text.Contains("(proc)"))
            .Select(e => e.Text).ToList();
        return $"cure {procs.Count(t => t.Contains(ActionName("cure")))}, drain {procs.Count(t => t.Contains(ActionName("drain")))}, " +
            $"poison {procs.Count(t => t.Contains(ActionName("poison")))}";
    }

    // The numbers a hit with the config above sets off, as CuresAndSpells reports them.
    static string AllowedCurSpellsForHits(int hits) => $"cure {2 * hits}, drain {2 * hits}, poison {hits}";

    static string ActionName(string actionId) =>
        GameDatabase.Instance.GetAction(actionId)?.Json.displayName ?? actionId;

    /// <summary>
    /// Unlike Strip, this passes null through, because InfoBoxController may have no current
    /// message.
    /// </summary>
    static string StripTags(string text) => text == null ? null : Regex.Replace(text, "<.*?>", string.Empty);

    static string Strip(string text) => Regex.Replace(text, "<.*?>", string.Empty);

    static string LogSince(int from) => string.Join("\n",
        BattleLog.Entries.Skip(from).Select(e => Regex.Replace(e.Text, "<.*?>", string.Empty)));

    static List<BattleEffectIconHoverTarget> Markers(BattleUnit unit) =>
        (BattleStage.ViewFor(unit)?.GetActiveEffectIconHoverTargets() ?? new List<BattleEffectIconHoverTarget>())
            .Where(t => t.Status?.Header.Id == MarkerId).ToList();

    /// <summary>
    /// Lists every icon id in the unit's row, with "?" where a hover target has no status. It is
    /// only used as diagnostic detail for failed checks.
    /// </summary>
    static string Row(BattleUnit unit) => string.Join(", ",
        (BattleStage.ViewFor(unit)?.GetActiveEffectIconHoverTargets() ?? new List<BattleEffectIconHoverTarget>())
            .Select(t => t.Status?.Header.Id ?? "?"));

    static IEnumerator Frames()
    {
        // Two frames give the effect icon row time to rebuild after the unit's content changes.
        // The icon checks read the row only after this.
        yield return null;
        yield return null;
    }

    // Runs a sequence on its own coroutine and waits for it; a stuck sequence fails its
    // check instead of stalling the run.
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        bool done = false;
        // Started on the battle controller so the routine runs on its own, and the timeout in
        // WaitUntil still fires if it never finishes. The default is 10 seconds; multi-hit
        // sequences pass 60.
        bc.StartCoroutine(Done(routine, () => done = true));
        yield return ctx.WaitUntil(() => done, seconds, name);
    }

    static IEnumerator Done(IEnumerator routine, Action then)
    {
        // Yielding an IEnumerator inside a coroutine runs it to its end before this continues, so
        // then() runs only after the whole sequence is done.
        yield return routine;
        then();
    }
}
