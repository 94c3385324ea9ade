// Stand-in for UnityEngine's Light, ReflectionProbe, Skybox and LODGroup: settings are kept; nothing is lit or drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct LightBakingOutput
    {
        internal bool isBaked;
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        // The colour before a colour temperature is applied; none is applied here.
        public Color baseColor => color;

        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; } = 0.05f;
        public float shadowNormalBias { get; } = 0.4f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; } = -1;
        public int renderingLayerMask { get; } = 1;

        // Nothing is baked here: every light is realtime.
        public LightBakingOutput bakingOutput { get; } = new LightBakingOutput { isBaked = false };
    }

    public partial class ReflectionProbe : Behaviour
    {
        static Cubemap _skyReflection;

        // The reflection used where no probe reaches: the custom one when the scene asks for it,
        // else the cube made from the sky (blank here, as nothing renders the sky).
        public static Texture defaultTexture =>
            RenderSettings.defaultReflectionMode == DefaultReflectionMode.Custom
                ? RenderSettings.customReflection
                : _skyReflection ? _skyReflection : _skyReflection = new Cubemap(128, TextureFormat.RGBAHalf, true) { name = "SkyReflection" };

        // Multiplier and exponent that decode the default reflection: linear data, scaled by the scene's reflection intensity.
        public static Vector4 defaultTextureHDRDecodeValues => new Vector4(RenderSettings.reflectionIntensity, 1f, 0f, 0f);
    }

    public partial class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public partial struct LOD
    {
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        // Levels come with a model's prefab; none are made here.
        public LOD[] GetLODs() => Array.Empty<LOD>();
    }
}
