/*
 * Builds procedural texel colors from a material kind, a UV position and an integer pixel
 * position, loading no assets. Sample picks a branch by kind. Each branch blends fixed colors
 * using tileable value noise from RockNoise and per-pixel jitter from Hash, and kind 0 also uses
 * the wrapped cellular pattern from Cell. Kind 4 hands off to OathfallRootPalette, and any
 * unlisted kind falls into the road branch. Cell wraps on a 7-cell lattice and RockNoise wraps on
 * its own cell count, so every pattern repeats seamlessly across each unit of UV.
 */
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    // Deterministic physical materials. It never loads Addressables/native assets.
    internal static class OathfallMaterialPalette
    {
        /// <summary>
        /// Emission starts black and only kinds 1 and 2 overwrite it, so the out value is always
        /// set. The returned color is not clamped.
        /// </summary>
        internal static Color Sample(int kind, float u, float v, int x, int y, out Color emission)
        {
            emission = Color.black;
            float cellShade;
            float seamDistance;
            // Each sine offset completes whole periods over one unit of u or v, so the warped
            // 7-cell stone grid still tiles with Cell's 7-cell wrap.
            Cell(u * 7f + .24f * Mathf.Sin(v * Mathf.PI * 2f) + .08f * Mathf.Sin(v * Mathf.PI * 6f), v * 7f + .18f * Mathf.Sin(u * Mathf.PI * 4f), out cellShade, out seamDistance);
            float grain = Hash(x, y, 109);
            // Seam is 1 on a joint and fades to 0 away from it. A distance of .012 or less gives
            // 1, .065 or more gives 0, and .0385 gives .5.
            float seam = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.012f, .065f, seamDistance));
            Color color;
            if (kind == 0)
            {
                // Shade 0 blends toward the light tone at .28 and shade 1 at .80, and the seam
                // then darkens joints by up to 62%.
                color = Color.Lerp(new Color(.56f, .58f, .61f), new Color(.78f, .77f, .71f), .28f + cellShade * .52f);
                color *= .93f + grain * .09f;
                color = Color.Lerp(color, new Color(.24f, .28f, .35f), seam * .62f);
                color = Color.Lerp(color, new Color(.70f, .48f, .23f), seam * .08f);
            }
            else if (kind == 1)
            {
                float broad = RockNoise(u, v, 5, 503);
                float fine = RockNoise(u, v, 19, 509);
                float fracture = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.65f, .83f, RockNoise(u, v, 11, 521)));
                color = Color.Lerp(new Color(.18f, .29f, .31f), new Color(.38f, .50f, .49f), broad * .7f + fine * .25f);
                color *= .97f + (grain - .5f) * .04f;
                color = Color.Lerp(color, new Color(.20f, .49f, .49f), fracture * .35f);
                emission = new Color(.12f, .45f, .46f) * fracture * .08f;
            }
            else if (kind == 2)
            {
                float veins = RockNoise(u, v, 3, 601);
                float porosity = RockNoise(u, v, 9, 607);
                float magma = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.50f, .80f, veins));
                color = Color.Lerp(new Color(.62f, .25f, .075f), new Color(.98f, .69f, .25f), .22f + veins * .57f + porosity * .12f);
                emission = new Color(1f, .42f, .10f) * (.12f + magma * .22f);
            }
            else if (kind == 4)
            {
                color = OathfallRootPalette.Sample(u, v, x, y);
            }
            else
            {
                // Road: hammered stone with soot joints, not a smooth blur.
                float hammer = RockNoise(u, v, 4, 307);
                float fleck = RockNoise(u, v, 17, 311);
                float joint = RockNoise(u, v, 61, 313);
                color = Color.Lerp(new Color(.32f, .35f, .39f), new Color(.48f, .49f, .47f), hammer * .64f + fleck * .36f);
                color *= .97f + (joint - .5f) * .07f + (grain - .5f) * .025f;
            }
            return color;
        }

        private static float RockNoise(float u, float v, int cells, int seed) { return RockNoise(u, v, cells, cells, seed); }

        /// <summary>
        /// Hashes the lattice values, eases the fractions with the quintic 6t^5-15t^4+10t^3 curve,
        /// then blends bilinearly, so the output stays within 0..1 with no creases at cell borders.
        /// </summary>
        private static float RockNoise(float u, float v, int columns, int rows, int seed)
        {
            float x = u * columns, y = v * rows;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * fx * (fx * (fx * 6f - 15f) + 10f);
            fy = fy * fy * fy * (fy * (fy * 6f - 15f) + 10f);
            // Indices wrap into 0..columns-1 even for negative input, and so does the +1
            // neighbour. With columns 5 and u .9, ix is 4 and its neighbour is 0, the lattice
            // value used at u 0.
            int ix = ((x0 % columns) + columns) % columns;
            int iy = ((y0 % rows) + rows) % rows;
            return Mathf.Lerp(Mathf.Lerp(Hash(ix, iy, seed), Hash((ix + 1) % columns, iy, seed), fx),
                              Mathf.Lerp(Hash(ix, (iy + 1) % rows, seed), Hash((ix + 1) % columns, (iy + 1) % rows, seed), fx), fy);
        }

        private static float Hash(int x, int y, int salt)
        {
            int n = x * 374761393 + y * 668265263 + salt * 144269;
            n = (n ^ (int)((uint)n >> 13)) * 1274126177;
            // Keeps the low 16 bits and divides by 65535, so results span 0 to 1 inclusive.
            return ((uint)(n ^ (int)((uint)n >> 16)) % 65536) / 65535f;
        }

        // Edge is the F2-F1 distance: near zero means close to a joint.
        private static void Cell(float x, float y, out float shade, out float edge)
        {
            int cx = Mathf.FloorToInt(x), cy = Mathf.FloorToInt(y);
            float f1 = 100f, f2 = 100f; shade = 0f;
            for (int oy = -1; oy <= 1; oy++)
            for (int ox = -1; ox <= 1; ox++)
            {
                int wrappedX = cx + ox, wrappedY = cy + oy;
                // A feature point is hashed from the wrapped index but placed at the unwrapped
                // cell, which keeps distances continuous across the wrap. Each point lies within
                // .18 to .82 of its cell.
                int ix = ((wrappedX % 7) + 7) % 7, iy = ((wrappedY % 7) + 7) % 7;
                float dx = wrappedX + .18f + .64f * Hash(ix, iy, 17) - x;
                float dy = wrappedY + .18f + .64f * Hash(ix, iy, 41) - y;
                float dist = dx * dx + dy * dy;
                if (dist < f1) { f2 = f1; f1 = dist; shade = Hash(ix, iy, 79); }
                else if (dist < f2) f2 = dist;
            }
            edge = Mathf.Sqrt(f2) - Mathf.Sqrt(f1);
        }
    }
}
