using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>NARRATOR — saying a context-picked line, in the run's voice.</summary>
public static class Narrator
{
    public enum Spot { Auto, Top, StageRight, Bottom, Summary, Scene }

    /// <summary>Lines voiced this session; only completed lines count.</summary>
    public static int LinesSaid { get; private set; }

    /// <summary>Plain text of the last completed line.</summary>
    public static string LastLine { get; private set; }

    /// <summary>Stable id of the last picked line; null for freeform lines.</summary>
    public static string LastLineId { get; private set; }

    /// <summary>
    /// Pick from the pool and say it.
    /// Returns false when story is off, the context is missing, or the pool has nothing fitting.
    /// </summary>
    public static bool Say(string moment, StoryContext context, Spot spot = Spot.Auto, float delay = 0f)
    {
        // Nothing is shown or counted when story is off or there is no context.
        if (!Story.Enabled || context == null) return false;
        var line = Story.Pick(moment, context);
        if (line == null) return false;

        // The line is shown before it is marked said, and LastLineId changes only once a line was
        // actually picked.
        Show(line.text, spot, delay);
        Story.MarkSaid(line);
        LastLineId = line.seenId;
        return true;
    }

    /// <summary>
    /// Show freeform text on the same display and battle-log surface as picked narrator lines.
    /// The text is only shown while story is on.
    /// </summary>
    public static bool SayText(string text, Spot spot = Spot.Auto)
    {
        if (!Story.Enabled || string.IsNullOrWhiteSpace(text)) return false;
        // If Fill returns null, the raw text is shown unfilled instead of dropping the line.
        Show(StoryText.Fill(text, StoryContext.ForRun().Values) ?? text, spot, 0f);
        LastLineId = null;
        return true;
    }

    /// <summary>
    /// Every display path goes through here, so LinesSaid and LastLine include freeform text as
    /// well as picked lines.
    /// </summary>
    private static void Show(string text, Spot spot, float delay)
    {
        LinesSaid++;
        LastLine = text;
        NarratorStrip.Show(text, spot, delay);
        // The battle log gets the line only in a live battle whose presenter has not been
        // overridden.
        if (BattleController.Instance != null && BattleController.PresenterOverride == null)
            BattleLog.Add(BattleLog.Kind.Info, BattleLog.Quote(StripTags(text)));
    }

    /// <summary>
    /// Removes rich-text tags for the log, e.g. "&lt;b&gt;Run&lt;/b&gt; begins" becomes "Run
    /// begins". A null input gives an empty string.
    /// </summary>
    private static string StripTags(string text) => Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty);

    // ---- Map phase ---------------------------------------------------------

    static float nextMapCheck;
    static string actStartSaidFor;
    static string bossAheadSaidFor;
    static string nearFallSaidFor;

    /// <summary>
    /// Poll the map for the moments it owns: the first look at each act, a return to the
    /// floor of the last fall, and the boss waiting one layer ahead.
    /// </summary>
    public static void OnMapReady()
    {
        // Polling is throttled to once per 0.5 s of real time, so paused or slowed game time does
        // not stall it.
        if (Time.realtimeSinceStartup < nextMapCheck) return;
        nextMapCheck = Time.realtimeSinceStartup + 0.5f;
        if (!Story.Enabled) return;

        var state = ExpeditionState.Instance;
        var map = state?.currentSlayMap;
        if (state == null || map == null) return;

        // Keyed by seed, run count and act, so each moment fires once per act of each run, even
        // across reloads within a session.
        string moveKey = state.seed + "|" + ProfileService.RunsPlayed + "|" + state.CurrentAct;

        int layer = ProgressMath.GetCurrentMapLayer(map);

        // A fresh act: nothing walked yet.
        if (layer < 0 && actStartSaidFor != moveKey)
        {
            // The key is set before Say, so a failed pick is not retried on every poll.
            actStartSaidFor = moveKey;
            var ctx = StoryContext.ForRun(); ctx.Key = "act_start";
            Say(state.CurrentAct <= 1 ? "run_start" : "act_start", ctx);
            return;
        }

        // Back on the floor where the last run fell (only once something has been walked).
        string runKey = state.seed + "|" + ProfileService.RunsPlayed;
        var last = RunHistory.Last;
        // This uses the newest finished run of any kind, and only a loss on the same floor number
        // qualifies.
        if (layer >= 0 && nearFallSaidFor != runKey && last != null && last.result == "lost"
            && last.floor == state.currentFloorNumber)
        {
            nearFallSaidFor = runKey;
            var ctx = StoryContext.ForRun(); ctx.Key = "near_last_fall";
            // A failed pick falls through to the boss check on the same poll.
            if (Say("near_last_fall", ctx)) return;
        }

        int bossLayer = ProgressMath.GetBossLayer(map);
        // This fires one layer before the boss. A bossLayer of 0 or less means there is no usable
        // boss layer.
        if (bossLayer > 0 && layer == bossLayer - 1 && bossAheadSaidFor != moveKey)
        {
            bossAheadSaidFor = moveKey;
            var ctx = StoryContext.ForRun(); ctx.Key = "boss_ahead";
            ctx.Formation = map.bossFormationId;
            ctx.Boss = true;
            if (!string.IsNullOrEmpty(map.bossFormationId))
            {
                var formation = GameDatabase.Instance?.GetFormation(map.bossFormationId);
                // A missing formation or a missing slot list yields no enemies rather than
                // throwing.
                foreach (var slot in formation?.Json?.enemySlots ?? System.Linq.Enumerable.Empty<EnemySlotJson>())
                    if (!string.IsNullOrEmpty(slot?.enemyId)) ctx.Enemies.Add(slot.enemyId);
                ctx.Facing(formation?.Json?.enemySlots?.FirstOrDefault()?.enemyId);
            }
            Say("boss_ahead", ctx);
        }
    }

    // ---- Outcome -----------------------------------------------------------

    /// <summary>The run is over, won or lost.</summary>
    public static void OnRunEnd(bool won)
    {
        if (!Story.Enabled) return;
        // The strip is cleared before the summary line so the map line does not linger on the end
        // page.
        NarratorStrip.Clear();   // the map strip had better not ride over the fall page

        var ctx = StoryContext.ForRun();
        ctx.Key = "run_end";
        var fall = StoryBattle.LastFall;
        // Only a loss with a recorded fall names the fallen member and the enemy.
        if (!won && fall.HasValue) ctx.About(fall.Value.member).Facing(fall.Value.enemyId);

        // The line is delayed 0.8 s in the summary spot.
        Say(won ? "run_won" : "run_lost", ctx, Spot.Summary, 0.8f);
    }
}
