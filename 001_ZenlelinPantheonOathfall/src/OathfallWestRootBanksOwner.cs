/*
 * Unity component that records a source mesh, its replacement and the source's submesh-0 index
 * count and normal fingerprint, flags triangles lying past that count, and destroys the
 * replacement on teardown unless ownership was released.
 */
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall;

internal sealed class OathfallWestRootBanksOwner : MonoBehaviour
{
    internal Mesh OriginalMesh { get; private set; }
    internal Mesh ReplacementMesh { get; private set; }
    internal int OriginalSubmesh0IndexCount { get; private set; }
    internal ulong OriginalNormalFingerprint { get; private set; }

    internal void Initialize(Mesh source, Mesh replacement, int indices, ulong normals)
    {
        OriginalMesh = source;
        ReplacementMesh = replacement;
        OriginalSubmesh0IndexCount = indices;
        OriginalNormalFingerprint = normals;
    }

    /// <summary>
    /// With an original count of 300, offset 306 gives relative 6, triangle 2, read from
    /// RoofFlags[2]; the sign, multiple-of-three and below-2380 checks run first so the array index
    /// stays in 0..2379.
    /// </summary>
    internal bool IsRoofTriangle(int sub, int triangleIndexOffset)
    {
        int relative = triangleIndexOffset - OriginalSubmesh0IndexCount;
        return sub == 0 && relative >= 0 && relative % 3 == 0
               && relative / 3 < 2380
               && OathfallWestRootBanks.RoofFlags[relative / 3];
    }

    /// <summary>
    /// After this, OnDestroy leaves the mesh alive.
    /// </summary>
    internal void ReleaseOwnership() => ReplacementMesh = null;
    private void OnDestroy()
    {
        // Unity's bool conversion skips null or already-destroyed meshes.
        if (ReplacementMesh) Destroy(ReplacementMesh);
    }
}
