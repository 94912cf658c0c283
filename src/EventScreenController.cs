using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using MoonSharp.Interpreter;

/// <summary>
/// Runs random in-dungeon events: a title, flavor text, and a handful of
/// option buttons, all animated in from below the screen.
/// </summary>
public class EventScreenController : MonoBehaviour, IEventHost
{
    public static EventScreenController Instance { get; private set; }

    /// <summary>
    /// True while the screen waits for a choice — map-side input holds off
    /// then, so a choice never moves the party.
    /// </summary>
    public bool IsTakingInput => state == State.ShowingOptions
        || state == State.ShowingContinue;

    /// <summary>
    /// Pack interface (Lua-reachable): click option a — the same as pressing
    /// its confirm key.
    /// </summary>
    public void PackChoose(int index)
    {
        // A pack choice is refused while the map peek covers the screen or no choice is waiting.
        if (!IsTakingInput || mapPeek.IsOpen)
        {
            return;
        }
        UiSounds.Confirm();
        OnOptionChosen(index);
    }

    /// <summary>
    /// True whenever any event is on screen (either state of the two-phase
    /// event flow); callers use this to avoid stacking events on top of
    /// one another.
    /// </summary>
    public bool IsShowing => state != State.Hidden;

    /// <summary>
    /// ID of the event currently showing, or null when the screen is idle —
    /// lets callers distinguish entry events from exit events once both
    /// phases run through the same screen.
    /// </summary>
    public string CurrentEventId => IsShowing ? header?.Id : null;

    /// <summary>Whether the options are laid out as a list beside their detail.</summary>
    public bool IsListLayout => listLayout;

    /// <summary>The detail card describing the focused option.</summary>
    public EventDetailCard DetailCard => detailCard;

    /// <summary>Index of the option holding the cursor.</summary>
    public int SelectedIndex => currentIndex;

    /// <summary>Whether the map peek is up.</summary>
    public bool IsMapOpen => mapPeek.IsOpen;

    /// <summary>Pack state — title, text — for UI extensions.</summary>
    public string PackTitle { get; private set; } = "";
    public string PackText { get; private set; } = "";
    /// <summary>Subject image for the Event pack.</summary>
    public string PackArt { get; private set; } = "";

    /// <summary>Pack state — loose option entries for menu-adjacent Event controls.</summary>
    public List<ChoiceEntryData> PackEntries { get; private set; } = new List<ChoiceEntryData>();

    private void PackChanged()
    {
        UiHost.FireAll("EVENT_CHANGED");
    }

    /// <summary>
    /// The shared Event pack, while a scripted event is on screen — the
    /// carousel's sheet page; null when showing nothing.
    /// </summary>
    private UiScreen packScreen;

    /// <summary>
    /// Seconds the option panel takes to slide in from the bottom of the
    /// screen (and back out).
    /// </summary>
    private const float SlideDuration = 0.5f;

    [SerializeField] private RectTransform slideLayer;
    [SerializeField] private CanvasGroup slideCanvasGroup;
    [SerializeField] private TextMeshProUGUI flavorText;
    [SerializeField] private Image artworkImage;
    [SerializeField] private RectTransform optionsContainer;
    [SerializeField] private EventOptionEntry optionEntryPrefab;

    private EventHeader header;
    private EventSession session;
    private EventLua context;
    private Action onClosedCallback;

    // A close-menu fight an event queued for its onClosed callback to start.
    private string queuedFight;

    private enum State
    {
        Hidden,
        SlidingIn,
        ShowingOptions,
        RunningConsequence,
        ShowingContinue,
        SlidingOut,
    }

    private State state = State.Hidden;
    private List<EventSession.Option> currentOptions = new List<EventSession.Option>();
    private List<ChoiceEntryData> currentEntries;
    private readonly List<EventOptionEntry> spawnedEntries = new List<EventOptionEntry>();
    private int currentIndex;
    private int openingIndex;

    /// <summary>
    /// Fires with the chosen index when a detailed prompt is accepted,
    /// regardless of which entry holds the cursor.
    /// </summary>
    private Action<int> pendingChoiceCallback;
    private bool navigationConsumed;
    private Vector2? lastNavigationDirection;
    private float nextNavigationRepeatTime;
    // One press must mean one choice: once Confirm fires, it is eaten until
    // the key is released.
    private bool confirmConsumed;

    private RectTransform optionsViewport;
    private EventDetailCard detailCard;
    // The Nes window the options sit in — laid out by its frame follower.
    private RectTransform optionsFrame;
    private RectTransform scrollUpIndicator;
    private RectTransform scrollDownIndicator;
    private Vector2 viewportHomeMin;
    private Vector2 viewportHomeMax;
    private bool listLayout;
    private float rowStep = 74f;
    private float scrollOffset;

    private TextMeshProUGUI titleText;
    private Image emblemImage;
    private EventMapButton mapButton;
    // The map peek — the room's battle map, read-only, over the event flow.
    private readonly BattleMapPeek mapPeek = new BattleMapPeek();

    // ----- Setup -----

    /// <summary>
    /// The one event screen, loaded from its prefab and instantiated on
    /// demand.
    /// </summary>
    public static EventScreenController EnsureInstance()
    {
        if (Instance != null)
        {
            return Instance;
        }

        var prefab = Resources.Load<EventScreenController>("Prefabs/EventScreen");
        if (prefab == null)
        {
            Debug.LogError("[EventScreenController] Missing Resources/Prefabs/EventScreen prefab.");
            return null;
        }

        // Instantiate runs Awake at once, which registers the instance and leaves it inactive
        // until an event is shown.
        Instance = Instantiate(prefab);  // binds via Awake
        return Instance;
    }

    /// <summary>
    /// Shows an event by id — spawn if needed, then animate it in.
    /// <paramref name="onClosed"/> runs once the event has closed.
    /// </summary>
    public static void Show(string eventId, Action onClosed = null)
    {
        var controller = EnsureInstance();
        controller?.ShowEvent(eventId, onClosed);
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // A second copy removes itself rather than fighting over the one
            // instance.
            Destroy(gameObject);
            return;
        }
        Instance = this;

        var scaler = GetComponent<CanvasScaler>();
        if (HandheldUi.Active)
        {
            HandheldUi.ScaleCanvas(scaler);
            // Nudge the options band up on handheld so the rows keep clear
            // of the bottom of the screen.
            if (optionsContainer != null)
            {
                optionsContainer.anchorMin += new Vector2(0f, 0.04f);
                optionsContainer.anchorMax += new Vector2(0f, 0.04f);
            }
        }

        BuildChrome();

