/*
 * Loads skill icon sprites from PNG-style resources embedded in the assembly and caches each one
 * by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace Zenlelin.Meltatix { internal static class SkillIcons { private static readonly Dictionary<string,Sprite> Cache=new Dictionary<string,Sprite>();
/// <summary>
/// Only successful loads are cached. A missing resource, undecodable data, or an image that is not
/// 128×128 throws and is retried on the next call. At 128 pixels per unit the sprite is one unit
/// wide, pivoted at its centre.
/// </summary>
internal static Sprite Load(string name){Sprite sprite;if(Cache.TryGetValue(name,out sprite))return sprite;var resourcePath="Zenlelin.Meltatix.Icon."+name;using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))using(var memory=new MemoryStream()){if(stream==null)throw new InvalidDataException("Missing Meltatix skill icon: "+name);stream.CopyTo(memory);var texture=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!texture.LoadImage(memory.ToArray())||texture.width!=128||texture.height!=128)throw new InvalidDataException("Invalid Meltatix skill icon: "+name);texture.name="MeltatixIcon_"+name;texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;sprite=Sprite.Create(texture,new Rect(0,0,128,128),new Vector2(.5f,.5f),128);sprite.name="MeltatixIcon_"+name;Cache.Add(name,sprite);return sprite;}}
} }
