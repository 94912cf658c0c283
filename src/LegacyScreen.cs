using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A proper screen (pass 196), under the meta overlay family: every job, its
/// deeds and its JP; the locked sigils, in the order the ledger opens them;
/// what lies ahead; and a long look back.
/// </summary>
public class LegacyScreen : MetaOverlay
{
    private static readonly Vector2 RowSize = new Vector2(400f, 46f);
    private const float RowStride = 52f;

    private TextMeshProUGUI header, status, body, sigils, masteryLine;
    private Image masteryFill;
    private RectTransform masteryBar;

    // The lists keep one size (pass 290): everything fits by the bottom edge
    // rather than each list shrinking for what it happens to hold.
    private const float ListTop = -272f, ProgressListTop = -142f, ListBottom = -742f;
    private const float ListFontSize = 22f, MinListFontSize = 15f;

    // Nav IDs for the synthetic rows on the right list (so they're selectable
    // and routed through the same path as jobs).
    private const string ProgressRow = "__progress";
    private const string RecordsRow = "__records";

    private static LegacyScreen instance;
    public static bool IsOpen => instance != null || MetaScreens.IsOpen("unlocks");

    public static void Open(int sortingOrder, Action onClosed)
    {
        // Only one instance is kept. A second Open while one is up is ignored, and so is its
        // onClosed.
        if (instance != null) return;
        // When MetaScreens handles "unlocks" itself, no GameObject is made here and this component
        // never exists.
        if (MetaScreens.TryOpen("unlocks", sortingOrder, null, onClosed)) return;
        GameObject go = new GameObject("LegacyScreen");
        // The screen survives scene loads. It is cleared only in OnDestroy, which lets Open build
        // it again.
        UnityEngine.Object.DontDestroyOnLoad(go);
        instance = go.AddComponent<LegacyScreen>();
        instance.Begin(sortingOrder, onClosed);
    }
    private void Begin(int sortingOrder, Action onClosed)
    {
        BuildFrame(sortingOrder, "LegacyCanvas", onClosed);
        StartCoroutine(StandUpDatabaseThen(Build));
    }

    private void Build()
    {
        // Build runs after the database coroutine finishes, and the screen may have begun closing
        // in the meantime.
        if (closing) return;

        Text(content, "Title", "UNLOCKS", 64f, Gold, TextAlignmentOptions.Top,
            new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(1400f, 80f));
        BuildDetailPanel();

        // One full-size list, jobs in the order the SP tree is laid out
        // (pass 196: the treasury before the boss, the endless final act
        // left to the end).
        CodeUIButton firstRow = null;
        float y = -180f;
        foreach (JobJson job in MetaProgression.JobsInTreeOrder())
        {
            string id = job.id;
            // The id is copied to a local so each row's hover handler keeps its own job.
            CodeUIButton row = AddRow("Job_" + id, JobRowLabel(id), y, () => ShowJob(id));
            if (firstRow == null) firstRow = row;
            y -= RowStride;
        }
        y -= 10f;
        AddRow("Progress", ProgressRowLabel(), y, ShowProgress);
        y -= RowStride;
        AddRow("Records", "Records", y, ShowRecords);

        BackButton();

        RegisterNavigation(firstRow);
        // With no jobs, nothing is focusable by default, so the records view fills the panel
        // instead of leaving it blank.
        if (firstRow == null) ShowRecords();
    }

    private CodeUIButton AddRow(string name, string label, float y, Action onHover)
    {
        // The rows hand controller focus on to the detail panel (pass 202),
        // so their click does nothing of its own.
        CodeUIButton row = Button(name, label, new Vector2(0.5f, 1f),
            new Vector2(-520f, y), RowSize, 24f, delegate { });
        // Selecting a row is done on hover (focus), not on click.
        row.Hovered = onHover;
        // Rich text: the "NEW" tags on unread unlocks (pass 211).
        if (row.Label != null) row.Label.richText = true;
        return row;
    }

    // ------------------------------------------------------------- rows

    private static string NewTag => $" <size=70%><color=#{Hex(Gold)}>NEW</color></size>";

    private static string JobRowLabel(string jobId)
    {
        string row = MetaProgression.JobName(jobId);
        if (!MetaProgression.IsJobUnlocked(jobId))
        {
            var progress = MetaProgression.DeedProgress(jobId);
            string extra = progress == null ? "locked" : $"{progress.Value.have:N0}/{progress.Value.need:N0}";
            return $"<color=#{Hex(FaintText)}>{row}  <size=80%>{extra}</size></color>";
        }
        // Mastery as English, pass 197: a rank the game owns, not 487 JP.
        string text = $"{row}  <size=80%><color=#{Hex(DimText)}>Renown {MetaProgression.MasteryRank(jobId)}</color></size>";
        // An unread job, or one inside it, earns a tag (pass 211).
        bool unseen = ProfileService.IsUnlockUnseen("job:" + jobId)
            || MetaProgression.LockedSigilsOf(jobId).Any(s => ProfileService.IsUnlockUnseen("sigil:" + s));
        return unseen ? text + NewTag : text;
    }

