/*
 * Dispatches the utility skill. It locks skills, then moves to UtilityBlast when grounded or
 * UtilityDash when airborne. UtilityBlast.OnExit releases the lock, and the air path reaches
 * UtilityBlast once UtilityDash lands.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using UnityEngine.UI;
using UnityEngine.Networking;


namespace Pantheon
{
    internal class Utility : BasePanthState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            LockSkills();

            if (isGrounded)
            {
                outer.SetNextState(new UtilityBlast());
            }
            else
            {
                outer.SetNextState(new UtilityDash());
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Skill priority also applies while the dispatch is pending.
            return InterruptPriority.Skill;
        }
    }
}
