/*
 * Drives play-through checks, as coroutines, for the Crystal Shard offers, the Rift and its final
 * boss. Each public entry starts a new run and forces the game into the state it needs by editing
 * ExpeditionState, the map path or unit HP directly. It then presses keys or waits, and records
 * each result through HarnessContext.Check. Opening and Scenario start KeepPartyStanding on the
 * HarnessHost to keep the party alive, and Opening turns it off through the shared static
 * holdParty only while Meltdown must land. Event screens go through ShowEvent, PickOption,
 * CloseResult and WaitEventClosed, battles advance through TakeTurnsUntil, and ShardShine pins
 * KeyItemShine's clock through SetClock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Harness scenarios for the Crystal Shards, the Rift and its final boss:
/// the shard offers on chests, inns, recruit camps and the burning elite,
/// the last-chance inn, the shard shine on the key items bar, the Rift's
/// map and elite, and Neo Exdeath with its four parts.
/// </summary>
public static class HarnessRift
{
    /// <summary>
    /// Fixed seed string passed to StartNewRun by Opening, Scenario and LastChance; ShardShine
    /// passes its own seed instead.
    /// </summary>
    const string Seed = "rift-harness";

    /// <summary>
    /// Neo Exdeath's parts against a party of four: the layout, the parts'
    /// openers, Rift Mend, Grand Cross called back, and Meltdown once the
    /// last part falls.
    /// </summary>
    public static IEnumerator Opening(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        // Every later step builds on the one before, so the coroutine stops as soon as the context
        // holds a failure instead of acting on a half-built state.
        if (!ctx.Passed) yield break;
        // The guard runs on the HarnessHost, not on this coroutine, and its loop has no exit of
        // its own, so it keeps running after this scenario returns; it sets holdParty to true when
        // it starts.
        UnityEngine.Object.FindAnyObjectByType<HarnessHost>().StartCoroutine(KeepPartyStanding());
        // The party is replaced before EnterFormation builds the battle; the check below expects
        // exactly four player units from it.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        yield return HarnessFlows.EnterFormation(ctx, "neo_exdeath");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        var bc = BattleController.Instance;
        // Returns the first living enemy with that exact name, or null; the combined check below
        // catches any null before a part is used.
        BattleEnemy Part(string name) => bc.enemyUnits.FirstOrDefault(e => e.UnitName == name && e.IsAlive());
        var core = Part("Neo Exdeath");
        var doomer = Part("Deathbringer");
        var almagest = Part("Almagest");
        var aegis = Part("Aegis Wing");
        var cross = Part("Grand Cross");
        // A missing part would make every later check throw on null, so this check ends the
        // scenario; its detail lists the member count and every enemy name to show what spawned
        // instead.
        if (!ctx.Check(bc.playerUnits.Count == 4 && core != null && doomer != null && almagest != null && aegis != null && cross != null,
                "a party of four against the core and its four parts",
                string.Format("{0} members; {1}", bc.playerUnits.Count, string.Join(", ", bc.enemyUnits.Select(e => e.UnitName)))))
            yield break;
        // Row 0 with a span of 1, and not counted as back row, puts the core in the front of a
        // single lane and leaves the other lane to Almagest.
        ctx.Check(core.Position.Row == 0 && core.ColumnSpan == 1 && !BattleTargeting.IsEnemyBackRow(core, bc.enemyUnits),
            "the core stands in the front row of one lane", string.Format("row {0}, span {1}", core.Position.Row, core.ColumnSpan));
        ctx.Check(almagest.Position.Row == 0 && !BattleTargeting.IsEnemyBackRow(almagest, bc.enemyUnits),
            "Almagest stands in the front row of the other lane", string.Format("row {0}, col {1}", almagest.Position.Row, almagest.Position.Column));
        // The three remaining parts must all count as back row, behind the core and Almagest.
        var behind = new[] { doomer, aegis, cross };
        ctx.Check(behind.All(p => BattleTargeting.IsEnemyBackRow(p, bc.enemyUnits)), "the other parts stand behind them",
            string.Join(", ", behind.Select(p => string.Format("{0}@{1},{2}", p.UnitName, p.Position.Row, p.Position.Column))));
        yield return ctx.Screenshot("neo_exdeath_layout");

        // Leaves the Aegis Wing at half HP before any turn is taken; the turn loop below then
        // waits, among other things, for the core to charge Rift Mend.
        aegis.CurrHP = aegis.MaxHP * 0.5f;
        var buffed = false;
        // BattleApplyStatus is itself a coroutine, so the buff runs on the BattleController and
        // flips buffed only when it has finished. Doublecast with 99 turns left stays on for the
        // whole test, which gives the Aegis Wing's Dispel a buffed member to aim at.
        IEnumerator Buff()
        {
            var first = bc.playerUnits[0];
            var doublecast = new StatusInstance(GameDatabase.Instance.GetStatus("doublecast")) { RemainingTurns = 99 };
            yield return first.member.BattleApplyStatus(doublecast, first, first, true);
            buffed = true;
        }
        bc.StartCoroutine(Buff());
        yield return ctx.WaitUntil(() => buffed, 10f, "a member carries a buff", true);
        if (!ctx.Passed) yield break;

        // Recorded only once, the first time Deathbringer's pending charge is doom; ToList copies
        // the targets so a later change to that charge can't alter the record.
        List<BattleUnit> doomAim = null;
        var mostDoomed = 0;
        // TakeTurnsUntil calls this predicate before each turn and on every poll while waiting, so
        // it also acts as a sampler. mostDoomed keeps the highest count of living doomed members
        // seen at any poll. The loop ends once two members are doomed, Almagest has two moves, the
        // Aegis Wing has one and a Rift Mend charge is logged, or after 14 party turns.
        yield return TakeTurnsUntil(ctx, () =>
        {
            if (doomAim == null && doomer.PendingCharge?.Id == "doom")
                doomAim = doomer.PendingCharge.targets?.ToList();
            mostDoomed = Mathf.Max(mostDoomed, bc.playerUnits.Count(p => p.IsAlive() && p.member.HasStatus("doom")));
            return mostDoomed >= 2 && MovesOf("Almagest").Count >= 2 && MovesOf("Aegis Wing").Count >= 1
                && LogLines(BattleLog.Kind.Charge).Any(l => l.Contains("charging Rift Mend"));
        }, "the parts' openers and a Rift Mend", 14);
        if (!ctx.Passed) yield break;

        // Count 2 together with Distinct 2 rules out one member being chosen twice, and every
        // target must be on the party's side.
        ctx.Check(doomAim != null && doomAim.Count == 2 && doomAim.Distinct().Count() == 2 && doomAim.All(t => !t.IsEnemy),
            "Deathbringer's first Doom aims at two different party members",
            doomAim == null ? "it never charged Doom" : string.Join(", ", doomAim.Select(t => t.UnitName)));
        // Exactly two, not at least two: a third doomed member at any sample fails the check.
        ctx.Check(mostDoomed == 2, "when it lands, two members carry Doom", string.Format("at most {0} doomed at once", mostDoomed));
        var almagestMoves = MovesOf("Almagest");
        ctx.Log("Almagest's moves: " + string.Join(" | ", almagestMoves.Take(4)));
        // The claw may show as an instant "uses Attack" line or as a charge line, so the first
        // Almagest entry may be either one.
        ctx.Check(almagestMoves.Count >= 2 && (almagestMoves[0].Contains("uses Attack") || almagestMoves[0].Contains("charging Attack")),
            "the Almagest part opens with a claw", almagestMoves.FirstOrDefault() ?? "no move");
        ctx.Check(almagestMoves.Count >= 2 && almagestMoves[1].Contains("begins charging Almagest"),
            "and charges Almagest right after", almagestMoves.Skip(1).FirstOrDefault() ?? "no second move");
        var aegisMoves = MovesOf("Aegis Wing");
        ctx.Log("Aegis Wing's moves: " + string.Join(" | ", aegisMoves.Take(3)));
        ctx.Check(aegisMoves.Count >= 1 && aegisMoves[0].Contains("begins charging Dispel"),
            "the Aegis Wing opens with Dispel on a buffed member", aegisMoves.FirstOrDefault() ?? "no move");
        // ChargeSeconds gives -1 for a missing line or a line with no "(Ns)", so the lower bound
        // of 0 also fails when the core never mended. The upper bound sits above the 18 named in
        // the label, as the label's "cushioned" says.
        var mend = LogLines(BattleLog.Kind.Charge).FirstOrDefault(l => l.Contains("charging Rift Mend"));
        ctx.Check(ChargeSeconds(mend) > 0f && ChargeSeconds(mend) <= 21.67647f, "Rift Mend charges in 18 (cushioned)", mend ?? "the core never mended");

        // Killed through KillAsIfHit so the surviving parts run their onAllyDeath hooks, as they
        // would after a real hit.
        yield return KillAsIfHit(bc, cross);
        BattleEnemy reborn = null;
        var rebornHp = -1f;
        // The reborn part must be a different object from the dead cross, named Grand Cross and
        // alive. Its HP fraction is taken at first sight, before turns or the guard can change it;
        // for example, 100 of 400 gives 0.25.
        yield return TakeTurnsUntil(ctx, () =>
        {
            if (reborn == null)
            {
                reborn = bc.enemyUnits.FirstOrDefault(e => e != cross && e.UnitName == "Grand Cross" && e.IsAlive());
                if (reborn != null) rebornHp = reborn.CurrHP / reborn.MaxHP;
            }
            return reborn != null;
        }, "the core calls Grand Cross back", 10);
        // Only logged here; the checks inside the block below judge it.
        var rebirth = LogLines(BattleLog.Kind.Charge).FirstOrDefault(l => l.Contains("charging Rift Rebirth"));
        ctx.Log("Rift Rebirth: " + (rebirth ?? "never charged"));
        // If Grand Cross never returned, TakeTurnsUntil has already failed its check, and the
        // detail checks, which read reborn, are skipped.
        if (reborn != null)
        {
            yield return ctx.Wait(1f);
            yield return ctx.Screenshot("grand_cross_reborn");
            // As with Rift Mend, the bound is looser than the 12 in the label.
            ctx.Check(rebirth != null && ChargeSeconds(rebirth) <= 14.617646f, "by a short Rift Rebirth (12)", rebirth ?? "-");
            // The 0.02 tolerance lets 0.26 pass and makes 0.28 fail.
            ctx.Check(Mathf.Abs(rebornHp - 0.25f) < 0.02f, "at 25% HP", string.Format("{0:P0}", rebornHp));
            // The dead cross object still holds its last position, so the reborn part's row,
            // column and custom world offsets are compared against it.
            ctx.Check(reborn.Position.Row == cross.Position.Row && reborn.Position.Column == cross.Position.Column
                    && Mathf.Approximately(reborn.Position.customWorldX, cross.Position.customWorldX)
                    && Mathf.Approximately(reborn.Position.customWorldY, cross.Position.customWorldY),
                "in its own place, its sprite piece where it was",
                string.Format("{0},{1} ({2:0.###},{3:0.###}) ", reborn.Position.Row, reborn.Position.Column, reborn.Position.customWorldX, reborn.Position.customWorldY)
                + string.Format("vs {0},{1} ({2:0.###},{3:0.###})", cross.Position.Row, cross.Position.Column, cross.Position.customWorldX, cross.Position.customWorldY));
            ctx.Check(reborn.member.HasStatus("zu_interrupt"), "with its Hatred", null);
        }

        // Gives the core up to 30 seconds to be charging something, so the log line below records
        // what the last part's death interrupts.
        yield return ctx.WaitUntil(() => core.PendingCharge != null, 30f, "the core is charging something", false);
        ctx.Log("the core was charging " + (core.PendingCharge?.Id ?? "nothing") + " when its parts fell");
        // ToList takes a snapshot because each kill changes the enemy list and its liveness while
        // the loop runs; every living part except the core dies with its hooks.
        foreach (var part in bc.enemyUnits.Where(e => e != core && e.IsAlive()).ToList())
        {
            yield return KillAsIfHit(bc, part);
        }
        // Only a 3-second window: Meltdown has to start right after the last part falls, not some
        // turns later.
        yield return ctx.WaitUntil(() => core.PendingCharge?.Id == "meltdown", 3f, "the moment the last part falls, the core charges Meltdown", true);
        if (!ctx.Passed) yield break;
        ctx.Check(core.member.HasStatus("rift_collapse"), "under Rift Collapse", null);

        // The guard is turned off so Meltdown's damage sticks. Its 99999 barriers are cleared by
        // hand because the guard only ever raises barriers and never lowers them.
        holdParty = false;
        foreach (var member in bc.playerUnits.Where(p => p.IsAlive()))
        {
            member.barrier = 0f;
        }
        // Log index taken now, so only entries added after this point can satisfy the check, not
        // any earlier Meltdown line.
        var landedFrom = BattleLog.Entries.Count;
        yield return TakeTurnsUntil(ctx, () => BattleLog.Entries.Skip(landedFrom)
            .Any(e => e.Kind == BattleLog.Kind.Action && StripTags(e.Text).Contains("unleashes Meltdown")), "Meltdown lands", 10);
        // Rounding lets small remainders pass: 1.3 and 0.6 both round to 1, while 1.6 rounds to 2
        // and fails.
        Func<bool> allAtOne = () => bc.playerUnits.Where(p => p.IsAlive()).All(p => Mathf.RoundToInt(p.CurrHP) == 1);
        // The check below decides the result; this wait only gives the hits time to finish.
        yield return ctx.WaitUntil(allAtOne, 8f, "Meltdown finishes", false);
        var standing = bc.playerUnits.Where(p => p.IsAlive()).ToList();
        // The Count check stops an empty party from passing, since All on an empty sequence is
        // true.
        ctx.Check(standing.Count > 0 && allAtOne(), "Meltdown leaves every standing member at 1 HP",
            string.Join(", ", standing.Select(p => string.Format("{0} {1:0}", p.UnitName, p.CurrHP))));
        yield return ctx.Screenshot("after_meltdown");
        // With holdParty back on, the guard starts from an empty lastHp, so it heals each member
        // to full the first time it sees them.
        holdParty = true;
    }

    /// <summary>
    /// The harness's 'defeat': the part drops to 0, its living allies hear
    /// onAllyDeath from the first standing party member, then the battle
    /// handles the death.
    /// </summary>
    static IEnumerator KillAsIfHit(BattleController bc, BattleEnemy part)
    {
        // HP goes to zero before the hooks run, so any hook that reads it finds the part already
        // at 0.
        part.CurrHP = 0f;
        // The first living party member stands in as the killer; it is null when nobody stands,
        // and is passed on as is.
        var killer = bc.playerUnits.FirstOrDefault(p => p.IsAlive());
        // Snapshot of the other living enemies; each one's onAllyDeath hook runs with (ally,
        // fallen part, killer) and is awaited before the next begins.
        foreach (var other in bc.enemyUnits.Where(e => e != part && e.IsAlive()).ToList())
        {
            yield return LuaHookDispatcher.Run("onAllyDeath", other, part, killer);
        }
        // KillUnit comes first and HandleDeathAndContinue after, so the battle reacts to a death
        // that has already been recorded.
        bc.KillUnit(part);
        yield return bc.HandleDeathAndContinue(part);
    }

    /// The charge time in a battle log line such as "(18s)", or -1 when the
    /// line is missing or has none.
    static float ChargeSeconds(string line)
    {
        // Captures the digits and dots inside a "(...s)" group: "begins charging Rift Mend (18s)"
        // gives 18. Invariant culture parses "18.5" the same way under any system locale.
        var m = line == null ? null : Regex.Match(line, @"\(([\d.]+)s\)");
        return m != null && m.Success
            ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : -1f;
    }

    /// <summary>
    /// The whole path: shards from a chest, an inn, a recruit camp and the
    /// burning elite, the Rift opening after the Act 3 boss, its map, the
    /// Necrophobe elite and Neo Exdeath down to the true ending.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);
        if (!ctx.Passed) yield break;
        UnityEngine.Object.FindAnyObjectByType<HarnessHost>().StartCoroutine(KeepPartyStanding());
        var state = ExpeditionState.Instance;
        // Act 1's map; this variable still points to it after the Rift replaces the map, which is
        // why riftMap is read again later.
        var map = Map.MapView.Instance.Map;
        var tracker = Map.MapPlayerTracker.Instance;
        ctx.Check(Rift.ShardsOffered(state), "batch mode offers Crystal Shards", null);
        // Kept for later, when the burning node is put on the path before the elite fight.
        var burning = map.nodes.Where(n => n.burning).ToList();
        var elites = map.nodes.Count(n => n.nodeType == Map.NodeType.EliteEnemy);
        ctx.Check(elites > 0 && burning.Count == 1 && burning[0].nodeType == Map.NodeType.EliteEnemy,
            "one elite on the map burns", string.Format("{0} burning of {1} elites", burning.Count, elites));
        var burningView = Map.MapView.Instance.MapNodes.FirstOrDefault(v => v.Node.burning);
        // The icon comes from the UI Image when the view has one, else from its SpriteRenderer,
        // else it is null.
        var icon = burningView == null ? null
            : burningView.image != null ? burningView.image.sprite
            : burningView.sr != null ? burningView.sr.sprite : null;
        ctx.Check(icon != null && icon.name == "elite_burning", "its map icon is the burning elite", icon != null ? icon.name : "none");
        yield return ctx.Screenshot("act1_map");

        // The event is opened directly through ShowEvent, not by walking to a map node.
        yield return ShowEvent(ctx, "treasure_chest");
        if (!ctx.Passed) yield break;
        var chest = string.Join(" | ", HarnessAscension.EventTexts());
        ctx.Check(chest.Contains("Take the Wind Shard instead"), "a chest offers the Wind Shard", chest);
        yield return ctx.Screenshot("chest_wind");
        // Total item count before the pick; taking the shard should add exactly one, for example
        // 12 to 13, which shows the chest's own loot never came in.
        var itemsBefore = state.Inventory.GetAll().Sum(s => s.count);
        // Index 1 means one NavigateDown from the top, so the second row.
        yield return PickOption(ctx, 1);
        yield return CloseResult(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(state.HasKeyItem("crystal_wind"), "the Wind Shard is held", null);
        ctx.Check(state.Inventory.GetAll().Sum(s => s.count) == itemsBefore + 1, "and the chest stayed shut (only the shard came in)",
            string.Format("{0} -> {1}", itemsBefore, state.Inventory.GetAll().Sum(s => s.count)));

        // The leader drops to half HP, never below 1, so a rest would show up as a change in HP;
        // the check after the inn compares exact values.
        var leader = state.party.PartyMembers[0];
        leader.CurrHP = Mathf.Max(1f, leader.CurrHP * 0.5f);
        var leaderHp = leader.CurrHP;
        yield return ShowEvent(ctx, "rest_site");
        if (!ctx.Passed) yield break;
        var inn = string.Join(" | ", HarnessAscension.EventTexts());
        ctx.Check(inn.Contains("Meditate (take the Water Shard)"), "an inn offers the Water Shard", inn);
        yield return ctx.Screenshot("inn_water");
        // Two rows down, so the third option: the meditation.
        yield return PickOption(ctx, 2);
        yield return ctx.WaitUntil(() => EventScreenController.Instance.IsTakingInput, 10f, "the meditation's result shows", true);
        yield return ctx.Wait(0.4f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        // After the result, the inn either closes or asks again, so the wait accepts either one.
        yield return ctx.WaitUntil(() => !EventScreenController.Instance.gameObject.activeInHierarchy || EventScreenController.Instance.IsTakingInput,
            10f, "the inn asks what's next", true);
        yield return ctx.Wait(0.4f);
        var afterInn = string.Join(" | ", HarnessAscension.EventTexts());
        ctx.Log("inn after meditating: " + afterInn);
        ctx.Check(!afterInn.Contains("Rest for"), "no rest is left after meditating", afterInn);
        // If the inn stays open, the second row is picked so the screen closes for the wait below.
        if (EventScreenController.Instance.gameObject.activeInHierarchy)
        {
            yield return PickOption(ctx, 1);
        }
        yield return WaitEventClosed(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(state.HasKeyItem("crystal_water"), "the Water Shard is held", null);
        ctx.Check(Mathf.Approximately(leader.CurrHP, leaderHp), "and nobody rested", string.Format("{0} -> {1}", leaderHp, leader.CurrHP));

        var recruit = Map.MapView.Instance.MapNodes.FirstOrDefault(v => v.Node.nodeType == Map.NodeType.Recruit);
        if (!ctx.Check(recruit != null, "the map has a recruit node", null)) yield break;
        var partySize = state.party.PartyMembers.Count;
        // Re-entering the recruit node opens the camp's event screen instead of going straight to
        // recruiting.
        tracker.ReenterNode(recruit.Node.point);
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput,
            10f, "the recruit camp asks first", true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        var camp = string.Join(" | ", HarnessAscension.EventTexts());
        ctx.Check(camp.Contains("Meet the recruits") && camp.Contains("Take the Earth Shard instead"),
            "a recruit camp offers the Earth Shard in its recruits' place", camp);
        yield return ctx.Screenshot("recruit_camp_earth");
        yield return PickOption(ctx, 1);
        yield return CloseResult(ctx);
        if (!ctx.Passed) yield break;
        // The tracker has to be unlocked as well as the map ready, or a recruit screen could still
        // hold the input.
        yield return ctx.WaitUntil(() => HarnessFlows.MapReady() && !tracker.Locked, 10f, "back on the map, no recruit screen", true);
        if (!ctx.Passed) yield break;
        ctx.Check(state.HasKeyItem("crystal_earth"), "the Earth Shard is held", null);
        // No recruit scene exists and the party has not grown, so the shard replaced the recruits.
        ctx.Check(UnityEngine.Object.FindAnyObjectByType<SlayRecruitSceneController>() == null && state.party.PartyMembers.Count == partySize,
            "and nobody joined", state.party.PartyMembers.Count.ToString());

        var firstBurning = burning.FirstOrDefault();
        // The fight below is entered directly, so the burning node is put on the path first to
        // stand the run on it.
        if (firstBurning != null) map.path.Add(firstBurning.point);
        // The current act's first elite formation; the burning status comes from the node, not
        // from the formation.
        yield return HarnessFlows.EnterFormation(ctx, FormationPools.CurrentActEliteRoster().FirstOrDefault());
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);
        var bc = BattleController.Instance;
        // The lambda captures the variable bc, not its value, so calls made after bc is reassigned
        // for later battles search the new battle's enemies.
        BattleEnemy BarrierAt(int row, int col) => bc.enemyUnits.FirstOrDefault(e =>
            e.IsAlive() && e.UnitName == "Barrier" && e.Position.Row == row && e.Position.Column == col);
        ctx.Check(Rift.IsBurningFight(state), "the fight on that node is a burning fight", null);
        var foes = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
        ctx.Check(foes.Count > 0 && foes.All(e => e.member.HasStatus("rift_burning")), "every enemy is Burning",
            string.Join(", ", foes.Select(e => e.UnitName)));
        yield return ctx.Screenshot("burning_elite");
        yield return HarnessAscension.WinFight(ctx);
        if (!ctx.Passed) yield break;
        // Winning alone is not enough: the Fire Shard is checked only after the victory flow
        // finishes.
        yield return HarnessAscension.FinishVictory(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(state.HasKeyItem("crystal_fire"), "the Fire Shard is won", null);
        ctx.Check(Rift.HasAllShards(state), "all four shards are held", null);

        // Act 3 is forced so the run looks like it is at its last act; this Rift.Opens check and
        // the act clear below depend on it.
        state.CurrentAct = 3;
        ctx.Check(Rift.Opens(state), "an Act 3 boss would open the Rift", null);
        var boss = map.GetBossNode();
        // The boss node goes on the path and PendingActClear is set, as though the boss had
        // fallen; no boss fight is played.
        if (boss != null) map.path.Add(boss.point);
        state.PendingActClear = true;
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput,
            15f, "the Rift opens instead of the victory screen", true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        ctx.Check(!GameOverWindow.IsShowing, "no victory screen", null);
        var rift = string.Join(" | ", HarnessAscension.EventTexts());
        ctx.Check(rift.Contains("Step through") && rift.Contains("THE RUN IS WON"), "the Rift screen", rift);
        yield return ctx.Screenshot("rift_open");
        // Index 0 presses Confirm alone, on the first row ("Step through").
        yield return PickOption(ctx, 0);
        yield return CloseResult(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => HarnessFlows.MapReady() && !tracker.Locked, 15f, "the Rift's map comes up", true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        // Stepping through has to move the run to Rift stage 1 and Act 4.
        ctx.Check(state.RiftStage == 1 && state.CurrentAct == 4, "the run is in the Rift, Act 4",
            string.Format("stage {0}, act {1}", state.RiftStage, state.CurrentAct));
        ctx.Check(Rift.ShardCount(state) == 0, "the shards are spent", null);
        ctx.Check(!state.PendingActClear, "the act clear is consumed", null);
        ctx.Check(state.IsFinalAct && state.IsFullLengthRun, "Act 4 is now the run's last, and it's a full run", null);
        var riftMap = Map.MapView.Instance.Map;
        // Nodes ordered by their y coordinate, from the map's start to its end, must be exactly
        // rest, store, elite, boss.
        var layout = riftMap.nodes.OrderBy(n => n.point.y).Select(n => n.nodeType).ToList();
        ctx.Check(layout.SequenceEqual(new[] { Map.NodeType.RestSite, Map.NodeType.Store, Map.NodeType.EliteEnemy, Map.NodeType.Boss }),
            "the Rift is rest, store, elite, boss", string.Join(", ", layout));
        // No node has more than one way out, so the map cannot branch.
        ctx.Check(riftMap.nodes.All(n => n.outgoing.Count <= 1), "in one straight line", null);
        ctx.Check(!riftMap.nodes.Any(n => n.burning), "nothing burns in the Rift", null);
        ctx.Check(riftMap.bossFormationId == "neo_exdeath", "Neo Exdeath waits at the end", riftMap.bossFormationId);
        ctx.Check(!Rift.ShardsOffered(state), "no more shards are offered", null);
        yield return ctx.Screenshot("rift_map");

        var elite = riftMap.nodes.First(n => n.nodeType == Map.NodeType.EliteEnemy);
        // Rest site, store and elite are added to the path in order, as if walked, before the
        // elite roster is read.
        riftMap.path.Add(riftMap.nodes.First(n => n.nodeType == Map.NodeType.RestSite).point);
        riftMap.path.Add(riftMap.nodes.First(n => n.nodeType == Map.NodeType.Store).point);
        riftMap.path.Add(elite.point);
        ctx.Check(FormationPools.CurrentActEliteRoster().SequenceEqual(new[] { "necrophobe" }), "the Rift's elite is Necrophobe",
            string.Join(", ", FormationPools.CurrentActEliteRoster()));
        yield return HarnessFlows.EnterFormation(ctx, "necrophobe");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);
        // A new battle may bring a new BattleController, so the instance is fetched again.
        bc = BattleController.Instance;
        var necro = bc.enemyUnits.FirstOrDefault(e => e.UnitName == "Necrophobe");
        var barriers = bc.enemyUnits.Where(e => e.UnitName == "Barrier").ToList();
        ctx.Check(necro != null && !necro.member.HasStatus("rift_warded"), "Necrophobe isn't Warded", null);
        ctx.Check(barriers.Count == 4 && barriers.All(b => b.member.HasStatus("minion")), "behind four Barriers (minions)", barriers.Count.ToString());
        ctx.Check(necro != null && !necro.member.HasStatus("zu_interrupt") && necro.member.HasStatus("rift_reforge"),
            "Necrophobe shows Reforge, not Hatred", null);
        var anchored = bc.enemyUnits.Where(e => e.IsAlive() && e.IsAnchored).ToList();
        ctx.Check(anchored.Count > 0 && anchored.All(e => e.member.HasStatus("anchored")), "every anchored foe shows the Anchored marker",
            string.Join(", ", anchored.Select(e => string.Format("{0} {1}", e.UnitName, e.member.HasStatus("anchored")))));
        // The status's category, read from its JSON, must be "generic", and the icon library must
        // return an icon for it.
        ctx.Check(GameDatabase.Instance.GetStatus("anchored")?.Json.category == "generic" && SigilIconLibrary.GetStatusIcon("anchored") != null,
            "Anchored is a yellow rule marker with an icon", null);
        yield return ctx.Screenshot("necrophobe");

        // Row 2 with a span of 2 puts her across the back of both lanes; the next check relies on
        // that span to fill (2,1).
        ctx.Check(necro != null && necro.Position.Row == 2 && necro.ColumnSpan == 2 && necro.IsAnchored,
            "Necrophobe is anchored across the back of both lanes",
            necro != null ? string.Format("row {0}, span {1}", necro.Position.Row, necro.ColumnSpan) : "none");
        ctx.Check(!bc.IsEnemyPositionEmpty(2, 1), "nothing can spawn beside Necrophobe (her span fills the back of lane 1)", null);
        // Both Barriers stand in lane 0, one in front of the other, so killing the front one tests
        // whether the one behind it moves up.
        var front = BarrierAt(0, 0);
        var second = BarrierAt(1, 0);
        ctx.Check(front != null && second != null, "Barriers at (0,0) and (1,0)", null);
        if (front == null || second == null) yield break;
        // A direct kill with no onAllyDeath hooks, unlike KillAsIfHit.
        front.CurrHP = 0f;
        bc.KillUnit(front);
        yield return bc.HandleDeathAndContinue(front);
        // The front cell stays empty and nobody moves up a row.
        ctx.Check(second.Position.Row == 1 && necro.Position.Row == 2 && bc.IsEnemyPositionEmpty(0, 0),
            "a fallen Barrier leaves a gap: nobody behind it steps up",
            string.Format("Barrier row {0}, Necrophobe row {1}", second.Position.Row, necro.Position.Row));
        ctx.Check(BattleTargeting.IsEnemyBackRow(necro, bc.enemyUnits), "Necrophobe stays covered while any Barrier stands", null);
        // Necrophobe casts Reforge on herself as a temporary ability, outside her own turn.
        var reforge = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction("reforge"), necro);
        reforge.SetTargets(new List<BattleUnit> { necro });
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(reforge, null);
        yield return ctx.Wait(1f);
        // The Barrier must reappear at (0,0) and the total must be four again.
        ctx.Check(BarrierAt(0, 0) != null && bc.enemyUnits.Count(e => e.IsAlive() && e.UnitName == "Barrier") == 4,
            "Reforge raises the Barrier into the gap it left, in front of Necrophobe",
            string.Join(", ", bc.enemyUnits.Where(e => e.IsAlive()).Select(e => string.Format("{0}@{1},{2}", e.UnitName, e.Position.Row, e.Position.Column))));
        // Up to 3 seconds are allowed, since the marker may be applied after the Barrier appears.
        yield return ctx.WaitUntil(() => BarrierAt(0, 0)?.member.HasStatus("anchored") ?? false, 3f,
            "the reforged Barrier shows the Anchored marker too", true);

        // Front Barrier of lane 1. Force Palm is run as an immediate action; if no Barrier stands
        // there, the check below fails without casting.
        var pushed = BarrierAt(0, 1);
        var striker = bc.playerUnits.First(u => u.IsAlive());
        if (pushed != null)
        {
            var palm = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction("force_palm"), striker);
            palm.IsImmediate = true;
            palm.SetTargets(new List<BattleUnit> { pushed });
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(palm, null);
            yield return ctx.Wait(0.5f);
        }
        // The Barrier stays in row 0, and (1,1) is still held.
        ctx.Check(pushed != null && pushed.Position.Row == 0 && BarrierAt(1, 1) != null, "Force Palm can't push an anchored Barrier back",
            pushed != null ? string.Format("row {0}", pushed.Position.Row) : "none");
        yield return ctx.Screenshot("necrophobe_reforged");

        // All the steps below read Necrophobe, so a missing Necrophobe ends the scenario here.
        if (necro == null) yield break;
        var hpBefore = necro.CurrHP;
        var attack = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction("attack"), striker);
        attack.IsImmediate = true;
        attack.SetTargets(new List<BattleUnit> { necro });
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(attack, null);
        yield return ctx.Wait(0.5f);
        ctx.Check(necro.CurrHP < hpBefore, "Necrophobe takes damage while Barriers stand", string.Format("{0} -> {1}", hpBefore, necro.CurrHP));

        // The Barrier at (0,0), the one Reforge raised, casts Cure and then Empower on Necrophobe.
        var healer = BarrierAt(0, 0);
        var hpHurt = necro.CurrHP;
        var cure = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction("cure"), healer);
        cure.SetTargets(new List<BattleUnit> { necro });
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(cure, null);
        yield return ctx.Wait(0.5f);
        ctx.Check(necro.CurrHP > hpHurt, "a Barrier's Cure heals her", string.Format("{0} -> {1}", hpHurt, necro.CurrHP));

        var magic = necro.GetFinalStat("magicattack");
        var empower = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction("empower"), healer);
        empower.SetTargets(new List<BattleUnit> { necro });
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(empower, null);
        yield return ctx.Wait(0.5f);
        // Exactly one point more, within 0.01: for example 12 to 13.
        ctx.Check(Mathf.Abs(necro.GetFinalStat("magicattack") - magic - 1f) < 0.01f, "Empower gives her +1 magic",
            string.Format("{0} -> {1}", magic, necro.GetFinalStat("magicattack")));

        // Living Barriers read again after Reforge, then killed directly with no hooks and no
        // death handling; the turns that follow let the battle react.
        barriers = bc.enemyUnits.Where(e => e.IsAlive() && e.UnitName == "Barrier").ToList();
        foreach (var barrier in barriers)
        {
            bc.KillUnit(barrier);
        }
        yield return TakeTurnsUntil(ctx, () => necro == null || !necro.member.HasStatus("rift_reforge"), "the wall is gone: no more Reforge", 8);
        ctx.Check(necro != null && !necro.member.HasStatus("rift_unbound"), "no Unbound scaling", necro != null ? "" : "no Necrophobe");
        yield return ctx.Screenshot("necrophobe_wall_down");
        yield return HarnessAscension.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessAscension.FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        // The Rift's boss node goes on the path before the final fight.
        riftMap.path.Add(riftMap.GetBossNode().point);
        yield return HarnessFlows.EnterFormation(ctx, "neo_exdeath");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1.5f);
        bc = BattleController.Instance;
        var core = bc.enemyUnits.FirstOrDefault(e => e.UnitName == "Neo Exdeath");
        // Every enemy except the core counts as a part.
        var parts = bc.enemyUnits.Where(e => e != core).ToList();
        ctx.Check(core != null && core.member.HasStatus("rift_warded"), "the core is Warded", null);
        ctx.Check(parts.Count == 4, "by four parts", string.Join(", ", parts.Select(p => p.UnitName)));
        var shell = parts.FirstOrDefault(p => p.UnitName == "Aegis Wing");
        ctx.Check(shell != null && shell.member.HasStatus("adaptive_shell"), "the Aegis Wing has Adaptive Shell", null);
        var grandCross = parts.FirstOrDefault(p => p.UnitName == "Grand Cross");
        ctx.Check(grandCross != null && grandCross.member.HasStatus("zu_interrupt"), "Grand Cross has Hatred", null);
        yield return ctx.Screenshot("neo_exdeath");

        // The Aegis Wing dies first, through the full death handling but without hooks.
        shell.CurrHP = 0f;
        bc.KillUnit(shell);
        yield return bc.HandleDeathAndContinue(shell);
        // The list of survivors is fixed here; the turn loop below waits for any of them to gain
        // Rift Fury.
        var survivors = parts.Where(p => p != shell).ToList();
        yield return TakeTurnsUntil(ctx, () => survivors.Any(p => p.member.HasStatus("rift_fury")), "a surviving part gains Rift Fury", 8);
        var almagest = survivors.FirstOrDefault(p => p.UnitName == "Almagest");
        // After the loss, the core and Almagest must still hold the front, every survivor must be
        // anchored, and every survivor other than Almagest must still count as back row.
        ctx.Check(core != null && core.Position.Row == 0 && core.ColumnSpan == 1 && !BattleTargeting.IsEnemyBackRow(core, bc.enemyUnits)
                && almagest != null && almagest.Position.Row == 0 && !BattleTargeting.IsEnemyBackRow(almagest, bc.enemyUnits)
                && survivors.All(p => p.IsAnchored)
                && survivors.Where(p => p != almagest).All(p => BattleTargeting.IsEnemyBackRow(p, bc.enemyUnits)),
            "after a part falls the core and Almagest still hold the front, the other parts behind them",
            string.Join(", ", bc.enemyUnits.Where(e => e.IsAlive()).Select(e => string.Format("{0}@{1},{2}", e.UnitName, e.Position.Row, e.Position.Column))));
        // Snapshot, then the rest of the parts die directly; the core's collapse is left to the
        // turns that follow.
        foreach (var part in bc.enemyUnits.Where(e => e != core && e.IsAlive()).ToList())
        {
            bc.KillUnit(part);
        }
        yield return TakeTurnsUntil(ctx, () => core == null || core.member.HasStatus("rift_collapse"), "the Rift collapses", 8);
        ctx.Check(core != null && !core.member.HasStatus("rift_warded"), "the core's ward is gone", null);
        ctx.Check(core != null && core.member.HasStatus("zu_interrupt"), "the collapsing core takes Hatred", null);
        yield return ctx.Screenshot("neo_collapse");
        yield return HarnessAscension.WinFight(ctx);
        if (!ctx.Passed) yield break;

        var sawRewards = false;
        var sawLevelUps = false;
        yield return ctx.WaitUntil(() =>
        {
            // The flags are OR-ed on every poll, so a spoils screen or level-up flow seen at any
            // moment during the wait counts, even if it has closed by the end.
            sawRewards |= BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing;
            var menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
            sawLevelUps |= menu != null && menu.isActiveAndEnabled && menu.IsVictoryFlowActive;
            return GameOverWindow.IsShowing;
        }, 30f, "Neo Exdeath down: the run ends", true);
        if (!ctx.Passed) yield break;
        ctx.Check(!sawRewards && !sawLevelUps, "straight to the run's victory screen, no spoils or level-ups",
            string.Format("rewards {0}, level-ups {1}", sawRewards, sawLevelUps));
        yield return ctx.Wait(1f);
        // The true argument includes inactive labels; each one is then found by its GameObject
        // name.
        var labels = UnityEngine.Object.FindAnyObjectByType<GameOverWindow>().GetComponentsInChildren<TMP_Text>(true);
        var title = labels.FirstOrDefault(t => t.name == "Title")?.text;
        var finalFoe = labels.FirstOrDefault(t => t.name == "Boss")?.text;
        var defeated = labels.FirstOrDefault(t => t.name == "Defeated")?.text;
        ctx.Check(title == "TRUE VICTORY", "the true ending's title", title);
        ctx.Check(finalFoe == "Neo Exdeath", "FINAL FOE is Neo Exdeath", finalFoe);
        ctx.Check(defeated == "Defeated. The Rift is sealed.", "the Rift is sealed", defeated);
        yield return ctx.Screenshot("true_victory");
    }

    /// <summary>
    /// The inn right before the final boss, with three shards held, pushes
    /// the Water Shard as the last chance and Confirm alone takes it.
    /// </summary>
    public static IEnumerator LastChance(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);
        if (!ctx.Passed) yield break;
        var state = ExpeditionState.Instance;
        var map = Map.MapView.Instance.Map;
        var boss = map.GetBossNode();
        // An inn counts as pre-boss when one of its outgoing links points to the boss node.
        var inn = map.nodes.FirstOrDefault(n => n.nodeType == Map.NodeType.RestSite && boss != null && n.outgoing.Any(o => o.Equals(boss.point)));
        if (!ctx.Check(inn != null, "the map has an inn right before the boss", null)) yield break;
        // The path is reset to the inn alone, so the run stands on it.
        map.path.Clear();
        map.path.Add(inn.point);
        // Three steps follow: with Wind and Earth only, nothing is pushed; with Fire added, the
        // Water Shard's offer is the last chance; in Act 1 it is not. The act is set back to 3
        // before the screen opens.
        state.AddKeyItem("crystal_wind");
        state.AddKeyItem("crystal_earth");
        state.CurrentAct = 3;
        ctx.Check(state.IsFinalAct && state.IsFullLengthRun, "Act 3 is the run's last", state.RunFinalAct.ToString());
        ctx.Check(!Rift.IsLastChance(state, "crystal_water"), "with the Fire Shard missing and no burning elite ahead, nothing is pushed", null);
        state.AddKeyItem("crystal_fire");
        ctx.Check(Rift.IsLastChance(state, "crystal_water"), "holding the other three, the pre-boss inn is the Water Shard's last chance", null);
        state.CurrentAct = 1;
        ctx.Check(!Rift.IsLastChance(state, "crystal_water"), "in Act 1 it isn't (more acts follow)", null);
        state.CurrentAct = 3;

        yield return ShowEvent(ctx, "rest_site");
        if (!ctx.Passed) yield break;
        var screen = EventScreenController.Instance;
        var texts = string.Join(" | ", HarnessAscension.EventTexts());
        ctx.Check(texts.Contains("LAST CHANCE!"), "the inn says it's the last chance", texts);
        // The false argument leaves out inactive rows; the rows are sorted by their option index
        // so a list position matches a row number.
        var rows = screen.GetComponentsInChildren<EventOptionEntry>(false).OrderBy(r => r.Index).ToList();
        // An out-of-range index or a row with no text gives "", so a bad cursor fails the checks
        // rather than throwing.
        string RowText(int index) => index < 0 || index >= rows.Count ? "" : rows[index].GetComponentInChildren<TMP_Text>()?.text ?? "";
        // Where the cursor sits when the screen opens, before any key is pressed.
        var shardRow = screen.SelectedIndex;
        ctx.Check(RowText(shardRow).Contains("Water Shard, last chance"), "the cursor starts on the shard",
            string.Format("row {0}: {1}", shardRow, RowText(shardRow)));
        // The flash component is looked up only when the cursor index is a real row.
        var flash = shardRow >= 0 && shardRow < rows.Count ? rows[shardRow].GetComponent<EventOptionFlash>() : null;
        ctx.Check(flash != null && flash.IconCount == 2 && flash.BandAlpha > 0.1f, "the shard row glows, a shard icon either side",
            flash == null ? "no flash" : string.Format("{0} icons, glow {1:0.00}", flash.IconCount, flash.BandAlpha));
        // Exactly one row carries a flash, not at least one.
        ctx.Check(rows.Count(r => r.GetComponent<EventOptionFlash>() != null) == 1, "and only that row", null);
        ctx.Check(SoundPlayer.Recent.Any(r => r.id != null && r.id.Contains("chime")), "a chime as the screen lands",
            string.Join(", ", SoundPlayer.Recent.Select(r => r.id)));
        yield return ctx.Screenshot("inn_last_chance");

        // The cursor moves one row down, so the shard row is drawn unselected. The fallback colour
        // white has r at 1, so a missing row fails the colour check.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        var colour = shardRow >= 0 && shardRow < rows.Count ? rows[shardRow].GetComponentInChildren<TMP_Text>().color : Color.white;
        ctx.Check(colour.b > 0.9f && colour.r < 0.6f, "off the cursor, the shard row is highlighted", colour.ToString());
        yield return ctx.Screenshot("inn_last_chance_unselected");
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp, 3);
        ctx.Check(screen.SelectedIndex == shardRow, "back on the shard", null);
        // Confirm is pressed with the cursor back on the shard row where the screen opened, with
        // no other picking.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => screen.IsTakingInput, 10f, "the meditation's result shows", true);
        ctx.Check(state.HasKeyItem("crystal_water"), "Confirm alone took the Water Shard", null);
        ctx.Check(Rift.HasAllShards(state), "all four are held", null);
    }

    static IEnumerator ShowEvent(HarnessContext ctx, string eventId)
    {
        var tracker = Map.MapPlayerTracker.Instance;
        // The map tracker is locked while the event shows, and the close callback unlocks it;
        // CloseResult's callers wait on that unlock to know the map is back.
        tracker.Locked = true;
        EventScreenController.Show(eventId, () => { tracker.Locked = false; });
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput,
            10f, eventId + " opens", true);
        // A short pause after input opens, before texts are read or keys are pressed.
        yield return ctx.Wait(0.6f);
    }

    static IEnumerator PickOption(HarnessContext ctx, int index)
    {
        // Counts NavigateDown presses from wherever the cursor sits, so index means a row number
        // only when the cursor starts on the first row.
        for (var i = 0; i < index; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        }
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
    }

    static IEnumerator CloseResult(HarnessContext ctx)
    {
        // Waits for the result to accept input, logs its text, confirms it away, then waits for
        // the screen to close.
        yield return ctx.WaitUntil(() => EventScreenController.Instance.IsTakingInput, 10f, "the result shows", true);
        yield return ctx.Wait(0.4f);
        ctx.Log("result: " + string.Join(" | ", HarnessAscension.EventTexts()));
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitEventClosed(ctx);
    }

    static IEnumerator WaitEventClosed(HarnessContext ctx)
    {
        // Waits for the screen's GameObject to go inactive; the half second after gives the next
        // screen or the map time to come up.
        yield return ctx.WaitUntil(() => !EventScreenController.Instance.gameObject.activeInHierarchy, 10f, "the screen closes", true);
        yield return ctx.Wait(0.5f);
    }

    /// Attacks once per party turn until done holds or maxTurns pass, then
    /// checks done.
    static IEnumerator TakeTurnsUntil(HarnessContext ctx, Func<bool> done, string what, int maxTurns = 8)
    {
        // At most maxTurns attacks, for example 8 by default. If done already holds, the body
        // never runs and the final check passes at once.
        for (var turn = 0; turn < maxTurns && !done(); turn++)
        {
            // Each turn waits up to 60 seconds for either the goal or the party's turn, since the
            // goal may be reached during enemy turns.
            yield return ctx.WaitUntil(() => done() || HarnessFlows.IsPlayerTurn(), 60f, what + ": a party turn", true);
            if (!ctx.Passed || done()) break;
            yield return HarnessAscension.AttackOnce(ctx);
            // After a failure the coroutine ends without the final check, so no second failure is
            // recorded.
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.5f);
        }
        ctx.Check(done(), what, null);
    }

    /// <summary>
    /// Static, so both guard loops and every scenario share it; KeepPartyStanding sets it to true
    /// on start, and Opening switches it off and on around Meltdown.
    /// </summary>
    static bool holdParty = true;

    /// <summary>
    /// While holdParty is set, every living party member keeps a 99999
    /// barrier and is healed to full whenever their HP drops. Runs for good.
    /// </summary>
    static IEnumerator KeepPartyStanding()
    {
        holdParty = true;
        // Last HP seen for each unit; only drops measured against this entry lead to a heal.
        var lastHp = new Dictionary<BattleUnit, float>();
        while (true)
        {
            // While off, the record is cleared, so when it is switched back on each unit counts as
            // new and is healed to full.
            if (!holdParty) { lastHp.Clear(); yield return null; continue; }
            // With no battle controller there are no units, and the loop just waits for the next
            // frame.
            var units = BattleController.Instance != null ? BattleController.Instance.playerUnits : null;
            foreach (var p in units ?? Enumerable.Empty<BattlePlayer>())
            {
                if (p == null || !p.IsAlive() || p.IsRemovedFromBattle) continue;
                // Raises the barrier to at least 99999 every frame and never lowers one that is
                // already higher.
                p.barrier = Mathf.Max(p.barrier, 99999f);
                // Heals a unit seen for the first time or one whose HP fell since the last frame:
                // 500 seen, then 420, gives full HP.
                if (!lastHp.TryGetValue(p, out var was) || p.CurrHP < was)
                {
                    p.CurrHP = p.MaxHP;
                }
                lastHp[p] = p.CurrHP;
            }
            yield return null;
        }
    }

    /// <summary>
    /// The shine on the key items bar: only shards shine, numbered left to
    /// right, each glint on its own beat, and all four sparkle together once
    /// the set is complete.
    /// </summary>
    public static IEnumerator ShardShine(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, "shard-shine", 0);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10f, "map is selectable", true);
        if (!ctx.Passed) yield break;
        var state = ExpeditionState.Instance;
        // Two non-shard items are mixed in with two shards, so counting shines shows that only
        // crystal items glow.
        foreach (var key in new[] { "winged_boots", "crystal_wind", "fixed_dice", "crystal_fire" })
        {
            state.AddKeyItem(key);
        }
        // Two frames give the bar time to rebuild its slots after the items are added.
        yield return ctx.Frames(2);

        // Sorted by world x, so list position follows left to right on the bar.
        var shines = Shines();
        var slots = UnityEngine.Object.FindObjectsOfType<KeyItemBarSlot>();
        ctx.Check(shines.Count == 2, "only the two shards shine", string.Format("{0} of {1} slots", shines.Count, slots.Length));
        // The checks below index shines[0] and shines[1], so anything but two ends the scenario.
        if (shines.Count != 2) yield break;
        ctx.Check(shines.Select(s => s.Order).SequenceEqual(new[] { 0, 1 }) && shines.All(s => s.Count == 2 && !s.Complete),
            "the shines are numbered left to right, two of two",
            string.Join(", ", shines.Select(s => string.Format("{0} {1}/{2}", ShardOf(s), s.Order, s.Count))));
        ctx.Check(ShardOf(shines[0]) == "crystal_wind" && ShardOf(shines[1]) == "crystal_fire", "Wind first, then Fire, as picked up",
            string.Join(", ", shines.Select(s => ShardOf(s))));
        ctx.Check(shines.All(s => s.HasGlint), "each shard's glint is built from its icon", null);
        // RGBToHSV gives hue in 0 to 1. Wind must fall between 0.3 and 0.6; Fire must sit below
        // 0.12 or above 0.95, because hue wraps around at 1.
        Color.RGBToHSV(shines[0].GlowColor, out var windHue, out var saturation, out var value);
        Color.RGBToHSV(shines[1].GlowColor, out var fireHue, out value, out saturation);
        ctx.Check(windHue > 0.3f && windHue < 0.6f && (fireHue < 0.12f || fireHue > 0.95f), "each glow wears its shard's colour (Wind teal, Fire orange)",
            string.Format("wind hue {0:0.00}, fire hue {1:0.00}", windHue, fireHue));
        // Lists every image named "Shine..." that still takes raycasts; the check expects none.
        var catching = shines.SelectMany(s => s.GetComponentsInChildren<Image>(true))
            .Where(img => img.name.StartsWith("Shine") && img.raycastTarget)
            .Select(img => img.name).ToList();
        ctx.Check(catching.Count == 0, "nothing in the shine catches the mouse", string.Join(", ", catching));
        ctx.Check(shines.All(s => TooltipOf(s).Contains("Shards held: 2 of 4")), "the shard tooltips count the shards held",
            string.Join(" | ", shines.Select(s => TooltipOf(s))));

        // With the clock pinned 0.2 seconds into the first glint's start, only that glint should
        // be showing.
        yield return SetClock(ctx, KeyItemShine.GlintStart(0) + 0.2f);
        ctx.Check(shines[0].GlintFrame >= 0 && shines[1].GlintFrame < 0, "mid-round: the first shard glints alone",
            string.Format("{0} / {1}", shines[0].GlintFrame, shines[1].GlintFrame));
        yield return ctx.Screenshot("shard_first_glint");
        yield return SetClock(ctx, KeyItemShine.GlintStart(1) + 0.2f);
        ctx.Check(shines[1].GlintFrame >= 0 && shines[0].GlintFrame < 0, "a stagger later: the second shard glints alone",
            string.Format("{0} / {1}", shines[0].GlintFrame, shines[1].GlintFrame));
        // The time is 0.32 after the first glint starts, where the first shard's sparkle should be
        // on frame 3.
        yield return SetClock(ctx, KeyItemShine.GlintStart(0) + 0.12f + 0.2f);
        ctx.Check(shines[0].SparkleFrame == 3, "a sparkle peaks on the first shard's tip", string.Format("frame {0}", shines[0].SparkleFrame));
        yield return ctx.Screenshot("shard_sparkle");
        // 2.9 is 0.1 before the round wraps at 3, the period used by the real-time sampling below.
        yield return SetClock(ctx, 2.9f);
        ctx.Check(shines.All(s => s.GlintFrame < 0 && s.SparkleFrame < 0), "at the end of the round both rest",
            string.Join(", ", shines.Select(s => string.Format("{0}/{1}", s.GlintFrame, s.SparkleFrame))));
        // The first shard's resting glow is kept as the baseline that all four must beat once the
        // set is complete.
        var restGlow = shines[0].GlowAlpha;

        state.AddKeyItem("crystal_water");
        state.AddKeyItem("crystal_earth");
        yield return ctx.Frames(2);
        // Read again, since the bar now holds four shines, and sorted left to right once more.
        shines = Shines();
        ctx.Check(shines.Count == 4 && shines.All(s => s.Count == 4 && s.Complete) && shines.Select(s => s.Order).SequenceEqual(new[] { 0, 1, 2, 3 }),
            "with all four held, four shines numbered 0-3 know the set is complete",
            string.Join(", ", shines.Select(s => string.Format("{0} {1}/{2}{3}", ShardOf(s), s.Order, s.Count, s.Complete ? " complete" : ""))));
        ctx.Check(shines.All(s => TooltipOf(s).Contains("Shards held: 4 of 4")), "the tooltips now count four", null);
        // 0.2 seconds after the complete-set moment for four shards, every shard should be on
        // sparkle frame 3.
        yield return SetClock(ctx, KeyItemShine.CompleteStart(4) + 0.2f);
        ctx.Check(shines.All(s => s.SparkleFrame == 3), "after the last glint every shard sparkles at once",
            string.Join(", ", shines.Select(s => s.SparkleFrame)));
        ctx.Check(shines.All(s => s.GlowAlpha > restGlow + 0.1f), "and every glow flares above its resting glow",
            string.Format("rest {0:0.00}; now {1}", restGlow, string.Join(", ", shines.Select(s => s.GlowAlpha.ToString("0.00")))));
        yield return ctx.Screenshot("all_four_sparkle");

        // A null clock lets the shine run on real time; the next frame lets it pick that up.
        KeyItemShine.HarnessClock = null;
        yield return null;
        var lastFrames = shines.Select(s => s.GlintFrame).ToArray();
        var starts = shines.Select(_ => new List<float>()).ToArray();
        // 4.5 seconds of unscaled time is one and a half rounds of 3, so each glint start falls
        // inside the window at least once.
        var until = Time.unscaledTime + 4.5f;
        while (Time.unscaledTime < until)
        {
            yield return null;
            // Phase within the round, for example 7.4 seconds gives 1.4; a start is recorded when
            // a shard's GlintFrame goes from below 0 to 0 or above.
            var phase = Mathf.Repeat(Time.unscaledTime, 3f);
            for (var index = 0; index < shines.Count; index++)
            {
                if (lastFrames[index] < 0 && shines[index].GlintFrame >= 0)
                    starts[index].Add(phase);
                lastFrames[index] = shines[index].GlintFrame;
            }
        }
        ctx.Check(starts.All(s => s.Count >= 1), "on real time every shard glints", string.Join(", ", starts.Select(s => s.Count)));
        // Every recorded start must lie within 0.1 seconds of that shard's GlintStart; sampling
        // once per frame can see a start up to a frame late.
        var inPlace = Enumerable.Range(0, shines.Count)
            .All(i => starts[i].All(t => Mathf.Abs(t - KeyItemShine.GlintStart(i)) < 0.1f));
        ctx.Check(inPlace, "each glint starts at its own place in the round, left to right",
            string.Join(" | ", starts.Select((s, i) => string.Format("{0}: {1}", i, string.Join(",", s.Select(t => t.ToString("0.00")))))));
    }

    static IEnumerator SetClock(HarnessContext ctx, float time)
    {
        // Pins KeyItemShine to a fixed time, then waits two frames so the shines redraw at that
        // moment.
        KeyItemShine.HarnessClock = time;
        yield return ctx.Frames(2);
    }

    internal static string StripTags(string text)
    {
        // Removes anything between angle brackets: "<color=red>Doom</color>" becomes "Doom". Null
        // gives "".
        return Regex.Replace(text ?? "", "<[^>]+>", "");
    }

    internal static List<string> LogLines(BattleLog.Kind kind)
    {
        // Log texts of one kind, tags stripped, in log order.
        return BattleLog.Entries.Where(e => e.Kind == kind).Select(e => StripTags(e.Text)).ToList();
    }

    /// The named unit's actions ("uses") and charges, tags stripped.
    internal static List<string> MovesOf(string name)
    {
        // The name plus a space must start the line, so "Almagest begins charging Almagest"
        // matches Almagest. && binds tighter than ||, so action lines need " uses " while every
        // charge line is kept.
        return BattleLog.Entries
            .Select(e => (Kind: e.Kind, Text: StripTags(e.Text)))
            .Where(e => e.Text.StartsWith(name + " ")
                && (e.Kind == BattleLog.Kind.Action && e.Text.Contains(" uses ") || e.Kind == BattleLog.Kind.Charge))
            .Select(e => e.Text)
            .ToList();
    }

    internal static List<KeyItemShine> Shines()
    {
        // FindObjectsOfType returns only active shines; they are sorted by world x, left to right.
        return UnityEngine.Object.FindObjectsOfType<KeyItemShine>().OrderBy(s => s.transform.position.x).ToList();
    }

    internal static string ShardOf(Component slot)
    {
        // The first child image whose sprite name starts with "crystal_" gives the shard id, or
        // null when there is none.
        return slot.GetComponentsInChildren<Image>()
            .Select(img => img.sprite)
            .FirstOrDefault(sp => sp != null && sp.name.StartsWith("crystal_"))?.name;
    }

    internal static string TooltipOf(Component slot)
    {
        // Reads the KeyItemBarSlot on the same object as the shine; a null tooltip gives "".
        return slot.GetComponent<KeyItemBarSlot>().TooltipText ?? "";
    }
}
