/*
 * Runs a battle test as a coroutine. It starts a seeded run and sets up the party, then forces
 * three enemy abilities: two that strike random party members and one aimed at a single member. It
 * checks the damage readouts and lines that BattleIntentReadouts shows for them, and how hovering
 * lights and dims those lines. It then plays turns until every forced volley lands, with the first
 * member charging Quiver Dump once, and reads the battle log to check that each blow fell inside
 * the last estimate shown for its target. Closures share the volley list, the draw counter and the
 * running flag. The run fails if any random number is drawn while estimates are made.
 */
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

// Abilities that strike at random targets show a per-hit estimate over every
// unit they may hit, scaled by the number of hits. Each blow must land inside
// its estimate, and estimating must never draw a random number.
public static class HarnessIntentRandom
{
	/// <summary>
	/// Handed to StartNewRun when the run begins.
	/// </summary>
	private const string Seed = "harness-seed-1";
	private const string Formation = "six_goblins";
	/// <summary>
	/// Alpha that every line must sit at, within 0.01, once nothing hovers them.
	/// </summary>
	private const float Dim = 0.6f;

	/// <summary>
	/// Strips anything between angle brackets, so rich-text markup in descriptions and log entries
	/// doesn't get in the way of the other patterns or the name lookups.
	/// </summary>
	private static readonly Regex Tags = new Regex(@"<[^>]*>");
	// What the description tooltip says an ability does.
	private static readonly Regex HitsText = new Regex(@"Damage: (\d+) ?x (\d+)(?:-(\d+))?( at random)?");
	// One blow landing, as the log writes it.
	private static readonly Regex HitLine = new Regex(@"^(.+?) hits (.+?) for (\d+)(?: magic| true)? damage( \(critical\))?");

