using MoonSharp.Interpreter;

/// <summary>
/// The contextual tip on screen, as the pages read a lesson: its id, title, the text of the
/// page it is on and the step the guide points at. An empty row when no tip is up, so a page
/// always gets a table.
/// </summary>
public static class Teachings
{
    public static Table Lesson(Script s)
    {
        Table t = new Table(s);
        if (!TutorialTips.IsShowing) return t;
        t["id"] = TutorialTips.CurrentTipId ?? "";
        t["title"] = TutorialTipPopup.PackTitle ?? "";
        t["text"] = TutorialTipPopup.CurrentText ?? "";
        t["step"] = LessonGuide.CurrentTarget ?? "";
        return t;
    }
}
