/*
 * Builds and runs a full-screen encyclopedia overlay in code. It shows a scrolling grid of
 * catalogued entries grouped by category, with a detail panel that describes whichever cell is
 * hovered. Open either hands the request to MetaScreens or creates one persistent instance; Begin
 * sets up the canvas, scale and close button, then builds the screen at once or after a coroutine
 * brings the databases up. Each cell reports hover through ShowDetail, which fills the panel
 * header and body blocks and then shrinks the body font until it fits. Close and OnDestroy share
 * the closing and focusPushed flags so that the navigator's focus entry is released exactly once.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CollectionLogScreen : MonoBehaviour
{
    /// <summary>
    /// The single live overlay; Open refuses to build a second one while this is set, and Close and
    /// OnDestroy clear it only if it still points at themselves.
    /// </summary>
    private static CollectionLogScreen instance;

    private const float DesignWidth = 1920f;
    private const float DesignHeight = 1080f;
    private static readonly Vector2 CellSize = new Vector2(108f, 108f);
    private const int GridColumns = 10;
    /// <summary>
    /// Cell size plus a 10-unit gap (108 + 10), used for both column and row spacing.
    /// </summary>
    private const float CellStride = 118f;
    private const float PanelTop = -150f;
    private const float PanelHeight = 890f;
    private const float GridLeft = 40f;
    private const float GridWidth = 1202f;
    /// <summary>
    /// Grid left 40 plus width 1202 plus a 24-unit gutter gives 1266; 1266 + 614 ends at 1880,
    /// which leaves a 40-unit right margin inside the 1920 design width.
    /// </summary>
    private const float DetailLeft = 1266f;
    private const float DetailWidth = 614f;
    private const float DetailPadding = 24f;
    private const float DetailArtSize = 136f;
    private const float DetailBodySize = 24f;
    /// <summary>
    /// Floor for the body font in FitDetailBody, which steps down from 24 in steps of 2.
    /// </summary>
    private const float DetailMinBodySize = 16f;

    private static readonly Color BodyText = new Color(0.88f, 0.88f, 0.84f, 1f);
    private static readonly Color DimText = new Color(0.66f, 0.66f, 0.63f, 1f);
    private static readonly Color FaintText = new Color(0.48f, 0.48f, 0.46f, 1f);

    private Canvas canvas;
    private RectTransform content;
    private CodeUIButton closeButton;
    private ScrollRect scroll;
    private TextMeshProUGUI loadingText;
    /// <summary>
    /// Per-instance cache of stat text keyed by scopedId, so hovering the same item again skips
    /// rebuilding its tooltip text.
    /// </summary>
    private readonly Dictionary<string, string> statTextCache = new Dictionary<string, string>();

    // Detail panel fields
    private Image detailArt;
    private TextMeshProUGUI detailUnknownMark;
    private TextMeshProUGUI detailName;
    private TextMeshProUGUI detailKind;
    private RectTransform detailBody;
    /// <summary>
    /// Height the body may grow to before its font is shrunk; BuildDetailPanel computes it from the
    /// panel layout.
    /// </summary>
    private float detailBodyMaxHeight;
    private TextMeshProUGUI detailDescription;
    private TextMeshProUGUI detailSection;
    private TextMeshProUGUI detailText;

    /// <summary>
    /// Close button first, then every cell in grid order; the navigator receives this list and
    /// falls back to its first element.
    /// </summary>
    private readonly List<MonoBehaviour> navTargets = new List<MonoBehaviour>();
    private CollectionLogCell firstCell;
    private System.Action onClosed;
    /// <summary>
    /// True only while this screen holds an entry on the navigator's focus stack, so that entry is
    /// popped or released exactly once.
    /// </summary>
    private bool focusPushed;
    /// <summary>
    /// Set on the first Close so later cancel input, repeated Close calls and OnDestroy do nothing
    /// further.
    /// </summary>
    private bool closing;

    /// Wires the root's overlay gateway so menus can open the encyclopedia.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void RegisterGateway()
    {
        // Runs before the first scene loads, so the gateway is set before any menu can ask for the
        // overlay; the delegate always reports success.
        CollectionLogGateway.OpenOverlay = (sortingOrder, onClosed) =>
        {
            Open(sortingOrder, onClosed);
            return true;
        };
    }

    public static void Open(int sortingOrder, System.Action onClosed)
    {
        // Only one overlay may exist; a second Open while one is alive is ignored, and onClosed is
        // not called for it.
        if (instance != null)
            return;
        // MetaScreens gets the first chance; when it handles the screen, nothing below is built
        // and the callback is passed on to it.
        if (MetaScreens.TryOpen("encyclopedia", sortingOrder, null, onClosed))
            return;

        var root = new GameObject("CollectionLogScreen");
        // The root survives scene loads, so the overlay lasts until Close or an explicit Destroy.
        DontDestroyOnLoad(root);
        instance = root.AddComponent<CollectionLogScreen>();
        instance.Begin(sortingOrder, onClosed);
    }

    private void Begin(int sortingOrder, System.Action onClosed)
    {
        this.onClosed = onClosed;
        // The overlay takes input through UGUI, which needs an event system in the scene.
        CodeUIBuilder.EnsureEventSystem();

        canvas = CodeUIBuilder.CreateCanvas(transform, "CollectionCanvas", sortingOrder);

        // A tall catalogue cannot fit the fixed design height, so the whole screen
        // shrinks to the viewport and layout math stays in design space.
        var backdrop = CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", Color.black, raycast: true);
        CodeUIBuilder.AddHoverBlocker(backdrop);

        content = CodeUIBuilder.CreateRect(canvas.transform, "Content");
        // Everything below is laid out in 1920x1080 design units around the screen centre; only
        // the scale changes with the screen.
        CodeUIBuilder.Place(content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(DesignWidth, DesignHeight));
        var viewport = CanvasReferenceSize();
        // Scale is capped at 1 and never enlarges. For example, a 1280x720 canvas size gives
        // min(1, 0.667, 0.667) = 0.667.
        var fit = Mathf.Min(1f, viewport.x / DesignWidth, viewport.y / DesignHeight);
        content.localScale = new Vector3(fit, fit, 1f);

        UiWobble.Pop(content);

        var navigator = FieldCursorNavigator.Instance;
        if (navigator != null)
        {
            // Takes navigator focus before anything is built; hover targets are cleared until
            // RegisterNavigation supplies the finished list.
            navigator.PushFocus(this);
            focusPushed = true;
            navigator.SetHoverTargets(null);
        }

        // Colour settings may be absent; Pick substitutes the hard-coded fallbacks wherever a
        // setting is missing or fully transparent.
        var colors = MasterSettings.Instance?.colorSettings;

        closeButton = CodeUIBuilder.CreateButton(content, "CloseButton", "CLOSE", new Vector2(220f, 56f), 24f,
            WithAlpha(Pick(colors?.topMenuColor, new Color(0.13f, 0.13f, 0.17f, 1f)), 0.96f),
            Pick(colors?.pendingSelectionColor, new Color(0.85f, 0.68f, 0.25f, 1f)),
            Color.white, Close);
        CodeUIBuilder.Place(closeButton.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-40f, -36f), new Vector2(220f, 56f));
        NesWindow.Restyle(closeButton.GetComponent<Image>());
        // Added before any cell, so the close button is always navigation target zero and stays
        // reachable when the build fails.
        navTargets.Add(closeButton);

        if (GameDatabase.Instance != null)
        {
            try
            {
                // A build exception is logged and the screen stays open with just the close button
                // as the hover target.
                BuildScreen(CollectionCensus.Build());
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[CollectionLogScreen] Build failed: {ex}");
                RegisterNavigation(null);
            }
        }
        else
        {
            // With no database yet, building waits for the coroutine; Close stops it through
            // StopAllCoroutines if the player leaves first.
            StartCoroutine(StandUpDatabasesThenBuild());
        }
    }

    private IEnumerator StandUpDatabasesThenBuild()
    {
        loadingText = CodeUIBuilder.CreateText(content, "Loading", string.Empty, 34f, DimText, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(loadingText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 60f));

        // Control returns here once LoadingScreen's persistent-data routine has finished.
        yield return LoadingScreen.StandUpPersistentData();

        if (GameDatabase.Instance == null)
        {
            Debug.LogError("[CollectionLogScreen] Databases never came up; collection unavailable.");
            // On failure, the loading label is kept and reused to show the unavailable message.
            if (loadingText != null)
                loadingText.text = "ENCYCLOPEDIA UNAVAILABLE";
            RegisterNavigation(null);
            yield break;
        }

        if (loadingText != null)
            Destroy(loadingText.gameObject);
        try
        {
            BuildScreen(CollectionCensus.Build());
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[CollectionLogScreen] Build failed: {ex}");
            RegisterNavigation(null);
        }
    }

    private void BuildScreen(CollectionCensus census)
    {
        var colors = MasterSettings.Instance?.colorSettings;

        var title = CodeUIBuilder.CreateText(content, "Title", "ENCYCLOPEDIA", 48f, BodyText, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(900f, 56f));

        // The detail panel is built before the grid, because each cell's hover callback writes
        // into its fields.
        BuildDetailPanel(colors);
        BuildScrollGrid(census, colors);
        // firstCell is the first cell of the first category, or null for an empty census; then the
        // close button gets initial hover.
        RegisterNavigation(firstCell);
    }

    private void BuildScrollGrid(CollectionCensus census, ColorSettings colors)
    {
        var area = CodeUIBuilder.CreateRect(content, "ScrollArea");
        // The scroll area sits 150 units below the top edge and spans 890 units, the same band the
        // detail panel uses.
        CodeUIBuilder.Place(area, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(GridLeft, PanelTop), new Vector2(GridWidth, PanelHeight));
        scroll = area.gameObject.AddComponent<ScrollRect>();

        // UGUI requires a masked viewport for vertical scrolling.
        var viewportRect = new GameObject("Viewport", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D));
        viewportRect.transform.SetParent(area, false);
        var viewport = (RectTransform)viewportRect.transform;
        CodeUIBuilder.Stretch(viewport);
        var viewportImage = viewportRect.GetComponent<Image>();
        viewportImage.color = new Color(0f, 0f, 0f, 0.35f);
        viewportImage.raycastTarget = true;

        // Content is anchored across the top of the viewport, so its height alone (set after the
        // loop) decides how far it can scroll.
        var gridContent = CodeUIBuilder.CreateRect(viewport, "GridContent");
        gridContent.anchorMin = new Vector2(0f, 1f);
        gridContent.anchorMax = new Vector2(1f, 1f);
        gridContent.pivot = new Vector2(0.5f, 1f);
        gridContent.anchoredPosition = Vector2.zero;

        scroll.viewport = viewport;
        scroll.content = gridContent;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        // Each wheel step moves the list 40 units.
        scroll.scrollSensitivity = GridLeft;

        var highlight = Pick(colors?.pendingSelectionColor, new Color(0.85f, 0.68f, 0.25f, 1f));
        // cursor is the running y offset from the top of the content in design units; it only ever
        // decreases as headers and rows are placed.
        float cursor = -16f;
        foreach (var category in census.categories)
        {
            var header = CodeUIBuilder.CreateText(gridContent, "Header_" + category.title,
                $"{category.title}  {category.discoveredCount}/{category.totalCount}",
                26f, DimText, TextAlignmentOptions.Left);
            // Headers and cells share a 16-unit left inset, and each header takes 52 units of the
            // cursor.
            CodeUIBuilder.Place(header.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(DetailMinBodySize, cursor), new Vector2(1170f, 40f));
            cursor -= 52f;

            for (int i = 0; i < category.entries.Count; i++)
            {
                // Cells fill left to right in rows of 10. For example, index 12 lands in column 2,
                // row 1, at x = 16 + 236 = 252 and y = cursor - 118.
                int column = i % GridColumns;
                int row = i / GridColumns;
                var cell = BuildCell(gridContent, category.entries[i],
                    new Vector2(DetailMinBodySize + column * CellStride, cursor - row * CellStride), highlight);
                navTargets.Add(cell);
                if (firstCell == null)
                    firstCell = cell;
            }
            // Ceiling division: 23 entries give (23 + 9) / 10 = 3 rows. An empty category gives 0
            // rows, so it adds only its header and the 24-unit gap.
            int rows = (category.entries.Count + GridColumns - 1) / GridColumns;
            cursor -= rows * CellStride + 24f;
        }

        // Content height is the used depth plus a 24-unit bottom margin. For example, one category
        // of 23 cells ends with cursor at -446, giving a height of 470.
        gridContent.sizeDelta = new Vector2(0f, -cursor + 24f);
        // Starts at the top of the list; a value of 1 is the top edge in ScrollRect's normalized
        // range.
        scroll.verticalNormalizedPosition = 1f;
        ScrollRectSnapToSelection.GetOrAdd(scroll);
    }

    private CollectionLogCell BuildCell(Transform parent, CollectionCensus.Entry entry, Vector2 position, Color highlight)
    {
        var root = new GameObject("Cell_" + entry.scopedId, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        // The object stays inactive while components are added and configured, so their Awake and
        // OnEnable run only at the SetActive call below, after Entry, HoverChanged and colours are
        // set.
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        CodeUIBuilder.Place(root.transform as RectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), position, CellSize);

        var image = root.GetComponent<Image>();
        image.raycastTarget = true;

        var cell = root.AddComponent<CollectionLogCell>();
        cell.Entry = entry;
        cell.HoverChanged = ShowDetail;

        Color normal = entry.discovered
            ? new Color(0.10f, 0.10f, 0.14f, 0.90f)
            : new Color(0.05f, 0.05f, 0.07f, 0.90f);
        // Undiscovered cells get a darker base colour than discovered ones; both share the same
        // highlight.
        cell.Configure(image, normal, highlight);

        var visual = BuildCellContent(root.transform, entry);
        // Only text content is handed to the cell as a label; sprite content returns null and
        // keeps no label colours.
        if (visual != null)
            cell.SetLabel(visual, visual.color, new Color(0.05f, 0.05f, 0.07f, 1f));

        root.SetActive(true);
        return cell;
    }

    private TextMeshProUGUI BuildCellContent(Transform cell, CollectionCensus.Entry entry)
    {
        // Undiscovered entries reveal nothing but a question mark, whatever their kind.
        if (!entry.discovered)
        {
            var question = CodeUIBuilder.CreateText(cell, "Unknown", "?", 40f, FaintText, TextAlignmentOptions.Center);
            CodeUIBuilder.Stretch(question.rectTransform);
            return question;
        }

        if (entry.isDocument)
        {
            CreateSpriteImage(cell, "Paper", ArchiveIcons.For(entry.document?.series), new Vector2(64f, 80f));
            return null;
        }

        if (entry.isEnemy)
        {
            // An enemy with no idle sprite falls through to the text fallback at the end of this
            // method.
            var sprite = GetEnemyIdleSprite(entry.bareId);
            if (sprite != null)
            {
                CreateSpriteImage(cell, "Sprite", sprite, new Vector2(84f, 84f));
                return null;
            }
        }
        else
        {
            var icon = ItemIconLibrary.GetIcon(entry.iconId);
            if (icon != null)
            {
                CreateSpriteImage(cell, "Icon", icon, new Vector2(80f, 80f));
                return null;
            }
        }

        // No sprite at all: someone missed a sheet entry. Name it visibly rather
        // than silently identifying the entry as "unknown".
        var fallback = CodeUIBuilder.CreateText(cell, "Name", entry.displayName, 13f, BodyText, TextAlignmentOptions.Center);
        CodeUIBuilder.Place(fallback.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(100f, 100f));
        return fallback;
    }

    /// The idle pose the battle scene uses, taken from the same sheet data so the
    /// collection never carries its own copy of the crops.
    internal static Sprite GetEnemyIdleSprite(string enemyId)
    {
        // Reads the same sheet and clip data the battle scene reads; a null or empty id, or an
        // enemy with no sprites, yields null.
        if (string.IsNullOrEmpty(enemyId))
            return null;
        Sprite[] sprites = SpriteSheetLibrary.GetBattleSpritesForEnemy(enemyId);
        if (sprites == null || sprites.Length == 0)
            return null;
        var clips = SpriteSheetLibrary.GetSharedBattleClips();
        // The frame index comes from the first frame of the shared "idle" clip. With no such clip,
        // or an empty one, the first sprite is used.
        var idle = clips?.Find(clip => clip.name == "idle");
        if (idle == null || idle.frames.Count == 0)
            return sprites[0];
        int frame = idle.frames[0];
        // An index outside the sprite array also falls back to sprites[0] instead of throwing.
        return frame >= 0 && frame < sprites.Length ? sprites[frame] : sprites[0];
    }

    private static void CreateSpriteImage(Transform parent, string name, Sprite sprite, Vector2 size)
    {
        var sprited = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        sprited.transform.SetParent(parent, false);
        var image = sprited.GetComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        // Raycasts are off so the pointer reaches the cell's own image underneath and hover still
        // registers.
        image.raycastTarget = false;
        CodeUIBuilder.Place(sprited.transform as RectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size);
    }

    private void BuildDetailPanel(ColorSettings colors)
    {
        var panel = CodeUIBuilder.CreatePanel(content, "Detail",
            WithAlpha(Pick(colors?.topMenuColor, new Color(0.10f, 0.10f, 0.14f, 1f)), 0.88f), raycast: false);
        CodeUIBuilder.Place(panel.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(DetailLeft, PanelTop), new Vector2(DetailWidth, PanelHeight));
        NesWindow.Restyle(panel);
        // Clips anything the body pushes past the panel edges, including text still too tall at
        // the minimum font size.
        panel.gameObject.AddComponent<RectMask2D>();

        // The text column starts 20 units right of the 136-unit art: textLeft = 156, textWidth =
        // 614 - 48 - 156 = 410, innerWidth = 566.
        float textLeft = DetailArtSize + 20f;
        float textWidth = DetailWidth - DetailPadding * 2f - textLeft;
        float innerWidth = DetailWidth - DetailPadding * 2f;

        var header = CodeUIBuilder.CreateRect(panel.transform, "Header");
        CodeUIBuilder.Place(header, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(DetailPadding, -DetailPadding), new Vector2(innerWidth, DetailArtSize));

        var artBack = CodeUIBuilder.CreatePanel(header, "ArtBack", new Color(0f, 0f, 0f, 0.45f), raycast: false);
        CodeUIBuilder.Place(artBack.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(DetailArtSize, DetailArtSize));

        var artRect = new GameObject("Art", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        artRect.transform.SetParent(artBack.transform, false);
        detailArt = artRect.GetComponent<Image>();
        detailArt.preserveAspect = true;
        detailArt.raycastTarget = false;
        CodeUIBuilder.Place(detailArt.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(DetailArtSize - 12f, DetailArtSize - 12f));

        detailUnknownMark = CodeUIBuilder.CreateText(artBack.transform, "Unknown", "?", 64f, FaintText, TextAlignmentOptions.Center);
        CodeUIBuilder.Stretch(detailUnknownMark.rectTransform);

        const float nameHeight = 46f;
        const float kindHeight = 32f;

        detailName = CodeUIBuilder.CreateText(header, "Name", "", 38f, BodyText, TextAlignmentOptions.Left);
        // Name and kind stay on one line each and end in an ellipsis when too long, so the header
        // height never changes.
        detailName.textWrappingMode = TextWrappingModes.NoWrap;
        detailName.overflowMode = TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(detailName.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(textLeft, -22f), new Vector2(textWidth, nameHeight));

        detailKind = CodeUIBuilder.CreateText(header, "Kind", "", 24f, DimText, TextAlignmentOptions.Left);
        detailKind.textWrappingMode = TextWrappingModes.NoWrap;
        detailKind.overflowMode = TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(detailKind.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(textLeft, -74f), new Vector2(textWidth, kindHeight));

        // The divider sits 24 + 136 + 16 = 176 units below the panel top, just under the header.
        const float bodyTop = DetailPadding + DetailArtSize + 16f;
        var divider = CodeUIBuilder.CreatePanel(panel.transform, "Divider", new Color(1f, 1f, 1f, 0.12f), raycast: false);
        CodeUIBuilder.Place(divider.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(DetailPadding, -bodyTop), new Vector2(innerWidth, 2f));

        const float bodyPad = 18f;
        detailBody = CodeUIBuilder.CreateRect(panel.transform, "Body");
        CodeUIBuilder.Place(detailBody, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(DetailPadding, -(bodyTop + bodyPad)), new Vector2(innerWidth, 0f));
        // Body starts 194 units down, so the body may be 890 - 194 - 24 = 672 units tall.
        detailBodyMaxHeight = PanelHeight - (bodyTop + bodyPad) - DetailPadding;

        var layout = detailBody.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 14f;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        // The layout group sizes the children, and the fitter sets the body height to their
        // preferred total; FitDetailBody compares that total with the maximum.
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        var fitter = detailBody.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        detailDescription = CreateDetailBlock("Description", DetailBodySize);
        detailSection = CreateDetailBlock("Section", 22f);
        detailSection.characterSpacing = 4f;
        detailSection.color = Pick(colors?.pendingSelectionColor, new Color(0.85f, 0.68f, 0.25f, 1f));
        detailText = CreateDetailBlock("Text", DetailBodySize);
    }

    private TextMeshProUGUI CreateDetailBlock(string name, float size)
    {
        var block = CodeUIBuilder.CreateText(detailBody, name, "", size, BodyText, TextAlignmentOptions.Left);
        block.richText = true;
        block.textWrappingMode = TextWrappingModes.Normal;
        // Blocks start inactive; inactive children take neither space nor spacing in the vertical
        // layout, so hidden blocks leave no gap.
        block.gameObject.SetActive(false);
        return block;
    }

    private void ShowDetail(CollectionCensus.Entry entry)
    {
        // Hover before the panel exists, or with no entry, is ignored.
        if (detailName == null || entry == null)
            return;

        if (!entry.discovered)
        {
            // SetDetailHeader hides the question mark, so it must be reactivated after that call,
            // not before.
            SetDetailHeader(null, "???", entry.kind);
            detailUnknownMark.gameObject.SetActive(true);
            SetDetailBlock(detailDescription, "Not yet discovered.", DimText);
            SetDetailBlock(detailSection, null, default, FontStyles.Normal);
            SetDetailBlock(detailText, null, default, FontStyles.Normal);
        }
        else if (entry.isDocument)
        {
            ShowDocumentDetail(entry);
        }
        else if (entry.isEnemy)
        {
            ShowEnemyDetail(entry);
        }
        else
        {
            ShowItemDetail(entry);
        }

        // Every branch ends with a refit, because changing any block's text can change the body
        // height.
        FitDetailBody();
    }

    private void ShowItemDetail(CollectionCensus.Entry entry)
    {
        var item = entry.item;
        SetDetailHeader(ItemIconLibrary.GetIcon(entry.iconId), entry.displayName, ItemKind(entry));

        // A description only counts as lore when it says something the grants under
        // it do not. "Heals 20 on a normal hit." above a bullet reading the same
        // sentence is the same fact twice.
        string description = item != null && !ShopItemTooltipHelper.DescriptionRepeatsGrant(item)
            ? item.description?.Trim() : null;
        string stats = StatText(entry);
        bool hasStats = !string.IsNullOrWhiteSpace(stats);
        SetDetailBlock(detailDescription, description, BodyText);
        // The STATS heading and its text appear together or not at all; an empty stat string hides
        // both.
        SetDetailBlock(detailSection, hasStats ? "STATS" : null, detailSection.color, FontStyles.Normal);
        SetDetailBlock(detailText, hasStats ? stats : null, BodyText, FontStyles.Normal);
    }

    private void ShowDocumentDetail(CollectionCensus.Entry entry)
    {
        var document = entry.document;
        // With no document, act 1 is looked up; the act name is added to the kind only when the
        // lookup gives one.
        var act = Story.ActInfo(document?.act ?? 1)?.name;
        string kind = string.IsNullOrEmpty(act) ? entry.kind : $"{entry.kind}, {StoryText.Capitalise(act)}";
        SetDetailHeader(ArchiveIcons.For(document?.series), entry.displayName, kind);
        SetDetailBlock(detailDescription, document?.body?.Trim(), BodyText);
        SetDetailBlock(detailSection, null, default, FontStyles.Normal);
        SetDetailBlock(detailText, null, default, FontStyles.Normal);
    }

    private void ShowEnemyDetail(CollectionCensus.Entry entry)
    {
        var enemy = entry.enemy;
        SetDetailHeader(GetEnemyIdleSprite(entry.bareId), entry.displayName, EnemyKind(enemy));

        string tactics = enemy?.tactics?.Trim();
        bool hasTactics = !string.IsNullOrEmpty(tactics);
        // Enemy lore shows dim and italic in the description slot; tactics go under a TACTICS
        // heading only when present.
        SetDetailBlock(detailDescription, enemy?.lore?.Trim(), DimText, FontStyles.Italic);
        SetDetailBlock(detailSection, hasTactics ? "TACTICS" : null, detailSection.color, FontStyles.Normal);
        SetDetailBlock(detailText, hasTactics ? tactics : null, BodyText, FontStyles.Normal);
    }

    private void SetDetailHeader(Sprite art, string name, string kind)
    {
        detailArt.sprite = art;
        // The art image is disabled rather than left with no sprite, so no blank rectangle is
        // drawn.
        detailArt.enabled = art != null;
        detailUnknownMark.gameObject.SetActive(false);
        detailName.text = name ?? "";
        detailKind.text = kind ?? "";
    }

    private static void SetDetailBlock(TextMeshProUGUI block, string text, Color color, FontStyles style = FontStyles.Normal)
    {
        // Null, empty or whitespace text hides the block; colour and style are changed only when
        // it is shown.
        bool visible = !string.IsNullOrWhiteSpace(text);
        block.gameObject.SetActive(visible);
        if (!visible)
            return;
        block.text = text;
        block.color = color;
        block.fontStyle = style;
    }

    private void FitDetailBody()
    {
        // Tries 24, 22, 20, 18 and 16 in turn. After at most five passes it stops at 16 even if
        // the text still overflows, and the panel mask clips the rest.
        float size = DetailBodySize;
        while (true)
        {
            detailDescription.fontSize = size;
            detailText.fontSize = size;
            // Forces layout now so the preferred height reflects the font size just set, not the
            // values from the previous frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(detailBody);
            if (size <= DetailMinBodySize || LayoutUtility.GetPreferredHeight(detailBody) <= detailBodyMaxHeight)
                break;
            size -= 2f;
        }
    }

    private string StatText(CollectionCensus.Entry entry)
    {
        if (statTextCache.TryGetValue(entry.scopedId, out var cached))
            return cached;
        string text;
        try
        {
            text = ShopItemTooltipHelper.BuildStatText(entry.item);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[CollectionLogScreen] Stat text for {entry.scopedId} failed: {ex}");
            text = "";
        }
        statTextCache[entry.scopedId] = text;
        return text;
    }

    private static string ItemKind(CollectionCensus.Entry entry)
    {
        var weapon = entry.item as WeaponJson;
        // Only weapons with a subtype get a suffix. For example, subtype "great_sword" appends "
        // (Great sword)" to entry.kind.
        if (weapon != null && !string.IsNullOrEmpty(weapon.subType))
            return $"{entry.kind} ({Capitalize(weapon.subType)})";
        return entry.kind;
    }

    private static string EnemyKind(EnemyJson enemy)
    {
        var main = new List<string>();
        var extra = new List<string>();
        if (enemy?.tags != null)
        {
            foreach (var tag in enemy.tags)
            {
                if (string.IsNullOrWhiteSpace(tag))
                    continue;
                string t = tag.Trim().ToLowerInvariant();
                (t == "boss" || t == "elite" || t == "minion" ? extra : main).Add(Capitalize(t));
            }
        }
        main.AddRange(extra);
        return main.Count == 0 ? "Enemy" : string.Join(" ", main);
    }

    private static string Capitalize(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).Replace('_', ' ');

    private void RegisterNavigation(MonoBehaviour first)
    {
        var navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
            return;
        navigator.SetHoverTargets(navTargets);
        // Prefers the given cell, else the first target (the close button); with no navigator,
        // nothing here runs at all.
        var target = first != null ? first : (navTargets.Count > 0 ? navTargets[0] : null);
        if (target != null)
            navigator.ForceHover(target);
    }

    private void Update()
    {
        if (closing)
            return;
        bool cancel = KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        // Either the Cancel binding or mouse button 1 closes the overlay.
        if (!cancel && CursorModeService.GetMouseButtonDown(1))
            cancel = true;
        if (cancel)
        {
            UiSounds.Close();
            Close();
        }
    }

    private void Close()
    {
        if (closing)
            return;
        closing = true;
        // Stops a pending database coroutine so it cannot build into a screen being torn down.
        StopAllCoroutines();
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
        if (instance == this)
            instance = null;
        // Destroy takes effect later in the frame, so onClosed runs while the object still exists.
        // When OnDestroy finally runs, closing is already set and it skips the release.
        Destroy(gameObject);
        onClosed?.Invoke();
    }

    private void OnDestroy()
    {
        // Runs for any destruction, including Close, so the static reference is cleared either
        // way.
        if (instance == this)
            instance = null;
        // A teardown through Destroy never passes Close, so the stack entry has to
        // be released here or a later overlay inherits a foreign hover owner.
        if (focusPushed && !closing && FieldCursorNavigator.HasInstance)
        {
            var navigator = FieldCursorNavigator.Instance;
            if (navigator != null)
                navigator.ReleaseFocusOwnedBy(this);
            focusPushed = false;
        }
    }

    private static Color Pick(Color? value, Color fallback)
        => value.HasValue && value.Value.a > 0.001f ? value.Value : fallback;

    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    private static Vector2 CanvasReferenceSize()
    {
        var reference = CodeUIBuilder.ReferenceResolution;
        float screenWidth = Screen.width > 0 ? Screen.width : reference.x;
        float screenHeight = Screen.height > 0 ? Screen.height : reference.y;
        // The scale a screen-fitting reference canvas would use. For example, with a 1920x1080
        // reference and a 1440x1080 screen, match = 0.75, giving 1920x1440.
        float match = Mathf.Min(screenWidth / reference.x, screenHeight / reference.y);
        // A zero or near-zero scale would divide by almost nothing, so the reference size itself
        // is returned.
        if (match <= 0.0001f)
            return reference;
        return new Vector2(screenWidth / match, screenHeight / match);
    }
}
