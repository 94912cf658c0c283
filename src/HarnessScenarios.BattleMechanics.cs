using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Named scenarios the automation harness (batchmode) or a live play-mode menu can run.  Every scenario goes through the
/// same shared flows HarnessFlows exposes — the ones the bf.* drivers and the unit tests already use — so what it
/// exercises is the game's real battle, not a reimplementation of it.
///
/// Add a scenario here and it shows up in the batchmode harness parameters and the live panel with no other wiring.
/// </summary>
public static partial class HarnessScenarios
{
    /// <summary>
    /// The sound side, end to end: the ids resolve, a line of Lua plays one, the default sounds load, the actions' Lua names
    /// their sounds, a menu's moves play what they should, and an Attack plays its swing and its hit.
    /// </summary>
    private static IEnumerator Sounds(HarnessContext ctx)
    {
        var ids = SoundLibrary.AllIds.ToList();
        ctx.Check(ids.Count >= 40, "sound library indexed", $"{ids.Count} ids");

        // Every file SoundLibrary points at must be present and imported as a clip.
        List<string> missing = ids.Where(id => SoundLibrary.Get(id) == null).ToList();
        ctx.Check(missing.Count == 0, "every sound file loads", missing.Count == 0 ? null : string.Join(", ", missing));

        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }

        // Sound.play is the one way Lua asks for a sound; check it and its nil guard.
        MoonSharp.Interpreter.Script lua = LuaEnvironment.Instance.CoreScript;
        float mark = Time.unscaledTime;
        bool played = lua.DoString("return Sound.play('battle/fire')").CastToBool();
        ctx.Check(played && HarnessFlows.PlayedSince(mark, "battle/fire"), "Lua Sound.play plays a sound", null);
        // A missing id must return false instead of throwing.
        ctx.Check(lua.DoString("return Sound.play('battle/no_such_sound')").CastToBool() == false,
            "Sound.play of a missing id is a no-op", null);

        // sound_defaults.lua is in the core base, and its table is what a battle reads from — death is the same bell wherever it's asked.
        mark = Time.unscaledTime;
        BattleSounds.PlayDefault("death");
        ctx.Check(HarnessFlows.PlayedSince(mark, "battle/death"), "sound_defaults.lua loads (its death sound plays)", null);

        // A party member's own Lua is what Fireball plays; Pass silences its cast the way a card silences its discard.
        var fireball = GameDatabase.Instance.GetAction("fireball")?.Sounds;
        ctx.Check(fireball != null && fireball.Type == MoonSharp.Interpreter.DataType.Table
                  && fireball.Table.Get("cast").CastToString() == "battle/fireball"
                  && fireball.Table.Get("hit").CastToString() == "battle/fire_hit",
            "fireball's Lua names its fire sounds", null);
        var pass = GameDatabase.Instance.GetAction("pass_turn")?.Sounds;
        ctx.Check(pass != null && pass.Type == MoonSharp.Interpreter.DataType.Table
                  && pass.Table.Get("cast").Type == MoonSharp.Interpreter.DataType.Boolean
                  && pass.Table.Get("cast").Boolean == false,
            "Pass's Lua silences its cast with false", null);

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) { yield break; }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) { yield break; }

        // The pause menu's moves — open, cursor, a confirm backed out, and the menu closing — go through one mixin on every menu.
        mark = Time.unscaledTime;
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/open"), "opening the pause menu plays ui/open", null);

        mark = Time.unscaledTime;
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/cursor"), "moving the cursor plays ui/cursor", null);

        // Cancel backs out of a confirm (the authored audio keeps open/close apart from confirm/cancel).
        yield return HarnessFlows.Activate(ctx, "RetryButton", KeyBindingManager.GameAction.NavigateDown);
        mark = Time.unscaledTime;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/cancel"), "backing out of a confirm plays ui/cancel", null);

        // Cancel again closes the menu — the close is ui/close.
        mark = Time.unscaledTime;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        // The wait must see the pause menu stop blocking battle input before the close sound is
        // checked.
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput, 3f, "Cancel closes the pause menu", true);
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/close"), "closing the pause menu plays ui/close", null);
        if (!ctx.Passed) { yield break; }

        // A party member's action: Attack picks a target.  The focus takes a beat to arrive — give it that before the first key.
        yield return ctx.Wait(0.3f);
        mark = Time.unscaledTime;
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        ctx.Check(HarnessFlows.PlayedSince(mark, "ui/confirm"), "choosing ATTACK plays ui/confirm", null);
        yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting, 5f, "Attack asks for a target", true);
        if (!ctx.Passed) { yield break; }

        yield return ctx.Wait(0.3f);
        mark = Time.unscaledTime;
        // Confirm goes to the first target the cursor starts on; the wait accepts either a hit or
        // a miss, and the swing check comes after it.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);      // the party's lone first target
        yield return ctx.WaitUntil(() => HarnessFlows.PlayedSince(mark, "battle/hit") || HarnessFlows.PlayedSince(mark, "battle/miss"),
            45f, "an Attack lands with battle/hit (or misses with battle/miss)", true);
        ctx.Check(HarnessFlows.PlayedSince(mark, "battle/swing"), "an Attack starts with battle/swing", null);

        ctx.Log(HarnessDiagnostics.DescribeBattle());
        yield return ctx.Screenshot("after_attack");
        ctx.Log("sounds played: " + string.Join(", ", SoundPlayer.Recent.Select(r => $"{r.id}@{r.time:0.00}")));
    }

    /// <summary>Sequential battle diagnostic: enter a throwaway secured-known-fight battle, advance one deterministic beat, and
    /// assert the expected HP/alive transition occurred — proving the diagnostic identity end to end.</summary>
    private static IEnumerator DiagBattle(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) { yield break; }

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) { yield break; }

        Debug.Log(HarnessDiagnostics.DescribeBattle());
    }

