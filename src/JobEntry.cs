/*
 * Drives one row of the jobs list. Initialize fills in the name and level, makes room beside the
 * level, sets the colours and binds a job-point progress bar. The background comes from two flags:
 * the equipped base colour and the open flag, and open wins. Hover only lights the name text.
 * Hover and unhover go to the Jobs panel of the enclosing field menu for the member selected
 * there, and a left click hands the job to that menu. BuildJobInfo is a static helper that turns a
 * job's header into description text.
 */
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(HoverSelectable))]
public class JobEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    [SerializeField] private TextMeshProUGUI jobNameText;
    [SerializeField] private TextMeshProUGUI levelText;
    [SerializeField] private Image backgroundImage;
    /// <summary>
    /// Base tint while the job is equipped; an unequipped row has a clear base.
    /// </summary>
    [SerializeField] private Color equippedColor = new(0.6f, 0.8f, 1f, 0.4f);
    private readonly Color openColor = new(1f, 1f, 1f, 0.12f);
    private Color baseColor = Color.clear;

    private JobInstance job;
    private bool hovered;
    private bool open;
    /// <summary>
    /// Set once the shift is made, so a reused row that gets Initialize again doesn't move its
    /// texts a further 76 units left each time.
    /// </summary>
    private bool gutterReserved;

    public JobInstance Job => job;

    public void SetEquipped(bool equipped)
    {
        baseColor = equipped ? equippedColor : Color.clear;
        ApplyColor();
    }

    public void SetOpen(bool value)
    {
        open = value;
        ApplyColor();
    }

    private void ApplyColor()
    {
        // Open takes precedence: an open, equipped row shows openColor, and clearing open falls
        // back to the stored base colour.
        if (backgroundImage != null)
            backgroundImage.color = open ? openColor : baseColor;
        NesWindow.Light(jobNameText, hovered);
    }

    private void ReserveFingerGutter()
    {
        if (gutterReserved || levelText == null) return;
        gutterReserved = true;
        levelText.rectTransform.anchoredPosition -= new Vector2(76f, 0f);
        if (jobNameText != null)
            jobNameText.rectTransform.offsetMax -= new Vector2(76f, 0f);
    }

    /// <summary>
    /// Original text colours, captured on the first ApplyMastered call; later calls start from
    /// these, so the dimming is never compounded.
    /// </summary>
    private Color? nameColor;
    private Color? levelColor;

    private static readonly Color MasteredTextColor = new(1f, 1f, 1f, 0.4f);
    private static readonly Color MasteredLevelColor = new(1f, 0.82f, 0.25f, 1f);

    private void ApplyMastered()
    {
        nameColor ??= jobNameText != null ? jobNameText.color : Color.white;
        levelColor ??= levelText != null ? levelText.color : Color.white;
        var mastered = JobMastery.IsClosed(job);
        if (jobNameText != null)
            jobNameText.color = mastered ? nameColor.Value * MasteredTextColor : nameColor.Value;
        if (levelText != null)
            levelText.color = mastered ? MasteredLevelColor : levelColor.Value;
    }

    public void Initialize(JobInstance job, bool equipped, PartyMember owner = null)
    {
        this.job = job;
        var header = job?.GetHeader();

        if (jobNameText != null)
            jobNameText.text = header?.displayName ?? job?.jobId ?? "";
        if (levelText != null)
            levelText.text = job?.jobLevel.ToString() ?? "";

        // Hover and open are reset because the row may be reused, and the equipped flag is written
        // straight into the base colour before a single ApplyColor.
        hovered = false;
        open = false;
        baseColor = equipped ? equippedColor : Color.clear;
        ReserveFingerGutter();
        ApplyColor();
        ApplyMastered();

        var bar = InlineProgressBar.AttachTo(levelText, InlineProgressBar.Track.JobPoints);
        bar?.BindJob(owner, job);
    }

    public void OnHovered()
    {
        hovered = true;
        ApplyColor();

        var fieldMenu = FieldMenu.For(this);
        var ownerMember = fieldMenu?.selectedEntry?.partyMember;
        // Hover is only reported with a job and a selected member; unhover skips the job check, so
        // the panel is told even for an empty row.
        if (fieldMenu != null && ownerMember != null && job != null)
        {
            var panel = fieldMenu.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs);
            panel?.HandleEntryHovered(this, ownerMember);
        }
    }

    public void OnUnhovered()
    {
        hovered = false;
        ApplyColor();

        var fieldMenu = FieldMenu.For(this);
        var ownerMember = fieldMenu?.selectedEntry?.partyMember;
        if (fieldMenu != null && ownerMember != null)
        {
            var panel = fieldMenu.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs);
            panel?.HandleEntryUnhovered(this, ownerMember);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        if (job == null)
            return;

        var fieldMenu = FieldMenu.For(this);
        fieldMenu?.OnJobSelected(job);
    }

    public static string BuildJobInfo(JobInstance job)
    {
        var header = job?.GetHeader();
        if (header == null)
            return "";

        // Example: description "Fights up close" with allowedSubTypes [sword] and allowedTags
        // [heavy] gives the description line, a blank line, then "Allowed Equipment: Sword,
        // Heavy".
        var sb = new System.Text.StringBuilder();

        if (!string.IsNullOrEmpty(header.description))
            sb.AppendLine(header.description);

        var allowedDescription = BuildAllowedList(header);
        if (!string.IsNullOrEmpty(allowedDescription))
        {
            if (sb.Length > 0)
                sb.AppendLine();
            sb.Append("Allowed Equipment: ");
            sb.Append(allowedDescription);
        }

        return sb.ToString();
    }

    private static string BuildAllowedList(JobJson header)
    {
        var entries = new List<string>();

        if (header.allowedSubTypes != null)
            entries.AddRange(header.allowedSubTypes.Select(Capitalize));

        if (header.allowedTags != null)
            entries.AddRange(header.allowedTags.Select(Capitalize));

        return string.Join(", ", entries);
    }

    private static string Capitalize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        // Only the first character is upper-cased and the rest keeps its case, so "shortSword"
        // becomes "ShortSword".
        return char.ToUpper(text[0]) + text.Substring(1);
    }
}
