using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Weird look for a battle, started when the current formation asks for
/// it. It swaps the game's font and window frame for the look's own on the
/// battle screen and the pause canvas, puts a chosen background behind the
/// stage, draws foes from StreamingAssets/Sprites/Battle/Enemies/{id}.png,
/// hides the party sprites' renderers, builds party boxes and narration
/// windows, and hangs each foe's health bar under the foe on screen.
///
/// Skinning runs once at Begin and Apply, then every frame before the
/// canvases render, over the elements waiting in the UI and TMPro rebuild
/// queues. If the UI queue can't be read, the whole screen is skinned
/// instead.
/// </summary>
public sealed class WeirdLook : MonoBehaviour
{
    public const string LookId = "weird";

    private Transform screenRoot;
    private SpriteBattleStage stage;
    private RectTransform hudContainer;
    private Transform turnsList;
    private TMP_FontAsset gameFont;
    private Material gameMaterial;
    private TMP_FontAsset weirdFont;
    private Material weirdMaterial;
    private Sprite frameSprite;
    private Sprite windowSprite;
    private FormationJson formationJson;

    /// <summary>
    /// Screen-space surface showing the chosen background behind the stage,
    /// on a canvas drawn far back from the stage camera. Null outside a Weird
    /// battle.
    /// </summary>
    public WeirdBackground Backdrop { get; private set; }

    /// <summary>
    /// The party's boxes, hung in the battle's screen container. Null before
    /// Apply builds them.
    /// </summary>
    public WeirdPartyBoxes Boxes { get; private set; }

    /// <summary>
    /// The narration windows, built during Apply. Null otherwise.
    /// </summary>
    public WeirdNarration Narration { get; private set; }

    public int SwappedFonts { get; private set; }
    public int SwappedWindows { get; private set; }
    public int SwappedSprites { get; private set; }
    public int FoeBars => foeBars.Count;

    /// <summary>The foe bars by unit, for the layout check.</summary>
    public IReadOnlyDictionary<BattleUnit, RectTransform> FoeBarRects => foeBars;

    /// <summary>
    /// The foes that kept their own art, each with the reason.
    /// </summary>
    public List<string> SkippedFoes { get; } = new List<string>();

    private readonly List<Transform> hidden = new List<Transform>();
    private readonly Dictionary<BattleUnit, RectTransform> foeBars =
        new Dictionary<BattleUnit, RectTransform>();
    private readonly Dictionary<RectTransform, TMP_Text> foeCaptions =
        new Dictionary<RectTransform, TMP_Text>();
    private readonly HashSet<TMP_Text> keepGameFont = new HashSet<TMP_Text>();
    private readonly List<Renderer> partyRenderers = new List<Renderer>();
    /// <summary>
    /// Shared across battles and keyed by enemy id; a destroyed sprite fails the cached != null
    /// check and is loaded again from disk.
    /// </summary>
    private static readonly Dictionary<string, Sprite> rawSprites =
        new Dictionary<string, Sprite>();
    /// <summary>
    /// The UI's own rebuild list, read by reflection and cached for the app's life; null when the
    /// field can't be read.
    /// </summary>
    private static IList<ICanvasElement> screenRebuildQueue;
    /// <summary>
    /// TMPro's rebuild list, cached only once both the manager and its field are found, so a null
    /// result is retried each frame.
    /// </summary>
    private static List<TMP_Text> worldTextRebuildQueue;
    private static bool queueWarned;
    private const float LaneSpacing = 0.48f;
    /// <summary>
    /// How far each row of foes climbs.
    /// </summary>
    private const float RowRise = 0.26f;
    private const float FrontLineHeight = 0.5f;
    /// <summary>
    /// Fixed sizes for the foe captions, so the row of bars doesn't depend on
    /// what the names say.
    /// </summary>
    private const float CaptionFontSize = 28f;
    private const float CaptionHeight = 34f;
    private const float CaptionMaxWidth = 320f;
    private const float CaptionGap = 2f;
    private const float FoeBarFallbackWidth = 130f;
    /// <summary>
    /// The lowest height a foe bar is given.
    /// </summary>
    private const float FoeBarMinHeight = 36f;

    /// <summary>
    /// Where a box's preview sits: its top-right corner nudged this much
    /// further up and in, so it reads as a stamp on the card.
    /// </summary>
    private const float PreviewInset = 12f;
    private const float PreviewLift = 4f;

