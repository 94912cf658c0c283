using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The text above each unit that a telegraphed action will hit. Damage, healing
/// and barriers read as range estimates ("-12~24") taken from the action's own
/// tooltip text. Effects that can't be read that way fall back to the action's name.
/// Driven from LateUpdate, after the stage has laid the units out for this frame.
/// </summary>
[DefaultExecutionOrder(100)]
public class BattleIntentReadouts : MonoBehaviour
{
    // Session switches, read before the profile/master defaults.
    private static bool? sessionEnabled;
    /// <summary>
    /// Effects names are off unless something turns them on, unlike the numbers, which default to
    /// on.
    /// </summary>
    private static bool? sessionEffects;

    private const float EmphasisSize = 1.6f;
    private const float RowGap = 0.3f;
    private const float LabelScale = 0.6f;
    private const float NameSize = 0.8f;
    private const float QuietNameSize = 0.65f;
    private const float LineStep = 0.75f; // line height, in font sizes
    private const float RefreshSeconds = 1f;
    private const float DimAlpha = 0.6f;
    private const float QuietNameAlpha = 0.35f;

    private const float HoverSize = 1.15f; // damage/heal while pointed at
    private const float BobHeight = 0.12f; // pointed-at lines bob
    private const float BobSpeed = 3f;

    private static readonly Color DamageColor = new Color(1f, 0.45f, 0.4f);
    private static readonly Color BarrierColor = new Color(0.55f, 0.85f, 1f);
    private static readonly Color NameColor = new Color(1f, 0.9f, 0.55f);
    private static readonly Color FallbackHealColor = new Color(0.5f, 1f, 0.5f);

    // Text is matched with its rich-text tags stripped.
    private static readonly Regex Tags = new Regex(@"<[^>]*>");
    /// <summary>
    /// Groups: 1 the label, 2 an optional hit count before "x", 3 the low figure, 4 an optional
    /// high figure, 5 whether the pick is random. "Damage: 3 x 5-8 at random" reads as 3 hits of 5
    /// to 8, random.
    /// </summary>
    private static readonly Regex EstimateText = new Regex("(Damage(?: per \\w+)?|Blast|Healing|Absorbs up to): (?:(\\d+) ?x )?(\\d+)(?:-(\\d+))?( at random)?");

    public enum ReadoutKind { Damage, Heal, Barrier, Name }

    /// <summary>
    /// One readout per target of a charged or aimed action. When Kind is Name,
    /// Text is the action's name.
    /// </summary>
    public readonly struct Readout
    {
        public readonly BattleUnit Caster;
        public readonly ActionInstance Action;
        public readonly BattleUnit Target;
        public readonly ReadoutKind Kind;
        public readonly int Lo;
        public readonly int Hi;
        public readonly int Times;
        public readonly int Spread; // distinct units the action picks from at random
        public readonly string Text;

        public Readout(BattleUnit caster, ActionInstance action, BattleUnit target,
            ReadoutKind kind, int lo, int hi, int times, int spread, string text)
        {
            Caster = caster;
            Action = action;
            Target = target;
            Kind = kind;
            Lo = lo;
            Hi = hi;
            Times = times;
            Spread = spread;
            Text = text;
        }
    }

    /// <summary>One text row above a unit: the action's consequence for them, summed over everything the action can hit.</summary>
    public sealed class Line
    {
        public BattleUnit Target;
        public ReadoutKind Kind;
        public int Lo;
        public int Hi;
        public string Text;
        public bool Hovered; // the action behind it is being pointed at
        // Filled by Place, for anything that wants to count the rows that landed.
        public bool Drawn;
        public Vector3 Position;
        public float Alpha;
        public float Size;
        public readonly List<Readout> Parts = new List<Readout>();
    }

