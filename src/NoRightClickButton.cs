/*
 * A Button that marks every non-left pointer click as used and returns early, so only left clicks
 * reach the normal Button click handling.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[AddComponentMenu("UI/NoRightClickButton")]
public class NoRightClickButton : Button, IPointerClickHandler
{
    public override void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            eventData.Use();
            return;
        }

        // normal behaviour for left clicks
        base.OnPointerClick(eventData);
    }
}
