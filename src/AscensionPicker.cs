/*
 * Builds the ascension level picker in code whenever the data-driven "ascension" meta screen
 * cannot open. Open creates a persistent object holding the single static instance. Build lays out
 * a title, rows for levels 0 through 10, a detail panel and a BACK button on a 1920x1080 design
 * surface scaled down to fit, then registers the selectable rows with the field cursor navigator.
 * Hovering a row fills the detail panel through ShowLevel. Choosing or cancelling goes through
 * Close, which releases navigator focus and destroys the object before the caller's callback runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Centered ASCENSION screen: a row for every level, the unlocked ones selectable, with the
/// selected level's description beside the rows. Confirming a level reports it to the caller;
/// cancel closes the screen.
///
/// The highest selectable level is the profile's unlocked level, or every level while dev
/// tools are enabled.
/// </summary>
public class AscensionPicker : MonoBehaviour
{
    /// <summary>
    /// The design surface for all placements below; content is scaled down to fit the screen, never
    /// up.
    /// </summary>
    private const float DesignWidth = 1920f;
    private const float DesignHeight = 1080f;

    private static readonly Vector2 RowSize = new Vector2(400f, 58f);
    /// <summary>
    /// A 66 stride with 58-high rows leaves an 8-unit gap between rows.
    /// </summary>
    private const float RowStride = 66f;
    /// <summary>
    /// Padding passed to NesWindow around the row window and the detail panel.
    /// </summary>
    private const float WindowReach = 24f;

    private static readonly Color Gold = new Color(1f, 0.82f, 0.2f, 1f);
    private static readonly Color BodyText = new Color(0.88f, 0.88f, 0.84f, 1f);
    private static readonly Color DimText = new Color(0.66f, 0.66f, 0.63f, 1f);
    private static readonly Color FaintText = new Color(0.4f, 0.4f, 0.38f, 1f);
    private static readonly Color RowColor = new Color(0.13f, 0.13f, 0.17f, 0.96f);
    private static readonly Color RowHighlight = new Color(0.85f, 0.68f, 0.25f, 1f);
    private static readonly Color PanelColor = new Color(0.08f, 0.08f, 0.11f, 0.96f);

    /// <summary>
    /// At most one code-built picker exists; Open returns early while it is set.
    /// </summary>
    private static AscensionPicker instance;

    private System.Action<int> onChosen;
    private System.Action onClosed;
    /// <summary>
    /// Records whether this picker pushed navigator focus, so Close and OnDestroy release it at
    /// most once.
    /// </summary>
    private bool focusPushed;
    private bool closing;
    /// <summary>
    /// Holds the unlocked rows in level order, then the BACK button; locked rows are not navigable.
    /// </summary>
    private readonly List<MonoBehaviour> navTargets = new List<MonoBehaviour>();

    private RectTransform content;
    private TextMeshProUGUI detailHeader;
    private TextMeshProUGUI detailNewLayer;
    private TextMeshProUGUI detailBody;

    /// <summary>Pins the row ceiling regardless of profile and dev settings.</summary>
    public static int? ForceSelectableMax;

    /// <summary>
    /// True for either the code-built picker or the data-driven screen.
    /// </summary>
    public static bool IsOpen => instance != null || MetaScreens.IsOpen("ascension");

    /// <summary>Highest ascension the picker offers.</summary>
    public static int SelectableMax =>
        ForceSelectableMax ?? (DevTools.Enabled ? 10 : ProfileService.AscensionUnlocked);

    public static void Open(int sortingOrder, System.Action<int> onChosen, System.Action onClosed,
        int? initialLevel = null)
    {
        if (instance != null) return;
        // The data-driven screen takes over when it can open; otherwise the code-built
        // picker below is used.
        if (MetaScreens.TryOpen("ascension", sortingOrder,
            level => onChosen?.Invoke(level is int i ? i : 0), onClosed, initialLevel)) return;

        var go = new GameObject("AscensionPicker");
        // The picker survives scene loads and lives until Close destroys it.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<AscensionPicker>();
        instance.Build(sortingOrder, onChosen, onClosed, initialLevel);
    }

    private void Build(int sortingOrder, System.Action<int> onChosen, System.Action onClosed, int? initialLevel)
    {
        this.onChosen = onChosen;
        this.onClosed = onClosed;

        CodeUIBuilder.EnsureEventSystem();

        var canvas = CodeUIBuilder.CreateCanvas(transform, "AscensionCanvas", sortingOrder);
        CodeUIBuilder.AddHoverBlocker(CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop",
            Color.black, true, true));

        content = CodeUIBuilder.CreateRect(canvas.transform, "Content");
        CodeUIBuilder.Place(content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(DesignWidth, DesignHeight));
        var canvasSize = CanvasReferenceSize();
        // For example, a 1600x900 canvas gives min(1, 0.833, 0.833) = 0.833; any canvas at or
        // above 1920x1080 keeps scale 1.
        float contentScale = Mathf.Min(1f, canvasSize.x / DesignWidth,
            canvasSize.y / DesignHeight);
        content.localScale = new Vector3(contentScale, contentScale, 1f);
        UiWobble.Pop(content);

        var navigator = FieldCursorNavigator.Instance;
        if (navigator != null)
        {
            navigator.PushFocus(this);
            focusPushed = true;
            // Hover targets stay cleared while the screen is built and are set again once every
            // button exists.
            navigator.SetHoverTargets(null);
        }

        CodeUIBuilder.Place(CodeUIBuilder.CreateText(content, "Title", "ASCENSION", 64f, Gold,
            TextAlignmentOptions.Center).rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -40f), new Vector2(1400f, 80f));

        int max = SelectableMax;
        // Example: with no initialLevel the cursor starts on max; an initialLevel of 7 with max 3
        // gives 3, and a negative one gives 0.
        int cursor = Mathf.Clamp(initialLevel ?? max, 0, max);
        CodeUIButton cursorButton = null;
        var rowRects = new List<RectTransform>();

        // The window hugs every row, top edge to the last row's bottom edge.
        float topY = -190f;
        // Always draws eleven rows, 0 through 10, whatever SelectableMax is.
        for (int level = 0; level <= 10; level++)
        {
            // Level 3, for example, sits at -190 - 3 * 66 = -388.
            float y = topY - level * RowStride;
            if (level <= max)
            {
                // The loop variable of a for loop is one shared variable, so this per-iteration
                // copy keeps each lambda bound to its own level.
                int chosen = level;
                var button = CodeUIBuilder.CreateButton(content, $"Level{level}", RowLabel(level), RowSize,
                    28f, RowColor, RowHighlight, Color.white, () => Choose(chosen));
                CodeUIBuilder.Place(button.transform as RectTransform, new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f), new Vector2(-520f, y), RowSize);
                button.Hovered = () => ShowLevel(chosen);
                navTargets.Add(button);
                rowRects.Add(button.transform as RectTransform);
                if (level == cursor) cursorButton = button;
            }
            else
            {
                // Locked levels are shown but not clickable.
                var locked = CodeUIBuilder.CreateText(content, $"Level{level}",
                    RowLabel(level) + "  (locked)", 26f, FaintText, TextAlignmentOptions.Center);
                CodeUIBuilder.Place(locked.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(-520f, y), RowSize);
                rowRects.Add(locked.rectTransform);
            }
        }
        // The locked rows are included, so the window spans all eleven rows and not only the
        // selectable ones.
        NesWindow.Behind(rowRects, new Vector2(0f, WindowReach), "RowsWindow");

        BuildDetailPanel();

        var backButton = CodeUIBuilder.CreateButton(content, "BackButton", "BACK",
            new Vector2(220f, 56f), 24f, RowColor, RowHighlight, Color.white, Cancel);
        CodeUIBuilder.Place(backButton.transform as RectTransform, new Vector2(1f, 0f),
            new Vector2(1f, 0f), new Vector2(-60f, 40f), new Vector2(220f, 56f));
        NesWindow.Restyle(backButton.GetComponent<Image>());
        navTargets.Add(backButton);

        // Must run after BuildDetailPanel, because ShowLevel returns early while detailHeader is
        // still null.
        ShowLevel(cursor);

        if (navigator != null)
        {
            navigator.SetHoverTargets(navTargets);
            if (cursorButton != null)
                navigator.ForceHover(cursorButton);
        }
    }

    private static string RowLabel(int level) => level == 0 ? "Ascension 0" : $"Ascension {level}";

    private void BuildDetailPanel()
    {
        var detail = CodeUIBuilder.CreatePanel(content, "DetailPanel", PanelColor, false, false);
        NesWindow.Restyle(detail, new Vector2(0f, WindowReach));
        var panelRect = detail.rectTransform;
        CodeUIBuilder.Place(panelRect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(230f, -190f), new Vector2(1060f, 720f));

        detailHeader = CodeUIBuilder.CreateText(panelRect, "Header", "", 44f, Gold,
            TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Place(detailHeader.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(40f, -30f), new Vector2(980f, 56f));

        detailNewLayer = CodeUIBuilder.CreateText(panelRect, "NewLayer", "", 28f, BodyText,
            TextAlignmentOptions.TopLeft);
        detailNewLayer.textWrappingMode = TextWrappingModes.Normal;
        CodeUIBuilder.Place(detailNewLayer.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(40f, -100f), new Vector2(980f, 110f));

        detailBody = CodeUIBuilder.CreateText(panelRect, "Body", "", 22f, DimText,
            TextAlignmentOptions.TopLeft);
        detailBody.textWrappingMode = TextWrappingModes.Normal;
        CodeUIBuilder.Place(detailBody.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(40f, -226f), new Vector2(980f, 470f));
    }

    private void ShowLevel(int level)
    {
        if (detailHeader == null) return;

        string goldHex = ColorUtility.ToHtmlStringRGB(Gold);
        if (level <= 0)
        {
            detailHeader.text = "ASCENSION 0";
            detailNewLayer.text = string.Empty;
            detailBody.text = string.Empty;
            return;
        }

        detailHeader.text = $"ASCENSION {level}";
        // A level with no layer leaves the new-layer line empty.
        Ascension.Layer newest = Ascension.LayerAt(level);
        detailNewLayer.text = newest == null
            ? string.Empty
            : $"<color=#{goldHex}>{newest.name}</color>\n{newest.description}";

        // For level 3, the layers up to level 2 are listed below the new one, in reverse of the
        // order LayersUpTo yields them.
        var inherited = Ascension.LayersUpTo(level - 1).ToList();
        if (inherited.Count == 0)
        {
            detailBody.text = string.Empty;
            return;
        }

        var sb = new StringBuilder();
        sb.Append("Also in play:\n");
        for (int i = inherited.Count - 1; i >= 0; i--)
        {
            var layer = inherited[i];
            sb.Append($"\n<color=#{ColorUtility.ToHtmlStringRGB(BodyText)}>{layer.level}. {layer.name}</color>  " +
                      $"{layer.description}");
        }
        detailBody.text = sb.ToString();
    }

    private void Update()
    {
        if (closing) return;
        bool back = KeyBindingManager.Instance != null &&
                    KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        // Right-click cancels the same way as the Cancel action.
        if (!back && CursorModeService.GetMouseButtonDown(1)) back = true;
        if (back) Cancel();
    }

    private void Choose(int level)
    {
        if (closing) return;
        UiSounds.Confirm();
        // Close runs before the callback, so instance is already null and a callback that calls
        // Open again is not turned away.
        Close();
        onChosen?.Invoke(level);
    }

    private void Cancel()
    {
        if (closing) return;
        UiSounds.Close();
        Close();
        onClosed?.Invoke();
    }

    private void Close()
    {
        // Set first so that Update, Choose and Cancel ignore input during the rest of the frame
        // before Destroy takes effect.
        closing = true;
        if (focusPushed && FieldCursorNavigator.HasInstance)
        {
            var navigator = FieldCursorNavigator.Instance;
            if (navigator != null)
            {
                navigator.SetHoverTargets(null);
                navigator.PopFocus(this);
            }
            focusPushed = false;
        }
        if (instance == this) instance = null;
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        // Only a picker destroyed without going through Close still holds focus; it is released by
        // owner here instead of by a pop.
        if (!focusPushed || closing || !FieldCursorNavigator.HasInstance)
        {
            return;
        }
        var navigator = FieldCursorNavigator.Instance;
        if (navigator != null) navigator.ReleaseFocusOwnedBy(this);
        focusPushed = false;
    }

    private static Vector2 CanvasReferenceSize()
    {
        var reference = CodeUIBuilder.ReferenceResolution;
        // A zero screen dimension falls back to the reference resolution.
        float width = Screen.width > 0 ? Screen.width : reference.x;
        float height = Screen.height > 0 ? Screen.height : reference.y;
        // Returns the screen size in reference units. For example, reference 1920x1080 on a
        // 2560x1080 screen gives scale min(1.333, 1) = 1, so 2560x1080.
        float scale = Mathf.Min(width / reference.x, height / reference.y);
        return scale <= 0.0001f ? reference : new Vector2(width / scale, height / scale);
    }
}
