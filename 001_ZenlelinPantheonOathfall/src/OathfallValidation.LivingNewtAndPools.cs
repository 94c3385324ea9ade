/*
 * Checks the Newt altar, shallow pools and animated presentation of the living region built under
 * OathfallPlugin.Geometry, and reports each result through Check and Write. CheckLivingNewt checks
 * the three candidate floor supports in static geometry, and the CheckLivingNewtRuntime coroutine
 * later waits for a networked altar and matches its base against those same supports.
 * LivingPoolCenters finds the 32-triangle fans that CheckLivingPools uses both to choose normal
 * thresholds and to reject outlet triangles that overlap a pool. CheckLivingMotion first drains
 * CheckNativeGroveMotion and runs the pool checks, then snapshots mesh, material and flow state,
 * waits 0.6 real seconds and compares.
 */
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon.Oathfall
{
    sealed partial class OathfallValidation : MonoBehaviour
    {
        void CheckLivingNewt(GameObject geometry)
        {
            OathfallNewtAltars altars = geometry.GetComponent<OathfallNewtAltars>();
            // Exactly three feet are required; if the component is missing, the loop below is
            // skipped and only this failure is reported.
            Check(altars && altars.supportedFeet.Count == 3, "LIVING three Newt candidates have actual supported feet");
            if (altars) for (int i = 0; i < altars.supportedFeet.Count; i++)
            {
                // SupportNames is indexed by foot index, so the support names must be listed in
                // the same order as supportedFeet.
                Transform support = geometry.transform.Find(OathfallNewtAltars.SupportNames[i]);
                MeshCollider collider = support ? support.GetComponent<MeshCollider>() : null;
                // The ray starts 2 units above the foot and reaches 4 units down, so it hits only
                // when the support collider lies within 2 units above or below the foot.
                bool exact = collider && collider.Raycast(new Ray(altars.supportedFeet[i]+Vector3.up*2f, Vector3.down), out _, 4f);
                Check(exact, $"LIVING Newt candidate support rechecked candidate={i} support={OathfallNewtAltars.SupportNames[i]}");
            }
            Write("LIVING Newt candidate support checks complete; network altar assertions run only after bounded native spawn wait");
        }

        IEnumerator CheckLivingNewtRuntime()
        {
            GameObject geometry = OathfallPlugin.Geometry;
            if (!geometry) { Check(false, "LIVING native Newt wait has owned geometry"); yield break; }
            float until = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < until && !FindObjectsOfType<PortalStatueBehavior>().Any(p => p.gameObject.scene == geometry.scene && p.GetComponent<NetworkIdentity>() && p.GetComponent<NetworkIdentity>().netId.Value != 0)) yield return null;
            OathfallNewtAltars altars = geometry.GetComponent<OathfallNewtAltars>();
            PortalStatueBehavior[] newt = FindObjectsOfType<PortalStatueBehavior>().Where(p => p.gameObject.scene == geometry.scene).ToArray();
            // Counts every altar in the scene, whether or not it has a replicated identity yet, so
            // a duplicate without a netId still fails this check.
            Check(newt.Length == 1, "LIVING exactly one actual network Newt altar in owned scene count=" + newt.Length);
            foreach (PortalStatueBehavior alter in newt)
            {
                PurchaseInteraction purchase = alter.GetComponent<PurchaseInteraction>();
                NetworkIdentity identity = alter.GetComponent<NetworkIdentity>();
                bool actualNewtListener = false;
                // Only persistent (serialized) listeners are inspected; the listener must call
                // GrantPortalEntry on this same statue.
                if (purchase) for (int i = 0; i < purchase.onPurchase.GetPersistentEventCount(); i++)
                    actualNewtListener |= purchase.onPurchase.GetPersistentMethodName(i) == "GrantPortalEntry" && purchase.onPurchase.GetPersistentTarget(i) == alter;
                Check(purchase && purchase.costType == CostTypeIndex.LunarCoin && purchase.cost == 1 && alter.portalType == PortalStatueBehavior.PortalType.Shop && identity && identity.netId.Value != 0 && actualNewtListener,
                    "LIVING actual native Newt one lunar coin persistent GrantPortalEntry listener and replicated identity netId=" + (identity ? identity.netId.Value : 0));
                // Removes the native root offset so the result can be compared with the stored
                // foot positions.
                Vector3 floor = alter.transform.position - Vector3.up*OathfallNewtAltars.NativeBaseOffset;
                // A squared distance below .01 means the base is within 0.1 units of one of the
                // verified feet.
                Check(altars && altars.supportedFeet.Any(p => (p - floor).sqrMagnitude < .01f), "LIVING actual Newt base occupies one of three verified floor supports nativeOffset=" + OathfallNewtAltars.NativeBaseOffset);
                Transform body = alter.transform.Find("mdlNewtStatue"); MeshCollider collider = body ? body.GetComponent<MeshCollider>() : null;
                // The statue's collider bottom must sit within 0.04 units of the floor height, so
                // it is neither sunk in nor floating.
                Check(collider && collider.enabled && collider.gameObject.activeInHierarchy && Mathf.Abs(collider.bounds.min.y - floor.y) < .04f,
                    "LIVING actual active native Newt collider base meets floor without root burial baseY=" + (collider ? collider.bounds.min.y : float.NaN) + " floorY=" + floor.y);
            }
            Write("LIVING NEWT FLOW PENDING: authentic owner Interactor.AttemptInteraction -> native LunarCoin cost -> GrantPortalEntry -> teleporter blue portal flag -> native charge completion -> spawned PortalShop netId seen by both peers -> both enter bazaar; no currency writes or purchase callbacks invoked by structural diagnostic");
        }

        static List<Vector3> LivingPoolCenters(OathfallLivingRegions region)
        {
            List<Vector3> result = new List<Vector3>(); Mesh mesh = region ? region.BasinMesh : null;
            // Unreadable or missing meshes produce an empty list, which makes the pool count check
            // fail.
            if (!mesh || !mesh.isReadable) return result;
            Vector3[] vertices = mesh.vertices; int[] indices = mesh.triangles;
            // A fan is 32 consecutive triangles (96 indices) that all start at the same vertex
            // position. The loop condition guarantees 96 indices remain before testing.
            for (int i = 0; i + 95 < indices.Length;)
            {
                Vector3 center = vertices[indices[i]]; bool fan = true;
                for (int sector = 0; sector < 32; sector++) if ((vertices[indices[i + sector * 3]] - center).sqrMagnitude > 1e-10f) { fan = false; break; }
                // A matching fan is skipped whole; otherwise the scan advances one triangle, so
                // fans need not begin at a multiple of 96.
                if (fan) { result.Add(region.transform.TransformPoint(center)); i += 96; }
                else i += 3;
            }
            return result;
        }

        void CheckLivingPools(OathfallLivingRegions region)
        {
            Mesh mesh = region ? region.BasinMesh : null; List<Vector3> centers = LivingPoolCenters(region);
            Check(region && mesh && centers.Count == region.pools && region.pools == 3, "LIVING three declared shallow pools match actual 32-sector mesh fans");
            if (!region || !mesh) return;
            // Contact testing starts true only when the region has no colliders, counting inactive
            // ones; otherwise it fails at once.
            bool contacts = region.GetComponentsInChildren<Collider>(true).Length == 0;
            Vector3[] vertices = mesh.vertices; int[] indices = mesh.triangles;
            for (int i = 0; i < indices.Length && contacts; i += 3)
            {
                Vector3 a = region.transform.TransformPoint(vertices[indices[i]]), b = region.transform.TransformPoint(vertices[indices[i + 1]]), c = region.transform.TransformPoint(vertices[indices[i + 2]]);
                // Fan triangles, whose first vertex is a pool center, must be nearly flat (normal
                // y of at least .999). Other triangles only need a normal y of at least .85.
                // Normal direction depends on index winding.
                if (Vector3.Cross(b-a, c-a).normalized.y < (centers.Any(center => (center-a).sqrMagnitude < 1e-10f) ? .999f : .85f)) { contacts = false; break; }
                foreach (Vector3 point in new[] {a,b,c,(a+b+c)/3f})
                {
                    Vector3 probe = point + Vector3.up * .15f;
                    // The probe starts 0.15 above the sample point and reaches 0.4 down, so it
                    // covers 0.25 below the point.
                    RaycastHit[] hits = Physics.RaycastAll(probe, Vector3.down, .4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                    // The hit must be on upward-facing geometry owned by the plugin, lying between
                    // 0.009 and 0.15 below the sampled water point.
                    bool exactSurface = hits.Any(h => h.collider.transform.IsChildOf(OathfallPlugin.Geometry.transform) && h.normal.y > .85f && point.y - h.point.y >= .009f && point.y - h.point.y <= .15f);
                    if (!exactSurface) { contacts = false; break; }
                }
            }
            Check(contacts, "LIVING actual water triangles face upward and full sampled footprint rests on native terrain without ecology colliders");
            bool outletOutsideFan = true;
            for (int i = 0; i < indices.Length && outletOutsideFan; i += 3)
            {
                // Skips fan triangles, leaving only outlet triangles, whose centroids are tested
                // against every fan triangle.
                Vector3 a = region.transform.TransformPoint(vertices[indices[i]]); if (centers.Any(center => (center-a).sqrMagnitude < 1e-10f)) continue;
                Vector3 b = region.transform.TransformPoint(vertices[indices[i + 1]]), c = region.transform.TransformPoint(vertices[indices[i + 2]]), sample = (a + b + c) / 3f;
                for (int j = 0; j < indices.Length && outletOutsideFan; j += 3)
                {
                    Vector3 center = region.transform.TransformPoint(vertices[indices[j]]); if (!centers.Any(candidate => (candidate-center).sqrMagnitude < 1e-10f)) continue;
                    Vector3 p = region.transform.TransformPoint(vertices[indices[j + 1]]), q = region.transform.TransformPoint(vertices[indices[j + 2]]);
                    // Barycentric coordinates are computed in the XZ plane only, and degenerate
                    // triangles are skipped. Example: center (0,0), p (1,0), q (0,1) and sample
                    // (0.2,0.2) give denominator 1, u 0.6, v 0.2 and remainder 0.2, all positive,
                    // so the sample is inside and the check fails.
                    float denominator = (p.z-q.z)*(center.x-q.x)+(q.x-p.x)*(center.z-q.z);
                    if (Mathf.Abs(denominator) < 1e-8f) continue;
                    float u = ((p.z-q.z)*(sample.x-q.x)+(q.x-p.x)*(sample.z-q.z))/denominator, v = ((q.z-center.z)*(sample.x-q.x)+(center.x-q.x)*(sample.z-q.z))/denominator;
                    if (u > 1e-5f && v > 1e-5f && 1f-u-v > 1e-5f) outletOutsideFan = false;
                }
            }
            Check(outletOutsideFan, "LIVING outlet triangle interiors start outside pool fans; no doubled transparent channel through basin");
        }

        IEnumerator CheckLivingMotion()
        {
            GameObject geometry = OathfallPlugin.Geometry; if (!geometry) yield break;
            // Pumps the nested coroutine by hand and forwards each yielded value, so its waits run
            // before the pool checks.
            IEnumerator nativeMotion = CheckNativeGroveMotion(); while (nativeMotion.MoveNext()) yield return nativeMotion.Current;
            OathfallLivingRegions poolRegion = geometry.GetComponentInChildren<OathfallLivingRegions>();
            CheckLivingPools(poolRegion);
            Mesh poolMesh = poolRegion ? poolRegion.BasinMesh : null; Vector3[] poolVertices = poolMesh ? poolMesh.vertices : null; int[] poolIndices = poolMesh ? poolMesh.triangles : null; Vector2[] poolUV = poolMesh ? poolMesh.uv : null;
            int poolTicks = poolRegion ? poolRegion.BasinMotionTicks : 0;
            OathfallLivingAtmosphere atmosphere = geometry.GetComponent<OathfallLivingAtmosphere>(); OathfallCascadeFlow flow = geometry.GetComponentInChildren<OathfallCascadeFlow>();
            // Atmosphere must exist only when host is false. When host is true, flow must also be
            // absent and the remaining checks are skipped.
            Check(host ? !atmosphere : atmosphere, "LIVING crystal presentation is client-local"); if (host) { Check(!flow, "LIVING dedicated server omits cascade UV animation"); yield break; }
            Material[] materials = geometry.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m && m.name.StartsWith("OathfallArt-LivingAmber-", StringComparison.Ordinal)).Distinct().ToArray();
            Check(materials.Length == 8, "LIVING eight actual native crystal materials owned by local atmosphere");
            // Adds each matched material to polishAssets once.
            foreach (Material generated in materials) if (!polishAssets.Contains(generated)) polishAssets.Add(generated);
            bool reduced = OathfallSurfaceArt.ReducedDecorativeEffects();
            float[] initial = materials.Select(m => m.GetFloat("_EmPower")).ToArray();
            int ticks = flow ? flow.AppliedTicks : 0;
            float phase = flow ? flow.AppliedPhase : 0;
            yield return new WaitForSecondsRealtime(.6f);
            bool poolShapeUnchanged = poolMesh && poolVertices.SequenceEqual(poolMesh.vertices) && poolIndices.SequenceEqual(poolMesh.triangles);
            bool poolTextureMoved = poolMesh && poolUV.Length == poolMesh.uv.Length && !poolUV.SequenceEqual(poolMesh.uv);
            // If poolMesh is null, poolShapeUnchanged is false and the check short-circuits before
            // poolRegion is read. Reduced effects require frozen UVs and tick count; otherwise
            // both must advance.
            Check(poolShapeUnchanged && (reduced ? !poolTextureMoved && poolRegion.BasinMotionTicks == poolTicks : poolTextureMoved && poolRegion.BasinMotionTicks > poolTicks), "LIVING water UV shimmer follows effects setting while actual vertices and triangle indices remain unchanged reduced=" + reduced);
            if (!reduced)
            {
                Check(materials.Where((m, i) => m && Mathf.Abs(m.GetFloat("_EmPower") - initial[i]) > 1e-5f).Any(), "LIVING actual crystal emission changes across native updates without clock writes");
                // Mathf.Repeat wraps the phase difference, so a wrap from 0.95 to 0.05 counts as
                // an advance of 0.1.
                bool flowed = flow && flow.AppliedTicks > ticks && Mathf.Repeat(flow.AppliedPhase-phase,1f) > .001f;
                Check(flowed && flow.PresentationGeometryUnchanged(), "LIVING cascade UV phase advances while native geometry and collision remain unchanged");
                if (flow)
                {
                    Vector2[] uvs = flow.FlowMesh.uv, initialUVs = flow.InitialUV; bool measured = uvs.Length == initialUVs.Length;
                    // Each UV must keep its x and be offset in y by exactly AppliedPhase, with no
                    // wrapping, within 1e-5.
                    for (int i = 0; i < uvs.Length && measured; i++) measured = Mathf.Abs(uvs[i].x-initialUVs[i].x) < 1e-5f && Mathf.Abs(uvs[i].y-initialUVs[i].y-flow.AppliedPhase) < 1e-5f;
                    Check(measured, "LIVING measured cascade UVs match observed downward flow phase");
                }
            }
            else Check(!flow, "LIVING reduced effects omits cascade animation");
            Write("LIVING motion values are native update evidence, not rendered visual-quality approval");
        }
        /// <summary>
        /// False for NaN and for either infinity. The Vector3 overload requires all three
        /// components to be finite.
        /// </summary>
        static bool LivingFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        static bool LivingFinite(Vector3 v) { return LivingFinite(v.x)&&LivingFinite(v.y)&&LivingFinite(v.z); }
    }
}
