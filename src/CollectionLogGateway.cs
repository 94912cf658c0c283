using System;

/// <summary>
/// Process-level seam between unlockable achievements and the collection log overlay.
/// </summary>
public static class CollectionLogGateway
{
    /// <summary>
    /// Asks the collection log to open a page.
    /// Parameters are a collection log page ID and a callback to run when the overlay closes.
    /// </summary>
    public static Func<int, Action, bool> OpenOverlay;

    // Returns whether a collection log page can be opened.
    public static bool CanOpen => OpenOverlay != null;
}
