/*
 * Resolves the server-side hit of a lightning skill. It first traces along the aim. On a miss it
 * retargets to the enemy best aligned within AssistDegrees and skill range that has a clear line.
 * A hit applies damage scaled by power through Combat.Hit, and a miss sends impact feedback to the
 * trace end point. The lightning effect is emitted from the aim origin to the final point in both
 * cases.
 */
using R2API; using RoR2; using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using UnityEngine; using UnityEngine.Networking;
namespace Zenlelin.Pantheon
{
    internal static class ZeusThunderbolt
    {
        internal const int SkillId = 60;
        internal const float ReleaseFraction = 0.08f;
        internal const float AssistDegrees = 4f;
        private const float HitRadius = 0.4f;

        internal static void Fire(PantheonCombatController controller, CharacterBody owner, SkillSpec skill, Element element, float power, Vector3 aim)
        {
            // Only the server resolves hits, and only for skill 60.
            if (!NetworkServer.active || !controller || !owner || skill.Id != SkillId) return;
            Vector3 origin = owner.aimOrigin;
            Vector3 direction = aim.normalized;
            Vector3 point;
            HealthComponent victim = Trace(owner, origin, direction, skill.Range, out point);
            if (!victim)
            {
                var target = RoR2.CharacterBody.readOnlyInstancesList.Where(b => b && b.mainHurtBox && Combat.Enemy(owner, b.healthComponent))
                    .Select(b => new { body = b, point = b.mainHurtBox.transform.position })
                    .Where(x => (x.point - origin).sqrMagnitude <= skill.Range * skill.Range && Vector3.Dot(direction, (x.point - origin).normalized) >= Mathf.Cos(AssistDegrees * Mathf.Deg2Rad) && Combat.Clear(origin, x.point))
                    .OrderByDescending(x => Vector3.Dot(direction, (x.point - origin).normalized)).ThenBy(x => (x.point - origin).sqrMagnitude).ThenBy(x => x.body.netId.Value).FirstOrDefault();
                if (target != null)
                {
                    Vector3 assistedDirection = target.point - origin; Vector3 assistedPoint;
                    HealthComponent assisted = Trace(owner, origin, assistedDirection.normalized, skill.Range, out assistedPoint);
                    // The assist applies only if a trace toward the target actually reaches an
                    // enemy; otherwise the original direction and miss point stay.
                    if (assisted) { victim = assisted; direction = assistedDirection.normalized; point = assistedPoint; }
                }
            }
            if (victim) Combat.Hit(owner, victim, skill, skill.Damage * power, element, point);
            else controller.FeedbackImpact(skill, element, point);
            controller.Emit(PantheonFxKind.Lightning, origin, point, 0.12f, element, 0.16f, false, skill.Id, null, "impact");
        }

        private static HealthComponent Trace(CharacterBody owner, Vector3 origin, Vector3 direction, float range, out Vector3 point)
        {
            // World geometry caps the trace at the wall hit distance, or at full range when
            // nothing is hit.
            RaycastHit hit; float length = Physics.Raycast(origin, direction, out hit, range, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.distance : range;
            point = origin + direction * length;
            const QueryTriggerInteraction triggers = QueryTriggerInteraction.Collide;
            int mask = RoR2.LayerIndex.entityPrecise.mask;
            // An enemy already inside the 0.4 sphere at the origin is chosen before any sweep.
            foreach (Collider collider in Physics.OverlapSphere(origin, HitRadius, mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                HealthComponent hurtboxHealth = hurtBox ? hurtBox.healthComponent : null;
                Vector3 hitPoint = collider.ClosestPoint(origin);
                if (Combat.Enemy(owner, hurtboxHealth) && Combat.Clear(origin, hitPoint)) { point = hitPoint; return hurtboxHealth; }
            }
            // Sweeps the capped length, nearest hit first, and takes the first enemy with a clear
            // line.
            foreach (RaycastHit interval in Physics.SphereCastAll(origin, HitRadius, direction, length, mask, triggers).OrderBy(h => h.distance))
            {
                HurtBox hurtBox = interval.collider.GetComponent<HurtBox>();
                HealthComponent entity = hurtBox ? hurtBox.healthComponent : null;
                if (Combat.Enemy(owner, entity) && Combat.Clear(origin, interval.point)) { point = interval.point; return entity; }
            }
            // On a miss, point stays at the wall hit or at full range.
            return null;
        }
    }
}
