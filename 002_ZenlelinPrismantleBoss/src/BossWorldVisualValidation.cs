/*
 * Records a fixed inspection clip of a live boss for offline review. The static Run coroutine
 * reports each precondition through the check callback and stops at the first failure. It then
 * freezes the boss's AI, input and sprinting and adds invincibility buffs. It builds a disabled
 * 960x540 camera cloned from the rig's scene camera and attaches an instance of this component,
 * filling its fields before the object is activated. While recording is set, each LateUpdate calls
 * Capture once to render through the scene camera's own callbacks and write a JPEG and a trace
 * row. Meanwhile Run drives idle, three attacks and idle on the Weapon state machine, and its
 * finally block restores the fixture's changes.
 */
namespace Zenlelin.PrismantleBoss
{
    using AK.Wwise;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Reflection;
    using EntityStates;
    using KinematicCharacterController;
    using R2API;
    using RoR2;
    using RoR2.CharacterAI;
    using RoR2.ContentManagement;
    using RoR2.Networking;
    using RoR2.Projectile;
    using RoR2.Skills;
    using UnityEngine.Rendering.PostProcessing;
    using UnityEngine;
    using UnityEngine.AddressableAssets;
    using UnityEngine.Networking;
    using UnityEngine.ResourceManagement.AsyncOperations;
    using UnityEngine.SceneManagement;
    using Object = UnityEngine.Object;

