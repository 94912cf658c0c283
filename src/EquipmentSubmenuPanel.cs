/*
 * Shows a sliding list of equipment choices for one slot of the party member selected in the field
 * menu. Each panel registers itself in a static list when it wakes or is enabled and leaves it
 * when disabled or destroyed, and Instance returns the last one registered. SlideIn and Hide share
 * one unscaled-time coroutine that moves the panel's anchored x between off-screen left and
 * ShownX; Hide also deactivates the panel and this object at the end. PopulateForSlot clears old
 * entries, adds a remove entry when something is equipped, then filters and sorts matching
 * inventory items into entries. It passes their hover targets to the cursor navigator and focuses
 * the first one a frame later.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class EquipmentSubmenuPanel : MonoBehaviour
{
    /// <summary>
    /// Panels in registration order, with the newest at the end; a panel appears at most once
    /// because RegisterInstance removes it before adding it.
    /// </summary>
    private static readonly List<EquipmentSubmenuPanel> ActivePanels = new List<EquipmentSubmenuPanel>();

    [SerializeField] private RectTransform panel;
    [SerializeField] private Transform entriesRoot;
    [SerializeField] private GameObject entryPrefab;
    private bool isShowing = false;
    private Coroutine animationRoutine;
    private Coroutine focusRoutine;
    /// <summary>
    /// Anchored x of the fully shown panel; hidden is x = minus the canvas width.
    /// </summary>
    private const float ShownX = -379f;

    /// <summary>
    /// Null when no panel is registered; otherwise the panel that was woken or enabled most
    /// recently and is still registered.
    /// </summary>
    public static EquipmentSubmenuPanel Instance => ActivePanels.Count > 0 ? ActivePanels[ActivePanels.Count - 1] : null;
    public bool IsShowing => isShowing;
    public RectTransform Panel => panel;
    /// <summary>
    /// The handle is cleared when a slide finishes, in OnDisable and in HideImmediate, so this
    /// reads true only during a live slide on an enabled panel.
    /// </summary>
    public bool IsSliding => animationRoutine != null && isActiveAndEnabled;

    private void Awake()
    {
        RegisterInstance();
    }

    private void OnEnable()
    {
        RegisterInstance();
    }

    private void OnDisable()
    {
        // The slide handle is only dropped so IsSliding reads false and a later StartAnimation
        // begins fresh; the focus coroutine is stopped explicitly.
        animationRoutine = null;
        if (focusRoutine != null)
        {
            StopCoroutine(focusRoutine);
            focusRoutine = null;
        }
        UnregisterInstance();
    }

    private void OnDestroy()
    {
        UnregisterInstance();
    }

    private void RegisterInstance()
    {
        // Awake and OnEnable both call this, so removing first prevents a duplicate entry and
        // moves the panel to the end of the list.
        ActivePanels.Remove(this);
        ActivePanels.Add(this);
    }

    private void UnregisterInstance()
    {
        ActivePanels.Remove(this);
    }

    /// <summary>Slides the panel into view from off-screen left.</summary>
    public void SlideIn(float duration = 0.4f)
    {
        // The flag flips at once, before the slide finishes.
        isShowing = true;
        // The slide always starts fully off-screen at the current y; on a 1920-wide canvas x goes
        // from -1920 to -379.
        StartAnimation(
            new Vector2(-CodeUIBuilder.CanvasSize(panel).x, panel.anchoredPosition.y),
            new Vector2(ShownX, panel.anchoredPosition.y),
            duration,
            deactivateOnFinish: false
        );
    }

    /// <summary>Slides the panel back off-screen left, then deactivates it.</summary>
    public void Hide(float duration = 0.4f)
    {
        isShowing = false;
        // The slide starts from the current position, so hiding during a SlideIn reverses from
        // where the panel stopped.
        StartAnimation(
            panel.anchoredPosition,
            new Vector2(-CodeUIBuilder.CanvasSize(panel).x, panel.anchoredPosition.y),
            duration,
            deactivateOnFinish: true
        );
    }

    /// <summary>
    /// Ends both coroutines and deactivates the panel and this object in the same frame, without
    /// the slide-out.
    /// </summary>
    public void HideImmediate()
    {
        isShowing = false;
        if (animationRoutine != null)
        {
            StopCoroutine(animationRoutine);
            animationRoutine = null;
        }
        if (focusRoutine != null)
        {
            StopCoroutine(focusRoutine);
            focusRoutine = null;
        }
        if (panel != null) panel.gameObject.SetActive(false);
        gameObject.SetActive(false);
    }

    private void StartAnimation(Vector2 start, Vector2 end, float duration, bool deactivateOnFinish)
    {
        // With no panel assigned nothing moves, but isShowing was already changed by the caller.
        if (panel == null) return;

        // Make sure this GameObject is active before starting the coroutine
        if (!gameObject.activeSelf)
            gameObject.SetActive(true);

        // Only one slide runs at a time; the old one is abandoned mid-way, including any
        // deactivation it would have done.
        if (animationRoutine != null)
            StopCoroutine(animationRoutine);

        animationRoutine = StartCoroutine(AnimatePanel(start, end, duration, deactivateOnFinish));
    }

    /// <summary>
    /// Jumps to start, then lerps to end over duration seconds of real time. When
    /// deactivateOnFinish is set, it hides both objects at the end.
    /// </summary>
    private IEnumerator AnimatePanel(Vector2 start, Vector2 end, float duration, bool deactivateOnFinish)
    {
        // Ensure panel GameObject is active
        if (!panel.gameObject.activeSelf)
            panel.gameObject.SetActive(true);

        panel.anchoredPosition = start;

        float t = 0f;
        while (t < 1f)
        {
            // Unscaled time keeps the slide moving while timeScale is 0. Example: duration 0.4 at
            // 60 fps adds about 0.042 per frame, so the slide takes about 24 frames. Max turns a
            // zero duration into 0.0001, which finishes the slide in one frame.
            t += Time.unscaledDeltaTime / Mathf.Max(0.0001f, duration);
            panel.anchoredPosition = Vector2.Lerp(start, end, t);
            yield return null;
        }
        // Snaps to the exact end position once progress reaches 1.
        panel.anchoredPosition = end;

        // Deactivating this object runs OnDisable, which unregisters the panel from ActivePanels.
        if (deactivateOnFinish)
        {
            panel.gameObject.SetActive(false);
            gameObject.SetActive(false);
        }

        animationRoutine = null;
    }

    /// <summary>
    /// Rebuilds the entries for slotType. If the field menu has no selected party member, it stops
    /// after clearing and leaves the list empty.
    /// </summary>
    public void PopulateForSlot(string slotType, bool focusFirstEntry = true)
    {
        Clear();
        PartyMember partyMember = FieldMenu.For(this).GetSelectedEntry()?.partyMember;
        if (partyMember == null) return;

        List<MonoBehaviour> hoverTargets = new List<MonoBehaviour>();
        // Slot names are compared in lower case, and "weapon" is an alias for mainhand. An unknown
        // slot gives null, so no remove entry is added.
        string equippedItemId = slotType.ToLower() switch
        {
            "mainhand" or "weapon" => partyMember.Mainhand,
            "offhand" => partyMember.Offhand,
            "chest" => partyMember.Chest,
            "relica" => partyMember.RelicA,
            "relicb" => partyMember.RelicB,
            _ => null
        };
        // The remove entry is created first, so it becomes hoverTargets[0] and gets the initial
        // focus.
        if (!string.IsNullOrEmpty(equippedItemId))
        {
            GameObject removeButton = Instantiate(entryPrefab, entriesRoot);
            removeButton.GetComponent<UnequippedEquipmentEntry>().InitializeRemoveButton(slotType);

            MonoBehaviour removeTarget = HoverTargetUtils.GetHoverTarget(removeButton);
            if (removeTarget != null)
                hoverTargets.Add(removeTarget);
        }

        // Build a list of item scope prefixes to accept for this slot.
        // Offhand includes "offhand:" scope; Mainhand includes "weapon:" scope.
        // When the corresponding passive is active, accepted shields/weapons bleed across categories.
        var scopes = new List<string>();
        // Scopes are item-id prefixes. Example: offhand with dual_wield gives "offhand" and
        // "weapon"; mainhand with shield_mastery gives "weapon" and "offhand". Any other slot uses
        // its own name, so "chest" matches ids starting "chest:".
        string slotLower = slotType.ToLower();
        if (slotLower == "offhand")
        {
            scopes.Add("offhand");
            if (partyMember.HasActivePassive("dual_wield"))
                scopes.Add("weapon");
        }
        else if (slotLower == "relica" || slotLower == "relicb")
        {
            scopes.Add("relic");
        }
        else if (slotLower == "mainhand" || slotLower == "weapon")
        {
            scopes.Add("weapon");
            if (partyMember.HasActivePassive("shield_mastery"))
                scopes.Add("offhand");
        }
        else
        {
            scopes.Add(slotLower);
        }

        // Keeps stacks with a positive count whose id starts with "scope:" and that resolve to
        // EquipmentJson. Outside the offhand slot, offhand items must be shields. Items must then
        // pass the job and passive check. Results are sorted by subType, then displayName, with
        // null treated as "".
        var equippable = ExpeditionState.Instance.Inventory.GetAll()
            .Where(slot => slot.count > 0 && scopes.Any(s => slot.itemId.StartsWith(s + ":")))
            .Select(slot => new {
                item  = GameDatabase.Instance.Get(slot.itemId) as EquipmentJson,
                count = slot.count,
                itemId = slot.itemId
            })
            .Where(x => x.item != null)
            .Where(x => slotLower == "offhand" || !x.itemId.StartsWith("offhand:") || IsShield(x.item))
            .Where(x => {
                // Existing binary job restriction chain
                var headerJob = partyMember.currentJob?.GetHeader();
                // With no job header there is no job restriction. The Lua hook receives this
                // result as input, and its return value decides whether the item is kept.
                bool binaryOK = headerJob == null || headerJob.CanEquip(x.item);
                // Lua passives can override it at a per-piece level
                return LuaPassiveHooks.CanEquip(partyMember, x.item, binaryOK);
            })
            .OrderBy(x => x.item.subType ?? "")
            .ThenBy(x => x.item.displayName ?? "")
            .ToList();

        // Each inventory stack becomes one entry that carries its count.
        foreach (var entry in equippable)
        {
            GameObject entryObject = Instantiate(entryPrefab, entriesRoot);
            entryObject.GetComponent<UnequippedEquipmentEntry>().Initialize(entry.item, entry.count, slotType);

            MonoBehaviour entryTarget = HoverTargetUtils.GetHoverTarget(entryObject);
            if (entryTarget != null)
                hoverTargets.Add(entryTarget);
        }
        // The layout is rebuilt now so entry positions are correct within this frame for the
        // navigator and the scroll snapper.
        LayoutRebuilder.ForceRebuildLayoutImmediate(entriesRoot as RectTransform);

        // When focusFirstEntry is false, the navigator's targets and hover are left untouched.
        if (focusFirstEntry)
        {
            FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
            if (navigator != null)
            {
                // The targets are replaced even when the list is empty; focus is only queued if
                // there is an entry.
                navigator.SetHoverTargets(hoverTargets);
                if (hoverTargets.Count > 0)
                    QueueFocusFirstEntry(hoverTargets[0]);
            }
        }
        // The snapper is attached whether or not focus was set.
        AttachSnapper();
    }

    /// <summary>
    /// A newer request replaces a pending one, so only the latest list's first entry gets focus.
    /// </summary>
    private void QueueFocusFirstEntry(MonoBehaviour target)
    {
        if (target == null)
            return;

        if (focusRoutine != null)
            StopCoroutine(focusRoutine);
        focusRoutine = StartCoroutine(FocusFirstEntryNextFrame(target));
    }

    private IEnumerator FocusFirstEntryNextFrame(MonoBehaviour target)
    {
        // Waits one frame after building the list. It then gives up if the target was destroyed,
        // disabled or is inactive in the hierarchy.
        yield return null;
        focusRoutine = null;

        if (target == null || !target.isActiveAndEnabled || !target.gameObject.activeInHierarchy)
            yield break;

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
            yield break;

        navigator.ForceHover(target);
    }

    public void Clear()
    {
        // Destroy is deferred to the end of the frame, so the old children still exist for the
        // rest of this frame.
        foreach (Transform child in entriesRoot)
        {
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// The search starts at entriesRoot itself and walks up its parents.
    /// </summary>
    private void AttachSnapper()
    {
        // EquipmentSubmenuPanel itself has no ScrollRect - the scrollview is on its parent.
        ScrollRect scrollRect = entriesRoot.GetComponentInParent<ScrollRect>();
        ScrollRectSnapToSelection.GetOrAdd(scrollRect);
    }

    /// <summary>
    /// Matches a "shield" tag in any letter case; null tags count as not a shield.
    /// </summary>
    private static bool IsShield(EquipmentJson item) =>
        item.tags != null && item.tags.Any(t =>
            string.Equals(t, "shield", System.StringComparison.OrdinalIgnoreCase));
}
