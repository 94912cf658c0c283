using UnityEngine;

public class FieldInputHandler : MonoBehaviour
{
    [SerializeField] private FieldMenu fieldMenu;
    private bool isOpening = false;
    private static UiScreen packMenu;

    public static FieldInputHandler Instance { get; private set; }

    /// <summary>Whether the packmenu is open on its own page.</summary>
    public static bool PackMenuOpen => packMenu != null;

    /// <summary>The open packmenu page.</summary>
    public static UiScreen PackMenuScreen => packMenu;

    /// <summary>Closes the packmenu page if it is open.</summary>
    public static void ClosePackMenu()
    {
        if (packMenu == null) return;

        UiGame.ClosePages();

        // The field is cleared before Close so that the Closed handler and any reentrant call see
        // the page as already gone, and a second call returns early.
        var closing = packMenu;
        packMenu = null;
        closing.Close();
    }

    private void OnEnable() => Instance = this;

    private void OnDisable()
    {
        if (Instance == this) Instance = null;
    }

    private bool TogglePackMenu()
    {
        // Only when the host replaces the field menu does this path apply; false hands the toggle
        // back to the classic menu.
        if (!UiHost.Replaces("fieldmenu")) return false;

        if (fieldMenu.gameObject.activeInHierarchy)
        {
            // The equip lesson holds the menu open; say so rather than failing in silence.
            if (EquipLesson.HoldsOpen(fieldMenu)) { UiSounds.Error(); return true; }

            // Read before Close, since closing may end the pack page session.
            bool packPage = fieldMenu.IsPackPageSession;
            fieldMenu.Close();
            if (packPage) ClosePackMenu();
            return true;
        }

        if (packMenu != null)
        {
            if (EquipLesson.Locks) { UiSounds.Error(); return true; }
            UiSounds.Close();
            ClosePackMenu();
            return true;
        }

        UiSounds.Open();
        // The sound plays before the open is tried, so it is heard even when OpenScreen returns
        // null and the toggle reports false.
        packMenu = UiHost.Current.OpenScreen("fieldmenu", null, 990);
        // The handler clears the field when the screen closes by any route, not only through
        // ClosePackMenu.
        if (packMenu != null) packMenu.Closed += () => packMenu = null;
        return packMenu != null;
    }

    /// <summary>
    /// Opens a classic menu page, unless the menu is already up or opening.
    /// </summary>
    public static void OpenClassicPage(string page, PartyMember member)
    {
        var inst = Instance;
        // A pending open is refused so two coroutines never run Open on the same menu.
        if (inst == null || inst.fieldMenu == null || inst.isOpening) return;
        if (inst.fieldMenu.gameObject.activeInHierarchy) return;

        // Page names match without regard to case; null, empty or unknown names open the main
        // menu.
        var target = (page ?? "").ToLowerInvariant() switch
        {
            "items" => FieldMenu.FieldMenuState.Items,
            "status" => FieldMenu.FieldMenuState.Status,
            "equip" or "equipment" => FieldMenu.FieldMenuState.Equipment,
            "passives" => FieldMenu.FieldMenuState.Passives,
            "abilities" or "actives" => FieldMenu.FieldMenuState.Abilities,
            "jobs" => FieldMenu.FieldMenuState.Jobs,
            "config" => FieldMenu.FieldMenuState.Config,
            _ => FieldMenu.FieldMenuState.Main};

        inst.StartCoroutine(inst.OpenPageRoutine(target, member));
    }

    private System.Collections.IEnumerator OpenPageRoutine(
        FieldMenu.FieldMenuState state, PartyMember member)
    {
        // Set before the backdrop wait, so toggles during that wait do not start a second open.
        isOpening = true;
        yield return fieldMenu.PrepareSlayMapBlurBackdrop();
        fieldMenu.BeginPackPageSession();
        fieldMenu.Open();
        // Main needs no page call, because Open already shows it.
        if (state != FieldMenu.FieldMenuState.Main)
            fieldMenu.OpenPageFor(state, member);
        isOpening = false;
    }

    private void Update()
    {
        HandleFieldMenuInput();
    }

