// Stand-in for UnityEngine's Screen, Cursor and QualitySettings: the fixed facts of a headless machine with one
// quality level; whatever the code sets is kept and read back, and nothing is shown.
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static FullScreenMode fullScreenMode => FullScreenMode.Windowed;
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public static partial class QualitySettings
    {
        static readonly string[] levelNames = { "Default" };

        public static string[] names => (string[])levelNames.Clone();
        public static int GetQualityLevel() => 0;

        public static ColorSpace activeColorSpace => ColorSpace.Linear;

        public static ShadowQuality shadows { get; set; }
        public static ShadowResolution shadowResolution { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static int pixelLightCount { get; set; } = 4;
        public static int masterTextureLimit { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static int vSyncCount { get; set; }
    }
}
