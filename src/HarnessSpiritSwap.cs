/*
 * Runs two timed coroutine scenarios that test the Spirit Swap action in live battles and record
 * each result as a check on ctx. Scenario builds a stripped party and enters the lich formation.
 * It stuns every enemy, then casts the action directly through Exec and later through the real
 * target cursor, checking HP, barriers, log text, hover validity and re-aiming when targets die.
 * Wards runs two formations in turn and checks what the action's canTarget rule accepts there.
 * Both rely on the shared helpers: CleanParty and Refill prepare the party, Run bounds any
 * coroutine with a timeout, Broke reads whether the latest check failed, and DefUntil spends
 * player turns on DEF until a condition holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Spirit Swap: the caster and its target trade HP, each kept to its own cap.
public static class HarnessSpiritSwap
{
    /// <summary>
    /// Passed to StartNewRun in both scenarios, so each begins from the same seeded run.
    /// </summary>
    const string Seed = "harness-seed-1";
    /// <summary>
    /// Used both as the formation to enter and as the EnemyID that identifies the Lich among the
    /// enemy units.
    /// </summary>
    const string Formation = "lich";
    const string Id = "spirit_swap";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        var options = MasterSettings.Instance.gameplayOptions;
        // Set on the shared settings instance before any battle starts; nothing here turns it back
        // off.
        options.instantEnemyTurns = true;

        // ---- it's in the Conjurer's kit ------------------------------------
        var db = GameDatabase.Instance;
        var header = db.GetAction(Id);
        // The null-conditional lets a missing action fail this check instead of throwing, and the
        // yield break keeps the unconditional header uses below from running on null.
        if (!ctx.Check(header?.Table != null, "Spirit Swap loads with its script", null)) yield break;
        ctx.Check(header.Type == ActionType.Spell && header.Json.targeting == "Other" && header.Json.cooldown == 3,
            "Spirit Swap is a Spell at anyone but its caster, cooldown 3",
            $"{header.Type}, {header.Json.targeting}, cooldown {header.Json.cooldown}");
        ctx.Check(header.OnCanTarget != null && header.OnCanTarget.Type == MoonSharp.Interpreter.DataType.Function,
            "it has a canTarget hook", null);
        var conjurer = db.Get<JobJson>("conjurer");
        ctx.Check(conjurer != null && conjurer.actives.Contains(Id), "it's on the Conjurer's list", null);
        // The three checks above don't stop the scenario on their own; this stops it before any
        // party or battle setup if ctx.Passed has turned false.
        if (!ctx.Passed) yield break;

        // Every member gets heart 30 first, then the second member is lowered to 10 so its max HP
        // is below the caster's, which is checked further down.
        var roster = CleanParty(30);
        // One member with less HP than the caster, so there's someone to trade with.
        roster[1].SetBaseStat("heart", 10f);
        // Refill has to follow the stat change, since it copies the final max HP and MP into
        // current values.
        Refill(roster);

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        // Maps each roster member to its battle unit in roster order, so party[0] is the member
        // CleanParty taught Spirit Swap; First throws if a member has no unit.
        var party = roster.Select(m => bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m)).ToList();
        var sw = party[0];     // the caster
        var low = party[1];    // an ally with less HP than that
        var lich = bc.enemyUnits.FirstOrDefault(e => e.enemyMember?.EnemyID == Formation);
        var skeletons = bc.enemyUnits.Where(e => e.IsAlive() && e.enemyMember?.EnemyID == "skeleton").Cast<BattleUnit>().ToList();
        // Exactly five living Skeletons are required because later sections use skeletons[0] to
        // [2] individually and then kill all that remain.
        if (!ctx.Check(lich != null && skeletons.Count == 5, "the Lich and five Skeletons",
                string.Join(",", bc.enemyUnits.Select(e => e.enemyMember?.EnemyID)))) yield break;
        ctx.Check(lich.enemyMember.enemyHeader.HasTag("boss"), "the Lich is a boss", null);

        // Every enemy at full HP, without barrier, and stunned.
        foreach (var e in bc.enemyUnits.Where(e => e.IsAlive()).Cast<BattleUnit>().ToList())
        {
            // Full HP and zero barrier make the HP numbers below exact; each enemy also gets a
            // 99-turn stun from Stun, and Broke stops the loop if applying it times out.
            e.CurrHP = e.MaxHP;
            e.barrier = 0f;
            yield return Stun(ctx, bc, e);
            if (Broke(ctx)) yield break;
        }
        ctx.Check(bc.enemyUnits.Where(e => e.IsAlive()).Cast<BattleEnemy>().All(e => e.member.HasStatus("stun_nondiminishing")),
            "every enemy is stunned, the Lich too", null);
        // Party barriers are cleared too, so the only barriers in the first trade are the 25 and
        // 40 set there.
        foreach (var p in party) p.barrier = 0f;
        ctx.Check(low.MaxHP < sw.MaxHP, "the second member has less max HP than the swapper", $"{low.MaxHP} < {sw.MaxHP}");

        // ---- 1. Trading HP for HP, the swapper's 10 becoming the enemy's. --
        var skA = skeletons[0];
        // The Skeleton's new HP is 60% of the smaller of the two max HPs, so the swapper can take
        // it without hitting its own cap; with maxes 50 and 40 that gives floor(24) = 24, and the
        // check requires it to exceed 10 so the trade is visible both ways.
        int enemyNew = IntHP(Mathf.Min(skA.MaxHP, sw.MaxHP) * 0.6f);   // capped by the swapper's own max
        sw.CurrHP = 10f;
        skA.CurrHP = enemyNew;
        // Different barrier values let the check tell an untouched barrier apart from one that was
        // traded.
        sw.barrier = 25f;
        skA.barrier = 40f;
        // The log length is taken before the cast so LogSince reads only the entries this cast
        // adds.
        int logFrom = BattleLog.Entries.Count;
        // Exec builds a fresh temporary action and runs its precharge, hooks and execution
        // directly, without the target cursor.
        yield return Exec(ctx, bc, sw, Id, skA);
        if (Broke(ctx)) yield break;
        ctx.Check(enemyNew > 10 && IntHP(sw.CurrHP) == enemyNew && IntHP(skA.CurrHP) == 10,
            "at 10 HP against a Skeleton, the two trade HP",
            $"{sw.UnitName} {sw.CurrHP} (want {enemyNew}), {skA.UnitName} {skA.CurrHP} (want 10)");
        ctx.Check(IntHP(sw.barrier) == 25 && IntHP(skA.barrier) == 40, "their barriers stay where they were",
            $"{sw.barrier}, {skA.barrier}");
        string log = LogSince(logFrom);
        // Both the unit name and the log text go through Plain, so sprite tags in either don't
        // break the substring match.
        ctx.Check(log.Contains(Plain(BattleLog.Name(sw)) + " recovers") && log.Contains(Plain(BattleLog.Name(skA)) + " loses"),
            "the combat log shows the trade", log.Replace("\n", " | "));

        // ---- 2. Against a much fatter enemy, the swapper stops at its own cap.
        var skB = skeletons[1];
        // A flat +100000 max HP lets the Skeleton hold 50000; the swapper should receive only up
        // to its own max while the Skeleton receives the swapper's 10.
        skB.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
        skB.CurrHP = 50000f;
        sw.CurrHP = 10f;
        yield return Exec(ctx, bc, sw, Id, skB);
        if (Broke(ctx)) yield break;
        ctx.Check(IntHP(sw.CurrHP) == IntHP(sw.MaxHP) && IntHP(skB.CurrHP) == 10,
            "against a Skeleton at 50000, the swapper stops at its own max",
            $"{sw.UnitName} {sw.CurrHP} of {sw.MaxHP}, {skB.UnitName} {skB.CurrHP}");

        // ---- 3. Against an ally with more HP, the ally stops at its own.
        sw.CurrHP = sw.MaxHP;
        // The swapper's full HP exceeds the ally's max, as checked before the trades, so the ally
        // should be capped at its own max while the swapper drops to 5.
        low.CurrHP = 5f;
        yield return Exec(ctx, bc, sw, Id, low);
        if (Broke(ctx)) yield break;
        ctx.Check(IntHP(sw.CurrHP) == 5 && IntHP(low.CurrHP) == IntHP(low.MaxHP),
            "at full HP against an ally at 5, the ally stops at its own max",
            $"{sw.UnitName} {sw.CurrHP}, {low.UnitName} {low.CurrHP} of {low.MaxHP}");

        // ---- 4. The Lich is inert; so is the swapper itself. ---------------
        sw.CurrHP = 10f;
        // The Lich is set to a floored 80% so it is neither full nor at a value where a trade
        // could go unnoticed; lichHP keeps that value for the comparison.
        lich.CurrHP = Mathf.Floor(lich.MaxHP * 0.8f);
        float lichHP = lich.CurrHP;
        yield return Exec(ctx, bc, sw, Id, lich);
        if (Broke(ctx)) yield break;
        ctx.Check(IntHP(sw.CurrHP) == 10 && Mathf.Approximately(lich.CurrHP, lichHP), "aimed at the Lich, it does nothing",
            $"{sw.UnitName} {sw.CurrHP}, Lich {lich.CurrHP} (was {lichHP})");
        // Exec bypasses the cursor's Other rule, so this shows the script itself refuses a
        // self-target.
        yield return Exec(ctx, bc, sw, Id, sw);
        if (Broke(ctx)) yield break;
        ctx.Check(IntHP(sw.CurrHP) == 10, "aimed at the swapper itself, it does nothing", $"{sw.CurrHP}");

        // ---- the keyboard cursor: Skeletons and allies, never the Lich -----
        yield return DefUntil(ctx, bc, () => HarnessFlows.IsPlayerTurn() && bc.currentUnit == sw, 120f,
            "the swapper's turn");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.4f);
        var skC = skeletons[2];
        // These values are swapped by the charged cast later: the description should read 33 for
        // the caster and 15 for the target, and the landed check expects the same.
        sw.CurrHP = 15f;
        skC.CurrHP = 33f;
        yield return Aim(ctx, bc, sw, "Spirit Swap asks for a target");
        if (Broke(ctx)) yield break;
        var action = bc.currentAction;
        // The active action's own targeting rule is passed to every IsValidHoverTarget call below,
        // so the checks use the same rule as the cursor.
        var rule = action.Targeting;
        ctx.Check(action.Id == Id && rule == TargetingRule.Other, "the cursor is up for Spirit Swap", $"{action.Id} {rule}");
        ctx.Check(!bc.IsValidHoverTarget(lich, rule), "the Lich, a boss, isn't a valid target", null);
        ctx.Check(!bc.IsValidHoverTarget(sw, rule), "nor is the swapper", null);
        // Every living Skeleton plus every living ally other than the swapper; the failure detail
        // lists only those the rule rejected.
        var others = skeletons.Where(s => s.IsAlive()).Concat(party.Where(p => p != sw && p.IsAlive())).ToList();
        ctx.Check(others.All(u => bc.IsValidHoverTarget(u, rule)), "every Skeleton and every other ally is",
            string.Join(", ", others.Where(u => !bc.IsValidHoverTarget(u, rule)).Select(u => u.UnitName)));
        // HoverTargets holds view components, so each unit is mapped to its view with ViewFor
        // before checking containment; requiring lichView to be non-null keeps the Lich test from
        // passing on nothing.
        var hovered = BattleView.Instance.CursorNavigator.HoverTargets;
        var lichView = BattleStage.ViewFor(lich) as MonoBehaviour;
        var swView = BattleStage.ViewFor(sw) as MonoBehaviour;
        var skView = BattleStage.ViewFor(skC) as MonoBehaviour;
        ctx.Check(lichView != null && !hovered.Contains(lichView) && !hovered.Contains(swView) && hovered.Contains(skView),
            "the keyboard cursor stops on the Skeletons, never the Lich or the swapper",
            string.Join(", ", hovered.Select(t => t != null ? t.name : "null")));

        // ---- the mouse: never the Lich either -------------------------------
        var liveAt = BattleStage.ScreenPoint(lich, BattleAnchor.Root);
        // Both picks use the same point, offset by 12 on y from the Lich's root anchor: the
        // accept-all pick shows the point lies over the Lich, and the filtered pick shows the Lich
        // is skipped there; with no anchor both are null and the check fails.
        var pickedLich = liveAt.HasValue ? BattleStage.Current.PickUnit(liveAt.Value + new Vector2(0, 12), u => true) : null;
        var pickedAlly = liveAt.HasValue ? BattleStage.Current.PickUnit(liveAt.Value + new Vector2(0, 12), u => bc.IsValidHoverTarget(u, rule)) : null;
        ctx.Check(pickedLich == lich && pickedAlly != lich, "the mouse over the Lich doesn't pick it",
            $"at {liveAt}, under {pickedLich?.UnitName ?? "nobody"}, picked {pickedAlly?.UnitName ?? "nobody"}");
        ctx.Check(bc.targetSelectorUI.CurrentHoveredUnit != lich && bc.targetSelectorUI.CurrentHoveredUnit != sw,
            "the cursor doesn't start on the Lich or the swapper", bc.targetSelectorUI.CurrentHoveredUnit?.UnitName ?? "nobody");

        // ---- the description's line with both HP after the trade -----------
        string onSkeleton = Plain(action.GetDescription(new List<BattleUnit> { skC }));
        // GetDescription receives a one-unit target list, and its text is tag-stripped before
        // matching the HP figures set before aiming.
        ctx.Check(onSkeleton.Contains("You: 33 HP. Target: 15 HP."),
            "the line for a Skeleton names both HP after the trade", onSkeleton);
        string onLich = Plain(action.GetDescription(new List<BattleUnit> { lich }));
        ctx.Check(!onLich.Contains("You:"), "and the Lich gets no such line", onLich);
        yield return ctx.Screenshot("spirit_swap_aim");
        // Confirming the Skeleton should close the selector; the wait below records a failure if
        // it stays open for 3 seconds.
        bc.ConfirmSelectedTarget(skC);
        yield return ctx.WaitUntil(() => !bc.targetSelectorUI.IsSelecting, 3f, "the Skeleton is confirmed");

        // ---- 5. The charge trades HP for HP once, when it lands. ------------
        yield return ctx.WaitUntil(() => sw.PendingCharge != null, 3f, "the swapper charges Spirit Swap");
        if (Broke(ctx)) yield break;
        ctx.Check(sw.PendingCharge.targets.SequenceEqual(new[] { skC }), "...at that Skeleton",
            string.Join(", ", sw.PendingCharge.targets.Select(t => t.UnitName)));
        // DefUntil spends the turns in between on DEF until the charge resolves and PendingCharge
        // clears.
        yield return DefUntil(ctx, bc, () => sw.PendingCharge == null, 120f, "Spirit Swap goes off");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.8f);
        ctx.Check(IntHP(sw.CurrHP) == 33 && IntHP(skC.CurrHP) == 15, "it lands the trade: the swapper 33, the Skeleton 15",
            $"{sw.UnitName} {sw.CurrHP}, {skC.UnitName} {skC.CurrHP}");
        yield return ctx.Screenshot("spirit_swap_landed");

        // ---- 6. The target dies mid-charge: it retargets, or fizzles. -------
        yield return DefUntil(ctx, bc, () => HarnessFlows.IsPlayerTurn() && bc.currentUnit == sw, 120f,
            "the swapper's next turn");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.4f);
        // None of the Skeletons has died yet, so this picks the fifth.
        BattleUnit skD = skeletons.Last(s => s.IsAlive());
        yield return Aim(ctx, bc, sw, "Spirit Swap asks for a target again");
        if (Broke(ctx)) yield break;
        bc.ConfirmSelectedTarget(skD);
        yield return ctx.WaitUntil(() => sw.PendingCharge != null, 3f, "it charges at a Skeleton");
        if (Broke(ctx)) yield break;
        // Snapshots taken before the kills, compared after the charge resolves to show no HP
        // moved.
        float swHP = sw.CurrHP;
        lichHP = lich.CurrHP;

        // every living Skeleton killed off, behind the swapper's back
        var others2 = new[] { skD }.Concat(skeletons.Where(s => s != skD && s.IsAlive())).ToList();
        var reaims = new List<string>();
        foreach (var u in others2)
        {
            u.CurrHP = 0f;
            // KillUnit runs with HP already at zero; the deaths are handled separately below,
            // after the re-aim checks.
            bc.KillUnit(u);
            reaims.Add(Aimed(sw));
        }
        ctx.Check(sw.PendingCharge != null && !reaims.Any(r => r.Contains("Lich")) && reaims.Last() == "nobody",
            "as the Skeletons fall it re-aims at the others, then at nobody: never the Lich",
            $"charging {sw.PendingCharge != null}: {string.Join(" -> ", reaims)}");

        // those deaths resolve, removing them ...
        logFrom = BattleLog.Entries.Count;
        // Each death is then played out through HandleDeathAndContinue in the same order, each
        // bounded by 15 seconds.
        foreach (var u in others2)
        {
            yield return Run(ctx, bc, bc.HandleDeathAndContinue(u), u.UnitName + "'s death plays out", 15f);
            if (Broke(ctx)) yield break;
        }

        // ... and then the Spirit Swap, that had no target, goes off.
        yield return DefUntil(ctx, bc, () => sw.PendingCharge == null, 120f, "the empty Spirit Swap goes off");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.5f);
        ctx.Check(Mathf.Approximately(sw.CurrHP, swHP) && Mathf.Approximately(lich.CurrHP, lichHP),
            "it fizzles: no HP moves", $"{sw.UnitName} {sw.CurrHP} (was {swHP}), Lich {lich.CurrHP} (was {lichHP})");
        // Entries since logFrom cover the death handling and the fizzled cast, so the "has no
        // target" line must appear among them.
        ctx.Check(LogSince(logFrom).Contains("has no target"), "the log says it had no target", LogSince(logFrom).Replace("\n", " | "));

        // ---- aimed at an ally that falls: it re-aims at another ally -------
        yield return DefUntil(ctx, bc, () => HarnessFlows.IsPlayerTurn() && bc.currentUnit == sw, 120f,
            "the swapper's turn once more");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.4f);
        yield return Aim(ctx, bc, sw, "Spirit Swap asks for a target a third time");
        if (Broke(ctx)) yield break;
        bc.ConfirmSelectedTarget(low);
        yield return ctx.WaitUntil(() => sw.PendingCharge != null, 3f, "it charges at an ally");
        if (Broke(ctx)) yield break;
        bool hitSwapper = false;
        reaims.Clear();
        // The chosen ally first, then the other living allies; with a four-member party that makes
        // three kills, which is why three re-aim entries are expected.
        var rest = new[] { low }.Concat(party.Where(p => p != sw && p != low && p.IsAlive())).ToList();
        foreach (var u in rest)
        {
            u.CurrHP = 0f;
            bc.KillUnit(u);
            // Accumulates across all kills, so a single moment where the charge targeted the
            // swapper fails the check; the null-conditionals treat a missing charge or target list
            // as false.
            hitSwapper |= sw.PendingCharge?.targets?.Contains(sw) ?? false;
            reaims.Add(Aimed(sw));
        }
        ctx.Check(sw.PendingCharge != null && !hitSwapper && reaims.Count == 3 && reaims[0] != "nobody" && reaims.Last() == "nobody",
            "aimed at a fallen ally, it re-aims at another ally, then at nobody: never the swapper",
            $"charging {sw.PendingCharge != null}: {string.Join(" -> ", reaims)}");
        foreach (var u in rest)
        {
            yield return Run(ctx, bc, bc.HandleDeathAndContinue(u), u.UnitName + "'s fall plays out", 15f);
            if (Broke(ctx)) yield break;
        }
        // Taken after the deaths have played out and just before the charge resolves, so only the
        // fizzled cast itself could change it.
        swHP = sw.CurrHP;
        yield return DefUntil(ctx, bc, () => sw.PendingCharge == null, 120f, "that Spirit Swap goes off too");
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.5f);
        ctx.Check(sw.IsAlive() && Mathf.Approximately(sw.CurrHP, swHP), "it fizzles too: the swapper keeps its HP",
            $"{sw.UnitName} {sw.CurrHP} (was {swHP})");
    }

    /// The unit Spirit Swap currently aims at, by name.
    static string Aimed(BattleUnit unit)
    {
        // The list is read null-safely first; an absent charge and a charge with an empty target
        // list are reported differently, and several targets are joined with "+".
        var list = unit.PendingCharge?.targets;
        if (unit.PendingCharge == null) return "no charge";
        if (list == null || list.Count == 0) return "nobody";
        return string.Join("+", list.Select(t => t.UnitName));
    }

    // ---- The wards: an elite's and a boss's four wards ----------------------

    public static IEnumerator Wards(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        // Heart is 200 here instead of 30, and the whole roster is refilled before the first
        // formation.
        var roster = CleanParty(200);
        Refill(roster);

        // The third element is named scopeOpen here but is deconstructed positionally into
        // wardsOpen below; only its position matters.
        var cases = new (string formation, string rank, bool scopeOpen)[]
        {
            ("necrophobe", "elite", true),     // four wards, and they may be targeted
            ("neo_exdeath", "boss", false),    // four parts, and none of them may
        };
        for (int i = 0; i < cases.Length; i++)
        {
            var (formation, rank, wardsOpen) = cases[i];
            yield return HarnessFlows.EnterFormation(ctx, formation);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            var bc = BattleController.Instance;
            var party = roster.Select(m => bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m)).ToList();
            var sw = party[0];
            // Units already removed from battle are excluded, so the count check sees only the
            // leader and its wards.
            var foes = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).Cast<BattleEnemy>().ToList();
            foreach (var e in foes)
            {
                yield return Stun(ctx, bc, e);
                if (Broke(ctx)) yield break;
                // Any charge an enemy had started is cleared after stunning it.
                e.PendingCharge = null;
            }
            var leader = foes.FirstOrDefault(e => e.enemyMember.enemyHeader.HasTag(rank));
            var wards = foes.Where(e => e.enemyMember.enemyHeader.HasTag("rift_ward")).Cast<BattleUnit>().ToList();
            if (!ctx.Check(leader != null && wards.Count == 4 && foes.Count == 5,
                    $"{formation}: the {rank} and its four wards", string.Join(", ", foes.Select(f => f.UnitName)))) yield break;

            // ---- what it can be aimed at ------------------------------------
            var spell = sw.GetOrCreateActionInstance(Id);
            ctx.Check(!LuaCombatRules.EvaluateCanTarget(spell, leader), $"{formation}: Spirit Swap can't aim at the {rank}",
                leader.UnitName);
            var aimable = wards.Where(w => LuaCombatRules.EvaluateCanTarget(spell, w)).ToList();
            // With open wards every ward must pass canTarget; with closed ones none may.
            ctx.Check(wardsOpen ? aimable.Count == wards.Count : aimable.Count == 0,
                wardsOpen ? $"{formation}: it can aim at every ward, since they guard an elite"
                          : $"{formation}: nor at any of the boss's parts",
                "aimable: " + string.Join(", ", aimable.Select(w => w.UnitName)));
            var friends = party.Where(p => p != sw && p.IsAlive()).ToList();
            // Three friends because the four-member party minus the swapper leaves three.
            ctx.Check(friends.Count == 3 && friends.All(f => LuaCombatRules.EvaluateCanTarget(spell, f)),
                $"{formation}: it can aim at every ally", string.Join(", ", friends.Select(f => f.UnitName)));

            // ---- and, cast straight at the leader, nothing happens at all ---
            sw.CurrHP = 10f;
            float leaderHP = leader.CurrHP;
            yield return Exec(ctx, bc, sw, Id, leader);
            if (Broke(ctx)) yield break;
            ctx.Check(IntHP(sw.CurrHP) == 10 && Mathf.Approximately(leader.CurrHP, leaderHP),
                $"{formation}: cast straight at {leader.UnitName}, it does nothing",
                $"{sw.UnitName} {sw.CurrHP}, {leader.UnitName} {leader.CurrHP} (was {leaderHP})");

            // cast at a ward, the two trade only where wards may be aimed at
            var ward = wards[0];
            sw.CurrHP = 10f;
            float wardHP = ward.CurrHP;
            // With open wards the swapper gets the ward's HP capped at its own max, e.g. ward 300
            // and max 250 gives 250, and the ward gets 10; with closed wards both keep their HP.
            int wantSw = wardsOpen ? IntHP(Mathf.Min(wardHP, sw.MaxHP)) : 10;
            int wantWard = wardsOpen ? 10 : IntHP(wardHP);
            yield return Exec(ctx, bc, sw, Id, ward);
            if (Broke(ctx)) yield break;
            ctx.Check(IntHP(sw.CurrHP) == wantSw && IntHP(ward.CurrHP) == wantWard,
                wardsOpen ? $"{formation}: cast straight at a {ward.UnitName}, the two trade HP"
                          : $"{formation}: cast straight at {ward.UnitName}, it does nothing",
                $"{sw.UnitName} {sw.CurrHP} (want {wantSw}), {ward.UnitName} {ward.CurrHP} (want {wantWard})");

            // and cast at an ally, always.
            var friend = friends[0];
            sw.CurrHP = 10f;
            friend.CurrHP = friend.MaxHP;
            // The friend is filled first, so the swapper should receive the smaller of the two max
            // HPs.
            int want = IntHP(Mathf.Min(friend.MaxHP, sw.MaxHP));
            yield return Exec(ctx, bc, sw, Id, friend);
            if (Broke(ctx)) yield break;
            ctx.Check(IntHP(sw.CurrHP) == want && IntHP(friend.CurrHP) == 10,
                $"{formation}: an ally still trades", $"{sw.UnitName} {sw.CurrHP} (want {want}), {friend.UnitName} {friend.CurrHP} (want 10)");

            // win the elite's fight, then on to the boss.
            if (formation == "necrophobe")
            {
                yield return HarnessAscension.WinFight(ctx);
                if (!ctx.Passed) yield break;
                yield return HarnessAscension.FinishVictory(ctx);
                if (!ctx.Passed) yield break;
                Refill(roster);
            }
        }
    }

    // ---- helpers ---------------------------------------------------------

    private static List<PartyMember> CleanParty(int heart)
    {
        // Replaces the expedition's party with one built by CreatePartyThroughFloor(15, 4), then
        // strips each member's equipment, relics, passives and active personality so base stats
        // alone shape HP, setting heart to the given value and lungs to 20.
        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(15, 4);
        var roster = state.party.PartyMembers.ToList();
        foreach (var member in roster)
        {
            member.Mainhand = null; member.Offhand = null;
            member.Chest = null; member.Helmet = null;
            member.RelicA = null; member.RelicB = null;
            member.AllKnownPassives.Clear();
            if (member.Personality != null) member.Personality.isActive = false;
            member.SetBaseStat("heart", heart);
            member.SetBaseStat("lungs", 20f);
        }
        // Only the first member learns Spirit Swap, which is why party[0] is treated as the caster
        // everywhere.
        roster[0].LearnActive(Id);   // the caster
        return roster;
    }

    /// <summary>
    /// Copies each member's final max HP and MP into current values; it is called after stat
    /// changes and after the elite victory so the next fight starts full.
    /// </summary>
    private static void Refill(IEnumerable<PartyMember> roster)
    {
        foreach (var member in roster) { member.CurrHP = member.GetFinalStat("maxhp"); member.CurrMP = member.GetFinalStat("maxmp"); }
    }

    /// Aims Spirit Swap: cooldown reset, MP full, then waits for the target cursor.
    private static IEnumerator Aim(HarnessContext ctx, BattleController bc, BattleUnit sw, string name)
    {
        // MP is filled and the cooldown zeroed before selection, so each of the three aims in
        // Scenario starts from the same state regardless of earlier casts.
        sw.CurrMP = sw.MaxMP;
        sw.GetOrCreateActionInstance(Id).currentCooldown = 0;
        bc.BeginActionSelection(Id);
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, name);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(0.3f);
    }

    /// <summary>
    /// Adds 0.001 before flooring so float error just under a whole number still counts, e.g.
    /// 24.9996 gives 25 while 24.6 gives 24.
    /// </summary>
    private static int IntHP(float hp) => Mathf.FloorToInt(hp + 0.001f);

    private static IEnumerator Stun(HarnessContext ctx, BattleController bc, BattleUnit unit)
    {
        // A 99-turn stun, applied with the current battle unit as its source and bounded by Run's
        // default 10 seconds.
        var status = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
        yield return Run(ctx, bc, unit.member.BattleApplyStatus(status, unit, bc.currentUnit), unit.UnitName + " is stunned");
    }

    private static IEnumerator Exec(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId, BattleUnit target)
    {
        // A fresh temporary action for the caster, marked immediate and given exactly one target;
        // the action ID is looked up again in the database on each call.
        var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        action.IsImmediate = true;
        action.SetTargets(new List<BattleUnit> { target });
        yield return Run(ctx, bc, Sequence(), caster.UnitName + " uses " + actionId + " on " + target.UnitName, 15f);

        // The fixed order is precharge, onPreExecute hooks, execution, then onActionExecuted
        // hooks, all inside one 15-second Run.
        IEnumerator Sequence()
        {
            yield return bc.PrechargeAction(action);
            yield return LuaHookDispatcher.Run("onPreExecute", action);
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action);
            yield return LuaHookDispatcher.Run("onActionExecuted", action);
        }
    }

    /// <summary>
    /// The routine runs as a coroutine on the battle controller, so Unity runs the nested
    /// IEnumerator to completion before done flips; ctx.WaitUntil bounds the wait, but the routine
    /// itself is not stopped if the wait times out.
    /// </summary>
    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        bool done = false;
        bc.StartCoroutine(Wait());
        yield return ctx.WaitUntil(() => done, seconds, name);
        IEnumerator Wait() { yield return routine; done = true; }
    }

    /// <summary>
    /// True only when at least one step is recorded and the latest one failed; an earlier failure
    /// followed by a passing step reads as not broken.
    /// </summary>
    private static bool Broke(HarnessContext ctx) => ctx.Steps.Count > 0 && !ctx.Steps[ctx.Steps.Count - 1].passed;

    /// Battle log lines carry sprite tags; compare on the words alone.
    private static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<.*?>", "");

    /// <summary>
    /// Joins the tag-stripped text of every entry from index onward with newlines; an index at or
    /// past the end gives an empty string.
    /// </summary>
    private static string LogSince(int index) =>
        string.Join("\n", BattleLog.Entries.Skip(index).Select(e => Plain(e.Text)));

    /// <summary>
    /// Polls until done holds, the battle ends, or the real-time deadline passes; the deadline uses
    /// realtimeSinceStartup, so it does not follow the game's time scale.
    /// </summary>
    private static IEnumerator DefUntil(HarnessContext ctx, BattleController bc, Func<bool> done, float seconds, string name)
    {
        float deadline = Time.realtimeSinceStartup + seconds;
        while (!done() && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.2f);
                // Re-checking done after the first short wait keeps a turn the caller is waiting
                // for, such as the swapper's, from being spent on DEF.
                if (done()) break;
                yield return ctx.Wait(0.3f);
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                if (Broke(ctx)) yield break;
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn");
                // If DEF opens target selection, Confirm is pressed to finish the turn.
                if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            }
            else yield return null;
        }
        // The final check records whether done held, with the battle-over state as detail when the
        // loop ended for another reason.
        ctx.Check(done(), name, $"battle over {HarnessFlows.BattleOver()}");
    }
}
