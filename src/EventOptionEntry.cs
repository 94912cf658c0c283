using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One choice row on the event screen: its label, an optional icon before it and a tag after
/// it. The screen owns the cursor and tells the row when it holds it; the pointer moving onto
/// the row hands the cursor to it, and a click chooses it through <see cref="Button"/>.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class EventOptionEntry : MonoBehaviour, IPointerEnterHandler
{
    private const float IconSize = 48f;
    private const float IconGap = 14f;
    private const float Inset = 24f;

    [SerializeField] private Button button;
    [SerializeField] private TextMeshProUGUI label;
    [SerializeField] private Image icon;
    [SerializeField] private TextMeshProUGUI tag;

    private EventScreenController owner;
    private RectTransform fingerAnchor;
    private bool hovered;

    /// <summary>The row's position among the choices.</summary>
    public int Index { get; private set; }

    public Button Button => button;

    public TextMeshProUGUI Label => label;

    private RectTransform Rect => (RectTransform)transform;

    public void Initialize(EventScreenController controller, int index, string text)
    {
        owner = controller;
        Index = index;
        name = "Option " + index;
        if (label != null) label.text = text ?? string.Empty;
        if (icon != null) icon.gameObject.SetActive(false);
        if (tag != null) tag.gameObject.SetActive(false);
        Layout();
    }

    /// <summary>An icon before the label, tinted; none hides it.</summary>
    public void SetIcon(Sprite sprite)
    {
        SetIcon(sprite, Color.white);
    }

    public void SetIcon(Sprite sprite, Color color)
    {
        if (icon == null) return;
        icon.sprite = sprite;
        icon.color = color;
        icon.gameObject.SetActive(sprite != null);
        Layout();
    }

    /// <summary>The label's own colour; the cursor's light still shows over it.</summary>
    public void SetLabelColor(Color color)
    {
        if (label != null) NesWindow.SetRestingColor(label, color);
    }

    /// <summary>A short note at the row's right end.</summary>
    public void SetTag(string text, Color color)
    {
        if (tag == null) return;
        tag.text = text ?? string.Empty;
        tag.color = color;
        tag.gameObject.SetActive(!string.IsNullOrEmpty(text));
        Layout();
    }

    /// <summary>The list layout: the label reads from the left instead of the centre.</summary>
    public void AlignLeft()
    {
        if (label != null) label.alignment = TextAlignmentOptions.Left;
        Layout();
    }

    /// <summary>The row holds the cursor: the label lights and the finger points past its words.</summary>
    public void OnHovered()
    {
        hovered = true;
        NesWindow.Light(label, true);
        FieldMenuPointerManager.Instance?.ShowPointerAfterWords(Rect, label, ref fingerAnchor);
    }

    public void OnUnhovered()
    {
        if (!hovered) return;
        hovered = false;
        NesWindow.Light(label, false);
        FieldMenuPointerManager.Instance?.ClearPointerAt(Rect, fingerAnchor);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Under the keys the cursor stays where the keys put it.
        if (CursorModeService.IsKeyboardModeActive || owner == null) return;
        owner.HoverIndex(Index);
    }

    private void OnDisable()
    {
        if (hovered) OnUnhovered();
    }

    /// <summary>Fits the label between the icon (when shown) and the tag (when shown).</summary>
    private void Layout()
    {
        if (label == null) return;
        bool hasIcon = icon != null && icon.gameObject.activeSelf;
        bool hasTag = tag != null && tag.gameObject.activeSelf;
        float left = Inset + (hasIcon ? IconSize + IconGap : 0f);
        float right = Inset + (hasTag ? tag.GetPreferredValues(tag.text).x + IconGap : 0f);
        label.rectTransform.offsetMin = new Vector2(left, 0f);
        label.rectTransform.offsetMax = new Vector2(-right, 0f);
    }
}
