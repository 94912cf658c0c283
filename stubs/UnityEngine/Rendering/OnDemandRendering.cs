// A plain stand-in for Unity's OnDemandRendering, written for this game so it runs as a .NET program.
// The interval is stored; nothing is drawn on any frame.
namespace UnityEngine.Rendering
{
    public static class OnDemandRendering
    {
        static int s_Interval = 1;

        // Draw every n-th frame; values below 1 count as 1.
        public static int renderFrameInterval
        {
            get => s_Interval;
            set => s_Interval = value < 1 ? 1 : value;
        }
    }
}
