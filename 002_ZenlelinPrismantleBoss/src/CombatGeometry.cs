/*
 * These are the server-side geometry helpers behind the boss attacks: a position and finiteness
 * check, a damage pass over an overlap capsule, a forward clearance cast and a ground probe.
 * HitArea filters overlapping hurtboxes by team, by an optional sweep and cone angle, and by world
 * line of sight. It records every victim in a caller-owned set, so repeated calls within one
 * attack never hit the same target twice. BasaltRush uses Clearance and GroundAhead together to
 * decide whether each rush step may proceed.
 */
using System.Collections.Generic;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss;

internal static class CombatGeometry
{
    /// <summary>
    /// Prefers the kinematic motor's transient position, which reflects movement already solved
    /// this tick, and falls back to the transform.
    /// </summary>
    internal static Vector3 MotorPosition(CharacterBody body)
        => body.characterMotor && body.characterMotor.Motor ? body.characterMotor.Motor.TransientPosition : body.transform.position;

    internal static bool Finite(Vector3 v)
        => !float.IsNaN(v.x) && !float.IsInfinity(v.x)
        && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
        && !float.IsNaN(v.z) && !float.IsInfinity(v.z);

    internal static void HitArea(CharacterBody owner, Vector3 from, Vector3 to, float radius,
        Vector3 sweep, float sweepDot, Vector3 forward, float coneDot, HashSet<HealthComponent> seen, float coefficient)
    {
        if (!NetworkServer.active || !owner || !owner.healthComponent || !owner.healthComponent.alive) return;
        foreach (var collider in Physics.OverlapCapsule(from, to, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            // Damage stops if the owner dies partway through the loop.
            if (!owner.healthComponent.alive) break;
            var hurtBox = collider.GetComponent<HurtBox>();
            var health = hurtBox ? hurtBox.healthComponent : null;
            var body = health ? health.body : null;
            // Skips the owner, dead or already-hit targets, bodies lacking a team, allies and the
            // Neutral team.
            if (!body || body == owner || !health.alive || seen.Contains(health) ||
                !body.teamComponent || !owner.teamComponent ||
                body.teamComponent.teamIndex == owner.teamComponent.teamIndex ||
                body.teamComponent.teamIndex == TeamIndex.Neutral) continue;
            var point = collider.ClosestPoint(from);
            var flat = Vector3.ProjectOnPlane(point - from, Vector3.up).normalized;
            // When the closest point lies straight above or below from, the flattened vector is
            // zero and both angle tests are skipped.
            if (flat.sqrMagnitude > 0.001f && (Vector3.Dot(flat, sweep) < sweepDot || Vector3.Dot(flat, forward) < coneDot)) continue;
            // Any world geometry between from and the hit point blocks the hit.
            if (Physics.Linecast(from, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
            // The target is recorded before damage is applied, so a rejected hit still counts as
            // used.
            seen.Add(health);
            var info = new DamageInfo {
                attacker = owner.gameObject, inflictor = owner.gameObject,
                damage = owner.damage * coefficient, crit = owner.RollCrit(),
                procCoefficient = 1f, position = point, force = forward * 400f,
                damageType = DamageType.Generic, dotIndex = DotController.DotIndex.None
            };
            health.TakeDamage(info);
            // Proc events fire only for damage the target did not reject.
            if (!info.rejected && GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
            }
        }
    }

    internal static float Clearance(CharacterBody body, Vector3 direction, float distance)
    {
        var capsule = body.GetComponent<CapsuleCollider>();
        var bounds = capsule ? capsule.bounds : new Bounds(body.corePosition, new Vector3(body.radius*2f,body.radius*2f,body.radius*2f));
        // The radius is 90% of the smaller of the half-height and the larger horizontal extent,
        // with a minimum of 0.25: extents (1,2,1) give 0.9.
        float r = Mathf.Max(.25f, Mathf.Min(bounds.extents.y, Mathf.Max(bounds.extents.x, bounds.extents.z)) * .9f);
        var bottom = new Vector3(bounds.center.x, bounds.min.y + r + .08f, bounds.center.z);
        var top = new Vector3(bounds.center.x, Mathf.Max(bottom.y, bounds.max.y - r), bounds.center.z);
        // A capsule that already overlaps the world reports zero clearance.
        if (Physics.CheckCapsule(bottom, top, r, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return 0f;
        // The cast runs 0.1 beyond the distance and that skin is subtracted again from a hit; no
        // hit returns the full distance.
        return Physics.CapsuleCast(bottom, top, r, direction, out var hit, distance + .1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
            ? Mathf.Max(0f, hit.distance - .1f) : distance;
    }

    internal static bool GroundAhead(CharacterBody body, Vector3 delta)
    {
        // Starting 0.6 above the offset foot point and casting 1.6 down finds ground up to 1.0
        // below foot level.
        Vector3 origin = body.footPosition + delta + Vector3.up * .6f;
        if (!Physics.Raycast(origin, Vector3.down, out var hit, 1.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
        float limit = body.characterMotor && ((BaseCharacterController)body.characterMotor).Motor ? ((BaseCharacterController)body.characterMotor).Motor.MaxStableSlopeAngle : 55f;
        // The slope test compares the ground normal with the motor's stable slope angle (55
        // degrees if there is no motor): at 55 degrees it needs a dot of at least about 0.574.
        return Vector3.Dot(hit.normal, Vector3.up) >= Mathf.Cos(limit * Mathf.Deg2Rad);
    }
}
