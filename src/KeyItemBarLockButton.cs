/*
 * A clickable badge at a fixed spot over the first relic slot shows the input bound to the
 * bar-lock action, and a left click calls the bar's ToggleLock. Its icon is tinted for hover, then
 * lock state, then neither. Each frame it polls the bar and the input mode, but it only reapplies
 * the prompt sprite when the device switches between controller and keyboard or the bindings
 * change. It only changes the icon's visibility when the bar goes between empty and non-empty. The
 * bar controller is found lazily and cached.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Persistent-UI button that toggles the relic bar's keyboard/controller lock and shows which key or
/// controller button it is bound to (hidden while the bar is empty). Sits fixed above the first relic
/// slot.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class KeyItemBarLockButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Placement")]
    [Tooltip("Where the first relic's bottom-left corner sits, relative to the bar canvas's top-left. The bar is anchored at (24, -24) with fixed 56x56 slots, so this never varies.")]
    [SerializeField] private Vector2 firstRelicBottomLeft = new Vector2(24f, -80f);
    [SerializeField] private Vector2 badgeSize = new Vector2(48f, 48f);

    [Header("UI References")]
    [Tooltip("Shows the key / controller button that toggles the bar lock.")]
    [SerializeField] private Image promptIcon;

    [Header("Colors")]
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color lockedColor = new Color(1f, 0.85f, 0.35f);
    [SerializeField] private Color hoverColor = new Color(0.8f, 1f, 0.8f);

    private bool isPointerInside;
    private bool lastPromptWasController;
    private bool lastHadRelics;
    private KeyItemBarController barController;

    private void Awake()
    {
        if (promptIcon == null)
        {
            // Falls back to a child named Prompt when the reference isn't assigned.
            promptIcon = transform.Find("Prompt")?.GetComponent<Image>();
        }

        ApplyFixedPlacement();
    }

    /// <summary>Always the same spot over the first relic slot.</summary>
    private void ApplyFixedPlacement()
    {
        RectTransform self = (RectTransform)transform;
        // Anchoring both corners to the parent's top-left with a centred pivot makes
        // anchoredPosition the offset of the badge's centre from that corner.
        self.anchorMin = new Vector2(0f, 1f);
        self.anchorMax = new Vector2(0f, 1f);
        self.pivot = new Vector2(0.5f, 0.5f);
        self.sizeDelta = badgeSize;
        self.anchoredPosition = firstRelicBottomLeft;
    }

    private void OnEnable()
    {
        // Forced refreshes make the icon match the current bindings and bar contents on every
        // enable, whatever the cached last values are.
        RefreshPrompt(true);
        RefreshVisibility(true);
        RefreshTint();
        KeyBindingManager.BindingsChanged += OnBindingsChanged;
    }

    private void OnDisable()
    {
        // The hover flag is cleared here because the pointer may leave while the object is
        // disabled.
        isPointerInside = false;
        KeyBindingManager.BindingsChanged -= OnBindingsChanged;
    }

    private void OnBindingsChanged()
    {
        RefreshPrompt(true);
    }

    private void Update()
    {
        RefreshPrompt(false);
        RefreshVisibility(false);
        RefreshTint();
    }

    /// <summary>Hidden while the bar is empty (nothing to lock); shown again once a relic lands in it.</summary>
    private void RefreshVisibility(bool force)
    {
        KeyItemBarController controller = ResolveController();
        bool hasRelics = controller != null && controller.FirstSlotRect != null;
        // Skipped unless forced or unless the bar has changed between empty and non-empty.
        if (!force && hasRelics == lastHadRelics)
        {
            return;
        }

        lastHadRelics = hasRelics;
        if (promptIcon != null)
        {
            // The icon also stays hidden when the prompt has no sprite.
            promptIcon.enabled = hasRelics && promptIcon.sprite != null;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A null event counts as a left click; other buttons are ignored.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        ResolveController()?.ToggleLock();
        // The tint is updated at once, so the locked colour shows without waiting for Update.
        RefreshTint();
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

    private KeyItemBarController ResolveController()
    {
        if (barController == null)
        {
            // Includes inactive objects; Unity's null check on a destroyed bar triggers a fresh
            // search.
            barController = FindObjectOfType<KeyItemBarController>(true);
        }
        return barController;
    }

    private void RefreshTint()
    {
        if (promptIcon == null)
        {
            return;
        }

        KeyItemBarController controller = ResolveController();
        bool locked = controller != null && controller.IsLocked;
        // Hover takes priority over locked, which takes priority over normal.
        Color target = isPointerInside ? NesWindow.CursorText
            : locked ? lockedColor
            : normalColor;
        promptIcon.color = target;
    }

    private void RefreshPrompt(bool force)
    {
        if (promptIcon == null)
        {
            return;
        }
        bool controller = CursorModeService.UsingController;
        // The icon is only reapplied when the input device flips, unless the call is forced.
        if (!force && controller == lastPromptWasController)
        {
            return;
        }
        lastPromptWasController = controller;
        InputIconLibrary.Apply(promptIcon, KeyBindingManager.GameAction.ToggleKeyItemBarLock);
        // Apply may have changed the sprite, so visibility is re-checked against the new one.
        RefreshVisibility(true);
    }
}
