using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The archive: every document's id, series, order, and any milestone its requirement names exists;
/// a chest hands over the next one on a screen of its own, the series' line first; a document behind
/// a milestone waits for it; and the Encyclopedia's ARCHIVE section lists every one in the story's
/// order, and opens the panel for it as if it were a card.
/// </summary>
public static class HarnessStoryArchive
{
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // ForceEnabled and HarnessSkip are set before anything runs and restored in the finally
        // block, so a failed check or an early yield break never leaks them into other scenarios.
        Story.ForceEnabled = true;
        StoryInterludes.HarnessSkip = true;
        // Keep the prior value so the finally block can restore it rather than assume false.
        var recorded = ProfileService.ForceRecordInBatchMode;
        ProfileService.ForceRecordInBatchMode = true;
        try
        {
            yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
                60f, "title screen loads");
            if (!ctx.Passed) yield break;

            CheckData(ctx);

            yield return HarnessFlows.StartNewRun(ctx, Seed);
            if (!ctx.Passed) yield break;
            NarratorStrip.Clear();

            // The first act-one document with no requirement is taken as the series' opening one;
            // First throws if none exists.
            var first = Story.Documents.First(d => d.act == 1 && d.requires == null);
            ctx.Check(Story.NextDocument(1)?.id == first.id, "Eden's first document is next", Story.NextDocument(1)?.id);

            // The first chest hands over the series' first document.
            yield return OpenChest(ctx, first, "archive_chest_doc");
            if (!ctx.Passed) yield break;
            ctx.Check(ProfileService.HasDocument(first.id), "it's in the Archive");

            var second = Story.NextDocument(1);
            ctx.Check(second != null && second.order > first.order, "the next one in order follows", second?.id);

            // The second, then the chest whose loot is the crystal shard, when the run offers it.
            yield return OpenChest(ctx, second, null);
            if (!ctx.Passed) yield break;
            // The shard chest only runs when the run offers shards and the wind crystal is not
            // already held, so the third document is checked conditionally.
            if (Rift.ShardsOffered(ExpeditionState.Instance) && !ExpeditionState.Instance.HasKeyItem("crystal_wind"))
            {
                var third = Story.NextDocument(1);
                yield return OpenChest(ctx, third, "archive_shard_doc", takeShard: true);
                if (!ctx.Passed) yield break;
                ctx.Check(ExpeditionState.Instance.HasKeyItem("crystal_wind") && ProfileService.HasDocument(third.id), "the shard taken and the document found");
            }

            // A document behind a milestone, and the milestone not yet earned. Every document of the
            // first act that needs nothing is marked found, so the next chest has nothing to hand over
            // until the milestone is earned.
            var locked = Story.Documents.FirstOrDefault(d => d.act == 1 && d.requires != null);
            // Marking every unrequired act-one document found leaves only milestone-locked ones,
            // so NextDocument(1) must return null until the milestone is met.
            foreach (var earlier in Story.Documents.Where(d => d.act == 1 && d.requires == null)) ProfileService.AddDocument(earlier.id);
            ctx.Check(locked != null && Story.NextDocument(1) == null, "a document behind a milestone waits for it", locked?.id);

            yield return OpenChest(ctx, null, null);
            if (!ctx.Passed) yield break;
            // Setting runsWon to 1 stands in for earning the milestone; it is reset to 0 straight
            // after so later checks see the run as unwon.
            ProfileService.Profile.runsWon = 1;
            ctx.Check(Story.NextDocument(1)?.id == locked?.id, "once earned, it's next", Story.NextDocument(1)?.id);
            ProfileService.Profile.runsWon = 0;

