/*
 * Loads three game prefabs once, checks and measures their visible meshes, and clones those meshes
 * as scaled landmarks under a stage's geometry. LoadAssets must run first; TryAttachCliffRoots and
 * TryBuildShrine both check AssetsReady and fail with a reason if it has not. Each prefab is
 * summarised by Inspect into a Source held in static fields shared by every instance. Each build
 * path tests support raycasts, walking routes, entry feet and pad flight arcs, then creates an
 * inactive root, calls Clone and activates it. A failure after the root exists destroys the root
 * and returns the exception message as the reason.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall {
    // Native ruin landmarks cloned from game prefabs. Both shrine assets go
    // through the same transform, footprint and support checks.
    internal sealed class OathfallNativeLandmarkArt : MonoBehaviour {
        /// <summary>
        /// LoadAssets reads these by index: 0 is the pillar, 1 the arch and 2 the root bundle.
        /// </summary>
        internal static readonly string[] Keys = {
            "RoR2/Base/blackbeach/BbRuinPillar1_LOD0.prefab",
            "RoR2/Base/rootjungle/RJ_RuinArch.prefab",
            "RoR2/Base/foggyswamp/FSRootBundleLargeNoCollision.prefab"
        };

        /// <summary>
        /// Snapshot of one prefab: the mesh filters Inspect accepted, the union of their bounds in
        /// prefab-root space with the root's rotation and scale applied, and their vertex and
        /// triangle totals.
        /// </summary>
        private sealed class Source {
            internal GameObject prefab;
            internal MeshFilter[] filters;
            internal Bounds bounds;
            internal int vertices, triangles;
        }

        /// <summary>
        /// Static and shared by all instances; LoadAssets sets all three together and ReleaseAssets
        /// clears them.
        /// </summary>
        private static Source pillar, arch, roots;
        /// <summary>
        /// Per-instance tallies that Clone adds to; a shrine holds both of its clones on one
        /// component, so these are sums across both.
        /// </summary>
        internal int nativeRenderers, nativeColliders, referencedVertices, referencedTriangles;

        internal static void LoadAssets(Func<string, GameObject> load) {
            if (load == null) throw new ArgumentNullException("load");
            if (pillar != null || arch != null || roots != null) throw new InvalidOperationException("Native landmark assets already registered");
            // All three are inspected into locals before any field is assigned, so if one Inspect
            // throws, none is registered and AssetsReady stays false. The roots are inspected with
            // collision false, so their colliders are never checked.
            Source p = Inspect(load(Keys[0]), true), a = Inspect(load(Keys[1]), true), r = Inspect(load(Keys[2]), false);
            pillar = p; arch = a; roots = r;
        }

        /// <summary>
        /// Clears only the references; objects already cloned keep the meshes and materials
        /// assigned to them, and LoadAssets can run again afterwards.
        /// </summary>
        internal static void ReleaseAssets() { pillar = null; arch = null; roots = null; }
        internal static bool AssetsReady { get { return pillar != null && arch != null && roots != null; } }

        // Requires a steep cliff contact on an owned support with its outward
        // normal. Three tangent probes must back the bundle, and its bounds must
        // clear the walking routes, the starting area and the pad flight arcs.
        internal static bool TryAttachCliffRoots(GameObject geometry, MeshCollider support, Vector3 contact,
            Vector3 outward, out GameObject result, out string reason) {
            // root stays null until every check passes, so the catch block only destroys an object
            // that was actually created.
            result = null; reason = null; GameObject root = null;
            try {
                // outward must have a length of about 0.95 or more and be mostly horizontal:
                // normalized (0.8, 0.6, 0) passes at the limit, while (0, 1, 0) fails.
                if (!AssetsReady || !geometry || !support || !support.transform.IsChildOf(geometry.transform)
                    || !Finite(contact) || !Finite(outward) || outward.sqrMagnitude < 0.9f
                    || Mathf.Abs(outward.normalized.y) > 0.6f)
                    throw new InvalidOperationException("Actual steep owned cliff contact required");
                // Existing bundles are counted by name prefix, inactive ones included; the count
                // both enforces the two-bundle budget and numbers the new bundle, so names run -0
                // then -1.
                int attached = 0; foreach (OathfallNativeLandmarkArt bundle in geometry.GetComponentsInChildren<OathfallNativeLandmarkArt>(true))
                    if (bundle.name.StartsWith("OathfallNativeCliffRoots-", StringComparison.Ordinal)) attached++;
                if (attached >= 2) throw new InvalidOperationException("Two cliff-root bundle budget exhausted");
                outward.Normalize();
                // Horizontal direction along the cliff face; it cannot be zero because outward.y
                // is limited to 0.6.
                Vector3 tangent = Vector3.Cross(Vector3.up, outward).normalized;
                // Probes at offsets of -0.45, 0 and +0.45 along the face. Each ray starts 2 units
                // out and travels inward for 4 units. Its hit must lie within 0.35 of the probe
                // and face outward, with a dot product of at least 0.85.
                for (int i = -1; i <= 1; i++) {
                    RaycastHit h; Vector3 probe = contact + tangent * (i * 0.45f);
                    if (!support.Raycast(new Ray(probe + outward * 2f, -outward), out h, 4f)
                        || Vector3.Distance(h.point, probe) > 0.35f || Vector3.Dot(h.normal, outward) < 0.85f)
                        throw new InvalidOperationException("Cliff root backing contacts not verified");
                }
                Quaternion rotation = Quaternion.LookRotation(outward, Vector3.up);
                // Scales the longest source axis to 3.6 units; for example, a size of (1.2, 0.8,
                // 0.6) gives 3.6 / 1.2 = 3.
                float extent = 3.6f / Longest(roots.bounds.size);
                // Bounds of the rotated, scaled source at the origin; only their extents are used
                // here.
                Bounds worldBounds = TransformBounds(Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one * extent), roots.bounds);
                // Sinks the bundle 0.4 into the cliff. Clone puts the bottom centre of these
                // bounds at foot, so lowering foot by extents.y centres the bounds on center.
                Vector3 center = contact - outward * 0.4f;
                Vector3 foot = center - Vector3.up * worldBounds.extents.y;
                // Half-diagonal of the box, including height, used as a bounding radius.
                // Clearances are this radius plus 5 for routes, 12 for entry feet and 6 for flight
                // arcs.
                float halo = worldBounds.extents.magnitude;
                // DistanceXZ ignores height, so a route directly above or below the bundle still
                // rejects it.
                foreach (Vector3[] route in OathfallStageTerrain.WalkingRoutes)
                    for (int i = 1; i < route.Length; i++) if (DistanceXZ(center, route[i - 1], route[i]) < halo + 5f)
                        throw new InvalidOperationException("Cliff roots too close to walking corridor");
                foreach (Vector3 serve in OathfallLayout.EntryFeet)
                    if (Vector3.Distance(serve, center) < halo + 12f) throw new InvalidOperationException("Cliff roots too close to starting area");
                foreach (OathfallPadAnchor pad in OathfallStageTerrain.PadAnchors) {
                    // Launch velocity for a ballistic arc that reaches destination at flightTime:
                    // from d = v·t + g·t²/2 it follows that v = d/t − g·t/2. The loop then samples
                    // 33 points, both ends included.
                    Vector3 velocity = (pad.destination - pad.origin) / pad.flightTime
                        - Physics.gravity * (pad.flightTime * 0.5f);
                    for (int i = 0; i <= 32; i++) {
                        float time = pad.flightTime * i / 32f;
                        if (Vector3.Distance(center, pad.origin + velocity * time
                            + Physics.gravity * (0.5f * time * time)) < halo + 6f)
                            throw new InvalidOperationException("Cliff roots too close to pad flight corridor");
                    }
                }

                // Created inactive so that nothing in the bundle is live until Clone has finished.
                root = new GameObject("OathfallNativeCliffRoots-" + attached);
                root.SetActive(false); root.transform.SetParent(geometry.transform, false);
                OathfallNativeLandmarkArt art = root.AddComponent<OathfallNativeLandmarkArt>();
                // Cloned without colliders, matching Inspect(…, false), which never checked the
                // root prefab's colliders.
                art.Clone(roots, foot, rotation, 3.6f,
                    "Rock-backed-gnarled-root-mass", false);
                root.SetActive(true);
                result = root; return true;
            } catch (Exception e) {
                // Deactivating first hides the root at once, because Unity's Destroy takes effect
                // only later in the frame.
                if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
                reason = e.Message; return false;
            }
        }

        internal static bool TryBuildShrine(GameObject geometry, MeshCollider support, Vector3 center,
            out GameObject result, out string reason) {
            result = null; reason = null;
            // Failures of these preconditions return directly without throwing; the support must
            // be the child named west-rib.
            if (!AssetsReady || !geometry || !support || !support.transform.IsChildOf(geometry.transform)
                || support.name != "west-rib" || !Finite(center)) {
                reason = "Native shrine assets or original supported west-rib site unavailable"; return false;
            }
            // Transform.Find with a plain name searches only direct children, so only a shrine
            // parented directly to geometry counts as a duplicate.
            if (geometry.transform.Find("OathfallNativeShrine")) { reason = "Duplicate native shrine rejected"; return false; }

            GameObject root = null;
            try {
                // Two native landmarks at fixed offsets and rotations, placed in a
                // single attempt without retries.
                Quaternion pillarRotation = Quaternion.Euler(0f, -8f, 0f), archRotation = Quaternion.Euler(0f, 21f, -12f);
                Vector3 pillarFoot, archFoot; Bounds pillarBounds, archBounds;
                // The pillar is requested 3 units toward -x and the arch at (+1.8, 0, +1.4), each
                // scaled so its longest axis is 3.5. Both placements must pass, or the shrine is
                // rejected.
                if (!Place(support, pillar, center + new Vector3(-3f, 0f, 0f), pillarRotation, 3.5f, out pillarFoot, out pillarBounds)
                    || !Place(support, arch, center + new Vector3(1.8f, 0f, 1.4f), archRotation, 3.5f, out archFoot, out archBounds))
                    throw new InvalidOperationException("Native shrine full footprint support/route/pad clearance rejected");
                // Bounds.Expand grows the total size, so 0.15 adds a gap of 0.075 on each side
                // before the overlap test.
                Bounds pillarHalo = pillarBounds; pillarHalo.Expand(0.15f);
                if (pillarHalo.Intersects(archBounds)) throw new InvalidOperationException("Native shrine forms overlap");

                root = new GameObject("OathfallNativeShrine"); root.SetActive(false);
                root.transform.SetParent(geometry.transform, false);
                OathfallNativeLandmarkArt art = root.AddComponent<OathfallNativeLandmarkArt>();
                // Both clones share one component, so the counters logged below cover both, and
                // both clones copy exact colliders.
                art.Clone(pillar, pillarFoot, pillarRotation, 3.5f, "Weathered-surviving-jamb", true);
                art.Clone(arch, archFoot, archRotation, 3.5f, "Leaning-oath-ring", true);
                root.SetActive(true);
                result = root;
                Debug.Log("[Oathfall] Native shrine renderers=" + art.nativeRenderers.ToString()
                    + " exactNativeMeshColliders=" + art.nativeColliders.ToString()
                    + " referencedVertices=" + art.referencedVertices.ToString()
                    + " referencedTriangles=" + art.referencedTriangles.ToString()
                    + " bounds=" + pillarBounds.ToString() + ";" + archBounds.ToString()
                    + " nativeMaterialsUnmodified=True artAndNavigationAcceptancePending=True");
                return true;
            } catch (Exception e) {
                if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
                reason = e.Message; return false;
            }
        }

        private static bool Place(MeshCollider support, Source source, Vector3 requested, Quaternion rotation,
            float extent, out Vector3 foot, out Bounds world) {
            foot = default(Vector3); world = default(Bounds);
            RaycastHit h;
            // The support surface must lie within 4 units above or below the requested point and
            // be nearly level, with normal.y of at least 0.94.
            if (!support.Raycast(new Ray(requested + Vector3.up * 4f, Vector3.down), out h, 8f) || h.normal.y < 0.94f)
                return false;
            // Uses the same scale and bounds formula as Clone, so these world bounds match where
            // the clone will actually sit.
            float scale = extent / Longest(source.bounds.size);
            Bounds local = TransformBounds(Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one * scale), source.bounds);
            foot = h.point;
            Vector3 basePoint = new Vector3(local.center.x, local.min.y, local.center.z);
            // Shifts the bounds so their bottom centre lands on the hit point, just as Clone
            // positions the parent.
            world = local; world.center += foot - basePoint;
            // Every sample of the full footprint must be supported and level.
            for (int i = 0; i < 5; i++) for (int k = 0; k < 5; k++) {
                // A 5×5 grid at quarter steps, corners included. Each sample casts from 3 units
                // above foot height down 6 units. The hit must have normal.y of at least 0.92 and
                // be within 0.16 of foot.y.
                Vector3 p = new Vector3(Mathf.Lerp(world.min.x, world.max.x, i / 4f), foot.y,
                    Mathf.Lerp(world.min.z, world.max.z, k / 4f));
                RaycastHit q; if (!support.Raycast(new Ray(p + Vector3.up * 3f, Vector3.down), out q, 6f)
                    || q.normal.y < 0.92f || Mathf.Abs(q.point.y - foot.y) > 0.16f) return false;
            }
            // Horizontal half-diagonal only, unlike the cliff-root halo, which includes height.
            float r = new Vector2(world.extents.x, world.extents.z).magnitude;
            foreach (Vector3 serve in OathfallLayout.EntryFeet)
                if (Vector3.Distance(serve, world.center) < r + 12f) return false;
            foreach (Vector3[] route in OathfallStageTerrain.WalkingRoutes)
                for (int i = 1; i < route.Length; i++)
                    if (DistanceXZ(world.center, route[i - 1], route[i]) < r + 5f) return false;
            // Reject any pad flight arc that passes near the landmark.
            foreach (OathfallPadAnchor pad in OathfallStageTerrain.PadAnchors) {
                Vector3 velocity = (pad.destination - pad.origin) / pad.flightTime
                    - Physics.gravity * (pad.flightTime * 0.5f);
                for (int i = 0; i <= 32; i++) {
                    float time = pad.flightTime * i / 32f;
                    Vector3 p = pad.origin + velocity * time + Physics.gravity * (0.5f * time * time);
                    // Bounds.SqrDistance is zero inside the box, so any arc sample inside it or
                    // within 6 units of it (36 squared) rejects the site.
                    if (world.SqrDistance(p) < 36f) return false;
                }
            }
            // Raising the box bottom 0.2 above the foot leaves the support contact out of the
            // query. Any other world-layer, non-trigger collider inside the axis-aligned box
            // rejects the site.
            Bounds overlap = world; overlap.min = new Vector3(overlap.min.x, foot.y + 0.2f, overlap.min.z);
            Vector3 center = overlap.center, half = overlap.extents;
            foreach (Collider c in Physics.OverlapBox(center, half, Quaternion.identity,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                if (c != support) return false;
            return true;
        }

        /// <summary>
        /// Builds a labelled parent under this object. The parent is placed so the bottom centre of
        /// the scaled, rotated bounds lands on foot, and it carries the source scale. Its
        /// NativeContent child copies the prefab root's rotation and scale but not its position,
        /// which matches the space Inspect measured bounds in.
        /// </summary>
        private void Clone(Source source, Vector3 foot, Quaternion rotation, float extent,
            string label, bool collision) {
            float scale = extent / Longest(source.bounds.size);
            Bounds local = TransformBounds(Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one * scale), source.bounds);
            GameObject parent = new GameObject(label), content = new GameObject("NativeContent");
            parent.transform.SetParent(transform, false);
            parent.transform.SetPositionAndRotation(foot - new Vector3(local.center.x, local.min.y, local.center.z), rotation);
            parent.transform.localScale = Vector3.one * scale;
            content.transform.SetParent(parent.transform, false);
            content.transform.localRotation = source.prefab.transform.localRotation;
            content.transform.localScale = source.prefab.transform.localScale;
            // Seeding the map with the prefab root makes ClonePath stop there, rebuilding only the
            // intermediate nodes, each once, however many filters share them.
            Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform> { { source.prefab.transform, content.transform } };
            foreach (MeshFilter f in source.filters) {
                Transform n = ClonePath(f.transform, source.prefab.transform, map, 0);
                // Each mesh node goes on the world layer, the mask that Place's overlap query
                // tests.
                n.gameObject.layer = RoR2.LayerIndex.world.intVal;
                n.gameObject.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                // Inspect kept only filters that have a MeshRenderer, so old is present here.
                MeshRenderer old = f.GetComponent<MeshRenderer>();
                MeshRenderer renderer = n.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = old.sharedMaterials; renderer.enabled = old.enabled;
                renderer.shadowCastingMode = old.shadowCastingMode; renderer.receiveShadows = old.receiveShadows;
                renderer.lightProbeUsage = old.lightProbeUsage; renderer.reflectionProbeUsage = old.reflectionProbeUsage;
                if (collision) {
                    // For sources inspected with collision true, Inspect verified this collider
                    // exists, is enabled and non-convex, and uses the visible mesh.
                    MeshCollider proof = f.GetComponent<MeshCollider>();
                    MeshCollider c = n.gameObject.AddComponent<MeshCollider>();
                    c.cookingOptions = proof.cookingOptions; c.sharedMaterial = proof.sharedMaterial;
                    c.convex = false; c.isTrigger = false; c.sharedMesh = proof.sharedMesh;
                    nativeColliders++;
                }
                nativeRenderers++;
            }
            // Totals are added once per cloned source, not per filter.
            referencedVertices += source.vertices; referencedTriangles += source.triangles;
        }

        private static Source Inspect(GameObject prefab, bool collision) {
            if (!prefab) throw new InvalidOperationException("Missing exact native landmark GameObject");
            HashSet<Renderer> distant = new HashSet<Renderer>(), nearest = new HashSet<Renderer>();
            // Renderers in any LOD level go into distant, and those in LOD 0 also go into nearest.
            // A filter is then skipped only if its renderer appears solely in lower levels;
            // renderers outside every LOD group are kept.
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) {
                LOD[] lods = group.GetLODs();
                for (int i = 0; i < lods.Length; i++) foreach (Renderer r in lods[i].renderers) if (r) {
                    distant.Add(r); if (i == 0) nearest.Add(r);
                }
            }
            List<MeshFilter> filters = new List<MeshFilter>();
            Source source = new Source { prefab = prefab };
            bool any = false;
            foreach (MeshFilter f in prefab.GetComponentsInChildren<MeshFilter>(true)) {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (!r || !r.enabled || !ActivePath(f.transform, prefab.transform)
                    || (distant.Contains(r) && !nearest.Contains(r))) continue;
                Mesh mesh = f.sharedMesh;
                // Each submesh needs exactly one material.
                if (!mesh || r.sharedMaterials.Length != mesh.subMeshCount) throw new InvalidOperationException("Native landmark mesh/material mismatch");
                foreach (Material material in r.sharedMaterials)
                    if (!material || !material.shader || !material.shader.isSupported)
                        throw new InvalidOperationException("Unsupported native landmark material");
                if (collision) {
                    MeshCollider c = f.GetComponent<MeshCollider>();
                    if (!c || !c.enabled || c.isTrigger || c.convex || c.sharedMesh != mesh)
                        throw new InvalidOperationException("Native collider is not an enabled exact visible-mesh static collider: " + prefab.name);
                }
                // Maps mesh space into prefab-root space and then reapplies the root's rotation
                // and scale without its position, which is the same space Clone's content node
                // reproduces.
                Matrix4x4 transform = Matrix4x4.TRS(Vector3.zero, prefab.transform.localRotation, prefab.transform.localScale)
                    * prefab.transform.worldToLocalMatrix * f.transform.localToWorldMatrix;
                // A determinant of zero or less means the transform is mirrored or flattened,
                // which would invert or collapse the bounds.
                if (transform.determinant <= 0f) throw new InvalidOperationException("Mirrored/degenerate native landmark transform rejected");
                Bounds b = TransformBounds(transform, mesh.bounds);
                if (!Finite(b.center) || !Finite(b.size)) throw new InvalidOperationException("Nonfinite native landmark bounds");
                if (!any) { source.bounds = b; any = true; } else source.bounds.Encapsulate(b);
                filters.Add(f);
                source.vertices += mesh.vertexCount;
                // Index counts are divided by 3, which counts each index triple as one triangle.
                for (int i = 0; i < mesh.subMeshCount; i++) source.triangles += (int)mesh.GetIndexCount(i) / 3;
            }
            // Any active, enabled LOD 0 renderer that is not a MeshRenderer, such as a skinned
            // one, rejects the prefab, because Clone copies only MeshRenderers.
            foreach (Renderer r in nearest) if (r && r.enabled && ActivePath(r.transform, prefab.transform) && !(r is MeshRenderer))
                throw new InvalidOperationException("Unsupported first LOD renderer");
            // Requires one or two accepted meshes, at most 8500 vertices, and a longest axis of at
            // least 0.05, which caps the placement scale: 3.6 / 0.05 = 72.
            if (!any || filters.Count > 2 || source.vertices > 8500 || Longest(source.bounds.size) < 0.05f)
                throw new InvalidOperationException("Native landmark finite budget rejected");
            source.filters = filters.ToArray();
            return source;
        }

        // Every node from the renderer up to the prefab root is part of the
        // asset transform. Missing ancestors are cloned as-is; no intermediate
        // transform is normalized or omitted.
        private static Transform ClonePath(Transform node, Transform originalRoot,
            Dictionary<Transform, Transform> map, int depth) {
            // Memoised: the recursion climbs until it reaches a node already in the map, the
            // prefab root at the latest. A node outside that root reaches a null parent and
            // throws.
            Transform cloned; if (map.TryGetValue(node, out cloned)) return cloned;
            if (!node || depth > 16) throw new InvalidOperationException("Native landmark hierarchy depth rejected");
            Transform parent = ClonePath(node.parent, originalRoot, map, depth + 1);
            // Caps the total cloned hierarchy at 128 mapped nodes, the seeded root included.
            if (map.Count >= 128) throw new InvalidOperationException("Native landmark hierarchy node budget rejected");
            GameObject child = new GameObject(node.name);
            // The copy's activeSelf is taken from the source node.
            child.SetActive(node.gameObject.activeSelf);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = node.localPosition;
            child.transform.localRotation = node.localRotation;
            child.transform.localScale = node.localScale;
            map.Add(node, child.transform);
            return child.transform;
        }

        private static bool ActivePath(Transform node, Transform root) {
            // Only activeSelf is checked, from node upward; root's own state is not examined.
            for (Transform t = node; t && t != root; t = t.parent) if (!t.gameObject.activeSelf) return false;
            return true;
        }
        private static float Longest(Vector3 size) { return Mathf.Max(size.x, Mathf.Max(size.y, size.z)); }
        /// <summary>
        /// False if any component is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector3 v) {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y)
                && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }
        private static float DistanceXZ(Vector3 p, Vector3 a, Vector3 b) {
            // Projects p and the segment onto the XZ plane and measures to the nearest point on
            // the clamped segment. For example, p (0, 5, 3) against (0, 0, 0)–(10, 0, 0) gives t =
            // 0 and a distance of 3. A zero-length segment measures to a.
            p.y = a.y = b.y = 0f; Vector3 d = b - a;
            return (p - a - d * (d.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f)).magnitude;
        }
        private static Bounds TransformBounds(Matrix4x4 matrix, Bounds bounds) {
            // Starts as a zero-size box at the transformed centre, then encapsulates all eight
            // transformed corners. The result is the axis-aligned box around the rotated box, so
            // it can be larger than the mesh itself.
            Bounds result = new Bounds(matrix.MultiplyPoint3x4(bounds.center), Vector3.zero);
            for (int i = 0; i < 8; i++) result.Encapsulate(matrix.MultiplyPoint3x4(bounds.center
                + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1,
                    (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return result;
        }
    }
}
