/*
 * Runs a scripted battle and checks each damage estimate the game shows against the damage the
 * battle log reports when the hit lands. For the party's skills, AimAndRead sweeps the target
 * cursor and records the info-box estimate per enemy. Scenario then checks kick and attack hits
 * itself and leaves Ice Shard to the Observe coroutine through the landing map. Observe runs once
 * per frame, reading new log entries from logRead and checking enemy hits against cached intent
 * estimates and on-screen readouts. OnDraw counts RNG draws made while estimates are built. All
 * this state is static, so Scenario resets it before starting Observe and clears running and the
 * Drawn handler at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Checks the damage estimates a player reads before deciding where to aim
/// against what the battle log says the hit later deals. This covers the
/// party's own skills and the enemies' intents. The estimates must draw no
/// random numbers: a drawn number means the number shown is not the number
/// that lands.
/// </summary>
public static class HarnessDamageEstimates
{
    /// <summary>
    /// Formation id handed to HarnessFlows.EnterFormation.
    /// </summary>
    const string Formation = "sandstalker_matriarch";

    // The log line a hit leaves: "<attacker> hits <target> for <n>
    // (critical) damage" or "... for <n> magic damage ...".
    static readonly Regex HitLine = new Regex(
        @"^(.+?) hits (.+?) for (\d+)(?: magic| true)? damage( \(critical\))?");

    // A displayed estimate: Damage: N or Damage: A-B, possibly
    // "Damage: 2 x N" for multi-hit skills.
    static readonly Regex DamageText = new Regex(
        @"Damage: (?:\d+ ?x )?(\d+)(?:-(\d+))?");
    /// <summary>
    /// Strips anything between angle brackets, so rich-text markup is gone before matching log
    /// lines, descriptions and unit names.
    /// </summary>
    static readonly Regex Tags = new Regex(@"<[^>]*>");

    /// <summary>
    /// Inclusive bounds. A single-number estimate gives Lo == Hi, so ToString prints "7" for 7-7
    /// and "5-9" otherwise.
    /// </summary>
    struct Range
    {
        public int Lo;
        public int Hi;

        public override string ToString() => Lo == Hi ? $"{Lo}" : $"{Lo}-{Hi}";
    }

    /// <summary>
    /// One parsed damage line, with both names already resolved to battle units.
    /// </summary>
    struct Hit
    {
        public BattleUnit Attacker;
        public BattleUnit Target;
        public int Damage;
        public bool Crit;
    }

    // --- Observation and readers ------------------------------------------

    static HarnessContext ctx;

    // Draws that happen while the game is building an estimate: if an
    // estimate draws from the RNG, the number shown is not the number that
    // lands.
    static bool previewing;
    /// <summary>
    /// Must still be zero when the last check in Scenario runs.
    /// </summary>
    static int drawsInPreviews;

    /// <summary>
    /// Subscribed to ExpeditionRNG.Drawn only between Scenario's setup and teardown. It counts a
    /// draw when the harness flag or the game's own estimating flag is set; type and index are
    /// ignored.
    /// </summary>
    static void OnDraw(ExpeditionRNG.RNGType type, long index)
    {
        if (previewing || BattleIntentReadouts.IsEstimating) drawsInPreviews++;
    }

    // Intent readouts the UI was showing as each hit resolved.
    static Dictionary<BattleUnit, Dictionary<BattleUnit, Range>> shownLines;
    /// <summary>
    /// lineChecks grows once per hit that found a recorded readout for its attacker and target
    /// pair.
    /// </summary>
    static int lineChecks, lineMisses;

    // Non-public members read through reflection.
    static readonly FieldInfo LockedMessage = typeof(InfoBoxController)
        .GetField("lockedMessage", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// The value is cast to List&lt;BattleUnit&gt; in AimAndRead.
    /// </summary>
    static readonly FieldInfo SelectorTargets = typeof(ActorTargetSelector)
        .GetField("targets", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Overload that takes a target list. When it is not found, Observe falls back to
    /// GetDescription(null).
    /// </summary>
    static readonly MethodInfo DescribeFor = typeof(ActionInstance)
        .GetMethod("GetDescription",
            new System.Type[] { typeof(IEnumerable<BattleUnit>) });

    /// <summary>
    /// Index of the first log entry Observe has not read yet. Scenario sets it to the current
    /// count, so entries from before the battle setup are never checked.
    /// </summary>
    static int logRead;
    /// <summary>
    /// Observe loops while this is true. Scenario clears it at the end, and the coroutine stops on
    /// its next pass.
    /// </summary>
    static bool running;

    /// <summary>
    /// Each pass first checks new hits against caches filled on earlier frames, then refreshes
    /// those caches. A hit is therefore compared with what was shown before it resolved, not with
    /// numbers recomputed after it.
    /// </summary>
    static IEnumerator Observe(BattleController bc, List<BattleUnit> party)
    {
        while (running)
        {
            // Rebuilt every pass so the name lookup in ParseHits covers the current enemy list.
            var everyone = party.Concat(bc.enemyUnits).ToList();
            var hits = ParseHits(logRead, everyone);
            // Advancing past everything just parsed means Observe examines each entry once.
            // Scenario's own ParseHits call re-reads entries independently.
            logRead = BattleLog.Entries.Count;

            foreach (var h in hits)
            {
                // Intent numbers shown over the target before the hit.
                if (shownLines.TryGetValue(h.Attacker, out var perTarget)
                    && perTarget.TryGetValue(h.Target, out var shown))
                {
                    lineChecks++;
                    // Consuming the pair means a readout is checked against only the first hit
                    // after it. Later hits need a new readout recorded by the loop further down.
                    perTarget.Remove(h.Target);
                    if (!Inside(h, shown))
                    {
                        lineMisses++;
                        ctx.Check(false,
                            $"the intent number {h.Attacker.UnitName} showed over {h.Target.UnitName} said {shown}",
                            $"hit for {h.Damage}{(h.Crit ? " (crit)" : "")}");
                    }
                }

                // Enemy attack on a party member against the intent estimate.
                if (h.Attacker.IsEnemy && !h.Target.IsEnemy
                    && intents.TryGetValue(h.Attacker, out var ie)
                    && ie.TryGetValue(h.Target, out var expected))
                {
                    // Intent entries are not removed on a check, so repeated enemy hits on one
                    // target all meet the same cached estimate until the cache is refreshed.
                    intentChecks++;
                    if (!Inside(h, expected))
                    {
                        intentMisses++;
                        ctx.Check(false,
                            $"{h.Attacker.UnitName}'s intent on {h.Target.UnitName} said {expected}",
                            $"hit for {h.Damage}{(h.Crit ? " (crit)" : "")}");
                    }
                }
                else if (!h.Attacker.IsEnemy && landing.TryGetValue(h.Attacker, out var mine)
                         && mine.Item2.TryGetValue(h.Target, out var estimate))
                {
                    // Only attackers in landing reach this, which in this scenario means the Ice
                    // Shard caster. Because of the else-if, enemies never do.
                    partyChecks++;
                    bool inside = Inside(h, estimate);
                    if (!inside) partyMisses++;
                    ctx.Check(inside,
                        $"{mine.Item1} on {h.Target.UnitName} said {estimate}",
                        $"hit for {h.Damage}{(h.Crit ? " (crit)" : "")}");
                    // Removed after the first hit on a target that had an estimate, so one shard
                    // hit is checked per cast. Emptying landing also lets Scenario's loop end.
                    landing.Remove(h.Attacker);
                }
            }

            // Intent cache: read each enemy's queued charge fresh.
            foreach (var enemy in bc.enemyUnits.Cast<BattleUnit>().ToList())
            {
                // A dead enemy is treated like one with no queued charge.
                var charge = enemy.IsAlive() ? enemy.PendingCharge : null;
                if (charge == null || charge.targets == null)
                {
                    // No committed attack. Keep the stale numbers for a while
                    // before dropping them.
                    if (intentAge.TryGetValue(enemy, out var age) && (++intentAge[enemy]) > 120)
                    {
                        // Only enemies already holding an age are aged. With the pre-increment,
                        // the 121st pass without a charge drops the cached numbers, and an enemy
                        // that never had a charge is never aged.
                        intents.Remove(enemy);
                        intentAge.Remove(enemy);
                    }
                    continue;
                }
                // A fresh map replaces the old one, so targets no longer in the charge lose their
                // estimate.
                var perTarget = new Dictionary<BattleUnit, Range>();
                foreach (var t in charge.targets.Where(t => t != null && t.IsAlive()).ToList())
                {
                    // The flag wraps the description call so any RNG draw made while building the
                    // text is counted by OnDraw.
                    previewing = true;
                    var text = DescribeFor != null
                        ? (string)DescribeFor.Invoke(charge, new object[] { (IEnumerable<BattleUnit>)new[] { t } })
                        : charge.GetDescription(null);
                    previewing = false;
                    // A target whose text has no "Damage:" gets no entry, and enemy hits on it go
                    // unchecked.
                    if (TryParse(text, out var est)) perTarget[t] = est;
                }
                intents[enemy] = perTarget;
                // Seeing a charge resets the age, restarting the 120-pass grace period.
                intentAge[enemy] = 0;
            }

            // Shown intent numbers: record the damage readouts, keyed by
            // caster and target.
            foreach (var r in BattleIntentReadouts.Shown)
            {
                // Only damage readouts are recorded; other kinds are skipped.
                if (r.Kind != BattleIntentReadouts.ReadoutKind.Damage) continue;
                if (!shownLines.TryGetValue(r.Caster, out var perTarget))
                {
                    shownLines[r.Caster] = perTarget = new Dictionary<BattleUnit, Range>();
                }
                // Overwritten every frame, so the latest readout stands until a hit consumes it.
                perTarget[r.Target] = new Range { Lo = r.Lo, Hi = r.Hi };
            }

            yield return null;
        }
    }

    /// <summary>
    /// A hit passes inside the base range; a crit also passes inside the range scaled by
    /// critstrength. With an estimate of 10-14 and critstrength 1.5, a crit of 20 checks 15..21 and
    /// passes, while a non-crit 20 fails.
    /// </summary>
    static bool Inside(Hit hit, Range est)
    {
        if (hit.Damage >= est.Lo && hit.Damage <= est.Hi) return true;
        if (!hit.Crit) return false;
        // A critical hit scales the estimate by the attacker's crit strength.
        float strength = hit.Attacker.GetFinalStat("critstrength");
        return hit.Damage >= Mathf.FloorToInt(est.Lo * strength)
            && hit.Damage <= Mathf.FloorToInt(est.Hi * strength);
    }

    /// <summary>
    /// Returns false on null, empty, or text with no match. "Damage: 2 x 7" yields 7-7 because the
    /// multiplier is skipped, so the range is per hit. "Damage: 5-9" yields 5-9.
    /// </summary>
    static bool TryParse(string text, out Range range)
    {
        range = default;
        if (string.IsNullOrEmpty(text)) return false;
        text = Tags.Replace(text, "");
        var matches = DamageText.Matches(text);
        if (matches.Count == 0) return false;
        // The last "Damage:" is the one read.
        var m = matches[matches.Count - 1];
        range.Lo = int.Parse(m.Groups[1].Value);
        range.Hi = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : range.Lo;
        return true;
    }

    /// <summary>
    /// Scans entries from index from to the end, keeping damage-kind lines that match HitLine. Both
    /// names must resolve to a unit in units; otherwise the line is skipped.
    /// </summary>
    static List<Hit> ParseHits(int from, List<BattleUnit> units)
    {
        var byName = new Dictionary<string, BattleUnit>();
        // If two units show the same stripped name, the later one in the list wins the lookup.
        foreach (var u in units) byName[Tags.Replace(BattleLog.Name(u), "")] = u;

        var hits = new List<Hit>();
        var entries = BattleLog.Entries;
        for (int i = from; i < entries.Count; i++)
        {
            if (entries[i].Kind != BattleLog.Kind.Damage) continue;
            var m = HitLine.Match(Tags.Replace(entries[i].Text, ""));
            if (!m.Success) continue;
            if (!byName.TryGetValue(m.Groups[1].Value, out var attacker)) continue;
            if (!byName.TryGetValue(m.Groups[2].Value, out var target)) continue;
            hits.Add(new Hit
            {
                Attacker = attacker,
                Target = target,
                Damage = int.Parse(m.Groups[3].Value),
                Crit = m.Groups[4].Success,
            });
        }
        return hits;
    }

    // --- Scenario ----------------------------------------------------------

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Stored statically so Observe and AimAndRead can log and report checks.
        HarnessDamageEstimates.ctx = ctx;
        yield return HarnessFlows.StartNewRun(ctx, "damage-estimates");
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // Three attackers: a back-row kicker, a caster with Ice Shard and
        // Glass Cannon (the estimates must apply the same buff the hit
        // applies), and a back-row attacker. The fourth member defends.
        var expedition = ExpeditionState.Instance;
        // Roles are taken from indexes 0 to 3 below, so the party must have at least four members.
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(6, 4);
        var members = expedition.party.PartyMembers;
        var kicker = members[0];
        var caster = members[1];
        var striker = members[2];
        foreach (var m in members)
        {
            // HP is refilled after the stat change so CurrHP matches the final maxhp as it now
            // stands. MP below is refilled after lungs the same way.
            m.SetBaseStat("heart", 40f);
            m.CurrHP = m.GetFinalStat("maxhp");
        }
        kicker.LearnActive("kick");
        kicker.Position.Row = 1;
        caster.LearnActive("ice_shard");
        caster.LearnPassive("glass_cannon");
        caster.SetBaseStat("lungs", 30f);
        caster.CurrMP = caster.GetFinalStat("maxmp");
        striker.Position.Row = 1;
        ctx.Log($"kicker {kicker.Name} (back row), caster {caster.Name} (Glass Cannon), " +
            $"attacker {striker.Name} (back row), {members[3].Name} defends");

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var party = bc.playerUnits.Cast<BattleUnit>().ToList();
        foreach (BattleEnemy e in bc.enemyUnits)
        {
            // A huge flat maxhp plus a full refill keeps the enemies standing, since BattleOver
            // ends the loop as a failure.
            e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            e.CurrHP = e.MaxHP;
        }

        // Watch every draw from here on, and tee the readouts while the
        // battle runs.
        drawsInPreviews = 0;
        previewing = false;
        ExpeditionRNG.Drawn += OnDraw;
        logRead = BattleLog.Entries.Count;
        intents = new Dictionary<BattleUnit, Dictionary<BattleUnit, Range>>();
        intentAge = new Dictionary<BattleUnit, int>();
        intentChecks = intentMisses = 0;
        landing = new Dictionary<BattleUnit, (string, Dictionary<BattleUnit, Range>)>();
        partyChecks = partyMisses = 0;
        shownLines = new Dictionary<BattleUnit, Dictionary<BattleUnit, Range>>();
        lineChecks = lineMisses = 0;
        running = true;
        // The observer runs on the battle controller as its coroutine host.
        bc.StartCoroutine(Observe(bc, party));

        lastEstimates = null;
        confirmed = false;

        int kicks = 0, shards = 0, attacks = 0;
        // Real-time limit of 240 seconds, unaffected by game time scale.
        float deadline = Time.realtimeSinceStartup + 240f;
        while (kicks < 2 || shards < 1 || attacks < 2 || landing.Count > 0)
        {
            // landing must be empty too: every ice shard estimate has to be
            // checked at its hit.
            if (HarnessFlows.BattleOver() || Time.realtimeSinceStartup > deadline)
            {
                ctx.Check(false, "the party gets through its actions",
                    $"kicks {kicks}/2, ice shards {shards}/1, attacks {attacks}/2, " +
                    $"battle over {HarnessFlows.BattleOver()}");
                break;
            }

            // Waits a frame while enemies act.
            if (!HarnessFlows.IsPlayerTurn())
            {
                yield return null;
                continue;
            }

            yield return ctx.Wait(0.3f);

            var unit = bc.currentUnit;
            var who = unit.member;
            // Each role member uses its skill until its quota is met: two kicks, one shard, two
            // attacks. Any other unit, or a member past its quota, defends.
            string skill = who == kicker && kicks < 2 ? "kick"
                         : who == caster && shards < 1 ? "ice_shard"
                         : who == striker && attacks < 2 ? "attack"
                         : null;
            if (skill == null)
            {
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn", true);
                // DEF may open target selection, and Confirm closes it.
                if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
                continue;
            }

            // Pick the skill and read what the cursor says before targeting:
            // those estimates are the ones the player sees.
            int hitsFrom = BattleLog.Entries.Count;
            // If the selector never opened or no enemy showed an estimate, confirmed stays false
            // and the scenario stops here.
            yield return AimAndRead(bc, skill);
            if (!confirmed) yield break;

            if (skill == "kick") kicks++;
            else if (skill == "ice_shard") shards++;
            else attacks++;

            // The shard is not checked inline. Its estimates are handed to Observe, and the loop
            // carries on without waiting.
            if (skill == "ice_shard")
            {
                // The observer checks the shard's hits against what the
                // cursor showed.
                landing[unit] = ("Ice Shard", lastEstimates);
                // The screenshot is taken only when the shard is the first party skill used.
                if (kicks + attacks == 0)
                {
                    yield return ctx.Screenshot("ice_shard_aimed");
                }
                continue;
            }

            // Waits for the turn to pass, then for the action to finish, so every hit is already
            // logged.
            yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != unit, 10f, $"{skill} resolves", true);
            yield return ctx.WaitUntil(() => !bc.isActionInProgress, 10f, $"{skill} finishes", true);

            // Check every hit the skill landed against the cursor's estimate.
            int hitStart = hitsFrom;
            // hitsFrom was captured before aiming, and filtering by attacker drops enemy hits
            // logged in the same span.
            var hits = ParseHits(hitStart, party.Concat(bc.enemyUnits).ToList())
                .Where(h => h.Attacker == unit).ToList();
            ctx.Check(hits.Count > 0, $"{skill} #{(skill == "kick" ? kicks : attacks)} lands",
                $"{hits.Count} hits");
            foreach (var h in hits)
            {
                // Hits on units without a cursor estimate are skipped.
                if (!lastEstimates.TryGetValue(h.Target, out var est)) continue;
                partyChecks++;
                bool inside = Inside(h, est);
                if (!inside) partyMisses++;
                ctx.Check(inside, $"{skill} #{(skill == "kick" ? kicks : attacks)} on {h.Target.UnitName} said {est}",
                    $"hit for {h.Damage}{(h.Crit ? " (crit)" : "")}");
            }

            if (skill == "kick" && kicks == 2) yield return ctx.Screenshot("second_kick");
        }

        // Stops the observer and unsubscribes, so later draws are not counted.
        running = false;
        ExpeditionRNG.Drawn -= OnDraw;
        ctx.Log($"party estimates checked: {partyChecks} ({partyMisses} off); " +
            $"intent estimates checked: {intentChecks} ({intentMisses} off); " +
            $"intent numbers checked: {lineChecks} ({lineMisses} off)");
        // A scenario that checks nothing passes nothing.
        ctx.Check(partyChecks >= 6, "enough party hits were checked",
            $"{partyChecks}");
        ctx.Check(intentChecks >= 2, "enough enemy hits were checked against their intents",
            $"{intentChecks}");
        ctx.Check(lineChecks >= 3, "enough hits were checked against the intent numbers over their targets",
            $"{lineChecks}");
        // Any draw while previewing or estimating fails this check.
        ctx.Check(drawsInPreviews == 0, "estimates never draw a random number",
            $"{drawsInPreviews} draws");
    }

    /// <summary>
    /// Moves the cursor over each living enemy in the selector's list and reads the info box a
    /// frame later. It then returns to the first enemy with an estimate and confirms. The
    /// previewing flag covers only the SelectIndex call; draws during the following frame count
    /// only through the game's estimating flag.
    /// </summary>
    static IEnumerator AimAndRead(BattleController bc, string actionId)
    {
        lastEstimates = new Dictionary<BattleUnit, Range>();
        confirmed = false;
        bc.BeginActionSelection(actionId);
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
            $"{actionId} asks for a target", true);
        // If selection never began, the method returns with confirmed still false.
        if (!bc.targetSelectorUI.IsSelecting) yield break;
        // Gives the selector two frames to fill its target list.
        yield return ctx.Frames(2);

        // Copied with ToList, so changes to the selector's list during the sweep don't affect the
        // loop.
        var candidates = ((List<BattleUnit>)SelectorTargets.GetValue(bc.targetSelectorUI)).ToList();
        var lines = new List<string>();
        int first = -1;
        for (int t = 0; t < candidates.Count; t++)
        {
            var unit = candidates[t];
            if (!unit.IsEnemy || !unit.IsAlive()) continue;
            previewing = true;
            bc.targetSelectorUI.SelectIndex(t);
            previewing = false;
            // One frame lets the info box update before it is read.
            yield return null;
            if (TryParse((string)LockedMessage.GetValue(InfoBoxController.Instance), out var est))
            {
                lastEstimates[unit] = est;
                lines.Add($"{unit.UnitName}{(unit.Position.IsBackRow() ? " (back)" : "")}: {est}");
                if (first < 0) first = t;
            }
        }
        ctx.Log($"{bc.currentUnit.UnitName} {actionId}: {string.Join(", ", lines)}");
        ctx.Check(lastEstimates.Count > 0, $"{actionId}'s cursor shows an estimate on the enemies",
            string.Join(" | ", lines));

        // With no estimate found, selection is left open and nothing is confirmed.
        if (first < 0) yield break;
        bc.targetSelectorUI.SelectIndex(first);
        yield return ctx.Frames(2);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        confirmed = true;
    }

    static bool confirmed;
    /// <summary>
    /// Display name and per-target estimates for a cast still awaiting its hit. Observe removes the
    /// entry once checked.
    /// </summary>
    static Dictionary<BattleUnit, (string, Dictionary<BattleUnit, Range>)> landing;
    static int partyChecks, partyMisses;

    /// <summary>
    /// Frames since each enemy last showed a queued charge.
    /// </summary>
    static Dictionary<BattleUnit, int> intentAge;

    /// <summary>
    /// Per enemy, the estimate for each target of its queued charge.
    /// </summary>
    static Dictionary<BattleUnit, Dictionary<BattleUnit, Range>> intents;
    static int intentChecks, intentMisses;

    /// <summary>
    /// AimAndRead assigns a new dictionary on each call, so a map already stored in landing is left
    /// unchanged by later aims.
    /// </summary>
    static Dictionary<BattleUnit, Range> lastEstimates;
}
