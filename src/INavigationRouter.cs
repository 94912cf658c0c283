using UnityEngine;

/// <summary>
/// A screen that decides itself where the cursor goes from one of its targets. The field
/// cursor asks the router that holds its focus before it falls back to its own geometry.
/// </summary>
public interface INavigationRouter
{
    /// <summary>
    /// True when the router decided the move from <paramref name="from"/> in
    /// <paramref name="direction"/>; <paramref name="next"/> is where the cursor goes.
    /// </summary>
    bool TryRoute(IHoverTarget from, Vector2 direction, out IHoverTarget next);
}
