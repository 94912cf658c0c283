/*
 * Builds a column of job cards for one party member and, beside it, a column of sigil rows for the
 * hovered job, or for the equipped job when no card is hovered. ShowJobs spawns the cards and
 * registers them with the keyboard navigator, then locks onto the equipped job, whose sigils
 * ShowSigils spawns and adds as extra hover targets. Hovering a card swaps in that job's sigils.
 * Unhovering sets a flag that LateUpdate checks every frame to restore the locked job once focus
 * settles elsewhere. TryRoute answers directional keyboard moves between cards, sigils, a unit
 * card and command buttons.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class JobsPanel : FieldMenuSubPanelBottom
{
    [Header("UI References")]
    [SerializeField] private Transform jobContentRoot;
    [SerializeField] private Transform sigilContentRoot;
    [SerializeField] private GameObject jobEntryPrefab;
    [SerializeField] private GameObject sigilEntryPrefab;
    /// <summary>
    /// Objects this panel instantiated, kept so each rebuild can destroy them. They may hold
    /// destroyed (Unity-null) entries, which every loop skips.
    /// </summary>
    private readonly List<GameObject> spawnedJobEntries = new();
    private readonly List<GameObject> spawnedSigilEntries = new();
    /// <summary>
    /// The job and member whose sigils are currently spawned. ShowSigils compares against this pair
    /// to skip rebuilding, and ClearSigilEntries resets it to null.
    /// </summary>
    private JobInstance currentSigilJob;
    private PartyMember currentSigilMember;
    /// <summary>
    /// The job whose sigils show when no card is hovered. It is taken from the member's currentJob
    /// each time it is set.
    /// </summary>
    private JobInstance lockedJob;
    /// <summary>
    /// The card under hover. An unhover only schedules a return to the locked job once this is
    /// null.
    /// </summary>
    private JobEntry hoveredJobEntry;

    // When true, LateUpdate swaps the sigil rows back to the locked job once the
    // hover lands somewhere other than this panel's sigils or job cards.
    private bool returnToLockedJob;

    /// <summary>
    /// Scrollbars are taken out of UI navigation each time the panel becomes active, so directional
    /// input cannot stop on them.
    /// </summary>
    private void OnEnable()
    {
        DisableScrollbars();
    }

    private void LateUpdate()
    {
        if (!returnToLockedJob) return;

        // Keyboard-highlighted target if available, otherwise pointer hover.
        MonoBehaviour target = FieldCursorNavigator.HasInstance
            ? FieldCursorNavigator.Instance.CurrentHighlight as MonoBehaviour
            : HoverSelectable.PointerHover as MonoBehaviour;

        // Hovering the shown sigils keeps waiting; so does hovering nothing with the mouse.
        // Hovering another job card ends the wait without restoring; anything else restores.
        if (target is JobSigilEntry && target.transform.IsChildOf(transform))
            return;

        if (target == null && !CursorModeService.IsKeyboardModeActive)
            return;

        // The flag is cleared before the job-card check, so landing on another card cancels the
        // pending return. That card's own hover handler has already shown its sigils.
        returnToLockedJob = false;

        if (target is JobEntry && target.transform.IsChildOf(transform))
            return;

        // The locked job is re-read from the selected member's current job rather than reusing the
        // old value, so a job equipped meanwhile is what comes back.
        PartyMember member = FieldMenu.For(this)?.selectedEntry?.partyMember;
        lockedJob = member?.currentJob;
        ShowLockedJob(member);
    }

    /// <summary>
    /// Rebuilds both columns from scratch, and a null member leaves them empty. For example, a
    /// member with three available jobs whose currentJob matches the second gets three cards, with
    /// only the second flagged equipped.
    /// </summary>
    public void ShowJobs(PartyMember member)
    {
        ClearJobEntries();
        ClearSigilEntries();
        if (member == null) return;

        foreach (JobInstance job in member.AvailableJobs)
        {
            GameObject entryObject = Instantiate(jobEntryPrefab, jobContentRoot);
            JobEntry entry = entryObject.GetComponent<JobEntry>();
            // A prefab without a JobEntry gets one added, so every spawned card can be read back
            // as a JobEntry.
            if (entry == null) entry = entryObject.AddComponent<JobEntry>();

            bool isEquipped = member.currentJob != null && member.currentJob.jobId == job.jobId;
            entry.Initialize(job, isEquipped, member);
            spawnedJobEntries.Add(entryObject);
        }

        // Register job cards for keyboard navigation.
        FieldCursorNavigator keyboardNav = FieldCursorNavigator.Instance;
        if (keyboardNav != null)
        {
            // SetHoverTargets replaces the navigator's list with just the job cards, skipping
            // objects without a hover target. The sigil rows are added back afterwards when
            // LockToEquippedJob reaches ShowSigils.
            List<MonoBehaviour> jobTargets = spawnedJobEntries
                .Select(go => HoverTargetUtils.GetHoverTarget(go))
                .Where(mb => mb != null)
                .ToList();
            keyboardNav.SetHoverTargets(jobTargets);
        }

        LockToEquippedJob(member);
    }

    // ---- directional keyboard routing (hover, not select) ------------------
    // Job cards move as a grid; leaving it to the right goes to the sigil row at
    // the nearest height (or the cast button), leaving it upward goes to the unit
    // card. Sigils and commands step within their own column and exit left to a job.

    // The card of the selected member's equipped job.
    public JobEntry EquippedEntry
    {
        get
        {
            // Matches cards by jobId. Returns null when there is no selected member, no current
            // job, or no live card for it.
            var member = FieldMenu.For(this)?.selectedEntry?.partyMember;
            if (member?.currentJob != null)
                return LiveEntries<JobEntry>(spawnedJobEntries)
                    .FirstOrDefault(e => e.Job?.jobId == member.currentJob.jobId);
            return null;
        }
    }

    /// <summary>
    /// Skips destroyed objects, missing components, and inactive or disabled ones, so routing only
    /// ever lands on visible targets.
    /// </summary>
    private static List<T> LiveEntries<T>(List<GameObject> spawned) where T : MonoBehaviour
    {
        return spawned.Where(go => go != null)
                      .Select(go => go.GetComponent<T>())
                      .Where(e => e != null && e.isActiveAndEnabled)
                      .ToList();
    }

    /// <summary>
    /// Returns false only when from belongs to none of this panel's groups, leaving the move to the
    /// caller. A true result with a null next means the move is consumed but goes nowhere, for
    /// example past the end of a column.
    /// </summary>
    public bool TryRoute(IHoverTarget from, Vector2 direction, MonoBehaviour unitCard,
        List<MonoBehaviour> commands, out IHoverTarget next)
    {
        List<JobEntry> jobs = LiveEntries<JobEntry>(spawnedJobEntries);
        List<JobSigilEntry> sigils = LiveEntries<JobSigilEntry>(spawnedSigilEntries);

        // Falls back to the first live card when the equipped job has no card.
        MonoBehaviour equipped = EquippedEntry ?? jobs.FirstOrDefault();
        MonoBehaviour cast = commands.Count > 0 ? commands[0] : null;

        // Reduces the input to one axis, and a tie such as an exact diagonal counts as vertical.
        // Lists are ordered top first, so pressing up (y > 0) gives dy = -1, stepping to the
        // previous index.
        bool horiz = Mathf.Abs(direction.x) > Mathf.Abs(direction.y);
        int dx = horiz ? (direction.x > 0 ? 1 : -1) : 0;
        int dy = horiz ? 0 : (direction.y > 0 ? -1 : 1);   // viewport: up = -1

        MonoBehaviour result = null;

        MonoBehaviour from0 = from as MonoBehaviour;
        if (from0 == null)
        {
            result = equipped != null ? equipped : cast;   // enter: to a job if there, else the cast button
        }
        else if (from0 is JobEntry jobEntry && jobs.Contains(jobEntry))
        {
            // Job cards move in their own plane first. Only crossing the edge of
            // the job list crosses into the sigil columns or button column.
            List<List<JobEntry>> rows = jobs
                .GroupBy(e => Mathf.RoundToInt(e.transform.localPosition.y))
                .OrderByDescending(g => g.Key)
                .Select(g => g.OrderBy(e => e.transform.localPosition.x).ToList())
                .ToList();
            // The rows group cards by rounded local y, highest first, with each row sorted left to
            // right. For example, cards A(0,0), B(200,0) and C(0,-100) give the rows [[A,B],[C]],
            // so B sits at row 0, column 1.
            int row = rows.FindIndex(r => r.Contains(jobEntry));
            int col = rows[row].IndexOf(jobEntry);
            if (dx != 0)
            {
                int nextCol = col + dx;
                // Leaving the right edge picks the sigil nearest in world y to this card, or the
                // first command when there are no sigils. Leaving the left edge yields null.
                if (nextCol >= 0 && nextCol < rows[row].Count)
                    result = rows[row][nextCol];
                else if (dx > 0)
                    result = sigils.Count > 0
                        ? sigils.OrderBy(s => Mathf.Abs(s.transform.position.y - jobEntry.transform.position.y)).First()
                        : cast;
            }
            else
            {
                int nextRow = row + dy;
                // The column is clamped to the target row's length: moving down from B in
                // [[A,B],[C]] gives min(1,0) = 0, which is C. Moving up off the top row reaches
                // the unit card, and moving down off the bottom row yields null.
                if (nextRow >= 0 && nextRow < rows.Count)
                    result = rows[nextRow][Mathf.Min(col, rows[nextRow].Count - 1)];
                else if (dy < 0)
                    result = unitCard;
            }
        }
        else if (from0 is JobSigilEntry sigilEntry && sigils.Contains(sigilEntry))
        {
            // Sigils form a single column whose ends yield null. Moving left returns to the card
            // whose sigils are shown, or to the equipped card. Moving right goes to the first
            // command.
            int i = sigils.IndexOf(sigilEntry);
            if (dy != 0)
                result = (i + dy >= 0 && i + dy < sigils.Count) ? sigils[i + dy] : null;
            else if (dx < 0)
                result = jobs.FirstOrDefault(e => currentSigilJob != null && e.Job?.jobId == currentSigilJob.jobId) ?? equipped;
            else
                result = cast;
        }
        else if (unitCard != null && from0 == unitCard)
        {
            // From the unit card, down goes to the equipped job and right goes to the first
            // command. Every other direction yields null.
            if (dy > 0) result = equipped;
            else if (dx > 0) result = cast;
        }
        else if (commands.Contains(from0))
        {
            // Commands step within their own list, and moving left returns to the equipped job
            // card.
            int i = commands.IndexOf(from0);
            if (dy != 0)
                result = (i + dy >= 0 && i + dy < commands.Count) ? commands[i + dy] : null;
            else if (dx < 0)
                result = equipped;
        }
        else
        {
            next = null;
            return false;
        }

        next = result as IHoverTarget;
        return true;
    }

    public void ShowSigils(PartyMember member, JobInstance job)
    {
        FieldCursorNavigator keyboardNav = FieldCursorNavigator.Instance;
        // When the same job and member already have rows spawned, the objects are kept and only
        // the hover registration below is repeated.
        if (currentSigilJob != null && job != null && currentSigilJob.jobId == job.jobId
            && currentSigilMember == member && spawnedSigilEntries.Count > 0)
        {
            // Same job already showing — keep sigil objects alive so keyboard
            // navigation holds rock-solid across LateUpdate and mouse interactions.
            currentSigilJob = job;
        }
        else
        {
            ClearSigilEntries();
            // With a null member or job the rows stay cleared, and the pair is recorded without
            // spawning anything.
            if (member == null || job == null)
            {
                currentSigilJob = job;
                currentSigilMember = member;
                return;
            }

            JobJson jobData = job.GetHeader();
            // A job without header data returns with no rows. The pair is left null by the clear,
            // so the next call rebuilds, and MarkOpenJob is skipped.
            if (jobData == null) return;
            List<string> sigilIds = new();
            if (jobData.actives != null)
                sigilIds.AddRange(jobData.actives);

            if (jobData.passives != null)
                sigilIds.AddRange(jobData.passives);

            // Active ids come first, then passive ids.
            List<Sigil> battleSigils = BattleController.BuildSigilsFromIds(sigilIds);
            // Order locked sigils master-by-master, not alphabetically by id.
            List<string> lockOrder = MetaProgression.LockedSigilsOf(job.jobId).ToList();
            // Sigils that are available this run or already learned keep the order
            // BuildSigilsFromIds gave them. The rest follow, sorted by their position in the
            // locked list using the lowercased id. An id missing from that list gets an index of
            // -1, so it sorts ahead of the listed ones.
            battleSigils = battleSigils
                .Where(sigil => MetaProgression.IsSigilAvailableThisRun(sigil.SigilId) || HasSigilValue(member, sigil))
                .Concat(battleSigils
                    .Where(sigil => !MetaProgression.IsSigilAvailableThisRun(sigil.SigilId) && !HasSigilValue(member, sigil))
                    .OrderBy(s => lockOrder.IndexOf(s.SigilId.ToLowerInvariant())))
                .ToList();
            foreach (Sigil sigil in battleSigils)
            {
                GameObject entryObject = Instantiate(sigilEntryPrefab, sigilContentRoot);
                JobSigilEntry entry = entryObject.GetComponent<JobSigilEntry>();
                if (entry == null) entry = entryObject.AddComponent<JobSigilEntry>();

                // The third argument is whether the member has learned the sigil. The fourth is
                // true only for sigils that are neither available this run nor learned.
                entry.Initialize(member, sigil, HasSigilValue(member, sigil),
                    !MetaProgression.IsSigilAvailableThisRun(sigil.SigilId) && !HasSigilValue(member, sigil));
                spawnedSigilEntries.Add(entryObject);
            }
            FitSigilRows();

            currentSigilJob = job;
            currentSigilMember = member;
        }

        // Ensure spawned sigil rows are registered for keyboard navigation,
        // even when the job hasn't changed.
        if (keyboardNav != null)
        {
            foreach (GameObject spawned in spawnedSigilEntries)
            {
                MonoBehaviour target = HoverTargetUtils.GetHoverTarget(spawned);
                if (target != null)
                    keyboardNav.AddHoverTarget(target);
            }
        }

        // Runs on both the reuse path and the rebuild path, so the open marking follows every
        // hover.
        MarkOpenJob(member);
    }

    /// <summary>
    /// A passive counts once it is learned. An action must be learned and not temporary. An id the
    /// member does not know returns false.
    /// </summary>
    private static bool HasSigilValue(PartyMember member, Sigil sigil)
    {
        if (sigil.Type == Sigil.SigilType.Passive)
            return member.AllKnownPassives.TryGetValue(sigil.SigilId, out PassiveInstance passive) && passive.learned;

        return member.AllKnownActions.TryGetValue(sigil.SigilId, out ActionMember action)
            && action.learned && !action.isTemporary;
    }

    /// <summary>
    /// For example, with Knight equipped, hovering Mage marks only the Mage card open, while
    /// hovering Knight marks no card.
    /// </summary>
    private void MarkOpenJob(PartyMember member)
    {
        // Which card's sigils are shown right now. When that is just the equipped
        // job, no card is marked open.
        string openId = currentSigilJob == null || member?.currentJob?.jobId == currentSigilJob.jobId
            ? null : currentSigilJob.jobId;
        foreach (GameObject e in spawnedJobEntries)
        {
            JobEntry entry = e == null ? null : e.GetComponent<JobEntry>();
            if (entry != null)
                entry.SetOpen(openId != null && entry.Job?.jobId == openId);
        }
    }

    /// <summary>
    /// Does not touch the navigator, because ShowJobs replaces the hover targets right after
    /// rebuilding.
    /// </summary>
    private void ClearJobEntries()
    {
        foreach (GameObject entry in spawnedJobEntries)
        {
            if (entry != null)
            {
                Destroy(entry);
            }
        }

        spawnedJobEntries.Clear();
    }

    // The sigil rows keep their natural height while the panel has room, but once
    // the list would outgrow the content viewport the rows shrink to share its
    // height equally, so the list stays framed as one complete unit.
    private void FitSigilRows()
    {
        // For example, a 300-unit viewport with eight rows of natural height 50 needs 400 units,
        // so each row is set to 37.5. The height 50 is used when the first row has no
        // LayoutElement or no positive preferred height. A missing viewport or a zero-height
        // viewport leaves the rows untouched.
        if (spawnedSigilEntries.Count == 0 || sigilContentRoot == null) return;

        // The content sits inside the scroll viewport; that rect is the budget.
        RectTransform viewport = sigilContentRoot.parent as RectTransform;
        float budget = viewport != null ? viewport.rect.height : 0f;
        if (budget <= 0f) return;

        LayoutElement first = spawnedSigilEntries[0].GetComponent<LayoutElement>();
        float natural = first != null && first.preferredHeight > 0f ? first.preferredHeight : 50f;
        int n = spawnedSigilEntries.Count;
        if (natural * n <= budget) return;                   // everything fits — keep it loose

        float equal = budget / n;
        foreach (GameObject entry in spawnedSigilEntries)
        {
            LayoutElement le = entry.GetComponent<LayoutElement>();
            if (le != null) le.preferredHeight = equal;
        }
    }

    private void ClearSigilEntries()
    {
        // Unregisters each row from the navigator before destroying it. It also resets the shown
        // pair, so the next ShowSigils call always rebuilds.
        FieldCursorNavigator keyboardNav = FieldCursorNavigator.Instance;
        foreach (GameObject entry in spawnedSigilEntries)
        {
            if (keyboardNav != null && entry != null)
            {
                keyboardNav.RemoveHoverTarget(HoverTargetUtils.GetHoverTarget(entry));
            }

            if (entry != null)
            {
                Destroy(entry);
            }
        }

        spawnedSigilEntries.Clear();
        currentSigilJob = null;
        currentSigilMember = null;
    }

    private void DisableScrollbars()
    {
        void Disable(Transform root)
        {
            // Applies to the ScrollRect found on or above the given content root, and does nothing
            // if there is none.
            ScrollRect scroll = root.GetComponentInParent<ScrollRect>();
            if (scroll == null)
            {
                return;
            }

            if (scroll.verticalScrollbar != null)
            {
                // Navigation is a struct, so the copy is edited and then assigned back to the
                // scrollbar.
                Navigation nav = scroll.verticalScrollbar.navigation;
                nav.mode = Navigation.Mode.None;
                scroll.verticalScrollbar.navigation = nav;
            }

            if (scroll.horizontalScrollbar != null)
            {
                Navigation nav = scroll.horizontalScrollbar.navigation;
                nav.mode = Navigation.Mode.None;
                scroll.horizontalScrollbar.navigation = nav;
            }
        }

        if (jobContentRoot != null)
        {
            Disable(jobContentRoot);
        }

        if (sigilContentRoot != null)
        {
            Disable(sigilContentRoot);
        }
    }

    public void ShowInnOnlyNotice()
        => FieldMenu.For(this)?.ShowTooltip("Jobs can only be changed at an inn.");

    public void ShowMasteredNotice(PartyMember member, JobInstance job)
    {
        FieldMenu owner = FieldMenu.For(this);
        if (owner == null) return;
        // A null member reads as "They", and a null job contributes an empty name to the
        // concatenation.
        owner.ShowTooltip((member?.Name ?? "They") + " has mastered the " + job?.GetDisplayName() + ".");
    }

    /// <summary>
    /// Updates the equipped flags on the existing cards without rebuilding them, then relocks so
    /// the sigils show the new equipped job.
    /// </summary>
    public void RefreshEquippedJob(PartyMember member)
    {
        if (member == null)
        {
            return;
        }

        foreach (GameObject entryObject in spawnedJobEntries)
        {
            JobEntry entry = entryObject == null ? null : entryObject.GetComponent<JobEntry>();
            if (entry == null)
            {
                continue;
            }

            bool isEquipped = member.currentJob != null && member.currentJob.jobId == entry.Job?.jobId;
            entry.SetEquipped(isEquipped);
        }

        LockToEquippedJob(member);
    }

    public void LockToEquippedJob(PartyMember member)
    {
        if (member == null)
        {
            return;
        }

        // Drops any hover and any pending return, so LateUpdate will not swap the sigils
        // afterwards.
        hoveredJobEntry = null;
        returnToLockedJob = false;
        lockedJob = member?.currentJob;
        ShowLockedJob(member);
    }

    private void ShowLockedJob(PartyMember member)
    {
        if (member == null)
        {
            ClearSigilEntries();
            return;
        }

        // The locked job wins, and the member's current job is the fallback when nothing is
        // locked.
        JobInstance jobToShow = lockedJob ?? member.currentJob;
        if (jobToShow == null)
        {
            ClearSigilEntries();
            return;
        }

        FieldMenu.For(this)?.selectedEntry?.RefreshSprite();

        ShowSigils(member, jobToShow);
    }

    public void SetHoveredEntry(JobEntry entry)
    {
        hoveredJobEntry = entry;
    }

    /// <summary>
    /// Order matters here: the pointer moves, the sigils swap, and the hover slot is claimed for
    /// this card before the tooltip is shown. The claim happens even when no FieldMenu owns this
    /// panel.
    /// </summary>
    public void HandleEntryHovered(JobEntry entry, PartyMember member)
    {
        if (entry == null || member == null)
        {
            return;
        }
        JobInstance job = entry.Job;
        if (job == null)
        {
            return;
        }

        hoveredJobEntry = entry;

        FieldMenuPointerManager.Instance?.ShowPointer(entry.transform as RectTransform);
        ShowSigils(member, job);
        FieldMenu owner = FieldMenu.For(this);
        HoverStateOwnerGuard.Claim("field_menu.job_sigils", entry);
        if (owner == null) return;
        owner.ShowTooltip(JobEntry.BuildJobInfo(job));
    }

    public void HandleEntryUnhovered(JobEntry entry, PartyMember member)
    {
        if (entry == null)
        {
            return;
        }

        // When Release reports true for this card, the menu's metadata view is shown in place of
        // the job tooltip.
        if (HoverStateOwnerGuard.Release("field_menu.job_sigils", entry))
            FieldMenu.For(this)?.ShowMetaData();
        if (hoveredJobEntry == entry)
        {
            hoveredJobEntry = null;
        }

        // Another card already took the hover, so its pointer stays and no return is scheduled.
        if (hoveredJobEntry != null)
        {
            return;
        }

        FieldMenuPointerManager.Instance?.ClearPointer(entry.transform as RectTransform);
        returnToLockedJob = true;   // swapped back on the next hover outside the panel
    }
}
