/*
 * Air branch of the utility skill: it drives the body straight down until it lands. Each tick it
 * zeroes velocity, adds downward root motion at 12 times move speed and faces down. When the motor
 * clears disableAirControlUntilCollision on contact, the authority moves to UtilityBlast with
 * gigaBlast set and this state's damage coefficient.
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
    internal class UtilityDash : BasePanthState
    {
        /// <summary>
        /// Passed on to the UtilityBlast that follows the landing.
        /// </summary>
        public float damageCoefficient = 3.2f;

        public override void OnEnter()
        {
            base.OnEnter();
            AkSoundEngine.PostEvent(Play_Pantheon_AOE_Dash, gameObject);
            PlayAnimation("FullBody, Override", "BashDash");
            if ((bool)base.characterMotor)
            {
                base.characterMotor.disableAirControlUntilCollision = true;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if ((bool)base.characterMotor)
            {
                base.characterMotor.velocity = Vector3.zero;
                // Velocity is zeroed first, so only this root motion moves the body. With
                // moveSpeedStat 7 that is 7 × 12 = 84 units per second, or 1.68 units per 0.02 s
                // tick.
                base.characterMotor.rootMotion += Vector3.down * base.moveSpeedStat * 12f * Time.fixedDeltaTime;
                base.characterDirection.forward = Vector3.down;
                // The motor clears this flag on collision, which marks the landing.
                if (!base.characterMotor.disableAirControlUntilCollision)
                {
                    UtilityBlast newState = new UtilityBlast();
                    newState.gigaBlast = true;
                    newState.damageCoefficient = damageCoefficient;
                    if (base.isAuthority)
                    {
                        outer.SetNextState(newState);
                    }
                }
            }

        }
    }
}
