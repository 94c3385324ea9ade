/*
 * Loads icon images embedded in the assembly as 128 by 128 sprites and caches them by name, so
 * each image is decoded once per process.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Zenlelin.Asterius
{
    static class SkillIcons
    {
        /// <summary>
        /// Entries are never removed; a failed load is not stored, so it throws again on the next
        /// call.
        /// </summary>
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        internal static Sprite Load(string name)
        {
            if (Cache.TryGetValue(name, out Sprite sprite))
                return sprite;
            using (Stream stream = Assembly.GetExecutingAssembly().
                GetManifestResourceStream("Zenlelin.Asterius.Icon." + name))
            using (MemoryStream copy = new MemoryStream())
            {
                // Resource names are "Zenlelin.Asterius.Icon." plus name. A wrong name throws
                // instead of returning a null sprite.
                if (stream == null)
                    throw new InvalidDataException("Missing Asterius icon " + name);
                stream.CopyTo(copy);
                // The 2×2 size is only a placeholder; LoadImage replaces it with the decoded
                // image's size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Undecodable data or any size other than 128 by 128 throws with the icon name.
                if (!texture.LoadImage(copy.ToArray()) || texture.width != 128 || texture.height != 128)
                    throw new InvalidDataException(name);
                texture.name = "AsteriusIcon_" + name;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // With a centre pivot and 128 pixels per unit, the sprite spans one world unit.
                Sprite loaded = Sprite.Create(texture, new Rect(0, 0, 128, 128), Vector2.one * 0.5f, 128);
                loaded.name = texture.name;
                return Cache[name] = loaded;
            }
        }
    }
}
