/*
 * Drives a player body through a scripted run of poses (idle, the character-select display model,
 * moving, jumping, then a list of skill states stopped at set progress points) and queues one
 * capture per pose into `captures`. Each capture writes the rest and posed meshes, bone matrices,
 * bone weights, weapon meshes, JSON metadata and a lit PNG to the BepInEx root, then records
 * checks on phase accuracy, sword direction and finite vertices. The coroutine slows and fixes
 * game time while it runs and waits two frames after each enqueue before changing the scene again.
 * Its finally block restores time settings, input, state machines and spawned objects.
 * `ArmLegacyNativeConsumer` starts an observer coroutine for a state type the first time that
 * type's spec is seen.
 */
using System;
using System.Collections;
using BepInEx;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;

namespace Zenlelin.Pantheon
{
    internal sealed partial class Validation : MonoBehaviour
    {
        private IEnumerator LegacyMotionChecks(CharacterBody owner, string key)
        {
            // Only these two keys are handled; any other key ends the coroutine before anything is
            // changed.
            if (key != "meltatix" && key != "asterius") yield break;
            Vector3 origin = owner.footPosition;
            GameObject root = owner.modelLocator.modelTransform.gameObject;
            EntityStateMachine[] machines = owner.GetComponents<EntityStateMachine>();
            // `First` throws if no machine has this name. That happens before the try block, so
            // there is nothing yet to restore.
            EntityStateMachine weapon = machines.First(m => m.customName == "Weapon");
            EntityStateMachine bodyMachine = machines.First(m => m.customName == "Body");
            // These are saved here so the finally block can put back the caller's time settings.
            int savedCaptureRate = Time.captureFramerate;
            float savedScale = Time.timeScale;
            GameObject display = null;
            GameObject wall = null;
            CharacterMaster soldierMaster = null;
            var roster = owner.GetComponent<global::Zenlelin.Meltatix.LegionRoster>();
            try
            {
                // With a capture framerate each frame advances scaled time by a fixed (1/60) ×
                // 0.2. A 0.25 s `WaitForSeconds` therefore lasts about 0.25 / (0.2/60) = 75
                // rendered frames, whatever the real frame time is.
                Time.captureFramerate = 60;
                Time.timeScale = 0.2f;
                owner.inputBank.moveVector = Vector3.zero;
                owner.inputBank.aimDirection = Vector3.forward;
                // Lets the body settle into idle with no movement input before the first capture.
                yield return new WaitForSeconds(.25f);

                captures.Enqueue(() =>
                {
                    CaptureLegacyMotion(root, key + "-idle", key);
                });
                yield return null; yield return null;

                // The display prefab is placed 25 units to the right of the body so the two models
                // do not overlap.
                display = UnityEngine.Object.Instantiate(
                    LegacyModules.Survivors[key].displayPrefab,
                    owner.transform.position + Vector3.right * 25f,
                    Quaternion.identity);
                yield return new WaitForSeconds(.3f);
                GameObject displayRoot = key == "meltatix"
                    ? display.GetComponentInChildren<global::Zenlelin.Meltatix.MeltatixModelIdentity>().gameObject
                    : display.GetComponentInChildren<global::Zenlelin.Asterius.AsteriusModelIdentity>().gameObject;
                captures.Enqueue(() =>
                {
                    CaptureLegacyMotion(displayRoot, key + "-selection", key);
                });
                yield return null; yield return null;
                // The display is destroyed as soon as its capture frames have passed. It is then
                // set to null so the finally block does not destroy it a second time.
                UnityEngine.Object.Destroy(display);
                display = null;

                // Holds forward movement for 0.3 s so the captured pose is mid-stride.
                owner.inputBank.moveVector = Vector3.forward;
                yield return new WaitForSeconds(.3f);
                captures.Enqueue(() =>
                {
                    CaptureLegacyMotion(root, key + "-moving", key);
                });
                yield return null; yield return null;
                owner.inputBank.moveVector = Vector3.zero;

                // Jump is held for 0.15 s and then released. The capture follows while the body is
                // airborne, and after 0.8 s more the body is teleported back to the saved origin.
                owner.inputBank.jump.PushState(true);
                yield return new WaitForSeconds(.15f);
                owner.inputBank.jump.PushState(false);
                captures.Enqueue(() =>
                {
                    CaptureLegacyMotion(root, key + "-jump", key);
                });
                yield return null; yield return null;
                yield return new WaitForSeconds(.8f);
                TeleportHelper.TeleportBody(owner, origin);
                yield return new WaitForSeconds(.2f);

                // A flat world-layer cube, 8 × 8 × 0.3, placed 19 units ahead of the origin and 2
                // units up. It stays inactive except during the "anchor" sample.
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "LegacyMotionAnchorFixture";
                wall.layer = LayerIndex.world.intVal;
                wall.transform.localScale = new Vector3(8f, 8f, .3f);
                wall.transform.position = origin + Vector3.forward * 19f + Vector3.up * 2f;
                wall.SetActive(false);
                // Each sample starts from the same baseline. Skill1 is released, skill2 is held
                // only for "guard" and "tether", aim and movement are reset, both machines return
                // to main, the roster is cleared, and the body is teleported to the origin with
                // zero velocity.
                foreach (var sample in LegacyCases(key))
                {
                    owner.inputBank.skill1.PushState(false);
                    owner.inputBank.skill2.PushState(sample.Label == "guard" || sample.Label == "tether");
                    owner.inputBank.moveVector = Vector3.zero;
                    owner.inputBank.aimDirection = Vector3.forward;
                    weapon.SetNextStateToMain();
                    bodyMachine.SetNextStateToMain();
                    if (roster) roster.Clear();
                    TeleportHelper.TeleportBody(owner, origin);
                    if (owner.characterMotor) owner.characterMotor.velocity = Vector3.zero;
                    wall.SetActive(sample.Label == "anchor");
                    yield return new WaitForSeconds(.2f);
                    // SwingSequence chooses which swing variant the state plays. On asterius,
                    // "axe" selects 1. On meltatix, every sword label except "sword-reverse" selects
                    // 1.
                    if (key == "asterius")
                        owner.GetComponent<global::Zenlelin.Asterius.FuryController>().SwingSequence = sample.Label == "axe" ? 1 : 0;
                    // Meltatix labels that do not start with "sword" leave SwingSequence at
                    // whatever the previous sample set.
                    if (key == "meltatix" && sample.Label.StartsWith("sword"))
                        owner.GetComponent<global::Zenlelin.Meltatix.ShieldController>().SwingSequence = sample.Label != "sword-reverse" ? 1 : 0;

                    // Baseline for the audio-request delta that is checked after the phases.
                    int audioBefore = FeedbackAudio.Count(owner.gameObject);
                    EntityStateMachine machine = sample.Body ? bodyMachine : weapon;
                    EntityState state = sample.Create();
                    // The consumer observer is armed before the state is queued, so it can already
                    // be running when the state is entered.
                    ArmLegacyNativeConsumer(owner, state);
                    machine.SetNextState(state);
                    // A single 40-second real-time budget covers both entering the state and every
                    // phase wait. Real time is used because the scaled clock is slowed. When the
                    // budget runs out the loops stop waiting and the capture's own check records
                    // the mismatch.
                    float deadline = Time.realtimeSinceStartup + 40f;
                    while (machine.state != state && Time.realtimeSinceStartup < deadline) yield return null;
                    // Phases may hold at most three entries, because each index selects a windup,
                    // contact or recovery name.
                    for (int phase = 0; phase < sample.Phases.Length; phase++)
                    {
                        float expected = sample.Phases[phase];
                        // The loop leaves early if the state has already ended, so a short state
                        // does not stall until the deadline.
                        while (machine.state == state && LegacyProgress(state) < expected &&
                            Time.realtimeSinceStartup < deadline) yield return null;
                        string label = key + "-" + sample.Label + "-" + new[] { "windup", "contact", "recovery" }[phase];
                        captures.Enqueue(() =>
                        {
                            // The condition is evaluated when the closure runs, not when it is
                            // queued. It passes if progress lies within 0.15 of the target; for
                            // example, an expected 0.5 accepts values strictly between 0.35 and
                            // 0.65.
                            Check(machine.state == state &&
                                Mathf.Abs(LegacyProgress(state) - expected) < .15f,
                                "Legacy actual action phase: " + label);
                            CaptureLegacyMotion(root, label, key,
                                state, expected, machine.state == state);
                        });
                        yield return null; yield return null;
                    }
                    // Only labels listed for the current key get the audio check; every other
                    // sample skips it.
                    if ((key == "meltatix"
                        ? new[] { "sword", "sword-reverse", "thrust", "shieldside", "combination", "charge", "javelin", "pilum", "legion" }
                        : new[] { "sword", "axe", "rhythm", "chainwheel", "sentence", "rush", "earthbreaker", "anchor", "furnace", "pyre", "breakchains" })
                        .Contains(sample.Label))
                    {
                        int delta = FeedbackAudio.Count(owner.gameObject) - audioBefore;
                        // The accepted range is 1 to 6 new requests inclusive. A sample that adds
                        // 0 or 7 fails the check.
                        Check(delta > 0 && delta <= 6,
                            "Legacy presentation: " + key + " " + sample.Label +
                            " bounded verified native audio requests=" + delta +
                            " (playback not tested)");
                    }
                    // The machine returns to main and skill2 is released, then after 0.06 s the
                    // "-return" pose is captured on the way back to idle.
                    machine.SetNextStateToMain();
                    owner.inputBank.skill2.PushState(false);
                    yield return new WaitForSeconds(.06f);
                    string returning = key + "-" + sample.Label + "-return";
                    captures.Enqueue(() =>
                    {
                        CaptureLegacyMotion(root, returning, key);
                    });
                    yield return null; yield return null;
                    yield return new WaitForSeconds(.16f);
                    // The wall is disabled again so the next sample starts without it.
                    wall.SetActive(false);
                }

                if (roster) roster.Clear();

                if (key == "meltatix")
                {
                    // The soldier is spawned 5 units to the right on the player team. It gets the
                    // invincibility buff so it survives the 0.5 s settle and the capture.
                    soldierMaster = Spawn(
                        global::Zenlelin.Meltatix.LegionContent.SoldierBody,
                        origin + Vector3.right * 5f, TeamIndex.Player);
                    CharacterBody soldier = soldierMaster.GetBody();
                    soldier.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                    yield return new WaitForSeconds(.5f);
                    GameObject sr = soldier.modelLocator.modelTransform.gameObject;
                    var sds = sr.GetComponent<global::Zenlelin.Meltatix.MeltatixSoldierDetail>();
                    // The detail component is turned off before the soldier's pose is captured.
                    if (sds) sds.enabled = false;
                    EntityStateMachine sw = soldier.GetComponents<EntityStateMachine>()
                        .First(m => m.customName == "Weapon");
                    var thrust = new global::Zenlelin.Meltatix.SoldierThrust();
                    sw.SetNextState(thrust);
                    while (sw.state != thrust) yield return null;
                    // The three targets are 0.15, the thrust's own strike fraction and 0.75. The
                    // label is picked by comparing with the two literal values, so any other value
                    // is named "contact".
                    foreach (float phase in new[] { .15f, thrust.StrikeFraction, .75f })
                    {
                        while (sw.state == thrust && thrust.NormalizedAge < phase)
                            yield return null;
                        string label = "meltatix-soldier-" + (phase == .15f ? "windup" :
                            phase == .75f ? "recovery" : "contact");
                        captures.Enqueue(() =>
                        {
                            Check(sw.state == thrust,
                                "Actual summoned soldier thrust phase: " + label);
                            CaptureLegacyMotion(sr, label, key,
                                thrust, phase, sw.state == thrust);
                        });
                        yield return null; yield return null;
                    }
                    sw.SetNextStateToMain();
                }
            }
            finally
            {
                Time.captureFramerate = savedCaptureRate;
                Time.timeScale = savedScale;
                // The owner may have been destroyed during the run; Unity's null check skips the
                // input and state resets in that case.
                if (owner)
                {
                    owner.inputBank.skill1.PushState(false);
                    owner.inputBank.skill2.PushState(false);
                    owner.inputBank.jump.PushState(false);
                    owner.inputBank.moveVector = Vector3.zero;
                    foreach (var i in machines) if (i) i.SetNextStateToMain();
                }
                if (roster) roster.Clear();
                if (display) UnityEngine.Object.Destroy(display);
                if (wall) UnityEngine.Object.Destroy(wall);
                // The body is destroyed first, then the master is removed through the network
                // server.
                if (soldierMaster) { soldierMaster.DestroyBody(); NetworkServer.Destroy(soldierMaster.gameObject); }
            }
        }

