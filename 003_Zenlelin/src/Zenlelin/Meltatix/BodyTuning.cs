/*
 * Binds config entries for the survivor's base health, health multiplier and base armor, and for
 * the M2 dash guard's cone angle and deflection radius, each clamped by an acceptable range.
 * BodyTuning.Apply writes the bound health and armor onto a body, so Bind must run before Apply,
 * or the static fields are still unset.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace Zenlelin.Meltatix;

internal static class BodyTuning
{
    internal static SyncedFloat BaseHealth, HealthMultiplier, BaseArmor;
    internal static void Bind(ConfigFile config)
    {
        BaseHealth = config.Bind("Survivor", "Base health", 140f, new ConfigDescription("Meltatix base health before the multiplier. Level health growth remains unchanged.", new AcceptableValueRange<float>(1f, 10000f)));
        HealthMultiplier = config.Bind("Survivor", "Base health multiplier", 2f, new ConfigDescription("Multiply Meltatix's configured base health only; does not multiply the 42 health per level or Legion soldier health.", new AcceptableValueRange<float>(0.1f, 10f)));
        BaseArmor = config.Bind("Survivor", "Base armor", 30f, new ConfigDescription("Meltatix base armor. Level armor and Legion soldier armor remain unchanged.", new AcceptableValueRange<float>(0f, 500f)));
    }
    internal static void Apply(CharacterBody body)
    {
        // A destroyed or null body is skipped through Unity's object truth test.
        if (!body) return;
        // Only the base is multiplied: with the defaults, 140 * 2 gives 280 base max health, and
        // per-level growth is left alone.
        body.baseMaxHealth = BaseHealth.Value * HealthMultiplier.Value;
        body.baseArmor = BaseArmor.Value;
    }
}

internal static class DashGuardTuning
{
    internal static SyncedFloat Angle, Radius;
    internal static void Bind(ConfigFile config)
    {
        // The value is a full cone width that WithinCone halves, so 180 covers the whole front
        // hemisphere and 120 covers 60 degrees either side of facing.
        Angle = config.Bind("Combat", "Dash guard angle", 180f, new ConfigDescription("Frontal blocking and eligible-projectile redirection cone during M2 dashes only. Rear attacks bypass the guard.", new AcceptableValueRange<float>(120f, 180f)));
        Radius = config.Bind("Combat", "Dash deflection radius", 4f, new ConfigDescription("Eligible approaching projectile redirection radius during M2 dashes. Does not change the separate Shift Deflection ward.", new AcceptableValueRange<float>(1f, 6f)));
    }
}
