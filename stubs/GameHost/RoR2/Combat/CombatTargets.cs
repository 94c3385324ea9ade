// Stand-in helper for the attacks: the places a hit can land (enabled hurt boxes with the shape of their colliders, and
// bodies that have no hurt box as a sphere of their radius around their core), and distance tests against them.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    internal static class CombatTargets
    {
        internal struct Target
        {
            public HealthComponent health;
            public HurtBox hurtBox;
            public Collider collider;
            public Vector3 center;
            public float radius;
            public int layer;
        }

        /// <summary>Every place a living HealthComponent can be hit right now.</summary>
        internal static List<Target> All()
        {
            var targets = new List<Target>();
            var covered = new HashSet<HealthComponent>();
            foreach (HurtBox hurtBox in HurtBox.readOnlyEnabledList)
            {
                if (!hurtBox || !hurtBox.isActiveAndEnabled || !hurtBox.healthComponent)
                    continue;
                covered.Add(hurtBox.healthComponent);
                if (!hurtBox.healthComponent.alive)
                    continue;
                Collider collider = hurtBox.collider;
                targets.Add(new Target
                {
                    health = hurtBox.healthComponent,
                    hurtBox = hurtBox,
                    collider = collider && collider.enabled ? collider : null,
                    center = hurtBox.transform.position,
                    layer = hurtBox.gameObject.layer
                });
            }
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                HealthComponent health = body ? body.healthComponent : null;
                if (!health || covered.Contains(health) || !health.alive || HasHurtBoxes(body))
                    continue;
                targets.Add(new Target { health = health, center = body.corePosition, radius = body.radius, layer = LayerIndex.entityPrecise.intVal });
            }
            return targets;
        }

        /// <summary>A body whose hurt boxes are all switched off is not hit through its core.</summary>
        static bool HasHurtBoxes(CharacterBody body)
        {
            HurtBoxGroup group = body.hurtBoxGroup;
            return group && group.hurtBoxes.Length > 0;
        }

        internal static bool InMask(Target target, LayerMask mask)
        {
            return (mask.value & (1 << target.layer)) != 0;
        }

        /// <summary>The point of the target nearest to the given point.</summary>
        internal static Vector3 ClosestPoint(Target target, Vector3 point)
        {
            Collider collider = target.collider;
            if (!collider)
            {
                Vector3 offset = point - target.center;
                return offset.magnitude <= target.radius ? point : target.center + offset.normalized * target.radius;
            }
            Transform frame = collider.transform;
            Vector3 scale = frame.lossyScale;
            float largest = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            switch (collider)
            {
                case SphereCollider sphere:
                {
                    Vector3 center = frame.TransformPoint(sphere.center);
                    return Toward(center, point, sphere.radius * largest);
                }
                case CapsuleCollider capsule:
                {
                    Vector3 axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 2 ? Vector3.forward : Vector3.up;
                    Vector3 center = frame.TransformPoint(capsule.center);
                    Vector3 worldAxis = frame.TransformVector(axis);
                    float length = worldAxis.magnitude;
                    float radius = capsule.radius * largest;
                    float half = Mathf.Max(0f, capsule.height * 0.5f * length - radius);
                    Vector3 direction = length > 0f ? worldAxis / length : Vector3.up;
                    float along = Mathf.Clamp(Vector3.Dot(point - center, direction), -half, half);
                    return Toward(center + direction * along, point, radius);
                }
                case BoxCollider box:
                {
                    Vector3 local = frame.InverseTransformPoint(point) - box.center;
                    Vector3 half = box.size * 0.5f;
                    local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
                    return frame.TransformPoint(box.center + local);
                }
                default:
                {
                    Bounds bounds = collider.bounds;
                    Vector3 min = bounds.min, max = bounds.max;
                    return new Vector3(Mathf.Clamp(point.x, min.x, max.x), Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));
                }
            }
        }

        static Vector3 Toward(Vector3 center, Vector3 point, float radius)
        {
            Vector3 offset = point - center;
            return offset.magnitude <= radius ? point : center + offset.normalized * radius;
        }

        internal static float Distance(Target target, Vector3 point)
        {
            return Vector3.Distance(ClosestPoint(target, point), point);
        }

        /// <summary>
        /// Whether a ray of the given thickness passes the target within maxDistance; distance is how far along the ray.
        /// Found by projecting back and forth between the ray and the (convex) shape.
        /// </summary>
        internal static bool RayHit(Target target, Vector3 origin, Vector3 direction, float maxDistance, float thickness, out float distance, out Vector3 point)
        {
            Vector3 onRay = origin + direction * Mathf.Clamp(Vector3.Dot(target.center - origin, direction), 0f, maxDistance);
            point = ClosestPoint(target, onRay);
            for (int i = 0; i < 8; i++)
            {
                onRay = origin + direction * Mathf.Clamp(Vector3.Dot(point - origin, direction), 0f, maxDistance);
                point = ClosestPoint(target, onRay);
            }
            distance = Vector3.Dot(point - origin, direction);
            return Vector3.Distance(point, onRay) <= thickness + 0.001f && distance >= -thickness && distance <= maxDistance + thickness;
        }

        /// <summary>Whether a point lies inside a box given by a transform (its position, rotation and scale, a unit cube).</summary>
        internal static bool InsideBox(Transform box, Vector3 point)
        {
            Vector3 local = box.InverseTransformPoint(point);
            return Mathf.Abs(local.x) <= 0.5f && Mathf.Abs(local.y) <= 0.5f && Mathf.Abs(local.z) <= 0.5f;
        }

        /// <summary>The point of the box given by a transform nearest to the given point.</summary>
        internal static Vector3 ClosestPointInBox(Transform box, Vector3 point)
        {
            Vector3 local = box.InverseTransformPoint(point);
            local = new Vector3(Mathf.Clamp(local.x, -0.5f, 0.5f), Mathf.Clamp(local.y, -0.5f, 0.5f), Mathf.Clamp(local.z, -0.5f, 0.5f));
            return box.TransformPoint(local);
        }
    }
}
