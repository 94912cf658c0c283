/*
 * Chooses a map config (a per-act JSON file or a built-in default), shows the run's saved map or
 * generates a seeded one, and hands off pending post-battle events from the expedition state one
 * at a time. Start loads config and map, then saves and syncs profile progress, unless a battle
 * retry is running, in which case Update holds back. Each frame Update asks NextPending for the
 * highest-precedence item and starts its Present method. Each Present method sets
 * presentingPending and locks the map tracker, and clears both in its final callback, so chains
 * never overlap. Act-clear and rift callbacks reload config and regenerate the map when the state
 * no longer holds one.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Map
{
    /// <summary>Manages map loading, generation, saving</summary>
    public class MapManager : MonoBehaviour
    {
        [Header("Config Loading")]
        [SerializeField] private bool preferJsonConfig = true;
        /// <summary>
        /// Base path for act 1. For later acts ResolveConfigPath swaps ".json" for "_actN.json"
        /// (act 3 gives "Settings/slaymap_config_act3.json") and falls back to this path when that
        /// file does not exist.
        /// </summary>
        [SerializeField] private string jsonConfigPath = "Settings/slaymap_config.json";

        /// <summary>
        /// If set in the inspector, EnsureConfig keeps it unless called with forceReload.
        /// </summary>
        public MapConfig config;

        // Event shown while boss rewards are pending.
        public const string BossRewardEventId = "boss_reward";

        // Event shown after the job mastery celebration.
        public const string JobMasteryEventId = "job_mastered";

        // Event shown when an act is cleared.
        public const string ActClearEventId = "act_clear";

        // Event shown before the twin finale boss fight.
        public const string TwinFinaleEventId = "twin_finale";
        public MapView view;
        /// <summary>
        /// After loading or saving, this is the same Map object as ExpeditionState.currentSlayMap.
        /// </summary>
        public Map CurrentMap { get; private set; }

        /// <summary>
        /// True from the start of a Present chain until its last callback; while set, Update starts
        /// nothing.
        /// </summary>
        private bool presentingPending;
        // Set while a retried battle runs; pending events wait until it resolves.
        private bool awaitingBattle;

        private void Start()
        {
            // Config must exist first, because generation in LoadOrGenerateMap reads it.
            EnsureConfig();
            LoadOrGenerateMap();

            // During a retry nothing is saved here, and Update waits for the battle before
            // presenting anything.
            if (RunLauncher.IsRetryingBattle) { awaitingBattle = true; return; }
            RunSaveService.Save();
            // Bring the ledger current for runs interrupted before a progress event.
            ProfileService.SyncRunProgress();
            ProfileService.FlushIfDirty();
        }

        private void Update()
        {
            if (awaitingBattle)
            {
                // Wait until the retried battle is over and the tracker is unlocked again.
                if (RunLauncher.IsRetryingBattle || (MapPlayerTracker.Instance != null && MapPlayerTracker.Instance.Locked)) { return; }
                // presentingPending is also cleared so a chain that handed off to a battle (the
                // twin finale boss) is released once the battle ends.
                awaitingBattle = false;
                presentingPending = false;
            }
            if (presentingPending) return;
            ExpeditionState state = ExpeditionState.Instance; if (state == null) return;
            // At most one chain starts per call; the chosen Present method sets presentingPending,
            // so later frames return early until it finishes.
            switch (NextPending(state, CurrentMap))
            {
                case Pending.BossReward: PresentPendingBossReward(); break;
                case Pending.TwinFinale:
                // Both cases run the same chain, so an interrupted finale shows its event again
                // and re-enters the boss fight.
                case Pending.TwinFinaleUnfinished: PresentTwinFinale(); break;
                case Pending.RiftOpening: PresentRiftOpening(); break;
                case Pending.RunVictory: PresentRunVictory(); break;
                case Pending.ActClear: PresentPendingActClear(); break;
                case Pending.JobMastery:
                    // Only on a settled map, never over a battle or a scene transition.
                    if (MapSettled()) PresentJobMastery();
                    break;
            }
        }

        // Precedence for the field-to-pending handoff.
        public enum Pending { None, BossReward, JobMastery, TwinFinale, RiftOpening, RunVictory, ActClear, TwinFinaleUnfinished }

        /// <summary>
        /// Checks run in a fixed order: boss reward, job mastery, twin finale start, rift opening,
        /// run victory, act clear, unfinished finale. Example: a final-act clear with stages 0 and
        /// the twin finale ascension active gives TwinFinale; the same clear without that ascension
        /// and without a rift opening gives RunVictory. A null state gives None.
        /// </summary>
        public static Pending NextPending(ExpeditionState state, Map map)
        {
            if (state == null) return Pending.None;
            if (state.PendingBossRewardIds.Count > 0) return Pending.BossReward;
            // A clear that ends the run goes to victory ahead of mastery.
            if (!PendingClearEndsRun(state) && JobMastery.PendingMember() != null) return Pending.JobMastery;
            // The final act's clear opens the twin finale when it is active and not yet begun.
            if (state.PendingActClear && state.IsFinalAct && state.TwinFinaleStage == 0 && state.RiftStage == 0
                && Ascension.Has(TwinFinaleEventId)) return Pending.TwinFinale;
            // Reached only when the twin finale did not apply.
            if (state.PendingActClear && Rift.Opens(state)) return Pending.RiftOpening;
            if (PendingClearEndsRun(state)) return Pending.RunVictory;
            if (state.PendingActClear) return Pending.ActClear;
            if (IsTwinFinaleUnfinished(state, map)) return Pending.TwinFinaleUnfinished;
            return Pending.None;
        }
        /// <summary>
        /// True only while an act clear is pending and that clear ends the run.
        /// </summary>
        public static bool PendingClearEndsRun(ExpeditionState state) => state != null && state.PendingActClear && ClearEndsRun(state);
        /// <summary>
        /// The run ends on a final-act clear unless the twin finale (same condition NextPending
        /// uses) or a rift follows it.
        /// </summary>
        public static bool ClearEndsRun(ExpeditionState state) =>
            state != null && state.IsFinalAct
            && !(state.TwinFinaleStage == 0 && state.RiftStage == 0 && Ascension.Has(TwinFinaleEventId))
            && !Rift.Opens(state);

        // The finale was begun but its boss fight not finished while the player stands on the boss node.
        static bool IsTwinFinaleUnfinished(ExpeditionState state, Map map)
        {
            // Stage 1 means the finale event ran; any rift stage or a non-final act excludes this
            // case.
            if (state.TwinFinaleStage != 1 || state.RiftStage > 0 || !state.IsFinalAct) return false;
            if (map?.path == null || map.path.Count == 0) return false;
            Node boss = map.GetBossNode();
            // The finale counts as unfinished only when the last entry of map.path is the boss
            // node's point.
            return boss != null && map.path[map.path.Count - 1] == boss.point;
        }

        // The twin finale: its event, then the boss fight.
        void PresentTwinFinale()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = true;
            ExpeditionState state = ExpeditionState.Instance;
            // Stage 1 and the cleared pending flag are saved before the event, so a reload during
            // it no longer sees a fresh finale and can only return through the unfinished check.
            state.TwinFinaleStage = 1;
            state.PendingActClear = false;
            RunSaveService.Save();
            EventScreenController.Show(TwinFinaleEventId, () =>
            {
                // When the boss fight starts, awaitingBattle makes Update wait for it and then
                // clear presentingPending.
                if (MapPlayerTracker.EnterTwinFinaleBoss()) awaitingBattle = true;
                else
                {
                    // If the boss cannot be entered, the clear is pending again; with the stage
                    // already 1, NextPending now skips TwinFinale and falls to the rift, victory
                    // or act-clear cases.
                    state.PendingActClear = true;
                    presentingPending = false;
                    if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = false;
                }
            });
        }

        void PresentRunVictory()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = true;
            // Nothing unlocks the tracker or clears presentingPending here, so no further event
            // starts in this scene.
            GameOverWindow.ShowVictory();
        }

        void PresentRiftOpening()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = true;
            // The cleared act is read before the event, which can advance CurrentAct; a null state
            // or act 0 counts as act 1.
            int clearedAct = Mathf.Max(1, ExpeditionState.Instance?.CurrentAct ?? 1);
            EventScreenController.Show("rift_open", () =>
            {
                ExpeditionState state = ExpeditionState.Instance;
                // The event has entered the rift when RiftStage is above zero and the saved map
                // was cleared.
                bool enteringRift = state != null && state.RiftStage > 0 && state.currentSlayMap == null;
                if (enteringRift)
                {
                    EnsureConfig(true);
                    LoadOrGenerateMap();
                    MapPlayerTracker.Instance?.CenterOnCurrentNode(false);
                }
                // Passing 0 when no rift was entered; the tracker is unlocked only in this
                // callback.
                StoryInterludes.ActChanged(enteringRift ? state.CurrentAct : 0, () =>
                {
                    presentingPending = false;
                    if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = false;
                });
                // Without a rift entry, nothing is saved or reported to the profile.
                if (!enteringRift) return;
                RunSaveService.Save();
                ProfileService.NotifyActCleared(clearedAct);
                ProfileService.NotifyRiftEntered();
                ProfileService.NotifyRunWon();
                // A won ascension unlocks the next level for the rift.
                if (ProfileService.NotifyAscensionWon(state.AscensionLevel))
                    state.RiftUnlockedAscension = Ascension.Clamp(state.AscensionLevel + 1);
                // Saved again so RiftUnlockedAscension is stored.
                RunSaveService.Save();
                ProfileService.SyncRunProgress();
                ProfileService.FlushIfDirty();
            });
        }

        // The boss-era chains must open from a settled map; a map scene mid-switch
        // (retry chained from a battle win, mid-transition save) would otherwise open
        // an event or the celebration over a fight already in flight.
        static bool MapSettled()
        {
            // An open battle screen, a running transition or a locked tracker each count as
            // unsettled; a missing tracker does not.
            if (ScreenHost.IsOpen(GameScreen.Battle)) return false;
            if (TransitionManager.Instance != null && TransitionManager.Instance.InTransition) return false;
            return MapPlayerTracker.Instance == null || !MapPlayerTracker.Instance.Locked;
        }

        // Pending job mastery blocks the field menu unless an event screen is already taking input.
        public static bool BlocksFieldMenu
        {
            get
            {
                ExpeditionState state = ExpeditionState.Instance;
                // No block when the run is ending (victory goes first) or no member awaits
                // mastery.
                if (state == null || PendingClearEndsRun(state) || JobMastery.PendingMember() == null) return false;
                EventScreenController current = EventScreenController.Instance;
                return current == null || !current.IsTakingInput;
            }
        }

        // The mastery celebration plays first, then the event names the new job.
        void PresentJobMastery()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = true;
            // The member is read at presentation time, and the event screen opens only after the
            // celebration's callback.
            JobMasteryCelebration.Play(JobMastery.PendingMember(), () =>
                EventScreenController.Show(JobMasteryEventId, () =>
                {
                    presentingPending = false;
                    if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = false;
                }));
        }

        void PresentPendingBossReward()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = true;
            EventScreenController.Show(BossRewardEventId, () =>
            {
                presentingPending = false;
                if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = false;
            });
        }

        void PresentPendingActClear()
        {
            presentingPending = true;
            if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = true;
            // Captured before the event for the same reason as in PresentRiftOpening.
            int clearedAct = Mathf.Max(1, ExpeditionState.Instance?.CurrentAct ?? 1);
            EventScreenController.Show(ActClearEventId, () =>
            {
                ExpeditionState state = ExpeditionState.Instance;
                // Regenerate whenever the run has moved on to a new act and holds no map.
                bool eraChanged = state != null && state.currentSlayMap == null;
                if (eraChanged)
                {
                    EnsureConfig(true);
                    LoadOrGenerateMap();
                    MapPlayerTracker.Instance?.CenterOnCurrentNode(false);
                }
                // The tracker is unlocked only once the interlude callback runs.
                StoryInterludes.ActChanged(eraChanged ? state.CurrentAct : 0, () =>
                {
                    presentingPending = false;
                    if (MapPlayerTracker.Instance != null) MapPlayerTracker.Instance.Locked = false;
                });
                // Saved after any regeneration, so the new act's map, already put into state by
                // GenerateNewMap, is stored.
                RunSaveService.Save();
                ProfileService.NotifyActCleared(clearedAct);
                ProfileService.SyncRunProgress();
                ProfileService.FlushIfDirty();
            });
        }

        private string ResolveConfigPath()
        {
            // A null state or an act below 1 counts as act 1.
            int act = ExpeditionState.Instance != null ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct) : 1;
            if (act <= 1) return jsonConfigPath;

            string actPath = jsonConfigPath.Replace(".json", $"_act{act}.json");
            return MapConfigJsonLoader.Exists(actPath) ? actPath : jsonConfigPath;
        }

        private void EnsureConfig(bool forceReload = false)
        {
            // Even an existing config is registered with the view, so a config set in the
            // inspector joins the pool.
            if (config != null && !forceReload)
            {
                EnsureViewConfigRegistration(config);
                return;
            }

            if (preferJsonConfig)
            {
                string configPath = ResolveConfigPath();
                // A null result from the loader falls through to the runtime default below.
                config = MapConfigJsonLoader.LoadFromStreamingAssets(configPath);
                if (config != null)
                {
                    EnsureViewConfigRegistration(config);
                    return;
                }
            }

            // Runtime default: a blueprint for each NodeType, five random node types, 3–4 starting
            // nodes, 2–3 pre-boss nodes, 2 extra paths and the five layers built below.
            config = ScriptableObject.CreateInstance<MapConfig>();
            config.name = "RuntimeDefaultMapConfig";
            config.nodeBlueprints = BuildRuntimeBlueprints();
            config.randomNodes = new List<NodeType>
            {
                NodeType.MinorEnemy,
                NodeType.RestSite,
                NodeType.Treasure,
                NodeType.Store,
                NodeType.Mystery
            };

            config.numOfStartingNodes = new IntMinMax { min = 3, max = 4 };
            config.numOfPreBossNodes = new IntMinMax { min = 2, max = 3 };
            config.extraPaths = 2;
            config.layers = BuildRuntimeLayers();
            EnsureViewConfigRegistration(config);
        }

        /// <summary>Configs loaded at runtime must join the view's config pool.</summary>
        void EnsureViewConfigRegistration(MapConfig cfg)
        {
            if (view == null || cfg == null) return;
            // Creates the pool if the view has none yet.
            view.allMapConfigs ??= new List<MapConfig>();
            // The Contains check keeps repeated EnsureConfig calls from adding the same config
            // twice.
            if (!view.allMapConfigs.Contains(cfg)) view.allMapConfigs.Add(cfg);
        }

        private static List<NodeBlueprint> BuildRuntimeBlueprints()
        {
            var blueprints = new List<NodeBlueprint>();
            // One blueprint per enum value, named after that value.
            foreach (NodeType type in System.Enum.GetValues(typeof(NodeType)))
            {
                NodeBlueprint bp = ScriptableObject.CreateInstance<NodeBlueprint>();
                bp.name = type.ToString();
                bp.nodeType = type;
                // MapView resolves node icon sprites by NodeType, so keep runtime fallback sprite null.
                bp.sprite = null;
                blueprints.Add(bp);
            }
            return blueprints;
        }

        private static List<MapLayer> BuildRuntimeLayers()
        {
            // Four MinorEnemy layers 4–5 apart, with randomizeNodes rising 0, 0.5, 0.55, 0.6, then
            // a Boss layer 5–6 apart with no position or node randomization.
            return new List<MapLayer>
            {
                new MapLayer
                {
                    nodeType = NodeType.MinorEnemy,
                    distanceFromPreviousLayer = new FloatMinMax { min = 4f, max = 5f },
                    nodesApartDistance = 2.2f,
                    randomizePosition = 0.15f,
                    randomizeNodes = 0f
                },
                new MapLayer
                {
                    nodeType = NodeType.MinorEnemy,
                    distanceFromPreviousLayer = new FloatMinMax { min = 4f, max = 5f },
                    nodesApartDistance = 2.2f,
                    randomizePosition = 0.2f,
                    randomizeNodes = 0.5f
                },
                new MapLayer
                {
                    nodeType = NodeType.MinorEnemy,
                    distanceFromPreviousLayer = new FloatMinMax { min = 4f, max = 5f },
                    nodesApartDistance = 2.2f,
                    randomizePosition = 0.2f,
                    randomizeNodes = 0.55f
                },
                new MapLayer
                {
                    nodeType = NodeType.MinorEnemy,
                    distanceFromPreviousLayer = new FloatMinMax { min = 4f, max = 5f },
                    nodesApartDistance = 2.2f,
                    randomizePosition = 0.2f,
                    randomizeNodes = 0.6f
                },
                new MapLayer
                {
                    nodeType = NodeType.Boss,
                    distanceFromPreviousLayer = new FloatMinMax { min = 5f, max = 6f },
                    nodesApartDistance = 2f,
                    randomizePosition = 0f,
                    randomizeNodes = 0f
                }
            };
        }

        /// <summary>Shows the run's saved map, or generates a new one when none is saved.</summary>
        private void LoadOrGenerateMap()
        {
            // A null state or a null saved map leads to generation.
            Map saved = ExpeditionState.Instance?.currentSlayMap;
            if (saved != null)
            {
                // The saved map is shown as is, without regenerating or saving it.
                CurrentMap = saved;
                view.ShowMap(CurrentMap);
                MapPlayerTracker.Instance?.CenterOnCurrentNode(false);
                return;
            }

            GenerateNewMap();
        }

        public void GenerateNewMap()
        {
            int act = ExpeditionState.Instance != null
                ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct) : 1;
            // A null seed makes GenerateForRun generate without seeding and without marking a
            // burning elite.
            Map map = GenerateForRun(config, ExpeditionState.Instance?.seed, act);
            CurrentMap = map;

            // The map goes into the run state before it is shown.
            SaveMap();
            view.ShowMap(map);
            MapPlayerTracker.Instance?.CenterOnCurrentNode(false);
        }

        /// <summary>Deterministic even when MapGenerator uses global Random.
        /// Restores Unity's random stream after generation so tile hue rolls stay varied per session.
        /// The burning elite is picked from the run seed as well.</summary>
        public static Map GenerateForRun(MapConfig config, string runSeed, int act)
        {
            // Without a seed, generation uses the current Random stream unchanged.
            if (string.IsNullOrEmpty(runSeed)) return MapGenerator.GetMap(config);
            // The outer stream is saved so the finally block can restore it even if generation
            // throws.
            Random.State outer = Random.state;
            try
            {
                // The seed is derived from the run seed and the act, so each act gets its own map
                // and regenerating the same act gives the same map.
                Random.InitState(ExpeditionRNG.DeriveSeed(runSeed, $"SlayMap|act{act}"));
                Map map = MapGenerator.GetMap(config);
                MarkBurningElite(map, runSeed, act);
                return map;
            }
            finally { Random.state = outer; }
        }

        static void MarkBurningElite(Map map, string runSeed, int act)
        {
            ExpeditionState state = ExpeditionState.Instance;
            // Skipped when the map has no nodes, shards are not offered, or the party already
            // holds "crystal_fire".
            if (map?.nodes == null || !Rift.ShardsOffered(state) || state.HasKeyItem("crystal_fire")) return;
            // Sorting by y then x makes the index independent of the order of map.nodes.
            List<Node> elites = map.nodes.Where(n => n.nodeType == NodeType.EliteEnemy)
                .OrderBy(n => n.point.y).ThenBy(n => n.point.x).ToList();
            if (elites.Count == 0) return;
            // The index comes from the run seed keyed by act, with the range 0 to elites.Count, so
            // the same elite burns each time the act's map is regenerated.
            int pick = ExpeditionRNG.KeyedInt(runSeed, $"SlayMap|act{act}|burning", 0, elites.Count);
            elites[pick].burning = true;
        }

        /// <summary>Persist current map to RunData</summary>
        public void SaveMap()
        {
            // Without a state there is nowhere to store the map, and the call does nothing.
            if (ExpeditionState.Instance != null)
            {
                ExpeditionState.Instance.currentSlayMap = CurrentMap;
            }
        }
    }
}
