/*
 * Shows one recruit candidate as a card. ShowRecruit fills the entry, core stats, equipment and
 * sigils panels, restores their cached interactable states and, unless navigation is shared, hands
 * hover targets to the cursor navigator. Hide deactivates all of it and turns off the canvas
 * group. Each frame Update checks whether keyboard focus or the mouse is inside the card: if not,
 * graphics are grayed and alpha lowered; if so, visuals are restored and a "RECRUIT" label appears
 * above the card. Tooltip text goes to the shared InfoBoxController when one exists, using a
 * deferred clear guarded by a static revision counter, and otherwise toggles the local tooltip and
 * metadata panels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RecruitSlayMenu : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private FieldMenuPartyEntry recruitEntry;
    [SerializeField] private CoreStatsPanel coreStatsPanel;
    [SerializeField] private EquipmentPanel equipmentPanel;
    [SerializeField] private RecruitSigilsPanel sigilsPanel;
    [SerializeField] private PartyMemberPersonalityTooltip personalityTooltip;
    [SerializeField] private GameObject tooltipPanel;
    [SerializeField] private GameObject metaDataPanel;
    [SerializeField] private AdvancedTextDisplayer tooltipTextDisplayer;
    [SerializeField] private FieldCursorNavigator cursorNavigator;
    /// <summary>
    /// Used only when caching and restoring default interaction states; GetNavigationTargets never
    /// reads this list.
    /// </summary>
    [SerializeField] private List<MonoBehaviour> additionalNavigatorTargets = new List<MonoBehaviour>();
    [Header("Navigator Targets")]
    [SerializeField] private MonoBehaviour recruitButton;
    [SerializeField] private MonoBehaviour exitButton;
    [Header("Panel Hover Feedback")]
    [SerializeField, Range(0f, 1f)] private float unselectedCardAlpha = 0.90f;

    /// <summary>
    /// Hide deactivates every panel in this list, so a panel that was never registered stays
    /// visible after Hide.
    /// </summary>
    private readonly List<FieldMenuSubPanel> trackedPanels = new List<FieldMenuSubPanel>();
    /// <summary>
    /// Anchored positions recorded at registration, which ActivatePanel restores each time a
    /// recruit is shown.
    /// </summary>
    private readonly Dictionary<FieldMenuSubPanel, Vector2> panelPositions = new Dictionary<FieldMenuSubPanel, Vector2>();
    private CanvasGroup canvasGroup;
    private TextMeshProUGUI recruitHoverLabel;
    /// <summary>
    /// Both maps keep the first value seen for each component, so later caching passes only add new
    /// entries and never overwrite a stored default.
    /// </summary>
    private readonly Dictionary<Selectable, bool> defaultSelectableStates = new Dictionary<Selectable, bool>();
    private readonly Dictionary<HoverSelectable, bool> defaultHoverStates = new Dictionary<HoverSelectable, bool>();
    /// <summary>
    /// Filled only while the card is desaturated and emptied by RestoreCardVisual, so each entry
    /// holds the pre-gray value.
    /// </summary>
    private readonly Dictionary<Graphic, Material> originalGraphicMaterials = new Dictionary<Graphic, Material>();
    private readonly Dictionary<TMP_Text, TextVisualState> originalTextVisuals = new Dictionary<TMP_Text, TextVisualState>();
    private Material grayscaleMaterial;
    /// <summary>
    /// While false, the next SetPanelHighlighted call applies a state even if cardIsDesaturated
    /// already matches the request.
    /// </summary>
    private bool selectionVisualInitialized;
    private bool cardIsDesaturated;
    private bool usesSharedNavigation;
    private Coroutine pendingInfoBoxClear;
    /// <summary>
    /// Static, so it is shared by every menu instance; any ShowTooltip call invalidates every
    /// pending deferred clear, including those started by other menus.
    /// </summary>
    private static int sharedTooltipRevision;
    public PartyMember CurrentRecruit { get; private set; }

    public FieldCursorNavigator LocalNavigator => cursorNavigator;
    /// <summary>
    /// Used in Awake as the y offset from the bottom-center anchor in handheld mode.
    /// </summary>
    public const float HandheldBottom = 104f;
    private const float HoverLabelGap = 20f;
    private const float HoverLabelHeight = 120f;
    /// <summary>
    /// 20 + 120 = 140 units, which is the distance from the window's top edge to the top of the
    /// hover label.
    /// </summary>
    public const float HoverLabelRise = HoverLabelGap + HoverLabelHeight;
    /// <summary>
    /// Builds the full target list on each access and yields null when no target qualifies.
    /// </summary>
    public MonoBehaviour DefaultNavigationTarget =>
        GetNavigationTargets().FirstOrDefault();

    public event Action RecruitClicked;
    public event Action ExitClicked;

    /// <summary>
    /// Raises RecruitClicked only while a recruit is shown; the recruit button's listener from
    /// RegisterButtonCallbacks raises the event without this check.
    /// </summary>
    public void SelectRecruit()
    {
        if (CurrentRecruit == null)
        {
            return;
        }

        RecruitClicked?.Invoke();
    }

    private void ApplyWindowStyle()
    {
        // When a child named NesFrame already exists, every styling step below is skipped.
        if (transform.Find("NesFrame") != null)
        {
            return;
        }

        NesWindow.Wrap((RectTransform)transform);
        // These images are made fully transparent rather than removed, and any path that does not
        // resolve is ignored.
        string[] flatBackgrounds =
        {
            "Background", "Main/Recruit Entry/Background", "Panels/Core Stats", "Panels/Sigils"
        };
        foreach (string path in flatBackgrounds)
        {
            Transform background = transform.Find(path);
            if (background != null
                && background.TryGetComponent(out Image image))
            {
                image.color = Color.clear;
            }
        }

        NesWindow.Indent(transform.Find("Panels/Core Stats/CoreStatsHeader"));
        NesWindow.Indent(transform.Find("Panels/Sigils/JobPassiveHeader"));
        NesWindow.Indent(transform.Find("Main/Recruit Entry/Personality"), 0f, 16f);
        if (transform.Find("Panels/Core Stats/CoreStatsList") is RectTransform statsList)
        {
            // Pulls the list's right edge 76 units inward, since offsetMax.x is reduced.
            statsList.offsetMax -= new Vector2(76f, 0f);
        }

        foreach (Scrollbar scrollbar in GetComponentsInChildren<Scrollbar>(true))
        {
            NesWindow.StyleScrollbar(scrollbar);
        }

        // The InfoBox belongs to the parent's hierarchy. The sprite check means the restyle and
        // the +16 margins run only while it lacks the frame sprite; otherwise repeated runs would
        // keep growing the margins.
        Transform infoBox = transform.parent != null
            ? transform.parent.Find("ScreenUIContainer/Upper UI/InfoBox") : null;
        if (infoBox != null && infoBox.TryGetComponent(out Image infoImage)
            && infoImage.sprite != NesWindow.FrameSprite)
        {
            NesWindow.Restyle(infoImage);
            foreach (TMP_Text text in infoBox.GetComponentsInChildren<TMP_Text>(true))
            {
                text.margin += new Vector4(16f, 16f, 16f, 16f);
            }
        }
    }

    private void Awake()
    {
        // Each serialized reference left empty falls back to the first matching component among
        // the children, including inactive ones.
        if (recruitEntry == null)
        {
            recruitEntry = GetComponentInChildren<FieldMenuPartyEntry>(true);
        }

        if (coreStatsPanel == null)
        {
            coreStatsPanel = GetComponentInChildren<CoreStatsPanel>(true);
        }

        if (equipmentPanel == null)
        {
            equipmentPanel = GetComponentInChildren<EquipmentPanel>(true);
        }

        if (sigilsPanel == null)
        {
            sigilsPanel = GetComponentInChildren<RecruitSigilsPanel>(true);
        }

        if (personalityTooltip == null)
        {
            personalityTooltip = GetComponentInChildren<PartyMemberPersonalityTooltip>(true);
        }

        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        // In handheld mode the window pivots and anchors at bottom-center and sits 104 units above
        // the parent's bottom edge.
        if (HandheldUi.Active)
        {
            var rt = (RectTransform)transform;
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(
                rt.anchoredPosition.x, RecruitSlayMenu.HandheldBottom);
        }

        // Always replaces any serialized navigator with the shared singleton.
        cursorNavigator = FieldCursorNavigator.Instance;
        ApplyWindowStyle();
        EnsurePanelHoverFeedback();

        // Cleared first so that running this again cannot register a panel twice.
        trackedPanels.Clear();
        panelPositions.Clear();
        if (coreStatsPanel != null)
        {
            RegisterPanel(coreStatsPanel);
        }

        if (equipmentPanel != null)
        {
            RegisterPanel(equipmentPanel);
        }

        if (sigilsPanel != null)
        {
            RegisterPanel(sigilsPanel);
        }

        // Must follow the RegisterPanel calls, because CacheFrom walks trackedPanels.
        CacheDefaultInteractionStates();
        SetCanvasInteractivity(false);
        // Hiding also runs SetPanelHighlighted(false, false), which initializes the card visuals
        // to their restored, non-highlighted state.
        HideImmediate();
        CacheTooltipReferences();
        RegisterButtonCallbacks();
    }

    private void Update()
    {
        // With no recruit, showUnselectedEffect is false, so the card stays undesaturated and the
        // label stays hidden.
        bool hasRecruit = CurrentRecruit != null;
        bool highlighted = hasRecruit
            && (IsKeyboardFocusInsidePanel() || IsPointerInsidePanel());
        SetPanelHighlighted(highlighted, hasRecruit);
    }

    private void RegisterButtonCallbacks()
    {
        AttachClickListener(recruitButton, () => RecruitClicked?.Invoke());
        AttachClickListener(exitButton, () => ExitClicked?.Invoke());
    }

    /// <summary>
    /// The target may be a HoverButton itself or carry one on the same GameObject; otherwise no
    /// listener is added and nothing is reported.
    /// </summary>
    private void AttachClickListener(MonoBehaviour target, UnityEngine.Events.UnityAction handler)
    {
        if (target == null || handler == null)
        {
            return;
        }

        HoverButton hoverButton = target as HoverButton ?? target.GetComponent<HoverButton>();
        if (hoverButton != null)
        {
            hoverButton.onClick.AddListener(handler);
        }
    }

    /// <summary>
    /// Once set, nothing here clears it. ShowRecruit then stops pushing targets and Hide stops
    /// clearing the navigator.
    /// </summary>
    public void UseSharedNavigator()
    {
        usesSharedNavigation = true;
    }

    private void EnsurePanelHoverFeedback()
    {
        // Reuse persisted label if it exists.
        Transform existing = transform.Find("Recruit Hover Label");
        // Reuses the existing child only if it carries a TextMeshProUGUI; otherwise a new label is
        // created below.
        if (existing != null)
        {
            recruitHoverLabel = existing.GetComponent<TextMeshProUGUI>();
        }

        if (recruitHoverLabel == null)
        {
            GameObject labelObject = new GameObject("Recruit Hover Label",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            RectTransform labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.SetParent(transform, false);

            // Anchored above top edge, centered horizontally.
            labelRect.anchorMin = new Vector2(0.5f, 1f);
            labelRect.anchorMax = new Vector2(0.5f, 1f);
            // The bottom-center pivot places the label's lower edge 20 units above the window's
            // top edge, in a 600 by 120 box.
            labelRect.pivot = new Vector2(0.5f, 0f);
            labelRect.anchoredPosition = new Vector2(0f, HoverLabelGap);
            labelRect.sizeDelta = new Vector2(600f, HoverLabelHeight);

            recruitHoverLabel = labelObject.GetComponent<TextMeshProUGUI>();
            recruitHoverLabel.text = "RECRUIT";
            recruitHoverLabel.alignment = TextAlignmentOptions.Center;
            recruitHoverLabel.fontSize = 72;
            recruitHoverLabel.fontStyle = FontStyles.Bold;
            recruitHoverLabel.color = Color.white;
            // The label ignores raycasts, so it never counts as a pointer hit in
            // IsAnyRecruitTooltipTargetActive.
            recruitHoverLabel.raycastTarget = false;
        }

        // Match font to whatever the menu's existing UI text uses.
        TextMeshProUGUI sampleText = GetComponentsInChildren<TextMeshProUGUI>(true)
            .FirstOrDefault(text => text != recruitHoverLabel && text.font != null);
        // If no other text in the menu has a font, the label keeps its default font.
        if (sampleText != null)
        {
            recruitHoverLabel.font = sampleText.font;
            recruitHoverLabel.fontSharedMaterial = sampleText.fontSharedMaterial;
        }

        // Sort last among children so it draws on top of the card.
        recruitHoverLabel.transform.SetAsLastSibling();
        // Starts hidden; SetPanelHighlighted shows it only while highlighted.
        recruitHoverLabel.gameObject.SetActive(false);
    }

    private bool IsKeyboardFocusInsidePanel()
    {
        // Counts only in keyboard mode. It is true when the navigator's hovered object is this
        // menu or one of its descendants.
        if (!CursorModeService.IsKeyboardModeActive)
        {
            return false;
        }

        MonoBehaviour currentHover = cursorNavigator?.CurrentHover as MonoBehaviour;
        return currentHover != null
            && (currentHover.transform == transform
                || currentHover.transform.IsChildOf(transform));
    }

    private bool IsPointerInsidePanel()
    {
        // Mouse hit-testing applies only outside keyboard mode, so at most one of the two checks
        // in Update can be true.
        if (CursorModeService.IsKeyboardModeActive || !(transform is RectTransform rect))
        {
            return false;
        }

        Canvas canvas = GetComponentInParent<Canvas>();
        // Screen-space overlay canvases need a null camera for RectTransformUtility; other render
        // modes use the canvas's world camera.
        Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;
        // Tests only this menu's own rect, so the hover label above the top edge does not count as
        // inside.
        return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, eventCamera);
    }

    private void SetPanelHighlighted(bool highlighted, bool showUnselectedEffect = true)
    {
        // For example, a shown recruit with no focus and no pointer gives highlighted false and
        // desaturate true. Later frames with the same result skip the block below.
        bool desaturate = !highlighted && showUnselectedEffect;
        if (!selectionVisualInitialized || cardIsDesaturated != desaturate)
        {
            if (desaturate)
                ApplyUnselectedCardVisual();
            else
                RestoreCardVisual(highlighted);
            cardIsDesaturated = desaturate;
            selectionVisualInitialized = true;
        }

        if (recruitHoverLabel != null && recruitHoverLabel.gameObject.activeSelf != highlighted)
        {
            // Visibility is synced separately from the desaturation state.
            recruitHoverLabel.gameObject.SetActive(highlighted);
        }
    }

    private void ApplyUnselectedCardVisual()
    {
        // Restores first, so the snapshots below record the true colors and materials rather than
        // already-gray ones.
        RestoreCardVisual(false);
        if (grayscaleMaterial == null)
        {
            grayscaleMaterial = CreateGrayscaleMaterial();
        }

        foreach (Graphic graphic in GetComponentsInChildren<Graphic>(true))
        {
            if (graphic == null || graphic == recruitHoverLabel)
            {
                continue;
            }
            if (graphic is TMP_Text text)
            {
                // overrideColorTags is forced on so rich-text color tags cannot bring color back
                // into grayed text.
                originalTextVisuals[text] = new TextVisualState(text);
                text.overrideColorTags = true;
                NesWindow.SetRestingColor(text, ToGrayscale(NesWindow.RestingColor(text)));
            }
            else if (graphic is Image image && image.sprite == NesWindow.FrameSprite)
            {
                continue;
            }
            else if (grayscaleMaterial != null)
            {
                // When no grayscale material could be created, non-text graphics stay unchanged,
                // but text is still grayed and alpha still lowered.
                originalGraphicMaterials[graphic] = graphic.material;
                graphic.material = grayscaleMaterial;
            }
        }

        if (canvasGroup != null)
        {
            canvasGroup.alpha = unselectedCardAlpha;
        }
    }

    private void RestoreCardVisual(bool preserveRuntimeChanges = false)
    {
        // Entries whose graphic has been destroyed are skipped; the maps are cleared afterwards
        // either way.
        foreach (KeyValuePair<Graphic, Material> entry in originalGraphicMaterials)
        {
            if (entry.Key != null)
            {
                entry.Key.material = entry.Value;
            }
        }
        originalGraphicMaterials.Clear();

        foreach (KeyValuePair<TMP_Text, TextVisualState> entry in originalTextVisuals)
        {
            if (entry.Key == null)
            {
                continue;
            }

            // Example: saved red (1,0,0,1) grays to (0.299,0.299,0.299,1). If the text still shows
            // that gray it is reset to red; with preserveRuntimeChanges true, a text recolored
            // meanwhile keeps its new color.
            Color expectedDesaturatedColor = ToGrayscale(entry.Value.Color);
            if (!preserveRuntimeChanges
                || Approximately(NesWindow.RestingColor(entry.Key),
                    expectedDesaturatedColor))
            {
                NesWindow.SetRestingColor(entry.Key, entry.Value.Color);
            }

            // The override flag is always put back, even when the color is left alone.
            entry.Key.overrideColorTags = entry.Value.OverrideColorTags;
        }
        originalTextVisuals.Clear();

        if (canvasGroup != null)
        {
            canvasGroup.alpha = 1f;
        }
    }

    /// <summary>
    /// Snapshot of a text's resting color and color-tag override, taken just before graying.
    /// </summary>
    private readonly struct TextVisualState
    {
        public readonly Color Color;
        public readonly bool OverrideColorTags;

        public TextVisualState(TMP_Text text)
        {
            Color = NesWindow.RestingColor(text);
            OverrideColorTags = text.overrideColorTags;
        }
    }

    /// <summary>
    /// A copy of the Resources template is preferred, with the named shader as fallback. If both
    /// are missing it returns null with a warning, and the caller retries on the next desaturation.
    /// </summary>
    private static Material CreateGrayscaleMaterial()
    {
        var template = Resources.Load<Material>("RecruitCardGrayscale");
        var material = template != null ? new Material(template) : null;
        if (material == null)
        {
            Shader shader = Shader.Find("UI/Recruit Card Grayscale");
            if (shader == null)
            {
                Debug.LogWarning("[RecruitSlayMenu] UI grayscale shader was not found.");
                return null;
            }

            material = new Material(shader);
        }

        material.name = "Recruit Card Grayscale (Runtime)";
        // HideAndDontSave keeps the runtime material out of the scene and out of saves, so
        // OnDestroy destroys it explicitly.
        material.hideFlags = HideFlags.HideAndDontSave;
        return material;
    }

    private static Color ToGrayscale(Color color)
    {
        // Uses luma weights 0.299, 0.587 and 0.114 and keeps alpha, so pure green (0,1,0) becomes
        // 0.587 gray.
        float value = color.r * 0.299f + color.g * 0.587f + color.b * 0.114f;
        return new Color(value, value, value, color.a);
    }

    private static bool Approximately(Color a, Color b)
    {
        // Each channel, alpha included, may differ by at most 0.002.
        return Mathf.Abs(a.r - b.r) <= 0.002f
            && Mathf.Abs(a.g - b.g) <= 0.002f
            && Mathf.Abs(a.b - b.b) <= 0.002f
            && Mathf.Abs(a.a - b.a) <= 0.002f;
    }

    private void OnDestroy()
    {
        if (grayscaleMaterial != null)
        {
            Destroy(grayscaleMaterial);
        }
    }

    private void CacheTooltipReferences()
    {
        // Returns early only when all three references are set. Otherwise it looks for the first
        // "LowerRight" descendant by name, then "Tooltip" and "MetaData" beneath it.
        if (tooltipPanel != null && metaDataPanel != null && tooltipTextDisplayer != null)
        {
            return;
        }

        RectTransform lowerRight = GetComponentsInChildren<RectTransform>(true)
            .FirstOrDefault(rt => rt.gameObject.name == "LowerRight");
        if (lowerRight == null)
        {
            return;
        }

        if (tooltipPanel == null)
        {
            RectTransform tooltip = lowerRight.GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(rt => rt.gameObject.name == "Tooltip");
            tooltipPanel = tooltip?.gameObject;
        }

        if (metaDataPanel == null)
        {
            RectTransform metaData = lowerRight.GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(rt => rt.gameObject.name == "MetaData");
            metaDataPanel = metaData?.gameObject;
        }

        if (tooltipTextDisplayer == null)
        {
            // The text displayer is searched only inside the tooltip panel, so it stays null when
            // no tooltip panel was found.
            tooltipTextDisplayer = tooltipPanel?.GetComponentInChildren<AdvancedTextDisplayer>(true);
        }
    }

    public GameObject TooltipPanel => tooltipPanel;
    public GameObject MetaDataPanel => metaDataPanel;
    public AdvancedTextDisplayer TooltipTextDisplayer => tooltipTextDisplayer;

    public void ShowTooltip(string description)
    {
        // When the shared info box exists, the local panels are left untouched. Bumping the
        // revision and cancelling this menu's pending clear keeps a deferred clear from erasing
        // this new message.
        if (InfoBoxController.Instance != null)
        {
            ++sharedTooltipRevision;
            if (pendingInfoBoxClear != null)
            {
                StopCoroutine(pendingInfoBoxClear);
                pendingInfoBoxClear = null;
            }
            InfoBoxController.Instance.SetHoverMessage(description);
            return;
        }

        if (tooltipPanel != null)
        {
            tooltipPanel.SetActive(true);
        }
        if (metaDataPanel != null)
        {
            metaDataPanel.SetActive(false);
        }

        // Keyword boxes are configured before the text is displayed.
        tooltipTextDisplayer?.UseKeywordBoxes(0f,
            KeywordBoxStack.Side.Above, KeywordBoxStack.Side.Left);
        tooltipTextDisplayer?.DisplayText(description);
    }

    public void ShowMetaData()
    {
        if (InfoBoxController.Instance != null)
        {
            // Any earlier deferred clear is replaced, so at most one runs per menu.
            if (pendingInfoBoxClear != null)
            {
                StopCoroutine(pendingInfoBoxClear);
            }

            // Clearing waits one frame, so moving the pointer from one target straight onto
            // another (whose ShowTooltip bumps the revision) does not blank the box. A coroutine
            // cannot start on an inactive object, so that case clears at once.
            if (isActiveAndEnabled && gameObject.activeInHierarchy)
            {
                pendingInfoBoxClear = StartCoroutine(
                    ClearInfoBoxWhenPointerSettles(sharedTooltipRevision));
            }
            else
            {
                InfoBoxController.Instance.ClearHoverMessage();
            }
            return;
        }

        if (tooltipPanel != null)
        {
            tooltipPanel.SetActive(false);
        }
        if (metaDataPanel != null)
        {
            metaDataPanel.SetActive(true);
        }

        tooltipTextDisplayer?.Clear();
    }

    private IEnumerator ClearInfoBoxWhenPointerSettles(int requestedRevision)
    {
        // The revision passed in was captured when the clear was scheduled.
        yield return null;
        pendingInfoBoxClear = null;

        // The clear is skipped if any ShowTooltip ran since scheduling, or if a recruit-menu hover
        // target is still focused or under the pointer.
        if (requestedRevision != sharedTooltipRevision || IsAnyRecruitTooltipTargetActive())
        {
            yield break;
        }

        InfoBoxController.Instance?.ClearHoverMessage();
    }

    private static bool IsAnyRecruitTooltipTargetActive()
    {
        MonoBehaviour currentHover = FieldCursorNavigator.Instance?.CurrentHover
            as MonoBehaviour;
        // Keyboard mode counts the navigator's current hover if it lies under any RecruitSlayMenu,
        // active or not.
        if (CursorModeService.IsKeyboardModeActive
            && currentHover != null
            && currentHover.GetComponentInParent<RecruitSlayMenu>(true) != null)
        {
            return true;
        }

        if (CursorModeService.IsKeyboardModeActive
            || EventSystem.current == null)
        {
            return false;
        }

        // In mouse mode, every UI hit under the pointer is examined; hits outside an active
        // RecruitSlayMenu are ignored.
        var pointerData = new PointerEventData(EventSystem.current)
        {
            position = Input.mousePosition
        };
        var raycastResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerData, raycastResults);
        foreach (RaycastResult result in raycastResults)
        {
            Transform current = result.gameObject != null ? result.gameObject.transform : null;
            RecruitSlayMenu menu = current != null
                ? current.GetComponentInParent<RecruitSlayMenu>(true) : null;
            if (menu == null || !menu.gameObject.activeInHierarchy)
            {
                continue;
            }

            // Walks up from the hit object to the menu root, and returns true at the first object
            // carrying an IHoverTarget.
            while (current != null)
            {
                MonoBehaviour[] behaviours
                    = current.GetComponents<MonoBehaviour>();
                if (behaviours.Any(behaviour => behaviour is IHoverTarget))
                {
                    return true;
                }
                if (current == menu.transform)
                {
                    break;
                }
                current = current.parent;
            }
        }

        return false;
    }

    private void RegisterPanel(FieldMenuSubPanel panel)
    {
        if (panel == null)
        {
            return;
        }

        // The position is recorded only for RectTransforms; ActivatePanel covers a missing entry.
        trackedPanels.Add(panel);
        if (panel.transform is RectTransform rect)
        {
            panelPositions[panel] = rect.anchoredPosition;
        }
    }

    private void SetCanvasInteractivity(bool interactable)
    {
        if (canvasGroup == null)
        {
            return;
        }

        // Both flags change together, so a hidden menu neither accepts input nor catches pointer
        // raycasts.
        canvasGroup.interactable = interactable;
        canvasGroup.blocksRaycasts = interactable;
    }

    private void CacheDefaultInteractionStates()
    {
        // Covers Selectables and HoverSelectables under the root, including inactive ones; a null
        // root is ignored.
        void CacheFrom(Component root)
        {
            if (root == null)
            {
                return;
            }

            foreach (Selectable selectable in root.GetComponentsInChildren<Selectable>(true))
            {
                if (!defaultSelectableStates.ContainsKey(selectable))
                {
                    defaultSelectableStates[selectable] = selectable.interactable;
                }
            }

            foreach (HoverSelectable hover in root.GetComponentsInChildren<HoverSelectable>(true))
            {
                if (!defaultHoverStates.ContainsKey(hover))
                {
                    defaultHoverStates[hover] = hover.enabled;
                }
            }
        }

        foreach (FieldMenuSubPanel panel in trackedPanels)
        {
            CacheFrom(panel);
        }

        // Calling this again after SetPartyMember adds any new entry children without overwriting
        // defaults already stored.
        CacheFrom(recruitEntry);
        CacheFrom(recruitButton);
        CacheFrom(exitButton);

        if (additionalNavigatorTargets != null)
        {
            foreach (MonoBehaviour target in additionalNavigatorTargets)
            {
                CacheFrom(target);
            }
        }
    }

    private void RestorePanelInteractivity()
    {
        // Entries are never removed, and destroyed components are skipped.
        foreach (KeyValuePair<Selectable, bool> entry in defaultSelectableStates)
        {
            if (entry.Key != null)
            {
                entry.Key.interactable = entry.Value;
            }
        }

        foreach (KeyValuePair<HoverSelectable, bool> entry in defaultHoverStates)
        {
            if (entry.Key != null)
            {
                entry.Key.enabled = entry.Value;
            }
        }
    }

    private void ActivatePanel(FieldMenuSubPanel panel)
    {
        if (panel == null)
        {
            return;
        }

        // Stops the panel's coroutines and reactivates it, then snaps it back to its recorded
        // position. A panel with no stored position records its current one first, so the lookup
        // below then succeeds.
        panel.StopAllCoroutines();
        panel.gameObject.SetActive(true);

        if (panel.transform is RectTransform rect)
        {
            if (!panelPositions.ContainsKey(panel))
            {
                panelPositions[panel] = rect.anchoredPosition;
            }

            if (panelPositions.TryGetValue(panel, out Vector2 anchored))
            {
                rect.anchoredPosition = anchored;
            }
        }
    }

    public void ShowRecruit(PartyMember recruit)
    {
        // A null recruit is logged, and the menu keeps whatever it was showing.
        if (recruit == null)
        {
            Debug.LogWarning("[RecruitSlayMenu] Cannot display recruit information because the member is null.");
            return;
        }

        // Resetting the visual flags makes the next Update apply the highlight state from scratch
        // for the new recruit.
        RestoreCardVisual();
        selectionVisualInitialized = false;
        cardIsDesaturated = false;
        CurrentRecruit = recruit;

        if (recruitEntry == null)
        {
            recruitEntry = GetComponentInChildren<FieldMenuPartyEntry>(true);
        }

        if (recruitEntry != null)
        {
            recruitEntry.gameObject.SetActive(true);
            recruitEntry.SetPartyMember(recruit);
        }

        if (recruitEntry != null)
        {
            // Runs after SetPartyMember, so components that call adds under the entry get default
            // states cached.
            CacheDefaultInteractionStates();
        }

        ActivatePanel(coreStatsPanel);
        coreStatsPanel?.DisplayCoreStats(recruit, null);

        ActivatePanel(equipmentPanel);
        equipmentPanel?.ShowEquipmentFor(recruit);

        ActivatePanel(sigilsPanel);
        sigilsPanel?.DisplaySigils(recruit, false);

        selectionVisualInitialized = false;
        // Restores the cached interactable and enabled defaults, then enables the canvas group.
        RestorePanelInteractivity();
        SetCanvasInteractivity(true);

        if (!usesSharedNavigation)
        {
            RefreshNavigatorTargets();
        }
    }

    public void Hide()
    {
        // Only tracked panels are deactivated; the personality tooltip and buttons keep their
        // active state.
        foreach (FieldMenuSubPanel panel in trackedPanels)
        {
            if (panel == null)
            {
                continue;
            }

            panel.StopAllCoroutines();
            panel.gameObject.SetActive(false);
        }

        if (recruitEntry != null)
        {
            recruitEntry.gameObject.SetActive(false);
        }

        CurrentRecruit = null;
        SetCanvasInteractivity(false);
        // Passing false for both arguments restores full colors and hides the label.
        SetPanelHighlighted(false, false);

        if (!usesSharedNavigation)
        {
            cursorNavigator?.SetHoverTargets(null);
            cursorNavigator?.ClearHover();
        }
    }

    public void HideImmediate()
    {
        Hide();
    }

    /// <summary>
    /// Gathers targets only from the core stats, personality tooltip and sigils roots, in that
    /// order; equipment and the buttons are never included.
    /// </summary>
    public List<MonoBehaviour> GetNavigationTargets()
    {
        var results = new List<MonoBehaviour>();
        // Shared across all three roots, so a GameObject reachable from more than one root is
        // listed once.
        var seenObjects = new HashSet<GameObject>();

        void CollectTargets(Component root, List<MonoBehaviour> destination)
        {
            if (root == null)
            {
                return;
            }

            foreach (Transform descendant in root.GetComponentsInChildren<Transform>(true))
            {
                if (descendant == null || !descendant.gameObject.activeInHierarchy
                    || !seenObjects.Add(descendant.gameObject))
                {
                    continue;
                }

                MonoBehaviour actionable = null;
                MonoBehaviour fallback = null;
                // Picks at most one behaviour per object: the first enabled IHoverTarget that is
                // not a FieldMenuTooltipTarget, or else the first FieldMenuTooltipTarget.
                foreach (MonoBehaviour behaviour in descendant.GetComponents<MonoBehaviour>())
                {
                    if (behaviour == null
                        || !behaviour.isActiveAndEnabled
                        || !(behaviour is IHoverTarget))
                    {
                        continue;
                    }

                    if (behaviour is FieldMenuTooltipTarget)
                    {
                        fallback ??= behaviour;
                        continue;
                    }

                    actionable = behaviour;
                    break;
                }

                MonoBehaviour target = actionable != null ? actionable : fallback;
                if (target == null)
                {
                    continue;
                }

                Selectable selectable = target.GetComponent<Selectable>();
                // An object whose Selectable component is disabled is left out.
                if (selectable != null && !selectable.enabled)
                {
                    continue;
                }

                destination.Add(target);
            }
        }

        CollectTargets(coreStatsPanel, results);
        CollectTargets(personalityTooltip, results);
        CollectTargets(sigilsPanel, results);

        return results;
    }

    private void RefreshNavigatorTargets()
    {
        // Does nothing when the navigator is missing or disabled. An empty list clears the
        // navigator's targets and hover.
        if (cursorNavigator == null || !cursorNavigator.isActiveAndEnabled)
        {
            return;
        }

        List<MonoBehaviour> targets = GetNavigationTargets();

        if (targets.Count == 0)
        {
            cursorNavigator.SetHoverTargets(null);
            cursorNavigator.ClearHover();
            return;
        }

        cursorNavigator.SetHoverTargets(targets);

        // The first collected target, normally from the core stats panel, receives the initial
        // hover.
        MonoBehaviour preferred = targets.FirstOrDefault();
        if (preferred != null)
        {
            cursorNavigator.ForceHover(preferred, false);
        }
    }
}
