/*
 * Replaces the materials on each hero's body model, display model and, for meltatix, soldier model
 * with polished copies whose main atlas has had its shadows lifted, and points every skin on those
 * models at the same copies. Build walks the models and skins once. Replace copies each renderer
 * array. Clone makes one Entry per distinct source material and calls Derive to build the contrast
 * texture, except for two exempt materials. materialMap ties both the original and the polished
 * material to its Entry, so repeated materials share one copy and Find works from either side.
 * After ReleaseCpuCopies the derived textures are no longer readable, so anything that reads their
 * pixels has to run first.
 */
using R2API;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using Zenlelin.Meltatix;

namespace Zenlelin.Pantheon {
    internal static class MaterialPolish {
        /// <summary>
        /// Keeps a skin's name, token and unlockable as they were when Build first reached that
        /// skin.
        /// </summary>
        internal sealed class SkinIdentity {
            internal SkinDef Skin;
            internal string Name;
            internal string Token;
            internal UnlockableDef Unlock;
        }
        /// <summary>
        /// Per-material record of the source and derived atlases, their hashes and output size, and
        /// the shadow and brightness figures from Derive. For the two exempt materials Derived is
        /// Source itself, the shadow and brightness figures stay zero and AlphaPreserved is true.
        /// </summary>
        internal sealed class Entry {
            internal string Hero, SourceHash, DerivedHash;
            internal Material Original, Polished;
            internal Texture2D Source, Derived;
            internal float ShadowBefore, ShadowAfter, MaximumBrightChange;
            internal bool AlphaPreserved;
            internal int Width, Height;
        }
        internal static readonly List<Entry> Entries = new List<Entry>();
        internal static readonly List<SkinIdentity> SkinIdentities=new List<SkinIdentity>();
        /// <summary>
        /// Keyed by hero key, holding the roots Build processed in order: body, display, then the
        /// soldier model when present.
        /// </summary>
        internal static readonly Dictionary<string, GameObject[]> ModelRoots = new Dictionary<string, GameObject[]>();

