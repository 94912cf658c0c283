using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Map
{

    /// <summary>
    /// Scene-side driver for the run map: it turns keyboard, gamepad and mouse input into node
    /// selections, keeps the highlight and pointing finger in sync, and hands each entered node to
    /// the fight, event, shop or recruit flow. Rule decisions are delegated to MapRules.
    /// </summary>
    public class MapPlayerTracker : MonoBehaviour
    {
        public bool Locked
        {
            get => _locked;
            // Only the locked-to-unlocked edge does any work. Setting the same value twice, or
            // locking, just stores the flag.
            set
            {
                var wasLocked = _locked;
                _locked = value;

                if (wasLocked && !value)
                {
                    // Unlocking is the moment the map becomes usable again, so the reachable-node
                    // display is rebuilt against the current path before the player can click.
                    RefreshAttainableNodes();

                    if (pendingAutosave != null)
                    {
                        // Only one autosave may be pending. Repeated unlock edges within a frame
                        // restart it, so they collapse into a single save.
                        StopCoroutine(pendingAutosave);
                    }

                    pendingAutosave = StartCoroutine(AutosaveNextFrameIfStillUnlocked());
                }
            }
        }

        private void RefreshAttainableNodes()
        {
            // With no nodes built, or no path yet, there is nothing to mark as attainable, so the
            // refresh is skipped.
            if (view == null || view.MapNodes.Count <= 0)
                return;

            if (mapManager?.CurrentMap?.path == null)
                return;

            view.SetAttainableNodes();

            // The tile layer is optional. The tile state is refreshed only when both the tiles and
            // their layer exist.
            if (view.Tiles != null && view.Tiles.Layer != null)
                view.Tiles.RefreshState(mapManager.CurrentMap);
        }

        private IEnumerator AutosaveNextFrameIfStillUnlocked()
        {
            // Waiting one frame lets anything that relocks in the same frame, such as a scene
            // entry chained right after an unlock, cancel the save by flipping the flag back.
            yield return null;

            // This is cleared before the save, so an unlock that happens during the save can queue
            // a fresh one.
            pendingAutosave = null;

            // Locked is only the map-input gate, not an inventory/menu UI signal.
            // Field item actions therefore can save without waiting for this.
            if (!_locked)
            {
                // The order is run save, then profile sync, then flush, so the profile records the
                // progress that was just saved.
                RunSaveService.Save();
                ProfileService.SyncRunProgress();
                ProfileService.FlushIfDirty();
            }
        }
        public bool lockAfterSelecting = false;
        public MapManager mapManager;
        public MapView view;
        /// <summary>
        /// This is the last instance to wake. The static entry points below reach the live map
        /// through it and tolerate it being null.
        /// </summary>
        public static MapPlayerTracker Instance;
        private bool _locked;
        private UnityEngine.Coroutine pendingAutosave;
        private MapNode keyboardHighlightedNode;
        private Transform keyboardFinger;
        /// <summary>
        /// This latches a held Confirm, so one press selects once and nothing more happens until
        /// the key is released.
        /// </summary>
        private bool confirmConsumed;
        private bool navigationConsumed;
        private Vector2? lastNavigationDirection;
        private float nextNavigationRepeatTime;
        private Camera mapCamera;

        /// <summary>
        /// This must match the counter name MapRules reads and spends for the boots jump.
        /// </summary>
        public const string WingedBootsChargeKey = "winged_boots_charges";

        [Header("Keyboard Navigation")]
        [SerializeField] private Vector3 keyboardFingerOffset = new Vector3(0.7f, 0f, -0.1f);
        [SerializeField] private float keyboardFingerScale = 5f;
        [SerializeField] private float keyboardFingerWiggleAmplitude = 0.05f;
        [SerializeField] private float keyboardFingerWiggleSpeed = 10f;

        [Header("Map Panning")]
        [Tooltip("World units/sec the map pans at full arrow-key hold or full right-stick deflection.")]
        [SerializeField] private float mapPanSpeed = 8f;
        [Tooltip("Seconds for the map to glide onto the current node after a selection, before the transition plays.")]
        [SerializeField] private float centerOnNodeDuration = 0.5f;

        private void Awake()
        {
            // The main camera is cached here and fetched again lazily later, because it may not
            // exist yet at Awake.
            Instance = this;
            mapCamera = Camera.main;
            CursorModeService.MouseModeActivated += HandleMouseModeActivated;
        }

        private void OnDestroy()
        {
            // This unsubscribes from the static event so a destroyed tracker is not called when
            // the player switches back to mouse mode.
            CursorModeService.MouseModeActivated -= HandleMouseModeActivated;
            if (keyboardFinger != null)
            {
                // The finger is a root object created at runtime rather than a child, so it has to
                // be destroyed by hand.
                Destroy(keyboardFinger.gameObject);
            }

            // This only clears the static if it still points here, so a newer tracker that already
            // woke is not wiped out.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            // An open menu gets the input, and empty map space shouldn't advance the
            // overworld - so an open field menu or UI screen masks the map.
            bool blocked = Locked || (FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy)
                || UiScreen.AnyOpen;
            if (blocked || mapManager?.CurrentMap == null || view == null
                || TutorialTips.BlocksInput)
            {
                // While blocked, the highlight is dropped and the navigation repeat state is kept
                // in step. Directions held during a menu then don't fire as soon as the map
                // unmasks.
                ClearKeyboardHighlight();
                NavigationInputHelper.SyncNavigationState(
                    ref navigationConsumed,
                    ref lastNavigationDirection,
                    ref nextNavigationRepeatTime);

                return;
            }

            // The map surface offers its tips once the player can actually use it.
            TutorialTips.OnMapReady();
            Narrator.OnMapReady();

            // Arrows/left stick move the targeting cursor and pan the map; the right
            // stick pans as well.
            if (view.Scroll != null)
            {
                Vector2 pan = GetPanIntent();
                // This threshold ignores stick noise. 0.0001 squared magnitude is a length of
                // 0.01.
                if (pan.sqrMagnitude > 0.0001f)
                {
                    // Unscaled time keeps panning at the same speed when time scale is paused.
                    // Example: full deflection at 8 units/s over a 1/60 s frame moves about 0.133
                    // units.
                    view.Scroll.Pan(pan * mapPanSpeed * Time.unscaledDeltaTime);
                }
            }

            List<MapNode> selectableNodes = GetSelectableNodes();
            // Any step or unlock can change what is selectable, so a stale highlight is dropped
            // before navigation uses it.
            if (keyboardHighlightedNode != null && !selectableNodes.Contains(keyboardHighlightedNode))
            {
                ClearKeyboardHighlight();
            }

            if (keyboardHighlightedNode == null && CursorModeService.IsKeyboardMode && selectableNodes.Count > 0)
            {
                SetKeyboardHighlight(GetInitialKeyboardNode(selectableNodes));
            }

            Vector2? navigationDirection = NavigationInputHelper.GetNavigationDirection(
                ref navigationConsumed,
                ref lastNavigationDirection,
                ref nextNavigationRepeatTime);

            if (navigationDirection.HasValue && selectableNodes.Count > 0)
            {
                // Any directional input switches to keyboard mode, even when the player was using
                // the mouse before.
                CursorModeService.RequestKeyboardMode();

                MapNode nextNode = keyboardHighlightedNode == null
                    ? GetInitialKeyboardNode(selectableNodes)
                    : FindDirectionalNode(keyboardHighlightedNode, selectableNodes, navigationDirection.Value);

                if (nextNode != null)
                {
                    // The cursor sound plays only on an actual move, not when the direction found
                    // nothing better and the highlight stays put.
                    if (nextNode != keyboardHighlightedNode)
                    {
                        UiSounds.Cursor();
                    }

                    SetKeyboardHighlight(nextNode);
                }
            }

            var backSavior = KeyBindingManager.Instance;
            if (backSavior != null && !confirmConsumed && backSavior.IsPressed(KeyBindingManager.GameAction.Confirm))
            {
                confirmConsumed = true;

                // Confirm with no highlight first places one, so a single press can both pick the
                // center node and enter it.
                if (keyboardHighlightedNode == null && selectableNodes.Count > 0)
                {
                    CursorModeService.RequestKeyboardMode();
                    SetKeyboardHighlight(GetInitialKeyboardNode(selectableNodes));
                }

                if (keyboardHighlightedNode != null && CanSelectNode(keyboardHighlightedNode))
                {
                    UiSounds.Confirm();
                    SelectNode(keyboardHighlightedNode);
                }
            }

            // The latch is released only when the key is up. A held Confirm therefore never enters
            // a second node after the map unlocks.
            if (confirmConsumed && NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Confirm))
            {
                confirmConsumed = false;
            }
        }

        // The finger follows the highlighted node on screen, with a small wiggle.
        private void LateUpdate()
        {
            if (keyboardFinger == null || keyboardHighlightedNode == null)
            {
                return;
            }

            // Unscaled time keeps the wiggle moving while the game is paused. The default 0.05
            // amplitude at speed 10 completes a cycle in about 0.63 s.
            float wiggleX = Mathf.Sin(Time.unscaledTime * keyboardFingerWiggleSpeed) * keyboardFingerWiggleAmplitude;
            keyboardFinger.position = keyboardHighlightedNode.transform.position + keyboardFingerOffset + Vector3.right * wiggleX;
        }

        public void SelectNode(MapNode mapNode)
        {
            // The tutorial's floating tips can sit over a node and swallow the click;
            // move the node or dismiss the tips first.
            if (TutorialTips.BlocksInput || !CanSelectNode(mapNode))
            {
                return;
            }

            // Selecting the store the player stands on reopens the shop without stepping, so the
            // path and floor counter are left unchanged.
            if (IsCurrentStore(mapNode))
            {
                ReopenStore();
                return;
            }

            SendPlayerToNode(mapNode);
        }

        // The current store node is the one the player is standing on. Walking from
        // another store node is a normal adjacent move, so it never reaches here.
        private bool IsCurrentStore(MapNode mapNode)
            => MapRules.IsCurrentStore(mapManager?.CurrentMap, mapNode?.Node);

        private void ReopenStore()
        {
            EnterStoreNode();
        }

        public bool ReenterNode(Vector2Int point)
        {
            // Unlike a selection, reentry skips the CanStep rules and just requires an unlocked,
            // built map and an existing node at the point.
            if (Locked || mapManager?.CurrentMap == null || view == null)
            {
                return false;
            }

            MapNode mapNode = view.GetNode(point);
            if (mapNode == null)
            {
                return false;
            }

            // Reentering a node goes through the same send-and-enter animation as a
            // normal selection.
            SendPlayerToNode(mapNode);

            return true;
        }

        private Vector2 GetPanIntent()
        {
            float x = 0f, y = 0f;

            var backSavior = KeyBindingManager.Instance;
            if (backSavior != null)
            {
                // Opposite keys cancel out: left plus right gives x = 0.
                if (backSavior.IsHeld(KeyBindingManager.GameAction.NavigateRight))
                    x += 1f;
                if (backSavior.IsHeld(KeyBindingManager.GameAction.NavigateLeft))
                    x -= 1f;
                if (backSavior.IsHeld(KeyBindingManager.GameAction.NavigateUp))
                    y += 1f;
                if (backSavior.IsHeld(KeyBindingManager.GameAction.NavigateDown))
                    y -= 1f;
            }

            x += NavigationInputHelper.GetRightStickHorizontal();
            y += NavigationInputHelper.GetRightStickVertical();

            // Keys and stick add together, so the result is clamped to length 1. Example: right
            // key plus full right stick is (2,0), which clamps to (1,0), and a diagonal key pair
            // (1,1) clamps to about (0.707,0.707).
            return Vector2.ClampMagnitude(new Vector2(x, y), 1f);
        }

        // Ease the map back onto the current node, e.g. after panning to look
        // around without selecting anything. Goes through the same scroll hook
        // as the pan above.
        public void CenterOnCurrentNode(bool animate)
        {
            MapNode currentNode = GetCurrentMapNode();
            if (currentNode == null || view?.Scroll == null)
            {
                return;
            }

            if (animate)
            {
                view.Scroll.CenterOnAnimated(currentNode.transform.position, centerOnNodeDuration);
            }
            else
            {
                view.Scroll.CenterOnImmediate(currentNode.transform.position);
            }
        }

        // The map's "current node" - the last entry of path.
        private MapNode GetCurrentMapNode()
        {
            if (mapManager?.CurrentMap?.path == null || mapManager.CurrentMap.path.Count == 0 || view == null)
            {
                return null;
            }

            // The current position is always the last entry of path.
            Vector2Int currentPoint = mapManager.CurrentMap.path[mapManager.CurrentMap.path.Count - 1];
            return view.GetNode(currentPoint);
        }
        public bool CanSelectNode(MapNode mapNode)
        {
            // A locked map makes every node unselectable. This gate covers highlights, mouse
            // clicks and Confirm alike.
            if (Locked || mapNode?.Node == null || mapManager?.CurrentMap?.path == null)
            {
                return false;
            }

            return MapRules.CanStep(mapManager.CurrentMap, mapNode.Node);
        }

        /// <summary>Whether any node on the map can be picked right now: none while a loading cover is up
        /// (a Continue's cover goes up before the old map is torn down and the save applied).</summary>
        public bool IsSelectable()
            => view != null && FindAnyObjectByType<LoadingScreen>() == null && view.MapNodes.Any(CanSelectNode);

        /// <summary>
        /// The reachability step in the map rules - see also <see cref="MapRules.IsReachable"/>.
        /// </summary>
        public static bool IsReachable(Node from, Node to)
            => MapRules.IsReachable(from, to);

        private List<MapNode> GetSelectableNodes()
            => view.MapNodes.Where(CanSelectNode).ToList();

        private MapNode GetInitialKeyboardNode(List<MapNode> selectableNodes)
        {
            if (selectableNodes == null || selectableNodes.Count == 0)
            {
                return null;
            }

            // The player shouldn't need to skip past the store just to reach
            // the row above it - fall back to it only if nothing else is open.
            List<MapNode> nonStoreNodes = selectableNodes.Where(node => !IsCurrentStore(node)).ToList();
            // The store is used only as a fallback when it is the only selectable node.
            if (nonStoreNodes.Count > 0)
            {
                selectableNodes = nonStoreNodes;
            }

            if (mapCamera == null)
            {
                mapCamera = Camera.main;
            }

            Vector2 screenCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // The node nearest the screen center wins. On a tie, OrderBy is stable, so the earlier
            // node in MapNodes is kept.
            return selectableNodes
                .OrderBy(node => (GetScreenPosition(node) - screenCenter).sqrMagnitude)
                .FirstOrDefault();
        }

        private MapNode FindDirectionalNode(MapNode current, List<MapNode> selectableNodes, Vector2 direction)
        {
            if (current == null || selectableNodes == null || selectableNodes.Count == 0)
            {
                return null;
            }

            Vector2 currentPosition = GetScreenPosition(current);
            Vector2 normalizedDirection = direction.normalized;
            // This is the direction rotated 90 degrees, used to measure how far off-axis a
            // candidate lies.
            Vector2 perpendicularDirection = new Vector2(-normalizedDirection.y, normalizedDirection.x);

            MapNode bestNode = null;
            float bestScore = float.PositiveInfinity;

            foreach (MapNode candidate in selectableNodes)
            {
                if (candidate == null || candidate == current)
                {
                    continue;
                }

                Vector2 candidatePosition = GetScreenPosition(candidate);
                Vector2 delta = candidatePosition - currentPosition;
                float forward = Vector2.Dot(normalizedDirection, delta);
                // Only nodes strictly ahead in the pressed direction are considered. If none
                // qualify, the method returns null and the highlight stays put.
                if (forward <= 0f)
                {
                    continue;
                }

                float sideways = Mathf.Abs(Vector2.Dot(perpendicularDirection, delta));
                // Sideways distance weighs four times as much as forward distance. Example:
                // pressing right, a node 100 px ahead and 10 px off scores 140, which beats one 50
                // px ahead and 30 px off at 170.
                float score = forward + sideways * 4f;

                if (score < bestScore)
                {
                    bestScore = score;
                    bestNode = candidate;
                }
            }

            return bestNode;
        }

        // A map node's screen position changes as the camera scrolls, so read it
        // fresh per query.
        private Vector2 GetScreenPosition(MapNode node)
        {
            if (node == null)
            {
                return Vector2.zero;
            }

            if (mapCamera == null)
            {
                mapCamera = Camera.main;
            }

            return mapCamera != null ? (Vector2)mapCamera.WorldToScreenPoint(node.transform.position) : (Vector2)node.transform.position;
        }

        private void SetKeyboardHighlight(MapNode node)
        {
            // A highlight is only ever placed on a selectable node, so a null or blocked node
            // leaves the current one unchanged.
            if (!CanSelectNode(node))
            {
                return;
            }

            if (keyboardHighlightedNode != null && keyboardHighlightedNode != node)
            {
                keyboardHighlightedNode.SetHighlighted(false);
            }

            keyboardHighlightedNode = node;
            node.SetHighlighted(true);

            EnsureKeyboardFinger();
            if (keyboardFinger != null)
            {
                keyboardFinger.gameObject.SetActive(true);
            }
        }

        private void EnsureKeyboardFinger()
        {
            if (keyboardFinger != null)
            {
                return;
            }

            // If the sprite is missing, the highlight still works, just without the finger. The
            // load is retried on the next highlight.
            Sprite sprite = Resources.Load<Sprite>("Sprites/RockOn");
            if (sprite == null)
            {
                Debug.LogWarning("[MapPlayerTracker] Could not load the battle finger sprite.");
                return;
            }

            GameObject fingerObject = new GameObject("Map Keyboard Battle Finger");
            SpriteRenderer spriteRenderer = fingerObject.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = sprite;
            // A high sorting order keeps the finger drawn above the map's node sprites.
            spriteRenderer.sortingOrder = 1000;
            fingerObject.transform.localScale = Vector3.one * keyboardFingerScale;

            keyboardFinger = fingerObject.transform;
        }

        private void ClearKeyboardHighlight()
        {
            if (keyboardHighlightedNode != null)
            {
                keyboardHighlightedNode.SetHighlighted(false);
            }

            keyboardHighlightedNode = null;

            if (keyboardFinger != null)
            {
                keyboardFinger.gameObject.SetActive(false);
            }
        }

        private void HandleMouseModeActivated()
        {
            ClearKeyboardHighlight();
        }

        private void SendPlayerToNode(MapNode mapNode)
        {
            // BeforeStep must run before StepOnto, because it reads the path's last node to decide
            // whether a boots charge is spent, and it saves the pre-step state.
            MapRules.BeforeStep(mapManager.CurrentMap, mapNode.Node);

            // The map locks before anything moves, so no second selection can start during the
            // walk.
            Locked = true;
            ClearKeyboardHighlight();

            // The node the player hops off - cached before the move mutates path, for the
            // walk below. Null on the very first hop.
            var path = mapManager.CurrentMap.path;
            // This must be read before StepOnto appends the new point, or the walk would start
            // from the destination.
            Vector2Int? from = path.Count > 0 ? path[path.Count - 1] : (Vector2Int?)null;

            view.Party?.BeginTrip();

            // This appends the node and advances the floor counter. Resolve later relies on the
            // counter already being advanced.
            MapRules.StepOnto(mapManager.CurrentMap, mapNode.Node);

            view.SetAttainableNodes();
            view.SetLineColors();

                mapNode.ShowSwirlAnimation();

            if (ExpeditionState.Instance != null)
            {
                FloorCounterUI.Instance?.UpdateDisplay(ExpeditionState.Instance.currentFloorNumber);
            }

            // Entering happens only after the walk or glide finishes, in a coroutine on this
            // object.
            StartCoroutine(CenterThenEnterNode(mapNode, from));
        }

        /// <summary>Fired after a map node has arrived and before the scene changes.</summary>
        public static event Action<MapNode> NodeEntered;

        private IEnumerator CenterThenEnterNode(MapNode mapNode, Vector2Int? from)
        {
            // Only one of the three travel modes runs. With no party and no scroll, entry happens
            // in this same frame.
            if (AgentMode.Active)
            {
                // Headless: nothing to glide and nobody to watch - just wait a frame.
                yield return null;
            }
            else if (view?.Party != null && view.Party.MemberCount > 0)
            {
                // The party walks the path and ends exactly on the node.
                yield return view.Party.WalkTo(mapManager.CurrentMap, from, mapNode.Node.point);
            }
            else if (view?.Scroll != null)
            {
                // No party - just glide the camera.
                yield return view.Scroll.CenterOnAnimated(mapNode.transform.position, centerOnNodeDuration);
            }

            NodeEntered?.Invoke(mapNode);
            // The lock is normally released here, but every entry path below relocks at once, so
            // the map stays masked until its screen closes.
            Locked = lockAfterSelecting;
            EnterNode(mapNode);
        }

        private static void EnterNode(MapNode mapNode)
        {
            // Resolve consumes RNG and may mark an event as used, so it is called exactly once per
            // entry.
            var entry = MapRules.Resolve(mapNode.Node);
            switch (entry.Kind)
            {
                case MapRules.EntryKind.Fight:
                    EnterBattleNode(entry.Id);
                    break;

                case MapRules.EntryKind.Event:
                    if (entry.ThenRecruit)
                    {
                        EnterRecruitCamp();
                    }
                    else
                    {
                        EnterEventNode(entry.Id);
                    }
                    break;

                case MapRules.EntryKind.Shop:
                    EnterStoreNode();
                    break;

                case MapRules.EntryKind.Recruit:
                    // The lock is set here because LoadRecruitScene does not lock the map itself.
                    if (Instance != null)
                    {
                        Instance.Locked = true;
                        Instance.ClearKeyboardHighlight();
                    }
                    LoadRecruitScene();
                    break;
            }
        }

        private static void EnterEventNode(string eventId)
        {
            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }

            // The map unlocks when the event closes. Because unlocking schedules an autosave,
            // finishing an event saves the run.
            EventScreenController.Show(eventId, () =>
            {
                if (Instance != null)
                {
                    Instance.Locked = false;
                }
            });
        }

        private static void EnterStoreNode()
        {
            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }

            var shop = ShopMenu.Instance;
            if (shop != null)
            {
                // The handler removes itself on the first Hidden. Reopening the store therefore
                // never stacks extra unlock callbacks.
                void Unlock()
                {
                    shop.Hidden -= Unlock;
                    if (Instance != null)
                    {
                        Instance.Locked = false;
                    }
                }

                shop.Hidden += Unlock;
                shop.ShowForPool(MapRules.ShopPoolId);
            }
            else
            {
                // No shop on this scene - the store runs as an event instead.
                EventScreenController.Show(MapRules.StoreEventId, () =>
                {
                    if (Instance != null)
                    {
                        Instance.Locked = false;
                    }
                });
            }
        }

        // =====================================================================
        // TWIN'S REQUIEM finale - see MapRules.TwinFinaleBoss
        // =====================================================================

        /// <summary>Enter an explicit battle node for the finale's two-form Twin, bypassing
        /// the act Boss pool. False when no finale boss resolves.</summary>
        public static bool EnterTwinFinaleBoss()
        {
            var entry = MapRules.TwinFinaleBoss();
            // None means no finale boss id resolved, and in that case nothing is locked or loaded.
            if (entry.Kind == MapRules.EntryKind.None) return false;

            EnterBattleNode(entry.Id);
            return true;
        }

        // =====================================================================
        // BATTLE TRANSITION
        //
        // Entering a combat node records the map scene to return to after the
        // fight, then runs the battle transition and load path.
        // =====================================================================

        private static void EnterBattleNode(string formationId)
        {
            // An empty formation, for example from a pool with nothing to offer, silently skips
            // the fight, leaving the map locked by the entry chain.
            if (string.IsNullOrEmpty(formationId))
            {
                return;
            }

            StartBattle(formationId);
        }

        /// <summary>Enter combat against <paramref name="formationId"/> from code, not
        /// from a node. False while no map scene is alive to carry the battle home.</summary>
        public static bool EnterBattle(string formationId, bool withTransition = true)
        {
            // Unlike node entry, the code path refuses when no live map is present, because the
            // battle return scene assumes the map scene is there.
            if (string.IsNullOrEmpty(formationId)
                || Instance == null || Instance.mapManager?.CurrentMap == null
                || Instance.view == null)
            {
                return false;
            }

            StartBattle(formationId, withTransition);
            return true;
        }

        private static void StartBattle(string formationId, bool withTransition = true)
        {
            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }

            // This stops bootstrap objects in the battle scene from running as a standalone start.
            BootstrapSettings.DisableBootstraps = true;

            // ExpeditionState must exist here, since this line has no null check.
            ExpeditionState.Instance.currentFormation = formationId;
            // This records where to return after the fight, which is read back under the name
            // battle_return_scene.
            ExpeditionState.Instance.SetExpeditionVars(
                "battle_return_scene",
                DynValue.NewString("SlayMapScene")
            );

            // Agent runs skip the flourish because nobody watches it.
            if (withTransition && !AgentMode.Active
                && TransitionManager.Instance != null && GameFlowController.Instance != null)
            {
                TransitionManager.Instance.PlayRandomBattleTransition(formationId);
            }
            else if (GameFlowController.Instance != null)
            {
                // Without the transition, the flow controller starts the fight directly. With no
                // controller at all, the loader is used as a last resort.
                GameFlowController.Instance.StartBattle(formationId, false);
            }
            else
            {
                BattleSceneLoader.LoadBattle();
            }
        }

        // The recruit camp event, carrying the player on into the recruit scene
        // unless the earth crystal is already held.
        private static void EnterRecruitCamp()
        {
            if (Instance != null)
            {
                Instance.Locked = true;
                Instance.ClearKeyboardHighlight();
            }

            EventScreenController.Show(MapRules.RecruitCampEventId, () =>
            {
                // The crystal is checked again when the event closes, because the event itself may
                // have granted it.
                if (ExpeditionState.Instance != null && ExpeditionState.Instance.HasKeyItem("crystal_earth"))
                {
                    // Nothing to recruit after all - just let the player play on.
                    if (Instance != null)
                    {
                        Instance.Locked = false;
                    }
                }
                else
                {
                    LoadRecruitScene();
                }
            });
        }

        // Standalone/bootstrap scene starts are disabled just as they are for a
        // map fight.
        private static void LoadRecruitScene()
        {
            BootstrapSettings.DisableBootstraps = true;

            if (GameFlowController.Instance != null)
            {
                GameFlowController.Instance.EnterSlayRecruit();
            }
            else
            {
                Debug.LogError("[MapPlayerTracker] No GameFlowController to open the recruit camp with.");
            }
        }
    }
}
