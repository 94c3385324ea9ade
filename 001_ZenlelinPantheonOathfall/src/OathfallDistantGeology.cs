/*
 * Builds three render-only ridge meshes far outside the playable area and parents them under the
 * supplied geometry object, with no colliders, shadows or scripts. Build walks the three anchors
 * and sweeps five irregular masses per anchor, each as six stacked 13-point rings closed by a top
 * and a bottom point. Every triangle goes through Tri, which turns it outward from its mass's
 * peak, stores it in root-local space and gives it a planar UV. Each group is tested against a
 * world-space rectangle, and the totals are tested against a fixed triangle and vertex budget.
 * OathfallDistantGeologyLifetime records the counts and bounds and destroys the generated meshes
 * when the root goes away.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>Render-only outer ridge silhouettes. No colliders, shadows, or updates.</summary>
    internal static class OathfallDistantGeology
    {
        // Three composed macro-group anchors. No group can fall in the protected playable envelope.
        internal static readonly Vector3[] Anchors = {
            new Vector3(-840f, 94f, -60f),
            new Vector3(850f, 107f, -100f),
            new Vector3(470f, 151f, 900f)
        };
        // A small offset relative to each group's final transformed pose creates five peak centers.
        private static readonly Vector3[] Offsets = {
            Vector3.zero,
            new Vector3(-52f, 7f, 10f),
            new Vector3(43f, -18f, 8f),
            new Vector3(12f, 29f, 95f),
            new Vector3(-70f, -35f, -32f)
        };
        /// <summary>
        /// Per-child ellipse half-extents: x spreads along the group's side axis (further scaled by
        /// widthScale), y spreads along its away axis.
        /// </summary>
        private static readonly Vector2[] Sizes = {
            new Vector2(64f, 40f),
            new Vector2(35f, 26f),
            new Vector2(25f, 22f),
            new Vector2(45f, 30f),
            new Vector2(10f, 8f)
        };
        /// <summary>
        /// Per-child vertical scale: ring heights and the top and bottom points are fractions of
        /// it, so child 0 of group 0 spans about +41 to -73 units around its peak.
        /// </summary>
        private static readonly float[] Depths = { 88f, 58f, 49f, 66f, 18f };
        // Six silhouette bands form each eroded mass.
        private static readonly float[] RingScale = { .26f, .68f, 1f, .82f, .56f, .25f };
        /// <summary>
        /// Ring heights as fractions of depth, falling from ring 0 at the top to ring 5 at the
        /// bottom; ring 2, the widest, sits near the peak's own height.
        /// </summary>
        private static readonly float[] RingHeight = { .42f, .27f, .02f, -.31f, -.61f, -.78f };

        internal static GameObject Build(GameObject geometry, Material borrowedNonemissiveCliff)
        {
            // Both checks run before anything is created, so a rejected call leaves geometry
            // untouched.
            if (!geometry || !borrowedNonemissiveCliff) throw new ArgumentException("Owned geometry and matte cliff material required");
            // A material without an _EmPower property passes; one that has it must hold zero or
            // less.
            if (borrowedNonemissiveCliff.HasProperty("_EmPower") && borrowedNonemissiveCliff.GetFloat("_EmPower") > 0f)
                throw new ArgumentException("Nonemissive material required");
            // A root already built under this geometry is returned as it is, so repeat calls
            // neither rebuild nor rerun the envelope and budget checks.
            var existing = geometry.transform.Find("OathfallDistantGeology");
            if (existing) return existing.gameObject;
            var root = new GameObject("OathfallDistantGeology");
            root.layer = LayerIndex.world.intVal;
            root.transform.SetParent(geometry.transform, false);
            // The lifetime component exists before the first mesh, so meshes made before a failure
            // are still destroyed along with the root in the catch.
            var life = root.AddComponent<OathfallDistantGeologyLifetime>();
            try
            {
                for (int macro = 0; macro < Anchors.Length; macro++)
                {
                    var verts = new List<Vector3>();
                    var tris = new List<int>(); var uvs = new List<Vector2>();
                    // Horizontal unit direction from the world origin to the anchor; for (-840,
                    // 94, -60) it is about (-0.997, 0, -0.071), so positive z offsets push a mass
                    // further outward.
                    var away = new Vector3(Anchors[macro].x, 0, Anchors[macro].z).normalized;
                    var side = Vector3.Cross(Vector3.up, away);
                    for (int child = 0; child < Offsets.Length; child++)
                    {
                        var local = Offsets[child];
                        // Distinct but coherent profiles per group.
                        local.x *= macro == 2 ? -.9f : macro == 1 ? 1.18f : 1f;
                        if (macro == 1) local.y += child == 2 ? -8 : child == 1 ? 20 : 0;
                        if (macro == 2) local.y += child == 2 ? 18 : child == 1 ? -12 : 0;
                        // Peaks are world positions: each offset is read in the group's side, up
                        // and away frame.
                        var peak = Anchors[macro] + side * local.x + Vector3.up * local.y + away * local.z;
                        float widthScale = macro == 2 ? .82f : macro == 1 ? 1.25f : 1f;
                        float depth = Depths[child] * (macro == 2 ? 1.15f : macro == 1 ? .78f : 1f);
                        // Ring-major storage: point p of ring r sits at r*13+p, so the bottom ring
                        // 5 starts at index 65.
                        var ring = new Vector3[6 * 13];
                        int seed = macro * 17 + child * 5;
                        // Converts degrees to radians; group 0, child 0 gives 11 degrees, rotating
                        // where the first of the 13 points lands.
                        float phase = (macro * 31 + child * 43 + 11) * .017453292f;
                        for (int ringIndex = 0; ringIndex < 6; ringIndex++)
                        {
                            for (int point = 0; point < 13; point++)
                            {
                                float angle = point * Mathf.PI * 2f / 13f + phase;
                                // Two irregular harmonics prevent symmetric pinwheel peaks.
                                float irregular = 1f + .14f * Mathf.Sin(angle * 3f + seed * .63f)
                                    + .09f * Mathf.Cos(angle * 5f - seed * .27f);
                                float ringScale = RingScale[ringIndex];
                                // widthScale stretches only the side axis; the away axis keeps
                                // Sizes.y.
                                float x = Mathf.Cos(angle) * Sizes[child].x * widthScale * irregular * ringScale;
                                float z = Mathf.Sin(angle) * Sizes[child].y * irregular * ringScale;
                                // Bands tilt against one another rather than forming a shell.
                                float y = depth * (RingHeight[ringIndex]
                                    + .055f * Mathf.Sin(angle * 2f + seed * .7f)
                                    + .035f * Mathf.Cos(angle * 3f + ringIndex * .8f));
                                // Shears each ring along side in proportion to its distance from
                                // ring 2: with depth 88, ring 0 moves -7.92 units and ring 5 moves
                                // +11.88.
                                x += depth * (ringIndex - 2) * .045f;
                                // Wobbles each ring along the away axis by at most 4.5% of depth.
                                z += depth * Mathf.Sin(ringIndex * .8f + seed) * .045f;
                                ring[ringIndex * 13 + point] = peak + side * x + Vector3.up * y + away * z;
                            }
                        }
                        // The top point sits at .47 of depth, above ring 0's base height of .42,
                        // and is nudged off-centre so the cap is not symmetric.
                        var top = peak - side * 5f + Vector3.up * (depth * .47f) + away * 2f;
                        var bottom = peak + side * 4f - Vector3.up * (depth * .83f) - away * 3f;
                        // Each of the 13 segments yields 1 top, 10 band and 1 bottom triangle, so
                        // each mass has 156 triangles.
                        for (int i = 0; i < 13; i++)
                        {
                            // Wraps point 12 back to 0 to close each ring.
                            int next = (i + 1) % 13;
                            // The peak is passed as the centre, so Tri flips each triangle to face
                            // away from the mass's core.
                            Tri(root.transform, verts, tris, uvs, top, ring[i], ring[next], peak);
                            for (int band = 0; band < 5; band++)
                            {
                                // Band b joins ring b to the ring below it, so outer indices are
                                // always 13 further on.
                                int inner = band * 13 + i, innerNext = band * 13 + next;
                                int outer = inner + 13, outerNext = innerNext + 13;
                                // Alternate the split diagonal by a small deterministic phase.
                                if ((i + band + child) % 2 == 0)
                                {
                                    Tri(root.transform, verts, tris, uvs, ring[inner], ring[outer], ring[innerNext], peak);
                                    Tri(root.transform, verts, tris, uvs, ring[innerNext], ring[outer], ring[outerNext], peak);
                                }
                                else
                                {
                                    Tri(root.transform, verts, tris, uvs, ring[inner], ring[outer], ring[outerNext], peak);
                                    Tri(root.transform, verts, tris, uvs, ring[inner], ring[outerNext], ring[innerNext], peak);
                                }
                            }
                            // A lower edge point closes the bottom band.
                            Tri(root.transform, verts, tris, uvs, ring[65 + i], bottom, ring[65 + next], peak);
                        }
                    }
                    // Seeding from a real vertex keeps the world origin out of the box; local
                    // points are mapped back to world space to compare against the world
                    // rectangle.
                    var bounds = new Bounds(root.transform.TransformPoint(verts[0]), Vector3.zero);
                    foreach (var point in verts) bounds.Encapsulate(root.transform.TransformPoint(point));
                    // Defensive envelope check: all composed children combined.
                    if (!(bounds.max.x < -520f || bounds.min.x > 517f || bounds.max.z < -537f || bounds.min.z > 536f))
                        throw new InvalidOperationException("Distant geology entered protected playable envelope");
                    life.worldBounds.Add(bounds);
                    Debug.Log("[Oathfall] Distant geology group=" + macro + " anchor=" + Anchors[macro]
                        + " masses=5 bounds=" + bounds);
                    // Independent meshes keep collapsed far faces from triangulating across formations.
                    var mesh = new Mesh();
                    mesh.name = "Oathfall-layered-distant-geology-" + macro;
                    // Registered before it is filled, so the catch cleanup also covers a mesh that
                    // fails mid-setup.
                    life.meshes.Add(mesh);
                    // Each group holds 2340 vertices, within the 16-bit index range Unity meshes
                    // use by default.
                    mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.SetUVs(0, uvs);
                    // No vertex is shared between triangles, so the recalculated normals stay flat
                    // per face.
                    mesh.RecalculateNormals(); mesh.RecalculateBounds();
                    var go = new GameObject("Composed-vista-" + macro); go.layer = LayerIndex.world.intVal;
                    go.transform.SetParent(root.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    // The material is only borrowed: the renderer shares it and the lifetime
                    // component never destroys it.
                    mr.sharedMaterial = borrowedNonemissiveCliff;
                    mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
                    life.vertices += verts.Count; life.triangles += tris.Count / 3;
                    life.silhouettes++;
                    life.masses += 5; life.batches++;
                }
                // One shared, nonemissive material and three draw batches.
                if (life.triangles != 2340 || life.vertices != 7020
                    || life.batches != 3 || life.masses != 15)
                    throw new InvalidOperationException("Distant geology composed-group budget");
                // Reaching this line means the totals matched: 3 groups × 5 masses × 156 = 2340
                // triangles, each with its own three vertices, giving 7020.
                Debug.Log("[Oathfall] Distant geology groups=" + life.silhouettes + " masses=" + life.masses
                    + " triangles=" + life.triangles + " vertices=" + life.vertices
                    + " batches=" + life.batches + " sharedMaterials=1 colliders=0 shadows=0 updates=0");
                return root;
            }
            catch { UnityEngine.Object.Destroy(root); throw; }
        }

        /// <summary>
        /// Appends one triangle with unshared vertices: it fixes the winding against the centre,
        /// converts the points into owner-local space and assigns UVs by planar projection.
        /// </summary>
        private static void Tri(Transform owner, List<Vector3> vertices, List<int> indices,
            List<Vector2> uv, Vector3 a, Vector3 b, Vector3 c, Vector3 center)
        {
            // A negative dot between the face normal and the centre-to-centroid vector means the
            // face points inward; swapping b and c reverses it.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - center) < 0)
            {
                var swap = b; b = c; c = swap;
            }
            // Only the absolute components are used, so the normal's sign after the swap does not
            // matter here.
            var n = Vector3.Cross(b - a, c - a);
            var abs = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
            foreach (var p in new[] { a, b, c })
            {
                indices.Add(vertices.Count);
                // Stored relative to owner; the mesh object sits under owner with an identity
                // local pose, so it reproduces the world points as long as the root keeps its
                // transform.
                vertices.Add(owner.InverseTransformPoint(p));
                // Projects onto the plane facing the dominant normal axis, with y winning ties and
                // then x; a mostly upward face uses world (x, z)/46, so the texture repeats every
                // 46 units.
                uv.Add(abs.y >= abs.x && abs.y >= abs.z ? new Vector2(p.x, p.z) / 46f
                    : abs.x >= abs.z ? new Vector2(p.z, p.y) / 46f : new Vector2(p.x, p.y) / 46f);
            }
        }
    }

    /// <summary>
    /// Per-root bookkeeping: Build fills the counters, bounds and mesh list, and the component owns
    /// those meshes.
    /// </summary>
    internal sealed class OathfallDistantGeologyLifetime : MonoBehaviour
    {
        /// <summary>
        /// silhouettes and batches each rise by one per group, and masses rises by five.
        /// </summary>
        internal int silhouettes; internal int masses, batches, triangles, vertices;
        internal readonly List<Mesh> meshes = new List<Mesh>();
        internal readonly List<Bounds> worldBounds = new List<Bounds>();
        /// <summary>
        /// Destroys only the generated meshes, skipping any already destroyed; the borrowed
        /// material is left alone.
        /// </summary>
        private void OnDestroy() { foreach (var mesh in meshes) if (mesh) Destroy(mesh); meshes.Clear(); }
    }
}
