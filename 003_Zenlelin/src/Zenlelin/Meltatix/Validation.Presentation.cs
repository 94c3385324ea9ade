/*
 * Builds a live presentation test for the Meltatix body out of Unity coroutines. It spawns test
 * characters, drives their skill states and inputs, and queues screen captures onto the shared
 * poseActions queue. Each capture is queued and then followed by two null yields, so the queued
 * action gets a chance to run before the scene changes again. Check records each pass or fail
 * result. Every spawned master, temporary object and changed stat is undone in finally blocks.
 * Static helpers write posed and rest meshes, skin matrices, bone weights and JSON metadata to
 * binary audit files under the BepInEx root, and can hook sound-bank loading for windowless runs.
 */
using BepInEx;
using EntityStates;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Zenlelin.Meltatix
{
    sealed partial class Validation : MonoBehaviour
    {
        /// <summary>
        /// A set, so a repeated error message is stored only once.
        /// </summary>
        readonly HashSet<string> runtimeErrors = new HashSet<string>();

        /// <summary>
        /// Runs the pose, skin, soldier-detail and death captures on a second Meltatix body, using
        /// owner only to place it. Spawned masters are destroyed in the finally block, and the
        /// closing Check is reached only if the try body completes without throwing.
        /// </summary>
        IEnumerator PresentationChecks(CharacterBody owner)
        {
            // Spawns 24 units to the right of the owner's feet, so the test body does not overlap
            // the owner. Every later pose resets the body to this origin.
            Vector3 origin = owner.footPosition + Vector3.right * 24f;
            CharacterMaster master = Spawn(Content.Body, origin, TeamIndex.Player);
            CharacterBody body = master.GetBody();
            // Hidden invincibility keeps stray hits from killing the body mid-test. It is removed
            // just before the deliberate lethal hit at the end.
            body.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            CharacterMaster soldierMaster = null;
            try
            {
                yield return new WaitForSeconds(1f);
                GameObject root = body.modelLocator.modelTransform.gameObject;
                MeltatixModelIdentity id = root.GetComponent<MeltatixModelIdentity>();
                ModelSkinController controller = root.GetComponent<ModelSkinController>();
                // Stored so that, after the ivory skin is applied, the check can confirm the
                // renderer still uses the very same mesh object.
                Mesh originalMesh = id.Renderer.sharedMesh;
                Check(controller.skins.Length >= 2, "Presentation: original and Ivory Vanguard skins registered");
                Check(root.GetComponent<PresentationFeedback>() && root.GetComponent<MeltatixPose>(), "Presentation: pose and feedback components active");

                // LINQ First throws if no state machine is named Weapon, which ends the coroutine
                // before any capture.
                EntityStateMachine weapon = body.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
                // The nested coroutine is stepped by hand, so its waits run inside this coroutine
                // and inside this try block.
                IEnumerator outward = SwordOutwardChecks(body, root, weapon, origin);
                while (outward.MoveNext()) yield return outward.Current;
                // Each case gives a capture name, a factory for a fresh state, and the seconds to
                // wait before capturing. combo-first and combo-finish run the same state but are
                // captured at 0.20 s and 0.80 s, so they show two different points of the
                // combination.
                var samples = new PresentationCase[] {
                    new PresentationCase("thrust", () => new MeasuredThrust(), .22f),
                    new PresentationCase("guardedcut", () => new ShieldsideCut(), .22f),
                    new PresentationCase("combo-first", () => new LegionCombination(), .20f),
                    new PresentationCase("combo-finish", () => new LegionCombination(), .80f),
                    new PresentationCase("counter", () => new ShieldCounter(), .48f),
                    new PresentationCase("deflection", () => new Deflection(), .18f),
                    new PresentationCase("rally", () => new RallyStep(), .14f),
                    new PresentationCase("breach", () => new Breach(), .16f),
                    new PresentationCase("interpose", () => new Interpose(), .20f),
                    new PresentationCase("pinning", () => new PinningPilum(), .20f),
                    new PresentationCase("standard", () => new StandardOfResolve(), .24f),
                    new PresentationCase("summon", () => new LegionCall(), .26f),
                    new PresentationCase("charge", () => new ShieldCharge(), .20f),
                };
                // Every case starts from the same spot with no movement, aiming forward, so the
                // captures can be compared.
                foreach (PresentationCase sample in samples)
                {
                    TeleportHelper.TeleportBody(body, origin);
                    body.inputBank.moveVector = Vector3.zero;
                    body.inputBank.aimDirection = Vector3.forward;
                    weapon.SetNextState(sample.State());
                    yield return new WaitForSeconds(sample.Delay);
                    // A local copy per iteration, so each queued lambda keeps its own label.
                    string label = "v020-" + sample.Name;
                    poseActions.Enqueue(() => ModelPreview(root, body.footPosition + Vector3.up * 1.2f, label, new Vector3(3, 1.5f, 6f)));
                    yield return null; yield return null;
                    // Returns the weapon machine to its main state before the next case. For the
                    // thrust case this return is the interruption whose blend-back is checked
                    // below.
                    weapon.SetNextStateToMain();
                    if (sample.Name == "thrust")
                    {
                        // 0.05 s after the thrust is interrupted, MeltatixPose must report
                        // IsRecovering. A second capture records that recovery pose.
                        yield return new WaitForSeconds(.05f);
                        Check(root.GetComponent<MeltatixPose>().IsRecovering, "Presentation: interrupted action blends back while damage state is inactive");
                        poseActions.Enqueue(() => ModelPreview(root, body.footPosition + Vector3.up * 1.2f, "v020-recovery", new Vector3(3, 1.5f, 6f)));
                        yield return null; yield return null;
                    }
                    yield return new WaitForSeconds(.12f);
                }

                // Sprints forward for 0.3 s, then captures the sprint pose.
                body.isSprinting = true;
                body.inputBank.moveVector = Vector3.forward;
                yield return new WaitForSeconds(.3f);
                poseActions.Enqueue(() => ModelPreview(root, body.footPosition + Vector3.up * 1.2f, "v020-sprint", new Vector3(3, 1.5f, 6f)));
                yield return null; yield return null;
                body.isSprinting = false;
                body.inputBank.moveVector = Vector3.zero;
                // Holds jump for 0.16 s, then releases it, so the body leaves the ground before
                // the jump capture.
                body.inputBank.jump.PushState(true);
                yield return new WaitForSeconds(.16f);
                body.inputBank.jump.PushState(false);
                poseActions.Enqueue(() => ModelPreview(root, body.footPosition + Vector3.up * 1.2f, "v020-jump", new Vector3(3, 1.5f, 6f)));
                yield return null; yield return null;
                // Waits up to 3 s for landing. The loop also ends at once if the body has no
                // characterMotor.
                float until = Time.time + 3f;
                while (body.characterMotor && !body.characterMotor.isGrounded && Time.time < until) yield return null;
                poseActions.Enqueue(() => ModelPreview(root, body.footPosition + Vector3.up * 1.2f, "v020-landing", new Vector3(3, 1.5f, 6f)));
                yield return null; yield return null;

                // Skin checks run only when at least two skins exist. This is the same condition
                // that was asserted at the start of the test.
                if (controller.skins.Length >= 2)
                {
                    body.skinIndex = 1; controller.ApplySkin(1);
                    var c = root.GetComponent<CharacterModel>();
                    Check(c.baseRendererInfos.Any(info => info.renderer == id.Renderer && info.defaultMaterial && info.defaultMaterial.name == "MeltatixIvoryVanguardMaterial"), "Presentation: native skin application installs ivory renderer-info material");
                    c.visibility = VisibilityLevel.Visible;
                    // Invokes CharacterModel's non-public UpdateMaterials through reflection,
                    // after visibility is set to Visible, so the renderer's material is refreshed
                    // now instead of on a later update.
                    typeof(RoR2.CharacterModel).GetMethod("UpdateMaterials", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null);
                    // Polls for up to 2 s until the renderer's _MainTex has the ivory texture
                    // name. After that the check either passes or records the current skin index
                    // and material name.
                    float skinDeadline = Time.time + 2f;
                    while (Time.time < skinDeadline && (!id.Renderer.sharedMaterial || !id.Renderer.sharedMaterial.GetTexture("_MainTex") || id.Renderer.sharedMaterial.GetTexture("_MainTex").name != "MeltatixSupplieddiffuse-ivory"))
                        yield return null;
                    Check(controller.currentSkinIndex == 1 && id.Renderer.sharedMaterial && id.Renderer.sharedMaterial.GetTexture("_MainTex") && id.Renderer.sharedMaterial.GetTexture("_MainTex").name == "MeltatixSupplieddiffuse-ivory", "Presentation: ivory skin selects actual ivory material (skin=" + controller.currentSkinIndex + ", material=" + (id.Renderer.sharedMaterial ? id.Renderer.sharedMaterial.name : "null") + ")");
                    Check(id.Renderer.sharedMesh == originalMesh, "Presentation: ivory skin preserves exact player geometry");
                    poseActions.Enqueue(() => ModelPreview(root, body.footPosition + Vector3.up * 1.2f, "v020-ivory", new Vector3(3, 1.5f, 6f)));
                    yield return null; yield return null;
                    // Restores skin 0, so the soldier and death captures use the original look.
                    body.skinIndex = 0; controller.ApplySkin(0);
                }

                // The soldier is placed 8 units further right than the test body, so the two do
                // not overlap.
                soldierMaster = Spawn(LegionContent.SoldierBody, origin + Vector3.right * 8f, TeamIndex.Player);
                CharacterBody soldier = soldierMaster.GetBody();
                yield return new WaitForSeconds(.6f);
                GameObject soldierRoot = soldier.modelLocator.modelTransform.gameObject;
                MeltatixModelIdentity soldierId = soldierRoot.GetComponent<MeltatixModelIdentity>();
                MeltatixSoldierDetail detail = soldierRoot.GetComponent<MeltatixSoldierDetail>();
                // Passes only when the detail component exists and both of its meshes are set. The
                // block below still runs when only the component exists.
                Check(detail && detail.FullMesh && detail.LowMesh, "Presentation: soldier has full and compact meshes");
                if (detail)
                {
                    // The component is disabled first, and the renderer's mesh is then assigned by
                    // hand for the two captures.
                    detail.enabled = false;
                    // The compact mesh must keep under 30 percent of both the triangle indices and
                    // the vertices. For example, a full mesh with 9000 indices allows the low mesh
                    // at most 2699.
                    Check(detail.LowMesh.triangles.Length < detail.FullMesh.triangles.Length * .30f && detail.LowMesh.vertexCount < detail.FullMesh.vertexCount * .30f, "Presentation: soldier LOD cuts triangles and vertices by over70 percent");
                    soldierId.Renderer.sharedMesh = detail.FullMesh;
                    poseActions.Enqueue(() => ModelPreview(soldierRoot, soldier.footPosition + Vector3.up * .55f, "v020-soldier-full", new Vector3(3, 1.5f, 6f)));
                    yield return null; yield return null;
                    soldierId.Renderer.sharedMesh = detail.LowMesh;
                    poseActions.Enqueue(() => ModelPreview(soldierRoot, soldier.footPosition + Vector3.up * .55f, "v020-soldier-low", new Vector3(3, 1.5f, 6f)));
                    yield return null; yield return null;
                    // Every vertex's four bone weights must add up to 1 within 0.001.
                    Check(detail.LowMesh.boneWeights.All(w => Mathf.Abs(w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1f) < .001f), "Presentation: compact soldier weights remain normalized");
                }

                body.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                // A 1,000,000-damage hit that bypasses armor and block kills the body. The death
                // capture follows 0.08 s later, and only if the model and its renderer still
                // exist.
                body.healthComponent.TakeDamage(new DamageInfo { damage = 1000000f, damageType = DamageType.BypassArmor | DamageType.BypassBlock });
                yield return new WaitForSeconds(.08f);
                if (root && id.Renderer)
                {
                    poseActions.Enqueue(() => ModelPreview(root, body.footPosition + Vector3.up * 1.2f, "v020-death", new Vector3(3, 1.5f, 6f)));
                }
                yield return null; yield return null;
            }
            finally
            {
                // Runs when the iterator ends or is disposed. It destroys the soldier, then the
                // test body, each through the network server.
                if (soldierMaster) { soldierMaster.DestroyBody(); NetworkServer.Destroy(soldierMaster.gameObject); }
                if (master) { master.DestroyBody(); NetworkServer.Destroy(master.gameObject); }
            }
            Check(true, "Presentation: expanded pose, skin and soldier detail captures completed");
        }

        /// <summary>
        /// Samples two sword swings at three progress points each, for six captures. At each point
        /// it checks that the swing really is at that phase and that the blade points outward and
        /// forward from the body. Attack speed is lowered for the test and restored in finally.
        /// </summary>
        IEnumerator SwordOutwardChecks(CharacterBody body, GameObject root, EntityStateMachine weapon, Vector3 origin)
        {
            MeltatixPose pose = root.GetComponent<MeltatixPose>();
            MeltatixModelIdentity id = root.GetComponent<MeltatixModelIdentity>();
            ShieldController shield = body.GetComponent<ShieldController>();
            // Saved so the finally block can restore it and recalculate stats.
            float originalAttack = body.baseAttackSpeed;
            try
            {
                body.baseAttackSpeed = .25f; // actual clip becomes slow enough for sampling
                body.RecalculateStats();
                for (int swingIndex = 1; swingIndex <= 2; swingIndex++)
                {
                    foreach (float target in new[] { .15f, .40f, .65f })
                    {
                        TeleportHelper.TeleportBody(body, origin);
                        body.inputBank.moveVector = Vector3.zero;
                        body.inputBank.aimDirection = Vector3.forward;
                        // The first swing sets SwingSequence to 1 and the second sets it to 0,
                        // before each new SwordSwing starts.
                        shield.SwingSequence = swingIndex == 1 ? 1 : 0;
                        SwordSwing swing = new SwordSwing();
                        weapon.SetNextState(swing);
                        float deadline = Time.time + 5f;
                        while ((weapon.state != swing || swing.Progress < target) && Time.time < deadline) yield return null;
                        // Maps targets to phase names: 0.15 is start, 0.40 is contact and 0.65 is
                        // finish.
                        string phase = target < .2f ? "start" : target < .5f ? "contact" : "finish";
                        string label = "outward-sword-" + swingIndex + "-" + phase;
                        poseActions.Enqueue(() =>
                        {
                            // Places two sample points on SwordTip's local z axis. With a z scale
                            // of 1, radius = 0.5 × (1 − 0.35) = 0.325, so the points sit at z =
                            // ±0.325.
                            float radius = .5f * (1f - .35f / id.SwordTip.localScale.z);
                            Vector3 start = id.SwordTip.TransformPoint(new Vector3(0f, 0f, -radius));
                            // The blade direction is flattened onto the model's horizontal plane.
                            // This way, tilt up or down does not affect the outward and forward
                            // scores.
                            Vector3 direction = Vector3.ProjectOnPlane(id.SwordTip.TransformPoint(new Vector3(0f, 0f, radius)) - start, root.transform.up).normalized;
                            // The outward reference is the horizontal vector from Joints[0] to the
                            // blade's start point.
                            Vector3 outward = Vector3.ProjectOnPlane(start - pose.Joints[0].position, root.transform.up);
                            float alignment = Vector3.Dot(direction, outward);
                            float forward = Vector3.Dot(direction, root.transform.forward);
                            // The swing's progress must be within 0.13 of the target. For example,
                            // a target of 0.40 accepts any progress from 0.27 up to 0.53.
                            Check(weapon.state == swing && Mathf.Abs(swing.Progress - target) < .13f, "Sword arc samples actual " + label + " phase=" + swing.Progress.ToString("F3"));
                            // A dot product above 0.05 with the outward vector and above 0.2 with
                            // the model's forward axis counts as facing outward and forward.
                            Check(alignment > .05f && forward > .2f, "Sword tip faces outward and forward: " + label + " outward=" + alignment.ToString("F3") + " forward=" + forward.ToString("F3"));
                            ModelPreview(root, body.footPosition + Vector3.up * 1.2f, label, new Vector3(3f, 1.5f, 6f));
                            // Grip close-ups are taken only on the first swing, at the start and
                            // contact phases.
                            if (swingIndex == 1 && phase != "finish")
                            {
                                // Check the grip independently of the long blade.
                                Vector3 gripPoint = Vector3.Lerp(pose.Joints[7].position, start, .7f);
                                string gripLabel = phase == "start" ? "grip" : "grip-contact";
                                ModelPreview(root, gripPoint, gripLabel + "-front", new Vector3(3f, 1.5f, 6f), .26f);
                                ModelPreview(root, gripPoint, gripLabel + "-back", new Vector3(-3f, 1.5f, -6f), .26f);
                            }
                        });
                        yield return null; yield return null;
                        weapon.SetNextStateToMain();
                        // The 0.25 s pause after returning to main separates one sample's swing
                        // from the next.
                        yield return new WaitForSeconds(.25f);
                    }
                }
            }
            finally
            {
                // Returns to the main state even if sampling stopped early, so no swing is left
                // running with the slowed attack speed.
                weapon.SetNextStateToMain();
                body.baseAttackSpeed = originalAttack;
                body.RecalculateStats();
            }
        }

        IEnumerator PreviewClipChecks(CharacterBody owner, CharacterBody enemy, Vector3 origin)
        {
            // Frame recording runs only when the process was started with the --meltatix-video
            // argument; otherwise the coroutine ends at once.
            if (!Environment.GetCommandLineArgs().Contains("--meltatix-video")) yield break;
            // A beetle with 1,000,000 max health and no regeneration stands in as the target. The
            // enemy that was passed in is moved 70 units to the left, out of the shot.
            CharacterMaster previewMaster = Spawn(BodyCatalog.FindBodyPrefab("BeetleBody"), origin + Vector3.forward * 5f, TeamIndex.Monster);
            CharacterBody originalEnemy = enemy;
            enemy = previewMaster.GetBody();
            enemy.baseMaxHealth = 1000000f;
            enemy.baseRegen = enemy.levelRegen = 0f;
            enemy.RecalculateStats();
            // Health is set to the new maximum after stats are recalculated, so the beetle starts
            // the clip at full health.
            enemy.healthComponent.Networkhealth = enemy.maxHealth;
            yield return new WaitForSeconds(2f);
            Freeze(enemy);
            TeleportHelper.TeleportBody(originalEnemy, origin + Vector3.left * 70f);

            // Frames go into a folder under the BepInEx root. CreateDirectory does nothing if the
            // folder already exists.
            string dir = Path.Combine(Paths.BepInExRootPath, "meltatix-preview-frames");
            Directory.CreateDirectory(dir);
            GameObject cameraObject = new GameObject("MeltatixPreviewCamera");
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.fieldOfView = 47f;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 100f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.055f, .065f, .09f);
            // The render target has a 24-bit depth buffer. The readback texture matches its 960 ×
            // 540 size and has no mipmaps, so ReadPixels copies the whole frame.
            RenderTexture rt = new RenderTexture(960, 540, 24);
            camera.targetTexture = rt;
            Texture2D texture = new Texture2D(960, 540, TextureFormat.RGB24, false);
            GameObject lampObject = new GameObject("MeltatixPreviewLight");
            Light lamp = lampObject.AddComponent<Light>();
            lamp.type = LightType.Directional;
            lamp.intensity = 1.3f;
            lamp.transform.rotation = Quaternion.Euler(45f, -30f, 0f);
            LegionRoster roster = owner.GetComponent<LegionRoster>();
            // A running frame count across all segments. It names the image files and marks where
            // each segment starts.
            int frame = 0;
            StringBuilder segments = new StringBuilder();
            try
            {
                EntityStateMachine weapon = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
                EntityStateMachine bodyState = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
                // There are six segments, one per label, and each records 45 frames. That gives
                // the 270 frames that the final check expects.
                string[] labels = { "LEGION'S EDGE", "BULWARK / PERFECT GUARD", "SHIELD RUSH", "PILUM", "TENFOLD LEGION", "STANDARD OF RESOLVE" };
                for (int segment = 0; segment < labels.Length; segment++)
                {
                    // Each segment starts from released skill inputs, an empty roster and both
                    // machines in their main states.
                    owner.inputBank.skill1.PushState(false);
                    owner.inputBank.skill2.PushState(false);
                    roster.Clear();
                    weapon.SetNextStateToMain();
                    bodyState.SetNextStateToMain();
                    TeleportHelper.TeleportBody(owner, origin);
                    // The enemy's distance depends on the segment: 1.8 units for segment 0, 4 for
                    // segment 1, 5 for segment 2, and 9 for all others.
                    TeleportHelper.TeleportBody(enemy, origin + Vector3.forward * (segment == 0 ? 1.8f : segment == 2 ? 5f : segment == 1 ? 4f : 9f));
                    yield return new WaitForSeconds(.3f);
                    Aim(owner, enemy);
                    if (segment == 0) owner.inputBank.skill1.PushState(true);
                    if (segment == 1)
                    {
                        owner.inputBank.skill2.PushState(true);
                        weapon.SetNextState(new ShieldGuard());
                    }
                    if (segment == 2) bodyState.SetNextState(new ShieldCharge());
                    if (segment == 3) weapon.SetNextState(new JavelinThrow());
                    if (segment == 4) weapon.SetNextState(new LegionCall());
                    if (segment == 5)
                    {
                        roster.Summon();
                        weapon.SetNextState(new StandardOfResolve());
                    }
                    // Writes one line per segment: the segment's first frame index, a tab, and the
                    // label. For example, segment 1 starts at frame 45.
                    segments.AppendLine(frame + "\t" + labels[segment]);
                    for (int n = 0; n < 45; n++)
                    {
                        // On the second frame of the guard segment, the enemy hits the owner for
                        // 10 damage, so the guard has an incoming hit to react to.
                        if (segment == 1 && n == 1) owner.healthComponent.TakeDamage(new DamageInfo { attacker = enemy.gameObject, inflictor = enemy.gameObject, damage = 10f, position = owner.corePosition, damageType = DamageType.Generic });
                        // Copies frame into a local before incrementing, so each queued writer
                        // saves to its own file number. The camera orbits by t × 20 degrees, which
                        // reaches 4.4 degrees at n = 44.
                        int index = frame++; float t = n * .005f;
                        // Segments 4 and 5 frame a fixed point 4 units ahead of the origin with a
                        // wider, higher camera offset. Earlier segments follow the owner's upper
                        // body.
                        Vector3 focus = segment >= 4 ? origin + Vector3.forward * 4f + Vector3.up : owner.footPosition + Vector3.up * 1.2f;
                        camera.transform.position = focus + Quaternion.Euler(0f, t * 20f, 0f) * (segment >= 4 ? new Vector3(8f, 4f, -9f) : new Vector3(4f, 2.5f, 5f));
                        camera.transform.LookAt(focus);
                        poseActions.Enqueue(() =>
                        {
                            // Before rendering, every live body's model is made visible for the
                            // capture.
                            foreach (CharacterBody body in RoR2.CharacterBody.readOnlyInstancesList)
                                if (body && body.modelLocator && body.modelLocator.modelTransform)
                                    MakeModelVisibleForCapture(body.modelLocator.modelTransform.GetComponent<CharacterModel>());
                            camera.Render();
                            // The active render texture is saved and restored around the readback,
                            // so other rendering is not left pointing at this capture target.
                            RenderTexture prev = RenderTexture.active;
                            RenderTexture.active = rt;
                            texture.ReadPixels(new Rect(0, 0, 960, 540), 0, 0);
                            texture.Apply();
                            // Each frame is saved as a five-digit JPEG at quality 88, for example
                            // 00042.jpg.
                            File.WriteAllBytes(Path.Combine(dir, index.ToString("D5") + ".jpg"), texture.EncodeToJPG(88));
                            RenderTexture.active = prev;
                        });
                        yield return new WaitForSeconds(.1f);
                    }
                }
                File.WriteAllText(Path.Combine(dir, "segments.txt"), segments.ToString());
                // The check passes only if all six segments ran their full 45 frames.
                Check(frame == 270, "Recorded 270 actual runtime frames for a labeled ability preview");
            }
            finally
            {
                // Releases the inputs, clears the roster, and destroys the beetle, camera, light,
                // render texture and readback texture. The original enemy stays where it was
                // moved.
                owner.inputBank.skill1.PushState(false);
                owner.inputBank.skill2.PushState(false);
                roster.Clear();
                if (previewMaster) { previewMaster.DestroyBody(); NetworkServer.Destroy(previewMaster.gameObject); }
                UnityEngine.Object.Destroy(cameraObject); UnityEngine.Object.Destroy(lampObject); UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Writes one labeled audit set under the BepInEx root: the rest mesh, the given posed
        /// mesh, an optional posed sword mesh, per-bone skin matrices, bone weights and JSON
        /// metadata. The i-th bone is paired with the i-th bind pose, so the two counts must match.
        /// </summary>
        static void SaveSkinAudit(MeltatixModelIdentity identity, string label, Mesh baked)
        {
            SkinnedMeshRenderer renderer = identity.Renderer;
            Mesh rest = renderer.sharedMesh;
            string prefix = Path.Combine(Paths.BepInExRootPath, "meltatix-" + label);
            WriteSkinMesh(prefix + ".rest.mesh", rest);
            WriteSkinMesh(prefix + ".posed.mesh", baked);
            if (identity.SwordRenderer && !identity.IsSoldier)
            {
                Mesh swordBaked = new Mesh();
                // BakeMesh gives vertices in the sword renderer's own space. Each vertex is then
                // mapped through world space into the body renderer's space, so the sword lines up
                // with the posed body mesh.
                identity.SwordRenderer.BakeMesh(swordBaked);
                Vector3[] local = swordBaked.vertices;
                Matrix4x4 swordToBody = renderer.transform.worldToLocalMatrix * identity.SwordRenderer.transform.localToWorldMatrix;
                for (int i = 0; i < local.Length; i++) local[i] = swordToBody.MultiplyPoint3x4(local[i]);
                swordBaked.vertices = local;
                WriteSkinMesh(prefix + ".sword.posed.mesh", swordBaked);
                // The temporary baked mesh is destroyed once it has been written.
                UnityEngine.Object.Destroy(swordBaked);
            }
            Transform[] liveBones = renderer.bones;
            Matrix4x4[] bind = rest.bindposes;
            // A count mismatch throws, after the mesh files have already been written, and before
            // any skin or weight file is created.
            if (liveBones.Length != bind.Length) throw new InvalidDataException("Skin audit bone/bind count mismatch");
            using (BinaryWriter writer = new BinaryWriter(File.Create(prefix + ".skin")))
            {
                writer.Write(liveBones.Length);
                for (int i = 0; i < liveBones.Length; i++)
                {
                    // The bone's world transform times its bind pose maps a rest-mesh vertex into
                    // world space for that bone. Multiplying by the renderer's world-to-local
                    // matrix then expresses the result in renderer space.
                    Matrix4x4 globalSkin = liveBones[i].localToWorldMatrix * bind[i];
                    Matrix4x4 exported = renderer.transform.worldToLocalMatrix * globalSkin;
                    // Each matrix is written as 16 floats, row by row, after the leading bone
                    // count.
                    for (int row = 0; row < 4; row++) for (int column = 0; column < 4; column++) writer.Write(exported[row, column]);
                }
            }
            // Weights are written after a four-byte ASCII tag and a count: four bone indices, then
            // four weights, for each vertex of the rest mesh.
            using (BinaryWriter writer = new BinaryWriter(File.Create(prefix + ".used.weights")))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes("HW01"));
                BoneWeight[] weights = rest.boneWeights;
                writer.Write(weights.Length);
                foreach (BoneWeight w in weights)
                {
                    writer.Write(w.boneIndex0); writer.Write(w.boneIndex1); writer.Write(w.boneIndex2); writer.Write(w.boneIndex3);
                    writer.Write(w.weight0); writer.Write(w.weight1); writer.Write(w.weight2); writer.Write(w.weight3);
                }
            }
            // triangleCount divides the index array by three, while material and texture names
            // fall back to the text "null" when they are absent.
            SkinAuditMetadata meta = new SkinAuditMetadata
            {
                label = label,
                capturedAtUtc = DateTime.UtcNow.ToString("o"),
                pluginVersion = "0.2.2",
                bones = liveBones.Select(b => b.name).ToArray(),
                rendererLocalScale = renderer.transform.localScale,
                rendererWorldScale = renderer.transform.lossyScale,
                vertexCount = rest.vertexCount,
                triangleCount = rest.triangles.Length / 3,
                material = renderer.sharedMaterial ? renderer.sharedMaterial.name : "null",
                diffuseTexture = renderer.sharedMaterial && renderer.sharedMaterial.GetTexture("_MainTex") ? renderer.sharedMaterial.GetTexture("_MainTex").name : "null"
            };
            File.WriteAllText(prefix + ".skin.json", JsonUtility.ToJson(meta, true));
        }

        /// <summary>
        /// Writes a four-byte ASCII tag, then the vertex count and x, y, z floats for each vertex,
        /// then the index count and each triangle index. BinaryWriter writes these in little-endian
        /// order. The count stored is indices, not triangles.
        /// </summary>
        static void WriteSkinMesh(string path, Mesh mesh)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes("HM01"));
                Vector3[] vertices = mesh.vertices;
                writer.Write(vertices.Length);
                foreach (Vector3 v in vertices) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
                int[] triangles = mesh.triangles;
                writer.Write(triangles.Length);
                foreach (int i in triangles) writer.Write(i);
            }
        }

        /// <summary>
        /// In batch mode only, it hooks the sound bank loader's doneLoading getter so it always
        /// returns true, keeping the hook in batchAudioWait. It also clears the cached end-of-frame
        /// wait and logs that audio is not tested.
        /// </summary>
        static void ConfigureBackgroundValidation()
        {
            // Only in a windowless run: skip the wait for sound bank loading; audio is not tested there.
            if (!Application.isBatchMode) return;
            batchAudioWait = new Hook(typeof(RoR2.WwiseUtils.SoundbankLoader).GetProperty("doneLoading").GetGetMethod(), (Func<Func<bool>, bool>)(orig => true));
            RoR2.RoR2Application.CachedCoroutineWaitForEndOfFrame = null;
            Plugin.Log.LogInfo("HARNESS windowless validation: native audio-loading wait bypassed; sound is not tested.");
        }
    }
}
