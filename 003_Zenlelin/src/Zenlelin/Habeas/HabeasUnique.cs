/*
 * Sets up the mod at run time. Initialize takes a logger, opens a config file named after Guid and
 * binds the balance values with clamped ranges. It then builds content, subscribes
 * Corruption.OnDamage to server damage events and attaches validation. OnDestroy undoes that
 * subscription and removes LightContent's stat hook.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;

namespace Zenlelin.Habeas;

public sealed class Plugin : MonoBehaviour
{
    public const string Guid = "com.Zenlelin.HabeasTheDivine", Version = "0.2.5";
    internal static ManualLogSource Log;
    private BepInEx.Configuration.ConfigFile Config;
    private ManualLogSource Logger;
    internal void Initialize(ManualLogSource logger)
    {
        Logger = logger;
        // The second argument saves the file as entries are bound.
        Config = new BepInEx.Configuration.ConfigFile(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, Guid + ".cfg"), true);
        Log = Logger;
        SwordDamage = Tune("Sword damage coefficient", 1.6f, .1f, 20, "Physical sword hit, relative to the damage stat.");
        RiftDamage = Tune("Rift damage coefficient", 1.2f, .1f, 20, "Independent traveling slash hit. Both parts can hit an enemy in melee range.");
        OrbDamage = Tune("Orb damage coefficient", 5, .1f, 50, "Seeking orb explosion damage.");
        OrbCooldown = Tune("Orb cooldown", 7, 1, 60, "Secondary cooldown in seconds.");
        OrbSpeed = Tune("Orb travel speed", 10, 2, 40, "Seeking orb speed in meters per second.");
        BlinkCooldown = Tune("Blink cooldown", 6, 1, 60, "Utility cooldown in seconds.");
        CollapseDamage = Tune("Collapse damage coefficient", 1, .1f, 20, "Provisional corruption: each direct attack adds a native Collapse stack dealing this coefficient after three seconds.");
        SingularityDamage = Tune("Singularity damage per second", 1, .1f, 20, "Damage coefficient per second, pulsing twice per second for five seconds.");
        SingularityCooldown = Tune("Singularity cooldown", 24, 5, 120, "Special cooldown in seconds. The singularity always lasts five seconds.");
        // Content is built only after every balance entry is bound.
        Content.Build();
        GlobalEventManager.onServerDamageDealt += Corruption.OnDamage;
        Logger.LogInfo("Habeas the Divine by Zenlelin: visual polish with repaired skin weights and authored poses.");
        Validation.Attach(gameObject);
    }
    /// <summary>
    /// Static so other classes can read the tuned values; they stay null until Initialize runs.
    /// </summary>
    internal static ConfigEntry<float> SwordDamage, RiftDamage, OrbDamage, OrbCooldown, OrbSpeed;
    internal static ConfigEntry<float> CollapseDamage, SingularityDamage, SingularityCooldown, BlinkCooldown;
    /// <summary>
    /// Every entry goes in the Balance section, and AcceptableValueRange keeps values within min
    /// and max, so an orb cooldown stays between 1 and 60 seconds.
    /// </summary>
    private ConfigEntry<float> Tune(string key, float value, float min, float max, string description) =>
        Config.Bind("Balance", key, value, new BepInEx.Configuration.ConfigDescription(description + " Match settings between players.", new BepInEx.Configuration.AcceptableValueRange<float>(min, max)));
    private static void RegisterNetworkRequirement() => RoR2.NetworkModCompatibilityHelper.networkModList = System.Linq.Enumerable.Append<string>(RoR2.NetworkModCompatibilityHelper.networkModList, Guid + ";" + Version);
    /// <summary>
    /// These removals pair with the subscription made in Initialize and the stat hook that
    /// LightContent.BuildBuff adds.
    /// </summary>
    private void OnDestroy() { GlobalEventManager.onServerDamageDealt -= Corruption.OnDamage; LightContent.Dispose(); }
}
/// <summary>
/// Per-body counter that HabeasLightState increments to alternate sword swings.
/// </summary>
public sealed class HabeasIdentity : MonoBehaviour { internal int Swing; }