    private static string ProgressRowLabel()
    {
        // Milestones unread (pass 211).
        bool unseen = MetaProgression.Milestones.Any(m => ProfileService.IsUnlockUnseen(m.id));
        return unseen ? "Acts & Features" + NewTag : "Acts & Features";
    }

    // ------------------------------------------------------------- detail

    private void BuildDetailPanel()
    {
        RectTransform panel = Panel("DetailPanel", PanelColor, new Vector2(0.5f, 1f),
            new Vector2(230f, -180f), new Vector2(1060f, 760f), null);

        header = Text(panel, "Header", "", 44f, Gold, TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(40f, -26f), new Vector2(980f, 56f));
        status = Text(panel, "Status", "", 26f, BodyText, TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(40f, -88f), new Vector2(980f, 34f));
        body = Text(panel, "Body", "", 22f, DimText, TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(40f, -128f), new Vector2(980f, 64f), true);

        // The mastery strip (pass 197): renown in English with a bar under
        // it — JP is a resource you read off here, not the unit you count in.
        masteryLine = Text(panel, "Mastery", "", 24f, BodyText, TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(40f, -200f), new Vector2(980f, 32f));
        masteryFill = Bar(panel, "MasteryBar", new Vector2(0f, 1f), new Vector2(40f, -238f), new Vector2(980f, 14f), 0f);
        // The bar's parent is the whole strip, so hiding it hides both the track and the fill.
        masteryBar = masteryFill.transform.parent as RectTransform;

        sigils = Text(panel, "Sigils", "", ListFontSize, DimText, TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(40f, ListTop), new Vector2(980f, 470f), true);
    }

    /// <summary>The list's top edge and height: the lists scale to the
    /// strips above them without moving their bottom edge (pass 296).</summary>
    private void PlaceList(float top)
    {
        RectTransform r = sigils.rectTransform;
        r.anchoredPosition = new Vector2(r.anchoredPosition.x, top);
        // The height is measured from the top edge to a fixed bottom, so every list ends at -742.
        // From ListTop that is -272 - (-742) = 470 tall; from ProgressListTop it is 600.
        r.sizeDelta = new Vector2(r.sizeDelta.x, top - ListBottom);
    }

    private void SetMastery(bool visible, string line = "", float fill = 0f)
    {
        masteryLine.text = line;
        masteryLine.gameObject.SetActive(visible);
        // The fill is still set while the strip is hidden, so a hidden bar never keeps a stale
        // value.
        if (masteryBar != null) masteryBar.gameObject.SetActive(visible);
        CodeUIBuilder.SetBarFill(masteryFill, fill);
    }

