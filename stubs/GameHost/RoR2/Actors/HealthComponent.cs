// Stand-in for the game's HealthComponent: health, shield and barrier of a body; damage, healing, regeneration and death.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Damage takes barrier first, then shield, then health; armor scales it down (100 / (100 + armor)) unless the hit
    /// bypasses armor. At zero health the body dies: its death state is set and the death events are raised.
    /// </summary>
    public partial class HealthComponent : NetworkBehaviour
    {
        /// <summary>Barrier wears off over this many seconds when full.</summary>
        const float BarrierDecaySeconds = 30f;
        /// <summary>A player body above this fraction of its combined health is not brought below 1 - this fraction by one hit.</summary>
        const float OneShotProtectionFraction = 0.9f;

        public float health;
        public float shield;
        public float barrier;
        public bool godMode;

        [NonSerialized]
        bool filled;
        [NonSerialized]
        CharacterBody cachedBody;

        public CharacterBody body => cachedBody ? cachedBody : cachedBody = GetComponent<CharacterBody>();

        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }
        public float Networkbarrier { get => barrier; set => barrier = value; }

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>No body stat, buff or item here grants shield, so a body has none at full health (a shield set directly still counts).</summary>
        public float fullShield => 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        internal float fullBarrier => fullCombinedHealth;
        public float combinedHealth => health + shield;

        /// <summary>Called when the body's stats change: fills the body on the first call, and keeps health within the new maximum.</summary>
        internal void OnStatsChanged(float previousFullHealth)
        {
            if (!filled)
            {
                filled = true;
                health = fullHealth;
                return;
            }
            if (!alive)
                return;
            if (fullHealth > previousFullHealth)
                health += fullHealth - previousFullHealth;
            health = Mathf.Min(health, fullHealth);
        }

        void FixedUpdate()
        {
            if (!alive || !body)
                return;
            float deltaTime = Time.fixedDeltaTime;
            if (body.regen > 0f)
                Heal(body.regen * deltaTime, default, false);
            if (barrier > 0f)
                barrier = Mathf.Max(0f, barrier - fullBarrier / BarrierDecaySeconds * deltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive || godMode)
                return;
            if (body && (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.HasBuff(RoR2Content.Buffs.Immune)))
                damageInfo.rejected = true;
            if (damageInfo.rejected)
                return;
            ApplyDamage(damageInfo);
        }

        void ApplyDamage(DamageInfo damageInfo)
        {
            DamageType type = damageInfo.damageType.damageType;
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit)
                damage *= attackerBody ? attackerBody.critMultiplier : 2f;
            float beforeArmor = damage;
            if ((type & DamageType.BypassArmor) == 0 && body)
                damage *= ArmorFactor(body.armor);
            float combinedBefore = combinedHealth + barrier;
            if ((type & DamageType.BypassOneShotProtection) == 0 && body && body.isPlayerControlled && combinedBefore >= fullCombinedHealth * OneShotProtectionFraction)
                damage = Mathf.Min(damage, combinedBefore - fullCombinedHealth * (1f - OneShotProtectionFraction));
            damage = Mathf.Max(0f, damage);

            float left = damage;
            float fromBarrier = Mathf.Min(barrier, left);
            barrier -= fromBarrier;
            left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left);
            shield -= fromShield;
            left -= fromShield;
            float floor = (type & DamageType.NonLethal) != 0 ? Mathf.Min(1f, health) : 0f;
            float fromHealth = Mathf.Min(left, health - floor);
            health -= fromHealth;
            if (health <= 0f)
                health = 0f;

            DamageReport report = new DamageReport(damageInfo, this, fromBarrier + fromShield + fromHealth, combinedBefore)
            {
                damageReducedByArmor = beforeArmor - Mathf.Max(0f, damage)
            };
            TakeDamageForce(damageInfo);
            SetStateOnHurt hurt = GetComponent<SetStateOnHurt>();
            if (hurt)
                hurt.OnTakeDamageServer(report);
            GlobalEventManager.RaiseServerDamageDealt(report);
            if (!alive)
                Die(report);
        }

        static float ArmorFactor(float armor)
        {
            return armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
        }

        void Die(DamageReport report)
        {
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (death)
                death.OnDeath();
            if (body)
                body.OnDeathServer();
            DeathRewards rewards = GetComponent<DeathRewards>();
            if (rewards)
                rewards.OnKilledServer(report);
            GlobalEventManager.RaiseCharacterDeath(report);
        }

        /// <summary>Kills the body outright, whatever its health, armor or invincibility.</summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive)
                return;
            DamageInfo damageInfo = new DamageInfo
            {
                attacker = killerOverride,
                inflictor = inflictorOverride,
                damage = combinedHealth + barrier,
                position = transform.position,
                procCoefficient = 0f,
                damageType = new DamageTypeCombo(damageType.damageType | DamageType.BypassArmor | DamageType.BypassOneShotProtection)
            };
            ApplyDamage(damageInfo);
        }

        /// <summary>Adds to health up to its maximum and returns how much was added.</summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f)
                return 0f;
            float healed = Mathf.Min(amount, Mathf.Max(0f, fullHealth - health));
            health += healed;
            return healed;
        }

        public void AddBarrier(float value)
        {
            if (alive)
                barrier = Mathf.Clamp(barrier + value, 0f, fullBarrier);
        }

        /// <summary>Pushes the body by the hit's force: the motor (or rigidbody) gains force / mass of velocity.</summary>
        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            Vector3 force = damageInfo.force;
            if (force == Vector3.zero)
                return;
            CharacterMotor motor = body ? body.characterMotor : GetComponent<CharacterMotor>();
            if (motor)
            {
                motor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
                return;
            }
            Rigidbody rigidbody = GetComponent<Rigidbody>();
            if (rigidbody)
                rigidbody.velocity += force / Mathf.Max(rigidbody.mass, 0.0001f);
        }

        /// <summary>True when nothing here can be pushed: neither a motor nor a rigidbody.</summary>
        public bool IsImmuneToPhysicsForces()
        {
            return !GetComponent<CharacterMotor>() && !GetComponent<Rigidbody>();
        }
    }
}
