using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    // The petrified root material of OathfallMaterialPalette (kind 4). It never loads native assets.
    internal static class OathfallRootPalette
    {
        /// <summary>
        /// Grey-brown fibres run along v and wander a little; whole periods of u and v keep the
        /// texture tiling. x and y are pixel coordinates and only feed per-pixel grain.
        /// </summary>
        internal static Color Sample(float u, float v, int x, int y)
        {
            float fibre = .5f + .5f * Mathf.Sin(u * Mathf.PI * 2f * 23f + 1.7f * Mathf.Sin(v * Mathf.PI * 2f * 3f));
            float knot = .5f + .5f * Mathf.Sin(v * Mathf.PI * 2f * 5f + u * Mathf.PI * 2f * 2f);
            Color color = Color.Lerp(new Color(.31f, .26f, .20f), new Color(.58f, .51f, .41f), fibre * .55f + knot * .3f);
            return color * (.95f + Grain(x, y) * .08f);
        }
        /// <summary>
        /// Integer hash in [0, 1]; multiplication wraps on overflow.
        /// </summary>
        private static float Grain(int x, int y)
        {
            int n = x * 374761393 + y * 668265263 + 977;
            n = (n ^ (int)((uint)n >> 13)) * 1274126177;
            return ((uint)(n ^ (int)((uint)n >> 16)) % 65536) / 65535f;
        }
    }
}
