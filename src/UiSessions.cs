/// <summary>
/// What the open page's session lets its member do, by the rules the field menu keeps for its
/// own sessions: the inn's job change is the jobs page alone, and renaming goes where
/// <see cref="UiGame.CanRenameHere"/> says. A verb is a page id (or its menu name) or "rename".
/// </summary>
public static class UiSessions
{
    public static bool Allows(int member, string verb)
    {
        // Everything a page does, it does to its member; with none, nothing is allowed.
        if (UiGame.Member(member) == null) return false;
        string id = UiGame.PageIdOf(verb);
        if (id == "rename") return UiGame.CanRenameHere();
        return UiGame.PageSession != "inn" || id == "jobs";
    }
}
