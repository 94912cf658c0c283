using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The depth treatment of the sprite battle: the flat backdrop is handed to a perspective camera
/// that films it as a set under the battle camera, each unit gets its floor shadows, and the view
/// leans toward whoever's side is acting and pushes in on the acting unit. Every venue brings its
/// own look (<see cref="Hd2dLooks"/>). Disabling the component, or another stage taking over,
/// restores the flat battle exactly as the scene had it.
/// </summary>
[DefaultExecutionOrder(1000)]
public class Hd2dBattleLook : MonoBehaviour
{
    /// <summary>The look currently showing, or null.</summary>
    public static Hd2dBattleLook Current { get; private set; }

    /// <summary>Whether a venue's drift sways the set.</summary>
    public static bool DriftEnabled = true;

    /// <summary>The clock the drift reads; null reads scaled game time.</summary>
    public static System.Func<float> DriftClock;

    /// <summary>Pins the lean to this value while set.</summary>
    public static float? LeanOverride;

    /// <summary>Pins the zoom to this value while set.</summary>
    public static float? ZoomOverride;

    // The set is drawn on the layer of the culling mask's sign bit, by the environment camera only.
    private const int SetLayer = 31;
    private const int SetMask = int.MinValue;
    // Easing: a full lean or push-in lands in half a second.
    private const float EaseSeconds = 0.5f;
    // The widest frame the art is composed for.
    private const float DesignAspect = 16f / 9f;
    private const float EnvironmentFieldOfView = 30f;

    private SpriteBattleStage stage;
    private SpriteRenderer backdrop;
    private Camera battleCamera;
    private Camera environmentCamera;
    // The environment camera's post effect material, which PrepareRender hands the sun.
    private Material postMaterial;
    private SpriteRenderer set;
    private SpriteRenderer foreground;
    private Hd2dLook look;
    private Sprite lookFor;
    private bool superseded;
    private bool applied;

    private bool restKnown;
    private float restSize;
    private Vector3 restPosition;
    private float writtenSize = float.NaN;
    private Vector3 writtenPosition;
    private CameraClearFlags savedClearFlags;
    private int savedCullingMask;

    private readonly List<Hd2dUnitShadow> shadows = new List<Hd2dUnitShadow>();
    private Material contactMaterial;
    private Shader shadowShader;

    public Hd2dLook Look => look;
    public bool IsApplied => applied;
    public Camera EnvironmentCamera => environmentCamera;
    public SpriteRenderer Foreground => foreground != null && foreground.sprite != null ? foreground : null;
    public IReadOnlyList<Hd2dUnitShadow> Shadows => shadows;

    public float Lean { get; private set; }
    public float LeanTarget { get; private set; }
    public float Zoom { get; private set; } = 1f;
    public float ZoomTarget { get; private set; } = 1f;
    /// <summary>The viewport point the push-in holds still.</summary>
    public Vector2 ZoomAnchor { get; private set; } = new Vector2(0.5f, 0.5f);
    public Vector2 ZoomAnchorTarget { get; private set; } = new Vector2(0.5f, 0.5f);
    /// <summary>The viewport heights the units' feet span (low, high): the band kept in focus.</summary>
    public Vector2 FocusBand { get; private set; } = new Vector2(0.2f, 0.5f);

    /// <summary>The share of the screen's width the composed frame takes at this aspect.</summary>
    public static float FrameWidth(float aspect)
    {
        return aspect > 0f ? Mathf.Min(aspect, DesignAspect) / aspect : 1f;
    }

