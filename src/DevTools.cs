using UnityEngine;

/// <summary>
/// Whether the developer tools are on: the debug console, the dev-only option rows and the
/// unlocked ascension ceiling. They are on in the editor and in development builds only.
/// </summary>
public static class DevTools
{
    public static bool Enabled => Application.isEditor || Debug.isDebugBuild;
}
