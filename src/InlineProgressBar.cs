using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Draws a thin progress bar pinned to the bottom edge of a TextMeshPro label's own rectangle.
/// Because the bar is parented to that rectangle, it stretches across the label's width and sits a small
/// inset above the label's bottom edge, with its height and inset scaled to the label's height.
///
/// The bar ignores layout, so adding it cannot re-wrap or shift the text. Before the label has a laid-out
/// height the bar falls back to its minimum size.
///
/// The bar tracks either character EXP or the JP of a job. Its colours come from the master colour
/// settings, with built-in defaults when none are available, and it can be turned off in the gameplay
/// options.
/// </summary>
public class InlineProgressBar : MonoBehaviour
{
    /// <summary>Which live progress curve this bar follows.</summary>
    public enum Track
    {
        Experience,
        JobPoints
    }

    // Sizing is proportional to the label so the bar reads at any font size, with fixed floors/ceilings so
    // it neither vanishes on small labels nor overwhelms large ones.
    private const float HeightFraction = 0.1f;
    private const float MinHeight = 3f;
    private const float MaxHeight = 6f;

    // Gap between the label's bottom edge and the bar, proportional to the label height.
    private const float BottomInsetFraction = 0.03f;
    private const float MinBottomInset = 1f;
    private const float MaxBottomInset = 4f;

    private const float SideInset = 1f;
    private const float FillSpeed = 1.5f; // fraction-of-bar per second
    private const float BackgroundAlpha = 0.35f;

    private TMP_Text label;
    private RectTransform barRoot;
    private Image fill;
    private Image trough;

    private Track track;
    /// <summary>
    /// Track the colours were last painted for; a change of track forces ApplyColours to repaint
    /// even while coloured is set.
    /// </summary>
    private Track builtTrack;
    private bool coloured;

    private PartyMember boundMember;
    private JobInstance boundJob;
    private string boundJobId;
    private bool hasSubject;
    private float displayedFraction;
    private float targetFraction;
    private bool visible;

    /// <summary>
    /// int.MinValue means "nothing cached", so the next Apply never takes the unchanged early
    /// return.
    /// </summary>
    private int cachedLevel = int.MinValue;
    private int cachedPoints = int.MinValue;

    /// <summary>
    /// Setting gate for the bars. When the option has no value the bars are on.
    /// </summary>
    public static bool BarsEnabled =>
        MasterSettings.Instance?.gameplayOptions?.showProgressBars != false;

    /// <summary>
    /// Ensures <paramref name="label"/> has a bar child and configures what it tracks. Returns the
    /// bar component for callers that then drive updates.
    /// </summary>
    public static InlineProgressBar AttachTo(TMP_Text label, Track track)
    {
        // Callers get null back for a null label and must check before binding.
        if (label == null) return null;

        // Reuses an existing bar, so repeated attaches on one label never stack a second bar.
        var bar = label.GetComponent<InlineProgressBar>();
        if (bar == null)
        {
            bar = label.gameObject.AddComponent<InlineProgressBar>();
        }

        bar.label = label;
        bar.track = track;
        bar.EnsureBuilt();
        return bar;
    }

    /// <summary>Configure this bar to track the member's character EXP and refresh it.</summary>
    public void BindExperience(PartyMember member)
    {
        track = Track.Experience;
        Apply(member, null);
    }

    /// <summary>Configure this bar to track the member's current job's JP and refresh it.</summary>
    public void BindJob(PartyMember member)
    {
        track = Track.JobPoints;
        Apply(member, member != null ? member.currentJob : null);
    }

    /// <summary>Configure this bar to track a specific job and refresh it.</summary>
    public void BindJob(PartyMember member, JobInstance job)
    {
        track = Track.JobPoints;
        Apply(member, job);
    }

