/*
 * Shows a battle inspect window for one unit, filling the stats, passives and statuses panels and
 * a member entry, then opening it through the scaler. When UiGame reports "inspect" as replaced,
 * ShowForUnit hides this window and tries UiGame.OpenInspect, populating locally only if that
 * returns false. Missing references are looked up by child type or by lowercase name substring, at
 * Awake and again on each show. While open, the window pushes one focus frame on
 * FieldCursorNavigator and hands it hover targets, and ownsFocusFrame makes every hide path and
 * OnDestroy release that frame once. Cancel input and the close button first unlock a locked
 * UnitStatusDisplay and close the window only on a later press.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class BattleInspectMenu : MonoBehaviour
{
    [SerializeField] private SmoothScaler scaler;
    [SerializeField] private CoreStatsPanel statsPanel;
    [SerializeField] private PassivesPanel passivesPanel;
    [SerializeField] private StatusesPanel statusPanel;
    [SerializeField] private RectTransform memberEntryRoot;
    [SerializeField] private GameObject baseMemberEntryPrefab;
    [SerializeField] private GameObject metaDataPanel;
    [SerializeField] private GameObject tooltipPanel;
    [SerializeField] private AdvancedTextDisplayer tooltipTextDisplayer;
    [SerializeField] private HoverButton closeButton;

    /// <summary>
    /// Found among the children or instantiated once from the prefab, then reused for every unit
    /// shown.
    /// </summary>
    private FieldMenuBaseMemberEntry activeMemberEntry;
    /// <summary>
    /// True between PushFocus in RegisterHoverTargets and ReleaseNavigationFocus, keeping each push
    /// paired with exactly one release.
    /// </summary>
    private bool ownsFocusFrame;
    /// <summary>
    /// Set by a scroll reset so LateUpdate keeps forcing lists to the top for as long as
    /// ScrollRectTop.IsCollapsed reports true.
    /// </summary>
    private bool holdListsAtTop;

    public static BattleInspectMenu Instance { get; private set; }

    private void Awake()
    {
        // The latest Awake wins; OnDestroy clears Instance only if it still points here.
        Instance = this;
        if (scaler == null) scaler = GetComponent<SmoothScaler>();
        AutoWirePanels();
        WireCloseButton();
        // The menu starts inactive, at zero scale and non-interactive.
        HideInstant();
    }

    public static BattleInspectMenu GetOrFindInstance()
    {
        if (Instance != null)
            return Instance;
        // Passing true includes inactive objects, which matters because the menu deactivates
        // itself in Awake.
        BattleInspectMenu found = FindObjectOfType<BattleInspectMenu>(true);
        if (found != null)
            Instance = found;
        return Instance;
    }

    public void ShowForUnit(BattleUnit unit)
    {
        // If OpenInspect returns false, control falls through and the local window is used after
        // all; in the other branch, any replacement inspect still open is closed before this one
        // shows.
        if (UiGame.PackReplaces("inspect"))
        {
            if (gameObject.activeSelf)
                HideInstant();
            // The menu's parent is passed as host when it has one, otherwise the menu itself.
            if (UiGame.OpenInspect(unit, transform.parent != null ? transform.parent : transform))
                return;
        }
        else if (UiGame.InspectOpen) { UiGame.CloseInspect(); }
        // Lookups are retried on every show, so references still null at Awake get another chance;
        // WireCloseButton can run repeatedly without stacking listeners.
        AutoWirePanels();
        WireCloseButton();
        PopulateForUnit(unit);
        Show();
        // Runs after Show, so the canvas update inside it covers the now active window.
        ResetInspectScrollbars();
        RegisterHoverTargets();
    }

    public void Show()
    {
        gameObject.SetActive(true);
        if (scaler != null)
            scaler.Show();
    }

    public void Hide()
    {
        ReleaseNavigationFocus();
        UiGame.CloseInspect();
        if (scaler != null)
            scaler.Hide();
        else
            gameObject.SetActive(false);
    }

    private void HideAndRestoreBattleHoverIfNeeded()
    {
        Hide();
        // Only keyboard users get the battle cursor restored; with the mouse, the pointer decides
        // hover.
        if (!(CursorModeService.IsKeyboardMode
              || BattleCursorNavigator.UsingKeyboard))
            return;
        UnitStatusDisplay display = UnitStatusDisplay.Instance;
        // A missing or locked status display passes null to ViewFor; a null view ends the method.
        IBattleUnitView view = BattleStage.ViewFor(display != null
                                                   && !display.IsLocked
            ? display.CurrentUnit : null);
        if (view == null)
            return;
        BattleCursorNavigator.Instance?.ForceHover(view);
    }

    public void HideInstant()
    {
        ReleaseNavigationFocus();
        UiGame.CloseInspect();
        if (scaler != null)
            scaler.ResetScale();
        // Scale is zeroed and raycasts blocked before deactivation, closing the window without
        // animation.
        transform.localScale = Vector3.zero;

        if (TryGetComponent(out CanvasGroup cg))
        {
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }

        gameObject.SetActive(false);
    }

    private void Update()
    {
        // Input is ignored while the window is inactive or the pause menu blocks battle input.
        if (!gameObject.activeInHierarchy || BattlePauseMenu.BlocksBattleInput)
            return;

        // Right mouse button or the bound Cancel action.
        bool cancelPressed =
            CursorModeService.GetMouseButtonDown(1)
            || (KeyBindingManager.Instance != null
                && KeyBindingManager.Instance.IsPressed(
                    KeyBindingManager.GameAction.Cancel));
        if (!cancelPressed)
            return;

        UiSounds.Cancel();
        // With the status display locked, the first cancel only unlocks it and the window stays
        // open; the next cancel closes it.
        if (UnitStatusDisplay.Instance != null
            && UnitStatusDisplay.Instance.IsLocked)
        {
            UnitStatusDisplay.Instance.Unlock();
            return;
        }

        HideAndRestoreBattleHoverIfNeeded();
    }

    private void OnDestroy()
    {
        ReleaseNavigationFocus();
        if (closeButton != null)
            closeButton.onClick.RemoveListener(HandleCloseRequested);
        // Another menu may have replaced Instance since this one woke.
        if (Instance == this)
            Instance = null;
    }

    private void ReleaseNavigationFocus()
    {
        if (!ownsFocusFrame)
            return;
        ownsFocusFrame = false;
        if (FieldCursorNavigator.HasInstance)
            FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
    }

    private void AutoWirePanels()
    {
        if (statsPanel == null)
            statsPanel = GetComponentInChildren<CoreStatsPanel>(true);

        if (passivesPanel == null)
            passivesPanel = GetComponentInChildren<PassivesPanel>(true);

        if (statusPanel == null)
        {
            statusPanel = GetComponentInChildren<StatusesPanel>(true);
            if (statusPanel == null)
            {
                // Fallback for a direct child named "Statuses" that lacks the component: one is
                // added at runtime.
                Transform statusesT = transform.Find("Statuses");
                if (statusesT != null)
                    statusPanel = statusesT.gameObject.AddComponent<StatusesPanel>();
            }
        }

        if (memberEntryRoot == null)
        {
            Transform entries = transform.Find("Entries");
            // The as cast gives null when the child is missing or is not a RectTransform, and
            // EnsureMemberEntry then cannot instantiate.
            memberEntryRoot = entries as RectTransform;
        }

        if (activeMemberEntry == null)
            activeMemberEntry = GetComponentInChildren<FieldMenuBaseMemberEntry>(true);

        if (tooltipPanel == null)
        {
            // First RectTransform, including inactive ones and the root itself, whose lowercased
            // name contains "tooltip", so a child named "TooltipPanel" matches.
            tooltipPanel = GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(rt => rt.name.ToLowerInvariant().Contains("tooltip"))?.gameObject;
        }

        if (metaDataPanel == null)
        {
            metaDataPanel = GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(rt => rt.name.ToLowerInvariant().Contains("metadata"))?.gameObject;
        }

        if (tooltipTextDisplayer == null)
            tooltipTextDisplayer = tooltipPanel?.GetComponentInChildren<AdvancedTextDisplayer>(true);
    }

    private void WireCloseButton()
    {
        if (closeButton == null)
        {
            closeButton = GetComponentsInChildren<HoverButton>(true)
                .FirstOrDefault(btn => btn.name.ToLowerInvariant().Contains("close"));
        }

        if (closeButton == null)
            return;

        // Removing before adding leaves exactly one listener however often this runs.
        closeButton.onClick.RemoveListener(HandleCloseRequested);
        closeButton.onClick.AddListener(HandleCloseRequested);
    }

    public void CloseRequested()
    {
        HandleCloseRequested();
    }

    private void HandleCloseRequested()
    {
        UiSounds.Cancel();
        if (UnitStatusDisplay.Instance != null
            && UnitStatusDisplay.Instance.IsLocked)
        {
            UnitStatusDisplay.Instance.Unlock();
            return;
        }
        HideAndRestoreBattleHoverIfNeeded();
    }

    private FieldMenuBaseMemberEntry EnsureMemberEntry()
    {
        if (activeMemberEntry != null)
            return activeMemberEntry;

        // Callers use null-conditional calls, so a missing root or prefab just leaves the entry
        // blank.
        if (memberEntryRoot == null || baseMemberEntryPrefab == null)
            return null;

        GameObject instance = Instantiate(baseMemberEntryPrefab, memberEntryRoot);
        activeMemberEntry = instance.GetComponent<FieldMenuBaseMemberEntry>();
        return activeMemberEntry;
    }

    private void PopulateForUnit(BattleUnit unit)
    {
        // With no unit or member, the panels keep whatever they showed before.
        if (unit?.member == null)
            return;

        BaseMember member = unit.member;

        statsPanel?.DisplayBattleStats(unit);

        // Passives exist only for party members; other units clear the panel so a previous unit's
        // passives do not linger.
        if (member is PartyMember partyMember)
            passivesPanel?.DisplayPassives(partyMember, false);
        else
            passivesPanel?.ClearDisplay();

        statusPanel?.DisplayStatuses(member, unit);

        FieldMenuBaseMemberEntry entry = EnsureMemberEntry();
        entry?.ConfigureSpritePresentation(false, true);
        entry?.SetMember(member);

        // Every populate ends in metadata mode with the tooltip hidden.
        ShowMetaData();
    }

    /// <summary>
    /// ShowTooltip and ShowMetaData switch between the two panels, keeping exactly one of them
    /// active.
    /// </summary>
    public void ShowTooltip(string description)
    {
        if (tooltipPanel != null)
            tooltipPanel.SetActive(true);

        if (metaDataPanel != null)
            metaDataPanel.SetActive(false);

        tooltipTextDisplayer?.UseKeywordBoxes(0f,
            KeywordBoxStack.Side.Above, KeywordBoxStack.Side.Left);
        tooltipTextDisplayer?.DisplayText(description);
    }

    public void ShowMetaData()
    {
        if (tooltipPanel != null)
            tooltipPanel.SetActive(false);

        if (metaDataPanel != null)
            metaDataPanel.SetActive(true);

        tooltipTextDisplayer?.Clear();
    }

    private void ResetInspectScrollbars()
    {
        // Forces layout so content sizes are current before scrolling to the top.
        Canvas.ForceUpdateCanvases();
        foreach (ScrollRect scrollRect
                 in GetComponentsInChildren<ScrollRect>(true))
        {
            // Horizontal-only scroll views are left where they are.
            if (!scrollRect.vertical) continue;
            ScrollRectTop.ScrollToTop(scrollRect);
        }
        holdListsAtTop = true;
    }

    private void LateUpdate()
    {
        if (!holdListsAtTop) return;
        ResetInspectScrollbars();
        // Keeps resetting every frame until IsCollapsed returns false, then stops.
        holdListsAtTop = ScrollRectTop.IsCollapsed(transform);
    }

    private void RegisterHoverTargets()
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
            return;
        // Pushed once per open, so a second ShowForUnit while open does not stack focus frames.
        if (!ownsFocusFrame)
        {
            navigator.PushFocus(this);
            ownsFocusFrame = true;
        }

        List<MonoBehaviour> targets = new List<MonoBehaviour>();
        List<MonoBehaviour> columns = new List<MonoBehaviour>();

        if (statsPanel != null)
            targets.AddRange(statsPanel.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(mb => mb is IHoverTarget));

        if (passivesPanel != null)
            targets.AddRange(passivesPanel.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(mb => mb is IHoverTarget));

        if (statusPanel != null)
        {
            columns.AddRange(statusPanel.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(mb => mb is IHoverTarget));
            // Status targets go last in the list but are also kept apart in columns to choose the
            // first hover.
            targets.AddRange(columns);
        }

        navigator.SetHoverTargets(targets);
        // Prefers the first status target; with no statuses, e.g., the first stats target is
        // hovered instead.
        MonoBehaviour initial = columns.FirstOrDefault()
            ?? targets.FirstOrDefault();
        if (initial != null)
            navigator.ForceHover(initial);
    }
}
