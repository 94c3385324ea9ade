/*
 * Throws the spear after SecondaryCharge. On entry it fires the ChargeOver animator trigger, plays
 * the throw animation stretched to duration and stores the aim ray. Each tick it turns the body
 * toward that stored aim and, once minDelay has passed, calls Throw one time. After duration the
 * authority returns to the main state. The projectile's speed and damage are interpolated from
 * charge, which SecondaryCharge sets before this state starts. OnExit unlocks skills and shows the
 * model.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using UnityEngine.UI;
using UnityEngine.Networking;
using RoR2.Projectile;
using static Pantheon.Sounds;

namespace Pantheon
{
    internal class SecondaryThrow : BasePanthState
    {
        float duration = 0.45f;
        float minDelay = 0.12f;
        /// <summary>
        /// Expected in the range 0–1. It stays 0 unless a caller sets it, and 0 gives the lowest
        /// speed and damage.
        /// </summary>
        internal float charge;
        float minDamageCoefficient = 3.2f;
        float maxDamageCoefficient = 8f;
        private bool hasFired;
        private ChildLocator childLocator;
        private Animator animator;
        private Ray aimRay;

        public override void OnEnter()
        {
            base.OnEnter();
            childLocator = GetModelChildLocator();
            animator = GetModelAnimator();
            animator.SetTrigger("ChargeOver");
            PlayAnimation("FullBody, Override", "Throw", "M2", duration);
            // Captured once, so the facing in FixedUpdate stays fixed to the aim at entry.
            aimRay = GetAimRay();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.isSprinting = false;
            if ((bool)base.characterMotor && (bool)base.characterDirection)
            {
                base.characterDirection.moveVector = aimRay.direction;
            }
            if (base.fixedAge >= minDelay && !hasFired)
            {
                // The flag is set before Throw so the spear fires only once, even though the
                // fixedAge test stays true on every later tick.
                hasFired = true;
                Throw();
            }
            if (base.fixedAge >= duration && base.isAuthority)
            {
                base.outer.SetNextStateToMain();
                return;
            }
        }

        private void Throw()
        {
            AkSoundEngine.PostEvent(Play_Pantheon_Spear_Throw, gameObject);
            EffectManager.SimpleEffect(LegacyResourcesAPI.Load<GameObject>("prefabs/effects/muzzleflashes/muzzleflashengigrenade"), FindModelChild("handMuzzle").position, Quaternion.identity, false);
            // A fresh aim ray is taken here, so the projectile follows the aim at release time,
            // while the body's facing still uses the ray stored at entry.
            Ray aimRay = GetAimRay();
            // The sound and muzzle flash play on every instance, but only the authority spawns the
            // projectile.
            if (isAuthority)
            {
                // Maps charge linearly to speed: 0 gives 150, 0.5 gives 185 and 1 gives 220.
                float speedOverride = Util.Remap(charge, 0f, 1f, 150f, 220f);
                FireProjectileInfo fireProjectileInfo = default(FireProjectileInfo);
                fireProjectileInfo.crit = RollCrit();
                // The damage coefficient goes from 3.2 to 8. A charge of 0.5 gives 3.2 + 0.5 × 4.8
                // = 5.6 times body damage.
                fireProjectileInfo.damage = characterBody.damage * Util.Remap(charge, 0f, 1f, minDamageCoefficient, maxDamageCoefficient);
                fireProjectileInfo.damageColorIndex = DamageColorIndex.Default;
                fireProjectileInfo.damageTypeOverride = DamageType.Generic;
                fireProjectileInfo.force = 500f;
                fireProjectileInfo.owner = gameObject;
                fireProjectileInfo.position = aimRay.origin;
                fireProjectileInfo.procChainMask = default(ProcChainMask);
                fireProjectileInfo.projectilePrefab = Prefabs.spearProjectile;
                fireProjectileInfo.rotation = Quaternion.LookRotation(aimRay.direction);
                fireProjectileInfo.useFuseOverride = false;
                // With useSpeedOverride set, speedOverride replaces the projectile prefab's own
                // speed.
                fireProjectileInfo.useSpeedOverride = true;
                fireProjectileInfo.speedOverride = speedOverride;
                fireProjectileInfo.target = null;
                ProjectileManager.instance.FireProjectile(fireProjectileInfo);
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            // Releases the skill lock through BasePanthState.UnlockSkills with argument 1, the
            // same call SecondaryThrust makes on exit.
            UnlockSkills(1);
            modelBehaviour.Show();
            if ((bool)this.animator && (bool)this.childLocator)
            {
                EffectData effectData = new EffectData();
                effectData.rotation = Quaternion.identity;
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Stun priority keeps ordinary skill presses from cancelling the throw before it
            // fires.
            return InterruptPriority.Stun;
        }
    }
}
