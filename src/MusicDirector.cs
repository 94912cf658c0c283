using UnityEngine;

/// <summary>
/// Chooses the music from what is on screen and hands it to MusicPlayer, every frame and on
/// demand. The title has its own track; the map and its overlays play the act's map track; a
/// fight plays the formation's own track if it names one, else the act's boss, final boss, elite
/// or battle track, and its victory the formation's fanfare or the act's; a lost run plays the
/// game-over track. An act without a track of its own uses act 1's.
/// </summary>
public static class MusicDirector
{
    public static void Refresh()
    {
        MusicPlayer.Request(Wanted(out string upcoming));
        // The map decodes the next fight's track while it plays, so the fight starts without a
        // pause.
        if (upcoming != null) MusicPlayer.Prepare(upcoming);
    }

    private static string Wanted(out string upcoming)
    {
        upcoming = null;
        if (GameOverWindow.IsShowing && !GameOverWindow.IsVictory) return "game_over";
        if (ScreenHost.IsFront(GameScreen.Title)) return "title";

        ExpeditionState state = ExpeditionState.Instance;
        if (state == null) return null;
        int act = Mathf.Max(1, state.CurrentAct);

        // The battle's music starts with the cover of its transition, before the screen opens.
        bool battle = (TransitionManager.Instance != null && TransitionManager.Instance.EnteringBattle)
                      || ScreenHost.IsOpen(GameScreen.Battle);
        if (!battle)
        {
            upcoming = ActTrack(act, "battle");
            return ActTrack(act, "map");
        }

        string formationId = state.currentFormation;
        FormationJson formation = string.IsNullOrEmpty(formationId) ? null
            : GameDatabase.Instance?.GetFormation(formationId)?.Json;
        if (BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing)
            return !string.IsNullOrEmpty(formation?.victoryMusic) ? formation.victoryMusic : ActTrack(act, "victory");
        if (!string.IsNullOrEmpty(formation?.music)) return formation.music;
        if (FormationPools.IsBossFormation(formationId))
            return ActTrack(act, state.IsFinalAct ? "final_boss" : "boss");
        if (FormationPools.IsEliteFormation(formationId)) return ActTrack(act, "elite");
        return ActTrack(act, "battle");
    }

    private static string ActTrack(int act, string kind)
    {
        string track = $"act{act}/{kind}";
        return act > 1 && !MusicPlayer.Exists(track) ? $"act1/{kind}" : track;
    }
}