	public static IEnumerator Scenario(HarnessContext ctx)
	{
		// Each flow step ends the scenario at once if it failed, since every later step relies on
		// it.
		yield return HarnessFlows.StartNewRun(ctx, Seed);
		if (!ctx.Passed) yield break;

		MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

		ExpeditionState state = ExpeditionState.Instance;
		state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
		List<PartyMember> party = state.party.PartyMembers;
		foreach (PartyMember m in party)
		{
			// CurrHP is filled after the stat change so it matches the max that results.
			m.SetBaseStat("heart", 40f);
			m.CurrHP = m.GetFinalStat("maxhp");
		}
		// The first member learns Quiver Dump and gets the MP to use it.
		PartyMember quiver = party[0];
		quiver.LearnActive("quiver_dump");
		quiver.SetBaseStat("lungs", 30f);
		quiver.CurrMP = quiver.GetFinalStat("maxmp");
		// These items are what Quiver Dump later counts as arrows, which is why that check expects
		// at least five.
		state.Inventory.Add("grenade", 5);
		yield return HarnessFlows.EnterFormation(ctx, Formation);
		if (!ctx.Passed) yield break;

		BattleController bc = BattleController.Instance;
		List<BattleUnit> players = bc.playerUnits.Cast<BattleUnit>().ToList();
		List<BattleUnit> enemies = bc.enemyUnits.Cast<BattleUnit>().ToList();
		foreach (BattleUnit u in enemies.Concat(players))
		{
			// A large flat max-HP bonus, followed by a refill, keeps units standing through the
			// volleys, so the living counts the checks compare against stay stable.
			u.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
			u.CurrHP = u.MaxHP;
		}

		// Counts draws only while a tooltip is read under the previewing flag or while the
		// readouts report that they are estimating; the final check demands zero.
		int draws = 0;
		bool previewing = false;
		Action<ExpeditionRNG.RNGType, long> Counter = (type, index) =>
		{
			if (previewing || BattleIntentReadouts.IsEstimating) draws++;
		};
		ExpeditionRNG.Drawn += Counter;

		// Shared by Force, Record and the landing checks; Force appends to it, and Record fills in
		// each volley's Shown.
		List<Volley> volleys = new List<Volley>();
		bool running = true;

		// Keeps the last damage estimate shown for each volley over each unit.
		IEnumerator Record()
		{
			// Loops every frame until running is cleared at the end. Each frame overwrites a
			// volley's entry for a target, so what remains is the last estimate shown before the
			// blow, which is what Inside later compares against.
			while (running)
			{
				foreach (BattleIntentReadouts.Readout r in BattleIntentReadouts.Shown)
				{
					// Readouts for actions that were never forced, such as Quiver Dump, find no
					// volley and are ignored.
					Volley v = volleys.FirstOrDefault(x => x.Action == r.Action);
					if (v != null && r.Kind == BattleIntentReadouts.ReadoutKind.Damage)
						v.Shown[r.Target] = (r.Lo, r.Hi);
				}
				yield return null;
			}
		}
		// Started before any volley is forced so that the first readouts are caught.
		bc.StartCoroutine(Record());

		yield return WaitForInput(ctx, bc);
		if (!ctx.Passed) yield break;
		// Log position from before the volleys; StrikesUnder starts scanning five entries earlier
		// than this.
		int baseline = BattleLog.Entries.Count;
		Volley barrage = Force(volleys, enemies[0], "arcane_barrage", players, hits: 3, random: true);
		Volley tick    = Force(volleys, enemies[1], "tick_tock",      players, hits: 2, random: true);
		// This one hits exactly, beside the chances.
		Volley rake    = Force(volleys, enemies[2], "rake", new List<BattleUnit> { players[1] }, hits: 2, random: false);
		// A few frames let the readouts refresh for the new actions.
		yield return ctx.Frames(3);

		ctx.Log("lines: " + DescribeLines());

		// The barrage and the tick each show once over every living party member.
		foreach (Volley v in new[] { barrage, tick })
		{
			List<BattleIntentReadouts.Readout> shown = BattleIntentReadouts.Shown
				.Where(r => r.Action == v.Action).ToList();
			List<BattleUnit> living = players.Where(p => p.IsAlive()).ToList();
			// Needs exactly one readout per living member and no extras.
			ctx.Check(shown.Count == living.Count && living.All(p => shown.Count(r => r.Target == p) == 1),
				v.Name + " shows once over every party member",
				string.Join(", ", shown.Select(r => r.Target.UnitName + " \"" + r.Text + "\"")));

			foreach (BattleIntentReadouts.Readout r in shown)
			{
				// What the ability itself promises, read through the tooltip.
				previewing = true;
				// previewing is set only around the tooltip read, so any draw that reading causes
				// is counted. A null description becomes empty and simply fails the match.
				string desc = Tags.Replace(v.Action.GetDescription(new[] { r.Target }) ?? "", "");
				previewing = false;
				// Group 1 is the hit count, group 2 the first damage number, group 3 an optional
				// second number, and group 4 marks the random form.
				Match m = HitsText.Match(desc);
				if (!ctx.Check(m.Success && m.Groups[4].Success && int.Parse(m.Groups[1].Value) == v.Hits,
					v.Name + "'s estimate for " + r.Target.UnitName + " reads as " + v.Hits + " hits at random",
					desc)) continue;

				// One hit's estimate, with the count scaled on after.
				int seen1 = int.Parse(m.Groups[2].Value);
				// Takes the range's second number, or repeats the first when there is none. For
				// "Damage: 3 x 12-15 at random" this gives seen1 12 and lo 15, so want is "-12~15
				// x3?".
				int lo = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : seen1;
				string want = "-" + (seen1 == lo ? seen1.ToString() : seen1 + "~" + lo)
					+ (v.Hits > 1 ? " x" + v.Hits : "") + "?";
				// Spread must match the number of living members the volley may hit.
				ctx.Check(r.Kind == BattleIntentReadouts.ReadoutKind.Damage
					&& r.Lo == seen1 && r.Hi == lo && r.Times == v.Hits
					&& r.Spread == living.Count && r.Text == want,
					v.Name + " over " + r.Target.UnitName + " reads \"" + want + "\"",
					"\"" + r.Text + "\" lo " + r.Lo + " hi " + r.Hi + " x" + r.Times
						+ " spread " + r.Spread + "; " + desc);

				// Returned apart, outside the sums, flagged so and still
				// whole once the count is known.
				List<BattleIntentReadouts.Line> lines = BattleIntentReadouts.Lines.Where(l =>
					l.Parts.Any(p => p.Action == v.Action && p.Target == r.Target)).ToList();
				// Each target gets its own line with one part, flagged Drawn, with Lo 0 and Hi the
				// full count times the top of the range (15 × 3 = 45 in the example above).
				ctx.Check(lines.Count == 1 && lines[0].Parts.Count == 1 && lines[0].Text == want
					&& lines[0].Drawn && lines[0].Lo == 0 && lines[0].Hi == lo * v.Hits,
					v.Name + " has its own line over " + r.Target.UnitName + ", outside the sums",
					DescribeLines());
			}
		}

		// A single target's two hits read as two hits of the estimate, not
		// "-2", and join that target's summed number.
		List<BattleIntentReadouts.Readout> dieHit = BattleIntentReadouts.Shown
			.Where(r => r.Action == rake.Action).ToList();
		// Rake is aimed only at the second member, so no readout may appear elsewhere.
		if (ctx.Check(dieHit.Count == 1 && dieHit[0].Target == players[1],
			"Rake shows over " + players[1].UnitName + " only",
			string.Join(", ", dieHit.Select(r => r.Target.UnitName + " \"" + r.Text + "\""))))
		{
			BattleIntentReadouts.Readout r = dieHit[0];
			previewing = true;
			string desc = Tags.Replace(rake.Action.GetDescription(new[] { r.Target }) ?? "", "");
			previewing = false;
			Match m = HitsText.Match(desc);
			// -1 keeps the checks below failing when the tooltip doesn't match.
			int seen = m.Success ? int.Parse(m.Groups[2].Value) : -1;
			int hi = m.Success && m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : seen;
			// Group 4 must be absent, since Rake is not random.
			ctx.Check(m.Success && !m.Groups[4].Success
				&& r.Lo == seen && r.Hi == hi && r.Times == 2 && r.Spread == 1
				&& r.Text.StartsWith("-" + (seen == hi ? seen.ToString() : seen + "~" + hi)),
				"Rake reads as two hits of its estimate, not \"-2\"",
				"\"" + r.Text + "\" lo " + r.Lo + " hi " + r.Hi + " x" + r.Times + "; " + desc);

			BattleIntentReadouts.Line joined = BattleIntentReadouts.Lines.FirstOrDefault(l =>
				l.Parts.Any(p => p.Action == rake.Action));
			// Sums Lo × Times over this target's readouts with Spread of at most 1, leaving out
			// the random ones. A Rake at Lo 8 gives 8 × 2 = 16, plus any other single-target
			// readouts.
			int expected = BattleIntentReadouts.Shown
				.Where(x => x.Target == r.Target && x.Kind == r.Kind && x.Spread <= 1)
				.Sum(x => x.Lo * x.Times);
			// Folding the count into the sum means the text carries no "x".
			ctx.Check(joined != null && joined.Lo == expected && joined.Lo >= 2 * seen
					&& !joined.Text.Contains("x"),
				"Rake adds both hits into " + r.Target.UnitName + "'s number", DescribeLines());
		}

		yield return ctx.Wait(0.2f);
		yield return ctx.Screenshot("intent_random");

		// Spends the current member's turn so that a fresh input turn frames the hover checks.
		yield return Def(ctx, bc);
		yield return WaitForInput(ctx, bc);

		// Hovering the caster lights its lines and leaves the rest unhovered;
		// moving off dims them all again.
		BattleCursorNavigator nav = BattleView.Instance.CursorNavigator;
		nav.ForceHover(BattleStage.ViewFor(barrage.Caster), false);
		yield return ctx.Frames(3);
		List<BattleIntentReadouts.Line> lit = BattleIntentReadouts.Lines.Where(l =>
			l.Parts.Any(p => p.Action == barrage.Action)).ToList();
		// Every living member gets one lit line for the barrage at full alpha, and no other line
		// is marked hovered.
		ctx.Check(lit.Count == players.Count(p => p.IsAlive())
			&& lit.All(l => l.Hovered && Mathf.Abs(l.Alpha - 1f) < 0.01f)
			&& BattleIntentReadouts.Lines.Where(l => !lit.Contains(l)).All(l => !l.Hovered),
			"hovering " + barrage.Caster.UnitName + " lights its Arcane Barrage over every member, nothing else",
			DescribeLines());
		yield return ctx.Wait(0.2f);
		yield return ctx.Screenshot("intent_random_hover");
		// Moving hover onto the attack button takes it off the caster. If no such button is
		// active, hover stays where it was.
		CommandButton attack = UnityEngine.Object.FindObjectsByType<CommandButton>(
			FindObjectsSortMode.None).FirstOrDefault(b => b.isActiveAndEnabled && b.commandId == "attack");
		if (attack != null) nav.ForceHover(attack, false);
		yield return ctx.Frames(3);
		// Once nothing is hovered, every line drops back to the Dim alpha.
		ctx.Check(BattleIntentReadouts.Lines.All(l => !l.Hovered
				&& Mathf.Abs(l.Alpha - Dim) < 0.01f),
			"moving off dims them again", DescribeLines());

		// Play turns until every volley has landed: the first member charges
		// Quiver Dump once, everyone else defends.
		bool casting = false;
		// Real-time limit on the loop, so a stuck battle ends the wait.
		float end = Time.realtimeSinceStartup + 120f;
		// Keeps going until Quiver Dump has been cast, every volley has landed and no action is
		// running, or until time runs out or the battle ends.
		while ((!casting || !volleys.All(Landed) || bc.isActionInProgress)
			&& Time.realtimeSinceStartup < end && !HarnessFlows.BattleOver())
		{
			if (!HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting) { yield return null; continue; }
			yield return ctx.Wait(0.3f);
			// Anyone other than the first member, and the first member after casting, defends.
			if (casting || bc.currentUnit.member != quiver)
			{
				yield return Def(ctx, bc);
				continue;
			}
			// Set before the steps below, so a charge that fails to start is not retried; that
			// member defends from then on.
			casting = true;

			BattleUnit unit = bc.currentUnit;
			bc.BeginActionSelection("quiver_dump");
			yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
				"Quiver Dump opens the target cursor");
			yield return ctx.Frames(2);
			// Confirms whatever target the cursor opens on.
			yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
			yield return ctx.WaitUntil(() => unit.PendingCharge != null, 5f,
				"Quiver Dump starts charging");
			if (unit.PendingCharge == null) continue;
			yield return ctx.Frames(3);
			// Sums the counts of every battle item stack in the inventory, which the readouts
			// should use as the hit count.
			int arrows = ExpeditionState.Instance.Inventory.GetBattleItems()
				.Sum(s => s.count);
			List<BattleUnit> targets = unit.PendingCharge.targets.Where(t => t != null).ToList();
			List<BattleIntentReadouts.Readout> shown = BattleIntentReadouts.Shown
				.Where(r => r.Action == unit.PendingCharge).ToList();
			List<BattleUnit> living = enemies.Where(g => g.IsAlive()).ToList();
			ctx.Log("Quiver Dump queued at " + string.Join(", ", targets.Select(t => t.UnitName)) + ", "
				+ arrows + " arrows: " + string.Join(", ", shown.Select(r => r.Target.UnitName + " \"" + r.Text + "\"")));

			// Queued at one enemy, yet shown over every one still standing,
			// each a per-hit estimate times the arrows.
			ctx.Check(targets.Count == 1 && arrows >= 5,
				"Quiver Dump is queued at one enemy, with an arrow per item",
				targets.Count + " targets, " + arrows + " arrows");
			// Each living enemy gets exactly one readout, each spread over all of them and scaled
			// by the arrow count.
			ctx.Check(shown.Count == living.Count
					&& living.All(g => shown.Count(r => r.Target == g) == 1)
					&& shown.All(r => r.Spread == living.Count && r.Times == arrows
						&& r.Text.EndsWith(" x" + arrows + "?")),
				"Quiver Dump shows over all " + living.Count + " goblins, not just the one it was queued at",
				string.Join(", ", shown.Select(r => r.Target.UnitName + " \"" + r.Text + "\" spread " + r.Spread)));

			yield return ctx.Wait(0.2f);
			yield return ctx.Screenshot("intent_random_quiver_dump");
		}

