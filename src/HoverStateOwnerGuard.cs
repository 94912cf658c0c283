using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Records which owner currently holds each named hover scope.
/// </summary>
public static class HoverStateOwnerGuard
{
    /// <summary>
    /// Keys are compared as strings and owners by reference. An empty or null scope is never
    /// stored.
    /// </summary>
    private static readonly Dictionary<string, object> ActiveOwners = new();

    /// <summary>
    /// Makes <paramref name="owner"/> the holder of <paramref name="scope"/>, replacing
    /// any previous holder.
    /// </summary>
    public static void Claim(string scope, object owner)
    {
        if (string.IsNullOrEmpty(scope) || owner == null)
            return;

        // A new claim replaces the old holder without telling it; the old holder's Release then
        // returns false.
        ActiveOwners[scope] = owner;
    }

    /// <summary>
    /// True when <paramref name="owner"/> holds <paramref name="scope"/>.
    /// </summary>
    public static bool IsOwner(string scope, object owner)
    {
        if (string.IsNullOrEmpty(scope) || owner == null)
            return false;

        return ActiveOwners.TryGetValue(scope, out var activeOwner) && ReferenceEquals(activeOwner, owner);
    }

    /// <summary>
    /// Clears <paramref name="scope"/>, but only if the caller still holds it.
    /// </summary>
    public static bool Release(string scope, object owner)
    {
        // A stale owner cannot clear a scope that another owner has claimed since.
        if (!IsOwner(scope, owner))
            return false;

        ActiveOwners.Remove(scope);
        return true;
    }
}
