/*
 * Two coroutine test flows drive the game through its real field menu and battle screens with
 * simulated presses and clicks, then read the charge cells of each ability list and check them
 * against values from the combat rules or for column overlap. Both share one HarnessContext: every
 * step yields to it, and after each wait or press that can fail, the flow stops as soon as
 * ctx.Passed turns false. The first flow compares charge text across Actives, Jobs, the battle
 * Ability list and the sigil picker. The second writes the widest known values into rows and
 * checks that neighbouring columns stay apart. Small static helpers at the end forward to shared
 * harness routines for cell lookup, charge maths and overlap detection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Component = UnityEngine.Component;
using GameAction = KeyBindingManager.GameAction;

// The scenario routines: click-through flows that cross the actual screens, navigating by
// what is on screen and checking the charge columns each list shows.
public static partial class HarnessScenarios
{
	// ------------------------------------------------------------ actives/jobs/battle

	// Start a run, teach the leader Wyvern Stab and add a wizard with three spells, then walk
	// the field menu's Actives and Jobs lists, check the battle's Ability list, fight until
	// the battle ends and land on the sigil picker.
	public static IEnumerator RunActivesJobsFlow(HarnessContext ctx)
	{
		// A fresh run from the fixed Seed is the starting point, and everything below assumes its
		// first party member sits at index 0.
		yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
		if (!ctx.Passed) yield break;

		PartyMember rowan = ExpeditionState.Instance.party.PartyMembers[0];
		rowan.LearnActive("wyvern_stab");
		PartyMember wizard = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("wizard");
		foreach (string id in new[] { "fireball", "mind_blast", "combust" })
			wizard.LearnActive(id);
		ExpeditionState.Instance.AddPartyMember(wizard);

		// The expected strings are computed before any screen opens, from literal base charges
		// scaled by the wizard's spellchargespeed stat. They follow the wizard's stats but not the
		// spell data, so a change to these spells' base charges needs a matching change here.
		string fireballTime = ScaledChargeTime(wizard, 75f, "spellchargespeed").ToString();
		string mindBlastTime = ScaledChargeTime(wizard, 10f, "spellchargespeed").ToString();
		string chainLightningTime = ScaledChargeTime(wizard, 40f, "spellchargespeed").ToString();
		// Wyvern Stab's base charge comes from the rules rather than a literal, because it is
		// computed from the action instance built for rowan.
		float skillTime = LuaCombatRules.GetChargeTime(ActionInstance.FromAbility(
			GameDatabase.Instance.GetAction("wyvern_stab"), rowan));
		// A charge of zero or less means the list should show an empty cell, which CheckRow
		// reports as "nothing".
		string skillSpeed = skillTime > 0 ? ScaledChargeTime(rowan, skillTime, "skillchargespeed").ToString() : "";
		ctx.Log($"wizard Lungs {wizard.GetFinalStat("lungs")}; {rowan.Name}'s Wyvern Stab charges {skillTime} " +
			$"({rowan.GetFinalStat("lungs")} Lungs)");

		yield return ctx.Press(GameAction.FieldMenu);
		yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "menu key opens the field menu");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.6f);

		FieldMenu menu = FieldMenu.Instance;
		// Each page is reached through the member's card and left through BackOut, so the next
		// OpenTab starts from the main screen.
		yield return OpenTab("Actives", wizard, FieldMenu.FieldMenuState.Abilities);
		if (!ctx.Passed) yield break;
		List<Component> entries = menu.GetPanel<AbilitiesPanel>(FieldMenu.FieldMenuState.Abilities)
			.GetComponentsInChildren<AbilityEntry>().Cast<Component>().ToList();
		CheckRow(entries, "Fireball", fireballTime, "ACTIVES");
		CheckRow(entries, "Mind Blast", mindBlastTime, "ACTIVES");
		// Combust is expected with an empty charge cell, just as a passive is.
		CheckRow(entries, "Combust", "", "ACTIVES");
		yield return ctx.Screenshot("actives_wizard");

		yield return BackOut();
		if (!ctx.Passed) yield break;
		yield return OpenTab("Actives", rowan, FieldMenu.FieldMenuState.Abilities);
		if (!ctx.Passed) yield break;
		entries = menu.GetPanel<AbilitiesPanel>(FieldMenu.FieldMenuState.Abilities)
			.GetComponentsInChildren<AbilityEntry>().Cast<Component>().ToList();
		CheckRow(entries, "Wyvern Stab", skillSpeed, "ACTIVES (weapon-timed)");
		yield return ctx.Screenshot("actives_starter");

		yield return BackOut();
		if (!ctx.Passed) yield break;
		yield return OpenTab("Jobs", wizard, FieldMenu.FieldMenuState.Jobs);
		if (!ctx.Passed) yield break;
		List<Component> sigilRows = menu.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs)
			.GetComponentsInChildren<JobSigilEntry>().Cast<Component>().ToList();
		CheckRow(sigilRows, "Fireball", fireballTime, "JOBS");
		// Chain Lightning is not among the wizard's learned spells, yet the Jobs list is still
		// expected to show its scaled charge.
		CheckRow(sigilRows, "Chain Lightning", chainLightningTime, "JOBS (not learned)");
		CheckRow(sigilRows, "Combust", "", "JOBS");
		CheckRow(sigilRows, "Spellblade", "", "JOBS (passive)");
		yield return ctx.Screenshot("jobs_wizard");

		yield return BackOut();
		if (!ctx.Passed) yield break;
		yield return ctx.Press(GameAction.FieldMenu);
		yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 5f, "menu key closes the field menu");
		if (!ctx.Passed) yield break;

		// Battle: check the Ability list's charge column, then fight until the battle ends.
		yield return HarnessFlows.EnterFirstBattle(ctx);
		if (!ctx.Passed) yield break;
		yield return HarnessFlows.WaitForPlayerTurn(ctx);
		if (!ctx.Passed) yield break;
		// This command menu is kept and reused later to focus Attack in the fight loop.
		CommandMenu battleMenu = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();
		battleMenu.FocusCommandButton("ability");
		yield return ctx.Wait(0.15f);
		yield return ctx.Press(GameAction.Confirm);
		yield return ctx.WaitUntil(() => BattleView.Instance.IsCommandListMenuShowing, 5f, "the ability list opens");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.5f);
		// Rows come back in no set order, so the checks below never rely on order; inactive rows
		// and rows without an action are dropped.
		List<BattleAbilityListMenuEntry> battleRows = UnityEngine.Object
			.FindObjectsByType<BattleAbilityListMenuEntry>(FindObjectsSortMode.None)
			.Where(e => e.isActiveAndEnabled && e.actionInstance != null).ToList();
		// The caster is read from a private field by reflection. If that field is renamed,
		// GetField returns null and the loop throws on its first row.
		FieldInfo casterField = typeof(BattleAbilityListMenuEntry).GetField("caster",
			BindingFlags.Instance | BindingFlags.NonPublic);
		List<string> battleMismatches = new List<string>();
		foreach (BattleAbilityListMenuEntry row in battleRows)
		{
			ActionInstance act = row.actionInstance;
			BattleUnit unit = (BattleUnit)casterField.GetValue(row);
			float charge = LuaCombatRules.GetChargeTime(act);
			// The expected value is the charge divided by the unit's charge speed, rounded up: a
			// charge of 40 at speed 1.5 gives 26.67, shown as "27".
			string expectSpeed = charge > 0
				? Mathf.CeilToInt(charge / LuaCombatRules.GetChargeSpeedForUnit(unit, act)).ToString() : "";
			string actualSpeed = RowValue(row, "Speed");
			if (actualSpeed != expectSpeed)
				battleMismatches.Add($"{act.GetDisplayName()} {actualSpeed} (want {expectSpeed})");
		}
		ctx.Log("battle list: " + String.Join("; ", battleRows.Select(r =>
			r.actionInstance.GetDisplayName() + "=" + RowValue(r, "Speed"))));
		// The check also fails on an empty list, so a list that opened with no usable rows cannot
		// pass.
		ctx.Check(battleRows.Count > 0 && battleMismatches.Count == 0,
			"the battle list's charge column is unchanged", battleMismatches.Count > 0
				? String.Join("; ", battleMismatches) : $"{battleRows.Count} rows");
		yield return ctx.Screenshot("battle_ability_list");
		yield return ctx.Press(GameAction.Cancel);
		yield return ctx.WaitUntil(() => !BattleView.Instance.IsCommandListMenuShowing, 5f,
			"Cancel closes the ability list");
		if (!ctx.Passed) yield break;

		// Every party member ends the fight one point short of the next level.
		BattleController bc = BattleController.Instance;
		foreach (BattlePlayer unit in bc.playerUnits)
		{
			PartyMember member = unit.partyMember;
			// Max leaves a member who is already past that point where they are. Setting Exp one
			// short of the next level lets the battle's reward lead to the level-up screens waited
			// for after the victory screen.
			member.Exp = Mathf.Max(member.Exp, LuaLevelingRules.GetExpForLevel(member, member.Level + 1) - 1);
		}

		// Keep attacking until the fight ends or eight party turns pass: every enemy but the
		// first alive is removed, and that one is left on 1 HP with no barrier.
		for (int turn = 1; turn <= 8 && !FightOver(); turn++)
		{
			yield return ctx.WaitUntil(() =>
				FightOver() || HarnessFlows.IsPlayerTurn(), 120f, $"party turn {turn} (or the fight ends)");
			if (!ctx.Passed) yield break;
			yield return ctx.Wait(0.5f);
			// A turn that ends during the half-second pause is skipped without attacking, but it
			// still counts toward the eight.
			if (FightOver() || !HarnessFlows.IsPlayerTurn()) continue;
			// The alive list is rebuilt each turn, because earlier turns change which enemies
			// remain.
			List<BattleEnemy> alive = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
			// Removing all but the first enemy and leaving that one on 1 HP with no barrier means
			// a single Attack should end the fight.
			foreach (BattleEnemy enemy in alive.Skip(1))
				bc.KillUnit(enemy);
			if (alive.Count > 0)
			{
				alive[0].CurrHP = 1f;
				alive[0].barrier = 0f;
			}
			battleMenu.FocusCommandButton("attack");
			yield return ctx.Wait(0.15f);
			yield return ctx.Press(GameAction.Confirm);
			yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting, 5f,
				"Attack asks for a target");
			if (!ctx.Passed) yield break;
			yield return ctx.Wait(0.2f);
			// The second Confirm accepts whatever target the selection starts on.
			yield return ctx.Press(GameAction.Confirm);
		}
		yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f,
			"the rewards screen comes up");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(2.5f);
		yield return ctx.Press(GameAction.Confirm);
		// The sigil picker used below lives on the battle controller's field menu, not on
		// FieldMenu.Instance.
		FieldMenu battleMenu2 = BattleController.Instance.fieldMenu;
		// Any one of the three conditions counts as reaching the level-up screens.
		yield return ctx.WaitUntil(() => battleMenu2.currentState == FieldMenu.FieldMenuState.PickSigil ||
			BattleController.Instance.queuedLevelUpBook != null ||
			BattleController.Instance.queuedLevelUp != null, 15f,
			"the level-up screens come up");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(1f);
		// The picker is opened directly with a fixed list of four, so the rows checked do not
		// depend on what the run would offer.
		battleMenu2.ShowSigilPick(wizard, new List<string>
		{
			"fireball", "chain_lightning", "combust", "spellblade",
		});
		yield return ctx.Wait(1f);
		List<Component> sigilEntries = battleMenu2.GetPanel<SigilPanel>(FieldMenu.FieldMenuState.PickSigil)
			.GetComponentsInChildren<SigilEntry>().Cast<Component>().ToList();
		CheckRow(sigilEntries, "Fireball", fireballTime, "sigil pick");
		CheckRow(sigilEntries, "Chain Lightning", chainLightningTime, "sigil pick");
		CheckRow(sigilEntries, "Combust", "", "sigil pick");
		CheckRow(sigilEntries, "Spellblade", "", "sigil pick (passive)");
		yield return ctx.Screenshot("sigil_pick");

		// A list's row by its name shows the expected charge in its Charge Time cell.
		void CheckRow(List<Component> rows, string name, string expected, string where)
		{
			// Rows are matched by the exact text of their Name cell, and the first match wins.
			// When none matches, the failure detail lists every row's name and charge.
			Component row = rows.FirstOrDefault(r => ChildText(r, "Name") == name);
			ctx.Check(row != null && ChildText(row, "Charge Time") == expected,
				$"{where}: {name} charges {(expected == "" ? "nothing" : expected)}",
				row == null ? "no row; " + NameChargeSummary(rows) : ChildText(row, "Charge Time"));
		}

		// The member's card, then the page its main button opens for them.
		IEnumerator OpenTab(string button, PartyMember member, FieldMenu.FieldMenuState state)
			=> HarnessFlows.OpenMemberPage(ctx, FieldMenu.Instance, member, button, state);

		// Cancel until the field menu is back on its main screen.
		IEnumerator BackOut()
		{
			// At most four Cancels are sent, stopping early once the main screen is reached. The
			// check after the loop fails the flow if four were not enough.
			for (int i = 0; i < 4 && FieldMenu.Instance.currentState != FieldMenu.FieldMenuState.Main; i++)
			{
				yield return ctx.Press(GameAction.Cancel);
				yield return ctx.Wait(0.3f);
			}
			ctx.Check(FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Main, "Cancel backs out to the main screen",
				FieldMenu.Instance.currentState.ToString());
		}
	}

	// Worst-case rendering: a fresh ranger with Quiver Dump, its rows filled with the widest
	// values in Actives, Jobs and the battle's Ability list, checking that no column touches
	// its neighbour.
	public static IEnumerator RunWorstCaseSigilsFlow(HarnessContext ctx)
	{
		yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
		if (!ctx.Passed) yield break;
		PartyMember ranger = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("ranger");
		ranger.LearnActive("quiver_dump");
		ExpeditionState.Instance.AddPartyMember(ranger);
		ExpeditionState.Instance.party.PartyMembers[0].LearnActive("quiver_dump");
		// The expected text here comes from the rules' display value for the ranger, not from
		// ScaledChargeTime.
		string quiverDump = LuaCombatRules.GetChargeDisplay(ranger, ActionInstance.FromAbility(
			GameDatabase.Instance.GetAction("quiver_dump"), ranger)).ToString();
		ctx.Log($"Quiver Dump charges {quiverDump} for a fresh ranger");
		yield return ctx.Press(GameAction.FieldMenu);
		yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "menu key opens the field menu");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.6f);
		FieldMenu menu = FieldMenu.Instance;
		yield return OpenTab("Actives", FieldMenu.FieldMenuState.Abilities);
		if (!ctx.Passed) yield break;
		List<Component> entries = menu.GetPanel<AbilitiesPanel>(FieldMenu.FieldMenuState.Abilities)
			.GetComponentsInChildren<AbilityEntry>().Cast<Component>().ToList();
		ctx.Log("ACTIVES: " + WidthSummary(entries));
		// Any row with that text passes, whichever ability it belongs to.
		ctx.Check(entries.Any(r => RowValue(r, "Charge Time") == quiverDump), "ACTIVES lists Quiver Dump's charge",
			WidthSummary(entries));
		List<string> misplaced = RowLineMisplacements(entries, "Cost", "Charge Time");
		ctx.Check(misplaced.Count == 0, "ACTIVES: cost and charge never touch",
			misplaced.Count == 0 ? "ok" : String.Join("; ", misplaced));
		List<string> misplacedSkill = RowLineMisplacements(entries, "Name", "Cost");
		ctx.Check(misplacedSkill.Count == 0, "ACTIVES: names never touch the cost",
			misplacedSkill.Count == 0 ? "ok" : String.Join("; ", misplacedSkill));
		yield return ctx.Screenshot("actives_ranger");
		// Only the first row is pushed to the worst case, with a single pair: Cost against Charge
		// Time.
		if (entries.Count > 0)
			yield return RenderWorstCase(entries[0], "ACTIVES", "actives_worst_case",
				new[] { "Cost", "Charge Time" });
		// Here a single Cancel must reach the main screen within three seconds, and ctx.Passed is
		// tested only after the pause.
		yield return ctx.Press(GameAction.Cancel);
		yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Main, 3f,
			"Cancel returns to the main screen");
		yield return ctx.Wait(0.3f);
		if (!ctx.Passed) yield break;

		yield return OpenTab("Jobs", FieldMenu.FieldMenuState.Jobs);
		if (!ctx.Passed) yield break;
		List<Component> jobRows = menu.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs)
			.GetComponentsInChildren<JobSigilEntry>().Cast<Component>().ToList();
		ctx.Log("JOBS: " + WidthSummary(jobRows));
		ctx.Check(jobRows.Any(r => RowValue(r, "Charge Time") == quiverDump), "JOBS lists Quiver Dump's charge",
			WidthSummary(jobRows));
		List<string> misplacedJobs = RowLineMisplacements(jobRows, "Cost", "Charge Time");
		ctx.Check(misplacedJobs.Count == 0, "JOBS: cost and charge never touch",
			misplacedJobs.Count == 0 ? "ok" : String.Join("; ", misplacedJobs));
		List<string> misplacedJobSkill = RowLineMisplacements(jobRows, "Type", "Cost");
		ctx.Check(misplacedJobSkill.Count == 0, "JOBS: Skill/Spell never touches the cost",
			misplacedJobSkill.Count == 0 ? "ok" : String.Join("; ", misplacedJobSkill));
		yield return ctx.Screenshot("jobs_ranger");
		// The first row whose Type cell reads Skill is used; the null-conditional keeps rows
		// without a Type cell from throwing.
		Component jobFireball = jobRows.FirstOrDefault(r => Cell(r, "Type")?.text == "Skill");
		if (jobFireball != null)
			yield return RenderWorstCase(jobFireball, "JOBS", "jobs_worst_case",
				new[] { "Type", "Cost", "Cost", "Charge Time" });
		yield return ctx.Press(GameAction.Cancel);
		yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Main, 3f,
			"Cancel returns to the main screen");
		yield return ctx.Wait(0.3f);
		yield return ctx.Press(GameAction.FieldMenu);
		yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 5f, "menu key closes the field menu");
		if (!ctx.Passed) yield break;

		// The battle's Ability menu carries the same worst case through its per-cast rows.
		yield return HarnessFlows.EnterFirstBattle(ctx);
		if (!ctx.Passed) yield break;
		yield return HarnessFlows.WaitForPlayerTurn(ctx);
		if (!ctx.Passed) yield break;
		BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>().FocusCommandButton("ability");
		yield return ctx.Wait(0.15f);
		yield return ctx.Press(GameAction.Confirm);
		yield return ctx.WaitUntil(() => BattleView.Instance.IsCommandListMenuShowing, 5f, "the ability list opens");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.5f);
		BattleAbilityListMenuEntry battleRow = UnityEngine.Object
			.FindObjectsByType<BattleAbilityListMenuEntry>(FindObjectsSortMode.None)
			.FirstOrDefault(e => e.isActiveAndEnabled && e.actionInstance != null);
		ctx.Check(battleRow != null, "the battle list has a row", "");
		if (battleRow == null) yield break;
		// The widest values are written straight into the row's cells, then one frame is yielded
		// so the new text is laid out before positions are measured.
		Cell(battleRow, "Name").text = "Retribution";
		Cell(battleRow, "Cost").text = "198";
		Cell(battleRow, "Speed").text = "999";
		Cell(battleRow, "Cooldown").text = "10";
		yield return null;
		// Each pair passes its second name as the right-hand column, giving three checks across
		// the four cells from Name to Cooldown.
		foreach (var pair in new[] { (Header: "Name", Left: "Cost"), (Header: "Cost", Left: "Speed"), (Header: "Speed", Left: "Cooldown") })
		{
			List<string> misplacedBattle = RowLineMisplacements(new[] { battleRow }, pair.Header, pair.Left);
			ctx.Check(misplacedBattle.Count == 0, $"BATTLE: \"198\" cost and \"999\" charge keep {pair.Header} clear of {pair.Left}",
				misplacedBattle.Count == 0 ? "ok" : String.Join("; ", misplacedBattle));
		}
		yield return ctx.Screenshot("battle_worst_case");

		// The main button's page, for the member it opens on.
		IEnumerator OpenTab(string button, FieldMenu.FieldMenuState state)
		{
			// This variant picks no member and tests no ctx.Passed itself, so each caller tests it
			// after the call returns.
			HarnessFlows.Click(HarnessFlows.MainButton(FieldMenu.Instance, button));
			yield return ctx.WaitUntil(() => FieldMenu.Instance.currentState == state, 3f, button + " opens " + state);
			yield return ctx.Wait(0.5f);
		}

		// Fills the row's columns, taken in pairs, with the widest values they show and checks
		// that each pair keeps clear of the other.
		IEnumerator RenderWorstCase(Component row, string where, string shot, string[] columns)
		{
			// The type pattern skips missing cells, columns absent from WorstCaseValues keep their
			// current text, and a repeated column is simply written twice.
			foreach (string column in columns)
				if (Cell(row, column) is TMP_Text cell && WorstCaseValues.TryGetValue(column, out string widest)) cell.text = widest;
			yield return null;
			// Columns are read in consecutive pairs; with an odd count, the last one is written
			// but never checked.
			for (int i = 0; i + 1 < columns.Length; i += 2)
			{
				List<string> crowded = RowLineMisplacements(new[] { row }, columns[i], columns[i + 1]);
				ctx.Check(crowded.Count == 0, $"{where}: at their widest, {columns[i]} keeps clear of {columns[i + 1]}",
					crowded.Count == 0 ? RowsSummary(new[] { row }) : String.Join("; ", crowded));
			}
			yield return ctx.Screenshot(shot);
		}
	}

	// The widest text each column shows in play.
	static readonly Dictionary<string, string> WorstCaseValues = new Dictionary<string, string>
	{
		["Name"] = "Retribution", ["Cost"] = "198", ["Charge Time"] = "999", ["Speed"] = "999", ["Cooldown"] = "10",
	};

	// Charge in whole seconds at the member's speed stat.
	static int ScaledChargeTime(PartyMember m, float charge, string stat) => ChargeSeconds(m, charge, stat);

	/// <summary>
	/// This is used both as the fight loop's guard and inside each wait, so a fight that ends
	/// mid-turn stops the attacks early.
	/// </summary>
	static bool FightOver() => ActionListBattleOver();

	// A row's cell by its column name, and the cell's text.
	static TMP_Text Cell(Component row, string column) => FindChildText(row, column);
	/// <summary>
	/// RowValue returns null when the row has no such cell, and null never equals an expected
	/// string, not even the empty one.
	/// </summary>
	static string RowValue(Component row, string column) => Cell(row, column)?.text;

	static string WidthSummary(IEnumerable<Component> rows) => RowsSummary(rows);

	// Rows whose left column runs into the right one.
	static List<string> RowLineMisplacements(IEnumerable<Component> rows, string leftColumn, string rightColumn)
		=> FindCrowdedColumns(rows, leftColumn, rightColumn);
}
