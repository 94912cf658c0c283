using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Map;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Just-in-time lessons: short explanatory pages shown the *first* time the
/// relevant screen runs, then never again. Content lives in
/// StreamingAssets/Data/tutorial_tips.json so adding or rewording a tip needs
/// no code change.
///
/// Persistence goes through ProfileService. The in-memory set stops a tip from
/// queueing twice while it is still on screen.
///
/// Triggers hook init points the game already calls at exactly the right
/// moment — battle entering input, the victory screen, a node's event
/// appearing — rather than watching for state changes.
/// </summary>
public static class TutorialTips
{
    /// <summary>
    /// Loaded once per session through EnsureLoaded; edits to the file need a restart to take
    /// effect.
    /// </summary>
    private const string TipsFile = "Data/tutorial_tips.json";
    // A tip waits this long after its trigger before showing: a popup opened
    // mid-setup would freeze the UI by opening its modal scope.
    private const float SettleDelay = 0.4f;

    // At most this many tutorial popups are queued during one player's
    // combat window, so a busy turn never stacks a wall of text.
    private const int MaxTipsPerBattleTurn = 2;

    // The map trigger is polled at this rate.
    private const float MapCheckInterval = 0.5f;
    /// <summary>
    /// Static and never reset, so after ResetSeen the next map check can still wait up to one
    /// interval.
    /// </summary>
    private static float nextMapCheck;

    /// <summary>
    /// Fire-once flags set by the game hooks and cleared only when their tip is actually queued, so
    /// a flag set during a full battle budget carries over to a later input window.
    /// </summary>
    private static bool crowdControlLanded;
    private static bool interruptLessonDone;

    /// <summary>The exact event id the Job Mastery NodeEvent uses.</summary>
    private const string JobMasteryEventId = "job_mastered";

    /// <summary>
    /// Deserialized field by field from the tips file, so the field names must match the JSON keys.
    /// </summary>
    public sealed class Tip
    {
        public string title;
        public string position;            // "center" | "top"; any other value falls back to center
        public List<string> pages = new List<string>();
        public List<string> arrows = new List<string>();
    }

    // Off while a presenter override drives the battle, and in batch mode
    // unless forced on.
    public static bool Enabled
    {
        get
        {
            // A presenter override wins even over ForceEnabled, so tests that force tips on still
            // get none while an override drives the battle.
            if (BattleController.PresenterOverride != null) return false;
            if (ForceEnabled.HasValue) return ForceEnabled.Value;
            return !Application.isBatchMode;
        }
    }

    /// <summary>Test hook: true forces tips on, false forces them off, unset
    /// leaves the batch-mode default (off) in place.</summary>
    public static bool? ForceEnabled;

    // ids requested this save — topped up by every request and seen check.
    private static readonly HashSet<string> requested = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Null until the first lookup. After that it is never null, even if loading failed.
    /// </summary>
    private static Dictionary<string, Tip> tips;

    // One timed tip's state, queued between its trigger and its showing.
    internal sealed class Pending
    {
        public string id;
        public Tip tip;
        public Func<bool> relevant;
        public float showAt;
        public Func<string, string> fill;
        public Action onClosed;
    }
    /// <summary>
    /// Kept in request order. Only the head is timed, so a later tip with a shorter delay still
    /// waits behind an earlier one.
    /// </summary>
    private static readonly List<Pending> pending = new List<Pending>();

    /// <summary>True while the tip popup blocks input to the screen beneath it.</summary>
    public static bool BlocksInput => TutorialTipPopup.BlocksInput;

    /// <summary>True while a tip is on screen. Battle gating keys off this, not
    /// <see cref="HasPending"/> alone: a tip popup opens a modal scope, which
    /// freezes whatever battle UI is live, so input must wait for its dismissal.
    /// Forwards to the shared popup — see <see cref="TutorialTipPopup"/>.</summary>
    public static bool IsShowing => TutorialTipPopup.IsOpen;

