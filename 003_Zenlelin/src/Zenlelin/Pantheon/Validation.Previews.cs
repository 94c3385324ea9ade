/*
 * Drives in-game validation passes that spawn hero bodies, push inputs and entity states into
 * them, and record each result through Check. Screenshot and sampling work is wrapped in lambdas
 * and queued on captures, so each pass waits some frames after enqueueing before it changes the
 * scene those lambdas read. RetargetPreviewChecks steps each hero through idle, run, primary and
 * secondary poses at a fixed capture rate. SelectionPreviewChecks drives the native character
 * select lobby and reads back every enabled camera into PNG and text files. SjornChecks spawns
 * Sjorn against a frozen Merc and pumps its sub-check iterators in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;
using RoR2;
using RoR2.Achievements;
using RoR2.CharacterAI;
using RoR2.Networking;
using RoR2.SurvivorMannequins;
using RoR2.UI;
using RoR2.Skills;
using EntityStates;
using TMPro;
using R2API;
using Zenlelin.Sjorn;

namespace Zenlelin.Pantheon;

internal sealed partial class Validation : MonoBehaviour
{
    private IEnumerator RetargetPreviewChecks(Vector3 origin)
    {
        // Merges catalog heroes and legacy bodies into one dictionary keyed by hero key; Add
        // throws ArgumentException on a duplicate key, so a legacy key that matches a catalog key
        // ends the coroutine before any spawn.
        var bodies = KitCatalog.Heroes.ToDictionary(h => h.Key, h => Content.Bodies[h.Id]);
        foreach (var body in LegacyModules.Bodies) bodies.Add(body.Key, body.Value);
        foreach (var pair in bodies)
        {
            // HiddenInvincibility keeps the body alive through the pass, and a fixed forward aim
            // keeps the poses comparable between heroes.
            var master = Spawn(pair.Value, origin, TeamIndex.Player);
            var body = master.GetBody();
            body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            body.inputBank.aimDirection = Vector3.forward;
            // The old rate is saved so the finally block can restore it. At 60, game time advances
            // exactly 1/60 s per frame, so the waits below count rendered frames, not wall-clock
            // time.
            var previousRate = Time.captureFramerate;
            try
            {
                Time.captureFramerate = 60;
                yield return new WaitForSeconds(1.5f);
                // Returning every state machine to main clears spawn states, so the idle capture
                // shows the resting pose.
                foreach (var machine in body.GetComponents<EntityStateMachine>()) machine.SetNextStateToMain();
                yield return new WaitForSeconds(0.2f);
                var key = pair.Key;
                // The lambda captures body and key, so it still targets this hero when the queued
                // action runs. The two null yields give it frames before the inputs change.
                captures.Enqueue(() => CaptureRetargetPreview(body, key, "idle"));
                yield return null; yield return null;
                body.inputBank.moveVector = Vector3.left;
                body.inputBank.sprint.PushState(true);
                body.isSprinting = true;
                var runUntil = Time.time + 0.4f;
                // isSprinting is set again on every frame of the 0.4 s window, which is 24 frames
                // at the 60 fps capture rate.
                while (Time.time < runUntil) { body.isSprinting = true; yield return null; }
                // ProjectOnPlane removes vertical velocity, so falling alone cannot pass;
                // horizontal speed must exceed 0.5.
                Check(body.characterMotor && Vector3.ProjectOnPlane(body.characterMotor.velocity, Vector3.up).magnitude > 0.5f, key + ": preview run has actual motor velocity");
                captures.Enqueue(() => CaptureRetargetPreview(body, key, "run"));
                yield return null; yield return null;
                body.inputBank.moveVector = Vector3.zero;
                body.inputBank.sprint.PushState(false);
                body.isSprinting = false;
                // Each slot first resets all state machines and waits, so the primary's state
                // cannot bleed into the secondary capture.
                foreach (var slot in new[] { body.skillLocator.primary, body.skillLocator.secondary })
                {
                    foreach (var machine in body.GetComponents<EntityStateMachine>()) machine.SetNextStateToMain();
                    yield return new WaitForSeconds(0.2f);
                    // Uses the family's first variant. First throws InvalidOperationException if
                    // no state machine's customName matches the skill's activation machine.
                    var definition = slot.skillFamily.variants[0].skillDef;
                    var selected = body.GetComponents<EntityStateMachine>().First(m => m.customName == definition.activationStateMachineName);
                    // skill2 is held only during the secondary pass, so a state that checks the
                    // held button sees it pressed.
                    body.inputBank.skill2.PushState(slot == body.skillLocator.secondary);
                    // The activation state is created by reflection and set directly on the
                    // machine, without going through the skill slot.
                    selected.SetNextState((EntityState)System.Activator.CreateInstance(definition.activationState.stateType));
                    yield return new WaitForSeconds(0.2f);
                    var phase = slot == body.skillLocator.primary ? "primary" : "secondary";
                    captures.Enqueue(() => CaptureRetargetPreview(body, key, phase));
                    yield return null; yield return null;
                    selected.SetNextStateToMain();
                    body.inputBank.skill2.PushState(false);
                }
            }
            finally
            {
                // Runs when the iterator finishes or an exception leaves the try. It restores the
                // frame rate and clears held inputs before the body and master are torn down.
                Time.captureFramerate = previousRate;
                if (body)
                {
                    body.inputBank.moveVector = Vector3.zero;
                    body.inputBank.skill2.PushState(false);
                }
                master.DestroyBody();
                NetworkServer.Destroy(master.gameObject);
            }
            yield return new WaitForSeconds(0.2f);
        }
        // Passes only when failures is still zero once every hero has been processed.
        Check(failures == 0, "Ten-hero animation integration preview completed (not full release validation)");
    }
    private void CaptureRetargetPreview(CharacterBody body, string hero, string phase)
    {
        // For example, hero "habeas" in phase "run" gives "habeas-retarget-preview-run".
        var scene = hero + "-retarget-preview-" + phase;
        // Four keys have their own capture paths; every other hero falls through to CaptureModel.
        if (hero == "sjorn") { CaptureSjornPose(body, scene); return; }
        if (hero == "habeas") { CaptureHabeasRefinement(body, scene, false); return; }
        if (hero == "meltatix" || hero == "asterius")
        {
            CaptureLegacyMotion(body.modelLocator.modelTransform.gameObject, scene, hero, null, 0, true);
            return;
        }
        CaptureModel(body, scene);
    }
    private void CaptureCombatScene(CharacterBody owner, string key) { StartCoroutine(CaptureCombatWhenVisible(owner, key)); }
    private IEnumerator CaptureCombatWhenVisible(CharacterBody owner, string key)
    {
        // Waits up to 1.5 s for the controller to report a released visual. If the owner or
        // controller is missing, the loop exits at once, and the render is enqueued either way.
        var deadline = Time.time + 1.5f;
        var controller = owner.GetComponent<PantheonCombatController>();
        while (owner && controller && controller.ActiveReleasedVisuals == 0 && Time.time < deadline) yield return null;
        captures.Enqueue(() => RenderCombatScene(owner, key));
    }
    private void RenderCombatScene(CharacterBody owner, string key)
    {
        var cameraObject = new GameObject("PantheonCombatAuditCamera");
        var camera = cameraObject.AddComponent<Camera>();
        var target = new RenderTexture(1200, 800, 24);
        var image = new Texture2D(1200, 800, TextureFormat.RGB24, false);
        var activeTarget = RenderTexture.active;
        var lightObject = new GameObject("PantheonCombatAuditLight");
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = 1.4f;
        light.transform.rotation = Quaternion.Euler(50, -30, 0);
        try
        {
            // The focus point is 4 units ahead of and 8 above the owner's feet.
            var focus = owner.footPosition + Vector3.forward * 4 + Vector3.up * 8;
            camera.renderingPath = RenderingPath.DeferredShading;
            camera.orthographic = false;
            // The camera stays perspective. orthographicSize only feeds the field-of-view formula,
            // which makes the frustum's half-height at the focus equal 17. The offset (25,13,-30)
            // is about 41.2 away, atan(17/41.2) ≈ 22.4°, so the fov is ≈ 44.9°.
            camera.orthographicSize = 17;
            camera.aspect = 1.5f;
            camera.transform.position = focus + new Vector3(25, 13, -30);
            camera.transform.LookAt(focus);
            camera.fieldOfView = 2 * Mathf.Rad2Deg * Mathf.Atan(camera.orthographicSize / Vector3.Distance(camera.transform.position, focus));
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 150;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.055f, .065f, .09f);
            camera.targetTexture = target;
            // Counts only enabled renderers under CombatVisual objects; the check fails if none is
            // drawing.
            var visuals = UnityEngine.Object.FindObjectsOfType<CombatVisual>()
                .SelectMany(v => v.GetComponentsInChildren<Renderer>()).Where(r => r.enabled).ToArray();
            Check(visuals.Length > 0, key+": default special has rendered combat effects");
            // ReadPixels copies from RenderTexture.active, so the target must be made active after
            // rendering and before the read.
            camera.Render();
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0, 0, 1200, 800), 0, 0);
            image.Apply();
            File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "pantheon-" + key + "-combat.png"), image.EncodeToPNG());
        }
        finally
        {
            // Restores the previously active render texture and destroys every temporary object,
            // even when an exception is thrown.
            RenderTexture.active = activeTarget;
            UnityEngine.Object.Destroy(cameraObject);
            UnityEngine.Object.Destroy(lightObject);
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(image);
        }
    }
    private IEnumerator SelectionPreviewChecks()
    {
        // Turns off profile saving so the survivor choices made below are not stored.
        foreach (var user in LocalUserManager.readOnlyLocalUsersList) user.userProfile.canSave = false;
        // Requests a one-player host that does not listen for other connections.
        NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
        // realtimeSinceStartup ignores timeScale and captureFramerate, so the 90 s limit is
        // wall-clock time.
        var deadline = Time.realtimeSinceStartup + 90;
        while ((!PreGameController.instance || NetworkUser.readOnlyLocalPlayersList.Count == 0
            || UnityEngine.Object.FindObjectsOfType<SurvivorMannequinSlotController>().Length == 0) && Time.realtimeSinceStartup < deadline) yield return null;
        // Mannequin presence is awaited but is not part of this check; a missing slot shows up
        // later per key.
        Check(PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0, "Selection lobby and local user ready");
        if (!PreGameController.instance || NetworkUser.readOnlyLocalPlayersList.Count == 0) yield break;
        var networkUser = NetworkUser.readOnlyLocalPlayersList[0];
        var keys = new[] { "sjorn", "habeas", "void" };
        var folder = Path.Combine(Paths.BepInExRootPath, "selection-preview");
        Directory.CreateDirectory(folder);
        foreach (var key in keys)
        {
            // "void" comes from the catalog, where First throws if the key is absent; the other
            // keys come from LegacyModules.
            var def = key == "void"
                ? Content.Survivors[KitCatalog.Heroes.First(h => h.Key == key).Id]
                : LegacyModules.Survivors[key];
            networkUser.SetSurvivorPreferenceClient(def);
            // Waits 30 frames and then 4 real seconds so the mannequin can swap to the chosen
            // survivor before the lookup.
            for (var settle = 0; settle < 30; settle++) yield return null;
            yield return new WaitForSecondsRealtime(4);
            var slot = UnityEngine.Object.FindObjectsOfType<SurvivorMannequinSlotController>()
                .FirstOrDefault(s => s.currentSurvivorDef == def);
            Check(slot, key+": native mannequin uses chosen survivor");
            if (!slot) continue;
            foreach (var tab in new[] { "Overview", "Loadout" })
            {
                var controller = UnityEngine.Object.FindObjectOfType<CharacterSelectController>();
                if (controller && controller.loadoutHeaderButton)
                {
                    // The Loadout tab is the header button itself. The Overview button is found
                    // among its siblings, inactive ones included, by a TMP label reading exactly
                    // "Overview".
                    var button = tab == "Loadout"
                        ? controller.loadoutHeaderButton.GetComponent<UnityEngine.UI.Button>()
                        : controller.loadoutHeaderButton.transform.parent.GetComponentsInChildren<UnityEngine.UI.Button>(true)
                            .FirstOrDefault(b => b.GetComponentsInChildren<TMP_Text>(true).Any(t => t.text == "Overview"));
                    Check(button, key+": native "+tab+" tab button exists");
                    if (button) button.onClick.Invoke();
                }
                for (var settle = 0; settle < 12; settle++) yield return null;
                yield return new WaitForSecondsRealtime(2);
                if (key == "sjorn")
                {
                    // Moving the nested iterator by hand passes each of its yields up through this
                    // coroutine.
                    var planted = SjornPlantedMenuChecks(slot.gameObject, tab);
                    while (planted.MoveNext()) yield return planted.Current;
                }
                var label = key + "-" + tab;
                var text = new System.Text.StringBuilder();
                text.AppendLine("DLL " + typeof(Plugin).Assembly.Location);
                text.AppendLine("slot " + slot.transform.position + " rotation " + slot.transform.eulerAngles + " scale " + slot.transform.lossyScale);
                foreach (var renderer in slot.GetComponentsInChildren<SkinnedMeshRenderer>().Where(r => r.sharedMesh))
                    text.AppendLine("mesh " + renderer.name + " vertices " + renderer.sharedMesh.vertexCount + " bounds " + renderer.bounds + " scale " + renderer.transform.lossyScale);
                // Cameras are read in depth order. A single target texture serves every camera for
                // this tab and is destroyed after the loop.
                var cameras = UnityEngine.Camera.allCameras.Where(c => c.enabled).OrderBy(c => c.depth).ToArray();
                var target = NativePresentationCamera.Target(1440, 960);
                target.Create();
                foreach (var camera in cameras)
                {
                    text.AppendLine("camera " + camera.name + " position " + camera.transform.position + " rotation " + camera.transform.eulerAngles + " fov " + camera.fieldOfView + " rect " + camera.rect + " depth " + camera.depth + " culling " + camera.cullingMask + " path " + camera.actualRenderingPath);
                    foreach (var component in camera.GetComponents<Component>()) text.AppendLine("component " + component.GetType().FullName);
                    // Saves every camera setting changed below so the finally block can put the
                    // camera back as it was.
                    var old = camera.targetTexture;
                    var active = RenderTexture.active;
                    var force = camera.forceIntoRenderTexture;
                    var pp = camera.GetComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>();
                    var finalBlit = pp && pp.finalBlitToCameraTarget;
                    var scaler = camera.GetComponent<CameraResolutionScaler>();
                    var scaling = scaler && scaler.enabled;
                    try
                    {
                        // The resolution scaler and the post-process final blit are turned off,
                        // and forceIntoRenderTexture is set, so the frame lands in the target at
                        // full size.
                        if (scaler) scaler.enabled = false;
                        camera.forceIntoRenderTexture = true;
                        camera.targetTexture = target;
                        if (pp) pp.finalBlitToCameraTarget = false;
                        // Four render-and-yield passes warm the camera up; only the last frame is
                        // read back.
                        for (var warm = 0; warm < 4; warm++) { camera.Render(); yield return null; }
                        RenderTexture.active = target;
                        var image = new Texture2D(1440, 960, TextureFormat.RGB24, false);
                        image.ReadPixels(new Rect(0, 0, 1440, 960), 0, 0);
                        image.Apply();
                        if (camera.GetComponent<SceneCamera>())
                        {
                            // Samples every 32nd pixel, 43,200 of 1,382,400, and packs RGB into an
                            // int. More than 128 distinct values counts as a resolved scene, and
                            // only SceneCamera cameras are tested.
                            var samples = image.GetPixels32().Where((_, i) => i % 32 == 0)
                                .Select(c => (int)(c.r << 16 | c.g << 8 | c.b)).Distinct().Count();
                            Check(samples > 128, label+": scene readback has resolved colour (" + samples + " sampled colours)");
                        }
                        // Slashes in a camera name are replaced so the name stays one file name
                        // inside the folder.
                        File.WriteAllBytes(Path.Combine(folder, label + "-" + camera.name.Replace('/', '_') + ".png"), image.EncodeToPNG());
                        UnityEngine.Object.Destroy(image);
                    }
                    finally
                    {
                        camera.targetTexture = old;
                        camera.forceIntoRenderTexture = force;
                        if (pp) pp.finalBlitToCameraTarget = finalBlit;
                        if (scaler) scaler.enabled = scaling;
                        RenderTexture.active = active;
                    }
                }
                UnityEngine.Object.Destroy(target);
                yield return new WaitForSecondsRealtime(2);
                // The text log is written after a further 2 s real-time wait, once every camera
                // for this tab has been read.
                File.WriteAllText(Path.Combine(folder, label + ".txt"), text.ToString());
            }
        }
        Check(Cursor.lockState == CursorLockMode.None, "Selection test keeps mouse released");
    }
    private IEnumerator SjornPlantedMenuChecks(GameObject mannequin, string tab)
    {
        var model = mannequin.GetComponentInChildren<SjornModelIdentity>();
        var pose = model ? model.GetComponent<SjornPose>() : null;
        Check(model && pose && model.IsDisplay, "Sjorn: authored selection rig is active in native " + tab);
        if (!model || !pose) yield break;
        // Expected wrist and grip positions and the shaft direction, in model and axe-bone space;
        // tolerances are applied in the final check.
        var expectedWrist = new Vector3(.77f, 1.1198655f, .19f);
        var expectedGrip = new Vector3(.07756027f, -.11353269f, -.46805805f);
        var shaft = new Vector3(-.00399804f, -.18465567f, .9827952f);
        // The distinct triangle indices give the vertices that are actually drawn; they index the
        // baked vertex arrays below.
        var bootVertices = model.BodyRenderer.sharedMesh.triangles.Distinct().ToArray();
        var axeVertices = model.AxeRenderer.sharedMesh.triangles.Distinct().ToArray();
        var sampled = new HashSet<int>();
        var wristError = 0f; var gripError = 0f; var floorError = 0f; var leastDown = 1f;
        var boots = new Mesh(); var axe = new Mesh();
        try
        {
            var deadline = Time.realtimeSinceStartup + 12;
            // Collects up to 12 distinct idle-phase buckets within a 12 s real-time limit, one
            // queued sample per pass.
            while (sampled.Count < 12 && Time.realtimeSinceStartup < deadline)
            {
                var captured = false;
                captures.Enqueue(() =>
                {
                    // captured is set before any early return, so the wait loop ends even when the
                    // sample is skipped.
                    captured = true;
                    if (!model || !pose || !pose.RetargetActive) return;
                    // The phase is split into twelve buckets: 0.5 gives 6, and 1.0 would give 12
                    // but is clamped to 11. An already sampled bucket is skipped.
                    var index = Mathf.Clamp(Mathf.FloorToInt(pose.RetargetPhase * 12), 0, 11);
                    if (!sampled.Add(index)) return;
                    var local = model.transform;
                    wristError = Mathf.Max(wristError, Vector3.Distance(expectedWrist, local.InverseTransformPoint(model.AxeHand.position)));
                    gripError = Mathf.Max(gripError, Vector3.Distance(expectedGrip, model.AxeBone.localPosition));
                    // Maps the shaft into model space and negates the normalized y, so 1 means
                    // straight down; leastDown keeps the worst value.
                    var down = -local.InverseTransformVector(model.AxeBone.TransformVector(shaft)).normalized.y;
                    leastDown = Mathf.Min(leastDown, down);
                    model.BodyRenderer.BakeMesh(boots, false);
                    model.AxeRenderer.BakeMesh(axe, false);
                    var bootPoints = boots.vertices;
                    var axePoints = axe.vertices;
                    // bottom is the lowest axe vertex and top is the lowest boot vertex, both in
                    // world y; their absolute difference is the floor gap.
                    var bottom = axeVertices.Min(i => model.AxeRenderer.transform.TransformPoint(axePoints[i]).y);
                    var top = bootVertices.Min(i => model.BodyRenderer.transform.TransformPoint(bootPoints[i]).y);
                    floorError = Mathf.Max(floorError, Mathf.Abs(bottom - top));
                });
                while (!captured && Time.realtimeSinceStartup < deadline) yield return null;
            }
            // Fails if any bucket is missing or the worst wrist, grip, floor or down value is
            // outside its tolerance.
            Check(sampled.Count == 12 && wristError < .008f && gripError < .004f && floorError < .01f && leastDown > .9f,
                "Sjorn: native "+tab+" planted axe over "+sampled.Count+"/"+12+" idle phases (wrist error "+wristError.ToString("F4")+"m, grip error "+gripError.ToString("F4")+"m, floor gap "+floorError.ToString("F4")+"m, down "+leastDown.ToString("F3")+")");
        }
        finally
        {
            // The baked meshes are created by this method, so they are destroyed here even if
            // sampling ends early.
            UnityEngine.Object.Destroy(boots);
            UnityEngine.Object.Destroy(axe);
        }
    }
    private IEnumerator SjornChecks(Vector3 origin)
    {
        // Spawns Sjorn with invincibility and a Merc 3 units ahead. The Merc gets 1,000,000 base
        // health, no regen and full health, and is frozen so hits land on a still target.
        var master = Spawn(LegacyModules.Bodies["sjorn"], origin, TeamIndex.Player);
        var owner = master.GetBody();
        owner.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
        var enemyMaster = Spawn(BodyCatalog.FindBodyPrefab("MercBody"), origin + Vector3.forward * 3, TeamIndex.Monster);
        var enemy = enemyMaster.GetBody();
        enemy.baseMaxHealth = 1000000; enemy.baseRegen = enemy.levelRegen = 0; enemy.RecalculateStats();
        enemy.healthComponent.Networkhealth = enemy.maxHealth;
        Freeze(enemy);
        yield return new WaitForSeconds(2);
        // Sub-checks are pumped in order on the same owner and enemy, so each one sees the state
        // the previous one left.
        var models = SjornModelChecks(owner);
        while (models.MoveNext()) yield return models.Current;
        var combat = SjornCombatChecks(owner, enemy);
        while (combat.MoveNext()) yield return combat.Current;
        var progression = SjornProgressionChecks(owner, enemy);
        while (progression.MoveNext()) yield return progression.Current;
        var locomotion = LegacyLocomotionChecks(owner, "sjorn");
        while (locomotion.MoveNext()) yield return locomotion.Current;
        var nativeConsumers = LegacyNativeConsumerSummary("sjorn");
        while (nativeConsumers.MoveNext()) yield return nativeConsumers.Current;
        var presentation = LegacyPresentationChecks(owner, "sjorn");
        while (presentation.MoveNext()) yield return presentation.Current;
        var materialVisuals = MaterialPolishVisualChecks(owner, "sjorn");
        while (materialVisuals.MoveNext()) yield return materialVisuals.Current;
        var skins = EndingSkinVisualChecks(owner, "sjorn");
        while (skins.MoveNext()) yield return skins.Current;
        master.DestroyBody(); enemyMaster.DestroyBody();
        NetworkServer.Destroy(master.gameObject); NetworkServer.Destroy(enemyMaster.gameObject);
        // After the 0.5 s wait, Unity's null check on the destroyed components should report both
        // actors gone.
        yield return new WaitForSeconds(.5f);
        Check(!owner && !enemy, "Sjorn: test actors retire cleanly");
    }
}
