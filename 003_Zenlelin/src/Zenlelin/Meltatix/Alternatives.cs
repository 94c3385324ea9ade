/*
 * Binds Meltatix's alternative-skill numbers to config and registers the alternative states, two
 * buffs with their stat bonuses, and two projectiles cloned from the shared javelin.
 * AlternativeTuning.Bind fills the SyncedFloat fields the states read. AlternativeContent.Build
 * registers content and subscribes the stat hook that Dispose removes. The pinning projectile
 * drops the javelin's single-target impact. Instead, PinningPilumFlight sweeps its path on each
 * server tick, hitting each enemy once, slowing it and counting the hit on the owner's
 * ShieldController. The banner projectile is made stationary and inert, and carries ResolveBanner
 * and a standard visual on its ghost.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Loader;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Zenlelin.Pantheon;

namespace Zenlelin.Meltatix
{
    internal static class AlternativeTuning
    {
        /// <summary>
        /// Filled only by Bind through the explicit conversion from ConfigEntry&lt;float&gt;, so
        /// reading them before Bind runs gives their default value.
        /// </summary>
        internal static SyncedFloat ThrustDamage, ThrustInterval, CutDamage, CutInterval, ComboDamage,
            ComboFinisher, ComboDuration, CounterDamage, CounterCooldown, DeflectionDamage,
            DeflectionCooldown, RallyCooldown, BreachDamage, BreachCooldown, InterposeCooldown,
            PinningDamage, PinningCooldown, BannerCooldown;
        /// <summary>
        /// Fixed, not configurable. BannerRadius and BannerLifetime are copied onto the banner
        /// ghost's visual in Build, and PinningSlowDuration is the seconds of Slow50 each pilum hit
        /// applies.
        /// </summary>
        public const float ThrustReach = 3.4f, BannerRadius = 8f, BannerLifetime = 8f, PinningSlowDuration = 3f;

        /// <summary>
        /// Each Tune call gives a default, a minimum and a maximum; for example, Measured Thrust
        /// damage defaults to 3 and is limited to between 0.1 and 30.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            ThrustDamage = (SyncedFloat)Tune(config, "Measured Thrust damage", 3f, .1f, 30f,
                "Narrow sword thrust damage coefficient.");
            ThrustInterval = (SyncedFloat)Tune(config, "Measured Thrust interval", .8f, .2f, 2f,
                "Base thrust duration, divided by attack speed.");
            CutDamage = (SyncedFloat)Tune(config, "Shieldside Cut damage", 1.5f, .1f, 30f,
                "Short guarded sword cut damage coefficient.");
            CutInterval = (SyncedFloat)Tune(config, "Shieldside Cut interval", .7f, .2f, 2f,
                "Base guarded cut duration, divided by attack speed.");
            ComboDamage = (SyncedFloat)Tune(config, "Legion Combination opening damage", 1.1f, .1f, 30f,
                "Damage coefficient for each of the first two combo strikes.");
            ComboFinisher = (SyncedFloat)Tune(config, "Legion Combination finisher damage", 2.4f, .1f, 30f,
                "Third strike damage coefficient; staggers susceptible non-boss enemies.");
            ComboDuration = (SyncedFloat)Tune(config, "Legion Combination duration", 1.25f, .5f, 4f,
                "Full three-hit combo duration, divided by attack speed.");
            CounterDamage = (SyncedFloat)Tune(config, "Shield Counter damage", 2f, .1f, 30f,
                "Bash damage coefficient, doubled after blocking during its brace.");
            CounterCooldown = (SyncedFloat)Tune(config, "Shield Counter cooldown", 5f, 1f, 60f,
                "Timed brace and bash recovery.");
            DeflectionDamage = (SyncedFloat)Tune(config, "Deflection damage", 2.5f, .1f, 30f,
                "Redirected ordinary projectile damage coefficient, attributed to Meltatix.");
            DeflectionCooldown = (SyncedFloat)Tune(config, "Deflection cooldown", 8f, 1f, 60f,
                "Brief projectile-deflection guard recovery.");
            RallyCooldown = (SyncedFloat)Tune(config, "Rally Step cooldown", 5f, 1f, 60f,
                "Movement-direction sidestep and legion regroup recovery.");
            BreachDamage = (SyncedFloat)Tune(config, "Breach damage", 2.2f, .1f, 30f,
                "Short charge damage coefficient; staggers susceptible non-boss enemies.");
            BreachCooldown = (SyncedFloat)Tune(config, "Breach cooldown", 6f, 1f, 60f,
                "Short stagger charge recovery.");
            InterposeCooldown = (SyncedFloat)Tune(config, "Interpose cooldown", 8f, 1f, 60f,
                "Ally-directed protective dash recovery.");
            PinningDamage = (SyncedFloat)Tune(config, "Pinning Pilum damage", 4f, .1f, 50f,
                "Piercing javelin damage coefficient per unique enemy.");
            PinningCooldown = (SyncedFloat)Tune(config, "Pinning Pilum cooldown", 8f, 1f, 60f,
                "Piercing, slowing javelin recovery.");
            BannerCooldown = (SyncedFloat)Tune(config, "Standard of Resolve cooldown", 20f, 3f, 120f,
                "Support banner recovery; each owner keeps one active standard.");
        }
        /// <summary>
        /// Binds every key under the Alternatives section with an AcceptableValueRange, so BepInEx
        /// keeps the value within min and max, and appends the same reminder to each description.
        /// </summary>
        private static ConfigEntry<float> Tune(ConfigFile config, string key, float value, float min,
            float max, string description)
        {
            return config.Bind("Alternatives", key, value, new ConfigDescription(
                description + " Match settings between players.", new AcceptableValueRange<float>(min, max)));
        }
    }

    internal static class AlternativeContent
    {
        internal static GameObject PinningProjectile, BannerProjectile;
        internal static BuffDef ResolveBuff, InterposeBuff;
        /// <summary>
        /// Meant to run once during content loading; a second call would register the states, buffs
        /// and projectiles again and add Stats to the hook twice.
        /// </summary>
        internal static void Build()
        {
            bool ignored;
            // Registers the ten state types so skill definitions can refer to them.
            foreach (Type type in new[] { typeof(MeasuredThrust), typeof(ShieldsideCut), typeof(LegionCombination),
                typeof(ShieldCounter), typeof(Deflection), typeof(RallyStep), typeof(Breach), typeof(Interpose),
                typeof(PinningPilum), typeof(StandardOfResolve) })
                ContentAddition.AddEntityState(type, out ignored);

            ResolveBuff = Buff("Resolve", new Color(.85f, .7f, .35f));
            InterposeBuff = Buff("Interpose", new Color(.65f, .8f, 1f));
            // Stats runs for every body on each stat recalculation; Dispose removes this
            // subscription.
            RecalculateStatsAPI.GetStatCoefficients += Stats;

            // The clone is registered for networking, since the server spawns it and clients must
            // see it.
            PinningProjectile = PrefabAPI.InstantiateClone(CombatContent.JavelinProjectile,
                "ZenlelinMeltatixPinningPilum", true);
            // Removing the single-target impact and turning the sphere into a trigger stop the
            // pilum from ending on its first enemy; PinningPilumFlight does all its hit detection
            // instead.
            UnityEngine.Object.DestroyImmediate(PinningProjectile.GetComponent<ProjectileSingleTargetImpact>());
            PinningProjectile.GetComponent<SphereCollider>().isTrigger = true;
            PinningProjectile.GetComponent<ProjectileController>().doNotPerformImpactOnCollision = true;
            PinningProjectile.AddComponent<PinningPilumFlight>();
            ContentAddition.AddProjectile(PinningProjectile);

            // The banner reuses a javelin clone as a carrier for ResolveBanner, stripped of its
            // impact, team filter and collision.
            BannerProjectile = PrefabAPI.InstantiateClone(CombatContent.JavelinProjectile,
                "ZenlelinMeltatixResolveStandard", true);
            UnityEngine.Object.DestroyImmediate(BannerProjectile.GetComponent<ProjectileSingleTargetImpact>());
            UnityEngine.Object.DestroyImmediate(BannerProjectile.GetComponent<MeltatixJavelinTeamFilter>());
            // With the collider off and the rigidbody kinematic, the standard neither collides nor
            // is moved by physics.
            BannerProjectile.GetComponent<SphereCollider>().enabled = false;
            Rigidbody body = BannerProjectile.GetComponent<Rigidbody>();
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            body.isKinematic = true;
            ProjectileController controller = BannerProjectile.GetComponent<ProjectileController>();
            controller.procCoefficient = 0f;
            controller.CanBeParried = false;
            // Procs nothing, cannot be parried and is marked as not deletable.
            controller.cannotBeDeleted = true;
            controller.doNotPerformImpactOnCollision = true;
            // A temporary object carries the ghost components; it is cloned into a prefab and then
            // destroyed, so only the clone remains.
            GameObject ghostSource = new GameObject("MeltatixStandardGhostSource");
            ghostSource.AddComponent<ProjectileGhostController>();
            MeltatixStandardVisual visual = ghostSource.AddComponent<MeltatixStandardVisual>();
            visual.Radius = AlternativeTuning.BannerRadius; visual.Lifetime = AlternativeTuning.BannerLifetime;
            // The address is cleared so that the ghost in use is the directly assigned prefab.
            controller.ghostPrefabAddress = null;
            controller.ghostPrefab = PrefabAPI.InstantiateClone(ghostSource, "ZenlelinMeltatixStandardGhost", false);
            UnityEngine.Object.DestroyImmediate(ghostSource);
            // Removing ProjectileSimple leaves the standard where it spawns instead of flying like
            // a javelin.
            UnityEngine.Object.DestroyImmediate(BannerProjectile.GetComponent<ProjectileSimple>());
            BannerProjectile.AddComponent<ResolveBanner>();
            ContentAddition.AddProjectile(BannerProjectile);
        }

        /// <summary>
        /// Both buffs are non-stacking, take the ZenlelinMeltatix name prefix and share the Sjorn
        /// secondary icon.
        /// </summary>
        private static BuffDef Buff(string suffix, Color color)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "ZenlelinMeltatix" + suffix; buff.buffColor = color; buff.canStack = false;
            buff.iconSprite = SkillIcons.Load("secondary");
            ContentAddition.AddBuffDef(buff); return buff;
        }
        /// <summary>
        /// Resolve gives 20 armor plus base regen of 1% of max health, e.g. 5 at 500 max health.
        /// Interpose gives 40 armor, so a body with both gets 60. The null checks cover calls made
        /// before Build.
        /// </summary>
        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (ResolveBuff && body.HasBuff(ResolveBuff)) { args.armorAdd += 20f; args.baseRegenAdd += body.maxHealth * .01f; }
            if (InterposeBuff && body.HasBuff(InterposeBuff)) args.armorAdd += 40f;
        }
        /// <summary>
        /// Unsubscribes the hook added in Build.
        /// </summary>
        internal static void Dispose() { RecalculateStatsAPI.GetStatCoefficients -= Stats; }
    }

    /// <summary>
    /// Server-side hit sweep for the pinning pilum, added to its prefab in Build.
    /// </summary>
    public sealed class PinningPilumFlight : MonoBehaviour
    {
        /// <summary>
        /// Health components this pilum has already tried. An entry is added before damage is
        /// dealt, so a target is tried at most once even if its hit returns false.
        /// </summary>
        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        private ProjectileController controller;
        private ProjectileDamage damage;
        private Vector3 previous;
        /// <summary>
        /// Counts every recorded target, including those whose damage call returned false.
        /// </summary>
        public int UniqueHits { get { return hit.Count; } }
        private void Start()
        {
            controller = GetComponent<ProjectileController>(); damage = GetComponent<ProjectileDamage>();
            // Starting at the spawn position makes the first tick sweep from where the pilum was
            // fired.
            previous = transform.position;
        }
        private void FixedUpdate()
        {
            // Only the server deals damage, and a hit needs a live owner body to be attributed to.
            if (!NetworkServer.active || !controller || !controller.owner) return;
            CharacterBody owner = controller.owner.GetComponent<CharacterBody>();
            if (!owner) return;
            Vector3 delta = transform.position - previous;
            float length = delta.magnitude;
            // When movement is near zero, the code keeps the facing direction and skips the
            // terrain cast, so the capsule shrinks to a sphere at the current position.
            Vector3 direction = length > 0.001f ? delta / length : transform.forward;
            RaycastHit terrainHit = default(RaycastHit);
            // A 0.2-radius sphere cast along this tick's path looks for terrain. On a hit, the
            // sweep ends at the hit distance, so enemies beyond the wall are not struck.
            bool clipped = length > .001f && Physics.SphereCast(previous, .2f, direction, out terrainHit,
                length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            Vector3 end = clipped ? previous + direction * Mathf.Max(0f, terrainHit.distance)
                : transform.position;
            // Gathers hurtbox colliders, triggers included, within a 0.28-radius capsule along the
            // swept segment.
            foreach (Collider collider in Physics.OverlapCapsule(previous, end, .28f,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = collider.GetComponent<HurtBox>();
                CharacterBody target = box && box.healthComponent ? box.healthComponent.body : null;
                if (!AlternativeCombat.Enemy(owner, target) || hit.Contains(target.healthComponent)) continue;
                // The hit point is the collider surface nearest to what ShieldCharge.ClosestPoint
                // returns for the segment and the collider's bounds center.
                Vector3 point = collider.ClosestPoint(ShieldCharge.ClosestPoint(previous, end, collider.bounds.center));
                // Skips targets whose hit point is hidden behind terrain as seen from the tick's
                // start position.
                if (Physics.Linecast(previous, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                hit.Add(target.healthComponent);
                if (AlternativeCombat.Hit(owner, target, gameObject, damage.damage, 1f, point,
                    direction * damage.force, damage.crit))
                {
                    // A successful hit slows the target for PinningSlowDuration seconds and, if
                    // the owner has a ShieldController, adds one to its PinningHits.
                    target.AddTimedBuff(RoR2Content.Buffs.Slow50, AlternativeTuning.PinningSlowDuration);
                    ShieldController shield = owner.GetComponent<ShieldController>();
                    if (shield) shield.PinningHits++;
                }
            }
            // previous is updated before a possible destroy, so the next tick sweeps only new
            // ground.
            previous = transform.position;
            if (clipped)
            {
                // A terrain hit emits impact feedback and removes the pilum on the server.
                MeltatixImpactFeedback.Emit(terrainHit.point, direction, terrainHit.collider, true);
                NetworkServer.Destroy(gameObject);
            }
        }
    }
}
