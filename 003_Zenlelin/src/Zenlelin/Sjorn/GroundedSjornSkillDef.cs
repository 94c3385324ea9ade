/*
 * Adds to the base readiness checks that the casting body has a character motor and is on the
 * ground, so these skills can neither show as ready nor start in the air.
 */
using RoR2;
using RoR2.Skills;

namespace Zenlelin.Sjorn
{
    public sealed class GroundedSjornSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill slot)
        {
            return base.IsReady(slot) && slot.characterBody && slot.characterBody.characterMotor
                && slot.characterBody.characterMotor.isGrounded;
        }

        public override bool CanExecute(GenericSkill slot)
        {
            return base.CanExecute(slot) && slot.characterBody && slot.characterBody.characterMotor
                && slot.characterBody.characterMotor.isGrounded;
        }
    }
}