        // The screen starts inactive, and ShowEvent activates it.
        gameObject.SetActive(false);
    }

    private void OnDisable()
    {
        mapPeek.Close();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // ----- Event flow -----

    /// <summary>
    /// Shows the screen and slides it up into place. <paramref name="onClosed"/>
    /// fires after the slide-out completes and the screen is hidden again.
    /// </summary>
    public void ShowEvent(string eventId, Action onClosed = null)
    {
        if (state != State.Hidden)
        {
            // A call made while an event is up is dropped, and its onClosed is never invoked.
            Debug.LogWarning("[EventScreenController] ShowEvent called while an event is already active; ignoring.");
            return;
        }

        // Load the event via the shared session, which resolves the text and
        // choice entries for this host.
        var session = EventSession.Open(eventId, this);
        if (session == null)
        {
            // An event that cannot be opened still calls onClosed, so the caller's chain goes on.
            onClosed?.Invoke();
            return;
        }

        this.session = session;
        header = session.Header;
        context = session.Context;
        onClosedCallback = onClosed;
        queuedFight = null;

        // StartCoroutine fails on an inactive object, and Awake leaves the screen inactive, so the
        // object must be activated before the slide-in starts.
        gameObject.SetActive(true);

        SetTitle(header.Json.displayName);
        SetFlavorText(session.ResolveText());
        SetArtwork(header.Json.art);
        BuildOptionButtons(session.ResolveOptions());

        // When the UI host replaces the event screen, its Event pack opens
        // and the canvas chrome is hidden.
        if (UiHost.Replaces("event"))
        {
            packScreen = UiHost.Current.OpenScreen("event");
        }
        if (slideCanvasGroup != null)
        {
            slideCanvasGroup.alpha = packScreen != null ? 0f : 1f;
        }

        StartCoroutine(SlideInRoutine());
    }

    private void OnOptionChosen(int index)
    {
        if (state == State.ShowingContinue)
        {
            if (index < 0 || index >= spawnedEntries.Count)
            {
                return;
            }
            // The state changes and the callback is cleared before it is invoked. A second confirm
            // or click in the same frame then finds no callback and cannot choose twice.
            state = State.RunningConsequence;
            var callback = pendingChoiceCallback;
            pendingChoiceCallback = null;
            ClearOptionButtons();
            callback?.Invoke(index);
            return;
        }

        if (state != State.ShowingOptions)
        {
            return;
        }
        if (index < 0 || index >= currentOptions.Count)
        {
            return;
        }

        // The state leaves ShowingOptions before anything else, so further clicks or pack choices
        // are ignored while the consequence runs.
        state = State.RunningConsequence;
        ClearOptionButtons();
        var option = currentOptions[index];

        // An option with no onChoose function closes the event straight away.
        if (option.OnChoose.Type == DataType.Function)
        {
            StartCoroutine(RunOnChoose(option.OnChoose));
            return;
        }

        FinishEvent();
    }

    private IEnumerator RunOnChoose(DynValue onChooseFn)
    {
        // The consequence runs through the shared session, which calls
        // FinishEvent when it is done.
        yield return session.RunOnChoose(onChooseFn, FinishEvent);
    }

    public IEnumerator ShowResultTextRoutine(string text, Action<bool> done)
    {
        // A result text is a prompt with one Continue entry, and done is always called with true.
        yield return PresentChoiceRoutine(text, new List<string> { "Continue" }, _ => done(true));
    }

    public IEnumerator PresentChoiceRoutine(string prompt, List<string> optionLabels, Action<int> onChosen)
    {
        var entries = new List<ChoiceEntryData>();
        if (optionLabels != null)
        {
            foreach (var label in optionLabels)
            {
                entries.Add(new ChoiceEntryData { Label = label });
            }
        }
        yield return PresentDetailedChoiceRoutine(prompt, entries, onChosen);
    }

    public IEnumerator PresentDetailedChoiceRoutine(string prompt, List<ChoiceEntryData> entries, Action<int> onChosen)
    {
        if (entries == null || entries.Count == 0)
        {
            entries = new List<ChoiceEntryData> { new ChoiceEntryData { Label = "Continue" } };
        }

        if (!string.IsNullOrEmpty(prompt))
        {
            SetFlavorText(prompt);
        }

        // Entries presenting a subject are laid out as a list with their
        // detail beside it; the cursor opens on the first entry.
        ShowEntries(entries, entries.Any(e => e.IsSubject));
        currentIndex = 0;
        // Index 0 is always valid here, because an empty or null list was replaced above with a
        // single Continue entry.
        spawnedEntries[0].OnHovered();
        UpdateDetail();
        RefreshScroll(keepSelectionVisible: true);

        int? chosenIndex = null;
        // The callback only records the index. OnOptionChosen fires it, and the loop below sees
        // the value on its next frame and hands it to onChosen.
        pendingChoiceCallback = (i) => chosenIndex = i;
        state = State.ShowingContinue;

        while (!chosenIndex.HasValue)
        {
            yield return null;
        }

        onChosen?.Invoke(chosenIndex.Value);
    }

    private FieldMenu ResolveFieldMenu()
    {
        // Prefer the field menu on the same screen as this controller; an
        // inspect copy is never the one to drive.
        var own = FieldMenu.Instance;
        if (own != null && ScreenHost.SameScreen(own.gameObject, gameObject))
        {
            return own;
        }
        foreach (var menu in FindObjectsByType<FieldMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (menu != null && !menu.IsInspectCopy
                && ScreenHost.SameScreen(menu.gameObject, gameObject))
            {
                return menu;
            }
        }
        return null;
    }

    /// <summary>
    /// Opens the in-field status screen directly to stat allocation for one
    /// member, blurring the paused map behind it. The event script decides
    /// how many points are granted; FieldMenu's committed confirmation owns
    /// the save and grant.
    /// </summary>
    public IEnumerator OpenStatAllocationRoutine(PartyMember member, Action<bool> done)
    {
        var menu = ResolveFieldMenu();
        if (menu == null || member == null)
        {
            done(false);
            yield break;
        }

        yield return menu.PrepareSlayMapBlurBackdrop();
        menu.BeginStatAllocationSession(member);
        menu.Open();
        menu.EmulateClickPartyMember(member);
        menu.OnMenuStateRequested(FieldMenu.FieldMenuState.Status);
        // The wait ends when the menu closes or is destroyed, and done is then always true.
        while (menu != null && menu.gameObject.activeInHierarchy)
        {
            yield return null;
        }
        done(true);
    }

    /// <summary>
    /// Opens the shared job-switch screen and waits for the player to close
    /// it. The UI host's job screen is used when it provides one; otherwise
    /// the field menu's jobs tab.
    /// </summary>
    public IEnumerator OpenJobSwitchRoutine(Action<bool> done)
    {
        var packJobs = UiGame.OpenJobSwitch();
        if (packJobs != null)
        {
            while (packJobs != null)
            {
                yield return null;
            }
            done(true);
            yield break;
        }
        var menu = ResolveFieldMenu();
        if (menu == null)
        {
            done(false);
            yield break;
        }

        yield return menu.PrepareSlayMapBlurBackdrop();
        menu.BeginJobSwitchSession();
        menu.Open();
        // The jobs tab opens on the first party entry when the list has one, and otherwise no
        // member is clicked.
        var partyEntries = menu.partyList != null ? menu.partyList.GetEntries() : null;
        var firstMember = partyEntries != null && partyEntries.Count > 0 ? partyEntries[0] : null;
        if (firstMember != null && firstMember.partyMember != null)
        {
            menu.EmulateClickPartyMember(firstMember.partyMember);
        }
        menu.OnMenuStateRequested(FieldMenu.FieldMenuState.Jobs);
        while (menu != null && menu.gameObject.activeInHierarchy)
        {
            yield return null;
        }
        done(true);
    }

    /// <summary>
    /// Finalizes the current event and slides back to the map.
    /// </summary>
    private void FinishEvent()
    {
        // Guards a second FinishEvent, such as a consequence closing twice, from starting a second
        // slide-out.
        if (state == State.Hidden || state == State.SlidingOut)
        {
            return;
        }
        StartCoroutine(FinishRoutine());
    }

    private IEnumerator FinishRoutine()
    {
        // The state is set before the first yield, so FinishEvent and input calls made during the
        // slide-out are turned away.
        state = State.SlidingOut;

        slideCanvasGroup.interactable = false;
        slideCanvasGroup.blocksRaycasts = false;

        // Clear the rows before sliding out so nothing of this event carries
        // into the next one.
        ClearOptionButtons();

        Canvas.ForceUpdateCanvases();
        Vector2 off = Vector2.down * GetSlideDistance();
        TransitionSounds.PlaySlide(false);
        yield return AnimateSlide(slideLayer.anchoredPosition, off);

        // Deactivating the object stops its coroutines. This routine still runs to its end only
        // because no yield follows, so adding a yield below this line would cut off the close
        // callback and the queued fight.
        gameObject.SetActive(false);
        // The state is Hidden before the close callback runs, so the callback may call ShowEvent
        // for the next event without being refused.
        state = State.Hidden;

        // Pack down before the chain continues into the dungeon — the sheet
        // is gone before the map.
        if (packScreen != null)
        {
            packScreen.Close();
            packScreen = null;
        }

        header = null;
        session = null;
        context = null;

        var callback = onClosedCallback;
        onClosedCallback = null;
        // The fight is copied and cleared before the callback. A ShowEvent started from inside the
        // callback resets queuedFight, and the copy keeps this event's fight.
        var fight = queuedFight;
        queuedFight = null;
        callback?.Invoke();

        // A queued fight starts only after the close callback has run, so it
        // follows the event rather than being chained inside it.
        if (!string.IsNullOrEmpty(fight) && !Map.MapPlayerTracker.EnterBattle(fight))
        {
            Debug.LogWarning($"[EventScreenController] Couldn't start the queued fight '{fight}' (no map up).");
        }
    }

    /// <summary>
    /// Queues a fight (a formation key) to start once this event's own flow
    /// has fully closed: answer, then fight. Called by the scripted event's
    /// consequence just before its closer runs; ignored if the event never
    /// reaches its closer.
    /// </summary>
    public void QueueFight(string formationId)
    {
        // Only one fight is kept, and a later call replaces an earlier one. FinishRoutine clears
        // it once it has been taken.
        queuedFight = formationId;
    }

    // ----- Unity callbacks -----

    private void Update()
    {
        bool fieldMenuOpen = FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy;

        if (mapPeek.IsOpen)
        {
            // The map is read-only — Cancel or a repeat of the map key
            // closes it, everything else is ignored until it does.
            packScreen?.SetHidden(true);
            if (fieldMenuOpen)
            {
                // The pause menu opened over a still-open map — close the
                // map first.
                CloseMap();
            }
            else
            {
                mapPeek.Tick();

                KeyBindingManager peekKeys = KeyBindingManager.Instance;
                if (peekKeys != null
                    && (peekKeys.IsPressed(KeyBindingManager.GameAction.Cancel)
                        || peekKeys.IsPressed(KeyBindingManager.GameAction.ViewMap)))
                {
                    CloseMap();
                }
            }
            // While the map is up, navigation is kept in sync so a direction held on the map does
            // not move the cursor once it closes.
            NavigationInputHelper.SyncNavigationState(ref navigationConsumed, ref lastNavigationDirection, ref nextNavigationRepeatTime);
            return;
        }

        // The Event pack owns its input (selection and Confirm) while it is
        // up; the controls below stand down.
        if (packScreen != null)
        {
            slideCanvasGroup.alpha = 0f;
            slideCanvasGroup.blocksRaycasts = false;
            packScreen.SetHidden(false);

            // The map key still opens the peek, unless the pause menu owns
            // the input.
            KeyBindingManager packKeys = KeyBindingManager.Instance;
            if (IsTakingInput && packKeys != null && packKeys.IsPressed(KeyBindingManager.GameAction.ViewMap)
                && !(FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy))
            {
                OpenMap();
            }
            return;
        }

        // Input is read only while options or a prompt wait, at least one row exists, and the
        // pause menu is closed.
        if ((state != State.ShowingOptions && state != State.ShowingContinue)
            || spawnedEntries.Count == 0 || fieldMenuOpen)
        {
            // Don't let a direction held during a panel's transitions fire as
            // soon as the panel becomes interactive.
            NavigationInputHelper.SyncNavigationState(ref navigationConsumed, ref lastNavigationDirection, ref nextNavigationRepeatTime);
            return;
        }

        var nav = NavigationInputHelper.GetNavigationDirection(ref navigationConsumed, ref lastNavigationDirection, ref nextNavigationRepeatTime);
        if (nav.HasValue)
        {
            if (nav.Value == Vector2.up)
            {
                MoveSelection(-1);
            }
            else if (nav.Value == Vector2.down)
            {
                MoveSelection(1);
            }
        }

        var device = KeyBindingManager.Instance;
        // The first press chooses; the press is then eaten until the key
        // is released, so it can't chain a second choice.
        if (device != null && !confirmConsumed && device.IsPressed(KeyBindingManager.GameAction.Confirm))
        {
            confirmConsumed = true;
            OnOptionChosen(currentIndex);
        }
        // The release check runs after the press check, so a press and release in the same frame
        // still allow one choice only.
        if (confirmConsumed && NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Confirm))
        {
            confirmConsumed = false;
        }
        if (device != null && device.IsPressed(KeyBindingManager.GameAction.ViewMap))
        {
            OpenMap();
        }

        // Mouse-wheel scroll over the options list only.
        HandleMouseWheel();
    }

    /// <summary>
    /// The map peek: the room's map, read-only, over the event. Other
    /// inputs stand down while it is up (see <see cref="Update"/>).
    /// </summary>
    public bool OpenMap()
    {
        if (!IsTakingInput || mapPeek.IsOpen || !BattleMapPeek.IsAvailable)
        {
            return false;
        }

        ColorSettings colors = MasterSettings.Instance?.colorSettings;
        // A color with alpha at or below 0.001 counts as unset and falls back to the built-in
        // grey. Alpha is then forced to 0.96 either way.
        Color topMenuColor = colors != null && colors.topMenuColor.a > 0.001f
            ? colors.topMenuColor : new Color(0.25f, 0.25f, 0.25f, 1f);
        topMenuColor.a = 0.96f;
        Color pendingColor = colors != null && colors.pendingSelectionColor.a > 0.001f
            ? colors.pendingSelectionColor : new Color(1f, 0.82f, 0.2f, 1f);
        pendingColor.a = 1f;
        if (!mapPeek.Open(transform, topMenuColor, pendingColor, CloseMap, 1150))
        {
            return false;
        }
        UiSounds.Open();
        return true;
    }

    /// <summary>Tears the map peek down and returns input to the options.</summary>
    public void CloseMap()
    {
        if (!mapPeek.IsOpen)
        {
            return;
        }
        mapPeek.Close();
        UiSounds.Close();
        // The press that closed the map must not also confirm an option.
        confirmConsumed = true;
        // The keyboard selection stays put; re-assert the highlight.
        if (currentIndex >= 0 && currentIndex < spawnedEntries.Count)
        {
            spawnedEntries[currentIndex].OnHovered();
        }
    }

    /// <summary>
    /// Scrolls the options window by the mouse wheel, a row per notch, when
    /// the pointer is over it.
    /// </summary>
    private void HandleMouseWheel()
    {
        // Keyboard-only mode: the list follows the focused choice.
        if (CursorModeService.IsKeyboardModeActive || optionsViewport == null)
        {
            return;
        }
        float scroll = Input.mouseScrollDelta.y;
        // No wheel movement this frame means no hit test and no layout rebuild.
        if (Mathf.Approximately(scroll, 0f))
        {
            return;
        }

        // Only over the options window itself.
        Canvas canvas = GetComponentInParent<Canvas>();
        // A screen-space overlay canvas needs a null camera for the hit test, and other render
        // modes use the canvas's own camera.
        Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;
        if (!RectTransformUtility.RectangleContainsScreenPoint(
                optionsViewport, Input.mousePosition, eventCamera))
        {
            return;
        }

        // A wheel turned up gives a positive y, which lowers the offset and brings earlier rows
        // back into view. Each notch moves one row step, and RefreshScroll clamps the result.
        scrollOffset -= scroll * rowStep;
        RefreshScroll(keepSelectionVisible: false);
    }

    private void MoveSelection(int delta)
    {
        int count = spawnedEntries.Count;
        // Wrap both ends.
        int newIndex = ((currentIndex + delta) % count + count) % count;
        SelectIndex(newIndex);
    }

    /// <summary>Pointer hover moves the caret to the row under the cursor.</summary>
    public void HoverIndex(int index)
    {
        if (state != State.ShowingOptions && state != State.ShowingContinue)
        {
            return;
        }

        // The row under the pointer is already current, and SelectIndex would ignore it, so only
        // its highlight is restored.
        if (index == currentIndex && index >= 0 && index < spawnedEntries.Count)
        {
            // Re-assert the highlight on the active row, because Confirm
            // chooses that row.
            spawnedEntries[index].OnHovered();
            return;
        }

        SelectIndex(index, fromPointer: true);
    }

    private void SelectIndex(int index, bool fromPointer = false)
    {
        // Reselecting the current row does nothing, so its hover and detail are not redone.
        if (index < 0 || index >= spawnedEntries.Count || index == currentIndex)
        {
            return;
        }

        if (currentIndex >= 0 && currentIndex < spawnedEntries.Count)
        {
            spawnedEntries[currentIndex].OnUnhovered();
        }

        currentIndex = index;
        spawnedEntries[currentIndex].OnHovered();
        UpdateDetail();
        // Pointer hover leaves the scroll alone, so the list does not shift under the cursor.
        // Keyboard moves scroll the new row into view.
        if (!fromPointer)
        {
            RefreshScroll(keepSelectionVisible: true);
        }
    }

    // ----- Option panel construction -----

    private void BuildOptionButtons(List<EventSession.Option> options)
    {
        currentOptions = options;

        // Options tied to a job are shown as a list with their detail.
        bool showJobs = options.Any(o => !string.IsNullOrEmpty(o.Entry?.JobId));
        ShowEntries(options.Select(o => o.Entry).ToList(), showJobs);

        // No row holds the cursor until the slide-in ends, apart from the job list below. A value
        // of −1 also keeps SelectIndex from treating row 0 as already selected.
        currentIndex = -1;
        // The cursor opens on the entry marked selected, else the first.
        openingIndex = Mathf.Max(0, options.FindIndex(o => o.Entry != null && o.Entry.Selected));
        if (showJobs && spawnedEntries.Count > 0)
        {
            currentIndex = openingIndex;
            spawnedEntries[currentIndex].OnHovered();
            UpdateDetail();
        }
        RefreshScroll(keepSelectionVisible: false);
    }

    /// <summary>
    /// Lays out the styled choice rows — the one presentation under both the
    /// interactive event screen and the Lua "event" pack host.
    /// </summary>
    private void ShowEntries(List<ChoiceEntryData> entries, bool list)
    {
        PackEntries = entries != null ? entries.ToList() : new List<ChoiceEntryData>();
        PackChanged();
        ClearOptionButtons();
        ApplyLayout(list);
        // This must come after ClearOptionButtons, which sets currentEntries to null. Swapping the
        // two would leave the detail card with no data.
        currentEntries = entries;
        for (int i = 0; i < entries.Count; i++)
        {
            spawnedEntries.Add(CreateEntryRow(entries[i], i, list));
        }
    }

    private EventOptionEntry CreateEntryRow(ChoiceEntryData data, int index, bool list)
    {
        var row = CreateOptionButton(data.Label, index);
        if (data.Unit != null && !string.IsNullOrEmpty(data.JobId))
        {
            // A member and a job: the member's idle figure in that job, and
            // the job's level on the row.
            row.SetIcon(PartyArt.IdleSprite(data.Unit, data.JobId));
            var job = data.Unit.AvailableJobs?
                .FirstOrDefault(j => string.Equals(j.jobId, data.JobId, StringComparison.OrdinalIgnoreCase));
            if (job != null)
            {
                row.SetTag($"Job Lv {job.jobLevel}", new Color(0.75f, 0.75f, 0.8f, 1f));
            }
        }
        else if (data.Unit != null)
        {
            // A party member: portrait, level and job on the row, and KO
            // when down.
            row.SetIcon(EventDetailCard.Portrait(data.Unit));
            var info = $"Lv {data.Unit.Level}";
            if (data.Unit.currentJob != null)
            {
                info += " " + data.Unit.currentJob.GetDisplayName();
            }
            if (!data.Unit.isAlive)
            {
                info += "  KO";
            }
            row.SetTag(info, new Color(0.75f, 0.75f, 0.8f, 1f));
        }
        else if (!string.IsNullOrEmpty(data.SigilId))
        {
            // A sigil: its icon and name in the sigil colors, tagged as a
            // passive, skill or spell.
            var sigilAction = GameDatabase.Instance.GetAction(data.SigilId);
            Color sigilColor = sigilAction != null
                ? EventDetailCard.SigilNameColor(sigilAction) : EventDetailCard.PassiveTextColor();
            row.SetIcon(
                sigilAction != null
                    ? EventDetailCard.SigilIcon(data.SigilId, sigilAction)
                    : SigilIconLibrary.GetPassiveIcon(data.SigilId),
                sigilAction != null ? EventDetailCard.SigilIconColor(sigilAction) : EventDetailCard.PassiveIconColor());
            row.SetLabelColor(sigilColor);
            row.SetTag(
                sigilAction == null ? "Passive" : sigilAction.Type == ActionType.Skill ? "Skill" : "Spell",
                sigilColor);
        }
        else
        {
            string iconId = data.IconId;
            // An item's icon stands in for a missing icon id only in the list layout.
            if (string.IsNullOrEmpty(iconId) && list && data.ItemIds != null && data.ItemIds.Count > 0)
            {
                iconId = GameDatabase.Instance.Get<ItemJson>(data.ItemIds[0])?.iconId;
            }
            if (!string.IsNullOrEmpty(iconId))
            {
                row.SetIcon(ItemIconLibrary.GetIcon(iconId));
            }
        }

        if (data.Highlight)
        {
            // Highlighted rows show in crystal blue with a reveal flash.
            row.SetLabelColor(EventOptionFlash.Crystal);
            EventOptionFlash.Attach(row, data.ItemIds?.FirstOrDefault());
        }

        if (list)
        {
            row.AlignLeft();
        }

        return row;
    }

    private EventOptionEntry CreateOptionButton(string text, int index)
    {
        EventOptionEntry entry = Instantiate(optionEntryPrefab);
        entry.transform.SetParent(optionsContainer, false);
        entry.Initialize(this, index, text);

        // Every event option is clickable.
        int capturedIndex = index;
        entry.Button.onClick.AddListener(() => OnOptionChosen(capturedIndex));

        return entry;
    }
    private void ClearOptionButtons()
    {
        foreach (var entry in spawnedEntries)
        {
            if (entry != null)
            {
                // Destroy only takes effect at the end of the frame. Deactivating first removes
                // the row from the layout at once, so a rebuild in the same frame no longer counts
                // it.
                entry.gameObject.SetActive(false);
                Destroy(entry.gameObject);
            }
        }
        spawnedEntries.Clear();
        currentEntries = null;
        if (detailCard != null)
        {
            detailCard.Hide();
        }
    }

    // ----- Chrome construction -----

    /// <summary>
    /// Builds the event chrome around the prefab's artwork/text/options
    /// panels: a gold title above, an emblem for events without art, a
    /// scrollable options viewport with scroll arrows, the detail card and
    /// the map button.
    /// </summary>
    private void BuildChrome()
    {
        if (slideLayer == null || optionsContainer == null)
        {
            return;
        }

        Color gold = EventDetailCard.Gold();

        titleText = CodeUIBuilder.CreateText(slideLayer, "Title", string.Empty, 46f, gold, TextAlignmentOptions.Center);
        // The title shares the flavor text's font and material.
        if (flavorText != null)
        {
            titleText.font = flavorText.font;
            titleText.fontSharedMaterial = flavorText.fontSharedMaterial;
            titleText.transform.SetSiblingIndex(flavorText.transform.GetSiblingIndex() + 1);
            // The flavor text is banded just under the title, inside a Nes
            // window that hides when the text is empty.
            RectTransform flavorRect = flavorText.rectTransform;
            flavorRect.anchorMin = new Vector2(flavorRect.anchorMin.x, 0.78f);
            flavorRect.anchorMax = new Vector2(flavorRect.anchorMax.x, 0.895f);
            flavorText.margin = new Vector4(24f, 8f, 24f, 8f);
            Image backdrop = NesWindow.WrapBeside(flavorRect);
            backdrop?.GetComponent<NesFrameFollower>()?.HideWhenEmpty(flavorText);
        }
        titleText.characterSpacing = 6f;

        titleText.textWrappingMode = TextWrappingModes.NoWrap;
        titleText.overflowMode = TextOverflowModes.Ellipsis;
        SetAnchors(titleText.rectTransform,
            new Vector2(0.1f, 0.905f), new Vector2(0.9f, 0.975f));

        emblemImage = CodeUIBuilder.CreatePanel(slideLayer, "Emblem",
            new Color(1f, 1f, 1f, 0.92f));
        emblemImage.preserveAspect = true;
        SetAnchors(emblemImage.rectTransform,
            new Vector2(0.5f, 0.55f), new Vector2(0.5f, 0.55f));
        emblemImage.rectTransform.sizeDelta = new Vector2(230f, 230f);
        if (artworkImage != null)
        {
            emblemImage.transform.SetSiblingIndex(artworkImage.transform.GetSiblingIndex() + 1);
        }
        emblemImage.gameObject.SetActive(false);

        // Reparent the options into a masked viewport over the container's
        // home band, so the container becomes a scrollable strip.
        optionsViewport = CodeUIBuilder.CreateRect(optionsContainer.parent, "Options Viewport");
        // The viewport takes the container's place among its siblings, so the draw order of the
        // panels is unchanged.
        optionsViewport.SetSiblingIndex(optionsContainer.GetSiblingIndex());
        optionsViewport.anchorMin = optionsContainer.anchorMin;
        optionsViewport.anchorMax = optionsContainer.anchorMax;
        viewportHomeMin = optionsContainer.anchorMin;
        viewportHomeMax = optionsContainer.anchorMax;
        optionsViewport.offsetMin = Vector2.zero;
        optionsViewport.offsetMax = Vector2.zero;
        // The mask clips rows outside the viewport, which is why the frame is kept outside it.
        optionsViewport.gameObject.AddComponent<RectMask2D>();
        // The option window's frame is a Nes window follower parked outside
        // the mask.
        Image frame = NesWindow.WrapBeside(optionsViewport);
        optionsFrame = frame != null ? frame.rectTransform : null;
        frame?.GetComponent<NesFrameFollower>()?.FitRows(optionsContainer, 8f);

        optionsContainer.SetParent(optionsViewport, false);
        // The container is top-stretched with a top pivot, so anchoredPosition.y equals the scroll
        // offset. Raising it moves the rows up.
        optionsContainer.anchorMin = new Vector2(0f, 1f);
        optionsContainer.anchorMax = new Vector2(1f, 1f);
        optionsContainer.pivot = new Vector2(0.5f, 1f);
        optionsContainer.anchoredPosition = Vector2.zero;
        optionsContainer.sizeDelta = Vector2.zero;
        var fitter = optionsContainer.GetComponent<ContentSizeFitter>();
        if (fitter == null)
        {
            fitter = optionsContainer.gameObject.AddComponent<ContentSizeFitter>();
        }
        // With preferred-size fitting, the container height becomes the rows' total height, and
        // RefreshScroll compares that height to the viewport.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var rowLayout = optionsContainer.GetComponent<VerticalLayoutGroup>();
        if (rowLayout != null)
        {
            // A row's height (60) plus the layout's spacing.
            rowStep = 60f + rowLayout.spacing;
        }
        scrollUpIndicator = CreateScrollIndicator("Scroll Up", up: true);
        scrollDownIndicator = CreateScrollIndicator("Scroll Down", up: false);

        detailCard = EventDetailCard.Create(slideLayer, flavorText != null ? flavorText.font : null);
        detailCard.AvoidForKeywords(() => optionsFrame != null ? optionsFrame : optionsViewport);

        mapButton = EventMapButton.Create(slideLayer, flavorText != null ? flavorText.font : null);
    }

    /// <summary>
    /// Switches between two home layouts: a list with its detail beside it,
    /// versus the prefab's own options band.
    /// </summary>
    private void ApplyLayout(bool list)
    {
        listLayout = list;
        if (optionsViewport == null || detailCard == null)
        {
            return;
        }

        // On handheld only the bottom edge moves up, matching the band nudge in Awake, while the
        // top stays put.
        float handheldNudge = HandheldUi.Active ? 0.04f : 0f;
        if (list)
        {
            SetAnchors(optionsViewport,
                new Vector2(0.04f, 0.07f + handheldNudge),
                new Vector2(0.46f, 0.75f));
        }
        else
        {
            SetAnchors(optionsViewport, viewportHomeMin, viewportHomeMax);
        }

        PlaceCard();

        // In the list layout the artwork and emblem are hidden; otherwise
        // the emblem stands in for missing artwork.
        bool hasArt = artworkImage != null && artworkImage.sprite != null;
        if (artworkImage != null)
        {
            artworkImage.gameObject.SetActive(!list && hasArt);
        }
        if (emblemImage != null)
        {
            emblemImage.gameObject.SetActive(!list && !hasArt && emblemImage.sprite != null);
        }
    }

    /// <summary>In the list layout the detail card takes the column beside
    /// the list; otherwise it sits at the right above the options.</summary>
    private void PlaceCard()
    {
        float handheldNudge = HandheldUi.Active ? 0.04f : 0f;
        if (listLayout)
        {
            SetAnchors(detailCard.Rect,
                new Vector2(0.49f, 0.1f + handheldNudge), new Vector2(0.96f, 0.75f));
            return;
        }
        SetAnchors(detailCard.Rect, new Vector2(0.715f, 0.34f), new Vector2(0.97f, 0.76f));
    }

    private void UpdateDetail()
    {
        if (detailCard == null)
        {
            return;
        }
        var data = currentEntries != null && currentIndex >= 0 && currentIndex < currentEntries.Count
            ? currentEntries[currentIndex] : null;
        PlaceCard();
        detailCard.Show(data);
        // Show may hide the card when the entry has nothing to show, and it is only sized when it
        // stays visible.
        if (detailCard.gameObject.activeSelf)
        {
            detailCard.FitToContent();
        }
    }

    /// <summary>
    /// Recomputes the options viewport's scroll: when the row stack is
    /// taller than the viewport, it is clamped and, if asked, moved so the
    /// focused row stays in view; when it fits, the stack is centered in the
    /// viewport (or pinned to the top in the list layout).
    /// </summary>
    private void RefreshScroll(bool keepSelectionVisible)
    {
        if (optionsViewport == null)
        {
            return;
        }
        // The fitter's layout pass must land before the heights are read.
        LayoutRebuilder.ForceRebuildLayoutImmediate(optionsContainer);
        float viewHeight = optionsViewport.rect.height;
        float contentHeight = optionsContainer.rect.height;
        // This is how far the stack can scroll. With 500 of content in a 300 view it is 200, and
        // it is 0 whenever everything fits.
        float maxOffset = Mathf.Max(0f, contentHeight - viewHeight);
        if (maxOffset <= 0f)
        {
            scrollOffset = 0f;
            float overflow = listLayout ? 0f : viewHeight - contentHeight;
            // Content that fits is centered: a 300-high view holding 180 of rows gets 120 of
            // slack, and the stack is pushed down by 60. The list layout keeps 0, so it stays
            // pinned to the top.
            optionsContainer.anchoredPosition = new Vector2(0f, -overflow * 0.5f);
        }
        else
        {
            if (keepSelectionVisible && currentIndex >= 0 && currentIndex < spawnedEntries.Count)
            {
                var row = (RectTransform)spawnedEntries[currentIndex].transform;
                // Rows sit below the container's top, so their anchoredPosition.y is negative, and
                // the result is a downward distance from the top. For example, height 60, pivot
                // 0.5 and y −104 give rowTop 74 and rowBottom 134.
                float rowTop = -row.anchoredPosition.y - row.rect.height * (1f - row.pivot.y);
                float rowBottom = rowTop + row.rect.height;
                const float margin = 8f;
                // The row is kept 8 units inside the viewport. For a 300-high view at offset 0, a
                // row bottom of 134 needs no scroll, while a row bottom of 334 moves the offset to
                // 334 + 8 − 300 = 42.
                if (rowTop - margin < scrollOffset)
                {
                    scrollOffset = rowTop - margin;
                }
                else if (rowBottom + margin > scrollOffset + viewHeight)
                {
                    scrollOffset = rowBottom + margin - viewHeight;
                }
            }
            // Wheel scrolling and the follow-the-row step can both push the offset out of range,
            // and it is brought back to 0..maxOffset here.
            scrollOffset = Mathf.Clamp(scrollOffset, 0f, maxOffset);
            optionsContainer.anchoredPosition = new Vector2(0f, scrollOffset);
        }
        UpdateScrollIndicators(maxOffset);
    }

    private void UpdateScrollIndicators(float maxOffset)
    {
        if (scrollUpIndicator == null || scrollDownIndicator == null)
        {
            return;
        }
        bool overflow = maxOffset > 0f;
        // A 1-unit tolerance keeps an arrow from showing when the offset is a fraction away from
        // either end.
        scrollUpIndicator.gameObject.SetActive(overflow && scrollOffset > 1f);
        scrollDownIndicator.gameObject.SetActive(overflow && scrollOffset < maxOffset - 1f);

        // Ride just outside each viewport edge, centered.
        Vector3[] corners = new Vector3[4];
        optionsViewport.GetWorldCorners(corners);
        scrollUpIndicator.position = (corners[1] + corners[2]) * 0.5f;
        // The arrow is first centered on the viewport edge and then shifted 14 units outward,
        // above the top edge or below the bottom one.
        scrollUpIndicator.anchoredPosition += new Vector2(0f, 14f);
        scrollDownIndicator.position = (corners[0] + corners[3]) * 0.5f;
        scrollDownIndicator.anchoredPosition -= new Vector2(0f, 14f);
    }

    private RectTransform CreateScrollIndicator(string name, bool up)
    {
        Image arrow = CodeUIBuilder.CreatePanel(slideLayer, name, EventDetailCard.Gold());
        arrow.sprite = TriangleSprite();
        RectTransform rect = arrow.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(32f, 16f);
        if (!up)
        {
            rect.localRotation = Quaternion.Euler(0f, 0f, 180f);
        }
        arrow.gameObject.SetActive(false);
        return rect;
    }

    /// <summary>
    /// One arrow sprite is shared by every instance and kept for the whole run.
    /// </summary>
    private static Sprite triangleSprite;

    private static Sprite TriangleSprite()
    {
        // Scroll arrows, drawn crisp with point filtering.
        if (triangleSprite != null)
        {
            return triangleSprite;
        }
        const int w = 32, h = 16;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        var pixels = new Color32[w * h];
        // Row by row from the base up: the filled width narrows
        // symmetrically as the arrow climbs to its apex.
        for (int row = 0; row < h; row++)
        {
            // Texture row 0 is the bottom, so the base is full width and the point is at the top.
            // Row 0 gives a half-width of 15.5, which fills x 0 to 31, and row 15 gives 0.5, which
            // fills only x 15 and 16. The down arrow is this same sprite rotated 180°.
            float halfFill = h * (1f - (row + 0.5f) / h);
            for (int x = 0; x < w; x++)
            {
                bool fill = Mathf.Abs(x + 0.5f - w * 0.5f) <= halfFill;
                pixels[row * w + x] = fill
                    ? new Color32(255, 255, 255, 255)
                    : new Color32(0, 0, 0, 0);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        triangleSprite = Sprite.Create(tex, new Rect(0f, 0f, w, h),
            new Vector2(0.5f, 0.5f), 100f);
        triangleSprite.name = "EventScrollArrow";
        return triangleSprite;
    }

    private static void SetAnchors(RectTransform rt, Vector2 min, Vector2 max)
    {
        rt.anchorMin = min;
        rt.anchorMax = max;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    // ----- Animation -----

    private IEnumerator SlideInRoutine()
    {
        state = State.SlidingIn;
        slideCanvasGroup.interactable = false;
        slideCanvasGroup.blocksRaycasts = false;

        Canvas.ForceUpdateCanvases();
        float distance = GetSlideDistance();
        // The layer starts one full height below its home, so it begins fully off screen.
        slideLayer.anchoredPosition = Vector2.down * distance;

        TransitionSounds.PlaySlide(coming: true);
        yield return AnimateSlide(slideLayer.anchoredPosition, Vector2.zero, springy: true);

        slideCanvasGroup.interactable = true;
        slideCanvasGroup.blocksRaycasts = true;
        state = State.ShowingOptions;

        // Open on the entry marked selected.
        currentIndex = openingIndex < spawnedEntries.Count ? openingIndex : 0;
        if (spawnedEntries.Count > 0)
        {
            spawnedEntries[currentIndex].OnHovered();
        }

        // Every highlighted row lands with a flash burst and a chime.
        bool reveal = false;
        foreach (var entry in spawnedEntries)
        {
            var flash = entry != null ? entry.GetComponent<EventOptionFlash>() : null;
            if (flash != null)
            {
                flash.Burst();
                reveal = true;
            }
        }
        if (reveal)
        {
            SoundPlayer.PlayMenu("battle/chime");
        }

        UpdateDetail();
        RefreshScroll(keepSelectionVisible: true);
        TutorialTips.OnEventShown(header?.Id);
    }

    private IEnumerator AnimateSlide(Vector2 from, Vector2 to, bool springy = false)
    {
        float elapsed = 0f;
        while (elapsed < SlideDuration)
        {
            // Unscaled time keeps the slide moving when the game's time scale is 0.
            elapsed += Wait.UnscaledDelta;
            float t = Mathf.Clamp01(elapsed / SlideDuration);
            // A soft settle as the screen lands, its damping set by the
            // bounce setting; plain motion and the slide-out use an ease.
            float bounceK = UiBounce.Current == UiBounce.Level.Less ? 12f : 8f;
            // The spring curve starts at 0 and overshoots the target, which LerpUnclamped allows.
            // With bounceK 8 it is about 0.72 at t 0.1, about 1.085 at t 0.25 and about 1.004 at t
            // 0.5. With bounceK 12 the t 0.25 peak drops to about 1.03. The smooth curve is 3t² −
            // 2t³, which gives 0.5 at t 0.5 and never overshoots.
            float eased = springy && !UiBounce.Plain
                ? 1f - Mathf.Exp(-bounceK * t) * Mathf.Cos(9f * t)
                : t * t * (3f - 2f * t); // SmoothStep-ish for plain reveals
            slideLayer.anchoredPosition = Vector2.LerpUnclamped(from, to, eased);
            yield return null;
        }
        // The spring curve is not exactly 1 at t 1 (about 1.0003 with bounceK 8), so the slide
        // always snaps to the exact target at the end.
        slideLayer.anchoredPosition = to;
    }

    private float GetSlideDistance()
    {
        float height = slideLayer != null ? slideLayer.rect.height : 0f;
        // Before the first layout pass the layer can report a height of 0, and the full screen
        // height is used then.
        return height > 0f ? height : Screen.height;
    }

    private void SetTitle(string title)
    {
        PackTitle = title ?? "";
        PackChanged();
        if (titleText != null)
        {
            // Set every time around — a fresh event must not inherit the
            // previous one's caption.
            titleText.text = string.IsNullOrEmpty(title) ? string.Empty : title.ToUpperInvariant();
        }
    }

    private void SetFlavorText(string text)
    {
        PackText = text ?? "";
        PackChanged();
        if (flavorText != null)
        {
            flavorText.text = text ?? string.Empty;
        }
    }

    /// <summary>
    /// Shows the event's artwork; an event without art shows its map node
    /// type's emblem instead.
    /// </summary>
    private void SetArtwork(string artId)
    {
        Sprite artSprite = EventArtLibrary.GetArt(artId);
        // Pack art reads "event:" plus the art id, or "mapicon:" plus the emblem node type when
        // there is no art.
        PackArt = artSprite != null ? "event:" + artId : "mapicon:" + EmblemNodeType(header?.Id);
        PackChanged();
        artworkImage.gameObject.SetActive(artSprite != null && !listLayout);
        artworkImage.sprite = artSprite;
        if (emblemImage != null)
        {
            emblemImage.sprite = artSprite == null
                ? Map.MapIconLibrary.GetIconForType(EmblemNodeType(header?.Id))
                : null;
            emblemImage.gameObject.SetActive(
                artSprite == null && emblemImage.sprite != null && !listLayout);
        }
    }

    /// <summary>
    /// Only these event ids have their own emblem, and any other id, or null, shows the Mystery
    /// emblem.
    /// </summary>
    private static Map.NodeType EmblemNodeType(string eventId) => eventId switch
    {
        "rest_site" => Map.NodeType.RestSite,
        "treasure_chest" => Map.NodeType.Treasure,
        "store" => Map.NodeType.Store,
        "boss_reward" or "act_clear" or "twin_finale" => Map.NodeType.Boss,
        _ => Map.NodeType.Mystery,
    };
    /// <summary>
    /// One host-presented event entry — either a loose label for a detailed
    /// prompt, or a styled row carrying an item, member, sigil or job.
    /// </summary>
    public class ChoiceEntryData
    {
        /// <summary>The row's label text.</summary>
        public string Label;
        /// <summary>The item's icon id.</summary>
        public string IconId;
        /// <summary>Longer copy for the hover detail.</summary>
        public string Description;
        /// <summary>A party member shown on the row and in the detail.</summary>
        public PartyMember Unit;
        /// <summary>An unlockable sigil action shown on the row.</summary>
        public string SigilId;
        /// <summary>The party member the choice grants the sigil to; null
        /// means the default member.</summary>
        public PartyMember SigilLearner;
        /// <summary>The referenced item definition ids, for hover detail.</summary>
        public List<string> ItemIds;
        /// <summary>
        /// A job id — the row shows the member's figure in that job and the
        /// job's level.
        /// </summary>
        public string JobId;
        /// <summary>
        /// Crystal yellow with a reveal flash.
        /// </summary>
        public bool Highlight;
        /// <summary>The cursor opens on this row rather than the first.</summary>
        public bool Selected;

        /// <summary>Whether this entry has detail worth a hover glance.</summary>
        public bool HasDetail => IsSubject || !string.IsNullOrWhiteSpace(Description);

        /// <summary>
        /// Whether this entry presents a thing in the world — an item, a
        /// sigil, a job, or a member — rather than plain text.
        /// </summary>
        public bool IsSubject => Unit != null || !string.IsNullOrEmpty(SigilId)
            || (ItemIds != null && ItemIds.Count > 0) || !string.IsNullOrEmpty(JobId);

        /// <summary>Reads a Lua/pack choice entry: a bare string or a styled id table.</summary>
        public static ChoiceEntryData FromLua(DynValue value)
        {
            if (value.Type != DataType.Table)
            {
                // A bare value becomes the label. A non-string is converted to text, and "..." is
                // used if that gives null.
                return new ChoiceEntryData { Label = value.Type == DataType.String ? value.String : (value.CastToString() ?? "...") };
            }
            var table = value.Table;
            var entry = new ChoiceEntryData
            {
                Label = StringField(table, "text") ?? "...",
                Description = StringField(table, "description"),
                IconId = StringField(table, "icon"),
                SigilId = StringField(table, "sigil"),
                JobId = StringField(table, "job"),
                Highlight = table.Get("highlight").CastToBool(),
                Selected = table.Get("selected").CastToBool()
            };
            // The live party member behind the entry.
            if (table.Get("unit").ToObject() is PartyMemberLua unitLua)
            {
                entry.Unit = unitLua.partyMember;
            }
            if (table.Get("learner").ToObject() is PartyMemberLua learnerLua)
            {
                entry.SigilLearner = learnerLua.partyMember;
            }
            // A single item and/or an item list.
            string single = StringField(table, "item");
            var items = table.Get("items");
            // ItemIds stays null when neither "item" nor "items" is given, so the entry does not
            // count as a subject on items alone.
            if (!string.IsNullOrEmpty(single) || items.Type == DataType.Table)
            {
                entry.ItemIds = new List<string>();
                if (!string.IsNullOrEmpty(single))
                {
                    entry.ItemIds.Add(single);
                }
                if (items.Type == DataType.Table)
                {
                    // The single item comes first, and non-string or empty elements of the list
                    // are skipped.
                    foreach (var element in items.Table.Values)
                    {
                        if (element.Type == DataType.String && !string.IsNullOrEmpty(element.String))
                        {
                            entry.ItemIds.Add(element.String);
                        }
                    }
                }
            }
            return entry;
        }

        private static string StringField(Table table, string key)
        {
            var field = table.Get(key);
            // Only real strings count, and a number or boolean in the field gives null.
            return field.Type == DataType.String ? field.String : null;
        }
    }

}
