/*
 * Runs a scripted check of the Mimic skill. It starts a seeded run and gives the first of four
 * party members the copycat personality, then checks that only that member knows Mimic for good.
 * Next it enters a goblin battle in which every enemy is padded with HP and stunned. Local
 * coroutines drive each case: CopiesAlly makes the ally act and waits for the battle to record it,
 * CopyFromList walks the mimic's ability list to the Mimic row, and CastCopiedRow confirms that
 * row. The captured locals mimicAction, mimicRow and used carry state between these helpers, so
 * they must be called in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using static HarnessFlows;

/// <summary>
/// Mimic: the personality is in the pool and knows the skill for good, and in battle the
/// Mimic row copies the ally's last action for free, aimed at what the ally aimed at.
/// </summary>
public static class HarnessMimic
{
	/// <summary>
	/// Seed string handed to StartNewRun together with 0.
	/// </summary>
	const string Seed = "harness-seed-1";
	const string MimicId = "mimic";
	/// <summary>
	/// Joined with a unit's UnitID to form the battle variable that Remembered reads.
	/// </summary>
	const string LastActionPrefix = "unit_last_action_";

	public static IEnumerator Scenario(HarnessContext ctx)
	{
		// After every yielded helper the scenario checks ctx.Passed and stops, so no later step
		// runs on a failed setup.
		yield return StartNewRun(ctx, Seed, 0);
		if (!ctx.Passed) yield break;

		MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

		// The personality is looked up by its id "copycat", while the check expects the display
		// name "Mimic".
		var copycat = PersonalityManager.Instance.GetAllPersonalities().FirstOrDefault(p => p.Id == "copycat");
		ctx.Check(copycat != null && copycat.Json.displayName == "Mimic", "Mimic is in the personality pool", copycat?.Json.displayName ?? "missing");

		var state = ExpeditionState.Instance;
		state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
		// Roles come from the member's index: 0 is the mimic, 1 is the ally it copies, 2 is killed
		// during the Cure case, and 3 is the Wisp target.
		var members = state.party.PartyMembers.Take(4).ToList();
		var mimicMember = members[0];
		var allyMember = members[1];
		var fallenMember = members[2];
		foreach (var m in members)
		{
			// Only mimicMember gets copycat, and everyone else gets quick_tempered. OnPassiveEquip
			// is called after the assignment, so the passive's effects attach to the member.
			m.Personality = new PassiveInstance { passiveId = m == mimicMember ? "copycat" : "quick_tempered", Owner = m, isActive = true };
			m.OnPassiveEquip(m.Personality);
			// HP is set from the final maxhp after the heart change, so each member starts the
			// battle at full HP.
			m.SetBaseStat("heart", 20);
			m.CurrHP = m.GetFinalStat("maxhp");
		}
		// These are the actions the ally plays later for the mimic to copy.
		foreach (var id in new[] { "fireball", "chaos_bolt", "thrust", "parthinian", "cure", "quick", "wisp" })
			allyMember.LearnActive(id);
		// With dual_wield learned, the later Attack case expects the ally's attack to be recorded
		// as "ohandattack".
		allyMember.LearnPassive("dual_wield");

		// Learned for good: it's on the field menu's ability list too
		ctx.Check(mimicMember.AllKnownActions.TryGetValue(MimicId, out var mimicEntry) && mimicEntry.learned && mimicEntry.isActive && !mimicEntry.isTemporary,
			"the Mimic personality knows the Mimic skill for good");
		ctx.Check(mimicMember.GetAllLearnedActions().Any(a => a.actionId == MimicId), "the field menu's ability list shows Mimic");
		// Skip(1) leaves out the mimic itself.
		ctx.Check(!members.Skip(1).Any(m => m.AllKnownActions.ContainsKey(MimicId)), "nobody else knows Mimic");

		yield return EnterFormation(ctx, "six_goblins");
		if (!ctx.Passed) yield break;
		yield return WaitForPlayerTurn(ctx);
		if (!ctx.Passed) yield break;

		var bc = BattleController.Instance;
		var view = BattleView.Instance;
		var nav = BattleCursorNavigator.Instance;
		// Battle units are matched to party members by reference, not by name.
		var mimic = bc.playerUnits.First(p => p.member == mimicMember);
		var ally = bc.playerUnits.First(p => p.member == allyMember);
		var fallen = bc.playerUnits.First(p => p.member == fallenMember);

		// The last action a unit carried out, as the battle remembers it
		string Remembered(BattleUnit u) => bc.GetBattleVar(LastActionPrefix + u.UnitID).CastToString();

		// True only on a player turn whose current unit is u.
		bool IsTurnOf(BattleUnit u) => IsPlayerTurn() && bc.currentUnit == u;

		// Plays a whole command out the way the player does: the turn picks it, a target is
		// confirmed if one is given, and then waits until the turn moves on
		IEnumerator Act(string id, BattleUnit target)
		{
			// The acting unit is captured first, so the final wait can tell when the turn has
			// moved to someone else.
			var unit = bc.currentUnit;
			yield return ctx.Wait(0.5f);
			bc.BeginActionSelection(id);
			if (target != null)
			{
				// When a target is given, it waits up to 5 s for the selector and then confirms
				// the target directly.
				yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5, unit.UnitName + "'s " + id + " asks for a target");
				if (!ctx.Passed) yield break;
				yield return ctx.Wait(0.2f);
				bc.ConfirmSelectedTarget(target);
			}
			// Finishes once the turn leaves the player or the current unit changes, or fails after
			// 10 s.
			yield return ctx.WaitUntil(() => !IsPlayerTurn() || bc.currentUnit != unit, 10, unit.UnitName + "'s " + id + " takes the turn");
		}

		// Passes the party's turns until the condition holds, the battle ends or time runs out
		IEnumerator Settle(Func<bool> done, string what)
		{
			// The deadline uses realtimeSinceStartup, so the 120 s limit does not depend on
			// Time.timeScale.
			var deadline = Time.realtimeSinceStartup + 120;
			while (!done() && !BattleOver() && Time.realtimeSinceStartup < deadline)
			{
				if (IsPlayerTurn())
				{
					// On player turns the party passes; on any other turn a single frame goes by.
					yield return Act("pass_turn", null);
					if (!ctx.Passed) yield break;
				}
				else yield return null;
			}
			// done() is checked once more after the loop, and the detail shows whether the battle
			// ended, so a timeout and a battle that ended can be told apart.
			ctx.Check(done(), what, "battle over " + BattleOver());
		}

		// Has the ally play an action and waits until it went off, either under its own id or,
		// with landedAs, under the id it resolves to
		IEnumerator CopiesAlly(string id, BattleUnit target, string landedAs = null)
		{
			yield return Settle(() => IsTurnOf(ally), id + ": the ally gets a turn");
			if (!ctx.Passed) yield break;
			yield return Act(id, target);
			if (!ctx.Passed) yield break;
			// For example, CopiesAlly("attack", foe, "ohandattack") waits until Remembered(ally)
			// is "ohandattack", not "attack".
			yield return Settle(() => Remembered(ally) == (landedAs ?? id), "the ally's " + id + " goes off");
		}

		// Stays null until the mimic's battle action is read. CopyFromList compares each row's
		// StandInFor with it, so it must be set before the first copy.
		ActionInstance mimicAction = null;

		// Opens the mimic's ability list and moves down to the Mimic row
		BattleAbilityListMenuEntry mimicRow = null;
		// Returns the list entry that owns the current hover, or null when the hover is not inside
		// a row.
		BattleAbilityListMenuEntry HoveredRow() => (nav.CurrentHover as MonoBehaviour)?.GetComponentInParent<BattleAbilityListMenuEntry>();
		IEnumerator CopyFromList(string copiedId, string name)
		{
			// Cleared first, so a failed call leaves mimicRow null instead of the previous row.
			mimicRow = null;
			yield return Settle(() => IsTurnOf(mimic), name + ": the mimic gets a turn");
			if (!ctx.Passed) yield break;
			yield return ctx.Wait(0.5f);
			yield return ActivateBattleCommand(ctx, "ABILITY");
			yield return ctx.WaitUntil(() => view.IsCommandListMenuShowing, 5, name + ": ABILITY opens the list");
			if (!ctx.Passed) yield break;
			yield return ctx.Wait(0.5f);
			// Presses Down at most 12 times, stopping when the hovered row stands in for Mimic. If
			// no such row is reached, the check below fails.
			for (var i = 0; i < 12 && HoveredRow()?.actionInstance?.StandInFor?.Id != MimicId; i++)
				yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
			var entry = HoveredRow();
			var row = entry?.actionInstance;
			// A valid row carries the copied action's Id, stands in for mimicAction and shows
			// "Mimic: X". On failure the coroutine ends with mimicRow still null.
			if (!ctx.Check(row?.StandInFor == mimicAction && row.Id == copiedId && row.GetDisplayName() == name, "the list's Mimic row is " + name,
				row?.Id + " '" + row?.GetDisplayName() + "'"))
				yield break;
			ctx.Log(name + " row: castable " + entry.CanCast + ", aimed at [" + Names(row.targets) + "], says: " + row.GetDescription());
			yield return ctx.Screenshot("mimic_" + copiedId);
			// Set only after every check has passed.
			mimicRow = entry;
		}

		// A copy in use: it's free and usable, and the Mimic is told who to aim at
		ActionInstance used = null;
		IEnumerator CastCopiedRow(string name)
		{
			// Kept in used, so later steps can read the instance's charge and final targets.
			used = mimicRow.actionInstance;
			// The mimic's MP is set to 0 before the battle cases, so a castable row at zero cost
			// shows the copy is free.
			ctx.Check(used.ModifiedCost() == 0 && mimicRow.CanCast, name + " is free and castable",
				used.ModifiedCost() + " " + used.CostType() + ", castable " + mimicRow.CanCast + ", " + mimic.CurrMP + " MP");
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
			// Stops waiting either when the turn ends or when a target cursor appears. The next
			// check then requires that no cursor appeared, because the copy already carries its
			// target.
			yield return ctx.WaitUntil(() => !IsTurnOf(mimic) || bc.targetSelectorUI.IsSelecting, 10, name + " takes the turn");
			ctx.Check(!bc.targetSelectorUI.IsSelecting, name + " opens no target cursor");
		}

		// The enemies can take a lot and stay stunned, so the battle lasts the whole script
		foreach (var enemy in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
		{
			// Adds a flat 100000 to max HP and then refills CurrHP to the new MaxHP.
			enemy.AddBattleModifier("maxhp", 100000, StatModifierType.Flat, "harness");
			enemy.CurrHP = enemy.MaxHP;
			var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
			// Run drives the status coroutine on the battle controller and waits for it to finish.
			yield return Run(ctx, bc, enemy.member.BattleApplyStatus(stun, enemy, bc.currentUnit, true), enemy.UnitName + " is stunned");
			if (!ctx.Passed) yield break;
		}

		var foe = bc.enemyUnits.First(e => e.IsAlive());
		// The ally gets 100 extra MP to pay for its spells, while the mimic is left with 0.
		ally.AddBattleModifier("maxmp", 100, StatModifierType.Flat, "harness");
		ally.CurrMP = ally.MaxMP;
		mimic.CurrMP = 0;

		mimicAction = mimic.ActiveActions.TryGetValue(MimicId, out var action) ? action : null;
		if (!ctx.Check(mimicAction != null, "the mimic has Mimic in battle")) yield break;
		// Before the ally has acted, ResolveStandIn returns null and the rules report that Mimic
		// cannot be cast.
		ctx.Check(bc.ResolveStandIn(mimic, mimicAction) == null && !LuaCombatRules.EvaluateCanCast(mimic, mimicAction),
			"with no ally action yet, Mimic copies nothing and is greyed out");
		mimicRow = null;
		used = null;

		// Fireball: aimed at the ally's target, charges, and costs the mimic nothing
		yield return CopiesAlly("fireball", foe);
		if (!ctx.Passed) yield break;
		yield return CopyFromList("fireball", "Mimic: Fireball");
		if (!ctx.Passed) yield break;
		ctx.Check(mimicRow.actionInstance.targets.SequenceEqual(new BattleEnemy[] { foe }), "Mimic's Fireball is aimed at the ally's target", Names(mimicRow.actionInstance.targets));
		// The row description must contain the exact text "Targets: <foe name>.".
		ctx.Check(mimicRow.actionInstance.GetDescription().Contains("Targets: " + foe.UnitName + "."), "the row says who it hits", mimicRow.actionInstance.GetDescription());
		var mpBefore = mimic.CurrMP;
		var hpBefore = foe.CurrHP;
		yield return CastCopiedRow("Mimic: Fireball");
		if (!ctx.Passed) yield break;
		// The charging action must be the very instance taken from the row.
		yield return ctx.WaitUntil(() => mimic.PendingCharge == used, 5, "it charges like Fireball");
		ctx.Log("Mimic: Fireball charges " + LuaCombatRules.GetChargeTime(used) + "s");
		yield return Settle(() => Remembered(mimic) == "fireball", "Mimic's Fireball goes off as the mimic's action");
		if (!ctx.Passed) yield break;
		ctx.Check(foe.CurrHP < hpBefore, "it damages the ally's target", hpBefore + " -> " + foe.CurrHP);
		// Uses >=, so the check passes as long as the mimic's MP did not drop.
		ctx.Check(mimic.CurrMP >= mpBefore, "the mimic spends no MP", mpBefore + " -> " + mimic.CurrMP);
		// The battle variable records "fireball", but the member's last command stays Mimic.
		ctx.Check(mimicMember.LastActionId == MimicId, "the mimic's remembered command is Mimic", mimicMember.LastActionId);
		ctx.Check(!mimicMember.AllKnownActions.ContainsKey("fireball") && !mimic.ActiveActions.ContainsKey("fireball"), "the mimic doesn't learn Fireball");

		// Chaos Bolt: the copy goes after the enemy the ally's bolt hit, and only that one
		var alive = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
		ctx.Log("Chaos Bolt: " + alive.Count + " enemies alive");
		// Stores each living enemy's HP before the bolt. Enemies whose HP dropped afterwards count
		// as hit, and exactly one is expected.
		var foeHp = alive.ToDictionary(e => e, e => e.CurrHP);
		yield return CopiesAlly("chaos_bolt", foe);
		if (!ctx.Passed) yield break;
		var boltHit = alive.Where(e => e.CurrHP < foeHp[e]).ToList();
		ctx.Check(boltHit.Count == 1, "the ally's Chaos Bolt hits one enemy", Names(boltHit));
		yield return CopyFromList("chaos_bolt", "Mimic: Chaos Bolt");
		if (!ctx.Passed) yield break;
		ctx.Check(mimicRow.actionInstance.targets.SequenceEqual(boltHit), "Mimic's Chaos Bolt is aimed at the enemy the bolt hit", Names(mimicRow.actionInstance.targets));
		// Stored again, so only the copy's damage is compared.
		foeHp = alive.ToDictionary(e => e, e => e.CurrHP);
		yield return CastCopiedRow("Mimic: Chaos Bolt");
		if (!ctx.Passed) yield break;
		yield return Settle(() => Remembered(mimic) == "chaos_bolt", "Mimic's Chaos Bolt goes off");
		if (!ctx.Passed) yield break;
		var copyHit = alive.Where(e => e.CurrHP < foeHp[e]).ToList();
		// Both lists keep the order of alive, so SequenceEqual compares the same enemies.
		ctx.Check(copyHit.SequenceEqual(boltHit), "Mimic's Chaos Bolt hits only that enemy", Names(copyHit));

		// Defend
		yield return CopiesAlly("defend", null);
		if (!ctx.Passed) yield break;
		yield return CopyFromList("defend", "Mimic: Defend");
		if (!ctx.Passed) yield break;
		yield return CastCopiedRow("Mimic: Defend");
		if (!ctx.Passed) yield break;
		yield return ctx.WaitUntil(() => Remembered(mimic) == "defend", 10, "Mimic's Defend goes off");
		ctx.Check(mimic.IsDefending, "the mimic is Defending");

		// Attack: the ally's attack lands as its off-hand attack, the copy is still Attack
		yield return CopiesAlly("attack", foe, landedAs: "ohandattack");
		if (!ctx.Passed) yield break;
		yield return CopyFromList("attack", "Mimic: Attack");
		if (!ctx.Passed) yield break;
		ctx.Check(mimicRow.actionInstance.targets.SequenceEqual(new BattleEnemy[] { foe }), "Mimic's Attack is aimed at the ally's target", Names(mimicRow.actionInstance.targets));
		hpBefore = foe.CurrHP;
		yield return CastCopiedRow("Mimic: Attack");
		if (!ctx.Passed) yield break;
		yield return Settle(() => Remembered(mimic) == "attack", "Mimic's Attack goes off as the mimic's action");
		if (!ctx.Passed) yield break;
		ctx.Check(foe.CurrHP < hpBefore, "it damages the ally's target", hpBefore + " -> " + foe.CurrHP);

		// Row
		yield return CopiesAlly("row", null);
		if (!ctx.Passed) yield break;
		yield return CopyFromList("row", "Mimic: Row");
		if (!ctx.Passed) yield break;
		// The row is read before the cast, so the change can be compared with it.
		var rowWas = InBackRow(mimic);
		yield return CastCopiedRow("Mimic: Row");
		if (!ctx.Passed) yield break;
		yield return ctx.WaitUntil(() => Remembered(mimic) == "row", 10, "Mimic's Row goes off");
		ctx.Check(InBackRow(mimic) != rowWas, "the mimic changes rows", "back row " + rowWas + " -> " + InBackRow(mimic));

		// A skill that needs the ally's row is greyed out for a mimic in the other row
		var gated = InBackRow(ally) ? "thrust" : "parthinian";
		var gatedName = gated == "thrust" ? "Mimic: Thrust" : "Mimic: Parthian";
		// When both units share a row, the mimic spends one turn on its own Row command to split
		// them.
		if (InBackRow(mimic) == InBackRow(ally))
		{
			yield return Settle(() => IsTurnOf(mimic), "the mimic gets a turn to move away from the ally's row");
			if (!ctx.Passed) yield break;
			yield return Act("row", null);
			if (!ctx.Passed) yield break;
			yield return ctx.WaitUntil(() => InBackRow(mimic) != InBackRow(ally), 10, "the mimic moves away from the ally's row");
		}
		ctx.Check(InBackRow(mimic) != InBackRow(ally), "the mimic and the ally are in different rows",
			"mimic back " + InBackRow(mimic) + ", ally back " + InBackRow(ally));
		yield return CopiesAlly(gated, foe);
		if (!ctx.Passed) yield break;
		yield return CopyFromList(gated, gatedName);
		if (!ctx.Passed) yield break;
		ctx.Check(!mimicRow.CanCast, gatedName + " is greyed out from the wrong row", "mimic back row " + InBackRow(mimic));
		// The press time is stored so PlayedSince can confirm the ui/error sound came after this
		// press.
		var pressedAt = Time.unscaledTime;
		yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
		yield return ctx.Wait(0.3f);
		// Refused means the mimic still has the turn, the list is still open, no cursor appeared
		// and the error sound played.
		ctx.Check(IsTurnOf(mimic) && view.IsCommandListMenuShowing && !bc.targetSelectorUI.IsSelecting && PlayedSince(pressedAt, "ui/error"),
			"picking the greyed " + gatedName + " is refused",
			"still the mimic's turn " + IsTurnOf(mimic) + ", list up " + view.IsCommandListMenuShowing);
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
		yield return ctx.Wait(0.3f);

		// From the right row it goes through
		var wasBack = InBackRow(mimic);
		// The mimic still holds its turn after the refusal, so Act uses that turn to switch rows
		// into the one the skill needs.
		yield return Act("row", null);
		if (!ctx.Passed) yield break;
		yield return ctx.WaitUntil(() => InBackRow(mimic) != wasBack, 10, "the mimic moves into the row the Skill needs");
		if (!ctx.Passed) yield break;
		// CopyFromList settles to the mimic's next turn before opening the list again.
		yield return CopyFromList(gated, gatedName);
		if (!ctx.Passed) yield break;
		hpBefore = foe.CurrHP;
		yield return CastCopiedRow(gatedName + " from the right row");
		if (!ctx.Passed) yield break;
		yield return Settle(() => Remembered(mimic) == gated, gatedName + " goes off");
		if (!ctx.Passed) yield break;
		ctx.Check(foe.CurrHP < hpBefore, "it damages the ally's target", hpBefore + " -> " + foe.CurrHP);

		// Cure on an ally that falls before the copy goes off is redirected to a living ally
		yield return CopiesAlly("cure", fallen);
		if (!ctx.Passed) yield break;
		yield return Settle(() => IsTurnOf(mimic), "the mimic gets a turn after the Cure");
		if (!ctx.Passed) yield break;
		// The kill happens on the mimic's turn, before the list is opened, so the copy's target is
		// already dead when the row is read.
		bc.KillUnit(fallen);
		yield return ctx.WaitUntil(() => !fallen.IsAlive(), 5, fallen.UnitName + " falls");
		yield return CopyFromList("cure", "Mimic: Cure");
		if (!ctx.Passed) yield break;
		ctx.Check(mimicRow.actionInstance.targets.SequenceEqual(new BattlePlayer[] { fallen }), "Mimic's Cure is aimed at the fallen ally", Names(mimicRow.actionInstance.targets));
		yield return CastCopiedRow("Mimic: Cure");
		if (!ctx.Passed) yield break;
		yield return Settle(() => Remembered(mimic) == "cure", "Mimic's Cure goes off");
		if (!ctx.Passed) yield break;
		// The targets are read from used after it resolved. SingleOrDefault expects at most one
		// target, which must be a living non-enemy other than fallen.
		var healed = used.targets.SingleOrDefault();
		ctx.Check(healed != null && healed != fallen && healed.IsAlive() && !healed.IsEnemy, "the Cure was redirected to a living ally",
			healed?.UnitName ?? Names(used.targets));
		ctx.Check(!fallen.IsAlive(), "the fallen ally stays down");

		// Mimic can't copy an action aimed at its own caster
		yield return CopiesAlly("quick", mimic);
		if (!ctx.Passed) yield break;
		yield return CopyFromList("quick", "Mimic: Quick");
		if (!ctx.Passed) yield break;
		// The copy of a Quick aimed at the mimic ends up with no targets and cannot be cast.
		ctx.Check(mimicRow.actionInstance.targets.Count == 0 && !mimicRow.CanCast, "Mimic can't Quick its own caster, so it's greyed out",
			"aimed at [" + Names(mimicRow.actionInstance.targets) + "]");
		// The greyed row explains itself too
		ctx.Check(mimicRow.actionInstance.GetDescription().Contains("Targets: no valid target."), "the row says why", mimicRow.actionInstance.GetDescription());
		// Closes the list. The next Settle then passes this turn.
		yield return ctx.Press(KeyBindingManager.GameAction.Cancel);

		// Wisp on a party member: pointing at an enemy while it charges doesn't re-aim it
		var aimed = bc.playerUnits.First(p => p.member == members[3]);
		yield return CopiesAlly("wisp", aimed);
		if (!ctx.Passed) yield break;
		yield return Settle(() => IsTurnOf(mimic), "the mimic gets a turn after the Wisp");
		if (!ctx.Passed) yield break;
		yield return ctx.Wait(0.5f);
		// Resolved directly instead of through the list, so the check can compare it with the
		// charging action afterwards.
		var wispCopy = bc.ResolveStandIn(mimic, mimicAction);
		ctx.Check(wispCopy != null && wispCopy.targets.SequenceEqual(new BattleUnit[] { aimed }), "Mimic's Wisp is aimed at the ally's target", wispCopy == null ? "no copy" : Names(wispCopy.targets));

		// Selection starts with the action instance here, not with an id string.
		bc.BeginActionSelection(mimicAction);
		ctx.Check(bc.IsTargetSelecting && !bc.targetSelectorUI.IsSelecting,
			"Mimic's hooks run with target selection on and no cursor laid out",
			"selecting " + bc.IsTargetSelecting + ", cursor " + bc.targetSelectorUI.IsSelecting);

		// Hovers an enemy while selection is active, to test whether the copy gets re-aimed.
		BattleUnitHover.Hover(foe);
		// The charging action must be the same instance resolved above.
		yield return ctx.WaitUntil(() => mimic.PendingCharge == wispCopy, 5, "Mimic's Wisp charges");
		if (!ctx.Passed) yield break;
		ctx.Check(wispCopy.targets.SequenceEqual(new BattleUnit[] { aimed }),
			"the pointer on an enemy doesn't re-aim it", Names(wispCopy.targets));
		yield return Settle(() => Remembered(mimic) == "wisp", "Mimic's Wisp goes off");
		if (!ctx.Passed) yield break;
		ctx.Check(!foe.member.HasStatus("wisp"), "the enemy gets no Wisp");
		ctx.Check(aimed.member.HasStatus("wisp"), "the party member has the Wisp");
		ctx.Check(mimic.StandIns.Values.All(c => !mimic.ActiveActions.ContainsValue(c) && !mimicMember.AllKnownActions.ContainsValue(c.member)),
			"no copy is one of the mimic's own actions", string.Join(", ", mimic.StandIns.Keys));

		// Each log line holds the time in seconds (right-aligned, width 6), the kind
		// (left-aligned, width 9), two spaces of indent per depth, and the text with tags
		// stripped.
		ctx.Log("combat log:\n" + string.Join("\n", BattleLog.Entries.Select(e => string.Format("{0,6} {1,-9} {2}{3}", BattleLog.Seconds(e.Time), e.Kind, new string(' ', 2 * e.Depth), StripTags(e.Text)))));
	}

	/// <summary>
	/// Runs the routine as a coroutine on the battle controller. The nested Done sets the captured
	/// flag once the routine finishes, and the wait fails after 10 s.
	/// </summary>
	static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
	{
		var done = false;
		bc.StartCoroutine(Done());
		yield return ctx.WaitUntil(() => done, 10, name);

		IEnumerator Done() { yield return routine; done = true; }
	}

	/// <summary>
	/// The lazy pattern removes each tag on its own, so "&lt;b&gt;Hit&lt;/b&gt;" becomes "Hit".
	/// </summary>
	static string StripTags(string text) => Regex.Replace(text, "<.*?>", string.Empty);

	static bool InBackRow(BattleUnit u) => new BattleUnitLua(u).inBackRow();
	/// <summary>
	/// Comma-separated unit names, or an empty string when there are no units.
	/// </summary>
	static string Names(IEnumerable<BattleUnit> units) => string.Join(", ", units.Select(u => u.UnitName));
}
