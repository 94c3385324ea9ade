using System;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall;

/// <summary>
/// The frozen upper root shoulders under the east middle-upper ridge: 549 authored vertices and 1082
/// triangles appended to the ridge's submesh 0 in four mouth regions (revision
/// east-upper-both-canonical-rounded-exit-loft-v2). The authored data goes with the R3 mesh and is
/// not in the tree, so the tables are empty and ValidateAuthored refuses them.
/// </summary>
internal static class OathfallUpperRootShoulders
{
    internal const string Target = "east-middle-upper-mineral-ridge";
    /// <summary>
    /// One region of the appended block: its own vertex range and the triangles that use only it.
    /// </summary>
    internal sealed class MouthRegion
    {
        internal string id, canonicalSide;
        internal int firstVertex, vertexCount, firstTriangle, triangleCount;
    }
    internal static readonly Vector3[] BankVertices = Array.Empty<Vector3>();
    internal static readonly int[] BankTriangles = Array.Empty<int>();
    internal static readonly MouthRegion[] Regions = Array.Empty<MouthRegion>();
    internal static void ValidateAuthored() => OathfallRootBanks.Validate(BankVertices, BankTriangles, 549, 3246);
    internal static uint FloatBits(float value) => BitConverter.SingleToUInt32Bits(value);
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal static void Apply(GameObject geometry)
    {
        ValidateAuthored();
        OathfallRootBanks.Append<OathfallUpperRootShouldersOwner>(geometry, Target, 2056, BankVertices, BankTriangles,
            original => OathfallRootBanks.FacetNormals(BankVertices, BankTriangles), (owner, original, replacement) => owner.Initialize(original, replacement), owner => owner.ReleaseOwnership());
    }
}
