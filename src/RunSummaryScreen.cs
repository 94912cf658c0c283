/*
 * Builds and presents an end-of-run results screen on its own canvas: a header, a left column of
 * run statistics, a right column showing either the final foe (on victory) or the cause of death,
 * a centre party column with animated JP bars, and a row of action buttons. Build is the entry
 * point; it lays everything out once, adds a fallback exit when no button was created, and starts
 * PresentRoutine. PresentRoutine waits out a held Confirm, disables other scene input, hands
 * cursor focus to this screen, fades in and fills the bars. Exit buttons go through Fire, which
 * accepts a press only after the fade and only once until Rearm. Release stops the routine and
 * returns any focus this screen took.
 */
using System;
using UnityEngine;

public class RunSummaryScreen : MonoBehaviour
{
    /// <summary>
    /// Canvas order for the screen itself; the collection overlay and unlock reveal use
    /// OverlaySortingOrder, which is higher, so they draw above it.
    /// </summary>
    private const int SortingOrder = 3000;
    public const int OverlaySortingOrder = 3100;
    /// <summary>
    /// Public alias so other code can read the screen's sorting order while the constant itself
    /// stays private.
    /// </summary>
    public const int SortingOrderValue = SortingOrder;
    /// <summary>
    /// Both durations are unscaled seconds. PresentRoutine runs for the longer one (0.6 s), so the
    /// bars keep filling after the fade has finished.
    /// </summary>
    private const float FadeDuration = 0.35f;
    private const float BarFillDuration = 0.6f;
    /// <summary>
    /// Content is laid out at this design size and then scaled uniformly by BuildInternal, down
    /// only and never up.
    /// </summary>
    private const float DesignWidth = 1920f;
    private const float DesignHeight = 1080f;
    /// <summary>
    /// Shared top offset of all three columns, measured down from the content's top edge.
    /// </summary>
    private const float ColumnTop = -196f;
    private const float ButtonRowY = 76f;
    /// <summary>
    /// Also reused as the height of an empty party panel and as the width taken off stat labels in
    /// AddStatLine.
    /// </summary>
    private const float ButtonRowReserve = 150f;
    private const float SideColumnWidth = 450f;
    private const float SideColumnHeight = 430f;
    private const float CentreColumnWidth = 860f;
    private const float PanelPadding = 26f;
    /// <summary>
    /// Caps the spacing between party rows so a small party does not spread across the whole
    /// column.
    /// </summary>
    private const float MaxRowStride = 96f;
    private const int MaxEnemyLines = 6;

    /// <summary>
    /// Fixed text tints that do not come from ColorSettings: body values, labels and headings, and
    /// faint notes.
    /// </summary>
    private static readonly Color BodyText = new Color(0.88f, 0.88f, 0.84f, 1f);
    private static readonly Color DimText = new Color(0.66f, 0.66f, 0.63f, 1f);
    private static readonly Color FaintText = new Color(0.48f, 0.48f, 0.46f, 1f);

    private Canvas canvas;
    private CanvasGroup canvasGroup;
    private RectTransform content;
    /// <summary>
    /// True only after RegisterNavigation has pushed focus, so Release undoes only what was
    /// actually done.
    /// </summary>
    private bool focusPushed;
    /// <summary>
    /// Guards Build so a second call does nothing, even when the first build failed.
    /// </summary>
    private bool built;
    private RunSummaryReport shownReport;
    /// <summary>
    /// actionTaken and presented together gate Fire and OpenCollection: input counts only once the
    /// fade is done and no exit has fired yet.
    /// </summary>
    private bool actionTaken;
    private bool presented;
    /// <summary>
    /// Buttons in left-to-right order. They become the navigator's hover targets, the first one is
    /// focused by default, and a non-empty list tells EnsureEscapeHatch that no fallback is needed.
    /// </summary>
    private readonly System.Collections.Generic.List<MonoBehaviour> navTargets = new System.Collections.Generic.List<MonoBehaviour>();
    /// <summary>
    /// Filled during layout with each party row's fill image and target fraction; PresentRoutine
    /// animates every entry from empty to its target.
    /// </summary>
    private readonly System.Collections.Generic.List<BarAnim> bars = new System.Collections.Generic.List<BarAnim>();

    /// <summary>
    /// Public form of the same stand-down that RegisterNavigation performs. Any exception is logged
    /// instead of thrown, so the caller carries on.
    /// </summary>
    public static void StandDownForSummary()
    {
        try
        {
            StandDownBattleNavigator();
            StandDownSceneInputListeners();
        }
        catch (Exception e)
        {
            Debug.LogError($"[RunSummaryScreen] Stand-down failed: {e}");
        }
    }

    /// <summary>
    /// Pairs a bar's fill image with the fraction (0 to 1) it should reach at the end of the
    /// animation.
    /// </summary>
    private struct BarAnim
    {
        public UnityEngine.UI.Image fill;
        public float target;
    }

