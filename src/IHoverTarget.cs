using UnityEngine;

/// <summary>
/// Something the menu cursor can rest on: the field and battle navigators, the
/// pointer (<see cref="HoverSelectable"/>) and the delayed hover handler tell it
/// when the cursor arrives and when it leaves.
/// </summary>
public interface IHoverTarget
{
    /// <summary>The object the target lives on; the navigators read its active state.</summary>
    GameObject gameObject { get; }

    void OnHovered();

    void OnUnhovered();
}
