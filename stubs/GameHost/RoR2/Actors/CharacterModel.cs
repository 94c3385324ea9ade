// Stand-in for the game's CharacterModel and its helpers: which materials a body's renderers wear (their own plus timed
// overlays) and whether they show; nothing is drawn, the renderers only hold what they are given.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum VisibilityLevel
    {
        Invisible,
        Visible,
        VisibleToEveryone
    }

    /// <summary>The renderers of a body's model. UpdateMaterials gives each renderer its default material and the overlays in force.</summary>
    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public string defaultMaterialAddress;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        /// <summary>The fade the model was last drawn with (1 is fully shown); models here are never faded.</summary>
        public float oldFade = 1f;
        [NonSerialized]
        public List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();

        [SerializeField]
        SkinnedMeshRenderer mainSkinnedMeshRenderer;
        [NonSerialized]
        int activeOverlayCount;

        void Awake()
        {
            temporaryOverlays = new List<TemporaryOverlayInstance>();
            if (!mainSkinnedMeshRenderer)
                foreach (RendererInfo info in baseRendererInfos)
                    if (info.renderer is SkinnedMeshRenderer skinned)
                    {
                        mainSkinnedMeshRenderer = skinned;
                        break;
                    }
        }

        void Update()
        {
            float deltaTime = Time.deltaTime;
            bool changed = false;
            foreach (TemporaryOverlayInstance overlay in temporaryOverlays.ToArray())
                changed |= overlay.Tick(deltaTime);
            if (changed)
                UpdateMaterials();
        }

        /// <summary>Renderers wear their default material followed by the materials of the overlays, which a hidden model does not show.</summary>
        void UpdateMaterials()
        {
            bool shown = visibility >= VisibilityLevel.Visible;
            var overlays = new List<Material>();
            if (shown)
                foreach (TemporaryOverlayInstance overlay in temporaryOverlays)
                    if (overlay != null && overlay.materialInstance)
                        overlays.Add(overlay.materialInstance);
            activeOverlayCount = overlays.Count;
            foreach (RendererInfo info in baseRendererInfos)
            {
                if (!info.renderer || !info.defaultMaterial)
                    continue;
                var materials = new List<Material> { info.defaultMaterial };
                if (!info.ignoreOverlays)
                    materials.AddRange(overlays);
                info.renderer.sharedMaterials = materials.ToArray();
            }
        }

        internal void OverlaysChanged()
        {
            UpdateMaterials();
        }
    }

    /// <summary>Makes overlays for a model object.</summary>
    public static partial class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject owner)
        {
            return new TemporaryOverlayInstance(owner);
        }
    }

    /// <summary>
    /// A material laid over a model for a while: once added to a CharacterModel it wears a copy of originalMaterial, fades it
    /// by alphaCurve (into _ExternalAlpha) when animateShaderAlpha is set, and ends after duration seconds.
    /// </summary>
    public partial class TemporaryOverlayInstance
    {
        static readonly int ExternalAlpha = Shader.PropertyToID("_ExternalAlpha");

        readonly GameObject owner;

        public Material originalMaterial;
        public Material materialInstance;
        public float duration = 1f;
        public float stopwatch;
        public bool animateShaderAlpha;
        public AnimationCurve alphaCurve;
        public bool destroyComponentOnEnd;
        public bool destroyObjectOnEnd;
        public CharacterModel assignedCharacterModel;

        internal TemporaryOverlayInstance(GameObject owner)
        {
            this.owner = owner;
        }

        public void AddToCharacterModel(CharacterModel characterModel)
        {
            if (!characterModel || assignedCharacterModel == characterModel)
                return;
            if (!materialInstance && originalMaterial)
                materialInstance = new Material(originalMaterial);
            assignedCharacterModel = characterModel;
            characterModel.temporaryOverlays.Add(this);
            characterModel.OverlaysChanged();
        }

        internal void RemoveFromCharacterModel()
        {
            CharacterModel model = assignedCharacterModel;
            assignedCharacterModel = null;
            if (model)
            {
                model.temporaryOverlays.Remove(this);
                model.OverlaysChanged();
            }
        }

        /// <summary>Ends the overlay: it leaves its model and, when told to, takes its object with it.</summary>
        public void Destroy()
        {
            RemoveFromCharacterModel();
            if (materialInstance)
                UnityEngine.Object.Destroy(materialInstance);
            materialInstance = null;
            if (destroyObjectOnEnd && owner)
                UnityEngine.Object.Destroy(owner);
        }

        /// <summary>Advances the overlay; true when it ended.</summary>
        internal bool Tick(float deltaTime)
        {
            stopwatch += deltaTime;
            if (animateShaderAlpha && alphaCurve != null && materialInstance)
                materialInstance.SetFloat(ExternalAlpha, alphaCurve.Evaluate(duration > 0f ? stopwatch / duration : 1f));
            if (stopwatch < duration)
                return false;
            Destroy();
            return true;
        }
    }

    /// <summary>Scales its object by overallCurve over timeMax seconds from the scale it started with.</summary>
    public partial class ObjectScaleCurve : MonoBehaviour
    {
        public AnimationCurve overallCurve;
        public bool useOverallCurveOnly;
        public float timeMax = 5f;
        public float time;
        public bool useUnscaledTime;
        public bool playOnlyWhenReady;
        public Action maxTimeReachedDelegate;

        [NonSerialized]
        Vector3 baseScale;

        void Awake()
        {
            baseScale = transform.localScale;
        }

        void Update()
        {
            time += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            UpdateScale(time);
            if (time >= timeMax && maxTimeReachedDelegate != null)
            {
                Action reached = maxTimeReachedDelegate;
                maxTimeReachedDelegate = null;
                reached();
            }
        }

        public void Reset()
        {
            time = 0f;
            UpdateScale(0f);
        }

        void UpdateScale(float currentTime)
        {
            float t = timeMax > 0f ? Mathf.Clamp01(currentTime / timeMax) : 1f;
            float factor = overallCurve != null ? overallCurve.Evaluate(t) : 1f;
            transform.localScale = baseScale * factor;
        }
    }

    /// <summary>The bones of a model's ragdoll (nothing is simulated here).</summary>
    public partial class RagdollController : MonoBehaviour
    {
        public Transform[] bones = Array.Empty<Transform>();
    }

    /// <summary>Marks an item model shown on a character.</summary>
    public partial class ItemDisplay : MonoBehaviour
    {
    }

    /// <summary>An item display that shows a separate follower model.</summary>
    public partial class ItemFollower : MonoBehaviour
    {
        public GameObject followerPrefab;
    }
}