		ctx.Check(casting && volleys.All(Landed), "every volley lands",
			string.Join(", ", volleys.Select(v => v.Name + " " + (Landed(v) ? "landed" : "charging"))));
		yield return ctx.Frames(5);

		// The rolled damage then lands, every blow within the reading it gave.
		foreach (Volley v in volleys)
		{
			(List<Hit> hits, int missed) = StrikesUnder(v, baseline, players.Concat(enemies).ToList());
			ctx.Log(v.Caster.UnitName + " " + v.Name + ": "
				+ string.Join(", ", hits.Select(h => h.Target.UnitName + " " + h.Damage + (h.Crit ? " (crit)" : "")))
				+ (missed > 0 ? ", " + missed + " missed" : ""));
			// Every expected hit must appear in the log, either as a blow or as a miss.
			ctx.Check(hits.Count + missed == v.Hits,
				v.Name + " lands " + v.Hits + " hits", hits.Count + " hits, " + missed + " misses");
			// For random volleys, any unit actually struck must have had an estimate shown over
			// it.
			if (v.Random)
				ctx.Check(hits.All(h => v.Shown.ContainsKey(h.Target)),
					"every unit " + v.Name + " hit had its line",
					string.Join(", ", hits.Select(h => h.Target.UnitName)));
			foreach (Hit h in hits)
			{
				// Targets without a recorded estimate are skipped rather than failed.
				if (!v.Shown.TryGetValue(h.Target, out (int Lo, int Hi) line)) continue;
				ctx.Check(Inside(v.Caster, h, line),
					v.Name + " on " + h.Target.UnitName + " lands inside its line (" + line.Lo + "-" + line.Hi + " a hit)",
					"hit for " + h.Damage + (h.Crit ? " (crit)" : ""));
			}
		}

