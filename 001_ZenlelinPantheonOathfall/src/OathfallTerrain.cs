/*
 * Builds the fixed Oathfall layout and its procedural meshes. Tunnel centrelines are generated
 * from 2D control points: corners are rounded with Bezier arcs, and the height eases between two
 * levels. The walking route stitches the layer anchors, both tunnels and hand-placed links
 * together. Static initializers run in declaration order, so WalkingRoute must stay after
 * LayerAnchors and TunnelPaths. Every mesh builder appends vertices and index triangles into
 * MeshData, whose Finish produces the Unity Mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
/// <summary>
/// A centreline of world points with defaults of width 12 and clearance 10; the constructor keeps a
/// reference to the given array.
/// </summary>
public sealed class OathfallTunnelPath
{
    public string id; public Vector3[] points; public float width; public float clearance;
    public OathfallTunnelPath(string name, Vector3[] path) { id = name; points = path; width = 12; clearance = 10; }
}

public static class OathfallTerrain
{
    public static readonly Vector3[] LayerAnchors =
    {
        new Vector3(0, 0, -8), new Vector3(-12, 12, 76), new Vector3(0, 24, 112)
    };

    /// <summary>
    /// Control points lie in the XZ plane, with Vector2.y becoming world z; each tunnel climbs from
    /// the first height to the second, peaking near control point 3.
    /// </summary>
    public static readonly OathfallTunnelPath[] TunnelPaths =
    {
        MakeTunnel("lower-middle-west", new[]
        {
            new Vector2(-24, 4), new Vector2(-50.5f, 36), new Vector2(-50.5f, 94),
            new Vector2(-42, 115), new Vector2(-20, 118), new Vector2(-12, 106)
        }, 0, 12, 3),
        MakeTunnel("middle-upper-east", new[]
        {
            new Vector2(28, 52), new Vector2(56, 62), new Vector2(56, 128),
            new Vector2(46, 151), new Vector2(24, 152), new Vector2(16, 136)
        }, 12, 24, 3)
    };

    public static readonly OathfallPadAnchor[] PadAnchors =
    {
        new OathfallPadAnchor("lower-middle", new Vector3(-41, 0, 46), new Vector3(-23, 12, 58), 1.6f),
        new OathfallPadAnchor("middle-lower", new Vector3(16, 12, 42), new Vector3(28, 0, 20), 1.6f),
        new OathfallPadAnchor("middle-upper", new Vector3(41, 12, 87), new Vector3(23, 24, 100), 1.6f),
        new OathfallPadAnchor("upper-middle", new Vector3(-22, 24, 89), new Vector3(-28, 12, 68), 1.6f)
    };

    public static readonly Vector3[] PadApproachAnchors =
    {
        new Vector3(-35, 0, 46), new Vector3(16, 12, 48), new Vector3(35, 12, 87), new Vector3(-16, 24, 89)
    };

    public static readonly Vector3[] WalkingRoute = MakeWalkingRoute();

    /// <summary>
    /// Smoothstep 3t² − 2t³ on t clamped to [0, 1]; 0.5 maps to 0.5, and the slope is zero at both
    /// ends.
    /// </summary>
    private static float Ease(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Appends the points after a, up to and including b, at most 1.25 apart. A 5-unit span adds
    /// points at 1.25, 2.5, 3.75 and 5; a zero-length span still adds b once.
    /// </summary>
    private static void Line(List<Vector2> output, Vector2 a, Vector2 b)
    {
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 1.25f));
        for (int step = 1; step <= steps; step++) output.Add(Vector2.Lerp(a, b, step / (float)steps));
    }

    /// <summary>
    /// Each interior control point is replaced by a cubic Bezier from entry to exit. These are set
    /// back by up to 12 units or 45% of the shorter adjacent segment, whichever is less, and Line
    /// fills the straight runs.
    /// </summary>
    private static OathfallTunnelPath MakeTunnel(string id, Vector2[] controls, float low, float high, int plateau)
    {
        var flat = new List<Vector2> { controls[0] };
        for (int index = 1; index < controls.Length - 1; index++)
        {
            Vector2 previous = (controls[index] - controls[index - 1]).normalized;
            Vector2 next = (controls[index + 1] - controls[index]).normalized;
            float turn = Mathf.Acos(Mathf.Clamp(Vector2.Dot(previous, next), -1, 1));
            float distance = Mathf.Min(12, Mathf.Min(Vector2.Distance(controls[index], controls[index - 1]),
                Vector2.Distance(controls[index + 1], controls[index])) * .45f);
            Vector2 entry = controls[index] - previous * distance, exit = controls[index] + next * distance;
            Line(flat, flat[flat.Count - 1], entry);
            // The radius r is distance / tan(θ/2) and the handle is 4/3·tan(θ/4)·r, the usual
            // cubic approximation of a circular arc. A straight control point gives zero handles,
            // and so a straight curve.
            float radius = distance / Mathf.Max(.01f, Mathf.Tan(turn * .5f));
            float handle = 4f / 3f * Mathf.Tan(turn / 4) * radius;
            Vector2 c1 = entry + previous * handle, c2 = exit - next * handle;
            int steps = Mathf.Max(8, Mathf.CeilToInt(distance * 2));
            for (int step = 1; step <= steps; step++)
            {
                float t = step / (float)steps, inverse = 1 - t;
                flat.Add(inverse * inverse * inverse * entry + 3 * inverse * inverse * t * c1
                    + 3 * inverse * t * t * c2 + t * t * t * exit);
            }
        }
        Line(flat, flat[flat.Count - 1], controls[controls.Length - 1]);
        var distances = new float[flat.Count];
        // The crown is the flattened point nearest controls[plateau]; height eases over the arc
        // length up to 6 units before it, then stays at high.
        int crown = 0;
        float bestCrown = float.MaxValue;
        for (int index = 0; index < flat.Count; index++)
        {
            if (index > 0) distances[index] = distances[index - 1] + Vector2.Distance(flat[index - 1], flat[index]);
            float d = (flat[index] - controls[plateau]).sqrMagnitude;
            if (d < bestCrown) { bestCrown = d; crown = index; }
        }
        float divergence = distances[crown] - 6;
        // Throwing here happens while the static fields initialize, so the whole type fails to
        // load.
        if (divergence < 100) throw new InvalidOperationException("Oathfall tunnel rise length too short");
        var points = new Vector3[flat.Count];
        for (int index = 0; index < points.Length; index++)
            points[index] = new Vector3(flat[index].x, Mathf.Lerp(low, high, Ease(distances[index] / divergence)), flat[index].y);
        return new OathfallTunnelPath(id, points);
    }

    private static Vector3[] MakeWalkingRoute()
    {
        var output = new List<Vector3> { LayerAnchors[0] };
        output.AddRange(TunnelPaths[0].points);
        output.AddRange(new[] { new Vector3(-20, 12, 90), new Vector3(-20, 12, 64), new Vector3(-16, 12, 52), new Vector3(12, 12, 48) });
        output.AddRange(TunnelPaths[1].points);
        output.Add(new Vector3(0, 24, 128));
        output.Add(LayerAnchors[2]);
        return output.ToArray();
    }

    /// <summary>
    /// Builds a closed disk from three parts: an apex plus 11 rings of 160 vertices on top; a
    /// centre plus 11 matching rings underneath at height − depth; and a skirt joining the two
    /// outer rings. Top ring r starts at index 1 + r·160, and the bottom rings start at flat, which
    /// is 1762.
    /// </summary>
    internal static Mesh Layer(string name, Vector2 center, Vector2 radius, float height, float depth)
    {
        float[] rings = { .15f, .3f, .45f, .6f, .75f, .84f, .9f, .94f, .965f, .985f, 1f };
        var mesh = new MeshData();
        int apex = mesh.Add(new Vector3(center.x, height, center.y));
        float plateau = height == 0 ? 3 : 2;
        float drop = height == 0 ? 1.5f : .6f;
        foreach (float ring in rings) for (int index = 0; index < 160; index++)
        {
            // scale is the distance in from the rim along the shorter radius. inside rises from 0
            // to 1 over the last plateau units, and the quarter-circle term lowers the rim by
            // drop. For height 0 that puts the rim at −1.5.
            float angle = index * Mathf.PI * 2 / 160, scale = (1 - ring) * Mathf.Min(radius.x, radius.y);
            float inside = 1 - Mathf.Clamp01(scale / plateau);
            float bend = 1 + .015f * Mathf.Sin(angle * 3) + .01f * Mathf.Cos(angle * 5);
            mesh.Add(new Vector3(center.x + Mathf.Cos(angle) * radius.x * ring * bend,
                height - drop * (1 - Mathf.Sqrt(Mathf.Max(0, 1 - inside * inside))),
                center.y + Mathf.Sin(angle) * radius.y * ring * bend));
        }
        // Top triangles wind apex, next, current; the underside reverses this order.
        for (int index = 0; index < 160; index++) mesh.Tri(apex, 1 + (index + 1) % 160, 1 + index);
        for (int band = 0; band < rings.Length - 1; band++) for (int index = 0; index < 160; index++)
        {
            int top = 1 + band * 160 + index, right = 1 + band * 160 + (index + 1) % 160, bottom = top + 160, rightBottom = right + 160;
            mesh.Tri(top, right, bottom); mesh.Tri(right, rightBottom, bottom);
        }
        int deepCenter = mesh.Add(new Vector3(center.x, height - depth, center.y));
        int flat = mesh.vertices.Count;
        foreach (float ring in rings) for (int index = 0; index < 160; index++)
        {
            float angle = index * Mathf.PI * 2 / 160;
            // The underside tucks in toward the rim, by 2.5% at ring 1, and rises 0.2 units there.
            float scale = ring * (1 - .025f * ring * ring) * (1 + .015f * Mathf.Sin(angle * 3) + .01f * Mathf.Cos(angle * 5));
            mesh.Add(new Vector3(center.x + Mathf.Cos(angle) * radius.x * scale, height - depth + .2f * ring * ring,
                center.y + Mathf.Sin(angle) * radius.y * scale));
        }
        for (int index = 0; index < 160; index++) mesh.Tri(deepCenter, flat + index, flat + (index + 1) % 160);
        for (int band = 0; band < rings.Length - 1; band++) for (int index = 0; index < 160; index++)
        {
            int top = flat + band * 160 + index, right = flat + band * 160 + (index + 1) % 160, bottom = top + 160, rightBottom = right + 160;
            mesh.Tri(top, bottom, right); mesh.Tri(right, bottom, rightBottom);
        }
        int outerTop = 1 + (rings.Length - 1) * 160, outerBottom = flat + (rings.Length - 1) * 160;
        for (int index = 0; index < 160; index++) mesh.Quad(outerTop + index, outerTop + (index + 1) % 160, outerBottom + index, outerBottom + (index + 1) % 160);
        return mesh.Finish(name);
    }

    /// <summary>
    /// Horizontal right-hand direction from the neighbouring points, clamped at the ends; zeroing y
    /// keeps floor and roof level across a slope.
    /// </summary>
    private static Vector3 Right(Vector3[] path, int index)
    {
        Vector3 side = path[Mathf.Min(index + 1, path.Length - 1)] - path[Mathf.Max(0, index - 1)];
        side.y = 0;
        return Vector3.Cross(Vector3.up, side).normalized;
    }

    /// <summary>
    /// Four vertices per point: left and right at 6 units out, plus the same pair one unit lower.
    /// Quads cover the top, bottom and sides between sections, then the two end caps.
    /// </summary>
    internal static Mesh TunnelFloor(OathfallTunnelPath path)
    {
        var mesh = new MeshData();
        for (int index = 0; index < path.points.Length; index++)
        {
            Vector3 side = Right(path.points, index) * 6;
            mesh.Add(path.points[index] - side); mesh.Add(path.points[index] + side);
            mesh.Add(path.points[index] - side - Vector3.up); mesh.Add(path.points[index] + side - Vector3.up);
        }
        for (int section = 0; section < path.points.Length - 1; section++)
        {
            int a = section * 4, b = a + 4;
            mesh.Quad(a, b, a + 1, b + 1); mesh.Quad(a + 2, a + 3, b + 2, b + 3);
            mesh.Quad(a, a + 2, b, b + 2); mesh.Quad(a + 1, b + 1, a + 3, b + 3);
        }
        mesh.Quad(0, 1, 2, 3); int end = (path.points.Length - 1) * 4; mesh.Quad(end, end + 2, end + 1, end + 3);
        return mesh.Finish(path.id + "-floor");
    }

    /// <summary>
    /// The 23-point profile climbs a 6-unit wall, crosses a half-ellipse rising 4 more, and drops
    /// to the right base. Each section stores this inner ring, then an outer copy widened to 7.3
    /// and offset 1.3 up, or down at the base, so section s starts at s·46.
    /// </summary>
    internal static Mesh TunnelRoof(OathfallTunnelPath path)
    {
        var mesh = new MeshData();
        var profile = new List<Vector2> { new Vector2(-6, 0), new Vector2(-6, 6) };
        for (int step = 1; step <= 20; step++)
        {
            float angle = Mathf.PI - step * Mathf.PI / 20;
            profile.Add(new Vector2(6 * Mathf.Cos(angle), 6 + 4 * Mathf.Sin(angle)));
        }
        profile.Add(new Vector2(6, 0));
        int count = profile.Count;
        for (int section = 0; section < path.points.Length; section++)
        {
            Vector3 side = Right(path.points, section);
            foreach (var p in profile) mesh.Add(path.points[section] + side * p.x + Vector3.up * p.y);
            foreach (var p in profile)
            {
                var extended = new Vector2(p.x * 1.2166667f, p.y + (p.y > .01f ? 1.3f : -1.3f));
                mesh.Add(path.points[section] + side * extended.x + Vector3.up * extended.y);
            }
        }
        for (int section = 0; section < path.points.Length - 1; section++) for (int index = 0; index < count - 1; index++)
        {
            int a = section * count * 2 + index, b = a + count * 2;
            mesh.Quad(a, a + 1, b, b + 1); mesh.Quad(a + count, b + count, a + count + 1, b + count + 1);
        }
        // Closes the base strips by joining inner and outer vertex 0, and inner and outer vertex
        // count − 1, along the tunnel.
        for (int section = 0; section < path.points.Length - 1; section++)
        {
            int a = section * count * 2, b = a + count * 2;
            mesh.Quad(a, b, a + count, b + count); mesh.Quad(a + count - 1, a + count * 2 - 1, b + count - 1, b + count * 2 - 1);
        }
        // End caps join the inner and outer rings at the first and last sections.
        for (int index = 0; index < count - 1; index++)
        {
            mesh.Quad(index, index + count, index + 1, index + count + 1);
            int end = (path.points.Length - 1) * count * 2 + index;
            mesh.Quad(end, end + 1, end + count, end + count + 1);
        }
        return mesh.Finish(path.id + "-arched-rock-shell");
    }

    /// <summary>
    /// Six rings of 24 vertices taper upward, twisting 0.13 radians per ring with a 3-lobed ±16%
    /// bulge. Triangle fans to centre vertices 144 (bottom) and 145 (top) close the ends.
    /// </summary>
    internal static Mesh Stem()
    {
        var mesh = new MeshData();
        Vector3[] centers = { new Vector3(0, -1, 70), new Vector3(0, 2, 70), new Vector3(2, 8, 72),
            new Vector3(-2, 14, 74), new Vector3(0, 20, 77), new Vector3(0, 23.5f, 80) };
        float[] radii = { 10, 8, 6.5f, 5, 3.8f, 2.5f };
        for (int section = 0; section < centers.Length; section++) for (int step = 0; step < 24; step++)
        {
            float angle = step * Mathf.PI * 2 / 24 + section * .13f;
            float bend = 1 + .16f * Mathf.Cos(angle * 3 + section * .2f);
            mesh.Add(centers[section] + new Vector3(Mathf.Cos(angle) * radii[section] * bend, 0,
                Mathf.Sin(angle) * radii[section] * bend));
        }
        for (int section = 0; section < centers.Length - 1; section++) for (int step = 0; step < 24; step++)
        {
            int a = section * 24 + step, b = section * 24 + (step + 1) % 24; mesh.Quad(a, a + 24, b, b + 24);
        }
        int bottom = mesh.Add(centers[0]), top = mesh.Add(centers[centers.Length - 1]);
        for (int step = 0; step < 24; step++)
        {
            int next = (step + 1) % 24;
            mesh.Tri(bottom, step, next); mesh.Tri(top, (centers.Length - 1) * 24 + next, (centers.Length - 1) * 24 + step);
        }
        return mesh.Finish("OathfallOriginalSproutingStem");
    }

    internal sealed class MeshData
    {
        internal readonly List<Vector3> vertices = new List<Vector3>();
        internal readonly List<int> triangles = new List<int>();
        internal int Add(Vector3 p) { vertices.Add(p); return vertices.Count - 1; }
        internal void Tri(int a, int b, int c) { triangles.Add(a); triangles.Add(b); triangles.Add(c); }
        /// <summary>
        /// Splits into (a, b, c) and (b, d, c), so a–b and c–d are opposite edges; callers pass
        /// corners in that order, not around the loop.
        /// </summary>
        internal void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(b, d, c); }
        internal Mesh Finish(string name)
        {
            // The 60000 cap keeps meshes within Unity's default 16-bit index format, which allows
            // up to 65535 vertices.
            if (vertices.Count > 60000) throw new InvalidOperationException("Oathfall mesh exceeded fixed vertex budget");
            var mesh = new Mesh { name = name }; mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
    }
}
}
