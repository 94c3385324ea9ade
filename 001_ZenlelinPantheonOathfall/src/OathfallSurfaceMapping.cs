/*
 * Assigns texture coordinates and ground blend weights to generated Oathfall geometry. RootCaps
 * checks a root mesh's vertex and cap-triangle counts against the default layout or against
 * exactly one of two metadata components, then builds a planar frame for each cap from its summed
 * triangle normals. The returned RootCapCoordinates classifies triangles and projects world points
 * into those frames. RootUV gives cylinder-style coordinates, and GroundWeights tints palette
 * weights toward a fixed color near ground routes.
 */
using System;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall {
internal static class OathfallSurfaceMapping
{
    internal sealed class RootCapCoordinates
    {
        internal int vertexCount;
        internal OathfallRootMouthMetadata corrected;
        internal OathfallWestRootFormMetadata west;
        internal Vector3 startOrigin, startRight, startUp, endOrigin, endRight, endUp;

        /// <summary>
        /// Defers to whichever metadata component was found. Otherwise a triangle is an end cap
        /// when all three indices fall in the last 38 vertices, and a start cap when all fall in
        /// the first 38. With vertexCount 100, indices 62, 70, 99 give end true, while 0, 5, 40
        /// return false.
        /// </summary>
        internal bool IsCap(int a, int b, int c, out bool end)
        {
            if (west) return west.TryCap(a, b, c, out end);
            if (corrected) return corrected.TryCap(a, b, c, out end);
            end = a >= vertexCount - 38 && b >= vertexCount - 38 && c >= vertexCount - 38;
            return (!end && a < 38 && b < 38 && c < 38) || end;
        }

        /// <summary>
        /// The frames are in world space, since RootCaps builds them with TransformPoint, so world
        /// must be a world position; U and V are planar offsets divided by 32.
        /// </summary>
        internal Vector2 UV(bool end, Vector3 world)
        {
            Vector3 q = world - (end ? endOrigin : startOrigin);
            return new Vector2(Vector3.Dot(q, end ? endRight : startRight), Vector3.Dot(q, end ? endUp : startUp)) / 32f;
        }
    }

    internal static bool IsRoot(string name)
        => name.EndsWith("-carved-root-shell", StringComparison.Ordinal)
            || name.StartsWith("root-branch-", StringComparison.Ordinal)
            || name == "central-stone-heart";

    /// <summary>
    /// Returns null when the canonical count is zero; any mismatch in vertex count, cap triangle
    /// count or cap frame throws instead.
    /// </summary>
    internal static RootCapCoordinates RootCaps(string name, Vector3[] positions, int[] triangles, Transform owner)
    {
        int profile = OathfallRootMouthGeometry.CanonicalVertexCount(name);
        if (profile == 0) return null;
        OathfallRootMouthMetadata corrected = owner.GetComponent<OathfallRootMouthMetadata>();
        OathfallWestRootFormMetadata west = owner.GetComponent<OathfallWestRootFormMetadata>();
        if (corrected && west) throw new InvalidOperationException("Conflicting root cap metadata: " + name);
        // The west form supplies its own added vertex count, the corrected form adds 57, and plain
        // meshes add none.
        int expectedExtra = west ? west.AddedVertexCount : corrected ? 57 : 0;
        if (positions.Length != profile + expectedExtra || (corrected && corrected.OriginalVertexCount != profile)
            || (west && west.OriginalVertexCount != profile)) throw new InvalidOperationException("Canonical/rounded root profile changed: " + name);

        int startCaps = 0;
        int endCaps = 0;
        Vector3 startNormal = Vector3.zero;
        Vector3 endNormal = Vector3.zero;
        for (int index = 0; index < triangles.Length; index += 3)
        {
            int a = triangles[index];
            int b = triangles[index + 1];
            int c = triangles[index + 2];
            bool start, end;
            if (west)
            {
                if (!west.TryCap(a, b, c, out end)) continue;
                start = !end;
            }
            else if (corrected)
            {
                if (!corrected.TryCap(a, b, c, out end)) continue;
                start = !end;
            }
            else
            {
                start = a < 38 && b < 38 && c < 38;
                end = a >= profile - 38 && b >= profile - 38 && c >= profile - 38;
            }
            if (!start && !end) continue;
            // The unnormalized cross product grows with triangle area, so larger triangles weigh
            // more in the sum, and a sum shorter than 1 is rejected below.
            Vector3 normal = Vector3.Cross(owner.TransformPoint(positions[b]) - owner.TransformPoint(positions[a]),
                owner.TransformPoint(positions[c]) - owner.TransformPoint(positions[a]));
            if (start) { startCaps++; startNormal += normal; } else { endCaps++; endNormal += normal; }
        }
        if (startCaps != (west ? west.StartCapTriangleCount
                : corrected ? corrected.StartCapTriangleCount : 36)
            || endCaps != (west ? west.EndCapTriangleCount
                : corrected ? corrected.EndCapTriangleCount : 36)
            || startNormal.sqrMagnitude < 1f || endNormal.sqrMagnitude < 1f)
            throw new InvalidOperationException("Explicit root cap triangle contract changed: " + name);
        // Up is world up flattened into the cap plane; a cap facing nearly straight up or down
        // collapses it, and the length check throws.
        Vector3 startVertical = Vector3.ProjectOnPlane(Vector3.up, startNormal.normalized).normalized;
        Vector3 endVertical = Vector3.ProjectOnPlane(Vector3.up, endNormal.normalized).normalized;
        if (startVertical.sqrMagnitude < .9f || endVertical.sqrMagnitude < .9f) throw new InvalidOperationException("Canonical root cap frame unavailable: " + name);
        // Each origin is the midpoint of two profile vertices 18 apart: 0 and 18 at the start,
        // profile-38 and profile-20 at the end.
        return new RootCapCoordinates
        {
            vertexCount = profile,
            corrected = corrected,
            west = west,
            startOrigin = owner.TransformPoint((positions[0] + positions[18]) * .5f),
            endOrigin = owner.TransformPoint((positions[profile - 38] + positions[profile - 20]) * .5f),
            startUp = startVertical,
            endUp = endVertical,
            startRight = Vector3.Cross(startVertical, startNormal.normalized).normalized,
            endRight = Vector3.Cross(endVertical, endNormal.normalized).normalized
        };
    }

    /// <summary>
    /// Uses the closest point on the matching route: along is the arc length to it, side the signed
    /// horizontal offset, and sideZ the vertical offset. U is the angle around the route at 4 per
    /// full turn, and V is 1 per 42 units of length.
    /// </summary>
    internal static Vector2 RootUV(string name, Vector3 point, Bounds bounds)
    {
        foreach (var route in OathfallDraftTerrain.GroundRoutes)
        {
            if (name != route.id + "-carved-root-shell") continue;
            float best = float.MaxValue;
            float along = 0, side = 0, sideZ = 0, previous = 0;
            for (int index = 1; index < route.points.Length; index++)
            {
                Vector3 a = route.points[index - 1];
                Vector3 step = route.points[index] - a;
                float length = step.magnitude;
                if (length < .001f) continue;
                float amount = Mathf.Clamp01(Vector3.Dot(point - a, step) / (length * length));
                Vector3 diff = point - (a + step * amount);
                float squared = diff.sqrMagnitude;
                if (squared < best)
                {
                    best = squared;
                    along = previous + length * amount;
                    side = Vector3.Dot(diff, Vector3.Cross(Vector3.up, step).normalized);
                    sideZ = diff.y;
                }
                previous += length;
            }
            return new Vector2(Mathf.Atan2(sideZ - route.clearance * .38f, side) / (Mathf.PI * 2) * 4, along / 42);
        }
        // With no matching route, the longest bounds axis acts as the cylinder axis, giving U from
        // -2 to 2 around it and V along it over 42.
        Vector3 local = point - bounds.center;
        Vector3 size = bounds.size;
        return size.y >= size.x && size.y >= size.z ? new Vector2(Mathf.Atan2(local.z, local.x) / Mathf.PI * 2, local.y / 42)
            : size.x >= size.z ? new Vector2(Mathf.Atan2(local.y, local.z) / Mathf.PI * 2, local.x / 42)
            : new Vector2(Mathf.Atan2(local.y, local.x) / Mathf.PI * 2, local.z / 42);
    }

    /// <summary>
    /// Distance is taken to coarse segments joining every eighth route point, with the last one
    /// clamped to the final point; tripling y makes vertical gaps count more.
    /// </summary>
    internal static Color GroundWeights(Vector3 point)
    {
        Color weights = OathfallGroundPalette.Weights(point);
        float best = float.MaxValue;
        foreach (var route in OathfallDraftTerrain.GroundRoutes)
        {
            for (int index = 0; index < route.points.Length - 1; index += 8)
            {
                Vector3 a = route.points[index];
                Vector3 diff = point - (a + (route.points[Mathf.Min(index + 8, route.points.Length - 1)] - a)
                    * Mathf.Clamp01(Vector3.Dot(point - a, route.points[Mathf.Min(index + 8, route.points.Length - 1)] - a)
                        / Mathf.Max(.001f, (route.points[Mathf.Min(index + 8, route.points.Length - 1)] - a).sqrMagnitude)));
                diff.y *= 3;
                best = Mathf.Min(best, diff.sqrMagnitude);
            }
        }
        float blob = OathfallGroundPalette.WorldField(point.x / 8.7f, point.z / 8.7f, 827);
        // Full strength within 2.5 units, fading to none at 10; at 6.25 the fade is 0.5, so amount
        // is 0.5 × (0.1 + 0.16 × blob).
        float amount = (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(2.5f, 10, Mathf.Sqrt(best)))) * (.1f + blob * .16f);
        return Color.Lerp(weights, new Color(.25f, .05f, .7f, 1), amount);
    }
}

internal sealed class OathfallWalkableSurface : MonoBehaviour { }
}
