/*
 * Base skill state that caches the model animator, the PantheonSkillBehaviour, the model's
 * WeaponModelHideBehaviour and the aim ray once in OnEnter, then offers helpers that derived
 * states call. LockSkills and UnlockSkills flip the flags that PanthSkillDef reads to decide
 * whether a skill may start, so a state that locks must be followed by one that unlocks: Primary
 * locks slot 2, and SingleHit or MultiHit unlock it. CameraZoomOut stores its aim request on the
 * model behaviour, and CameraZoomIn disposes that stored request, so zooming out must come first.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Pantheon
{
    class BasePanthState : BaseState
    {
        public Animator animator;
        public WeaponModelHideBehaviour modelBehaviour;
        public PantheonSkillBehaviour behaviour;
        public Ray aimRay;

        public override void OnEnter()
        {
            base.OnEnter();
            animator = GetModelAnimator();
            behaviour = GetComponent<PantheonSkillBehaviour>();
            modelBehaviour = GetModelTransform().GetComponent<WeaponModelHideBehaviour>();
            // The ray is taken once on entry and is not refreshed; AdjustModelForwardAim calls
            // GetAimRay again instead of using it.
            aimRay = GetAimRay();
        }

        public void InterruptState(GenericSkill skillSlot, EntityState state)
        {
            skillSlot.stateMachine.SetInterruptState(state, InterruptPriority.Stun);
        }

        public void UninterruptState(GenericSkill skillSlot)
        {
            // Queues a new instance of the machine's main state type at Stun priority, replacing
            // any interrupt state queued before.
            skillSlot.stateMachine.SetInterruptState(EntityStateCatalog.InstantiateState(skillSlot.stateMachine.mainStateType), InterruptPriority.Stun);
        }

        /// <summary>
        /// Slot 1 also clears the primary flag and slot 2 the secondary flag; any other value,
        /// including the default 0, clears only canExecute. Every call clears canExecute, and
        /// nothing happens when the behaviour is missing.
        /// </summary>
        public void LockSkills(int skill = 0)
        {
            if (behaviour)
            {
                if (skill == 1)
                {
                    behaviour.canExecutePrimary = false;
                }
                else if (skill == 2)
                {
                    behaviour.canExecuteSecondary = false;
                }

                behaviour.canExecute = false;
            }
        }

        /// <summary>
        /// Mirrors LockSkills: canExecute is set back to true whichever slot is passed, even if
        /// another state had locked it.
        /// </summary>
        public void UnlockSkills(int skill = 0)
        {
            if (behaviour)
            {
                if (skill == 1)
                {
                    behaviour.canExecutePrimary = true;
                }
                else if (skill == 2)
                {
                    behaviour.canExecuteSecondary = true;
                }

                behaviour.canExecute = true;
            }
        }

        public void CameraZoomOut()
        {
            if (cameraTargetParams)
                modelBehaviour.aimRequest = cameraTargetParams.RequestAimType(CameraTargetParams.AimType.Aura);
        }

        public void CameraZoomIn()
        {
            if (cameraTargetParams)
                modelBehaviour.aimRequest.Dispose();
        }

        public void Hover()
        {
            // Both the motor and the rigidbody are zeroed so neither keeps momentum; nothing
            // happens unless both exist.
            if (characterMotor && rigidbody)
            {
                characterMotor.velocity = Vector3.zero;
                rigidbody.velocity = Vector3.zero;
            }
        }

        public void AdjustModelForwardAim()
        {
            if (characterDirection)
            {
                // Only the horizontal part of the aim is kept: aim (3, 5, 4) gives (3, 4), which
                // normalizes to (0.6, 0.8), and the facing becomes (0.6, 0, 0.8). Aiming straight
                // up or down gives a zero vector, and the zero check leaves the facing unchanged.
                Vector2 vector = Util.Vector3XZToVector2XY(GetAimRay().direction);

                if (vector != Vector2.zero)
                {
                    vector.Normalize();

                    Vector3 adjust = new Vector3(vector.x, 0, vector.y).normalized;

                    characterDirection.forward = adjust;
                }
            }
        }
    }
}