    /// <summary>
    /// built is set before layout starts, so a throwing build is never retried. A null report is
    /// swapped for an empty one for layout only, and any layout exception is logged. The fallback
    /// exit and the present routine then run in every case.
    /// </summary>
    public void Build(RunSummaryReport report, Action onRetrySeed, Action onNewRun, Action onMainMenu)
    {
        if (built)
        {
            return;
        }
        built = true;
        // Keeps the report exactly as passed, which may be null; PresentRoutine later hands it to
        // UnlockRevealScreen.
        shownReport = report;

        try
        {
            BuildInternal(report ?? new RunSummaryReport(), onRetrySeed, onNewRun, onMainMenu);
        }
        catch (Exception e)
        {
            Debug.LogError($"[RunSummaryScreen] Build failed: {e}");
        }

        // Runs after a failed build too, so the player still gets at least one way off the screen.
        EnsureEscapeHatch(onMainMenu);
        StartCoroutine(PresentRoutine());
    }

    /// <summary>
    /// Stopping coroutines first means that, if PresentRoutine had not yet registered navigation,
    /// focus is never pushed after release.
    /// </summary>
    public void Release()
    {
        StopAllCoroutines();
        if (!focusPushed)
        {
            return;
        }
        // The flag is cleared before the navigator checks, so a second Release, or one made after
        // the navigator is gone, does nothing.
        focusPushed = false;
        if (!FieldCursorNavigator.HasInstance)
        {
            return;
        }
        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
        {
            return;
        }
        // Hover targets are cleared before focus is released, so the navigator is not left
        // pointing at this screen's buttons.
        navigator.SetHoverTargets(null);
        navigator.ReleaseFocusOwnedBy(this);
    }

    private void BuildInternal(RunSummaryReport report, Action onRetrySeed, Action onNewRun, Action onMainMenu)
    {
        // An event system must exist before any buttons are created, or they cannot receive
        // pointer input.
        CodeUIBuilder.EnsureEventSystem();
        canvas = CodeUIBuilder.CreateCanvas(transform, "RunSummaryCanvas", SortingOrder);
        canvasGroup = canvas.gameObject.AddComponent<CanvasGroup>();
        // The whole canvas starts invisible; PresentRoutine raises alpha to 1.
        canvasGroup.alpha = 0f;

        // colors may be null. Every colour lookup goes through Pick with a hard-coded fallback, so
        // layout never depends on settings being present.
        var colors = MasterSettings.Instance?.colorSettings;

        Color backdrop = new Color(0f, 0f, 0f, 0.90f);
        // The backdrop is created before Content, so it sits behind every column and button.
        var backdropImage = CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", backdrop, true, true);
        CodeUIBuilder.AddHoverBlocker(backdropImage);

        content = CodeUIBuilder.CreateRect(canvas.transform, "Content");
        CodeUIBuilder.Place(content,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero,
            new Vector2(DesignWidth, DesignHeight));
        // Example: a reference of 1280x720 gives min(1, 0.667, 0.667) = 0.667. A reference of
        // 2560x1440 gives 1, because the 1f term blocks upscaling.
        Vector2 reference = CanvasReferenceSize();
        float scale = Mathf.Min(1f, reference.x / DesignWidth, reference.y / DesignHeight);
        content.localScale = new Vector3(scale, scale, 1f);

        BuildHeader(report, colors);
        BuildRunSummaryColumn(report, colors);
        // Only a victory gets the final-foe column. A run lost in the rift without the victory
        // flag falls through to the cause-of-death column.
        if (report.victory)
        {
            BuildFinalFoeColumn(report, colors);
        }
        else
        {
            BuildCauseOfDeathColumn(report, colors);
        }
        BuildPartyColumn(report, colors);
        BuildButtonRow(colors, onRetrySeed, onNewRun, onMainMenu);
    }

