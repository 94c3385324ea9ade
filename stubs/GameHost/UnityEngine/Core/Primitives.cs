// Stand-in for Unity's built-in primitives: a GameObject.CreatePrimitive object gets the matching collider and a mesh (the cube with its real vertices) drawn with the default material.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        static Material defaultMaterial;

        internal static void Build(GameObject go, PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Cube) FillCube(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // As in Unity, every primitive shares the built-in default material.
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
        }

        // The unit cube: four vertices and two triangles per face, wound so that Cross(b - a, c - a) points out (Unity's front face).
        static void FillCube(Mesh mesh)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    var normal = axes[a] * sign;
                    var center = normal * 0.5f;
                    var u = axes[(a + 1) % 3] * 0.5f;
                    var v = axes[(a + 2) % 3] * 0.5f;
                    int i = vertices.Count;
                    vertices.Add(center - u - v);
                    vertices.Add(center + u - v);
                    vertices.Add(center + u + v);
                    vertices.Add(center - u + v);
                    if (Vector3.Dot(Vector3.Cross(u, v), normal) > 0f) triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                    else triangles.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
                }
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
        }
    }
}
