/*
 * Gives each arch-footing mesh the skin material of its carved shell. The shell is found by the
 * name before "-arch-footing-", and a missing shell throws.
 */
namespace Zenlelin.Pantheon.Oathfall
{
    using System;
    using UnityEngine;
    /// <summary>Projects the header's actual carved skin down the two vertical supports
    /// so the arch has one continuous stone surface while retaining physical footings.</summary>
    internal static class OathfallArchSurface
    {
        internal static void Build(GameObject geometry)
        {
            foreach (MeshFilter f in geometry.GetComponentsInChildren<MeshFilter>())
            {
                int index = f.name.IndexOf("-arch-footing-", StringComparison.Ordinal);
                if (index < 0) continue;
                Transform shell = geometry.transform.Find(f.name.Substring(0, index) + "-carved-root-shell");
                if (!shell) throw new InvalidOperationException("Missing arch surface parent");
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                // Swaps only slot 4 of the renderer's material array, taking the shell's slot-4
                // material.
                Material[] materials = r.sharedMaterials; materials[4] = shell.GetComponent<MeshRenderer>().sharedMaterials[4]; r.sharedMaterials = materials;
                Mesh m = f.sharedMesh; int[] triangles = m.triangles;
                // Collects all triangles, clears every submesh, then puts them all into submesh 4
                // so the whole footing uses that slot's material.
                for (int sub = 0; sub < m.subMeshCount; sub++) m.SetTriangles(Array.Empty<int>(), sub);
                m.SetTriangles(triangles, 4);
            }
        }
    }
}
