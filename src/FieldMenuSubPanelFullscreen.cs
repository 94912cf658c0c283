/*
 * Fullscreen panel that rests at anchored (0, 0) and slides vertically from one canvas height
 * above; on a 1080-high canvas it moves between y = 1080 and 0.
 */
using UnityEngine;
using System.Collections.Generic;

public class FieldMenuSubPanelFullscreen : FieldMenuSubPanel
{
    public override PanelType Type => PanelType.Fullscreen;

    public override Vector2 GetTargetPosition()
    {
        return Vector2.zero;
    }
    /// <summary>
    /// Both slides return the base coroutine unstarted; Show and Hide in the base class start it.
    /// </summary>
    protected override System.Collections.IEnumerator SlideIn()
    {
        Vector2 targetPosition = GetTargetPosition();
        Vector2 start = new Vector2(0, CodeUIBuilder.CanvasSize(this).y); // off-screen top
        Vector2 end = targetPosition;     // fully on-screen

        return AnimatePanel(start, end);
    }

    protected override System.Collections.IEnumerator SlideOut()
    {
        Vector2 targetPosition = GetTargetPosition();
        Vector2 start = targetPosition;   // fully on-screen
        Vector2 end = new Vector2(0, CodeUIBuilder.CanvasSize(this).y); // off-screen top

        return AnimatePanelOut(start, end);
    }
}