        private static readonly FieldInfo RuntimeSkin = typeof(SkinDef).GetField("_runtimeSkin", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Material, Entry> materialMap = new Dictionary<Material, Entry>();
        /// <summary>
        /// Counts each distinct derived texture once and skips entries that reuse their source, at
        /// 4 bytes per RGBA32 texel plus a third for mipmaps; a 1024x512 atlas gives 1024*512*4*4/3
        /// = 2,796,202 bytes.
        /// </summary>
        internal static long EstimatedTextureBytes => Entries.Where(e => e.Derived != e.Source).Select(e => e.Derived).Distinct().Sum(t => (long)t.width * t.height * 4 * 4 / 3);

        /// <summary>
        /// Runs once only, since a second pass would clone already polished materials. Each hero's
        /// body model, display model and, for meltatix, the soldier model all get polished copies.
        /// </summary>
        internal static void Build(Dictionary<string, GameObject> bodies) {
            if (Entries.Count != 0) throw new InvalidOperationException("Material polish already built");
            // A skin reachable from several roots is recorded and rewritten only once.
            var configured = new HashSet<SkinDef>();
            foreach (var body in bodies) {
                var roots = new List<GameObject> { body.Value.GetComponent<ModelLocator>().modelTransform.gameObject, EndingSkins.Survivor(body.Key).displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject };
                if (body.Key == "meltatix" && LegionContent.SoldierBody) roots.Add(LegionContent.SoldierBody.GetComponent<ModelLocator>().modelTransform.gameObject);
                ModelRoots.Add(body.Key, roots.ToArray());
                foreach (var root in roots) {
                    var model = root.GetComponent<CharacterModel>();
                    model.baseRendererInfos = Replace(model.baseRendererInfos, body.Key);
                    // The live renderers are switched to the polished materials as well, not only
                    // the stored renderer infos.
                    foreach (var info in model.baseRendererInfos) if (info.renderer) info.renderer.sharedMaterial = info.defaultMaterial;
                    var controller = root.GetComponent<ModelSkinController>();
                    if (controller) foreach (var skin in controller.skins) if (skin && configured.Add(skin)) {
                        SkinIdentities.Add(new SkinIdentity { Skin = skin, Name = skin.name, Token = skin.nameToken, Unlock = skin.unlockableDef });
                        // Item2 of the skin's parameters must be non-null, otherwise the build
                        // stops and names the skin.
                        var parameters = skin.GetSkinParams().Item2; if (!parameters) throw new InvalidOperationException("Expected owned direct skin parameters: " + skin.name);
                        // Once the skin's renderer infos are rewritten, its private _runtimeSkin
                        // field is set to null.
                        parameters.rendererInfos = Replace(parameters.rendererInfos, body.Key); RuntimeSkin.SetValue(skin, null);
                    }
                }
            }
        }
        /// <summary>
        /// ToArray copies the RendererInfo structs, so the caller's array is left as it was;
        /// clearing defaultMaterialAddress leaves the cloned defaultMaterial as the only material
        /// reference.
        /// </summary>
        private static CharacterModel.RendererInfo[] Replace(CharacterModel.RendererInfo[] source, string hero) { var result = source.ToArray(); for (var index = 0; index < result.Length; index++) { result[index].defaultMaterial = Clone(result[index].defaultMaterial, hero); result[index].defaultMaterialAddress = null; } return result; }
        private static Material Clone(Material original, string hero) {
            if (!original) throw new InvalidOperationException("Missing supplied model material for " + hero);
            // Polished materials are keys too, so passing in an already polished material returns
            // that same material instead of a second copy.
            if (materialMap.TryGetValue(original, out var duplicate)) return duplicate.Polished;
            if (!original.name.StartsWith("Pantheon", StringComparison.Ordinal) && !original.name.StartsWith("Meltatix", StringComparison.Ordinal) && !original.name.StartsWith("Asterius", StringComparison.Ordinal) && !original.name.StartsWith("Habeas", StringComparison.Ordinal) && !original.name.StartsWith("Sjorn", StringComparison.Ordinal)) throw new InvalidOperationException("Refusing to alter unowned model material: " + original.name);
            // The main texture must be a readable Texture2D, because its pixels are read and
            // hashed.
            var source = original.GetTexture("_MainTex") as Texture2D; if (!source || !source.isReadable) throw new InvalidOperationException("Supplied source atlas is not readable: " + hero);
            // The first Min values are overwritten: scale shrinks the longer side to 1024 and
            // keeps the aspect, so 2048x1024 gives scale 0.5 and 1024x512, while 700x300 stays as
            // it is.
            var entry=new Entry{Hero=hero,Original=original,Source=source,Polished=new Material(original){name=original.name},Width=Math.Min(1024,source.width),Height=Math.Min(1024,source.height)}; var scale=Math.Min(1f,1024f/Math.Max(source.width,source.height)); entry.Width=Mathf.RoundToInt(source.width*scale);entry.Height=Mathf.RoundToInt(source.height*scale);
            // The two exempt materials keep the full-size source atlas, so their source and
            // derived hashes are the same.
            if(original.name=="MeltatixIvoryVanguardMaterial"||original.name=="AsteriusAshenSovereignMaterial"){ entry.Derived=source; entry.SourceHash=entry.DerivedHash=Hash(source.GetPixels32()); entry.AlphaPreserved=true; entry.Width=source.width; entry.Height=source.height; } else Derive(entry);
            // raven-queen, tiamat, void and asteria get fixed values; other heroes gain 0.035
            // specular up to 0.28, so 0.2 becomes 0.235 and 0.26 stops at 0.28.
            entry.Polished.SetTexture("_MainTex", entry.Derived); var basal=hero=="raven-queen"||hero=="tiamat"||hero=="void"||hero=="asteria"; entry.Polished.SetFloat("_SpecularStrength", basal?0.28f:Mathf.Min(0.28f,original.GetFloat("_SpecularStrength")+0.035f)); entry.Polished.SetFloat("_Smoothness", basal?0.25f:original.GetFloat("_Smoothness"));
            Entries.Add(entry); materialMap.Add(original, entry); materialMap.Add(entry.Polished, entry); return entry.Polished;
        }
        private static void Derive(Entry entry) {
            var source = entry.Source.GetPixels32(); entry.SourceHash = Hash(source); var output = new Color32[entry.Width * entry.Height];
            // Darkest-lift amount per hero: 0.115, then 0.075 for habeas and asterius, otherwise
            // 0.035.
            var bottom = entry.Hero=="raven-queen"||entry.Hero=="tiamat"||entry.Hero=="void"||entry.Hero=="asteria"?0.115f:entry.Hero=="habeas"||entry.Hero=="asterius"?0.075f:0.035f; var shadowBefore = 0d; var shadowAfter = 0d; var shadowCount = 0; entry.AlphaPreserved = true;
            for (var y=0;y<entry.Height;y++) for (var x=0;x<entry.Width;x++) {
                // Nearest-neighbour resampling by integer division: with a 2048-wide source and a
                // 1024-wide output, x=3 reads source column 6.
                var original = source[(y * entry.Source.height / entry.Height) * entry.Source.width + (x * entry.Source.width / entry.Width)];
                // Luminance is the brightest channel. The added floor is the full bottom value at
                // black and fades to zero by 0.38, so for bottom 0.035 a black pixel rises to
                // about 9/255 and pixels at 0.38 or above gain nothing.
                var color=(Color)original; var luminance=Mathf.Max(color.r,Mathf.Max(color.g,color.b)); var floor=bottom*(1-Mathf.SmoothStep(0,1,Mathf.Clamp01(luminance/0.38f))); var contrast=luminance+floor;
                // Dividing by luminance keeps the pixel's hue at full brightness before rescaling
                // by contrast; below luminance 0.02 the hue fades toward white, so lifted
                // near-black pixels come out grey instead of taking on a noisy tint.
                var hue=luminance>0.0001f?color/luminance:Color.white; hue=Color.Lerp(Color.white,hue,Mathf.SmoothStep(0,1,Mathf.Clamp01(luminance/0.02f))); var value=hue*contrast; value.a=color.a;
                var result = (Color32)value; output[y * entry.Width + x] = result; entry.AlphaPreserved &= result.a == original.a;
                // Shadow figures only count visible pixels (alpha above zero) with luminance under
                // 0.15, comparing their brightest channel before and after.
                if (original.a>0 && luminance<0.15f) { shadowBefore+=luminance; shadowAfter+=Mathf.Max(value.r,Mathf.Max(value.g,value.b)); shadowCount++; }
                // The floor is zero for these pixels, so this records the largest per-channel
                // change caused by the colour round trip, as a fraction of 255.
                if (luminance >= 0.38f) entry.MaximumBrightChange=Mathf.Max(entry.MaximumBrightChange,Mathf.Max(Mathf.Abs(result.r-original.r),Mathf.Max(Mathf.Abs(result.g-original.g),Mathf.Abs(result.b-original.b)))/255f);
            }
            // Math.Max(1, ...) leaves both averages at zero when there are no shadow pixels,
            // instead of dividing by zero.
            entry.ShadowBefore = (float)(shadowBefore / Math.Max(1, shadowCount)); entry.ShadowAfter = (float)(shadowAfter / Math.Max(1, shadowCount)); entry.DerivedHash = Hash(output);
            entry.Derived = new Texture2D(entry.Width,entry.Height,TextureFormat.RGBA32,true){name="PantheonContrast_"+entry.Hero+"_"+entry.Source.name,filterMode=FilterMode.Trilinear,anisoLevel=4,wrapMode=entry.Source.wrapMode};
            entry.Derived.SetPixels32(output);
            // Builds the mip levels and keeps the pixel data readable until ReleaseCpuCopies.
            entry.Derived.Apply(true,false);
        }
        /// <summary>
        /// SHA-256 over the RGBA bytes in pixel order, as lowercase hex without dashes, so equal
        /// pixel arrays give equal strings.
        /// </summary>
        internal static string Hash(Color32[] pixels) { var bytes = new byte[pixels.Length * 4]; for (var i = 0; i < pixels.Length; i++) { bytes[i*4]=pixels[i].r;bytes[i*4+1]=pixels[i].g;bytes[i*4+2]=pixels[i].b;bytes[i*4+3]=pixels[i].a; } using (var provider=SHA256.Create()) return BitConverter.ToString(provider.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// Apply(false, true) uploads without rebuilding mips and drops the CPU copy; textures
        /// reused from a source, the exempt ones included, are left alone.
        /// </summary>
        internal static void ReleaseCpuCopies() { foreach (var texture in Entries.Where(e => e.Derived != e.Source).Select(e => e.Derived).Distinct()) if (texture.isReadable) texture.Apply(false, true); }
        /// <summary>
        /// Returns null for a destroyed or null material and for any material Build did not create
        /// or replace.
        /// </summary>
        internal static Entry Find(Material material) { if (!material || !materialMap.TryGetValue(material, out var entry)) return null; return entry; }
    }
}
