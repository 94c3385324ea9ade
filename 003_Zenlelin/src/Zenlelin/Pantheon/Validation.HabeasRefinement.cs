/*
 * Runs in-game visual and behaviour checks for the Habeas character and records each outcome
 * through Check. CaptureHabeasLightScene finds one light or jailer effect instance, checks that it
 * is marked radiant and has enabled renderers, and writes a one-frame PNG of the scene.
 * HabeasRefinementChecks is a coroutine that slows time, holds an owner and an enemy at fixed
 * spots, and runs four skill states in turn on the owner's "Weapon" and "Body" state machines. At
 * each skill phase it queues capture closures into captures and compares counters against
 * baselines. Every global or body setting it changes is saved first and restored in its finally
 * block.
 */
using BepInEx;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace Zenlelin.Pantheon
{
    internal sealed partial class Validation : MonoBehaviour
    {
        /// <summary>
        /// Picks a visual from kind and label, renders a fixed view into a 1200x900 texture, checks
        /// that the visual is radiant with at least one enabled renderer, and saves the frame as
        /// "pantheon-&lt;label&gt;.png" under the BepInEx root. Because label becomes part of a
        /// file name, it must be valid in a path.
        /// </summary>
        private void CaptureHabeasLightScene(CharacterBody owner, string label, string kind)
        {
            GameObject visual = null;
            var radiant = false;
            // Only "light" takes this branch. Any other kind searches jailer visuals, where
            // "jailer-explosion" selects explosion instances and every other value selects
            // non-explosion ones.
            if (kind == "light")
            {
                if (label.Contains("utility"))
                {
                    // The glow object is read by reflection from the private field "glow". If that
                    // field is renamed, glowField is null and GetValue throws whenever a
                    // controller exists.
                    var controller = owner.GetComponent<Habeas.SanctuaryVisualController>();
                    var glowField = typeof(Habeas.SanctuaryVisualController)
                        .GetField("glow", BindingFlags.Instance | BindingFlags.NonPublic);
                    visual = controller ? glowField.GetValue(controller) as GameObject : null;
                    // Counts as radiant only while the owner has the sanctuary buff and the glow's
                    // RadiantVisual is of kind Atmosphere.
                    radiant = visual && owner.HasBuff(Habeas.LightContent.SanctuaryBuff) &&
                              visual.GetComponent<Habeas.RadiantVisual>().Kind == Habeas.RadiantVisualKind.Atmosphere;
                }
                else
                {
                    // Tests run in order, so a label containing both "primary" and "secondary"
                    // picks Wave. Any label with neither picks Field.
                    var expected = label.Contains("primary") ? Habeas.LightContent.Wave :
                        label.Contains("secondary") ? Habeas.LightContent.Spear : Habeas.LightContent.Field;
                    // Live projectiles are matched by ghost prefab, owner and a
                    // RadiantDamageSource component. The first match wins.
                    var expectedGhost = expected.GetComponent<ProjectileController>().ghostPrefab;
                    var projectile = FindObjectsOfType<ProjectileController>().FirstOrDefault(p =>
                        p.owner == owner.gameObject && p.GetComponent<Habeas.RadiantDamageSource>() &&
                        p.ghostPrefab == expectedGhost);
                    if (projectile && projectile.ghost)
                    {
                        visual = projectile.ghost.gameObject;
                        // Relies on Unity's object-to-bool conversion: radiant is true only if the
                        // ghost carries a RadiantVisual.
                        radiant = visual.GetComponent<Habeas.RadiantVisual>();
                    }
                }
            }
            else
            {
                var jailer = FindObjectsOfType<Habeas.JailerVisualIdentity>().FirstOrDefault(
                    v => v.Explosion == (kind == "jailer-explosion"));
                if (jailer)
                {
                    visual = jailer.gameObject;
                    // For jailer visuals, the presence of the identity component is enough to
                    // count as radiant.
                    radiant = true;
                }
            }

            // The camera, lamp and both textures are created on every call and destroyed in
            // finally, so repeated captures leave nothing behind.
            var cameraObject = new GameObject("HabeasLightAuditCamera");
            var camera = cameraObject.AddComponent<Camera>();
            var lampObject = new GameObject("HabeasLightAuditLamp");
            var lamp = lampObject.AddComponent<Light>();
            lamp.type = LightType.Directional;
            lamp.intensity = 1.5f;
            lampObject.transform.rotation = Quaternion.Euler(45f, -35f, 0f);
            const int width = 1200, height = 900;
            var target = new RenderTexture(width, height, 24);
            var image = new Texture2D(width, height, TextureFormat.RGB24, false);
            // ReadPixels reads from RenderTexture.active. The current value is saved here and
            // restored in finally.
            var previous = RenderTexture.active;
            try
            {
                // The focus point is offset along world +Z, not the owner's facing, so the framing
                // is the same whichever way the body turns.
                var focus = owner.footPosition + Vector3.forward * 7f + Vector3.up * 2f;
                camera.renderingPath = RenderingPath.DeferredShading;
                camera.orthographic = false;
                camera.transform.position = focus + new Vector3(18f, 12f, -22f);
                camera.transform.LookAt(focus);
                // Sets a field of view that spans 26 units vertically at the focus. The camera
                // offset (18, 12, -22) is about 30.85 units long, atan(13 / 30.85) is about 22.85
                // degrees, and doubling that gives about 45.7 degrees.
                camera.fieldOfView = 2f * Mathf.Atan(13f / Vector3.Distance(camera.transform.position, focus)) * Mathf.Rad2Deg;
                camera.nearClipPlane = 0.1f;
                camera.farClipPlane = 150f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0.055f, 0.065f, 0.09f);
                camera.targetTexture = target;
                camera.Render();
                // Inactive children are included in the search, but only renderers that are
                // enabled and not forced off are counted. With no visual the count is 0, so the
                // check fails.
                int renderers = visual ? visual.GetComponentsInChildren<Renderer>(true)
                    .Count(r => r.enabled && !r.forceRenderingOff) : 0;
                Check(radiant && renderers > 0,
                    $"Habeas light: actual visible effect provenance {label} (instance=" +
                    (visual ? visual.name : "none") + $", renderers={renderers})");
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                // The same label overwrites the file from an earlier run.
                File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "pantheon-" + label + ".png"),
                    image.EncodeToPNG());
            }
            finally
            {
                RenderTexture.active = previous;
                Destroy(cameraObject);
                Destroy(lampObject);
                Destroy(target);
                Destroy(image);
            }
        }

        /// <summary>
        /// Drives each of the four Habeas skills through windup, contact and recovery, then through
        /// an interruption. It checks the pose controller, projectile releases, singularity pulses
        /// and cast-sound requests, and finally checks that the model's mesh and material are
        /// untouched.
        /// </summary>
        private IEnumerator HabeasRefinementChecks(CharacterBody owner, CharacterBody enemy)
        {
            var modelTransform = owner.modelLocator.modelTransform;
            var identity = modelTransform.GetComponent<Habeas.HabeasModelIdentity>();
            var pose = modelTransform.GetComponent<Habeas.HabeasPose>();
            Check(identity && identity.Renderer && pose, "Habeas: supplied model and authored pose controller attached");
            if (!identity || !pose) yield break;
            // These Mesh properties return array copies, so the final SequenceEqual compares
            // against a true snapshot.
            var mesh = identity.Renderer.sharedMesh;
            var originalVertices = mesh.vertices;
            var originalWeights = mesh.boneWeights;
            var originalBinds = mesh.bindposes;
            var originalMaterial = identity.Renderer.sharedMaterial;
            // First throws if either machine name is absent. This happens before anything is
            // modified or subscribed.
            var weapon = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            var movement = owner.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            float oldScale = Time.timeScale;
            float oldAttack = owner.baseAttackSpeed;
            int oldCaptureRate = Time.captureFramerate;
            bool motorEnabled = enemy.characterMotor && enemy.characterMotor.enabled;
            Vector3 origin = owner.footPosition;
            int fieldHits = 0;
            float fieldDamage = 0f;
            // Counts only direct, non-DoT hits from owner on enemy whose inflictor carries
            // SingularityField. The counters are reset before each skill.
            Action<DamageReport> fieldObserver = report =>
            {
                if (report.attackerBody == owner && report.victimBody == enemy &&
                    report.damageInfo.dotIndex == DotController.DotIndex.None &&
                    report.damageInfo.inflictor &&
                    report.damageInfo.inflictor.GetComponent<Habeas.SingularityField>())
                {
                    ++fieldHits;
                    fieldDamage += report.damageDealt;
                }
            };
            GlobalEventManager.onServerDamageDealt += fieldObserver;
            try
            {
                // A fixed capture framerate makes game time advance by a set step per frame.
                // Together with the quarter time scale, this makes the phase sampling repeatable.
                Time.captureFramerate = 60;
                Time.timeScale = 0.25f;
                owner.baseAttackSpeed = 1f;
                owner.RecalculateStats();
                // The enemy's motor is switched off so it stays where it is teleported. Its
                // earlier enabled state is restored in finally.
                if (enemy.characterMotor) enemy.characterMotor.enabled = false;
                Check(Habeas.Content.SingularityProjectile.GetComponent<ProjectileExplosion>() == null &&
                    Habeas.Content.SingularityProjectile.GetComponent<ProjectileFuse>() == null,
                    "Habeas: singularity has no native death-bomb or explosion damage component");
                Check(Habeas.Content.SingularityProjectile.GetComponent<ProjectileDamage>().damageType.damageType == DamageType.Generic,
                    "Habeas: singularity damage remains Generic, without VoidDeath");
                Check(Habeas.PolishedEffects.ReaverGhost && Habeas.PolishedEffects.ReaverImplosion &&
                    Habeas.PolishedEffects.ReaverImplosion.GetComponent<EffectComponent>(),
                    "Habeas: verified native Void Reaver charge and implosion visuals loaded");
                Check(!Habeas.PolishedEffects.ReaverGhost.GetComponent<ProjectileDamage>() &&
                    !Habeas.PolishedEffects.ReaverImplosion.GetComponent<ProjectileExplosion>(),
                    "Habeas: Reaver visuals contain no projectile damage logic");
                // states and durations are parallel arrays indexed by skill number: 0 slash, 1
                // orb, 2 blink, 3 singularity cast.
                var states = new[] { typeof(Habeas.CosmicSlash), typeof(Habeas.SeekingOrb),
                    typeof(Habeas.VoidBlink), typeof(Habeas.SingularityCast) };
                var durations = new[] { 0.67f, 0.5f, 0.35f, 0.7f };
                for (int skill = 0; skill < 4; ++skill)
                {
                    // Each iteration starts clean. Both machines go back to main, input is
                    // released, and owned projectiles left over from earlier runs, including the
                    // interruption run, are destroyed so that release counts see only this skill's
                    // projectiles.
                    weapon.SetNextStateToMain();
                    movement.SetNextStateToMain();
                    owner.inputBank.skill1.PushState(false);
                    owner.inputBank.moveVector = Vector3.zero;
                    foreach (var projectile in FindObjectsOfType<ProjectileController>()
                        .Where(p => p.owner == owner.gameObject).ToArray())
                        NetworkServer.Destroy(projectile.gameObject);
                    TeleportHelper.TeleportBody(owner, origin);
                    // The enemy is placed 2.6 units ahead for skill 0, 12 for skill 2, and 6 for
                    // skills 1 and 3.
                    TeleportHelper.TeleportBody(enemy, origin + Vector3.forward *
                        (skill == 0 ? 2.6f : skill == 2 ? 12f : 6f));
                    // WaitForSeconds uses scaled time, so at a 0.25 time scale this settle lasts
                    // about one real second.
                    yield return new WaitForSeconds(0.25f);
                    owner.inputBank.aimDirection = (enemy.corePosition - owner.aimOrigin).normalized;
                    owner.characterDirection.forward = Vector3.forward;
                    // Baselines for the static counters and the cast-sound count. The checks below
                    // use differences from these values.
                    int pulses = Habeas.SingularityField.Pulses;
                    int implosions = Habeas.SingularityField.ImplosionEffects;
                    int corruption = Habeas.Corruption.Applications;
                    fieldHits = 0; fieldDamage = 0f;
                    var before = FeedbackAudio.Count(owner.gameObject, "cast");
                    // Only the blink runs on the Body machine. The other three skills run on
                    // Weapon.
                    var machine = skill == 2 ? movement : weapon;
                    var state = (EntityState)Activator.CreateInstance(states[skill]);
                    ArmLegacyNativeConsumer(owner, state);
                    machine.SetNextState(state);
                    float start = Time.fixedTime;
                    // Phases are fractions of the skill's duration. For skill 0 (0.67 s), the
                    // samples fall about 0.067 s, 0.228 s and 0.509 s of fixed time after start.
                    var phases = new[] { 0.1f, 0.34f, 0.76f };
                    var labels = new[] { "windup", "contact", "recovery" };
                    for (int phase = 0; phase < 3; ++phase)
                    {
                        float due = start + durations[skill] * phases[phase];
                        while (Time.fixedTime < due) yield return new WaitForFixedUpdate();
                        // A for-loop variable is one shared variable. The queued closure needs its
                        // own copy so it does not see a later skill index.
                        int capturedSkill = skill;
                        var label = "habeas-skill-" + skill + "-" + labels[phase];
                        // At windup, no owned orb may exist yet. For R, no singularity field of
                        // any owner may exist yet.
                        if (skill == 1 && phase == 0)
                            Check(!FindObjectsOfType<Habeas.OrbSeeking>().Any(p =>
                                p.GetComponent<ProjectileController>().owner == owner.gameObject),
                                "Habeas: orb has a visible windup before one release");
                        if (skill == 3 && phase == 0)
                            Check(!FindObjectsOfType<Habeas.SingularityField>().Any(), "Habeas: R has a visible windup before one release");
                        if (skill == 1 && phase == 1)
                            Check(FindObjectsOfType<Habeas.OrbSeeking>().Count(p =>
                                p.GetComponent<ProjectileController>().owner == owner.gameObject) == 1,
                                "Habeas: orb releases exactly once at contact");
                        // The closure reads pose.ActionKind when it runs, not when it is queued.
                        captures.Enqueue(() =>
                        {
                            Check(pose.ActionKind == capturedSkill, "Habeas: active authored action " + label);
                            CaptureHabeasRefinement(owner, label, false);
                        });
                        yield return null;
                    }
                    if (skill == 3)
                    {
                        // Takes the first field found and then requires that it belongs to the
                        // owner.
                        var field = FindObjectsOfType<Habeas.SingularityField>().FirstOrDefault();
                        Check(field && field.GetComponent<ProjectileController>().owner == owner.gameObject,
                            "Habeas: one owned singularity releases at contact");
                        captures.Enqueue(() => CaptureHabeasRefinement(owner, "habeas-reaver-charge", true));
                        yield return null;
                        // A total of 5.0 s after contact: the field must still exist at 4.2 s and,
                        // after 0.8 s more, be destroyed, which Unity's null check reports as
                        // false.
                        yield return new WaitForSeconds(4.2f);
                        Check(field, "Habeas: native Reaver visual field remains active before five seconds");
                        yield return new WaitForSeconds(0.8f);
                        captures.Enqueue(() => CaptureHabeasRefinement(owner, "habeas-reaver-implosion", true));
                        yield return null;
                        Check(!field && Mathf.Abs(Habeas.SingularityField.LastLifetime - 5f) < 0.1f,
                            "Habeas: unchanged five-second field expires (actual=" +
                            Habeas.SingularityField.LastLifetime + ")");
                        // Ten pulses half a second apart fill the five-second life. Both the
                        // static pulse counter and the damage observer must show exactly 10.
                        bool damageCount = Habeas.SingularityField.Pulses - pulses == 10 && fieldHits == 10;
                        Check(damageCount, "Habeas: unchanged ten half-second damage pulses (pulses=" +
                            (Habeas.SingularityField.Pulses - pulses) + ", hits=" + fieldHits +
                            ", damage=" + fieldDamage.ToString("F2") + ")");
                        Check(Habeas.Corruption.Applications - corruption == 10, "Habeas: all ten field pulses retain Collapse");
                        // Exactly one implosion effect must have been added, and the enemy must
                        // still be alive.
                        Check(Habeas.SingularityField.ImplosionEffects - implosions == 1 && enemy.healthComponent.alive,
                            "Habeas: exactly one cosmetic expiry implosion, with no instant kill");
                    }
                    else yield return new WaitForSeconds(skill == 2 ? 2.2f : 1f);
                    // Once the full skill has elapsed, the pose controller must report no action
                    // (-1).
                    Check(pose.ActionKind == -1, "Habeas: action pose recovers after skill " + skill);
                    Check(FeedbackAudio.Count(owner.gameObject, "cast") - before == 1,
                        "Habeas: skill " + skill + " requests exactly one verified cast sound");
                    // Interruption test: the skill is restarted, cut off to main after one fixed
                    // step, and the authored offsets must clear after another step.
                    machine.SetNextState((EntityState)Activator.CreateInstance(states[skill]));
                    yield return new WaitForFixedUpdate();
                    machine.SetNextStateToMain();
                    yield return new WaitForFixedUpdate();
                    Check(pose.ActionKind == -1, "Habeas: interruption releases authored offsets for skill " + skill);
                }
                // Compares against the snapshot taken before the first skill ran.
                Check(mesh.vertices.SequenceEqual(originalVertices) && mesh.boneWeights.SequenceEqual(originalWeights) &&
                    mesh.bindposes.SequenceEqual(originalBinds) && identity.Renderer.sharedMaterial == originalMaterial,
                    "Habeas: appearance vertices, weights, bind poses and material remain unchanged");
            }
            finally
            {
                // Restores state in reverse. The observer is removed, both machines return to
                // main, attack speed, time settings and the enemy's motor are reset, and owned
                // projectiles are destroyed.
                GlobalEventManager.onServerDamageDealt -= fieldObserver;
                weapon.SetNextStateToMain();
                movement.SetNextStateToMain();
                owner.baseAttackSpeed = oldAttack;
                owner.RecalculateStats();
                Time.timeScale = oldScale;
                Time.captureFramerate = oldCaptureRate;
                if (enemy.characterMotor) enemy.characterMotor.enabled = motorEnabled;
                foreach (var projectile in FindObjectsOfType<ProjectileController>()
                    .Where(p => p.owner == owner.gameObject).ToArray())
                    NetworkServer.Destroy(projectile.gameObject);
            }
        }
    }
}