		// With a single party member left standing, the barrage's three hits
		// all fall on that member and join the summed number.
		if (!HarnessFlows.BattleOver())
		{
			yield return WaitForInput(ctx, bc);
			BattleUnit last = bc.currentUnit;
			foreach (BattleUnit u in players.Where(p => p != last))
				u.CurrHP = 0f;
			// Forced again against the full party list, so the readouts themselves must narrow it
			// to the one survivor.
			Volley one = Force(volleys, enemies[0], "arcane_barrage", players, 3, true);
			yield return ctx.Frames(3);
			List<BattleIntentReadouts.Readout> alone = BattleIntentReadouts.Shown
				.Where(r => r.Action == one.Action).ToList();
			BattleIntentReadouts.Line joined1 = BattleIntentReadouts.Lines.FirstOrDefault(l =>
				l.Parts.Any(p => p.Action == one.Action));
			int lone = BattleIntentReadouts.Shown.Where(r => r.Target == last && r.Spread <= 1
				&& r.Kind == BattleIntentReadouts.ReadoutKind.Damage).Sum(r => r.Lo * r.Times);
			// With one target the spread is 1, so the three hits join that member's summed line:
			// unhovered, at least three times one hit, and with no "?".
			ctx.Check(alone.Count == 1 && alone[0].Target == last && alone[0].Spread == 1
					&& alone[0].Times == 3 && joined1 != null && !joined1.Hovered
					&& joined1.Lo == lone && joined1.Lo >= 3 * alone[0].Lo
					&& !joined1.Text.Contains("?"),
				"with only " + last.UnitName + " standing, Arcane Barrage adds up to three hits over them",
				string.Join(", ", alone.Select(r => r.Target.UnitName + " \"" + r.Text + "\" spread " + r.Spread))
					+ "; " + DescribeLines());
			yield return ctx.Wait(0.2f);
			yield return ctx.Screenshot("intent_random_last_member");
		}

