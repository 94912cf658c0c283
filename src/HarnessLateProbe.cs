using System;
using UnityEngine;

/// <summary>
/// Calls a scenario's check once a frame after the frame's updates have run (in LateUpdate), so
/// it sees where everything ended up that frame. Destroying the component stops it.
/// </summary>
public sealed class HarnessLateProbe : MonoBehaviour
{
    Action onLateUpdate;

    public static HarnessLateProbe Attach(GameObject host, Action onLateUpdate)
    {
        HarnessLateProbe probe = host.AddComponent<HarnessLateProbe>();
        probe.onLateUpdate = onLateUpdate;
        return probe;
    }

    void LateUpdate()
    {
        onLateUpdate?.Invoke();
    }
}
