/*
 * Builds and runs a post-run overlay. Open creates one persistent object for the screen, and Build
 * lays it out in order: a title, a left panel of per-job renown rows with progress bars and an
 * optional deeds line, a right panel with a two-column scrolling grid of unlock cards (or a "next
 * up" hint when nothing unlocked), and a continue button. Bars gathered into `bars` while the rows
 * are built are animated by the FillBars coroutine, which Build starts last. Each frame, Update
 * animates the framed feature cards held in `shines` and turns held navigation, sticks,
 * PageUp/PageDown and Home/End into scrolling through ScrollBy. Closing marks unlocks seen, and
 * destruction clears the static instance so another reveal can open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Positive reveal shown after a Run: Renown earned per job, then the Job Action and Ascension
/// Sigils unlocked (with what they did).
/// </summary>
public class UnlockRevealScreen : MetaOverlay
{
    /// <summary>
    /// Job rows shown when there are no deeds; each row takes 104 pixels of the 700-pixel panel,
    /// starting 78 below its top.
    /// </summary>
    private const int MaxMasteryRows = 6;
    /// <summary>
    /// With deeds present, their heading and text take the foot of the panel (heading 132 up, text
    /// from 20 up), so only four job rows fit above them.
    /// </summary>
    private const int MaxMasteryRowsWithDeeds = 4;
    /// <summary>
    /// Seconds the bars take to move from their before to their after progress, counted after
    /// FillBars' quarter-second pause.
    /// </summary>
    private const float FillDuration = 0.9f;

    /// <summary>
    /// Width of the scrollbar track; the viewport is narrowed by this plus 10 pixels.
    /// </summary>
    private const float ScrollbarWidth = 14f;

    /// <summary>Pixels per unscaled second of held scrolling.</summary>
    private const float ScrollSpeed = 900f;

    /// <summary>Blinks per second for a shined card.</summary>
    private const float BlinkRate = 1.4f;

    /// <summary>Seconds between two passes of a card's light.</summary>
    private const float ShinePeriod = 2.2f;
    /// <summary>
    /// Seconds of each ShinePeriod during which the light moves; for the remaining 2.2 - 0.75 =
    /// 1.45 s it waits off the card's left edge.
    /// </summary>
    private const float ShineSweep = 0.75f;

    /// <summary>
    /// Width of the light band in pixels; the band parks at minus twice this, -220, clear of the
    /// card.
    /// </summary>
    private const float ShineWidth = 110f;
    /// <summary>
    /// Shared by every reveal and built once, lazily, by ShineSprite.
    /// </summary>
    private static Sprite shineSprite;
    /// <summary>
    /// The single open reveal; Open refuses while it is set, and OnDestroy clears it.
    /// </summary>
    private static UnlockRevealScreen instance;

    /// <summary>True while the reveal is open.</summary>
    public static bool IsOpen => instance != null;

    /// <summary>
    /// Only created by BuildScrollList when there are unlocks; while null, ScrollPosition reports
    /// the top and ScrollOverflow reports zero.
    /// </summary>
    private ScrollRect scroll;
    /// <summary>
    /// Scrollbar track and handle, both white, at low and medium alpha.
    /// </summary>
    private static readonly Color TrackColor = new Color(1f, 1f, 1f, 0.08f);
    private static readonly Color HandleColor = new Color(1f, 1f, 1f, 0.45f);

    /// <summary>
    /// Filled while the job rows are built and read by FillBars.
    /// </summary>
    private readonly List<BarAnim> bars = new List<BarAnim>();
    /// <summary>
    /// One entry per feature card, added by AddShine and updated every frame by AnimateShines.
    /// </summary>
    private readonly List<Shine> shines = new List<Shine>();

    /// <summary>Scroll position, 1 = top, 0 = bottom.</summary>
    internal float ScrollPosition =>
        scroll != null ? scroll.verticalNormalizedPosition : 1f;

    /// <summary>True when the earned column is longer than its box.</summary>
    internal bool Scrollable => ScrollOverflow() > 0f;

    /// <summary>Panels carrying a running light, for tests.</summary>
    internal IEnumerable<Image> ShineFrames => shines.Select(s => s.frame);

    /// <summary>The running lights themselves, for tests.</summary>
    internal IEnumerable<RectTransform> ShineLights => shines.Select(s => s.light);

    /// <summary>Whether a run's report has anything positive to show.</summary>
    public static bool HasContent(RunSummaryReport report)
    {
        // A null report, or one with no unlocks, job gains or deeds, gives false.
        return report != null
               && (report.unlocks.Count > 0 || report.masteryGains.Count > 0 || report.deedGains.Count > 0);
    }

    /// <summary>Show the reveal over whatever modal opened it.</summary>
    public static void Open(int sortingOrder, RunSummaryReport report, Action onClosed)
    {
        // Only one reveal at a time: a call while one is open, or with nothing to show, returns
        // without building anything or calling onClosed.
        if (instance != null || !HasContent(report))
        {
            return;
        }
        var go = new GameObject("UnlockRevealScreen");
        // Keeps the overlay across scene loads; it only goes away when destroyed, at which point
        // OnDestroy frees the static slot.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<UnlockRevealScreen>();
        instance.Build(sortingOrder, report, onClosed);
    }

    private void Build(int sortingOrder, RunSummaryReport report, Action onClosed)
    {
        BuildFrame(sortingOrder, "UnlockRevealCanvas", onClosed);

        // The title says UNLOCKED only when something unlocked; a run with only renown or deeds
        // gets RENOWN.
        string heading = report.unlocks.Count > 0 ? "UNLOCKED" : "RENOWN";
        Text(content, "Title", heading, 64, Gold, TMPro.TextAlignmentOptions.Center,
            new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(1400f, 80f));

        BuildMastery(report);
        BuildUnlocks(report);

        CodeUIButton cont = Button("ContinueButton", "CONTINUE", new Vector2(1f, 0f),
            new Vector2(-60f, 40f), new Vector2(260f, 56f), 26,
            () => Cancel());
        RegisterNavigation(cont);

        // Started after BuildMastery, so `bars` already holds every row the coroutine will
        // animate.
        StartCoroutine(FillBars());
    }

    private void BuildMastery(RunSummaryReport report)
    {
        // Left panel, anchored top-left, 70 in and 190 down.
        RectTransform panel = Panel("MasteryPanel", PanelColor,
            new Vector2(0f, 1f), new Vector2(70f, -190f), new Vector2(680f, 700f));
        Text(panel, "Heading", "RENOWN EARNED", 26, DimText, TMPro.TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(26f, -20f), new Vector2(600f, 32f));

        // Deeds claim height at the foot of the panel, so fewer job rows fit above them.
        int maxRows = MaxMasteryRows;
        if (report.deedGains.Count > 0)
        {
            maxRows = MaxMasteryRowsWithDeeds;
            Text(panel, "DeedsHeading", "DEEDS THIS RUN", 22, DimText, TMPro.TextAlignmentOptions.BottomLeft,
                new Vector2(0f, 0f), new Vector2(26f, 132f), new Vector2(628f, 30f));
            // Deeds share one wrapped line, five spaces apart, each as its name and a green gain
            // with thousands grouping, e.g. a gain of 1200 shows "+1,200" under an English
            // culture.
            string line = string.Join("     ", report.deedGains.Select(d =>
                $"{d.Item1} <color=#{Hex(Green)}>+{d.Item2:N0}</color>"));
            Text(panel, "Deeds", line, 20, BodyText, TMPro.TextAlignmentOptions.TopLeft,
                new Vector2(0f, 0f), new Vector2(26f, 20f), new Vector2(628f, 104f), wrap: true);
        }
        // With no job gains the deeds stay alone and no bars are added, so FillBars has nothing to
        // move.
        if (report.masteryGains.Count == 0)
        {
            return;
        }

        float rowTop = -78f;
        foreach (MetaProgression.MasteryGain gain in report.masteryGains.Take(maxRows))
        {
            bool ranked = gain.rankAfter > gain.rankBefore;
            Text(panel, $"Job_{gain.jobId}", gain.jobName, 28, BodyText,
                TMPro.TextAlignmentOptions.Left, new Vector2(0f, 1f),
                new Vector2(26f, rowTop), new Vector2(360f, 34f));
            Text(panel, $"Earned_{gain.jobId}", $"+{gain.earned} JP", 24, Green,
                TMPro.TextAlignmentOptions.Right, new Vector2(0f, 1f),
                new Vector2(354f, rowTop), new Vector2(300f, 34f));

            Image bar = Bar(panel, $"Bar_{gain.jobId}", new Vector2(0f, 1f),
                new Vector2(26f, rowTop - 44f), new Vector2(628f, 14f), 0f);
            float from = RankProgress(gain.jpBefore);
            // After a rank-up the bar fills to 1 rather than to the new total's progress, so the
            // row ends on a full bar.
            float to = ranked ? 1f : RankProgress(gain.jpAfter);
            bars.Add(new BarAnim { fill = bar, from = from, to = to });

            // Ranked rows show the new rank in gold with an exclamation mark; both forms end with
            // NextRankText for the new total.
            string rankLine = ranked
                ? $"<color=#{Hex(Gold)}>RENOWN {gain.rankAfter}!</color>   {NextRankText(gain.jpAfter)}"
                : $"Renown {gain.rankAfter}   {NextRankText(gain.jpAfter)}";
            Text(panel, $"Rank_{gain.jobId}", rankLine, 20, DimText,
                TMPro.TextAlignmentOptions.Left, new Vector2(0f, 1f),
                new Vector2(26f, rowTop - 64f), new Vector2(628f, 28f));

            rowTop -= 104f;
        }

        // Rows past maxRows are dropped and counted: eight gains with deeds show four rows and "+4
        // more"; when all fit, hidden is zero or negative and no line is added.
        int hidden = report.masteryGains.Count - maxRows;
        if (hidden > 0)
        {
            Text(panel, "MoreJobs", $"+{hidden} more", 20, FaintText, TMPro.TextAlignmentOptions.Left,
                new Vector2(0f, 1f), new Vector2(26f, rowTop), new Vector2(628f, 28f));
        }
    }

    private void BuildUnlocks(RunSummaryReport report)
    {
        // Right panel, 1060 wide, placed from the top-right corner mirroring the left one.
        RectTransform panel = Panel("UnlockPanel", PanelColor,
            new Vector2(1f, 1f), new Vector2(-70f, -190f), new Vector2(1060f, 700f));
        Text(panel, "Heading", report.unlocks.Count > 0 ? "NEW" : "NEXT UP", 26, DimText,
            TMPro.TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(26f, -20f), new Vector2(1000f, 32f));

        if (report.unlocks.Count == 0)
        {
            // Nothing newly earned: show what is coming instead.
            Text(panel, "Nothing", NextUpText(report), 24, BodyText, TMPro.TextAlignmentOptions.TopLeft,
                new Vector2(0f, 1f), new Vector2(26f, -76f), new Vector2(1000f, 400f), wrap: true);
            return;
        }

        // One card per unlock: acts first, then jobs, then features, then the rest.
        List<MetaProgression.UnlockInfo> ordered = MergeActs(report.unlocks)
            .OrderBy(u => u.kind == "NEW ACT" || u.kind == "NEW ACTS" ? 0 : u.kind == "NEW JOB" ? 1
                : u.kind == "NEW FEATURE" ? 2 : 3)
            .ToList();

        // Two cards per row.
        RectTransform list = BuildScrollList(panel);
        for (int i = 0; i < ordered.Count; i++)
        {
            // Card i goes to column i % 2 and row i / 2; cards are 486 wide on a 502 stride and
            // 140 tall on a 152 stride, so card 3 sits at (510, -160).
            int column = i % 2;
            int row = i / 2;
            float x = 8f + column * 502f;
            float y = -8f - row * 152f;
            BuildCard(list, ordered[i], new Vector2(x, y), new Vector2(486f, 140f), i);
        }
        // Rows rounded up: five cards give three rows.
        int rows = (ordered.Count + 1) / 2;
        // Content height is 16 of padding, 140 per row and 12 between rows, so three rows give 16
        // + 420 + 24 = 460; the scroll range comes from this height.
        list.sizeDelta = new Vector2(0f, 16f + rows * 140f + Mathf.Max(0, rows - 1) * 12f);

        // Open at the top, where the earned acts and jobs are; scroll down for the rest.
        Canvas.ForceUpdateCanvases();
        // The canvas is rebuilt first so the new content height is in effect before the position
        // is set.
        scroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>The scrolling area for the unlock cards, with its own scrollbar.</summary>
    private RectTransform BuildScrollList(RectTransform panel)
    {
        // The scroll area fills the panel less 18 at the sides and bottom and 66 at the top, which
        // leaves the heading clear.
        RectTransform area = CodeUIBuilder.CreateRect(panel, "ScrollArea");
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        area.offsetMin = new Vector2(18f, 18f);
        area.offsetMax = new Vector2(-18f, -66f);

        // Kept in the field so Update, ScrollBy and ScrollOverflow can drive it.
        scroll = area.gameObject.AddComponent<ScrollRect>();
        // RectMask2D clips the cards to the viewport; its clear Image still takes raycasts, so
        // dragging or the wheel work over the gaps between cards too.
        var viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(CanvasRenderer),
            typeof(Image), typeof(RectMask2D));
        viewportGo.transform.SetParent(area, false);
        var viewport = (RectTransform)viewportGo.transform;
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = Vector2.zero;
        // Room for the bar so it never sits under a card.
        viewport.offsetMax = new Vector2(-ScrollbarWidth - 10f, 0f);
        Graphic mask = viewportGo.GetComponent<Image>();
        mask.color = Color.clear;
        mask.raycastTarget = true;

        // The cards container is stretched across and pinned to the top with a top pivot, so the
        // height BuildUnlocks gives it grows downward.
        RectTransform list = CodeUIBuilder.CreateRect(viewport, "Cards");
        list.anchorMin = new Vector2(0f, 1f);
        list.anchorMax = new Vector2(1f, 1f);
        list.pivot = new Vector2(0.5f, 1f);
        list.anchoredPosition = Vector2.zero;

        scroll.viewport = viewport;
        scroll.content = list;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped with no inertia, so the position stays within its range and stops as soon as
        // input stops; scrollSensitivity sets the wheel step.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        scroll.scrollSensitivity = 60f;

        scroll.verticalScrollbar = BuildScrollbar(area);
        // AutoHide hides the bar when the cards fit.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return list;
    }

    private static Scrollbar BuildScrollbar(RectTransform area)
    {
        // The track is the Scrollbar's own object, pinned to the right edge of the scroll area
        // over its full height.
        Image trackImage = CodeUIBuilder.CreatePanel(area, "Scrollbar", TrackColor,
            showBorder: false, raycast: true);
        RectTransform track = trackImage.rectTransform;
        track.anchorMin = new Vector2(1f, 0f);
        track.anchorMax = new Vector2(1f, 1f);
        track.pivot = new Vector2(1f, 0.5f);
        track.anchoredPosition = Vector2.zero;
        track.sizeDelta = new Vector2(ScrollbarWidth, 0f);

        // The handle lives in a stretched sliding area, the space the Scrollbar moves and sizes it
        // within.
        RectTransform area2 = CodeUIBuilder.CreateRect(track, "SlidingArea");
        CodeUIBuilder.Stretch(area2);
        Image handleImage = CodeUIBuilder.CreatePanel(area2, "Handle", HandleColor,
            showBorder: true, raycast: true);

        Scrollbar bar = trackImage.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handleImage.rectTransform;
        bar.targetGraphic = handleImage;
        // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
        bar.direction = Scrollbar.Direction.BottomToTop;
        var nav = bar.navigation;
        // Navigation is turned off so pad or keyboard focus never lands on the bar; input
        // scrolling is handled in Update.
        nav.mode = Navigation.Mode.None;
        bar.navigation = nav;
        return bar;
    }

    /// <summary>Scrollable distance of the cards, in pixels; 0 when everything fits.</summary>
    private float ScrollOverflow()
    {
        if (scroll == null || scroll.content == null || scroll.viewport == null)
        {
            return 0f;
        }
        // How much taller the cards are than their viewport: 760 of content in a 600 viewport
        // gives 160.
        return Mathf.Max(0f, scroll.content.rect.height - scroll.viewport.rect.height);
    }

    /// <summary>
    /// Scrolls the cards by held input, plus an optional one-off jump.
    /// </summary>
    /// <param name="intent">-1 = down, 1 = up, 0 = held.</param>
    /// <param name="deltaTime">Unscaled seconds since the last call.</param>
    /// <param name="jump">Normalized offset to add once, e.g. one page.</param>
    internal void ScrollBy(float intent, float deltaTime, float jump = 0f)
    {
        float overflow = ScrollOverflow();
        if (overflow <= 0f)
        {
            return;
        }
        // Full intent moves ScrollSpeed pixels per second.
        float step = Mathf.Clamp(intent, -1f, 1f) * ScrollSpeed * deltaTime / overflow + jump;
        // Held intent is clamped to ±1 and turned from pixels into the normalized range by
        // dividing by overflow: a full hold for 1/60 s over 600 pixels of overflow adds 900/60/600
        // = 0.025, and any jump is added on top.
        if (Mathf.Abs(step) > 0f)
        {
            // Clamp01 keeps the position in range, so overshooting jumps stop exactly at the top
            // or bottom.
            scroll.verticalNormalizedPosition =
                Mathf.Clamp01(scroll.verticalNormalizedPosition + step);
        }
    }

    protected override void Update()
    {
        // Once closing is set the reveal stops animating its lights and ignores scroll input.
        base.Update();
        if (closing)
        {
            return;
        }

        // Lights only exist on unlock cards, which also create the scroll list.
        AnimateShines();

        if (scroll == null)
        {
            return;
        }
        // Intent sums both keys and both sticks; ScrollBy clamps the total to ±1, so opposing
        // inputs cancel and stacked ones go no faster.
        float intent = 0f;
        // Held, not pressed: a long reveal being read at the stick should not need repeated taps.
        KeyBindingManager bindings = KeyBindingManager.Instance;
        if (bindings != null)
        {
            if (bindings.IsHeld(KeyBindingManager.GameAction.NavigateUp))
            {
                intent += 1f;
            }
            if (bindings.IsHeld(KeyBindingManager.GameAction.NavigateDown))
            {
                intent -= 1f;
            }
        }
        Vector2? stick = NavigationInputHelper.GetStickDirection();
        intent += stick.HasValue ? stick.Value.y : 0f;
        intent += NavigationInputHelper.GetRightStickVertical();

        // Paging moves nine tenths of the viewport.
        float overflow = ScrollOverflow();
        // A page in normalized units: a 600-pixel viewport over 1000 pixels of overflow gives
        // 540/1000 = 0.54.
        float page = overflow > 0f
            ? scroll.viewport.rect.height * 0.9f / overflow
            : 0f;
        float jump = 0f;
        if (Input.GetKeyDown(KeyCode.PageUp))
        {
            jump += page;
        }
        if (Input.GetKeyDown(KeyCode.PageDown))
        {
            jump -= page;
        }
        // Home and End are the keyboard's own gesture for top and bottom.
        if (Input.GetKeyDown(KeyCode.Home))
        {
            // ±1 spans the whole range, so after clamping Home reaches the top and End the bottom
            // from any position.
            jump += 1f;
        }
        if (Input.GetKeyDown(KeyCode.End))
        {
            jump -= 1f;
        }

        // Unscaled time keeps scrolling at full speed even when game time is paused or slowed.
        ScrollBy(intent, Time.unscaledDeltaTime, jump);
    }

    /// <summary>
    /// Folds two or more act unlocks into one card, placed where the first act stood.
    /// </summary>
    internal static List<MetaProgression.UnlockInfo> MergeActs(List<MetaProgression.UnlockInfo> unlocks)
    {
        var acts = unlocks.Where(u => u.kind == "NEW ACT").ToList();
        int ActNumber(MetaProgression.UnlockInfo u)
        {
            // The number after the first colon of the id; an id with no colon is parsed whole, and
            // a null or non-numeric id counts as 0.
            string raw = u.id?.Substring(u.id.IndexOf(':') + 1);
            return int.TryParse(raw, out int n) ? n : 0;
        }
        if (acts.Count < 2)
        {
            // Fewer than two acts: the same list instance is returned unchanged.
            return unlocks;
        }
        // Sorted by act number so the names and the first and last act read in play order,
        // whatever order the report used.
        acts = acts.OrderBy(ActNumber).ToList();
        List<string> names = acts.Select(a => a.name).ToList();
        // Names become a spoken list: three acts A, B, C give "A, B and C", two give "A and B".
        string joined = string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        int first = ActNumber(acts[0]);
        int last = ActNumber(acts[acts.Count - 1]);
        // Any missing link in the settings chain gives 0.
        int finalAct = MasterSettings.Instance?.gameBalance?.generalBalance?.finalAct ?? 0;
        string description;
        // Past act 1, one sentence is built: acts 3 and 4 with 4 final read "Runs go on past the
        // Act 2 boss, through <act 3> and into <act 4> and the final boss." Otherwise the acts'
        // own descriptions are joined with spaces.
        if (first > 1)
        {
            description = $"Runs go on past the Act {first - 1} boss, through {string.Join(", ", names.Take(names.Count - 1))} and into " +
                          names[names.Count - 1] + (last == finalAct ? " and the final boss" : string.Empty) + ".";
        }
        else
        {
            description = string.Join(" ", acts.Select(a => a.description));
        }
        // The merged card takes the lowest act's id and source.
        var merged = new MetaProgression.UnlockInfo
        {
            id = acts[0].id,
            kind = "NEW ACTS",
            name = joined,
            description = description,
            source = acts[0].source,
        };
        var result = new List<MetaProgression.UnlockInfo>();
        bool placed = false;
        // Every non-act unlock keeps its place; the merged card replaces the first act in report
        // order and the remaining acts are dropped.
        foreach (MetaProgression.UnlockInfo unlock in unlocks)
        {
            if (unlock.kind != "NEW ACT")
            {
                result.Add(unlock);
            }
            else if (!placed)
            {
                result.Add(merged);
                placed = true;
            }
        }
        return result;
    }

    private void BuildCard(Transform parent, MetaProgression.UnlockInfo unlock, Vector2 topLeft,
        Vector2 size, int index)
    {
        RectTransform card = Panel($"Card{index}", CardColor, new Vector2(0f, 1f), topLeft, size, parent);
        // Text width inside the card, leaving 16 pixels on each side.
        float inner = size.x - 32f;

        // Sigil cards announce their kind and wear the sigil's own colour. Everything else
        // keeps the word it was given.
        string kindLine = unlock.kind;
        Color nameColor = BodyText;
        float nameX = 16f;
        string sigilId = SigilIdOf(unlock);
        if (sigilId != null)
        {
            ActionHeader sigil = GameDatabase.Instance?.GetAction(sigilId);
            nameColor = SigilColor(sigilId);
            // The kind line gains the sigil's kind in upper case, two spaces after the unlock's
            // own kind and tinted like the name.
            kindLine = unlock.kind + "  <color=#" + Hex(nameColor)
                       + ">" + MetaProgression.SigilKind(sigilId).ToUpperInvariant() + "</color>";

            // A stripe down the card, and the sigil's icon beside its name.
            Panel("TypeStripe", nameColor, new Vector2(0f, 1f), Vector2.zero, new Vector2(6f, size.y), card);
            var icon = EventDetailCard.SigilIcon(sigilId, sigil);
            if (icon != null)
            {
                Image iconImage = CodeUIBuilder.CreatePanel(card, "Icon",
                    EventDetailCard.SigilIconColor(sigil), showBorder: false, raycast: false);
                iconImage.sprite = icon;
                iconImage.preserveAspect = true;
                CodeUIBuilder.Place(iconImage.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(16f, -34f), new Vector2(34f, 34f));
                // The name moves right past the 34-pixel icon at 16, to 58, and its width shrinks
                // by the same 42.
                nameX = 58f;
            }
        }

        Text(card, "Kind", kindLine, 18, Gold, TMPro.TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(16f, -10f), new Vector2(inner, 22f));
        // The source uses the same rect as the kind line, right-aligned, so both share the top
        // row.
        if (!string.IsNullOrEmpty(unlock.source))
        {
            // Where the unlock came from, credited in the top right.
            Text(card, "Source", unlock.source, 16, FaintText, TMPro.TextAlignmentOptions.TopRight,
                new Vector2(0f, 1f), new Vector2(16f, -10f), new Vector2(inner, 22f));
        }
        Text(card, "Name", unlock.name, 28, nameColor,
            TMPro.TextAlignmentOptions.TopLeft, new Vector2(0f, 1f),
            new Vector2(nameX, -34f), new Vector2(inner - (nameX - 16f), 34f));
        // Colour tags are stripped so the whole description reads in DimText; text beyond the
        // 60-pixel box ends in an ellipsis.
        TMPro.TMP_Text desc = Text(card, "Description", Plain(unlock.description), 17, DimText,
            TMPro.TextAlignmentOptions.TopLeft, new Vector2(0f, 1f),
            new Vector2(16f, -72f), new Vector2(inner, 60f), wrap: true);
        desc.overflowMode = TMPro.TextOverflowModes.Ellipsis;

        if (unlock.kind == "NEW FEATURE")
        {
            // A feature is framed and a highlight passes over it.
            AddShine(parent, card, size);
        }
    }

    /// <summary>
    /// Frames the card in gold, lets it blink, and sends a slanted highlight across it. The
    /// frame is a separate panel behind the card so the card's own fill stays untouched.
    /// </summary>
    private void AddShine(Transform parent, RectTransform card, Vector2 size)
    {
        // The frame is made in the list beside the card, 4 pixels larger on each side.
        Image frame = CodeUIBuilder.CreatePanel(parent, card.name + "_Shine", Gold,
            showBorder: false, raycast: false);
        CodeUIBuilder.Place(frame.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            card.anchoredPosition + new Vector2(-4f, 4f), size + new Vector2(8f, 8f));
        // Putting the new frame at the card's index moves the card one later, so the frame draws
        // just behind it.
        frame.rectTransform.SetSiblingIndex(card.GetSiblingIndex());

        // The light is confined to the card.
        card.gameObject.AddComponent<RectMask2D>();

        Image light = CodeUIBuilder.CreatePanel(card, "ShineLight",
            new Color(1f, 0.95f, 0.75f, 0.3f), showBorder: false, raycast: false);
        light.sprite = ShineSprite();
        RectTransform band = light.rectTransform;
        // Anchored at the card's left middle; the band is 1.8 times the card's height so the -22
        // degree tilt still covers it top to bottom, and it starts parked at -220.
        band.anchorMin = band.anchorMax = new Vector2(0f, 0.5f);
        band.pivot = new Vector2(0.5f, 0.5f);
        band.sizeDelta = new Vector2(ShineWidth, size.y * 1.8f);
        band.localRotation = Quaternion.Euler(0f, 0f, -22f);
        band.anchoredPosition = new Vector2(-ShineWidth * 2f, 0f);

        // The label is the card's Kind text found by name, so it blinks with the frame; phase
        // staggers each new shine by 0.35 s.
        shines.Add(new Shine
        {
            frame = frame,
            light = band,
            label = card.Find("Kind")?.GetComponent<TMPro.TextMeshProUGUI>(),
            width = size.x,
            phase = shines.Count * 0.35f,
        });
    }

    /// <summary>Blinks each shined card and sweeps its light: one pass every ShinePeriod.</summary>
    private void AnimateShines()
    {
        float t = Time.unscaledTime;
        foreach (Shine s in shines)
        {
            float clock = t + s.phase;
            // A sine wave at BlinkRate cycles per second.
            float blink = Mathf.Sin(clock * BlinkRate * 2f * Mathf.PI);
            // The wave is steepened and clamped: lit is 0 when the sine is below -0.2, 1 above
            // 0.2, and eased between, so each cycle holds on and off for a while.
            float lit = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(blink * 2.5f + 0.5f));
            if (s.frame != null)
            {
                Color c = Gold;
                // The frame's alpha runs from 0.15 when unlit to 1 when lit.
                c.a = Mathf.Lerp(0.15f, 1f, lit);
                s.frame.color = c;
            }
            if (s.label != null)
            {
                s.label.color = Color.Lerp(Gold, Color.white, lit);
            }
            if (s.light != null)
            {
                // Time into the current period over the sweep length: 0.375 s in gives 0.5, the
                // middle; past 0.75 s the value exceeds 1 and the band waits at the start until
                // the period wraps.
                float sweep = Mathf.Repeat(clock, ShinePeriod) / ShineSweep;
                float x = sweep <= 1f
                    ? Mathf.Lerp(-ShineWidth * 2f, s.width + ShineWidth * 2f, Mathf.SmoothStep(0f, 1f, sweep))
                    : -ShineWidth * 2f;
                s.light.anchoredPosition = new Vector2(x, 0f);
            }
        }
    }

    private struct Shine
    {
        public Image frame;
        public RectTransform light;
        public TMPro.TextMeshProUGUI label;
        public float width;
        public float phase;
    }

    /// <summary>A white streak with soft edges across its length, tinted at the draw.</summary>
    private static Sprite ShineSprite()
    {
        // Built once and reused by every shine.
        if (shineSprite != null)
        {
            return shineSprite;
        }
        // A 64 by 4 strip; alpha follows sin² along the length, near 0 at the ends and near 255 in
        // the middle, and every row is the same.
        const int length = 64;
        const int breadth = 4;
        var tex = new Texture2D(length, breadth, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // DontSave keeps the runtime texture and sprite out of scene saving and unloading.
        tex.hideFlags = HideFlags.DontSave;
        var pixels = new Color32[length * breadth];
        for (int x = 0; x < length; x++)
        {
            float edge = Mathf.Sin(Mathf.PI * (x + 0.5f) / length);
            byte alpha = (byte)Mathf.RoundToInt(255f * edge * edge);
            for (int y = 0; y < breadth; y++)
            {
                pixels[y * length + x] = new Color32(255, 255, 255, alpha);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        shineSprite = Sprite.Create(tex, new Rect(0f, 0f, length, breadth), new Vector2(0.5f, 0.5f));
        shineSprite.hideFlags = HideFlags.DontSave;
        return shineSprite;
    }

    /// <summary>The sigil id behind a card, or null for any other unlock.</summary>
    private static string SigilIdOf(MetaProgression.UnlockInfo unlock)
    {
        const string Prefix = "sigil:";
        // Case-sensitive match on the prefix; "sigil:" plus a name gives the name, and a null
        // unlock, null id or other prefix gives null.
        return unlock != null && unlock.id != null && unlock.id.StartsWith(Prefix, StringComparison.Ordinal)
            ? unlock.id.Substring(Prefix.Length)
            : null;
    }

    /// <summary>A sigil's banner colour for a card, at full strength.</summary>
    internal static Color SigilColor(string sigilId)
    {
        Color c = EventDetailCard.SigilNameColor(GameDatabase.Instance?.GetAction(sigilId));
        // Alpha is forced to 1, whatever the banner colour carried.
        c.a = 1f;
        return c;
    }

    /// <summary>Strips rich-text colour tags from a description.</summary>
    private static string Plain(string text)
    {
        // Null or empty gives an empty string; only opening and closing colour tags are removed,
        // other rich-text tags stay.
        return string.IsNullOrEmpty(text)
            ? string.Empty
            : Regex.Replace(text, "<color[^>]*>|</color>", string.Empty);
    }

    /// <summary>With nothing newly earned, show the next rank and the closest locked jobs.</summary>
    internal static string NextUpText(RunSummaryReport report)
    {
        var lines = new List<string>();
        // At most the first three job gains are considered.
        foreach (MetaProgression.MasteryGain gain in report.masteryGains.Take(3))
        {
            // The rank reached indexes the job's locked sigils; when it is past the end of that
            // list the job gets no line.
            int rank = MetaProgression.RankFor(gain.jpAfter);
            IReadOnlyList<string> locked = MetaProgression.LockedSigilsOf(gain.jobId);
            // Colour the Sigil name so the player sees which unlock the next rank buys.
            if (rank < locked.Count)
            {
                lines.Add($"{gain.jobName}: {NextRankText(gain.jpAfter)} unlocks "
                          + $"<color=#{Hex(SigilColor(locked[rank]))}>"
                          + $"{MetaProgression.SigilName(locked[rank])}</color>.");
            }
        }
        // Then up to two lines about the nearest locked jobs.
        foreach (string line in MetaProgression.ClosestLockedJobs(2))
        {
            lines.Add(line);
        }
        // Entries are separated by a blank line; with none the result is an empty string.
        return string.Join("\n\n", lines);
    }

    private IEnumerator FillBars()
    {
        // Let the player see the empty bars before they fill.
        float wait = 0.25f;
        // Counts down a quarter second in unscaled time before anything moves.
        while (wait > 0f)
        {
            wait -= Time.unscaledDeltaTime;
            yield return null;
        }
        float t = 0f;
        while (t < FillDuration)
        {
            t += Time.unscaledDeltaTime;
            // Eased progress; the clamp keeps k at 1 once t passes FillDuration on the last frame.
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / FillDuration));
            foreach (BarAnim bar in bars)
            {
                // Bars whose Image has gone are skipped.
                if (bar.fill != null)
                {
                    CodeUIBuilder.SetBarFill(bar.fill, Mathf.Lerp(bar.from, bar.to, k));
                }
            }
            yield return null;
        }
        // Each bar is set exactly to its target after the loop.
        foreach (BarAnim bar in bars)
        {
            if (bar.fill != null)
            {
                CodeUIBuilder.SetBarFill(bar.fill, bar.to);
            }
        }
    }

    private struct BarAnim
    {
        public Image fill;
        public float from;
        public float to;
    }

    protected override void OnClosing()
    {
        // Unlocks are marked seen when the reveal starts closing.
        ProfileService.MarkUnlocksSeen();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Clears the slot only if it still points at this reveal.
        if (instance == this)
        {
            instance = null;
        }
    }
}