    /// <summary>Where a world point lands on screen with the view at rest: no lean, no push-in.</summary>
    public static Vector3 UnzoomedScreenPoint(Camera camera, Vector3 world)
    {
        Hd2dBattleLook look = Current;
        if (camera == null) return Vector3.zero;
        if (look == null || look.battleCamera != camera || !look.restKnown || !camera.orthographic)
            return camera.WorldToScreenPoint(world);
        Vector2 viewport = look.RestViewport(world);
        return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, world.z - look.restPosition.z);
    }

    /// <summary>Hooks the look to its stage and backdrop; called as the stage comes alive.</summary>
    public void Attach(SpriteBattleStage owner, SpriteRenderer backdropRenderer)
    {
        stage = owner;
        backdrop = backdropRenderer;
        battleCamera = owner != null ? owner.StageCamera : null;
        Refresh();
    }

    /// <summary>Stands the look down while another stage shows, and back up after.</summary>
    public void SetSuperseded(bool value)
    {
        superseded = value;
        Refresh();
    }

    /// <summary>Eases the view back to rest: no lean, no push-in.</summary>
    public void ResetView()
    {
        LeanTarget = 0f;
        ZoomTarget = 1f;
        ZoomAnchorTarget = new Vector2(0.5f, 0.5f);
    }

    /// <summary>The battle camera as the scene had it, before any push-in.</summary>
    public bool TryGetRestCamera(out float size, out Vector3 position)
    {
        size = restSize;
        position = restPosition;
        return applied && restKnown;
    }

    private void OnEnable()
    {
        BattleStage.TurnBegan += OnTurnBegan;
        Refresh();
    }

    private void OnDisable()
    {
        BattleStage.TurnBegan -= OnTurnBegan;
        Unapply();
    }

    private void OnDestroy()
    {
        Unapply();
        foreach (Hd2dUnitShadow shadow in shadows) shadow.Destroy();
        shadows.Clear();
        if (contactMaterial != null) Destroy(contactMaterial);
    }

    private void Refresh()
    {
        if (isActiveAndEnabled && !superseded && stage != null && battleCamera != null) Apply();
        else Unapply();
    }

    private void Apply()
    {
        if (!applied)
        {
            savedClearFlags = battleCamera.clearFlags;
            savedCullingMask = battleCamera.cullingMask;
            CaptureRest();
        }
        applied = true;
        Current = this;

        if (environmentCamera == null)
        {
            var cameraObject = new GameObject("Hd2d Camera");
            cameraObject.transform.SetParent(transform, false);
            environmentCamera = cameraObject.AddComponent<Camera>();
            Hd2dPostEffect post = cameraObject.AddComponent<Hd2dPostEffect>();
            post.Owner = this;
            post.Material = postMaterial = new Material(Shader.Find("Hidden/Hd2d Post")) { name = "HD-2D Post" };
        }
        environmentCamera.enabled = true;
        environmentCamera.orthographic = false;
        environmentCamera.fieldOfView = EnvironmentFieldOfView;
        environmentCamera.depth = battleCamera.depth - 1f;
        environmentCamera.cullingMask = SetMask;
        environmentCamera.clearFlags = CameraClearFlags.SolidColor;
        environmentCamera.backgroundColor = Color.black;

        // The battle camera draws the units over the set: it clears only depth and skips the set.
        battleCamera.clearFlags = CameraClearFlags.Depth;
        battleCamera.cullingMask = savedCullingMask & ~SetMask;

        if (GetComponent<Hd2dMenuHold>() == null) gameObject.AddComponent<Hd2dMenuHold>().Look = this;

        RefreshLook();
        if (backdrop != null) backdrop.forceRenderingOff = true;
        if (set != null) set.gameObject.SetActive(true);
        if (foreground != null) foreground.gameObject.SetActive(foreground.sprite != null);
        SetGlobals(true);
    }

    private void Unapply()
    {
        if (!applied) return;
        applied = false;
        if (Current == this) Current = null;
        if (battleCamera != null)
        {
            battleCamera.clearFlags = savedClearFlags;
            battleCamera.cullingMask = savedCullingMask;
            if (restKnown)
            {
                battleCamera.orthographicSize = restSize;
                battleCamera.transform.position = restPosition;
            }
        }
        restKnown = false;
        writtenSize = float.NaN;
        if (environmentCamera != null) environmentCamera.enabled = false;
        if (backdrop != null) backdrop.forceRenderingOff = false;
        if (set != null) set.gameObject.SetActive(false);
        if (foreground != null) foreground.gameObject.SetActive(false);
        foreach (Hd2dUnitShadow shadow in shadows)
        {
            if (shadow.Cast != null) shadow.Cast.gameObject.SetActive(false);
            if (shadow.Contact != null) shadow.Contact.gameObject.SetActive(false);
        }
        Lean = LeanTarget = 0f;
        Zoom = ZoomTarget = 1f;
        ZoomAnchor = ZoomAnchorTarget = new Vector2(0.5f, 0.5f);
        SetGlobals(false);
    }

    private void SetGlobals(bool on)
    {
        Shader.SetGlobalFloat("_Hd2dRim", on && look != null ? Mathf.Max(0.0001f, look.Rim) : 0f);
        Shader.SetGlobalFloat("_Hd2dLightOn", on ? 1f : 0f);
    }

    /// <summary>The venue's look follows the backdrop: a new backdrop brings its own look, set and foreground.</summary>
    private void RefreshLook()
    {
        Sprite current = backdrop != null ? backdrop.sprite : null;
        if (look != null && current == lookFor) return;
        lookFor = current;
        look = Hd2dLooks.For(current);

        if (set == null)
        {
            var setObject = new GameObject("Hd2d Set") { layer = SetLayer };
            setObject.transform.SetParent(backdrop != null ? backdrop.transform.parent : transform, false);
            set = setObject.AddComponent<SpriteRenderer>();
        }
        set.sprite = current;
        if (backdrop != null)
        {
            set.transform.position = backdrop.transform.position;
            set.transform.localScale = backdrop.transform.localScale;
            set.sortingLayerID = backdrop.sortingLayerID;
            set.sortingOrder = backdrop.sortingOrder;
        }

        if (foreground == null)
        {
            var foregroundObject = new GameObject("Hd2d Foreground") { layer = SetLayer };
            foregroundObject.transform.SetParent(set.transform, false);
            foreground = foregroundObject.AddComponent<SpriteRenderer>();
            foreground.sortingOrder = set.sortingOrder + 1;
        }
        foreground.sprite = LoadForeground(look.Id);
        foreground.gameObject.SetActive(applied && foreground.sprite != null);
    }

    private static Sprite LoadForeground(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        string path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Backgrounds", "Foreground", id + ".png");
        if (!File.Exists(path)) return null;
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = id;
        return sprite;
    }

    // ---------------------------------------------------------------------
    //  Lean and push-in
    // ---------------------------------------------------------------------

    private void OnTurnBegan(BattleUnit unit)
    {
        if (!applied || unit == null || look == null) return;
        // The view leans toward the acting side: the party's turns one way, the foes' the other.
        LeanTarget = unit.IsEnemy ? -look.Lean : look.Lean;
        IBattleUnitView view = BattleStage.ViewFor(unit);
        if (!(view is BattleActor actor) || !UnitRectAtHome(actor, out Rect home))
        {
            ZoomTarget = 1f;
            return;
        }
        ZoomAnchorTarget = RestViewport(stage.GetHomePosition(unit));
        // A party turn keeps room for the command menu it opens.
        ZoomTarget = CappedZoom(ZoomAnchorTarget, 1f + look.Zoom, HudFreeArea(!unit.IsEnemy));
    }

    /// <summary>
    /// The deepest push-in up to the wanted one that leaves every unit that starts inside the
    /// free area still inside it.
    /// </summary>
    private float CappedZoom(Vector2 anchor, float wanted, Rect free)
    {
        float zoom = Mathf.Max(1f, wanted);
        foreach (IBattleUnitView view in stage.Views)
        {
            if (!(view is BattleActor actor) || !UnitRectAtHome(actor, out Rect home)) continue;
            if (home.xMin < free.xMin || home.xMax > free.xMax || home.yMin < free.yMin || home.yMax > free.yMax) continue;
            zoom = Mathf.Min(zoom, Fit(anchor.x, home.xMin, free.xMin), Fit(anchor.x, home.xMax, free.xMax),
                Fit(anchor.y, home.yMin, free.yMin), Fit(anchor.y, home.yMax, free.yMax));
        }
        return Mathf.Max(1f, zoom);
    }

    // The largest zoom that keeps a point, pushed away from the anchor, on its side of the edge.
    private static float Fit(float anchor, float point, float edge)
    {
        float reach = point - anchor;
        float room = edge - anchor;
        if (Mathf.Abs(reach) < 0.00001f || Mathf.Sign(reach) != Mathf.Sign(room)) return float.MaxValue;
        return room / reach;
    }

    private void Step()
    {
        float fullLean = look != null ? Mathf.Abs(look.Lean) : 0f;
        float fullZoom = look != null ? Mathf.Abs(look.Zoom) : 0f;
        float dt = Time.deltaTime;
        if (LeanOverride.HasValue) Lean = LeanTarget = LeanOverride.Value;
        else Lean = Mathf.MoveTowards(Lean, LeanTarget, Mathf.Max(fullLean, 0.0001f) / EaseSeconds * dt);
        if (ZoomOverride.HasValue) Zoom = ZoomTarget = ZoomOverride.Value;
        else Zoom = Mathf.MoveTowards(Zoom, ZoomTarget, Mathf.Max(fullZoom, 0.0001f) / EaseSeconds * dt);
        ZoomAnchor = (Vector2)Vector3.MoveTowards(ZoomAnchor, ZoomAnchorTarget, 1f / EaseSeconds * dt);
    }

    // ---------------------------------------------------------------------
    //  Cameras
    // ---------------------------------------------------------------------

    private void CaptureRest()
    {
        if (battleCamera == null) return;
        restSize = battleCamera.orthographicSize;
        restPosition = battleCamera.transform.position;
        restKnown = true;
    }

    /// <summary>
    /// Places a camera for this frame: the battle camera pushed in about the zoom anchor, the
    /// environment camera filming the set, slid by the lean (and swayed by the venue's drift).
    /// </summary>
    public void PrepareRender(Camera camera)
    {
        if (!applied || camera == null || !restKnown) return;
        float aspect = camera.aspect > 0f ? camera.aspect : DesignAspect;
        if (camera == battleCamera)
        {
            float zoom = Mathf.Max(0.01f, Zoom);
            Vector3 anchor = RestWorld(ZoomAnchor);
            Vector3 position = anchor + (restPosition - anchor) / zoom;
            position.z = restPosition.z;
            battleCamera.orthographicSize = restSize / zoom;
            battleCamera.transform.position = position;
            writtenSize = battleCamera.orthographicSize;
            writtenPosition = position;
        }
        else if (camera == environmentCamera)
        {
            // The camera stands back far enough for the set to fill the rest frame, and slides
            // sideways with the lean so the scenery moves behind the planted units.
            float half = EnvironmentFieldOfView * 0.5f * Mathf.Deg2Rad;
            float distance = restSize * Mathf.Cos(half) / Mathf.Max(0.0001f, Mathf.Sin(half));
            float slide = Lean * FrameWidth(aspect) * restSize * 2f * aspect;
            float sway = 0f;
            if (DriftEnabled && look != null && look.Drift != 0f)
            {
                float clock = DriftClock != null ? DriftClock() : Time.time;
                sway = Mathf.Sin(clock * 0.5f) * look.Drift * restSize;
            }
            Vector3 center = restPosition;
            environmentCamera.transform.position = new Vector3(center.x + slide + sway, center.y, center.z - distance);
            environmentCamera.transform.rotation = Quaternion.identity;
            // The sun keeps its spot on the art: past 16:9 the frame adds bars, not art.
            if (postMaterial != null && look != null)
                postMaterial.SetVector("_Hd2dSun", new Vector4(0.5f + (look.SunPosition.x - 0.5f) * FrameWidth(aspect),
                    look.SunPosition.y, look.HasSun ? 1f : 0f, 0f));
        }
    }

    private Vector3 RestWorld(Vector2 viewport)
    {
        float aspect = battleCamera != null && battleCamera.aspect > 0f ? battleCamera.aspect : DesignAspect;
        return new Vector3(restPosition.x + (viewport.x - 0.5f) * restSize * 2f * aspect,
            restPosition.y + (viewport.y - 0.5f) * restSize * 2f, 0f);
    }

    private Vector2 RestViewport(Vector3 world)
    {
        float aspect = battleCamera != null && battleCamera.aspect > 0f ? battleCamera.aspect : DesignAspect;
        float height = Mathf.Max(0.0001f, restSize * 2f);
        return new Vector2((world.x - restPosition.x) / (height * aspect) + 0.5f, (world.y - restPosition.y) / height + 0.5f);
    }

    /// <summary>The unit's drawn body as it stands on its home slot, in rest-view viewport units.</summary>
    public bool UnitRectAtHome(BattleActor actor, out Rect rect)
    {
        rect = default(Rect);
        if (!restKnown || actor == null || actor.unit == null || stage == null) return false;
        if (actor.spriteRenderer == null || actor.spriteRenderer.sprite == null) return false;
        Bounds drawn = actor.spriteRenderer.bounds;
        Vector3 shift = stage.GetHomePosition(actor.unit) - actor.transform.position;
        Vector2 min = RestViewport(drawn.min + shift);
        Vector2 max = RestViewport(drawn.max + shift);
        rect = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        return true;
    }

    /// <summary>
    /// The part of the screen no HUD panel covers, in viewport units: each panel along an edge
    /// takes its strip; with <paramref name="commandMenuRoom"/> the command menu's place is kept
    /// clear too.
    /// </summary>
    public Rect HudFreeArea(bool commandMenuRoom)
    {
        float xMin = 0f, yMin = 0f, xMax = 1f, yMax = 1f;
        BattleView view = BattleView.Instance;
        var panels = new List<RectTransform>();
        if (view != null)
        {
            foreach (TurnEntry entry in view.GetComponentsInChildren<TurnEntry>(false))
                if (entry.transform.parent is RectTransform list && !panels.Contains(list)) panels.Add(list);
            foreach (LowerEntryUI entry in view.GetComponentsInChildren<LowerEntryUI>(false))
                if (entry.transform.parent is RectTransform list && !panels.Contains(list)) panels.Add(list);
        }
        foreach (RectTransform panel in panels)
        {
            if (!TryViewportRect(panel, out Rect r)) continue;
            // A panel hugging an edge takes the strip along it.
            if (r.yMin <= 0.02f && r.width > r.height) yMin = Mathf.Max(yMin, r.yMax);
            else if (r.yMax >= 0.98f && r.width > r.height) yMax = Mathf.Min(yMax, r.yMin);
            else if (r.xMin <= 0.02f) xMin = Mathf.Max(xMin, r.xMax);
            else if (r.xMax >= 0.98f) xMax = Mathf.Min(xMax, r.xMin);
        }
        if (commandMenuRoom && view != null && view.CommandMenuRoot is RectTransform menu
            && TryViewportRect(menu, out Rect m) && m.width > 0f)
            xMax = Mathf.Min(xMax, m.xMin);
        return Rect.MinMaxRect(xMin, yMin, Mathf.Max(xMin, xMax), Mathf.Max(yMin, yMax));
    }

    private static bool TryViewportRect(RectTransform rect, out Rect viewport)
    {
        viewport = default(Rect);
        if (rect == null || Screen.width <= 0 || Screen.height <= 0) return false;
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        Canvas canvas = rect.GetComponentInParent<Canvas>();
        Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        Vector2 a = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
        Vector2 b = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
        viewport = Rect.MinMaxRect(Mathf.Min(a.x, b.x) / Screen.width, Mathf.Min(a.y, b.y) / Screen.height,
            Mathf.Max(a.x, b.x) / Screen.width, Mathf.Max(a.y, b.y) / Screen.height);
        return true;
    }

    /// <summary>
    /// Holds the command menu where its anchor sits in the rest view, so the push-in doesn't carry
    /// it off: the menu keeps its screen spot while the stage moves under it.
    /// </summary>
    public void RehomeCommandMenu()
    {
        if (!applied || battleCamera == null) return;
        BattleView view = BattleView.Instance;
        if (view == null || !view.IsCommandMenuShowing || !(BattleController.Instance?.currentUnit is BattlePlayer player)) return;
        IBattleUnitView unitView = BattleStage.ViewFor(player);
        Transform anchor = unitView?.GetAnchor(BattleAnchor.CommandMenu);
        Transform menu = view.CommandMenuRoot;
        if (anchor == null || menu == null) return;
        Vector3 screen = UnzoomedScreenPoint(battleCamera, anchor.position);
        // Kept clear of the screen's right edge, as BattleView keeps it when it shows the menu.
        if (menu is RectTransform rect)
        {
            float scale = rect.TryGetComponent<SmoothScaler>(out var scaler) ? Mathf.Abs(scaler.ShownScale.x) : 1f;
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            // In screen pixels, which the push-in doesn't change.
            float right = screen.x + rect.rect.width * scale * (canvas != null ? canvas.scaleFactor : 1f) * (1f - rect.pivot.x);
            float maxRight = Screen.width - 0.038f * Screen.height;
            if (right > maxRight) screen.x -= right - maxRight;
            // And above the party's panel, for a member standing low (the Round Table's fifth).
            float floor = 0f;
            foreach (LowerEntryUI entry in view.GetComponentsInChildren<LowerEntryUI>(false))
                if (entry.transform.parent is RectTransform list && TryViewportRect(list, out Rect panel))
                    floor = Mathf.Max(floor, panel.yMax * Screen.height + 0.01f * Screen.height);
            float bottom = screen.y - rect.rect.height * scale * (canvas != null ? canvas.scaleFactor : 1f) * rect.pivot.y;
            if (bottom < floor) screen.y += floor - bottom;
        }
        Vector3 world = battleCamera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, menu.position.z - battleCamera.transform.position.z));
        menu.position = new Vector3(world.x, world.y, menu.position.z);
    }

    // ---------------------------------------------------------------------
    //  Shadows
    // ---------------------------------------------------------------------

    private void SyncShadows()
    {
        var live = new HashSet<BattleActor>();
        foreach (IBattleUnitView view in stage.Views)
            if (view is BattleActor actor && actor != null) live.Add(actor);

        for (int i = shadows.Count - 1; i >= 0; i--)
        {
            if (shadows[i].Actor != null && live.Contains(shadows[i].Actor)) continue;
            shadows[i].Destroy();
            shadows.RemoveAt(i);
        }
        foreach (BattleActor actor in live)
        {
            if (shadows.Exists(s => s.Actor == actor)) continue;
            if (shadowShader == null) shadowShader = Shader.Find("Sprites/Default");
            if (contactMaterial == null) contactMaterial = new Material(shadowShader) { name = "HD-2D Contact Shadow" };
            shadows.Add(new Hd2dUnitShadow(actor, actor.transform.parent != null ? actor.transform.parent : transform, shadowShader, contactMaterial));
        }

        float low = float.MaxValue, high = float.MinValue;
        // The sun's side sets which way the cast shadows lean.
        float shear = look.HasSun ? (0.5f - look.SunPosition.x) * look.ShadowLength : 0f;
        float squash = look.Floor ? look.ShadowLength : 0f;
        foreach (Hd2dUnitShadow shadow in shadows)
        {
            if (shadow.Cast != null) shadow.Cast.gameObject.SetActive(true);
            if (shadow.Contact != null) shadow.Contact.gameObject.SetActive(true);
            int body = shadow.Actor.spriteRenderer != null ? shadow.Actor.spriteRenderer.sortingOrder : 0;
            shadow.Sync(stage, look.Shadow, shear, squash, body - 2, body - 1);
            if (!shadow.HasGround) continue;
            // Where the feet stand on screen: the rest view pushed in about the anchor, as PrepareRender places the battle camera.
            float feet = ZoomAnchor.y + (RestViewport(shadow.HomeGround).y - ZoomAnchor.y) * Mathf.Max(0.01f, Zoom);
            low = Mathf.Min(low, feet);
            high = Mathf.Max(high, feet);
        }
        if (low <= high) FocusBand = new Vector2(low, high);
    }

    private void LateUpdate()
    {
        if (!applied || battleCamera == null) return;
        // Anyone else resizing or moving the camera (the aspect fit) sets a new rest.
        if (float.IsNaN(writtenSize))
            CaptureRest();
        else
        {
            if (!Mathf.Approximately(battleCamera.orthographicSize, writtenSize)) restSize = battleCamera.orthographicSize;
            if (battleCamera.transform.position != writtenPosition) restPosition = battleCamera.transform.position;
        }
        RefreshLook();
        Step();
        SyncShadows();
        PrepareRender(battleCamera);
        PrepareRender(environmentCamera);
    }
}
