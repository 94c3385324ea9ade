/*
 * Builds hexagonal-prism armor meshes along the boss's native leg bones and parents each one to
 * its bone so it follows animation. Attach goes through both sides and the front and back legs,
 * finds the thigh, calf, foot, toe and toe-end bones by name, and makes one tapered segment for
 * each adjacent bone pair. Each mesh is registered with the ShellLifetime so it is destroyed with
 * the shell. Each created GameObject is recorded in a PrismantleLegArmorLifetime on the shell
 * root, which destroys the pieces when that root is destroyed. Missing inputs, missing bones or
 * degenerate segments throw exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Zenlelin.PrismantlePreview
{
    internal static class PrismantleLegArmor
    {
        /// <summary>
        /// Every argument and the body's model transform must exist, or an ArgumentException is
        /// thrown before anything is created.
        /// </summary>
        internal static void Attach(CharacterBody body, GameObject shellRoot, ShellLifetime life, Material basalt, Material edge, Material seam)
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform || !shellRoot || !life || !basalt || !edge || !seam)
            {
                throw new ArgumentException("Prismantle leg armor requires model, owner and materials");
            }
            // Passing true includes inactive bones in the name search.
            var bones = body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true);
            var owner = shellRoot.AddComponent<PrismantleLegArmorLifetime>();
            // Two sides times two prefixes gives four legs, each with four segments, so sixteen
            // pieces in all.
            foreach (string side in new[] { ".l", ".r" })
            {
                foreach (string prefix in new[] { "front", "back" })
                {
                    Transform thigh = Find(bones, prefix + "Thigh" + side);
                    Transform calf = Find(bones, prefix + "Calf" + side);
                    Transform foot = Find(bones, prefix + "Foot" + side);
                    Transform toe = Find(bones, prefix + "Toe" + side);
                    Transform toeEnd = Find(bones, prefix + "Toe" + side + "_end");
                    Segment(owner, life, thigh, calf, prefix + "Thigh" + side, 0.64f, 0.50f, basalt, edge, seam);
                    Segment(owner, life, calf, foot, prefix + "Calf" + side, 0.51f, 0.40f, basalt, edge, seam);
                    Segment(owner, life, foot, toe, prefix + "Foot" + side, 0.40f, 0.30f, basalt, edge, seam);
                    // The toe segment covers only 10 to 64 percent of the bone and narrows from
                    // 0.50 to 0.12, unlike the default span of 12 to 88 percent.
                    Segment(owner, life, toe, toeEnd, prefix + "Toe" + side, 0.50f, 0.12f, basalt, edge, seam, 0.10f, 0.64f);
                }
            }
        }

        private static Transform Find(Transform[] bones, string name)
        {
            Transform bone = bones.FirstOrDefault(t => t.name == name);
            if (!bone) throw new InvalidOperationException("Missing native leg bone " + name);
            return bone;
        }

        /// <summary>
        /// Builds a six-sided frustum in world space between bone and next, stores it in bone-local
        /// space with three submeshes, and attaches it as a child of bone.
        /// </summary>
        private static void Segment(PrismantleLegArmorLifetime owner, ShellLifetime life, Transform bone, Transform next,
            string name, float radiusStart, float radiusEnd, Material basalt, Material edge, Material seam,
            float startFraction = 0.12f, float endFraction = 0.88f)
        {
            Vector3 from = bone.position, to = next.position;
            Vector3 axisDelta = to - from;
            float length = axisDelta.magnitude;
            // Bones closer than 0.01 units would give no usable axis, so the segment is rejected.
            if (length < 0.01f) throw new InvalidOperationException("Degenerate leg segment " + name);
            Vector3 axis = axisDelta / length;
            Vector3 world = bone.TransformDirection(Vector3.right);
            // The bone's local right is the reference direction unless it is nearly parallel to
            // the axis (absolute dot of 0.9 or more); then local forward is used, so the cross
            // product below does not collapse.
            Vector3 tangent = Mathf.Abs(Vector3.Dot(axis, world)) < 0.9f ? world : bone.TransformDirection(Vector3.forward);
            // n and b form an orthonormal pair perpendicular to the axis, and they span each ring
            // of the prism.
            var n = Vector3.Cross(axis, tangent).normalized;
            var b = Vector3.Cross(axis, n).normalized;
            // With the default fractions on a 1-unit bone, the prism runs from 0.12 to 0.88 units
            // along it.
            Vector3 start = Vector3.Lerp(from, to, startFraction);
            Vector3 end = Vector3.Lerp(from, to, endFraction);
            var verts = new List<Vector3>(); var normals = new List<Vector3>();
            var triangles = new[] { new List<int>(), new List<int>(), new List<int>() };
            const int sectors = 6;
            // Each sector adds two side triangles, one start cap and one end cap, so six sectors
            // give 24 triangles on 72 unshared vertices.
            for (int i = 0; i < sectors; i++)
            {
                float a0 = 2f * Mathf.PI * i / sectors, a1 = 2f * Mathf.PI * (i + 1) / sectors;
                Vector3 r0 = n * Mathf.Cos(a0) + b * Mathf.Sin(a0), r1 = n * Mathf.Cos(a1) + b * Mathf.Sin(a1);
                Vector3 s0 = start + r0 * radiusStart, s1 = start + r1 * radiusStart;
                Vector3 e1 = end + r1 * radiusEnd, e0 = end + r0 * radiusEnd;
                // Sectors 0 and 3 sit 180 degrees apart and use submesh 1 for the edge material;
                // the other sides and both caps use submesh 0, and submesh 2 gets no triangles
                // here.
                int material = i == 0 || i == 3 ? 1 : 0;
                Face(verts, normals, triangles[material], bone, s0, s1, e1, (r0 + r1).normalized);
                Face(verts, normals, triangles[material], bone, s0, e1, e0, (r0 + r1).normalized);
                Face(verts, normals, triangles[0], bone, start, s1, s0, -axis);
                Face(verts, normals, triangles[0], bone, end, e0, e1, axis);
            }
            var mesh = new Mesh { name = "PrismantleLegArmor " + name };
            // The mesh is added to the shell's list right away so it is destroyed along with the
            // shell.
            life.meshes.Add(mesh); mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.subMeshCount = 3;
            for (int i = 0; i < 3; i++) mesh.SetTriangles(triangles[i], i);
            mesh.RecalculateBounds();
            var piece = new GameObject("PrismantleLegArmor " + name);
            owner.pieces.Add(piece);
            piece.layer = bone.gameObject.layer;
            // A new object has an identity local transform, and keeping it when parenting puts the
            // bone-local vertices exactly at the world points computed above.
            piece.transform.SetParent(bone, false);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The material order matches the submesh indices: basalt 0, edge 1, seam 2.
            piece.AddComponent<MeshRenderer>().sharedMaterials = new[] { basalt, edge, seam };
        }

        /// <summary>
        /// Swaps b and c when the winding's normal points away from outward so the triangle faces
        /// out, then stores three unshared vertices with one normal computed in bone space, giving
        /// flat shading.
        /// </summary>
        private static void Face(List<Vector3> vertices, List<Vector3> normals, List<int> triangles, Transform bone,
            Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f) { var t = b; b = c; c = t; }
            Vector3 la = bone.InverseTransformPoint(a), lb = bone.InverseTransformPoint(b), lc = bone.InverseTransformPoint(c);
            Vector3 normal = Vector3.Cross(lb - la, lc - la).normalized;
            int start = vertices.Count;
            vertices.Add(la); vertices.Add(lb); vertices.Add(lc);
            normals.Add(normal); normals.Add(normal); normals.Add(normal);
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
        }
    }

    internal sealed class PrismantleLegArmorLifetime : MonoBehaviour
    {
        internal readonly List<GameObject> pieces = new List<GameObject>();

        /// <summary>
        /// Destroys every recorded armor piece that still exists when this component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject piece in pieces) if (piece) Destroy(piece);
        }
    }
}
