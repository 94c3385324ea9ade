// Stand-in for the physics engine's narrow phase: exact ray, sweep, distance and overlap tests against spheres, capsules, boxes and triangles.
using System;

namespace UnityEngine
{
    internal static class Geometry
    {
        const float Epsilon = 1e-7f;

        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        // Smallest t >= 0 where the ray enters the sphere; false when it misses or starts inside.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        // Ray against the capsule (segment a-b, radius r): the cylinder's side, or the nearer end sphere.
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            if (SegmentPointDistanceSq(o, a, b) <= r * r) return false;
            var axis = b - a;
            float len2 = Vector3.Dot(axis, axis);
            bool hit = false;
            if (len2 > Epsilon)
            {
                // Solve |(o + t d - a) x axis|^2 = r^2 |axis|^2 for the side of the cylinder.
                var m = o - a;
                float md = Vector3.Dot(m, axis), nd = Vector3.Dot(d, axis);
                float qa = len2 - nd * nd;
                float qb = len2 * Vector3.Dot(m, d) - md * nd;
                float qc = len2 * (Vector3.Dot(m, m) - r * r) - md * md;
                if (Math.Abs(qa) > Epsilon)
                {
                    float disc = qb * qb - qa * qc;
                    if (disc >= 0f)
                    {
                        float tc = (-qb - (float)Math.Sqrt(disc)) / qa;
                        float s = md + tc * nd;
                        if (tc >= 0f && s >= 0f && s <= len2)
                        {
                            t = tc;
                            hit = true;
                        }
                    }
                }
            }
            if (RaySphere(o, d, a, r, out float ta) && ta < t) { t = ta; hit = true; }
            if (RaySphere(o, d, b, r, out float tb) && tb < t) { t = tb; hit = true; }
            return hit;
        }

        // Ray against an axis-aligned box given in its own frame; axis is the face entered (0..2) and sign its side.
        internal static bool RayAabb(Vector3 o, Vector3 d, Vector3 half, out float t, out int axis, out float sign)
        {
            t = 0f;
            axis = 0;
            sign = 1f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(o, i), di = Axis(d, i), hi = Axis(half, i);
                if (oi < -hi || oi > hi) inside = false;
                if (Math.Abs(di) < Epsilon)
                {
                    if (oi < -hi || oi > hi) return false;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float s = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1f;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = s;
                }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (inside || tmax < 0f || tmin < 0f) return false;
            t = tmin;
            return true;
        }

        // Ray against an oriented box; the normal is the face entered, in world space.
        internal static bool RayObb(Vector3 o, Vector3 d, Vector3 center, Quaternion rotation, Vector3 half, out float t, out Vector3 normal)
        {
            var inv = Quaternion.Inverse(rotation);
            normal = Vector3.zero;
            if (!RayAabb(inv * (o - center), inv * d, half, out t, out int axis, out float sign)) return false;
            normal = rotation * new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return true;
        }

