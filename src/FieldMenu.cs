using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using Map;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Also the navigator's INavigationRouter: TryRoute claims cursor moves on member pages by
/// returning true, with next set to where the cursor goes.
/// </summary>
public class FieldMenu : MonoBehaviour, INavigationRouter
{
    /// <summary>
    /// The menu other code reaches when it has no closer one. Awake claims it only for a
    /// front-screen menu that is not an inspect copy, OnEnable claims it for any non-copy, and
    /// OnDisable clears it only if it still points here.
    /// </summary>
    public static FieldMenu Instance;

    /// <summary>
    /// The tooltip and metadata panels show one at a time: ShowTooltipInternal turns the tooltip on
    /// and the metadata off, and ShowMetaData does the reverse.
    /// </summary>
    [Header("UI References")]
    [SerializeField]private GameObject tooltipPanel;
    [SerializeField]private GameObject metaDataPanel;
    [SerializeField]private AdvancedTextDisplayer tooltipTextDisplayer;

    /// <summary>
    /// Awake, Open and GetPanel call into this without a null check, so it has to be assigned in
    /// the inspector.
    /// </summary>
    [SerializeField]private FieldMenuPanelManager panelManager;
    /// <summary>
    /// Public so an inspect copy can repoint its rootCanvas; SelectedIndex, SwitchableEntries and
    /// the member slide all index into its GetEntries list.
    /// </summary>
    [SerializeField]public FieldMenuPartyList partyList;
    [SerializeField]private ScrollRect partyScrollRect;

    /// <summary>
    /// Awake swaps in a per-instance copy of its material, so ApplyColors' shader colours change
    /// only this image and not the shared material asset.
    /// </summary>
    [SerializeField]private Image gradientImage;

    [SerializeField]private GameObject inspectMenuPrefab;

    /// <summary>
    /// If any of these three is active, IsVictoryFlowActive is true. The level-up and job-level-up
    /// panels also make member slides instant through ShouldInstantTransition.
    /// </summary>
    [SerializeField]private GameObject levelUpPanel;
    [SerializeField]private GameObject jobLevelUpPanel;
    [SerializeField]private GameObject postVictoryContinuePanel;
    [SerializeField]private GameObject postVictoryContinueButton;

    /// <summary>
    /// Null when there is no gradient image, and ApplyColors then writes nothing.
    /// </summary>
    private Material gradientMat;
    /// <summary>
    /// Fetched in Awake and fetched again in Open if it is still null; most uses go through ?.
    /// because the navigator singleton may not exist.
    /// </summary>
    private FieldCursorNavigator cursorNavigator;
    /// <summary>
    /// Captures of every main-menu button, taken before a session moves, relabels or hides it, so
    /// the matching Restore method can put back position, label, interactable and active state.
    /// </summary>
    private readonly List<MenuButtonSnapshot> jobSwitchButtonSnapshots = new List<MenuButtonSnapshot>();
    private readonly List<MenuButtonSnapshot> statAllocationButtonSnapshots = new List<MenuButtonSnapshot>();
    private HoverButton jobSwitchNextButton;
    private HoverButton jobSwitchBackButton;
    /// <summary>
    /// Guards against configuring twice: a second pass would snapshot the already rearranged
    /// buttons and lose their original state.
    /// </summary>
    private bool jobSwitchButtonsConfigured;
    /// <summary>
    /// The member whose unspent points decide whether the stat session's BACK may close the menu.
    /// </summary>
    private PartyMember statAllocationMember;
    private HoverButton statAllocationBackButton;
    private bool statAllocationButtonsConfigured;

    public bool IsReadOnlyInspect { get; private set; }
    public bool IsInspectCopy { get; private set; }
    public bool IsJobSwitchSession { get; private set; }
    public bool IsStatAllocationSession { get; private set; }
    /// <summary>
    /// True inside a job-switch session or while the expedition's current room id is the inn's.
    /// OnJobSelected passes it to PartyRules.ChangeJob, and a NotHere answer from that call shows
    /// the inn-only notice.
    /// </summary>
    public bool IsJobSwitchingAllowed =>
        IsJobSwitchSession ||
        (ExpeditionState.Instance != null &&
         ExpeditionState.Instance.currentRoom == "inn_room");

    // Sessions reuse this menu for a single purpose; starting one ends the other.
    public void BeginJobSwitchSession()
    {
        IsStatAllocationSession = false;
        IsJobSwitchSession = true;
    }

    public void BeginStatAllocationSession(PartyMember member)
    {
        IsJobSwitchSession = false;
        IsStatAllocationSession = true;
        statAllocationMember = member;
    }

    // The router asks which main-menu button each state belongs to when it has to
    // get a state onto the screen; the names are this menu's own, so the table lives
    // with them.
    public static bool TryGetMainButtonState(string buttonName, out FieldMenuState state)
    {
        // The table is keyed case-insensitively, so "equip" finds Equipment. An unknown name
        // returns false and leaves state at default(FieldMenuState), which is Main because it is
        // the first enum member.
        return MainButtonStates.TryGetValue(buttonName, out state);
    }

    /// <summary>
    /// Exit names the main menu's Exit button rather than a page; PickSigil is the page
    /// ShowSigilPick opens for the victory flow's sigil choice.
    /// </summary>
    public enum FieldMenuState {
        Main, Items, Equipment, Jobs, Passives, Abilities, Status, Config, PickSigil, Exit
    }

    /// <summary>
    /// Written by OnMenuStateRequested, BeginPanelTransition, ReturnToMainMenuRoutine, Open and
    /// Close; input handling and routing read it every frame.
    /// </summary>
    public FieldMenuState currentState = FieldMenuState.Main;
    /// <summary>
    /// The row whose member the open page shows; on Main it is the row last picked.
    /// ReturnToMainMenuRoutine, ClearSelectedEntry and Close reset it to null.
    /// </summary>
    public FieldMenuPartyEntry selectedEntry;
    /// <summary>
    /// First half of the two-press formation swap; any handled back press, a return to Main, Open
    /// or Close drops it.
    /// </summary>
    private FieldMenuPartyEntry formationSource;
    /// <summary>
    /// Lets DefaultMemberEntry reopen a page on the same person; it is set whenever a member page
    /// re-renders and by OpenPageFor.
    /// </summary>
    private PartyMember lastViewedMember;
    /// <summary>
    /// Created on first need by RefreshMemberSwitcher and kept for reuse.
    /// </summary>
    private FieldMenuMemberSwitcher memberSwitcher;
    /// <summary>
    /// While set, page requests, member switches and slides are turned away. Close and
    /// RefreshPartyList force it off, because StopAllCoroutines can cut a routine short before the
    /// routine clears it.
    /// </summary>
    private bool isTransitioning = false;

    /// <summary>
    /// Returns -1 when nothing is selected or the row is no longer in the list; each read scans the
    /// list again.
    /// </summary>
    private int SelectedIndex => partyList.GetEntries().IndexOf(selectedEntry);
    /// <summary>
    /// Raised for the length of a member slide and across DelayedOpen's first frame.
    /// </summary>
    public bool IsHoverBlocked { get; private set; } = false;
    public bool IsAnimating => isTransitioning || (panelManager != null && panelManager.IsAnyPanelSliding);
    public bool IsTooltipLocked => isTooltipLocked;
    /// <summary>
    /// When set, ReturnToMainMenuRoutine keeps selectedEntry instead of clearing it. The routine
    /// resets the flag either way, so the flag covers one return.
    /// </summary>
    private bool suppressSelectedEntryClear = false;
    /// <summary>
    /// The lower-cased stat name of the current +1 preview, or null when there is none.
    /// </summary>
    private string previewingStat = null;
    /// <summary>
    /// While locked, ShowTooltip swaps in lockedTooltipDescription and ShowMetaData returns at
    /// once, so hovering something else cannot replace the pinned text.
    /// </summary>
    private bool isTooltipLocked = false;
    private string lockedTooltipDescription = null;

    /// <summary>
    /// Slay-map blur state: the backdrop object, the blurred capture it shows, the temporary
    /// overlay canvas the menu moves under, and where the menu sat before the move.
    /// </summary>
    private GameObject slayMapBlurBackdrop;
    private RenderTexture slayMapBlurTexture;
    private GameObject slayMapPromotionCanvas;
    private Transform slayMapOriginalParent;
    private int slayMapOriginalSiblingIndex;
    /// <summary>
    /// Passed to ScreenSnapshotBlur.BakeBlur as the blur strength.
    /// </summary>
    private const float SlayMapBlurSize = 6f;
    /// <summary>
    /// Sorting order of the temporary overlay canvas, so the promoted menu and its backdrop draw
    /// over overlay canvases with a lower order.
    /// </summary>
    private const int SlayMapFieldMenuSortingOrder = 1000;

    /// <summary>
    /// Exit's two labels: the resting one, and the armed one that asks for the second press.
    /// </summary>
    private const string ReturnToTitleLabel = "Main Menu";
    private const string ReturnToTitleConfirmLabel = "Confirm?";
    private HoverButton returnToTitleButton;
    private TMP_Text returnToTitleText;
    /// <summary>
    /// Set by the first Exit press; Update drops it as soon as the highlight leaves the Exit
    /// button.
    /// </summary>
    private bool returnToTitleArmed;

    public AdvancedTextDisplayer TooltipDisplayer => tooltipTextDisplayer;

    public GameObject InspectMenuPrefab => inspectMenuPrefab;

    public bool IsLevelUpPanelActive => levelUpPanel != null && levelUpPanel.activeSelf;

    /// <summary>
    /// Each panel is null-checked, so a menu without victory panels never reports the flow as
    /// active.
    /// </summary>
    public bool IsVictoryFlowActive =>
        (levelUpPanel != null && levelUpPanel.activeSelf) ||
        (jobLevelUpPanel != null && jobLevelUpPanel.activeSelf) ||
        (postVictoryContinuePanel != null && postVictoryContinuePanel.activeSelf);

    public FieldMenuPartyEntry GetSelectedEntry() {
        return selectedEntry;
    }

    /// <summary>
    /// Searches this component and its parents first, inactive ones included, so a component inside
    /// an inspect copy reaches that copy rather than the front menu. Falls back to Instance for a
    /// null context or when no menu sits above it.
    /// </summary>
    public static FieldMenu For(Component context)
    {
        if (context != null)
        {
            FieldMenu own = context.GetComponentInParent<FieldMenu>(true);
            if (own != null) return own;
        }
        return Instance;
    }

    /// <summary>
    /// Puts any session buttons back, tears down the blur and its overlay canvas, and gives up any
    /// navigator focus this menu still holds.
    /// </summary>
    private void OnDestroy()
    {
        RestoreJobSwitchButtons();
        RestoreStatAllocationButtons();
        HideSlayMapBlurBackdrop();
        if (cursorNavigator != null)
            cursorNavigator.ReleaseFocusOwnedBy(this);
    }

    /// <summary>
    /// Runs on the map screen only. It waits for the end of the frame so Camera.main's view is
    /// fully rendered, captures and blurs it, then lifts the menu onto its own overlay canvas and
    /// adds the backdrop under the menu's transform.
    /// </summary>
    public IEnumerator PrepareSlayMapBlurBackdrop()
    {
        if (ScreenHost.Of(gameObject) != GameScreen.Map)
            yield break;

        // Releases any earlier backdrop and texture and demotes the menu first, so a second call
        // does not leave an earlier canvas or capture behind.
        HideSlayMapBlurBackdrop();
        yield return new WaitForEndOfFrame();

        slayMapBlurTexture = ScreenSnapshotBlur.CaptureCameraView(
            Camera.main,
            "SlayMap Field Menu Blur Capture");

        // Without a capture there is no backdrop and no promotion, and the menu stays where it
        // was.
        if (slayMapBlurTexture == null)
            yield break;

        // The blurred texture replaces the raw capture in the field, and HideSlayMapBlurBackdrop
        // later releases whichever texture the field holds.
        slayMapBlurTexture = ScreenSnapshotBlur.BakeBlur(slayMapBlurTexture, SlayMapBlurSize);
        PromoteToOwnCanvas();
        slayMapBlurBackdrop = ScreenSnapshotBlur.CreateFullScreenBackdrop(
            transform,
            slayMapBlurTexture,
            "SlayMap Field Menu Blur");
    }

    /// <summary>
    /// Returns early when already promoted, so the recorded parent and sibling index stay those of
    /// the original placement.
    /// </summary>
    private void PromoteToOwnCanvas()
    {
        if (slayMapPromotionCanvas != null) return;

        Canvas originalCanvas = GetComponentInParent<Canvas>();
        slayMapOriginalParent = transform.parent;
        slayMapOriginalSiblingIndex = transform.GetSiblingIndex();

        slayMapPromotionCanvas = new GameObject(
            "SlayMap Field Menu Overlay",
            typeof(RectTransform),
            typeof(Canvas),
            typeof(CanvasScaler),
            typeof(GraphicRaycaster));
        // Layer and scaler settings follow the original canvas, so the promoted menu keeps the
        // same size on screen.
        if (originalCanvas != null)
            slayMapPromotionCanvas.layer = originalCanvas.gameObject.layer;

        Canvas canvas = slayMapPromotionCanvas.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = SlayMapFieldMenuSortingOrder;
        ScreenSnapshotBlur.CopyCanvasScaler(
            originalCanvas,
            slayMapPromotionCanvas.GetComponent<CanvasScaler>());

        // worldPositionStays is false, so the menu keeps its local anchors and offsets under the
        // new canvas.
        transform.SetParent(slayMapPromotionCanvas.transform, false);
    }

