/*
 * A play-mode test scenario that starts a seeded run and first checks the action database: each
 * opened ability must have targeting Any with the listed start side, and each kept ability must
 * keep its listed rule. It then gives the party the abilities under test, enters the first battle
 * and makes the foes near unkillable and stunned. With that set up, it checks the ability
 * descriptions and hover validity, then drives Reflect onto a foe and Bleed onto a party member
 * through the target selector. Run, DefUntil and Def move the battle forward, and after each step
 * that can fail, Broke stops the scenario at the first failed check.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Abilities that may aim at anyone: the cursor opens on the side the ability names, and Reflect and
/// Bleed work when cast across sides.
/// </summary>
public static class HarnessOpenTargeting
{
    /// <summary>
    /// Passed to StartNewRun so every run of this scenario starts from the same seed.
    /// </summary>
    const string Seed = "harness-seed-1";
    /// <summary>
    /// Each pair is an action id and the defaultTargeting it must have; every one must also have
    /// targeting Any. The list is used again later for the hover checks.
    /// </summary>
    static readonly (string, string)[] Opened =
    {
        ("reflect_ward", "Ally"), ("stone_guard", "Ally"), ("spirit_walk", "Ally"), ("bless", "Ally"),
        ("bleed", "Enemy"), ("witch_doom", "Enemy"), ("haymaker", "Enemy"), ("chi_strike", "Enemy"),
        ("blindside", "Enemy"), ("hundred_needles", "Enemy"), ("wyvern_stab", "Enemy"), ("jump", "Enemy"),
    };

    /// <summary>
    /// Abilities whose targeting stays as it was.
    /// </summary>
    static readonly (string, string)[] Kept =
    {
        ("steal", "Enemy"), ("super_jump", "Enemy"), ("charge", "Enemy"),
        ("reraise", "Ally"), ("revive", "AllyIncludingDead"), ("panic", "AllyIncludingDead"),
        ("mantra", "Ally"), ("consume", "AllyOther"), ("lifeward", "AllyOther"), ("rescue", "AllyOther"),
    };

    /// <summary>
    /// Each awaited step records a check in ctx, and Broke ends the coroutine as soon as the latest
    /// check has failed.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (Broke(ctx)) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var db = GameDatabase.Instance;
        foreach (var (id, side) in Opened)
        {
            var a = db.GetAction(id);
            // The failure detail shows the actual targeting and start side, with "-" when
            // defaultTargeting is null.
            ctx.Check(a != null && a.Json.targeting == "Any" && a.Json.defaultTargeting == side,
                id + " aims at anyone, the cursor starting on the " + (side == "Ally" ? "party" : "foes"),
                a == null ? "missing" : a.Json.targeting + ", starts " + (a.Json.defaultTargeting ?? "-"));
        }
        foreach (var (id, why) in Kept)
        {
            var a = db.GetAction(id);
            // The null-conditional means a missing action fails with "missing" instead of
            // throwing.
            ctx.Check(a?.Json.targeting == why, id + " stays " + why, a?.Json.targeting ?? "missing");
        }

        // a live battle to stand in. --
        var expedition = ExpeditionState.Instance;
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        foreach (var member in expedition.party.PartyMembers)
        {
            // Every member learns these, so the later selections and descriptions have the
            // abilities to work with.
            foreach (var id in new[] { "reflect_ward", "bleed", "fireball", "hundred_needles" })
                member.LearnActive(id);
            // Sets base Heart to 10, which the Bleed duration check reads back later through
            // GetFinalStat.
            member.SetBaseStat("heart", 10);
            // HP is refilled from the final maxhp because the stat change can raise it.
            member.CurrHP = member.GetFinalStat("maxhp");
        }
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (Broke(ctx)) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (Broke(ctx)) yield break;
        var bc = BattleController.Instance;
        // The party is snapshotted once, and every later lookup of party members uses this list.
        var party = bc.playerUnits.Cast<BattleUnit>().ToList();

        // the foes are made hard to kill and stunned, so the battle lasts and stays on the party's turns. --
        foreach (var e in bc.enemyUnits.Cast<BattleEnemy>().Where(e => e.IsAlive()).ToList())
        {
            // A flat 100000 max HP, with CurrHP raised to match, keeps the foes alive through
            // every hit in the scenario.
            e.AddBattleModifier("maxhp", 100000, StatModifierType.Flat, "harness");
            e.CurrHP = e.MaxHP;
            // 99 turns keeps the stun running for the whole scenario.
            var stun = new StatusInstance(db.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            // Going through Run makes each stun finish applying before the next foe is handled.
            yield return Run(ctx, bc, e.member.BattleApplyStatus(stun, e, bc.currentUnit, true),
                e.UnitName + " is stunned");
            if (Broke(ctx)) yield break;
        }
        foreach (var unit in party)
        {
            // Extra MP, refilled at once, so no ability cost can block a cast.
            unit.AddBattleModifier("maxmp", 200, StatModifierType.Flat, "harness");
            unit.CurrMP = unit.GetFinalStat("maxmp");
        }

        // --- the descriptions --- //
        var reader = party.First(u => u.IsAlive());
        // Plain strips rich-text tags so the substring checks see only the visible words.
        var c = Plain(reader.GetOrCreateActionInstance("reflect_ward").GetDescription());
        // Annotate returns the keyword entries, and the Definition of the reflect entry is the box
        // text checked below.
        KeywordGlossary.Annotate(c, out var kw);
        var wardBox = kw.FirstOrDefault(k => k.id == "reflect")?.Definition ?? "no Reflect box";
        // Contains is case-sensitive, so only a lower-case "ally" fails this check.
        ctx.Check(!c.Contains("ally") && c.Contains("the target") && wardBox.Contains("its own side's"),
            "Reflect's text names the target, not an ally, and its Reflect box says it works from either side", c + " | box: " + wardBox);
        foreach (var id in new[] { "witch_doom", "hundred_needles" })
            ctx.Check(!Plain(reader.GetOrCreateActionInstance(id).GetDescription()).Contains("foe"),
                id + "'s text doesn't say foe", Plain(reader.GetOrCreateActionInstance(id).GetDescription()));
        foreach (var id in new[] { "stone_guard", "spirit_walk" })
            ctx.Check(!Plain(reader.GetOrCreateActionInstance(id).GetDescription()).Contains("an ally"),
                id + "'s text doesn't say an ally", Plain(reader.GetOrCreateActionInstance(id).GetDescription()));

        var actor = bc.currentUnit;
        // The foe must be both alive and selectable; it also becomes the Reflect holder later.
        var aliveEnemy = bc.enemyUnits.Cast<BattleUnit>().First(e => e.IsAlive() && BattleTargeting.IsSelectable(e));
        // Excludes the acting unit, so the check covers aiming at a different party member; First
        // throws if there is none.
        var aliveAlly = party.First(u => u != actor && u.IsAlive());
        foreach (var (id, _) in Opened)
        {
            // Parses with ignoreCase true, so "Any" maps onto the TargetingRule enum.
            var rule = (TargetingRule)System.Enum.Parse(typeof(TargetingRule), db.GetAction(id).Json.targeting, true);
            ctx.Check(BattleTargeting.IsValidHoverTarget(aliveEnemy, rule, actor) && BattleTargeting.IsValidHoverTarget(aliveAlly, rule, actor),
                id + " can aim at a foe and at a party member",
                rule + ": " + aliveEnemy.UnitName + ", " + aliveAlly.UnitName);
        }

        // 1. a defence opens on your own side, and is cast on a foe. --
        var reflectReader = bc.currentUnit;
        // MP is refilled so Reflect's cost cannot stop the selection.
        reflectReader.CurrMP = reflectReader.MaxMP;
        var holder = aliveEnemy;
        bc.BeginActionSelection("reflect_ward");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Reflect asks for a target");
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.CurrentHoveredUnit != null, 3f,
            "Reflect's cursor rests on a unit", false);
        // A short pause before reading the hovered unit, so the check sees where the cursor rests
        // once it has been placed.
        yield return ctx.Wait(0.2f);
        var opener = bc.targetSelectorUI.CurrentHoveredUnit;
        ctx.Check(opener != null && !opener.IsEnemy, "Reflect's cursor starts on the party", opener?.UnitName ?? "nothing");
        // Confirms the foe directly, no matter where the cursor started.
        bc.targetSelectorUI.ConfirmSelection(holder);
        yield return ctx.WaitUntil(() => !bc.targetSelectorUI.IsSelecting, 3f,
            "Reflect takes a foe as its target", true);
        if (Broke(ctx)) yield break;
        // The status shows up only once the action resolves, so turns are ended with DEF until it
        // appears.
        yield return HarnessOpenTargeting.DefUntil(ctx, bc, () => Find(holder, "reflect") != null, 30f, "Reflect lands on the foe");
        if (Broke(ctx)) yield break;
        // Accepts 2 as well as 3, which allows the duration to have ticked down once before this
        // check runs.
        ctx.Check(Find(holder, "reflect")?.RemainingTurns is 2 or 3,
            "...for 3 turns", Describe(Find(holder, "reflect")));
        yield return ctx.Screenshot("reflect_on_foe");

        // 2. spells aimed at the reflecting foe bounce onto the party. --
        var target = bc.enemyUnits.Cast<BattleUnit>().FirstOrDefault(e => e != holder && e.IsAlive() && !e.IsRemovedFromBattle) ?? holder;
        // The second case uses another living foe, or the holder itself if none is left.
        foreach (var (who, id, what) in new[] { (aliveAlly, "fireball", "a party member's Fireball"), (target, "cure", "its own side's Cure") })
        {
            // A temporary ability built outside the UI; RunModifyTargets then gets to redirect it,
            // and the check reads act.targets expecting exactly one non-enemy unit.
            var act = ActionInstance.FromTemporaryAbility(db.GetAction(id), who);
            act.SetTargets(new List<BattleUnit> { holder });          // the reflecting foe, as if aimed at it
            var chosen = new List<BattleUnitLua>();
            yield return Run(ctx, bc, LuaStatusHooks.RunModifyTargets(who, new List<BattleUnitLua> { BattleUnitLua.For(holder) }, act, chosen),
                who.UnitName + " aims " + id + " at the reflecting foe");
            var landed = act.targets.ToList();
            ctx.Check(landed.Count == 1 && !landed[0].IsEnemy,
                "Reflect on a foe: " + what + " bounces onto the party",
                string.Join(", ", landed.Select(u => u.UnitName)));
        }
        // Waits for control to come back to the party before Bleed's selection starts.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (Broke(ctx)) yield break;

        // 3. Bleed opens on the foes, is cast on a party member, and lasts 2x the caster's Heart. --
        var bleedActor = bc.currentUnit;
        bleedActor.CurrMP = bleedActor.MaxMP;
        // The target is a party member other than the caster.
        var bleeder = party.First(u => u != bleedActor && u.IsAlive());
        bc.BeginActionSelection("bleed");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Bleed asks for a target");
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.CurrentHoveredUnit != null, 3f,
            "Bleed's cursor rests on a unit", false);
        yield return ctx.Wait(0.2f);
        var opener2 = bc.targetSelectorUI.CurrentHoveredUnit;
        ctx.Check(opener2 != null && opener2.IsEnemy, "Bleed's cursor starts on the foes", opener2?.UnitName ?? "nothing");
        bc.targetSelectorUI.ConfirmSelection(bleeder);                // the cursor opens on a foe; take a member
        yield return ctx.WaitUntil(() => !bc.targetSelectorUI.IsSelecting, 3f,
            "Bleed takes a party member as its target", true);
        if (Broke(ctx)) yield break;
        yield return HarnessOpenTargeting.DefUntil(ctx, bc, () => Find(bleeder, "bleed") != null, 30f, "Bleed lands on " + bleeder.UnitName);
        if (Broke(ctx)) yield break;
        // Falls back to 0 when no Bleed is found, which fails the check.
        var bleedGot = Find(bleeder, "bleed")?.RemainingTurns ?? 0;
        // The floored final Heart; with Heart 10, Bleed must show 20.
        var heart = Mathf.FloorToInt(bleedActor.GetFinalStat("heart"));
        ctx.Check(bleedGot == heart * 2, $"...at 2x the caster's Heart ({heart * 2})", Describe(Find(bleeder, "bleed")));
        yield return ctx.Screenshot("bleed_on_ally");

        var taker = party.First(u => u != bleeder && u.IsAlive());
        // 1000 extra max HP keeps the member alive through the hit, and zeroing the barrier makes
        // the hit's damage reach HP.
        bleeder.AddBattleModifier("maxhp", 1000, StatModifierType.Flat, "harness");
        bleeder.CurrHP = bleeder.MaxHP;
        bleeder.barrier = 0;
        var hpBefore = bleeder.CurrHP;
        // A real action, not TakeDamage: one hit means one copy of Bleed breaks, and that is what we're counting.
        var hit = ActionInstance.FromTemporaryAbility(db.GetAction("hundred_needles"), taker);
        hit.SetTargets(new List<BattleUnit> { bleeder });
        yield return Run(ctx, bc, LuaActionExecutor.Instance.ExecuteActionCoroutine(hit, null),
            taker.UnitName + "'s Hundred Needles at " + bleeder.UnitName);
        yield return ctx.Wait(0.3f);
        // With bleedGot 20, the member must lose 120 HP (within 0.5) and Bleed must drop to 19.
        var lost = hpBefore - bleeder.CurrHP;
        var copies = Find(bleeder, "bleed")?.RemainingTurns ?? 0;
        ctx.Check(Mathf.Abs(lost - (100 + bleedGot)) < 0.5f && copies == bleedGot - 1,
            "Bleed on a party member: a 100-damage hit costs it 100 plus its Bleed, and one stack", $"lost {lost} (want {100 + bleedGot}), Bleed {bleedGot} -> {copies}");
    }

    /// <summary>
    /// Runs a routine on the battle controller and waits up to ten seconds for it to finish.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        // The local function Pump captures this flag and sets it once the routine has finished.
        var done = false;
        // The routine runs on the battle controller; if it is still running after 10 seconds,
        // WaitUntil records a failed step named by name.
        bc.StartCoroutine(Pump());
        yield return ctx.WaitUntil(() => done, 10f, name);

        IEnumerator Pump()
        {
            yield return routine;
            done = true;
        }
    }

    /// <summary>
    /// True only when at least one step exists and the latest one failed; an empty step list counts
    /// as not broken.
    /// </summary>
    static bool Broke(HarnessContext ctx) => ctx.Steps.Count > 0 && !ctx.Steps[ctx.Steps.Count - 1].passed;
    /// <summary>
    /// The lazy pattern removes each &lt;...&gt; tag on its own, and null text becomes empty.
    /// </summary>
    static string Plain(string text) => Regex.Replace(text ?? string.Empty, @"<.*?>", string.Empty);

    /// <summary>
    /// Skips expiring statuses and returns the first active one whose id matches, or null.
    /// </summary>
    static StatusInstance Find(BattleUnit unit, string id)
        => unit.member.GetAllActiveStatuses().FirstOrDefault(s => !s.IsExpiring && s.Header.Json.id == id);

    /// <summary>
    /// A null RemainingTurns is shown as "battle".
    /// </summary>
    static string Describe(StatusInstance s) => s == null ? "(none)" : $"{s.Header.Json.id} by {s.Applier?.UnitName} ({s.RemainingTurns?.ToString() ?? "battle"})";

    /// <summary>
    /// Ends the turn with DEF, confirming a target if the command asks for one.
    /// </summary>
    static IEnumerator Def(HarnessContext ctx, BattleController bc)
    {
        yield return ctx.Wait(0.3f);
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
        if (Broke(ctx)) yield break;
        // Waits until the player's turn has passed or a target selector has opened; in the second
        // case Confirm is pressed.
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn");
        if (bc.IsTargetSelecting)
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
    }

    /// <summary>
    /// Keeps ending the party's turns with DEF until the condition holds, the battle ends or time runs out.
    /// </summary>
    static IEnumerator DefUntil(HarnessContext ctx, BattleController bc, System.Func<bool> done, float seconds, string name)
    {
        // Uses realtimeSinceStartup, so the deadline runs on real time and not on game time.
        var deadline = Time.realtimeSinceStartup + seconds;
        while (!done() && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.2f);
                // Checks again after the pause so no extra turn is spent once the condition
                // already holds.
                if (done()) break;
                yield return Def(ctx, bc);
                if (Broke(ctx)) yield break;
            }
            else yield return null;
        }
        // Records the outcome of the loop; the detail tells whether it stopped because the battle
        // had ended.
        ctx.Check(done(), name, $"battle over {HarnessFlows.BattleOver()}");
    }
}
