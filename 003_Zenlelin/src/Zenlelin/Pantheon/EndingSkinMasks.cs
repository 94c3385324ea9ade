/*
 * Builds per-pixel category masks for skin textures from polygon definitions stored as embedded
 * JSON. Get loads and validates a hero's definition once and caches it with a SHA-256 fingerprint
 * of the JSON text. It then rasterizes the polygons at the requested resolution into one label per
 * pixel (0 protect, 1 cloth, 2 metal, 3 accent), returns a two-pixel band along every label edge
 * to protect, counts the labels, and caches the mask per hero and size. Rasterize scales
 * source-space polygons into the target grid and fills them scanline by scanline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Zenlelin.Pantheon;

internal static class EndingSkinMasks
{
    [Serializable] internal sealed class Point { public float x, y; }
    [Serializable] internal sealed class Region { public string name, kind; public Point[] points; }
    [Serializable] internal sealed class Probe { public string name; public float x, y; }
    [Serializable] internal sealed class Definition
    {
        public string hero, sourceSha256; public int width, height;
        public Region[] regions; public Probe[] protectedProbes;
    }
    internal sealed class Mask
    {
        internal Definition Definition; internal string Fingerprint; internal int Width, Height;
        /// <summary>
        /// Counts holds the number of pixels carrying each label, indexed by label value.
        /// </summary>
        internal byte[] Labels; internal readonly int[] Counts = new int[4];
    }

    private static readonly Dictionary<string, Definition> definitions = new();
    private static readonly Dictionary<string, string> fingerprints = new();
    private static readonly Dictionary<string, Mask> masks = new();
    internal static IEnumerable<Mask> LoadedMasks => masks.Values;

    internal static Mask Get(string hero, int width, int height)
    {
        // Example key: hero "h" at 512 by 256 gives "h/512x256".
        string key = hero + "/" + width + "x" + height;
        if (masks.TryGetValue(key, out Mask loaded)) return loaded;
        if (!definitions.TryGetValue(hero, out Definition definition))
        {
            string json;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Pantheon.EndingMask." + hero))
            {
                // Nothing is cached when loading or validation throws, so a later call tries
                // again.
                if (stream == null) throw new InvalidOperationException("Missing selective ending-skin mask: " + hero);
                using StreamReader reader = new(stream); json = reader.ReadToEnd();
            }
            definition = JsonUtility.FromJson<Definition>(json);
            if (definition == null || definition.hero != hero || definition.width <= 0 || definition.height <= 0
                || string.IsNullOrEmpty(definition.sourceSha256) || definition.sourceSha256.Length != 64
                || definition.regions == null || definition.regions.Length == 0 || definition.regions.Length > 128
                || definition.protectedProbes == null || definition.protectedProbes.Length < 3)
                throw new InvalidDataException("Invalid selective mask: " + hero);
            foreach (Region region in definition.regions)
            {
                // Called only so that an unknown category throws.
                Kind(region.kind);
                if (string.IsNullOrEmpty(region.name) || region.points == null || region.points.Length < 3 || region.points.Length > 1024
                    || region.points.Any(p => p == null || float.IsNaN(p.x) || float.IsInfinity(p.x)
                        || float.IsNaN(p.y) || float.IsInfinity(p.y) || p.x < 0 || p.x > definition.width || p.y < 0 || p.y > definition.height))
                    throw new InvalidDataException("Invalid mask polygon: " + hero + "/" + region.name);
            }
            if (definition.regions.Sum(r => r.points.Length) > 32768)
                throw new InvalidDataException("Mask contour budget exceeded: " + hero);
            if (definition.protectedProbes.Any(p => p == null || string.IsNullOrEmpty(p.name)
                || float.IsNaN(p.x) || float.IsInfinity(p.x) || float.IsNaN(p.y) || float.IsInfinity(p.y)
                || p.x < 0 || p.x >= definition.width || p.y < 0 || p.y >= definition.height))
                throw new InvalidDataException("Invalid protected semantic probe: " + hero);
            using (SHA256 sha = SHA256.Create())
                fingerprints[hero] = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "");
            definitions.Add(hero, definition);
        }
        double definitionAspect = (double)definition.width / definition.height;
        double requestedAspect = (double)width / height;
        // Example: a 2048 by 1024 definition accepts 1024 by 512 (aspect 2) but throws for 1024 by
        // 1024.
        if (Math.Abs(requestedAspect - definitionAspect) > 0.001)
            throw new InvalidOperationException("Ending mask/source aspect mismatch: " + hero);

        Mask mask = new() { Definition = definition, Fingerprint = fingerprints[hero], Width = width, Height = height,
            Labels = new byte[width * height] };

        // Semantic categories are authored in source-pixel space, while ending skins are full-resolution
        // compact atlases. Rasterize protected regions last so their border and interior can never be stolen
        // by a material or decoration contour. Own the final atlas rectangles, convert border ownership to
        // "protect", then certify that the materialized retained mask still contains safe protected pixels.
        foreach (Region region in definition.regions.Where(r => r.kind != "protect")) Rasterize(mask, region);
        foreach (Region region in definition.regions.Where(r => r.kind == "protect")) Rasterize(mask, region);
        // The band is tested against this copy, so clearing one pixel never widens the band for
        // its neighbours.
        byte[] original = (byte[])mask.Labels.Clone();
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            byte label = original[y * width + x];
            if (label == 0) continue;
            bool boundary = false;
            for (int dy = -2; dy <= 2 && !boundary; dy++) for (int dx = -2; dx <= 2; dx++)
            {
                int nx = x + dx, ny = y + dy;
                // A non-protect pixel is cleared if its 5×5 window holds a different label or
                // reaches past the image edge. Example: a cloth strip four pixels wide disappears
                // entirely, and one five pixels wide keeps only its centre column.
                if (nx < 0 || nx >= width || ny < 0 || ny >= height || original[ny * width + nx] != label) { boundary = true; break; }
            }
            if (boundary) mask.Labels[y * width + x] = 0;
        }
        foreach (byte label in mask.Labels) mask.Counts[label]++;
        // Requires at least one protect pixel and at least one pixel of another category after the
        // band is cleared.
        if (mask.Counts[0] == 0 || mask.Counts[0] == mask.Labels.Length)
            throw new InvalidDataException("Mask must retain protected regions and real equipment coverage: " + hero);
        masks.Add(key, mask);
        return mask;
    }

    private static byte Kind(string kind) => kind switch
    {
        "protect" => 0, "cloth" => 1, "metal" => 2, "accent" => 3,
        _ => throw new InvalidDataException("Unknown ending-mask category: " + kind),
    };

    private static void Rasterize(Mask mask, Region region)
    {
        Definition definition = mask.Definition;
        byte label = Kind(region.kind);
        // Scale from source pixels to mask pixels on each axis.
        float sx = (float)mask.Width / definition.width, sy = (float)mask.Height / definition.height;
        int minX = Mathf.Clamp(Mathf.FloorToInt(region.points.Min(p => p.x) * sx), 0, mask.Width - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(region.points.Max(p => p.x) * sx), 0, mask.Width - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(region.points.Min(p => p.y) * sy), 0, mask.Height - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(region.points.Max(p => p.y) * sy), 0, mask.Height - 1);
        List<float> crossings = new(region.points.Length);
        for (int y = minY; y <= maxY; y++)
        {
            // Samples the centre of mask row y, converted back to source units.
            float py = (y + 0.5f) / sy;
            crossings.Clear();
            for (int i = 0, j = region.points.Length - 1; i < region.points.Length; j = i++)
            {
                Point a = region.points[i], b = region.points[j];
                // The half-open test counts a shared vertex once and skips horizontal edges, so a
                // closed polygon yields an even number of crossings that sort into entering and
                // leaving pairs.
                if ((a.y > py) != (b.y > py)) crossings.Add((b.x - a.x) * (py - a.y) / (b.y - a.y) + a.x);
            }
            crossings.Sort();
            if ((crossings.Count & 1) != 0) throw new InvalidDataException("Unpaired mask scanline: " + mask.Definition.hero + "/" + region.name);
            // Rows are written bottom-up: mask row y lands at Labels row Height-1-y, so source y
            // grows downward while Labels rows grow upward.
            int row = (mask.Height - 1 - y) * mask.Width;
            for (int i = 0; i + 1 < crossings.Count; i += 2)
            {
                // Fills the pixels whose centres lie in [first, second) of each pair. Example:
                // scaled crossings 2.3 and 5.5 give left ceil(1.8) = 2 and right ceil(5.0) - 1 =
                // 4, so pixels 2 to 4 are set.
                int left = Math.Max(minX, Mathf.CeilToInt(crossings[i] * sx - 0.5f));
                int right = Math.Min(maxX, Mathf.CeilToInt(crossings[i + 1] * sx - 0.5f) - 1);
                for (int x = left; x <= right; x++) mask.Labels[row + x] = label;
            }
        }
    }
}
