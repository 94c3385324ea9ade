/*
 * Holds three runtime checks for the validation MonoBehaviour, all reporting through the shared
 * Check, Write and Signal members. The first logs a graphics settings context line for a camera.
 * The grove check runs on a client only. It reads each native plant's private state through
 * reflection, teleports the local owner beside one plant, and samples that plant's bend. It then
 * restores the owner's foot and input, watches the bend decay, and acks PASS or FAIL to its peer.
 * The light check rotates the sun and fill through four states and captures native frames for
 * each. Every change it makes is restored in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using RoR2;
using RoR2.UI;
using KinematicCharacterController;

namespace Zenlelin.Pantheon.Oathfall
{
    // Runtime proof runner for Oathfall. Phases emit one or more contract lines;
    // each line is PASS or FAIL.
    internal sealed partial class OathfallValidation : MonoBehaviour
    {
        /// <summary>
        /// Writes one SETTINGS CONTEXT line covering the quality preset, shadow and texture
        /// settings, screen mode, and the camera's viewport, projection, target and rendering path;
        /// explicitOverride is true only for the "graphics-stress" row.
        /// </summary>
        void LogGraphicsProbeContext(string row, int view, Camera native)
        {
            // An index outside the names array is reported as "invalid" rather than indexing out
            // of range; a camera without a target texture is reported as "backbuffer".
            int index = QualitySettings.GetQualityLevel();
            string[] names = QualitySettings.names;
            Write("SETTINGS CONTEXT row=" + row + " view=" + view + " frame=" + Time.frameCount +
                " presetIndex=" + index + " presetNames=[" + string.Join(",", names) + "] activePreset=" +
                (index >= 0 && index < names.Length ? names[index] : "invalid") +
                " explicitOverride=" + (row == "graphics-stress") +
                " lowPresetClaim=False shadows=" + QualitySettings.shadows + " shadowDistance=" +
                QualitySettings.shadowDistance + " shadowResolution=" +
                QualitySettings.shadowResolution + " textureLimit=" + QualitySettings.masterTextureLimit +
                " lodBias=" + QualitySettings.lodBias + " pixelLights=" + QualitySettings.pixelLightCount +
                " screen=" + Screen.width + "x" + Screen.height + " mode=" + Screen.fullScreenMode +
                " pixelRect=" + native.pixelRect.ToString() + " aspect=" +
                native.aspect.ToString("R", CultureInfo.InvariantCulture) +
                " fieldOfView=" + native.fieldOfView + " projection=" +
                native.projectionMatrix.ToString("G9") +
                " target=" + (native.targetTexture
                    ? native.targetTexture.name + "/" + native.targetTexture.width + "x" +
                        native.targetTexture.height
                    : "backbuffer") +
                " renderPath=" + native.actualRenderingPath + " HDR=" + native.allowHDR +
                " reduced=" + OathfallSurfaceArt.ReducedDecorativeEffects() +
                " sun=" + (RenderSettings.sun ? RenderSettings.sun.name : "none") +
                " sunShadows=" + (RenderSettings.sun ? RenderSettings.sun.shadows.ToString() : "none") +
                " actorNotForced=True UISettingsUntested=True " +
                "qualityPropertyReadbackNotGPUMipResidencyProof=True");
        }

        /// <summary>
        /// Client-side coroutine with a 10 second real-time budget. Every early exit signals
        /// "full-client-ack" with phase|FAIL, so the peer gets an answer on each failed
        /// precondition.
        /// </summary>
        IEnumerator GroveReactionClient(CharacterBody owner, string phase)
        {
            // Sub-windows are carved from this single deadline: the fixture search stops at
            // deadline-6, sampling ends by deadline-3, and the decay watch ends by deadline-0.2.
            float deadline = Time.realtimeSinceStartup + 10f;
            // The final ack is PASS only if no Check made during this run raised the shared
            // failures count.
            int failuresBefore = failures;
            GameObject geometry = OathfallPlugin.Geometry;
            OathfallNativeGroves groves = geometry ? geometry.GetComponentInChildren<OathfallNativeGroves>() : null;
            CapsuleCollider own = owner ? owner.GetComponent<CapsuleCollider>() : null;
            // Requires a non-host full run, an authenticated owner, and a Y-axis capsule
            // (direction 1) taller than .5 and wider than .1 horizontally.
            bool prerequisites = !host && full && GroveReactionAuthenticated(owner, geometry) &&
                own && own.direction == 1 && own.bounds.size.y > .5f &&
                Mathf.Max(own.bounds.extents.x, own.bounds.extents.z) > .1f && groves != null;
            Check(prerequisites, "GROVE REACTION real local authenticated owner alive outside pod with actual vertical capsule and owned-scene native groves");
            if (!prerequisites) { Signal("full-client-ack", phase + "|FAIL"); yield break; }
            // The foot position and input vectors saved here are written back in the finally block
            // and compared afterwards.
            Vector3 savedFoot = owner.footPosition;
            Vector3 savedMove = owner.inputBank.moveVector;
            Vector3 savedAim = owner.inputBank.aimDirection;
            // Inactive children are included. Each filter's world-space soil point is recorded so
            // that later comparisons can detect any pivot movement.
            MeshFilter[] filters = groves.GetComponentsInChildren<MeshFilter>(true);
            Vector3[] originalBases = new Vector3[filters.Length];
            // GroveReactionBase throws if a mesh has no ground reference; this happens before the
            // owner is moved or any input is changed.
            for (int index = 0; index < filters.Length; index++) originalBases[index] = GroveReactionBase(filters[index]);
            // Reads the private "plants" collection. A missing field or a non-enumerable value
            // leaves the list empty, which fails the count check below.
            System.Reflection.FieldInfo plantField = typeof(OathfallNativeGroves).GetField("plants",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            IEnumerable enumerable = plantField == null ? null : plantField.GetValue(groves) as IEnumerable;
            List<object> plants = new List<object>();
            if (enumerable != null) foreach (object raw in enumerable) plants.Add(raw);
            Check(plants.Count == filters.Length && filters.Length > 0,
                "GROVE REACTION reads actual native plant state without presentation writes");
            if (plants.Count != filters.Length || filters.Length == 0) { Signal("full-client-ack", phase + "|FAIL"); yield break; }
            // The field lookups use the first plant's runtime type and accept public or non-public
            // instance fields.
            Type plantType = plants[0].GetType();
            System.Reflection.FieldInfo bendField = plantType.GetField("bend",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
            System.Reflection.FieldInfo footField = plantType.GetField("foot",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
            System.Reflection.FieldInfo restField = plantType.GetField("rest",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
            System.Reflection.FieldInfo transformField = plantType.GetField("transform",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
            // All four fields must exist, because the casts below read bend as Vector2, foot as
            // Vector3, rest as Quaternion and transform as Transform.
            bool contract = bendField != null && footField != null && restField != null && transformField != null;
            Check(contract, "GROVE REACTION selected plant private readback contract available");
            if (!contract) { Signal("full-client-ack", phase + "|FAIL"); yield break; }
            // Decay is only tested later if the original foot lies outside every plant's reaction
            // zone; teleporting back into a zone could keep that plant bent.
            bool canObserveDecay = true;
            foreach (object candidate in plants)
                if (GroveReactionInside(savedFoot, (Vector3)footField.GetValue(candidate), (Quaternion)restField.GetValue(candidate))) canObserveDecay = false;
            // Searches for a standing spot beside a plant. Each plant gets up to 8 spokes at 45
            // degree steps, 2 units out, with a cap of 64 attempts across all plants. For example,
            // spoke 2 gives angle π/2 and offset (0, 0, 2).
            DetourHull hull = TraversalHull(owner);
            Vector3 fixtureFoot = Vector3.zero;
            object selected = null;
            int attempts = 0;
            foreach (object candidate in plants)
            {
                Vector3 groveFoot = (Vector3)footField.GetValue(candidate);
                for (int spoke = 0; spoke < 8 && attempts < 64; spoke++)
                {
                    attempts++;
                    float angle = spoke * Mathf.PI * .25f;
                    Vector3 start = groveFoot + new Vector3(Mathf.Cos(angle) * 2f, 0, Mathf.Sin(angle) * 2f);
                    Vector3 candidateFoot;
                    // A candidate must ground, be clear for the hull, and land within 3 units of
                    // the plant foot.
                    if (!DetourGround(start, groveFoot.y, hull, out candidateFoot) || !DetourClear(candidateFoot, hull) ||
                        Vector3.Distance(candidateFoot, groveFoot) > 3f) continue;
                    bool supported = true;
                    // Ground is sampled one hull radius out along ±x and ±z. Each sample must lie
                    // within .16 of the candidate height, so the owner is not placed on a ledge or
                    // slope edge.
                    Vector3[] probes =
                    {
                        Vector3.left, Vector3.right, Vector3.forward, Vector3.back
                    };
                    foreach (Vector3 side in probes)
                    {
                        Vector3 sampled;
                        if (!DetourGround(candidateFoot + side * hull.radius, candidateFoot.y, hull, out sampled) ||
                            Mathf.Abs(sampled.y - candidateFoot.y) > .16f) { supported = false; break; }
                    }
                    if (!supported || !GroveReactionOwnCapsuleClear(owner, candidateFoot, hull.radius, hull.height)) continue;
                    selected = candidate;
                    fixtureFoot = candidateFoot;
                    break;
                }
                // The search ends on the first selection, at 64 attempts, or once 4 seconds of the
                // budget are spent. Plants whose spokes all fail use exactly 8 attempts each, so
                // the yield falls after each fully searched plant.
                if (selected != null || attempts >= 64 || Time.realtimeSinceStartup >= deadline - 6f) break;
                if (attempts % 8 == 0) yield return null;
            }
            Check(selected != null, "GROVE REACTION bounded actual supported clear own-capsule fixture search attempts=" + attempts);
            if (selected == null) { Signal("full-client-ack", phase + "|FAIL"); yield break; }
            // Reduced decorative effects change the expected result: the plant should stay static
            // instead of bending.
            bool reduced = OathfallSurfaceArt.ReducedDecorativeEffects();
            // identity, anchored and bounded must hold on every sample. inside needs only one
            // sample, and peak keeps the largest bend magnitude seen.
            bool moved = false, anchored = true, identity = true, inside = false, bounded = true;
            float peak = 0f;
            Transform selectedTransform = (Transform)transformField.GetValue(selected);
            Quaternion initialRotation = selectedTransform.rotation;
            try
            {
                // Zero movement keeps the owner standing at the fixture while samples are taken.
                owner.inputBank.moveVector = Vector3.zero;
                Write("FIXTURE GROVE REACTION owner-only native TeleportHelper near selected native fern; interaction-only NOT traversal evidence owner=" +
                    owner.netId + " selected=" + selectedTransform.name + " noMotorVelocityOrLayerWrites=True");
                // moved is set before the teleport so that the finally block still teleports back
                // if the teleport throws.
                moved = true;
                RoR2.TeleportHelper.TeleportBody(owner, fixtureFoot);
                // Samples every .2 real seconds for up to 2.6 seconds, which is about 13 samples,
                // ending no later than deadline-3.
                float until = Mathf.Min(deadline - 3f, Time.realtimeSinceStartup + 2.6f);
                while (Time.realtimeSinceStartup < until)
                {
                    identity &= GroveReactionAuthenticated(owner, geometry);
                    if (!identity) break;
                    // The check messages treat the bend magnitude as degrees. The 2.501 bound
                    // allows .001 over the 2.5 degree limit.
                    Vector2 bend = (Vector2)bendField.GetValue(selected);
                    peak = Mathf.Max(peak, bend.magnitude);
                    inside |= GroveReactionInside(owner.footPosition, (Vector3)footField.GetValue(selected),
                        (Quaternion)restField.GetValue(selected));
                    anchored &= GroveReactionBasesUnchanged(filters, originalBases);
                    bounded &= bend.magnitude <= 2.501f;
                    yield return new WaitForSecondsRealtime(.20f);
                }
                Check(identity && inside, "GROVE REACTION genuine LocalUser owner actually observed inside selected native fern reaction range");
                Check(bounded, "GROVE REACTION all actual selected plant player-bend samples bounded by2.5degrees noVisualQualityClaim=True");
                Check(anchored, "GROVE REACTION all native grounded pivots stable during actual owner proximity");
                // In reduced mode, peak must stay under 1e-4 and the plant rotation must be
                // unchanged. In full mode, peak must exceed .05 and stay within the bound.
                if (reduced)
                    Check(peak < .0001f && Quaternion.Angle(initialRotation, selectedTransform.rotation) < .0001f,
                        "GROVE REACTION reduced effects observed static selected native plant; full-effects reaction NOT exercised");
                else Check(peak > .05f && peak <= 2.501f, "GROVE REACTION actual selected production player-bend readback is nonzero and bounded peakDegrees=" + peak + " noPresentationWrites=True");
            }
            finally
            {
                // The nested try/finally restores the input vectors even if the restoring teleport
                // throws. Nothing is restored if the owner or its input bank has been destroyed.
                if (owner && owner.inputBank)
                {
                    try
                    {
                        if (moved)
                        {
                            Write("FIXTURE GROVE REACTION restore original owner foot using native TeleportHelper; not traversal evidence");
                            RoR2.TeleportHelper.TeleportBody(owner, savedFoot);
                        }
                    }
                    finally
                    {
                        owner.inputBank.moveVector = savedMove;
                        owner.inputBank.aimDirection = savedAim;
                    }
                }
            }
            // The foot must return within .2 units (squared .04), and the input vectors must match
            // exactly.
            Check(owner && owner.inputBank && (owner.footPosition - savedFoot).sqrMagnitude < .04f &&
                owner.inputBank.moveVector.Equals(savedMove) && owner.inputBank.aimDirection.Equals(savedAim),
                "GROVE REACTION own foot/input restored immediately after explicitly labeled native interaction fixture");
            // Decay is watched only with full effects, an original foot outside every zone, and no
            // other local user's body inside the selected plant's zone.
            if (!reduced && canObserveDecay && GroveReactionOtherOwnersFar(owner, (Vector3)footField.GetValue(selected),
                (Quaternion)restField.GetValue(selected)))
            {
                bool decayed = false;
                // last stays +Infinity if the loop never runs, for example when the window is
                // already past.
                float last = float.PositiveInfinity;
                float until = Mathf.Min(deadline - .2f, Time.realtimeSinceStartup + 2f);
                while (Time.realtimeSinceStartup < until && groves && owner)
                {
                    last = ((Vector2)bendField.GetValue(selected)).magnitude;
                    // Decay counts as reached when the bend magnitude drops below .02. Polling
                    // runs every .2 seconds for up to 2 seconds.
                    if (last < .02f) { decayed = true; break; }
                    yield return new WaitForSecondsRealtime(.20f);
                }
                Check(decayed, "GROVE REACTION selected player bend decays after returning owner outside all native reaction zones lastDegrees=" + last);
            }
            else Write("GROVE REACTION decay UNOBSERVED reduced=" + reduced + " originalFootOutsideAllReactionZones=" +
                canObserveDecay + " noDecayPass=True");
            Check(GroveReactionBasesUnchanged(filters, originalBases), "GROVE REACTION native grounded pivots preserved after fixture restoration");
            Check(Time.realtimeSinceStartup <= deadline, "GROVE REACTION private interaction fixture completed within10seconds; no traversal/render/audition proof");
            // PASS only when this run added no failures.
            Signal("full-client-ack", phase + "|" + (failures == failuresBefore ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// True only on an active network client whose body shares the geometry's scene and is not
        /// in a vehicle. The body must be player-controlled, alive, and have an input bank and
        /// motor. Both the object and the motor must have effective authority, and the body must be
        /// the cached body of some local user.
        /// </summary>
        static bool GroveReactionAuthenticated(CharacterBody body, GameObject geometry)
        {
            if (!NetworkClient.active || !body || !geometry || body.gameObject.scene != geometry.scene ||
                body.currentVehicle || !body.isPlayerControlled || !body.healthComponent || !body.healthComponent.alive ||
                !body.inputBank || !body.characterMotor || !body.characterMotor.Motor ||
                !Util.HasEffectiveAuthority(body.gameObject) || !body.characterMotor.hasEffectiveAuthority) return false;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody == body) return true;
            return false;
        }

        /// <summary>
        /// Treats the plant zone as a cylinder along the plant's rest up axis: within ±2.5 along
        /// the axis and under 5 units radially. Example with identity rest: foot (0,0,0) and plant
        /// (3,1,4) give height 1 and radial squared 25, which is not under 25, so the foot is
        /// outside.
        /// </summary>
        static bool GroveReactionInside(Vector3 foot, Vector3 plantFoot, Quaternion rest)
        {
            Vector3 up = rest * Vector3.up;
            Vector3 delta = plantFoot - foot;
            float height = Vector3.Dot(delta, up);
            if (Mathf.Abs(height) > 2.5f) return false;
            return (delta - up * height).sqrMagnitude < 25f;
        }

        /// <summary>
        /// Converts the shared mesh's soil reference to world space through the filter's transform,
        /// so any transform movement shifts the result.
        /// </summary>
        static Vector3 GroveReactionBase(MeshFilter filter)
        {
            Vector3 reference;
            if (!filter || !OathfallNativeGroves.TryGetGroundReference(filter.sharedMesh, out reference))
                throw new InvalidOperationException("Grove reaction actual-mesh soil reference unavailable");
            return filter.transform.TransformPoint(reference);
        }

        /// <summary>
        /// Uses a tolerance of 1e-6 squared, which is 1 mm. A destroyed filter counts as changed.
        /// </summary>
        static bool GroveReactionBasesUnchanged(MeshFilter[] filters, Vector3[] before)
        {
            for (int index = 0; index < filters.Length; index++)
                if (!filters[index] || (GroveReactionBase(filters[index]) - before[index]).sqrMagnitude > 1e-6f) return false;
            return true;
        }

        /// <summary>
        /// The zone test is applied only to other local users' bodies; the owner itself is skipped.
        /// </summary>
        static bool GroveReactionOtherOwnersFar(CharacterBody owner, Vector3 foot, Quaternion rest)
        {
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody && user.cachedBody != owner && GroveReactionInside(user.cachedBody.footPosition, foot, rest)) return false;
            return true;
        }

        /// <summary>
        /// Builds the owner's capsule at the candidate foot, raised .07 off the ground. Radius .5
        /// and height 2 give sphere centres at .57 and 1.57. When height is under 2*radius, the
        /// capsule collapses to a sphere. Triggers and the owner's own body and model colliders are
        /// ignored.
        /// </summary>
        static bool GroveReactionOwnCapsuleClear(CharacterBody owner, Vector3 foot, float radius, float height)
        {
            Vector3 bottom = foot + Vector3.up * (radius + .07f);
            Vector3 top = foot + Vector3.up * (Mathf.Max(radius, height - radius) + .07f);
            Collider[] hits = Physics.OverlapCapsule(bottom, top, radius,
                owner.characterMotor.Motor.CollidableLayers.value, QueryTriggerInteraction.Ignore);
            foreach (Collider hit in hits)
                if (hit && !hit.transform.IsChildOf(owner.transform) &&
                    (!owner.modelLocator || !owner.modelLocator.modelTransform || !hit.transform.IsChildOf(owner.modelLocator.modelTransform))) return false;
            return true;
        }
        /// <summary>
        /// Opt-in through a command-line flag and runs on clients only. Steps through four lighting
        /// states: baseline, sun yawed 180 degrees, fill turned opposite the sun, and restored. For
        /// each, it waits for two distinct native camera frames, checks that ambient and reflection
        /// state is untouched, logs directions, and captures a vista.
        /// </summary>
        IEnumerator CaptureLightDirectionComparison(float sharedDeadline)
        {
            if (host || !Environment.GetCommandLineArgs().Contains("--oathfall-light-direction-comparison")) yield break;
            // Uses whichever comes first: the caller's shared deadline or 8 seconds from now.
            float deadline = Mathf.Min(sharedDeadline, Time.realtimeSinceStartup + 8f);
            CameraRigController rig = FindObjectsOfType<CameraRigController>()
                .FirstOrDefault(r => r && r.localUserViewer != null && r.sceneCam);
            TeleporterInteraction tp = TeleporterInteraction.instance;
            Light sun = RenderSettings.sun;
            Light[] fills = FindObjectsOfType<Light>().Where(l => l && l.name == "OathfallCoolSkyFill" &&
                l.enabled && l.gameObject.activeInHierarchy).ToArray();
            // The Check includes SceneReady, so a scene that is not ready is reported as a failure
            // before the early exit.
            Check(rig && tp && sun && fills.Length == 1 && OathfallPlugin.SceneReady,
                "LIGHTDIRECTION genuine Oathfall camera/TP/sun and unique existing fill count=" + fills.Length);
            if (!rig || !tp || !sun || fills.Length != 1) yield break;
            if (!OathfallPlugin.SceneReady) yield break;
            Light fill = fills[0];
            Camera native = rig.sceneCam;
            Scene scene = SceneManager.GetActiveScene();
            // World rotations drive the states. Local rotations are what the finally block
            // reapplies. The world forward and up vectors are used to measure how exactly the
            // restore worked.
            Quaternion originalSunRotation = sun.transform.rotation;
            Quaternion originalFillRotation = fill.transform.rotation;
            Quaternion originalSunLocal = sun.transform.localRotation;
            Quaternion originalFillLocal = fill.transform.localRotation;
            Vector3 originalSunForward = sun.transform.forward;
            Vector3 originalSunUp = sun.transform.up;
            Vector3 originalFillForward = fill.transform.forward;
            Vector3 originalFillUp = fill.transform.up;
            float originalFill = fill.intensity, originalSunIntensity = sun.intensity;
            Color originalSunColor = sun.color;
            SphericalHarmonicsL2 originalSH = RenderSettings.ambientProbe;
            Texture originalReflection = RenderSettings.customReflection;
            DefaultReflectionMode originalMode = RenderSettings.defaultReflectionMode;
            float originalReflectionIntensity = RenderSettings.reflectionIntensity;
            Texture originalDefault = ReflectionProbe.defaultTexture;
            Vector3 position = tp.transform.position + new Vector3(18f, 4f, -18f);
            Vector3 target = tp.transform.position + Vector3.up * 1.5f;
            CharacterBody actor = OathfallValidationNativeLighting.SelectActor(tp.transform.position);
            string[] labels = { "baseline", "sun-azimuth-180", "opposite-fill-original-energy", "restored" };
            bool restoredFrames = false;
            // Before each cull of the native camera, the sun's intensity and color are reset to
            // their originals. This leaves direction as the only thing that differs between
            // captured states.
            Camera.CameraCallback pinEnergy = camera =>
            {
                if (camera == native && sun)
                {
                    sun.intensity = originalSunIntensity;
                    sun.color = originalSunColor;
                }
            };
            Camera.onPreCull += pinEnergy;
            try
            {
                for (int state = 0; state < labels.Length; state++)
                {
                    // An exit here still runs the finally block, which unhooks the callback and
                    // restores the lights.
                    if (SceneManager.GetActiveScene() != scene || !sun || !fill) yield break;
                    // State 1 applies a 180 degree world-Y yaw on top of the original sun
                    // rotation; all other states use the original rotation.
                    sun.transform.rotation = state == 1 ? Quaternion.AngleAxis(180f, Vector3.up) * originalSunRotation : originalSunRotation;
                    fill.transform.rotation = originalFillRotation;
                    if (state == 2)
                    {
                        // Fill incoming direction is the reverse of the sun's horizontal incoming
                        // direction, scaled by sqrt(.4375) ≈ .661, plus .75 up. This has unit
                        // length because .4375 + .5625 = 1, giving an elevation of about 48.6
                        // degrees. LookRotation uses the negated vector so the light's forward
                        // points along its travel.
                        Vector3 sunIncoming = -(originalSunRotation * Vector3.forward);
                        Vector3 fillIncoming = new Vector3(-sunIncoming.x, 0f, -sunIncoming.z).normalized *
                            Mathf.Sqrt(.4375f) + Vector3.up * .75f;
                        fill.transform.rotation = Quaternion.LookRotation(-fillIncoming, Vector3.up);
                    }
                    // Counts distinct frame numbers rendered by the native camera. It waits for
                    // two frames, the deadline, or a scene change.
                    int frames = 0, lastFrame = -1;
                    Camera.CameraCallback observe = camera =>
                    {
                        if (camera == native && native.enabled && Time.frameCount != lastFrame)
                        {
                            lastFrame = Time.frameCount;
                            frames++;
                        }
                    };
                    Camera.onPostRender += observe;
                    try
                    {
                        while (frames < 2 && Time.realtimeSinceStartup < deadline &&
                            SceneManager.GetActiveScene() == scene) yield return null;
                    }
                    finally { Camera.onPostRender -= observe; }
                    Check(frames >= 2 && SceneManager.GetActiveScene() == scene && tp && TeleporterInteraction.instance == tp,
                        "LIGHTDIRECTION " + labels[state] + " two actual native frames within shared deadline frames=" + frames);
                    if (frames < 2 || SceneManager.GetActiveScene() != scene || !tp ||
                        TeleporterInteraction.instance != tp) yield break;
                    // restoredFrames becomes true only when the restored state reaches its two
                    // frames.
                    if (state == 3) restoredFrames = true;
                    sun.intensity = originalSunIntensity; sun.color = originalSunColor;
                    // Compares all 27 ambient probe coefficients (3 channels × 9) for exact
                    // equality.
                    bool sh = true;
                    SphericalHarmonicsL2 currentSH = RenderSettings.ambientProbe;
                    for (int channel = 0; channel < 3; channel++)
                        for (int coefficient = 0; coefficient < 9; coefficient++)
                            sh &= currentSH[channel, coefficient].Equals(originalSH[channel, coefficient]);
                    Check(sh && RenderSettings.customReflection == originalReflection &&
                        RenderSettings.defaultReflectionMode == originalMode &&
                        RenderSettings.reflectionIntensity.Equals(originalReflectionIntensity) &&
                        ReflectionProbe.defaultTexture == originalDefault,
                        "LIGHTDIRECTION " + labels[state] + " exact SH and reflection state unchanged");
                    Check(fill.intensity.Equals(originalFill) && sun.intensity.Equals(originalSunIntensity) &&
                        sun.color.Equals(originalSunColor),
                        "LIGHTDIRECTION " + labels[state] + " exact light energies/colors unchanged during native frames");
                    // Approximates the viewing direction from the target to the capture position.
                    // A positive dot with a light's incoming direction means that light arrives
                    // from the camera side.
                    Vector3 cameraIncoming = (position - target).normalized;
                    Write("LIGHTDIRECTION " + labels[state] + " sunWorldRotation=" + sun.transform.rotation +
                        " fillWorldRotation=" + fill.transform.rotation +
                        " sunForward=" + sun.transform.forward + " fillForward=" + fill.transform.forward +
                        " incomingSunDotApproxView=" + Vector3.Dot(-sun.transform.forward, cameraIncoming) +
                        " incomingFillDotApproxView=" + Vector3.Dot(-fill.transform.forward, cameraIncoming) +
                        " sunIncomingUp=" + -sun.transform.forward.y + " fillIncomingUp=" + -fill.transform.forward.y);
                    Write("LIGHTDIRECTION " + labels[state] +
                        " frame=" + Time.frameCount + " sunId=" + sun.GetInstanceID() +
                        " sunShadows=" + sun.shadows + " fillId=" + fill.GetInstanceID() +
                        " fillIntensity=" + fill.intensity +
                        " sunCyclePinnedAtBaselineForDiagnosticDraws=True actorsNotFrozen=True unchangedMaterialsAndSHAndReflection=True nativeGpuLightBindingNotProven=True");
                    OathfallValidationNativeLighting.Snapshot("light-direction-" + labels[state], Write, actor);
                    CaptureNativeVista("oathfall-entry-light-direction-" + labels[state], native, position, target, 60f);
                }
            }
            finally
            {
                // The callback is unhooked first, then local rotations and sun energy are
                // reapplied. A destroyed light yields +Infinity, which fails the 1e-5 check.
                Camera.onPreCull -= pinEnergy;
                if (sun) { sun.transform.localRotation = originalSunLocal; sun.intensity = originalSunIntensity; sun.color = originalSunColor; }
                if (fill) fill.transform.localRotation = originalFillLocal;
                float sunForward = sun ? DirectionComponentDelta(sun.transform.forward, originalSunForward) : float.PositiveInfinity;
                float sunUp = sun ? DirectionComponentDelta(sun.transform.up, originalSunUp) : float.PositiveInfinity;
                float fillForward = fill ? DirectionComponentDelta(fill.transform.forward, originalFillForward) : float.PositiveInfinity;
                float fillUp = fill ? DirectionComponentDelta(fill.transform.up, originalFillUp) : float.PositiveInfinity;
                Write("LIGHTDIRECTION restore worldVectorMaxComponentDeltas sunForward=" + sunForward +
                    " sunUp=" + sunUp + " fillForward=" + fillForward + " fillUp=" + fillUp +
                    " tolerance=1e-5 originalLocalRotationsReapplied=True");
                Check(sunForward <= 1e-5f && sunUp <= 1e-5f && fillForward <= 1e-5f && fillUp <= 1e-5f,
                    "LIGHTDIRECTION original sun and fill forward/up directions restored within1e-5");
                Write("LIGHTDIRECTION cleanup restoredNativeFramesCompleted=" + restoredFrames +
                    " noProductionLightingDecision=True");
            }
        }

        /// <summary>
        /// Returns the largest absolute per-axis difference. For example, (1,0,0) against (0.99999,
        /// 0.00002, 0) gives 2e-5.
        /// </summary>
        static float DirectionComponentDelta(Vector3 a, Vector3 b) =>
            Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Max(Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z)));
    }
}
