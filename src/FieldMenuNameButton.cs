using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// An invisible hover button hugging a member card's name: the letters plus a margin, left aligned
// and vertically centred on the label. It shows only on the open member's page, where renaming is
// allowed. Hovering lights the name and points the finger at it; Confirm or a click opens the name
// entry grid, and the menu hears the new name when the grid closes.
public class FieldMenuNameButton : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    // Room between the letters and the box edges.
    const float Margin = 8f;

    // The smallest box height before the margins are added.
    const float MinHeight = 40f;

    const string Note = "Rename this member.";

    RectTransform rect;
    FieldMenuPartyEntry card;
    bool hovered;

    // The card's name button; creates one on the name label if absent and create is set.
    public static FieldMenuNameButton For(FieldMenuPartyEntry entry, bool create)
    {
        TMP_Text label = entry != null ? entry.NameLabel : null;
        if (label == null) return null;
        FieldMenuNameButton button = label.GetComponentInChildren<FieldMenuNameButton>(true);
        if (button != null || !create) return button;
        GameObject owner = new GameObject("Rename", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        // Kept inactive until SetShown(true), so a new button never shows or raycasts before it has
        // been fitted.
        owner.SetActive(false);
        owner.transform.SetParent(label.transform, false);
        Graphic graphic = owner.GetComponent<Image>();
        // Clear but still a raycast target: invisible, yet it takes hover and clicks.
        graphic.color = Color.clear;
        graphic.raycastTarget = true;
        owner.AddComponent<LayoutElement>().ignoreLayout = true;
        button = owner.AddComponent<FieldMenuNameButton>();
        HoverSelectable selectable = owner.AddComponent<HoverSelectable>();
        selectable.transition = Selectable.Transition.None;
        Navigation navigation = selectable.navigation;
        navigation.mode = Navigation.Mode.None;
        selectable.navigation = navigation;
        return button;
    }

    void Resolve()
    {
        if (rect == null) rect = transform as RectTransform;
        if (card == null) card = GetComponentInParent<FieldMenuPartyEntry>(true);
    }

    // The party member whose card this name button is on.
    public PartyMember Member
    {
        get { Resolve(); return card != null ? card.partyMember : null; }
    }

    // Shows and fits the button, or hides it (ending any hover).
    public void SetShown(bool shown)
    {
        if (shown)
        {
            Resolve();
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            Fit();
        }
        else if (gameObject.activeSelf)
        {
            if (hovered) OnUnhovered();
            gameObject.SetActive(false);
        }
    }

    // The hover region: the name's letters plus the margins, left aligned and vertically centred
    // on the label's pivot.
    public void Fit()
    {
        Resolve();
        TMP_Text text = card != null ? card.NameLabel : null;
        if (text == null || !text.isActiveAndEnabled) return;
        // textBounds is stale until the mesh is rebuilt, and the name may have just changed.
        text.ForceMeshUpdate();
        Bounds bounds = text.textBounds;
        // An empty or unlaid-out name keeps the previous fit rather than collapsing the box.
        if (bounds.size.x <= 0f) return;
        rect.anchorMin = rect.anchorMax = text.rectTransform.pivot;
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(bounds.min.x - Margin, bounds.center.y);
        rect.sizeDelta = new Vector2(bounds.size.x + 2f * Margin, Mathf.Max(MinHeight, bounds.size.y) + 2f * Margin);
    }

    public void OnHovered()
    {
        Resolve();
        hovered = true;
        NesWindow.Light(card != null ? card.NameLabel : null, true);
        FieldMenuPointerManager.Instance?.ShowPointer(rect, false);
        FieldMenu menu = FieldMenu.For(this);
        if (menu != null && !menu.IsHoverBlocked) menu.ShowTooltip(Note);
    }

    public void OnUnhovered()
    {
        Resolve();
        hovered = false;
        NesWindow.Light(card != null ? card.NameLabel : null, false);
        FieldMenuPointerManager.Instance?.ClearPointer(rect);
        FieldMenu menu = FieldMenu.For(this);
        if (menu != null && !menu.IsHoverBlocked) menu.ShowMetaData();
    }

    void OnDisable()
    {
        if (hovered) OnUnhovered();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Null event data is let through as a left click; other mouse buttons are ignored.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
        FieldMenu menu = FieldMenu.For(this);
        PartyMember member = Member;
        // Clicks while the menu moves, or where naming is not allowed, do nothing.
        if (menu == null || member == null || menu.IsAnimating || !menu.CanRename) return;
        UiSounds.Open();
        NameEntryWindow.Open(member, name => menu.OnRenameClosed(this, member, name));
    }
}
