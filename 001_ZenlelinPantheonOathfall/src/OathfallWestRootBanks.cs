using System;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall;

/// <summary>
/// The frozen west root banks beside the west lower-middle ridge: 1194 authored vertices and 2380
/// triangles appended to the ridge's submesh 0, of which the 1090 flagged roof triangles render as
/// ground. The authored data goes with the R3 mesh and is not in the tree, so the tables are empty
/// and ValidateAuthored refuses them.
/// </summary>
internal static class OathfallWestRootBanks
{
    internal const string Target = "west-lower-middle-mineral-ridge";
    /// <summary>
    /// One region of the appended block: its own vertex range and the triangles that use only it.
    /// </summary>
    internal sealed class Region
    {
        internal string id;
        internal int firstVertex, vertexCount, firstTriangle, triangleCount;
    }
    /// <summary>
    /// Where a seam vertex takes its normal from: the original floor normals of vertices a and b at t,
    /// blended toward the bank's own roof normal by blend.
    /// </summary>
    internal struct FloorBinding
    {
        internal int a, b;
        internal float t, blend;
    }
    internal static readonly Vector3[] BankVertices = Array.Empty<Vector3>();
    internal static readonly int[] BankTriangles = Array.Empty<int>();
    internal static readonly bool[] RoofFlags = Array.Empty<bool>();
    internal static readonly FloorBinding[] FloorBindings = Array.Empty<FloorBinding>();
    internal static readonly Region[] Regions = Array.Empty<Region>();
    internal static void ValidateAuthored()
    {
        OathfallRootBanks.Validate(BankVertices, BankTriangles, 1194, 7140);
        int roofs = 0; foreach (bool roof in RoofFlags) if (roof) roofs++;
        if (RoofFlags.Length != 2380 || roofs != 1090 || FloorBindings.Length != 1194) throw new InvalidOperationException("Authored west bank roof flags=" + RoofFlags.Length + " roofs=" + roofs + " bindings=" + FloorBindings.Length);
    }
    internal static uint FloatBits(float value) => BitConverter.SingleToUInt32Bits(value);
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal static void Apply(GameObject geometry)
    {
        ValidateAuthored();
        OathfallRootBanks.Append<OathfallWestRootBanksOwner>(geometry, Target, 1560, BankVertices, BankTriangles, Normals,
            (owner, original, replacement) => owner.Initialize(original, replacement, original.GetTriangles(0).Length, OathfallWestRootForm.NormalFingerprint(original)), owner => owner.ReleaseOwnership());
    }
    /// <summary>
    /// A vertex of any roof triangle is a seam vertex and sums only roof facets; its normal follows
    /// its floor binding, blended toward that sum. Every other vertex takes its summed facets.
    /// Facets are not normalized, so larger triangles weigh more.
    /// </summary>
    private static Vector3[] Normals(Mesh floor)
    {
        Vector3[] floorNormals = floor.normals; var facets = new Vector3[BankVertices.Length]; var roofs = new Vector3[BankVertices.Length]; var seam = new bool[BankVertices.Length];
        for (int i = 0; i < BankTriangles.Length; i += 3)
        {
            int a = BankTriangles[i], b = BankTriangles[i + 1], c = BankTriangles[i + 2]; bool roof = RoofFlags[i / 3];
            Vector3 facet = Vector3.Cross(BankVertices[b] - BankVertices[a], BankVertices[c] - BankVertices[a]);
            Vector3[] sum = roof ? roofs : facets; sum[a] += facet; sum[b] += facet; sum[c] += facet;
            if (roof) seam[a] = seam[b] = seam[c] = true;
        }
        var normals = new Vector3[BankVertices.Length];
        for (int i = 0; i < normals.Length; i++)
        {
            if (!seam[i]) { normals[i] = facets[i].normalized; continue; }
            FloorBinding binding = FloorBindings[i];
            Vector3 source = Vector3.LerpUnclamped(floorNormals[binding.a], floorNormals[binding.b], binding.t).normalized;
            normals[i] = binding.blend == 0f ? source : Vector3.LerpUnclamped(source, roofs[i].normalized, binding.blend).normalized;
        }
        return normals;
    }
}
