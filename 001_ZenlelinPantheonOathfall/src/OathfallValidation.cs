/*
 * Captures reference screenshots from the local scene camera on a non-host client, when art-frame
 * command-line flags ask for them. ResolveArtFrameViews supplies eye/aim pairs. The coroutine then
 * works through them in order: it pins the camera to each pose and waits for at least two rendered
 * frames. It grabs the end-of-frame screen, rejects near-blank images and writes each as a PNG
 * under the BepInEx root. Two camera callbacks share the loop's locals (view, armed, error, frame
 * counters, pinned pose) through closures: the pre-cull callback re-applies the pose every frame,
 * and the post-render callback counts a frame only if nothing has drifted. A finally block
 * detaches the callbacks, restores renderer and camera state, and reports cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using BepInEx;
using KinematicCharacterController;
using R2API;
using Zenlelin.Pantheon;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        private IEnumerator CaptureArtFrameProbe(float sharedDeadline)
        {
            // Does nothing when host is true or the art-frame flag is absent.
            if (host || !Environment.GetCommandLineArgs().Contains("--oathfall-art-frame-probe")) yield break;
            // The capture budget is 8 seconds, or 20 in living-stage mode. The deadline is the
            // earlier of the shared one and now plus the budget: shared 100, now 90, budget 8
            // gives 98.
            float captureBudget = 8f;
            if (Environment.GetCommandLineArgs().Contains("--oathfall-living-stage-probe")) captureBudget = 20f;
            float deadline = Mathf.Min(sharedDeadline, Time.realtimeSinceStartup + captureBudget);
            // Picks the first rig that has a local viewer and a scene camera.
            CameraRigController rig = CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r && r.localUserViewer != null && r.sceneCam);
            var camera = rig ? rig.sceneCam : null;
            GameObject geometry = OathfallPlugin.Geometry;
            // One combined condition goes to Check for the log, then each precondition is tested
            // again to exit before anything is changed.
            Check(camera && camera.enabled && camera.GetComponent<SceneCamera>() && geometry && OathfallPlugin.SceneReady, "ARTFRAME genuine enabled local native camera and scene required");
            if (!camera || !camera.enabled || !camera.GetComponent<SceneCamera>() || !geometry) yield break;
            if (!OathfallPlugin.SceneReady) yield break;
            if (!ResolveArtFrameViews(out Vector3[] eyes, out Vector3[] aims)) { Check(false, "ARTFRAME exact supported views unavailable no floating fallback"); yield break; }
            Scene scene = SceneManager.GetActiveScene();
            // The pose is saved before any change so the finally block can put it back.
            SavedNativeCameraPose pose = RememberNativeCameraPose(camera);
            // The settings, target, viewport, aspect and screen size are snapshotted here, and the
            // post-render callback compares against them on every frame.
            GraphicsProbeSettings settings = GraphicsProbeSettings.Read();
            RenderTexture target = camera.targetTexture;
            Rect viewport = camera.pixelRect; float aspect = camera.aspect; int screenWidth = Screen.width, screenHeight = Screen.height;
            // lastFrame stops one frame being counted twice. preFrame lets the post-render
            // callback confirm that the pre-cull pin happened in the same frame.
            int view = 0, frames = 0, lastFrame = -1, preFrame = -1, captures = 0; bool armed = false; string error = null; Texture2D pending = null;
            Vector3 pinnedPosition = Vector3.zero; Quaternion pinnedRotation = Quaternion.identity; float assignmentError = 0f;
            var frameIDs = new List<int>();
            // Runs before culling on every camera but acts only on this one while armed. It
            // overwrites the pose and the 58-degree FOV each frame, so anything else moving the
            // camera is undone. It then measures how far the applied transform landed from the
            // request.
            Camera.CameraCallback before = c =>
            {
                if (c != camera || !armed || error != null) return;
                if (SceneManager.GetActiveScene() != scene) { error = "scene-changed"; return; }
                camera.transform.SetPositionAndRotation(eyes[view], Quaternion.LookRotation(aims[view] - eyes[view]));
                camera.fieldOfView = 58f;
                preFrame = Time.frameCount;
                pinnedPosition = camera.transform.position;
                pinnedRotation = camera.transform.rotation;
                assignmentError = Vector3.Distance(pinnedPosition, eyes[view]);
                Quaternion desired = Quaternion.LookRotation(aims[view] - eyes[view]);
                // Forward and up unit vectors are compared rather than quaternions, so q and -q,
                // which are the same rotation, are not counted as a difference.
                float unitError = Mathf.Max((pinnedRotation * Vector3.forward - desired * Vector3.forward).magnitude, (pinnedRotation * Vector3.up - desired * Vector3.up).magnitude);
                // Setting error stops frame counting and ends the wait loop for this view.
                if (assignmentError > 0.0001f || unitError > .000002f) error = "native-parented-pose-assignment-exceeds-arithmetic-bound metres=" + assignmentError + " unitBasis=" + unitError;
            };
            Camera.CameraCallback after = c =>
            {
                // Skips while a captured texture is pending or when this frame was already
                // counted.
                if (c != camera || !armed || error != null || pending || Time.frameCount == lastFrame) return;
                try
                {
                    // Any drift throws; the catch below turns it into the error string, and the
                    // message records which field moved.
                    if (Camera.current != camera || preFrame != Time.frameCount || !camera.enabled || SceneManager.GetActiveScene() != scene || camera.targetTexture != target || !camera.pixelRect.Equals(viewport) || !camera.aspect.Equals(aspect) || Screen.width != screenWidth || Screen.height != screenHeight || !settings.Matches(false) || !camera.transform.position.Equals(pinnedPosition) || !camera.transform.rotation.Equals(pinnedRotation) || camera.fieldOfView != 58f)
                        throw new InvalidOperationException("automatic-camera/frame/view/viewport/settings-drift current=" + (Camera.current == camera) + " pre=" + preFrame + " now=" + Time.frameCount + " enabled=" + camera.enabled + " scene=" + (SceneManager.GetActiveScene() == scene) + " target=" + (camera.targetTexture == target) + " rect=" + camera.pixelRect.Equals(viewport) + " aspect=" + camera.aspect.Equals(aspect) + " screen=" + (Screen.width == screenWidth && Screen.height == screenHeight) + " settings=" + settings.Matches(false) + " positionExact=" + camera.transform.position.Equals(eyes[view]) + " positionDelta=" + (camera.transform.position - eyes[view]).ToString("G9") + " rotationAngle=" + Quaternion.Angle(camera.transform.rotation, Quaternion.LookRotation(aims[view] - eyes[view])) + " rotationExact=" + camera.transform.rotation.Equals(Quaternion.LookRotation(aims[view] - eyes[view])) + " fov=" + camera.fieldOfView);
                    lastFrame = Time.frameCount; frames++;
                    frameIDs.Add(lastFrame);
                }
                catch (Exception exception) { error = exception.GetType().Name + ":" + exception.Message; }
            };
            // In join-shadow mode, the enabled flags and shadow modes of all child renderers,
            // inactive ones included, are snapshotted so the finally block can restore them.
            bool shadowProbe = Environment.GetCommandLineArgs().Contains("--oathfall-join-shadow-probe");
            MeshRenderer[] probeRenderers = shadowProbe ? geometry.GetComponentsInChildren<MeshRenderer>(true) : Array.Empty<MeshRenderer>();
            bool[] originalEnabled = probeRenderers.Select(r => r.enabled).ToArray();
            ShadowCastingMode[] originalCasting = probeRenderers.Select(r => r.shadowCastingMode).ToArray();
            try
            {
                // Subscribing inside the try guarantees the finally block detaches both callbacks,
                // even if the coroutine is stopped.
                Camera.onPreCull += before; Camera.onPostRender += after;
                for (view = 0; view < eyes.Length; view++)
                {
                    // In living-stage mode, a short real-time pause comes before the view at index
                    // livingCascadeRepeatView.
                    if (Environment.GetCommandLineArgs().Contains("--oathfall-living-stage-probe") && view == livingCascadeRepeatView) yield return new WaitForSecondsRealtime(.65f);
                    // Renderers named with -arch-footing- keep their original state in views 0 and
                    // 1. They are hidden in views 2 and 3. From view 4 on they are shown but cast
                    // no shadows.
                    if (shadowProbe) for (int r = 0; r < probeRenderers.Length; r++) { MeshRenderer renderer = probeRenderers[r]; renderer.enabled = originalEnabled[r] && (view < 2 || view >= 4 || !renderer.name.Contains("-arch-footing-")); renderer.shadowCastingMode = view >= 4 && renderer.name.Contains("-arch-footing-") ? ShadowCastingMode.Off : originalCasting[r]; }
                    // Per-view counters are reset before arming, so frames from the previous view
                    // never count.
                    frames = 0; lastFrame = preFrame = -1; frameIDs.Clear(); armed = true;
                    while (frames < 2 && error == null && Time.realtimeSinceStartup < deadline && SceneManager.GetActiveScene() == scene) yield return new WaitForEndOfFrame();
                    // lastFrame must equal the current frame, so the screenshot follows a verified
                    // render of the pinned pose.
                    bool ok = error == null && frames >= 2 && lastFrame == Time.frameCount && SceneManager.GetActiveScene() == scene && camera.transform.position.Equals(pinnedPosition) && camera.transform.rotation.Equals(pinnedRotation) && settings.Matches(false);
                    // Capture needs a windowed run with no render texture, a full-screen viewport,
                    // each side from 1 to 4096, and at most 4194304 pixels. For example, 1920x1080
                    // gives 2073600 and passes, while 4096x1080 gives 4423680 and fails.
                    bool automaticOutput = !Application.isBatchMode && !target && viewport.Equals(new Rect(0, 0, screenWidth, screenHeight)) && screenWidth > 0 && screenHeight > 0 && screenWidth <= 4096 && screenHeight <= 4096 && (long)screenWidth * screenHeight <= 4194304;
                    if (ok && automaticOutput) pending = ScreenCapture.CaptureScreenshotAsTexture();
                    // Disarming stops both callbacks while the image is analysed and written.
                    armed = false;
                    bool captured = ok && automaticOutput && pending && pending.width == screenWidth && pending.height == screenHeight;
                    Check(captured, "ARTFRAME actual automatic frames and final end-of-frame output view=" + view + " frames=" + frames + " unsupported=" + (error ?? "none"));
                    // The first failed view ends the run, and the finally block still cleans up.
                    if (!captured) yield break;
                    Color32[] pixels = pending.GetPixels32(); int min = 255, max = 0; var bins = new HashSet<int>();
                    // Every 31st pixel is sampled to track the lowest and highest channel. Each
                    // colour is binned at 16 levels per channel: (200,100,50) maps to
                    // 12*256+6*16+3=3171.
                    for (int i = 0; i < pixels.Length; i += 31) { Color32 p = pixels[i]; min = Math.Min(min, Math.Min(p.r, Math.Min(p.g, p.b))); max = Math.Max(max, Math.Max(p.r, Math.Max(p.g, p.b))); bins.Add((p.r >> 4) * 256 + (p.g >> 4) * 16 + (p.b >> 4)); }
                    // An image counts as non-blank only with a channel range above 4 and more than
                    // three colour bins.
                    Check(max - min > 4 && bins.Count > 3, "ARTFRAME actual output nonblank range=" + (max - min) + " bins=" + bins.Count);
                    if (max - min <= 4 || bins.Count <= 3) yield break;
                    // Default-mode labels follow ResolveArtFrameViews' order: 0 landmark, 1 upper
                    // exit, 2 to 4 secret-0 to secret-2, 5 teleporter.
                    string label = Environment.GetCommandLineArgs().Contains("--oathfall-living-stage-probe") ? "living-" + view :
                        Environment.GetCommandLineArgs().Contains("--oathfall-terrain-join-probe") ? "join-" + view :
                        view == 0 ? "landmark-lower" : view == 1 ? "upper-exit-right" : view >= 5 ? "teleporter-lighting" : "secret-" + (view - 2);
                    string path = Path.Combine(Paths.BepInExRootPath, "oathfall-art-frame-" + label + ".png");
                    // An existing file stops the run instead of being replaced.
                    if (File.Exists(path)) { Check(false, "ARTFRAME refuses stale/overwrite output " + path); yield break; }
                    File.WriteAllBytes(path, pending.EncodeToPNG()); captures++;
                    Write("ARTFRAME IMAGE label=" + label + " actualAutomaticNativeFrame=True explicitManualDraws=0 acquisition=WaitForEndOfFrame/ScreenCapture frameIDs=" + string.Join(",", frameIDs.Select(i => i.ToString()).ToArray()) + " lastReadFrame=" + lastFrame + " camera=" + camera.GetInstanceID() + " requestedEye=" + eyes[view] + " actualEye=" + pinnedPosition + " assignmentErrorMetres=" + assignmentError + " pinnedPoseStableExact=True aim=" + aims[view] + " FOV=58 pixels=" + pending.width + "x" + pending.height + " target=" + (target ? target.name : "drawing-backbuffer") + " path=" + path + " realtime=" + Time.realtimeSinceStartup.ToString("R", CultureInfo.InvariantCulture) + " rendererShadowDiagnostic=" + shadowProbe + " noLightingOrGraphicsWrites=True noArtApproval=True");
                    // Clearing pending lets the post-render callback count frames again for the
                    // next view.
                    UnityEngine.Object.Destroy(pending); pending = null;
                }
            }
            finally
            {
                // The null check skips renderers destroyed meanwhile.
                for (int restore = 0; restore < probeRenderers.Length; restore++) if (probeRenderers[restore]) { probeRenderers[restore].enabled = originalEnabled[restore]; probeRenderers[restore].shadowCastingMode = originalCasting[restore]; }
                armed = false;
                Camera.onPreCull -= before; Camera.onPostRender -= after;
                // The nested finally makes sure camera restoration and the cleanup log still run
                // if Destroy throws.
                try { if (pending) Destroy(pending); } finally
                {
                    // The saved pose is applied only in the original scene, never to a camera from
                    // a replacement scene.
                    if (camera && SceneManager.GetActiveScene() == scene)
                    { RestoreNativeCameraLocal(camera, pose); LogNativeCameraPoseRestore("art-frame-finally", camera, pose); Check(NativeCameraWorldPoseExact(camera, pose), "ARTFRAME exact original native camera pose/FOV/parent/target restored"); }
                    else Write("ARTFRAME old pose not written into replacement scene; restoration not claimed");
                    Check(settings.Matches(false), "ARTFRAME original graphics fields unchanged");
                    Write("ARTFRAME CLEANUP callbacksDetached=True readTexturesReleased=True captures=" + captures + " required=" + eyes.Length + " interruptedCleanupStillSynchronous=True");
                }
            }
            // Success needs every view captured before the deadline.
            bool all = captures == eyes.Length && Time.realtimeSinceStartup <= deadline;
            Check(all, "ARTFRAME all requested captures within explicit budget seconds=" + captureBudget + " actual=" + captures + " expected=" + eyes.Length);
        }
        /// <summary>
        /// Fills eyes and aims with matching indices and returns false when any view can't be
        /// placed. Living-stage and terrain-join flags hand off to their own resolvers. Otherwise
        /// there are six views: two eyes standing on named ground meshes, three secret views and
        /// one teleporter view.
        /// </summary>
        private bool ResolveArtFrameViews(out Vector3[] eyes, out Vector3[] aims)
        {
            if (Environment.GetCommandLineArgs().Contains("--oathfall-living-stage-probe")) return ResolveLivingViews(out eyes, out aims);
            if (Environment.GetCommandLineArgs().Contains("--oathfall-terrain-join-probe")) return ResolveJoinViews(out eyes, out aims);
            eyes = new Vector3[2];
            aims = new[] { new Vector3(-194f, 29f, -188f), new Vector3(198.50165f, 86.068787f, 191.03871f) };
            GameObject geometry = OathfallPlugin.Geometry;
            // A missing child transform leaves a null collider, which makes the loop return false.
            Transform yard = geometry.transform.Find("west-rift-yard"), ridge = geometry.transform.Find("east-middle-upper-mineral-ridge");
            MeshCollider[] colliders = { yard ? yard.GetComponent<MeshCollider>() : null, ridge ? ridge.GetComponent<MeshCollider>() : null };
            Vector3[] starts = { new Vector3(-163f, 0f, -156f), new Vector3(202.87917f, 0f, 194.57687f) };
            for (int view = 0; view < 2; view++)
            {
                MeshCollider collider = colliders[view]; if (!collider || !collider.sharedMesh) return false;
                int[] indices = collider.sharedMesh.triangles;
                // Casts from 170 above the start column down 280 units, so it covers heights 170
                // to -110. It keeps only hits on this collider with normal.y above .85, roughly
                // within 32 degrees of flat. View 1 must also pass
                // UpperViewSupportUsesOriginalTriangles. The nearest hit is the highest surface;
                // with no hit, default gives a null collider.
                RaycastHit hit = Physics.RaycastAll(starts[view] + Vector3.up * 170f, Vector3.down, 280f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore).Where(h => h.collider == collider && h.normal.y > .85f && (view == 0 || UpperViewSupportUsesOriginalTriangles(h, indices))).OrderBy(h => h.distance).FirstOrDefault();
                if (!hit.collider) { Write("ARTFRAME unsupported support view=" + view + " noAlternativePose=True"); return false; }
                // The eye is placed 1.7 above the ground hit.
                eyes[view] = hit.point + Vector3.up * 1.7f;
                // A 0.2-radius sphere at the eye must be clear of world geometry.
                if (Physics.CheckSphere(eyes[view], .2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { Write("ARTFRAME unsupported head clearance view=" + view); return false; }
                Vector3 direction = aims[view] - eyes[view];
                // Line of sight to the aim is only logged, never required.
                bool hitFirst = Physics.Raycast(eyes[view], direction.normalized, out RaycastHit first, direction.magnitude + .5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                Write("ARTFRAME SUPPORT view=" + view + " collider=" + collider.name + " triangle=" + hit.triangleIndex + " ground=" + hit.point + " normal=" + hit.normal + " eye=" + eyes[view] + " firstWorldHit=" + (hitFirst ? first.collider.name : "none") + " firstDistance=" + (hitFirst ? first.distance : 0f) + " originalSupportRequired=True visibilityNotForced=True");
            }
            OathfallSecrets secrets = geometry.GetComponentInChildren<OathfallSecrets>();
            // Needs exactly three relics and a live teleporter, because the labels assume views 2
            // to 4 and 5.
            if (!secrets || secrets.relics.Count != 3 || !TeleporterInteraction.instance) return false;
            var allEyes = eyes.ToList(); var allAims = aims.ToList();
            // Each secret view aims 0.65 up in the relic's local space, so TransformPoint applies
            // the relic's rotation and scale.
            for (int i = 0; i < 3; i++) { allEyes.Add(secrets.viewerFeet[i] + Vector3.up * 1.7f); allAims.Add(secrets.relics[i].transform.TransformPoint(Vector3.up * .65f)); }
            // The teleporter view sits at offset (18,4,-18) from the site and aims 1.5 above it.
            Vector3 site = TeleporterInteraction.instance.transform.position; allEyes.Add(site + new Vector3(18f, 4f, -18f)); allAims.Add(site + Vector3.up * 1.5f);
            eyes = allEyes.ToArray(); aims = allAims.ToArray();
            return true;
        }
    }
}
