/*
 * Draws each battle unit's HP, MP, readiness and charge bars, and tracks which unit the cursor is
 * hovering, with the highlights, fingers and status panel that follow from it. BattleBarWidget
 * looks up the child parts that a BattleUnitBars then drives. The bars draw once when built and
 * again on every Tick, in the order HP, readiness, MP, charge. The charge step runs last, so on a
 * shared bar its fill, colours and texts replace what the readiness step wrote. BattleUnitHover
 * keeps the hovered unit in static state; the bars read it to decide whether HP and MP show their
 * maximums.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;
using MoonSharp.Interpreter;

// Shared reference to the child widget that owns a unit's plate bars.
public class BattleBarWidget
{
    public Transform Fill;
    public Transform CpFill;
    public TMP_Text Value;
    public TMP_Text Text;

    /// <summary>
    /// Returns null only for a null root; otherwise any field whose named child (or its TMP_Text)
    /// is absent stays null.
    /// </summary>
    public static BattleBarWidget Find(Transform root)
    {
        if (root == null) return null;
        return new BattleBarWidget
        {
            Fill   = root.Find("Fill"),
            CpFill = root.Find("CpFill"),
            Value  = root.Find("Value")?.GetComponent<TMP_Text>(),
            Text   = root.Find("Text")?.GetComponent<TMP_Text>()
        };
    }
}

// Drives one unit's HP, MP, readiness and charge bars and their numbers.
// HP/MP numbers read "current/max" only while this ally is the hovered unit
// (BattleUnitHover.Current); otherwise just the current value.
public class BattleUnitBars
{
    private readonly BattleUnit unit;
    private readonly Transform hpFill;
    private readonly Transform mpFill;
    private readonly Transform rpFill;
    private readonly Transform cpFill;
    private readonly TMP_Text hpValueText;
    private readonly TMP_Text mpValueText;
    private readonly TMP_Text rpValueText;
    private readonly TMP_Text rpInfoText;
    /// <summary>
    /// Readouts exist only for the value texts that were supplied, so the code that uses them first
    /// checks that their text is present.
    /// </summary>
    private readonly ValueReadout hpReadout;
    private readonly ValueReadout mpReadout;
    private readonly SpriteFiller rpFiller;
    private readonly SpriteFiller cpFiller;
    private readonly SpriteFiller hpFiller;
    /// <summary>
    /// Holds only the parts that were non-null when built, so a later Unity null check on one of
    /// them means it was destroyed, not that it was never given.
    /// </summary>
    private readonly UnityEngine.Object[] parts;
    /// <summary>
    /// Read once when the bars are built; the readiness bar and readiness tick counts use this
    /// value even if the settings change later.
    /// </summary>
    private readonly float rpMax;
    /// <summary>
    /// The per-frame lerp factor is deltaTime / 0.2. At 60 fps that is about 0.083 of the remaining
    /// gap each frame, and any frame of 0.2 s or more snaps straight to the target.
    /// </summary>
    private const float barLerpDuration = 0.2f;
    /// <summary>
    /// The HP bar keeps its own shown ratio because a SpriteFiller, not the scale, may draw it. The
    /// MP bar instead reads its ratio back from localScale.x.
    /// </summary>
    private float hpBarRatio;

    public BattleUnit Unit => unit;

    public BattleUnitBars(BattleUnit unit, Transform hpFill, Transform mpFill, Transform rpFill, Transform cpFill,
        TMP_Text hpValueText, TMP_Text mpValueText, TMP_Text rpValueText, TMP_Text rpInfoText)
    {
        this.unit = unit;
        // MasterSettings.Instance must already exist here, because this read has no null check.
        rpMax = MasterSettings.Instance.internalSettings.readinessMax;
        this.hpFill = hpFill;
        this.rpFill = rpFill;
        this.mpFill = mpFill;
        // Without a dedicated charge bar the readiness bar doubles as one.
        this.cpFill = cpFill != null ? cpFill : rpFill;
        this.hpValueText = hpValueText;
        this.mpValueText = mpValueText;
        this.rpValueText = rpValueText;
        this.rpInfoText = rpInfoText;
        hpReadout = hpValueText != null ? new ValueReadout(hpValueText) : null;
        mpReadout = mpValueText != null ? new ValueReadout(mpValueText) : null;
        rpFiller = rpFill != null ? rpFill.GetComponent<SpriteFiller>() : null;
        cpFiller = this.cpFill != null ? this.cpFill.GetComponent<SpriteFiller>() : rpFiller;
        hpFiller = hpFill != null ? hpFill.GetComponent<SpriteFiller>() : null;
        // Starts at the true HP ratio, so the first draw doesn't animate up from an empty bar.
        hpBarRatio = unit != null && unit.MaxHP > 0f ? unit.CurrHP / unit.MaxHP : 0f;

        var present = new List<UnityEngine.Object>();
        foreach (UnityEngine.Object part in new UnityEngine.Object[] { hpFill, mpFill, rpFill, this.cpFill, hpValueText, mpValueText, rpValueText, rpInfoText })
        {
            if (part != null) present.Add(part);
        }
        parts = present.ToArray();

        // Draws straight away, so the bars are correct before the first Tick.
        UpdateBars(Time.deltaTime);
    }

    private bool AnyPartDestroyed()
    {
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] == null) return true;
        }
        return false;
    }

    public void Tick(float deltaTime)
    {
        // Stops updating once the unit has left the battle or any cached part has been destroyed,
        // so no destroyed component is touched.
        if (unit == null || unit.IsRemovedFromBattle || AnyPartDestroyed()) return;
        UpdateBars(deltaTime);
    }

    private void UpdateBars(float deltaTime)
    {
        float lerpValue = deltaTime / barLerpDuration;
        UpdateHpBar(lerpValue);
        UpdateRpBar();
        UpdateMpBar(lerpValue);
        UpdateChargeBars();
    }

    /// <summary>
    /// A SpriteRenderer takes precedence; an Image is coloured only when the bar has no
    /// SpriteRenderer.
    /// </summary>
    private void SetRpBarColor(Color color)
    {
        if (rpFill == null) return;
        SpriteRenderer sprite = rpFill.GetComponent<SpriteRenderer>();
        if (sprite != null)
        {
            sprite.color = color;
            return;
        }
        Image image = rpFill.GetComponent<Image>();
        if (image != null) image.color = color;
    }

    private void SetCpBarColor(Color color)
    {
        // Colours whichever bar carries the charge display: the dedicated charge bar, or the
        // readiness bar when there is none.
        Transform bar = cpFill != null ? cpFill : rpFill;
        if (bar == null) return;
        SpriteRenderer sprite = bar.GetComponent<SpriteRenderer>();
        if (sprite != null)
        {
            sprite.color = color;
            return;
        }
        Image image = bar.GetComponent<Image>();
        if (image != null) image.color = color;
    }

    /// <summary>
    /// The ratio is clamped first, so 1.3 draws as 1. A SpriteFiller, when present, draws the fill;
    /// otherwise the bar is scaled along x.
    /// </summary>
    private static void SetBarFill(Transform barFill, SpriteFiller filler, float ratio)
    {
        ratio = Mathf.Clamp01(ratio);
        if (filler != null)
        {
            filler.SetFill(ratio);
            return;
        }
        if (barFill != null) barFill.localScale = new Vector3(ratio, 1f, 1f);
    }

    // The bar follows the applier's readiness (or this unit's, once the applier is gone).
    private float ApplierTurnBarRatio(StatusInstance status)
    {
        // Example: with a maximum of 100 and the applier at 30 readiness, (100 - 30) / 100 gives
        // 0.7. The bar empties as the applier nears its turn.
        float max = MasterSettings.Instance?.internalSettings?.readinessMax ?? 0f;
        if (max <= 0f) return 0f;
        BattleUnit applier = status.Applier != null && status.Applier.IsAlive() ? status.Applier : unit;
        return Mathf.Clamp01((max - Mathf.Clamp(applier.Rp, 0f, max)) / max);
    }

    // An enemy's crowd-control bar drains in readiness ticks over the status' initial duration,
    // which is remembered on the status the first time it is measured.
    private float CalculateCrowdControlBarRatio(StatusInstance status, int displayedTurns)
    {
        // Allies and a missing status get an empty bar.
        if (!unit.IsEnemy || status == null) return 0f;
        if (MasterSettings.Instance == null) return 0f;
        float tickMax = MasterSettings.Instance.internalSettings.readinessMax;
        if (tickMax <= 0f) return 0f;

        // A status with no turn count falls back to the displayed count, clamped at zero.
        float remainingTurns = status.RemainingTurns.HasValue
            ? Mathf.Max(status.RemainingTurns.Value, 0)
            : Mathf.Max(displayedTurns, 0);
        float initialTurns = remainingTurns;
        // A stored initial value wins. Otherwise one is chosen from a persistent "initial_turns",
        // then the current remaining turns, with at least 1 turn, and is stored for later frames.
        if (status.battleVariables.TryGetValue("duration_initial", out DynValue storedInitial) && storedInitial.Type == DataType.Number)
        {
            initialTurns = (float)storedInitial.Number;
        }
        else
        {
            if (status.persistentVariables.TryGetValue("initial_turns", out DynValue persistentInitial) && persistentInitial.Type == DataType.Number)
                initialTurns = (float)persistentInitial.Number;
            else if (status.RemainingTurns.HasValue)
                initialTurns = Mathf.Max(status.RemainingTurns.Value, 0);
            if (initialTurns <= 0f)
                initialTurns = Mathf.Max(remainingTurns, 1f);
            status.battleVariables["duration_initial"] = DynValue.NewNumber(initialTurns);
        }
        // A status refreshed past its first length raises the stored initial, so the ratio stays
        // at or below 1.
        if (remainingTurns > initialTurns)
        {
            initialTurns = remainingTurns;
            status.battleVariables["duration_initial"] = DynValue.NewNumber(initialTurns);
        }

        float totalTicks = initialTurns * tickMax;
        if (totalTicks <= 0f) totalTicks = Mathf.Max(remainingTurns * tickMax, tickMax);
        status.battleVariables["duration_initial_ticks"] = DynValue.NewNumber(totalTicks);

        // Worked example: readinessMax 100 and 3 turns left on first sight gives 300 total ticks.
        // At 40 readiness, 300 - 40 = 260 ticks are left, a ratio of 0.87. With 2 turns left and
        // 40 readiness, (200 - 40) / 300 = 0.53.
        float readiness = Mathf.Clamp(unit.Rp, 0f, tickMax);
        float ticksLeft = remainingTurns * tickMax - readiness;
        if (ticksLeft < 0f) ticksLeft = 0f;
        if (totalTicks <= 0f) return 0f;
        return Mathf.Clamp01(ticksLeft / totalTicks);
    }

    private void UpdateHpBar(float lerpValue)
    {
        // Needs both the fill and the text; because hpValueText is present, hpReadout is too.
        if (hpFill == null || hpValueText == null) return;
        float maxHp = UiStatPoll.MaxHp(unit);
        float target = maxHp > 0f ? unit.CurrHP / maxHp : 0f;
        float ratio = Mathf.Lerp(hpBarRatio, target, lerpValue);
        // Snaps to the target once within 0.001, so the bar settles instead of creeping toward it
        // forever.
        if (Mathf.Abs(ratio - target) < 0.001f) ratio = target;
        ratio = Mathf.Clamp01(ratio);
        SetBarFill(hpFill, hpFiller, ratio);
        hpBarRatio = ratio;
        // The number follows the animated bar, not the true HP. Halfway down a 200-HP bar it reads
        // 100 while the bar is still moving.
        hpReadout.Show(ratio * maxHp, maxHp, ShowsMaximums);
    }

    /// <summary>
    /// Only an ally that is currently hovered shows "current/max".
    /// </summary>
    private bool ShowsMaximums => !unit.IsEnemy && BattleUnitHover.Current == unit;

    private void UpdateRpBar()
    {
        bool instantEnemyTurn = BattleController.Instance != null && MasterSettings.Instance != null
            && MasterSettings.Instance.gameplayOptions.instantEnemyTurns && unit.IsEnemy;
        // The bar reads empty for enemies under instant enemy turns, for a zero maximum, and while
        // the unit is charging.
        float ratio = instantEnemyTurn || rpMax <= 0f || unit.IsCharging ? 0f : Mathf.Clamp01(unit.Rp / rpMax);
        SetBarFill(rpFill, rpFiller, ratio);
        // With an info text present the charge bars own the number.
        if (rpValueText == null || rpInfoText != null) return;
        rpValueText.text = instantEnemyTurn ? "" : CalculateReadinessTicksRemaining().ToString();
    }

    private void UpdateMpBar(float lerpValue)
    {
        // Assumes every non-enemy unit is a BattlePlayer; the cast throws for any other type.
        if (unit.IsEnemy || mpFill == null || mpValueText == null) return;
        BattlePlayer player = (BattlePlayer)unit;
        float maxMp = UiStatPoll.MaxMp(player);
        float target = maxMp > 0f ? player.CurrMP / maxMp : 0f;
        // Lerps from the current x scale, which matches the scale-only fill that SetBarFill uses
        // here with a null filler.
        float ratio = Mathf.Lerp(mpFill.localScale.x, target, lerpValue);
        if (Mathf.Abs(ratio - target) < 0.001f) ratio = target;
        SetBarFill(mpFill, null, ratio);
        mpReadout.Show(ratio * maxMp, maxMp, ShowsMaximums);
    }

    private void UpdateChargeBars()
    {
        // Runs only in the layout that has both a value text and an info text.
        if (rpValueText == null || rpInfoText == null) return;

        // The longest-lasting status that asks for a duration bar wins the bar.
        StatusInstance barStatus = null;
        // A status with no turn count counts as int.MaxValue, so a permanent bar status wins. Ties
        // keep the first status found, because the test is strictly greater.
        int longestTurns = int.MinValue;
        foreach (StatusInstance status in unit.member.GetAllActiveStatuses())
        {
            if (!status.Header.Json.showDurationBar) continue;
            int turns = status.RemainingTurns ?? int.MaxValue;
            if (turns > longestTurns)
            {
                barStatus = status;
                longestTurns = turns;
            }
        }

        var colors = MasterSettings.Instance.colorSettings;

        // A pending charge outranks any status bar.
        if (barStatus != null && !unit.IsCharging)
        {
            SetRpBarColor(colors.ccBarColor);
            SetCpBarColor(colors.skillBarColor);
            rpValueText.color = colors.ccTextColor;
            rpInfoText.color = colors.ccTextColorOpaque;
            // Statuses with no turn count show 0.
            int turnsLeft = Mathf.RoundToInt(barStatus.RemainingTurns.GetValueOrDefault());
            rpValueText.text = turnsLeft.ToString();
            rpInfoText.text = barStatus.Header.Json.displayName;
            // Applier-turn statuses follow the applier's readiness, enemy statuses use the
            // draining crowd-control ratio, and any other status leaves the bar empty.
            float statusRatio = barStatus.Header.Json.barCountsApplierTurn
                ? ApplierTurnBarRatio(barStatus)
                : unit.IsEnemy ? CalculateCrowdControlBarRatio(barStatus, turnsLeft) : 0f;
            SetBarFill(cpFill != null ? cpFill : rpFill, cpFiller ?? rpFiller, statusRatio);
            return;
        }

        SetRpBarColor(colors.rpBarColor);
        ActionInstance charge = unit.PendingCharge;
        bool showTicks = ShouldDisplayTickValues();

        // Not charging: shows readiness, as ticks to the next turn or as the floored raw readiness
        // depending on the setting.
        if (!unit.IsCharging || charge == null)
        {
            rpInfoText.color = colors.rpTextColorOpaque;
            rpValueText.color = colors.rpTextColor;
            rpInfoText.text = "";
            bool instantEnemyTurn = BattleController.Instance != null && MasterSettings.Instance != null
                && MasterSettings.Instance.gameplayOptions.instantEnemyTurns && unit.IsEnemy;
            rpValueText.text = instantEnemyTurn
                ? ""
                : (showTicks ? CalculateReadinessTicksRemaining() : Mathf.Max(0, Mathf.FloorToInt(unit.Rp))).ToString();
            // Only a separate charge bar is emptied and reset here. A shared bar keeps the
            // readiness fill that UpdateRpBar drew.
            if (cpFill != rpFill)
            {
                SetBarFill(cpFill != null ? cpFill : rpFill, cpFiller ?? rpFiller, 0f);
                SetCpBarColor(colors.skillBarColor);
            }
            return;
        }

        // When the intent is hidden, the bar shows full, the info reads "???", the number is
        // blank, and skill colours are used even for spells.
        bool intentHidden = Sunglasses.HidesIntentOf(unit);
        bool spellColors = charge.Type == ActionType.Spell && !intentHidden;
        Color barColor = spellColors ? colors.spellBarColor : colors.skillBarColor;
        rpValueText.color = spellColors ? colors.spellTextColor : colors.skillTextColor;
        rpInfoText.color = spellColors ? colors.spellTextColor : colors.skillTextColor;
        SetCpBarColor(barColor);

        float chargeTime = UiStatPoll.ChargeTime(charge);
        float chargeLeft = Mathf.Max(chargeTime - unit.Cp, 0f);
        // Example: a charge time of 50 with 20 charge gained leaves 30, so the bar fills to 0.6.
        float chargeRatio = chargeTime > 0f ? Mathf.Clamp01((chargeTime - unit.Cp) / chargeTime) : 0f;
        SetBarFill(cpFill != null ? cpFill : rpFill, cpFiller ?? rpFiller, intentHidden ? 1f : chargeRatio);
        rpInfoText.text = intentHidden ? "???" : charge.GetDisplayName();

        if (intentHidden)
        {
            rpValueText.text = "";
            return;
        }
        if (showTicks)
        {
            float chargeSpeed = UiStatPoll.ChargeSpeed(unit, charge);
            // Example: 30 charge left at speed 4 is 7.5, which rounds up to 8 ticks.
            rpValueText.text = CalculateTickCost(chargeLeft, chargeSpeed).ToString();
            return;
        }
        rpValueText.text = Mathf.RoundToInt(chargeLeft).ToString();
    }

    private int CalculateReadinessTicksRemaining()
    {
        if (MasterSettings.Instance == null || unit == null) return 0;
        // Example: rpMax 100, readiness 70 and speed 8 give 30 / 8 = 3.75, shown as 4 ticks.
        float readinessLeft = Mathf.Max(rpMax - unit.Rp, 0f);
        float speed = UiStatPoll.Speed(unit);
        return CalculateTickCost(readinessLeft, speed);
    }

    private static bool ShouldDisplayTickValues()
    {
        // Shows tick values when the settings or options are missing.
        return MasterSettings.Instance?.gameplayOptions?.showTickValues ?? true;
    }

    private static int CalculateTickCost(float remainingAmount, float speed)
    {
        if (remainingAmount <= 0f) return 0;
        // A speed of zero or less is treated as 1, so the remaining amount itself is rounded up.
        if (speed <= 0f) return Mathf.CeilToInt(remainingAmount);
        return Mathf.CeilToInt(remainingAmount / speed);
    }

    // Value texts whose maximum is already shown by something else; they keep the plain number.
    public static readonly HashSet<TMP_Text> MaxShownElsewhere = new HashSet<TMP_Text>();

    /// <summary>
    /// Shrinks the font maximum while the readout shows "current/max" and restores the size it was
    /// created with once it goes back to the plain number.
    /// </summary>
    private sealed class ValueReadout
    {
        private const float WithMaxScale = 0.7f;
        private readonly TMP_Text text;
        private readonly float plainSizeMax;
        private bool withMax;

        public ValueReadout(TMP_Text text)
        {
            this.text = text;
            plainSizeMax = text.fontSizeMax;
        }

        public void Show(float current, float max, bool showMax)
        {
            // Texts listed in MaxShownElsewhere never switch to the "current/max" form.
            if (showMax && MaxShownElsewhere.Contains(text)) showMax = false;
            // Font sizes change only when the form changes, so plainSizeMax is restored exactly
            // once and isn't scaled again frame after frame.
            if (showMax != withMax)
            {
                withMax = showMax;
                // Example: at font size 30 with a minimum of 18, the cap becomes max(18, 21) = 21.
                text.fontSizeMax = showMax ? Mathf.Max(text.fontSizeMin, text.fontSize * WithMaxScale) : plainSizeMax;
            }
            text.text = showMax
                ? $"{Mathf.RoundToInt(current)}/{Mathf.RoundToInt(max)}"
                : Mathf.RoundToInt(current).ToString();
        }
    }
}

public static class BattleUnitHover
{
    /// <summary>
    /// The ally whose hover message Highlight set. Enemies are stored as null, because Unhighlight
    /// clears the message for any enemy anyway.
    /// </summary>
    private static BattleUnit intentShownFor;
    // The unit whose inspect finger Highlight showed, so Unhighlight takes down
    // only the finger it put up itself.
    private static BattleUnit inspectFingerFor;

    // The unit the cursor is currently over.
    public static BattleUnit Current { get; private set; }

    // True while the action being aimed can target downed units.
    public static bool IsCorpseSelectable()
    {
        BattleController battleController = BattleController.Instance;
        return battleController != null && battleController.IsTargetSelecting
            && battleController.currentAction != null
            && BattleTargeting.IncludesDead(battleController.currentAction.Targeting);
    }

    // Living units always hover. A downed unit hovers while the aimed action
    // wants the dead, or when it is an ally and nothing is being aimed.
    public static bool CanHover(BattleUnit unit)
    {
        // A unit counts as down below 1 HP.
        if (unit == null) return false;
        if (unit.CurrHP >= 1f || IsCorpseSelectable()) return true;
        BattleController battleController = BattleController.Instance;
        return !unit.IsEnemy && battleController != null && !battleController.IsTargetSelecting;
    }

    /// <summary>
    /// Narrower than IsCorpseSelectable: true only when the aimed action's targeting rule is
    /// exactly Corpse.
    /// </summary>
    public static bool IsRemainsSelectable()
    {
        BattleController battleController = BattleController.Instance;
        return battleController != null && battleController.IsTargetSelecting
            && battleController.currentAction != null
            && battleController.currentAction.Targeting == TargetingRule.Corpse;
    }

    public static bool CanLockStatusDisplay()
    {
        BattleController battleController = BattleController.Instance;

        // Without a battle controller the display can't be locked.
        if (battleController == null) return false;

        // Only reject during states where the lock action would be disruptive
        if (!battleController.battleInProgress || battleController.isEndingTurn)
            return false;

        // Always lockable when in player turn state (unless targeting)
        if (battleController.isTakingTurn &&
            !battleController.IsTargetSelecting &&
            !battleController.isActionInProgress &&
            battleController.currentUnit != null &&
            !battleController.currentUnit.IsEnemy)
            return true;

        return false;
    }

    public static void Hover(BattleUnit unit)
    {
        // Hover changes are ignored while the victory screen shows.
        if (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing) return;

        // Only one hover tooltip at a time: clear any effect-icon hover left behind.
        BattleEffectIconHoverTarget.ClearActiveHover();

        // Only on a change of unit: the wobble plays once, when the cursor arrives.
        bool arrived = !(Current == unit);
        Current = unit;
        Highlight(unit, false);

        if (arrived && CanHover(unit))
            BattleStage.ViewOrRemainsFor(unit)?.PlayHoverWobble();

        // Outside target selection the cursor navigator is moved onto this unit's view or remains,
        // keeping keyboard and mouse focus together.
        if (!BattleController.Instance.IsTargetSelecting)
        {
            IHoverTarget hoverTarget = BattleStage.ViewOrRemainsFor(unit);
            if (hoverTarget != null)
                BattleView.Instance?.CursorNavigator?.ForceHover(hoverTarget, false);
        }
    }

    // Release of the hoverable animates back down and forgets the unit, but
    // only if it is still the one being hovered
    public static void Unhover(BattleUnit unit)
    {
        if (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing) return;
        // A late unhover for a unit the cursor has already left doesn't clear the newer hover.
        if (Current == unit) Current = null;
        Unhighlight(unit, false);
    }


    // Public helpers to preview an enemy highlight without selector side-effects (e.g., move cast finger)
    public static void HighlightWithoutTarget(BattleUnit unit) => Highlight(unit, true);
    public static void UnhighlightWithoutTarget(BattleUnit unit) => Unhighlight(unit, true);

    /// <summary>
    /// Confirms only while an action is being aimed, the unit passes the down-unit rule, and the
    /// targeting rules allow it.
    /// </summary>
    public static void ConfirmTarget(BattleUnit unit)
    {
        BattleController battleController = BattleController.Instance;
        if (!battleController.IsTargetSelecting || battleController.currentAction == null)
            return;

        // A downed unit can only be confirmed while the action targets the dead
        if (unit.CurrHP < 1f && !IsCorpseSelectable())
            return;

        if (!BattleTargeting.IsSelectable(unit))
            return;

        battleController.targetSelectorUI?.ConfirmSelection(unit);
    }

    // An aim cancel must not also toggle the status display beneath it: the
    // cancel installs a one-release grace, and the next release routed here is
    // swallowed.
    private static bool swallowAimCancelRelease;

    public static void SwallowAimCancelRelease() => swallowAimCancelRelease = true;

    public static void EndAimCancelSwallow() => swallowAimCancelRelease = false;

    public static void ToggleStatusDisplay(BattleUnit unit, bool requireLockable)
    {
        // The flag lasts for one release only; it is cleared as that release is swallowed.
        if (swallowAimCancelRelease)
        {
            swallowAimCancelRelease = false;
            return;
        }
        UnitStatusDisplay display = UnitStatusDisplay.GetOrFindInstance();
        if (display == null || unit == null)
            return;

        // While the display is locked, toggling the locked unit unlocks it and toggling another
        // unit moves the lock to that unit.
        if (display.IsLocked)
        {
            if (display.CurrentUnit == unit)
                display.Unlock();
            else
                display.Lock(unit, suppressInitialRightClick: true);
            return;
        }

        // When requireLockable is set, the panel opens only during a player unit's turn with no
        // aiming or action under way.
        if (!requireLockable || CanLockStatusDisplay())
        {
            // Toggling the unit whose panel is already open closes it.
            if (display.IsVisible && display.CurrentUnit == unit)
                display.ShowForUnit(null);
            else
                display.ShowForUnit(unit);
        }
    }

    /// <summary>
    /// Stops early when there is no view, the status display is locked, it isn't a player unit's
    /// turn, or the unit can't be hovered.
    /// </summary>
    private static void Highlight(BattleUnit unit, bool ignoreTargetSelector)
    {
        IBattleUnitView view = BattleStage.ViewOrRemainsFor(unit);
        if (view == null) return;

        // A locked status display freezes hover highlighting.
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked) return;

        BattleController battleController = BattleController.Instance;
        if (battleController != null && (!battleController.isTakingTurn || battleController.currentUnit == null || battleController.currentUnit.IsEnemy))
            return;

        if (!CanHover(unit)) return;

        BattleView.Instance?.GetLowerEntry(unit)?.OnHovered();

        if (!BattleController.Instance.IsTargetSelecting)
        {
            // The hover message prefers a visible pending charge's description, then its name, and
            // otherwise an enemy's description.
            string intentText = null;
            if (unit.IsCharging && unit.PendingCharge != null && !Sunglasses.HidesIntentOf(unit))
            {
                intentText = unit.PendingCharge.GetDescription(unit.PendingCharge.targets);
                if (string.IsNullOrEmpty(intentText))
                    intentText = unit.PendingCharge.GetDisplayName();
            }
            else if (unit is BattleEnemy enemy && enemy.enemyMember != null && enemy.enemyMember.enemyHeader != null)
            {
                intentText = enemy.enemyMember.enemyHeader.Json.description;
            }
            if (!string.IsNullOrEmpty(intentText))
            {
                InfoBoxController.Instance?.SetHoverMessage(intentText);
                intentShownFor = unit.IsEnemy ? null : unit;
            }
        }

        view.SetHoverTint(true);
        view.SetHoverRaise(true);

        // While aiming, the hover goes to the target selector. Otherwise the unit's turn entry or
        // forecast fingers are shown with an inspect finger. Preview calls skip both.
        if (!ignoreTargetSelector && BattleController.Instance.IsTargetSelecting)
        {
            BattleController.Instance.targetSelectorUI?.OnHovered(unit);
            BattleView.Instance?.TintTurnEntriesFor(unit);
        }
        else if (!ignoreTargetSelector && !BattleController.Instance.IsTargetSelecting)
        {
            TurnEntry firstEntry = BattleView.Instance?.GetFirstTurnEntryFor(unit);
            if (firstEntry != null)
            {
                firstEntry.OnHovered();
            }
            else
            {
                // No turn entry: show where the unit's next charged action will land.
                ForecastEvent nextForecast = BattleController.Instance?.GetNextForecastForUnit(unit, 20);
                // Old fingers are cleared even when no charge forecast follows.
                BattleFingersManager.Instance.ClearAllFingers();
                if (nextForecast != null && nextForecast.Action != null && nextForecast.IsChargeCompletion)
                {
                    ShowIntentFingers(nextForecast.Action);
                }
            }
            BattleFingersManager.Instance.ShowInspectFinger(BattleStage.HudAnchor(unit, BattleAnchor.Finger));
            // Recorded so that Unhighlight removes only the inspect finger this call put up.
            inspectFingerFor = unit;
            BattleView.Instance?.TintTurnEntriesFor(unit);
        }
    }

    private static void Unhighlight(BattleUnit unit, bool ignoreTargetSelector)
    {
        IBattleUnitView view = BattleStage.ViewOrRemainsFor(unit);
        if (view == null) return;

        // A locked status display freezes the hover state in both directions.
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked) return;

        BattleView.Instance?.GetLowerEntry(unit)?.OnUnhovered();

        // Take down the inspect finger Highlight put up on this unit.
        if (!ignoreTargetSelector && inspectFingerFor == unit)
        {
            BattleFingersManager.Instance.HideInspectFinger();
            inspectFingerFor = null;
        }

        // A unit that can no longer be hovered only loses its tint and raise; the message and
        // finger cleanup below is skipped.
        if (!CanHover(unit))
        {
            view.SetHoverTint(false);
            view.SetHoverRaise(false);
            return;
        }

        view.SetHoverTint(false);

        if (!BattleController.Instance.IsTargetSelecting)
        {
            if (unit.IsEnemy || intentShownFor == unit)
            {
                InfoBoxController.Instance?.ClearHoverMessage();
                intentShownFor = null;
            }
        }

        view.SetHoverRaise(false);

        // Leaving a target while aiming clears the fingers and shows the action unaimed again.
        if (!ignoreTargetSelector && BattleController.Instance.IsTargetSelecting)
        {
            BattleFingersManager.Instance.ClearAllFingers();
            BattleController.Instance.PreviewActionUnaimed(BattleController.Instance.currentAction);
            BattleView.Instance?.ClearAllTurnEntryHoverTints();
        }
        else if (!ignoreTargetSelector && !BattleController.Instance.IsTargetSelecting)
        {
            TurnEntry firstEntry = BattleView.Instance?.GetFirstTurnEntryFor(unit);
            if (firstEntry != null)
            {
                firstEntry.OnUnhovered();
            }
            else
            {
                BattleFingersManager.Instance.ClearAllFingers();
            }
            BattleView.Instance?.UntintTurnEntriesFor(unit);
        }
    }

    public static void ShowIntentFingers(ActionInstance action)
    {
        // The amplitude and speed default to 0.05 and 10 when settings are missing. With an
        // infinite duration the wiggle runs until the fingers are cleared.
        float amp = MasterSettings.Instance?.internalSettings?.intentWiggleAmplitude ?? 0.05f;
        float speed = MasterSettings.Instance?.internalSettings?.intentWiggleSpeed ?? 10f;
        float duration = float.PositiveInfinity;

        // Only enemy casters get the enemy intent colour; otherwise null is passed.
        Color? intentColor = (action.caster != null && action.caster.IsEnemy)
            ? BattleFingersManager.EnemyIntentColor
            : (Color?)null;

        foreach (var target in action.targets)
        {
            var finger = BattleFingersManager.Instance.ShowIntent(target, action, intentColor);
            // A target may get no finger, so the wiggle starts only on the fingers that were
            // created.
            if (finger != null) finger.StartWiggle(amp, speed, duration);
        }
    }
}
