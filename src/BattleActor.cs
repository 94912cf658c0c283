using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// One unit drawn on the <see cref="SpriteBattleStage"/>: a sprite body under the actor's root,
/// driven by a <see cref="SpriteAnimator"/>, with the anchor points the HUD follows, the bars
/// and status icons that hang under it, tints, flashes, kicks and tweened movement.
///
/// The prefab's root holds this component (as <see cref="BattlePlayerActor"/> or
/// <see cref="BattleEnemyActor"/>) and the animator; the body's SpriteRenderer sits on a child,
/// so the body can kick, bob and rise without moving the actor off its slot.
/// </summary>
public abstract class BattleActor : BattleUnitViewBase
{
    /// <summary>Where a row of field statuses sits on the battlefield.</summary>
    public enum FieldStatusPlace
    {
        /// <summary>Under the unit's bars.</summary>
        Under,
        /// <summary>Above the unit's name, over its head.</summary>
        OverName,
        /// <summary>No field statuses are drawn.</summary>
        None,
    }

    /// <summary>How a HUD pack lays out the status icons on the battlefield.</summary>
    public struct FieldStatusLayout
    {
        public FieldStatusPlace Place;
        /// <summary>Icon size, as a share of the stock size.</summary>
        public float Scale;
        /// <summary>Icons per row before a new row starts.</summary>
        public int PerRow;
        /// <summary>The icons' alpha while their unit is not in focus.</summary>
        public float Rest;
    }

    /// <summary>The pack's layout for every unit's field statuses; null means the stock layout.</summary>
    public static FieldStatusLayout? FieldStatus { get; set; }

    /// <summary>The pack's own layout for the party's field statuses; null means the shared one.</summary>
    public static FieldStatusLayout? FieldStatusParty { get; set; }

    private static readonly FieldStatusLayout StockLayout = new FieldStatusLayout
    {
        Place = FieldStatusPlace.Under, Scale = 1f, PerRow = 4, Rest = 0.35f,
    };

    [Header("Body")]
    public SpriteRenderer spriteRenderer;
    public SpriteAnimator animator;

    [Header("Anchors")]
    [SerializeField] private Transform fingerAnchor;
    [SerializeField] private Transform overheadAnchor;
    [SerializeField] private Transform combatTextAnchor;
    [SerializeField] private Transform turnPointerAnchor;
    [SerializeField] private Transform intentEndAnchor;
    [Tooltip("Hangs under the body's feet and carries the unit's world bars.")]
    public Transform underAnchor;
    [Tooltip("Parent of the unit's field status icons.")]
    public Transform statusAnchor;

    // Sorting: bodies lower on screen draw in front. The pieces hung on a body draw just above it.
    private const int BaseSortingOrder = 1000;
    private const float SortingPerUnit = 1000f;
    private const int HoverRaiseOrders = 500;
    private const int GhostSortingOrder = 20000;

    // Status icons.
    private const float IconSpacing = 0.13f;
    private const float IconScale = 0.5f;
    private const float IconFadeSeconds = 0.15f;
    // Every frame: the row follows its unit's content within the frame after it changes.
    private const float IconRefreshSeconds = 0f;

    private static float AnimationSpeed =>
        Mathf.Max(0.01f, MasterSettings.Instance?.gameplayOptions?.animationSpeed ?? 1f);

    /// <summary>The body's transform: what kicks, bobs and carries the sprite.</summary>
    public Transform SpriteTransform => spriteRenderer != null ? spriteRenderer.transform : null;

    /// <summary>The sprite shown as the idle pose instead of the animator's idle frame.</summary>
    public Sprite RestSpriteOverride { get; set; }

    /// <summary>How many moves have been started on this actor; a move ends early once another starts.</summary>
    public int MovesStarted { get; private set; }

    /// <summary>The body's current kick away from its rest place.</summary>
    public Vector2 ImpactOffset { get; private set; }

    /// <summary>How high above the floor the unit stands, in world units.</summary>
    public float Airborne => airborneLocal == 0f ? 0f
        : (transform.parent != null ? transform.parent.TransformVector(new Vector3(0f, airborneLocal, 0f)).y : airborneLocal);

