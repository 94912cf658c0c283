using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

// An invisible hover button that covers an EpithetTag's label: the text bounds plus a margin,
// left aligned and vertically centred on the label's pivot. Hovering it raises a pointer at
// the start of the text and shows the epithet note; clicking it cycles the pinned epithet
// (Epithets.CyclePinned) and refits the button to the new label.
public class FieldMenuEpithetButton : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    // Room between the name and the box edges.
    const float Margin = 8f;

    // The smallest box height before the margins are added.
    const float MinHeight = 40f;

    // The box never starts further left than this.
    const float NameButtonReach = 12f;

    RectTransform rect;
    EpithetTag epithetTag;
    FieldMenuPartyEntry card;
    bool hovered;
    RectTransform fingerAnchor;

    // The tag's button; creates one on the tag if absent and create is set.
    public static FieldMenuEpithetButton For(EpithetTag epithetTag, bool create)
    {
        // Without a label there is nothing to fit to, so no button is found or made.
        if (epithetTag == null || epithetTag.Label == null) return null;
        FieldMenuEpithetButton button = epithetTag.GetComponentInChildren<FieldMenuEpithetButton>(true);
        if (button != null || !create) return button;
        GameObject owner = new GameObject("Pin Epithet", typeof(RectTransform),
                                          typeof(CanvasRenderer), typeof(Image));
        // Kept inactive until SetShown(true), so a new button never shows or raycasts before it
        // has been fitted.
        owner.SetActive(false);
        owner.transform.SetParent(epithetTag.transform, false);
        Graphic graphic = owner.GetComponent<Image>();
        // Clear but still a raycast target, so the area is invisible yet still receives hover and
        // clicks.
        graphic.color = Color.clear;
        graphic.raycastTarget = true;
        // The tag's layout group must not resize the button.
        owner.AddComponent<LayoutElement>().ignoreLayout = true;
        button = owner.AddComponent<FieldMenuEpithetButton>();
        // The button is fully transparent: no transition and no navigation.
        HoverSelectable selectable = owner.AddComponent<HoverSelectable>();
        selectable.transition = Selectable.Transition.None;
        Navigation navigation = selectable.navigation;
        navigation.mode = Navigation.Mode.None;
        selectable.navigation = navigation;
        return button;
    }

    // The card's tag button, if there is one and it is active in the hierarchy.
    public static FieldMenuEpithetButton On(FieldMenuPartyEntry card)
    {
        FieldMenuEpithetButton epithetTagButton
            = For(card != null ? card.GetComponentInChildren<EpithetTag>(true) : null, create: false);
        // A button that exists but is hidden counts as absent, so callers only get a live one.
        if (epithetTagButton == null || !epithetTagButton.gameObject.activeInHierarchy) return null;
        return epithetTagButton;
    }

    // Like On, but syncs the card's tag button before reading it.
    public static FieldMenuEpithetButton SyncOn(FieldMenuPartyEntry card)
    {
        EpithetTag epithetTag = card != null ? card.GetComponentInChildren<EpithetTag>(true) : null;
        if (epithetTag == null) return null;
        // SyncButton runs before the lookup so the active check in On reflects the current state
        // rather than last frame's.
        epithetTag.SyncButton();
        return On(card);
    }

    // Whether the tag's button should be live: a non-empty label on the selected entry of a
    // member page, outside read-only inspect, inspect copies, the victory flow, job switch
    // and stat allocation sessions, and not on the battle screen.
    public static bool Belongs(EpithetTag epithetTag)
    {
        if (epithetTag == null || epithetTag.Label == null) return false;
        if (string.IsNullOrEmpty(epithetTag.Label.text)) return false; // Nothing to see past the name
        FieldMenuPartyEntry card = epithetTag.GetComponentInParent<FieldMenuPartyEntry>();
        FieldMenu menu = card != null ? FieldMenu.For(card) : null;
        return menu != null && card.partyMember != null
            && menu.selectedEntry == card && FieldMenu.IsMemberPage(menu.currentState)
            && !menu.IsReadOnlyInspect && !menu.IsInspectCopy && !menu.IsVictoryFlowActive
            && !menu.IsJobSwitchSession && !menu.IsStatAllocationSession
            && ScreenHost.Of(menu.gameObject) != GameScreen.Battle;
    }

    void Resolve()
    {
        if (rect == null) rect = transform as RectTransform;
        // The button is parented directly under the tag by For, so the tag is read from the parent
        // and not searched for.
        if (epithetTag == null && transform.parent != null)
            epithetTag = transform.parent.GetComponent<EpithetTag>();
        if (card == null) card = GetComponentInParent<FieldMenuPartyEntry>(true);
    }

    // The party member whose card this tag's button is on.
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
            // Unhovering first clears the pointer and restores the metadata; deactivating alone
            // would leave the note shown.
            if (hovered) OnUnhovered();
            gameObject.SetActive(false);
        }
    }

    // The hover region: the label's text bounds plus the margins, left aligned and vertically
    // centred on the label's pivot, at least as wide as the rest of the label. The finger
    // anchor covers the text part of it.
    public void Fit()
    {
        Resolve();
        TMP_Text text = epithetTag != null ? epithetTag.Label : null;
        if (text == null || !text.isActiveAndEnabled) return;
        // textBounds is stale until the mesh is rebuilt, and the label may have just been
        // refreshed.
        text.ForceMeshUpdate();
        Bounds bounds = text.textBounds;
        // An empty or unlaid-out label has zero width; the previous fit is kept rather than
        // collapsing the box.
        if (bounds.size.x <= 0f) return;
        // Left aligned, vertically centred on the name's own line.
        rect.anchorMin = rect.anchorMax = text.rectTransform.pivot;
        rect.pivot = new Vector2(0f, 0.5f);
        // Clamped so the box never reaches left past NameButtonReach. With bounds.min.x = 0 the
        // left edge is max(-8, 12) = 12.
        float left = Mathf.Max(bounds.min.x - Margin, NameButtonReach);
        // Width runs from the clamped left edge to 8 past the text. With text spanning 0 to 100
        // and left = 12, width is 108 - 12 = 96.
        float width = bounds.max.x + Margin - left;
        // With a 20 high line this gives max(40, 20) + 16 = 56.
        float height = Mathf.Max(MinHeight, bounds.size.y) + 2f * Margin;
        rect.anchoredPosition = new Vector2(left, bounds.center.y);
        // The box is widened to the label's remaining width so the whole label row hovers, while
        // the finger anchor keeps only the text width.
        rect.sizeDelta = new Vector2(Mathf.Max(width, text.rectTransform.rect.width - left), height);
        RectTransform finger = FingerAnchor;
        finger.pivot = new Vector2(0f, 0.5f);
        finger.anchorMin = finger.anchorMax = finger.pivot;
        finger.anchoredPosition = Vector2.zero;
        finger.sizeDelta = new Vector2(width, height);
    }

    // The point the finger rests on: the left end of the hover region.
    RectTransform FingerAnchor
    {
        get
        {
            if (fingerAnchor == null)
            {
                // An existing "Finger" child is reused so repeated setups do not stack anchors.
                Transform existing = transform.Find("Finger");
                fingerAnchor = existing != null
                    ? existing as RectTransform
                    : new GameObject("Finger", typeof(RectTransform)).transform as RectTransform;
                fingerAnchor.SetParent(transform, false);
            }
            return fingerAnchor;
        }
    }

    public void OnHovered()
    {
        Resolve();
        hovered = true;
        FieldMenuPointerManager.Instance?.ShowPointer(FingerAnchor, false, null, null, true);
        ShowNotes();
    }

    public void OnUnhovered()
    {
        Resolve();
        hovered = false;
        FieldMenuPointerManager.Instance?.ClearPointer(FingerAnchor);
        // Restores the metadata panel that the note replaced.
        FieldMenu.For(this)?.ShowMetaData();
    }

    void ShowNotes()
    {
        string notes = Epithets.TooltipText(Member);
        if (!string.IsNullOrEmpty(notes)) FieldMenu.For(this)?.ShowTooltip(notes);
    }

    /// <summary>
    /// The pointer can still be on this anchor when the button is disabled by a parent without
    /// SetShown(false).
    /// </summary>
    void OnDisable()
    {
        // Clears the pointer from this button's anchor.
        if (fingerAnchor != null) FieldMenuPointerManager.Instance?.ClearPointer(fingerAnchor);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Null event data is let through as a left click; other mouse buttons are ignored.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
        FieldMenu menu = FieldMenu.For(this);
        PartyMember member = Member;
        // Clicks during menu animation are dropped, which keeps the label from changing
        // mid-transition.
        if (menu == null || member == null || menu.IsAnimating) return;
        // When cycling changes nothing, the label and fit stay as they are.
        if (!Epithets.CyclePinned(member)) return;
        epithetTag?.Refresh();
        Fit();
        // Re-point the finger and the note at the refitted tag.
        if (hovered)
        {
            FieldMenuPointerManager.Instance?.ShowPointer(FingerAnchor, false, null, null, true);
            ShowNotes();
        }
    }
}
