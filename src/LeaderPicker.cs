    using System.Collections.Generic;
    using System.Linq;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using Debug = UnityEngine.Debug;

    /// <summary>
    /// The new-run leader chooser: 'Random' at the head, then one row per unlocked job in
    /// tree order. Highlighting a row shows the job's description, its renown rank with the
    /// next rank step, and its unlocked sigils; choosing one launches the run with that job as
    /// leader and remembers it as the default.
    /// </summary>
    public class LeaderPicker : MetaOverlay
    {
        private static readonly Vector2 RowSize = new(400, 50);

        /// <summary>True while an open chooser exists: hosts refuse to stack a second one.</summary>
        public static bool IsOpen => instance != null || MetaScreens.IsOpen("leader");

        /// <summary>
        /// Opens the picker; <paramref name="onChosen"/> receives the chosen job id, or null
        /// for Random. Escape cancels via <paramref name="onClosed"/>.
        /// </summary>
        public static void Open(int sortingOrder, System.Action<string> onChosen, System.Action onClosed)
        {
            // A second Open while one exists is ignored, and its callbacks are dropped.
            if (instance != null)
            {
                return;
            }
            // When MetaScreens handles "leader", the chosen value is passed on as a string, and a
            // non-string value arrives as null.
            if (MetaScreens.TryOpen("leader", sortingOrder, job =>
            {
                onChosen?.Invoke(job as string);
            }, onClosed, null))
            {
                return;
            }
            var overlay = new GameObject("LeaderPicker");
            DontDestroyOnLoad(overlay);
            instance = overlay.AddComponent<LeaderPicker>();
            instance.onChosen = onChosen;
            instance.BuildFrame(sortingOrder, "LeaderCanvas", onClosed);
            // The rows need the database, so they are built only after it has been stood up.
            instance.StartCoroutine(instance.StandUpDatabaseThen(instance.Build));
        }

        private static LeaderPicker instance;
        private System.Action<string> onChosen;
        private TextMeshProUGUI header, body, detail;
        private const float RowStride = 56f;

        private void Build()
        {
            // Closing may begin while the database is still loading; building then would fill a
            // closing overlay.
            if (closing)
            {
                return;
            }
            Text(content, "Title", "CHOOSE YOUR LEADER", 64, Gold, TextAlignmentOptions.Center,
                new Vector2(0.5f, 1f), new Vector2(0, -40), new Vector2(1400, 80), false);

            // The detail panel: fixed size, no scrolling, so a long description can never
            // push the back button off the bottom of the screen.
            var panel = Panel("DetailPanel", PanelColor, new Vector2(0.5f, 1f), new Vector2(230, -190), new Vector2(1060, 720));
            header = Text(panel, "Header", "", 44, Gold, TextAlignmentOptions.TopLeft,
                new Vector2(0, 1f), new Vector2(40, -30), new Vector2(980, RowStride), false);
            body = Text(panel, "Body", "", 26, BodyText, TextAlignmentOptions.TopLeft,
                new Vector2(0, 1f), new Vector2(40, -100), new Vector2(980, 80), true);
            detail = Text(panel, "Detail", "", 22, DimText, TextAlignmentOptions.TopLeft,
                new Vector2(0, 1f), new Vector2(40, -200), new Vector2(980, 500), true);

            var jobs = MetaProgression.JobsInTreeOrder()
                .Where(j => MetaProgression.IsJobUnlocked(j.id)).ToList();
            string defaultPick = ProfileService.LastChosenLeader;
            CodeUIButton defaultButton = null;

            // The Random row gets a wider 64 px gap before the job rows, which then step by 56 px.
            float y = -190;
            var random = AddRow("Random", "Random", y, null);
            y -= 64f;
            foreach (var job in jobs)
            {
                var row = AddRow("Job_" + job.id, MetaProgression.JobName(job.id), y, job.id);
                // The saved leader is matched ignoring case; when no match is found, focus starts
                // on Random.
                if (string.Equals(job.id, defaultPick, System.StringComparison.OrdinalIgnoreCase))
                {
                    defaultButton = row;
                }
                y -= RowStride;
            }
            BackButton("BACK");
            RegisterNavigation(defaultButton ?? random);
        }

        private CodeUIButton AddRow(string name, string label, float y, string jobId)
        {
            var button = Button(name, label, new Vector2(0.5f, 1f), new Vector2(-520, y), RowSize,
                26, () => Choose(jobId));
            button.Hovered = () => Show(jobId);
            return button;
        }

        private void Show(string jobId)
        {
            // Hovering can arrive before Build has made the panel texts.
            if (header == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(jobId))
            {
                header.text = "RANDOM";
                body.text = string.Empty;
                detail.text = string.Empty;
                return;
            }
            var job = GameDatabase.Instance?.Get<JobJson>(jobId);
            header.text = MetaProgression.JobName(jobId).ToUpperInvariant();
            body.text = job?.description ?? string.Empty;

            int jp = MetaProgression.MasteryJp(jobId);
            // Sigils come straight off the job record, in battle slot order: the actives
            // first, then the passives, each filtered to what is unlocked so far.
            var sigils = job == null
                ? new List<string>()
                : (job.actives ?? new List<string>()).Concat(job.passives ?? new List<string>())
                    .Where(MetaProgression.IsSigilUnlocked).Select(MetaProgression.SigilName).ToList();
            detail.text = $"<color=#{Hex(BodyText)}>Renown {MetaProgression.RankFor(jp)} / {MetaProgression.MaxRank}</color>   {MetaOverlay.NextRankText(jp)}\n\n"
                + $"<color=#{Hex(BodyText)}>Sigils ({sigils.Count}):</color>  {string.Join(", ", sigils)}";
        }

        private void Choose(string jobId)
        {
            if (closing)
            {
                return;
            }
            UiSounds.Confirm();
            ProfileService.SetLastChosenLeader(jobId);
            // The callback is captured before Close, because Close may destroy this object and
            // clear its state.
            var callback = onChosen;
            Close();
            callback?.Invoke(jobId);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Only clears the static slot when it still points here, so a newer picker is not
            // forgotten.
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    /// <summary>
    /// The single entry point for starting a run: the tutorial run when it is due, otherwise
    /// the leader chooser (when leaders can be chosen) and then an optional ascension pick,
    /// then <c>onLaunch(ascension, leader)</c> once both confirm. Either screen backs out
    /// through <c>onCancelled</c>.
    /// </summary>
    public static class NewRunFlow
    {
        /// <summary>True while a start flow is mid-way (the caller's buttons go inert).</summary>
        public static bool IsOpen => LeaderPicker.IsOpen || AscensionPicker.IsOpen;

        /// <param name="initialAscension">
        /// Ascension to highlight when the flow opens the ascension picker.
        /// </param>
        public static void Begin(int sortingOrder, int? initialAscension, System.Action<int, string> onLaunch, System.Action onCancelled)
        {
            // A second Begin while a picker is open is dropped, and its callbacks never run.
            if (IsOpen)
            {
                return;
            }
            if (MetaProgression.TutorialDue)
            {
                // A tutorial run always launches at ascension 0 with no leader and opens no
                // picker.
                onLaunch?.Invoke(0, null);
                return;
            }
            void AfterLeader(string leader)
            {
                // Profiles with no selectable ascension skip the picker and run as ascension 0.
                if (AscensionPicker.SelectableMax <= 0)
                {
                    onLaunch?.Invoke(0, leader);
                    return;
                }
                // The Open sound plays once per start: here only when the leader chooser was skipped.
                if (leader == null && !MetaProgression.CanChooseLeader)
                {
                    UiSounds.Open();
                }
                AscensionPicker.Open(sortingOrder, level => onLaunch?.Invoke(level, leader), onCancelled, initialAscension);
            }
            if (MetaProgression.CanChooseLeader)
            {
                UiSounds.Open();
                LeaderPicker.Open(sortingOrder, AfterLeader, onCancelled);
                return;
            }
            AfterLeader(null);
        }
    }