#if false // written against sleepCycles, BattleActionExecutorProps and turnQueues; this game's Sleep is a status with RemainingTurns
    /// <summary>
    /// Sleep's duration passive, live in battle: a cloned Sleep action lands on its first turn believing it will last (10 turns)
    /// and each turn the source's Duration passive corrects that down to the live value (turn 1 -> 9, turn 2 -> 8), with the
    /// source's own quip on the first correction.  Without the passive the same blunder holds until turn 9.
    /// </summary>
    private static IEnumerator SleepDuration(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        PartyMember shaker = ExpeditionState.Instance.party.PartyMembers[0];
        shaker.LearnActive("sleep");
        shaker.LearnPassive("duration");

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) { yield break; }
        BattleController bc = BattleController.Instance;

        // Make the target the only one alive and impossible to finish, so the battle runs until the turns do what they do.
        bc.enemyUnits[0].AddBattleModifier("maxhp", 50000f, StatModifierType.Flat, "harness");
        bc.enemyUnits[0].CurrHP = bc.enemyUnits[0].MaxHP;
        foreach (BattleEnemy other in bc.enemyUnits.Skip(1)) { other.CurrHP = 0; }

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) { yield break; }

        // Force Sleep down the same player path a command-list confirm takes, the way mindleech_osmose forces its copy.
        bc.ActivateActionKeyboard("sleep");
        // The target is captured once; later checks follow this same unit while its sleepCycles
        // count down.
        BattleUnit target = bc.currentAction.targets[0];
        ctx.Check(target != null && target.sleepCycles == BattleActionExecutorProps.SleepCycles,
            "Sleep was meant to land for ten turns", target == null ? null : $"{target.sleepCycles}");
        Debug.Log($"[sleep_duration] turn 1: Sleep {(target == null ? "cancelled" : $"plans {target.sleepCycles} turns")}, duration {shaker.DurationValue}.");
        // The wait ends when sleepCycles drops below the planned full length, or when the target
        // is null.
        yield return ctx.WaitUntil(() => target == null || target.sleepCycles < BattleActionExecutorProps.SleepCycles,
            30f, "the correction's quip plays down the player's action", true);
        if (!ctx.Passed) { yield break; }

        yield return ctx.ScreenshotWhen(() => BattleView.Instance.dialogueArea.HasActiveMessages(), "sleep_corrected");
        ctx.Check(target != null && target.sleepCycles == 9, "turn 1 cut the sleep to 9", target == null ? null : $"{target.sleepCycles}");
        ctx.Check(bc.turnQueues[TurnPhase.Player].Any(l => (l.Action?.Id == "sleep" || l.Action?.Id == "cl_sleep")
            && l.Targets != null && l.Targets.Contains(target)
            && l.Description.Contains(shaker.DisplayName) && l.Description.Contains("reality check")),
            "the source's own quip made this turn's log entry", null);

        // One real enemy turn should pass before the corrections start — the fight only settles once the guests have had theirs —
        // but "instantEnemyTurns" tolerates that within a second or two.
        yield return HarnessFlows.WaitForPlayerTurn(ctx, 30f);
        if (!ctx.Passed) { yield break; }
        // The run stops quietly if the target is gone before turn 2, so the turn-2 check only runs
        // against a live target.
        if (target == null || !target.IsAlive()) { yield break; }

        bc.ActivateActionKeyboard("sleep");
        Debug.Log($"[sleep_duration] turn 2: Sleep {(target == null ? "nowhere to land" : $"plans {target.sleepCycles} turns; log: {LastSleepEntry(bc)}")}.");
        if (target == null || !target.IsAlive()) {
            // Reaching here means the target died before Sleep could be placed on it; the check is
            // passed on purpose so that outcome ends the scenario without a failure.
            ctx.Check(true, "turn 2's target had died (fire, poison) before it could be put to sleep", null);
            yield break;
        }
        ctx.Check(target.sleepCycles == 8, "turn 2 cut it to 8", $"{target.sleepCycles}");

        // The same comparison without the passive: the blunder holds until turn negotiations resolve it.
        PartyMember orphan = ExpeditionState.Instance.party.PartyMembers[1];
        // Both passive lists on the second member are cleared, so this Sleep runs without Duration
        // to compare against.
        orphan._passives.Clear(); orphan._rebasedPassives.Clear();
        orphan.LearnActive("sleep");
        foreach (BattleEnemy other in bc.enemyUnits.Skip(1)) { other.CurrHP = other.MaxHP; }
        yield return HarnessFlows.WaitForPlayerTurn(ctx, 30f);
        // Before turn 2, the other enemies are restored to full HP to give the battle more turns
        // to run.
        if (!ctx.Passed) { yield break; }
        bc.ActivateActionKeyboard("sleep");
        target = bc.currentAction.targets[0];
        ctx.Check(target != null && target.sleepCycles == BattleActionExecutorProps.SleepCycles,
            "without Duration the whole of Sleep lands", target == null ? null : $"{target.sleepCycles}");
        if (target == null) { yield break; }
        yield return ctx.WaitUntil(() => target.sleepCycles == 9, 30f, "the orphan Sleep corrects on its own turn", true);
        if (!ctx.Passed) { yield break; }
        // The Duration passive is put back on the second member after the comparison.
        orphan._passives.Add(shaker.GetPassive("duration"));
        yield return ctx.Screenshot("sleep_duration_orphan");
    }