    private void ShowJob(string jobId)
    {
        // This method can be reached only after the detail panel exists. Hover can fire before
        // Build has run, and the null header guards against that.
        if (header == null) return;
        JobJson job = GameDatabase.Instance?.Get<JobJson>(jobId);
        bool unlocked = MetaProgression.IsJobUnlocked(jobId);

        header.text = MetaProgression.JobName(jobId).ToUpperInvariant();

        var entry = MetaProgression.EntryFor(jobId);
        if (MetaProgression.IsStartingJob(jobId)) status.text = $"<color=#{Hex(Green)}>Starting job</color>";
        else if (unlocked) status.text = $"<color=#{Hex(Green)}>Unlocked</color>" +
                (entry != null && entry.requires != null && entry.requires.Count > 0 ? $"  <color=#{Hex(DimText)}>({MetaProgression.Describe(entry.requires)})</color>" : "")
                + (ProfileService.IsUnlockUnseen("job:" + jobId) ? NewTag : string.Empty);
        else status.text = $"<color=#{Hex(Gold)}>To unlock:</color> {MetaProgression.Describe(entry?.requires, withProgress: true)}";

        body.text = job?.description ?? string.Empty;

        // Locked: progress toward the deed that opens it. Unlocked: mastery
        // renown, rank + bar to the next.
        var deed = unlocked ? null : MetaProgression.DeedProgress(jobId);
        // The deed bar is used only while the job is locked and has deed progress. A locked job
        // with no deed falls through to the renown bar.
        if (deed != null)
        {
            int cur = deed.Value.have, need = deed.Value.need;
            SetMastery(true,
                $"{MetaProgression.DeedName(deed.Value.deed)}   <color=#{Hex(DimText)}>{cur:N0} / {need:N0}</color>",
                (float)cur / need);
        }
        else
        {
            int jp = MetaProgression.MasteryJp(jobId);
            int rank = MetaProgression.RankFor(jp);
            SetMastery(true,
                $"Renown {rank} / {MetaProgression.MaxRank}   <color=#{Hex(DimText)}>{jp} JP   -   {NextRankText(jp)}</color>",
                RankProgress(jp));
        }

        // The starting sigils lead; the locked ones follow, numbered in
        // the order they open.
        var locked = MetaProgression.LockedSigilsOf(jobId);
        var open = new List<string>();
        // Locked ids are compared in lower case, so a skill listed with different casing is still
        // filtered out of the starting list.
        if (job != null) open.AddRange((job.actives ?? new List<string>()).Concat(job.passives ?? new List<string>())
            .Where(s => !locked.Contains(s.ToLowerInvariant())));

        var sb = new StringBuilder();
        sb.Append($"<color=#{Hex(BodyText)}>Open from the start:</color>  ");
        sb.Append(string.Join(", ", open.Select(MetaProgression.SigilName)));
        if (locked.Count > 0)
        {
            sb.Append($"\n\n<color=#{Hex(BodyText)}>Unlocked by Renown:</color>");
            for (int i = 0; i < locked.Count; i++)
            {
                string id = locked[i];
                bool have = MetaProgression.IsSigilUnlocked(id);
                string name = MetaProgression.SigilName(id);
                string kind = MetaProgression.SigilKind(id);
                string entryText = have
                    ? $"<color=#{Hex(Green)}>{i + 1}.  {name}</color>  <color=#{Hex(DimText)}>{kind}</color>"
                    : $"<color=#{Hex(FaintText)}>{i + 1}.  {name}  {kind}</color>";
                if (have && ProfileService.IsUnlockUnseen("sigil:" + id)) entryText += NewTag;
                sb.Append('\n').Append(entryText);
            }
        }

        // Which jobs a mastery renown here opens (pass 226 continuation).
        var opens = JobsOpenedBy(jobId);
        if (opens.Count > 0)
            sb.Append($"\n\n<color=#{Hex(BodyText)}>Leads to:</color>  " + string.Join(", ", opens));

        // ShowJob, ShowProgress and ShowRecords share one text area, so each must set the list's
        // top edge before filling it. Otherwise it keeps the last view's size.
        PlaceList(ListTop);
        sigils.text = sb.ToString();
        FitList();
    }

    /// <summary>Jobs whose unlock requires this job at some renown rank, in
    /// tree order, as "NAME (Renown N)".</summary>
    private static List<string> JobsOpenedBy(string jobId)
    {
        var result = new List<string>();
        foreach (JobJson j in MetaProgression.JobsInTreeOrder())
        {
            MetaProgression.JobEntry entry = MetaProgression.EntryFor(j.id);
            if (entry == null || entry.requires == null) continue;
            // Only the first requirement naming this job counts, matched without regard to case. A
            // rank below 1 is shown as Renown 1.
            MetaProgression.Requirement r = entry.requires.FirstOrDefault(
                req => string.Equals(req.job, jobId, StringComparison.OrdinalIgnoreCase));
            if (r != null)
                result.Add($"{MetaProgression.JobName(j.id)} (Renown {Mathf.Max(1, r.rank)})");
        }
        return result;
    }

    // ------------------------------------------------------------- progress

    private void ShowProgress()
    {
        if (header == null) return;
        header.text = "ACTS & FEATURES";
        int acts = MetaProgression.ActsUnlocked;
        // int.MaxValue from ActsUnlocked is the only value read as "every act is open"; any other
        // value is shown as a top act number.
        status.text = acts == int.MaxValue
            ? $"<color=#{Hex(Green)}>Every act is open</color>"
            : $"Runs go up to <color=#{Hex(Gold)}>Act {acts}</color>";
        body.text = string.Empty;
        SetMastery(false);

        var sb = new StringBuilder();
        foreach (var m in MetaProgression.Milestones)
        {
            // With meta progression inactive, every milestone counts as earned and shows no
            // requirement text.
            bool earned = ProfileService.HasMetaUnlock(m.id) || !MetaProgression.Active;
            string name = MetaProgression.MilestoneName(m);
            string entryText = earned ? $"<color=#{Hex(Green)}>{name}</color>" : $"<color=#{Hex(FaintText)}>{name}</color>";
            if (earned && ProfileService.IsUnlockUnseen(m.id)) entryText += NewTag;
            string detail = earned ? string.Empty : $"  <color=#{Hex(Gold)}>{MetaProgression.Describe(m.requires, withProgress: true)}</color>";
            sb.Append(entryText).Append(detail).Append('\n');
        }
        int asc = ProfileService.AscensionUnlocked;
        sb.Append(asc > 0
            ? $"<color=#{Hex(Green)}>Ascension</color>  up to {Ascension.Label(asc)}"
            : $"<color=#{Hex(FaintText)}>Ascension</color>  <color=#{Hex(Gold)}>Win a run</color>");
        // The progress list starts higher because the mastery strip is hidden here and its space
        // is free.
        PlaceList(ProgressListTop);
        sigils.text = sb.ToString();
        FitList();
    }

