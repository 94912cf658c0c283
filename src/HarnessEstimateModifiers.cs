/*
 * Drives one scripted battle that checks the command cursor's estimates against what actually
 * happens. It builds a four-member party with fixed stats and passives, enters a formation and
 * pads every enemy's HP. On each player turn it picks Cure, Attack or Defend, then reads the
 * cursor's preview text from a private InfoBoxController field and parses an estimate from it.
 * Attack estimates are compared at once with the new Damage log lines. A Cure estimate is held in
 * pendingHeal until DrainLog finds the matching Heal line. The logRead cursor keeps any log line
 * from being read twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

public static class HarnessEstimateModifiers
{
	private const string Formation = "six_goblins";

	/// <summary>Commands display ESTIMATED effects: Combo, Critical Strength and
	/// Focus show up in Attack's score, Healing Mastery in Cure's. Each Cure's
	/// cursor estimate is checked against its heal line, each Attack's range
	/// against its hit line, and the brawler's second Attack estimate must
	/// carry Combo's 1.2x over the first.</summary>
	public static IEnumerator Scenario(HarnessContext ctx)
	{
		yield return HarnessFlows.StartNewRun(ctx, "estimate-modifiers");
		if (!ctx.Passed) yield break;

		MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
		ExpeditionState expedition = ExpeditionState.Instance;
		// The party list is indexed 0 to 3 below, so it must hold at least four members, or the
		// indexing throws.
		expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(6, 4);
		List<PartyMember> members = expedition.party.PartyMembers;
		PartyMember healer = members[0];
		PartyMember brawler = members[1];
		PartyMember thief = members[2];
		PartyMember patient = members[3];
		healer.Name = "Medic";
		brawler.Name = "Brawler";
		thief.Name = "Cutpurse";
		patient.Name = "Patient";
		ctx.Check(expedition.AddKeyItem("ration_tin"), "the party carries the Ration Tin");
		// equal hearts regardless of what class changes the party inherited,
		// all in the front row and at full HP
		foreach (PartyMember member in members)
		{
			member.SetBaseStat("heart", 40f);
			member.Position.Row = 0;
			member.CurrHP = member.GetFinalStat("maxhp");
		}
		healer.LearnActive("cure");
		healer.LearnPassive("healing_mastery");
		// more lungs so the healer has MP for every Cure
		healer.SetBaseStat("lungs", 30f);
		healer.CurrMP = healer.GetFinalStat("maxmp");
		brawler.LearnPassive("combo");
		brawler.LearnPassive("finisher");
		thief.LearnPassive("cheap_shooter");
		ctx.Log($"healer {healer.Name} (Healing Mastery), brawler {brawler.Name} (Combo, Finisher), thief {thief.Name} (Cheap Shooter), patient {patient.Name}");

		yield return HarnessFlows.EnterFormation(ctx, Formation);
		if (!ctx.Passed) yield break;
		BattleController bc = BattleController.Instance;
		List<BattleUnit> players = bc.playerUnits.Cast<BattleUnit>().ToList();
		// First throws if the patient has no battle unit, which ends the scenario with an
		// exception rather than a failed check.
		BattleUnit patientUnit = players.First(u => u.member == patient);
		// every enemy gets a large HP pool so none of them dies during the checks
		foreach (BattleEnemy enemy in bc.enemyUnits)
		{
			// The flat modifier raises MaxHP first, then CurrHP is refilled to the new maximum.
			enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
			enemy.CurrHP = enemy.MaxHP;
		}
		// aim at a living front-row enemy, else at any living one
		BattleUnit target = bc.enemyUnits.Cast<BattleUnit>()
			.FirstOrDefault(u => u.IsAlive() && !u.Position.IsBackRow())
			?? bc.enemyUnits.Cast<BattleUnit>().First(u => u.IsAlive());
		// The target is set to a quarter of its padded maximum, floored; for example, a MaxHP of
		// 100400 gives 25100.
		target.CurrHP = Mathf.Floor(target.MaxHP * 0.25f);
		// Weakened, so the estimates show effectiveness-modified damage
		StatusInstance weaken = new StatusInstance(GameDatabase.Instance.GetStatus("weaken"))
		{
			RemainingTurns = 99
		};
		// Run starts the status coroutine on the controller and waits up to 10 seconds for it to
		// finish.
		yield return Run(ctx, bc, target.member.BattleApplyStatus(weaken, target, players[0], false), $"{target.UnitName} is Weakened");

		// two Cures on the patient, two Attacks from the brawler and one from
		// the thief, each checked against the cursor that came before it
		int heals = 0;
		int brawls = 0;
		int shots = 0;
		// realtimeSinceStartup ignores timeScale, so the 150-second limit is wall-clock time even
		// if the battle speeds up.
		float giveUp = Time.realtimeSinceStartup + 150f;
		// Log entries written before this point are never read by DrainLog.
		int logRead = BattleLog.Entries.Count;
		// Maps each unit to its log name with markup stripped, so log text can be resolved back to
		// a unit.
		var names = players.Concat(bc.enemyUnits).ToDictionary(u => u, u => Tags.Replace(BattleLog.Name(u), ""));
		// the brawler's two Attack estimates, to measure Combo's jump
		var brawlEstimates = new List<(int min, int max)>();
		// every heal line names who healed and for how much, so each cast is
		// checked against the cursor that came before it; every hit line is
		// checked the same way
		int checks = 0;
		int misses = 0;
		int? pendingHeal = null;
		int healLines = 0;
		BattleUnit UnitNamed(string name)
		{
			// If no name matches, the default pair gives a null unit; if two units share a name,
			// whichever comes first wins.
			return names.FirstOrDefault(p => p.Value == name).Key;
		}
		void DrainLog()
		{
			IReadOnlyList<BattleLog.Entry> log = BattleLog.Entries;
			// Only Heal lines are examined, and only a healer-to-patient line arriving while an
			// estimate is pending is checked; that check clears pendingHeal. healLines counts
			// every Heal line, not just those naming Medic, before the cap of 40 applies.
			for (int i = logRead; i < log.Count; i++)
			{
				if (log[i].Kind == BattleLog.Kind.Heal)
				{
					string line = Tags.Replace(log[i].Text, "");
					if (healLines++ < 40 && line.Contains("Medic"))
						ctx.Log($"heal line: {line}");
					Match m = HealLine.Match(line);
					if (m.Success && pendingHeal != null && UnitNamed(m.Groups[1].Value)?.member == healer && UnitNamed(m.Groups[2].Value) == patientUnit)
					{
						int landed = int.Parse(m.Groups[3].Value);
						checks++;
						bool ok = landed == pendingHeal.Value;
						if (!ok) misses++;
						ctx.Check(ok, $"Cure said Healing: {pendingHeal}",
							$"healed {landed}{(m.Groups[4].Success ? " (crit)" : "")}");
						pendingHeal = null;
					}
				}
			}
			logRead = log.Count;
		}
		// A pending heal keeps the loop running after every quota is met, until its log line has
		// been drained.
		while (heals < 2 || brawls < 2 || shots < 1 || pendingHeal != null)
		{
			DrainLog();
			if (HarnessFlows.BattleOver() || Time.realtimeSinceStartup > giveUp)
			{
				ctx.Check(false, "the party gets through its actions", $"heals {heals}/2, brawls {brawls}/2, shots {shots}/1");
				break;
			}
			if (!HarnessFlows.IsPlayerTurn())
			{
				yield return null;
				continue;
			}
			yield return ctx.Wait(0.3f);
			BattleUnit current = bc.currentUnit;
			BaseMember role = current.member;
			// The healer casts again only once the previous Cure's heal line has been matched.
			string command = role == healer && heals < 2 && pendingHeal == null ? "cure"
				: role == brawler && brawls < 2 ? "attack"
				: role == thief && shots < 1 ? "attack"
				: null;
			if (command == null)
			{
				// someone with nothing left to prove defends
				yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
				yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn");
				if (bc.IsTargetSelecting)
					yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
				continue;
			}
			BattleUnit aimAt = command == "cure" ? patientUnit : target;
			if (command == "cure")
			{
				// Before each Cure the patient drops to 30% HP, floored and at least 1; for
				// example, a MaxHP of 95 gives 28.
				patientUnit.CurrHP = Mathf.Max(1f, Mathf.Floor(patientUnit.MaxHP * 0.3f));
				StatusInstance quick = new StatusInstance(GameDatabase.Instance.GetStatus("quickened"));
				yield return Run(ctx, bc, current.member.BattleApplyStatus(quick, current, current, false), $"{current.UnitName} is Quickened");
			}
			bc.BeginActionSelection(command);
			yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, $"{command} asks for a target");
			if (!ctx.Passed) yield break;
			yield return ctx.Frames(2);
			// Reads the selector's private target list; IndexOf returns -1 when the unit can't be
			// aimed at, which fails the check.
			int idx = ((List<BattleUnit>)targetsField.GetValue(bc.targetSelectorUI)).ToList().IndexOf(aimAt);
			if (!ctx.Check(idx >= 0, $"{command} can aim at {aimAt.UnitName}")) yield break;
			bc.targetSelectorUI.SelectIndex(idx);
			// the cursor's score too, so the damage estimates can be compared
			yield return ctx.Frames(2);
			// A null locked message becomes an empty string, so the regex checks fail instead of
			// throwing.
			string preview = Tags.Replace((string)lockedMessageField.GetValue(InfoBoxController.Instance) ?? "", "");
			ctx.Log($"{current.UnitName} {command} on {aimAt.UnitName}: {preview}");
			// Marks the log length before confirming, so the hit search covers only lines written
			// by this action.
			int logPreview = BattleLog.Entries.Count;
			if (command == "cure")
			{
				Match est = HealingText.Match(preview);
				if (!ctx.Check(est.Success, "Cure's cursor shows a heal estimate", preview)) yield break;
				// Only the lower bound of a heal estimate is kept, and the landed heal must equal
				// it exactly.
				pendingHeal = int.Parse(est.Groups[1].Value);
				if (++heals == 1) yield return ctx.Screenshot("cure_aimed");
				float hpBefore = patientUnit.CurrHP;
				float mpBefore = current.CurrMP;
				int logBefore = BattleLog.Entries.Count;
				// Cure is confirmed on the patient directly, while Attacks are confirmed with the
				// Confirm key.
				bc.targetSelectorUI.ConfirmSelection(patientUnit);
				yield return ctx.Frames(2);
				yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != current, 10f, "Cure is cast");
				yield return ctx.Wait(0.5f);
				yield return ctx.WaitUntil(() => !bc.isActionInProgress, 10f, "Cure finishes");
				ctx.Log($"{current.UnitName} after Cure: charging {current.PendingCharge?.Id ?? "nothing"}, " +
					$"patient HP {hpBefore} -> {patientUnit.CurrHP}, MP {mpBefore} -> {current.CurrMP}, " +
					$"log {logBefore} -> {BattleLog.Entries.Count}");
				IReadOnlyList<BattleLog.Entry> entries = BattleLog.Entries;
				// Dumps at most the last eight log entries, starting at 0 if the log is shorter.
				for (int i = Mathf.Max(0, entries.Count - 8); i < entries.Count; i++)
					ctx.Log($"  log[{i}] {entries[i].Kind}: {Tags.Replace(entries[i].Text, "")}");
				// The heal check is left to DrainLog at the top of the next pass.
				continue;
			}
			// The last Damage match is used, and an optional count prefix is skipped; for example,
			// "Damage: 3 x 12-15" gives min 12 and max 15, while "Damage: 20" gives 20 for both.
			MatchCollection crit = DamageText.Matches(preview);
			if (!ctx.Check(crit.Count > 0, $"{command}'s cursor shows a damage estimate", preview)) yield break;
			Match range = crit[crit.Count - 1];
			int min = int.Parse(range.Groups[1].Value);
			int max = range.Groups[2].Success ? int.Parse(range.Groups[2].Value) : min;
			// The counters advance before the Attack is confirmed, so a failed or missing hit
			// still uses up the quota.
			if (role == brawler) { brawls++; brawlEstimates.Add((min, max)); }
			else shots++;
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
			yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != current, 10f, $"{command} resolves");
			yield return ctx.WaitUntil(() => !bc.isActionInProgress, 10f, $"{command} finishes");
			IReadOnlyList<BattleLog.Entry> log = BattleLog.Entries;
			bool hit = false;
			// Stops at the first hit line from the acting unit to the target; lines hitting other
			// enemies are skipped.
			for (int i = logPreview; i < log.Count && !hit; i++)
			{
				if (log[i].Kind == BattleLog.Kind.Damage)
				{
					Match line = HitLine.Match(Tags.Replace(log[i].Text, ""));
					if (line.Success && UnitNamed(line.Groups[1].Value) == current && UnitNamed(line.Groups[2].Value) == target)
					{
						hit = true;
						int landed = int.Parse(line.Groups[3].Value);
						bool wasCrit = line.Groups[4].Success;
						float critMult = current.GetFinalStat("critstrength");
						// A crit may land in the estimate scaled by critstrength and floored; for
						// example, 10-12 with a multiplier of 1.5 accepts 15-18.
						bool ok = (landed >= min && landed <= max)
							|| (wasCrit && landed >= Mathf.FloorToInt(min * critMult)
							   && landed <= Mathf.FloorToInt(max * critMult));
						checks++;
						if (!ok) misses++;
						string which = role == brawler ? $"brawler's Attack #{brawls}" : "thief's Attack";
						ctx.Check(ok, $"{which} on {target.UnitName} said {min}-{max}", $"hit for {landed}{(wasCrit ? " (crit)" : "")}");
					}
				}
			}
			ctx.Check(hit, $"{current.UnitName}'s Attack lands on {target.UnitName}");
		}
		DrainLog();
		// the two Attack estimates differ by the x1.2 Combo gives the second use
		if (brawlEstimates.Count == 2)
		{
			// Compares the upper bounds, and Max(1, ...) avoids dividing by zero; for example, 20
			// then 24 gives 1.2, which falls inside the 1.15 to 1.25 window.
			float ratio = (float)brawlEstimates[1].max / Mathf.Max(1, brawlEstimates[0].max);
			ctx.Check(ratio > 1.15f && ratio < 1.25f, "the second Attack's estimate carries Combo's 1.2x",
				$"{brawlEstimates[0].min}-{brawlEstimates[0].max} then {brawlEstimates[1].min}-{brawlEstimates[1].max}");
		}
		ctx.Log($"estimates checked: {checks} ({misses} off)");
		// At most five checks can happen (two heals, two brawler hits, one thief hit), so at least
		// four must have been matched.
		ctx.Check(checks >= 4, "enough estimates were checked", checks.ToString());
	}

	/// <summary>
	/// Wraps routine so completion sets a flag, then polls that flag through ctx.WaitUntil with a
	/// 10-second limit.
	/// </summary>
	private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
	{
		bool done = false;
		IEnumerator Track()
		{
			yield return routine;
			done = true;
		}
		bc.StartCoroutine(Track());
		yield return ctx.WaitUntil(() => done, 10f, name);
	}

	/// <summary>
	/// Both fields are private and looked up by name once; if a lookup finds nothing, GetValue is
	/// called on null and throws.
	/// </summary>
	private static readonly FieldInfo lockedMessageField = typeof(InfoBoxController)
		.GetField("lockedMessage", BindingFlags.NonPublic | BindingFlags.Instance);
	private static readonly FieldInfo targetsField = typeof(ActorTargetSelector)
		.GetField("targets", BindingFlags.NonPublic | BindingFlags.Instance);
	/// <summary>
	/// Removes angle-bracket markup so names and numbers can be matched as plain text.
	/// </summary>
	private static readonly Regex Tags = new Regex("<[^>]*>");
	private static readonly Regex DamageText = new Regex(@"Damage: (?:\d+ ?x )?(\d+)(?:-(\d+))?");
	private static readonly Regex HealingText = new Regex(@"Healing: (\d+)(?:-(\d+))?");
	/// <summary>
	/// Captures attacker, target, amount and an optional critical marker; a "magic" or "true"
	/// qualifier before "damage" is allowed.
	/// </summary>
	private static readonly Regex HitLine = new Regex(@"^(.+?) hits (.+?) for (\d+)(?: magic| true)? damage( \(critical\))?");
	private static readonly Regex HealLine = new Regex(@"^(.+?) heals (.+?) for (\d+)( \(critical\))?");
}