    /// <summary>The alpha of the tint on the body (a fading unit reads below 1).</summary>
    public float TintAlpha => CurrentTint.a;

    /// <summary>The status icons' current alpha share: <see cref="FieldStatusLayout.Rest"/> at rest, 1 in focus.</summary>
    public float EffectIconAlpha => iconAlpha;

    /// <summary>The charge readout hung under the unit, when its prefab has one.</summary>
    public BattleBarWidget ChargeBars => underAnchor != null ? BattleBarWidget.Find(underAnchor.Find("ChargeBar")) : null;

    /// <summary>The bars hung under the unit, when its prefab has them.</summary>
    public override BattleBarWidget WorldBars => underAnchor != null ? BattleBarWidget.Find(underAnchor.Find("UnderBar")) : null;

    /// <summary>Pins the overhead anchor to a world point.</summary>
    public Vector3 OverheadOverride
    {
        set { if (overheadAnchor == null) overheadAnchor = NewAnchor("Overhead"); overheadAnchor.position = value; }
    }

    /// <summary>Pins the point intent lines end at to a world point.</summary>
    public Vector3 IntentEndOverride
    {
        set { if (intentEndAnchor == null) intentEndAnchor = NewAnchor("IntentEnd"); intentEndAnchor.position = value; }
    }

    // Body placement.
    private Vector3 spriteRest;
    private bool spriteRestKnown;
    private Vector2 persistentOffset;
    private Vector2 bodyOffset;
    private float airborneLocal;

    // Kick.
    private Vector2 impactPush;
    private float impactSeconds;
    private float impactElapsed;

    // Flight hover.
    private bool flightHover;
    private float flightSpeed, flightAmplitude, flightBase;

    // Hover wobble.
    private float wobbleElapsed = -1f;
    private const float WobbleSeconds = 0.25f;
    private const float WobbleDegrees = 6f;

    // Tints.
    private Color tint = Color.white;
    private readonly Stack<Color> tintStack = new Stack<Color>();
    private bool hoverTint;
    private Color flashColor;
    private float flashAmount;
    private bool hoverRaised;
    private Color CurrentTint => tint;

    // Animation.
    private string currentAnimation;
    private Sprite restSprite;
    private Coroutine revertRoutine;

    // Moves.
    private int moveSerial;

    // Status icons.
    private readonly List<BattleEffectIconHoverTarget> icons = new List<BattleEffectIconHoverTarget>();
    private string shownStatusKey;
    private float nextIconRefresh;
    private float iconAlpha = -1f;

    private bool underBuilt;

    /// <summary>Binds the unit and dresses the body in its art.</summary>
    public virtual void Initialize(BattleUnit battleUnit)
    {
        Bind(battleUnit);
        if (battleUnit != null) gameObject.name = battleUnit.UnitName;
        CaptureSpriteRest();
        persistentOffset = Vector2.zero;
        bodyOffset = Vector2.zero;
        airborneLocal = 0f;
        ImpactOffset = Vector2.zero;
        impactSeconds = 0f;
        shownStatusKey = null;

        if (battleUnit is BattlePlayer player)
        {
            // Each member breathes at its own point of the idle loop, so the party isn't in step.
            int slot = ExpeditionState.Instance?.party?.PartyMembers?.IndexOf(player.partyMember) ?? 0;
            if (animator != null) animator.loopPhase = Mathf.Repeat(0.3f * Mathf.Max(0, slot), 1f);
            RefreshSpriteForJob(player.partyMember?.currentJob?.jobId);
        }
        else if (battleUnit is BattleEnemy enemy && spriteRenderer != null)
        {
            string enemyId = enemy.enemyMember?.EnemyID;
            Sprite[] sprites = enemyId != null ? SpriteSheetLibrary.GetBattleSpritesForEnemy(enemyId) : null;
            if (sprites != null && sprites.Length > 0) spriteRenderer.sprite = sprites[0];
            restSprite = spriteRenderer.sprite;
        }
        ApplySpritePlacement();
        ApplyColor();
    }