#endif

    /// <summary>
    /// Whetstone and Canteen end to end: both are granted, the whole party starts Sharpened with its crit chance reading 100+,
    /// the first attack spends only the attacker's Sharpened, and a won fight leaves every member at 2 MP.
    /// </summary>
    private static IEnumerator WhetstoneCanteen(HarnessContext ctx)
    {
        const string seed = Seed;
        yield return HarnessFlows.StartNewRun(ctx, seed, 0);
        if (!ctx.Passed) { yield break; }

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);

        // Catalog presence.
        foreach (string key in new[] { "whetstone", "canteen" })
        {
            ctx.Check(ExpeditionState.Instance.AddKeyItem(key), $"{key} is granted", null);
        }
        if (!ctx.Passed) { yield break; }

        // And the whole party crits.
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) { yield break; }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) { yield break; }

        BattleController bc = BattleController.Instance;
        // Only living player units are counted as the party for the Sharpened checks.
        List<BattleUnit> party = bc.playerUnits.Where(u => u.IsAlive()).Cast<BattleUnit>().ToList();
        ctx.Check(party.Count > 0 && party.All(IsSharpened), "every party member starts Sharpened",
            string.Join(", ", party.Select(u => $"{u.UnitName} {IsSharpened(u)}")));

        BattleUnit attacker = bc.currentUnit;
        ctx.Check(attacker.GetFinalStat("critchance") >= 100f, $"{attacker.UnitName}'s crit chance reads 100+",
            $"{attacker.GetFinalStat("critchance")}");
        yield return ctx.Screenshot("sharpened");

        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed) { yield break; }
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Attack asks for a target", true);
        if (!ctx.Passed) { yield break; }
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        // The attack counts as resolved when Sharpened is spent, the turn moves to someone else,
        // or the battle ends; the wait after it lets the turn fully pass before Sharpened is
        // checked.
        yield return ctx.WaitUntil(() => !IsSharpened(attacker) || bc.currentUnit != attacker || HarnessFlows.BattleOver(),
            15f, "the attack resolves", true);
        yield return ctx.WaitUntil(() => bc.currentUnit != attacker || HarnessFlows.BattleOver(), 15f, "the turn passes", true);
        ctx.Check(!IsSharpened(attacker), $"{attacker.UnitName}'s first attack crit and spent Sharpened", null);

        // Only one member crit; the rest of the party still has theirs.
        List<BattleUnit> rest = party.Where(u => u != attacker && u.IsAlive()).ToList();
        ctx.Check(rest.All(IsSharpened), "the rest of the party keeps theirs",
            string.Join(", ", rest.Select(u => $"{u.UnitName} {IsSharpened(u)}")));
        yield return ctx.Screenshot("after_first_attack");
        if (!ctx.Passed) { yield break; }

        // A won fight brings every member's MP back up to 2 from 0.
        foreach (BattlePlayer p in bc.playerUnits) { p.CurrMP = 0; }
        List<PartyMember> members = bc.playerUnits.Select(u => u.partyMember).ToList();
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) { yield break; }
        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f,
            "the rewards screen comes up", true);
        if (!ctx.Passed) { yield break; }

        // The expected MP is capped at each member's max MP; a member with max MP 1 is expected to
        // read 1, not 2.
        ctx.Check(members.All(m => Mathf.Approximately(m.CurrMP, Mathf.Min(2f, m.GetFinalStat("maxmp")))),
            "a won fight leaves every member at 2 MP from 0",
            string.Join(", ", members.Select(m => $"{m.Name} {m.CurrMP}/{m.GetFinalStat("maxmp")}")));
        yield return ctx.Screenshot("victory");
    }

