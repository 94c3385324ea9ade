// Stand-in for the game's loadouts: the chosen skin and skill variant of every body, read and written as XML by body, family and skill name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>Per body: the skin index and the variant index of each skill slot (slot = the body's GenericSkill order).</summary>
    public partial class BodyLoadoutManager
    {
        internal sealed class BodyLoadout
        {
            internal uint skin;
            internal readonly List<uint> skills = new List<uint>();

            internal BodyLoadout Clone()
            {
                var copy = new BodyLoadout { skin = skin };
                copy.skills.AddRange(skills);
                return copy;
            }

            internal uint Skill(int slot) => slot >= 0 && slot < skills.Count ? skills[slot] : 0u;

            internal void SetSkill(int slot, uint variant)
            {
                while (skills.Count <= slot) skills.Add(0u);
                skills[slot] = variant;
            }

            internal bool IsDefault => skin == 0 && skills.All(s => s == 0);
        }

        internal readonly Dictionary<BodyIndex, BodyLoadout> bodies = new Dictionary<BodyIndex, BodyLoadout>();

        BodyLoadout Get(BodyIndex body)
        {
            if (!bodies.TryGetValue(body, out BodyLoadout loadout)) bodies[body] = loadout = new BodyLoadout();
            return loadout;
        }

        public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) => bodies.TryGetValue(bodyIndex, out BodyLoadout b) ? b.Skill(skillSlot) : 0u;

        internal void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint variant) => Get(bodyIndex).SetSkill(skillSlot, variant);

        public uint GetSkinIndex(BodyIndex bodyIndex) => bodies.TryGetValue(bodyIndex, out BodyLoadout b) ? b.skin : 0u;

        public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => Get(bodyIndex).skin = skinIndex;
    }

    public partial class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        /// <summary>Makes target hold the same choices as this loadout.</summary>
        public void Copy(Loadout target)
        {
            target.bodyLoadoutManager.bodies.Clear();
            foreach (var pair in bodyLoadoutManager.bodies) target.bodyLoadoutManager.bodies[pair.Key] = pair.Value.Clone();
        }

        /// <summary>Same choices for every body (an absent body counts as all defaults).</summary>
        public bool ValueEquals(Loadout other)
        {
            if (other == null) return false;
            var a = bodyLoadoutManager;
            var b = other.bodyLoadoutManager;
            foreach (BodyIndex body in a.bodies.Keys.Union(b.bodies.Keys))
            {
                if (a.GetSkinIndex(body) != b.GetSkinIndex(body)) return false;
                int slots = Math.Max(a.bodies.TryGetValue(body, out var x) ? x.skills.Count : 0, b.bodies.TryGetValue(body, out var y) ? y.skills.Count : 0);
                for (int slot = 0; slot < slots; slot++)
                    if (a.GetSkillVariant(body, slot) != b.GetSkillVariant(body, slot)) return false;
            }
            return true;
        }

        /// <summary>
        /// &lt;elementName&gt;&lt;BodyLoadouts&gt; with one BodyLoadout (attribute bodyName) per body
        /// that differs from the defaults: its Skin index and a SkillPreference per slot, naming the
        /// slot's skill family (attribute skillFamily) and the chosen skill.
        /// </summary>
        public XElement ToXml(string elementName)
        {
            var bodiesElement = new XElement("BodyLoadouts");
            foreach (var pair in bodyLoadoutManager.bodies.OrderBy(p => (int)p.Key))
            {
                GameObject prefab = BodyCatalog.GetBodyPrefab(pair.Key);
                if (!prefab || pair.Value.IsDefault) continue;
                var body = new XElement("BodyLoadout", new XAttribute("bodyName", prefab.name), new XElement("Skin", pair.Value.skin));
                GenericSkill[] slots = prefab.GetComponents<GenericSkill>();
                for (int slot = 0; slot < slots.Length; slot++)
                {
                    SkillFamily family = slots[slot].skillFamily;
                    uint variant = pair.Value.Skill(slot);
                    if (!family || family.variants == null || variant >= family.variants.Length || !family.variants[variant].skillDef) continue;
                    body.Add(new XElement("SkillPreference", new XAttribute("skillFamily", family.name), family.variants[variant].skillDef.skillName));
                }
                bodiesElement.Add(body);
            }
            return new XElement(elementName, bodiesElement);
        }

        /// <summary>
        /// Reads what ToXml writes. Bodies, families and skills that are not catalogued are
        /// skipped; false only when the element is missing.
        /// </summary>
        public bool FromXml(XElement element)
        {
            if (element == null) return false;
            bodyLoadoutManager.bodies.Clear();
            foreach (XElement body in element.Descendants("BodyLoadout"))
            {
                BodyIndex index = BodyCatalog.FindBodyIndex((string)body.Attribute("bodyName"));
                GameObject prefab = BodyCatalog.GetBodyPrefab(index);
                if (!prefab) continue;
                if (uint.TryParse((string)body.Element("Skin"), out uint skin)) bodyLoadoutManager.SetSkinIndex(index, skin);
                GenericSkill[] slots = prefab.GetComponents<GenericSkill>();
                foreach (XElement preference in body.Elements("SkillPreference"))
                {
                    string familyName = (string)preference.Attribute("skillFamily");
                    int slot = Array.FindIndex(slots, s => s.skillFamily && s.skillFamily.name == familyName);
                    if (slot < 0) continue;
                    SkillFamily.Variant[] variants = slots[slot].skillFamily.variants ?? Array.Empty<SkillFamily.Variant>();
                    int variant = Array.FindIndex(variants, v => v.skillDef && v.skillDef.skillName == preference.Value);
                    if (variant >= 0) bodyLoadoutManager.SetSkillVariant(index, slot, (uint)variant);
                }
            }
            return true;
        }

        /// <summary>Puts back to the default every chosen skill variant whose unlockable the profile lacks.</summary>
        public void EnforceUnlockables(UserProfile userProfile)
        {
            foreach (var pair in bodyLoadoutManager.bodies)
            {
                GameObject prefab = BodyCatalog.GetBodyPrefab(pair.Key);
                if (!prefab) continue;
                GenericSkill[] slots = prefab.GetComponents<GenericSkill>();
                for (int slot = 0; slot < slots.Length; slot++)
                {
                    SkillFamily family = slots[slot].skillFamily;
                    uint variant = pair.Value.Skill(slot);
                    if (!family || family.variants == null || variant >= family.variants.Length) continue;
                    UnlockableDef required = family.variants[variant].unlockableDef;
                    if (required && !userProfile.HasUnlockable(required)) pair.Value.SetSkill(slot, 0u);
                }
            }
        }
    }
}
