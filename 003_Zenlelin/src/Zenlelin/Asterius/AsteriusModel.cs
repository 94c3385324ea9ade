/*
 * Replaces a character model's visible geometry with a skinned mesh read from embedded resources.
 * Apply decodes the mesh once through Read, builds a bone hierarchy under the model root, splits
 * the triangles into body, sword and axe meshes, and gives each its own SkinnedMeshRenderer with
 * one shared material. The decoded source, the default material and the ashen material live in
 * static fields, so each is built once per process. AddAshenSkin expects Apply to have run on the
 * same object, because NewSkin copies the renderer infos and skins that Apply installs.
 * AsteriusModelIdentity holds the created renderers, bones and weapon references, and keeps the
 * old renderers hidden.
 */
using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Linq; using System.Reflection; using System.Text; using System.Xml; using R2API; using RoR2; using UnityEngine; using UnityEngine.AddressableAssets; using RoR2.Animation; using Zenlelin.Pantheon;
namespace Zenlelin.Asterius;
internal static class AsteriusModel {
 internal const string Prefix = "AsteriusAuthored"; internal const float SizeMultiplier = 1.2F;
 private static Source cached; private static Material material, ashen;
 /// <summary>
 /// Head and Tail are in the model root's local space. Parent indexes the joint array and is
 /// negative for a root joint; a parent must come before its children, because Apply reads
 /// bones[j.Parent] while still filling the array.
 /// </summary>
 private sealed class Joint { internal string Name; internal Vector3 Head, Tail; internal int Parent; }
 private sealed class Source { internal Joint[] Joints; internal Vector3[] Vertices, Normals; internal Vector2[] UV; internal BoneWeight[] Weights; internal int[] Triangles; }
 private static Vector3 ReadVector(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
 /// <summary>
 /// Decodes a gzip stream: a magic tag and version 1, then the joints (a length-prefixed UTF-8
 /// name, head, tail and parent each), then per vertex a position, normal, UV, four bone indices
 /// and four weights, then a counted triangle index list. The first result is cached, so later
 /// calls return the same instance.
 /// </summary>
 private static Source Read() {
  if (cached != null) return cached;
  using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Asterius.Mesh");
  using GZipStream gz = new(s, CompressionMode.Decompress); using BinaryReader r = new(gz);
  if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "HA01" || r.ReadInt32() != 1) throw new InvalidDataException("Asterius mesh format");
  Source m = new() { Joints = new Joint[r.ReadInt32()] };
  for (int i = 0; i < m.Joints.Length; i++) m.Joints[i] = new Joint { Name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())), Head = ReadVector(r), Tail = ReadVector(r), Parent = r.ReadInt32() };
  int count = r.ReadInt32(); m.Vertices = new Vector3[count]; m.Normals = new Vector3[count]; m.UV = new Vector2[count]; m.Weights = new BoneWeight[count];
  for (int i = 0; i < count; i++) { m.Vertices[i] = ReadVector(r); m.Normals[i] = ReadVector(r); m.UV[i] = new(r.ReadSingle(), r.ReadSingle()); m.Weights[i] = new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(), weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() }; }
  m.Triangles = new int[r.ReadInt32()]; for (int i = 0; i < m.Triangles.Length; i++) m.Triangles[i] = r.ReadInt32();
  return cached = m;
 }
 /// <summary>
 /// Reads a separate, uncompressed weight table whose header count must equal the mesh's vertex
 /// count. These weights deform the rendered mesh. The weights from Read are used only to split
 /// triangles and to find weapon tips.
 /// </summary>
 private static BoneWeight[] DeformationWeights(int count) {
  using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Asterius.Weights");
  using BinaryReader r = new(s);
  if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "HW01" || r.ReadInt32() != count) throw new InvalidDataException("Asterius skin weight count mismatch");
  BoneWeight[] w = new BoneWeight[count];
  for (int i = 0; i < count; i++) w[i] = new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(), weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
  return w;
 }
 /// <summary>
 /// LoadImage replaces the 2x2 placeholder with the decoded image at its real size. The texture has
 /// mipmaps and is named with Prefix.
 /// </summary>
 private static Texture2D Texture(string name) {
  using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Asterius." + name);
  using MemoryStream ms = new(); if (s == null) throw new InvalidDataException("Asterius texture missing " + name);
  s.CopyTo(ms);
  Texture2D t = new(2, 2, TextureFormat.RGBA32, true); if (!t.LoadImage(ms.ToArray())) throw new InvalidDataException(name); t.name = Prefix + name; t.wrapMode = TextureWrapMode.Repeat; t.anisoLevel = 4; return t;
 }
 private static Material Material() {
  // Unity's bool conversion rebuilds the material if a cached one was destroyed.
  if (material) return material;
  material = new(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")) { name = "AsteriusSuppliedMaterial" };
  material.SetTexture("_MainTex", Texture("diffuse")); material.SetColor("_Color", Color.white);
  material.SetTexture("_EmTex", Texture("emissive")); material.SetColor("_EmColor", Color.white); material.SetFloat("_EmPower", .45F);
  material.SetFloat("_Smoothness", .24F); material.SetFloat("_SpecularStrength", .18F); material.SetFloat("_NormalStrength", 0); material.SetFloat("_Cull", 2);
  material.SetFloat("_DitherOn", 1); material.EnableKeyword("DITHER"); return material;
 }
 /// <summary>
 /// Each call lowers the parent origin by 0.34 and multiplies the root scale again.
 /// </summary>
 internal static void Apply(GameObject modelObject) {
  Source source = Read(); Transform root = modelObject.transform; CharacterModel model = modelObject.GetComponent<CharacterModel>();
  Transform location = root.parent;
  // The vertical offset is applied to the root's parent, so that parent must exist and must not be
  // the body object.
  if (!location || location.GetComponent<CharacterBody>()) throw new InvalidOperationException("Asterius requires a separate native presentation origin");
  location.localPosition -= Vector3.up * .34F;
  root.localScale *= SizeMultiplier;
  // Ragdoll bones get their colliders disabled and their rigidbodies made kinematic, then the
  // controller is destroyed at once.
  foreach (RagdollController ragdoll in root.GetComponentsInChildren<RagdollController>(true)) {
   foreach (Transform rb in ragdoll.bones) {
    Component physical = rb; Collider collider = physical.GetComponent<Collider>(); if (collider) collider.enabled = false; Rigidbody body = physical.GetComponent<Rigidbody>(); if (body) body.isKinematic = true;
   }
   UnityEngine.Object.DestroyImmediate(ragdoll);
  }
  // Captured before the new renderers exist, so the array holds only the old renderers.
  Renderer[] legacy = root.GetComponentsInChildren<Renderer>(true);
  // Only childless renderer objects are deactivated, so a renderer object that also parents other
  // transforms stays active.
  foreach (Renderer r in legacy) { r.forceRenderingOff = true; r.enabled = false; if (r is SkinnedMeshRenderer skinned) skinned.sharedMesh = null; if (r.transform.childCount == 0) r.gameObject.SetActive(false); }
  Transform[] bones = new Transform[source.Joints.Length];
  // Every bone starts with the root's rotation, so a bind pose differs from the root only by
  // position and parent scale.
  for (int i = 0; i < bones.Length; i++) { Joint j = source.Joints[i]; Transform b = new GameObject(Prefix + j.Name).transform; b.SetParent(j.Parent < 0 ? root : bones[j.Parent], false); b.position = root.TransformPoint(j.Head); b.rotation = root.rotation; bones[i] = b; }

  // The 32-bit index format allows more than 65,535 vertices.
  Mesh amesh = new() { name = "AsteriusExactSourceMesh", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = source.Vertices, normals = source.Normals, uv = source.UV, boneWeights = DeformationWeights(source.Vertices.Length),
   bindposes = bones.Select(t => t.worldToLocalMatrix * root.localToWorldMatrix).ToArray(), triangles = source.Triangles };
  // Bounds and tangents are computed once, before cloning, so all three copies inherit them.
  Mesh @base = amesh; @base.RecalculateBounds(); @base.RecalculateTangents();
  int swordBone = System.Array.FindIndex(source.Joints, j => j.Name == "sword"), axeBone = System.Array.FindIndex(source.Joints, j => j.Name == "axe");
  List<int> bodyTriangles = new(), swordTriangles = new(), axeTriangles = new();
  // A triangle is sorted by the primary bone of its first vertex alone, and the sword is tested
  // before the axe. For example, a triangle (10, 11, 12) whose vertex 10 is driven mainly by the
  // sword joint goes wholly into the sword mesh.
  for (int i = 0; i < source.Triangles.Length; i += 3) (source.Weights[source.Triangles[i]].boneIndex0 == swordBone ? swordTriangles : source.Weights[source.Triangles[i]].boneIndex0 == axeBone ? axeTriangles : bodyTriangles).AddRange(new[] { source.Triangles[i], source.Triangles[i + 1], source.Triangles[i + 2] });
  // Each split mesh keeps the full vertex set and only its own triangles.
  Mesh bodyMesh = UnityEngine.Object.Instantiate(@base); bodyMesh.name = "AsteriusBodyMesh"; bodyMesh.triangles = bodyTriangles.ToArray();
  Mesh swordMesh = UnityEngine.Object.Instantiate(@base); swordMesh.name = "AsteriusSwordMesh"; swordMesh.triangles = swordTriangles.ToArray();
  Mesh axeMesh = UnityEngine.Object.Instantiate(@base); axeMesh.name = "AsteriusAxeMesh"; axeMesh.triangles = axeTriangles.ToArray();
  // All three renderers share one bone array and one material. Wide fixed bounds together with
  // offscreen updates keep animated weapons from being culled.
  Func<string, Mesh, SkinnedMeshRenderer> make = (name, m) => { GameObject go = new(name) { layer = modelObject.layer }; go.transform.SetParent(root, false); SkinnedMeshRenderer sr = go.AddComponent<SkinnedMeshRenderer>(); sr.sharedMesh = m; sr.bones = bones; sr.rootBone = bones[0]; sr.sharedMaterial = Material(); sr.quality = SkinQuality.Bone4; sr.updateWhenOffscreen = true; sr.localBounds = new Bounds(new(0, SizeMultiplier, 0), Vector3.one * 60); sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; return sr; };
  AsteriusModelIdentity identity = modelObject.AddComponent<AsteriusModelIdentity>();
  identity.BodyRenderer = make("AsteriusBodyRenderer", bodyMesh); identity.SwordRenderer = make("AsteriusSwordRenderer", swordMesh); identity.AxeRenderer = make("AsteriusAxeRenderer", axeMesh);
  identity.Bones = bones; identity.BoneNames = source.Joints.Select(j => j.Name).ToArray(); identity.LegacyRenderers = legacy; identity.SwordHand = bones[System.Array.FindIndex(source.Joints, j => j.Name == "hand.r")]; identity.AxeHand = bones[System.Array.FindIndex(source.Joints, j => j.Name == "hand.l")];
  // These fixed axes are the directions along which PropTip looks for each weapon's farthest
  // vertex.
  identity.SwordBone = bones[swordBone]; identity.AxeBone = bones[axeBone]; identity.SwordDirection = new Vector3(-.0312943F, -.2444120F, .9691663F).normalized; identity.AxeDirection = new Vector3(.1638835F, .8767083F, .4522441F).normalized;
  // PropTip returns a root-local point, so it is converted to world space before the tip is placed
  // under the weapon bone.
  identity.SwordTip = Tip(bones[swordBone], root.TransformPoint(PropTip(source, swordBone, identity.SwordDirection))); identity.AxeTip = Tip(bones[axeBone], root.TransformPoint(PropTip(source, axeBone, identity.AxeDirection)));
  identity.SwordGripOffset = identity.SwordBone.localPosition; identity.AxeGripOffset = identity.AxeBone.localPosition;
  // The parent indices are passed in the same order as the bones and their names.
  LegacyRetargetBinding.Configure(modelObject, "asterius", bones, identity.BoneNames, source.Joints.Select(j => j.Parent).ToArray());
  // Components are matched by type name only, so any MonoBehaviour named InverseKinematics is
  // disabled.
  foreach (MonoBehaviour ik in root.GetComponentsInChildren<MonoBehaviour>(true)) if (ik.GetType().Name == "InverseKinematics") ik.enabled = false;
  // The material field is already set here, because make called Material() for each renderer.
  RoR2.CharacterModel.RendererInfo[] infos = new[] { identity.BodyRenderer, identity.SwordRenderer, identity.AxeRenderer }.Select(r => new RoR2.CharacterModel.RendererInfo { renderer = r, defaultMaterial = material, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On }).ToArray();
  // This replaces any existing skins with a single default. NewSkin reads baseRendererInfos, so
  // the assignment must come first.
  model.baseRendererInfos = infos; modelObject.GetComponent<ModelSkinController>().skins = new[] { NewSkin(modelObject, "Default", "ZENLELIN_ASTERIUS_SKIN", material, "portrait") };
  // AlwaysAnimate keeps the bones moving offscreen, matching updateWhenOffscreen on the renderers.
  LanguageAPI.Add("ZENLELIN_ASTERIUS_SKIN", "Asterius"); modelObject.GetComponent<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
 }
 /// <summary>
 /// The tip is parented without keeping its world pose, then moved to the given world point, so it
 /// follows the weapon bone.
 /// </summary>
 private static Transform Tip(Transform parent, Vector3 point) { Transform tip = new GameObject("AsteriusWeaponTip").transform; tip.SetParent(parent, false); tip.position = point; return tip; }
 /// <summary>
 /// Among vertices mainly driven by the bone (weight0 not below 0.95), picks the one with the
 /// largest dot product with the axis. With axis (0,0,1), the vertex (0,0,2) beats (0,0,1). If no
 /// vertex qualifies, the joint tail is returned.
 /// </summary>
 private static Vector3 PropTip(Source source, int bone, Vector3 axis) {
  float max = float.NegativeInfinity; Vector3 point = source.Joints[bone].Tail;
  for (int i = 0; i < source.Vertices.Length; i++) if (source.Weights[i].boneIndex0 == bone && !(source.Weights[i].weight0 < .95F)) { float d = Vector3.Dot(source.Vertices[i], axis); if (d > max) { max = d; point = source.Vertices[i]; } }
  return point;
 }
 /// <summary>
 /// Copies each base renderer with the given material. The mesh replacements record each skinned
 /// renderer's current mesh, so applying the skin restores the split meshes.
 /// </summary>
 private static SkinDef NewSkin(GameObject root, string name, string token, Material mat, string icon) {
  RoR2.CharacterModel.RendererInfo[] infos = root.GetComponent<CharacterModel>().baseRendererInfos.Select(r => new RoR2.CharacterModel.RendererInfo { renderer = r.renderer, defaultMaterial = mat, defaultShadowCastingMode = r.defaultShadowCastingMode }).ToArray();
  return Skins.CreateNewSkinDef(new SkinDefParamsInfo { Name = "ZenlelinAsterius" + name + root.name, NameToken = token, RootObject = root, Icon = SkillIcons.Load(icon), BaseSkins = Array.Empty<SkinDef>(), RendererInfos = infos,
   MeshReplacements = infos.Where(i => i.renderer is SkinnedMeshRenderer).Select(i => new RoR2.SkinDefParams.MeshReplacement { renderer = i.renderer, mesh = ((SkinnedMeshRenderer)i.renderer).sharedMesh }).ToArray(), GameObjectActivations = Array.Empty<RoR2.SkinDefParams.GameObjectActivation>(),
   ProjectileGhostReplacements = Array.Empty<RoR2.SkinDefParams.ProjectileGhostReplacement>(), MinionSkinReplacements = Array.Empty<RoR2.SkinDefParams.MinionSkinReplacement>() });
 }
 internal static SkinDef AddAshenSkin(GameObject root) {
  // The ashen material copies the default material's settings and swaps only the diffuse texture.
  // It is cached after the first call.
  if (!ashen) { ashen = new Material(Material()) { name = "AsteriusAshenSovereignMaterial" }; ashen.SetTexture("_MainTex", Texture("diffuse-ashen")); }
  // The new skin is appended after the existing skins, not replacing them.
  SkinDef skin = NewSkin(root, "Ashen", "ZENLELIN_ASTERIUS_ASHEN", ashen, "ashen"); ModelSkinController controller = root.GetComponent<ModelSkinController>(); controller.skins = controller.skins.Concat(new[] { skin }).ToArray();
  LanguageAPI.Add("ZENLELIN_ASTERIUS_ASHEN", "Ashen Sovereign"); return skin;
 }
}
/// <summary>
/// Apply fills these fields after AddComponent. Nothing here sets the two Released flags or
/// IsDisplay.
/// </summary>
internal sealed class AsteriusModelIdentity : MonoBehaviour {
 public SkinnedMeshRenderer BodyRenderer, SwordRenderer, AxeRenderer;
 public Renderer[] LegacyRenderers;
 public Transform[] Bones;
 public string[] BoneNames;
 public Transform SwordHand, AxeHand, SwordBone, AxeBone, SwordTip, AxeTip;
 public Vector3 SwordDirection, AxeDirection, SwordGripOffset, AxeGripOffset;
 public bool SwordVisualReleased, AxeVisualReleased, IsDisplay;
 /// <summary>
 /// A name that is not found gives index -1, which throws.
 /// </summary>
 internal Transform Bone(string name) => Bones[Array.IndexOf<string>(BoneNames, name)];
 private void Awake() => Suppress();
 private void OnEnable() => Suppress();
 /// <summary>
 /// Awake runs during AddComponent, before LegacyRenderers is assigned, so the hiding takes effect
 /// on later enables. Destroyed renderers are skipped by Unity's bool check.
 /// </summary>
 private void Suppress() { if (LegacyRenderers != null) foreach (Renderer renderer in LegacyRenderers) if (renderer) renderer.forceRenderingOff = true; }
}
