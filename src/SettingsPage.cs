/*
 * Builds the audio, gameplay and graphics settings pages in code from lists of SettingRow
 * descriptions. Build turns each row into a VolumeBarEntry or a ConfigOptionEntry and stacks them
 * 80 units apart from the top. It then sizes the page to Width by rows times stride and leaves it
 * inactive. Open activates the page and refreshes every row, and while it is active Update
 * refreshes them again every quarter second of unscaled time. DisplaySettings supplies the display
 * mode and resolution rows: it cycles through both and remembers a requested resolution until the
 * screen reports it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

// One stride down for each row, rather than a layout group, because positions are needed before
// the page has ever been opened — the prepared menu measures the page to size its backing.

public sealed class SettingRow
{
    public string Id;
    public string Label;
    /// <summary>
    /// Chooses the branch in Build. Volume rows use GetVolume, SetVolume and Preview; option rows
    /// use Value and Step.
    /// </summary>
    public bool IsVolume;
    public Func<float> GetVolume;
    public Action<float> SetVolume;
    public Action Preview;
    public Func<string> Value;
    /// <summary>
    /// Receives a step direction. Build turns a direction of 0 into 1 before calling it.
    /// </summary>
    public Action<int> Step;
    /// <summary>
    /// For example, a volume of 0.5 reads "50%". A volume row without GetVolume reads "0%", and an
    /// option row without Value reads an empty string.
    /// </summary>
    public string Text => IsVolume ? Mathf.RoundToInt((GetVolume?.Invoke() ?? 0f) * 100f) + "%" : Value?.Invoke() ?? "";
}

public sealed class SettingRowList : List<SettingRow>
{
    public void AddVolume(string name, string label, Func<float> get, Action<float> set, Action preview)
        => Add(new SettingRow { Id = name, Label = label, IsVolume = true, GetVolume = get, SetVolume = set, Preview = preview });

    /// <summary>
    /// Leaves IsVolume false, so Build makes a ConfigOptionEntry for the row.
    /// </summary>
    public void AddOption(string name, string label, Func<string> value, Action<int> act)
        => Add(new SettingRow { Id = name, Label = label, Value = value, Step = act });
}

public class SettingsPage : MonoBehaviour, ISettingsPage
{
    public const float RowStride = 80f;
    private static readonly Color BackingColor = new Color(0f, 0f, 0f, 0.86f);
    private const float BackingPadding = 40f;
    /// <summary>
    /// The rows in placement order, top to bottom.
    /// </summary>
    public IReadOnlyList<MonoBehaviour> HoverTargets => rows;
    public static float Width => VolumeBarEntry.RowWidth;
    /// <summary>
    /// For example, the three audio rows give 3 × 80 = 240.
    /// </summary>
    public float Height => rows.Count * RowStride;

    public string Title { get; private set; }
    /// <summary>
    /// Finish leaves every built page inactive, so a new page reports closed until Open.
    /// </summary>
    public bool IsOpen => gameObject.activeSelf;

    private const float RefreshSeconds = .25f;

    private readonly List<MonoBehaviour> rows = new List<MonoBehaviour>();
    /// <summary>
    /// Unscaled time of the next refresh. It starts at 0, so the first Update after opening
    /// refreshes at once.
    /// </summary>
    private float nextRefresh;

    public static SettingsPage Audio(Transform parent)
        => Build(parent, "AudioPage", "AUDIO", AudioRows());

    public static List<SettingRow> AudioRows()
    {
        var rows = new SettingRowList();
        rows.AddVolume("SoundVolume", "Sound", () => SoundSettings.SoundVolume, SoundSettings.SetSoundVolume, () => SoundPlayer.Play("battle/hit"));
        rows.AddVolume("MenuSoundVolume", "Menu Sounds", () => SoundSettings.MenuSoundVolume, SoundSettings.SetMenuSoundVolume, UiSounds.Confirm);
        rows.AddVolume("MusicVolume", "Music", () => SoundSettings.MusicVolume, SoundSettings.SetMusicVolume, null);
        return rows;
    }

    public static SettingsPage Gameplay(Transform parent)
        => Build(parent, "GameplayPage", "GAMEPLAY", GameplayRows());

    public static List<SettingRow> GameplayRows()
    {
        var rows = new SettingRowList();
        // On/off rows ignore the direction and simply flip. Enum rows pass the direction to Step
        // so they can cycle both ways.
        rows.AddOption("IntentNumbers", "Intent Numbers", () => BattleIntentReadouts.Enabled ? "ON" : "OFF", _ => BattleIntentReadouts.SetEnabled(!BattleIntentReadouts.Enabled));
        rows.AddOption("IntentEffects", "Intent Effects", () => BattleIntentReadouts.EffectsEnabled ? "ON" : "OFF", _ => BattleIntentReadouts.SetEffectsEnabled(!BattleIntentReadouts.EffectsEnabled));
        rows.AddOption("IntentLines", "Intent Lines", () => BattleFingersManager.IntentLinesEnabled ? "ON" : "OFF", _ => BattleFingersManager.SetIntentLinesEnabled(!BattleFingersManager.IntentLinesEnabled));
        rows.AddOption("ControllerIcons", "Controller Icons", () => GamepadInput.IconsId(GamepadInput.Icons).ToUpperInvariant(), d => GamepadInput.SetIcons(Step(GamepadInput.Icons, d)));
        rows.AddOption("ScreenShake", "Screen Shake", () => BattleStage.ScreenShakeEnabled ? "ON" : "OFF", _ => BattleStage.SetScreenShakeEnabled(!BattleStage.ScreenShakeEnabled));
        rows.AddOption("UiBounce", "Menu Bounce", () => UiBounce.Id(UiBounce.Current).ToUpperInvariant(), d => UiBounce.Set(Step(UiBounce.Current, d)));
        rows.AddOption("AdvancedTooltips", "Advanced Tooltips", () => DamageBreakdowns.Enabled ? "ON" : "OFF", _ => DamageBreakdowns.SetEnabled(!DamageBreakdowns.Enabled));
        rows.AddOption("SwapEnemyBars", "Swap HP/Charge Bars", () => BattleView.SwapEnemyBars ? "ON" : "OFF", _ => BattleView.SetSwapEnemyBars(!BattleView.SwapEnemyBars));
        rows.AddOption("BackRowBars", "Back Row Bars", () => UnderBarGhost.Shown ? "ON" : "OFF", _ => UnderBarGhost.SetShown(!UnderBarGhost.Shown));
        rows.AddOption("RememberCursor", "Remember Cursor", () => CommandMenu.RememberCursorEnabled ? "ON" : "OFF", _ => CommandMenu.SetRememberCursorEnabled(!CommandMenu.RememberCursorEnabled));
        // This row exists only with DevTools enabled, so the gameplay row count and Height depend
        // on that flag.
        if (DevTools.Enabled)
            rows.AddOption("JobMastery", "Job Mastery", () => JobMastery.Enabled ? "ON" : "OFF", _ => JobMastery.SetEnabled(!JobMastery.Enabled));
        return rows;
    }

    public static SettingsPage Graphics(Transform parent)
        => Build(parent, "GraphicsPage", "GRAPHICS", GraphicsRows());

    public static List<SettingRow> GraphicsRows()
    {
        var rows = new SettingRowList();

        rows.AddOption("DisplayMode", "Display Mode", () => DisplaySettings.ModeName(Screen.fullScreenMode), DisplaySettings.StepMode);
        rows.AddOption("Resolution", "Resolution", DisplaySettings.ResolutionText, DisplaySettings.StepResolution);
        rows.AddOption("VSync", "VSync", () => PowerSaver.VSync ? "ON" : "OFF", _ => PowerSaver.SetVSync(!PowerSaver.VSync));
        rows.AddOption("FrameRate", "Frame Rate", () => PowerSaver.FrameRateId(PowerSaver.FrameRate).ToUpperInvariant(), d => PowerSaver.SetFrameRate(Step(PowerSaver.FrameRate, d)));
        rows.AddOption("BatterySaver", "Battery Saver", () => PowerSaver.BatterySaver ? "ON" : "OFF", _ => PowerSaver.SetBatterySaver(!PowerSaver.BatterySaver));
        // The HUD row steps through HudPacks.Step rather than the generic Step, then calls
        // HudSwitch.Changed after storing the choice.
        rows.AddOption("BattleHud", "Battle HUD", () => HudPacks.Label(HudPacks.Chosen), d => { HudPacks.SetChosen(HudPacks.Step(d)); HudSwitch.Changed(); });
        rows.AddOption("FoeCharge", "Foe Charge", () => SmashHud.FoeChargeOverHead ? "OVER HEAD" : "RING", _ => SmashHud.SetFoeChargeOverHead(!SmashHud.FoeChargeOverHead));
        rows.AddOption("AbilityMenu", "Ability Menu", () => SmashAbilityMenu.Id(SmashAbilityMenu.Chosen).ToUpperInvariant(), d => SmashAbilityMenu.SetChosen(Step(SmashAbilityMenu.Chosen, d)));
        // This row is added only when StorySwitch.Available is true.
        if (StorySwitch.Available)
            rows.AddOption("AnimalFantasy", "Animal Fantasy", () => StorySwitch.Enabled ? "ON" : "OFF", _ => StorySwitch.SetEnabled(!StorySwitch.Enabled));
        return rows;
    }

    private static SettingsPage Create(Transform parent, string name, string title)
    {
        // No content size fitter - its callbacks return early until the rect is active, the
        // shared FieldMenuCodeUI wiring does not re-measure once it is, and every row piles on y = 0.
        var rect = CodeUIBuilder.CreateRect(parent, name);
        var page = rect.gameObject.AddComponent<SettingsPage>();
        page.Title = title;

        // A solid black plate under the rows, the same colour and bleed the submenus use.
        var backing = (Graphic)CodeUIBuilder.CreatePanel(rect, "Backing", BackingColor);
        // The two offsets push the backing's edges 40 units past its anchors on every side.
        backing.rectTransform.offsetMin = new Vector2(-BackingPadding, -BackingPadding);
        backing.rectTransform.offsetMax = new Vector2(BackingPadding, BackingPadding);
        return page;
    }

    private SettingsPage Finish()
    {
        // The prepared menu measures this, and an empty content size fitter is not an answer.
        ((RectTransform)transform).sizeDelta = new Vector2(Width, Height);
        // Built pages stay hidden until Open is called.
        gameObject.SetActive(false);
        return this;
    }

    private static SettingsPage Build(Transform parent, string name, string title, List<SettingRow> rows)
    {
        var page = Create(parent, name, title);
        foreach (var r in rows)
            if (r.IsVolume)
                page.Place(VolumeBarEntry.Create(page.transform, r.Id, r.Label, r.GetVolume, r.SetVolume, r.Preview));
            else
            {
                var step = r.Step;
                // A direction of 0 is passed on as 1, so a press with no direction steps forward.
                page.Place(ConfigOptionEntry.Create(page.transform, r.Id, r.Label, r.Value, d => step(d == 0 ? 1 : d), true));
            }
        return page.Finish();
    }

    // The rows of a page by name, and nothing beyond them - the shell's own tabs are not a
    // category, and a layout that named one would be ignored the way an unknown one is.
    public static List<SettingRow> RowsOf(string page)
        => page?.ToLowerInvariant() switch
        {
            "audio" => AudioRows(),
            "gameplay" => GameplayRows(),
            "graphics" => GraphicsRows(),
            _ => null
        };

    /// <summary>
    /// Each row is anchored at the top centre, and its y offset is read before the row is added.
    /// The first row lands at 0, the second at -80 and the third at -160.
    /// </summary>
    private void Place(MonoBehaviour row)
    {
        CodeUIBuilder.Place((RectTransform)row.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -rows.Count * RowStride), new Vector2(VolumeBarEntry.RowWidth, RowStride));
        rows.Add(row);
    }

    public void Open()
    {
        gameObject.SetActive(true);
        // Refreshing on open shows current values straight away instead of waiting up to a quarter
        // second.
        RefreshAll();
    }

    public void Close() => gameObject.SetActive(false);

    void Update()
    {
        // Unscaled time keeps the refresh running while the time scale is 0.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        RefreshAll();
    }

    private void RefreshAll()
    {
        foreach (var row in rows)
        {
            // Only these two entry types are refreshed; any other row is skipped.
            if (row is ConfigOptionEntry option) option.Refresh();
            else if (row is VolumeBarEntry volume) volume.Refresh();
        }
    }

    /// <summary>
    /// Treats the enum's values as 0 to count-1 in order. Adding count keeps the sum non-negative
    /// for a step of -1; for example, with count 3, value 0 and direction -1 the result is (0 - 1 +
    /// 3) % 3 = 2.
    /// </summary>
    private static T Step<T>(T value, int direction) where T : Enum
    {
        var count = Enum.GetValues(typeof(T)).Length;
        return (T)(object)(((int)(object)value + direction + count) % count);
    }
}

public static class DisplaySettings
{
    // Fullscreen, borderless, windowed.
    private static readonly FullScreenMode[] Modes =
    {
        FullScreenMode.ExclusiveFullScreen,
        FullScreenMode.FullScreenWindow,
        FullScreenMode.Windowed
    };

    // What Screen.SetResolution asked for, held here rather than trusted: the screen size
    // still reports the old value right after a change, so the value would walk itself back one notch.
    private static Vector2Int? requested;

    /// <summary>
    /// Every mode other than exclusive fullscreen and windowed, maximized window included, reads
    /// BORDERLESS.
    /// </summary>
    public static string ModeName(FullScreenMode mode) => mode switch
    {
        FullScreenMode.ExclusiveFullScreen => "FULLSCREEN",
        FullScreenMode.Windowed => "WINDOWED",
        _ => "BORDERLESS"
    };

    public static void StepMode(int direction)
    {
        var index = Array.IndexOf(Modes, Screen.fullScreenMode);
        if (index < 0) index = 1; // FullscreenWindow until it has toggled
        // For example, Windowed is index 2, and a step of +1 gives (2 + 1 + 3) % 3 = 0, which is
        // exclusive fullscreen.
        Screen.fullScreenMode = Modes[(index + direction + Modes.Length) % Modes.Length];
    }

    /// <summary>
    /// Returns the pending request until the screen size matches it, then drops the request and
    /// reports the screen size.
    /// </summary>
    private static Vector2Int Current
    {
        get
        {
            var now = new Vector2Int(Screen.width, Screen.height);
            // Back where Unity has it, the requested size has served its purpose.
            if (requested.HasValue && requested.Value == now) requested = null;
            return requested ?? now;
        }
    }

    public static string ResolutionText()
    {
        var size = Current;
        return $"{size.x} x {size.y}";
    }

    // Unity's own list repeats each size once per refresh rate; this is
    // one entry per size, smallest first, and it always includes the size already chosen.
    public static void StepResolution(int direction)
    {
        var size = Current;
        // For example, with 1280x720 and 1920x1080 listed and 1600x900 current, the list is those
        // three sorted by width then height, and the current size sits at index 1.
        var steps = Screen.resolutions
                          .Select(r => new Vector2Int(r.width, r.height))
                          .Append(size)
                          .Distinct()
                          .OrderBy(s => s.x).ThenBy(s => s.y)
                          .ToList();
        var index = steps.IndexOf(size);
        // Stepping wraps around, so +1 from the largest size goes to the smallest.
        var next = steps[(index + direction + steps.Count) % steps.Count];
        // The request is stored before SetResolution, so ResolutionText shows the new size
        // straight away.
        requested = next;
        Screen.SetResolution(next.x, next.y, Screen.fullScreenMode);
    }
}
