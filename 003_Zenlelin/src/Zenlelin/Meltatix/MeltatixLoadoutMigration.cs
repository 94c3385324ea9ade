/*
 * Migrates saved Meltatix loadouts from an older slot layout to the current one by detouring the
 * game's profile XML reader, and offers in-game checks of that migration. Install hooks
 * UserProfile.FromXml so Read runs first. A profile whose viewed viewables lack the schema marker
 * is rewritten by Transform on a copy and decoded by the original reader. It is then stamped with
 * the marker and any defense skill displaced by Standard of Resolve. ReadFixture and the
 * validation flags send reads down the same path with saving disabled, sharing the fixtureReads
 * counter, and ValidateFixtures reports results through the supplied check callback.
 */
namespace Zenlelin.Meltatix;

using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

internal static class MeltatixLoadoutMigration
{
    /// <summary>
    /// Stored as a viewed viewable on the profile; its presence alone makes Read and Transform skip
    /// migration, and it also prefixes the displaced-defense record.
    /// </summary>
    internal const string Marker = "Zenlelin.Meltatix.LoadoutSchema.075.v1";
    internal const string BodyName = "ZenlelinMeltatixBody";
    private const string Prefix = "ZenlelinMeltatix";
    /// <summary>
    /// An index in this array is a new slot number; Family turns it into the skill family name for
    /// that slot.
    /// </summary>
    private static readonly string[] Families = new[] { "Primary", "Secondary", "Utility", "Special" };
    /// <summary>
    /// Each row lists the skill suffixes of the new slot with the same index, and Slot searches the
    /// rows in order, so a suffix listed twice resolves to the earlier row. Validation expects a
    /// skill's position in its row to be its native variant index, e.g. StandardOfResolve decodes
    /// as variant 3 of slot 2.
    /// </summary>
    internal static readonly string[][] Skills = new[] {
        new[] { "Sword", "MeasuredThrust", "ShieldsideCut", "LegionCombination" },
        new[] { "Charge", "RallyStep", "Breach", "Interpose" },
        new[] { "Shield", "ShieldCounter", "Deflection", "StandardOfResolve" },
        new[] { "Javelin", "Legion", "PinningPilum" } };
    private static Hook hook;
    /// <summary>
    /// Depth of ReadFixture calls in progress; any nonzero value makes Read treat the load as a
    /// fixture.
    /// </summary>
    private static int fixtureReads;
    internal static void Install()
    {
        // A second Install call keeps the existing detour instead of stacking another.
        if (hook != null) return;
        // Looks up the exact public static overload taking an XDocument, so other FromXml
        // overloads are not hooked.
        var method = typeof(UserProfile).GetMethod("FromXml", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(XDocument) }, null);
        if (method == null) throw new MissingMethodException("Native UserProfile.FromXml(XDocument) migration contract");
        // The detour receives the original reader as its first argument, which Read calls after
        // rewriting the document.
        hook = new Hook(method, (Func<Func<XDocument, UserProfile>, XDocument, UserProfile>)Read);
    }
    /// <summary>
    /// Does nothing when not installed and clears the field so Install can hook again.
    /// </summary>
    internal static void Dispose() { hook?.Dispose(); hook = null; }
    private static UserProfile Read(Func<XDocument, UserProfile> original, XDocument source)
    {
        var migratedAlready = HasMarker(source);
        var changed = false;
        string displacedDefense = null;
        // Transform returns a migrated copy, so the caller's XDocument is never edited; an
        // already-migrated document is passed through as is.
        var document = migratedAlready ? source : Transform(source, out changed, out displacedDefense);
        var profile = original(document);
        var fixture = fixtureReads > 0 || Pantheon.Validation.Requested || Environment.GetCommandLineArgs().Contains("--meltatix-validate");
        // Fixture loads must not write the profile back to disk.
        if (profile != null && fixture) profile.canSave = false;
        // Runs once per profile: after the marker is added, later loads find it and skip this
        // block.
        if (profile != null && !profile.HasViewedViewable(Marker))
        {
            profile.MarkViewableAsViewed(Marker);
            // Records e.g. the marker followed by ".PreviousDefense.ZenlelinMeltatixDeflection",
            // using the full prefixed skill name.
            if (!migratedAlready && displacedDefense != null) profile.MarkViewableAsViewed(Marker + ".PreviousDefense." + displacedDefense);
            // Marks the profile dirty so the marker reaches storage; fixture reads skip this.
            if (!fixture) { profile.RecordNeedsSave(); profile.RequestEventualSave(); }
        }
        return profile;
    }
    internal static UserProfile ReadFixture(XDocument source)
    {
        // The counter makes the hooked Read see this call as a fixture; finally lowers it even
        // when FromXml throws.
        fixtureReads++;
        // Goes through the public reader, so when the hook is installed the migration in Read runs
        // too.
        try { var profile = UserProfile.FromXml(source); if (profile != null) profile.canSave = false; return profile; }
        finally { fixtureReads--; }
    }
    /// <summary>
    /// Splitting with null separators splits on whitespace, so the marker must appear as a whole
    /// token, not as part of a longer one.
    /// </summary>
    internal static bool HasMarker(XDocument source) => source != null && source.Descendants("viewedViewables").Any(e => e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Contains(Marker));
    /// <summary>
    /// Slot 3 gives "ZenlelinMeltatixSpecialFamily". Slot must be in 0..3.
    /// </summary>
    internal static string Family(int slot) => Prefix + Families[slot] + "Family";
    /// <summary>
    /// Maps a full skill name to its new slot and ignores the family attribute; e.g.
    /// "ZenlelinMeltatixRallyStep" gives 1, and an unknown or unprefixed name gives -1.
    /// </summary>
    internal static int Slot(string name)
    {
        for (var i = 0; i < Skills.Length; i++) if (Skills[i].Any(s => Prefix + s == name)) return i;
        return -1;
    }
    /// <summary>
    /// Null source gives null; changed reports any edit; displacedDefense is the defense skill
    /// dropped when an old special Standard of Resolve takes slot 2.
    /// </summary>
    internal static XDocument Transform(XDocument source, out bool changed, out string displacedDefense)
    {
        changed = false; displacedDefense = null; if (source == null) return null;
        // The copy is made before the marker check so callers always get a separate document.
        var document = new XDocument(source); if (HasMarker(source)) return document;
        foreach (var body in document.Descendants("BodyLoadout").Where(e => (string)e.Attribute("bodyName") == BodyName))
        {
            // Keeps only known Meltatix skills under any Meltatix family; the array is built
            // before the loop removes elements.
            var preferences = body.Elements("SkillPreference").ToArray().Where(e => Slot(e.Value) >= 0 && Families.Any(f => (string)e.Attribute("skillFamily") == Prefix + f + "Family")).ToArray();
            // Standard of Resolve now lives in row 2, so an old special choice of it collides with
            // the defense skill that also moves into slot 2.
            var duplicate = preferences.Any(e => e.Value == "ZenlelinMeltatixStandardOfResolve" && (string)e.Attribute("skillFamily") == Family(3));
            // Trace for old 3/2/3/3: slot 2 matches Deflection (family 1) and StandardOfResolve
            // (family 3); Standard is kept and moved to family 2, Deflection is removed and
            // reported, and Interpose moves from family 2 to family 1.
            for (var slot = 0; slot < Skills.Length; slot++)
            {
                // Groups by the skill's new slot, not by its current family attribute.
                var matches = preferences.Where(e => Slot(e.Value) == slot).ToArray();
                if (matches.Length == 0) continue;
                // Standard of Resolve wins first, then an entry already under the right family;
                // the sort is stable, so remaining ties keep document order.
                var chosen = matches.OrderByDescending(e => e.Value == "ZenlelinMeltatixStandardOfResolve").ThenByDescending(e => (string)e.Attribute("skillFamily") == Family(slot)).First();
                // The first non-Standard entry in document order is the one reported.
                if (duplicate && slot == 2) displacedDefense = matches.FirstOrDefault(e => e.Value != "ZenlelinMeltatixStandardOfResolve")?.Value;
                foreach (var other in matches.Where(e => e != chosen)) { other.Remove(); changed = true; }
                if ((string)chosen.Attribute("skillFamily") != Family(slot)) { chosen.SetAttributeValue("skillFamily", Family(slot)); changed = true; }
            }
            if (duplicate)
            {
                // Standard has just left the special family, so any slot-3 entry still there is
                // removed and Javelin, variant 0, fills the special slot.
                foreach (var stale in body.Elements("SkillPreference").ToArray().Where(e => (string)e.Attribute("skillFamily") == Family(3) && Slot(e.Value) == 3)) stale.Remove();
                body.Add(new XElement("SkillPreference", new XAttribute("skillFamily", Family(3)), Prefix + "Javelin")); changed = true;
            }
        }
        return document;
    }
    /// <summary>
    /// Builds a legacy-style entry under the family of the given old slot index.
    /// </summary>
    private static XElement Preference(int oldSlot, string suffix) => new XElement("SkillPreference", new XAttribute("skillFamily", Family(oldSlot)), Prefix + suffix);
    /// <summary>
    /// Old layout: slot 1 held a defense (first three of row 2), slot 2 a movement (row 1), and
    /// slot 3 a special with Standard fourth. The other-mod elements and second body check that
    /// nothing else changes.
    /// </summary>
    private static XDocument Fixture(int primary, int defense, int movement, int special, uint skin)
    {
        var specials = new[] { "Javelin", "Legion", "PinningPilum", "StandardOfResolve" };
        return new XDocument(
            new XElement("UserProfile",
                new XElement("viewedViewables", "OtherMod.ExistingViewable"),
                new XElement("unlock", "Zenlelin.Meltatix.Ivory OtherMod.Unlock"),
                new XElement("achievementsList", "Zenlelin.Meltatix.Ivory OtherMod.Award"),
                new XElement("OtherModData", new XAttribute("preserve", "yes"), " untouched < text & spaces "),
                new XElement("loadout", new XElement("BodyLoadouts",
                    new XElement("BodyLoadout",
                        new XAttribute("bodyName", BodyName),
                        new XElement("Skin", skin),
                        Preference(0, Skills[0][primary]), Preference(1, new[] { "Shield", "ShieldCounter", "Deflection" }[defense]), Preference(2, Skills[1][movement]), Preference(3, specials[special])),
                    new XElement("BodyLoadout",
                        new XAttribute("bodyName", "OtherModBody"), new XElement("Skin", 99), Preference(0, "OtherSkill"))))));
    }
    internal static void ValidateFixtures(Action<bool, string> check)
    {
        ValidateDescriptions(check);
        var body = BodyCatalog.FindBodyIndex(BodyName);
        // Without the catalogued body, variant lookups have nothing to test, so the remaining
        // checks stop.
        check(body != BodyIndex.None, "075 migration native Meltatix body is catalogued");
        if (body == BodyIndex.None) return;
        var combinations = 0;
        // 4 × 3 × 4 × 4 = 192 legacy combinations.
        for (var oldPrimary = 0; oldPrimary < 4; oldPrimary++)
            for (var oldDefense = 0; oldDefense < 3; oldDefense++)
                for (var oldMovement = 0; oldMovement < 4; oldMovement++)
                    for (var oldSpecial = 0; oldSpecial < 4; oldSpecial++)
                    {
                        var source = Fixture(oldPrimary, oldDefense, oldMovement, oldSpecial, 0);
                        var before = source.ToString(SaveOptions.DisableFormatting);
                        var migrated = Transform(source, out var changed, out var displaced);
                        var loadout = new Loadout();
                        var decoded = loadout.FromXml(migrated.Root.Element("loadout"));
                        var manager = loadout.bodyLoadoutManager;
                        // Expected: primary stays in slot 0, movement moves to slot 1 and defense
                        // to slot 2. When the old special was Standard, slot 2 is variant 3 and
                        // the special becomes variant 0.
                        var immediate = decoded && manager.GetSkillVariant(body, 0) == (ulong)oldPrimary && manager.GetSkillVariant(body, 1) == (ulong)oldMovement && manager.GetSkillVariant(body, 2) == (ulong)(oldSpecial != 3 ? oldDefense : 3) && manager.GetSkillVariant(body, 3) == (ulong)(oldSpecial == 3 ? 0 : oldSpecial);
                        var encoded = loadout.ToXml("loadout");
                        var reloaded = new Loadout();
                        // Encoding and decoding again must give an equal loadout.
                        var persisted = reloaded.FromXml(encoded) && loadout.ValueEquals(reloaded);
                        check(immediate && persisted, $"075 native old-index fixture {oldPrimary}/{oldDefense}/{oldMovement}/{oldSpecial} preserves selected skill names after save/reload");
                        // The source text must be unchanged, and the unlock, award, other-mod and
                        // other-body XML must match the migrated copy.
                        check(before == source.ToString(SaveOptions.DisableFormatting)
                              && source.Root.Element("OtherModData").ToString(SaveOptions.DisableFormatting) == migrated.Root.Element("OtherModData").ToString(SaveOptions.DisableFormatting)
                              && source.Root.Element("unlock").ToString(SaveOptions.DisableFormatting) == migrated.Root.Element("unlock").ToString(SaveOptions.DisableFormatting)
                              && source.Root.Element("achievementsList").ToString(SaveOptions.DisableFormatting) == migrated.Root.Element("achievementsList").ToString(SaveOptions.DisableFormatting)
                              && source.Descendants("BodyLoadout").Last().ToString(SaveOptions.DisableFormatting) == migrated.Descendants("BodyLoadout").Last().ToString(SaveOptions.DisableFormatting), $"075 fixture preserves source/unlocks/awards/other-mod XML {oldPrimary}/{oldDefense}/{oldMovement}/{oldSpecial}");
                        // Transform never writes the marker itself, so a second pass must find
                        // nothing to change.
                        var second = Transform(migrated, out var secondChanged, out _);
                        check(!secondChanged && XNode.DeepEquals(migrated, second), $"075 markerless migration is idempotent {oldPrimary}/{oldDefense}/{oldMovement}/{oldSpecial}");
                        combinations++;
                    }
        check(combinations == 192, "075 all legacy primary/defense/movement/special combinations exercised");

        var fresh = new XDocument(new XElement("UserProfile", new XElement("loadout", new XElement("BodyLoadouts"))));
        var freshMigrated = Transform(fresh, out var freshChanged, out _);
        // A profile with no Meltatix body must come back identical.
        check(!freshChanged && XNode.DeepEquals(fresh, freshMigrated), "075 fresh profile keeps native defaults");
        var mixed = Fixture(2, 1, 3, 2, 1);
        // Adds Deflection already under the new family 2 next to old ShieldCounter under family 1;
        // the right-family rule must pick Deflection.
        mixed.Descendants("BodyLoadout").First().Add(Preference(2, "Deflection"));
        var mixedMigrated = Transform(mixed, out _, out _);
        check(mixedMigrated.Descendants("SkillPreference").Single(e => (string)e.Attribute("skillFamily") == Family(2)).Value == Prefix + "Deflection", "075 mixed profile prefers existing valid new defensive selection");
        // Old 3/2/3/3 makes Standard displace Deflection; skin 1 must survive.
        var conflict = Transform(Fixture(3, 2, 3, 3, 1), out _, out var conflictDrop);
        check(conflictDrop == Prefix + "Deflection" && conflict.Descendants("Skin").First().Value == "1", "075 Standard conflict retains displaced defense record and skin");
        ValidateProfileRoundtrip(check);
    }
    private static void ValidateDescriptions(Action<bool, string> check)
    {
        // Substring each state type's localized description must contain.
        var expected = new System.Collections.Generic.Dictionary<Type, string>
        {
            [typeof(SwordSwing)] = "two sword swings and one aimed spear",
            [typeof(MeasuredThrust)] = "Narrow contact",
            [typeof(ShieldsideCut)] = "Briefly guards",
            [typeof(LegionCombination)] = "one aimed spear",
            [typeof(ShieldGuard)] = "maximum health as barrier",
            [typeof(ShieldCharge)] = "frontal arc",
            [typeof(ShieldCounter)] = "20 armor for 6s",
            [typeof(Deflection)] = "4s projectile ward",
            [typeof(RallyStep)] = "15% attack speed for 5s",
            [typeof(Breach)] = "shield charge up to",
            [typeof(Interpose)] = "Without an ally",
            [typeof(JavelinThrow)] = "Passes through allies",
            [typeof(LegionCall)] = "live inventory changes",
            [typeof(PinningPilum)] = "slowing susceptible",
            [typeof(StandardOfResolve)] = "line of sight"
        };
        // Covers every variant of every skill slot on the body; a state type missing from the map
        // fails its check.
        foreach (var variant in Content.Body.GetComponents<GenericSkill>().SelectMany(s => s.skillFamily.variants))
        {
            var skill = variant.skillDef;
            var text = Language.GetString(skill.skillDescriptionToken);
            check(expected.TryGetValue(skill.activationState.stateType, out var marker) && text.Contains(marker), "075 native localized tooltip reflects current mechanics for " + skill.skillName);
        }
        var original = GameplaySettings.Snapshot();
        var wasHost = GameplaySettings.UsingHostValues;
        // Picks a value unlike the current one: if SwordDamage is 1.9 it uses 2.1, expecting
        // "210%" in the text.
        var changedDamage = Mathf.Abs(CombatTuning.SwordDamage.Value - 1.9f) > .01f ? 1.9f : 2.1f;
        // Same snapshot as the current one, with only SwordDamage replaced.
        var current = original.Select(p => new System.Collections.Generic.KeyValuePair<string, float>(p.Key, p.Key == CombatTuning.SwordDamage.Key ? changedDamage : p.Value)).ToArray();
        try
        {
            var changed = GameplaySettings.Receive(current);
            var text = Language.GetString("ZENLELIN_MELTATIX_SWORD_DESC");
            check(changed && text.Contains((changedDamage * 100f).ToString("0") + "%"), "075 native tooltip overlay updates after authoritative host tuning changes");
        }
        finally
        {
            // Restores whichever source of values was active before the test.
            if (wasHost) GameplaySettings.Receive(original);
            else GameplaySettings.RestoreLocal();
        }
        check(Language.GetString("ZENLELIN_MELTATIX_SWORD_DESC").Contains((CombatTuning.SwordDamage.Value * 100f).ToString("0") + "%"), "075 native tooltip overlay restores original tuning after host snapshot");
    }
    private static void ValidateProfileRoundtrip(Action<bool, string> check)
    {
        // A throwaway profile that never saves, seeded from the defaults.
        var profile = new UserProfile(UserProfile.defaultProfile) { canSave = false };
        profile.GrantUnlockable(Progression.For("Ivory"));
        profile.GrantUnlockable(Progression.For("ShieldCounter"));
        var document = UserProfile.ToXml(profile);
        // Overwrites the viewed viewables so no marker remains and migration must run.
        foreach (var viewed in document.Descendants("viewedViewables")) viewed.Value = "OtherMod.ExistingViewable";
        var body = document.Descendants("BodyLoadouts").FirstOrDefault();
        check(body != null, "075 native profile XML contains expected BodyLoadouts codec");
        if (body == null) return;
        // Old 3/1/2/3 loadout: Standard as special displaces ShieldCounter.
        body.ReplaceWith(new XElement(Fixture(3, 1, 2, 3, 1).Descendants("BodyLoadouts").First()));
        var migrated = ReadFixture(document); migrated.canSave = false;
        var bodyIndex = BodyCatalog.FindBodyIndex(BodyName);
        // ReadFixture goes through the hook, which adds both viewables.
        check(migrated.HasViewedViewable(Marker)
              && migrated.HasViewedViewable(Marker + ".PreviousDefense." + Prefix + "ShieldCounter"), "075 native UserProfile migration persists schema and displaced defense through native viewables");
        // Breach is variant 2 of slot 1, Standard is variant 3 of slot 2, and Javelin is variant 0
        // of slot 3.
        check(migrated.loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, 1) == 2
              && migrated.loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, 2) == 3
              && migrated.loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, 3) == 0, "075 native profile hook intercepts legacy names before native decode");
        check(migrated.HasUnlockable(Progression.For("Ivory")) && migrated.HasUnlockable(Progression.For("ShieldCounter")), "075 existing Ivory and skill unlocks survive native profile migration");
        var secondDocument = UserProfile.ToXml(migrated);
        // This read finds the marker, so Transform is skipped and the loadout must be unchanged.
        var roundtrip = ReadFixture(secondDocument); roundtrip.canSave = false;
        check(roundtrip.HasViewedViewable(Marker)
              && roundtrip.HasUnlockable(Progression.For("Ivory"))
              && roundtrip.loadout.ValueEquals(migrated.loadout), "075 persisted native profile migration runs once and preserves selected loadout on reload");
        // Enforcing the migrated loadout against a profile without unlocks must not grant them.
        var adversarial = new UserProfile(UserProfile.defaultProfile) { canSave = false };
        var adversarialLoadout = new Loadout();
        migrated.CopyLoadout(adversarialLoadout);
        adversarialLoadout.EnforceUnlockables(adversarial);
        check(!adversarial.HasUnlockable(Progression.For("Ivory"))
              && !adversarial.HasUnlockable(Progression.For("ShieldCounter")), "075 migration/unlock enforcement never grants locked challenge rewards");
    }
}
