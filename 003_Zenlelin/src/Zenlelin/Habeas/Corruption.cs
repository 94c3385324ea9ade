/*
 * Turns qualifying hits from a body that carries HabeasIdentity into a three-second Fracture
 * damage-over-time effect. OnDamage filters each damage report, and Apply inflicts the effect on
 * the server. Apply can also be called directly with an optional hurtbox.
 */
using Zenlelin.Habeas;
using RoR2;
using UnityEngine.Networking;

namespace Zenlelin.Habeas;

internal static class Corruption
{
    /// <summary>
    /// Counts each Apply call that reaches DotController.InflictDot.
    /// </summary>
    internal static int Applications;

    internal static void OnDamage(DamageReport report)
    {
        // Damage from a radiant source never applies Corruption.
        if ((bool)report.damageInfo.inflictor && report.damageInfo.inflictor.GetComponent<RadiantDamageSource>())
        {
            return;
        }

        // Requiring an empty proc chain mask together with a nonzero proc coefficient keeps
        // Fracture from triggering off its own chained effects.
        if (!NetworkServer.active || report.damageDealt <= 0f || !report.attackerBody || !report.victimBody
            || !report.attackerBody.GetComponent<HabeasIdentity>()
            || report.damageInfo.dotIndex != DotController.DotIndex.None   // never from damage-over-time ticks
            || report.damageInfo.procCoefficient <= 0f                     // only real hits, never proc chains (no loops)
            || !report.damageInfo.procChainMask.Equals(default(ProcChainMask))
            || !Combat.Enemy(report.attackerBody.teamComponent.teamIndex, report.victimBody))
        {
            return;
        }

        Apply(report.attackerBody, report.victimBody, report.damageInfo.inflictedHurtbox);
    }

    internal static void Apply(CharacterBody attacker, CharacterBody victim, HurtBox hurtBox = null)
    {
        if (!NetworkServer.active || !attacker || !Combat.Enemy(attacker.teamComponent.teamIndex, victim))
        {
            return;
        }

        // With a CollapseDamage setting of 2, the multiplier is 0.5. If no hurtbox is given, the
        // victim's main hurtbox is used.
        InflictDotInfo dot = new()
        {
            attackerObject = attacker.gameObject,
            victimObject = victim.gameObject,
            dotIndex = DotController.DotIndex.Fracture,
            duration = 3f,
            damageMultiplier = Plugin.CollapseDamage.Value / 4f,
            hitHurtBox = hurtBox ? hurtBox : victim.mainHurtBox
        };

        DotController.InflictDot(ref dot);
        Applications++;
    }
}