            yield return Encyclopedia(ctx);
        }
        finally
        {
            StoryInterludes.HarnessSkip = false;
            Story.ForceEnabled = null;
            ProfileService.ForceRecordInBatchMode = recorded;
        }
    }

    // --- the content ---

    static void CheckData(HarnessContext ctx)
    {
        var docs = Story.Documents;
        // Fifteen is a floor, not an exact count, so adding documents never breaks this check.
        ctx.Check(docs.Count >= 15 && docs.Select(d => d.id).Distinct().Count() == docs.Count,
            "documents.json loads, ids unique", docs.Count.ToString());
        var orphans = docs.Where(d => Story.SeriesInfo(d.series) == null).Select(d => d.id).ToList();
        ctx.Check(orphans.Count == 0, "every document's series is defined", string.Join(", ", orphans));
        var empty = docs.Where(d => string.IsNullOrWhiteSpace(d.title) || string.IsNullOrWhiteSpace(d.body) || d.body.Length > 420).Select(d => d.id).ToList();
        ctx.Check(empty.Count == 0, "every document has a title and a body under 420 characters", string.Join(", ", empty));
        // Only a requirement that is a milestone name, possibly prefixed with '!', is looked up.
        var badRequires = docs.Where(d => d.requires != null && d.requires.Type == JTokenType.String && !MilestoneExists(d.requires.ToString().TrimStart('!'))).Select(d => d.id).ToList();
        ctx.Check(badRequires.Count == 0, "every milestone a document waits on exists", string.Join(", ", badRequires));
        ctx.Check(new[] { 1, 2, 3 }.All(a => docs.Count(d => d.act == a) >= 5), "every act has five or more");
    }

    static bool MilestoneExists(string name)
        => JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(Story.Folder, "milestones.json")))[name] != null;

    // --- chest runs ---

    static IEnumerator OpenChest(HarnessContext ctx, Story.Document expected, string shot, bool takeShard = false)
    {
        bool closed = false;
        int draws = 0;
        // The local function is both the handler added to ExpeditionRNG.Drawn and the one removed,
        // so the same delegate is unsubscribed.
        void CountDraw(ExpeditionRNG.RNGType type, long index) => draws++;
        // Locking the map tracker keeps the player from moving while the event screen takes input;
        // every exit that reaches the end unlocks it.
        Map.MapPlayerTracker.Instance.Locked = true;
        EventScreenController.Show("treasure_chest", () => closed = true);
        var events = EventScreenController.Instance;
        yield return ctx.WaitUntil(() => events.IsTakingInput, 10f, "the chest's screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        if (takeShard)
        {
            // Moving down one entry before confirming picks the shard choice instead of the
            // default loot.
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
            yield return ctx.Wait(0.3f);
        }
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => events.IsTakingInput, 10f, "the loot shows");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        // Taking the document spends no random numbers: what a chest holds depends on the game's
        // progress, not on the run's seed.
        ExpeditionRNG.Drawn += CountDraw;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // A button can take a beat to come up, and the screen leaving the stage outlasts that.
        yield return ctx.Wait(0.8f);
        // Unsubscribe before any early exit below, so later chests and scenarios are never
        // counted.
        ExpeditionRNG.Drawn -= CountDraw;
        if (expected == null)
        {
            // With expected null, the chest must close on its own after the loot, within 5
            // seconds; there is no document screen to confirm.
            yield return ctx.WaitUntil(() => closed, 5f, "with nothing left to find, the chest ends after the loot");
            Map.MapPlayerTracker.Instance.Locked = false;
            yield break;
        }
        yield return ctx.WaitUntil(() => events.IsTakingInput, 10f, "a document turns up");
        if (!ctx.Passed) yield break;
        ctx.Check(draws == 0, "finding it draws no RNG", draws.ToString());
        var text = events.GetComponentsInChildren<TMP_Text>(false).Where(t => t.isActiveAndEnabled).Select(t => t.text).ToList();
        var found = Story.SeriesInfo(expected.series).found;
        ctx.Check(text.Any(t => t.Contains(found)), "with its series' line", found);
        ctx.Check(text.Any(t => t.Contains(expected.title)), "its title as the choice", expected.title);
        var card = UnityEngine.Object.FindAnyObjectByType<EventDetailCard>();
        var cardText = card != null ? card.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text).ToList() : new List<string>();
        // Only the body's first 30 characters are matched, so a wrapped or truncated card still
        // passes; a body shorter than 30 characters makes Substring throw. The detail string is
        // capped at 160 characters.
        ctx.Check(cardText.Any(t => t.Contains(expected.body.Substring(0, 30))), "and its text on the card", string.Join(" | ", cardText).Substring(0, Mathf.Min(160, string.Join(" | ", cardText).Length)));
        if (shot != null)
        {
            yield return ctx.Wait(1.2f);
            yield return ctx.Screenshot(shot);
        }
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => closed, 10f, "the chest closes");
        Map.MapPlayerTracker.Instance.Locked = false;
        yield return ctx.Wait(0.5f);
    }

    // --- the Encyclopedia ---

    static IEnumerator Encyclopedia(HarnessContext ctx)
    {
        // With documents found, the Encyclopedia grows an ARCHIVE section after the bestiary's.
        var census = CollectionCensus.Build();
        var arc = census.categories.FirstOrDefault(c => c.title == "ARCHIVE");
        var enemiesAt = census.categories.FindIndex(c => c.title == "ENEMIES");
        // The index of ARCHIVE must be exactly one past ENEMIES; if ENEMIES is missing, enemiesAt
        // is -1 and ARCHIVE must then be first.
        ctx.Check(arc != null && census.categories.IndexOf(arc) == enemiesAt + 1, "the Encyclopedia has an ARCHIVE section after ENEMIES");
        if (arc == null) yield break;
        ctx.Check(arc.totalCount == Story.Documents.Count && arc.discoveredCount == ProfileService.Archive.Count,
            "listing every document, the found ones found", $"{arc.discoveredCount}/{arc.totalCount}");
        ctx.Check(arc.entries.First().bareId == Story.Documents.First().id, "in the story's order", arc.entries.First().bareId);

        // With the story off there's no Archive section at all.
        Story.ForceEnabled = false;
        ctx.Check(CollectionCensus.Build().categories.All(c => c.title != "ARCHIVE"), "with the story off there's no Archive");
        Story.ForceEnabled = true;

        CursorModeService.RequestKeyboardMode(true);
        // The screen opens at sorting order 2000, with nothing to do when it closes.
        CollectionLogScreen.Open(2000, null);
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindObjectsByType<CollectionLogCell>(FindObjectsSortMode.None).Any(c => c.Entry != null && c.Entry.isDocument), 30f, "the Encyclopedia opens with the Archive's cells");
        if (!ctx.Passed) yield break;

        var cells = UnityEngine.Object.FindObjectsByType<CollectionLogCell>(FindObjectsSortMode.None).Where(c => c.Entry != null && c.Entry.isDocument).ToList();
        var found = cells.First(c => c.Entry.discovered);
        found.OnHovered();
        yield return ctx.Wait(0.3f);

        Transform root = null;
        // root is assigned after D is declared; the null-conditional chain makes D return null
        // instead of throwing if the screen or a path is absent.
        string D(string path) => root?.Find("CollectionCanvas/Content/Detail/" + path)?.GetComponent<TMP_Text>()?.text;
        root = GameObject.Find("CollectionLogScreen")?.transform;
        var doc = found.Entry.document;
        ctx.Check(D("Header/Name") == doc.title, "a found document's title heads the panel", D("Header/Name"));
        ctx.Check(D("Header/Kind") == Story.SeriesInfo(doc.series).name + ", Eden", "its series and act", D("Header/Kind"));
        ctx.Check(D("Body/Description") == doc.body, "and its text below");
        var art = root?.Find("CollectionCanvas/Content/Detail/Header/ArtBack/Art")?.GetComponent<Image>();
        ctx.Check(art != null && art.enabled && art.sprite != null, "with its paper");

        var scroll = root?.GetComponentInChildren<ScrollRect>();
        // Scrolling to the bottom before the screenshot shows the end of the body text.
        if (scroll != null) scroll.verticalNormalizedPosition = 0f;
        yield return ctx.Wait(0.4f);
        yield return ctx.Screenshot("archive_encyclopedia");

        // An unfound one reads ??? -- no title, no text.
        var notYet = cells.FirstOrDefault(c => !c.Entry.discovered);
        if (notYet != null)
        {
            notYet.OnHovered();
            yield return ctx.Wait(0.2f);
            ctx.Check(D("Header/Name") == "???", "an unfound one reads ???", D("Header/Name"));
        }

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);
    }
}
