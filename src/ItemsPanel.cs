/*
 * Runs a fullscreen items menu with three tabs: consumables, equipment and key items. Each tab is
 * backed by a panel manager component that is found on, or added to, that tab's object. Tab
 * objects and tab buttons come from serialized fields or, when those are unset, from a name search
 * of the child hierarchy. Each button then gets a click handler and hover components. ShowTab
 * activates one tab object, passes the header hover targets to that tab's manager, shows its
 * items, disables other managers and restyles the buttons. Awake, OnEnable and ShowItems repeat
 * the same setup calls, and those calls tolerate running again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ItemsPanel : FieldMenuSubPanelFullscreen
{
    /// <summary>
    /// The value stored in activeTab picks which tab object is active and which manager is shown.
    /// </summary>
    private enum ItemsTab
    {
        Consumables,
        Equipment,
        KeyItems
    }

    [Header("Tabs")]
    [SerializeField] private GameObject consumablesTab;
    [SerializeField] private GameObject equipmentTab;
    [SerializeField] private GameObject keyItemsTab;
    [SerializeField] private Button consumablesTabButton;
    [SerializeField] private Button equipmentTabButton;
    [SerializeField] private Button keyItemsTabButton;

    [Header("Consumables")]
    [SerializeField] private ScrollRect consumableScrollRect;
    [SerializeField] private Transform consumableListRoot;
    [SerializeField] private GameObject consumableListEntryPrefab;
    [SerializeField] private Transform partyMemberRoot;
    [SerializeField] private GameObject consumablePartyEntryPrefab;
    /// <summary>
    /// Passed unchanged to ConsumablesPanelManager.Configure each time EnsureManager runs.
    /// </summary>
    [SerializeField] private int maxPartyEntries = 4;

    [Header("Equipment")]
    [SerializeField] private ScrollRect equipmentScrollRect;
    [SerializeField] private Transform equipmentListRoot;
    [SerializeField] private GameObject equipmentListEntryPrefab;
    [SerializeField] private GameObject equipmentModifierTooltipPanel;
    [SerializeField] private AdvancedTextDisplayer equipmentModifierTooltipDisplayer;

    [Header("Key Items")]
    [SerializeField] private ScrollRect keyItemScrollRect;
    [SerializeField] private Transform keyItemListRoot;
    [SerializeField] private GameObject keyItemListEntryPrefab;

    private ConsumablesPanelManager consumablesManager;
    private EquipmentPanelManager equipmentManager;
    private KeyItemsPanelManager keyItemsManager;
    /// <summary>
    /// Kept across OnDisable, so OnEnable shows the last tab again, while ShowItems resets it to
    /// Consumables.
    /// </summary>
    private ItemsTab activeTab = ItemsTab.Consumables;
    /// <summary>
    /// Set after the first WireTabButtons pass so later calls from Awake, OnEnable or ShowItems
    /// skip the button search and rewiring.
    /// </summary>
    private bool tabButtonsWired;
    /// <summary>
    /// ItemTabButton components on the tab buttons; GetTabHeaderTargets collects the non-null ones
    /// as the header row handed to the managers.
    /// </summary>
    private ItemTabButton consumablesHoverTarget;
    private ItemTabButton equipmentHoverTarget;
    private ItemTabButton keyItemsHoverTarget;

    /// <summary>
    /// Public entry point that opens on the consumables tab whatever tab was shown last.
    /// </summary>
    public void ShowItems()
    {
        EnsureManager();
        EnsureTabReferences();
        WireTabButtons();
        activeTab = ItemsTab.Consumables;
        ShowTab(activeTab);
    }

    /// <summary>
    /// Returns false on any tab other than consumables without asking the manager; otherwise true
    /// when this call cancels a party selection or the manager reports one canceled this frame.
    /// </summary>
    public bool TryCancelConsumableSelection()
    {
        EnsureManager();
        if (activeTab != ItemsTab.Consumables)
        {
            return false;
        }

        if (consumablesManager.TryCancelPartySelection())
        {
            return true;
        }

        return consumablesManager.WasPartySelectionCanceledThisFrame;
    }

    private void Awake()
    {
        EnsureManager();
        EnsureTabReferences();
        WireTabButtons();
    }

    private void OnEnable()
    {
        EnsureManager();
        EnsureTabReferences();
        WireTabButtons();
        ShowTab(activeTab);
    }

    /// <summary>
    /// Managers are only disabled, and activeTab is kept, so OnEnable can show the same tab again.
    /// </summary>
    private void OnDisable()
    {
        consumablesManager?.Disable();
        equipmentManager?.Disable();
        keyItemsManager?.Disable();
    }

    /// <summary>
    /// For each tab object, reuses the manager component already on it or adds one, then calls
    /// Configure every time with the current serialized references. When a tab object is null its
    /// manager field is left as it was, so callers use null-conditional calls.
    /// </summary>
    private void EnsureManager()
    {
        EnsureTabReferences();

        if (consumablesTab != null)
        {
            consumablesManager = consumablesTab.GetComponent<ConsumablesPanelManager>();
        }

        if (consumablesManager == null && consumablesTab != null)
        {
            consumablesManager = consumablesTab.AddComponent<ConsumablesPanelManager>();
        }

        if (consumablesManager != null)
        {
            consumablesManager.Configure(consumableScrollRect, consumableListRoot, consumableListEntryPrefab, partyMemberRoot, consumablePartyEntryPrefab, maxPartyEntries);
        }

        if (equipmentTab != null)
        {
            equipmentManager = equipmentTab.GetComponent<EquipmentPanelManager>();
        }

        if (equipmentManager == null && equipmentTab != null)
        {
            equipmentManager = equipmentTab.AddComponent<EquipmentPanelManager>();
        }

        if (equipmentManager != null)
        {
            equipmentManager.Configure(equipmentScrollRect, equipmentListRoot, equipmentListEntryPrefab, equipmentModifierTooltipPanel, equipmentModifierTooltipDisplayer);
        }

        if (keyItemsTab != null)
        {
            keyItemsManager = keyItemsTab.GetComponent<KeyItemsPanelManager>();
        }

        if (keyItemsManager == null && keyItemsTab != null)
        {
            keyItemsManager = keyItemsTab.AddComponent<KeyItemsPanelManager>();
        }

        if (keyItemsManager != null)
        {
            keyItemsManager.Configure(keyItemScrollRect, keyItemListRoot, keyItemListEntryPrefab);
        }
    }

    public void OnConsumablesTabClicked()
    {
        ShowTab(ItemsTab.Consumables);
    }

    public void OnEquipmentTabClicked()
    {
        ShowTab(ItemsTab.Equipment);
    }

    public void OnKeyItemsTabClicked()
    {
        ShowTab(ItemsTab.KeyItems);
    }

    private void ShowTab(ItemsTab tab)
    {
        EnsureTabReferences();
        activeTab = tab;
        var navigator = FieldCursorNavigator.Instance;
        var headerTargets = GetTabHeaderTargets();
        // Keeps the navigator's current hover only if it is one of the tab headers, e.g. the
        // equipment header that was just clicked; only the equipment branch passes it on.
        MonoBehaviour currentHoverTarget = navigator != null ? navigator.CurrentHover as MonoBehaviour : null;
        if (currentHoverTarget != null && !headerTargets.Contains(currentHoverTarget))
        {
            currentHoverTarget = null;
        }

        // Each tab object is activated only when it matches the requested tab, so at most one of
        // the three is active after these checks.
        if (consumablesTab != null)
        {
            consumablesTab.SetActive(tab == ItemsTab.Consumables);
        }

        if (equipmentTab != null)
        {
            equipmentTab.SetActive(tab == ItemsTab.Equipment);
        }

        if (keyItemsTab != null)
        {
            keyItemsTab.SetActive(tab == ItemsTab.KeyItems);
        }

        // EnsureManager runs again before the chosen manager is used, because activating its tab
        // object may be the first time it is needed; Disable is then called on the other managers
        // listed in the branch.
        if (tab == ItemsTab.Consumables)
        {
            EnsureManager();
            consumablesManager?.SetHeaderTargets(headerTargets);
            consumablesManager?.ShowItems();
            equipmentManager?.Disable();
        }
        else if (tab == ItemsTab.Equipment)
        {
            EnsureManager();
            equipmentManager?.SetHeaderTargets(headerTargets);
            equipmentManager?.ShowItems(currentHoverTarget);
            consumablesManager?.Disable();
        }
        else
        {
            EnsureManager();
            keyItemsManager?.SetHeaderTargets(headerTargets);
            keyItemsManager?.ShowItems();
            consumablesManager?.Disable();
            equipmentManager?.Disable();
        }

        // Styling runs last; the three flags are mutually exclusive, so only the chosen tab's
        // button is drawn as selected.
        FieldMenuStyle.ShowItemTab(consumablesTabButton, tab == ItemsTab.Consumables);
        FieldMenuStyle.ShowItemTab(equipmentTabButton, tab == ItemsTab.Equipment);
        FieldMenuStyle.ShowItemTab(keyItemsTabButton, tab == ItemsTab.KeyItems);
    }

    /// <summary>
    /// Searches only when all three tab fields are null; if any one is assigned, the others stay as
    /// they are.
    /// </summary>
    private void EnsureTabReferences()
    {
        if (consumablesTab != null || equipmentTab != null || keyItemsTab != null)
        {
            return;
        }

        // Prefers the first descendant named "ItemTabs", inactive ones included, and otherwise
        // searches this whole hierarchy; the search root itself can match too.
        var tabsRoot = GetComponentsInChildren<Transform>(true).FirstOrDefault(child => child.name == "ItemTabs");
        var searchRoot = tabsRoot != null ? tabsRoot : transform;
        foreach (var child in searchRoot.GetComponentsInChildren<Transform>(true))
        {
            // The first object found with each name wins; later objects with the same name are
            // ignored by the null checks.
            if (consumablesTab == null && child.name == "Consumables")
            {
                consumablesTab = child.gameObject;
                continue;
            }

            if (equipmentTab == null && child.name == "Equipment")
            {
                equipmentTab = child.gameObject;
                continue;
            }

            if (keyItemsTab == null && child.name == "Key Items")
            {
                keyItemsTab = child.gameObject;
            }
        }
    }

    /// <summary>
    /// Each EnsureTabButton call also fills its hover-target field through the out parameter, so
    /// GetTabHeaderTargets depends on this having run.
    /// </summary>
    private void WireTabButtons()
    {
        if (tabButtonsWired)
        {
            return;
        }

        consumablesTabButton = EnsureTabButton(consumablesTabButton, "Consumables", OnConsumablesTabClicked, out consumablesHoverTarget);
        equipmentTabButton = EnsureTabButton(equipmentTabButton, "Equipment", OnEquipmentTabClicked, out equipmentHoverTarget);
        keyItemsTabButton = EnsureTabButton(keyItemsTabButton, "Key Items", OnKeyItemsTabClicked, out keyItemsHoverTarget);

        tabButtonsWired = true;
    }

    /// <summary>
    /// With an assigned button, only ensures HoverSelectable and ItemTabButton components and the
    /// click handler. Otherwise it looks for an object with the tab's name and takes a Button on it
    /// or on a descendant. Returns null, with hoverTarget null, when nothing is found.
    /// </summary>
    private Button EnsureTabButton(Button existing, string name, UnityEngine.Events.UnityAction handler, out ItemTabButton hoverTarget)
    {
        hoverTarget = null;

        if (existing != null)
        {
            if (existing.GetComponent<HoverSelectable>() == null)
            {
                existing.gameObject.AddComponent<HoverSelectable>();
            }

            hoverTarget = existing.GetComponent<ItemTabButton>();
            if (hoverTarget == null)
            {
                hoverTarget = existing.gameObject.AddComponent<ItemTabButton>();
            }

            // Removing before adding leaves a single copy of the handler even if wiring runs
            // again; removing a listener that is not registered has no effect.
            existing.onClick.RemoveListener(handler);
            existing.onClick.AddListener(handler);
            return existing;
        }

        var tabs = GetComponentsInChildren<Transform>(true).FirstOrDefault(child => child.name == "ItemTabs");
        var buttonsRoot = GetComponentsInChildren<Transform>(true).FirstOrDefault(child => child.name == "Buttons");
        // A "Buttons" child wins over "ItemTabs" even when both exist. For example, with no
        // "Buttons" child but an "ItemTabs" child, the lookup for "Equipment" runs only under
        // ItemTabs, and with neither it runs under this transform.
        Component searchRoot = buttonsRoot != null ? buttonsRoot : tabs;
        if (searchRoot == null)
        {
            searchRoot = transform;
        }

        var target = searchRoot.GetComponentsInChildren<Transform>(true).FirstOrDefault(child => child.name == name);
        if (target == null)
        {
            return null;
        }

        Button button = target.GetComponent<Button>();
        if (button == null)
        {
            // Falls back to the first Button in the target's descendants, inactive ones included,
            // for layouts where the named object is only a container.
            button = target.GetComponentInChildren<Button>(true);
        }

        if (button == null)
        {
            return null;
        }

        if (button.GetComponent<HoverSelectable>() == null)
        {
            button.gameObject.AddComponent<HoverSelectable>();
        }

        hoverTarget = button.GetComponent<ItemTabButton>();
        if (hoverTarget == null)
        {
            hoverTarget = button.gameObject.AddComponent<ItemTabButton>();
        }

        button.onClick.RemoveListener(handler);
        button.onClick.AddListener(handler);
        return button;
    }

    /// <summary>
    /// Builds a new list on each call in the fixed order consumables, equipment, key items, then
    /// drops nulls. For example, if no equipment button was found, the list is [consumables,
    /// keyItems].
    /// </summary>
    private List<MonoBehaviour> GetTabHeaderTargets()
    {
        var targets = new List<MonoBehaviour>
        {
            consumablesHoverTarget,
            equipmentHoverTarget,
            keyItemsHoverTarget
        };
        targets.RemoveAll(target => target == null);
        return targets;
    }

    /// <summary>
    /// With no navigator it does nothing. Otherwise it registers the headers as hover targets, even
    /// an empty list, and then hovers preferredHoverTarget if it is among them, else the first
    /// header.
    /// </summary>
    private void UpdateHeaderNavigation(MonoBehaviour preferredHoverTarget = null)
    {
        var navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
        {
            return;
        }

        var targets = GetTabHeaderTargets();
        navigator.SetHoverTargets(targets);
        if (targets.Count == 0)
        {
            return;
        }

        MonoBehaviour firstTarget = preferredHoverTarget != null && targets.Contains(preferredHoverTarget)
            ? preferredHoverTarget
            : targets[0];
        navigator.ForceHover(firstTarget, false);
    }
}