		// Stops Record and unhooks the counter before the final draw check.
		running = false;
		ExpeditionRNG.Drawn -= Counter;
		ctx.Check(draws == 0, "intent estimates never draw a random number", draws + " draws");
	}

	// Makes a caster start an ability against the given targets and keeps
	// track of it as a volley.
	private static Volley Force(List<Volley> volleys, BattleUnit caster, string id, List<BattleUnit> targets, int hits, bool random)
	{
		// The volley is recorded only after the caster has started the action, so Record can match
		// its readouts by reference.
		ActionInstance action = ActionInstance.FromAbility(GameDatabase.Instance.GetAction(id), caster);
		action.SetTargets(targets);
		caster.ForceStartAction(action);
		Volley v = new Volley { Id = id, Caster = caster, Action = action, Hits = hits, Random = random };
		volleys.Add(v);
		return v;
	}

	/// <summary>
	/// Lists every line with its target and text, for failure messages.
	/// </summary>
	private static string DescribeLines()
	{
		return string.Join(", ", BattleIntentReadouts.Lines.Select(l =>
			l.Target.UnitName + " \"" + l.Text + "\"" + (l.Hovered ? " (hovered)" : "")));
	}

	// A volley has landed once its caster no longer charges it.
	private static bool Landed(Volley v)
	{
		// A reference comparison, so any other pending charge, including null, counts as landed.
		return v.Caster.PendingCharge != v.Action;
	}

	/// <summary>
	/// One forced ability, with the hit count and random flag the checks expect from it.
	/// </summary>
	private sealed class Volley
	{
		public string Id;
		public BattleUnit Caster;
		public ActionInstance Action;
		public int Hits;
		public bool Random;
		public string Name => Action.GetDisplayName();
		// The last estimate shown over each unit.
		public readonly Dictionary<BattleUnit, (int Lo, int Hi)> Shown = new Dictionary<BattleUnit, (int, int)>();
	}

	private static IEnumerator WaitForInput(HarnessContext ctx, BattleController bc)
	{
		// Waits up to 30 seconds, and also returns if the battle has ended; the short wait that
		// follows lets the turn settle.
		yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || (HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting), 30f,
			"a member's turn comes up");
		yield return ctx.Wait(0.3f);
	}

	private static IEnumerator Def(HarnessContext ctx, BattleController bc)
	{
		yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
		yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn");
		// When DEF opens a target cursor, confirming it completes the command.
		if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
	}

	// The blows a volley landed, read from the battle log between the line
	// that opens it and the next action.
	private static (List<Hit> Hits, int Missed) StrikesUnder(Volley v, int from, List<BattleUnit> units)
	{
		// Maps each unit's stripped log name to the unit; if two names are the same, the later
		// unit wins.
		Dictionary<string, BattleUnit> by = new Dictionary<string, BattleUnit>();
		foreach (BattleUnit u in units) by[Tags.Replace(BattleLog.Name(u), "")] = u;
		string caster = Tags.Replace(BattleLog.Name(v.Caster), "");
		// Matches the caster's name, then "unleashes" or "uses", then the ability name as a whole
		// word.
		Regex opens = new Regex(@"^" + Regex.Escape(caster) + @" (?:unleashes|uses) " + Regex.Escape(v.Name) + @"\b");
		List<Hit> hits = new List<Hit>();
		int missed = 0;
		bool within = false, done = false;
		IReadOnlyList<BattleLog.Entry> entries = BattleLog.Entries;
		// Starts five entries before the baseline, but never below zero.
		for (int i = Mathf.Max(0, from - 5); i < entries.Count; i++)
		{
			BattleLog.Entry e = entries[i];
			string text = Tags.Replace(e.Text, "");
			// Top-level action entries mark the bounds: the first one that matches opens the scan,
			// and the next top-level action after that ends it.
			if (e.Kind == BattleLog.Kind.Action && e.Depth == 0)
			{
				if (done) break;
				within = done = opens.IsMatch(text);
				continue;
			}
			if (!within) continue;
			// Only misses that begin with this caster's name are counted.
			if (e.Kind == BattleLog.Kind.Miss && text.StartsWith(caster + " misses ")) missed++;
			else if (e.Kind == BattleLog.Kind.Damage)
			{
				Match m = HitLine.Match(text);
				// Skips damage entries from other attackers or against names that aren't in the
				// map.
				if (!m.Success || m.Groups[1].Value != caster || !by.TryGetValue(m.Groups[2].Value, out BattleUnit t)) continue;
				hits.Add(new Hit { Target = t, Damage = int.Parse(m.Groups[3].Value), Crit = m.Groups[4].Success });
			}
		}
		return (hits, missed);
	}

	private struct Hit { public BattleUnit Target; public int Damage; public bool Crit; }

	// One blow between an estimate and what the target may take from it: the
	// weakest and strongest, up to a crit.
	private static bool Inside(BattleUnit attacker, Hit hit, (int Lo, int Hi) est)
	{
		// A blow inside the plain range passes. Otherwise only a crit can pass, checked against
		// the range scaled by critstrength and floored: 10–14 with 1.5 allows 15–21.
		if (hit.Damage >= est.Lo && hit.Damage <= est.Hi) return true;
		if (!hit.Crit) return false;
		float mult = attacker.GetFinalStat("critstrength");
		return hit.Damage >= Mathf.FloorToInt(est.Lo * mult)
			&& hit.Damage <= Mathf.FloorToInt(est.Hi * mult);
	}
}
