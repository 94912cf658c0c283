using System.Collections.Generic;
using UnityEngine;

// Lives on a lua UI's GameObject. Every screen it opened is listed here and destroyed along with it,
// so the lua can never leave a screen behind when its owner goes away.

public sealed class UiOwnerLink : MonoBehaviour
{
    /// <summary>
    /// Entries may already be destroyed by the time this runs; the null check skips those rather
    /// than destroying twice.
    /// </summary>
    public readonly List<GameObject> Screens = new();

    private void OnDestroy()
    {
        foreach (var g in Screens)
            if (g != null) Destroy(g);
    }
}
