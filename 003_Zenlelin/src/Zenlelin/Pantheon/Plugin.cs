/*
 * Plugin entry point: Awake reads configuration, builds every content system in a fixed order, and
 * hooks load-time work. Per-survivor enable flags are stored before Content.Build reads them. The
 * combined body map is passed to the later visual passes, and only then are material CPU copies
 * released. If registration fails while validation is requested, a failure report is written and
 * the game quits before the exception is rethrown.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using System;
using UnityEngine.AddressableAssets;
using BepInEx.Logging;
using System.Linq;
using UnityEngine;

namespace Zenlelin.Pantheon
{
 [BepInPlugin(Guid, "Pantheon - Zenlelin Mods", Version)]
 [BepInDependency("com.bepis.r2api.prefab")]
 [BepInDependency("com.bepis.r2api.language")]
 [BepInDependency("com.bepis.r2api.content_management")]
 [BepInDependency("com.bepis.r2api.skins")]
 [BepInDependency("com.bepis.r2api.recalculatestats")]
 [BepInIncompatibility("com.Zenlelin.HabeasTheDivine")]
 [BepInIncompatibility("com.Zenlelin.Meltatix")]
 [BepInIncompatibility("com.Zenlelin.Asterius")]
 public sealed class Plugin : BaseUnityPlugin
 {
  public const string Guid = "com.Zenlelin.Pantheon", Version = "0.7.14";
  internal static ManualLogSource Log;
  internal static ConfigEntry<bool> RequireAchievements, ReducedEffects;

  void Awake()
  {
   Log = Logger;
   RequireAchievements = Config.Bind("Progression", "Require alternate skill achievements", true,
    "Enable native unlock challenges. Disable and restart to test every alternative immediately; earned unlocks are preserved.");
   ReducedEffects = Config.Bind("Presentation", "Reduced effects", false,
    "Reduce decorative particles without changing damage or essential telegraphs.");
   foreach (var hero in KitCatalog.Heroes)
    Content.Enabled[hero.Id] = Config.Bind("Survivors", "Enable " + hero.Name, true,
     "Register this survivor. Restart required. Multiplayer peers must use the same selection.").Value;
   LegacyModules.Configure(Config);
   try
   {
    Combat.Build();
    Progression.Build();
    Zenlelin.Sjorn.SjornProgression.Build();
    Content.Build();
    Progression.Install();
    LegacyModules.Build(gameObject, Logger);
    WingedGlide.Build();
    // Bodies are keyed by each hero's Key and merged with legacy bodies; Add throws if a legacy
    // key duplicates a hero key.
    var bodies = KitCatalog.Heroes.Where(h => Content.Bodies.ContainsKey(h.Id)).ToDictionary(h => h.Key, h => Content.Bodies[h.Id]);
    foreach (var legacy in LegacyModules.Bodies) bodies.Add(legacy.Key, legacy.Value);
    AimLook.Build(bodies);
    MaterialPolish.Build(bodies);
    EndingSkins.Build(bodies);
    // Runs after every pass that reads materials from these bodies.
    MaterialPolish.ReleaseCpuCopies();
   }
   catch (Exception exception)
   {
    // A validation run gets a one-failure report file instead of only a thrown exception.
    if (Validation.Requested)
    {
     var path = System.IO.Path.Combine(Paths.BepInExRootPath, "pantheon-validation.txt");
     System.IO.File.WriteAllText(path, "FAIL Content registration: " + exception + "\nRESULT FAIL failures=1\n");
     UnityEngine.Application.Quit();
    }
    throw;
   }
   RoR2.RoR2Application.onLoad += NetworkRequirement;
   RoR2.RoR2Application.onLoad += PreloadVisuals;
   FeedbackBanks.Install();
   TiamatReplicaAttachment.Install();
   Validation.Attach(gameObject);
   Logger.LogInfo("Pantheon " + Version + ": ten survivor designs in one plugin by Zenlelin; Summoner remains separate.");
  }

  static void NetworkRequirement()
  {
   RoR2.NetworkModCompatibilityHelper.networkModList = RoR2.NetworkModCompatibilityHelper.networkModList
    .Append("com.Zenlelin.Pantheon;" + Version)
    .Append("com.Zenlelin.Pantheon.roster." + string.Concat(KitCatalog.Heroes.Select(h => Content.Enabled[h.Id] ? "1" : "0")) + string.Concat(new[] { "habeas", "meltatix", "asterius", "sjorn" }.Select(h => LegacyModules.Enabled[h] ? "1" : "0")) + ";" + Version);
  }

  static void PreloadVisuals()
  {
   NativeVfx.Preload();
   NativeVfx.Preload(LegacyNativeVisual.Addresses);
  }

  /// <summary>
  /// Disposes the installed systems and removes both load hooks, so a reload does not register them
  /// twice.
  /// </summary>
  void OnDestroy()
  {
   FeedbackBanks.Dispose();
   TiamatReplicaAttachment.Dispose();
   NativeVfx.Dispose();
   Progression.Dispose();
   Combat.Dispose();
   RoR2.RoR2Application.onLoad -= NetworkRequirement;
   RoR2.RoR2Application.onLoad -= PreloadVisuals;
  }
 }
}
