/*
 * Exposes story functions as globals of a MoonSharp script, each delegating to Story, Narrator or
 * ProfileService; Register must run before the script calls them.
 */
using System;
using MoonSharp.Interpreter;

/// Story functions a board script can call.
public static class StoryLua
{
    public static void Register(Script script)
    {
        script.Globals["StoryOn"] = (Func<bool>)(() => Story.Enabled);
        script.Globals["Narrate"] = (Func<string, bool>)(text => Narrator.SayText(text, Narrator.Spot.Auto));
        script.Globals["StoryMilestone"] = (Func<string, bool>)Story.Milestone;
        script.Globals["FindDocument"] = (Func<string>)(() =>
        {
            if (!Story.Enabled) return null;
            // Returns null when the story is off; the act passed in is at least 1.
            return Story.NextDocument(Math.Max(1, ExpeditionState.Instance?.CurrentAct ?? 1))?.id;
        });
        // An unknown document id returns false without touching the profile.
        script.Globals["GiveDocument"] = (Func<string, bool>)(id =>
            Story.DocumentInfo(id) != null && ProfileService.AddDocument(id));
        script.Globals["DocumentTitle"] = (Func<string, string>)(id => Story.DocumentInfo(id)?.title ?? "");
        script.Globals["DocumentBody"] = (Func<string, string>)(id => Story.DocumentInfo(id)?.body ?? "");
        script.Globals["DocumentFoundText"] = (Func<string, string>)(id => Story.SeriesInfo(Story.DocumentInfo(id)?.series)?.found
            ?? "Among the rest, a sheet of paper.");
    }
}
