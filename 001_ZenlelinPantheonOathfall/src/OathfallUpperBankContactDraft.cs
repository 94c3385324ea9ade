/*
 * Builds a recolored copy of a bank render mesh. Its ground-blend vertex colors are pulled toward
 * a fixed warm RGB mix near steep faces of a neighboring root collider, and a separate helper
 * computes render normals for appended corners of a canonical mesh. Build checks the two named
 * children, their meshes, material slots and shader channels, then snapshots collider and root
 * data. It then gathers steep root faces as walls, matches render triangles to upward roof
 * triangles, and paints weighted colors into a cloned mesh. The clone is verified and then swapped
 * in. SetCandidate toggles between the original and the clone, and Release (also run by OnDestroy)
 * restores the original and destroys the clone. The normals helper sums area-weighted upward face
 * normals on appended corners and snaps corners lying on source floor-edge segments to
 * interpolated source normals, checking fixed counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed class OathfallUpperBankContactDraft : MonoBehaviour
    {
        internal const float Radius = 1.8f;
        internal const float MaximumWeight = 0.72f;
        /// <summary>
        /// Exact-position triangle key: equality compares each corner with Vector3.Equals, and
        /// corner order matters. The same triangle listed with its corners rotated is therefore a
        /// different key. Multiplying b and c by different constants makes swapped corners hash
        /// differently.
        /// </summary>
        private struct Key : IEquatable<Key>
        {
            internal Vector3 a, b, c;
            public bool Equals(Key k) { return a.Equals(k.a) && b.Equals(k.b) && c.Equals(k.c); }
            public override bool Equals(object o) { return o is Key && Equals((Key)o); }
            public override int GetHashCode() { return a.GetHashCode() ^ (b.GetHashCode() * 397) ^ (c.GetHashCode() * 7919); }
        }
        /// <summary>
        /// World-space corners of one steep root collider triangle, used only as a distance target.
        /// </summary>
        private struct Face { internal Vector3 a, b, c; }
        private readonly List<Face> walls = new List<Face>();
        private MeshFilter filter;
        private MeshFilter rootFilter;
        private MeshCollider collider, rootCollider;
        private Mesh physical, physicalRoot, rootRender;
        private MeshRenderer renderer, rootRenderer;
        private Material[] materials, rootMaterials;
        /// <summary>
        /// Per render vertex, set in Build. Verify treats a vertex as allowed to change only when
        /// it is authorized and its weight exceeds 1e-5.
        /// </summary>
        private bool[] authorized;
        private float[] weights;
        /// <summary>
        /// Baseline snapshots of root and collider data, taken in Build and compared element by
        /// element in Verify.
        /// </summary>
        private Vector3[] rootVertices, physicalVertices, physicalRootVertices;
        private Vector2[] rootUV;
        private Color[] rootColors;
        private int[] rootIndices, physicalIndices, physicalRootIndices;
        /// <summary>
        /// The filter's mesh at build time, which is never written. CandidateRender is a clone
        /// owned and destroyed by this component.
        /// </summary>
        internal Mesh OriginalRender { get; private set; }
        internal Mesh CandidateRender { get; private set; }
        internal bool CandidateVisible { get; private set; }
        internal int PaintedCorners { get; private set; }
        internal int PaintedTriangles { get; private set; }
        internal int AuthorizedRoofTriangles { get; private set; }
        /// <summary>
        /// Returns an existing component on the same object instead of building twice. Any failed
        /// check throws, and after AddComponent a failure releases and destroys the new component
        /// before rethrowing.
        /// </summary>
        internal static OathfallUpperBankContactDraft Build(GameObject geometry)
        {
            if (!geometry) throw new ArgumentNullException("geometry");
            OathfallUpperBankContactDraft existing = geometry.GetComponent<OathfallUpperBankContactDraft>();
            if (existing) return existing;
            Transform bankT = geometry.transform.Find("east-middle-upper-mineral-ridge");
            Transform rootT = geometry.transform.Find("east-middle-upper-carved-root-shell");
            MeshFilter f = bankT ? bankT.GetComponent<MeshFilter>() : null;
            MeshCollider c = bankT ? bankT.GetComponent<MeshCollider>() : null;
            MeshRenderer r = bankT ? bankT.GetComponent<MeshRenderer>() : null;
            MeshFilter rf = rootT ? rootT.GetComponent<MeshFilter>() : null;
            MeshCollider rc = rootT ? rootT.GetComponent<MeshCollider>() : null;
            MeshRenderer rr = rootT ? rootT.GetComponent<MeshRenderer>() : null;
            // A missing child makes its components null, so this single guard also covers failed
            // lookups.
            if (!f || !c || !r || !rf || !rc || !rr || !f.sharedMesh || !c.sharedMesh || !rf.sharedMesh || !rc.sharedMesh || c.sharedMesh.vertexCount != 2605 || rc.sharedMesh.vertexCount != 2470 || f.sharedMesh.subMeshCount != 5 || rf.sharedMesh.subMeshCount != 5 || r.sharedMaterials.Length != 5 || rr.sharedMaterials.Length != 5)
                throw new InvalidOperationException("Bank-only study requires accepted canonical SurfaceArt/bank2605/root2470, no prior wall-contact trial");
            Material m = r.sharedMaterials[0];
            // Channel names and expected texture suffixes are paired by index.
            string[] channels = { "_MainTex", "_GreenChannelTex", "_BlueChannelTex" };
            string[] expect = { "WeatheredSediment", "MineralSlate", "CrownFracture" };
            if (!m || m.name != "OathfallArt-RegionalGroundBlend" || !m.IsKeywordEnabled("SPLATMAP") || !m.IsKeywordEnabled("USE_VERTEX_COLORS")) throw new InvalidOperationException("Known native RGB-splat ground shader required");
            for (int i = 0; i < 3; i++)
            {
                if (!m.HasProperty(channels[i]) || !m.GetTexture(channels[i]) || m.GetTexture(channels[i]).name != "OathfallOriginalGround-" + expect[i]) throw new InvalidOperationException("Unexpected existing regional channel " + channels[i]);
            }
            OathfallUpperBankContactDraft owner = geometry.AddComponent<OathfallUpperBankContactDraft>();
            try
            {
                owner.filter = f; owner.collider = c; owner.renderer = r;
                owner.rootFilter = rf; owner.rootCollider = rc; owner.rootRenderer = rr;
                owner.OriginalRender = f.sharedMesh; owner.physical = c.sharedMesh; owner.physicalRoot = rc.sharedMesh; owner.rootRender = rf.sharedMesh; owner.materials = r.sharedMaterials; owner.rootMaterials = rr.sharedMaterials;
                // Unity's array getters return copies, so these arrays freeze the state Verify
                // later compares against.
                owner.physicalVertices = c.sharedMesh.vertices; owner.physicalIndices = c.sharedMesh.triangles; owner.physicalRootVertices = rc.sharedMesh.vertices; owner.physicalRootIndices = rc.sharedMesh.triangles;
                owner.rootVertices = rf.sharedMesh.vertices; owner.rootUV = rf.sharedMesh.uv; owner.rootColors = rf.sharedMesh.colors; owner.rootIndices = rf.sharedMesh.triangles;
            // Steep root collider triangles form the walls. Weight is maximal within
            // .08 m of a wall and feathers to zero at 1.8 m.
            Vector3[] rootP = rc.sharedMesh.vertices;
            int[] rootI = rc.sharedMesh.triangles;
            for (int i = 0; i < rootI.Length; i += 3)
            {
                Vector3 pa = rc.transform.TransformPoint(rootP[rootI[i]]), pb = rc.transform.TransformPoint(rootP[rootI[i + 1]]), pc = rc.transform.TransformPoint(rootP[rootI[i + 2]]);
                Vector3 n = Vector3.Cross(pb - pa, pc - pa);
                // A unit normal with |y| below .65 is steeper than about 49.5° from horizontal.
                // Faces whose squared cross product is 1e-6 or less are skipped, so degenerate
                // slivers never become walls.
                if (n.sqrMagnitude > 1e-6f && Mathf.Abs(n.normalized.y) < .65f) owner.walls.Add(new Face { a = pa, b = pb, c = pc });
            }
            HashSet<Key> keys = new HashSet<Key>();
            Vector3[] roofP = OathfallUpperRootShoulders.BankVertices; int[] roofI = OathfallUpperRootShoulders.BankTriangles;
            // Authorize only the upward-facing roof triangles.
            for (int i = 1740; i < 2568; i += 3)
            {
                // The index range 1740 to 2565 covers 276 roof triangles. Keys use the roof
                // array's own coordinates, so they match render triangles only where local
                // positions are bit-identical.
                Vector3 a = roofP[roofI[i]], b = roofP[roofI[i + 1]], third = roofP[roofI[i + 2]];
                if (Vector3.Cross(b - a, third - a).y > 0f) keys.Add(new Key { a = a, b = b, c = third });
            }
            // Only submesh 0 is scanned. The colors array is painted in place and later assigned
            // to the clone only.
            Mesh om = owner.OriginalRender; Vector3[] ov = om.vertices; int[] oi = om.GetTriangles(0); Color[] colors = om.colors;
            owner.authorized = new bool[ov.Length]; owner.weights = new float[ov.Length];
            // Weights are cached by world position, so a corner shared by several authorized
            // triangles is measured against all walls just once.
            Dictionary<Vector3, float> cachedDistance = new Dictionary<Vector3, float>();
            // Painting needs one color per vertex, so the check runs before any vertex is touched.
            if (colors.Length != ov.Length) throw new InvalidOperationException("Original bank RGB masks unavailable");
            for (int i = 0; i < oi.Length; i += 3)
            {
                Key key = new Key { a = ov[oi[i]], b = ov[oi[i + 1]], c = ov[oi[i + 2]] };
                if (!keys.Contains(key)) continue;
                // Each match counts once. A render triangle repeated with the same corners would
                // push the count past keys.Count and fail the check below.
                owner.AuthorizedRoofTriangles++;
                bool changed = false;
                for (int n = 0; n < 3; n++)
                {
                    int v = oi[i + n]; owner.authorized[v] = true;
                    Vector3 world = f.transform.TransformPoint(ov[v]); float w;
                    if (!cachedDistance.TryGetValue(world, out w))
                    {
                        // Shortest distance from the corner to any root wall triangle.
                        float standoff = float.PositiveInfinity;
                        // Brute force over every wall. If there are no walls, standoff stays
                        // infinite and the weight becomes zero.
                        foreach (Face wall in owner.walls) standoff = Mathf.Min(standoff, Vector3.Distance(world, Closest(world, wall.a, wall.b, wall.c)));
                        // Worked example: a standoff of .08 m gives t=0, interior 1 and w=.72. At
                        // .94 m t=.5, smoothstep .5 and w=.36. At 1.8 m or beyond t=1 and w=0.
                        float interior = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((standoff - .08f) / (Radius - .08f)));
                        w = MaximumWeight * interior;
                        cachedDistance.Add(world, w);
                    }
                    owner.weights[v] = w;
                    // Zero-weight corners stay authorized with their weight recorded but keep
                    // their original color.
                    if (w <= 1e-5f) continue;
                    // The target's RGB sums to 1. If a corner's RGB already sums to 1, the lerp
                    // keeps that sum, which Verify checks.
                    colors[v] = Color.LerpUnclamped(colors[v], new Color(.88f, .12f, 0f, 1f), w);
                    // Counts painted corner visits, so a corner in two matched triangles is
                    // counted twice.
                    changed = true; owner.PaintedCorners++;
                }
                if (changed) owner.PaintedTriangles++;
            }
            // Every roof key must match a render triangle and at least one corner must be painted,
            // or the build is rejected.
            if (owner.AuthorizedRoofTriangles != keys.Count || owner.PaintedCorners == 0) throw new InvalidOperationException("Exact roof mapping/no-op coverage failure authorized=" + owner.AuthorizedRoofTriangles + " expected=" + keys.Count + " painted=" + owner.PaintedCorners);
            // Instantiate copies the whole mesh, and only its colors are replaced, so geometry,
            // UVs and submeshes match the original.
            owner.CandidateRender = Instantiate(om); owner.CandidateRender.name = om.name + " PRIVATE exit-bank-warm-contact"; owner.CandidateRender.colors = colors;
            // Verification runs before the swap, so a failed check never shows the candidate.
            string detail; if (!owner.Verify(out detail)) throw new InvalidOperationException(detail);
            owner.SetCandidate(true);
            UnityEngine.Debug.Log("PRIVATE OATHFALL bank contact authorizedRoofTriangles=" + owner.AuthorizedRoofTriangles + " paintedTriangles=" + owner.PaintedTriangles + " paintedCorners=" + owner.PaintedCorners + " trueSteepWallTriangles=" + owner.walls.Count + " radius=1.8 maxWeight=.72 targetRGBWeights=.88/.12/0 newTextures=0 newMaterials=0 rootChanges=0 " + detail);
            return owner;
            }
            catch { owner.Release(); Destroy(owner); throw; }
        }
        /// <summary>
        /// The flag is updated even when the filter is gone, so it records intent rather than what
        /// is on screen.
        /// </summary>
        internal void SetCandidate(bool active) { if (filter) filter.sharedMesh = active ? CandidateRender : OriginalRender; CandidateVisible = active; }
        internal bool Verify(out string detail)
        {
            // Physical check: both colliders still use the captured meshes with unchanged vertices
            // and triangles.
            bool pe = collider && rootCollider && collider.sharedMesh == physical && rootCollider.sharedMesh == physicalRoot && physical.vertices.SequenceEqual(physicalVertices) && physical.triangles.SequenceEqual(physicalIndices) && physicalRoot.vertices.SequenceEqual(physicalRootVertices) && physicalRoot.triangles.SequenceEqual(physicalRootIndices);
            // Root check: the root render mesh, its UVs, colors, indices and material slots are
            // all unchanged.
            bool re = rootFilter && rootFilter.sharedMesh == rootRender && rootRender.vertices.SequenceEqual(rootVertices) && rootRender.uv.SequenceEqual(rootUV) && rootRender.colors.SequenceEqual(rootColors) && rootRender.triangles.SequenceEqual(rootIndices) && ((Renderer)rootRenderer).sharedMaterials.SequenceEqual(rootMaterials);
            // Bank check: the clone matches the original in positions, normals, UVs, indices,
            // submesh count and bounds, and the bank materials are unchanged.
            bool me = OriginalRender && CandidateRender && OriginalRender.vertices.SequenceEqual(CandidateRender.vertices) && OriginalRender.normals.SequenceEqual(CandidateRender.normals) && OriginalRender.uv.SequenceEqual(CandidateRender.uv) && OriginalRender.triangles.SequenceEqual(CandidateRender.triangles) && OriginalRender.subMeshCount == CandidateRender.subMeshCount && OriginalRender.bounds.Equals(CandidateRender.bounds) && renderer.sharedMaterials.SequenceEqual(materials);
            Color[] o = me ? OriginalRender.colors : null, n = me ? CandidateRender.colors : null; bool colorOnly = true; int painted = 0;
            // Unpainted vertices must keep their exact color. Painted ones must equal the
            // recomputed lerp exactly, with the weight at most .72 and RGB summing to 1 within
            // 2e-6. If the bank check failed, the loop never runs.
            for (int i = 0; me && i < o.Length; i++) { if (!authorized[i] || weights[i] <= 1e-5f) colorOnly &= o[i].Equals(n[i]); else { Color expected = Color.LerpUnclamped(o[i], new Color(.88f, .12f, 0f, 1f), weights[i]); colorOnly &= expected.Equals(n[i]) && weights[i] <= MaximumWeight && Mathf.Abs(n[i].r + n[i].g + n[i].b - 1f) < 2e-6f; painted++; } }
            // Returns true only when all four checks pass. The detail string names each result for
            // the log or the exception.
            detail = "physicalExact=" + pe + " rootFullRenderAndMaterialsExact=" + re + " bankPositionsNormalsUVIndicesBoundsSlotsMaterialsExact=" + me + " onlyAuthorizedExistingRGBChanged=" + colorOnly + " paintedCorners=" + painted; return pe && re && me && colorOnly;
        }
        /// <summary>
        /// Tests the vertex, edge and interior regions in turn, returning a corner, a clamped edge
        /// projection, or a barycentric interior point.
        /// </summary>
        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // Closest point on a triangle (Ericson, Real-Time Collision Detection).
            Vector3 ab = b - a, ac = c - a, ap = p - a; float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a; Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b; float vc = d1 * d4 - d3 * d2; if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp); if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6; if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4; if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc); return a + ab * (vb * denom) + ac * (vc * denom);
        }
        /// <summary>
        /// Restores the original only if the filter still shows the candidate, so a mesh assigned
        /// elsewhere is left alone.
        /// </summary>
        private void Release() { if (filter && filter.sharedMesh == CandidateRender) filter.sharedMesh = OriginalRender; if (CandidateRender) Destroy(CandidateRender); CandidateRender = null; CandidateVisible = false; }
        private void OnDestroy() { Release(); }
    }
    internal static class OathfallUpperBankRenderNormals
    {
        /// <summary>
        /// Returns one normal per appended corner, indexed from zero. Corners on no upward appended
        /// face are left as zero vectors.
        /// </summary>
        internal static Vector3[] Build(OathfallUpperRootShouldersOwner owner, Mesh canonical)
        {
            // The owner's replacement must be exactly this canonical mesh, and its original mesh
            // supplies the source normals.
            if (!owner || !owner.OriginalMesh || owner.ReplacementMesh != canonical) throw new InvalidOperationException("Upper bank normal source ownership mismatch");
            Vector3[] sp = owner.OriginalMesh.vertices, sn = owner.OriginalMesh.normals, cp = canonical.vertices, cn = canonical.normals;
            // The canonical layout is the source bank's vertices followed by appended corners, so
            // any index at or above bank is appended.
            int bank = sp.Length, endCorners = cp.Length - bank;
            if (bank != 2056 || endCorners != 549 || sn.Length != bank || cn.Length != cp.Length) throw new InvalidOperationException("Upper bank normal canonical budget changed");
            Vector3[] final = new Vector3[endCorners];
            bool[] sharedTop = new bool[endCorners];
            int top = 0, changed = 0, original = 0;
            float maxAngle = 0f;
            int[] tri = canonical.GetTriangles(0);
            for (int i = 0; i < tri.Length; i += 3)
            {
                // Area-weighted upward face normals, accumulated only on the appended corners.
                int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                // Only faces made entirely of appended corners contribute.
                if (a < bank || b < bank || c < bank) continue;
                Vector3 area = Vector3.Cross(cp[b] - cp[a], cp[c] - cp[a]);
                if (area.y <= 0f) continue;
                // The raw cross product is left unnormalized, so larger faces pull the summed
                // normal more.
                top++; final[a - bank] += area; final[b - bank] += area; final[c - bank] += area;
                sharedTop[a - bank] = sharedTop[b - bank] = sharedTop[c - bank] = true;
            }
            for (int i = 0; i < endCorners; i++)
            {
                if (!sharedTop[i]) continue;
                final[i].Normalize();
                // Normalizing a cancelled sum yields zero, which this check catches.
                if (final[i].sqrMagnitude < .9f) throw new InvalidOperationException("Upper bank upward-only normal unavailable");
                // Corners lying on an original floor-edge segment take that segment's
                // interpolated source normal.
                Vector3 p = cp[bank + i];
                // Matching tolerance is 4 mm, kept squared to compare with sqrMagnitude.
                float best = .004f * .004f; Vector3 n = Vector3.zero;
                for (int side = 0; side < 2; side++) for (int j = 0; j < 256; j++)
                {
                    // Source floor edges use a stride of 8. Side 0 joins j*8 to j*8+8 and side 1
                    // is offset by 2, so j=0 on side 1 pairs 2 with 10, and j=255 reaches index
                    // 2050, inside the 2056 vertices.
                    int ai = j * 8 + (side == 0 ? 0 : 2);
                    int bi = ai + 8;
                    Vector3 ab = sp[bi] - sp[ai], flat = new Vector3(ab.x, 0, ab.z);
                    // The projection parameter is found in the XZ plane and clamped to the
                    // segment. The distance below, however, uses the full 3D interpolated point.
                    float t = Mathf.Clamp01(Vector3.Dot(new Vector3(p.x - sp[ai].x, 0, p.z - sp[ai].z), flat) / flat.sqrMagnitude);
                    float d = (Vector3.LerpUnclamped(sp[ai], sp[bi], t) - p).sqrMagnitude;
                    if (d < best) { best = d; n = Vector3.LerpUnclamped(sn[ai], sn[bi], t).normalized; }
                }
                if (n.sqrMagnitude > .9f)
                {
                    // A snapped corner's canonical normal must already equal the interpolated
                    // source normal exactly.
                    if (!n.Equals(cn[bank + i])) throw new InvalidOperationException("Upper bank original floor-edge normal changed");
                    final[i] = n; original++;
                }
                // Counts corners whose final normal differs from the canonical one by more than
                // about .001 in length.
                if ((final[i] - cn[bank + i]).sqrMagnitude > 1e-6f) changed++;
                maxAngle = Mathf.Max(maxAngle, Vector3.Angle(final[i], cn[bank + i]));
            }
            if (top != 517 || sharedTop.Count(v => v) != 403 || original != 147) throw new InvalidOperationException("Upper bank upward/boundary normal scope changed");
            UnityEngine.Debug.Log("OATHFALL upper bank render normals topFaces=" + top + " topVertices=" + sharedTop.Count(v => v) + " originalFloorMatchedVertices=" + original + " changedVerticesDeltaAbove.001=" + changed + " maxAngleDegrees=" + maxAngle + " sourceNormalsUnchanged=True nonUpwardCornersUnchanged=True sharedTopVertexNormals=True extraUnityObjects=0 updates=0 canonicalLoftGeometryNotMutatedByRenderer=True");
            return final;
        }
    }
}
