/*
 * Runs the title menu. Awake registers this instance as Current, makes sure an EventSystem exists,
 * builds code-made Encyclopedia, Unlocks, Options and Quit buttons beside the authored New Run and
 * Continue buttons, restyles them and stacks them into a ladder with a window behind it. Start
 * then either hands the title over to a pack screen from UiHost or sets up cursor navigation over
 * the ladder. Every menu action first checks isTransitioning, and most also check whether other
 * modal screens are open. Closing Options repeats the pack-or-ladder choice, while starting or
 * continuing a run hides the UI, launches the run and destroys this object.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class StartScreen : MonoBehaviour
{
    [SerializeField] private CanvasGroup uiGroup;
    [SerializeField] private GameObject continueButtonObject;
    [SerializeField] private GameObject newRunButtonObject;
    private CodeUIButton collectionButton;
    private CodeUIButton legacyButton;
    private CodeUIButton optionsButton;
    private CodeUIButton quitButton;
    /// <summary>
    /// Set once a run starts or continues and never cleared, because the object is destroyed right
    /// after.
    /// </summary>
    private bool isTransitioning;
    /// <summary>
    /// When set, Quit calls this instead of Application.Quit, still after flushing the profile.
    /// </summary>
    public static System.Action QuitOverride;
    private const float LadderStride = 100f;
    private const float LadderCentreY = -60f;
    /// <summary>
    /// Wider than the 217.06 used by the other code-made buttons.
    /// </summary>
    private const float EncyclopediaWidth = 270f;

    private UiScreen packScreen;
    private UnityEngine.UI.Image ladderWindow;

    public static StartScreen Current { get; private set; }

    /// <summary>
    /// True while a run is launching or any of the listed screens is open.
    /// </summary>
    public bool Busy => isTransitioning || NewRunFlow.IsOpen || LegacyScreen.IsOpen ||
                        OptionsScreen.IsOpen || MetaScreens.Busy;

    private void OnDestroy()
    {
        // Cleared only if Current still points here, so a newer StartScreen that registered in its
        // own Awake is not wiped.
        if (Current == this) Current = null;
        // Closes the pack screen.
        if (packScreen != null) packScreen.Close();
    }

    private void Awake()
    {
        Current = this;

        if (Object.FindObjectOfType<EventSystem>() == null)
        {
            var es = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            // Turning navigation events off stops the EventSystem from moving UI selection on its
            // own.
            es.GetComponent<EventSystem>().sendNavigationEvents = false;
        }

        if (continueButtonObject != null)
        {
            // Continue is shown only when a run save exists.
            continueButtonObject.SetActive(RunSaveService.HasSave());
        }


        CreateCollectionButton();

        CreateLegacyButton();

        optionsButton = CreateLadderButton("OptionsButton", "OPTIONS", OpenOptions);
        quitButton = CreateLadderButton("QuitButton", "QUIT", Quit);

        foreach (var button in new[] { collectionButton, legacyButton, optionsButton, quitButton })
            PointWithFinger(button);

        StyleAuthoredButton(newRunButtonObject);
        StyleAuthoredButton(continueButtonObject);
        // Must run after the buttons exist and Continue's active state is set, because the layout
        // counts Continue only when it is active.
        LayoutLadder();

        if (uiGroup != null) TitleBackdrop.Create(uiGroup.transform as RectTransform, uiGroup);
    }

    private void Start()
    {
        // Pack screens
        if (OpenPackScreen()) return;
        // Cursor navigation is built only when the ladder stays on screen.
        SetupCursorNavigation();
    }

    // Title packs
    private bool OpenPackScreen()
    {
        // Closes the pack screen.
        if (packScreen != null)
        {
            packScreen.Close();
            packScreen = null;
        }
        // Any earlier pack screen is closed first, so calling this again after Options does not
        // stack two screens; the result tells the caller whether a pack screen took over the
        // title.
        bool replaces = UiHost.Replaces("title");
        SetLadderShown(!replaces);
        if (!replaces) return false;
        // Opens the pack screen.
        packScreen = UiHost.Current.OpenScreen("title", null, 10);
        // If the pack screen fails to open, the ladder is shown again and this returns false;
        // callers then go on to build cursor navigation over the visible buttons.
        if (packScreen == null) SetLadderShown(true);
        return packScreen != null;
    }

    // Toggles the menu buttons' visibility.
    private void SetLadderShown(bool on)
    {
        // Even when shown, Continue stays hidden unless a save exists.
        foreach (var button in new[] { continueButtonObject, newRunButtonObject })
            if (button != null)
                button.SetActive(on && (button != continueButtonObject || RunSaveService.HasSave()));
        foreach (var button in new[] { collectionButton, legacyButton, optionsButton, quitButton })
            if (button != null) button.gameObject.SetActive(on);
        if (ladderWindow != null) ladderWindow.gameObject.SetActive(on);
    }

    private void SetupCursorNavigation(MonoBehaviour hover = null)
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null) return;

        var targets = new List<MonoBehaviour>();

        // Targets go in the order New Run, Continue, then the code-made buttons; when no hover is
        // given, the first target gets it, which is New Run if it exists.
        var newRunTarget = HoverTargetUtils.GetHoverTarget(newRunButtonObject);
        if (newRunTarget != null) targets.Add(newRunTarget);

        // Only include Continue if it's actually active.
        if (continueButtonObject != null && continueButtonObject.activeSelf)
        {
            var continueTarget = HoverTargetUtils.GetHoverTarget(continueButtonObject);
            if (continueTarget != null) targets.Add(continueTarget);
        }


        if (collectionButton != null) targets.Add(collectionButton);
        if (legacyButton != null) targets.Add(legacyButton);
        if (optionsButton != null) targets.Add(optionsButton);
        if (quitButton != null) targets.Add(quitButton);

        navigator.SetHoverTargets(targets);

        if (hover == null && targets.Count > 0) hover = targets[0];
        if (hover != null) navigator.ForceHover(hover, true);
    }

    private void LayoutLadder()
    {
        var items = new List<RectTransform>();
        if (continueButtonObject != null && continueButtonObject.activeSelf)
            items.Add(continueButtonObject.transform as RectTransform);
        if (newRunButtonObject != null)
            items.Add(newRunButtonObject.transform as RectTransform);
        foreach (var button in new[] { collectionButton, legacyButton, optionsButton, quitButton })
            if (button != null) items.Add((RectTransform)button.transform);
        // Drops authored objects whose transform is not a RectTransform.
        items.RemoveAll(rect => rect == null);

        // Centres the stack on LadderCentreY; with 6 items, topY = -60 + 5*50 = 190, giving Y
        // values of 190, 90, -10, -110, -210 and -310, whose midpoint is -60.
        float topY = LadderCentreY + (items.Count - 1) * (LadderStride / 2f);
        for (int index = 0; index < items.Count; index++)
            items[index].anchoredPosition = new Vector2(items[index].anchoredPosition.x, topY - index * LadderStride);

        // The old window is destroyed before a new one is built, so repeated layouts do not leave
        // extra windows behind the buttons.
        if (ladderWindow != null) Object.Destroy(ladderWindow.gameObject);
        ladderWindow = NesWindow.Behind(items, 20f, "LadderWindow");
    }

    /// Hides the base button art Menus/Toplevel was built with so the
    /// NES ladder boxes behind the buttons show through.
    private static void StyleAuthoredButton(GameObject buttonObject)
    {
        if (buttonObject == null) return;

        TMP_Text label = buttonObject.GetComponentInChildren<TMP_Text>(true);

        if (buttonObject.TryGetComponent<Image>(out var frame))
            frame.color = Color.clear;   // whole-area hit + raycast

        // A Button that has a label tints that label: white when normal or disabled, the cursor
        // colour when highlighted, selected or pressed; any other selectable, or any button
        // without a label, gets no transition.
        foreach (var selectable in buttonObject.GetComponents<Selectable>())
        {
            if (label == null || selectable is not Button)
            {
                selectable.transition = Selectable.Transition.None; continue;
            }
            selectable.targetGraphic = label;
            selectable.transition = Selectable.Transition.ColorTint;
            ColorBlock block = selectable.colors;
            block.normalColor = Color.white;
            block.highlightedColor = NesWindow.CursorText;
            block.selectedColor = NesWindow.CursorText;
            block.pressedColor = NesWindow.CursorText;
            block.disabledColor = Color.white;
            block.colorMultiplier = 1f;
            block.fadeDuration = 0.05f;
            selectable.colors = block;
        }
    }

    private CodeUIButton CreateLadderButton(string name, string label, System.Action onClick)
    {
        // Returns null when there is no New Run parent; every caller and loop checks for null.
        if (newRunButtonObject == null) return null;
        var button = CodeUIBuilder.CreateButton(newRunButtonObject.transform.parent, name, label,
            new Vector2(217.06f, 87.36f), 36f, new Color(0f, 0f, 0f, 0f),
            new Color(0.85f, 0.68f, 0.25f, 1f), Color.white, onClick);
        // Placed at the centre with no offset; LayoutLadder later sets the real Y.
        CodeUIBuilder.Place((RectTransform)button.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(217.06f, 87.36f));
        return button;
    }

    private static void PointWithFinger(CodeUIButton button)
    {
        if (button == null) return;
        RectTransform rect = button.transform as RectTransform;
        // The handlers capture the rect, so the pointer shows and clears on this button's own
        // transform.
        button.Hovered += () => FieldMenuPointerManager.Instance?.ShowPointer(rect, false);
        button.Unhovered += () => FieldMenuPointerManager.Instance?.ClearPointer(rect);
    }

    public void OpenOptions()
    {
        if (isTransitioning || NewRunFlow.IsOpen || LegacyScreen.IsOpen || OptionsScreen.IsOpen) return;
        UiSounds.Open();
        OptionsScreen.Open(2000, OnOptionsClosed);
    }

    /// <summary>
    /// Passes null because OnOptionsClosed does not read its argument.
    /// </summary>
    public void AfterOptions() => OnOptionsClosed(null);

    public void ReopenOptionsForHud()
    {
        StartCoroutine(ReopenOptionsForHudRoutine());
    }

    private IEnumerator ReopenOptionsForHudRoutine()
    {
        // Waits one frame before closing whatever options UI is open.
        yield return null;

        // This local is the options pack screen, not the title packScreen field; if neither
        // options UI is open, the routine stops.
        var packScreen = UiScreen.Opened("options");
        if (packScreen != null) packScreen.Close();
        else if (OptionsScreen.IsOpen) OptionsScreen.CloseNow();
        else yield break;

        // A second frame lets the close finish before options is reopened.
        yield return null;
        HudSwitch.OpenNextOptionsAt("graphics", "BattleHud");
        // If UiGame opens its own options, that handles it; otherwise the built-in OptionsScreen
        // is opened at its Graphics/BattleHud entry.
        if (UiGame.OpenOptions(AfterOptions)) yield break;

        HudSwitch.TakeStart();
        OptionsScreen.Open(2000, OnOptionsClosed);
        OptionsScreen.OpenAt("Graphics", "BattleHud");
    }

    private void OnOptionsClosed(OptionsScreen screen)
    {
        // Opens the pack screen.
        if (OpenPackScreen()) return;

        if (continueButtonObject != null)
            continueButtonObject.SetActive(RunSaveService.HasSave());
        RefreshLegacyLabel();
        LayoutLadder();
        SetupCursorNavigation(optionsButton);
    }

    public void Quit()
    {
        if (isTransitioning || NewRunFlow.IsOpen || LegacyScreen.IsOpen || OptionsScreen.IsOpen) return;

        // Profile changes are written before quitting or handing off to QuitOverride.
        ProfileService.FlushIfDirty();

        if (QuitOverride != null)
        {
            QuitOverride();
            return;
        }

        Application.Quit();
    }

    private void CreateCollectionButton()
    {
        if (newRunButtonObject == null)
        {
            return;
        }

        Transform menuParent = newRunButtonObject.transform.parent;
        collectionButton = CodeUIBuilder.CreateButton(menuParent,"CollectionButton","ENCYCLOPEDIA",
        new Vector2(EncyclopediaWidth, 87.36f),36f,new Color(0f, 0f, 0f, 0f),new Color(0.85f,0.68f, 0.25f,1f),Color.white,OpenCollection);
        // This Y is overwritten by LayoutLadder.
        CodeUIBuilder.Place((RectTransform)collectionButton.transform,new Vector2(0.5f, 0.5f),new Vector2(0.5f, 0.5f),new Vector2(0f,-305.76f),new Vector2(EncyclopediaWidth, 87.36f));
        // Keep the word on one line; the default wrapping would fold it.
        if (collectionButton.Label != null)
        {
            collectionButton.Label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        }
    }

    public void OpenCollection()
    {
        if (isTransitioning)
            return;

        CollectionLogScreen.Open(2000, null);
    }

    private void CreateLegacyButton()
    {
        if (newRunButtonObject == null)
            return;

        Transform menuParent = newRunButtonObject.transform.parent;
        // Matches the ENCYCLOPEDIA button height (87.36).
        legacyButton = CodeUIBuilder.CreateButton(
            menuParent, "LegacyButton", "UNLOCKS",
            new Vector2(217.06f, 87.36f), 36f,
            new Color(0f, 0f, 0f, 0f), new Color(0.85f, 0.68f, 0.25f, 1f), Color.white, OpenLegacy);
        CodeUIBuilder.Place(
            (RectTransform)legacyButton.transform,  new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0f, -480.48f), new Vector2(217.06f, 87.36f));

        // Goals already on disk light up before the player opens the screen.
        MetaProgression.Evaluate();
        // Goals met by Evaluate are saved before RefreshLegacyLabel reads UnseenUnlocks.
        ProfileService.FlushIfDirty();
        RefreshLegacyLabel();
    }

    private void RefreshLegacyLabel()
    {
        if (legacyButton == null || legacyButton.Label == null)
            return;

        // Unlocked-and-unseen goals get a flag
        legacyButton.Label.richText = true;
        legacyButton.Label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        bool hasNew = ProfileService.UnseenUnlocks.Count > 0;
        // A small gold NEW tag follows the word while any unseen unlock remains.
        legacyButton.Label.text = hasNew ? "UNLOCKS <size=55%><color=#FFD133>NEW</color></size>" : "UNLOCKS";
    }

    public void OpenLegacy()
    {
        if (isTransitioning || NewRunFlow.IsOpen || OptionsScreen.IsOpen) return;
        UiSounds.Open();
        // RefreshLegacyLabel runs when the screen closes, so the NEW tag clears once unlocks have
        // been seen.
        LegacyScreen.Open(2000, RefreshLegacyLabel);
    }

    /// <summary>
    /// Opens the whole-map run setup.
    /// </summary>
    public void StartSlayMapRun()
    {
        if (isTransitioning || NewRunFlow.IsOpen || LegacyScreen.IsOpen || OptionsScreen.IsOpen)
            return;

        // The flow's completion callback starts a map run, using the chosen level as the
        // ascension.
        NewRunFlow.Begin(2000, null, (level, leader) => BeginRun(true, level, leader), null);
    }

    public void ContinueRun()
    {
        if (isTransitioning) return;

        var save = RunSaveService.Load();
        // With no save, nothing changes and isTransitioning stays false, so the menu remains
        // usable.
        if (save == null)
        {
            return;
        }

        // Set before the UI is hidden and the run launched, so clicks arriving in the meantime are
        // ignored.
        isTransitioning = true;

        if (uiGroup != null) uiGroup.gameObject.SetActive(false);
        RunLauncher.ContinueRun(save); 
        // Destroying the object triggers OnDestroy, which clears Current and closes any pack
        // screen.
        Destroy(gameObject);
    }

    private void BeginRun(bool launchSlayMap, int ascension, string leaderJob = null)
    {
        if (isTransitioning) return;
        isTransitioning = true;

        if (uiGroup != null) uiGroup.gameObject.SetActive(false);

        // Stops and removes any loading screens before the new run launches.
        DismissAllLoadingScreens();

        RunLauncher.BeginRun(
            launchSlayMap,
            ascension: ascension,
            leaderJob: leaderJob);
        Destroy(gameObject);
    }

    private static void DismissAllLoadingScreens()
    {
        foreach (var ls in Object.FindObjectsOfType<LoadingScreen>())
        {
            // Skips entries that Unity already reports as destroyed.
            if (ls == null) continue;
            ls.Stop();
            Destroy(ls.gameObject);
        }
    }
}
