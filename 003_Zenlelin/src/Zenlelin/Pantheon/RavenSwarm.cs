/*
 * Builds a small flock of procedurally meshed ravens under its own transform and animates them
 * whenever SetPose is called. Initialize must run first: it creates one body mesh, one wing mesh
 * and one emissive material shared by every bird, and gives each bird a root with two wing
 * children. SetPose moves, tilts, scales and flaps each bird from a clock and an impact phase.
 * OnDestroy frees the runtime meshes and material.
 */
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon
{
    internal sealed class RavenSwarm : MonoBehaviour
    {
        internal const int SkillId = 15;
        private Mesh bodyMesh;
        private Mesh wingMesh;
        private Material plumage;
        private Bird[] birds;
        internal int BirdCount => birds?.Length ?? 0;
        /// <summary>
        /// Each bird has a body renderer and two wing renderers, so three birds give nine.
        /// </summary>
        internal int RendererCount => BirdCount * 3;

        /// <summary>
        /// With no birds, as before Initialize, this returns identity instead of indexing the
        /// array.
        /// </summary>
        internal Quaternion LeadingWingRotation => BirdCount > 0 ? birds[0].Left.localRotation : Quaternion.identity;

        internal void Initialize(bool reduced)
        {
            bodyMesh = BuildBody(); wingMesh = BuildWing();
            plumage = new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader"));
            plumage.SetTexture("_MainTex", Texture2D.whiteTexture);
            plumage.SetColor("_Color", new Color(.12f, .055f, .22f));
            plumage.SetTexture("_EmTex", Texture2D.whiteTexture);
            plumage.SetColor("_EmColor", new Color(.48f, .22f, .83f)); plumage.SetFloat("_EmPower", .55f);
            birds = new Bird[reduced ? 2 : 3];
            for (int i = 0; i < birds.Length; i++)
            {
                var root = Part("Raven", transform, bodyMesh);
                var left = Part("Left flight feathers", root, wingMesh);
                var right = Part("Right flight feathers", root, wingMesh);
                // Mirrors the shared wing mesh along x to form the right wing.
                right.localScale = new Vector3(-1, 1, 1);
                birds[i] = new Bird { Root = root, Left = left, Right = right };
            }
        }

        internal void SetPose(float clock, float phase, bool impact)
        {
            for (int i = 0; i < birds.Length; i++)
            {
                var bird = birds[i];
                // Different rates and offsets keep the birds out of step: at clock 1, bird 0 has
                // time 37, bird 1 has 42.37 and bird 2 has 47.74.
                float time = clock * (37 + i * 3) + i * 2.37f;
                // Depth places bird 0 in the centre and birds 1 and 2 to its left and right.
                float depth = i == 0 ? 0 : i == 1 ? -1 : 1;
                float arc = Mathf.Sin(time * .31f) * 10;
                // On impact the birds spread outward, upward and backward in proportion to phase.
                float explode = impact ? phase * 1.4f : 0;
                bird.Root.localPosition = new Vector3(depth * (.58f + explode),
                    (i == 0 ? .18f : -.07f) + Mathf.Sin(time) * .05f + explode * .55f,
                    i == 0 ? .14f : -.38f - explode * .6f);
                bird.Root.localRotation = Quaternion.Euler(impact ? -32 * phase : 0, depth * explode * 40, arc);
                // Impact shrinks each bird along phase squared: phase 0.5 gives 0.7625 of base
                // size and phase 1 gives 0.05.
                float dissolve = impact ? Mathf.Lerp(1, .05f, phase * phase) : 1;
                bird.Root.localScale = Vector3.one * (i == 0 ? 1.18f : .95f) * dissolve;
                // The wing angle swings between -39 and 63 degrees; the right wing uses the
                // negated angle so both wings flap together.
                float wing = Mathf.Sin(time) * 51 + 12;
                bird.Left.localRotation = Quaternion.Euler(0, Mathf.Sin(time + 1) * 8, wing);
                bird.Right.localRotation = Quaternion.Euler(0, -Mathf.Sin(time + 1) * 8, -wing);
            }
        }

        private Transform Part(string name, Transform parent, Mesh mesh)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            var filter = go.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
            var render = go.AddComponent<MeshRenderer>(); render.sharedMaterial = plumage;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; render.receiveShadows = false;
            return go.transform;
        }

        private static Mesh BuildBody() => Shape("Raven body", new[]
        {
            new Vector3(0,.055f,.31f), new Vector3(-.065f,.07f,.14f), new Vector3(-.112f,.015f,.035f),
            new Vector3(-.045f,0,-.19f), new Vector3(-.105f,-.025f,-.34f), new Vector3(0,-.018f,-.29f),
            new Vector3(.105f,-.025f,-.34f), new Vector3(.045f,0,-.19f), new Vector3(.112f,.015f,.035f),
            new Vector3(.065f,.07f,.14f), new Vector3(0,.12f,.08f), new Vector3(0,-.075f,.025f),
        }, new[] { 0,10,1, 1,10,2, 2,10,3, 3,10,5, 3,5,4, 5,10,7, 5,7,6, 7,10,8, 8,10,9, 9,10,0,
            0,1,11, 1,2,11, 2,3,11, 3,5,11, 5,7,11, 7,8,11, 8,9,11, 9,0,11, 4,5,3, 6,7,5 }, false);

        private static Mesh BuildWing() => Shape("Raven flight feathers", new[]
        {
            new Vector3(.03f,.02f,.11f), new Vector3(.22f,.05f,.125f), new Vector3(.40f,.05f,.055f),
            new Vector3(.57f,.025f,-.015f), new Vector3(.44f,.025f,-.095f), new Vector3(.52f,.01f,-.16f),
            new Vector3(.38f,.025f,-.145f), new Vector3(.42f,.005f,-.21f), new Vector3(.29f,.02f,-.185f),
            new Vector3(.29f,0,-.232f), new Vector3(.17f,.015f,-.163f), new Vector3(.03f,.02f,-.123f),
        }, new[] { 0,1,11, 1,10,11, 1,2,10, 2,8,10, 8,9,10, 2,3,4, 2,4,6, 4,5,6, 2,6,8, 6,7,8 }, true);

        private static Mesh Shape(string name, Vector3[] vertices, int[] triangles, bool twoSided)
        {
            // Two-sided meshes get a second copy of every vertex, so RecalculateNormals gives the
            // reversed faces their own normals instead of averaging them with the front faces.
            // With 12 vertices, triangle 0,1,11 gains the back face 12,23,13.
            var mesh = new Mesh { name = name }; if (twoSided)
            {
                // Duplicate the faces with reversed winding so they render from both sides.
                int[] allTriangles = new int[triangles.Length * 2];
                var allVertices = new Vector3[vertices.Length * 2];
                vertices.CopyTo(allVertices, 0); vertices.CopyTo(allVertices, vertices.Length);
                triangles.CopyTo(allTriangles, 0);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    allTriangles[triangles.Length + i] = triangles[i] + vertices.Length;
                    allTriangles[triangles.Length + i + 1] = triangles[i + 2] + vertices.Length;
                    allTriangles[triangles.Length + i + 2] = triangles[i + 1] + vertices.Length;
                }
                vertices = allVertices; triangles = allTriangles;
            }
            mesh.vertices = vertices; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        private void OnDestroy()
        {
            // The meshes and material were created at runtime, so they are destroyed explicitly
            // when this component goes away.
            if (bodyMesh) Destroy(bodyMesh);
            if (wingMesh) Destroy(wingMesh);
            if (plumage) Destroy(plumage);
        }

        private struct Bird { internal Transform Root, Left, Right; }
    }
}
