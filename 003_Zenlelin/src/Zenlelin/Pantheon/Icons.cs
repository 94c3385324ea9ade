/*
 * Builds sprites from icon images embedded in the assembly, decoding each image into a texture and
 * caching the sprite by key so each one is loaded at most once. It also gives each hero a fixed
 * colour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Zenlelin.Pantheon;

internal static class Icons
{
    private static readonly Dictionary<string, Sprite> cache = new();

    /// <summary>
    /// The colour is picked by the hero's numeric enum value from a new array built on each call.
    /// </summary>
    internal static Color ColorFor(HeroId hero) => new Color[] {
        new(1f,.45f,.12f), new(.55f,.42f,.85f), new(.8f,.22f,.15f),
        new(.65f,.1f,.85f), new(.85f,.3f,.25f), new(.25f,.8f,1f)
    }[(int)hero];

    internal static Sprite Load(string key)
    {
        if (cache.TryGetValue(key, out var sprite)) return sprite;
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Pantheon.Icon." + key);
        using MemoryStream buffer = new();
        // A missing resource throws, and nothing is cached for that key.
        if (stream is null) throw new InvalidDataException("Missing icon " + key);
        stream.CopyTo(buffer);
        // The 2x2 texture is only a starting size: LoadImage replaces it with the decoded image's
        // size.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        ImageConversion.LoadImage(texture, buffer.ToArray());
        texture.name = key;
        texture.wrapMode = TextureWrapMode.Clamp;
        // The sprite covers the whole texture and has a centred pivot.
        sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
        sprite.name = key;
        cache.Add(key, sprite);
        return sprite;
    }
}
