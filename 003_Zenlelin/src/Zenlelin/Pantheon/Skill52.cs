/*
 * Supplies skill number 52 to the behaviour inherited from PantheonSkillState.
 */
namespace Zenlelin.Pantheon
{
    public sealed class Skill52 : PantheonSkillState
    {
        protected override int SkillId => 52;
    }
}
