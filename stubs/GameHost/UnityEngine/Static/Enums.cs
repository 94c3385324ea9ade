// Stand-in for UnityEngine's enumerations that the plug-ins name, with the values they use.
namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3 }

    public enum CameraType { Game = 1 }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }

    public enum ColorSpace { Linear = 1 }

    /// <summary>
    /// Empty in this stub; Unity names the six faces PositiveX = 0 through NegativeZ = 5.
    /// </summary>
    public enum CubemapFace { }

    public enum CursorLockMode { None = 0 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum FogMode { Linear = 1 }

    public enum ForceMode { Acceleration = 5 }

    public enum FullScreenMode { Windowed = 3 }

    [System.Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public enum HumanBodyBones { LeftFoot = 5, RightFoot = 6 }

    public enum LightRenderMode { ForcePixel = 1 }

    public enum LightShadows { None = 0, Soft = 2 }

    public enum LightType { Directional = 1, Point = 2 }

    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }

    public enum RenderingPath { DeferredShading = 3 }

    public enum RenderMode { WorldSpace = 2 }

    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public enum ShadowQuality { Disable = 0 }

    public enum ShadowResolution { }

    public enum SkinQuality { Bone4 = 4 }

    public enum StereoTargetEyeMask { None = 0 }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAHalf = 17, RGBAFloat = 20 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
}
