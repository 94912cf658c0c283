using System.Linq;
using MoonSharp.Interpreter;

/// <summary>
/// The pack's jobs page opened on one job. The page comes up on the roster's first member, and
/// the cursor starts on the row of the job to focus, or on the row of <c>jobId</c> (the job the
/// member wears) when the page draws no row for that one. Null when the page doesn't open.
/// </summary>
public static class JobMenuScreen
{
    public static UiScreen Opening(string jobId, string focus)
    {
        if (!UiGame.OpenPage("jobs", null)) return null;
        UiScreen screen = UiGame.PageScreen;
        UiFrame row = Row(screen, focus) ?? Row(screen, jobId);
        if (row != null) screen.Focus(row);
        return screen;
    }

    /// <summary>
    /// The button drawn for one job: its Lua item carries the "job:" tooltip that the Jobs
    /// list gives each of the member's jobs. The first match in hierarchy order wins.
    /// </summary>
    static UiFrame Row(UiScreen screen, string jobId)
    {
        if (string.IsNullOrEmpty(jobId) || screen.Root == null) return null;
        return screen.Root.GetComponentsInChildren<UiFrame>(false).FirstOrDefault(frame =>
            frame.IsButton && frame.Lua.Get("item").Type == DataType.Table
            && frame.Lua.Get("item").Table.Get("tooltip").CastToString() == "job:" + jobId);
    }
}
