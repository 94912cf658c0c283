/*
 * Lays the roster out as invisible objects under two child containers. It keeps one
 * HeadlessUnitView per unit in views and one HeadlessRemainsView per fallen enemy in remainsMap,
 * and registers with BattleStage while enabled. Build places units off to the side; PlayIntro
 * slides them home and then snaps them all. Intro, death, projectile and effect calls wait for, or
 * report, durations passed through Wait.Duration, so callers keep the shown stage's schedule.
 * Views destroyed by PlayDeath stay as keys and read as Unity-null, so lookups check view != null.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The unit stage the controller lays the roster out on, built off-screen.
/// Every await that waits on the stage keeps the screen's timing.
/// </summary>
public sealed class HeadlessBattleStage : MonoBehaviour, IBattleStage
{
    /// <summary>
    /// IntroOffset is the sideways start distance in local units. IntroDuration is the slide time
    /// before Wait.Duration scaling.
    /// </summary>
    const float IntroOffset = 1f;
    const float IntroDuration = 0.5f;
    const float DissolveSeconds = 1f;

    /// <summary>
    /// PlayDeath destroys a view without removing its key, so an entry can hold a destroyed object.
    /// </summary>
    readonly Dictionary<BattleUnit, HeadlessUnitView> views = new();
    readonly Dictionary<BattleUnit, HeadlessRemainsView> remainsMap = new();

    Transform playerContainer;

    Transform enemyContainer;

    /// <summary>
    /// The containers are made in Awake so they exist before Build or AddUnit parent views to them.
    /// </summary>
    void Awake()
    {
        playerContainer = new GameObject("Party").transform;
        playerContainer.SetParent(transform, false);

        enemyContainer = new GameObject("Enemies").transform;
        enemyContainer.SetParent(transform, false);
    }

    void OnEnable() => BattleStage.Register(this);

    void OnDisable() => BattleStage.Unregister(this);

    public Camera StageCamera => null;

    public void Build(IReadOnlyList<BattleUnit> roster)
    {
        foreach (var unit in roster)
            CreateView(unit);

        // Units start off to the side; the intro slides them home.
        foreach (var view in views.Values)
        {
            if (view == null) continue;

            var slot = BattleLayout.GetSlotPosition(view.unit);
            // Example: a party unit whose slot is (2,0) starts at (3,0); an enemy with that slot
            // starts at (1,0).
            var horizontal = view.unit.IsEnemy ? -IntroOffset : IntroOffset;
            view.transform.localPosition = new Vector2(slot.x + horizontal, slot.y);
        }
    }

    public void AddUnit(BattleUnit unit)
    {
        CreateView(unit);
    }

    public void RemoveUnit(BattleUnit unit)
    {
        // This only hides the view; the entry stays, so Views still lists it, while EffectView
        // treats it as absent.
        if (views.TryGetValue(unit, out var view) && view != null)
            view.gameObject.SetActive(false);
    }

    /// <summary>Drops the unit's view and remains and destroys them.</summary>
    public void ForgetUnit(BattleUnit unit)
    {
        if (unit == null) return;

        // Entries are removed before destroying, and objects are deactivated first, because
        // Destroy only takes effect at frame end.
        if (views.TryGetValue(unit, out var view))
        {
            views.Remove(unit);
            if (view != null)
            {
                view.gameObject.SetActive(false);
                Object.Destroy(view.gameObject);
            }
        }

        if (remainsMap.TryGetValue(unit, out var remains))
        {
            remainsMap.Remove(unit);
            if (remains != null)
                Object.Destroy(remains.gameObject);
        }
    }

    void CreateView(BattleUnit unit)
    {
        var go = new GameObject(unit.IsEnemy ? "Enemy:" + unit.UnitName : "Member:" + unit.UnitName);
        go.transform.SetParent(unit.IsEnemy ? enemyContainer : playerContainer, false);

        var view = go.AddComponent<HeadlessUnitView>();
        view.Build(unit);
        views[unit] = view;

        // Only party members get an idle pose; enemy views never animate.
        if (!unit.IsEnemy)
            view.PlayIdlePose();
    }

    public IBattleUnitView GetView(BattleUnit unit)
        => unit != null && views.TryGetValue(unit, out var view) && view != null ? view : null;

    public IEnumerable<IBattleUnitView> Views => views.Values.Where(view => view != null);

    public void SetBackground(string backgroundId)
    {
    }

    public Vector3 GetHomePosition(BattleUnit unit)
    {
        var container = unit.IsEnemy ? enemyContainer : playerContainer;
        var slot = BattleLayout.GetSlotPosition(unit);
        // Without containers, the slot itself is returned as the world point.
        return container != null ? container.TransformPoint(slot) : (Vector3)slot;
    }

    public IEnumerator PlayIntro()
    {
        // The moves are not awaited one by one. The single scaled wait covers them, then
        // SnapAllHome puts every view on its slot whether or not its move finished.
        foreach (var view in views.Values)
            if (view != null)
                StartCoroutine(view.MoveHome(IntroDuration));

        yield return new WaitForSeconds(Wait.Duration(IntroDuration));

        SnapAllHome();
    }

    public IEnumerator PlayUnitIntro(BattleUnit unit)
    {
        if (unit == null || !views.TryGetValue(unit, out var view) || view == null)
            yield break;

        // SlideIn sets its own start point: IntroOffset times the view's own offset of 1 puts the
        // unit one unit off its slot.
        yield return view.SlideIn(IntroOffset, IntroDuration);
    }

    public float UnitIntroSeconds => IntroDuration;

    public void SnapAllHome()
    {
        foreach (var view in views.Values)
        {
            if (view == null) continue;
            // Units that BattleStage.ShouldIgnoreSnap flags keep their position but can still take
            // the idle pose.
            if (!BattleStage.ShouldIgnoreSnap(view.unit))
                view.transform.localPosition = BattleLayout.GetSlotPosition(view.unit);
            // PlayIdlePose starts a coroutine, so it is called only on active views.
            if (!view.unit.IsEnemy && view.isActiveAndEnabled && view.gameObject.activeInHierarchy)
                view.PlayIdlePose();
        }
    }

    public void SnapHome(BattleUnit unit)
    {
        if (views.TryGetValue(unit, out var view) && view != null && !BattleStage.ShouldIgnoreSnap(unit))
            view.transform.localPosition = BattleLayout.GetSlotPosition(unit);
    }

    public IEnumerator PlayDeath(BattleUnit unit)
    {
        if (!views.TryGetValue(unit, out var view) || view == null)
            yield break;

        // Enemies dissolve over the scaled DissolveSeconds before being destroyed, and party views
        // go at once. In both cases the dictionary entry stays.
        if (unit.IsEnemy)
            yield return Dissolve(view);
        else
            Destroy(view.gameObject);
    }

    static IEnumerator Dissolve(HeadlessUnitView view)
    {
        var elapsed = 0f;
        var total = Wait.Duration(DissolveSeconds);
        // This counts frame time instead of using WaitForSeconds. A total of zero destroys the
        // view without yielding.
        while (elapsed < total)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        // The view may already be gone if ForgetUnit destroyed it during the dissolve.
        if (view != null)
            Destroy(view.gameObject);
    }

    public void ShowRemains(BattleUnit unit)
    {
        if (unit == null || enemyContainer == null)
            return;

        // Each unit gets one set of remains: a second call while they live does nothing, and
        // destroyed remains are rebuilt.
        if (remainsMap.TryGetValue(unit, out var existing) && existing != null)
            return;

        var remainsGo = new GameObject("Remains:" + unit.UnitName);
        remainsGo.transform.SetParent(enemyContainer, false);

        var view = remainsGo.AddComponent<HeadlessRemainsView>();
        view.Build(unit);
        remainsMap[unit] = view;
    }

    public void MoveRemains(BattleUnit unit)
    {
        if (unit != null && remainsMap.TryGetValue(unit, out var view) && view != null)
            view.transform.localPosition = BattleLayout.GetSlotPosition(unit);
    }

    public void ClearRemains(BattleUnit unit, bool burst)
    {
        if (unit == null || !remainsMap.TryGetValue(unit, out var view))
            return;

        remainsMap.Remove(unit);
        if (view != null)
            Destroy(view.gameObject);
    }

    public IBattleUnitView GetRemains(BattleUnit unit)
        => unit != null && remainsMap.TryGetValue(unit, out var view) && view != null ? view : null;

    public void PlayVictoryPoses()
    {
        foreach (var pair in views)
        {
            var unit = pair.Key;
            var view = pair.Value;
            // Only living party members pose; CurrHP below 1 counts as fallen.
            if (unit == null || view == null || unit.IsEnemy || unit.CurrHP < 1f)
                continue;

            view.PlayIdlePose();
        }
    }

    public void ShowRowWarnings(IReadOnlyList<int> partyRows)
    {
    }

    public float LaunchProjectiles(BattleUnit from, IReadOnlyList<BattleUnit> targets, BattleProjectileSpec spec)
    {
        if (spec == null || targets == null || targets.Count == 0 || !isActiveAndEnabled)
            return 0f;

        // Example: Duration 0.6, Stagger 0.2 and Speed 2 give dur 0.3 and stagger 0.1. Three
        // visible targets then get delays 0, 0.1 and 0.2, for a total of 0.5 before Wait.Duration.
        // Targets without a view neither count nor advance the index.
        var s = BattleEffectSpecs.Speed;
        var dur = spec.Duration / s;
        var stagger = spec.Stagger / s;
        var strip = BattleEffectLibrary.Get(spec.Id);
        var fromView = EffectView(from);
        var total = 0f;
        var index = 0;
        foreach (var target in targets)
        {
            var toView = EffectView(target);
            if (toView == null)
                continue;

            var delay = stagger * index++;
            // A target with no strip, no caster view, or the caster's own view adds only its
            // delay.
            var flies = strip != null && fromView != null && toView != fromView && dur > 0f;
            total = Mathf.Max(total, delay + (flies ? dur : 0f));
        }

        return Wait.Duration(total);
    }

    public float PlayEffect(BattleUnit unit, BattleEffectSpec spec)
    {
        if (spec == null || !isActiveAndEnabled)
            return 0f;

        var view = EffectView(unit);
        var strip = BattleEffectLibrary.Get(spec.Id);
        if (view == null || strip == null)
            return 0f;

        // Loops below 1 count as one. Example: strip length 0.8, Loops 0 and Speed 2 give 0.4
        // before Wait.Duration.
        return Wait.Duration(strip.Length * Mathf.Max(1, spec.Loops) / BattleEffectSpecs.Speed);
    }

    HeadlessUnitView EffectView(BattleUnit unit)
    {
        if (unit == null)
            return null;
        // A preview unit resolves to its unpreviewed unit so effects find the real view.
        if (unit.UnpreviewedUnit != null)
            unit = unit.UnpreviewedUnit;
        // Inactive views, such as those hidden by RemoveUnit, count as absent, so no effect time
        // is reported for them.
        return views.TryGetValue(unit, out var view) && view != null && view.gameObject.activeInHierarchy
            ? view
            : null;
    }

    // No camera, no picking — a headless unit takes no input.
    public BattleUnit PickUnit(Vector2 screenPoint, System.Predicate<BattleUnit> accept)
        => null;

    public void SetSuperseded(bool superseded)
    {
    }
}
