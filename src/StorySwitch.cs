using System.IO;

/// <summary>
/// The player's switch for the story layer (the narrator, the scenes, the act cards): offered
/// only when the game ships story content, kept in the profile, and on until the player turns
/// it off.
/// </summary>
public static class StorySwitch
{
    /// <summary>Whether there is story content to switch on.</summary>
    public static bool Available => Directory.Exists(Story.Folder);

    public static bool Enabled => Available && (ProfileService.StoryEnabled ?? true);

    public static void SetEnabled(bool enabled)
    {
        ProfileService.SetStoryEnabled(enabled);
    }
}
