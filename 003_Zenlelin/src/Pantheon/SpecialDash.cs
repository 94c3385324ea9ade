/*
 * Dashes the hero through the air to modelBehaviour.dropPosition, the point SpecialThrow.Hit
 * records where the ultimate spear landed. The speed comes from the distance at entry, so farther
 * targets are reached at a higher speed. After minDelay, each tick adds root motion along a fixed
 * direction, and the authority fires a heavy, stunning overlap attack through the "Ult" hitbox
 * group. The dash ends when the motor clears disableAirControlUntilCollision on contact, and the
 * state moves to SpecialEnd. OnExit undoes Special's invincibility, layer, camera zoom and skill
 * lock, and destroys the landed spear.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using System;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using static Pantheon.Sounds;

namespace Pantheon
{
    internal class SpecialDash : BasePanthState
    {
        private Vector3 dashDirection;
        private float minDelay = 0.2f;
        private OverlapAttack attack;
        private float speed;
        private GameObject dashFX;

        public override void OnEnter()
        {
            base.OnEnter();
            AkSoundEngine.PostEvent(Play_Pantheon_Ult_Dash, gameObject);
            animator.SetFloat("Special", 1);
            animator.SetTrigger("AimOver");
            Hover();

            if ((bool)base.characterMotor)
            {
                // The motor clears this flag when the body collides, and FixedUpdate uses that as
                // the landing signal.
                base.characterMotor.disableAirControlUntilCollision = true;
            }

            // Speed is distance × 0.2. At 50 units the speed is 10, so with moveSpeedStat 7 each
            // 0.02 s tick moves 7 × 10 × 0.02 = 1.4 units, or 70 units per second, which covers
            // the distance in about 0.71 s after the delay.
            speed = Vector3.Distance(modelBehaviour.dropPosition, transform.position) * 2 /10f;
            // The direction is fixed at entry. If the hero already stands at dropPosition,
            // normalizing gives a zero vector and the dash adds no motion.
            dashDirection = (modelBehaviour.dropPosition - transform.position).normalized;

            attack = NewOverlapAttack();
            attack.hitBoxGroup = Array.Find(GetModelTransform().GetComponents<HitBoxGroup>(), (HitBoxGroup element) => element.groupName == "Ult");

            dashFX = UnityEngine.Object.Instantiate(Assets.MainAssetBundle.LoadAsset<GameObject>("ultDashEffect"), base.FindModelChild("collider"));
            dashFX.transform.localPosition = new Vector3(0, 0, 3);
        }

        /// <summary>
        /// Builds the dash hit: 15 times body damage, a one-second stun and up to 100 targets. Crit
        /// is rolled once here, so every hit of this dash shares the same result.
        /// </summary>
        internal OverlapAttack NewOverlapAttack()
        {
            OverlapAttack overlap = new OverlapAttack();
            overlap.procChainMask = default(ProcChainMask);
            overlap.procCoefficient = 1f;
            overlap.attacker = base.gameObject;
            overlap.inflictor = base.gameObject;
            overlap.teamIndex = base.teamComponent.teamIndex;
            overlap.damage = base.characterBody.damage * 15;
            overlap.forceVector = Vector3.back * 1500;
            // WaitForCompletion blocks until the addressable effect has loaded.
            overlap.hitEffectPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFXLarge.prefab").WaitForCompletion();
            overlap.isCrit = base.RollCrit();
            overlap.damageColorIndex = DamageColorIndex.WeakPoint;
            overlap.damageType = DamageType.Stun1s;
            overlap.maximumOverlapTargets = 100;
            return overlap;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if ((bool)base.characterDirection)
            {
                // The body is turned toward the dash direction on every tick, so steering input
                // cannot change it.
                base.characterDirection.forward = dashDirection;
            }
            if ((bool)base.characterMotor && fixedAge >= minDelay)
            {
                base.characterMotor.rootMotion += dashDirection * moveSpeedStat * speed * Time.fixedDeltaTime;
                if (isAuthority)
                {
                     // Repeated Fire calls on the same OverlapAttack do not hit a target twice.
                     attack.Fire();
                }
            }
            // Landing is checked on every tick, including during minDelay.
            if (!characterMotor.disableAirControlUntilCollision && isAuthority)
            {
                outer.SetNextState(new SpecialEnd());
            }
        }

        public override void OnExit()
        {
            base.OnExit();

            if ((bool)dashFX)
            {
                EntityState.Destroy(dashFX);
            }
            AkSoundEngine.PostEvent(Play_Pantheon_Ult_Arrival, gameObject);
            // Removes the spear that SpecialThrow.Hit stored on modelBehaviour.
            if ((bool)modelBehaviour.ultprojectile)
            {
                EntityState.Destroy(modelBehaviour.ultprojectile);
            }
            CameraZoomIn();
            if (NetworkServer.active)
            {
                base.characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
            gameObject.layer = LayerIndex.defaultLayer.intVal;
            animator.SetTrigger("DashOver");
            modelBehaviour.Show();
            // Releases the skill lock that Special took on entry.
            UnlockSkills(0);
        }
    }
}
