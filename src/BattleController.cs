/*
 * Runs a grid battle between a party and enemies. It builds a roster and advances a shared clock
 * that fills a ready queue with units and a charge queue with actions. BattleLoop handles queued
 * charged actions first, then ready units. A turn goes either to player input through the
 * presenter or to Lua enemy AI, and its chosen action is aimed, then executed at once or charged.
 * The flags isTakingTurn, isActionInProgress and isEndingTurn, plus the chargesStarting list, hold
 * the loop idle until the current work settles. Forecast requests are deferred and flushed once
 * per frame, and a baseline result is cached during a player's input window. After the end check
 * it pays out rewards and level-ups, then steps through the post-victory level-up screens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MoonSharp.Interpreter;
using UnityEngine.UI;

/// <summary>
/// One live instance is kept in the static Instance, set in Awake. The three battle interfaces read
/// and drive the same fields.
/// </summary>
public class BattleController : MonoBehaviour, IBattleController, IBattleState, IBattleCommands
{
    [Header("References")]
    [SerializeField] public List<BattlePlayer> playerUnits;
    [SerializeField] public List<BattleEnemy> enemyUnits;
    [SerializeField] public ActorTargetSelector targetSelectorUI;
    [SerializeField] private LuaActionExecutor luaActionExecutor;
    [SerializeField] private LuaEnemyBehaviorExecutor luaEnemyBehaviorExecutor;

    /// <summary>
    /// Null while no command is chosen. AwaitingPlayerChoice requires it to be null, and
    /// EndCurrentTurn resets it.
    /// </summary>
    public ActionInstance currentAction;
    /// <summary>
    /// Set by OnTurnStart and cleared by EndCurrentTurn or by OnTurnStart's early exits.
    /// IsValidHoverTarget and default targeting read it, so they only make sense during a turn.
    /// </summary>
    public BattleUnit currentUnit;

    /// <summary>
    /// Counts clock steps with a positive delta. OnTurnStart compares it with crowdControlEndedAt
    /// to tell whether a crowd-control skip ended with no clock movement since.
    /// </summary>
    private int timelineAdvanceCount;
    /// <summary>
    /// Set when a turn continues a just-ended crowd-control skip. EndCurrentTurn then skips
    /// onTurnEnd and the applier hooks for that unit once, and clears it.
    /// </summary>
    private BattleUnit continuedTurnUnit;

    /// <summary>
    /// False during HandleBattleStart's setup and after the end check. BattleLoop runs only while
    /// it is true, and RefreshPendingTargets and LiveUnitFor do nothing while it is false.
    /// </summary>
    public bool battleInProgress = false;
    /// <summary>
    /// Raised by BattleLoop before OnTurnStart. For a player turn it stays raised after OnTurnStart
    /// returns with input open, so waitForIdle keeps the loop parked until the chosen action ends
    /// the turn.
    /// </summary>
    public bool isTakingTurn = false;
    /// <summary>
    /// Raised around charged actions, action sequences, intent animations and beforeCharge scripts.
    /// BattleLoop's idle wait treats it as busy.
    /// </summary>
    public bool isActionInProgress = false;
    /// <summary>
    /// Guards EndCurrentTurn against a second call while the first is still yielding through its
    /// end-of-turn hooks.
    /// </summary>
    public bool isEndingTurn = false;

    /// <summary>
    /// A floor on how many forecast entries are computed. GetForecastEntryCount takes the larger of
    /// this and the presenter's list length, so a 6-slot list still computes 10 entries.
    /// </summary>
    private const int BackendForecastCount = 10;
    /// <summary>
    /// Passed unchanged to every forecaster call.
    /// </summary>
    private const bool FilterForecastInForecaster = true;

    /// <summary>
    /// Hosts the field-menu level-up and sigil screens that the post-victory flow opens.
    /// </summary>
    public FieldMenu fieldMenu;

    /// <summary>
    /// Blocks re-entry into PostVictoryFlow while a level-up step is pending. The deferred level-up
    /// coroutines clear it once they hand off to their UI.
    /// </summary>
    private bool _isPostVictoryFlowRunning = false;
    public bool IsTargetSelecting { get; private set; }

    /// <summary>
    /// Read once in Awake, so it must be assigned before the controller wakes. When it is null, a
    /// UnityBattlePresenter is created instead.
    /// </summary>
    public static IBattlePresenter PresenterOverride;
    private IBattlePresenter presenter;
    /// <summary>
    /// When set, TargetSelector returns this instead of the scene selector, so targeting can run
    /// with no UI.
    /// </summary>
    private ITargetSelector headlessSelector;
    /// <summary>
    /// True from the start of a player's input window until EndCurrentTurn. RefreshAfterFork uses
    /// it to reopen the command sidebar.
    /// </summary>
    private bool playerInputOpen;
    /// <summary>
    /// Set by BeginAutoAction. Target selection then picks through AutoTargetIndex instead of
    /// prompting. It is cleared when the turn ends or when no valid target exists.
    /// </summary>
    private bool autoAiming;
    /// <summary>
    /// Marks an auto action taken from the fallback chain. Such an action does not overwrite the
    /// remembered action or target, and it does not look up the remembered target.
    /// </summary>
    private bool autoFallback;

    /// <summary>
    /// Each request setter overwrites the pending one, so the last request in a frame is the one
    /// FlushPendingForecast computes.
    /// </summary>
    private enum ForecastRequest { None, Baseline, PreviewAction, PreviewStall }
    private ForecastRequest pendingForecastRequest = ForecastRequest.None;
    private ActionInstance pendingForecastAction;
    private BattleUnit pendingForecastStallUnit;
    /// <summary>
    /// The baseline cache is reused only while this is armed, and only when the stored entry count
    /// and hide flag match the current ones.
    /// </summary>
    private bool baselineForecastArmed;
    private List<ForecastEvent> baselineForecastCache;
    private int baselineForecastCacheCount;
    private bool baselineForecastCacheHideStarts;
    /// <summary>
    /// Bumped each time a player input window arms the cache. It skips 0 on wraparound, so
    /// FrozenInputWindow's 0 always means not armed.
    /// </summary>
    private int inputWindowSerial;

    /// <summary>
    /// Remembers which call site started the turn end now in progress, so a rejected duplicate call
    /// can report both.
    /// </summary>
    private int endingTurnCaller;

    /// <summary>
    /// Battle variable key for the per-battle consumable count that ApplyConsumableKeyItemEffects
    /// increments.
    /// </summary>
    private const string ConsumablesUsedThisBattleVar = "__consumables_used_count";

    /// <summary>
    /// Largest clock advance per step. With MaxClockStepsPerFrame at 16, the frame budget is capped
    /// at 0.25 × 16 = 4 clock units.
    /// </summary>
    private const float ClockStep = 0.25f;
    private const int MaxClockStepsPerFrame = 16;
    /// <summary>
    /// Step cap per frame when Wait.Instant is set. The loop stops sooner if a queue changes size.
    /// </summary>
    private const int InstantClockStepsPerFrame = 4096;
    /// <summary>
    /// Unspent clock budget carried between frames in the normal speed mode.
    /// </summary>
    private float clockBudget;

    /// <summary>
    /// Stored on an action's battleVariables to remember which side its first target was on.
    /// Retargeting can then reuse that side after the target list has emptied.
    /// </summary>
    private const string OriginalSideKey = "_originalTargetIsEnemy";
    /// <summary>
    /// Flag on an action's battleVariables so its intent animation plays at most once.
    /// </summary>
    private const string IntentShownKey = "_intentShown";
    /// <summary>
    /// Combined with a UnitID to form the battle variable key that holds that unit's last action
    /// id.
    /// </summary>
    private const string LastActionPrefix = "unit_last_action_";

    /// <summary>Headless test seam: appended after onBattleEnd item rolls.</summary>
    public static List<string> ExtraDropsForTest;

    // How long a lost duel may hold before the game moves on.
    private const float DuelLostPause = 2.5f;

    /// <summary>
    /// Status id applied to anchored enemies by ShowAnchoredMarker. A unit that already carries it
    /// is skipped.
    /// </summary>
    private const string AnchoredStatusId = "anchored";

    /// <summary>
    /// Read-only view of the roster: players first, then enemies in BuildRoster's order, with
    /// spawned enemies appended.
    /// </summary>
    public IReadOnlyList<BattleUnit> Roster => roster;

    /// <summary>Project-time only: steps with ATB/readiness, action charging, and the roster tick.</summary>
    public float BattleClock { get; private set; }

    /// <summary>Pauses project-time content (actions, stalls) but not the animator.</summary>
    public bool IsPaused { get; set; }

    #region IBattleState Implementation

    /// <summary>
    /// The explicit interface members return the matching public fields unchanged.
    /// </summary>
    BattleUnit IBattleState.currentUnit => currentUnit;
    ActionInstance IBattleState.currentAction => currentAction;
    bool IBattleState.isTakingTurn => isTakingTurn;
    bool IBattleState.isActionInProgress => isActionInProgress;
    bool IBattleState.isEndingTurn => isEndingTurn;
    bool IBattleState.battleInProgress => battleInProgress;

    List<BattlePlayer> IBattleState.playerUnits => playerUnits;
    List<BattleEnemy> IBattleState.enemyUnits => enemyUnits;
    Queue<BattleUnit> IBattleState.readyQueue => readyQueue;
    Queue<ActionInstance> IBattleState.chargeQueue => chargeQueue;

    // Preserve order.
    public IReadOnlyList<PartyMember> LeveledMembers => _leveledMembers;
    /// <summary>
    /// A member appears here once per job level gained, so it can be listed more than once.
    /// </summary>
    public IReadOnlyList<PartyMember> JobLeveledMembers => _jobLeveledMembers;

    /// <summary>
    /// Returns null when empty. Remove drops the first occurrence, which is the entry just read, so
    /// later entries for further levels of the same member stay queued.
    /// </summary>
    public PartyMember TakeNextJobLevelUp()
    {
        if (_jobLeveledMembers.Count == 0) return null;
        var m = _jobLeveledMembers[0];
        _jobLeveledMembers.Remove(m);
        return m;
    }

    /// <summary>The member whose level-up comes next, if any.</summary>
    public PartyMember queuedLevelUp => _leveledMembers.Count > 0 ? _leveledMembers[0] : null;

    /// <summary>The member whose job level-up comes next, if any.</summary>
    public PartyMember queuedLevelUpBook => _jobLeveledMembers.Count > 0 ? _jobLeveledMembers[0] : null;

    /// <summary>
    /// Pops the first member, or returns null when none are waiting. ApplyXpAndFireLevelUps adds
    /// each member at most once.
    /// </summary>
    public PartyMember TakeNextLevelUp()
    {
        if (_leveledMembers.Count == 0) return null;
        var m = _leveledMembers[0];
        _leveledMembers.RemoveAt(0);
        return m;
    }
    #endregion

    /// <summary>
    /// Set in Awake. Release clears it only when handed the current instance, so a stale controller
    /// cannot clear a newer one.
    /// </summary>
    public static BattleController Instance { get; private set; }

    public static void Release(BattleController controller)
    {
        if (controller != null && Instance == controller) Instance = null;
    }

    /// <summary>
    /// Each handler returns a coroutine. HandleBattleEnd runs them in invocation order and waits
    /// for each one to finish.
    /// </summary>
    public event Func<bool, IEnumerator> OnBattleEnd;
    /// <summary>
    /// Raised after the victory or defeat handling has run, with true for a win.
    /// </summary>
    public event Action<bool> OnBattleResolved;

    /// <summary>
    /// The headless selector wins when set. The UI check goes through Unity's overloaded null
    /// comparison, so a destroyed selector object comes back as null.
    /// </summary>
    public ITargetSelector TargetSelector
    {
        get
        {
            if (headlessSelector != null) return headlessSelector;
            return targetSelectorUI != null ? targetSelectorUI : null;
        }
    }

    /// <summary>
    /// Swaps in non-scene collaborators. Both unit lists are created if absent, because
    /// InitializeUnits clears them without a null check.
    /// </summary>
    public void ConfigureHeadless(ITargetSelector selector, LuaActionExecutor actions, LuaEnemyBehaviorExecutor enemies)
    {
        headlessSelector = selector;
        luaActionExecutor = actions;
        luaEnemyBehaviorExecutor = enemies;
        if (playerUnits == null) playerUnits = new List<BattlePlayer>();
        if (enemyUnits == null) enemyUnits = new List<BattleEnemy>();
    }

    /// <summary>
    /// While true, BattleLoop does not finish the battle. It publishes the outcome in SimulatedEnd
    /// as 1 for victory or -1 for defeat, waits until something resets it to 0, then keeps looping.
    /// </summary>
    public static bool SimulationActive { get; set; }
    public static int SimulatedEnd { get; set; }

    public IBattlePresenter Presenter => presenter;

    /// <summary>
    /// A second controller destroys its own GameObject and returns, leaving the first as Instance.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // The presenter is fixed here for the controller's lifetime. PresenterOverride changes
        // made later have no effect on this instance.
        presenter = PresenterOverride ?? new UnityBattlePresenter();
        // Row warnings live in the presenter layer, not the logic class.
        if (GetComponent<BattleRowWarnings>() == null) gameObject.AddComponent<BattleRowWarnings>();
    }

    /// <summary>
    /// Raising IsTargetSelecting makes AwaitingPlayerChoice false until ExitTargetSelection.
    /// </summary>
    public void EnterTargetSelection()
    {
        IsTargetSelecting = true;
        // Clear stale hover warnings — targeting stays ungated.
        presenter.ClearHover();
    }

    /// <summary>
    /// Ending the selector and clearing its callbacks keeps a late confirm from reaching
    /// ConfirmTarget. Hover targets go back to the full roster.
    /// </summary>
    public void ExitTargetSelection()
    {
        var selector = TargetSelector;
        if (selector != null)
        {
            selector.End();
            selector.ClearCallbacks();
        }

        presenter.SetHoverTargets(roster);
        IsTargetSelecting = false;
    }

    public void ConfirmSelectedTarget(BattleUnit unit)
    {
        TargetSelector?.ConfirmSelection(unit);
    }

    /// <summary>
    /// Candidates can include units that are not valid hover targets, because the UI walks over
    /// them. Callers filter with IsValidHoverTarget when they need actual picks.
    /// </summary>
    public List<BattleUnit> GetTargetCandidates(ActionInstance action)
    {
        return AllTargetCandidates(action)
            .Where(u => InterruptLesson.AllowsTarget(action, u))
            .ToList();
    }

    /// <summary>
    /// Corpse rules list remains. The three ally-including-dead rules list selectable allies,
    /// living or dead. OtherIncludingDeadAllies lists everyone except the caster, enemies only
    /// while alive. Every other rule lists living selectable units.
    /// </summary>
    private List<BattleUnit> AllTargetCandidates(ActionInstance action)
    {
        if (action.Targeting == TargetingRule.Corpse) return BattleTargeting.Remains(roster);
        if (action.Targeting == TargetingRule.AllyIncludingDead ||
            action.Targeting == TargetingRule.AlliesIncludingDead ||
            action.Targeting == TargetingRule.OptionalIncludingDead)
            return BattleTargeting.All(roster).Where(u => !u.IsEnemy && BattleTargeting.IsSelectable(u)).ToList();
        if (action.Targeting == TargetingRule.OtherIncludingDeadAllies)
            return BattleTargeting.All(roster)
                .Where(u => u != action.caster && BattleTargeting.IsSelectable(u) && (!u.IsEnemy || u.IsAlive()))
                .ToList();
        return BattleTargeting.AllAliveSelectable(roster);
    }

    /// <summary>
    /// All three checks read currentUnit and currentAction, not an action passed in, so the result
    /// is meaningful only for the command being chosen now.
    /// </summary>
    public bool IsValidHoverTarget(BattleUnit unit, TargetingRule rule)
    {
        return BattleTargeting.IsValidHoverTarget(unit, rule, currentUnit) &&
               InterruptLesson.AllowsTarget(currentAction, unit) &&
               LuaCombatRules.EvaluateCanTarget(currentAction, unit);
    }

    public void RefreshTargetHover()
    {
        TargetSelector?.RefreshCurrentHover();
    }

    /// <summary>
    /// Re-syncs the UI after state was restored from a fork. The selector is ended only if it was
    /// selecting. Hover, locked message and forecast are rebuilt from the restored state.
    /// </summary>
    public void RefreshAfterFork()
    {
        var selector = TargetSelector;
        if (selector != null)
        {
            if (selector.IsSelecting) selector.End();
            selector.ClearCallbacks();
        }
        if (BattleFingersManager.Instance != null) BattleFingersManager.Instance.ClearAllFingers();
        presenter.ClearLockedMessage();
        presenter.ClearHover();
        presenter.SetHoverTargets(roster);
        UpdateForecast();
        // State is authoritative: a mid-command snapshot reopens the sidebar.
        if (battleInProgress && playerInputOpen && !IsTargetSelecting &&
            currentUnit is BattlePlayer p) presenter.OnPlayerTurnBegin(p);
    }

    // Forking kills the one-shot coroutine; a reverted fork must run again.
    public void RestartBattleLoopAfterFork()
    {
        // Both the Unity coroutines and those started through BattleSim are stopped before
        // restarting, so two BattleLoops never run at once.
        StopAllCoroutines();
        BattleSim.StopAll(this);
        if (battleInProgress) BattleSim.Start(this, BattleLoop());
    }

    #region Player Command Menu Logic (Called by UnityBattlePresenter)

    /// <summary>
    /// All seven conditions must hold. Any open targeting, chosen action, running action or turn
    /// end means the player is not being asked.
    /// </summary>
    public bool AwaitingPlayerChoice =>
        battleInProgress && playerInputOpen && isTakingTurn && !isEndingTurn &&
        !isActionInProgress && currentUnit is BattlePlayer && currentAction == null && !IsTargetSelecting;

    /// <summary>
    /// Reset when a player's input window opens, and set by BeginAutoAction.
    /// </summary>
    public bool AutoTriedThisTurn { get; set; }

    /// <summary>
    /// Returns false and changes nothing unless a player choice is pending. Otherwise it starts
    /// normal action selection with auto-aim on.
    /// </summary>
    public bool BeginAutoAction(ActionInstance action, bool fallback)
    {
        if (action == null || !AwaitingPlayerChoice) return false;
        AutoTriedThisTurn = true;
        autoAiming = true;
        autoFallback = fallback;
        BeginActionSelection(action);
        return true;
    }

    /// <summary>
    /// Tries the remembered target first, unless this is a fallback action. It then applies the
    /// default-target rules, and if their pick is out of range or invalid, takes the first valid
    /// candidate. It is called only after at least one valid target was found.
    /// </summary>
    private int AutoTargetIndex(List<BattleUnit> targetUnits, ActionInstance action)
    {
        int lastIndex = -1;
        // Re-read same (ability,target) in the same Act keeps its target; new ability or new Act starts fresh.
        // Deliberate asymmetry: the remember-cursor setting never gates this engine behavior.
        if (!autoFallback && currentUnit is BattlePlayer ap)
        {
            int lastId = ap.partyMember.LastTargetId;
            if (lastId >= 0)
                lastIndex = targetUnits.FindIndex(u => u.UnitID == lastId && IsValidHoverTarget(u, action.Targeting));
        }

        // Script overrides apply to default selection, not to persisted target choice.
        TargetingRule rule = LuaCombatRules.GetDefaultTargeting(action) ?? action.Targeting;
        // GetDefaultTargetIndex keeps lastIndex when it is still valid and on the preferred
        // faction.
        int index = GetDefaultTargetIndex(targetUnits, rule, currentUnit, lastIndex);
        if (index < 0 || index >= targetUnits.Count || !IsValidHoverTarget(targetUnits[index], action.Targeting))
            index = targetUnits.FindIndex(u => IsValidHoverTarget(u, action.Targeting));
        return index;
    }
    #endregion

    #region Battle Flow Coroutines

    /// <summary>
    /// Entry point. HandleBattleStart runs the setup hooks and then starts BattleLoop itself.
    /// </summary>
    public void BattleStart()
    {
        BattleSim.Start(this, HandleBattleStart());
    }

    /// <summary>
    /// Each pass waits for idle, checks for an end, then handles one charged action, or one ready
    /// turn, or one frame of clock time, in that priority. The end is checked again after the step.
    /// </summary>
    private IEnumerator BattleLoop()
    {
        // chargesStarting counts as busy, so an action's precharge finishes before the loop fires
        // or dequeues anything else.
        WaitUntil waitForIdle = new WaitUntil(() => !isTakingTurn && !isActionInProgress && !IsPaused && chargesStarting.Count == 0);

        while (battleInProgress)
        {
            yield return waitForIdle;

            bool ended = CheckBattleEnd(out bool victory);
            if (!ended)
            {
                // With instant enemy turns, eligible enemies are topped up to ready on every pass.
                if (AreEnemyTurnsInstant()) MakeEnemiesReadyInstant();

                if (chargeQueue.Count > 0)
                {
                    // The queues fill in event order, not priority order, so they are sorted just
                    // before each dequeue.
                    SortChargeQueue();
                    isActionInProgress = true;
                    var chargedAction = chargeQueue.Dequeue();
                    yield return InlineCoroutine.Run(HandleChargedAction(chargedAction));
                    isActionInProgress = false;
                }
                else if (readyQueue.Count > 0)
                {
                    // Raised before OnTurnStart. EndCurrentTurn, or one of OnTurnStart's early
                    // exits, lowers it.
                    isTakingTurn = true;
                    SortReadyQueue();
                    yield return InlineCoroutine.Run(OnTurnStart(readyQueue.Dequeue()));
                }
                else
                {
                    // Nothing is queued, so the clock advances and the loop yields one frame.
                    UpdateTimeForAllUnits();
                    yield return null;
                }

                ended = CheckBattleEnd(out victory);
            }

            if (ended)
            {
                if (SimulationActive)
                {
                    // Simulation mode leaves battleInProgress true. The loop re-enters its wait
                    // once SimulatedEnd is reset to 0.
                    SimulatedEnd = victory ? 1 : -1;
                    yield return new WaitUntil(() => SimulatedEnd == 0);
                }
                else
                {
                    // Cleared before the end hooks run, so target refreshes and LiveUnitFor stop
                    // acting during wrap-up.
                    battleInProgress = false;
                    EpithetTracker.Finish(victory);
                    StoryBattle.Finish(victory);
                    BattleLog.Finish(victory);
                    // The boss-fall scene plays before the end hooks and before rewards are handed
                    // out.
                    if (StoryBattle.Speaks("fall", victory)) yield return StoryBattle.BossFall(victory);
                    yield return HandleBattleEnd(victory);
                    if (victory) HandleVictory(); else HandleDefeat();
                    OnBattleResolved?.Invoke(victory);
                    yield break;
                }
            }
        }
    }

    /// <summary>What ApplyStatusesToUnits reports: whether every status landed.</summary>
    public sealed class StatusApplyResponse
    {
        /// <summary>
        /// False if any entry was null or if any unit lacks its status afterwards.
        /// </summary>
        public bool Success;
    }

    /// <summary>
    /// Applies each status to its unit in turn, the acting unit being the applier (a silent one
    /// shows no combat text), then reports whether each unit carries its status afterwards.
    /// </summary>
    public IEnumerator ApplyStatusesToUnits(List<(BattleUnit unit, StatusInstance status, bool silent)> applications,
        Action<StatusApplyResponse> onDone)
    {
        bool allLanded = true;
        foreach (var (unit, status, silent) in applications)
        {
            // A null unit or status counts as a failure, but later entries are still applied.
            if (unit == null || status == null)
            {
                allLanded = false;
                continue;
            }
            // With no turn underway, the unit itself is passed as the applier.
            yield return unit.member.BattleApplyStatus(status, unit, currentUnit ?? unit, !silent);
            // Checked by status id after the apply, so a status the unit already carried with that
            // id also counts as landed.
            if (!unit.member.HasStatus(status.Header.Json.id)) allLanded = false;
        }
        onDone?.Invoke(new StatusApplyResponse { Success = allLanded });
    }

    /// <summary>
    /// Null or empty keys are ignored. An existing key is overwritten.
    /// </summary>
    public void SetBattleVar(string key, DynValue value)
    {
        if (!string.IsNullOrEmpty(key))
            BattleVariables[key] = value;
    }

    /// <summary>
    /// A missing key yields DynValue.Nil rather than null, so callers can test Type directly.
    /// </summary>
    public DynValue GetBattleVar(string key)
    {
        return BattleVariables.TryGetValue(key, out var value) ? value : DynValue.Nil;
    }

    public void ClearBattleVar(string key)
    {
        BattleVariables.Remove(key);
    }

    public void ClearAllBattleVars()
    {
        BattleVariables.Clear();
    }

    /// <summary>
    /// Shared key-value store for the battle. Consumable counts and per-unit last action ids are
    /// kept here.
    /// </summary>
    public Dictionary<string, DynValue> BattleVariables { get; private set; } = new Dictionary<string, DynValue>();

    /// <summary>
    /// Setup runs in a fixed order: intro, screen UI, story start, logs, formation script,
    /// per-player onBattleStart, holdover statuses, per-enemy load and start hooks with anchored
    /// markers, ascension effects, boss intro. Only then is battleInProgress raised and BattleLoop
    /// started.
    /// </summary>
    private IEnumerator HandleBattleStart()
    {
        yield return presenter.PlayIntro();

        presenter.ShowScreenUI();
        StoryBattle.Begin(playerUnits, enemyUnits);
        // Shows an initial forecast before any hook runs.
        UpdateForecast();

        BattleLog.Add(BattleLog.Kind.Battle, "Battle start");
        BattleLog.Add(BattleLog.Kind.Unit, "Party: " + BattleLog.List(playerUnits));
        BattleLog.Add(BattleLog.Kind.Unit, "Enemies: " + BattleLog.List(roster.Where(u => u.IsEnemy).ToList()));

        var formationHeader = GameDatabase.Instance.GetFormation(ExpeditionState.Instance.currentFormation);
        if (formationHeader != null)
        {
            DynValue onBattleStartFunc = formationHeader.OnBattleStart;
            // The formation's hook runs only when it is defined as a Lua function. The script gets
            // a FormationLua view of its own script as context.
            if (onBattleStartFunc != null && onBattleStartFunc.Type == DataType.Function)
            {
                FormationLua formationView = new FormationLua { script = formationHeader.Script };
                DynValue formationCtx = DynValue.FromObject(formationHeader.Script, formationView);

                yield return LuaExecutor.Instance.RunLua(onBattleStartFunc, formationHeader.Script, null, null, formationCtx);
            }
        }

        foreach (var player in playerUnits)
        {
            yield return LuaHookDispatcher.Run("onBattleStart", player);
        }

        if (HoldoverRule.AnyHeld(playerUnits))
            yield return HoldoverRule.ApplyAtBattleStart(playerUnits);

        foreach (var enemy in enemyUnits)
        {
            // Without an enemy behavior executor, enemy load and start hooks and the anchored
            // marker are all skipped.
            if (LuaEnemyBehaviorExecutor.Instance == null) continue;

            yield return LuaEnemyBehaviorExecutor.Instance.RunOnLoad(enemy);
            yield return LuaEnemyBehaviorExecutor.Instance.RunOnBattleStart(enemy);
            yield return ShowAnchoredMarker(enemy);
        }

        yield return Ascension.RunBattleStart();

        // After enemy registration so the monologue's exit can restore core bars and targetability.
        if (StoryBattle.Speaks("intro", true)) yield return StoryBattle.BossIntro();

        battleInProgress = true;
        // Recomputed after the setup hooks, which can change statuses and readiness.
        UpdateForecast();
        BattleSim.Start(this, BattleLoop());
    }

    /// <summary>
    /// The queue is rebuilt sorted. Because CompareReadyUnits ends on UnitID, the index tie-break
    /// only decides between entries with equal ids, and then the later entry goes first.
    /// </summary>
    private void SortReadyQueue()
    {
        List<(BattleUnit unit, int index)> queueEntries = readyQueue
            .Select((unit, index) => (unit, index))
            .ToList();
        queueEntries.Sort((a, b) =>
        {
            // A unit put back at the front by a free action or a refunded turn stays first.
            if ((a.unit == queuedFirst) != (b.unit == queuedFirst)) return a.unit == queuedFirst ? -1 : 1;
            int compareResult = CompareReadyUnits(a.unit, b.unit);
            if (compareResult != 0) return compareResult;
            return b.index.CompareTo(a.index); // full ties: later entries first
        });
        readyQueue = new Queue<BattleUnit>(queueEntries.Select(entry => entry.unit));
        // The front claim lasts for one sort, which runs right before the next ready turn is
        // dequeued.
        queuedFirst = null;
    }

    /// <summary>
    /// Orders pending actions by their casters: enemy casters first, then higher column, then lower
    /// UnitID.
    /// </summary>
    private void SortChargeQueue()
    {
        List<ActionInstance> queueEntries = chargeQueue.ToList();
        queueEntries.Sort(CompareChargeActions);
        chargeQueue = new Queue<ActionInstance>(queueEntries);
    }

    /// <summary>
    /// Queue has no removal method, so it is rebuilt without the unit. This also drops duplicate
    /// entries of it.
    /// </summary>
    public void RemoveFromReadyQueue(BattleUnit unit)
    {
        if (readyQueue.Contains(unit))
        {
            readyQueue = new Queue<BattleUnit>(readyQueue.Where(u => u != unit));
        }
    }

    /// <summary>
    /// Drops every queued action cast by the unit, along with any null entries.
    /// </summary>
    public void RemoveFromChargeQueue(BattleUnit unit)
    {
        if (unit == null || chargeQueue.Count == 0) return;
        chargeQueue = new Queue<ActionInstance>(chargeQueue.Where(ai => ai != null && ai.caster != unit));
    }

    /// <summary>
    /// Setting queuedFirst lets the unit stay at the front through the next SortReadyQueue.
    /// </summary>
    private void AddToFrontOfReadyQueue(BattleUnit unit)
    {
        queuedFirst = unit;
        List<BattleUnit> newList = new List<BattleUnit> { unit };
        newList.AddRange(readyQueue.Where(u => u != unit));
        readyQueue = new Queue<BattleUnit>(newList);
    }

    /// <summary>
    /// Higher Rp goes first. On equal Rp, a stalling unit goes first, then an enemy, then the
    /// higher column, then the lower UnitID. For example, two non-stalling players with equal Rp in
    /// columns 2 and 1 put the column-2 player first.
    /// </summary>
    private int CompareReadyUnits(BattleUnit a, BattleUnit b)
    {
        int comparison = b.Rp.CompareTo(a.Rp);
        if (comparison != 0) return comparison;

        if (a.IsStalling && !b.IsStalling) return -1;
        if (!a.IsStalling && b.IsStalling) return 1;

        if (a.IsEnemy && !b.IsEnemy) return -1;
        if (!a.IsEnemy && b.IsEnemy) return 1;

        comparison = b.Position.Column.CompareTo(a.Position.Column);
        if (comparison != 0) return comparison;

        return a.UnitID.CompareTo(b.UnitID);
    }

    private int CompareChargeActions(ActionInstance a, ActionInstance b)
    {
        if (!a.caster.IsEnemy && b.caster.IsEnemy) return 1;
        if (a.caster.IsEnemy && !b.caster.IsEnemy) return -1;

        int comparison = b.caster.Position.Column.CompareTo(a.caster.Position.Column);
        if (comparison != 0) return comparison;

        return a.caster.UnitID.CompareTo(b.caster.UnitID);
    }

    /// <summary>
    /// Time until the next event among all other units, given the current ready queue. StallNow and
    /// the waiting action use it to size a delay.
    /// </summary>
    public float GetNextTimeJumpExcluding(BattleUnit excludeUnit)
    {
        return TimeForecastUtils.GetNextEventTime(
            allUnits.Where(u => u != excludeUnit).ToList(),
            readyQueue);
    }

    /// <summary>
    /// Public path that skips the ready-queue removal and precharge that ExecuteImmediateAction
    /// performs.
    /// </summary>
    public IEnumerator ExecuteAction(ActionInstance action, bool endTurn)
    {
        yield return ExecuteActionSequence(action, endTurn);
    }

    /// <summary>
    /// Instant actions go through PrechargeAction first, so they get intent display and
    /// beforeCharge scripts as charged actions do.
    /// </summary>
    private IEnumerator ExecuteImmediateAction(ActionInstance action, bool endTurn)
    {
        DisarmBaselineForecastCache();
        RemoveFromReadyQueue(action.caster);
        yield return PrechargeAction(action);
        yield return ExecuteActionSequence(action, endTurn);
    }

    /// <summary>
    /// Logs and returns without starting selection when the item id has no consumable header.
    /// </summary>
    public void BeginItemTargeting(InventorySlot slot)
    {
        ConsumableHeader data = GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(slot.itemId);
        if (data == null)
        {
            Debug.LogWarning("[BattleController] Tried to use item with unknown ID: " + slot.itemId);
            return;
        }

        ActionInstance itemAction = ActionInstance.FromConsumable(data, currentUnit, slot.itemId);
        BeginActionSelection(itemAction);
    }

    public void BeginActionSelection(string actionId)
    {
        // Does nothing outside a turn. An unknown id is logged and skipped.
        if (currentUnit == null) return;

        ActionInstance action = currentUnit.GetOrCreateActionInstance(actionId);

        if (action == null)
        {
            Debug.LogWarning($"No action with ID '{actionId}' found.");
            return;
        }

        BeginActionSelection(action);
    }

    public void BeginActionSelection(ActionInstance action)
    {
        // Ignored unless a battle is running and a unit is taking its turn.
        if (!battleInProgress || !isTakingTurn) return;

        action = ResolveStandIn(currentUnit, action) ?? action;

        currentAction = action;
        // Remembered action and target are tracked per party member by the source id of the
        // stood-in action. A fallback pick leaves them alone.
        if (currentUnit is BattlePlayer bp && action?.Source != null && !autoFallback)
        {
            // Choosing a different command resets the remembered target; the fallback chain never advances LastActionId.
            string sourceId = (action.StandInFor ?? action).Source.Id;
            if (bp.partyMember.LastActionId != sourceId)
            {
                bp.partyMember.LastTargetName = null;
                bp.partyMember.LastTargetId = -1;
            }
            bp.partyMember.LastActionId = sourceId;
        }

        BattleSim.Start(this, HandleActionSelectAndMaybeTarget(action));
    }

    private IEnumerator HandleActionSelectAndMaybeTarget(ActionInstance action)
    {
        // A stand-in's real aim, captured before the hooks replace it with self.
        List<BattleUnit> standInAim = action.StandInFor != null ? action.targets.ToList() : null;
        EnterTargetSelection();
        PreviewActionUnaimed(action);

        yield return LuaHookDispatcher.Run("onActionSelect", currentUnit, action);
        // The override is cleared before modifyTargeting so a previous command's override does not
        // carry over.
        action.TargetingOverride = null;
        yield return LuaHookDispatcher.Run("modifyTargeting", currentUnit, action);

        // Self rules are aimed here, before the immediate-fire check.
        if (action.Targeting == TargetingRule.Self)
            action.targets = new List<BattleUnit> { action.caster };

        // Self-target and stand-ins fire immediately without prompting for a target.
        if (action.Targeting == TargetingRule.None ||
            action.Targeting == TargetingRule.Self ||
            action.StandInFor != null)
        {
            // Self-target commands remember the caster as the last target, unless this is a
            // fallback pick.
            if (currentUnit is BattlePlayer self && action.Targeting == TargetingRule.Self && !autoFallback)
            {
                self.partyMember.LastTargetName = self.UnitName;
                self.partyMember.LastTargetId = self.UnitID;
            }
            ExitTargetSelection();
            presenter.HideCommandMenu();
            if (standInAim != null) action.SetTargets(standInAim);

            // Instant actions run now, and the turn ends inside the sequence. Others start
            // charging and the turn ends right away.
            if (LuaCombatRules.IsActionInstant(action))
            {
                yield return ExecuteImmediateAction(action, true);
                if (BattleFingersManager.Instance != null) BattleFingersManager.Instance.ClearAllFingers();
            }
            else
            {
                StartCharging(action.caster, action);
                yield return EndCurrentTurn();
            }
            yield break;
        }

        List<BattleUnit> targetUnits = GetTargetCandidates(action);
        List<BattleUnit> validTargets = targetUnits.Where(u => IsValidHoverTarget(u, action.Targeting)).ToList();

        // No valid targets: targeting is dropped and the forecast reset. An auto pick tries one
        // deeper fallback action. When that fallback also has no targets, its own pass with
        // autoFallback set does not try again, and the presenter is told instead.
        if (validTargets.Count == 0)
        {
            ExitTargetSelection();
            RestoreNormalForecast();
            currentAction = null;
            if (autoAiming)
            {
                bool fallback = autoFallback;
                autoAiming = autoFallback = false;
                if (!fallback && currentUnit is BattlePlayer ap &&
                    AutoBattle.Fallback(ap) is ActionInstance deeper && deeper != action &&
                    BeginAutoAction(deeper, true)) yield break;
            }
            if (currentUnit is BattlePlayer p)
                presenter.OnNoValidTargets(p, action);
            yield break;
        }

        // These rules hit a whole side no matter which unit is picked, so the first valid target
        // is confirmed at once.
        switch (action.Targeting)
        {
            case TargetingRule.Allies:
            case TargetingRule.AlliesOther:
            case TargetingRule.AlliesIncludingDead:
                ExitTargetSelection();
                ConfirmTarget(validTargets[0]);
                yield break;
        }

        // Auto-aim confirms without opening the selector.
        if (autoAiming)
        {
            ExitTargetSelection();
            ConfirmTarget(targetUnits[AutoTargetIndex(targetUnits, action)]);
            yield break;
        }

        // Hover changes go to UpdateFingerVisual and a pick goes to ConfirmTarget.
        TargetSelector.Begin(targetUnits, UpdateFingerVisual, ConfirmTarget);
        presenter.ClearHover();
        presenter.SetHoverTargets(validTargets);

        int lastIndex = -1;
        // The remembered target seeds the cursor only when the remember-cursor setting is on.
        if (currentUnit is BattlePlayer p2 && CommandMenu.RememberCursorEnabled)
        {
            int lastId = p2.partyMember.LastTargetId;
            if (lastId >= 0)
            {
                for (int i = 0; i < targetUnits.Count; i++)
                {
                    if (targetUnits[i].UnitID == lastId && IsValidHoverTarget(targetUnits[i], action.Targeting))
                    {
                        lastIndex = i;
                        break;
                    }
                }
            }
        }

        // Defaults do not make empty enemy slots valid; validTargets remains the
        // hard source of truth when falling back to the original first target.
        TargetingRule defaultRule = action.Targeting;
        TargetingRule? resolvedDefault = LuaCombatRules.GetDefaultTargeting(action);
        if (resolvedDefault.HasValue) defaultRule = resolvedDefault.Value;
        lastIndex = GetDefaultTargetIndex(targetUnits, defaultRule, currentUnit, lastIndex);

        // The index is preselected only in keyboard mode. In pointer mode the hover follows the
        // pointer.
        if (lastIndex >= 0 && lastIndex < targetUnits.Count)
        {
            bool useKeyboardOnly = CursorModeService.IsKeyboardMode || BattleCursorNavigator.UsingKeyboard;
            if (useKeyboardOnly)
            {
                TargetSelector.SelectIndex(lastIndex);
                presenter.ForceHover(targetUnits[lastIndex]);
            }
        }

        // The prompt is built from the selector's current hover, which may be null before any
        // preselect.
        presenter.SetLockedMessage(BuildTargetSelectionMessage(action, TargetSelector.CurrentHoveredUnit));
    }

    /// <summary>
    /// Rejects a pick that is not a valid or selectable target. It then expands the pick into the
    /// rule's full target set, records it, and either executes the action now or starts charging
    /// and ends the turn. For example, EntireRow on an enemy in column 2 targets every selectable
    /// enemy occupying column 2.
    /// </summary>
    private void ConfirmTarget(BattleUnit selected)
    {
        ActionInstance action = currentAction;
        TargetingRule chosenRule = action.Targeting;

        if (!IsValidHoverTarget(selected, chosenRule))
        {
            Debug.LogWarning($"Invalid target for rule {chosenRule}. Ignoring.");
            return;
        }
        if (!BattleTargeting.IsSelectable(selected))
        {
            Debug.LogWarning($"[TargetSelect] {selected?.UnitName} is not selectable.");
            return;
        }

        List<BattleUnit> allSelectable = BattleTargeting.AllAliveSelectable(roster);

        // Optional rules expand only when the multi-target toggle is on. Untoggled they fall to
        // the default arm and keep the single pick. Random rules draw one unit with the combat
        // RNG.
        var resolvedTargets = chosenRule switch
        {
            TargetingRule.Enemy => new List<BattleUnit> { selected },
            TargetingRule.Enemies => BattleTargeting.EnemiesAliveSelectable(roster),
            TargetingRule.AllFrontRow => BattleTargeting.FrontRowEnemiesSelectable(roster, enemyUnits),
            TargetingRule.FrontRowFaction => selected.IsEnemy
                ? BattleTargeting.FrontRowEnemiesSelectable(roster, enemyUnits)
                : BattleTargeting.FrontRowAlliesSelectable(roster),
            TargetingRule.Ally => new List<BattleUnit> { selected },
            TargetingRule.Allies => allSelectable.Where(u => !u.IsEnemy).ToList(),
            TargetingRule.AlliesIncludingDead => BattleTargeting.All(roster)
                .Where(u => !u.IsEnemy && BattleTargeting.IsSelectable(u)).ToList(),
            TargetingRule.AllyOther => new List<BattleUnit> { selected },
            TargetingRule.AlliesOther => allSelectable.Where(u => !u.IsEnemy && u != action.caster).ToList(),
            TargetingRule.Other => new List<BattleUnit> { selected },
            TargetingRule.Faction => allSelectable.Where(u => u.IsEnemy == selected.IsEnemy).ToList(),
            TargetingRule.EntireRow => allSelectable.Where(u => u.IsEnemy == selected.IsEnemy && u.OccupiesColumn(selected.Position.Column)).ToList(),
            TargetingRule.All => allSelectable,

            TargetingRule.OptionalEnemy when action.IsMultiTargetToggled => BattleTargeting.EnemiesAliveSelectable(roster),
            TargetingRule.OptionalAlly when action.IsMultiTargetToggled => allSelectable.Where(u => !u.IsEnemy).ToList(),
            TargetingRule.OptionalAny when action.IsMultiTargetToggled => allSelectable.Where(u => u.IsEnemy == selected.IsEnemy).ToList(),
            TargetingRule.OptionalIncludingDead when action.IsMultiTargetToggled => BattleTargeting.All(roster)
                .Where(u => !u.IsEnemy && BattleTargeting.IsSelectable(u)).ToList(),

            TargetingRule.RandomEnemy => PickRandom(BattleTargeting.EnemiesAliveSelectable(roster)),
            TargetingRule.RandomAlly => PickRandom(allSelectable.Where(u => !u.IsEnemy).ToList()),
            TargetingRule.RandomAllyOther => PickRandom(allSelectable.Where(u => !u.IsEnemy && u != action.caster).ToList()),
            TargetingRule.RandomFaction => PickRandom(allSelectable.Where(u => u.IsEnemy == selected.IsEnemy).ToList()),
            TargetingRule.RandomAny => PickRandom(allSelectable),

            TargetingRule.AllyIncludingDead => new List<BattleUnit> { selected },
            TargetingRule.OtherIncludingDeadAllies => new List<BattleUnit> { selected },
            TargetingRule.Corpse => new List<BattleUnit> { selected },

            TargetingRule.Any => new List<BattleUnit> { selected },

            _ => new List<BattleUnit> { selected }
        };

        presenter.HideCommandMenu();
        action.SetTargets(resolvedTargets);
        // The first resolved target is remembered, so a whole-side rule stores the first unit of
        // that side, not the unit hovered.
        if (action.caster is BattlePlayer bp && resolvedTargets.FirstOrDefault() != null && !autoFallback)
        {
            // Command default resolves first; remembering the first selected target mirrors that.
            BattleUnit first = resolvedTargets.First();
            bp.partyMember.LastTargetName = first.UnitName;
            bp.partyMember.LastTargetId = first.UnitID;
        }

        if (LuaCombatRules.IsActionInstant(action))
        {
            ExitTargetSelection();
            BattleSim.Start(this, ExecuteImmediateAction(action, true));
            if (BattleFingersManager.Instance != null) BattleFingersManager.Instance.ClearAllFingers();
        }
        else
        {
            StartCharging(action.caster, action);
            BattleSim.Start(this, EndCurrentTurn());
        }

        // Runs after both branches, clearing the prompt left by the selector.
        presenter.ClearLockedMessage();
    }
    #endregion

    #region Forecast System

    /// <summary>
    /// Zero when no input window cache is armed. Otherwise it is the serial that identifies the
    /// current window.
    /// </summary>
    public int FrozenInputWindow => baselineForecastArmed ? inputWindowSerial : 0;

    /// <summary>
    /// Clearing the cache on arm forces the first baseline of the window to be computed fresh.
    /// </summary>
    private void ArmBaselineForecastCache()
    {
        baselineForecastArmed = true;
        baselineForecastCache = null;
        if (++inputWindowSerial == 0) inputWindowSerial = 1;
    }

    /// <summary>
    /// Called by every path that changes timing or targets, so a baseline cached earlier in the
    /// window is not shown after things change.
    /// </summary>
    private void DisarmBaselineForecastCache()
    {
        baselineForecastArmed = false;
        baselineForecastCache = null;
    }

    /// <summary>
    /// Flushing after every Update and coroutine step means several requests in one frame cost one
    /// forecast.
    /// </summary>
    private void LateUpdate()
    {
        FlushPendingForecast();
    }

    /// <summary>
    /// The pending request is copied and cleared before computing, so a request raised during the
    /// computation survives to the next frame.
    /// </summary>
    private void FlushPendingForecast()
    {
        if (pendingForecastRequest == ForecastRequest.None) return;

        ForecastRequest request = pendingForecastRequest;
        ActionInstance action = pendingForecastAction;
        BattleUnit stallUnit = pendingForecastStallUnit;
        pendingForecastRequest = ForecastRequest.None;
        pendingForecastAction = null;
        pendingForecastStallUnit = null;

        // With no forecaster, the cleared request is simply dropped.
        if (turnForecaster == null) return;

        int entryCount = GetForecastEntryCount();
        bool hideInstantStarts = AreEnemyTurnsInstant();

        switch (request)
        {
            case ForecastRequest.PreviewAction:
                List<ForecastEvent> preview = turnForecaster.GetPreviewForecast(
                    allUnits,
                    action.caster,
                    action,
                    entryCount,
                    hideInstantStarts,
                    FilterForecastInForecaster);
                presenter.UpdateTurnList(preview, action.caster);
                break;

            case ForecastRequest.PreviewStall:
                List<ForecastEvent> stall = turnForecaster.GetPreviewForStall(
                    allUnits,
                    stallUnit,
                    entryCount,
                    hideInstantStarts,
                    FilterForecastInForecaster);
                presenter.UpdateTurnList(stall, null);
                break;

            // The cached baseline is reused only while armed and when both the entry count and the
            // hide flag match the current ones. Otherwise it is recomputed and, if armed, stored.
            case ForecastRequest.Baseline:
                if (baselineForecastArmed && baselineForecastCache != null &&
                    baselineForecastCacheCount == entryCount && baselineForecastCacheHideStarts == hideInstantStarts)
                {
                    presenter.UpdateTurnList(baselineForecastCache, null);
                    break;
                }
                List<ForecastEvent> baseline = turnForecaster.GetForecast(
                    allUnits,
                    entryCount,
                    hideInstantStarts,
                    FilterForecastInForecaster);
                if (baselineForecastArmed)
                {
                    baselineForecastCache = baseline;
                    baselineForecastCacheCount = entryCount;
                    baselineForecastCacheHideStarts = hideInstantStarts;
                }
                presenter.UpdateTurnList(baseline, null);
                break;
        }
    }

    /// <summary>
    /// Deferred until LateUpdate. A null action is ignored, leaving any earlier request in place.
    /// </summary>
    public void PreviewForecastWithAction(ActionInstance action)
    {
        if (action == null) return;
        pendingForecastRequest = ForecastRequest.PreviewAction;
        pendingForecastAction = action;
        pendingForecastStallUnit = null;
    }

    public void PreviewActionUnaimed(ActionInstance action)
    {
        if (action == null) { RestoreNormalForecast(); return; }

        // Unaimed means no targets chosen: a stand-in keeps its real aim, nothing else does.
        ActionInstance forecastAction;
        if (action.Source is ActionHeader actionHeader && action.StandInFor == null && action.caster != null)
            forecastAction = ActionInstance.FromAbility(actionHeader, action.caster);
        else
            forecastAction = action;

        PreviewForecastWithAction(forecastAction ?? action);
    }

    /// <summary>
    /// Builds a throwaway instance for the current unit, so a command can be previewed before it is
    /// chosen.
    /// </summary>
    public void PreviewForecastWithCommandId(string commandId)
    {
        if (string.IsNullOrEmpty(commandId) || currentUnit == null) return;
        var header = GameDatabase.Instance.GetAction(commandId);
        if (header == null || header.Json == null) return;

        ActionInstance action = ActionInstance.FromAbility(header, currentUnit);

        PreviewForecastWithAction(action);
    }

    /// <summary>
    /// Pushes the unit back so its next ready point falls just after the next other event. For
    /// example, with readinessMax 100, speed 10 and the next other event 3 away, Rp becomes 100 −
    /// 30 = 70, clamped to 0..100. Under instant enemy turns an enemy is instead set to full and
    /// flagged stalling, and MakeEnemiesReadyInstant consumes that flag.
    /// </summary>
    public void StallNow(BattleUnit unit)
    {
        if (unit == null) return;
        DisarmBaselineForecastCache();

        if (unit.IsEnemy && AreEnemyTurnsInstant())
        {
            unit.Rp = MasterSettings.Instance.internalSettings.readinessMax;
            unit.IsStalling = true;
            return;
        }

        float targetRp = MasterSettings.Instance.internalSettings.readinessMax;
        float unitSpeed = LuaCombatRules.GetSpeedForUnit(unit);
        float nextEventTime = GetNextTimeJumpExcluding(unit);
        // A zero or negative gap would leave the unit at full readiness, so a 0.1 gap is used
        // instead.
        if (nextEventTime <= 0f) nextEventTime = 0.1f;
        float newRp = Mathf.Clamp(targetRp - unitSpeed * nextEventTime, 0f, targetRp);

        unit.Rp = newRp;
        unit.IsStalling = true;
    }

    /// <summary>
    /// Queues a temporary "waiting" action whose charge lasts until the next other unit's event.
    /// For example, a 2-tick delay at charge speed 5 gives wait_time 10. It returns false when the
    /// delay is infinite or negative, the definition is missing, or the charge speed is not
    /// positive, and callers then stall instead.
    /// </summary>
    private bool TryQueueWaitingAction(BattleUnit caster)
    {
        if (caster == null) return false;

        float tickDelay = GetNextForecastWaitDuration(caster);
        // Falls back to the raw next-event gap when the forecast has nothing ahead.
        if (tickDelay <= 0f) tickDelay = Mathf.Max(GetNextTimeJumpExcluding(caster), 0.1f);
        if (float.IsInfinity(tickDelay) || tickDelay < 0f) return false;

        var waitingHeader = GameDatabase.Instance.GetAction("waiting");
        if (waitingHeader == null)
        {
            Debug.LogError("[ExecSequence] Missing 'waiting' action definition; cannot enqueue fallback wait.");
            return false;
        }

        var waitingAction = ActionInstance.FromTemporaryAbility(waitingHeader, caster);
        if (waitingAction == null)
        {
            Debug.LogError("[ExecSequence] Failed to create 'waiting' action instance.");
            return false;
        }

        float chargeSpeed = LuaCombatRules.GetChargeSpeedForUnit(caster, waitingAction);
        if (chargeSpeed <= 0f)
        {
            Debug.LogError($"[ExecSequence] {caster.UnitName} has non-positive charge speed; cannot enqueue fallback wait.");
            return false;
        }

        waitingAction.TargetingOverride = TargetingRule.None;
        waitingAction.battleVariables["wait_time"] = DynValue.NewNumber(tickDelay * chargeSpeed);
        StartCharging(caster, waitingAction);
        return true;
    }

    /// <summary>
    /// Ticks until the first forecast event of any other unit that lies in the future. Without a
    /// forecaster or such an event, it uses GetNextTimeJumpExcluding.
    /// </summary>
    private float GetNextForecastWaitDuration(BattleUnit caster)
    {
        if (turnForecaster == null) return GetNextTimeJumpExcluding(caster);

        bool hideInstantStarts = AreEnemyTurnsInstant();
        int forecastCount = GetForecastEntryCount();
        List<ForecastEvent> forecast = turnForecaster.GetForecast(
            allUnits,
            forecastCount,
            hideInstantStarts,
            FilterForecastInForecaster);
        ForecastEvent nextOtherEvent = forecast?.FirstOrDefault(e =>
            e != null && e.Unit != caster && e.TicksUntilEvent > 0);
        if (nextOtherEvent == null) return GetNextTimeJumpExcluding(caster);

        return Mathf.Max(0f, nextOtherEvent.TicksUntilEvent);
    }

    /// <summary>
    /// Queues a baseline request, replacing any pending preview.
    /// </summary>
    public void RestoreNormalForecast()
    {
        pendingForecastRequest = ForecastRequest.Baseline;
        pendingForecastAction = null;
        pendingForecastStallUnit = null;
    }

    /// <summary>
    /// Preview units map back to their real units through UnpreviewedUnit, and matching is by
    /// UnitID. The first forecast event for the unit is returned, or null within maxEvents.
    /// </summary>
    public ForecastEvent GetNextForecastForUnit(BattleUnit unit, int maxEvents = 20)
    {
        if (turnForecaster == null || unit == null) return null;

        bool hideInstantStarts = AreEnemyTurnsInstant();
        List<ForecastEvent> forecast = turnForecaster.GetForecast(
            allUnits,
            maxEvents,
            hideInstantStarts,
            FilterForecastInForecaster);
        if (unit.UnpreviewedUnit != null) unit = unit.UnpreviewedUnit;

        foreach (ForecastEvent e in forecast)
        {
            BattleUnit other = e.Unit;
            if (other == null) continue;
            if (other.UnpreviewedUnit != null) other = other.UnpreviewedUnit;
            if (other.UnitID == unit.UnitID) return e;
        }
        return null;
    }
    #endregion

    #region Turn Execution Flow

    /// <summary>
    /// An invalid unit or missing header ends the turn at once. Otherwise the AI runs, any action
    /// it started finishes, and any pending charge shows its intent. If the AI left nothing
    /// charging, the enemy stalls (instant mode, with a player targetable) or drops to Rp 0. The
    /// turn then ends.
    /// </summary>
    private IEnumerator ExecuteEnemyAI(BattleUnit unit)
    {
        if (unit is not BattleEnemy || (unit as BattleEnemy).enemyMember.enemyHeader == null)
        {
            Debug.LogWarning("[ExecuteEnemyAI] Invalid unit or missing header for: " + unit.UnitName);
            yield return EndCurrentTurn();
            yield break;
        }

        while (IsPaused) yield return null;

        yield return luaEnemyBehaviorExecutor.ExecuteAI(unit, () => { });

        while (isActionInProgress) yield return null;

        if (unit.PendingCharge != null)
        {
            yield return EnsureIntentShown(unit.PendingCharge);
        }

        if (unit.PendingCharge == null && !unit.IsCharging && !isActionInProgress)
        {
            if (AreEnemyTurnsInstant() && AnyPlayerTargetable()) StallNow(unit);
            else unit.Rp = 0f;
        }

        yield return EndCurrentTurn();
    }

    /// <summary>
    /// A second call while a turn is ending, or a call with no current unit, is logged and ignored.
    /// isEndingTurn is raised before the hook yields, so calls made during those hooks are
    /// rejected. The caller argument identifies which call site asked.
    /// </summary>
    private IEnumerator EndCurrentTurn([System.Runtime.CompilerServices.CallerLineNumber] int caller = 0)
    {
        if (isEndingTurn || currentUnit == null)
        {
            Debug.LogError($"[BattleController] EndCurrentTurn from line {caller} with " +
                           (isEndingTurn ? $"{currentUnit?.UnitName}'s turn already ending (from line {endingTurnCaller})" : "no turn underway") +
                           "; ignored.");
            yield break;
        }
        else DisarmBaselineForecastCache();
        playerInputOpen = false;
        autoAiming = autoFallback = false;
        isEndingTurn = true;
        endingTurnCaller = caller;
        BattleUnit endingUnit = currentUnit;

        if (UnityEngine.EventSystems.EventSystem.current != null)
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        if (BattleFingersManager.Instance != null) BattleFingersManager.Instance.ClearAllFingers();
        ExitTargetSelection();

        // Only players get the player turn-end callback. The cast relies on non-enemy units being
        // BattlePlayer.
        if (!currentUnit.IsEnemy)
            presenter.OnPlayerTurnEnd((BattlePlayer)currentUnit);

        // A turn that continued a skipped one skips the end hooks, so they fire once for the pair.
        bool continued = continuedTurnUnit != null && continuedTurnUnit == currentUnit;
        continuedTurnUnit = null;
        if (!continued)
        {
            yield return LuaHookDispatcher.Run("onTurnEnd", currentUnit);
            yield return RunApplierTurnHooks(currentUnit);
        }

        // Turn state is cleared only after the hooks, so hook code still sees the ending unit as
        // current.
        isTakingTurn = false;
        isEndingTurn = false;
        currentAction = null;
        currentUnit = null;

        presenter.OnTurnEnd(endingUnit);
        UpdateForecast();
    }

    /// <summary>
    /// Computes the baseline immediately and cancels any pending request, which would otherwise be
    /// older than this result. When armed, the result also becomes the cache.
    /// </summary>
    private void UpdateForecast()
    {
        pendingForecastRequest = ForecastRequest.None;
        pendingForecastAction = null;
        pendingForecastStallUnit = null;
        int entryCount = GetForecastEntryCount();
        bool hideInstantStarts = AreEnemyTurnsInstant();
        List<ForecastEvent> forecast = turnForecaster.GetForecast(
            allUnits,
            entryCount,
            hideInstantStarts,
            FilterForecastInForecaster);
        if (baselineForecastArmed)
        {
            baselineForecastCache = forecast;
            baselineForecastCacheCount = entryCount;
            baselineForecastCacheHideStarts = hideInstantStarts;
        }
        presenter.UpdateTurnList(forecast, null);
    }

    /// <summary>
    /// At least BackendForecastCount entries, or more if the presenter shows more.
    /// </summary>
    private int GetForecastEntryCount()
    {
        return Math.Max(presenter.TurnListLength, BackendForecastCount);
    }

    /// <summary>
    /// False when settings are not loaded yet.
    /// </summary>
    private bool AreEnemyTurnsInstant()
    {
        return MasterSettings.Instance != null && MasterSettings.Instance.gameplayOptions.instantEnemyTurns;
    }

    /// <summary>
    /// Chooses a starting cursor index. An interrupt lesson's named caster wins, then a still-valid
    /// preferred index on the allowed faction, then the per-rule defaults, then the first valid
    /// candidate. It returns 0 when nothing is valid, so callers check the result again.
    /// </summary>
    private int GetDefaultTargetIndex(List<BattleUnit> candidates, TargetingRule rule, BattleUnit caster, int preferred)
    {
        string faction = GetDefaultTargetFaction();
        bool allyFirst = faction == "ally";
        // The interrupt lesson's named caster is preferred for the interrupt action.
        int namedCaster = candidates.IndexOf(InterruptLesson.NamedCaster);
        if (namedCaster >= 0 && currentAction?.Id == InterruptLesson.InterruptId && IsValidHoverTarget(candidates[namedCaster], rule)) return namedCaster;
        // With a faction set, preferred must be on it. For "ally" it must be a non-enemy, for
        // "enemy" an enemy.
        if (preferred >= 0 && preferred < candidates.Count && IsValidHoverTarget(candidates[preferred], rule) &&
            (faction == null || candidates[preferred].IsEnemy != allyFirst)) return preferred;

        int index = -1;
        switch (rule)
        {
            case TargetingRule.Enemy:
            case TargetingRule.Enemies:
            case TargetingRule.AllFrontRow:
            case TargetingRule.RandomEnemy:
            case TargetingRule.OptionalEnemy:
                // Enemy rules prefer the front-row enemy, then the enemy closest to the caster.
                index = BattleTargeting.FrontRowIndex(candidates, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                if (index < 0) index = BattleTargeting.ClosestIndex(candidates, caster, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                break;
            case TargetingRule.Ally:
            case TargetingRule.Allies:
            case TargetingRule.RandomAlly:
            case TargetingRule.OptionalAlly:
                // Ally rules default to the caster, then the closest ally.
                index = BattleTargeting.ClosestIndex(candidates, caster, a => a == caster && IsValidHoverTarget(a, rule));
                if (index < 0) index = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                break;
            case TargetingRule.AllyOther:
            case TargetingRule.AlliesOther:
            case TargetingRule.RandomAllyOther:
                index = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && a != caster && IsValidHoverTarget(a, rule));
                break;
            case TargetingRule.AllyIncludingDead:
            case TargetingRule.AlliesIncludingDead:
            case TargetingRule.OptionalIncludingDead:
                // Dead allies aren't selectable, so default to self.
                index = BattleTargeting.ClosestIndex(candidates, caster, a => a == caster && IsValidHoverTarget(a, rule));
                if (index < 0) index = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                break;
            case TargetingRule.Other:
                index = BattleTargeting.ClosestIndex(candidates, caster, a => a != caster && IsValidHoverTarget(a, rule));
                break;
            case TargetingRule.OtherIncludingDeadAllies:
                index = BattleTargeting.ClosestIndex(candidates, caster, a => a != caster && IsValidHoverTarget(a, rule));
                break;
            case TargetingRule.Corpse:
                index = BattleTargeting.ClosestIndex(candidates, caster, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                if (index < 0) index = BattleTargeting.ClosestIndex(candidates, caster, a => IsValidHoverTarget(a, rule));
                break;
            case TargetingRule.FrontRowFaction:
            case TargetingRule.EntireRow:
            case TargetingRule.Faction:
            case TargetingRule.RandomFaction:
                // With an "ally" faction default, the closest ally comes first. Otherwise the
                // closest enemy comes first, and the other side is the fallback.
                if (allyFirst)
                {
                    index = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                    if (index < 0) index = BattleTargeting.ClosestIndex(candidates, caster, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                    break;
                }
                index = BattleTargeting.ClosestIndex(candidates, caster, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                if (index < 0) index = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                break;
            case TargetingRule.Any:
            case TargetingRule.All:
            case TargetingRule.RandomAny:
            case TargetingRule.OptionalAny:
                // Open rules try the caster and allies first only under an "ally" default. They
                // then look for a front-row enemy, the closest enemy, and the closest unit other
                // than the caster.
                if (allyFirst)
                {
                    index = BattleTargeting.ClosestIndex(candidates, caster, a => a == caster && IsValidHoverTarget(a, rule));
                    if (index < 0) index = BattleTargeting.ClosestIndex(candidates, caster, a => !a.IsEnemy && IsValidHoverTarget(a, rule));
                    if (index >= 0) break;
                }
                index = BattleTargeting.FrontRowIndex(candidates, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                if (index < 0) index = BattleTargeting.ClosestIndex(candidates, caster, a => a.IsEnemy && IsValidHoverTarget(a, rule));
                if (index < 0) index = BattleTargeting.ClosestIndex(candidates, caster, a => a != caster && IsValidHoverTarget(a, rule));
                break;
            case TargetingRule.Self:
                index = candidates.FindIndex(a => a == caster && IsValidHoverTarget(a, rule));
                break;
        }

        // Last resort is the first valid candidate, and the result is 0 if none exists.
        if (index < 0) index = candidates.FindIndex(a => IsValidHoverTarget(a, rule));
        return index < 0 ? 0 : index;
    }

    /// <summary>
    /// Read from the current action's battle variables and compared without case. Any value other
    /// than "ally" or "enemy", or a non-string, counts as none.
    /// </summary>
    private string GetDefaultTargetFaction()
    {
        if (currentAction == null ||
            !currentAction.battleVariables.TryGetValue("defaultTargetFaction", out DynValue value) ||
            value.Type != DataType.String)
            return null;
        string faction = value.String.ToLowerInvariant();
        return faction == "ally" || faction == "enemy" ? faction : null;
    }

    /// <summary>
    /// Previews the current unit stalling. The request is deferred like the other previews.
    /// </summary>
    public void PreviewStallForecast()
    {
        pendingForecastRequest = ForecastRequest.PreviewStall;
        pendingForecastAction = null;
        pendingForecastStallUnit = currentUnit;
    }

    /// <summary>
    /// Does nothing for a null unit.
    /// </summary>
    private IEnumerator RunApplierTurnHooks(BattleUnit unit)
    {
        if (unit == null) yield break;

        yield return LuaHookDispatcher.Run("onApplierTurn", unit);
    }

    /// <summary>
    /// Runs one action end to end. It re-aims, pays the cost, lets hooks reshape targets, and
    /// handles a targetless action. It then runs the Lua action, shows misses on hidden targets,
    /// runs the observers, and applies post-action bookkeeping, optionally ending the turn.
    /// </summary>
    private IEnumerator ExecuteActionSequence(ActionInstance action, bool endTurn)
    {
        while (IsPaused) yield return null;
        DisarmBaselineForecastCache();
        isActionInProgress = true;
        // Removal is tied to whether this call added the action, so a nested run of the same
        // action does not clear its entry early.
        bool addedResolving = resolvingActions.Add(action);

        try
        {
            ExitTargetSelection();
            presenter.OnActionBegin(action.caster);

            // Lua-provided live targets override the stored aim. Otherwise whole-side rules are
            // re-aimed at the current roster.
            List<BattleUnit> liveTargets = LuaCombatRules.GetLiveTargets(action);
            if (liveTargets != null) action.targets = liveTargets;
            else RetargetWholeSide(action);

            // Snapshot of the aim before hooks change it, recorded in the action history.
            List<BattleUnit> aimedAt = action.targets?.ToList() ?? new List<BattleUnit>();

            // Only HP lost to the cost is reported, and it fires onHitTaken on the caster as
            // self-inflicted cost damage.
            int costApplied = HandlePreAction(action);
            if (costApplied > 0)
                yield return LuaHookDispatcher.Run("onHitTaken", action.caster, action.caster, costApplied, false, action, "cost");

            if (action.targets != null && action.targets.Count > 0)
            {
                // Each target is wrapped in a side-specific Lua view. Non-enemy units are cast to
                // BattlePlayer.
                List<BattleUnitLua> targetViews = action.targets
                    .Select<BattleUnit, BattleUnitLua>(t => t.IsEnemy ? new BattleEnemyLua((BattleEnemy)t) : new BattlePlayerLua((BattlePlayer)t))
                    .ToList();

                List<BattleUnitLua> modifiedTargets = new();

                var coreTable = new Table(LuaEnvironment.Instance.CoreScript);
                coreTable.Set("actionType", DynValue.NewString(action.Source.Type.ToString().ToLowerInvariant()));

                yield return LuaHookDispatcher.Run("modifyTargets", action.caster, targetViews, action, modifiedTargets);

                // An empty result list means the hook made no change, so the targets are kept.
                if (modifiedTargets.Count > 0)
                    action.targets = modifiedTargets.Select(x => x.Source).ToList();
            }

            yield return LuaHookDispatcher.Run("onPreExecute", action);

            // onPreExecute may have killed or moved units, so single, front-row and row aims are
            // checked again.
            if (liveTargets == null) RetargetPending(action);

            // Actions aimed by Lua may run with an empty target list. Other targetless actions are
            // logged.
            if (liveTargets != null && !ActionHasTargets(action))
            {
                action.targets ??= new List<BattleUnit>();
            }
            else if (!ActionHasTargets(action))
            {
                Debug.LogWarning($"[ExecSequence] {action.caster?.UnitName} has no targets for {action.GetDisplayName()}; waiting instead of skipping.");
                BattleLog.Add(BattleLog.Kind.Info, $"{BattleLog.Name(action.caster)}'s {BattleLog.Action(action.GetDisplayName())} has no target");
                // Player actions and enemies with a "jump" status go ahead with no targets.
                if (action.caster != null && (!action.caster.IsEnemy || action.caster.member.HasStatus("jump")))
                {
                    // Targetless actions (summons, jump returns) execute untargeted.
                    action.targets ??= new List<BattleUnit>();
                }
                else
                {
                    // A targetless enemy action is dropped and the caster stalls. A player caster
                    // gets a waiting action, or stalls if that fails. Post-action bookkeeping
                    // still runs, so cost and readiness are settled.
                    if (action.caster != null && action.caster.IsEnemy)
                        StallNow(action.caster);
                    else if (!TryQueueWaitingAction(action.caster))
                        StallNow(action.caster);

                    HandlePostAction(action);
                    if (endTurn) yield return EndCurrentTurn();
                    yield break;
                }
            }

            // What was aimed at but untargetable this Act (a hunkered hide) gets the same miss as a defender Guard.
            List<BattleUnit> hiddenAimed = HiddenFoesAimedAt(action);

            // Cleared before and after, so a hidden target shows its miss once per execution,
            // whether the executor or ShowHiddenTargetMisses shows it.
            action.HiddenMissShown.Clear();
            yield return luaActionExecutor.ExecuteActionCoroutine(action);
            yield return ShowHiddenTargetMisses(action, hiddenAimed);
            action.HiddenMissShown.Clear();

            yield return HandleActionExecuted(action, aimedAt);

            HandlePostAction(action);

            if (endTurn)
            {
                yield return EndCurrentTurn();
            }
        }
        finally
        {
            // The finally also covers the early yield break, so the resolving entry and the
            // progress flag never outlive the sequence.
            if (addedResolving) resolvingActions.Remove(action);
            isActionInProgress = false;
        }
    }

    /// <summary>
    /// Charges the action's cost and returns the HP lost. Enemies pay only when enemiesUseMP is on,
    /// and passives decide the amount actually spent. HP costs cannot kill: at 10 HP a 15 cost
    /// leaves 1 and returns 9. A caster already at 0 stays at 0.
    /// </summary>
    private int HandlePreAction(ActionInstance action)
    {
        if (action?.caster == null || action.Source == null) return 0;

        float cost = action.ModifiedCost();
        ResourceType costType = action.CostType();
        if (cost <= 0) return 0;

        int hpDamage = 0;
        if (!action.caster.IsEnemy || MasterSettings.Instance.gameBalance.generalBalance.enemiesUseMP)
        {
            float paid = LuaPassiveHooks.SpendResource(action.caster, action, costType, cost);
            BattleLog.NoteCost(action, paid, costType);
            if (paid > 0f)
            {
                if (costType == ResourceType.MP)
                {
                    action.caster.CurrMP -= paid;
                    if (action.caster.CurrMP < 0) action.caster.CurrMP = 0;
                }
                else if (costType == ResourceType.HP)
                {
                    float hpBefore = action.caster.CurrHP;
                    float newHp = action.caster.CurrHP - paid;
                    if (action.caster.CurrHP > 0) action.caster.CurrHP = Mathf.Max(1, newHp);
                    else action.caster.CurrHP = Mathf.Max(0, newHp);
                    hpDamage = Mathf.RoundToInt(hpBefore - action.caster.CurrHP);
                }
            }
        }

        return hpDamage;
    }

    /// <summary>
    /// Each living, on-stage opponent of the caster gets onEnemyAction. The roster is copied so
    /// hooks can change it safely while it is walked.
    /// </summary>
    public IEnumerator RunEnemyActionObservers(ActionInstance instance)
    {
        BattleUnit caster = instance?.caster;
        if (caster == null) yield break;
        foreach (BattleUnit observer in new List<BattleUnit>(roster))
        {
            if (observer.IsEnemy != caster.IsEnemy && observer.IsAlive() && !observer.IsOffStage && !observer.IsRemovedFromBattle)
                yield return LuaHookDispatcher.Run("onEnemyAction", observer, caster, instance);
        }
    }

    // Revive resets at the top-level action boundary so cascades share one scan.
    public IEnumerator FlushRevives()
    {
        // Each pending revive is cleared before its checks, so a unit that died again or left the
        // battle is not retried. Raised enemies come back onto the stage before onRevived runs.
        foreach (BattleUnit unit in new List<BattleUnit>(roster))
        {
            if (!unit.RevivePending) continue;
            unit.RevivePending = false;
            if (!unit.IsAlive() || unit.IsRemovedFromBattle) continue;
            if (unit.IsOffStage && unit is BattleEnemy raised) ReturnToStage(raised);
            yield return LuaHookDispatcher.Run("onRevived", unit);
        }
    }

    // A fallen enemy brought back leaves its remains and stands on the stage again.
    public void ReturnToStage(BattleEnemy enemy)
    {
        // Clears both the remains state and the remains order so SettleRemains no longer moves
        // this body.
        enemy.MarkOnStage();
        enemy.ClearRemains();
        remainsOrder.Remove(enemy);
        presenter.ClearRemains(enemy, false);
        presenter.AddUnit(enemy);
        UpdateForecast();
    }

    /// <summary>
    /// Runs onActionExecuted, then onAllyAction for each other living player when a player acted,
    /// then the opposing-side observers and pending revives. It then records the action.
    /// </summary>
    private IEnumerator HandleActionExecuted(ActionInstance instance, List<BattleUnit> aimedAt)
    {
        yield return LuaHookDispatcher.Run("onActionExecuted", instance);

        if (!instance.caster.IsEnemy)
        {
            BattlePlayer actingPlayer = (BattlePlayer)instance.caster;
            foreach (BattlePlayer ally in playerUnits)
            {
                if (ally == actingPlayer || !ally.IsAlive()) continue;
                yield return LuaHookDispatcher.Run("onAllyAction", ally, actingPlayer, instance);
            }
        }

        yield return RunEnemyActionObservers(instance);

        yield return FlushRevives();

        // Record the last action per unit and in the action history.
        if (!string.IsNullOrEmpty(instance.Id))
        {
            SetBattleVar(LastActionPrefix + instance.caster.UnitID, DynValue.NewString(instance.Id));
            actionHistory.Add((instance.caster, instance.Source, aimedAt));
        }
    }

    /// <summary>
    /// Entries are in execution order. ResolveStandIn picks one by the index that Lua returns.
    /// </summary>
    public IReadOnlyList<(BattleUnit caster, IActionSource action, List<BattleUnit> targets)> ActionHistory => actionHistory;

    // Re-targeting a stand-in re-aims it without changing what it does.
    public ActionInstance ResolveStandIn(BattleUnit unit, ActionInstance action)
    {
        if (unit == null || action == null || action.StandInFor != null) return null;
        int index = LuaCombatRules.ResolveStandInIndex(action);
        if (index < 0 || index >= actionHistory.Count) return null;
        var (source, effect, targets) = actionHistory[index];
        if (effect is not ActionHeader abilityHeader || abilityHeader.Json.id == action.Id) return null;

        string key = action.Id + ">" + abilityHeader.Json.id;
        if (!unit.StandIns.TryGetValue(key, out var standIn))
        {
            standIn = ActionInstance.FromTemporaryAbility(abilityHeader, unit);
            standIn.StandInFor = action;
            unit.StandIns[key] = standIn;
        }

        standIn.TargetingOverride = null;
        var rule = standIn.Targeting;
        // Self rules aim at the unit. Rules that exclude the caster drop it from the copied
        // targets.
        standIn.SetTargets(rule == TargetingRule.Self
            ? new[] { unit }
            : targets.Where(t => !ExcludesCaster(rule) || t != unit));
        return standIn;
    }

    private static bool ExcludesCaster(TargetingRule rule) => rule is TargetingRule.AllyOther
        or TargetingRule.AlliesOther or TargetingRule.RandomAllyOther
        or TargetingRule.Other or TargetingRule.OtherIncludingDeadAllies;

    /// <summary>
    /// Settles an action after it runs. It applies key-item effects, deducts Rpcost, requeues the
    /// caster, resets charge state, and starts the cooldown and use counts. It then starts any
    /// queued follow-up, uses up the item, and re-aims pending charges.
    /// </summary>
    private void HandlePostAction(ActionInstance action)
    {
        if (action?.caster == null || action.Source == null)
        {
            Debug.LogWarning("HandlePostAction: Incomplete ActionInstance.");
            return;
        }

        ApplyConsumableKeyItemEffects(action, out bool refundTurn, out bool skipConsumption);

        float prevRp = action.caster.Rp;
        action.caster.Rp -= action.Rpcost;
        if (action.caster.Rp < 0) action.caster.Rp = 0;
        float rpMax = MasterSettings.Instance.internalSettings.readinessMax;
        // A free action that leaves the caster at full readiness keeps it at the front for another
        // turn. Any drop below full removes it from the ready queue.
        if (action.Rpcost == 0 && action.caster.Rp >= rpMax)
        {
            AddToFrontOfReadyQueue(action.caster);
        }
        else if (action.caster.Rp < rpMax)
        {
            RemoveFromReadyQueue(action.caster);
        }

        // A refund restores the Rp from before the cost and puts the caster at the front.
        if (refundTurn)
        {
            action.caster.Rp = prevRp;
            AddToFrontOfReadyQueue(action.caster);
        }

        action.caster.Cp = 0f;
        if (action.caster.PendingCharge == action)
            action.caster.PendingCharge = null;
        // Stored one above Cooldown. OnTurnStart decrements it once per turn start, so after
        // Cooldown + 1 of the unit's turns it reaches 0.
        action.currentCooldown = action.Cooldown + 1;
        action.castsThisBattle++;
        if (action.OncePerBattle)
            action.usedThisBattle = true;

        if (action.caster.QueuedAction != null)
        {
            ActionInstance next = action.caster.QueuedAction;
            action.caster.QueuedAction = null;
            // Instant follow-ups skip charging and go straight into the charge queue, at most
            // once. HandleChargedAction later runs their precharge.
            if (LuaCombatRules.IsActionInstant(next))
            {
                if (!chargeQueue.Contains(next))
                    chargeQueue.Enqueue(next);
            }
            else
            {
                StartCharging(action.caster, next);
            }
        }

        // A consumable-sourced action consumes its item once.
        if (!string.IsNullOrEmpty(action.SourceItemId) && !skipConsumption)
        {
            ExpeditionState.Instance.Inventory.Remove(action.SourceItemId, 1);
        }

        RefreshPendingTargets();
        UpdateForecast();
        presenter.SnapAllActorsToPosition();
        // Cleared here as well as in ExecuteActionSequence's finally, so the loop can move on from
        // the targetless path too.
        isActionInProgress = false;
    }

    /// <summary>
    /// Counts consumables used this battle. With the matching key items, the first consumable
    /// refunds the turn and the second is not consumed. Actions without a source item change
    /// nothing.
    /// </summary>
    private void ApplyConsumableKeyItemEffects(ActionInstance action, out bool refundTurn, out bool skipConsumption)
    {
        refundTurn = false;
        skipConsumption = false;

        if (string.IsNullOrEmpty(action.SourceItemId)) return;

        var expedition = ExpeditionState.Instance;
        if (expedition == null) return;

        var usedVar = GetBattleVar(ConsumablesUsedThisBattleVar);
        // A missing or non-number variable counts as 0, so the first use stores 1.
        int used = usedVar.Type == DataType.Number ? (int)usedVar.Number : 0;
        used++;
        SetBattleVar(ConsumablesUsedThisBattleVar, DynValue.NewNumber(used));

        if (used == 1 && expedition.HasKeyItem("packed_breakfast")) refundTurn = true;
        if (used == 2 && expedition.HasKeyItem("packed_lunch")) skipConsumption = true;
    }

    /// <summary>
    /// Intent shows for enemy actions and for actions of units whose status skips input.
    /// </summary>
    private bool ShouldShowIntent(ActionInstance action)
    {
        return action?.caster != null && (action.caster.IsEnemy || IsSkipInput(action.caster));
    }

    /// <summary>
    /// Plays at most once per action, through the IntentShownKey flag. While it plays,
    /// isActionInProgress is raised so the loop stays idle.
    /// </summary>
    private IEnumerator EnsureIntentShown(ActionInstance action)
    {
        if (!ShouldShowIntent(action)) yield break;
        if (IsIntentShown(action)) yield break;

        isActionInProgress = true;
        while (IsPaused) yield return null;
        yield return presenter.PlayIntentAnimation(action);
        isActionInProgress = false;
        MarkIntentShown(action);
    }

    /// <summary>
    /// Corpse rules use a different verb. The hovered unit's tooltip, when present, is appended.
    /// </summary>
    private string BuildTargetSelectionMessage(ActionInstance action, BattleUnit hovered)
    {
        if (action == null) return "Select a target.";

        string baseMessage = action.Targeting == TargetingRule.Corpse
            ? "Select a corpse for " + action.GetDisplayName().ToLower() + "."
            : "Select a target to " + action.GetDisplayName().ToLower() + ".";

        string targetLine = action.GetTargetTooltip(hovered);
        return string.IsNullOrWhiteSpace(targetLine) ? baseMessage : baseMessage + " " + targetLine;
    }

    /// <summary>
    /// Hover callback from the selector. It moves the finger and rebuilds the prompt for the unit
    /// now hovered.
    /// </summary>
    private void UpdateFingerVisual(BattleUnit hovered)
    {
        if (hovered == null) return;

        presenter.UpdateFingerPosition(hovered);

        if (currentAction != null)
            presenter.SetLockedMessage(BuildTargetSelectionMessage(currentAction, hovered));
    }

    /// <summary>
    /// Advances the clock for one frame in one of three modes. At bar speed 0 it jumps straight to
    /// the next event. In instant mode it takes up to 4096 steps. Otherwise it spends a budget: at
    /// bar speed 2 and 0.5 s frame time the budget grows by 1, paying for four 0.25 steps. Every
    /// mode stops once a queue changes size.
    /// </summary>
    private void UpdateTimeForAllUnits()
    {
        DisarmBaselineForecastCache();
        float barSpeed = MasterSettings.Instance.gameplayOptions.barSpeed;

        timeAdvanceRates.Clear();
        int readyCount = readyQueue.Count;
        int chargeCount = chargeQueue.Count;
        if (barSpeed == 0f)
        {
            // One jump lands exactly on the next event.
            AdvanceStep(TimeForecastUtils.GetNextEventTime(allUnits, readyQueue, timeAdvanceRates));
        }
        else if (Wait.Instant)
        {
            for (int i = 0; i < InstantClockStepsPerFrame; i++)
            {
                AdvanceStep(Mathf.Min(ClockStep, TimeForecastUtils.GetNextEventTime(allUnits, readyQueue, timeAdvanceRates)));
                if (readyQueue.Count != readyCount || chargeQueue.Count != chargeCount) break;
            }
        }
        else
        {
            // The budget grows with bar speed each frame and is capped; leftovers carry over.
            clockBudget = Mathf.Min(clockBudget + Time.deltaTime * barSpeed, ClockStep * MaxClockStepsPerFrame);
            // At most 32 steps per frame. A step larger than the remaining budget waits for later
            // frames.
            for (int i = 0; i < 32; i++)
            {
                float step = Mathf.Min(ClockStep, TimeForecastUtils.GetNextEventTime(allUnits, readyQueue, timeAdvanceRates));
                if (step > clockBudget) break;
                clockBudget -= step;
                AdvanceStep(step);
                if (readyQueue.Count != readyCount || chargeQueue.Count != chargeCount) break;
            }
        }

        // Conditional refresh: walking time while queues are unchanged is
        // behaviorally invisible to forecasts, so those frames stay cheap.
        if (readyQueue.Count != readyCount || chargeQueue.Count != chargeCount) UpdateForecast();
    }

    /// <summary>
    /// Instant enemy readiness is applied both before and after the step, so an enemy freed by the
    /// step is queued in the same frame.
    /// </summary>
    private void AdvanceStep(float delta)
    {
        if (AreEnemyTurnsInstant()) MakeEnemiesReadyInstant();
        AdvanceUnits(delta);
        if (AreEnemyTurnsInstant()) MakeEnemiesReadyInstant();
    }

    /// <summary>
    /// Only positive deltas move the clock and the step counter. AdvanceTime is still called with
    /// zero.
    /// </summary>
    private void AdvanceUnits(float deltaTime)
    {
        if (deltaTime > 0f)
        {
            timelineAdvanceCount++;
            BattleClock += deltaTime;
        }
        TimeForecastUtils.AdvanceTime(allUnits, deltaTime, readyQueue, chargeQueue, timeAdvanceRates);
    }

    /// <summary>
    /// In instant mode, each living enemy that is not stalling, crowd-controlled or charging is set
    /// to full readiness and queued once. A stalling enemy loses its flag and skips this one
    /// refill. Nothing is refilled while no player can be targeted.
    /// </summary>
    private void MakeEnemiesReadyInstant()
    {
        float readyRp = MasterSettings.Instance.internalSettings.readinessMax;

        foreach (BattleEnemy enemy in enemyUnits)
        {
            if (!enemy.IsAlive() || enemy.IsRemovedFromBattle) continue;
            if (enemy.IsStalling)
            {
                enemy.IsStalling = false;
                continue;
            }
            if (IsCrowdControlSkipTurn(enemy) || enemy.IsCharging || !AnyPlayerTargetable()) continue;

            enemy.Rp = readyRp;
            if (!readyQueue.Contains(enemy)) readyQueue.Enqueue(enemy);
        }
    }

    /// <summary>
    /// A player counts when it is alive, still in battle and not hidden by a hide_targeting status.
    /// </summary>
    private bool AnyPlayerTargetable()
    {
        return playerUnits.Any(p => p.IsAlive() && !p.IsRemovedFromBattle && IsTargetable(p));
    }

    /// <summary>
    /// Pre-charge setup: intent display, optional end of defending, end of stalling (except for the
    /// stall ability), then the beforeCharge script. The script runs with isActionInProgress raised
    /// and waits out any pause.
    /// </summary>
    public IEnumerator PrechargeAction(ActionInstance action)
    {
        DisarmBaselineForecastCache();
        if (ShouldShowIntent(action))
            yield return EnsureIntentShown(action);

        if (action.StopDefend)
            action.caster.IsDefending = false;

        if (!(action.Id == "stall" && action.IsAbility))
            action.caster.IsStalling = false;

        // Project-time setup yields must not let another action's chargeQueue drain interleave between batches.
        var func = action.BeforeCharge;
        if (func != null && func.Type == DataType.Function)
        {
            var script = func.Function.OwnerScript;
            var ctx = DynValue.FromObject(script, new ActionLua(action));

            isActionInProgress = true;
            while (IsPaused) yield return null;
            yield return LuaExecutor.Instance.RunLua(func, script, null, null, ctx);
            isActionInProgress = false;
        }
    }

    /// <summary>
    /// Ignored for a player whose crowd control skips input. Otherwise charging is started as its
    /// own coroutine.
    /// </summary>
    public void StartCharging(BattleUnit unit, ActionInstance action)
    {
        DisarmBaselineForecastCache();
        if (IsPlayerCrowdControlled(unit)) return;

        BattleSim.Start(this, StartChargingCoroutine(unit, action));
    }

    /// <summary>
    /// Membership in chargesStarting holds BattleLoop idle, and the finally removes it even when
    /// the steps exit early.
    /// </summary>
    private IEnumerator StartChargingCoroutine(BattleUnit unit, ActionInstance action)
    {
        chargesStarting.Add(unit);
        try { yield return StartChargingSteps(unit, action); }
        finally { chargesStarting.Remove(unit); }
    }

    /// <summary>
    /// Readiness and charge progress reset to 0 before precharge. The aim is checked again
    /// afterwards. The intent animation is started without waiting, and the action becomes the
    /// unit's pending charge. The presenter's ready animation plays only for players whose action
    /// has no beforeCharge function.
    /// </summary>
    private IEnumerator StartChargingSteps(BattleUnit unit, ActionInstance action)
    {
        RemoveFromReadyQueue(unit);
        unit.Rp = 0f;

        unit.Cp = 0f;
        yield return PrechargeAction(action);

        RetargetPending(action);

        if (ShouldShowIntent(action))
            BattleSim.Start(this, EnsureIntentShown(action));
        unit.PendingCharge = action;
        BattleLog.ChargeStarted(action);
        DisarmBaselineForecastCache();
        var beforeCharge = action.BeforeCharge;
        if (!unit.IsEnemy)
        {
            // beforeCharge owns this presentation.
            if (beforeCharge == null || beforeCharge.Type != DataType.Function)
                presenter.PlayReadyAnimation(unit);
        }
    }

    // Units with a hide_targeting status, or removed from battle, cannot be targeted.
    private static bool IsTargetable(BattleUnit unit)
    {
        // A status counts when its hide_targeting variable casts to true.
        if (unit.IsRemovedFromBattle) return false;
        return !unit.member.GetAllActiveStatuses().Any(s =>
            s.battleVariables.TryGetValue("hide_targeting", out var v) && v.CastToBool());
    }

    // Living foes of the caster that the action aims at but that are currently untargetable.
    private static List<BattleUnit> HiddenFoesAimedAt(ActionInstance action)
    {
        // Returns null instead of an empty list when nothing is hidden. ShowHiddenTargetMisses
        // accepts either.
        var caster = action?.caster;
        if (caster == null || action.targets == null) return null;
        List<BattleUnit> hidden = null;
        foreach (var t in action.targets)
            if (t != null && t.IsEnemy != caster.IsEnemy && t.IsAlive() && !t.IsRemovedFromBattle && !IsTargetable(t))
                (hidden ??= new List<BattleUnit>()).Add(t);
        return hidden;
    }

    // Once per target; a duplicate aim still misses once.
    private IEnumerator ShowHiddenTargetMisses(ActionInstance action, List<BattleUnit> hidden)
    {
        // Each target is checked again at display time, so one that died or became targetable
        // during execution shows no miss.
        if (hidden == null) yield break;
        foreach (BattleUnit target in hidden)
        {
            if (action.HiddenMissShown.Contains(target) || !target.IsAlive() || target.IsRemovedFromBattle || IsTargetable(target)) continue;
            action.HiddenMissShown.Add(target);
            if (BattleLog.Records(target)) BattleLog.Add(BattleLog.Kind.Miss, $"{BattleLog.Name(action.caster)} misses {BattleLog.Name(target)}{BattleLog.ActionTail(action.GetDisplayName())}");
            BattleSounds.PlayMiss(action);
            yield return presenter.ShowMissText(target);
        }
    }

    private static bool IsIntentShown(ActionInstance action)
    {
        // True only when the flag exists and casts to true.
        return action != null &&
               action.battleVariables.TryGetValue(IntentShownKey, out var value) &&
               value.CastToBool();
    }

    private static void MarkIntentShown(ActionInstance action)
    {
        if (action == null) return;
        action.battleVariables[IntentShownKey] = DynValue.NewBoolean(true);
    }

    /// <summary>
    /// Untargeted rules count as having targets. Otherwise at least one non-null target must
    /// remain.
    /// </summary>
    private bool ActionHasTargets(ActionInstance action)
    {
        if (action == null) return false;
        if (action.TargetingRule == TargetingRule.None) return true;
        return action.targets != null && action.targets.Any(t => t != null);
    }

    /// <summary>
    /// Lua live targets, when provided, replace the aim. Otherwise each retargeter runs, and each
    /// returns without change when the rule is not its own.
    /// </summary>
    private void RetargetPending(ActionInstance action)
    {
        List<BattleUnit> liveTargets = LuaCombatRules.GetLiveTargets(action);
        if (liveTargets != null)
        {
            action.targets = liveTargets;
            return;
        }

        RetargetSingleTarget(action);
        RetargetFrontRow(action);
        RetargetEntireRow(action);
    }

    // Reconcile every living unit's already-charged action against the
    // CURRENT roster. Call it whenever membership or targetability changes
    // outside an action's own resolution pass (spawn, death, banish,
    // a knockback or rank-up landing between charge and fire).
    public void RefreshPendingTargets()
    {
        // Does nothing before the battle starts or after it ends.
        if (!battleInProgress) return;
        bool anyChanged = false;
        // Every unit is visited even after a change is found. The cache is disarmed once if
        // anything moved.
        foreach (var unit in roster) anyChanged |= ReaimPendingCharge(unit);
        if (anyChanged) DisarmBaselineForecastCache();
    }

    // Single-unit refresh for a member that moved or left without a
    // membership change.
    public void RefreshPendingTarget(BattleUnit unit)
    {
        if (!battleInProgress) return;
        // Same rules as the roster-wide refresh, for one unit.
        if (ReaimPendingCharge(unit)) DisarmBaselineForecastCache();
    }

    // Swaps single-target charges aimed at one unit onto the other, and vice versa.
    public int SwapSingleTargetCharges(BattleUnit a, BattleUnit b)
    {
        // Collects both directions before any change, so an action moved onto b is not moved back.
        // For example, if one enemy charge aims at a and two at b, the three swap sides and 3 is
        // returned.
        if (!battleInProgress || a == null || b == null || a == b) return 0;
        var swapped = SingleTargetChargesAt(a).Select(action => (action, target: b))
            .Concat(SingleTargetChargesAt(b).Select(action => (action, target: a))).ToList();
        foreach (var (action, target) in swapped)
        {
            var from = action.targets.ToList();
            action.targets = new List<BattleUnit> { target };
            BattleLog.Retargeted(action, from, action.targets);
        }
        if (swapped.Count > 0) DisarmBaselineForecastCache();
        return swapped.Count;
    }

    /// <summary>
    /// Lists opposing-side pending charges aimed at exactly this one unit. Charges that are
    /// resolving, untargeted, self-aimed or aimed by Lua are left out.
    /// </summary>
    private List<ActionInstance> SingleTargetChargesAt(BattleUnit target)
    {
        var result = new List<ActionInstance>();
        foreach (var unit in roster)
        {
            if (unit == null || unit.IsEnemy == target.IsEnemy || !unit.IsAlive() || unit.IsRemovedFromBattle) continue;
            var action = unit.PendingCharge;
            if (action == null || resolvingActions.Contains(action)) continue;
            if (action.TargetingRule == TargetingRule.None || action.TargetingRule == TargetingRule.Self) continue;
            if (action.targets == null || action.targets.Count != 1 || action.targets[0] != target) continue;
            if (LuaCombatRules.GetLiveTargets(action) != null) continue;
            result.Add(action);
        }
        return result;
    }

    /// <summary>
    /// Re-aims one unit's pending charge and reports whether the target set changed. The comparison
    /// ignores order, so a reshuffle alone counts as no change and is not logged.
    /// </summary>
    private bool ReaimPendingCharge(BattleUnit unit)
    {
        var action = unit?.PendingCharge;
        if (action == null || !unit.IsAlive() || unit.IsRemovedFromBattle || resolvingActions.Contains(action)) return false;
        if (action.TargetingRule == TargetingRule.None || action.TargetingRule == TargetingRule.Self) return false;
        var before = (action.targets ?? new List<BattleUnit>()).ToList();
        RetargetPending(action);
        // Runs after RetargetPending so whole-side rules also get the current roster.
        if (LuaCombatRules.GetLiveTargets(action) == null) RetargetWholeSide(action);
        var after = action.targets ?? new List<BattleUnit>();
        if (before.Count == after.Count && before.All(after.Contains)) return false;
        BattleLog.Retargeted(action, before, after);
        return true;
    }

    /// <summary>
    /// Handles aims of at most one unit. Corpse rules redraw a random remains, on the aimed side
    /// when possible. Other rules keep a target that is still alive, or any target that is still
    /// targetable (dead ones only when the rule allows it). Otherwise they draw a random valid unit
    /// from the remembered side, or clear the aim.
    /// </summary>
    private void RetargetSingleTarget(ActionInstance action)
    {
        if (action.targets == null || action.targets.Count > 1)
            return;

        if (action.TargetingRule == TargetingRule.Corpse)
        {
            var aimed = action.targets.Count == 1 ? action.targets[0] : null;
            // A corpse aim that is still remains is kept.
            if (BattleTargeting.IsRemains(aimed)) return;
            var available = BattleTargeting.Remains(roster);
            if (aimed != null && available.Any(u => u.IsEnemy == aimed.IsEnemy))
                available = available.Where(u => u.IsEnemy == aimed.IsEnemy).ToList();
            action.targets = available.Count > 0
                ? new List<BattleUnit> { available[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, available.Count)] }
                : new List<BattleUnit>();
            return;
        }

        bool canTargetDead = action.TargetingRule == TargetingRule.AlliesIncludingDead ||
                             action.TargetingRule == TargetingRule.AllyIncludingDead ||
                             action.TargetingRule == TargetingRule.OptionalIncludingDead ||
                             action.TargetingRule == TargetingRule.OtherIncludingDeadAllies;

        bool originalTargetIsEnemy;
        BattleUnit firstTarget = action.targets.Count == 1 ? action.targets[0] : null;

        if (firstTarget != null)
        {
            originalTargetIsEnemy = firstTarget.IsEnemy;
            // The side is stored every time, so it can be reused once the list empties.
            action.battleVariables[OriginalSideKey] = DynValue.NewBoolean(originalTargetIsEnemy);

            if ((firstTarget.IsAlive() || canTargetDead) && IsTargetable(firstTarget)) return;
            // A living but hidden target is kept. Only a dead target is replaced.
            if (firstTarget.IsAlive()) return;
        }
        else
        {
            // With no stored side there is nothing to aim from, so the empty aim stays.
            if (action.battleVariables.TryGetValue(OriginalSideKey, out var val) && val.Type == DataType.Boolean)
                originalTargetIsEnemy = val.Boolean;
            else
                return;
        }

        var sideUnits = originalTargetIsEnemy
            ? enemyUnits.Cast<BattleUnit>()
            : playerUnits.Cast<BattleUnit>();

        bool notSelf = BattleTargeting.ExcludesSelf(action.TargetingRule);

        List<BattleUnit> validTargets = sideUnits
            .Where(u =>
                (canTargetDead || u.IsAlive()) &&
                IsTargetable(u) &&
                (!notSelf || u != action.caster) &&
                LuaCombatRules.EvaluateCanTarget(action, u))
            .ToList();

        if (validTargets.Count > 0)
            action.targets = new List<BattleUnit> { validTargets[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, validTargets.Count)] };
        else
            action.targets.Clear();
    }

    /// <summary>
    /// Re-aims front-row rules at the front row of the remembered side. AllFrontRow keeps its aim
    /// while any living, targetable front-row unit is still in it. FrontRowFaction is always
    /// recomputed.
    /// </summary>
    private void RetargetFrontRow(ActionInstance action)
    {
        if ((action.TargetingRule != TargetingRule.AllFrontRow && action.TargetingRule != TargetingRule.FrontRowFaction) || action.targets == null)
            return; // Only apply if the action targets a front row

        if (action.TargetingRule == TargetingRule.AllFrontRow &&
            action.targets.Any(t => t.IsAlive() && IsTargetable(t) && IsFrontRow(t)))
            return;

        bool originalTargetIsEnemy;
        BattleUnit firstTarget = action.targets.FirstOrDefault();

        if (firstTarget != null)
        {
            originalTargetIsEnemy = firstTarget.IsEnemy;
            action.battleVariables[OriginalSideKey] = DynValue.NewBoolean(originalTargetIsEnemy);
        }
        else
        {
            if (action.battleVariables.TryGetValue(OriginalSideKey, out var val) && val.Type == DataType.Boolean)
                originalTargetIsEnemy = val.Boolean;
            else
                return;
        }

        var sideUnits = originalTargetIsEnemy ? enemyUnits : playerUnits.Cast<BattleUnit>();

        action.targets = sideUnits
            .Where(u => u.IsAlive() && IsTargetable(u) && IsFrontRow(u))
            .ToList();
    }

    /// <summary>
    /// Used for copied actions. Live Lua targets come first, then whole-side rules, then a
    /// front-row aim rebuilt from the side of the first target. Any other rule keeps its targets.
    /// </summary>
    public void AimCopyAtRow(ActionInstance action)
    {
        var live = LuaCombatRules.GetLiveTargets(action);
        if (live != null) { action.targets = live; return; }
        if (RetargetWholeSide(action)) return;
        if (action.TargetingRule != TargetingRule.AllFrontRow && action.TargetingRule != TargetingRule.FrontRowFaction) return;
        BattleUnit first = action.targets?.FirstOrDefault(t => t != null);
        if (first == null) return;
        var sideUnits = first.IsEnemy ? enemyUnits : playerUnits.Cast<BattleUnit>();
        action.targets = sideUnits.Where(u => u.IsAlive() && IsTargetable(u) && IsFrontRow(u)).ToList();
    }

    // Retargeting side and mode rule: Optional(X) is multi iff toggled, so the toggled state is the rule discriminator.
    private bool RetargetWholeSide(ActionInstance action)
    {
        // Returns true for whole-side rules even when nothing changed, which tells AimCopyAtRow
        // the aim is handled. A null target list is left null. All takes every live targetable
        // unit. Other rules take the remembered side, and AlliesOther drops the caster.
        TargetingRule rule = action.TargetingRule;
        bool toggled = action.IsMultiTargetToggled &&
            (rule == TargetingRule.OptionalEnemy || rule == TargetingRule.OptionalAlly || rule == TargetingRule.OptionalAny);
        if (!toggled && rule != TargetingRule.Faction && rule != TargetingRule.Enemies &&
            rule != TargetingRule.Allies && rule != TargetingRule.AlliesOther && rule != TargetingRule.All) return false;
        // A null list means a predicate removed every target, and it stays null.
        if (action.targets == null) return true;   // a predicate dropped the crowd; bulk never retargets to one unit
        var live = roster.Where(u => u != null && u.IsAlive() && !u.IsRemovedFromBattle && IsTargetable(u));
        if (rule == TargetingRule.All) { action.targets = live.ToList(); return true; }

        BattleUnit first = action.targets.FirstOrDefault(t => t != null);
        bool enemySide;
        if (first != null) { enemySide = first.IsEnemy; action.battleVariables[OriginalSideKey] = DynValue.NewBoolean(enemySide); }
        else if (action.battleVariables.TryGetValue(OriginalSideKey, out var val) && val.Type == DataType.Boolean) { enemySide = val.Boolean; }
        else return true;
        action.targets = live.Where(u => u.IsEnemy == enemySide && (rule != TargetingRule.AlliesOther || u != action.caster)).ToList();
        return true;
    }

    /// <summary>
    /// Re-aims EntireRow only when no target is still alive and targetable. The side and column of
    /// the first target are remembered and reused.
    /// </summary>
    private void RetargetEntireRow(ActionInstance action)
    {
        if (action.TargetingRule != TargetingRule.EntireRow || action.targets == null)
            return;

        if (action.targets.Any(t => t.IsAlive() && IsTargetable(t)))
            return;

        bool originalTargetIsEnemy;
        int originalTargetColumn;
        BattleUnit firstTarget = action.targets.FirstOrDefault();

        if (firstTarget != null)
        {
            originalTargetIsEnemy = firstTarget.IsEnemy;
            originalTargetColumn = firstTarget.Position.Column;
            action.battleVariables[OriginalSideKey] = DynValue.NewBoolean(originalTargetIsEnemy);
            action.battleVariables["_originalTargetColumn"] = DynValue.NewNumber(originalTargetColumn);
        }
        else
        {
            if (action.battleVariables.TryGetValue(OriginalSideKey, out var sideVal) && sideVal.Type == DataType.Boolean)
                originalTargetIsEnemy = sideVal.Boolean;
            else
                return;

            if (action.battleVariables.TryGetValue("_originalTargetColumn", out var colVal) && colVal.Type == DataType.Number)
                originalTargetColumn = (int)colVal.Number;
            else
                return;
        }

        var sideUnits = originalTargetIsEnemy ? enemyUnits : playerUnits.Cast<BattleUnit>();

        action.targets = sideUnits
            .Where(u => u.IsAlive() && IsTargetable(u) && u.OccupiesColumn(originalTargetColumn))
            .ToList();
    }

    /// <summary>
    /// Players are front-row only in row 0. An enemy is front-row when no living enemy that shares
    /// a column with it sits in a lower row. For example, an enemy in row 1 behind a living row-0
    /// enemy in the same column is not front-row.
    /// </summary>
    private bool IsFrontRow(BattleUnit unit)
    {
        if (unit is BattlePlayer player)
            return player.Position.Row == 0;

        if (unit is BattleEnemy enemy)
        {
            foreach (BattleEnemy other in enemyUnits)
            {
                if (other == enemy || !other.IsAlive() || !other.SharesColumnWith(enemy)) continue;
                if (other.Position.Row < enemy.Position.Row)
                    return false;
            }
            return true;
        }

        return true;
    }

    /// <summary>
    /// An empty or null pool yields an empty list. Otherwise one unit is drawn with the combat RNG.
    /// </summary>
    private List<BattleUnit> PickRandom(List<BattleUnit> pool)
    {
        if (pool == null || pool.Count == 0)
            return new List<BattleUnit>();

        BattleUnit pick = pool[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, pool.Count)];
        return new List<BattleUnit> { pick };
    }

    /// <summary>
    /// Any active status with an onShouldSkipInput hook counts.
    /// </summary>
    private bool IsSkipInput(BattleUnit unit)
    {
        foreach (var status in unit.member.GetAllActiveStatuses())
        {
            if (status.IsHookRegistered("onShouldSkipInput")) return true;
        }
        return false;
    }

    private bool IsPlayerCrowdControlled(BattleUnit unit)
    {
        return !unit.IsEnemy && IsCrowdControlSkipTurn(unit);
    }

    /// <summary>
    /// Only crowd-control statuses with an onShouldSkipInput hook count.
    /// </summary>
    private bool IsCrowdControlSkipTurn(BattleUnit unit)
    {
        foreach (var status in unit.member.GetAllActiveStatuses())
        {
            if (status.Header?.Json?.isCrowdControl == true && status.IsHookRegistered("onShouldSkipInput"))
                return true;
        }
        return false;
    }
    #endregion

    /// <summary>
    /// Null outside a battle. Otherwise it finds the unit built from the member.
    /// </summary>
    public static BattleUnit LiveUnitFor(BaseMember member)
    {
        BattleController instance = Instance;
        if (member == null || instance == null || !instance.battleInProgress) return null;
        return instance.allUnits.FirstOrDefault(u => u.member == member);
    }

    #region Pool/Battle Setup Functions

    /// <summary>
    /// Resets per-battle tracking and the unit id counter before ids are assigned. It then fills
    /// the player and enemy lists and builds the roster. The battle clock, log and epithet tracking
    /// start afresh.
    /// </summary>
    public void InitializeUnits(IEnumerable<BattlePlayer> players, IEnumerable<BattleEnemy> enemies)
    {
        ProfileService.BeginBattleDiscoveryWindow();
        allUnits.Clear(); playerUnits.Clear(); enemyUnits.Clear();

        crowdControlEndedAt.Clear();
        fellThisBattle.Clear();
        actionHistory.Clear();
        chargesStarting.Clear();
        continuedTurnUnit = null;
        BattleUnit.ResetIDCounter();
        PseudoChance.Reset();

        foreach (var p in players)
        {
            p.InitializeID();
            p.ResetTurnNumber();
            p.ResetRemovalState();
            playerUnits.Add(p);
        }

        foreach (var e in enemies)
        {
            e.InitializeID();
            e.ResetTurnNumber();
            e.ResetRemovalState();
            enemyUnits.Add(e);
            ProfileService.NotifyEnemyEncountered(e.enemyMember?.EnemyID);
        }

        allUnits.AddRange(playerUnits);
        allUnits.AddRange(enemyUnits);
        BuildRoster();
        BattleClock = 0f;
        BattleLog.Begin(roster);
        EpithetTracker.Begin(playerUnits);
    }

    // Players first, then enemies column by column, back row first.
    private void BuildRoster()
    {
        // Enemies are looked up by exact grid cell, and one is taken per cell.
        roster.Clear();
        roster.AddRange(playerUnits);
        for (int col = 0; col < BattleLayout.EnemyGridCols; col++)
            for (int row = BattleLayout.EnemyGridRows - 1; row >= 0; row--)
            {
                var e = enemyUnits.FirstOrDefault(x => x.Position.Row == row && x.Position.Column == col);
                if (e != null) roster.Add(e);
            }
    }

    /// <summary>
    /// Starts a dequeued unit's turn. Dead or removed units are dropped, and players with a pending
    /// charge skip the turn. Cooldowns tick and revives flush, and onTurnStart runs unless the turn
    /// continues a skipped one. If a side fell, the turn is closed. Otherwise the unit skips, waits
    /// for player input (which ends the turn later), or runs its AI.
    /// </summary>
    private IEnumerator OnTurnStart(BattleUnit unit)
    {
        DisarmBaselineForecastCache();
        if (unit == null || !unit.IsAlive() || unit.IsRemovedFromBattle)
        {
            RemoveFromReadyQueue(unit);
            isTakingTurn = false;
            currentUnit = null;
            UpdateForecast();
            yield break;
        }

        // A player still charging gets no turn here, and the loop moves on.
        if (!unit.IsEnemy && unit.PendingCharge != null)
        {
            currentUnit = null;
            isTakingTurn = false;
            UpdateForecast();
            yield break;
        }

        currentUnit = unit;
        unit.IncrementTurn();

        // Tick cooldowns down on the unit's actions and stand-ins.
        foreach (var c in unit.ActiveActions.Values.Concat(unit.StandIns.Values))
            if (c.currentCooldown > 0) c.currentCooldown--;

        presenter.OnTurnBegin(unit);
        BattleLog.Add(BattleLog.Kind.Turn, BattleLog.Name(unit) + "'s turn");
        EpithetTracker.OnTurn(unit);
        // For example, if crowd control ended after a skip at step 5 and this turn starts with the
        // counter still at 5 and no crowd control, it counts as a continuation.
        bool continuesSkippedTurn = crowdControlEndedAt.TryGetValue(unit, out int endedAt) && endedAt == timelineAdvanceCount && !IsCrowdControlSkipTurn(unit);
        crowdControlEndedAt.Remove(unit);
        continuedTurnUnit = continuesSkippedTurn ? unit : null;

        yield return FlushRevives();

        if (!continuesSkippedTurn)
            yield return LuaHookDispatcher.Run("onTurnStart", unit);

        // A hook may have ended the battle or killed the unit, so the turn is closed without
        // input.
        if (SideDown(enemyUnits) || SideDown(playerUnits) || !unit.IsAlive())
        {
            continuedTurnUnit = null;
            isTakingTurn = false;
            currentUnit = null;
            presenter.OnTurnEnd(unit);
            UpdateForecast();
            yield break;
        }

        // The skip-input answer may arrive after the hook yields.
        bool skip = false;
        bool asked = false;
        // The callback may come after the dispatcher returns, so the wait continues until it
        // answers.
        yield return LuaHookDispatcher.ShouldSkipInput(unit, r => { skip = r; asked = true; });
        if (!asked) yield return new WaitUntil(() => asked);

        if (skip) // Skip turn entirely
        {
            bool crowdControlSkip = IsCrowdControlSkipTurn(unit);
            if (crowdControlSkip) BattleLog.Add(BattleLog.Kind.Info, BattleLog.Name(unit) + " can't act");
            // An enemy skipping without crowd control or a charge stalls. Every other skip drops
            // to Rp 0.
            if (unit.IsEnemy && unit.PendingCharge == null && !crowdControlSkip)
            {
                StallNow(unit);
            }
            else
            {
                unit.Rp = 0f;
            }

            if (unit.PendingCharge != null)
            {
                yield return EnsureIntentShown(unit.PendingCharge);
            }

            yield return EndCurrentTurn();
            // Recorded after the turn ends, so the next turn can tell whether the control wore off
            // during this skip.
            if (crowdControlSkip && !IsCrowdControlSkipTurn(unit)) crowdControlEndedAt[unit] = timelineAdvanceCount;
        }
        else if (!unit.IsEnemy)
        {
            if (unit.PendingCharge != null)
            {
                yield return EndCurrentTurn();
                yield break;
            }

            // Arms the forecast cache for this input window. The turn now waits on presenter
            // commands, and isTakingTurn stays raised.
            ArmBaselineForecastCache();
            playerInputOpen = true;
            AutoTriedThisTurn = false;
            presenter.OnPlayerTurnBegin((BattlePlayer)unit);
        }
        else
        {
            yield return ExecuteEnemyAI(unit);
        }
    }

    /// <summary>
    /// Runs a dequeued action without ending any turn. Instant actions get their precharge here
    /// because they were queued without charging. Others are logged as charged.
    /// </summary>
    private IEnumerator HandleChargedAction(ActionInstance chargedAction)
    {
        if (LuaCombatRules.IsActionInstant(chargedAction))
        {
            yield return PrechargeAction(chargedAction);
        }
        else
        {
            BattleLog.MarkCharged(chargedAction);
        }

        RetargetPending(chargedAction);
        yield return ExecuteActionSequence(chargedAction, false);
    }

    /// <summary>
    /// Reports an end only when a side is down. A missing side never ends the battle. Players are
    /// checked first, so if both sides fall together it is a defeat, unless a Phoenix Down revives
    /// the party and play goes on.
    /// </summary>
    private bool CheckBattleEnd(out bool victory)
    {
        if (playerUnits.Count == 0 || enemyUnits.Count == 0)
        {
            victory = false;
            return false;
        }

        bool playersDown = SideDown(playerUnits);
        bool enemiesDown = SideDown(enemyUnits);

        if (playersDown)
        {
            if (TryConsumePhoenixDown())
            {
                victory = false;
                return false;
            }
            victory = false;
            return true;
        }
        if (enemiesDown)
        {
            victory = true;
            return true;
        }
        victory = false;
        return false;
    }

    /// <summary>
    /// An empty side is not down. Removed units count as down.
    /// </summary>
    private static bool SideDown<T>(List<T> side) where T : BattleUnit
    {
        return side.Count > 0 && side.TrueForAll(u => !u.IsAlive() || u.IsRemovedFromBattle);
    }

    /// <summary>
    /// Uses up the key item and heals every player still in battle by half max HP rounded up, at
    /// least 1. A 35 max HP player gets 18.
    /// </summary>
    private bool TryConsumePhoenixDown()
    {
        var expedition = ExpeditionState.Instance;
        if (expedition == null || !expedition.HasKeyItem("phoenix_down")) return false;

        expedition.RemoveKeyItem("phoenix_down");
        BattleLog.Add(BattleLog.Kind.Heal, $"{BattleLog.Passive("Phoenix Down")} revives the party and crumbles");
        foreach (var p in playerUnits)
        {
            if (p.IsRemovedFromBattle) continue;
            // Revive standard: half max HP.
            int reviveAmount = Mathf.Max(1, Mathf.CeilToInt(p.MaxHP * 0.5f));
            p.Heal(reviveAmount);
            presenter.PlayReadyAnimation(p);
        }
        UpdateForecast();
        return true;
    }

    public List<BattlePlayer> GetLivingPlayers()
    {
        // Living units still in the battle, in list order.
        return playerUnits.Where(p => p.IsAlive() && !p.IsRemovedFromBattle).ToList();
    }

    public void RemoveUnitFromBattle(BattleUnit unit)
    {
        // Repeat calls do nothing. The unit leaves both queues and the presenter.
        if (unit == null || unit.IsRemovedFromBattle) return;

        unit.MarkRemovedFromBattle();
        BattleLog.Add(BattleLog.Kind.Unit, BattleLog.Name(unit) + " leaves the battle");
        RemoveFromReadyQueue(unit);
        RemoveFromChargeQueue(unit);
        presenter.RemoveUnit(unit);
        UpdateForecast();
    }

    // ---------------------------------------------------------------------
    // Victory/Defeat Functions
    // ---------------------------------------------------------------------

    private void HandleVictory()
    {
        // Computes rewards, then writes back HP and MP and wounds the fallen. It then distributes
        // EXP and JP, revives the fallen to 1 HP, grants drops and gold, applies level-ups, and
        // runs victory passives. Finally the presenter shows either the run win or the victory
        // screen.
        if (FormationPools.IsBossFormation(ExpeditionState.Instance.currentFormation))
        {
            ExpeditionState.Instance.Act1BossDefeated = true;
            ExpeditionState.Instance.PendingActClear = true;
        }

        // Minions give nothing. Expedition overrides, cleared once read, replace the enemy sums,
        // and a formation's own values replace both.
        int baseExp = enemyUnits.Where(e => !e.enemyMember.HasStatus("minion")).Sum(e => e.enemyMember.enemyHeader.Json.exp);
        int baseJp = enemyUnits.Where(e => !e.enemyMember.HasStatus("minion")).Sum(e => e.enemyMember.enemyHeader.Json.jp);

        var expOverrideVal = ExpeditionState.Instance.GetExpeditionVars("battle_exp_override");
        if (expOverrideVal.Type == DataType.Number) baseExp = (int)expOverrideVal.Number;
        ExpeditionState.Instance.ClearExpeditionVar("battle_exp_override");

        var jpOverrideVal = ExpeditionState.Instance.GetExpeditionVars("battle_jp_override");
        if (jpOverrideVal.Type == DataType.Number) baseJp = (int)jpOverrideVal.Number;
        ExpeditionState.Instance.ClearExpeditionVar("battle_jp_override");

        FormationHeader formationData = GameDatabase.Instance.GetFormation(ExpeditionState.Instance.currentFormation);
        if (formationData != null)
        {
            if (formationData.Json.exp.HasValue) baseExp = formationData.Json.exp.Value;
            if (formationData.Json.jp.HasValue) baseJp = formationData.Json.jp.Value;
        }

        float finalExpMul = MasterSettings.Instance.gameBalance.Leveling.expRate * 1;
        float finalJpMul = MasterSettings.Instance.gameBalance.Leveling.jpRate * 1;

        int finalGold = enemyUnits.Where(e => !e.enemyMember.HasStatus("minion")).Sum(e => e.enemyMember.enemyHeader.Json.gold);
        if (formationData != null && formationData.Json.gold.HasValue) finalGold = formationData.Json.gold.Value;

        float goldMul = MasterSettings.Instance.gameBalance.Rewards.gold * 1;

        // Multipliers are applied and floored last. With 45 EXP and a 1.5 rate, 67.5 becomes 67.
        baseExp = Mathf.FloorToInt(baseExp * finalExpMul);
        baseJp = Mathf.FloorToInt(baseJp * finalJpMul);
        finalGold = Mathf.FloorToInt(finalGold * goldMul);

        ExpeditionState.Instance.RecordBattleRewards(baseExp, baseJp);
        MetaProgression.OnBattleWon(playerUnits);

        List<PartyMember> players = playerUnits.Select(bp => bp.partyMember).ToList();

        foreach (var bp in playerUnits)
        {
            // The battle HP and MP carry back to the party before distribution.
            bp.partyMember.CurrHP = bp.CurrHP;
            bp.partyMember.CurrMP = bp.CurrMP;
        }

        // Every player knocked out at some point is wounded, even if later revived.
        foreach (var bp in fellThisBattle)
        {
            if (Ascension.Wound(bp.partyMember))
                BattleLog.Add(BattleLog.Kind.Status, $"{BattleLog.Name(bp)} is {BattleLog.Status("Wounded")}");
        }

        List<(PartyMember member, int gain)> expDistribution = LuaLevelingRules.DistributeExp(baseExp, players);
        List<(PartyMember member, int gain)> jpDistribution = LuaLevelingRules.DistributeJp(baseJp, players);

        if (!Ascension.Has("fallen_stay_down"))
        {
            foreach (PartyMember pm in players)
            {
                // Fallen members return at 1 HP unless the "fallen_stay_down" ascension rule is
                // active.
                if (!pm.isAlive) pm.CurrHP = 1;
            }
        }

        // A formation item list replaces rolled drops. Elite bonus and test extras are added after
        // either.
        List<string> drops = formationData != null && formationData.Json.items != null
            ? new List<string>(formationData.Json.items)
            : LootRoller.RollDrops(enemyUnits.Where(e => !e.enemyMember.HasStatus("minion")));

        if (FormationPools.IsEliteFormation(ExpeditionState.Instance.currentFormation))
            drops.AddRange(LootRoller.RollEliteBonusDrops());

        if (ExtraDropsForTest != null)
        {
            drops.AddRange(ExtraDropsForTest);
            ExtraDropsForTest = null;
        }

        if (Rift.IsBurningFight(ExpeditionState.Instance) && !ExpeditionState.Instance.HasKeyItem("crystal_fire"))
            drops.Add("keyitem:crystal_fire");

        if (FormationPools.IsBossFormation(ExpeditionState.Instance.currentFormation) && !ExpeditionState.Instance.IsFinalAct)
            LootRoller.QueueBossRewardChoice(); // the final act's boss offers no reward pick

        // Drops with the key-item prefix, in any case, become key items. Everything else goes to
        // the inventory.
        foreach (string drop in drops)
        {
            const string keyItemPrefix = "keyitem:";
            if (drop.StartsWith(keyItemPrefix, System.StringComparison.OrdinalIgnoreCase))
                ExpeditionState.Instance.AddKeyItem(drop.Substring(keyItemPrefix.Length));
            else
                ExpeditionState.Instance.Inventory.Add(drop, 1);
        }

        ExpeditionState.Instance.AddGold(finalGold);

        foreach (var pair in expDistribution)
        {
            var member = pair.member;
            int xpGain = pair.gain;
            ApplyXpAndFireLevelUps(member, xpGain);
        }

        // Each JP gain is replaced with the points actually kept after capping, so the victory
        // screen shows net gains.
        var finalJpDistribution = new List<(PartyMember member, int gain)>(jpDistribution.Count);
        foreach (var pair in jpDistribution)
        {
            PartyMember bm = pair.member;
            int ejected = ApplyJpAndFireJobLevelUps(bm, pair.gain);
            finalJpDistribution.Add((bm, ejected));
        }
        jpDistribution = finalJpDistribution;

        LuaPassiveHooks.RunAfterVictory(players, ExpeditionState.Instance?.party?.PartyMembers ?? players);
        // If this clear ends the run, the run-won screen replaces the normal victory screen.
        if (Map.MapManager.PendingClearEndsRun(ExpeditionState.Instance))
        {
            presenter.OnRunWon();
            return;
        }
        presenter.OnVictory(expDistribution, jpDistribution, baseExp, baseJp, finalGold, drops);
    }

    private void HandleDefeat()
    {
        // A duel loss takes its own path with no defeat snapshot. In an interactive presenter,
        // every coroutine stops after the defeat screen opens.
        if (ExpeditionState.Instance?.Duelist != null)
        {
            BattleSim.Start(this, HandleDuelLost());
            return;
        }
        DefeatSnapshot.Capture(playerUnits, enemyUnits);
        presenter.OnDefeat();
        if (presenter.IsInteractive)
        {
            StopAllCoroutines();
            BattleSim.StopAll(this);
        }
    }

    // State lands first, so any snapshot during the pause reads the settled party.
    private IEnumerator HandleDuelLost()
    {
        // Only the first player is treated as the duelist. It is left at 1 HP.
        var player = playerUnits.FirstOrDefault();
        if (player != null)
        {
            player.partyMember.CurrHP = 1;
            player.partyMember.CurrMP = player.CurrMP;
        }

        string swordsman = player != null ? player.partyMember.Name : "Your duelist";
        presenter.SetOverrideMessage($"{swordsman} yields. The duel is lost.");
        // The pause is skipped, apart from one frame, when waits are instant.
        if (Wait.Instant) yield return null;
        else yield return new WaitForSecondsRealtime(DuelLostPause);

        presenter.ClearOverrideMessage();
        GameFlowController.Instance.EndBattle();
    }

    public void PostVictoryFlow()
    {
        // Re-entry is blocked while a level-up step is pending. When none remain, the field menu
        // closes and the battle ends.
        if (_isPostVictoryFlowRunning) return;
        _isPostVictoryFlowRunning = true;
        presenter.ClearLevelUpHighlight();
        presenter.OnVictoryContinueClicked();

        if (TryHandleNextLevel()) return;

        fieldMenu.Close();
        GameFlowController.Instance.EndBattle();
        _isPostVictoryFlowRunning = false;
    }

    private void EnsureFieldMenuOpen()
    {
        if (!fieldMenu.isActiveAndEnabled) fieldMenu.Open();
    }

    /// <summary>
    /// Handles one pending level-up, job levels first: pack sigil pick, pack level-up when no job
    /// levels wait, field-menu job level-up, field-menu level-up. Returns false when none wait.
    /// </summary>
    private bool TryHandleNextLevel()
    {
        // Job sigil first, before the level-up distribution.
        if (JobLeveledMembers.Count > 0 && UiGame.PackReplaces("sigilpick"))
        {
            StartCoroutine(PackSigilPickNextFrame()); return true;
        }
        if (JobLeveledMembers.Count == 0 && LeveledMembers.Count > 0 && UiGame.PackReplaces("levelup"))
        {
            StartCoroutine(PackLevelUpNextFrame()); return true;
        }
        if (JobLeveledMembers.Count > 0)
        {
            EnsureFieldMenuOpen();
            StartCoroutine(PerformJobLevelUpTransitionNextFrame());
            return true;
        }
        if (LeveledMembers.Count > 0)
        {
            EnsureFieldMenuOpen();
            StartCoroutine(PerformLevelUpTransitionNextFrame());
            return true;
        }
        return false;
    }

    public void HighlightLevelUp(PartyMember member)
    {
        if (member == null) return;
        presenter.ClearLevelUpHighlight();
        presenter.HighlightMemberForLevelUp(member);
    }

    // Defer to next frame so the BattleController coroutine has returned and its
    // press-routing guard (gate-by-instance) is lifted when sigil-pick opens.
    private IEnumerator PackSigilPickNextFrame()
    {
        // The member's entry is removed before the screen opens.
        yield return null;
        var member = JobLeveledMembers[0];
        _jobLeveledMembers.Remove(member);
        presenter.HighlightMemberForLevelUp(member);
        // For example, jobLevel 5 with one more entry for the same member still queued gives 4.
        int queued = JobLeveledMembers.Count(m => m == member);
        int levelsRemaining = (member.currentJob?.jobLevel ?? 0) - queued;
        var options = member.currentJob?.GetHeader()?.GetRandomSigils(member) ?? new List<string>();
        _isPostVictoryFlowRunning = false;
        // No sigils to offer skips the pick and moves to the next pending step.
        if (options.Count == 0)
        {
            Debug.LogWarning($"No available sigils for {member.Name} on job level-up; continuing without a pick.");
            PostVictoryFlow();
            yield break;
        }
        // If the pack screen does not open, the field menu's sigil pick is used instead.
        if (!UiGame.OpenSigilPick(member, options, levelsRemaining, transform))
        {
            EnsureFieldMenuOpen();
            if (fieldMenu.GetSelectedEntry()?.partyMember != member) fieldMenu.ShowUnitInstantly(member);
            fieldMenu.ShowSigilPick(member, options);
            yield break;
        }
        TutorialTips.OnSigilPick();
    }

    // Deferred for symmetry with the sigil pick.
    private IEnumerator PackLevelUpNextFrame()
    {
        // Snapshots all pending level-ups for one pack screen.
        yield return null;
        var members = new List<PartyMember>(_leveledMembers);
        _isPostVictoryFlowRunning = false;
        if (members.Count == 0) { PostVictoryFlow(); yield break; }
        if (!UiGame.OpenLevelUps(members, transform))
        {
            EnsureFieldMenuOpen();
            StartCoroutine(PerformLevelUpTransitionNextFrame());
            yield break;
        }
        // The queue is cleared only when the pack screen opened. Otherwise the field-menu
        // transition uses the entries one by one.
        _leveledMembers.Clear();
        TutorialTips.OnStatPointsToSpend();
    }

    private IEnumerator PerformLevelUpTransitionNextFrame(PartyMember member = null)
    {
        // The party list canvas is hidden for one frame while the menu switches.
        if (fieldMenu.partyList != null && fieldMenu.partyList.rootCanvas != null)
        {
            fieldMenu.partyList.rootCanvas.enabled = false;
        }

        yield return null;

        fieldMenu.partyList?.ShowAllEntries();
        // With no member passed, the first queued level-up is used and removed at the end.
        var m = member ?? LeveledMembers[0];
        presenter.HighlightMemberForLevelUp(m);

        if (fieldMenu.currentState != FieldMenu.FieldMenuState.Status)
        {
            fieldMenu.EmulateClickPartyMember(m);
            fieldMenu.OnMenuStateRequested(FieldMenu.FieldMenuState.Status);
        }
        else
        {
            fieldMenu.ShowUnitInstantly(m);
        }

        // Tells the menu whether stat points are still unspent.
        if (m.UnspentStatPoints > 0)
            fieldMenu.OnNotAllStatsPutIn();
        else
            fieldMenu.OnAllStatsPutIn();

        if (member == null)
            _leveledMembers.RemoveAt(0);
        else
            _leveledMembers.Remove(m);

        _isPostVictoryFlowRunning = false;
    }

    /// <summary>
    /// Removes the member's first job entry and opens the sigil pick for it. With no sigils it
    /// moves straight to the next step.
    /// </summary>
    private IEnumerator PerformJobLevelUpTransitionNextFrame(PartyMember member = null)
    {
        if (fieldMenu.partyList != null && fieldMenu.partyList.rootCanvas != null)
        {
            fieldMenu.partyList.rootCanvas.enabled = false;
        }

        yield return null;

        var m = member ?? JobLeveledMembers[0];
        presenter.HighlightMemberForLevelUp(m);

        _jobLeveledMembers.Remove(m);

        if (fieldMenu.GetSelectedEntry()?.partyMember != m)
        {
            fieldMenu.ShowUnitInstantly(m);
        }

        var options = m.currentJob.GetHeader()?.GetRandomSigils(m) ?? new List<string>();
        if (options.Count == 0)
        {
            Debug.LogWarning($"No available sigils for {m.Name} on job level-up; continuing without a pick.");
            _isPostVictoryFlowRunning = false;
            PostVictoryFlow();
            yield break;
        }
        fieldMenu.ShowSigilPick(m, options);
        _isPostVictoryFlowRunning = false;
    }

    /// <summary>
    /// Adds the EXP after passive changes. It then raises the level past every threshold reached,
    /// running the level-up rule and hooks once per level. m.Level is written only after the loop,
    /// so hooks see the old value there.
    /// </summary>
    private void ApplyXpAndFireLevelUps(PartyMember m, int xpGain)
    {
        xpGain = LuaPassiveHooks.ModifyXpGain(m, xpGain, includeRunEffects: true);
        int currentLevel = m.Level;
        m.Exp += xpGain;

        while (LuaLevelingRules.GetExpForLevel(m, currentLevel + 1) <= m.Exp)
        {
            currentLevel++;
            LuaLevelingRules.OnLevelUp(m, currentLevel);
            LuaPassiveHooks.RunOnLevelUpHooks(m, currentLevel);
        }

        // Queued for the level-up screen once, and only if stat points wait to be spent.
        if (currentLevel > m.Level && m.UnspentStatPoints > 0 && !_leveledMembers.Contains(m))
        {
            _leveledMembers.Add(m);
        }

        m.Level = currentLevel;
    }

    /// <summary>
    /// Adds the JP after passive changes, and queues one job level-up per level reached. It then
    /// caps job points and may master the job. It returns the net points kept, never negative. With
    /// 90 points, a 30 gain and a cap of 100, it returns 10.
    /// </summary>
    private int ApplyJpAndFireJobLevelUps(PartyMember m, int jpGain)
    {
        jpGain = LuaPassiveHooks.ModifyJpGain(m, jpGain);
        MetaProgression.RecordJobPoints(m, jpGain);
        int originalPoints = m.currentJob.jobPoints;
        int currentLevel = m.currentJob.jobLevel;
        m.currentJob.jobPoints += jpGain;

        while (LuaLevelingRules.GetJpForLevel(m, currentLevel + 1) <= m.currentJob.jobPoints)
        {
            currentLevel++;
            LuaLevelingRules.OnJobLevelUp(m, currentLevel);
            _jobLeveledMembers.Add(m);
        }

        m.currentJob.jobLevel = currentLevel;
        JobMastery.CapJobPoints(m, m.currentJob);
        if (JobMastery.IsDue(m)) JobMastery.MasterJob(m);

        return Mathf.Max(0, m.currentJob.jobPoints - originalPoints);
    }
    #endregion

    public IEnumerator HandleDeathAndContinue(BattleUnit unit)
    {
        // Only enemies leave the stage. Their column then moves up and corpses settle.
        yield return presenter.PlayDeathSequence(unit);

        if (unit.IsEnemy)
        {
            unit.MarkOffStage();
            yield return AdvanceEnemyColumn(unit.Position.Column);
            SettleRemains();
            UpdateForecast();
        }
    }

    /// <summary>
    /// Returns false for anything that is not remains. Pending charges are re-aimed afterwards,
    /// since a corpse aim may be lost.
    /// </summary>
    public bool ConsumeRemains(BattleUnit unit, bool burst)
    {
        if (!BattleTargeting.IsRemains(unit)) return false;
        unit.ClearRemains();
        BattleLog.Add(BattleLog.Kind.Info, burst ? BattleLog.Name(unit) + "'s remains burst" : BattleLog.Name(unit) + "'s remains are gone");
        presenter.ClearRemains(unit, burst);
        RefreshPendingTargets();
        return true;
    }

    // Corpses follow the body they were left behind by; a corpse whose slot a living foe
    // now holds moves to the nearest free slot.
    public void SettleRemains()
    {
        // Corpses are walked in death order, so earlier bodies claim free slots first. One whose
        // intended slot is still free of living foes stays put.
        foreach (var corpse in remainsOrder.ToList())
        {
            if (!BattleTargeting.IsRemains(corpse) || corpse is not BattleEnemy e || !enemyUnits.Contains(e)) continue;
            var intended = corpse.RemainsSlot;
            if (intended.HasValue && !EnemySlotHasLivingFoe(intended.Value.Row, intended.Value.Column)) continue;
            int lane = intended?.Column ?? corpse.Position.Column;
            var slot = FreeRemainsSlot(corpse, lane);
            // With no free slot, the remains are consumed.
            if (slot == null) { ConsumeRemains(corpse, false); continue; } // board full: the body is gone, not stuck
            corpse.LayRemains(slot.Value.Row, slot.Value.Column);
            if (intended.HasValue) presenter.MoveRemains(corpse); else presenter.ShowRemains(corpse);
        }
    }

    // Where a corpse sits is enemy-side slot state; remains cannot stack.
    public bool EnemySlotHasRemains(int row, int column) => RemainsOn(row, column, null) != null;

    /// <summary>
    /// The except argument keeps a corpse from blocking its own slot.
    /// </summary>
    private BattleUnit RemainsOn(int row, int column, BattleUnit except) => enemyUnits.FirstOrDefault(e =>
        e != except && BattleTargeting.IsRemains(e) && e.RemainsSlot.HasValue &&
        e.RemainsSlot.Value.Row == row && e.RemainsSlot.Value.Column == column);

    /// <summary>
    /// A living, on-stage enemy blocks a cell when its span covers the column.
    /// </summary>
    private bool EnemySlotHasLivingFoe(int row, int column) => enemyUnits.Any(e =>
        e.IsAlive() && !e.IsRemovedFromBattle && !e.IsOffStage && e.Position != null &&
        e.Position.Row == row && e.OccupiesColumn(column));

    // Lane first, then nearest column, left before right on equal distance.
    private (int Row, int Column)? FreeRemainsSlot(BattleUnit corpse, int lane)
    {
        // The width covers wide enemies that reach past the base grid. For lane 2 in 5 columns the
        // column order is 2, 1, 3, 0, 4. Within each column the back row is tried first.
        int cols = Mathf.Max(BattleLayout.EnemyGridCols, enemyUnits.Where(e => e.Position != null).Select(e => e.Position.Column + e.ColumnSpan).DefaultIfEmpty(0).Max());
        foreach (int column in Enumerable.Range(0, cols).OrderBy(c => Mathf.Abs(c - lane)).ThenBy(c => c))
            for (int row = BattleLayout.EnemyGridRows - 1; row >= 0; row--)
                if (!EnemySlotHasLivingFoe(row, column) && RemainsOn(row, column, corpse) == null)
                    return (row, column);
        return null;
    }

    public void KillUnit(BattleUnit unit)
    {
        // Marks the unit dead and clears its charge, readiness and queue entries. Units still in
        // the battle leave remains, and enemy remains are queued for settling. Status removal runs
        // as its own coroutine, and pending charges are re-aimed last.
        DisarmBaselineForecastCache();
        BattleLog.Add(BattleLog.Kind.Death, unit.IsEnemy ? BattleLog.Name(unit) + " is defeated" : BattleLog.Name(unit) + " is knocked out");
        unit.CurrHP = 0;
        unit.barrier = 0f;
        unit.HasDied = true;
        if (!unit.IsRemovedFromBattle)
        {
            unit.LeaveRemains();
            if (unit.IsEnemy) remainsOrder.Add(unit);
        }
        // Tracked for wounding on victory even if later revived.
        if (unit is BattlePlayer cardBearer) fellThisBattle.Add(cardBearer);
        EpithetTracker.OnKilled(unit);
        StoryBattle.OnKilled(unit);
        unit.PendingCharge = null;
        unit.Cp = 0f;
        unit.Rp = 0f;

        readyQueue = new(readyQueue.Where(u => u != unit));
        chargeQueue = new(chargeQueue.Where(ai => ai.caster != unit));
        // Players aiming at the dead unit lose their remembered target.
        ClearLastTarget(unit);
        BattleSim.Start(this, RemoveStatusesOnDeath(unit));
        RefreshPendingTargets();
    }

    private void ClearLastTarget(BattleUnit unit)
    {
        if (unit == null) return;
        foreach (var bp in playerUnits)
        {
            if (bp.partyMember.LastTargetId == unit.UnitID)
            {
                bp.partyMember.LastTargetName = null;
                bp.partyMember.LastTargetId = -1;
            }
        }
    }

    private IEnumerator RemoveStatusesOnDeath(BattleUnit unit)
    {
        // Copies are iterated because removal changes the collections.
        if (unit == null) yield break;

        foreach (var removedStatus in new List<StatusInstance>(unit.member.AllStatuses.Values))
        {
            yield return unit.member.BattleRemoveStatus(removedStatus, unit, false, false, StatusEndReason.Death);
            DisarmBaselineForecastCache();
        }

        foreach (var sentStatus in new List<StatusInstance>(unit.SentStatuses))
        {
            // Statuses this unit applied to others are removed only when flagged for removal on
            // applier death.
            if (sentStatus == null || sentStatus.Header?.Json?.removalOnApplierDeath != true ||
                sentStatus.Target is not BattleUnit target) continue;
            yield return target.member.BattleRemoveStatus(sentStatus, target, false, false, StatusEndReason.Death);
            DisarmBaselineForecastCache();
        }
    }

    public bool IsEnemyPositionEmpty(int row, int column)
    {
        // Only living enemies block a cell, so remains do not.
        return !enemyUnits.Any(e => e.IsAlive() && e.Position.Row == row && e.OccupiesColumn(column));
    }

    private BattleEnemy SpawnEnemyInternal(string enemyId, int row, int column, bool animateIntro)
    {
        // Returns null when the cell is taken or the enemy id is unknown. Otherwise it builds the
        // enemy and places it, moving it forward when allowed. It registers the enemy, settles
        // corpses, shows it, and starts its load, anchored-marker and joined hooks without waiting
        // on them.
        if (!IsEnemyPositionEmpty(row, column))
        {
            Debug.LogWarning($"[BattleController] Cannot summon '{enemyId}' to occupied slot ({row},{column}).");
            return null;
        }

        EnemyHeader header = GameDatabase.Instance.GetEnemy(enemyId);
        if (header == null)
        {
            Debug.LogError("[BattleController] Enemy '" + enemyId + "' not found.");
            return null;
        }

        EnemyMember member = new EnemyMember();
        member.InitializeFromHeader(header);
        BattleEnemy enemy = new BattleEnemy(member);

        // Unauthored, unanchored summons slide forward into empty rows unless their lane holds an anchored foe.
        EnemySlotJson slot = AuthoredSlot(header.Id, row, column);
        // Only summons without an authored slot and not anchored move forward. A wide enemy moves
        // only while every column it covers is empty in the row ahead. For example, a summon at
        // row 2 with rows 1 and 0 empty lands in row 0.
        if (slot == null && !enemy.IsAnchored)
        {
            List<int> lanes = Enumerable.Range(column, enemy.ColumnSpan).ToList();
            if (!lanes.Any(LaneHoldsAnchored))
            {
                while (row > 0 && lanes.All(c => IsEnemyPositionEmpty(row - 1, c)))
                    row--;
            }
        }

        // Without an authored slot, float.MinValue is passed for the custom coordinates.
        enemy.SetPosition(Side.Enemy, row, column,
            slot != null ? slot.customX : float.MinValue,
            slot != null ? slot.customY : float.MinValue);
        enemy.InitializeID();
        enemyUnits.Add(enemy);
        allUnits.Add(enemy);
        // Appended to the end of the roster.
        roster.Add(enemy);
        SettleRemains();
        ProfileService.NotifyEnemyEncountered(member.EnemyID);
        BattleLog.Add(BattleLog.Kind.Unit, BattleLog.Name(enemy) + " joins the battle");

        presenter.AddUnit(enemy);
        if (animateIntro) presenter.PlayUnitIntroAsync(enemy);
        else presenter.SnapActorToPosition(enemy);
        UpdateForecast();

        if (LuaEnemyBehaviorExecutor.Instance != null)
            LuaEnemyBehaviorExecutor.Instance.Run(LuaEnemyBehaviorExecutor.Instance.RunOnLoad(enemy));
        if (enemy.IsAnchored && LuaExecutor.Instance != null)
            LuaExecutor.Instance.Run(ShowAnchoredMarker(enemy));
        if (LuaExecutor.Instance != null)
            LuaExecutor.Instance.Run(LuaHookDispatcher.Run("onUnitJoined", enemy));

        return enemy;
    }

    /// <summary>
    /// Matches a formation slot by cell and by the enemy its id resolves to. Returns null when
    /// there is no formation, no slot list, or no match.
    /// </summary>
    private static EnemySlotJson AuthoredSlot(string enemyId, int row, int column)
    {
        string formationId = ExpeditionState.Instance?.currentFormation;
        if (string.IsNullOrEmpty(formationId)) return null;
        FormationHeader formation = GameDatabase.Instance.GetFormation(formationId);
        List<EnemySlotJson> slots = formation?.Json?.enemySlots;
        if (slots == null) return null;
        return slots.FirstOrDefault(s =>
            s != null && s.row == row && s.column == column &&
            GameDatabase.Instance.GetEnemy(s.enemyId)?.Id == enemyId);
    }

    public BattleEnemy SummonEnemy(string enemyId, int row, int column)
    {
        return SpawnEnemyInternal(enemyId, row, column, true);
    }

    public BattleEnemy SpawnEnemyImmediate(string enemyId, int row, int column)
    {
        return SpawnEnemyInternal(enemyId, row, column, false);
    }

    private static IEnumerator ShowAnchoredMarker(BattleUnit unit)
    {
        // Skipped for non-enemies, unanchored or dead enemies, or an enemy that already has the
        // marker.
        if (unit is not BattleEnemy enemy || !enemy.IsAnchored || !enemy.IsAlive() || enemy.member.HasStatus(AnchoredStatusId))
            yield break;

        StatusHeader header = GameDatabase.Instance.GetStatus(AnchoredStatusId);
        if (header == null) yield break;

        yield return enemy.member.BattleApplyStatus(new StatusInstance(header), enemy, enemy, true);
    }

    private bool LaneHoldsAnchored(int column)
    {
        // Only units on the roster and on stage count.
        return enemyUnits.Any(e => roster.Contains(e) && !e.IsOffStage && e.IsAnchored && e.OccupiesColumn(column));
    }

    /// <summary>
    /// Packs the lane toward row 0 in row order, unless an anchored enemy holds it. For example,
    /// survivors in rows 1 and 2 move to rows 0 and 1. Pending charges are re-aimed after each
    /// move, and onRowChange fires after all moves for units still alive.
    /// </summary>
    private IEnumerator AdvanceEnemyColumn(int column)
    {
        List<BattleEnemy> lane = enemyUnits
            .Where(e => roster.Contains(e) && !e.IsOffStage && e.Position.Column == column)
            .OrderBy(e => e.Position.Row)
            .ToList();
        if (LaneHoldsAnchored(column)) yield break;

        int targetRow = 0;
        var moved = new List<(BattleUnit unit, int fromRow, int toRow)>();
        foreach (BattleEnemy enemy in lane)
        {
            if (enemy.Position.Row != targetRow)
            {
                BattleLog.Add(BattleLog.Kind.Unit, BattleLog.Name(enemy) + " moves up to the " + BattleLog.Row(enemy, targetRow));
                moved.Add((enemy, enemy.Position.Row, targetRow));
                enemy.ChangeRow(targetRow);
                RefreshPendingTargets();
                yield return presenter.MoveEnemyToRow(enemy, targetRow);
            }
            targetRow++;
        }

        foreach (var (unit, fromRow, toRow) in moved)
        {
            if (unit.IsAlive() && !unit.IsRemovedFromBattle)
                yield return LuaHookDispatcher.Run("onRowChange", unit, fromRow, toRow);
        }
    }

    /// <summary>
    /// An id known as an action becomes an active sigil before the passive table is checked.
    /// Unknown ids are logged and skipped.
    /// </summary>
    public static List<Sigil> BuildSigilsFromIds(IEnumerable<string> ids)
    {
        var sigils = new List<Sigil>();
        foreach (string id in ids)
        {
            if (GameDatabase.Instance.GetAction(id) != null)
                sigils.Add(new Sigil { Type = Sigil.SigilType.Active, SigilId = id });
            else if (GameDatabase.Instance.GetPassive(id) != null)
                sigils.Add(new Sigil { Type = Sigil.SigilType.Passive, SigilId = id });
            else
                Debug.LogWarning("Sigil '" + id + "' not found in ActionDb or PassiveDb");
        }
        return sigils;
    }

    /// <summary>
    /// Runs the end hooks and handlers, removes every status from the players, and copies
    /// persistent action variables back to known actions. It deactivates temporary actions and
    /// forgets remembered targets. Holdover state is cleared only on a win.
    /// </summary>
    private IEnumerator HandleBattleEnd(bool victory)
    {
        if (victory) HoldoverRule.ForgetAll(ExpeditionState.Instance);

        yield return LuaHookDispatcher.Run("onBattleEnd", victory);

        if (OnBattleEnd != null)
        {
            foreach (Func<bool, IEnumerator> handler in OnBattleEnd.GetInvocationList())
                yield return handler(victory);
        }

        foreach (BattlePlayer player in playerUnits)
        {
            foreach (var status in new List<StatusInstance>(player.member.AllStatuses.Values))
                yield return player.member.BattleRemoveStatus(status, player, false, false, StatusEndReason.BattleEnd);
        }

        foreach (BattlePlayer player in playerUnits)
            presenter.PlayReadyAnimation(player);

        // Carry persistent action variables back to the known actions; temporary ones are deactivated.
        foreach (BattlePlayer player in playerUnits)
        {
            foreach (var pair in player.ActiveActions)
            {
                if (!player.member.AllKnownActions.TryGetValue(pair.Key, out ActionMember known)) continue;
                foreach (var variable in pair.Value.persistentVariables)
                    known.persistentVariables[variable.Key] = variable.Value;
                if (known.isTemporary) known.isActive = false;
            }
        }

        ClearAllLastTargets();
    }

    private void ClearAllLastTargets()
    {
        foreach (var bp in playerUnits)
        {
            bp.partyMember.LastTargetName = null;
            bp.partyMember.LastTargetId = -1;
        }
    }

    /// <summary>
    /// Players then enemies, with spawned enemies appended. The clock and forecasts run over this
    /// list.
    /// </summary>
    private List<BattleUnit> allUnits = new List<BattleUnit>();
    // Derived arrangement of allUnits; computed after a formation is set.
    private readonly List<BattleUnit> roster = new List<BattleUnit>();
    /// <summary>
    /// Filled by the clock, sorted before each dequeue.
    /// </summary>
    public Queue<BattleUnit> readyQueue = new Queue<BattleUnit>();
    private BattleUnit queuedFirst;   // sorted ahead of the others until its turn is taken
    public Queue<ActionInstance> chargeQueue = new Queue<ActionInstance>();
    /// <summary>
    /// Unit to the step counter value at which its crowd-control skip ended.
    /// </summary>
    private readonly Dictionary<BattleUnit, int> crowdControlEndedAt = new();
    /// <summary>
    /// Units whose charge setup is still running. BattleLoop treats a non-empty list as busy.
    /// </summary>
    private readonly List<BattleUnit> chargesStarting = new();
    private TurnForecaster turnForecaster = new TurnForecaster();
    private readonly List<PartyMember> _leveledMembers = new List<PartyMember>();
    private readonly List<PartyMember> _jobLeveledMembers = new List<PartyMember>();
    /// <summary>
    /// Players knocked out at least once this battle.
    /// </summary>
    private readonly HashSet<BattlePlayer> fellThisBattle = new();
    /// <summary>
    /// Enemy corpses in death order. SettleRemains walks this order.
    /// </summary>
    private readonly List<BattleUnit> remainsOrder = new();
    // Actions re-targeting must leave alone while they resolve.
    private readonly HashSet<ActionInstance> resolvingActions = new();
    /// <summary>
    /// One entry per executed action with an id: caster, source and the aim before hooks changed
    /// it.
    /// </summary>
    private readonly List<(BattleUnit caster, IActionSource action, List<BattleUnit> targets)> actionHistory = new();
    /// <summary>
    /// Rates reused within one clock frame, cleared at the start of each UpdateTimeForAllUnits.
    /// </summary>
    private readonly TimeForecastUtils.RateCache timeAdvanceRates = new();

    public enum HitType
    {
        PHYSICAL,
        MISS,
        IMMUNE,
        MAGIC,
        HEAL,
        TRUE,
        // Not chosen by the strike: the attacker's own hit type decides.
        DEFAULT
    }
}
