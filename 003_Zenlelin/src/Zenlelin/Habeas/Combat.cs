/*
 * Provides shared helpers for choosing targets and dealing damage. Target scans every live
 * CharacterBody and keeps those that pass four tests: enemy status, range, a clear world-geometry
 * line from the aim origin, and a cone around the aim. Among those, it keeps the one with the best
 * rank. ValidTarget applies the same tests to a target that was already chosen. Hit runs only on
 * the server and raises the global hit events only when the damage is not rejected.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Habeas;

internal static class Combat
{
    internal static bool Enemy(TeamIndex team, CharacterBody target)
    {
        // A target counts as an enemy only if it is alive, is on a different team from the given
        // one, and is not neutral.
        return (bool)target && (bool)target.healthComponent && target.healthComponent.alive
            && (bool)target.teamComponent && target.teamComponent.teamIndex != team && target.teamComponent.teamIndex != TeamIndex.Neutral;
    }

    internal static bool Visible(Vector3 from, CharacterBody target)
    {
        // The linecast uses only the world layer, so other characters never block sight. Trigger
        // colliders are ignored.
        return !Physics.Linecast(from, target.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }

    internal static bool Finite(Vector3 value)
    {
        // Returns false when any component is NaN or infinite.
        return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z)
            && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
    }

    /// <summary>
    /// Whether the target still passes Target's test for this aim: a living enemy within range,
    /// in sight of the aim origin and inside the cone.
    /// </summary>
    internal static bool ValidTarget(CharacterBody owner, CharacterBody target, Ray aim, float range)
    {
        if (!owner || !owner.teamComponent || !Enemy(owner.teamComponent.teamIndex, target))
        {
            return false;
        }

        Vector3 delta = target.corePosition - aim.origin;
        return delta.magnitude <= range && Visible(aim.origin, target) && Vector3.Dot(aim.direction, delta.normalized) >= 0.7f;
    }

    internal static CharacterBody Target(CharacterBody owner, Ray aim, float range)
    {
        CharacterBody best = null;
        float score = -1f;

        foreach (CharacterBody target in CharacterBody.readOnlyInstancesList)
        {
            if (!Enemy(owner.teamComponent.teamIndex, target))
            {
                continue;
            }

            Vector3 delta = target.corePosition - aim.origin;
            float distance = delta.magnitude;
            if (distance > range || !Visible(aim.origin, target))
            {
                continue;
            }

            float alignment = Vector3.Dot(aim.direction, delta.normalized);
            // A roughly 45 degree cone around the aim direction.
            if (alignment < 0.7f)
            {
                continue;
            }

            // Alignment dominates the rank, and distance only breaks near ties. For example,
            // alignment 0.95 at distance 100 gives 0.92, while 0.93 at distance 20 gives 0.924, so
            // the closer target wins.
            float rank = alignment - (distance * 0.0003f);
            if (rank > score)
            {
                best = target;
                score = rank;
            }
        }

        return best;
    }

    internal static void Hit(GameObject owner, GameObject inflictor, CharacterBody target, float damage, float proc, bool crit, Vector3 position)
    {
        if (!NetworkServer.active || !owner || !target || !target.healthComponent)
        {
            return;
        }

        // Damage from a radiant source shows the default damage colour. All other damage shows the
        // poison colour.
        DamageInfo info = new()
        {
            attacker = owner,
            inflictor = inflictor,
            damage = damage,
            crit = crit,
            procCoefficient = proc,
            position = position,
            damageType = DamageType.Generic,
            dotIndex = DotController.DotIndex.None,
            damageColorIndex = inflictor && inflictor.GetComponent<RadiantDamageSource>() ? DamageColorIndex.Default : DamageColorIndex.Poison
        };

        target.healthComponent.TakeDamage(info);
        // Rejected damage, such as a blocked hit, skips the on-hit and on-all-hit events, so no
        // on-hit effects fire.
        if (!info.rejected)
        {
            GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
            GlobalEventManager.instance.OnHitAll(info, target.gameObject);
        }
    }
}
