/*
 * Builds a replacement body for a host character from resources embedded in the assembly: a
 * gzip-compressed skinned mesh, a separate weight table and two textures. Apply moves the host's
 * existing bones toward the mesh's joint layout and bakes the mesh into that fitted pose. It then
 * hides the old renderers and adds two skinned renderers, one for the body and one for the sword
 * triangles, plus a skin, a hitbox and a MeltatixModelIdentity. Read and Material cache their
 * results in static fields, so every model shares one parsed Source and one material.
 * ConfigureSoldier reads the MeltatixModelIdentity that Apply adds, so it must run after Apply on
 * the same object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Rendering;
namespace Zenlelin.Meltatix;

internal static class MeltatixModel
{
    /// <summary>
    /// A Joint's head and tail are in the mesh file's own space, and parent indexes the joints
    /// array, with a negative value marking a root. Every per-vertex array in Source has the same
    /// length.
    /// </summary>
    internal const string Prefix = "MeltatixSupplied"; private sealed class Joint { public string name; public Vector3 head, tail; public int parent; } private sealed class Source { public Joint[] joints; public Vector3[] vertices, normals; public Vector2[] uv; public BoneWeight[] weights; public int[] triangles; }
    /// <summary>
    /// These are static, so the first parsed Source and the first built material are reused by
    /// every later Apply call; Source arrays must therefore not be changed in place.
    /// </summary>
    private static Source cached; private static Material material, ivoryMaterial; private static Mesh soldierLOD;
    private static Vector3 Vector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    /// <summary>
    /// Reads a 4-byte tag and a version that must be 1, then the joints as length-prefixed UTF-8
    /// name, head, tail and parent. It then reads a vertex count with, for each vertex, position,
    /// normal, uv, four bone indices and four weights, and ends with a triangle index count and the
    /// indices.
    /// </summary>
    private static Source Read()
    {
        if (cached != null) return cached;
        using Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Meltatix.Mesh");
        using GZipStream gz = new GZipStream(raw, CompressionMode.Decompress); using BinaryReader r = new BinaryReader(gz);
        // A mismatch throws before anything is cached, so cached stays null and a later call
        // parses the resource again.
        if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "HA01" || r.ReadInt32() != 1) throw new InvalidDataException("Meltatix mesh format mismatch");
        Source s = new Source { joints = new Joint[r.ReadInt32()] };
        for (int i = 0; i < s.joints.Length; i++) s.joints[i] = new Joint { name = System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())), head = Vector(r), tail = Vector(r), parent = r.ReadInt32() };
        // Vertex counts outside 100 to 300000 throw before the four arrays are allocated.
        int count = r.ReadInt32(); if (count < 100 || count > 300000) throw new InvalidDataException("Meltatix mesh size invalid");
        s.vertices = new Vector3[count]; s.normals = new Vector3[count]; s.uv = new Vector2[count]; s.weights = new BoneWeight[count];
        for (int i = 0; i < count; i++) { s.vertices[i] = Vector(r); s.normals[i] = Vector(r); s.uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); s.weights[i] = new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(), weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() }; }
        s.triangles = new int[r.ReadInt32()]; for (int i = 0; i < s.triangles.Length; i++) s.triangles[i] = r.ReadInt32();
        return cached = s;
    }
    /// <summary>
    /// Loads the resource "Zenlelin.Meltatix." plus name. The 2x2 size is only a starting value,
    /// since LoadImage resizes the texture to the image. Passing linear as true skips sRGB
    /// conversion. Each call makes a new texture, so callers cache what they build.
    /// </summary>
    private static Texture2D Texture(string name, bool linear)
    {
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Meltatix." + name); using MemoryStream m = new MemoryStream(); s.CopyTo(m);
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = Prefix + name }; if (!ImageConversion.LoadImage(t, m.ToArray())) throw new InvalidDataException("Meltatix texture failed: " + name);
        t.wrapMode = TextureWrapMode.Repeat; t.anisoLevel = 4; return t;
    }
    private static Material Material()
    {
        // The Unity boolean test also treats a destroyed material as missing, so a destroyed
        // material is rebuilt rather than reused.
        if (material) return material; Material m = new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")) { name = Prefix + "Material" }; material = m;
        material.SetTexture("_MainTex", Texture("diffuse", false)); material.SetColor("_Color", Color.white); material.SetTexture("_EmTex", Texture("emissive", false)); material.SetColor("_EmColor", Color.white); material.SetFloat("_EmPower", .5f); material.SetFloat("_NormalStrength", 0); material.SetFloat("_Smoothness", .25f); material.SetFloat("_SpecularStrength", .22f); material.SetFloat("_Cull", 2); material.SetFloat("_DecalLayer", 2); material.SetFloat("_DitherOn", 1); material.EnableKeyword("DITHER"); return material;
    }
    /// <summary>
    /// Creates the ivory material once, as a copy of the shared material with only the diffuse
    /// texture swapped. It builds renderer infos over whatever base renderers the model has. Each
    /// skinned renderer's mesh replacement is its current mesh, so applying the skin changes
    /// material but not geometry. The skin is appended to the existing list, so each call adds one
    /// more skin.
    /// </summary>
    internal static SkinDef AddIvorySkin(GameObject modelObject)
    {
        if (!ivoryMaterial) { Material m = new Material(Material()) { name = "MeltatixIvoryVanguardMaterial" }; ivoryMaterial = m; ivoryMaterial.SetTexture("_MainTex", Texture("diffuse-ivory", false)); }
        var model = modelObject.GetComponent<CharacterModel>(); var controller = modelObject.GetComponent<ModelSkinController>(); var rendererInfos = model.baseRendererInfos.Select(r => new CharacterModel.RendererInfo { renderer = r.renderer, defaultMaterial = ivoryMaterial, defaultShadowCastingMode = r.defaultShadowCastingMode }).ToArray();
        SkinDef s = Skins.CreateNewSkinDef(new SkinDefParamsInfo { Name = "ZenlelinMeltatixIvoryVanguard" + modelObject.name, NameToken = "ZENLELIN_MELTATIX_IVORY", RootObject = modelObject, Icon = SkillIcons.Load("standard"), BaseSkins = Array.Empty<SkinDef>(), RendererInfos = rendererInfos, MeshReplacements = rendererInfos.Where(r => r.renderer is SkinnedMeshRenderer).Select(r => new SkinDefParams.MeshReplacement { renderer = r.renderer, mesh = ((SkinnedMeshRenderer)r.renderer).sharedMesh }).ToArray(), GameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>(), ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(), MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>() });
        controller.skins = controller.skins.Concat(new[] { s }).ToArray(); LanguageAPI.Add("ZENLELIN_MELTATIX_IVORY", "Ivory Vanguard"); return s;
    }

    /// <summary>
    /// Returns a TRS whose local Y is direction and whose local Z is forward made perpendicular to
    /// it. If that projection has squared length under .1, world up is used instead. For example,
    /// direction (0,1,0) with forward (0,0,1) keeps Z as (0,0,1), while direction (0,0,1) projects
    /// forward to zero and falls back to (0,1,0).
    /// </summary>
    private static Matrix4x4 Frame(Vector3 origin, Vector3 direction, Vector3 forward, Vector3 scale) { direction.Normalize(); forward = Vector3.ProjectOnPlane(forward, direction).normalized; if (forward.sqrMagnitude < .1f) forward = Vector3.ProjectOnPlane(Vector3.up, direction).normalized; return Matrix4x4.TRS(origin, Quaternion.LookRotation(forward, direction), scale); }
    /// <summary>
    /// The count in the header must equal the vertex count of the baked mesh. These weights become
    /// the final mesh's boneWeights, while the Source weights are used only to bake positions and
    /// to split off the sword.
    /// </summary>
    private static BoneWeight[] RepairedWeights(int count)
    {
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Meltatix.Weights"); using BinaryReader r = new BinaryReader(s);
        if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "HW01" || r.ReadInt32() != count) throw new InvalidDataException("Meltatix skin weight count mismatch");
        var weights = new BoneWeight[count]; for (int i = 0; i < count; i++) weights[i] = new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(), weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() }; return weights;
    }
    internal static void Apply(GameObject modelObject)
    {
        Source source = Read(); Transform root = modelObject.transform; CharacterModel characterModel = modelObject.GetComponent<CharacterModel>();
        // Each ragdoll's bone colliders are disabled and its rigidbodies made kinematic before the
        // controller is destroyed, so the bone transforms can be moved freely below.
        foreach (RagdollController ragdoll in root.GetComponentsInChildren<RagdollController>(true))
        {
            foreach (Transform part in ragdoll.bones) { var col = part.GetComponent<Collider>(); if (col) col.enabled = false; var rb = part.GetComponent<Rigidbody>(); if (rb) rb.isKinematic = true; }
            UnityEngine.Object.DestroyImmediate(ragdoll);
        }
        // bone returns the first transform in hierarchy order whose name matches exactly and
        // throws if none does, so every canonical joint name must exist on the host. point returns
        // that bone's position in root-local space.
        Transform[] all = root.GetComponentsInChildren<Transform>(true); Func<string, Transform> bone = name => all.FirstOrDefault(t => t.name == name) ?? throw new InvalidOperationException("Missing Mercenary bone: " + name); Func<string, Vector3> point = name => root.InverseTransformPoint(bone(name).position);
        // These three joints have no host bone; they are given pivots or borrowed bones after the
        // bind matrices are built.
        Joint[] canonical = source.joints.Where(j => j.name != "weapon" && j.name != "shield" && j.name != "cape").ToArray();
        // originalLocal is captured before any bone moves, and localPoints holds the host's
        // unfitted root-local positions that the loop aims along.
        var targetJoints = canonical.Select(j => bone(j.name)).ToArray(); var originalLocal = targetJoints.Select(t => t.localPosition).ToArray(); var localPoints = canonical.ToDictionary(j => j.name, j => point(j.name));
        var targetHeads = new Dictionary<string, Vector3>();
        // Parents must appear before their children in the joints array, because
        // targetHeads[p.name] is read for each child. A parent that is weapon, shield or cape
        // would not be found there.
        foreach (Joint joint in canonical)
        {
            Vector3 target;
            if (joint.parent < 0) target = localPoints[joint.name];
            else
            {
                Joint p = source.joints[joint.parent];
                Vector3 age = joint.head - p.head, aim = localPoints[joint.name] - localPoints[p.name];
                // Pelvis, thighs and any host pair whose points nearly coincide take their
                // direction from the source bone instead of from the host.
                if (joint.name == "pelvis" || joint.name.StartsWith("thigh.") || aim.sqrMagnitude < .0001f) aim = age;
                // Each child sits from its fitted parent along the chosen direction, at the source
                // bone's length times .92. For example, an age of (0,.5,0) with an aim of (.1,0,0)
                // gives the parent's target plus (.46,0,0).
                target = targetHeads[p.name] + aim.normalized * age.magnitude * .92f;
            }
            targetHeads[joint.name] = target;
            // Positions are set in world space, parents first, so each child's own assignment
            // overrides the shift it inherited when its parent moved.
            bone(joint.name).position = root.TransformPoint(target);
        }
        // Records each fitted bone's local offset next to its original one, so that
        // MeltatixProportions can work from both.
        var proportions = modelObject.AddComponent<MeltatixProportions>(); proportions.Joints = targetJoints; proportions.OriginalLocal = originalLocal; proportions.DesiredLocal = targetJoints.Select(t => t.localPosition).ToArray();
        // Every old renderer is disabled and forced off, and skinned ones lose their mesh. Only
        // renderers without child transforms have their objects deactivated, so objects that still
        // hold children stay active.
        var originalRenderers = root.GetComponentsInChildren<Renderer>(true); foreach (Renderer r in originalRenderers) { r.enabled = false; r.forceRenderingOff = true; if (r is SkinnedMeshRenderer s) s.sharedMesh = null; if (r.transform.childCount == 0) r.gameObject.SetActive(false); }
        Transform[] bones = new Transform[source.joints.Length]; Matrix4x4[] bind = new Matrix4x4[bones.Length];
        // bind[i] maps a point from the source joint's frame into the host's fitted root-local
        // frame. It first undoes the frame at the source head, aimed along the source bone, then
        // applies a frame at the fitted host position aimed at the next bone in the chain, scaled
        // by .92. Here direction holds the origin and up holds the aim.
        for (int i = 0; i < source.joints.Length; i++)
        {
            // Skipped joints keep a null bone and a zero bind matrix until the pass below fills
            // them.
            Joint j = source.joints[i]; string name = j.name; if (name == "shield" || name == "cape" || name == "weapon") continue;
            bones[i] = bone(name); Vector3 direction = point(name), up = Vector3.up, scale = Vector3.one * .92f; string target = null;
            // Hands aim at their second finger's first joint on the same side, taken from the
            // name's last character. Feet keep the source bone's own direction, and the pelvis
            // origin is the midpoint of the two thighs.
            if (name.StartsWith("thigh.")) target = name.Replace("thigh.", "calf."); else if (name.StartsWith("calf.")) target = name.Replace("calf.", "foot."); else if (name.StartsWith("upper_arm.")) target = name.Replace("upper_arm.", "lower_arm."); else if (name.StartsWith("lower_arm.")) target = name.Replace("lower_arm.", "hand."); else if (name.StartsWith("clavicle.")) target = name.Replace("clavicle.", "upper_arm."); else if (name == "stomach") target = "chest"; else if (name == "chest") target = "neck"; else if (name == "neck") target = "head"; else if (name.StartsWith("hand.")) target = "finger2.1." + name[name.Length - 1]; else if (name.StartsWith("foot.")) up = j.tail - j.head; else if (name == "pelvis") direction = (point("thigh.l") + point("thigh.r")) * .5f;
            if (target != null) up = point(target) - direction;
            bind[i] = Frame(direction, up, Vector3.forward, scale) * Frame(j.head, j.tail - j.head, Vector3.forward, Vector3.one).inverse;
        }
        // The mesh must contain chest, hand.l and hand.r, since a missing name gives index -1 and
        // the array reads below would fail.
        int chest = Array.FindIndex(source.joints, j => j.name == "chest"), handL = Array.FindIndex(source.joints, j => j.name == "hand.l"), handR = Array.FindIndex(source.joints, j => j.name == "hand.r");
        // The weapon shares hand.l's bone and bind. Shield and cape get new pivot transforms under
        // hand.r and chest, aligned with the root, and borrow those joints' bind matrices. The
        // cape pivot sits at its head baked through the chest bind.
        for (int i = 0; i < source.joints.Length; i++) { var j = source.joints[i]; if (j.name == "weapon") { bones[i] = bones[handL]; bind[i] = bind[handL]; } else if (j.name == "shield") { Transform pivot = new GameObject("MeltatixShieldPivot").transform; pivot.SetParent(bones[handR], false); pivot.position = bones[handR].position; pivot.rotation = root.rotation; bones[i] = pivot; bind[i] = bind[handR]; } else if (j.name == "cape") { Transform pivot = new GameObject(Prefix + j.name).transform; pivot.SetParent(bones[chest], false); pivot.position = root.TransformPoint(bind[chest].MultiplyPoint3x4(j.head)); pivot.rotation = root.rotation; bones[i] = pivot; bind[i] = bind[chest]; } }
        Vector3[] vertices = new Vector3[source.vertices.Length], normals = new Vector3[vertices.Length];
        // Bakes the rest pose as each vertex's weighted blend under each influencing bind, with
        // normals taken through the inverse-transpose. Weights of .75 and .25 give .75·A(v) +
        // .25·B(v). Zero-weight slots are skipped, so their bone index is never used.
        for (int v = 0; v < vertices.Length; v++) { BoneWeight w = source.weights[v]; int[] h = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 }; float[] wt = { w.weight0, w.weight1, w.weight2, w.weight3 }; for (int k = 0; k < 4; k++) if (wt[k] > 0) { vertices[v] += bind[h[k]].MultiplyPoint3x4(source.vertices[v]) * wt[k]; normals[v] += bind[h[k]].inverse.transpose.MultiplyVector(source.normals[v]) * wt[k]; } normals[v].Normalize(); }
        // Vertices are in root-local space, so each bindpose maps root-local into the bone's
        // current local space. The 32-bit index format allows vertex counts above 65535.
        Mesh mesh = new Mesh { name = Prefix + "Mesh", indexFormat = IndexFormat.UInt32, vertices = vertices, normals = normals, uv = source.uv, boneWeights = RepairedWeights(vertices.Length), bindposes = bones.Select(t => t.worldToLocalMatrix * root.localToWorldMatrix).ToArray(), triangles = source.triangles }; mesh.RecalculateBounds(); mesh.RecalculateTangents();
        // Bounds are a fixed 8-unit box centred one unit above the root and are not recomputed
        // from the mesh, and updateWhenOffscreen keeps skinning running offscreen.
        GameObject rendererObject = new GameObject(Prefix + "Renderer") { layer = modelObject.layer }; rendererObject.transform.SetParent(root, false); SkinnedMeshRenderer renderer = rendererObject.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh = mesh; renderer.bones = bones; renderer.rootBone = bone("ROOT"); renderer.sharedMaterial = Material(); renderer.quality = SkinQuality.Bone4; renderer.updateWhenOffscreen = true; renderer.localBounds = new Bounds(new Vector3(0, 1, 0), new Vector3(8, 8, 8)); renderer.shadowCastingMode = ShadowCastingMode.On;
        // A triangle goes to the sword when its first vertex's first bone index is the weapon
        // joint. If there is no weapon joint, the index is -1 and every triangle stays in the
        // body.
        int swordJoint = Array.FindIndex(source.joints, j => j.name == "weapon"); var swordTriangles = new List<int>(); var bodyTriangles = new List<int>(); for (int t = 0; t < source.triangles.Length; t += 3) { var list = source.weights[source.triangles[t]].boneIndex0 == swordJoint ? swordTriangles : bodyTriangles; list.Add(source.triangles[t]); list.Add(source.triangles[t + 1]); list.Add(source.triangles[t + 2]); }
        // Both meshes keep the full vertex set, so indices from source.triangles stay valid in
        // each, and only their triangle lists differ.
        Mesh swordMesh = UnityEngine.Object.Instantiate(mesh); swordMesh.name = "MeltatixSwordMesh"; swordMesh.triangles = swordTriangles.ToArray(); mesh.triangles = bodyTriangles.ToArray();
        // The sword renderer uses the same bones array as the body, so both deform together. The
        // material field was already set by the Material() call above.
        GameObject swordObject = new GameObject("MeltatixSwordRenderer") { layer = modelObject.layer }; swordObject.transform.SetParent(root, false); SkinnedMeshRenderer swordRenderer = swordObject.AddComponent<SkinnedMeshRenderer>(); swordRenderer.sharedMesh = swordMesh; swordRenderer.bones = bones; swordRenderer.rootBone = renderer.rootBone; swordRenderer.sharedMaterial = material; swordRenderer.quality = SkinQuality.Bone4; swordRenderer.localBounds = renderer.localBounds; swordRenderer.updateWhenOffscreen = true;
        var rendererInfos = new[] { renderer, swordRenderer }.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = material, defaultShadowCastingMode = ShadowCastingMode.On }).ToArray();
        characterModel.baseRendererInfos = rendererInfos;
        // The skin restores both new meshes when it is applied and keeps the leaf objects of the
        // old renderers deactivated. Its icon comes from the body's first primary skill variant.
        SkinDef skin = Skins.CreateNewSkinDef(new SkinDefParamsInfo { Name = "ZenlelinMeltatixSuppliedSkin", NameToken = "ZENLELIN_MELTATIX_SKIN", RootObject = modelObject, Icon = Content.Body.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef.icon, BaseSkins = Array.Empty<SkinDef>(), RendererInfos = rendererInfos, MeshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = renderer, mesh = mesh }, new SkinDefParams.MeshReplacement { renderer = swordRenderer, mesh = swordMesh } }, GameObjectActivations = originalRenderers.Where(r => r.transform.childCount == 0).Select(r => new SkinDefParams.GameObjectActivation { gameObject = r.gameObject, shouldActivate = false }).ToArray(), ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(), MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>() });
        // This replaces any skins the host had with this single skin; AddIvorySkin appends to this
        // list.
        modelObject.GetComponent<ModelSkinController>().skins = new[] { skin }; LanguageAPI.Add("ZENLELIN_MELTATIX_SKIN", "Meltatix");

        // ShieldNormal sends the source X axis through hand.r's bind as a normal
        // (inverse-transpose), and ShieldUp sends source up through the same bind as a direction.
        // Both are then expressed in the shield pivot's local space.
        MeltatixModelIdentity identity = modelObject.AddComponent<MeltatixModelIdentity>(); identity.LegacyRenderers = originalRenderers; identity.Renderer = renderer; identity.SwordRenderer = swordRenderer; identity.ShieldPivot = bones[Array.FindIndex(source.joints, j => j.name == "shield")]; identity.ShieldNormal = identity.ShieldPivot.InverseTransformDirection(root.TransformDirection(bind[handR].inverse.transpose.MultiplyVector(Vector3.right).normalized)); identity.ShieldUp = identity.ShieldPivot.InverseTransformDirection(root.TransformDirection(bind[handR].MultiplyVector(Vector3.up).normalized));
        // The held javelin follows hand.l and starts inactive.
        GameObject javelin = new GameObject("MeltatixHeldJavelin") { layer = modelObject.layer }; javelin.transform.SetParent(bones[handL], false); javelin.transform.position = bones[handL].position; javelin.transform.rotation = root.rotation; javelin.AddComponent<MeltatixJavelinVisual>(); javelin.SetActive(false); identity.HeldJavelin = javelin;

        // Components are matched only by the exact type name InverseKinematics, and matching ones
        // are disabled, not removed.
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) if (behaviour.GetType().Name == "InverseKinematics") behaviour.enabled = false;
        // First throws if the host has no hitbox group named Sword. That group's hitboxes are
        // replaced by a single box on hand.l.
        HitBoxGroup group = root.GetComponents<HitBoxGroup>().First(g => g.groupName == "Sword"); GameObject hitBoxObject = new GameObject("MeltatixVisibleSwordHitbox") { layer = LayerIndex.projectile.intVal }; hitBoxObject.transform.SetParent(bones[handL], false);
        // The weapon shares hand.l's bind, so its head and tail baked through that bind give the
        // blade's root-local hilt and tip.
        int sword = Array.FindIndex(source.joints, j => j.name == "weapon"); Vector3 hilt = bind[handL].MultiplyPoint3x4(source.joints[sword].head), tip = bind[handL].MultiplyPoint3x4(source.joints[sword].tail);
        hitBoxObject.transform.position = root.TransformPoint((hilt + tip) * .5f); hitBoxObject.transform.rotation = Quaternion.LookRotation(root.TransformVector(tip - hilt), root.up);
        // The box is centred between hilt and tip and its Z axis runs along the blade. A hilt at
        // (0,1,0) and a tip at (0,2,0) give a centre at (0,1.5,0) and a Z scale of 1.35.
        hitBoxObject.transform.localScale = new Vector3(.65f, .65f, Vector3.Distance(hilt, tip) + .35f); group.hitBoxes = new[] { hitBoxObject.AddComponent<HitBox>() };
        // Blade direction and normal are stored in hand.l's local space, so they stay valid as the
        // hand animates. SwordTip is the hitbox transform, whose position is the blade's midpoint.
        identity.BladeDirection = bones[handL].InverseTransformDirection(root.TransformDirection(tip - hilt)).normalized; identity.BladeNormal = bones[handL].InverseTransformDirection(root.TransformDirection(bind[handL].inverse.transpose.MultiplyVector(Vector3.forward))).normalized; identity.SwordTip = hitBoxObject.transform;
        // The retarget binding receives bones, names and parent indices in the same source joint
        // order. AlwaysAnimate matches the renderers' updateWhenOffscreen setting.
        modelObject.AddComponent<PresentationFeedback>(); Zenlelin.Pantheon.LegacyRetargetBinding.Configure(modelObject, "meltatix", bones, source.joints.Select(j => j.name).ToArray(), source.joints.Select(j => j.parent).ToArray()); modelObject.GetComponent<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
        Plugin.Log.LogInfo("Supplied Meltatix model bound: " + vertices.Length + " vertices, " + source.joints.Length + " weighted bones.");
    }
    /// <summary>
    /// Requires the MeltatixModelIdentity added by Apply. It hides the sword renderer, replaces the
    /// optional held javelin with a spear on hand.l aimed along BladeDirection, and marks both the
    /// identity and any MeltatixPose as soldier.
    /// </summary>
    internal static void ConfigureSoldier(GameObject root)
    {
        // The low-detail mesh is built once from the first soldier's body mesh and then shared by
        // every later soldier, while each soldier keeps its own full mesh.
        MeltatixModelIdentity id = root.GetComponent<MeltatixModelIdentity>(); id.IsSoldier = true; id.SwordRenderer.forceRenderingOff = true; if (id.HeldJavelin) UnityEngine.Object.DestroyImmediate(id.HeldJavelin); id.HeldJavelin = null; Transform hand = root.GetComponentsInChildren<Transform>(true).First(t => t.name == "hand.l"); GameObject spear = new GameObject("MeltatixSoldierSpear") { layer = root.layer }; spear.transform.SetParent(hand, false); spear.transform.position = hand.position; spear.transform.rotation = Quaternion.LookRotation(hand.TransformDirection(id.BladeDirection), root.transform.up); spear.AddComponent<MeltatixJavelinVisual>(); var pose = root.GetComponent<MeltatixPose>(); if (pose) pose.IsSoldier = true; if (!soldierLOD) soldierLOD = MeltatixSoldierDetail.BuildMesh(id.Renderer.sharedMesh); var detail = root.AddComponent<MeltatixSoldierDetail>(); detail.FullMesh = id.Renderer.sharedMesh; detail.LowMesh = soldierLOD;
    }
}
