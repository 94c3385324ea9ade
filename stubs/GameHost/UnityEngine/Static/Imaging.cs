// Stand-in for UnityEngine's ImageConversion and ScreenCapture: images decode through Texture2D; nothing is ever drawn
// to the screen here, so a capture is the untouched (black) back buffer at screen size.
namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data, false);
    }

    public static partial class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);

        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int scale = superSize < 1 ? 1 : superSize;
            var texture = new Texture2D(Screen.width * scale, Screen.height * scale, TextureFormat.RGB24, false);
            var black = new Color32[texture.width * texture.height];
            for (int i = 0; i < black.Length; i++) black[i] = new Color32(0, 0, 0, 255);
            texture.SetPixels32(black);
            texture.Apply();
            return texture;
        }
    }
}
