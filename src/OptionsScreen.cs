using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The options hub: one row per settings category, Controls, then Reset Progress.
/// Each category row opens its own page.
/// </summary>
public class OptionsScreen : MetaOverlay
{
    private static OptionsScreen instance;
    public static bool IsOpen => instance != null;

    /// <summary>
    /// Opens the options screen unless one is already open.
    /// </summary>
    public static void Open(int sortingOrder, Action<OptionsScreen> onClosed)
    {
        // Only one options screen can exist; a second Open does nothing and its onClosed callback
        // never fires.
        if (instance != null) { return; }

        var go = new GameObject("OptionsScreen");
        // The screen survives scene loads, so instance stays set until OnDestroy clears it.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<OptionsScreen>();

        var screen = instance;
        // The screen is captured so the caller receives it after closing and can read
        // ProgressWasReset.
        screen.BuildFrame(sortingOrder, "OptionsCanvas", () => onClosed?.Invoke(screen));
        screen.Build();
    }

    /// <summary>
    /// Read by whichever screen sits behind this one once it closes: after a reset
    /// it re-reads progress rather than keeping what the player just asked to lose.
    /// </summary>
    public bool ProgressWasReset { get; private set; }

    /// <summary>One settings category: its hub row and the page it opens.</summary>
    private sealed class Category
    {
        public ConfigOptionEntry row;
        public ISettingsPage page;
        public string title;
    }

    /// <summary>The hub list, and the category pages.</summary>
    private const float RowsTop = -170f;

    /// <summary>The full-height pages start clear of the title.</summary>
    private const float PagesTop = -150f;
    private const float RowStride = 80f;

    private static readonly Color WarnColor = new Color(0.95f, 0.38f, 0.33f);

    private readonly List<MonoBehaviour> rowTargets = new List<MonoBehaviour>();
    private readonly List<Category> categories = new List<Category>();
    private RectTransform rows;
    private TextMeshProUGUI title;
    private TextMeshProUGUI hint;

    private ConfigOptionEntry resetRow;
    private Category openCategory;

    /// <summary>The padding of the NES window around the worded rows.</summary>
    private const float WindowPad = 36f;

    private void Build()
    {
        title = Text(content, "Title", "OPTIONS", 64f, Gold,
            TextAlignmentOptions.Center, new Vector2(0.5f, 1f), new Vector2(0f, -40f),
            new Vector2(1400f, RowStride));

        rows = CodeUIBuilder.CreateRect(content, "Rows");
        CodeUIBuilder.Place(rows, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, RowsTop), new Vector2(VolumeBarEntry.RowWidth, 560f));

        // Three category rows that open their page, then Controls.
        AddCategory("Audio", SettingsPage.Audio(content));
        AddCategory("Gameplay", SettingsPage.Gameplay(content));
        AddCategory("Graphics", SettingsPage.Graphics(content));

