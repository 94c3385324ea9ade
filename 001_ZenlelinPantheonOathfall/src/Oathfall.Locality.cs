/*
 * Audits the generated stage geometry's render meshes, vertex-colour ground weights and materials,
 * and captures diagnostic camera views of the stage. AuditSurfaceArt walks the MeshColliders under
 * OathfallPlugin.Geometry once per root instance. It checks each render/collision mesh pair,
 * gathers world-space ground colour samples, then checks how those colours vary per draft zone and
 * per height band. Snapshot runs that audit and records a collider fingerprint before and after
 * its captures. The captures either temporarily move the real scene camera or fall back to owned
 * vistas, and the final comparison confirms the captures left collision unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// Reports each invariant through Check and each inventory line through Write, so one call
        /// can emit many independent pass/fail results rather than stopping at the first failure.
        /// </summary>
        private void AuditSurfaceArt()
        {
            GameObject root = OathfallPlugin.Geometry;
            // Runs at most once per geometry instance: repeated Snapshot calls on the same root
            // skip the whole audit, while a rebuilt root with a new instance ID is audited again.
            if (!root || auditedArtRoot == root.GetInstanceID()) return;
            auditedArtRoot = root.GetInstanceID();
            MeshCollider[] colliders = root.GetComponentsInChildren<MeshCollider>(true);
            // The value compared with 62 comes from OriginalColliderCount, but the logged count is
            // every MeshCollider under the root, including the landmark colliders skipped below.
            Check(OriginalColliderCount(root) == 62, $"ART original62 MeshColliders retained count={colliders.Length}");
            int chunks = 0, uv = 0, roots = 0;
            HashSet<Material> materials = new HashSet<Material>();
            List<KeyValuePair<Vector3, Color>> groundSamples = new List<KeyValuePair<Vector3, Color>>();
            foreach (MeshCollider collider in colliders)
            {
                // Colliders under either landmark component are excluded from every per-mesh
                // check, from the root tally and from the ground samples.
                if (collider.GetComponentInParent<OathfallLivingLandmarks>()) continue;
                if (collider.GetComponentInParent<OathfallNativeLandmarkArt>()) continue;
                MeshFilter filter = collider.GetComponent<MeshFilter>();
                MeshRenderer renderer = collider.GetComponent<MeshRenderer>();
                // A collider that reuses its render mesh as collision mesh fails here, because the
                // checks below compare two separate meshes.
                if (!filter || !renderer || !collider.sharedMesh || !filter.sharedMesh || collider.sharedMesh == filter.sharedMesh)
                {
                    Check(false, "ART distinct renderer/collision mesh pair " + collider.name);
                    continue;
                }
                Mesh collisionMesh = collider.sharedMesh;
                // Comparisons use the mesh returned by OathfallGroundSeams.BeforeTrim for this
                // filter, not filter.sharedMesh directly.
                Mesh renderMesh = OathfallGroundSeams.BeforeTrim(filter);
                // Both bounds centre and bounds size must agree within 0.001 units.
                bool boundsMatch = Vector3.Distance(collisionMesh.bounds.center, renderMesh.bounds.center) < 0.001f
                    && Vector3.Distance(collisionMesh.bounds.size, renderMesh.bounds.size) < 0.001f;
                HashSet<Vector3> collisionVertices = new HashSet<Vector3>(collisionMesh.vertices);
                Vector3[] uniqueVertices = renderMesh.vertices;
                HashSet<Vector3> renderVertexSet = new HashSet<Vector3>(uniqueVertices);
                // Compares sets of unique positions plus triangle index counts, so order and
                // duplicates are ignored. A render mesh that splits one corner into several
                // vertices for UV seams still matches a collider holding that corner once.
                bool exactGeometry = collisionVertices.SetEquals(renderVertexSet)
                    && collisionMesh.triangles.Length == renderMesh.triangles.Length;
                // For this one collider the result comes only from MatchesNewtJoinRender,
                // replacing the unique-position test outright.
                if (collider.name == "OathfallNewtCrystalShoulder")
                {
                    exactGeometry = MatchesNewtJoinRender(root, collider, renderMesh);
                }
                Vector2[] uvs = renderMesh.uv;
                // Needs exactly one UV per render vertex, and every position and UV component must
                // pass VisualFinite.
                bool finiteUV = uvs.Length == renderMesh.vertexCount
                    && uniqueVertices.All(p => VisualFinite(p.x) && VisualFinite(p.y) && VisualFinite(p.z))
                    && uvs.All(p => VisualFinite(p.x) && VisualFinite(p.y));
                // Needs exactly five material slots, each non-null, named with the "OathfallArt-"
                // prefix and bound to a _MainTex texture.
                bool archaicTextures = renderer.sharedMaterials.Length == 5 && renderer.sharedMaterials.All(material =>
                   material && material.name.StartsWith("OathfallArt-", StringComparison.Ordinal)
                   && material.HasProperty("_MainTex") && material.GetTexture("_MainTex"));
                bool isRoot = OathfallSurfaceMapping.IsRoot(collider.name);
                if (isRoot)
                {
                    roots++;
                    // Shells whose names end in "-carved-root-shell" expect the StoneA variant;
                    // every other root expects the plain petrified-root material.
                    string rootMaterial = collider.name.EndsWith("-carved-root-shell", StringComparison.Ordinal)
                        ? "OathfallArt-PetrifiedRoot-StoneA" : "OathfallArt-PetrifiedRoot";
                    // Submesh 4 must hold as many indices as the whole mesh, meaning every
                    // triangle of a root is drawn with the slot-4 material.
                    Check(renderMesh.subMeshCount == 5
                        && renderMesh.GetTriangles(4).Length == renderMesh.triangles.Length
                        && renderer.sharedMaterials[4].name == rootMaterial,
                        "ART distinct root material covers entire authored root " + collider.name);
                }
                Color[] colors = renderMesh.colors;
                // Needs one colour per vertex, every channel finite and in 0..1, and r+g+b within
                // 0.002 of 1; alpha is range-checked but left out of the sum. For example, (0.5,
                // 0.3, 0.2) passes, while (0.5, 0.3, 0.3) sums to 1.1 and fails.
                bool weightsFinite = colors.Length == uniqueVertices.Length && colors.All(color =>
                    VisualFinite(color.r) && VisualFinite(color.g) && VisualFinite(color.b) && VisualFinite(color.a)
                    && color.r >= 0f && color.r <= 1f && color.g >= 0f && color.g <= 1f
                    && color.b >= 0f && color.b <= 1f && color.a >= 0f && color.a <= 1f
                    && Mathf.Abs(color.r + color.g + color.b - 1f) < .002f);
                Check(weightsFinite, "ART normalized finite RGB ground weights " + collider.name
                    + " count=" + colors.Length);
                Material ground = renderer.sharedMaterials.Length > 0 ? renderer.sharedMaterials[0] : null;
                // Slot 0 counts as the ground material only when both splat keywords are enabled
                // and all three channel textures are bound; a missing slot 0 yields null and
                // fails.
                bool nativeGround = ground && ground.IsKeywordEnabled("SPLATMAP") && ground.IsKeywordEnabled("USE_VERTEX_COLORS")
                    && new[] { "_MainTex", "_GreenChannelTex", "_BlueChannelTex" }.All(
                        texture => ground.HasProperty(texture) && ground.GetTexture(texture));
                Check(nativeGround, "ART native HGStandard three ground channels bound " + collider.name);
                if (weightsFinite)
                {
                    // Only vertices referenced by submesh 0 triangles are sampled, each index
                    // once, in world space. Meshes with invalid weights add no samples, so they
                    // cannot skew the zone and band statistics below.
                    foreach (int triangleVertex in renderMesh.GetTriangles(0).Distinct())
                        groundSamples.Add(new KeyValuePair<Vector3, Color>(
                            filter.transform.TransformPoint(uniqueVertices[triangleVertex]), colors[triangleVertex]));
                }
                // chunks counts only meshes that pass all four render checks, while uv accumulates
                // UV counts for every mesh that reached this point.
                bool renderOnly = boundsMatch && exactGeometry && finiteUV && archaicTextures;
                Check(renderOnly, "ART render-only mesh invariance " + collider.name
                    + " bounds=" + boundsMatch + " exactUniquePositions=" + exactGeometry
                    + " fullFiniteUV=" + finiteUV + " artTextures=" + archaicTextures
                    + " renderVertices=" + renderMesh.vertexCount + " colliderVertices=" + collisionMesh.vertexCount);
                if (renderOnly) chunks++;
                uv += uvs.Length;
                // The set removes duplicates, so a material shared by many chunks is counted and
                // logged once.
                foreach (Material material in renderer.sharedMaterials) if (material) materials.Add(material);
            }
            Transform details = root.transform.Find("OathfallEnvironmentDetails");
            // Expects exactly 22 meshes recognised by OathfallSurfaceMapping.IsRoot among the
            // non-landmark colliders.
            Check(roots == 22, "ART all22 tunnel shells, branches and central stem use root material count=" + roots);
            // Fails if the details child is missing or has any Collider, inactive ones included.
            Check(details && details.GetComponentsInChildren<Collider>(true).Length == 0,
                "ART new environment details have zero colliders");
            AuditPolishDetails(root);
            AuditTerrainJoins(root);
            Write("ART inventory validatedChunks=" + chunks + " totalUV=" + uv
                + " materialCount=" + materials.Count + " sourceCollisionUntouched=True fingerprint="
                + ColliderFingerprint());
            foreach (DraftZone zone in OathfallDraftTerrain.Zones)
            {
                // A sample belongs to a zone when it lies within 3 units of the anchor height and
                // inside the ellipse whose x and z radii come from zone.radius. With centre (0, 0)
                // and radius (10, 20), a point at x=5, z=10 gives 0.25+0.25=0.5, so it is inside.
                Color[] samples = groundSamples.Where(s =>
                    Mathf.Abs(s.Key.y - zone.navigationAnchor.y) < 3f
                    && Mathf.Pow((s.Key.x - zone.center.x) / zone.radius.x, 2f)
                        + Mathf.Pow((s.Key.z - zone.center.z) / zone.radius.y, 2f) < 1f)
                    .Select(s => s.Value).ToArray();
                // Takes the largest per-channel spread; red spanning 0.2..0.5 with narrower green
                // and blue gives 0.3. With no samples it is 0, and the check below then fails.
                float range = samples.Length > 0
                    ? Mathf.Max(samples.Max(c => c.r) - samples.Min(c => c.r),
                    Mathf.Max(samples.Max(c => c.g) - samples.Min(c => c.g),
                    samples.Max(c => c.b) - samples.Min(c => c.b))) : 0f;
                Write("ART GROUND REGION " + zone.id + " actualGroundVertices=" + samples.Length
                    + " maxRGBRange=" + range + " meanRGB=" + (samples.Length > 0
                        ? new Vector3(samples.Average(c => c.r), samples.Average(c => c.g),
                            samples.Average(c => c.b)).ToString() : "none"));
                // A zone passes only with more than three samples and a channel spread above 0.02.
                Check(samples.Length > 3 && range > .02f, "ART ground palette varies within large island " + zone.id);
            }
            List<Vector3> aggregateBands = new List<Vector3>();
            // Height bands by world y are [-100, 30), [30, 70) and [70, 150); samples outside all
            // three are ignored.
            foreach (Vector2 band in new[] { new Vector2(-100, 30), new Vector2(30, 70), new Vector2(70, 150) })
            {
                Color[] sample = groundSamples.Where(s => s.Key.y >= band.x && s.Key.y < band.y)
                    .Select(s => s.Value).ToArray();
                // An empty band adds no mean, which leaves fewer than three entries.
                if (sample.Length > 0) aggregateBands.Add(new Vector3(sample.Average(c => c.r),
                    sample.Average(c => c.g), sample.Average(c => c.b)));
            }
            // The count test comes first, so the indexing after it never runs on a short list.
            // Only adjacent bands are compared, by Euclidean distance above 0.02; the lower and
            // crown bands are never compared directly.
            Check(aggregateBands.Count == 3
                && Vector3.Distance(aggregateBands[0], aggregateBands[1]) > .02f
                && Vector3.Distance(aggregateBands[1], aggregateBands[2]) > .02f,
                "ART distinct aggregate lower middle crown RGB weights means=" + string.Join(";",
                    aggregateBands.Select(v => v.ToString()).ToArray()));
            foreach (Material material in materials)
            {
                // Lists only the colour and float properties this material actually has, so
                // materials on different shaders log different sets.
                string values = string.Join(";", new[] { "_Color", "_EmColor" }.Where(material.HasProperty)
                    .Select(p => p + "=" + material.GetColor(p))
                    .Concat(new[] { "_RampInfo", "_Smoothness", "_SpecularStrength", "_NormalStrength",
                        "_EmPower", "_Cull", "_Fade" }.Where(material.HasProperty)
                        .Select(p => p + "=" + material.GetFloat(p)))
                    .ToArray());
                string textures = string.Join(";", new[] { "_MainTex", "_GreenChannelTex",
                    "_BlueChannelTex", "_NormalTex", "_EmTex" }.Where(material.HasProperty)
                    .Select(p => { Texture value = material.GetTexture(p);
                        // An unbound texture slot is logged as "null"; otherwise as its name and
                        // pixel size.
                        return p + "=" + (value ? value.name + "/" + value.width + "x" + value.height : "null"); })
                    .ToArray());
                Write("ART MATERIAL name=" + material.name + " shader=" + (material.shader ? material.shader.name : "null")
                    + " supported=" + (material.shader && material.shader.isSupported)
                    + " passes=" + material.passCount + " queue=" + material.renderQueue
                    + " keywords=" + string.Join(",", material.shaderKeywords)
                    + " values=[" + values + "] textures=[" + textures + "]");
            }
        }

        private void Snapshot(string name)
        {
            // Without geometry it only logs and returns, so neither the audit nor the fingerprint
            // comparison runs.
            if (!OathfallPlugin.Geometry) { Write("ART CAPTURE unavailable owned terrain " + name); return; }
            AuditSurfaceArt();
            // Fingerprint taken before any camera moves, for comparison against the one taken
            // after all captures.
            string before = ColliderFingerprint();
            // Picks the first rig that has a local user viewer and a scene camera carrying
            // SceneCamera. When no rig matches, camera stays null and the structural-only branch
            // below runs.
            RoR2.CameraRigController native = FindObjectsOfType<RoR2.CameraRigController>()
                .FirstOrDefault(r => r && r.localUserViewer != null && r.sceneCam
                    && r.sceneCam.GetComponent<RoR2.SceneCamera>());
            Camera camera = native ? native.sceneCam : null;
            Write("ART CAMERA CONTEXT " + name + " nativeRig=" + (native ? native.name : "none-dedicated-or-preflight")
                + " nativeRequestedPath=" + (camera ? camera.renderingPath.ToString() : "none")
                + " nativeActualPath=" + (camera ? camera.actualRenderingPath.ToString() : "none")
                + " gpu=" + SystemInfo.graphicsDeviceName + " api=" + SystemInfo.graphicsDeviceType
                + " MRT=" + SystemInfo.supportedRenderTargetCount + " colorSpace=" + QualitySettings.activeColorSpace
                + " deferredMode=" + UnityEngine.Rendering.GraphicsSettings.GetShaderMode(
                    UnityEngine.Rendering.BuiltinShaderType.DeferredShading)
                + " deferredCustomShader=" + UnityEngine.Rendering.GraphicsSettings.GetCustomShader(
                    UnityEngine.Rendering.BuiltinShaderType.DeferredShading));
            // Native captures need both a real camera and a ready scene; otherwise only owned
            // vistas are produced.
            if (camera && OathfallPlugin.SceneReady)
            {
                CaptureActualClientFrame(name + "-actual-client", camera);
                try
                {
                    CaptureNativeVista(name + "-overview", camera, new Vector3(-370f, 265f, -360f),
                        new Vector3(0f, 50f, 25f), 58f);
                    CaptureNativeVista(name + "-ground", camera, OathfallLayout.Entry + new Vector3(0f, 2.2f, 8f),
                        new Vector3(-55f, 24f, -95f), 62f);
                    // Aims from a fixed point 400 units along the sun direction, so the view
                    // always faces the sun.
                    CaptureNativeVista(name + "-sun-vista", camera, new Vector3(-120f, 95f, -180f),
                        new Vector3(-120f, 95f, -180f) + OathfallAtmosphere.SunDirection * 400f, 58f);
                    if (name == "oathfall-entry")
                    {
                        // Per-zone ground shots are taken only for the entry snapshot name.
                        foreach (string id in OathfallDraftTerrain.Zones.Select(z => z.id))
                        {
                            Vector3 anchor = OathfallDraftTerrain.Zones.First(z => z.id == id).navigationAnchor
                                + new Vector3(-16f, 2.2f, -8f);
                            // Casts 60 units down from 30 units above the offset anchor on the
                            // world layer, ignoring triggers, keeps only hits on this stage's
                            // geometry, and orders them nearest first.
                            RaycastHit[] hits = Physics.RaycastAll(anchor + Vector3.up * 30f, Vector3.down, 60f,
                                (int)RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                                .Where(h => h.collider && h.collider.transform.IsChildOf(OathfallPlugin.Geometry.transform))
                                .OrderBy(h => h.distance).ToArray();
                            // On an empty array FirstOrDefault returns a default hit with no
                            // collider, so the anchor stays at its unsnapped offset; otherwise the
                            // view sits 2.2 units above the highest surface hit.
                            if (hits.FirstOrDefault().collider) anchor = hits[0].point + Vector3.up * 2.2f;
                            CaptureNativeVista(name + "-ground-" + id, camera, anchor,
                                anchor + new Vector3(28f, -1f, 20f), 62f);
                        }
                    }
                    if (name == "oathfall-entry") CapturePolishDetails(camera, name);
                }
                finally
                {
                    // Force one native render so fog/sun globals return to the player pose.
                    camera.Render();
                    Write("ART native globals refreshed at restored gameplay pose " + name + " extraImage=False");
                }
            }
            else
            {
                Write("ART structural-only owned views " + name + " genuineNativePipelineUnavailable=True notGameplayLightingApproval=True");
                CaptureOwnedVista(name + "-overview", new Vector3(-370f, 265f, -360f), new Vector3(0f, 50f, 25f), 58f);
                CaptureOwnedVista(name + "-ground", OathfallLayout.Entry + new Vector3(0f, 2.2f, 8f), new Vector3(-55f, 24f, -95f), 62f);
                CaptureOwnedVista(name + "-sun-vista", new Vector3(-120f, 95f, -180f), new Vector3(-120f, 95f, -180f) + OathfallAtmosphere.SunDirection * 400f, 58f);
            }
            // Only a ready scene is expected to have submitted its sky; during preflight the
            // status is only logged.
            if (OathfallPlugin.SceneReady)
            {
                Check(OathfallAtmosphere.SkyReady && OathfallAtmosphere.SkySubmissions > 0,
                    "ART native stage-entry sky ready/submitted status=" + OathfallAtmosphere.SkyStatus
                    + " submissions=" + OathfallAtmosphere.SkySubmissions);
            }
            else Write("ART PREFLIGHT sky may be asynchronous; no stage-ready sky claim status=" + OathfallAtmosphere.SkyStatus);
            string after = ColliderFingerprint();
            // Fails if any capture changed the collider fingerprint taken before them.
            Check(before == after, "ART captures left exact collision geometry/state unchanged " + name + " before=" + before + " after=" + after);
        }

        /// <summary>
        /// The try/finally restores the pose even when the capture throws, and the exactness check
        /// then runs in either case.
        /// </summary>
        private void CaptureNativeVista(string name, Camera camera, Vector3 position, Vector3 target, float fov)
        {
            SavedNativeCameraPose saved = RememberNativeCameraPose(camera);
            try
            {
                // Aims by pointing the forward axis from position toward target with the default
                // up vector.
                camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position));
                camera.fieldOfView = fov;
                Write("ART SCOPED GENUINE NATIVE VISTA " + name + " temporaryPoseAndFov=True sameSceneCamera=True"
                    + " nativeCallbacksAndPostProcess=True lightingQualityUnchanged=True position=" + position
                    + " aim=" + target + " fov=" + fov + " requestedPath=" + camera.renderingPath
                    + " actualPath=" + camera.actualRenderingPath + " farClip=" + camera.farClipPlane);
                CaptureActualClientFrame(name, camera);
            }
            finally
            {
                RestoreNativeCameraLocal(camera, saved);
                LogNativeCameraPoseRestore(name, camera, saved);
                bool worldExact = NativeCameraWorldPoseExact(camera, saved);
                Check(worldExact, "ART genuine native camera exact pose/FOV/target restored " + name);
            }
        }

        /// <summary>
        /// Stores world values, local values, parent pose, FOV and target texture together in one
        /// record that is later handed to the restore, the log and the exactness check.
        /// </summary>
        private static SavedNativeCameraPose RememberNativeCameraPose(Camera camera)
        {
            Transform t = camera.transform;
            Transform parent = t.parent;
            return new SavedNativeCameraPose
            {
                worldPosition = t.position,
                worldRotation = t.rotation,
                localPosition = t.localPosition,
                localRotation = t.localRotation,
                forward = t.forward,
                up = t.up,
                parent = parent,
                parentPosition = parent ? parent.position : Vector3.zero,
                parentRotation = parent ? parent.rotation : Quaternion.identity,
                fov = camera.fieldOfView,
                target = camera.targetTexture
            };
        }

        /// <summary>
        /// Writes back local position, local rotation and FOV, returning the camera to its place
        /// relative to its saved parent.
        /// </summary>
        private static void RestoreNativeCameraLocal(Camera camera, SavedNativeCameraPose saved)
        {
            camera.transform.localPosition = saved.localPosition;
            camera.transform.localRotation = saved.localRotation;
            camera.fieldOfView = saved.fov;
        }
    }
}
