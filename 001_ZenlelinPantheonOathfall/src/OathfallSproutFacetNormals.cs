/*
 * Rewrites the normals of a single sprout mesh copy as flat per-face normals, after checks that
 * throw InvalidOperationException on any mismatch. The name, 126 vertices, five submeshes and all
 * 42 triangles sitting in submesh 2 must match, and every vertex must be used exactly once. Each
 * face must have a finite, non-degenerate cross product, and its unit normal is written to its
 * three corners.
 */
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    internal static class OathfallSproutFacetNormals
    {
        internal static void Apply(Mesh ownedClone,string canonicalName)
        {
            if(canonicalName!="amber-sprout-00"||!ownedClone||!ownedClone.name.EndsWith("-sprout-presentation",System.StringComparison.Ordinal)
                ||ownedClone.vertexCount!=126||ownedClone.subMeshCount!=5)
            {
                throw new System.InvalidOperationException("Only dominant00 owned 126-corner sprout clone supported");
            }
            Vector3[] vertices=ownedClone.vertices;Vector3[] normals=ownedClone.normals;int[] indices=ownedClone.GetTriangles(2);
            if(indices.Length!=126||normals.Length!=126||ownedClone.triangles.Length!=126)
                throw new System.InvalidOperationException("Expected all42 sprout faces exclusively in slot2");
            // A repeated index would mean two faces share a corner, and the later face's normal
            // would overwrite the earlier one.
            bool[] nowhereElse=new bool[126];
            for(int i=0;i<indices.Length;i++){int id=indices[i];if(id<0||id>=126||nowhereElse[id])throw new System.InvalidOperationException("Sprout render corners must be fully deindexed");nowhereElse[id]=true;}
            for(int i=0;i<indices.Length;i+=3)
            {
                int a=indices[i],b=indices[i+1],c=indices[i+2];Vector3 cross=Vector3.Cross(vertices[b]-vertices[a],vertices[c]-vertices[a]);
                if(!Finite(cross.x)||!Finite(cross.y)||!Finite(cross.z)||cross.sqrMagnitude<1e-12f)throw new System.InvalidOperationException("Dominant sprout degenerate/nonfinite face");
                Vector3 n=cross.normalized;if(!Finite(n.x)||!Finite(n.y)||!Finite(n.z)||Mathf.Abs(n.sqrMagnitude-1f)>1e-5f)throw new System.InvalidOperationException("Dominant sprout finite unit face normal required");
                // With unshared corners, the three equal normals give one hard facet per face.
                normals[a]=n;normals[b]=n;normals[c]=n;
            }
            ownedClone.normals=normals;
        }
        static bool Finite(float value)
        {
            return !float.IsNaN(value)&&!float.IsInfinity(value);
        }
    }
}
