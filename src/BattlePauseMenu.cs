/*
 * Pauses a battle by setting Time.timeScale to zero and flagging BattleController as paused. After
 * the end of the frame it builds a code-made canvas once, captures and blurs the screen as a
 * backdrop, and shows either a pack "pause" screen or the classic button column. Update handles
 * all input: while closed it watches the menu and log keys, and while open it dispatches by page
 * and closes the menu once the fight is no longer pausable. Button presses and pack actions all
 * run through Activate, which allows one activation per frame, and only while the menu is
 * presented and not leaving. Close and OnDestroy undo the sub-pages, pack screens, cursor focus,
 * blur texture and time scale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Pause menu for the fight in progress. It opens from the menu button under the
/// fast-forward button or from the field-menu key.
///
/// The screen behind is captured, blurred and shown as the backdrop while
/// time is frozen.
///
/// A single column of buttons: RESUME, PARTY, MAP, COMBAT LOG, RETRY BATTLE,
/// MAIN MENU and QUIT GAME. The leaving choices ask for confirmation first,
/// with BACK selected.
///
/// PARTY opens the field menu's inspect overlay. MAP and COMBAT LOG are the
/// same views the corner buttons open.
/// </summary>
public class BattlePauseMenu : MonoBehaviour
{
    // Above the board, the Pokémon and the UI, with headroom for later pages
    // (party, options, ...).
    private const int SortingOrder = 1500;

    private const float BlurSize = 6f;

    /// <summary>
    /// Shared by the main and confirm buttons; its height equals ButtonHeight.
    /// </summary>
    private static readonly Vector2 ButtonSize = new Vector2(440f, 60f);
    private static readonly Color DisabledText = new Color(1f, 1f, 1f, 0.3f);

    private const float PanelWidth = 520f;
    private const float PanelPadding = 40f;
    private const float ButtonHeight = 60f;
    /// <summary>
    /// Distance from one button's top to the next: a 60-unit button leaves a 12-unit gap.
    /// </summary>
    private const float ButtonStride = 72f;

    /// <summary>
    /// Main and Confirm are the two panels on this canvas. Party, Map and Log hand the screen to
    /// other views, and Update watches for their return.
    /// </summary>
    private enum Page { Main, Confirm, Party, Map, Log }

    private Canvas canvas;
    private RawImage blurImage;
    private RenderTexture blurTexture;
    private RectTransform mainPanel;
    private RectTransform confirmPanel;
    private TextMeshProUGUI confirmTitle;
    private CodeUIButton confirmButton;
    private CodeUIButton confirmBackButton;
    private CodeUIButton resumeButton;
    private CodeUIButton partyButton;
    private CodeUIButton mapButton;
    private CodeUIButton logButton;
    private CodeUIButton retryButton;
    private Color buttonColor;
    private Color highlightColor;
    /// <summary>
    /// The button the cursor lands on when Main is shown again, so coming back from a sub-page
    /// highlights the button that opened it.
    /// </summary>
    private MonoBehaviour lastMainHover;
    private Page page;
    /// <summary>
    /// Set when the menu was opened straight into the log; closing the log then closes the whole
    /// menu instead of returning to Main.
    /// </summary>
    private bool logOnly;
    private bool isOpen;
    /// <summary>
    /// True only once PresentRoutine has shown something; until then Update and Activate ignore
    /// input.
    /// </summary>
    private bool presented;
    /// <summary>
    /// Set by BeginLeaving and never cleared here; while set, Open, Close and Activate do nothing
    /// and OnDestroy leaves the clock alone.
    /// </summary>
    private bool leaving;
    /// <summary>
    /// Records whether this menu pushed cursor focus, so ReleaseFocus releases it at most once.
    /// </summary>
    private bool focusPushed;
    /// <summary>
    /// What the confirm button runs; cleared every time Main is shown.
    /// </summary>
    private Action pendingConfirm;
    private FieldMenu partySource;

    public static BattlePauseMenu Instance { get; private set; }

    /// <summary>Any battle button ignores a press while this is true.</summary>
    public static bool BlocksBattleInput
    {
        get
        {
            if (TutorialTips.BlocksInput)
            {
                return true;
            }
            if (BattleDialogue.BlocksInput)
            {
                return true;
            }
            // The frame the menu closed also counts, so the press that closed the menu cannot also
            // reach a battle button that same frame.
            return Instance != null
                && (Instance.isOpen || Instance.closedOnFrame == Time.frameCount);
        }
    }

    public static bool IsUp
    {
        get { return Instance != null && Instance.isOpen; }
    }

    public bool IsShowing
    {
        get { return isOpen && presented && !leaving; }
    }

    public string PageName
    {
        get { return page.ToString(); }
    }

    public BattleLogPage LogPage
    {
        get { return logPage; }
    }

    /// <summary>
    /// Does nothing when a presenter override is set, or when the current instance already belongs
    /// to the battle screen; otherwise a new object is adopted by the battle screen and Awake makes
    /// it the Instance.
    /// </summary>
    public static void Install()
    {
        if (BattleController.PresenterOverride != null)
        {
            return;
        }
        if (Instance != null && ScreenHost.Of(Instance.gameObject) == GameScreen.Battle)
        {
            return;
        }

        GameObject menuObject = new GameObject("BattlePauseMenu");
        ScreenHost.Adopt(menuObject, GameScreen.Battle);
        menuObject.AddComponent<BattlePauseMenu>();
    }

    private void Awake()
    {
        // The newest menu becomes Instance; OnDestroy clears it only if it still points here.
        Instance = this;
    }

    private void Start()
    {
        // Corner buttons sit under the fast-forward button. If the menu button cannot be created,
        // the log and auto-battle buttons are skipped as well, and the keys polled in Update stay
        // the only way in.
        FastForwardButton fastForward = FindFirstObjectByType<FastForwardButton>(FindObjectsInactive.Include);
        RectTransform anchor = fastForward != null ? (RectTransform)fastForward.transform : null;
        if (BattleCornerButton.Create<BattleMenuButton>(anchor) == null)
        {
            Debug.LogWarning("[BattlePauseMenu] No fast-forward button to sit under; the menu is keyboard/controller only.");
            return;
        }
        BattleCornerButton.Create<BattleLogButton>(anchor);
        if (AutoBattle.AvailableThisRun)
        {
            BattleCornerButton.Create<AutoBattleButton>(anchor);
        }
    }

    private void OnDestroy()
    {
        // A leaving action leaves the clock as it stands; any other destruction while open gives
        // time back.
        if (isOpen && !leaving)
        {
            RestoreTime();
        }
        // Sub-pages and pack screens are closed whatever the page, then focus and the blur texture
        // are released.
        mapPeek.Close();
        logPage.Close();
        ClosePackScreens();
        ReleaseFocus();
        ReleaseBlur();
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void Open()
    {
        Open(false);
    }

    /// <summary>
    /// Opens the log page directly. If the menu is already up on its main
    /// page, it switches to the log instead.
    /// </summary>
    public void OpenLog()
    {
        // While open, the call only switches from a presented Main page; on Confirm, on a sub-page
        // or before presentation it is ignored.
        if (isOpen)
        {
            if (presented && !leaving && page == Page.Main)
            {
                Activate(ShowLog, logButton);
            }
            return;
        }
        Open(true);
    }

    private void Open(bool logOnly)
    {
        if (isOpen || leaving || !CanOpen())
        {
            return;
        }

        // CanOpen already returned false when BattleController.Instance is null, so the controller
        // is used below without a check.
        this.logOnly = logOnly;
        isOpen = true;
        presented = false;
        // A running scale is kept for RestoreTime (fast-forward at 2 resumes at 2); a scale
        // already at 0 is stored as 1 so resuming cannot leave the clock stopped.
        resumeTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
        Time.timeScale = 0f;
        BattleController.Instance.IsPaused = true;
        // isOpen is now true but presented stays false until PresentRoutine finishes, at least one
        // frame later.
        StartCoroutine(PresentRoutine());
    }

    /// <summary>
    /// Closes the menu and whatever page is open, then gives time back.
    /// </summary>
    public void Close()
    {
        if (!isOpen || leaving)
        {
            return;
        }

        // Closing before the menu was shown makes no sound.
        if (presented)
        {
            UiSounds.Close();
        }

        // Only the active sub-page is closed here; pack screens are closed below in every case.
        if (page == Page.Map)
        {
            mapPeek.Close();
        }
        else if (page == Page.Log)
        {
            logPage.Close();
        }
        else if (page == Page.Party)
        {
            FieldMenuInspectOverlay.Instance?.Close();
        }
        ClosePackScreens();

        // Stops a PresentRoutine still waiting for the end of the frame, so it cannot show the
        // menu after it was closed.
        StopAllCoroutines();
        isOpen = false;
        presented = false;
        // Lets BlocksBattleInput keep blocking for the rest of this frame.
        closedOnFrame = Time.frameCount;
        if (canvas != null)
        {
            canvas.gameObject.SetActive(false);
        }
        ReleaseBlur();
        ReleaseFocus();
        RestoreTime();
    }

    /// <summary>
    /// The menu does not open while the fight cannot be paused, while a
    /// tutorial tip holds input, or while the inspect overlay is up or still
    /// moving.
    /// </summary>
    private static bool CanOpen()
    {
        if (!IsPausable() || TutorialTips.BlocksInput)
        {
            return false;
        }
        FieldMenuInspectOverlay inspect = FieldMenuInspectOverlay.Instance;
        // Opening is refused both while the overlay is open and while it is still busy.
        return (inspect == null || !inspect.IsOpen) && !(inspect != null && inspect.IsBusy);
    }

    /// <summary>
    /// The fight is pausable while it is in progress, or while the field
    /// menu's victory flow or the victory screen is up.
    /// </summary>
    private static bool IsPausable()
    {
        BattleController battle = BattleController.Instance;
        if (battle == null)
        {
            return false;
        }
        FieldMenu fieldMenu = battle.fieldMenu;
        // Any one of the three conditions is enough; a missing field menu simply fails the middle
        // test.
        if (battle.battleInProgress
            || (fieldMenu != null && fieldMenu.isActiveAndEnabled && fieldMenu.IsVictoryFlowActive)
            || UiGame.VictoryScreenUp)
        {
            return true;
        }
        return false;
    }

    private void RestoreTime()
    {
        BattleController battle = BattleController.Instance;
        if (battle != null)
        {
            battle.IsPaused = false;
        }
        // Only put the clock back if nothing else (win/lose) owns it now.
        if (Mathf.Approximately(Time.timeScale, 0f) && DefeatSnapshot.Latest == null)
        {
            // If something else changed the scale away from 0 after opening, that value is kept.
            Time.timeScale = resumeTimeScale;
        }
    }

    /// <summary>
    /// Waits for the end of the frame so the capture sees a finished frame.
    /// It then builds the menu, captures the blur and shows the menu.
    /// </summary>
    private IEnumerator PresentRoutine()
    {
        yield return new WaitForEndOfFrame();

        // Chosen on every opening, so a pack can take over or give back the pause screen between
        // pauses.
        usePack = UiGame.PackReplaces("pause");
        // An exception is logged rather than thrown, and the check below then closes the menu.
        try
        {
            EnsureBuilt();
            CaptureBlur();
            RefreshForThisFight();
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("[BattlePauseMenu] Could not build the menu: {0}", ex));
        }

        // RESUME, MAIN MENU and QUIT GAME are never marked unavailable, so an empty list means the
        // build or refresh did not complete.
        if (canvas == null || mainTargets.Count == 0)
        {
            // Nothing clickable exists yet; taking input for an unclickable
            // screen would leave the battle frozen with no way back.
            Close();
            yield break;
        }

        canvas.gameObject.SetActive(true);

        // The press that opened us must not also press a button.
        UnityEngine.EventSystems.EventSystem eventSystem = UnityEngine.EventSystems.EventSystem.current;
        if (eventSystem != null)
        {
            eventSystem.SetSelectedGameObject(null);
        }

        // On the pack path both classic panels stay hidden and no cursor focus is pushed. If the
        // pack main screen fails to open outside log-only mode, usePack is cleared and the classic
        // menu is shown instead.
        if (usePack)
        {
            mainPanel.gameObject.SetActive(false);
            confirmPanel.gameObject.SetActive(false);
            page = Page.Main;
            pendingConfirm = null;
            // In log-only mode the pack main screen is not opened; ShowLog chooses between the
            // pack log and the classic log itself.
            if (!logOnly)
            {
                OpenPackMain();
            }
            if (logOnly || packMain != null)
            {
                presented = true;
                UiSounds.Open();
                if (logOnly)
                {
                    ShowLog();
                }
                yield break;
            }
            usePack = false;
        }

        PresentClassic();
    }

    /// <summary>
    /// Pushes cursor focus to this menu and starts on RESUME at each opening; in log-only mode Main
    /// is set up first, then the log replaces it.
    /// </summary>
    private void PresentClassic()
    {
        FieldCursorNavigator.Instance.PushFocus(this);
        focusPushed = true;
        lastMainHover = resumeButton;

        ShowMain();

        presented = true;
        UiSounds.Open();
        if (logOnly)
        {
            ShowLog();
        }
    }

    private void ReleaseFocus()
    {
        if (!focusPushed)
        {
            return;
        }
        focusPushed = false;
        if (FieldCursorNavigator.HasInstance)
        {
            FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
        }
    }

    private void Update()
    {
        // Closed: the field-menu key opens the menu, the log key opens the log.
        if (!isOpen)
        {
            if (MenuKeyPressed(true))
            {
                Open();
            }
            else if (LogKeyPressed())
            {
                OpenLog();
            }
            return;
        }

        // Still assembling its first frame: nothing here takes input yet.
        if (!presented || leaving)
        {
            return;
        }

        // The fight can no longer be paused behind the menu: close it.
        if (!IsPausable())
        {
            Close();
            return;
        }

        // Update keeps running while the canvas is hidden, because this component sits on the
        // parent object rather than on the canvas.
        switch (page)
        {
            // The inspect overlay owns input while it is open or still
            // animating. Once it is gone, come back to the main page.
            case Page.Party:
                FieldMenuInspectOverlay inspect = FieldMenuInspectOverlay.Instance;
                if (inspect != null && (inspect.IsOpen || inspect.IsBusy))
                {
                    return;
                }
                ReturnFromSubPage(partyButton);
                break;
            case Page.Map:
                // The map page needs a tick every frame it is open.
                mapPeek.Tick();
                if (MenuKeyPressed(false) || CancelPressed())
                {
                    UiSounds.Cancel();
                    CloseMap();
                }
                break;
            case Page.Log:
                // The classic log ticks here and also closes on Cancel; a pack log handles Cancel
                // itself, so only the menu and log keys close it here.
                if (packLog == null)
                {
                    logPage.Tick();
                }
                if (MenuKeyPressed(false) || ((packLog == null && CancelPressed()) || LogKeyPressed()))
                {
                    // In log-only mode no cancel sound plays, because CloseLog then calls Close,
                    // which plays the close sound.
                    if (!logOnly)
                    {
                        UiSounds.Cancel();
                    }
                    CloseLog();
                }
                break;
            default:
                // Skips the frame a sub-page returned, so the key that closed the sub-page does
                // not also close the menu or go back.
                if (swallowInputFrame == Time.frameCount)
                {
                    break;
                }
                if (MenuKeyPressed(false))
                {
                    Close();
                }
                else if (page == Page.Main && LogKeyPressed())
                {
                    Activate(ShowLog, logButton);
                }
                else if (!usePack && CancelPressed())
                {
                    if (page == Page.Confirm)
                    {
                        UiSounds.Cancel();
                        ShowMain();
                    }
                    else
                    {
                        Close();
                    }
                }
                break;
        }
    }

    /// <summary>
    /// yieldToMultiTarget is passed as true only for opening; once open, every field-menu key
    /// closes or leaves the current page.
    /// </summary>
    private static bool MenuKeyPressed(bool yieldToMultiTarget)
    {
        KeyBindingManager bindings = KeyBindingManager.Instance;
        if (bindings == null)
        {
            return false;
        }

        // While the multi-target toggle is available, keys it shares with the
        // field-menu action toggle multi-target instead. Opening therefore
        // ignores those keys.
        if (yieldToMultiTarget && BattleInputHandler.MultiTargetToggleAvailable)
        {
            return bindings.IsPressedIgnoringKeysOf(
                KeyBindingManager.GameAction.FieldMenu,
                KeyBindingManager.GameAction.ToggleMultiTarget);
        }
        return bindings.IsPressed(KeyBindingManager.GameAction.FieldMenu);
    }

    private static bool LogKeyPressed()
    {
        KeyBindingManager bindings = KeyBindingManager.Instance;
        return bindings != null
            && bindings.IsPressed(KeyBindingManager.GameAction.OpenCombatLog);
    }

    /// <summary>
    /// Back is the right mouse button or the Cancel binding.
    /// </summary>
    private static bool CancelPressed()
    {
        KeyBindingManager bindings = KeyBindingManager.Instance;
        // Mouse button 1 is the right button.
        return CursorModeService.GetMouseButtonDown(1)
            || (bindings != null && bindings.IsPressed(KeyBindingManager.GameAction.Cancel));
    }

    /// <summary>
    /// Allows one activation per frame, so a click and a key, or a button callback and Update in
    /// the same frame, run only the first. A null action, as from an empty pendingConfirm, still
    /// uses up the frame.
    /// </summary>
    private void Activate(Action action, MonoBehaviour source)
    {
        if (!presented || leaving || lastActivationFrame == Time.frameCount)
        {
            return;
        }
        lastActivationFrame = Time.frameCount;
        if (page == Page.Main && source != null)
        {
            lastMainHover = source;
        }
        if (action != null)
        {
            action();
        }
    }

    private void ShowMain()
    {
        page = Page.Main;
        pendingConfirm = null;
        // The pack path reopens the pack main screen if it is gone, or unhides it after a sub-page
        // hid it.
        if (usePack)
        {
            mainPanel.gameObject.SetActive(false);
            confirmPanel.gameObject.SetActive(false);
            if (packMain == null)
            {
                OpenPackMain();
            }
            else
            {
                packMain.SetHidden(false);
            }
            return;
        }
        mainPanel.gameObject.SetActive(true);
        confirmPanel.gameObject.SetActive(false);
        UiWobble.Pop(mainPanel);

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        navigator.SetHoverTargets(mainTargets);
        // Falls back to the first available button when the remembered one is greyed this fight;
        // RESUME comes first and is always available.
        MonoBehaviour target = lastMainHover != null && mainTargets.Contains(lastMainHover)
            ? lastMainHover
            : mainTargets[0];
        navigator.ForceHover(target);
    }

    private void ShowConfirm(string title, string confirmLabel, Action onConfirm)
    {
        page = Page.Confirm;
        pendingConfirm = onConfirm;
        confirmTitle.text = title;
        confirmButton.Label.text = confirmLabel;
        mainPanel.gameObject.SetActive(false);
        confirmPanel.gameObject.SetActive(true);
        UiWobble.Pop(confirmPanel);

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        // Only the two confirm buttons can be hovered while the question is up.
        navigator.SetHoverTargets(new MonoBehaviour[] { confirmButton, confirmBackButton });
        // Backing out is the first move on a confirm, not quitting the fight.
        navigator.ForceHover(confirmBackButton);
    }

    private void ReturnFromSubPage(MonoBehaviour hover)
    {
        // Marks this frame so the default branch of Update ignores it, and re-enables the canvas
        // that OpenParty hid.
        swallowInputFrame = Time.frameCount;
        lastMainHover = hover;
        canvas.gameObject.SetActive(true);
        ShowMain();
    }

    private void OpenParty()
    {
        // The PARTY button is disabled when partySource is null, so this guard covers a call from
        // another path.
        if (partySource == null)
        {
            return;
        }
        page = Page.Party;
        // The whole canvas, backdrop included, is hidden while the inspect overlay shows; Update
        // polls the overlay and comes back once it is closed and idle.
        canvas.gameObject.SetActive(false);
        packMain?.SetHidden(true);
        FieldMenuInspectOverlay.Show(partySource);
    }

    private void OpenMap()
    {
        mainPanel.gameObject.SetActive(false);
        packMain?.SetHidden(true);
        // The map's own close control runs through Activate, so it obeys the one-per-frame rule.
        // If the map cannot open, Main is shown again and the page stays Main.
        if (!mapPeek.Open(canvas.transform, buttonColor, highlightColor, delegate { Activate(CloseMap, null); }))
        {
            ShowMain();
            return;
        }
        page = Page.Map;
    }

    private void CloseMap()
    {
        mapPeek.Close();
        ReturnFromSubPage(mapButton);
    }

    // The pack's combat log screen when it replaces the log, otherwise the classic page.
    private void ShowLog()
    {
        mainPanel.gameObject.SetActive(false);
        packMain?.SetHidden(true);
        if (UiGame.PackReplaces("combatlog"))
        {
            // Sorted at 1520, above the pack main screen at 1510 and the classic canvas at 1500.
            packLog = UiHost.Current.OpenScreen("combatlog", transform, PackSortingOrder + 10);
            if (packLog != null)
            {
                page = Page.Log;
                return;
            }
        }
        // If the classic log cannot open, a log-only menu closes entirely; otherwise Main comes
        // back.
        if (!logPage.Open(canvas.transform, buttonColor, highlightColor, delegate { Activate(CloseLog, null); }))
        {
            if (logOnly)
            {
                Close();
            }
            else
            {
                ShowMain();
            }
            return;
        }
        page = Page.Log;
    }

    private void CloseLog()
    {
        if (packLog != null)
        {
            // The field is cleared before the screen is closed, matching the order in
            // ClosePackScreens.
            UiScreen screen = packLog;
            packLog = null;
            screen.Close();
        }
        // The classic log is closed even when the pack log was the one in use.
        logPage.Close();
        if (logOnly)
        {
            Close();
        }
        else
        {
            ReturnFromSubPage(logButton);
        }
    }

    private void ConfirmRetry()
    {
        // Retry checks the same condition again, because it runs later, when the confirm button is
        // pressed.
        if (!RunLauncher.CanRetryBattle)
        {
            return;
        }
        ShowConfirm("Restart this battle?", "RETRY", Retry);
    }

    private void ConfirmMainMenu()
    {
        ShowConfirm("Quit to the title screen?", "MAIN MENU", GoToMainMenu);
    }

    private void ConfirmQuit()
    {
        ShowConfirm("Quit the game?", "QUIT", QuitGame);
    }

    private void Retry()
    {
        if (!RunLauncher.CanRetryBattle)
        {
            return;
        }
        BeginLeaving();
        RunLauncher.RetryBattle();
    }

    private void GoToMainMenu()
    {
        BeginLeaving();
        // A failed profile flush is logged and does not stop the return to the title screen.
        try
        {
            ProfileService.FlushIfDirty();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        RunLauncher.ReturnToMainMenu();
    }

    private void QuitGame()
    {
        BeginLeaving();
        ProfileService.FlushIfDirty();
        Application.Quit();
    }

    /// <summary>
    /// isOpen stays true and time is not restored; after this, Open, Close and Activate all ignore
    /// calls.
    /// </summary>
    private void BeginLeaving()
    {
        leaving = true;
        if (canvas != null)
        {
            // The next screen loads; this one must not survive to flash over it.
            canvas.gameObject.SetActive(false);
        }
        ClosePackScreens();
        ReleaseFocus();
    }

    private void OpenPackMain()
    {
        // With no UiHost, packMain stays null, and PresentRoutine takes that as the pack screen
        // failing to open.
        if (packMain != null || UiHost.Current == null)
        {
            return;
        }
        packMain = UiHost.Current.OpenScreen("pause", transform, PackSortingOrder);
    }

    private void ClosePackScreens()
    {
        // Both fields are cleared before either screen is closed.
        UiScreen log = packLog;
        UiScreen main = packMain;
        packLog = null;
        packMain = null;
        if (log != null)
        {
            log.Close();
        }
        if (main != null)
        {
            main.Close();
        }
    }

    /// <summary>
    /// Pack contract: whether an action is available in this fight.
    /// </summary>
    public bool PackAvailable(string id)
    {
        // RESUME, COMBAT LOG, MAIN MENU and QUIT are always available; PARTY, MAP and RETRY follow
        // the greyed state set for this fight, and unknown ids are false.
        switch (id)
        {
            case "resume":
            case "log":
            case "mainmenu":
            case "quit":
                return true;
            case "party":
                return IsAvailable(partyButton);
            case "map":
                return IsAvailable(mapButton);
            case "retry":
                return IsAvailable(retryButton);
            default:
                return false;
        }
    }

    /// <summary>
    /// Pack contract: runs an action through the same guarded Activate path
    /// the classic buttons use.
    /// </summary>
    public bool PackDo(string id)
    {
        if (!isOpen || !presented || leaving)
        {
            return false;
        }
        if (!PackAvailable(id))
        {
            UiSounds.Error();
            return false;
        }
        // Unlike the classic buttons, retry, mainmenu and quit run at once here, with no confirm
        // page. The result is true even when Activate ignores a second action in the same frame.
        switch (id)
        {
            case "resume": Activate(Close, resumeButton); break;
            case "party": Activate(OpenParty, partyButton); break;
            case "map": Activate(OpenMap, mapButton); break;
            case "log": Activate(ShowLog, logButton); break;
            case "retry": Activate(Retry, retryButton); break;
            case "mainmenu": Activate(GoToMainMenu, null); break;
            case "quit": Activate(QuitGame, null); break;
            default: return false;
        }
        return true;
    }

    /// <summary>
    /// Pack contract: closes the log page when it is open.
    /// </summary>
    public void PackCloseLog()
    {
        if (page != Page.Log)
        {
            return;
        }
        if (!logOnly)
        {
            UiSounds.Cancel();
        }
        // Goes through Activate so it cannot run twice in one frame or while leaving.
        Activate(CloseLog, null);
    }

    /// <summary>
    /// The open pack screen: the log when it is up, otherwise the main one.
    /// </summary>
    public UiScreen PackScreen
    {
        // The log takes precedence because it sorts above the main pack screen.
        get { return packLog != null ? packLog : packMain; }
    }

    /// <summary>
    /// PARTY is available only when a field menu on this battle screen can
    /// open its inspect overlay. MAP and RETRY are available only when they
    /// can do something; unavailable buttons show greyed.
    /// </summary>
    private void RefreshForThisFight()
    {
        // Runs on every opening, because the field menu, the map and retry can differ from fight
        // to fight.
        partySource = FindPartySource();
        SetAvailable(partyButton, partySource != null);
        SetAvailable(mapButton, BattleMapPeek.IsAvailable);
        SetAvailable(retryButton, RunLauncher.CanRetryBattle);

        // The hover list is rebuilt in button order without the greyed buttons, so the cursor
        // never stops on one.
        mainTargets.Clear();
        foreach (CodeUIButton button in mainButtons)
        {
            if (button != null && IsAvailable(button))
            {
                mainTargets.Add(button);
            }
        }
    }

    private FieldMenu FindPartySource()
    {
        // The search includes inactive objects and is unsorted, so if several field menus match,
        // which one is chosen is not fixed.
        FieldMenu[] menus = FindObjectsByType<FieldMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (FieldMenu menu in menus)
        {
            // Inspect copies are skipped, and the menu needs an inspect prefab and must be on the
            // same screen as this menu.
            if (menu != null && !menu.IsInspectCopy && menu.InspectMenuPrefab != null
                && ScreenHost.SameScreen(menu.gameObject, this.gameObject))
            {
                return menu;
            }
        }
        return null;
    }

    private void EnsureBuilt()
    {
        // Built once per component; later openings reuse the canvas and only refresh availability.
        if (canvas != null)
        {
            return;
        }

        CodeUIBuilder.EnsureEventSystem();

        // Pick treats a missing colour or one with alpha near 0 as unset; the alpha is then forced
        // to 0.96 for buttons, 1 for highlight and 0.88 for panels.
        ColorSettings colors = MasterSettings.Instance?.colorSettings;
        // Menu colours come from the colour settings, with fallbacks when unset.
        buttonColor = WithAlpha(Pick(colors?.topMenuColor, new Color(0.25f, 0.25f, 0.25f, 1f)), 0.96f);
        highlightColor = WithAlpha(Pick(colors?.pendingSelectionColor, new Color(1f, 0.82f, 0.2f, 1f)), 1f);
        Color panelColor = WithAlpha(Pick(colors?.bottomMenuColor, new Color(0f, 0f, 0f, 1f)), 0.88f);

        canvas = CodeUIBuilder.CreateCanvas(transform, "BattlePauseCanvas", SortingOrder);
        canvas.gameObject.SetActive(false);

        GameObject blurObject = new GameObject("Blur", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        blurObject.transform.SetParent(canvas.transform, false);
        blurImage = blurObject.GetComponent<RawImage>();
        CodeUIBuilder.Stretch(blurImage.rectTransform);
        blurImage.raycastTarget = false;
        // On platforms whose UV origin is at the top, the rect runs from v=1 down to v=0, which
        // flips the captured image upright.
        if (SystemInfo.graphicsUVStartsAtTop)
        {
            blurImage.uvRect = new Rect(0f, 1f, 1f, -1f);
        }

        // Darkens the live screen so the panel stands on its own, and eats
        // clicks aimed "through" the menu at the board.
        Image scrim = CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", new Color(0f, 0f, 0f, 0.35f), true, true);
        CodeUIBuilder.AddHoverBlocker(scrim);

        BuildMainPanel(panelColor);
        BuildConfirmPanel(panelColor);
    }

    private void BuildMainPanel(Color panelColor)
    {
        // Seven buttons start at -114 and end at -114 - 6×72 = -546, with bottoms at -606. A
        // height of 6×72 + 60 + 154 = 646 leaves 40 units below them.
        float panelHeight = (6f * ButtonStride) + ButtonHeight + 154f;
        Image panel = CodeUIBuilder.CreatePanel(canvas.transform, "MainPanel", panelColor, false, true); NesWindow.Restyle(panel);
        mainPanel = panel.rectTransform;
        CodeUIBuilder.Place(mainPanel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(PanelWidth, panelHeight));

        TextMeshProUGUI title = CodeUIBuilder.CreateText(mainPanel, "Title", "PAUSED", 52f, Color.white,
            TextAlignmentOptions.Center);
        CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
          new Vector2(0f, -30f), new Vector2(PanelWidth, ButtonHeight));

        float y = -114f;
        resumeButton = AddMainButton("ResumeButton", "RESUME", Close, ref y);
        partyButton = AddMainButton("PartyButton", "PARTY", OpenParty, ref y);
        mapButton = AddMainButton("MapButton", "MAP", OpenMap, ref y);
        logButton = AddMainButton("CombatLogButton", "COMBAT LOG", ShowLog, ref y);
        retryButton = AddMainButton("RetryButton", "RETRY BATTLE", ConfirmRetry, ref y);
        AddMainButton("MainMenuButton", "MAIN MENU", ConfirmMainMenu, ref y);
        AddMainButton("QuitButton", "QUIT GAME", ConfirmQuit, ref y);
    }

    private CodeUIButton AddMainButton(string name, string label, Action action, ref float y)
    {
        // Declared before creation so the lambda captures the variable and passes the finished
        // button to Activate when clicked.
        CodeUIButton button = null;
        button = CodeUIBuilder.CreateButton(mainPanel, name, label, ButtonSize, 28f,
            buttonColor, highlightColor, Color.white, () => Activate(action, button));
        CodeUIBuilder.Place(button.transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
          new Vector2(0f, y), ButtonSize);
        // Each call moves y down one stride: -114, -186, -258, and so on.
        y -= ButtonStride;

        mainButtons.Add(button);
        return button;
    }

    private void BuildConfirmPanel(Color panelColor)
    {
        // Buttons at -102 and -174 end at -234; the height of 2×72 + 30 + 60 + 40 = 274 leaves 40
        // units below them.
        float panelHeight = ((2f) * ButtonStride) + 30f + ButtonHeight + 40f;
        Image panel = CodeUIBuilder.CreatePanel(canvas.transform, "ConfirmPanel", panelColor, false, true); NesWindow.Restyle(panel);
        confirmPanel = panel.rectTransform;
        CodeUIBuilder.Place(confirmPanel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(PanelWidth, panelHeight));

        float titleHeight = 44f;
        confirmTitle = CodeUIBuilder.CreateText(confirmPanel, "Title", string.Empty, 34f, Color.white,
            TextAlignmentOptions.Center);
        CodeUIBuilder.Place(confirmTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
          new Vector2(0f, -34f), new Vector2(PanelWidth - PanelPadding * 2f, titleHeight));

        float y = -102f;
        confirmButton = CodeUIBuilder.CreateButton(confirmPanel, "ConfirmButton", string.Empty, ButtonSize, 28f,
            buttonColor, highlightColor, Color.white, () => Activate(pendingConfirm, null));
        CodeUIBuilder.Place(confirmButton.transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
          new Vector2(0f, y), ButtonSize);
        y -= ButtonStride;

        confirmBackButton = CodeUIBuilder.CreateButton(confirmPanel, "BackButton", "BACK", ButtonSize, 28f,
            buttonColor, highlightColor, Color.white, () => Activate(ShowMain, null));
        CodeUIBuilder.Place(confirmBackButton.transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
          new Vector2(0f, y), ButtonSize);

        confirmPanel.gameObject.SetActive(false);
    }

    private bool IsAvailable(CodeUIButton button)
    {
        return !unavailable.Contains(button);
    }

    private void SetAvailable(CodeUIButton button, bool available)
    {
        if (button == null)
        {
            return;
        }

        if (available)
        {
            unavailable.Remove(button);
        }
        else
        {
            unavailable.Add(button);
        }

        Image image = button.GetComponent<Image>();
        // A greyed fill is 40% of the button alpha (0.96 × 0.4 = 0.384), and its highlight equals
        // its fill, so hovering shows no change; the button component is also disabled.
        Color fill = available ? buttonColor : WithAlpha(buttonColor, buttonColor.a * 0.4f);
        button.Configure(image, button.Label, fill, available ? highlightColor : fill);
        button.Label.color = available ? Color.white : DisabledText;
        button.enabled = available;
    }

    private void CaptureBlur()
    {
        // The texture from the previous opening is released before a new capture.
        ReleaseBlur();

        // With a pack pause screen, the capture is also kept as the pause snapshot.
        blurTexture = ScreenSnapshotBlur.CaptureCurrentScreen("Battle Pause Blur Capture");
        // The pause snapshot is handed over before the blur is baked.
        if (usePack && blurTexture != null)
        {
            UiGame.KeepPauseSnapshot(blurTexture);
        }
        // Bake the blur into the texture once.
        if (blurTexture != null)
        {
            blurTexture = ScreenSnapshotBlur.BakeBlur(blurTexture, BlurSize);
        }

        blurImage.texture = blurTexture;
        // If the capture fails, the blur image is hidden and only the scrim darkens the live
        // screen.
        blurImage.enabled = blurTexture != null;
    }

    private void ReleaseBlur()
    {
        if (blurImage != null)
        {
            // The image lets go of the texture before it is released.
            blurImage.texture = null;
        }
        ScreenSnapshotBlur.ReleaseRenderTexture(ref blurTexture);
    }

    private static Color Pick(Color? value, Color fallback)
    {
        return value.HasValue && value.Value.a > 0.001f ? value.Value : fallback;
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    private readonly List<MonoBehaviour> mainTargets = new List<MonoBehaviour>();
    private readonly List<CodeUIButton> mainButtons = new List<CodeUIButton>();
    private readonly BattleMapPeek mapPeek = new BattleMapPeek();
    private readonly BattleLogPage logPage = new BattleLogPage();
    /// <summary>
    /// Starting at -1 means no frame, including frame 0, matches before the first close, return or
    /// activation.
    /// </summary>
    private int closedOnFrame = -1;
    private int swallowInputFrame = -1;
    private int lastActivationFrame = -1;
    private float resumeTimeScale = 1f;
    /// <summary>
    /// Buttons greyed for the current fight; IsAvailable is true for any button not in this set.
    /// </summary>
    private readonly HashSet<CodeUIButton> unavailable = new HashSet<CodeUIButton>();
    /// <summary>
    /// Above the classic canvas at 1500; the pack log sorts 10 higher again.
    /// </summary>
    private const int PackSortingOrder = 1510;
    private bool usePack;
    private UiScreen packMain;
    private UiScreen packLog;
}