    /// <summary>Which tip is on screen.</summary>
    public static string CurrentTipId => TutorialTipPopup.CurrentTipId;

    /// <summary>
    /// Counts queued tips only, not the one on screen. TakeNext removes a tip from this list before
    /// it is shown.
    /// </summary>
    public static bool HasPending => pending.Count > 0;

    /// <summary>True while the shared tip popup is on screen for this exact
    /// owner.</summary>
    public static bool IsTipFocusOwner(object owner) => TutorialTipPopup.IsFocusOwner(owner);

    /// <summary>True when this save already saw the tip. Folds the store in once,
    /// so the common case is a set lookup.</summary>
    public static bool HasSeen(string id)
    {
        // Only a positive answer is cached. A tip not yet seen is looked up in the profile store
        // again on every call.
        if (requested.Contains(id)) return true;
        if (!ProfileService.HasSeenTutorialTip(id)) return false;
        requested.Add(id);
        return true;
    }

    /// <summary>Forget everything — for testing, and for the save screen's
    /// restart option.</summary>
    public static void ResetSeen()
    {
        // DropPending runs after the clear, so it finds nothing left in the set to remove; its job
        // here is emptying the queue.
        requested.Clear();
        DropPending();
        ProfileService.ResetTutorialTips();
    }

    /// <summary>
    /// Queue a tip if this save has not read it yet. <paramref name="relevant"/>
    /// is rechecked when the tip is due, so a tip whose trigger has already left
    /// does not surface on some unrelated later screen. <paramref name="delay"/>
    /// defers the showing off the triggering hook (see <see cref="SettleDelay"/>);
    /// tests pass 0.
    /// </summary>
    public static bool Request(string id, Func<bool> relevant = null, float delay = SettleDelay,
        Action onClosed = null)
    {
        // A null or empty id, tips being off, or a tip already read or already queued returns
        // false with nothing queued.
        if (string.IsNullOrEmpty(id) || !Enabled || HasSeen(id)) return false;
        Tip tip = Get(id);
        // A tip with no pages is treated as absent rather than shown as an empty popup.
        if (tip == null || tip.pages == null || tip.pages.Count == 0) return false;
        requested.Add(id); // Mark before scheduling: the map trigger is polled and lesson tips can request again.
        // The delay is measured on real time, so a paused or scaled game clock does not hold a tip
        // back. For example, delay 0.4 at realtime 10.0 gives showAt 10.4.
        pending.Add(new Pending { id = id, tip = tip, relevant = relevant, showAt = Time.realtimeSinceStartup + delay,
            fill = FillFor(id), onClosed = onClosed });
        TutorialTipPopup.EnsureExists();
        return true;
    }

    /// <summary>
    /// Hand back the next due, still-relevant tip only once its settle delay has
    /// elapsed — or null, leaving the queue untouched so this keeps polling. Tips
    /// that lost their screen are dropped here (unremembered, so one can still be
    /// asked for again later in the save). Only the shared popup should call this.
    /// </summary>
    internal static Pending TakeNext()
    {
        // The loop keeps going only to skip dropped tips. The first tip that is not yet due ends
        // the call, even if tips behind it are due.
        while (pending.Count > 0)
        {
            var next = pending[0];
            if (Time.realtimeSinceStartup < next.showAt) return null; // opens on its own once due
            pending.RemoveAt(0);
            // Enabled is checked again because it can change during the delay, for example when a
            // presenter override starts.
            if (Enabled && StillRelevant(next)) return next;
            // Removed from the set so the tip can be requested again later in the save.
            requested.Remove(next.id);
        }
        return null;
    }

    /// <summary>Remember the tip as seen. CALLER: the popup, once its last page closes.</summary>
    internal static void MarkShown(string id) => ProfileService.MarkTutorialTipSeen(id);

    /// <summary>Forget one tip again in the stored record.</summary>
    internal static void UnmarkShown(string id) => ProfileService.ForgetTutorialTip(id);

