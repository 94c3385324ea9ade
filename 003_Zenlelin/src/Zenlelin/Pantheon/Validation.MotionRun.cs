/*
 * Runs a visual and numeric locomotion test over every body from two catalogs. Each body is
 * spawned invincible at the given origin and driven through walk, run, stop and jump input phases,
 * while timed snapshots are rendered to PNG and selected joint positions are recorded in model
 * space. The recorded frames are then checked: running must move the motor and swing the limbs,
 * and head tracking must stay within its yaw and pitch limits. Rendering is handed to the
 * `captures` queue as closures, and the coroutine waits frame by frame until each closure marks
 * itself done. A JSON report and cleanup of every temporary object happen in a `finally` block per
 * body, so they run even when the loop ends early.
 */
using BepInEx;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using System;
using System.IO;
using System.Linq;
using Zenlelin.Sjorn;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    sealed partial class Validation:MonoBehaviour
    {
        IEnumerator<object> Run(Vector3 origin) {
            // Hero bodies come first, then legacy ones are added with `Add`, so a key present in
            // both sources throws before anything is spawned.
            var bodies = new Dictionary<string, GameObject>(KitCatalog.Heroes.ToDictionary(h => h.Key, h => Content.Bodies[h.Id]));
            foreach (var entry in LegacyModules.Bodies)
                bodies.Add(entry.Key, entry.Value);
            foreach (var pair in bodies)
            {
                var owner = Spawn(pair.Value, origin, TeamIndex.Player);
                var body = owner.GetBody();
                // Invincibility keeps the body alive for the whole sequence, so a stray hit cannot
                // end the test.
                body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                yield return new WaitForSeconds(1f);
                var machines = body.GetComponents<EntityStateMachine>();
                // After the one second settle, every state machine is sent back to its main state
                // so each phase starts from ordinary movement.
                for (int i = 0; i < machines.Length; i++)
                    machines[i].SetNextStateToMain();
                yield return new WaitForSeconds(0.2f);
                var visual = body.modelLocator.modelTransform;
                var identity = visual.GetComponent<ModelIdentity>();
                var legacy = visual.GetComponent<LegacyRetargetBinding>();
                var sjorn = visual.GetComponent<SjornModelIdentity>();
                // The first skeleton description found wins, in the order ModelIdentity,
                // LegacyRetargetBinding, SjornModelIdentity. `names[i]` and `bones[i]` are used as
                // a matched pair further down.
                var names = identity ? identity.Names : legacy ? legacy.Names : sjorn.BoneNames;
                var bones = identity ? identity.Bones : legacy ? legacy.Bones : sjorn.Bones;
                var joints = new[] { "pelvis", "chest", "head", "upper_arm.l", "lower_arm.l",
                    "upper_arm.r", "lower_arm.r", "thigh.l", "calf.l", "foot.l",
                    "thigh.r", "calf.r", "foot.r" };
                // A joint whose name is not in the skeleton gets index -1. The check below reports
                // it, and recorded frames store `Vector3.zero` for it.
                var indices = joints.Select(name => Array.IndexOf(names, name)).ToArray();
                var frames = new List<SequenceFrame>();
                var capture = new GameObject("LocomotionSequenceCamera");
                var camera = capture.AddComponent<Camera>();
                NativePresentationCamera nativeCamera = new NativePresentationCamera(camera, true);
                var rt = NativePresentationCamera.Target(640, 640);
                var texture = new Texture2D(640, 640, TextureFormat.RGB24, false);
                int previousCaptureFramerate = Time.captureFramerate;
                // A fixed capture framerate makes `Time.time` advance 1/60 s per rendered frame
                // whatever the real frame time is. The previous value is restored in `finally`.
                Time.captureFramerate = 60;
                float start = Time.time;
                int index = 0;
                // Saved so the render target can be put back after the snapshots redirect
                // `RenderTexture.active`.
                var previous = RenderTexture.active;
                try
                {
                    Check(indices.All(position => position >= 0),
                          pair.Key + ": full-body locomotion joints available");
                    camera.renderingPath = RenderingPath.DeferredShading;
                    camera.fieldOfView = 43f;
                    camera.nearClipPlane = 0.05f;
                    camera.farClipPlane = 100f;
                    camera.targetTexture = rt;
                    camera.clearFlags = CameraClearFlags.SolidColor;
                    camera.backgroundColor = new Color(0.045f, 0.05f, 0.075f);
                    body.inputBank.aimDirection = Vector3.forward;
                    foreach (string phase in new[] { "walk", "run", "stop", "jump" })
                    {
                        // Walk pushes at 0.45 of full input and run at full input. Stop and jump
                        // push no horizontal input.
                        body.inputBank.moveVector = phase == "walk" ? Vector3.forward * 0.45f :
                            phase == "run" ? Vector3.forward : Vector3.zero;
                        body.inputBank.sprint.PushState(phase == "run");
                        body.isSprinting = phase == "run";
                        if (phase == "jump")
                            body.inputBank.jump.PushState(true);
                        // 18 shots each for walk and run and 9 each for stop and jump, 0.1 s
                        // apart, give 54 frames numbered 000 to 053.
                        int count = phase == "walk" || phase == "run" ? 18 : 9;
                        for (int shot = 0; shot < count; shot++)
                        {
                            yield return new WaitForSeconds(0.1f);
                            if (phase == "jump")
                                body.inputBank.jump.PushState(false);
                            bool captured = false;
                            // `captured` is new for each shot, and the closure raises the flag
                            // that the wait loop below polls. `index` only advances inside the
                            // closure, so file numbers follow the captures that actually ran.
                            captures.Enqueue(() =>
                            {
                                try
                                {
                                    var render = visual.GetComponent<CharacterModel>();
                                    render.visibility = VisibilityLevel.VisibleToEveryone;
                                    // Visibility and renderer flags are forced on before every
                                    // shot so the model shows up in the offscreen camera.
                                    refreshCaptureMaterials?.Invoke(render, null);
                                    foreach (var info in render.baseRendererInfos)
                                        if (info.renderer)
                                        {
                                            info.renderer.enabled = true;
                                            info.renderer.forceRenderingOff = false;
                                        }
                                    // The camera sits 5 m right, 1.5 m up and 7 m back from a
                                    // point 1.7 m above the feet, looking at that point.
                                    Vector3 target = body.footPosition + Vector3.up * 1.7f;
                                    camera.transform.position = target + new Vector3(5f, 1.5f, 7f);
                                    camera.transform.LookAt(target);
                                    camera.Render();
                                    RenderTexture.active = rt;
                                    // `ReadPixels` copies from the active render target, which is
                                    // why `rt` is made active just before it.
                                    texture.ReadPixels(new Rect(0, 0, 640, 640), 0, 0);
                                    texture.Apply();
                                    string file = "pantheon-motion-" + pair.Key + "-" + (index++).ToString("D3") + ".png";
                                    File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, file), texture.EncodeToPNG());
                                    frames.Add(new SequenceFrame {
                                        file = file, phase = phase,
                                        age = Time.time - start,
                                        speed = Vector3.ProjectOnPlane(body.characterMotor.velocity, Vector3.up).magnitude,
                                        joints = indices.Select(i => i < 0 ? Vector3.zero :
                                                                visual.InverseTransformPoint(bones[i].position)).ToArray()
                                    });
                                }
                                finally
                                {
                                    // Setting the flag in `finally` lets the coroutine move on
                                    // even when a capture throws.
                                    captured = true;
                                }
                            });
                            while (!captured) yield return null;
                        }
                    }
                    // At least one run frame above 0.7 and one stop frame below 0.05 show that the
                    // frames follow the real motor rather than animation alone.
                    Check(frames.Any(frame => frame.phase == "run" && frame.speed > 0.7f) &&
                          frames.Any(frame => frame.phase == "stop" && frame.speed < 0.05f),
                          pair.Key + ": rendered walk/run sequence uses actual motor movement");
                    foreach (var name in new[] { "calf.l", "calf.r", "lower_arm.l", "lower_arm.r" })
                    {
                        int joint = Array.IndexOf(joints, name);
                        var samples = frames.Where(frame => frame.phase == "run")
                            .Select(frame => frame.joints[joint]).ToArray();
                        // The largest pairwise distance over the 18 run samples (324 comparisons)
                        // is the joint's swing range in model space, which must exceed 2.5 cm.
                        float distance = samples.Max(a => samples.Max(b => Vector3.Distance(a, b)));
                        Check(distance > 0.025f, pair.Key + ": running animates " + name +
                              " through " + distance.ToString("F3") + "m in model space");
                    }
                    var look = body.GetComponent<AimLook>();
                    Check(look && look.Bound, pair.Key + ": head tracking bound to authored skeleton");
                    // With body turning disabled and facing fixed to world forward, a look yaw
                    // reads directly as a world heading.
                    body.characterDirection.enabled = false;
                    body.characterDirection.forward = Vector3.forward;
                    foreach (float direction in new[] { -1f, 1f })
                    {
                        // The aim is mostly sideways and upward, tilted slightly backward, so yaw
                        // should settle at the ±85° limit. The 0.7 s wait gives the smoothed look
                        // time to reach it.
                        body.inputBank.aimDirection = new Vector3(direction, 1f, -0.2f).normalized;
                        yield return new WaitForSeconds(0.7f);
                        bool captured = false;
                        captures.Enqueue(() =>
                        {
                            try
                            {
                                Check(look && Mathf.Abs(look.Yaw - direction * 85f) < 1f &&
                                          look.Pitch >= -35.01f && look.Pitch <= 30.01f,
                                      pair.Key + ": smoothed look respects yaw/pitch limits (" + direction + ")");
                                // The head's look direction is flattened onto the ground plane and
                                // turned into a signed heading around up, to compare with the
                                // reported yaw.
                                float currentHeading = Vector3.SignedAngle(Vector3.forward,
                                    Vector3.ProjectOnPlane(look.LookDirection, Vector3.up), Vector3.up);
                                Check(Mathf.Abs(Mathf.DeltaAngle(currentHeading, look.Yaw)) < 1f,
                                      pair.Key + ": actual head bone faces the constrained look target");
                                Vector3 lookAt = body.footPosition + Vector3.up * 1.7f;
                                camera.transform.position = lookAt + new Vector3(5f, 1.5f, 7f);
                                camera.transform.LookAt(lookAt);
                                camera.Render();
                                RenderTexture.active = rt;
                                texture.ReadPixels(new Rect(0, 0, 640, 640), 0, 0);
                                texture.Apply();
                                File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath,
                                    "pantheon-look-" + pair.Key + (direction > 0 ? "-right.png" : "-left.png")),
                                    texture.EncodeToPNG());
                            }
                            finally
                            {
                                captured = true;
                            }
                        });
                        while (!captured) yield return null;
                    }
                }
                finally
                {
                    // Written in `finally` so a partial report with the frames collected so far
                    // exists even when the sequence stops early.
                    File.WriteAllText(Path.Combine(Paths.BepInExRootPath,
                        "pantheon-motion-" + pair.Key + ".json"),
                        JsonUtility.ToJson(new SequenceReport { hero = pair.Key,
                            capturedAtUtc = DateTime.UtcNow.ToString("o"),
                            jointNames = joints, frames = frames.ToArray() }, true));
                    // Time, render target, camera, textures and the spawned body are all restored
                    // or destroyed here, before the next body spawns at the same origin.
                    Time.captureFramerate = previousCaptureFramerate;
                    RenderTexture.active = previous;
                    nativeCamera.Dispose();
                    Destroy(capture);
                    Destroy(rt);
                    Destroy(texture);
                    owner.DestroyBody();
                    NetworkServer.Destroy(owner.gameObject);
                }
            }
        }
    }
}
