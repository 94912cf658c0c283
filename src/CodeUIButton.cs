using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The hover face of a code-built button (<see cref="CodeUIBuilder.CreateButton"/>):
/// its background takes the highlight colour while the pointer or the cursor is on
/// it, and the screen that owns it hears of each hover through
/// <see cref="Hovered"/> and <see cref="Unhovered"/>. The click itself is the
/// <see cref="HoverButton"/> beside it.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class CodeUIButton : MonoBehaviour, IHoverTarget
{
    /// <summary>Raised each time the button is hovered.</summary>
    public Action Hovered;

    /// <summary>Raised each time the hover leaves the button.</summary>
    public Action Unhovered;

    private Image background;
    private Color normalColor;
    private Color highlightColor;
    private bool hovered;

    /// <summary>The button's caption.</summary>
    public TextMeshProUGUI Label { get; private set; }

    /// <summary>
    /// Sets the background, the caption and the two background colours; the background
    /// shows the colour of the state the button is in now.
    /// </summary>
    public void Configure(Image background, TMP_Text label, Color normal, Color highlight)
    {
        this.background = background;
        Label = label as TextMeshProUGUI;
        normalColor = normal;
        highlightColor = highlight;
        if (this.background != null) this.background.color = hovered ? highlight : normal;
    }

    public void OnHovered()
    {
        hovered = true;
        if (background != null) background.color = highlightColor;
        Hovered?.Invoke();
    }

    public void OnUnhovered()
    {
        hovered = false;
        if (background != null) background.color = normalColor;
        Unhovered?.Invoke();
    }
}
