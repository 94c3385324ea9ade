// Stand-in for the game's skins: a SkinDef gives a model its renderer materials, meshes and shown parts; ModelSkinController
// applies one of a model's skins.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>What a skin changes on a model; the renderers and objects named are those under the skin's root object.</summary>
    public partial class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public partial struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        [Serializable]
        public partial struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        /// <summary>A projectile's ghost the skin swaps (nothing here swaps ghosts).</summary>
        [Serializable]
        public partial struct ProjectileGhostReplacement
        {
        }

        /// <summary>A minion's skin the skin picks (nothing here picks minion skins).</summary>
        [Serializable]
        public partial struct MinionSkinReplacement
        {
        }

        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
    }

    /// <summary>
    /// A skin: its base skins first, then its own parameters. Applied to a model, the parts it names are found by their path
    /// under rootObject; the model gets the renderer infos (and wears them at once), the meshes and the shown or hidden parts.
    /// </summary>
    public partial class SkinDef : ScriptableObject
    {
        /// <summary>The skin's changes gathered from its base skins and its own parameters, as paths under the root.</summary>
        sealed class RuntimeSkin
        {
            public readonly List<(string path, CharacterModel.RendererInfo info)> rendererInfos = new List<(string, CharacterModel.RendererInfo)>();
            public readonly List<(string path, Mesh mesh)> meshes = new List<(string, Mesh)>();
            public readonly List<(string path, bool active)> activations = new List<(string, bool)>();
        }

        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;
        public UnlockableDef unlockableDef;
        public string unlockableName;

        [NonSerialized]
        RuntimeSkin _runtimeSkin;

        RuntimeSkin Bake()
        {
            var baked = new RuntimeSkin();
            foreach (SkinDef baseSkin in baseSkins ?? Array.Empty<SkinDef>())
                if (baseSkin && baseSkin != this)
                {
                    RuntimeSkin inherited = baseSkin._runtimeSkin ?? (baseSkin._runtimeSkin = baseSkin.Bake());
                    baked.rendererInfos.AddRange(inherited.rendererInfos);
                    baked.meshes.AddRange(inherited.meshes);
                    baked.activations.AddRange(inherited.activations);
                }
            if (!skinDefParams || !rootObject)
                return baked;
            Transform root = rootObject.transform;
            foreach (CharacterModel.RendererInfo info in skinDefParams.rendererInfos)
                if (info.renderer)
                    baked.rendererInfos.Add((PathUnder(root, info.renderer.transform), info));
            foreach (SkinDefParams.MeshReplacement replacement in skinDefParams.meshReplacements)
                if (replacement.renderer)
                    baked.meshes.Add((PathUnder(root, replacement.renderer.transform), replacement.mesh));
            foreach (SkinDefParams.GameObjectActivation activation in skinDefParams.gameObjectActivations)
                if (activation.gameObject)
                    baked.activations.Add((PathUnder(root, activation.gameObject.transform), activation.shouldActivate));
            return baked;
        }

        static string PathUnder(Transform root, Transform part)
        {
            var names = new List<string>();
            for (Transform at = part; at && at != root; at = at.parent)
                names.Insert(0, at.name);
            return string.Join("/", names);
        }

        static Transform Find(Transform root, string path)
        {
            return path.Length == 0 ? root : root.Find(path);
        }

        /// <summary>The skin's parameters: from an asset address in the game (none here), else its own.</summary>
        public (string address, SkinDefParams parameters) GetSkinParams()
        {
            return (null, skinDefParams);
        }

        internal void Apply(GameObject modelObject)
        {
            if (!modelObject)
                return;
            RuntimeSkin baked = _runtimeSkin ?? (_runtimeSkin = Bake());
            Transform root = modelObject.transform;
            foreach ((string path, Mesh mesh) in baked.meshes)
            {
                Transform part = Find(root, path);
                Renderer renderer = part ? part.GetComponent<Renderer>() : null;
                if (renderer is SkinnedMeshRenderer skinned)
                    skinned.sharedMesh = mesh;
                else if (part && part.GetComponent<MeshFilter>())
                    part.GetComponent<MeshFilter>().sharedMesh = mesh;
            }
            foreach ((string path, bool active) in baked.activations)
            {
                Transform part = Find(root, path);
                if (part)
                    part.gameObject.SetActive(active);
            }
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            if (!model || baked.rendererInfos.Count == 0)
                return;
            var infos = new List<CharacterModel.RendererInfo>();
            foreach ((string path, CharacterModel.RendererInfo info) in baked.rendererInfos)
            {
                Transform part = Find(root, path);
                Renderer renderer = part ? part.GetComponent<Renderer>() : null;
                if (!renderer)
                    continue;
                CharacterModel.RendererInfo copy = info;
                copy.renderer = renderer;
                int existing = infos.FindIndex(i => i.renderer == renderer);
                if (existing >= 0)
                    infos[existing] = copy;
                else
                    infos.Add(copy);
            }
            model.baseRendererInfos = infos.ToArray();
            model.OverlaysChanged();
        }
    }

    /// <summary>The skins a model can wear; a body's model wears the body's skin when it starts.</summary>
    public partial class ModelSkinController : MonoBehaviour
    {
        /// <summary>How the game spreads a skin change over frames; here every skin is applied at once.</summary>
        public enum SkinApplicationMode
        {
        }

        public SkinDef[] skins = Array.Empty<SkinDef>();

        /// <summary>Raised with the skin's index after a skin was applied.</summary>
        public event Action<int> onSkinApplied;

        [field: NonSerialized]
        public int currentSkinIndex { get; private set; } = -1;

        void Start()
        {
            CharacterModel model = GetComponent<CharacterModel>();
            CharacterBody body = model && model.body ? model.body : GetComponentInParent<CharacterBody>();
            if (body && skins.Length > 0)
                ApplySkin((int)body.skinIndex);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex])
                return;
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply(gameObject);
            onSkinApplied?.Invoke(skinIndex);
        }

        public IEnumerator ApplySkinAsync(int skinIndex, SkinApplicationMode mode)
        {
            ApplySkin(skinIndex);
            yield break;
        }
    }
}