        /// <summary>
        /// Writes one pose as a set of files named "pantheon-" + label in the BepInEx root; for
        /// example, "meltatix-sword-contact" produces "pantheon-meltatix-sword-contact.skin" and
        /// others. The skinned body renderer comes from whichever identity component is on the
        /// root, and if neither gives one a failed check is recorded and nothing is written.
        /// </summary>
        private void CaptureLegacyMotion(GameObject root, string label, string key,
            EntityState state = null, float expected = 0f, bool active = true)
        {
            var ss = root.GetComponent<global::Zenlelin.Meltatix.MeltatixModelIdentity>();
            var asterius = root.GetComponent<global::Zenlelin.Asterius.AsteriusModelIdentity>();
            SkinnedMeshRenderer body = ss ? ss.Renderer : asterius ? asterius.BodyRenderer : null;
            if (!body) { Check(false, "Missing legacy model " + label); return; }
            CaptureRetarget(root, key, label);
            CharacterModel model = root.GetComponent<CharacterModel>();
            if (model)
            {
                model.visibility = (VisibilityLevel)5;
                // The null-conditional call skips the refresh when no delegate is set.
                refreshCaptureMaterials?.Invoke(model, null);
            }
            var baked = new Mesh();
            // BakeMesh gives the vertices as currently deformed, while sharedMesh gives the rest
            // pose; both are written for comparison.
            body.BakeMesh(baked);
            string directory = BepInEx.Paths.BepInExRootPath;
            string path = System.IO.Path.Combine(directory, "pantheon-" + label);
            WriteModelMesh(path + ".rest.mesh", body.sharedMesh);
            WriteModelMesh(path + ".posed.mesh", baked);
            // Store the renderer's own applied bone transforms in the coordinate
            // space Unity's inverse-bind skinning consumes: root * bone * bindpose.
            Mesh deformedMesh = body.sharedMesh;
            Transform[] bones = body.bones;
            Matrix4x4[] bindPoses = deformedMesh.bindposes;
            using (var skin = new System.IO.BinaryWriter(System.IO.File.Create(path + ".skin")))
            {
                // Layout is an int bone count, then 16 floats per bone written row by row. Each
                // bone index must also be valid in the mesh's bindposes.
                skin.Write(bones.Length);
                for (int j = 0; j < bones.Length; j++)
                {
                    Matrix4x4 deformed = body.transform.worldToLocalMatrix *
                        bones[j].localToWorldMatrix * bindPoses[j];
                    for (int r = 0; r < 4; r++)
                        for (int col = 0; col < 4; col++)
                            skin.Write(deformed[r, col]);
                }
            }
            using (var weights = new System.IO.BinaryWriter(System.IO.File.Create(path + ".used.weights")))
            {
                // The four header bytes are written raw, with no length prefix. They are followed
                // by an int vertex count and 32 bytes per vertex: four int indices, then four
                // float weights.
                weights.Write(new[] { (byte)'H', (byte)'W', (byte)'0', (byte)'1' });
                weights.Write(deformedMesh.vertexCount);
                foreach (var w in deformedMesh.boneWeights)
                {
                    weights.Write(w.boneIndex0);
                    weights.Write(w.boneIndex1);
                    weights.Write(w.boneIndex2);
                    weights.Write(w.boneIndex3);
                    weights.Write(w.weight0);
                    weights.Write(w.weight1);
                    weights.Write(w.weight2);
                    weights.Write(w.weight3);
                }
            }
            // Reaching this line means the body renderer was found, so one of the two identity
            // components exists and `asterius` is non-null whenever `ss` is null.
            SkinnedMeshRenderer sr = ss ? ss.SwordRenderer : asterius.SwordRenderer;
            foreach (var capture in new[]
            {
                new { Key = "sword", Renderer = sr },
                new { Key = "axe", Renderer = asterius ? asterius.AxeRenderer : null }
            })
            {
                // Renderers that are absent are skipped; meltatix never has an axe.
                if (!capture.Renderer) continue;
                var weapon = new Mesh();
                capture.Renderer.BakeMesh(weapon);
                WriteModelMesh(path + "." + capture.Key + ".mesh", weapon);
                UnityEngine.Object.Destroy(weapon);
            }
            // A positive dot means the blade points along the model's forward direction; zero is
            // used when no tip is available.
            float swordForward = 0f;
            if (ss && ss.SwordTip)
                swordForward = Vector3.Dot(root.transform.forward, ss.SwordTip.forward);
            // For asterius, the blade direction runs from the sword bone to the tip. It replaces
            // the meltatix tip-forward value.
            if (asterius)
                swordForward = Vector3.Dot(root.transform.forward,
                    (asterius.SwordTip.position - asterius.SwordBone.position).normalized);
            var retargetBinding = root.GetComponent<LegacyRetargetBinding>();
            // When no state is passed (idle, moving, jump, selection, return) the motion state is
            // recorded as "LocomotionOrReturn" and the actual progress as 0. Bone names come from
            // the identity component for asterius and from the renderer's bones otherwise.
            var meta = new LegacySkinMetadata
            {
                label = label, hero = key,
                capturedAtUtc = DateTime.UtcNow.ToString("o"),
                pluginVersion = "0.6.1",
                bones = asterius ? asterius.BoneNames : bones.Select(b => b.name).ToArray(),
                rendererWorldScale = body.transform.lossyScale,
                bindModelPositions = retargetBinding
                    ? retargetBinding.BindModelPositions : null,
                motionState = state?.GetType().FullName ?? "LocomotionOrReturn",
                stateActive = active,
                expectedProgress = expected,
                actualProgress = state != null ? LegacyProgress(state) : 0f,
                swordReleased = asterius && asterius.SwordVisualReleased,
                axeReleased = asterius && asterius.AxeVisualReleased,
                swordVisible = sr && !sr.forceRenderingOff,
                isSoldier = ss && ss.IsSoldier,
                swordForwardDot = swordForward
            };
            System.IO.File.WriteAllText(path + ".skin.json",
                UnityEngine.JsonUtility.ToJson(meta, true));
            // The sword-direction check applies only to contact captures of these four actions.
            // Soldier labels contain none of these substrings and are never checked here.
            if (label.Contains("-sword-") || label.Contains("-thrust-") ||
                label.Contains("-shieldside-") || label.Contains("-combination-"))
            {
                if (label.EndsWith("-contact"))
                    Check(swordForward > .05f,
                        "Sword tip points outward at contact: " + label +
                        " dot=" + swordForward.ToString("F3"));
            }
            CaptureLegacyImage(root, body, baked, path + ".png");
            // This check runs after the image is rendered, so a NaN or infinite vertex still
            // produces a PNG.
            Check(baked.vertices.All(v => !float.IsNaN(v.x) && !float.IsNaN(v.y) &&
                !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) &&
                !float.IsInfinity(v.z)), "Finite legacy native skin: " + label);
            UnityEngine.Object.Destroy(baked);
        }

