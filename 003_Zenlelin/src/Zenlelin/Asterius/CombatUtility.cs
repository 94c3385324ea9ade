/*
 * Server-side hit helpers shared by the actions. Hostile limits targets to living bodies on
 * another non-neutral team. Area and FirstOnRay gather candidates from the precise hurtbox layer
 * and drop any hidden behind world geometry. Deal reports a hit only when the target's total
 * health actually fell. Movable and Stagger gate crowd control, while Clearance and GroundAhead
 * probe world geometry before a body is moved.
 */
namespace Zenlelin.Asterius;

using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Linq;

internal static class CombatUtility
{
    /// <summary>
    /// Both bodies need a team component. A null or dead victim, the owner itself, teammates and
    /// neutral bodies are all rejected.
    /// </summary>
    internal static bool Hostile(CharacterBody owner, HealthComponent victim) { CharacterBody body = victim ? victim.body : null; return body && victim.alive && body != owner && body.teamComponent && owner.teamComponent && body.teamComponent.teamIndex != owner.teamComponent.teamIndex && body.teamComponent.teamIndex != TeamIndex.Neutral; }
    /// <summary>
    /// Without an input bank this falls back to the transform's forward. A near-zero direction
    /// becomes world forward, so callers always get a unit vector.
    /// </summary>
    internal static Vector3 Direction(CharacterBody body) { var direction = body.inputBank ? body.inputBank.aimDirection : body.transform.forward; return direction.sqrMagnitude > .01f ? direction.normalized : Vector3.forward; }
    internal static bool Clear(Vector3 from, Vector3 to) => !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    internal static List<HealthComponent> Area(CharacterBody owner, Vector3 center, float radius, float coefficient, float proc, Vector3? forward = null, float minDot = -1f, float push = 0f, System.Action<HealthComponent> directKill = null)
    {
        List<HealthComponent> hits = new(); if (!NetworkServer.active) return hits;
        // A body with several hurtboxes inside the sphere is damaged once, because later colliders
        // of the same health component are skipped.
        HashSet<HealthComponent> seen = new();
        foreach (var collider in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            var box = collider.GetComponent<HurtBox>(); var health = box ? box.healthComponent : null;
            if (!Hostile(owner, health) || seen.Contains(health)) continue;
            // With a forward vector, points whose direction from the center has a dot product
            // below minDot are skipped. Points within 0.1 m of the center pass regardless. The
            // default minDot of -1 accepts every direction.
            Vector3 point = collider.ClosestPoint(center), delta = point - center; if (forward.HasValue && delta.sqrMagnitude > .01f && Vector3.Dot(delta.normalized, forward.Value) < minDot) continue;
            if (!Clear(center, point)) continue;
            // Only landed hits are returned. Knockback is push strength along the direction from
            // the center to the contact point.
            seen.Add(health); if (Deal(owner, health, coefficient, proc, point, delta.normalized * push, directKill)) hits.Add(health);
        }
        return hits;
    }
    internal static bool Deal(CharacterBody owner, HealthComponent health, float coefficient, float proc, Vector3 point, Vector3 force, System.Action<HealthComponent> directKill = null)
    {
        if (!NetworkServer.active || !Hostile(owner, health)) return false;
        // Health, shield and barrier are summed before and after. A hit counts only if it was not
        // rejected and the total dropped, so fully blocked or zero damage triggers no kill
        // callback, proc events or spark.
        float before = health.health + health.shield + health.barrier;
        // Damage is the owner's damage times the coefficient, so 12 × 2.2 gives 26.4. Crit is
        // rolled separately for each target.
        DamageInfo info = new() { attacker = owner.gameObject, inflictor = owner.gameObject, damage = owner.damage * coefficient, crit = owner.RollCrit(), procCoefficient = proc, position = point, force = force, damageType = DamageType.Generic, dotIndex = DotController.DotIndex.None };
        health.TakeDamage(info);
        bool landed = !info.rejected && health.health + health.shield + health.barrier < before;
        if (landed && !health.alive) directKill?.Invoke(health);
        if (landed && GlobalEventManager.instance) { GlobalEventManager.instance.OnHitEnemy(info, health.gameObject); GlobalEventManager.instance.OnHitAll(info, health.gameObject); }
        if (landed && CombatContent.HitEffect) EffectManager.SpawnEffect(CombatContent.HitEffect, new EffectData { origin = point, rotation = Util.QuaternionSafeLookRotation(force.sqrMagnitude > .01f ? force : Vector3.up), scale = .6f }, true);
        return landed;
    }
    internal static HealthComponent FirstOnRay(CharacterBody owner, Vector3 origin, Vector3 direction, float range, float radius, out Vector3 point)
    {
        // The world raycast caps the sweep so targets behind a wall are never considered. With no
        // wall, point starts at the full range end.
        float distance = Physics.Raycast(origin, direction, out var wall, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? wall.distance : range; point = origin + direction * distance;
        // Hits are checked nearest first. The first hostile with a clear line from the origin is
        // returned, and point moves to its contact.
        foreach (var hit in Physics.SphereCastAll(origin, radius, direction, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
        {
            var box = hit.collider.GetComponent<HurtBox>(); var health = box ? box.healthComponent : null;
            if (Hostile(owner, health) && Clear(origin, hit.point)) { point = hit.point; return health; }
        }
        return null;
    }
    /// <summary>
    /// Bosses, champions, players, bodies without an enabled motor, and bodies with hidden
    /// invincibility or immunity are never moved or staggered.
    /// </summary>
    internal static bool Movable(CharacterBody victim) => victim && !victim.isBoss && !victim.isChampion && !victim.isPlayerControlled && victim.characterMotor && victim.characterMotor.enabled && !victim.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && !victim.HasBuff(RoR2Content.Buffs.Immune);
    internal static void Stagger(CharacterBody victim, float duration) { if (!Movable(victim)) return; var stun = victim.GetComponent<SetStateOnHurt>(); if (stun && stun.canBeStunned) stun.SetStun(duration); }
    /// <summary>
    /// Returns the closest point on the segment, with the parameter clamped to 0–1. For example,
    /// from (0,0,0) to (10,0,0) with point (4,3,0) gives (4,0,0). A zero-length segment returns
    /// from.
    /// </summary>
    internal static Vector3 Closest(Vector3 from, Vector3 to, Vector3 point) { Vector3 d = to - from; return from + d * (d.sqrMagnitude > .00001f ? Mathf.Clamp01(Vector3.Dot(point - from, d) / d.sqrMagnitude) : 0f); }
    /// <summary>
    /// Sweeps the body's capsule along direction. It returns the full distance when nothing is hit
    /// or the obstacle can be walked or stepped onto. Otherwise it sets blocked and returns the
    /// distance to the wall.
    /// </summary>
    internal static float Clearance(CharacterBody body, Vector3 direction, float distance, out bool blocked)
    {
        blocked = false;
        var collider = body.GetComponent<CapsuleCollider>();
        Bounds bounds = collider ? collider.bounds : new Bounds(body.corePosition, new Vector3(1f, 2f, 1f));
        // The radius is 90% of the larger horizontal extent, at least 0.2. The bottom sphere sits
        // 0.08 above the feet so the floor itself does not register.
        float radius = Mathf.Max(.2f, Mathf.Max(bounds.extents.x, bounds.extents.z) * .9f);
        Vector3 from = new(bounds.center.x, bounds.min.y + radius + .08f, bounds.center.z), to = new(bounds.center.x, Mathf.Max(from.y, bounds.max.y - radius), bounds.center.z);
        if (!Physics.CapsuleCast(from, to, radius, direction, out var wall, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return distance;
        var motor = body.characterMotor;
        float stableSlopeCosine = Mathf.Cos((motor && motor.Motor ? motor.Motor.MaxStableSlopeAngle : 70f) * Mathf.Deg2Rad);
        // A surface counts as climbable when its normal is within the motor's stable slope, with
        // 70° as the fallback. cos 70° is about 0.34.
        bool climbable = Vector3.Dot(wall.normal, Vector3.up) >= stableSlopeCosine; bool steppable = false;
        if (!climbable && motor && motor.isGrounded && motor.stepOffset > 0f)
        {
            // Geometry under the ledge lets the player's movement controller resolve the step. A wall does not.
            float height = motor.stepOffset + 0.025f; Vector3 lift = Vector3.up * height; bool clearAbove = !Physics.CheckCapsule(from + lift, to + lift, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore), clearBeside = clearAbove && !Physics.CapsuleCast(from + lift, to + lift, radius, direction, out var _, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // The probe starts just past the wall contact, above step height. Its downward ray
            // must find a stable top no higher than one step above the feet.
            Vector3 ahead = body.footPosition + direction * (wall.distance + radius + .1f) + Vector3.up * (height + .08f);
            steppable = clearAbove && clearBeside && Physics.Raycast(ahead, Vector3.down, out RaycastHit top, height + .12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && Vector3.Dot(top.normal, Vector3.up) >= stableSlopeCosine && top.point.y <= body.footPosition.y + height;
        }
        blocked = !climbable && !steppable;
        return blocked ? wall.distance : distance;
    }
    /// <summary>
    /// Casts down 2.5 m from 0.8 m above the offset foot position, so ground up to 1.7 m below the
    /// feet counts.
    /// </summary>
    internal static bool GroundAhead(CharacterBody body, Vector3 delta) => Physics.Raycast(body.footPosition + delta + Vector3.up * .8f, Vector3.down, out _, 2.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
}
