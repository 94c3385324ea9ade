/*
 * Drives one peer of a two-peer network validation run and judges each step. Update polls a shared
 * command record of five pipe-separated fields, finds the commanded CharacterBody by network
 * instance id, checks authority once, and then, only on the peer with authority, pushes movement
 * input and fires the step's one-shot action. LateUpdate runs only after Update has found the
 * target and checked authority. It collects replicated motion, pose, glide and skill evidence,
 * captures up to three rendered frames, and once the step has run long enough it combines every
 * check into a PASS or FAIL report. A new command id clears all per-command state. Finish tears
 * down fixtures, writes a summary and quits with an exit code based on the failure count.
 */
using BepInEx;
using RoR2;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Zenlelin.Pantheon
{
    sealed partial class ValidationMin2Peers : MonoBehaviour
    {
        /// <summary>
        /// Skills-only mode also turns extended mode on. Each of these properties rescans the
        /// command-line arguments every time it is read.
        /// </summary>
        static bool ExtendedRequested => Environment.GetCommandLineArgs().Contains("--pantheon-net-extended") || SkillsOnlyRequested;
        static bool SkillsOnlyRequested => Environment.GetCommandLineArgs().Contains("--pantheon-net-skills-only");
        static bool FreshLatejoinRequested => Environment.GetCommandLineArgs().Contains("--pantheon-net-fresh-latejoin");
        static bool FreshReplacementClient => Environment.GetCommandLineArgs().Contains("--pantheon-net-replacement-client");
        void Update()
        {
            // This runs before the done check, so profile saving stays blocked and the cursor
            // stays unlocked even after the run has finished.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (user.userProfile != null) user.userProfile.canSave = false;
            Cursor.lockState = CursorLockMode.None;
            if (done) return;
            ProtectEndingNativePlayer();
            ProtectAnimation072NativePlayer();
            TickExtendedClock();
            // The timeout counts real time from began and does not wait for commands to progress;
            // Finish then quits the application.
            if (Time.realtimeSinceStartup - began > 900f) { Check(false, "bounded 900 second timeout"); Finish(); return; }
            // The floor is built once, as soon as both a Run and a Stage exist. The cube is 1 unit
            // thick and centred at y 999.5, so its top surface is at y 1000. It is on the world
            // layer so that motors land on it.
            if (Run.instance && Stage.instance && !floorMade)
            {
                floorMade = true;
                foreach (var zone in Object.FindObjectsOfType<MapZone>()) Object.DestroyImmediate(zone);
                var floor = GameObject.CreatePrimitive(PrimitiveType.Cube); floor.name = "Min2NativePeerPhysicsFloor"; floor.layer = LayerIndex.world.intVal;
                floor.transform.position = new Vector3(0f, 999.5f, 0f); floor.transform.localScale = new Vector3(400f, 1f, 400f);
            }
            // Nothing runs until a command record exists and a run is active. A read that throws
            // IOException only skips this frame, and the read is tried again next frame.
            string line; if (!PeerRecordExists(command) || !Run.instance) return;
            try { line = ReadPeerRecord(command); }
            catch (IOException) { return; }
            // Fields are: [0] command id, [1] network instance id, [2] action, [3] a name used in
            // the "zues" match and in capture file names, [4] the owning side, "host" or "client".
            // A record with any other field count is ignored.
            var parts = line.Split('|');
            if (parts.Length != 5) return;
            // Only a change in field 0 counts as a new command; rewriting other fields under the
            // same id resets nothing. On a change, the target and all evidence are cleared so
            // nothing leaks from the previous step.
            if (current == null || current[0] != parts[0])
            {
                current = parts; commandAt = Time.realtimeSinceStartup; target = null; distance = maxBlend = 0f;
                sawAir = sawGlide = sawGlidePose = sawPose = sawRemote = acknowledged = actionIssued = false;
                latestClip = null;
                sawZeusLightning = false;
                nativeAuthorityChecked = false;
                nativeAuthorityValid = true;
                capturedFrames = 0; capturePixels.Clear();
                ResetExtendedEvidence();
                ResetTiamatPeerEvidence();
                ResetCleanupEvidence();
                ResetPeerSkinCommand();
                Animation072CommandChanged();
                ResetAnimation072SkillCommand();
                ResetAsteriusQoL();
                ResetAsteria0713();
                ResetAsteriaHookLocal();
                ResetAsteriaRhythmLocal();
                Reset0711();
            }
            // Either of these ticks can claim the frame; when one returns true, target resolution
            // and input are skipped.
            if (TickPeerEndingSkins()) return;
            if (TickTiamatCleanup()) return;
            if (!target)
            {
                // Resolution is retried every frame until it succeeds: the host looks the id up
                // through NetworkServer and the client through ClientScene, and the object must
                // carry a CharacterBody. A non-numeric id never resolves, so only the timeout ends
                // that step.
                if (!uint.TryParse(current[1], out var id)) return;
                var local = host ? NetworkServer.FindLocalObject(new NetworkInstanceId(id))
                                 : ClientScene.FindLocalObject(new NetworkInstanceId(id));
                if (!local) return;
                target = local.GetComponent<CharacterBody>();
                if (!target) return;
                targetResolvedFrame = Time.frameCount;
                // The first distance sample is measured from this resolved position.
                origin = lastPosition = target.transform.position;
                Write("COMMAND " + string.Join("|", current) + " authority=" + Util.HasEffectiveAuthority(target.gameObject) + " native netId=" + id);
            }
            if (!nativeAuthorityChecked)
            {
                // Give the authority transition at least one variable render/
                // fixed step before the immediate local body-motor test.
                if (Time.frameCount < targetResolvedFrame + 2) return;
                // Authority is checked once per command. If it fails, Update does nothing more for
                // this command, and LateUpdate's final verdict fails through nativeAuthorityValid.
                nativeAuthorityChecked = true;
                nativeAuthorityValid = CheckNativePeerAuthority(target, "command-begin");
            }
            if (!nativeAuthorityValid) return;
            PrepareRelease075EdgeLocal();
            // While hook or rhythm preparation returns false, no input is pushed on this frame.
            if (!PrepareAsteriaHookLocal()) return;
            if (!PrepareAsteriaRhythmLocal()) return;
            PrepareAnimation072Skill();
            PrepareAsteria0713();
            TickAsteriusQoLOwner();
            Tick0711();
            // Only the peer with effective authority over the body drives its input; the other
            // peer only observes, in LateUpdate.
            if (!Util.HasEffectiveAuthority(target.gameObject)) return;
            var input = target.inputBank; var motor = target.characterMotor;
            // "run" moves forward and "strafe" moves right; every other action stands still.
            // Sprint is held only for run, and jump is held only for glide.
            input.moveVector = current[2] == "run" ? Vector3.forward : current[2] == "strafe" ? Vector3.right : Vector3.zero;
            target.isSprinting = current[2] == "run";
            input.sprint.PushState(target.isSprinting);
            input.jump.PushState(current[2] == "glide");
            if (current[2] == "glide") input.jump.hasPressBeenClaimed = true;
            // actionIssued resets with each new command id, so these actions fire once per
            // command. Jump sets 12 units per second upward; teleport moves the body 2 units left
            // and stops it; glide lifts it 10 units and starts a descent of 8 units per second.
            if (!actionIssued)
            {
                actionIssued = true;
                ExecuteExtendedCommand(target, current[2]);
                ExecuteTiamatPeerCommand(target, current[2]);
                if (current[2] == "jump" && motor) { motor.Motor.ForceUnground(); motor.velocity = new Vector3(0f, 12f, 0f); }
                if (current[2] == "teleport") { TeleportHelper.TeleportBody(target, target.transform.position + Vector3.left * 2f); if (motor) motor.velocity = Vector3.zero; }
                if (current[2] == "glide" && motor)
                {
                    // Prove the native shell glide branch: high, sustained air.
                    TeleportHelper.TeleportBody(target, target.transform.position + Vector3.up * 10f);
                    motor.Motor.ForceUnground();
                    motor.velocity = Vector3.down * 8f;
                }
            }
            // These owner input hooks run on every frame, not only on the frame the action was
            // issued.
            Animation072OwnerInput();
            Animation072SkillOwnerInput();
            Asteria0713OwnerInput();
            AsteriaHookOwnerAim();
            AsteriaRhythmOwnerInput();
        }
        /// <summary>
        /// The camera draw and the capture tick run even before a target exists; a capture
        /// exception goes to FailAnimation072Capture instead of stopping LateUpdate.
        /// </summary>
        void LateUpdate()
        {
            DrawPeerEndingNativeCamera();
            try { TickAnimation072Capture(); }
            catch (System.Exception e) { FailAnimation072Capture(e); }
            if (done || !target || current == null || !nativeAuthorityChecked) return;
            bool authority = Util.HasEffectiveAuthority(target.gameObject);
            float elapsed = Time.realtimeSinceStartup - commandAt;
            ObserveAnimation072Skill();
            ObserveAsteriusQoL();
            ObserveAsteria0713();
            ObserveAsteriaHook();
            ObserveAsteriaRhythm();
            Observe0711();
            // Once lightning has been seen during an "attack-" step whose field 3 is "zues", the
            // flag stays true until the next command resets it.
            if (Animation072Requested && current[3] == "zues" && current[2].StartsWith("attack-", StringComparison.Ordinal))
            {
                var zCombat = target.GetComponent<PantheonCombatController>();
                if (zCombat && zCombat.OwnedVisuals.Any(v => v && v.SkillId == 60 && v.Kind == CombatVisual.Vfx
                        && v.RendererCount > 0))
                    sawZeusLightning = true;
            }
            TickRelease075EdgeInterruption();
            ObserveExtendedEvidence();
            ObserveTiamatPeerEvidence();
            // Movement and pose are sampled only after 0.4 s, but lastPosition is updated on every
            // frame, so distance sums only the horizontal movement after that point. Example: 0.1
            // units per frame over 20 sampled frames gives 2.0, above the run threshold of 1.
            if (elapsed > .4f)
            {
                distance += Vector3.ProjectOnPlane(target.transform.position - lastPosition, Vector3.up).magnitude;
                // sawRemote needs at least one sample after 0.4 s on which this peer lacked
                // authority.
                sawRemote |= !authority;
                sawAir |= target.characterMotor && !target.characterMotor.isGrounded;
                var glide = target.GetComponent<WingedGlide>(); sawGlide |= glide && glide.IsGliding;
                var model = target.modelLocator ? target.modelLocator.modelTransform : null;
                var motion = model ? model.GetComponent<ModelMotion>() : null;
                string clip = null;
                // ModelMotion is preferred. Without it, every MonoBehaviour is searched by
                // reflection for an ActiveRetargetClip property; if several have one, the last one
                // sets clip, and a locomotion clip forces maxBlend to 1.
                if (motion)
                {
                    maxBlend = Mathf.Max(maxBlend, motion.MoveBlend);
                    clip = motion.Locomotion;
                    sawGlidePose |= motion.GlideBlend > .5f;
                }
                else if (model)
                {
                    foreach (var c in model.GetComponents<MonoBehaviour>()) if (c)
                    {
                        var p = c.GetType().GetProperty("ActiveRetargetClip", flags);
                        if (p != null)
                        {
                            clip = p.GetValue(c, null) as string;
                            if (clip == "run" || clip == "walk" || clip == "sprint") maxBlend = 1f;
                        }
                    }
                }
                sawPose |= clip == "run" || clip == "walk" || clip == "sprint";
                sawGlidePose |= clip == "glide";
                latestClip = clip;
            }
            lastPosition = target.transform.position;
            // Outside Animation072 mode, capture attempts happen at 0.75, 1.0 and 1.25 s. The
            // counter advances even when an attempt throws, so a failed capture cannot stall the
            // step.
            if (current[2] == "run" || current[2] == "strafe" || current[2] == "jump" || current[2] == "stop" || current[2] == "glide" || current[2] == "glide-release")
            {
                // Capture three replicated frames; none of these captures
                // affects physics or remote input.
                if (!Animation072Requested && capturedFrames < 3 && elapsed >= .75f + capturedFrames * .25f)
                {
                    try
                    {
                        CaptureAnimatedFrame();
                    }
                    catch (Exception e) { Check(false, "native animated capture " + e); }
                    capturedFrames++;
                }
            }
            bool capturePhase = current[2] == "run" || current[2] == "strafe" || current[2] == "jump" || current[2] == "stop" || current[2] == "glide" || current[2] == "glide-release";
            // The step is acknowledged once elapsed reaches its duration: 14.25 s for
            // "tiamat-storm", otherwise Animation072PhaseDuration. For capture steps outside
            // Animation072 mode it also waits for all three capture attempts, so a duration under
            // 1.25 s is held back until the third attempt.
            if (!acknowledged && !(elapsed < (current[2] == "tiamat-storm" ? 14.25f : Animation072PhaseDuration(current[2])) || (!Animation072Requested && capturePhase && capturedFrames < 3)))
            {
                acknowledged = true;
                string action = current[2];
                // This peer's authority must match whether field 4 names its own side. A non-owner
                // must also have set sawRemote, which needs a sample taken after 0.4 s.
                bool ownerVector = current[4] == (host ? "host" : "client");
                bool ok = authority == ownerVector && (authority || sawRemote);
                // The && skips the command-end authority check when the first check failed. Each
                // later &= still calls its Check method after ok has turned false, so every check
                // runs and logs.
                ok &= nativeAuthorityValid && CheckNativePeerAuthority(target, "command-end");
                ok &= CheckExtendedEvidence(current[2]);
                ok &= CheckTiamatPeerEvidence(current[2]);
                ok &= CheckAnimation072Skill();
                ok &= CheckAnimation072FastSpeed();
                ok &= CheckAsteriusQoL();
                ok &= Check0711();
                ok &= CheckAsteria0713();
                ok &= CheckAsteriaHook();
                ok &= CheckAsteriaRhythm();
                // Run and strafe need more than 1 unit of horizontal travel, a locomotion pose
                // seen at some point, and a peak blend above 0.1.
                if (action == "run" || action == "strafe")
                    ok &= distance > 1 && sawPose && maxBlend > .1f;
                if (Animation072Requested && action == "walk")
                    ok &= distance > .4f;
                if (Animation072Requested && action != "attack-fast-prepare" && action.StartsWith("attack-", StringComparison.Ordinal) && authority)
                    ok &= animationSkillExecutions > 0;
                if (Animation072Requested && action != "attack-fast-prepare" && action.StartsWith("attack-", StringComparison.Ordinal))
                    ok &= animationSawPrimaryState;
                if (Animation072Requested && action == "interrupt" && authority)
                    ok &= animationSkillExecutions == 2 && animationSawInterruptionExit;
                if (Animation072Requested && current[3] == "zues" && (action == "attack-stationary" || action == "attack-moving" || action == "attack-fast"))
                {
                    Check(sawZeusLightning, "ZEUS actual replicated lightning renderer owner=" + authority + " phase=" + action);
                    ok &= sawZeusLightning;
                }
                if (action == "jump") ok &= sawAir;
                if (action == "glide") ok &= sawAir && sawGlide && sawGlidePose;
                if (action == "glide-release")
                {
                    var glide = target.GetComponent<WingedGlide>();
                    ok &= !glide || !glide.IsGliding;
                }
                // Stationary steps pass with MoveBlend below 0.1, or, without ModelMotion, when
                // the last sampled clip was "idle".
                if (action == "idle" || action == "stop" || action == "teleport")
                {
                    var model = target.modelLocator ? target.modelLocator.modelTransform : null;
                    var motion = model ? model.GetComponent<ModelMotion>() : null;
                    if (motion) ok &= motion.MoveBlend < .1f; else ok &= latestClip == "idle";
                }
                // The report keeps field 0 first, then the verdict, then the remaining command
                // fields and the gathered evidence. Only the client writes it to the ack record;
                // the host records it through Check alone.
                string report = current[0] + "|" + (ok ? "PASS" : "FAIL") + "|" + string.Join("|", current.Skip(1).ToArray()) + "|pid=" + Process.GetCurrentProcess().Id + "|authority=" + authority + "|distance=" + distance.ToString("F3") + "|maxBlend=" + maxBlend.ToString("F3") + "|air=" + sawAir + "|glide=" + sawGlide + "|glidePose=" + sawGlidePose + "|lastPose=" + latestClip + "|nativeServer=" + NetworkServer.active + "|nativeClient=" + NetworkClient.active;
                Check(ok, report);
                if (!host) WritePeerRecord(ack, report);
            }
        }
        /// <summary>
        /// Renders the replicated model from a fixed offset into a 640x640 image, writes it as a
        /// PNG under the BepInEx root, and stores its pixels. The third stored frame also produces
        /// a side-by-side contact sheet. Throws when there is no model or no mesh renderer.
        /// </summary>
        void CaptureAnimatedFrame()
        {
            var model = target.modelLocator ? target.modelLocator.modelTransform : null;
            if (!model) throw new InvalidOperationException("Replicated body has no model to capture");
            var visibility = model.GetComponent<CharacterModel>();
            var renderers = model.GetComponentsInChildren<Renderer>(true).Where(r => r is SkinnedMeshRenderer || r is MeshRenderer).ToArray();
            if (renderers.Length == 0) throw new InvalidOperationException("Replicated model has no rendered mesh");
            // Each renderer's enabled and forceRenderingOff state and the visibility level are
            // saved here. The finally block restores them even if rendering or the file write
            // throws, skipping renderers that were destroyed in the meantime.
            var forced = renderers.Select(r => r.enabled).ToArray();
            var hidden = renderers.Select(r => r.forceRenderingOff).ToArray();
            var level = visibility ? visibility.visibility : VisibilityLevel.Visible;
            var camGo = new GameObject("Min2LiveObserverCaptureCamera");
            var cam = camGo.AddComponent<Camera>();
            NativePresentationCamera presentation = null;
            var renderTarget = NativePresentationCamera.Target(640, 640);
            var png = new Texture2D(640, 640, TextureFormat.RGB24, false);
            var previous = RenderTexture.active;
            var stable = "pantheon-peer-" + (host ? "host" : "client") + "-" + current[0] + "-" + current[3] + "-" + current[4] + "-" + current[2];
            try
            {
                if (visibility)
                {
                    visibility.visibility = VisibilityLevel.Visible;
                    typeof(CharacterModel).GetMethod("UpdateMaterials", flags)?.Invoke(visibility, null);
                }
                for (int i = 0; i < renderers.Length; i++) { renderers[i].enabled = true; renderers[i].forceRenderingOff = false; }
                var bounds = renderers[0].bounds;
                foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
                // scale is the largest bounds dimension, but at least 2.5, and the camera sits
                // 2*scale from the centre. Example: a body 1.8 tall gives scale 2.5, a camera 5
                // units away and a far clip of 2.5*6+30 = 45.
                float scale = Mathf.Max(2.5f, Mathf.Max(bounds.size.y, Mathf.Max(bounds.size.x, bounds.size.z)));
                var center = bounds.center;
                cam.transform.position = center + new Vector3(.65f, .2f, .9f).normalized * scale * 2f;
                cam.transform.LookAt(center);
                cam.fieldOfView = 39f; cam.nearClipPlane = .05f; cam.farClipPlane = scale * 6f + 30f;
                cam.renderingPath = RenderingPath.DeferredShading;
                cam.targetTexture = renderTarget; cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(.045f, .05f, .075f);
                presentation = new NativePresentationCamera(cam, true);
                cam.Render();
                RenderTexture.active = renderTarget; png.ReadPixels(new Rect(0, 0, 640, 640), 0, 0); png.Apply();
                // capturedFrames is incremented by the caller only after this returns, so files
                // are numbered frame0 to frame2.
                File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, stable + "-frame" + capturedFrames + ".png"), png.EncodeToPNG());
                capturePixels.Add(png.GetPixels());
                Write("CAPTURE " + stable + " frame=" + capturedFrames + " pid=" + Process.GetCurrentProcess().Id + " netId=" + current[1] + " authority=" + Util.HasEffectiveAuthority(target.gameObject) + " nativePosition=" + target.transform.position.ToString("F3"));
                // capturePixels is cleared per command and grows only on a successful capture, so
                // a single failed attempt means no contact sheet for that step.
                if (capturePixels.Count == 3)
                {
                    var sheet = new Texture2D(1920, 640, TextureFormat.RGB24, false);
                    try
                    {
                        // Frame i is written at x offset i*640, placing the three frames left to
                        // right.
                        for (int i = 0; i < 3; i++) sheet.SetPixels(i * 640, 0, 640, 640, capturePixels[i]);
                        sheet.Apply(); File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, stable + "-contactsheet.png"), sheet.EncodeToPNG());
                    }
                    finally { Object.Destroy(sheet); }
                }
            }
            finally
            {
                presentation?.Dispose(); RenderTexture.active = previous;
                if (visibility) { visibility.visibility = level; typeof(CharacterModel).GetMethod("UpdateMaterials", flags)?.Invoke(visibility, null); }
                for (int i = 0; i < renderers.Length; i++) if (renderers[i]) { renderers[i].enabled = forced[i]; renderers[i].forceRenderingOff = hidden[i]; }
                Object.Destroy(camGo); Object.Destroy(renderTarget); Object.Destroy(png);
            }
        }
        /// <summary>
        /// The done flag makes this run only once. Any exception during teardown adds a failure
        /// before the finally block quits, so the exit code is 0 only when no failure was recorded.
        /// </summary>
        void Finish()
        {
            if (done) return;
            done = true;
            try
            {
                Application.logMessageReceived -= Error;
                nativeLobbyBootstrap?.Dispose();
                nativeLobbyBootstrap = null;
                CleanupAsteriaHookFixtures();
                CleanupAsteriaRhythmFixture();
                ResetAsteriusQoL();
                CleanupRelease075EdgeFixtures();
                ResetRelease075EdgeLocal();
                CleanupRelease076Fixtures();
                ResetRelease076Local();
                FinishAnimation072();
                StopPeerSkinCamera(); DisposePeerSkinTargetGuard(); CheckPeerEndingSkinSummary();
                StopTiamatCollisionTrace();
                // An extended run whose late-join result is still "not-selected" is reported as
                // "selected-not-reached".
                Write("FINISH failures=" + failures + "; coordinationReadRetries=" + coordinationReadRetries + "; nativeLatejoin=" + (ExtendedRequested && latejoinResult == "not-selected" ? "selected-not-reached" : latejoinResult) + "; liveCoverage=" + latejoinCoverage + "; tiamatExtensionSelected=" + TiamatPeersRequested + "; observer visuals require human/video review; third concurrent peer not tested; glide exercised when body supports WingedGlide");
                // Only the host writes host-done.txt, carrying the failure count.
                if (host) WritePeerRecord(Path.Combine(folder, "host-done.txt"), "failures=" + failures);
            }
            catch (Exception e) { failures++; try { Write("FAIL final diagnostic cleanup/report " + e); } catch { } }
            finally { Application.Quit(failures == 0 ? 0 : 1); }
        }
        /// <summary>
        /// The bootstrap is also released if the component is destroyed without Finish; Finish sets
        /// the field to null, so this class does not dispose it twice.
        /// </summary>
        void OnDestroy() { nativeLobbyBootstrap?.Dispose(); nativeLobbyBootstrap = null; }
        /// <summary>
        /// Runs only on the host in extended mode once latejoinClockIds is set, at most every 0.1 s
        /// of unscaled time. It appends the current fixed time in invariant culture, and
        /// FileShare.ReadWrite lets another process open the file while it is held open here.
        /// </summary>
        void TickExtendedClock()
        {
            if (!ExtendedRequested || !host || latejoinClockIds == null || Time.unscaledTime < nextLatejoinClock) return;
            nextLatejoinClock = Time.unscaledTime + .1f;
            using (var stream = new FileStream(Path.Combine(folder, "latejoin-clock.txt"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (var writer = new StreamWriter(stream))
                writer.WriteLine(Time.fixedTime.ToString(CultureInfo.InvariantCulture));
        }
        void ResetExtendedEvidence()
        {
            extendedSkillObject = extendedSkillPose = false;
            extendedObjectIds.Clear();
            blinkEarlyArrival = blinkZoneAtDestination = false;
            blinkRetainedError = 0f;
            blinkRetainedSamples = 0;
        }
        /// <summary>
        /// Handles only "habeas-" steps in extended mode. The prepare step only readies the blink.
        /// Every other step reads the enemy's network id from habeas-target.txt, aims, picks orb as
        /// secondary, blink as utility and anything else as special, then resets stock so cooldown
        /// cannot block the execution it checks.
        /// </summary>
        void ExecuteExtendedCommand(CharacterBody owner, string phase)
        {
            if (!ExtendedRequested || !phase.StartsWith("habeas-", StringComparison.Ordinal)) return;
            if (phase == "habeas-blink-prepare") { bodyPrepareBlink(owner); return; }
            var targetPath = Path.Combine(folder, "habeas-target.txt");
            if (!PeerRecordExists(targetPath) || !uint.TryParse(ReadPeerRecord(targetPath), out var enemyId))
            {
                Check(false, "missing native skill target id");
                return;
            }
            // The lookup side is chosen by NetworkServer.active here, not by the host flag.
            var local = NetworkServer.active ? NetworkServer.FindLocalObject(new NetworkInstanceId(enemyId))
                                             : ClientScene.FindLocalObject(new NetworkInstanceId(enemyId));
            var enemy = local ? local.GetComponent<CharacterBody>() : null;
            if (!enemy) { Check(false, "native replicated enemy unresolved for skill"); return; }
            // A prepared blink keeps its stored aim direction; every other case aims from the aim
            // origin at the enemy's core.
            owner.inputBank.aimDirection = phase == "habeas-blink" && blinkPrepared ? blinkAimDirection : (enemy.corePosition - owner.inputBank.aimOrigin).normalized;
            if (phase == "habeas-blink")
                Check(blinkPrepared && Vector3.Distance(owner.footPosition, blinkBeforeFoot) < .25f, "actual blink owner starts at prepared native foot " + owner.footPosition.ToString("F3"));
            var skill = phase == "habeas-orb" ? owner.skillLocator.secondary : phase == "habeas-blink" ? owner.skillLocator.utility : owner.skillLocator.special;
            skill.ResetStock();
            Check(skill.ExecuteIfReady(), "native GenericSkill.ExecuteIfReady " + phase + " authority=" + Util.HasEffectiveAuthority(owner.gameObject));
        }
    }
}
