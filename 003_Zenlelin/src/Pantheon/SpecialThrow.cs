/*
 * Throws the ultimate spear from the hover. On entry it removes the area indicator, fires the
 * AimOver animator trigger and stops all motion. Each tick it hovers and waits for
 * modelBehaviour.doThrow; it then clears the flag and fires the projectile toward
 * modelBehaviour.throwPosition, or straight down when that is the zero vector. Hit handles the
 * landed projectile: it records the projectile and its position, shows a slam effect and, on the
 * authority, fires a stunning blast and moves to SpecialDash.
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
    internal class SpecialThrow : BasePanthState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            AkSoundEngine.PostEvent(Play_Pantheon_Spear_Throw, gameObject);
            if ((bool)modelBehaviour.areaIndicatorInstance)
            {
                // Destroys the indicator that SpecialAim created.
                EntityState.Destroy(modelBehaviour.areaIndicatorInstance);
            }
            animator.SetTrigger("AimOver");
            if ((bool)base.characterMotor)
            {
                base.characterMotor.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Takes the landed projectile, and its position becomes the landing point for the dash
        /// that follows.
        /// </summary>
        internal void Hit(GameObject projectile)
        {
            AkSoundEngine.PostEvent(Play_Pantheon_Ult_Throw_Hit, gameObject);
            // Stored so SpecialDash.OnExit can destroy the spear.
            modelBehaviour.ultprojectile = projectile;
            Vector3 hitPosition = projectile.transform.position;
            // SpecialDash reads dropPosition to work out both its speed and its direction.
            modelBehaviour.dropPosition = hitPosition;
            float radius = 6f;
            // The slam effect is scaled to the blast radius of 6.
            EffectManager.SpawnEffect(EntityStates.BeetleGuardMonster.GroundSlam.slamEffectPrefab, new EffectData
            {
                origin = hitPosition,
                scale = radius
            }, false);

            if (base.isAuthority)
            {
                BlastAttack blastAttack = new BlastAttack();
                blastAttack.attacker = base.gameObject;
                // 8 times damageStat with no falloff, so every target within 6 units takes the
                // full amount and is pushed upward by 1200.
                blastAttack.baseDamage = damageStat * 8f;
                blastAttack.baseForce = 0f;
                blastAttack.bonusForce = Vector3.up * 1200f;
                blastAttack.crit = RollCrit();
                blastAttack.damageType = DamageType.Stun1s;
                blastAttack.falloffModel = BlastAttack.FalloffModel.None;
                blastAttack.procCoefficient = 1f;
                blastAttack.radius = radius;
                blastAttack.position = hitPosition;
                blastAttack.attackerFiltering = AttackerFiltering.NeverHitSelf;
                blastAttack.impactEffect = EffectCatalog.FindEffectIndexFromPrefab(EntityStates.ImpBossMonster.GroundPound.hitEffectPrefab);
                blastAttack.teamIndex = base.teamComponent.teamIndex;
                blastAttack.damageColorIndex = DamageColorIndex.Sniper;
                blastAttack.Fire();

                // The switch to SpecialDash happens only inside Hit and only on the authority.
                base.outer.SetNextState(new SpecialDash());
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hover();
            if ((bool)modelBehaviour)
            {
                if (modelBehaviour.doThrow)
                {
                    // Clearing the flag before Throw means each time it is set produces exactly
                    // one throw.
                    modelBehaviour.doThrow = false;
                    Throw();
                }
            }
        }

        private void Throw()
        {
            float speedOverride = 320f;
            Util.PlaySound(EntityStates.Loader.FireHook.fireSoundString, gameObject);
            Vector3 muzzlePosition = FindModelChild("handMuzzle").position;
            EffectManager.SimpleEffect(LegacyResourcesAPI.Load<GameObject>("prefabs/effects/muzzleflashes/muzzleflashengigrenade"), muzzlePosition, Quaternion.identity, false);
            // A zero throwPosition counts as having no target.
            bool noTarget = modelBehaviour.throwPosition == Vector3.zero;
            if (isAuthority)
            {
                FireProjectileInfo fireProjectileInfo = default(FireProjectileInfo);
                fireProjectileInfo.crit = RollCrit();
                // The projectile carries its own 15 times damage, separate from the 8 times blast
                // in Hit.
                fireProjectileInfo.damage = characterBody.damage * 15f;
                fireProjectileInfo.damageColorIndex = DamageColorIndex.Default;
                fireProjectileInfo.damageTypeOverride = DamageType.Generic;
                fireProjectileInfo.force = 500f;
                fireProjectileInfo.owner = gameObject;
                fireProjectileInfo.position = muzzlePosition;
                fireProjectileInfo.procChainMask = default(ProcChainMask);
                fireProjectileInfo.projectilePrefab = Prefabs.ultProjectile;
                // Aims from the muzzle to the target. With the muzzle at (0, 20, 0) and the target
                // at (10, 0, 0), the direction is (10, −20, 0) / 22.36 ≈ (0.447, −0.894, 0).
                fireProjectileInfo.rotation = noTarget ? Quaternion.LookRotation(Vector3.down) : Quaternion.LookRotation((modelBehaviour.throwPosition - muzzlePosition).normalized);
                fireProjectileInfo.useFuseOverride = false;
                fireProjectileInfo.useSpeedOverride = true;
                fireProjectileInfo.speedOverride = speedOverride;
                fireProjectileInfo.target = null;
                ProjectileManager.instance.FireProjectile(fireProjectileInfo);
            }
        }
    }
}
