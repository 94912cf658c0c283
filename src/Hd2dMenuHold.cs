using UnityEngine;

/// <summary>
/// Holds the command menu in place while the scene's running: every LateUpdate
/// it asks <see cref="Hd2dBattleLook.RehomeCommandMenu"/> to put the menu back.
/// Runs early in the execution order.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class Hd2dMenuHold : MonoBehaviour
{
    /// <summary>
    /// With no Look set, the menu is left as it is.
    /// </summary>
    public Hd2dBattleLook Look;

    void LateUpdate()
    {
        if (Look != null) Look.RehomeCommandMenu();
    }
}