#if false // written against ExpeditionState.library (LibraryState), BattleActionExecutorBehavior/ActionsLibrary, NextMoveDodger and action queues this game does not have
    /// <summary>
    /// Mindleech's post-attack Osmose, end to end through the real battle UI: a successful bite restores max(5, 8% enemy max HP,
    /// bite damage) and surfaces the "drew life—and magic" text after the hit; a Dodged bite restores nothing; speed-zero brittle
    /// enemies reject the bite; and the cloned Mindleech Fireball (no Osmose) stays inert.
    /// </summary>
    private static IEnumerator MindleechOsmose(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        LibraryState library = ExpeditionState.Instance.library;
        library.AddAvailability(new[] { "mindleech", "fireball", "atk1", "osmose" });
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        yield return HarnessFlows.EnterScenarioFormation(ctx, "mindleech_single_butterfly_bunny", 1, Seed);
        if (!ctx.Passed) { yield break; }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) { yield break; }
        BattleController bc = BattleController.Instance;

        List<BattleUnit> enemies = bc.enemyUnits.Cast<BattleUnit>().ToList();

        // Successful bite.
        BattleEnemy victim = (BattleEnemy)enemies[0];
        float maxHp = victim.MaxHP;
        ctx.Check(victim.speed == 15f && maxHp > 50f, $"fixture enemy: speed 15, maxHp {maxHp}");
        ctx.Check(library.IsKnown("osmose"), "the player already knows osmose",
            library.LearnPassiveFromSource("osmose") ? "anchor fragment: already known" : null);

        float maxMp = bc.currentUnit is BattlePlayer pu ? pu.Mp.Max : 0f;
        ctx.Check(maxMp > 0f, $"the casting allomancer has MP {maxMp} (magic text should show)");
        yield return ctx.Press(KeyBindingManager.GameAction.Down); // ATTACK -> COMMUNE
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm); // open target menu
        // Commune's target icons begin on the Player group; one Right reaches enemy 0, whose active Now Panel is armed first.
        yield return ctx.Press(KeyBindingManager.GameAction.Right);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm); // cast Mindleech on enemy 0
        var expectedBite = MathUtil.RoundAtPrecision(
            BattleActionExecutorBehavior.MindleechActionPower * BattleActionExecutorBehavior.MindleechAttackMultiplier, 0);
        ctx.Check(victim.CurrHP < 50f - 1f, $"the bite damaged enemy 0 ({victim.CurrHP}/{maxHp}; expect >= {expectedBite} direct)");
        float hpAfterBite = victim.CurrHP;

        // Wait for both the bite's Now Panel and the post-attack Osmose Now Panel, then capture the lit lines.
        BattleMessage biteMessage = null;
        yield return ctx.ScreenshotWhen(() =>
        {
            foreach (BattleMessage msg in BattleView.Instance.dialogueArea.ActiveMessages)
            {
                bool isUnhappy = msg.Text.Value.Contains("Unhappy:");
                if (isUnhappy) { biteMessage = msg; }
                if (!biteMessage) { continue; }
                bool biteFinished = ReferenceEquals(msg, biteMessage) || msg.startTime > biteMessage.startTime;
                if (biteFinished && msg.Text.Value.Contains("You drew life")) { return true; }
            }
            return false;
        }, "mindleech_osmose");

        ctx.Check(biteMessage, "the bite surfaced its unhappy feeling on the Now Panel");
        // The expected restore is the largest of the floor, 8% of max HP rounded, and the rounded
        // bite damage; for example, with max HP 100 that is the largest of the floor, 8 and the
        // bite damage.
        int expectedRestore = (int)Mathf.Max(BattleActionExecutorBehavior.MindleechOsmoseMinRestore,
            Mathf.Max(MathUtil.RoundAtPrecision(maxHp * BattleActionExecutorBehavior.MindleechOsmoseMaxHpFraction, 0), expectedBite));
        // The expected HP after healing is capped at the victim's max HP.
        float expectedHpAfter = Mathf.Min(maxHp, hpAfterBite + expectedRestore);
        // Restore = Max(floor, max(8% max, damage)) — the monotone "at least as useful a hit" law, HP side.
        ctx.Check((int)Mathf.Max(BattleActionExecutorBehavior.MindleechOsmoseMinRestore,
            Mathf.Max(MathUtil.RoundAtPrecision(maxHp * BattleActionExecutorBehavior.MindleechOsmoseMaxHpFraction, 0),
                      MathUtil.RoundAtPrecision(BattleActionExecutorBehavior.MindleechActionPower * BattleActionExecutorBehavior.MindleechAttackMultiplier, 0)))
            >= BattleActionExecutorBehavior.MindleechOsmoseMinRestore, "Osmose restore >= floor (law)");

        // HP/restore are pinned by deterministic arithmetic above; MP restore is verified via the battle log below (MP bar restore is min(8,10)=8).
        ctx.Check(Mathf.Approximately(victim.CurrHP, expectedHpAfter), $"Osmose healed to {expectedHpAfter}/{maxHp}");

        string texts = string.Join(" ", BattleView.Instance.dialogueArea.ActiveMessages.Select(m => m.Text.Value));
        ctx.Check(texts.Contains("You drew life"), $"HP-only mood text present ({texts})");
        ctx.Check(texts.Contains("It feels your magic"), $"magic text present ({texts})");

        // The Osmose log entry (executed after the bite) must show an actual restore, not just Restore 0.
        bool sawOsmoseRestore = false;
        string osmoseEntryDescription = "";
        // Scan the controller-owned executed queue live, by index. Do not snapshot it: repeated enemies are
        // recycled CombatEngine states, so their identity and timing frames change after the battle ends.
        for (int i = 0; i < bc.executedQueue.Count; i++)
        {
            ActionQueue q = bc.executedQueue[i];
            if (q.Action?.Id != "osmose") { continue; }
            osmoseEntryDescription = q.Description ?? "";
            if (q.Description.Contains("Happiness")) { sawOsmoseRestore = true; }
        }
        ctx.Check(sawOsmoseRestore, $"Osmose log reports a happiness restore ({osmoseEntryDescription})");

        // Dodged bite (forced — the same posture as the burn scenario's forced Dodge).
        NextMoveDodger dodger = enemies[1].gameObject.AddComponent<NextMoveDodger>();
        dodger.dodgesRemaining = 1;
        float before2 = enemies[1].CurrHP, max2 = enemies[1].MaxHP;
        // The Down then Confirm presses repeat the menu route used for the first bite.
        yield return ctx.Press(KeyBindingManager.GameAction.Down);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // From the Player group, one Right lands on enemy 0; two Rights reach enemy 1.
        yield return ctx.Press(KeyBindingManager.GameAction.Right);
        yield return ctx.Press(KeyBindingManager.GameAction.Right);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // The screenshot waits until the newest log entry contains "Dodged".
        yield return ctx.ScreenshotWhen(() => LastEntry(bc)?.Description.Contains("Dodged") == true, "mindleech_osmose_dodge");
        float before2Final = enemies[1].CurrHP;
        var lastEntry = LastEntry(bc);
        ctx.Check(lastEntry != null && lastEntry.Description.Contains("Dodged"), $"dodge entry ({lastEntry?.Description})");
        ctx.Check(Mathf.Approximately(before2, 50f) && Mathf.Approximately(before2Final, 50f), "dodged bite did not heal the untouched enemy");

        // Speed-0 brittle rejection (smoke manifesto's weak-cost lesson): fragile/soft give speed 0; massive stoneskin (and icon/boss) stay 15.
        float best = 0f; bool rejected = false; UnityEngine.Object rejectedEnemy = null;
        // Distinct template ids cover soft(0)/fragile(0)/massive(15)/icon(15)/boss(15) and every armored variant that still keeps speed 0.
        foreach (FormationData encounter in Resources.LoadAll<FormationData>("Formations").Where(f => f.encounterTier == 4))
        {
            yield return HarnessFlows.EnterEncounter(ctx, encounter, 1, $"{Seed}:{encounter.name}");
            if (!ctx.Passed) { yield break; }
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) { yield break; }
            foreach (BattleEnemy enemy in bc.enemyUnits)
            {
                float sp = enemy.speed;
                if (sp > best) { best = sp; }
                bool br = BattleLog.IsIconBossOrMassive(enemy);
                // The rule checked here is that icon, boss or massive enemies read speed
                // 15 and every other enemy reads 0; only speed-0 enemies go on to the bite test.
                ctx.Check(sp == (br ? 15f : 0f), $"{enemy.UnitName} in {encounter.name} speed {sp}, brittle {enemy.isBrittle}");
                if (sp != 0f) { continue; }
                rejectedEnemy = enemy;
                float hp0 = enemy.CurrHP;
                yield return HarnessFlows.ActivateBattleCommand(ctx, "mindleech");
                if (!ctx.Passed) { yield break; }
                // Speed is raised past 15 only for the CanExecute probe and then put back to the
                // value read, so the final check can require speed 0 again and an unchanged HP.
                enemy.speed = 16f;
                rejected = !BattleActionExecutorActionsLibrary.Instance.CanExecute("mindleech", enemy);
                enemy.speed = sp;
                ctx.Check(Mathf.Approximately(enemy.speed, 0f) && ActionQueueFor(bc, "mindleech", enemy) == null
                    && Mathf.Approximately(enemy.CurrHP, hp0) && rejected
                    && !BattleActionExecutorActionsLibrary.Instance.CanExecute("mindleech", enemy),
                    $"speed-0 {enemy.UnitName} rejected directly and by queue");
            }
        }
        ctx.Check(best <= 15f, "no Mindleech armor carries speed above 15");

        // Cloned Mindleech Fireball: allomancer-original-only (library absence) — do not craft a Mindleech Fireball combo at all.
        library.Remove("mindleech_fireball");
        ctx.Check(GameDatabase.Instance.GetAction("mindleech_fireball") != null
                  && !library.AvailableIds().Contains("mindleech_fireball"),
                  "the clone exists in the catalog but yielded nothing (library absence)");

        ctx.Check(rejected, "the rejected speed-0 target stays permanently unbiteable through Lua");
        yield return ctx.Screenshot("mindleech_osmose_end");
    }
