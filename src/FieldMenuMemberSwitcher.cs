using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The party strip on a member's page: the fielded members' figures in a row on the open card,
/// the one shown lit, with the Previous Member and Next Member keys at its ends. It is the
/// mouse's way through the same cycle the keys take: a figure opens that member's page, an end
/// steps one member along. It draws above the card on a canvas of its own.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class FieldMenuMemberSwitcher : MonoBehaviour
{
    private const float SlotSize = 56f;
    private const float EndSize = 44f;
    private const float Gap = 6f;
    private const float CardInset = 10f;
    private static readonly Color Lit = new Color(1f, 1f, 1f, 1f);
    private static readonly Color Unlit = new Color(1f, 1f, 1f, 0.45f);

    private FieldMenu menu;
    private RectTransform area;
    private RectTransform strip;
    private Canvas canvas;
    private CanvasGroup group;
    private Image previousKey;
    private Image nextKey;
    private FieldMenuPartyEntry card;
    private readonly List<(PartyMember member, GameObject slot)> slots = new List<(PartyMember, GameObject)>();

    public bool IsShown { get; private set; }

    /// <summary>The member whose page is open.</summary>
    public PartyMember Current { get; private set; }

    /// <summary>The members on the strip, in cycle order.</summary>
    public IEnumerable<PartyMember> Members => slots.Select(s => s.member);

    /// <summary>The strip's Previous Member end.</summary>
    public GameObject PreviousEnd { get; private set; }

    /// <summary>The strip's Next Member end.</summary>
    public GameObject NextEnd { get; private set; }

    private RectTransform Rect => (RectTransform)transform;

    public static FieldMenuMemberSwitcher Create(FieldMenu menu, RectTransform contentArea)
    {
        var root = new GameObject("Member Switcher", typeof(RectTransform));
        root.SetActive(false);
        root.layer = 5;
        root.transform.SetParent(contentArea, false);
        var switcher = root.AddComponent<FieldMenuMemberSwitcher>();
        switcher.menu = menu;
        switcher.area = contentArea;

        switcher.canvas = root.AddComponent<Canvas>();
        switcher.canvas.overrideSorting = true;
        root.AddComponent<GraphicRaycaster>();
        switcher.group = root.AddComponent<CanvasGroup>();
        root.AddComponent<LayoutElement>().ignoreLayout = true;

        switcher.strip = CodeUIBuilder.CreateRect(root.transform, "Strip");
        HorizontalLayoutGroup row = switcher.strip.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.spacing = Gap;
        row.childAlignment = TextAnchor.MiddleRight;
        row.childControlWidth = false;
        row.childControlHeight = false;
        row.childForceExpandWidth = false;
        row.childForceExpandHeight = false;

        switcher.PreviousEnd = switcher.End("Previous", -1, out switcher.previousKey);
        switcher.NextEnd = switcher.End("Next", 1, out switcher.nextKey);
        // Starts hidden; Show puts it on a card.
        switcher.group.alpha = 0f;
        return switcher;
    }

    private GameObject End(string name, int step, out Image key)
    {
        Button button = Clickable(strip, name, EndSize);
        button.onClick.AddListener(() => menu?.SwitchMember(step));
        key = CodeUIBuilder.CreatePanel(button.transform, "Key", Color.white, true, false);
        key.preserveAspect = true;
        return button.gameObject;
    }

    private static Button Clickable(Transform parent, string name, float size)
    {
        Image hit = CodeUIBuilder.CreatePanel(parent, name, new Color(0f, 0f, 0f, 0f), false, true);
        hit.rectTransform.sizeDelta = new Vector2(size, size);
        Button button = hit.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        Navigation navigation = button.navigation;
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;
        return button;
    }

    /// <summary>Puts the strip on <paramref name="selected"/>'s card, one figure for each of <paramref name="entries"/>.</summary>
    public void Show(List<FieldMenuPartyEntry> entries, FieldMenuPartyEntry selected)
    {
        if (selected == null || entries == null) { Hide(); return; }
        Current = selected.partyMember;

        List<PartyMember> members = entries.Where(e => e != null && e.partyMember != null).Select(e => e.partyMember).ToList();
        if (!members.SequenceEqual(Members)) Rebuild(members);
        foreach (var (member, slot) in slots)
        {
            Image figure = slot.transform.Find("Sprite")?.GetComponent<Image>();
            if (figure == null) continue;
            // A member's look follows their job, which may have changed since the strip was built.
            figure.sprite = PartyArt.IdleSprite(member);
            figure.color = member == Current ? Lit : Unlit;
        }

        gameObject.SetActive(true);
        card = selected;
        FitTo(selected);
        RefreshKeys();
        group.alpha = 1f;
        group.blocksRaycasts = true;
        IsShown = true;
    }

    public void Hide()
    {
        IsShown = false;
        if (group != null)
        {
            group.alpha = 0f;
            group.blocksRaycasts = false;
        }
        gameObject.SetActive(false);
    }

    /// <summary>The figure a member has on the strip, or null.</summary>
    public GameObject SlotFor(PartyMember member)
    {
        foreach (var (held, slot) in slots)
            if (held == member) return slot;
        return null;
    }

    private void Rebuild(List<PartyMember> members)
    {
        foreach (var (_, slot) in slots)
            if (slot != null)
            {
                slot.transform.SetParent(null, false);
                Destroy(slot);
            }
        slots.Clear();

        foreach (PartyMember member in members)
        {
            Button button = Clickable(strip, "Slot " + member.Name, SlotSize);
            PartyMember target = member;
            button.onClick.AddListener(() => menu?.SwitchToMember(target));
            Image figure = CodeUIBuilder.CreatePanel(button.transform, "Sprite", Color.white, true, false);
            figure.sprite = PartyArt.IdleSprite(member);
            figure.preserveAspect = true;
            slots.Add((member, button.gameObject));
        }
        // The ends stay at either end of the row.
        PreviousEnd.transform.SetAsFirstSibling();
        NextEnd.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Lays the switcher over the card and the strip along the card's lower right, inset from
    /// its edge, drawing one step above whatever canvas the card draws on.
    /// </summary>
    private void FitTo(FieldMenuPartyEntry card)
    {
        var cardRect = (RectTransform)card.transform;
        var corners = new Vector3[4];
        cardRect.GetWorldCorners(corners);
        Vector2 min = area.InverseTransformPoint(corners[0]);
        Vector2 max = area.InverseTransformPoint(corners[2]);
        Rect.anchorMin = Rect.anchorMax = new Vector2(0.5f, 0.5f);
        Rect.pivot = new Vector2(0.5f, 0.5f);
        Rect.sizeDelta = max - min;
        Rect.anchoredPosition = (min + max) * 0.5f - area.rect.center;

        float width = (slots.Count * SlotSize) + (2 * EndSize) + ((slots.Count + 1) * Gap);
        strip.anchorMin = strip.anchorMax = new Vector2(1f, 0f);
        strip.pivot = new Vector2(1f, 0f);
        strip.sizeDelta = new Vector2(width, SlotSize);
        strip.anchoredPosition = new Vector2(-CardInset, CardInset);

        Canvas under = card.GetComponentInParent<Canvas>();
        canvas.sortingOrder = (under != null ? under.sortingOrder : 0) + 1;
    }

    private void LateUpdate()
    {
        if (!IsShown) return;
        // The card may still be sliding into place: the strip keeps to it.
        if (card != null) FitTo(card);
        RefreshKeys();
    }

    /// <summary>The ends show the keys of the device in use.</summary>
    private void RefreshKeys()
    {
        InputIconLibrary.Apply(previousKey, KeyBindingManager.GameAction.PreviousMember);
        InputIconLibrary.Apply(nextKey, KeyBindingManager.GameAction.NextMember);
    }
}
