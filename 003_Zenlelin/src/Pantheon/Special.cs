/*
 * Starts the ultimate. On entry it locks skills, moves the body to the fakeActor layer, plays the
 * Ult animation, adds server-side HiddenInvincibility, stops all motion and attaches a charge
 * effect to ultMuzzle. After that it reacts to two flags on modelBehaviour. While leap is set it
 * drives the body upward each tick, and on the first such tick it swaps the charge effect for a
 * jump trail and explosion and zooms the camera out. When aim is set, the authority moves on to
 * SpecialAim.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using System;
using UnityEngine.UI;
using UnityEngine.Networking;
using RoR2.Audio;
using UnityEngine.Events;
using UnityEngine.Playables;
using KinematicCharacterController;
using static Pantheon.Sounds;

namespace Pantheon
{
    internal class Special : BasePanthState
    {
        private float duration = 1.2f;
        private bool zoomed;
        /// <summary>
        /// Upward speed is jumpPower × leapSpeed × fixedDeltaTime. With a jumpPower of 15 and a
        /// 0.02 s tick that is 15 × 1230 × 0.02 = 369 units per second.
        /// </summary>
        public float leapSpeed = 1230;
        private GameObject chargeFX;
        private GameObject jumpFX;

        public override void OnEnter()
        {
            base.OnEnter();
            LockSkills();
            // Moving to the fakeActor layer lasts until SpecialDash (or a timed-out SpecialAim)
            // puts the body back on the default layer.
            base.gameObject.layer = LayerIndex.fakeActor.intVal;
            this.PlayAnimation("FullBody, Override", "Ult", "Special", this.duration);
            AkSoundEngine.PostEvent(Play_Pantheon_Ult_Cast, gameObject);
            if (NetworkServer.active)
            {
                // This invincibility is removed in SpecialDash.OnExit (or when SpecialAim times
                // out), so the ultimate chain has to pass through one of them.
                base.characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
            if (base.characterMotor)
            {
                // Zeroing velocity makes the cast start from a standstill.
                base.characterMotor.velocity = Vector3.zero;
            }
            this.characterBody.isSprinting = false;
            this.animator.SetBool("isSprinting", false);
            this.animator.SetBool("isMoving", false);

            // Parented to ultMuzzle with a zero local position, so the charge effect sits on the
            // muzzle and moves with it.
            chargeFX = UnityEngine.Object.Instantiate(Assets.MainAssetBundle.LoadAsset<GameObject>("jumpCharge"), base.FindModelChild("ultMuzzle"));
            chargeFX.transform.localPosition = Vector3.zero;
            characterDirection.moveVector = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            
            if ((bool)modelBehaviour)
            {
                if ((bool)base.characterMotor)
                {
                    if (modelBehaviour.leap)
                    {
                        // zoomed makes the effect swap and the camera zoom happen only on the
                        // first tick with leap set.
                        if (!zoomed)
                        {
                            
                            if ((bool)chargeFX)
                            {
                                EntityState.Destroy(chargeFX);

                                jumpFX = UnityEngine.Object.Instantiate(Assets.MainAssetBundle.LoadAsset<GameObject>("jumpTrail"), base.FindModelChild("collider"));
                                // Places the trail 2.5 units below the collider child.
                                jumpFX.transform.localPosition = new Vector3(0, -2.5f, 0);
                                EffectManager.SimpleEffect(Prefabs.jumpExplosionEffect, characterBody.corePosition - new Vector3(0, 1, 0), Quaternion.identity, false);
                            }
                            zoomed = true;
                            CameraZoomOut();
                        }
                        // Velocity is set rather than added, so the climb speed stays constant for
                        // as long as leap stays set.
                        base.characterMotor.velocity = Vector3.up * (base.characterBody.jumpPower * leapSpeed * Time.fixedDeltaTime);
                    }
                }

                // This check does not depend on characterMotor, so the move to SpecialAim happens
                // even without a motor.
                if (modelBehaviour.aim)
                {
                    if (base.isAuthority)
                    {
                        base.outer.SetNextState(new SpecialAim());
                        return;
                    }
                }
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            // jumpFX exists only if the leap began.
            if ((bool)jumpFX)
            {
                EntityState.Destroy(jumpFX);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Skill priority: anything at Skill level or higher can interrupt the wind-up.
            return InterruptPriority.Skill;
        }
    }
}