    /// <summary>
    /// How far above a box a scripted move's line ends.
    /// </summary>
    private const float LineEndLift = 6f;

    private const string PauseCanvasName = "BattlePauseCanvas";

    public static WeirdLook Current { get; private set; }

    /// <summary>Whether the given formation asks for this look.</summary>
    public static bool Wants(string formationId)
    {
        if(string.IsNullOrEmpty(formationId)) return false;
        return GameDatabase.Instance?.GetFormation(formationId)?.Json?.look == LookId;
    }

    /// <summary>Starts the look when the current formation asks for it.</summary>
    public static void BeginIfWanted(Transform screenRoot)
    {
        string id = ExpeditionState.Instance?.currentFormation;
        if(!Wants(id)) return;

        var go = new GameObject("Weird Look");
        go.transform.SetParent(screenRoot, false);
        go.AddComponent<WeirdLook>().Begin(screenRoot, GameDatabase.Instance.GetFormation(id).Json);
    }

    /// <summary>
    /// Apply only to the view Begin skinned, so another screen is left alone.
    /// </summary>
    public static void ApplyIfWanted(Transform screenRoot)
    {
        if(Current == null || Current.screenRoot != screenRoot) return;
        if(!(BattleStage.Current is SpriteBattleStage stage)) return;
        Current.Apply(stage);
    }

    private void OnDestroy()
    {
        Canvas.preWillRenderCanvases -= BeforeDraw;
        // Only the live look clears the shared flags, so a stale instance being destroyed leaves a
        // newer one's state alone.
        if(Current == this) { Current = null; InfoBoxController.HideOverrides = false; BattleIntentReadouts.PartyEmphasis = false; }
        // Hands cell placement back to the stage once this look is gone.
        if(stage != null) stage.EnemyCellOverride = null;
    }

    private void Begin(Transform screenRoot, FormationJson json)
    {
        // Set first so the static ApplyIfWanted and the flags below refer to this instance.
        Current = this;
        this.screenRoot = screenRoot;
        formationJson = json;
        InfoBoxController.HideOverrides = true;
        BattleIntentReadouts.PartyEmphasis = true;

        // The game's font and material, and the look's own.
        gameFont = CodeUIBuilder.DefaultFont;
        gameMaterial = gameFont != null ? gameFont.material : null;
        weirdFont = WeirdLookKit.Font;
        weirdMaterial = weirdFont != null ? weirdFont.material : null;
        frameSprite = NesWindow.FrameSprite;
        windowSprite = WeirdLookKit.WindowSprite(false);

        // The stage doesn't exist yet, so this first pass covers only the screen tree and pause
        // canvas; Apply repeats it.
        SkinAll();
        // Unsubscribed in OnDestroy; without that the static event would keep calling into a
        // destroyed look.
        Canvas.preWillRenderCanvases += BeforeDraw;
    }

    /// <summary>
    /// Dresses the stage once it exists: backdrop, foes, placement, skin,
    /// hidden party, narration, boxes and the HUD to hide.
    /// </summary>
    private void Apply(SpriteBattleStage stage)
    {
        this.stage = stage;
        // Apply's order matters: the foes get their new art before PlaceStage measures their
        // cells, and the skin pass runs again once the new UI exists.
        BuildBackdrop(stage, formationJson.lookBackground);
        SkinFoes(stage);
        PlaceStage(stage);
        SkinAll();
        HideParty();
        BuildNarration();
        BuildBoxes(stage);
        FindHudToHide();
    }

    /// <summary>
    /// Foe cell positions: each row shifts half a lane sideways and rises by
    /// <see cref="RowRise"/>.
    /// </summary>
    private static Vector2? FoeCell(int row, int column) =>
        new Vector2((column - (BattleLayout.EnemyGridCols - 1) / 2f + row * 0.5f) * LaneSpacing,
                    row * RowRise);

