/*
 * Builds one animated mesh of small three-bladed plant tufts on the anchor points that an
 * OathfallDetailLifetime exposes, and makes it sway by moving its vertices. Build checks the
 * inputs, reuses an existing child, attaches the component and calls Create. Create fills the mesh
 * and five per-vertex arrays and makes its own material and albedo texture. Update later reads
 * those arrays to rewrite the vertex positions, and OnDestroy frees the mesh, material and
 * texture.
 */
namespace Zenlelin.Pantheon.Oathfall
{
    using RoR2;
    using System;
    using UnityEngine;
    using UnityEngine.Networking;
    using UnityEngine.Rendering;

    public sealed class OathfallAmbientLife : MonoBehaviour
    {
        Mesh mesh;
        Material ownedMaterial;
        Texture2D ownedAlbedo;
        /// <summary>
        /// These arrays run in parallel and share one vertex index. rest holds the unbent local
        /// position, animated is the buffer handed to the mesh, and bend is the local-space sway
        /// offset at full strength.
        /// </summary>
        Vector3[] rest, animated, bend;
        float[] phases, weights;
        float nextTick;
        public int tuftCount;

        /// <summary>
        /// Returns null when effects are reduced, an input is missing, the details object has no
        /// OathfallDetailLifetime, or there are no anchors. In each of those cases nothing is
        /// created.
        /// </summary>
        public static GameObject Build(GameObject details, Material matteStone, bool reducedEffects = false)
        {
            if (reducedEffects || !details || !matteStone)
            {
                return null;
            }
            // Repeated calls on the same details object find the child made before and return it,
            // so tufts are never stacked twice.
            Transform existing = details.transform.Find("OathfallAmbientLife");
            if (existing)
            {
                return existing.gameObject;
            }
            OathfallDetailLifetime source = details.GetComponent<OathfallDetailLifetime>();
            if (!source)
            {
                return null;
            }
            // Caps the tufts at 96, whatever the number of anchors.
            int count = Math.Min(source.ambientAnchors.Count, 96);
            if (count == 0)
            {
                return null;
            }
            GameObject go = new GameObject("OathfallAmbientLife");
            go.layer = LayerIndex.world.intVal;
            go.transform.SetParent(details.transform, false);
            OathfallAmbientLife life = go.AddComponent<OathfallAmbientLife>();
            // If Create throws, the half-built object is destroyed before the exception is passed
            // on, so no empty child is left behind.
            try { life.Create(source, matteStone, count); return go; }
            catch { UnityEngine.Object.Destroy(go); throw; }
        }

