/*
 * Drives a field-menu consumables panel that switches between two modes: picking an item from the
 * inventory list, and picking a party member to use it on. Refresh destroys and rebuilds both
 * entry lists from the expedition inventory and party, then either re-enters party selection or
 * returns to the list. Choosing a usable entry enters party selection, and choosing a member
 * starts a coroutine. That coroutine runs the item's Lua field validation, then its field effect,
 * removes one item, fires passive hooks and rebuilds the panel. The selectingParty and isUsingItem
 * flags decide which entries are interactable and which calls are ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.UI;

public class ConsumablesPanelManager : MonoBehaviour
{
    private readonly List<ConsumableListEntry> consumableEntries = new List<ConsumableListEntry>();
    private readonly List<ConsumablePartyEntry> partyEntries = new List<ConsumablePartyEntry>();
    private ScrollRect consumableScrollRect;
    private Transform consumableListRoot;
    private GameObject consumableListEntryPrefab;
    private Transform partyMemberRoot;
    private GameObject consumablePartyEntryPrefab;
    private int maxPartyEntries;

    private ConsumableListEntry selectedConsumableEntry;
    private ConsumableHeader selectedConsumableHeader;
    private string selectedConsumableId;
    private PartyMember selectedPartyMember;
    private bool selectingParty;
    private bool isUsingItem;
    /// <summary>
    /// Holds the Time.frameCount of the last successful cancel, or -1, so
    /// WasPartySelectionCanceledThisFrame is true only during the frame the cancel happened.
    /// </summary>
    private int lastPartyCancelFrame = -1;
    public bool WasPartySelectionCanceledThisFrame => lastPartyCancelFrame == Time.frameCount;
    /// <summary>
    /// Extra navigation targets that are placed ahead of the consumable entries in list mode.
    /// </summary>
    private List<MonoBehaviour> headerTargets = new List<MonoBehaviour>();
    /// <summary>
    /// Only stores references. It must run before Refresh, because the populate steps silently skip
    /// a null root or prefab and the panel then stays empty.
    /// </summary>
    public void Configure(
        ScrollRect consumableScrollRect,
        Transform consumableListRoot,
        GameObject consumableListEntryPrefab,
        Transform partyMemberRoot,
        GameObject consumablePartyEntryPrefab,
        int maxPartyEntries)
    {
        this.consumableScrollRect = consumableScrollRect;
        this.consumableListRoot = consumableListRoot;
        this.consumableListEntryPrefab = consumableListEntryPrefab;
        this.partyMemberRoot = partyMemberRoot;
        this.consumablePartyEntryPrefab = consumablePartyEntryPrefab;
        this.maxPartyEntries = maxPartyEntries;
    }

    public void SetHeaderTargets(IEnumerable<MonoBehaviour> targets)
    {
        // Null elements are dropped and a null sequence becomes an empty list. During party
        // selection the navigator holds party targets, so the new headers take effect only on the
        // next return to list mode.
        headerTargets = targets?.Where(target => target != null).ToList() ?? new List<MonoBehaviour>();
        if (!selectingParty)
        {
            UpdateListNavigationTargets();
        }
    }

    public void ShowItems(MonoBehaviour preferredHoverTarget = null)
    {
        Refresh(false, preferredHoverTarget);
    }

    public void Enable()
    {
        Refresh();
    }

    /// <summary>
    /// Resets the mode flags and pointer but leaves the built entries in place; the next Enable or
    /// ShowItems rebuilds them.
    /// </summary>
    public void Disable()
    {
        selectingParty = false;
        isUsingItem = false;
        lastPartyCancelFrame = -1;
        ClearFinger();
        UnlockConsumableTooltip();
    }

    public void SelectConsumable(ConsumableListEntry entry)
    {
        if (entry == null || isUsingItem)
        {
            return;
        }
        // An entry that is not usable in the field is ignored, so the panel stays in list mode.
        if (!entry.IsFieldUsable)
        {
            return;
        }

        selectedConsumableEntry = entry;
        selectedConsumableHeader = entry.Header;
        // The item id is kept apart from the entry because Refresh destroys entries and uses this
        // id to find the matching new one.
        selectedConsumableId = entry.ItemSlot?.itemId;
        EnterPartySelection();
    }

    public void NotifyPartyEntryHovered(ConsumablePartyEntry entry)
    {
        if (!selectingParty || entry == null)
        {
            return;
        }

        selectedPartyMember = entry.Member;
        ShowBattleFinger(entry);
    }

    public void NotifyPartyEntryUnhovered(ConsumablePartyEntry entry)
    {
        if (!selectingParty || entry == null)
        {
            return;
        }
        ClearFinger();
    }

    /// <summary>
    /// Ignored while an item is already being used, so repeated clicks during the asynchronous Lua
    /// calls cannot start a second use.
    /// </summary>
    public void UseItemOnMember(ConsumablePartyEntry entry)
    {
        if (!selectingParty || entry == null || isUsingItem)
        {
            return;
        }

        if (entry.Member == null)
        {
            return;
        }

        selectedPartyMember = entry.Member;
        StartCoroutine(UseItemOnMemberCoroutine(entry.Member));
    }

    public void CancelPartySelection()
    {
        if (!selectingParty || isUsingItem)
        {
            return;
        }

        ExitPartySelection(false, null);
        lastPartyCancelFrame = Time.frameCount;
    }

    /// <summary>
    /// Same as CancelPartySelection, but reports whether a cancel actually happened so the caller
    /// can decide whether to handle the input itself.
    /// </summary>
    public bool TryCancelPartySelection()
    {
        if (!selectingParty || isUsingItem)
        {
            return false;
        }

        ExitPartySelection(false, null);
        lastPartyCancelFrame = Time.frameCount;
        return true;
    }

    private void Refresh(bool keepSelection = false, MonoBehaviour preferredHoverTarget = null)
    {
        // The selection is captured before ClearEntries destroys the entries. With keepSelection
        // false both values are null, so the panel always falls back to list mode.
        string retainedConsumableId = keepSelection ? selectedConsumableId : null;
        PartyMember retainedPartyMember = keepSelection ? selectedPartyMember : null;

        ClearEntries();
        PopulateConsumables();
        PopulatePartyMembers();
        AttachSnapper();

        if (!string.IsNullOrEmpty(retainedConsumableId))
        {
            ConsumableListEntry retained = consumableEntries.FirstOrDefault(
                entry => entry?.ItemSlot?.itemId == retainedConsumableId);
            // The retained entry is matched by item id. If the last unit was consumed, the slot
            // has count 0, no entry is built, and the panel returns to the list with the hover
            // reset to the first target.
            if (retained != null && retained.IsFieldUsable)
            {
                selectedConsumableEntry = retained;
                selectedConsumableHeader = retained.Header;
                selectedConsumableId = retained.ItemSlot?.itemId;
                EnterPartySelection(retainedPartyMember);
                return;
            }
        }

        ExitPartySelection(true, preferredHoverTarget);
    }

    private void ClearEntries()
    {
        foreach (ConsumableListEntry entry in consumableEntries)
        {
            if (entry != null)
            {
                Destroy(entry.gameObject);
            }
        }
        consumableEntries.Clear();

        foreach (ConsumablePartyEntry entry in partyEntries)
        {
            if (entry != null)
            {
                Destroy(entry.gameObject);
            }
        }
        partyEntries.Clear();
    }

    /// <summary>
    /// Builds one list entry per inventory slot that has a positive count and a consumable header
    /// in the database. Other slots are skipped without an entry.
    /// </summary>
    private void PopulateConsumables()
    {
        if (consumableListRoot == null || consumableListEntryPrefab == null)
        {
            return;
        }

        if (consumableScrollRect != null)
        {
            // A value of 1 scrolls the list back to the top on each rebuild.
            consumableScrollRect.verticalNormalizedPosition = 1f;
        }

        Inventory inventory = ExpeditionState.Instance?.Inventory;
        if (inventory == null)
        {
            return;
        }

        foreach (InventorySlot slot in inventory.GetAll())
        {
            if (slot == null || slot.count <= 0)
            {
                continue;
            }

            ConsumableHeader header = GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(slot.itemId);
            if (header == null)
            {
                continue;
            }

            GameObject entryGO = Instantiate(consumableListEntryPrefab, consumableListRoot);
            ConsumableListEntry entry = entryGO.GetComponent<ConsumableListEntry>();
            // A prefab without the component still works; the component is added at runtime.
            if (entry == null)
            {
                entry = entryGO.AddComponent<ConsumableListEntry>();
            }
            entry.Initialize(header, slot, this);
            consumableEntries.Add(entry);
        }
    }

    private void PopulatePartyMembers()
    {
        if (partyMemberRoot == null || consumablePartyEntryPrefab == null)
        {
            return;
        }

        ExpeditionState state = ExpeditionState.Instance;
        List<PartyMember> partyMembers = state?.party?.PartyMembers;
        if (partyMembers == null)
        {
            return;
        }

        // Takes the larger of the two sizes. For example, maxPartyEntries 4 with a fielded size of
        // 3 lists the first 4 members, or all of them if there are fewer.
        int fieldedPartySize = Mathf.Max(maxPartyEntries, state.FieldedPartySize);
        foreach (PartyMember member in partyMembers.Take(fieldedPartySize))
        {
            GameObject entryGO = Instantiate(consumablePartyEntryPrefab, partyMemberRoot);
            ConsumablePartyEntry entry = entryGO.GetComponent<ConsumablePartyEntry>();
            if (entry == null)
            {
                entry = entryGO.AddComponent<ConsumablePartyEntry>();
            }
            entry.Initialize(member, this);
            partyEntries.Add(entry);
        }
    }

    /// <summary>
    /// With no party entries it returns at once, and selectingParty stays false.
    /// </summary>
    private void EnterPartySelection(PartyMember preferredMember = null)
    {
        if (partyEntries.Count == 0)
        {
            return;
        }

        selectingParty = true;
        UpdateEntryInteractable();
        LockConsumableTooltip();

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator != null)
        {
            List<MonoBehaviour> targets = partyEntries
                .Select(entry => HoverTargetUtils.GetHoverTarget(entry.gameObject))
                .Where(mb => mb != null)
                .ToList();

            navigator.SetHoverTargets(targets);

            // The preferred member is matched by reference, which is the member that was selected
            // before the rebuild. If it is not found, hover goes to the first party entry.
            var preferredEntry = preferredMember == null
                ? null
                : partyEntries.FirstOrDefault(entry => entry != null && ReferenceEquals(entry.Member, preferredMember));
            MonoBehaviour preferredTarget = preferredEntry != null
                ? HoverTargetUtils.GetHoverTarget(preferredEntry.gameObject)
                : null;
            MonoBehaviour target = preferredTarget ?? targets.FirstOrDefault();
            // Hover is forced only in keyboard mode. In mouse mode the pointer's own hover picks
            // the member.
            if (target != null && !CursorModeService.IsMouseMode)
            {
                CursorModeService.RequestKeyboardMode(true);
                navigator.ForceHover(target);
            }
        }
    }

    /// <summary>
    /// This is the one path back to list mode. It turns the list entries interactable again,
    /// removes the pointer and highlights, releases the tooltip and restores list navigation
    /// targets.
    /// </summary>
    private void ExitPartySelection(bool resetSelection = false, MonoBehaviour preferredHoverTarget = null)
    {
        selectingParty = false;
        UpdateEntryInteractable();
        ClearFinger();
        UnlockConsumableTooltip();
        UpdateListNavigationTargets(resetSelection, preferredHoverTarget);
    }

    /// <summary>
    /// Keeps exactly one group interactable: the list entries outside party selection and the party
    /// entries inside it.
    /// </summary>
    private void UpdateEntryInteractable()
    {
        PruneDestroyedEntries();
        foreach (ConsumableListEntry entry in consumableEntries)
        {
            entry?.SetInteractable(!selectingParty);
        }

        foreach (ConsumablePartyEntry entry in partyEntries)
        {
            entry?.SetInteractable(selectingParty);
        }
    }

    private void ShowBattleFinger(ConsumablePartyEntry entry)
    {
        if (selectedConsumableHeader == null || entry == null)
        {
            return;
        }

        // The old pointer and every highlight are cleared first, so only the hovered member is
        // marked.
        ClearFinger();

        FieldMenuPointerManager.Instance?.ShowPointer(
            entry.FingerAnchor,
            false,
            new Vector2(20f, 0f),
            actionLabel: selectedConsumableHeader?.Json?.displayName);

        entry.SetSelectionHighlight(true);
    }

    private void ClearFinger()
    {
        FieldMenuPointerManager.Instance?.ClearPointer();

        foreach (ConsumablePartyEntry entry in partyEntries)
        {
            entry?.SetSelectionHighlight(false);
        }
    }

    private void LockConsumableTooltip()
    {
        string description = selectedConsumableEntry?.TooltipDescription;
        // When the selected entry has no description, the tooltip is left unlocked.
        if (string.IsNullOrEmpty(description))
        {
            return;
        }

        FieldMenu.For(this)?.LockTooltip(description);
    }

    private void UnlockConsumableTooltip()
    {
        FieldMenu.For(this)?.UnlockTooltip();
    }

    private IEnumerator UseItemOnMemberCoroutine(PartyMember target)
    {
        if (target == null || selectedConsumableHeader == null)
        {
            yield break;
        }

        // The flag is raised before validation, because validation can yield across frames, and it
        // is cleared on every exit path below.
        isUsingItem = true;
        bool valid = true;
        yield return ValidateUse(selectedConsumableHeader, target, ok => valid = ok);
        // Use stops when validation returns false or the header has no field-effect function. The
        // panel stays in party selection and nothing is consumed.
        if (!valid || !CanApply(selectedConsumableHeader))
        {
            isUsingItem = false;
            yield break;
        }

        isUsingItem = true;
        yield return ApplyUse(selectedConsumableHeader, selectedConsumableId, target);
        isUsingItem = false;

        // The rebuild keeps the item and member selected so the same item can be used again at
        // once.
        Refresh(keepSelection: true, preferredHoverTarget: null);
        FieldMenu.For(this)?.partyList?.RefreshVitals();
    }

    public static IEnumerator ValidateUse(ConsumableHeader header, PartyMember target, Action<bool> done)
    {
        // With no validator function, or any result other than boolean false, the use is allowed.
        // For example, a script that returns nil passes, and one that returns false is rejected.
        DynValue fieldValidate = header?.FieldValidate;
        if (fieldValidate != null && fieldValidate.Type == DataType.Function)
        {
            DynValue validateResult = DynValue.NewBoolean(true);
            Script ownerScript = fieldValidate.Function.OwnerScript;
            // The validator gets a context object built from the header and target, and it runs
            // under the script that owns the function.
            FieldItemContextLua context = new FieldItemContextLua(header, target);
            yield return LuaExecutor.Instance.RunLua(
                fieldValidate,
                ownerScript,
                value => validateResult = value,
                null,
                DynValue.FromObject(ownerScript, context));

            if (validateResult.Type == DataType.Boolean && !validateResult.Boolean)
            {
                done?.Invoke(false);
                yield break;
            }
        }

        done?.Invoke(true);
    }

    public static bool CanApply(ConsumableHeader header)
    {
        return header?.FieldEffect != null && header.FieldEffect.Type == DataType.Function;
    }

    public static IEnumerator ApplyUse(ConsumableHeader header, string itemId, PartyMember target)
    {
        if (!CanApply(header) || target == null)
        {
            yield break;
        }

        DynValue fieldEffect = header.FieldEffect;
        DynValue result = DynValue.NewBoolean(true);
        Script ownerScript = fieldEffect.Function.OwnerScript;
        FieldItemContextLua context = new FieldItemContextLua(header, target);
        yield return LuaExecutor.Instance.RunLua(
            fieldEffect,
            ownerScript,
            value => result = value,
            null,
            DynValue.FromObject(ownerScript, context));

        // Only an explicit boolean false from the effect stops consumption. True, nil, numbers or
        // tables all count as a used item.
        bool shouldConsume = result.Type != DataType.Boolean || result.Boolean;
        if (shouldConsume && !string.IsNullOrEmpty(itemId))
        {
            // One unit is removed only when an item id is known. The hooks below still run when
            // the id is empty.
            ExpeditionState.Instance.Inventory.Remove(itemId, 1);
        }

        if (shouldConsume)
        {
            RunFieldItemUsedHooks(target, header);
        }
    }

    public static void RunFieldItemUsedHooks(PartyMember member, ConsumableHeader header)
    {
        if (member == null || header == null)
        {
            return;
        }

        // The scoped JSON id is preferred and the header Id is the fallback. When both are null,
        // handlers receive an empty string.
        string consumableId = header.Json?.GetScopedId() ?? header.Id;
        // The loop walks a list copied before any handler runs, so handlers that change the
        // member's passives do not alter this loop.
        foreach (PassiveInstance passive in member.GetAllActivePassives().ToList())
        {
            PassiveHeader passiveHeader = passive.GetHeader();
            DynValue handler = passiveHeader?.Table?.Get("onFieldItemUsed");
            if (handler == null || handler.Type != DataType.Function)
            {
                continue;
            }

            Script script = passiveHeader.Script;
            // Lua runtime errors are logged per passive and the loop moves on to the next one.
            // Other exception types are not caught here.
            try
            {
                script.Call(handler,
                    DynValue.FromObject(script, new PartyMemberLua(member)),
                    DynValue.NewString(consumableId ?? string.Empty),
                    DynValue.FromObject(script, new PassiveLua(passive)));
            }
            catch (ScriptRuntimeException ex)
            {
                UnityEngine.Debug.LogError("[ConsumablesPanelManager] onFieldItemUsed error in '" +
                    passive.passiveId + "': " + ex.DecoratedMessage);
            }
        }
    }

    private void AttachSnapper()
    {
        if (consumableScrollRect != null)
        {
            // This runs on every rebuild, so the scroll view is set up to follow the selected
            // entry.
            ScrollRectSnapToSelection.GetOrAdd(consumableScrollRect);
        }
    }

    private void UpdateListNavigationTargets(bool resetSelection = false, MonoBehaviour preferredHoverTarget = null)
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
        {
            return;
        }

        PruneDestroyedEntries();
        // Header targets come first, then each live entry's hover target. Entries or targets that
        // are null are dropped.
        var targets = headerTargets
            .Concat(consumableEntries.Select(entry => entry == null ? null : HoverTargetUtils.GetHoverTarget(entry.gameObject)))
            .Where(mb => mb != null)
            .ToList();
        navigator.SetHoverTargets(targets);

        // A reset hovers the first target, which is a header when any exist. Otherwise the
        // previously chosen entry is hovered again. With neither, the current hover is left alone.
        MonoBehaviour resetTarget = resetSelection
            ? targets.FirstOrDefault()
            : (selectedConsumableEntry == null
                ? null
                : HoverTargetUtils.GetHoverTarget(selectedConsumableEntry.gameObject));

        if (resetTarget != null)
        {
            navigator.ForceHover(resetTarget);
        }
    }

    private void PruneDestroyedEntries()
    {
        // Destroyed Unity objects compare equal to null, so this drops entries that were destroyed
        // elsewhere. It also drops the cached header and id when the selected entry is gone.
        consumableEntries.RemoveAll(entry => entry == null);
        partyEntries.RemoveAll(entry => entry == null);

        if (selectedConsumableEntry == null)
        {
            selectedConsumableHeader = null;
            selectedConsumableId = null;
        }
    }
}