    /// <summary>
    /// The reverse of PromoteToOwnCanvas; it returns early when nothing was promoted.
    /// </summary>
    private void DemoteFromOwnCanvas()
    {
        if (slayMapPromotionCanvas == null) return;

        // The menu goes back to its recorded slot before the overlay is destroyed, because
        // destroying the overlay's GameObject also destroys anything still parented under it.
        if (slayMapOriginalParent != null)
        {
            transform.SetParent(slayMapOriginalParent, false);
            transform.SetSiblingIndex(slayMapOriginalSiblingIndex);
        }

        Destroy(slayMapPromotionCanvas);
        slayMapPromotionCanvas = null;
        slayMapOriginalParent = null;
    }

    /// <summary>
    /// Called when a backdrop is prepared, on Close and on OnDestroy; DemoteFromOwnCanvas returns
    /// early when nothing was promoted.
    /// </summary>
    private void HideSlayMapBlurBackdrop()
    {
        ScreenSnapshotBlur.DestroyRuntimeObject(ref slayMapBlurBackdrop);
        ScreenSnapshotBlur.ReleaseRenderTexture(ref slayMapBlurTexture);
        DemoteFromOwnCanvas();
    }

    /// <summary>
    /// Only the front screen's menu claims Instance here, and only when it is not an inspect copy.
    /// </summary>
    private void Awake()
    {
        if (!IsInspectCopy && ScreenHost.Of(gameObject) == ScreenHost.Front)
            Instance = this;
        // The menu starts with the metadata panel showing and the tooltip hidden.
        ShowMetaData();
        panelManager.Initialize();
        FieldMenuStyle.Apply(this);

        if (gradientImage != null) {
            gradientMat = Instantiate(gradientImage.materialForRendering);
            gradientImage.material = gradientMat;
        }

        // May be null if the navigator singleton does not exist yet; Open fetches it again.
        cursorNavigator = FieldCursorNavigator.Instance;

        if (partyScrollRect != null)
            ScrollRectSnapToSelection.GetOrAdd(partyScrollRect);

        // Both run again later. SetUpReturnToTitleButton guards against adding a second listener,
        // and InitializeMainMenuButtons is rebuilt on every return to Main.
        SetUpReturnToTitleButton();
        InitializeMainMenuButtons();
    }

    /// <summary>
    /// Unlike Awake, this does not check the screen, so any enabled non-copy menu becomes Instance.
    /// </summary>
    private void OnEnable()
    {
        if (IsInspectCopy) return;
        Instance = this;
    }

    private void OnDisable()
    {
        // The restores run before the copy check, so a disabled inspect copy also gets its buttons
        // back.
        RestoreJobSwitchButtons();
        RestoreStatAllocationButtons();
        if (IsInspectCopy) return;
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Called when a member has no stat points left. In a stat session, BACK is re-enabled and
    /// focused. In the victory flow, the level-up panel gives way to the continue panel and the
    /// cursor moves onto Continue.
    /// </summary>
    public void OnAllStatsPutIn()
    {
        if (IsStatAllocationSession)
        {
            RefreshStatAllocationBackButton();
            FocusStatAllocationBackButton();
            return;
        }

        if (levelUpPanel != null) levelUpPanel.SetActive(false);
        if (postVictoryContinuePanel != null) postVictoryContinuePanel.SetActive(true);
        FocusPostVictoryContinueButton();
    }

    /// <summary>
    /// The reverse of OnAllStatsPutIn. In a stat session, only BACK's state is refreshed. Otherwise
    /// the level-up panel comes back, the continue button leaves the cursor's targets, and on
    /// Status the cursor moves to a core stat.
    /// </summary>
    public void OnNotAllStatsPutIn()
    {
        if (IsStatAllocationSession)
        {
            RefreshStatAllocationBackButton();
            return;
        }

        if (levelUpPanel != null)
        {
            levelUpPanel.SetActive(true);
            postVictoryContinuePanel.SetActive(false);
        }
        if (jobLevelUpPanel != null) jobLevelUpPanel.SetActive(false);

        if (cursorNavigator != null && postVictoryContinueButton != null)
        {
            var btn = postVictoryContinueButton.GetComponent<PostVictoryContinueButton>();
            // Read before the removal, which drops the navigator's hover on the button.
            bool wasHovered = cursorNavigator.CurrentHover == (UnityEngine.Object)btn;
            if (btn != null)
            {
                cursorNavigator.RemoveHoverTarget(btn);
            }

            if (wasHovered)
            {
                cursorNavigator.ClearHover();
            }
        }

        FieldMenuPointerManager.Instance?.ClearPointer();

        // A cursor already on a core stat stays put; otherwise the first core stat takes it.
        if (cursorNavigator != null && currentState == FieldMenuState.Status
            && !(cursorNavigator.CurrentHighlight is CoreStatEntry))
        {
            GetPanel<CoreStatsPanel>(FieldMenuState.Status)?.FocusFirstEntry();
        }

        // The tutorial tip fires only while one of the victory panels is still up.
        if (IsVictoryFlowActive)
        {
            TutorialTips.OnStatPointsToSpend();
        }
    }

    /// <summary>
    /// Runs after Awake, so gradientMat already exists when the theme colours are applied.
    /// </summary>
    private void Start() {
        ApplyColors();
    }

    // Called by the inspect overlay on its own copy of the menu: the copy is
    // read-only, its victory panels stay off, and its party list draws on the
    // overlay's canvas when one is given.
    public void ConfigureAsInspectCopy(Canvas overlayCanvas)
    {
        IsInspectCopy = true;
        IsReadOnlyInspect = true;

        // The source scene may be mid-victory-flow (BattleController left the
        // level-up panels active on this same serialized hierarchy).
        if (levelUpPanel != null) levelUpPanel.SetActive(false);
        if (jobLevelUpPanel != null) jobLevelUpPanel.SetActive(false);
        if (postVictoryContinuePanel != null) postVictoryContinuePanel.SetActive(false);

        // The copy shows the main buttons and the background even if the source hierarchy had them
        // off.
        Transform buttons = FindMenuButtonsRoot();
        if (buttons != null) buttons.gameObject.SetActive(true);

        Transform background = transform.Find("Background");
        if (background != null) background.gameObject.SetActive(true);

        if (partyList != null)
        {
            partyList.SuppressBattleReadoutStyling = true;
            // With an overlay canvas, the party list renders through it; without one, the list's
            // existing root canvas is re-enabled.
            if (overlayCanvas != null)
            {
                partyList.rootCanvas = overlayCanvas;
            }
            else if (partyList.rootCanvas != null)
            {
                partyList.rootCanvas.enabled = true;
            }
        }
    }

    private void Update()
    {
        // This runs before the input gates below, so an armed Exit disarms as soon as the
        // highlight moves off it, even while another window owns input.
        if (returnToTitleArmed && !IsReturnToTitleHighlighted()) SetReturnToTitleArmed(false);
        // Stand down while the inspect overlay or the battle pause menu owns input.
        if (!IsInspectCopy &&
            (FieldMenuInspectOverlay.Instance?.IsOpen == true ||
             BattlePauseMenu.BlocksBattleInput)) return;

        // Key rebinding and the name-entry window take every key press while they are open.
        if (KeyBindingManager.IsCapturing) return;
        if (NameEntryWindow.BlocksInput) return;

        // An inspect copy is put away by the same key that opened it.
        if (IsInspectCopy
            && KeyBindingManager.Instance != null
            && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.FieldMenu))
        {
            UiSounds.Close();
            FieldMenuInspectOverlay.Instance?.Close();
            return;
        }

        // Back is the Cancel binding or a right mouse press. Both are dropped while anything is
        // animating, so a return cannot start mid-slide.
        bool backPressed = KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        if (!backPressed && CursorModeService.GetMouseButtonDown(1))
            backPressed = true;
        if (IsAnimating)
            backPressed = false;

        if (backPressed)
        {
            // Back is handled here only for an inspect copy, either session, or a menu with no
            // level-up panel assigned. Any back press in this branch also drops a half-made
            // formation swap.
            if (IsInspectCopy || IsJobSwitchSession || IsStatAllocationSession || levelUpPanel == null)
            {
                formationSource = null;
                // From Main, back closes the menu; elsewhere it walks one step toward Main, and
                // the cases below are checked in order.
                if (currentState == FieldMenuState.Main) {
                    if (IsInspectCopy)
                    {
                        UiSounds.Close();
                        FieldMenuInspectOverlay.Instance?.Close();
                    }
                    // A lesson holds the menu open behind it until its task is done.
                    else if (EquipLesson.HoldsOpen(this))
                    {
                        UiSounds.Error();
                    }
                    else
                    {
                        Close();
                    }
                }
                else if (IsJobSwitchSession && currentState == FieldMenuState.Jobs)
                {
                    // A job switch is one bounded decision, not a shortcut into the rest of
                    // the menu. Its Back button, the shared cancel, and Tab all close it.
                    Close();
                }
                else if (IsStatAllocationSession && currentState == FieldMenuState.Status)
                {
                    // BACK's rule applies to the cancel key too: with points still unspent, the
                    // menu stays open and an error sound plays.
                    if (CanCloseStatAllocationSession())
                        Close();
                    else
                        UiSounds.Error();
                }
                // Esc first cancels a pending item action, then leaves the items page.
                else if (currentState == FieldMenuState.Items)
                {
                    // The cancel sound plays whether back cancels the pending item action or
                    // leaves the page.
                    UiSounds.Cancel();
                    var items = GetPanel<ItemsPanel>(FieldMenuState.Items);
                    if (items != null && items.TryCancelConsumableSelection())
                        return;
                    // Clearing the flag makes the return below drop the selection as usual.
                    suppressSelectedEntryClear = false;
                    ReturnToMainMenu();
                }
                // Esc drops the locked gear before it closes anything, the same way Enter does
                else if (currentState == FieldMenuState.Equipment && EquipmentPanel.Instance != null && EquipmentPanel.Instance.GetLockedItem() != null)
                {
                    // Only the lock is dropped here. The page stays on Equipment, and both panels
                    // are redrawn for the selected member.
                    UiSounds.Cancel();
                    EquipmentPanel.Instance.ClearLockedItem();
                    PartyMember member = selectedEntry?.partyMember;
                    if (member != null)
                    {
                        EquipmentPanel.Instance.ShowEquipmentFor(member);
                        GetPanel<DerivedStatsPanel>(FieldMenuState.Equipment)?.DisplayDerivedStats(member);
                    }
                }
                else
                {
                    // Esc first closes the control sub-screen before walking back further
                    if (currentState == FieldMenuState.Config)
                    {
                        var cfg = GetPanel<ConfigPanel>(FieldMenuState.Config);
                        // True means a controls sub-screen was open and is now closed, and that is
                        // all this back press does.
                        if (cfg?.TryCloseControls() == true)
                        {
                            UiSounds.Cancel();
                            return;
                        }
                    }
                    UiSounds.Cancel();
                    suppressSelectedEntryClear = false;
                    ReturnToMainMenu();
                }
            }
        }

        // These run every frame once past the gates above, even after a back press has started a
        // return; each has its own guard on state or transition.
        HandleMemberSwitchInput();
        HandleFormationInput();
    }

    // True while a member's page is open and the selected member is one of at
    // least two members in the swap cycle.
    public bool CanSwitchMembers
    {
        get
        {
            // Member pages only, outside the victory flow and stat sessions, and not on a front
            // battle screen unless this is an inspect copy.
            if (!IsMemberPage(currentState)) return false;
            if (IsVictoryFlowActive || IsStatAllocationSession) return false;
            if (!IsInspectCopy && ScreenHost.IsFront(GameScreen.Battle)) return false;
            if (partyList == null) return false;

            int switchable = SwitchableCount;
            // For example, with 5 rows and 3 fielded, switchable is 3. A selected bench member at
            // index 3 cannot switch, while index 0, 1 or 2 can.
            return switchable > 1 && SelectedIndex >= 0 && SelectedIndex < switchable;
        }
    }

    // The pages cycle through the fielded party and nobody else.
    private int SwitchableCount
    {
        get
        {
            int available = partyList != null ? partyList.GetEntries().Count : 0;
            ExpeditionState run = ExpeditionState.Instance;
            // With no expedition, every row counts; otherwise the fielded size caps the count. For
            // example, 6 rows and a FieldedPartySize of 4 give 4.
            return run != null ? Mathf.Min(available, run.FieldedPartySize) : available;
        }
    }

    private List<FieldMenuPartyEntry> SwitchableEntries()
    {
        // The fielded members are the leading rows of the list, in list order.
        return partyList.GetEntries().Take(SwitchableCount).ToList();
    }

    // Status, equipment, passives, abilities and jobs are all views of one person,
    // so only those follow the roster while it is showing.
    public static bool IsMemberPage(FieldMenuState state)
    {
        return state == FieldMenuState.Status
            || state == FieldMenuState.Equipment
            || state == FieldMenuState.Passives
            || state == FieldMenuState.Abilities
            || state == FieldMenuState.Jobs;
    }

    private void HandleMemberSwitchInput()
    {
        KeyBindingManager bindings = KeyBindingManager.Instance;
        // Acts only on a member page and not mid-transition; SwitchMember applies the finer
        // checks.
        if (bindings == null || isTransitioning || !IsMemberPage(currentState)) return;

        // Previous wins if both bindings report a press in the same frame.
        if (bindings.IsPressed(KeyBindingManager.GameAction.PreviousMember))
        {
            SwitchMember(-1);
        }
        else if (bindings.IsPressed(KeyBindingManager.GameAction.NextMember))
        {
            SwitchMember(1);
        }
    }

