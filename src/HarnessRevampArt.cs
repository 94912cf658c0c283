/*
 * Checks the revamped enemy art in the running game and leaves screenshots behind. Each public
 * entry hands Run a list of formations, and for the Babel ones an extra per-fight check. Run
 * starts a seeded run, gives it a simulated party and loads every revamp clip set from disk; only
 * foes whose clips all load are checked. In each fight it checks the idle frames, then raises an
 * action and a hit and checks the attack and flinch frames. It runs the extra check and wins the
 * fight before entering the next one. A failed step stops the whole coroutine, and drift is turned
 * back on in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

// The revamp art against the running game: fight to fight, watch the frames
// change, and leave screenshots behind.
public static class HarnessRevampArt
{
    /// <summary>
    /// The same seed on every harness run, so each run starts from the same state.
    /// </summary>
    private const string Seed = "harness-seed-1";

    /// <summary>
    /// CheckClips scans this folder; each subfolder's name is taken as a lowercase enemy id.
    /// </summary>
    private static string RevampDir => Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Enemies", "Revamp");

    // The Act 1 fights.
    private static readonly string[] Act1 = new[]
    {
        "six_goblins", "one_soldier", "soldier_butterfly_bunny", "shaman_goblin_bats",
        "four_soldiers_two_bulldogs", "porcupines_bunny", "bear_with_flying_kitty",
        "porcupine_two_flying_kitties", "storm_eagle", "sting_chameleon", "flame_mammoth", "zu",
    };

    /// <summary>
    /// Fights the list in order, winning each fight except the last before entering the next.
    /// </summary>
    public static IEnumerator Fights(HarnessContext ctx) => Run(ctx, Act1);

    /// <summary>
    /// A single formation, so the win steps in Run are never reached.
    /// </summary>
    public static IEnumerator Cherub(HarnessContext ctx) => Run(ctx, new[] { "shredder" });

    public static IEnumerator Serpent(HarnessContext ctx) => Run(ctx, new[] { "olgoi" });

    /// <summary>
    /// The eleven Babel encounters, with BabelChecks run after the animation checks in each fight.
    /// </summary>
    public static IEnumerator Babel(HarnessContext ctx) => Run(ctx, BabelPools, BabelChecks);

    public static IEnumerator BabelSisters(HarnessContext ctx) => Run(ctx, new[] { "firebird", "wyvern", "magus_sisters" }, BabelChecks);

    public static IEnumerator BabelPrototype(HarnessContext ctx) => Run(ctx, new[] { "sandstalker_matriarch", "dread_knight" }, BabelChecks);

    /// <summary>
    /// The extra coroutine gets the context and the formation name once the animation checks are
    /// done; null leaves it out.
    /// </summary>
    private static IEnumerator Run(HarnessContext ctx, string[] formations, Func<HarnessContext, string, IEnumerator> extra = null)
    {
        // Settle drift would plant the fighter in a pose between frames,
        // making the screenshots hard to compare; the sway stays on.
        Hd2dBattleLook.DriftEnabled = false;
        // The screen effects (invert, greyscale, tint) would read as sprite
        // changes; the panel is about the attack only.
        ExperimentalArt.SetEnabled(false);
        // The yield breaks below still pass through the finally, so drift comes back on when a
        // step fails.
        try
        {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed)
            yield break;
        // Set only after StartNewRun has passed.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        // Replaces the new run's party before the first fight is entered.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

        // The lowercase ids of foes whose four clips all loaded; foes outside this set are ignored
        // in every fight.
        var animated = CheckClips(ctx);

        for (int i = 0; i < formations.Length; i++)
        {
            var formation = formations[i];
            yield return HarnessFlows.EnterFormation(ctx, formation);
            if (!ctx.Passed)
                yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed)
                yield break;

            // Living foes with full clip sets, sorted left to right by x, so the first is the
            // leftmost and the last is the rightmost.
            var actors = Object.FindObjectsByType<BattleEnemyActor>(FindObjectsSortMode.None)
                .Where(a => a.unit is BattleEnemy e && e.IsAlive() && animated.Contains(Id(a)))
                .OrderBy(a => a.transform.position.x).ToList();
            // On failure the detail lists every actor's id, and continue moves to the next
            // formation without the win steps below.
            if (!ctx.Check(actors.Count > 0, formation + ": has animated foes",
                    string.Join(", ", Object.FindObjectsByType<BattleEnemyActor>(FindObjectsSortMode.None).Select(Id))))
                continue;

            // At rest every foe shows its own idle.
            var rest = actors.Where(a => !Showing(a, "idle")).Select(a => Id(a) + " shows " + SpriteName(a)).ToList();
            // On a pass the detail is the foes' ids; on a failure it is each failing foe's id with
            // the sprite it shows.
            ctx.Check(rest.Count == 0, formation + ": every foe idles on its frames",
                rest.Count == 0 ? string.Join(", ", actors.Select(Id)) : string.Join("; ", rest));

            // A short pause before the rest screenshot.
            yield return ctx.Wait(0.3f);
            yield return ctx.Screenshot("fight_" + formation);

            // Act it out: the first has the turn, the last is hit. Raised at
            // the stage like the orchestrator raises them, so a fake back in the
            // executor (or anywhere else) cannot stand in for the game.
            var actor = actors[0];
            // With one foe there is no hit and no flinch check. With foes at x -2, 0 and 3, the
            // foe at -2 acts and the foe at 3 is hit.
            var hit = actors.Count > 1 ? actors[actors.Count - 1] : null;
            // No yield comes between raising these events and the checks below, so the sprites
            // must switch while the events are handled.
            BattleStage.RaiseActionBegan(actor.unit);
            // The hit is 10 physical damage, with the last argument false.
            if (hit != null)
                BattleStage.RaiseUnitHit(hit.unit, 10, BattleController.HitType.PHYSICAL, false);

            // Either attack clip counts as acting.
            ctx.Check(Showing(actor, "attack") || Showing(actor, "alt_attack"),
                formation + ": " + Id(actor) + " plays an attack clip when it acts", SpriteName(actor));
            if (hit != null)
                ctx.Check(Showing(hit, "flinch"), formation + ": " + Id(hit) + " flinches when hit", SpriteName(hit));
            // The screenshot lands 0.12 seconds into the clips.
            yield return ctx.Wait(0.12f);
            yield return ctx.Screenshot("attack_" + formation);

            // After 1.6 seconds the clips should have run out; the acting foe and the hit foe must
            // both be back on an idle frame.
            yield return ctx.Wait(1.6f);
            ctx.Check(Showing(actor, "idle") && (hit == null || Showing(hit, "idle")),
                formation + ": back to the idle after", SpriteName(actor) + (hit != null ? ", " + SpriteName(hit) : ""));

            // Runs in the same fight, after the animation checks and before the fight is won.
            if (extra != null)
            {
                yield return extra(ctx, formation);
                if (!ctx.Passed)
                    yield break;
            }

            // The last fight is left unfinished.
            if (i != formations.Length - 1)
            {
                yield return HarnessAscension.WinFight(ctx);
                if (!ctx.Passed)
                    yield break;
                yield return HarnessAscension.FinishVictory(ctx);
                if (!ctx.Passed)
                    yield break;
            }
        }
        }
        finally
        {
            Hd2dBattleLook.DriftEnabled = true;
        }
    }

    /// <summary>
    /// Casts the unit and reads the id with no null checks; EnemyId below returns "" instead.
    /// </summary>
    private static string Id(BattleEnemyActor a) => ((BattleEnemy)a.unit).enemyMember.EnemyID.ToLowerInvariant();

    /// <summary>
    /// An empty id matches no Babel name and no formation case.
    /// </summary>
    private static string EnemyId(BattleEnemy e) => e.enemyMember?.EnemyID?.ToLowerInvariant() ?? "";

    /// <summary>
    /// "nothing" fails every Showing check and appears as is in the failure details.
    /// </summary>
    private static string SpriteName(BattleEnemyActor a)
        => a.spriteRenderer != null && a.spriteRenderer.sprite != null ? a.spriteRenderer.sprite.name : "nothing";

    // A clip's frames are named <id>_<clip>_<number>.
    private static bool Showing(BattleEnemyActor a, string clip)
    {
        // For foe "zu" and clip "attack", the prefix is "zu_attack_". "zu_attack_3" matches, while
        // "zu_alt_attack_3" and "zu_attack_3b" do not.
        var name = SpriteName(a);
        var prefix = Id(a) + "_" + clip + "_";
        return name.StartsWith(prefix) && int.TryParse(name.Substring(prefix.Length), out _);
    }

    // Every revamp folder with an anim.json loads its still and its four clips;
    // the ones whose clips are all there are the animated foes.
    private static HashSet<string> CheckClips(HarnessContext ctx)
    {
        // animated collects the ids that pass; problems collects the lines reported if anything
        // fails.
        var animated = new HashSet<string>();
        var problems = new List<string>();
        // With no folder the check fails and the empty set makes every fight fail its
        // animated-foes check.
        if (!Directory.Exists(RevampDir))
        {
            ctx.Check(false, "Battle/Enemies/Revamp exists");
            return animated;
        }

        foreach (var dir in Directory.GetDirectories(RevampDir))
        {
            var id = Path.GetFileName(dir).ToLowerInvariant();
            // A folder without anim.json is skipped quietly: it is neither a problem nor animated.
            if (!File.Exists(Path.Combine(dir, "anim.json")))
                continue;

            // A null result means the foe has no clip set at all.
            var frames = EnemyFrames.For(id);
            if (frames == null)
            {
                problems.Add(id + ": no clips");
                continue;
            }

            // A clip counts as missing if it is absent, has no frames or has any null frame.
            var missing = new[] { "idle", "flinch", "attack", "alt_attack" }
                .Where(c => frames.Get(c) == null || frames.Get(c).frames.Length == 0 || frames.Get(c).frames.Any(s => s == null))
                .ToList();
            if (missing.Count > 0)
                problems.Add(id + ": missing " + string.Join(", ", missing));

            // The still must be exactly one sprite named after the id. With several, the report
            // names only the first; null or empty reads "missing".
            var still = SpriteSheetLibrary.GetBattleSpritesForEnemy(id);
            if (still == null || still.Length != 1 || still[0].name != id)
                problems.Add(id + ": still is " + (still != null && still.Length != 0 ? still[0].name : "missing"));

            // Only the clips decide whether a foe is animated; a bad still is reported but the foe
            // is still checked in fights.
            if (missing.Count == 0)
                animated.Add(id);
        }

        // One check covers every folder; on a pass the detail lists the animated ids sorted.
        ctx.Check(animated.Count > 0 && problems.Count == 0, "every revamp enemy loads its still and four clips",
            problems.Count == 0 ? string.Join(", ", animated.OrderBy(s => s)) : string.Join("; ", problems));
        return animated;
    }

    // A foe's pending move, for the checks below.
    static string PendingMove(BattleEnemy unit) => unit.PendingCharge?.Id ?? "nothing";

    /// <summary>
    /// Yields " at Leech,Crow"; a null target joins as an empty entry, as in " at Leech,".
    /// </summary>
    static string PendingTargets(BattleEnemy unit)
        => unit.PendingCharge != null
            ? " at " + string.Join(",", unit.PendingCharge.targets.Select(t => t == null ? null : t.UnitName))
            : "";

    /// <summary>
    /// Called after each check so the move picked for the test does not stay pending on the foe.
    /// </summary>
    static void ClearPendingMove(BattleEnemy unit) => BattleUnitLua.For(unit).clearPendingCharge();

    // The Babel pools: eleven encounters.
    private static readonly string[] BabelPools = new[]
    {
        "carapace_brood", "myconid_ring", "flankers", "bog_troll", "gloomcap_and_mirefiend",
        "shell_game", "saurian_pack", "gloomcap_circle", "the_burrow", "mossback", "watcher",
    };

    // Each foe's game id and the name it goes by in Babel.
    private static readonly Dictionary<string, string> BabelNames = new()
    {
        ["carapace"] = "Pill Bug", ["myconid"] = "Mould Colony", ["sandstalker"] = "Lab Rat",
        ["sandstalker_matriarch"] = "Alpha Rat", ["sand_grub"] = "Mole-Rat", ["bog_troll"] = "Axolotl",
        ["mirefiend"] = "Leech", ["gloomcap"] = "Zombie Fungus", ["turla"] = "Turla",
        ["saurian"] = "Crow", ["firebird"] = "Phoenix", ["wyvern"] = "Wasp-Falcon",
        ["watcher"] = "Observer", ["sandy"] = "Dolly", ["cindy"] = "Polly", ["mindy"] = "Molly",
        ["dread_knight"] = "Prototype A", ["oathsworn"] = "Earlier Build",
    };

    // A fight: every foe carries its Babel name, then the fight's own check of
    // a foe's move or a death hook.
    private static IEnumerator BabelChecks(HarnessContext ctx, string formation)
    {
        var bc = BattleController.Instance;
        // Living is rebuilt on each call, so it leaves out foes killed earlier in the same check.
        List<BattleEnemy> Living() => bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
        // Returns the first living foe with the id, passing over the one given as not.
        BattleEnemy Find(string id, BattleEnemy not = null) => Living().FirstOrDefault(e => EnemyId(e) == id && e != not);

        // A name passes if it starts with the Babel name, so "Pill Bug A" is fine for carapace.
        // Foes whose id is not in the table are not checked, and a null name counts as "".
        var names = Living().Where(e => BabelNames.TryGetValue(EnemyId(e), out var n) && !(e.UnitName ?? "").StartsWith(n)).Select(e => EnemyId(e) + " is " + e.UnitName).ToList();
        ctx.Check(names.Count == 0, formation + ": every foe has its Babel name",
            names.Count == 0 ? string.Join(", ", Living().Select(e => e.UnitName)) : string.Join("; ", names));

        // Formations without a case get only the name check.
        switch (formation)
        {
            case "gloomcap_circle": // among fungi only, no fellow is warded
            {
                var gloomcap = Find("gloomcap");
                if (!ctx.Check(gloomcap != null, "a Zombie Fungus is in the fight"))
                    yield break;
                yield return TakeTurn(gloomcap);
                // Any pending move except none or warding_tether passes.
                ctx.Check(PendingMove(gloomcap) != "nothing" && PendingMove(gloomcap) != "warding_tether", "a Zombie Fungus never wards a fellow fungus", PendingMove(gloomcap) + PendingTargets(gloomcap));
                ClearPendingMove(gloomcap);
                yield break;
            }
            case "sandstalker_matriarch": // the brood call - with a full brood she calls none
            {
                var matriarch = Find("sandstalker_matriarch");
                if (!ctx.Check(matriarch != null, "the Alpha Rat is in the fight"))
                    yield break;
                // The rats are counted before her turn; the check needs at least three living rats
                // and a move other than brood_call.
                int rats = Living().Count(e => EnemyId(e) == "sandstalker");
                yield return TakeTurn(matriarch);
                ctx.Check(rats >= 3 && PendingMove(matriarch) != "nothing" && PendingMove(matriarch) != "brood_call",
                    "the Alpha Rat counts her full brood (no Brood Call)", string.Format("{0} rats, picks {1}", rats, PendingMove(matriarch)));
                ClearPendingMove(matriarch);
                yield break;
            }
            case "myconid_ring": // regrow - one falls, another brings it back
            {
                var fallen = Find("myconid");
                if (!ctx.Check(fallen != null, "a Mould Colony is in the fight"))
                    yield break;
                // The second Find passes over the fallen one, so it needs a second Mould Colony.
                yield return Kill(fallen);
                var standing = Find("myconid", fallen);
                if (!ctx.Check(standing != null, "another Mould Colony stands"))
                    yield break;
                yield return TakeTurn(standing);
                ctx.Check(PendingMove(standing) == "regrow", "a Mould Colony regrows the fallen one", PendingMove(standing));
                ClearPendingMove(standing);
                yield break;
            }
            case "magus_sisters": // with all three standing, Polly picks the Delta Attack
            {
                var polly = Find("cindy");
                if (!ctx.Check(polly != null && Find("sandy") != null && Find("mindy") != null, "Dolly, Polly and Molly are in the fight"))
                    yield break;
                var picks = new List<string>();
                // At most two turns, stopping as soon as delta_attack is picked.
                for (int round = 0; round < 2 && !picks.Contains("delta_attack"); round++)
                {
                    yield return TakeTurn(polly);
                    picks.Add(PendingMove(polly));
                }
                ctx.Check(picks.Contains("delta_attack"), "Polly sees all three sisters standing (Triplicate)", string.Join(", ", picks));
                ClearPendingMove(polly);
                yield break;
            }
            case "dread_knight": // its oathbound status counts four turns
            {
                var dread = Find("dread_knight");
                if (!ctx.Check(dread != null, "Prototype A is in the fight"))
                    yield break;
                // Null if no non-expiring oathbound status is found; that fails the check and
                // shows as 0.
                var remaining = dread.member.GetAllActiveStatuses().FirstOrDefault(s => s.Header.Id == "oathbound" && !s.IsExpiring)?.RemainingTurns;
                ctx.Check(remaining == 4, "Prototype A counts its four Earlier Builds (Escort Protocol 4)", (remaining ?? 0).ToString());
                yield break;
            }
            case "the_burrow": // the grub falls and its death hook runs
            {
                var grub = Find("sand_grub");
                // No grub means no check; otherwise the only check is Kill's wait for the death
                // hook.
                if (grub == null)
                    yield break;
                yield return Kill(grub);
                yield break;
            }
            case "gloomcap_and_mirefiend": // the Zombie Fungus wards the Leech
            {
                var gloomcap = Find("gloomcap");
                var mirefiend = Find("mirefiend");
                if (!ctx.Check(gloomcap != null && mirefiend != null, "the Zombie Fungus and the Leech are in the fight"))
                    yield break;
                // An existing non-expiring protect status passes without a turn; otherwise the
                // Zombie Fungus's own pick must target the Leech.
                bool warded = mirefiend.member.GetAllActiveStatuses().Any(s => s.Header.Id == "protect" && !s.IsExpiring);
                if (!warded)
                {
                    yield return TakeTurn(gloomcap);
                    warded = PendingMove(gloomcap) == "warding_tether" && gloomcap.PendingCharge.targets.Contains(mirefiend);
                }
                ctx.Check(warded, "the Zombie Fungus wards the Leech", PendingMove(gloomcap) + PendingTargets(gloomcap));
                ClearPendingMove(gloomcap);
                yield break;
            }
            default:
                yield break;
        }

        // A foe picks its move the way the game has it pick: its AI runs to the end.
        IEnumerator TakeTurn(BattleEnemy unit)
        {
            // Cleared first, so PendingMove shows only what this turn picks.
            BattleUnitLua.For(unit).clearPendingCharge();
            bool done = false;
            // Started on the battle controller so the AI runs as its own coroutine. The done flag
            // ends the wait, which gives up after 10 seconds under the given label.
            bc.StartCoroutine(Think());
            yield return ctx.WaitUntil(() => done, 10f, EnemyId(unit) + " picks its move");

            IEnumerator Think()
            {
                // The second argument to ExecuteAI is null.
                yield return LuaEnemyBehaviorExecutor.Instance.ExecuteAI(unit, null);
                done = true;
            }
        }

        // A foe falls: its death hook runs, then the death is handled.
        IEnumerator Kill(BattleEnemy unit)
        {
            // HP is set to zero before KillUnit, and the death hook runs before the death is
            // handled.
            unit.CurrHP = 0f;
            bc.KillUnit(unit);
            bool hooked = false;
            bc.StartCoroutine(Hook());
            yield return ctx.WaitUntil(() => hooked, 10f, EnemyId(unit) + "'s death hook runs");

            // Not waited on directly; the fixed 0.8 second wait covers it.
            bc.StartCoroutine(bc.HandleDeathAndContinue(unit));
            yield return ctx.Wait(0.8f);

            IEnumerator Hook()
            {
                // The onDeath hook gets the dying unit as its only argument.
                yield return LuaHookDispatcher.Run("onDeath", new object[] { unit });
                hooked = true;
            }
        }
    }
}
