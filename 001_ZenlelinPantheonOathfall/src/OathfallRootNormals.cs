using System.Collections.Generic;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    // Render normals for the carved root shells: smooth round the rings, creased at the caps.
    internal static class OathfallRootNormals
    {
        /// <summary>
        /// One normal per index of each submesh: the area-weighted facets at that corner's position,
        /// over every submesh, that lie within smoothingAngle degrees of the corner's own facet.
        /// Split vertices at one point therefore agree, and a sharper fold keeps its crease.
        /// </summary>
        internal static Vector3[][] Build(Mesh mesh, int smoothingAngle)
        {
            Vector3[] points = mesh.vertices; float limit = Mathf.Cos(smoothingAngle * Mathf.Deg2Rad);
            var triangles = new int[mesh.subMeshCount][]; var facets = new Vector3[mesh.subMeshCount][]; var atPoint = new Dictionary<Vector3, List<Vector3>>();
            for (int submesh = 0; submesh < triangles.Length; submesh++)
            {
                triangles[submesh] = mesh.GetTriangles(submesh); facets[submesh] = new Vector3[triangles[submesh].Length / 3];
                for (int t = 0; t < triangles[submesh].Length; t += 3)
                {
                    int[] tri = triangles[submesh]; Vector3 facet = Vector3.Cross(points[tri[t + 1]] - points[tri[t]], points[tri[t + 2]] - points[tri[t]]);
                    facets[submesh][t / 3] = facet;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        if (!atPoint.TryGetValue(points[tri[t + corner]], out List<Vector3> list)) atPoint.Add(points[tri[t + corner]], list = new List<Vector3>());
                        list.Add(facet);
                    }
                }
            }
            var normals = new Vector3[triangles.Length][];
            for (int submesh = 0; submesh < triangles.Length; submesh++)
            {
                normals[submesh] = new Vector3[triangles[submesh].Length];
                for (int index = 0; index < triangles[submesh].Length; index++)
                {
                    Vector3 own = facets[submesh][index / 3].normalized, sum = Vector3.zero;
                    foreach (Vector3 facet in atPoint[points[triangles[submesh][index]]]) if (Vector3.Dot(facet.normalized, own) >= limit) sum += facet;
                    normals[submesh][index] = sum.sqrMagnitude > 0f ? sum.normalized : own;
                }
            }
            return normals;
        }
    }
}