    public void SwitchMember(int step)
    {
        // Also refuses on the frame a member page opened, so the input that opened the page does
        // not also switch its member.
        if (isTransitioning || !CanSwitchMembers || Time.frameCount == memberPageOpenedFrame) return;

        int switchable = SwitchableCount;
        // Wraps both ways. C#'s % keeps the sign of the left side, so the inner result is shifted
        // by switchable before the second %. With index 0, step -1 and 3 switchable: (-1 % 3 + 3)
        // % 3 = 2, the last fielded member.
        int target = ((SelectedIndex + step) % switchable + switchable) % switchable;
        UiSounds.Cursor();

        float duration = ShouldInstantTransition() ? 0f : 0.4f;
        // A forward step passes true, which slides the old row off to the left and brings the new
        // one in from the right.
        StartCoroutine(TransitionToUnit(partyList.GetEntries()[target], step > 0, duration));
    }

    // Jump straight to a specific member's page, only inside the fielded cycle.
    // The swap is the same slide the arrows use.
    public void SwitchToMember(PartyMember member)
    {
        if (isTransitioning || !CanSwitchMembers || member == null) return;

        var entries = partyList.GetEntries();
        int index = entries.FindIndex(e => e != null && e.partyMember == member);
        // Rows past the fielded count, an unknown member and the member already shown are all
        // ignored.
        if (index < 0 || index >= SwitchableCount || entries[index] == selectedEntry) return;

        UiSounds.Cursor();
        float duration = ShouldInstantTransition() ? 0f : 0.4f;
        // Slide direction follows list order: a target below the current row counts as a forward
        // move.
        StartCoroutine(TransitionToUnit(entries[index], index > SelectedIndex, duration));
    }

    /// <summary>
    /// The formation target is the row under the EventSystem's selection, either the row itself or
    /// one of its children. With no such selection, it is the selected entry.
    /// </summary>
    private FieldMenuPartyEntry GetFormationEntryTarget()
    {
        FieldMenuPartyEntry current = null;

        if (EventSystem.current != null)
        {
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            if (selected != null)
            {
                if (!selected.TryGetComponent(out current))
                    current = selected.GetComponentInParent<FieldMenuPartyEntry>();
            }
        }

        return current ?? selectedEntry;
    }

    /// <summary>
    /// A formation swap takes two presses of the toggle on Main. The first press marks a source
    /// row. The second press swaps it with another row or, on the same row, acts as a click on its
    /// sprite and keeps it selected.
    /// </summary>
    private void HandleFormationInput()
    {
        if (KeyBindingManager.Instance == null) return;
        if (IsReadOnlyInspect) return;
        if (!KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.ToggleFormation)) return;
        if (currentState != FieldMenuState.Main) return;

        FieldMenuPartyEntry targetEntry = GetFormationEntryTarget();
        if (targetEntry == null) return;

        if (formationSource == null)
        {
            formationSource = targetEntry;
            return;
        }

        if (formationSource == targetEntry)
        {
            formationSource.OnSpriteClicked();
            EventSystem.current?.SetSelectedGameObject(formationSource.gameObject);
        }
        else
        {
            partyList.SwapEntries(formationSource, targetEntry);
        }