    private void BuildHeader(RunSummaryReport report, ColorSettings colors)
    {
        // trueEnding only matters when victory or lostInRift is set. Victory plus trueEnding reads
        // TRUE VICTORY; lostInRift alone reads LOST IN THE RIFT; neither flag reads RUN OVER in
        // the game-over red.
        var title = CodeUIBuilder.CreateText(content, "Title",
            report.victory || report.lostInRift
                ? (report.trueEnding ? "TRUE VICTORY" : (report.lostInRift ? "LOST IN THE RIFT" : "VICTORY"))
                : "RUN OVER",
            72f,
            report.victory || report.lostInRift ? Pick(colors?.nearMissColor, new Color(1f, 0.82f, 0.20f, 1f)) : Pick(colors?.gameOverTitleColor, new Color(0.9f, 0.2f, 0.2f, 1f)),
            TMPro.TextAlignmentOptions.Center);
        CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -46f), new Vector2(1500f, 88f));

        string subtitle = report.victory
            ? $"Act {report.act} cleared  -  Floor {report.floor}"
            : $"Act {report.act}  -  Floor {report.floor}";
        // The layer position appears only on non-victory runs with a known boss layer. Both values
        // are zero-based, so mapLayer 2 with bossLayer 5 shows Layer 3 / 6.
        if (report.bossLayer >= 0 && !report.victory)
        {
            subtitle += $"  -  Layer {report.mapLayer + 1} / {report.bossLayer + 1}";
        }
        if (report.lostInRift)
        {
            subtitle += $"  -  The run was already won";
        }
        if (report.ascension > 0)
        {
            // The ascension label is prepended last so it leads the line, ahead of every other
            // part.
            subtitle = Ascension.Label(report.ascension) + "  -  " + subtitle;
        }
        // The gold colour is turned into a hex string for TMP rich-text tags. The previous best is
        // shown only when it is positive, for example (best was 7).
        if (report.isDeepestRunYet && report.floor > 0)
        {
            string gold = ColorUtility.ToHtmlStringRGB(Pick(colors?.nearMissColor, new Color(1f, 0.82f, 0.20f, 1f)));
            subtitle += report.previousBestFloor > 0
                ? $"  -  <color=#{gold}>DEEPEST RUN YET</color> <color=#{gold}>(best was {report.previousBestFloor})</color>"
                : $"  -  <color=#{gold}>DEEPEST RUN YET</color>";
        }
        var sub = CodeUIBuilder.CreateText(content, "Subtitle", subtitle, 28f, DimText, TMPro.TextAlignmentOptions.Center);
        CodeUIBuilder.Place(sub.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -140f), new Vector2(1500f, 38f));
    }

    private void BuildRunSummaryColumn(RunSummaryReport report, ColorSettings colors)
    {
        // Left column, anchored to the top-left corner and inset 70 px.
        Transform panel = CreateColumnPanel("RunSummaryPanel", colors,
            new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(70f, ColumnTop), new Vector2(SideColumnWidth, SideColumnHeight));

        // 450 - 2 * 26 = 398 px of usable width inside the panel.
        float inner = SideColumnWidth - PanelPadding * 2f;
        CreateHeading(panel, "RUN SUMMARY", inner);

        // y is a running cursor below the heading; each AddStatLine moves it down by its stride,
        // 44 px by default.
        float y = -74f;
        AddStatLine(panel, "Battles won", report.battlesWon.ToString(), inner, ref y);
        AddStatLine(panel, "Time", report.runTimeText, inner, ref y);
        AddStatLine(panel, "Gold held", report.gold.ToString(), inner, ref y);
        AddStatLine(panel, "EXP earned", report.totalExp.ToString(), inner, ref y);
        AddStatLine(panel, "JP earned", report.totalJp.ToString(), inner, ref y);
        // The run number appears only when a positive play count exists; otherwise the row is
        // skipped and later rows move up.
        if (report.runsPlayed > 0)
        {
            AddStatLine(panel, "Run", $"#{report.runsPlayed}", inner, ref y);
        }
        // The discovery count is tinted only when above zero. A null colour leaves AddStatLine on
        // BodyText.
        AddStatLine(panel, "New discoveries", report.newDiscoveries.ToString(), inner, ref y, 44f,
            report.newDiscoveries > 0 ? Pick(colors?.jpTextColor, new Color(0.78f, 0.92f, 0.6f, 1f)) : (Color?)null);

        // The seed is pinned to the panel's bottom edge, independent of the y cursor, and cut with
        // an ellipsis when it is too long.
        if (!string.IsNullOrEmpty(report.seed))
        {
            var seedText = CodeUIBuilder.CreateText(panel, "Seed", "seed " + report.seed, 17f, FaintText, TMPro.TextAlignmentOptions.BottomLeft);
            seedText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            seedText.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            CodeUIBuilder.Place(seedText.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(PanelPadding, 20f), new Vector2(inner, PanelPadding));
        }
    }

    private void BuildCauseOfDeathColumn(RunSummaryReport report, ColorSettings colors)
    {
        // Right column, mirrored from the left one: anchored top-right and inset 70 px.
        Transform panel = CreateColumnPanel("CauseOfDeathPanel", colors,
            new Vector2(1f, 1f), new Vector2(1f, 1f),
            new Vector2(-70f, ColumnTop), new Vector2(SideColumnWidth, SideColumnHeight));

        float inner = SideColumnWidth - PanelPadding * 2f;
        CreateHeading(panel, "CAUSE OF DEATH", inner);

        float y = -76f;
        // Up to 82 px of wrapped text is allowed for the killer's name; the cursor then drops 88
        // px.
        var killer = CodeUIBuilder.CreateText(panel, "Killer", report.causeOfDeath, 34f, Pick(colors?.expTextColor, new Color(0.62f, 0.84f, 1f, 1f)), TMPro.TextAlignmentOptions.TopLeft);
        killer.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(killer.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y), new Vector2(inner, 82f));
        y -= 88f;

        if (report.hasFinalFightRecord)
        {
            var percent = CodeUIBuilder.CreateText(panel, "EnemyHp",
                $"Left standing at {report.enemyHpRemainingPercent}% HP",
                22f, BodyText, TMPro.TextAlignmentOptions.TopLeft);
            CodeUIBuilder.Place(percent.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y), new Vector2(inner, 28f));
            y -= 36f;
        }

        if (report.nearMiss)
        {
            Color miss = Pick(colors?.nearMissColor, new Color(1f, 0.82f, 0.20f, 1f));
            var nearMiss = CodeUIBuilder.CreateText(panel, "NearMiss", "SO CLOSE.", 30f, miss, TMPro.TextAlignmentOptions.TopLeft);
            CodeUIBuilder.Place(nearMiss.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y), new Vector2(inner, 36f));
            y -= 38f;
            var nearMissDetail = CodeUIBuilder.CreateText(panel, "NearMissDetail", "One more turn and this run was yours.", 21f, miss, TMPro.TextAlignmentOptions.TopLeft);
            CodeUIBuilder.Place(nearMissDetail.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y), new Vector2(inner, 54f));
            y -= 60f;
        }

        Color hp = Pick(colors?.hpTextColor, new Color(1f, 0.48f, 0.44f, 1f));
        // SideColumnHeight + y is the height left in the panel. With no fight record and no near
        // miss, y is -164, so (430 - 164 - 12) / 30 = 8.47, floored to 8 and clamped to 6. With
        // both blocks shown, y is -298, so 120 / 30 = 4 rows.
        int enemyRows = Mathf.Clamp(Mathf.FloorToInt((SideColumnHeight + y - 12f) / 30f), 0, MaxEnemyLines);
        int shown = 0;
        foreach (var enemy in report.enemies)
        {
            if (shown >= enemyRows)
            {
                break;
            }
            RectTransform row = CodeUIBuilder.CreateRect(panel, $"Enemy{shown}");
            CodeUIBuilder.Place(row, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y), new Vector2(inner, PanelPadding));
            var name = CodeUIBuilder.CreateText(row, "Name", enemy.name, 20f, hp, TMPro.TextAlignmentOptions.Left);
            name.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            name.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            // The name leaves 130 px on the right for the HP text, which is 126 px wide and
            // right-aligned.
            CodeUIBuilder.Place(name.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(inner - 130f, PanelPadding));
            // Ceiling rounding keeps a nearly dead enemy at 0.2 HP shown as 1 rather than 0.
            var hpText = CodeUIBuilder.CreateText(row, "Hp", $"{Mathf.CeilToInt(enemy.currHp)}/{Mathf.CeilToInt(enemy.maxHp)}", 20f, hp, TMPro.TextAlignmentOptions.Right);
            hpText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            CodeUIBuilder.Place(hpText.rectTransform, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(126f, PanelPadding));
            y -= 30f;
            shown++;
        }
        // The placeholder appears only when no enemy row was drawn and no HP-percent line was
        // shown either.
        if (shown == 0 && !report.hasFinalFightRecord)
        {
            var unknown = CodeUIBuilder.CreateText(panel, "NoRecord", "No record of the final fight.", 20f, FaintText, TMPro.TextAlignmentOptions.TopLeft);
            CodeUIBuilder.Place(unknown.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y), new Vector2(inner, 28f));
        }
    }

    private void BuildFinalFoeColumn(RunSummaryReport report, ColorSettings colors)
    {
        // Takes the same right-hand slot that the cause-of-death column uses on a loss.
        Transform panel = CreateColumnPanel("FinalFoePanel", colors,
            new Vector2(1f, 1f), new Vector2(1f, 1f),
            new Vector2(-70f, ColumnTop), new Vector2(SideColumnWidth, SideColumnHeight));

        float inner = SideColumnWidth - PanelPadding * 2f;
        CreateHeading(panel, "FINAL FOE", inner);

        float y = -76f;
        var boss = CodeUIBuilder.CreateText(panel, "Boss", report.finalBossName, 34f, Pick(colors?.expTextColor, new Color(0.62f, 0.84f, 1f, 1f)), TMPro.TextAlignmentOptions.TopLeft);
        boss.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(boss.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y), new Vector2(inner, 82f));
        y -= 88f;

        // trueEnding is checked before wonRun, so a true ending always gets the sealed-Rift
        // wording.
        string defeated = report.trueEnding ? "Defeated. The Rift is sealed."
            : report.wonRun ? "Defeated. The run is won." : "Defeated. The expedition is complete.";
        var defeatedText = CodeUIBuilder.CreateText(panel, "Defeated", defeated, 22f, BodyText, TMPro.TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Place(defeatedText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y), new Vector2(inner, 28f));
        // The cursor drops 60 px below a 28 px line, leaving a gap before the optional lines.
        y -= 60f;

        if (report.runsWon > 0)
        {
            AddStatLine(panel, "Runs won", report.runsWon.ToString(), inner, ref y, 44f, Pick(colors?.nearMissColor, new Color(1f, 0.82f, 0.20f, 1f)));
        }

        if (report.unlockedAscension > 0)
        {
            // LayerAt may return null. In that case only the UNLOCKED line is shown, without the
            // rule text.
            Ascension.Layer layer = Ascension.LayerAt(report.unlockedAscension);
            // PanelPadding doubles as the font size here (26).
            var unlocked = CodeUIBuilder.CreateText(panel, "AscensionUnlocked",
                $"{Ascension.Label(report.unlockedAscension).ToUpperInvariant()} UNLOCKED",
                PanelPadding, Pick(colors?.nearMissColor, new Color(1f, 0.82f, 0.20f, 1f)), TMPro.TextAlignmentOptions.TopLeft);
            CodeUIBuilder.Place(unlocked.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(PanelPadding, y), new Vector2(inner, 32f));
            y -= 36f;
            if (layer != null)
            {
                var rule = CodeUIBuilder.CreateText(panel, "AscensionUnlockedLayer",
                    layer.name + ": " + layer.description, 20f, BodyText,
                    TMPro.TextAlignmentOptions.TopLeft);
                // Rule text wraps inside a 110 px box, unlike most single-line fields on this
                // screen.
                rule.textWrappingMode = TMPro.TextWrappingModes.Normal;
                CodeUIBuilder.Place(rule.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(PanelPadding, y), new Vector2(inner, 110f));
            }
        }
    }

    private void BuildPartyColumn(RunSummaryReport report, ColorSettings colors)
    {
        int count = report.members.Count;
        float header = 72f;
        // 860 - 52 = 808 px of usable row width.
        float inner = CentreColumnWidth - PanelPadding * 2f;
        float available = 734f;
        // 734 - 72 = 662 px are shared by the rows. Four members would get 165.5, capped to 96;
        // eight get 82.75. Height is header + count * stride, so four members give a 456 px panel,
        // and an empty party gives 150.
        float stride = count > 0 ? Mathf.Min(MaxRowStride, (available - header) / count) : 0f;
        // Each row is drawn 8 px shorter than its stride, but never below 28 px.
        float rowHeight = Mathf.Max(28f, stride - 8f);
        float height = count > 0 ? header + count * stride : ButtonRowReserve;

        Transform panel = CreateColumnPanel("PartyPanel", colors,
            new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, ColumnTop), new Vector2(CentreColumnWidth, height));

        CreateHeading(panel, "THE PARTY", inner);

        if (count == 0)
        {
            var none = CodeUIBuilder.CreateText(panel, "NoParty", "No party data recorded.", 22f, FaintText, TMPro.TextAlignmentOptions.TopLeft);
            CodeUIBuilder.Place(none.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, -74f), new Vector2(inner, 30f));
            return;
        }

        // Font and line scale for the rows. A rowHeight of 88 gives 1; eight members (74.75) give
        // 0.85; twenty members hit the 28 px floor, and 0.32 is clamped up to 0.6.
        float scale = Mathf.Clamp(rowHeight / 88f, 0.6f, 1f);
        for (int i = 0; i < count; i++)
        {
            var member = report.members[i];
            BuildPartyRow(panel, member, i, inner, header, stride, rowHeight, scale, colors);
        }
    }

    private void BuildPartyRow(Transform panel, RunSummaryReport.MemberLine member, int index, float inner,
        float headerBlock, float stride, float rowHeight, float u, ColorSettings colors)
    {
        RectTransform row = CodeUIBuilder.CreateRect(panel, $"Member{index}");
        // Rows start 64 px below the panel top, then step down by stride: index 2 with stride 96
        // sits at -256.
        float top = -(headerBlock - 8f) - index * stride;
        CodeUIBuilder.Place(row, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, top), new Vector2(inner, rowHeight));

        Color expColor = Pick(colors?.expTextColor, new Color(0.62f, 0.84f, 1f, 1f));
        Color hpColor = Pick(colors?.hpTextColor, new Color(1f, 0.48f, 0.44f, 1f));
        // Members still standing at the end use the EXP colour; fallen members use the HP colour.
        Color nameColor = member.aliveAtWipe ? expColor : hpColor;

        var name = CodeUIBuilder.CreateText(row, "Name", member.name, PanelPadding * u, nameColor, TMPro.TextAlignmentOptions.TopLeft);
        name.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        name.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(name.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(inner - 200f, 30f * u));
        // WriteNameLine sets the name text, so the NEW tag has to be appended after it.
        Epithets.WriteNameLine(name, member.name, member.epithet);
        if (member.epithet != null && member.epithetIsNew)
        {
            name.text += "  <size=80%>NEW</size>";
        }

        // A member who was not in the battle is shown as RESERVE whatever the alive flag says.
        string status = !member.wasInBattle ? "RESERVE" :
            (member.aliveAtWipe ? "STOOD" : "FELL");
        Color statusColor = !member.wasInBattle ? DimText :
            (member.aliveAtWipe ? expColor : hpColor);
        var statusText = CodeUIBuilder.CreateText(row, "Status", status, 19f * u, statusColor, TMPro.TextAlignmentOptions.TopRight);
        statusText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(statusText.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(196f, 30f * u));

        var line = CodeUIBuilder.CreateText(row, "Detail",
            $"{member.jobName}  JL {member.jobLevel}   -   LV {member.level}   -   {member.personalityName}",
            19f * u, DimText, TMPro.TextAlignmentOptions.TopLeft);
        line.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        line.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(line.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -30f * u), new Vector2(inner, PanelPadding * u));

        float barY = -60f * u;
        // With inner 808 the bar is 508 px wide; 120 px is the floor for narrow columns.
        float barWidth = Mathf.Max(120f, inner - 300f);
        Color barBack = Pick(colors?.bottomMenuColor, new Color(0.05f, 0.05f, 0.07f, 1f));
        Color barFill = Pick(colors?.jpBarColor, new Color(0.55f, 0.82f, 0.35f, 1f));
        var fillBar = CodeUIBuilder.CreateBar(row, "JpBar", new Vector2(barWidth, 12f * u), WithAlpha(barBack, 0.9f), barFill, out UnityEngine.UI.Image fillImage);
        CodeUIBuilder.Place(fillBar, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, barY), new Vector2(barWidth, 12f * u));
        // Bars start empty. The target is clamped to 0..1 and recorded for PresentRoutine, which
        // animates the fill.
        CodeUIBuilder.SetBarFill(fillImage, 0f);
        bars.Add(new BarAnim { fill = fillImage, target = Mathf.Clamp01(member.jpFraction) });

        // With no JP requirement, a dash is shown instead of a progress fraction.
        string jpText = member.jpNeeded > 0
            ? $"{member.jpCurrent}/{member.jpNeeded} JP to JL {member.nextJobLevel}"
            : "-";
        var caption = CodeUIBuilder.CreateText(row, "JpCaption", jpText, 17f * u, Pick(colors?.jpTextColor, new Color(0.78f, 0.92f, 0.6f, 1f)), TMPro.TextAlignmentOptions.TopLeft);
        caption.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        caption.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        // The caption starts 16 px right of the bar and fills the rest of the row width.
        CodeUIBuilder.Place(caption.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(barWidth + 16f, barY + 6f * u), new Vector2(inner - barWidth - 16f, PanelPadding * u));
    }

    private void BuildButtonRow(ColorSettings colors, Action onRetrySeed, Action onNewRun, Action onMainMenu)
    {
        Color bg = WithAlpha(Pick(colors?.topMenuColor, new Color(0.13f, 0.13f, 0.17f, 1f)), 0.96f);
        Color highlight = WithAlpha(Pick(colors?.pendingSelectionColor, new Color(0.85f, 0.68f, 0.25f, 1f)), 1f);
        const float buttonHeight = 68f;
        Vector2 size = new Vector2(300f, buttonHeight);

        // With the collection available there are four 300 px buttons at ±165 and ±495 (330 px
        // apart); otherwise three at -330, 0 and 330. Creation order fixes the left-to-right order
        // of navTargets.
        if (CollectionLogGateway.CanOpen)
        {
            AddButton("RetrySeedButton", "RETRY SEED", -495f, size, bg, highlight, onRetrySeed);
            AddButton("NewRunButton", "NEW RUN", -165f, size, bg, highlight, onNewRun);
            // Opening the encyclopedia does not leave the screen, so it is not wrapped in Fire and
            // can be pressed repeatedly.
            AddButton("CollectionButton", "ENCYCLOPEDIA", 165f, size, bg, highlight, OpenCollection, exitsScreen: false);
            AddButton("MainMenuButton", "MAIN MENU", 495f, size, bg, highlight, onMainMenu);
        }
        else
        {
            AddButton("RetrySeedButton", "RETRY SEED", -330f, size, bg, highlight, onRetrySeed);
            AddButton("NewRunButton", "NEW RUN", 0f, size, bg, highlight, onNewRun);
            AddButton("MainMenuButton", "MAIN MENU", 330f, size, bg, highlight, onMainMenu);
        }
        // Every created button's rect goes to NesWindow.Behind, which builds the command window
        // behind the row.
        RectTransform[] backing = new RectTransform[navTargets.Count];
        for (int i = 0; i < navTargets.Count; i++)
        {
            backing[i] = (RectTransform)navTargets[i].transform;
        }
        NesWindow.Behind(backing, 12f, "CommandWindow");
    }

    private void AddButton(string name, string label, float x, Vector2 size,
                           Color background, Color highlight, Action action, bool exitsScreen = true)
    {
        // Exit actions are wrapped so that they pass the presented and actionTaken gate in Fire.
        Action wrapped = exitsScreen ? () => Fire(action) : action;
        var button = CodeUIBuilder.CreateButton(content, name, label, size, PanelPadding,
            background, highlight, Color.white, wrapped);
        // A button that failed to create is left out of navTargets. If none succeed,
        // EnsureEscapeHatch adds the fallback.
        if (button == null)
        {
            return;
        }
        // The anchor is the bottom centre and the pivot is the middle, so ButtonRowY is the button
        // centre's height above the content's bottom edge.
        CodeUIBuilder.Place((RectTransform)button.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f),
            new Vector2(x, ButtonRowY), size);
        navTargets.Add(button);
    }

    private void OpenCollection()
    {
        // Same gate as Fire, but it does not set actionTaken, so the overlay can be opened more
        // than once.
        if (!presented || actionTaken)
        {
            return;
        }
        CollectionLogGateway.OpenOverlay?.Invoke(OverlaySortingOrder, null);
    }

    private void Fire(Action action)
    {
        if (!presented || actionTaken)
        {
            return;
        }
        // actionTaken is set before invoking, so a repeat press or a re-entrant call is ignored. A
        // null action still uses up the single press.
        actionTaken = true;
        action?.Invoke();
    }

    public void Rearm()
    {
        // Clears only the one-shot flag, so the next exit press is accepted again; presented stays
        // as it was.
        actionTaken = false;
    }

    private void EnsureEscapeHatch(Action onMainMenu)
    {
        // Any existing button means the normal layout produced an exit, so nothing is added.
        if (navTargets.Count > 0)
        {
            return;
        }
        try
        {
            CodeUIBuilder.EnsureEventSystem();
            // Only pieces that are missing are created. A Content made here is stretched to the
            // canvas instead of sized and scaled to the design resolution.
            if (canvas == null)
            {
                canvas = CodeUIBuilder.CreateCanvas(transform, "RunSummaryCanvas", SortingOrder);
            }
            if (canvasGroup == null)
            {
                canvasGroup = canvas.gameObject.AddComponent<CanvasGroup>();
            }
            if (content == null)
            {
                content = CodeUIBuilder.CreateRect(canvas.transform, "Content");
                CodeUIBuilder.Stretch(content);
            }

            // A fixed title and a single MAIN MENU button are drawn over whatever partial layout
            // exists.
            var title = CodeUIBuilder.CreateText(content, "FallbackTitle", "RUN OVER", 64f, Color.white, TMPro.TextAlignmentOptions.Center);
            CodeUIBuilder.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 60f), new Vector2(900f, 90f));

            Vector2 size = new Vector2(300f, 68f);
            var back = CodeUIBuilder.CreateButton(content, "MainMenuButton", "MAIN MENU", size, PanelPadding,
                new Color(0.13f, 0.13f, 0.17f, 0.96f), new Color(0.85f, 0.68f, 0.25f, 1f), Color.white,
                () => Fire(onMainMenu));
            CodeUIBuilder.Place((RectTransform)back.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -60f), size);
            navTargets.Add(back);
        }
        catch (Exception e)
        {
            Debug.LogError($"[RunSummaryScreen] Could not build the fallback exit: {e}");
        }
    }

    /// <summary>
    /// The first yield lets the layout settle for a frame. The loop then waits while Confirm is
    /// held, for at most 2 seconds, so the press that ended the run does not trigger a button.
    /// </summary>
    private System.Collections.IEnumerator PresentRoutine()
    {
        yield return null;

        float held = 0f;
        KeyBindingManager bindings = KeyBindingManager.Instance;
        while (bindings != null && held < 2f && bindings.IsHeld(KeyBindingManager.GameAction.Confirm))
        {
            held += Time.unscaledDeltaTime;
            yield return null;
        }

        try
        {
            // A failure here is logged and the fade still runs, so the screen becomes visible
            // anyway.
            RegisterNavigation();
        }
        catch (Exception e)
        {
            Debug.LogError($"[RunSummaryScreen] Navigation registration failed: {e}");
        }

        if (content != null)
        {
            // Plays the pop on Content only when Content exists, which can fail to be true after a
            // failed build.
            UiWobble.Pop(content);
        }

        float t = 0f;
        // 0.6 s in total. At t = 0.3 alpha is 0.857 and the bars are at 50%.
        float duration = Mathf.Max(FadeDuration, BarFillDuration);
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            if (canvasGroup != null)
            {
                canvasGroup.alpha = Mathf.Clamp01(t / FadeDuration);
            }
            // Input is accepted from 0.35 s onwards, while the bars are still filling.
            if (t >= FadeDuration)
            {
                presented = true;
            }
            float p = Mathf.Clamp01(t / BarFillDuration);
            for (int i = 0; i < bars.Count; i++)
            {
                CodeUIBuilder.SetBarFill(bars[i].fill, Mathf.Lerp(0f, bars[i].target, p));
            }
            yield return null;
        }

        // Reasserts the end values after the loop, whatever the timing of the final frame.
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 1f;
        }
        presented = true;
        for (int i = 0; i < bars.Count; i++)
        {
            CodeUIBuilder.SetBarFill(bars[i].fill, bars[i].target);
        }

        try
        {
            // The unlock reveal opens above this screen only after the fade, using the report as
            // it was passed, which may be null.
            if (UnlockRevealScreen.HasContent(shownReport))
            {
                UnlockRevealScreen.Open(OverlaySortingOrder, shownReport, null);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[RunSummaryScreen] Unlock reveal failed: {e}");
        }
    }

    private void RegisterNavigation()
    {
        // With no buttons there is nothing to focus, and other input is left enabled.
        if (navTargets.Count == 0)
        {
            return;
        }
        StandDownBattleNavigator();
        StandDownSceneInputListeners();

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
        {
            // Without the field navigator, the first button is selected through the EventSystem
            // instead, and focusPushed stays false.
            MonoBehaviour first = navTargets[0];
            if (first != null && UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(first.gameObject);
            }
            return;
        }

        // focusPushed is set right after the push, so Release returns exactly the focus that was
        // taken.
        navigator.PushFocus(this);
        focusPushed = true;
        navigator.SetHoverTargets(navTargets);
        // Hover starts on the leftmost button.
        navigator.ForceHover(navTargets[0], true);
    }

    private static void StandDownBattleNavigator()
    {
        BattleCursorNavigator navigator = BattleCursorNavigator.Instance;
        if (navigator == null)
        {
            return;
        }
        // Hover is cleared before the navigator is disabled.
        navigator.ClearHover();
        navigator.enabled = false;
    }

    private static void StandDownSceneInputListeners()
    {
        // Disables every key-item bar, battle input handler and field input handler found in the
        // scene. Nothing in this class enables them again.
        foreach (KeyItemBarController bar in UnityEngine.Object.FindObjectsByType<KeyItemBarController>(
                     FindObjectsSortMode.None))
        {
            if (bar != null)
            {
                bar.enabled = false;
            }
        }
        foreach (BattleInputHandler input in UnityEngine.Object.FindObjectsByType<BattleInputHandler>(
                     FindObjectsSortMode.None))
        {
            if (input != null)
            {
                input.enabled = false;
            }
        }
        foreach (FieldInputHandler input in UnityEngine.Object.FindObjectsByType<FieldInputHandler>(
                     FindObjectsSortMode.None))
        {
            if (input != null)
            {
                input.enabled = false;
            }
        }
    }

    private Transform CreateColumnPanel(string name, ColorSettings colors, Vector2 anchor, Vector2 pivot,
        Vector2 position, Vector2 size)
    {
        // Column panels use the top-menu colour at 88% opacity and are then given the window
        // style.
        UnityEngine.UI.Image panel = CodeUIBuilder.CreatePanel(content, name,
            WithAlpha(Pick(colors?.topMenuColor, new Color(0.10f, 0.10f, 0.14f, 1f)), 0.88f));
        CodeUIBuilder.Place((RectTransform)panel.transform, anchor, pivot, position, size);
        NesWindow.Restyle(panel);
        return panel.transform;
    }

    private static void CreateHeading(Transform panel, string text, float inner)
    {
        // Headings sit 20 px below the panel top in size 26 text; the column's y cursors start
        // below them.
        var heading = CodeUIBuilder.CreateText(panel, "Heading", text, PanelPadding, DimText, TMPro.TextAlignmentOptions.TopLeft);
        heading.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(heading.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(PanelPadding, -20f), new Vector2(inner, 32f));
    }

    /// <summary>
    /// Labels are inner - 150 px wide (248 in the side columns), and values are 146 px wide on the
    /// right. Each row is 34 px tall and moves y down by stride.
    /// </summary>
    private static void AddStatLine(Transform panel, string label, string value, float inner, ref float y, float stride = 44f,
        Color? valueColor = null)
    {
        RectTransform row = CodeUIBuilder.CreateRect(panel, "Stat_" + label);
        CodeUIBuilder.Place(row, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelPadding, y), new Vector2(inner, 34f));

        var left = CodeUIBuilder.CreateText(row, "Label", label, 24f, DimText, TMPro.TextAlignmentOptions.Left);
        left.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        CodeUIBuilder.Place(left.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(inner - ButtonRowReserve, 34f));

        var right = CodeUIBuilder.CreateText(row, "Value", value, PanelPadding, valueColor ?? BodyText, TMPro.TextAlignmentOptions.Right);
        right.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        right.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        CodeUIBuilder.Place(right.rectTransform, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(146f, 34f));

        y -= stride;
    }

    private static Color Pick(Color? value, Color fallback)
    {
        // A colour with alpha at or below 0.001 is treated as missing, so a transparent configured
        // colour never makes text or panels invisible.
        return value.HasValue && value.Value.a > 0.001f ? value.Value : fallback;
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    private static Vector2 CanvasReferenceSize()
    {
        Vector2 reference = CodeUIBuilder.ReferenceResolution;
        // A zero screen dimension falls back to the reference value.
        float width = Screen.width > 0 ? Screen.width : reference.x;
        float height = Screen.height > 0 ? Screen.height : reference.y;
        // Dividing by the smaller ratio means the result covers the reference in both axes. A
        // 1920x1080 screen with a 1280x720 reference gives fit 1.5 and returns 1280x720, so
        // BuildInternal scales to 0.667.
        float fit = Mathf.Min(width / reference.x, height / reference.y);
        return fit > 0.0001f ? new Vector2(width / fit, height / fit) : reference;
    }
}
