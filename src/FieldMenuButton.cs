using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Opens and closes the field menu by clicking it - the on-screen twin of the hotkey that
/// <see cref="FieldInputHandler"/> handles.</summary>
/// <remarks>The glyph art lives under StreamingAssets/Sprites/Icons/Input/ui/<see cref="glyphName"/>.png,
/// found by the shared InputIconLibrary; without it the icon is hidden.</remarks>
[RequireComponent(typeof(RectTransform))]
public class FieldMenuButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Glyph")]
    [Tooltip("File name (no extension) under StreamingAssets/Sprites/Icons/Input/ui. " +
        "Replace that PNG to change the art.")]
    [SerializeField] private string glyphName = "fieldmenu";

    [Header("UI References")]
    [Tooltip("The menu glyph.")]
    [SerializeField] private Image icon;
    [Tooltip("Optional backing plate.")]
    [SerializeField] private Image background;
    [Tooltip("Shows the key / controller button that does the same thing.")]
    [SerializeField] private Image promptIcon;

    [Header("Colors")]
    [SerializeField] private Color normalColor = new Color(1f, 1f, 1f, 0.75f);
    [SerializeField] private Color activeColor = Color.white;
    [SerializeField] private Color hoverColor = new Color(0.8f, 1f, 0.8f);
    [SerializeField] private Color backgroundColor = new Color(0f, 0f, 0f, 0.35f);
    [SerializeField] private Color backgroundActiveColor = new Color(0.25f, 0.5f, 0.25f, 0.7f);

    private bool isPointerInside;
    /// <summary>
    /// Starts false, so the first forced refresh always mounts the art.
    /// </summary>
    private bool lastPromptWasController;  // which prompt art is mounted, so polling only acts on a change
    private FieldInputHandler inputHandler;

    private static bool IsFieldMenuOpen =>
        FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy;

    private void Awake()
    {
        if (icon == null)
        {
            icon = transform.Find("Icon")?.GetComponent<Image>();
        }
        if (background == null)
        {
            background = GetComponent<Image>();
        }
        if (promptIcon == null)
        {
            promptIcon = transform.Find("Prompt")?.GetComponent<Image>();
        }
    }

    private void OnEnable()
    {
        if (icon != null)
        {
            icon.sprite = InputIconLibrary.GetIcon("ui", glyphName);
            icon.enabled = icon.sprite != null;
        }
        RefreshTint();
        RefreshPrompt(true);
        // Paired with the unsubscribe in OnDisable, so a disabled or destroyed button is not
        // called back.
        KeyBindingManager.BindingsChanged += OnBindingsChanged;
    }

    private void OnDisable()
    {
        isPointerInside = false;
        KeyBindingManager.BindingsChanged -= OnBindingsChanged;
    }

    private void OnBindingsChanged()
    {
        RefreshPrompt(true);
    }

    private void Update()
    {
        // Reflects open/closed state no matter HOW the menu opened or closed (this button included) without
        // every one of those transition paths having to poke this script.
        RefreshTint();
        // Not forced: this only remounts the art when the device has switched since the last
        // mount.
        RefreshPrompt(false);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A null event counts as a left click. Other buttons are ignored.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        // The handler is cached after the first successful find. A null result is searched again
        // on the next click.
        FieldInputHandler handler = ResolveInputHandler();
        // Same routing the keyboard hotkey uses.
        handler?.RequestFieldMenuToggle();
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

    private FieldInputHandler ResolveInputHandler()
    {
        if (inputHandler == null)
        {
            inputHandler = FindObjectOfType<FieldInputHandler>(true);
        }
        return inputHandler;
    }

    private void RefreshTint()
    {
        bool open = IsFieldMenuOpen;

        if (icon != null)
        {
            // Either hover or an open menu gives the cursor colour. hoverColor and activeColor are
            // not used by this tint.
            icon.color = (isPointerInside || open) ? NesWindow.CursorText : normalColor;
        }
        if (background != null)
        {
            // Checked every frame through IsFieldMenuOpen, which is false when there is no
            // FieldMenu instance.
            background.color = open ? NesWindow.Fill : backgroundColor;
        }
    }

    // Remounts the prompt art when the input device changes, or always when forced after a bindings change.
    private void RefreshPrompt(bool force)
    {
        if (promptIcon == null)
        {
            return;
        }
        bool controller = CursorModeService.UsingController;
        // Skips the remount when the device is unchanged, so polling from Update is cheap.
        if (!force && controller == lastPromptWasController)
        {
            return;
        }
        lastPromptWasController = controller;
        // The art shows whichever binding FieldMenu currently has, so it is forced after
        // BindingsChanged.
        InputIconLibrary.Apply(promptIcon, KeyBindingManager.GameAction.FieldMenu);
    }
}
