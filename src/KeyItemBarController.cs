/*
 * Keeps every live relic bar in a static set so UpdateAllDisplays can rebuild each one from
 * ExpeditionState's owned key items, with one slot per item and a sequenced shine on shards. A
 * bound key toggles a lock mode in which left and right input move a wrapping focus across the
 * slots, hovering one at a time so its tooltip shows. The lock ends on cancel, on a second toggle,
 * when the mouse takes over, when the bar is disabled, and before every rebuild, so focus is
 * released before the slots it points at are destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Manages the key item relic bar - a row of iconic slots showing shards and consumables.
/// Rebuilds its slots from the owned key items whenever UpdateAllDisplays is called.
/// </summary>
public class KeyItemBarController : MonoBehaviour
{
    /// <summary>
    /// Filled in Awake and emptied in OnDestroy, so only bars that have woken are refreshed by
    /// UpdateAllDisplays.
    /// </summary>
    private static readonly HashSet<KeyItemBarController> Instances = new HashSet<KeyItemBarController>();

    [SerializeField] private Transform slotContainer;
    [SerializeField] private KeyItemBarSlot slotPrefab;

    public static void UpdateAllDisplays()
    {
        foreach (var bar in Instances)
        {
            if (bar != null)
            {
                bar.Refresh();
            }
        }
    }

    private readonly List<KeyItemBarSlot> slots = new List<KeyItemBarSlot>();
    private bool locked;
    /// <summary>
    /// Index into slots of the hovered slot; it is only meaningful while locked.
    /// </summary>
    private int focusedIndex;
    /// <summary>
    /// These three fields are passed by ref to NavigationInputHelper, which keeps the
    /// held-direction and key-repeat state in them between frames.
    /// </summary>
    private bool navigationConsumed;
    private Vector2? lastNavigationDir;
    private float nextNavigationRepeatTime;

    private void Awake()
    {
        Instances.Add(this);
        // Builds the slots straight away, so a bar created mid-expedition shows the current items
        // without waiting for UpdateAllDisplays.
        Refresh();
    }

    private void Start()
    {
        // Keyboard-mode tooltips can anchor below the bar only when the container is a
        // RectTransform.
        if (slotContainer is RectTransform barRect)
        {
            KeyItemBarTooltip.Instance?.SetBarAnchor(barRect);
        }
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }
    private void OnDisable()
    {
        ExitLock();
    }

    private void Refresh()
    {
        // The slots are about to be rebuilt, so release the lock on the old ones first.
        if (locked)
        {
            ExitLock();
        }
        // Without a container or prefab, the existing slots are left in place.
        if (slotContainer == null || slotPrefab == null) return;

        // Destroy is deferred to the end of the frame, so childCount does not shrink during the
        // loop; walking from the end keeps each index valid either way.
        for (int i = slotContainer.childCount - 1; i >= 0; i--)
        {
            Destroy(slotContainer.GetChild(i).gameObject);
        }
        slots.Clear();

        var inventory = ExpeditionState.Instance?.GetOwnedKeyItems();
        if (inventory == null) return;

        // The sequence is materialized once, so the shard count and the slot loop read the same
        // items.
        List<KeyItemJson> items = inventory.ToList();
        int totalShards = items.Count(k => Rift.IsShard(k.id));

        int shardOrder = 0;
        foreach (var keyItem in items)
        {
            var slot = Instantiate(slotPrefab, slotContainer);
            slot.Initialize(keyItem);
            if (Rift.IsShard(keyItem.id))
            {
                // Example: items [A, S1, B, S2] give S1 order 0 and S2 order 1, each with a total
                // of 2.
                slot.AddShine(shardOrder++, totalShards);
            }
            slots.Add(slot);
        }
    }

    private void Update()
    {
        KeyBindingManager bindings = KeyBindingManager.Instance;
        if (bindings == null || BattlePauseMenu.BlocksBattleInput)
        {
            return;
        }

        // The toggle is checked first and ends the frame, so no other input is read in the same
        // frame.
        if (bindings.IsPressed(KeyBindingManager.GameAction.ToggleKeyItemBarLock))
        {
            ToggleLock();
            return;
        }

        if (!locked)
        {
            // Navigation state is kept in step each frame while unlocked, so it is current when a
            // lock starts.
            NavigationInputHelper.SyncNavigationState(ref navigationConsumed, ref lastNavigationDir, ref nextNavigationRepeatTime);
            return;
        }

        if (bindings.IsPressed(KeyBindingManager.GameAction.Cancel))
        {
            UiSounds.Cancel();
            ExitLock();
            return;
        }

        Vector2? navigationDir = NavigationInputHelper.GetNavigationDirection(ref navigationConsumed, ref lastNavigationDir, ref nextNavigationRepeatTime);
        if (navigationDir == null)
        {
            return;
        }

        // Only horizontal directions move focus; up and down are ignored.
        if (navigationDir.Value == Vector2.left)
        {
            MoveFocus(-1);
        }
        else if (navigationDir.Value == Vector2.right)
        {
            MoveFocus(1);
        }
    }

    public bool IsLocked => locked;

    /// <summary>First (left-most) relic slot, or null when the bar is empty.</summary>
    public RectTransform FirstSlotRect => slots.Count > 0 && slots[0] != null
        ? slots[0].transform as RectTransform
        : null;

    public void ToggleLock()
    {
        if (locked)
        {
            ExitLock();
        }
        else
        {
            EnterLock();
        }
    }

    private void EnterLock()
    {
        // An empty bar can't be locked, so toggling then does nothing.
        if (slots.Count == 0)
        {
            return;
        }

        locked = true;
        focusedIndex = 0;
        // Switching to the mouse drops the lock; ExitLock removes this handler, so it is not added
        // twice.
        CursorModeService.MouseModeActivated += ExitLock;
        CursorModeService.RequestKeyboardMode(true);
        slots[focusedIndex].OnHovered();
    }

    private void ExitLock()
    {
        if (!locked)
        {
            return;
        }

        locked = false;
        CursorModeService.MouseModeActivated -= ExitLock;
        // This bounds check guards against the slot list having changed since focus was set.
        if (focusedIndex >= 0 && focusedIndex < slots.Count)
        {
            slots[focusedIndex].OnUnhovered();
        }
    }

    private void MoveFocus(int step)
    {
        if (slots.Count == 0)
        {
            return;
        }

        slots[focusedIndex].OnUnhovered();
        // Adding slots.Count keeps the value non-negative before the modulo: with 3 slots, -1 from
        // 0 gives (0 - 1 + 3) % 3 = 2, and +1 from 2 gives 0.
        focusedIndex = (focusedIndex + step + slots.Count) % slots.Count;
        slots[focusedIndex].OnHovered();
    }
}
