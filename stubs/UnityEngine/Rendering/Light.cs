// A plain stand-in for Unity's Light, written for this game so it runs as a .NET program.
// A light holds its settings; nothing is lit.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
    }
}