    /// <summary>
    /// Moves the foe container so the middle of the foes' columns sits at the
    /// center of the screen, converting the needed screen shift to world
    /// space.
    /// </summary>
    private void PlaceStage(SpriteBattleStage stage)
    {
        var battle = BattleController.Instance;
        var cam = stage.StageCamera;
        if(battle == null || cam == null || stage.EnemyContainer == null) return;

        // The override must be in place before SlotOf is read below, so the centering uses the new
        // cell positions.
        stage.EnemyCellOverride = FoeCell;
        var cells = battle.enemyUnits.Where(u => u != null)
                                     .Select(SpriteBattleStage.SlotOf).ToList();
        // Example: cells at x -0.48 and 0.48 give an offset of 0, so the container's own origin is
        // centered; with no foes it stays 0.
        float offset = cells.Count > 0
            ? (cells.Min(c => c.x) + cells.Max(c => c.x)) / 2f
            : 0f;
        // Keeps the foes' own depth, so the move is only across the screen plane.
        float z = stage.EnemyContainer.TransformPoint(new Vector2(offset, 0)).z;
        var screen = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Vector3 current = stage.EnemyContainer.TransformPoint(new Vector2(offset, 0));
        Vector3 target = ScreenToWorld(cam, screen, z);
        stage.EnemyContainer.position += target - current;
        // The foes just moved: redo the stage's intro offsets from the new spot.
        stage.OffsetActorsForIntro();
    }

