/*
 * A UI button that, on a left click, finds the scene's MapDoodleDrawer and calls its
 * ClearAllDoodles. Awake fills any unset references from an "Icon" child and the object's own
 * Image. OnEnable then loads the glyph, sets the backing colour and applies the tint. Pointer
 * enter and exit flip a hover flag that RefreshTint turns into the icon colour.
 */
using Map;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Clears the map's doodles when clicked.</summary>
/// <remarks>The glyph's art lives in StreamingAssets/Sprites/Icons/Input/ui/cleardoodles.png,
/// found by the shared InputIconLibrary; without it the icon is hidden.</remarks>
[RequireComponent(typeof(RectTransform))]
public class ClearDoodlesButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Glyph")]
    [Tooltip("File name (no extension) under StreamingAssets/Sprites/Icons/Input/ui. " +
        "Replace that PNG to change the art.")]
    [SerializeField] private string glyphName = "cleardoodles";

    [Header("UI References")]
    [SerializeField] private Image icon;
    [SerializeField] private Image background;

    [Header("Colors")]
    [SerializeField] private Color normalColor = new Color(1f, 1f, 1f, 0.75f);
    [SerializeField] private Color hoverColor = new Color(1f, 0.75f, 0.75f);
    [SerializeField] private Color backgroundColor = new Color(0f, 0f, 0f, 0.35f);

    private bool isPointerInside;

    private void Awake()
    {
        if (icon == null)
        {
            // If there is no "Icon" child, icon stays null, and every later use checks for that.
            icon = transform.Find("Icon")?.GetComponent<Image>();
        }
        if (background == null)
        {
            background = GetComponent<Image>();
        }
    }

    private void OnEnable()
    {
        if (icon != null)
        {
            icon.sprite = InputIconLibrary.GetIcon("ui", glyphName);
            // Hides the icon when the library finds no sprite, so Unity does not draw a plain
            // white box.
            icon.enabled = icon.sprite != null;
        }
        if (background != null)
        {
            background.color = backgroundColor;
        }
        RefreshTint();
    }

    private void OnDisable()
    {
        // Clears the hover flag because the exit event may never arrive while the button is
        // disabled; OnEnable's RefreshTint then starts from the normal colour.
        isPointerInside = false;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Null event data is let through, so a direct call with null still clears the doodles.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        // Finds the doodle drawer, inactive ones included, and clears its doodles.
        MapDoodleDrawer drawer = FindObjectOfType<MapDoodleDrawer>(true);
        if (drawer != null)
        {
            drawer.ClearAllDoodles();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isPointerInside = true;
        RefreshTint();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isPointerInside = false;
        RefreshTint();
    }

    private void RefreshTint()
    {
        if (icon != null)
        {
            icon.color = isPointerInside ? hoverColor : normalColor;
        }
    }
}