    /// <summary>Queue a tip to show right away, regardless of whether it was
    /// seen before.</summary>
    internal static void ForceShow(string id)
    {
        // Skips the seen, Enabled and page checks that Request makes. TakeNext still drops the tip
        // if tips are disabled when it comes due.
        Tip tip = Get(id);
        if (tip == null) return;
        requested.Add(id);
        // No relevance check, so the tip shows on whatever screen is up when it comes due.
        pending.Add(new Pending { id = id, tip = tip, showAt = Time.realtimeSinceStartup,
            fill = FillFor(id) });
        TutorialTipPopup.EnsureExists();
    }

    /// <summary>Test helper: pretend these tips were already shown on screen,
    /// without writing the player's on-disk record. HasSeen reads the in-memory
    /// set first.</summary>
    internal static void MarkSeenForTests(IEnumerable<string> ids)
    {
        // Memory only: ResetSeen clears these, and a fresh session forgets them.
        foreach (string id in ids) requested.Add(id);
    }

    /// <summary>Test helper: forget one remembered tip, in memory and on disk.</summary>
    internal static void Forget(string id)
    {
        requested.Remove(id);
        ProfileService.ForgetTutorialTip(id);
    }


    /// <summary>
    /// Per-tip fill for the tips whose text carries live values — the two
    /// lessons. Null for the rest.
    /// </summary>
    private static Func<string, string> FillFor(string id) => id switch
    {
        "interrupts" => InterruptLesson.Fill,
        "interrupt_done" => InterruptLesson.Fill,
        "equip" => EquipLesson.Fill,
        "equip_done" => EquipLesson.Fill,
        _ => null,
    };

    // ---------------------------------------------------------------
    // Queue maintenance
    // ---------------------------------------------------------------

    private static bool StillRelevant(Pending tip)
    {
        if (tip.relevant == null) return true;
        // A throwing check drops the tip instead of letting the exception escape the popup's
        // polling.
        try { return tip.relevant(); }
        catch (Exception e)
        {
            Debug.LogError($"[TutorialTips] Relevance check for '{tip.id}' threw: {e.Message}");
            return false;
        }
    }

    /// <summary>Lose every queued tip without marking it seen.</summary>
    private static void DropPending()
    {
        // Only queued tips are released. The one already on screen stays in the set.
        foreach (var tip in pending) requested.Remove(tip.id);
        pending.Clear();
    }

    // ---------------------------------------------------------------
    // Catalogue
    // ---------------------------------------------------------------

    public static Tip Get(string id)
    {
        EnsureLoaded();
        // Keys were lowercased on load but the id is not, so callers must pass lowercase ids or
        // the tip is not found.
        return tips.TryGetValue(id, out Tip tip) ? tip : null;
    }

    public static IEnumerable<string> AllIds
    {
        get
        {
            EnsureLoaded();
            return tips.Keys;
        }
    }

