/*
 * Builds materials for Prismantle's crystal warning lines on the game's HGCloudRemap shader.
 * Preload must run before Line so the shader is loaded. Each call returns a new Material with
 * white textures and tints, depth writes and culling off, and vertex color and alpha turned on.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Zenlelin.PrismantleBoss
{
    internal static class PrismantleMaterials
    {
        static Shader shader;
        internal static void Preload()
        {
            // WaitForCompletion blocks until the addressable shader has loaded.
            shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGCloudRemap.shader").WaitForCompletion();
        }

        internal static Material Line()
        {
            var material = new Material(shader) { name = "Prismantle crystal warning" };
            // Each of the shader's texture slots gets a plain white texture.
            foreach (string property in new[] { "_MainTex", "_Cloud1Tex", "_Cloud2Tex", "_RemapTex" })
                material.SetTexture(property, Texture2D.whiteTexture);

            material.SetColor("_TintColor", Color.white);
            material.SetColor("_Color", Color.white);
            material.SetFloat("_AlphaBoost", 1f);
            material.SetFloat("_InvFade", 0f);
            material.SetFloat("_SrcBlend", 5f);
            material.SetFloat("_DstBlend", 10f);
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", 0f);
            material.SetFloat("_VertexColorOn", 1f);
            material.SetFloat("_VertexAlphaOn", 1f);
            // Keywords enabled alongside the matching _VertexColorOn and _VertexAlphaOn floats set
            // above.
            material.EnableKeyword("VERTEXCOLOR");
            material.EnableKeyword("VERTEXALPHA");
            return material;
        }

    }
}
