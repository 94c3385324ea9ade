/*
 * Builds the camera eye and aim pairs used to check the living stage, and reports each pair or
 * failure through Write. ResolveLivingViews first gathers named target points: grove centres read
 * by reflection, landmark renderer centres, the last jump pad, the portal statue, crown-descent
 * and tunnel path points, and a cascade mesh point. For each target it finds a grounded standing
 * eye with headroom and line of sight. It then appends route-station views, close pool views, two
 * sky views that reuse earlier eyes, and a crystal view. Check compares the resolved count with an
 * expected count built from the same steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// Every failed target or extra view clears complete and is logged rather than thrown, so
        /// the strict pass/fail goes through Check while the return value only says whether enough
        /// views exist to use.
        /// </summary>
        private bool ResolveLivingViews(out Vector3[] eyes, out Vector3[] aims)
        {
            // Reset on every call; it becomes the index of the duplicated cascade view only when
            // that view resolves, and the expected count depends on it.
            livingCascadeRepeatView = -1;
            var acceptedEyes = new List<Vector3>();
            var acceptedAims = new List<Vector3>();
            var terrain = OathfallPlugin.Geometry;
            if (!terrain)
            {
                // Without geometry the outputs are empty arrays and Check is never reached.
                eyes = new Vector3[0]; aims = new Vector3[0];
                return false;
            }
            var targets = new List<KeyValuePair<string, Vector3>>();
            var living = terrain.GetComponentInChildren<OathfallLivingRegions>();
            if (living)
            {
                // The centres come from a non-public instance field; if the field is missing or is
                // not a sequence of Vector3, no grove targets are added.
                var field = typeof(OathfallLivingRegions).GetField("colonyCenters",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var centers = field == null ? null : field.GetValue(living) as System.Collections.Generic.IEnumerable<Vector3>;
                if (centers != null)
                {
                    var grove = centers.ToArray();
                    // Takes the first, middle and last grove. Distinct collapses repeats, so one
                    // centre gives {0}, two give {0,1}, and none gives {0,-1}, which the range
                    // check then rejects.
                    foreach (int grove_index in new[] { 0, grove.Length / 2, grove.Length - 1 }.Distinct())
                    {
                        // Centres are local to the living-regions transform, so they are moved
                        // into world space and raised 1.5 units.
                        if (grove_index >= 0 && grove_index < grove.Length)
                            targets.Add(new KeyValuePair<string, Vector3>("grove-" + grove_index,
                                living.transform.TransformPoint(grove[grove_index]) + Vector3.up * 1.5f));
                    }
                }
            }
            var landmarks = terrain.GetComponentInChildren<OathfallLivingLandmarks>();
            if (landmarks)
            {
                foreach (string feature in new[] { "Split-crystal-orchard", "Collapsed-oath-shrine", "Petrified-root-cathedral" })
                {
                    var source = landmarks.transform.Find(feature);
                    var visual = source ? source.GetComponent<Renderer>() : null;
                    // A landmark child that is missing or has no Renderer is skipped without a
                    // failure; only the targets.Count >= 6 test below notices it.
                    if (visual) targets.Add(new KeyValuePair<string, Vector3>(feature, visual.bounds.center));
                }
            }
            if (OathfallJumpPads.Pads.Length > 0)
                targets.Add(new KeyValuePair<string, Vector3>("native-pad", OathfallJumpPads.Pads[OathfallJumpPads.Pads.Length - 1].anchor.origin + Vector3.up));
            // Takes the first portal statue whose scene matches the geometry's scene, so statues
            // in other loaded scenes are ignored.
            var newt = UnityEngine.Object.FindObjectsOfType<PortalStatueBehavior>().FirstOrDefault(p => p.gameObject.scene == terrain.scene);
            if (newt) targets.Add(new KeyValuePair<string, Vector3>("native-newt-altar", newt.transform.position + Vector3.up));
            if (terrain.GetComponent<OathfallCrownDescent>())
            {
                // The seams are the second path point and the second-to-last path point, each
                // raised one unit.
                targets.Add(new KeyValuePair<string, Vector3>("crown-descent-upper-seam", OathfallCrownDescent.Path[1] + Vector3.up));
                targets.Add(new KeyValuePair<string, Vector3>("crown-descent-lower-seam", OathfallCrownDescent.Path[OathfallCrownDescent.Path.Length - 2] + Vector3.up));
            }
            if (terrain.GetComponent<OathfallLowerMiddleTunnel>())
            {
                targets.Add(new KeyValuePair<string, Vector3>("tunnel-gallery-entrance", OathfallLowerMiddleTunnel.Path[0] + Vector3.up));
                targets.Add(new KeyValuePair<string, Vector3>("tunnel-interior", OathfallLowerMiddleTunnel.Path[3] + Vector3.up));
            }
            var cascade = landmarks ? landmarks.transform.Find("Distant-rock-contact-cascades") : null;
            var cascadeMesh = cascade ? cascade.GetComponent<MeshFilter>() : null;
            var cascadeAims = new List<Vector3>();
            // The vertices and triangles arrays can only be read from a readable mesh; otherwise
            // no cascade target is added.
            if (cascadeMesh && cascadeMesh.sharedMesh && cascadeMesh.sharedMesh.isReadable)
            {
                var mesh = cascadeMesh.sharedMesh;
                var vertices = mesh.vertices;
                var triangles = mesh.triangles;
                // Walks triangles in order and takes centroids, keeping at most three that are
                // each more than 20 units from those already kept.
                for (int index = 0; index + 2 < triangles.Length && cascadeAims.Count < 3; index += 3)
                {
                    var point = cascade.TransformPoint((vertices[triangles[index]] + vertices[triangles[index + 1]] + vertices[triangles[index + 2]]) / 3f);
                    if (cascadeAims.All(p => Vector3.Distance(p, point) > 20f)) cascadeAims.Add(point);
                }
                // An accepted route-facing aim replaces every sampled centroid, so the cascade
                // target then has exactly one aim.
                if (landmarks.RouteFacingCascadeAccepted)
                {
                    cascadeAims.Clear(); cascadeAims.Add(landmarks.RouteFacingCascadeAim);
                }
                if (cascadeAims.Count > 0)
                    targets.Add(new KeyValuePair<string, Vector3>("cascade-visible-native-ribbon", cascadeAims[0]));
            }
            bool complete = true;
            foreach (var target in targets)
            {
                bool found = false;
                bool waterfall = target.Key == "cascade-visible-native-ribbon";
                Vector3 foundEye = Vector3.zero;
                Vector3 foundAim = Vector3.zero;
                RaycastHit foundChosenSupport = default(RaycastHit);
                float foundRange = float.PositiveInfinity;
                // Only the cascade target tries several aims; every other target tries its own
                // point alone.
                var aimList = waterfall ? cascadeAims : new List<Vector3> { target.Value };
                foreach (var aim in aimList)
                {
                    var considerationAim = aim;
                    Vector3 candidateEye;
                    RaycastHit candidateSupport;
                    // Reuses the accepted eye only if ground lies within 0.3 of the feet 1.7 units
                    // below it, and the capsule from 0.55 above that ground up to the eye is
                    // clear.
                    if (waterfall && landmarks.RouteFacingCascadeAccepted)
                    {
                        var accepted = landmarks.RouteFacingCascadeEye;
                        candidateEye = accepted;
                        var accepted_feet = accepted - Vector3.up * 1.7f;
                        if (!FullscaleNavAdapter.Support(OathfallStageTerrain.Plan, terrain.transform, accepted_feet + Vector3.up * DetourSpacing, 1.5f, out candidateSupport) ||
                            Vector3.Distance(candidateSupport.point, accepted_feet) > 0.3f) continue;
                        var acceptedHead = candidateSupport.point + Vector3.up * 0.55f;
                        if (Physics.CheckCapsule(acceptedHead, accepted, 0.25f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                            continue;
                    }
                    else if (target.Key == "tunnel-interior")
                    {
                        if (!TryLivingTunnelWalkingView(terrain.transform, out var tunnelEye, out var tunnelAim, out candidateSupport)) continue;
                        candidateEye = tunnelEye; considerationAim = tunnelAim;
                    }
                    else if (!TryLivingViewEye(terrain.transform, landmarks, aim, waterfall, out candidateEye, out candidateSupport))
                        continue;
                    // Distance is measured to considerationAim, which the tunnel branch replaces,
                    // so the tunnel view is ranked by its own look point.
                    float range = Vector3.Distance(candidateEye, considerationAim);
                    Write("LIVING VIEW candidate target=" + target.Key + " aim=" + considerationAim.ToString("F4") + " distance=" + range);
                    // The nearest candidate wins, and strict less-than keeps the earlier aim on a
                    // tie.
                    if (range < foundRange)
                    {
                        foundRange = range;
                        foundEye = candidateEye;
                        foundAim = considerationAim;
                        foundChosenSupport = candidateSupport;
                        found = true;
                    }
                }
                if (found)
                {
                    int view_index = acceptedEyes.Count;
                    acceptedEyes.Add(foundEye); acceptedAims.Add(foundAim);
                    // The cascade view is stored twice, and livingCascadeRepeatView is the index
                    // of the second copy. For example, with 4 views already stored the first copy
                    // sits at 4 and the repeat at 5.
                    if (waterfall) { livingCascadeRepeatView = acceptedEyes.Count; acceptedEyes.Add(foundEye); acceptedAims.Add(foundAim); }
                    Write("LIVING VIEW view=" + view_index + " target=" + target.Key + " support=" + foundChosenSupport.collider.name +
                        " triangle=" + foundChosenSupport.triangleIndex + " feet=" + foundChosenSupport.point.ToString("F4") +
                        " eye=" + foundEye.ToString("F4") + " aim=" + foundAim.ToString("F4") + " nativeCameraPoseOnly=True visibilityNotForced=True");
                }
                else
                {
                    complete = false;
                    Write("LIVING VIEW unsupported target=" + target.Key + " aims=" +
                        string.Join(";", (waterfall ? cascadeAims : new List<Vector3> { target.Value }).Select(p => p.ToString("F4")).ToArray()) + " noFloatingFallback=True");
                }
            }
            // Each value is a distance along the named ground route, measured by
            // LivingRouteStation.
            var routeRequests = new[]
            {
                new KeyValuePair<string, float>("west-lower-middle", 114f),
                new KeyValuePair<string, float>("west-middle-upper", 66f)
            };
            foreach (var request in routeRequests)
            {
                var route = FullscaleDraft.OathfallDraftTerrain.GroundRoutes.FirstOrDefault(r => r.id == request.Key);
                var support = terrain.GetComponentsInChildren<UnityEngine.MeshCollider>().FirstOrDefault(c => c.name == request.Key + "-mineral-ridge");
                // Casts from 5 above the station point down 10 units, against that route's ridge
                // collider only. A normal y below 0.85, steeper than about 31.8 degrees, counts as
                // unsupported.
                if (route == null || !support || !support.Raycast(new Ray(LivingRouteStation(route.points, request.Value) + Vector3.up * 5f, Vector3.down), out RaycastHit supportHit, 10f) || supportHit.normal.y < 0.85f)
                {
                    complete = false; Write("LIVING VIEW unsupported route=" + request.Key + " noFloatingFallback=True"); continue;
                }
                var life = terrain.GetComponentInChildren<OathfallRouteLife>();
                // A default pair has a null Key, so both a missing OathfallRouteLife and an
                // unmatched route reach the failure below.
                var gap = life ? life.gapFillLocations.FirstOrDefault(g => g.Key == request.Key) : new KeyValuePair<string, Vector3>();
                if (gap.Key == null) { complete = false; Write("LIVING VIEW no actual accepted gap habitat route=" + request.Key); continue; }
                // Despite its name, this value is the eye, 1.7 above the ridge hit; the aim is the
                // gap-fill habitat point raised 0.65.
                var aim = supportHit.point + Vector3.up * 1.7f;
                var air = gap.Value + Vector3.up * 0.65f;
                if (Physics.CheckCapsule(supportHit.point + Vector3.up * 0.55f, aim, 0.25f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                { complete = false; Write("LIVING VIEW obstructed route eye=" + request.Key); continue; }
                acceptedEyes.Add(aim); acceptedAims.Add(air);
                Write("LIVING VIEW route=" + request.Key + " station=" + request.Value + " support=" + supportHit.collider.name + " triangle=" + supportHit.triangleIndex +
                    " eye=" + aim.ToString("F4") + " aim=" + air.ToString("F4") + " nativeCameraPoseOnly=True");
            }
            var poolCenters = LivingPoolCenters(living);
            // Tries the first and last pool. With one pool both indices are 0, so that pool is
            // viewed twice; with none, both indices fail the range check.
            foreach (int pool in new[] { 0, poolCenters.Count - 1 })
            {
                // The trailing true selects the short 3 to 4 unit rings and an almost full-length
                // sight test in TryLivingViewEye.
                if (pool < 0 || pool >= poolCenters.Count || !TryLivingViewEye(terrain.transform, landmarks, poolCenters[pool], false, out var poolEye, out var poolSupport, true))
                {
                    complete = false; Write("LIVING VIEW unsupported close pool=" + pool); continue;
                }
                acceptedEyes.Add(poolEye); acceptedAims.Add(poolCenters[pool]);
                Write("LIVING VIEW close pool=" + pool + " eye=" + poolEye.ToString("F4") + " aim=" + poolCenters[pool].ToString("F4") + " supportedCapsuleLOS=True");
            }
            // Reuses the eyes at indices 0 and 2 of the list built so far and aims up and away by
            // (24, 18, 30). Fewer stored eyes than that means a failure.
            foreach (int view in new[] { 0, 2 })
            {
                if (view < acceptedEyes.Count)
                {
                    Vector3 skyEye = acceptedEyes[view]; acceptedEyes.Add(skyEye);
                    acceptedAims.Add(skyEye + new Vector3(24f, 18f, 30f));
                    Write("LIVING VIEW clear sky from existing supported eye=" + skyEye.ToString("F4"));
                }
                else complete = false;
            }
            if (TryResolveReportedCrystalView(out var crystalEye, out var crystalAim))
            {
                acceptedEyes.Add(crystalEye);
                acceptedAims.Add(crystalAim);
                Write("LIVING VIEW reported crystal intersection supported eye=" + crystalEye.ToString() + " aim=" + crystalAim.ToString());
            }
            else
            {
                complete = false; Write("LIVING VIEW reported crystal intersection unavailable from supported shelf");
            }
            // Seven covers the two route views, the two pool views, the two sky views and the
            // crystal view; one more is added for the cascade duplicate.
            int expected = targets.Count + 7 + (livingCascadeRepeatView >= 0 ? 1 : 0);
            eyes = acceptedEyes.ToArray(); aims = acceptedAims.ToArray();
            bool positive = complete && targets.Count >= 6 && eyes.Length == expected;
            Check(positive, "LIVING VIEW all requested supported views resolved actual=" + eyes.Length + " expected=" + expected + " missingViewsRemainFailures=True");
            // Looser than Check: the views are usable with at least six eyes and matching arrays,
            // even when some requested views failed.
            return eyes.Length >= 6 && eyes.Length == aims.Length;
        }

        /// <summary>
        /// Stands 55 percent of the way from tunnel point 3 to point 4 and looks back at the 35
        /// percent point. Both must have support within 0.5 vertically, and the standing spot must
        /// fit a human hull.
        /// </summary>
        private static bool TryLivingTunnelWalkingView(Transform geometry, out Vector3 eye, out Vector3 aim, out RaycastHit support)
        {
            eye = aim = Vector3.zero; support = default(RaycastHit);
            var tunnel = OathfallLowerMiddleTunnel.Path;
            Vector3 stand = Vector3.Lerp(tunnel[3], tunnel[4], 0.55f), look = Vector3.Lerp(tunnel[3], tunnel[4], 0.35f);
            if (!FullscaleNavAdapter.Support(OathfallStageTerrain.Plan, geometry, stand + Vector3.up * DetourSpacing, 1.5f, out support) ||
                !FullscaleNavAdapter.Support(OathfallStageTerrain.Plan, geometry, look + Vector3.up * DetourSpacing, 1.5f, out RaycastHit target) ||
                Mathf.Abs(support.point.y - stand.y) > 0.5f || Mathf.Abs(target.point.y - look.y) > 0.5f ||
                !FullscaleNavAdapter.SupportedHull(OathfallStageTerrain.Plan, geometry, support.point, HullClassification.Human)) return false;
            // Eye and aim are both 1.6 above their ground hits, so the line of sight runs level
            // with the floor profile.
            eye = support.point + Vector3.up * 1.6f; aim = target.point + Vector3.up * 1.6f;
            if (Physics.CheckCapsule(support.point + Vector3.up * 0.55f, eye, 0.25f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            Vector3 delta = aim - eye;
            // The ray stops 0.1 short, so ground or walls right at the aim point do not count as
            // blocking.
            return !Physics.Raycast(eye, delta.normalized, out RaycastHit hit, delta.magnitude - 0.1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        private static bool TryLivingViewEye(Transform geometry, OathfallLivingLandmarks landmarks, Vector3 aim, bool cascade, out Vector3 eye, out RaycastHit support, bool poolClose = false)
        {
            // Close pool views use 3 to 4 units, cascade views widen out to 128, and other targets
            // use 7 to 16. Nearer rings are tried first, so the first success is roughly the
            // closest.
            var distances = poolClose ? new float[] { 3f, 3.5f, 4f } : cascade ? new float[] { 7f, 11f, 16f, 24f, 36f, 64f, 96f, 128f } : new float[] { 7f, 11f, 16f };
            foreach (float distance in distances)
            {
                // Sixteen directions at 22.5-degree steps around the aim on each ring.
                for (int angle = 0; angle < 16; angle++)
                {
                    float radians = angle * Mathf.PI / 8f;
                    // Starts 8 above the aim height and casts 28 down, so ground between 8 above
                    // and 20 below the aim can support the eye.
                    Vector3 origin = aim + new Vector3(Mathf.Cos(radians) * distance, 8f, Mathf.Sin(radians) * distance);
                    // Hits are sorted nearest first, so the highest surface under the origin is
                    // tried before the ones below it.
                    foreach (var hit in Physics.RaycastAll(origin, Vector3.down, 28f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                    {
                        // Rejects steep surfaces, colliders outside the geometry, and the landmark
                        // meshes themselves, so eyes stand on terrain rather than on the viewed
                        // features.
                        if (hit.normal.y < 0.85f || !hit.collider.transform.IsChildOf(geometry) || (landmarks && hit.collider.transform.IsChildOf(landmarks.transform))) continue;
                        eye = hit.point + Vector3.up * 1.7f;
                        var head = hit.point + Vector3.up * 0.55f;
                        // A capsule from 0.55 above the feet to eye height must be empty, or the
                        // eye would sit inside an overhang.
                        if (Physics.CheckCapsule(head, eye, 0.25f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                        Vector3 sight = aim - eye;
                        // Ordinary targets stop 2 units short so the target's own mesh does not
                        // block its view. Cascade and pool views stop only 0.01 short, and Max
                        // keeps the length from going negative.
                        float gap = Mathf.Max(0f, sight.magnitude - (cascade || poolClose ? 0.01f : 2f));
                        if (!Physics.Raycast(eye, sight.normalized, out RaycastHit _, gap, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        { support = hit; return true; }
                    }
                }
            }
            eye = Vector3.zero; support = default(RaycastHit);
            return false;
        }
        /// <summary>
        /// Walks the polyline, taking each segment's length off the station. For points (0,0,0),
        /// (10,0,0), (10,0,10) and station 14, the first segment uses 10 and the result is
        /// (10,0,4).
        /// </summary>
        private static Vector3 LivingRouteStation(Vector3[] points, float station)
        {
            for (int index = 1; index < points.Length; index++)
            {
                float length = Vector3.Distance(points[index - 1], points[index]);
                // A segment shorter than 0.001 returns its start point instead of dividing by
                // almost zero.
                if (station <= length) return Vector3.Lerp(points[index - 1], points[index], length > .001f ? station / length : 0f);
                station -= length;
            }
            // A station beyond the total length clamps to the last point.
            return points[points.Length - 1];
        }
        /// <summary>
        /// Splits each segment into ceil(length / 2) equal steps so neighbouring points are at most
        /// 2 units apart. A 5-unit segment gets 3 steps of about 1.67.
        /// </summary>
        private static Vector3[] LivingBranchDense(Vector3[] source)
        {
            var output = new List<Vector3> { source[0] };
            for (int index = 1; index < source.Length; index++)
            {
                // Max keeps at least one step, so a zero-length segment still adds its end point,
                // which duplicates the previous point.
                int count = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(source[index - 1], source[index]) / 2f));
                for (int step = 1; step <= count; step++) output.Add(Vector3.Lerp(source[index - 1], source[index], step / (float)count));
            }
            return output.ToArray();
        }
    }
}