    /// <summary>
    /// The high execution order makes this LateUpdate run after components with lower order, so
    /// each capture sees that frame's final positions and poses.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class BossWorldVisualValidation : MonoBehaviour
    {
        /// <summary>
        /// Matches instance members whether public or not; used for the reflected SceneCamera
        /// members below and for PostProcessLayer's m_Resources field.
        /// </summary>
        const System.Reflection.BindingFlags Fields = System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Public;
        /// <summary>
        /// Capture sets this property to point the SceneCamera at the inspection camera for one
        /// render, then puts the old value back; Run stops when the lookup returns null.
        /// </summary>
        static readonly System.Reflection.PropertyInfo NativeCamera =
            typeof(RoR2.SceneCamera).GetProperty("camera", Fields);
        /// <summary>
        /// The inspection camera is disabled and rendered explicitly, so these callbacks are
        /// invoked by hand around each Render and always as a PreCull/PreRender/PostRender set.
        /// </summary>
        static readonly System.Reflection.MethodInfo PreCull =
            typeof(RoR2.SceneCamera).GetMethod("OnPreCull", Fields);
        static readonly System.Reflection.MethodInfo PreRender =
            typeof(RoR2.SceneCamera).GetMethod("OnPreRender", Fields);
        static readonly System.Reflection.MethodInfo PostRender =
            typeof(RoR2.SceneCamera).GetMethod("OnPostRender", Fields);
        CharacterBody boss;
        Camera camera;
        Camera skyboxCamera;
        CameraRigController sourceRig;
        SceneCamera nativeScene;
        PostProcessLayer sourceLayer;
        PostProcessLayer inspectionLayer;
        /// <summary>
        /// Volumes that targeted the rig's layer at setup; Capture retargets them to the inspection
        /// layer only during a render.
        /// </summary>
        readonly List<PostProcessVolume> scopedVolumes = new List<PostProcessVolume>();
        RenderTexture target;
        Texture2D pixels;
        StreamWriter trace;
        string folder;
        string scene;
        /// <summary>
        /// Label of the step Run has scheduled, written beside the state actually running so the
        /// two can be compared.
        /// </summary>
        string plannedPhase;
        /// <summary>
        /// Unit horizontal direction from the boss to the camera, chosen once by ChooseBearing and
        /// combined with distance in Capture.
        /// </summary>
        Vector3 bearing;
        float distance;
        float beganReal;
        float beganGame;
        float previousReal;
        /// <summary>
        /// Count of rows written; it is also the JPEG index, and captures stop once it reaches 240.
        /// </summary>
        int frames;
        bool recording;
        /// <summary>
        /// First exception thrown by Capture; it stops recording and ends Run's step loop.
        /// </summary>
        Exception error;

        /// <summary>
        /// check receives each condition with its description, and player may be null. Run yields
        /// until the sequence finishes, and every early exit happens before any game state is
        /// changed.
        /// </summary>
        internal static IEnumerator Run(
            Action<bool, string> check, string output, string label,
            CharacterBody body, CharacterBody player = null)
        {
            PrismantleModel model = body ? body.GetComponent<PrismantleModel>() : null;
            check(NetworkServer.active && body && body.healthComponent && body.healthComponent.alive && model && model.Ready,
                "world visual fixture uses live native-stage boss after real model readiness; explicit inspection camera, no automatic-player-frame claim");
            // Mirrors the check above so a failing condition is reported first and the coroutine
            // then ends without side effects.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive ||
                !model || !model.Ready) yield break;
            CameraRigController[] rigs = Object.FindObjectsOfType<CameraRigController>();
            // Prefers a rig that follows player and otherwise takes the first rig with a scene
            // camera; with player null, the first search matches a rig whose targetBody is null.
            CameraRigController rig = rigs.FirstOrDefault(r => r && r.sceneCam && r.targetBody == player) ??
                rigs.FirstOrDefault(r => r && r.sceneCam);
            Camera source = rig ? rig.sceneCam : null;
            PostProcessLayer layer = source ? source.GetComponent<PostProcessLayer>() : null;
            // The private resources field is read so the copied post-process layer can be
            // initialised with the same resources as the rig's layer.
            FieldInfo res = typeof(PostProcessLayer).GetField("m_Resources", Fields);
            var resources = layer && res != null ? res.GetValue(layer) as PostProcessResources : null;
            SceneCamera scene = source ? source.GetComponent<SceneCamera>() : null;
            check(source && layer && resources && scene && NativeCamera != null && PreCull != null &&
                PreRender != null && PostRender != null,
                "world visual fixture resolves ACTUAL camera-rig scene camera, native postprocess resources and render callbacks");
            if (!source || !layer || !resources || !scene || NativeCamera == null || PreCull == null ||
                PreRender == null || PostRender == null) yield break;
            // Frame and time checks at the end assume normal speed, so a timescale more than 0.01
            // away from 1 stops the run.
            check(SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null &&
                Mathf.Abs(Time.timeScale - 1f) < 0.01f,
                "world visual fixture has real graphics device and ordinary native simulation timescale");
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                Mathf.Abs(Time.timeScale - 1f) >= 0.01f) yield break;
            // Replaces characters that are invalid in file names with underscores, e.g. "a/b"
            // becomes "a_b".
            string safe = string.Concat(label.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            string folder = Path.Combine(output, "world-visual-" + safe);
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(folder, "frames"));
            // Free space is read from the drive that holds the output folder; the reserve is 200 *
            // 1024 * 1024 = 209715200 bytes.
            var volume = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder)));
            check(volume.AvailableFreeSpace > 200L * 1024 * 1024,
                "world capture has 200MiB free-space reserve");
            if (volume.AvailableFreeSpace <= 200L * 1024 * 1024) yield break;
            EntityStateMachine weapon = body.GetComponents<EntityStateMachine>()
                .FirstOrDefault(s => s.customName == "Weapon");
            check(weapon, "world visual fixture resolves native Weapon state machine");
            if (!weapon) yield break;
            // Stores each AI's enabled flag so the finally block can put back exactly what was
            // there.
            var aiStates = new Dictionary<BaseAI, bool>();
            if (body.master)
                foreach (var ai in body.master.GetComponents<BaseAI>())
                    aiStates[ai] = ai.enabled;
            var input = body.inputBank;
            Vector3 move = input ? input.moveVector : Vector3.zero;
            Vector3 aim = input ? input.aimDirection : Vector3.forward;
            bool sprint = body.isSprinting;
            // The previous capture rate is restored in finally, since a fixed rate changes how
            // game time advances.
            int oldBound = Time.captureFramerate;
            // Each flag is set only when the buff was absent, so finally removes only the buff
            // this code added and keeps one that was already there.
            int hiddenBoss = body.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility) ? 0 : 1;
            bool ownedHiddenPlayer = player && !player.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            RenderTexture outputTexture = null;
            GameObject cameraObject = null;
            GameObject skybox = null;
            BossWorldVisualValidation validator = null;
            RenderTexture temporaryTarget = null;
            Texture2D temporaryPixels = null;
            try
            {
                // These changes sit inside try so the finally block undoes them even if a later
                // step throws or the coroutine is stopped.
                foreach (var pair in aiStates) if (pair.Key) pair.Key.enabled = false;
                if (hiddenBoss > 0) body.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                if (ownedHiddenPlayer) player.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                body.isSprinting = false;
                // Flattens the boss's facing onto the ground plane; a boss facing straight up or
                // down projects to near zero length and falls back to world forward.
                var lf = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up);
                var forward = lf.normalized;
                if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
                if (input)
                {
                    input.moveVector = Vector3.zero;
                    input.aimDirection = forward;
                }
                // Waits up to one real second for a running attack state to leave before setup
                // continues.
                weapon.SetNextState(new EntityStates.Idle());
                float stabilizedAt = Time.realtimeSinceStartup + 1f;
                while (weapon.state is PrismantleAttackState && Time.realtimeSinceStartup < stabilizedAt)
                    yield return null;

                cameraObject = new GameObject("PrismantleNativeSceneInspectionCamera");
                // Stays inactive while components are added and fields set, so the validator's
                // LateUpdate cannot run half configured; it is activated just before stepping
                // begins.
                cameraObject.SetActive(false);
                var c = cameraObject.AddComponent<Camera>(); c.CopyFrom(source);
                // Disabled so Unity never renders it on its own; only Capture's explicit Render
                // draws into the texture.
                c.enabled = false; c.forceIntoRenderTexture = true;
                c.stereoTargetEye = StereoTargetEyeMask.None;
                c.aspect = 16f / 9f;
                // The 960x540 size matches the 16:9 aspect, the pixel buffer and the ReadPixels
                // rectangle in Capture, so these must change together.
                outputTexture = new RenderTexture(960, 540, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                { name = "PrismantleWorldInspectionTarget" };
                outputTexture.Create(); c.targetTexture = outputTexture;
                // Kept as locals so finally can free them even when the validator was never
                // created.
                temporaryTarget = outputTexture;
                temporaryPixels = new Texture2D(960, 540, TextureFormat.RGB24, false, false);
                var cameraLayer = cameraObject.AddComponent<PostProcessLayer>();
                // The JSON round trip copies the source layer's serialised settings. The volume
                // trigger is then moved to this camera so volume blending follows its position.
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(layer), cameraLayer);
                cameraLayer.Init(resources); cameraLayer.volumeTrigger = c.transform;
                cameraLayer.volumeLayer = layer.volumeLayer;
                cameraLayer.antialiasingMode = layer.antialiasingMode;
                cameraLayer.stopNaNPropagation = layer.stopNaNPropagation;
                cameraLayer.enabled = layer.enabled;
                // The component is added while the object is inactive and its private fields are
                // assigned directly from this static method.
                validator = cameraObject.AddComponent<BossWorldVisualValidation>();
                validator.boss = body; validator.camera = c; validator.sourceRig = rig;
                validator.nativeScene = scene; validator.sourceLayer = layer;
                validator.inspectionLayer = cameraLayer; validator.target = outputTexture;
                validator.pixels = temporaryPixels; validator.folder = folder;
                validator.scene = RoR2.SceneInfo.instance && RoR2.SceneInfo.instance.sceneDef ?
                    RoR2.SceneInfo.instance.sceneDef.baseSceneName : "unknown";
                // Header columns follow the order of the row Capture writes; one tab-separated
                // line is written per captured frame.
                validator.trace = new StreamWriter(Path.Combine(folder, "frames.tsv"));
                validator.trace.WriteLine("frame\trealtime\tgameTime\twallDelta\tplanned\tweapon\tattackAge\tphase\tposeWeight\tcamX\tcamY\tcamZ\tlookX\tlookY\tlookZ\tfootX\tfootY\tfootZ\tgroundFound\tfootGap\tgroundNormalY\tmeshMinY\tmeshMaxY\tcameraClipped\trenderSeconds\tscene");
                // Only volumes aimed at the rig's layer are taken, as a snapshot at setup time.
                validator.scopedVolumes.AddRange(Object.FindObjectsOfType<PostProcessVolume>()
                    .Where(v => v && v.targetLayer == layer));
                var b = BodyBounds(body);
                // Distance is 2.5 times the bounds' half-diagonal, clamped to 18..34; e.g. a
                // half-diagonal of 10 gives 25, and 5 gives 12.5, which is raised to 18.
                validator.distance = Mathf.Clamp(b.extents.magnitude * 2.5f, 18f, 34f);
                validator.bearing = ChooseBearing(b.center, forward, validator.distance);
                // A sky camera is cloned only when the rig's skybox camera is active and the scene
                // camera clears only depth, meaning the scene is drawn over the sky; both write
                // into the same texture.
                if (rig.skyboxCam && rig.skyboxCam.enabled && source.clearFlags == CameraClearFlags.Depth)
                {
                    skybox = new GameObject("PrismantleNativeSkyboxInspectionCamera");
                    skybox.SetActive(false);
                    var sky = skybox.AddComponent<Camera>(); sky.CopyFrom(rig.skyboxCam); sky.enabled = false;
                    sky.targetTexture = outputTexture; sky.stereoTargetEye = StereoTargetEyeMask.None;
                    CopySkybox(rig.skyboxCam, sky); validator.skyboxCamera = sky;
                    skybox.SetActive(true);
                }
                CopySkybox(source, c);
                File.WriteAllText(Path.Combine(folder, "capture-info.txt"),
                    "SCOPE: explicit Camera.Render native-SCENE inspection; not automatically rendered player frames; NO AUDIO.\n" +
                    "Native real-stage lighting, profiles, exposure and RenderSettings retained. NO lights or postprocess volumes created.\n" +
                    "Actual rig PostProcessLayer settings/resources copied. Existing rig-targeted volumes temporarily retargeted ONLY around synchronous inspection render, then restored.\n" +
                    "Actual native SceneCamera callbacks invoked with temporary camera reference, restored each frame; native camera enabled/target/settings untouched.\n" +
                    "20 simulated frames/second via temporary Time.captureFramerate=20; actual wall timestamps/render costs recorded per frame. Maximum240 frames/12 simulation seconds.\n" +
                    "scene=" + validator.scene + "\nsourceRig=" + rig.name + "\nsourceCamera=" + source.name +
                    "\nsourceFov=" + source.fieldOfView + "\nsourceRenderingPath=" + source.actualRenderingPath +
                    "\nsourceClearFlags=" + source.clearFlags + "\npostEnabled=" + layer.enabled +
                    "\npostVolumeMask=" + layer.volumeLayer.value + "\npostAA=" + layer.antialiasingMode +
                    "\npostResources=" + resources.name + "\nsourceTargetedVolumes=" +
                    string.Join(",", validator.scopedVolumes.Select(v => v.name + ":" + (v.sharedProfile ? v.sharedProfile.name : "none") + ":weight=" + v.weight).ToArray()) +
                    "\nresolution=960x540\nfixture=AI disabled, Weapon states forced in native simulation, own invulnerability buffs restored; not AI selection proof\n");
                WriteMaterials(body, Path.Combine(folder, "materials.tsv"));
                // A capture rate of 20 advances game time by 0.05 s per rendered frame whatever
                // the wall time, so 12 simulated seconds is 240 frames, matching the capture cap.
                Time.captureFramerate = 20;
                validator.beganReal = validator.previousReal = Time.realtimeSinceStartup;
                validator.beganGame = Time.time; validator.recording = true;
                // Activation starts LateUpdate, and with it the per-frame captures.
                cameraObject.SetActive(true);
                // Steps 0 and 4 are idle and steps 1 to 3 are attacks. The loop ends early at 12
                // simulated seconds, 90 real seconds, a destroyed body or a capture error.
                for (int step = 0; step < 5 && body && validator.error == null; step++)
                {
                    // Steps 0 and 4 give null; the cast makes the conditional's type the attack
                    // base class.
                    PrismantleAttackState next = step == 1 ? new PrismVolley() : step == 2 ? new Shatterclaw() :
                        step == 3 ? (PrismantleAttackState)new BasaltRush() : null;
                    validator.plannedPhase = step == 0 ? "idle-before" :
                        step == 4 ? "idle-after" : next.GetType().Name;
                    // Input is reset before each step so every state starts from no movement and
                    // the same aim.
                    if (input) { input.moveVector = Vector3.zero; input.aimDirection = forward; }
                    weapon.SetNextState(next != null ? (EntityState)next : new EntityStates.Idle());
                    // Idle steps last 0.9 s and attacks last their Duration plus 0.1 s; e.g. a
                    // Duration of 2.5 waits until 2.6 s of game time have passed.
                    float maximum = Time.time + (next == null ? .9f : next.Duration + .1f);
                    while (body && Time.time < maximum && Time.time - validator.beganGame < 12f &&
                        Time.realtimeSinceStartup - validator.beganReal < 90f && validator.error == null)
                        yield return null;
                }
                // Recording stops before the checks so the frame count cannot change while it is
                // being read.
                validator.recording = false;
                check(validator.error == null, "native-scene inspection capture error=" + (validator.error == null ? "none" : validator.error.ToString()));
                // At 20 frames per second, 150 frames is 7.5 simulated seconds; the time window 8
                // to 12.2 s allows for the last step ending past the 12 s cutoff.
                check(validator.frames >= 150 && validator.frames <= 240 &&
                    Time.time - validator.beganGame >= 8f && Time.time - validator.beganGame <= 12.2f,
                    "native-scene inspection idle+3 attacks captured; frames=" + validator.frames +
                    " simulatedSeconds=" + Number(Time.time - validator.beganGame) + " wallSeconds=" +
                    Number(Time.realtimeSinceStartup - validator.beganReal) + " folder=" + folder);
            }
            finally
            {
                // Disposing the writer flushes rows still buffered since the last 20-frame flush.
                if (validator) { validator.recording = false; validator.enabled = false; validator.trace?.Dispose(); validator.trace = null; }
                Time.captureFramerate = oldBound;
                if (body)
                {
                    // The Weapon machine goes back to its main state rather than the idle state
                    // forced above.
                    if (weapon) weapon.SetNextStateToMain();
                    if (input) { input.moveVector = move; input.aimDirection = aim; }
                    body.isSprinting = sprint;
                    // The buff is removed only if this run added it and it is still present.
                    if (hiddenBoss > 0 && body.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility))
                        body.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                }
                if (ownedHiddenPlayer && player && player.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility))
                    player.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                foreach (var pair in aiStates) if (pair.Key) pair.Key.enabled = pair.Value;
                // Deactivating first stops further LateUpdate calls, since Destroy takes effect
                // only at the end of the frame.
                if (cameraObject) { cameraObject.SetActive(false); Object.Destroy(cameraObject); }
                if (skybox) { skybox.SetActive(false); Object.Destroy(skybox); }
                if (temporaryPixels) Object.Destroy(temporaryPixels);
                // Release frees the GPU surface before the texture object is destroyed.
                if (temporaryTarget) { temporaryTarget.Release(); Object.Destroy(temporaryTarget); }
            }
        }

        /// <summary>
        /// Captures one frame per rendered frame, up to 240. A thrown exception is stored and
        /// recording cleared, which ends Run's step loop.
        /// </summary>
        void LateUpdate()
        {
            if (!recording || error != null || !boss || frames >= 240) return;
            try { Capture(); } catch (Exception e) { error = e; recording = false; }
        }

        /// <summary>
        /// Closes the trace if the camera object is destroyed by something other than Run's finally
        /// block.
        /// </summary>
        void OnDestroy() { recording = false; trace?.Dispose(); trace = null; }

        /// <summary>
        /// Places the camera, renders through the scene camera's callbacks, saves a JPEG and
        /// appends one trace row.
        /// </summary>
        void Capture()
        {
            float realNow = Time.realtimeSinceStartup;
            var bounds = BodyBounds(boss);
            Vector3 focus = bounds.center;
            // The offset lifts the camera by 0.42 of the distance; e.g. distance 25 places it 25
            // out along the bearing and 10.5 up.
            Vector3 desired = bearing * distance + Vector3.up * (distance * .42f), direction = desired.normalized;
            RaycastHit clip;
            // A 0.25-radius sphere cast from the boss towards the camera spot against world
            // geometry; on a hit the camera is pulled to 0.4 short of it but no closer than 0.5,
            // e.g. a hit at 6 gives 5.6 and a hit at 0.7 gives 0.5.
            bool blocked = Physics.SphereCast(focus, .25f, direction, out clip, desired.magnitude,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            Vector3 position = focus + (blocked ? direction * Mathf.Max(.5f, clip.distance - .4f) : desired);
            camera.transform.position = position;
            camera.transform.LookAt(focus);

            // The scene camera reference and the active texture are saved so finally can restore
            // them even if a render throws.
            var oldCamera = nativeScene.camera;
            var oldTarget = RenderTexture.active;
            bool preCulled = false, rendered = false;
            var retargeted = new List<PostProcessVolume>();
            try
            {
                NativeCamera.SetValue(nativeScene, camera, null);
                // Only volumes still aimed at the rig's layer are moved, and the list records
                // exactly which ones to move back.
                foreach (var volume in scopedVolumes)
                    if (volume && volume.targetLayer == sourceLayer)
                    { volume.targetLayer = inspectionLayer; retargeted.Add(volume); }
                // preCulled marks that the pre callbacks ran, so PostRender can still be paired
                // with them on failure.
                PreCull.Invoke(nativeScene, null); preCulled = true;
                PreRender.Invoke(nativeScene, null);
                // The sky camera keeps the rig skybox camera's position but takes the inspection
                // camera's rotation, field of view and aspect; it renders first, and the
                // depth-only main render draws over it.
                if (skyboxCamera && sourceRig && sourceRig.skyboxCam)
                {
                    skyboxCamera.transform.position = sourceRig.skyboxCam.transform.position;
                    skyboxCamera.transform.rotation = camera.transform.rotation;
                    skyboxCamera.fieldOfView = camera.fieldOfView; skyboxCamera.aspect = camera.aspect;
                    skyboxCamera.Render();
                }
                camera.Render();
                PostRender.Invoke(nativeScene, null); rendered = true;
                // ReadPixels reads from the active render texture, so the target must be made
                // active first; the rectangle must match the texture size.
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0, 0, 960, 540), 0, 0); pixels.Apply(false, false);
                // Files are named frame0000.jpg onwards, at JPEG quality 85.
                File.WriteAllBytes(Path.Combine(folder, "frames", "frame" + frames.ToString("D4") + ".jpg"),
                    pixels.EncodeToJPG(85));
            }
            finally
            {
                // Pairs an unmatched pre callback with PostRender; its exceptions are swallowed so
                // the restores below still run.
                if (preCulled && !rendered) { try { PostRender.Invoke(nativeScene, null); } catch { } }
                foreach (var volume in retargeted) if (volume) volume.targetLayer = sourceLayer;
                if (nativeScene) NativeCamera.SetValue(nativeScene, oldCamera, null);
                RenderTexture.active = oldTarget;
            }

            // First throws if no Weapon machine exists, and LateUpdate records that as the capture
            // error.
            var machine = boss.GetComponents<EntityStateMachine>()
                .First(s => s.customName == "Weapon");
            // Not an attack state gives null, logged as -1 for age and phase.
            var state = machine.state as PrismantleAttackState;
            var presentation = boss.GetComponent<PrismantleCombatPresentation>();
            Vector3 foot = boss.footPosition, look2 = camera.transform.forward;
            RaycastHit ground;
            // The ground probe starts 2 above the foot and reaches 8 down, so it finds ground up
            // to 6 below the foot; gap and normal are NaN when nothing is hit.
            bool found = Physics.Raycast(foot + Vector3.up * 2f, Vector3.down, out ground, 8f,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // The time elapsed since realNow covers the render, readback, encoding and file write
            // for this frame.
            float wall = Time.realtimeSinceStartup;
            trace.WriteLine(frames + "\t" + Number(realNow) + "\t" + Number(Time.time) + "\t" +
                Number(realNow - previousReal) + "\t" + plannedPhase + "\t" + machine.state.GetType().Name +
                "\t" + Number(state == null ? -1 : state.PresentationAge) + "\t" + (state == null ? -1 : state.Phase) +
                "\t" + Number(presentation ? presentation.PoseWeight : 0) + "\t" + Vector(position) + "\t" + Vector(look2) +
                "\t" + Vector(foot) + "\t" + found + "\t" + Number(found ? foot.y - ground.point.y : float.NaN) + "\t" +
                Number(found ? ground.normal.y : float.NaN) + "\t" + Number(bounds.min.y) + "\t" + Number(bounds.max.y) + "\t" +
                blocked + "\t" + Number(wall - realNow) + "\t" + scene);
            previousReal = realNow;
            // Flushes every 20 rows, once per simulated second at the fixed rate.
            if (++frames % 20 == 0) trace.Flush();
        }

        /// <summary>
        /// Starts from a 4-unit box at the core position, so the result is never empty. It grows to
        /// enclose the enabled renderers other than particle, line and trail renderers.
        /// </summary>
        static Bounds BodyBounds(CharacterBody body)
        {
            Renderer[] renderers = body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>()
                .Where(r => r && r.enabled && !(r is ParticleSystemRenderer) &&
                    !(r is LineRenderer) && !(r is TrailRenderer)).ToArray();
            var b = new Bounds(body.corePosition, Vector3.one * 4f);
            foreach (var renderer in renderers) b.Encapsulate(renderer.bounds);
            return b;
        }

        /// <summary>
        /// Tries four diagonals about 35 degrees off forward or backward, to the right and left. It
        /// returns the one whose camera ray runs longest before hitting world geometry, and the
        /// earlier candidate wins a tie, so front-right is used when all are clear.
        /// </summary>
        static Vector3 ChooseBearing(Vector3 focus, Vector3 forward, float range)
        {
            var side = Vector3.Cross(Vector3.up, forward);
            var candidates = new[]
            {
                (forward * .82f + side * .57f).normalized,
                (forward * .82f - side * .57f).normalized,
                (-forward * .82f + side * .57f).normalized,
                (-forward * .82f - side * .57f).normalized
            };
            Vector3 best = candidates[0]; float bestDistance = -1f;
            foreach (var candidate in candidates)
            {
                // Uses the same lift and sphere cast as Capture, so the chosen bearing is the one
                // with the least camera pull-in.
                Vector3 desired = candidate * range + Vector3.up * (range * .42f), point = focus;
                RaycastHit hit;
                float distance = Physics.SphereCast(point, .25f, desired.normalized, out hit, desired.magnitude,
                    RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.distance : desired.magnitude;
                if (distance > bestDistance) { bestDistance = distance; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// Adds a Skybox with the same material only when the source has an enabled one with a
        /// material; otherwise the destination keeps its copied clear settings.
        /// </summary>
        static void CopySkybox(Camera source, Camera destination)
        {
            var skybox = source.GetComponent<Skybox>();
            if (skybox && skybox.enabled && skybox.material)
                destination.gameObject.AddComponent<Skybox>().material = skybox.material;
        }

        /// <summary>
        /// Writes one row per non-null shared material on every renderer, including disabled ones;
        /// a property the material lacks is written as "none".
        /// </summary>
        static void WriteMaterials(CharacterBody body, string file)
        {
            var text = new System.Text.StringBuilder("renderer\tmaterial\tshader\tbaseColor\temissionColor\temissionPower\n");
            foreach (var renderer in body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>())
                foreach (var m in renderer.sharedMaterials) if (m)
                    text.AppendLine(renderer.name + "\t" + m.name + "\t" + (m.shader ? m.shader.name : "null") + "\t" +
                        (m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : "none") + "\t" +
                        (m.HasProperty("_EmColor") ? m.GetColor("_EmColor").ToString() : "none") + "\t" +
                        (m.HasProperty("_EmPower") ? Number(m.GetFloat("_EmPower")) : "none"));
            File.WriteAllText(file, text.ToString());
        }
        /// <summary>
        /// Fixed four decimals in invariant culture keep '.' as the separator, e.g. 1.5 becomes
        /// "1.5000".
        /// </summary>
        static string Number(float value) => value.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Writes three tab-separated columns, matching the X, Y and Z headers in the trace.
        /// </summary>
        static string Vector(Vector3 value) => Number(value.x) + "\t" + Number(value.y) + "\t" + Number(value.z);
    }
}