    /// <summary>Nothing to show; hide the bar and forget what it was tracking.</summary>
    public void Clear()
    {
        // The cache is reset along with the subject so the next bind always redraws.
        hasSubject = false;
        boundMember = null;
        boundJob = null;
        boundJobId = null;
        cachedLevel = int.MinValue;
        cachedPoints = int.MinValue;
        SetVisible(false);
    }

    private void OnEnable()
    {
        // The palette and the enable toggle both live in settings; track reloads so edits repaint or
        // hide the bars without waiting for the next refresh pass.
        MasterSettings.SettingsReloaded += OnSettingsReloaded;
    }

    private void OnDisable()
    {
        MasterSettings.SettingsReloaded -= OnSettingsReloaded;
    }

    private void OnSettingsReloaded()
    {
        // Dropping both the colour flag and the value cache makes the Apply below repaint and
        // redraw even though nothing it tracks has changed.
        coloured = false;
        cachedLevel = int.MinValue;
        cachedPoints = int.MinValue;
        if (!BarsEnabled)
        {
            SetVisible(false);
            return;
        }

        if (hasSubject && boundMember != null)
        {
            Apply(boundMember, boundJob);
        }
    }

    private void Apply(PartyMember member, JobInstance job)
    {
        EnsureBuilt();

        // A JobPoints bar cannot draw without a job, so a missing job clears the bar just as a
        // missing member does.
        if (member == null || (track == Track.JobPoints && job == null))
        {
            Clear();
            return;
        }

        if (!BarsEnabled)
        {
            // Leave the cache invalid so enabling the setting again draws without needing the values
            // to change first.
            cachedLevel = int.MinValue;
            cachedPoints = int.MinValue;
            SetVisible(false);
            return;
        }

        int level = track == Track.JobPoints ? job.jobLevel : member.Level;
        int points = track == Track.JobPoints ? job.jobPoints : member.Exp;
        string jobId = job != null ? job.jobId : null;
        // The member is compared by reference and the job by id. On the Experience track both ids
        // are null, so only the member decides.
        bool sameSubject = hasSubject && member == boundMember && string.Equals(jobId, boundJobId, StringComparison.Ordinal);

        // Nothing changed for the same subject; leave the already-settled bar alone.
        if (sameSubject && level == cachedLevel && points == cachedPoints)
        {
            return;
        }

        ProgressMath.LevelProgress progress = track == Track.JobPoints
            ? ProgressMath.GetJobLevelProgress(member, job)
            : ProgressMath.GetCharacterLevelProgress(member);

        boundMember = member;
        boundJob = job;
        boundJobId = jobId;
        cachedLevel = level;
        cachedPoints = points;

        // A subject with nothing left to earn stays bound, but the bar is hidden.
        if (progress.needed <= 0)
        {
            // Kept bound so a settings reload re-applies it and shows it again if the subject can
            // progress further.
            hasSubject = true;
            SetVisible(false);
            return;
        }

        // Clamped so a fraction outside 0..1 cannot over- or under-fill the bar.
        targetFraction = Mathf.Clamp01(progress.fraction);

        // A new subject snaps to its current value; the same subject glides from wherever the bar
        // currently is.
        if (!sameSubject)
        {
            displayedFraction = targetFraction;
        }

        hasSubject = true;
        SetVisible(true);
        ApplyColours();
        // Draws the displayed value, not the target; Update glides the rest of the way.
        CodeUIBuilder.SetBarFill(fill, displayedFraction);
        ApplyGeometry();
    }

