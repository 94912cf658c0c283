/*
 * Drives the meta-progression through the live UI as one long coroutine. Scenario turns the force
 * switches on. Run then takes a new profile from the title screen through the tutorial run and its
 * unlock reveal, then a second run that ends in a staged death, the UNLOCKS screen, and a third
 * run with a chosen leader. Migration then rewrites the profile file twice and reloads it. Each
 * stage records results through ctx and returns with yield break once ctx.Passed is false, so
 * later stages never act on a screen that failed to appear. The helpers keep no state of their
 * own; they read scene singletons such as ExpeditionState.Instance, which Run re-reads after each
 * run change.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Map;
using TMPro;
using UnityEngine;

/// <summary>
/// The meta-progression, driven through the real UI. A first run is the tutorial with its
/// own seed and script, later runs are cut down from the start, and what a run does - its
/// deeds and its JP - is remembered in the profile once it ends and opens things for the
/// next run. Ends with an old profile being migrated.
/// </summary>
public static class HarnessMetaProgression
{
    /// <summary>
    /// The jobs a new profile must already have open; the eight others are listed inline in Run and
    /// must all be locked.
    /// </summary>
    static readonly string[] Starters = { "warrior", "priest", "thief", "wizard" };

    /// <summary>
    /// Forces the meta layer on (headless batchmode normally turns it off) and restores
    /// the switches once the run is over.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Both switches are set before the first yield, so the title screen and the profile
        // already see the meta layer on when Run makes its first checks.
        MetaProgression.ForceActive = true;
        ProfileService.ForceRecordInBatchMode = true;
        // The finally block also runs when Run stops early through yield break, so the switches
        // are restored on a failed scenario as well as a passing one.
        try
        {
            yield return Run(ctx);
        }
        finally
        {
            // TutorialTips.ForceEnabled is cleared here too, because Run turns it on at several
            // points and an early return can leave it set.
            TutorialTips.ForceEnabled = false;
            MetaProgression.ForceActive = false;
            ProfileService.ForceRecordInBatchMode = false;
            // The second run ends behind a paused clock; the scenarios that follow need it running.
            Time.timeScale = 1f;
        }
    }

    /// <summary>
    /// Runs the stages in a fixed order: each stage relies on the profile state the one before left
    /// behind, such as JP, deeds and unlocks.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(
            () => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
            timeoutSeconds: 60f, "title screen loads");
        // A timed-out wait leaves ctx.Passed false, and this return pattern repeats after every
        // wait whose failure would leave the next steps on the wrong screen.
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        // Keyboard mode is requested before any Press, since the rest of the run navigates menus
        // by key actions.
        CursorModeService.RequestKeyboardMode(true);

        // ---------------------------------------------------- the new profile
        ctx.Check(MetaProgression.Active, "the meta layer is on");
        ctx.Check(MetaProgression.TutorialDue, "a new profile's next run is the tutorial");
        ctx.Check(Starters.All(MetaProgression.IsJobUnlocked), "the four starting jobs are open");
        // Collects any of the eight that report unlocked, so a failure names the offending jobs in
        // its detail text.
        var locked = new[] { "guardian", "monk", "ranger", "witch", "dragoon", "blackguard", "chronomancer", "conjurer" }
            .Where(MetaProgression.IsJobUnlocked).ToList();
        ctx.Check(locked.Count == 0, "the other eight are locked", string.Join(", ", locked));
        // ActsUnlocked is compared to exactly 1 here; after migration the same property reads
        // int.MaxValue.
        ctx.Check(MetaProgression.ActsUnlocked == 1, "only Act 1 is open", MetaProgression.ActsUnlocked.ToString());
        ctx.Check(MetaProgression.RecruitOffersUnlocked == 1, "recruit nodes offer one", MetaProgression.RecruitOffersUnlocked.ToString());
        ctx.Check(!MetaProgression.CanChooseLeader, "no Chosen Leader yet");
        // Each check pairs an open sigil with a locked one, so a profile that opens everything or
        // nothing fails.
        ctx.Check(MetaProgression.IsSigilUnlocked("pummel") && !MetaProgression.IsSigilUnlocked("gear_mastery"),
            "Pummel is open, Gear Mastery is locked");
        ctx.Check(MetaProgression.IsSigilUnlocked("raging_momentum") && !MetaProgression.IsSigilUnlocked("adrenaline"),
            "Raging Momentum is in the Warrior's open nine, Adrenaline waits for Renown 2");

        var tip = TutorialTips.Get("first_expedition");
        // A missing tip gives empty text, so the Contains tests pass and only the null test fails
        // the check.
        var tipText = tip == null ? string.Empty : string.Join(" ", tip.pages);
        // Naming no job, because which ones join when isn't something the tip says.
        ctx.Check(tip != null
                  && !tipText.Contains("Priest") && !tipText.Contains("Wizard"),
            "the first-expedition tip doesn't say which jobs join when", tipText);

        // ---------------------------------------------------- UNLOCKS, before any progress
        var unlocksButton = GameObject.Find("LegacyButton");
        ctx.Check(unlocksButton != null, "the title has an UNLOCKS button");
        if (unlocksButton != null)
        {
            HarnessFlows.Click(unlocksButton);
            // Waiting for a text containing Warrior, not just IsOpen, makes sure the rows are
            // built before the screenshot and the sigil loop read them.
            yield return ctx.WaitUntil(
                () => LegacyScreen.IsOpen && Texts("LegacyScreen").Any(t => t.Contains("Warrior")),
                30f, "UNLOCKS opens");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.4f);
            yield return ctx.Screenshot("legacy_new_profile");

            // Every job keeps at least eleven of its sigils behind its Renown ranks, and
            // every other sigil of its own is open from the start.
            var jobs = MetaProgression.JobsInTreeOrder();
            ctx.Check(jobs.Count == 12, "all 12 jobs are checked for their Renown sigils", jobs.Count.ToString());
            foreach (var job in jobs)
            {
                // Null passive or active lists count as empty, so a job without actives is still
                // checked instead of throwing.
                var sigils = (job.passives ?? new List<string>())
                    .Concat(job.actives ?? new List<string>())
                    .ToList();
                var total = sigils.Count;
                var earned = sigils.Count(MetaProgression.IsSigilUnlocked);
                var lockedOfJob = MetaProgression.LockedSigilsOf(job.id);
                var gated = lockedOfJob.Count;
                // gated must lie between 11 and MaxRank, every locked sigil must be one of the
                // job's own, and the open count must be exactly total minus gated; for example 20
                // sigils with 12 locked pass only with 8 open and a MaxRank of at least 12.
                ctx.Check(gated >= 11 && gated <= MetaProgression.MaxRank && earned == total - gated
                          && lockedOfJob.All(sigils.Contains),
                    $"{job.id}: all but its {gated} Renown sigils open, one per rank",
                    $"{earned} of {total}, {gated} locked, {MetaProgression.MaxRank} ranks");
            }

            // No Defend has been recorded yet, so the Guardian's row must show the deed at 0 of
            // 15.
            yield return HoverRow(ctx, "Job_guardian");
            ctx.Check(Texts("LegacyScreen").Any(t => t.Contains("To unlock:") && t.Contains("Defend 15 times (0/15)")),
                "a locked job names its deed and progress",
                string.Join(" | ", Texts("LegacyScreen").Where(t => t.Contains("unlock"))));
            yield return ctx.Screenshot("legacy_guardian_locked");

            yield return HoverRow(ctx, "Progress");
            yield return ctx.Screenshot("legacy_acts");
            // Cancel must close UNLOCKS and return to the title, because the tutorial run is
            // started from the StartScreen found next.
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.WaitUntil(() => !LegacyScreen.IsOpen, timeoutSeconds: 3f, "Cancel closes UNLOCKS");
            if (!ctx.Passed) yield break;
        }

        // ---------------------------------------------------- the tutorial run
        TutorialTips.ForceEnabled = true;
        // The run is started by calling the title screen's method directly rather than clicking
        // NEW RUN.
        UnityEngine.Object.FindAnyObjectByType<StartScreen>().StartSlayMapRun();
        yield return ctx.WaitUntil(HarnessFlows.MapReady, timeoutSeconds: 60f, "NEW RUN reaches the map");
        if (!ctx.Passed) yield break;

        // leader is the expedition state itself; the party's first member is the character who
        // leads.
        var leader = ExpeditionState.Instance;
        var warrior = leader.party.PartyMembers[0];
        ctx.Check(leader.Meta.tutorial, "the run is the tutorial");
        ctx.Check(leader.seed == MetaProgression.Tutorial.seed, "on the tutorial's own seed", leader.seed.ToString());
        ctx.Check(warrior.currentJob.jobId == "warrior", "the leader is a Warrior", warrior.currentJob.jobId);
        ctx.Check(warrior.Personality?.passiveId == MetaProgression.Tutorial.leader.personality,
            "with the script's personality", warrior.Personality?.passiveId);
        // Actions and passives are joined into one list, so SequenceEqual fails on any second
        // entry of either kind, not only on a missing Raging Momentum.
        var actions = warrior.GetAllLearnedActions().Select(a => a.actionId);
        var passives = warrior.GetAllLearnedPassives().Select(p => p.passiveId);
        var learned = actions.Concat(passives).ToList();
        ctx.Check(learned.SequenceEqual(new[] { "raging_momentum" }),
            "who knows Raging Momentum and nothing else",
            string.Join(", ", (IEnumerable<string>)learned));

        ctx.Check(leader.RunFinalAct == 1 && leader.IsFinalAct, "Act 1 is the run's last", leader.RunFinalAct.ToString());
        ctx.Check(MetaProgression.RecruitOffersThisRun == 1, "one recruit a node this run");
        // lockedJobs is the run's own snapshot; its eight entries must match the eight jobs found
        // locked on the new profile.
        ctx.Check(leader.Meta.lockedJobs.Count == 8, "eight jobs locked this run", string.Join(", ", leader.Meta.lockedJobs));
        // Sums LockedSigilsOf over every job in the database; the run's lockedSigils snapshot must
        // hold that same total.
        var totalRenownSigils = GameDatabase.Instance.GetAll<JobJson>().Sum(j => MetaProgression.LockedSigilsOf(j.id).Count);
        ctx.Check(leader.Meta.lockedSigils.Count == totalRenownSigils,
            $"all {totalRenownSigils} Renown sigils locked this run", leader.Meta.lockedSigils.Count.ToString());
        ctx.Check(leader.Meta.innJobsLocked && !MetaProgression.InnJobsThisRun, "inns change no jobs this run");
        ctx.Check(leader.Meta.autoBattleLocked && !AutoBattle.AvailableThisRun, "no autobattle this run");

        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "first_expedition",
            timeoutSeconds: 10f, "the first-expedition tip comes up");
        if (ctx.Passed)
        {
            yield return ctx.Wait(0.5f);
            yield return ctx.Screenshot("tip_first_expedition");
        }

        // Cancel closes each tip in turn, until none has come up for a while.
        var elapsed = 0f;
        // Bounded at 40 steps. elapsed resets whenever a tip is showing, so the loop ends after
        // about eight quiet 0.3-second waits following the last tip (0.3 + 8 × 0.3 = 2.7), or nine
        // if none ever showed.
        for (var step = 0; step < 40 && elapsed < 2.5f; step++)
        {
            if (TutorialTips.IsShowing)
            {
                elapsed = 0f;
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            }
            yield return ctx.Wait(0.3f);
            elapsed += 0.3f;
        }
        // Forcing is switched off so no further tip interrupts the field menu and battle steps
        // below.
        TutorialTips.ForceEnabled = false;
        yield return ctx.WaitUntil(() => HarnessFlows.FieldMenuOpen(), timeoutSeconds: 10f, "the run opens on the Jobs page", false);

        // The Jobs page lists every Warrior sigil, the locked ones marked as such.
        yield return ctx.Wait(0.8f);
        // Each JobSigilEntry is one sigil row; a row counts as locked when any of its texts,
        // inactive ones included, reads exactly Locked.
        var rows = UnityEngine.Object.FindObjectsByType<JobSigilEntry>(FindObjectsSortMode.None);
        var lockedRows = rows.Count(e => e.GetComponentsInChildren<TMP_Text>(true).Any(t => t.text == "Locked"));
        var warriorDef = GameDatabase.Instance.Get<JobJson>("warrior");
        var warriorSigils = warriorDef.passives.Count + warriorDef.actives.Count;
        var warriorLocked = MetaProgression.LockedSigilsOf("warrior").Count;
        // Both the row count and the locked count must match the job data, so a page that hid
        // locked sigils instead of marking them fails.
        ctx.Check(rows.Length == warriorSigils && lockedRows == warriorLocked,
            $"the Jobs page lists all {warriorSigils} Warrior sigils, {warriorLocked} of them locked",
            $"{rows.Length} rows, {lockedRows} locked");
        yield return ctx.Screenshot("jobs_locked_sigils");
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);

        // Level-up offers never include a sigil this run keeps locked.
        var offerJob = GameDatabase.Instance.Get<JobJson>("warrior");
        var offered = new HashSet<string>();
        // Thirty rolls of three give up to 90 draws collected as distinct ids; offered.Count > 0
        // keeps a roll that returned nothing from passing as clean of locked ids.
        for (var roll = 0; roll < 30; roll++)
            foreach (var id in offerJob.GetRandomSigils(warrior, 3))
                offered.Add(id);
        var leaked = offered.Where(id => MetaProgression.LockedSigilsOf("warrior").Contains(id)).ToList();
        ctx.Check(leaked.Count == 0 && offered.Count > 0,
            "30 level-up offers never include a locked sigil",
            $"offered {string.Join(", ", offered)}; leaked {string.Join(", ", leaked)}");

        // One JP short of Renown 1, and one Defend short of the Guardian.
        var jpBefore = MetaProgression.RankThreshold(1) - 1;
        // Setting JP one below the Renown 1 threshold means any JP the next fight earns reaches
        // rank 1; with a threshold of 100, jpBefore is 99.
        ProfileService.SetJobMastery("warrior", jpBefore);
        // Fourteen recorded Defends let the single DEF in the coming fight become the fifteenth.
        ProfileService.SetDeedCount("defends", 14);

        // ---------------------------------------------------- one fight
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);

        var battle = BattleController.Instance;
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
        if (!ctx.Passed) yield break;
        // DEF either ends the turn at once or asks for a target; the Confirm that follows answers
        // only the second case.
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || battle.IsTargetSelecting, timeoutSeconds: 5f,
            "DEF takes the turn");
        if (battle.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // The deed count rises during the battle, so this waits for the profile rather than for
        // the fight's end.
        yield return ctx.WaitUntil(() => ProfileService.DeedCount("defends") >= 15,
            timeoutSeconds: 20f, "the Defend counts as a deed");
        // The profile gains the Guardian immediately, while the running expedition's snapshot
        // still lists it locked.
        ctx.Check(ProfileService.HasMetaUnlock("job:guardian"),
            "the fifteenth Defend unlocks the Guardian on the spot");
        ctx.Check(ExpeditionState.Instance.Meta.IsJobLocked("guardian"),
            "for the next run: this one keeps its snapshot");

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;

        // The reward list must name both the new Warrior rank and the Guardian, found by these
        // object names.
        yield return ctx.WaitUntil(
            () => GameObject.Find("MasteryRank_warrior") != null
                  && GameObject.Find("Unlocked_guardian") != null,
            timeoutSeconds: 15f, "the rewards list announces Warrior Renown 1 and the Guardian");
        if (ctx.Passed)
        {
            yield return ctx.Wait(2f);
            yield return ctx.Screenshot("victory_mastery_rank");
        }
        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        // Re-read after the fight so the checks below use the state current on the map.
        leader = ExpeditionState.Instance;
        var warriorJpAfter = ProfileService.JobMasteryJp("warrior");
        leader.Meta.masteryEarned.TryGetValue("warrior", out var earnedJp);
        // The profile's JP must equal the seeded value plus exactly what this run recorded for the
        // Warrior; with jpBefore 99 and 12 JP earned, the profile must read 111.
        ctx.Check(earnedJp > 0 && warriorJpAfter == jpBefore + earnedJp,
            "the fight's JP counts toward Warrior mastery", $"profile {warriorJpAfter}, run {earnedJp}");
        ctx.Check(MetaProgression.MasteryRank("warrior") >= 1, "reaching Renown 1");
        // Reaching rank 1 in the profile does not open Gear Mastery inside this run, whose locked
        // sigils were fixed when it began.
        ctx.Check(leader.Meta.IsSigilLocked("gear_mastery"), "whose sigil still waits for the next run");

        // ---------------------------------------------------- recruiting: two recruit rows
        var recruitRows = MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == NodeType.Recruit)
            .GroupBy(n => n.Node.point.y)
            .OrderBy(g => g.Key)
            .ToList();
        // Recruit nodes are grouped by map row (point.y) and sorted by it, so index 0 is the
        // lowest row; fewer than two rows stops the scenario.
        if (!ctx.Check(recruitRows.Count >= 2, "the tutorial map has two recruit rows", recruitRows.Count.ToString())) yield break;

        // The first row's node must offer a resilient priest who knows cure, and the second row's
        // first node an autodidactic wizard who knows fireball.
        yield return Recruit(ctx, recruitRows[0].First(), "priest", "cure", "tutorial_recruit_priest", "resilient");
        if (!ctx.Passed) yield break;
        yield return Recruit(ctx, recruitRows[1].First(), "wizard", "fireball", "tutorial_recruit_wizard", "autodidactic");
        if (!ctx.Passed) yield break;
        // A null sigil and no personality skip both checks, so this offer only has to be a thief.
        yield return Recruit(ctx, recruitRows[1].Last(), "thief", null, "tutorial_recruit_after_script");
        if (!ctx.Passed) yield break;

        // ---------------------------------------------------- the inn: no job change, its own tip
        var innOptions = new List<string>();
        var innTips = new List<string>();
        // Tips are forced on only around the inn visit, and switched off before the Passed check
        // so a failed visit does not leave them on.
        TutorialTips.ForceEnabled = true;
        yield return VisitInn(ctx, innOptions, innTips, "tutorial_inn");
        TutorialTips.ForceEnabled = false;
        if (!ctx.Passed) yield break;
        // innOptions.Count > 0 keeps an inn that listed nothing from passing the no-job-change
        // test.
        ctx.Check(innOptions.Count > 0
                  && !innOptions.Any(o => o.Contains("Change jobs")),
            "the tutorial's inn offers no job change", string.Join(" | ", innOptions));
        ctx.Check(innTips.Contains("inn") && !innTips.Contains("inn_jobs"),
            "its tip is about resting, with no job-change tip", string.Join(", ", innTips));

        // ---------------------------------------------------- the end of Act 1
        leader = ExpeditionState.Instance;
        // JP and deeds are recorded directly instead of earned; the 38 crits and 12 debuffs
        // reappear later as the reveal's crit line and the Witch's 12 of 45.
        MetaProgression.RecordJobPoints(leader.party.PartyMembers[0], 150);
        // Finds the priest recruited above by job, since party order after recruiting is not
        // relied on.
        MetaProgression.RecordJobPoints(leader.party.PartyMembers.First(m => m.currentJob.jobId == "priest"), 120);
        MetaProgression.RecordDeed("crits", 38);
        MetaProgression.RecordDeed("debuffs", 12);
        // RunsWon is stored first so the check after the run's end can show it did not grow.
        var wonBefore = ProfileService.RunsWon;
        // Flagging a pending act clear stands in for beating the Act 1 boss; with Act 1 as this
        // run's last act, the run ends in the game-over summary.
        leader.PendingActClear = true;
        yield return ctx.WaitUntil(() => GameOverWindow.IsShowing,
            timeoutSeconds: 10f, "the Act 1 boss's fall ends the run in victory");
        if (!ctx.Passed) yield break;

        // The tutorial ends after Act 1, so the profile counts Act 1 as cleared but the run as not
        // won.
        ctx.Check(ProfileService.RunsWon == wonBefore, "a run cut short isn't counted as won", ProfileService.RunsWon.ToString());
        ctx.Check(ProfileService.HighestActCleared == 1, "Act 1 counts as cleared", ProfileService.HighestActCleared.ToString());
        ctx.Check(ProfileService.TutorialComplete, "the tutorial is done");
        // Each unlock the tutorial's end should grant is checked separately, so one failure names
        // the exact id.
        foreach (var unlock in new[]
                 {
                     "act:2", "act:3", "feature:second_recruit", "job:guardian", "job:monk",
                     "sigil:gear_mastery", "sigil:adrenaline", "sigil:rejuvenate", "sigil:overheal", "feature:autobattle"
                 })
            ctx.Check(ProfileService.HasMetaUnlock(unlock), "unlocked " + unlock);
        // The Witch needs 45 debuffs and only 12 are recorded, so it must stay locked.
        ctx.Check(!ProfileService.HasMetaUnlock("job:witch"), "the Witch stays locked");
        ctx.Check(!ProfileService.HasMetaUnlock("feature:inn_jobs"), "Retraining waits for a second run");

        yield return ctx.WaitUntil(() => UnlockRevealScreen.IsOpen,
            timeoutSeconds: 10f, "the unlock reveal comes up over the summary");
        if (!ctx.Passed) yield break;
        // Gives the reveal time to build its cards before its texts are read.
        yield return ctx.Wait(1.6f);

        // Texts reads only active labels, so every expected phrase must be visible, not merely
        // present.
        var revealed = Texts("UnlockRevealScreen").ToList();
        foreach (var expect in new[]
                 {
                     "UNLOCKED", "Act 2", "Act 3", "Second Opinion", "Autobattle", "Guardian", "Monk", "Gear Mastery",
                     "Warrior", "RENOWN 2!", "DEEDS THIS RUN", "Critical hits", "Defend 15 times", "Land 38 critical hits"
                 })
            ctx.Check(revealed.Any(t => t.Contains(expect)), $"the reveal shows '{expect}'");

        // The Name labels, including inactive ones, are the card titles; Acts 2 and 3 must appear
        // under exactly one card whose title names both.
        var names = UnityEngine.Object.FindAnyObjectByType<UnlockRevealScreen>()
            .GetComponentsInChildren<TMP_Text>(true)
            .Where(t => t.name == "Name")
            .Select(t => t.text)
            .ToList();
        ctx.Check(names.Count(n => n.StartsWith("Act ")) == 1 && names.Contains("Act 2 and Act 3"),
            "Acts 2 and 3 share one card, 'Act 2 and Act 3'", string.Join(" | ", names));
        // The summary wording separates a completed short run from a won full one.
        ctx.Check(Texts("GameOverWindow").Any(t => t.Contains("The expedition is complete")),
            "the summary calls it complete, not won");

        // Each sigil card reads in its kind's colour, with its stripe, icon and kind word.
        var labels = UnityEngine.Object.FindAnyObjectByType<UnlockRevealScreen>().GetComponentsInChildren<TMP_Text>(true);
        // One Spell and one passive are tested, each with its shown name and the kind word its
        // card must carry.
        foreach (var (sigilId, shown, kindWord) in new[]
                 {
                     ("rejuvenate", "Rejuvenate", "SPELL"),
                     ("gear_mastery", "Gear Mastery", "PASSIVE")
                 })
        {
            // The card is the Name label's parent; Transform.Find looks up Kind, TypeStripe and
            // Icon among that card's children.
            var nameText = labels.FirstOrDefault(t => t.name == "Name" && t.text == shown);
            var card = nameText != null ? nameText.transform.parent : null;
            var kind = card != null ? card.Find("Kind")?.GetComponent<TMP_Text>() : null;
            var colour = UnlockRevealScreen.SigilColor(sigilId);
            // Colours are compared with SameColor's tolerance, and the detail prints both as RGBA
            // hex so a near miss is visible.
            ctx.Check(nameText != null && SameColor(nameText.color, colour)
                      && card.Find("TypeStripe") != null && card.Find("Icon") != null
                      && kind != null && kind.text.Contains(kindWord),
                $"{shown}'s card reads in its kind's colour ({kindWord})",
                nameText != null
                    ? $"#{ColorUtility.ToHtmlStringRGBA(nameText.color)} vs #{ColorUtility.ToHtmlStringRGBA(colour)}; {kind?.text}"
                    : "no card");
        }
        // Without this check, a screen that painted every sigil card the same colour would pass
        // the per-card test above.
        ctx.Check(!SameColor(UnlockRevealScreen.SigilColor("rejuvenate"), UnlockRevealScreen.SigilColor("gear_mastery")),
            "a Spell and a passive differ");
        var guardianCard = labels.FirstOrDefault(t => t.name == "Name" && t.text == "Guardian");
        // Job cards must lack the TypeStripe that sigil cards carry.
        ctx.Check(guardianCard != null && guardianCard.transform.parent.Find("TypeStripe") == null,
            "a job's card has no sigil stripe");
        yield return ctx.Screenshot("reveal_tutorial_victory");

        // Confirm acts as CONTINUE on the reveal; closing it must also clear the unseen-unlock
        // list.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => !UnlockRevealScreen.IsOpen, timeoutSeconds: 3f, "CONTINUE closes the reveal");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        ctx.Check(ProfileService.UnseenUnlocks.Count == 0, "and marks the unlocks seen",
            ProfileService.UnseenUnlocks.Count.ToString());
        // The hovered object returning to RetrySeedButton shows the summary has taken the cursor
        // back from the reveal.
        ctx.Check(HarnessFlows.HoverName() == "RetrySeedButton", "the summary has its buttons back", HarnessFlows.HoverName());
        yield return ctx.Screenshot("victory_summary");

        // ---------------------------------------------------- the second run
        var oldMap = MapView.Instance;
        // NavigateRight moves from the retry button to the button that starts a new run, which
        // Confirm then presses.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // Requiring a MapView other than the old one keeps the tutorial's map from satisfying
        // MapReady.
        yield return ctx.WaitUntil(
            () => !GameOverWindow.IsShowing && HarnessFlows.MapReady() && MapView.Instance != oldMap,
            timeoutSeconds: 60f, "NEW RUN starts the next run straight away");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);

        leader = ExpeditionState.Instance;
        warrior = leader.party.PartyMembers[0];
        var openJobs = new[] { "warrior", "priest", "thief", "wizard", "guardian", "monk" };
        // Seed and tutorial flag are both tested, so a second run reusing the tutorial seed fails.
        ctx.Check(!leader.Meta.tutorial && leader.seed != MetaProgression.Tutorial.seed, "it isn't the tutorial", leader.seed.ToString());
        ctx.Check(leader.IsFullLengthRun && !leader.IsFinalAct, "it runs to the final boss", leader.RunFinalAct.ToString());
        ctx.Check(MetaProgression.RecruitOffersThisRun == 2, "two recruits a node");
        ctx.Check(openJobs.Contains(warrior.currentJob.jobId), "the leader's job is an open one", warrior.currentJob.jobId);
        // Gear Mastery became a profile unlock at the tutorial's end, so this new run's snapshot
        // no longer locks it.
        ctx.Check(!leader.Meta.IsSigilLocked("gear_mastery") && leader.Meta.IsSigilLocked("orders"),
            "Gear Mastery is in this run's pool, Orders isn't");
        // Retraining is granted only when a second run ends, so this run's inns still lock job
        // changes.
        ctx.Check(leader.Meta.innJobsLocked, "the second run's inns still change no jobs");
        ctx.Check(!leader.Meta.autoBattleLocked && AutoBattle.AvailableThisRun, "the second run has autobattle");

        // The lowest recruit row is entered directly; second_recruit is open now, so it must offer
        // two.
        var recruitNode = MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == NodeType.Recruit)
            .OrderBy(n => n.Node.point.y)
            .First();
        // ReenterNode opens the node without the party travelling the map.
        MapPlayerTracker.Instance.ReenterNode(recruitNode.Node.point);
        yield return ctx.WaitUntil(RecruitScreenReady, timeoutSeconds: 30f, "the recruit screen opens");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        var offers = Offered();
        ctx.Check(offers.Count == 2 && offers.All(m => openJobs.Contains(m.currentJob.jobId)),
            "two offers, both open jobs", string.Join(", ", offers.Select(m => m.currentJob.jobId)));
        yield return ctx.Screenshot("second_run_two_offers");

        // The size is taken before Confirm so the wait below can see exactly one member join.
        var partySize = leader.party.PartyMembers.Count;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => HarnessFlows.MapReady()
            && !MapPlayerTracker.Instance.Locked
            && ExpeditionState.Instance.party.PartyMembers.Count == partySize + 1,
            timeoutSeconds: 30f, "one joins");
        if (!ctx.Passed) yield break;

        // The run ends in a death, with some mastery earned.
        MetaProgression.RecordJobPoints(ExpeditionState.Instance.party.PartyMembers[0], 60);
        // A death is staged by hand: the map is locked, the clock stopped and the game-over window
        // shown; Scenario's finally restores timeScale if the run stops here.
        MapPlayerTracker.Instance.Locked = true;
        Time.timeScale = 0f;
        GameOverWindow.Show();
        yield return ctx.WaitUntil(() => UnlockRevealScreen.IsOpen,
            timeoutSeconds: 10f, "a death's summary brings the reveal up too");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1.6f);

        // A plus sign in the reveal's text is taken as the mastery gain from the 60 JP just
        // recorded.
        ctx.Check(Texts("UnlockRevealScreen").Any(t => t.Contains("+")), "with this run's mastery",
            string.Join(" | ", Texts("UnlockRevealScreen").Take(12)));
        // The second run's end is what grants Retraining, even though the run ended in a death.
        ctx.Check(ProfileService.HasMetaUnlock("feature:inn_jobs"), "the second run's end unlocks Retraining");
        ctx.Check(Texts("UnlockRevealScreen").Any(t => t.Contains("Retraining")), "and the reveal shows it",
            string.Join(" | ", Texts("UnlockRevealScreen").Take(16)));
        yield return ctx.Screenshot("reveal_death");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !UnlockRevealScreen.IsOpen, timeoutSeconds: 3f, "Cancel closes it too");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);

        // ---------------------------------------------------- UNLOCKS, after two runs
        HarnessFlows.Click(GameObject.Find("MainMenuButton"));
        yield return ctx.WaitUntil(
            () => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
            timeoutSeconds: 30f, "MAIN MENU reaches the title");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        // The clock stopped for the death is restarted only once the title is reached.
        Time.timeScale = 1f;

        HarnessFlows.Click(GameObject.Find("LegacyButton"));
        yield return ctx.WaitUntil(
            () => LegacyScreen.IsOpen && Texts("LegacyScreen").Any(t => t.Contains("Warrior")),
            30f, "UNLOCKS opens again");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);

        // The tutorial's 150 recorded JP plus the fights' JP must have carried the Warrior to at
        // least Renown 2, and the row must print that same rank.
        var warriorRank = MetaProgression.MasteryRank("warrior");
        ctx.Check(warriorRank >= 2
                  && Texts("LegacyScreen").Any(t => t.Contains("Warrior") && t.Contains($"Renown {warriorRank}")),
            $"Warrior's row shows its Renown ({warriorRank})");
        yield return ctx.Screenshot("legacy_warrior_progress");

        yield return HoverRow(ctx, "Records");
        ctx.Check(Texts("LegacyScreen").Any(t => t.Contains("Debuffs inflicted") && t.Contains("Defends")),
            "Records list the deeds");
        yield return HoverRow(ctx, "Job_witch");
        // Shows the 12 debuffs recorded at the tutorial's end counted toward the Witch's 45.
        ctx.Check(Texts("LegacyScreen").Any(t => t.Contains("Inflict 45 debuffs on enemies (12/45)")),
            "the Witch shows 12 of 45 debuffs");
        yield return ctx.Screenshot("legacy_witch_deed");
        // Records is hovered again only to take its screenshot after the Witch card.
        yield return HoverRow(ctx, "Records");
        yield return ctx.Screenshot("legacy_records");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !LegacyScreen.IsOpen, timeoutSeconds: 3f, "UNLOCKS closes");
        if (!ctx.Passed) yield break;

        // ---------------------------------------------------- the third run: a chosen leader
        ProfileService.AddMetaUnlocks(new[] { "feature:chosen_leader" }, false);
        // With feature:chosen_leader added, starting a run must open the leader picker instead of
        // going straight to the map.
        UnityEngine.Object.FindAnyObjectByType<StartScreen>().StartSlayMapRun();
        yield return ctx.WaitUntil(
            () => LeaderPicker.IsOpen && Texts("LeaderPicker").Any(t => t.Contains("Guardian")),
            timeoutSeconds: 30f, "NEW RUN asks for the leader once Chosen Leader is unlocked");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);

        var picker = Texts("LeaderPicker").ToList();
        // The picker's texts are matched exactly, so Guardian must be a full label and Witch,
        // still locked, must be absent.
        ctx.Check(picker.Contains("Guardian") && !picker.Contains("Witch"), "it lists the open jobs only",
            string.Join(", ", picker.Take(16)));
        yield return HoverRow(ctx, "Job_guardian");
        yield return ctx.Screenshot("leader_picker");
        // Confirm picks whichever row is hovered, here the Guardian.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, timeoutSeconds: 60f, "the chosen run starts");
        if (!ctx.Passed) yield break;

        var chosen = ExpeditionState.Instance.party.PartyMembers[0].currentJob.jobId;
        ctx.Check(chosen == "guardian", "led by the Guardian", chosen);
        ctx.Check(ProfileService.LastChosenLeader == "guardian", "and the picker remembers it", ProfileService.LastChosenLeader);
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);

        // Retraining was granted at the second run's end, so this run's snapshot opens job changes
        // at inns.
        ctx.Check(!ExpeditionState.Instance.Meta.innJobsLocked && MetaProgression.InnJobsThisRun,
            "the third run's inns change jobs");
        // The lists are reused from the tutorial's inn visit and must be emptied first.
        innOptions.Clear();
        innTips.Clear();
        TutorialTips.ForceEnabled = true;
        yield return VisitInn(ctx, innOptions, innTips, "third_run_inn");
        TutorialTips.ForceEnabled = false;
        if (!ctx.Passed) yield break;
        ctx.Check(innOptions.Any(o => o.Contains("Change jobs")), "its inn offers Change jobs", string.Join(" | ", innOptions));
        ctx.Check(innTips.Contains("inn_jobs"), "with a tip explaining it", string.Join(", ", innTips));

        // Migration runs last, since it overwrites the profile file everything above built up.
        yield return Migration(ctx);
    }

    /// <summary>
    /// An old profile keeps everything it had and skips the tutorial; one that never
    /// started a run is treated as a new player.
    /// </summary>
    static IEnumerator Migration(HarnessContext ctx)
    {
        // The profile file is rewritten in place, so this stage replaces the profile the earlier
        // stages built.
        var path = ProfileService.FilePathForTests;
        // A version 1 profile with seven runs played and a deepest act of 2, but none of the later
        // fields.
        File.WriteAllText(path, "{\"version\":1,\"runsPlayed\":7,\"actClears\":2,\"runsWon\":0,\"deepestFloor\":31,\"deepestAct\":2}");
        ProfileService.ReloadForTests();
        // Reloading must migrate the version 1 file up to version 3.
        ctx.Check(ProfileService.Profile.version == 3, "an old profile is migrated", ProfileService.Profile.version.ToString());
        ctx.Check(ProfileService.TutorialComplete, "an old player skips the tutorial");
        // LegacyUnlockIds lists every unlock an old player is owed; any id the reloaded profile
        // lacks is reported by name.
        var missing = MetaProgression.LegacyUnlockIds().Where(id => !ProfileService.HasMetaUnlock(id)).ToList();
        ctx.Check(missing.Count == 0, "and keeps every job, sigil, act and both recruits", string.Join(", ", missing));
        // int.MaxValue stands for no act limit, and two recruits a node matches second_recruit
        // being granted.
        ctx.Check(MetaProgression.ActsUnlocked == int.MaxValue && MetaProgression.RecruitOffersUnlocked == 2,
            "every act and two recruits a node", MetaProgression.ActsUnlocked.ToString());
        // A deepest act of 2 means Act 1 was cleared, so the highest clear is 1.
        ctx.Check(ProfileService.HighestActCleared == 1, "their best act clear is 1, from deepest act 2",
            ProfileService.HighestActCleared.ToString());
        ctx.Check(!MetaProgression.CanChooseLeader, "no Chosen Leader before the next evaluation");
        // Chosen Leader is granted only by a new evaluation, which sees every job open and unlocks
        // it.
        MetaProgression.Evaluate();
        ctx.Check(MetaProgression.CanChooseLeader, "which grants it: they have every job");

        // Zero runs played marks a player who never began, so migration grants nothing and the
        // tutorial stays due.
        File.WriteAllText(path, "{\"version\":1,\"runsPlayed\":0}");
        ProfileService.ReloadForTests();
        ctx.Check(!ProfileService.TutorialComplete && ProfileService.Profile.metaUnlocks.Count == 0,
            "an old profile that never started a run is a new player");
        // The bare yield break keeps this an iterator, so Run can yield it like the other stages.
        yield break;
    }

    #region local scenario helpers

    /// <summary>
    /// Enters one recruit node, checks it offers a single member of the given job, optionally with
    /// a learned sigil and a personality, screenshots it, confirms, and waits for the party to grow
    /// by one.
    /// </summary>
    static IEnumerator Recruit(
        HarnessContext ctx, MapNode node, string job, string sigil, string shot, string personality = null)
    {
        var state = ExpeditionState.Instance;
        // The party size is read before entering, so the final wait can see exactly one member
        // join.
        var size = state.party.PartyMembers.Count;

        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, timeoutSeconds: 10f, "the map is selectable");
        if (!ctx.Passed) yield break;

        MapPlayerTracker.Instance.ReenterNode(node.Node.point);
        yield return ctx.WaitUntil(RecruitScreenReady, timeoutSeconds: 30f, $"the recruit screen opens ({job})");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        var offers = Offered();
        var offer = offers.FirstOrDefault();
        // The offer must be single and of the expected job; the detail lists every job actually
        // offered.
        ctx.Check(offers.Count == 1 && offer?.currentJob.jobId == job, $"one offer: a {job}", string.Join(", ", offers.Select(m => m.currentJob.jobId)));
        // AllKnownActions is looked up by the sigil id, and the entry must also be marked learned,
        // not merely known.
        if (sigil != null)
            ctx.Check(offer != null && offer.AllKnownActions.TryGetValue(sigil, out var known) && known.learned, $"who knows {sigil}",
                offer == null ? "none" : string.Join(", ", offer.GetAllLearnedActions().Select(a => a.actionId)));
        if (personality != null)
            ctx.Check(offer?.Personality?.passiveId == personality, $"and is {personality}", offer != null ? offer.Personality?.passiveId : null);

        yield return ctx.Screenshot(shot);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);

        yield return ctx.WaitUntil(() => HarnessFlows.MapReady()
            && !MapPlayerTracker.Instance.Locked
            && ExpeditionState.Instance.party.PartyMembers.Count == size + 1,
            timeoutSeconds: 30f, $"the {job} joins");
    }

    /// <summary>
    /// True once the recruit scene's controller exists and reports itself initialised.
    /// </summary>
    static bool RecruitScreenReady()
    {
        var c = UnityEngine.Object.FindAnyObjectByType<SlayRecruitSceneController>();
        return c != null && c.IsInitialized;
    }

    /// <summary>
    /// Reads each active recruit menu's private previewMember field through reflection, dropping
    /// empty slots and members without a current job; each remaining entry is one offer.
    /// </summary>
    static List<PartyMember> Offered()
    {
        var preview = typeof(RecruitSlayMenuController).GetField("previewMember",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        return UnityEngine.Object.FindObjectsByType<RecruitSlayMenuController>(FindObjectsSortMode.None)
            .Where(c => c.isActiveAndEnabled)
            .Select(c => preview.GetValue(c) as PartyMember)
            .Where(m => m?.currentJob != null)
            .ToList();
    }

    /// <summary>
    /// The visible text inside one named object - the UNLOCKS screen's rows are built
    /// under a root's name, so this reads one panel without touching the rest.
    /// </summary>
    static IEnumerable<string> Texts(string root)
    {
        // GameObject.Find only finds active objects, so a closed panel gives an empty sequence and
        // the Any checks on it fail instead of throwing.
        var go = GameObject.Find(root);
        return go == null
            ? Enumerable.Empty<string>()
            : go.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text ?? string.Empty);
    }

    /// <summary>
    /// Walks into the leftmost inn, closes each tip that comes up, and leaves again.
    /// Records every tip shown and every option offered.
    /// </summary>
    static IEnumerator VisitInn(
        HarnessContext ctx, List<string> options, List<string> tips, string shot)
    {
        // The tracker is captured once and reused for the lock waits and the node entry below.
        var tracker = MapPlayerTracker.Instance;
        var inn = Map.MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == Map.NodeType.RestSite)
            .OrderBy(n => n.Node.point.x)
            .FirstOrDefault();
        // Inns are RestSite nodes ordered by x, so FirstOrDefault picks the leftmost one.
        if (!ctx.Check(inn != null, "the map has an inn")) yield break;

        yield return ctx.WaitUntil(() => !tracker.Locked, timeoutSeconds: 10f, "the map is selectable");
        if (!ctx.Passed) yield break;

        tracker.ReenterNode(inn.Node.point);
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null
            && EventScreenController.Instance.IsTakingInput,
            timeoutSeconds: 30f, "the inn opens");
        if (!ctx.Passed) yield break;

        // Up to four tips are read and closed; the loop stops at the first second that passes
        // without a tip showing.
        for (var page = 0; page < 4; page++)
        {
            yield return ctx.Wait(1f);
            if (!TutorialTips.IsShowing) break;
            tips.Add(TutorialTips.CurrentTipId);
            // Only the job-change tip gets its own screenshot.
            if (TutorialTips.CurrentTipId == "inn_jobs")
                yield return ctx.Screenshot(shot + "_tip");
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, timeoutSeconds: 3f, "Cancel closes the tip");
        }

        // Options are read after the tips close, one text per option entry, with an empty string
        // for an entry without a label.
        options.AddRange(EventScreenController.Instance.GetComponentsInChildren<EventOptionEntry>()
            .Select(o => o.GetComponentInChildren<TMP_Text>()?.text ?? ""));
        yield return ctx.Screenshot(shot);

        // Step up to the last choice, then confirm until the map takes input again.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp, 3);
        // Confirms at most six times, stopping as soon as the tracker unlocks, which marks the inn
        // as left.
        for (var i = 0; i < 6 && MapPlayerTracker.Instance.Locked; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            yield return ctx.Wait(0.8f);
        }
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, timeoutSeconds: 10f, "leaving the inn");
    }

    /// <summary>
    /// Two colours match when every channel, alpha included, differs by less than 0.01; 0.500 and
    /// 0.508 match, 0.500 and 0.512 do not.
    /// </summary>
    static bool SameColor(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f
        && Mathf.Abs(a.b - b.b) < 0.01f && Mathf.Abs(a.a - b.a) < 0.01f;

    /// <summary>
    /// Finds the row by object name, fails the check if it has no CodeUIButton, and otherwise
    /// forces the cursor onto it.
    /// </summary>
    static IEnumerator HoverRow(HarnessContext ctx, string name)
    {
        var button = GameObject.Find(name)?.GetComponent<CodeUIButton>();
        if (!ctx.Check(button != null, $"row {name} exists")) yield break;
        FieldCursorNavigator.Instance.ForceHover(button, true);
        // Give the hovered row's card a moment to update before anything reads it.
        yield return ctx.Wait(0.3f);
    }

    /// <summary>
    /// The victory path, as a player sees it: waits for the rewards screen, confirms
    /// through it, settles any level-up by putting in all stats, and ends on the map.
    /// </summary>
    private static IEnumerator FinishVictory(HarnessContext ctx)
    {
        // The wait covers the victory screen's arrival; the 2.5-second pause before the first
        // Confirm lets it settle.
        yield return ctx.WaitUntil(
            () => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            timeoutSeconds: 30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // The menu is captured once; a null here ends the loop on its first pass.
        var menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        // At most 24 one-second passes: the loop ends once the battle controller is gone or the
        // menu leaves its victory flow.
        for (var tap = 0; tap < 24; tap++)
        {
            yield return ctx.Wait(1f);
            if (BattleController.Instance == null
                || menu == null || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive)
                break;
            // A level-up panel is settled by zeroing the selected member's unspent points and
            // reporting all stats as put in, instead of pressing through it.
            if (menu.IsLevelUpPanelActive)
            {
                var member = menu.GetSelectedEntry()?.partyMember;
                if (member != null) member.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
            }
            else
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
        }

        // The battle controller must be gone and the map both ready and unlocked before the caller
        // goes on.
        yield return ctx.WaitUntil(
            () => BattleController.Instance == null && HarnessFlows.MapReady()
                  && !MapPlayerTracker.Instance.Locked,
            timeoutSeconds: 30f, "back on the map");
        yield return ctx.Wait(0.5f);
    }

    #endregion
}
