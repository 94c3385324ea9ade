// Stand-in for the physics engine's collision shapes: a collider's shape in world space, with exact queries (no simulation runs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal abstract class PhysicsShape
    {
        internal abstract Bounds WorldBounds { get; }

        // First hit of a ray starting outside the shape; triangle is the mesh triangle hit (-1 for other shapes).
        internal abstract bool Raycast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle);

        // First contact of a sphere of radius r moving from o along d; false when it misses or already overlaps at the start.
        internal abstract bool SphereCast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal, out Vector3 point, out int triangle);

        internal abstract Vector3 ClosestPoint(Vector3 p);

        internal float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        internal virtual bool OverlapsSphere(Vector3 c, float r) => Distance(c) <= r;

        internal abstract bool OverlapsCapsule(Vector3 a, Vector3 b, float r);

        internal abstract bool OverlapsBox(Vector3 center, Quaternion rotation, Vector3 half);

        // Cheap rejection: the swept segment's box misses the shape's box.
        internal bool MayTouch(Vector3 o, Vector3 d, float max, float r)
        {
            var b = WorldBounds;
            var end = o + d * (float.IsInfinity(max) ? 1e7f : max);
            var lo = Geometry.Min(o, end) - new Vector3(r, r, r);
            var hi = Geometry.Max(o, end) + new Vector3(r, r, r);
            var bmin = b.min;
            var bmax = b.max;
            return lo.x <= bmax.x && hi.x >= bmin.x && lo.y <= bmax.y && hi.y >= bmin.y && lo.z <= bmax.z && hi.z >= bmin.z;
        }

        // The distance from a point moving along segment a-b to a convex shape, at its least.
        protected float SegmentDistance(Vector3 a, Vector3 b, Func<Vector3, Vector3> closest)
        {
            var ab = b - a;
            return Geometry.MinimizeConvex(s =>
            {
                var p = a + ab * s;
                return (closest(p) - p).magnitude;
            }, out _);
        }
    }

    internal sealed class SphereShape : PhysicsShape
    {
        readonly Vector3 center;
        readonly float radius;

        internal SphereShape(Vector3 center, float radius)
        {
            this.center = center;
            this.radius = radius;
        }

        internal override Bounds WorldBounds => new Bounds(center, Vector3.one * (radius * 2f));

        internal override bool Raycast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            triangle = -1;
            normal = Vector3.zero;
            if (!Geometry.RaySphere(o, d, center, radius, out t) || t > max) return false;
            normal = (o + d * t - center).normalized;
            return true;
        }

        internal override bool SphereCast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal, out Vector3 point, out int triangle)
        {
            triangle = -1;
            normal = point = Vector3.zero;
            if (!Geometry.RaySphere(o, d, center, radius + r, out t) || t > max) return false;
            normal = (o + d * t - center).normalized;
            point = center + normal * radius;
            return true;
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            var offset = p - center;
            return offset.magnitude <= radius ? p : center + offset.normalized * radius;
        }

        internal override bool OverlapsCapsule(Vector3 a, Vector3 b, float r)
            => Geometry.SegmentPointDistanceSq(center, a, b) <= (radius + r) * (radius + r);

        internal override bool OverlapsBox(Vector3 c, Quaternion rotation, Vector3 half)
            => (Geometry.ClosestPointOnObb(center, c, rotation, half) - center).sqrMagnitude <= radius * radius;
    }

    internal sealed class CapsuleShape : PhysicsShape
    {
        internal readonly Vector3 a, b;
        internal readonly float radius;

        internal CapsuleShape(Vector3 a, Vector3 b, float radius)
        {
            this.a = a;
            this.b = b;
            this.radius = radius;
        }

        internal override Bounds WorldBounds
        {
            get
            {
                var bounds = new Bounds((a + b) * 0.5f, Vector3.zero);
                var pad = new Vector3(radius, radius, radius);
                bounds.SetMinMax(Geometry.Min(a, b) - pad, Geometry.Max(a, b) + pad);
                return bounds;
            }
        }

        internal override bool Raycast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            triangle = -1;
            normal = Vector3.zero;
            if (!Geometry.RayCapsule(o, d, a, b, radius, out t) || t > max) return false;
            var hit = o + d * t;
            normal = (hit - Geometry.ClosestPointOnSegment(hit, a, b)).normalized;
            return true;
        }

        internal override bool SphereCast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal, out Vector3 point, out int triangle)
        {
            triangle = -1;
            normal = point = Vector3.zero;
            if (!Geometry.RayCapsule(o, d, a, b, radius + r, out t) || t > max) return false;
            var hit = o + d * t;
            var axisPoint = Geometry.ClosestPointOnSegment(hit, a, b);
            normal = (hit - axisPoint).normalized;
            point = axisPoint + normal * radius;
            return true;
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            var axisPoint = Geometry.ClosestPointOnSegment(p, a, b);
            var offset = p - axisPoint;
            return offset.magnitude <= radius ? p : axisPoint + offset.normalized * radius;
        }

        internal override bool OverlapsCapsule(Vector3 p, Vector3 q, float r)
            => Geometry.SegmentSegmentDistanceSq(a, b, p, q, out _, out _) <= (radius + r) * (radius + r);

        internal override bool OverlapsBox(Vector3 c, Quaternion rotation, Vector3 half)
            => SegmentDistance(a, b, p => Geometry.ClosestPointOnObb(p, c, rotation, half)) <= radius;
    }

    internal sealed class BoxShape : PhysicsShape
    {
        readonly Vector3 center, half;
        readonly Quaternion rotation;

        internal BoxShape(Vector3 center, Quaternion rotation, Vector3 half)
        {
            this.center = center;
            this.rotation = rotation;
            this.half = half;
        }

        internal override Bounds WorldBounds
        {
            get
            {
                var x = rotation * new Vector3(half.x, 0f, 0f);
                var y = rotation * new Vector3(0f, half.y, 0f);
                var z = rotation * new Vector3(0f, 0f, half.z);
                var extents = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(center, extents * 2f);
            }
        }

        internal override bool Raycast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            triangle = -1;
            return Geometry.RayObb(o, d, center, rotation, half, out t, out normal) && t <= max;
        }

        // The box grown by r (Minkowski sum with a sphere) is the union of the box grown along each axis alone and a capsule round each edge.
        internal override bool SphereCast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal, out Vector3 point, out int triangle)
        {
            triangle = -1;
            normal = point = Vector3.zero;
            t = float.PositiveInfinity;
            if (Distance(o) < r) return false;
            var inv = Quaternion.Inverse(rotation);
            var lo = inv * (o - center);
            var ld = inv * d;
            Vector3 localNormal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                var grown = new Vector3(half.x + (axis == 0 ? r : 0f), half.y + (axis == 1 ? r : 0f), half.z + (axis == 2 ? r : 0f));
                if (Geometry.RayAabb(lo, ld, grown, out float tf, out int face, out float sign) && tf < t)
                {
                    t = tf;
                    localNormal = new Vector3(face == 0 ? sign : 0f, face == 1 ? sign : 0f, face == 2 ? sign : 0f);
                }
            }
            foreach (var (ea, eb) in Edges())
                if (Geometry.RayCapsule(lo, ld, ea, eb, r, out float te) && te < t)
                {
                    t = te;
                    var hit = lo + ld * te;
                    localNormal = (hit - Geometry.ClosestPointOnSegment(hit, ea, eb)).normalized;
                }
            if (float.IsPositiveInfinity(t) || t > max) return false;
            var centerAtHit = lo + ld * t;
            normal = rotation * localNormal;
            point = center + rotation * (centerAtHit - localNormal * r);
            return true;
        }

        IEnumerable<(Vector3, Vector3)> Edges()
        {
            for (int axis = 0; axis < 3; axis++)
                for (int s1 = -1; s1 <= 1; s1 += 2)
                    for (int s2 = -1; s2 <= 1; s2 += 2)
                    {
                        Vector3 p, q;
                        if (axis == 0) { p = new Vector3(-half.x, s1 * half.y, s2 * half.z); q = new Vector3(half.x, s1 * half.y, s2 * half.z); }
                        else if (axis == 1) { p = new Vector3(s1 * half.x, -half.y, s2 * half.z); q = new Vector3(s1 * half.x, half.y, s2 * half.z); }
                        else { p = new Vector3(s1 * half.x, s2 * half.y, -half.z); q = new Vector3(s1 * half.x, s2 * half.y, half.z); }
                        yield return (p, q);
                    }
        }

        internal override Vector3 ClosestPoint(Vector3 p) => Geometry.ClosestPointOnObb(p, center, rotation, half);

        internal override bool OverlapsCapsule(Vector3 a, Vector3 b, float r) => SegmentDistance(a, b, ClosestPoint) <= r;

        internal override bool OverlapsBox(Vector3 c, Quaternion rot, Vector3 h) => Geometry.ObbOverlapsObb(center, rotation, half, c, rot, h);
    }

    // A mesh collider's triangles in world space, in a bounding-volume tree; only front faces stop a ray, as with Unity's default.
    internal sealed class MeshShape : PhysicsShape
    {
        const int LeafSize = 4;
        readonly Vector3[] vertices;
        readonly int[] triangles;
        readonly Bounds bounds;
        // The tree: a node is a leaf over order[start .. start + count) when count > 0, else its children are node + 1 and right.
        readonly int[] order;
        readonly List<Vector3> nodeMin = new List<Vector3>(), nodeMax = new List<Vector3>();
        readonly List<int> nodeStart = new List<int>(), nodeCount = new List<int>(), nodeRight = new List<int>();

        internal MeshShape(Vector3[] worldVertices, int[] triangles)
        {
            vertices = worldVertices;
            this.triangles = triangles;
            order = new int[triangles.Length / 3];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            if (order.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var centroids = new Vector3[order.Length];
            for (int i = 0; i < order.Length; i++)
            {
                Triangle(i, out var a, out var b, out var c);
                centroids[i] = (a + b + c) / 3f;
            }
            Build(0, order.Length, centroids);
            bounds = new Bounds((nodeMin[0] + nodeMax[0]) * 0.5f, nodeMax[0] - nodeMin[0]);
        }

        int Build(int start, int count, Vector3[] centroids)
        {
            int node = nodeMin.Count;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            Vector3 cmin = min, cmax = max;
            for (int i = start; i < start + count; i++)
            {
                Triangle(order[i], out var a, out var b, out var c);
                min = Geometry.Min(min, Geometry.Min(a, Geometry.Min(b, c)));
                max = Geometry.Max(max, Geometry.Max(a, Geometry.Max(b, c)));
                cmin = Geometry.Min(cmin, centroids[order[i]]);
                cmax = Geometry.Max(cmax, centroids[order[i]]);
            }
            nodeMin.Add(min);
            nodeMax.Add(max);
            nodeStart.Add(start);
            nodeCount.Add(count);
            nodeRight.Add(-1);
            if (count <= LeafSize) return node;
            // Split at the median along the axis where the centroids spread most.
            var spread = cmax - cmin;
            int axis = spread.x >= spread.y && spread.x >= spread.z ? 0 : spread.y >= spread.z ? 1 : 2;
            var keys = new float[count];
            var items = new int[count];
            for (int i = 0; i < count; i++)
            {
                items[i] = order[start + i];
                var c = centroids[items[i]];
                keys[i] = axis == 0 ? c.x : axis == 1 ? c.y : c.z;
            }
            Array.Sort(keys, items);
            Array.Copy(items, 0, order, start, count);
            int half = count / 2;
            nodeCount[node] = 0;
            Build(start, half, centroids);
            nodeRight[node] = Build(start + half, count - half, centroids);
            return node;
        }

        // Calls visit for each triangle in the leaves whose box passes the test; visit returns false to stop.
        void Visit(Func<Vector3, Vector3, bool> boxTest, Func<int, bool> visit)
        {
            if (order.Length == 0) return;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int node = stack.Pop();
                if (!boxTest(nodeMin[node], nodeMax[node])) continue;
                if (nodeCount[node] > 0)
                {
                    for (int i = nodeStart[node]; i < nodeStart[node] + nodeCount[node]; i++)
                        if (!visit(order[i])) return;
                }
                else
                {
                    stack.Push(nodeRight[node]);
                    stack.Push(node + 1);
                }
            }
        }

        // Whether the ray's stretch from 0 to tmax passes through the box grown by pad.
        static bool RayTouchesBox(Vector3 o, Vector3 d, float tmax, Vector3 min, Vector3 max, float pad)
        {
            float t0 = 0f, t1 = tmax;
            for (int axis = 0; axis < 3; axis++)
            {
                float oi = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float di = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = (axis == 0 ? min.x : axis == 1 ? min.y : min.z) - pad;
                float hi = (axis == 0 ? max.x : axis == 1 ? max.y : max.z) + pad;
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float a = (lo - oi) / di, b = (hi - oi) / di;
                if (a > b) (a, b) = (b, a);
                t0 = Math.Max(t0, a);
                t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            return true;
        }

        static bool BoxesTouch(Vector3 min, Vector3 max, Vector3 lo, Vector3 hi)
            => lo.x <= max.x && hi.x >= min.x && lo.y <= max.y && hi.y >= min.y && lo.z <= max.z && hi.z >= min.z;

        static float BoxDistanceSq(Vector3 p, Vector3 min, Vector3 max)
        {
            float dx = Math.Max(Math.Max(min.x - p.x, 0f), p.x - max.x);
            float dy = Math.Max(Math.Max(min.y - p.y, 0f), p.y - max.y);
            float dz = Math.Max(Math.Max(min.z - p.z, 0f), p.z - max.z);
            return dx * dx + dy * dy + dz * dz;
        }

        internal override Bounds WorldBounds => bounds;

        void Triangle(int i, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            a = vertices[triangles[i * 3]];
            b = vertices[triangles[i * 3 + 1]];
            c = vertices[triangles[i * 3 + 2]];
        }

        internal override bool Raycast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal, out int triangle)
        {
            float best = max;
            int hitTriangle = -1;
            var hitNormal = Vector3.zero;
            Visit((lo, hi) => RayTouchesBox(o, d, best, lo, hi, 0f), i =>
            {
                Triangle(i, out var a, out var b, out var c);
                if (Geometry.RayTriangle(o, d, a, b, c, false, out float th) && th <= best && (hitTriangle < 0 || th < best))
                {
                    best = th;
                    hitTriangle = i;
                    hitNormal = Vector3.Cross(b - a, c - a).normalized;
                }
                return true;
            });
            t = best;
            normal = hitNormal;
            triangle = hitTriangle;
            return triangle >= 0;
        }

        // The triangle grown by r: its front face lifted by r, and a capsule round each edge.
        internal override bool SphereCast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal, out Vector3 point, out int triangle)
        {
            float best = max;
            int hitTriangle = -1;
            Vector3 hitNormal = Vector3.zero, hitPoint = Vector3.zero;
            if (OverlapsSphere(o, r))
            {
                t = 0f;
                normal = point = Vector3.zero;
                triangle = -1;
                return false;
            }
            Visit((lo, hi) => RayTouchesBox(o, d, best, lo, hi, r), i =>
            {
                Triangle(i, out var a, out var b, out var c);
                var n = Vector3.Cross(b - a, c - a).normalized;
                if (n.sqrMagnitude == 0f) return true;
                var lift = n * r;
                if (Geometry.RayTriangle(o, d, a + lift, b + lift, c + lift, false, out float tf) && tf <= best && (hitTriangle < 0 || tf < best))
                {
                    best = tf;
                    hitTriangle = i;
                    hitNormal = n;
                    hitPoint = o + d * tf - lift;
                }
                foreach (var (ea, eb) in new[] { (a, b), (b, c), (c, a) })
                    if (Geometry.RayCapsule(o, d, ea, eb, r, out float te) && te <= best && (hitTriangle < 0 || te < best))
                    {
                        best = te;
                        hitTriangle = i;
                        var hit = o + d * te;
                        hitPoint = Geometry.ClosestPointOnSegment(hit, ea, eb);
                        hitNormal = (hit - hitPoint).normalized;
                    }
                return true;
            });
            t = best;
            normal = hitNormal;
            point = hitPoint;
            triangle = hitTriangle;
            return triangle >= 0;
        }

        /// <summary>
        /// Unlike Unity's Collider.ClosestPoint, which returns the point itself when it lies inside
        /// the collider, this stub returns the nearest point on the mesh's triangles, so a point
        /// inside a closed mesh is moved out to its surface. With no triangles, Visit returns at
        /// once and the point itself comes back.
        /// </summary>
        internal override Vector3 ClosestPoint(Vector3 p)
        {
            var best = p;
            float bestDistance = float.PositiveInfinity;
            Visit((lo, hi) => BoxDistanceSq(p, lo, hi) < bestDistance, i =>
            {
                Triangle(i, out var a, out var b, out var c);
                var q = Geometry.ClosestPointOnTriangle(p, a, b, c);
                float distance = (q - p).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = q;
                }
                return true;
            });
            return best;
        }

        internal override bool OverlapsSphere(Vector3 center, float r)
        {
            bool found = false;
            Visit((lo, hi) => BoxDistanceSq(center, lo, hi) <= r * r, i =>
            {
                Triangle(i, out var a, out var b, out var c);
                found = (Geometry.ClosestPointOnTriangle(center, a, b, c) - center).sqrMagnitude <= r * r;
                return !found;
            });
            return found;
        }

        internal override bool OverlapsCapsule(Vector3 p, Vector3 q, float r)
        {
            var pad = new Vector3(r, r, r);
            Vector3 lo = Geometry.Min(p, q) - pad, hi = Geometry.Max(p, q) + pad;
            bool found = false;
            Visit((min, max) => BoxesTouch(min, max, lo, hi), i =>
            {
                Triangle(i, out var a, out var b, out var c);
                found = SegmentDistance(p, q, x => Geometry.ClosestPointOnTriangle(x, a, b, c)) <= r;
                return !found;
            });
            return found;
        }

        internal override bool OverlapsBox(Vector3 center, Quaternion rotation, Vector3 half)
        {
            var box = new BoxShape(center, rotation, half).WorldBounds;
            bool found = false;
            Visit((min, max) => BoxesTouch(min, max, box.min, box.max), i =>
            {
                Triangle(i, out var a, out var b, out var c);
                found = Geometry.ObbOverlapsTriangle(center, rotation, half, a, b, c);
                return !found;
            });
            return found;
        }
    }
}