    /// <summary>
    /// Dresses a party member in the sheet for the given job (hat and all) and carries on the
    /// animation that was playing.
    /// </summary>
    public void RefreshSpriteForJob(string jobId)
    {
        if (!(unit is BattlePlayer player) || player.partyMember == null || animator == null) return;
        Sprite[] sheet = PartyArt.BattleSheet(player.partyMember, jobId);
        if (sheet == null || sheet.Length == 0) return;
        string playing = CurrentAnimation;
        animator.Initialize(sheet, SpriteSheetLibrary.GetSharedBattleClips());
        restSprite = animator.GetClip("idle") != null ? animator.GetFirstFrameOf("idle") : sheet[0];
        if (!string.IsNullOrEmpty(playing)) PlayAnimation(playing);
    }

    /// <summary>
    /// Places the pieces that hang off the body once it has its art and its slot: the bars under
    /// its feet, the status row, the body's collider, and the see-through copies of the bars.
    /// </summary>
    public void SetUnderAnchorStuff()
    {
        Bounds body = spriteRenderer != null && spriteRenderer.sprite != null
            ? spriteRenderer.sprite.bounds
            : new Bounds(Vector3.zero, new Vector3(0.3f, 0.3f, 0f));
        Vector3 feet = SpriteTransform != null
            ? transform.InverseTransformPoint(SpriteTransform.TransformPoint(new Vector3(body.center.x, body.min.y, 0f)))
            : Vector3.zero;

        if (underAnchor != null)
        {
            underAnchor.localPosition = new Vector3(feet.x, feet.y, underAnchor.localPosition.z);
            if (!underBuilt)
            {
                underBuilt = true;
                foreach (string bar in new[] { "UnderBar", "ChargeBar" })
                {
                    Transform barTransform = underAnchor.Find(bar);
                    if (barTransform == null || underAnchor.Find(bar + "Ghost") != null) continue;
                    UnderBarGhost.Create(barTransform, out List<Renderer> ghostRenderers);
                    // The copies draw over every body: they show a bar a nearer body hides.
                    foreach (Renderer r in ghostRenderers) r.sortingOrder = GhostSortingOrder;
                }
            }
        }

        PlaceStatusAnchor(feet);

        foreach (AutoSizeCollider fit in GetComponentsInChildren<AutoSizeCollider>(true))
            fit.Resize();
    }

    // The feet the status row was last placed by, and how many icon rows it holds.
    private Vector3 statusFeet;
    private int statusRows;

    private void PlaceStatusAnchor(Vector3 feet)
    {
        if (statusAnchor == null) return;
        statusFeet = feet;
        FieldStatusLayout layout = Layout;
        if (layout.Place == FieldStatusPlace.OverName)
        {
            Transform over = GetAnchor(BattleAnchor.Overhead);
            statusAnchor.position = over != null ? over.position : transform.position;
        }
        else
        {
            // Under the bars, or right under the feet when there are none; lower by the rows
            // that stack up over the first one.
            float below = (underAnchor != null && underAnchor.Find("UnderBar") != null ? 0.12f : 0.04f)
                + Mathf.Max(0, statusRows - 1) * IconSpacing * layout.Scale;
            statusAnchor.localPosition = new Vector3(feet.x, feet.y - below, statusAnchor.localPosition.z);
        }
    }

    private FieldStatusLayout Layout
    {
        get
        {
            FieldStatusLayout? chosen = unit != null && !unit.IsEnemy ? (FieldStatusParty ?? FieldStatus) : FieldStatus;
            FieldStatusLayout layout = chosen ?? StockLayout;
            if (layout.PerRow <= 0) layout.PerRow = StockLayout.PerRow;
            if (layout.Scale <= 0f) layout.Scale = StockLayout.Scale;
            return layout;
        }
    }

    // ---------------------------------------------------------------------
    //  Anchors
    // ---------------------------------------------------------------------

    public override Transform GetAnchor(BattleAnchor anchor)
    {
        switch (anchor)
        {
            case BattleAnchor.Root:
                return transform;
            case BattleAnchor.Center:
                return SpriteTransform != null ? SpriteTransform : transform;
            case BattleAnchor.Finger:
                return fingerAnchor;
            case BattleAnchor.Overhead:
                return overheadAnchor;
            case BattleAnchor.CombatText:
                return combatTextAnchor != null ? combatTextAnchor : overheadAnchor;
            case BattleAnchor.TurnPointer:
                return turnPointerAnchor != null ? turnPointerAnchor : overheadAnchor;
            case BattleAnchor.IntentEnd:
                // Null when the prefab has none: intent lines then end at the root.
                return intentEndAnchor;
            default:
                return null;
        }
    }

