/*
 * Returns a GameObject's IHoverTarget as a MonoBehaviour; a non-MonoBehaviour target falls back to
 * the object's first MonoBehaviour, and a warning is logged when none results.
 */
using UnityEngine;

public static class HoverTargetUtils
{
    public static MonoBehaviour GetHoverTarget(GameObject go)
    {
        if (go == null) return null;

        var hoverTarget = go.GetComponent<IHoverTarget>();
        var asMono = hoverTarget as MonoBehaviour;

        if (hoverTarget != null && asMono == null)
            asMono = go.GetComponent<MonoBehaviour>();

        if (asMono == null)
            Debug.LogWarning($"[HoverTargetUtils] {go.name} missing IHoverTarget component");

        return asMono;
    }
}