    private static Vector3 ScreenToWorld(Camera cam, Vector2 screen, float z)
    {
        // ScreenToWorldPoint takes a distance from the camera, not a world z; this holds for a
        // camera looking down the z axis.
        Vector3 world = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, z - cam.transform.position.z));
        // Written back so rounding in the projection can't push the point off its depth.
        world.z = z;
        return world;
    }

    private void BuildBoxes(SpriteBattleStage stage)
    {
        var container = screenRoot != null
            ? FindDeep(screenRoot, "ScreenUIContainer") as RectTransform : null;
        if(container == null)
            container = CodeUIBuilder.CreateCanvas(transform,
                "Weird Boxes Canvas", 900).transform as RectTransform;
        var party = BattleController.Instance != null
            ? BattleController.Instance.playerUnits.Cast<BattleUnit>().ToList()
            : new List<BattleUnit>();
        Boxes = WeirdPartyBoxes.Create(container, party, stage);
    }

    private void FindHudToHide()
    {
        if(screenRoot == null) return;
        foreach(var name in new[] { "Lower Party UI", "Lower Enemy UI" })
        {
            var t = FindDeep(screenRoot, name);
            if(t != null) hidden.Add(t);
        }
        var worldUI = FindDeep(screenRoot, "WorldUI");
        var pointer = worldUI != null ? FindDeep(worldUI, "Pointer") : null;
        if(pointer != null) hidden.Add(pointer);
    }

    private void LateUpdate()
    {
        // Flatten the hidden HUD every frame so it stays gone.
        foreach(var t in hidden)
            if(t != null) t.localScale = Vector3.zero;
        PinPartyAnchors();
        HangFoeBars();
    }

    /// <summary>
    /// Each foe's name and health hang on the screen under it. The game's
    /// lower entry for the foe gets hidden; its MainBar is moved into the
    /// screen container instead, which the game shows, hides and drains as
    /// usual, with the name in the game's own font.
    /// </summary>
    private void HangFoeBars()
    {
        var battle = BattleController.Instance;
        var view = BattleView.Instance;
        var cam = stage != null ? stage.StageCamera : null;
        if(battle == null || view == null || cam == null) return;
        if(hudContainer == null && screenRoot != null)
            hudContainer = FindDeep(screenRoot, "ScreenUIContainer") as RectTransform;
        if(hudContainer == null) return;

        foreach(BattleEnemy enemy in battle.enemyUnits)
        {
            // A bar is moved once per foe and reused; one destroyed since is looked up again.
            if(!foeBars.TryGetValue(enemy, out RectTransform bar) || bar == null)
            {
                var entry = view.GetLowerEntry(enemy);
                var main = entry != null ? entry.transform.Find("MainBar") as RectTransform : null;
                // A foe with no lower entry or MainBar gets no hanging bar and is tried again next
                // frame.
                if(main == null) continue;
                /// Reparented without keeping its world position; the bar's
                /// own rect size carries over.
                var size = main.rect.size;
                main.SetParent(hudContainer, false);
                main.anchorMin = main.anchorMax = new Vector2(0.5f, 0.5f);
                // Pivot at the top center, so the bar hangs downward from the point it's placed
                // at.
                main.pivot = new Vector2(0.5f, 1f);
                main.sizeDelta = size;
                main.localScale = Vector3.one;
                StyleFoeCaption(main);
                foeBars[enemy] = bar = main;
            }
            var unitView = stage.GetView(enemy);
            // Hidden bars still get their deactivation every frame, so a foe that dies or leaves
            // drops its bar.
            bool alive = unitView != null && enemy.IsAlive() && !enemy.IsRemovedFromBattle;
            bar.gameObject.SetActive(alive);
            if(!alive) continue;
            // The sprite's width measured on screen. Corners rather than
            // origin, since a row-shifted foe's pivot isn't its middle.
            var rig = unitView.WorldBars;
            var strip = rig != null && rig.Fill != null
                ? rig.Fill.parent.Find("Container") : null;
            if(strip != null && strip.TryGetComponent<SpriteRenderer>(out var sprite)
               && TryHudPoint(cam, new Vector3(sprite.bounds.min.x, sprite.bounds.min.y, sprite.bounds.center.z),
                              out Vector2 left)
               && TryHudPoint(cam, new Vector3(sprite.bounds.max.x, sprite.bounds.min.y, sprite.bounds.center.z),
                              out Vector2 right)
               && right.x - left.x > 20f)
            {
                bar.sizeDelta = new Vector2(right.x - left.x, FoeBarHeight(bar));
                // Sits PreviewInset below the sprite's bottom edge and centered between its
                // corners.
                bar.anchoredPosition = new Vector2((left.x + right.x) * 0.5f,
                    left.y - PreviewInset);
            }
            else
            {
                bar.sizeDelta = new Vector2(
                    Mathf.Max(bar.sizeDelta.x, FoeBarFallbackWidth), FoeBarHeight(bar));
                if(TryHudPoint(cam, unitView.Root.position, out Vector2 p))
                    bar.anchoredPosition = p + Vector2.down * 30f;
            }
            FitFoeCaption(bar);
        }
    }

    private void StyleFoeCaption(RectTransform bar)
    {
        // The game's own TMP element in the bar. It keeps its own text, so
        // the foe's name stays live per encounter.
        if(!(bar.Find("Text") is RectTransform t)
           || !t.TryGetComponent<TMP_Text>(out var caption)) return;
        /// Bottom-centered, at a fixed size, unwrapped and ellipsized.
        t.anchorMin = t.anchorMax = new Vector2(0.5f, 0f);
        t.pivot = new Vector2(0.5f, 0.5f);
        // Below the bar's bottom edge, so the name sits under the bar rather than on it.
        t.anchoredPosition = new Vector2(0f, -19f);
        t.sizeDelta = new Vector2(CaptionMaxWidth, 58f);
        caption.enableAutoSizing = false;
        caption.fontSize = CaptionFontSize;
        caption.textWrappingMode = TextWrappingModes.NoWrap;
        caption.overflowMode = TextOverflowModes.Ellipsis;
        caption.alignment = TextAlignmentOptions.Center;
        if(gameFont != null)
        {
            caption.font = gameFont;
            caption.fontSharedMaterial = gameMaterial != null ? gameMaterial : gameFont.material;
        }
        /// The skinning pass leaves kept captions in the game font.
        keepGameFont.Add(caption);
        foeCaptions[bar] = caption;
    }

    /// <summary>
    /// The game's caption keeps its own text; fitting just makes sure it is
    /// fully opaque when it has any.
    /// </summary>
    private void FitFoeCaption(RectTransform bar)
    {
        if(!foeCaptions.TryGetValue(bar, out TMP_Text caption) || caption == null
           || string.IsNullOrEmpty(caption.text)) return;
        var c = caption.color;
        if(c.a < 1f) { c.a = 1f; caption.color = c; }
    }

    /// <summary>
    /// A foe bar's height, never below <see cref="FoeBarMinHeight"/>.
    /// </summary>
    private static float FoeBarHeight(RectTransform bar) =>
        Mathf.Max(bar.sizeDelta.y, FoeBarMinHeight);

    /// <summary>World point to the container's local space, treating the
    /// HUD canvas as a screen space overlay.</summary>
    private bool TryHudPoint(Camera cam, Vector3 world, out Vector2 local)
    {
        // A point behind the camera still projects here; nothing below checks its depth.
        Vector2 screen = cam.WorldToScreenPoint(world);
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(
            hudContainer, screen, null, out local);
    }

    /// <summary>
    /// Each member's anchors follow their own box every frame: the pointer
    /// and combat text above it, the overhead readouts at its top-right
    /// corner and the scripted move's line end just above it.
    /// </summary>
    private void PinPartyAnchors()
    {
        var battle = BattleController.Instance;
        var cam = stage != null ? stage.StageCamera : null;
        if(battle == null || cam == null || Boxes == null) return;
        foreach(BattlePlayer member in battle.playerUnits)
        {
            IBattleUnitView view = stage.GetView(member);
            if(view == null) continue;
            // 70 units above the box for the pointer, 20 for combat text, LineEndLift for the move
            // line; a member with no box gets null and keeps its anchor.
            Vector2? top = Boxes.ScreenTop(member, 70f);
            if(view.GetAnchor(BattleAnchor.Finger) is Transform finger && top != null)
                finger.position = ScreenToWorld(cam, top.Value,
                    finger.position.z);
            if(view.GetAnchor(BattleAnchor.CombatText) is Transform combat)
            {
                Vector2? floor = Boxes.ScreenTop(member, 20f);
                if(floor != null)
                    combat.position = ScreenToWorld(cam, floor.Value,
                        combat.position.z);
            }
            /// The overhead readouts, at the window's top-right corner.
            Vector2? preview = Boxes.ScreenTopRight(member, PreviewInset, PreviewLift);
            if(view is BattleActor actor && preview != null)
                actor.OverheadOverride = ScreenToWorld(cam, preview.Value,
                    actor.transform.position.z);
            /// The scripted move's line ends just above the window.
            Vector2? mark = Boxes.ScreenTop(member, LineEndLift);
            if(view is BattleActor marked && mark != null)
                marked.IntentEndOverride = ScreenToWorld(cam, mark.Value, marked.transform.position.z);
        }
    }

    private void BuildBackdrop(SpriteBattleStage stage, string backgroundId)
    {
        // Both of the stage's own backgrounds are switched off so only this picture shows.
        if(stage.Hd2d != null) stage.Hd2d.enabled = false;
        if(stage.Backdrop != null) stage.Backdrop.enabled = false;

        var cam = stage.StageCamera;

        // A canvas drawn by the stage's camera, far back between its clip
        // planes and sorted behind everything else, so the picture stays
        // behind the battle.
        var go = new GameObject("Weird Backdrop", typeof(RectTransform), typeof(Canvas));
        go.transform.SetParent(transform, false);
        var canvas = go.GetComponent<Canvas>();
        if(cam != null)
        {
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            // 90% of the way from the near to the far clip plane, so the stage's sprites stand in
            // front while the canvas still renders.
            canvas.planeDistance = Mathf.Lerp(cam.nearClipPlane, cam.farClipPlane,
                                              0.9f);
        }
        else canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingLayerName = "Default";
        // Sorts behind other Default-layer canvases.
        canvas.sortingOrder = -1000;

        var frame = new GameObject("Backdrop", typeof(RectTransform), typeof(RawImage));
        frame.transform.SetParent(go.transform, false);
        CodeUIBuilder.Stretch(frame.transform as RectTransform);
        // The backdrop never catches clicks meant for the battle UI.
        frame.GetComponent<RawImage>().raycastTarget = false;

        Backdrop = frame.AddComponent<WeirdBackground>();
        Backdrop.Init(WeirdLookData.Load().Get(backgroundId));
    }

    private void SkinFoes(SpriteBattleStage stage)
    {
        foreach(var unit in BattleController.Instance != null
            ? BattleController.Instance.enemyUnits.Cast<BattleUnit>()
            : Enumerable.Empty<BattleUnit>())
        {
            var view = stage.GetView(unit);
            if(!(view is BattleActor actor) || !(unit is BattleEnemy foe)
               || actor.animator == null)
            {
                SkippedFoes.Add($"{unit?.UnitName}: view {view?.GetType().Name ?? "none"}");
                continue;
            }
            // Foes keep their own art when the view isn't an animated actor or no PNG exists for
            // the id; each reason is listed in SkippedFoes.
            Sprite raw = RawSprite(foe.enemyMember?.EnemyID);
            if(raw == null)
            {
                SkippedFoes.Add($"{unit.UnitName}: no sprite for {foe.enemyMember?.EnemyID}");
                continue;
            }
            /// One cell, played through the shared battle clips.
            actor.animator.Initialize(new[] { raw },
                                      SpriteSheetLibrary.GetSharedBattleClips());
            actor.GetComponentInChildren<AutoSizeCollider>()?.Resize();
            SwappedSprites++;
        }
    }

    private static Sprite RawSprite(string enemyId)
    {
        if(string.IsNullOrEmpty(enemyId)) return null;
        if(rawSprites.TryGetValue(enemyId, out Sprite cached) && cached != null) return cached;
        string path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle",
                                   "Enemies", enemyId + ".png");
        // A missing file isn't cached either, so the disk is checked again each time.
        if(!File.Exists(path)) return null;
        /// PNG.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
          name = enemyId + " (weird)" };
        // Unreadable image data returns null and nothing is cached, so the next call tries again.
        if(!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) return null;
        var sprite = Sprite.Create(texture,
            new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f), 128f);
        sprite.name = enemyId;
        rawSprites[enemyId] = sprite;
        return sprite;
    }

    private void SkinAll()
    {
        FindTurnsList();
        if(screenRoot != null) SkinUnder(screenRoot);
        /// The pause panel lives under the BattlePauseCanvas root, which
        /// isn't part of the screen root.
        foreach(Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(
            FindObjectsInactive.Include, FindObjectsSortMode.None))
            if(c.isRootCanvas && c.name == PauseCanvasName
               && (screenRoot == null || !c.transform.IsChildOf(screenRoot)))
                SkinUnder(c.transform);
    }

    private void SkinUnder(Transform root)
    {
        foreach(TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            SkinText(text);
        foreach(Image image in root.GetComponentsInChildren<Image>(true))
            SkinImage(image);
    }

    /// <summary>
    /// Runs on Canvas.preWillRenderCanvases, before the UI rebuilds and
    /// draws: elements dirtied earlier in the frame are still queued.
    /// </summary>
    private void BeforeDraw()
    {
        if(screenRoot == null) return;
        var texts = ScreenRebuildQueue();
        var images = WorldTextRebuildQueue();
        // With no UI queue to read, every text and image on the screen and pause canvas is walked
        // each frame instead.
        if(texts == null) SkinAll();
        else
        {
            /// The UI rebuild queue holds both the TMPro texts and the UGUI
            /// images waiting for a rebuild this frame.
            for(int i = 0; i < texts.Count; i++)
            {
                switch(texts[i])
                {
                    case TMP_Text text: SkinText(text); break;
                    case Image image: SkinImage(image); break;
                }
            }
        }
        // TMPro's queue holds only texts, so each entry goes through SkinText despite the local's
        // name.
        if(images != null)
            for(int i = 0; i < images.Count; i++)
                SkinText(images[i]);

        // Runs every frame because renderers added under the party container after Apply would
        // otherwise draw.
        HideParty();
    }

    private void SkinText(TMP_Text text)
    {
        // With no look font, or one identical to the game's, there is nothing to swap and the
        // counter never moves.
        if(text == null || weirdFont == null || weirdFont == gameFont) return;
        TMP_FontAsset current = text.font;
        Material currentMat = text.fontSharedMaterial;
        /// Already weird: one compare, the common case for the text
        /// re-enqueued every frame.
        if(current == weirdFont && currentMat == weirdMaterial) return;
        // A null game material matches any material on a text in the game font, so such texts
        // still count as the game's.
        bool isGame = current == gameFont && (gameMaterial == null || currentMat == gameMaterial);
        // Catches texts whose font and material disagree, one from each pair, so they can be set
        // right either way.
        bool isOtherMat = current == gameFont && currentMat == weirdMaterial
                          || current == weirdFont && currentMat == gameMaterial;
        // Texts in any third font are left alone.
        if(!isGame && !isOtherMat) return;
        // Only the battle screen's tree and the pause canvas are repainted; other screens sharing
        // the font keep it.
        if(!Skinned(text.transform, text)) return;
        if(KeepsGameFont(text))
        {
            /// A kept text with mixed font and material goes back to the
            /// game's pair.
            if(isOtherMat)
            {
                text.font = gameFont;
                text.fontSharedMaterial = gameMaterial;
            }
            return;
        }
        text.font = weirdFont;
        text.fontSharedMaterial = weirdMaterial;
        // Counts swaps, not texts: a text the game resets to its font and that is skinned again
        // counts again.
        SwappedFonts++;
    }

    private void SkinImage(Image image)
    {
        if(image == null || frameSprite == null || image.sprite != frameSprite
           || !Skinned(image.transform, image)) return;
        // Only images showing the game's exact frame sprite change; any other sprite, including
        // the look's own, is skipped.
        image.sprite = windowSprite;
        SwappedWindows++;
    }

    /// <summary>
    /// Which text and frames this look repaints: the battle screen's own
    /// tree and anything under the pause menu's root canvas.
    /// </summary>
    private bool Skinned(Transform t, Graphic graphic)
    {
        // IsChildOf is also true for the root itself.
        if(screenRoot != null && t.IsChildOf(screenRoot)) return true;
        var root = graphic.canvas;
        return root != null && root.rootCanvas != null
               && root.rootCanvas.name == PauseCanvasName;
    }

    /// <summary>
    /// Texts that stay in the game's font: the foe captions, the combat
    /// numbers and the turn queue.
    /// </summary>
    private bool KeepsGameFont(TMP_Text text)
    {
        // Kept captions are checked first because they live inside the screen tree and would
        // otherwise be swapped.
        if(keepGameFont.Contains(text)) return true;
        var numbers = CombatNumberManager.Instance != null
            ? CombatNumberManager.Instance.Container : null;
        if(numbers != null && text.transform.IsChildOf(numbers)) return true;
        return turnsList != null && text.transform.IsChildOf(turnsList);
    }

    private void FindTurnsList()
    {
        // Looked up only until found; it can appear after Begin, so each skin pass tries again.
        if(turnsList == null && screenRoot != null)
            turnsList = FindDeep(screenRoot, "TurnsList");
    }

    /// <summary>
    /// The party sprites stay on the stage under their boxes, so their
    /// renderers are switched off instead of the actors being hidden: the
    /// stage positions and animations keep working with the same references.
    /// </summary>
    private void HideParty()
    {
        if(stage == null || stage.PartyContainer == null) return;
        // The list overload clears and refills the same list, so this per-frame call reuses one
        // buffer.
        stage.PartyContainer.GetComponentsInChildren(true, partyRenderers);
        foreach(Renderer r in partyRenderers)
            if(!r.forceRenderingOff) r.forceRenderingOff = true;
    }

    /// <summary>
    /// The UI's own graphic rebuild queue, read once through reflection. When
    /// it can't be read, a warning is logged once and the caller skins the
    /// whole screen instead.
    /// </summary>
    private static IList<ICanvasElement> ScreenRebuildQueue()
    {
        if(screenRebuildQueue != null) return screenRebuildQueue;
        // Relies on a private field name of Unity UI; a rename leaves this null and triggers the
        // whole-screen fallback.
        screenRebuildQueue = typeof(CanvasUpdateRegistry)
            .GetField("m_GraphicRebuildQueue",
                      BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(CanvasUpdateRegistry.instance) as IList<ICanvasElement>;
        // Warned once per app run, though the lookup is retried each frame while it fails.
        if(screenRebuildQueue == null && !queueWarned)
        {
            queueWarned = true;
            Debug.LogWarning("[WeirdLook] Can't read the canvas rebuild queue; skinning the whole screen every frame.");
        }
        return screenRebuildQueue;
    }

    /// <summary>
    /// TMPro's own rebuild queue, held by the TMP_UpdateManager singleton.
    /// </summary>
    private static List<TMP_Text> WorldTextRebuildQueue()
    {
        if(worldTextRebuildQueue != null) return worldTextRebuildQueue;
        object manager = typeof(TMP_UpdateManager)
            .GetField("s_Instance", BindingFlags.Static | BindingFlags.NonPublic)
            ?.GetValue(null);
        if(manager == null) return null;
        return worldTextRebuildQueue = typeof(TMP_UpdateManager)
            .GetField("m_GraphicRebuildQueue",
                      BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(manager) as List<TMP_Text>;
    }

    /// <summary>
    /// The narration windows go in the battle's own screen container, or a
    /// canvas of their own when there is none.
    /// </summary>
    private void BuildNarration()
    {
        var container = screenRoot != null
            ? FindDeep(screenRoot, "ScreenUIContainer") as RectTransform : null;
        if(container == null)
            container = CodeUIBuilder.CreateCanvas(transform,
                "Weird Narration Canvas", 900).transform as RectTransform;
        Narration = WeirdNarration.Create(container);
    }

    private static Transform FindDeep(Transform root, string name)
    {
        // Depth-first, so the first match in child order wins when names repeat.
        if(root.name == name) return root;
        foreach(Transform child in root)
        {
            var found = FindDeep(child, name);
            if(found != null) return found;
        }
        return null;
    }
}