    private Transform NewAnchor(string name)
    {
        Transform point = new GameObject(name).transform;
        point.SetParent(transform, false);
        return point;
    }

    // ---------------------------------------------------------------------
    //  Body placement
    // ---------------------------------------------------------------------

    private void CaptureSpriteRest()
    {
        if (spriteRestKnown || SpriteTransform == null) return;
        spriteRest = SpriteTransform.localPosition;
        spriteRestKnown = true;
    }

    /// <summary>A lasting shift of the body from its rest place (art that sits off its pivot).</summary>
    public void ApplyPersistentSpriteOffset(Vector2 offset)
    {
        persistentOffset = offset;
        ApplySpritePlacement();
    }

    /// <summary>Drops the body's moving offset (scripted idles, setSpriteOffset); the lasting one stays.</summary>
    public void ResetSpriteLocalOffset()
    {
        bodyOffset = Vector2.zero;
        ApplySpritePlacement();
    }

    /// <summary>How far the body stands from its rest place right now, in the actor's local units.</summary>
    public Vector2 GetSpriteLocalOffset()
    {
        if (SpriteTransform == null || !spriteRestKnown) return Vector2.zero;
        return (Vector2)(SpriteTransform.localPosition - spriteRest);
    }

    public override void SetBodyOffset(Vector2 offset)
    {
        bodyOffset = offset;
        ApplySpritePlacement();
    }

    public override void ResetBodyOffset()
    {
        bodyOffset = Vector2.zero;
        ApplySpritePlacement();
    }

    public override void EnableFlightHover(float speed, float amplitude, float baseOffset)
    {
        flightHover = true;
        flightSpeed = speed;
        flightAmplitude = amplitude;
        flightBase = baseOffset;
        ApplySpritePlacement();
    }

    public override void DisableFlightHover()
    {
        flightHover = false;
        ApplySpritePlacement();
    }

    private void ApplySpritePlacement()
    {
        Transform body = SpriteTransform;
        if (body == null) return;
        CaptureSpriteRest();
        Vector2 offset = persistentOffset + bodyOffset + ImpactOffset;
        // A flier bobs only while it lives; a downed one stays where it was.
        if (flightHover && unit != null && unit.CurrHP >= 1f)
            offset.y += flightBase + Mathf.Sin(Time.time * flightSpeed) * flightAmplitude;
        Vector3 place = spriteRest + (Vector3)offset;
        if (body.localPosition != place) body.localPosition = place;
    }

    /// <summary>A kick of the body away from its place that springs back over the given seconds.</summary>
    public void PlayImpact(Vector2 push, float seconds)
    {
        impactPush = push;
        impactSeconds = Mathf.Max(0.01f, seconds);
        impactElapsed = 0f;
        if (Wait.Instant) { impactSeconds = 0f; ImpactOffset = Vector2.zero; }
        ApplySpritePlacement();
    }

    private void StepImpact()
    {
        if (impactSeconds <= 0f) return;
        impactElapsed += Time.deltaTime;
        float t = impactElapsed / impactSeconds;
        if (t >= 1f)
        {
            impactSeconds = 0f;
            ImpactOffset = Vector2.zero;
            return;
        }
        // Out fast, back slower: the kick peaks a fifth of the way in, then eases home.
        float shape = t < 0.2f ? t / 0.2f : 1f - Mathf.SmoothStep(0f, 1f, (t - 0.2f) / 0.8f);
        ImpactOffset = impactPush * shape;
    }

    /// <summary>The unit is back on the floor.</summary>
    public void ResetAirborne()
    {
        airborneLocal = 0f;
    }

    // ---------------------------------------------------------------------
    //  Sorting
    // ---------------------------------------------------------------------

