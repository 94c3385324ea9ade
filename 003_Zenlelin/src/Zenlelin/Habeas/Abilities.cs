/*
 * Server-side projectile behaviours, each returning early from FixedUpdate unless
 * NetworkServer.active. OrbSeeking keeps or replaces a homing target, IgnoreOwnerTeam switches off
 * physics contact between a projectile and nearby bodies of its owner's team, and RiftWave sweeps
 * a box along each step of flight to damage enemies. CorruptGroundZone and SingularityField are
 * timed areas that apply Corruption or pull and pulse-damage enemies, then remove themselves with
 * NetworkServer.Destroy. The Combat helpers supply the enemy, line-of-sight, targeting and hit
 * calls used throughout, and several static fields tally results across all instances.
 */
using EntityStates;
using R2API;
using Zenlelin.Pantheon;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Habeas
{
    #region Projectile behaviour
    /// <summary>
    /// Each physics step the current target is kept while it still passes Combat.Enemy for the
    /// owner's team, is visible from the projectile and lies within 80 units. Otherwise a new one
    /// is picked with Combat.Target along the projectile's forward ray over the same 80 units, and
    /// the target is cleared when none qualifies.
    /// </summary>
    public sealed class OrbSeeking : MonoBehaviour
    {
        ProjectileController projectile;
        ProjectileTargetComponent target;
        void Awake() { projectile = GetComponent<ProjectileController>(); target = GetComponent<ProjectileTargetComponent>(); }
        void FixedUpdate()
        {
            if (!NetworkServer.active || !projectile.owner) return;
            var owner = projectile.owner.GetComponent<CharacterBody>(); if (!owner) return;
            // The target transform belongs to a hurt box, so the body is found by searching its
            // parents.
            var current = target.target ? target.target.GetComponentInParent<CharacterBody>() : null;
            if (Combat.Enemy(owner.teamComponent.teamIndex, current) && Combat.Visible(transform.position, current) && Vector3.Distance(transform.position, current.corePosition) <= 80f) return;
            var candidate = Combat.Target(owner, new Ray(transform.position, transform.forward), 80f);
            target.target = candidate && candidate.mainHurtBox ? candidate.mainHurtBox.transform : null;
        }
    }

    /// <summary>
    /// Every 0.1 seconds of fixed time, bodies on the owner's team whose core lies within 20 units
    /// have all their colliders set to ignore every collider the projectile had at Awake.
    /// </summary>
    public sealed class IgnoreOwnerTeam : MonoBehaviour
    {
        ProjectileController projectile;
        Collider[] ownColliders;
        readonly HashSet<Collider> ignored = new HashSet<Collider>();
        float nextScan;
        void Awake() { projectile = GetComponent<ProjectileController>(); ownColliders = GetComponentsInChildren<Collider>(); }
        void FixedUpdate()
        {
            if (!NetworkServer.active || !projectile.owner || Time.fixedTime < nextScan) return;
            // Scheduling from the current time limits scans to ten per second, whatever the
            // physics rate.
            nextScan = Time.fixedTime + 0.1f;
            var team = projectile.owner.GetComponent<TeamComponent>(); if (!team) return;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.teamComponent || body.teamComponent.teamIndex != team.teamIndex || Vector3.Distance(body.corePosition, transform.position) > 20f) continue;
                foreach (var collider in body.GetComponentsInChildren<Collider>())
                {
                    // HashSet.Add returns false for a collider already handled, so each pair
                    // reaches IgnoreCollision once even when the body stays in range across many
                    // scans.
                    if (!ignored.Add(collider)) continue;
                    foreach (var own in ownColliders) if (own && collider != own) Physics.IgnoreCollision(own, collider, true);
                }
            }
        }
    }

    /// <summary>
    /// Each step the projectile box-casts the path between its previous and current position, so
    /// fast movement cannot skip targets between physics frames.
    /// </summary>
    public sealed class RiftWave : MonoBehaviour
    {
        /// <summary>
        /// These are half sizes, so the swept box is 4.4 wide, 0.9 tall and 0.5 deep, turned to
        /// face transform.forward.
        /// </summary>
        public Vector3 HalfExtents = new Vector3(2.2f, 0.45f, 0.25f);
        /// <summary>
        /// The wave is destroyed once this many distinct health components have been hit;
        /// int.MaxValue leaves that limit out of reach.
        /// </summary>
        public int MaxTargets = int.MaxValue;
        readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        ProjectileController projectile; ProjectileDamage damage; TeamFilter team; Vector3 previous;
        /// <summary>
        /// Static, so it totals hits from every RiftWave instance.
        /// </summary>
        internal static int HitCount;

        void Awake() { projectile = GetComponent<ProjectileController>(); damage = GetComponent<ProjectileDamage>(); team = GetComponent<TeamFilter>(); }
        /// <summary>
        /// Seeds previous with the spawn position so the first sweep starts where the projectile
        /// appeared.
        /// </summary>
        void Start() { previous = transform.position; }
        void FixedUpdate()
        {
            if (!NetworkServer.active || !projectile.owner) return;
            Vector3 now = transform.position; Vector3 segment = now - previous; float length = segment.magnitude;
            // When the projectile has not moved, forward is used instead so the cast still has a
            // valid direction.
            Vector3 direction = length > .0001f ? segment / length : transform.forward;
            RaycastHit wallHit = default;
            // A world-layer ray over the same segment finds walls, and the sweep is cut to the
            // wall distance so enemies behind the wall are not hit.
            bool wall = length > 0f && Physics.Raycast(previous, direction, out wallHit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            float distance = wall ? wallHit.distance : length;
            var orientation = Util.QuaternionSafeLookRotation(transform.forward);
            // The 0.01 minimum keeps a step with no movement, or one starting at a wall, testing
            // the box where it stands.
            foreach (var raycast in Physics.BoxCastAll(previous, HalfExtents, direction, orientation, Mathf.Max(distance, .01f), LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurt = raycast.collider.GetComponent<HurtBox>();
                var body = hurt && hurt.healthComponent ? hurt.healthComponent.body : null;
                // hit.Add fails for a health component already struck, so each target takes damage
                // once per wave.
                if (!Combat.Enemy(team.teamIndex, body) || !Combat.Visible(previous, body) || !hit.Add(body.healthComponent)) continue;
                Combat.Hit(projectile.owner, gameObject, body, damage.damage, 1f, damage.crit, raycast.point); HitCount++;
                // Returns at once so nothing else runs on the destroyed object.
                if (hit.Count >= MaxTargets) { NetworkServer.Destroy(gameObject); return; }
            }
            previous = now;
            // Targets in front of the wall in this step are damaged before the wave is removed.
            if (wall) NetworkServer.Destroy(gameObject);
        }
    }

    /// <summary>
    /// A two-second zone that calls Corruption.Apply on enemies inside a flat cylinder around it,
    /// with radius 6 and half-height 3, on up to 20 ticks spaced 0.1 seconds apart.
    /// </summary>
    public sealed class CorruptGroundZone : MonoBehaviour
    {
        internal const float Duration = 2f, Radius = 6f, Interval = .1f;
        internal static int LastTicks; internal static float LastLifetime;
        ProjectileController projectile;
        internal int Ticks { get; private set; }
        float age;
        void Awake() { projectile = GetComponent<ProjectileController>(); }
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            age += Time.fixedDeltaTime;
            var owner = projectile.owner ? projectile.owner.GetComponent<CharacterBody>() : null;
            // Tick n runs once age reaches (n-1)×0.1, so the first fires on the first server step,
            // and the loop catches up if one step spans several intervals. With a 0.02 step, age
            // 0.02 gives tick 1 and tick 2 waits for age 0.1. The cap of 20 equals Duration
            // divided by Interval. With no owner, no ticks run but age still moves toward
            // destruction.
            while (owner && Ticks < 20 && age >= Ticks * Interval)
            {
                Ticks++;
                foreach (var body in CharacterBody.readOnlyInstancesList)
                {
                    if (!Combat.Enemy(owner.teamComponent.teamIndex, body)) continue;
                    Vector3 d = body.footPosition - transform.position;
                    // Horizontal distance squared is compared with 36 to avoid a square root. The
                    // sight check starts half a unit above the zone.
                    if (Mathf.Abs(d.y) > 3f || new Vector2(d.x, d.z).sqrMagnitude > Radius * Radius || !Combat.Visible(transform.position + Vector3.up * .5f, body)) continue;
                    Corruption.Apply(owner, body);
                }
            }
            if (age >= Duration) NetworkServer.Destroy(gameObject);
        }
        /// <summary>
        /// Copies this instance's tick count and lifetime into the statics so they stay readable
        /// after the object is gone; each later zone overwrites them.
        /// </summary>
        void OnDestroy() { if (NetworkServer.active) { LastTicks = Ticks; LastLifetime = age; } }
    }
    /// <summary>
    /// For five seconds it pulls enemies within 12 units toward its centre every physics step.
    /// Every 0.5 seconds it deals half the projectile damage, at proc coefficient 0.2, to enemies
    /// in range and in sight.
    /// </summary>
    public sealed class SingularityField : MonoBehaviour
    {
        internal const float Duration = 5f, Radius = 12f;
        internal static int Pulses, DamagingHits, ImplosionEffects; internal static float LastLifetime;
        ProjectileController projectile; ProjectileDamage damage; TeamFilter team; float age, nextPulse;
        void Awake() { projectile = GetComponent<ProjectileController>(); damage = GetComponent<ProjectileDamage>(); team = GetComponent<TeamFilter>(); }
        void FixedUpdate()
        {
            if (!NetworkServer.active) return; age += Time.fixedDeltaTime;
            // Expiry is checked before the owner, so the field is removed on time after its owner
            // is gone, while pulling and pulses stop without one.
            if (age >= Duration) { NetworkServer.Destroy(gameObject); return; } if (!projectile.owner) return;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!Combat.Enemy(team.teamIndex, body)) continue;
                // Skips bodies outside the radius, out of sight, not under effective authority
                // here, or immune to physics forces.
                Vector3 toCenter = transform.position - body.corePosition; if (toCenter.sqrMagnitude > Radius * Radius || !Combat.Visible(transform.position, body) || !Util.HasEffectiveAuthority(body.gameObject) || body.healthComponent.IsImmuneToPhysicsForces()) continue;
                float cap = body.isChampion ? 8f : 22f;
                if (body.characterMotor && body.characterMotor.enabled)
                {
                    var motor = body.characterMotor;
                    // The wanted velocity is four times the offset to the centre, capped at 8 for
                    // champions and 22 otherwise, minus three times the current velocity to damp
                    // motion. A body 10 units away gives 40, capped to 22. Gravity is subtracted
                    // so falling does not work against the pull.
                    Vector3 velocity = Vector3.ClampMagnitude(toCenter * 4f, cap) - motor.velocity * 3f;
                    if (motor.useGravity) velocity -= Physics.gravity * motor.gravityScale;
                    // Scaling by mass and fixedDeltaTime turns the velocity into a force, matching
                    // the ForceMode.Acceleration used for rigidbodies below.
                    motor.ApplyForce(velocity * motor.mass * Time.fixedDeltaTime, true, true);
                }
                else if (body.rigidbody && !body.rigidbody.isKinematic)
                {
                    Vector3 force = Vector3.ClampMagnitude(toCenter * 4f, cap) - body.rigidbody.velocity * 3f;
                    if (body.rigidbody.useGravity) force -= Physics.gravity;
                    body.rigidbody.AddForce(force, ForceMode.Acceleration);
                }
            }
            // nextPulse starts at zero, so the first pulse lands on the first step and the rest
            // follow every 0.5 seconds, about ten over the field's life.
            if (age < nextPulse) return; nextPulse += .5f; Pulses++;
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (Combat.Enemy(team.teamIndex, body) && Vector3.Distance(transform.position, body.corePosition) <= Radius && Combat.Visible(transform.position, body)) { Combat.Hit(projectile.owner, gameObject, body, damage.damage * .5f, .2f, damage.crit, body.corePosition); DamagingHits++; }
        }

        void OnDestroy()
        {
            if (!NetworkServer.active)
                return;

            LastLifetime = age;
            // The implosion spawns only when the field lived to within 0.06 of Duration, which
            // allows for step timing, so a field removed early gets none.
            if (age >= Duration - .06f && PolishedEffects.ReaverImplosion)
            {
                EffectManager.SpawnEffect(PolishedEffects.ReaverImplosion, new EffectData { origin = transform.position, scale = Radius }, true);
                ImplosionEffects++;
            }
        }
    }
    #endregion
}
