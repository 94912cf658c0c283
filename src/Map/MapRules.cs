using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// The SLAY map's decision rules as pure functions of (state in -> verdict out), with zero
    /// Unity objects in them. The scene talks to it through thin shims such as
    /// <see cref="MapPlayerTracker.CanSelectNode"/>. What this class does not touch - scene loads,
    /// scroll animation, the input latch, anything holding a MonoBehaviour - remains the scene's job.
    /// </summary>
    public static class MapRules
    {
        public const string DefaultConfigPath = "Settings/slaymap_config.json";
        public const string ReturningHeroEventId = "returning_hero";
        public const string RestSiteEventId = "rest_site";
        public const string RecruitCampEventId = "recruit_camp";
        public const string StoreEventId = "store";
        public const string TreasureEventId = "treasure_chest";
        public const string ShopPoolId = "act1_shop";
        /// <summary>The current act's mystery pool, falling back to act 1's when the act's
        /// pool has no events.</summary>
        private static string MysteryEventPoolId
        {
            // Example: act 2 uses act2_mystery if that pool has events, and otherwise falls back
            // to act1_mystery.
            get
            {
                string pool = $"act{Act}_mystery";
                return EventPools.GetPoolEvents(pool).Count > 0 ? pool : "act1_mystery";
            }
        }

        /// <summary>
        /// A missing state, or an act value below 1, is treated as act 1.
        /// </summary>
        private static int Act => ExpeditionState.Instance != null
            ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct)
            : 1;

        /// <summary>
        /// The config file for the current act. Act 1 uses the plain file, and later acts read
        /// their own <c>slaymap_config_act2.json</c> when it exists. A missing file falls back to
        /// the plain one.
        /// </summary>
        public static string ConfigPath(string basePath = DefaultConfigPath)
        {
            int act = Act;
            if (act <= 1) return basePath;

            // Example: for act 3, Settings/slaymap_config.json becomes
            // Settings/slaymap_config_act3.json.
            string actPath = basePath.Replace(".json", $"_act{act}.json");
            return MapConfigJsonLoader.Exists(actPath) ? actPath : basePath;
        }

        public static MapConfig LoadConfig()
            => MapConfigJsonLoader.LoadFromStreamingAssets(ConfigPath());

        /// <summary>
        /// Generate the expedition's map from the run seed and act and publish it as the
        /// current SLAY map.
        /// </summary>
        public static Map GenerateMap(MapConfig config)
        {
            ExpeditionState state = ExpeditionState.Instance;
            // The map is built from the run seed and act, so the same seed and act rebuild the
            // same map.
            var map = MapManager.GenerateForRun(config, state?.seed, Act);
            if (state != null) state.currentSlayMap = map;
            return map;
        }

        /// <summary>True when <paramref name="node"/> is the store the player is currently
        /// standing on - the only store node reachable without a move.</summary>
        public static bool IsCurrentStore(Map map, Node node)
            => node != null && map?.path != null && map.path.Count > 0
                && node.nodeType == NodeType.Store
                && node.point.Equals(map.path[map.path.Count - 1]);

        /// <summary>
        /// One step of reachability: <paramref name="from"/>'s outgoing edges are followed
        /// first, and only then the Winged Boots shortcut - a jump straight up one row, usable
        /// while charges remain. The single home of the rule, so the reachability display can
        /// never drift from what the click handler accepts.
        /// </summary>
        public static bool IsReachable(Node from, Node to)
        {
            if (from == null || to == null) return false;
            // A normal edge always wins, so a step along one never spends a boots charge.
            if (from.outgoing.Any(point => point.Equals(to.point))) return true;

            // The boots allow any node exactly one row up, with no limit on column, while at least
            // one charge remains. Reachability itself never spends a charge.
            return to.point.y == from.point.y + 1
                && ExpeditionState.Instance != null
                && ExpeditionState.Instance.HasKeyItem("winged_boots")
                && ExpeditionState.Instance.GetCounter("winged_boots_charges") > 0;
        }

        /// <summary>
        /// The whole selection gate, in priority order: lesson locks, the first row on an
        /// empty path, the store the player is standing on, and reachability from the
        /// current node.
        /// </summary>
        public static bool CanStep(Map map, Node node)
        {
            if (node == null || map?.path == null) return false;
            if (EquipLesson.Locks) return false;
            // On an empty path, only row 0 nodes are selectable, and this check comes ahead of any
            // reachability test.
            if (map.path.Count == 0) return node.point.y == 0;
            if (IsCurrentStore(map, node)) return true;

            // If the path's last point has no matching node, nothing is selectable.
            Node current = map.GetNode(map.path.Last());
            return current != null && IsReachable(current, node);
        }

        /// <summary>
        /// Every node the player could step onto right now, in row-major order.
        /// </summary>
        public static System.Collections.Generic.List<Node> Selectable(Map map)
            => map?.nodes == null
                ? new System.Collections.Generic.List<Node>()
                : map.nodes.Where(n => CanStep(map, n)).OrderBy(n => n.point.y).ThenBy(n => n.point.x).ToList();

        /// <summary>
        /// Everything that must happen BEFORE entering <paramref name="node"/>: the save point
        /// and, for a Winged Boots jump, the charge spend.
        /// </summary>
        public static void BeforeStep(Map map, Node node)
        {
            // Save before entering the node, so an application killed mid-fight
            // resumes on the map instead of replaying the encounter.
            RunSaveService.Save();

            // The profile is synced after the run save so it reflects the same save point.
            ProfileService.SyncRunProgress();
            ProfileService.FlushIfDirty();

            // A step that doesn't follow an edge from the current node spends a
            // Winged Boots charge.
            if (map?.path == null || map.path.Count == 0 || node == null) return;
            Node current = map.GetNode(map.path.Last());
            if (current == null) return;
            // This mirrors CanStep: an edge step or re-entering the current store is free, and any
            // other accepted step must be the boots jump.
            if (IsCurrentStore(map, node) || current.outgoing.Any(point => point.Equals(node.point))) return;

            ExpeditionState.Instance?.TryConsumeCounter("winged_boots_charges");
        }

        /// <summary>
        /// Append <paramref name="node"/> to the map's path and count the step.
        /// </summary>
        public static void StepOnto(Map map, Node node)
        {
            // No null checks are made here. The callers must have already passed CanStep with a
            // live map.
            map.path.Add(node.point);

            var state = ExpeditionState.Instance;
            if (state == null) return;
            state.currentSlayMap = map;
            // This is incremented after the append, which is why Floor subtracts one.
            state.currentFloorNumber++;
        }

        // --- Node selection -> scene entry policy ---------------------------------

        /// <summary>
        /// Floor for pool selection: the floor counter has already been advanced onto the
        /// node, hence the one-back correction.
        /// </summary>
        private static int Floor => Mathf.Max(0, (ExpeditionState.Instance?.currentFloorNumber ?? 1) - 1);

        /// <summary>The single home of rolling what entering <paramref name="node"/> sets up:
        /// which encounter, which event, which shop - and the one gate that wraps an
        /// event in the recruit camp. <see cref="MapPlayerTracker"/> renders the verdict.
        /// Encounter rolls and event rolls consume RNG, so callers should go through this
        /// method rather than reaching for <see cref="FormationPools"/> or
        /// <see cref="EventPools"/> on their own.</summary>
        public static Entry Resolve(Node node)
        {
            switch (node.nodeType)
            {
                case NodeType.MinorEnemy:
                    return Fight(FormationPools.GetRandomSlayMapFormation(Floor));

                case NodeType.EliteEnemy:
                    return Fight(FormationPools.GetRandomEliteFormationForSlayMap(Floor));

                case NodeType.Boss:
                    return Fight(BossChoice());

                case NodeType.Recruit:
                {
                    var state = ExpeditionState.Instance;
                    // The camp event runs only while the shards are offered and the earth
                    // crystal is not yet held; otherwise go straight to the recruits.
                    return Rift.ShardsOffered(state) && !state.HasKeyItem("crystal_earth")
                        ? new Entry(EntryKind.Event, RecruitCampEventId, thenRecruit: true)
                        : new Entry(EntryKind.Recruit, null);
                }

                case NodeType.Mystery:
                    return Mystery();

                case NodeType.RestSite:
                    return new Entry(EntryKind.Event, RestSiteEventId);

                case NodeType.Store:
                    return new Entry(EntryKind.Shop, ShopPoolId);

                case NodeType.Treasure:
                    return new Entry(EntryKind.Event, TreasureEventId);

                default:
                    return new Entry(EntryKind.None, null);
            }
        }

        private static Entry Fight(FormationPools.PoolChoice choice)
            => new Entry(EntryKind.Fight, choice.formationId);

        private static FormationPools.PoolChoice BossChoice()
        {
            var id = ExpeditionState.Instance?.currentSlayMap?.bossFormationId;

            // A saved id that no longer names a known formation falls back to a random boss.
            if (!string.IsNullOrEmpty(id) && GameDatabase.Instance?.GetFormation(id) == null)
                id = null;

            return string.IsNullOrEmpty(id)
                ? FormationPools.GetRandomBossFormationForSlayMap(Floor)
                : FormationPools.GetBossPoolChoiceForSlayMap(id, Floor);
        }

        /// <summary>
        /// TWIN'S REQUIEM's explicit two-form Twin boss. "None" kind when the finale boss id
        /// does not resolve (the caller treats that as a no-op).
        /// </summary>
        public static Entry TwinFinaleBoss()
        {
            var id = Ascension.TwinFinaleBossId(
                ExpeditionState.Instance?.currentSlayMap?.bossFormationId);
            return string.IsNullOrEmpty(id)
                ? new Entry(EntryKind.None, null)
                : Fight(FormationPools.GetBossPoolChoiceForSlayMap(id, Floor));
        }

        private static Entry Mystery()
        {
            var state = ExpeditionState.Instance;

            bool returning = state != null && state.PendingReturningMembers.Count > 0;
            // Pending returning members take priority over the random mystery pool, and that event
            // is not marked as used.
            string eventId = returning ? ReturningHeroEventId : EventPools.GetRandomEvent(MysteryEventPoolId);

            // An empty event pool turns the mystery node into a normal fight.
            if (string.IsNullOrEmpty(eventId))
                return Fight(FormationPools.GetRandomSlayMapFormation(Floor));

            if (!returning) state?.UsedEventIds.Add(eventId);
            return new Entry(EntryKind.Event, eventId);
        }

        /// <summary>One resolved node entry, as data.</summary>
        public readonly struct Entry
        {
            public readonly EntryKind Kind;
            public readonly string Id;

            /// <summary>The event runs first and routes into the recruit camp when it
            /// completes.</summary>
            public readonly bool ThenRecruit;

            public Entry(EntryKind kind, string id, bool thenRecruit = false)
            {
                Kind = kind;
                Id = id;
                ThenRecruit = thenRecruit;
            }

            public override string ToString()
                => ThenRecruit ? $"{Kind} {Id} (then the recruits)" : $"{Kind} {Id}";
        }

        public enum EntryKind
        {
            None,
            Fight,
            Event,
            Shop,
            Recruit
        }
    }
}
