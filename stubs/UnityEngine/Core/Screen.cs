// A plain stand-in for Unity's Screen and Cursor, written for this game so it runs as a .NET program.
// There is no window: the screen is a fixed-size surface whose size SetResolution changes.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

    public static class Screen
    {
        static int s_Width = 1920, s_Height = 1080;
        /// <summary>
        /// The refresh rate is always 60 Hz here, and resolutions always returns the same three
        /// sizes. Unity reports what the display actually supports.
        /// </summary>
        static readonly RefreshRate Rate = new RefreshRate { numerator = 60, denominator = 1 };

        public static int width => s_Width;
        public static int height => s_Height;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRateRatio = Rate };
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = Rate },
            new Resolution { width = 1600, height = 900, refreshRateRatio = Rate },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = Rate },
        };
        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            if (width > 0) s_Width = width;
            if (height > 0) s_Height = height;
            fullScreenMode = mode;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