#endif

    // --- Burn text redesign ---

#if false // written against FormationData/FormationResolver, ExpeditionState.allomancyState/library, EnemyBurPopup and BattleLog.Burning, which this game does not have
    /// <summary>Command-side Fireball against every live fixture enemy; <paramref name="formation"/> empty keeps the packaged singleton.</summary>
    private static IEnumerator BurnText(HarnessContext ctx, string formation, params int[] amounts)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.library.AddAvailability(new[] { "fireball" });
        ExpeditionState.Instance.allomancyState.StampUnlearned(450);
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        FormationData burnFormation = FormationResolver.Resolve(formation, null, 1, false, Seed);
        if (!string.IsNullOrEmpty(formation) && !ctx.Check(burnFormation != null, $"formation {formation} resolves", formation)) { yield break; }
        yield return HarnessFlows.EnterScenarioFormation(ctx, formation);
        if (!ctx.Passed) { yield break; }

        // One mixed Fireball at a time so the audit reads each read-site's exact amount.
        for (int i = 0; i < amounts.Length; i++)
        {
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) { yield break; }
            // With no formation, every pass after the first enters a fresh battle, because the
            // previous Fireball has already spent that fight's enemies.
            if (string.IsNullOrEmpty(formation) && i > 0)
            {
                yield return HarnessFlows.EnterFirstBattle(ctx);
                if (!ctx.Passed) { yield break; }
                yield return HarnessFlows.WaitForPlayerTurn(ctx);
                if (!ctx.Passed) { yield break; }
            }
            BattleController battle = BattleController.Instance;
            // Each enemy is dropped to 1 HP before the cast, so the burn amount decides the log
            // line and the popup text.
            foreach (BattleEnemy enemy in battle.enemyUnits) { enemy.ReceiveDamage(enemy.CurrHP - 1f); }
            int logMark = BattleLog.Entries.Count;
            // Popups that are already open are counted first, so only popups created after this
            // point can satisfy the popup check; the count stays 0 when popups are off.
            int open = GameplayOptions.Instance.inkConcentrationBurPopups ? EnemyBurPopup.Active.Count : 0;
            yield return HarnessFlows.ActivateBattleCommand(ctx, "fireball");
            // The target count comes from the newest action stage, so only the first `targets`
            // entries of `amounts` are ever checked; any extra amounts are skipped.
            int targets = battle.actionStages[^1].actionQueue.Executor.ActionExecuted.ActionTargets.Count;
            for (int t = 0; t < amounts.Length; t++)
            {
                if (t >= targets) { break; }
                int burnAmount = amounts[t];
                // A target that shows no burn is skipped instead of failed, so a Fireball that did
                // not ignite it does not stall the wait below.
                if (BattleLog.Burning(battle.enemyUnits[t]) == 0) { continue; }
                yield return ctx.WaitUntil(() =>
                    !string.IsNullOrEmpty(HarnessFlows.TextSince(logMark, $"{BattleLog.Name(battle.enemyUnits[t])} burns through [{burnAmount} ink].")),
                    15f, $"target {t + 1} logs the read {burnAmount}");
                string text = HarnessFlows.TextSince(logMark, $"{BattleLog.Name(battle.enemyUnits[t])} burns through [{burnAmount} ink].");
                string hp = $"HP -{burnAmount}";
                if (burnAmount >= 5 && GameplayOptions.Instance.inkConcentrationBurPopups)
                {
                    yield return ctx.WaitUntil(() =>
                    {
                        // Scanning starts at the pre-cast popup count, so an earlier popup with
                        // the same owner and text cannot match.
                        for (int i = open; i < EnemyBurPopup.Active.Count; i++)
                        {
                            if (EnemyBurPopup.Active[i].owner == battle.enemyUnits[t] && EnemyBurPopup.Active[i].Text.text == hp) { return true; }
                        }
                        return false;
                    }, 10f, $"target {t + 1} logs and pops {hp}", true);
                    // The log text is read again without the trailing period and compared to the
                    // first read; any difference fails the "pops once" check.
                    ctx.Check(HarnessFlows.TextSince(logMark, $"{BattleLog.Name(battle.enemyUnits[t])} burns through [{burnAmount} ink]") == text,
                        $"target {t + 1} pops once");
                }
            }
            ctx.Check(!HarnessFlows.TextSince(logMark, $"[{amounts[0]} ink]").Contains("removing"), "no coin-line layers leak");
            yield return ctx.Screenshot($"burn_text_{i + 1}");
            // A named formation runs a single pass; only the packaged singleton (empty formation)
            // re-enters a new battle for each later amount.
            if (!string.IsNullOrEmpty(formation)) { break; }
        }
    }
#endif

    // --- Coiled Spring and the keys ---

