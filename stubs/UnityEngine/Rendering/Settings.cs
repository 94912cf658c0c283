// A plain stand-in for Unity's quality settings and system information, written for this game so it runs as a .NET program.
// Settings are stored values; nothing is drawn with them.
namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public static class QualitySettings
    {
        // The project draws in linear colour space (its colour code is written for that).
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        // No display waits on a vertical blank until the game asks for one.
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }

    public static class SystemInfo
    {
        // Every format a Texture2D here can hold is supported.
        public static bool SupportsTextureFormat(TextureFormat format) => System.Enum.IsDefined(typeof(TextureFormat), format);

        // No graphics device: texture coordinates start at the bottom, so no flip is needed.
        public static bool graphicsUVStartsAtTop => false;
    }
}
