/*
 * Builds a plain-text snapshot of the game's state for diagnostics. Describe always writes a
 * header line with the front screen, the open screens, the time scale and the frame. It then adds
 * one newline-ended line for each subsystem that exists and is active, so a missing part leaves no
 * line. Fields reads named fields by reflection, which shows the internals of the menu's scaler
 * that have no accessor.
 */
using System.Reflection;
using System.Text;
using UnityEngine;

public static class AgentDiagnostics
{
    // Lists the named instance fields of the target with their values.
    static string Fields(object target, params string[] names)
    {
        // A missing target prints a single dash instead of the field list.
        if (target == null) return "-";
        var sb = new StringBuilder();
        foreach (string name in names)
        {
            // Only fields declared on the target's runtime type are found, because GetField does
            // not return private fields of base types. A name that matches nothing prints as
            // "name=" followed by nothing, since appending a null object adds no text.
            var field = target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            sb.Append(name).Append('=').Append(field != null ? field.GetValue(target) : null).Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// A plain account of the state of the game.
    /// </summary>
    public static string Describe()
    {
        var sb = new StringBuilder();
        sb.Append("Diagnostics: front ")
            .Append(ScreenHost.Front?.ToString() ?? "none")
            .Append(", open ").Append(ScreenHost.Describe())
            .Append(", timeScale ").Append(Time.timeScale)
            .Append(", frame ").Append(Time.frameCount)
            .Append('\n');

        var map = Map.MapPlayerTracker.Instance;
        if (map != null)
            sb.Append("map locked ").Append(map.Locked).Append('\n');

        var events = EventScreenController.Instance;
        if (events != null && events.IsShowing)
            sb.Append("event ").Append(events.CurrentEventId).Append(" taking input ").Append(events.IsTakingInput).Append('\n');

        var menu = FieldMenu.Instance;
        // The SmoothScaler is looked up again for each value. When the menu has none, each scaler
        // label is followed by nothing and Fields prints a dash.
        if (menu != null && menu.gameObject.activeInHierarchy)
            sb.Append("field menu open, state ").Append(menu.currentState)
              .Append(", animating ").Append(menu.IsAnimating)
              .Append(", job session ").Append(menu.IsJobSwitchSession)
              .Append(", stat session ").Append(menu.IsStatAllocationSession)
              .Append(", scale ").Append(menu.transform.localScale)
              .Append(", scaler closing ").Append(menu.GetComponent<SmoothScaler>()?.IsClosing)
              .Append(", scaler animating ").Append(menu.GetComponent<SmoothScaler>()?.IsAnimating)
              .Append(", scaler ").Append(Fields(menu.GetComponent<SmoothScaler>(),
                    "motion", "hideElapsed", "hideFrom", "targetScale"))
              .Append(" enabled ").Append(menu.GetComponent<SmoothScaler>()?.isActiveAndEnabled)
              .Append('\n');

        var battle = BattleController.Instance;
        if (battle != null)
        {
            // Battle details come from HarnessDiagnostics and are written before the battle field
            // menu and victory screen lines.
            sb.Append(HarnessDiagnostics.DescribeBattle());

            if (battle.fieldMenu != null && battle.fieldMenu.isActiveAndEnabled)
                sb.Append("battle field menu state ").Append(battle.fieldMenu.currentState)
                  .Append(", victory flow ").Append(battle.fieldMenu.IsVictoryFlowActive)
                  .Append(", level-up panel ").Append(battle.fieldMenu.IsLevelUpPanelActive)
                  .Append('\n');

            if (BattleView.Instance != null)
                sb.Append("victory screen ").Append(BattleView.Instance.IsVictoryScreenShowing).Append('\n');
        }

        if (TransitionManager.Instance != null && TransitionManager.Instance.InTransition)
            sb.Append("a screen transition is running\n");

        if (GameOverWindow.IsShowing)
            sb.Append("game over window (victory ").Append(GameOverWindow.IsVictory).Append(")\n");

        if (TutorialTips.IsShowing)
            sb.Append("tip ").Append(TutorialTips.CurrentTipId).Append('\n');

        return sb.ToString();
    }
}
