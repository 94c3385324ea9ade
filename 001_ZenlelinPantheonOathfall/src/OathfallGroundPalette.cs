/*
 * Procedurally fills three tileable 512-pixel ground textures and gives world-space weights for
 * blending between them. Create calls Sample at every texel centre. Sample stacks lattice-noise
 * layers, fault lines and colour lerps, with kind choosing the recipe. TileNoise wraps its lattice
 * by the cell count, so every layer repeats exactly across the texture and tiles under Repeat wrap
 * mode. Weights instead uses non-wrapping WorldNoise on world coordinates and returns sediment,
 * slate and crown weights in r, g and b.
 */
using System;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    // Procedural, tileable ground material textures. No copied RoR2 texture data.
    public static class OathfallGroundPalette
    {
        private const int Size = 512;

        public static Texture2D Create(int kind)
        {
            // kind also indexes the three-entry name array below, so anything outside 0..2 is
            // rejected before any work is done.
            if (kind < 0 || kind > 2) throw new ArgumentOutOfRangeException(nameof(kind));
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Sampling at texel centres, e.g. x=0 gives u=0.5/512, keeps u and v inside (0,1)
                // so the wrapped lattice meets itself at the edges.
                float u = (x + 0.5f) / Size, v = (y + 0.5f) / Size;
                pixels[y * Size + x] = Sample(kind, u, v, x, y);
            }
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true, false)
            {
                name = "OathfallOriginalGround-" + new[] { "WeatheredSediment", "MineralSlate", "CrownFracture" }[kind],
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
            // Apply(true, true) builds the mipmaps that trilinear filtering needs and drops the
            // CPU-side copy, so the pixels must be set before this call.
            tex.SetPixels32(pixels); tex.Apply(true, true);
            return tex;
        }

        internal static Color Sample(int kind, float u, float v, int x, int y)
        {
            // broad, fine and cobble are shared by all three kinds at increasing integer
            // frequencies. grain is unfiltered per-pixel hash noise, taken from integer
            // coordinates.
            float broad = TileNoise(u, v, 4, 17), fine = TileNoise(u, v, 16, 31), cobble = TileNoise(u, v, 64, 71);
            float grain = Unit(Hash(x, y, 109));
            Color c;
            if (kind == 0) { // weathered sediment with pale crown wear
                // The sine offset has period 1 in v, so the warped streak layer still tiles
                // vertically while wobbling sideways.
                float streak = TileNoise(u + 0.045f * Mathf.Sin(v * Mathf.PI * 2f), v, 6, 137);
                c = Color.Lerp(new Color(.52f, .51f, .46f), new Color(.76f, .72f, .62f), 0.2f + broad * .55f + streak * .2f);
                // very restrained cobble edge and grain; no arbitrary spotting
                float edge = (cobble - .5f) * .065f + (grain - .5f) * .045f; c *= .96f + edge;
                // Multiplying two Smooth masks leaves wear non-zero only where both noises are
                // high. Even there it pulls at most 40% toward the darker tone.
                float wear = Smooth(.72f, .88f, TileNoise(u, v, 128, 151)) * Smooth(.48f, .72f, fine); c = Color.Lerp(c, new Color(.44f, .43f, .39f), wear * .4f);
                float dark = Smooth(.7f, .86f, TileNoise(u, v, 43, 181)) * Smooth(.52f, .75f, broad); c = Color.Lerp(c, new Color(.44f, .44f, .4f), dark * .2f);
            }
            else if (kind == 1) { // matte mineral slate and fault mosaic
                float dir = TileNoise(u, v, 5, 211), lay = TileNoise(u + (dir - .5f) * .08f, v, 23, 217);
                // A low-frequency mask multiplies the fault lines, so fractures fade in and out
                // instead of crossing the whole tile.
                float fault = Fault(u, v, 7, 223, .012f) * Smooth(.55f, .78f, TileNoise(u, v, 11, 227));
                c = Color.Lerp(new Color(.29f, .36f, .40f), new Color(.53f, .59f, .59f), broad * .5f + fine * .26f + lay * .16f);
                c *= .94f + (cobble - .5f) * .08f + (grain - .5f) * .025f;
                c = Color.Lerp(c, new Color(.25f, .31f, .34f), fault * .25f);
                float teal = Fault(u, v, 5, 239, .012f) * Smooth(.52f, .75f, TileNoise(u, v, 3, 241));
                c = Color.Lerp(c, new Color(.28f, .43f, .44f), teal * .3f);
            }
            else { // pale crown floor, bold fractures, amber fault stones
                float plate = TileNoise(u, v, 3, 271), platelet = TileNoise(u, v, 12, 277);
                c = Color.Lerp(new Color(.65f, .66f, .63f), new Color(.86f, .83f, .73f), .15f + plate * .6f + platelet * .15f);
                c *= .97f + (cobble - .5f) * .045f + (grain - .5f) * .018f;
                float ink = Fault(u, v, 4, 281, .021f), taper = Smooth(.55f, .77f, TileNoise(u, v, 19, 283));
                c = Color.Lerp(c, new Color(.51f, .54f, .52f), ink * taper * .26f);
                // amber is scaled by ink, so the amber tint only appears on the fracture lines.
                float amber = ink * Smooth(.64f, .82f, TileNoise(u, v, 3, 293)); c = Color.Lerp(c, new Color(.66f, .46f, .22f), amber * .46f);
            }
            // Multiplying a Color by a float also scales alpha, so alpha is reset to opaque.
            c.a = 1f; return c;
        }

        // World-space blend weights (sediment, slate, crown) for mesh colours,
        // driven by height with noise-softened bands.
        public static Color Weights(Vector3 world)
        {
            // The two noise terms shift the effective height by up to ±10 and ±3, which softens
            // the band boundaries.
            float plate = WorldNoise(world.x / 46f, world.z / 46f, 401);
            float detail = WorldNoise((world.x + 137f) / 11.5f, (world.z - 83f) / 11.5f, 409);
            float height = world.y + (plate - .5f) * 20f + (detail - .5f) * 6f;
            // The sediment and crown ranges never overlap, so at most one is non-zero and slate
            // fills the rest. For example, a height of 50 gives sediment 0, crown 0 and slate 1.
            float sediment = 1f - Smooth(18f, 45f, height), crown = Smooth(58f, 94f, height), slate = Mathf.Max(0f, 1f - sediment - crown);
            float field = WorldNoise((world.x - 211f) / 37f, (world.z + 59f) / 37f, 419);
            // band, at most .46, moves weight between layers. Sediment and crown lose some of
            // their share to slate, and slate's share is split toward sediment or crown by r.
            float band = Smooth(.25f, .75f, field * .68f + detail * .32f) * .46f, r = WorldNoise((world.x + 31f) / 54f, (world.z - 167f) / 54f, 421);
            float s = sediment * (1f - band) + slate * band * (1f - r), m = slate * (1f - band) + (sediment + crown) * band, c = crown * (1f - band) + slate * band * r;
            // With these bands s+m+c already equals 1. The division normalises it anyway, and the
            // floor prevents division by zero.
            float sum = Mathf.Max(.000001f, s + m + c); return new Color(s / sum, m / sum, c / sum, 1f);
        }

        private static float Fault(float u, float v, int cells, uint seed, float width)
        {
            float wu = (TileNoise(u, v, 3, seed + 1) - .5f) * .11f, wv = (TileNoise(u, v, 5, seed + 2) - .5f) * .08f;
            // Returns 1 along the contour where the warped noise is .5 and falls to 0 once it is
            // 3×width away. With width .012, the line is full within .012 and gone past .036.
            float a = TileNoise(u + wu, v + wv, cells, seed); return 1f - Smooth(width, width * 3f, Mathf.Abs(a - .5f));
        }
        private static float TileNoise(float u, float v, int cells, uint seed)
        {
            // This is value noise on a cells×cells lattice. Wrap maps index cells back to 0, so
            // u=1 matches u=0.
            float fx = u * cells, fy = v * cells; int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fy);
            float sx = Fade(fx - x), sy = Fade(fy - y);
            float a = Unit(Hash(Wrap(x, cells), Wrap(y, cells), seed)), b = Unit(Hash(Wrap(x + 1, cells), Wrap(y, cells), seed));
            float c = Unit(Hash(Wrap(x, cells), Wrap(y + 1, cells), seed)), d = Unit(Hash(Wrap(x + 1, cells), Wrap(y + 1, cells), seed));
            return Mathf.Lerp(Mathf.Lerp(a, b, sx), Mathf.Lerp(c, d, sx), sy);
        }
        internal static float WorldField(float x, float y, uint seed) => WorldNoise(x, y, seed);
        private static float WorldNoise(float x, float y, uint seed)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y); float sx = Fade(x - ix), sy = Fade(y - iy);
            return Mathf.Lerp(Mathf.Lerp(Unit(Hash(ix, iy, seed)), Unit(Hash(ix + 1, iy, seed)), sx), Mathf.Lerp(Unit(Hash(ix, iy + 1, seed)), Unit(Hash(ix + 1, iy + 1, seed)), sx), sy);
        }
        /// <summary>
        /// Fade is the quintic 6t⁵−15t⁴+10t³, which is flat at 0 and 1 to hide lattice seams.
        /// Smooth clamps x from [a,b] into 0..1 and then eases it.
        /// </summary>
        private static float Fade(float x) => x * x * x * (x * (x * 6 - 15) + 10); private static float Smooth(float a, float b, float x) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(a, b, x));
        /// <summary>
        /// C# % keeps the sign, so -1 % 4 is -1, and this corrects it to 3. Unit maps the low 24
        /// bits onto [0,1].
        /// </summary>
        private static int Wrap(int x, int period) { int r = x % period; return r < 0 ? r + period : r; } private static float Unit(uint value) => (value & 0xffffff) / 16777215f;
        /// <summary>
        /// A deterministic integer mix of x, y and seed, so each seed always yields the same
        /// texture.
        /// </summary>
        private static uint Hash(int x, int y, uint seed) { unchecked { uint v = (uint)(x * unchecked((int)0x8da6b343) ^ y * unchecked((int)0xd8163841) ^ (int)seed); v = (uint)((v ^ (v >> 16)) * unchecked((int)0x7feb352d)); v = (uint)((v ^ (v >> 15)) * unchecked((int)0x846ca68b)); return (uint)(v ^ (v >> 16)); } }
    }
}
