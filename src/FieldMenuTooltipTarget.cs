/*
 * Makes a UI element a hover target that shows its tooltip text in the menu that owns it, and
 * brings that menu's metadata view back when hover ends. Pointer enter and exit, and the OnHovered
 * and OnUnhovered calls, both lead to ShowTooltip and ShowMetaData. The pointer path is skipped
 * while keyboard mode is on or when HoverSelectable manages this target, and it tells both cursor
 * navigators that the pointer was used. Each show call goes to one receiver, tried in order: the
 * FieldMenu for this object, RecruitMenu.Instance, a parent RecruitSlayMenu, then
 * BattleInspectMenu.Instance.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FieldMenuTooltipTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IHoverTarget
{
    [TextArea]
    public string tooltipDescription;

    [Header("Optional Hover Highlight")]
    [SerializeField] private Image hoverBackground;
    [SerializeField] private Color hoverBackgroundNormalColor = new Color(1f, 1f, 1f, 0f);
    [SerializeField] private Color hoverBackgroundHoverColor = Color.white;

    private RectTransform CachedRectTransform => transform as RectTransform;

    /// <summary>
    /// Stores the colours and applies the normal one at once, so the background starts in its
    /// resting state.
    /// </summary>
    public void ConfigureHoverBackground(Image background, Color normalColor, Color hoverColor)
    {
        hoverBackground = background;
        hoverBackgroundNormalColor = normalColor;
        hoverBackgroundHoverColor = hoverColor;

        if (hoverBackground != null)
        {
            hoverBackground.color = hoverBackgroundNormalColor;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this))
        {
            return;
        }

        // Pointer events are ignored while keyboard navigation is active.
        if (CursorModeService.IsKeyboardModeActive)
        {
            return;
        }

        ApplyHoverVisual(true);

        // On pointer entry the field menu's pointer marker is moved onto this element.
        FieldMenuPointerManager.Instance?.ShowPointer(CachedRectTransform);
        ShowTooltip(usePointerMode: true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this))
        {
            return;
        }

        if (CursorModeService.IsKeyboardModeActive)
        {
            return;
        }

        ApplyHoverVisual(false);

        FieldMenuPointerManager.Instance?.ClearPointer(CachedRectTransform);
        ShowMetaData(usePointerMode: true);
    }

    public void OnHovered()
    {
        ApplyHoverVisual(true);

        FieldMenuPointerManager.Instance?.ShowPointer(CachedRectTransform, false);
        // Hover from navigation also scrolls the nearest parent ScrollRect so that this element is
        // brought into view.
        ScrollRectSnapToSelection.GetOrAdd(GetComponentInParent<ScrollRect>())?.SnapTo(CachedRectTransform);

        ShowTooltip(usePointerMode: false);
    }

    public void OnUnhovered()
    {
        ApplyHoverVisual(false);

        FieldMenuPointerManager.Instance?.ClearPointer(CachedRectTransform);
        ShowMetaData(usePointerMode: false);
    }

    private void ApplyHoverVisual(bool hovered)
    {
        // Without a configured background, hover changes neither the background nor the label.
        if (hoverBackground == null)
        {
            return;
        }

        // The background keeps its normal colour; hover is shown by lighting the label.
        hoverBackground.color = hoverBackgroundNormalColor;

        // Lighting goes to the first text under this object, inactive ones included.
        NesWindow.Light(GetComponentInChildren<TMP_Text>(true), hovered);
    }

    private void ShowTooltip(bool usePointerMode)
    {
        if (usePointerMode)
        {
            FieldCursorNavigator.NotifyPointerUsed();
            BattleCursorNavigator.NotifyPointerUsed();
        }

        FieldMenu fieldMenu = FieldMenu.For(this);
        // A FieldMenu that blocks hover takes the call and does nothing, and the other menus are
        // not tried.
        if (fieldMenu != null && fieldMenu.IsHoverBlocked)
        {
            return;
        }

        if (fieldMenu != null)
        {
            fieldMenu.ShowTooltip(tooltipDescription);
            return;
        }

        RecruitMenu recruitMenu = RecruitMenu.Instance;
        if (recruitMenu != null)
        {
            recruitMenu.ShowTooltip(tooltipDescription);
            return;
        }

        // The parent search includes inactive parents.
        RecruitSlayMenu recruitSlayMenu = GetComponentInParent<RecruitSlayMenu>(true);
        if (recruitSlayMenu != null)
        {
            recruitSlayMenu.ShowTooltip(tooltipDescription);
            return;
        }

        BattleInspectMenu.Instance?.ShowTooltip(tooltipDescription);
    }

    private void ShowMetaData(bool usePointerMode)
    {
        if (usePointerMode)
        {
            FieldCursorNavigator.NotifyPointerUsed();
            BattleCursorNavigator.NotifyPointerUsed();
        }

        FieldMenu fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null && fieldMenu.IsHoverBlocked)
        {
            return;
        }

        if (fieldMenu != null)
        {
            fieldMenu.ShowMetaData();
            return;
        }

        RecruitMenu recruitMenu = RecruitMenu.Instance;
        if (recruitMenu != null)
        {
            recruitMenu.ShowMetaData();
            return;
        }

        RecruitSlayMenu recruitSlayMenu = GetComponentInParent<RecruitSlayMenu>(true);
        if (recruitSlayMenu != null)
        {
            recruitSlayMenu.ShowMetaData();
            return;
        }

        BattleInspectMenu.Instance?.ShowMetaData();
    }
}
