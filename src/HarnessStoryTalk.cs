/*
 * Drives a new run through the story's talk layer and checks it. It forces the story, dialogue
 * gate, chatter and silent blip counting on, starts a run from a fixed seed, and runs data checks
 * that need no battle. Four battle passes follow in order: a first and a second Peacock meeting, a
 * normal fight, and one with the story override cleared. Each step yields a coroutine and then
 * tests ctx.Passed, so the first failure ends the chain. The static flags are shared state: the
 * finally block puts two back to their saved values and sets the rest to fixed values.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Story Layer 3: talk. Bosses have voice and say names, chatter lines have
/// personalities, lines can shake words, each voice sounds different, a normal
/// fight opens with one line, and the story never draws an ExpeditionRNG unit.
/// </summary>
public static class HarnessStoryTalk
{
    /// <summary>
    /// Fixed seed handed to StartNewRun, so each pass starts from the same run.
    /// </summary>
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Layer B must be showing this pass.
        Story.ForceEnabled = true;
        StoryInterludes.HarnessSkip = true;
        // The previous value is kept so the finally block can put it back rather than leave it
        // forced on.
        var recorded = ProfileService.ForceRecordInBatchMode;
        ProfileService.ForceRecordInBatchMode = true;
        var gate = BattleDialogue.ForceGate;
        BattleDialogue.ForceGate = true;
        StoryBattle.HarnessAlwaysChatter = true;
        VoiceBlips.CountSilent = true;
        try
        {
            // Waits up to 60 seconds for the title screen before starting the run.
            yield return ctx.WaitUntil(
                () => Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.StartNewRun(ctx, Seed);
            if (!ctx.Passed) yield break;

            CheckData(ctx);
            NarratorStrip.Clear();

            // Order matters: the second meeting expects the intro already marked seen by the
            // first, and NobodyWatching clears the story override, so it must come last.
            yield return FirstMeeting(ctx);
            if (!ctx.Passed) yield break;
            yield return SecondMeeting(ctx);
            if (!ctx.Passed) yield break;
            yield return OneBarkAFight(ctx);
            if (!ctx.Passed) yield break;
            yield return NobodyWatching(ctx);
        }
        finally
        {
            StoryInterludes.HarnessSkip = false;
            // Reset to null, the unforced state, not to whatever it held before the scenario.
            Story.ForceEnabled = null;
            BattleDialogue.ForceGate = gate;
            StoryBattle.HarnessAlwaysChatter = false;
            VoiceBlips.CountSilent = false;
            ProfileService.ForceRecordInBatchMode = recorded;
        }
    }

    // --- Pure checks (no battle needed) ---
    private static void CheckData(HarnessContext ctx)
    {
        // Example: spans index the visible text "a bc d e", not the returned string, so "bc" is 2
        // to 4 (end exclusive) and "e" is 7 to 8 even though the colour tag adds characters before
        // it. Gold becomes a colour tag, while shake and wave tags are removed and reported as
        // spans.
        var shaken = DialogueText.Parse(
            "a <shake>bc</shake> <gold>d</gold> <wave>e</wave>", out var shake);
        ctx.Check(shaken == "a bc <color=#FFD84A>d</color> e"
                  && shake.Count == 2 && shake[0].shake
                  && shake[0].start == 2 && shake[0].end == 4
                  && !shake[1].shake && shake[1].start == 7 && shake[1].end == 8,
            "line effects parse: shake and wave spans, colour shortcuts",
            shaken + " / " + string.Join(",", shake.Select(s => $"{s.start}-{s.end}" + (s.shake ? "s" : "w"))));

        // Distinct voices: boss, friend and each race put a different note up.
        ctx.Check(VoiceBlips.For("zu") != VoiceBlips.For("friend")
                  && VoiceBlips.For(null, "bird") != VoiceBlips.For(null, null),
            "voices.json gives bosses, the friend and each race their own voice");

        // Every boss speech is coherent with the formation it is fought in, and
        // points only at characters that exist.
        var bossProblems = new List<string>();
        // Each key is both a boss id and the formation id it is fought in; the value carries the
        // intro and fall speeches as JSON.
        foreach (var id in Story.Bosses)
        {
            var header = GameDatabase.Instance.GetFormation(id.Key);
            if (header == null) { bossProblems.Add(id.Key + ": no such formation"); continue; }
            // The enemy ids in this formation are the only non-party speakers a speech may name.
            var enemies = header.Json.enemySlots.Select(s => s.enemyId).ToHashSet();
            foreach (var beat in new[] { id.Value.intro, id.Value.fall })
            {
                if (beat == null) continue;
                // The "..first[*]" and "..after[*]" paths search at any depth, so every line in
                // either list is checked. A line is an array whose first item is the speaker and
                // second the text.
                foreach (var who in beat.SelectTokens("..first[*]")
                             .Concat(beat.SelectTokens("..after[*]")))
                {
                    var speaker = who[0]?.Value<string>();
                    // A missing speaker counts as a problem too; "party:" speakers are accepted
                    // without further lookup.
                    if (speaker == null || (!speaker.StartsWith("party:") && !enemies.Contains(speaker)))
                        bossProblems.Add(id.Key + ": speaker " + speaker);
                }
            }
        }
        // Also fails when fewer than 8 bosses are loaded, so an empty table can't pass vacuously.
        ctx.Check(Story.Bosses.Count >= 8 && bossProblems.Count == 0,
            "every boss speech's formation and speakers are real",
            $"{Story.Bosses.Count} bosses; {string.Join(", ", bossProblems)}");

        // personalities.json under StreamingAssets/Data is read as a flat array of strings.
        var personalities = JArray.Parse(System.IO.File.ReadAllText(
                System.IO.Path.Combine(Application.streamingAssetsPath, "Data", "personalities.json")))
            .Values<string>().ToHashSet();
        // Only lines whose "when" has a "personality" key are tested; lines without one pass.
        var badLines = Story.ChatterLines
            .Where(l => l.when != null && l.when.TryGetValue("personality", out var p)
                        && !personalities.Contains(p.Value<string>()))
            .Select(l => l.id).ToList();
        ctx.Check(Story.ChatterLines.Count >= 25 && badLines.Count == 0,
            "every chatter line's personality is real",
            $"{Story.ChatterLines.Count} lines; {string.Join(", ", badLines)}");
    }

    // --- In battle ---

    /// <summary>
    /// The start of a boss fight: the Peacock speaks first in its voice, the
    /// leader answers naming the friend, each line dismissed with Confirm, then
    /// the Peacock again with one word shaken. Then the fight: one bark over a
    /// party member, and the Peacock's last words before the rewards.
    /// None of the speech draws an ExpeditionRNG unit.
    /// </summary>
    private static IEnumerator FirstMeeting(HarnessContext ctx)
    {
        // Nothing has been seen yet, so picking the intro should return the full speech with at
        // least three lines and the seen id "boss.zu.intro".
        var first = Story.PickSpeech("zu", "intro");
        if (!ctx.Check(first != null && first.lines.Count >= 3 && first.seenId == "boss.zu.intro",
                "the Peacock's first meeting is its whole speech",
                first == null ? "none" : $"{first.seenId}: {first.lines.Count}"))
            yield break;

        // Counter snapshots; the later checks compare against these, so earlier activity in the
        // run doesn't matter.
        var linesBefore = StoryBattle.BossLinesSaid;
        var barksBefore = StoryBattle.BarksSaid;
        var blipsBefore = VoiceBlips.Played;
        // Entry runs as a separate coroutine on the host instead of being yielded, so this method
        // can answer the opening speech while entry is still under way.
        var enter = HarnessFlows.EnterFormation(ctx, "zu");
        Object.FindAnyObjectByType<HarnessHost>().StartCoroutine(enter);
        yield return ctx.WaitUntil(() => BattleDialogue.IsOpen, 60f,
            "the Peacock speaks before the first turn");
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        // May be null if the formation has no "zu" enemy; the speaker check then fails rather than
        // throwing.
        var zu = bc.enemyUnits.FirstOrDefault(e => e.enemyMember?.enemyHeader?.Id == "zu");
        var leader = bc.playerUnits[0];

        var draws = 0;
        var drawn = new List<string>();
        // Only draws made before the battle clock starts are recorded. Visual draws are listed but
        // not counted, so only gameplay streams make the count non-zero.
        void OnDrawn(ExpeditionRNG.RNGType type, long _)
        {
            if (bc.battleInProgress) return;
            drawn.Add(type.ToString());
            if (type != ExpeditionRNG.RNGType.Visual) draws++;
        }
        // Unsubscribed in the finally block, so an early yield break doesn't leave the handler
        // attached.
        ExpeditionRNG.Drawn += OnDrawn;
        try
        {
            ctx.Check(BattleDialogue.Speaker == zu && BattleDialogue.Line == first.lines[0].Item2
                      && BattleDialogue.SpeakerName == "Peacock",
                "first the Peacock, under its revamp name", BattleDialogue.SpeakerName + ": " + BattleDialogue.Line);
            ctx.Check(!bc.battleInProgress, "the clock hasn't started");
            // The pause lets the typewriter run long enough to play some blips.
            yield return ctx.Wait(0.6f);
            ctx.Check(VoiceBlips.Played > blipsBefore, "it types out in the Peacock's voice", (VoiceBlips.Played - blipsBefore).ToString());
            yield return ctx.Screenshot("boss_intro_peacock");

            yield return NextLine(ctx);
            yield return ctx.WaitUntil(() => BattleDialogue.IsOpen && BattleDialogue.Speaker == leader, 3f,
                "Confirm: the leader answers");
            if (!ctx.Passed) yield break;
            // The expected text is built from the friend's current name, so a renamed friend still
            // matches.
            ctx.Check(BattleDialogue.Line == "They took " + Story.TheFriend.name + ".",
                "naming the friend", BattleDialogue.Line);
            yield return ctx.Wait(0.6f);
            yield return ctx.Screenshot("boss_intro_leader");

            yield return NextLine(ctx);
            yield return ctx.WaitUntil(() => BattleDialogue.IsOpen && BattleDialogue.Speaker == zu, 3f,
                "then the Peacock again");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(1.2f);

            // With no panel the array is empty and the shake check fails.
            var fx = BattleDialogue.PanelRect != null
                ? BattleDialogue.PanelRect.GetComponentsInChildren<DialogueTextFx>() : new DialogueTextFx[0];
            ctx.Check(fx.Any(f => f.HasEffects) && !BattleDialogue.Line.Contains("<shake>"),
                "its <shake> word trembles (the tag doesn't show)", BattleDialogue.Line);
            yield return ctx.Screenshot("boss_intro_shake");

            // Up to eight rounds of 0.4 seconds, pressing Confirm only while a line is open,
            // stopping as soon as the battle starts.
            for (var i = 0; i < 8 && !bc.battleInProgress; i++)
            {
                yield return ctx.Wait(0.4f);
                if (!BattleDialogue.IsOpen) continue;
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            yield return ctx.WaitUntil(() => bc.battleInProgress, 5f, "then the fight begins");
            if (!ctx.Passed) yield break;
        }
        finally { ExpeditionRNG.Drawn -= OnDrawn; }

        // Zero means the speech drew only visual RNG before the fight began.
        ctx.Check(draws == 0, "the speech draws no gameplay RNG", $"{draws}: {string.Join(", ", drawn)}");
        // Every intro line must have been said once and the speech recorded as seen exactly once.
        ctx.Check(StoryBattle.BossLinesSaid == linesBefore + first.lines.Count
                  && ProfileService.StorySeenCount("boss.zu.intro") == 1,
            "every line said, counted seen once", (StoryBattle.BossLinesSaid - linesBefore).ToString());

        // The fight's own one bark: over a party member, not over the boss.
        yield return ctx.WaitUntil(() => StoryBattle.BarksSaid > barksBefore, 4f,
            "a party member barks at the boss");
        if (!ctx.Passed) yield break;
        // The bark must come from a boss-prefixed line and be spoken by a player unit, not the
        // boss.
        ctx.Check(StoryBattle.LastBarkId.StartsWith("boss.") && StoryBattle.LastBarkSpeaker is BattlePlayer,
            "a boss_start line over a party member", StoryBattle.LastBarkId);
        yield return ctx.WaitUntil(() => BattleDialogue.Barks.Any(b => b.Unit == StoryBattle.LastBarkSpeaker), 3f,
            "its bubble shows");
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("boss_chatter");

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // The fight is let run once, only to see the Peacock's words last.
        foreach (var u in bc.playerUnits) u.CurrHP = u.MaxHP;
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;

        yield return ctx.WaitUntil(() => BattleDialogue.IsOpen, 10f, "the Peacock's last words");
        if (!ctx.Passed) yield break;
        // The exact fall line is expected, spoken by the same Peacock unit found at the start.
        ctx.Check(BattleDialogue.Speaker == zu && BattleDialogue.Line == "Not... the tail...",
            "from its remains", BattleDialogue.Line);
        ctx.Check(BattleView.Instance != null && !BattleView.Instance.IsVictoryScreenShowing,
            "before the rewards");
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("boss_fall_peacock");
        yield return NextLine(ctx);
        yield return FinishVictory(ctx);
    }

    /// <summary>
    /// Meeting the Peacock again: it says one of its short lines before the
    /// fight, then the fight runs and its last words may come again.
    /// </summary>
    private static IEnumerator SecondMeeting(HarnessContext ctx)
    {
        var linesBefore = StoryBattle.BossLinesSaid;

        var talk = HarnessFlows.EnterFormation(ctx, "zu");
        Object.FindAnyObjectByType<HarnessHost>().StartCoroutine(talk);
        yield return ctx.WaitUntil(() => BattleDialogue.IsOpen, 60f, "the Peacock speaks again");
        if (!ctx.Passed) yield break;
        // The repeat lines are the "after" entries of the intro; item one of each entry is its
        // text.
        var rehi = Story.Bosses["zu"].intro["after"].Select(l => l[1].Value<string>()).ToList();
        ctx.Check(rehi.Contains(BattleDialogue.Line), "a second meeting is one of its short lines", BattleDialogue.Line);
        yield return NextLine(ctx);
        yield return ctx.WaitUntil(() => BattleController.Instance.battleInProgress, 5f,
            "and the fight begins after it");
        if (!ctx.Passed) yield break;
        // A second meeting says exactly one boss line, not the full speech.
        ctx.Check(StoryBattle.BossLinesSaid == linesBefore + 1, "one line", (StoryBattle.BossLinesSaid - linesBefore).ToString());

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        // The trailing false makes this wait optional, and the next step presses on only if the
        // panel is open.
        yield return ctx.WaitUntil(() => BattleDialogue.IsOpen, 10f, "its last words again", false);
        if (BattleDialogue.IsOpen) yield return NextLine(ctx);

        yield return FinishVictory(ctx);
    }

    /// <summary>A normal battle: still exactly one bark, and an ally falling is not a second one.</summary>
    private static IEnumerator OneBarkAFight(HarnessContext ctx)
    {
        var expedition = ExpeditionState.Instance;
        // A second member is added when needed so there is an ally to kill later.
        if (expedition.party.PartyMembers.Count < 2)
            expedition.AddPartyMember(PartyMemberGenerator.CreatePartyMemberWithDefaultStats("wizard"));
        // One line a fight is the contract; berserker would make every low-HP
        // turn ring, so it runs quiet here.
        foreach (var m in expedition.party.PartyMembers)
            if (m.AllKnownPassives.TryGetValue("berserker", out var p) && p.isActive)
                p.isActive = false;

        var barksBefore = StoryBattle.BarksSaid;
        // Yielded in full: nothing here waits for Confirm, so the bark count is read once entry is
        // done.
        yield return HarnessFlows.EnterFormation(ctx, "four_soldiers_two_bulldogs");
        if (!ctx.Passed) yield break;
        // Chatter is forced on, so exactly one "start." bark is expected.
        ctx.Check(StoryBattle.BarksSaid == barksBefore + 1 && StoryBattle.LastBarkId.StartsWith("start."),
            "a normal fight opens with one bark (chatter forced on)", StoryBattle.LastBarkId);

        // Take somebody down mid-fight: still one bark.
        var bc = BattleController.Instance;
        // Skip(1) passes over the leader; the first living ally is killed, and if none is alive
        // nobody is, and the count is checked anyway.
        var ally = bc.playerUnits.Skip(1).FirstOrDefault(p => p.IsAlive());
        if (ally != null) bc.KillUnit(ally);
        yield return ctx.Wait(1.5f);
        ctx.Check(StoryBattle.BarksSaid == barksBefore + 1, "an ally's fall after it says nothing more: one bark a fight",
            (StoryBattle.BarksSaid - barksBefore).ToString());

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // Only the leader is healed before the win.
        bc.playerUnits[0].CurrHP = bc.playerUnits[0].MaxHP;
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return FinishVictory(ctx);
    }

    /// <summary>Layer 3 is gated too: with Layer B off a fight opens in silence.</summary>
    private static IEnumerator NobodyWatching(HarnessContext ctx)
    {
        // With the override cleared, the story falls back to its own state, which this pass
        // expects to be off.
        Story.ForceEnabled = null;
        var lines = BattleDialogue.LinesShown;
        var boss = StoryBattle.BossLinesSaid;
        var barks = StoryBattle.BarksSaid;
        yield return HarnessFlows.EnterFormation(ctx, "zu");
        if (!ctx.Passed) yield break;
        // All three counters must be unchanged: no dialogue line, boss line or bark.
        ctx.Check(BattleDialogue.LinesShown == lines && StoryBattle.BossLinesSaid == boss && StoryBattle.BarksSaid == barks,
            "where nobody watches the boss says nothing and nobody barks");
    }

    // --- Pieces ---

    private static IEnumerator NextLine(HarnessContext ctx)
    {
        // Presses Confirm up to four times, about 0.45 seconds apart, stopping once the panel
        // closes or the line or speaker changes, so an already-advanced line isn't skipped.
        var saying = BattleDialogue.Line;
        var who = BattleDialogue.Speaker;
        for (var i = 0; i < 4 && BattleDialogue.IsOpen && BattleDialogue.Line == saying && BattleDialogue.Speaker == who; i++)
        {
            yield return ctx.Wait(0.3f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.15f);
        }
    }

    // A boss but not an act clear: keep the expedition rolling.
    private static IEnumerator FinishVictory(HarnessContext ctx)
    {
        // Waits up to 30 seconds for the victory screen.
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        var expedition = ExpeditionState.Instance;
        // Both are cleared before Confirm is pressed on the rewards screen.
        expedition.PendingActClear = false;
        expedition.PendingBossRewardIds.Clear();
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        var menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        // Up to 24 one-second rounds. The loop ends when the controller or field menu is gone or
        // the victory flow stops. A level-up panel is cleared by zeroing the selected member's
        // points and finishing stat entry; anything else gets Confirm.
        for (var i = 0; i < 24; i++)
        {
            yield return ctx.Wait(1f);
            if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive) break;
            if (menu.IsLevelUpPanelActive)
            {
                var m = menu.GetSelectedEntry()?.partyMember;
                if (m != null) m.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
            }
            else yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }
        // Done only when the battle controller is gone, the map is ready and the map tracker is
        // unlocked.
        yield return ctx.WaitUntil(
            () => BattleController.Instance == null && HarnessFlows.MapReady() && !Map.MapPlayerTracker.Instance.Locked,
            30f, "back on the map");
        yield return ctx.Wait(0.5f);
    }
}
