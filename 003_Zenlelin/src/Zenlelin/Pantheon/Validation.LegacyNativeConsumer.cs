/*
 * Runs a hero's skill state in live gameplay, finds the native particle visual that state
 * produced, measures it, and later checks that it retires and writes a per-hero JSON report.
 * ObserveLegacyNativeConsumer waits for the owner's state machines to enter the given state. It
 * then polls for a matching visual: either an original projectile ghost or a newly created
 * LegacyNativeVisual whose ownership LegacyConsumerOwner confirms. It captures the visual, counts
 * its components and stores one row per spec id in legacyConsumerRows. LegacyNativeConsumerSummary
 * reads those rows afterwards, so it must run once a hero's observations are done.
 */
using BepInEx;
using RoR2;
using RoR2.Projectile;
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
        /// Coroutine whose results are reported only through Check calls and the row it stores; a
        /// timeout or a missing visual yields a single failed check instead of an exception.
        /// </summary>
        private IEnumerator ObserveLegacyNativeConsumer(CharacterBody owner, EntityStates.EntityState state, LegacyConsumerSpec spec)
        {
            // Snapshots the instance IDs of visuals that already exist, so only visuals created
            // after this point can be taken as this state's consumer.
            HashSet<int> previous = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<LegacyNativeVisual>().Select(v => v.GetInstanceID()));
            EntityStateMachine[] machines = owner.GetComponents<EntityStateMachine>();
            // The wait deadline uses real time, so a slowed or paused timescale cannot stretch it.
            // start is in game time because visual ages are compared against Time.time.
            float deadline = Time.realtimeSinceStartup + 15f;
            float start = Time.time;
            while (owner && !machines.Any(m => m.state == state) && Time.realtimeSinceStartup < deadline) yield return null;
            // False when the owner died or the 15 s wait expired; the sampling loop is then
            // skipped and the failure branch below reports the check.
            bool entered = owner && machines.Any(m => m.state == state);
            bool primed = false;
            GameObject visual = null;
            LegacyNativeVisual composition = null;
            string originalAddress = null;
            // Sampling lasts at most 6 s of game time, with a 90 s real-time cap in case game time
            // barely advances.
            float sampleUntil = Time.time + 6f;
            deadline = Time.realtimeSinceStartup + 90f;
            while (owner && entered && Time.realtimeSinceStartup < deadline && Time.time < sampleUntil)
            {
                // Only Families[0] is consulted here, so every spec needs at least one family. The
                // two "original" families look for the projectile ghost instead of a
                // LegacyNativeVisual.
                if (spec.Families[0] == "jailer-original" || spec.Families[0] == "reaver-original")
                {
                    GameObject expected = spec.Families[0] == "jailer-original"
                        ? Habeas.LightContent.JailerGhost
                        : Habeas.PolishedEffects.ReaverGhost;
                    ProjectileController projectile = UnityEngine.Object
                        .FindObjectsOfType<ProjectileController>()
                        .FirstOrDefault(p => p.owner == owner.gameObject &&
                            p.ghostPrefab == expected && p.ghost);
                    if (projectile)
                    {
                        visual = projectile.ghost.gameObject;
                        // A non-null originalAddress switches every later step to the
                        // preserved-ghost rules: priming, the physics exceptions, the sanitization
                        // text and the source address.
                        originalAddress = spec.Families[0] == "jailer-original"
                            ? "RoR2/DLC1/VoidJailer/VoidJailerDeathBombGhost.prefab"
                            : "RoR2/Base/Nullifier/NullifierDeathBombGhost.prefab";
                    }
                }
                else
                {
                    // Among new visuals of an allowed family with a confirmed owner, takes the one
                    // nearest the owner's core position.
                    composition = UnityEngine.Object
                        .FindObjectsOfType<LegacyNativeVisual>()
                        .Where(v => !previous.Contains(v.GetInstanceID()) &&
                            spec.Families.Contains(v.Family) &&
                            LegacyConsumerOwner(v, owner, spec) != null)
                        .OrderBy(v => Vector3.Distance(v.transform.position, owner.corePosition))
                        .FirstOrDefault();
                    if (composition) visual = composition.gameObject;
                }
                // Original ghosts get one priming render once 0.075 s have passed since start; the
                // loop then yields a frame and searches again rather than accepting the visual in
                // the same pass.
                if (visual && originalAddress != null && !primed && Time.time - start >= 0.075f)
                {
                    PrimeLegacyNativeGhost(visual);
                    primed = true;
                    yield return null;
                    continue;
                }
                // Prediction/bootstrap transients are not the consumer. Exact
                // families wait long enough for their real move/waves; pooled and
                // accessory-only families need a fraction of a second.
                float minimumAge = composition && composition.Family == "javelin" ? 0.015f :
                    composition && composition.Family == "spear" ? 0.05f :
                    composition && (composition.Family == "sword" || composition.Family.EndsWith("slash")) ? 0.03f :
                    composition && (composition.Family == "void-zone" || composition.Family == "holy-zone") ? 0.65f :
                    composition && composition.Family == "furnace" ? 0.35f :
                    composition && composition.Family == "legion" ? 0.4f : 0.075f;
                // Accepts a visual only when it is old enough and at least one particle system has
                // live particles. Age counts from CreatedAt for compositions and from start for
                // ghosts. Example: a "spear" composition created at t=10.00 can be accepted from
                // t=10.05.
                if (visual && Time.time - (composition ? composition.CreatedAt : start) >= minimumAge &&
                    visual.GetComponentsInChildren<ParticleSystem>(true).Any(p => p.particleCount > 0)) break;
                // Cleared each rejected pass, so that a candidate never accepted leaves visual
                // null when the window closes and the failure branch runs.
                visual = null;
                yield return null;
            }
            if (!visual)
            {
                // Uses the same message as the success check below, so pass and fail report under
                // one check name.
                Check(false,
                    "Legacy native consumer: " + spec.Id + " actual state produced visible native particles");
                yield break;
            }
            NativeVfxInstance[] actors = visual.GetComponentsInChildren<NativeVfxInstance>(true);
            ParticleSystem[] particles = visual.GetComponentsInChildren<ParticleSystem>(true);
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            // For preserved ghosts, counts gameplay components still on the prefab. Colliders and
            // rigidbodies are excused only in the exact shapes OriginalGhostVisualPhysics allows,
            // and shakers count only when enabled. Helper visuals use 0 here and rely on the
            // actors' own unsafe counts.
            int fixtureComponents = originalAddress == null ? 0 : visual.GetComponentsInChildren<Component>(true).Count(c =>
                (c is Collider && !OriginalGhostVisualPhysics(c, visual)) ||
                (c is Rigidbody && !OriginalGhostVisualPhysics(c, visual)) ||
                c is ProjectileDamage || c is ProjectileExplosion || c is NetworkIdentity ||
                    c is EntityStateMachine || (c is ShakeEmitter shaker && shaker.enabled));
            // texturedRenderers counts enabled renderers with at least one material whose _MainTex
            // is set and is not Unity's white texture; the particle check below requires it to be
            // above zero.
            var row = new LegacyConsumerRow { id = spec.Id, hero = spec.Hero, slot = spec.Slot,
                variant = spec.Variant, skillState = state.GetType().FullName,
                productionFamily = composition ? composition.Family : spec.Families[0],
                actualConsumerObserved = entered,
                capturedAtUtc = DateTime.UtcNow.ToString("o"), consumerTrigger = "actual gameplay state",
                ownerAssociation = composition ? LegacyConsumerOwner(composition, owner, spec) : "replicated projectile owner",
                sanitizationMode = originalAddress == null ? "strict native helper"
                    : "preserved original ghost; measured native PP trigger and kinematic visual rigidbody exception; damage/network/state-machine/enabled-shake excluded",
                sourceAddresses = originalAddress != null ? new[] { originalAddress }
                    : actors.Select(n => n.Address).Distinct().ToArray(),
                particleSystems = particles.Length, aliveParticles = particles.Sum(p => p.particleCount),
                texturedRenderers = renderers.Count(r => r.enabled && r.sharedMaterials.Any(m =>
                    m && m.HasProperty("_MainTex") && m.GetTexture("_MainTex") &&
                    m.GetTexture("_MainTex") != Texture2D.whiteTexture)),
                unsafeComponents = actors.Sum(n => n.UnsafeComponentCount) + fixtureComponents,
                Visual = visual };
            string key = spec.Id + "-native-consumer";
            // Camera distance scales with how far the visual is from the owner's feet. Example: 10
            // m gives 10*0.65+5 = 11.5 m; 30 m gives 24.5, which clamps to 24.
            float distance = Mathf.Clamp(Vector3.Distance(owner.footPosition, visual.transform.position) * 0.65f + 5f, 5f, 24f);
            CaptureLegacyPresentation(owner, visual, key, distance);
            row.captures = new[] { new LegacyConsumerCapture { kind = "actual-state",
                file = "pantheon-" + key + ".png", capturedAtUtc = row.capturedAtUtc,
                ageSeconds = Time.time - (composition ? composition.CreatedAt : start),
                particleCount = row.aliveParticles } };
            // The two allowed-physics counts are recorded separately from unsafeComponents, so the
            // report shows which exceptions were granted.
            row.allowedNativePostProcessColliders = originalAddress == null ? 0 : visual
                .GetComponentsInChildren<Collider>(true).Count(c => OriginalGhostVisualPhysics(c, visual));
            row.allowedNativeKinematicBodies = originalAddress == null ? 0 : visual
                .GetComponentsInChildren<Rigidbody>(true).Count(c => OriginalGhostVisualPhysics(c, visual));
            // The summary measures how long this visual has been alive from ObservedAt.
            row.ObservedAt = Time.time;
            // Keyed by spec id, so observing the same spec again replaces its earlier row.
            legacyConsumerRows[spec.Id] = row;
            Check(row.actualConsumerObserved && row.particleSystems > 0 && row.aliveParticles > 0 && row.texturedRenderers > 0,
                "Legacy native consumer: " + spec.Id + " actual state produced visible native particles");
            Check(row.unsafeComponents == 0,
                "Legacy native consumer: " + spec.Id + " measured safe visual components (unsafe=" + row.unsafeComponents + ")");
        }

        /// <summary>
        /// Returns true for only two shapes. One is a centered trigger SphereCollider with radius 1
        /// on layer 20, sitting exactly on Scale/PP, with a PostProcessVolume. The other is a
        /// kinematic, gravity-free Rigidbody on the root at layer 0 whose colliders all pass this
        /// test. Any other component, or one collider of another shape, gives false.
        /// </summary>
        private static bool OriginalGhostVisualPhysics(Component component, GameObject visual)
        {
            Transform postprocess = visual.transform.Find("Scale/PP");
            if (component is SphereCollider sphere)
            {
                return postprocess && sphere.transform == postprocess && sphere.isTrigger &&
                    sphere.gameObject.layer == 20 && Mathf.Abs(sphere.radius - 1f) < 0.0001f &&
                    sphere.center.sqrMagnitude < 0.000001f &&
                    sphere.GetComponent<PostProcessVolume>();
            }
            if (component is Rigidbody body)
            {
                return body.gameObject == visual && body.gameObject.layer == 0 &&
                    body.isKinematic && !body.useGravity &&
                    visual.GetComponentsInChildren<Collider>(true).All(c => OriginalGhostVisualPhysics(c, visual));
            }
            return false;
        }

        /// <summary>
        /// Renders the ghost once from a temporary deferred camera into a 128x128 texture placed up
        /// and behind it. The finally block disposes the rig and destroys the camera object and
        /// texture even if rendering throws.
        /// </summary>
        private static void PrimeLegacyNativeGhost(GameObject visual)
        {
            var rigObject = new GameObject("LegacyOriginalGhostPrimer");
            var camera = rigObject.AddComponent<Camera>();
            var rig = new NativePresentationCamera(camera, false);
            RenderTexture target = NativePresentationCamera.Target(128, 128);
            try
            {
                camera.renderingPath = RenderingPath.DeferredShading;
                camera.transform.position = visual.transform.position + new Vector3(2f, 3f, -8f);
                camera.transform.LookAt(visual.transform.position);
                camera.fieldOfView = 65f;
                camera.nearClipPlane = 0.05f;
                camera.farClipPlane = 100f;
                camera.targetTexture = target;
                camera.Render();
            }
            finally
            {
                rig.Dispose();
                UnityEngine.Object.Destroy(rigObject);
                UnityEngine.Object.Destroy(target);
            }
        }

        /// <summary>
        /// Returns a description of how the visual is tied to the owner, or null when it is not;
        /// the string goes into the row's ownerAssociation. Checks run in order, and an identity
        /// component decides alone, without falling through to later checks.
        /// </summary>
        private static string LegacyConsumerOwner(LegacyNativeVisual visual, CharacterBody owner, LegacyConsumerSpec spec)
        {
            LegacyNativeConsumerIdentity actorIdentity = visual.GetComponentInParent<LegacyNativeConsumerIdentity>();
            if (actorIdentity)
                return actorIdentity.Actor == owner && actorIdentity.SkillState == spec.State
                    ? "body-owned actual state cue"
                    : null;
            // Finds a projectile whose ghost hierarchy contains the visual; a ghost owned by
            // someone else is rejected here without trying the later checks.
            ProjectileController projectile = UnityEngine.Object.FindObjectsOfType<ProjectileController>()
                .FirstOrDefault(p => p.ghost && visual.transform.IsChildOf(p.ghost.transform));
            if (projectile)
                return projectile.owner == owner.gameObject ? "replicated projectile owner" : null;

            // Aura and sanctuary visuals are anchored directly to
            // production-owned controllers.
            if (spec.Hero == "asterius")
            {
                // The aura only counts while active and when the visual sits under its validation
                // visual.
                var aura = owner.GetComponent<Zenlelin.Asterius.AuraController>();
                return aura && aura.Active && aura.VisualForValidation &&
                       visual.transform.IsChildOf(aura.VisualForValidation.transform)
                    ? "owner aura controller" : null;
            }
            if (spec.Hero == "habeas" && visual.Family == "sanctuary")
            {
                var sanctuary = owner.GetComponent<Zenlelin.Habeas.SanctuaryVisualController>();
                // Reads the controller's private "glow" field by reflection; the visual must sit
                // under that object.
                var glow = sanctuary
                    ? typeof(Zenlelin.Habeas.SanctuaryVisualController)
                        .GetField("glow", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(sanctuary) as GameObject
                    : null;
                return glow && visual.transform.IsChildOf(glow.transform)
                    ? "owner sanctuary controller" : null;
            }
            // EffectData has no owner. Some pooled actual-state consumers are
            // isolated and measured against a same-owner state.
            bool isolatedConsumer = (spec.Hero == "sjorn" &&
                    (visual.GetComponentInParent<Zenlelin.Sjorn.SjornImpactVisual>() ||
                     visual.GetComponentInParent<Zenlelin.Sjorn.SjornBrewVisual>())) ||
                (spec.Hero == "habeas" && visual.GetComponentInParent<Zenlelin.Habeas.HabeasVisual>());
            // 8 m excludes another character or a stale cue.
            return isolatedConsumer && Vector3.Distance(visual.transform.position, owner.corePosition) < 8f
                ? "isolated actual-state fixture and native effect origin (EffectData has no owner)" : null;
        }

        /// <summary>
        /// Waits for the hero's observed visuals to retire, then records cleanup, checks coverage
        /// and writes the report.
        /// </summary>
        private IEnumerator LegacyNativeConsumerSummary(string key)
        {
            float remaining = 0f;
            foreach (LegacyConsumerRow row in legacyConsumerRows.Values.Where(r => r.hero == key && r.Visual && r.Visual.activeInHierarchy))
            {
                // Each family's expected lifetime in seconds. The wait is the longest time still
                // left: a furnace row observed 3 s ago leaves 8.3-3 = 5.3 s.
                float duration = row.productionFamily == "standard" ? 8.3f
                    : row.productionFamily == "javelin" ? 5.3f
                    : row.productionFamily == "furnace" ? 8.3f
                    : row.productionFamily == "brew" ? 4.3f
                    : row.productionFamily == "holy-zone" ? 5.3f
                    : row.productionFamily == "sanctuary" ? 4.3f
                    : row.productionFamily.EndsWith("original") ? 6.3f
                    : 2.3f;
                remaining = Mathf.Max(remaining, duration - (Time.time - row.ObservedAt));
            }
            // The game-time wait is clamped to 0–21 s, and a 30 s real-time cap also applies. The
            // loop stops early once no row of this hero still has an active visual.
            float until = Time.time + Mathf.Clamp(remaining, 0f, 21f);
            float realLimit = Time.realtimeSinceStartup + 30f;
            while (Time.time < until && Time.realtimeSinceStartup < realLimit && legacyConsumerRows.Values
                .Any(r => r.hero == key && r.Visual && r.Visual.activeInHierarchy)) yield return null;
            // Sorted by slot, then variant, so the report lists rows in loadout order.
            LegacyConsumerRow[] rows = legacyConsumerRows.Values.Where(r => r.hero == key)
                .OrderBy(r => r.slot).ThenBy(r => r.variant).ToArray();
            // A row passes cleanup when its visual was destroyed or is inactive once the wait
            // ends.
            foreach (LegacyConsumerRow row in rows)
                row.cleanupPassed = !row.Visual || !row.Visual.activeInHierarchy;
            // Rows are keyed by spec id, so this count equals the hero's spec count only when
            // every spec was observed.
            Check(rows.Length == legacyConsumerSpecs.Count(s => s.Hero == key),
                "Legacy native consumer: " + key + " all loadout variants observed");
            Check(rows.All(r => r.cleanupPassed),
                "Legacy native consumer: " + key + " observed cosmetic instances retire normally");
            // Writes one file per hero in the BepInEx root, replacing any earlier file with that
            // name.
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "pantheon-" + key + "-native-consumers.json"),
                JsonUtility.ToJson(new LegacyConsumerReport { hero = key, variants = rows }, true));
        }
    }
}
