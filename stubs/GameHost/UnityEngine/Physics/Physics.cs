// Stand-in for UnityEngine's Physics queries: rays, sweeps and overlaps computed exactly against the colliders in the loaded scenes; no simulation runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        internal const int DefaultRaycastLayers = ~(1 << 2);
        internal const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Only GetIgnoreCollision reads these pairs, and nothing simulates contacts here. So
        /// ignoring a pair changes no result in this stub, while in Unity it stops the two
        /// colliders from colliding.
        /// </summary>
        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();

        internal static void Reset()
        {
            Collider.All.Clear();
            ignoredPairs.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        // Queries read the transforms as they are, so there is nothing to bring up to date.
        public static void SyncTransforms() { }

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (!collider1 || !collider2) return;
            if (ignore) ignoredPairs.Add(Pair(collider1, collider2));
            else ignoredPairs.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
            => collider1 && collider2 && ignoredPairs.Contains(Pair(collider1, collider2));

        // The stand-in's layer matrix lets every pair of layers collide.
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        // The colliders a query with this mask and trigger rule may touch, with their shapes.
        static IEnumerable<(Collider, PhysicsShape)> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            // The default (Unity's UseGlobal) hits triggers, as the global setting does unless changed.
            bool hitTriggers = triggers != QueryTriggerInteraction.Ignore;
            foreach (var collider in Collider.All.ToArray())
            {
                if (!collider.Queryable || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && !hitTriggers) continue;
                var shape = collider.WorldShape();
                if (shape != null) yield return (collider, shape);
            }
        }

        static RaycastHit MakeHit(Collider collider, Vector3 point, Vector3 normal, float distance, int triangle)
            => new RaycastHit { point = point, normal = normal, distance = distance, collider = collider, triangleIndex = triangle };

        // Each collider's first hit along the ray (origin inside a collider: no hit on it, as in Unity).
        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude == 0f || maxDistance < 0f) return hits;
            var d = direction.normalized;
            foreach (var (collider, shape) in Candidates(layerMask, triggers))
            {
                if (!shape.MayTouch(origin, d, maxDistance, 0f)) continue;
                if (shape.Raycast(origin, d, maxDistance, out float t, out var normal, out int triangle))
                    hits.Add(MakeHit(collider, origin + d * t, normal, t, triangle));
            }
            return hits;
        }

        // Each collider's first contact with a sphere swept along the ray. A collider the sphere already overlaps is left out,
        // or, for the *All queries, reported at distance 0 with a zero point and the normal against the sweep.
        static List<RaycastHit> SweepHits(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers, bool reportOverlaps)
            => CapsuleSweepHits(origin, origin, radius, direction, maxDistance, layerMask, triggers, reportOverlaps);

        // A capsule sweep: the earliest contact of spheres placed along the capsule's segment, close enough that their union is the capsule.
        static List<RaycastHit> CapsuleSweepHits(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers, bool reportOverlaps)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude == 0f || maxDistance < 0f) return hits;
            var d = direction.normalized;
            float length = (point2 - point1).magnitude;
            // Unity sweeps the exact capsule; here the sphere count is 2 plus the length over a
            // quarter of the radius, capped at 64. For length 2 and radius 0.5 that is 2 + 16 = 18
            // spheres about 0.12 apart. A long thin capsule reaches the cap, and its spheres then
            // lie farther apart than a quarter radius.
            int samples = length <= 0f ? 1 : Math.Min(64, 2 + (int)Math.Ceiling(length / Math.Max(radius * 0.25f, 1e-3f)));
            foreach (var (collider, shape) in Candidates(layerMask, triggers))
            {
                if (!shape.MayTouch(point1, d, maxDistance, radius + length) && !shape.MayTouch(point2, d, maxDistance, radius + length)) continue;
                if (shape.OverlapsCapsule(point1, point2, radius))
                {
                    if (reportOverlaps) hits.Add(MakeHit(collider, Vector3.zero, -d, 0f, -1));
                    continue;
                }
                bool found = false;
                RaycastHit best = default;
                for (int i = 0; i < samples; i++)
                {
                    var o = samples == 1 ? point1 : Vector3.Lerp(point1, point2, i / (float)(samples - 1));
                    if (shape.SphereCast(o, d, radius, maxDistance, out float t, out var normal, out var point, out int triangle) && (!found || t < best.distance))
                    {
                        best = MakeHit(collider, point, normal, t, triangle);
                        found = true;
                    }
                }
                if (found) hits.Add(best);
            }
            return hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hitInfo = hits.OrderBy(h => h.distance).First();
            return true;
        }

        static int Fill<T>(IEnumerable<T> items, T[] results)
        {
            int n = 0;
            foreach (var item in items)
            {
                if (n >= results.Length) break;
                results[n++] = item;
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => Nearest(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => Nearest(SweepHits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => SweepHits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => Nearest(CapsuleSweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => CapsuleSweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        // A box sweep: spheres as large as the box's thinnest side, packed to fill the box, swept together.
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            // Unity sweeps the exact box. Here spheres as large as the thinnest half extent sit on
            // a grid over the box shrunk by that radius, so they cover it with rounded edges and
            // corners, and a contact at a box corner comes later or not at all. Half extents (1,
            // 0.5, 0.5) give radius 0.5, inner (0.5, 0, 0) and three spheres at local x -0.5, 0
            // and 0.5.
            float radius = Math.Max(Math.Min(halfExtents.x, Math.Min(halfExtents.y, halfExtents.z)), 1e-3f);
            var inner = new Vector3(Math.Max(halfExtents.x - radius, 0f), Math.Max(halfExtents.y - radius, 0f), Math.Max(halfExtents.z - radius, 0f));
            var best = new Dictionary<Collider, RaycastHit>();
            int Steps(float extent) => Math.Max(1, (int)Math.Ceiling(2f * extent / radius) + 1);
            int nx = Steps(inner.x), ny = Steps(inner.y), nz = Steps(inner.z);
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                    for (int k = 0; k < nz; k++)
                    {
                        var local = new Vector3(nx == 1 ? 0f : -inner.x + 2f * inner.x * i / (nx - 1), ny == 1 ? 0f : -inner.y + 2f * inner.y * j / (ny - 1), nz == 1 ? 0f : -inner.z + 2f * inner.z * k / (nz - 1));
                        foreach (var hit in SweepHits(center + orientation * local, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true))
                            if (!best.TryGetValue(hit.collider, out var known) || hit.distance < known.distance) best[hit.collider] = hit;
                    }
            return best.Values.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => OverlapSphereColliders(position, radius, layerMask, queryTriggerInteraction).Any();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => OverlapCapsuleColliders(start, end, radius, layerMask, queryTriggerInteraction).Any();

        static IEnumerable<Collider> OverlapSphereColliders(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (var (collider, shape) in Candidates(layerMask, triggers))
                if (shape.MayTouch(position, Vector3.up, 0f, radius) && shape.OverlapsSphere(position, radius)) yield return collider;
        }

        static IEnumerable<Collider> OverlapCapsuleColliders(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            var span = end - start;
            var direction = span.sqrMagnitude > 0f ? span.normalized : Vector3.up;
            foreach (var (collider, shape) in Candidates(layerMask, triggers))
                if (shape.MayTouch(start, direction, span.magnitude, radius) && shape.OverlapsCapsule(start, end, radius)) yield return collider;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => OverlapSphereColliders(position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => Fill(OverlapSphereColliders(position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => OverlapCapsuleColliders(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = default)
            => Fill(OverlapCapsuleColliders(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = default)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            var box = new BoxShape(center, orientation, halfExtents);
            var reach = box.WorldBounds;
            var results = new List<Collider>();
            foreach (var (collider, shape) in Candidates(layerMask, queryTriggerInteraction))
            {
                var b = shape.WorldBounds;
                if (b.min.x > reach.max.x || b.max.x < reach.min.x || b.min.y > reach.max.y || b.max.y < reach.min.y || b.min.z > reach.max.z || b.max.z < reach.min.z) continue;
                if (shape.OverlapsBox(center, orientation, halfExtents)) results.Add(collider);
            }
            return results.ToArray();
        }
    }
}
