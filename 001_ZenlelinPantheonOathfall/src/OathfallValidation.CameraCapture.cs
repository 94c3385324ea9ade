/*
 * Renders diagnostic frames, reads them back to check them and save them as PNGs, logs camera pose
 * state, and audits a replacement floor mesh against the original it extends. Frames come from a
 * temporary owned camera (CaptureOwnedVista) or from an existing client camera
 * (CaptureActualClientFrame). Both feed SaveCompletedFrame, which needs a created offscreen render
 * target and bounded size. It writes a PNG under the BepInEx root and runs Check on pixel variety,
 * plus an orange-sun probe for some native captures. AuditWestRootBanks checks the replacement
 * mesh's ownership, exact data and topology, and registers the replacement in polishAssets. Each
 * result goes to the shared Write/Check log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;

namespace Zenlelin.Pantheon.Oathfall {
    internal sealed partial class OathfallValidation : MonoBehaviour {
        /// <summary>
        /// Uses Equals rather than ==, because Unity's Vector3 and Quaternion == allow a small
        /// tolerance while Equals compares components exactly. Any float drift in position,
        /// rotation or FOV fails the test, as does a changed render target or parent.
        /// </summary>
        private static bool NativeCameraWorldPoseExact(Camera camera, SavedNativeCameraPose saved) {
            return camera.transform.position.Equals(saved.worldPosition) &&
                camera.transform.rotation.Equals(saved.worldRotation) &&
                camera.fieldOfView.Equals(saved.fov) &&
                camera.targetTexture == saved.target &&
                camera.transform.parent == saved.parent;
        }

        /// <summary>
        /// The invariant culture keeps the decimal point a dot, so commas only separate components.
        /// "R" round-trips each float, so tiny drifts that Equals would catch show up in the text.
        /// </summary>
        private static string PoseVector(Vector3 v) {
            return string.Format(
                CultureInfo.InvariantCulture,
                "({0:R},{1:R},{2:R})",
                v.x,
                v.y,
                v.z);
        }

        private static string PoseQuaternion(Quaternion q) {
            return string.Format(
                CultureInfo.InvariantCulture,
                "({0:R},{1:R},{2:R},{3:R})",
                q.x,
                q.y,
                q.z,
                q.w);
        }

        /// <summary>
        /// Only logs; it changes nothing. Three lines compare the camera's current transform,
        /// parent, FOV and target with the saved pose in world and local space, each with before,
        /// after and delta values.
        /// </summary>
        private void LogNativeCameraPoseRestore(
            string label,
            Camera camera,
            SavedNativeCameraPose saved) {
            Transform t = camera.transform;
            Transform parent = t.parent;
            Write(
                "ART CAMERA RESTORE POSITION " + label +
                " worldEqual=" +
                    t.position.Equals(saved.worldPosition) +
                " worldBefore=" + PoseVector(saved.worldPosition) +
                " worldAfter=" + PoseVector(t.position) +
                " worldDelta=" + PoseVector(t.position - saved.worldPosition) +
                " localEqual=" + t.localPosition.Equals(saved.localPosition) +
                " localBefore=" + PoseVector(saved.localPosition) +
                " localAfter=" + PoseVector(t.localPosition) +
                " localDelta=" +
                    PoseVector(t.localPosition - saved.localPosition));
            Write(
                "ART CAMERA RESTORE ROTATION " + label +
                " worldEqual=" +
                    t.rotation.Equals(saved.worldRotation) +
                " worldBefore=" +
                    PoseQuaternion(saved.worldRotation) +
                " worldAfter=" + PoseQuaternion(t.rotation) +
                " localEqual=" +
                    t.localRotation.Equals(saved.localRotation) +
                " localBefore=" +
                    PoseQuaternion(saved.localRotation) +
                " localAfter=" + PoseQuaternion(t.localRotation) +
                " forwardBefore=" + PoseVector(saved.forward) +
                " forwardAfter=" + PoseVector(t.forward) +
                " forwardDelta=" +
                    PoseVector(t.forward - saved.forward) +
                " upBefore=" + PoseVector(saved.up) +
                " upAfter=" + PoseVector(t.up) +
                " upDelta=" +
                    PoseVector(t.up - saved.up));
            // A missing parent or target logs instance ID 0. A missing parent is compared as if at
            // the origin with identity rotation, so the deltas stay printable instead of throwing.
            Write(
                "ART CAMERA RESTORE STATE " + label +
                " parentEqual=" + (parent == saved.parent) +
                " parentBefore=" +
                    (saved.parent ?
                        saved.parent.GetInstanceID() :
                        0) +
                " parentAfter=" +
                    (parent ? parent.GetInstanceID() : 0) +
                " parentWorldPositionDelta=" +
                    PoseVector((parent ?
                        parent.position :
                        Vector3.zero) - saved.parentPosition) +
                " parentWorldRotationBefore=" +
                    PoseQuaternion(saved.parentRotation) +
                " parentWorldRotationAfter=" +
                    PoseQuaternion(parent ?
                        parent.rotation :
                        Quaternion.identity) +
                " fovEqual=" + camera.fieldOfView.Equals(saved.fov) +
                " fovBefore=" +
                    saved.fov.ToString(
                        "R",
                        CultureInfo.InvariantCulture) +
                " fovAfter=" +
                    camera.fieldOfView.ToString(
                        "R",
                        CultureInfo.InvariantCulture) +
                " targetEqual=" +
                    (camera.targetTexture == saved.target) +
                " targetBefore=" +
                    (saved.target ? saved.target.GetInstanceID() : 0) +
                " targetAfter=" +
                    (camera.targetTexture ?
                        camera.targetTexture.GetInstanceID() :
                        0) +
                " strictWorldGateUnchanged=True" +
                " localRestoreNoReparent=True");
        }

        /// <summary>
        /// The temporary camera and texture are destroyed in finally, so a failed render or save
        /// leaves no camera or texture behind. RenderTexture.active is also restored there.
        /// </summary>
        private void CaptureOwnedVista(string name, Vector3 position, Vector3 target, float fov, Camera native = null) {
            RenderTexture previousRT = RenderTexture.active;
            GameObject cameraObject = new GameObject("Oathfall owned diagnostic camera " + name);
            Camera camera = cameraObject.AddComponent<Camera>();
            RenderTexture output = null;
            try {
                // CopyFrom runs first so the native camera's settings become the base; the pose,
                // FOV and clip settings below then overwrite what was copied.
                if (native) camera.CopyFrom(native);
                // A disabled camera is drawn only by the explicit Render call below, never by
                // Unity's normal loop.
                camera.enabled = false;
                camera.transform.position = position;
                camera.transform.rotation = Quaternion.LookRotation(target - position);
                camera.fieldOfView = fov;
                // 1.5 matches the 960x640 target created below, so the image is not stretched.
                camera.aspect = 1.5f;
                camera.nearClipPlane = 0.15f;
                camera.farClipPlane = 1800f;

                camera.clearFlags = CameraClearFlags.Skybox;
                camera.backgroundColor = RenderSettings.fogColor;
                camera.rect = new Rect(0f, 0f, 1f, 1f);
                // Deferred shading is forced only when there is no native camera to copy a
                // rendering path from.
                if (!native) {
                    camera.renderingPath = RenderingPath.DeferredShading;
                }

                // The 24-bit depth buffer is needed for 3D depth testing. HDR cameras get a
                // half-float target so values above 1 are not clamped before readback.
                output = new RenderTexture(
                    960,
                    640,
                    24,
                    camera.allowHDR ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32);
                output.Create();
                camera.targetTexture = output;

                // The ray is diagnostic only: it runs along the aim segment against the world
                // layer, ignores triggers, and reports the first blocker in the log. It does not
                // move the camera.
                Vector3 origin = position;
                Vector3 direction = (target - position).normalized;
                float distance = Vector3.Distance(position, target);
                RaycastHit hit;
                bool firstHit = Physics.Raycast(
                    origin,
                    direction,
                    out hit,
                    distance,
                    RoR2.LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore);
                Write("ART OWNED VISTA " + name +
                    " position=" + position +
                    " aim=" + target +
                    " requestedPath=" + camera.renderingPath +
                    " actualPath=" + camera.actualRenderingPath +
                    " HDR=" + camera.allowHDR +
                    " target=" + output.format +
                    " firstWorldHit=" + (firstHit ? hit.collider.name + "@" + hit.distance : "none") +
                    " geometryVisibilityUnforced=True" +
                    " copiedNativeSettings=" + (native != null) +
                    " nativePostProcessComponentsCopied=False");
                // Render must run before SaveCompletedFrame, which reads whatever is in output at
                // that moment.
                camera.Render();
                SaveCompletedFrame(
                    name,
                    output,
                    output.width,
                    output.height);
            } finally {
                RenderTexture.active = previousRT;
                // Detaching the target before releasing and destroying it stops the camera from
                // pointing at a freed texture until its own deferred Destroy runs.
                camera.targetTexture = null;
                if (output) {
                    output.Release();
                    UnityEngine.Object.Destroy(output);
                }
                UnityEngine.Object.Destroy(cameraObject);
            }
        }

        private void CaptureActualClientFrame(string name, Camera camera) {
            int callbacks = 0;
            // Counts post-render callbacks only for this camera, to show the explicit Render below
            // went through the game's SceneCamera path. It is removed in finally so the handler
            // never outlives this call.
            SceneCamera.SceneCameraDelegate counter = scene => {
                if ((bool)scene && scene.camera == camera) callbacks++;
            };
            SceneCamera.onSceneCameraPostRender += counter;
            try {
                // The target, position and rotation are captured before Render so the log can show
                // whether rendering changed them. poseUnchanged uses Unity's approximate == rather
                // than exact Equals.
                RenderTexture target = camera.targetTexture;
                Vector3 callbackPosition = camera.transform.position;
                Quaternion callbackRotation = camera.transform.rotation;
                Write(
                    "ART NATIVE PROJECTION " + name +
                    " near=" + camera.nearClipPlane +
                    " far=" + camera.farClipPlane +
                    " orthographic=" + camera.orthographic +
                    " aspect=" + camera.aspect +
                    " reversedZ=" + SystemInfo.usesReversedZBuffer +
                    " projection=" +
                        camera.projectionMatrix.ToString("G9") +
                    " gpuProjection=" +
                        GL.GetGPUProjectionMatrix(
                            camera.projectionMatrix,
                            camera.targetTexture != null).ToString("G9"));
                camera.Render();
                // Falls back to the pre-render target if Render cleared it. A null result means
                // the camera draws to the screen.
                RenderTexture output =
                    camera.targetTexture ? camera.targetTexture : target;
                int width = output ? output.width : camera.pixelWidth;
                int height = output ? output.height : camera.pixelHeight;
                Write("ART ACTUAL CLIENT FRAME explicitNativeDraw=True automaticDisplayLoopTested=False callbacks=" +
                    callbacks + " output=" +
                    (output ? output.name : "screen-backbuffer") +
                    " size=" + width + "x" + height +
                    " targetUnchanged=" + (camera.targetTexture == target) +
                    " poseUnchanged=" + (
                        camera.transform.position == callbackPosition &&
                        camera.transform.rotation == callbackRotation
                    ));
                // The callback check runs before the screen case returns, so a frame that cannot
                // be read back still records whether the native callback fired.
                Check(callbacks > 0, "ART real client native SceneCamera callback " + name);
                // The back buffer cannot be read synchronously here, so no PNG is saved. The
                // capture is logged as unsupported rather than failed.
                if (!output) {
                    Write("ART CAPTURE UNSUPPORTED " + name +
                        " synchronous screen-backbuffer read outside drawing frame; actualReadback=False artworkCoverage=False. Use isolated automatic-native-frame validation for visual acceptance.");
                    return;
                }
                SaveCompletedFrame(name, output, width, height, true);
            } finally {
                SceneCamera.onSceneCameraPostRender -= counter;
            }
        }

        /// <summary>
        /// Throws instead of returning when the target is missing or not created, or when either
        /// size is outside 1..4096. Callers' finally blocks still clean up.
        /// </summary>
        private void SaveCompletedFrame(string name, RenderTexture output, int width, int height, bool actualNativeCapture = false) {
            if (!output || !output.IsCreated()) {
                throw new InvalidOperationException("Synchronous capture requires an existing created offscreen render target; screen readback is unsupported here");
            }
            if (width <= 0 || height <= 0 || width > 4096 || height > 4096) throw new InvalidOperationException("Bounded capture dimensions invalid");
            RenderTexture previousRT = RenderTexture.active;
            Texture2D image = null;
            try {
                // ReadPixels copies from whichever render texture is active, so output must be
                // made active first. The old one is restored in finally.
                RenderTexture.active = output;
                // RGB24 drops alpha. Every check below uses only r, g and b.
                image = new Texture2D(
                    width,
                    height,
                    TextureFormat.RGB24,
                    false);
                image.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                image.Apply();
                Color32[] pixels = image.GetPixels32();
                int minimum = 255;
                int maximum = 0;
                HashSet<int> bins = new HashSet<int>();
                // Samples every 31st pixel. A 960x640 frame has 614400 pixels, giving 19820
                // samples.
                for (int i = 0; i < pixels.Length; i += 31) {
                    Color32 p = pixels[i];
                    minimum = Math.Min(minimum, Math.Min(p.r, Math.Min(p.g, p.b)));
                    maximum = Math.Max(maximum, Math.Max(p.r, Math.Max(p.g, p.b)));
                    // Each channel is cut to 4 bits and packed into one of 4096 bins. For example,
                    // r=200, g=100, b=50 gives 12*256 + 6*16 + 3 = 3171.
                    bins.Add((p.r >> 4) * 256 + (p.g >> 4) * 16 + (p.b >> 4));
                }
                // The PNG is named after the capture and goes straight into the BepInEx root
                // folder, overwriting any earlier file with the same name.
                string directory = Paths.BepInExRootPath;
                File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
                Write("ART COMPLETED FRAME " + name +
                    " actualReadback=True pixels=" + width + "x" + height +
                    " channelRange=" + (maximum - minimum) +
                    " colorBins=" + bins.Count +
                    " thisIsNotSubjectiveArtApproval=True");
                // A frame passes only if the darkest and brightest sampled channels differ by more
                // than 4 and more than 3 bins appear. This rejects solid or near-solid output.
                Check(maximum - minimum > 4 && bins.Count > 3, "ART completed output is not uniform blank " + name);
                // The sun probe runs only when this instance is not host, the scene is ready, and
                // the frame is a native capture named like "oathfall-entry-...-sun-vista".
                if (!host && OathfallPlugin.SceneReady && actualNativeCapture &&
                    name.StartsWith("oathfall-entry-", StringComparison.Ordinal) &&
                    name.EndsWith("-sun-vista", StringComparison.Ordinal)) {
                    int orange = 0;
                    int sampled = 0;
                    // Scans a square of up to 121x121 pixels around the centre, clamped to the
                    // image. For 960x640 that is x 420..540 and y 260..380, or 14641 samples.
                    // GetPixels32 rows start at the bottom, which does not move the centre.
                    for (int y = Math.Max(0, height / 2 - 60); y < Math.Min(height, height / 2 + 61); y++) {
                        for (int x = Math.Max(0, width / 2 - 60); x < Math.Min(width, width / 2 + 61); x++) {
                            Color32 p = pixels[y * width + x];
                            sampled++;
                            // "Warm orange" means red above 90, over 1.1 times green and over 1.4
                            // times blue. More than 50 such pixels pass the check.
                            if (p.r > 90 && p.r > p.g * 1.1f && p.r > p.b * 1.4f) {
                                orange++;
                            }
                        }
                    }
                    Write("ART SUN PIXEL PROBE " + name +
                        " centerRadiusPixels=60 warmOrange=" + orange +
                        " sampled=" + sampled +
                        " criterion=r>90,r>g*1.1,r>b*1.4 humanReviewStillRequired=True");
                    Check(orange > 50, "ART native sun-facing completed frame contains warm orange sun " + name);
                }
            } finally {
                RenderTexture.active = previousRT;
                if (image) UnityEngine.Object.Destroy(image);
            }
        }

        /// <summary>
        /// Returns false at the first mismatch; it never throws. The floor must take its collider
        /// mesh from the replacement while the bank still holds the root's unchanged mesh. Both
        /// meshes must match fixed fingerprints and the stored normal fingerprint.
        /// </summary>
        private bool WestBanksOriginalFloorContract(OathfallWestRootFormMetadata root, OathfallWestRootBanksOwner bank, MeshCollider floor) {
            if (!root || !bank || !floor || !root.UnchangedFloorMesh || bank.OriginalMesh != root.UnchangedFloorMesh || floor.sharedMesh != bank.ReplacementMesh)
                return false;
            if (OathfallWestRootForm.Fingerprint(bank.OriginalMesh) != 11312793129737550433UL || OathfallWestRootForm.Fingerprint(bank.ReplacementMesh) != 6740434075137316570UL ||
                OathfallWestRootForm.NormalFingerprint(bank.OriginalMesh) != root.UnchangedFloorNormalFingerprint || bank.OriginalNormalFingerprint != root.UnchangedFloorNormalFingerprint)
                return false;
            Vector3[] originalVertices = bank.OriginalMesh.vertices; Vector3[] replacementVertices = bank.ReplacementMesh.vertices; Vector3[] originalNormals = bank.OriginalMesh.normals; Vector3[] replacementNormals = bank.ReplacementMesh.normals;
            // The counts tie the check to one exact mesh pair: 1560 original vertices and normals,
            // 2754 in the replacement, and two submeshes.
            if (originalVertices.Length != 1560 || replacementVertices.Length != 2754 || originalNormals.Length != 1560 || replacementNormals.Length != 2754 || bank.ReplacementMesh.subMeshCount != 2)
                return false;
            // The replacement must begin with every original vertex and normal, bit-exact, so any
            // added geometry sits only after index 1559.
            for (int i = 0; i < originalVertices.Length; i++) if (!originalVertices[i].Equals(replacementVertices[i]) || !originalNormals[i].Equals(replacementNormals[i])) return false;
            int[] originalTriangles = bank.OriginalMesh.GetTriangles(0); int[] replacementTriangles = bank.ReplacementMesh.GetTriangles(0);
            // Submesh 0 must be the original index list followed by exactly 7140 more indices
            // (2380 triangles). Submesh 1 must be unchanged.
            return replacementTriangles.Length == originalTriangles.Length + 7140 && replacementTriangles.Take(originalTriangles.Length).SequenceEqual(originalTriangles) &&
                bank.ReplacementMesh.GetTriangles(1).SequenceEqual(bank.OriginalMesh.GetTriangles(1));
        }

        /// <summary>
        /// Checks keep running after failures so one run logs every problem. It returns early only
        /// when there is not exactly one owner, or when a needed mesh or component is missing.
        /// </summary>
        private void AuditWestRootBanks(GameObject geometry) {
            OathfallWestRootBanksOwner[] owners = geometry.GetComponentsInChildren<OathfallWestRootBanksOwner>(true);
            bool singleOwner = owners.Length == 1;
            Check(singleOwner, "ART west banks exactly one owner actual=" + owners.Length);
            if (owners.Length != 1) return;
            OathfallWestRootBanksOwner owner = owners[0];
            Mesh source = owner.OriginalMesh; Mesh replacement = owner.ReplacementMesh;
            MeshCollider collider = owner.GetComponent<MeshCollider>(); MeshFilter filter = owner.GetComponent<MeshFilter>();
            OathfallWestRootFormMetadata root = geometry.GetComponentInChildren<OathfallWestRootFormMetadata>(true);
            Check(owner.name == "west-lower-middle-mineral-ridge" && source && replacement && source != replacement && collider && collider.sharedMesh == replacement, "ART west banks matching physical replacement ownership");
            if (!source || !replacement || !filter || !collider || !root) return;
            bool originalContract = WestBanksOriginalFloorContract(root, owner, collider);
            Check(originalContract, "ART west banks canonical source retained through owner and exact original positions/normals/submesh0prefix/submesh1 preserved, guard NOT bypassed");
            Check(root.ReplacementMesh && OathfallWestRootForm.Fingerprint(root.ReplacementMesh) == 15061422688944218001UL, "ART west banks paired with reviewed asymmetric root only");
            OathfallDraftLifetime draft = geometry.GetComponent<OathfallDraftLifetime>();
            Check(draft && draft.meshes.Contains(source) && !draft.meshes.Contains(replacement), "ART west banks source borrowed DraftLifetime replacement separately owned");
            // The replacement is added to polishAssets only if absent, so repeat audits do not add
            // it twice.
            if (!polishAssets.Contains(replacement)) polishAssets.Add(replacement);
            // The mesh's own vertices are judged in world space, so the filter's transform must be
            // the identity within tiny tolerances.
            Check(filter.transform.position.sqrMagnitude < 1e-10f && Quaternion.Angle(filter.transform.rotation, Quaternion.identity) < .001f && (filter.transform.lossyScale - Vector3.one).sqrMagnitude < 1e-10f, "ART west banks authored identity world frame retained");
            Check(OriginalColliderCount(geometry) == 62, "ART west banks preserve62 collider objects");
            Check(replacement.vertexCount == 2754 && replacement.triangles.Length == 16488 && filter.GetComponent<MeshRenderer>().sharedMaterials.Length == 5, "ART west banks actual2754vertices5496triangles existing5render slots");
            Vector3[] v = replacement.vertices; int[] all = replacement.GetTriangles(0); int[] original = source.GetTriangles(0);
            // Checks the appended data against the frozen tables. Vertex 1560+i must equal
            // BankVertices[i] for i below 1194, giving 2754 in total. Each appended index is
            // BankTriangles[i] shifted by 1560; for example, a table value of 5 must appear as
            // 1565.
            bool appendOnly = all.Length == original.Length + 7140;
            for (int i = 0; i < 1194; i++) appendOnly &= v[1560 + i].Equals(OathfallWestRootBanks.BankVertices[i]);
            for (int i = 0; i < 7140; i++) appendOnly &= all[original.Length + i] == 1560 + OathfallWestRootBanks.BankTriangles[i];
            Check(appendOnly, "ART west banks all1194appended positions2380triangles match reviewed frozen data");
            // An exception from ValidateAuthored becomes a failed Check carrying its message, so
            // the audit goes on to the render and region checks.
            try { OathfallWestRootBanks.ValidateAuthored(); Check(true, "ART west banks closed finite float32 manifold winding and explicit1090roof flags"); }
            catch (Exception exception) { Check(false, "ART west banks topology " + exception.Message); }
            WestBankAuditBuriedFloor(source.vertices,source.triangles,v,all,original.Length,2380,"all");
            WestBankAuditRender(owner, filter);
            // Each region's triangles must use only vertices inside its own vertex range. The
            // buried-floor audit then runs on that region alone, starting at original.Length +
            // firstTriangle*3 in the combined index list.
            foreach (OathfallWestRootBanks.Region region in OathfallWestRootBanks.Regions) {
                bool contiguous = true;
                for (int t = region.firstTriangle * 3; t < (region.firstTriangle + region.triangleCount) * 3; t++) contiguous &= OathfallWestRootBanks.BankTriangles[t] >= region.firstVertex && OathfallWestRootBanks.BankTriangles[t] < region.firstVertex + region.vertexCount;
                Check(contiguous,"ART west bank explicit region "+region.id+" vertices="+region.vertexCount+" triangles="+region.triangleCount);
                WestBankAuditBuriedFloor(source.vertices,source.triangles,v,all,original.Length+region.firstTriangle*3,region.triangleCount,region.id);
            }
            // boundToActualHashes is true only when both the floor contract and the append check
            // passed; the other fields are fixed text.
            Write("ART WEST BANKS REVIEWED OFFLINE PROOF boundToActualHashes=" + (originalContract && appendOnly) + " properSelfCrossings=0 properOriginalWalkingTopCrossings=0 gapUncoveredAreaNumericalResidualLessThan2e-10m2 nativeTraversalStillRequired=True");
        }

        /// <summary>
        /// Builds an exact key by joining the hex of FloatBits for x, y and z, padded to at least
        /// eight digits each. Points that differ in any bit get different keys.
        /// </summary>
        private static string WestBankPointKey(Vector3 p) {
            return OathfallWestRootBanks.FloatBits(p.x).ToString("X8") + OathfallWestRootBanks.FloatBits(p.y).ToString("X8") + OathfallWestRootBanks.FloatBits(p.z).ToString("X8");
        }
        /// <summary>
        /// Sorting the three point keys ordinally makes the key the same for any vertex order or
        /// winding of the same triangle.
        /// </summary>
        private static string WestBankTriangleKey(Vector3 a, Vector3 b, Vector3 c) {
            string[] keys = { WestBankPointKey(a), WestBankPointKey(b), WestBankPointKey(c) };
            Array.Sort(keys, StringComparer.Ordinal);
            return string.Join("/", keys);
        }
    }
}
