using System;

/// <summary>
/// The SMASH HUD's ability list: how the abilities of the command list are shown (a plain stats
/// list, cards, or an open spread). The chosen style is kept in the profile and picked in the
/// graphics options.
/// </summary>
public static class SmashAbilityMenu
{
    public enum Style
    {
        Stats,
        Card,
        Open,
    }

    private static Style? sessionChoice;

    /// <summary>This session's pick, else the stored one, else the stats list.</summary>
    public static Style Chosen
    {
        get
        {
            if (sessionChoice.HasValue) return sessionChoice.Value;
            string stored = ProfileService.SmashAbilityMenu;
            return !string.IsNullOrEmpty(stored) && Enum.TryParse(stored, true, out Style style) ? style : Style.Stats;
        }
    }

    /// <summary>The style's name as the profile stores it and the options show it.</summary>
    public static string Id(Style style) => style.ToString().ToLowerInvariant();

    public static void SetChosen(Style style)
    {
        sessionChoice = style;
        ProfileService.SetSmashAbilityMenu(Id(style));
    }
}
