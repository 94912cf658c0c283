/*
 * Drives a scripted battle run that checks the intent readouts drawn over units. Scenario first
 * walks the field menu to the Gameplay page of Configuration to read and flip the intent switches.
 * It then strengthens the party, enters a goblin formation and hands Tick to a probe on the battle
 * controller. Tick inspects the listed lines and readouts each time it runs and records failures,
 * counters and screenshot names in local state that the coroutine's loops read. The loops pass
 * turns with Def until each wanted readout has appeared, then test hovering, a screen shake and
 * both switches, and last check that estimating drew no random number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Verifies the battle intent readouts: the Configuration switches, the numbers and names
/// over each unit, hovering, stacking, and that estimating never draws a random number.
/// </summary>
public static class HarnessIntentNumbers
{
    /// <summary>
    /// The seed goes to StartNewRun and the formation id to EnterFormation, which picks the enemy
    /// group the battle is fought against.
    /// </summary>
    const string Seed = "harness-seed-1";
    const string Formation = "six_goblins";
    /// <summary>
    /// Expected alpha of an unhovered number line (60%) and of an unhovered name line (35%); DimFor
    /// chooses between them by the line's kind.
    /// </summary>
    const float Dim = 0.6f;
    const float NameDim = 0.35f;
    /// <summary>
    /// Expected size of a name line while nothing is hovered and while its caster is hovered; every
    /// check allows 0.01 either way.
    /// </summary>
    const float QuietNameSize = 0.65f;
    const float HoveredNameSize = 0.92f;

    /// <summary>
    /// Each stage stops with yield break once ctx.Passed turns false, so later stages never run on
    /// a failed setup. The order is: configuration menu, party setup, readout survey, hover checks,
    /// screen shake, effects switch, numbers switch, then the random-draw check.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Intent Numbers ships ON and Intent Effects (name text) ships OFF; the scenario
        // switches effects ON, since it verifies the name text too.
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy,
            5f, "menu key opens the field menu", log: true);
        if (!ctx.Passed) yield break;
        // Short real-time waits let the menu open and each page change before the next activation
        // or check reads the hovered row.
        yield return ctx.Wait(0.6f);
        yield return HarnessFlows.Activate(ctx, "Config", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);
        yield return HarnessFlows.Activate(ctx, "Gameplay", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        // HoverName reports the row under the cursor; the detail string shows the actual row when
        // it is not the expected one.
        ctx.Check(HarnessFlows.HoverName() == "IntentNumbers", "the Gameplay page opens on Intent Numbers",
            "on " + HarnessFlows.HoverName());
        // Both the static flag and the row's drawn text are checked, so a setting and its display
        // that disagree fail here.
        ctx.Check(BattleIntentReadouts.Enabled && OptionValue("IntentNumbers") == "ON",
            "Intent Numbers reads ON by default", OptionValue("IntentNumbers"));
        // Right flips a boolean row; the check straight after the press expects the flag and the
        // text to change together.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        ctx.Check(!BattleIntentReadouts.Enabled && OptionValue("IntentNumbers") == "OFF",
            "Right switches intent numbers off", OptionValue("IntentNumbers"));
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("config_intents_off");
        // Confirm also toggles the row, so pressing it on OFF restores the default ON before
        // moving down.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        ctx.Check(BattleIntentReadouts.Enabled && OptionValue("IntentNumbers") == "ON",
            "Confirm switches them back on", OptionValue("IntentNumbers"));

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.HoverName() == "IntentEffects", "Down from it reaches Intent Effects",
            "on " + HarnessFlows.HoverName());
        ctx.Check(!BattleIntentReadouts.EffectsEnabled && OptionValue("IntentEffects") == "OFF",
            "Intent Effects reads OFF by default", OptionValue("IntentEffects"));
        // The Name checks in the survey and the effects-off stage later in the run depend on this
        // staying ON.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        ctx.Check(BattleIntentReadouts.EffectsEnabled && OptionValue("IntentEffects") == "ON",
            "Right switches intent effects on (kept on for the name checks)", OptionValue("IntentEffects"));
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("config_effects_on");

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.HoverName() == "IntentLines", "Down from it reaches Intent Lines",
            "on " + HarnessFlows.HoverName());
        // Intent Lines is only read here, never toggled.
        ctx.Check(BattleFingersManager.IntentLinesEnabled && OptionValue("IntentLines") == "ON",
            "Intent Lines reads ON by default", OptionValue("IntentLines"));
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.HoverName() == "ControllerIcons", "Down from it reaches Controller Icons",
            "on " + HarnessFlows.HoverName());
        // Each Cancel backs out one menu level; up to eight presses are tried, stopping once the
        // menu closes, and the result gates the rest of the run.
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        if (!ctx.Check(!HarnessFlows.FieldMenuOpen(), "Cancel leaves the field menu")) yield break;

        // Sturdier members, and two casters with the mana for Ice Shard and Venom.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        // The party is replaced before EnterFormation, so every stat and skill change below must
        // come first to reach the battle.
        ExpeditionState state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        List<PartyMember> members = state.party.PartyMembers;
        // CurrHP is set after the heart change so it reads the raised final maxhp rather than the
        // earlier one.
        foreach (PartyMember member in members)
        {
            member.SetBaseStat("heart", 40f);
            member.CurrHP = member.GetFinalStat("maxhp");
        }
        // Members at indices 1 and 2 each get a spell, more lungs and a full MP pool, the same
        // pattern applied twice.
        PartyMember healer = members[1];
        healer.LearnActive("ice_shard");
        healer.SetBaseStat("lungs", 30f);
        healer.CurrMP = healer.GetFinalStat("maxmp");
        PartyMember poisoner = members[2];
        poisoner.LearnActive("venom");
        poisoner.SetBaseStat("lungs", 30f);
        poisoner.CurrMP = poisoner.GetFinalStat("maxmp");
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        int hurt = 0;
        foreach (BattleEnemy e in bc.enemyUnits)
        {
            // A huge health pool keeps every goblin alive; only the first two start hurt.
            e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            // The test reads hurt before incrementing it, so the goblins seeing 0 and 1 start 40
            // below their maximum; the third sees 2, fails the test, and starts full, as do all
            // after it.
            e.CurrHP = e.MaxHP - (hurt++ < 2 ? 40 : 0);
        }

        // Estimating must not consume the simulation's randomness.
        int estimateDraws = 0;
        // Set only while the harness itself asks an action for its estimate in Describe.
        bool harnessPreviewing = false;
        // Runs on every random draw, but counts one only inside the readout system's estimate or
        // the harness's own preview, so ordinary battle rolls are ignored; the final check expects
        // zero.
        void Drew(ExpeditionRNG.RNGType type, long index)
        {
            if (BattleIntentReadouts.IsEstimating || harnessPreviewing) estimateDraws++;
        }
        // Unsubscribed in the teardown at the end of Scenario.
        ExpeditionRNG.Drawn += Drew;

        // Each readout is checked once, the first time it is shown.
        HashSet<(BattleUnit caster, ActionInstance action, BattleUnit target)> seen = new();
        // The five flags sawAttack through sawVenom end the survey loop once all are set; sawStack
        // and sawCombined only make their check or log happen once; venomCounted marks a failure.
        bool sawAttack = false, sawHeal = false, sawName = false, sawParty = false,
            sawVenom = false, venomCounted = false, sawStack = false, sawCombined = false;
        // Tick is a void method and cannot yield, so it queues screenshot names here and the
        // coroutine takes them between its own yields.
        Queue<string> shots = new();
        // Kept across every Tick; only the first five failures of each kind are reported one by
        // one, and the totals are checked after the survey.
        int lineChecks = 0, misplaced = 0, mismatched = 0, badSums = 0;

        // Cleared in the teardown before the probe is destroyed, so a Tick that still runs does
        // nothing.
        bool running = true;
        // Each run makes four passes: line placement with heights grouped by target, sums per
        // target and kind, a first-sighting check of each readout, and stacking over units with
        // several lines.
        void Tick()
        {
            if (!running) return;
            IReadOnlyList<BattleIntentReadouts.Line> lines = BattleIntentReadouts.Lines;

            // A line must be drawn at or above its unit's head and above its root.
            Dictionary<BattleUnit, List<float>> areas = new();
            foreach (BattleIntentReadouts.Line line in lines)
            {
                Transform head = BattleStage.HudAnchor(line.Target, BattleAnchor.Overhead);
                Transform root = BattleStage.HudAnchor(line.Target, BattleAnchor.Root);
                // A unit lacking either anchor is skipped and not counted in lineChecks.
                if (head == null || root == null) continue;
                lineChecks++;
                Vector3 p = line.Position;
                // The 0.001 slack accepts a line sitting exactly on the head anchor despite float
                // error; the root test allows no slack.
                bool ok = line.Drawn && p.y >= head.position.y - 0.001f && p.y > root.position.y;
                if (!ok)
                {
                    misplaced++;
                    if (misplaced <= 5)
                        ctx.Check(false, $"\"{line.Text}\" over {line.Target.UnitName} sits on its head",
                            $"drawn {line.Drawn}, line {p}, head {head.position}, root {root.position}");
                }
                // Heights are gathered per target here for the stacking pass at the end of Tick.
                if (!areas.TryGetValue(line.Target, out List<float> list))
                    areas[line.Target] = list = new List<float>();
                list.Add(p.y);
            }
            // The readouts of one kind against one unit add up into that unit's lines of that kind.
            foreach (IGrouping<(BattleUnit, BattleIntentReadouts.ReadoutKind), BattleIntentReadouts.Readout> g
                in BattleIntentReadouts.Shown
                       .Where(r => r.Kind != BattleIntentReadouts.ReadoutKind.Name && r.Spread <= 1)
                       .GroupBy(r => (r.Target, r.Kind)))
            {
                // Name readouts and those with Spread above 1 are left out on both sides, so a
                // line holding such a part is not compared.
                List<BattleIntentReadouts.Line> per = lines
                    .Where(l => l.Target == g.Key.Item1 && l.Kind == g.Key.Item2
                                && l.Parts.All(p => p.Spread <= 1)).ToList();
                // Each readout adds its low and high times its hit count. Example: goblins hitting
                // for 5 twice and 7 once give 17, which the unit's lines of that kind must total.
                int summed = g.Sum(r => r.Lo * r.Times);
                int summedHi = g.Sum(r => r.Hi * r.Times);
                // With hover, a target may show one hovered and one unhovered line of a kind. More
                // than one of either, no line at all, different low or high totals, or a part
                // count unlike the number of grouped readouts fails.
                bool addsUp = per.Count(l => l.Hovered) <= 1 && per.Count(l => !l.Hovered) <= 1
                    && per.Count >= 1
                    && per.Sum(l => l.Lo) == summed && per.Sum(l => l.Hi) == summedHi
                    && per.Sum(l => l.Parts.Count) == g.Count();
                if (!addsUp)
                {
                    badSums++;
                    if (badSums <= 5)
                        ctx.Check(false, $"{g.Key.Item2} over {g.Key.Item1.UnitName} adds up",
                            "estimates " + string.Join(", ", g.Select(r => r.Text))
                            + "; lines " + string.Join(", ", per.Select(l => l.Text)));
                }
                // The first time two or more readouts merge into a single line, it is logged with
                // its parts and queued for a screenshot.
                if (addsUp && per.Count == 1 && g.Count() >= 2 && !sawCombined)
                {
                    sawCombined = true;
                    ctx.Log($"combined over {g.Key.Item1.UnitName}: "
                        + string.Join(" + ", g.Select(r => $"{r.Caster.UnitName} {r.Text}"))
                        + $" = {per[0].Text}");
                    shots.Enqueue("intent_combined");
                }
            }

            foreach (BattleIntentReadouts.Readout r in BattleIntentReadouts.Shown)
            {
                // Add returns false for a caster, action and target triple already handled, so
                // each readout is compared once however many runs see it.
                if (!seen.Add((r.Caster, r.Action, r.Target))) continue;
                // Reading the action's own estimate must not draw either.
                harnessPreviewing = true;
                string problem = Describe(r);
                harnessPreviewing = false;
                if (problem != null)
                {
                    mismatched++;
                    if (mismatched <= 5)
                        ctx.Check(false, $"{r.Caster.UnitName}'s {r.Action.GetDisplayName()} over {r.Target.UnitName} matches its estimate",
                            $"shows \"{r.Text}\", {problem}");
                }
                ctx.Log($"{r.Caster.UnitName} {r.Action.GetDisplayName()} -> {r.Target.UnitName}: \"{r.Text}\" ({r.Kind})");
                // Each flag is set at the first matching readout; this one wants an enemy's damage
                // aimed at a party member.
                if (r.Caster.IsEnemy && !r.Target.IsEnemy && r.Kind == BattleIntentReadouts.ReadoutKind.Damage && !sawAttack)
                {
                    sawAttack = true;
                    shots.Enqueue("intent_attack");
                }
                // An enemy healing another enemy.
                if (r.Caster.IsEnemy && r.Target.IsEnemy && r.Kind == BattleIntentReadouts.ReadoutKind.Heal && !sawHeal)
                {
                    sawHeal = true;
                    shots.Enqueue("intent_heal");
                }
                // Any enemy Name readout stands for the buff case.
                if (r.Caster.IsEnemy && r.Kind == BattleIntentReadouts.ReadoutKind.Name && !sawName)
                {
                    sawName = true;
                    shots.Enqueue("intent_buff");
                }
                // Venom is excluded so that only another party damage readout, such as Ice Shard,
                // sets this flag.
                if (!r.Caster.IsEnemy && r.Target.IsEnemy && r.Kind == BattleIntentReadouts.ReadoutKind.Damage
                    && !sawParty && r.Action.Id != "venom")
                {
                    sawParty = true;
                    shots.Enqueue("intent_party");
                }
                // A Venom Name readout sets sawVenom; a Venom readout of any other kind sets
                // venomCounted, which fails the Venom check later.
                if (!r.Caster.IsEnemy && r.Action.Id == "venom")
                {
                    if (r.Kind == BattleIntentReadouts.ReadoutKind.Name)
                    {
                        if (!sawVenom) shots.Enqueue("intent_venom");
                        sawVenom = true;
                    }
                    // Any numbered Venom readout counts against it.
                    else venomCounted = true;
                }
            }
            // Only targets with two or more lines can stack.
            foreach (KeyValuePair<BattleUnit, List<float>> kv in areas.Where(kv => kv.Value.Count > 1))
            {
                List<float> ys = kv.Value.OrderBy(y => y).ToList();
                bool layered = true;
                // Neighbouring sorted heights must differ by more than 0.02. Example: 1.50, 1.53,
                // 1.58 passes; 1.50, 1.51 fails.
                for (int i = 1; i < ys.Count; i++) layered &= ys[i] - ys[i - 1] > 0.02f;
                // Only the first unit seen with stacked lines is checked and photographed.
                if (!sawStack)
                {
                    sawStack = true;
                    ctx.Check(layered,
                        $"{ys.Count} lines over {kv.Key.UnitName} stack instead of overlapping",
                        string.Join(", ", ys.Select(y => y.ToString("0.000"))));
                    shots.Enqueue("intent_stack");
                }
            }
        }

        // Tick is handed to a probe attached to the battle controller's game object; the probe is
        // destroyed in the teardown.
        HarnessLateProbe probe = HarnessLateProbe.Attach(bc.gameObject, Tick);

        // These make the healer and the poisoner each cast their spell once.
        bool opened = false, openedFx = false;
        // The survey stops when all five flags are set, after 180 s of real time, or when the
        // battle ends.
        float roundDeadline = Time.realtimeSinceStartup + 180f;
        while (!(sawAttack && sawHeal && sawName && sawParty && sawVenom)
               && Time.realtimeSinceStartup < roundDeadline && !HarnessFlows.BattleOver())
        {
            while (shots.Count > 0) yield return ctx.Screenshot(shots.Dequeue());
            // While enemies act or a target prompt is open, the loop only waits a frame.
            if (!HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting)
            {
                yield return null;
                continue;
            }
            // The pause lets readouts appear and Tick queue screenshots, which are taken before
            // acting.
            yield return ctx.Wait(0.3f);
            while (shots.Count > 0) yield return ctx.Screenshot(shots.Dequeue());
            // When the current unit is the prepared healer, Ice Shard is opened and Confirm takes
            // whatever target the selector starts on.
            if (!opened && bc.currentUnit.member == healer)
            {
                opened = true;
                bc.BeginActionSelection("ice_shard");
                yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Ice Shard asks for a target",
                    log: true);
                // break rather than yield break, so the checks after the loop still report.
                if (!ctx.Passed) break;
                yield return ctx.Frames(2);
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                continue;
            }
            if (!openedFx && bc.currentUnit.member == poisoner)
            {
                openedFx = true;
                bc.BeginActionSelection("venom");
                yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Venom asks for a target",
                    log: true);
                if (!ctx.Passed) break;
                yield return ctx.Frames(2);
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                continue;
            }
            // Any other player turn defends, passing time until the wanted readouts show up.
            yield return HarnessIntentNumbers.Def(ctx, bc);
            if (!ctx.Passed) break;
        }
        while (shots.Count > 0) yield return ctx.Screenshot(shots.Dequeue());

        // Explains why a flag stayed unset: an earlier failure, the end of the fight, or the
        // deadline.
        string beenThere = !ctx.Passed ? "not reached: the fight stopped at an earlier failed check"
            : HarnessFlows.BattleOver() ? "not seen before the fight ended" : "not seen within 180s";
        ctx.Check(sawAttack, "a goblin's attack shows its damage over the party member it's aimed at",
            sawAttack ? null : beenThere);
        ctx.Check(sawHeal, "a goblin's heal shows its healing over the goblin it's aimed at",
            sawHeal ? null : beenThere);
        ctx.Check(sawName, "a goblin's buff shows its name over the goblin it's aimed at",
            sawName ? null : beenThere);
        ctx.Check(sawParty, "the party's Ice Shard shows its damage over the goblin it's aimed at",
            sawParty ? null : beenThere);
        // Venom passes only if it was named and no numbered Venom readout appeared.
        ctx.Check(sawVenom && !venomCounted,
            "the party's Venom shows only its name: its damage ticks later, not on landing",
            $"named {sawVenom}, counted {venomCounted}{(sawVenom ? "" : "; " + beenThere)}");
        ctx.Log($"line checks {lineChecks}, misplaced {misplaced}, mismatched {mismatched}, bad sums {badSums}, "
                + $"stacked seen {sawStack}, combined seen {sawCombined}");
        // lineChecks > 0 makes a run that placed no lines fail instead of passing with nothing
        // checked.
        ctx.Check(lineChecks > 0 && misplaced == 0, "every line sits on its unit's head",
            $"{misplaced} of {lineChecks}");
        ctx.Check(mismatched == 0, "every estimate matches its action's own estimate", mismatched.ToString());
        ctx.Check(badSums == 0, "each unit's damage, healing and barrier each add up into one number", badSums.ToString());

        // Looks for a party member aimed at by damage from two distinct goblins, defending each
        // turn until one appears, up to 60 s.
        BattleUnit hovered = null, shared = null;
        float shareDeadline = Time.realtimeSinceStartup + 60f;
        while (hovered == null && Time.realtimeSinceStartup < shareDeadline && !HarnessFlows.BattleOver())
        {
            if (HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting)
            {
                yield return ctx.Wait(0.3f);
                // Two different goblins' attacks aimed at the same party member.
                var dmgGroup = BattleIntentReadouts.Shown
                    .Where(r => r.Caster.IsEnemy && !r.Target.IsEnemy
                                && r.Kind == BattleIntentReadouts.ReadoutKind.Damage)
                    .GroupBy(r => r.Target)
                    .FirstOrDefault(g => g.Select(r => r.Caster).Distinct().Count() >= 2);
                // shared is that party member and hovered is the first caster in its group.
                if (dmgGroup != null) { shared = dmgGroup.Key; hovered = dmgGroup.First().Caster; break; }
                yield return HarnessIntentNumbers.Def(ctx, bc);
                if (!ctx.Passed) yield break;
            }
            else yield return null;
        }
        if (ctx.Check(hovered != null, "two goblins' attacks share a party member to hover"))
        {
            // Alphas may still be fading, so the check waits up to 6 s for every line to settle at
            // its dim value.
            yield return ctx.WaitUntil(() => BattleIntentReadouts.Lines.All(l =>
                !l.Hovered && Mathf.Abs(l.Alpha - DimFor(l)) < 0.01f), 6f, "with nothing hovered every line is whole and dimmed (numbers 60%, names 35%)", log: true);
            List<BattleIntentReadouts.Line> quietNames = BattleIntentReadouts.Lines
                .Where(l => l.Kind == BattleIntentReadouts.ReadoutKind.Name).ToList();
            ctx.Check(quietNames.All(l => Mathf.Abs(l.Size - QuietNameSize) < 0.01f),
                $"unhovered names sit smaller ({QuietNameSize}x)", Dump());

            // Mine reads the lines again on every call, since hovering rebuilds them.
            BattleIntentReadouts.Line[] Mine() => BattleIntentReadouts.Lines
                .Where(l => l.Target == shared && l.Kind == BattleIntentReadouts.ReadoutKind.Damage).ToArray();

            BattleIntentReadouts.Line[] together = Mine();
            ctx.Check(together.Length == 1 && together[0].Parts.Select(r => r.Caster).Distinct().Count() >= 2,
                shared.UnitName + " shows one number for both goblins' attacks", Dump());
            // Set to -1 when the attacks were not merged, so the split check after the hover
            // fails.
            int total = together.Length == 1 ? together[0].Lo : -1;
            // The hovered goblin's share. Example: goblin A 6 once and goblin B 4 twice give a
            // total of 14; hovering A expects lines of 6 and 8.
            int split = BattleIntentReadouts.Shown
                .Where(r => r.Caster == hovered && r.Target == shared && r.Kind == BattleIntentReadouts.ReadoutKind.Damage)
                .Sum(r => r.Lo * r.Times);
            ctx.Log("before hover: " + Dump());
            BattleCursorNavigator cursor = BattleView.Instance.CursorNavigator;
            // Three frames allow the lines to be rebuilt after the forced hover.
            cursor.ForceHover(BattleStage.ViewFor(hovered), false);
            yield return ctx.Frames(3);

            // Hovering splits the unit's damage number into the hovered goblin's share and the rest.
            BattleIntentReadouts.Line[] mine = Mine();
            BattleIntentReadouts.Line mover = mine.FirstOrDefault(l => l.Hovered);
            BattleIntentReadouts.Line rest = mine.FirstOrDefault(l => !l.Hovered);
            ctx.Check(mine.Length == 2 && mover != null && rest != null && mover.Lo == split && rest.Lo == total - split,
                $"hovering {hovered.UnitName} splits its {split} out of {shared.UnitName}'s {total}",
                Dump());
            // Every part of a hovered line must come from the hovered goblin, and no part of an
            // unhovered line may.
            ctx.Check(BattleIntentReadouts.Lines.All(l => l.Parts.All(p => (p.Caster == hovered) == l.Hovered)),
                "only the hovered goblin's shares split out", Dump());
            ctx.Check(BattleIntentReadouts.Lines.All(l => Mathf.Abs(l.Alpha - (l.Hovered ? 1f : DimFor(l))) < 0.01f),
                "its shares are fully lit, the rest stay dimmed", Dump());
            // The hovered line's size over the rest's must be 1.15 within 0.01, and it must sit
            // higher.
            ctx.Check(mover != null && rest != null
                      && Mathf.Abs(mover.Size / rest.Size - 1.15f) < 0.01f
                      && mover.Position.y > rest.Position.y,
                "its share is 15% bigger and sits on top of the rest", Dump());

            // Heights are sampled relative to the head for 60 frames, with a screenshot on frame
            // 20.
            Transform head = BattleStage.HudAnchor(shared, BattleAnchor.Overhead);
            List<float> moverOffset = new(), restOffset = new();
            for (int f = 0; f < 60; f++)
            {
                BattleIntentReadouts.Line[] current = Mine();
                BattleIntentReadouts.Line moverNow = current.FirstOrDefault(l => l.Hovered);
                BattleIntentReadouts.Line restNow = current.FirstOrDefault(l => !l.Hovered);
                if (moverNow != null && restNow != null && head != null)
                {
                    moverOffset.Add(moverNow.Position.y - head.position.y);
                    restOffset.Add(restNow.Position.y - head.position.y);
                }
                if (f == 20) yield return ctx.Screenshot("intent_hover");
                else yield return null;
            }
            // bob is the spread of the hovered line's heights and must lie between 0.002 and 0.02;
            // with no samples bob is 0 and holds is 1, so both checks fail.
            float bob = moverOffset.Count > 0 ? moverOffset.Max() - moverOffset.Min() : 0f;
            float holds = restOffset.Count > 0 ? restOffset.Max() - restOffset.Min() : 1f;
            ctx.Check(bob > 0.002f && bob < 0.02f && holds < 0.0005f,
                "its share bobs gently while the rest holds still",
                $"bob {bob:0.0000}, rest {holds:0.0000} ({moverOffset.Count} frames)");

            // Hovering the ATTACK command moves the cursor off every unit.
            CommandButton cmdButton = UnityEngine.Object.FindObjectsByType<CommandButton>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.isActiveAndEnabled && b.commandId == "attack");
            if (!ctx.Check(cmdButton != null, "the ATTACK button is there to move back to")) yield break;
            cursor.ForceHover(cmdButton, false);
            yield return ctx.Frames(3);
            // The merged number must return to the original total and every line must be unhovered
            // and dimmed.
            ctx.Check(Mine().Length == 1 && Mine()[0].Lo == total
                      && BattleIntentReadouts.Lines.All(l => !l.Hovered && Mathf.Abs(l.Alpha - DimFor(l)) < 0.01f),
                "moving off puts the number back together, dimmed", Dump());

            // A goblin's buff draws its name; hovering the caster lights that name.
            BattleUnit buffer = null;
            float buffDeadline = Time.realtimeSinceStartup + 45f;
            // Defends each turn until an enemy Name readout shows, up to 45 s.
            while (buffer == null && Time.realtimeSinceStartup < buffDeadline && !HarnessFlows.BattleOver())
            {
                if (HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting)
                {
                    yield return ctx.Wait(0.3f);
                    buffer = BattleIntentReadouts.Shown
                        .FirstOrDefault(r => r.Caster.IsEnemy && r.Kind == BattleIntentReadouts.ReadoutKind.Name).Caster;
                    if (buffer != null) break;
                    yield return HarnessIntentNumbers.Def(ctx, bc);
                    if (!ctx.Passed) yield break;
                }
                else yield return null;
            }

            if (ctx.Check(buffer != null, "a goblin's buff is on screen to hover"))
            {
                // Matches the Name lines whose parts include the buffing goblin.
                bool IsBufferName(BattleIntentReadouts.Line line) =>
                    line.Kind == BattleIntentReadouts.ReadoutKind.Name && line.Parts.Any(p => p.Caster == buffer);

                cursor.ForceHover(BattleStage.ViewFor(buffer), false);
                yield return ctx.Frames(3);
                List<BattleIntentReadouts.Line> names = BattleIntentReadouts.Lines.Where(IsBufferName).ToList();
                // Each of its name lines must be hovered, fully lit and at the hovered name size.
                ctx.Check(names.Count > 0 && names.All(l => l.Hovered && Mathf.Abs(l.Alpha - 1f) < 0.01f && Mathf.Abs(l.Size - HoveredNameSize) < 0.01f),
                    $"hovering {buffer.UnitName} lights its buff's name at full hovered size ({HoveredNameSize:0.00}x)", Dump());
                yield return ctx.Wait(0.2f);
                yield return ctx.Screenshot("intent_hover_name");

                CommandButton button = UnityEngine.Object.FindObjectsByType<CommandButton>(FindObjectsSortMode.None)
                    .FirstOrDefault(b => b.isActiveAndEnabled && b.commandId == "attack");
                // The ATTACK button is looked up again to move the cursor off the goblin.
                if (button != null) cursor.ForceHover(button, false);
                yield return ctx.Frames(3);
                ctx.Check(BattleIntentReadouts.Lines.Where(IsBufferName).All(l => !l.Hovered && Mathf.Abs(l.Alpha - NameDim) < 0.01f && Mathf.Abs(l.Size - QuietNameSize) < 0.01f),
                    "moving off quiets the name again", Dump());
            }
        }

        // A screen shake must not knock any line off its unit's head.
        if (!HarnessFlows.BattleOver())
        {
            // Waits until at least one readout is listed so the shake has lines to move.
            yield return HarnessIntentNumbers.WaitForLines(ctx, bc);
            BattleStage.SetScreenShakeEnabled(true);
            SpriteBattleStage mainStage = BattleStage.Current as SpriteBattleStage;
            // A party member that has a line is preferred; otherwise any living party member takes
            // the hit.
            BattleUnit shaken = BattleIntentReadouts.Lines.Select(l => l.Target).FirstOrDefault(u => !u.IsEnemy)
                                ?? bc.Roster.FirstOrDefault(u => u != null && !u.IsEnemy && u.IsAlive());
            // Tick keeps counting misplaced lines during the shake, so the increase over this
            // baseline is what the shake knocked off.
            int misplacedRound = misplaced;
            float jolt = 0f;
            BattleStage.RaiseUnitHit(shaken, 10, BattleController.HitType.PHYSICAL, true);
            float joltStart = Time.realtimeSinceStartup;
            // For 0.5 s the largest shake offset is kept; jolt above 0.005 proves a shake really
            // happened.
            while (Time.realtimeSinceStartup - joltStart < 0.5f) { if (mainStage != null) jolt = Mathf.Max(jolt, mainStage.ShakeOffset.magnitude); yield return null; }
            ctx.Check(jolt > 0.005f && misplaced == misplacedRound,
                "through a screen shake every line stays on its unit's head",
                $"jolt {jolt:0.0000}, {misplaced - misplacedRound} lines off");
        }

        // Intent effects off: every name goes while every number stays.
        if (!HarnessFlows.BattleOver())
        {
            yield return HarnessIntentNumbers.WaitForLines(ctx, bc);
            // With effects off, no Name line may remain, and every other listed readout must still
            // have a drawn line of the same target and kind.
            BattleIntentReadouts.SetEffectsEnabled(false);
            yield return ctx.Frames(2);
            List<BattleIntentReadouts.Readout> remaining = BattleIntentReadouts.Shown.Where(r => r.Kind != BattleIntentReadouts.ReadoutKind.Name).ToList();
            ctx.Check(BattleIntentReadouts.Lines.All(l => l.Kind != BattleIntentReadouts.ReadoutKind.Name)
                      && remaining.All(r => BattleIntentReadouts.Lines.Any(l => l.Target == r.Target && l.Kind == r.Kind && l.Drawn)),
                "switching intent effects off drops every name and keeps every number",
                string.Join(", ", BattleIntentReadouts.Lines.Select(l => $"{l.Target.UnitName} \"{l.Text}\"")));
            yield return ctx.Screenshot("effects_off");
        }

        // Intent numbers off: no line is listed or drawn; back on, they return.
        if (!HarnessFlows.BattleOver())
        {
            yield return HarnessIntentNumbers.WaitForLines(ctx, bc);
            BattleIntentReadouts.SetEnabled(false);
            yield return ctx.Frames(2);
            // Counts active text objects whose name starts with "Intent", to catch lines still
            // drawn after the list is cleared.
            int drawn = UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None)
                .Count(t => t.name.StartsWith("Intent") && t.gameObject.activeInHierarchy);
            ctx.Check(BattleIntentReadouts.Shown.Count == 0 && drawn == 0, "switching intent numbers off clears every line",
                $"{BattleIntentReadouts.Shown.Count} listed, {drawn} drawn");
            yield return ctx.Screenshot("intents_off");
            BattleIntentReadouts.SetEnabled(true);
            yield return ctx.Frames(2);
            ctx.Check(BattleIntentReadouts.Shown.Count > 0, "switching them back on brings the lines back",
                BattleIntentReadouts.Shown.Count.ToString());
            yield return ctx.Screenshot("intents_on");
        }

        // Tick is silenced first, then the probe goes, then the listener is removed, and only then
        // is the draw count read.
        running = false;
        UnityEngine.Object.Destroy(probe);
        ExpeditionRNG.Drawn -= Drew;
        ctx.Check(estimateDraws == 0, "intent estimates never draw a random number", $"{estimateDraws} draws");
    }

    /// <summary>
    /// Names dim further than numbers do.
    /// </summary>
    private static float DimFor(BattleIntentReadouts.Line line) =>
        line.Kind == BattleIntentReadouts.ReadoutKind.Name
            ? NameDim
            : Dim;

    /// <summary>Waits out the fight until a readout is on screen to toggle the switches on.
    /// A fight that ends first ends the wait.</summary>
    private static IEnumerator WaitForLines(HarnessContext ctx, BattleController bc)
    {
        // Defends turn by turn for up to 30 s until a readout is listed; the check afterwards
        // fails if none appeared before the deadline or the end of the fight.
        float deadline = Time.realtimeSinceStartup + 30f;
        while (BattleIntentReadouts.Shown.Count == 0 && Time.realtimeSinceStartup < deadline && !HarnessFlows.BattleOver())
        {
            if (HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting)
            {
                yield return ctx.Wait(0.3f);
                if (BattleIntentReadouts.Shown.Count > 0) break;
                yield return HarnessIntentNumbers.Def(ctx, bc);
                if (!ctx.Passed) yield break;
            }
            else yield return null;
        }
        ctx.Check(BattleIntentReadouts.Shown.Count > 0, "a charge is on screen to switch off");
    }

    /// <summary>
    /// Uses DEF and waits up to 5 s for the turn to pass or a target prompt; a prompt is confirmed
    /// at its starting target.
    /// </summary>
    private static IEnumerator Def(HarnessContext ctx, BattleController bc)
    {
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn", true);
        if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
    }

    // Patterns for the numbers in an action's tooltip and description text.
    private static readonly Regex Tags = new Regex("<[^>]*>");
    /// <summary>
    /// An optional "N x " hit count, then the low and an optional high. Example: "Damage: 3 x 4-6"
    /// captures 4 and 6; "Damage: 12" captures only 12.
    /// </summary>
    private static readonly Regex DamageText = new Regex(@"Damage: (?:\d+ ?x )?(\d+)(?:-(\d+))?");
    private static readonly Regex HealingText = new Regex(@"Healing: (\d+)");

    /// <summary>How a readout's number fails to be the action's own estimate, or null.</summary>
    private static string Describe(BattleIntentReadouts.Readout r)
    {
        // The tooltip's numbers when it has any, the description's otherwise.
        string tip = Tags.Replace(r.Action.GetTargetTooltip(r.Target) ?? "", "");
        // Markup tags are stripped from both texts so the patterns see plain numbers.
        string desc = Tags.Replace(r.Action.GetDescription(new[] { r.Target }) ?? "", "");
        // The tooltip wins when it holds a damage or healing number; otherwise the description is
        // used.
        string text = DamageText.IsMatch(tip) || HealingText.IsMatch(tip) ? tip : desc;
        MatchCollection dmg = DamageText.Matches(text), heal = HealingText.Matches(text);

        switch (r.Kind)
        {
            case BattleIntentReadouts.ReadoutKind.Damage:
            {
                if (dmg.Count == 0) return $"its estimate has no damage: \"{text}\"";
                // The last damage match is taken when several appear.
                Match averaged = dmg[dmg.Count - 1];
                int tipLo = int.Parse(averaged.Groups[1].Value);
                int tipHi = averaged.Groups[2].Success ? int.Parse(averaged.Groups[2].Value) : tipLo;
                // The readout's text must begin with "-7" for a single value or "-4~6" for a
                // range.
                string tipPrefix = tipLo == tipHi ? $"-{tipLo}" : $"-{tipLo}~{tipHi}";
                return r.Lo != tipLo || r.Hi != tipHi || !r.Text.StartsWith(tipPrefix)
                    ? $"estimate says \"{text}\"" : null;
            }
            case BattleIntentReadouts.ReadoutKind.Heal:
            {
                if (heal.Count == 0) return $"its estimate has no healing: \"{text}\"";
                int tipHeal = int.Parse(heal[heal.Count - 1].Groups[1].Value);
                // Healing must match the low value and the text must begin with "+N".
                return r.Lo != tipHeal || !r.Text.StartsWith($"+{tipHeal}")
                    ? $"estimate says \"{text}\"" : null;
            }
            // An action without a delayed effect fails if its text holds any number; in every case
            // the readout must begin with the action's display name.
            case BattleIntentReadouts.ReadoutKind.Name:
                // A name stands for an action without a number, unless its effect is delayed.
                if (!r.Action.DelayedEffect)
                {
                    if (dmg.Count > 0 || heal.Count > 0) return $"its estimate has a number: \"{text}\"";
                }
                return !r.Text.StartsWith(r.Action.GetDisplayName())
                    ? $"named \"{r.Action.GetDisplayName()}\"" : null;
            // Other kinds are not compared.
            default:
                return null;
        }
    }

    /// <summary>The value text shown on a Configuration row, or "&lt;missing&gt;".</summary>
    internal static string OptionValue(string row)
    {
        // Finds the row object by name and reads its child text named "Value".
        GameObject p = GameObject.Find(row);
        return p?.GetComponentsInChildren<TMPro.TMP_Text>().FirstOrDefault(t => t.name == "Value")?.text ?? "<missing>";
    }

    /// <summary>Every line on screen with its text, hover, alpha and size, for a failed check's details.</summary>
    internal static string Dump() => string.Join(", ", BattleIntentReadouts.Lines.Select(l =>
        $"{l.Target.UnitName} \"{l.Text}\"{(l.Hovered ? " (hovered)" : "")} alpha {l.Alpha:0.00} size {l.Size:0.00}"));
}
