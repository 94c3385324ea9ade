/*
 * Builds, once per geometry root, a per-island cliff weathering state: for each draft zone it
 * finds the island's collider mesh, finds the upper boundary between cap faces and cliff faces,
 * and derives a regional cap palette, a per-vertex mask and a private texture and material from
 * them. The three base palettes are sampled first and reused by every island's texture, so each
 * Prepare call depends on them. Island states live in one dictionary keyed by zone id, which the
 * lookup methods read and OnDestroy empties. Any failure during Build destroys the half-built
 * component, and its OnDestroy then frees whatever materials and textures already exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using FullscaleDraft = Zenlelin.Pantheon.Oathfall.FullscaleDraft;

namespace Zenlelin.Pantheon.Oathfall {
	// Owns 8 second-channel admixture states and read-only collider masks. The
	// masks are keyed by existing mesh vertex positions; no primary colour, normal,
	// position, tangent or collider triangle is changed. It also owns its private
	// edited materials/textures and computes the weights once.
    internal sealed class OathfallCliffTransition : MonoBehaviour {
        private readonly Dictionary<string, Island> islands = new Dictionary<string, Island>();
		/// <summary>
		/// Phase timers that Prepare adds to across all islands, so the logged values are totals
		/// rather than the last island's time.
		/// </summary>
		private long paletteMilliseconds, maskMilliseconds, textureMilliseconds, materialMilliseconds;
		internal IEnumerable<Island> Islands { get { return islands.Values; } }
		internal int IslandCount { get { return islands.Count; } }
		internal long BuildMilliseconds { get; private set; }

		/// <summary>
		/// Calling this again on the same geometry returns the component already attached and does
		/// no new work.
		/// </summary>
		internal static OathfallCliffTransition Build(GameObject geometry, Material cliff) {
			if (!geometry || !cliff) throw new ArgumentException("Owned geometry and cliff material required");
			OathfallCliffTransition existing = geometry.GetComponent<OathfallCliffTransition>();
			if (existing) return existing;
			OathfallCliffTransition b = geometry.AddComponent<OathfallCliffTransition>();
			Stopwatch total = Stopwatch.StartNew();
			try {
				// Base palettes are sampled once and shared by every island.
				Stopwatch phase = Stopwatch.StartNew();
				Color[][] capBases = BasePalettes();
				b.paletteMilliseconds = phase.ElapsedMilliseconds;
				foreach (FullscaleDraft.DraftZone zone in FullscaleDraft.OathfallDraftTerrain.Zones) {
					Transform t = geometry.transform.Find(zone.id);
					MeshCollider col = t ? t.GetComponent<MeshCollider>() : null;
					if (!col || !col.sharedMesh) throw new InvalidOperationException("Canonical island missing for cliff transition: " + zone.id);
					b.Prepare(zone, col, cliff, capBases);
				}
				// Prepare adds one entry per zone, and Dictionary.Add throws on a repeated zone
				// id, so this count equals the number of distinct zones processed.
				if (b.islands.Count != 8) throw new InvalidOperationException("Eight canonical island weathering states required");
				b.BuildMilliseconds = total.ElapsedMilliseconds;
				UnityEngine.Debug.Log("[Oathfall] Cliff transition build ms=" + b.BuildMilliseconds +
					" paletteMs=" + b.paletteMilliseconds + " topologyMasksMs=" + b.maskMilliseconds +
					" textureBlendUploadMs=" + b.textureMilliseconds + " materialMs=" + b.materialMilliseconds +
					" basePaletteSamples=49152 localPaletteBytes=786432 ownedMaterials=8 ownedTextures=8" +
					" texture=128x128 updates=0 extraGeometry=0");
				return b;
			} catch { UnityEngine.Object.Destroy(b); throw; }
		}
		/// <summary>
		/// When the island id is unknown, mask stays red, meaning no admixture. When the island
		/// exists but the point does not, TryGetValue writes the default all-zero Color. Vector3
		/// keys match only on exactly equal components, so callers must pass the same transformed
		/// positions that Prepare stored.
		/// </summary>
		internal bool TryMask(string id, Vector3 world, out Color mask) {
			mask = Color.red; Island island;
			return islands.TryGetValue(id, out island) && island.masks.TryGetValue(world, out mask);
		}
		internal Material IslandCliff(string id, Material fallback) {
			Island island; return islands.TryGetValue(id, out island) ? island.material : fallback;
		}
		/// <summary>
		/// Lets a caller tell these per-island copies apart from shared materials; it scans every
		/// island and compares by reference.
		/// </summary>
		internal bool Owns(Material material) {
			foreach (Island island in islands.Values) if (island.material == material) return true;
			return false;
		}
		/// <summary>
		/// Skips null entries and entries already in the list, so several components can add to one
		/// shared destination without creating duplicates.
		/// </summary>
		internal void CollectOwnedResources(List<UnityEngine.Object> destination) {
			foreach (Island island in islands.Values) {
				if (island.material && !destination.Contains(island.material)) destination.Add(island.material);
				if (island.texture && !destination.Contains(island.texture)) destination.Add(island.texture);
			}
		}
		/// <summary>
		/// The island is registered before any check can throw, so a failure later in this method
		/// still leaves its resources reachable by OnDestroy.
		/// </summary>
		private void Prepare(FullscaleDraft.DraftZone zone, MeshCollider collider, Material cliff, Color[][] capBases) {
			Stopwatch phase = Stopwatch.StartNew();
			Island island = new Island { id = zone.id, centerHeight = zone.center.y, source = collider.sharedMesh };
			islands.Add(zone.id, island);
			Vector3[] vertices = island.source.vertices;
			int[] triangles = island.source.triangles;
			Vector3[] world = new Vector3[vertices.Length];
			// Positions are converted to world space so that the distance tests, the zone ellipse
			// and the mask keys all use the same space as the zone data.
			for (int i = 0; i < vertices.Length; i++) world[i] = collider.transform.TransformPoint(vertices[i]);
			Dictionary<ulong, Edge> edges = new Dictionary<ulong, Edge>();
			for (int i = 0; i < triangles.Length; i += 3) {
				int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
				// The facing test uses the local-space normal. A face counts as cap when its unit
				// normal has y of at least 0.62, which is roughly within 52 degrees of straight up
				// if the transform is not rotated.
				bool isCap = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).normalized.y >= 0.62f;
				AddEdge(edges, a, b, isCap); AddEdge(edges, b, c, isCap); AddEdge(edges, c, a, isCap);
			}
			// Keys are sorted so boundary segments, and the float sums built from them, come out
			// in a fixed order no matter how the dictionary enumerates.
			List<ulong> keys = new List<ulong>(edges.Keys); keys.Sort();
			List<Segment> boundaries = new List<Segment>();
			Color cap = Color.clear;
			float capLength = 0f;
			foreach (ulong key in keys) {
				Edge edge = edges[key];
				// Keeps only edges shared by exactly two faces where one face is cap and the other
				// is not. Open borders and edges inside the cap or inside the cliff are dropped.
				if (edge.faces != 2 || edge.capFaces != 1) continue;
				Vector3 midpoint = (world[edge.a] + world[edge.b]) * 0.5f;
				// Drops edges whose midpoint is inside 0.70 of the zone's elliptical radius in the
				// x/z plane, or more than 5 units below the zone centre. Only the outer upper rim
				// remains.
				if (new Vector2((midpoint.x - zone.center.x) / zone.radius.x,
					(midpoint.z - zone.center.z) / zone.radius.y).magnitude < 0.70f ||
					midpoint.y < zone.center.y - 5f) continue;
				Segment segment = new Segment { a = world[edge.a], b = world[edge.b] };
				boundaries.Add(segment);
				float length = (segment.b - segment.a).magnitude;
				// Accumulates ground weights weighted by edge length, so that after the division
				// below the cap colour is an average taken along the rim.
				cap += OathfallSurfaceMapping.GroundWeights(midpoint) * length;
				capLength += length;
			}
			if (boundaries.Count == 0 || capLength < 1f) throw new InvalidOperationException("No canonical upper exterior cap/cliff boundary: " + zone.id);
			island.boundaryEdges = boundaries.Count;
			cap /= capLength;
			float ratio = cap.r + cap.g + cap.b;
			// Rescales so the three weights sum to one. For example, an average of (0.3, 0.3, 0)
			// gives a ratio of 0.6 and a regional cap of (0.5, 0.5, 0).
			island.regionalCap = new Color(cap.r / ratio, cap.g / ratio, cap.b / ratio, 1f);
			foreach (Vector3 point in world) {
				Color mask;
				// Vertices that share a world position are computed once; the first occurrence
				// decides the mask.
				if (island.masks.TryGetValue(point, out mask)) continue;
				float amount = 0f;
				if (point.y >= zone.center.y - 5f) {
					float nearest = float.PositiveInfinity;
					foreach (Segment segment in boundaries) {
						Vector3 axis = segment.b - segment.a;
						float t = Mathf.Clamp01(Vector3.Dot(point - segment.a, axis) / Mathf.Max(0.000001f, axis.sqrMagnitude));
						Vector3 rim = segment.a + axis * t;
						// Ignores rim points lying more than 0.35 below this vertex, so only rim
						// at or above the vertex's height counts toward its distance.
						if (point.y > rim.y + 0.35f) continue;
						nearest = Mathf.Min(nearest, (point - rim).magnitude);
					}
					float width = 0.8f + 3.4f * OathfallGroundPalette.WorldField(point.x / 9.3f, point.z / 9.3f, 1207u);
					float patch = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.36f, 0.74f, OathfallGroundPalette.WorldField(point.x / 17.7f, point.z / 17.7f, 1213u)));
					// When no segment qualifies, nearest stays infinite, Clamp01 turns the ratio
					// into 1 and parallax becomes 0, so the amount is zero.
					float parallax = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(nearest / width));
					// Peaks at 0.16 when the vertex sits on the rim and patch is 1, then falls
					// smoothly to 0 once the distance reaches the noise-varied width.
					amount = 0.16f * patch * parallax;
				}
				// Red carries the unchanged share and green the admixture; for example, an amount
				// of 0.1 stores (0.9, 0.1, 0, 1).
				island.masks.Add(point, new Color(1f - amount, amount, 0f, 1f));
				if (amount > 0.000001f) island.affectedVertices++;
				island.maxWeight = Mathf.Max(island.maxWeight, amount);
			}
			maskMilliseconds += phase.ElapsedMilliseconds;
			phase.Restart();
			island.texture = CapTexture(zone.id, island.regionalCap, capBases);
			textureMilliseconds += phase.ElapsedMilliseconds;
			phase.Restart();
			island.material = CliffMaterial(cliff, island.texture, zone.id);
			materialMilliseconds += phase.ElapsedMilliseconds;
			UnityEngine.Debug.Log("[Oathfall] Cliff transition island=" + island.id + " upperBoundaryEdges=" + island.boundaryEdges +
				" affectedCanonicalPositions=" + island.affectedVertices + " maxVertexGreen=" + island.maxWeight +
				" approximateRegionalCap=" + island.regionalCap + " texture=128x128 depthBlend=1 geometryUnchanged=True");
		}
		private static void AddEdge(Dictionary<ulong, Edge> edges, int a, int b, bool cap) {
			int low = Math.Min(a, b), high = Math.Max(a, b);
			// Puts the smaller index in the high 32 bits, so both windings of an edge map to one
			// key. For example, (7,3) and (3,7) both give (3 << 32) | 7.
			ulong key = ((ulong)(uint)low << 32) | (uint)high;
			Edge edge;
			if (!edges.TryGetValue(key, out edge)) edge = new Edge { a = low, b = high };
			edge.faces++;
			if (cap) edge.capFaces++;
			// Edge is a struct, so the modified copy must be written back or the counts would be
			// lost.
			edges[key] = edge;
		}
		private static Color[][] BasePalettes() {
			Color[][] values = new Color[3][];
			for (int layer = 0; layer < 3; layer++) {
				values[layer] = new Color[128 * 128];
				for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
					values[layer][y * 128 + x] = OathfallGroundPalette.Sample(layer, (x + 0.5f) / 128f, (y + 0.5f) / 128f, x, y);
			}
			return values;
		}
		private static Texture2D CapTexture(string id, Color mixture, Color[][] bases) {
			Color[] pixels = new Color[128 * 128];
			for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
				int i = y * 128 + x;
				// Blends the three palettes pixel by pixel, using the island's normalised cap
				// weights as coefficients.
				Color value = bases[0][i] * mixture.r + bases[1][i] * mixture.g + bases[2][i] * mixture.b;
				value.a = 1f;
				pixels[i] = value;
			}
			Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, true, false) {
				name = "Oathfall-cliff-cap-admixture-" + id,
				wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4
			};
			// Apply(true, true) rebuilds the mipmaps and drops the CPU-side copy, so the texture
			// cannot be read or edited after upload.
			try { texture.SetPixels(pixels); texture.Apply(true, true); return texture; }
			catch { UnityEngine.Object.Destroy(texture); throw; }
		}
		private static Material CliffMaterial(Material cliff, Texture2D cap, string id) {
			// Every required property is checked before the copy is created, so a shader without
			// them fails without allocating a material.
			foreach (string property in new[] { "_MainTex", "_GreenChannelTex", "_BlueChannelTex", "_SplatmapTex",
				"_SplatmapOn", "_ColorsOn", "_SplatmapTileScale", "_Depth", "_GreenChannelBias",
				"_BlueChannelBias", "_GreenChannelSmoothness", "_BlueChannelSmoothness" })
				if (!cliff.HasProperty(property)) throw new InvalidOperationException("Verified HGStandard splat property unavailable: " + property);
			Material material = new Material(cliff) { name = "OathfallArt-CliffTransition-" + id };
			try {
				material.SetTexture("_GreenChannelTex", cap);
				// The green channel takes the island's cap texture and the blue channel reuses the
				// source cliff's main texture.
				material.SetTexture("_BlueChannelTex", cliff.GetTexture("_MainTex"));
				material.SetTexture("_SplatmapTex", null);
				material.SetFloat("_SplatmapOn", 1f);
				material.SetFloat("_ColorsOn", 1f);
				material.SetFloat("_SplatmapTileScale", 1f);
				material.SetFloat("_Depth", 1f);
				material.SetFloat("_GreenChannelBias", -0.12f);
				material.SetFloat("_BlueChannelBias", 0f);
				material.SetFloat("_GreenChannelSmoothness", cliff.GetFloat("_Smoothness"));
				material.SetFloat("_BlueChannelSmoothness", cliff.GetFloat("_Smoothness"));
				material.EnableKeyword("SPLATMAP"); material.EnableKeyword("USE_VERTEX_COLORS");
				return material;
			} catch { UnityEngine.Object.Destroy(material); throw; }
		}
		/// <summary>
		/// Also reached through the deferred Destroy in Build's failure path, where it frees the
		/// islands that were prepared before the error.
		/// </summary>
		private void OnDestroy() {
			foreach (Island island in islands.Values) {
				if (island.material) UnityEngine.Object.Destroy(island.material);
				if (island.texture) UnityEngine.Object.Destroy(island.texture);
			}
			islands.Clear();
		}
		/// <summary>
		/// Mutable per-island record. Its counters and maxWeight are filled during Prepare and
		/// exist only for the log line.
		/// </summary>
		internal sealed class Island {
			internal string id; internal float centerHeight; internal Mesh source;
			internal Material material; internal Texture2D texture; internal Color regionalCap;
			internal int boundaryEdges, affectedVertices; internal float maxWeight;
			internal readonly Dictionary<Vector3, Color> masks = new Dictionary<Vector3, Color>();
		}
		private struct Edge { internal int a, b, faces, capFaces; }
		private struct Segment { internal Vector3 a, b; }
	}
}
