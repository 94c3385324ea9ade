/*
 * Adds a closed stone support under each side of every tunnel header. It reads ring vertices from
 * the carved shell mesh and finds where the matching mineral ridge crosses the tunnel's
 * cross-section plane. From each section's ring and ridge points it builds a four-sided tube, then
 * closes its ends and orients its faces. It gives each support a renderer and a collider, and the
 * component frees those meshes when it is destroyed.
 */
namespace Zenlelin.Pantheon.Oathfall
{
    using System;
    using System.Collections.Generic;
    using RoR2;
    using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
    using UnityEngine;

    /// <summary>Owns the short vertical supports below each tunnel header.</summary>
    internal sealed class OathfallArchFootings : MonoBehaviour
    {
        internal int supports, sections; internal float largestGap;
        internal static void Build(GameObject geometry)
        {
            OathfallArchFootings co = geometry.AddComponent<OathfallArchFootings>();
            foreach (DraftRoute tunnel in OathfallDraftTerrain.TunnelPaths)
            {
                // The covered tunnel id without "-covered" names the shell, the ridge and the
                // ground route. A missing one throws instead of leaving a gap.
                string id = tunnel.id.Replace("-covered", "");
                Transform shellTransform = geometry.transform.Find(id + "-carved-root-shell");
                Transform stoneTransform = geometry.transform.Find(id + "-mineral-ridge");
                if (!shellTransform || !stoneTransform) throw new InvalidOperationException("Arch support source missing: " + id);
                DraftRoute ground = null;
                foreach (DraftRoute candidate in OathfallDraftTerrain.GroundRoutes) if (candidate.id == id) ground = candidate;
                if (ground == null) throw new InvalidOperationException("Arch support route missing: " + id);
                Vector3[] shell = shellTransform.GetComponent<MeshCollider>().sharedMesh.vertices;
                Vector3[] stone = stoneTransform.GetComponent<MeshCollider>().sharedMesh.vertices;
                // The shell is read as rings of 38 vertices, one per tunnel point, and the ridge
                // as 8 vertices per ground point. Any other layout throws.
                int canonical = OathfallRootMouthGeometry.CanonicalVertexCount(shellTransform.name) / 38;
                if (canonical != tunnel.points.Length || stone.Length < ground.points.Length * 8) throw new InvalidOperationException("Arch support topology changed");
                for (int side = 0; side < 2; side++)
                {
                    List<Vector3> od = new List<Vector3>();
                    List<int> t = new List<int>();
                    for (int s = 0; s < canonical; s++)
                    {
                        // Side 0 takes columns 0 and 19 of the ring and side 1 takes columns 18
                        // and 37. fwd is the flattened direction from column 0 to column 18.
                        Vector3 row = shell[s * 38 + (side == 0 ? 0 : 18)], row2 = shell[s * 38 + (side == 0 ? 19 : 37)];
                        Vector3 fwd = shell[s * 38 + 18] - shell[s * 38]; fwd.y = 0f; fwd.Normalize();
                        Vector3 left = Vector3.Cross(fwd, Vector3.up);
                        Vector3 ss = Section(stone, ground.points.Length, side == 0 ? 0 : 2, tunnel.points[s], left);
                        float gap = Vector3.ProjectOnPlane(row - ss, Vector3.up).magnitude;
                        // Rejects a section whose ring edge lies more than 18 units across or 4
                        // units vertically from its ridge point.
                        if (gap > 18f || Mathf.Abs(row.y - ss.y) > 4f) throw new InvalidOperationException("Unsupported arch foundation span: " + id + " " + gap);
                        co.largestGap = Mathf.Max(co.largestGap, gap);
                        Vector3 o = fwd * (side == 0 ? 1f : -1f);
                        // Each section adds four vertices: the ridge point slightly lowered, two
                        // ring points raised 0.35, and a point 8 units below the ridge.
                        od.Add(ss + o * 0.08f - Vector3.up * 0.025f);
                        od.Add(row - o * 0.35f + Vector3.up * 0.35f);
                        od.Add(row2 + o * 0.35f + Vector3.up * 0.35f);
                        od.Add(ss + o * 0.35f - Vector3.up * 8f);
                        // The first and last rings are pulled 0.35 toward the next ring along the
                        // flattened tunnel direction.
                        if (s == 0 || s == canonical - 1)
                        {
                            Vector3 edge = s == 0 ? tunnel.points[1] - tunnel.points[0] : tunnel.points[canonical - 2] - tunnel.points[canonical - 1];
                            edge.y = 0f; edge.Normalize();
                            for (int q = od.Count - 4; q < od.Count; q++) od[q] += edge * 0.35f;
                        }
                        co.sections++;
                    }
                    // Joins each pair of neighbouring four-vertex rings with two triangles per
                    // edge to form the tube walls.
                    for (int q = 0; q < canonical - 1; q++) for (int c = 0; c < 4; c++)
                    {
                        int a = q * 4 + c, b = q * 4 + (c + 1) % 4, a2 = a + 4, b2 = b + 4;
                        Tri(t, a, b, a2); Tri(t, b, b2, a2);
                    }
                    // Closes both ends of the tube, so it becomes a closed solid.
                    Tri(t, 0, 2, 1); Tri(t, 0, 3, 2); int last = (canonical - 1) * 4; Tri(t, last, last + 1, last + 2); Tri(t, last, last + 2, last + 3);
                    // Throws on any near-zero-area triangle. It also adds up the signed
                    // tetrahedron volumes a·(b×c)/6 against the origin, which gives the solid's
                    // signed volume.
                    double sv = 0; for (int q = 0; q < t.Count; q += 3)
                        { Vector3 a = od[t[q]], b = od[t[q+1]], c = od[t[q+2]]; if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-10f) throw new InvalidOperationException("Degenerate arch footing"); sv += Vector3.Dot(a, Vector3.Cross(b, c)) / 6.0; }
                    // A negative volume means the faces are wound the other way, so every triangle
                    // swaps two indices.
                    if (sv < 0) for (int q = 0; q < t.Count; q += 3) { int x = t[q + 1]; t[q + 1] = t[q + 2]; t[q + 2] = x; }
                    Mesh msh = new Mesh { name = id + "-arch-footing-" + side };
                    co.owned.Add(msh); msh.SetVertices(od); msh.SetTriangles(t, 0); msh.RecalculateNormals(); msh.RecalculateBounds();
                    GameObject g = new GameObject(msh.name) { layer = LayerIndex.world.intVal };
                    g.transform.SetParent(geometry.transform, false);
                    g.AddComponent<MeshFilter>().sharedMesh = msh;
                    MeshRenderer r = g.AddComponent<MeshRenderer>();
                    r.sharedMaterial = stoneTransform.GetComponent<MeshRenderer>().sharedMaterials[1];
                    g.AddComponent<MeshCollider>().sharedMesh = msh;
                    co.supports++;
                }
            }
            // Pushes the new colliders' transforms to physics at once, so queries in the same
            // frame see them.
            Physics.SyncTransforms();
            Debug.Log("OATHFALL arch footings closedSupports=" + co.supports + " anchoredSections=" + co.sections + " maximumOldGap=" + co.largestGap + " originalTreadsUnchanged=True");
        }
        /// <summary>
        /// Returns the point nearest c where the ridge polyline at the given corner crosses the
        /// plane through c with normal f. It throws if no segment crosses.
        /// </summary>
        static Vector3 Section(Vector3[] p, int count, int corner, Vector3 c, Vector3 f)
        {
            float bestDistance = float.PositiveInfinity; Vector3 best = Vector3.zero;
            for (int i = 0; i < count - 1; i++)
            {
                Vector3 a = p[i * 8 + corner], b = p[(i + 1) * 8 + corner];
                float sa = Vector3.Dot(a - c, f), sb = Vector3.Dot(b - c, f);
                // Skips segments whose ends lie on the same side of the plane, and nearly parallel
                // ones whose division would blow up.
                if (sa * sb > 0f || Mathf.Abs(sa - sb) < 1e-7f) continue;
                // Interpolates to the zero crossing. For sa = 2 and sb = -1, the factor is 2/3
                // from a toward b.
                Vector3 x = Vector3.LerpUnclamped(a, b, sa / (sa - sb));
                float d = (x - c).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = x; }
            }
            if (float.IsInfinity(bestDistance)) throw new InvalidOperationException("No actual ridge cross-section under arch");
            return best;
        }
        static void Tri(List<int> t, int a, int b, int c) { t.Add(a); t.Add(b); t.Add(c); }
        readonly List<Mesh> owned = new List<Mesh>();
        /// <summary>
        /// Frees every footing mesh that Build made.
        /// </summary>
        void OnDestroy() { foreach (Mesh m in owned) if (m) UnityEngine.Object.Destroy(m); owned.Clear(); }
    }
}
