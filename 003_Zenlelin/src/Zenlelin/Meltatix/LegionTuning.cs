/*
 * Holds the legion skill's tuning as four compile-time constants and fourteen config-backed
 * values, all read from the Legion section of a BepInEx config file and converted to SyncedFloat.
 * Bind must run before any code reads the fields, because none of them is assigned anywhere else.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using RoR2;

namespace Zenlelin.Meltatix
{
    public static class LegionTuning
    {
        /// <summary>
        /// Count is fixed at compile time, unlike the fields below; the diagnostic report writes a
        /// literal 10 as the legion total, so the two have to be kept equal by hand.
        /// </summary>
        public const int Count = 10;
        public const float Lifetime = 30f;
        public const float Scale = 0.45f;
        public const float Reach = 2.8f;
        /// <summary>
        /// Each field is unassigned until Bind runs, so code that reads these must run after plugin
        /// setup has called Bind.
        /// </summary>
        public static SyncedFloat Health, Damage, AttackInterval, ProcCoefficient, Cooldown,
            MoveSpeed, Armor, HealthPerLevel, DamagePerLevel, FocusRange, LeashDistance,
            StuckSeconds, TimingVariance, AttackSoundInterval;

        /// <summary>
        /// Registers one entry per field, keyed by section and key string. Renaming a key makes
        /// BepInEx treat it as a new entry at its default, so a user's saved value for the old name
        /// is no longer read.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // AcceptableValueRange makes BepInEx clamp a loaded value into its bounds, so a stored
            // cooldown of 500 is read as 300 and one of 0 as 1.
            Cooldown = (SyncedFloat)config.Bind("Legion", "Legion cooldown", 60f,
                new ConfigDescription("Recovery for the alternate R skill. Recasting replaces the previous legion.", new AcceptableValueRange<float>(1f, 300f)));
            Health = (SyncedFloat)config.Bind("Legion", "Soldier base health", 60f,
                new ConfigDescription("Base health of each of the ten miniature Silvaxes. Item bonuses apply normally.", new AcceptableValueRange<float>(1f, 10000f)));
            Damage = (SyncedFloat)config.Bind("Legion", "Soldier base damage", 3.6f,
                new ConfigDescription("Base damage of a spear thrust before level and inherited item bonuses.", new AcceptableValueRange<float>(.1f, 1000f)));
            AttackInterval = (SyncedFloat)config.Bind("Legion", "Spear attack interval", 1.1f,
                new ConfigDescription("Seconds per spear thrust at 1.0 attack speed. Inherited attack speed accelerates this.", new AcceptableValueRange<float>(.1f, 10f)));
            // A coefficient of 0 is accepted here.
            ProcCoefficient = (SyncedFloat)config.Bind("Legion", "Spear proc coefficient", .5f,
                new ConfigDescription("Proc coefficient for a soldier's spear hit.", new AcceptableValueRange<float>(0f, 3f)));
            MoveSpeed = (SyncedFloat)config.Bind("Legion", "Soldier movement speed", 7f,
                new ConfigDescription("Base soldier movement speed; inherited item bonuses still apply.", new AcceptableValueRange<float>(3f, 20f)));
            // Armor is the only entry whose range admits negative values, down to -50.
            Armor = (SyncedFloat)config.Bind("Legion", "Soldier armor", 0f,
                new ConfigDescription("Base armor before inherited item effects.", new AcceptableValueRange<float>(-50f, 300f)));
            HealthPerLevel = (SyncedFloat)config.Bind("Legion", "Soldier health per level", 18f,
                new ConfigDescription("Additional health per level.", new AcceptableValueRange<float>(0f, 3000f)));
            DamagePerLevel = (SyncedFloat)config.Bind("Legion", "Soldier damage per level", .72f,
                new ConfigDescription("Additional damage per level.", new AcceptableValueRange<float>(0f, 300f)));
            // Nothing ties FocusRange to LeashDistance. Their ranges overlap, so a config can set
            // the command range (up to 150) beyond the leash (as low as 15).
            FocusRange = (SyncedFloat)config.Bind("Legion", "Command range", 45f,
                new ConfigDescription("Maximum enemy distance from the owner for legion orders.", new AcceptableValueRange<float>(10f, 150f)));
            LeashDistance = (SyncedFloat)config.Bind("Legion", "Recovery leash", 65f,
                new ConfigDescription("Soldiers farther than this return to a checked formation position near their owner.", new AcceptableValueRange<float>(15f, 200f)));
            StuckSeconds = (SyncedFloat)config.Bind("Legion", "Stuck recovery delay", 3f,
                new ConfigDescription("Seconds without progress before abandoning a blocked target and recovering safely.", new AcceptableValueRange<float>(1f, 10f)));
            // Bounded to 0–0.25. At the default of 0.08, a 1.1 s AttackInterval may vary by up to
            // about 0.088 s either way.
            TimingVariance = (SyncedFloat)config.Bind("Legion", "Spear timing variation", .08f,
                new ConfigDescription("Maximum proportional variation in each soldier's attack interval, to avoid synchronized thrusts.", new AcceptableValueRange<float>(0f, .25f)));
            AttackSoundInterval = (SyncedFloat)config.Bind("Legion", "Minimum attack sound interval", .14f,
                new ConfigDescription("Global minimum time between soldier swing sounds; does not change damage or attack timing.", new AcceptableValueRange<float>(.04f, 1f)));
        }
    }
}