    /// <summary>Shrink the right-hand list until it fits its panel.</summary>
    private void FitList()
    {
        Vector2 size = sigils.rectTransform.rect.size;
        sigils.fontSize = ListFontSize;
        // The font drops one point at a time while the preferred height at the panel's width
        // overflows the panel, and it stops at 15. Text still too tall at 15 overflows instead of
        // shrinking further. Each call first resets to 22, so a short list never keeps a font
        // shrunk for a longer one.
        while (sigils.fontSize > MinListFontSize && sigils.GetPreferredValues(sigils.text, size.x, 0f).y > size.y)
            sigils.fontSize -= 1f;
    }

    // ------------------------------------------------------------- records

    internal static string StatLine(string label, object value) =>
        $"<color=#{Hex(DimText)}>{label}</color>  <color=#{Hex(BodyText)}>{value}</color>";

    private void ShowRecords()
    {
        if (header == null) return;
        ProfileData p = ProfileService.Profile;
        header.text = "RECORDS";
        status.text = string.Empty;
        body.text = string.Empty;
        SetMastery(false);

        // Negative stored time is clamped to zero. Under an hour it shows minutes and seconds,
        // e.g. 754 s gives "12m 34s". From an hour up, total hours carry past 24, e.g. 90000 s
        // gives "25h 00m".
        var span = TimeSpan.FromSeconds(Math.Max(0d, p.totalRunTimeSeconds));
        string time = span.TotalHours >= 1
            ? $"{(int)span.TotalHours}h {span.Minutes:00}m"
            : $"{span.Minutes}m {span.Seconds:00}s";

        // A missing mastery table sums to 0 rather than throwing.
        int mastery = p.jobMastery?.Values.Sum() ?? 0;

        var runs = new List<string>
        {
            StatLine("Runs played", p.runsPlayed),
            StatLine("Runs won", p.runsWon),
            StatLine("Acts cleared", p.actClears),
            StatLine("Best act cleared", p.highestActCleared > 0 ? $"Act {p.highestActCleared}" : "-"),
            StatLine("Deepest floor", p.deepestFloor),
            StatLine("Battles won", p.totalBattlesWon),
            StatLine("Time played", time),
            StatLine("Renown JP, all jobs", mastery),
            StatLine("Items discovered", p.discoveredItemIds?.Count ?? 0),
            StatLine("Enemies met", p.discoveredEnemyIds?.Count ?? 0),
        };
        // The true-endings line goes in third, after runs played and runs won. It only appears
        // once a rift has been entered, and it shifts every later run stat down one row.
        if (p.riftsEntered > 0) runs.Insert(2, StatLine("True endings", p.riftClears));

        // The lifetime count of each deed (pass 186).
        var deeds = MetaProgression.AllDeeds
            .Select(d => StatLine(MetaProgression.DeedName(d), ProfileService.DeedCount(d).ToString("N0")))
            .ToList();

        // Two columns: the run stats on the left, the deeds from the middle on.
        var rows = new List<string>();
        // Rows pair by index, so each line holds one run stat and one deed. The shorter list
        // leaves blanks: with 10 run stats and 14 deeds, rows 11 to 14 are a deed alone at the 50%
        // position. With more run stats than deeds, the extra lines carry only the run stat and no
        // position tag.
        for (int i = 0; i < Math.Max(runs.Count, deeds.Count); i++)
        {
            string run = i < runs.Count ? runs[i] : string.Empty;
            string deed = i < deeds.Count ? deeds[i] : string.Empty;
            rows.Add(deed.Length > 0 ? run + "<pos=50%>" + deed : run);
        }
        // Same size as the other lists (pass 296).
        PlaceList(ListTop);
        sigils.text = string.Join("\n", rows);
        FitList();
    }

    protected override void OnClosing()
    {
        // The screen acknowledges the unlocks it shows (pass 211) once
        // closed, so the tags stay up for the whole visit.
        ProfileService.MarkUnlocksSeen();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The static is cleared only when it refers to this component, so IsOpen and Open stay
        // correct afterwards.
        if (instance == this) instance = null;
    }
}
