/*
 * Records diagnostic evidence about the Oathfall stage: lighting state is logged after it settles,
 * and the living-stage geometry is audited structurally. The lighting helpers wait one or more
 * frames before logging the ambient mode, the colours, the spherical-harmonic constant term and
 * the sun. Each figure uses exact round-trip text so that two runs can be compared.
 * CheckLivingStage walks jump pads, plant colonies, landmarks, shrine, water, weathering and
 * collision, and passes each finding to Check with a label carrying the measured counts. Collider
 * snapshots sit in the shared livingCollisionBefore list. CaptureLivingCollisionBeforeWeathering
 * must fill it before weathering runs, and CheckLivingWeathering reads and then clears it.
 * AuditLivingOwner also adds every owned asset it sees to polishAssets.
 */
using R2API;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that logs the default lighting one frame after it starts, then runs the
        /// settled-output analysis and the optional comparison note.
        /// </summary>
        private IEnumerator CaptureSettledLighting()
        {
            // Waiting a single frame lets render settings applied in the starting frame take
            // effect before they are read.
            yield return null;
            LogLightingVariant("grade=Flat", "settled-default");
            AnalyzeSettledOutput(this, "grade=Flat");
            CaptureLightingVariants(GetComponent<Camera>(), "fixed-flat-grade");
        }

        /// <summary>
        /// The "R" round-trip format with the invariant culture writes each channel so that it
        /// parses back to the same float. Log lines therefore compare exactly across machines and
        /// locales.
        /// </summary>
        private static string LightingColorExact(Color color) =>
            string.Format(CultureInfo.InvariantCulture, "({0:R},{1:R},{2:R},{3:R})",
                          color.r, color.g, color.b, color.a);

        private void LogLightingVariant(string name, string phase)
        {
            // For each colour channel, index 0 of the second dimension is the constant (L0)
            // spherical-harmonic term, the average ambient light the probe contributes.
            SphericalHarmonicsL2 probe = RenderSettings.ambientProbe;
            Write("LIGHTING COMPARISON " + name + " phase=" + phase + " frame=" +
                  Time.frameCount + " mode=" + RenderSettings.ambientMode +
                  " sky=" + LightingColorExact(RenderSettings.ambientSkyColor) +
                  " equator=" + LightingColorExact(RenderSettings.ambientEquatorColor) +
                  " ground=" + LightingColorExact(RenderSettings.ambientGroundColor) +
                  string.Format(CultureInfo.InvariantCulture, " L0=({0:R},{1:R},{2:R})",
                                probe[0, 0], probe[1, 0], probe[2, 0]) +
                  " ambientIntensity=" + RenderSettings.ambientIntensity
                    .ToString("R", CultureInfo.InvariantCulture) +
                  " sunColor=" + (RenderSettings.sun ?
                                  LightingColorExact(RenderSettings.sun.color) : "none") +
                  " sunIntensity=" + (RenderSettings.sun ?
                                      RenderSettings.sun.intensity.ToString("R",
                                          CultureInfo.InvariantCulture) : "none"));
        }

        /// <summary>
        /// Writes its single note only when the process was started with the comparison flag;
        /// otherwise it returns without logging anything.
        /// </summary>
        private void CaptureLightingVariants(Camera native, string name)
        {
            // Explicit diagnostic only; normal review must execute the settled Flat output.
            if (!Environment.GetCommandLineArgs().Contains(
                    "--oathfall-lighting-comparison"))
                return;
            Write("LIGHTING prior direct-light controls were same-frame only and remain " +
                  "inconclusive; settled Flat grade comparison is separate");
        }

        /// <summary>
        /// Coroutine that logs a reference lighting sample under the given label once the scene has
        /// had time to settle.
        /// </summary>
        private IEnumerator CaptureVanillaLightingReference(string referenceLabel =
                                                            "vanilla-exit")
        {
            // Four seconds of scaled game time, then the end of that frame, so the logged values
            // are the ones actually used for rendering.
            yield return new WaitForSeconds(4f);
            yield return new WaitForEndOfFrame();
            LogLightingVariant(referenceLabel, "settled-window");
        }

        /// <summary>
        /// Snapshots every child mesh collider's mesh streams and world matrix so that
        /// CheckLivingWeathering can later prove weathering left collision untouched. It must run
        /// before weathering modifies any meshes.
        /// </summary>
        internal static void CaptureLivingCollisionBeforeWeathering(GameObject geometry)
        {
            // Clearing first means a run without validation flags leaves the list empty, and the
            // later collision check then fails rather than reading stale data.
            livingCollisionBefore.Clear();
            string[] args = Environment.GetCommandLineArgs();
            // Both the validation flag and either the host or client flag must be present; for
            // example, "--pantheon-validate --oathfall-client" captures, while
            // "--pantheon-validate" alone does not.
            if (!args.Contains("--pantheon-validate") ||
                (!args.Contains("--oathfall-host") && !args.Contains("--oathfall-client")))
                return;
            // The true argument includes colliders on inactive children. Colliders without a mesh
            // are skipped because they have no streams to compare.
            foreach (MeshCollider collider in geometry.GetComponentsInChildren<MeshCollider>(true))
            {
                Mesh mesh = collider.sharedMesh;
                if (!mesh) continue;
                livingCollisionBefore.Add(new LivingCollisionSnapshot
                {
                    collider = collider, mesh = mesh,
                    matrix = collider.transform.localToWorldMatrix,
                    vertices = mesh.vertices, normals = mesh.normals, uv = mesh.uv,
                    indices = mesh.triangles
                });
            }
        }

        /// <summary>
        /// Runs the full living-stage audit in a fixed order: pads, terrain sources, removed
        /// gliders, route life, regions, groves, shrine, landmarks, water, colony anchoring, points
        /// of interest, weathering and the newt. Each result goes through Check, and POI positions
        /// go through Write.
        /// </summary>
        private void CheckLivingStage()
        {
            GameObject geometry = OathfallPlugin.Geometry;
            Check(geometry, "LIVING owned stage geometry exists");
            if (!geometry) return;
            OathfallPadInfo[] pads = OathfallJumpPads.Pads;
            // Pads registered by OathfallJumpPads are counted directly; any count other than eight
            // is reported with the actual number.
            Check(pads.Length == 8, "LIVING exactly eight native JumpVolumes registered actual=" +
                                    pads.Length);
            CheckOptionalPadsDoNotCaptureWalkingRoutes();
            // FindObjectsOfType searches every loaded scene, so the name match is limited to the
            // geometry's scene. If nothing matches, padRoot is null and every pad's model lookup
            // fails.
            Transform padRoot = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t =>
                t.name == "OathfallNativeJumpPads" && t.gameObject.scene == geometry.scene);
            var padMeshes = new List<Mesh>(); var padMaterials = new List<Material[]>();
            foreach (OathfallPadInfo pad in pads)
            {
                // Each pad's visual model is found by name under the pad root, built from the
                // anchor id plus a fixed suffix.
                Transform model = padRoot ? padRoot.Find(pad.anchor.id + "-NativeGeyserModel") :
                    null;
                MeshFilter[] parts = model ? model.GetComponentsInChildren<MeshFilter>(true) :
                    new MeshFilter[0];
                // The model counts as visual-only when it has exactly two mesh filters and carries
                // no jump volume, collider or network identity; gameplay must live on the pad's
                // own volume and trigger instead.
                bool visualOnly = model && parts.Length == 2 &&
                                  model.GetComponentsInChildren<JumpVolume>(true).Length == 0 &&
                                  model.GetComponentsInChildren<Collider>(true).Length == 0 &&
                                  model.GetComponentsInChildren<NetworkIdentity>(true).Length == 0;
                Check(visualOnly, "LIVING native pad two mesh model only id=" + pad.anchor.id);
                // The volume and trigger must share one object, and the stored velocity must match
                // the volume's within squared distance 0.000001, that is, a difference shorter
                // than 0.001.
                Check(pad.volume && pad.trigger && pad.trigger.isTrigger &&
                      pad.volume.gameObject == pad.trigger.gameObject &&
                      (pad.volume.jumpVelocity - pad.velocity).sqrMagnitude < .000001f,
                      "LIVING native pad gameplay volume retained id=" + pad.anchor.id);
                // Per-part mesh and material checks only run when the two-part shape holds, so
                // indexing parts[0] and parts[1] stays in range.
                if (parts.Length == 2)
                    for (int part = 0; part < 2; part++)
                    {
                        MeshRenderer renderer = parts[part].GetComponent<MeshRenderer>();
                        Check(parts[part].name == "mdlGeyser" && parts[part].sharedMesh &&
                              renderer && renderer.enabled &&
                              renderer.sharedMaterials.All(m => m),
                              "LIVING native pad mesh/material present id=" + pad.anchor.id +
                              " part=" + part);
                        // The first pad with two parts fills the reference lists. For example,
                        // part 0 and part 1 are added and the count reaches 2, so every later
                        // pad's part 0 is compared with padMeshes[0] and its part 1 with
                        // padMeshes[1].
                        if (padMeshes.Count < 2)
                        {
                            padMeshes.Add(parts[part].sharedMesh);
                            padMaterials.Add(renderer ? renderer.sharedMaterials :
                                             new Material[0]);
                        }
                        else
                            Check(parts[part].sharedMesh == padMeshes[part] && renderer &&
                                  renderer.sharedMaterials.SequenceEqual(padMaterials[part]),
                                  "LIVING native pads share native mesh/material references id=" +
                                  pad.anchor.id + " part=" + part);
                    }
            }
            AuditTerrainIntersectionSources(geometry);
            OathfallLivingRegions regions = geometry.GetComponentInChildren<
                OathfallLivingRegions>(true);
            // Two independent traces of the removed gliders are checked: a transform still named
            // for them anywhere under the geometry, including inactive ones, and any loaded mesh
            // asset with their name. FindObjectsOfTypeAll also counts meshes that no scene object
            // references.
            bool flyingGliders = geometry.GetComponentsInChildren<Transform>(true).Any(t =>
                t.name == "Distant-gliders");
            int gliderMeshes = Resources.FindObjectsOfTypeAll<Mesh>().Count(m =>
                m && m.name == "Oathfall-Distant-gliders");
            Check(regions && regions.birds == 0 && !flyingGliders && gliderMeshes == 0,
                  "LIVING removed floating glider artifacts objects=" + flyingGliders +
                  " ownedMeshes=" + gliderMeshes + " declared=" +
                  (regions ? regions.birds : -1));
            OathfallLivingLandmarks landmarks = geometry.GetComponentInChildren<
                OathfallLivingLandmarks>(true);
            OathfallRouteLife routeLife = geometry.GetComponentInChildren<OathfallRouteLife>(true);
            // Route life must hold between 1 and 24 groups with exactly three plants per group;
            // for example, 8 groups require 24 plants.
            Check(routeLife && routeLife.groups > 0 && routeLife.groups <= 24 &&
                  routeLife.plants == routeLife.groups * 3,
                  "LIVING sparse route shoulder colonies actually grounded groups=" +
                  (routeLife ? routeLife.groups : 0));
            // The mesh audit is skipped when route life is missing or empty. The "resources" field
            // is read by reflection, with at most two batches and no colliders allowed.
            if (routeLife && routeLife.groups > 0)
                AuditLivingOwner(routeLife, "resources", routeLife.vertices,
                                 routeLife.triangles, 2, false);
            // Regions need between 1 and 16 colonies, no fronds, seven native plants and one nest
            // per colony; for example, 5 colonies require 35 plants and 5 nests.
            Check(regions && regions.colonies > 0 && regions.colonies <= 16 && regions.fronds == 0 &&
                  regions.nativePlants == regions.colonies * 7 &&
                  regions.nests == regions.colonies,
                  "LIVING regional native plant accounting bounded colonies=" +
                  (regions ? regions.colonies : 0));
            Check(regions && regions.unsupportedNestFits == 0,
                  "LIVING all retained nests fit actual native soil unsupported=" +
                  (regions ? regions.unsupportedNestFits : -1));
            CheckNativeGroves(regions);
            Transform nativeShrine = geometry.transform.Find("OathfallNativeShrine");
            Check(OathfallNativeLandmarkArt.AssetsReady && nativeShrine,
                  "LIVING native weathered shrine actually replaces original jamb/cap/lintel");
            if (nativeShrine)
            {
                MeshFilter[] visibleParts = nativeShrine.GetComponentsInChildren<MeshFilter>();
                MeshCollider[] collisionParts =
                    nativeShrine.GetComponentsInChildren<MeshCollider>();
                // The shrine must have exactly two visible parts and two colliders. Each collider
                // must be enabled, solid, non-convex, and use the same mesh as the MeshFilter on
                // its own object.
                Check(visibleParts.Length == 2 && collisionParts.Length == 2 &&
                      collisionParts.All(c => c.enabled && !c.isTrigger &&
                          !c.convex && c.sharedMesh &&
                          c.GetComponent<MeshFilter>() &&
                          c.sharedMesh == c.GetComponent<MeshFilter>().sharedMesh),
                      "LIVING native shrine preserves two verified original static mesh colliders");
                foreach (MeshFilter part in visibleParts)
                {
                    MeshRenderer renderer = part.GetComponent<MeshRenderer>();
                    // The renderer needs one material per submesh, and every shader must report
                    // that it is supported on the current GPU.
                    Check(renderer && renderer.enabled &&
                          renderer.sharedMaterials.Length == part.sharedMesh.subMeshCount &&
                          renderer.sharedMaterials.All(m => m && m.shader &&
                                                             m.shader.isSupported),
                          "LIVING native shrine original materials renderable " +
                          part.name);
                }
            }
            // Counts are bounded: exactly three landmarks and three clue groups, one to nine
            // critters and one to three cascades. The next check narrows the cascades to exactly
            // three.
            Check(landmarks && landmarks.landmarks == 3 && landmarks.critterCount > 0 &&
                  landmarks.critterCount <= 9 && landmarks.waterfalls > 0 &&
                  landmarks.waterfalls <= 3 && landmarks.clueGroups == 3,
                  "LIVING actual landmark/critter/cascade/clue inventory landmarks=" +
                  (landmarks ? landmarks.landmarks : 0) + " beetles=" +
                  (landmarks ? landmarks.critterCount : 0) + " cascades=" +
                  (landmarks ? landmarks.waterfalls : 0) + " clues=" +
                  (landmarks ? landmarks.clueGroups : 0));
            Check(landmarks && landmarks.RouteFacingCascadeAccepted &&
                  landmarks.waterfalls == 3,
                  "LIVING one route-facing rock seep accepted with native backing/visibility/clearance; three total cascades retained, actual appearance requires native views");
            // Both water surfaces are validated the same way. They are found by name under
            // different owners, so a missing owner yields null components and a failed check.
            foreach (string waterName in new[]{"Still-basin-seeps",
                "Distant-rock-contact-cascades"})
            {
                Transform ownerTransform = waterName == "Still-basin-seeps" ?
                    (regions ? regions.transform : null) :
                    (landmarks ? landmarks.transform : null);
                Transform water = ownerTransform ?
                    ownerTransform.Find(waterName) : null;
                MeshFilter filter = water ? water.GetComponent<MeshFilter>() : null;
                MeshRenderer renderer = water ? water.GetComponent<MeshRenderer>() : null;
                Check(filter && renderer && OathfallWaterSurface.Valid(
                          renderer.sharedMaterial, filter.sharedMesh),
                      "LIVING transparent native depth-fade water owns its material and borrows retained normal texture " +
                      waterName);
            }
            // Passes only when landmarks exist and no child carries the darkening strip's name.
            Check(landmarks && !landmarks.transform.Find(
                      "Rock-contact-waterfall-darkening"),
                  "LIVING opaque waterfall backing strip removed");
            if (regions)
            {
                AuditLivingOwner(regions, "owned", regions.vertices, regions.triangles, 4, false);
                // The colony centres are private, so they are read by reflection. If the field is
                // absent or not a Vector3 sequence, no centres are walked, anchored stays 0, and
                // the comparison with the declared colony count fails.
                FieldInfo field = typeof(OathfallLivingRegions).GetField("colonyCenters",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                IEnumerable<Vector3> centers = field == null ? null :
                    field.GetValue(regions) as IEnumerable<Vector3>;
                int anchored = 0;
                if (centers != null) foreach (Vector3 local in centers)
                    {
                        Vector3 world = regions.transform.TransformPoint(local);
                        Write("LIVING POI kind=grove foot=" + world.ToString("F3"));
                        // Casts from two units above the foot to two units below it, against
                        // world-layer colliders only and ignoring triggers. A hit counts when it
                        // belongs to the stage geometry, its normal's y exceeds 0.9 (a slope under
                        // about 26 degrees), and it lies within 0.08 of the foot height.
                        if (Physics.RaycastAll(world + Vector3.up * 2f, Vector3.down, 4f,
                                               RoR2.LayerIndex.world.mask,
                                               QueryTriggerInteraction.Ignore)
                            .Any(h => h.collider.transform.IsChildOf(geometry.transform) &&
                                      h.normal.y > .9f &&
                                      Mathf.Abs(h.point.y - world.y) < .08f))
                            anchored++;
                    }
                // Every declared colony must find support; one floating or buried colony out of
                // five gives supported=4 declared=5.
                Check(anchored == regions.colonies,
                      "LIVING actual colony anchors revalidated against current native support triangles supported=" +
                      anchored + " declared=" + regions.colonies);
            }
            if (landmarks)
            {
                // Landmarks allow up to nine batches. The true flag requires exactly three hard
                // mesh colliders instead of none.
                AuditLivingOwner(landmarks, "resources", landmarks.vertices, landmarks.triangles,
                                 9, true);
                OathfallLandmarkStoneSurface surface = geometry.GetComponent<
                    OathfallLandmarkStoneSurface>();
                // An absent surface component leaves this false, so the short-circuit stops the
                // next Check before surface.Verified is read.
                bool stoneVerified = surface;
                if (surface)
                {
                    // Any exception from the audit is logged and marks the stone unverified.
                    // Resource collection still runs afterwards so polishAssets gets the surface's
                    // assets either way.
                    try { surface.AuditCurrent(); }
                    catch (Exception e)
                    {
                        stoneVerified = false;
                        Write("LIVING cathedral stone invariant failure " + e);
                    }
                    surface.CollectOwnedResources(polishAssets);
                }
                Check(stoneVerified && surface.Verified,
                "LIVING cathedral slab exact geometry/collider/other faces retained; owned native stone UV/material instance audited");
                // The logged foot is the bottom centre of each collider's world bounds: centre x
                // and z at the minimum y.
                foreach (MeshCollider collider in landmarks.GetComponentsInChildren<MeshCollider>())
                    Write("LIVING POI kind=landmark name=" + collider.name + " foot=" +
                      new Vector3(collider.bounds.center.x, collider.bounds.min.y,
                                   collider.bounds.center.z).ToString("F3"));
            }
            // Pad feet are the anchor origins, logged at three decimals like the other POI lines.
            foreach (OathfallPadInfo pad in pads)
                Write("LIVING POI kind=pad name=" + pad.anchor.id + " foot=" +
                      pad.anchor.origin.ToString("F3"));
            // Weathering and the newt are checked last, after every structural check above.
            CheckLivingWeathering(geometry);
            CheckLivingNewt(geometry);
            Write("LIVING structural checks do not establish visual quality, actual purchase, portal spawn, multiplayer arrival, motion visibility or measured performance");
        }

        /// <summary>
        /// Reads the owner's private asset list by field name and totals vertices and triangles
        /// over its child mesh filters, compared against the owner's declared counts. It also
        /// checks finiteness, index range, asset tracking, the absence of runtime objects and
        /// collider shape, then merges the assets into polishAssets.
        /// </summary>
        private void AuditLivingOwner(MonoBehaviour owner, string fieldName, int declaredVertices,
                                      int declaredTriangles, int batchLimit, bool hardLandmarks)
        {
            FieldInfo resources = owner.GetType().GetField(fieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            // A missing field, or a value that is not a sequence of Unity objects, becomes an
            // empty array, which later fails the assets.Length > 0 check.
            Object[] assets = resources == null ? new Object[0] :
                (resources.GetValue(owner) as IEnumerable<Object> ?? new Object[0]).ToArray();
            MeshFilter[] filters = owner.GetComponentsInChildren<MeshFilter>(true);
            int vertices = 0, triangles = 0;
            bool finite = true, tracked = true;
            foreach (MeshFilter filter in filters)
            {
                Mesh mesh = filter.sharedMesh;
                // A filter without a mesh marks the owner non-finite but does not stop the totals
                // for the remaining filters.
                if (!mesh) { finite = false; continue; }
                vertices += mesh.vertexCount;
                // Triangle count is the index count divided by three; for example, 36 indices give
                // 12 triangles.
                triangles += mesh.triangles.Length / 3;
                // Each mesh needs 1 to 54000 vertices, and every position, normal and UV component
                // must pass LivingFinite.
                finite &= mesh.vertexCount > 0 && mesh.vertexCount <= 54000 &&
                          mesh.vertices.All(LivingFinite) && mesh.normals.All(LivingFinite) &&
                          mesh.uv.All(v => LivingFinite(v.x) && LivingFinite(v.y));
                finite &= mesh.triangles.All(i => i >= 0 && i < mesh.vertexCount);
                // The mesh that OathfallLandmarkStoneSurface.BeforeSurface reports for this filter
                // must appear among the owner's assets, as must every material it reports for the
                // renderer.
                Mesh beforeStoneSurface = OathfallLandmarkStoneSurface.BeforeSurface(filter);
                tracked &= assets.Contains(beforeStoneSurface);
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                Material[] beforeStoneMaterials = OathfallLandmarkStoneSurface
                    .BeforeSurfaceMaterials(renderer);
                tracked &= renderer && beforeStoneMaterials != null &&
                           beforeStoneMaterials.All(m => m && assets.Contains(m));
                // A material with a _MainTex property must also have that texture tracked, so the
                // albedo is owned as well.
                if (beforeStoneMaterials != null) foreach (Material m in beforeStoneMaterials)
                        if (m && m.HasProperty("_MainTex"))
                            tracked &= assets.Contains(m.GetTexture("_MainTex"));
            }
            Check(filters.Length > 0 && filters.Length <= batchLimit && finite &&
                  vertices == declaredVertices && triangles == declaredTriangles,
                  "LIVING actual finite mesh streams match owner budget owner=" + owner.name +
                  " batches=" + filters.Length + " vertices=" + vertices + " triangles=" +
                  triangles);
            Check(tracked && assets.Length > 0 && assets.All(o => o),
                  "LIVING generated meshes/material/albedo tracked by scene owner=" + owner.name);
            Check(owner.GetComponentsInChildren<NetworkIdentity>(true).Length == 0 &&
                  owner.GetComponentsInChildren<ParticleSystem>(true).Length == 0 &&
                  owner.GetComponentsInChildren<Light>(true).Length == 0,
                  "LIVING cosmetic owner has no network objects/particles/lights owner=" +
                  owner.name);
            Collider[] owned = owner.GetComponentsInChildren<Collider>(true);
            // In hard-landmark mode, exactly three colliders are required. Each must be a
            // MeshCollider whose mesh is the BeforeSurface mesh of its own filter; in any other
            // mode, the owner must have no colliders at all.
            bool collisionOk = hardLandmarks ? owned.Length == 3 && owned.All(c =>
                c is MeshCollider && ((MeshCollider)c).sharedMesh ==
                OathfallLandmarkStoneSurface.BeforeSurface(c.GetComponent<MeshFilter>())) :
                owned.Length == 0;
            Check(collisionOk, "LIVING collision follows hard landmark silhouettes only owner=" +
                               owner.name + " colliders=" + owned.Length);
            // Assets are appended without duplicates, so an asset shared by several owners appears
            // in polishAssets once.
            foreach (Object asset in assets)
                if (asset && !polishAssets.Contains(asset)) polishAssets.Add(asset);
        }

        /// <summary>
        /// Compares every weathered mesh with its pre-weathering mesh, then compares the collider
        /// snapshots with the current collider meshes, and finally empties the snapshot list.
        /// </summary>
        private void CheckLivingWeathering(GameObject geometry)
        {
            int changed = 0; bool notGeometry = true, masks = true;
            int compared = 0;
            foreach (MeshFilter filter in geometry.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only filters whose mesh was replaced are compared. A missing before or after
                // mesh, or the same mesh object on both sides, is skipped and not counted.
                Mesh before = OathfallRoutePresentation.BeforeWeathering(filter);
                Mesh after = filter.sharedMesh;
                if (!before || !after || before == after) continue;
                compared++;
                // Weathering may change only vertex colours: positions, normals, UVs and submesh
                // count must be equal element by element.
                notGeometry &= before.vertices.SequenceEqual(after.vertices) &&
                               before.normals.SequenceEqual(after.normals) &&
                               before.uv.SequenceEqual(after.uv) &&
                               before.subMeshCount == after.subMeshCount;
                // Iterating to the smaller submesh count avoids GetTriangles on a missing index;
                // unequal counts already clear notGeometry above.
                for (int submesh = 0; submesh < Math.Min(before.subMeshCount,
                                                          after.subMeshCount); submesh++)
                    notGeometry &= before.GetTriangles(submesh).SequenceEqual(
                        after.GetTriangles(submesh));
                Color[] beforeColors = before.colors;
                Color[] afterColors = after.colors;
                // The colour array must have one entry per vertex, so an uncoloured weathered mesh
                // fails the mask check.
                masks &= afterColors.Length == after.vertexCount;
                for (int i = 0; i < afterColors.Length; i++)
                {
                    Color c = afterColors[i];
                    // Each colour is a blend mask: non-negative RGB summing to 1 within 0.0001,
                    // with alpha 1. For example, (0.5, 0.3, 0.2, 1) passes, while (0.6, 0.6, 0, 1)
                    // sums to 1.2 and fails.
                    masks &= LivingFinite(c.r) && LivingFinite(c.g) && LivingFinite(c.b) &&
                             c.r >= 0f && c.g >= 0f && c.b >= 0f &&
                             Mathf.Abs(c.r + c.g + c.b - 1f) < .0001f && Mathf.Abs(c.a - 1f) < .0001f;
                    // A vertex counts as changed only when the before mesh has a colour at that
                    // index and it differs. If the before mesh has no colours, nothing is counted
                    // and the changed > 0 check fails.
                    if (i < beforeColors.Length && !c.Equals(beforeColors[i])) changed++;
                }
            }
            Check(compared > 0 && changed > 0 && masks,
                  "LIVING weather masks finite normalized and actually modified meshes=" + compared +
                  " changedVertices=" + changed);
            Check(compared > 0 && notGeometry,
                  "LIVING weather preserves exact positions normals UVs and all submesh indices against BeforeWeathering");
            // An empty baseline starts this at false, so the check fails when no capture ran
            // rather than passing with nothing compared.
            bool collisionUnchanged = livingCollisionBefore.Count > 0;
            foreach (LivingCollisionSnapshot snapshot in livingCollisionBefore)
                collisionUnchanged &= snapshot.collider && snapshot.mesh &&
                    snapshot.collider.sharedMesh == snapshot.mesh &&
                    snapshot.collider.transform.localToWorldMatrix.Equals(snapshot.matrix) &&
                    snapshot.vertices.SequenceEqual(snapshot.mesh.vertices) &&
                    snapshot.normals.SequenceEqual(snapshot.mesh.normals) &&
                    snapshot.uv.SequenceEqual(snapshot.mesh.uv) &&
                    snapshot.indices.SequenceEqual(snapshot.mesh.triangles);
            Check(collisionUnchanged,
                  "LIVING weather collision exact before/after reference transform and streams unchanged baselineColliders=" +
                  livingCollisionBefore.Count);
            // Clearing here means a later validation pass must take a fresh capture instead of
            // comparing against colliders from this run.
            livingCollisionBefore.Clear();
        }
    }
}
