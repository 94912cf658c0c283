/*
 * Records an agent's run as JSON Lines across five files plus a plain-text transcript, and stamps
 * most rows with a run key built from the current expedition. The game loop calls RunStarted, then
 * Decision and either Choice or Command for each prompt, Lookahead for simulated trials, and Tick
 * repeatedly. Tick notices a newly started battle, snapshots party, bag, gold and relics into a
 * BattleStart, and subscribes OnResolved, which writes the outcome row by diffing against that
 * snapshot. Choice and Lookahead add counters to the same snapshot while it exists. A run is
 * closed by RunEnded or RunAbandonedIfLive, and a guard keeps a run to one closing row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The model's side of the run: every decision the agent faces — map route,
/// event, recruit, sigil, shop, reward — what it chose, and what was legal, written
/// as JSON Lines. Every battle also leaves an outcome row, and level-ups and
/// loot are attributed from a snapshot taken when the battle began.
/// </summary>
public sealed class AgentTrace : IDisposable
{
    /// <summary>
    /// Points at the most recently constructed tracer; Dispose clears it only when it still points
    /// here.
    /// </summary>
    public static AgentTrace Current { get; private set; }

    /// <summary>
    /// Each writer owns one output file, opened in the constructor and closed in Dispose; trace
    /// receives a copy of most rows, while the other files each hold one kind of row.
    /// </summary>
    private readonly StreamWriter battles, runs, picks, decisions, trace, transcript;

    /// <summary>
    /// Static, so the run number keeps counting up across tracer instances in the same process;
    /// RunStarted increments it before any row of the new run is written.
    /// </summary>
    private static int runIndex;
    /// <summary>
    /// runLive and runEndRecorded together keep a run from getting two closing rows: RecordRunEnd
    /// sets both, and RunStarted resets them.
    /// </summary>
    private bool runLive;
    private bool runEndRecorded;
    private float runStartedAt;
    private int runDecisions;
    private string lastNodeType;
    /// <summary>
    /// The controller whose battle is already tracked; Tick compares against it so each battle gets
    /// one snapshot and one subscription.
    /// </summary>
    private BattleController watched;
    /// <summary>
    /// Non-null only between a detected battle start and its resolution; Lookahead, Choice and
    /// RecordDecision use it to tell whether a fight is being tracked.
    /// </summary>
    private BattleStart battleStart;
    private int fightIndex;
    /// <summary>
    /// Counts battle and target decisions made while a controller exists; Tick resets it for each
    /// new fight, and it is reported as partyDecisions.
    /// </summary>
    private int battleDecisions;

    public AgentTrace(string outDir)
    {
        // Files are opened in append mode, so a new tracer pointed at an existing folder adds rows
        // after the earlier ones instead of replacing them.
        Directory.CreateDirectory(outDir);
        battles = Open(Path.Combine(outDir, "battles.jsonl"));
        runs = Open(Path.Combine(outDir, "runs.jsonl"));
        picks = Open(Path.Combine(outDir, "picks.jsonl"));
        decisions = Open(Path.Combine(outDir, "decisions.jsonl"));
        trace = Open(Path.Combine(outDir, "trace.jsonl"));
        transcript = Open(Path.Combine(outDir, "transcript.txt"));
        Current = this;
    }

    private static StreamWriter Open(string path)
    {
        // UTF-8 without a byte-order mark and a fixed newline keep each file in JSON Lines form;
        // AutoFlush pushes every row to disk as soon as it is written.
        return new StreamWriter(path, true, new System.Text.UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }

    private void Write(StreamWriter w, JObject o)
    {
        // Overwrites any time field the caller set, and Formatting.None keeps the whole object on
        // one line.
        o["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        w.WriteLine(o.ToString(Formatting.None));
    }

    private static JObject RunKey()
    {
        // Every field tolerates a missing expedition: seed becomes null and the numeric fields
        // fall back to 0.
        ExpeditionState exp = ExpeditionState.Instance;
        return new JObject
        {
            ["run"] = runIndex,
            ["seed"] = exp?.seed,
            ["ascension"] = exp?.AscensionLevel ?? 0,
            ["act"] = exp?.CurrentAct ?? 0,
            ["floor"] = exp?.currentFloorNumber ?? 0,
            ["rift"] = exp?.RiftStage ?? 0,
            ["version"] = AgentFingerprints.Content
        };
    }

    public void RunStarted()
    {
        // fightIndex starts again at 0, so fight numbers count within one run while the run number
        // keeps rising.
        runIndex++;
        fightIndex = 0;
        runLive = true;
        runEndRecorded = false;
        runStartedAt = Time.realtimeSinceStartup;
        runDecisions = 0;

        JObject rec = new JObject { ["type"] = "run_start" };
        Write(trace, rec);
        transcript.WriteLine($"\n######## NEW RUN ########\n");
    }

    /// <summary>
    /// A run that is live but never ended is recorded as abandoned.
    /// </summary>
    public void RunAbandonedIfLive()
    {
        // Only a live run that has not yet been closed gets an abandoned row; in every case the
        // run stops being live afterwards.
        if (runLive && !runEndRecorded)
        {
            // A map with no expedition is the title screen's background map, not a run
            // being left behind, and is never one to record.
            if (ExpeditionState.Instance?.currentSlayMap != null)
            {
                RecordRunEnd("abandoned");
            }
        }
        runLive = false;
    }

    public void RunEnded(bool won)
    {
        // A run already closed as won, lost or abandoned gets no second row.
        if (runEndRecorded) { return; }
        RecordRunEnd(won ? "won" : "lost");
    }

    /// <summary>
    /// Writes the run's closing row: result, progress, party and relics.
    /// </summary>
    private void RecordRunEnd(string result)
    {
        runEndRecorded = true;
        runLive = false;
        ExpeditionState exp = ExpeditionState.Instance;

        var rec = RunKey();
        rec["type"] = "run_end";
        rec["result"] = result;
        // A won run counts its current act as cleared. Otherwise the current act is still in
        // progress, so the count is one less, never below zero: losing in act 3 gives 2.
        rec["actsCleared"] = exp == null ? 0 : result == "won" ? exp.CurrentAct : Math.Max(0, exp.CurrentAct - 1);
        bool rift = exp != null && exp.RiftStage > 0;
        int risen = (int)rec["actsCleared"];
        rec["shards"] = exp == null ? 0 : Rift.ShardCount(exp);
        rec["trueEnding"] = result == "won" && rift;
        // Up to two milestones come from acts cleared, one from reaching the rift, and one more
        // from winning with it. Won in act 3 at rift stage 1: min(3,2)+1+1 = 4. Lost in act 2
        // without the rift: min(1,2) = 1.
        rec["milestones"] = Math.Min(risen, 2) + (rift ? 1 : 0) + (result == "won" && rift ? 1 : 0);
        rec["battlesWon"] = exp?.BattlesCompleted ?? 0;
        rec["gold"] = exp?.Gold ?? 0;
        rec["decisions"] = runDecisions;
        // Uses real time since RunStarted rather than scaled game time, rounded to whole seconds.
        rec["realSeconds"] = Mathf.Round(Time.realtimeSinceStartup - runStartedAt);
        // Each member's build description gets an alive flag, so the row shows who was still
        // standing when the run ended.
        rec["party"] = new JArray(AgentParty.Members.Select(m => { JObject j = AgentDescribe.Build(m); j["alive"] = m.isAlive; return j; }));
        rec["relics"] = new JArray(exp?.GetOwnedKeyItems().Select(k => k.id) ?? Enumerable.Empty<string>());

        Write(runs, rec);
        Write(trace, rec);
        transcript.WriteLine($"\n######## RUN {result.ToUpperInvariant()} ########\n");
    }

    /// <summary>Every decision the agent faces, whichever phase it is.</summary>
    public void Decision(AgentDecision d)
    {
        // runDecisions counts every prompt in the run; battleDecisions counts only those in a
        // battle or target phase while a controller exists.
        runDecisions++;
        if (BattleController.Instance != null && (d.Phase == "battle" || d.Phase == "target"))
        {
            battleDecisions++;
        }
        // This trace row records only the prompt's shape and option count; Choice later writes the
        // chosen option and full context through RecordDecision.
        var obj = RunKey();
        obj["type"] = "decision";
        obj["decision"] = d.Id;
        obj["phase"] = d.Phase;
        obj["options"] = d.Options.Count;
        Write(trace, obj);
        transcript.WriteLine(d.Text);
    }

    public void Lookahead(AgentDecision d, JObject result)
    {
        if (battleStart != null)
        {
            battleStart.Lookaheads++;
            // A missing trialCount or ms adds zero; ms is converted to seconds before it is
            // accumulated.
            battleStart.LookaheadTrials += (int?)result["trialCount"] ?? 0;
            battleStart.LookaheadSeconds += ((double?)result["ms"] ?? 0) / 1000d;
        }
        var obj = RunKey();
        obj["type"] = "lookahead";
        obj["decision"] = d?.Id;
        // The fight number is attached only while a battle is being tracked.
        if (battleStart != null)
        {
            obj["fight"] = battleStart.Fight;
        }
        obj["ok"] = result["ok"];
        if (result["error"] != null) obj["error"] = result["error"];
        obj["trials"] = result["trialCount"];
        obj["ms"] = result["ms"];
        obj["frames"] = result["frames"];
        obj["forkMs"] = result["forkMs"];
        obj["restoreMs"] = result["restoreMs"];
        JArray rs = result["results"] as JArray;
        if (rs != null)
        {
            // Each trial result is reduced to option, target and mean, and its other fields stay
            // out of the trace.
            obj["results"] = new JArray(rs.OfType<JObject>().Select(r => new JObject
            {
                ["option"] = r["option"],
                ["target"] = r["target"],
                ["mean"] = r["mean"]
            }));
        }
        Write(trace, obj);
    }

    /// <summary>The model picked: record what was offered and why.</summary>
    public void Choice(AgentDecision d, AgentOption option, JObject args)
    {
        // A map choice remembers the node type, so the next detected battle can record which kind
        // of node led to it.
        if (d.Phase == "map")
        {
            lastNodeType = (string)option.Data?["type"];
        }
        var obj = new JObject { ["type"] = "choice", ["decision"] = d.Id, ["phase"] = d.Phase, ["option"] = option.Id, ["label"] = option.Label };
        // Estimates are stripped from the option data before it is traced.
        if (option.Data != null) { obj["data"] = StripEstimates(option.Data); }
        if (args != null && args.Count > 0) { obj["args"] = args; }
        Write(trace, obj);
        transcript.WriteLine($">>> chose [{option.Id}] {option.Label}\n");

        // Tally each actor's actions for the battle row.
        if (d.Phase == "battle" && battleStart != null && option.Data != null)
        {
            // An option that carries an item is tallied as item:<id>, otherwise under its action
            // name; options with no actor, or with neither field, are not tallied.
            var who = (string)option.Data["actor"]; var what = option.Data["item"] != null ? "item:" + (string)option.Data["item"] : (string)option.Data["action"];
            if (who != null && what != null)
            {
                if (!battleStart.Actions.TryGetValue(who, out var acts)) { battleStart.Actions[who] = acts = new Dictionary<string, int>(); }
                // Counts per actor per action: an actor that chooses attack twice and item:potion
                // once ends with {attack:2, item:potion:1}.
                acts[what] = acts.TryGetValue(what, out var n) ? n + 1 : 1;
            }
        }
        RecordPick(d, option, args);
        // Disabled options are left out of the offered set, so the decisions row lists only what
        // could actually be chosen.
        RecordDecision(d, option.Key, option.Label, d.Options.Where(o => !o.Disabled).Select(o => o.Key), args);
    }

    /// <summary>
    /// One row per decision, with the source and the full offered set.
    /// </summary>
    private void RecordDecision(AgentDecision d, string chosen, string label, IEnumerable<string> offered, JObject args)
    {
        var obj = RunKey();
        obj["type"] = "decision";
        obj["decision"] = d?.Id;
        obj["phase"] = d?.Phase;
        // Outside a fight the source is the event named in the decision state; inside a tracked
        // fight still in progress, the battle's formation replaces it.
        if (d?.State?["event"] != null) { obj["source"] = d.State["event"]; }
        if (d?.State?["pick"] is JObject who) { obj["member"] = who; }
        // A decision counts as in a fight only when a snapshot exists and the current controller
        // reports a battle in progress; this flag also decides whether Context adds battle fields.
        bool inFight = battleStart != null && BattleController.Instance != null && BattleController.Instance.battleInProgress;
        if (inFight)
        {
            obj["fight"] = battleStart.Fight;
            obj["source"] = battleStart.Formation;
        }
        // Null keys are dropped and repeats collapsed, so two options with the same key appear
        // once.
        if (offered != null) { obj["offered"] = new JArray(offered.Where(k => k != null).Distinct()); }
        obj["chosen"] = chosen;
        obj["label"] = label;
        // Only the why and how arguments are kept here; picks.jsonl and the trace carry the full
        // arguments.
        if (args?["why"] != null) { obj["why"] = args["why"]; }
        if (args?["how"] != null) { obj["how"] = args["how"]; }
        obj["context"] = Context(inFight);
        Write(decisions, obj);
    }

    /// <summary>What the agent knew when it chose: enough to read a pick without replaying the run.</summary>
    private static JObject Context(bool inFight)
    {
        ExpeditionState exp = ExpeditionState.Instance;
        JObject c = new JObject();
        if (exp == null)
        {
            // Without an expedition the context is an empty object rather than null.
            return c;
        }

        c["gold"] = exp.Gold;
        c["relics"] = exp.GetOwnedKeyItems().Count();
        // hp/mp as fractions so the row stays comparable across levels.
        c["party"] = new JArray(exp.FieldedMembers().Select(m =>
        {
            float hp = m.GetCachedFinalStat("maxhp"), mp = m.GetCachedFinalStat("maxmp");
            // Fractions of the cached max stats, rounded to two places: 45 HP of 60 gives 0.75,
            // and a max of zero gives 0 instead of dividing.
            return new JObject { ["name"] = m.Name, ["job"] = m.currentJob?.jobId, ["level"] = m.Level, ["hp"] = hp > 0 ? Math.Round(m.CurrHP / hp, 2) : 0, ["mp"] = mp > 0 ? Math.Round(m.CurrMP / mp, 2) : 0 };
        }));

        BattleController b = inFight ? BattleController.Instance : null;
        if (b != null)
        {
            c["clock"] = Math.Round(b.BattleClock, 1);
            // Actor details appear only when the acting unit is a player unit.
            if (b.currentUnit is BattlePlayer actor)
            {
                c["actor"] = new JObject { ["name"] = actor.UnitName, ["job"] = actor.partyMember?.currentJob?.jobId, ["hp"] = actor.MaxHP > 0 ? Math.Round(actor.CurrHP / actor.MaxHP, 2) : 0, ["mp"] = actor.MaxMP > 0 ? Math.Round(actor.CurrMP / actor.MaxMP, 2) : 0 };
            }
            List<BattleEnemy> foes = b.enemyUnits.Where(AgentBattleView.Living).ToList();
            c["foes"] = foes.Count;
            float foeMax = foes.Sum(e => e.MaxHP);
            // Living foes' combined HP as a fraction of their combined max: foes at 30/100 and
            // 20/50 give 50/150, which rounds to 0.33.
            c["foesHp"] = foeMax > 0 ? Math.Round(foes.Sum(e => e.CurrHP) / foeMax, 2) : 0;
            c["allies"] = b.playerUnits.Count(AgentBattleView.Living);
        }
        return c;
    }

    private static JToken StripEstimates(JObject data)
    {
        if (data["estimates"] == null)
        {
            return data;
        }
        // The data is copied before estimates are removed, so the option itself keeps them; data
        // without estimates is returned as is.
        JObject copy = (JObject)data.DeepClone();
        copy.Remove("estimates");
        return copy;
    }

    /// <summary>The item or sigil a pick asked for, whatever action the option uses to ask for it.</summary>
    private static string PickKey(AgentDecision d, AgentOption o)
    {
        JObject data = o.Data;
        if (data == null) { return null; }
        // A sigil takes precedence over items, only the first listed item is used, and a job is
        // read only in the recruit phase.
        if (data["sigil"] != null) { return (string)data["sigil"]; }
        JArray items = data["items"] as JArray;
        if (items != null && items.Count > 0) { return (string)items[0]; }
        if (d.Phase == "recruit") { return (string)data["job"]; }
        return null;
    }

    // ---- PICKS -------------------------------------------------------------
    // Every item, sigil, recruit and event choice the agent made, with the whole
    // offered set and the member it was asked about.
    private void RecordPick(AgentDecision d, AgentOption chosen, JObject args)
    {
        string kind = null;
        if (d.Phase == "sigil_pick") { kind = "sigil"; }
        else if (d.Phase == "recruit") { kind = "recruit"; }
        else if (d.Phase == "event")
        {
            // An event whose options grant sigils is filed as a sigil pick and one granting items
            // as an item pick; any other event is keyed by option labels.
            if (d.Options.Any(o => o.Data?["sigil"] != null)) { kind = "sigil"; }
            else if (d.Options.Any(o => o.Data?["items"] != null)) { kind = "item"; }
            else { kind = "event"; }
        }
        if (kind == null) { return; }

        string Key(AgentOption o)
        {
            if (kind == "event") { return o.Label; }
            // Options that name no item, sigil or job fall back to their label in parentheses, so
            // they still appear in the offered list and as the choice.
            return PickKey(d, o) ?? "(" + o.Label + ")";
        }

        var obj = RunKey();
        obj["type"] = "pick";
        obj["kind"] = kind;
        obj["phase"] = d.Phase;
        // Events take their source from the event name in the decision state; other phases use the
        // phase name itself.
        obj["source"] = d.Phase == "event" ? (string)d.State?["event"] : d.Phase;
        if (d.State?["pick"] is JObject who) { obj["member"] = who; }
        obj["offered"] = new JArray(d.Options.Where(o => !o.Disabled).Select(Key));
        obj["chosen"] = Key(chosen);
        if (args != null && args.Count > 0) { obj["args"] = args; }
        Write(picks, obj);
    }

    /// <summary>
    /// Off-menu commands the model sent, recorded by name and arguments.
    /// </summary>
    public void Command(AgentDecision d, string name, JObject args)
    {
        const string why = "why";
        string Arg(string k) { return (string)args?[k]; }
        // The key folds the command and its main arguments into one string: equip of item x with
        // no slot becomes equip:x@auto, and a sigil command with no on argument ends in :toggle.
        string key = name == "equip" ? "equip:" + Arg("item") + "@" + (Arg("slot") ?? "auto")
            : name == "unequip" ? "unequip:" + Arg("slot")
            : name == "use" ? "use:" + Arg("item")
            : name == "sigil" ? "sigil:" + (Arg("name") ?? Arg("sigil")) + ":" + (Arg("on") ?? "toggle")
            : name == "spend" ? "spend:" + Arg("stat")
            : name == "swap" ? "swap"
            : name == "row" ? "row" : null;
        // Unrecognised command names give no key and so no decisions row, but they still reach the
        // trace and transcript below.
        if (key != null)
        {
            // A synthetic decision with phase command keeps the id and state. Its label is the
            // name plus compact arguments, it has no offered set, and only why is forwarded.
            RecordDecision(new AgentDecision { Id = d?.Id ?? 0, Phase = "command", State = d?.State }, key, name + " " + args?.ToString(Formatting.None), null, args?[why] == null ? null : new JObject { [why] = args[why] });
        }
        Write(trace, new JObject { ["type"] = "command", ["decision"] = d?.Id, ["name"] = name, ["args"] = args });
        transcript.WriteLine($">>> command {name} {args?.ToString(Formatting.None)}\n");
    }

    // ---- BATTLES -----------------------------------------------------------
    // When a battle begins, the party, bag and gold are snapshotted so the
    // outcome row can attribute loot and level-ups once it resolves.
    public void Tick()
    {
        BattleController b = BattleController.Instance;
        // Proceeds only the first time a given controller is seen with a battle in progress; later
        // ticks in the same battle, and ticks with no battle, do nothing.
        if (b == null || b == watched || !b.battleInProgress)
        {
            return;
        }
        watched = b;

        battleDecisions = 0;
        fightIndex++;
        ExpeditionState exp = ExpeditionState.Instance;
        battleStart = new BattleStart
        {
            Fight = fightIndex,
            Formation = exp?.currentFormation,
            NodeType = lastNodeType,
            Act = exp?.CurrentAct ?? 0,
            Floor = exp?.currentFloorNumber ?? 0,
            Gold = exp?.Gold ?? 0,
            RealTime = Time.realtimeSinceStartup
        };
        if (exp != null)
        {
            foreach (InventorySlot s in exp.Inventory.GetAll())
            {
                // Item counts at battle start, so OnResolved can report what was gained.
                battleStart.Bag[s.itemId] = s.count;
            }
            foreach (PartyMember m in exp.FieldedMembers())
            {
                // Current HP, MP, level and job level for each fielded member, which OnResolved
                // reads back by name.
                battleStart.Party.Add((m.Name, m.CurrHP, m.CurrMP, m.Level, m.currentJob?.jobLevel ?? 0));
                battleStart.Builds.Add(AgentDescribe.Build(m));
            }
            battleStart.Relics = new JArray(exp.GetOwnedKeyItems().Select(k => k.id));
        }
        // The handler captures this controller, so the outcome reads the clock and units of the
        // battle that was fought even if Instance changes before it fires.
        BattleController captured = b;
        b.OnBattleResolved += victory => OnResolved(captured, victory);
    }

    private void OnResolved(BattleController bc, bool victory)
    {
        // With no snapshot there is nothing to compare against, so no row is written; since
        // battleStart is cleared at the end, a second resolution of the same fight also writes
        // nothing.
        BattleStart start = battleStart;
        if (start == null)
        {
            return;
        }
        ExpeditionState exp = ExpeditionState.Instance;

        var obj = RunKey();
        obj["type"] = "battle";
        obj["fight"] = start.Fight;
        obj["formation"] = start.Formation;
        obj["formationName"] = GameDatabase.Instance.GetFormation(start.Formation)?.Json?.displayName;
        obj["node"] = start.NodeType;
        obj["result"] = victory ? "won" : "lost";
        obj["clock"] = bc.BattleClock;
        obj["partyDecisions"] = battleDecisions;
        obj["realSeconds"] = Math.Round(Time.realtimeSinceStartup - start.RealTime, 2);
        // Enemy ids are deduplicated, so three of one enemy appear once.
        obj["enemies"] = new JArray(bc.enemyUnits.Select(e => e.enemyMember?.EnemyID).Where(id => id != null).Distinct());

        JArray party = new JArray();
        List<string> summary = new List<string>();
        foreach ((string name, float hpBefore, float mpBefore, int lvBefore, int jobBefore) in start.Party)
        {
            // Members are matched to battle units by name; a member with no unit reports zero HP,
            // MP and max HP and is not marked as fallen.
            BattlePlayer now = bc.playerUnits.FirstOrDefault(p => p.UnitName == name);
            float hpAfter = now?.CurrHP ?? 0, max = now?.MaxHP ?? 0, mpAfter = now?.CurrMP ?? 0;
            party.Add(new JObject { ["name"] = name, ["hpBefore"] = hpBefore, ["hpAfter"] = hpAfter, ["maxHp"] = max, ["mpBefore"] = mpBefore, ["mpAfter"] = mpAfter, ["fell"] = now != null && now.HasDied });
            summary.Add($"{name} HP {AgentDescribe.N(hpBefore)}->{AgentDescribe.N(hpAfter)} MP {AgentDescribe.N(mpBefore)}->{AgentDescribe.N(mpAfter)}{(now != null && now.HasDied ? " (fell)" : "")}");
        }
        obj["party"] = party;

        // Gold difference since the battle began; it is negative if gold was spent during the
        // fight.
        int gold = (exp?.Gold ?? 0) - start.Gold;
        List<string> loot = new List<string>();
        if (exp != null)
        {
            foreach (InventorySlot s in exp.Inventory.GetAll())
            {
                // Items absent at battle start count as zero before. Two of an item before and
                // five after gives its name with x3; a gain of one omits the count; items whose
                // count went down are not listed.
                start.Bag.TryGetValue(s.itemId, out int before);
                if (s.count > before)
                {
                    loot.Add(s.count - before > 1 ? $"{AgentDescribe.ItemName(s.itemId)} x{s.count - before}" : AgentDescribe.ItemName(s.itemId));
                }
            }
        }
        obj["gold"] = gold;
        obj["loot"] = new JArray(loot);

        List<string> ups = new List<string>();
        foreach ((string name, float _, float __, int lvBefore, int jobBefore) in start.Party)
        {
            // Level-ups are read from the party members rather than from battle units; a member no
            // longer found by name is skipped.
            PartyMember m = AgentParty.Members.FirstOrDefault(x => x.Name == name);
            if (m == null)
            {
                continue;
            }
            if (m.Level > lvBefore)
            {
                ups.Add($"{m.Name} Lv{lvBefore}->{m.Level}");
            }
            int jl = m.currentJob?.jobLevel ?? 0;
            if (jl > jobBefore)
            {
                ups.Add($"{m.Name} JL{jobBefore}->{jl}");
            }
        }
        obj["levelUps"] = new JArray(ups);
        obj["builds"] = start.Builds;
        obj["relics"] = start.Relics;
        // Serialises the per-actor tallies as nested objects, such as {actorA:{attack:2}}.
        obj["actions"] = JObject.FromObject(start.Actions);
        // Lookahead totals are added only when the fight had at least one lookahead.
        if (start.Lookaheads > 0)
        {
            obj["lookaheads"] = start.Lookaheads;
            obj["lookaheadTrials"] = start.LookaheadTrials;
            obj["lookaheadSeconds"] = Math.Round(start.LookaheadSeconds, 2);
        }

        Write(battles, obj);
        Write(trace, obj);
        AgentLog.Note($"{(victory ? "VICTORY" : "DEFEAT")} in {AgentDescribe.N(bc.BattleClock)}s. {string.Join("; ", summary)}");
        // Rewards are noted only for a win, although the row records gold and loot either way.
        if (victory)
        {
            AgentLog.Note($"Rewards: {gold} gold" + (loot.Count > 0 ? ", " + string.Join(", ", loot) : "") + (ups.Count > 0 ? ". " + string.Join(", ", ups) : ""));
        }
        // Clearing the snapshot ends battle attribution for Choice, Lookahead and RecordDecision
        // until Tick sees the next battle.
        battleStart = null;
    }

    public void Dispose()
    {
        battles.Dispose();
        runs.Dispose();
        picks.Dispose();
        decisions.Dispose();
        trace.Dispose();
        transcript.Dispose();
        // Clears Current only if no newer tracer has taken its place.
        if (Current == this)
        {
            Current = null;
        }
    }

    /// <summary>
    /// Everything known at a battle's start, plus counters filled in while it runs; Tick creates
    /// one instance for each detected fight.
    /// </summary>
    private sealed class BattleStart
    {
        public int Fight;
        public string Formation;
        public string NodeType;
        public int Act;
        public int Floor;
        public int Gold;
        public float RealTime;
        public Dictionary<string, int> Bag = new Dictionary<string, int>();
        public List<(string name, float hp, float mp, int lv, int job)> Party = new List<(string name, float hp, float mp, int lv, int job)>();
        public JArray Builds = new JArray();
        public JArray Relics = new JArray();
        /// <summary>
        /// For each actor, a count of each action or item chosen during the fight.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> Actions = new Dictionary<string, Dictionary<string, int>>();
        public int Lookaheads;
        public int LookaheadTrials;
        public double LookaheadSeconds;
    }
}
