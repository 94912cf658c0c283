// A plain stand-in for Unity's 2D PixelPerfectCamera, written for this game so it runs as a .NET program.
// It holds its settings; the camera it sits on is not adjusted as nothing is drawn.
namespace UnityEngine.U2D
{
    public class PixelPerfectCamera : MonoBehaviour
    {
        public int assetsPPU { get; set; } = 100;
    }
}