        formationSource = null;
    }

    /// <summary>
    /// Reads the theme from MasterSettings and writes it to the gradient shader's _TopColor and
    /// _BottomColor properties; without a gradient image nothing is written.
    /// </summary>
    public void ApplyColors() {
        ColorSettings theme = MasterSettings.Instance.colorSettings;

        if (gradientMat != null) {
            gradientMat.SetColor("_TopColor", theme.topMenuColor);
            gradientMat.SetColor("_BottomColor", theme.bottomMenuColor);
        }
    }


    /// <summary>
    /// A ScrollRect vertical normalized position of 1 is the top of the content.
    /// </summary>
    public void ScrollToTop() {
        if (partyScrollRect != null)
            partyScrollRect.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Turns every row's Selectable on or off. ShowSigilPick locks the rows, and OnSigilSelected
    /// and Close release them.
    /// </summary>
    private void SetPartyEntriesInteractable(bool interactable)
    {
        var entries = partyList.GetEntries();
        foreach (var entry in entries)
        {
            var selectable = entry.GetComponent<Selectable>();
            if (selectable != null)
                selectable.interactable = interactable;
        }
    }

    /// <summary>
    /// Items and Config take the whole menu, so opening either one sends the selected row back into
    /// the list and clears the selection.
    /// </summary>
    public static bool IsFullscreenState(FieldMenuState state)
    {
        return state == FieldMenuState.Items ||
               state == FieldMenuState.Config;
    }

    /// <summary>
    /// Returns the first panel of type T registered for that state, or null when the state has
    /// none. DerivedStatsPanel is asked for under several states, and the state decides which
    /// registration is searched.
    /// </summary>
    public T GetPanel<T>(FieldMenuState state) where T : FieldMenuSubPanel
    {
        if (panelManager.TryGetPanelsForState(state, out var panels))
        {
            return panels.OfType<T>().FirstOrDefault();
        }
        return null;
    }

    /// <summary>
    /// Fills a page's panels for one member as the page opens; Items and Config need no member.
    /// Status also hands the cursor its targets and lands on the first core stat, which is why
    /// BeginPanelTransition skips the generic targeting for Status.
    /// </summary>
    private void PopulatePanelsForState(FieldMenuState state, PartyMember member = null)
    {
        switch (state)
        {
            case FieldMenuState.Items:
                GetPanel<ItemsPanel>(state)?.ShowItems();
                break;

            case FieldMenuState.Status:
                var core = GetPanel<CoreStatsPanel>(state);
                var derived = GetPanel<DerivedStatsPanel>(state);
                core?.DisplayCoreStats(member);
                derived?.DisplayDerivedStats(member);
                ConfigureStatusNavigationTargets(core, derived, focusCoreDefault: true);
                break;

            case FieldMenuState.Equipment:
                GetPanel<EquipmentPanel>(state)?.ShowEquipmentFor(member);
                GetPanel<DerivedStatsPanel>(state)?.DisplayDerivedStats(member);
                break;

            case FieldMenuState.Passives:
                GetPanel<PassivesPanel>(state)?.DisplayPassives(member, allowInteraction: !IsReadOnlyInspect);
                GetPanel<DerivedStatsPanel>(state)?.DisplayDerivedStats(member);
                break;

            case FieldMenuState.Jobs:
                GetPanel<JobsPanel>(state)?.ShowJobs(member);
                // A null member passes a null job rather than reading currentJob.
                GetPanel<JobsPanel>(state)?.ShowSigils(member, member != null ? member.currentJob : null);
                GetPanel<DerivedStatsPanel>(state)?.DisplayDerivedStats(member);
                break;

            case FieldMenuState.Abilities:
                GetPanel<AbilitiesPanel>(state)?.DisplayAbilities(member);
                break;

            case FieldMenuState.PickSigil:
                GetPanel<DerivedStatsPanel>(state)?.DisplayDerivedStats(member);
                break;

            case FieldMenuState.Config:
                break;

        }
    }

    // Whether a unit's page can be paged through from another. The check names the
    // pages explicitly: a new state must opt in here, not slip through on default.
    public bool IsUnitTransitionAllowed()
    {
        switch (currentState)
        {
            case FieldMenuState.Status:
            case FieldMenuState.Equipment:
            case FieldMenuState.Passives:
            case FieldMenuState.Jobs:
            case FieldMenuState.Abilities:
            case FieldMenuState.PickSigil:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Victory-flow entry to the sigil choice. It selects the member, opens PickSigil, lists the
    /// sigils built from the ids, and shows the job-level-up panel while the rows are locked.
    /// OnSigilSelected undoes the lock and hands control back to the battle flow.
    /// </summary>
    public void ShowSigilPick(PartyMember partyMember, List<string> sigilIds)
    {
        // Selecting first lets OnMenuStateRequested reuse this member if the page needs a unit.
        EmulateClickPartyMember(partyMember);
        GetPanel<DerivedStatsPanel>(FieldMenuState.Status)?.DisplayDerivedStats(partyMember);

        OnMenuStateRequested(FieldMenuState.PickSigil);

        List<Sigil> sigils = BattleController.BuildSigilsFromIds(sigilIds);

        GetPanel<SigilPanel>(FieldMenuState.PickSigil)?.DisplaySigilChoices(partyMember, sigils);
        ConfigureSubscreenNavigationTargets(FieldMenuState.PickSigil);

        jobLevelUpPanel.SetActive(true);
        SetPartyEntriesInteractable(false);
        TutorialTips.OnSigilPick();

        if (levelUpPanel != null) levelUpPanel.SetActive(false);
        postVictoryContinuePanel.SetActive(false);
    }

    /// <summary>
    /// Gates run in order: already there or mid-transition, session limits, inspect limits, then
    /// the lesson. Pages that need a unit go through BeginPanelTransition; the rest switch panels
    /// directly.
    /// </summary>
    public void OnMenuStateRequested(FieldMenuState state, bool animateSelectedEntry = true)
    {
        if (isTransitioning || currentState == state) return;

        // A job switch reuses this menu, not its routes. The only panel that belongs
        // to the session is the jobs one, and nothing gets you anywhere else or back
        // to the main menu until it is closed again.
        if (IsJobSwitchSession && state != FieldMenuState.Jobs) return;
        if (IsStatAllocationSession && state != FieldMenuState.Status) return;

        // An inspect copy is the same menu trimmed: the main screen, read-only
        // stats, the member's gear, passives and abilities.
        if (IsReadOnlyInspect && !ReadOnlyInspectStates.Contains(state)) return;

        // Nothing switches pages while a lesson's task is still open.
        if (!EquipLesson.AllowsPage(this, state)) return;

        if (state.RequiresSelectedUnit())
        {
            // The current selection carries over between member pages. When arriving from a
            // full-screen page, where no selection survives, DefaultMemberEntry picks the member
            // instead.
            FieldMenuPartyEntry entry = (selectedEntry != null && !IsFullscreenState(currentState)) ? selectedEntry : DefaultMemberEntry();
            // With no rows at all, the request does nothing.
            if (entry == null) return;
            selectedEntry = entry;

            if (animateSelectedEntry)
                entry.AnimateToTop(0.4f);
            else
                entry.AnimateToTop(0f);

            partyList.HideUnselectedEntries(entry);
            // SwitchMember compares against this frame number to ignore input in the same frame.
            memberPageOpenedFrame = Time.frameCount;

            BeginPanelTransition(state);
            return;
        }

        if (IsFullscreenState(state))
        {
            // This happens only when leaving a member page: the raised row returns to the list,
            // every row reappears, and the order is rebuilt from party data.
            if (selectedEntry != null && currentState.RequiresSelectedUnit())
            {
                selectedEntry.ReturnToListImmediate();
                partyList.ShowAllEntries();
                partyList.RebuildEntryOrderFromData();
            }
            HideMemberSwitcher();
            selectedEntry = null;
            EventSystem.current.SetSelectedGameObject(null);
        }

        // States that need no unit switch here without BeginPanelTransition, so no member panels
        // are filled and no cursor targets are rebuilt.
        panelManager.TransitionTo(state);
        currentState = state;

        if (state == FieldMenuState.Config)
        {
            // Config opens on its sound settings.
            GetPanel<ConfigPanel>(state)?.FocusSoundSettings();
        }
    }

    /// <summary>
    /// isTransitioning is held only across this synchronous work, so any page request or member
    /// switch triggered from inside the panel updates is turned away.
    /// </summary>
    private void BeginPanelTransition(FieldMenuState state)
    {
        isTransitioning = true;
        panelManager.TransitionTo(state);
        currentState = state;

        selectedEntry?.RefreshSprite();
        // RefreshSubscreenForUnit also records lastViewedMember and refreshes the switcher and
        // name buttons; PopulatePanelsForState then fills the page.
        RefreshSubscreenForUnit(selectedEntry?.partyMember);
        PopulatePanelsForState(state, selectedEntry?.partyMember);
        // Status has already set its own targets in PopulatePanelsForState.
        if (state != FieldMenuState.Status)
            ConfigureSubscreenNavigationTargets(state);
        if (state == FieldMenuState.Jobs)
            FocusJobsScreen();

        isTransitioning = false;
    }

    // Opening a member's sheet without a page in mind: the member page opened last
    // comes back when this menu can still show it; an inspect copy falls back to
    // Status.
    public void OpenMemberSheet(FieldMenuPartyEntry entry)
    {
        if (entry == null || isTransitioning || currentState != FieldMenuState.Main) return;
        // lastMemberPage starts at Status, so the first sheet opened lands there.
        FieldMenuState target = lastMemberPage;
        if (IsReadOnlyInspect && !ReadOnlyInspectStates.Contains(target))
            target = FieldMenuState.Status;
        // Mid-lesson the lesson's own page is the only door that opens.
        if (!EquipLesson.AllowsPage(this, target)) target = FieldMenuState.Equipment;

        selectedEntry = entry;
        OnMenuStateRequested(target);
        // A gate can turn the request away, and a selection must not outlive the
        // menu it was made for.
        if (currentState != target) selectedEntry = null;
    }

    // Where opening a page lands when no particular member was asked for: the
    // member last viewed, falling back to the first row with someone on it.
    private FieldMenuPartyEntry DefaultMemberEntry()
    {
        var entries = partyList.GetEntries();
        FieldMenuPartyEntry entry = null;

        if (lastViewedMember != null)
        {
            entry = entries.FirstOrDefault(e => e != null && e.partyMember == lastViewedMember);
        }

        if (entry == null)
        {
            entry = entries.FirstOrDefault(e => e != null);
        }

        // Inspect copies skip the lesson's preference. When the preferred member has no row, the
        // entry found above stays.
        if (!IsInspectCopy && entry != null)
        {
            // A lesson may prefer another member's page.
            PartyMember member = EquipLesson.PreferredMember(entry.partyMember);
            entry = entries.FirstOrDefault(e => e != null && e.partyMember == member) ?? entry;
        }
        return entry;
    }

    /// <summary>
    /// The switcher shows only the fielded rows and is hidden whenever CanSwitchMembers is false,
    /// such as during the victory flow or on a bench member.
    /// </summary>
    private void RefreshMemberSwitcher()
    {
        if (!CanSwitchMembers || selectedEntry == null)
        {
            HideMemberSwitcher();
            return;
        }

        if (memberSwitcher == null)
            memberSwitcher = FieldMenuMemberSwitcher.Create(this, partyList.contentArea);
        memberSwitcher.Show(SwitchableEntries(), selectedEntry);
    }

    private void HideMemberSwitcher()
    {
        // Name buttons go with it, since RefreshNameButtons(false) hides them all.
        if (memberSwitcher != null)
            memberSwitcher.Hide();
        RefreshNameButtons(false);
    }

    // Naming is a field-menu act: never on an inspect copy, inside a session or the
    // victory flow, or on the battle screen.
    public bool CanRename =>
        !IsReadOnlyInspect && !IsInspectCopy && !IsVictoryFlowActive && !IsJobSwitchSession &&
        !IsStatAllocationSession && ScreenHost.Of(gameObject) != GameScreen.Battle;

    // Only the selected member's name button shows, and only on a member page
    // where renaming is allowed.
    private void RefreshNameButtons(bool show)
    {
        if (partyList == null) return;
        // For example, on Status with renaming allowed, only the selected row with a member shows
        // its button; every other row's button is hidden.
        bool visible = show && IsMemberPage(currentState) && CanRename;
        foreach (FieldMenuPartyEntry entry in partyList.GetEntries())
        {
            if (entry == null) continue;
            bool shown = visible && entry == selectedEntry && entry.partyMember != null;
            FieldMenuNameButton.For(entry, shown)?.SetShown(shown);
        }
    }

    // The open member's name button, only while it is active in the hierarchy.
    public FieldMenuNameButton NameButton
    {
        get
        {
            FieldMenuNameButton button =
                selectedEntry != null ? FieldMenuNameButton.For(selectedEntry, false) : null;
            return button != null && button.gameObject.activeInHierarchy ? button : null;
        }
    }

    // Called when a rename window closes. Null is a cancel, and the row changes
    // nothing.
    public void OnRenameClosed(FieldMenuNameButton button, PartyMember member, string name)
    {
        // If Rename returns false, the rows stay as they were. Otherwise every row holding this
        // member has its name refreshed.
        if (name != null && MemberNames.Rename(member, name) && partyList != null)
        {
            foreach (FieldMenuPartyEntry entry in partyList.GetEntries())
            {
                if (entry != null && entry.partyMember == member)
                    entry.RefreshName();
            }
        }

        // Put the button back under the cursor if it still holds the hover.
        if (button != null && button.gameObject.activeInHierarchy)
        {
            // Fit runs for the new label, and the hover is replayed only if the cursor still holds
            // this button.
            button.Fit();
            if (cursorNavigator != null && cursorNavigator.CurrentHover == (IHoverTarget)button)
                button.OnHovered();
        }
    }

    /// <summary>
    /// Null unless the switcher exists and is showing.
    /// </summary>
    public FieldMenuMemberSwitcher MemberSwitcher =>
        memberSwitcher != null && memberSwitcher.IsShown ? memberSwitcher : null;

    /// <summary>
    /// Clears both this menu's selection and the EventSystem's, so no row stays highlighted by
    /// Unity's selection.
    /// </summary>
    public void ClearSelectedEntry() {
        selectedEntry = null;
        EventSystem.current.SetSelectedGameObject(null);
    }

    /// <summary>
    /// While locked, every request shows the locked description instead of its own.
    /// </summary>
    public void ShowTooltip(string description) {
        if (isTooltipLocked) {
            if (string.IsNullOrEmpty(lockedTooltipDescription)) return;
            description = lockedTooltipDescription;
        }
        ShowTooltipInternal(description);
    }

    /// <summary>
    /// A locked tooltip keeps the panels as they are. Otherwise the tooltip text is cleared, and
    /// the recruit menu, if there is one, is told to show its metadata too.
    /// </summary>
    public void ShowMetaData() {
        if (isTooltipLocked) return;

        if (tooltipPanel != null) tooltipPanel.SetActive(false);
        if (metaDataPanel != null) metaDataPanel.SetActive(true);

        tooltipTextDisplayer?.Clear();
        RecruitMenu.Instance?.ShowMetaData();
    }

    public void LockTooltip(string description)
    {
        // An empty description leaves the lock state unchanged.
        if (string.IsNullOrEmpty(description)) return;

        isTooltipLocked = true;
        lockedTooltipDescription = description;
        ShowTooltipInternal(description);
    }

    /// <summary>
    /// Nothing is redrawn: the locked text stays until the next ShowTooltip or ShowMetaData call
    /// replaces it.
    /// </summary>
    public void UnlockTooltip()
    {
        isTooltipLocked = false;
        lockedTooltipDescription = null;
    }

    /// <summary>
    /// Shows the tooltip panel, sets up keyword boxes, draws the text, and mirrors the text to the
    /// recruit menu when there is one.
    /// </summary>
    private void ShowTooltipInternal(string description)
    {
        if (tooltipPanel != null) tooltipPanel.SetActive(true);
        if (metaDataPanel != null) metaDataPanel.SetActive(false);
        // Keyword boxes stack above and to the left of the description; the
        // equipment page shows its text without keywords.
        tooltipTextDisplayer?.UseKeywordBoxes(0f, new KeywordBoxStack.Side[] { KeywordBoxStack.Side.Above, KeywordBoxStack.Side.Left });
        if (tooltipTextDisplayer != null)
            tooltipTextDisplayer.SuppressKeywords = currentState == FieldMenuState.Equipment;
        tooltipTextDisplayer?.DisplayText(description);
        RecruitMenu.Instance?.ShowTooltip(description);
    }

    /// <summary>
    /// Member slides are instant while the level-up or job-level-up panel is up; the continue panel
    /// alone does not count.
    /// </summary>
    private bool ShouldInstantTransition()
    {
        bool victoryPanelActive = levelUpPanel != null && levelUpPanel.activeSelf;
        bool jobUpPanelActive = jobLevelUpPanel != null && jobLevelUpPanel.activeSelf;
        return victoryPanelActive || jobUpPanelActive;
    }

    /// <summary>
    /// Steps through every row, not just the fielded ones. With 4 rows and the last one selected,
    /// (3 + 1) % 4 = 0 wraps to the first row. With no selection, SelectedIndex is -1 and the first
    /// row is picked.
    /// </summary>
    public void CycleToNextUnit()
    {
        var entries = partyList.GetEntries();
        if (entries.Count <= 1) return;

        int nextIndex = (SelectedIndex + 1) % entries.Count;
        var nextEntry = entries[nextIndex];

        float duration = ShouldInstantTransition() ? 0f : 0.4f;
        StartCoroutine(TransitionToUnit(nextEntry, true, duration));
    }

    public void CycleToPreviousUnit()
    {
        var entries = partyList.GetEntries();
        if (entries.Count <= 1) return;

        // Adding the count keeps the index non-negative: with 4 rows and the first one selected,
        // (0 - 1 + 4) % 4 = 3.
        int prevIndex = (SelectedIndex - 1 + entries.Count) % entries.Count;
        var prevEntry = entries[prevIndex];

        float duration = ShouldInstantTransition() ? 0f : 0.4f;
        StartCoroutine(TransitionToUnit(prevEntry, false, duration));
    }

    /// <summary>
    /// Three cases for the member's row. With nothing selected yet, the row is selected and raised
    /// without a slide. With another row selected, the new row slides in. If the row is already
    /// selected, its page is only redrawn. A member with no row does nothing.
    /// </summary>
    public void CycleToUnit(PartyMember partyMember) {
        var entries = partyList.GetEntries();
        if (entries.Count == 0) return;

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry.partyMember == partyMember)
            {
                if (entry != selectedEntry) {
                    if (selectedEntry == null) {
                        OnEntrySelected(entry);
                        // Animate it to the top if first time opening, so the opening units flow follows the AnimateToTop formulas
                        if (ShouldInstantTransition()) {
                            entry.AnimateToTop(0f);
                        } else {
                            entry.AnimateToTop(0.4f);
                        }
                        partyList.HideUnselectedEntries(entry);
                        RefreshSubscreenForUnit(entry.partyMember);
                        return;
                    }
                    float duration = ShouldInstantTransition() ? 0f : 0.4f;
                    StartCoroutine(TransitionToUnit(entry, true, duration));
                } else {
                    RefreshSubscreenForUnit(entry.partyMember);
                }
                return;
            }
        }
    }

    /// <summary>
    /// With nothing selected, OnEntrySelected makes this row the selection, so the transition below
    /// finds it already selected and only redraws the page. Otherwise a zero-length slide jumps
    /// straight to the final layout.
    /// </summary>
    public void ShowUnitInstantly(PartyMember partyMember)
    {
        var entries = partyList.GetEntries();
        if (entries.Count == 0) return;

        var entry = entries.FirstOrDefault(e => e.partyMember == partyMember);
        if (entry == null) return;

        if (selectedEntry == null)
        {
            OnEntrySelected(entry);
        }

        StartCoroutine(TransitionToUnit(entry, true, 0f));
    }

    /// <summary>
    /// Selects the member's row as a click would, but only through OnEntrySelected: there is no
    /// slide and no page change.
    /// </summary>
    public void EmulateClickPartyMember(PartyMember partyMember) {
        var entries = partyList.GetEntries();
        if (entries.Count <= 0) return;

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];

            // A destroyed row compares equal to null under Unity's overloaded ==, so it is logged
            // and skipped.
            if (entry == null)
            {
                Debug.LogWarning($"[FieldMenuDebug] EmulateClickPartyMember found a destroyed entry at index {i}");
                continue;
            }

            if (entry.partyMember == partyMember)
            {
                OnEntrySelected(entry);
                return;
            }
        }
    }



    /// <summary>
    /// Slides the old row out and the new one in across the canvas width, then leaves only the new
    /// row active. isTransitioning and IsHoverBlocked stay raised for the whole slide.
    /// </summary>
    private IEnumerator TransitionToUnit(FieldMenuPartyEntry newEntry, bool slideInFromLeft, float duration = 0.4f)
    {
        // A running slide, or a missing or destroyed row, ends the routine before anything
        // changes.
        if (isTransitioning || newEntry == null || newEntry.gameObject == null)
            yield break;

        if (newEntry == selectedEntry) {
            RefreshSubscreenForUnit(newEntry.partyMember);
            yield break;
        }

        FieldMenuPartyEntry oldEntry = selectedEntry;
        RectTransform oldRT = oldEntry?.GetComponent<RectTransform>();
        RectTransform newRT = newEntry.GetComponent<RectTransform>();

        if (newRT == null)
            yield break;

        isTransitioning = true;
        IsHoverBlocked = true;

        // The switcher moves to the new member before the slide; a row outside the fielded cycle
        // hides it.
        if (memberSwitcher != null && memberSwitcher.IsShown)
        {
            int targetIndex = partyList.GetEntries().IndexOf(newEntry);
            if (targetIndex >= 0 && targetIndex < SwitchableCount)
            {
                memberSwitcher.Show(SwitchableEntries(), newEntry);
            }
            else
            {
                HideMemberSwitcher();
            }
        }

        // A locked item belonged to the old member's equipment page, so it is dropped before the
        // new member appears.
        if (currentState == FieldMenuState.Equipment)
        {
            EquipmentPanel.Instance?.ClearLockedItem();
        }

        ShowMetaData();

        // Offscreen is one canvas width sideways. On a 1920-wide canvas with slideInFromLeft true,
        // offscreen is (-1920, 0) and the new row starts at (1920, 0). Over the slide, the old row
        // moves from 0 to -1920 while the new one moves from 1920 to 0.
        Vector2 offscreen = slideInFromLeft
            ? new Vector2(-CodeUIBuilder.CanvasSize(this).x, 0f)
            : new Vector2(CodeUIBuilder.CanvasSize(this).x, 0f);
        Vector2 startNew = -offscreen;

        float time = 0f;

        // ignoreLayout lets the slide set anchoredPosition without the list's layout group pulling
        // the row back. Making the row the last sibling draws it over the old row.
        newEntry.GetComponent<LayoutElement>().ignoreLayout = true;
        newEntry.SetSubscreenSorting(true);

        newEntry.transform.SetAsLastSibling();
        newRT.anchoredPosition = startNew;
        newEntry.gameObject.SetActive(true);
        LayoutRebuilder.ForceRebuildLayoutImmediate(partyList.contentArea);

        // A zero duration skips the loop entirely, so time / duration never divides by zero and
        // the rows jump to their end positions below.
        while (time < duration) {
            time += Wait.UnscaledDelta;
            float t = Mathf.Clamp01(time / duration);

            if (oldRT != null)
                oldRT.anchoredPosition = Vector2.Lerp(Vector2.zero, offscreen, t);

            newRT.anchoredPosition = Vector2.Lerp(startNew, Vector2.zero, t);
            yield return null;
        }

        // The end positions are set outright, so the last frame's lerp leaves no partial offset.
        if (oldRT != null) {
            oldRT.anchoredPosition = offscreen;
            oldEntry.gameObject.SetActive(false);
            oldEntry.SetSubscreenSorting(false);
        }

        newRT.anchoredPosition = Vector2.zero;
        selectedEntry = newEntry;
        RefreshSubscreenForUnit(newEntry.partyMember);

        // Every row but the new one is deactivated, so only the shown member's row remains on a
        // member page.
        foreach (var pentry in partyList.GetEntries())
        {
            if (pentry != null && pentry.gameObject != null)
                pentry.gameObject.SetActive(pentry == newEntry);
        }

        isTransitioning = false;
        IsHoverBlocked = false;
    }

    /// <summary>
    /// Rebuilds the Status targets without moving the cursor, and only while this menu holds the
    /// navigator's focus.
    /// </summary>
    public void RefreshStatusNavigationTargets()
    {
        if (currentState != FieldMenuState.Status) return;
        if (cursorNavigator != null && !cursorNavigator.HasFocus(this)) return;

        var core = GetPanel<CoreStatsPanel>(FieldMenuState.Status);
        var derived = GetPanel<DerivedStatsPanel>(FieldMenuState.Status);
        ConfigureStatusNavigationTargets(core, derived, focusCoreDefault: false);
    }

    /// <summary>
    /// Collects the Status page's cursor targets in a fixed order: visible rows (outside the
    /// victory flow), core stats, derived stats, Continue when its panel is up, and the stat
    /// session's BACK when it is usable. It then either lands on the first core stat or, in
    /// keyboard mode with no hover, restores the core stat highlighted before.
    /// </summary>
    private void ConfigureStatusNavigationTargets(CoreStatsPanel coreStatsPanel, DerivedStatsPanel derivedStatsPanel, bool focusCoreDefault)
    {
        if (cursorNavigator == null || coreStatsPanel == null)
            return;

        List<MonoBehaviour> hoverTargets = new List<MonoBehaviour>();

        if (!IsVictoryFlowActive)
        {
            AddUniqueHoverTargets(hoverTargets, CollectVisiblePartyEntryTargets());
        }

        AddUniqueHoverTargets(hoverTargets, coreStatsPanel.GetHoverTargets());
        AddUniqueHoverTargets(hoverTargets, CollectHoverTargetsFromChildren(coreStatsPanel.transform));

        if (derivedStatsPanel != null)
        {
            AddUniqueHoverTargets(hoverTargets, derivedStatsPanel.GetHoverTargets());
            AddUniqueHoverTargets(hoverTargets, CollectHoverTargetsFromChildren(derivedStatsPanel.transform));
        }

        bool postVictoryPanelActive = postVictoryContinuePanel != null && postVictoryContinuePanel.activeInHierarchy;
        if (postVictoryPanelActive && postVictoryContinueButton != null)
        {
            var pvcButton = postVictoryContinueButton.GetComponent<PostVictoryContinueButton>();
            if (pvcButton != null)
                AddUniqueHoverTargets(hoverTargets, new MonoBehaviour[] { pvcButton });
        }

        if (IsStatAllocationSession && statAllocationBackButton != null
            && statAllocationBackButton.interactable
            && statAllocationBackButton.gameObject.activeInHierarchy)
        {
            FieldMenuMainButton backTarget = statAllocationBackButton.GetComponent<FieldMenuMainButton>();
            if (backTarget != null)
                AddUniqueHoverTargets(hoverTargets, new MonoBehaviour[] { backTarget });
        }

        // An empty list leaves the navigator's current targets untouched.
        if (hoverTargets.Count == 0)
            return;

        // Read before SetHoverTargets replaces the list, so the same stat can be found again
        // afterward.
        string preferredCoreStatKey = (cursorNavigator.CurrentHighlight as CoreStatEntry)?.BaseStatKey;

        cursorNavigator.SetHoverTargets(hoverTargets, preserveCurrentHover: !focusCoreDefault);

        if (focusCoreDefault)
        {
            coreStatsPanel.FocusFirstEntry();
            // Focused now and again a frame later through FocusFirstCoreStatNextFrame, which first
            // checks that the page is still Status.
            StartCoroutine(FocusFirstCoreStatNextFrame());
            return;
        }

        bool keyboardMode = CursorModeService.IsKeyboardMode ||
                            FieldCursorNavigator.UsingKeyboard;

        // Only in keyboard mode with no hover. The cursor goes to the core stat highlighted
        // before, matched by its BaseStatKey; failing that, to Continue if its panel is up;
        // otherwise to the first core stat.
        if (cursorNavigator.CurrentHover == null && keyboardMode)
        {
            if (!string.IsNullOrEmpty(preferredCoreStatKey))
            {
                foreach (MonoBehaviour hoverTarget in hoverTargets)
                {
                    CoreStatEntry entry = hoverTarget as CoreStatEntry;
                    if (entry != null && entry.BaseStatKey == preferredCoreStatKey)
                    {
                        cursorNavigator.ForceHover(entry);
                        return;
                    }
                }
            }

            if (postVictoryPanelActive)
            {
                FocusPostVictoryContinueButton();
                return;
            }

            coreStatsPanel.FocusFirstEntry();
        }
    }

    /// <summary>
    /// Appends in source order, skipping nulls (destroyed components included, under Unity's ==)
    /// and anything already present; a null source adds nothing.
    /// </summary>
    private static void AddUniqueHoverTargets(List<MonoBehaviour> destination, IEnumerable<MonoBehaviour> source)
    {
        if (source == null)
            return;

        foreach (MonoBehaviour target in source)
        {
            if (target == null || destination.Contains(target))
                continue;

            destination.Add(target);
        }
    }

    /// <summary>
    /// Cursor targets for any page but Status: visible rows with their name and epithet buttons,
    /// the selectables of each active panel for the state, and NEXT and BACK in a job session. The
    /// current hover is kept if it is still a target.
    /// </summary>
    private void ConfigureSubscreenNavigationTargets(FieldMenuState state)
    {
        if (cursorNavigator == null) return;
        if (!panelManager.TryGetPanelsForState(state, out var panels) ||
            panels == null) return;

        var hoverTargets = new List<MonoBehaviour>();
        AddUniqueHoverTargets(hoverTargets, CollectVisiblePartyEntryTargets());
        foreach (FieldMenuSubPanel panel in panels)
        {
            if (panel == null || !panel.transform.gameObject.activeInHierarchy)
                continue;
            AddUniqueHoverTargets(hoverTargets, CollectHoverTargetsFromChildren(panel.transform));
        }

        if (IsJobSwitchSession)
        {
            AddUniqueHoverTargets(hoverTargets, CollectJobSwitchCommandTargets());
        }

        if (hoverTargets.Count == 0) return;
        cursorNavigator.SetHoverTargets(hoverTargets, preserveCurrentHover: true);
    }

    /// <summary>
    /// Lazy: rows are read only as the caller enumerates. Each visible row yields itself, then its
    /// active name button, then its epithet button.
    /// </summary>
    private IEnumerable<MonoBehaviour> CollectVisiblePartyEntryTargets()
    {
        foreach (FieldMenuPartyEntry entry in partyList.GetEntries())
        {
            if (entry == null || !entry.gameObject.activeInHierarchy)
                continue;

            yield return entry;

            // The member's name button hangs off the portrait rather than under a
            // Selectable, so it has to ride along.
            FieldMenuNameButton nameButton = FieldMenuNameButton.For(entry, false);
            if (nameButton != null && nameButton.gameObject.activeInHierarchy)
                yield return nameButton;

            // Same for the epithet button.
            FieldMenuEpithetButton epithetButton = FieldMenuEpithetButton.SyncOn(entry);
            if (epithetButton != null)
                yield return epithetButton;
        }
    }

    /// <summary>
    /// NEXT comes before BACK, and each is yielded only when interactable and active.
    /// </summary>
    private IEnumerable<MonoBehaviour> CollectJobSwitchCommandTargets()
    {
        if (jobSwitchNextButton != null
            && jobSwitchNextButton.interactable
            && jobSwitchNextButton.gameObject.activeInHierarchy)
        {
            FieldMenuMainButton next = jobSwitchNextButton.GetComponent<FieldMenuMainButton>();
            if (next != null) yield return next;
        }

        if (jobSwitchBackButton != null
            && jobSwitchBackButton.interactable
            && jobSwitchBackButton.gameObject.activeInHierarchy)
        {
            FieldMenuMainButton back = jobSwitchBackButton.GetComponent<FieldMenuMainButton>();
            if (back != null) yield return back;
        }
    }

    /// <summary>
    /// includeInactive is true, so selectables under inactive children are checked too;
    /// HoverTargetUtils decides which of them have a hover target.
    /// </summary>
    private static IEnumerable<MonoBehaviour> CollectHoverTargetsFromChildren(Transform panelRoot)
    {
        if (panelRoot == null)
            yield break;

        foreach (Selectable selectable in panelRoot.GetComponentsInChildren<Selectable>(true))
        {
            if (selectable == null)
                continue;

            MonoBehaviour hoverTarget = HoverTargetUtils.GetHoverTarget(selectable.gameObject);
            if (hoverTarget != null)
                yield return hoverTarget;
        }
    }

    /// <summary>
    /// Redraws the current page for a member and keeps the member switcher, name buttons, cursor
    /// targets and jobs-page focus in step with it.
    /// </summary>
    private void RefreshSubscreenForUnit(PartyMember member)
    {
        // Whatever the cursor was pointing at before this member's page re-rendered.
        UnityEngine.MonoBehaviour hoverBefore =
            cursorNavigator?.CurrentHover as UnityEngine.MonoBehaviour;

        // Vitals refresh even when no member is given; everything after this needs one.
        selectedEntry?.RefreshVitals();

        if (member == null) return;

        // Only member pages count toward the member last viewed.
        if (IsMemberPage(currentState)) lastViewedMember = member;
        RefreshMemberSwitcher();
        RefreshNameButtons(true);

        switch (currentState) {
            case FieldMenuState.Status:
                var core = GetPanel<CoreStatsPanel>(currentState);
                var derived = GetPanel<DerivedStatsPanel>(currentState);
                core?.DisplayCoreStats(member);
                derived?.DisplayDerivedStats(member);
                ConfigureStatusNavigationTargets(core, derived, focusCoreDefault: true);
                break;

            case FieldMenuState.Equipment:
                GetPanel<EquipmentPanel>(currentState)?.ShowEquipmentFor(member);
                GetPanel<DerivedStatsPanel>(currentState)?.DisplayDerivedStats(member);
                break;

            case FieldMenuState.Passives:
                GetPanel<PassivesPanel>(currentState)?.DisplayPassives(member, allowInteraction: !IsReadOnlyInspect);
                GetPanel<DerivedStatsPanel>(currentState)?.DisplayDerivedStats(member);
                break;

            case FieldMenuState.Jobs:
                GetPanel<JobsPanel>(currentState)?.ShowJobs(member);
                GetPanel<JobsPanel>(currentState)?.ShowSigils(member, member != null ? member.currentJob : null);
                GetPanel<DerivedStatsPanel>(currentState)?.DisplayDerivedStats(member);
                break;

            case FieldMenuState.Abilities:
                GetPanel<AbilitiesPanel>(currentState)?.DisplayAbilities(member);
                break;

            case FieldMenuState.PickSigil:
                GetPanel<DerivedStatsPanel>(FieldMenuState.Status)?.DisplayDerivedStats(member);
                break;
        }

        // Status already rebuilds and sets its own hover targets above; every
        // other page needs the same guarantee its own panel contents changed.
        if (currentState != FieldMenuState.Status)
            ConfigureSubscreenNavigationTargets(currentState);

        if (currentState == FieldMenuState.Jobs)
        {
            // Keep the cursor on the portrait or the NEXT button when it was there;
            // otherwise return to the equipped job.
            if (hoverBefore is FieldMenuPartyEntry)
            {
                FocusJobsScreen(selectedEntry);
            }
            else if (jobSwitchNextButton != null && hoverBefore != null &&
                     hoverBefore.gameObject == jobSwitchNextButton.gameObject)
            {
                FocusJobsScreen(hoverBefore);
            }
            else
            {
                FocusJobsScreen();
            }
        }
    }

    /// <summary>
    /// Acts only in keyboard mode. keep is used if it is still among the navigator's targets;
    /// otherwise the cursor goes to the jobs panel's equipped entry.
    /// </summary>
    private void FocusJobsScreen(MonoBehaviour keep = null) {
        if (cursorNavigator == null)
            return;
        if (!CursorModeService.IsKeyboardMode && !FieldCursorNavigator.UsingKeyboard)
            return;
        MonoBehaviour chosen =
            keep != null && cursorNavigator.HoverTargets.Contains(keep)
                ? keep
                : GetPanel<JobsPanel>(FieldMenuState.Jobs)?.EquippedEntry;
        if (chosen != null)
            cursorNavigator.ForceHover(chosen);
    }

    // Routes the cursor between the member's portrait, name button and epithet
    // button, and hands the jobs page on to its panel.
    public bool TryRoute(IHoverTarget from, Vector2 direction, out IHoverTarget next)
    {
        // Returning false leaves the move to the navigator. Returning true with a null next claims
        // a move that goes nowhere, as a left move from the name button does.
        next = null;
        if (!IsMemberPage(currentState)) return false;
        // Mid-transition, the jobs page claims every move with next left null, and the other
        // member pages give moves back.
        if (isTransitioning) return currentState == FieldMenuState.Jobs;

        MonoBehaviour portrait =
            selectedEntry != null && selectedEntry.gameObject.activeInHierarchy ? selectedEntry : null;
        FieldMenuNameButton nameButton = NameButton;
        // A move counts as horizontal only when x strictly outweighs y; an exact diagonal counts
        // as vertical.
        bool horizontal = Mathf.Abs(direction.x) > Mathf.Abs(direction.y);

        // From the epithet button, right goes to the portrait and left to the
        // name button.
        FieldMenuEpithetButton epithetButton =
            portrait != null ? FieldMenuEpithetButton.On(selectedEntry) : null;
        if (epithetButton != null && from == (IHoverTarget)epithetButton && horizontal)
        {
            next = direction.x > 0f ? (IHoverTarget)portrait : nameButton;
            return true;
        }

        // Right of the name button is the epithet button if there is one,
        // otherwise the portrait; left goes nowhere.
        bool onNameButton = nameButton != null && portrait != null
            && from == (IHoverTarget)nameButton;
        if (onNameButton && horizontal)
        {
            next = direction.x > 0f
                ? (epithetButton != null ? (IHoverTarget)epithetButton : (IHoverTarget)portrait)
                : null;
            return true;
        }

        // Left of the portrait is the epithet button, or the name button without one.
        if (portrait != null && from == (IHoverTarget)portrait && horizontal && direction.x < 0f)
        {
            if (epithetButton != null || nameButton != null)
            {
                next = epithetButton != null ? (IHoverTarget)epithetButton : nameButton;
                return true;
            }
        }

        // Leaving the name or epithet button hands the search on from the portrait.
        bool losingAnchor = onNameButton || (epithetButton != null && from == (IHoverTarget)epithetButton);

        // Moves not routed above reach the jobs panel, and only on Jobs. A move starting from the
        // name or epithet button is passed on as if it came from the portrait.
        if (currentState != FieldMenuState.Jobs) return false;
        JobsPanel jobs = GetPanel<JobsPanel>(FieldMenuState.Jobs);
        if (jobs == null) return false;

        // In a job session, NEXT and BACK join the jobs panel's routing.
        var commands = IsJobSwitchSession
            ? CollectJobSwitchCommandTargets().ToList()
            : new List<MonoBehaviour>();

        return jobs.TryRoute(losingAnchor ? (IHoverTarget)portrait : from, direction, portrait, commands, out next);
    }

    /// <summary>
    /// On Main, picking a row rebuilds the button targets and puts the cursor on the preferred main
    /// button, which is Items when present. On other pages only the selection changes.
    /// </summary>
    public void OnEntrySelected(FieldMenuPartyEntry entry)
    {
        selectedEntry = entry;

        if (currentState == FieldMenuState.Main)
        {
            InitializeMainMenuButtons();
            cursorNavigator?.SyncInputState();
            cursorNavigator?.ClearHover();
            EventSystem.current?.SetSelectedGameObject(null);
            SelectFirstMainMenuButton();
        }
    }

    /// <summary>
    /// The +1 preview is computed on a fresh PartyMember filled by CopyTo, and the derived panel
    /// compares it with the unchanged selected member. For example, a base stat of 10 previews the
    /// derived stats at 11.
    /// </summary>
    public void PreviewDerivedStatChanges(string baseStat)
    {
        if (selectedEntry == null) return;

        previewingStat = baseStat.ToLowerInvariant();

        var originalMember = selectedEntry.partyMember;
        var preview = new PartyMember();
        originalMember.CopyTo(preview);

        preview.SetBaseStat(baseStat, preview.GetBaseStat(baseStat) + 1);
        preview.RecalculateDerivedStats();

        GetPanel<DerivedStatsPanel>(FieldMenuState.Status)?.DisplayPreviewStats(preview, originalMember);
    }

    /// <summary>
    /// Redraws the real derived stats. The stored stat name is cleared even when nothing is
    /// selected.
    /// </summary>
    public void ClearDerivedStatPreview()
    {
        previewingStat = null;
        if (selectedEntry == null) return;

        GetPanel<DerivedStatsPanel>(FieldMenuState.Status)?.DisplayDerivedStats(selectedEntry.partyMember);
    }

    // Set while the pack page drives this menu; going back to the main menu then
    // closes it, and Close clears the flag.
    public bool IsPackPageSession { get; private set; }

    /// <summary>
    /// Cleared only by Close.
    /// </summary>
    public void BeginPackPageSession() { IsPackPageSession = true; }

    // Opens a page for a given member: remember the member, then request the page
    // without the slide.
    public void OpenPageFor(FieldMenuState state, PartyMember member)
    {
        // The member reaches the page through DefaultMemberEntry, which OnMenuStateRequested
        // consults only when nothing is selected or the current page is full-screen; an existing
        // selection on another page wins.
        if (member != null) lastViewedMember = member;
        OnMenuStateRequested(state, animateSelectedEntry: false);
    }

    public void ReturnToMainMenu(float duration = 0.4f)
    {
        // The pack page has no main screen behind it, so going back closes it.
        if (IsPackPageSession && !isTransitioning) { Close(); return; }
        if (isTransitioning) return;

        // A page that needs a unit but has none is left as it is.
        if (currentState.RequiresSelectedUnit() && selectedEntry == null) return;

        StartCoroutine(ReturnToMainMenuRoutine());
    }

    /// <summary>
    /// Hides panels and the switcher and lets the selected row animate back for a fixed 0.4 s of
    /// real time. It then resets to Main, restores every row and its order, and clears the
    /// navigator. A frame later it selects the first row and rebuilds the main-button targets.
    /// </summary>
    private IEnumerator ReturnToMainMenuRoutine()
    {
        isTransitioning = true;
        panelManager.HideAll();
        HideMemberSwitcher();
        partyList.RefreshVitals();

        // Started as its own coroutine so the wait below runs alongside the row's animation.
        if (selectedEntry != null) StartCoroutine(selectedEntry.AnimateBackToOriginalPosition());

        // WaitForSecondsRealtime ignores Time.timeScale, so the return finishes even while game
        // time is paused.
        yield return new WaitForSecondsRealtime(0.4f);

        if (!suppressSelectedEntryClear)
            selectedEntry = null;
        suppressSelectedEntryClear = false;
        currentState = FieldMenuState.Main;
        isTransitioning = false;
        formationSource = null;

        foreach (FieldMenuPartyEntry entry in partyList.GetEntries())
        {
            entry?.RefreshSprite();
        }

        partyList.ShowAllEntries();
        partyList.RebuildEntryOrderFromData();

        cursorNavigator?.ClearHover();
        // Targets are emptied here and rebuilt by InitializeMainMenuButtons after the extra frame.
        cursorNavigator?.SetHoverTargets(null);
        cursorNavigator?.SyncInputState();

        yield return null;

        var entries = partyList.GetEntries();
        if (entries.Count > 0 && entries[0] != null)
            EventSystem.current?.SetSelectedGameObject(entries[0].gameObject);

        InitializeMainMenuButtons();
    }

    public void Open()
    {
        // An active object means the menu is already open, so a second call does nothing.
        if (gameObject.activeInHierarchy) return;
        UiSounds.Open();

        if (cursorNavigator == null)
            cursorNavigator = FieldCursorNavigator.Instance;

        // Claim keyboard/controller input ownership before the party menu starts
        // navigating. This prevents Battle UI from also translating directional
        // input into UIActions.SelectAction/SelectMove while the menu is open.
        cursorNavigator.PushFocus(this);

        ClearSelectedEntry();
        formationSource = null;
        ScrollToTop();
        partyList.Refresh();
        SetUpReturnToTitleButton();

        // Session buttons are rearranged before the panels are initialized and the menu is shown.
        if (IsJobSwitchSession)
            ConfigureJobSwitchButtons();
        else if (IsStatAllocationSession)
            ConfigureStatAllocationButtons();

        currentState = FieldMenuState.Main;
        panelManager.Initialize();
        HideNestedPanelsForRootScale();
        gameObject.SetActive(true);

        EventSystem.current.SetSelectedGameObject(null);

        // The equipment submenu starts hidden on every open.
        GetPanel<EquipmentPanel>(FieldMenuState.Equipment).submenuPanel.gameObject.SetActive(false);

        StartCoroutine(DelayedOpen());
    }

    private IEnumerator DelayedOpen()
    {
        // One spawn step: the root GameObject must be active before coroutines can start and build child panels. Keep gameplay input blocked for this single frame to prevent battle controls during field-menu setup.
        yield return null;

        // The scaler's spring is set before Show, so the opening scale uses these values.
        SmoothScaler menuScaler = GetComponent<SmoothScaler>();
        menuScaler.SetSpring(0.7f, 0.017f);
        menuScaler.Show();

        // Hover stays blocked until after the next frame, while the first row and then the main
        // button are selected.
        IsHoverBlocked = true;

        bool needsFirstMenuHover = currentState == FieldMenuState.Main;
        if (needsFirstMenuHover)
        {
            EventSystem.current.SetSelectedGameObject(null);
            cursorNavigator?.ClearHover();
        }

        cursorNavigator?.SyncInputState();

        ShowMetaData();

        var entries = partyList.GetEntries();
        if (needsFirstMenuHover && entries.Count > 0 && entries[0] != null)
            EventSystem.current.SetSelectedGameObject(entries[0].gameObject);

        yield return null;

        IsHoverBlocked = false;
        ScrollToTop();

        // After the extra frame, if the page is still Main, the cursor goes to the preferred main
        // button and the main-menu tutorial tip gets its call.
        if (currentState == FieldMenuState.Main) {
            ShowMetaData();
            InitializeMainMenuButtons();
            cursorNavigator?.SyncInputState();
            cursorNavigator?.ClearHover();
            EventSystem.current?.SetSelectedGameObject(null);
            SelectFirstMainMenuButton();
            TutorialTips.OnPartyMenuMain(this);
        }
    }

    public void Close()
    {
        // The pack-page flag clears even when the menu is already closed.
        IsPackPageSession = false;

        if (!gameObject.activeInHierarchy) return;
        UiSounds.Close();
        HideSlayMapBlurBackdrop();
        // Stopping every coroutine can leave a slide or return unfinished, which is why
        // isTransitioning and IsHoverBlocked are forced off below.
        StopAllCoroutines();
        selectedEntry?.SetSubscreenSorting(false);
        ClearSelectedEntry();
        HideNestedPanelsForRootScale();

        if (levelUpPanel != null) levelUpPanel.SetActive(false);
        if (jobLevelUpPanel != null) jobLevelUpPanel.SetActive(false);
        SetReturnToTitleArmed(false);

        cursorNavigator?.ClearHover();
        cursorNavigator?.SetHoverTargets(null);
        // Pairs with the PushFocus in Open.
        cursorNavigator?.PopFocus(this);

        SetPartyEntriesInteractable(true);

        if (partyList?.rootCanvas != null)
            partyList.rootCanvas.enabled = true;

        isTransitioning = false;
        IsHoverBlocked = false;
        formationSource = null;
        IsJobSwitchSession = false;
        IsStatAllocationSession = false;
        currentState = FieldMenuState.Main;

        GetComponent<SmoothScaler>().Hide();
    }

    /// <summary>
    /// Hides sub-panels, the member switcher and the equipment submenus at once, without animation,
    /// around the root's scale in or out.
    /// </summary>
    private void HideNestedPanelsForRootScale()
    {
        panelManager?.HideAllImmediate();
        HideMemberSwitcher();

        foreach (EquipmentSubmenuPanel panel in GetComponentsInChildren<EquipmentSubmenuPanel>(true))
            panel.HideImmediate();
    }

    /// <summary>
    /// Rebuilds the rows and drops every selection. Stopping coroutines mid-slide is why the
    /// transition flags are reset here too.
    /// </summary>
    public void RefreshPartyList()
    {
        StopAllCoroutines();
        isTransitioning = false;
        IsHoverBlocked = false;
        partyList.Refresh();
        HideMemberSwitcher();
        selectedEntry = null;
        formationSource = null;
        EventSystem.current?.SetSelectedGameObject(null);

        if (currentState == FieldMenuState.Main)
        {
            partyList.ShowAllEntries();
            partyList.RebuildEntryOrderFromData();
        }
    }

    public void OnItemsClicked()
    {
        OnMenuStateRequested(FieldMenuState.Items);
    }

    public void OnStatusClicked()
    {
        OnPageClicked(FieldMenuState.Status);
    }

    public void OnPassivesClicked()
    {
        OnPageClicked(FieldMenuState.Passives);
    }

    public void OnEquipmentClicked()
    {
        OnPageClicked(FieldMenuState.Equipment);
    }

    public void OnJobsClicked()
    {
        // In a job session the Jobs button wears the NEXT label, so on the jobs page it cycles to
        // the next row in the whole list.
        if (IsJobSwitchSession && currentState == FieldMenuState.Jobs)
        {
            CycleToNextUnit();
            return;
        }

        OnPageClicked(FieldMenuState.Jobs);
    }

    public void OnAbilitiesClicked()
    {
        OnPageClicked(FieldMenuState.Abilities);
    }

    // Each member page's button shares one transition; only the page it lands on
    // differs. The page is remembered only when its button actually opened it.
    private void OnPageClicked(FieldMenuState state)
    {
        OnMenuStateRequested(state);
        if (currentState == state) lastMemberPage = state;
    }

    public void OnConfigClicked()
    {
        OnMenuStateRequested(FieldMenuState.Config);
    }

    /// <summary>
    /// Teaches the picked sigil to the selected member as a passive or an active according to its
    /// type, recalculates stats, closes the job panel, unlocks the rows, and hands back to the
    /// battle flow.
    /// </summary>
    public void OnSigilSelected(Sigil sigil)
    {
        if (selectedEntry != null) {
            if (sigil.Type == Sigil.SigilType.Passive) {
                selectedEntry.partyMember.LearnPassive(sigil.SigilId);
            } else {
                selectedEntry.partyMember.LearnActive(sigil.SigilId);
            }
            selectedEntry.partyMember.RecalculateDerivedStats();
        }

        if (jobLevelUpPanel != null) {
            jobLevelUpPanel.SetActive(false);
        }

        SetPartyEntriesInteractable(true);
        BattleController.Instance.PostVictoryFlow();
    }

    public void OnJobSelected(JobInstance job)
    {
        PartyMember member = selectedEntry?.partyMember;
        if (member == null || job == null) return;

        // PartyRules.ChangeJob decides and applies the change. The two refusals show their notice
        // on the jobs panel and change nothing here; any other result redraws the row, switcher,
        // derived stats and sigils for the new job.
        switch (PartyRules.ChangeJob(member, job, IsJobSwitchingAllowed))
        {
            case PartyRules.JobChange.Closed:
                // The job is closed to this member; show why.
                GetPanel<JobsPanel>(FieldMenuState.Jobs)?.ShowMasteredNotice(member, job);
                return;

            case PartyRules.JobChange.NotHere:
                GetPanel<JobsPanel>(FieldMenuState.Jobs)?.ShowInnOnlyNotice();
                return;

            default:
                selectedEntry.SetPartyMember(member);

                if (memberSwitcher != null && memberSwitcher.IsShown)
                    memberSwitcher.Show(SwitchableEntries(), selectedEntry);

                JobsPanel panel = GetPanel<JobsPanel>(FieldMenuState.Jobs);
                GetPanel<DerivedStatsPanel>(FieldMenuState.Jobs)?.DisplayDerivedStats(member);
                panel?.ShowSigils(member, job);
                // The picked job becomes the new equipped one in place.
                panel?.RefreshEquippedJob(member);
                break;
        }
    }

    public void RefreshSelectedMemberLook()
    {
        if (selectedEntry == null) return;

        selectedEntry.RefreshSprite();

        if (memberSwitcher != null && memberSwitcher.IsShown)
            memberSwitcher.Show(SwitchableEntries(), selectedEntry);
    }

    /// <summary>
    /// Selection waits a frame, after the continue panel has been activated.
    /// </summary>
    private IEnumerator SelectContinueButtonNextFrame()
    {
        yield return null;
        if (postVictoryContinueButton != null)
        {
            EventSystem.current?.SetSelectedGameObject(postVictoryContinueButton);
        }
    }

    /// <summary>
    /// Selects Continue on the next frame, then puts the cursor there by the first route available:
    /// the navigator's forced hover, else the EventSystem selection with the button's own hover,
    /// else the pointer over its rect.
    /// </summary>
    private void FocusPostVictoryContinueButton()
    {
        if (postVictoryContinueButton == null) return;

        StartCoroutine(SelectContinueButtonNextFrame());
        cursorNavigator?.SyncInputState();

        var pvcButton = postVictoryContinueButton.GetComponent<PostVictoryContinueButton>();
        if (cursorNavigator != null && pvcButton != null)
        {
            if (!cursorNavigator.HoverTargets.Contains(pvcButton))
                cursorNavigator.AddHoverTarget(pvcButton);
            cursorNavigator.ForceHover(pvcButton);
            return;
        }

        EventSystem.current?.SetSelectedGameObject(postVictoryContinueButton);
        if (pvcButton != null)
        {
            pvcButton.OnHovered();
            return;
        }

        RectTransform rt = postVictoryContinueButton.transform as RectTransform;
        FieldMenuPointerManager.Instance?.ShowPointer(rt);
    }

    private IEnumerator FocusFirstCoreStatNextFrame()
    {
        yield return null;
        if (currentState == FieldMenuState.Status)
        {
            var core = GetPanel<CoreStatsPanel>(FieldMenuState.Status);
            core?.FocusFirstEntry();
        }
    }

    /// <summary>
    /// Only buttons that are interactable and active in the hierarchy count; Items is preferred,
    /// otherwise the first one found. The navigator's hover is used when the button has a
    /// FieldMenuMainButton, and the EventSystem selection otherwise.
    /// </summary>
    private void SelectFirstMainMenuButton()
    {
        Transform buttonsRoot = FindMenuButtonsRoot();
        if (buttonsRoot == null) return;

        HoverButton[] buttons = buttonsRoot.GetComponentsInChildren<HoverButton>(true)
            .Where(b => b != null && b.interactable && b.gameObject.activeInHierarchy)
            .ToArray();

        HoverButton preferred = GetPreferredMainMenuButton(buttons) ?? buttons.FirstOrDefault();
        if (preferred == null) return;

        FieldMenuMainButton target = preferred.GetComponent<FieldMenuMainButton>();
        if (cursorNavigator != null && target != null)
        {
            cursorNavigator.ForceHover(target);
        }
        else if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(preferred.gameObject);
        }
    }

    /// <summary>
    /// Matches by object name or by trimmed label text, ignoring case: a button named "Button3"
    /// with the label " items " still counts.
    /// </summary>
    private HoverButton GetPreferredMainMenuButton(IEnumerable<HoverButton> buttons)
    {
        foreach (HoverButton button in buttons)
        {
            if (button == null) continue;

            if (button.name.Equals("Items", StringComparison.OrdinalIgnoreCase))
                return button;

            TMP_Text label = button.GetComponentInChildren<TMP_Text>();
            if (label != null && label.text.Trim().Equals("Items", StringComparison.OrdinalIgnoreCase))
                return button;
        }

        return null;
    }

    /// <summary>
    /// A direct child named FieldMenuMainButtons is tried first, then any descendant with that
    /// name, inactive ones included.
    /// </summary>
    private Transform FindMenuButtonsRoot()
    {
        Transform named = transform.Find("FieldMenuMainButtons");
        if (named != null) return named;

        return GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == "FieldMenuMainButtons");
    }

    /// <summary>
    /// Snapshots every direct child button, then keeps only Jobs (labelled NEXT) and Exit (labelled
    /// BACK) in the two topmost slots. If either is missing, the snapshots are discarded, the
    /// buttons are left as they are, and the configured flag stays off.
    /// </summary>
    private void ConfigureJobSwitchButtons()
    {
        if (jobSwitchButtonsConfigured) return;

        Transform buttonsRoot = FindMenuButtonsRoot();
        if (buttonsRoot == null) return;

        jobSwitchButtonSnapshots.Clear();
        foreach (Transform child in buttonsRoot)
        {
            HoverButton button = child.GetComponent<HoverButton>();
            if (button == null) continue;

            TMP_Text label = child.GetComponentInChildren<TMP_Text>(true);
            jobSwitchButtonSnapshots.Add(new MenuButtonSnapshot
            {
                Button = button,
                WasActive = child.gameObject.activeSelf,
                WasInteractable = button.interactable,
                AnchoredPosition = (child as RectTransform)?.anchoredPosition ?? Vector2.zero,
                Label = label,
                LabelText = label != null ? label.text : null
            });

            if (child.name.Equals("Jobs", StringComparison.OrdinalIgnoreCase))
                jobSwitchNextButton = button;
            else if (child.name.Equals("Exit", StringComparison.OrdinalIgnoreCase))
                jobSwitchBackButton = button;
        }

        if (jobSwitchNextButton == null || jobSwitchBackButton == null)
        {
            jobSwitchButtonSnapshots.Clear();
            jobSwitchNextButton = null;
            jobSwitchBackButton = null;
            return;
        }

        // The highest anchored y comes first, which is the top in UI space: with slots at y 0, -60
        // and -120, NEXT takes 0 and BACK takes -60.
        MenuButtonSnapshot[] visible = jobSwitchButtonSnapshots
            .OrderByDescending(snapshot => snapshot.AnchoredPosition.y)
            .Take(2)
            .ToArray();

        foreach (MenuButtonSnapshot snapshot in jobSwitchButtonSnapshots)
        {
            bool shouldShow = snapshot.Button == jobSwitchNextButton ||
                              snapshot.Button == jobSwitchBackButton;
            snapshot.Button.gameObject.SetActive(shouldShow);
        }

        SetSessionButtonPresentation(jobSwitchNextButton, "NEXT",
            visible.Length > 0 ? (Vector2?)visible[0].AnchoredPosition : null);
        SetSessionButtonPresentation(jobSwitchBackButton, "BACK",
            visible.Length > 1 ? (Vector2?)visible[1].AnchoredPosition : null);
        // Exit keeps its return-to-title listener, but OnReturnToTitleClicked returns at once
        // during a session, so BACK only closes the menu.
        jobSwitchBackButton.onClick.AddListener(OnJobSwitchBackClicked);
        jobSwitchButtonsConfigured = true;
    }

    // Sessions reuse the main menu's own frames for a mode that is not the
    // menu's: the jobs page's NEXT/BACK, the stat page's BACK. The labels carry
    // what the frame means, and the frames move into the menu's top slots.
    private static void SetSessionButtonPresentation(
        HoverButton button, string labelText, Vector2? anchoredPosition)
    {
        // A null position leaves the button where it is, and only the label changes.
        if (button == null) return;

        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
            label.text = labelText;

        if (anchoredPosition.HasValue && button.transform is RectTransform buttonRect)
            buttonRect.anchoredPosition = anchoredPosition.Value;
    }

    private void OnJobSwitchBackClicked()
    {
        if (IsJobSwitchSession)
            Close();
    }

    private void RestoreJobSwitchButtons()
    {
        // Puts each snapshotted button back as it was and removes the BACK listener; destroyed
        // buttons are skipped. Runs from OnDisable and OnDestroy and does nothing when no session
        // was configured.
        if (!jobSwitchButtonsConfigured) return;

        if (jobSwitchBackButton != null)
            jobSwitchBackButton.onClick.RemoveListener(OnJobSwitchBackClicked);

        foreach (MenuButtonSnapshot snapshot in jobSwitchButtonSnapshots)
        {
            if (snapshot?.Button == null) continue;

            if (snapshot.Button.transform is RectTransform rect)
                rect.anchoredPosition = snapshot.AnchoredPosition;
            if (snapshot.Label != null)
                snapshot.Label.text = snapshot.LabelText;

            snapshot.Button.interactable = snapshot.WasInteractable;
            snapshot.Button.gameObject.SetActive(snapshot.WasActive);
        }

        jobSwitchButtonSnapshots.Clear();
        jobSwitchNextButton = null;
        jobSwitchBackButton = null;
        jobSwitchButtonsConfigured = false;
    }

    private void ConfigureStatAllocationButtons()
    {
        // Same pattern as the job session with a single button: Exit becomes BACK in the topmost
        // slot. Without an Exit button, the snapshots are dropped and the normal buttons stay.
        if (statAllocationButtonsConfigured) return;

        Transform buttonsRoot = FindMenuButtonsRoot();
        if (buttonsRoot == null) return;

        statAllocationButtonSnapshots.Clear();
        foreach (Transform child in buttonsRoot)
        {
            HoverButton button = child.GetComponent<HoverButton>();
            if (button == null) continue;
            TMP_Text label = child.GetComponentInChildren<TMP_Text>(true);
            statAllocationButtonSnapshots.Add(new MenuButtonSnapshot
            {
                Button = button,
                WasActive = child.gameObject.activeSelf,
                WasInteractable = button.interactable,
                AnchoredPosition = (child as RectTransform)?.anchoredPosition ?? Vector2.zero,
                Label = label,
                LabelText = label != null ? label.text : null
            });
            if (child.name.Equals("Exit", StringComparison.OrdinalIgnoreCase))
                statAllocationBackButton = button;
        }
        if (statAllocationBackButton == null)
        {
            statAllocationButtonSnapshots.Clear();
            return;
        }

        // BACK is the only button left, in the topmost slot.
        Vector2? anchored = statAllocationButtonSnapshots
            .OrderByDescending(snapshot => snapshot.AnchoredPosition.y)
            .Select(snapshot => (Vector2?)snapshot.AnchoredPosition)
            .FirstOrDefault();
        // Every other button is hidden. BACK's interactable state is then set from
        // CanCloseStatAllocationSession by the refresh at the end.
        foreach (MenuButtonSnapshot snapshot in statAllocationButtonSnapshots)
            snapshot.Button.gameObject.SetActive(snapshot.Button == statAllocationBackButton);
        SetSessionButtonPresentation(statAllocationBackButton, "BACK", anchored);
        statAllocationBackButton.onClick.AddListener(OnStatAllocationBackClicked);
        statAllocationButtonsConfigured = true;

        // The victory panels play no part in a stat allocation session.
        if (levelUpPanel != null) levelUpPanel.SetActive(false);
        if (jobLevelUpPanel != null) jobLevelUpPanel.SetActive(false);
        if (postVictoryContinuePanel != null) postVictoryContinuePanel.SetActive(false);

        RefreshStatAllocationBackButton();
    }

    // Each putting-in refreshes the member's page underneath, which rebuilds its
    // navigation and would otherwise discard the engaged sheet's own button list.
    public void RefreshStatAllocationBackButton()
    {
        if (!IsStatAllocationSession || statAllocationBackButton == null) return;
        statAllocationBackButton.interactable = CanCloseStatAllocationSession();
        RefreshStatusNavigationTargets();
    }

    // Closing with points still in hand would strand leftover stat points on the
    // member: BACK greys out until the last point is used.
    private bool CanCloseStatAllocationSession()
    {
        // With no member the session cannot close this way. A member with 2 unspent points keeps
        // BACK greyed until both are spent.
        return statAllocationMember != null && statAllocationMember.UnspentStatPoints <= 0;
    }

    private void FocusStatAllocationBackButton()
    {
        // Only an enabled, visible BACK takes the cursor, and it is added to the navigator's
        // targets first if missing.
        if (!IsStatAllocationSession || statAllocationBackButton == null
            || !statAllocationBackButton.interactable
            || !statAllocationBackButton.gameObject.activeInHierarchy)
            return;

        FieldMenuMainButton target = statAllocationBackButton.GetComponent<FieldMenuMainButton>();
        if (cursorNavigator != null && target != null)
        {
            if (!cursorNavigator.HoverTargets.Contains(target))
                cursorNavigator.AddHoverTarget(target);
            cursorNavigator.ForceHover(target);
        }
        else
        {
            EventSystem.current?.SetSelectedGameObject(statAllocationBackButton.gameObject);
        }
    }

    private void OnStatAllocationBackClicked()
    {
        if (IsStatAllocationSession && CanCloseStatAllocationSession())
            Close();
    }

    private void RestoreStatAllocationButtons()
    {
        if (!statAllocationButtonsConfigured) return;

        if (statAllocationBackButton != null)
            statAllocationBackButton.onClick.RemoveListener(OnStatAllocationBackClicked);

        foreach (MenuButtonSnapshot snapshot in statAllocationButtonSnapshots)
        {
            if (snapshot?.Button == null) continue;

            if (snapshot.Button.transform is RectTransform rect)
                rect.anchoredPosition = snapshot.AnchoredPosition;
            if (snapshot.Label != null)
                snapshot.Label.text = snapshot.LabelText;

            snapshot.Button.interactable = snapshot.WasInteractable;
            snapshot.Button.gameObject.SetActive(snapshot.WasActive);
        }

        statAllocationButtonSnapshots.Clear();
        // Also forgets the session's member, so a later check cannot read a leftover one.
        statAllocationMember = null;
        statAllocationBackButton = null;
        statAllocationButtonsConfigured = false;
    }

    // ── the way out to the title ────────────────────────────────────────────
    // The Exit button leaves for the title screen on a second press, saving first.

    private void SetUpReturnToTitleButton()
    {
        // Set up once. Awake and Open both call it, and the early return keeps the click listener
        // from being added twice.
        if (returnToTitleButton != null) return;

        Transform exitButton = FindMenuButtonsRoot()?.Find("Exit");
        returnToTitleButton = exitButton != null ? exitButton.GetComponent<HoverButton>() : null;
        if (returnToTitleButton == null) return;

        returnToTitleText = exitButton.GetComponentInChildren<TMP_Text>(true);
        if (returnToTitleText != null)
            returnToTitleText.text = ReturnToTitleLabel;

        returnToTitleButton.onClick.AddListener(OnReturnToTitleClicked);
    }

    private void OnReturnToTitleClicked()
    {
        // The title exit is off in sessions, in inspect copies and during the victory flow.
        if (IsJobSwitchSession || IsStatAllocationSession || IsReadOnlyInspect || IsVictoryFlowActive) return;

        // Arm before leaving: a second press of a one-way door, so a stray click
        // cannot walk off mid-run. Armed, the button wears the wording the
        // second press is for.
        if (!returnToTitleArmed)
        {
            SetReturnToTitleArmed(true);
            // Keyboard click paths can issue an immediate second Unity button
            // event for the same press. Confirm on the next real press instead.
            returnToTitleArmedFrame = Time.frameCount;
            return;
        }

        // Unity can issue a second synthetic button event for one desktop
        // activation; never let that activation consume its own confirmation.
        if (Time.frameCount == returnToTitleArmedFrame) return;

        // Reached on a later frame while still armed: save, close and go.
        ReturnToTitle();
    }

    private void SetReturnToTitleArmed(bool armed)
    {
        // If the state is unchanged, nothing is redrawn.
        if (returnToTitleArmed == armed) return;

        returnToTitleArmed = armed;
        if (returnToTitleText != null)
            returnToTitleText.text = armed ? ReturnToTitleConfirmLabel : ReturnToTitleLabel;
        // The tooltip says how the save works: on the slay map the run resumes in place, and
        // elsewhere it resumes from before the node.
        if (armed)
            ShowTooltip(IsBetweenNodes()
                ? "Press again to quit to the title screen. Continue picks the run up right here."
                : "Press again to quit to the title screen. Continue picks up before this node.");
        else
            ShowMetaData();
    }

    private bool IsReturnToTitleHighlighted()
    {
        // True only when the navigator's current highlight sits on the Exit button's GameObject.
        Component current =
            cursorNavigator != null ? cursorNavigator.CurrentHighlight as Component : null;
        return returnToTitleButton != null && current != null
            && current.gameObject == returnToTitleButton.gameObject;
    }

    // True while the player stands on a slay map with the tracker unlocked; only
    // then is the run itself saved on the way out.
    public static bool IsBetweenNodes()
    {
        MapPlayerTracker tracker = MapPlayerTracker.Instance;
        // Needs an unlocked map tracker and a current slay map on the expedition.
        return tracker != null
            && !tracker.Locked
            && ExpeditionState.Instance?.currentSlayMap != null;
    }

    // Saves, closes the open menu if there is one and returns to the title
    // without asking.
    public static void SaveAndQuitToTitle()
    {
        // Save failures are logged inside SaveForTitle, and a failing Close is logged here, so the
        // return to the main menu still happens.
        SaveForTitle();
        if (Instance != null)
        {
            try { Instance.Close(); }
            catch (System.Exception e) { Debug.LogException(e); }
        }
        RunLauncher.ReturnToMainMenu();
    }

    private static void SaveForTitle()
    {
        // Catches and logs any exception, so callers always carry on to the title.
        try
        {
            // On the slay map the run itself is saved.
            if (IsBetweenNodes())
            {
                RunSaveService.Save();
                ProfileService.SyncRunProgress();
            }
            // And everything else the profile has settled since the last flush.
            ProfileService.FlushIfDirty();
        }
        catch (System.Exception e)
        {
            Debug.LogError("[FieldMenu] Saving on the way to the title failed; going anyway.");
            Debug.LogException(e);
        }
    }

    private void ReturnToTitle()
    {
        // The instance form of SaveAndQuitToTitle: save, close this menu, then go.
        SaveForTitle();

        try { Close(); }
        catch (System.Exception e)
        {
            Debug.LogError("[FieldMenu] Closing on the way to the title failed; going anyway.");
            Debug.LogException(e);
        }
        RunLauncher.ReturnToMainMenu();
    }

    // An equip lesson's route confines and then releases every one of these, so they land
    // back as they were.
    public void RestoreLessonButtons()
    {
        // Iterates over a copy of the keys, because RestoreLessonButton removes each one from the
        // dictionary.
        foreach (Selectable button in lessonGreyedButtons.Keys.ToList())
            RestoreLessonButton(button);
    }

    private void GreyForLesson(Selectable button)
    {
        // A button already greyed is disabled again without touching its saved colour. A button
        // that was already non-interactable is left alone and not recorded, so a restore never
        // turns it on.
        if (lessonGreyedButtons.ContainsKey(button))
        {
            button.interactable = false;
            return;
        }
        if (!button.interactable) return;

        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        lessonGreyedButtons[button] = label != null ? label.color : Color.white;
        if (label != null) label.color = LessonGreyedLabel;
        button.interactable = false;
    }

    private void RestoreLessonButton(Selectable button)
    {
        // Only buttons this menu greyed are restored; the Remove call both checks for the button
        // and takes out its saved colour.
        if (button == null || !lessonGreyedButtons.Remove(button, out Color label)) return;

        button.interactable = true;
        TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null) text.color = label;
    }

    /// <summary>
    /// Rebuilds the cursor's targets for Main. Each main button is greyed if a lesson blocks its
    /// page, trimmed for an inspect copy, given a FieldMenuMainButton and its tooltip target, and
    /// added. Then every row's hover target is appended, and SetHoverTargets replaces the whole
    /// list.
    /// </summary>
    private void InitializeMainMenuButtons()
    {
        if (cursorNavigator == null)
            return;

        Transform buttonsRoot = FindMenuButtonsRoot();
        if (buttonsRoot == null)
            return;

        HoverButton[] persistentButtons = buttonsRoot.GetComponentsInChildren<HoverButton>(true);
        List<MonoBehaviour> hoverTargets = new List<MonoBehaviour>();

        foreach (HoverButton button in persistentButtons)
        {
            if (button == null) continue;

            if (!IsInspectCopy && button != null
                && MainButtonStates.TryGetValue(button.name, out FieldMenuState gatedState)
                && !EquipLesson.AllowsPage(this, gatedState))
            {
                // Refused to the mouse as well as the keyboard, and left out of the
                // cursor's targets while the lesson holds it shut.
                GreyForLesson(button);
                continue;
            }

            // Buttons the lesson now allows get their colour and interactable state back.
            RestoreLessonButton(button);

            // An inspect copy keeps only the buttons of its read-only pages; the
            // others are hidden or switched off.
            if (IsReadOnlyInspect
                && MainButtonStates.TryGetValue(button.name, out FieldMenuState inspectState))
            {
                if (HiddenWhileInspecting.Contains(inspectState))
                {
                    button.gameObject.SetActive(false);
                    continue;
                }
                bool answers = ReadOnlyInspectStates.Contains(inspectState);
                button.interactable = answers;
                if (!answers) continue;
            }

            FieldMenuMainButton target = button.GetComponent<FieldMenuMainButton>();
            if (target == null)
            {
                // Added at runtime if missing, and the button refreshes its hover targets so it
                // picks up the new component.
                target = button.gameObject.AddComponent<FieldMenuMainButton>();
                button.RefreshHoverTargets();
            }

            if (target != null)
            {
                // Unity's own Selectable navigation is switched off, so only the cursor navigator
                // moves between buttons.
                Navigation navigation = button.navigation;
                navigation.mode = Navigation.Mode.None;
                button.navigation = navigation;

                if (target.tooltipTarget == null)
                    target.tooltipTarget = button.GetComponent<FieldMenuTooltipTarget>();

                hoverTargets.Add(target);
            }
        }

        foreach (FieldMenuPartyEntry entry in partyList.GetEntries())
        {
            if (entry == null) continue;

            MonoBehaviour hoverTarget = HoverTargetUtils.GetHoverTarget(entry.gameObject);
            if (hoverTarget != null)
                hoverTargets.Add(hoverTarget);
        }

        cursorNavigator.SetHoverTargets(hoverTargets);
    }

    // Pages an inspect copy may open.
    private static readonly HashSet<FieldMenuState> ReadOnlyInspectStates = new()
    {
        FieldMenuState.Main,
        FieldMenuState.Status,
        FieldMenuState.Equipment,
        FieldMenuState.Passives,
        FieldMenuState.Abilities,
    };

    // Main-menu buttons an inspect copy hides.
    private static readonly HashSet<FieldMenuState> HiddenWhileInspecting = new()
    {
        FieldMenuState.Items,
        FieldMenuState.Jobs,
        FieldMenuState.Config,
        FieldMenuState.Exit,
    };

    // Which main-menu button each state belongs to, by the button's name.
    private static readonly Dictionary<string, FieldMenuState> MainButtonStates =
        new Dictionary<string, FieldMenuState>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Items",   FieldMenuState.Items },
            { "Status",  FieldMenuState.Status },
            { "Equip",   FieldMenuState.Equipment },
            { "Passives", FieldMenuState.Passives },
            { "Actives", FieldMenuState.Abilities },
            { "Jobs",    FieldMenuState.Jobs },
            { "Config",  FieldMenuState.Config },
            { "Exit",    FieldMenuState.Exit },
        };

    /// <summary>
    /// One button's state before a session changed it: the active and interactable flags, anchored
    /// position and label text to restore.
    /// </summary>
    private sealed class MenuButtonSnapshot
    {
        public HoverButton Button;
        public bool WasActive;
        public bool WasInteractable;
        public Vector2 AnchoredPosition;
        public TMP_Text Label;
        public string LabelText;
    }

    // The member page last opened from its own button, so that Config and the
    // victory flow cannot decide where a member's sheet lands.
    private FieldMenuState lastMemberPage = FieldMenuState.Status;
    /// <summary>
    /// Stays -1 until a member page opens, so no frame matches before then.
    /// </summary>
    private int memberPageOpenedFrame = -1;
    // Valid only for the two-press title confirm above. 0 is Unity's
    // frame 0, so use -1 to mean "not armed".
    private int returnToTitleArmedFrame = -1;
    // Greyed doors while a task is open, with each one's own colour put back once it lifts.
    private readonly Dictionary<Selectable, Color> lessonGreyedButtons = new();

    /// <summary>
    /// The label colour for buttons greyed by a lesson.
    /// </summary>
    private static readonly Color LessonGreyedLabel = new Color(0.45f, 0.45f, 0.45f, 1f);
}
