// Stand-in for the game's attacks: a bullet (a thick ray), a blast (a sphere) and an overlap (a melee swing's hit boxes).
// Each finds what it touches among the hurt boxes and bodies by distance and hands the victims of other teams a DamageInfo.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>Whether an attack may hit its own attacker; here an attack never does.</summary>
    public enum AttackerFiltering
    {
        Default,
        NeverHitSelf
    }

    internal static class AttackRules
    {
        /// <summary>Whether an attacker of the given team may hurt the victim: never an ally, never itself.</summary>
        internal static bool MayHurt(TeamIndex attackerTeam, GameObject attacker, HealthComponent victim)
        {
            if (!victim || !victim.alive || (attacker && victim.gameObject == attacker))
                return false;
            TeamIndex victimTeam = TeamComponent.GetObjectTeam(victim.gameObject);
            return attackerTeam == TeamIndex.None || victimTeam == TeamIndex.None || attackerTeam != victimTeam;
        }

        /// <summary>Deals the hit and lets the global on-hit rules see it.</summary>
        internal static void Deal(DamageInfo damageInfo, HealthComponent victim)
        {
            victim.TakeDamage(damageInfo);
            GlobalEventManager manager = GlobalEventManager.instance;
            if (manager && !damageInfo.rejected)
            {
                manager.OnHitEnemy(damageInfo, victim.gameObject);
                manager.OnHitAll(damageInfo, victim.gameObject);
            }
        }
    }

    /// <summary>One or more bullets from origin along aimVector (spread within min/max degrees), each a ray of the given radius.</summary>
    public partial class BulletAttack
    {
        public enum FalloffModel
        {
            None,
            DefaultBullet,
            Buckshot
        }

        /// <summary>What a bullet touched: a hurt box, or the world when hitHurtBox is null.</summary>
        public partial struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            internal GameObject entityObject;

            public HurtBox hurtBox => hitHurtBox;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector = Vector3.forward;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        public float damage = 1f;
        public float force;
        public float procCoefficient = 1f;
        public bool isCrit;
        public float radius;
        public float maxDistance = 200f;
        public bool smartCollision;
        public LayerMask stopperMask = LayerIndex.world.mask;
        public LayerMask hitMask = (LayerMask)(LayerIndex.world.mask.value | LayerIndex.entityPrecise.mask.value);
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.Ignore;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public HitCallback hitCallback = DefaultHitCallback;

        public void Fire()
        {
            for (uint i = 0; i < bulletCount; i++)
                FireSingle(Spread(aimVector.normalized));
        }

        Vector3 Spread(Vector3 direction)
        {
            if (maxSpread <= 0f)
                return direction;
            float angle = Util.RandomRange(minSpread, maxSpread);
            Vector3 side = Vector3.Cross(direction, Mathf.Abs(direction.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            side = Quaternion.AngleAxis(Util.RandomRange(0f, 360f), direction) * side;
            return Quaternion.AngleAxis(angle, side) * direction;
        }

        void FireSingle(Vector3 direction)
        {
            var hits = new List<BulletHit>();
            foreach (CombatTargets.Target target in CombatTargets.All())
            {
                if (!CombatTargets.InMask(target, hitMask) || (owner && target.health.gameObject == owner))
                    continue;
                if (!CombatTargets.RayHit(target, origin, direction, maxDistance, radius, out float distance, out Vector3 point))
                    continue;
                hits.Add(new BulletHit
                {
                    direction = direction,
                    point = point,
                    distance = Mathf.Max(0f, distance),
                    collider = target.collider,
                    hitHurtBox = target.hurtBox,
                    entityObject = target.health.gameObject
                });
            }
            LayerMask worldMask = (hitMask.value | stopperMask.value) & ~LayerIndex.entityPrecise.mask.value;
            foreach (RaycastHit worldHit in Physics.RaycastAll(origin, direction, maxDistance, worldMask.value, queryTriggerInteraction))
            {
                if (!worldHit.collider || worldHit.collider.GetComponent<HurtBox>() || (owner && worldHit.collider.transform.IsChildOf(owner.transform)))
                    continue;
                hits.Add(new BulletHit { direction = direction, point = worldHit.point, distance = worldHit.distance, collider = worldHit.collider, entityObject = worldHit.collider.gameObject });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            var struck = new HashSet<HealthComponent>();
            foreach (BulletHit found in hits)
            {
                BulletHit hit = found;
                HealthComponent health = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : hit.entityObject ? hit.entityObject.GetComponent<HealthComponent>() : null;
                if (health && !struck.Add(health))
                    continue;
                hitCallback?.Invoke(this, ref hit);
                int layer = hit.hitHurtBox ? hit.hitHurtBox.gameObject.layer : hit.collider ? hit.collider.gameObject.layer : LayerIndex.entityPrecise.intVal;
                if ((stopperMask.value & (1 << layer)) != 0)
                    break;
            }
        }

        /// <summary>The share of damage left at a distance: none lost without falloff; bullets fade to half from 25 m to 60 m, buckshot to a quarter from 7 m to 25 m.</summary>
        float FalloffFactor(float distance)
        {
            switch (falloffModel)
            {
                case FalloffModel.DefaultBullet:
                    return 0.5f + 0.5f * Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance));
                case FalloffModel.Buckshot:
                    return 0.25f + 0.75f * Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, distance));
                default:
                    return 1f;
            }
        }

        /// <summary>Damages the health behind a hurt box the bullet touched, if it is not on the owner's team; true when something was hit.</summary>
        public static bool DefaultHitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            HurtBox hurtBox = hitInfo.hitHurtBox;
            HealthComponent victim = hurtBox ? hurtBox.healthComponent : hitInfo.entityObject ? hitInfo.entityObject.GetComponent<HealthComponent>() : null;
            if (!victim)
                return hitInfo.collider;
            if (!AttackRules.MayHurt(TeamComponent.GetObjectTeam(bulletAttack.owner), bulletAttack.owner, victim))
                return true;
            DamageInfo damageInfo = new DamageInfo
            {
                attacker = bulletAttack.owner,
                inflictor = bulletAttack.weapon,
                damage = bulletAttack.damage * bulletAttack.FalloffFactor(hitInfo.distance),
                crit = bulletAttack.isCrit,
                position = hitInfo.point,
                force = hitInfo.direction * bulletAttack.force,
                procCoefficient = bulletAttack.procCoefficient,
                procChainMask = bulletAttack.procChainMask,
                damageType = bulletAttack.damageType,
                damageColorIndex = bulletAttack.damageColorIndex,
                inflictedHurtbox = hurtBox
            };
            R2API.DamageAPI.CopyModdedDamageTypes(bulletAttack, damageInfo);
            AttackRules.Deal(damageInfo, victim);
            return true;
        }
    }

    /// <summary>A sphere of damage around a position; each victim is hit once, at its nearest point, with falloff by distance.</summary>
    public partial class BlastAttack
    {
        public enum FalloffModel
        {
            None,
            Linear,
            SweetSpot
        }

        public partial struct Result
        {
            /// <summary>
            /// In this stub the result carries only the number of victims hit, unlike the game's
            /// BlastAttack result, which also lists the points that were hit.
            /// </summary>
            public int hitCount;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        public Result Fire()
        {
            var nearest = new Dictionary<HealthComponent, (Vector3 point, HurtBox hurtBox)>();
            foreach (CombatTargets.Target target in CombatTargets.All())
            {
                Vector3 point = CombatTargets.ClosestPoint(target, position);
                if ((point - position).magnitude > radius || !AttackRules.MayHurt(teamIndex, attacker, target.health))
                    continue;
                if (!nearest.TryGetValue(target.health, out var known) || (point - position).sqrMagnitude < (known.point - position).sqrMagnitude)
                    nearest[target.health] = (point, target.hurtBox);
            }
            int hitCount = 0;
            foreach (var pair in nearest)
            {
                Vector3 at = pair.Value.point;
                float distance = (at - position).magnitude;
                float factor = Falloff(distance);
                Vector3 away = at - position;
                Vector3 push = (away.sqrMagnitude > 0f ? away.normalized : Vector3.up) * baseForce * factor + bonusForce;
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * factor,
                    crit = crit,
                    position = at,
                    force = push,
                    procCoefficient = procCoefficient,
                    procChainMask = procChainMask,
                    damageType = new DamageTypeCombo(damageType.damageType | DamageType.AOE),
                    damageColorIndex = damageColorIndex,
                    inflictedHurtbox = pair.Value.hurtBox
                };
                R2API.DamageAPI.CopyModdedDamageTypes(this, damageInfo);
                AttackRules.Deal(damageInfo, pair.Key);
                if (impactEffect != EffectIndex.Invalid)
                    EffectManager.SpawnEffect(impactEffect, new EffectData { origin = at }, true);
                hitCount++;
            }
            return new Result { hitCount = hitCount };
        }

        /// <summary>Linear: full at the centre down to none at the edge; sweet spot: full within a quarter of the radius, a quarter beyond.</summary>
        float Falloff(float distance)
        {
            float fraction = radius > 0f ? Mathf.Clamp01(distance / radius) : 0f;
            switch (falloffModel)
            {
                case FalloffModel.Linear:
                    return 1f - fraction;
                case FalloffModel.SweetSpot:
                    return fraction <= 0.25f ? 1f : 0.25f;
                default:
                    return 1f;
            }
        }
    }

    /// <summary>
    /// A melee swing: everything of another team that overlaps a box of the hit box group is hit once per attack (Fire may be
    /// called every step; a victim already hit is skipped), up to maximumOverlapTargets victims.
    /// </summary>
    public partial class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public HitBoxGroup hitBoxGroup;
        public float damage = 1f;
        public bool isCrit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public GameObject hitEffectPrefab;
        public float pushAwayForce;
        public Vector3 forceVector;
        public int maximumOverlapTargets = 100;
        /// <summary>Asked about each hurt box before it is hit; a body without hurt boxes is not asked.</summary>
        public Func<HurtBox, bool> filterCallback;

        readonly HashSet<HealthComponent> ignoredHealthComponents = new HashSet<HealthComponent>();


        public bool Fire()
        {
            if (!hitBoxGroup)
                return false;
            var victims = new Dictionary<HealthComponent, (Vector3 point, HurtBox hurtBox)>();
            foreach (CombatTargets.Target target in CombatTargets.All())
            {
                if (victims.Count + ignoredHealthComponents.Count >= maximumOverlapTargets && !victims.ContainsKey(target.health))
                    break;
                if (ignoredHealthComponents.Contains(target.health) || victims.ContainsKey(target.health))
                    continue;
                if (!AttackRules.MayHurt(teamIndex, attacker, target.health))
                    continue;
                if (target.hurtBox && filterCallback != null && !filterCallback(target.hurtBox))
                    continue;
                foreach (HitBox hitBox in hitBoxGroup.hitBoxes)
                    if (hitBox && hitBox.gameObject.activeInHierarchy && Overlaps(hitBox.transform, target, out Vector3 point))
                    {
                        victims[target.health] = (point, target.hurtBox);
                        break;
                    }
            }
            foreach (var pair in victims)
            {
                ignoredHealthComponents.Add(pair.Key);
                Vector3 at = pair.Value.point;
                Vector3 away = pair.Key.transform.position - (attacker ? attacker.transform.position : at);
                away.y = 0f;
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = damage,
                    crit = isCrit,
                    position = at,
                    force = forceVector + (away.sqrMagnitude > 0f ? away.normalized : Vector3.zero) * pushAwayForce,
                    procCoefficient = procCoefficient,
                    procChainMask = procChainMask,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    inflictedHurtbox = pair.Value.hurtBox
                };
                R2API.DamageAPI.CopyModdedDamageTypes(this, damageInfo);
                AttackRules.Deal(damageInfo, pair.Key);
                if (hitEffectPrefab)
                    EffectManager.SimpleEffect(hitEffectPrefab, at, Quaternion.identity, true);
            }
            return victims.Count > 0;
        }

        /// <summary>Whether the target touches the box, found by projecting back and forth between the two convex shapes.</summary>
        static bool Overlaps(Transform box, CombatTargets.Target target, out Vector3 point)
        {
            Vector3 inBox = box.position;
            point = CombatTargets.ClosestPoint(target, inBox);
            for (int i = 0; i < 8; i++)
            {
                inBox = CombatTargets.ClosestPointInBox(box, point);
                point = CombatTargets.ClosestPoint(target, inBox);
            }
            return (point - inBox).sqrMagnitude <= 0.0001f;
        }
    }
}
