/*
 * Runs a command-line-gated client probe and a mesh audit for the east upper ridge. The probe pins
 * the local scene camera to two ground-supported eye points on the ridge. It captures each view
 * with the bank-contact draft hidden, shown and hidden again, writes six PNGs and then restores
 * the draft, camera and textures. ResolveUpperBankContactViews supplies those six poses by
 * raycasting onto the ridge collider. AuditUpperRootShoulders checks that the ridge's replacement
 * mesh is the original mesh plus 549 appended vertices and 1082 triangles, split into four
 * contiguous regions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that yields end-of-frame waits. It needs the shared deadline from its caller
        /// and exits silently unless both of its gating conditions hold.
        /// </summary>
        private IEnumerator CaptureUpperBankContactProbe(float sharedDeadline)
        {
            // Runs only on a non-host process launched with the dedicated probe argument, so
            // ordinary sessions never move the camera.
            if (host || !Environment.GetCommandLineArgs().Contains(
                "--oathfall-upper-bank-contact-probe")) yield break;
            // Caps the probe at 12 seconds but never extends the caller's deadline. For example,
            // with a shared deadline of 100 at time 95, min(100, 107) keeps 100.
            var deadline = Mathf.Min(sharedDeadline,
                Time.realtimeSinceStartup + 12f);
            // Takes the first camera rig that has a local viewer and a scene camera. It yields
            // null when none exists, and the following checks reject that.
            var camera = CameraRigController.readOnlyInstancesList.FirstOrDefault(
                r => r && r.localUserViewer != null && r.sceneCam)?.sceneCam;
            var geometry = OathfallPlugin.Geometry;
            Check(camera && camera.enabled &&
                camera.GetComponent<SceneCamera>() && geometry &&
                OathfallPlugin.SceneReady,
                "BANKCONTACT genuine enabled local native camera and " +
                "scene required");
            // Repeats the reported conditions as a guard, so the coroutine stops before touching a
            // missing camera or missing geometry.
            if (!(camera && camera.enabled &&
                camera.GetComponent<SceneCamera>() && geometry)) yield break;
            if (!OathfallPlugin.SceneReady) yield break;
            // Both arrays come back sized six even on failure. A failure here means no supported
            // standing point was found, and no substitute pose is tried.
            if (!ResolveUpperBankContactViews(out Vector3[] eyes,
                out Vector3[] aims))
            {
                Check(false,
                    "BANKCONTACT exact supported views unavailable " +
                    "no floating fallback");
                yield break;
            }
            // Reuses an existing draft component when present, and remembers whether one was built
            // and whether it was visible, so the finally block can return it to that state.
            var owner = geometry.GetComponent<OathfallUpperBankContactDraft>();
            bool created = !owner;
            bool originalVisible = owner && owner.CandidateVisible;
            if (!owner)
                owner = OathfallUpperBankContactDraft.Build(geometry);
            Check(owner, "BANKCONTACT palette owner required");
            if (!owner) yield break;
            Check(owner.Verify(out string contract),
                "BANKCONTACT source contract before " + contract);
            // Snapshot of the scene, camera pose, graphics settings, render target, viewport,
            // aspect and screen size. Every frame is compared against this snapshot to detect
            // drift.
            var scene = SceneManager.GetActiveScene();
            var pose = RememberNativeCameraPose(camera);
            var settings = GraphicsProbeSettings.Read();
            var target = camera.targetTexture;
            var viewport = camera.pixelRect;
            float aspect = camera.aspect;
            int screenWidth = Screen.width, screenHeight = Screen.height;
            // State shared with the two camera callbacks below. The loop resets it per view, and
            // the callbacks write frames, lastFrame, preFrame, the pinned pose and error.
            int view = 0, frames = 0, lastFrame = -1, preFrame = -1;
            int captures = 0;
            bool armed = false;
            string error = null;
            Texture2D pending = null;
            Vector3 pinnedPosition = Vector3.zero;
            Quaternion pinnedRotation = Quaternion.identity;
            float assignmentError = 0f;
            var frameIDs = new List<int>();
            // Pre-cull hook, acting only on the probed camera while armed and error-free. It
            // forces the requested pose and a 58-degree FOV just before the camera culls, so
            // anything else that moves the camera earlier in the frame is overridden.
            Camera.CameraCallback before = _ =>
            {
                if (_ != camera || !armed || error != null) return;
                if (SceneManager.GetActiveScene() != scene)
                {
                    error = "scene-changed";
                    return;
                }
                camera.transform.SetPositionAndRotation(eyes[view],
                    Quaternion.LookRotation(aims[view] - eyes[view]));
                camera.fieldOfView = 58f;
                // Records the frame in which the pose was pinned. The post-render check requires
                // the render to happen in this same frame.
                preFrame = Time.frameCount;
                pinnedPosition = camera.transform.position;
                pinnedRotation = camera.transform.rotation;
                // Measures how far the assigned transform landed from the request, which can
                // differ when the camera is parented. Position must be within 1e-4 metres, and the
                // forward and up unit vectors within 2e-6.
                assignmentError = Vector3.Distance(pinnedPosition, eyes[view]);
                var expectedRotation = Quaternion.LookRotation(
                    aims[view] - eyes[view]);
                float basisError = Mathf.Max(
                    (pinnedRotation * Vector3.forward -
                     expectedRotation * Vector3.forward).magnitude,
                    (pinnedRotation * Vector3.up -
                     expectedRotation * Vector3.up).magnitude);
                if (assignmentError > 1e-4f || basisError > 2e-6f)
                    error = "native-parented-pose-assignment-exceeds-" +
                        "arithmetic-bound metres=" +
                        assignmentError.ToString() +
                        " unitBasis=" + basisError.ToString();
            };
            // Post-render hook that counts at most one validated render per frame (lastFrame
            // guard). It stops counting once a screenshot texture is pending.
            Camera.CameraCallback after = _ =>
            {
                if (_ != camera || !armed || error != null ||
                    pending || Time.frameCount == lastFrame) return;
                try
                {
                    // Any difference from the pinned pose, the FOV or the snapshot is raised as an
                    // exception so the catch can turn it into a single error string. The message
                    // reports each compared field and the offset from the requested pose.
                    if (Camera.current != camera || preFrame !=
                        Time.frameCount || !camera.enabled ||
                        SceneManager.GetActiveScene() != scene ||
                        camera.targetTexture != target ||
                        !camera.pixelRect.Equals(viewport) ||
                        !camera.aspect.Equals(aspect) ||
                        Screen.width != screenWidth ||
                        Screen.height != screenHeight ||
                        !settings.Matches(false) ||
                        !camera.transform.position.Equals(pinnedPosition) ||
                        !camera.transform.rotation.Equals(
                            pinnedRotation) ||
                        camera.fieldOfView != 58f)
                        throw new InvalidOperationException(
                            "automatic-camera/frame/view/viewport/settings-" +
                            "drift current=" + (Camera.current == camera) +
                            " pre=" + preFrame + " now=" + Time.frameCount +
                            " enabled=" + camera.enabled + " scene=" +
                            (SceneManager.GetActiveScene() == scene) +
                            " target=" +
                            (camera.targetTexture == target) + " rect=" +
                            camera.pixelRect.Equals(viewport) + " aspect=" +
                            camera.aspect.Equals(aspect) + " screen=" +
                            (Screen.width == screenWidth &&
                             Screen.height == screenHeight) + " settings=" +
                            settings.Matches(false) + " positionExact=" +
                            camera.transform.position.Equals(eyes[view]) +
                            " positionDelta=" +
                            (camera.transform.position - eyes[view])
                            .ToString("G9") + " rotationAngle=" +
                            Quaternion.Angle(camera.transform.rotation,
                            Quaternion.LookRotation(
                            aims[view] - eyes[view])) +
                            " rotationExact=" +
                            camera.transform.rotation.Equals(
                                Quaternion.LookRotation(
                                    aims[view] - eyes[view])) +
                            " fov=" + camera.fieldOfView);
                    // Only a render that passed every check counts toward the two frames each view
                    // waits for.
                    lastFrame = Time.frameCount;
                    frames++;
                    frameIDs.Add(lastFrame);
                }
                catch (Exception exception)
                {
                    error = exception.GetType().Name + ":" +
                        exception.Message;
                }
            };
            try
            {
                // Hooks are attached inside the try so the finally always detaches them, including
                // when the loop exits early with yield break.
                Camera.onPreCull += before;
                Camera.onPostRender += after;
                // Views run in three pairs. The pairs are states (baseline, candidate, restored),
                // and the two members of each pair are the two eye points.
                for (view = 0; view < eyes.Length; view++)
                {
                    // Integer division selects the draft state. Views 0 and 1 hide the candidate,
                    // 2 and 3 show it, and 4 and 5 hide it again.
                    owner.SetCandidate(view / 2 == 1);
                    Check(owner.Verify(out contract),
                        "BANKCONTACT source contract condition=" +
                        (view / 2) + " " + contract);
                    // Counters are cleared before arming, so frames from the previous view cannot
                    // satisfy this one.
                    frames = 0; lastFrame = -1; preFrame = -1;
                    frameIDs.Clear();
                    armed = true;
                    // Waits until two validated renders, an error, the deadline or a scene change.
                    // Only the first of these leads to a capture.
                    while (frames < 2 && error == null &&
                        Time.realtimeSinceStartup < deadline &&
                        SceneManager.GetActiveScene() == scene)
                        yield return new WaitForEndOfFrame();
                    // lastFrame equal to the current frame means the last validated render
                    // happened in this frame. The end-of-frame screenshot then shows that pinned
                    // view.
                    bool preserved = error == null && frames >= 2 &&
                        lastFrame == Time.frameCount &&
                        SceneManager.GetActiveScene() == scene &&
                        camera.transform.position.Equals(
                            pinnedPosition) &&
                        camera.transform.rotation.Equals(
                            pinnedRotation) &&
                        settings.Matches(false);
                    // A capture is allowed only for an interactive backbuffer camera that covers
                    // the full screen. Each side is capped at 4096 and the area at 4,194,304
                    // pixels, so 2048x2048 passes and 4096x2048 fails.
                    bool eligible = !Application.isBatchMode &&
                        !target &&
                        viewport.Equals(new Rect(0f, 0f, screenWidth,
                        screenHeight)) && screenWidth > 0 &&
                        screenHeight > 0 && screenWidth <= 4096 &&
                        screenHeight <= 4096 &&
                        (long)screenWidth * screenHeight <= 4194304L;
                    if (preserved && eligible)
                        pending = ScreenCapture.CaptureScreenshotAsTexture(1);
                    // Disarming before the loop variable advances means the callbacks never index
                    // eyes or aims with an out-of-range view.
                    armed = false;
                    // Rejects a screenshot whose size differs from the recorded screen. Such a
                    // texture stays in pending and is destroyed in the finally.
                    bool captured = preserved && eligible && pending &&
                        pending.width == screenWidth &&
                        pending.height == screenHeight;
                    Check(captured,
                        "BANKCONTACT actual automatic frames and final " +
                        "end-of-frame output view=" + view + " frames=" +
                        frames + " unsupported=" + (error ?? "none"));
                    if (!captured) yield break;
                    var pixels = pending.GetPixels32();
                    int minimum = 255, maximum = 0;
                    var bins = new HashSet<int>();
                    // Samples every 31st pixel. A 1920x1080 frame yields about 66,891 samples,
                    // which is enough to tell a blank frame from a rendered one.
                    for (int i = 0; i < pixels.Length; i += 31)
                    {
                        var c = pixels[i];
                        minimum = Math.Min(minimum, Math.Min(c.r,
                            Math.Min(c.g, c.b)));
                        maximum = Math.Max(maximum, Math.Max(c.r,
                            Math.Max(c.g, c.b)));
                        // Packs the top four bits of each channel into a bin from 0 to 4095. For
                        // example, (200,100,50) becomes (12,6,3), and 12*256+6*16+3 gives bin
                        // 3171.
                        bins.Add((c.r >> 4) * 256 + (c.g >> 4) * 16 +
                            (c.b >> 4));
                    }
                    // The image counts as non-blank only if its channel values span more than 4
                    // levels and fall into more than 3 colour bins.
                    bool contact = maximum - minimum > 4 &&
                        bins.Count > 3;
                    Check(contact,
                        "BANKCONTACT actual output nonblank range=" +
                        (maximum - minimum) + " bins=" + bins.Count);
                    if (!contact) yield break;
                    // Builds the label from the state and the eye point. For example, view 3 gives
                    // "candidate" from 3/2=1 and "upper-exit-right" from 3%2=1.
                    string label = new[] { "baseline", "candidate",
                        "restored" }[view / 2] + "-" +
                        (view % 2 == 0 ? "upper-exit-centerline" :
                        "upper-exit-right");
                    string path = Path.Combine(Paths.BepInExRootPath,
                        "oathfall-upper-bank-contact-" + label + ".png");
                    // Existing files are never overwritten, so each run's six images must go into
                    // a directory with no earlier output.
                    if (File.Exists(path))
                    {
                        Check(false,
                            "BANKCONTACT refuses stale/overwrite output " +
                            path);
                        yield break;
                    }
                    File.WriteAllBytes(path, pending.EncodeToPNG());
                    captures++;
                    Write("BANKCONTACT IMAGE label=" + label +
                        " actualAutomaticNativeFrame=True explicitManual" +
                        "Draws=0 acquisition=WaitForEndOfFrame/" +
                        "ScreenCapture frameIDs=" + string.Join(",",
                            frameIDs.Select(i => i.ToString())) +
                        " lastReadFrame=" + lastFrame + " camera=" +
                        camera.GetInstanceID() + " requestedEye=" +
                        eyes[view] + " actualEye=" +
                        pinnedPosition +
                        " assignmentErrorMetres=" +
                        assignmentError +
                        " pinnedPoseStableExact=True aim=" +
                        aims[view] + " FOV=58 pixels=" + pending.width +
                        "x" + pending.height + " target=" +
                        (target ? target.name : "drawing-backbuffer") +
                        " path=" + path +
                        " noLightingOrGraphicsWrites=True noArtApproval=True");
                    // Frees the screenshot texture and clears pending, which re-enables the
                    // post-render hook for the next view.
                    Object.Destroy(pending);
                    pending = null;
                }
            }
            finally
            {
                // Cleanup order matters: disarm, then detach the hooks, then restore the draft.
                // This keeps the callbacks from seeing a half-restored state.
                armed = false;
                Camera.onPreCull -= before;
                Camera.onPostRender -= after;
                // Returns the draft to its visibility before the probe. A draft the probe built
                // itself is then removed.
                owner.SetCandidate(originalVisible);
                Check(owner.Verify(out contract),
                    "BANKCONTACT finally source contract " + contract);
                if (created) Object.Destroy(owner);
                try
                {
                    // Nested try and finally, so the camera restore and the logging below still
                    // run if destroying the leftover texture throws.
                    if (pending) Object.Destroy(pending);
                }
                finally
                {
                    // The saved pose is applied only in the scene it came from. After a scene
                    // change the camera is left alone and the log says so.
                    if (camera && SceneManager.GetActiveScene() ==
                        scene)
                    {
                        RestoreNativeCameraLocal(camera, pose);
                        LogNativeCameraPoseRestore("art-frame-finally",
                            camera, pose);
                        Check(NativeCameraWorldPoseExact(camera, pose),
                            "BANKCONTACT exact original native camera " +
                            "pose/FOV/parent/target restored");
                    }
                    else
                    {
                        Write("BANKCONTACT old pose not written into " +
                            "replacement scene; restoration not claimed");
                    }
                    Check(settings.Matches(false),
                        "BANKCONTACT original graphics fields unchanged");
                    Write("BANKCONTACT CLEANUP callbacksDetached=True " +
                        "readTexturesReleased=True captures=" + captures +
                        " required=6 interruptedCleanupStillSynchronous" +
                        "=True");
                }
            }
            // Reached only when the loop finished without an early exit. It still fails if the six
            // captures ran past the deadline.
            Check(captures == 6 && Time.realtimeSinceStartup <=
                deadline,
                "BANKCONTACT six captures baseline/candidate/restored " +
                "two views within12s/shared deadline actual=" + captures);
        }

        /// <summary>
        /// Fills six eye and aim points, but only the first two are solved. They are the centerline
        /// and right eye points, and indices 2 to 5 repeat them for the candidate and restored
        /// states.
        /// </summary>
        private bool ResolveUpperBankContactViews(
            out Vector3[] eyes, out Vector3[] aims)
        {
            eyes = new Vector3[6];
            aims = new Vector3[6];
            // Searches directly under the plugin geometry. The caller has already required that
            // geometry to exist.
            var ridgeTransform = OathfallPlugin.Geometry.transform.Find(
                "east-middle-upper-mineral-ridge");
            var collider = ridgeTransform
                ? ridgeTransform.GetComponent<MeshCollider>() : null;
            // The bank points give only x and z, because the height comes from the ray hit. The
            // aim points are fixed world positions.
            var bankPoints = new Vector3[] {
                new Vector3(216.2719f, 0f, 206.4475f),
                new Vector3(202.87917f, 0f, 194.57687f) };
            var aimPoints = new Vector3[] {
                new Vector3(214.364f, 87.5068f, 189.2762f),
                new Vector3(198.50165f, 86.06879f, 191.03871f) };
            for (int condition = 0; condition < 2; condition++)
            {
                // A missing collider or mesh fails the whole resolve rather than falling back to
                // any other surface.
                if (!collider || !collider.sharedMesh) return false;
                int[] indices = collider.sharedMesh.triangles;
                // Casts down from 170 above the bank point for 280 units, covering heights from
                // 170 to -110. It keeps only hits on the ridge collider whose normal is steeper
                // than 0.85 (a tilt under about 31.8 degrees) and which use original triangles,
                // then picks the nearest.
                var hit = UnityEngine.Physics.RaycastAll(
                    bankPoints[condition] + Vector3.up * 170f,
                    Vector3.down, 280f,
                    RoR2.LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)
                    .Where(h => h.collider == collider &&
                        h.normal.y > 0.85f &&
                        UpperViewSupportUsesOriginalTriangles(
                            h, indices))
                    .OrderBy(h => h.distance).FirstOrDefault();
                // FirstOrDefault on an empty sequence returns a default RaycastHit whose collider
                // is null, so this detects the case where no qualifying hit was found.
                if (!hit.collider)
                {
                    Write("BANKCONTACT unsupported support view=" +
                        condition + " noAlternativePose=True");
                    return false;
                }
                // Places the eye 1.7 units above the hit point.
                eyes[condition] = hit.point + Vector3.up * 1.7f;
                aims[condition] = aimPoints[condition];
                // A 0.2-radius sphere at the eye that overlaps world geometry means the head would
                // sit inside terrain, and the view is rejected.
                if (UnityEngine.Physics.CheckSphere(
                    eyes[condition], .2f,
                    RoR2.LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                {
                    Write("BANKCONTACT unsupported head clearance view=" +
                        condition);
                    return false;
                }
                // The line-of-sight ray is used only for logging. It reaches 0.5 past the aim
                // point, and whatever it hits first is recorded, not enforced.
                var delta = aims[condition] - eyes[condition];
                bool first = UnityEngine.Physics.Raycast(eyes[condition],
                    delta.normalized, out RaycastHit surface,
                    delta.magnitude + .5f,
                    RoR2.LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore);
                Write("BANKCONTACT SUPPORT view=" + condition +
                    " collider=" + collider.name + " triangle=" +
                    hit.triangleIndex + " ground=" + hit.point +
                    " normal=" + hit.normal + " eye=" +
                    eyes[condition] + " firstWorldHit=" +
                    (first ? surface.collider.name : "none") +
                    " firstDistance=" +
                    (first ? surface.distance : 0f) +
                    " originalSupportRequired=True visibilityNotForced" +
                    "=True");
            }
            // Copies pair 0 into pairs 1 and 2: eyes[2], eyes[4] = eyes[0] and eyes[3], eyes[5] =
            // eyes[1]. All three states are therefore seen from identical poses.
            for (int c = 1; c < 3; c++)
                for (int side = 0; side < 2; side++)
                {
                    eyes[c * 2 + side] = eyes[side];
                    aims[c * 2 + side] = aims[side];
                }
            return true;
        }

        /// <summary>
        /// Audits the replacement ridge mesh: ownership, byte-exact preservation of the original
        /// data, appended banks matching the frozen tables, topology, and per-region layout.
        /// </summary>
        private void AuditUpperRootShoulders(UnityEngine.GameObject geometry)
        {
            // Includes inactive children. Exactly one owner must exist, and any other count stops
            // the audit after reporting.
            var owners = geometry.GetComponentsInChildren<
                OathfallUpperRootShouldersOwner>(true);
            Check(owners.Length == 1,
                "ART upper low root shoulders exactly one owned ridge " +
                "replacement actual=" + owners.Length);
            if (owners.Length != 1) return;
            var owner = owners[0];
            var original = owner.OriginalMesh;
            var replacement = owner.ReplacementMesh;
            var collider = owner.GetComponent<MeshCollider>();
            var ridgeFilter = owner.GetComponent<MeshFilter>();
            // The live collider must use the replacement mesh, and the original must still be a
            // separate mesh object.
            Check(owner.name ==
                "east-middle-upper-mineral-ridge" && original &&
                replacement && original != replacement && collider &&
                collider.sharedMesh == replacement,
                "ART upper low shoulders actual collider uses exclusively " +
                "owned replacement revision=" +
                "east-upper-both-canonical-rounded-exit-loft-v2");
            if (!original || !replacement || !collider || !ridgeFilter)
                return;
            // The original mesh belongs to the draft lifetime's list, while the replacement must
            // stay out of it because it is cleaned up separately.
            var lifetime = geometry.GetComponent<
                OathfallDraftLifetime>();
            Check(lifetime && lifetime.meshes.Contains(original) &&
                !lifetime.meshes.Contains(replacement),
                "ART upper low shoulder source remains DraftLifetime " +
                "owned replacement separate cleanup");
            // Registers the replacement once, so repeated audits do not add duplicates.
            if (!polishAssets.Contains(replacement))
                polishAssets.Add(replacement);
            Check(OriginalColliderCount(geometry) == 62,
                "ART upper low shoulders retain" +
                "62original collider objects " +
                "plus separately audited arch footings");
            var vertices = original.vertices;
            var newVertices = replacement.vertices;
            var normals = original.normals;
            var newNormals = replacement.normals;
            // The counts fit together: 2056 + 549 = 2605 vertices, and 15570 indices / 3 = 5190
            // triangles, which is 4108 original plus 1082 appended.
            Check(vertices.Length == 2056 && newVertices.Length ==
                2605 && replacement.subMeshCount == 2 &&
                replacement.triangles.Length == 15570,
                "ART upper low shoulder exact ridge2056to2605vertices" +
                "4108to5190triangles2source materialslots");
            // Early exit on count mismatch keeps the index-by-index comparisons below within array
            // bounds.
            if (vertices.Length != 2056 || newVertices.Length != 2605 ||
                newNormals.Length != 2605) return;
            bool unchanged = true;
            // The first 2056 vertices and normals of the replacement must equal the original
            // exactly.
            for (int i = 0; i < vertices.Length; i++)
                unchanged &= vertices[i].Equals(newVertices[i]) &&
                    normals[i].Equals(newNormals[i]);
            var originalZero = original.GetTriangles(0);
            var newZero = replacement.GetTriangles(0);
            // Submesh 0 must start with the original submesh-0 indices, and submesh 1 must be
            // identical, so appended geometry only ever extends submesh 0.
            Check(unchanged && newZero.Take(originalZero.Length)
                .SequenceEqual(originalZero) &&
                replacement.GetTriangles(1).SequenceEqual(
                    original.GetTriangles(1)),
                "ART upper low shoulders all original ridge vertices/" +
                "normals/submesh0prefix/submesh1indices unchanged");
            // 1082 appended triangles give 3246 indices. The index comparison runs only if the
            // length matches, which avoids reading past the array.
            bool frozenBanks = newZero.Length ==
                originalZero.Length + 3246;
            for (int i = 0; i < 549; i++)
                frozenBanks &= newVertices[vertices.Length + i].Equals(
                    OathfallUpperRootShoulders.BankVertices[i]);
            // Appended indices are stored relative to the bank table, so each is offset by 2056.
            // For example, a table index of 0 must appear as 2056.
            if (frozenBanks)
                for (int i = 0; i < 3246; i++)
                    frozenBanks &= newZero[originalZero.Length + i] ==
                        vertices.Length +
                        OathfallUpperRootShoulders.BankTriangles[i];
            Check(frozenBanks,
                "ART upper low shoulders actual appended549vertices1082" +
                "triangles match frozen authored banks");
            // ValidateAuthored signals failure by throwing, and the exception message becomes the
            // failed check's text.
            try
            {
                OathfallUpperRootShoulders.ValidateAuthored();
                Check(true,
                    "ART upper low shoulders authored closed manifold " +
                    "consistent winding finite nondegenerate faces");
            }
            catch (Exception exception)
            {
                Check(false, "ART upper low shoulders authored topology " +
                    exception.Message);
            }
            // Audits floor contact and UVs over all appended triangles at once. The loop below
            // repeats the same audits per region.
            UpperAuditShoulderBuriedFloorContact(
                vertices, original.triangles,
                newVertices, newZero, originalZero.Length, 1082, "all");
            UpperAuditShoulderRenderUV(ridgeFilter.sharedMesh,
                newVertices, newZero, originalZero.Length, 1082, "all");
            // Running totals that require regions to be packed back to back from vertex 0 and
            // triangle 0 of the appended block.
            int firstRegionVertex = 0, firstRegionTriangle = 0, regionCount = 0;
            foreach (var region in owner.Regions)
            {
                // A region is contiguous when it starts where the previous one ended and is
                // non-empty.
                bool contiguous = region.firstVertex ==
                    firstRegionVertex && region.firstTriangle ==
                    firstRegionTriangle && region.vertexCount > 0 &&
                    region.triangleCount > 0;
                // Converts the region's first triangle into an index offset within submesh 0, past
                // the original indices. For example, triangle 10 starts 30 indices after the
                // original block.
                int firstIndex = originalZero.Length +
                    region.firstTriangle * 3;
                // Every index in the region must point into its own vertex range, offset by 2056,
                // so no region borrows another region's vertices.
                for (int i = firstIndex; i < firstIndex +
                    region.triangleCount * 3; i++)
                    contiguous &= newZero[i] >= vertices.Length +
                        region.firstVertex &&
                        newZero[i] < vertices.Length + region.firstVertex +
                        region.vertexCount;
                Check(contiguous,
                    "ART upper rootbank actual source range " + region.id +
                    " canonicalSide=" + region.canonicalSide +
                    " vertices=" + region.vertexCount + " triangles=" +
                    region.triangleCount);
                UpperAuditShoulderBuriedFloorContact(
                    vertices, original.triangles,
                    newVertices, newZero, firstIndex, region.triangleCount,
                    region.id);
                UpperAuditShoulderRenderUV(ridgeFilter.sharedMesh,
                    newVertices, newZero, firstIndex, region.triangleCount,
                    region.id);
                firstRegionVertex += region.vertexCount;
                firstRegionTriangle += region.triangleCount;
                regionCount++;
            }
            // The regions must account for exactly four entries and for all 549 appended vertices
            // and 1082 triangles.
            Check(regionCount == 4 && firstRegionVertex == 549 &&
                firstRegionTriangle == 1082,
                "ART upper banks exactly four independently identified " +
                "entrance/exit left/right regions");
            // Surface mapping and the loft contract are audited last, once the mesh layout above
            // has been checked.
            UpperAuditBankSurfaceMapping(owner, ridgeFilter, replacement);
            UpperAuditLoftFrozenContract(geometry, owner, replacement,
                originalZero.Length);
        }
    }
}
