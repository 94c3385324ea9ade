using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Zenlelin.Pantheon;

internal sealed class TiamatArmageddonSkillDef : SkillDef
{
    /// <summary>
    /// Both gates require AllowsArmageddon, so a disallowed body is never ready regardless of
    /// stock.
    /// </summary>
    public override bool IsReady(GenericSkill slot) => TiamatAuthority.AllowsArmageddon(slot.characterBody) && base.IsReady(slot);
    public override bool CanExecute(GenericSkill slot) => TiamatAuthority.AllowsArmageddon(slot.characterBody) && base.CanExecute(slot);
}

internal static class TiamatStateTransport
{
    // Treat a transported age as presentation age only, clamped to the given limit. The server never
    // uses it, and negative or non-finite ages from the wire are never accepted as-is.
    internal static bool TryPresentationAge(float value, bool server, float limit, out float elapsed)
    {
        elapsed = 0f;
        if (server || float.IsNaN(value) || float.IsInfinity(value)) return false;
        // With a limit of 2, a value of 5 becomes 2 and −1 becomes 0.
        elapsed = Mathf.Clamp(value, 0f, limit);
        return true;
    }
}
