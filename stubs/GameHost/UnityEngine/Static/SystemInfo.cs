// Stand-in for UnityEngine's SystemInfo: a headless machine with no graphics device; textures live in memory only.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static int supportedRenderTargetCount => 0;
        public static bool usesReversedZBuffer => false;

        // Textures are plain pixel arrays here, so every format can be held; nothing can be rendered into.
        public static bool SupportsTextureFormat(TextureFormat format) => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => false;
    }
}