        // Ray against a triangle's front face (the side Cross(b - a, c - a) points to), or both faces when twoSided.
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool twoSided, out float t)
        {
            t = 0f;
            var e1 = b - a;
            var e2 = c - a;
            var n = Vector3.Cross(e1, e2);
            float facing = Vector3.Dot(d, n);
            if (facing >= 0f && !twoSided) return false;
            var p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            var s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        internal static Vector3 ClosestPointOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < Epsilon) return a;
            float s = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * s;
        }

        internal static float SegmentPointDistanceSq(Vector3 p, Vector3 a, Vector3 b) => (p - ClosestPointOnSegment(p, a, b)).sqrMagnitude;

        // Closest points of two segments (p1-q1, p2-q2).
        internal static float SegmentSegmentDistanceSq(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            var d1 = q1 - p1;
            var d2 = q2 - p2;
            var r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= Epsilon && e <= Epsilon)
            {
                c1 = p1;
                c2 = p2;
                return (c1 - c2).sqrMagnitude;
            }
            if (a <= Epsilon)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= Epsilon)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > Epsilon ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).sqrMagnitude;
        }

        internal static Vector3 ClosestPointOnObb(Vector3 p, Vector3 center, Quaternion rotation, Vector3 half)
        {
            var local = Quaternion.Inverse(rotation) * (p - center);
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return center + rotation * clamped;
        }

        // The point of triangle abc nearest to p (by the triangle's Voronoi regions).
        internal static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // The least value over s in [0, 1] of a convex function (the distance from a point moving along a segment to a convex shape).
        internal static float MinimizeConvex(Func<float, float> f, out float best)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(m1) <= f(m2)) hi = m2;
                else lo = m1;
            }
            best = (lo + hi) * 0.5f;
            float value = f(best);
            float end0 = f(0f), end1 = f(1f);
            if (end0 < value) { value = end0; best = 0f; }
            if (end1 < value) { value = end1; best = 1f; }
            return value;
        }

        // Separating-axis test between an oriented box and a triangle.
        internal static bool ObbOverlapsTriangle(Vector3 center, Quaternion rotation, Vector3 half, Vector3 a, Vector3 b, Vector3 c)
        {
            var inv = Quaternion.Inverse(rotation);
            var v0 = inv * (a - center);
            var v1 = inv * (b - center);
            var v2 = inv * (c - center);
            var axes = new Vector3[13];
            int n = 0;
            axes[n++] = Vector3.right;
            axes[n++] = Vector3.up;
            axes[n++] = Vector3.forward;
            var e0 = v1 - v0;
            var e1 = v2 - v1;
            var e2 = v0 - v2;
            axes[n++] = Vector3.Cross(e0, e1);
            foreach (var edge in new[] { e0, e1, e2 })
                foreach (var box in new[] { Vector3.right, Vector3.up, Vector3.forward })
                    axes[n++] = Vector3.Cross(box, edge);
            foreach (var axis in axes)
            {
                if (axis.sqrMagnitude < 1e-12f) continue;
                float p0 = Vector3.Dot(v0, axis), p1 = Vector3.Dot(v1, axis), p2 = Vector3.Dot(v2, axis);
                float r = half.x * Math.Abs(axis.x) + half.y * Math.Abs(axis.y) + half.z * Math.Abs(axis.z);
                if (Math.Min(p0, Math.Min(p1, p2)) > r || Math.Max(p0, Math.Max(p1, p2)) < -r) return false;
            }
            return true;
        }

        // Separating-axis test between two oriented boxes.
        internal static bool ObbOverlapsObb(Vector3 c1, Quaternion r1, Vector3 h1, Vector3 c2, Quaternion r2, Vector3 h2)
        {
            var a = new[] { r1 * Vector3.right, r1 * Vector3.up, r1 * Vector3.forward };
            var b = new[] { r2 * Vector3.right, r2 * Vector3.up, r2 * Vector3.forward };
            var t = c2 - c1;
            bool Separated(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1e-12f) return false;
                float ra = h1.x * Math.Abs(Vector3.Dot(a[0], axis)) + h1.y * Math.Abs(Vector3.Dot(a[1], axis)) + h1.z * Math.Abs(Vector3.Dot(a[2], axis));
                float rb = h2.x * Math.Abs(Vector3.Dot(b[0], axis)) + h2.y * Math.Abs(Vector3.Dot(b[1], axis)) + h2.z * Math.Abs(Vector3.Dot(b[2], axis));
                return Math.Abs(Vector3.Dot(t, axis)) > ra + rb;
            }
            for (int i = 0; i < 3; i++)
            {
                if (Separated(a[i]) || Separated(b[i])) return false;
                for (int j = 0; j < 3; j++)
                    if (Separated(Vector3.Cross(a[i], b[j]))) return false;
            }
            return true;
        }
    }
}
