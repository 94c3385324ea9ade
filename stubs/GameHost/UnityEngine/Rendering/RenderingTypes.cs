// Stand-in for UnityEngine.Rendering: the enums, GraphicsSettings, CommandBuffer and SphericalHarmonicsL2 (real coefficients); nothing renders.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum CullMode { Back = 2 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Texture = 4 }
    public enum TextureDimension { Tex2D = 2, Cube = 4 }
    public enum GraphicsDeviceType { Null = 4 }
    public enum CameraEvent { BeforeLighting = 5, BeforeImageEffectsOpaque = 12, BeforeImageEffects = 18, BeforeReflections = 21 }
    public enum BuiltinShaderType { DeferredShading = 0 }
    public enum BuiltinShaderMode { UseBuiltin = 1 }

    // A list of render commands; none are recorded here.
    public partial class CommandBuffer
    {
        public string name => "";
        public int sizeInBytes => 0;
    }

    // A scriptable pipeline asset; the built-in pipeline runs when none is set.
    public partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        // The built-in pipeline, with its built-in shaders.
        public static RenderPipelineAsset currentRenderPipeline => null;
        public static BuiltinShaderMode GetShaderMode(BuiltinShaderType type) => BuiltinShaderMode.UseBuiltin;
        public static Shader GetCustomShader(BuiltinShaderType type) => null;
    }

    // Second-order spherical harmonics: 9 coefficients for each of red, green and blue, in the real SH basis
    // (index 0: L0; 1..3: L1 along y, z, x; 4..8: L2 xy, yz, 3z^2-1, xz, x^2-y^2).
    public partial struct SphericalHarmonicsL2
    {
        float[] _c;

        float[] Coefficients => _c ??= new float[27];

        public float this[int rgb, int coefficient]
        {
            get
            {
                Check(rgb, coefficient);
                return _c == null ? 0f : _c[rgb * 9 + coefficient];
            }
            set
            {
                Check(rgb, coefficient);
                // Copy on write: a struct copy must not share its storage with the original.
                var c = (float[])Coefficients.Clone();
                c[rgb * 9 + coefficient] = value;
                _c = c;
            }
        }

        static void Check(int rgb, int coefficient)
        {
            if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8)
                throw new IndexOutOfRangeException("SphericalHarmonicsL2 index [" + rgb + ", " + coefficient + "]");
        }

        // The sum of coefficient times basis function along each direction, per colour channel.
        public void Evaluate(Vector3[] directions, Color[] results)
        {
            if (directions == null || results == null) throw new ArgumentNullException(directions == null ? nameof(directions) : nameof(results));
            if (results.Length < directions.Length) throw new ArgumentException("results must hold one colour per direction");
            for (int i = 0; i < directions.Length; i++)
            {
                var d = directions[i].normalized;
                float x = d.x, y = d.y, z = d.z;
                float[] basis =
                {
                    0.282095f,
                    0.488603f * y, 0.488603f * z, 0.488603f * x,
                    1.092548f * x * y, 1.092548f * y * z, 0.315392f * (3f * z * z - 1f), 1.092548f * x * z, 0.546274f * (x * x - y * y)
                };
                float r = 0f, g = 0f, b = 0f;
                for (int k = 0; k < 9; k++)
                {
                    r += this[0, k] * basis[k];
                    g += this[1, k] * basis[k];
                    b += this[2, k] * basis[k];
                }
                results[i] = new Color(r, g, b, 1f);
            }
        }
    }
}
