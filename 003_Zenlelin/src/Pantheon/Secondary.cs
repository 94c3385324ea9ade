/*
 * Opening state of the secondary skill. It locks the primary skill, then on the authority goes to
 * SecondaryThrust on a release before 0.4 s, and to SecondaryCharge on a later release or once 0.4
 * s pass. LockSkills(1) clears both canExecutePrimary and canExecute, and nothing in this state
 * unlocks them again.
 */
using UnityEngine;
using EntityStates;
using EntityStates.TeleporterHealNovaController;
using EntityStates.FalseSon;
using System.Runtime.CompilerServices;
using static UnityEngine.ParticleSystem.PlaybackState;
using R2API;
using EntityStates.Engi.EngiMissilePainter;
using RoR2.Projectile;

namespace Pantheon
{
    class Secondary : BasePanthState
    {
        float duration = 0.4f;

        public override void OnEnter()
        {
            base.OnEnter();
            LockSkills(1);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Like the timeout below, the release check is limited to the authority.
            if (isAuthority && !inputBank.skill2.down)
            {
                // Because duration is also 0.4 s, a release at or after 0.4 s and the timeout both
                // choose SecondaryCharge, so the two paths agree.
                if (fixedAge < 0.4f)
                {
                    outer.SetNextState(new SecondaryThrust());
                }
                else
                {
                    outer.SetNextState(new SecondaryCharge());
                }
            }

            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextState(new SecondaryCharge());
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Skill priority is lower than the PrioritySkill used by the primary states, so this
            // state gives way to more interrupts.
            return InterruptPriority.Skill;
        }
    }
}
