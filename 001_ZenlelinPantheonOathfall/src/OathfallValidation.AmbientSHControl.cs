/*
 * Runs a three-phase ambient spherical-harmonics control on the existing scene camera, but only
 * for a non-host run started with the `--oathfall-ambient-sh-control` argument. It first checks
 * every prerequisite and gives up without changing anything if one fails: camera, teleporter,
 * geometry, probe views, a finite baseline, the light count and the renderer set. It then hooks
 * three Camera callbacks that share the coroutine's local state. These pin the camera pose, write
 * the expected ambient probe once per rendered frame, and count post-render callbacks during a
 * capture. Each phase (baseline, offset, restored) waits for two sampled frames, verifies the
 * retained state, takes one image and checks that exactly one callback fired. A finally block
 * detaches the hooks, restores the probe and camera only if the original scene is still active,
 * and logs the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// The effective deadline is the earlier of the shared deadline and 12 seconds from now.
        /// For example, with the shared deadline at 100s, a start at 95s gives 100s and a start at
        /// 80s gives 92s.
        /// </summary>
        private IEnumerator CaptureAmbientSHControlAfterContractSettles(float sharedDeadline)
        {
            // Without this exact argument, or on the host, the coroutine finishes on its first
            // step and does nothing.
            if (!host && System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "--oathfall-ambient-sh-control"))
            {
                float deadline = Mathf.Min(sharedDeadline, Time.realtimeSinceStartup + 12f);
                // Only a camera rig that already exists and has a scene camera is used; no camera
                // is created.
                var existingNativeCamera = UnityEngine.Object.FindObjectsOfType<CameraRigController>()
                    .FirstOrDefault(c => c != null && c.sceneCam != null);
                Camera native = existingNativeCamera
                    ? existingNativeCamera.sceneCam
                    : null;
                var geometry = OathfallPlugin.Geometry;
                var tp = TeleporterInteraction.instance;
                // Each early exit below writes an UNSUPPORTED line, fails a Check and ends before
                // any setting is changed.
                if (!(native && native.enabled && native.GetComponent<SceneCamera>()
                    && geometry && tp && OathfallPlugin.SceneReady))
                {
                    Write("AMBIENTSH UNSUPPORTED reason=no-existing-genuine-camera-or-TP noMutation=True");
                    Check(false, "AMBIENTSH requested three-image coverage unsupported before mutation");
                    yield break;
                }
                // Only index 1 of the resolved eye and aim arrays is used later, for both the
                // pinned pose and the captures.
                if (!ResolveGraphicsProbeViews(out Vector3[] eyes, out Vector3[] aims))
                {
                    Write("AMBIENTSH UNSUPPORTED reason=settings-supported-views-unavailable noFloatingFallback=True noMutation=True");
                    Check(false, "AMBIENTSH requested three-image coverage unsupported before mutation");
                    yield break;
                }
                var scene = SceneManager.GetActiveScene();
                // The pose and the probe are captured before any change, so the finally block has
                // the exact values to restore.
                var originalCamera = RememberNativeCameraPose(native);
                var originalSH = RenderSettings.ambientProbe;
                // The baseline is compared with itself at zero tolerance; the logged reason treats
                // a failed self-match as non-finite coefficients.
                if (!AmbientSHMatches(originalSH, originalSH, 0f))
                {
                    Write("AMBIENTSH UNSUPPORTED reason=nonfinite-baseline-SH noMutation=True");
                    Check(false, "AMBIENTSH finite baseline prerequisite");
                    yield break;
                }
                // This snapshot lets later Matches calls detect changes to render settings other
                // than the ambient probe.
                var guards = AmbientSHGuard.Read();
                // Active lights are sorted by instance ID so that the snapshot order is
                // deterministic; more than 32 aborts the run.
                var lights = UnityEngine.Object.FindObjectsOfType<Light>()
                    .Where(l => l && l.gameObject.activeInHierarchy)
                    .OrderBy(l => l.GetInstanceID())
                    .ToArray();
                if (lights.Length > 32)
                {
                    Write("AMBIENTSH UNSUPPORTED reason=light-inventory-cap-exceeded noMutation=True");
                    Check(false, "AMBIENTSH requested three-image coverage unsupported before mutation");
                    yield break;
                }
                // Each light is snapshotted here. Drift reported by Exact() later marks the result
                // as confounded but does not stop the run.
                var lightStates = lights
                    .Select(l => new AmbientSHLight(l))
                    .ToArray();
                var actor = OathfallValidationNativeLighting.SelectActor(tp.transform.position);
                // A renderer counts as a target only if it is non-null, does not use the error
                // shader, and its material's render queue is within 2000–2450 inclusive. So 2450
                // passes, while 2451 or 3000 fail.
                var opaque = new Func<Renderer, bool>(r => r
                    && r.sharedMaterial.shader.name != "Hidden/InternalErrorShader"
                    && r.sharedMaterial.renderQueue >= 2000 && r.sharedMaterial.renderQueue <= 2450);
                var targets = new List<Renderer>();
                // Inactive children are included before filtering. Between 1 and 8 qualifying
                // teleporter renderers are required.
                var renderers = tp.GetComponentsInChildren<Renderer>(true)
                    .Where(opaque)
                    .OrderBy(r => r.GetInstanceID())
                    .ToArray();
                if (renderers.Length == 0 || renderers.Length > 8)
                {
                    Write("AMBIENTSH UNSUPPORTED reason=TP-renderer-count-outside1to8 noMutation=True");
                    Check(false, "AMBIENTSH requested three-image coverage unsupported before mutation");
                    yield break;
                }
                // At least one teleporter base is required. The bases are only logged, while every
                // qualifying teleporter renderer becomes a target.
                var bases = renderers.Where(new Lambdas().IsTeleporterBase).ToArray();
                if (bases.Length == 0)
                {
                    Write("AMBIENTSH UNSUPPORTED reason=no-active-native-TP-base-matTeleporterClean noMutation=True");
                    Check(false, "AMBIENTSH actual TP base surface coverage required");
                    yield break;
                }
                foreach (var r in bases)
                    Write("AMBIENTSH TARGET role=tp-base renderer=" + r.GetInstanceID() + " name=" + r.name
                        + " active=" + r.gameObject.activeInHierarchy + " enabled=" + r.enabled
                        + " materials=" + string.Join(",", r.sharedMaterials.Select(m => m ? m.name : "none")));
                targets.AddRange(renderers);
                // The empty default keeps the coverage logs and the later Distinct valid when no
                // actor was selected.
                var exactActorRenderers = new Renderer[0];
                if (actor)
                {
                    // The model transform is preferred when it exists; only the three lowest-ID
                    // qualifying renderers are taken.
                    var actorRoot = actor.modelLocator && actor.modelLocator.modelTransform
                        ? actor.modelLocator.modelTransform : actor.transform;
                    exactActorRenderers = actorRoot.GetComponentsInChildren<Renderer>(true)
                        .Where(opaque)
                        .OrderBy(r => r.GetInstanceID())
                        .Take(3)
                        .ToArray();
                    targets.AddRange(exactActorRenderers);
                }
                // Actor coverage is optional. Zero actor renderers is logged with a reason but
                // does not abort the run.
                Write("AMBIENTSH ACTOR COVERAGE bodyPresent=" + (actor != null)
                    + " bodyId=" + (actor ? actor.GetInstanceID() : 0)
                    + " selectedActiveOpaqueRenderers=" + exactActorRenderers.Length
                    + " supported=" + (exactActorRenderers.Length > 0)
                    + " reason=" + (exactActorRenderers.Length == 0
                        ? "no-selected-active-opaque-golem-surface" : "existing-active-modeled-surfaces")
                    + " imageVisibilityUnverified=True noSpawn=True noFreeze=True");
                foreach (var r in exactActorRenderers)
                    Write("AMBIENTSH TARGET role=golem-surface renderer=" + r.GetInstanceID()
                        + " name=" + r.name + " active=" + r.gameObject.activeInHierarchy
                        + " enabled=" + r.enabled);
                // Existing Blend Probe renderers observe the same native ambient
                // mutation on later rendered frames.
                targets = targets.Distinct().ToList();
                // Every target must blend light probes, because only those renderers pick up the
                // ambient-probe change being tested.
                if (targets.Any(r => r.lightProbeUsage != LightProbeUsage.BlendProbes))
                {
                    Write("AMBIENTSH UNSUPPORTED reason=target-not-native-BlendProbes noMutation=True");
                    Check(false, "AMBIENTSH requested control coverage unsupported before mutation");
                    yield break;
                }
                Write("AMBIENTSH existingActorBody=" + (actor != null) + " actorId=" + (actor ? actor.GetInstanceID() : 0)
                    + " tpBaseCount=" + bases.Length + " selectedActorRendererCount=" + exactActorRenderers.Length
                    + " actorSurfaceCoverageSupported=" + (exactActorRenderers.Length > 0)
                    + " noSpawn=True noActorFreeze=True renderers=" + targets.Count);
                // Each entry is "rendererId:materialId", with "0" standing for no material, in
                // target order. retain compares the whole sequence, so a material swap or a
                // reorder is caught.
                var materialIds = targets.Select(r => r.GetInstanceID() + ":"
                    + (r.sharedMaterial ? r.sharedMaterial.GetInstanceID().ToString() : "0")).ToArray();
                // These locals are shared by the lambdas below. state indexes phaseNames, and
                // frames counts sampled frames per phase.
                int state = 0;
                int frames = 0;
                int lastFrame = -1;
                int captures = 0;
                int captureCallbacks = 0;
                int postFrame = -1;
                bool armed = false;
                bool capturing = false;
                bool lightDrift = false;
                bool sceneLost = false;
                string unsupported = null;
                var expected = originalSH;
                var firstFrames = new List<int>();
                // Only the first failure reason is kept, through ??. A scene change returns early
                // and also skips the light check. The settings guard is consulted only when
                // requireUnmutated is true. Light drift is recorded separately and never sets
                // unsupported.
                Action<string, bool> retain = (phase, requireUnmutated) =>
                {
                    if (SceneManager.GetActiveScene() != scene)
                    {
                        sceneLost = true;
                        unsupported = unsupported ?? "scene-exit-" + phase;
                        return;
                    }
                    if (!geometry || !tp || targets.Any(r => !r || !opaque(r)))
                        unsupported = unsupported ?? "owned-target-lost-" + phase;
                    else if (!materialIds.SequenceEqual(targets.Select(r => r.GetInstanceID() + ":"
                        + (r.sharedMaterial ? r.sharedMaterial.GetInstanceID().ToString() : "0"))))
                        unsupported = unsupported ?? "target-material-changed-" + phase;
                    else if (!AmbientSHMatches(RenderSettings.ambientProbe, expected, 0f))
                        unsupported = unsupported ?? "cpu-sh-not-retained-" + phase;
                    else if (requireUnmutated && !guards.Matches())
                        unsupported = unsupported ?? "non-sh-settings-mutated-" + phase;
                    if (lightStates.Any(l => !l.Exact()))
                        lightDrift = true;
                };
                // Pre-cull runs before each render of the native camera, so while the phase is
                // armed gameplay camera movement cannot change the sampled view.
                Camera.CameraCallback pinNative = camera =>
                {
                    if (camera == native && armed)
                    {
                        native.transform.SetPositionAndRotation(eyes[1],
                            Quaternion.LookRotation(aims[1] - eyes[1]));
                        native.fieldOfView = 58f;
                    }
                };
                // This counts at most one sample per frameCount and writes the expected probe
                // before that render. It is suppressed during capture so that the capture does not
                // count as a settle frame.
                Camera.CameraCallback sampleNative = camera =>
                {
                    if (camera == native && armed && !capturing && native.enabled
                        && Time.frameCount != lastFrame)
                    {
                        lastFrame = Time.frameCount;
                        RenderSettings.ambientProbe = expected;
                        firstFrames.Add(lastFrame);
                        ++frames;
                    }
                };
                // This counts post-render callbacks only while a capture is in progress and
                // records the frame they occurred on.
                Camera.CameraCallback refreshNative = camera =>
                {
                    if (camera == native && capturing)
                    {
                        ++captureCallbacks;
                        postFrame = Time.frameCount;
                    }
                };
                string[] phaseNames;
                try
                {
                    // The hooks are attached inside try, so the finally block detaches them on a
                    // break or an exception.
                    Camera.onPreCull += pinNative;
                    Camera.onPreRender += sampleNative;
                    Camera.onPostRender += refreshNative;
                    phaseNames = new[] { "baseline", "neutral-l0-plus004", "restored" };
                    state = 0;
                    while (state < 3)
                    {
                        // Phase 1 uses the offset probe; phases 0 and 2 use the original, so the
                        // third image checks the return to baseline.
                        expected = state == 1 ? AmbientSHOffset(originalSH) : originalSH;
                        frames = 0;
                        lastFrame = -1;
                        firstFrames.Clear();
                        armed = true;
                        // This yields one frame at a time until two sampled frames, a failure, the
                        // deadline or a scene change.
                        while (frames < 2 && unsupported == null
                            && Time.realtimeSinceStartup < deadline && SceneManager.GetActiveScene() == scene)
                            yield return null;
                        if (frames != 2 || unsupported != null
                            || Time.realtimeSinceStartup >= deadline || SceneManager.GetActiveScene() != scene)
                        {
                            unsupported = unsupported ?? "timeout-or-scene-exit-before-two-frames";
                            break;
                        }
                        // State is verified before the image, including that no non-probe settings
                        // changed.
                        retain("before-image", true);
                        if (unsupported != null) break;
                        // Half a second must remain for the image. For example, with the deadline
                        // at 92s, a time of 91.6s gives 92.1 ≥ 92 and the run aborts.
                        if (Time.realtimeSinceStartup + 0.5f >= deadline)
                        {
                            unsupported = "insufficient-shared-time-reserve-for-image";
                            break;
                        }
                        captureCallbacks = 0;
                        postFrame = -1;
                        // Setting capturing stops the probe writes in sampleNative and starts the
                        // counting in refreshNative. The inner finally clears it even if the
                        // capture throws.
                        capturing = true;
                        try
                        {
                            // The capture uses the same pose and 58° field of view that pinNative
                            // enforces.
                            CaptureNativeVista("oathfall-entry-ambient-sh-" + phaseNames[state], native,
                                eyes[1], aims[1], 58f);
                        }
                        finally
                        {
                            capturing = false;
                        }
                        retain("after-image", true);
                        armed = false;
                        if (unsupported != null)
                            break;
                        // Exactly one post-render callback on the current frame is required,
                        // meaning the capture rendered within this call.
                        if (captureCallbacks != 1 || postFrame != Time.frameCount)
                        {
                            unsupported = unsupported ?? "genuine-image-callback-not-exactly-one";
                            break;
                        }
                        captures++;
                        Write("AMBIENTSH IMAGE state=" + phaseNames[state] + " settleFrameIDs="
                            + string.Join(",", firstFrames) + " captureFrame=" + postFrame
                            + " captureCallbacks=" + captureCallbacks + " captures=" + captures
                            + " cpuRetainedBeforeAfterImage=True gpuBufferReadback=False lightStateDrift="
                            + lightDrift + " actorPosition=" + (actor ? actor.transform.position : Vector3.zero)
                            + " actorsNotFrozen=True");
                        // A phase that finishes after the deadline is discarded and not counted
                        // toward the next state.
                        if (Time.realtimeSinceStartup > deadline)
                        {
                            unsupported = "deadline-exceeded-during-readback";
                            break;
                        }
                        ++state;
                    }
                }
                finally
                {
                    // Disarming first stops the callbacks from acting before they are removed.
                    armed = false;
                    Camera.onPreCull -= pinNative;
                    Camera.onPreRender -= sampleNative;
                    Camera.onPostRender -= refreshNative;
                    // Restoration is gated on the original scene, so old settings and the old pose
                    // are never written into a replacement scene.
                    bool sameScene = SceneManager.GetActiveScene() == scene;
                    if (sameScene)
                    {
                        // The original probe is written back, then the exact probe match and the
                        // unchanged non-probe settings are checked together.
                        RenderSettings.ambientProbe = originalSH;
                        Check(AmbientSHMatches(RenderSettings.ambientProbe, originalSH, 0f) && guards.Matches(),
                            "AMBIENTSH exact original27 coefficient/mode/color/reflection/fog restoration");
                    }
                    else
                    {
                        Write("AMBIENTSH RESTORE sameOwnedScene=False oldSettingsNotWrittenIntoReplacementScene=True originalSceneRestorationNotClaimed=True");
                    }
                    if (sameScene && native)
                    {
                        // The camera is restored only if it still exists, and the world pose is
                        // then checked for an exact match.
                        RestoreNativeCameraLocal(native, originalCamera);
                        LogNativeCameraPoseRestore("ambient-sh-finally", native, originalCamera);
                        Check(NativeCameraWorldPoseExact(native, originalCamera), "AMBIENTSH original native camera exact restoration");
                    }
                    if (!sameScene)
                        Write("AMBIENTSH CAMERA RESTORE skippedBecauseOriginalSceneExited=True oldPoseNotWrittenIntoReplacementScene=True");
                    Write("AMBIENTSH SUMMARY captures=" + captures + " max=3 unsupported=" + (unsupported ?? "none")
                        + " sceneLost=" + sceneLost + " lightStateDrift=" + lightDrift
                        + " delegatesDetached=True nativeResourcesCreated=0 sourceSettingsChangedOnlyAmbientProbe=True"
                        + " noProductionLightingDecision=True settleFramesPerState=2 maxExplicitImageRenders=3"
                        + " additionalCaptureDrawNotHidden=True");
                    // Only completed captures count, so an abort in any phase fails this check.
                    Check(captures == 3, "AMBIENTSH requested three-image coverage actual=" + captures
                        + " unsupported=" + (unsupported ?? "none") + " skippedDoesNotCount=True");
                    // The outcome is classed in order: unsupported or scene lost first, then light
                    // drift as confounded, and only otherwise the final in-deadline check.
                    if (unsupported != null || !sameScene)
                        Write("AMBIENTSH UNSUPPORTED CONTROL: no negative lighting/binding inference, retained-state or lifecycle prerequisite failed");
                    else if (lightDrift)
                        Write("AMBIENTSH CONFOUNDED: CPU SH retained but baseline light state drifted; no pure-SH causal claim");
                    else
                        Check(captures == 3 && Time.realtimeSinceStartup <= deadline,
                            "AMBIENTSH three images within own12s/shared22s retained controls; image analysis still required");
                }
            }
        }
    }
}
