using System;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall;

/// <summary>
/// The frozen low root shoulders under the east lower-middle ridge: 342 authored vertices and 676
/// triangles appended to the ridge's submesh 0 (revision east-low-underside-shoulders-v1). The
/// authored data goes with the R3 mesh and is not in the tree, so the tables are empty and
/// ValidateAuthored refuses them.
/// </summary>
internal static class OathfallRootShoulders
{
    internal const string Target = "east-lower-middle-mineral-ridge";
    internal static readonly Vector3[] BankVertices = Array.Empty<Vector3>();
    internal static readonly int[] BankTriangles = Array.Empty<int>();
    internal static void ValidateAuthored() => OathfallRootBanks.Validate(BankVertices, BankTriangles, 342, 2028);
    internal static uint FloatBits(float value) => BitConverter.SingleToUInt32Bits(value);
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal static void Apply(GameObject geometry)
    {
        ValidateAuthored();
        OathfallRootBanks.Append<OathfallRootShouldersOwner>(geometry, Target, 1648, BankVertices, BankTriangles,
            original => OathfallRootBanks.FacetNormals(BankVertices, BankTriangles), (owner, original, replacement) => owner.Initialize(original, replacement), owner => owner.ReleaseOwnership());
    }
}

/// <summary>
/// Appends frozen authored banks to a ridge chunk: the shared part of the three root bank classes.
/// </summary>
internal static class OathfallRootBanks
{
    /// <summary>
    /// Exact counts, then the closed, consistently wound, finite and nondegenerate shell that
    /// OathfallWestRootForm.ValidateTopology requires.
    /// </summary>
    internal static void Validate(Vector3[] vertices, int[] triangles, int vertexCount, int indexCount)
    {
        if (vertices.Length != vertexCount || triangles.Length != indexCount) throw new InvalidOperationException("Authored bank counts vertices=" + vertices.Length + "/" + vertexCount + " indices=" + triangles.Length + "/" + indexCount);
        OathfallWestRootForm.ValidateTopology(vertices, triangles);
    }
    /// <summary>
    /// Area-weighted facet normals summed per vertex, then normalized.
    /// </summary>
    internal static Vector3[] FacetNormals(Vector3[] vertices, int[] triangles)
    {
        var normals = new Vector3[vertices.Length];
        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector3 facet = Vector3.Cross(vertices[triangles[i + 1]] - vertices[triangles[i]], vertices[triangles[i + 2]] - vertices[triangles[i]]);
            normals[triangles[i]] += facet; normals[triangles[i + 1]] += facet; normals[triangles[i + 2]] += facet;
        }
        for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        return normals;
    }
    /// <summary>
    /// The one chunk named target must share its two-submesh mesh of canonical vertices with its
    /// collider. The replacement keeps every original vertex, normal and index and appends the bank to
    /// submesh 0 with its indices shifted by the original vertex count; the source stays with the
    /// draft lifetime and the owner destroys the replacement. bankNormals gets the source mesh. On any
    /// failure the source is restored.
    /// </summary>
    internal static T Append<T>(GameObject geometry, string target, int canonical, Vector3[] bank, int[] bankTriangles, Func<Mesh, Vector3[]> bankNormals, Action<T, Mesh, Mesh> initialize, Action<T> release) where T : Component
    {
        if (!geometry) throw new ArgumentNullException("geometry");
        MeshFilter filter = null;
        foreach (MeshFilter candidate in geometry.GetComponentsInChildren<MeshFilter>(true)) if (candidate.name == target) { if (filter) throw new InvalidOperationException("Duplicate bank ridge " + target); filter = candidate; }
        MeshCollider collider = filter ? filter.GetComponent<MeshCollider>() : null; Mesh original = filter ? filter.sharedMesh : null;
        if (!filter || filter.GetComponent<T>() || !original || !collider || collider.sharedMesh != original || original.subMeshCount != 2 || original.vertexCount != canonical)
            throw new InvalidOperationException("Canonical bank ridge contract " + target);
        var vertices = new Vector3[canonical + bank.Length]; var normals = new Vector3[vertices.Length];
        original.vertices.CopyTo(vertices, 0); bank.CopyTo(vertices, canonical);
        original.normals.CopyTo(normals, 0); bankNormals(original).CopyTo(normals, canonical);
        int[] lower = original.GetTriangles(0); var strip = new int[lower.Length + bankTriangles.Length];
        lower.CopyTo(strip, 0); for (int i = 0; i < bankTriangles.Length; i++) strip[lower.Length + i] = canonical + bankTriangles[i];
        Mesh replacement = null; T owner = null;
        try
        {
            replacement = new Mesh { name = original.name + "-banks" }; replacement.vertices = vertices; replacement.normals = normals;
            replacement.subMeshCount = 2; replacement.SetTriangles(strip, 0); replacement.SetTriangles(original.GetTriangles(1), 1); replacement.RecalculateBounds();
            owner = filter.gameObject.AddComponent<T>(); initialize(owner, original, replacement);
            collider.sharedMesh = null; collider.sharedMesh = replacement; filter.sharedMesh = replacement; Physics.SyncTransforms();
            return owner;
        }
        catch
        {
            filter.sharedMesh = original; collider.sharedMesh = original;
            // Ownership is released first so only the next line destroys the replacement.
            if (owner) { release(owner); UnityEngine.Object.Destroy(owner); }
            if (replacement) UnityEngine.Object.Destroy(replacement);
            throw;
        }
    }
}
