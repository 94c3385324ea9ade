/*
 * Scatters render-only detail meshes over terrain zones by reading the triangles of each zone's
 * existing MeshCollider: crystal and stone crowns on upward faces, mineral veins and pendants on
 * downward faces, and a ring inlay at each pad origin. Placement is deterministic: an integer hash
 * of the triangle and zone indices decides which triangles qualify and supplies every
 * pseudo-random weight. Clear rejects points near the entry, the teleporter, navigation anchors,
 * routes and pad flight paths. Shapes collect in three Batch buffers in geometry-local space.
 * Attach turns each non-empty buffer into a vertex-coloured mesh under a root whose
 * OathfallDetailLifetime records the counts and the meshes.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>
    /// Deterministic render-only terrain accents. The work never adds colliders, movement,
    /// combat, spawns, directors, lights, or other gameplay state.
    /// </summary>
    public static class OathfallEnvironmentDetails
    {
        /// <summary>
        /// The same name serves both the lookup for an existing root and the name of the new one.
        /// </summary>
        private const string RootName = "OathfallEnvironmentDetails";

        public static GameObject Build(GameObject geometry, Material stone, Material mineral, Material crystal)
        {
            if (!geometry) throw new ArgumentNullException("geometry");
            var existing = geometry.transform.Find(RootName);
            // A second call returns the first root unchanged and samples nothing again.
            if (existing) return existing.gameObject;

            // Gathered once, including inactive children, and matched to zones by GameObject name.
            var colliders = geometry.GetComponentsInChildren<MeshCollider>(true);
            var root = new GameObject(RootName);
            root.transform.SetParent(geometry.transform, false);
            var life = root.AddComponent<OathfallDetailLifetime>();
            // Batches store points relative to geometry; this matches root's space because root is
            // parented with an identity local pose.
            var amber = new Batch(geometry.transform);
            var minerals = new Batch(geometry.transform);
            var stones = new Batch(geometry.transform);
            try
            {
                // All detail sampling reads existing authored collider meshes.  No detail becomes
                // a collider.
                for (int zoneIndex = 0; zoneIndex < OathfallDraftTerrain.Zones.Length; zoneIndex++)
                {
                    // The first collider whose object name equals the zone id is used; a zone with
                    // no such collider or no mesh is skipped without error.
                    var zone = OathfallDraftTerrain.Zones[zoneIndex];
                    MeshCollider collider = null;
                    foreach (var candidate in colliders)
                        if (candidate.gameObject.name == zone.id) { collider = candidate; break; }
                    if (!collider || !collider.sharedMesh) continue;
                    // Read once per zone, because each read of these Mesh properties returns a new
                    // array.
                    var vertices = collider.sharedMesh.vertices;
                    var indices = collider.sharedMesh.triangles;
                    // Counters reset per zone, capping each zone at 7 crowns, 15 veins and 5
                    // pendants.
                    int crownCount = 0, veinCount = 0, pendantCount = 0;
                    var usedCrystalCenters = new List<Vector3>();
                    // A deterministic per-zone phase picks the side of the ellipse that carries crowns.
                    float zonePhase = Unit(Hash((uint)(zoneIndex + 901))) * Mathf.PI * 2f;
                    var zonePhaseDirection = new Vector2(Mathf.Cos(zonePhase), Mathf.Sin(zonePhase));
                    for (int t = 0; t < indices.Length; t += 3)
                    {
                        var a = collider.transform.TransformPoint(vertices[indices[t]]);
                        var b = collider.transform.TransformPoint(vertices[indices[t + 1]]);
                        var c = collider.transform.TransformPoint(vertices[indices[t + 2]]);
                        var normal = Vector3.Cross(b - a, c - a);
                        // Skips degenerate triangles whose cross product is nearly zero, before
                        // normalising.
                        if (normal.sqrMagnitude < .0001f) continue;
                        normal.Normalize();
                        // t/3 is the triangle number; the large multiplier keeps the seeds of
                        // different zones apart.
                        uint seed = Hash((uint)(t / 3 + zoneIndex * 104729 + 7717));
                        // wa lies in [.18, .58] and wb in [.16, .38], so c's weight lies in [.04,
                        // .66] and base0 always falls strictly inside the triangle.
                        float wa = .18f + Unit(Hash(seed + 17)) * .40f;
                        float wb = .16f + Unit(Hash(seed + 31)) * .22f;
                        var base0 = a * wa + b * wb + c * (1 - wa - wb);
                        // normal.y > .9 keeps faces within about 26 degrees of straight up, and
                        // seed % 17 passes roughly one triangle in 17.
                        if (normal.y > .9f && crownCount < 7 && seed % 17 == 0)
                        {
                            // Crowns sit in the zone ellipse's outer annulus.
                            var rx = (base0.x - zone.center.x) / zone.radius.x;
                            // rx and rz give the point in unit-ellipse coordinates; for example rx
                            // = .8 along the phase direction has radius .8 and dot .8 and passes,
                            // while the same point on the opposite side fails the .18 dot test.
                            var rz = (base0.z - zone.center.z) / zone.radius.y;
                            var flatRadius = new Vector2(rx, rz).magnitude;
                            var phaseDot = Vector2.Dot(new Vector2(rx, rz), zonePhaseDirection);
                            if (flatRadius < .62f || flatRadius > .91f || phaseDot < .18f) continue;
                            // Clear runs only after the cheaper ellipse tests have passed.
                            if (!Clear(base0, 3.2f)) continue;
                            bool tooClose = false;
                            // Crowns in one zone must be at least 9 units apart (81 is 9 squared),
                            // measured in 3D.
                            foreach (var center in usedCrystalCenters)
                                if ((center - base0).sqrMagnitude < 81f) { tooClose = true; break; }
                            if (tooClose) continue;
                            usedCrystalCenters.Add(base0);
                            // Tangent is projected so the picked support triangle cannot tilt a crown.
                            var tangent = Vector3.Cross(normal, Vector3.forward);
                            // Falls back to the right axis when the normal lies nearly along
                            // forward, so the tangent never collapses.
                            if (tangent.sqrMagnitude < .1f) tangent = Vector3.Cross(normal, Vector3.right);
                            tangent.Normalize();
                            // Height falls in [.34, .86]; the shifted seed gives a value separate
                            // from the weights above.
                            float height = .34f + Unit(seed >> 3) * .52f;
                            var bitangent = Vector3.Cross(normal, tangent);
                            // A repeated three-scale rhythm gives each support a readable crown.
                            int scalePhase = zoneIndex % 3;
                            // Zone index mod 3 picks the crown scale: zones 0, 3, … use 1.1, zones
                            // 1, 4, … use .72 and the rest use .9.
                            float scale = scalePhase == 1 ? .72f : (scalePhase == 0 ? 1.1f : .9f);
                            // The base sits slightly below the face so the shard reads as rooted,
                            // and the tip leans along the tangent by the zone's scale.
                            stones.Shard(base0 - normal * .035f,
                                base0 + normal * (.16f + height * .22f) + tangent * scale, .42f + height * .34f, 5);
                            var offset = Vector3.Lerp(base0, a, .1f);
                            stones.Shard(offset - normal * .025f, offset + normal * .18f
                                - bitangent * scale * .58f, .25f + height * .18f, 4);
                            // The amber shard appears in every crown except in scalePhase-1 zones,
                            // where it appears only when the seed is divisible by 3.
                            if (scalePhase != 1 || seed % 3 == 0)
                                amber.Shard(base0 + normal * .025f, base0 + normal * height + tangent * .16f, height * .14f, 5);
                            var vertexOffset = Vector3.Lerp(base0, b, .13f);
                            stones.Shard(vertexOffset + normal * .015f, vertexOffset + normal * .10f + tangent * .29f, .14f, 4);
                            // Four anchors per crown: the clamp to 1.5 and the .6 pull keep each
                            // one within .9 units of base0.
                            foreach (var point in new[] { base0, a, b, c })
                            {
                                // Pull beacon anchors toward top-face centers to avoid cliff edges.
                                life.ambientAnchors.Add(base0 + Vector3.ClampMagnitude(point - base0, 1.5f) * .6f);
                                life.ambientNormals.Add(normal);
                            }
                            crownCount++;
                            life.amberClusters++;
                        }
                        else if (normal.y < -.2f && veinCount < 15 && seed % 19 == 0
                            && Clear(base0, 3.5f))
                        {
                            // Each vein is two ribbon segments, from a point on edge ab through
                            // base0 to a point on edge bc, offset a little along the face normal.
                            var offset1 = Vector3.Lerp(a, b, .38f);
                            var offset2 = Vector3.Lerp(b, c, .57f);
                            minerals.Ribbon(offset1 + normal * .045f, base0 + normal * .045f, normal, .16f + Unit(seed) * .18f);
                            minerals.Ribbon(base0 + normal * .045f, offset2 + normal * .045f, normal, .11f);
                            veinCount++; life.mineralVeins++;
                            // Only veins whose seed is also divisible by 3 hang a pendant, and at
                            // most five per zone.
                            if (pendantCount < 5 && seed % 3 == 0)
                            {
                                // Leans the pendant mostly downward, tilted slightly along the
                                // face normal.
                                var drop = (normal * .42f + Vector3.down).normalized;
                                // Pendant length falls in [.8, 2.5].
                                float len = .8f + Unit(seed >> 7) * 1.7f;
                                minerals.Shard(base0 - normal * .06f, base0 + drop * len, .22f + Unit(seed >> 12) * .24f, 6);
                                pendantCount++; life.pendants++;
                            }
                        }
                    }
                }

                foreach (var pad in OathfallDraftTerrain.PadAnchors)
                {
                    // Forward is flattened to the horizontal plane; if the destination lies
                    // straight above the origin, Normalize yields zero and the arrow triangles
                    // collapse to points.
                    var forward = pad.destination - pad.origin; forward.y = 0; forward.Normalize();
                    minerals.PadInlay(pad.origin + Vector3.up * .065f, forward);
                    life.padInlays++;
                }
                // Attach skips an empty batch or a missing material, so fewer than three batches
                // can be created.
                Attach(root, "Amber-margin-seams", amber, crystal, life);
                Attach(root, "Blue-underside-veins", minerals, mineral, life);
                Attach(root, "Pale-fracture-chips", stones, stone, life);
                Debug.Log("[Oathfall] Render-only details: batches=" + life.batches
                    + ", amberClusters=" + life.amberClusters + ", mineralVeins=" + life.mineralVeins
                    + ", pendants=" + life.pendants + ", padInlays=" + life.padInlays
                    + ", vertices=" + life.vertices + ", triangles=" + life.triangles
                    + "; no colliders or lights.");
                return root;
            }
            catch { UnityEngine.Object.Destroy(root); throw; }
        }
        /// <summary>
        /// Converts one batch into a mesh object under parent, with palette colours, and adds its
        /// counts to life.
        /// </summary>
        private static void Attach(GameObject parent, string name, Batch batch, Material material, OathfallDetailLifetime life)
        {
            if (batch.vertices.Count == 0 || !material) return;
            var mesh = new Mesh(); mesh.name = "Oathfall-original-detail-" + name;
            // Register the mesh for cleanup before filling it.
            life.meshes.Add(mesh);
            mesh.SetVertices(batch.vertices); mesh.SetTriangles(batch.indices, 0); mesh.SetUVs(0, batch.uv);
            // Vertex colors follow the ground palette weights. No colliders/scripts.
            var colors = new List<Color>(batch.vertices.Count);
            foreach (var v in batch.vertices)
                colors.Add(OathfallGroundPalette.Weights(parent.transform.TransformPoint(v)));
            mesh.SetColors(colors);
            // Vertices are unshared, so the recalculated normals come out flat per face.
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject(name); go.layer = (int)LayerIndex.world.intVal;
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Details take shadows from the scene but never cast their own.
            mr.receiveShadows = true;
            life.triangles += batch.indices.Count / 3; life.vertices += batch.vertices.Count;
            life.batches++;
        }
        /// <summary>
        /// Returns false when the point, measured horizontally, comes within each feature's margin
        /// plus radius; the margins are 30 for the entry, 40 for the teleporter and 12 for
        /// navigation anchors.
        /// </summary>
        private static bool Clear(Vector3 point, float radius)
        {
            if (FlatDistance(point, OathfallDraftTerrain.Entry) < 30f + radius
                || FlatDistance(point, OathfallDraftTerrain.TeleporterCenter) < 40f + radius)
                return false;
            foreach (var zone in OathfallDraftTerrain.Zones)
                if (FlatDistance(point, zone.navigationAnchor) < 12f + radius) return false;
            foreach (var route in OathfallDraftTerrain.GroundRoutes)
                if (NearPolyline(point, route.points, route.width * .5f + 6f + radius)) return false;
            foreach (var route in OathfallDraftTerrain.WalkingRoutes)
                if (NearPolyline(point, route, 8f + radius)) return false;
            foreach (var pad in OathfallDraftTerrain.PadAnchors)
            {
                // Keep the pad endpoints, approach and flight line clear.
                if (FlatDistance(point, pad.origin) < 20f + radius
                    || FlatDistance(point, pad.destination) < 20f + radius
                    || FlatDistance(point, pad.approach) < 20f + radius
                    || SegmentDistance(point, pad.origin, pad.destination) < 12f + radius)
                    return false;
                // Also clear the overshoot past the destination at the flight's average speed.
                var flight = (pad.destination - pad.origin) / pad.flightTime; flight.y = 0;
                // flight is the horizontal average velocity, and the overshoot length is
                // speed²/160: a 100-unit hop over 2.5 s gives 40 units/s and 10 units past the
                // destination.
                var arrival = pad.destination + flight.normalized * (flight.sqrMagnitude / 160f);
                if (SegmentDistance(point, pad.destination, arrival) < 12f + radius)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// A line with fewer than two points has no segments and is never near.
        /// </summary>
        private static bool NearPolyline(Vector3 point, Vector3[] line, float distance)
        {
            for (int i = 1; i < line.Length; i++)
                if (SegmentDistance(point, line[i - 1], line[i]) < distance) return true;
            return false;
        }
        /// <summary>
        /// Horizontal distance to a segment; a zero-length segment measures to a.
        /// </summary>
        private static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            p.y = a.y = b.y = 0;
            var ab = b - a;
            float t = ab.sqrMagnitude < .00001f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }
        private static float FlatDistance(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
        /// <summary>
        /// Integer mixing by xor-shifts and multiplies, so nearby inputs such as consecutive
        /// triangle numbers give unrelated outputs.
        /// </summary>
        private static uint Hash(uint value) { value ^= value >> 16; value *= 0x7feb352d; value ^= value >> 15; value *= 0x846ca68b; return value ^ (value >> 16); }
        /// <summary>
        /// Maps the low 16 bits to [0, 1].
        /// </summary>
        private static float Unit(uint value) { return (value & 0xffff) / 65535f; }

        /// <summary>
        /// Accumulates unshared-vertex triangles in owner-local space until Attach turns them into
        /// a mesh.
        /// </summary>
        private sealed class Batch
        {
            private readonly Transform root;
            internal readonly List<Vector3> vertices = new List<Vector3>();
            internal readonly List<int> indices = new List<int>();
            internal readonly List<Vector2> uv = new List<Vector2>();
            internal Batch(Transform owner) { root = owner; }
            /// <summary>
            /// Throws once a batch would pass 50000 vertices; the failure reaches Build's catch,
            /// which destroys the root. UVs use world coordinates × .2, repeating every 5 units, on
            /// the plane of the dominant normal axis.
            /// </summary>
            private void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                if (vertices.Count + 3 > 50000) throw new InvalidOperationException("Oathfall detail batch budget");
                var n = Vector3.Cross(b - a, c - a);
                var abs = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
                foreach (var p in new[] { a, b, c })
                {
                    indices.Add(vertices.Count);
                    vertices.Add(root.InverseTransformPoint(p));
                    uv.Add(abs.y >= abs.x && abs.y >= abs.z ? new Vector2(p.x, p.z) * .2f
                        : abs.x >= abs.z ? new Vector2(p.z, p.y) * .2f : new Vector2(p.x, p.y) * .2f);
                }
            }
            /// <summary>
            /// A flat quad of two triangles from a to b, width wide across the face; it is skipped
            /// when the segment has no length or runs along the normal.
            /// </summary>
            internal void Ribbon(Vector3 a, Vector3 b, Vector3 normal, float width)
            {
                var sideWorld = Vector3.Cross(b - a, normal).normalized * width * .5f;
                if (sideWorld.sqrMagnitude < .000001f) return;
                Tri(a - sideWorld, a + sideWorld, b - sideWorld); Tri(a + sideWorld, b + sideWorld, b - sideWorld);
            }
            /// <summary>
            /// Draws a ring of 12 flat pieces between radii 2.15 and 2.55, each covering 4° to 26°
            /// of its 30° slot so 8° gaps remain, then three small arrows at 3.15, 3.67 and 4.19
            /// units along forward.
            /// </summary>
            internal void PadInlay(Vector3 center, Vector3 forward)
            {
                const int segments = 12;
                for (int i = 0; i < segments; i++)
                {
                    float a0 = (i * 30 + 4) * Mathf.Deg2Rad, a1 = (i * 30 + 26) * Mathf.Deg2Rad;
                    var p0 = center + new Vector3(Mathf.Cos(a0) * 2.15f, 0f, Mathf.Sin(a0) * 2.15f);
                    var p1 = center + new Vector3(Mathf.Cos(a1) * 2.15f, 0f, Mathf.Sin(a1) * 2.15f);
                    var q0 = center + new Vector3(Mathf.Cos(a0) * 2.55f, 0f, Mathf.Sin(a0) * 2.55f);
                    var q1 = center + new Vector3(Mathf.Cos(a1) * 2.55f, 0f, Mathf.Sin(a1) * 2.55f);
                    Tri(p0, p1, q0);
                    Tri(p1, q1, q0);
                }
                var side = Vector3.Cross(Vector3.up, forward);
                for (int i = 0; i < 3; i++)
                {
                    var p = center + forward * (3.15f + i * .52f);
                    Tri(p - side * .2f, p + forward * .32f, p + side * .2f);
                }
            }
            /// <summary>
            /// A faceted spike: a polygon of the given radius at 24% of the way from start, joined
            /// by one triangle to start and one to tip per side, 2×sides triangles in all.
            /// </summary>
            internal void Shard(Vector3 start, Vector3 tip, float radius, int sides)
            {
                // A zero-length axis normalises to zero and fails the check, so nothing is drawn.
                var axis = (tip - start).normalized; if (axis.sqrMagnitude < .9f) return;
                var t1 = Vector3.Cross(axis, Vector3.forward);
                if (t1.sqrMagnitude < .1f) t1 = Vector3.Cross(axis, Vector3.right);
                t1.Normalize();
                var t2 = Vector3.Cross(axis, t1);
                var mid = Vector3.Lerp(start, tip, .24f);
                for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                    var b0 = mid + (t1 * Mathf.Cos(a0) + t2 * Mathf.Sin(a0)) * radius;
                    var b1 = mid + (t1 * Mathf.Cos(a1) + t2 * Mathf.Sin(a1)) * radius;
                    Tri(start, b1, b0); Tri(b0, b1, tip);
                }
            }
        }
    }
}
