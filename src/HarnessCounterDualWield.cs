using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

// Checks counters together with the dual wield passive. A defender counters with a main swing,
// and its off hand swing should follow soon after.
//
// Four party members with Counter and Dual Wield defend against enemies with the DEF command.
// The check measures when each counter fires, when its main hit lands, when the offhand action
// is queued, and when the offhand hit lands. All of these times come from the moments the
// combat log entries first appeared.
public static class HarnessCounterDualWield
{
    const string Seed = "harness-seed-1";
    const string Formation = "four_soldiers_two_bulldogs";
    // How many counters the check wants to classify before ending.
    const int CountersWanted = 3;
    // A swing should finish well inside this window; the gap from the main hit to the offhand
    // action should be well under it too.
    const float MaxSeconds = 2f;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
        {
            yield break;
        }

        // Instant enemy turns keep the time between counters short. Swing durations are measured
        // from log timestamps, so they are unaffected by this setting.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        foreach (PartyMember member in state.party.PartyMembers)
        {
            member.LearnPassive("counter");
            member.LearnPassive("dual_wield");
            // Keep the soldiers standing through a few counters.
            member.SetBaseStat("heart", 20f);
            // Refills HP after the stat change, because a higher heart stat can raise max HP above
            // the current value.
            member.CurrHP = member.GetFinalStat("maxhp");
        }

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed)
        {
            yield break;
        }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }

        BattleController battle = BattleController.Instance;
        foreach (BattleEnemy enemy in battle.enemyUnits.Where(e => e.IsAlive()))
        {
            // The large flat max HP keeps enemies alive. The battle would otherwise end before
            // enough counters are logged.
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;
        }

        // The time (Time.time) at which each occurrence of a log entry was first seen.
        var firstSeen = new Dictionary<string, List<float>>();
        bool watching = true;
        IEnumerator Watch()
        {
            var counts = new Dictionary<string, int>();
            while (watching)
            {
                counts.Clear();
                foreach (BattleLog.Entry entry in BattleLog.Entries)
                {
                    // Entries with an equal key are counted, not deduplicated, so two identical
                    // entries get two separate first-seen times. The list for a key only ever
                    // grows, so a time once recorded is never overwritten by a later poll.
                    counts[Key(entry)] = counts.TryGetValue(Key(entry), out int seen) ? seen + 1 : 1;
                }
                foreach (KeyValuePair<string, int> count in counts)
                {
                    if (!firstSeen.TryGetValue(count.Key, out List<float> ticks))
                    {
                        firstSeen[count.Key] = ticks = new List<float>();
                    }
                    while (ticks.Count < count.Value)
                    {
                        // Every occurrence that appears between two polls gets the same frame
                        // time. That means timings are only as fine as one frame.
                        ticks.Add(Time.time);
                    }
                }
                yield return null;
            }
        }
        battle.StartCoroutine(Watch());

        // Rich text tags are stripped from the names so they match the plain text that Classify
        // and Use compare against.
        List<string> partyNames = battle.playerUnits.Select(p => Plain(BattleLog.Name(p))).ToList();

        // Defend on every player turn until enough counters are classified, the battle ends or
        // time runs out.
        float seriesDeadline = Time.realtimeSinceStartup + 180f;
        // Classify rescans the whole log on every frame. Its cost therefore grows with log length,
        // which the 180 second real-time deadline keeps bounded.
        while (Classify().Count < CountersWanted && !HarnessFlows.BattleOver()
            && Time.realtimeSinceStartup <= seriesDeadline)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.3f);
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
                if (!ctx.Passed)
                {
                    break;
                }
                // The turn counts as taken once it leaves the player, or once a target prompt
                // opens. That prompt is confirmed just below.
                yield return ctx.WaitUntil(His, 5f, "DEF takes the turn", true);
                if (battle.IsTargetSelecting)
                {
                    yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
                }
            }
            else
            {
                yield return null;
            }
        }
        // Runs after the loop so that the last counter's offhand swing and hit have time to appear
        // and be seen by the watcher before it stops.
        yield return ctx.Wait(6f);
        watching = false;
        List<Counter> counters = Classify();

        string Key(BattleLog.Entry entry)
        {
            // The key includes the log time, kind, depth and text, so two repeats of the same
            // message at different battle times count as different entries.
            return string.Format("{0}|{1}|{2}|{3}", entry.Time, entry.Kind, entry.Depth, entry.Text);
        }

        // Log text without its rich text tags.
        string Plain(string text)
        {
            return Regex.Replace(text, "<.*?>", string.Empty);
        }

        // The first damage or miss entry by the member after the given entry, or -1.
        int Use(int use, string member)
        {
            IReadOnlyList<BattleLog.Entry> log = BattleLog.Entries;
            // Scans forward from the entry after the action, so the hit found is the member's next
            // one rather than an earlier hit.
            for (int k = use + 1; k < log.Count; k++)
            {
                BattleLog.Entry entry = log[k];
                if ((entry.Kind == BattleLog.Kind.Damage || entry.Kind == BattleLog.Kind.Miss)
                    && Plain(entry.Text).StartsWith(member + " "))
                {
                    return k;
                }
            }
            return -1;
        }

        // When the log entry at the given index was first seen, or -1 if it wasn't.
        float Tick(int i)
        {
            IReadOnlyList<BattleLog.Entry> log = BattleLog.Entries;
            string key = Key(log[i]);
            int occurrence = 0;
            for (int k = 0; k < i; k++)
            {
                if (Key(log[k]) == key)
                {
                    occurrence++;
                }
            }
            // The nth entry with a given key in the log is matched to the nth recorded time for
            // that key. This stays correct as long as the log only grows at the end and older
            // entries are never removed.
            return firstSeen.TryGetValue(key, out List<float> ticks) && occurrence < ticks.Count
                ? ticks[occurrence] : -1f;
        }

        // Each counter: a party member's Attack marked "(proc)", the same member's next Offhand
        // Attack, and the hits that follow each.
        List<Counter> Classify()
        {
            var found = new List<Counter>();
            IReadOnlyList<BattleLog.Entry> log = BattleLog.Entries;
            for (int i = 0; i < log.Count; i++)
            {
                if (log[i].Kind != BattleLog.Kind.Action)
                {
                    continue;
                }
                string text = Plain(log[i].Text);
                // Only names that start with "uses Attack" qualify. "Offhand Attack" fails this
                // prefix, so an offhand swing is never mistaken for a counter.
                string member = partyNames.FirstOrDefault(n => text.StartsWith(n + " uses Attack"));
                if (member == null || !text.EndsWith("(proc)"))
                {
                    continue;
                }
                int offhandAt = -1;
                for (int k = i + 1; k < log.Count; k++)
                {
                    if (log[k].Kind == BattleLog.Kind.Action
                        && Plain(log[k].Text).StartsWith(member + " uses Offhand Attack"))
                    {
                        offhandAt = k;
                        break;
                    }
                }
                if (offhandAt < 0)
                {
                    continue;
                }
                int hitAt = Use(i, member);
                int offhandHitAt = Use(offhandAt, member);
                // The main hit has to land before the offhand action is logged. Otherwise the hit
                // found would belong to the offhand swing and the main swing time would include
                // it.
                if (hitAt < 0 || hitAt > offhandAt || offhandHitAt < 0)
                {
                    continue;
                }
                float counterUse = Tick(i);
                float mainHit = Tick(hitAt);
                float counterQueued = Tick(offhandAt);
                float offhandHit = Tick(offhandHitAt);
                // A -1 from Tick means the entry was logged before the watcher's first poll. Such
                // a counter is skipped so that it cannot produce a negative or inflated duration.
                if (counterUse < 0 || mainHit < 0 || counterQueued < 0 || offhandHit < 0)
                {
                    continue;
                }
                found.Add(new Counter(member, mainHit - counterUse, counterQueued - mainHit,
                    offhandHit - counterQueued));
            }
            return found;
        }

        // The DEF command has taken the turn, or a target is being chosen.
        bool His()
        {
            return !HarnessFlows.IsPlayerTurn() || battle.IsTargetSelecting;
        }

        ctx.Log("combat log:\n" + string.Join("\n", BattleLog.Entries.Select((entry, i) =>
            string.Format("{0,8:0.00}s {1,6} {2,-9} {3}{4}",
                Tick(i), BattleLog.Seconds(entry.Time), entry.Kind, new string(' ', 2 * entry.Depth), Plain(entry.Text)))));
        ctx.Log(string.Join("\n", counters.Select(c =>
            string.Format("{0}: main swing {1:0.00}s, main hit to offhand {2:0.00}s, offhand swing {3:0.00}s",
                c.Member, c.MainSwing, c.Gap, c.OffhandSwing))));
        ctx.Check(counters.Count >= CountersWanted,
            string.Format("at least {0} counters with their offhand swing", CountersWanted),
            counters.Count.ToString());
        ctx.Check(counters.All(c => c.MainSwing < MaxSeconds), "every counter's main swing is quick",
            string.Join(", ", counters.Select(c => string.Format("{0:0.00}s", c.MainSwing))));
        ctx.Check(counters.All(c => c.Gap < MaxSeconds), "every offhand starts soon after its counter's hit",
            string.Join(", ", counters.Select(c => string.Format("{0:0.00}s", c.Gap))));
        ctx.Check(counters.All(c => c.OffhandSwing < MaxSeconds), "every counter's offhand swing is quick",
            string.Join(", ", counters.Select(c => string.Format("{0:0.00}s", c.OffhandSwing))));
        // Allows the offhand swing to be up to half a second longer than the main swing, and any
        // amount shorter. For example, a 0.8s main swing passes with an offhand swing under 1.3s.
        ctx.Check(counters.All(c => c.OffhandSwing < c.MainSwing + 0.5f),
            "the offhand swing takes about as long as the main one",
            string.Join(", ", counters.Select(c => string.Format("{0:0.00}s / {1:0.00}s", c.MainSwing, c.OffhandSwing))));
        yield return ctx.Screenshot("after_counters");
    }

    // One classified counter: the main swing's length, the gap from the main hit to the counter's
    // offhand action, and the offhand swing's length.
    readonly struct Counter
    {
        public readonly string Member;
        public readonly float MainSwing;
        public readonly float Gap;
        public readonly float OffhandSwing;

        public Counter(string member, float mainSwing, float gap, float offhandSwing)
        {
            Member = member;
            MainSwing = mainSwing;
            Gap = gap;
            OffhandSwing = offhandSwing;
        }
    }
}
