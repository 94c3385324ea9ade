// Stand-in for UnityEngine's enumerations of the particle, camera and material settings (values as the code names them; nothing reads them but the stand-ins).
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemStopAction { None = 0 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCullingMode { Automatic = 0, AlwaysSimulate = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, Mesh = 4 }
    public enum ParticleSystemRenderSpace { View = 0, Local = 2 }
    public enum TransparencySortMode { Default = 0 }
    [System.Flags] public enum DepthTextureMode { None = 0 }
    [System.Flags] public enum MaterialGlobalIlluminationFlags { None = 0 }
}
