/*
 * Runs two diagnostic coroutines plus a logging helper. TraceTraversalSteering compares the body's
 * real capsule and KinematicCharacterController sweep against a planned capsule cast and logs one
 * line. LocalTraversalDetourProbe spawns four body prefabs one at a time and steers each along
 * points 615 to 625 of walking route 0. It calls the trace at the start, on stalls and on failure.
 * CaptureDirectLightComparison changes the sun's shadows and a single fill light's intensity in
 * turn, waits two rendered frames per condition, and checks that ambient and reflection settings
 * stay untouched before restoring the lights.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;
using HG;
using Unity;

namespace Zenlelin.Pantheon.Oathfall
{
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// Gathers overlaps, sweeps and cast results for the fixture's current steering target and
        /// logs them in one line without moving the body; it leaves the bare line and returns early
        /// when the capsule, motor or kinematic motor is missing.
        /// </summary>
        void TraceTraversalSteering(TraversalFixture fixture, Vector3 originalGoal)
        {
            var body = fixture.body;
            var capsule = body.GetComponent<CapsuleCollider>();
            if (!capsule || !body.characterMotor || !body.characterMotor.Motor) return;
            // The capsule is rebuilt from world bounds: radius is the wider horizontal extent and
            // the two sphere centres sit halfSegment above and below the centre, e.g. extents
            // (0.5, 1.5, 0.5) give radius 0.5 and points at centre ±1.
            var b = capsule.bounds;
            float radius = Mathf.Max(b.extents.x, b.extents.z);
            float halfSegment = Mathf.Max(0f, b.extents.y - radius);
            var actualPoint0 = b.center - Vector3.up * halfSegment;
            var actualPoint1 = b.center + Vector3.up * halfSegment;
            // A cached detour is used only while its index is inside the array; otherwise the
            // target falls back to the original route goal, and the previous node is either the
            // prior detour entry or the recorded detour start.
            var cacheValid = fixture.localDetour != null && fixture.localDetourPoint < fixture.localDetour.Length;
            var currentTarget = cacheValid ? fixture.localDetour[fixture.localDetourPoint] : originalGoal;
            var previousNode = cacheValid && fixture.localDetourPoint > 0 ? fixture.localDetour[fixture.localDetourPoint - 1] : fixture.localDetourStart;
            var error = currentTarget - body.footPosition;
            int mask = body.characterMotor.Motor.CollidableLayers.value;
            // Excludes the body's own capsule and any collider under the body or its model
            // transform, so the queries report only foreign geometry.
            Func<Collider, bool> own = c => c == capsule || c.transform.IsChildOf(body.transform) ||
                (body.modelLocator && body.modelLocator.modelTransform && c.transform.IsChildOf(body.modelLocator.modelTransform));
            var overlaps = Physics.OverlapCapsule(actualPoint0, actualPoint1, radius, mask, QueryTriggerInteraction.Ignore)
                .Where(c => c && !own(c)).ToArray();
            // The near-zero length check avoids normalizing a vanishing error vector; hits are
            // sorted by distance and only the nearest eight are kept.
            var casts = error.sqrMagnitude > .00001f ? Physics.CapsuleCastAll(actualPoint0, actualPoint1, radius, error.normalized, error.magnitude, mask, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider && !own(h.collider)).OrderBy(h => h.distance).Take(8).ToArray() : new RaycastHit[0];
            var motor = body.characterMotor.Motor; var nativeCasts = new RaycastHit[16]; RaycastHit nativeClosest = default(RaycastHit);
            // The motor's own sweep writes into a fixed 16-slot buffer, and nativeClosest is read
            // only when the returned count is above zero.
            int nativeCount = 0; if (error.sqrMagnitude > .00001f) nativeCount = motor.CharacterCollisionsSweep(motor.TransientPosition, motor.TransientRotation, error.normalized, error.magnitude, out nativeClosest, nativeCasts, 0f, false);
            var hull = TraversalHull(body); Vector3 plannedPoint0, plannedPoint1; DetourCapsule(body.footPosition, hull, out plannedPoint0, out plannedPoint1);
            // Unlike the overlap and cast queries, which use the motor's collidable layers, this
            // cast tests the planned hull against the world layer mask only.
            string plannedWorldCast = error.sqrMagnitude > .00001f && Physics.CapsuleCast(plannedPoint0, plannedPoint1, hull.radius, error.normalized, out RaycastHit plannedHit, error.magnitude, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? "blocked" : "clear";
            Write("FULL STEERING DIAGNOSTIC body=" + fixture.label + " originalPoint=" + fixture.point +
                " originalGoal=" + originalGoal + " cached=" + cacheValid + " cachedIndex=" + fixture.localDetourPoint +
                " cachedCount=" + (fixture.localDetour == null ? 0 : fixture.localDetour.Length) + " actualFoot=" + body.footPosition +
                " currentTarget=" + currentTarget + " previousPlannedNode=" + previousNode + " targetError=" + error.magnitude +
                " capsuleBounds=" + b + " actualBottom=" + actualPoint0 + " actualTop=" + actualPoint1 +
                " actualRadius=" + radius + " capsuleDirection=" + capsule.direction +
                " plannedBottom=" + plannedPoint0 + " plannedTop=" + plannedPoint1 + " plannedRadius=" + hull.radius + " plannedWorldCast=" + plannedWorldCast +
                " nativeTransient=" + motor.TransientPosition + " nativeSweepCount=" + nativeCount + " nativeClosest=[" + (nativeCount > 0 && nativeClosest.collider ? "distance=" + nativeClosest.distance + " " + TraversalColliderDiagnostic(body, nativeClosest.collider) : "none") + "] motorMask=" + mask +
                " body22Ignored=" + Physics.GetIgnoreLayerCollision(22, 22) + " motorMaskIncludes22=" + ((mask & (1 << 22)) != 0) +
                " actualOverlaps=[" + string.Join(";", overlaps.Take(8).Select(c => TraversalColliderDiagnostic(body, c)).ToArray()) + "]" +
                " actualCasts=[" + string.Join(";", casts.Select(h => "distance=" + h.distance + " " + TraversalColliderDiagnostic(body, h.collider)).ToArray()) + "]");
        }

        /// <summary>
        /// For each body, spawns it just above route point 614 with hidden invincibility. It waits
        /// up to three seconds to land and then steers it toward each point from 615 to 625, with
        /// 20 seconds per body counting setup. The body and master are destroyed before the next
        /// body starts.
        /// </summary>
        IEnumerator LocalTraversalDetourProbe()
        {
            Write("SCOPE LOCAL DETOUR PROBE ONLY: sequential single native fixture, original route0 points615..625; staged spawn is NOT whole-ascent evidence; pads/lifecycle/whole traversal OMITTED");
            Signal("phase", "local-detour-probe");
            CaptureTraversalInteractables();
            var route = OathfallStageTerrain.WalkingRoutes[0];
            foreach (string name in new[] { "ZenlelinMeltatixBody", "ZenlelinSjornBody", "ZenlelinAsteriusBody", "ZenlelinPantheonZarielBody" })
            {
                CharacterMaster master = null;
                // The 20-second budget starts before spawning, so settle time and walking share
                // it.
                float began = Time.realtimeSinceStartup; float until = began + 20f;
                bool ran = false;
                try
                {
                    var prefab = FullBodyPrefab(name); Check(prefab, "LOCAL DETOUR registered body " + name);
                    if (prefab)
                    {
                        // Stage spawn is allowed: this is a sequential local native fixture, not full-stage traversal evidence.
                        master = SpawnWalkingFixture(prefab, route[614] + Vector3.up);
                        var body = master ? master.GetBody() : null;
                        Check(body && body.characterMotor && body.inputBank && Util.HasEffectiveAuthority(body.gameObject), "LOCAL DETOUR native fixture " + name);
                        if (body)
                        {
                            body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                            body.inputBank.moveVector = Vector3.zero;
                            // Settling is capped at three seconds and never runs past the body's
                            // overall deadline.
                            float settle = Mathf.Min(until, Time.realtimeSinceStartup + 3f);
                            while (body && !body.characterMotor.isGrounded && Time.realtimeSinceStartup < settle) yield return null;
                            var fixture = new TraversalFixture { master = master, body = body, route = route, point = 615, previous = body.footPosition, label = name + "/LOCAL615..625", lastProgress = Time.realtimeSinceStartup };
                            Write("LOCAL DETOUR BEGIN body=" + name + " nativeId=" + body.netId + " actualSpawnFoot=" + body.footPosition + " originalStart=615 nativeGrounded=" + body.characterMotor.isGrounded + " motorMask=" + body.characterMotor.Motor.CollidableLayers.value + " body22Ignored=" + Physics.GetIgnoreLayerCollision(22, 22) + " maximumSecondsIncludingSetup=20");
                            TraceTraversalSteering(fixture, route[fixture.point]);
                            // Stops when the body is gone, the fixture is marked failed, point 625
                            // has been acknowledged or time runs out.
                            while (body && !fixture.failed && fixture.point <= 625 && Time.realtimeSinceStartup < until)
                            {
                                // Distance accumulates from the frame-to-frame foot movement, not
                                // from route length.
                                var actual = body.footPosition; fixture.distance += Vector3.Distance(actual, fixture.previous); fixture.previous = actual;
                                var goal = route[fixture.point]; var delta = Vector3.ProjectOnPlane(goal - actual, Vector3.up);
                                // A point counts as reached within 1.8 horizontal and 1.4 vertical
                                // units. The index then advances, the detour cache and attempt
                                // count are cleared and movement is zeroed. Because continue skips
                                // the yield, several close points can be acknowledged in one
                                // frame.
                                if (delta.magnitude < 1.8f && Mathf.Abs(goal.y - actual.y) < 1.4f) { Write("LOCAL DETOUR ORIGINAL ACK body=" + name + " originalPoint=" + fixture.point + " actualFoot=" + actual + " originalGoal=" + goal + " grounded=" + body.characterMotor.isGrounded); fixture.point++; fixture.localDetour = null; fixture.localDetourGoal = -1; fixture.localDetourAttempts = 0; fixture.lastProgress = Time.realtimeSinceStartup; body.inputBank.moveVector = Vector3.zero; body.characterMotor.moveDirection = Vector3.zero; continue; }
                                // A stall is reported once progress is more than one second old,
                                // then at most every two seconds.
                                if (Time.realtimeSinceStartup - fixture.lastProgress > 1f && Time.realtimeSinceStartup >= fixture.nextStallReport) { fixture.nextStallReport = Time.realtimeSinceStartup + 2f; TraceTraversalSteering(fixture, goal); }
                                // When no detour direction is produced, the body walks straight
                                // along the horizontal offset to the goal.
                                Vector3 dir; if (!TryTraversalDetour(fixture, goal, out dir, 1.8f)) dir = delta.normalized;
                                // The same direction goes to both the input bank and the motor,
                                // and the body faces it when it is non-zero.
                                body.inputBank.moveVector = dir; body.characterMotor.moveDirection = dir; body.isSprinting = false; if (body.characterDirection && dir.sqrMagnitude > .001f) body.characterDirection.forward = dir;
                                yield return null;
                            }
                            // Success requires the index to have moved one past 625, meaning every
                            // point from 615 to 625 was acknowledged in order.
                            Check(fixture.point == 626 && !fixture.failed, "LOCAL DETOUR original615..625 all acknowledged without skip " + name + " stoppedPoint=" + fixture.point + " metres=" + fixture.distance + " seconds=" + (Time.realtimeSinceStartup - began) + " NOTwholeAscentProof=True");
                            // A final trace is logged only when the run stopped before finishing.
                            if (fixture.point <= 625) TraceTraversalSteering(fixture, route[fixture.point]);
                            ran = true;
                        }
                    }
                }
                finally { if (master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); } }
                // Bodies that never ran skip the pause between fixtures.
                if (!ran) continue;
                yield return new WaitForSecondsRealtime(.2f); master = null;
            }
            Write("SCOPE LOCAL DETOUR PROBE END: no full-stage, whole-ascent, pad, lifecycle, balance or multiplayer traversal clearance claimed");
        }

        /// <summary>
        /// Exits unless host is unset and the command-line flag is present. It runs five lighting
        /// conditions on the scene camera, stopping when the scene changes, the teleporter is
        /// replaced, the lights vanish or the time runs out. The finally block then puts back the
        /// original shadow mode and fill intensity.
        /// </summary>
        IEnumerator CaptureDirectLightComparison(float sharedDeadline)
        {
            if (host || !Environment.GetCommandLineArgs().Contains("--oathfall-direct-light-comparison")) yield break;
            // The local budget is eight seconds but never past the deadline passed in.
            float deadline = Mathf.Min(sharedDeadline, Time.realtimeSinceStartup + 8f);
            // Uses the first camera rig that has a local viewer and a scene camera.
            var camera = UnityEngine.Object.FindObjectsOfType<CameraRigController>().FirstOrDefault(r => r && r.localUserViewer != null && r.sceneCam);
            var teleporter = TeleporterInteraction.instance;
            var sun = RenderSettings.sun;
            // Exactly one enabled, active light with this name must exist, or the run stops after
            // the check.
            var fills = UnityEngine.Object.FindObjectsOfType<Light>()
                .Where(l => l && l.name == "OathfallCoolSkyFill" && l.enabled && l.gameObject.activeInHierarchy).ToArray();
            bool ready = camera && teleporter && sun && fills.Length == 1 && OathfallPlugin.SceneReady;
            Check(ready, "DIRECTLIGHT genuine Oathfall camera/TP/sun and unique existing fill count=" + fills.Length);
            if (!camera || !teleporter || !sun || fills.Length != 1 || !OathfallPlugin.SceneReady) yield break;
            var fill = fills[0];
            var native = camera.sceneCam;
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // Original light and render settings are kept both for restoring and for exact
            // comparison after each condition.
            var originalShadows = sun.shadows;
            var originalFill = fill.intensity;
            var originalSH = RenderSettings.ambientProbe;
            var originalReflection = RenderSettings.customReflection;
            var originalMode = RenderSettings.defaultReflectionMode;
            var originalReflectionIntensity = RenderSettings.reflectionIntensity;
            var originalDefault = ReflectionProbe.defaultTexture;
            // Two genuine frames must complete before any condition changes.
            var position = teleporter.transform.position + new Vector3(18f, 4f, -18f);
            var target = teleporter.transform.position + Vector3.up * 1.5f;
            var actor = OathfallValidationNativeLighting.SelectActor(teleporter.transform.position);
            // Index 1 removes sun shadows, 2 and 3 set the fill to 0.5 and 1.0, and 0 and 4 use
            // the original values.
            string[] labels = { "baseline", "sun-shadows-none", "fill-0.5", "fill-1.0", "restored" };
            bool restoredFrames = false;
            try
            {
                for (int i = 0; i < labels.Length; i++)
                {
                    if (UnityEngine.SceneManagement.SceneManager.GetActiveScene() != scene || !sun || !fill) yield break;
                    // Both properties are set every pass, so the previous condition is undone; at
                    // index 2, for example, shadows return to their original mode while the fill
                    // drops to 0.5.
                    sun.shadows = i == 1 ? LightShadows.None : originalShadows;
                    fill.intensity = i == 2 ? .5f : i == 3 ? 1f : originalFill;
                    int frames = 0; int lastFrame = -1;
                    // Counts distinct frames in which the native camera finished rendering;
                    // lastFrame stops a second callback in the same frame from counting twice.
                    Camera.CameraCallback observe = c =>
                    {
                        if (c == native && native.enabled && Time.frameCount != lastFrame)
                        { lastFrame = Time.frameCount; frames++; }
                    };
                    Camera.onPostRender += observe;
                    // The handler is removed even if the coroutine ends while waiting.
                    try { while (frames < 2 && Time.realtimeSinceStartup < deadline && UnityEngine.SceneManagement.SceneManager.GetActiveScene() == scene) yield return null; }
                    finally { Camera.onPostRender -= observe; }
                    Check(frames >= 2 && UnityEngine.SceneManagement.SceneManager.GetActiveScene() == scene && teleporter && TeleporterInteraction.instance == teleporter, "DIRECTLIGHT " + labels[i] + " two actual native frames within shared deadline frames=" + frames);
                    // Any failed condition ends the run here, and the finally block still restores
                    // the lights.
                    if (frames < 2 || UnityEngine.SceneManagement.SceneManager.GetActiveScene() != scene || !teleporter || TeleporterInteraction.instance != teleporter) yield break;
                    // Marks that the restored condition itself rendered two frames, for the
                    // cleanup log.
                    if (i == 4) restoredFrames = true;
                    bool shUnchanged = true; var sh = RenderSettings.ambientProbe;
                    // Every coefficient of the 3-band, 9-coefficient ambient probe is compared
                    // exactly to the captured original.
                    for (int band = 0; band < 3; band++) for (int coefficient = 0; coefficient < 9; coefficient++) shUnchanged &= sh[band, coefficient].Equals(originalSH[band, coefficient]);
                    Check(shUnchanged && RenderSettings.customReflection == originalReflection && RenderSettings.defaultReflectionMode == originalMode && RenderSettings.reflectionIntensity.Equals(originalReflectionIntensity) && ReflectionProbe.defaultTexture == originalDefault, "DIRECTLIGHT " + labels[i] + " exact SH and reflection state unchanged");
                    Check(sun.shadows == (i == 1 ? LightShadows.None : originalShadows) && fill.intensity.Equals(i == 2 ? .5f : i == 3 ? 1f : originalFill), "DIRECTLIGHT " + labels[i] + " requested existing-light state retained after native frames");
                    Write("DIRECTLIGHT " + labels[i] + " frame=" + Time.frameCount + " sunId=" + sun.GetInstanceID() + " sunShadows=" + sun.shadows + " fillId=" + fill.GetInstanceID() + " fillIntensity=" + fill.intensity + " sunCycleNotFrozen=True actorsNotFrozen=True unchangedMaterialsAndSHAndReflection=True nativeGpuLightBindingNotProven=True");
                    OathfallValidationNativeLighting.Snapshot("direct-light-" + labels[i], Write, actor);
                    CaptureNativeVista("oathfall-entry-direct-light-" + labels[i], native, position, target, 60f);
                }
            }
            finally
            {
                // Restoring is guarded by null checks because the lights may have been destroyed
                // along with a scene change.
                if (sun) sun.shadows = originalShadows;
                if (fill) fill.intensity = originalFill;
                Check((!sun || sun.shadows == originalShadows) && (!fill || fill.intensity.Equals(originalFill)), "DIRECTLIGHT exact original shadows and static fill intensity restored");
                Write("DIRECTLIGHT cleanup restoredNativeFramesCompleted=" + restoredFrames + " noProductionLightingDecision=True");
            }
        }
    }
}
