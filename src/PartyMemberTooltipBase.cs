using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A hover spot on a party member's card (level, job, job level, personality, backstory): the
/// cursor or the pointer on it puts the member's line in the menu's info box, and leaving it
/// brings the menu's own read-out back. The member is the one the card around it shows.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public abstract class PartyMemberTooltipBase : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler
{
    private RectTransform Rect => (RectTransform)transform;

    /// <summary>The line to show for <see cref="Member"/>.</summary>
    protected abstract string GetTooltipText();

    /// <summary>The member of the card this spot sits on; a recruit card's recruit otherwise.</summary>
    public PartyMember Member
    {
        get
        {
            FieldMenuPartyEntry entry = GetComponentInParent<FieldMenuPartyEntry>(true);
            if (entry != null && entry.partyMember != null) return entry.partyMember;
            RecruitSlayMenu recruit = GetComponentInParent<RecruitSlayMenu>(true);
            return recruit != null ? recruit.CurrentRecruit : null;
        }
    }

    public void OnHovered()
    {
        FieldMenuPointerManager.Instance?.ShowPointer(Rect, false);
        Show(GetTooltipText());
    }

    public void OnUnhovered()
    {
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
        Restore();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A spot managed by a selectable hears the pointer through it.
        if (HoverSelectable.Manages(this) || CursorModeService.IsKeyboardModeActive) return;
        FieldCursorNavigator.NotifyPointerUsed();
        FieldMenuPointerManager.Instance?.ShowPointer(Rect);
        Show(GetTooltipText());
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this) || CursorModeService.IsKeyboardModeActive) return;
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
        Restore();
    }

    private void Show(string text)
    {
        FieldMenu fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null)
        {
            if (!fieldMenu.IsHoverBlocked) fieldMenu.ShowTooltip(text);
            return;
        }
        RecruitSlayMenu recruitSlay = GetComponentInParent<RecruitSlayMenu>(true);
        if (recruitSlay != null)
        {
            recruitSlay.ShowTooltip(text);
            return;
        }
        RecruitMenu.Instance?.ShowTooltip(text);
    }

    private void Restore()
    {
        FieldMenu fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null)
        {
            if (!fieldMenu.IsHoverBlocked) fieldMenu.ShowMetaData();
            return;
        }
        RecruitSlayMenu recruitSlay = GetComponentInParent<RecruitSlayMenu>(true);
        if (recruitSlay != null)
        {
            recruitSlay.ShowMetaData();
            return;
        }
        RecruitMenu.Instance?.ShowMetaData();
    }
}
