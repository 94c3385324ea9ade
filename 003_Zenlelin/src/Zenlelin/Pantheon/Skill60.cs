/*
 * Supplies skill number 60 to the behaviour inherited from PantheonSkillState.
 */
namespace Zenlelin.Pantheon
{
    public sealed class Skill60 : PantheonSkillState
    {
        protected override int SkillId => 60;
    }
}
