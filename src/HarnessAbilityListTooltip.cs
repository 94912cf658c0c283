using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;

/// Ability List info text can go stale while the menu is settling in. While the menu
/// relays itself out, the row under the cursor may be hovered again, and the info box can
/// end up showing a different row's description than the one the cursor sits on.
///
/// The Mimic is the witness unit. Its list holds a single castable row, so a hover on
/// another row cannot come from the player. Every other party member is Quick Tempered.
/// The scenario is run twice: once confirming while the command menu scales in and once
/// after it settles.
public static class HarnessAbilityListTooltip {

	const string Seed = "harness-seed-1";
	const string MimicId = "mimic";
	const string LastActionPrefix = "unit_last_action_";

	static readonly FieldInfo HoverMessage = typeof(InfoBoxController).GetField("hoverMessage", BindingFlags.NonPublic | BindingFlags.Instance);
	static readonly FieldInfo LockedMessage = typeof(InfoBoxController).GetField("lockedMessage", BindingFlags.NonPublic | BindingFlags.Instance);

	public static IEnumerator Scenario(HarnessContext ctx) {
		yield return HarnessFlows.StartNewRun(ctx, Seed);
		if (!ctx.Passed) yield break;

		MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
		MasterSettings.Instance.gameplayOptions.rememberCursor = true;

		// The mimic gets Copycat, every other member Quick Tempered.
		ExpeditionState expState = ExpeditionState.Instance;
		// The party is replaced after the run starts and before the first battle, so the battle
		// units are built from these members.
		expState.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
		List<PartyMember> members = expState.party.PartyMembers.Take(4).ToList();
		PartyMember mimicMember = members[0];
		PartyMember allyMember = members[1];
		foreach (PartyMember member in members) {
			member.Personality = new PassiveInstance {
				passiveId = member == mimicMember ? "copycat" : "quick_tempered",
				Owner = member,
				isActive = true,
			};
			member.OnPassiveEquip(member.Personality);
			member.SetBaseStat("heart", 20f);
			// HP is set after the heart stat changes so each member starts at the raised maximum.
			member.CurrHP = member.GetFinalStat("maxhp");
		}

		yield return HarnessFlows.EnterFirstBattle(ctx);
		if (!ctx.Passed) yield break;
		yield return HarnessFlows.WaitForPlayerTurn(ctx);
		if (!ctx.Passed) yield break;

		BattleController bc = BattleController.Instance;
		BattleView view = BattleView.Instance;
		BattleCursorNavigator nav = BattleCursorNavigator.Instance;
		InfoBoxController info = InfoBoxController.Instance;
		BattlePlayer mimic = bc.playerUnits.First(p => p.member == mimicMember);
		BattlePlayer ally = bc.playerUnits.First(p => p.member == allyMember);

		// 100k HP and a long stun keep the enemies from ending the battle.
		List<BattleEnemy> enemies = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
		foreach (BattleEnemy enemy in enemies) {
			enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
			enemy.CurrHP = enemy.MaxHP;
			StatusInstance stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
			// The stun is applied through the battle controller's coroutine runner and waited on
			// with a 10 s limit, so a hung status routine fails the run instead of stalling it.
			yield return Run(ctx, bc, enemy.member.BattleApplyStatus(stun, enemy, bc.currentUnit, true), enemy.UnitName + " is stunned");
			if (!ctx.Passed) yield break;
		}
		BattleEnemy target = bc.enemyUnits.First(e => e.IsAlive());

		// The Attack turn ends with a target prompt.
		yield return WaitForTurn(ally, "the ally gets a turn");
		if (!ctx.Passed) yield break;
		yield return Act("attack", target);
		if (!ctx.Passed) yield break;

		var commandMenu = view.CommandMenuRoot.GetComponent<CommandMenu>();
		FieldInfo hoverRoutine = typeof(CommandMenu).GetField("hoverRoutine", BindingFlags.NonPublic | BindingFlags.Instance);

		// On the first pass no wait comes before Confirm, so the press lands while the command
		// menu is still scaling in. The second pass waits 0.6 s first. The screenshot names follow
		// the same flag.
		foreach (bool settled in new[] { true, false }) {
			string mode = settled ? "Confirm while the command menu scales in" : "Confirm once the command menu settles";

			// This is reset on every pass so the Mimic row stands in for the same action both
			// times, whatever the previous pass left behind.
			mimicMember.LastActionId = MimicId;

			// Pass turns until the mimic's comes up.
			yield return WaitForTurn(mimic, mode + ": the mimic gets a turn");
			if (!ctx.Passed) yield break;

			if (!settled) yield return ctx.Wait(0.6f);
			// The menu must open on ABILITY; Confirm opens the ability list.
			string hoverId = (nav.CurrentHover as MonoBehaviour)?.GetComponent<CommandButton>()?.commandId;
			// rememberCursor is set above so the menu is expected to reopen on the command last
			// used. The check fails if the hover is not a command button at all.
			ctx.Check(hoverId == "ability", mode + ": the menu opens on ABILITY", hoverId ?? "not a command button");
			// This is logged rather than checked, so a run shows whether the menu's focus
			// coroutine was still pending when Confirm was pressed.
			ctx.Log(mode + ": command menu focus routine pending at Confirm: " + (hoverRoutine.GetValue(commandMenu) != null));
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 0);

			var mimicRow = view.CommandListMenuRoot.GetComponentsInChildren<BattleAbilityListMenuEntry>()
				.LastOrDefault(e => e.actionInstance?.StandInFor?.Id == MimicId);
			string rowDescription = mimicRow?.actionInstance?.GetDescription();
			ctx.Check(mimicRow != null && mimicRow.CanCast, mode + ": the list has a castable Mimic row");

			// Watch the cursor and the info box for 1.5 s, tracing every change.
			string lateSignal = null;
			float noiseStart = Time.unscaledTime;
			int frames = 0, frames_off = 0;
			List<string> offTrace = new List<string>();
			// The check counts a frame as off when a cursor exists and is not the Mimic row, or
			// when the hover message differs from the row's description. A null cursor alone does
			// not count, but a null hover message does, since the description is compared as a
			// string.
			while (Time.unscaledTime - noiseStart < 1.5f) {
				string desc = HarnessAbilityListTooltip.Describe(info, nav);
				// Only changes are traced, so the log stays short: one entry per distinct state,
				// stamped with seconds and frame index since the watch began.
				if (desc != lateSignal) {
					offTrace.Add(string.Format("  +{0:0.000}s f{1}: {2}", Time.unscaledTime - noiseStart, frames, desc));
					lateSignal = desc;
				}
				MonoBehaviour cursor = nav.CurrentHover as MonoBehaviour;
				if (cursor != null && cursor != mimicRow
					|| (string)HarnessAbilityListTooltip.HoverMessage.GetValue(info) != rowDescription) frames_off++;
				frames++;
				yield return null;
			}
			ctx.Log(mode + ":\n" + string.Join("\n", offTrace));
			ctx.Check(frames_off == 0, mode + ": the cursor and the info box never leave the Mimic row",
				string.Format("{0} of {1} frames elsewhere", frames_off, frames));
			ctx.Check(mimicRow != null && nav.CurrentHover as MonoBehaviour == mimicRow,
				mode + ": the cursor ends on the Mimic row", HarnessAbilityListTooltip.Name(nav.CurrentHover as MonoBehaviour));
			string message = (string)HarnessAbilityListTooltip.HoverMessage.GetValue(info);
			ctx.Check(!string.IsNullOrEmpty(message) && message == rowDescription, mode + ": the info box shows the row's description",
				string.Format("hover '{0}', locked '{1}'", Plain(message), LockedMessage.GetValue(info)));

			yield return ctx.Screenshot(settled ? "list_quick" : "list_settled");
			// Cancel backs out of the list before the turn is passed, so the next pass starts from
			// a closed menu.
			yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
			yield return ctx.Wait(0.3f);
			yield return Act("pass_turn", null);
			if (!ctx.Passed) yield break;
		}

