/*
 * Drives end-to-end play-through scenarios for the ascension rules as Unity coroutines that a
 * HarnessContext steps through, pressing bound keys, waiting on game state and recording checks,
 * logs and screenshots. Scenario plays one Ascension 10 run from the title screen through the
 * picker, a hallway fight, a rest site, an elite fight and both final bosses, using WinFight,
 * AttackOnce, FinishVictory and AdvanceLevelUps. Alongside it, KeepPartyStanding runs as a
 * separate coroutine on the HarnessHost and refills party HP every frame. EliteStats instead
 * generates many maps per act through MeasureMaps, CountElites and AverageWalk, and compares elite
 * shares between Ascension 0 and 1. It changes the shared EliteTerritory settings and the
 * ExpeditionState act and level in place, then restores them. RiftNoChampion enters one act 4
 * formation and checks its Champion traits and Fury.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Scenarios for the ascension-level rules: the picker, Wounded, rest sites, Champions and Battle
/// Fury, the share of elite rooms on the maps, the twin finale, and the Rift's fights without
/// Champions.
///
/// In battle, each party turn the scenario pins one living enemy to 1 HP and 0 barrier, so a
/// fight is won through AttackOnce().
/// </summary>
public static class HarnessAscension
{
    /// <summary>
    /// The party's barrier while it is being held standing.
    /// </summary>
    private const float StandingBarrier = 99999f;
    // ---------------------------------------------------------------- Run wiring

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // A fresh run at Ascension 10: the picker, the party Wounded, the rest site, Battle Fury
        // and Champions, the floor box, the twin finale.

        // ---------------------------------------------------------- Picker
        yield return ctx.WaitUntil(
            () => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads");
        // A failed wait leaves ctx.Passed false, and every later step needs the title screen, so
        // the scenario ends here rather than failing again and again.
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        // Keyboard mode is requested before the picker opens, since every picker step below is a
        // bound key press.
        CursorModeService.RequestKeyboardMode(true);
        // With the selectable maximum forced to 10, the picker's highest unlocked level is 10,
        // whatever the saved progress; it is cleared again once the run has started.
        AscensionPicker.ForceSelectableMax = 10;
        UnityEngine.Object.FindAnyObjectByType<StartScreen>().StartSlayMapRun();
        yield return ctx.WaitUntil(() => AscensionPicker.IsOpen, 5f, "NEW RUN opens the ascension picker");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        ctx.Check(PickerHeader() == "ASCENSION 10", "the picker opens on the highest unlocked level", PickerHeader());
        yield return ctx.Screenshot("picker_a10");

        // Each Up lowers the selected level by one, so three presses from 10 land on 7, which the
        // check below expects.
        for (int i = 0; i < 3; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp, 3);
        yield return ctx.Wait(0.3f);
        ctx.Check(PickerHeader() == "ASCENSION 7", "Up moves to a lower level and its layers show", PickerHeader());
        yield return ctx.Screenshot("picker_a7");

        // Cancel must leave the picker without starting a run, so the title screen is checked to
        // still be present.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !AscensionPicker.IsOpen, 3f, "Cancel closes the picker");
        if (!ctx.Passed) yield break;
        ctx.Check(UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
            "the title screen is still there after Cancel");

        // Ascension 10 from here on.
        yield return ctx.Wait(0.3f);
        UnityEngine.Object.FindAnyObjectByType<StartScreen>().StartSlayMapRun();
        yield return ctx.WaitUntil(() => AscensionPicker.IsOpen, 5f, "the picker opens again");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        // The reopened picker is expected to start again on the highest level, 10, so a single
        // Confirm starts the Ascension 10 run.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "Confirm on Ascension 10 starts the run");
        if (!ctx.Passed) yield break;
        // Cleared only after the map is ready, so the forced maximum covers both picker openings
        // and does not carry into later play.
        AscensionPicker.ForceSelectableMax = null;

        // Passing false to this wait, together with the loop below, tolerates the field menu not
        // opening: Cancel is pressed only while FieldMenuOpen reports true, at most eight times.
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 10f, "opening field menu", false);
        yield return ctx.Wait(0.5f);
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Wait(0.4f);
        }

        // The seed of the run the picker started, so this scenario can be played again on the same
        // map.
        ExpeditionState state = ExpeditionState.Instance;
        // The seed is only logged; nothing in the scenario reads it back.
        ctx.Log("seed " + state.seed);

        ctx.Check(state.AscensionLevel == 10, "the run is at Ascension 10", state.AscensionLevel.ToString());
        var floor = UnityEngine.Object.FindAnyObjectByType<FloorCounterUI>();
        string floorText = floor?.GetComponentInChildren<TMP_Text>()?.text;
        // The floor box text is read from the first TMP_Text under the FloorCounterUI; a missing
        // counter or text gives null, which fails the check.
        ctx.Check(floorText != null && floorText.StartsWith("A10 - Floor"), "the floor box reads A10", floorText);

        // The elite count here is only logged; the elite-share checks live in EliteStats.
        int eliteRooms = Map.MapView.Instance.MapNodes.Count(cell => cell.Node.nodeType == Map.NodeType.EliteEnemy);
        ctx.Log($"elite nodes on the act 1 map: {eliteRooms}");
        yield return ctx.Screenshot("map");

        // A second party member.
        var wizard = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("wizard", null, null);
        state.AddPartyMember(wizard);

        // Every member's row before the first fight, so a Back Attack can be recognised from a
        // changed row.
        var rowsBefore = state.party.PartyMembers.ToDictionary(m => m, m => m.Position.Row);

        // Berserker is switched off for the run: the harness deliberately takes a member down.
        foreach (PartyMember pm in state.party.PartyMembers)
        {
            // Only a Berserker sigil that is present and active is switched off, and only those
            // are logged.
            if (pm.AllKnownPassives.TryGetValue("berserker", out PassiveInstance berserker) &&
                berserker.isActive)
            {
                berserker.isActive = false;
                ctx.Log(pm.Name + "'s Berserker sigil switched off");
            }
        }

        // The party holds itself standing for the whole scenario: every living member is healed
        // back to full as soon as it loses HP.
        UnityEngine.Object.FindAnyObjectByType<HarnessHost>().StartCoroutine(KeepPartyStanding());
        ctx.Log("keeping the party standing through every fight");

        ctx.Log("the wizard's personality: " + wizard.Personality?.passiveId);

        // ---------------------------------------------------------- Hallway fight

        yield return HarnessFlows.EnterFormation(ctx, "four_soldiers_two_bulldogs");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1.0f);

        var bc = BattleController.Instance;
        ctx.Check(Ascension.EncounterKind() == "normal", "a hallway fight reads as normal", Ascension.EncounterKind());

        // Only living enemies are checked; a Fury count of -1 from FuryTurns means no Fury and
        // fails the range.
        var bcEnemies = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
        // A normal fight allows 1 to 7 Fury turns; the elite fight below allows up to 9 and the
        // boss up to 12.
        ctx.Check(bcEnemies.All(e => FuryTurns(e) >= 1 && FuryTurns(e) <= 7),
            "every enemy has a Fury count of at most 7",
            string.Join(", ", bcEnemies.Select(e => $"{e.UnitName} {FuryTurns(e)}")));

        // At A10 an enemy has its full max HP; below Ascension 5 the cushion cuts its HP, its
        // weapon damage, its charge speed and the healing of rests.
        foreach (BattleEnemy enemy in bcEnemies.OfType<BattleEnemy>())
        {
            // The base max HP comes from the enemy's JSON derivedStats, with the key matched
            // case-insensitively; a missing key gives 0, which the next line skips, as it does
            // minions.
            float baseHp = enemy.enemyMember.enemyHeader.Json.derivedStats
                .FirstOrDefault(kv => kv.Key.ToLowerInvariant() == "maxhp").Value;
            if (baseHp <= 0 || enemy.member.HasStatus("minion")) continue;

            // The 0.6 tolerance allows for HP being rounded; for example, a base of 180 passes
            // with any final value from 179.41 to 180.59.
            ctx.Check(Mathf.Abs(enemy.GetFinalStat("maxhp") - baseHp) < 0.6f,
                $"at A10 {enemy.UnitName} has its full max HP",
                $"{enemy.GetFinalStat("maxhp")} vs {baseHp}");

            // The A10 values are captured before the loop changes the level; each later
            // GetFinalStat call is read again after the level changes, so the checks measure how
            // the current AscensionLevel shapes the stats.
            float baseDamage = enemy.GetFinalStat("outgoingphysicaldamagepercent");
            float baseSpellCharge = enemy.GetFinalStat("spellchargespeed");
            float baseSkillCharge = enemy.GetFinalStat("skillchargespeed");

            // Levels 0 and 4 are below the cutoff of 5 and expect the cushion multipliers; level 5
            // expects the A10 values unchanged. For example, at A4 an enemy with base 200 HP must
            // read 200 × enemyHpMultiplier, within 0.6.
            foreach (int level in new[] { 0, 4, 5 })
            {
                state.AscensionLevel = level;
                float hp = enemy.GetFinalStat("maxhp");
                float physical = enemy.GetFinalStat("outgoingphysicaldamagepercent");
                float spell = enemy.GetFinalStat("spellchargespeed");
                float skill = enemy.GetFinalStat("skillchargespeed");
                // RestPercent is given the normal 25% rest; below A5 it must return
                // cushion.restPercent instead, and from A5 on 0.25 itself.
                float rest = Ascension.RestPercent(0.25f);

                Ascension.CushionSettings cushion = Ascension.Cushion;
                bool cut = level < 5;
                float chargeCut = cut ? cushion.enemyChargeSpeedMultiplier : 1f;
                ctx.Check(Mathf.Abs(hp - baseHp * (cut ? cushion.enemyHpMultiplier : 1f)) < 0.6f &&
                          Mathf.Abs(physical - baseDamage * (cut ? cushion.enemyDamageMultiplier : 1f)) < 0.001f &&
                          Mathf.Abs(spell - baseSpellCharge * chargeCut) < 0.001f &&
                          Mathf.Abs(skill - baseSkillCharge * chargeCut) < 0.001f &&
                          Mathf.Approximately(rest, cut ? cushion.restPercent : 0.25f),
                    cut
                        ? $"at A{level} the cushion holds: {cushion.enemyHpMultiplier:P0} HP, " +
                          $"{cushion.enemyDamageMultiplier:P0} damage, " +
                          $"{cushion.enemyChargeSpeedMultiplier:P0} charge speed, {cushion.restPercent:P0} rests"
                        : $"at A{level} Full Strength: full HP, damage and charge speed, 25% rests",
                    $"hp {hp}/{baseHp}, damage {physical}/{baseDamage}, spell charge {spell}/{baseSpellCharge}, " +
                    $"skill charge {skill}/{baseSkillCharge}, rest {rest}");
            }
            // The level is put back to 10 and the loop stops after the first enemy that qualifies,
            // so only one enemy is measured across the levels.
            state.AscensionLevel = 10;
            break;
        }

        // A Back Attack swaps every row or none.
        var party = bc.playerUnits.ToList();
        // A row is counted as swapped when it differs from the row recorded before the fight;
        // party.Count counts every player unit, so a full Back Attack gives, for example, 2 of 2.
        int swapped = party.Count(p => p.Position.Row != rowsBefore[p.partyMember]);
        ctx.Check(swapped == 0 || swapped == party.Count,
            "Back Attack swaps every row or none", $"{swapped} of {party.Count} swapped");
        ctx.Log(swapped > 0 ? "this fight was a Back Attack" : "this fight was not a Back Attack");
        yield return ctx.Screenshot("hallway");

        // The wizard is knocked out on the first party turn that is not its own.
        BattlePlayer wizardUnit = bc.playerUnits.FirstOrDefault(p => p.partyMember == wizard);
        // At most 14 party turns. The wizard is killed only while another member is acting, then
        // the loop breaks; until then each turn is spent on an attack so the turn order moves on.
        for (int turn = 0; turn < 14; turn++)
        {
            yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || HarnessFlows.IsPlayerTurn(),
                120f, "a party turn");
            if (!ctx.Passed || HarnessFlows.BattleOver()) break;

            if (wizardUnit != null && wizardUnit.IsAlive() && bc.currentUnit != wizardUnit)
                bc.KillUnit(wizardUnit);
            // The loop also stops when the wizard has no battle unit, which then fails the check
            // below.
            if (wizardUnit == null || !wizardUnit.IsAlive()) break;

            yield return AttackOnce(ctx);
            if (!ctx.Passed) yield break;
        }
        ctx.Check(wizardUnit != null && !wizardUnit.IsAlive(), "the wizard is knocked out");

        // The rest of the fight.
        yield return WinFight(ctx);
        if (!ctx.Passed) yield break;

        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        // ---------------------------------------------------------- Wounded, and Fallen Stay Down

        ctx.Check(Ascension.IsWounded(wizard), "the member who fell is Wounded");
        ctx.Check(!wizard.isAlive, "Fallen Stay Down: the member who fell is still down after the win",
            wizard.CurrHP.ToString());

        // The wounded max HP is read first. The asc_wounded passive is then switched off to read
        // the unwounded max, and switched back on. For example, a full max of 400 must read 300
        // while Wounded, within 0.6.
        float maxHp = wizard.GetFinalStat("maxhp");
        float wizardFullMax = maxHp;
        if (wizard.AllKnownPassives.TryGetValue("asc_wounded", out PassiveInstance wound))
        {
            wound.isActive = false;
            wizardFullMax = wizard.GetFinalStat("maxhp");
            wound.isActive = true;
        }
        ctx.Check(Mathf.Abs(maxHp - wizardFullMax * 0.75f) < 0.6f, "Wounded: -25% max HP", $"{maxHp} of {wizardFullMax}");
        ctx.Check(wizard.GetPermanentPassiveInstances().Any(p => p.passiveId == "asc_wounded"),
            "Wounded shows among the Permanent Passives");

        PartyMember firstMember = state.party.PartyMembers[0];
        ctx.Check(!Ascension.IsWounded(firstMember), "the member who stood is not Wounded");

        // ---------------------------------------------------------- Rest site

        var restTracker = Map.MapPlayerTracker.Instance;
        // The tracker stays locked while the event shows; the Show callback unlocks it when the
        // event closes, and the wait below on the unlock confirms that the visit really ended.
        restTracker.Locked = true;
        EventScreenController.Show("rest_site", () => restTracker.Locked = false);
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput,
            10f, "the rest site opens");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);

        // All visible event texts are joined into one string, so each check below is a substring
        // search over the whole screen.
        string restText = string.Join(" | ", EventTexts());
        ctx.Log("rest site: " + restText);
        ctx.Check(restText.Contains("Rest for HP (+25%)") && restText.Contains("Rest for MP (+25%)") &&
                  restText.Contains("Change jobs"),
            "Hard Ground offers an HP rest, an MP rest and job changes, separately", restText);

        // Checked before any key is pressed, so the wound must already be mended when the rest
        // site opens.
        ctx.Check(!Ascension.IsWounded(wizard), "reaching the rest site mends the wound, before any choice");
        ctx.Check(restText.Contains("Your wounds close."), "and the rest site says so", restText);

        float healed = wizard.GetFinalStat("maxhp");
        ctx.Check(Mathf.Abs(healed - wizardFullMax) < 0.6f, "max HP is back to full", $"{healed} of {wizardFullMax}");
        yield return ctx.Screenshot("rest_site");

        // The second choice is the MP rest: it restores no HP.
        float hpBeforeRest = wizard.CurrHP;
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => EventScreenController.Instance.IsTakingInput, 10f,
            "the rest's result shows");
        yield return ctx.Wait(0.4f);

        ctx.Log("rest result: " + string.Join(" | ", EventTexts()));
        ctx.Check(!Ascension.IsWounded(wizard), "still mended after the MP rest");
        ctx.Check(Mathf.Approximately(wizard.CurrHP, hpBeforeRest), "and it was the MP rest (no HP restored)",
            $"{hpBeforeRest} -> {wizard.CurrHP}");

        // Confirm on the result screen ends the visit; the event object going inactive marks the
        // end.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => !EventScreenController.Instance.gameObject.activeInHierarchy, 10f,
            "Hard Ground: after resting, the visit is over");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !restTracker.Locked, 5f, "the map unlocks after the rest");
        yield return ctx.Wait(0.5f);

        // ---------------------------------------------------------- Elite fight

        yield return HarnessFlows.EnterFormation(ctx, "storm_eagle");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1.0f);

        bc = BattleController.Instance;
        // The first living enemy is taken as the eagle; it may be null, and the checks below guard
        // against that.
        BattleEnemy eagle = bc.enemyUnits.FirstOrDefault(e => e.IsAlive());
        ctx.Log("elite fight: formation '" + state.currentFormation + "', kind " + Ascension.EncounterKind() +
                ", IsElite " + FormationPools.IsEliteFormation(state.currentFormation) + ", eagle statuses " +
                string.Join(",", eagle?.member.AllStatuses.Values.Select(s => $"{s.Header.Json.id}:{s.RemainingTurns}") ?? new string[0]));
        ctx.Check(Ascension.EncounterKind() == "elite", "an elite fight reads as elite", Ascension.EncounterKind());

        // The elite carries exactly one Champion trait.
        var traits = ChampionTraits.Where(t => eagle != null && eagle.member.HasStatus(t)).ToList();
        ctx.Check(traits.Count == 1, "the elite has exactly one Champion trait", string.Join(", ", traits));
        ctx.Check(eagle != null && FuryTurns(eagle) >= 1 && FuryTurns(eagle) <= 9,
            "the elite's Fury count is at most 9", eagle == null ? "no eagle" : FuryTurns(eagle).ToString());
        yield return ctx.Screenshot("elite");

        // Knocked out in the hallway fight, the wizard is expected to stay down through the rest
        // site into this fight.
        ctx.Check(!wizard.isAlive, "the wizard came into the elite fight knocked out", wizard.CurrHP.ToString());
        if (wizard.HasPersonality("autodidactic"))
        {
            wizard.Personality.isActive = false;
            ctx.Log(wizard.Name + "'s Autodidactic personality switched off");
        }

        // Below Ascension 3 a fallen party member is back on their feet, at 1 HP, after a win.
        state.AscensionLevel = 2;

        yield return WinFight(ctx);
        if (!ctx.Passed) yield break;

        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        ctx.Check(Mathf.Approximately(wizard.CurrHP, 1f), "below Ascension 3 the fallen get back up with 1 HP after a win",
            wizard.CurrHP.ToString());

        state.AscensionLevel = 10;

        // ---------------------------------------------------------- Twin finale

        state.CurrentAct = 3;
        string actThreeBoss = Map.MapView.Instance.Map.bossFormationId;
        string secondBoss = Ascension.TwinFinaleBossId(actThreeBoss);
        IReadOnlyList<string> ourRoster = FormationPools.CurrentActBossRoster();
        ctx.Check(!string.IsNullOrEmpty(secondBoss) && secondBoss != actThreeBoss &&
            System.Linq.Enumerable.Contains(ourRoster, secondBoss), "the second final boss is another act 3 boss",
            actThreeBoss + " -> " + secondBoss);
        // Called a second time with the same input, it must give the same boss id.
        ctx.Check(Ascension.TwinFinaleBossId(actThreeBoss) == secondBoss, "and the same one every time (keyed by seed)");

        // The boss node is not on the player's path, so it is added by hand.
        Map.Map bossMap = Map.MapView.Instance.Map;
        Map.Node bossNode = bossMap.GetBossNode();
        // GetBossNode may return null, and then the path is left as it was.
        if (bossNode != null) bossMap.path.Add(bossNode.point);

        yield return HarnessFlows.EnterFormation(ctx, "shredder");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1.0f);

        bc = BattleController.Instance;
        // The boss is the first living enemy whose header carries the boss tag; minions or other
        // units in the formation are ignored.
        BattleEnemy boss = bc.enemyUnits.FirstOrDefault(e =>
            e.IsAlive() && e is BattleEnemy es && es.enemyMember.enemyHeader.HasTag("boss"));
        ctx.Check(boss != null, "the boss is on the field");
        if (boss != null)
        {
            ctx.Check(ChampionTraits.Count(t => boss.member.HasStatus(t)) == 1, "Champions: the boss has a Champion trait");
            ctx.Check(FuryTurns(boss) >= 1 && FuryTurns(boss) <= 12, "the boss's Fury count is at most 12",
                FuryTurns(boss).ToString());
            // The boss must carry no asc_last_stand status.
            ctx.Check(!boss.member.AllStatuses.Values.Any(st => st.Header.Json.id == "asc_last_stand"),
                "Last Stand is gone");
            yield return ctx.Screenshot("boss");
        }

        yield return WinFight(ctx);
        if (!ctx.Passed) yield break;

        yield return ctx.WaitUntil(
            () => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        // The same 2.5 s pause as FinishVictory before Confirm passes the spoils screen.
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);

        // The level-ups after the first final boss.
        FieldMenu levelUpMenu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        yield return AdvanceLevelUps(ctx, levelUpMenu);

        // The Twin Finale screen comes up instead of the run's victory screen.
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput,
            30f, "the Twin Finale screen comes up instead of the victory screen");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        // After the first final boss, the stage must read 1 and no act clear may be pending, since
        // the run is not over yet.
        ctx.Check(state.TwinFinaleStage == 1 && !state.PendingActClear, "the finale stage is recorded");
        ctx.Log("twin finale: " + string.Join(" | ", EventTexts()));
        yield return ctx.Screenshot("twin_finale");
        ctx.Check(!GameOverWindow.IsShowing, "no victory yet");

        // The current controller is kept so the wait below can tell a new fight apart: it needs a
        // different instance with a battle in progress.
        BattleController before = BattleController.Instance;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(
            () => BattleController.Instance != null && BattleController.Instance != before &&
                  BattleController.Instance.battleInProgress,
            60f, "the second final boss fight starts");
        if (!ctx.Passed) yield break;
        ctx.Check(state.currentFormation == secondBoss, "it is the second boss", state.currentFormation);

        yield return ctx.Wait(1.0f);
        yield return ctx.Screenshot("second_boss");

        yield return WinFight(ctx);
        if (!ctx.Passed) yield break;

        // And no level-ups: the run's victory screen comes straight up.
        bool sawRewards = false, sawLevelUps = false;
        yield return ctx.WaitUntil(() =>
        {
            sawRewards |= BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing;
            FieldMenu menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
            sawLevelUps |= menu != null && menu.isActiveAndEnabled && menu.IsVictoryFlowActive;
            return GameOverWindow.IsShowing;
        }, 30f, "the second boss down, the run is won");
        if (!ctx.Passed) yield break;
        ctx.Check(!sawRewards && !sawLevelUps,
            "straight to the run's victory screen, no spoils or level-ups",
            $"rewards {sawRewards}, level-ups {sawLevelUps}");

        yield return ctx.Wait(1.0f);
        // The victory screen's subtitle names the ascension, and FINAL FOE the second boss.
        string subtitle = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t.name == "Subtitle" && t.text.Contains("Act"))?.text;
        ctx.Check(subtitle != null && subtitle.StartsWith("Ascension 10"),
            "the victory screen names the ascension", subtitle);
        // The expected name comes from the database's display name for the second boss's formation
        // and is compared with the text object named Boss.
        string secondBossName = GameDatabase.Instance.GetFormation(secondBoss)?.Json?.displayName;
        string finalFoe = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t.name == "Boss")?.text;
        ctx.Check(!string.IsNullOrEmpty(secondBossName) && finalFoe == secondBossName,
            "FINAL FOE is the second boss", finalFoe + " vs " + secondBossName);
        yield return ctx.Screenshot("victory");
    }

    /// <summary>
    /// Wins the current fight: each party turn every living enemy but one is killed, the last is
    /// pinned to 1 HP and no barrier, and the acting member attacks it.
    /// </summary>
    internal static IEnumerator WinFight(HarnessContext ctx)
    {
        // The controller is read once, so WinFight must be called while the fight it is meant to
        // win is already running.
        BattleController bc = BattleController.Instance;
        // At most ten party turns. Each turn kills every living enemy but the first, and pins that
        // one to 1 HP and no barrier, so one attack finishes it.
        for (int turn = 1; turn <= 10; turn++)
        {
            yield return ctx.WaitUntil(() => FightOver() || HarnessFlows.IsPlayerTurn(), 120f,
                $"party turn {turn} (or the fight ends)");
            if (!ctx.Passed || FightOver()) break;
            // Enemies removed from battle are left out, so a unit that has left the field is
            // neither killed nor targeted.
            var living = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
            foreach (BattleEnemy spare in living.Skip(1)) bc.KillUnit(spare);
            if (living.Count > 0) { living[0].CurrHP = 1f; living[0].barrier = 0f; }
            yield return ctx.Wait(1.5f); // the enemy turns between party turns
            // Checked again after the pause, since enemy turns may have ended the fight or taken
            // the turn.
            if (!FightOver() && HarnessFlows.IsPlayerTurn())
            {
                int logFrom = BattleLog.Entries.Count;
                yield return AttackOnce(ctx);
                if (!ctx.Passed) yield break;
                yield return ctx.Wait(0.5f);
                // From the third party turn on, each attack also logs the last enemy's state and
                // up to eight new battle log lines, to show why the fight is lasting.
                if (turn >= 3)
                {
                    var c = living.FirstOrDefault();
                    ctx.Log($"win turn {turn}: {bc.currentUnit?.UnitName} acted; last enemy {c?.UnitName} hp {c?.CurrHP} alive {c?.IsAlive()} " +
                            $"row {c?.Position.Row} col {c?.Position.Column}; log: " +
                            string.Join(" / ", BattleLog.Entries.Skip(logFrom).Take(8).Select(e => e.Text)));
                }
            }
        }
        // After the loop, either the victory screen or the game over window ends the wait; a game
        // over window counts as a pass only when it is a victory.
        yield return ctx.WaitUntil(() => GameOverWindow.IsShowing ||
            (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing), 30f, "the fight ends");
        ctx.Check(!GameOverWindow.IsShowing || GameOverWindow.IsVictory, "the fight is won, not lost");
    }

    /// <summary>
    /// Keeps every living party member on their feet: a big barrier, and full HP again whenever
    /// HP was lost since the last frame.
    /// </summary>
    private static IEnumerator KeepPartyStanding()
    {
        // HP seen last frame for each unit; a unit seen for the first time has no entry and is
        // healed to full at once.
        var lastHp = new Dictionary<BattleUnit, float>();
        while (true)
        {
            // Outside battle there is no controller, and the loop runs over an empty set.
            IEnumerable<BattlePlayer> players = BattleController.Instance != null ? BattleController.Instance.playerUnits : null;
            foreach (BattlePlayer player in players ?? Enumerable.Empty<BattlePlayer>())
            {
                if (player == null || !player.IsAlive() || player.IsRemovedFromBattle) continue;
                // Max keeps any barrier that is already larger than StandingBarrier.
                player.barrier = Mathf.Max(player.barrier, StandingBarrier);
                // Only a drop in HP triggers the refill: if last frame had 500 and now 480 is
                // left, HP goes back to MaxHP, which is then stored; gains in HP are left as they
                // are.
                if (!lastHp.TryGetValue(player, out float previous) || player.CurrHP < previous)
                    player.CurrHP = player.MaxHP;
                lastHp[player] = player.CurrHP;
            }
            yield return null;
        }
    }

    // ---------------------------------------------------------------- Elite stat check only

    public static IEnumerator EliteStats(HarnessContext ctx)
    {
        // The share of elite rooms on generated maps, at Ascension 0 and Ascension 1, for every
        // act.
        yield return HarnessFlows.StartNewRun(ctx, "elite-stats");
        if (!ctx.Passed) yield break;

        ExpeditionState state = ExpeditionState.Instance;
        // The act and level in force before the measuring are kept so that both branches can put
        // them back.
        int savedAct = state.CurrentAct, savedLevel = state.AscensionLevel;
        var territory = Ascension.EliteTerritory;
        // The shipped values are copied into a tuple before anything is changed, because territory
        // is changed in place and later rows are reset from this copy.
        var shipped = (chance: territory.chanceMultiplier, per: territory.extraElitesPerMap,
            diagonal: territory.diagonalElites);

        // RJ_MAP_DIRS lists name=folder pairs of map configs to measure; an ascension.json in a
        // folder overrides the elite territory settings.
        var dirs = (Environment.GetEnvironmentVariable("RJ_MAP_DIRS") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Split('=', 2)).Where(p => p.Length == 2).ToList();
        // When any folders are given, only they are measured and the method returns; the variant
        // comparison below is skipped.
        if (dirs.Count > 0)
        {
            foreach (string[] set in dirs)
            {
                // Reset to the shipped values for each folder, so one folder's override does not
                // carry into the next.
                var settings = shipped;
                string settingsFile = Path.Combine(set[1], "ascension.json");
                if (File.Exists(settingsFile))
                {
                    // Only the eliteTerritory object of the file is read; if it is missing, the
                    // result is null and the shipped values stand.
                    Ascension.EliteTerritorySettings override_ =
                        Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(settingsFile))["eliteTerritory"]
                            ?.ToObject<Ascension.EliteTerritorySettings>();
                    if (override_ != null) settings = (override_.chanceMultiplier, override_.extraElitesPerMap, override_.diagonalElites);
                }
                for (int act = 1; act <= 3; act++)
                {
                    string file = Path.Combine(set[1], act == 1 ? "slaymap_config.json" : $"slaymap_config_act{act}.json");
                    var measured = Map.MapConfigJsonLoader.LoadFromStreamingAssets(file);
                    // Check returns its result, so a config that fails to load is recorded as a
                    // failed check and that act is skipped.
                    if (!ctx.Check(measured != null, $"{set[0]} act {act} config loads", file)) continue;
                    state.CurrentAct = act;
                    // Both levels use the same settings, which are written again before each
                    // measurement.
                    for (int level = 0; level <= 1; level++)
                    {
                        state.AscensionLevel = level;
                        territory.chanceMultiplier = settings.chance;
                        territory.extraElitesPerMap = settings.per;
                        territory.diagonalElites = settings.diagonal;
                        ctx.Log($"{set[0]} act {act} A{level}: {MeasureMaps(measured, act).Describe(level)}");
                        // Yielding one frame per measurement spreads the 300-map runs over frames.
                        yield return null;
                    }
                }
            }
            territory.chanceMultiplier = shipped.chance;
            territory.extraElitesPerMap = shipped.per;
            territory.diagonalElites = shipped.diagonal;
            state.CurrentAct = savedAct;
            state.AscensionLevel = savedLevel;
            yield break;
        }

        // RJ_ELITE_VARIANTS lists chance:extra:diagonal variants to measure at A1; without it the
        // shipped settings are measured.
        var variants = (Environment.GetEnvironmentVariable("RJ_ELITE_VARIANTS") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Split(':'))
            .Where(p => p.Length == 3)
            .Select(p => (chance: float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                          per: int.Parse(p[1]), diagonal: p[2] == "1"))
            .ToList();
        // With no variants given, the shipped settings are measured as the only A1 row.
        if (variants.Count == 0) variants.Add(shipped);

        for (int act = 1; act <= 3; act++)
        {
            string file = act == 1 ? "Settings/slaymap_config.json" : $"Settings/slaymap_config_act{act}.json";
            var measured = Map.MapConfigJsonLoader.LoadFromStreamingAssets(file);
            if (!ctx.Check(measured != null, $"act {act} config loads", file)) continue;
            state.CurrentAct = act;

            // Ascension 0 with the shipped settings, then every variant at Ascension 1.
            var runs = new List<(string row, int level, (float chance, int per, bool diagonal) set)>
                { ("A0", 0, shipped) };
            runs.AddRange(variants.Select(v =>
                ($"A1 x{v.chance}/+{v.per}{(v.diagonal ? "/diag" : "")}", 1, v)));
            var results = new Dictionary<string, MapMix>();
            foreach (var run in runs)
            {
                state.AscensionLevel = run.level;
                territory.chanceMultiplier = run.set.chance;
                territory.extraElitesPerMap = run.set.per;
                territory.diagonalElites = run.set.diagonal;
                var mix = MeasureMaps(measured, act);
                // Results are keyed by label, so two variants with identical values share one
                // entry, and the later one replaces the earlier.
                results[run.row] = mix;
                ctx.Log($"act {act} {run.row}: {mix.Describe(run.level)}");
                if (act == 1) ctx.Check(mix.beforeRecruits == 0,
                    $"act 1 {run.row}: no elite before the second recruit row",
                    $"{mix.beforeRecruits} of {Seeds} maps");
                // Max(1, rooms) keeps the share finite when no rooms were counted.
                float perRun = mix.elites / Mathf.Max(1f, mix.rooms);
                // A0 must fall between 7% and 9%. The A1 row with the shipped values must fall
                // between 10.5% and 14%; the tuple == compares values field by field, so a variant
                // equal to the shipped settings is held to that band too. Other variants are only
                // compared against A0 below.
                if (run.level == 0)
                    ctx.Check(perRun >= 0.07f && perRun <= 0.09f,
                        $"act {act} A0: elites are about 8% of the rooms, as in Slay the Spire",
                        $"{perRun:P1}");
                else if (run.set == shipped)
                    ctx.Check(perRun >= 0.105f && perRun <= 0.14f,
                        $"act {act} {run.row}: elites are about 12.8% of the rooms, as in Slay the Spire from A1",
                        $"{perRun:P1}");
                yield return null;
            }

            // Every A1 row against Ascension 0.
            var baseline = results["A0"];
            foreach (var run in runs.Skip(1))
            {
                var row = results[run.row];
                // Both the average elite count per map and the elites met on a random route must
                // be at least 1.2 times the A0 values; for example, an A0 average of 4.0 needs 4.8
                // or more.
                ctx.Check(row.elites >= baseline.elites * 1.2f && row.OnRoute(Map.NodeType.EliteEnemy) >= baseline.OnRoute(Map.NodeType.EliteEnemy) * 1.2f,
                    $"act {act}: {run.row} has at least 20% more elites than Ascension 0",
                    $"map {baseline.elites:F2} -> {row.elites:F2}, random route {baseline.OnRoute(Map.NodeType.EliteEnemy):F2} -> {row.OnRoute(Map.NodeType.EliteEnemy):F2}");
                // earliest is the lowest elite layer over all seeds, so an A1 row fails if any
                // single map puts an elite on a lower layer than any A0 map.
                ctx.Check(row.earliest >= baseline.earliest,
                    $"act {act}: {run.row} never has an elite sooner than Ascension 0",
                    $"earliest layer {baseline.earliest} -> {row.earliest}");
            }
        }

        // The shipped settings, act and level are put back after every act has been measured.
        territory.chanceMultiplier = shipped.chance;
        territory.extraElitesPerMap = shipped.per;
        territory.diagonalElites = shipped.diagonal;
        state.CurrentAct = savedAct;
        state.AscensionLevel = savedLevel;
    }

    /// <summary>
    /// Holds per-map averages over the seeds: the float fields are summed in MeasureMaps and
    /// divided by Seeds at the end, while earliest is a minimum and beforeRecruits a count of maps.
    /// </summary>
    private class MapMix
    {
        /// <summary>
        /// most is the highest number of elites on any route from the first layer; routeRooms and
        /// onRoute come from the random walks.
        /// </summary>
        public float rooms, elites, most, routeRooms, firstElite;
        public int earliest = int.MaxValue;
        public int beforeRecruits;
        public readonly Dictionary<Map.NodeType, float> onRoute = new Dictionary<Map.NodeType, float>();
        /// <summary>
        /// A room type never met on a walk reads as 0.
        /// </summary>
        public float OnRoute(Map.NodeType type) => onRoute.TryGetValue(type, out float share) ? share : 0f;

        /// <summary>
        /// Reference figure: 12.8% of the rooms from level 1 on and 8% at level 0; for example, 50
        /// rooms at A1 gives 6.40.
        /// </summary>
        public string Describe(int level) =>
            $"{rooms:F1} rooms, elites {elites:F2} ({elites / Mathf.Max(1f, rooms):P1} of rooms; Slay the Spire {rooms * (level >= 1 ? 0.128f : 0.080f):F2}), " +
            $"most on a route {most:F2}, first elite layer {firstElite:F1} (earliest {earliest}) | random route {routeRooms:F2} rooms: " +
            string.Join(", ", Share(Map.NodeType.MinorEnemy, "fight"), Share(Map.NodeType.EliteEnemy, "elite"),
                Share(Map.NodeType.Mystery, "event"), Share(Map.NodeType.RestSite, "rest"),
                Share(Map.NodeType.Store, "shop"), Share(Map.NodeType.Treasure, "treasure"),
                Share(Map.NodeType.Recruit, "recruit"));
        /// <summary>
        /// Each type shows its average count per walk and its share of the walked rooms; the 0.01
        /// floor keeps the division finite.
        /// </summary>
        string Share(Map.NodeType type, string name) =>
            $"{name} {OnRoute(type):F2} ({OnRoute(type) / Mathf.Max(0.01f, routeRooms):P0})";
    }

    /// <summary>Generates a map per seed from the config and averages its rooms, elites and random walks.</summary>
    private static MapMix MeasureMaps(Map.MapConfig config, int act)
    {
        var mix = new MapMix();
        for (int i = 0; i < Seeds; i++)
        {
            // The seeds are the same strings every time MeasureMaps runs, so every row measures
            // the same 300 maps and differs only in level and settings.
            Map.Map map = Map.MapManager.GenerateForRun(config, $"elite-stats-{i}", act);
            // Boss nodes are not counted as rooms, here or in the walks.
            mix.rooms += map.nodes.Count(n => n.nodeType != Map.NodeType.Boss);
            var counts = CountElites(map);
            mix.elites += counts.cell;
            // Only the highest elite count on a route is used; CountElites' lowest count is not
            // read.
            mix.most += counts.best;
            // AverageWalk adds this map's per-walk counts into onRoute, which is divided by Seeds
            // below.
            mix.routeRooms += AverageWalk(map, i, mix.onRoute);

            // The earliest layer holding an elite, and, in act 1, whether one stands before the
            // second recruit row.
            int first = map.nodes.Where(n => n.nodeType == Map.NodeType.EliteEnemy).Select(n => n.point.y)
                .DefaultIfEmpty(config.layers.Count).Min();
            mix.firstElite += first;
            mix.earliest = Mathf.Min(mix.earliest, first);
            // Distinct recruit layers in ascending order; recruitRows[1] is the second one, and an
            // elite on that same layer also counts as before it.
            var recruitRows = map.nodes.Where(n => n.nodeType == Map.NodeType.Recruit).Select(n => n.point.y).Distinct().OrderBy(y => y).ToList();
            if (act == 1 && recruitRows.Count >= 2 && first <= recruitRows[1]) mix.beforeRecruits++;
        }

        mix.rooms /= Seeds;
        mix.elites /= Seeds;
        mix.most /= Seeds;
        mix.routeRooms /= Seeds;
        mix.firstElite /= Seeds;
        // The keys are copied to a list because the dictionary's values are changed during the
        // loop.
        foreach (var type in mix.onRoute.Keys.ToList()) mix.onRoute[type] /= Seeds;
        return mix;
    }

    /// <summary>What a random-walk party meets: forty walks a map, on their own seed, always taking the next step the map really has.</summary>
    private static float AverageWalk(Map.Map map, int seed, Dictionary<Map.NodeType, float> met)
    {
        // Nodes are looked up by grid point; ToDictionary throws if two nodes share a point.
        var byPoint = map.nodes.ToDictionary(n => n.point);
        // Every walk starts on a random node of layer 0; a map with none yields no rooms.
        var door = map.nodes.Where(n => n.point.y == 0).ToList();
        if (door.Count == 0) return 0f;
        // Seeded from the map's index, so the same map gets the same walks under every setting.
        var rng = new System.Random(seed * 7919 + 17);
        int rooms = 0;
        for (int walk = 0; walk < 40; walk++)
        {
            var step = door[rng.Next(door.Count)];
            // A walk ends at a dead end or after 64 steps.
            for (int guard = 0; step != null && guard < 64; guard++)
            {
                if (step.nodeType != Map.NodeType.Boss)
                {
                    rooms++;
                    // Each meeting adds 1/40, so after the forty walks a value is the average
                    // count per walk on this map; for example, 80 rest sites met over 40 walks
                    // give 2.0.
                    met[step.nodeType] = met.TryGetValue(step.nodeType, out float count) ? count + 1f / 40 : 1f / 40;
                }
                // Outgoing points that have no node on the map are ignored; with none left the
                // walk ends.
                var next = step.outgoing.Where(byPoint.ContainsKey).ToList();
                step = next.Count == 0 ? null : byPoint[next[rng.Next(next.Count)]];
            }
        }
        // The average number of non-boss rooms per walk.
        return (float)rooms / 40;
    }

    /// <summary>
    /// The map's elite cells, and the most and fewest elites on a route from the first layer.
    /// </summary>
    private static (int cell, int best, int next) CountElites(Map.Map map)
    {
        var byPoint = map.nodes.ToDictionary(n => n.point);
        int cell = map.nodes.Count(n => n.nodeType == Map.NodeType.EliteEnemy);
        // Memoised per point, so each node's route counts are computed once, however many routes
        // pass through it.
        var memo = new Dictionary<UnityEngine.Vector2Int, (int most, int least)>();
        (int most, int least) Best(UnityEngine.Vector2Int p)
        {
            if (memo.TryGetValue(p, out var known)) return known;
            var node = byPoint[p];
            int own = node.nodeType == Map.NodeType.EliteEnemy ? 1 : 0;
            // Only next steps for which IsHostileRouteEnd returns true are followed; a node with
            // no such step counts just itself.
            var others = node.outgoing.Where(byPoint.ContainsKey)
                .Where(q => Map.Map.IsHostileRouteEnd(byPoint[q])).Select(Best).ToList();
            // For example, an elite whose next steps give (most 2, least 0) and (1, 1) yields (3,
            // 1).
            var best = others.Count == 0 ? (own, own) : (others.Max(r => r.most) + own, others.Min(r => r.least) + own);
            return memo[p] = best;
        }
        var opening = map.nodes.Where(n => n.point.y == 0).Select(n => Best(n.point)).ToList();
        // A map with no layer 0 nodes reports zero for both route counts.
        if (opening.Count == 0) return (cell, 0, 0);
        return (cell, opening.Max(r => r.most), opening.Min(r => r.least));
    }
    // ---------------------------------------------------------------- Helpers

    private const int Seeds = 300;

    /// <summary>
    /// The attack key's press, and the confirm that targets with.
    /// </summary>
    /// <remarks>
    /// Before each confirm the cursor is moved onto a living enemy; the confirm is retried up to
    /// four times until the actor has acted or the turn has passed.
    /// </remarks>
    internal static IEnumerator AttackOnce(HarnessContext ctx)
    {
        // The actor is captured before the press, so a change of current unit can show that the
        // turn moved on.
        BattleController bc = BattleController.Instance;
        BattleUnit actor = bc.currentUnit;
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Attack asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);

        // Only log entries after this point count, and Acted looks for one that contains both the
        // actor's name and "uses".
        int logFrom = BattleLog.Entries.Count;
        string actorName = actor?.UnitName ?? "";
        bool Acted() => BattleLog.Entries.Skip(logFrom).Any(e => e.Text.Contains(actorName) && e.Text.Contains("uses"));
        // Any of these ends the retries: battle over, an action logged, no party turn, or another
        // unit acting.
        bool Fought() => HarnessFlows.BattleOver() || Acted() || !HarnessFlows.IsPlayerTurn() || bc.currentUnit != actor;

        // Up to four confirms, each followed by an 8 s wait for a sign that the attack went off.
        for (int attempt = 0; attempt < 4 && !Fought(); attempt++)
        {
            // Move the cursor until it rests on a living enemy.
            for (int step = 0; step < 8; step++)
            {
                BattleUnit target = HoveredUnit();
                if (target != null && target.IsEnemy && target.IsAlive()) break;
                yield return ctx.Press(target != null && target.IsEnemy
                    ? KeyBindingManager.GameAction.NavigateUp : KeyBindingManager.GameAction.NavigateRight, 3);
            }
            if (attempt > 0)
                ctx.Log($"attack confirm retry {attempt} (target selecting {bc.IsTargetSelecting}, on " +
                        $"{HoveredUnit()?.UnitName ?? "nothing"})");
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            // realtimeSinceStartup is not affected by Time.timeScale, so the 8 s deadline holds
            // however fast the game runs.
            float begun = Time.realtimeSinceStartup + 8f;
            while (!Fought() && Time.realtimeSinceStartup < begun) yield return null;
        }
        // The screenshot is taken before the check fails, so the stuck screen is recorded.
        if (!Fought()) yield return ctx.Screenshot("attack_stuck");
        ctx.Check(Fought(), "the attack goes off");
    }

    // ---------------------------------------------------------------- The Rift

    public static IEnumerator RiftEliteNoChampion(HarnessContext ctx)
    {
        // The iterator is returned directly, so nothing runs until the harness steps it.
        return RiftNoChampion(ctx, "necrophobe", "elite");
    }

    public static IEnumerator RiftBossNoChampion(HarnessContext ctx)
    {
        return RiftNoChampion(ctx, "neo_exdeath", "boss");
    }

    /// <summary>
    /// At Ascension 10 in act 4, no foe of the formation's fight carries a Champion trait, while
    /// Battle Fury still applies.
    /// </summary>
    private static IEnumerator RiftNoChampion(HarnessContext ctx, string formation, string kind)
    {
        yield return HarnessFlows.StartNewRun(ctx, "harness-seed-1");
        if (!ctx.Passed) yield break;
        // Instant enemy turns shorten the waits in this fight.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        ExpeditionState state = ExpeditionState.Instance;
        state.AscensionLevel = 10;
        // The level and act are changed after the run has started, so the fight entered below uses
        // Ascension 10 in act 4.
        state.CurrentAct = 4;
        // Champions must be active at Ascension 10, so an empty Champion list below comes from the
        // Rift fight, not from the level.
        ctx.Check(Ascension.Has("champions"), "Champions is on at Ascension 10");

        yield return HarnessFlows.EnterFormation(ctx, formation);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1.0f);

        ctx.Check(Ascension.EncounterKind() == kind,
            formation + " reads as " + (kind == "elite" ? "an" : "a") + " " + kind + " fight", Ascension.EncounterKind());

        List<BattleUnit> foes = BattleController.Instance.enemyUnits.Where(e => e.IsAlive()).Cast<BattleUnit>().ToList();
        string champions = string.Join(", ", foes
            .Where(e => ChampionTraits.Any(t => e.member.HasStatus(t)))
            .Select(e => e.UnitName + ": " + string.Join("/", ChampionTraits.Where(t => e.member.HasStatus(t)))));
        // foes.Count > 0 keeps an empty field from passing, since an empty list would also give an
        // empty string.
        ctx.Check(foes.Count > 0 && champions == "", "no foe in the Rift's " + kind + " fight has a Champion trait", champions);
        // At least one foe must carry Fury, so the other ascension rules still apply in act 4.
        ctx.Check(foes.Any(e => FuryTurns(e) >= 1), "the other ascension rules still apply (Battle Fury)");
        yield return ctx.Screenshot("rift_" + kind + "_no_champion");
    }

    /// <summary>
    /// Status ids counted as Champion traits; the elite and boss checks expect exactly one of them
    /// per unit, and the Rift checks expect none.
    /// </summary>
    private static readonly string[] ChampionTraits = new[]
        { "asc_vengeful", "asc_spellward", "asc_ironclad", "asc_mana_thief", "resist", "asc_regenerating" };

    /// <returns>The unit's remaining Fury turns, or -1 without Fury.</returns>
    private static int FuryTurns(BattleUnit unit)
    {
        // -1 when the unit has no asc_fury status, so every range check starting at 1 fails for
        // it.
        return unit.member.AllStatuses.Values.FirstOrDefault(s => s.Header.Json.id == "asc_fury")?.RemainingTurns ?? -1;
    }

    private static string PickerHeader()
    {
        // GameObject.Find only finds active objects, so this gives null once the picker closes;
        // the true argument below also includes inactive child texts.
        var picker = GameObject.Find("AscensionPicker");
        return picker?.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == "Header")?.text;
    }

    /// <summary>The battle is over or the victory screen is showing.</summary>
    internal static bool FightOver()
    {
        // Either condition ends the fight loops, since the battle-over flag and the victory screen
        // need not appear together.
        return HarnessFlows.BattleOver() || (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing);
    }

    /// <summary>The battle unit under the targeting cursor, if any.</summary>
    internal static BattleUnit HoveredUnit()
    {
        // Null when nothing is hovered or the hovered object is not a battle unit view.
        return (BattleCursorNavigator.Instance?.CurrentHover as IBattleUnitView)?.Unit;
    }

    /// <summary>Every non-empty active text on the event screen.</summary>
    internal static IEnumerable<string> EventTexts()
    {
        EventScreenController page = EventScreenController.Instance;
        if (page == null) return Enumerable.Empty<string>();
        // The false argument keeps only active text objects; texts are trimmed, and empty ones
        // dropped.
        return page.GetComponentsInChildren<TMP_Text>(false)
            .Select(t => t.text?.Trim()).Where(t => !string.IsNullOrEmpty(t));
    }

    /// <summary>
    /// Victory screen, then the level-ups, then back on the map.
    /// </summary>
    internal static IEnumerator FinishVictory(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3); // the spoils screen

        // The menu is taken after the spoils confirm, from the controller that is still present.
        FieldMenu fieldMenu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        yield return AdvanceLevelUps(ctx, fieldMenu);

        // Back on the map means the controller is gone, the map is ready and the tracker is
        // unlocked.
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady()
            && !Map.MapPlayerTracker.Instance.Locked, 30f, "back on the map");
        yield return ctx.Wait(0.5f);
    }

    /// <summary>
    /// Steps through the post-victory field menu: the continue button is pressed, a level-up
    /// panel has its points cleared and closed, anything else is confirmed.
    /// </summary>
    internal static IEnumerator AdvanceLevelUps(HarnessContext ctx, FieldMenu menu)
    {
        // At most 24 rounds, each after a 1 s wait; the loop returns early once the post-victory
        // flow is no longer active.
        for (int guard = 0; guard < 24; guard++)
        {
            yield return ctx.Wait(1.0f);
            // Any of these ends the level-ups: no battle controller, no menu, the menu inactive,
            // or the victory flow over.
            if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive)
                yield break;
            PostVictoryContinueButton continueButton = UnityEngine.Object.FindAnyObjectByType<PostVictoryContinueButton>();
            if (continueButton != null && continueButton.isActiveAndEnabled)
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            else if (menu.IsLevelUpPanelActive)
            {
                // The selected member's points are cleared before OnAllStatsPutIn, so the panel
                // closes without any stat being raised.
                PartyMember member = menu.GetSelectedEntry()?.partyMember;
                if (member != null) member.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
            }
            else yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        }
    }
}
