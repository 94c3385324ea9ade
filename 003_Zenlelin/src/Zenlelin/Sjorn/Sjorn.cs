/*
 * Replaces a character model's native look with a skinned mesh read from a gzip-compressed
 * embedded resource, and adds small effect components. SjornModel.Apply reads the mesh data once
 * and caches it. It turns off the native renderers and ragdoll physics and builds a fresh bone
 * hierarchy from the joint list. It then splits the triangles into body, axe and bottle meshes and
 * registers them with CharacterModel and a single new skin. The bones, hands, tips and rest
 * rotations are stored on SjornModelIdentity and SjornProportions for other components to read.
 * The mesh data, material and textures are created on first use and shared by every model.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Unity.Profiling;
using R2API;
using Zenlelin.Pantheon;
namespace Zenlelin.Sjorn
{
    public sealed class SjornImpactVisual : MonoBehaviour
    {
        /// <summary>
        /// Kind chooses the asset in Start: 0 axe circle, 1 heavy sword, 2 drink, 3 and 4 quake,
        /// and any other value roll. Active is one static set shared by every instance and holds
        /// only the enabled ones.
        /// </summary>
        public int Kind; internal static readonly HashSet<SjornImpactVisual> Active = new HashSet<SjornImpactVisual>();
        private void OnEnable() { Active.Add(this); }
        private void OnDisable() { Active.Remove(this); }
        private void Start()
        {
            var effect = GetComponent<EffectComponent>();
            // The scale comes from the effect data and is clamped to at least 0.1. It is 1 when
            // there is no EffectComponent or no data.
            float scale = effect && effect.effectData != null ? Mathf.Max(.1f, effect.effectData.scale) : 1f;
            // Kinds 2 and up throw away the spawn rotation, so these visuals stay aligned to the
            // world.
            if (Kind >= 2) transform.rotation = Quaternion.identity;
            string asset = Kind == 0 ? "axe-circle" : Kind == 1 ? "heavy-sword" : Kind == 2 ? "drink" : Kind == 3 || Kind == 4 ? "quake" : "roll";
            var native = LegacyNativeVisual.Add(transform, asset, scale, new Color(1f, .86f, .63f));
            // Kind 4 uses the same quake asset as Kind 3 but with a reduced slam intensity. Only
            // Kind 3 plays the slam sound.
            if (Kind == 4) native.SlamIntensity = .18f;
            if (Kind == 3) FeedbackAudio.Play(gameObject, "Play_loader_R_variant_slam", .3f, "landing");
        }
    }

    internal sealed class SjornBrewVisual : MonoBehaviour
    {
        internal Color Tint;
        private LegacyNativeVisual native;
        /// <summary>
        /// native stays null until Start runs, so the Unity null check in Update skips the frames
        /// before it exists.
        /// </summary>
        private void Start() => native = LegacyNativeVisual.Add(transform, "brew", 1, Tint);
        /// <summary>
        /// Tint is copied every frame, so a colour set after Start still reaches the visual.
        /// </summary>
        private void Update() { if (native) native.Tint = Tint; }
    }

    internal static class SjornModel
    {
        internal const string Prefix = "SjornAuthored";
        private sealed class Joint { internal string Name; internal Vector3 Head, Tail; internal int Parent; }
        private sealed class Source { internal Joint[] Joints; internal Vector3[] Vertices, Normals; internal Vector2[] UV; internal BoneWeight[] Weights; internal int[] Triangles; }
        private static Source cached;
        private static Material material;
        private static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        /// <summary>
        /// The layout is a 4-byte tag and version 1, then a joint count and each joint's
        /// length-prefixed UTF-8 name, head, tail and parent index. Next come a vertex count and,
        /// per vertex, position, normal, UV, four bone indexes and four weights. Last are a
        /// triangle index count and the indexes.
        /// </summary>
        private static Source Read()
        {
            // Only a read that succeeds is cached. A read that throws leaves cached null, so the
            // next call reads the resource again.
            if (cached != null) return cached;
            using (var raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Sjorn.Mesh"))
            using (var gzip = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress))
            using (var reader = new BinaryReader(gzip))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "HA01" || reader.ReadInt32() != 1) throw new InvalidDataException("Sjorn mesh format");
                var source = new Source { Joints = new Joint[reader.ReadInt32()] };
                for (int i = 0; i < source.Joints.Length; i++) source.Joints[i] = new Joint { Name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())), Head = ReadVector(reader), Tail = ReadVector(reader), Parent = reader.ReadInt32() };
                int count = reader.ReadInt32(); source.Vertices = new Vector3[count]; source.Normals = new Vector3[count]; source.UV = new Vector2[count]; source.Weights = new BoneWeight[count];
                for (int i = 0; i < count; i++) { source.Vertices[i]=ReadVector(reader); source.Normals[i]=ReadVector(reader); source.UV[i]=new Vector2(reader.ReadSingle(), reader.ReadSingle()); source.Weights[i]=new BoneWeight { boneIndex0=reader.ReadInt32(), boneIndex1=reader.ReadInt32(), boneIndex2=reader.ReadInt32(), boneIndex3=reader.ReadInt32(), weight0=reader.ReadSingle(), weight1=reader.ReadSingle(), weight2=reader.ReadSingle(), weight3=reader.ReadSingle() }; }
                source.Triangles = new int[reader.ReadInt32()]; for (int i = 0; i < source.Triangles.Length; i++) source.Triangles[i] = reader.ReadInt32();
                return cached = source;
            }
        }
        /// <summary>
        /// LoadImage replaces the 2x2 placeholder with the decoded size and keeps mipmaps. A
        /// missing resource or bytes that cannot be decoded both throw.
        /// </summary>
        private static Texture2D Texture(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Zenlelin.Sjorn.{name}")) using (var memory = new MemoryStream())
            {
                if (stream == null) throw new InvalidDataException("Sjorn texture missing " + name);
                stream.CopyTo(memory); var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(texture, memory.ToArray())) throw new InvalidDataException(name);
                texture.name = Prefix + name; texture.wrapMode = TextureWrapMode.Repeat; texture.anisoLevel = 4; return texture;
            }
        }
        /// <summary>
        /// The material is built once, and the textures are loaded only during that first build. It
        /// uses the HGStandard shader with back-face culling, emission power .45 and dithering on.
        /// </summary>
        private static Material Material()
        {
            if (material) return material;
            material = new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")) { name = "SjornSuppliedMaterial" };
            material.SetTexture("_MainTex", Texture("diffuse")); material.SetColor("_Color", Color.white); material.SetTexture("_EmTex", Texture("emissive")); material.SetColor("_EmColor", Color.white); material.SetFloat("_EmPower", .45f);
            material.SetFloat("_Smoothness", .24f); material.SetFloat("_SpecularStrength", .18f); material.SetFloat("_NormalStrength", 0); material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back); material.SetFloat("_DitherOn", 1); material.EnableKeyword("DITHER");
            return material;
        }

        /// <summary>
        /// modelObject must have a parent that is not the CharacterBody. That parent is lowered to
        /// y -.923. The later steps depend on Material() running inside add before the renderer
        /// infos read the material field.
        /// </summary>
        internal static void Apply(GameObject modelObject)
        {
            Source source = Read(); Transform root = modelObject.transform;
            CharacterModel characterModel = modelObject.GetComponent<CharacterModel>();
            Transform presentationRoot = root.parent; if (!presentationRoot || presentationRoot.GetComponent<CharacterBody>()) throw new InvalidOperationException("Sjorn requires a separate native presentation origin");
            presentationRoot.localPosition = new Vector3(presentationRoot.localPosition.x, -.923f, presentationRoot.localPosition.z);
            // Each ragdoll bone's collider is disabled and its rigidbody made kinematic before the
            // controller is destroyed, so the bones stop reacting to physics.
            foreach (var ragdoll in root.GetComponentsInChildren<RagdollController>(true)) { foreach (Transform bone in ragdoll.bones) { var collider = bone.GetComponent<Collider>(); if (collider) collider.enabled = false; var body = bone.GetComponent<Rigidbody>(); if (body) body.isKinematic = true; } UnityEngine.Object.DestroyImmediate(ragdoll); }
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            // A leaf renderer object is deactivated. A renderer object with children stays active
            // with rendering off, because its children may be bones that are matched by name
            // below.
            foreach (var renderer in renderers) { renderer.forceRenderingOff = true; renderer.enabled = false; if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = null; if (renderer.transform.childCount == 0) renderer.gameObject.SetActive(false); }
            var native = root.GetComponentsInChildren<Transform>(true); var nativeBones = new Transform[source.Joints.Length]; var bones = new Transform[source.Joints.Length]; var nativeRest = new Quaternion[source.Joints.Length]; var localRest = new Vector3[source.Joints.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // Native bones are matched by name, and the first match in hierarchy order wins.
                // With no match the native bone is null and its rest rotation is identity.
                var joint = source.Joints[i]; nativeBones[i] = native.FirstOrDefault(t => t.name == joint.Name);
                nativeRest[i] = nativeBones[i] ? Quaternion.Inverse(root.rotation) * nativeBones[i].rotation : Quaternion.identity;
                // A negative parent index attaches the bone to root. Otherwise the parent must
                // already exist in bones, so the joint list has to give each parent before its
                // children.
                var bone = new GameObject(Prefix + joint.Name).transform; bone.SetParent(joint.Parent < 0 ? root : bones[joint.Parent], false);
                bone.position = root.TransformPoint(joint.Head);
                // Every bone starts with root's rotation, so the bind poses below differ only by
                // each head's position.
                bone.rotation = root.rotation;
                bones[i] = bone; localRest[i] = bone.localPosition;
            }
            var rawMesh = new Mesh { name = "SjornExactSourceMesh", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = source.Vertices, normals = source.Normals, uv = source.UV, boneWeights = source.Weights,
                bindposes = bones.Select(bone => bone.worldToLocalMatrix * root.localToWorldMatrix).ToArray(), triangles = source.Triangles };
            // UInt32 indexing lets the mesh hold more than 65535 vertices.
            var mesh = rawMesh; mesh.RecalculateBounds(); mesh.RecalculateTangents();
            int axeBone = Array.FindIndex(source.Joints, j => j.Name == "axe"), bottleBone = Array.FindIndex(source.Joints, j => j.Name == "bottle");
            var bodyIndexes = new List<int>(); var axeIndexes = new List<int>(); var bottleIndexes = new List<int>();
            // Only the first vertex of each triangle decides its group. For triangle (10, 11, 12),
            // if vertex 10's boneIndex0 is the axe joint, all three indexes go to the axe list,
            // even when 11 and 12 are weighted to the body.
            for (int i = 0; i < source.Triangles.Length; i += 3) (source.Weights[source.Triangles[i]].boneIndex0 == axeBone ? axeIndexes : source.Weights[source.Triangles[i]].boneIndex0 == bottleBone ? bottleIndexes : bodyIndexes).AddRange(new[] { source.Triangles[i], source.Triangles[i+1], source.Triangles[i+2] });
            // The three meshes are full copies with identical vertices and weights. Only their
            // triangle lists differ.
            Mesh bodyMesh = UnityEngine.Object.Instantiate(mesh); bodyMesh.name = "SjornBodyMesh"; bodyMesh.triangles = bodyIndexes.ToArray(); Mesh axeMesh = UnityEngine.Object.Instantiate(mesh); axeMesh.name = "SjornAxeMesh"; axeMesh.triangles = axeIndexes.ToArray(); Mesh bottleMesh = UnityEngine.Object.Instantiate(mesh); bottleMesh.name = "SjornBottleMesh"; bottleMesh.triangles = bottleIndexes.ToArray();
            // All three renderers share the same bones array. updateWhenOffscreen and the 60-unit
            // bounds centred 1.2 up stop culling from hiding a part while the animated pose moves
            // it.
            Func<string, Mesh, SkinnedMeshRenderer> add = (name, m) => { var go = new GameObject(name) { layer = modelObject.layer }; go.transform.SetParent(root, false); var r = go.AddComponent<SkinnedMeshRenderer>(); r.sharedMesh = m; r.bones = bones; r.rootBone = bones[0]; r.sharedMaterial = Material(); r.quality = SkinQuality.Bone4; r.updateWhenOffscreen = true; r.localBounds = new Bounds(new Vector3(0, 1.2f, 0), Vector3.one * 60); r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; return r; };
            var identity = modelObject.AddComponent<SjornModelIdentity>(); identity.BodyRenderer = add("SjornBodyRenderer", bodyMesh); identity.AxeRenderer = add("SjornAxeRenderer", axeMesh); identity.BottleRenderer = add("SjornBottleRenderer", bottleMesh); identity.Bones = bones; identity.BoneNames = source.Joints.Select(j => j.Name).ToArray(); identity.LegacyRenderers = renderers;
            identity.AxeHand = bones[Array.FindIndex(source.Joints, j => j.Name == "hand.r")]; identity.BottleHand = bones[Array.FindIndex(source.Joints, j => j.Name == "hand.l")];
            identity.AxeBone = bones[axeBone]; identity.BottleBone = bones[bottleBone]; identity.AxeDirection = (source.Joints[axeBone].Tail - source.Joints[axeBone].Head).normalized; identity.BottleDirection = (source.Joints[bottleBone].Tail - source.Joints[bottleBone].Head).normalized;
            // Tip adds an empty child under the given bone at a root-space point, so the point
            // follows that bone's animation.
            identity.AxeTip = Tip(bones[axeBone], root.TransformPoint(source.Joints[axeBone].Tail));
            identity.BottleTip = Tip(bones[bottleBone], root.TransformPoint(source.Joints[bottleBone].Tail));
            // The grip offsets record each weapon bone's rest position relative to its parent
            // bone.
            identity.AxeGripOffset = identity.AxeBone.localPosition; identity.BottleGripOffset = identity.BottleBone.localPosition;
            identity.Mouth = Tip(identity.Bone("head"), root.TransformPoint(new Vector3(.04360987f, 2.152258f, .22080897f)));
            identity.BottleMouth = Tip(identity.BottleBone, root.TransformPoint(new Vector3(-.6782274f, 1.4644156f, .1750159f)));
            SjornProportions proportions = modelObject.AddComponent<SjornProportions>(); proportions.Native = nativeBones; proportions.Bones = bones; proportions.Names = identity.BoneNames; proportions.NativeRest = nativeRest; proportions.LocalRest = localRest;
            // Components are disabled by matching their type name, so any behaviour named
            // InverseKinematics is caught whatever its namespace.
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) if (behaviour.GetType().Name == "InverseKinematics") behaviour.enabled = false;
            // Reading material directly is valid here because the add calls above already created
            // it.
            var infos = new[] { identity.BodyRenderer, identity.AxeRenderer, identity.BottleRenderer }.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = material, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On }).ToArray();
            characterModel.baseRendererInfos = infos;
            // This replaces the skins array with the single default skin, so skin selection always
            // gives these renderers.
            modelObject.GetComponent<ModelSkinController>().skins = new[] { NewSkin(modelObject, "Default", "ZENLELIN_SJORN_SKIN", material, "portrait") };
            LanguageAPI.Add("ZENLELIN_SJORN_SKIN", "Sjorn");
            // AlwaysAnimate keeps the animator posing the bones while the model is off screen.
            modelObject.GetComponent<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate; modelObject.AddComponent<SjornPose>();
        }
        private static Transform Tip(Transform parent, Vector3 point) { var t = new GameObject("SjornWeaponTip").transform; t.SetParent(parent, false); t.position = point; return t; }

        private static RoR2.SkinDef NewSkin(GameObject root, string name, string token, Material mat, string icon)
        {
            // This must run after baseRendererInfos is set. Each info is copied with the given
            // material and keeps its shadow mode.
            var renderers=root.GetComponent<CharacterModel>().baseRendererInfos.Select(r => new CharacterModel.RendererInfo { renderer=r.renderer, defaultMaterial=mat, defaultShadowCastingMode=r.defaultShadowCastingMode }).ToArray();
            // The mesh replacements point each skinned renderer at the split mesh it already
            // holds, so applying the skin keeps the body, axe and bottle division.
            return Skins.CreateNewSkinDef(new SkinDefParamsInfo { Name="ZenlelinSjorn"+name+root.name, NameToken=token, RootObject=root, Icon=SkillIcons.Load(icon), BaseSkins=Array.Empty<SkinDef>(), RendererInfos=renderers,
                MeshReplacements=renderers.Where(i=>i.renderer is SkinnedMeshRenderer).Select(i=>new SkinDefParams.MeshReplacement { renderer=i.renderer, mesh=((SkinnedMeshRenderer)i.renderer).sharedMesh}).ToArray(), GameObjectActivations=Array.Empty<SkinDefParams.GameObjectActivation>(),
                ProjectileGhostReplacements=Array.Empty<SkinDefParams.ProjectileGhostReplacement>(), MinionSkinReplacements=Array.Empty<SkinDefParams.MinionSkinReplacement>() });
        }

        /// <summary>
        /// The identity and pose components are flagged as a display copy, and clearing model.body
        /// detaches the model from any body.
        /// </summary>
        internal static void SetDisplay(GameObject root)
        {
            var id = root.GetComponent<SjornModelIdentity>(); if (id) id.IsDisplay = true;
            var pose = root.GetComponent<SjornPose>(); if (pose) pose.IsDisplay = true;
            CharacterModel model = root.GetComponent<CharacterModel>(); if (model) model.body = null;
        }
    }

    internal sealed class SjornModelIdentity : MonoBehaviour
    {
        public SkinnedMeshRenderer BodyRenderer, AxeRenderer, BottleRenderer; public Renderer[] LegacyRenderers; public Transform[] Bones; public string[] BoneNames;
        public Transform AxeHand, BottleHand, AxeBone, BottleBone, AxeTip, BottleTip, Mouth, BottleMouth; public Vector3 AxeDirection, BottleDirection, AxeGripOffset, BottleGripOffset; public bool AxeVisualReleased, BottleVisualReleased, IsDisplay;
        /// <summary>
        /// An unknown name gives index -1, and the array access then throws.
        /// </summary>
        internal Transform Bone(string name) => Bones[Array.IndexOf(BoneNames, name)];
        /// <summary>
        /// Awake runs inside AddComponent, before LegacyRenderers is assigned, which is why
        /// Suppress checks for null. OnEnable sets forceRenderingOff again each time the object is
        /// re-enabled.
        /// </summary>
        private void Awake() { Suppress(); }
        private void OnEnable() { Suppress(); }
        private void Suppress() { if (LegacyRenderers != null) foreach (var r in LegacyRenderers) if (r) r.forceRenderingOff = true; }
    }
}
