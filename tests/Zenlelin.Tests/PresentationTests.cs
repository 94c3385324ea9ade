/*
 * Tests how the shared game presents its characters: the polished copy of a model's embedded
 * atlas, a head that follows the aim within fixed limits, a native effect attached unrotated, and
 * an old Meltatix loadout rewritten when a profile is read. Each test destroys the objects it made
 * and steps the host loop so the destruction takes effect.
 */
using System.Linq;
using System.Xml.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Zenlelin.Meltatix;
using Zenlelin.Pantheon;

namespace Zenlelin.Tests
{
    /// <summary>Models, looks and saved loadouts.</summary>
    [Collection("Game")]
    public class PresentationTests
    {
        public PresentationTests() => Game.Shared();

        [Fact]
        public void ModelMaterialIsPolishedFromItsEmbeddedAtlas()
        {
            // Game.Player reuses the running Zariel run or starts one. The first renderer's
            // default material is the one checked.
            var material = Game.Player.modelLocator.modelTransform.GetComponent<CharacterModel>().baseRendererInfos[0].defaultMaterial;
            var entry = MaterialPolish.Find(material);
            // The renderer holds the polished material, and its main texture is the derived one.
            // The original material still holds the source atlas.
            Assert.Same(entry.Polished, material);
            Assert.Same(entry.Derived, material.GetTexture("_MainTex"));
            Assert.Same(entry.Source, entry.Original.GetTexture("_MainTex"));
            // The embedded atlas is one black pixel; the shadow floor lifts it to 0.035 and the CPU copy is released.
            Assert.Equal(new Color32(0, 0, 0, 255), entry.Source.GetPixels32().Single());
            // The black pixel gives a shadow level of 0 before polishing and 0.035 after it.
            Assert.Equal((0f, .035f), (entry.ShadowBefore, entry.ShadowAfter));
            // The derived texture must differ from its source, so their hashes differ.
            Assert.NotEqual(entry.SourceHash, entry.DerivedHash);
            Assert.False(entry.Derived.isReadable);
        }

        [Fact]
        public void HeadFollowsTheAimWithinItsLimits()
        {
            var sjorn = Game.Spawn(BodyCatalog.FindBodyPrefab("ZenlelinSjornBody"), new Vector3(-6f, 0f, 0f), TeamIndex.Player);
            var look = sjorn.GetComponent<AimLook>();
            sjorn.inputBank.aimDirection = Quaternion.Euler(20f, -40f, 0f) * sjorn.transform.forward;
            // Sixty frames give the look time to bind and settle. Yaw -40 and pitch 20 are inside
            // the limits, so the aim comes through unchanged.
            Game.Step(60);
            Assert.True(look.Bound);
            Assert.Equal((-40f, 20f), (Mathf.Round(look.Yaw), Mathf.Round(look.Pitch)));
            // Far behind and below, the gaze stops at 85 degrees to the side and 30 down.
            sjorn.inputBank.aimDirection = Quaternion.Euler(70f, 150f, 0f) * sjorn.transform.forward;
            // The yaw of 150 and pitch of 70 are beyond both limits, so each is held at its bound.
            Game.Step(60);
            Assert.Equal((85f, 30f), (Mathf.Round(look.Yaw), Mathf.Round(look.Pitch)));
            Object.Destroy(sjorn.gameObject);
            Game.Step();
        }

        [Fact]
        public void NativeEffectWithoutARotationIsAttachedUnrotated()
        {
            var holder = new GameObject("Holder");
            // No rotation is passed. One step lets the native instance appear under the visual.
            var visual = LegacyNativeVisual.Add(holder.transform, "sword", 4f, Color.white);
            Game.Step();
            Assert.Equal(Quaternion.identity, visual.GetComponentInChildren<NativeVfxInstance>().transform.localRotation);
            Object.Destroy(holder);
            Game.Step();
        }

        [Fact]
        public void OldMeltatixLoadoutIsMigratedWhenAProfileIsRead()
        {
            // Standard of Resolve still filed as a special: the layout before the defensive slot took it. The hook
            // is the one the Meltatix module installs as it starts.
            var profile = UserProfile.FromXml(new XDocument(new XElement("UserProfile", new XElement("viewedViewables", "Other.Viewable"),
                new XElement("loadout", new XElement("BodyLoadouts", new XElement("BodyLoadout", new XAttribute("bodyName", "ZenlelinMeltatixBody"),
                    new XElement("SkillPreference", new XAttribute("skillFamily", "ZenlelinMeltatixUtilityFamily"), "ZenlelinMeltatixDeflection"),
                    new XElement("SkillPreference", new XAttribute("skillFamily", "ZenlelinMeltatixSpecialFamily"), "ZenlelinMeltatixStandardOfResolve")))))));
            // Reading the profile sets the migration marker, records the former defensive skill as
            // a marker-suffixed viewable, and keeps the viewables already there.
            Assert.True(profile.HasViewedViewable(MeltatixLoadoutMigration.Marker));
            Assert.True(profile.HasViewedViewable(MeltatixLoadoutMigration.Marker + ".PreviousDefense.ZenlelinMeltatixDeflection"));
            Assert.True(profile.HasViewedViewable("Other.Viewable"));
        }
    }
}
