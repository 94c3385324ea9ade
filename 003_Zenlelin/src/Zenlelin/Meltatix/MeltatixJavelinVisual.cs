/*
 * Builds the javelin ghost out of plain meshes at Start: a wooden shaft, two bronze fittings and a
 * steel leaf blade, all lying along local Z. Materials and the blade mesh belong to each instance
 * and are destroyed in OnDestroy, while the shader is loaded once and cached for all instances.
 * When a CharacterModel sits above the object, the new renderers are added to its renderer list.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenlelin.Meltatix
{
    /// <summary>Builds the javelin ghost from primitives and a leaf-shaped blade mesh.</summary>
    public sealed class MeltatixJavelinVisual : MonoBehaviour
    {
        /// <summary>
        /// Static, so the shader asset is loaded only by the first ghost.
        /// </summary>
        private static Shader spearShader;
        private Material steel;
        private Material bronze;
        private Material wood;
        private Mesh blade;

        private void Start()
        {
            if (!spearShader) spearShader = Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            var shader = spearShader;
            steel = Material(shader, new Color(0.62f, 0.72f, 0.76f), 0.8f);
            bronze = Material(shader, new Color(0.64f, 0.42f, 0.17f), 0.55f);
            wood = Material(shader, new Color(0.19f, 0.12f, 0.075f), 0.15f);
            // Unity's cylinder is 2 units tall, so a Y scale of 0.8 gives a 1.6 m shaft spanning z
            // -0.88 to 0.72; the collar is centred on the front end and the butt cap covers -0.99
            // to -0.83.
            Primitive("Shaft", PrimitiveType.Cylinder, new Vector3(0f, 0f, -0.08f), new Vector3(0.055f, 0.8f, 0.055f), wood);
            Primitive("Collar", PrimitiveType.Cylinder, new Vector3(0f, 0f, 0.72f), new Vector3(0.095f, 0.1f, 0.095f), bronze);
            Primitive("Butt", PrimitiveType.Cylinder, new Vector3(0f, 0f, -0.91f), new Vector3(0.075f, 0.08f, 0.075f), bronze);
            var leaf = new GameObject("LeafBlade");
            leaf.layer = gameObject.layer;
            leaf.transform.SetParent(transform, false);
            blade = new Mesh { name = "MeltatixSpearLeaf" };
            // Six points make a double pyramid: tip at z 1.35, side edges at x ±0.17, a thin ridge
            // at y ±0.045 and a back point at z 0.66 that overlaps the collar.
            blade.vertices = new[]
            {
                new Vector3(0f, 0f, 1.35f), new Vector3(-0.17f, 0f, 0.83f), new Vector3(0f, 0.045f, 0.88f),
                new Vector3(0.17f, 0f, 0.83f), new Vector3(0f, -0.045f, 0.88f), new Vector3(0f, 0f, 0.66f)
            };
            // Four triangles fan from the tip and four from the back point, closing the blade so
            // it has no open faces.
            blade.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 4, 3, 0, 1, 4, 5, 1, 2, 5, 2, 3, 5, 3, 4, 5, 4, 1 };
            blade.RecalculateNormals();
            blade.RecalculateBounds();
            leaf.AddComponent<MeshFilter>().sharedMesh = blade;
            leaf.AddComponent<MeshRenderer>().sharedMaterial = steel;
            var model = GetComponentInParent<CharacterModel>();
            // Renderers are added only when a CharacterModel sits above this object, so its
            // material handling covers the spear parts as well.
            if (model)
                model.baseRendererInfos = model.baseRendererInfos.Concat(GetComponentsInChildren<Renderer>()
                    .Select(renderer => new CharacterModel.RendererInfo
                    {
                        renderer = renderer,
                        defaultMaterial = renderer.sharedMaterial,
                        defaultShadowCastingMode = ShadowCastingMode.On
                    })).ToArray();
        }

        private static Material Material(Shader shader, Color color, float smoothness)
        {
            var material = new Material(shader);
            material.SetColor("_Color", color);
            // A white main texture lets _Color alone set the tint, and a normal strength of zero
            // gives a flat finish.
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
            material.SetFloat("_NormalStrength", 0f);
            material.SetFloat("_Smoothness", smoothness);
            return material;
        }

        private void Primitive(string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material)
        {
            var item = GameObject.CreatePrimitive(type);
            item.name = name;
            item.layer = gameObject.layer;
            // The primitive's collider is removed so the ghost never takes part in physics.
            UnityEngine.Object.DestroyImmediate(item.GetComponent<Collider>());
            item.transform.SetParent(transform, false);
            item.transform.localPosition = position;
            // A 90 degree turn about X lays the cylinder's Y axis along the spear's Z axis.
            item.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            item.transform.localScale = scale;
            item.GetComponent<Renderer>().sharedMaterial = material;
        }

        /// <summary>
        /// These assets were created at runtime for this instance, so they are destroyed with it;
        /// the cached shader is kept.
        /// </summary>
        private void OnDestroy()
        {
            if (steel) UnityEngine.Object.Destroy(steel);
            if (bronze) UnityEngine.Object.Destroy(bronze);
            if (wood) UnityEngine.Object.Destroy(wood);
            if (blade) UnityEngine.Object.Destroy(blade);
        }
    }
}