    private void HandleFieldMenuInput()
    {
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.FieldMenu))
            RequestFieldMenuToggle();
    }

    public void RequestFieldMenuToggle()
    {
        if (TransitionManager.Instance != null && TransitionManager.Instance.InTransition)
        {
            return;
        }

        // While the map blocks the field menu it cannot be opened; an open menu can still be closed.
        if (!(fieldMenu != null && fieldMenu.gameObject.activeInHierarchy)
            && Map.MapManager.BlocksFieldMenu)
        {
            return;
        }

        // Shop and recruit screens take the key as a close and stop there, so one press never
        // closes them and opens the menu at once.
        if (ShopMenu.Instance != null && ShopMenu.Instance.IsShowing)
        {
            ShopMenu.Instance.Hide();
            return;
        }

        if (RecruitMenuController.Instance != null && RecruitMenuController.Instance.IsShowing)
        {
            RecruitMenuController.Instance.HideRecruit();
            return;
        }

        ToggleFieldMenu();
    }

    public void ToggleFieldMenu()
    {
        if (fieldMenu == null)
        {
            Debug.LogWarning("[InputHandler] FieldMenu is not assigned.");
            return;
        }

        // The pack page path goes first; when it handles the key, the classic toggle below must
        // not run as well.
        if (TogglePackMenu()) return;

        if (SlayRecruitSceneTransition.Instance != null &&
            SlayRecruitSceneTransition.Instance.TryToggleFieldMenu(fieldMenu))
            return;

        if (fieldMenu.gameObject.activeInHierarchy)
        {
            if (EquipLesson.HoldsOpen(fieldMenu)) { UiSounds.Error(); return; }

            fieldMenu.Close();
            return;
        }

        // Open requests arriving during the backdrop wait are dropped.
        if (!isOpening)
            StartCoroutine(OpenFieldMenuRoutine());
    }

    private System.Collections.IEnumerator OpenFieldMenuRoutine()
    {
        isOpening = true;

        yield return fieldMenu.PrepareSlayMapBlurBackdrop();

        fieldMenu.Open();
        isOpening = false;
    }

    /// <summary>
    /// Reopens an open field menu or packmenu at the graphics options, with the HUD section in view.
    /// </summary>
    public void ReopenForHud()
    {
        if (fieldMenu == null || isOpening ||
            (!fieldMenu.gameObject.activeInHierarchy && packMenu == null))
            return;

        StartCoroutine(ReopenForHudRoutine());
    }

    private System.Collections.IEnumerator ReopenForHudRoutine()
    {
        // Set at once so a second reopen, or a toggle, cannot start while this routine waits.
        isOpening = true;

        // One frame passes before anything closes, so the caller's own input and UI handling
        // finish first.
        yield return null;

        UiScreen.Opened("options")?.Close();
        if (fieldMenu.gameObject.activeInHierarchy) fieldMenu.Close();
        ClosePackMenu();

        // Wait out the field menu's closing, for at most two seconds.
        float until = Time.unscaledTime + 2f;
        while (fieldMenu.gameObject.activeInHierarchy && Time.unscaledTime < until)
            yield return null;

        if (UiHost.Replaces("fieldmenu"))
        {
            // The options go up from inside the packmenu.
            var screen = packMenu = UiHost.Current.OpenScreen("fieldmenu", null, 990);
            if (screen == null) { isOpening = false; yield break; }

            // The handler only clears the field if it still holds this screen, so a later packmenu
            // is not wiped by this one closing.
            screen.Closed += () => { if (packMenu == screen) packMenu = null; };
            HudSwitch.OpenNextOptionsAt("graphics", "BattleHud");
            if (UiGame.OpenOptions(null)) { isOpening = false; yield break; }

            // No options could be opened: fall back to the packmenu's config page.
            HudSwitch.TakeStart();
            // Cleared before the nested routine, which sets and clears it again itself.
            isOpening = false;
            yield return OpenPageRoutine(FieldMenu.FieldMenuState.Config, null);
        }
        else
        {
            yield return OpenFieldMenuRoutine();
            fieldMenu.OpenPageFor(FieldMenu.FieldMenuState.Config, null);
        }

        // Cleared again here because the classic branch sets no flag of its own before opening the
        // config page.
        isOpening = false;

        // Point the config panel at the HUD section of the graphics page.
        fieldMenu.GetComponentInChildren<ConfigPanel>(true)?.OpenAt("Graphics", "BattleHud");
    }
}
