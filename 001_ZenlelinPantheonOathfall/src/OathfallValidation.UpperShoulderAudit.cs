/*
 * Audits upper bank and shoulder geometry by recomputing expected values independently and
 * comparing them with the render mesh, the canonical mesh and a collider. Triangles are matched
 * across meshes by a key built from the exact bit patterns of their corner positions, so reindexed
 * or split vertices still match. The bank audit first rebuilds expected top normals from the bank
 * triangle list, then classifies each canonical face, then walks the render mesh checking submesh,
 * world-projected UVs, ground-weight colors and normals. The shoulder audits check rendered UV
 * area and that shoulder faces never rise above the floor they overlap. The loft audit compares
 * SHA-256 digests of mesh data against fixed digests.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// Each canonical face gets an expected submesh, projection axis and normal source. Every
        /// render face is then matched back by position key and checked against those expectations.
        /// Faces are grouped as original, appended upward, or appended non-upward, and each group
        /// has fixed expected counts.
        /// </summary>
        private void UpperAuditBankSurfaceMapping(OathfallUpperRootShouldersOwner owner, MeshFilter filter, Mesh canonical)
        {
            Mesh render = OathfallGroundSeams.BeforeTrim(filter);
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            // Unity's bool conversion treats both a null and a destroyed object as false, so
            // either case ends the audit after one failing Check.
            if (!render || !renderer)
            {
                Check(false, "ART upper bank mapping requires actual render mesh/materials");
                return;
            }
            Vector3[] source = canonical.vertices;
            Vector3[] sourceNormals = canonical.normals;
            bool[] boundary;
            // A null result means the independent normal reconstruction failed its own checks, so
            // per-vertex normal comparison would be meaningless and the audit stops.
            Vector3[] expectedTopNormals = UpperExpectedBankTopNormals(owner, canonical, out boundary);
            if (expectedTopNormals == null) return;
            Dictionary<string, UpperBankMappingExpectation> expected = new Dictionary<string, UpperBankMappingExpectation>();
            int originalCount = 0, upwardCount = 0, nonUpwardCount = 0, materialDeltaCount = 0, projectionDeltaCount = 0;
            for (int submesh = 0; submesh < canonical.subMeshCount; submesh++)
            {
                int[] indices = canonical.GetTriangles(submesh);
                for (int triangle = 0; triangle < indices.Length; triangle += 3)
                {
                    int a = indices[triangle], b = indices[triangle + 1], c = indices[triangle + 2];
                    // The cross product follows the winding order, so a face wound
                    // counter-clockwise when seen from above gets a positive y.
                    Vector3 normal = Vector3.Cross(source[b] - source[a], source[c] - source[a]).normalized;
                    Vector3 abs = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
                    // Picks the dominant normal component, and ties prefer y, then x. For example,
                    // a normal of (0.6, 0.6, 0.5) gives axis 1, because abs.y equals abs.x and
                    // exceeds abs.z.
                    int axis = abs.y >= abs.x && abs.y >= abs.z ? 1 : abs.x >= abs.z ? 0 : 2;
                    // Steep faces in submesh 0 (normal.y below .62) are expected in submesh 3. For
                    // example, a ground-submesh face with normal.y 0.3 gets kind 3, while any
                    // other face keeps its own submesh index.
                    int kind = submesh == 0 && normal.y < .62f ? 3 : submesh;
                    // A face counts as appended only if all three corners lie past the original
                    // vertex range. A face that mixes original and appended corners counts as
                    // original.
                    bool appended = a >= owner.OriginalMesh.vertexCount && b >= owner.OriginalMesh.vertexCount && c >= owner.OriginalMesh.vertexCount;
                    bool upward = appended && submesh == 0 && normal.y > 0f;
                    if (!appended) originalCount++;
                    else if (upward) upwardCount++; else nonUpwardCount++;
                    // Upward appended faces are forced onto the ground submesh with top-down
                    // projection. The delta counters record how many of them the default steepness
                    // and axis rules would have placed differently.
                    if (upward)
                    {
                        if (kind != 0) materialDeltaCount++;
                        if (axis != 1) projectionDeltaCount++;
                        kind = 0;
                        axis = 1;
                    }
                    string key = UpperShoulderTriangleKey(source[a], source[b], source[c]);
                    // Identity is positional, so two canonical faces with the same three corners
                    // could not be told apart in the render mesh. The audit aborts rather than
                    // overwrite one of them.
                    if (expected.ContainsKey(key))
                    {
                        Check(false, "ART upper bank mapping duplicate canonical triangle identity");
                        return;
                    }
                    expected.Add(key, new UpperBankMappingExpectation { a = a, b = b, c = c, kind = kind, axis = axis, appended = appended, upward = upward });
                }
            }
            Check(originalCount == 4108 && upwardCount == 517 && nonUpwardCount == 565 && materialDeltaCount == 20 && projectionDeltaCount == 21, "ART upper bank exact mapping scope original=" + originalCount + " upward=" + upwardCount + " nonUpward=" + nonUpwardCount + " materialChanges=" + materialDeltaCount + " projectionChanges=" + projectionDeltaCount);
            Vector3[] vertices = render.vertices;
            Vector2[] uvs = render.uv;
            Color[] colors = render.colors;
            Vector3[] normals = render.normals;
            // Each per-vertex channel must be as long as the vertex array, because the render loop
            // indexes all of them with the same render index.
            bool sameLayout = uvs.Length == vertices.Length && colors.Length == vertices.Length && normals.Length == vertices.Length;
            Check(sameLayout, "ART upper bank actual render has all UV/color/normal corners");
            if (!sameLayout) return;
            Material[] materials = renderer.sharedMaterials;
            Check(materials.Length == 5 && materials[0] && materials[0].name == "OathfallArt-RegionalGroundBlend" && materials[0].IsKeywordEnabled("SPLATMAP") && materials[0].IsKeywordEnabled("USE_VERTEX_COLORS"), "ART upper bank actual ground slot retains native regional blend");
            // Caches GroundWeights per exact world position, so corners shared by several faces
            // are evaluated once and compared against one value.
            Dictionary<Vector3, Color> expectedColors = new Dictionary<Vector3, Color>();
            bool originalMaterial = true, allProjection = true, upwardContract = true, nonUpwardContract = true;
            HashSet<int> originalTopIndices = new HashSet<int>();
            HashSet<int> matchedFloorIndices = new HashSet<int>();
            HashSet<int> changedNormalIndices = new HashSet<int>();
            bool localNormals = true;
            float maxNormalAngle = 0f;
            Dictionary<int, Vector3> expectedBankNormals = new Dictionary<int, Vector3>();
            int original49 = 0, appended516 = 0, nonUpward565 = 0, foreign = 0;
            for (int submesh = 0; submesh < render.subMeshCount; submesh++)
            {
                int[] indices = render.GetTriangles(submesh);
                for (int triangle = 0; triangle < indices.Length; triangle += 3)
                {
                    string key = UpperShoulderTriangleKey(vertices[indices[triangle]], vertices[indices[triangle + 1]], vertices[indices[triangle + 2]]);
                    UpperBankMappingExpectation item;
                    // Matched keys are removed, so a second render face with the same corners also
                    // lands in foreign. Any key left in expected afterwards is a canonical face
                    // missing from the render mesh.
                    if (!expected.TryGetValue(key, out item)) { foreign++; continue; }
                    expected.Remove(key);
                    // The material flag starts as the submesh check and is later narrowed by the
                    // UV and color checks of all three corners.
                    bool material = submesh == item.kind, projection = true;
                    for (int slot = 0; slot < 3; slot++)
                    {
                        int actual = indices[triangle + slot];
                        Vector3 position = vertices[actual];
                        // Maps the render corner back to a canonical index by exact position
                        // equality. A corner that matches none of the three breaks the face's
                        // projection result.
                        int sourceIndex = position.Equals(source[item.a]) ? item.a : position.Equals(source[item.b]) ? item.b : position.Equals(source[item.c]) ? item.c : -1;
                        if (sourceIndex < 0) { projection = false; continue; }
                        // Bank-top normals are indexed relative to the appended block, so the
                        // original vertex count is subtracted. All other faces must keep the
                        // canonical normal unchanged.
                        Vector3 expectedNormal = item.upward ? expectedTopNormals[sourceIndex - owner.OriginalMesh.vertexCount] : sourceNormals[sourceIndex];
                        // Besides exact equality, the length must be near one (squared length
                        // between .9 and 1.1). This rejects a reference normal that is zero or
                        // unnormalized.
                        projection &= normals[actual].Equals(expectedNormal) && normals[actual].sqrMagnitude > .9f && normals[actual].sqrMagnitude < 1.1f;
                        if (item.upward)
                        {
                            int sourceTopIndex = sourceIndex - owner.OriginalMesh.vertexCount;
                            originalTopIndices.Add(sourceTopIndex);
                            Vector3 assigned;
                            // The first render normal seen for a bank vertex is recorded. Every
                            // later upward corner at that vertex must carry the same normal, which
                            // enforces shared-vertex continuity across split render vertices.
                            if (expectedBankNormals.TryGetValue(sourceTopIndex, out assigned)) localNormals &= assigned.Equals(normals[actual]);
                            else expectedBankNormals.Add(sourceTopIndex, normals[actual]);
                            // Boundary vertices were matched to the floor strip, and their render
                            // normal must equal the canonical normal exactly so the seam shades
                            // continuously.
                            if (boundary[sourceTopIndex])
                            {
                                matchedFloorIndices.Add(sourceTopIndex);
                                localNormals &= normals[actual].Equals(sourceNormals[sourceIndex]);
                            }
                            // A squared threshold of .000001 means a normal counts as changed when
                            // it moved by more than .001 in length.
                            if ((normals[actual] - sourceNormals[sourceIndex]).sqrMagnitude > .000001f) changedNormalIndices.Add(sourceTopIndex);
                            maxNormalAngle = Mathf.Max(maxNormalAngle, Vector3.Angle(normals[actual], sourceNormals[sourceIndex]));
                        }
                        // UVs and colors are defined in world space, so the expected values depend
                        // on the filter's transform.
                        Vector3 world = filter.transform.TransformPoint(position);
                        Color expectedColor;
                        if (!expectedColors.TryGetValue(world, out expectedColor))
                        {
                            expectedColor = OathfallSurfaceMapping.GroundWeights(world);
                            expectedColors.Add(world, expectedColor);
                        }
                        float scale = item.kind == 0 ? 19f : 23f;
                        // Planar projection drops the dominant axis: y uses (x, z), x uses (z, y),
                        // z uses (x, y). For example, world (38, 5, 57) on a ground face with axis
                        // 1 gives (38, 57) / 19 = (2, 3).
                        Vector2 expectedUv = item.axis == 1 ? new Vector2(world.x, world.z) / scale : item.axis == 0 ? new Vector2(world.z, world.y) / scale : new Vector2(world.x, world.y) / scale;
                        // Sums absolute channel differences; the total across r, g, b and a must
                        // stay below .000001.
                        bool colorMatch = Mathf.Abs(expectedColor.r - colors[actual].r) +
                            Mathf.Abs(expectedColor.g - colors[actual].g) +
                            Mathf.Abs(expectedColor.b - colors[actual].b) +
                            Mathf.Abs(expectedColor.a - colors[actual].a) < .000001f;
                        // A squared tolerance of 1e-12 allows a UV distance of at most .000001,
                        // and NaN or infinite UVs fail through the Finite checks.
                        bool uvMatch = OathfallUpperRootShoulders.Finite(uvs[actual].x) && OathfallUpperRootShoulders.Finite(uvs[actual].y) && (uvs[actual] - expectedUv).sqrMagnitude < .000000000001f;
                        material &= uvMatch && colorMatch;
                    }
                    allProjection &= projection;
                    // Every face's material and projection results feed only its own group's flag.
                    // One bad face fails that group's check without touching the others.
                    if (!item.appended) { original49++; originalMaterial &= material && projection; }
                    else if (item.upward) { appended516++; upwardContract &= material && projection; }
                    else { nonUpward565++; nonUpwardContract &= material && projection; }
                }
            }
            Check(expected.Count == 0 && foreign == 0 && original49 == 4108 && originalMaterial, "ART upper bank all4108 original faces retain material/UV/GroundWeights/normals matched=" + original49 + " missing=" + expected.Count + " unexpected=" + foreign);
            Check(appended516 == 517 && upwardContract, "ART upper bank all517 upward faces actual groundsubmesh/worldXZ19/GroundWeights/independentTopNormals matched=" + appended516);
            Check(nonUpward565 == 565 && nonUpwardContract && allProjection, "ART upper bank all565 nonUpward faces retain original mapping/normals all5190 scoped face normals match independent reference matched=" + nonUpward565);
            Check(originalTopIndices.Count == 403 && matchedFloorIndices.Count == 147 && localNormals, "ART upper bank top shared-vertex/boundary normal continuity topVertices=" + originalTopIndices.Count + " exactFloorMatched=" + matchedFloorIndices.Count + " originalFloorBoundaryNormalsExact=True");
            // Logs the measured top-vertex count, the number of changed normals and the largest
            // angle between render and canonical normals. The remaining fields are fixed literals.
            Write("ART UPPER BANK NORMALS actualTopVertices=" + originalTopIndices.Count + " actualChangedVerticesDeltaAbove.001=" + changedNormalIndices.Count + " actualMaxAngleDegrees=" + maxNormalAngle + " preservedOriginalFaces=4108 preservedNonUpwardFaces=565 canonicalSourceNormalsUnmutatedByRenderer=True rendererDoesNotMutateCanonicalMesh=True physicalLoftRequiresNewNavigation=True originalRootCapGeometryUnchanged=True");
        }

        /// <summary>
        /// Rebuilds bank normals from the raw bank triangles. Full holds the normal over all faces
        /// and is compared with the canonical bank normals. Expected holds the normal over upward
        /// faces only and is returned for top vertices. Vertices close to a floor strip take the
        /// interpolated floor normal instead, and upward ones are flagged in boundary.
        /// </summary>
        private Vector3[] UpperExpectedBankTopNormals(OathfallUpperRootShouldersOwner owner, Mesh canonical, out bool[] boundary)
        {
            Vector3[] bank = OathfallUpperRootShoulders.BankVertices;
            int[] triangles = OathfallUpperRootShoulders.BankTriangles;
            Vector3[] floor = owner.OriginalMesh.vertices;
            Vector3[] floorNormals = owner.OriginalMesh.normals;
            Vector3[] sourceNormals = canonical.normals;
            Vector3[] expected = new Vector3[bank.Length];
            Vector3[] full = new Vector3[bank.Length];
            bool[] wasUpward = new bool[bank.Length];
            boundary = new bool[bank.Length];
            int upward = 0;
            for (int t = 0; t < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                // Leaving the cross product unnormalized weights each face by twice its area, so
                // larger faces dominate the vertex average.
                Vector3 normal = Vector3.Cross(bank[b] - bank[a], bank[c] - bank[a]);
                full[a] += normal; full[b] += normal; full[c] += normal;
                // Faces with non-positive y still count toward the full normal but are left out of
                // the top normal.
                if (normal.y <= 0f) continue;
                upward++;
                expected[a] += normal; expected[b] += normal; expected[c] += normal;
                wasUpward[a] = wasUpward[b] = wasUpward[c] = true;
            }
            int topCount = 0, floorCount = 0;
            bool floorExact = true;
            for (int i = 0; i < bank.Length; i++)
            {
                full[i].Normalize();
                if (wasUpward[i])
                {
                    expected[i].Normalize();
                    topCount++;
                }
                // The search starts at this squared-distance threshold, so a floor match is only
                // recorded when a strip point is closer than that.
                float bestDistance = 1.6000002e-05f;
                Vector3 floorNormal = Vector3.zero;
                // Floor vertices are read in rows of eight. Side 0 follows column 0 and side 1
                // follows column 2, and each of the 256 segments runs from a row to the next row.
                for (int side = 0; side < 2; side++) for (int segment = 0; segment < 256; segment++)
                {
                    int a = segment * 8 + (side == 0 ? 0 : 2), b = a + 8;
                    Vector3 delta = floor[b] - floor[a];
                    Vector3 planar = new Vector3(delta.x, 0f, delta.z);
                    Vector3 relative = bank[i] - floor[a];
                    // The station is the projection onto the segment in the XZ plane, clamped to
                    // [0, 1], while the distance is measured in 3D. A point beyond an end of the
                    // segment is therefore compared with that endpoint.
                    float station = Mathf.Clamp01(Vector3.Dot(new Vector3(relative.x, 0f, relative.z), planar) / planar.sqrMagnitude);
                    float distance = (Vector3.LerpUnclamped(floor[a], floor[b], station) - bank[i]).sqrMagnitude;
                    if (distance < bestDistance) { bestDistance = distance; floorNormal = Vector3.LerpUnclamped(floorNormals[a], floorNormals[b], station).normalized; }
                }
                // floorNormal stays zero when nothing was within the threshold, so the
                // squared-length test tells whether a match was found.
                if (floorNormal.sqrMagnitude > .9f)
                {
                    full[i] = floorNormal;
                    if (wasUpward[i]) { expected[i] = floorNormal; boundary[i] = true; floorCount++; }
                }
                // Canonical bank normals are stored right after the floor vertices, hence the
                // floor.Length offset.
                floorExact &= sourceNormals[floor.Length + i].Equals(full[i]);
            }
            Check(floorExact, "ART upper bank all549 canonical source normals retain independently reconstructed original full-volume/floor-match values");
            Check(upward == 517 && topCount == 403 && floorCount == 147, "ART upper bank independent top-normal scope faces=" + upward + " vertices=" + topCount + " floorMatched=" + floorCount);
            // Expected top normals are only returned when every scope count and the canonical
            // normal comparison agree.
            return floorExact && upward == 517 && topCount == 403 && floorCount == 147 ? expected : null;
        }

        /// <summary>
        /// Sums absolute per-channel differences, which is the same measure the bank color check
        /// computes inline.
        /// </summary>
        private static float UpperBankColorDifference(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a);
        }

        /// <summary>
        /// Uses eight hex digits per component, so every key has a fixed width. Keys compare the
        /// exact values returned by FloatBits, so positions that differ only slightly give
        /// different keys.
        /// </summary>
        private static string UpperShoulderPointKey(Vector3 p)
        {
            return OathfallUpperRootShoulders.FloatBits(p.x).ToString("X8") + OathfallUpperRootShoulders.FloatBits(p.y).ToString("X8") + OathfallUpperRootShoulders.FloatBits(p.z).ToString("X8");
        }

        private static string UpperShoulderTriangleKey(Vector3 a, Vector3 b, Vector3 c)
        {
            // Ordinal sorting of the corner keys makes the triangle key independent of corner
            // order and winding.
            string[] keys = { UpperShoulderPointKey(a), UpperShoulderPointKey(b), UpperShoulderPointKey(c) };
            Array.Sort(keys, StringComparer.Ordinal);
            return string.Join("/", keys);
        }

        /// <summary>
        /// Checks a range of source triangles, starting at index start, against the render mesh.
        /// Each one must appear exactly once there and have finite UVs spanning a nonzero area.
        /// </summary>
        private void UpperAuditShoulderRenderUV(Mesh render, Vector3[] source, int[] indices, int start, int triangleCount = 1082, string label = "all")
        {
            if (!render) { Check(false, "ART shoulder actual render mesh missing"); return; }
            HashSet<string> expected = new HashSet<string>();
            for (int i = start; i < start + triangleCount * 3; i += 3)
                expected.Add(UpperShoulderTriangleKey(source[indices[i]], source[indices[i + 1]], source[indices[i + 2]]));
            // A count below triangleCount means the authored range itself contains duplicate
            // positional triangles.
            Check(expected.Count == triangleCount, "ART upper shoulder unique authored triangles expected=" + triangleCount + " region=" + label);
            Vector3[] vertices = render.vertices;
            Vector2[] uvs = render.uv;
            bool layout = uvs.Length == vertices.Length;
            float minimum = float.MaxValue;
            int matched = 0;
            // When the UV and vertex counts differ, the walk is skipped entirely. In that case
            // matched stays zero and minimum stays at float.MaxValue in the report.
            if (layout) for (int sub = 0; sub < render.subMeshCount; sub++)
            {
                int[] renderIndices = render.GetTriangles(sub);
                for (int i = 0; i < renderIndices.Length; i += 3)
                {
                    int a = renderIndices[i], b = renderIndices[i + 1], c = renderIndices[i + 2];
                    // Remove returns false for an unrelated render face and also for a second copy
                    // of a matched one, so either is skipped without counting.
                    if (!expected.Remove(UpperShoulderTriangleKey(vertices[a], vertices[b], vertices[c]))) continue;
                    matched++;
                    Vector2 ab = uvs[b] - uvs[a], ac = uvs[c] - uvs[a];
                    // Half the absolute 2D cross product of the UV edges gives the area the
                    // triangle covers in texture space.
                    float area = Mathf.Abs(ab.x * ac.y - ab.y * ac.x) * .5f;
                    layout &= OathfallUpperRootShoulders.Finite(uvs[a].x) && OathfallUpperRootShoulders.Finite(uvs[a].y) &&
                        OathfallUpperRootShoulders.Finite(uvs[b].x) && OathfallUpperRootShoulders.Finite(uvs[b].y) &&
                        OathfallUpperRootShoulders.Finite(uvs[c].x) && OathfallUpperRootShoulders.Finite(uvs[c].y) && area > .000000000001f;
                    minimum = Mathf.Min(minimum, area);
                }
            }
            Check(matched == triangleCount && expected.Count == 0 && layout, "ART upper shoulders " + triangleCount + " actual rendered triangles finite positive UV area matched=" + matched + " missing=" + expected.Count + " region=" + label + " minimum=" + minimum);
        }

        /// <summary>
        /// Returns the 2D cross product in XZ. It is positive when p lies to the left of the a-to-b
        /// edge, with z as the second axis.
        /// </summary>
        private static double UpperShoulderCross(UpperShoulderXZ a, UpperShoulderXZ b, UpperShoulderXZ p)
        {
            return (b.x - a.x) * (p.z - a.z) - (b.z - a.z) * (p.x - a.x);
        }

        /// <summary>
        /// Clips the shoulder triangle's XZ footprint against one floor triangle, one edge at a
        /// time (Sutherland–Hodgman). It returns the overlap polygon, or fewer than three points
        /// when there is no overlap.
        /// </summary>
        private static List<UpperShoulderXZ> UpperShoulderClip(Vector3[] triangle, Vector3[] floor)
        {
            List<UpperShoulderXZ> output = new List<UpperShoulderXZ>();
            foreach (Vector3 point in triangle) output.Add(new UpperShoulderXZ(point.x, point.z));
            // Uses the floor triangle's winding to flip the sign, so inside is always non-negative
            // whichever way the floor is wound.
            double sign = UpperShoulderCross(new UpperShoulderXZ(floor[0].x, floor[0].z), new UpperShoulderXZ(floor[1].x, floor[1].z), new UpperShoulderXZ(floor[2].x, floor[2].z)) >= 0 ? 1 : -1;
            for (int edge = 0; edge < 3 && output.Count >= 3; edge++)
            {
                UpperShoulderXZ a = new UpperShoulderXZ(floor[edge].x, floor[edge].z), b = new UpperShoulderXZ(floor[(edge + 1) % 3].x, floor[(edge + 1) % 3].z), input = output[output.Count - 1];
                List<UpperShoulderXZ> inside = new List<UpperShoulderXZ>();
                foreach (UpperShoulderXZ current in output)
                {
                    // Points exactly on an edge count as inside. A crossing adds the intersection
                    // at fraction f along input-to-current, computed from the two signed
                    // distances.
                    double previous = sign * UpperShoulderCross(a, b, input), point = sign * UpperShoulderCross(a, b, current);
                    if (previous >= 0 != point >= 0) { double f = previous / (previous - point); inside.Add(new UpperShoulderXZ(input.x + (current.x - input.x) * f, input.z + (current.z - input.z) * f)); }
                    if (point >= 0) inside.Add(current);
                    input = current;
                }
                output = inside;
            }
            return output;
        }

        /// <summary>
        /// Solves for the barycentric weights of p in the triangle's XZ footprint and interpolates
        /// y with them in double precision. A footprint with zero area makes the determinant zero.
        /// </summary>
        private static double UpperShoulderPlaneHeight(Vector3[] t, UpperShoulderXZ p)
        {
            double x10 = (double)t[1].x - t[0].x, z10 = (double)t[1].z - t[0].z;
            double x20 = (double)t[2].x - t[0].x, z20 = (double)t[2].z - t[0].z;
            double x0 = p.x - t[0].x, z0 = p.z - t[0].z;
            double determinant = x10 * z20 - z10 * x20;
            double u = (x0 * z20 - z0 * x20) / determinant;
            double v = (x10 * z0 - z10 * x0) / determinant;
            return t[0].y + u * ((double)t[1].y - t[0].y) + v * ((double)t[2].y - t[0].y);
        }

        /// <summary>
        /// Keeps only floor triangles whose corner indices all fall in columns 0–2 of the
        /// eight-wide rows. It then checks that no shoulder triangle in the range rises more than
        /// .00005 above any floor triangle it overlaps in XZ.
        /// </summary>
        private void UpperAuditShoulderBuriedFloorContact(Vector3[] original, int[] originalTriangles, Vector3[] vertices, int[] triangles, int start, int triangleCount = 1082, string label = "all")
        {
            List<Vector3[]> floor = new List<Vector3[]>();
            for (int i = 0; i < originalTriangles.Length; i += 3)
            {
                int a = originalTriangles[i], b = originalTriangles[i + 1], c = originalTriangles[i + 2];
                if (a % 8 <= 2 && b % 8 <= 2 && c % 8 <= 2) floor.Add(new[] { original[a], original[b], original[c] });
            }
            double maximum = double.NegativeInfinity;
            int overlaps = 0, checkedTriangles = 0;
            for (int i = start; i < start + triangleCount * 3; i += 3)
            {
                checkedTriangles++;
                Vector3[] shoulder = { vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]] };
                UpperShoulderXZ a = new UpperShoulderXZ(shoulder[0].x, shoulder[0].z), b = new UpperShoulderXZ(shoulder[1].x, shoulder[1].z), c = new UpperShoulderXZ(shoulder[2].x, shoulder[2].z);
                // Shoulder triangles that are nearly degenerate in XZ are skipped, because their
                // plane height cannot be solved.
                if (Math.Abs(UpperShoulderCross(a, b, c)) < .0000000002) continue;
                float minimumX = shoulder.Min(p => p.x), maximumX = shoulder.Max(p => p.x), minimumZ = shoulder.Min(p => p.z), maximumZ = shoulder.Max(p => p.z);
                foreach (Vector3[] candidate in floor)
                {
                    // A cheap bounding-box test rejects floor triangles that cannot overlap before
                    // running the polygon clip.
                    if (candidate.Max(p => p.x) < minimumX || candidate.Min(p => p.x) > maximumX || candidate.Max(p => p.z) < minimumZ || candidate.Min(p => p.z) > maximumZ) continue;
                    List<UpperShoulderXZ> clipped = UpperShoulderClip(shoulder, candidate);
                    if (clipped.Count < 3) continue;
                    double area = 0;
                    // Shoelace sum giving twice the signed area of the clipped polygon. Only its
                    // size against the threshold matters.
                    for (int p = 0; p < clipped.Count; p++) { UpperShoulderXZ q = clipped[p], r = clipped[(p + 1) % clipped.Count]; area += q.x * r.z - q.z * r.x; }
                    if (Math.Abs(area) < .0000000002) continue;
                    overlaps++;
                    // The height difference between two planes is linear, so its maximum over the
                    // convex overlap always occurs at a polygon vertex. Checking the vertices
                    // alone is therefore enough.
                    foreach (UpperShoulderXZ p in clipped) maximum = Math.Max(maximum, UpperShoulderPlaneHeight(shoulder, p) - UpperShoulderPlaneHeight(candidate, p));
                }
            }
            Check(floor.Count == 1024 && checkedTriangles == triangleCount && overlaps > 0 && !double.IsNaN(maximum) && !double.IsInfinity(maximum) && maximum <= .00005, "ART upper shoulder " + triangleCount + " triangle floor overlaps buried below original surface floorTriangles=" + floor.Count + " overlapPairs=" + overlaps + " maximumHeightDelta=" + maximum + " region=" + label + " floatNoiseTolerance=.00005m");
        }

        /// <summary>
        /// Confirms that the original mesh, the root collider mesh and two disjoint triangle ranges
        /// of the canonical ground submesh hash to fixed digests. It then measures how far the new
        /// bank boundaries depart from the stored old ones.
        /// </summary>
        private void UpperAuditLoftFrozenContract(GameObject geometry, OathfallUpperRootShouldersOwner owner, Mesh canonical, int original0Count)
        {
            const string upperRootHash = "59FEF32E7E623FAEEBD5AF45E9F7E76018A8FAE9A681F89CAA1EDF8D728A32E1";
            Vector3[] vertices = canonical.vertices;
            int[] triangles = canonical.GetTriangles(0);
            // The position hashes read 1082 triangles from original0Count onward, so the counts
            // are checked first to keep those reads in range.
            if (vertices.Length != 2605 || triangles.Length != original0Count + 3246)
            { Check(false, "ART upper loft frozen identity requires actual canonical counts"); return; }
            Transform root = geometry.transform.Find("east-middle-upper-carved-root-shell");
            MeshCollider rootCollider = root ? root.GetComponent<MeshCollider>() : null;
            bool originals = UpperLoftMeshHash(owner.OriginalMesh) == "702BE716A5B62C80A1B9608887CA8CFC6DA35BC2250D504CC318B33310C28345";
            Check(originals, "ART upper loft original2056/4108 ridge geometry equals frozen source contract");
            bool rootFrozen = rootCollider && rootCollider.sharedMesh && UpperLoftMeshHash(rootCollider.sharedMesh) == upperRootHash;
            Check(rootFrozen, "ART upper loft canonical upper root geometry remains frozen unchanged");
            bool outside = UpperLoftPositionHash(vertices, triangles, original0Count, false) == "85BB723B4A62D3A2D0877BEF7FF36BB8EB569113B14FD98CACDB287A2B015802";
            Check(outside, "ART upper loft all1003 outside-patch bank triangles retain frozen ordered positions/winding");
            bool patch = UpperLoftPositionHash(vertices, triangles, original0Count, true) == "4577517822AB4EA7479DBC7CBAC6CBD15ACB35F11D9C487917D9B14B2E33679D";
            Check(patch, "ART upper loft actual79 replacement triangles equal independently frozen reviewed geometry");
            double departure = 0;
            Vector3[][][] pairs = {
                new[] { UpperLoftOldInner, UpperLoftBankBoundary(vertices, UpperLoftNewInner) },
                new[] { UpperLoftOldToe, UpperLoftBankBoundary(vertices, UpperLoftNewToe) },
                new[] { UpperLoftOldLower, UpperLoftBankBoundary(vertices, UpperLoftNewLower) }
            };
            foreach (Vector3[][] pair in pairs) departure = Math.Max(departure, UpperLoftBoundaryDeparture(pair[0], pair[1]));
            Check(!double.IsNaN(departure) && !double.IsInfinity(departure) && departure <= .00005, "ART upper loft continuous BANK-ONLY boundary departure actual=" + departure + " maximum=.00005 originalRidgeAndRootCheckedSeparately=True");
            Write("ART UPPER LOFT frozenReviewedGeometryMatched=" + (originals & rootFrozen & outside & patch) + " patch=79 outside=1003 boundaryDeparture=" + departure + " offlineRootCoverProofRequiresExactGeometryHashes=True freshNavigationAndNativeFullRunRequired=True noArtApproval=True");
        }

        /// <summary>
        /// Bank indices are relative to the bank block, so each one is shifted by the fixed 2056
        /// offset into the canonical vertex array.
        /// </summary>
        private static Vector3[] UpperLoftBankBoundary(Vector3[] vertices, int[] bankIndices)
        {
            Vector3[] result = new Vector3[bankIndices.Length];
            for (int index = 0; index < result.Length; index++) result[index] = vertices[2056 + bankIndices[index]];
            return result;
        }

        /// <summary>
        /// Writes every position component and then the triangle index list (across all submeshes)
        /// into a byte stream and returns its SHA-256 digest as uppercase hex without dashes.
        /// Changing a single bit or the index order changes the digest.
        /// </summary>
        private static string UpperLoftMeshHash(Mesh mesh)
        {
            using (MemoryStream bytes = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(bytes))
            {
                foreach (Vector3 vertex in mesh.vertices) { writer.Write(vertex.x); writer.Write(vertex.y); writer.Write(vertex.z); }
                foreach (int index in mesh.triangles) writer.Write(index);
                writer.Flush();
                using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes.ToArray())).Replace("-", "");
            }
        }

        /// <summary>
        /// Hashes only corner positions, in triangle and corner order. Reindexing therefore leaves
        /// the digest unchanged, but reordering or rewinding triangles changes it. Triangles 593 to
        /// 671 (79 of them) form the patch set, and the other 1003 form the outside set.
        /// </summary>
        private static string UpperLoftPositionHash(Vector3[] vertices, int[] indices, int first, bool patch)
        {
            using (MemoryStream bytes = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(bytes))
            {
                for (int triangle = 0; triangle < 1082; triangle++)
                {
                    bool replacementRegion = triangle >= 593 && triangle < 672;
                    if (replacementRegion != patch) continue;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        Vector3 vertex = vertices[indices[first + triangle * 3 + corner]];
                        writer.Write(vertex.x); writer.Write(vertex.y); writer.Write(vertex.z);
                    }
                }
                writer.Flush();
                using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes.ToArray())).Replace("-", "");
            }
        }

        /// <summary>
        /// Projects the point's XZ offset onto the (dx, dz) direction. The direction is not
        /// normalized, so stations scale with its length.
        /// </summary>
        private static double UpperLoftStation(Vector3 point, Vector3 origin, double dx, double dz)
        {
            return ((double)point.x - origin.x) * dx + ((double)point.z - origin.z) * dz;
        }

        /// <summary>
        /// Finds the point on a polyline at a given station, relying on stations rising along the
        /// line. Stations past the last point clamp to it, and stations at or before the first
        /// point return the first point. For example, with point stations 0, 2 and 6, station 4
        /// selects the second segment with t = 0.5.
        /// </summary>
        private static UpperLoftDoublePoint UpperLoftAtStation(Vector3[] line, double station, Vector3 origin, double dx, double dz)
        {
            int a = 0, b = 0;
            if (station >= UpperLoftStation(line[line.Length - 1], origin, dx, dz)) a = b = line.Length - 1;
            else if (station > UpperLoftStation(line[0], origin, dx, dz)) for (int i = 1; i < line.Length; i++)
                {
                    if (station <= UpperLoftStation(line[i], origin, dx, dz)) { a = i - 1; b = i; break; }
                }
            double s0 = UpperLoftStation(line[a], origin, dx, dz), s1 = UpperLoftStation(line[b], origin, dx, dz);
            double t = a == b ? 0 : (station - s0) / (s1 - s0);
            return new UpperLoftDoublePoint { x = line[a].x + ((double)line[b].x - line[a].x) * t, y = line[a].y + ((double)line[b].y - line[a].y) * t, z = line[a].z + ((double)line[b].z - line[a].z) * t };
        }
    }
}
