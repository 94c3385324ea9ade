/*
 * Builds a fixed roster of six heroes with twelve skills each when the class first loads, and
 * exposes them as Heroes and as one flat Skills array. The static constructor sends each hero's
 * skill list through Hero, which stamps numeric ids, slot and variant indices, keys and unlock
 * text onto the SkillSpec objects that S and Z create. After flattening, each skill is bound by
 * reflection to a state type whose name comes from its id, so a missing type makes class
 * initialization fail. Get then returns skills by clamped array position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelin.Pantheon
{
    public static class KitCatalog
    {
        /// <summary>
        /// Heroes keeps the order in which heroes are added below. Skills holds every hero's skills
        /// back to back, so the hero at position n owns positions 12n through 12n+11.
        /// </summary>
        public static readonly HeroSpec[] Heroes;
        public static readonly SkillSpec[] Skills;

        /// <summary>
        /// Runs once, before the first use of Heroes, Skills or Get. If anything here throws, every
        /// later access to the class fails with a TypeInitializationException.
        /// </summary>
        static KitCatalog()
        {
            // The order of these Add calls sets the hero order in Heroes and the block order in
            // Skills.
            var heroes = new List<HeroSpec>();

            // After the id come the key, display name, subtitle, HP, armor, move speed, passive
            // name and passive text, then twelve skills read in groups of three as the Blade,
            // Will, Wings and Dominion slots. For every hero the first three skills have zero
            // cooldown, and one Flight skill sits among entries six to eight.
            heroes.Add(Hero(HeroId.Zariel, "zariel", "Zariel", "The Fallen Blade",
                140, 20, 7f, "Fallen Conviction",
                "Every fifth direct sword hit restores 3% maximum health. Hellfire skills burn; wings grant controlled aerial movement.",
                S("Ashen Edge", "Slash for 210% damage. Hold to repeat every 0.6s before attack speed.", ActionMode.Slash, 2.1f, 0, .6f, 4, Element.Physical),
                S("Executioner's Arc", "Cleave a wider arc for 330% damage every 0.95s.", ActionMode.Slash, 3.3f, 0, .95f, 5.8f, Element.Physical),
                S("Sundered Radiance", "Cut for 140% damage and launch a 140% burning sword wave.", ActionMode.WaveSlash, 1.4f, 0, .75f, 4, Element.Fire),
                S("Hellbrand", "Launch a seeking hellfire brand for 320% damage and burning.", ActionMode.Bolt, 3.2f, 7, .55f, 3, Element.Fire, 35, 1, true),
                S("Cinders of Avernus", "Cast three spreading hellfire bolts for 150% damage each.", ActionMode.Volley, 1.5f, 8, .7f, 2, Element.Fire, 30, 3),
                S("Condemnation", "Unleash a close burning cone for 500% damage.", ActionMode.Cone, 5, 9, .85f, 11, Element.Fire),
                S("Scorched Wings", "Dash 14m through enemies for 250% damage, igniting enemies you pass.", ActionMode.Dash, 2.5f, 7, .6f, 14, Element.Fire),
                S("Ascendant Ruin", "Leap forward and strike the ground for 500% damage in a 7m radius.", ActionMode.Leap, 5, 9, 2.5f, 7, Element.Fire, 12),
                S("Winged Pursuit", "Fly for 4s. Use movement keys to steer, aim up/down for altitude, or jump to ascend. Press utility again to land. Erupt for 250% damage on takeoff.", ActionMode.Flight, 2.5f, 12, 4, 6, Element.Fire, 12),
                S("Judgment of Avernus", "Mark a location. After 1.4s, a flaming judgment falls for 1400% damage in 10m.", ActionMode.Meteor, 14, 22, .7f, 10, Element.Fire, 45),
                Z("Infernal Halo", "Carry a burning 9m halo for 6s, dealing 70% damage every 0.5s.", .7f, 24, 9, 6, .5f, Element.Fire, true),
                S("Oath Unbound", "For 8s, gain 40% attack speed and 40 armor. Direct attacks ignite enemies.", ActionMode.Empower, 0, 25, .55f, 8, Element.Fire)));

            // Raven Queen has zero armor. Harvest of Souls calls S with ActionMode.Zone directly
            // instead of going through Z, so it gets Count 12 and range 35 from explicit arguments
            // but never has Interval or Follow assigned.
            heroes.Add(Hero(HeroId.RavenQueen, "raven-queen", "Raven Queen", "Keeper of Lost Memories",
                110, 0, 7f, "Stolen Memories",
                "Direct hits mark souls. A direct killing blow stores a memory, up to eight. A special consumes memories for 5% increased damage per memory.",
                S("Raven's Omen", "Send a seeking raven for 150% damage every 0.65s.", ActionMode.Bolt, 1.5f, 0, .65f, 1, Element.Soul, 42, 1, true),
                S("Memory Needle", "Pierce up to three enemies for 130% damage every 0.55s.", ActionMode.Pierce, 1.3f, 0, .55f, 1, Element.Soul, 42, 3),
                S("Winter's Touch", "Cast a chilling bolt for 210% damage every 0.8s, slowing its victim.", ActionMode.Bolt, 2.1f, 0, .8f, 1, Element.Cold, 36),
                S("Murder of Ravens", "Release four seeking ravens for 170% damage each.", ActionMode.Volley, 1.7f, 8, .7f, 1.5f, Element.Soul, 40, 4, true),
                S("Soul Thread", "Bind a soul for 300% damage, pull a movable enemy toward you, then strike for 300%.", ActionMode.Pull, 3, 9, 1.1f, 4, Element.Soul, 25),
                Z("Grave Mist", "Place a 9m mist for 5s, dealing 70% damage and chilling every 0.5s.", .7f, 10, 9, 5, .5f, Element.Cold),
                S("Raven Step", "Blink up to 12m in your movement direction; chill nearby enemies for 200% damage at arrival.", ActionMode.Blink, 2, 7, .3f, 12, Element.Cold),
                S("Shadow Wings", "Fly for 4s in a shroud of ravens. Use movement keys to steer, aim for altitude, and jump to ascend. Press utility again to land.", ActionMode.Flight, 0, 11, 4, 5, Element.Soul, 12),
                S("Fate's Refuge", "Gain 200 armor for 1.2s, then release a 400% soul burst around you.", ActionMode.Guard, 4, 10, 1.2f, 7, Element.Soul),
                S("Harvest of Souls", "Call a soul storm at your aim point: 100% damage every 0.5s for 6s in 12m.", ActionMode.Zone, 1, 22, 6, 12, Element.Soul, 35, 12),
                Z("Court of Winter", "Enshroud a 14m area in winter for 8s, chilling and dealing 90% every 0.5s.", .9f, 25, 14, 8, .5f, Element.Cold),
                S("Final Recollection", "Unleash a piercing death wave for 1000% damage to up to eight enemies.", ActionMode.Pierce, 10, 20, 1, 2, Element.Soul, 55, 8)));

            // Tiamat has the highest HP here at 160. Fivefold Cataclysm passes count 5 with
            // seeking on, one orb per listed color.
            heroes.Add(Hero(HeroId.Tiamat, "tiamat", "Tiamat", "The Fivefold Avatar",
                160, 20, 7f, "Fivefold Dominion",
                "Chromatic Fang cycles red fire, blue lightning, green poison, black acid and white frost. Direct elemental attacks apply their associated afflictions.",
                S("Chromatic Fang", "Launch a 180% elemental bolt every 0.65s, cycling all five dragon colors.", ActionMode.Bolt, 1.8f, 0, .65f, 1.5f, Element.Fire, 40),
                S("Draconic Talons", "Slash nearby enemies for 260% damage every 0.7s, cycling dragon elements.", ActionMode.Slash, 2.6f, 0, .7f, 4.5f, Element.Fire),
                S("Blue Dragon Lance", "Pierce four enemies with 200% lightning damage every 0.85s.", ActionMode.Pierce, 2, 0, .85f, 1, Element.Lightning, 48, 4),
                S("Red Dragon's Breath", "Exhale a broad 14m cone for 650% burning damage.", ActionMode.Cone, 6.5f, 8, 1, 14, Element.Fire),
                Z("Green Dragon's Miasma", "Poison a 10m area for 5s, dealing 60% damage every 0.5s.", .6f, 9, 10, 5, .5f, Element.Poison),
                S("Black Dragon's Spite", "Hurl an acid orb for 450% damage in 5m, reducing enemy armor by 20.", ActionMode.Bolt, 4.5f, 8, .75f, 5, Element.Acid, 40, 1, true),
                S("White Dragon's Ascent", "Fly for 4s and unleash a 250% frost burst on takeoff. Use movement keys to steer, aim up/down for altitude, or jump to ascend. Press utility again to land.", ActionMode.Flight, 2.5f, 10, 4, 7, Element.Cold, 12),
                S("Blue Dragon's Flash", "Blink 16m, striking nearby enemies with 250% lightning on arrival.", ActionMode.Blink, 2.5f, 8, .3f, 16, Element.Lightning),
                S("Black Dragon's Rush", "Charge 16m through enemies for 350% acid damage.", ActionMode.Dash, 3.5f, 8, .7f, 16, Element.Acid),
                S("Fivefold Cataclysm", "Release five seeking dragon orbs, one per color, for 400% damage each with 6m impacts.", ActionMode.Volley, 4, 24, 1.2f, 6, Element.Fire, 45, 5, true),
                Z("Chromatic Dominion", "Create a 13m domain for 8s: 110% damage every 0.5s, cycling all five elements.", 1.1f, 28, 13, 8, .5f, Element.Fire),
                S("Queen of Dragons", "For 8s gain 40% attack speed and 40 armor; your attacks cycle the five dragon afflictions.", ActionMode.Empower, 0, 26, .6f, 8, Element.Fire)));

            // Falling Firmament passes count 3 to a Meteor skill, while Extinction Meteor keeps
            // the default count of 1. Both get Proc 0.7 from S.
            heroes.Add(Hero(HeroId.Void, "void", "VOID", "The End Beyond Stars",
                125, 10, 7f, "Event Horizon",
                "Direct void attacks apply native Collapse with a 0.75s per-victim cooldown. Gravity effects pull movable enemies; champions retain their footing.",
                S("Null Lance", "Pierce two enemies with 180% void damage every 0.7s.", ActionMode.Pierce, 1.8f, 0, .7f, 1, Element.Void, 45, 2),
                S("Gravity Shard", "Launch a seeking shard for 140% damage every 0.5s.", ActionMode.Bolt, 1.4f, 0, .5f, 1.5f, Element.Void, 40, 1, true),
                S("Rift Talon", "Tear a 6m arc for 320% damage every 0.95s.", ActionMode.Slash, 3.2f, 0, .95f, 6, Element.Void),
                Z("Singularity Seed", "Create a 9m singularity for 4s, pulling enemies and dealing 70% every 0.5s.", .7f, 9, 9, 4, .5f, Element.Void),
                S("Unmaking Ray", "Pierce six enemies for 600% void damage along a 55m ray.", ActionMode.Pierce, 6, 9, 1, 1.2f, Element.Void, 55, 6),
                S("Void Maw", "Send a seeking orb for 450% damage in a 6m blast.", ActionMode.Bolt, 4.5f, 8, .8f, 6, Element.Void, 42, 1, true),
                S("Fold Space", "Blink up to 16m and collapse nearby space for 250% damage.", ActionMode.Blink, 2.5f, 8, .3f, 16, Element.Void),
                S("Weightless Dominion", "Fly for 5s. Use movement keys to steer and aim for altitude; jump ascends, utility cancels. Gravity returns on exit.", ActionMode.Flight, 0, 12, 5, 5, Element.Void, 13),
                S("Spatial Reversal", "Gain 200 armor for 1s, then repel nearby enemies with a 450% void burst.", ActionMode.Guard, 4.5f, 10, 1, 8, Element.Void),
                S("Extinction Meteor", "Mark your aim point. After 1.4s, a massive void meteor strikes for 1800% damage in 12m.", ActionMode.Meteor, 18, 28, .9f, 12, Element.Void, 55),
                S("Falling Firmament", "Call three smaller meteors around your aim point, each dealing 650% damage in 7m.", ActionMode.Meteor, 6.5f, 26, .8f, 7, Element.Void, 50, 3),
                Z("The Last Horizon", "Create a 16m black hole for 7s, pulling enemies and dealing 130% every 0.5s.", 1.3f, 30, 16, 7, .5f, Element.Void)));

            // Asteria is the only hero with move speed 8. Duelist's Point passes a short range of
            // 13 and Hook and Humble a range of 25.
            heroes.Add(Hero(HeroId.Asteria, "asteria", "Asteria", "Champion of the Unchained Sky",
                140, 20, 8f, "Gladiator's Rhythm",
                "Direct primary hits build up to five Rhythm stacks, granting 5% attack speed each. Stacks expire after 4s without a primary hit.",
                S("Chain Lash", "Sweep a 9m forward arc for 220% damage every 0.65s.", ActionMode.Slash, 2.2f, 0, .65f, 9, Element.Physical),
                S("Duelist's Point", "Thrust the whip through two enemies for 180% damage every 0.5s.", ActionMode.Pierce, 1.8f, 0, .5f, .6f, Element.Physical, 13, 2),
                S("Crowd Pleaser", "Spin the chain in a full 7m circle for 360% damage every 1s.", ActionMode.Slash, 3.6f, 0, 1, 7, Element.Physical),
                S("Hook and Humble", "Hook an enemy up to 25m for 250%, pull a movable target, then slam for 250% in 5m.", ActionMode.Pull, 2.5f, 8, 1.1f, 5, Element.Physical, 25),
                S("Perfect Riposte", "Brace with 200 armor for 0.9s, then counter for 600% damage in a 6m circle.", ActionMode.Guard, 6, 9, .9f, 6, Element.Physical),
                S("Razor Circuit", "Throw a piercing chain blade through five enemies for 450% damage.", ActionMode.Pierce, 4.5f, 8, .85f, 1.5f, Element.Physical, 30, 5),
                S("Gladiator's Flight", "Take flight for 5s. Use movement keys to steer and aim for altitude; jump climbs, utility cancels. Primary attacks remain available.", ActionMode.Flight, 0, 10, 5, 5, Element.Physical, 14),
                S("Vaulting Verdict", "Leap into the fray and land with a 450% chain slam in 7m.", ActionMode.Leap, 4.5f, 8, 2.5f, 7, Element.Physical, 14),
                S("Arena Pursuit", "Dash 16m, lashing each enemy you pass for 300% damage.", ActionMode.Dash, 3, 7, .65f, 16, Element.Physical),
                Z("Arena of Chains", "Carry a 10m spinning chain arena for 6s, dealing 110% damage every 0.5s.", 1.1f, 22, 10, 6, .5f, Element.Physical, true),
                S("Queen of the Arena", "For 8s gain 40% attack speed and 40 armor. Direct primary hits retain full Rhythm.", ActionMode.Empower, 0, 24, .5f, 8, Element.Physical),
                S("Starfall Execution", "Mark a landing zone, then call a spectral chain strike for 1600% damage in 9m after 1.4s.", ActionMode.Meteor, 16, 24, .8f, 9, Element.Physical, 40)));

            // Thunderbolt is the only entry that overrides projectile speed (70 instead of 35).
            // Because the arguments are positional, it must also pass seek false explicitly to
            // reach that slot.
            heroes.Add(Hero(HeroId.Zues, "zues", "Zues", "Sovereign of Thunder",
                120, 0, 7f, "Gathering Storm",
                "Every fifth direct hit discharges a 120% lightning arc to a nearby second enemy. The discharge cannot trigger itself.",
                S("Thunderbolt", "Throw a 180% lightning bolt every 0.65s.", ActionMode.Bolt, 1.8f, 0, .65f, 1, Element.Lightning, 50, 1, false, 70),
                S("Forked Spark", "Chain 120% lightning damage across up to three enemies every 0.7s.", ActionMode.Chain, 1.2f, 0, .7f, 12, Element.Lightning, 40, 3),
                S("Olympian Spear", "Pierce four enemies with a 300% lightning spear every 1s.", ActionMode.Pierce, 3, 0, 1, 1.2f, Element.Lightning, 55, 4),
                S("Chain Lightning", "Strike up to six enemies for 520% lightning damage each.", ActionMode.Chain, 5.2f, 9, .75f, 14, Element.Lightning, 45, 6),
                Z("Storm Seal", "Place a 10m lightning seal for 5s, dealing 90% damage every 0.5s.", .9f, 10, 10, 5, .5f, Element.Lightning),
                S("Thunderclap", "Blast an 11m cone for 650% lightning damage and knockback.", ActionMode.Cone, 6.5f, 9, .8f, 11, Element.Lightning),
                S("Ride the Lightning", "Blink up to 16m and discharge 250% lightning damage on arrival.", ActionMode.Blink, 2.5f, 7, .3f, 16, Element.Lightning),
                S("Cloudborne", "Fly for 5s. Move to steer and aim for altitude; jump ascends, utility cancels. Primary attacks remain available.", ActionMode.Flight, 0, 11, 5, 5, Element.Lightning, 14),
                S("Thunderous Arrival", "Leap forward and land with a 500% lightning shockwave in 8m.", ActionMode.Leap, 5, 9, 2.5f, 8, Element.Lightning, 14),
                Z("Wrath of Olympus", "Place a 15m thunderstorm for 7s, striking for 140% lightning damage every 0.5s.", 1.4f, 26, 15, 7, .5f, Element.Lightning),
                S("Skybreaker", "Mark a target area. After 1.4s, a colossal lightning strike deals 1800% damage in 10m.", ActionMode.Meteor, 18, 25, .9f, 10, Element.Lightning, 55),
                S("Living Thunder", "For 8s gain 40% attack speed and 40 armor; every direct attack builds the storm discharge.", ActionMode.Empower, 0, 25, .5f, 8, Element.Lightning)));
            // SelectMany keeps hero order and then skill order. A skill's array position therefore
            // equals its Id only when the HeroId values run 0, 1, 2 and so on in the order the
            // heroes were added.
            Heroes = heroes.ToArray();
            Skills = Heroes.SelectMany(h => h.Skills).ToArray();
            foreach (var s in Skills)
            {
                // For Id 5 this looks up Zenlelin.Pantheon.Skill05. The true flag makes a missing
                // type throw, which aborts the static constructor. D2 pads to at least two digits,
                // so an id of 100 or more gives a three-digit name.
                s.StateType = typeof(KitCatalog).Assembly.GetType("Zenlelin.Pantheon.Skill" + s.Id.ToString("D2"), true);
                // IconKey reuses the key that Hero generated, for example zariel_1_2, so it can
                // only be set after Hero has run.
                s.IconKey = s.Key;
            }
        }

        /// <summary>
        /// Numbers the skills and derives each one's slot, variant, key and unlock text from its
        /// position, changing the passed SkillSpec objects in place before wrapping them in a
        /// HeroSpec. Each hero reserves a block of twelve ids. With more than twelve skills, i / 3
        /// would reach 4 and index past the slots array.
        /// </summary>
        private static HeroSpec Hero(HeroId id, string key, string name, string subtitle, float hp, float armor, float speed, string passive, string passiveDescription, params SkillSpec[] skills)
        {
            string[] roles = { "First Oath", "Tempered", "Mastered" };
            string[] slots = { "Blade", "Will", "Wings", "Dominion" };
            for (int i = 0; i < skills.Length; i++)
            {
                var skill = skills[i];
                // For Zariel's sixth skill (i = 5), Slot is 1 and Variant is 2, which gives the
                // key zariel_1_2 and the unlock name "Zariel: Mastered Will". Id is the enum value
                // times 12, plus 5.
                skill.Id = (int)id * 12 + i;
                skill.Slot = i / 3;
                skill.Variant = i % 3;
                skill.Key = key + "_" + skill.Slot + "_" + skill.Variant;
                skill.UnlockName = name + ": " + roles[skill.Variant] + " " + slots[skill.Slot];
                // Every skill gets the same unlock description text.
                skill.UnlockDescription = "Complete this survivor's native challenge.";
            }
            // Description joins the subtitle and the passive text, for example "The Fallen Blade.
            // Every fifth direct sword hit…".
            return new HeroSpec { Id = id, Key = key, Name = name, Subtitle = subtitle, Description = subtitle + ". " + passiveDescription, HP = hp, Armor = armor, MoveSpeed = speed, PassiveName = passive, PassiveDescription = passiveDescription, Skills = skills };
        }

        /// <summary>
        /// Creates a skill with defaults of range 30, count 1, no seeking and speed 35. Damage is a
        /// multiplier, so 2.1 matches the 210% in the text. Proc is fixed by mode: 0.7 for Meteor,
        /// 0.2 for Zone, 1 otherwise. Id, slot, key and StateType stay unset until Hero and the
        /// static constructor fill them.
        /// </summary>
        private static SkillSpec S(string name, string desc, ActionMode mode, float damage, float cooldown, float duration, float radius, Element element, float range = 30, int count = 1, bool seek = false, float speed = 35)
        {
            return new SkillSpec { Name = name, Description = desc, Mode = mode, Damage = damage, Cooldown = cooldown, Duration = duration, Radius = radius, Element = element, Range = range, Count = count, Seek = seek, Speed = speed, Proc = mode == ActionMode.Meteor ? .7f : mode == ActionMode.Zone ? .2f : 1 };
        }

        /// <summary>
        /// Z takes radius before duration, the reverse of S, and swaps them when forwarding. Count
        /// becomes the number of ticks: 6s at 0.5s gives 12, and 5s at 0.5s gives 10. Range is
        /// fixed at 35. Follow is passed as true only for Infernal Halo and Arena of Chains, whose
        /// texts describe a carried area.
        /// </summary>
        private static SkillSpec Z(string name, string desc, float damage, float cooldown, float radius, float duration, float interval, Element element, bool follow = false)
        {
            var s = S(name, desc, ActionMode.Zone, damage, cooldown, duration, radius, element, 35, (int)Math.Round(duration / interval));
            s.Interval = interval; s.Follow = follow; return s;
        }

        /// <summary>
        /// Clamps an out-of-range id instead of throwing: -3 returns the first skill and 500
        /// returns the last. The id is used as an array position, so it matches SkillSpec.Id only
        /// under the same ordering condition as Skills.
        /// </summary>
        public static SkillSpec Get(int id)
        {
            return Skills[Math.Max(0, Math.Min(Skills.Length - 1, id))];
        }
    }
}
