/*
 * Builds a skinned creature under a presentation transform from embedded resources. Attach creates
 * an inactive root, then Build reads a JSON manifest, a binary skeleton-and-mesh file and one
 * binary pose file per clip, checking every size, index and float before it creates bones, meshes,
 * materials and SkinnedMeshRenderers, and finally hands the model to a PrismantleBeastMotion
 * component. Textures come through shared leases, while constant-colour transparent materials are
 * cloned from one Addressables template that Preload must load first. That template is static
 * state shared by every instance, and its handle is released only once a release has been
 * requested, no instance owns a clone and every clone is destroyed. Release runs from OnDestroy or
 * a failed Attach and frees what the instance created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RoR2;
using UnityEngine;
namespace Zenlelin.PrismantleBoss
{
    /// <summary>
    /// Owns the skinned beast model and its playback clips, built from
    /// embedded resources under a presentation parent of the native body.
    /// </summary>
    public sealed class PrismantleBeastAssets : MonoBehaviour
    {
        /// <summary>
        /// Prepended to every embedded resource name; Resource and Texture first turn '/' and '\'
        /// in a key into dots, so "tex/body.png" is looked up as Prefix + "tex.body.png".
        /// </summary>
        internal const string Prefix = "Zenlelin.Prismantle.Beast.";
        /// <summary>
        /// Addressables key of the material that constant-colour glass is cloned from; Preload
        /// rejects it unless its shader name equals GlassShader and it has _MainTex, _Color and
        /// _Cull.
        /// </summary>
        internal const string GlassTemplateKey = "RoR2/DLC2/village/Assets/matLVFlyingGrass_opt.mat";
        internal const string GlassShader = "Hopoo Games/Optimized/Switch/Environment/StandardSimple/StandardSimple_Transparent_Lit";
        /// <summary>
        /// Filled by JsonUtility from manifest.json; Build requires exactly 29 clips, 1 to 32
        /// materials, a non-null motion map, a finite offset and a scale in (0, 100].
        /// </summary>
        [Serializable]
        internal sealed class Manifest
        {
            public string model;
            public Vector3 offset;
            public float scale = 1f;
            public MaterialSpec[] materials;
            public ClipSpec[] clips;
            public MotionSpec motion;
            public float originalMinY;
            public float originalHeight;
        }
        /// <summary>
        /// kind "textured" (also the meaning of an empty kind) or "constantTransparent"; any other
        /// kind is rejected in CreateMaterial.
        /// </summary>
        [Serializable]
        internal sealed class MaterialSpec
        {
            public string name;
            public string kind = "textured";
            public string albedo;
            public string emissive;
            public string shaderName;
            public Color color = Color.white;
            public bool albedoSrgb = true;
            public bool emissiveSrgb = true;
            public float emissionPower = .35f;
            public float smoothness = .12f;
            public float specular = .12f;
        }
        /// <summary>
        /// contact in [0, 1] overrides the contact stored in the clip file, and -1 keeps the file's
        /// value; Build only accepts contactEnd of -1 or strictly inside (0, 1).
        /// </summary>
        [Serializable]
        internal sealed class ClipSpec
        {
            public string name;
            public string resource;
            public bool loop;
            public float contact = -1f;
            public float contactEnd = -1f; // -1 = one authored point; otherwise declared active window.
        }
        /// <summary>
        /// Passed as is to PrismantleBeastMotion.Initialize at the end of Build.
        /// </summary>
        [Serializable]
        internal sealed class MotionSpec
        {
            public string idle;
            public string walk;
            public string run;
            public string spawn;
            public string death;
            public string hit;
            public string air;
            public string land;
            public string walkBack;
            public string walkLeft;
            public string walkRight;
            public string rushTravel;
            public string[] attacks;
            public float walkSpeed = 2f;
            public float runSpeed = 5f;
            public float crossfade = .12f;
            public bool lockRootHorizontal = true;
        }
        /// <summary>
        /// Rest local transform of one bone; ReadModel guarantees parent is -1 or a smaller index,
        /// so parents are always created before their children.
        /// </summary>
        internal sealed class BoneData
        {
            internal string name;
            internal int parent;
            internal Vector3 position, scale;
            internal Quaternion rotation;
        }
        /// <summary>
        /// One submesh drawn with a single manifest material; all vertex arrays share one length
        /// and triangles index into that section only.
        /// </summary>
        internal sealed class Section
        {
            internal int material;
            internal Vector3[] positions, normals;
            internal Vector2[] uv;
            internal BoneWeight[] weights;
            internal int[] triangles;
        }
        internal sealed class ModelData
        {
            internal BoneData[] bones;
            internal Section[] sections;
        }
        /// <summary>
        /// Local bone poses are stored frame-major: the pose of bone b in frame f sits at f * count
        /// + b, so with 71 bones frame 2 bone 5 is entry 147, and the next frame of the same bone
        /// is always count entries later.
        /// </summary>
        internal sealed class BeastClip
        {
            internal readonly string Name;
            internal readonly float Duration, Contact, ContactEnd;
            internal readonly bool Loop;
            internal readonly int Frames;
            private readonly Vector3[] positions;
            private readonly Quaternion[] rotations;
            private readonly int count;
            /// <summary>
            /// Reads magic, version 1, duration, contact, bone count and frame count, then bone
            /// names, then a position and quaternion per bone per frame; world matrices are
            /// composed only to validate the pose and are not kept.
            /// </summary>
            internal BeastClip(
                Stream stream,
                string[] expected,
                ClipSpec spec,
                int[] parents,
                Vector3[] restScales)
            {
                Name = spec.name; Loop = spec.loop;
                using (BinaryReader r = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "PAM1" || r.ReadInt32() != 1)
                        throw new InvalidDataException("Unsupported Beast06 PAM1 format");
                    Duration = r.ReadSingle();
                    float declaredContact = r.ReadSingle();
                    count = r.ReadInt32(); Frames = r.ReadInt32();
                    // Duration must be in (0, 120] seconds, contact either -1 or in [0, 1], the
                    // bone count must equal the skeleton's, and Frames must be 2 to 14401, since
                    // Sample always reads a frame and its successor.
                    if (!Finite(Duration) || Duration <= 0f || Duration > 120f || !Finite(declaredContact)
                        || (declaredContact != -1f && (declaredContact < 0f || declaredContact > 1f))
                        || count != expected.Length || Frames < 2 || Frames > 14401)
                        throw new InvalidDataException("Invalid Beast06 animation header");
                    // A non-negative manifest contact wins; otherwise the file's value, which may
                    // itself be -1.
                    Contact = spec.contact >= 0f ? spec.contact : declaredContact;
                    ContactEnd = spec.contactEnd;
                    // Names must match the skeleton exactly and in order, because Sample addresses
                    // poses by bone index alone.
                    for (int i = 0; i < count; i++)
                        if (ReadName(r) != expected[i])
                            throw new InvalidDataException("Beast06 clip bone order differs from original model");
                    // checked makes an oversized count * Frames throw OverflowException instead of
                    // wrapping to a small array.
                    int n = checked(count * Frames); positions = new Vector3[n]; rotations = new Quaternion[n];
                    if (parents == null || restScales == null
                        || parents.Length != count || restScales.Length != count)
                        throw new InvalidDataException("Missing Beast animation hierarchy");
                    // Reused for every frame: each frame overwrites entries in bone order, and
                    // since parents come first, world[parents[b]] already holds this frame's
                    // matrix.
                    Matrix4x4[] world = new Matrix4x4[count];
                    for (int f = 0; f < Frames; f++) for (int b = 0; b < count; b++)
                    {
                        int at = f * count + b; Vector3 p = ReadVector(r); Quaternion q = ReadQuaternion(r);
                        if (!Finite(p) || parents[b] < -1 || parents[b] >= b)
                            throw new InvalidDataException("Invalid Beast06 animation local position/hierarchy " + Name + " bone=" + expected[b]);
                        // Clips carry no scale channel, so each bone keeps its rest scale when
                        // composed.
                        Matrix4x4 local = Matrix4x4.TRS(p, q, restScales[b]);
                        world[b] = parents[b] < 0 ? local : world[parents[b]] * local;
                        for (int k = 0; k < 16; k++) if (!Finite(world[b][k]))
                            throw new InvalidDataException("Nonfinite Beast06 animation model matrix " + Name);
                        Vector3 modelPosition = world[b].GetColumn(3);
                        // 10000 is the squared form of a 100-unit distance from the model origin.
                        if (modelPosition.sqrMagnitude > 10000f)
                            throw new InvalidDataException("Beast06 animation exceeds100m model bound " + Name + " bone=" + expected[b]);
                        // q and -q are the same rotation; flipping a key into the previous key's
                        // hemisphere keeps each pair of neighbouring keys interpolating across the
                        // smaller arc.
                        if (f > 0 && Quaternion.Dot(rotations[at - count], q) < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                        positions[at] = p; rotations[at] = q;
                    }
                    // The stream must end exactly after the last key, so a file with extra data is
                    // rejected.
                    if (r.BaseStream.ReadByte() != -1) throw new InvalidDataException("Trailing Beast06 clip data");
                }
            }
            /// <summary>
            /// Picks the two neighbouring frames and blends them; with Frames = 31, normalized 0.5
            /// gives sample 15, a = 15, t = 0, and normalized 1 gives sample 30, a = min(30, 29) =
            /// 29, t = 1, so the last frame is reached without indexing past the end.
            /// </summary>
            internal void Sample(int bone, float normalized, out Vector3 position, out Quaternion rotation)
            {
                float sample = Mathf.Clamp01(normalized) * (Frames - 1);
                int a = Mathf.Min((int)sample, Frames - 2), at = a * count + bone;
                float t = sample - a;
                position = Vector3.LerpUnclamped(positions[at], positions[at + count], t);
                rotation = Quaternion.SlerpUnclamped(rotations[at], rotations[at + count], t);
            }
        }
        /// <summary>
        /// Clearing the release flag cancels a pending ReleaseNativeAssets; if the template is
        /// still held it is reused, otherwise it is loaded synchronously and checked, and any
        /// failure frees the handle before rethrowing.
        /// </summary>
        public static void Preload()
        {
            if (!Available()) return;
            nativeGlassReleaseRequested = false;
            DrainNativeGlass();
            if (nativeGlassTemplate) return;
            try
            {
                nativeGlassHandle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>(GlassTemplateKey);
                Material template = nativeGlassHandle.WaitForCompletion();
                if (nativeGlassHandle.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded
                    || !template || !template.shader || template.shader.name != GlassShader
                    || !template.HasProperty("_MainTex") || !template.HasProperty("_Color")
                    || !template.HasProperty("_Cull"))
                    throw new InvalidDataException("Verified native transparent-lit template contract changed");
                nativeGlassTemplate = template;
            }
            catch { ReleaseNativeAssets(); throw; }
        }
        /// <summary>
        /// Only requests the release; DrainNativeGlass frees the template once no instance owns
        /// glass and every clone is gone.
        /// </summary>
        public static void ReleaseNativeAssets()
        {
            nativeGlassReleaseRequested = true;
            DrainNativeGlass();
        }
        public GameObject Root { get { return gameObject; } }
        public SkinnedMeshRenderer[] Renderers { get; private set; }
        public Transform[] Bones { get; private set; }
        public string[] BoneNames { get; private set; }
        internal int[] Parents;
        internal Vector3[] RestPositions;
        internal Quaternion[] RestRotations;
        internal Vector3[] RestScales;
        public PrismantleBeastMotion Motion { get; private set; }
        public int ClipCount { get { return Clips.Count; } }
        public Bounds SourceBounds { get; private set; }
        internal Manifest Definition { get; private set; }
        /// <summary>
        /// Keyed by manifest clip name with ordinal comparison; duplicate names are rejected in
        /// Build before Add.
        /// </summary>
        internal readonly Dictionary<string, BeastClip> Clips = new Dictionary<string, BeastClip>(StringComparer.Ordinal);
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Material> materials = new List<Material>();
        readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// Leases stay held for the life of the instance and are disposed in Release.
        /// </summary>
        readonly List<PrismantleBeastTextureCache.Lease> textureLeases = new List<PrismantleBeastTextureCache.Lease>();
        /// <summary>
        /// Per-instance map keyed by resource key plus "|" plus the sRGB flag, so a texture used by
        /// several materials takes only one lease.
        /// </summary>
        readonly Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        static UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Material> nativeGlassHandle;
        static Material nativeGlassTemplate;
        /// <summary>
        /// Clones made from the template by any instance; destroyed clones compare as false and are
        /// pruned by DrainNativeGlass.
        /// </summary>
        static readonly List<Material> nativeGlassClones = new List<Material>();
        /// <summary>
        /// Number of instances with ownsNativeGlass set; each instance adds at most one however
        /// many glass materials it creates.
        /// </summary>
        static int nativeGlassOwners;
        static bool nativeGlassReleaseRequested;
        /// <summary>
        /// True while DrainNativeGlass is hooked to RoR2Application.onUpdate, so it is added and
        /// removed only once.
        /// </summary>
        static bool nativeGlassDrainSubscribed;
        bool released;
        bool ownsNativeGlass;
        /// <summary>
        /// Reports whether the manifest is embedded, in the given assembly or by default this
        /// type's own assembly.
        /// </summary>
        public static bool Available(System.Reflection.Assembly resources = null)
        {
            System.Reflection.Assembly owner = resources ?? typeof(PrismantleBeastAssets).Assembly;
            return owner.GetManifestResourceInfo(Prefix + "manifest.json") != null;
        }
        /// <summary>
        /// The root stays inactive while Build runs, so no renderer or component acts on a
        /// half-built model; on failure Release runs at once, and the later OnDestroy call returns
        /// early because released is already set.
        /// </summary>
        public static PrismantleBeastAssets Attach(CharacterBody body, Transform parent)
        {
            if (!body || !parent) throw new ArgumentException("Beast06 requires native body and presentation parent");
            GameObject root = new GameObject("PrismantleBeast06"); root.SetActive(false);
            root.layer = parent.gameObject.layer; root.transform.SetParent(parent, false);
            PrismantleBeastAssets beast = root.AddComponent<PrismantleBeastAssets>();
            try { beast.Build(body); root.SetActive(true); return beast; }
            catch { beast.Release(); UnityEngine.Object.Destroy(root); throw; }
        }
        /// <summary>Embedded key is relative, never an absolute path or escape.</summary>
        static Stream Resource(string key)
        {
            // Rejects empty keys, keys over 512 characters and any key containing ".." or ":".
            if (string.IsNullOrEmpty(key) || key.Length > 512 || key.Contains("..") || key.Contains(":")) throw new InvalidDataException("Unsafe/missing Beast06 embedded resource key");
            Stream s = typeof(PrismantleBeastAssets).Assembly.GetManifestResourceStream(Prefix + key.Replace('\\', '.').Replace('/', '.'));
            if (s == null) throw new FileNotFoundException("Missing Beast06 embedded resource " + key);
            return s;
        }
        /// <summary>
        /// Order matters: bones must exist before meshes (bind poses and Renderer.bones) and before
        /// clips (names, parents and rest scales), and Motion comes last so it receives a complete
        /// model.
        /// </summary>
        void Build(CharacterBody body)
        {
            using (Stream m = Resource("manifest.json")) using (StreamReader mr = new StreamReader(m, Encoding.UTF8))
                { if (m.Length > 1048576) throw new InvalidDataException("Beast06 manifest allocation bound"); Definition = JsonUtility.FromJson<Manifest>(mr.ReadToEnd()); }
            Manifest d = Definition;
            if (d == null || d.materials == null || d.materials.Length < 1 || d.materials.Length > 32 || d.clips == null
                || d.clips.Length != 29 || d.motion == null || !Finite(d.scale) || d.scale <= 0f || d.scale > 100f || !Finite(d.offset))
                throw new InvalidDataException("Beast06 manifest requires exact29 clips, material/motion map and finite mount");
            // Offset and scale go on this root, so every bone and renderer parented below inherits
            // them.
            transform.localPosition = d.offset; transform.localScale = Vector3.one * d.scale;
            ModelData model; using (Stream s = Resource(d.model)) model = ReadModel(s, d.materials.Length);
            int n = model.bones.Length; Bones = new Transform[n]; BoneNames = new string[n]; Parents = new int[n];
            RestPositions = new Vector3[n]; RestRotations = new Quaternion[n]; RestScales = new Vector3[n];
            Matrix4x4[] world = new Matrix4x4[n], bind = new Matrix4x4[n];
            // Each bind pose is the inverse of the bone's rest world matrix relative to this root,
            // composed the same way as in BeastClip.
            for (int i = 0; i < n; i++)
            {
                BoneData bd = model.bones[i]; Transform t = new GameObject(bd.name).transform;
                t.gameObject.layer = gameObject.layer;
                t.SetParent(bd.parent < 0 ? transform : Bones[bd.parent], false);
                t.localPosition = bd.position; t.localRotation = bd.rotation; t.localScale = bd.scale;
                Bones[i] = t; BoneNames[i] = bd.name; Parents[i] = bd.parent;
                RestPositions[i] = bd.position; RestRotations[i] = bd.rotation; RestScales[i] = bd.scale;
                Matrix4x4 l = Matrix4x4.TRS(bd.position, bd.rotation, bd.scale);
                world[i] = bd.parent < 0 ? l : world[bd.parent] * l;
                bind[i] = world[i].inverse;
                // A non-finite inverse means the rest matrix could not be inverted, so the model
                // is rejected.
                for (int m = 0; m < 16; m++) if (!Finite(bind[i][m])) throw new InvalidDataException("Noninvertible Beast06 rest matrix");
            }
            // Materials are created in manifest order, because Section.material is an index into
            // this list.
            for (int i = 0; i < d.materials.Length; i++) materials.Add(CreateMaterial(d.materials[i]));
            Renderers = new SkinnedMeshRenderer[model.sections.Length]; bool firstBound = true;
            for (int s = 0; s < model.sections.Length; s++)
            {
                Section sec = model.sections[s];
                // 32-bit indices because a section may hold up to 1,000,000 vertices, beyond the
                // 65535 reachable with 16-bit indices.
                Mesh mesh = new Mesh { name = "PrismantleBeast06 section " + s.ToString(), indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                meshes.Add(mesh);
                mesh.vertices = sec.positions; mesh.normals = sec.normals; mesh.uv = sec.uv; mesh.boneWeights = sec.weights;
                // All sections share one bind-pose array; triangles are assigned after the vertex
                // arrays they index.
                mesh.bindposes = bind; mesh.triangles = sec.triangles; mesh.RecalculateBounds(); mesh.RecalculateTangents();
                // SourceBounds ends as the union of every section's rest-pose bounds.
                if (firstBound) { SourceBounds = mesh.bounds; firstBound = false; } else { Bounds b = SourceBounds; b.Encapsulate(mesh.bounds); SourceBounds = b; }
                GameObject rendererObject = new GameObject("PrismantleBeast06 section " + s.ToString() + " " + d.materials[sec.material].name) { layer = gameObject.layer };
                rendererObject.transform.SetParent(transform, false);
                SkinnedMeshRenderer r = rendererObject.AddComponent<SkinnedMeshRenderer>();
                // Every renderer shares the same bone array; bone 0 is always the single root,
                // since its parent must be below 0 and ReadModel allows exactly one root.
                r.sharedMesh = mesh; r.bones = Bones; r.rootBone = Bones[0]; r.sharedMaterial = materials[sec.material];
                r.quality = SkinQuality.Bone4; r.updateWhenOffscreen = true; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                Renderers[s] = r;
            }
            // Widen the rest bounds so animated poses stay inside them.
            Bounds localBounds = SourceBounds;
            const float outlineMargin = 2f;
            // Expand grows the total size by the amount given; for rest bounds of size (2, 3, 6),
            // magnitude 7, the size becomes (9, 10, 13), and tiny bounds still grow by at least 2.
            localBounds.Expand(Mathf.Max(outlineMargin, localBounds.size.magnitude));
            foreach (SkinnedMeshRenderer sr in Renderers) sr.localBounds = localBounds;
            for (int i = 0; i < d.clips.Length; i++)
            {
                ClipSpec spec = d.clips[i];
                // contact may be 0 or 1 but contactEnd must lie strictly inside (0, 1); -1 is the
                // only other value allowed for either.
                if (spec == null || string.IsNullOrEmpty(spec.name) || Clips.ContainsKey(spec.name)
                    || !Finite(spec.contactEnd) || (spec.contactEnd != -1f && (spec.contactEnd <= 0f || spec.contactEnd >= 1f))
                    || !Finite(spec.contact) || (spec.contact != -1f && (spec.contact < 0f || spec.contact > 1f)))
                    throw new InvalidDataException("Duplicate/invalid Beast06 clip metadata");
                using (Stream s = Resource(spec.resource)) Clips.Add(spec.name, new BeastClip(s, BoneNames, spec, Parents, RestScales));
            }
            Motion = gameObject.AddComponent<PrismantleBeastMotion>();
            Motion.Initialize(body, this, d.motion);
        }
        /// <summary>
        /// Textured materials accept only the deferred standard shader, which Shader.Find must
        /// resolve; the ok flag destroys the half-configured material on any exception.
        /// </summary>
        Material CreateMaterial(MaterialSpec spec)
        {
            if (spec == null || string.IsNullOrEmpty(spec.name))
                throw new InvalidDataException("Missing Beast06 material identity");
            if (spec.kind == "constantTransparent") return CreateConstantGlass(spec);
            if (!string.IsNullOrEmpty(spec.kind) && spec.kind != "textured")
                throw new InvalidDataException("Unknown Beast06 material kind " + spec.kind);
            // emissionPower must be within [0, 20]; smoothness and specular only need to be finite
            // because they are clamped to 0..1 below.
            if (string.IsNullOrEmpty(spec.albedo) || !Finite(spec.emissionPower) || spec.emissionPower < 0f || spec.emissionPower > 20f
                || !Finite(spec.smoothness) || !Finite(spec.specular))
                throw new InvalidDataException("Invalid Beast06 material binding");
            string shaderName = string.IsNullOrEmpty(spec.shaderName) ? "Hopoo Games/Deferred/Standard" : spec.shaderName;
            if (shaderName != "Hopoo Games/Deferred/Standard")
                throw new InvalidDataException("Unverified Beast06 shader binding " + shaderName);
            Shader shader = Shader.Find(shaderName);
            if (!shader) throw new InvalidOperationException("Native HGStandard unavailable for Beast06");
            Material material = new Material(shader) { name = "PrismantleBeast06 " + spec.name }; bool ok = false;
            try
            {
                // Normal strength is zeroed because no normal map is bound.
                material.SetTexture("_MainTex", Texture(spec.albedo, spec.albedoSrgb)); material.SetColor("_Color", Color.white); material.SetFloat("_NormalStrength", 0f);
                material.SetFloat("_Smoothness", Mathf.Clamp01(spec.smoothness)); material.SetFloat("_SpecularStrength", Mathf.Clamp01(spec.specular));
                material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back); material.SetFloat("_ForceSpecOn", 1f); material.EnableKeyword("FORCE_SPEC");
                if (!string.IsNullOrEmpty(spec.emissive))
                {
                    material.SetTexture("_EmTex", Texture(spec.emissive, spec.emissiveSrgb)); material.SetColor("_EmColor", Color.white); material.SetFloat("_EmPower", spec.emissionPower);
                }
                else
                {
                    // With no emissive texture, black texture, black colour and zero power leave
                    // the material with no emission.
                    material.SetTexture("_EmTex", Texture2D.blackTexture);
                    material.SetColor("_EmColor", Color.black);
                    material.SetFloat("_EmPower", 0f);
                }
                ok = true; return material;
            }
            finally { if (!ok) UnityEngine.Object.Destroy(material); }
        }

        Material CreateConstantGlass(MaterialSpec spec)
        {
            // Constant-colour glass: no albedo or emissive texture resources.
            if (!string.IsNullOrEmpty(spec.albedo) || !string.IsNullOrEmpty(spec.emissive) || !ValidSourceColor(spec.color))
                throw new InvalidDataException("Constant glass requires verified finite source linearRGBA in0..1 and no texture resources");
            // Requires a completed Preload and no pending release, otherwise the template may be
            // freed while clones exist.
            if (!nativeGlassTemplate || nativeGlassReleaseRequested) throw new InvalidOperationException("Beast06 native transparent template was not preloaded or is releasing");
            // The clone is tracked before it is configured, so a failure below is still seen by
            // DrainNativeGlass after Destroy.
            Material clone = new Material(nativeGlassTemplate) { name = "PrismantleBeast06 " + spec.name }; nativeGlassClones.Add(clone);
            try
            {
                // Override the inherited texture so _Color alone carries colour and alpha.
                clone.SetTexture("_MainTex", Texture2D.whiteTexture);
                clone.SetTextureScale("_MainTex", Vector2.one); clone.SetTextureOffset("_MainTex", Vector2.zero);
                clone.SetColor("_Color", spec.color); clone.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
                // Ownership is counted once per instance and undone once in Release.
                if (!ownsNativeGlass) { ownsNativeGlass = true; nativeGlassOwners++; }
                return clone;
            }
            catch { UnityEngine.Object.Destroy(clone); DrainNativeGlass(); throw; }
        }
        /// <summary>
        /// Each channel must be finite and within 0..1 inclusive.
        /// </summary>
        internal static bool ValidSourceColor(Color color)
        {
            return Finite(color.r) && Finite(color.g) && Finite(color.b) && Finite(color.a)
                && color.r >= 0f && color.r <= 1f && color.g >= 0f && color.g <= 1f
                && color.b >= 0f && color.b <= 1f && color.a >= 0f && color.a <= 1f;
        }
        /// <summary>
        /// Returns the per-instance copy if present; otherwise takes a lease from the shared cache
        /// keyed by assembly, dotted resource name and sRGB flag, with a factory that reads and
        /// decodes the embedded PNG.
        /// </summary>
        Texture2D Texture(string key, bool srgb)
        {
            string cacheKey = key + "|" + srgb;
            Texture2D cached; if (textureCache.TryGetValue(cacheKey, out cached)) return cached;
            PrismantleBeastTextureCache.Lease lease = PrismantleBeastTextureCache.Acquire(new PrismantleBeastTextureCache.Key(typeof(PrismantleBeastAssets).Assembly, Prefix + key.Replace('\\', '.').Replace('/', '.'), srgb), () =>
            {
                byte[] bytes; using (Stream s = Resource(key)) {
                    // At least 24 bytes so the width and height at offsets 16 to 23 can be read;
                    // at most 64 MiB.
                    if (s.Length < 24 || s.Length > 67108864) throw new InvalidDataException("Beast06 PNG size bound");
                    using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
                }
                // Checks the first four bytes of the PNG signature before decoding.
                if (bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71)
                    throw new InvalidDataException("Beast06 texture must be verified exported PNG");
                // PNG stores width and height big-endian at offsets 16 and 20 of the file.
                uint width = BigEndian(bytes, 16), height = BigEndian(bytes, 20);
                // Each side may be up to 8192 with at most 33554432 pixels: 8192 x 4096 passes,
                // 8192 x 8192 (67108864) is rejected.
                if (width < 1 || height < 1 || width > 8192 || height > 8192 || (ulong)width * height > 33554432)
                    throw new InvalidDataException("Beast06 PNG dimensions bound");
                // The linear flag is the inverse of srgb; the 2 x 2 size is replaced by LoadImage,
                // and mipmaps are requested.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, !srgb) { name = "PrismantleBeast06 " + key, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
                try { if (!t.LoadImage(bytes, true)) throw new InvalidDataException("Beast06 PNG decode failed " + key); return t; }
                catch { UnityEngine.Object.Destroy(t); throw; }
            });
            Texture2D texture = lease.Texture;
            // If recording fails, partial entries are removed and the lease is disposed so it is
            // not left held.
            try { textureCache.Add(cacheKey, texture); textures.Add(texture); textureLeases.Add(lease); }
            catch { textureCache.Remove(cacheKey); textures.Remove(texture); textureLeases.Remove(lease); lease.Dispose(); throw; }
            return texture;
        }
        /// <summary>
        /// Assembles four bytes most significant first, e.g. 00 00 01 00 yields 256.
        /// </summary>
        static uint BigEndian(byte[] bytes, int offset)
        { return (uint)bytes[offset] << 24 | (uint)bytes[offset + 1] << 16 | (uint)bytes[offset + 2] << 8 | bytes[offset + 3]; }
        /// <summary>
        /// Layout: magic, version 1, bone count, bones, section count, then per section its
        /// material, vertices and triangle indices; every value is checked as read.
        /// </summary>
        internal static ModelData ReadModel(Stream stream, int materialCount)
        {
            using (BinaryReader r = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "PBM1" || r.ReadInt32() != 1)
                    throw new InvalidDataException("Unsupported Beast06 PBM1 format");
                // The skeleton must have exactly 71 bones, the count every clip is checked
                // against.
                int n = r.ReadInt32(); if (n != 71) throw new InvalidDataException("Beast06 requires original71bones");
                ModelData m = new ModelData { bones = new BoneData[n] };
                HashSet<string> names = new HashSet<string>(StringComparer.Ordinal); int rootCount = 0;
                for (int i = 0; i < n; i++)
                {
                    string name = ReadName(r); int parent = r.ReadInt32();
                    Vector3 pos = ReadVector(r); Quaternion rot = ReadQuaternion(r); Vector3 scale = ReadVector(r);
                    // Names must be unique, parents must precede children, and each scale axis
                    // must be at least 1e-6 in size so the rest matrix stays invertible.
                    if (!names.Add(name) || parent < -1 || parent >= i || !Finite(pos) || !Finite(scale) || Mathf.Abs(scale.x) < 1e-6f || Mathf.Abs(scale.y) < 1e-6f || Mathf.Abs(scale.z) < 1e-6f) throw new InvalidDataException("Invalid/topologically unordered Beast06 rest bone");
                    if (parent < 0) rootCount++; m.bones[i] = new BoneData { name = name, parent = parent, position = pos, rotation = rot, scale = scale };
                }
                // Together with the parent rule this makes bone 0 the only root.
                if (rootCount != 1) throw new InvalidDataException("Beast06 requires one authored skeleton root");
                int sections = r.ReadInt32(); if (sections < 1 || sections > 32) throw new InvalidDataException("Beast06 section bound");
                const int maxTotalVertices = 2000000;
                m.sections = new Section[sections]; int totalVertices = 0;
                for (int s = 0; s < sections; s++)
                {
                    // checked guards the running vertex total, which may not exceed 2,000,000
                    // across all sections.
                    int mat = r.ReadInt32(), count = r.ReadInt32(); totalVertices = checked(totalVertices + count);
                    if (mat < 0 || mat >= materialCount || count < 3 || count > 1000000 || totalVertices > maxTotalVertices) throw new InvalidDataException("Beast06 vertex/material bound");
                    Section sec = new Section { material = mat, positions = new Vector3[count], normals = new Vector3[count], uv = new Vector2[count], weights = new BoneWeight[count] };
                    for (int v = 0; v < count; v++)
                    {
                        sec.positions[v] = ReadVector(r); sec.normals[v] = ReadVector(r); sec.uv[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                        int i0 = r.ReadInt32(), i1 = r.ReadInt32(), i2 = r.ReadInt32(), i3 = r.ReadInt32();
                        float w0 = r.ReadSingle(), w1 = r.ReadSingle(), w2 = r.ReadSingle(), w3 = r.ReadSingle();
                        // Positions within 10000 units of the origin (squared 1e8), normals with
                        // squared length 0.5 to 2, bone indices inside the skeleton, and
                        // non-negative weights summing to 1 within 0.002.
                        if (!Finite(sec.positions[v]) || sec.positions[v].sqrMagnitude > 100000000f || !Finite(sec.normals[v]) || sec.normals[v].sqrMagnitude < .5f || sec.normals[v].sqrMagnitude > 2f
                            || !Finite(sec.uv[v].x) || !Finite(sec.uv[v].y) || i0 < 0 || i1 < 0 || i2 < 0 || i3 < 0 || i0 >= n || i1 >= n || i2 >= n || i3 >= n
                            || !Finite(w0) || !Finite(w1) || !Finite(w2) || !Finite(w3) || w0 < 0 || w1 < 0 || w2 < 0 || w3 < 0 || Mathf.Abs(w0 + w1 + w2 + w3 - 1f) > .002f)
                            throw new InvalidDataException("Invalid Beast06 skinned vertex");
                        sec.weights[v] = new BoneWeight { boneIndex0 = i0, boneIndex1 = i1, boneIndex2 = i2, boneIndex3 = i3, weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3 };
                    }
                    int indices = r.ReadInt32();
                    // At least one triangle, whole triangles only, at most 6,000,000 indices per
                    // section.
                    if (indices < 3 || indices % 3 != 0 || indices > 6000000) throw new InvalidDataException("Beast06 index bound");
                    sec.triangles = new int[indices];
                    for (int i = 0; i < indices; i++)
                    {
                        int index = r.ReadInt32();
                        if (index < 0 || index >= count) throw new InvalidDataException("Invalid Beast06 triangle index");
                        sec.triangles[i] = index;
                    }
                    m.sections[s] = sec;
                }
                // The model file must end right after the last section.
                if (r.BaseStream.ReadByte() != -1) throw new InvalidDataException("Trailing Beast06 model data");
                return m;
            }
        }
        internal static string ReadName(BinaryReader r)
        {
            // Length prefix of 1 to 512 bytes; ReadBytes returns fewer bytes at end of stream,
            // which is turned into an error.
            int n = r.ReadInt32(); if (n < 1 || n > 512) throw new InvalidDataException("Beast06 name bound");
            byte[] b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException();
            return new UTF8Encoding(false, true).GetString(b); // Strict UTF-8: invalid sequences cannot become soft-replacement names.
        }
        internal static Vector3 ReadVector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        /// <summary>
        /// Squared length must be within 0.98 to 1.02, and the quaternion is then rescaled to unit
        /// length, e.g. squared length 1.0201 gives factor 1 / 1.01.
        /// </summary>
        internal static Quaternion ReadQuaternion(BinaryReader r) { Quaternion q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); float mag = Quaternion.Dot(q, q); if (!Finite(mag) || mag < .98f || mag > 1.02f) throw new InvalidDataException("Invalid Beast06 quaternion"); float n = 1f / Mathf.Sqrt(mag); return new Quaternion(q.x * n, q.y * n, q.z * n, q.w * n); }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        /// <summary>
        /// Puts every bone back to its authored local pose; bones already destroyed are skipped.
        /// </summary>
        internal void RestoreRest()
        {
            if (Bones == null) return;
            for (int i = 0; i < Bones.Length; i++)
            {
                // Restore every authored local channel, including scale.
                if (Bones[i]) { Bones[i].localPosition = RestPositions[i]; Bones[i].localRotation = RestRotations[i]; Bones[i].localScale = RestScales[i]; }
            }
        }
        /// <summary>
        /// Runs once per instance; meshes are detached from renderers before being destroyed,
        /// leases are disposed, and this instance's glass ownership is dropped before the shared
        /// template is checked.
        /// </summary>
        void Release()
        {
            if (released) return; released = true;
            if (Renderers != null) foreach (SkinnedMeshRenderer r in Renderers) if (r) r.sharedMesh = null;
            foreach (Mesh m in meshes) if (m) UnityEngine.Object.Destroy(m);
            foreach (Material m in materials) if (m) UnityEngine.Object.Destroy(m);
            foreach (PrismantleBeastTextureCache.Lease t in textureLeases) t.Dispose();
            textureLeases.Clear();
            meshes.Clear(); materials.Clear(); textures.Clear(); textureCache.Clear(); Clips.Clear();
            if (ownsNativeGlass) { ownsNativeGlass = false; nativeGlassOwners--; }
            DrainNativeGlass();
        }
        /// <summary>
        /// Prunes destroyed clones first; Destroy takes effect later, so while a release is
        /// requested, no owner remains and clones still exist, it polls itself from onUpdate,
        /// unhooking once that no longer holds.
        /// </summary>
        static void DrainNativeGlass()
        {
            for (int i = nativeGlassClones.Count - 1; i >= 0; i--)
                if (!nativeGlassClones[i]) nativeGlassClones.RemoveAt(i);
            bool ready = nativeGlassReleaseRequested && nativeGlassOwners == 0 && nativeGlassClones.Count != 0;
            if (ready && !nativeGlassDrainSubscribed) { RoR2.RoR2Application.onUpdate += DrainNativeGlass; nativeGlassDrainSubscribed = true; }
            if (!ready && nativeGlassDrainSubscribed) { RoR2.RoR2Application.onUpdate -= DrainNativeGlass; nativeGlassDrainSubscribed = false; }
            // The template is freed only when a release is requested, no instance owns glass and
            // no clone remains.
            if (!nativeGlassReleaseRequested || nativeGlassOwners != 0 || nativeGlassClones.Count != 0) return;
            nativeGlassTemplate = null;
            // Resetting the handle to default after release makes IsValid false, so it is never
            // released twice.
            if (nativeGlassHandle.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(nativeGlassHandle);
            nativeGlassHandle = default(UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Material>);
        }
        /// <summary>
        /// Covers normal destruction of the root; a prior Release makes this call a no-op.
        /// </summary>
        void OnDestroy() { Release(); }
    }
}
