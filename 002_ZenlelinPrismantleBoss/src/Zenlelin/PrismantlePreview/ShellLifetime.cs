/*
 * Holds what is needed to undo a shell's changes, and on destroy puts back the armor renderer's
 * forceRenderingOff, the skin's original mesh and materials and the model's renderer infos, then
 * destroys every listed mesh and material.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Zenlelin.PrismantlePreview
{
    internal sealed class ShellLifetime : MonoBehaviour
    {
        internal Renderer armor;
        internal bool oldForceOff;
        internal readonly List<Mesh> meshes = new List<Mesh>();
        internal readonly List<Material> materials = new List<Material>();
        internal SkinnedMeshRenderer skin;
        internal Mesh originalMesh;
        internal Material[] originalMaterials;
        internal CharacterModel characterModel;
        internal CharacterModel.RendererInfo[] originalInfos;
        /// <summary>
        /// Each restore step is skipped if its target object is already gone.
        /// </summary>
        private void OnDestroy()
        {
            if (armor) armor.forceRenderingOff = oldForceOff;
            if (skin) { skin.sharedMesh = originalMesh; skin.sharedMaterials = originalMaterials; }
            if (characterModel) characterModel.baseRendererInfos = originalInfos;
            foreach (var m in meshes) if (m) Destroy(m);
            foreach (var m in materials) if (m) Destroy(m);
        }
    }
}
