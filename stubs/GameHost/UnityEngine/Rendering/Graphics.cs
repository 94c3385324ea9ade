// Stand-in for UnityEngine's Graphics and GL: draw calls draw nothing; Blit copies pixels between the CPU-side textures.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Graphics
    {
        // Nothing is drawn here.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor,
            LightProbeUsage lightProbeUsage, LightProbeProxyVolume lightProbeProxyVolume)
        {
        }

        // Copies source into dest, scaled to dest's size by nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return; // the screen: nothing to keep
            Color[] from = source is Texture2D t2 ? t2.Pixels() : source is RenderTexture rt ? rt.Pixels() : null;
            var to = dest.Pixels();
            if (from == null) { System.Array.Clear(to); return; }
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    to[y * dest.width + x] = from[sy * source.width + sx];
                }
        }
    }

    // Light probe proxy volumes are not used here; the type only completes DrawMesh's parameters.
    public sealed partial class LightProbeProxyVolume : Behaviour { }

    public static partial class GL
    {
        public static bool sRGBWrite { get; set; }

        // With no graphics device the projection is already in the convention used here (z in -1..1).
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
