/*
 * Resolves whether an aim ray leads to a blink destination, and where. VoidBlinkSkillDef.IsReady
 * and HabeasTargetTracker's preview both call TryResolve, so readiness and preview match.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Zenlelin.Habeas;

/// Shared geometric solution for preview and arrival. Ordinary world surfaces only.
internal static class BlinkDestination {
    internal static bool TryResolve(CharacterBody body, Ray aim, out Vector3 arrival) {
        arrival = body.footPosition;
        // The ray fails if it is non-finite, hits no world surface within 16 units, lands more
        // than 12 units from the feet, or meets a surface steeper than about 49° (normal·up below
        // 0.65).
        if (!Combat.Finite(aim.origin) || !Combat.Finite(aim.direction) ||
            !Physics.Raycast(aim, out RaycastHit surface, 16f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore) ||
            Vector3.Distance(body.footPosition, surface.point) > 12f ||
            Vector3.Dot(surface.normal, Vector3.up) < 0.65f) return false;
        CapsuleCollider capsule = body.GetComponent<CapsuleCollider>();
        Bounds bounds = capsule ? capsule.bounds : new Bounds(body.corePosition, new Vector3(1f, 2f, 1f));
        // The radius is 95% of the larger horizontal extent, with a minimum of 0.3. Extents of 0.5
        // give 0.475.
        float radius = Mathf.Max(0.3f, Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.95f);
        // This is the offset from the feet to a point 0.08 above the hit, and the whole capsule is
        // moved by it.
        Vector3 requested = surface.point - body.footPosition + Vector3.up * 0.08f;
        Vector3 lower = new Vector3(bounds.center.x, bounds.min.y + radius + 0.05f, bounds.center.z);
        // upper is clamped so that it never falls below lower on short bodies.
        Vector3 upper = new Vector3(bounds.center.x, Mathf.Max(lower.y, bounds.max.y - radius), bounds.center.z);
        float distance = requested.magnitude;
        // The capsule is swept along the path, and anything in the way rejects the blink. Offsets
        // under 0.01 skip the sweep.
        if (distance > 0.01f && Physics.CapsuleCast(lower, upper, radius, requested / distance, out _,
            distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
        // The capsule must also fit at the destination without overlapping world geometry.
        if (Physics.CheckCapsule(lower + requested, upper + requested, radius, LayerIndex.world.mask,
            QueryTriggerInteraction.Ignore)) return false;
        arrival = surface.point + Vector3.up * 0.08f;
        return true;
    }
}

/// Void Blink is ready only when a valid destination lies under the aim.
public sealed class VoidBlinkSkillDef : SkillDef {
    private static bool HasDestination(GenericSkill skill) {
        // A missing body, inputBank or health component, or a dead body, means the skill is not
        // ready.
        CharacterBody body = skill ? skill.GetComponent<CharacterBody>() : null;
        return body && body.inputBank && body.healthComponent && body.healthComponent.alive &&
            BlinkDestination.TryResolve(body, new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection), out _);
    }
    public override bool IsReady(GenericSkill skill) { return base.IsReady(skill) && HasDestination(skill); }
}
