using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class PlaceholderBattleStage : MonoBehaviour, IBattleStage
{
    [Tooltip("World units per BattleLayout unit. The layout's x runs across the field, its y becomes depth.")]
    [SerializeField] private float layoutScale = 4f;

    /// <summary>
    /// Layout units by which each unit starts away from home for its entrance; with the default
    /// scale of 4 an offset of 1 is 4 world units.
    /// </summary>
    [SerializeField] private float introOffset = 1f;
    /// <summary>
    /// Length of each entrance walk, and also how long PlayIntro waits before snapping everything
    /// home.
    /// </summary>
    [SerializeField] private float introDuration = 0.5f;
    [SerializeField] private Color partyColor = new Color(0.35f, 0.55f, 1f);
    [SerializeField] private Color enemyColor = new Color(0.9f, 0.3f, 0.25f);

    /// <summary>
    /// Parent of every object the stage creates; it is null until Awake runs, which is why
    /// SetSuperseded and ShowRemains check it.
    /// </summary>
    private Transform root;
    private Camera stageCamera;
    private Camera hudCamera;
    /// <summary>
    /// The HUD camera's clear flags as found in Awake, so RestoreHudCamera can put them back after
    /// this stage switches them to depth-only.
    /// </summary>
    private CameraClearFlags hudClearFlags;
    // the field parks far below the title screen, out of both cameras' views
    private static readonly Vector3 StageOrigin = new Vector3(0f, -1000f, 0f);
    /// <summary>
    /// Entries can outlive their objects (PlayDeath destroys a view but leaves its key), so lookups
    /// test the value against Unity's null as well as the key.
    /// </summary>
    private readonly Dictionary<BattleUnit, PlaceholderUnitView> views = new Dictionary<BattleUnit, PlaceholderUnitView>();
    private readonly Dictionary<BattleUnit, BattleRemainsView> remainsMap = new Dictionary<BattleUnit, BattleRemainsView>();

    public Camera StageCamera => stageCamera;
    public float LayoutScale => layoutScale;

    private void Awake()
    {
        root = new GameObject("PlaceholderStage").transform;
        root.SetParent(transform, false);
        root.position = StageOrigin;

        // the camera sits above and in front of the field and looks down onto it
        var camObject = new GameObject("StageCamera");
        camObject.transform.SetParent(root, false);
        // Offset (0.2, 3.2, -8.5) from the origin, aimed at a point 0.6 up on the z = 0 line,
        // gives a slight downward tilt across the field.
        camObject.transform.position = StageOrigin + new Vector3(0.2f, 3.2f, -8.5f);
        camObject.transform.LookAt(StageOrigin + new Vector3(0.2f, 0.6f, 0f));
        stageCamera = camObject.AddComponent<Camera>();
        stageCamera.fieldOfView = 40f;
        // this camera owns the whole screen while battle is up: HUD cameras clear depth only
        stageCamera.clearFlags = CameraClearFlags.SolidColor;
        stageCamera.backgroundColor = new Color(0.45f, 0.62f, 0.85f);
        // units act as their own colliders, so picking against
        // this camera hits the view directly — no background collider needed
        camObject.AddComponent<PhysicsRaycaster>();

        // With no HUD camera the stage keeps its default depth and hudClearFlags is never used.
        hudCamera = BattleStage.HudCamera;
        if (hudCamera != null)
        {
            // the stage renders beneath the HUD
            stageCamera.depth = hudCamera.depth - 1f;
            hudClearFlags = hudCamera.clearFlags;
        }

        var light = new GameObject("StageLight");
        light.transform.SetParent(root, false);
        light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        light.AddComponent<Light>().type = LightType.Directional;

        // the field slab: the stage's own floor
        var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
        ground.name = "Ground";
        // Without the plane's collider, picking rays can only hit units and remains.
        Destroy(ground.GetComponent<Collider>());
        ground.transform.SetParent(root, false);
        // Unity's plane is 10 by 10 units, so this floor is 20 wide and 10 deep in local units.
        ground.transform.localScale = new Vector3(2f, 1f, 1f);
        Paint(ground, new Color(0.35f, 0.6f, 0.3f));
    }

    /// <summary>
    /// Swaps in a fresh diffuse material when that shader can be found; otherwise it tints the
    /// renderer's existing material instance.
    /// </summary>
    public static void Paint(GameObject primitive, Color color)
    {
        var renderer = primitive.GetComponent<Renderer>();
        var shader = Shader.Find("Legacy Shaders/Diffuse");
        if (shader != null)
        {
            renderer.material = new Material(shader);
        }
        renderer.material.color = color;
    }

    private void OnEnable()
    {
        BattleStage.Register(this);
    }

    private void OnDisable()
    {
        BattleStage.Unregister(this);
        RestoreHudCamera();
    }

    /// <summary>
    /// Hides the whole field when another stage takes over and hands the HUD camera back its own
    /// flags; when this stage becomes current again, the HUD clears depth only so this stage's
    /// background shows through.
    /// </summary>
    public void SetSuperseded(bool superseded)
    {
        if (root != null)
        {
            root.gameObject.SetActive(!superseded);
        }
        if (superseded)
        {
            RestoreHudCamera();
        }
        else if (hudCamera != null)
        {
            // depth-only: the background belongs to whatever stage is rendering now
            hudCamera.clearFlags = CameraClearFlags.Depth;
        }
    }

    private void RestoreHudCamera()
    {
        if (hudCamera != null)
        {
            hudCamera.clearFlags = hudClearFlags;
        }
    }

    /// <summary>
    /// Example: layout (1, 0.5) at scale 4 gives the origin plus (4, 0, 2), that is (4, -1000, 2),
    /// with layout y becoming world z.
    /// </summary>
    public Vector3 LayoutToWorld(Vector2 layout)
    {
        return StageOrigin + new Vector3(layout.x * layoutScale, 0f, layout.y * layoutScale);
    }

    /// <summary>
    /// A relative vector with no origin added, and here layout y maps to world height rather than
    /// depth: (0.25, 0.5) at scale 4 becomes (1, 2, 0).
    /// </summary>
    public Vector3 OffsetToWorld(Vector2 offset)
    {
        return new Vector3(offset.x * layoutScale, offset.y * layoutScale, 0f);
    }

    /// <summary>
    /// Views are first created at their home slots and then all moved to their entrance start
    /// points, so PlayIntro can walk them back.
    /// </summary>
    public void Build(System.Collections.Generic.IReadOnlyList<BattleUnit> roster)
    {
        foreach (BattleUnit unit in roster)
        {
            CreateView(unit);
        }
        foreach (PlaceholderUnitView view in views.Values)
        {
            view.transform.position = IntroStart(view.Unit);
        }
    }

    public void AddUnit(BattleUnit unit)
    {
        CreateView(unit);
    }

    /// <summary>
    /// Only hides the view; the entry stays, so GetView still returns it, but EffectView skips it
    /// because it is inactive.
    /// </summary>
    public void RemoveUnit(BattleUnit unit)
    {
        if (views.TryGetValue(unit, out PlaceholderUnitView view) && view != null)
        {
            view.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Removes the unit entirely, from both maps. SetActive(false) hides the object in this frame
    /// because Destroy only takes effect later.
    /// </summary>
    public void ForgetUnit(BattleUnit unit)
    {
        if (unit == null) return;
        if (views.TryGetValue(unit, out PlaceholderUnitView view))
        {
            views.Remove(unit);
            if (view != null)
            {
                view.gameObject.SetActive(false);
                Destroy(view.gameObject);
            }
        }
        if (remainsMap.TryGetValue(unit, out BattleRemainsView remains))
        {
            remainsMap.Remove(unit);
            if (remains != null)
                Destroy(remains.gameObject);
        }
    }

    private void CreateView(BattleUnit unit)
    {
        // The order matters: the view is built before it is placed, keyed and posed.
        var go = new GameObject($"Unit:{unit.UnitName}");
        go.transform.SetParent(root, false);
        var view = go.AddComponent<PlaceholderUnitView>();
        view.Build(this, unit, unit.IsEnemy ? enemyColor : partyColor);
        go.transform.position = GetHomePosition(unit);
        views[unit] = view;
        view.PlayIdlePose();
    }

    public IBattleUnitView GetView(BattleUnit unit)
    {
        if (unit == null) return null;
        return views.TryGetValue(unit, out PlaceholderUnitView view) && view != null ? view : null;
    }

    /// <summary>
    /// Filtered lazily on every enumeration, which drops views that have been destroyed but are
    /// still keyed.
    /// </summary>
    public IEnumerable<IBattleUnitView> Views => 
        System.Linq.Enumerable.Where(views.Values, v => v != null);

    public void SetBackground(string backgroundId)
    {
        // the placeholder stage has one fixed palette
    }

    public Vector3 GetHomePosition(BattleUnit unit)
    {
        return LayoutToWorld(BattleLayout.GetSlotPosition(unit));
    }

    /// <summary>
    /// Example: with introOffset 1 and scale 4, a party unit starts 4 world units toward +x of its
    /// home slot, an enemy 4 units toward -x.
    /// </summary>
    private Vector3 IntroStart(BattleUnit unit)
    {
        // party units and enemies start slightly off their home slots, from opposite sides
        float direction = unit.IsEnemy ? -1f : 1f;
        return GetHomePosition(unit) + OffsetToWorld(new Vector2(direction * introOffset, 0f));
    }

    /// <summary>
    /// All walks run in parallel on this component; after introDuration every view is snapped home
    /// to correct any walk that fell short.
    /// </summary>
    public IEnumerator PlayIntro()
    {
        foreach (PlaceholderUnitView view in views.Values)
        {
            if (view != null)
            {
                StartCoroutine(view.MoveHome(introDuration));
            }
        }
        yield return new WaitForSeconds(introDuration);
        SnapAllHome();
    }

    public IEnumerator PlayUnitIntro(BattleUnit unit)
    {
        if (!views.TryGetValue(unit, out PlaceholderUnitView view) || view == null)
        {
            yield break;
        }
        // Unlike PlayIntro, the single walk is yielded inline, so the caller waits for that unit
        // alone.
        view.transform.position = IntroStart(unit);
        yield return view.MoveHome(introDuration);
    }

    /// <summary>How long a single unit's entrance walk takes.</summary>
    public float UnitIntroSeconds => introDuration;

    /// <summary>
    /// Skips destroyed views, and poses only views that are active, so hidden units keep their
    /// state.
    /// </summary>
    public void SnapAllHome()
    {
        foreach (PlaceholderUnitView view in views.Values)
        {
            if (view == null) continue;
            // units the stage is told to leave alone keep their current place
            if (!BattleStage.ShouldIgnoreSnap(view.Unit))
                view.transform.position = GetHomePosition(view.Unit);
            // a full rebuild also snaps the pose back
            if (view.isActiveAndEnabled) view.PlayIdlePose();
        }
    }

    /// <summary>Snap one unit back to its home slot without disturbing the rest of the
    /// roster — the field-switch benches use this where a full rebuild would snap in-flight movers.</summary>
    public void SnapHome(BattleUnit unit)
    {
        // Leaves the unit where it is if it has no live view or BattleStage says its snap should
        // be ignored.
        if (views.TryGetValue(unit, out PlaceholderUnitView view) && view != null && !BattleStage.ShouldIgnoreSnap(unit))
            view.transform.position = GetHomePosition(unit);
    }

    /// <summary>
    /// Sinks over 0.6 seconds and then destroys the object, while the unit's key stays in views
    /// pointing at a destroyed view.
    /// </summary>
    public IEnumerator PlayDeath(BattleUnit unit)
    {
        if (!views.TryGetValue(unit, out PlaceholderUnitView view) || view == null)
        {
            yield break;
        }
        yield return view.Sink(0.6f);
        Destroy(view.gameObject);
    }

    /// <summary>
    /// Does nothing if live remains already exist for this unit, so repeated calls create only one
    /// marker.
    /// </summary>
    public void ShowRemains(BattleUnit unit)
    {
        if (unit == null || root == null) return;
        if (remainsMap.TryGetValue(unit, out BattleRemainsView existing) && existing != null)
            return;
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "Remains:" + unit.UnitName;
        go.transform.SetParent(root, false);
        go.transform.localScale = new Vector3(0.5f, 0.1f, 0.3f);
        Paint(go, new Color(0.92f, 0.88f, 0.78f));
        var view = go.AddComponent<BattleRemainsView>();
        view.Setup(unit, 0.3f);
        remainsMap[unit] = view;
        MoveRemains(unit);
    }

    public void MoveRemains(BattleUnit unit)
    {
        if (unit == null || !remainsMap.TryGetValue(unit, out BattleRemainsView view) || view == null)
            return;
        // RemainsSlot is a nullable (row, column); when it is absent the unit's own grid position
        // is used instead.
        var (row, column) = unit.RemainsSlot ?? (unit.Position.Row, unit.Position.Column);
        Vector3 slotCenter = unit.RemainsSlot.HasValue
            ? LayoutToWorld(BattleLayout.GetEnemySlotPosition(row, column))
            : GetHomePosition(unit); // no slot anchor — stay on own tile
        view.Slot = (row, column);
        view.SlotCenter = slotCenter;
        // The cube is 0.1 tall, so lifting its centre by 0.05 rests its base on the ground plane.
        view.transform.position = slotCenter + new Vector3(0f, 0.05f, 0f);
    }

    /// <summary>
    /// Drops the map entry even if the marker has already been destroyed, then destroys the marker
    /// if it still exists.
    /// </summary>
    public void ClearRemains(BattleUnit unit, bool burst)
    {
        if (unit == null || !remainsMap.TryGetValue(unit, out BattleRemainsView view))
            return;
        remainsMap.Remove(unit);
        if (view != null)
            Destroy(view.gameObject);
    }

    public IBattleUnitView GetRemains(BattleUnit unit)
    {
        if (unit == null) return null;
        return remainsMap.TryGetValue(unit, out BattleRemainsView view) && view != null ? view : null;
    }

    public void PlayVictoryPoses()
    {
        foreach (PlaceholderUnitView view in views.Values)
        {
            // Only party units with at least 1 HP left strike the victory pose.
            if (view != null && !view.Unit.IsEnemy && view.Unit.CurrHP >= 1f)
            {
                view.PlayAnimation("victory", 1f);
            }
        }
    }

    public void ShowRowWarnings(IReadOnlyList<int> partyRows)
    {
        // the placeholder stage shows no row warnings
    }

    /// <summary>
    /// Returns the seconds until the last projectile lands, not counting the impact burst. Example:
    /// Duration 0.6, Stagger 0.1 and Speed 2 give a flight of 0.3 and a stagger of 0.05, so three
    /// visible targets get delays 0, 0.05 and 0.1 and the result is 0.4.
    /// </summary>
    public float LaunchProjectiles(BattleUnit from, IReadOnlyList<BattleUnit> targets, BattleProjectileSpec spec)
    {
        if (spec == null || targets == null || !isActiveAndEnabled)
        {
            return 0f;
        }
        float speed = BattleEffectSpecs.Speed;
        float flight = spec.Duration / speed;
        float stagger = spec.Stagger / speed;
        BattleEffectStrip strip = BattleEffectLibrary.Get(spec.Id);
        PlaceholderUnitView fromView = EffectView(from);
        float longest = 0f;
        int index = 0;
        foreach (BattleUnit target in targets)
        {
            PlaceholderUnitView toView = EffectView(target);
            if (toView == null)
            {
                continue;
            }
            // The index advances only for targets with a visible view, so hidden targets leave no
            // gaps in the stagger.
            float delay = stagger * index++;
            // No strip, no source view, a self-target or a zero flight time means no sphere flies;
            // only the impact plays after the delay.
            bool fly = strip != null && fromView != null && toView != fromView && flight > 0f;
            StartCoroutine(FlySphere(strip, spec, fromView, toView, delay, fly ? flight : 0f));
            longest = Mathf.Max(longest, delay + (fly ? flight : 0f));
        }
        return longest;
    }

    public float PlayEffect(BattleUnit unit, BattleEffectSpec spec)
    {
        PlaceholderUnitView view = EffectView(unit);
        BattleEffectStrip strip = spec != null ? BattleEffectLibrary.Get(spec.Id) : null;
        if (view == null || strip == null || !isActiveAndEnabled)
        {
            return 0f;
        }
        // Example: strip Length 1.2, Loops 0 (raised to 1 by the Max), Speed 2 gives 0.6 seconds.
        float seconds = strip.Length * Mathf.Max(1, spec.Loops) / BattleEffectSpecs.Speed;
        Vector3 at = Body(view) + OffsetToWorld(spec.Offset);
        StartCoroutine(Burst(strip.AverageColor * spec.Tint, at, 0.35f * spec.Scale, seconds));
        return seconds;
    }

    private PlaceholderUnitView EffectView(BattleUnit unit)
    {
        // When the unit has an UnpreviewedUnit, the effect is shown on that unit's view instead.
        if (unit?.UnpreviewedUnit != null) unit = unit.UnpreviewedUnit;
        return GetView(unit) is PlaceholderUnitView view && view != null && view.gameObject.activeInHierarchy
            ? view : null;
    }

    // effects aim at the body, above the unit's position
    private const float BodyHeight = 0.7f;

    private Vector3 Body(PlaceholderUnitView view)
    {
        return view.transform.position + Vector3.up * BodyHeight;
    }

    private IEnumerator FlySphere(BattleEffectStrip strip, BattleProjectileSpec spec, PlaceholderUnitView fromView,
        PlaceholderUnitView toView, float delay, float flight)
    {
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }
        if (flight > 0f && fromView != null && toView != null)
        {
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(root, false);
            ball.transform.localScale = Vector3.one * 0.25f * spec.Scale;
            Paint(ball, strip.AverageColor * spec.Tint);
            Vector3 start = Body(fromView);
            // The arc height, in layout units, is turned into a world-space upward vector.
            Vector3 lift = OffsetToWorld(Vector2.up * spec.Arc);
            float elapsed = 0f;
            while (true)
            {
                if (ball == null)
                {
                    yield break;
                }
                // The end point is read again each frame, so the ball follows a moving target; if
                // the target is destroyed it stays where it is.
                Vector3 end = toView != null ? Body(toView) : ball.transform.position;
                float t = Mathf.Clamp01(elapsed / flight);
                // 4t(1-t) is 0 at both ends and 1 at t = 0.5, so with Arc 0.25 and scale 4 the
                // ball peaks 1 world unit above the straight line at mid-flight.
                ball.transform.position = Vector3.Lerp(start, end, t) + lift * (4f * t * (1f - t));
                // The check follows the placement, so the ball is drawn exactly at the target (t =
                // 1) before it is destroyed.
                if (elapsed >= flight)
                {
                    break;
                }
                yield return null;
                elapsed += Time.deltaTime;
            }
            Destroy(ball);
        }
        // The impact is looked up even when no sphere flew, so an instant hit still bursts on the
        // target.
        BattleEffectStrip impact = BattleEffectLibrary.Get(spec.Impact);
        if (impact != null && toView != null)
        {
            yield return Burst(impact.AverageColor * spec.Tint, Body(toView), 0.5f * spec.ImpactScale,
                impact.Length / BattleEffectSpecs.Speed);
        }
    }

    private IEnumerator Burst(Color color, Vector3 at, float size, float seconds)
    {
        var puff = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Destroy(puff.GetComponent<Collider>());
        puff.transform.SetParent(root, false);
        puff.transform.position = at;
        Paint(puff, color);
        // When seconds is zero or less the loop never runs and the puff is destroyed at once.
        for (float elapsed = 0f; elapsed < seconds; elapsed += Time.deltaTime)
        {
            if (puff == null)
            {
                yield break;
            }
            // Grows from 40% to 100% of size over the duration.
            puff.transform.localScale = Vector3.one * size * Mathf.Lerp(0.4f, 1f, elapsed / seconds);
            yield return null;
        }
        if (puff != null)
        {
            Destroy(puff);
        }
    }

    /// <summary>
    /// Returns the nearest hit that accept approves. Unit colliders may sit on child objects, so
    /// views are searched in parents, while remains are found only on the collider itself.
    /// </summary>
    public BattleUnit PickUnit(Vector2 screenPoint, System.Predicate<BattleUnit> accept)
    {
        if (stageCamera == null)
        {
            return null;
        }
        Ray ray = stageCamera.ScreenPointToRay(screenPoint);
        BattleUnit nearest = null;
        float nearestDistance = float.PositiveInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(ray))
        {
            var view = hit.collider.GetComponentInParent<PlaceholderUnitView>();
            var remainsView = view == null ? hit.collider.GetComponent<BattleRemainsView>() : null;
            BattleUnit unit = view != null ? view.Unit : remainsView != null ? remainsView.Unit : null;
            if (unit != null && accept(unit) && hit.distance < nearestDistance)
            {
                nearestDistance = hit.distance;
                nearest = unit;
            }
        }
        return nearest;
    }
}