    /// <summary>
    /// Party damage, healing and barriers are drawn larger and side by side while emphasis is on;
    /// names and enemy lines keep the stack.
    /// </summary>
    private static bool Emphasised(Line line)
    {
        return PartyEmphasis && line.Kind != ReadoutKind.Name
            && line.Target != null && !line.Target.IsEnemy;
    }

    public static bool Enabled
    {
        get
        {
            // A session choice wins over the saved profile, which wins over the master default,
            // and only then does the display fall back to on.
            return sessionEnabled
                ?? ProfileService.IntentNumbersEnabled
                ?? MasterSettings.Instance?.gameplayOptions?.showIntentNumbers
                ?? true;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        // Kept for the session as well as saved, so the next read sees it even if the profile
        // returns its own value.
        sessionEnabled = enabled;
        ProfileService.SetIntentNumbersEnabled(enabled);
    }

    public static bool EffectsEnabled
    {
        get
        {
            return sessionEffects
                ?? ProfileService.IntentEffectsEnabled
                ?? MasterSettings.Instance?.gameplayOptions?.showIntentEffects
                ?? false;
        }
    }

    public static void SetEffectsEnabled(bool enabled)
    {
        sessionEffects = enabled;
        ProfileService.SetIntentEffectsEnabled(enabled);
    }

    public static BattleIntentReadouts Instance { get; private set; }

    /// <summary>
    /// While set, the party's numbers are drawn larger and side by side.
    /// </summary>
    public static bool PartyEmphasis { get; set; }

    private bool dirty = true;
    private readonly List<Readout> readouts = new List<Readout>();
    private readonly List<Line> lines = new List<Line>();
    private readonly List<bool> hovered = new List<bool>();
    private readonly List<bool> hoveredScratch = new List<bool>();
    private readonly List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();
    private readonly Dictionary<BattleUnit, float> stackHeights = new Dictionary<BattleUnit, float>();
    private readonly Dictionary<BattleUnit, float> rowWidths = new Dictionary<BattleUnit, float>();
    private readonly List<(BattleUnit, ActionInstance, int)> charges = new List<(BattleUnit, ActionInstance, int)>();
    private readonly List<(BattleUnit, ActionInstance, int)> scratch = new List<(BattleUnit, ActionInstance, int)>();
    private bool visible;
    private bool linesHaveEffects;
    private float nextRefresh;
    private float baseFontSize;

    /// <summary>The readouts behind the current frame, empty while nothing is showing. For anything that wants to count them.</summary>
    public static IReadOnlyList<Readout> Shown =>
        Instance != null && Instance.visible ? (IReadOnlyList<Readout>)Instance.readouts : Array.Empty<Readout>();

    /// <summary>The lines behind the current frame (see Shown).</summary>
    public static IReadOnlyList<Line> Lines =>
        Instance != null && Instance.visible ? (IReadOnlyList<Line>)Instance.lines : Array.Empty<Line>();

    /// <summary>The text object a line is lettered on, or null while the current frame doesn't have it.</summary>
    public static TMP_Text LabelOf(Line line)
    {
        if (Instance == null) return null;
        // Lines and labels share indices; a line from an earlier frame is no longer in the list
        // and gets null.
        int index = Instance.lines.IndexOf(line);
        return index < 0 || index >= Instance.labels.Count ? null : Instance.labels[index];
    }

    /// <summary>True while the readouts are being estimated.</summary>
    public static bool IsEstimating { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnEnable()
    {
        BattleStage.UnitHit += OnUnitHit;
        BattleStage.UnitHealed += OnUnitHealed;
        BattleStage.ActionBegan += OnUnitEvent;
        BattleStage.TurnEnded += OnUnitEvent;
        dirty = true;
    }

    private void OnDisable()
    {
        BattleStage.UnitHit -= OnUnitHit;
        BattleStage.UnitHealed -= OnUnitHealed;
        BattleStage.ActionBegan -= OnUnitEvent;
        BattleStage.TurnEnded -= OnUnitEvent;
        // Hide only acts while visible, so disabling an already hidden component leaves nothing to
        // undo.
        Hide();
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
        // Labels come from the combat number manager rather than being children here, so they are
        // destroyed by hand.
        foreach (var label in labels)
            if (label != null)
                Destroy(label.gameObject);
        labels.Clear();
    }

    // Any of these makes the readouts stale; they are recomputed on the next LateUpdate.
    private void OnUnitHit(BattleUnit unit, int amount, BattleController.HitType type, bool crit) { dirty = true; }
    private void OnUnitHealed(BattleUnit unit, int amount, bool crit) { dirty = true; }
    private void OnUnitEvent(BattleUnit unit) { dirty = true; }

    private void LateUpdate()
    {
        if (!ShouldShow())
        {
            Hide();
            return;
        }

        bool rebuilt = false;
        // The timed refresh catches changes that raise no event, such as a tooltip figure moving
        // with a buff, at most once a second.
        if (!visible || dirty || ChargesChanged() || Time.unscaledTime >= nextRefresh)
        {
            Refresh();
            rebuilt = true;
        }

        // Whether a name line will show depends on the effects option, which only
        // BuildLines looks at, so the frame in which the player toggles it
        // must rebuild the lines even though nothing else has changed.
        if (HoverChanged() | rebuilt || linesHaveEffects != EffectsEnabled)
            BuildLines();
        visible = true;
        Place();
    }

    // Records which readouts' actions are pointed at, and whether that changed.
    private bool HoverChanged()
    {
        var manager = BattleFingersManager.Instance;
        hoveredScratch.Clear();
        foreach (Readout readout in readouts)
            hoveredScratch.Add(manager != null && manager.IsPointingFor(readout.Action));

        // The readouts list can change length on a rebuild, so a different count alone counts as a
        // change.
        bool changed = hoveredScratch.Count != hovered.Count;
        for (int i = 0; !changed && i < hovered.Count; i++)
            changed = hovered[i] != hoveredScratch[i];
        if (changed)
        {
            hovered.Clear();
            hovered.AddRange(hoveredScratch);
        }
        return changed;
    }

    private static bool ShouldShow()
    {
        var controller = BattleController.Instance;
        return Enabled && !Wait.Instant
            && controller != null && controller.battleInProgress
            && CombatNumberManager.Instance != null
            && (BattleView.Instance == null || !BattleView.Instance.IsVictoryScreenShowing);
    }

    private void Hide()
    {
        if (!visible)
            return;
        visible = false;
        readouts.Clear();
        lines.Clear();
        hovered.Clear();
        charges.Clear();
        foreach (var label in labels)
            if (label != null)
                label.gameObject.SetActive(false);
    }

    private bool ChargesChanged()
    {
        ReadCharges(scratch);
        if (scratch.Count != charges.Count)
            return true;
        for (int i = 0; i < scratch.Count; i++)
        {
            // Compared by position, so the same charges in a new roster order also count as a
            // change.
            var (caster, action, targets) = scratch[i];
            var (priorCaster, priorAction, priorTargets) = charges[i];
            if (caster != priorCaster || action != priorAction || targets != priorTargets)
                return true;
        }
        return false;
    }

    private static void ReadCharges(List<(BattleUnit, ActionInstance, int)> into)
    {
        into.Clear();
        // The action being aimed first, then every visible pending charge: owner, action, and a
        // hash of its targets, so the readouts recompute as the aim moves.
        var aimed = AimedAction();
        if (aimed != null)
            into.Add((aimed.caster, aimed, TargetsHash(aimed)));
        foreach (var caster in BattleController.Instance.Roster)
        {
            var action = caster != null ? caster.PendingCharge : null;
            if (action == null || !caster.IsAlive() || caster.IsRemovedFromBattle || Sunglasses.HidesIntentOf(caster))
                continue;
            into.Add((caster, action, TargetsHash(action)));
        }
    }

    // Whether each target is alive is part of the hash, so a target dying counts as a change.
    private static int TargetsHash(ActionInstance action)
    {
        int hash = 17;
        if (action.targets != null)
            foreach (var unit in action.targets)
                hash = hash * 31 + (unit != null ? unit.UnitID + (unit.IsAlive() ? 1 : 0) * 7919 : 0);
        return hash;
    }

    /// <summary>The action being aimed at a target right now (not yet a charge), or null.</summary>
    private static ActionInstance AimedAction()
    {
        var battle = BattleController.Instance;
        var selector = battle != null ? battle.targetSelectorUI : null;
        if (battle == null || !battle.IsTargetSelecting || selector == null || !selector.IsSelecting
            || selector.CurrentHoveredUnit == null)
            return null;

        var action = battle.currentAction;
        // Only an action with at least one target is aimed; an empty target list produces no
        // readouts at all.
        return action?.caster != null && action.targets != null && action.targets.Count > 0 ? action : null;
    }

    private void Refresh()
    {
        dirty = false;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        ReadCharges(charges);

        readouts.Clear();
        // Set for the duration of estimation so tooltip text builders can tell they are being read
        // for a preview; finally clears it even if a tooltip throws.
        IsEstimating = true;
        try
        {
            foreach (var (caster, action, _) in charges)
                AddReadouts(caster, action);
        }
        finally
        {
            IsEstimating = false;
        }
    }

    /// <summary>
    /// Hover flags can lag behind the readouts by a frame; an index past their end reads as not
    /// pointed at.
    /// </summary>
    private bool IsHovered(int readout) { return readout < hovered.Count && hovered[readout]; }

    /// <summary>
    /// Groups the readouts into lines per target and letters the labels for them,
    /// hiding the labels left over.
    /// </summary>
    private void BuildLines()
    {
        lines.Clear();
        linesHaveEffects = EffectsEnabled;

        var targets = new List<BattleUnit>();
        foreach (var readout in readouts)
            if ((linesHaveEffects || readout.Kind != ReadoutKind.Name) && !targets.Contains(readout.Target))
                targets.Add(readout.Target);

        foreach (var target in targets)
        {
            // The summable kinds head their band: damage, healing, then barriers;
            // the effect names come beneath.
            foreach (var kind in new[] { ReadoutKind.Damage, ReadoutKind.Heal, ReadoutKind.Barrier })
            {
                AddSum(target, kind, ofHovered: false);
                AddRandom(target, kind, ofHovered: false);
                // Then what the pointed-at action will do.
                AddSum(target, kind, ofHovered: true);
                AddRandom(target, kind, ofHovered: true);
            }
            for (int i = 0; i < readouts.Count; i++)
            {
                var readout = readouts[i];
                if (linesHaveEffects && readout.Target == target && readout.Kind == ReadoutKind.Name)
                {
                    var line = new Line { Target = target, Kind = ReadoutKind.Name, Text = readout.Text, Hovered = IsHovered(i) };
                    line.Parts.Add(readout);
                    lines.Add(line);
                }
            }
        }

        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var label = LabelAt(i);
            if (label == null)
                continue;

            if (label.text != line.Text)
                label.text = line.Text;
            label.color = ColorFor(line.Kind);
            line.Size = line.Kind == ReadoutKind.Name
                ? (line.Hovered ? 0.92f : QuietNameSize)
                : (line.Hovered ? HoverSize : 1f);
            if (Emphasised(line))
                line.Size *= EmphasisSize;
            label.fontSize = baseFontSize * line.Size;
        }

        for (int i = lines.Count; i < labels.Count; i++)
            if (labels[i] != null)
                labels[i].gameObject.SetActive(false);
    }

    // A summed line's range is the total over every hit of every action that
    // doesn't pick its target at random.
    private void AddSum(BattleUnit unit, ReadoutKind kind, bool ofHovered)
    {
        Line line = null;
        for (int i = 0; i < readouts.Count; i++)
        {
            var r = readouts[i];
            // Readouts spread over more than one unit are random picks and are left to AddRandom.
            if (r.Target != unit || r.Kind != kind || r.Spread > 1 || IsHovered(i) != ofHovered)
                continue;
            if (line == null)
                line = new Line { Target = unit, Kind = kind, Hovered = ofHovered };
            // Each readout's range is per hit, so 2 hits of 5~8 add 10~16 to the line.
            line.Lo += r.Lo * r.Times;
            line.Hi += r.Hi * r.Times;
            line.Parts.Add(r);
        }

        if (line == null)
            return;
        line.Text = (kind == ReadoutKind.Damage ? "-" : "+") + RangeText(line.Lo, line.Hi);
        lines.Add(line);
    }

    // A random pick's row: it may not land on this unit at all, so it stays a
    // line of its own rather than summing into the others.
    private void AddRandom(BattleUnit unit, ReadoutKind kind, bool ofHovered)
    {
        for (int i = 0; i < readouts.Count; i++)
        {
            var r = readouts[i];
            if (r.Target != unit || r.Kind != kind || r.Spread <= 1 || IsHovered(i) != ofHovered)
                continue;
            // Lo is 0 because a random pick may miss this unit; Hi is the most it can take if
            // every hit lands here.
            var line = new Line { Target = unit, Kind = kind, Hovered = ofHovered, Lo = 0, Hi = r.Hi * r.Times, Text = r.Text };
            line.Parts.Add(r);
            lines.Add(line);
        }
    }

    private void AddReadouts(BattleUnit caster, ActionInstance action)
    {
        var order = new List<BattleUnit>();
        var hits = new Dictionary<BattleUnit, int>();
        if (action.targets != null)
            foreach (var target in action.targets)
                if (Shows(action, target))
                {
                    // A unit listed more than once is hit once per listing; the count becomes the
                    // readout's times.
                    if (hits.TryGetValue(target, out int count))
                        hits[target] = count + 1;
                    else
                    {
                        hits[target] = 1;
                        order.Add(target);
                    }
                }

        if (order.Count == 0)
        {
            // No targets: the name alone still announces the action, over its caster.
            readouts.Add(new Readout(caster, action, caster, ReadoutKind.Name, 0, 0, 1, 1, action.GetDisplayName()));
            return;
        }

        // Whether the whole action is random is decided from the first target's text alone.
        var first = EstimateOf(caster, action, order[0]);
        if (first.Random)
        {
            // A random pick can land on any selectable unit on the first target's side,
            // so each of them gets its own estimate.
            var candidates = BattleTargeting.AllAliveSelectable(BattleController.Instance.Roster).FindAll(u => u.IsEnemy == order[0].IsEnemy);
            if (candidates.Count > 0)
            {
                foreach (var unit in candidates)
                {
                    var estimate = unit == order[0] ? first : EstimateOf(caster, action, unit);
                    // Each candidate gets a spread of the candidate count, which marks its text
                    // with "?" and keeps it out of the sums.
                    readouts.Add(ReadoutFor(caster, action, unit, estimate, 1, candidates.Count));
                }
                return;
            }
        }

        for (int i = 0; i < order.Count; i++)
        {
            var target = order[i];
            var estimate = i == 0 ? first : EstimateOf(caster, action, target);
            readouts.Add(ReadoutFor(caster, action, target, estimate, hits[target], 1));
        }
    }

    private static bool Shows(ActionInstance action, BattleUnit target)
    {
        if (target == null || target.IsRemovedFromBattle)
            return false;
        if (target.IsAlive())
            return true;

        // Dead units only count for actions explicitly written to hit them.
        switch (action.Targeting)
        {
            case TargetingRule.AllyIncludingDead:
            case TargetingRule.AlliesIncludingDead:
            case TargetingRule.OptionalIncludingDead:
            case TargetingRule.OtherIncludingDeadAllies:
                return true;
            default:
                return false;
        }
    }

    private static Estimate EstimateOf(BattleUnit caster, ActionInstance action, BattleUnit target)
    {
        // Delayed or cancelled casts show only the action's name, whatever their text says.
        if (action.DelayedEffect || action.CancelledCastLine(target) != null)
            return new Estimate(ReadoutKind.Name, 0, 0, 1, false);

        // The target's tooltip first, then the plain description.
        if (TryRead(action.GetTargetTooltip(target), caster, target, out var estimate)
            || TryRead(action.GetDescription(new[] { target }), caster, target, out estimate))
            return estimate;
        return new Estimate(ReadoutKind.Name, 0, 0, 1, false);
    }

    private static Readout ReadoutFor(BattleUnit caster, ActionInstance action, BattleUnit target,
        Estimate estimate, int times, int spread)
    {
        // A parsed hit count of zero, as in "0 x 5", turns the readout into a name.
        var kind = estimate.Hits > 0 ? estimate.Kind : ReadoutKind.Name;
        // Listed hits times hits per listing: listed twice at 3 x each reads " x6".
        int hits = times * estimate.Hits;

        string text;
        switch (kind)
        {
            case ReadoutKind.Damage:
                text = "-" + RangeText(estimate.Lo, estimate.Hi);
                break;
            case ReadoutKind.Heal:
            case ReadoutKind.Barrier:
                text = "+" + RangeText(estimate.Lo, estimate.Hi);
                break;
            default:
                text = action.GetDisplayName();
                break;
        }

        if (hits > 1)
            text += " x" + hits;
        if (kind != ReadoutKind.Name && spread > 1)
            text += "?";

        // Times is at least 1 so the sums in AddSum never drop a readout to zero.
        return new Readout(caster, action, target, kind, estimate.Lo, estimate.Hi, Mathf.Max(1, hits), spread, text);
    }

    private static string RangeText(int lo, int hi)
    {
        return lo == hi ? lo.ToString() : $"{lo}~{hi}";
    }

    /// <summary>
    /// Reads damage, healing or barrier figures out of an action's text
    /// (the target's tooltip, or the plain description). When both damage and
    /// healing are present, an ally of the caster reads the healing and anyone
    /// else the damage.
    /// </summary>
    private static bool TryRead(string text, BattleUnit caster, BattleUnit target, out Estimate estimate)
    {
        estimate = default;
        if (string.IsNullOrEmpty(text))
            return false;

        Match numberA = null, numberH = null, numberB = null;
        foreach (Match m in EstimateText.Matches(Tags.Replace(text, "")))
        {
            string label = m.Groups[1].Value;
            if (label == "Healing") numberH = m;
            else if (label == "Absorbs up to") numberB = m;
            else numberA = m;
        }
        if (numberA != null && numberH != null)
        {
            // Caster and target on the same side read as allies, including the caster itself.
            bool ally = caster.IsEnemy == target.IsEnemy;
            estimate = ToEstimate(ally ? numberH : numberA, ally ? ReadoutKind.Heal : ReadoutKind.Damage);
            return true;
        }

        // Damage wins over healing, which wins over barriers; with several of one label, the last
        // match in the text is used.
        var number = numberA ?? numberH ?? numberB;
        if (number == null)
            return false;
        var kind = numberA != null ? ReadoutKind.Damage : numberH != null ? ReadoutKind.Heal : ReadoutKind.Barrier;

        estimate = ToEstimate(number, kind);
        return true;
    }

    private static Estimate ToEstimate(Match number, ReadoutKind kind)
    {
        // Group 3 always matches a digit run, but a run too long for an int makes int.Parse throw.
        int hits = number.Groups[2].Success ? int.Parse(number.Groups[2].Value) : 1;
        int lo = int.Parse(number.Groups[3].Value);
        int hi = number.Groups[4].Success ? int.Parse(number.Groups[4].Value) : lo;
        return new Estimate(kind, lo, hi, hits, number.Groups[5].Success);
    }

    private static Color ColorFor(ReadoutKind kind)
    {
        switch (kind)
        {
            case ReadoutKind.Damage: return DamageColor;
            case ReadoutKind.Heal: return MasterSettings.Instance?.colorSettings?.combatNumberHealColor ?? FallbackHealColor;
            case ReadoutKind.Barrier: return BarrierColor;
            default: return NameColor;
        }
    }

    private readonly struct Estimate
    {
        public readonly ReadoutKind Kind;
        public readonly int Lo;
        public readonly int Hi;
        public readonly int Hits;
        public readonly bool Random;

        public Estimate(ReadoutKind kind, int lo, int hi, int hits, bool random)
        {
            Kind = kind;
            Lo = lo;
            Hi = hi;
            Hits = hits;
            Random = random;
        }
    }

    private TextMeshProUGUI LabelAt(int index)
    {
        while (labels.Count <= index)
        {
            var label = CombatNumberManager.Instance.CreateLabel($"Intent{labels.Count}", LabelScale);
            // The first label's size becomes the base every later size multiplies.
            if (baseFontSize <= 0f)
                baseFontSize = label.fontSize;
            labels.Add(label);
        }
        return labels[index];
    }

    // The font's descent line at the label's size.
    private static float Descender(TMP_Text label)
    {
        var font = label.font;
        if (font == null || font.faceInfo.pointSize <= 0)
            return 0f;
        var face = font.faceInfo;
        // Descent is negative below the baseline, which lowers emphasised rows to sit on the
        // anchor.
        return face.descentLine * label.fontSize / face.pointSize * face.scale;
    }

    private void Place()
    {
        stackHeights.Clear();
        rowWidths.Clear();
        float zOffset = CombatNumberManager.Instance.ZOffset;
        // Runs 0 to 1 rather than -1 to 1, so hovered lines only ever rise.
        float bob = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * BobSpeed);
        for (int i = 0; i < lines.Count && i < labels.Count; i++)
        {
            var line = lines[i];
            var label = labels[i];
            line.Drawn = false;
            if (label == null)
                continue;
            var anchor = BattleStage.HudAnchor(line.Target, BattleAnchor.Overhead);
            if (anchor == null)
            {
                label.gameObject.SetActive(false);
                continue;
            }

            var rect = label.rectTransform;
            var scale = rect.lossyScale;
            // Label sizes differ, so each line's step uses its own font size.
            float height = label.fontSize * LineStep * scale.y;
            float hover = line.Hovered ? bob * BobHeight * height : 0f;

            Vector3 position;
            if (Emphasised(line))
            {
                // A side-by-side row, running leftward from the anchor.
                rowWidths.TryGetValue(line.Target, out float width);
                float lineWidth = label.preferredWidth * scale.x;
                // Each later line in the row starts one label width plus a gap further left.
                rowWidths[line.Target] = width + lineWidth + label.fontSize * RowGap * scale.x;
                position = anchor.position
                    + Vector3.left * (width + lineWidth / 2f)
                    + Vector3.up * (hover + Descender(label) * scale.y);
            }
            else
            {
                // Stacked lines rise in list order, so the first line built for a unit sits
                // lowest.
                stackHeights.TryGetValue(line.Target, out float height_so_far);
                stackHeights[line.Target] = height_so_far + height;
                position = anchor.position + Vector3.up * (height_so_far + hover);
            }
            position.z += zOffset;

            rect.position = position;
            // Hovered and emphasised lines are opaque; names sit fainter than dimmed numbers.
            label.alpha = line.Hovered || Emphasised(line) ? 1f : line.Kind == ReadoutKind.Name ? QuietNameAlpha : DimAlpha;
            if (!label.gameObject.activeSelf)
                label.gameObject.SetActive(true);
            line.Drawn = true;
            line.Position = position;
            line.Alpha = label.alpha;
        }
    }
}
