/*
 * Server-side helpers pick living enemies, sweep a capsule of melee damage and pick the best ally
 * along an aim ray, while tuning binds the combat config values and content setup registers the
 * sword, shield, charge and javelin states, a riposte buff and a javelin projectile. Melee turns
 * the aim direction into a capsule and hands it to Sweep, which calls Hit once per newly struck
 * enemy; Hit raises the global on-hit events and impact feedback itself. CombatTuning.Bind has to
 * run before CombatContent.Build, because BuildJavelin reads the bound javelin speed. Dispose
 * undoes the installs that Build made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using Zenlelin.Pantheon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using LogLevel = BepInEx.Logging.LogLevel;

namespace Zenlelin.Meltatix
{
    internal static class AlternativeCombat
    {
        /// <summary>
        /// A target counts only when both bodies and their team components exist, the target is
        /// alive and not the owner, and its team is neither the owner's nor Neutral; null checks
        /// come first, so callers may pass a null target.
        /// </summary>
        internal static bool Enemy(CharacterBody owner, CharacterBody target) =>
            owner && target && target != owner && target.healthComponent && target.healthComponent.alive && target.teamComponent && owner.teamComponent && target.teamComponent.teamIndex != owner.teamComponent.teamIndex && target.teamComponent.teamIndex != TeamIndex.Neutral;

        /// <summary>
        /// The capsule segment stops radius short of reach, so its rounded far end lands at reach:
        /// reach 4 and radius 1.5 give a 2.5 m segment whose tip is 4 m out. When reach is smaller
        /// than radius the segment collapses to a sphere at the core.
        /// </summary>
        internal static int Melee(CharacterBody owner, float coefficient, float proc, float reach, float radius, float stagger = 0f, float push = 250f, int maxTargets = int.MaxValue)
        {
            Vector3 normalized = owner.inputBank.aimDirection.normalized;
            return Sweep(owner, owner.corePosition, owner.corePosition + normalized * Mathf.Max(0f, reach - radius), normalized, radius, coefficient, proc, new HashSet<HealthComponent>(), stagger, push, maxTargets);
        }

        /// <summary>
        /// The hit set belongs to the caller and may be shared across several calls, so each health
        /// component takes damage at most once per set. The returned count includes only hits that
        /// were not rejected.
        /// </summary>
        internal static int Sweep(CharacterBody owner, Vector3 from, Vector3 to, Vector3 direction, float radius, float coefficient, float proc, HashSet<HealthComponent> hit, float stagger, float push = 250f, int maxTargets = int.MaxValue)
        {
            // Damage is applied by the server only, so clients always get 0.
            if (!NetworkServer.active) return 0;
            var count = 0;
            // Crit is rolled once per sweep, so every target in one swing is either critted or
            // not.
            var crit = Util.CheckRoll(owner.crit, owner.master);
            // Colliders are sorted by how close their bounds are to the start point, so when
            // maxTargets cuts the loop short the nearest enemies are the ones hit.
            foreach (Collider collider in Physics.OverlapCapsule(from, to, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).OrderBy(c => (c.bounds.ClosestPoint(from) - from).sqrMagnitude))
            {
                var hurtbox = collider.GetComponent<HurtBox>();
                var target = hurtbox && hurtbox.healthComponent ? hurtbox.healthComponent.body : null;
                // Every hurtbox of an already struck body is skipped through its shared health
                // component.
                if (!Enemy(owner, target) || hit.Contains(target.healthComponent)) continue;
                var radiusPoint = collider.ClosestPoint(ShieldCharge.ClosestPoint(from, to, collider.bounds.center));
                // Targets lying clearly behind the start point (dot below -0.2 against direction)
                // and targets cut off by world geometry are ignored.
                if (Vector3.Dot(radiusPoint - from, direction) < -0.2f || Physics.Linecast(from, radiusPoint, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // The target goes into the set before damage is dealt, so a rejected hit still
                // uses up that target for this set and still counts toward maxTargets.
                hit.Add(target.healthComponent);
                // Knockback is mostly forward with a small lift: with push 250 the force is
                // direction*250 plus 20 upward.
                if (Hit(owner, target, owner.gameObject, owner.damage * coefficient, proc, radiusPoint, direction * push + Vector3.up * (push * 0.08f), crit))
                {
                    count++;
                    // Stagger is never applied to bosses or champions, or to bodies whose
                    // SetStateOnHurt forbids stuns.
                    if (stagger > 0f && !target.isBoss && !target.isChampion)
                    {
                        var stunner = target.GetComponent<SetStateOnHurt>();
                        if (stunner && stunner.canBeStunned) stunner.SetStun(stagger);
                    }
                }
                // hit.Count includes entries from earlier calls that shared the set, so this limit
                // covers all of them together.
                if (hit.Count >= maxTargets) break;
            }
            return count;
        }

        /// <summary>
        /// Hit deals one generic, non-DoT hit through the target's HealthComponent and returns true
        /// only when the server applied it.
        /// </summary>
        internal static bool Hit(CharacterBody owner, CharacterBody target, GameObject inflictor, float damage, float proc, Vector3 point, Vector3 force, bool crit)
        {
            if (!NetworkServer.active || !Enemy(owner, target)) return false;
            var info = new DamageInfo
            {
                attacker = owner.gameObject,
                inflictor = inflictor,
                damage = damage,
                crit = crit,
                procCoefficient = proc,
                position = point,
                force = force,
                damageType = DamageType.Generic,
                dotIndex = DotController.DotIndex.None
            };
            target.healthComponent.TakeDamage(info);
            // A rejected hit, for example a blocked one, returns before any on-hit events or
            // feedback.
            if (info.rejected) return false;
            // TakeDamage does not raise these global events by itself, so they are raised here for
            // item procs and other on-hit effects to respond to this damage.
            GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
            GlobalEventManager.instance.OnHitAll(info, target.gameObject);
            MeltatixImpactFeedback.Emit(point, force, target.mainHurtBox ? target.mainHurtBox.collider : null, false);
            return true;
        }

        /// <summary>
        /// FindAlly returns the living teammate, other than the owner, that lies within range,
        /// within the aim cone and in line of sight and has the lowest score, or null if none does.
        /// Only aim.direction is used; distances and the cone are measured from the owner's core.
        /// </summary>
        internal static CharacterBody FindAlly(CharacterBody owner, Ray aim, float range)
        {
            CharacterBody selected = null;
            var fit = float.PositiveInfinity;
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex))
            {
                var body = member ? member.GetComponent<CharacterBody>() : null;
                if (!body || body == owner || !body.healthComponent || !body.healthComponent.alive) continue;
                Vector3 toBody = body.corePosition - owner.corePosition;
                float distance = toBody.magnitude;
                float angle = Vector3.Dot(aim.direction.normalized, toBody.normalized);
                // A dot of at least 0.7 keeps allies within about 45.6 degrees of the aim
                // direction.
                if (distance > range || angle < 0.7f || Physics.Linecast(owner.corePosition, body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Each point of angle error weighs as much as 100 m: an ally 10 m away at dot 0.95
                // scores 15 and beats one 4 m away at dot 0.8, which scores 24.
                var score = (1f - angle) * 100f + distance;
                // A strict comparison means an equal score keeps the earlier ally.
                if (score >= fit) continue;
                selected = body;
                fit = score;
            }
            return selected;
        }
    }

    /// <summary>
    /// Holds the configurable combat numbers that the skill states and content setup read.
    /// </summary>
    internal static class CombatTuning
    {
        internal static SyncedFloat SwordDamage;
        internal static SyncedFloat SwordInterval;
        internal static SyncedFloat ShieldCooldown;
        internal static SyncedFloat GuardMovePenalty;
        internal static SyncedFloat PerfectGuardWindow;
        internal static SyncedFloat RiposteMultiplier;
        internal static SyncedFloat ChargeDamage;
        internal static SyncedFloat ChargeCooldown;
        internal static SyncedFloat ChargeSpeed;
        internal static SyncedFloat ChargeDuration;
        internal static SyncedFloat JavelinDamage;
        internal static SyncedFloat JavelinCooldown;
        internal static SyncedFloat JavelinSpeed;

        /// <summary>
        /// Each entry is bound under the Combat section with a clamped range before being converted
        /// to SyncedFloat, and then the alternative tuning is bound from the same file.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            SwordDamage = (SyncedFloat)Tune(config, "Sword damage coefficient", 2.4f, 0.1f, 30f, "Damage of each sword swing. 2.4 means 240%.");
            SwordInterval = (SyncedFloat)Tune(config, "Sword swing interval", 0.65f, 0.2f, 2f, "Base interval in seconds; attack speed shortens this interval.");
            ShieldCooldown = (SyncedFloat)Tune(config, "Shield recovery", 0.8f, 0.1f, 10f, "Recovery after lowering the shield.");
            GuardMovePenalty = (SyncedFloat)Tune(config, "Shield movement penalty", 0.45f, 0f, 0.9f, "Fraction of walking speed lost while guarding.");
            PerfectGuardWindow = (SyncedFloat)Tune(config, "Perfect guard window", 0.25f, 0.05f, 0.5f, "A frontal block during this opening window prepares one riposte.");
            RiposteMultiplier = (SyncedFloat)Tune(config, "Riposte damage multiplier", 2f, 1f, 5f, "Multiplier for the next sword swing after a perfect guard. Expires after 6 seconds.");
            ChargeDamage = (SyncedFloat)Tune(config, "Charge damage coefficient", 3f, 0.1f, 30f, "Damage to each enemy, at most once per charge.");
            ChargeCooldown = (SyncedFloat)Tune(config, "Charge cooldown", 7f, 1f, 60f, "Charge recovery in seconds.");
            ChargeSpeed = (SyncedFloat)Tune(config, "Charge speed", 24f, 8f, 40f, "Base charge speed in meters per second. Movement speed bonuses also apply.");
            ChargeDuration = (SyncedFloat)Tune(config, "Charge duration", 0.65f, 0.2f, 1.5f, "Maximum charge duration; solid terrain stops the charge early.");
            JavelinDamage = (SyncedFloat)Tune(config, "Javelin damage coefficient", 5f, 0.1f, 50f, "Single-target javelin damage.");
            JavelinCooldown = (SyncedFloat)Tune(config, "Javelin cooldown", 6f, 1f, 60f, "Javelin recovery in seconds.");
            JavelinSpeed = (SyncedFloat)Tune(config, "Javelin speed", 80f, 20f, 140f, "Javelin speed in meters per second.");
            AlternativeTuning.Bind(config);
        }

        /// <summary>
        /// Every description gets a note to match settings between players, and
        /// AcceptableValueRange keeps each value between min and max.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> Tune(BepInEx.Configuration.ConfigFile config, string name, float value, float min, float max, string description) =>
            config.Bind("Combat", name, value, new BepInEx.Configuration.ConfigDescription(description + " Match settings between players.", new BepInEx.Configuration.AcceptableValueRange<float>(min, max)));
    }

    /// <summary>
    /// Builds and registers the shared combat content and keeps references to the javelin prefab,
    /// the sword hit effect and the riposte buff.
    /// </summary>
    internal static class CombatContent
    {
        internal static GameObject JavelinProjectile;
        internal static GameObject SwordHit;
        internal static BuffDef RiposteBuff;

        internal static void Build()
        {
            // The four skill states are registered so the networked state machine can create them.
            foreach (var type in new[] { typeof(SwordSwing), typeof(ShieldGuard), typeof(ShieldCharge), typeof(JavelinThrow) })
                ContentAddition.AddEntityState(type, out _);
            SwordHit = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/HitsparkMercSword");
            MeltatixImpactFeedback.Build();
            // The body prefab gets at most one ShieldController, even if Build runs more than
            // once.
            if (!Content.Body.GetComponent<ShieldController>()) Content.Body.AddComponent<ShieldController>();
            RiposteBuff = ScriptableObject.CreateInstance<BuffDef>();
            RiposteBuff.name = "ZenlelinMeltatixRiposte";
            RiposteBuff.buffColor = new Color(1f, 0.77f, 0.3f);
            RiposteBuff.canStack = false;
            RiposteBuff.isDebuff = false;
            RiposteBuff.iconSprite = SkillIcons.Load("secondary");
            ContentAddition.AddBuffDef(RiposteBuff);
            // The javelin is built after the riposte buff and before the alternative content and
            // the ShieldController install.
            BuildJavelin();
            AlternativeContent.Build();
            ShieldController.Install();
        }

        /// <summary>
        /// Removes in roughly reverse order what Build installed; the registered prefabs and buff
        /// stay in place.
        /// </summary>
        internal static void Dispose()
        {
            ShieldController.Uninstall();
            AlternativeContent.Dispose();
            MeltatixImpactFeedback.Dispose();
        }

        private static void BuildJavelin()
        {
            // The clone is registered as a networked prefab (last argument true), so the server
            // can spawn it on clients.
            JavelinProjectile = PrefabAPI.InstantiateClone(Content.Load<GameObject>("RoR2/DLC1/VoidMegaCrab/MegaCrabBlackCannonProjectile.prefab"), "ZenlelinMeltatixJavelin", true);
            // Removing the explode-on-impact component and the megacrab controller leaves the
            // clone as a plain straight-flying body.
            foreach (var behaviour in JavelinProjectile.GetComponents<MonoBehaviour>())
                if (behaviour is ProjectileImpactExplosion || behaviour.GetType().Name == "MegacrabProjectileController")
                    UnityEngine.Object.DestroyImmediate(behaviour);
            var controller = JavelinProjectile.GetComponent<ProjectileController>();
            controller.allowPrediction = false;
            controller.procCoefficient = 1f;
            // The address is cleared and the locally built ghost is assigned instead.
            controller.ghostPrefabAddress = null;
            controller.ghostPrefab = BuildGhost();
            controller.startSound = "";
            JavelinProjectile.GetComponent<ProjectileDamage>().damageType = DamageType.Generic;
            var simple = JavelinProjectile.GetComponent<ProjectileSimple>();
            // The speed is read once here, so the prefab keeps the value bound at build time.
            simple.desiredForwardSpeed = CombatTuning.JavelinSpeed.Value;
            simple.lifetime = 5f;
            simple.updateAfterFiring = true;
            simple.enableVelocityOverLifetime = false;
            simple.oscillate = false;
            simple.lifetimeExpiredEffect = null;
            var collider = JavelinProjectile.GetComponent<SphereCollider>();
            collider.radius = 0.2f;
            // A solid collider with continuous dynamic detection keeps the fast projectile from
            // passing through thin targets between physics steps.
            collider.isTrigger = false;
            var body = JavelinProjectile.GetComponent<Rigidbody>();
            body.useGravity = false;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // A single-target impact damages one struck body and is destroyed on hitting terrain.
            var impact = JavelinProjectile.AddComponent<ProjectileSingleTargetImpact>();
            impact.destroyOnWorld = true;
            impact.destroyWhenNotAlive = true;
            impact.impactEffect = null;
            // The team filter stops the javelin from colliding with the thrower's own team.
            JavelinProjectile.AddComponent<MeltatixJavelinTeamFilter>();
            ContentAddition.AddProjectile(JavelinProjectile);
        }

        /// <summary>
        /// A temporary host carries the ghost components, is copied into a non-networked prefab and
        /// then destroyed so no stray object stays in the scene.
        /// </summary>
        private static GameObject BuildGhost()
        {
            var host = new GameObject("MeltatixJavelinGhostSource");
            host.AddComponent<ProjectileGhostController>();
            host.AddComponent<MeltatixJavelinVisual>();
            host.AddComponent<MeltatixProjectileTrail>();
            var ghost = PrefabAPI.InstantiateClone(host, "ZenlelinMeltatixJavelinGhost", false);
            UnityEngine.Object.DestroyImmediate(host);
            return ghost;
        }
    }
}