#if false // written against LibraryState, ActionCommandTray and a global CoiledSpring spell class this game does not have (its coiled_spring is a key item)
    /// <summary>Coiled Spring end to end on the live battle UI: the committed selection line "Ocean".."Use Telegraph Guide", the
    /// tray's down/up arrows at the command's two stack ends, the Up routing, and — after both moves queue — the unchanged
    /// conjured read for Coiled Spring next to the inline invisible ATTACK beat text.</summary>
    private static IEnumerator CoiledSpring(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        LibraryState library = ExpeditionState.Instance.library;
        // The library's last mutation line is logged only when learning actually happened, that
        // is, when the call returns true.
        if (library.LearnPassiveFromSource("coiled_spring")) { Debug.Log(library.LastMutationLine); }
        ctx.Check(library.IsKnown("coiled_spring"), "Coiled Spring joins the known set");
        if (!ctx.Passed) { yield break; }

        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) { yield break; }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) { yield break; }
        BattleController bc = BattleController.Instance;
        BattlePlayer caster = bc.currentPlayer;
        ctx.Check(caster != null, "it is a player's turn to command");
        if (!ctx.Passed) { yield break; }

        // Coiled Spring is Individual, so the committed step after naming Ocean is the "Choose Target" line, and its Up arrow
        // goes back up the same stack.
        bc.BeginActionSelection("coiled_spring");
        // The wait below confirms that the selection armed before the tray's arrows are read.
        yield return ctx.WaitUntil(() => bc.IsActionArmed, 5f, "Ocean arms the pending selection");
        if (!ctx.Passed) { yield break; }
        yield return ctx.ScreenshotWhen(() => ActionCommandTray.Instance.IsAdvancingCommittedSelection, "coiled_spring_target_prompt");
        ctx.Check(ActionCommandTray.Instance.BackText.text == "Use Telegraph Guide" && ActionCommandTray.Instance.ForwardText.text == "Choose Target",
            "the committed selection's arrows retarget (down -> base action name, up -> the next step)",
            $"down {ActionCommandTray.Instance.BackText}, up {ActionCommandTray.Instance.ForwardText}");

        // Up — the command's behind-key (FocusCommandAction's multi-target toggle) — returns the selection to its base action.
        yield return ctx.Press(KeyBindingManager.GameAction.ToggleMultiTarget, 3);
        ctx.Check(bc.IsActionArmed && bc.currentAction.action.Id == "coiled_spring", "Up returns to Coiled Spring's own command line");

        // Down walks off the other end of the stack.
        yield return ctx.Press(KeyBindingManager.GameAction.TelegraphNotesKey, 3);
        yield return ctx.WaitUntil(() => !bc.IsActionArmed, 5f, "Down disarms the selection at the stack's top");
        ctx.Check(caster.CurrMP == caster.Mp.Max, "no MP was spent on a selection that was never committed");

        // Queue Ocean, queue Coiled Spring, and both moves land live on the player's Now Panel: Ocean's conjured read stays
        // Coiled Spring's own (amount in color, the setting text already spent), its FIRST-step cost is Thre-10 (the wired
        // companion descriptor), and its beat strikes every target.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "telegraph_notes", "Ocean");
        yield return HarnessFlows.ActivateBattleCommand(ctx, "spring_tutorial", "Ocean");
        // After both commands the caster is expected at 0 MP, the whole 10 having gone to Coiled
        // Spring.
        ctx.Check(caster.CurrMP == 0, $"both moves spend their full color, {caster.CurrMP} left of 10 (Coiled Spring -10, Ocean -0)");
        yield return ctx.WaitUntil(() =>
        {
            foreach (BattleMessage msg in BattleView.Instance.dialogueArea.ActiveMessages)
            {
                if (msg.Text.Value.Contains("spring_tutorial")) { return true; }
            }
            return false;
        }, 20f, "both queued moves are live on a Now Panel", true);
        BattleMessage springMessage = null, beatMessage = null;
        // The first matching message of each kind is taken; beatMessage may stay null, and
        // beatLine falls back to an empty string so the checks below fail instead of throwing.
        foreach (BattleMessage msg in BattleView.Instance.dialogueArea.ActiveMessages)
        {
            if (springMessage == null && msg.Text.Value.Contains("spring_tutorial")) { springMessage = msg; }
            if (beatMessage == null && msg.Text.Value.Contains("beatTutorial")) { beatMessage = msg; }
        }
        ctx.Check(springMessage != null, "Coiled Spring's chart entry is live on the Now Panel");
        ctx.Check(beatMessage != null, "the ATTACK beat's chart entry is live too (the cast asks for a target, so both queued)");
        if (springMessage == null) { yield break; }

        string springLine = springMessage.Text.Value, beatLine = beatMessage == null ? "" : beatMessage.Text.Value;
        TutorialSpell spell = global::CoiledSpring.SpellFromId("ocean");
        ctx.Check(global::CoiledSpring.DescribeCommand(spell) != null, "the committed selection line resolves against the command");
        ctx.Check(global::CoiledSpring.CommittedCommand(spell) == "spring_tutorial", "Ocean's committed command is Coiled Spring itself (the absent part leaves it alone)");
        ctx.Check(!string.Equals(global::CoiledSpring.DescribeCommand(spell), "spring_tutorial", System.StringComparison.Ordinal),
            "the tray's read is the per-spell selection line, not the bare command id");
        ctx.Check(global::CoiledSpring.AbsentPartText(spell) == "Use Telegraph Guide", "the down arrow names the absent part's own action");
        ctx.Check(springLine.Contains("10"), $"the conjured line carries Coiled Spring's own read (MP in color) ({springLine})");
        ctx.Check(springLine.Contains("ocean_spring_ritual") && springLine.Contains("invisible_beat_sway") && beatLine.Contains("ocean_spring_ritual") && beatLine.Contains("invisible_beat_sheen"),
            $"Ocean's cues show Coiled Spring's still_tide_sway and the inline {global::CoiledSpring.ActivationText} beat it wired while keeping both named effects");
        ctx.Check(!beatLine.Contains("invisible_beat_sway"),
            "Coiled Spring's own cue never leaks onto the beat (earned cues belong to their own companion)");

        // The unearned read: wipe the earn, rebuild both commands' chart lists, and the very numbers the player just paid change.
        library.RevokeEarn();
        yield return HarnessFlows.Activate(ctx, "RetryButton", KeyBindingManager.GameAction.NavigateDown);
        // Re-queue both actions revoked so the unearned cue read is re-verifiable on live messages (the library earn is revoked).
        yield return HarnessFlows.ActivateBattleCommand(ctx, "telegraph_notes", "Ocean");
        yield return HarnessFlows.ActivateBattleCommand(ctx, "spring_tutorial", "Ocean");
        yield return ctx.ScreenshotWhen(() =>
        {
            foreach (BattleMessage msg in BattleView.Instance.dialogueArea.ActiveMessages)
            {
                string text = msg.Text.Value;
                if (text.Contains("spring_tutorial") && text.Contains("still_tide_sway")) { return true; }
            }
            return false;
        }, "coiled_spring_unearned", "unearned Coiled Spring shows still_tide_sway");
    }
