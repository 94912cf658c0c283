// A plain stand-in for Unity's TextMesh Pro package, written for this game; not Unity's code.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>A TMP text on a canvas; it reports its preferred size to the layout.</summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
    }
}
