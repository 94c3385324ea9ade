// Stand-in for UnityEngine's RenderSettings, LightmapSettings and LightProbes: the scene's lighting settings are kept
// as set (nothing is lit); no probes are baked, so an interpolated probe is the ambient probe.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }

        public static AmbientMode ambientMode { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        // The flat ambient colour is the sky colour under another name.
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }

        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflection { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;

        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.Linear;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static partial class LightmapSettings
    {
        // No light probes are baked into any scene here.
        public static LightProbes lightProbes => null;
    }

    public sealed partial class LightProbes : Object
    {
        public int count => 0;

        // With no baked probes around, every position gets the scene's ambient probe.
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe)
        {
            probe = RenderSettings.ambientProbe;
        }
    }
}