    /// <summary>Bodies lower on screen draw in front; the pieces hung on a body draw just above it.</summary>
    public void RefreshSortingOrder()
    {
        int order = BaseSortingOrder - Mathf.RoundToInt(transform.position.y * SortingPerUnit)
                    + (hoverRaised ? HoverRaiseOrders : 0);
        if (spriteRenderer != null) spriteRenderer.sortingOrder = order;
        if (underAnchor != null)
            foreach (Renderer r in underAnchor.GetComponentsInChildren<Renderer>(true))
                if (r.GetComponentInParent<UnderBarGhost>() == null)
                    r.sortingOrder = order + (r is MeshRenderer ? 3 : 2);
        if (statusAnchor != null)
            foreach (Renderer r in statusAnchor.GetComponentsInChildren<Renderer>(true))
                r.sortingOrder = order + 4;
    }

    public override void SetHoverRaise(bool on)
    {
        if (hoverRaised == on) return;
        hoverRaised = on;
        RefreshSortingOrder();
    }

    public override void PlayHoverWobble()
    {
        wobbleElapsed = 0f;
    }

    private void StepWobble()
    {
        if (wobbleElapsed < 0f || SpriteTransform == null) return;
        wobbleElapsed += Time.unscaledDeltaTime;
        float t = wobbleElapsed / WobbleSeconds;
        if (t >= 1f)
        {
            wobbleElapsed = -1f;
            SpriteTransform.localRotation = Quaternion.identity;
            return;
        }
        // Two swings that die away.
        float angle = Mathf.Sin(t * Mathf.PI * 4f) * WobbleDegrees * (1f - t);
        SpriteTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
    }

    // ---------------------------------------------------------------------
    //  Animation
    // ---------------------------------------------------------------------

    /// <summary>The clip last asked for; before any, whatever the animator started on.</summary>
    public override string CurrentAnimation => currentAnimation ?? (animator != null ? animator.CurrentClipName : null);

    public override void PlayAnimation(string clip, float speed = 1)
    {
        if (string.IsNullOrEmpty(clip)) return;
        currentAnimation = clip;
        // Only clips the body has are played; art without them keeps its pose.
        if (animator != null && animator.GetClip(clip) != null)
            animator.Play(clip, speed);
    }

    public override IEnumerator PlayAnimationForDurationBlocking(string clip, float duration, float speed = 1)
    {
        PlayAnimation(clip, speed);
        float wait = duration / Mathf.Max(0.01f, AnimationSpeed * speed);
        yield return Wait.WaitForSeconds(wait);
        // Only the clip this call started is reverted; a later one is left playing.
        if (CurrentAnimation == clip) PlayIdlePose();
    }

    public override void PlayAnimationWithDuration(string clip, float duration, float speed = 1, string revertTo = "")
    {
        if (!isActiveAndEnabled)
        {
            PlayAnimation(clip, speed);
            return;
        }
        if (revertRoutine != null) StopCoroutine(revertRoutine);
        revertRoutine = StartCoroutine(PlayThenRevert(clip, duration, speed, revertTo));
    }

    private IEnumerator PlayThenRevert(string clip, float duration, float speed, string revertTo)
    {
        PlayAnimation(clip, speed);
        yield return Wait.WaitForSeconds(duration / Mathf.Max(0.01f, AnimationSpeed * speed));
        revertRoutine = null;
        if (CurrentAnimation != clip) yield break;
        if (string.IsNullOrEmpty(revertTo)) PlayIdlePose();
        else PlayAnimation(revertTo);
    }

    public override IEnumerator WaitForAnimationEnd(string clip)
    {
        if (Wait.Instant || animator == null)
        {
            yield return null;
            yield break;
        }
        SpriteAnimationClip playing = animator.GetClip(clip);
        // Loops never end on their own, and a clip that isn't playing has nothing to wait for.
        if (playing == null || playing.loop || animator.CurrentClipName != clip)
        {
            yield return null;
            yield break;
        }
        // The clip's own length at the current speed is the fail-safe.
        float rate = Mathf.Max(0.01f, playing.frameRate * (playing.ignoreSpeed ? 1f : animator.speedMultiplier));
        float failSafe = playing.frames.Count / rate + 0.5f;
        float timer = 0f;
        while (animator != null && animator.CurrentClipName == clip && animator.IsPlaying && timer < failSafe)
        {
            timer += Time.deltaTime;
            yield return null;
        }
    }

    public override void PlayIdlePose()
    {
        PlayAnimation("idle");
    }

