/*
 * Runs in-game checks against character bodies and writes evidence files under the BepInEx root.
 * HeavyOverhaulChecks is a coroutine that spawns two player-team heroes and a monster target. It
 * counts non-rejected server damage per attacker through a temporary event subscription, and
 * checks model scale, melee reach and aimed blade height. LegacyLocomotionChecks drives one body
 * through run, jump, apex, descent, optional hover and landing, and queues a
 * CaptureLegacyLocomotion call at each phase; that call verifies the motor state, writes JSON
 * metadata and hands off to a pose capture. CaptureRiftFlight, LegacyCases and LegacyProgress are
 * helpers, and both coroutines undo their setup in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates;
using R2API;
using Zenlelin.Asterius;
using Zenlelin.Meltatix;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon;

internal sealed partial class Validation : MonoBehaviour
{
    /// <summary>
    /// Renders the scene twice from a temporary 960x540 camera, once with the ghost's renderers as
    /// they are and once with all of them off. Only the first frame is saved, as a PNG at file
    /// under the BepInEx root. The return value is the number of pixels whose summed absolute RGB
    /// difference between the two frames exceeds 30. For example, visible (200,100,50) against
    /// hidden (180,95,40) gives 20+5+10=35 and counts, while a difference of 10+10+10=30 does not.
    /// </summary>
    private int CaptureRiftFlight(CharacterBody owner, GameObject ghost, string file)
    {
        var cameraObject = new GameObject("RiftFlightCamera");
        var camera = cameraObject.AddComponent<Camera>();
        var textureCamera = new NativePresentationCamera(camera, false);
        var target = NativePresentationCamera.Target(960, 540);
        var screenshot = new Texture2D(960, 540, TextureFormat.RGB24, false);
        var previous = RenderTexture.active;
        // Passing true includes renderers on inactive children, so every renderer that is later
        // switched off is also recorded and restored.
        var renderers = ghost.GetComponentsInChildren<Renderer>(true);
        // Snapshot of each renderer's enabled flag, so the finally block restores the original
        // state rather than enabling everything.
        var wasActive = renderers.Select(r => r.enabled).ToArray();
        try
        {
            camera.renderingPath = RenderingPath.DeferredShading;
            // Places the camera above, to the side of and behind the owner's core, then aims it at
            // a point 25 units along the owner's aim direction.
            camera.transform.position = owner.corePosition + new Vector3(1.5f, 2f, -7f);
            camera.transform.LookAt(owner.corePosition + owner.inputBank.aimDirection * 25f);
            camera.fieldOfView = 60f;
            camera.nearClipPlane = 0.05f;
            camera.farClipPlane = 120f;
            camera.targetTexture = target;
            camera.Render();
            // ReadPixels copies from whatever RenderTexture is active, so the render target must
            // be made active before each read.
            RenderTexture.active = target;
            screenshot.ReadPixels(new Rect(0f, 0f, 960f, 540f), 0, 0);
            screenshot.Apply();
            // GetPixels32 returns a separate array, so the second read into the same screenshot
            // texture leaves these pixels intact for the comparison.
            var visible = screenshot.GetPixels32();
            File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, file), screenshot.EncodeToPNG());

            // With every ghost renderer off, the second render shows only what lies behind the
            // ghost.
            foreach (var renderer in renderers) renderer.enabled = false;
            camera.Render();
            RenderTexture.active = target;
            screenshot.ReadPixels(new Rect(0f, 0f, 960f, 540f), 0, 0);
            screenshot.Apply();
            var hidden = screenshot.GetPixels32();
            var changed = 0;
            // Both arrays come from the same 960x540 texture, so they have equal length and
            // compare pixel by pixel.
            for (var i = 0; i < visible.Length; i++)
                if (Math.Abs(visible[i].r - hidden[i].r) + Math.Abs(visible[i].g - hidden[i].g) +
                    Math.Abs(visible[i].b - hidden[i].b) > 30) changed++;
            return changed;
        }
        finally
        {
            // The Unity null check skips renderers destroyed while rendering, and every surviving
            // one gets back its recorded flag.
            for (var i = 0; i < renderers.Length; i++)
                if (renderers[i]) renderers[i].enabled = wasActive[i];
            // Runs even when rendering or writing the file throws: restores the previously active
            // render texture and releases the camera, target and screenshot.
            RenderTexture.active = previous;
            textureCamera.Dispose();
            UnityEngine.Object.Destroy(cameraObject);
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(screenshot);
        }
    }

    /// <summary>
    /// Asterius spawns at origin, while Meltatix and a Wisp target spawn 6 units higher, with the
    /// target 12 units ahead along +Z.
    /// </summary>
    private IEnumerator HeavyOverhaulChecks(Vector3 origin)
    {
        var masters = new List<CharacterMaster>();
        CharacterBody asterius = null, meltatix = null, target = null;
        var asteriusHits = 0;
        var meltatixHits = 0;
        // The handler captures the local variables, so it compares against whatever bodies they
        // hold when each event fires. Until the bodies are fetched, target is null and real
        // victims fail the first test. Rejected damage is ignored, so only accepted hits on the
        // target count.
        Action<DamageReport> onDamage = report =>
        {
            if (report.victimBody != target || report.damageInfo.rejected) return;
            if (report.attackerBody == asterius) asteriusHits++;
            if (report.attackerBody == meltatix) meltatixHits++;
        };
        // The subscription is made before the try, so the finally block always removes it,
        // including after an early yield break.
        GlobalEventManager.onServerDamageDealt += onDamage;
        try
        {
            var air = origin + Vector3.up * 6f;
            var asteriusMaster = Spawn(Asterius.Content.Body, origin, TeamIndex.Player);
            var meltatixMaster = Spawn(Meltatix.Content.Body, air, TeamIndex.Player);
            var targetMaster = Spawn(BodyCatalog.FindBodyPrefab("WispBody"), air + Vector3.forward * 12f,
                TeamIndex.Monster);
            masters.AddRange(new[] { asteriusMaster, meltatixMaster, targetMaster });
            // Bodies are read only after this delay, giving the spawned masters time to produce
            // them.
            yield return new WaitForSeconds(0.4f);
            asterius = asteriusMaster.GetBody();
            meltatix = meltatixMaster.GetBody();
            target = targetMaster.GetBody();
            Check(asterius && meltatix && target && target.mainHurtBox,
                "Heavy overhaul fixtures spawned with native bodies and hurtbox");
            // A yield break here still runs the finally block, which destroys every master spawned
            // so far.
            if (!asterius || !meltatix || !target || !target.mainHurtBox) yield break;
            Freeze(asterius);
            Freeze(meltatix);
            Freeze(target);
            // Gives the target very high health with no per-level growth or regen, so repeated
            // hits do not kill it and skew the hit counts.
            target.baseMaxHealth = 100000f;
            target.levelMaxHealth = 0f;
            target.levelRegen = target.baseRegen = 0f;
            target.RecalculateStats();
            // Health is set after RecalculateStats so it matches the new maxHealth.
            target.healthComponent.Networkhealth = target.maxHealth;
            // Moves Meltatix back to the elevated spawn point after freezing.
            TeleportHelper.TeleportBody(meltatix, air);

            // Both heroes get zero base crit, an attack speed of 1 and a facing and aim of +Z, so
            // skill timing and direction are the same on every run.
            foreach (var body in new[] { asterius, meltatix })
            {
                body.baseCrit = 0f;
                body.baseAttackSpeed = 1f;
                body.RecalculateStats();
                body.characterDirection.forward = Vector3.forward;
                body.inputBank.aimDirection = Vector3.forward;
            }

            var gameplayModel = asterius.modelLocator.modelTransform;
            var actualIdentity = Asterius.Content.Survivor.displayPrefab
                .GetComponentInChildren<AsteriusModelIdentity>(true).transform;
            // The gameplay model's world scale must be within 0.01 of 1.2, and the selection
            // display model's local scale within 0.001 of 1.2.
            Check(Vector3.Distance(gameplayModel.lossyScale, Vector3.one * 1.2f) < 0.01f &&
                  Vector3.Distance(actualIdentity.localScale, Vector3.one * 1.2f) < 0.001f,
                "Asterius: actual gameplay and selection model scale " +
                gameplayModel.lossyScale + " / " + actualIdentity.localScale);

            var hurtCollider = target.mainHurtBox.GetComponent<Collider>();
            Check(hurtCollider, "Heavy overhaul target has a physics hurtbox");
            if (!hurtCollider) yield break;
            var aWeapon = asterius.GetComponents<EntityStateMachine>().First(machine =>
                machine.customName == "Weapon");

            // The two distances sit on either side of a 4.8 m reach: at 4.55 Bound Blades should
            // register exactly one hit, and at 5.05 none.
            foreach (var distance in new[] { 4.55f, 5.05f })
            {
                // The target is moved by the gap between the hurtbox's closest point to the
                // Asterius core and the desired point. For example, with the core at (0,1,0) and
                // distance 4.55, the desired point is (0,1,4.55); if the closest point is (0,1,6),
                // the target moves by (0,0,-1.45).
                var center = asterius.corePosition;
                var desiredCollider = center + Vector3.forward * distance;
                var delta = hurtCollider.ClosestPoint(center);
                TeleportHelper.TeleportBody(target, target.footPosition + desiredCollider - delta);
                // Each pass runs SyncTransforms first so ClosestPoint uses the collider's moved
                // position, then applies the remaining correction, because the closest point can
                // shift after a move.
                for (var repeat = 0; repeat < 2; repeat++)
                {
                    Physics.SyncTransforms();
                    delta = hurtCollider.ClosestPoint(center);
                    TeleportHelper.TeleportBody(target, target.footPosition + desiredCollider - delta);
                }
                yield return null;
                Physics.SyncTransforms();
                // The measured gap must end within 0.1 m of the requested distance, or the reach
                // check fails even when the hit count matches.
                var actual = Vector3.Distance(center, hurtCollider.ClosestPoint(center));
                // The hit counter is sampled before the swing, so only hits within the following
                // 0.8 s are attributed to this distance.
                var before = asteriusHits;
                aWeapon.SetNextState(new BoundBlades());
                yield return new WaitForSeconds(0.8f);
                Check(Mathf.Abs(actual - distance) < 0.1f &&
                      asteriusHits - before == (distance < 4.8f ? 1 : 0),
                    "Asterius: Bound Blades at " + actual.ToString("F2") + "m accepted " +
                    (asteriusHits - before) + " hits, expected reach 4.8m");
            }

            var sWeapon = meltatix.GetComponents<EntityStateMachine>().First(machine =>
                machine.customName == "Weapon");
            var shield = meltatix.GetComponent<Meltatix.ShieldController>();
            var sModel = meltatix.modelLocator.modelTransform
                .GetComponent<Meltatix.MeltatixModelIdentity>();
            Check(shield && sModel && sModel.SwordTip,
                "Meltatix: native aimed test has the visible blade collider");
            if (!shield || !sModel || !sModel.SwordTip) yield break;
            // Direction 1 tests an upward aim and -1 a downward aim, and the sign flips each
            // comparison in the check.
            foreach (var direction in new[] { 1, -1 })
            {
                // Moves the target back to its distant spawn point so the probe swing cannot hit
                // it.
                TeleportHelper.TeleportBody(target, air + Vector3.forward * 12f);
                // The aim (0, ±0.96, 1) normalized has a pitch of about 43.8 degrees (atan 0.96),
                // which clears the 40-degree threshold checked below.
                meltatix.inputBank.aimDirection = new Vector3(0f, .96f * direction, 1f).normalized;
                // Set to 1 before both the probe swing and the real swing, so both start from the
                // same value.
                shield.SwingSequence = 1;
                var probe = new SwordSwing();
                sWeapon.SetNextState(probe);
                var start = Time.realtimeSinceStartup;
                // The 15 s real-time limit counts from start and covers both waits: entering the
                // probe state and reaching 0.18 progress.
                while (sWeapon.state != probe && Time.realtimeSinceStartup - start < 15f)
                    yield return null;
                // Steps one physics update at a time until the swing reaches 0.18 progress or
                // leaves the state, then samples the blade.
                while (sWeapon.state == probe && probe.Progress < .18f &&
                       Time.realtimeSinceStartup - start < 15f)
                    yield return new WaitForFixedUpdate();
                var center = sModel.SwordTip.position;
                // Height is measured from the body core to the sword tip, and the tip's forward y
                // component stands for the blade's vertical tilt.
                var actualHeight = center.y - meltatix.corePosition.y;
                var bladeDot = sModel.SwordTip.forward.y;
                Check(sWeapon.state == probe && direction * probe.AimPitch > 40f &&
                      direction * actualHeight > .18f && direction * bladeDot > .25f,
                    "Meltatix: " + (direction > 0 ? "raised" : "lowered") +
                    " blade contact is " + actualHeight.ToString("F2") +
                    "m from body core at pitch " + probe.AimPitch.ToString("F1") +
                    " with vertical blade dot " + bladeDot.ToString("F2"));
                // Waits out the probe swing plus 0.12 s so the next SetNextState starts a fresh
                // swing.
                yield return new WaitForSeconds(probe.Duration + .12f);
                // Moves the target so its hurtbox bounds center sits at the sampled blade-tip
                // position for the real swing.
                TeleportHelper.TeleportBody(target, target.footPosition + center - hurtCollider.bounds.center);
                Physics.SyncTransforms();
                var before = meltatixHits;
                shield.SwingSequence = 1;
                sWeapon.SetNextState(new SwordSwing());
                yield return new WaitForSeconds(probe.Duration + .12f);
                // The real swing must register exactly one accepted hit on the target.
                Check(meltatixHits - before == 1,
                    "Meltatix: real primary hit " + (direction > 0 ? "airborne" : "lower") +
                    " target once (hits=" + (meltatixHits - before) + ")");
            }
        }
        finally
        {
            // Removes the damage handler, then destroys each spawned master that still exists
            // together with its body.
            GlobalEventManager.onServerDamageDealt -= onDamage;
            foreach (var master in masters)
                if (master)
                {
                    master.DestroyBody();
                    NetworkServer.Destroy(master.gameObject);
                }
        }
    }

    /// <summary>
    /// Times in this coroutine use two clocks: jump-phase timeouts use realtimeSinceStartup, so
    /// they stay in wall-clock seconds under the altered time scale, while the run length and the
    /// waits use scaled game time.
    /// </summary>
    private IEnumerator LegacyLocomotionChecks(CharacterBody owner, string key)
    {
        var oldScale = Time.timeScale;
        var oldCapture = Time.captureFramerate;
        var sprint = owner.isSprinting;
        var origin = owner.footPosition;
        try
        {
            // Halves the game speed and fixes game time to advance a set step per rendered frame,
            // regardless of the real frame rate. Both values are restored in the finally block.
            Time.timeScale = 0.5f;
            Time.captureFramerate = 60;
            // Returns every state machine to its main state and releases all inputs, so no earlier
            // skill or movement carries into the probe.
            foreach (var machine in owner.GetComponents<EntityStateMachine>())
                machine.SetNextStateToMain();
            owner.inputBank.moveVector = Vector3.zero;
            owner.inputBank.jump.PushState(false);
            owner.inputBank.sprint.PushState(false);
            owner.inputBank.skill1.PushState(false);
            owner.inputBank.skill2.PushState(false);
            TeleportHelper.TeleportBody(owner, origin);
            owner.characterMotor.velocity = Vector3.zero;
            yield return new WaitForSeconds(0.25f);

            owner.inputBank.moveVector = Vector3.left;
            owner.inputBank.aimDirection = Vector3.left;
            owner.characterDirection.forward = Vector3.left;
            owner.inputBank.sprint.PushState(true);
            owner.isSprinting = true;
            // Sprints left for 0.35 s of game time, setting isSprinting again every frame so the
            // flag stays on.
            var runUntil = Time.time + 0.35f;
            while (Time.time < runUntil)
            {
                owner.isSprinting = true;
                yield return null;
            }

            // The capture is queued, and the run inputs stay in place for two more frames before
            // they are released.
            captures.Enqueue(() => CaptureLegacyLocomotion(owner, key, "run"));
            yield return null;
            yield return null;
            owner.inputBank.moveVector = Vector3.zero;
            owner.inputBank.sprint.PushState(false);
            owner.isSprinting = false;
            yield return new WaitForSeconds(0.2f);

            owner.inputBank.jump.PushState(true);
            var timeout = Time.realtimeSinceStartup + 6f;
            while (owner.characterMotor.isGrounded && Time.realtimeSinceStartup < timeout) yield return null;
            Check(!owner.characterMotor.isGrounded, key + ": native jump becomes airborne for animation probe");
            // Habeas keeps jump held until the apex capture is queued, while other keys release it
            // right after takeoff.
            if (key != "habeas") owner.inputBank.jump.PushState(false);
            // The apex is taken once upward speed falls to 0.8 or less, on landing, or at the
            // timeout.
            while (!owner.characterMotor.isGrounded && owner.characterMotor.velocity.y > .8f &&
                   Time.realtimeSinceStartup < timeout) yield return null;
            captures.Enqueue(() => CaptureLegacyLocomotion(owner, key, "apex"));
            if (key == "habeas") owner.inputBank.jump.PushState(false);
            yield return null;
            yield return null;
            // Descent begins once vertical speed drops to -0.5 or lower; then up to 0.1 s more of
            // falling, capped at 8 s real time, passes before the capture.
            while (!owner.characterMotor.isGrounded && owner.characterMotor.velocity.y > -.5f &&
                   Time.realtimeSinceStartup < timeout) yield return null;
            var settledAt = Time.time + .10f;
            var settleDeadline = Time.realtimeSinceStartup + 8f;
            while (!owner.characterMotor.isGrounded && owner.characterMotor.velocity.y < 0f &&
                   Time.time < settledAt && Time.realtimeSinceStartup < settleDeadline) yield return null;
            captures.Enqueue(() => CaptureLegacyLocomotion(owner, key, "descent"));
            yield return null;
            yield return null;
            if (key == "habeas")
            {
                // Only for Habeas: pressing jump again while airborne should start a glide. The
                // wait ends when gliding begins, on landing, after 4 s, or at once if there is no
                // WingedGlide component.
                owner.inputBank.jump.PushState(true);
                var glide = owner.GetComponent<WingedGlide>();
                settleDeadline = Time.realtimeSinceStartup + 4f;
                while (glide && !glide.IsGliding && !owner.characterMotor.isGrounded &&
                       Time.realtimeSinceStartup < settleDeadline) yield return null;
                yield return new WaitForSeconds(.10f);
                captures.Enqueue(() => CaptureLegacyLocomotion(owner, key, "hover"));
                yield return null;
                yield return null;
                owner.inputBank.jump.PushState(false);
            }

            // The landing capture is queued 0.05 s after the body is grounded, or after 8 s real
            // time.
            timeout = Time.realtimeSinceStartup + 8f;
            while (!owner.characterMotor.isGrounded && Time.realtimeSinceStartup < timeout) yield return null;
            yield return new WaitForSeconds(0.05f);
            captures.Enqueue(() => CaptureLegacyLocomotion(owner, key, "landing"));
            yield return null;
            yield return null;
            yield return new WaitForSeconds(0.35f);
        }
        finally
        {
            // Releases inputs, restores the sprint flag and time settings, and teleports the body
            // back to its starting foot position.
            owner.inputBank.jump.PushState(false);
            owner.inputBank.sprint.PushState(false);
            owner.inputBank.moveVector = Vector3.zero;
            owner.isSprinting = sprint;
            Time.timeScale = oldScale;
            Time.captureFramerate = oldCapture;
            TeleportHelper.TeleportBody(owner, origin);
        }
    }

    /// <summary>
    /// Checks the queued phase against the motor. Run needs sprinting with horizontal speed over 2
    /// (velocity (3,0,4) gives 5 and passes). Apex needs airborne with |vy| &lt; 2.2. Descent needs
    /// falling, and for Habeas not gliding. Hover needs airborne and gliding. Any other phase,
    /// including landing, needs grounded.
    /// </summary>
    private void CaptureLegacyLocomotion(CharacterBody owner, string key, string phase)
    {
        var motor = owner.characterMotor;
        var glide = owner.GetComponent<WingedGlide>();
        var gliding = glide && glide.IsGliding;
        var actual = phase == "run" ? owner.isSprinting && Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude > 2f :
                     phase == "apex" ? !motor.isGrounded && Mathf.Abs(motor.velocity.y) < 2.2f :
                     phase == "descent" ? !motor.isGrounded && motor.velocity.y < 0f && (key != "habeas" || !gliding) :
                     phase == "hover" ? !motor.isGrounded && gliding :
                     motor.isGrounded;
        var name = key + "-locomotion-" + phase;
        Check(actual, "Actual native locomotion state: " + name);
        // Metadata is written whether or not the check passed, and actualStateVerified records the
        // result.
        var metadata = new LegacyLocomotionMetadata
        {
            hero = key,
            phase = phase,
            capturedAtUtc = DateTime.UtcNow.ToString("o"),
            grounded = motor.isGrounded,
            sprinting = owner.isSprinting,
            gliding = gliding,
            velocity = motor.velocity,
            actualStateVerified = actual
        };
        // Written as pretty-printed JSON to pantheon-<key>-locomotion-<phase>.motion.json in the
        // BepInEx root.
        File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath,
            "pantheon-" + name + ".motion.json"), JsonUtility.ToJson(metadata, true));
        // Habeas and Sjorn go to their own capture methods; every other key captures the body's
        // model transform object.
        if (key == "habeas")
        {
            CaptureHabeasRefinement(owner, name, false);
            return;
        }
        if (key == "sjorn")
        {
            CaptureSjornPose(owner, name);
            return;
        }
        CaptureLegacyMotion(owner.modelLocator.modelTransform.gameObject, name, key, null, 0f, true);
    }

    /// <summary>
    /// Each case pairs a label with a factory that builds a new state instance, so repeated runs
    /// never share one state. Frames values lie between 0 and 1. Pairs such as sword and
    /// sword-reverse, or sword and axe, build the same state type and differ only by label.
    /// </summary>
    private static LegacyMotionCase[] LegacyCases(string key)
    {
        // Any key other than "meltatix" gets the Asterius cases. A null Frames array leaves the
        // frame choice to the capture code, and the airborne flag marks states that move the body.
        return key == "meltatix" ? new[]
        {
            new LegacyMotionCase("sword", () => new SwordSwing(), false, new[] { .08f, .18f, .70f }),
            new LegacyMotionCase("sword-reverse", () => new SwordSwing(), false, new[] { .08f, .18f, .70f }),
            new LegacyMotionCase("thrust", () => new MeasuredThrust(), false, new[] { .12f, .36f, .76f }),
            new LegacyMotionCase("shieldside", () => new ShieldsideCut(), false, new[] { .12f, .36f, .76f }),
            new LegacyMotionCase("combination", () => new LegionCombination(), false, new[] { .20f, .46f, .74f }),
            new LegacyMotionCase("guard", () => new ShieldGuard(), false, null),
            new LegacyMotionCase("counter", () => new ShieldCounter(), false, new[] { .15f, .69f, .88f }),
            new LegacyMotionCase("deflection", () => new Deflection(), false, null),
            new LegacyMotionCase("charge", () => new ShieldCharge(), true, null),
            new LegacyMotionCase("rally", () => new RallyStep(), true, null),
            new LegacyMotionCase("breach", () => new Breach(), true, null),
            new LegacyMotionCase("interpose", () => new Interpose(), true, null),
            new LegacyMotionCase("javelin", () => new JavelinThrow(), false, new[] { .15f, .40f, .75f }),
            new LegacyMotionCase("legion", () => new LegionCall(), false, null),
            new LegacyMotionCase("pilum", () => new PinningPilum(), false, new[] { .15f, .40f, .75f }),
            new LegacyMotionCase("standard", () => new StandardOfResolve(), false, new[] { .15f, .50f, .80f })
        } : new[]
        {
            new LegacyMotionCase("sword", () => new BoundBlades(), false, null),
            new LegacyMotionCase("axe", () => new BoundBlades(), false, null),
            new LegacyMotionCase("rhythm", () => new RendingRhythm(), false, null),
            new LegacyMotionCase("chainwheel", () => new Chainwheel(), false, null),
            new LegacyMotionCase("sentence", () => new SentenceOfIron(), false, null),
            new LegacyMotionCase("tether", () => new CrucibleTether(), false, null),
            new LegacyMotionCase("tether-release", () => new CrucibleRelease(), false, null),
            new LegacyMotionCase("crossed", () => new CrossedVerdict(), false, null),
            new LegacyMotionCase("rush", () => new BullRush(), true, null),
            new LegacyMotionCase("earthbreaker", () => new Earthbreaker(), true,
                new[] { .04f, .14f, .24f }),
            new LegacyMotionCase("anchor", () => new IronAnchor(), true, null),
            new LegacyMotionCase("furnace", () => new HeartOfFurnace(), false, null),
            new LegacyMotionCase("pyre", () => new PyreOfLabyrinth(), false, null),
            new LegacyMotionCase("breakchains", () => new BreakChains(), false, null)
        };
    }

    /// <summary>
    /// Returns a progress value for a state: the first matching type test below decides which value
    /// is read.
    /// </summary>
    private static float LegacyProgress(EntityState state)
    {
        if (state is IMeltatixActionPose) return ((IMeltatixActionPose)state).Progress;
        if (state is SwordSwing) return ((SwordSwing)state).Progress;
        if (state is JavelinThrow) return ((JavelinThrow)state).Progress;
        if (state is ShieldCharge) return ((ShieldCharge)state).Progress;
        if (state is LegionCall) return ((LegionCall)state).NormalizedAge;
        if (state is SoldierThrust) return ((SoldierThrust)state).NormalizedAge;
        if (state is IAsteriusActionPose) return ((IAsteriusActionPose)state).Progress;
        // Fallback for other states: reads fixedAge by reflection, including non-public members,
        // and clamps it to 0..1. Elapsed seconds become the result until they reach 1, so 0.4 s
        // gives 0.4 and 2.5 s gives 1.
        var field = typeof(EntityState).GetField("fixedAge",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic);
        if (field != null) return Mathf.Clamp01((float)field.GetValue(state));
        // If no fixedAge field exists, the property of the same name is read and clamped the same
        // way.
        var property = typeof(EntityState).GetProperty("fixedAge",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic);
        return Mathf.Clamp01((float)property.GetValue(state, null));
    }
}
