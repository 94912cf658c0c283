/*
 * Shows one derived stat value and handles its hover highlight and tooltip in the field menu, the
 * recruit menus or the battle inspect menu. Hover arrives either from a HoverSelectable that calls
 * OnHovered and OnUnhovered directly, or from raw pointer events when no HoverSelectable manages
 * the entry and keyboard mode is off. isHovered keeps hover and unhover paired. A scope-wide
 * HoverStateOwnerGuard lets only the latest entry to claim hover clear the shared pointer and
 * metadata.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class DerivedStatEntry : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
{
    /// <summary>
    /// Every derived entry shares this scope, so only one of them counts as the hover owner at a
    /// time.
    /// </summary>
    private const string HoverScope = "ui.derived_stat_entries";
    private UnityEngine.Color baseColor = UnityEngine.Color.clear;
    public UnityEngine.Color hoverColor = new UnityEngine.Color(0.8f, 1f, 0.8f, 0.5f);

    [SerializeField] private TextMeshProUGUI statNameText;
    [SerializeField] private TextMeshProUGUI valueText;
    [SerializeField] private FieldMenuTooltipTarget tooltipTarget;
    [SerializeField] private Image backgroundImage;

    private string statKey;

    /// <summary>
    /// The raw stat value from the last SetValue, so callers need not parse the
    /// label text back.
    /// </summary>
    public float CurrentValue { get; private set; }

    /// <summary>
    /// The colour the value had before hover turned it yellow. OnUnhovered puts it back.
    /// </summary>
    private UnityEngine.Color previousColor;

    private bool isHovered = false;

    // Extra width given to the name label once at set-up.
    private const float NameRoom = 72f;
    // How far autosizing may shrink the name label, as a share of its full size.
    private const float MinNameShare = 0.6f;

    /// <summary>
    /// Both labels get a fixed size with no wrapping. The name label is then widened and allowed to
    /// autosize down to 60% of its full size, for example from 53.33 down to 32.
    /// </summary>
    private void Awake()
    {
        // Tooltips are shown from OnHovered rather than by the tooltip target itself.
        if (tooltipTarget != null)
            tooltipTarget.enabled = false;

        foreach (TextMeshProUGUI label in new[] { statNameText, valueText })
        {
            if (label == null) continue;
            BattleHudStyle.FixSize(label, 53.333332f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
        }

        if (statNameText != null)
        {
            // Raising offsetMax.x by 72 moves the right edge of the name label outward.
            statNameText.rectTransform.offsetMax += new Vector2(NameRoom, 0f);
            statNameText.enableAutoSizing = true;
            statNameText.fontSizeMax = 53.333332f;
            statNameText.fontSizeMin = 53.333332f * MinNameShare;
        }
    }

    public void Initialize(string key, string displayName)
    {
        statKey = key;

        if (statNameText != null)
            statNameText.text = displayName;

        if (backgroundImage != null) baseColor = backgroundImage.color;
        CoreStatEntry.ReserveFingerGutter(valueText);
    }

    public void SetValue(float value, bool highlight = false)
    {
        // CurrentValue is kept so ClearPreview can redraw the committed value. The highlight flag
        // chooses green over white.
        CurrentValue = value;
        valueText.text = Format(value);
        valueText.color = highlight ? Color.green : Color.white;
    }

    public void HighlightOnly(Color color)
    {
        valueText.color = color;
    }

    /// <summary>
    /// Changes only the text and colour, so CurrentValue still holds the committed value.
    /// </summary>
    public void SetPreview(float previewValue, Color color)
    {
        valueText.text = Format(previewValue);
        valueText.color = color;
    }

    public void ClearPreview()
    {
        // Redraws the committed value in white, which drops any highlight colour.
        SetValue(CurrentValue);
    }

    public void SetDescription(string description)
    {
        if (tooltipTarget != null)
            tooltipTarget.tooltipDescription = description;
    }

    public bool IsBaseStat()
    {
        return !Mathf.Approximately(CurrentValue, 0f);
    }

    /// <summary>
    /// Unhovering when disabled releases the pointer, metadata and guard if the entry goes away
    /// while it is hovered.
    /// </summary>
    void OnDisable() => OnUnhovered();

    public void MarkAsBaseStat()
    {
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A HoverSelectable that manages this entry delivers hover itself, so raw pointer events
        // are ignored here to avoid calling twice.
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        FieldCursorNavigator.NotifyPointerUsed(); BattleCursorNavigator.NotifyPointerUsed(); OnHovered();
    }

    public void OnPointerMove(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        // Move hovers again only when the entry is not already hovered, for example after keyboard
        // mode ends with the pointer still over the entry.
        if (CursorModeService.IsKeyboardModeActive || isHovered) return;
        OnHovered();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        OnUnhovered();
    }

    public void OnHovered()
    {
        if (isHovered) return;
        isHovered = true;
        HoverStateOwnerGuard.Claim(HoverScope, this);
        // The battle inspect menu uses battle fingers, and every other context uses the field menu
        // pointer.
        if (IsBattleInspectContext())
            BattleFingersManager.Instance?.ShowFinger(transform, transform as RectTransform);
        else
            FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
        NesWindow.Light(statNameText, true);

        if (tooltipTarget != null && !string.IsNullOrEmpty(tooltipTarget.tooltipDescription))
        {
            FieldMenu menu = FieldMenu.For(this); if (menu != null) menu.ShowTooltip(tooltipTarget.tooltipDescription);
            else if (RecruitMenu.Instance != null) { RecruitMenu.Instance.ShowTooltip(tooltipTarget.tooltipDescription); }
            else { var slay = GetComponentInParent<RecruitSlayMenu>(true); if (slay != null) slay.ShowTooltip(tooltipTarget.tooltipDescription); else BattleInspectMenu.Instance?.ShowTooltip(tooltipTarget.tooltipDescription); }
        }

        // The colour is saved only when it is not already yellow, so a repeated hover can't save
        // yellow as the colour to restore.
        if (valueText.color != Color.yellow)
        {
            previousColor = valueText.color;
        }

        valueText.color = Color.yellow;
    }

    public void OnUnhovered()
    {
        if (!isHovered) return;
        isHovered = false;
        // If another entry now owns the scope, the method stops here with isHovered already
        // cleared, so a later hover starts fresh.
        if (!HoverStateOwnerGuard.Release(HoverScope, this)) return;
        if (IsBattleInspectContext())
            BattleFingersManager.Instance?.ClearAllFingers();
        else
            FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        NesWindow.Light(statNameText, false);
        FieldMenu menuEnd = FieldMenu.For(this); if (menuEnd != null) menuEnd.ShowMetaData();
        else if (RecruitMenu.Instance != null) RecruitMenu.Instance.ShowMetaData();
        else { var slay = GetComponentInParent<RecruitSlayMenu>(true); if (slay != null) slay.ShowMetaData(); else BattleInspectMenu.Instance?.ShowMetaData(); }
        valueText.color = previousColor;
    }

    private static bool IsBattleInspectContext()
    {
        var menu = BattleInspectMenu.GetOrFindInstance();
        return menu != null && menu.gameObject.activeInHierarchy;
    }

    private string Format(float val)
    {
        // Display as integer if it's a clean whole number
        return Mathf.Approximately(val % 1, 0) ? ((int)val).ToString() : val.ToString("0.##");
    }

}
