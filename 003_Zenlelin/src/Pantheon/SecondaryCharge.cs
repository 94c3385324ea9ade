/*
 * Runs the charge-up phase of the secondary spear throw. On entry it creates the follow-up
 * SecondaryThrow state, starts the charge animation, attaches a charge effect under the spear
 * muzzle and starts a looping sound. Each fixed tick it writes a 0–1 charge value into that
 * waiting state, and when the secondary button is released the authority switches to it. OnExit
 * stops the loop sound and destroys the effect, so that cleanup also runs when the state is
 * interrupted.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using System;
using UnityEngine.UI;
using UnityEngine.Networking;
using static Pantheon.Sounds;


namespace Pantheon
{
    internal class SecondaryCharge : BaseSkillState
    {
        private Ray aimRay;
        private float maxDuration = 1f;
        private GameObject chargeEffectInstance;
        private float maxCharge = 0.75f;
        private Animator animator;
        private uint loopSoundInstanceId;

        private SecondaryThrow state;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(0f, false);

            // The throw state is built up front so that FixedUpdate can keep writing the current
            // charge into it before it becomes active.
            state = new SecondaryThrow();

            // Effect on charge start
            PlayAnimation("FullBody, Override", "Charge");
            animator = GetModelAnimator();
            chargeEffectInstance = UnityEngine.Object.Instantiate(Assets.MainAssetBundle.LoadAsset<GameObject>("chargeEffect"), GetModelChildLocator().FindChild("spearMuzzle"));
            // The returned playing ID is kept so OnExit can stop this exact loop.
            loopSoundInstanceId = AkSoundEngine.PostEvent(Play_Pantheon_Spear_Charge, gameObject);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterDirection)
            {
                // Flattens the move vector onto the horizontal plane and renormalizes it, so the
                // body keeps a full-length heading, for example (0.3, 0, 0.4) becomes (0.6, 0,
                // 0.8); a zero vector is left alone.
                Vector2 v = Util.Vector3XZToVector2XY(this.characterDirection.moveVector);
                if (v != Vector2.zero)
                {
                    v.Normalize();
                    Vector3 result = new Vector3(v.x, 0f, v.y).normalized;
                    this.characterDirection.moveVector = result;
                }
            }
            characterBody.isSprinting = false;
            if (state != null)
            {
                // Charge reaches 1 after maxCharge seconds: at fixedAge 0.3 it is 0.3 / 0.75 =
                // 0.4, and from 0.75 s on it stays at 1.
                state.charge = Mathf.Clamp(Mathf.Clamp01(base.fixedAge / maxCharge), 0f, 1f);
            }

            // Holding the button keeps this state running; releasing it is the only exit this
            // method takes.
            if (!this.inputBank.skill2.down)
            {
                if (base.isAuthority)
                {
                    this.outer.SetNextState(state);
                }
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            AkSoundEngine.StopPlayingID(loopSoundInstanceId);
            
            if ((bool)this.chargeEffectInstance)
            {
                UnityEngine.Object.Destroy(this.chargeEffectInstance);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Stun priority means a normal skill press cannot cut the charge short.
            return InterruptPriority.Stun;
        }
    }
}
