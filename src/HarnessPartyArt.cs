/*
 * Runs an in-game check of the party's body art and races, writing each result through ctx.Check.
 * It first checks static data: the body list, each body's race, and the starting stats. It then
 * changes the live party, adding three recruits and giving every member a turtle body. Next it
 * reads pixels straight from each combined sheet's texture to measure hats, outlines, pieces and
 * breath frames. It ends by opening the field menu, checking the map, and entering a battle to
 * watch the actors' idle clip. The pixel helpers share one cached pixel array through PixelsOf,
 * and the helpers that change shared state undo it in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// The party members' hand-drawn bodies: every body variant loads and
/// belongs to a race, each look is one combined sheet with its job's hat
/// drawn over the body, the outlines stay solid, no two members share a
/// body, and resting members breathe between their idle frames.
/// </summary>
public static class HarnessPartyArt
{
    /// <summary>
    /// Seed given to HarnessFlows.StartNewRun, so the run starts from a fixed seed.
    /// </summary>
    private const string Seed = "harness-seed-1";
    /// <summary>
    /// A combined sheet has 15 frames, indices 0 to 14. Any other length fails the sheet checks.
    /// </summary>
    private const int SheetFrames = 15;
    /// <summary>
    /// The breath frame is the last index of the sheet. The idle clip must alternate frame 0 with
    /// it.
    /// </summary>
    private const int BreathFrame = 14;

    /// <summary>
    /// The 4 birds, 4 turtles and 16 new bodies make the 24 names the first check requires.
    /// </summary>
    private static readonly string[] Birds = { "hawk", "parrot", "chicken", "raven" };
    /// <summary>
    /// Order matters: Turtles[0] goes to the leader and Turtles[1..3] to the three recruits in
    /// turn. That puts red_eared_slider on members[2], which the softshell check compares against.
    /// </summary>
    private static readonly string[] Turtles =
    {
        "box_turtle", "snapping_turtle", "red_eared_slider", "sea_turtle",
    };
    /// <summary>
    /// The new bodies are checked for every hatted job and death frame, and some of them get sample
    /// sheets written out.
    /// </summary>
    private static readonly string[] NewBodies =
    {
        "golden_lion", "dark_maned_lion", "white_lion", "lioness",
        "silverback_gorilla", "mountain_gorilla", "brown_gorilla", "white_gorilla",
        "tree_frog", "bullfrog", "strawberry_frog", "blue_frog",
        "common_octopus", "blue_ringed_octopus", "dumbo_octopus", "violet_octopus",
    };

    // The jobs whose sheets put a hat on the body
    private static readonly string[] HattedJobs =
    {
        "ranger", "warrior", "guardian", "blackguard", "dragoon",
        "monk", "thief", "wizard", "witch", "priest", "conjurer", "chronomancer",
    };

    /// <summary>
    /// Race id to the one stat its +1 must land on. The race-stat loop, CheckRaceData and
    /// CheckRaceStartingStats all read it, and a race missing here fails those checks.
    /// </summary>
    private static readonly Dictionary<string, string> RaceStats = new Dictionary<string, string>
    {
        ["bird"] = "feet",
        ["gorilla"] = "arms",
        ["octopus"] = "brains",
        ["turtle"] = "bones",
        ["lion"] = "heart",
        ["frog"] = "lungs",
    };

    /// <summary>
    /// Coroutine run by the harness. It yields the flows and waits it starts, and returns early
    /// when a step that later steps depend on leaves ctx.Passed false.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Art must be enabled, and every one of the 24 listed names must be among the loaded
        // variants. The detail lists what did load.
        ctx.Check(PartyArt.Enabled
                  && Birds.Concat(Turtles).Concat(NewBodies).All(b => PartyArt.Variants.Contains(b)),
            "all 24 creature variants load", string.Join(", ", PartyArt.Variants));

        // Starts a fresh run with the fixed seed; everything below uses that run's party.
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        // ExpeditionState.Instance holds the live party that the rest of the scenario changes.
        var campaign = ExpeditionState.Instance;
        var leader = campaign.party.PartyMembers[0];
        ctx.Check(PartyArt.Variants.Contains(leader.Appearance), "the leader was rolled a body",
            leader.Appearance ?? "none");

        // Every body belongs to a race whose only stat is a +1 to its own stat
        foreach (var look in PartyArt.Variants)
        {
            // For each body, favored ends up null when the body has no race or the race id is not
            // in RaceStats. The check then asks for exactly one stat, equal to favored, worth
            // exactly 1. For example, hawk is a bird, so its stats must be {feet: 1}.
            var race = PartyRaces.Of(look);
            var favored = race != null && RaceStats.TryGetValue(race.id, out var favoredStat) ? favoredStat : null;
            ctx.Check(
                favored != null && race.stats.Count == 1 && race.stats.TryGetValue(favored, out var bonus) &&
                bonus == 1f,
                look + " is a " + (race?.name ?? "nothing") + " with +1 " + favored,
                race == null
                    ? "no race"
                    : string.Join(", ", race.stats.Select(kv => $"{kv.Key} {kv.Value}")));
        }

        // These helpers run while the party holds only what StartNewRun made.
        // CheckNoDuplicateBodies fills the party to 24 and puts the old list back in its finally
        // block, so the recruit loop below starts from the original members.
        CheckRaceStartingStats(ctx, leader);
        CheckRaceData(ctx);
        CheckCustomRace(ctx, leader);
        CheckRaceFavoredStat(ctx, leader);
        CheckNoDuplicateBodies(ctx, leader);

        // Two rangers and a wizard join the leader, which makes the four members the map check
        // expects.
        var classes = new[] { "ranger", "ranger", "wizard" };
        for (var i = 0; i < classes.Length; i++)
        {
            var recruit = PartyMemberGenerator.CreateRecruitAtCurrentProgress(classes[i]);
            // Check returns its condition, so a null recruit stops the scenario before it is used.
            if (!ctx.Check(recruit != null, "a " + classes[i] + " recruit is made")) yield break;
            ctx.Check(PartyArt.Variants.Contains(recruit.Appearance),
                recruit.Name + " was rolled a body", recruit.Appearance ?? "none");
            // Starting stats are checked against the rolled body's race, before the body is
            // overwritten.
            CheckRaceStartingStats(ctx, recruit);
            // Replaces the rolled body with a fixed turtle: i = 0, 1, 2 take Turtles[1], [2] and
            // [3].
            recruit.Appearance = Turtles[i + 1];
            campaign.AddPartyMember(recruit);
        }

        // The run's bodies: a different turtle for each of the four members
        leader.Appearance = Turtles[0];
        var members = campaign.party.PartyMembers;

        // A clone made through RunSaveService must carry the same appearance string as the member
        // it copies.
        var loaded = RunSaveService.CloneMember(members[1]);
        ctx.Check(loaded.Appearance == members[1].Appearance,
            "a saved turtle keeps its appearance",
            members[1].Appearance + " -> " + loaded.Appearance);

        // members[2] is the second recruit, which holds red_eared_slider. A clone whose appearance
        // is renamed to softshell_turtle must resolve to the same LookKey.
        var oldSave = RunSaveService.CloneMember(members[2]);
        oldSave.Appearance = "softshell_turtle";
        ctx.Check(PartyArt.LookKey(oldSave) == PartyArt.LookKey(members[2]),
            "saved softshell appearances use the replacement slider art");

        // With a null appearance the member must still get a full 15-frame sheet. LookKey, asked
        // twice, must give the same answer, so the body picked for it does not change between
        // calls.
        var unknown = RunSaveService.CloneMember(members[1]);
        unknown.Appearance = null;
        var unknownLook = PartyArt.LookKey(unknown);
        ctx.Check(PartyArt.BattleSheet(unknown).Length == SheetFrames &&
                  unknownLook == PartyArt.LookKey(unknown),
            "a member from an older save (no bird) still draws, the same bird each time", unknownLook);

        // A member's look: one combined sheet, once with the ranger's hat
        // and once bare
        var shown = members[1];
        // The same member is drawn twice: with the ranger job and with __hatless, which stands for
        // a job without a hat.
        var shownFrames = PartyArt.BattleSheet(shown, "ranger");
        var hatless = PartyArt.BattleSheet(shown, "__hatless");
        // Combined sheets name their frames with the party_ prefix; the battle check later relies
        // on that prefix too.
        ctx.Check(shownFrames.Length == SheetFrames
                  && shownFrames[0].name.StartsWith("party_"),
            $"a member's sheet is the combined {SheetFrames} frames",
            $"{shownFrames.Length} frames, first {shownFrames.FirstOrDefault()?.name}");

        // the frame's scale over the 64-pixel reference grid
        var gridToFrame = Grid(shownFrames[0]);
        // Row 30 of the 64-row grid, scaled to the frame and counted from the top. For a
        // 128-pixel-tall frame, gridToFrame is 2 and feet is row 60.
        var feet = Mathf.RoundToInt(30 * gridToFrame);
        var hatTexels = OpaqueAbove(shownFrames[0], feet);
        var barePieceTexels = OpaqueAbove(hatless[0], feet);
        // The hat must add more than 40 grid texels above that row. At scale 2 that is more than
        // 160 texels over the bare sheet's count.
        ctx.Check(hatTexels > barePieceTexels + 40 * gridToFrame * gridToFrame,
            "the ranger's sheet has the hat on (a hatless job doesn't)",
            $"{hatTexels} vs {barePieceTexels} opaque texels above row {feet}");

        // the dead frame and the flinch frame keep the bare piece
        var deadHat = OpaqueAbove(shownFrames[11], Rows(shownFrames[11]));
        var deadBare = OpaqueAbove(hatless[11], Rows(hatless[11]));
        ctx.Check(deadHat == deadBare, "the dead frame shows no hat",
            $"{deadHat} vs {deadBare} opaque texels");
        // Frame 9, the flinch, must likewise match the bare sheet's opaque count exactly.
        var hitHat = OpaqueAbove(shownFrames[9], Rows(shownFrames[9]));
        var hitBare = OpaqueAbove(hatless[9], Rows(hatless[9]));
        ctx.Check(hitHat == hitBare, "the flinch (hit) frame shows no hat",
            $"{hitHat} vs {hitBare} opaque texels");
        // Compares array references: two calls for the same member must return the very same
        // array, not two equal sheets.
        ctx.Check(PartyArt.BattleSheet(shown) == PartyArt.BattleSheet(shown),
            "a look is combined once and reused");

        // outlines: every body, every frame, hat and all
        var outline = Outline(shownFrames[0]);
        // A clone takes each body in turn, so no party member's appearance is touched.
        var probe = RunSaveService.CloneMember(shown);
        var thin = new List<string>();
        var embellished = new List<string>();
        foreach (var body in PartyArt.Variants)
        {
            probe.Appearance = body;
            var idle = PartyArt.BattleSheet(probe, "ranger");
            var stayed = PartyArt.BattleSheet(probe, "__hatless");
            // Checks idle frames 0, 1, 7 and 9 of the ranger sheet and frame 5 of the bare sheet.
            // Each texel that is not black within the outline depth adds to misses.
            var misses = NotBlackNearEdge(idle[0], outline) +
                         NotBlackNearEdge(idle[1], outline) +
                         NotBlackNearEdge(idle[7], outline) +
                         NotBlackNearEdge(idle[9], outline) +
                         NotBlackNearEdge(stayed[5], outline);
            if (misses > 0) thin.Add($"{body} {misses}");

            // the casting loop moves the mouth and nothing else, except a
            // frog's with the experimental art, which also moves its throat
            var (throatChanged, elsewhere) = Differences(idle[6], idle[7]);
            // Only frogs, and only while ExperimentalArt is enabled, get the looser limits. The
            // race id is compared without regard to case.
            var ornamented = ExperimentalArt.Enabled &&
                             string.Equals(PartyRaces.Of(body)?.id, "frog", StringComparison.OrdinalIgnoreCase);
            // Limits are written in grid texels and scaled by the area factor. At scale 2, grid is
            // 4, so a plain body may recolour at most 120 texels.
            var grid = gridToFrame * gridToFrame;
            // A decorated frog must flip some opacity, at most 80 grid texels, and recolour at
            // most 200. Any other body may flip none and recolour at most 30.
            var intended = ornamented
                ? throatChanged > 0 && throatChanged <= 80 * grid && elsewhere <= 200 * grid
                : throatChanged <= 0 && elsewhere <= 30 * grid;
            if (!intended)
                embellished.Add($"{body} {throatChanged}/{elsewhere}");
        }
        // Each failing body is listed with its miss count; a pass reports how many bodies were
        // checked.
        ctx.Check(thin.Count == 0,
            $"every body's outline is solid black {outline} texels thick, hat and all",
            thin.Count == 0 ? $"{PartyArt.Variants.Count} bodies" : string.Join(", ", thin));
        ctx.Check(embellished.Count == 0,
            "every body's casting loop moves only the mouth (a frog's, only its croaking throat)",
            embellished.Count == 0
                ? $"{PartyArt.Variants.Count} bodies"
                : "outline/colour texels changed: " + string.Join(", ", embellished));

        // the new bodies wear every job's hat and lose it on death
        var dressed = RunSaveService.CloneMember(shown);
        foreach (var body in NewBodies)
        {
            dressed.Appearance = body;
            // The bare sheet is built once per body and compared against all 12 hatted jobs.
            var bare = PartyArt.BattleSheet(dressed, "__hatless");
            foreach (var job in HattedJobs)
            {
                var frames = PartyArt.BattleSheet(dressed, job);
                // A sheet of the wrong length counts as 0 differing texels, so the wear check
                // fails rather than indexing past its end.
                var wears = frames.Length == SheetFrames
                    ? TexelsDiffer(frames[0], bare[0])
                    : 0;
                // Frame 0 must differ from the bare frame 0 in more than 100 grid texels, which is
                // more than 400 at scale 2.
                ctx.Check(wears > 100 * gridToFrame * gridToFrame, body + " wears the " + job + " hat",
                    $"{wears} texels differ from bare");
                // The death frame must keep the same opaque count as the bare death frame.
                ctx.Check(OpaqueAbove(frames[11], Rows(frames[11])) == OpaqueAbove(bare[11], Rows(bare[11])),
                    body + "/" + job + " removes the hat on death");
            }
        }

        // and every one of the twenty-four, with every hat, keeps each
        // frame whole: one piece, the outline unbroken
        var every = RunSaveService.CloneMember(shown);
        var culprits = new List<string>();
        foreach (var body in PartyArt.Variants)
        {
            every.Appearance = body;
            foreach (var job in HattedJobs)
            {
                var frames = PartyArt.BattleSheet(every, job);
                // Frames 2, 9, 11, 12, 13 and 14 are not checked in this sweep; frame 14 is
                // covered by CheckBreathFrames.
                foreach (var frame in new[] { 0, 1, 3, 4, 5, 6, 7, 8, 10 })
                {
                    // A frame passes only if it is a single 8-connected piece and has no texel
                    // that is not black within the outline depth.
                    var pieces = Pieces(frames[frame]);
                    var thinned = NotBlackNearEdge(frames[frame], outline);
                    if (pieces != 1 || thinned > 0)
                        culprits.Add($"{body}/{job}/{frame}: {pieces} pieces, {thinned} thin");
                }
            }
        }
        // Only the first 20 failures go into the detail, to keep the report short.
        ctx.Check(culprits.Count == 0,
            $"every hatted frame is one piece with a solid {outline}-texel outline",
            culprits.Count == 0
                ? $"{PartyArt.Variants.Count} bodies x {HattedJobs.Length} hats"
                : string.Join(", ", culprits.Take(20)));

        // every body's breath frame: the top dips a texel, the feet stay put
        CheckBreathFrames(ctx, every);

        // Sample sheets written out for a look
        foreach (var body in new[] { "bullfrog", "blue_frog", "dumbo_octopus", "violet_octopus" })
        {
            // EncodeToPNG encodes the whole texture behind frame 0, so each file holds the full
            // combined sheet for that body and job.
            every.Appearance = body;
            foreach (var job in new[] { "monk", "thief", "witch" })
                File.WriteAllBytes(Path.Combine(ctx.OutDir, "sheet_" + body + "_" + job + ".png"),
                    PartyArt.BattleSheet(every, job)[0].texture.EncodeToPNG());
        }

        // the field menu
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 3);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);
        yield return ctx.Screenshot("field_menu_birds");

        // Presses Cancel up to four times, stopping as soon as the menu reports closed.
        for (var close = 0; close < 4 && HarnessFlows.FieldMenuOpen(); close++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Wait(0.5f);
        }
        yield return ctx.Wait(0.6f);

        // the map: four members, four different looks
        var walker = Map.MapView.Instance.Party;
        ctx.Check(walker != null && walker.MemberCount == 4,
            "all four members stand on the map", $"{walker?.MemberCount}");
        yield return ctx.Screenshot("map_birds");

        // a fight: each player actor draws its own member's sheet
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);

        // No sort order is asked for, so actor order is arbitrary. Nothing below depends on it.
        var actors = UnityEngine.Object.FindObjectsByType<BattlePlayerActor>(FindObjectsSortMode.None);
        // Each actor's current sprite name, or none when the actor has no sprite transform,
        // renderer or sprite.
        var sprites = actors.Select(a =>
                a.SpriteTransform != null
                    ? a.SpriteTransform.GetComponent<SpriteRenderer>()?.sprite?.name ?? "none"
                    : "none")
            .ToList();
        // Exactly four player actors, each showing a sprite from a party_ combined sheet.
        ctx.Check(actors.Length == 4 && sprites.All(n => n.StartsWith("party_")),
            "the fight draws the party from their combined sheets", string.Join("; ", sprites));
        yield return ctx.Screenshot("battle_birds");

        // and the resting actors breathe between their two idle frames
        yield return CheckIdleBreathing(ctx, actors);
    }

    /// <summary>
    /// The breath frame of every body under every look: its top one row
    /// lower than the idle frame's, its feet on the same row, a single
    /// piece with the outline whole, and otherwise the idle frame shifted.
    /// </summary>
    private static void CheckBreathFrames(HarnessContext ctx, PartyMember probe)
    {
        // Collects one line per failing body and look; the check at the end reports up to 20 of
        // them.
        var broken = new List<string>();
        foreach (var body in PartyArt.Variants)
        {
            probe.Appearance = body;
            // Appending __hatless gives 13 looks per body: the 12 hats and the bare sheet.
            foreach (var job in HattedJobs.Append("__hatless"))
            {
                var frames = PartyArt.BattleSheet(probe, job);
                // A wrong-length sheet is logged and skipped, since frame 14 may not exist.
                if (frames.Length != SheetFrames)
                {
                    broken.Add($"{body}/{job}: {frames.Length} frames");
                    continue;
                }

                // Top and bottom are the first and last rows, counted from the top, that hold any
                // opaque texel.
                var (topIdle, bottomIdle) = OpaqueRows(frames[0]);
                var (topBreath, bottomBreath) = OpaqueRows(frames[BreathFrame]);
                var pieces = Pieces(frames[BreathFrame]);
                // The outline depth comes from the idle frame's scale; both frames come from the
                // same sheet.
                var thin = NotBlackNearEdge(frames[BreathFrame], Outline(frames[0]));
                var onlySinks = OnlySinks(frames[0], frames[BreathFrame]);
                // The breath frame must start one row lower, end on the same row, be one piece,
                // keep its outline, and pass OnlySinks.
                if (topBreath != topIdle + 1 || bottomBreath != bottomIdle || pieces != 1 || thin > 0 ||
                    !onlySinks)
                    broken.Add(
                        $"{body}/{job}: top {topIdle}->{topBreath}, feet {bottomIdle}->{bottomBreath}, {pieces} pieces, {thin} thin, shifted cleanly {onlySinks}");
            }

            // After all of a body's looks, its wizard sheet is written out as that body's sample.
            File.WriteAllBytes(Path.Combine(ctx.OutDir, "breath_" + body + ".png"),
                PartyArt.BattleSheet(probe, "wizard")[0].texture.EncodeToPNG());
        }

        ctx.Check(broken.Count == 0,
            $"every body's breath frame dips its top a texel with the feet planted and the outline whole",
            broken.Count == 0
                ? $"{PartyArt.Variants.Count} bodies x {HattedJobs.Length + 1} looks"
                : string.Join(", ", broken.Take(20)));
    }

    /// <summary>
    /// Whether the breath frame is the idle frame with its upper part
    /// lowered a row: from the top it matches the idle rows one above, from
    /// the bottom it matches them in place, and the two stretches meet
    /// within a row.
    /// </summary>
    private static bool OnlySinks(Sprite idle, Sprite breath)
    {
        // Both frames are read from idle's texture, so the two sprites must share one sheet
        // texture.
        var tex = idle.texture;
        var px = PixelsOf(tex);
        var ri = idle.textureRect;
        var rb = breath.textureRect;
        int w = (int)ri.width, h = (int)ri.height;
        // Reads a texel with yTop counted down from the top of the rect. The rect's y sits at its
        // bottom in texture space, so the row index is flipped. Both rects use idle's height.
        Color32 At(Rect r, int x, int yTop) => px[((int)r.y + h - 1 - yTop) * tex.width + (int)r.x + x];
        // Two rows match only if every texel has equal alpha, and texels that are not clear also
        // have equal colour.
        bool RowsMatch(int breathRow, int idleRow)
        {
            for (var x = 0; x < w; x++)
            {
                var p = At(rb, x, breathRow);
                var q = At(ri, x, idleRow);
                if (p.a != q.a || (p.a > 0 && (p.r != q.r || p.g != q.g || p.b != q.b))) return false;
            }

            return true;
        }

        // top stays h if every shifted row matches; bottom stays -1 if every row matches in place.
        var top = h;
        var bottom = -1;
        // Scans down from row 1, comparing breath row y with idle row y − 1. top becomes the first
        // row where the shifted copy breaks.
        for (var y = 1; y < h && top == h; y++)
            if (!RowsMatch(y, y - 1)) top = y;
        // Scans up from the last row, comparing rows in place. bottom becomes the first row, from
        // below, where they differ.
        for (var y = h - 1; y >= 0 && bottom < 0; y--)
            if (!RowsMatch(y, y)) bottom = y;
        // Rows above top match shifted and rows below bottom match in place, so the frame is a
        // clean shift when they meet. For example, top 40 and bottom 41 pass; top 40 and bottom 43
        // fail, since rows 41 to 42 fit neither.
        return bottom <= top + 1;
    }

    /// <summary>
    /// Returns the first and last rows, counted from the top, that hold any opaque texel. A frame
    /// that is fully clear gives (-1, -1).
    /// </summary>
    private static (int Top, int Bottom) OpaqueRows(Sprite sprite)
    {
        var tex = sprite.texture;
        var r = sprite.textureRect;
        int w = (int)r.width, h = (int)r.height;
        var px = PixelsOf(tex);
        var top = -1;
        var bottom = -1;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
                if (px[((int)r.y + h - 1 - y) * tex.width + (int)r.x + x].a > 0)
                {
                    if (top < 0) top = y;
                    bottom = y;
                    break;
                }
        }

        return (top, bottom);
    }

    /// <summary>
    /// Watches the resting actors at double animation speed for four
    /// seconds: each swaps between the idle and breath frames at the idle
    /// clip's own pace, and they don't all switch in step.
    /// </summary>
    private static IEnumerator CheckIdleBreathing(HarnessContext ctx, BattlePlayerActor[] actors)
    {
        // The idle clip comes from the shared battle clip list, by name.
        var clip = SpriteSheetLibrary.GetSharedBattleClips().Find(c => c.name == "idle");
        // The clip must loop, ignore the speed setting, and play exactly frames 0 and 14 in that
        // order.
        ctx.Check(clip != null && clip.loop && clip.ignoreSpeed &&
                  clip.frames.SequenceEqual(new[] { 0, BreathFrame }),
            "the idle clip loops the idle and breath frames at its own pace",
            clip == null
                ? "no idle clip"
                : $"frames {string.Join(",", clip.frames)}, loop {clip.loop}, ignoreSpeed {clip.ignoreSpeed}");
        if (clip == null || actors.Length == 0) yield break;

        // Doubles every actor's animation speed. Because the clip ignores speed, its timing should
        // stay the same, and that is what the pacing check measures.
        foreach (var actor in actors)
            actor.animator.speedMultiplier = 2f;

        var count = actors.Length;
        var renderers = actors.Select(a => a.SpriteTransform.GetComponent<SpriteRenderer>()).ToArray();
        var last = new string[count];
        var switches = actors.Select(_ => new List<float>()).ToArray();
        var seen = actors.Select(_ => new HashSet<string>()).ToArray();
        // Time.time marks the start of the four-second watch; switch times are kept relative to
        // it.
        var start = Time.time;
        var longestFrame = 0f;
        while (Time.time - start < 4f)
        {
            // The longest frame seen so far widens the timing tolerance, since a switch can only
            // be noticed on a rendered frame.
            longestFrame = Mathf.Max(longestFrame, Time.deltaTime);
            for (var i = 0; i < count; i++)
            {
                var name = renderers[i] != null && renderers[i].sprite != null
                    ? renderers[i].sprite.name
                    : "none";
                // The frame index is the part of the sprite name after the last underscore. A name
                // with no underscore, such as none, is taken whole.
                var frame = name.Substring(name.LastIndexOf('_') + 1);
                seen[i].Add(frame);
                // Records the time of each change of frame, skipping the first sample.
                if (last[i] != null && last[i] != frame) switches[i].Add(Time.time - start);
                last[i] = frame;
            }

            yield return null;
        }

        // One frame's intended hold in seconds; for example, frameRate 2 gives 0.5 s.
        var hold = 1f / clip.frameRate;
        var lines = new List<string>(); var both = true; var paced = true;
        for (var i = 0; i < count; i++)
        {
            // both is carried from actor to actor, so one actor that fails keeps it false. Each
            // actor must have shown exactly frames 0 and 14.
            var pacedForFrames = both && seen[i].SetEquals(new[] { "0", "" + BreathFrame });
            both = pacedForFrames;
            // Average gap between switches: (last − first) / (count − 1). For example, switches at
            // 0.3, 0.8, 1.3 and 1.8 give 1.5 / 3 = 0.5 s.
            var spacing = switches[i].Count < 3
                ? 0f
                : (switches[i][switches[i].Count - 1] - switches[i][0]) / (switches[i].Count - 1);
            // Allows 0.04 s plus two of the longest frames spread over the gaps. A longest frame
            // of 0.02 s with four switches gives 0.04 + 0.04 / 3 ≈ 0.053 s.
            var tolerance = switches[i].Count < 3 ? 0f : 0.04f + 2 * longestFrame / (switches[i].Count - 1);
            // An actor with fewer than three switches fails the pacing check outright.
            paced &= switches[i].Count >= 3 && Mathf.Abs(spacing - hold) <= tolerance;
            lines.Add($"{actors[i].unit?.UnitName}: frames {string.Join("/", seen[i])}, " +
                      $"average hold {spacing:0.000}s (+-{tolerance:0.000}), " +
                      $"switches at {string.Join(" ", switches[i].Select(t => t.ToString("0.00")))}");
        }

        lines.Add($"longest frame {longestFrame:0.000}s");
        ctx.Check(both, "every resting member swaps between the idle and breath frames",
            string.Join("; ", lines));
        ctx.Check(paced,
            $"each frame holds {hold:0.00}s on average at 2x animation speed (the breath keeps its own pace)",
            string.Join("; ", lines));

        // Phase of each actor's first switch within one hold, sorted. Actors that never switched
        // are left out.
        var firstOf = switches.Where(s => s.Count > 0).Select(s => Mathf.Repeat(s[0], hold)).OrderBy(t => t).ToList();
        // Every actor must have switched, and at least one gap between neighbouring phases must
        // exceed 0.08 s. For example, phases 0.10, 0.12 and 0.30 pass on the 0.18 s gap.
        var inStep = firstOf.Count == count &&
                     firstOf.Zip(firstOf.Skip(1), (a, b) => b - a).Any(d => d > 0.08f);
        ctx.Check(inStep, "the members don't breathe in step",
            "first switch, within one hold: " + string.Join(" ", firstOf.Select(t => t.ToString("0.00"))));

        // Puts each actor's speed back to the animation speed from the settings.
        foreach (var actor in actors)
            actor.animator.speedMultiplier = MasterSettings.Instance.gameplayOptions.animationSpeed;
    }

    /// <summary>
    /// A race is data: each one in the races file names real stats,
    /// passives and at least one body, and the stat it favors is the one
    /// its +1 goes on.
    /// </summary>
    private static void CheckRaceData(HarnessContext ctx)
    {
        // Every problem found across all races goes into one list, reported by a single check.
        var unknown = new List<string>();
        foreach (var race in PartyRaces.All)
        {
            // Each stat key must resolve through GameDatabase.GetCoreStat.
            foreach (var stat in race.stats.Keys)
                if (GameDatabase.Instance.GetCoreStat(stat) == null) unknown.Add($"{race.id}: stat {stat}");
            // Passive ids are lowercased before the lookup, so a race may list Execute and still
            // resolve to execute.
            foreach (var passive in race.passives)
                if (GameDatabase.Instance.GetPassive(passive?.ToLowerInvariant()) == null)
                    unknown.Add($"{race.id}: passive {passive}");
            // A race with no bodies is reported, since no member could ever belong to it.
            if (race.bodies.Count == 0) unknown.Add($"{race.id}: no bodies");
            // favoredStat may be left empty. When it is set, it must be a real core stat.
            if (!string.IsNullOrEmpty(race.favoredStat) &&
                GameDatabase.Instance.GetCoreStat(race.favoredStat) == null)
                unknown.Add($"{race.id}: favoredStat {race.favoredStat}");
            // Only races named in RaceStats are held to the expected favored stat; other races
            // skip this test.
            if (RaceStats.TryGetValue(race.id, out var expected) && race.favoredStat != expected)
                unknown.Add($"{race.id}: favors {race.favoredStat ?? "nothing"}, not its +1 {expected}");
        }

        ctx.Check(unknown.Count == 0,
            "every race in races.json names real stats, passives and bodies",
            unknown.Count == 0 ? $"{PartyRaces.All.Count()} races" : string.Join(", ", unknown));
    }

    /// <summary>
    /// Nobody walks with the same body as somebody else: recruit offers
    /// never repeat a body of the party or of each other, members joining
    /// one by one each get a new body, and when every body is taken a
    /// recruit still gets one.
    /// </summary>
    private static void CheckNoDuplicateBodies(HarnessContext ctx, PartyMember leader)
    {
        // members is the live list, changed in place below.
        var members = ExpeditionState.Instance.party.PartyMembers;
        // A copy of the party, written back in the finally block even if a step throws.
        var parked = members.ToList();
        // A snapshot of the variants, so counts below are measured against the 24 loaded bodies.
        var written = PartyArt.Variants.ToList();
        try
        {
            var countsOnce = new List<string>();
            // 40 rounds of 3 offers. A round fails if two offers share a body or any offer has the
            // leader's body.
            for (var visit = 0; visit < 40; visit++)
            {
                var offers = RecruitOffers.Generate(3).Select(PartyArt.BodyId).ToList();
                if (offers.Distinct().Count() != offers.Count || offers.Contains(PartyArt.BodyId(leader)))
                    countsOnce.Add(string.Join("/", offers));
            }
            ctx.Check(countsOnce.Count == 0,
                $"40 camp visits of 3 offers: no offer shares a body with the party or another offer",
                countsOnce.Count == 0 ? "leader is " + PartyArt.BodyId(leader) : string.Join(", ", countsOnce));

            var drawn = new List<string> { PartyArt.BodyId(leader) };
            // Adds warriors straight to the list until the party is as large as the variant list.
            // Each newcomer's body is recorded as it joins.
            while (members.Count < written.Count)
            {
                var recruited = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("warrior");
                drawn.Add(PartyArt.BodyId(recruited));
                members.Add(recruited);
            }
            // All bodies drawn must be distinct and as many as the variants. The detail lists any
            // body that repeats, with its count.
            ctx.Check(drawn.Distinct().Count() == written.Count,
                $"{written.Count} members joining one by one all get different bodies",
                string.Join(", ", drawn.GroupBy(b => b).Where(g => g.Count() > 1).Select(g => $"{g.Key} x{g.Count()}")));

            // With every body taken, one more warrior must still get one of the loaded bodies.
            var overflow = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("warrior");
            ctx.Check(written.Contains(overflow.Appearance),
                "with every body taken a recruit still gets one", overflow.Appearance ?? "none");

            // the body a saved member holds: its replacement art, or for a
            // member with no appearance, the one drawn for it
            var saved = new PartyMember { Appearance = "softshell_turtle" };
            var oldSave = new PartyMember { Name = "Harness Oldsave", Appearance = null };
            var oldSaveBody = PartyArt.BodyId(oldSave);
            foreach (var (member, standBody) in new[]
                     {
                         (saved, "red_eared_slider"),
                         (oldSave, oldSaveBody),
                     })
            {
                // other is the first variant that is not the stand body under test.
                var other = written.First(b => b != standBody);
                // Members are built for every variant except the stand body and other, and the
                // tested member is added. If that member occupies its stand body, other is the
                // only free one left.
                var avoid = written.Where(b => b != standBody && b != other)
                    .Select(b => new PartyMember { Appearance = b })
                    .Append(member)
                    .ToList();
                // 30 rolls against that list must all come back as other. Any second value means
                // the member did not count as its stand body.
                var picks = Enumerable.Range(0, 30)
                    .Select(_ => PartyArt.RollAppearance(avoid))
                    .Distinct()
                    .ToList();
                ctx.Check(picks.Count == 1 && picks[0] == other,
                    "a saved " + (member.Appearance ?? "bodiless") + " member counts as " + standBody,
                    string.Join(", ", picks));
            }
        }
        finally
        {
            // Puts the original party back, dropping the warriors added above.
            members.Clear();
            members.AddRange(parked);
        }
    }

    /// <summary>
    /// A race favors one stat and a recruit's points lean slightly toward
    /// it; an Autodidactic member and a member with no race spread their
    /// points evenly, and a recruit's spare points all get spent.
    /// </summary>
    private static void CheckRaceFavoredStat(HarnessContext ctx, PartyMember template)
    {
        // Ids of all core stats; each Spread tallies picks over exactly these.
        var stats = GameDatabase.Instance.CoreStatDb.All.Select(s => s.id).ToList();
        string Show(Dictionary<string, int> counts) =>
            string.Join(", ", counts.Select(kv => $"{kv.Key} {kv.Value}"));

        // how 10000 evenly spaced picks fall over the stats
        Dictionary<string, int> Spread(PartyMember picker)
        {
            // Roll values (i + 0.5) / 10000 run evenly from 0.00005 to 0.99995, so the counts are
            // exact, not random. They show each stat's share of the picks.
            var counts = stats.ToDictionary(s => s, s => 0);
            for (var i = 0; i < 10000; i++)
                counts[PartyMemberGenerator.PickRecruitStat(picker, stats, (i + 0.5f) / 10000f)]++;
            return counts;
        }

        // a bird recruit with no origin that would change its picks
        var weight = MasterSettings.Instance.gameBalance.Leveling.raceFavoredStatWeight;
        var raced = RunSaveService.CloneMember(template);
        // hawk makes the member a bird. Clearing the personality and dropping autodidactic leaves
        // the race as the only influence on picks.
        raced.Appearance = "hawk"; // a bird
        raced.Personality = null;
        raced.AllKnownPassives.Remove("autodidactic");
        // The favored share is weight / ((n − 1) + weight). For example, six stats and weight 1.5
        // give 1.5 / 6.5 ≈ 23%.
        var lean = weight / ((stats.Count - 1) + weight);
        var birdSpread = Spread(raced);
        var expected = 10000f * lean;
        ctx.Check(weight > 1f && weight <= 1.5f,
            "the race lean is slight (Leveling.raceFavoredStatWeight over 1, at most 1.5)",
            weight.ToString());
        // Feet must get about 10000 × lean picks and each other stat 10000 / (n − 1 + weight).
        // With six stats and weight 1.5 that is about 2308 and 1538, give or take 2.
        ctx.Check(PartyRaces.FavoredStat(raced) == "feet" && Near(birdSpread["feet"], expected) &&
                  stats.Where(s => s != "feet").All(s => Near(birdSpread[s], 10000f / (stats.Count - 1 + weight))),
            $"a bird recruit's points lean toward Feet ({lean:P0} instead of 1 in {stats.Count})",
            Show(birdSpread));

        // An Autodidactic origin beats the race
        var scholar = RunSaveService.CloneMember(raced);
        // An active autodidactic personality must undo the race lean, giving each stat 10000 / n
        // picks.
        scholar.Personality = new PassiveInstance { passiveId = "autodidactic", Owner = scholar, isActive = true };
        var scholarSpread = Spread(scholar);
        ctx.Check(stats.All(s => Near(scholarSpread[s], 10000f / stats.Count)),
            "an Autodidactic bird's points spread evenly", Show(scholarSpread));

        // A member whose body belongs to no race
        var raceless = RunSaveService.CloneMember(raced);
        // A name in no race's body list leaves FavoredStat null, so picks must spread evenly.
        raceless.Appearance = "harness_no_such_body";
        var racelessSpread = Spread(raceless);
        ctx.Check(PartyRaces.FavoredStat(raceless) == null &&
                  stats.All(s => Near(racelessSpread[s], 10000f / stats.Count)),
            "a member with no race spreads points evenly", Show(racelessSpread));

        // All twelve get spent, even though they go to the same place
        var before = raced.StatPointInvestments.Values.Sum();
        raced.UnspentStatPoints = 12;
        // The 12 points must all be placed, leaving none unspent, even if they pile on one stat.
        PartyMemberGenerator.SpendRecruitStatPoints(raced);
        var spent = raced.StatPointInvestments.Values.Sum() - before;
        ctx.Check(raced.UnspentStatPoints == 0 && spent == 12, "a recruit's 12 spare points all get spent",
            $"spent {spent}, left {raced.UnspentStatPoints}");
    }

    /// <summary>
    /// A race defined only as data: its stats land on a new member, its
    /// passive is active, permanent, seen by Lua and kept by the run save,
    /// and it goes once the race stops granting it.
    /// </summary>
    private static void CheckCustomRace(HarnessContext ctx, PartyMember template)
    {
        // A race that exists only in this object: +2 arms, −1 brains, the Execute passive, and a
        // body name no variant uses.
        var race = new PartyRaces.Race
        {
            id = "harness_newt",
            name = "Newt",
            stats = new Dictionary<string, float> { ["arms"] = 2f, ["brains"] = -1f },
            passives = new List<string> { "Execute" },
            bodies = new List<string> { "harness_newt_body" },
        };
        // Define registers the race and returns whatever Restore needs to undo that, which the
        // finally block does.
        var defined = PartyRaces.Define(race);
        try
        {
            var member = RunSaveService.CloneMember(template);
            member.Appearance = "harness_newt_body";
            // Removing execute first makes sure any copy found later came from the race.
            member.AllKnownPassives.Remove("execute");
            // Base stats before and after ApplyStartingStats; only the race's deltas may appear.
            var arms = member.GetBaseStat("arms");
            var brains = member.GetBaseStat("brains");
            PartyRaces.ApplyStartingStats(member);
            ctx.Check(member.GetBaseStat("arms") == arms + 2 && member.GetBaseStat("brains") == brains - 1,
                "a data-made race's stats land on a new member (+2 Arms, -1 Brains)",
                $"arms {arms}->{member.GetBaseStat("arms")}, brains {brains}->{member.GetBaseStat("brains")}");

            // The passive must be active and also listed among the permanent passives.
            var worn = member.GetAllActivePassives().Any(p => p.passiveId == "execute");
            var kept = member.GetPermanentPassiveInstances().Any(p => p.passiveId == "execute");
            // The Lua wrapper must see the passive and report the race id.
            var scripted = new PartyMemberLua(member);
            ctx.Check(worn && kept && scripted.hasPassive("execute") && scripted.getRace() == race.id,
                "a race's passive is on, listed as permanent and seen by Lua",
                $"active {worn}, permanent {kept}, lua {scripted.hasPassive("execute")}, race {scripted.getRace()}");

            // It survives the run save once, with its own counters
            member.AllKnownPassives["execute"].persistentVariables["stacks"] = MoonSharp.Interpreter.DynValue.NewNumber(3);
            var restored = RunSaveService.CloneMember(member);
            restored.AllKnownPassives.TryGetValue("execute", out var kept2);
            var copies = restored.GetAllActivePassives().Count(p => p.passiveId == "execute");
            // The clone must hold exactly one active copy, flagged grantedByRace, still carrying
            // stacks 3.
            ctx.Check(kept2 != null && kept2.grantedByRace && copies == 1 &&
                      kept2.persistentVariables.TryGetValue("stacks", out var stacks) && stacks.Number == 3,
                "a race passive survives the run save once, with its counters",
                $"{copies} copies, kept {kept2 != null}");

            // and goes when the race stops granting it
            race.passives.Clear();
            var gone = !restored.GetAllActivePassives().Any(p => p.passiveId == "execute") &&
                       !restored.AllKnownPassives.ContainsKey("execute");
            ctx.Check(gone, "a passive the race stops granting is dropped");
        }
        finally
        {
            // Undoes Define, so this race does not leak into later checks.
            PartyRaces.Restore(race, defined);
        }
    }

    /// <summary>
    /// Checks that each core stat, minus the points invested in it, equals the stat's start value.
    /// The race's favored stat gets one more.
    /// </summary>
    private static void CheckRaceStartingStats(HarnessContext ctx, PartyMember member)
    {
        var race = PartyRaces.Of(member);
        // favored stays null when the member has no race or its race is not in RaceStats, and the
        // check then fails.
        RaceStats.TryGetValue(race?.id ?? string.Empty, out var favored);
        var wrong = new List<string>();
        foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
        {
            var key = stat.id.ToLowerInvariant();
            // Investments are matched without regard to case and summed, in case a stat is stored
            // under more than one spelling.
            var spent = member.StatPointInvestments
                .Where(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                .Sum(kv => kv.Value);
            var start = stat.start + (key == favored ? 1 : 0);
            // Base value minus investments. For example, a bird with feet start 3, 2 points
            // invested and base 6 gives 4, which equals 3 + 1.
            var fromStart = member.GetBaseStat(key) - spent;
            if (fromStart != start) wrong.Add($"{key} {fromStart} (want {start})");
        }

        ctx.Check(favored != null && wrong.Count == 0,
            $"{member.Name} the {race?.name ?? "?"} ({member.Appearance}) starts with +1 {favored}",
            wrong.Count == 0 ? "" : string.Join(", ", wrong));
    }

    /// <summary>
    /// How many opaque pixels within <paramref name="thickness"/> steps of
    /// the sprite's edge are not pure black: a solid outline counts none.
    /// </summary>
    private static int NotBlackNearEdge(Sprite sprite, int thickness)
    {
        var tex = sprite.texture;
        var r = sprite.textureRect;
        int w = (int)r.width, h = (int)r.height;
        var pixels = PixelsOf(tex);
        // Rows are not flipped here. Distances are the same either way up, so the count does not
        // change.
        Color32 At(int x, int y) => pixels[((int)r.y + y) * tex.width + (int)r.x + x];
        // Outside the rect counts as clear, so opaque texels on the frame's border count as edge
        // texels.
        bool Solid(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && At(x, y).a > 0;

        // each opaque pixel's distance to the nearest clear one
        var distance = new int[w, h];
        var queue = new Queue<(int X, int Y)>();
        // Seeds the search with every opaque texel that has a clear 4-neighbour, at distance 1.
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
            if (Solid(x, y) && (!Solid(x - 1, y) || !Solid(x + 1, y) || !Solid(x, y - 1) || !Solid(x, y + 1)))
            {
                distance[x, y] = 1;
                queue.Enqueue((x, y));
            }

        var missed = 0;
        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            var color = At(x, y);
            // Any red, green or blue above 0 counts as a miss, however faint.
            if (color.r != 0 || color.g != 0 || color.b != 0) missed++;
            // Stops spreading at the outline depth. With thickness 4, texels 1 to 4 steps in are
            // checked.
            if (distance[x, y] >= thickness) continue;

            // The search moves only through opaque texels not yet reached, so each texel is
            // counted once.
            foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                if (Solid(nx, ny) && distance[nx, ny] == 0)
                {
                    distance[nx, ny] = distance[x, y] + 1;
                    queue.Enqueue((nx, ny));
                }
        }

        return missed;
    }

    /// <summary>
    /// Both frames are read from a's texture, so they must lie on the same sheet.
    /// </summary>
    private static (int Changed, int Elsewhere) Differences(Sprite a, Sprite b)
    {
        var pa = a.texture.GetPixels32();
        var ra = a.textureRect;
        var rb = b.textureRect;
        int w = (int)ra.width, h = (int)ra.height;
        int wa = a.texture.width;
        var changed = 0;
        var elsewhere = 0;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var ca = pa[((int)ra.y + y) * wa + (int)ra.x + x];
                var cb = pa[((int)rb.y + y) * wa + (int)rb.x + x];
                // An opacity flip counts as changed. A colour change on a texel opaque in both
                // counts as elsewhere.
                if ((ca.a > 0) != (cb.a > 0)) changed++;
                else if (ca.a > 0 && (ca.r != cb.r || ca.g != cb.g || ca.b != cb.b)) elsewhere++;
            }
        }

        return (changed, elsewhere);
    }

    /// <summary>
    /// The texture last read, and its pixels. Static, so every helper that calls PixelsOf shares
    /// this one cache.
    /// </summary>
    private static Texture2D pixelsTex;
    private static Color32[] pixels;

    /// <summary>
    /// The last texture's pixels, kept so a sheet's frames don't copy the
    /// whole texture again each time.
    /// </summary>
    private static Color32[] PixelsOf(Texture2D tex)
    {
        // Compares by reference. Only one texture is cached, so alternating between two sheets
        // copies the pixels each time.
        if (tex != pixelsTex)
        {
            pixelsTex = tex;
            pixels = tex.GetPixels32();
        }

        return pixels;
    }

    /// <summary>
    /// Counts texels that differ between two sprites, which may sit on different textures. Alpha
    /// must match, and colour must match where opaque. a's size is used for both.
    /// </summary>
    private static int TexelsDiffer(Sprite a, Sprite b)
    {
        var pa = a.texture.GetPixels32();
        var pb = b.texture.GetPixels32();
        var ra = a.textureRect;
        var rb = b.textureRect;
        int w = (int)ra.width, h = (int)ra.height;
        var differ = 0;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var ca = pa[((int)ra.y + y) * a.texture.width + (int)ra.x + x];
                var cb = pb[((int)rb.y + y) * b.texture.width + (int)rb.x + x];
                if (ca.a != cb.a || (ca.a > 0 && (ca.r != cb.r || ca.g != cb.g || ca.b != cb.b))) differ++;
            }
        }

        return differ;
    }

    /// <summary>
    /// How many pieces the sprite's opaque part comes in, 8-connected: a
    /// hat or speck that floats loose of the body counts as its own piece.
    /// </summary>
    private static int Pieces(Sprite sprite)
    {
        var tex = sprite.texture;
        var r = sprite.textureRect;
        int w = (int)r.width, h = (int)r.height;
        var px = PixelsOf(tex);
        bool Solid(int x, int y) => x >= 0 && y >= 0 && x < w && y < h &&
                                    px[((int)r.y + y) * tex.width + (int)r.x + x].a > 0;

        // Marks texels already given to a piece, so each texel starts or joins at most one.
        var seen = new bool[w, h];
        var stack = new Stack<(int X, int Y)>();
        var count = 0;
        // Each unmarked opaque texel starts a new piece. A stack-based fill then claims everything
        // 8-connected to it. A fully clear frame returns 0.
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            if (!Solid(x, y) || seen[x, y]) continue;
            count++;
            seen[x, y] = true;
            stack.Push((x, y));
            while (stack.Count > 0)
            {
                var (cx, cy) = stack.Pop();
                for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                    if (Solid(cx + dx, cy + dy) && !seen[cx + dx, cy + dy])
                    {
                        seen[cx + dx, cy + dy] = true;
                        stack.Push((cx + dx, cy + dy));
                    }
            }
        }

        return count;
    }

    // A frame's scale over the 64-pixel-tall reference grid
    private static float Grid(Sprite frame) => frame.rect.height / 64;
    /// <summary>
    /// Two grid texels, rounded: 2 at scale 1, 4 at scale 2.
    /// </summary>
    private static int Outline(Sprite frame) => Mathf.RoundToInt(2 * Grid(frame));
    /// <summary>
    /// Full frame height; passed as the row, it makes OpaqueAbove count the whole frame.
    /// </summary>
    private static int Rows(Sprite frame) => (int)frame.rect.height;

    /// <summary>
    /// Counts opaque texels in the top `row` rows, reading down from the top of the rect. This
    /// helper reads the texture directly rather than through the cache.
    /// </summary>
    private static int OpaqueAbove(Sprite sprite, int row)
    {
        var tex = sprite.texture;
        var r = sprite.textureRect;
        int w = (int)r.width, h = (int)r.height;
        var px = tex.GetPixels32();
        var count = 0;
        for (var y = 0; y < row; y++)
            for (var x = 0; x < w; x++)
                if (px[((int)r.y + h - 1 - y) * tex.width + (int)r.x + x].a > 0)
                    count++;
        return count;
    }

    /// <summary>Whether a count out of the 10000 picks is within two of what was expected.</summary>
    private static bool Near(int count, float expected) => Mathf.Abs(count - expected) <= 2f;
}
