/*
 * Builds a fullscreen config menu in code on first use. It is a column of category rows (Audio,
 * Gameplay, Graphics, Controls), and each row opens its settings page in place of the rows. Only
 * one category is open at a time: ShowCategory closes the previous page, opens the new one, hides
 * or shows the rows and sets the header title. The cursor navigator's targets switch between the
 * category rows and the open page's rows. Backing out or disabling returns to the rows and flushes
 * the profile. A serialized toggle separately mirrors the step counter setting, inverted.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ConfigPanel : FieldMenuSubPanelFullscreen
{
    private static readonly Color HintColor = new Color(0.66f, 0.66f, 0.63f, 1f);
    /// <summary>
    /// Top of the row column and default top of each page; rows sit RowStride apart below it.
    /// </summary>
    private const float FirstRowY = -330f;
    private const float RowStride = 80f;
    //The controls page is built at 660 tall.
    private const float ControlsTopY = -250f; //660 tall, top at -250, bottom at -910
    /// <summary>
    /// Lowest allowed bottom edge for a settings page.
    /// </summary>
    private const float LowestRowY = -1020f;

    /// <summary>
    /// Ties one row in the column to the page it opens and the title shown while it is open.
    /// </summary>
    private sealed class Category
    {
        public ConfigOptionEntry row;
        public ISettingsPage page;
        public string title;
    }

    [Header("Gameplay Options")]
    [SerializeField] private Toggle disableStepCounterToggle;

    private readonly List<Category> categories = new List<Category>();
    /// <summary>
    /// Null means the row column is showing.
    /// </summary>
    private Category openCategory;
    private RectTransform rows;
    private ControlsPage controls;
    private TMP_Text title;
    private TMP_Text hint;

    /// <summary>
    /// Null until EnsureBuilt has run.
    /// </summary>
    public ControlsPage Controls { get { return controls; } }

    void OnEnable()
    {
        if (disableStepCounterToggle == null) return;

        // Removing before adding keeps repeated enables from stacking the listener, and syncing
        // without notify avoids firing it. The toggle is on when counters are disabled.
        disableStepCounterToggle.onValueChanged.RemoveListener(OnDisableStepCounterToggled);
        disableStepCounterToggle.SetIsOnWithoutNotify(!StepCounterUI.AreCountersEnabled);
        disableStepCounterToggle.onValueChanged.AddListener(OnDisableStepCounterToggled);
    }

    void OnDisable()
    {
        if (disableStepCounterToggle != null)
            disableStepCounterToggle.onValueChanged.RemoveListener(OnDisableStepCounterToggled);
        // Returns to the row column so the next enable starts there; ShowCategory does nothing if
        // the menu was never built.
        ShowCategory(null);
        ProfileService.FlushIfDirty();
    }

    public void FocusSoundSettings()
    {
        EnsureBuilt();
        ShowCategory(null);
        // Refreshes every row's value text, then hovers the first row (Audio).
        foreach (Category category in categories) category.row.Refresh();
        FocusRows(categories[0].row);
    }

    //Opens one category and lands the cursor on the named row.
    public void OpenAt(string categoryName, string rowId)
    {
        EnsureBuilt();
        // Case-insensitive match on the row's GameObject name; an unknown name changes nothing.
        Category category = categories.Find(c => string.Equals(c.row.gameObject.name, categoryName, StringComparison.OrdinalIgnoreCase));
        if (category == null) return;
        OpenCategory(category);
        // If the row id is not found, the category stays open with its first target hovered.
        MonoBehaviour row = FindRow(category.page, rowId);
        if (row != null) FieldCursorNavigator.Instance.ForceHover(row, true);
    }

    //Finds the row object behind a setting by its name.
    public static MonoBehaviour FindRow(ISettingsPage page, string rowId)
    {
        foreach (MonoBehaviour target in page.HoverTargets)
            if (target != null && string.Equals(target.gameObject.name, rowId, StringComparison.OrdinalIgnoreCase))
                return target;
        return null;
    }

    private void FocusRows(MonoBehaviour hover)
    {
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        List<MonoBehaviour> targets = new List<MonoBehaviour>();
        foreach (Category category in categories) targets.Add(category.row);
        navigator.SetHoverTargets(targets);
        navigator.ForceHover(hover, false);
    }

    public bool TryCloseControls()
    {
        Category category = openCategory;
        // Returns false without changes when only the rows are showing, whichever category is
        // open.
        if (category == null) return false;

        ShowCategory(null);
        ProfileService.FlushIfDirty();
        // Refreshes after the flush so the row's value text, such as CUSTOM, reflects edits made
        // on the page.
        category.row.Refresh();
        FocusRows(category.row);
        return true;
    }

    private void OpenCategory(Category category)
    {
        ShowCategory(category);
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        navigator.SetHoverTargets(category.page.HoverTargets);
        // The page must expose at least one hover target.
        navigator.ForceHover(category.page.HoverTargets[0], false);
    }

    private void ShowCategory(Category category)
    {
        if (rows == null) return;

        // Reopening the same category does not close it first.
        if (openCategory != null && openCategory != category) openCategory.page.Close();
        openCategory = category;
        if (category != null) category.page.Open();
        rows.gameObject.SetActive(category == null);
        if (hint != null)
        {
            hint.gameObject.SetActive(false);
            // Only a SettingsPage gets the hint placed, 10 units below its bottom; a page at -330
            // with height 500 puts the hint's top at -840.
            if (category?.page is SettingsPage page)
                CodeUIBuilder.Place(hint.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, ((RectTransform)page.transform).anchoredPosition.y - page.Height - 10f),
                    new Vector2(VolumeBarEntry.RowWidth, 40f));
        }
        if (title != null) title.text = category?.title ?? "CONFIG";
    }

    private void EnsureBuilt()
    {
        // A non-null rows marks the menu as built, so everything below is created once.
        if (rows != null) return;

        Transform header = transform.Find("Header");
        title = header != null ? header.GetComponentInChildren<TMP_Text>(true) : null;
        if (title != null) title.text = "CONFIG";
        rows = CodeUIBuilder.CreateRect(transform, "SoundSettings");
        AddCategory("Audio", SettingsPage.Audio(transform));
        AddCategory("Gameplay", SettingsPage.Gameplay(transform));
        AddCategory("Graphics", SettingsPage.Graphics(transform));
        //Built at 660 tall (top -250, bottom at -910).
        controls = ControlsPage.Create(transform);
        // The controls page is placed here directly because the lifting rule in AddCategory only
        // covers SettingsPage.
        CodeUIBuilder.Place((RectTransform)controls.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, ControlsTopY), new Vector2(1250f, 660f));
        AddCategory("Controls", controls, "CONTROLS",
            () => KeyBindingManager.Instance != null && KeyBindingManager.Instance.HasRebinds ? "CUSTOM" : string.Empty);
        // Must follow the AddCategory calls: four rows give a column 320 tall.
        CodeUIBuilder.Place(rows, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, FirstRowY), new Vector2(VolumeBarEntry.RowWidth, RowStride * categories.Count));
        hint = CodeUIBuilder.CreateText(transform, "Hint", "Left / Right to change", 30f, HintColor,
            TextAlignmentOptions.Center);
        hint.gameObject.SetActive(false);
    }

    private void AddCategory(string name, SettingsPage page)
    {
        //A tall page is lifted so its bottom edge stays no lower than LowestRowY.
        float y = Mathf.Max(FirstRowY, LowestRowY + page.Height);
        CodeUIBuilder.Place((RectTransform)page.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, y), new Vector2(SettingsPage.Width, page.Height));
        AddCategory(name, page, page.Title, null);
    }

    private void AddCategory(string name, ISettingsPage page, string pageTitle, Func<string> value)
    {
        Category category = new Category { page = page, title = pageTitle };
        (page as Component)?.transform.Find("Backing")?.gameObject.SetActive(false);
        category.row = ConfigOptionEntry.Create(rows, name, name, value ?? (() => string.Empty),
            _ => OpenCategory(category), false);
        // Uses the count before adding, so the first row sits at 0, the second at -80.
        CodeUIBuilder.Place((RectTransform)category.row.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -categories.Count * RowStride), new Vector2(VolumeBarEntry.RowWidth, RowStride));
        categories.Add(category);
    }

    private void OnDisableStepCounterToggled(bool disabled)
    {
        GameplayOptions options = MasterSettings.Instance?.gameplayOptions;
        if (options == null) return;

        bool show = !disabled;
        // Nothing is refreshed when the setting already matches.
        if (options.showStepCounter == show) return;

        options.showStepCounter = show;
        StepCounterUI.RefreshAllVisibility();
        // Prefers the expedition's floor step count, then the floor controller's, else 0.
        StepCounterUI.UpdateAllDisplays(ExpeditionState.Instance != null
            ? ExpeditionState.Instance.floorStepCount
            : FloorController.Instance != null ? FloorController.Instance.stepCount : 0);
    }
}
