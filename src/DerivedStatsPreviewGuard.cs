/// <summary>
/// Ownership guard for the field menu's derived-stats preview: a thin wrapper
/// over HoverStateOwnerGuard bound to this preview's scope.
/// </summary>
public static class DerivedStatsPreviewGuard
{
    /// <summary>
    /// All three calls use this one scope, so a claim made here only affects ownership of this
    /// preview's hover state.
    /// </summary>
    private const string Scope = "field_menu.derived_stats_preview";

    public static void Claim(object owner)     => HoverStateOwnerGuard.Claim(Scope, owner);
    public static bool IsOwner(object owner)   => HoverStateOwnerGuard.IsOwner(Scope, owner);
    public static bool Release(object owner)   => HoverStateOwnerGuard.Release(Scope, owner);
}
