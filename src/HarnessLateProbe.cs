using System;
using UnityEngine;

/// <summary>
/// Calls a scenario's check once a frame after the frame's updates have run (in LateUpdate), so
/// it sees where everything ended up that frame. Destroying the component stops it. The latest
/// execution order puts it after every other LateUpdate.
/// </summary>
[DefaultExecutionOrder(32000)]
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
