using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(HoverSelectable))]
public class TurnEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
    private const string HoverScope = "battle.turn_list";
    public TextMeshProUGUI   NameText       { get; private set; }
    public TextMeshProUGUI   ActionText     { get; private set; }
    public TextMeshProUGUI   TickText       { get; private set; }
    public Image             SpriteImage    { get; private set; }
    public Image             Background     { get; private set; }
    public RectTransform     ContentWrapper { get; private set; }

    [Header("Preview Settings")]
    [SerializeField] private float previewOffsetX = 30f;
    [SerializeField] private float slideSpeed = 8f;
    [SerializeField] private float squishScale = 1.1f;
    [SerializeField] private float squishDuration = 0.1f;

    private CanvasGroup   canvasGroup;
    private Vector2       originalContentPosition;

    // Motion state — rest state is (0, 0) + (0, 0); anything else is in flight.
    //   previewX  : horizontal designation slide, ease-out via lerp.
    //   slide     : animation offset, underdamped spring (docs/motion.md) — overshoot and
    //               weighted settle. Owned by UpdateSlide(); set displacement via SlideFrom().
    //   slideVelocity : that spring's momentum. Sign convention: content travels toward the
    //               resting position, so the start offset is negative.
    private Coroutine slideCoroutine;
    private Coroutine squishCoroutine;
    private float     previewX;
    private Vector2   slide;
    private Vector2   slideVelocity;
    private float     enterAlpha = 1f;
    /// <summary>
    /// Scaled by 2π in UpdateSlide, so the spring's angular frequency is about 22.6 rad/s.
    /// </summary>
    private const float SlideFrequency = 3.6f;   // omega — ~1s from start offset to rest
    private const float SlideDamping = 0.75f;    // zeta  — underdamped: a slow rebound wobble
    private const float EnterSeconds = 0.18f;    // the trailing slot fades in as it arrives

    private ForecastEvent currentForecast;
    private bool _isHovered;
    private static readonly Color HoverTint = Color.black;

    // Unit whose portrait currently carries the hover tint.
    private BattleUnit hoverTintUnit;

    /// <summary>
    /// True until the spring's snap-to-rest zeroes both offset and velocity.
    /// </summary>
    public bool IsSliding => slide != Vector2.zero || slideVelocity != Vector2.zero;

    /// <summary>
    /// Distance still to travel, with the old axis-of-motion contract: positive means “moves
    /// down”, so the turn list backs off downward.
    /// </summary>
    public float SlideOffset => slide.y != 0f ? slide.y : slide.x;

    /// <summary>Forecast event owned by this entry. Nav scans use this to build unit-keyed options.</summary>
    public ForecastEvent Forecast => currentForecast;
    public bool IsHovered => _isHovered;
    // Breathing room between the portrait and the name text.
    private const float PortraitGap = 4f;

    private Color originalSpriteColor = Color.white;

    private void Awake() {
        ContentWrapper = transform.Find("ContentWrapper")?.GetComponent<RectTransform>();
        NameText       = ContentWrapper?.Find("OffsetContainer/Name")?.GetComponent<TextMeshProUGUI>();
        ActionText     = ContentWrapper?.Find("OffsetContainer/Action")?.GetComponent<TextMeshProUGUI>();
        TickText       = ContentWrapper?.Find("OffsetContainer/TickText")?.GetComponent<TextMeshProUGUI>();
        SpriteImage    = ContentWrapper?.Find("OffsetContainer/Sprite")?.GetComponent<Image>();
        Background     = ContentWrapper?.GetComponent<Image>();

        if (SpriteImage != null) {
            originalSpriteColor = SpriteImage.color;
        }
        FitPortraitBesideName();

        if (ContentWrapper != null) {
            originalContentPosition = ContentWrapper.anchoredPosition;
        }

        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null) {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        // These entries sit in an auto-laid-out VerticalLayoutGroup. With Navigation.Mode.Automatic
        // the Selectable engine treats the auto-layout order as a fallback, so Explicit Mode.Up/Down
        // links are ignored on gamepad and the cursor jumps.
        Selectable selectable = GetComponent<Selectable>();
        if (selectable != null) {
            Navigation navigation = selectable.navigation;
            // Mode None keeps the Selectable from moving the cursor between entries.
            navigation.mode = Navigation.Mode.None;
            selectable.navigation = navigation;
        }
    }

    /// <summary>
    /// Overwrites the content of this <see cref="TurnEntry"/>.
    /// </summary>
    public void UpdateTurnEntry(ForecastEvent forecastEvent, bool isPreviewedAction = false) {
        // An empty slot hides its content and stops catching raycasts, so it can't be hovered or
        // clicked.
        if (forecastEvent == null || forecastEvent.Unit == null) {
            currentForecast = null;
            DisableHoverTint();

            ContentWrapper?.gameObject.SetActive(false);
            if (canvasGroup != null) canvasGroup.blocksRaycasts = false;

            if (TickText != null) TickText.text = string.Empty;
            return;
        }

        ContentWrapper?.gameObject.SetActive(true);
        // A previewed entry lets pointer events pass through.
        if (canvasGroup != null) canvasGroup.blocksRaycasts = !isPreviewedAction;

        currentForecast = forecastEvent;
        // The tint is dropped only when the slot now shows a different unit; the same unit keeps
        // its tint across refreshes.
        if (hoverTintUnit != null && hoverTintUnit.UnitID != forecastEvent.Unit.UnitID) {
            DisableHoverTint();
        }
        RefreshTickText();

        // Past this point NameText, SpriteImage, ActionText and Background must exist; only
        // ContentWrapper is null-checked.
        NameText.text = forecastEvent.Unit.UnitName;

        SpriteImage.sprite = BattleStage.ViewFor(forecastEvent.Unit)?.GetPortrait();
        ActionText.text    = "";     // The action isn't a separate part of the Lua anymore. With the animation overhaul we can indicate the action in the panning

        if (forecastEvent.Unit.IsEnemy) {
            NameText.color    = MasterSettings.Instance.colorSettings.turnListEnemyTextColor;
            Background.color  = MasterSettings.Instance.colorSettings.turnListEnemyColor;
        } else {
            NameText.color   = MasterSettings.Instance.colorSettings.turnListAllyTextColor;
            Background.color = MasterSettings.Instance.colorSettings.turnListAllyColor;
        }

        // Override appearance if a charged action completes (hidden as "???" when its intent
        // is concealed), or if a CC hit is landing.
        if (forecastEvent.Action != null && forecastEvent.IsChargeCompletion && Sunglasses.HidesIntentOf(forecastEvent.Unit)) {
            ActionText.text = "???";
        } else if (forecastEvent.Action != null && forecastEvent.IsChargeCompletion) {
            ActionText.text = forecastEvent.Action.GetDisplayName();

            if (forecastEvent.Action.Source.Type == ActionType.Spell) {
                ActionText.color = MasterSettings.Instance.colorSettings.turnListSpellTextColor;
                Background.color = MasterSettings.Instance.colorSettings.turnListSpellColor;
            } else {
                ActionText.color = MasterSettings.Instance.colorSettings.turnListSkillTextColor;
                Background.color = MasterSettings.Instance.colorSettings.turnListSkillColor;
            }
        } else if (forecastEvent.CrowdControlStatus != null) {
            ActionText.text  = forecastEvent.CrowdControlStatus.Header.Json.displayName;
            ActionText.color = MasterSettings.Instance.colorSettings.ccTextColorOpaque;
            Background.color = MasterSettings.Instance.colorSettings.turnListCcColor;
        } else if (!forecastEvent.Unit.IsEnemy) {
            // GetPortrait(true) applies only to allies with no charge completion and no
            // crowd-control hit.
            SpriteImage.sprite = BattleStage.ViewFor(forecastEvent.Unit)?.GetPortrait(true);
        }

        if (ContentWrapper != null) {
            // Stopping both coroutines before restarting keeps two animations from writing the
            // same scale and offset.
            if (slideCoroutine != null) StopCoroutine(slideCoroutine);
            if (squishCoroutine != null) StopCoroutine(squishCoroutine);

            if (isPreviewedAction) {
                previewX = previewOffsetX;
                ContentWrapper.localScale = Vector3.one;

                squishCoroutine = StartCoroutine(SquishEffect());
                slideCoroutine = StartCoroutine(SlideBackCoroutine());

                // Set after the action and crowd-control colors so a previewed entry always shows
                // the new-entry background.
                Background.color = MasterSettings.Instance.colorSettings.turnListNewColor;
            } else {
                previewX = 0f;
                ContentWrapper.localScale = Vector3.one;
            }

            ApplyContentPosition();
        }
    }

    /// <summary>
    /// Displaces the content by <paramref name="fromOffset"/> and lets it settle back to its
    /// place: toward (0, 0), overshooting slightly. <paramref name="entering"/> fades it in.
    /// Used by <see cref="TurnListController"/> when the list's order changes.
    /// </summary>
    public void SlideFrom(Vector2 fromOffset, bool entering) {
        // Velocity resets so a slide started mid-flight begins from rest at the new offset.
        slide = fromOffset;
        slideVelocity = Vector2.zero;
        // Entering starts fully transparent; UpdateSlide raises alpha to 1 over EnterSeconds.
        enterAlpha = entering ? 0f : 1f;
        ApplyContentPosition();
    }

    // Rest state resolves the composite: designation slide + a momentary lift out of the queue.
    private void ApplyContentPosition() {
        if (ContentWrapper == null) return;
        // Final position is the sum of the resting position, the horizontal preview offset and the
        // spring offset.
        ContentWrapper.anchoredPosition = originalContentPosition + new Vector2(previewX, 0f) + slide;
        if (canvasGroup != null) canvasGroup.alpha = enterAlpha;
    }

    private void Update() {
        // When Wait.Instant is set, tick text and the spring are not advanced this frame.
        if (Wait.Instant) return;
        RefreshTickText();
        // Unscaled time keeps the slide moving while the game's time scale is changed or paused.
        UpdateSlide(Time.unscaledDeltaTime);
    }

    /// <summary>
    /// Underdamped spring toward the resting position: a = −ω²·x − 2ζω·v. Overshoots, then
    /// settles with a slow rebound — enough life to read as a confirmed change (docs/motion.md).
    /// Stepped in three substeps for stability at heavy frame times.
    /// </summary>
    private void UpdateSlide(float dt) {
        // Nothing to do at rest: no offset, no velocity, fully visible.
        if (slide == Vector2.zero && slideVelocity == Vector2.zero && enterAlpha >= 1f) return;

        // A long frame is treated as 50 ms so one hitch can't throw the spring far past its
        // target.
        dt = Mathf.Min(dt, 0.05f);

        if (enterAlpha < 1f) {
            enterAlpha = Mathf.Min(1f, enterAlpha + dt / EnterSeconds);
        }

        const float omega = SlideFrequency * 2f * Mathf.PI;
        const float zeta = SlideDamping;
        // Three semi-implicit Euler substeps; at dt 0.05, h ≈ 0.0167 and ω·h ≈ 0.38, well inside
        // the stable range.
        float h = dt / 3f;
        for (int i = 0; i < 3; i++) {
            Vector2 acceleration = -omega * omega * slide - 2f * zeta * omega * slideVelocity;
            slideVelocity += acceleration * h;
            slide += slideVelocity * h;
        }

        // Snaps to rest once within 0.25 units and under 2 units/s, ending the small tail
        // oscillation so IsSliding goes false.
        if (slide.magnitude < 0.25f && slideVelocity.magnitude < 2f) {
            slide = Vector2.zero;
            slideVelocity = Vector2.zero;
        }

        ApplyContentPosition();
    }

    /// <summary>
    /// Gives PORTRAIT the full slot height and sizes NAME to the room left beside it, so a
    /// name longer than the (14pt, 3-line) text band wraps between the portrait and the
    /// right edge instead of running under the portrait.
    /// </summary>
    private void FitPortraitBesideName() {
        if (SpriteImage == null || NameText == null) return;

        RectTransform portrait = SpriteImage.rectTransform;
        RectTransform name = NameText.rectTransform;
        // The adjustment assumes the portrait and name share a parent and are both anchored at the
        // left edge.
        if (portrait.parent != name.parent
            || !Mathf.Approximately(portrait.anchorMin.x, 0f)
            || !Mathf.Approximately(name.anchorMin.x, 0f)) {
            return; // Layout differs from what this adjustment assumes; trust the prefab.
        }

        // Pins the portrait's right anchor to the left edge so its width comes from offsets alone.
        portrait.anchorMax = new Vector2(0f, portrait.anchorMax.y);
        // The right edge stops PortraitGap short of the name's left edge but keeps at least 1 unit
        // of width; a name at 60 gives a right edge of 56.
        portrait.offsetMax = new Vector2(Mathf.Max(portrait.offsetMin.x + 1f, name.offsetMin.x - PortraitGap), portrait.offsetMax.y);
    }

    private void RefreshTickText() {
        if (TickText == null) return;

        if (currentForecast == null || currentForecast.Unit == null) {
            TickText.text = string.Empty;
            TickText.gameObject.SetActive(false);
            return;
        }

        bool hidesIntent = currentForecast.Action != null && currentForecast.IsChargeCompletion
            && Sunglasses.HidesIntentOf(currentForecast.Unit);
        // A concealed intent shows no countdown.
        int ticks = hidesIntent ? 0 : CalculateTicksRemaining();
        // Zero hides the tick label entirely rather than showing "0".
        TickText.text = ticks == 0 ? string.Empty : ticks.ToString();
        TickText.gameObject.SetActive(ticks != 0);

        if (hidesIntent) {
            TickText.color = MasterSettings.Instance.colorSettings.turnListSkillTextColor;
        } else if (currentForecast.Action != null && currentForecast.IsChargeCompletion) {
            TickText.color = currentForecast.Action.Source.Type == ActionType.Spell
                ? MasterSettings.Instance.colorSettings.turnListSpellTextColor
                : MasterSettings.Instance.colorSettings.turnListSkillTextColor;
        } else if (currentForecast.CrowdControlStatus != null) {
            TickText.color = MasterSettings.Instance.colorSettings.ccTextColorOpaque;
        } else {
            TickText.color = MasterSettings.Instance.colorSettings.rpTextColorOpaque;
        }
    }

    /// <summary>
    /// Elapsed wall-clock time is heterogeneous: Ready uses Rp speed, completed casts use Cp,
    /// and preview rewrites stay in the base-speed frame. Project every live unit into RP before
    /// dividing so comparisons and the label share one calendar.
    /// </summary>
    private int CalculateTicksRemaining() {
        if (currentForecast == null) return 0;
        int eventTicks = Mathf.Max(0, currentForecast.TicksUntilEvent);
        // Times are read from the live unit, not the preview copy, so a preview doesn't change the
        // countdown.
        BattleUnit liveUnit = ResolveLiveUnit(currentForecast.Unit);
        if (liveUnit == null) return eventTicks;

        // A chosen charge keeps its own timeline from the first pick to completion; previewed
        // alternatives can reduce the remaining signed countdown until they are finalized.
        if (currentForecast.Action != null && currentForecast.IsChargeCompletion) {
            ActionInstance completion = liveUnit.PendingCharge ?? currentForecast.Action;
            // Charge left is total charge time minus charge already built up, floored at zero;
            // time 100 with Cp 40 at speed 15 gives 60/15 = 4 ticks.
            float cast = Mathf.Max(UiStatPoll.ChargeTime(completion) - liveUnit.Cp, 0f);
            float castSpeed = UiStatPoll.ChargeSpeed(liveUnit, completion);
            int castTicks = CalculateTickCost(cast, castSpeed);
            // When the computed cost is zero, the forecast's own tick count is shown.
            return castTicks != 0 ? castTicks : eventTicks;
        }

        // A missing settings object counts as readinessMax 0, giving zero readiness left.
        float readiness = Mathf.Max(
            (MasterSettings.Instance?.internalSettings?.readinessMax ?? 0f) - liveUnit.Rp, 0f);
        float readinessSpeed = UiStatPoll.Speed(liveUnit);
        int timelineTicks = 0;
        if (liveUnit.IsCharging && liveUnit.PendingCharge != null) {
            float cast = Mathf.Max(UiStatPoll.ChargeTime(liveUnit.PendingCharge) - liveUnit.Cp, 0f);
            float castSpeed = UiStatPoll.ChargeSpeed(liveUnit, liveUnit.PendingCharge);
            timelineTicks = CalculateTickCost(cast, castSpeed);
        }
        int readinessTicks = CalculateTickCost(readiness, readinessSpeed);
        // A unit still charging must finish its charge and then refill readiness, so both costs
        // add up.
        if (timelineTicks > 0) {
            int online = timelineTicks + readinessTicks;
            return online != 0 ? online : eventTicks;
        }
        return readinessTicks != 0 ? readinessTicks : eventTicks;
    }

    private BattleUnit ResolveLiveUnit(BattleUnit forecastUnit) {
        if (forecastUnit == null) return null;
        return forecastUnit.UnpreviewedUnit ?? forecastUnit;
    }

    private int CalculateTickCost(float remainingAmount, float speed) {
        if (remainingAmount <= 0f) return 0;
        // Zero or negative speed costs one tick per unit remaining, avoiding a divide by zero.
        if (speed <= 0f) return Mathf.CeilToInt(remainingAmount);
        // Rounded up: 25 left at speed 10 is 3 ticks, since a partial tick still needs a full
        // tick.
        return Mathf.CeilToInt(remainingAmount / speed);
    }

    private IEnumerator SlideBackCoroutine() {
        // Exponential ease-out toward 0, snapped exactly to 0 within 0.1 units; scaled time, so it
        // pauses with the game.
        while (Mathf.Abs(previewX) > 0.1f) {
            previewX = Mathf.Lerp(previewX, 0f, Time.deltaTime * slideSpeed);
            ApplyContentPosition();
            yield return null;
        }
        previewX = 0f;
        ApplyContentPosition();
    }

    private IEnumerator SquishEffect() {
        // Starts oversized and shrinks linearly to normal size over squishDuration.
        ContentWrapper.localScale = Vector3.one * squishScale;
        float elapsed = 0f;

        while (elapsed < squishDuration) {
            elapsed += Time.deltaTime;
            float t = elapsed / squishDuration;
            ContentWrapper.localScale = Vector3.Lerp(Vector3.one * squishScale, Vector3.one, t);
            yield return null;
        }
        ContentWrapper.localScale = Vector3.one;
    }

    /// <summary>Replaces the portrait with a flat mask of its own alpha shape.</summary>
    public void EnableHoverTint() {
        // Records which unit was tinted so a later refresh to a different unit can clear it.
        hoverTintUnit = currentForecast?.Unit;
        if (SpriteImage != null) {
            SpriteImage.color = HoverTint;
        }
    }

    public void DisableHoverTint() {
        hoverTintUnit = null;
        if (SpriteImage != null) {
            SpriteImage.color = originalSpriteColor;
        }
    }

    private BattleUnit aimedUnit;

    /// The selector whose target window is open, or null outside one. The draw step runs
    /// before the selection one, so this reads the previous frame's stamp.
    private static ActorTargetSelector AimingSelector {
        get {
            BattleController battle = BattleController.Instance;
            ActorTargetSelector selector = battle != null ? battle.targetSelectorUI : null;
            return battle != null && battle.IsTargetSelecting && selector != null && selector.IsSelecting ? selector : null;
        }
    }

    /// This entry's unit, when aiming there is one of the cast's valid targets — the unit as
    /// it stands after the entry's own pick, or null (hovering is then the ordinary tint).
    private BattleUnit TargetableUnit() {
        ActorTargetSelector selector = AimingSelector;
        BattleUnit unit = ResolveLiveUnit(currentForecast?.Unit);
        return selector != null && selector.CanTarget(unit) ? unit : null;
    }

    public void OnHovered() {
        UnitStatusDisplay display = UnitStatusDisplay.Instance;
        // A locked status display ignores hover changes.
        if (display != null && display.IsLocked) return;

        if (currentForecast == null) return;

        // While aiming, hovering a valid target drives the target hover instead of the entry's own
        // tint and fingers.
        if (TargetableUnit() is BattleUnit target) {
            // Current only: an overlapping stamp means a fresh hover is already under way.
            if (ReferenceEquals(aimedUnit, target)) return;
            // Only one unit is aimed at a time; the previous one is unhovered first.
            if (aimedUnit != null) BattleUnitHover.Unhover(aimedUnit);
            aimedUnit = target;
            BattleUnitHover.Hover(target);
            return;
        }

        // Guards against repeat enter events from both pointer and HoverSelectable.
        if (_isHovered) return;
        _isHovered = true;
        // Claims the shared hover scope so other turn-list entries can tell who owns the hover.
        HoverStateOwnerGuard.Claim(HoverScope, this);
        EnableHoverTint();

        IBattleUnitView currentView = BattleStage.ViewFor(currentForecast.Unit);
        if (currentView != null) currentView.SetHoverTint(true);

        // Fingers are cleared before showing this unit's intent so another unit's markers don't
        // linger.
        BattleFingersManager.Instance.ClearAllFingers();
        if (currentForecast.Action != null && currentForecast.IsChargeCompletion) {
            BattleUnitHover.ShowIntentFingers(currentForecast.Action);
        }

        if (currentView != null) {
            BattleUnitHover.HighlightWithoutTarget(currentView.Unit);
        }
    }

    public void OnUnhovered() {
        // Ending an aimed hover skips the lock and ownership checks of the ordinary path.
        if (aimedUnit != null) {
            BattleUnit left = aimedUnit;
            aimedUnit = null;
            // Gone with the window? Its teardown already ended the hover.
            if (AimingSelector != null) BattleUnitHover.Unhover(left);
            return;
        }

        UnitStatusDisplay display = UnitStatusDisplay.Instance;
        if (display != null && display.IsLocked) return;

        if (currentForecast == null) return;
        if (!_isHovered) return;
        // Cleared before the ownership release, so a lost claim still ends this entry's hover
        // state.
        _isHovered = false;
        // When another entry now owns the scope, the shared tint and fingers are left alone.
        if (!HoverStateOwnerGuard.Release(HoverScope, this)) return;
        DisableHoverTint();

        IBattleUnitView currentView = BattleStage.ViewFor(currentForecast.Unit);

        if (currentView != null) currentView.SetHoverTint(false);

        BattleFingersManager.Instance.ClearAllFingers();

        if (currentView != null) {
            BattleUnitHover.UnhighlightWithoutTarget(currentView.Unit);
        }
    }

    public void OnPointerClick(PointerEventData eventData) {
        if (eventData.button == PointerEventData.InputButton.Left) {
            // A left click on any entry confirms the open target window — the entry does not
            // have to be the hovered one.
            if (AimingSelector == null || BattlePauseMenu.BlocksBattleInput) return;
            // Uses the aimed unit when there is one, otherwise checks this entry's unit directly.
            if (aimedUnit is not BattleUnit target) target = TargetableUnit();
            if (target == null) return;
            // Cleared before confirming so the later unhover doesn't also unhover the confirmed
            // target.
            aimedUnit = null;
            BattleUnitHover.ConfirmTarget(target);
            return;
        }

        if (eventData.button != PointerEventData.InputButton.Right) return;
        if (currentForecast == null || currentForecast.Unit == null) return;

        IBattleUnitView currentView = BattleStage.ViewFor(currentForecast.Unit);
        if (currentView == null) return;

        // Right-click shows the details panel, same as hovering over the pawn.
        BattleUnitHover.ToggleStatusDisplay(currentView.Unit, true);
    }

    public void OnPointerEnter(PointerEventData eventData) {
        // When HoverSelectable manages this entry, it calls OnHovered itself; handling the pointer
        // too would double up.
        if (HoverSelectable.Manages(this)) return;
        // In keyboard mode the pointer is ignored so it can't steal hover from the keyboard
        // selection.
        if (CursorModeService.IsKeyboardModeActive) return;
        OnHovered();
    }
    public void OnPointerExit(PointerEventData eventData) {
        if (HoverSelectable.Manages(this)) return;
        if (CursorModeService.IsKeyboardModeActive) return;
        OnUnhovered();
    }
}
