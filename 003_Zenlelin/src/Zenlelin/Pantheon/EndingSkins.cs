/*
 * Builds one recolored skin and one unlockable for each theme and PantheonEnding value, and grants
 * each unlockable through an achievement when a run is won with the matching ending and body.
 * Build works in two passes: it first creates every Entry with its palette, icon and text, then
 * for each supplied body clones the renderer materials, remaps their main textures and appends the
 * new SkinDefs to both the body's and the survivor display's skin controllers. The static Entries
 * list is shared state: EndingAchievements.Matches looks entries up by identity, and an entry only
 * matches once the second pass has set its Body. Remapped textures are cached per hero, ending and
 * source texture, each with a SHA-256 hash of its pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.Achievements;
using Zenlelin.Habeas;
using Zenlelin.Meltatix;
using Zenlelin.Asterius;
using Zenlelin.Sjorn;
using UnityEngine;

namespace Zenlelin.Pantheon
{
    internal static class EndingAchievements
    {
        /// <summary>
        /// While Validation.Requested is true, ShouldGrant returns false for every ending
        /// achievement, whatever the run report says.
        /// </summary>
        internal static bool SuppressGrants => Validation.Requested;

        /// <summary>
        /// Any ending value other than Voidling and Mithrix falls through to the obliteration
        /// ending.
        /// </summary>
        internal static GameEndingDef Definition(PantheonEnding ending) => ending switch
        {
            PantheonEnding.Voidling => DLC1Content.GameEndings.VoidEnding,
            PantheonEnding.Mithrix => RoR2Content.GameEndings.MainEnding,
            _ => RoR2Content.GameEndings.ObliterationEnding
        };

        /// <summary>
        /// Returns false when the report or user is null, or when the report has no player info for
        /// this user; otherwise the check rests on the report's ending and the player's body.
        /// </summary>
        internal static bool Evaluate(string identity, RunReport report, LocalUser user)
        {
            if (report == null || user == null) return false;
            var player = report.FindPlayerInfo(user);
            return player != null && Matches(identity, report.gameEnding, player.bodyIndex);
        }

        internal static bool Matches(string identity, GameEndingDef ending, BodyIndex body)
        {
            var entry = EndingSkins.Entries.FirstOrDefault(e => e.Identity == identity);
            // All of these must hold: an entry with this identity exists, Build has given it a
            // Body, the ending is a win, and it is the very GameEndingDef that Definition maps the
            // entry's ending to. For example, the identity
            // "Zenlelin.Pantheon.Ending.tiamat.Voidling" only passes with the void ending.
            if (entry == null || !entry.Body || !ending || !ending.isWin || ending != Definition(entry.Ending) || body == BodyIndex.None) return false;
            // The body index is looked up by prefab name at evaluation time, so a body that the
            // catalog does not know yields None and the check fails.
            var expected = BodyCatalog.FindBodyIndex(entry.Body.name);
            return expected != BodyIndex.None && body == expected;
        }
    }

    /// <summary>
    /// Subclasses pass their registered identifier as the identity, so each attribute string has to
    /// equal an Entry.Identity built in Build, or Matches finds no entry and never grants.
    /// </summary>
    public abstract class PantheonEndingAchievement : BaseEndingAchievement
    {
        protected override bool ShouldGrant(RunReport report) =>
            !EndingAchievements.SuppressGrants && EndingAchievements.Evaluate(achievementDef.identifier, report, localUser);
    }
    /// <summary>
    /// The first string is the achievement identifier and the second names the reward unlockable;
    /// Build gives each unlockable a cachedName equal to its Identity, so both strings must follow
    /// the form "Zenlelin.Pantheon.Ending." + theme + "." + ending name.
    /// </summary>
    [RegisterAchievement("Zenlelin.Pantheon.Ending.zariel.Mithrix", "Zenlelin.Pantheon.Ending.zariel.Mithrix", null, 0, null)]
    public sealed class ZarielMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.zariel.Voidling", "Zenlelin.Pantheon.Ending.zariel.Voidling", null, 0, null)]
    public sealed class ZarielVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.zariel.Obliteration", "Zenlelin.Pantheon.Ending.zariel.Obliteration", null, 0, null)]
    public sealed class ZarielObliterationSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.raven-queen.Mithrix", "Zenlelin.Pantheon.Ending.raven-queen.Mithrix", null, 0, null)]
    public sealed class RavenQueenMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.raven-queen.Voidling", "Zenlelin.Pantheon.Ending.raven-queen.Voidling", null, 0, null)]
    public sealed class RavenQueenVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.raven-queen.Obliteration", "Zenlelin.Pantheon.Ending.raven-queen.Obliteration", null, 0, null)]
    public sealed class RavenQueenObliterationSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.tiamat.Mithrix", "Zenlelin.Pantheon.Ending.tiamat.Mithrix", null, 0, null)]
    public sealed class TiamatMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.tiamat.Voidling", "Zenlelin.Pantheon.Ending.tiamat.Voidling", null, 0, null)]
    public sealed class TiamatVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.tiamat.Obliteration", "Zenlelin.Pantheon.Ending.tiamat.Obliteration", null, 0, null)]
    public sealed class TiamatObliterationSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.void.Mithrix", "Zenlelin.Pantheon.Ending.void.Mithrix", null, 0, null)]
    public sealed class VoidMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.void.Voidling", "Zenlelin.Pantheon.Ending.void.Voidling", null, 0, null)]
    public sealed class VoidVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.void.Obliteration", "Zenlelin.Pantheon.Ending.void.Obliteration", null, 0, null)]
    public sealed class VoidObliterationSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.asteria.Mithrix", "Zenlelin.Pantheon.Ending.asteria.Mithrix", null, 0, null)]
    public sealed class AsteriaMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.asteria.Voidling", "Zenlelin.Pantheon.Ending.asteria.Voidling", null, 0, null)]
    public sealed class AsteriaVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.asteria.Obliteration", "Zenlelin.Pantheon.Ending.asteria.Obliteration", null, 0, null)]
    public sealed class AsteriaObliterationSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.zues.Mithrix", "Zenlelin.Pantheon.Ending.zues.Mithrix", null, 0, null)]
    public sealed class ZuesMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.zues.Voidling", "Zenlelin.Pantheon.Ending.zues.Voidling", null, 0, null)]
    public sealed class ZuesVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.zues.Obliteration", "Zenlelin.Pantheon.Ending.zues.Obliteration", null, 0, null)]
    public sealed class ZuesObliterationSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.habeas.Mithrix", "Zenlelin.Pantheon.Ending.habeas.Mithrix", null, 0, null)]
    public sealed class HabeasMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.habeas.Voidling", "Zenlelin.Pantheon.Ending.habeas.Voidling", null, 0, null)]
    public sealed class HabeasVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.habeas.Obliteration", "Zenlelin.Pantheon.Ending.habeas.Obliteration", null, 0, null)]
    public sealed class HabeasObliterationSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.meltatix.Mithrix", "Zenlelin.Pantheon.Ending.meltatix.Mithrix", null, 0, null)]
    public sealed class MeltatixMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.meltatix.Voidling", "Zenlelin.Pantheon.Ending.meltatix.Voidling", null, 0, null)]
    public sealed class MeltatixVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.meltatix.Obliteration", "Zenlelin.Pantheon.Ending.meltatix.Obliteration", null, 0, null)]
    public sealed class MeltatixObliterationSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.asterius.Mithrix", "Zenlelin.Pantheon.Ending.asterius.Mithrix", null, 0, null)]
    public sealed class AsteriusMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.asterius.Voidling", "Zenlelin.Pantheon.Ending.asterius.Voidling", null, 0, null)]
    public sealed class AsteriusVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.asterius.Obliteration", "Zenlelin.Pantheon.Ending.asterius.Obliteration", null, 0, null)]
    public sealed class AsteriusObliterationSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.sjorn.Mithrix", "Zenlelin.Pantheon.Ending.sjorn.Mithrix", null, 0, null)]
    public sealed class SjornMithrixSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.sjorn.Voidling", "Zenlelin.Pantheon.Ending.sjorn.Voidling", null, 0, null)]
    public sealed class SjornVoidlingSkinAchievement: PantheonEndingAchievement { }
    [RegisterAchievement("Zenlelin.Pantheon.Ending.sjorn.Obliteration", "Zenlelin.Pantheon.Ending.sjorn.Obliteration", null, 0, null)]
    public sealed class SjornObliterationSkinAchievement: PantheonEndingAchievement { }

    internal static class EndingSkins
    {
        /// <summary>
        /// Index stays -1 until the second pass of Build gives it the skin's slot in the controller
        /// array. Palette holds four colors: a dark, a mid and a light ramp stop, then an accent.
        /// </summary>
        internal sealed class Entry
        {
            internal string Hero, HeroName, Identity, Name, TextureFingerprint;
            internal PantheonEnding Ending;
            internal GameObject Body;
            internal SkinDef Skin;
            internal UnlockableDef Unlock;
            internal int Index = -1;
            internal Material[] Materials;
            internal Color[] Palette;
        }

        /// <summary>
        /// Filled once by Build; a non-empty list is what makes a second Build call throw.
        /// </summary>
        internal static readonly List<Entry> Entries = new();
        internal static readonly Dictionary<string, GameObject> Bodies = new();
        /// <summary>
        /// Keyed by "hero/ending/source instance id", so a source texture shared by several
        /// materials of one body and ending is remapped once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new();
        /// <summary>
        /// Maps each remapped texture to the lowercase hex SHA-256 of its RGBA bytes, read back in
        /// Build to form TextureFingerprint.
        /// </summary>
        private static readonly Dictionary<Texture2D, string> hashes = new();
        /// <summary>
        /// Four bytes per pixel, times 4/3 for the mip chain, in long arithmetic left to right: a
        /// 512x512 texture gives 512*512*4*4/3 = 1,398,101 bytes.
        /// </summary>
        internal static long EstimatedTextureBytes => textures.Values.Sum(t => (long)t.width * t.height * 4L * 4 / 3);
        internal static int TextureCount => textures.Count;

        internal static void Build(Dictionary<string, GameObject> bodies)
        {
            if (Entries.Count > 0) throw new InvalidOperationException("Ending skins already built");
            // themes and names are parallel arrays. Index i also shifts the accent hue in Palette
            // and sets the diamond size in CreateIcon.
            var themes = new[] { "asteria", "asterius", "habeas", "raven-queen", "meltatix", "sjorn", "tiamat", "void", "zariel", "zues" };
            var names = new[] { "Asteria", "Asterius", "Habeas the Divine", "Raven Queen", "Meltatix", "Sjorn Halbrek", "Tiamat", "VOID", "Zariel", "Zues" };
            // Makes one entry per theme for each PantheonEnding value, whether or not a body for
            // that theme is supplied later.
            for (int i = 0; i < themes.Length; i++) foreach (PantheonEnding ending in Enum.GetValues(typeof(PantheonEnding)))
            {
                var hero = themes[i]; var name = names[i];
                var theme = ending switch { PantheonEnding.Voidling => "Amethyst Ascendant", PantheonEnding.Mithrix => "Lunar Argent", _ => "Celestial Aurora" };
                // Identity example: theme "raven-queen" with Voidling gives
                // "Zenlelin.Pantheon.Ending.raven-queen.Voidling", which is the string the
                // matching achievement attribute registers.
                var entry = new Entry { Hero = hero, HeroName = name, Ending = ending, Identity = "Zenlelin.Pantheon.Ending." + hero + "." + ending, Name = theme, Palette = Palette(ending, i) };
                var description = "As " + name + ", " + (ending switch { PantheonEnding.Voidling => "defeat the Voidling and complete the void ending.", PantheonEnding.Mithrix => "defeat Mithrix and escape the moon.", _ => "obliterate at the Obelisk in A Moment, Fractured." }) + " Any difficulty.";
                entry.Unlock = ScriptableObject.CreateInstance<UnlockableDef>(); entry.Unlock.cachedName = entry.Identity; entry.Unlock.nameToken = "ACHIEVEMENT_" + entry.Identity.ToUpperInvariant() + "_NAME"; entry.Unlock.achievementIcon = CreateIcon(entry.Palette, i);
                // The lambdas capture description, name and theme, which are declared inside the
                // loop, so each unlockable keeps its own text.
                entry.Unlock.getHowToUnlockString = () => description; entry.Unlock.getUnlockedString = () => name + ": " + theme;
                ContentAddition.AddUnlockableDef(entry.Unlock); LanguageAPI.Add(entry.Unlock.nameToken, name + ": " + theme); LanguageAPI.Add("ACHIEVEMENT_" + entry.Identity.ToUpperInvariant() + "_DESCRIPTION", description);
                Entries.Add(entry);
            }
            // Sorting by key with ordinal comparison fixes the order in which bodies are
            // processed, whatever order the dictionary enumerates in.
            foreach (var pair in bodies.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                Bodies.Add(pair.Key, pair.Value);
                var model = pair.Value.GetComponent<ModelLocator>().modelTransform.gameObject;
                var renderer = model.GetComponent<CharacterModel>();
                var controller = model.GetComponent<ModelSkinController>();
                // The first native skin becomes the base skin of every new SkinDef, so a body
                // without a CharacterModel, a ModelSkinController or at least one skin stops the
                // build.
                if (!renderer || !controller || controller.skins.Length == 0) throw new InvalidOperationException("No native base skin for " + pair.Key);
                var skins = controller.skins.ToList();
                foreach (PantheonEnding ending in Enum.GetValues(typeof(PantheonEnding)))
                {
                    // First throws if the body key is not one of the theme strings, so body keys
                    // must use exactly those spellings.
                    var entry = Entries.First(e => e.Hero == pair.Key && e.Ending == ending);
                    // Index is the count before this skin is added, which is the slot it will
                    // fill: a body with one native skin gets indices 1, 2 and 3 across the ending
                    // order.
                    entry.Body = pair.Value; entry.Index = skins.Count;
                    var icon = entry.Unlock.achievementIcon;
                    // A new array is filled with cloned materials and passed to the SkinDef as its
                    // RendererInfos.
                    var infos = renderer.baseRendererInfos.ToArray();
                    entry.Materials = new Material[infos.Length];
                    var evidence = new List<string>();
                    for (int r = 0; r < infos.Length; r++)
                    {
                        var source = infos[r].defaultMaterial; var material = new Material(source);
                        material.name = "PantheonEnding_" + pair.Key + "_" + ending + "_" + r;
                        // Only a Texture2D main texture is remapped and its hash recorded;
                        // materials without one keep the copied texture and add nothing to the
                        // fingerprint.
                        if (source.GetTexture("_MainTex") is Texture2D tex) { var mapped = Remap(tex, entry); material.SetTexture("_MainTex", mapped); evidence.Add(hashes[mapped]); }
                        material.SetColor("_Color", Color.white);
                        // The emission color is the palette accent. Voidling skins get twice the
                        // emission power, and Mithrix skins get higher smoothness and specular
                        // values.
                        material.SetColor("_EmColor", entry.Palette[3]);
                        material.SetFloat("_EmPower", ending == PantheonEnding.Voidling ? .7f : .35f);
                        material.SetFloat("_Smoothness", ending == PantheonEnding.Mithrix ? .38f : .24f);
                        material.SetFloat("_SpecularStrength", ending == PantheonEnding.Mithrix ? .3f : .2f);
                        infos[r].defaultMaterial = material; entry.Materials[r] = material;
                    }
                    // Duplicate hashes from shared textures count once, and ordinal sorting keeps
                    // the fingerprint independent of renderer order.
                    entry.TextureFingerprint = string.Join("/", evidence.Distinct().OrderBy(x => x));
                    // For example, key "tiamat" with Voidling gives the token
                    // "ZENLELIN_ENDING_SKIN_TIAMAT_VOIDLING".
                    var token = "ZENLELIN_ENDING_SKIN_" + pair.Key.ToUpperInvariant() + "_" + ending.ToString().ToUpperInvariant();
                    LanguageAPI.Add(token, entry.Name);
                    // controller.skins is still the original array here, since the combined array
                    // is assigned only after the loop, so skins[0] is the native first skin.
                    entry.Skin = Skins.CreateNewSkinDef(new SkinDefParamsInfo { Name = entry.Identity, NameToken = token, RootObject = model, Icon = icon, BaseSkins = new[] { controller.skins[0] }, RendererInfos = infos, MeshReplacements = Array.Empty<SkinDefParams.MeshReplacement>(), GameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>(), ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(), MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>() });
                    entry.Skin.unlockableDef = entry.Unlock; entry.Skin.unlockableName = entry.Unlock.cachedName; skins.Add(entry.Skin);
                }
                // Assigning once after all endings appends every new skin after the native ones,
                // in ending order.
                controller.skins = skins.ToArray();
                var survivor = Survivor(pair.Key);
                var selection = survivor && survivor.displayPrefab ? survivor.displayPrefab.GetComponentInChildren<ModelSkinController>(true) : null;
                if (!selection) throw new InvalidOperationException("Missing native selection skin controller for " + pair.Key);
                // The display controller receives the same array, so selection indices line up
                // with the in-game model's skin indices.
                selection.skins = controller.skins;
            }
        }

        /// <summary>
        /// Four heroes resolve through their own Content classes; every other key is looked up in
        /// KitCatalog, where First throws when no hero has that key.
        /// </summary>
        internal static SurvivorDef Survivor(string key) => key switch
        {
            "habeas" => Habeas.Content.Survivor,
            "meltatix" => Meltatix.Content.Survivor,
            "asterius" => Asterius.Content.Survivor,
            "sjorn" => Sjorn.Content.Survivor,
            _ => Content.Survivors[KitCatalog.Heroes.First(h => h.Key == key).Id]
        };

        private static Color[] Palette(PantheonEnding ending, int hero)
        {
            // Spreads the accent hue evenly around the centre of the ten themes: index 0 gives (0
            // - 4.5) * .008 = -.036, and index 9 gives +.036, so Voidling accents range from hue
            // .784 to .856.
            float shift = (hero - 4.5f) * .008f;
            if (ending == PantheonEnding.Voidling) return new[] { new Color(.14f, .055f, .2f), new Color(.53f, .25f, .67f), new Color(.91f, .77f, 1), Color.HSVToRGB(.82f + shift, .75f, 1) };
            if (ending == PantheonEnding.Mithrix) return new[] { new Color(.1f, .14f, .2f), new Color(.47f, .6f, .72f), new Color(.94f, .97f, 1), Color.HSVToRGB(.54f + shift, .68f, .92f) };
            return new[] { new Color(.07f, .16f, .14f), new Color(.27f, .61f, .47f), new Color(.97f, .92f, .73f), Color.HSVToRGB(.4f + shift, .64f, .94f) };
        }

        /// <summary>
        /// Returns the cached texture when this hero, ending and source have already been remapped.
        /// Otherwise it builds a new texture no larger than 512 pixels per side by nearest
        /// sampling; for a 1024-wide source, output column 100 reads source column 100*1024/512 =
        /// 200.
        /// </summary>
        private static Texture2D Remap(Texture2D source, Entry entry)
        {
            var key = entry.Hero + "/" + entry.Ending + "/" + source.GetInstanceID();
            if (textures.TryGetValue(key, out var cached)) return cached;
            int w = Math.Min(512, source.width), h = Math.Min(512, source.height);
            var outPixels = new Color32[w * h]; var inPixels = source.GetPixels32(); var palette = entry.Palette;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                Color input = inPixels[Math.Min(source.height - 1, y * source.height / h) * source.width + Math.Min(source.width - 1, x * source.width / w)];
                // lum uses Rec. 709 weights, sat is (max - min) / max with zero for near-black
                // input, and weighted leans 45% from luminance toward the brightest channel.
                float lum = input.r * .2126f + input.g * .7152f + input.b * .0722f; float maxc = Mathf.Max(input.r, Mathf.Max(input.g, input.b)); float sat = maxc > .001f ? (maxc - Mathf.Min(input.r, Mathf.Min(input.g, input.b))) / maxc : 0; float weighted = Mathf.Lerp(lum, maxc, .45f);
                // Maps brightness onto a three-stop ramp: weighted 0 gives palette[0], .5 gives
                // palette[1], 1 gives palette[2], and .75 falls halfway between palette[1] and
                // palette[2].
                Color tone = weighted < .5f ? Color.Lerp(palette[0], palette[1], weighted * 2) : Color.Lerp(palette[1], palette[2], (weighted - .5f) * 2);
                // Saturated input is pulled up to 30% toward the accent, scaled down to 30%
                // brightness for dark pixels.
                tone = Color.Lerp(tone, palette[3] * Mathf.Lerp(.3f, 1, weighted), sat * .3f);
                // Pixels count as aura when red beats green and green beats blue by at least 8%
                // each, green is at least 35% of red, and luminance is above .15. For example,
                // (.9, .6, .2) passes with lum about .635, so it keeps 78% of its original color,
                // while other pixels keep 12%.
                bool aura = input.r > input.g * 1.08f && input.g > input.b * 1.08f && input.g > input.r * .35f && lum > .15f;
                // Alpha is copied unchanged from the source pixel.
                tone = Color.Lerp(tone, input, aura ? .78f : .12f); tone.a = input.a; outPixels[y * w + x] = tone;
            }
            var result = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "PantheonEndingTexture_" + entry.Hero + "_" + entry.Ending, filterMode = FilterMode.Trilinear, anisoLevel = 4, wrapMode = source.wrapMode };
            result.SetPixels32(outPixels); var bytes = new byte[outPixels.Length * 4];
            for (int i = 0; i < outPixels.Length; i++) { bytes[i * 4] = outPixels[i].r; bytes[i * 4 + 1] = outPixels[i].g; bytes[i * 4 + 2] = outPixels[i].b; bytes[i * 4 + 3] = outPixels[i].a; }
            // Hashes the RGBA bytes built from outPixels rather than reading the texture back, so
            // the hash does not depend on GPU upload.
            using (var sha = SHA256.Create()) hashes[result] = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            // Apply(true, true) builds the mipmaps and marks the texture no longer readable, so
            // any later CPU pixel read from it fails.
            result.Apply(true, true); textures.Add(key, result); return result;
        }

        /// <summary>
        /// Draws a 128x128 icon in four quadrants, where Unity's row 0 is the bottom: bottom-left
        /// uses palette[0], bottom-right [1], top-left [2] and top-right [3], inside a 4-pixel
        /// palette[0] border.
        /// </summary>
        private static Sprite CreateIcon(Color[] palette, int hero)
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "PantheonEndingPaletteIcon" };
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                int quadrant = (x >= 64 ? 1 : 0) + (y >= 64 ? 2 : 0); bool border = x < 4 || y < 4 || x > 123 || y > 123;
                pixels[y * 128 + x] = border ? palette[0] : palette[quadrant];
                // Draws a central diamond of palette[2] whose Manhattan radius grows with the
                // theme index, from under 12 at index 0 to under 21 at index 9, so icons of the
                // same ending differ.
                if (Mathf.Abs(x - 64) + Mathf.Abs(y - 64) < 12 + hero) pixels[y * 128 + x] = palette[2];
            }
            texture.SetPixels(pixels); texture.Apply();
            // With 128 pixels per unit the sprite is one unit wide, pivoted at its centre.
            return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 128);
        }

    }
}