        ControlsPage keysPage = ControlsPage.Create(content);
        CodeUIBuilder.Place((RectTransform)keysPage.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, PagesTop), new Vector2(1250f, 660f));
        AddCategory("Controls", keysPage, "CONTROLS",
            () => KeyBindingManager.Instance != null && KeyBindingManager.Instance.HasRebinds
                ? "CUSTOM"
                : string.Empty);

        resetRow = ConfigOptionEntry.Create(rows, "ResetProgress", "Reset Progress",
            ResetValue, _ => PressReset(), false);
        // The reset row goes one stride below the last category and leaves a gap row; its warning
        // text sits a further stride down.
        AddRow(resetRow, categories.Count + 1);

        var resetWarning = Text(rows, "ResetWarning",
            "Erases your unlocks, Renown, deeds, records, encyclopedia and saved run, and plays the tutorial again. Settings stay.",
            24f, DimText, TextAlignmentOptions.TopLeft, new Vector2(0f, 1f),
            new Vector2(0f, -(categories.Count + 2) * RowStride - 4f),
            new Vector2(VolumeBarEntry.RowWidth - 90f, 64f), wrap: true);
        resetWarning.color = DimText;

        hint = Text(content, "Hint", "Left / Right to change", 24f, DimText,
            TextAlignmentOptions.Left, new Vector2(0f, 0f), new Vector2(60f, 52f),
            new Vector2(900f, 32f));
        hint.gameObject.SetActive(false);

        BackButton("BACK");

        NesWindow.Wrap(rows, WindowPad);

        // Each page's backing takes the window's style.
        foreach (var category in categories)
        {
            var root = category.page as Component;
            if (root != null)
            {
                NesWindow.Restyle(root.transform.Find("Backing")?.GetComponent<Image>(), 0f);
            }
        }

        // This assumes at least one row exists, because rowTargets[0] throws on an empty list.
        FocusRows(rowTargets[0]);
    }

    private void AddCategory(string name, SettingsPage page)
    {
        CodeUIBuilder.Place((RectTransform)page.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, RowsTop), new Vector2(SettingsPage.Width, page.Height));

        // The title is the page's own; a settings page row wears no value.
        AddCategory(name, page, page.Title, null);
    }

    private void AddCategory(string name, ISettingsPage page, string pageTitle, Func<string> value)
    {
        var category = new Category { page = page, title = pageTitle };
        // Capturing the category is safe because each call creates its own Category object.
        category.row = ConfigOptionEntry.Create(rows, name, name,
            value ?? (() => string.Empty), _ => OpenCategory(category), false);
        AddRow(category.row, categories.Count);
        categories.Add(category);
    }

    private void AddRow(Component row, float index)
    {
        CodeUIBuilder.Place((RectTransform)row.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -index * RowStride), new Vector2(VolumeBarEntry.RowWidth, RowStride));
        rowTargets.Add(row as MonoBehaviour);
    }

    private void FocusRows(MonoBehaviour hovered)
    {
        navTargets.Clear();
        navTargets.AddRange(rowTargets);
        var backButton = content.Find("BackButton")?.GetComponent<CodeUIButton>();
        if (backButton != null)
        {
            navTargets.Add(backButton);
        }

        RegisterNavigation(hovered);
    }

    /// <summary>Closes the options screen if it is open.</summary>
    public static void CloseNow()
    {
        instance?.Cancel();
    }

    /// <summary>
    /// Opens the open screen straight onto a category, named case-insensitively, and
    /// puts the cursor on the row <paramref name="rowId"/> names when it exists.
    /// </summary>
    public static void OpenAt(string categoryName, string rowId)
    {
        var screen = instance;
        // OpenAt does nothing when no screen is open or no row name matches, and the match is made
        // on the row's GameObject name.
        var category = screen?.categories.Find(c =>
            string.Equals(c.row.gameObject.name, categoryName, StringComparison.OrdinalIgnoreCase));
        if (category == null) { return; }

        screen.OpenCategory(category);

        // The cursor sits on the requested row rather than on the page's first.
        var wall = ConfigPanel.FindRow(category.page, rowId);
        if (wall != null && FieldCursorNavigator.HasInstance)
        {
            FieldCursorNavigator.Instance.ForceHover(wall, true);
        }
    }

    private void OpenCategory(Category category)
    {
        openCategory = category;
        category.page.Open();

        rows.gameObject.SetActive(false);
        hint.gameObject.SetActive(false);
        title.text = category.title;

        var focus = FieldCursorNavigator.HasInstance ? FieldCursorNavigator.Instance : null;
        if (focus == null)
        {
            return;
        }

        focus.SetHoverTargets(category.page.HoverTargets);
        if (category.page.HoverTargets.Count > 0)
        {
            focus.ForceHover(category.page.HoverTargets[0], true);
        }
    }

    private void CloseCategory()
    {
        var category = openCategory;
        if (category == null) { return; }

        openCategory = null;
        category.page.Close();

        rows.gameObject.SetActive(true);
        hint.gameObject.SetActive(false);
        title.text = "OPTIONS";

        // Save what the page changed, then go back onto the category's own row with
        // its value refreshed.
        ProfileService.FlushIfDirty();
        // The row is refreshed before focus returns so that values such as CUSTOM reflect any
        // rebinds.
        category.row.Refresh();
        FocusRows(category.row);
    }

    private string ResetValue()
    {
        if (resetArmed)
        {
            return $"<color=#{Hex(WarnColor)}>PRESS AGAIN</color>";
        }

        return resetDone ? "DONE" : string.Empty;
    }

    private void PressReset()
    {
        if (!resetArmed)
        {
            resetArmed = true;
            armedAt = Time.unscaledTime;
            resetDone = false;
            UiSounds.Confirm();
            return;
        }

        resetArmed = false;
        ProfileService.ResetProgress();
        // Queue the tutorial again.
        TutorialTips.ResetSeen();
        // Progress, tutorial state and the saved run are cleared together, and settings are left
        // alone.
        RunSaveService.DeleteSave();
        resetDone = true;
        ProgressWasReset = true;
        UiSounds.Confirm();
    }

    /// <summary>The arming only means something pressed a moment ago; leaving is
    /// one way to make that stop being true.</summary>
    private void Disarm()
    {
        if (!resetArmed) { return; }
        resetArmed = false;
        resetRow.Refresh();
    }

    private const float ArmSeconds = 5f;

    private bool resetArmed;
    private float armedAt;
    private bool resetDone;

    protected override void Update()
    {
        if (closing) { return; }

        if (resetArmed)
        {
            // Moving the cursor off the reset row, or waiting too long, lets the
            // arming lapse.
            var hover = FieldCursorNavigator.HasInstance ? FieldCursorNavigator.Instance.CurrentHover : null;
            // A null hover does not count as elsewhere, so the arming survives while the cursor is
            // missing.
            bool elsewhere = hover is MonoBehaviour mb && mb != null && mb != resetRow;
            if (elsewhere || Time.unscaledTime - armedAt > ArmSeconds)
            {
                Disarm();
            }
        }

        // No Cancel while a binding is waiting for its key: the key belongs to
        // the rebind.
        if (KeyBindingManager.IsCapturing) { return; }

        bool backPressed = KeyBindingManager.Instance != null &&
                           KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        if (!backPressed && CursorModeService.GetMouseButtonDown(1))
        {
            backPressed = true;
        }
        if (!backPressed) { return; }

        // Back first closes an open category page; only a press from the hub closes the whole
        // screen.
        if (openCategory != null)
        {
            UiSounds.Cancel();
            CloseCategory();
            return;
        }

        Cancel();
    }

    protected override void OnClosing()
    {
        // Any open page is closed before the final flush, so its changes are included in what gets
        // saved.
        openCategory?.page.Close();
        ProfileService.FlushIfDirty();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The static is cleared only when it points at this screen, so a stale destroy cannot
        // unset a newer screen.
        if (instance == this) { instance = null; }
    }
}
