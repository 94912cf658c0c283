/*
 * Shows a recruit candidate's details in a menu made of a party entry and four sub-panels (core
 * stats, equipment, passives, abilities), and sends the recruit and exit buttons to
 * RecruitMenuController when one exists. Awake fills any unassigned reference by searching the
 * children. It records each panel's anchored position and the starting interactable or enabled
 * state of every selectable and hover component, then hides the menu and blocks input through its
 * CanvasGroup. ShowRecruit turns the panels back on at their recorded positions, fills them from
 * the member, restores the recorded interaction states and gives the cursor navigator an ordered
 * list of hover targets, with the recruit button first. Hide turns everything off again and clears
 * the navigator's targets.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Presents the recruit preview panels and wires the recruit and exit buttons.
/// </summary>
public class RecruitMenu : MonoBehaviour
{
    /// <summary>
    /// Awake sets this to the newest instance. OnDestroy clears it only if it still points at this
    /// one, so destroying an older duplicate leaves the newer reference in place.
    /// </summary>
    public static RecruitMenu Instance { get; private set; }

    [Header("UI References")]
    [SerializeField] private FieldMenuPartyList partyList;
    [SerializeField] private FieldMenuPartyEntry recruitEntry;
    [SerializeField] private CoreStatsPanel coreStatsPanel;
    [SerializeField] private EquipmentPanel equipmentPanel;
    [SerializeField] private PassivesPanel passivesPanel;
    [SerializeField] private AbilitiesPanel abilitiesPanel;
    [SerializeField] private GameObject tooltipPanel;
    [SerializeField] private GameObject metaDataPanel;
    [SerializeField] private AdvancedTextDisplayer tooltipTextDisplayer;
    [SerializeField] private FieldCursorNavigator cursorNavigator;

    [Header("Navigator Targets")]
    [SerializeField] private MonoBehaviour recruitButton;
    [SerializeField] private MonoBehaviour exitButton;

    /// <summary>
    /// Registration order here sets the order used by Hide, by state caching, and by the secondary
    /// navigator targets.
    /// </summary>
    private readonly List<FieldMenuSubPanel> trackedPanels = new List<FieldMenuSubPanel>();
    /// <summary>
    /// The anchored position captured at registration, which ActivatePanel puts back each time the
    /// panel is shown.
    /// </summary>
    private readonly Dictionary<FieldMenuSubPanel, Vector2> panelPositions = new Dictionary<FieldMenuSubPanel, Vector2>();
    /// <summary>
    /// Holds the first value seen for each component. Later caching passes never overwrite an
    /// existing entry.
    /// </summary>
    private readonly Dictionary<Selectable, bool> defaultSelectableStates = new Dictionary<Selectable, bool>();
    private readonly Dictionary<HoverSelectable, bool> defaultHoverStates = new Dictionary<HoverSelectable, bool>();

    /// <summary>
    /// Extra navigator roots. Their hover targets come after the recruit button and before the exit
    /// button in cursor order.
    /// </summary>
    [SerializeField]
    private List<MonoBehaviour> additionalNavigatorTargets = new List<MonoBehaviour>();

    private CanvasGroup canvasGroup;

    private void Awake()
    {
        // A duplicate only logs a warning. The singleton still moves to this instance.
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("[RecruitMenu] Duplicate instance detected. Rebinding singleton reference to the latest instance.");
        }

        Instance = this;

        if (partyList == null)
        {
            partyList = GetComponentInChildren<FieldMenuPartyList>(true);
        }

        if (recruitEntry == null)
        {
            if (partyList != null)
            {
                // Takes the first entry under the party list, counting inactive objects. If none
                // is found there, it searches the whole menu.
                recruitEntry = partyList.GetComponentsInChildren<FieldMenuPartyEntry>(true).FirstOrDefault();
            }

            if (recruitEntry == null)
            {
                recruitEntry = GetComponentInChildren<FieldMenuPartyEntry>(true);
            }
        }

        if (coreStatsPanel == null)
        {
            coreStatsPanel = GetComponentInChildren<CoreStatsPanel>(true);
        }

        if (equipmentPanel == null)
        {
            equipmentPanel = GetComponentInChildren<EquipmentPanel>(true);
        }

        if (passivesPanel == null)
        {
            passivesPanel = GetComponentInChildren<PassivesPanel>(true);
        }

        if (abilitiesPanel == null)
        {
            abilitiesPanel = GetComponentInChildren<AbilitiesPanel>(true);
        }

        // Added when missing so SetCanvasInteractivity always has a group to toggle input on.
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        // Replaces any serialized navigator with the static instance. That may be null, so every
        // navigator call below checks for null.
        cursorNavigator = FieldCursorNavigator.Instance;

        // The lists start empty, so only the panels found above are registered.
        trackedPanels.Clear();
        panelPositions.Clear();

        if (coreStatsPanel != null)
        {
            RegisterPanel(coreStatsPanel);
        }

        if (equipmentPanel != null)
        {
            RegisterPanel(equipmentPanel);
        }

        if (passivesPanel != null)
        {
            RegisterPanel(passivesPanel);
        }

        if (abilitiesPanel != null)
        {
            RegisterPanel(abilitiesPanel);
        }

        // Runs before anything is shown, so RestorePanelInteractivity has baseline values to
        // return to.
        CacheDefaultInteractionStates();

        SetCanvasInteractivity(false);
        HideImmediate();

        CacheTooltipReferences();
        RegisterButtonCallbacks();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void RegisterButtonCallbacks()
    {
        AttachClickListener(recruitButton, HandleRecruitButtonClicked);
        AttachClickListener(exitButton, HandleExitButtonClicked);
    }

    /// <summary>
    /// Accepts either the HoverButton itself or a component whose GameObject carries one. If
    /// neither holds, no listener is added and nothing is reported.
    /// </summary>
    private void AttachClickListener(MonoBehaviour target, UnityAction handler)
    {
        if (target == null || handler == null)
        {
            return;
        }

        HoverButton hoverButton = null;

        if (target is HoverButton typedButton)
        {
            hoverButton = typedButton;
        }
        else
        {
            hoverButton = target.GetComponent<HoverButton>();
        }

        if (hoverButton != null)
        {
            hoverButton.onClick.AddListener(handler);
        }
    }

    private void HandleRecruitButtonClicked()
    {
        if (RecruitMenuController.Instance != null)
        {
            RecruitMenuController.Instance.AcceptRecruit();
        }
    }

    /// <summary>
    /// Without a controller the menu can still close itself.
    /// </summary>
    private void HandleExitButtonClicked()
    {
        if (RecruitMenuController.Instance != null)
        {
            RecruitMenuController.Instance.HideRecruit();
        }
        else
        {
            Hide();
        }
    }

    /// <summary>
    /// Runs a search only when at least one reference is unassigned. It finds a child named
    /// "LowerRight", then "Tooltip" and "MetaData" beneath it by exact name. The text displayer is
    /// searched only inside the tooltip panel, so it stays null if that panel was not found.
    /// </summary>
    private void CacheTooltipReferences()
    {
        if (tooltipPanel != null && metaDataPanel != null && tooltipTextDisplayer != null)
        {
            return;
        }

        var lowerRight = GetComponentsInChildren<RectTransform>(true)
            .FirstOrDefault(rt => rt.gameObject.name == "LowerRight");

        if (lowerRight == null)
        {
            return;
        }

        if (tooltipPanel == null)
        {
            tooltipPanel = lowerRight.GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(rt => rt.gameObject.name == "Tooltip")?.gameObject;
        }

        if (metaDataPanel == null)
        {
            metaDataPanel = lowerRight.GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(rt => rt.gameObject.name == "MetaData")?.gameObject;
        }

        if (tooltipTextDisplayer == null)
        {
            tooltipTextDisplayer = tooltipPanel?.GetComponentInChildren<AdvancedTextDisplayer>(true);
        }
    }

    public GameObject TooltipPanel => tooltipPanel;
    public GameObject MetaDataPanel => metaDataPanel;
    public AdvancedTextDisplayer TooltipTextDisplayer => tooltipTextDisplayer;

    /// <summary>
    /// ShowTooltip and ShowMetaData switch the lower-right area between the two panels. Here the
    /// keyword-box layout is set again before each description is displayed.
    /// </summary>
    public void ShowTooltip(string description)
    {
        if (tooltipPanel != null)
        {
            tooltipPanel.SetActive(true);
        }

        if (metaDataPanel != null)
        {
            metaDataPanel.SetActive(false);
        }

        tooltipTextDisplayer?.UseKeywordBoxes(
            0f,
            new[] { KeywordBoxStack.Side.Above, KeywordBoxStack.Side.Left });

        tooltipTextDisplayer?.DisplayText(description);
    }

    public void ShowMetaData()
    {
        if (tooltipPanel != null)
        {
            tooltipPanel.SetActive(false);
        }

        if (metaDataPanel != null)
        {
            metaDataPanel.SetActive(true);
        }

        // Clears the tooltip text so hidden content does not remain in the displayer.
        tooltipTextDisplayer?.Clear();
    }

    /// <summary>
    /// The position is stored only for a panel on a RectTransform. Others are tracked without one.
    /// </summary>
    private void RegisterPanel(FieldMenuSubPanel panel)
    {
        if (panel == null)
        {
            return;
        }

        trackedPanels.Add(panel);

        if (panel.transform is RectTransform rectTransform)
        {
            panelPositions[panel] = rectTransform.anchoredPosition;
        }
    }

    private void SetCanvasInteractivity(bool interactable)
    {
        if (canvasGroup == null)
        {
            return;
        }

        canvasGroup.interactable = interactable;
        canvasGroup.blocksRaycasts = interactable;
    }

    private void CacheDefaultInteractionStates()
    {
        // The ContainsKey checks make the first recorded value win. Calling this again from
        // ShowRecruit only adds components it has not seen before.
        void CacheFrom(Component root)
        {
            if (root == null)
            {
                return;
            }

            foreach (var selectable in root.GetComponentsInChildren<Selectable>(true))
            {
                if (!defaultSelectableStates.ContainsKey(selectable))
                {
                    defaultSelectableStates[selectable] = selectable.interactable;
                }
            }
            foreach (var hover in root.GetComponentsInChildren<HoverSelectable>(true))
            {
                if (!defaultHoverStates.ContainsKey(hover))
                {
                    defaultHoverStates[hover] = hover.enabled;
                }
            }
        }

        foreach (var panel in trackedPanels)
        {
            CacheFrom(panel);
        }

        CacheFrom(recruitEntry);
        CacheFrom(recruitButton);
        CacheFrom(exitButton);

        if (additionalNavigatorTargets != null)
        {
            foreach (var target in additionalNavigatorTargets)
            {
                CacheFrom(target);
            }
        }
    }

    /// <summary>
    /// Entries whose component has since been destroyed compare equal to null under Unity's rules
    /// and are skipped.
    /// </summary>
    private void RestorePanelInteractivity()
    {
        foreach (var pair in defaultSelectableStates)
        {
            if (pair.Key == null)
            {
                continue;
            }

            pair.Key.interactable = pair.Value;
        }

        foreach (var pair in defaultHoverStates)
        {
            if (pair.Key == null)
            {
                continue;
            }

            pair.Key.enabled = pair.Value;
        }
    }

    /// <summary>
    /// Stops anything running on the panel before enabling it. The saved position is then applied.
    /// A panel that was never registered gets its current position recorded first, so it keeps that
    /// position.
    /// </summary>
    private void ActivatePanel(FieldMenuSubPanel panel)
    {
        if (panel == null)
        {
            return;
        }

        panel.StopAllCoroutines();
        panel.gameObject.SetActive(true);

        if (panel.transform is RectTransform rectTransform)
        {
            if (!panelPositions.ContainsKey(panel))
            {
                panelPositions[panel] = rectTransform.anchoredPosition;
            }

            if (panelPositions.TryGetValue(panel, out var savedPosition))
            {
                rectTransform.anchoredPosition = savedPosition;
            }
        }
    }

    public void ShowRecruit(PartyMember recruit)
    {
        if (recruit == null)
        {
            Debug.LogWarning("[RecruitMenu] Cannot display recruit information because the member is null.");
            return;
        }

        // Repeats the lookup from Awake, for the case where no entry existed then.
        if (recruitEntry == null)
        {
            if (partyList != null)
            {
                recruitEntry = partyList.GetComponentsInChildren<FieldMenuPartyEntry>(true).FirstOrDefault();
            }

            if (recruitEntry == null)
            {
                recruitEntry = GetComponentInChildren<FieldMenuPartyEntry>(true);
            }
        }

        if (recruitEntry != null)
        {
            recruitEntry.gameObject.SetActive(true);
            recruitEntry.SetPartyMember(recruit);
        }

        // Runs after SetPartyMember, so the entry's current child components are added to the
        // baseline without changing states that were already recorded.
        if (recruitEntry != null)
        {
            CacheDefaultInteractionStates();
        }

        // Each panel is activated before it is filled, because ActivatePanel is what enables its
        // GameObject.
        ActivatePanel(coreStatsPanel);
        coreStatsPanel?.DisplayCoreStats(recruit, null);

        ActivatePanel(equipmentPanel);
        equipmentPanel?.ShowEquipmentFor(recruit);

        ActivatePanel(passivesPanel);
        passivesPanel?.DisplayPassives(recruit, false);

        ActivatePanel(abilitiesPanel);
        abilitiesPanel?.DisplayAbilities(recruit);

        // Runs after every panel is filled and resets each recorded selectable and hover component
        // to its baseline state.
        RestorePanelInteractivity();

        SetCanvasInteractivity(true);

        // Runs last because CollectTargets skips inactive objects. The panels and the entry must
        // already be active to be collected.
        RefreshNavigatorTargets();
    }

    public void Hide()
    {
        foreach (var panel in trackedPanels)
        {
            if (panel == null)
            {
                continue;
            }

            panel.StopAllCoroutines();
            panel.gameObject.SetActive(false);
        }

        if (recruitEntry != null)
        {
            recruitEntry.gameObject.SetActive(false);
        }

        SetCanvasInteractivity(false);

        // Clearing the targets and hover keeps the cursor from resting on elements that are now
        // hidden.
        cursorNavigator?.SetHoverTargets(null);
        cursorNavigator?.ClearHover();
    }

    public void HideImmediate()
    {
        Hide();
    }

    /// <summary>
    /// Builds the navigator's target list. Targets come from the recruit button first, then the
    /// additional roots, the exit button, the party list, the recruit entry and the panels. A
    /// behaviour counts only if it is active and enabled and implements IHoverTarget. Any
    /// Selectable on its object must also be enabled, though interactable is not checked.
    /// </summary>
    private void RefreshNavigatorTargets()
    {
        if (cursorNavigator == null)
        {
            return;
        }

        var primaryTargets = new List<MonoBehaviour>();
        var secondaryTargets = new List<MonoBehaviour>();
        var seen = new HashSet<MonoBehaviour>();

        void CollectTargets(Component root, List<MonoBehaviour> destination)
        {
            if (root == null)
            {
                return;
            }

            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null || !behaviour.isActiveAndEnabled || !(behaviour is IHoverTarget))
                {
                    continue;
                }

                if (!behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var selectable = behaviour.GetComponent<Selectable>();
                if (selectable != null && !selectable.enabled)
                {
                    continue;
                }

                // The shared set keeps a behaviour found under several roots at its first position
                // only. For example, the recruit button nested under the party list stays a
                // primary target.
                if (!seen.Add(behaviour))
                {
                    continue;
                }

                destination.Add(behaviour);
            }
        }

        CollectTargets(recruitButton, primaryTargets);

        if (additionalNavigatorTargets != null)
        {
            foreach (var target in additionalNavigatorTargets)
            {
                CollectTargets(target, secondaryTargets);
            }
        }

        CollectTargets(exitButton, secondaryTargets);
        CollectTargets(partyList, secondaryTargets);
        CollectTargets(recruitEntry, secondaryTargets);

        foreach (var panel in trackedPanels)
        {
            CollectTargets(panel, secondaryTargets);
        }

        // With nothing to hover, the navigator is cleared instead of given an empty list.
        if (primaryTargets.Count == 0 && secondaryTargets.Count == 0)
        {
            cursorNavigator.SetHoverTargets(null);
            cursorNavigator.ClearHover();
            return;
        }

        var orderedAll = new List<MonoBehaviour>(primaryTargets.Count + secondaryTargets.Count);
        orderedAll.AddRange(primaryTargets);
        orderedAll.AddRange(secondaryTargets);

        cursorNavigator.SetHoverTargets(orderedAll);

        // Hover starts on the first primary target. If the recruit button yields none, it starts
        // on the first secondary target, such as the first additional root's target or the exit
        // button.
        var defaultTarget = primaryTargets.FirstOrDefault() ?? orderedAll.FirstOrDefault();
        if (defaultTarget != null)
        {
            cursorNavigator.ForceHover(defaultTarget, false);
        }
    }
}
