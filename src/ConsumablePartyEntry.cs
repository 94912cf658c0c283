using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One member on the Items page's party list, the targets of a consumable: their name, HP and
/// MP. While the panel asks for a member the cursor on one points the finger at it, and
/// Confirm or a click uses the chosen item on them. The row's parts are its child texts named
/// Name, HP and MP, and the rect named FingerAnchor (the row itself when it has none).
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class ConsumablePartyEntry : MonoBehaviour, IHoverTarget
{
    private static readonly Color Highlight = new Color(1f, 1f, 1f, 0.12f);

    private TextMeshProUGUI nameText;
    private TextMeshProUGUI hpText;
    private TextMeshProUGUI mpText;
    private Image background;
    private Color backgroundColor;
    private HoverButton button;
    private ConsumablesPanelManager manager;
    private RectTransform fingerAnchor;

    public PartyMember Member { get; private set; }

    /// <summary>Where the finger points at this member.</summary>
    public RectTransform FingerAnchor => fingerAnchor != null ? fingerAnchor : (RectTransform)transform;

    public void Initialize(PartyMember member, ConsumablesPanelManager owner)
    {
        Member = member;
        manager = owner;
        FindParts();
        if (nameText != null) nameText.text = member?.Name ?? string.Empty;
        if (member != null)
        {
            if (hpText != null) hpText.text = $"HP {Mathf.CeilToInt(member.CurrHP)}/{Mathf.CeilToInt(member.GetFinalStat("maxhp"))}";
            if (mpText != null) mpText.text = $"MP {Mathf.CeilToInt(member.CurrMP)}/{Mathf.CeilToInt(member.GetFinalStat("maxmp"))}";
        }

        if (button == null && !TryGetComponent(out button)) button = gameObject.AddComponent<HoverButton>();
        button.transition = Selectable.Transition.None;
        button.onClick.RemoveListener(Use);
        button.onClick.AddListener(Use);
    }

    private void Use()
    {
        manager?.UseItemOnMember(this);
    }

    /// <summary>Members take picks only while the panel asks for one.</summary>
    public void SetInteractable(bool interactable)
    {
        if (button != null) button.interactable = interactable;
    }

    /// <summary>Marks the member the finger is on.</summary>
    public void SetSelectionHighlight(bool on)
    {
        if (background != null) background.color = on ? Highlight : backgroundColor;
        NesWindow.Light(nameText, on);
    }

    private void FindParts()
    {
        foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            switch (text.name)
            {
                case "Name": nameText ??= text; break;
                case "HP": hpText ??= text; break;
                case "MP": mpText ??= text; break;
            }
        }
        if (nameText == null) nameText = GetComponentInChildren<TextMeshProUGUI>(true);
        foreach (RectTransform rect in GetComponentsInChildren<RectTransform>(true))
            if (rect.name == "FingerAnchor") fingerAnchor ??= rect;
        if (background == null)
        {
            background = GetComponent<Image>();
            if (background != null) backgroundColor = background.color;
        }
    }

    public void OnHovered()
    {
        manager?.NotifyPartyEntryHovered(this);
    }

    public void OnUnhovered()
    {
        manager?.NotifyPartyEntryUnhovered(this);
    }
}