        /// <summary>
        /// Isolates one model for a picture. Every other enabled renderer and every light is
        /// switched off, the model's own renderers are switched on, and the model is shot from a
        /// temporary camera with two directional lights into an 800×800 texture saved as PNG. All
        /// enabled flags are put back afterwards.
        /// </summary>
        private static void CaptureLegacyImage(GameObject root, SkinnedMeshRenderer renderer,
            Mesh baked, string path)
        {
            // Only renderers that are active and not forced off count as the model's own; their
            // current enabled flags are saved so they can be restored exactly.
            Renderer[] own = root.GetComponentsInChildren<Renderer>(true)
                .Where(r => !r.forceRenderingOff && r.gameObject.activeInHierarchy).ToArray();
            Renderer[] other = UnityEngine.Object.FindObjectsOfType<Renderer>()
                .Where(r => r.enabled && !own.Contains(r)).ToArray();
            Light[] enabled = UnityEngine.Object.FindObjectsOfType<Light>()
                .Where(l => l.enabled).ToArray();
            var visibility = own.Select(r => r.enabled).ToArray();
            var camera = new GameObject("PantheonLegacyMotionCamera").AddComponent<Camera>();
            var lights = new GameObject[2];
            var target = new RenderTexture(800, 800, 24);
            var image = new Texture2D(800, 800, TextureFormat.RGB24, false);
            RenderTexture previous = RenderTexture.active;
            try
            {
                foreach (Renderer r in other) r.enabled = false;
                foreach (Light l in enabled) l.enabled = false;
                foreach (Renderer r in own) r.enabled = true;
                Vector3 center = renderer.transform.TransformPoint(baked.bounds.center);
                Vector3 extents = Vector3.Scale(baked.bounds.size, renderer.transform.lossyScale);
                // Half the visible height is 0.6 times the largest baked extent, but never below
                // 1.2. For example, extents (1, 3, 0.5) give max(1.2, 1.8) = 1.8.
                float readable = Mathf.Max(1.2f,
                    Mathf.Max(extents.y, Mathf.Max(extents.x, extents.z)) * .6f);
                camera.renderingPath = RenderingPath.DeferredShading;
                camera.transform.position = center + root.transform.forward * 8f +
                    root.transform.right * 3f + Vector3.up * 1.5f;
                camera.transform.LookAt(center);
                // 114.59156 is 2 × 180/π, so this is twice atan(halfHeight / distance) in degrees.
                // With the camera offset (8 forward, 3 right, 1.5 up, about 8.67 away) and a
                // half-height of 1.8, the field of view is about 23.5°.
                camera.fieldOfView = 114.59156f *
                    Mathf.Atan(readable / Vector3.Distance(camera.transform.position, center));
                camera.nearClipPlane = .1f;
                camera.farClipPlane = 100f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(.055f, .065f, .09f);
                camera.targetTexture = target;
                // One key light at 1.6 and one weaker fill at 0.7 shine from roughly opposite yaw
                // angles, because the scene's own lights are off.
                for (int i = 0; i < 2; i++)
                {
                    var lightObject = new GameObject("LegacyMotionLight");
                    var source = lightObject.AddComponent<Light>();
                    source.type = LightType.Directional;
                    source.intensity = i == 0 ? 1.6f : .7f;
                    source.transform.rotation = Quaternion.Euler(
                        i == 0 ? 45 : 25, i == 0 ? -35 : 145, 0);
                    lights[i] = lightObject;
                }
                camera.Render();
                // ReadPixels copies from the active render texture, so the camera target is made
                // active here and the previous one is restored in finally.
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, 800, 800), 0, 0);
                image.Apply();
                System.IO.File.WriteAllBytes(path, image.EncodeToPNG());
            }
            finally
            {
                // Each object is null-checked first, since any of them may have been destroyed
                // while the picture was being taken.
                foreach (Renderer r in other) if (r) r.enabled = true;
                foreach (Light l in enabled) if (l) l.enabled = true;
                for (int i = 0; i < own.Length; i++) if (own[i]) own[i].enabled = visibility[i];
                RenderTexture.active = previous;
                foreach (GameObject lightObject in lights) if (lightObject)
                    UnityEngine.Object.Destroy(lightObject);
                UnityEngine.Object.Destroy(camera.gameObject);
                UnityEngine.Object.Destroy(target);
                UnityEngine.Object.Destroy(image);
            }
        }

        private void ArmLegacyNativeConsumer(CharacterBody owner, EntityState state)
        {
            // The spec is matched on the state's full type name. Once a spec's id is in
            // `legacyConsumerArmed`, later calls for that state type do nothing, so each spec
            // starts at most one observer.
            LegacyConsumerSpec spec = legacyConsumerSpecs.FirstOrDefault(s => s.State == state.GetType().FullName);
            if (spec == null || legacyConsumerArmed.Contains(spec.Id)) return;
            legacyConsumerArmed.Add(spec.Id);
            StartCoroutine(ObserveLegacyNativeConsumer(owner, state, spec));
        }
    }
}
