/*
 * Starts the Meltatix mod on an existing game object. Initialize binds every settings group to one
 * config file, builds content, then adds the HUD component and installs progression, loadout
 * migration, melee windows, diagnostics and validation, in that order. OnDestroy disposes those
 * parts and removes the network-list handler from RoR2Application.onLoad.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.ContentManagement;
namespace Zenlelin.Meltatix
{
public sealed class Plugin:UnityEngine.MonoBehaviour
{
    public const string Guid="com.Zenlelin.Meltatix", Version="0.2.2";
    internal static ManualLogSource Log;
    BepInEx.Configuration.ConfigFile Config;
    ManualLogSource Logger;
    internal void Initialize(ManualLogSource logger)
    {
        Logger=logger;
        // The config file is named after Guid, so it is com.Zenlelin.Meltatix.cfg in the BepInEx
        // config folder. The static Log is set before any binding or content build, so static code
        // can log from this point on.
        Config=new BepInEx.Configuration.ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, Guid+".cfg"),true);Log=Logger;CombatTuning.Bind(Config);LegionTuning.Bind(Config);PresentationConfig.Bind(Config);PlayerSettings.Bind(Config);GameplaySettings.Initialize(Config);
        // With --meltatix-validate, a registration failure is written to a report and the game
        // quits. The exception is still rethrown either way.
        try{Content.Build();}catch(Exception error){if (Environment.GetCommandLineArgs().Contains("--meltatix-validate")) {File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath,"meltatix-validation.txt"),"FAIL Content registration: "+error+"\nRESULT FAIL failures=1\n");UnityEngine.Application.Quit();}throw;}
        Logger.LogInfo("Meltatix "+Version+" by Zenlelin: 15 skills, formation orders, optional challenges and local accessibility settings.");
        gameObject.AddComponent<MeltatixHUDManager>();
        Progression.Install();
        MeltatixLoadoutMigration.Install();
        MeltatixMeleeWindows.Install();
        MeltatixDiagnostics.Install();
        Validation.Attach(gameObject);
    }
    /// <summary>
    /// Adds one entry in the form Guid;Version, for example com.Zenlelin.Meltatix;0.2.2, to the
    /// network mod list.
    /// </summary>
    static void RegisterNetworkRequirement()
    {
        NetworkModCompatibilityHelper.networkModList =
            NetworkModCompatibilityHelper.networkModList.Append(Guid + ";" + Version);
    }
    void OnDestroy(){CombatContent.Dispose();MeltatixLoadoutMigration.Dispose();MeltatixMeleeWindows.Dispose();Progression.Dispose();MeltatixDiagnostics.Dispose();GameplaySettings.Dispose();RoR2Application.onLoad-=RegisterNetworkRequirement;}
}
}
