/*
 * Supplies skill number 41 to the behaviour inherited from PantheonSkillState.
 */
namespace Zenlelin.Pantheon
{
    public sealed class Skill41 : PantheonSkillState
    {
        protected override int SkillId => 41;
    }
}
