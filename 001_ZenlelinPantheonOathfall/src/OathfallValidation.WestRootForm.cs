/*
 * Audits a replaced mesh inside a level geometry object against fixed expected data. It checks
 * which components own the original and replacement meshes, content fingerprints and exact sizes,
 * and which vertices and triangles may change. It also checks that the few changed inner triangles
 * exactly subdivide their originals. AuditWestRootForm runs these checks in order and then calls
 * AuditWestRootFormUV with the mesh filter's mesh. That call checks that a render submesh repeats
 * the physical triangles corner by corner with usable UVs and normals. Each result goes through
 * Check or Write; the class also holds shared audit state and small snapshot helpers for render,
 * quality, light, traversal, emission and network-snapshot checks.
 */
using RoR2;
using RoR2.Networking;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        private void AuditWestRootForm(GameObject geometry)
        {
            // The true argument includes inactive children, so a disabled second owner still
            // breaks the exactly-one rule.
            var owners = geometry.GetComponentsInChildren<OathfallWestRootFormMetadata>(true);
            Check(owners.Length == 1, "ART west root form exactly one owned source replacement actual=" + owners.Length);
            // Every later step reads this single owner, so zero or several owners end the audit
            // after the failed check is recorded.
            if (owners.Length != 1) return;
            var owner = owners[0]; var original = owner.OriginalMesh; var render = owner.ReplacementMesh; var collider = owner.GetComponent<MeshCollider>(); var filter = owner.GetComponent<MeshFilter>();
            // A mismatch here is only reported; the next line stops only when a needed reference
            // is missing, and it also needs the filter, which the UV audit uses.
            Check(owner.name == "west-lower-middle-carved-root-shell" && original && render && original != render && collider && collider.sharedMesh == render, "ART west root form actual matched collider ownership revision=west-lower-asymmetric-recess-narrow-26m-v1");
            if (!original || !render || !filter || !collider) return;
            var old = geometry.GetComponent<FullscaleDraft.OathfallDraftLifetime>();
            // The draft lifetime list must hold the original and not the replacement, so the two
            // meshes have separate owners.
            Check(old && old.meshes.Contains(original) && !old.meshes.Contains(render), "ART west root original remains DraftLifetime-owned replacement has separate owner");
            // The Contains test keeps repeated audits from adding the same mesh twice.
            if (!polishAssets.Contains(render)) polishAssets.Add(render);
            Check(OriginalColliderCount(geometry) == 62, "ART west root replacement retains62 collider objects");
            // These two results are kept because they also decide which crossing note is written
            // near the end.
            bool sourceHash = OathfallWestRootForm.Fingerprint(original) == 14252815033652820306ul;
            bool renderHash = OathfallWestRootForm.Fingerprint(render) == 15061422688944218001ul;
            Check(sourceHash && renderHash, "ART west root actual source/candidate data match reviewed exact float32 fingerprints");
            var floorRenderer = geometry.transform.Find("west-lower-middle-mineral-ridge");
            // Each lookup depends on the previous one, so any missing link passes null into the
            // contract check.
            var floorCollider = floorRenderer ? floorRenderer.GetComponent<MeshCollider>() : null;
            var floorOwner = floorCollider ? floorCollider.GetComponent<OathfallWestRootBanksOwner>() : null;
            Check(WestBanksOriginalFloorContract(owner, floorOwner, floorCollider), "ART west walking ridge canonical source identity retained through bank owner and all original position/normal/index prefixes unchanged");
            // Squared tolerances of 1e-10 mean about 1e-5 units of offset or scale error; with an
            // identity frame, local vertex positions equal world positions.
            Check(collider.transform.position.sqrMagnitude < .0000000001f && Quaternion.Angle(collider.transform.rotation, Quaternion.identity) < .001f && (collider.transform.lossyScale - Vector3.one).sqrMagnitude < .0000000001f, "ART west root authored world frame remains identity");
            var originalVertices = original.vertices; var vertices = render.vertices; var originalTriangles = original.triangles; var sourceTriangles = render.triangles;
            // Triangle counts are index counts divided by three: 15264/3 = 5088 and 16146/3 =
            // 5382.
            Check(originalVertices.Length == 2546 && vertices.Length == 2693 && originalTriangles.Length == 15264 && sourceTriangles.Length == 16146, "ART west root exact mesh budget2546to2693vertices5088to5382triangles");
            // The loops below read vertices 0..2545 from both meshes and step the replacement
            // indices in threes, so they need these sizes.
            if (originalVertices.Length != 2546 || vertices.Length != 2693 || sourceTriangles.Length != 16146) return;
            bool all = true, feet = true, outerFar = true;
            float motion = 0f;
            int changedOuter = 0;
            // Vertices are read in consecutive groups of 38, where index % 38 of 0..18 is the
            // inner half and 19..37 the outer half. Index 40 gives 2, which is inner; 57 gives 19,
            // which is an outer foot. The 147 appended vertices (2693 − 2546) are not compared
            // here.
            for (int index = 0; index < originalVertices.Length; index++)
            {
                bool same = originalVertices[index].Equals(vertices[index]);
                if (index % 38 < 19) all &= same;
                // Positions 0, 18, 19 and 37 are the ends of each half, so the outer ends 19 and
                // 37 are pinned even though the outer half may move.
                if (index % 38 == 0 || index % 38 == 18 || index % 38 == 19 || index % 38 == 37) feet &= same;
                // From 722 up, which is 19 groups of 38, no vertex may move, so edits are limited
                // to the first 19 groups.
                if (index >= 722) outerFar &= same;
                float distance = Vector3.Distance(originalVertices[index], vertices[index]);
                motion = Mathf.Max(motion, distance);
                // This counts every changed vertex, but the other rules force all 323 changes into
                // positions 20..36 below index 722.
                if (!same) changedOuter++;
            }
            Check(all && feet && outerFar && changedOuter == 323 && motion < 10f, "ART west root original inner boundary feet and far body exact changedOuter=" + changedOuter + " maxMotion=" + motion + " matchedCollisionRequired=True");
            var originalKeys = new HashSet<ulong>();
            // Despite its name, this set holds keys of the replacement triangles and is used to
            // confirm that original triangles survive in it.
            for (int i = 0; i < sourceTriangles.Length; i += 3) originalKeys.Add(OathfallWestRootForm.OrderedTriangleKey(sourceTriangles[i], sourceTriangles[i + 1], sourceTriangles[i + 2]));
            int preservedBottom = 0, preservedOpposite = 0; bool preservedRemainder = true;
            var preservedTriangles = new List<int[]>(); var preservedRenderKeys = new HashSet<ulong>();
            for (int cursor = 0; cursor < originalTriangles.Length; cursor += 3)
            {
                int ca = originalTriangles[cursor], cb = originalTriangles[cursor + 1], cc = originalTriangles[cursor + 2];
                int[] preserved = new[] { ca, cb, cc }; ulong key = OathfallWestRootForm.OrderedTriangleKey(ca, cb, cc);
                // A bottom strip has all corners at positions 0/19 or all at 18/37; for example
                // (0, 19, 38) qualifies because 38 % 38 = 0.
                if (preserved.All(k => k % 38 == 0 || k % 38 == 19) || preserved.All(k => k % 38 == 18 || k % 38 == 37)) { preservedBottom++; preservedRemainder &= originalKeys.Contains(key); }
                // 2508 = 2546 − 38, the first index of the last group.
                if (ca >= 2508 && cb >= 2508 && cc >= 2508) { preservedOpposite++; preservedRemainder &= originalKeys.Contains(key); }
                // A triangle's position in preservedTriangles becomes its parent id in the
                // coverage pass below.
                if (ca % 38 < 19 && cb % 38 < 19 && cc % 38 < 19) { preservedTriangles.Add(preserved); preservedRenderKeys.Add(key); }
            }
            Check(preservedRemainder && preservedBottom == 264 && preservedOpposite == 36, "ART west root all264 original bottom strips and36 opposite-exit triangles retained verbatim");
            int unchangedRendered = 0;
            var divided = new List<int[]>();
            for (int cursor = 0; cursor < sourceTriangles.Length; cursor += 3)
            {
                int[] candidate = { sourceTriangles[cursor], sourceTriangles[cursor + 1], sourceTriangles[cursor + 2] };
                // Only replacement triangles whose corners all pass WestFormInnerIndex are sorted,
                // either as exact survivors or as subdivision pieces.
                if (candidate.All(WestFormInnerIndex))
                {
                    if (preservedRenderKeys.Contains(OathfallWestRootForm.OrderedTriangleKey(candidate[0], candidate[1], candidate[2]))) unchangedRendered++;
                    else divided.Add(candidate);
                }
            }
            bool covered = true; var coverage = new Dictionary<int, int>(); var rendered = new Dictionary<int, float>();
            foreach (var part in divided)
            {
                int parent = -1;
                for (int triangle = 0; triangle < preservedTriangles.Count; triangle++)
                {
                    var source = preservedTriangles[triangle];
                    // Piece corners use replacement positions and the candidate parent uses
                    // original positions, so each piece must lie inside a pre-edit inner triangle;
                    // the first match wins.
                    if (!part.All(index => WestFormPointInTriangle(vertices[index], originalVertices[source[0]], originalVertices[source[1]], originalVertices[source[2]]))) continue;
                    parent = triangle; break;
                }
                // A piece with no parent clears coverage, but the other pieces are still tallied.
                if (parent < 0) { covered = false; continue; }
                coverage.TryGetValue(parent, out var count); coverage[parent] = count + 1;
                // Triangle area is half the cross-product magnitude, summed per parent.
                rendered.TryGetValue(parent, out var area); rendered[parent] = area + Vector3.Cross(vertices[part[1]] - vertices[part[0]], vertices[part[2]] - vertices[part[0]]).magnitude * .5f;
            }
            foreach (var item in coverage)
            {
                var source = preservedTriangles[item.Key]; float sourceArea = Vector3.Cross(originalVertices[source[1]] - originalVertices[source[0]], originalVertices[source[2]] - originalVertices[source[0]]).magnitude * .5f;
                // Each parent needs exactly three pieces whose summed area matches its own within
                // .001.
                covered &= item.Value == 3 && Mathf.Abs(rendered[item.Key] - sourceArea) < .001f;
            }
            // The numbers must agree: 2376 inner originals − 2 split parents = 2374 survivors, and
            // 2 parents × 3 pieces = 6 splits.
            Check(preservedTriangles.Count == 2376 && unchangedRendered == 2374 && divided.Count == 6 && coverage.Count == 2 && covered, "ART west root physical inner corridor unchanged2374exact triangles plus6 coplanar splits covering2 original triangles");
            // ValidateTopology reports failure by throwing, and the exception message becomes the
            // check text.
            try { OathfallWestRootForm.ValidateTopology(vertices, sourceTriangles); Check(true, "ART west root actual source closed manifold winding finite nondegenerate referenced vertices"); }
            catch (Exception stage) { Check(false, "ART west root actual source topology " + stage.Message); }
            // This is a bounded reviewed-data result, not a native replacement for PhysX traversal. The content
            // fingerprints make it inapplicable if the actual mesh differs in either topology or vertex content.
            if (sourceHash && renderHash) Write("ART west root exact reviewed data: offline properExteriorInnerCrossings=0 broadphasePairs=1575 nativePhysicalRegressionStillRequired=True");
            else Write("ART west root offline crossing proof does not apply because actual mesh content differs");
            // The filter's shared mesh is passed as the render mesh, with the replacement
            // positions and triangles as the physical reference.
            AuditWestRootFormUV(owner, filter.sharedMesh, vertices, sourceTriangles);
        }

        /// <summary>
        /// Indices 2626..2629 are four of the appended vertices, accepted as inner alongside the
        /// inner half of the original range.
        /// </summary>
        private static bool WestFormInnerIndex(int index)
        {
            return (index < 2546 && index % 38 < 19) || (index >= 2626 && index <= 2629);
        }

        /// <summary>
        /// A point counts when it lies within 5e-5 of the triangle's plane and its barycentric
        /// weights a and b, solved in double from the Gram matrix, pass with a 2e-5 margin. For
        /// example, a point equal to bb gives pu = uu and pv = uv, so a = (vv·uu − uv²)/det = 1, b
        /// = 0 and a + b = 1, which passes.
        /// </summary>
        private static bool WestFormPointInTriangle(Vector3 point, Vector3 aa, Vector3 bb, Vector3 cc)
        {
            // Caller checks containment of each independent patch corner. Source patches may be face-adjacent,
            // so edge/vertex contact is legal coverage. Ignore contained triangle edges: adjacent patches touch
            // there but their interiors do not overlap; the total-area equation rejects any overlap.
            var u = bb - aa; var v = cc - aa; var normal = Vector3.Cross(u, v);
            // A near-zero normal means a degenerate triangle, which contains no point.
            if (normal.sqrMagnitude < 1e-10f) return false;
            if (Mathf.Abs(Vector3.Dot(point - aa, normal.normalized)) > 5e-5f) return false;
            double uu = Vector3.Dot(u, u), uv = Vector3.Dot(u, v), vv = Vector3.Dot(v, v);
            double pu = Vector3.Dot(point - aa, u), pv = Vector3.Dot(point - aa, v), determinant = uu * vv - uv * uv;
            // The determinant equals |u×v|², so this is a second guard against degenerate input.
            if (Math.Abs(determinant) < 1e-10) return false;
            double a = (vv * pu - uv * pv) / determinant, b = (uu * pv - uv * pu) / determinant;
            return a >= -.00002d && b >= -.00002d && a + b <= 1.00002d;
        }

        /// <summary>
        /// Compares submesh 4 of the given mesh with the physical triangle list, and measures UV
        /// stretch on the triangles that owner.TryCap selects.
        /// </summary>
        private void AuditWestRootFormUV(OathfallWestRootFormMetadata owner, Mesh render, Vector3[] points, int[] sourceTriangles)
        {
            if (!render) { Check(false, "ART west root actual render mesh missing"); return; }
            // Triangle i of submesh 4 is treated as the render copy of physical triangle i, corner
            // for corner.
            var renderTriangles = render.GetTriangles(4); var renderVertices = render.vertices; var uv = render.uv; var normals = render.normals;
            // UVs and normals must have one entry per vertex, and the submesh must have as many
            // indices as the physical list.
            bool correspondence = renderTriangles.Length == sourceTriangles.Length && uv.Length == renderVertices.Length && normals.Length == renderVertices.Length;
            Check(correspondence, "ART west root actual rendered corner correspondence available");
            if (!correspondence) return;
            int start = 0, end = 0; float startDensity = float.PositiveInfinity, endDensity = float.PositiveInfinity, minimumArea = float.PositiveInfinity;
            bool exactCorners = true, finite = true;
            for (int cursor = 0; cursor < sourceTriangles.Length; cursor += 3)
            {
                // The return value decides whether the triangle enters the stretch statistics, and
                // exit decides whether it counts as an end or a start.
                bool exit; bool closure = owner.TryCap(sourceTriangles[cursor], sourceTriangles[cursor + 1], sourceTriangles[cursor + 2], out exit);
                for (int corner = 0; corner < 3; corner++)
                {
                    int renderIndex = renderTriangles[cursor + corner]; var value = uv[renderIndex];
                    // Positions are compared with no tolerance.
                    exactCorners &= renderVertices[renderIndex].Equals(points[sourceTriangles[cursor + corner]]);
                    // A squared length above .5 means a normal longer than about 0.707.
                    finite &= !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && OathfallWestRootForm.Finite(normals[renderIndex]) && normals[renderIndex].sqrMagnitude > .5f;
                }
                if (!closure) continue;
                if (exit) end++; else start++;
                var a = uv[renderTriangles[cursor + 1]] - uv[renderTriangles[cursor]]; var b = uv[renderTriangles[cursor + 2]] - uv[renderTriangles[cursor]];
                // UV area comes from the 2D cross product; the geometric area comes from the
                // physical positions.
                float uvArea = Mathf.Abs(a.x * b.y - a.y * b.x) * .5f; float geometry = Vector3.Cross(points[sourceTriangles[cursor + 1]] - points[sourceTriangles[cursor]], points[sourceTriangles[cursor + 2]] - points[sourceTriangles[cursor]]).magnitude * .5f;
                finite &= uvArea > 1e-7f && geometry > 1e-6f; minimumArea = Mathf.Min(minimumArea, uvArea);
                // Density is UV area per unit of surface, and the 1e-12 floor avoids division by
                // zero. For example, a UV area of .001 over a surface of 2 gives .0005, which
                // passes the .00025 limit.
                float density = uvArea / Mathf.Max(geometry, 1e-12f);
                if (exit) endDensity = Mathf.Min(endDensity, density); else startDensity = Mathf.Min(startDensity, density);
            }
            // Densities are per-side minima, so one stretched triangle fails its side. A side with
            // no triangles keeps +infinity and passes the density test, but then fails its count.
            Check(exactCorners && finite && start == 170 && end == 36 && owner.ClosureTriangleCount == 0 && startDensity > 0.00025f && endDensity > 0.00025f, "ART west root actual render exact positions finite normals UV and170front36exit0closure start=" + start + " end=" + end + " minArea=" + minimumArea + " startDensity=" + startDensity + " endDensity=" + endDensity);
        }

		/// <summary>
		/// Maps colliders to their PurchaseInteraction.
		/// </summary>
		private readonly Dictionary<Collider, PurchaseInteraction> traversalProps = new Dictionary<Collider, PurchaseInteraction>();
		/// <summary>
		/// Starts at -1 before any value is set.
		/// </summary>
		private int livingCascadeRepeatView = -1;
		private readonly List<UnityEngine.Object> nativeGroveBorrowed = new List<UnityEngine.Object>();
		private readonly List<PadReceivedSnapshotWitness> padSnapshotWitnesses = new List<PadReceivedSnapshotWitness>();
		/// <summary>
		/// AuditWestRootForm adds the replacement mesh here.
		/// </summary>
		private readonly List<UnityEngine.Object> polishAssets = new List<UnityEngine.Object>();
		/// <summary>
		/// Created with room for two entries; a List grows beyond that if needed.
		/// </summary>
		private readonly List<RegionalVoiceObservation> regionalObserved = new List<RegionalVoiceObservation>(2);
		private readonly uint[] regionalNativeIds = new uint[8];
		/// <summary>
		/// Static, so all instances share one list, which outlives any single component.
		/// </summary>
		private static readonly List<LivingCollisionSnapshot> livingCollisionBefore = new List<LivingCollisionSnapshot>();
		/// <summary>
		/// Ten body names; SerialWalkHeroes repeats the same ten in the same order.
		/// </summary>
		private static readonly string[] PadHeroes={"ZenlelinPantheonZarielBody","ZenlelinPantheonRavenQueenBody","ZenlelinPantheonTiamatBody","ZenlelinPantheonVoidBody","ZenlelinPantheonAsteriaBody","ZenlelinPantheonZuesBody","ZenlelinHabeasBody","ZenlelinMeltatixBody","ZenlelinAsteriusBody","ZenlelinSjornBody"};
		/// <summary>
		/// Selects instance fields of any visibility for reflection.
		/// </summary>
		private static readonly BindingFlags RegionalFields=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public;
		private static readonly string[] SerialWalkHeroes={"ZenlelinPantheonZarielBody","ZenlelinPantheonRavenQueenBody","ZenlelinPantheonTiamatBody","ZenlelinPantheonVoidBody","ZenlelinPantheonAsteriaBody","ZenlelinPantheonZuesBody","ZenlelinHabeasBody","ZenlelinMeltatixBody","ZenlelinAsteriusBody","ZenlelinSjornBody"};
		/// <summary>
		/// Seven old positions; the fourth and fifth differ only in their last digits.
		/// </summary>
		private static readonly Vector3[] UpperLoftOldInner=new Vector3[]{new Vector3(200.80956f,86.756744f,194.05223f),new Vector3(200.67151f,86.47214f,192.80988f),new Vector3(200.66264f,86.453865f,192.7301f),new Vector3(200.45065f,86.01681f,190.8222f),new Vector3(200.45065f,86.0168f,190.82219f),new Vector3(200.43498f,85.984474f,190.68109f),new Vector3(200.23866f,85.579735f,188.91426f)};
		/// <summary>
		/// The new-index lists hold 5, 6 and 5 entries, so they do not pair one to one with the
		/// seven old positions.
		/// </summary>
		private static readonly int[] UpperLoftNewInner={301,310,408,305,414};
		private static readonly Vector3[] UpperLoftOldToe=new Vector3[]{new Vector3(194.73103f,84.56508f,194.72765f),new Vector3(188.51547f,82.08681f,194.16061f),new Vector3(188.5135f,82.07043f,194.08008f),new Vector3(188.46649f,81.67871f,192.15385f),new Vector3(188.46649f,81.67871f,192.15382f),new Vector3(188.46301f,81.64974f,192.01138f),new Vector3(188.41531f,81.28699f,190.22803f)};
		private static readonly int[] UpperLoftNewToe={302,312,304,309,307,418};
		/// <summary>
		/// Same x and z as UpperLoftOldInner, with y lower by about 1.498 at each point.
		/// </summary>
		private static readonly Vector3[] UpperLoftOldLower=new Vector3[]{new Vector3(200.80956f,85.25874f,194.05223f),new Vector3(200.67151f,84.97414f,192.80988f),new Vector3(200.66264f,84.955864f,192.7301f),new Vector3(200.45065f,84.51881f,190.8222f),new Vector3(200.45065f,84.5188f,190.82219f),new Vector3(200.43498f,84.48648f,190.68109f),new Vector3(200.23866f,84.08173f,188.91426f)};
		private static readonly int[] UpperLoftNewLower={303,313,423,308,430};
		/// <summary>
		/// Snapshot of ambient, reflection and fog render settings plus the default reflection
		/// probe texture.
		/// </summary>
		private sealed class AmbientSHGuard
		{
			internal AmbientMode mode;
			internal Color sky,equator,ground;
			internal float intensity,reflection;
			internal DefaultReflectionMode reflectionMode;
			internal Texture custom,defaultCube;
			internal bool fog;
			internal FogMode fogMode;
			internal Color fogColor;
			internal float fogStart,fogEnd,fogDensity;
			internal static AmbientSHGuard Read()
			{
				return new AmbientSHGuard {mode=RenderSettings.ambientMode,sky=RenderSettings.ambientSkyColor,equator=RenderSettings.ambientEquatorColor,ground=RenderSettings.ambientGroundColor,intensity=RenderSettings.ambientIntensity,reflection=RenderSettings.reflectionIntensity,reflectionMode=RenderSettings.defaultReflectionMode,custom=RenderSettings.customReflection,defaultCube=ReflectionProbe.defaultTexture,fog=RenderSettings.fog,fogMode=RenderSettings.fogMode,fogColor=RenderSettings.fogColor,fogStart=RenderSettings.fogStartDistance,fogEnd=RenderSettings.fogEndDistance,fogDensity=RenderSettings.fogDensity};
			}
			internal bool Matches()
			{
				// Floats and colors must match exactly and textures must be the same objects, so
				// any change counts as a mismatch.
				return mode==RenderSettings.ambientMode&&sky.Equals(RenderSettings.ambientSkyColor)&&equator.Equals(RenderSettings.ambientEquatorColor)&&ground.Equals(RenderSettings.ambientGroundColor)&&intensity.Equals(RenderSettings.ambientIntensity)&&reflection.Equals(RenderSettings.reflectionIntensity)&&reflectionMode==RenderSettings.defaultReflectionMode&&custom==RenderSettings.customReflection&&defaultCube==ReflectionProbe.defaultTexture&&fog==RenderSettings.fog&&fogMode==RenderSettings.fogMode&&fogColor.Equals(RenderSettings.fogColor)&&fogStart.Equals(RenderSettings.fogStartDistance)&&fogEnd.Equals(RenderSettings.fogEndDistance)&&fogDensity.Equals(RenderSettings.fogDensity);
			}
		}
		/// <summary>
		/// Captures a light's rotation, color, intensities, mask, shadows and type when
		/// constructed.
		/// </summary>
		private sealed class AmbientSHLight
		{
			internal Light light;
			internal Quaternion rotation;
			internal Color color;
			internal float intensity,bounce;
			internal int mask;
			internal LightShadows shadows;
			internal LightType type;
			internal AmbientSHLight(Light value)
			{
				light=value;rotation=value.transform.rotation;color=value.color;intensity=value.intensity;bounce=value.bounceIntensity;mask=value.cullingMask;shadows=value.shadows;type=value.type;
			}
			internal bool Exact()
			{
				// A destroyed or disabled light fails, as does any exact field difference.
				return light&&light.isActiveAndEnabled&&rotation.Equals(light.transform.rotation)&&color.Equals(light.color)&&intensity.Equals(light.intensity)&&bounce.Equals(light.bounceIntensity)&&mask==light.cullingMask&&shadows==light.shadows&&type==light.type;
			}
			internal string Drift()
			{
				// Intensities use round-trip "R" formatting in invariant culture. directionDelta
				// is the distance between the old and new forward vectors: 0 when unchanged, up to
				// 2 when opposite, and infinity when the light is gone. A missing light also
				// reports id 0.
				return" id="+(light?light.GetInstanceID():0)+" exact="+Exact()+" intensityBaseline="+intensity.ToString("R",CultureInfo.InvariantCulture)+" intensityActual="+(light?light.intensity.ToString("R",CultureInfo.InvariantCulture):"missing")+" directionDelta="+(light?Vector3.Distance(rotation*Vector3.forward,light.transform.forward):float.PositiveInfinity);
			}
		}
		private sealed class DetourNode
		{
			/// <summary>
			/// cost starts at +infinity and parent at -1, so any finite cost compares lower and an
			/// unset parent is visible.
			/// </summary>
			internal Vector3 foot;internal bool sampled,clear,closed;internal float cost=float.PositiveInfinity;internal int parent=-1;
		}
		private sealed class TraversalFixture
		{
			internal CharacterMaster master;internal CharacterBody body;
			internal int point;internal float begins;internal Vector3 previous;internal Vector3[] route;internal float distance;
			internal float lastProgress;internal float nextStallReport;internal bool failed,complete;internal string label;
			/// <summary>
			/// localDetourGoal starts at -1 while the other fields take their defaults.
			/// </summary>
			internal Vector3[] localDetour;internal int localDetourGoal=-1,localDetourPoint;internal int localDetourAttempts;internal Vector3 localDetourStart;
		}
		private sealed class GraphicsProbeSettings
		{
			internal int preset,textures,pixelLights;
			internal ShadowQuality shadows;
			internal ShadowResolution shadowResolution;
			internal float shadowDistance,lod;
			internal string[] names;
			internal static GraphicsProbeSettings Read()
			{
				// Also records the preset index, preset names and shadow resolution, which Restore
				// never writes.
				return new GraphicsProbeSettings{preset=QualitySettings.GetQualityLevel(),names=QualitySettings.names,textures=QualitySettings.masterTextureLimit,pixelLights=QualitySettings.pixelLightCount,shadows=QualitySettings.shadows,shadowDistance=QualitySettings.shadowDistance,lod=QualitySettings.lodBias,shadowResolution=QualitySettings.shadowResolution};
			}
			internal void Restore()
			{
				// Writes back only the five stress-tuned fields.
				QualitySettings.shadows=shadows;QualitySettings.shadowDistance=shadowDistance;QualitySettings.lodBias=lod;QualitySettings.masterTextureLimit=textures;QualitySettings.pixelLightCount=pixelLights;
			}
			/// <summary>
			/// Writes the row's five fields: the stress values Matches expects, or this snapshot.
			/// </summary>
			internal void Apply(bool stress)
			{
				if(!stress){Restore();return;}
				QualitySettings.shadows=ShadowQuality.Disable;QualitySettings.shadowDistance=20f;QualitySettings.lodBias=.6f;QualitySettings.masterTextureLimit=1;QualitySettings.pixelLightCount=1;
			}
			internal bool Matches(bool stress)
			{
				// Preset, names and shadow resolution must match the snapshot in both modes; the
				// cast to int compares with 0, which is ShadowQuality.Disable.
				return QualitySettings.GetQualityLevel()==preset&&QualitySettings.names.SequenceEqual(names)&&(int)QualitySettings.shadows==(stress?0:(int)shadows)&&QualitySettings.shadowDistance.Equals(stress?20f:shadowDistance)&&QualitySettings.lodBias.Equals(stress?.6f:lod)&&QualitySettings.masterTextureLimit==(stress?1:textures)&&QualitySettings.pixelLightCount==(stress?1:pixelLights)&&QualitySettings.shadowResolution==shadowResolution;
			}
		}
		private sealed class LivingCollisionSnapshot
		{
			/// <summary>
			/// Holds one collider's mesh, transform matrix and copied vertex, normal, UV and index
			/// arrays for later comparison.
			/// </summary>
			internal MeshCollider collider;
			internal Mesh mesh;
			internal Matrix4x4 matrix;
			internal Vector3[] vertices;
			internal Vector3[] normals;
			internal Vector2[] uv;
			internal int[] indices;
		}
		private sealed class LivingEmissionWindow
		{
			/// <summary>
			/// Fixed at eight entries, so Add accepts at most eight values per call.
			/// </summary>
			internal readonly float[] last=new float[8];
			internal float lastTime=-1f;
			internal int count,derivatives;
			internal double sum,squaredDerivative;
			/// <summary>
			/// NaN marks an empty window rather than a zero mean.
			/// </summary>
			internal double Mean{get{return count==0?double.NaN:sum/count;}}
			internal double Rms{get{return derivatives==0?double.NaN:Math.Sqrt(squaredDerivative/derivatives);}}
			/// <summary>
			/// Every value adds to the mean, but derivatives need a previous sample and a gap
			/// between .04 and .5 seconds. Example: [2] at t = 1.0, then [3] at t = 1.1, gives dt =
			/// .1, derivative 10, Rms 10 and Mean 2.5.
			/// </summary>
			internal void Add(float time,float[] values)
			{
				// On the first call lastTime is -1, so the derivative branch is skipped.
				float dt=time-lastTime;
				for(int index=0;index<values.Length;index++)
				{
					sum+=values[index];count++;
					if(lastTime>=0f&&dt>.04f&&dt<.5f){ double derivative=(values[index]-last[index])/dt;squaredDerivative+=derivative*derivative;derivatives++;}
					// The latest value is stored even when its derivative is skipped, so the next
					// derivative starts from it.
					last[index]=values[index];
				}
				lastTime=time;
			}
		}
		private sealed partial class PadReceivedSnapshotWitness:IDisposable
		{
			private readonly CharacterBody body;private readonly CharacterNetworkTransform target;private readonly OathfallPadInfo pad;
			/// <summary>
			/// supportedCourt is a position test and trace is a StreamWriter, which this
			/// IDisposable class holds.
			/// </summary>
			private readonly Vector3 transformFootOffset;private readonly Func<Vector3,bool> supportedCourt;private readonly StreamWriter trace;
			private Hook hook;private bool airborne,firstGrounded,disposed;
			private int packets,accepted;
			private string error;
			internal int SetupGroundedAccepted{get;private set;}
			/// <summary>
			/// Reads the transform's retained snapshot queue and a second value through the
			/// reflected fields QueueField and RejectField.
			/// </summary>
			internal static string QueueReadback(CharacterNetworkTransform cnt)
			{
				// A missing transform or field throws instead of returning partial text.
				if(!cnt||QueueField==null||RejectField==null)throw new MissingFieldException("native retained snapshot/deadline read contract");
				var queue=(List<CharacterNetworkTransform.Snapshot>)QueueField.GetValue(cnt);
				if(queue==null)throw new InvalidOperationException("native retained snapshot queue missing");
				// Returns four tab-separated fields: queue count, first and last serverTime (NaN
				// when empty), and the reflected value, each formatted by F.
				return queue.Count+"\t"+F(queue.Count>0?queue[0].serverTime:float.NaN)+"\t"+F(queue.Count>0?queue[queue.Count-1].serverTime:float.NaN)+"\t"+F((float)RejectField.GetValue(cnt));
			}
			internal Vector3 Contact{get;private set;}
			internal bool GroundedApproachObserved{get;private set;}
			internal Vector3 GroundedApproachFoot{get;private set;}
			internal bool Pass{get;private set;}
			/// <summary>
			/// Healthy stays true until error is set.
			/// </summary>
			internal bool Healthy{get{return error==null;}}
			/// <summary>
			/// The within-4m flag in the summary is true only when the result both passed and
			/// stayed healthy.
			/// </summary>
			internal string Summary{get{return"receivedPackets="+packets+" nativeAcceptedPackets="+accepted+" sourceAirborneSeen="+airborne+" sourceFirstGroundedSeen="+firstGrounded+" sourceFirstGroundedWithin4mAndHeight065="+(Pass&&Healthy)+" sourceFirstGroundedFoot="+Contact.ToString("F5")+" sourceFirstGroundedServerTime="+F(ContactServerTime)+" flatError="+Error+" transformMinusFoot="+transformFootOffset.ToString("F5")+" receiveOnly=True physicalContactClaim=False interpolatedVisibilityClaim=False error="+(error??"none");}}
		}
    }
}
