// Stand-in for the game's projectiles: fired from a prefab by ProjectileManager, moved by ProjectileSimple (straight along
// their forward; no physics engine), and checked each step for the first enemy or world collider along their path, which
// their impact behaviours (explosion, single-target hit, sticking) then handle.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    /// <summary>What a projectile ran into: the collider (null for a body without one) and where.</summary>
    public partial struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    /// <summary>How to fire a projectile.</summary>
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public bool useSpeedOverride;
        /// <summary>The game's fuse override; no fuse time can be given here, so it changes nothing.</summary>
        public bool useFuseOverride;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DamageTypeCombo? damageTypeOverride;

        float _speedOverride;

        /// <summary>Setting a speed override also turns it on.</summary>
        public float speedOverride
        {
            get => _speedOverride;
            set
            {
                _speedOverride = value;
                useSpeedOverride = true;
            }
        }
    }

    /// <summary>Makes projectiles from their prefabs with the owner's team, damage and target.</summary>
    public partial class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager current;

        /// <summary>The one projectile manager; made on first use when nothing has made it yet.</summary>
        public static ProjectileManager instance
        {
            get
            {
                if (!current)
                    current = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
                return current;
            }
        }

        void Awake()
        {
            if (!current)
                current = this;
        }

        void OnDestroy()
        {
            if (current == this)
                current = null;
        }

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f)
        {
            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = position,
                rotation = rotation,
                owner = owner,
                damage = damage,
                force = force,
                crit = crit,
                damageColorIndex = damageColorIndex,
                target = target
            };
            if (speedOverride >= 0f)
                info.speedOverride = speedOverride;
            FireProjectile(info);
        }

        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            // In this stub the projectile is always spawned at once, whoever calls. In the game
            // only the server spawns it, and a client sends its request to the server instead.
            FireProjectileImmediateServer(fireProjectileInfo);
        }

        /// <summary>Spawns the projectile now and gives it back; on this one host the client's prediction and fast-forward have nothing to do.</summary>
        public GameObject FireProjectileImmediateServer(FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner = null, ushort predictionId = 0, double fastForwardTime = 0.0)
        {
            if (!fireProjectileInfo.projectilePrefab)
                return null;
            GameObject instance = Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = instance.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.Networkowner = fireProjectileInfo.owner;
                controller.procChainMask = fireProjectileInfo.procChainMask;
                controller.clientAuthorityOwner = clientAuthorityOwner;
            }
            TeamFilter teamFilter = instance.GetComponent<TeamFilter>();
            if (teamFilter)
                teamFilter.teamIndex = TeamComponent.GetObjectTeam(fireProjectileInfo.owner);
            ProjectileDamage damage = instance.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = fireProjectileInfo.damage;
                damage.force = fireProjectileInfo.force;
                damage.crit = fireProjectileInfo.crit;
                damage.damageColorIndex = fireProjectileInfo.damageColorIndex;
                if (fireProjectileInfo.damageTypeOverride.HasValue)
                    damage.damageType = fireProjectileInfo.damageTypeOverride.Value;
            }
            ProjectileSimple simple = instance.GetComponent<ProjectileSimple>();
            if (simple && fireProjectileInfo.useSpeedOverride)
                simple.desiredForwardSpeed = fireProjectileInfo.speedOverride;
            ProjectileTargetComponent targetComponent = instance.GetComponent<ProjectileTargetComponent>();
            if (targetComponent && fireProjectileInfo.target)
                targetComponent.target = fireProjectileInfo.target.transform;
            return instance;
        }
    }

    /// <summary>
    /// A projectile's owner and team. Each step it looks along the path it moved for the first collider or enemy it meets
    /// and tells its impact behaviours; on start (PreStartClient) it makes its ghost and plays its start sound.
    /// </summary>
    public partial class ProjectileController : NetworkBehaviour
    {
        /// <summary>How far from its path a projectile without a collider of its own touches things.</summary>
        const float DefaultRadius = 0.1f;

        public GameObject owner;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public GameObject ghostPrefab;
        public string ghostPrefabAddress;
        public ProjectileGhostController ghost;
        public bool allowPrediction = true;
        public bool isPrediction;
        public bool cannotBeDeleted;
        public bool CanBeParried = true;
        public bool doNotPerformImpactOnCollision;
        public string startSound;
        public NetworkConnection clientAuthorityOwner;

        [SerializeField]
        LoopSoundDef flightSoundLoop;
        [NonSerialized]
        Vector3 lastPosition;
        [NonSerialized]
        readonly HashSet<HealthComponent> touched = new HashSet<HealthComponent>();

        public GameObject Networkowner
        {
            get => owner;
            // The setter only stores the field. The weaver-made Network property of UNet that this
            // imitates also marks the sync var dirty, so the new owner reaches clients.
            set => owner = value;
        }

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        void OnEnable()
        {
            InstanceTracker.Add(this);
        }

        void OnDisable()
        {
            InstanceTracker.Remove(this);
        }

        void Start()
        {
            lastPosition = transform.position;
            PreStartClient();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreStartClient()
        {
            if (ghostPrefab && !ghost)
            {
                GameObject instance = Instantiate(ghostPrefab, transform.position, transform.rotation);
                ghost = instance.GetComponent<ProjectileGhostController>();
                if (!ghost)
                    ghost = instance.AddComponent<ProjectileGhostController>();
                ghost.projectileTransform = transform;
            }
            Util.PlaySound(startSound, gameObject);
        }

        void FixedUpdate()
        {
            Vector3 from = lastPosition;
            lastPosition = transform.position;
            if (!doNotPerformImpactOnCollision)
                CheckPath(from, transform.position);
        }

        float Radius()
        {
            SphereCollider sphere = GetComponent<SphereCollider>();
            if (sphere)
                return sphere.radius * Mathf.Max(transform.lossyScale.x, Mathf.Max(transform.lossyScale.y, transform.lossyScale.z));
            CapsuleCollider capsule = GetComponent<CapsuleCollider>();
            if (capsule)
                return capsule.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
            return DefaultRadius;
        }

        void CheckPath(Vector3 from, Vector3 to)
        {
            Vector3 step = to - from;
            float length = step.magnitude;
            Vector3 direction = length > 0f ? step / length : transform.forward;
            float radius = Radius();
            TeamIndex team = teamFilter ? teamFilter.teamIndex : TeamComponent.GetObjectTeam(owner);
            bool found = false;
            float nearest = float.MaxValue;
            ProjectileImpactInfo impact = default;
            HealthComponent victim = null;
            foreach (CombatTargets.Target target in CombatTargets.All())
            {
                if (touched.Contains(target.health) || !AttackRules.MayHurt(team, owner, target.health))
                    continue;
                if (!CombatTargets.RayHit(target, from, direction, length, radius, out float distance, out Vector3 point) || distance >= nearest)
                    continue;
                found = true;
                nearest = distance;
                victim = target.health;
                impact = new ProjectileImpactInfo { collider = target.collider, estimatedPointOfImpact = point };
            }
            if (length > 0f && Physics.Raycast(from, direction, out RaycastHit worldHit, length + radius, LayerIndex.world.mask.value, QueryTriggerInteraction.Ignore)
                && worldHit.distance < nearest && !worldHit.collider.transform.IsChildOf(transform))
            {
                found = true;
                victim = null;
                impact = new ProjectileImpactInfo { collider = worldHit.collider, estimatedPointOfImpact = worldHit.point };
            }
            if (!found)
                return;
            if (victim)
                touched.Add(victim);
            foreach (IProjectileImpactBehavior behavior in GetComponents<IProjectileImpactBehavior>())
                behavior.OnProjectileImpact(impact);
        }

        /// <summary>The health behind what an impact touched: the hurt box's, else the collider's body, else the nearest body at that point.</summary>
        internal static HealthComponent VictimOf(ProjectileImpactInfo impactInfo)
        {
            Collider collider = impactInfo.collider;
            if (collider)
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                if (hurtBox)
                    return hurtBox.healthComponent;
                return collider.GetComponentInParent<HealthComponent>();
            }
            HealthComponent best = null;
            float bestDistance = float.MaxValue;
            foreach (CombatTargets.Target target in CombatTargets.All())
            {
                float distance = CombatTargets.Distance(target, impactInfo.estimatedPointOfImpact);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = target.health;
                }
            }
            return bestDistance <= 0.01f ? best : null;
        }
    }

    /// <summary>The damage a projectile deals.</summary>
    public partial class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    /// <summary>
    /// Flies straight along its forward at desiredForwardSpeed and is destroyed after lifetime seconds, leaving
    /// lifetimeExpiredEffect. (Its speed curve and oscillation are not modelled: they are kept as set.)
    /// </summary>
    public partial class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public bool updateAfterFiring;
        public bool enableVelocityOverLifetime;
        public bool oscillate;
        public GameObject lifetimeExpiredEffect;

        [NonSerialized]
        float age;

        void FixedUpdate()
        {
            float deltaTime = Time.fixedDeltaTime;
            transform.position += transform.forward * desiredForwardSpeed * deltaTime;
            age += deltaTime;
            if (age < lifetime)
                return;
            if (lifetimeExpiredEffect)
                EffectManager.SpawnEffect(lifetimeExpiredEffect, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
            Destroy(gameObject);
        }
    }

    /// <summary>Blows up (a blast of blastRadius) on impact or when its lifetime runs out.</summary>
    public partial class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public Vector3 bonusBlastForce;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject explosionEffect;
        public bool fireChildren;
        public bool applyDot;

        protected void Detonate()
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            GameObject owner = controller ? controller.owner : null;
            TeamFilter filter = GetComponent<TeamFilter>();
            if (blastRadius > 0f)
                new BlastAttack
                {
                    attacker = owner,
                    inflictor = gameObject,
                    teamIndex = filter ? filter.teamIndex : TeamComponent.GetObjectTeam(owner),
                    position = transform.position,
                    radius = blastRadius,
                    baseDamage = (damage ? damage.damage : 0f) * blastDamageCoefficient,
                    baseForce = damage ? damage.force : 0f,
                    bonusForce = bonusBlastForce,
                    crit = damage && damage.crit,
                    procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient,
                    procChainMask = controller ? controller.procChainMask : default,
                    damageType = damage ? damage.damageType : default,
                    damageColorIndex = damage ? damage.damageColorIndex : DamageColorIndex.Default,
                    falloffModel = falloffModel
                }.Fire();
            if (explosionEffect)
                EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Explodes when it hits an enemy (if detonateOnEnemy or destroyOnEnemy) or the world (if destroyOnWorld): at once, or
    /// with timerAfterImpact when its lifetime runs out; it also explodes when its lifetime runs out without a hit.
    /// </summary>
    public partial class ProjectileImpactExplosion : ProjectileExplosion, IProjectileImpactBehavior
    {
        public GameObject impactEffect;
        public GameObject expiredEffect;
        public float lifetime = 5f;
        public float lifetimeRandomOffset;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld;
        public bool detonateOnEnemy;
        public bool timerAfterImpact;

        [NonSerialized]
        float age;
        [NonSerialized]
        bool hasImpacted;

        void Start()
        {
            if (lifetimeRandomOffset > 0f)
                lifetime += (float)(new System.Random().NextDouble() * lifetimeRandomOffset);
        }

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (lifetime > 0f && age >= lifetime)
            {
                if (expiredEffect && !hasImpacted)
                    EffectManager.SpawnEffect(expiredEffect, new EffectData { origin = transform.position }, true);
                Detonate();
            }
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (hasImpacted)
                return;
            bool enemy = ProjectileController.VictimOf(impactInfo);
            bool explode = enemy ? detonateOnEnemy || destroyOnEnemy : destroyOnWorld;
            if (!explode)
                return;
            hasImpacted = true;
            if (impactEffect)
                EffectManager.SpawnEffect(impactEffect, new EffectData { origin = impactInfo.estimatedPointOfImpact }, true);
            if (!timerAfterImpact)
                Detonate();
        }
    }

    /// <summary>Deals the projectile's damage to the first enemy it hits, then is destroyed (on the world too, if destroyOnWorld).</summary>
    public partial class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public GameObject impactEffect;
        public bool destroyOnWorld;
        public bool destroyWhenNotAlive = true;

        [NonSerialized]
        bool done;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (done)
                return;
            HealthComponent victim = ProjectileController.VictimOf(impactInfo);
            if (!victim)
            {
                if (destroyOnWorld)
                {
                    done = true;
                    Destroy(gameObject);
                }
                return;
            }
            done = true;
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            if (damage)
                AttackRules.Deal(new DamageInfo
                {
                    attacker = controller ? controller.owner : null,
                    inflictor = gameObject,
                    damage = damage.damage,
                    crit = damage.crit,
                    force = transform.forward * damage.force,
                    position = impactInfo.estimatedPointOfImpact,
                    procCoefficient = controller ? controller.procCoefficient : 1f,
                    procChainMask = controller ? controller.procChainMask : default,
                    damageType = damage.damageType,
                    damageColorIndex = damage.damageColorIndex,
                    inflictedHurtbox = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null
                }, victim);
            if (impactEffect)
                EffectManager.SpawnEffect(impactEffect, new EffectData { origin = impactInfo.estimatedPointOfImpact }, true);
            Destroy(gameObject);
        }
    }

    /// <summary>Hits what overlaps the projectile's hit boxes fireFrequency times a second.</summary>
    public partial class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient = 1f;
        public float fireFrequency = 60f;
        public Vector3 forceVector;
        public GameObject impactEffect;

        [NonSerialized]
        OverlapAttack attack;
        [NonSerialized]
        float untilFire;

        void Start()
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            TeamFilter filter = GetComponent<TeamFilter>();
            attack = new OverlapAttack
            {
                attacker = controller ? controller.owner : null,
                inflictor = gameObject,
                teamIndex = filter ? filter.teamIndex : TeamComponent.GetObjectTeam(controller ? controller.owner : null),
                hitBoxGroup = GetComponent<HitBoxGroup>(),
                damage = (damage ? damage.damage : 0f) * damageCoefficient,
                isCrit = damage && damage.crit,
                procCoefficient = controller ? controller.procCoefficient : 1f,
                procChainMask = controller ? controller.procChainMask : default,
                damageType = damage ? damage.damageType : default,
                damageColorIndex = damage ? damage.damageColorIndex : DamageColorIndex.Default,
                forceVector = forceVector,
                hitEffectPrefab = impactEffect
            };
        }

        void FixedUpdate()
        {
            untilFire -= Time.fixedDeltaTime;
            if (untilFire > 0f || fireFrequency <= 0f)
                return;
            untilFire = 1f / fireFrequency;
            attack.Fire();
        }
    }

    /// <summary>Where a projectile is headed.</summary>
    public partial class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    /// <summary>Turns the projectile toward its target at rotationSpeed degrees a second.</summary>
    public partial class ProjectileSteerTowardTarget : MonoBehaviour
    {
        public float rotationSpeed = 180f;
        public bool yAxisOnly;

        void FixedUpdate()
        {
            ProjectileTargetComponent targeting = GetComponent<ProjectileTargetComponent>();
            if (!targeting || !targeting.target)
                return;
            Vector3 toward = targeting.target.position - transform.position;
            if (yAxisOnly)
                toward.y = 0f;
            if (toward.sqrMagnitude <= 0f)
                return;
            Quaternion wanted = Quaternion.LookRotation(toward.normalized);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, wanted, rotationSpeed * Time.fixedDeltaTime);
        }
    }

    /// <summary>Stops the projectile where it hits and keeps it on what it hit (bodies too, unless ignoreCharacters).</summary>
    public partial class ProjectileStickOnImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public bool ignoreCharacters;

        [NonSerialized]
        Transform stuckTo;
        [NonSerialized]
        Vector3 localPosition;
        [NonSerialized]
        Quaternion localRotation;

        [field: NonSerialized]
        public bool stuck { get; private set; }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (stuck)
                return;
            HealthComponent victim = ProjectileController.VictimOf(impactInfo);
            if (victim && ignoreCharacters)
                return;
            stuck = true;
            stuckTo = impactInfo.collider ? impactInfo.collider.transform : victim ? victim.transform : null;
            transform.position = impactInfo.estimatedPointOfImpact;
            if (stuckTo)
            {
                localPosition = stuckTo.InverseTransformPoint(transform.position);
                localRotation = Quaternion.Inverse(stuckTo.rotation) * transform.rotation;
            }
            ProjectileSimple simple = GetComponent<ProjectileSimple>();
            if (simple)
                simple.desiredForwardSpeed = 0f;
        }

        void LateUpdate()
        {
            if (stuck && stuckTo)
                transform.SetPositionAndRotation(stuckTo.TransformPoint(localPosition), stuckTo.rotation * localRotation);
        }
    }

    /// <summary>The visible stand-in of a projectile: follows it and goes when it goes.</summary>
    public partial class ProjectileGhostController : MonoBehaviour
    {
        internal Transform projectileTransform;

        void LateUpdate()
        {
            if (!projectileTransform)
            {
                Destroy(gameObject);
                return;
            }
            transform.SetPositionAndRotation(projectileTransform.position, projectileTransform.rotation);
        }
    }

    /// <summary>A damaging zone of the game's; the plug-ins only remove it from prefabs they copy.</summary>
    public partial class ProjectileDotZone : MonoBehaviour
    {
    }

    /// <summary>A fuse of the game's; the plug-ins only remove it from prefabs they copy.</summary>
    public partial class ProjectileFuse : MonoBehaviour
    {
    }
}
