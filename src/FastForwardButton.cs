/*
 * Button that cycles the battle speed level on a left click and shows that level through its glyph
 * and tints. It subscribes to speed-level and key-binding changes while enabled. Update polls the
 * input device so the prompt icon can swap between keyboard and controller art when the device
 * changes.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
public class FastForwardButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    [Header("UI References")]
    [Tooltip("The speed glyph. Swaps sprite/tint per speed level.")]
    [SerializeField] private Image icon;

    [Tooltip("Optional backing plate. Tinted per speed level.")]
    [SerializeField] private Image background;

    [Tooltip("Shows the keyboard key / controller button that does the same thing.")]
    [SerializeField] private Image promptIcon;

    [Header("Glyphs")]
    [Tooltip("File name (no extension) under StreamingAssets/Sprites/Icons/Input/ui for the normal/fast glyph. Replace that PNG to change the art.")]
    [SerializeField] private string fastGlyphName = "fastforward";

    [Tooltip("File name (no extension) under StreamingAssets/Sprites/Icons/Input/ui for the super-fast glyph.")]
    [SerializeField] private string superFastGlyphName = "fastforward2";

    [Header("Colors")]
    [SerializeField] private Color offColor = new Color(1f, 1f, 1f, 0.5f);
    [SerializeField] private Color onColor = Color.white;
    [SerializeField] private Color superColor = new Color(1f, 0.85f, 0.35f);
    [SerializeField] private Color hoverColor = new Color(0.8f, 1f, 0.8f);
    [SerializeField] private Color backgroundOffColor = new Color(0f, 0f, 0f, 0.35f);
    [SerializeField] private Color backgroundOnColor = new Color(0.25f, 0.5f, 0.25f, 0.7f);
    [SerializeField] private Color backgroundSuperColor = new Color(0.55f, 0.4f, 0.1f, 0.75f);

    private Sprite fastGlyph;
    private Sprite superFastGlyph;
    private bool isPointerInside;
    private bool lastPromptWasController;

    private void Awake()
    {
        if (icon == null)
        {
            // References not set in the inspector are looked up by child name ("Icon", "Prompt"),
            // and the background falls back to this object's own Image.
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
        BattleInputHandler.SpeedLevelChanged += HandleSpeedLevelChanged;
        KeyBindingManager.BindingsChanged += OnBindingsChanged;
        // Glyphs are loaded and the state and prompt are refreshed on each enable, so a speed or
        // binding change made while the button was disabled is shown at once.
        LoadGlyphs();
        RefreshState();
        RefreshPrompt(true);
    }

    // Both glyphs come from the input icon library's "ui" set. Level 2 falls
    // back to fastGlyph when its own art is missing.
    private void LoadGlyphs()
    {
        fastGlyph = InputIconLibrary.GetIcon("ui", fastGlyphName);
        superFastGlyph = InputIconLibrary.GetIcon("ui", superFastGlyphName);
    }

    private void OnDisable()
    {
        BattleInputHandler.SpeedLevelChanged -= HandleSpeedLevelChanged;
        KeyBindingManager.BindingsChanged -= OnBindingsChanged;
        // Reset on disable, since no pointer-exit arrives for a hidden button and the hover tint
        // would otherwise stick.
        isPointerInside = false;
    }

    private void OnBindingsChanged()
    {
        RefreshPrompt(true);
    }

    private void Update()
    {
        RefreshPrompt(false);
    }

    private void HandleSpeedLevelChanged(int _)
    {
        RefreshState();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only a left click cycles the speed; a null eventData is still treated as a click.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        BattleInputHandler.CycleSpeedLevel();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isPointerInside = true;
        RefreshState();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isPointerInside = false;
        RefreshState();
    }

    private void RefreshState()
    {
        int level = BattleInputHandler.SpeedLevel;

        if (icon != null)
        {
            // If no glyph is available, the current sprite stays, and the icon is hidden only when
            // it has no sprite at all.
            Sprite glyph = level >= 2 && superFastGlyph != null ? superFastGlyph : fastGlyph;
            if (glyph != null)
                icon.sprite = glyph;

            icon.enabled = icon.sprite != null;

            // Any level other than 1 or 2 uses the off colours; example: level 0 gives offColor
            // and backgroundOffColor.
            Color tint = level switch
            {
                1 => onColor,
                2 => superColor,
                _ => offColor
            };

            // While the pointer is inside, the hover uses NesWindow.CursorText instead of the
            // level tint; the background keeps its level colour.
            icon.color = isPointerInside ? NesWindow.CursorText : tint;
        }

        if (background != null)
        {
            background.color = level switch
            {
                1 => backgroundOnColor,
                2 => backgroundSuperColor,
                _ => backgroundOffColor
            };
        }
    }

    // Swap the prompt between keyboard key art and gamepad button art, based on
    // which device the player is actually using right now.
    private void RefreshPrompt(bool force)
    {
        if (promptIcon == null)
            return;

        bool controller = CursorModeService.UsingController;

        // Update calls this every frame, but the prompt is only reapplied when the device type
        // changes or when forced on enable or a binding change.
        if (!force && controller == lastPromptWasController)
            return;

        lastPromptWasController = controller;

        InputIconLibrary.Apply(promptIcon, KeyBindingManager.GameAction.ToggleBattleSpeed);
    }
}