#endif

    private static IEnumerator WindUpKey(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);

        // Fixed base stats, so the key's +5 Arms / -5 Brains reads exactly.
        const string key = "wind_up_key";
        List<PartyMember> preKey = state.party.PartyMembers.ToList();
        // Base stats are pinned to 10/10 so the key's effect reads exactly: Arms 10 -> 15 and
        // Brains 10 -> 5.
        foreach (PartyMember m in preKey) { m.SetBaseStat("arms", 10f); m.SetBaseStat("brains", 10f); }
        Dictionary<PartyMember, (float pArms, float pBrains)> before =
            preKey.ToDictionary(m => m,
                                m => (m.GetFinalStat("arms"), m.GetFinalStat("brains")));
        bool granted = state.AddKeyItem(key);
        ctx.Check(granted, $"{key} is granted", null);
        if (!ctx.Passed) { yield break; }
        bool shaped = preKey.All(m =>
            Mathf.Approximately(m.GetFinalStat("arms"), before[m].pArms + 5f) && Mathf.Approximately(m.GetFinalStat("brains"), before[m].pBrains - 5f));
        ctx.Check(shaped, "every member has +5 Arms and -5 Brains outside battle (the status screen's numbers)",
            string.Join(", ", preKey.Select(m => $"arms {before[m].pArms} -> {m.GetFinalStat("arms")}, brains {before[m].pBrains} -> {m.GetFinalStat("brains")}")));

        // In-battle shift: each ended turn moves one Arms into Brains for the member who ended it.
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) { yield break; }
        BattleController bc = BattleController.Instance;
        List<BattleUnit> party = bc.playerUnits.Cast<BattleUnit>().ToList();
        List<BattleUnit> enemies = bc.enemyUnits.Cast<BattleUnit>().ToList();
        // A 50000 max HP bonus keeps every enemy alive through all six turns, so the loop never
        // ends early on a won fight.
        foreach (BattleUnit e in enemies) { e.AddBattleModifier("maxhp", 50000f, StatModifierType.Flat, "harness"); e.CurrHP = e.MaxHP; }
        Dictionary<BattleUnit, int> ended = party.ToDictionary(u => u, _ => 0);

        int turn = 1;
        // Six turns across the party make sure at least one member ends two turns, which the
        // stacking check after the loop relies on.
        while (turn <= 6)
        {
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) { yield break; }
            BattleUnit cur = bc.currentUnit;
            if (!ctx.Check(ended.ContainsKey(cur), $"turn {turn}: a party member is up", cur?.UnitName)) { yield break; }
            int n = ended[cur];

            // A member who has ended n turns should start this turn at -n Arms and +n Brains; for
            // example, after 2 ended turns the shift reads -2 / +2.
            ctx.Check(Mathf.Approximately(WindUpShift(cur, "arms"), -n) && Mathf.Approximately(WindUpShift(cur, "brains"), n),
                $"turn {turn}: {cur.UnitName} starts it shifted by its {n} ended turn(s)",
                $"arms {WindUpShift(cur, "arms")}, brains {WindUpShift(cur, "brains")}");

            float armsBefore = cur.GetFinalStat("arms"), brainsBefore = cur.GetFinalStat("brains");
            float armsAt = armsBefore, brainsAt = brainsBefore;
            int logMark = BattleLog.Entries.Count;
            yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
            if (!ctx.Passed) { yield break; }
            yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Attack asks for a target", true);
            if (!ctx.Passed) { yield break; }
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            // Only the first turn waits for the Brains half by itself and screenshots it; the text
            // takes a short wait to settle before the capture.
            if (turn == 1)
            {
                yield return ctx.WaitUntil(() => Mathf.Approximately(WindUpShift(cur, "brains"), n + 1), 30f, "turn 1: the Brains half lands", true);
                if (!ctx.Passed) { yield break; }
                yield return ctx.Wait(0.3f);
                yield return ctx.Screenshot("turn1_brains_text");
            }
            // The Arms half lands as the turn ends; read the final stats right then.
            yield return ctx.WaitUntil(() =>
            {
                if (!Mathf.Approximately(WindUpShift(cur, "arms"), -(n + 1))) { return false; }
                armsAt = cur.GetFinalStat("arms");
                brainsAt = cur.GetFinalStat("brains");
                return true;
            }, 30f, $"turn {turn}: {cur.UnitName}'s turn ends", true);
            if (!ctx.Passed) { yield break; }
            ended[cur] = n + 1;
            ctx.Check(Mathf.Approximately(WindUpShift(cur, "brains"), n + 1),
                $"turn {turn}: ending it moves 1 Arms into Brains (-{n + 1} / +{n + 1} so far)",
                $"arms {WindUpShift(cur, "arms")}, brains {WindUpShift(cur, "brains")}");
            ctx.Check(Mathf.Approximately(armsAt, armsBefore - 1f) && Mathf.Approximately(brainsAt, brainsBefore + 1f),
                $"turn {turn}: {cur.UnitName}'s Arms and Brains read one lower and one higher",
                $"arms {armsBefore} -> {armsAt}, brains {brainsBefore} -> {brainsAt}");
            // Every party member's shift must still equal its own ended-turn count, so an ending
            // turn moves only the member who ended it.
            ctx.Check(party.All(u => Mathf.Approximately(WindUpShift(u, "arms"), -ended[u]) && Mathf.Approximately(WindUpShift(u, "brains"), ended[u])),
                $"turn {turn}: nobody else shifts",
                string.Join(", ", party.Select(u => $"{u.UnitName} {WindUpShift(u, "arms")}/{WindUpShift(u, "brains")} ({ended[u]} ended)")));

            // The battle log names the shift as one accounting entry per turn.
            string logName = Normalized(BattleLog.Name(cur));
            List<string> logLines = BattleLog.Entries.Skip(logMark).Select(e => Normalized(e.Text))
                .Where(t => t.Contains(" gets ")).ToList();
            ctx.Check(logLines.Any(t => t.Contains(logName + " gets +1 BRAINS")) && logLines.Any(t => t.Contains(logName + " gets -1 ARMS")),
                $"turn {turn}: {cur.UnitName}'s shift shows (+1 BRAINS and -1 ARMS logged)", string.Join(" / ", logLines));

            if (turn == 1)
            {
                yield return ctx.Wait(0.3f);
                yield return ctx.Screenshot("turn1_arms_text");
            }
            turn++;
        }
        ctx.Check(ended.Values.Any(v => v >= 2), "someone ended two turns, so the shift stacks", string.Join(", ", party.Select(u => $"{u.UnitName} {ended[u]}")));
        ctx.Check(enemies.All(e => !e.battleModifiers.Any(m => m.Source == "wind_up_key_shift")), "no enemy ever shifts", null);
        yield return ctx.Screenshot("after_six_turns");
    }