    private static void EnsureLoaded()
    {
        if (tips != null) return;
        // Assigned before the read, so a missing or broken file leaves an empty catalogue and is
        // not read again this session.
        tips = new Dictionary<string, Tip>(StringComparer.Ordinal);
        string path = Path.Combine(Application.streamingAssetsPath, TipsFile);
        try
        {
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[TutorialTips] No tips file at {path}.");
                return;
            }
            // A later key that normalizes to the same id as an earlier one overwrites it. For
            // example, "Map " and "map" leave only one tip.
            var parsed = JsonConvert.DeserializeObject<Dictionary<string, Tip>>(File.ReadAllText(path));
            if (parsed == null) return;
            foreach (var kvp in parsed)
                if (!string.IsNullOrWhiteSpace(kvp.Key) && kvp.Value != null)
                    tips[kvp.Key.Trim().ToLowerInvariant()] = kvp.Value;
        }
        catch (Exception e) { Debug.LogError($"[TutorialTips] Could not read {TipsFile}: {e.Message}"); }
    }

    // ---------------------------------------------------------------
    // Trigger hooks — call sites in the game, one per lesson
    // ---------------------------------------------------------------

    /// <summary>The player is entering a run: queue the world tips for the
    /// field menu once it is open.</summary>
    public static void OnRunStartMenu()
    {
        // Both tips share the same relevance check. Only one shows at a time, in this order, once
        // the field menu is open.
        if (MetaProgression.IsTutorialRun)
            Request("first_expedition", FieldMenuOpen, delay: 1f);
        Request("party", FieldMenuOpen, delay: 1f);
    }

    /// <summary>The field menu has settled on its Main panel.</summary>
    public static void OnPartyMenuMain(FieldMenu menu)
    {
        // Inspect copies and the special menu sessions also settle on Main, so they are excluded
        // here rather than in the relevance check.
        if (!Enabled || menu == null || menu.IsInspectCopy
            || menu.IsVictoryFlowActive || menu.IsJobSwitchSession || menu.IsStatAllocationSession)
            return;
        Request("party_menu", () => menu != null && menu.isActiveAndEnabled
            && menu.currentState == FieldMenu.FieldMenuState.Main, delay: 0.6f);
        // Formation is offered only at 2+ party members, where it is settable
        // at all.
        int? members = ExpeditionState.Instance?.party?.PartyMembers?.Count;
        // A null party count compares false, so formation is not offered when there is no
        // expedition.
        if (members >= 2)
            Request("formation", () => menu != null && menu.isActiveAndEnabled
                                       && menu.currentState == FieldMenu.FieldMenuState.Main, delay: 0.6f);
    }

    /// <summary>The map screen is showing: teach the map itself, key items once
    /// the player actually holds one, and the equip lesson when it can be
    /// taught. Polled, so it runs at most once per <see cref="MapCheckInterval"/>.</summary>
    public static void OnMapReady()
    {
        // The throttle is checked before Enabled, so calls still advance the timer while tips are
        // off.
        if (Time.realtimeSinceStartup < nextMapCheck) return;
        nextMapCheck = Time.realtimeSinceStartup + MapCheckInterval;

        if (!Enabled) return;
        Request("map", MapTakesInput);
        // The HasSeen check only skips the key-item lookup; Request would refuse a seen tip
        // anyway.
        if (!HasSeen("key_items") && OwnsKeyItem())
            Request("key_items", MapTakesInput);
        // Relevance is rechecked with the input guard: the tip waits through
        // the settle delay, and the lesson may no longer apply by then.
        if (!HasSeen("equip") && EquipLesson.CanTeach())
            Request("equip", () => MapTakesInput() && EquipLesson.CanTeach(),
                onClosed: EquipLesson.Begin);
    }

    /// <summary>The equip lesson just ended: offer its follow-up once the
    /// field menu is open.</summary>
    public static void OnEquipLessonDone()
        => Request("equip_done", FieldMenuOpen, delay: 0.5f);

    /// <summary>A battle's turn started and the player's input is open.</summary>
    public static void OnBattleInputWindow()
    {
        // This method does not check pending.Count itself; the budget below accounts for it.
        var battle = BattleController.Instance;
        if (!Enabled || battle == null) return;
        string formation = ExpeditionState.Instance?.currentFormation;

        // Offers run in priority order; each queued tip uses up one slot of
        // this window's budget, so a busy turn never stacks walls of text.
        int budget = MaxTipsPerBattleTurn - pending.Count;
        Offer("battle", () => true, ref budget);
        // The flag is cleared only when the tip is queued, so a full budget leaves it set for a
        // later window.
        if (Offer("interrupt_done", () => interruptLessonDone, ref budget))
            interruptLessonDone = false; // fire-once
        // CanTeach is checked again when the tip comes due, and the lesson starts when its popup
        // closes.
        Offer("interrupts", InterruptLesson.CanTeach, ref budget, InterruptLesson.CanTeach, InterruptLesson.Begin);

        Offer("rows", () => AnyEnemyBehindAnother(battle), ref budget);
        // The final boss is only the FINAL act's boss, and not once the rift opens.
        bool finalAct = ExpeditionState.Instance != null
            && ExpeditionState.Instance.IsFinalAct && !Rift.Opens(ExpeditionState.Instance);
        Offer("final_boss", () => finalAct && FormationPools.IsBossFormation(formation), ref budget);
        Offer("boss", () => !finalAct && FormationPools.IsBossFormation(formation), ref budget);
        Offer("elite", () => FormationPools.IsEliteFormation(formation), ref budget);
        Offer("enemy_rules", () => AnyEnemyRule(battle), ref budget);
        // "Diminishing returns" waits for a crowd-control status to land.
        if (Offer("diminishing_returns", () => crowdControlLanded, ref budget)) // fire-once
            crowdControlLanded = false;
        Offer("statuses", () => AnyVisibleStatus(battle), ref budget);
        Offer("knocked_out", () => AnyPartyMemberDown(battle), ref budget);
        // Not a tutorial-run tip.
        Offer("battle_speed", () => !MetaProgression.IsTutorialRun, ref budget);
        // Autobattle: only where it is available this run, and once at least
        // one battle has been won.
        Offer("autobattle", () => AutoBattle.AvailableThisRun
            && (ExpeditionState.Instance?.BattlesCompleted ?? 0) >= 1, ref budget);
    }

    /// <summary>
    /// Offers a battle-moment tip for the popup queue while the budget allows,
    /// gated to the player's open input window. <paramref name="stillDue"/>
    /// adds a state re-check for tips that wait through the settle delay.
    /// Returns true when the tip was queued, using up one slot of the budget.
    /// </summary>
    private static bool Offer(string id, Func<bool> condition, ref int budget, Func<bool> stillDue = null,
        Action onClosed = null)
    {
        // Relevance = the player's input window + the tip's own re-check.
        Func<bool> pool = stillDue == null ? BattleInputOpen
            : () => BattleInputOpen() && stillDue();
        // Conditions are checked only after budget and seen state, so a turn with no budget skips
        // the condition checks entirely.
        if (budget <= 0 || HasSeen(id) || !condition() || !Request(id, pool, SettleDelay, onClosed))
            return false;
        budget--;
        return true;
    }

    /// <summary>The interrupt lesson just ended (its popup closed): the next
    /// battle input window picks this up.</summary>
    public static void OnInterruptLessonDone()
    {
        if (Enabled && !HasSeen("interrupt_done")) interruptLessonDone = true;
    }

    /// <summary>A crowd-control status just landed on a unit — the diminishing
    /// returns tip waits for this (fire-once: consumed when offered).</summary>
    public static void OnCrowdControlLanded()
    {
        if (Enabled && !HasSeen("diminishing_returns")) crowdControlLanded = true;
    }

    /// <summary>
    /// The Big Picture tip: the multi-target toggle is available, the player's
    /// input is open, a party member holds the passive, and more than one enemy
    /// can be selected.
    /// </summary>
    public static void OnMultiTargetAvailable()
    {
        // Used both as the trigger and as the due-time recheck. The recheck reads
        // BattleController.Instance again without a null guard.
        bool Due()
            => BattleInputHandler.MultiTargetToggleAvailable && BattleInputOpen()
               && AnyPartyMemberHasPassive(BattleController.Instance, "big_picture")
               && BattleTargeting.EnemiesAliveSelectable(BattleController.Instance.Roster).Count > 1;
        if (!Enabled || HasSeen("big_picture")) return;
        // The tip is dropped by the queue when the moment is gone by the time
        // its delay has passed.
        if (Due()) Request("big_picture", Due, delay: 0.2f);
    }

    /// <summary>The ability menu just opened: the mechanics that menu speaks of.</summary>
    public static void OnAbilityListOpened()
    {
        Request("abilities", BattleInputOpen);
    }

    /// <summary>The victory screen came up. Also routes the just-won loot to
    /// the equip lesson.</summary>
    public static void OnVictoryScreen(List<string> loot)
    {
        Request("victory", () => BattleView.Instance != null
            && BattleView.Instance.IsVictoryScreenShowing, delay: 1.5f);
        // Loot is routed to the equip lesson only until its intro tip has been read.
        if (Enabled && !HasSeen("equip")) EquipLesson.OnLootWon(loot);
    }

    /// <summary>An item joined the backpack outside a battle win — a shop buy
    /// or an event reward.</summary>
    public static void OnItemGained(string itemId)
    {
        if (Enabled && !HasSeen("equip")) EquipLesson.OnLootWon(new[] { itemId });
    }

    /// <summary>A level-up sigil choice just ended: the field menu is the
    /// natural next stop.</summary>
    public static void OnSigilPick()
    {
        // Read before Request, because Request adds the id to the set and HasSeen would then
        // report true on this same call.
        bool sigilTipAlreadySeen = HasSeen("sigil_pick");
        Request("sigil_pick", FieldMenuOpen, delay: 0.8f);
        // Job mastery is explained only after the sigil tip has been seen, so
        // the two never stack.
        if (sigilTipAlreadySeen && JobMastery.Enabled)
            Request("job_mastery", () => FieldMenuOpen() && JobMastery.Enabled,
                delay: 0.8f);
    }

    /// <summary>Stat points are waiting to be spent: the distribution screen
    /// lives in the party menu.</summary>
    public static void OnStatPointsToSpend()
        => Request("level_up", FieldMenuOpen, delay: 0.8f);

    /// <summary>
    /// A node event's screen just appeared: teach the event's kind, and any
    /// mechanic its screen offers.
    /// </summary>
    public static void OnEventShown(string eventId)
    {
        if (!Enabled) return;
        // Ids other than these two fall back to the generic event tip, but only on a mystery node.
        string id = eventId switch
        {
            "rest_site" => "inn",
            "treasure_chest" => "treasure",
            _ => IsOnMysteryNode() ? "event" : null,
        };
        if (id != null)
            Request(id, EventTakesInput); // SettleDelay: the event intro is still running at trigger time
        // The mastery event id doubles as its tip id.
        if (eventId == JobMasteryEventId)
            Request(JobMasteryEventId, EventTakesInput);
        if (eventId == "rest_site" && MetaProgression.InnJobsThisRun)
            Request("inn_jobs", EventTakesInput);
        if (CrystalShardOffered(eventId))
            Request("crystal_shard", EventTakesInput);
    }

    /// <summary>True while the open event can still hand over its crystal
    /// shard: the shards are offered this run and the shard of this event is
    /// not yet owned.</summary>
    private static bool CrystalShardOffered(string eventId)
    {
        var run = ExpeditionState.Instance;
        if (!Rift.ShardsOffered(run)) return false;
        // Each event is tied to one crystal. For example, the rest site offers the water crystal.
        return eventId switch
        {
            "treasure_chest" => !run.HasKeyItem("crystal_wind"),
            "rest_site" => !run.HasKeyItem("crystal_water"),
            "recruit_camp" => !run.HasKeyItem("crystal_earth"),
            _ => false,
        };
    }

    /// <summary>The shop opened.</summary>
    public static void OnShopOpened()
    {
        Request("shop", () => ShopMenu.Instance != null && ShopMenu.Instance.IsShowing);
    }

    /// <summary>
    /// The recruit screen began showing a candidate.
    /// </summary>
    public static void OnRecruitShown()
    {
        // True when there is no transition object at all, so the tips are not held back waiting
        // for one.
        bool Settled() => SlayRecruitSceneTransition.Instance == null
            || !SlayRecruitSceneTransition.Instance.InTransition;
        // The recruit tip comes first; the personality tip follows on a later
        // visit, once the recruit tip has been seen.
        bool recipeHint = HasSeen("recruit");
        Request("recruit", Settled);
        if (recipeHint)
            Request("personality", Settled);
    }

    private static bool FieldMenuOpen()
        => FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy;

    /// <summary>On the map screen itself, free to walk (not locked, not behind
    /// an open menu).</summary>
    private static bool MapTakesInput()
    {
        var tracker = MapPlayerTracker.Instance;
        // The field menu is opened over the map, so the map counts as busy while that menu is
        // open.
        return tracker != null && tracker.isActiveAndEnabled && !tracker.Locked && !FieldMenuOpen();
    }

    /// <summary>
    /// True while a battle is running, a party member is taking its turn with
    /// no action in progress, and the command menu or target selection is up.
    /// </summary>
    private static bool BattleInputOpen()
    {
        var battle = BattleController.Instance;
        var view = BattleView.Instance;
        // Victory screen is excluded because the battle can still report in progress while it
        // shows.
        if (battle == null || view == null || !battle.battleInProgress || view.IsVictoryScreenShowing)
            return false;
        if (!battle.isTakingTurn || battle.isActionInProgress || battle.currentUnit == null || battle.currentUnit.IsEnemy)
            return false;
        // Target selection counts as open input, so a tip may appear in the middle of choosing a
        // target.
        return view.IsCommandListMenuShowing || battle.IsTargetSelecting
            || (view.CommandMenuRoot.gameObject.activeInHierarchy && view.IsCommandMenuShowing);
    }

    private static bool EventTakesInput()
        => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput;

    private static bool OwnsKeyItem()
        => ExpeditionState.Instance != null && ExpeditionState.Instance.GetOwnedKeyItems().Any();

    /// <summary>True when the last node on the map path is a mystery node.</summary>
    private static bool IsOnMysteryNode()
    {
        var map = ExpeditionState.Instance?.currentSlayMap;
        if (map?.path == null || map.path.Count == 0) return false;
        // Uses the last entry of the path as the current node.
        var node = map.GetNode(map.path[map.path.Count - 1]);
        return node != null && node.nodeType == NodeType.Mystery;
    }

    /// <summary>A living enemy carries a shown status of the generic
    /// enemy-rule category.</summary>
    private static bool AnyEnemyRule(BattleController battle)
    {
        foreach (var enemy in battle.enemyUnits)
        {
            if (enemy == null || !enemy.IsAlive()) continue;
            foreach (var status in enemy.member.GetAllActiveStatuses())
                if (IsShown(status) && status.Header.Json.category == "generic")
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Any shown buff or debuff on a living unit — the "statuses in battle"
    /// tip has nothing to teach with nothing on the field.
    /// </summary>
    private static bool AnyVisibleStatus(BattleController battle)
    {
        foreach (var unit in battle.Roster)
        {
            if (unit == null || !unit.IsAlive()) continue;
            foreach (var status in unit.member.GetAllActiveStatuses())
            {
                if (!IsShown(status)) continue;
                string category = status.Header.Json.category;
                if (category == "buff" || category == "debuff") return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An enemy that is alive, still on the field, and standing in the back row.
    /// </summary>
    private static bool AnyEnemyBehindAnother(BattleController battle)
    {
        foreach (var enemy in battle.enemyUnits)
            if (enemy != null && enemy.IsAlive() && !enemy.IsRemovedFromBattle
                && BattleTargeting.IsEnemyBackRow(enemy, battle.enemyUnits))
                return true;
        return false;
    }

    private static bool AnyPartyMemberHasPassive(BattleController battle, string passiveId)
    {
        foreach (var player in battle.playerUnits)
            if (player?.member != null && player.member.GetAllActivePassives()
                    .Any(passive => string.Equals(passive.passiveId, passiveId, StringComparison.OrdinalIgnoreCase)))
                return true;
        return false;
    }

    /// <summary>
    /// The "Knocked out" tip's gate: a party member is down — the condition it
    /// explains.
    /// </summary>
    private static bool AnyPartyMemberDown(BattleController battle)
    {
        foreach (var player in battle.playerUnits)
            if (player != null && !player.IsAlive()) return true;
        return false;
    }

    // A status header carrying `"hidden": true` in its JSON never shows to the
    // player, so it never counts as a visible icon.
    private static bool IsShown(StatusInstance status)
        => status?.Header?.Json is { } json && !json.hidden;
}
