/*
 * Audits the ten arch footings and the trimmed ground seams on the level geometry, builds camera
 * eye and aim pairs that look into the arch and tunnel joins, and arms an approach probe toward
 * one natural chest. The audit reads results exposed by the OathfallArchFootings and
 * OathfallGroundSeams components on the geometry root and inspects the collider and render meshes
 * directly. The view builder raycasts against world-layer colliders, so the geometry and its
 * colliders must already be live in the scene. All outcomes are reported through Check and Write.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Path = Zenlelin.Pantheon.Oathfall.FullscaleDraft.DraftRoute;

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>Engine validation for Oathfall Lab.</summary>
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// True when the collider's name starts with either of the two prefixes, or when it carries
        /// OathfallPlayerPath or sits under OathfallLivingLandmarks or OathfallNativeLandmarkArt;
        /// Unity's bool conversion treats a missing component as false.
        /// </summary>
        private static bool LivingCollider(MeshCollider c) =>
            c.name.StartsWith("living-", StringComparison.Ordinal) ||
            c.name.StartsWith("OathfallNewt", StringComparison.Ordinal) ||
            c.GetComponent<OathfallPlayerPath>() || c.GetComponentInParent<OathfallLivingLandmarks>() || c.GetComponentInParent<OathfallNativeLandmarkArt>();

        /// <summary>
        /// Counts mesh colliders, including those on inactive children, that are neither
        /// arch-footing posts nor living colliders.
        /// </summary>
        private static int OriginalColliderCount(GameObject geometry) =>
            geometry.GetComponentsInChildren<MeshCollider>(true)
                .Count(c => !c.name.Contains("-arch-footing-") && !LivingCollider(c));

        private void AuditTerrainJoins(GameObject geometry)
        {
            OathfallArchFootings footings = geometry.GetComponent<OathfallArchFootings>();
            OathfallGroundSeams seams = geometry.GetComponent<OathfallGroundSeams>();
            // Footing posts are found only by the "-arch-footing-" name fragment, and inactive
            // children are included.
            MeshCollider[] posts = geometry.GetComponentsInChildren<MeshCollider>(true)
                .Where(c => c.name.Contains("-arch-footing-")).ToArray();
            // Names go into a set so that two posts sharing a name count once, which then fails
            // the later count of ten.
            HashSet<string> roots = new HashSet<string>();
            bool closedMeshes = true;
            foreach (MeshCollider c in posts)
            {
                roots.Add(c.name);
                int[] triangles = c.sharedMesh.triangles;
                Dictionary<long, int> undirected = new Dictionary<long, int>();
                Dictionary<long, int> directed = new Dictionary<long, int>();
                // Each triangle edge is keyed with the lower vertex index in the high 32 bits and
                // the higher one in the low bits, so 3→7 and 7→3 share the key (3<<32)|7.
                for (int i = 0; i < triangles.Length; i += 3)
                    for (int e = 0; e < 3; e++)
                    {
                        int a = triangles[i + e], b = triangles[i + (e + 1) % 3];
                        long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                        // In a closed, consistently wound mesh, each edge belongs to exactly two
                        // triangles that traverse it in opposite directions. That gives an
                        // undirected count of 2 and a directed sum of +1 and -1, which is 0.
                        undirected.TryGetValue(key, out int count); undirected[key] = count + 1;
                        directed.TryGetValue(key, out count); directed[key] = count + (a < b ? 1 : -1);
                    }
                // The &= carries across all posts, so a single open, flipped, trigger or disabled
                // post fails the check; with no posts it stays true, but the count checks catch
                // that case.
                closedMeshes &= undirected.Values.All(n => n == 2) &&
                    directed.Values.All(n => n == 0) &&
                    !c.isTrigger && c.enabled;
            }
            Check(footings && footings.supports == 10 && posts.Length == 10 &&
                roots.Count == 10 && closedMeshes,
                "JOINS ten additional arch foundations are closed consistently wound solid colliders");
            Check(seams && seams.collisionUntouched && seams.areaConserved &&
                seams.removedInsideIsland && seams.removedArea > 0,
                "JOINS ground trimming conserves triangle area and only removes pieces buried inside island surfaces; collision unchanged");
            Check(seams && seams.lowerLayersPreserved,
                "JOINS every removed corner lies within 5cm below to 2.5cm above an actual island top; lower levels and deep walls preserved");
            // The log is written only when the component exists, because reading its fields
            // through a missing reference would throw.
            if (seams)
                Write("JOINS trimmedRidges=" + seams.modifiedRidges + " removedArea=" + seams.removedArea +
                    " areaConserved=" + seams.areaConserved + " removedInsideIsland=" + seams.removedInsideIsland);

            bool visualFinalMeshes = true; int sampledMeshes = 0;
            foreach (FullscaleDraft.DraftRoute r in Zenlelin.Pantheon.Oathfall.FullscaleDraft.OathfallDraftTerrain.GroundRoutes)
            {
                MeshFilter filter = geometry.transform.Find(r.id + "-mineral-ridge").GetComponent<MeshFilter>();
                Mesh mesh = filter.sharedMesh;
                // A ridge whose mesh is still its pre-trim mesh was not trimmed and is skipped, so
                // sampledMeshes counts only trimmed ridges.
                if (mesh == OathfallGroundSeams.BeforeTrim(filter)) continue;
                sampledMeshes++;
                // Vertex colours act as ground weights: r, g and b must be non-negative and sum to
                // 1 within 0.002. (0.5, 0.3, 0.2) passes, while (0.5, 0.5, 0.1) sums to 1.1 and
                // fails.
                visualFinalMeshes &= mesh.vertices.All(p => VisualFinite(p.x) && VisualFinite(p.y) && VisualFinite(p.z)) &&
                    mesh.uv.Length == mesh.vertexCount && mesh.normals.Length == mesh.vertexCount && mesh.colors.Length == mesh.vertexCount &&
                    mesh.uv.All(v => VisualFinite(v.x) && VisualFinite(v.y)) &&
                    mesh.colors.All(c => Mathf.Abs(c.r + c.g + c.b - 1f) < .002f && c.r >= 0f && c.g >= 0f && c.b >= 0f);
            }
            // Exactly eight trimmed ridges are required, so one trim too many or too few fails.
            Check(sampledMeshes == 8 && visualFinalMeshes,
                "JOINS all eight final trimmed ridge render meshes retain finite UVs/normals/normalized ground weights");
        }

        /// <summary>
        /// Collects two arch views, then two views for each tunnel path, one per mouth. If any
        /// ground ray misses, both outputs are set to null and the method returns false.
        /// </summary>
        private bool ResolveJoinViews(out Vector3[] eyes, out Vector3[] aims)
        {
            List<Vector3> p = new List<Vector3>(), t = new List<Vector3>();
            GameObject geometry = OathfallPlugin.Geometry;
            OathfallArchFootings footings = geometry.GetComponent<OathfallArchFootings>();
            OathfallGroundSeams seams = geometry.GetComponent<OathfallGroundSeams>();
            // These checks only report; the views are still built when they fail.
            Check(footings && footings.supports == 10 && footings.sections > 500,
                "JOINS ten closed arch supports attached to actual ridge sections");
            Check(seams && seams.modifiedRidges > 0 && seams.trimmedTriangles > 0 && seams.collisionUntouched,
                "JOINS overlapping render ground trimmed without changing collision");

            // Anchors and arch targets pair by index: the eye stands on the ground at each anchor
            // and aims at the matching arch point.
            Vector3[] anchors = { new Vector3(-28f, 0f, -208f), new Vector3(-85f, 0f, -183f) };
            Vector3[] arches = { new Vector3(-85f, 13f, -183f), new Vector3(-120f, 16f, -170f) };
            for (int i = 0; i < 2; i++)
            {
                LayerIndex layer = LayerIndex.world;
                // The ray starts 45 units above the anchor and travels 70 down, spanning y from
                // +45 to -25. It keeps upward-facing hits on the geometry, nearest first, so the
                // highest such surface wins.
                RaycastHit[] hits = Physics.RaycastAll(anchors[i] + Vector3.up * 45f, Vector3.down,
                    70f, layer.mask, QueryTriggerInteraction.Ignore)
                    .Where(h => h.normal.y > .65f && h.collider.transform.IsChildOf(geometry.transform))
                    .OrderBy(h => h.distance).ToArray();
                if (hits.Length == 0) { eyes = null; aims = null; return false; }
                // The eye is placed 1.8 units above the ground hit.
                p.Add(hits[0].point + Vector3.up * 1.8f); t.Add(arches[i]);
            }
            foreach (Path r in FullscaleDraft.OathfallDraftTerrain.TunnelPaths)
            {
                string root = r.id.Replace("-covered", "");
                Transform shell = geometry.transform.Find(root + "-carved-root-shell");
                MeshCollider ridge = geometry.transform.Find(root + "-mineral-ridge").GetComponent<MeshCollider>();
                Vector3[] rings = shell.GetComponent<MeshCollider>().sharedMesh.vertices;
                // The shell mesh is read as rings of 38 vertices, so sections is the canonical
                // vertex count divided by 38, and ring 0 and ring sections-1 are the two mouths.
                int sections = OathfallRootMouthGeometry.CanonicalVertexCount(shell.name) / 38;
                for (int end = 0; end < 2; end++)
                {
                    int ring = end == 0 ? 0 : sections - 1;
                    // The tangent comes from the first two or last two route points and is
                    // flattened to horizontal. The route points are therefore indexed as if they
                    // line up with the shell rings.
                    Vector3 tangent = end == 0 ? r.points[1] - r.points[0] : r.points[sections - 1] - r.points[sections - 2];
                    tangent.y = 0f; tangent.Normalize();
                    LayerIndex layer = LayerIndex.world;
                    // The probe steps 7 units outward past the mouth: backward at the start,
                    // forward at the end. It then casts from 15 above to 20 below and accepts only
                    // upward-facing hits on this tunnel's own ridge collider.
                    RaycastHit[] hits = Physics.RaycastAll(r.points[ring] + tangent * (end == 0 ? -7f : 7f) + Vector3.up * 15f,
                        Vector3.down, 35f, layer.mask, QueryTriggerInteraction.Ignore)
                        .Where(h => h.collider == ridge && h.normal.y > .6f).OrderBy(h => h.distance).ToArray();
                    if (hits.Length == 0) { Write("JOINS missing grounded camera support " + root + " end=" + end); eyes = null; aims = null; return false; }
                    Vector3 support = hits[0].point + Vector3.up * 1.8f;
                    // The aim is vertex 0 of the first ring or vertex 18 of the last ring, raised
                    // 0.6 units.
                    Vector3 interior = rings[ring * 38 + (end == 0 ? 0 : 18)] + Vector3.up * .6f;
                    p.Add(support); t.Add(interior);
                    Write("JOINS camera view=" + (p.Count - 1) + " root=" + root + " end=" + end +
                        " support=" + hits[0].point + " aim=" + interior);
                }
            }

            // With this flag set, the view list is replaced by six views alternating between
            // collected views 6 and 9. Those are the first mouth of the third tunnel path and the
            // second mouth of the fourth, so at least four tunnel paths must exist.
            if (Environment.GetCommandLineArgs().Contains("--oathfall-join-shadow-probe"))
            {
                eyes = new[] { p[6], p[9], p[6], p[9], p[6], p[9] };
                aims = new[] { t[6], t[9], t[6], t[9], t[6], t[9] };
            }
            else { eyes = p.ToArray(); aims = t.ToArray(); }
            return true;
        }

        private void PrepareUnderrootApproach(IEnumerable<TraversalFixture> fixtures, float existingDeadline)
        {
            // The probe is cleared first, so every early return leaves it null.
            underrootApproach = null;
            // The probe is armed only on a full host run whose requested seed and actual run seed
            // both equal this fixed value.
            if (!host || !full || !Run.instance || !requestedSeed.HasValue || requestedSeed.Value != 13775519946213490036UL || Run.instance.seed != 13775519946213490036UL)
            {
                Check(false, "FULL UNDERROOT APPROACH UNAVAILABLE coverage=False reason=requires-explicit-same-seed-host-full");
                return;
            }
            Vector3 expected = new Vector3(136f, 11.34f, -80.01f);
            // The chest match ignores height, requiring a horizontal distance of at most 1 unit,
            // and the chest must be unopened and purchasable; height is checked separately below.
            ChestBehavior[] chests = FindObjectsOfType<ChestBehavior>().Where(c => c && c.gameObject.activeInHierarchy &&
                c.gameObject.scene.name == "pantheon_oathfall" && c.name == "CategoryChestDamage(Clone)" &&
                Vector3.ProjectOnPlane(c.transform.position - expected, Vector3.up).sqrMagnitude <= 1f &&
                !c.isChestOpened && c.GetComponent<PurchaseInteraction>() && c.GetComponent<PurchaseInteraction>().available).ToArray();
            // The fixture must be a human-hull body whose label ends in "/route1" and whose route
            // has more than 110 points.
            TraversalFixture fixture = fixtures.FirstOrDefault(f => f.body && f.body.hullClassification == HullClassification.Human && f.label.EndsWith("/route1", StringComparison.Ordinal) && f.route != null && f.route.Length > 110);
            if (chests.Length != 1 || fixture == null)
            { Check(false, "FULL UNDERROOT APPROACH UNAVAILABLE coverage=False reason=expected-one-natural-chest-and-existing-human-east-fixture matches=" + chests.Length); return; }
            Vector3 expectedAnchor = new Vector3(150f, 12f, -115f);
            // Route points within 0.1 units of the anchor count as matches, compared by squared
            // distance against 0.01.
            int[] anchorMatches = Enumerable.Range(0, fixture.route.Length).Where(i => (fixture.route[i] - expectedAnchor).sqrMagnitude <= .01f).ToArray();
            int checkpointIndex = anchorMatches.Length > 0 ? anchorMatches[0] : -1;
            // Exactly two matches are required, at indices 111 and 112, and they must be equal
            // points, so any change to the route's layout is rejected.
            if (anchorMatches.Length != 2 || checkpointIndex != 111 || anchorMatches[1] != 112 || !fixture.route[111].Equals(fixture.route[112]))
            { Check(false, "FULL UNDERROOT APPROACH UNAVAILABLE coverage=False reason=authored-checkpoint-first-match-or-duplicate-changed expectedAnchor=" + expectedAnchor + " expectedFirstIndex=111 expectedDuplicateIndex=112 actualMatches=[" + string.Join(",", anchorMatches.Select(i => i.ToString()).ToArray()) + "] actualRouteCount=" + fixture.route.Length + " actual111=" + (fixture.route.Length > 111 ? fixture.route[111].ToString() : "missing") + " actual111Delta=" + (fixture.route.Length > 111 ? Vector3.Distance(fixture.route[111], expectedAnchor) : -1f) + " actual112=" + (fixture.route.Length > 112 ? fixture.route[112].ToString() : "missing") + " actualChest=" + chests[0].transform.position + " expectedChest=" + expected); return; }
            Vector3 checkpoint = fixture.route[checkpointIndex]; float heightDelta = Mathf.Abs(chests[0].transform.position.y - expected.y);
            // A chest at y 12.5 gives a delta of 1.16 and passes; a chest at y 13 gives 1.66 and
            // is rejected.
            if (heightDelta > 1.4f)
            { Check(false, "FULL UNDERROOT APPROACH UNAVAILABLE coverage=False reason=natural-chest-layer-changed actualChest=" + chests[0].transform.position + " expectedChest=" + expected + " actualHeightDelta=" + heightDelta + " maximumHeightDelta=1.4 checkpointIndex=" + checkpointIndex + " actualCheckpoint=" + checkpoint + " expectedAnchor=" + expectedAnchor); return; }
            // The existing deadline is stored unchanged alongside the chest and the route
            // checkpoint.
            underrootApproach = new UnderrootApproachProbe { fixture = fixture, chest = chests[0], chestPosition = chests[0].transform.position, checkpoint = checkpoint, checkpointIndex = checkpointIndex, existingDeadline = existingDeadline };
            Write("FULL UNDERROOT APPROACH ARMED seed=" + requestedSeed.Value + " existingBody=" + fixture.label + " unchangedRoutePoint=" + checkpointIndex + " checkpoint=" + checkpoint + " expectedAnchor=" + expectedAnchor + " anchorDelta=" + Vector3.Distance(checkpoint, expectedAnchor) + " retainedConsecutiveDuplicate=112 naturalChest=" + chests[0].name + " chestPosition=" + chests[0].transform.position + " approachOnly=True noForcedSpawnOrOwnerInteraction=True");
        }
    }
}
