/*
 * Lists a battle player's abilities, or the battle items in the expedition inventory, as spawned
 * prefab entries in a scroll view, and wires each entry's button to pass the choice to the battle
 * controller. Show fills the list, sets the header and locked info message, pops the panel open,
 * swaps the cursor navigator's hover targets for the new entries, and starts a coroutine that
 * hovers the preselected or first entry. Hide undoes this by clearing the message, stopping that
 * coroutine and restoring the saved hover targets. Cancel in Update, or picking an entry, calls
 * Hide before handing control onward.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CommandListMenu : MonoBehaviour
{
    /// <summary>
    /// Spring settings passed to SmoothScaler.SetSpring in Show each time the list opens, damping
    /// first and squash second.
    /// </summary>
    const float CalmPopSquash = 0.017f;
    const float CalmPopDamping = 0.7f;


    [Header("References")]
    [SerializeField] private Transform entriesContainer;
    [SerializeField] private GameObject abilityEntryPrefab;
    [SerializeField] private GameObject itemEntryPrefab;
    [SerializeField] private ScrollRect scrollRect;

    [SerializeField] private GameObject abilityHeaderText;
    [SerializeField] private GameObject itemHeaderText;
    /// <summary>
    /// The running ForceHoverWhenReady coroutine, kept so a later Show or Hide can stop it; the
    /// coroutine sets it back to null when it finishes.
    /// </summary>
    Coroutine hoverRoutine;
    /// <summary>
    /// Null whenever no copy is waiting to be restored: the first Show fills it and Hide empties it
    /// after handing it back to the navigator.
    /// </summary>
    List<MonoBehaviour> savedNavTargets;
    private List<BattleAbilityListMenuEntry> spawnedAbilityEntries = new();
    private List<BattleItemListMenuEntry> spawnedItemEntries = new();
    /// <summary>
    /// Still read after Hide, by the cancel branch in Update, to choose which command button gets
    /// focus back.
    /// </summary>
    private bool isShowingItems;

    public bool IsOpen { get; private set; }

    // ---------------- API ----------------

    public void Show(BattlePlayer player, bool showItems = false, string preselectId = null)
    {
        IsOpen = true;

        SetHeaderMode(showItems);

        isShowingItems = showItems;

        if (showItems)
            PopulateItems(player);
        else
            PopulateAbilities(player);

        // animate UI
        SmoothScaler scaler = GetComponent<SmoothScaler>();
        // The item list always asks for an item; the ability list shows the lesson's hint instead
        // of the default prompt while InterruptLesson.Locks is set.
        InfoBoxController.Instance.SetLockedMessage(
            showItems ? "Select an item." :
            InterruptLesson.Locks ? InterruptLesson.ListHint : "Select an ability.");
        scaler.SetSpring(CalmPopDamping, CalmPopSquash);
        scaler.Show();

        if (!showItems)
            TutorialTips.OnAbilityListOpened();

        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;

        // 🔑 override navigation targets for the list
        if (nav != null)
        {
            // The caller's hover targets are copied before they are replaced, so Hide can restore
            // them. Opening again without a Hide in between keeps the copy taken first.
            if (savedNavTargets == null)
                savedNavTargets = new List<MonoBehaviour>(nav.HoverTargets);

            // Both Populate methods call Clear, which empties both lists, so only the current
            // mode's entries end up here.
            List<MonoBehaviour> listTargets = new();
            listTargets.AddRange(spawnedAbilityEntries.Cast<MonoBehaviour>());
            listTargets.AddRange(spawnedItemEntries.Cast<MonoBehaviour>());

            nav.ClearHover();
            nav.SetHoverTargets(listTargets);
        }

        // ---------- SELECTION ----------
        GameObject firstSelectable = null;

        if (!string.IsNullOrEmpty(preselectId))
        {
            if (showItems)
            {
                var match = spawnedItemEntries.FirstOrDefault(e => e.ItemId == preselectId);
                firstSelectable = match?.gameObject;
            }
            else
            {
                var match = spawnedAbilityEntries.FirstOrDefault(e =>
                    e.actionInstance?.StandInFor?.Id == preselectId ||
                    e.actionInstance?.Id == preselectId);
                firstSelectable = match?.gameObject;
            }
        }

        // fallback: top item
        if (firstSelectable == null)
        {
            // With an empty list nothing is selected and no hover coroutine starts.
            if (showItems && spawnedItemEntries.Count > 0)
                firstSelectable = spawnedItemEntries[0].gameObject;
            else if (!showItems && spawnedAbilityEntries.Count > 0)
                firstSelectable = spawnedAbilityEntries[0].gameObject;
        }

        // 🔑 AUTO-HOVER FIRST TARGET
        if (firstSelectable != null)
        {
            // The EventSystem selection happens at once, but the cursor hover waits for layout and
            // the open animation in the coroutine.
            EventSystem.current.SetSelectedGameObject(firstSelectable);

            // Stopping the earlier coroutine keeps a stale entry from being hovered after a quick
            // reopen.
            if (hoverRoutine != null)
                StopCoroutine(hoverRoutine);

            hoverRoutine = StartCoroutine(ForceHoverWhenReady(firstSelectable));
        }
    }

    public void Hide()
    {
        IsOpen = false;

        SmoothScaler scaler = GetComponent<SmoothScaler>();
        InfoBoxController.Instance.ClearLockedMessage();
        scaler.Hide();

        // Hiding also clears any on-screen finger pointers.
        BattleFingersManager.Instance?.ClearScreenFingers();

        if (hoverRoutine != null)
        {
            StopCoroutine(hoverRoutine);
            hoverRoutine = null;
        }

        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;

        if (nav != null)
        {
            // Don't tear down the focused-member frame if the unit-status window
            // is locked over the battlefield.
            if (UnitStatusDisplay.Instance == null || !UnitStatusDisplay.Instance.IsLocked)
                nav.ClearHover();

            if (savedNavTargets != null)
            {
                // Hover targets go back only after ClearHover, so the restored list starts with
                // nothing hovered.
                nav.SetHoverTargets(savedNavTargets);
                savedNavTargets = null;
            }
        }
    }

    public void RefreshAbilityDisplays()
    {
        // In item mode the ability list is empty, so there is nothing to refresh.
        if (isShowingItems) return;
        foreach (var entry in spawnedAbilityEntries)
            entry?.RefreshDisplay();
    }

    private void Update()
    {
        // While the pause menu blocks battle input, cancel is ignored entirely.
        if (BattlePauseMenu.BlocksBattleInput) return;

        if (KeyBindingManager.Instance != null &&
            KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel))
        {
            // Played only when this cancel will really leave the list.
            CanvasGroup cg = GetComponent<CanvasGroup>();
            // The sound is skipped when a CanvasGroup exists and is not interactable, yet Hide and
            // the refocus below still run.
            if (cg == null || cg.interactable) UiSounds.Cancel();

            Hide();

            CommandMenu menu = BattleView.Instance?.CommandMenuRoot?.GetComponent<CommandMenu>();
            if (menu != null)
            {
                menu.EnableNavigation();
                // isShowingItems is unchanged by Hide, so focus returns to the command that opened
                // this list.
                menu.FocusCommandButton(isShowingItems ? "item" : "ability");
            }
        }
    }

    // ---------------- Core ----------------

    private void SetHeaderMode(bool showingItems)
    {
        if (abilityHeaderText != null)
            abilityHeaderText.SetActive(!showingItems);

        if (itemHeaderText != null)
            itemHeaderText.SetActive(showingItems);
    }

    private void PopulateAbilities(BattlePlayer player)
    {
        // Old entries go first, so a null player leaves an empty list and only a warning.
        Clear();

        if (player == null)
        {
            Debug.LogWarning("[CommandListMenu] Player unit was null.");
            return;
        }

        foreach (ActionInstance action in ListedAbilities(player))
        {
            GameObject go = Instantiate(abilityEntryPrefab, entriesContainer);
            var entry = go.GetComponent<BattleAbilityListMenuEntry>();
            var listed = BattleController.Instance.ResolveStandIn(player, action) ?? action;
            entry.SetData(player, listed);
            spawnedAbilityEntries.Add(entry);

            if (go.TryGetComponent(out Button btn))
            {
                // Listeners already on the prefab's button are dropped; the lambda captures this
                // iteration's entry.
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() => OnAbilitySelected(entry));
            }
        }

        // A normalized position of 1 scrolls the ScrollRect to its top.
        scrollRect.verticalNormalizedPosition = 1f;
    }

    // The player's active, learned abilities that aren't hidden from the action screen.
    public static IEnumerable<ActionInstance> ListedAbilities(BattlePlayer player)
    {
        // Lazily yields nothing when the player or its action table is null; each action must be
        // active and learned and not marked hideFromActionScreen.
        if (player?.ActiveActions == null) yield break;
        foreach (var action in player.ActiveActions.Values)
        {
            if (!action.member.isActive || !action.member.learned) continue;
            if ((action.member.Source as ActionHeader)?.Json.hideFromActionScreen == true) continue;
            yield return action;
        }
    }

    public void PopulateItems(BattlePlayer player)
    {
        Clear();

        if (player == null)
        {
            Debug.LogWarning("[CommandListMenu] Player unit was null.");
            return;
        }

        // The items come from the shared expedition inventory, not from the player, who is only
        // passed on to each entry.
        var items = ExpeditionState.Instance.Inventory.GetBattleItems();

        foreach (var itemStack in items)
        {
            GameObject go = Instantiate(itemEntryPrefab, entriesContainer);
            var entry = go.GetComponent<BattleItemListMenuEntry>();
            entry.SetData(player, itemStack);
            spawnedItemEntries.Add(entry);

            var btn = go.GetComponent<Button>();
            if (btn == null)
                continue;

            btn.onClick.RemoveAllListeners();
            // Each click hands over the inventory slot captured for its own iteration.
            btn.onClick.AddListener(() =>
            {
                OnItemSelected(itemStack);
            });
        }
    }

    // ---------------- Selection ----------------

    private void OnAbilitySelected(BattleAbilityListMenuEntry entry)
    {
        if (entry == null || entry.actionInstance == null)
            return;

        // A locked entry only plays an error sound.
        if (!entry.CanCast)
        {
            UiSounds.Error();
            return;
        }

        // Hide runs first so the list's hover targets are swapped back before the controller
        // starts its own selection.
        Hide();
        BattleController.Instance.BeginActionSelection(entry.actionInstance);
    }

    private void OnItemSelected(InventorySlot item)
    {
        Hide();
        BattleController.Instance.BeginItemTargeting(item);
    }

    // ---------------- Utilities ----------------

    public void Clear()
    {
        // Both kinds of entry are destroyed whatever the current mode, and both lists are emptied
        // afterward.
        foreach (var entry in spawnedAbilityEntries)
            if (entry != null) Destroy(entry.gameObject);

        foreach (var entry in spawnedItemEntries)
            if (entry != null) Destroy(entry.gameObject);

        spawnedAbilityEntries.Clear();
        spawnedItemEntries.Clear();
    }
    /// <summary>
    /// Waits one frame for layout, then polls every frame while the nearest parent SmoothScaler is
    /// animating, giving up if the entry is destroyed meanwhile. It then forces the cursor onto the
    /// entry and scrolls it into view.
    /// </summary>
    private IEnumerator ForceHoverWhenReady(GameObject obj)
    {
        // Let layout rebuild
        yield return null;

        if (obj == null)
            yield break;

        SmoothScaler scaler = obj.GetComponentInParent<SmoothScaler>();

        while (scaler != null && scaler.IsAnimating)
        {
            if (obj == null)
                yield break;

            yield return null;
        }

        if (obj == null)
            yield break;

        IHoverTarget target = obj.GetComponent<IHoverTarget>();
        BattleCursorNavigator nav = BattleView.Instance?.CursorNavigator;

        if (target != null && nav != null)
        {
            nav.ForceHover(target, false);

            // scroll to it
            if (obj.TryGetComponent<RectTransform>(out RectTransform rect))
            {
                ScrollToMakeVisible(rect);
            }
        }

        // Cleared here so Show and Hide see no running coroutine once this one has finished.
        hoverRoutine = null;
    }

    /// <summary>
    /// Compares world-space corners (index 0 bottom-left, 1 top-left) of the entry and viewport and
    /// moves the normalized scroll position by the overshoot plus one entry height. For example,
    /// content 500 tall in a 200 viewport gives 300 scrollable; an entry with its top 40 above the
    /// view and height 50 moves the position up by (40 + 50) / 300 = 0.3.
    /// </summary>
    private void ScrollToMakeVisible(RectTransform item)
    {
        if (scrollRect == null || scrollRect.content == null || item == null)
            return;

        RectTransform viewport =
            scrollRect.viewport != null ? scrollRect.viewport : scrollRect.transform as RectTransform;

        if (viewport == null)
            return;

        Vector3[] itemCorners = new Vector3[4];
        Vector3[] viewCorners = new Vector3[4];

        item.GetWorldCorners(itemCorners);
        viewport.GetWorldCorners(viewCorners);

        float itemTop = itemCorners[1].y;
        float itemBottom = itemCorners[0].y;

        float viewTop = viewCorners[1].y;
        float viewBottom = viewCorners[0].y;

        // how much we can scroll
        float scrollableHeight =
            scrollRect.content.rect.height - viewport.rect.height;

        // Content no taller than the viewport cannot scroll, and this also avoids dividing by zero
        // below.
        if (scrollableHeight <= 0f)
            return;

        // item height (approx in world units)
        float itemHeight = item.rect.height;

        // item above top => scroll UP
        if (itemTop > viewTop)
        {
            float delta = (itemTop - viewTop + itemHeight) / scrollableHeight;
            scrollRect.verticalNormalizedPosition += delta;
        }
        // item below bottom => scroll DOWN
        else if (itemBottom < viewBottom)
        {
            // Scrolling down lowers the normalized position, since 0 is the bottom of the content.
            float delta = (viewBottom - itemBottom + itemHeight) / scrollableHeight;
            scrollRect.verticalNormalizedPosition -= delta;
        }

        // The clamp keeps the position inside 0 to 1 when the added entry height overshoots an
        // end.
        scrollRect.verticalNormalizedPosition =
            Mathf.Clamp01(scrollRect.verticalNormalizedPosition);
    }
}
