/*
 * Skill definition that gates execution on the PantheonSkillBehaviour flags changed by
 * BasePanthState's LockSkills and UnlockSkills. OnAssigned stores the slot's behaviour in per-slot
 * instance data, IsExecutable checks the flags for the slot's default skill, and both CanExecute
 * and IsReady require that check together with the base checks.
 */
using R2API;
using EntityStates;
using RoR2;
using RoR2.Skills;
using JetBrains.Annotations;
using UnityEngine;

namespace Pantheon
{
    class PanthSkillDef : SkillDef
    {
        public override BaseSkillInstanceData OnAssigned([NotNull] GenericSkill skillSlot)
        {
            return new InstanceData
            {
                behaviour = skillSlot.GetComponent<PantheonSkillBehaviour>()
            };
        }

        internal static bool IsExecutable([NotNull] GenericSkill skillSlot)
        {
            // Reads the instance data that OnAssigned created, so the def must have been assigned
            // to this slot first.
            PantheonSkillBehaviour behaviour = ((InstanceData)skillSlot.skillInstanceData).behaviour;
            CharacterMotor motor = skillSlot.GetComponent<CharacterMotor>();

            // The slot's default skill token is matched, not the current skill's token. The
            // special skill also needs the body to be grounded. Tokens not listed here depend only
            // on canExecute.
            switch (skillSlot.defaultSkillDef.skillNameToken)
            {
                case "PANTHEON_SPEC":
                    return behaviour.canExecute && motor.isGrounded;
                case "PANTHEON_M1":
                    return behaviour.canExecute && behaviour.canExecutePrimary;
                case "PANTHEON_M2":
                    return behaviour.canExecute && behaviour.canExecuteSecondary;
            }

            return behaviour.canExecute;
        }

        public override bool CanExecute([NotNull] GenericSkill skillSlot)
        {
            return IsExecutable(skillSlot) && base.CanExecute(skillSlot);
        }

        public override bool IsReady([NotNull] GenericSkill skillSlot)
        {
            return base.IsReady(skillSlot) && IsExecutable(skillSlot);
        }

        class InstanceData : BaseSkillInstanceData
        {
            public PantheonSkillBehaviour behaviour;
        }
    }
}
