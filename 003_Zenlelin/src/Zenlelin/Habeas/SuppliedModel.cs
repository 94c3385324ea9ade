/*
 * Replaces a character model's visible geometry with a skinned mesh read from embedded resources
 * and binds it to the model's existing bone transforms. Read decodes the gzip-compressed mesh once
 * and caches it. Apply maps each source joint onto a model transform by name and builds one matrix
 * per joint that carries source-space points into the model's rest pose. It bakes vertices and
 * normals through those matrices, then creates a SkinnedMeshRenderer whose bind poses come from
 * the bones as they stand at that moment. Ragdoll drivers and the existing renderers are turned
 * off, a single skin with the new renderer is registered, and wing, retargeting and suppression
 * helpers are attached.
 */
using Zenlelin.Pantheon;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenlelin.Habeas;
internal static class SuppliedModel {
	/// <summary>
	/// A bone of the embedded skeleton in source space; head to tail gives its direction and
	/// length, and parent is an index into the same joints array.
	/// </summary>
	sealed class Joint {
		public string name;
		public Vector3 head;
		public Vector3 tail;
		public int parent;
	}
	/// <summary>
	/// Decoded mesh: vertices, normals, uv and weights are parallel arrays of one length, and
	/// triangles index into them.
	/// </summary>
	sealed class Source {
		public Joint[] joints;
		public Vector3[] vertices;
		public Vector3[] normals;
		public Vector2[] uv;
		public BoneWeight[] weights;
		public int[] triangles;
	}
	internal const string Prefix = "HabeasSupplied";
	/// <summary>
	/// Static, so the mesh is decoded at most once per process however many models Apply is called
	/// on.
	/// </summary>
	static Source cached;
	static Material material;

	static Vector3 Vector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

