using System;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>
    /// The small palette atlas of the detail meshes: one 8-texel cell per colour pair, side by side.
    /// Across a cell the colour runs from the first array's entry to the second's; point sampling and
    /// clamping keep neighbouring cells apart.
    /// </summary>
    internal static class OathfallDetailPalette
    {
        private const int Cell = 8;
        /// <summary>
        /// The caller owns the texture and destroys it.
        /// </summary>
        internal static Texture2D Create(string name, Color[] from, Color[] to)
        {
            if (from == null || to == null || from.Length == 0 || from.Length != to.Length) throw new ArgumentException("Paired palette colours required");
            var palette = new Texture2D(from.Length * Cell, Cell, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[palette.width * palette.height];
            for (int y = 0; y < Cell; y++)
                for (int x = 0; x < palette.width; x++) pixels[y * palette.width + x] = Color.Lerp(from[x / Cell], to[x / Cell], (x % Cell) / (Cell - 1f));
            palette.SetPixels(pixels); palette.Apply(false, false);
            return palette;
        }
        /// <summary>
        /// The palette becomes the material's main texture, untiled.
        /// </summary>
        internal static void Bind(Material material, Texture2D palette)
        {
            material.SetTexture("_MainTex", palette);
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
        }
        /// <summary>
        /// A texel centre in cell index of count: u 0 is the first colour and 1 the second, v runs
        /// along the cell. Both are clamped, so a coordinate never reaches a neighbouring cell.
        /// </summary>
        internal static Vector2 UV(int index, int count, float u, float v)
        {
            return new Vector2((index * Cell + .5f + Mathf.Clamp01(u) * (Cell - 1)) / (count * Cell), (.5f + Mathf.Clamp01(v) * (Cell - 1)) / Cell);
        }
    }
}