        void Create(OathfallDetailLifetime source, Material material, int count)
        {
            tuftCount = count;
            // Each tuft has 3 spokes, and each spoke has 7 shape points stored twice, which gives
            // 14 vertices per spoke and 42 per tuft.
            int vertexCount = count * 42;
            rest = new Vector3[vertexCount]; animated = new Vector3[vertexCount]; bend = new Vector3[vertexCount]; phases = new float[vertexCount]; weights = new float[vertexCount];
            Vector2[] uv = new Vector2[vertexCount]; Color[] colors = new Color[vertexCount];
            // Spreads the chosen tufts evenly over groups of four anchors. For example, with 200
            // anchors and 96 tufts there are 24 tuft slots and 50 groups. Tuft 95 falls in slot
            // 23, which maps to group 23*50/24 = 47, so it uses anchor 47*4+3 = 191.
            int arrowPerSource = Math.Max(1, (count + 3) / 4);
            int[] triangles = new int[count * 30 * 3];
            for (int t = 0; t < count; t++)
            {
                int sourceSlot = t / 4;
                int sourceGroupsPerArrow = source.ambientAnchors.Count / 4;
                int source3 = sourceSlot * sourceGroupsPerArrow / arrowPerSource;
                int sourceIndex = source3 * 4 + (t % 4);
                Vector3 n = source.ambientNormals[sourceIndex];
                Vector3 anchor = source.ambientAnchors[sourceIndex] + n * 0.03f;
                Vector3 side = Vector3.Cross(n, Vector3.forward).normalized;
                Vector3 binormal = Vector3.Cross(n, side);
                // Gives each tuft a shape class from 0 to 2, taken from its group and its height
                // band. The class picks the height, leaf spread, stem width and colours used
                // below.
                int sourceClass = (source3 + (int)Mathf.Floor(Mathf.Abs(anchor.y) * 0.031f)) % 3;
                float bornAge = 0.78f + 0.28f * (0.5f + 0.5f * Mathf.Sin(source3 * 2.17f));
                for (int spoke = 0; spoke < 3; spoke++)
                {
                    float phase = t * 2.39996f + spoke * 1.73f;
                    Vector3 radial = side * Mathf.Cos(phase) + binormal * Mathf.Sin(phase);
                    Vector3 width = Vector3.Cross(n, radial);
                    Vector3 root = anchor + radial * (0.08f + spoke * 0.07f);
                    float variation = 0.76f + 0.31f * (0.5f + 0.5f * Mathf.Sin(t * 3.71f + spoke * 2.13f));
                    float height = (sourceClass == 1 ? 0.48f : sourceClass == 0 ? 0.8f : 0.65f) * variation * bornAge;
                    float leaf = (sourceClass == 1 ? 0.4f : sourceClass == 0 ? 0.3f : 0.17f) * variation;
                    float stemWidth = (sourceClass == 1 ? 0.115f : sourceClass == 0 ? 0.06f : 0.04f) * (1f + spoke * 0.13f);
                    Vector3 fork = root + n * height * 0.34f + radial * leaf * 0.13f;
                    Vector3 crown = root + n * height * 0.74f + radial * leaf * 0.57f + width * leaf * 0.11f;
                    Vector3 tip = root + n * height * (sourceClass == 1 ? 0.82f : sourceClass == 0 ? 0.69f : 1f) + radial * leaf + width * leaf * 0.2f;
                    int vi = t * 42 + spoke * 14;
                    Vector3[] points = {
                        root - width * stemWidth * 0.23f, root + width * stemWidth * 0.23f,
                        fork - width * stemWidth * (sourceClass == 1 ? 1f : 0.65f), fork + width * stemWidth * (sourceClass == 1 ? 1f : 0.65f),
                        crown - width * stemWidth * 0.55f, crown + width * stemWidth * 0.55f, tip };
                    Color baseColor = sourceClass == 2 ? new Color(0.43f, 0.44f, 0.29f) : new Color(0.29f, 0.43f, 0.36f);
                    Color tipColor = sourceClass == 2 ? new Color(0.55f, 0.49f, 0.31f) : new Color(0.46f, 0.51f, 0.35f);
                    float sample = 0.5f + 0.5f * Mathf.Sin(source3 * 1.31f + t * 0.43f + spoke);
                    for (int i = 0; i < 14; i++)
                    {
                        int p = i % 7;
                        // The first copy of the seven points (i from 0 to 6) is used by
                        // front-facing triangles and the second copy (7 to 13) by back-facing
                        // ones. Positions are stored in this object's local space.
                        rest[vi + i] = transform.InverseTransformPoint(points[p]);
                        animated[vi + i] = rest[vi + i];
                        // Sequence-level scalar bending keeps separately noisy triangles
                        // connected; its influence grows toward the leaf tip only.
                        bend[vi + i] = transform.InverseTransformVector(radial * (sourceClass == 1 ? 0.024f : 0.046f) + width * 0.013f);
                        // Root vertices get weight 0 so they stay fixed, while the fork, crown and
                        // tip get larger shares of the bend.
                        weights[vi + i] = p < 2 ? 0f : p < 4 ? 0.18f : p < 6 ? 0.63f : 1f;
                        phases[vi + i] = phase;
                        float v = p < 2 ? 0f : p < 4 ? 0.34f : p < 6 ? 0.74f : 1f;
                        uv[vi + i] = OathfallDetailPalette.UV(sourceClass, 3, sample, v);
                        colors[vi + i] = Color.Lerp(baseColor, tipColor, Mathf.Clamp01(sample * 0.72f + p / 6f * 0.18f));
                    }
                    int ti = t * 90 + spoke * 30;
                    // The first 15 indices make 5 triangles over vertices 0–6. The last 15 repeat
                    // the same triangles over 7–13 with reversed winding, so the blade shows from
                    // both sides.
                    int[] order = { 0, 2, 1, 1, 2, 3, 2, 4, 3, 3, 4, 5, 4, 6, 5, 8, 9, 7, 10, 9, 8, 10, 11, 9, 12, 11, 10, 12, 13, 11 };
                    for (int i = 0; i < 30; i++)
                    {
                        triangles[ti + i] = vi + order[i];
                    }
                }
            }
            mesh = new Mesh { name = "Oathfall-local-root-grass" };
            mesh.MarkDynamic();
            mesh.vertices = animated; mesh.triangles = triangles; mesh.uv = uv; mesh.colors = colors;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Update never recalculates bounds, so the box is padded once here to leave room for
            // the sway.
            Bounds b = mesh.bounds; b.Expand(0.18f); mesh.bounds = b;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            // The material is copied, so the emission and smoothness changes below don't touch the
            // shared matteStone. OnDestroy frees the copy.
            ownedMaterial = new Material(material) { name = "Oathfall-matte-alien-brush" };
            // There is one palette row per shape class, with base and tip colours equal to the
            // vertex colours in Create. Classes 0 and 1 share the green row and class 2 uses the
            // yellow one.
            ownedAlbedo = OathfallDetailPalette.Create(
                "Oathfall-muted-plant-albedo",
                new[] {
                    new Color(0.29f,0.43f,0.36f,1f), new Color(0.29f,0.43f,0.36f,1f),
                    new Color(0.43f,0.44f,0.29f,1f)
                },
                new[] {
                    new Color(0.46f,0.51f,0.35f,1f), new Color(0.46f,0.51f,0.35f,1f),
                    new Color(0.55f,0.49f,0.31f,1f)
                });
            OathfallDetailPalette.Bind(ownedMaterial, ownedAlbedo);
            if (ownedMaterial.HasProperty("_EmColor")) ownedMaterial.SetColor("_EmColor", Color.black);
            if (ownedMaterial.HasProperty("_EmPower")) ownedMaterial.SetFloat("_EmPower", 0f);
            if (ownedMaterial.HasProperty("_Smoothness")) ownedMaterial.SetFloat("_Smoothness", 0f);
            if (ownedMaterial.HasProperty("_SpecularStrength")) ownedMaterial.SetFloat("_SpecularStrength", 0f);
            renderer.sharedMaterial = ownedMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
        }

        void Update()
        {
            // The sway runs only while a network client is active and after Create has made the
            // mesh.
            if (!NetworkClient.active || !mesh || Time.time < nextTick)
            {
                return;
            }
            // Limits the vertex upload to at most one every 0.125 seconds, about eight per second.
            nextTick = Time.time + 0.125f;
            for (int i = 0; i < animated.Length; i++)
            {
                // A tip vertex (weight 1) moves the full bend vector times the sine. A fork vertex
                // (weight 0.18) moves under a fifth of that. Because each spoke shares one phase,
                // the blade bends as a whole.
                animated[i] = rest[i] + bend[i] * (weights[i] * Mathf.Sin(Time.time * 0.68f + phases[i]));
            }
            mesh.vertices = animated;
        }

        void OnDestroy()
        {
            // Frees the three objects that Create made and this component owns.
            if (mesh) UnityEngine.Object.Destroy(mesh);
            mesh = null;
            if (ownedMaterial) UnityEngine.Object.Destroy(ownedMaterial);
            ownedMaterial = null;
            if (ownedAlbedo) UnityEngine.Object.Destroy(ownedAlbedo);
            ownedAlbedo = null;
        }
    }
}