    /// <summary>The body's at-rest frame.</summary>
    public Sprite GetIdleSprite()
    {
        if (RestSpriteOverride != null) return RestSpriteOverride;
        return restSprite;
    }

    public override Sprite GetPortrait(bool idlePose)
    {
        if (unit is BattlePlayer player && PartyPortraits.For(player.partyMember) is Sprite portrait) return portrait;
        if (idlePose) return GetIdleSprite() ?? (spriteRenderer != null ? spriteRenderer.sprite : null);
        return spriteRenderer != null && spriteRenderer.sprite != null ? spriteRenderer.sprite : GetIdleSprite();
    }

    public override bool TryGetDrawnBounds(out Bounds bounds)
    {
        return DrawnBoundsOf(spriteRenderer, out bounds);
    }

    // ---------------------------------------------------------------------
    //  Tints
    // ---------------------------------------------------------------------

    public override IEnumerator FlashColor(Color color, float duration, float strength)
    {
        flashColor = color;
        flashAmount = Mathf.Clamp01(strength);
        ApplyColor();
        float seconds = Wait.Duration(duration / AnimationSpeed);
        // With instant waits the flash still takes its one frame, as the headless view's does.
        if (seconds <= 0f) yield return null;
        // The flash fades out over its time rather than cutting off.
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            flashAmount = Mathf.Clamp01(strength) * (1f - t / seconds);
            ApplyColor();
            yield return null;
        }
        flashAmount = 0f;
        ApplyColor();
    }

    public override void SetTint(Color color)
    {
        tint = color;
        ApplyColor();
    }

    public override void ClearTint()
    {
        tintStack.Clear();
        tint = Color.white;
        ApplyColor();
    }

    public override void PushTint(Color color)
    {
        tintStack.Push(tint);
        tint = color;
        ApplyColor();
    }

    public override void PopTint()
    {
        tint = tintStack.Count > 0 ? tintStack.Pop() : Color.white;
        ApplyColor();
    }

    public override void SetHoverTint(bool on)
    {
        hoverTint = on;
        ApplyColor();
    }

    private void ApplyColor()
    {
        if (spriteRenderer == null) return;
        Color result = tint;
        // Hovered bodies brighten a little; the alpha is the tint's own.
        if (hoverTint) result = Color.Lerp(result, Color.white, 0.35f);
        Color flashed = Color.Lerp(result, flashColor, flashAmount);
        flashed.a = tint.a;
        spriteRenderer.color = flashed;
    }

    public override void AddOutlinePulse(string id, Color color)
    {
        GetComponentInChildren<OutlinePulseController>()?.AddPulse(id, color);
    }

    public override void RemoveOutlinePulse(string id)
    {
        GetComponentInChildren<OutlinePulseController>()?.RemovePulse(id);
    }

    public override void SetTargetHighlight(bool on)
    {
        if (on) AddOutlinePulse("target", Color.white);
        else RemoveOutlinePulse("target");
    }

    // ---------------------------------------------------------------------
    //  Movement
    // ---------------------------------------------------------------------

    /// <summary>Slides the actor to a place in its container; a later move takes over.</summary>
    public IEnumerator MoveToLocalPositionBlocking(Vector2 target, float duration)
    {
        int serial = BeginMove();
        Vector3 start = transform.localPosition;
        Vector3 end = new Vector3(target.x, target.y, start.z);
        float seconds = Wait.Duration(duration);
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            if (this == null || serial != moveSerial) yield break;
            transform.localPosition = Vector3.Lerp(start, end, Mathf.SmoothStep(0f, 1f, t / seconds));
            RefreshSortingOrder();
            yield return null;
        }
        if (this == null || serial != moveSerial) yield break;
        transform.localPosition = end;
        RefreshSortingOrder();
    }

    /// <summary>Moves the actor by an offset in its container; what it rises counts as airborne.</summary>
    public IEnumerator MoveLocalOffsetBlocking(Vector2 offset, float duration)
    {
        float rise = offset.y;
        Vector3 from = transform.localPosition;
        yield return MoveToLocalPositionBlocking((Vector2)from + offset, duration);
        if (this == null) yield break;
        airborneLocal = Mathf.Max(0f, airborneLocal + rise);
    }

    public override IEnumerator MoveByOffset(Vector2 offset, float duration)
    {
        return MoveToPosition(transform.position + (Vector3)GetLocalToWorldOffset(offset), duration);
    }

    private Vector2 GetLocalToWorldOffset(Vector2 offset)
    {
        return transform.parent != null ? (Vector2)transform.parent.TransformVector(offset) : offset;
    }

    public override Vector3 GetOffsetPosition(Vector2 offset)
    {
        return Position + (Vector3)GetLocalToWorldOffset(offset);
    }

    public override IEnumerator MoveToPosition(Vector3 position, float duration)
    {
        int serial = BeginMove();
        Vector3 start = transform.position;
        float seconds = Wait.Duration(duration);
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            if (this == null || serial != moveSerial) yield break;
            transform.position = Vector3.Lerp(start, position, t / seconds);
            RefreshSortingOrder();
            yield return null;
        }
        if (this == null || serial != moveSerial) yield break;
        transform.position = position;
        RefreshSortingOrder();
    }

    public override IEnumerator MoveArcToPosition(Vector3 position, float height, float duration)
    {
        int serial = BeginMove();
        Vector3 start = transform.position;
        float seconds = Wait.Duration(duration);
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            if (this == null || serial != moveSerial) yield break;
            float p = Mathf.Clamp01(t / seconds);
            // 4·p·(1−p) is 0 at both ends and 1 halfway, so the peak is the given height.
            float lift = 4f * height * p * (1f - p);
            Vector3 point = Vector3.Lerp(start, position, p);
            point.y += lift;
            transform.position = point;
            float parentScale = transform.parent != null ? transform.parent.lossyScale.y : 1f;
            airborneLocal = Mathf.Abs(parentScale) > 0.00001f ? lift / parentScale : lift;
            RefreshSortingOrder();
            yield return null;
        }
        if (this == null || serial != moveSerial) yield break;
        transform.position = position;
        airborneLocal = 0f;
        RefreshSortingOrder();
    }

    public override IEnumerator MoveHome(float duration)
    {
        IBattleStage stage = BattleStage.Current;
        if (stage == null || unit == null) yield break;
        yield return MoveToPosition(stage.GetHomePosition(unit), duration);
        if (this != null && BattleStage.Current is SpriteBattleStage) ResetAirborne();
    }

    private int BeginMove()
    {
        MovesStarted++;
        return ++moveSerial;
    }

    // ---------------------------------------------------------------------
    //  Field status icons
    // ---------------------------------------------------------------------

    public override List<BattleEffectIconHoverTarget> GetActiveEffectIconHoverTargets()
    {
        var list = new List<BattleEffectIconHoverTarget>();
        foreach (BattleEffectIconHoverTarget icon in icons)
            if (icon != null && icon.isActiveAndEnabled && icon.HasStatus) list.Add(icon);
        return list;
    }

    private void RefreshStatusIcons()
    {
        if (statusAnchor == null || unit?.member == null) return;
        if (Time.unscaledTime < nextIconRefresh) return;
        nextIconRefresh = Time.unscaledTime + IconRefreshSeconds;

        FieldStatusLayout layout = Layout;
        var shown = new List<StatusInstance>();
        if (layout.Place != FieldStatusPlace.None && unit.CurrHP >= 1f)
        {
            // The on-hit marker leads the row, as on the HUD's.
            if (unit.OnHitEffectsMarker != null) shown.Add(unit.OnHitEffectsMarker);
            foreach (StatusInstance s in unit.member.GetAllActiveStatuses())
                if (s?.Header?.Json != null && s.Header.Json.hidden != true) shown.Add(s);
        }

        var key = new System.Text.StringBuilder();
        key.Append(layout.Place).Append(layout.PerRow).Append(layout.Scale);
        foreach (StatusInstance s in shown) key.Append('|').Append(s.Header.Id).Append(':').Append(s.RemainingTurns);
        if (key.ToString() == shownStatusKey) return;
        shownStatusKey = key.ToString();

        foreach (BattleEffectIconHoverTarget old in icons)
            if (old != null) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
        icons.Clear();

        for (int i = 0; i < shown.Count; i++)
            icons.Add(BuildIcon(shown[i], i, layout));
        statusRows = (shown.Count + layout.PerRow - 1) / layout.PerRow;
        PlaceStatusAnchor(statusFeet);
        RefreshSortingOrder();
        ApplyIconAlpha();
    }

    private BattleEffectIconHoverTarget BuildIcon(StatusInstance status, int index, FieldStatusLayout layout)
    {
        var entry = new GameObject("EffectIconEntry" + index);
        entry.layer = gameObject.layer;
        entry.transform.SetParent(statusAnchor, false);
        int column = index % layout.PerRow, row = index / layout.PerRow;
        float step = IconSpacing * layout.Scale;
        // The first row sits on the anchor and later rows stack up over it.
        entry.transform.localPosition = new Vector3(column * step - (Mathf.Min(layout.PerRow, 99) - 1) * step * 0.5f, row * step, 0f);
        entry.transform.localScale = Vector3.one * IconScale * layout.Scale;

        var icon = new GameObject("Icon");
        icon.layer = entry.layer;
        icon.transform.SetParent(entry.transform, false);
        var iconRenderer = icon.AddComponent<SpriteRenderer>();
        iconRenderer.sprite = SigilIconLibrary.GetStatusIcon(status.Header.Id);
        if (spriteRenderer != null) iconRenderer.sortingLayerID = spriteRenderer.sortingLayerID;

        var stacks = new GameObject("Stacks");
        stacks.layer = entry.layer;
        stacks.transform.SetParent(entry.transform, false);
        stacks.transform.localPosition = new Vector3(0.09f, -0.09f, 0f);
        var text = stacks.AddComponent<TextMeshProUGUI>();
        text.fontSize = 1.2f;
        text.alignment = TextAlignmentOptions.Center;
        text.text = status.RemainingTurns.HasValue ? status.RemainingTurns.Value.ToString() : "";
        stacks.SetActive(status.RemainingTurns.HasValue);

        // The hover target needs its collider in place before it is added.
        entry.AddComponent<BoxCollider2D>();
        var hover = entry.AddComponent<BattleEffectIconHoverTarget>();
        hover.SetOwner(this);
        hover.SetStatus(status);
        return hover;
    }

    /// <summary>
    /// The icons come up while their unit is in focus: hovered, aimed at, pointed at through one
    /// of its icons, or locked on the status screen. Otherwise they rest dimmed.
    /// </summary>
    private bool IconsInFocus()
    {
        if (unit == null) return false;
        if (BattleUnitHover.Current == unit) return true;
        ITargetSelector selector = BattleController.Instance != null ? BattleController.Instance.TargetSelector : null;
        if (selector != null && selector.IsSelecting && selector.CurrentHoveredUnit == unit) return true;
        UnitStatusDisplay display = UnitStatusDisplay.Instance;
        if (display != null && display.IsLocked && display.CurrentUnit == unit) return true;
        foreach (BattleEffectIconHoverTarget icon in icons)
            if (icon != null && icon.IsHovered) return true;
        return false;
    }

    private void StepIconAlpha()
    {
        float rest = Mathf.Clamp01(Layout.Rest);
        float target = IconsInFocus() ? 1f : rest;
        if (iconAlpha < 0f) iconAlpha = target;
        iconAlpha = Mathf.MoveTowards(iconAlpha, target, Time.unscaledDeltaTime / IconFadeSeconds);
        ApplyIconAlpha();
    }

    private void ApplyIconAlpha()
    {
        float alpha = Mathf.Max(0f, iconAlpha);
        foreach (BattleEffectIconHoverTarget icon in icons)
        {
            if (icon == null) continue;
            Transform art = icon.transform.Find("Icon");
            if (art != null && art.TryGetComponent(out SpriteRenderer r))
            {
                Color c = r.color;
                c.a = alpha;
                r.color = c;
            }
            Transform count = icon.transform.Find("Stacks");
            if (count != null && count.TryGetComponent(out TMP_Text t)) t.alpha = alpha;
        }
    }

    // ---------------------------------------------------------------------
    //  Frame
    // ---------------------------------------------------------------------

    protected virtual void Update()
    {
        StepImpact();
        StepWobble();
        ApplySpritePlacement();
        RefreshStatusIcons();
        StepIconAlpha();
    }
}