	/// <summary>
	/// Stream layout, read with BinaryReader (little-endian): tag "HA01", version 1, joint count,
	/// then per joint a length-prefixed UTF-8 name, head, tail and parent index; then vertex count,
	/// per vertex position, normal, uv and four bone indices followed by four weights; then the
	/// triangle index count and the indices.
	/// </summary>
	static Source Read() {
		if (cached != null) return cached;
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Habeas.Mesh"))
		using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
		using (var r = new BinaryReader(gzip)) {
			if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "HA01" || r.ReadInt32() != 1) throw new InvalidDataException("Habeas mesh format mismatch");
			var source = new Source { joints = new Joint[r.ReadInt32()] };
			for (int i = 0; i < source.joints.Length; i++) source.joints[i] = new Joint { name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())), head = Vector(r), tail = Vector(r), parent = r.ReadInt32() };
			int count = r.ReadInt32();
			// Counts outside 100 to 300000 are rejected before four arrays of that length are
			// allocated.
			if (count < 100 || count > 300000) throw new InvalidDataException("Habeas mesh size invalid");
			source.vertices = new Vector3[count]; source.normals = new Vector3[count]; source.uv = new Vector2[count]; source.weights = new BoneWeight[count];
			for (int i = 0; i < count; i++) {
				source.vertices[i] = Vector(r); source.normals[i] = Vector(r); source.uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
				source.weights[i] = new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
					weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
			}
			source.triangles = new int[r.ReadInt32()]; for (int i = 0; i < source.triangles.Length; i++) source.triangles[i] = r.ReadInt32();
			// Only a fully read stream reaches this assignment, so an exception leaves cached null
			// and the next call decodes again.
			return cached = source;
		}
	}

	/// <summary>
	/// LoadImage replaces the 2x2 size and format with those of the encoded PNG or JPG; passing
	/// false keeps a CPU-side copy of the pixels.
	/// </summary>
	static Texture2D Texture(string name, bool linear) {
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Habeas." + name))
		using (var memory = new MemoryStream()) {
			stream.CopyTo(memory);
			var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = Prefix + name };
			if (!texture.LoadImage(memory.ToArray(), false)) throw new InvalidDataException("Habeas texture failed: " + name);
			texture.wrapMode = TextureWrapMode.Repeat; texture.anisoLevel = 4;
			return texture;
		}
	}

	static Material Material() {
		// Unity's bool conversion treats a destroyed material as false, so it is rebuilt, and the
		// two textures reloaded, only when none is alive.
		if (material) return material;
		material = new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")) { name = "HabeasSuppliedMaterial" };
		material.SetTexture("_MainTex", Texture("diffuse", false)); material.SetColor("_Color", Color.white);
		material.SetTexture("_EmTex", Texture("emissive", false)); material.SetColor("_EmColor", Color.white);
		material.SetFloat("_EmPower", .5f); material.SetFloat("_NormalStrength", 0); material.SetFloat("_Smoothness", .25f);
		material.SetFloat("_SpecularStrength", .22f); material.SetFloat("_Cull", (float)CullMode.Back); material.SetFloat("_DecalLayer", 2f);
		material.SetFloat("_DitherOn", 1); material.EnableKeyword("DITHER");
		return material;
	}

	/// <summary>
	/// Returns a transform with its origin at origin, local Y along direction and local Z along
	/// forward made perpendicular to it. Normalizing a near-zero projection gives a zero vector, so
	/// the fallback fires only when forward is parallel to direction: with direction (0,0,1) and
	/// forward (0,0,1), forward becomes world up.
	/// </summary>
	static Matrix4x4 Frame(Vector3 origin, Vector3 direction, Vector3 forward, Vector3 scale) {
		direction.Normalize(); forward = Vector3.ProjectOnPlane(forward, direction).normalized;
		if (forward.sqrMagnitude < .1f) forward = Vector3.ProjectOnPlane(Vector3.up, direction).normalized;
		return Matrix4x4.TRS(origin, Quaternion.LookRotation(forward, direction), scale);
	}

	/// <summary>
	/// Reads an uncompressed resource tagged "HW01" whose stored count must equal the mesh's vertex
	/// count. These weights drive runtime skinning, while the weights in Source are used only to
	/// bake positions in Apply.
	/// </summary>
	static BoneWeight[] RepairedWeights(int count) {
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Habeas.Weights"))
		using (var r = new BinaryReader(stream)) {
			if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "HW01" || r.ReadInt32() != count)
				throw new InvalidDataException("Skin repair vertex count mismatch");
			var weights = new BoneWeight[count];
			for (int i = 0; i < count; i++) weights[i] = new BoneWeight {
				boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
				weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle()
			};
			return weights;
		}
	}

	/// <summary>
	/// Requires a CharacterModel, ModelSkinController and Animator on modelObject, plus a transform
	/// named "ROOT" and one for each source joint other than the wing, cape and weapon joints.
	/// </summary>
	internal static void Apply(GameObject modelObject) {
		var source = Read(); var root = modelObject.transform; var characterModel = modelObject.GetComponent<CharacterModel>();
		var transforms = root.GetComponentsInChildren<Transform>(true);
		// Any name not found among all descendants, inactive ones included, throws and aborts the
		// whole bind.
		Func<string, Transform> bone = n => transforms.FirstOrDefault(t => t.name == n) ?? throw new InvalidOperationException("Missing Mercenary bone: " + n);
		Func<string, Vector3> local = n => root.InverseTransformPoint(bone(n).position);
		foreach (var drive in root.GetComponentsInChildren<RagdollController>(true)) {
			foreach (var rigidbodyBone in drive.bones) {
				// Bones stay in place but stop colliding and simulating once the RagdollController
				// driving them is destroyed.
				var body = rigidbodyBone.GetComponent<Collider>(); if (body) body.enabled = false;
				var motion = rigidbodyBone.GetComponent<Rigidbody>(); if (motion) motion.isKinematic = true;
			}
			UnityEngine.Object.DestroyImmediate(drive);
		}
		var legacyRenderers = root.GetComponentsInChildren<Renderer>(true);
		foreach (var legacyRenderer in legacyRenderers) {
			legacyRenderer.enabled = false; legacyRenderer.forceRenderingOff = true;
			if (legacyRenderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = null;
			// Objects that have children stay active so the transforms below them are not
			// deactivated along with them.
			if (legacyRenderer.transform.childCount == 0) legacyRenderer.gameObject.SetActive(false);
		}
		// bindRoots[i] maps a source-space point into root space at the rest pose of the matching
		// model bone.
		var bones = new Transform[source.joints.Length]; var bindRoots = new Matrix4x4[bones.Length];
		for (int i = 0; i < source.joints.Length; i++) {
			var joint = source.joints[i]; var name = joint.name; string tail = null;
			// These joints have no counterpart in the model; the second pass gives them
			// transforms.
			if (name.StartsWith("wing") || name is "cape" or "weapon") continue;
			bones[i] = bone(name);
			var head = local(name); var basis = Vector3.up; var scale = Vector3.one * .92f;
			if (name.StartsWith("thigh.")) tail = name.Replace("thigh.", "calf.");
			else if (name.StartsWith("calf.")) tail = name.Replace("calf.", "foot.");
			else if (name.StartsWith("upper_arm.")) tail = name.Replace("upper_arm.", "lower_arm.");
			else if (name.StartsWith("lower_arm.")) tail = name.Replace("lower_arm.", "hand.");
			else if (name.StartsWith("clavicle.")) tail = name.Replace("clavicle.", "upper_arm.");
			else if (name == "stomach") tail = "chest";
			else if (name == "chest") tail = "neck";
			else if (name == "neck") tail = "head";
			else if (name.StartsWith("hand.")) tail = "finger2.1." + name[name.Length - 1];
			else if (name.StartsWith("foot.")) basis = joint.tail - joint.head;
			else if (name == "pelvis") head = (local("thigh.l") + local("thigh.r")) * .5f;
			// Stretches along the bone so its length reaches the next target bone. For example, a
			// source bone 0.5 long with the target calf 0.6 from the thigh head gives scale.y 1.2.
			// X and Z stay at 0.92.
			if (tail != null) { basis = local(tail) - head; scale.y = basis.magnitude / (joint.tail - joint.head).magnitude; }
			// The right-hand inverse carries a source point into the source joint's own frame; the
			// left-hand Frame then places that frame at the model bone.
			bindRoots[i] = Frame(head, basis, Vector3.forward, scale) * Frame(joint.head, joint.tail - joint.head, Vector3.forward, Vector3.one).inverse;
		}
		int chest = Array.FindIndex(source.joints, j => j.name == "chest"); int hand = Array.FindIndex(source.joints, j => j.name == "hand.r");
		for (int i = 0; i < source.joints.Length; i++) {
			var joint = source.joints[i];
			// Weapon vertices share the right hand's transform and matrix, so they follow that
			// hand.
			if (joint.name == "weapon") { bones[i] = bones[hand]; bindRoots[i] = bindRoots[hand]; continue; }
			if (!joint.name.StartsWith("wing") && joint.name != "cape") continue;
			// Wings and cape get new transforms parented to the chest, placed at the joint head
			// mapped through the chest matrix, and reuse the chest matrix for baking.
			var attachment = new GameObject(Prefix + joint.name).transform; attachment.SetParent(bones[chest], false);
			attachment.position = root.TransformPoint(bindRoots[chest].MultiplyPoint3x4(joint.head)); attachment.rotation = root.rotation;
			bones[i] = attachment; bindRoots[i] = bindRoots[chest];
		}
		// Must run after the loop above creates the wing transforms. Each tip moves under its
		// recorded parent joint's transform with its world position kept, so rotating that parent
		// carries the tip.
		for (int i = 0; i < source.joints.Length; i++) if (source.joints[i].name.StartsWith("wing_tip.")) bones[i].SetParent(bones[source.joints[i].parent], true);
		var vertices = new Vector3[source.vertices.Length]; var normals = new Vector3[vertices.Length];
		// Each vertex is the weight-blended image of its source position under its bones'
		// matrices: weights 0.7 on A and 0.3 on B give 0.7·A(p) + 0.3·B(p). Normals use the
		// inverse transpose because the matrices scale unevenly, and are renormalized afterwards.
		for (int v = 0; v < vertices.Length; v++) {
			var weight = source.weights[v]; var ids = new[] { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
			var amounts = new[] { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
			for (int part = 0; part < 4; part++) if (amounts[part] > 0) {
				vertices[v] += bindRoots[ids[part]].MultiplyPoint3x4(source.vertices[v]) * amounts[part];
				normals[v] += bindRoots[ids[part]].inverse.transpose.MultiplyVector(source.normals[v]) * amounts[part];
			}
			normals[v].Normalize();
		}
		// 32-bit indices allow more than 65535 vertices. Each bind pose is world-to-bone times
		// root-to-world, matching vertices already baked into root space, so bones must be placed
		// before this line.
		var mesh = new Mesh { name = "HabeasSuppliedMesh", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices, normals = normals,
			uv = source.uv, boneWeights = RepairedWeights(vertices.Length), bindposes = bones.Select(t => t.worldToLocalMatrix * root.localToWorldMatrix).ToArray(), triangles = source.triangles };
		mesh.RecalculateBounds(); mesh.RecalculateTangents();
		var rendererObject = new GameObject("HabeasSuppliedRenderer") { layer = modelObject.layer }; rendererObject.transform.SetParent(root, false);
		var renderer = rendererObject.AddComponent<SkinnedMeshRenderer>();
		renderer.sharedMesh = mesh; renderer.bones = bones; renderer.rootBone = bone("ROOT"); renderer.sharedMaterial = Material(); renderer.quality = SkinQuality.Bone4;
		// The fixed 8-unit box one unit above the root, together with updateWhenOffscreen, keeps
		// culling from depending on the animated pose.
		renderer.updateWhenOffscreen = true; renderer.localBounds = new Bounds(new Vector3(0, 1, 0), new Vector3(8, 8, 8));
		renderer.shadowCastingMode = ShadowCastingMode.On;
		var infos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = ShadowCastingMode.On } };
		// Replaces the whole list, so CharacterModel manages only the new renderer from here on.
		characterModel.baseRendererInfos = infos;
		// The skin deactivates the same childless legacy objects that were switched off above, and
		// borrows the first primary-skill variant's icon.
		var skin = R2API.Skins.CreateNewSkinDef(new R2API.SkinDefParamsInfo {
			Name = "ZenlelinHabeasSuppliedSkin", NameToken = "ZENLELIN_HABEAS_SKIN", RootObject = modelObject,
			Icon = Content.Body.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef.icon, BaseSkins = Array.Empty<SkinDef>(),
			RendererInfos = infos, MeshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = renderer, mesh = mesh } },
			GameObjectActivations = legacyRenderers.Where(r => r.transform.childCount == 0).Select(r => new SkinDefParams.GameObjectActivation { gameObject = r.gameObject, shouldActivate = false }).ToArray(),
			ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(), MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>()
		});
		modelObject.GetComponent<ModelSkinController>().skins = new[] { skin };
		R2API.LanguageAPI.Add("ZENLELIN_HABEAS_SKIN", "Habeas the Divine");
		var suppression = modelObject.AddComponent<HabeasModelIdentity>();
		suppression.LegacyRenderers = legacyRenderers; suppression.Renderer = renderer;
		// Joints named wing.l, wing_tip.l, wing.r and wing_tip.r must exist in the mesh resource
		// for these lookups.
		modelObject.AddComponent<WingAnimation>().Configure(bones[Array.FindIndex(source.joints, j => j.name == "wing.l")],
			bones[Array.FindIndex(source.joints, j => j.name == "wing_tip.l")],
			bones[Array.FindIndex(source.joints, j => j.name == "wing.r")],
			bones[Array.FindIndex(source.joints, j => j.name == "wing_tip.r")]);
		LegacyRetargetBinding.Configure(modelObject, "habeas", bones, source.joints.Select(j => j.name).ToArray(), source.joints.Select(j => j.parent).ToArray());
		var sword = root.GetComponents<HitBoxGroup>().FirstOrDefault(group => group.groupName == "Sword");
		if (sword) {
			var def = source.joints[Array.FindIndex(source.joints, j => j.name == "weapon")];
			// The sword box is placed at the weapon joint's midpoint in root space and turned to
			// point from its head to its tail, then parented to the right hand.
			var swordStart = bindRoots[hand].MultiplyPoint3x4(def.head); var swordEnd = bindRoots[hand].MultiplyPoint3x4(def.tail);
			foreach (var hit in sword.hitBoxes) if (hit) {
				hit.transform.SetParent(bones[hand], true); hit.transform.position = root.TransformPoint((swordStart + swordEnd) * .5f);
				hit.transform.rotation = Quaternion.LookRotation(root.TransformVector(swordEnd - swordStart), root.up);
			}
		}
		// Matched by type name, so every component with that class name is disabled whatever its
		// namespace.
		foreach (var mono in root.GetComponentsInChildren<MonoBehaviour>(true)) if (mono.GetType().Name == "InverseKinematics") mono.enabled = false;
		// Keeps bones animating off screen, consistent with the renderer's updateWhenOffscreen.
		modelObject.GetComponent<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
		Plugin.Log.LogInfo("Supplied Habeas model bound: " + vertices.Length + " vertices, " + source.joints.Length + " weighted bones.");
	}
}
/// <summary>
/// Re-applies forceRenderingOff to the old renderers whenever it wakes or is enabled. During
/// AddComponent both callbacks run before Apply sets LegacyRenderers, so the null check skips that
/// first pass.
/// </summary>
sealed class HabeasModelIdentity : MonoBehaviour {
	public Renderer[] LegacyRenderers;
	public SkinnedMeshRenderer Renderer;
	void Awake() { Suppress(); }
	void OnEnable() { Suppress(); }
	void Suppress() { if (LegacyRenderers != null) foreach (var renderer in LegacyRenderers) if (renderer) renderer.forceRenderingOff = true; }
}
