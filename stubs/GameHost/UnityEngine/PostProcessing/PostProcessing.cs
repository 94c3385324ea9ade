// Stand-in for UnityEngine.Rendering.PostProcessing: layers, volumes, profiles and effect settings keep their values; no effect is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    [System.Serializable]
    public partial class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;
    }

    public sealed partial class FloatParameter : ParameterOverride<float> { }
    public sealed partial class BoolParameter : ParameterOverride<bool> { }
    public sealed partial class ColorParameter : ParameterOverride<Color> { }

    public partial class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = true };
    }

    // The game's ramp fog effect: fog colour ramps from start to end over depth, with a height falloff.
    public sealed partial class RampFog : PostProcessEffectSettings
    {
        public FloatParameter fogIntensity = new FloatParameter { value = 0.5f };
        public FloatParameter fogPower = new FloatParameter { value = 1f };
        public FloatParameter fogZero = new FloatParameter { value = 0f };
        public FloatParameter fogOne = new FloatParameter { value = 1f };
        public FloatParameter fogHeightStart = new FloatParameter { value = 0f };
        public FloatParameter fogHeightEnd = new FloatParameter { value = 100f };
        public FloatParameter fogHeightIntensity = new FloatParameter { value = 0f };
        public ColorParameter fogColorStart = new ColorParameter { value = new Color(1f, 1f, 1f, 1f) };
        public ColorParameter fogColorMid = new ColorParameter { value = new Color(1f, 1f, 1f, 1f) };
        public ColorParameter fogColorEnd = new ColorParameter { value = new Color(1f, 1f, 1f, 1f) };
        public FloatParameter skyboxStrength = new FloatParameter { value = 0f };
    }

    public sealed partial class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool isDirty = true;
    }

    // The shaders and textures the effects need; blank here.
    public sealed partial class PostProcessResources : ScriptableObject { }

    public sealed partial class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None }

        [System.Serializable]
        public sealed partial class Fog
        {
            public bool enabled = true;
            public bool excludeSkybox = true;
        }

        public Transform volumeTrigger;
        public LayerMask volumeLayer;
        public bool stopNaNPropagation = true;
        public bool finalBlitToCameraTarget;
        public Antialiasing antialiasingMode = Antialiasing.None;
        public Fog fog = new Fog();

        [SerializeField]
        PostProcessResources m_Resources;

        public bool haveBundlesBeenInited { get; private set; }

        // Takes the resources and sets up the effect bundles (no effect renders here).
        public void Init(PostProcessResources resources)
        {
            if (resources) m_Resources = resources;
            haveBundlesBeenInited = true;
        }
    }

    public sealed partial class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public PostProcessLayer targetLayer;
        public bool isGlobal;
        public float blendDistance;
        public float weight = 1f;
        public float priority;

        // Tells the post-process manager that volume settings changed; nothing blends volumes here.
        public static void DispatchVolumeSettingsChangedEvent() { }
    }
}