    private void EnsureBuilt()
    {
        // Built once; every later call is a no-op.
        if (barRoot != null) return;
        if (label == null)
        {
            label = GetComponent<TMP_Text>();
        }
        // With no label nothing is built, and fill and trough stay null, so colour and Update
        // calls skip.
        if (label == null) return;

        barRoot = CodeUIBuilder.CreateBar(label.rectTransform, "InlineProgressBar",
            new Vector2(1f, MinHeight), Color.clear, Color.clear, out fill);
        trough = barRoot.GetComponent<Image>();
        ApplyColours();
        // Anchors stretch across the label's bottom edge and the pivot sits at the bottom, so
        // anchoredPosition.y is the gap above that edge.
        barRoot.anchorMin = new Vector2(0f, 0f);
        barRoot.anchorMax = new Vector2(1f, 0f);
        barRoot.pivot = new Vector2(0.5f, 0f);
        // The trough does not take raycasts, so clicks pass through it to whatever lies beneath.
        if (trough != null) trough.raycastTarget = false;
        barRoot.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        ApplyGeometry();
        SetVisible(false);
    }

    private void ApplyColours()
    {
        if (fill == null || trough == null) return;
        // Colours follow the active palette; refresh only when the settings reload or the track changes.
        if (coloured && builtTrack == track) return;

        ColorSettings settings = MasterSettings.Instance?.colorSettings;
        Color fillColor = track == Track.JobPoints
            ? (settings != null ? settings.jpBarColor : new Color(0.45f, 0.75f, 1f, 1f))
            : (settings != null ? settings.expBarColor : new Color(1f, 0.85f, 0.3f, 1f));
        Color troughBase = track == Track.JobPoints
            ? (settings != null ? settings.jpTextColor : new Color(0.7f, 0.88f, 1f, 1f))
            : (settings != null ? settings.expTextColor : new Color(1f, 0.95f, 0.6f, 1f));

        // A palette with a transparent fill would paint an invisible bar; fall back to the track
        // defaults instead.
        if (fillColor.a <= 0f)
        {
            fillColor = track == Track.JobPoints
                ? new Color(0.45f, 0.75f, 1f, 1f)
                : new Color(1f, 0.85f, 0.3f, 1f);
        }
        // A transparent text colour makes the trough use the fill colour instead, at the reduced
        // alpha below.
        if (troughBase.a <= 0f)
        {
            troughBase = fillColor;
        }

        Color troughColor = troughBase;
        // The trough alpha is always BackgroundAlpha, whatever alpha the palette gives.
        troughColor.a = BackgroundAlpha;

        fill.color = fillColor;
        trough.color = troughColor;
        builtTrack = track;
        coloured = true;
    }

    private void ApplyGeometry()
    {
        if (barRoot == null || label == null) return;

        float labelHeight = label.rectTransform.rect.height;
        // Before the first layout the label's rect has no height yet; fall back to the minimum sizes.
        float height = labelHeight > 0f ? Mathf.Clamp(labelHeight * HeightFraction, MinHeight, MaxHeight) : MinHeight;
        float bottomInset = labelHeight > 0f ? Mathf.Clamp(labelHeight * BottomInsetFraction, MinBottomInset, MaxBottomInset) : MinBottomInset;

        // With stretched anchors, a negative x shrinks the bar by SideInset on each side. A label
        // 40 high gives a height of 4 (0.1 × 40) and an inset of 1.2 (0.03 × 40). A label 100 high
        // clamps the height from 10 to 6, and its inset of 3 stays within range.
        barRoot.sizeDelta = new Vector2(-SideInset * 2f, height);
        barRoot.anchoredPosition = new Vector2(0f, bottomInset);
    }

    private void SetVisible(bool value)
    {
        visible = value;
        // Calls SetActive only when the state actually differs.
        if (barRoot != null && barRoot.gameObject.activeSelf != value)
        {
            barRoot.gameObject.SetActive(value);
        }
    }

    private void Update()
    {
        if (!visible || fill == null) return;
        // Stops per-frame fill updates once the bar has settled.
        if (Mathf.Approximately(displayedFraction, targetFraction)) return;

        // Unscaled so the glide still lands while game time is stopped.
        displayedFraction = Mathf.MoveTowards(displayedFraction, targetFraction, Time.unscaledDeltaTime * FillSpeed);
        CodeUIBuilder.SetBarFill(fill, displayedFraction);
    }
}
