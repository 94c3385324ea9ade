/*
 * Captures and measures views of the Oathfall upper ridge. CaptureUpperRootShoulderViews drops
 * four downward rays onto the east upper mineral ridge and keeps only hits on triangles built from
 * its first 2056 vertices. From each kept hit it raises a 1.7m eye, logs the first world hit
 * toward the aim, passes the pose to CaptureNativeVista, and finally checks that all four views
 * were captured. UpperLoftBoundaryDeparture compares two point sets along a shared station axis
 * and returns their largest 3D gap. ColliderFingerprint hashes every mesh collider under the
 * plugin's geometry so two collider states can be compared.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.MusicSystem;
using RoR2.Navigation;
using RoR2.UI;
using AK.Wwise;
using UnityEngine.AddressableAssets;
using AsyncManagement;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// The axis runs in XZ from UpperLoftOldInner[0] to UpperLoftOldInner[3] and is normalized
        /// before UpperLoftStation uses it as the sort key. Both arrays are cloned, so the caller's
        /// order is kept. Every station from either set is evaluated against both sorted sets, and
        /// the largest 3D distance wins; empty input returns 0.
        /// </summary>
        static double UpperLoftBoundaryDeparture(Vector3[] previous, Vector3[] actual)
        {
            Vector3 origin = UpperLoftOldInner[0];
            double dx = UpperLoftOldInner[3].x - origin.x, dz = UpperLoftOldInner[3].z - origin.z;
            double length = Math.Sqrt(dx * dx + dz * dz); dx /= length; dz /= length;
            Vector3[] a = (Vector3[])previous.Clone(), b = (Vector3[])actual.Clone();
            Array.Sort(a, (Vector3 x, Vector3 y) => UpperLoftStation(x, origin, dx, dz).CompareTo(UpperLoftStation(y, origin, dx, dz)));
            Array.Sort(b, (Vector3 x, Vector3 y) => UpperLoftStation(x, origin, dx, dz).CompareTo(UpperLoftStation(y, origin, dx, dz)));
            double worst = 0.0;
            foreach (double station in a.Select(p => UpperLoftStation(p, origin, dx, dz)).Concat(b.Select(p => UpperLoftStation(p, origin, dx, dz))))
            { var previousPoint = UpperLoftAtStation(a, station, origin, dx, dz); var actualPoint = UpperLoftAtStation(b, station, origin, dx, dz); double ex = previousPoint.x - actualPoint.x, ey = previousPoint.y - actualPoint.y, ez = previousPoint.z - actualPoint.z; worst = Math.Max(worst, Math.Sqrt(ex * ex + ey * ey + ez * ez)); }
            return worst;
        }
        void CaptureUpperRootShoulderViews(Camera native, string name)
        {
            // With no camera, no SceneCamera component or no geometry, the method reports a failed
            // coverage check with zero captures and stops before any raycast.
            if (!native || !native.GetComponent<SceneCamera>() || !OathfallPlugin.Geometry)
            { Write("ART UPPER ROOT VIEW UNSUPPORTED reason=no-genuine-native-camera-or-owned-geometry"); Check(false, "ART upper root view coverage requires4 actual supported captures actual=0"); return; }
            var ridge = OathfallPlugin.Geometry.transform.Find("east-middle-upper-mineral-ridge"); var collider = ridge ? ridge.GetComponent<MeshCollider>() : null; var mesh = collider ? collider.sharedMesh : null;
            // Both 2056 and 2605 vertices are accepted here. Hits on triangles that use vertex
            // indices 2056 and above are still rejected for each view further down.
            if (!mesh || (mesh.vertexCount != 2056 && mesh.vertexCount != 2605)) { Write("ART UPPER ROOT VIEW UNSUPPORTED reason=no-canonical-or-reviewed-extended-upper-ridge"); Check(false, "ART upper root view coverage requires4 actual supported captures actual=0"); return; }
            // Only triangles built from the original vertices count as support.
            int[] sourceIndices = mesh.triangles;
            Vector3[] requested = new[]
            {
                // XZ requests at the ridge's entrance and exit; the actual
                // support height comes from a downward ray.
                new Vector3(148.95960f, 0f, 101.11930f),
                new Vector3(151.65031f, 0f, 120.25485f),
                new Vector3(216.27190f, 0f, 206.44750f),
                new Vector3(202.87917f, 0f, 194.57687f)
            };
            Vector3[] aims = { new Vector3(162.1372f, 65.45624f, 113.1824f), new Vector3(152.4062f, 64.02689f, 125.8327f), new Vector3(214.364f, 87.5068f, 189.2762f), new Vector3(198.50165f, 86.06879f, 191.03871f) };
            string[] labels = { "entrance-centerline-ground-eye", "entrance-left-edge-ground-eye", "exit-centerline-ground-eye", "exit-right-edge-ground-eye" };
            int captures = 0;
            for (int c = 0; c < requested.Length; c++)
            {
                // The ray starts 170 above the requested point and runs 280, so support is
                // searched from y=+170 down to y=-110.
                Vector3 ray = requested[c] + Vector3.up * 170.0f;
                // A normal.y above 0.85 keeps faces tilted less than about 32 degrees. Ordering by
                // distance picks the highest qualifying hit. If no hit qualifies, FirstOrDefault
                // returns a default hit whose collider is null, which the next line treats as
                // unsupported.
                var support = Physics.RaycastAll(ray, Vector3.down, 280.0f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore).Where(hit => hit.collider == collider && hit.normal.y > 0.85f && UpperViewSupportUsesOriginalTriangles(hit, sourceIndices)).OrderBy(hit => hit.distance).FirstOrDefault();
                if (!support.collider) { Write("ART UPPER ROOT VIEW UNSUPPORTED label=" + labels[c] + " reason=no-upward-ORIGINAL-upper-ridge-support requestedXZ=" + requested[c] + " appendedBanksRejected=True noFloatingFallback=True"); continue; }
                // A walkable upper-root position is ground support plus a
                // 1.7m eye. Never substitute a different support or pose.
                Vector3 eye = support.point + Vector3.up * 1.7f;
                // An eye that lies within 0.2m of world geometry skips the view instead of moving
                // the pose, so the capture count drops.
                if (Physics.CheckSphere(eye, 0.20f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { Write("ART UPPER ROOT VIEW UNSUPPORTED label=" + labels[c] + " reason=eye-overlaps-actual-world support=" + support.point + " eye=" + eye + " noFloatingFallback=True"); continue; }
                Vector3 offset = aims[c] - eye; Ray eyeRay = new Ray(eye, offset.normalized);
                // The ray reaches 0.5 past the aim so that a surface right at the aim point is
                // still reported. The result is only logged and never blocks the capture.
                bool firstWorld = Physics.Raycast(eyeRay.origin, eyeRay.direction, out RaycastHit firstHit, offset.magnitude + 0.5f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                Write("ART UPPER ROOT VIEW label=" + labels[c] + " actualSupport=" + support.point + " supportCollider=" + support.collider.name + " supportTriangle=" + support.triangleIndex + " originalSourceTriangle=True supportNormal=" + support.normal + " eye=" + eye + " eyeHeight=1.7 aim=" + aims[c] + " fov=58 distance=" + offset.magnitude + " firstWorldHit=" + (firstWorld ? firstHit.collider.name : "none") + " firstHitPoint=" + (firstWorld ? firstHit.point : Vector3.zero) + " firstHitDistance=" + (firstWorld ? firstHit.distance : 0.0f) + " firstHitTriangle=" + (firstWorld ? firstHit.triangleIndex : -1) + " firstHitIsRidge=" + (firstWorld && firstHit.collider == collider) + " noVisibilityForcing=True originalOcclusionRetained=True nativeVisualAcceptancePending=True");
                CaptureNativeVista(name + "-upper-root-shoulder-" + labels[c], native, eye, aims[c], 58.0f); captures++;
            }
            Write("ART UPPER ROOT VIEW SUMMARY captures=" + captures + " required=4 actualOriginalUpperRidgeSupport=True appendedBanksRejected=True eyeHeight=1.7 noAlternatePose=True");
            // Each skipped view lowers the count, so a single missing support fails this check.
            Check(captures == 4, "ART upper root view coverage requires4actual supported nativecaptures actual=" + captures + " skippedViewsDoNotCount=True");
        }
        static bool UpperViewSupportUsesOriginalTriangles(RaycastHit hit, int[] sourceIndices)
        {
            // triangleIndex*3 is where the triangle's three entries begin in the flat index array;
            // for example, triangle 5 reads entries 15, 16 and 17. A hit on a non-mesh collider
            // has triangleIndex -1 and fails the first test.
            int triangleStart = hit.triangleIndex * 3;
            return hit.triangleIndex >= 0 && triangleStart >= 0 && triangleStart + 2 < sourceIndices.Length
                && sourceIndices[triangleStart] >= 0 && sourceIndices[triangleStart] < 2056
                && sourceIndices[triangleStart + 1] >= 0 && sourceIndices[triangleStart + 1] < 2056
                && sourceIndices[triangleStart + 2] >= 0 && sourceIndices[triangleStart + 2] < 2056;
        }
        /// <summary>
        /// Returns false for NaN and for either infinity.
        /// </summary>
        static bool VisualFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        string ColliderFingerprint()
        {
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream))
            {
                // Inactive children are included. Sorting by instance ID fixes the write order, so
                // the same collider state produces the same bytes.
                foreach (var collider in OathfallPlugin.Geometry.GetComponentsInChildren<MeshCollider>(true).OrderBy(c => c.GetInstanceID()))
                {
                    writer.Write(collider.GetInstanceID()); writer.Write(collider.enabled); writer.Write(collider.isTrigger); writer.Write(collider.gameObject.layer);
                    var m = collider.transform.localToWorldMatrix; for (int i = 0; i < 16; i++) writer.Write(m[i]);
                    // A missing mesh writes 0 as its ID and no vertex or triangle data.
                    var mesh = collider.sharedMesh; writer.Write(mesh ? mesh.GetInstanceID() : 0);
                    if (mesh)
                    {
                        foreach (var v in mesh.vertices) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
                        foreach (var t in mesh.triangles) writer.Write(t);
                    }
                }
                // Hashes the whole buffer with SHA-256 and returns it as 64 hex characters with
                // the dashes removed. Because instance IDs are part of the input, fingerprints are
                // comparable only within one running session.
                writer.Flush(); using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream.ToArray())).Replace("-", "");
            }
        }
    }
}