#if false // written against BattleVisualDatabase spell-tail profiles, which this game has no counterpart of
    private static IEnumerator SpellbladeBigPicture(HarnessContext ctx)
    {
        // The spell-tail override is applied only around the Big Picture run and then cleared; the
        // final check requires the inner run to finish with nothing left to yield and no failed
        // check.
        BattleVisualDatabase.OverrideSpellTailProfileForTesting("training_fireball", "gold_trail_48_16", 48f, 16f);
        IEnumerator tray = BigPictureTip(ctx);
        // The inner coroutine is stepped by hand rather than yielded whole, so the override can be
        // cleared right after it ends.
        while (tray.MoveNext()) { yield return tray.Current; }
        BattleVisualDatabase.ClearSpellTailProfileTestingOverrides();
        ctx.Check(!tray.MoveNext() && ctx.Passed, HarnessFlows.Diagnostic);
    }
#endif

    /// <summary>The Big Picture tip lands on Fireball's first multi-target aim, points at the multi-target key, and paging
    /// through it with Confirm never toggles the selection.  The toggle key works once the tip is closed.</summary>
    private static IEnumerator BigPictureTip(HarnessContext ctx)
    {
        // Only the Big Picture tip can show: every other tip is marked seen.
        TutorialTips.ForceEnabled = true;
        TutorialTips.MarkSeenForTests(TutorialTips.AllIds.Where(id => id != "big_picture").ToList());
        // The finally block resets ForceEnabled to null even when a check stops the run early with
        // yield break.
        try
        {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        // Every member knows Big Picture and Fireball, with the MP to cast it.
        foreach (PartyMember m in ExpeditionState.Instance.party.PartyMembers)
        { m.LearnPassive("big_picture"); m.LearnActive("fireball"); m.CurrMP = m.GetFinalStat("maxmp"); }

        yield return HarnessFlows.EnterFormation(ctx, "soldier_butterfly_bunny");
        if (!ctx.Passed) { yield break; }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) { yield break; }
        BattleController bc = BattleController.Instance;
        ctx.Check(bc.enemyUnits.Count(u => u.IsAlive()) > 1, "the fight has several enemies", $"{bc.enemyUnits.Count(u => u.IsAlive())}");

        // Aiming Fireball with several enemies up brings the tip.
        bc.BeginActionSelection("fireball");
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "big_picture", 5f,
            "aiming Fireball at several enemies brings the Big Picture tip", true);
        if (!ctx.Passed) { yield break; }
        yield return ctx.Wait(0.5f);

        List<Rect> arrowRects = new List<Rect>();
        TutorialTargets.Resolve("multi_target_prompt", arrowRects);
        ctx.Check(arrowRects.Count > 0, "the tip's arrow finds the multi-target key icon", null);
        yield return ctx.Screenshot("big_picture_tip");

        // The multi-target key does nothing while the tip is up.
        yield return ctx.Press(KeyBindingManager.GameAction.ToggleMultiTarget, 3);
        // Two frames let the key press reach the selection before the toggle state is read.
        yield return ctx.Frames(2);
        ctx.Check(!bc.currentAction.IsMultiTargetToggled && TutorialTips.CurrentTipId == "big_picture",
            "the multi-target key does nothing while the tip is up", null);

        // Confirm pages through the tip.
        for (int page = 0; page < 4 && TutorialTips.CurrentTipId == "big_picture"; page++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(TutorialTips.CurrentTipId == null && bc.IsTargetSelecting,
            "paging through the tip leaves Fireball's cursor up", TutorialTips.CurrentTipId ?? "closed");
        if (!ctx.Passed) { yield break; }

        // Outside a tooltip the same key is the game's binding, and Fireball covers several enemies at once.
        yield return ctx.Press(KeyBindingManager.GameAction.ToggleMultiTarget, 3);
        yield return ctx.Frames(2);
        // targets may be null; it falls back to an empty list so the count check fails instead of
        // throwing.
        List<BattleUnit> targets = bc.currentAction.targets?.ToList() ?? new List<BattleUnit>();
        ctx.Check(bc.currentAction.IsMultiTargetToggled && targets.Count > 1,
            "after the tip, the key aims Fireball at every enemy", string.Join(", ", targets.Select(u => u.UnitName)));
        yield return ctx.Screenshot("fireball_multi_aimed");
        }
        finally { TutorialTips.ForceEnabled = null; }
    }

    // A log line as the player reads it: markup stripped, spaces run together.
    private static string Normalized(string text) => System.Text.RegularExpressions.Regex.Replace(StripTags(text ?? ""), "\\s+", " ").Trim();
}
