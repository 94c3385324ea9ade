using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall;

/// <summary>
/// The reviewed asymmetric recess of the west lower-middle root shell (revision
/// west-lower-asymmetric-recess-narrow-26m-v1): the 323 outer vertices (ring positions 20 to 36 of
/// the first 19 rings) move, 147 vertices are added and the shell's 5382 triangles are authored,
/// their last 170 being the new start cap. The authored data goes with the R3 mesh and is not in the
/// tree, so the tables are empty and Apply refuses them.
/// </summary>
internal static class OathfallWestRootForm
{
    internal const string Target = "west-lower-middle-carved-root-shell";
    internal static readonly Vector3[] OuterVertices = Array.Empty<Vector3>();
    internal static readonly Vector3[] AddedVertices = Array.Empty<Vector3>();
    internal static readonly int[] Triangles = Array.Empty<int>();
    /// <summary>
    /// The shell must be the one canonical 2546-vertex single-submesh mesh its collider shares, and
    /// the west ridge beside it is kept as the unchanged floor. On any failure the source is restored.
    /// </summary>
    internal static OathfallWestRootFormMetadata Apply(GameObject geometry)
    {
        if (!geometry) throw new ArgumentNullException("geometry");
        MeshFilter filter = null;
        foreach (MeshFilter candidate in geometry.GetComponentsInChildren<MeshFilter>(true)) if (candidate.name == Target) { if (filter) throw new InvalidOperationException("Duplicate west root"); filter = candidate; }
        MeshCollider collider = filter ? filter.GetComponent<MeshCollider>() : null; Mesh original = filter ? filter.sharedMesh : null;
        if (!filter || filter.GetComponent<OathfallWestRootFormMetadata>() || !original || !collider || collider.sharedMesh != original || original.subMeshCount != 1 || original.vertexCount != 2546 || original.triangles.Length != 15264)
            throw new InvalidOperationException("Canonical west root contract");
        Transform floorChunk = geometry.transform.Find(OathfallWestRootBanks.Target); MeshFilter floor = floorChunk ? floorChunk.GetComponent<MeshFilter>() : null;
        if (!floor || !floor.sharedMesh) throw new InvalidOperationException("West root floor missing");
        if (OuterVertices.Length != 323 || AddedVertices.Length != 147 || Triangles.Length != 16146) throw new InvalidOperationException("Authored west root form counts outer=" + OuterVertices.Length + " added=" + AddedVertices.Length + " indices=" + Triangles.Length);
        var vertices = new Vector3[2693]; original.vertices.CopyTo(vertices, 0); AddedVertices.CopyTo(vertices, 2546);
        for (int index = 0, outer = 0; index < 722; index++) if (index % 38 >= 20 && index % 38 <= 36) vertices[index] = OuterVertices[outer++];
        ValidateTopology(vertices, Triangles);
        Mesh replacement = null; OathfallWestRootFormMetadata metadata = null;
        try
        {
            replacement = new Mesh { name = original.name + "-west-recess" }; replacement.vertices = vertices; replacement.triangles = Triangles; replacement.RecalculateNormals(); replacement.RecalculateBounds();
            metadata = filter.gameObject.AddComponent<OathfallWestRootFormMetadata>(); metadata.Initialize(original, replacement, floor.sharedMesh, Triangles);
            collider.sharedMesh = null; collider.sharedMesh = replacement; filter.sharedMesh = replacement; Physics.SyncTransforms();
            return metadata;
        }
        catch
        {
            filter.sharedMesh = original; collider.sharedMesh = original;
            // Ownership is released first so only the next line destroys the replacement.
            if (metadata) { metadata.ReleaseOwnership(); UnityEngine.Object.Destroy(metadata); }
            if (replacement) UnityEngine.Object.Destroy(replacement);
            throw;
        }
    }
    /// <summary>
    /// FNV-1a (64 bit) over the float32 bits of every position, then every index of all submeshes.
    /// </summary>
    internal static ulong Fingerprint(Mesh mesh)
    {
        ulong hash = 14695981039346656037UL;
        foreach (Vector3 point in mesh.vertices) hash = Mix(Mix(Mix(hash, FloatBits(point.x)), FloatBits(point.y)), FloatBits(point.z));
        foreach (int index in mesh.triangles) hash = Mix(hash, (uint)index);
        return hash;
    }
    /// <summary>
    /// FNV-1a (64 bit) over the float32 bits of every normal.
    /// </summary>
    internal static ulong NormalFingerprint(Mesh mesh)
    {
        ulong hash = 14695981039346656037UL;
        foreach (Vector3 normal in mesh.normals) hash = Mix(Mix(Mix(hash, FloatBits(normal.x)), FloatBits(normal.y)), FloatBits(normal.z));
        return hash;
    }
    private static uint FloatBits(float value) => BitConverter.SingleToUInt32Bits(value);
    private static ulong Mix(ulong hash, uint word)
    {
        for (int shift = 0; shift < 32; shift += 8) hash = (hash ^ ((word >> shift) & 0xFF)) * 1099511628211UL;
        return hash;
    }
    /// <summary>
    /// The three indices in their order, 21 bits each, so the same corners in another order or
    /// winding give another key.
    /// </summary>
    internal static ulong OrderedTriangleKey(int a, int b, int c) => (ulong)(uint)a << 42 | (ulong)(uint)b << 21 | (uint)c;
    /// <summary>
    /// The ordered key of the sorted indices: any order of the same three corners gives one key.
    /// </summary>
    internal static ulong UnorderedTriangleKey(int a, int b, int c)
    {
        int low = Math.Min(a, Math.Min(b, c)), high = Math.Max(a, Math.Max(b, c));
        return OrderedTriangleKey(low, a + b + c - low - high, high);
    }
    internal static bool Finite(Vector3 value) => !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
    /// <summary>
    /// Finite points, whole in-range nondegenerate triangles, every vertex referenced, and every
    /// undirected edge used by exactly two triangles running it in opposite directions (a closed,
    /// consistently wound shell). Throws on the first fault.
    /// </summary>
    internal static void ValidateTopology(Vector3[] vertices, int[] triangles)
    {
        if (vertices == null || triangles == null || vertices.Length == 0 || triangles.Length == 0 || triangles.Length % 3 != 0) throw new InvalidOperationException("Empty or partial authored triangles");
        foreach (Vector3 point in vertices) if (!Finite(point)) throw new InvalidOperationException("Nonfinite authored vertex");
        var used = new bool[vertices.Length]; var counts = new Dictionary<ulong, int>(); var balance = new Dictionary<ulong, int>();
        for (int i = 0; i < triangles.Length; i += 3)
        {
            for (int corner = 0; corner < 3; corner++) if (triangles[i + corner] < 0 || triangles[i + corner] >= vertices.Length) throw new InvalidOperationException("Authored index out of range");
            if (Vector3.Cross(vertices[triangles[i + 1]] - vertices[triangles[i]], vertices[triangles[i + 2]] - vertices[triangles[i]]).sqrMagnitude < 1e-10f) throw new InvalidOperationException("Degenerate authored triangle " + i / 3);
            for (int corner = 0; corner < 3; corner++)
            {
                int a = triangles[i + corner], b = triangles[i + (corner + 1) % 3]; used[a] = true;
                ulong key = (ulong)(uint)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
                counts.TryGetValue(key, out int count); counts[key] = count + 1;
                balance.TryGetValue(key, out count); balance[key] = count + (a < b ? 1 : -1);
            }
        }
        if (Array.IndexOf(used, false) >= 0) throw new InvalidOperationException("Unreferenced authored vertex");
        foreach (KeyValuePair<ulong, int> edge in counts) if (edge.Value != 2 || balance[edge.Key] != 0) throw new InvalidOperationException("Open/nonmanifold or inconsistently wound authored shell");
    }
}