		bool IsTurnOf(BattleUnit unit) {
			return HarnessFlows.IsPlayerTurn() && bc.currentUnit == unit;
		}

		IEnumerator Act(string id, BattleUnit actionTarget) {
			BattleUnit unit = bc.currentUnit;
			yield return ctx.Wait(0.5f);
			bc.BeginActionSelection(id);
			if (actionTarget != null) {
				yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, unit.UnitName + "'s " + id + " asks for a target");
				if (!ctx.Passed) yield break;
				yield return ctx.Wait(0.2f);
				bc.ConfirmSelectedTarget(actionTarget);
			}
			// This also completes when control leaves the player side, because pass_turn and
			// attack may hand the turn straight to the enemies.
			yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != unit, 10f, unit.UnitName + "'s " + id + " takes the turn");
		}

		// Passes every other player turn until it is the given unit's turn.
		IEnumerator WaitForTurn(BattleUnit who, string what) {
			// Real time is used so the 120 s limit holds even if game time is scaled. The loop
			// also stops when the battle ends, and the check then reports that.
			float deadline = Time.realtimeSinceStartup + 120f;
			while (!IsTurnOf(who) && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline) {
				if (HarnessFlows.IsPlayerTurn()) {
					yield return Act("pass_turn", null);
					if (!ctx.Passed) yield break;
				} else {
					yield return null;
				}
			}
			ctx.Check(IsTurnOf(who), what, string.Format("battle over {0}", HarnessFlows.BattleOver()));
		}
	}

	static string Describe(InfoBoxController info, BattleCursorNavigator nav) {
		string hover = (string)HoverMessage.GetValue(info);
		string locked = (string)LockedMessage.GetValue(info);
		MonoBehaviour cursor = nav.CurrentHover as MonoBehaviour;
		GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
		// Only the first line of the message, without rich-text tags, goes into the trace.
		string snippet = hover == null ? "null" : "'" + Plain(hover).Split('\n')[0] + "'";
		return "hover " + snippet + ", locked '" + locked + "', cursor " + Name(cursor) + ", selected " + (selected != null ? selected.name : "none");
	}

	static string Name(MonoBehaviour mb) {
		if (mb == null) return "none";
		BattleAbilityListMenuEntry row = mb.GetComponent<BattleAbilityListMenuEntry>();
		if (row != null) return "row " + row.actionInstance?.GetDisplayName();
		CommandButton button = mb.GetComponent<CommandButton>();
		if (button != null) return "button " + button.commandId;
		return mb.name;
	}

	static string Plain(string text) {
		// The lazy match removes each tag separately. With "<b>x</b>" it keeps "x" instead of
		// removing everything from the first '<' to the last '>'.
		return text == null ? null : Regex.Replace(text, "<.*?>", string.Empty);
	}

	// Returns when the coroutine ends or the deadline passes.
	static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name) {
		bool done = false;
		bc.StartCoroutine(Wrap());
		yield return ctx.WaitUntil(() => done, 10f, name);
		yield break;
		// The wrapper sets the flag after the routine finishes. If the routine never ends, the
		// outer wait times out after 10 s.
		IEnumerator Wrap() {
			yield return routine;
			done = true;
		}
	}
}
