/*
 * Records a per-body frame sequence from the local game camera during a networked animation
 * validation run, plus the attack-speed and skill-override bookkeeping around it. For each new
 * target body, BeginAnimation072Segment takes over a scene camera rig with an Animation072Camera
 * framing provider and allocates a 640x480 render target. It also hooks the resolution scaler and
 * opens a TSV trace and an ffconcat manifest. TickAnimation072Capture then draws at most 12 times
 * per second and saves each frame as a JPEG with one trace row, stopping when a frame, time, byte
 * or total-frame budget is reached. StopAnimation072Segment, FinishAnimation072 and
 * FailAnimation072Capture tear everything down through Animation072Cleanup, which counts a failing
 * step and still runs the later ones.
 */
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Navigation;
using RoR2.ConVar;
using RoR2.Skills;
using RoR2.UI;
using RoR2.ContentManagement;
using RoR2.UI.MainMenu;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.Networking;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine.Playables;
using UnityEngine.UI;
using Path = System.IO.Path;

namespace Zenlelin.Pantheon {
    internal sealed partial class ValidationMin2Peers : MonoBehaviour {
        /// <summary>
        /// Closes any earlier segment first, so its files, hook and camera override are released
        /// before new ones are made. An early return leaves animationBody null, so the next tick
        /// sees a body change and tries again.
        /// </summary>
        private void BeginAnimation072Segment() {
            StopAnimation072Segment();
            // Only a rig with a local viewer, a scene camera carrying a SceneCamera component and
            // no existing override is taken, so another override is never replaced.
            RoR2.CameraRigController rig = FindObjectsOfType<RoR2.CameraRigController>().FirstOrDefault(r => r.localUserViewer != null && r.sceneCam && r.sceneCam.GetComponent<RoR2.SceneCamera>() && !r.hasOverride);
            if (!rig) {
                return;
            }
            Transform model = this.target.modelLocator ? this.target.modelLocator.modelTransform : null;
            RoR2.CharacterModel modelComponent = model ? model.GetComponent<RoR2.CharacterModel>() : null;
            if (!modelComponent || modelComponent.baseRendererInfos.Length == 0) {
                return;
            }
            // CreatePeerSkinCamera reads peerSkinBody and peerSkinModel, so both are pointed at
            // this target only while it runs; the finally block puts the previous values back even
            // if creation throws.
            RoR2.CharacterBody previousBody = peerSkinBody; RoR2.CharacterModel previousModel = peerSkinModel;
            PeerSkinCamera reference;
            try {
                peerSkinBody = this.target; peerSkinModel = modelComponent;
                reference = CreatePeerSkinCamera();
            } finally { peerSkinBody = previousBody; peerSkinModel = previousModel; }
            animationBody = this.target;
            animationRig = rig;
            animationCamera = ScriptableObject.CreateInstance<Animation072Camera>();
            // Only the framing values are copied from the reference, which is then destroyed so it
            // does not outlive this call.
            animationCamera.body = reference.body;
            animationCamera.localCenter = reference.localCenter;
            animationCamera.span = reference.span;
            animationCamera.worldSize = reference.worldSize;
            animationCamera.log = Write;
            // The sjorn check comes first, so a sjorn body with WingedGlide still gets 1.25; other
            // WingedGlide bodies get 1.2 and everything else 1.0.
            animationCamera.distanceMargin = current[3] == "sjorn" ? 1.25f : target.GetComponent<WingedGlide>() ? 1.2f : 1.0f;
            Destroy(reference);
            // Foot anchors come from the first base renderer's bones by case-insensitive suffix,
            // so a bone named "Armature_Foot.L" becomes the left foot. A non-skinned first
            // renderer gives an empty array, both anchors stay null, and Animation072Bone falls
            // back to the humanoid animator.
            SkinnedMeshRenderer visual = modelComponent.baseRendererInfos[0].renderer as SkinnedMeshRenderer;
            Transform[] bones = visual ? visual.bones : new Transform[0];
            animationLeftFoot = bones.FirstOrDefault(b => b && (b.name.EndsWith("foot.l", StringComparison.OrdinalIgnoreCase) || b.name.EndsWith("foot_l", StringComparison.OrdinalIgnoreCase)));
            animationRightFoot = bones.FirstOrDefault(b => b && (b.name.EndsWith("foot.r", StringComparison.OrdinalIgnoreCase) || b.name.EndsWith("foot_r", StringComparison.OrdinalIgnoreCase)));
            // The folder is keyed by current[3], current[4] and the body netId, so returning to
            // the same body reuses it, and the trace and manifest opened with append false replace
            // the earlier ones.
            animationDirectory = Path.Combine(Paths.BepInExRootPath, "animation072", current[3] + "-" + current[4] + "-" + target.netId.Value);
            Directory.CreateDirectory(animationDirectory);
            // Lists the active scene and every loaded scene by index, for example "active=a;
            // loaded=a,b".
            string stage = "active=" + SceneManager.GetActiveScene().name + "; loaded=" + string.Join(",", Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i).name).ToArray());
            File.WriteAllText(Path.Combine(animationDirectory, "stage.txt"), stage);
            Write("ANIMATION072 STAGE " + stage);
            animationTrace = new StreamWriter(Path.Combine(animationDirectory, "frames.tsv"), false);
            // These 29 column names must stay in the same order as the 29 values joined in
            // TickAnimation072Capture.
            animationTrace.WriteLine("frame\tutc\trealtime\tnativeTime\tcommand\tphase\towner\tnetId\troot\tfoot\tvelocity\tgrounded\tstates\tprimaryStock\tprimaryRecharge\tvisible\tfade\tcallback\tdrawSeconds\tgapSeconds\tclip\tmoveBlend\tleftFoot\trightFoot\tcameraPosition\tcameraDirection\tworldProbeClear\tcameraChanges\tpreviousBlocker");
            animationManifest = new StreamWriter(Path.Combine(animationDirectory, "frames.ffconcat"), false);
            // The ffconcat header lets the ffmpeg concat demuxer replay the JPEGs with the
            // per-frame durations written later.
            animationManifest.WriteLine("ffconcat version 1.0");
            // The texture has a 24-bit depth buffer and no multisampling. If Create fails, the
            // exception leaves the writers already stored in fields, and a later
            // StopAnimation072Segment disposes them.
            animationTarget = new RenderTexture(640, 480, 24, RenderTextureFormat.ARGB32) { name = "Animation072ExplicitNativeTarget", antiAliasing = 1 };
            if (!animationTarget.Create()) {
                throw new InvalidOperationException("Animation072 native target allocation failed");
            }
            animationPixels = new Texture2D(640, 480, TextureFormat.RGB24, false);
            // The camera's own target is saved so teardown can put it back, but only while the
            // camera still points at the capture texture.
            animationPriorTarget = rig.sceneCam.targetTexture;
            // Runs the original OnPreRender first. Then, while a capture draw is in progress on
            // this rig's camera and its target has been cleared, it reassigns the capture texture
            // so the explicit Render lands there.
            animationTargetGuard = new Hook(typeof(RoR2.CameraResolutionScaler).GetMethod("OnPreRender", flags), (Action<Action<RoR2.CameraResolutionScaler>, RoR2.CameraResolutionScaler> orig, RoR2.CameraResolutionScaler scaler) => {
                orig(scaler);
                if (animationDrawing && animationRig && scaler.GetComponent<Camera>() == animationRig.sceneCam && animationTarget && !animationRig.sceneCam.targetTexture) {
                    animationRig.sceneCam.targetTexture = animationTarget;
                }
            });
            // Subscribed for the life of the segment; StopAnimation072Segment removes it.
            RoR2.SceneCamera.onSceneCameraPostRender += Animation072PostRender;
            // A blend time of zero switches to the provider at once. Every later draw checks that
            // this exact override is still in place.
            rig.SetOverrideCam(animationCamera, 0.0f);
            // Setting the next draw time to now lets the first frame be taken on the next eligible
            // tick. A last time of -1 marks "no previous frame", so the first row's gap is "0" and
            // no duration line is written for it.
            animationStarted = animationNextDraw = Time.realtimeSinceStartup;
            animationLastTime = -1.0f;
            // Only per-segment counters are reset here. animationTotalFrames and animationBytes
            // carry over, so the 6480-frame cap and the byte cap cover the whole run.
            animationFrames = animationVisibleFrames = animationCallbacks = animationBlockedVisibleFrames = 0;
            animationSegments++;
            Write("ANIMATION072 SEGMENT begin=" + animationDirectory + " nativeBody=" + target.netId + " clientEffectiveOwner=" + Util.HasEffectiveAuthority(target.gameObject) + " maxHz=12 size=640x480 frameCap=1080 secondsCap=90 globalFrameCap=6480 byteCapTotal=" + AnimationByteCap + " distanceMargin=" + animationCamera.distanceMargin.ToString() + " explicitNativeBatchDraw=True automaticDisplayLoopTested=False");
            Write("ANIMATION072 supplied renderer foot anchors left=" + (animationLeftFoot ? animationLeftFoot.name : "unavailable") + " right=" + (animationRightFoot ? animationRightFoot.name : "unavailable"));
        }

        /// <summary>
        /// Returns a foot position with six decimals, preferring the bones found at segment start
        /// and then the humanoid Animator's foot bone. Any name other than "left" means the right
        /// foot.
        /// </summary>
        string Animation072Bone(Transform model, string name) {
            Transform supplied = name == "left" ? animationLeftFoot : animationRightFoot;
            if (supplied) {
                return supplied.position.ToString("F6");
            }
            Animator animator = model ? model.GetComponent<Animator>() : null;
            if (!animator || !animator.isHuman) {
                return "unavailable";
            }
            Transform bone = animator.GetBoneTransform(name == "left" ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);
            return bone ? bone.position.ToString("F6") : "unavailable";
        }

        void TickAnimation072Capture() {
            // Runs on host and client alike, so the host also records the bodies it observes; the
            // final body count check is only made on clients.
            if (Animation072Requested && target) {
                animationExpectedBodies.Add(target.netId.Value);
            }
            if (Animation072Requested && target && target.skillLocator && target.skillLocator.primary && target.skillLocator.primary.skillDef) {
                Type state = target.skillLocator.primary.skillDef.activationState.stateType;
                // Latches true once any state machine on the body is in the primary skill's
                // activation state type or a subclass of it; it is never cleared here.
                animationSawPrimaryState |= state != null && target.GetComponents<EntityStateMachine>().Any(m => m.state != null && state.IsInstanceOfType(m.state));
                // In the interrupt phase, after exactly two skill executions, the first tick on
                // which the named machine has left the activation state is logged once, with the
                // age measured from commandAt.
                if (current != null && current[2] == "interrupt" && animationSkillExecutions == 2 && !animationSawInterruptionExit) {
                    EntityStateMachine machine = target.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == target.skillLocator.primary.skillDef.activationStateMachineName);
                    if (machine && machine.state != null && !state.IsInstanceOfType(machine.state)) {
                        animationSawInterruptionExit = true;
                        Write("ANIMATION072 native interruption actual after=" + machine.state.GetType().FullName + " age=" + (Time.realtimeSinceStartup - commandAt).ToString("F6") + " nativeTime=" + Time.time.ToString("F6"));
                    }
                }
            }
            // Capture only runs on a non-host client whose native authority check has finished and
            // passed, and never after exhaustion or completion.
            if (!Animation072Requested || animationExhausted || done || host || !target || !nativeAuthorityChecked || !nativeAuthorityValid) {
                return;
            }
            // A new target, or a failed earlier start, opens a fresh segment.
            if (animationBody != target) {
                BeginAnimation072Segment();
            }
            // Skips while a draw is already in progress or before the 12 Hz slot opens.
            if (!animationRig || !animationCamera || !animationTarget || animationDrawing || Time.realtimeSinceStartup < animationNextDraw) {
                return;
            }
            // The budgets are checked before drawing, so the byte total can pass AnimationByteCap
            // by up to one frame. Reaching any budget marks the run exhausted, which blocks later
            // segments and fails the final check.
            if (animationFrames >= AnimationFrameCap || Time.realtimeSinceStartup - animationStarted >= 90.0f || animationBytes >= AnimationByteCap || animationTotalFrames >= 6480) {
                animationExhausted = true;
                Animation072CleanupFailure("finite capture budget reached", null);
                RestoreAnimation072Override();
                RestoreAnimation072FastSpeed();
                StopAnimation072Segment();
                return;
            }
            // Throws if anything else has taken over the rig's override during the segment.
            if (!animationRig.IsOverrideCam(animationCamera)) {
                throw new InvalidOperationException("Animation072 lost exact native camera override");
            }
            if (Asteria0713Requested) {
                // Asteria phases reset the margin each frame: skills 09 and 11 get 3.2 and every
                // other phase 1.2.
                animationCamera.distanceMargin = current[2] == "asteria-skill-09" || current[2] == "asteria-skill-11" ? 3.2f : 1.2f;
            }
            float drawingStartedAt = Time.realtimeSinceStartup;
            // The next slot is timed from this draw's start: 1/12 s is about 0.0833 s. Slow ticks
            // make gaps longer, which is why the manifest stores real per-frame durations.
            animationNextDraw = drawingStartedAt + (1.0f / 12.0f);
            Camera renderer = animationRig.sceneCam;
            renderer.targetTexture = animationTarget;
            // The flag is cleared before drawing and animationDrawing enables the target guard.
            // The finally block clears animationDrawing even if Render throws.
            animationCallback = false;
            animationDrawing = true;
            try {
                renderer.Render();
            } finally {
                animationDrawing = false;
            }
            if (animationCallback) {
                animationCallbacks++;
            }
            Transform model = target.modelLocator ? target.modelLocator.modelTransform : null;
            RoR2.CharacterModel modelComponent = model ? model.GetComponent<RoR2.CharacterModel>() : null;
            // A frame counts as visible only if the post-render callback fired, the model is fully
            // visible and its fade is at least 0.95; a fade of 0.9 does not count.
            bool visible = animationCallback && modelComponent && modelComponent.visibility == VisibilityLevel.Visible && modelComponent.oldFade >= 0.95f;
            if (visible) {
                animationVisibleFrames++;
            }
            // A visible frame whose camera world probe was not clear counts as blocked; any
            // blocked frame fails the segment check.
            if (visible && !animationCamera.clear) {
                animationBlockedVisibleFrames++;
            }
            // ReadPixels copies from RenderTexture.active, so the capture texture is made active
            // briefly and the previous active texture is restored even on failure.
            RenderTexture previous = RenderTexture.active;
            try {
                RenderTexture.active = animationTarget;
                animationPixels.ReadPixels(new Rect(0, 0, 640, 480), 0, 0);
                animationPixels.Apply();
            } finally {
                RenderTexture.active = previous;
            }
            // Encoded as JPEG at quality 85, and its size is added to the byte budget.
            byte[] png = animationPixels.EncodeToJPG(85);
            animationBytes += png.Length;
            // Zero-padded to five digits, so frame 7 becomes "frame00007.jpg".
            string fileName = "frame" + animationFrames.ToString("D5") + ".jpg";
            File.WriteAllBytes(Path.Combine(animationDirectory, fileName), png);
            // In ffconcat a duration line applies to the file listed before it. Draws at 10.00 and
            // 10.09 write "duration 0.090000000" for the previous frame, so the last frame gets
            // none. InvariantCulture keeps the decimal point.
            if (animationFrames > 0) {
                animationManifest.WriteLine("duration " + (drawingStartedAt - animationLastTime).ToString("F9", System.Globalization.CultureInfo.InvariantCulture));
            }
            animationManifest.WriteLine("file '" + fileName + "'");
            CharacterMotor motor = target.characterMotor;
            GenericSkill primary = target.skillLocator ? target.skillLocator.primary : null;
            // Each state machine appears as "name:full type name", or "name:null", joined by
            // commas.
            string states = string.Join(",", target.GetComponents<EntityStateMachine>().Select(m => m.customName + ":" + (m.state == null ? "null" : m.state.GetType().FullName)).ToArray());
            ModelMotion driver = model ? model.GetComponent<ModelMotion>() : null;
            animationTrace.WriteLine(string.Join("\t",
                animationFrames.ToString(),
                DateTime.UtcNow.ToString("o"),
                drawingStartedAt.ToString("F6"),
                Time.time.ToString("F6"),
                current[0],
                current[2],
                Util.HasEffectiveAuthority(target.gameObject).ToString(),
                target.netId.ToString(),
                target.transform.position.ToString("F6"),
                target.footPosition.ToString("F6"),
                motor ? motor.velocity.ToString("F6") : "none",
                motor ? motor.isGrounded.ToString() : "none",
                states,
                primary ? primary.stock.ToString() : "none",
                primary ? primary.rechargeStopwatch.ToString("F6") : "none",
                visible.ToString(),
                modelComponent ? modelComponent.oldFade.ToString("F6") : "none",
                animationCallback.ToString(),
                (Time.realtimeSinceStartup - drawingStartedAt).ToString("F6"),
                animationLastTime < 0.0f ? "0" : (drawingStartedAt-animationLastTime).ToString("F6"),
                driver ? driver.Locomotion : (latestClip ?? "none"),
                driver ? driver.MoveBlend.ToString("F6") : "none",
                Animation072Bone(model, "left"),
                Animation072Bone(model, "right"),
                animationCamera.actualCamera.ToString("F6"),
                animationCamera.direction.ToString(),
                animationCamera.clear.ToString(),
                animationCamera.changes.ToString(),
                animationCamera.blocker));
            // Flushing every frame keeps both files readable if the process stops mid-segment.
            animationTrace.Flush();
            animationManifest.Flush();
            // The draw start becomes the base for the next gap, and both the segment and run frame
            // counts advance only after a frame is fully written.
            animationLastTime = drawingStartedAt;
            animationFrames++;
            animationTotalFrames++;
        }

        /// <summary>
        /// Every owned reference is copied to a local and its field cleared before any teardown
        /// runs, so a throwing step cannot leave stale state and a second call finds nothing to
        /// release. Each step runs through Animation072Cleanup so later steps still happen.
        /// </summary>
        void StopAnimation072Segment() {
            StreamWriter trace = animationTrace, manifest = animationManifest;
            RoR2.CameraRigController rig = animationRig;
            Animation072Camera provider = animationCamera;
            RenderTexture destination = animationTarget, prior = animationPriorTarget;
            Hook targetGuard = animationTargetGuard;
            Texture2D pixels = animationPixels;
            SendCapture = false;
            animationTrace = animationManifest = null;
            animationTargetGuard = null;
            animationBody = null;
            animationRig = null; animationCamera = null; animationTarget = animationPriorTarget = null;
            animationPixels = null;
            if (trace != null) {
                Animation072Cleanup("dispose frame trace", trace.Dispose);
            }
            if (manifest != null) {
                Animation072Cleanup("dispose VFR manifest", manifest.Dispose);
            }
            // Writers only exist once a segment has actually started, so the check is skipped when
            // no segment began. A passing segment needs at least 12 frames, at least 10 visible, a
            // callback on every frame and no blocked visible frame.
            if (trace != null || manifest != null) {
                Animation072Cleanup("record segment checks", () => {
                    Check(animationFrames >= 12 && animationVisibleFrames >= 10 && animationCallbacks == animationFrames && animationBlockedVisibleFrames == 0,
                        "ANIMATION072 segment actual continuous native frames=" + animationFrames + " nativeCallbacks=" + animationCallbacks + " visible=" + animationVisibleFrames + " completedVisibleWorldBlockedFrames=" + animationBlockedVisibleFrames + " path=" + animationDirectory);
                });
            }
            // Removing a handler that is not subscribed leaves a C# event unchanged, so this is
            // safe to repeat.
            Animation072Cleanup("unsubscribe camera callback", () => RoR2.SceneCamera.onSceneCameraPostRender -= Animation072PostRender);
            Animation072Cleanup("release exact camera override", () => {
                // The override is released only if the rig still uses this provider, so another
                // component's override is left alone.
                if (rig && provider && rig.IsOverrideCam(provider)) {
                    rig.SetOverrideCam(null, 0.0f);
                }
            });
            Animation072Cleanup("restore exact camera target", () => {
                // The saved target is restored only if the camera still renders into the capture
                // texture.
                if (rig && rig.sceneCam && destination && rig.sceneCam.targetTexture == destination) {
                    rig.sceneCam.targetTexture = prior;
                }
            });
            if (targetGuard != null) {
                Animation072Cleanup("dispose exact target guard", targetGuard.Dispose);
            }
            // Release frees the GPU memory and Destroy removes the texture object; each is a
            // separate step, so a failure in one still allows the other.
            if (destination) { Animation072Cleanup("release owned target", destination.Release); Animation072Cleanup("destroy owned target", () => Destroy(destination)); }
            if (pixels) {
                Animation072Cleanup("destroy owned readback", () => Destroy(pixels));
            }
            if (provider) {
                Animation072Cleanup("destroy owned camera provider", () => Destroy(provider));
            }
        }
        /// <summary>
        /// Runs one teardown step and turns any exception into a counted failure instead of letting
        /// it escape.
        /// </summary>
        void Animation072Cleanup(string operation, Action cleanup) {
            try {
                cleanup();
            } catch (Exception error) {
                Animation072CleanupFailure(operation, error);
            }
        }
        /// <summary>
        /// The error is null when a failure has no exception, such as a reached budget. The log
        /// write is itself guarded so reporting cannot throw out of cleanup.
        /// </summary>
        void Animation072CleanupFailure(string operation, Exception error) {
            failures++;
            try {
                Write("FAIL ANIMATION072 cleanup " + operation + (error == null ? "" : " " + error));
            } catch {
            }
        }
        /// <summary>
        /// Puts back the skill override and attack speed before the last segment closes. On clients
        /// it then checks that one segment was recorded for each expected body without exhaustion.
        /// </summary>
        void FinishAnimation072() {
            if (!Animation072Requested) {
                return;
            }
            RestoreAnimation072Override();
            RestoreAnimation072FastSpeed();
            StopAnimation072Segment();
            Animation072Cleanup("record final checks and summary", () => {
                if (!host) {
                    Check(animationSegments == animationExpectedBodies.Count && animationSegments > 0 && !animationExhausted, "ANIMATION072 every actual observed body captured segments=" + animationSegments + " expected=" + animationExpectedBodies.Count + " exhausted=" + animationExhausted);
                }
                Write("ANIMATION072 SUMMARY segments=" + animationSegments + " actualFrames=" + animationTotalFrames + " bytes=" + animationBytes + " maximumCaptureHz=12 VFR=True automaticDisplayLoopTested=False damageImpactValidation=not-exercised noManufacturedInterpolation=True");
            });
        }
        /// <summary>
        /// Runs once: marking the run exhausted stops later calls and all further capture, and the
        /// error is recorded as a failure before teardown.
        /// </summary>
        void FailAnimation072Capture(Exception error) {
            if (!Animation072Requested || animationExhausted) {
                return;
            }
            animationExhausted = true;
            RestoreAnimation072Override();
            RestoreAnimation072FastSpeed();
            Animation072CleanupFailure("capture terminated after actual failure", error);
            StopAnimation072Segment();
        }
        void PrepareAnimation072FastSpeed() {
            // Applies only in the attack-fast-prepare phase and only once, since a stored speed
            // body blocks repeats until it is restored.
            if (!Animation072SkillsRequested || current == null || current[2] != "attack-fast-prepare" || !target || animationSpeedBody) {
                return;
            }
            animationSpeedBody = target;
            animationOriginalBaseAttackSpeed = target.baseAttackSpeed;
            animationOriginalAttackSpeed = target.attackSpeed;
            // Doubles the base value and recalculates. The boost counts as verified only if actual
            // attack speed is within 0.001 of twice the original, so an original 1.0 must become
            // 2.0.
            target.baseAttackSpeed = animationOriginalBaseAttackSpeed * 2.0f;
            target.RecalculateStats();
            animationFastSpeedVerified = Mathf.Abs(target.attackSpeed - animationOriginalAttackSpeed * 2.0f) < 0.001f;
            Check(animationFastSpeedVerified, "ANIMATION072 actual native2x attackSpeed prepared body=" + target.netId + " originalBase=" + animationOriginalBaseAttackSpeed + " originalActual=" + animationOriginalAttackSpeed + " boostedBase=" + target.baseAttackSpeed + " recalculatedActual=" + target.attackSpeed + " nativeTime=" + Time.time.ToString("F6"));
        }
        void RestoreAnimation072FastSpeed() {
            // The stored body and originals are copied and cleared first, so a second call does
            // nothing.
            CharacterBody body = animationSpeedBody;
            float originalBase = animationOriginalBaseAttackSpeed;
            float originalActual = animationOriginalAttackSpeed;
            animationSpeedBody = null;
            animationFastSpeedVerified = false;
            if (body) {
                Animation072Cleanup("restore exact attack speed", () => {
                    // Restores the saved base value, recalculates, and checks that actual speed is
                    // back within 0.001 of the value recorded before the boost.
                    body.baseAttackSpeed = originalBase;
                    body.RecalculateStats();
                    Check(body.baseAttackSpeed == originalBase && Mathf.Abs(body.attackSpeed - originalActual) < 0.001f, "ANIMATION072 exact original attackSpeed restored body=" + body.netId + " originalBase=" + originalBase + " actualBase=" + body.baseAttackSpeed + " originalActual=" + originalActual + " actual=" + body.attackSpeed + " nativeTime=" + Time.time.ToString("F6"));
                });
            }
        }
        /// <summary>
        /// Returns true for phases it does not judge. In the prepare phase it passes only while the
        /// boost is held on the current target.
        /// </summary>
        bool CheckAnimation072FastSpeed() {
            if (!Animation072SkillsRequested || current == null) {
                return true;
            }
            if (current[2] == "attack-fast-prepare") {
                return animationSpeedBody == target && animationFastSpeedVerified;
            }
            if (current[2] != "attack-fast") {
                return true;
            }
            bool clientExecution = Util.HasEffectiveAuthority(target.gameObject);
            // The attack-fast phase also needs the primary state to have been seen; with client
            // authority, at least three executions are required too.
            bool pass = animationSpeedBody == target && animationFastSpeedVerified && Mathf.Abs(target.attackSpeed - animationOriginalAttackSpeed * 2.0f) < 0.001f && animationSawPrimaryState && (!clientExecution || animationSkillExecutions >= 3);
            Write("ANIMATION072 fast held-ready polling pass=" + pass + " body=" + target.netId + " executions=" + animationSkillExecutions + " actualAttackSpeed=" + target.attackSpeed + " expected=" + (animationOriginalAttackSpeed*2.0f) + " nativeTime=" + Time.time.ToString("F6"));
            // The boost is removed after judging, whether or not the phase passed.
            RestoreAnimation072FastSpeed();
            return pass;
        }
        static bool Animation072SkillsRequested => Animation072Requested && Environment.GetCommandLineArgs().Contains("--pantheon-net-animation072-skills");
        /// <summary>
        /// The first matching phase family wins; otherwise the skill-mode phases have fixed lengths
        /// and everything else lasts 2.5 s.
        /// </summary>
        static float Animation072PhaseDuration(string phase) {
            if (AsteriaRhythmPhase(phase)) return 9.0f;
            if (Asteria0713Phase(phase)) return Asteria0713Duration(phase);
            if (Phase0711(phase)) return Duration0711(phase);
            if (IsRelease076Phase(phase)) return Release076PhaseDuration(phase);
            if (Release075PeersRequested && phase.StartsWith("anim-075-",StringComparison.Ordinal)) return Release075PhaseDuration(phase);
            return Animation072SkillsRequested && phase == "anim-flight" ? 4.75f :
                Animation072SkillsRequested && phase == "anim-special" ? 3.5f :
                Animation072SkillsRequested && phase == "attack-fast" ? 3.5f :
                Animation072SkillsRequested && phase == "attack-fast-prepare" ? 1f :
                Animation072SkillsRequested && phase == "anim-blink-prepare" ? 1f : 2.5f;
        }
        void ResetAnimation072SkillCommand() {
            RestoreAnimation072Override();
            // Leaving the attack-fast phase out keeps the boost from attack-fast-prepare in place
            // until CheckAnimation072FastSpeed judges and restores it.
            if (current == null || current[2] != "attack-fast") {
                RestoreAnimation072FastSpeed();
            }
            animationCastIssued = animationCastAccepted = animationCastStockConsumed = animationCastSeen = animationCastExited = false;
            animationCastLastActiveAge = 0.0f;
            animationExpectedState = null;
            animationExecutedDefinition = null;
            animationCastPoseSeen = false; tiamatFlightSamples = 0; tiamatFlightShell = tiamatFlightHaste = false;
            ResetRelease075PeerEvidence();
            ResetRelease076Local();
            // Blink evidence is reset only when entering the blink prepare phase, so it carries
            // into the phases that follow.
            if (current != null && current[2] == "anim-blink-prepare") {
                animationBlinkPrepared = animationBlinkEarlyArrival = false;
                animationBlinkRetainedError = 0.0f;
                animationBlinkRetainedSamples = 0;
            }
        }
        void RestoreAnimation072Override() {
            // The slot and definitions are copied and cleared before use, so the override is
            // undone at most once.
            GenericSkill slot = animationOverrideSlot;
            SkillDef definition = animationOverrideDefinition, original = animationOverrideOriginal;
            animationOverrideSlot = null;
            animationOverrideDefinition = animationOverrideOriginal = null;
            if (slot && definition) {
                Animation072Cleanup("restore exact native skill override", () => {
                    // Removes the override added with this component as source at Contextual
                    // priority, then checks that the slot shows its original skill again.
                    slot.UnsetSkillOverride(this, definition, GenericSkill.SkillOverridePriority.Contextual);
                    Check(slot.skillDef == original, "ANIMATION072 isolated native skill override restored original=" + (original ? original.skillName : "none"));
                });
            }
        }
    }
}
