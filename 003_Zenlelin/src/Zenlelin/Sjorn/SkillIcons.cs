/*
 * Loads Sjorn skill icons from image resources embedded in the assembly, by key. Each sprite is
 * cached, so later calls with the same key return the same object.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace Zenlelin.Sjorn
{
    internal static class SkillIcons
    {
        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        internal static Sprite Load(string key)
        {
            Sprite cached;
            if (cache.TryGetValue(key, out cached))
                return cached;

            // The resource name is "Zenlelin.Sjorn.Icon." plus the key; a missing resource throws
            // rather than returning null.
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Sjorn.Icon." + key))
            {
                if (stream == null)
                    throw new System.InvalidOperationException("Missing Sjorn icon " + key);

                using (MemoryStream data = new MemoryStream())
                {
                    stream.CopyTo(data);
                    // LoadImage resizes the 2x2 placeholder to the image's size. The sprite covers
                    // the whole texture, pivoted at its center, at 128 pixels per unit.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(texture, data.ToArray());
                    texture.name = "SjornIcon_" + key;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    return cache[key] = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f),
                        128f);
                }
            }
        }
    }
}
