using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public sealed class AgentAutoPhase : AgentPhase
{
    enum Kind { None, OpeningMenu, Tip, Celebration, VictoryScreen, VictoryContinue }

    // Beats the game shows on its own that need no decision from the player are passed
    // over here, each the way the player would: a tip through the Cancel key, a
    // celebration by closing it, the victory screen and its continue panel through the
    // post-victory flow, and a field menu that opened on the map by closing it.

    Kind pending;

    // Each celebration is asked to close only once.
    readonly HashSet<JobMasteryCelebration> celebrationClosing = new HashSet<JobMasteryCelebration>();

    /// <summary>
    /// Static, so the timing of the opened and closed menu holds across phase instances.
    /// </summary>
    static FieldMenu menuSeen;
    static float menuSeenAt;
    static int menuSeenFrame;
    /// <summary>
    /// A beat needs both wall time and a frame count to pass, so a stalled or very fast frame rate
    /// cannot cut it short.
    /// </summary>
    const int MenuBeatFrames = 4;

    Kind pressed;
    int pressedFrame = -100;
    const int PressFrames = 3;

    static float menuClosedAt = -10f;
    static int menuClosedFrame = -100;

    /// <summary>
    /// With instant waits only the frame count holds the beat, e.g. more than 4 frames.
    /// </summary>
    static float MenuBeat => Wait.Instant ? 0f : 0.5f;

    static bool BeatSince(float at, int frame)
    {
        return Time.realtimeSinceStartup > at + MenuBeat && Time.frameCount > frame + MenuBeatFrames;
    }

    static bool OpenedLongEnough(FieldMenu menu)
    {
        // A new menu, or the same one reopened after the last close, restarts the open timer.
        if (menuSeen != menu || menuSeenAt < menuClosedAt)
        {
            menuSeen = menu;
            menuSeenAt = Time.realtimeSinceStartup;
            menuSeenFrame = Time.frameCount;
        }
        var scaler = menu.GetComponent<SmoothScaler>();
        return BeatSince(menuSeenAt, menuSeenFrame) && (scaler == null || !scaler.IsAnimating);
    }

    public override string Name => "auto";

    public override string Waiting => Landing? string.Format("{0}: its press is landing", pending) : pending.ToString();

    // For a few frames after a press, the same kind is reported as settling rather
    // than pressed again.
    bool Landing => pending == pressed && Time.frameCount - pressedFrame <= PressFrames;

    public override State Probe()
    {
        // Detection runs anew on every probe, so pending always matches the current screen.
        pending = Detect();
        if (pending == Kind.None) return State.Inactive;
        return Landing ? State.Settling : State.Auto;
    }

    static Kind Detect()
    {
        // Order sets priority: tips, then celebrations, then the post-battle screens, then the map
        // menu.
        if (TutorialTips.IsShowing) return Kind.Tip;
        if (JobMasteryCelebration.IsShowing) return Kind.Celebration;

        var battle = BattleController.Instance;
        if (battle != null && !battle.battleInProgress)
        {
            // The victory screen is checked before the continue panel it sits over.
            if (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing) return Kind.VictoryScreen;

            var menu = battle.fieldMenu;
            // Panels are read by private field name; a missing field reads as null and counts as
            // not showing.
            var post = AgentReflect.Field<GameObject>(menu, "postVictoryContinuePanel");
            var level = AgentReflect.Field<GameObject>(menu, "jobLevelUpPanel");
            if (menu != null && menu.isActiveAndEnabled && !menu.IsAnimating
                && post != null && post.activeSelf
                && (level == null || !level.activeSelf)
                && !menu.IsLevelUpPanelActive && menu.currentState != FieldMenu.FieldMenuState.PickSigil)
            {
                return Kind.VictoryContinue;
            }

            // The level-up panel is passed only when the selected member has no unspent
            // stat points left.
            if (menu != null && menu.isActiveAndEnabled && !menu.IsAnimating
                && menu.IsLevelUpPanelActive && menu.currentState == FieldMenu.FieldMenuState.Status)
            {
                // With no selected member the points count as zero, so the panel is passed.
                int points = menu.GetSelectedEntry()?.partyMember?.UnspentStatPoints ?? 0;
                if (points <= 0) return Kind.VictoryContinue;
            }
        }

        var overworld = FieldMenu.Instance;
        // Only on the map outside battle, and never during a job switch, stat allocation or event.
        if (battle == null && overworld != null && overworld.gameObject.activeInHierarchy
            && ScreenHost.IsFront(GameScreen.Map)
            && !overworld.IsJobSwitchSession && !overworld.IsStatAllocationSession
            && (EventScreenController.Instance == null || !EventScreenController.Instance.IsShowing))
        {
            // A menu is closed only once it has finished opening and been open for a beat,
            // and not again straight after the last close.
            if (!overworld.IsAnimating && OpenedLongEnough(overworld) && BeatSince(menuClosedAt, menuClosedFrame))
                return Kind.OpeningMenu;
        }

        return Kind.None;
    }

    public override IEnumerator Advance()
    {
        // Recorded first so the next few probes report this press as landing instead of pressing
        // again.
        pressed = pending;
        pressedFrame = Time.frameCount;

        switch (pending)
        {
            case Kind.Tip:
                // Through the game's own Cancel key.
                KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.Cancel);
                break;

            case Kind.Celebration:
                // The showing celebration is held in a private static field; if it cannot be found
                // nothing is pressed.
                var current = typeof(JobMasteryCelebration).GetField("current", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as JobMasteryCelebration;
                if (current != null && celebrationClosing.Add(current))
                    AgentReflect.Call(current, "Close");
                break;

            case Kind.VictoryScreen:
            case Kind.VictoryContinue:
                // The victory screen and its continue panel both move on through the same flow.
                BattleController.Instance.PostVictoryFlow();
                break;

            case Kind.OpeningMenu:
                // The close is timed so the menu is not closed again straight after.
                menuClosedAt = Time.realtimeSinceStartup;
                menuClosedFrame = Time.frameCount;
                FieldMenu.Instance.Close();
                break;
        }
        // The press is made in the same frame; its effect is seen by later probes.
        yield break;
    }

    public override void Build(AgentDecision decision) { }

    public static IEnumerator Frames(int n)
    {
        for (int i = 0; i < n; i++) yield return null;
    }
}
