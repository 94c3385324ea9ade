/*
 * Scrolls a water mesh's UVs over time while leaving its geometry alone, and can check afterward
 * that the geometry really stayed the same. Initialize snapshots the rest UVs, vertex positions,
 * triangle indices and the world transform. Update then rebuilds the UVs from that snapshot on a
 * timer, and PresentationGeometryUnchanged compares the current state against the snapshots.
 * Nothing runs until Initialize succeeds, since the mesh stays null before then.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon.Oathfall
{
    // UV-only presentation for an owned water mesh. Positions, triangles and
    // colliders are left untouched; only the mesh's UV coordinates are slid.
    internal sealed class OathfallCascadeFlow : MonoBehaviour
    {
        private Mesh mesh;
        private Vector2[] rest;
        private Vector2[] flow;
        private Vector3[] positions;
        private int[] indices;
        private Matrix4x4 originalTransform;
        private float nextTick;

        internal int AppliedTicks { get; private set; }
        internal float AppliedPhase { get; private set; }
        internal Mesh FlowMesh { get { return mesh; } }
        internal Vector2[] InitialUV { get { return rest; } }

        internal void Initialize(Mesh ownedMesh, Material ownedMaterial)
        {
            // A missing mesh or material, a material without that property, or more than 1024
            // vertices disables the component, so Update stops and every snapshot stays null.
            if (!ownedMesh || !ownedMaterial || !ownedMaterial.HasProperty("_Waves_N") || ownedMesh.vertexCount > 1024)
            {
                enabled = false;
                return;
            }
            mesh = ownedMesh;
            rest = mesh.uv;
            flow = new Vector2[rest.Length];
            positions = mesh.vertices;
            indices = mesh.triangles;
            originalTransform = transform.localToWorldMatrix;
            Debug.Log("[Oathfall] Cascade UV presentation vertices=" + rest.Length +
                      " tickHz=8 nativeShader=" + ownedMaterial.shader.name +
                      " positionsAndCollisionUnchanged=True runtimeFlowVisibilityUnverified=True");
        }

        private void Update()
        {
            if (!NetworkClient.active || !mesh || Time.time < nextTick) return;
            // Ticks at most eight times a second. Because nextTick starts at zero, the first
            // active frame applies straight away.
            nextTick = Time.time + 0.125f;
            // The phase wraps every 1/0.14 ≈ 7.14 s. For example, Time.time 10 gives 1.4, which
            // wraps to 0.4.
            float phase = Mathf.Repeat(Time.time * 0.14f, 1f);
            // Each offset is added to the rest UVs rather than the previous frame's, so the shift
            // never accumulates.
            for (int i = 0; i < flow.Length; i++) flow[i] = rest[i] + new Vector2(0f, phase);
            mesh.uv = flow;
            AppliedPhase = phase;
            AppliedTicks++;
        }

        internal bool PresentationGeometryUnchanged()
        {
            // Any change to the transform since Initialize fails the check, because the matrix is
            // compared exactly.
            if (!mesh || !transform.localToWorldMatrix.Equals(originalTransform)) return false;
            Vector3[] currentPositions = mesh.vertices;
            int[] currentIndices = mesh.triangles;
            if (currentPositions.Length != positions.Length || currentIndices.Length != indices.Length) return false;
            for (int i = 0; i < currentPositions.Length; i++) if (!currentPositions[i].Equals(positions[i])) return false;
            for (int i = 0; i < currentIndices.Length; i++) if (currentIndices[i] != indices[i]) return false;
            // Passes only if this GameObject has no Collider at all.
            return GetComponent<Collider>() == null;
        }

        private void OnDestroy()
        {
            mesh = null;
            rest = null;
            flow = null;
            positions = null;
            indices = null;
        }
    }
}
