/*
 * Left panel that rests at x = -379, the same x as the equipment submenu's shown position. It
 * slides in from x = minus the canvas width, such as -1920 on a 1920-wide canvas.
 */
using UnityEngine;
using System.Collections.Generic;

public class FieldMenuSubPanelLeft : FieldMenuSubPanel
{
    public override PanelType Type => PanelType.Left;

    public override Vector2 GetTargetPosition()
    {
        return new Vector2(-379f, 0); // on-screen
    }
    /// <summary>
    /// Both slides return the base coroutine unstarted; Show and Hide in the base class start it.
    /// </summary>
    protected override System.Collections.IEnumerator SlideIn()
    {
        Vector2 targetPosition = GetTargetPosition();
        Vector2 start = new Vector2(-CodeUIBuilder.CanvasSize(this).x, 0); // off-screen left
        Vector2 end = targetPosition;     // fully on-screen

        return AnimatePanel(start, end);
    }

    protected override System.Collections.IEnumerator SlideOut()
    {
        Vector2 targetPosition = GetTargetPosition();
        Vector2 start = targetPosition;   // fully on-screen
        Vector2 end = new Vector2(-CodeUIBuilder.CanvasSize(this).x, 0); // off-screen left

        return AnimatePanelOut(start, end);
    }
}
