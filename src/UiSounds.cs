/// <summary>
/// The menu sounds every screen shares, played at the Menu Sounds bar. Each is the file of the
/// same name under Sounds/ui.
/// </summary>
public static class UiSounds
{
    /// <summary>The cursor moved to another entry.</summary>
    public static void Cursor() => SoundPlayer.PlayMenu("ui/cursor");

    /// <summary>An entry was chosen.</summary>
    public static void Confirm() => SoundPlayer.PlayMenu("ui/confirm");

    /// <summary>Backed out of a choice.</summary>
    public static void Cancel() => SoundPlayer.PlayMenu("ui/cancel");

    /// <summary>A menu or window opened.</summary>
    public static void Open() => SoundPlayer.PlayMenu("ui/open");

    /// <summary>A menu or window closed.</summary>
    public static void Close() => SoundPlayer.PlayMenu("ui/close");

    /// <summary>The choice isn't allowed.</summary>
    public static void Error() => SoundPlayer.PlayMenu("ui/error");
}
