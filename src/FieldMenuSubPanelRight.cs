/*
 * Right panel that rests at x = 379 and slides horizontally from one canvas width to the right; on
 * a 1920-wide canvas it moves between x = 1920 and 379.
 */
using UnityEngine;
using System.Collections.Generic;

public class FieldMenuSubPanelRight : FieldMenuSubPanel
{
    public override PanelType Type => PanelType.Right;

    public override Vector2 GetTargetPosition()
    {
        return new Vector2(379f, 0f); // on-screen
    }
    /// <summary>
    /// Both slides return the base coroutine unstarted; Show and Hide in the base class start it.
    /// </summary>
    protected override System.Collections.IEnumerator SlideIn()
    {
        Vector2 targetPosition = GetTargetPosition();
        Vector2 start = new Vector2(CodeUIBuilder.CanvasSize(this).x, 0); // off-screen right
        Vector2 end = targetPosition;     // fully on-screen

        return AnimatePanel(start, end);
    }

    protected override System.Collections.IEnumerator SlideOut()
    {
        Vector2 targetPosition = GetTargetPosition();
        Vector2 start = targetPosition;   // fully on-screen
        Vector2 end = new Vector2(CodeUIBuilder.CanvasSize(this).x, 0); // off-screen right

        return AnimatePanelOut(start, end);
    }
}
