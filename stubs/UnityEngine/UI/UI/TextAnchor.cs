// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
namespace UnityEngine
{
    /// <summary>Where in a box something is anchored: a layout group's children, a text.</summary>
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }
}
