/*
 * Reads the Tiamat options from the host's config when Bind is called and exposes them.
 * ArmorPerLevelFor sends each body's armor lookup through its TiamatAuthority, so clients use the
 * replicated value.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon
{
    internal static class TiamatHostSettings
    {
        internal const float DefaultArmorPerLevel = 6f;
        internal const float MaximumArmorPerLevel = 100f;

        internal static bool ArmageddonEnabled { get; private set; } = true;
        internal static float ArmorPerLevel { get; private set; } = DefaultArmorPerLevel;

        internal static void Bind(ConfigFile config)
        {
            ArmageddonEnabled = config.Bind(
                "Tiamat",
                "Enable Armageddon",
                true,
                "Allow Tiamat to cast Armageddon. Uses the host setting. Restart the game to apply changes.").Value;

            var armorPerLevel = config.Bind(
                "Tiamat",
                "Armor per level",
                DefaultArmorPerLevel,
                new ConfigDescription(
                    "Bonus armor for each level gained after level 1. Uses the host setting. Restart the game to apply changes.",
                    new AcceptableValueRange<float>(0f, MaximumArmorPerLevel))).Value;
            // NaN falls back to the default of 6, and other values are clamped, so 250 becomes
            // 100. This matches the bound TiamatAuthority checks on received values.
            ArmorPerLevel = float.IsNaN(armorPerLevel)
                ? DefaultArmorPerLevel
                : Mathf.Clamp(armorPerLevel, 0f, MaximumArmorPerLevel);
        }

        internal static float ArmorPerLevelFor(CharacterBody body)
        {
            var authority = body
                ? body.GetComponent<TiamatAuthority>()
                : null;
            // A null body, or one without the authority component, gets no bonus armor.
            if (!authority)
                return 0f;
            return authority.EffectiveArmorPerLevel;
        }
    }
}
