/// <summary>
/// The map's arrow buttons, as a whole: whether they are on offer. A screen that takes over the
/// map (a browser) draws them away while it is open and puts them back when it closes.
/// </summary>
public static class MapArrowButton
{
    public static bool ArrowsVisible { get; set; } = true;
}
