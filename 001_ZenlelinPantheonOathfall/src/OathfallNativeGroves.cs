/*
 * Loads two fern meshes once, checks their LOD0 renderer, transform, bounds and material against
 * fixed expectations, and caches them as static sources for all groves. LoadAssets must run before
 * Build, and ReleaseAssets empties that cache. Build attaches a grove component under a geometry
 * object, and AddPlant places up to 112 fern instances. Each fern is shrunk or rejected by a
 * footprint test against the living regions. Every 0.125 s on an active client, Update bends the
 * ferns away from nearby local player feet and adds a wind sway. When reduced effects are
 * requested, it instead turns shadows off and holds the ferns at rest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon.Oathfall
{
	// Vanilla SpeedTree fern meshes with our own wind sway and scale.
	// Their shader remains native; only bounded transform evaluation is ours.
	internal sealed class OathfallNativeGroves : MonoBehaviour
	{
		/// <summary>
		/// Order matters: the first key backs species 0 and 1 and is grounded at its bounds centre,
		/// while the second backs species 2 and is grounded at the mesh origin in x and z.
		/// </summary>
		internal static readonly string[] AssetKeys =
		{
			"RoR2/Base/blackbeach/spmBbFern3Directional_opt.spm",
			"RoR2/Base/dampcave/spmDCFern1_opt.spm"
		};
		/// <summary>
		/// Null until LoadAssets succeeds; afterwards it holds three entries indexed by species,
		/// with the first two entries referring to the same source.
		/// </summary>
		static NativeSource[] sources;
		/// <summary>
		/// Capacity 112 matches the fixed budget that AddPlant enforces.
		/// </summary>
		readonly List<Plant> plants = new List<Plant>(112);
		internal readonly List<MeshRenderer> renderers = new List<MeshRenderer>(112);
		/// <summary>
		/// These lists hold the shared assets themselves, not copies, and OnDestroy clears them
		/// without destroying the assets.
		/// </summary>
		internal readonly List<Mesh> borrowedMeshes = new List<Mesh>(2);
		internal readonly List<Material> borrowedMaterials = new List<Material>(2);
		/// <summary>
		/// Feet of at most four living local bodies are gathered per tick, and any further users
		/// are ignored.
		/// </summary>
		readonly Vector3[] localBodyFeet = new Vector3[4];
		/// <summary>
		/// minimumVisibleHeight starts at MaxValue so the first plant sets it, and
		/// minimumScaleRatio starts at 1 because a ratio never exceeds 1.
		/// </summary>
		float nextTick, minimumScaleRatio = 1f, minimumVisibleHeight = float.MaxValue;
		bool reduced;
		float sumScaleRatios, sumVisibleHeights;
		internal int nativePlants { get { return plants.Count; } }
		internal int NearbyReactivePlants { get; private set; }
		internal float LargestPlayerBend { get; private set; }
		internal int FootprintValidatedPlants { get; private set; }
		internal int FootprintScaleReducedPlants { get; private set; }
		internal int FootprintRejectedPlants { get; private set; }
		/// <summary>
		/// Does nothing once sources is set. Because sources is assigned only after every key has
		/// passed, a failed check throws and leaves nothing cached.
		/// </summary>
		internal static void LoadAssets(Func<string, GameObject> load)
		{
			if (load == null) throw new ArgumentNullException("load");
			if (sources != null) return;
			NativeSource[] loaded = new NativeSource[AssetKeys.Length];
			for (int i = 0; i < AssetKeys.Length; i++)
			{
				var root = load(AssetKeys[i]);
				if (!root) throw new InvalidOperationException("Native grove source missing: " + AssetKeys[i]);
				MeshFilter source = null;
				// Exactly one child filter named after the root plus "_LOD0" is accepted, and a
				// second match throws.
				foreach (var candidate in root.GetComponentsInChildren<MeshFilter>(true))
					if (candidate.name == root.name + "_LOD0")
					{
						if (source) throw new InvalidOperationException("Duplicate native grove LOD0");
						source = candidate;
					}
				var sourceRenderer = source && source.sharedMesh ? source.GetComponent<MeshRenderer>() : null;
				if (!source || !source.sharedMesh || !sourceRenderer || !sourceRenderer.enabled ||
					sourceRenderer.sharedMaterials.Length != 1 || source.sharedMesh.subMeshCount != 1)
					throw new InvalidOperationException("Native grove LOD0 renderer contract changed: " + AssetKeys[i]);
				// The LOD0 transform must equal the root's within 1e-5 per matrix entry, so
				// mesh-space bounds can be used directly as the root's placement space.
				var relative = root.transform.worldToLocalMatrix * source.transform.localToWorldMatrix;
				for (int row = 0; row < 4; row++) for (int column = 0; column < 4; column++)
					if (Mathf.Abs(relative[row, column] - (row == column ? 1f : 0f)) > 0.00001f)
						throw new InvalidOperationException("Native grove source transform changed");
				if (Quaternion.Angle(root.transform.localRotation, Quaternion.identity) > 0.001f ||
					(root.transform.localScale - Vector3.one).sqrMagnitude > 0.00000001f)
					throw new InvalidOperationException("Verified native grove root orientation/scale changed");
				var mesh = source.sharedMesh;
				var materials = sourceRenderer.sharedMaterials;
				var b = mesh.bounds;
				// Height must be between 0.1 and 4, both horizontal sizes positive, and the vertex
				// count at most 1000. The single material must also use the expected SpeedTree
				// shader with a texture and cutoff and cull properties.
				if (!Finite(b.center) || !Finite(b.size) || b.size.x <= 0f || b.size.z <= 0f ||
					b.size.y < 0.1f || b.size.y > 4f || mesh.vertexCount > 1000 ||
					!materials[0] || !materials[0].shader ||
					materials[0].shader.name != "SpeedtreeOverride/SpeedtreeCustom" ||
					!materials[0].HasProperty("_MainTex") || !materials[0].GetTexture("_MainTex") ||
					!materials[0].HasProperty("_Cutoff") || !materials[0].HasProperty("_Cull"))
					throw new InvalidOperationException("Native grove mesh/material bounds contract changed");
				// radialExtent combines the farthest x and z reach from the origin. For example, x
				// from -1 to 0.6 and z from -0.8 to 0.8 give sqrt(1 + 0.64) ≈ 1.28.
				float x = Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x));
				float z = Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z));
				loaded[i] = new NativeSource
				{
					mesh = mesh, materials = materials, bounds = b,
					radialExtent = Mathf.Sqrt(x * x + z * z),
					groundedReference = i == 0 ? new Vector3(b.center.x, b.min.y, b.center.z)
						: new Vector3(0f, b.min.y, 0f),
					materialState = new NativeMaterialState
					{
						material = materials[0], shader = materials[0].shader,
						mainTexture = materials[0].GetTexture("_MainTex"),
						cutoff = materials[0].GetFloat("_Cutoff"), cull = materials[0].GetFloat("_Cull"),
						instancing = materials[0].enableInstancing
					},
					receiveShadows = sourceRenderer.receiveShadows,
					lightProbeUsage = sourceRenderer.lightProbeUsage,
					reflectionProbeUsage = sourceRenderer.reflectionProbeUsage
				};
			}
			sources = new[] { loaded[0], loaded[0], loaded[1] };
		}
		/// <summary>
		/// Rebuilds the same ground point that LoadAssets stored for either fern mesh. Any other
		/// mesh, or a call before loading, yields false and a zero vector.
		/// </summary>
		internal static bool TryGetGroundReference(Mesh mesh, out Vector3 reference)
		{
			if (sources != null && mesh)
			{
				var b = mesh.bounds;
				if (mesh == sources[0].mesh) { reference = new Vector3(b.center.x, b.min.y, b.center.z); return true; }
				if (mesh == sources[2].mesh) { reference = new Vector3(0f, b.min.y, 0f); return true; }
			}
			reference = default(Vector3);
			return false;
		}
		/// <summary>
		/// Returns the first matching source, and because entries 0 and 1 are identical, species 0
		/// and 1 share one snapshot.
		/// </summary>
		internal static bool TryGetNativeMaterialState(Mesh mesh, out NativeMaterialState state)
		{
			if (sources != null) foreach (var source in sources) if (source.mesh == mesh)
			{ state = source.materialState; return true; }
			state = default(NativeMaterialState);
			return false;
		}
		static bool Finite(Vector3 p)
		{
			return !float.IsNaN(p.x) && !float.IsInfinity(p.x) &&
				!float.IsNaN(p.y) && !float.IsInfinity(p.y) &&
				!float.IsNaN(p.z) && !float.IsInfinity(p.z);
		}

		// Drops the cached sources; meshes and materials already borrowed by
		// live groves stay in use.
		internal static void ReleaseAssets()
		{
			sources = null;
		}

		/// <summary>
		/// If the geometry already has a child named OathfallNativeGroves, its component is
		/// returned before the loaded-sources check. reducedEffects only seeds the state, which
		/// Update later brings in line with the current setting.
		/// </summary>
		internal static OathfallNativeGroves Build(GameObject geometry, bool reducedEffects)
		{
			if (!geometry) throw new ArgumentNullException("geometry");
			var existing = geometry.transform.Find("OathfallNativeGroves");
			if (existing) return existing.GetComponent<OathfallNativeGroves>();
			if (sources == null) throw new InvalidOperationException("Load native grove assets before building living regions");
			var root = new GameObject("OathfallNativeGroves");
			root.transform.SetParent(geometry.transform, false);
			var component = root.AddComponent<OathfallNativeGroves>();
			component.reduced = reducedEffects;
			return component;
		}

		internal void AddPlant(Vector3 foot, Vector3 normal, int species, float size,
			float bearing, int colony)
		{
			if (plants.Count >= 112) throw new InvalidOperationException("Native grove fixed plant budget exceeded");
			// Species outside 0 to 2 are clamped, so -3 acts as 0 and 9 acts as 2.
			var source = sources[Mathf.Clamp(species, 0, sources.Length - 1)];
			// Target height is size × 1.05 clamped to 0.9–1.6, capped so the radial reach stays
			// within 2.5. With size 1.2, a height of 0.9 and a radial extent of 1.28, the result
			// is min(1.26/0.9 = 1.4, 2.5/1.28 ≈ 1.95) = 1.4.
			float scale = Mathf.Min(Mathf.Clamp(size * 1.05f, 0.9f, 1.6f) / source.bounds.size.y,
				2.5f / source.radialExtent);
			Vector3 facing = Vector3.ProjectOnPlane(new Vector3(Mathf.Cos(bearing), 0f,
				Mathf.Sin(bearing)), normal);
			var rotation = Quaternion.LookRotation(facing.normalized, normal);
			float requested = scale;
			bool validated = false;
			Vector3 center;
			float radius;
			// Species 0 and 1 get a second try at 90% scale if the first footprint is not clear,
			// while species 2 gets a single try.
			int attempts = species < 2 ? 2 : 1;
			for (int attempt = 0; attempt < attempts; attempt++)
			{
				PlantFootprint(source, foot, rotation, scale, out center, out radius);
				if (OathfallLivingRegions.NativePlantFootprintClear(center, radius))
				{
					validated = true;
					break;
				}
				if (attempt + 1 < attempts) scale *= 0.9f;
			}
			// A plant fails if no footprint was clear or its final height is under 0.8. The
			// rejected counter and log are written before the throw, so the caller sees an
			// exception and no plant is added.
			if (!validated || scale * source.bounds.size.y < 0.8f)
			{
				FootprintRejectedPlants++;
				Debug.LogError("[Oathfall] Native fern healthy canopy placement rejected colony=" + colony +
					" plant=" + plants.Count + " species=" + species + " foot=" + foot.ToString("F4") +
					" candidateHeight=" + scale * source.bounds.size.y + " noPlantSkipped=True");
				throw new InvalidOperationException("Native fern canopy/core/pad footprint unsupported at unchanged foot " + foot.ToString("F4"));
			}
			FootprintValidatedPlants++;
			// The 0.99999 factor keeps float noise from counting an unchanged scale as reduced.
			if (scale < requested * 0.99999f)
			{
				FootprintScaleReducedPlants++;
				Debug.Log("[Oathfall] Native fern bounded footprint scale reduction colony=" + colony +
					" plant=" + plants.Count + " species=" + species + " foot=" + foot.ToString("F4") +
					" ratio=" + (scale / requested) + " visibleHeight=" + (scale * source.bounds.size.y));
			}
			float scaleRatio = scale / requested;
			float visibleHeight = scale * source.bounds.size.y;
			minimumScaleRatio = Mathf.Min(minimumScaleRatio, scaleRatio);
			sumScaleRatios += scaleRatio;
			minimumVisibleHeight = Mathf.Min(minimumVisibleHeight, visibleHeight);
			sumVisibleHeights += visibleHeight;
			var plant = new GameObject("NativeFern-" + species + "-" + plants.Count);
			plant.layer = RoR2.LayerIndex.world.intVal;
			plant.transform.SetParent(transform, false);
			plant.transform.localScale = Vector3.one * scale;
			// The scaled ground reference is offset so the mesh's ground point lands exactly on
			// foot after rotation. Apply repeats this every tick.
			var grounded = source.groundedReference * scale;
			plant.transform.SetPositionAndRotation(foot - rotation * grounded, rotation);
			plant.AddComponent<MeshFilter>().sharedMesh = source.mesh;
			var renderer = plant.AddComponent<MeshRenderer>();
			renderer.sharedMaterials = source.materials;
			renderer.receiveShadows = source.receiveShadows;
			renderer.lightProbeUsage = source.lightProbeUsage;
			renderer.reflectionProbeUsage = source.reflectionProbeUsage;
			renderer.shadowCastingMode = reduced ? UnityEngine.Rendering.ShadowCastingMode.Off :
				UnityEngine.Rendering.ShadowCastingMode.On;
			renderers.Add(renderer);
			// Phase spreads the wind timing between plants. For example, colony 2 and plant index
			// 5 give 1.46 + 6.55 = 8.01 radians.
			plants.Add(new Plant
			{
				transform = plant.transform,
				foot = foot,
				rest = rotation,
				groundedOffset = grounded,
				phase = colony * 0.73f + plants.Count * 1.31f
			});
			if (!borrowedMeshes.Contains(source.mesh)) borrowedMeshes.Add(source.mesh);
			foreach (var material in source.materials)
				if (!borrowedMaterials.Contains(material)) borrowedMaterials.Add(material);
			// The summary log fires only once, when the 112th plant is added.
			if (plants.Count == 112)
				Debug.Log("[Oathfall] Native grove canopy footprints verified=" + FootprintValidatedPlants +
					" scaleReduced=" + FootprintScaleReducedPlants + " rejected=" + FootprintRejectedPlants +
					" minScaleRatio=" + minimumScaleRatio + " meanScaleRatio=" + (sumScaleRatios / plants.Count) +
					" minVisibleHeight=" + minimumVisibleHeight + " meanVisibleHeight=" + (sumVisibleHeights / plants.Count) +
					" uniqueBorrowedSources=" + AssetKeys.Length +
					" maxLeanGuardDegrees=3.5 actualColoniesRequireArtReview=True");
		}
		/// <summary>
		/// Transforms the eight corners of the source bounds around the ground reference into world
		/// space. It then takes a horizontal radius of that box, padded for lean, as the circle to
		/// check.
		/// </summary>
		static void PlantFootprint(NativeSource source, Vector3 foot, Quaternion rotation,
			float scale, out Vector3 center, out float radius)
		{
			var bounds = new Bounds(foot, Vector3.zero);
			float halfMaximum = 0f;
			for (int i = 0; i < 8; i++)
			{
				var corner = source.bounds.center + Vector3.Scale(source.bounds.extents,
					new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f,
						(i & 4) == 0 ? -1f : 1f));
				var offset = (corner - source.groundedReference) * scale;
				bounds.Encapsulate(foot + rotation * offset);
				halfMaximum = Mathf.Max(halfMaximum, offset.magnitude);
			}
			center = bounds.center;
			// Chord swept by the farthest corner under a lean of up to 3.5 degrees.
			float halfAngle = 2f * halfMaximum * Mathf.Sin(1.75f * Mathf.Deg2Rad);
			// For example, horizontal extents of 0.6 and 0.8 give 1.0. With a farthest corner at
			// 1.5, the chord is 2 × 1.5 × sin(1.75°) ≈ 0.092, so the radius is about 1.09.
			radius = new Vector2(bounds.extents.x, bounds.extents.z).magnitude + halfAngle;
		}

		void Update()
		{
			if (!NetworkClient.active || Time.time < nextTick) return;
			nextTick = Time.time + 0.125f;
			bool wantsReduced = OathfallSurfaceArt.ReducedDecorativeEffects();
			// A change in the setting updates shadow casting on every renderer. Turning reduced on
			// also zeroes each bend and snaps the plant back to its rest rotation once.
			if (wantsReduced != reduced)
			{
				reduced = wantsReduced;
				foreach (var renderer in renderers) if (renderer)
					renderer.shadowCastingMode = reduced ? UnityEngine.Rendering.ShadowCastingMode.Off :
						UnityEngine.Rendering.ShadowCastingMode.On;
				if (reduced) foreach (var plant in plants)
				{ plant.bend = Vector2.zero; Apply(plant, plant.rest); }
			}
			// The counters reset every tick and stay at zero while reduced.
			NearbyReactivePlants = 0;
			LargestPlayerBend = 0f;
			if (reduced) return;
			int count = 0;
			var users = RoR2.LocalUserManager.readOnlyLocalUsersList;
			for (int i = 0; i < users.Count && count < localBodyFeet.Length; i++)
			{
				var body = users[i].cachedBody;
				if (body && body.healthComponent && body.healthComponent.alive &&
					body.gameObject.scene == gameObject.scene) localBodyFeet[count++] = body.footPosition;
			}
			foreach (var plant in plants)
			{
				Vector3 up = plant.rest * Vector3.up;
				// nearest is a squared distance, so 25 means a 5-unit radius measured in the
				// plant's ground plane. Bodies more than 2.5 above or below the foot along the
				// plant's up axis are skipped.
				float nearest = 25f;
				Vector3 push = Vector3.zero;
				for (int i = 0; i < count; i++)
				{
					Vector3 relative = plant.foot - localBodyFeet[i];
					float along = Vector3.Dot(relative, up);
					if (Mathf.Abs(along) > 2.5f) continue;
					Vector3 flat = relative - up * along;
					float distance = flat.sqrMagnitude;
					if (distance < nearest) { nearest = distance; push = flat; }
				}
				Vector2 target = Vector2.zero;
				if (nearest < 25f)
				{
					NearbyReactivePlants++;
					// The push is expressed in the plant's rest frame. A body almost exactly over
					// the foot falls back to the plant's forward axis.
					Vector3 local = Quaternion.Inverse(plant.rest) * (push.sqrMagnitude > 0.0001f ?
						push.normalized : plant.rest * Vector3.forward);
					// This smoothstep falloff gives 2.5 degrees at distance 0. At distance 2.5,
					// nearness is 0.5, so the strength is 2.5 × 0.25 × 2 = 1.25 degrees, falling
					// to 0 at 5.
					float nearness = 1f - Mathf.Sqrt(nearest) / 5f;
					float strength = 2.5f * nearness * nearness * (3f - 2f * nearness);
					// The bend's x and y become the X and Z Euler angles, in degrees, of the sway
					// rotation below.
					target = new Vector2(local.z, -local.x) * strength;
				}
				// The bend moves at most 0.45 degrees per 0.125 s tick (about 3.6 degrees per
				// second), so approaching and leaving bodies ease in and out.
				plant.bend = Vector2.MoveTowards(plant.bend, target, 0.45f);
				LargestPlayerBend = Mathf.Max(LargestPlayerBend, plant.bend.magnitude);
				float wind = Time.time * 0.54f + plant.phase;
				// Wind adds up to 0.7 degrees on X and 0.55 degrees on Z, with slightly different
				// rates so the sway does not repeat as a simple circle.
				var life = Quaternion.Euler(Mathf.Sin(wind) * 0.7f + plant.bend.x, 0f,
					Mathf.Cos(wind * 0.83f) * 0.55f + plant.bend.y);
				Apply(plant, plant.rest * life);
			}
		}

		/// <summary>
		/// The plant turns about its ground point, so the foot stays fixed for any rotation.
		/// </summary>
		static void Apply(Plant plant, Quaternion rotation)
		{
			if (plant.transform) plant.transform.SetPositionAndRotation(
				plant.foot - rotation * plant.groundedOffset, rotation);
		}

		/// <summary>
		/// Only the spawned plant objects are destroyed; the shared meshes and materials are left
		/// alive.
		/// </summary>
		void OnDestroy()
		{
			foreach (var plant in plants) if (plant.transform) Destroy(plant.transform.gameObject);
			plants.Clear();
			renderers.Clear();
			borrowedMeshes.Clear();
			borrowedMaterials.Clear();
		}

		/// <summary>
		/// Plant is a class, so the bend written inside Update's foreach loop persists between
		/// ticks.
		/// </summary>
		sealed class Plant
		{
			internal Transform transform;
			internal Vector3 foot, groundedOffset;
			internal Quaternion rest;
			internal float phase;
			internal Vector2 bend;
		}

		sealed class NativeSource
		{
			internal Mesh mesh;
			internal Material[] materials;
			internal Bounds bounds;
			internal float radialExtent;
			internal Vector3 groundedReference;
			internal NativeMaterialState materialState;
			internal bool receiveShadows;
			internal UnityEngine.Rendering.LightProbeUsage lightProbeUsage;
			internal UnityEngine.Rendering.ReflectionProbeUsage reflectionProbeUsage;
		}

		/// <summary>
		/// This is a snapshot of the material's values taken when the assets were loaded.
		/// </summary>
		internal struct NativeMaterialState
		{
			internal Material material;
			internal Shader shader;
			internal Texture mainTexture;
			internal float cutoff, cull;
			internal bool instancing;
		}
	}
}
