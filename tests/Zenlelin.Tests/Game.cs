// Starts the game for the job tests as stubs/GameRunner does: a fresh game folder, the three plug-in assemblies through
// the Chainloader (the game's vanilla content loads before them), then RoR2Application.LoadGame. The plug-ins keep their
// content in static state and the game starts them once per process (a second Awake would register everything twice),
// so the test process has one shared start: Game.Shared(). Its configuration leaves one hero out (VOID) to test the
// config job. A job that needs a process of its own runs stubs/GameRunner.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Zenlelin.Pantheon.Oathfall;
using Zenlelin.PrismantleBoss;

namespace Zenlelin.Tests
{
    /// <summary>The tests share the one game start, so they run one at a time.</summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection { }

    /// <summary>A stand-alone build of a legacy module, which Pantheon declares incompatible.</summary>
    [BepInPlugin("com.Zenlelin.Meltatix", "Meltatix", "0.2.2")]
    public class StandaloneMeltatix : BaseUnityPlugin { }

    /// <summary>A record of another Pantheon version, older than the one the bundled Oathfall asks for.</summary>
    [BepInPlugin("com.Zenlelin.Pantheon", "Pantheon", "0.7.13")]
    public class OlderPantheon : BaseUnityPlugin { }

    static class Game
    {
        internal static readonly Assembly Plugin = typeof(Zenlelin.Pantheon.Plugin).Assembly;
        static readonly string[] RunnerPlugins = { "Zenlelin", "Oathfall", "PrismantleBoss" };
        static bool started;
        static Exception failure;

        /// <summary>The log of a start beside a stand-alone Meltatix, made before the shared start.</summary>
        internal static string IncompatibleStartLog { get; private set; }

        /// <summary>The log of a start of Oathfall beside an older Pantheon, made before the shared start.</summary>
        internal static string OlderPantheonStartLog { get; private set; }

        /// <summary>The game folder.</summary>
        internal static string Root { get; private set; }

        internal static string ConfigPath(string guid) => Path.Combine(Paths.ConfigPath, guid + ".cfg");

        /// <summary>
        /// The shared start: the runner's plug-ins with VOID switched off in com.Zenlelin.Pantheon.cfg and Oathfall's
        /// first stage opted into (so its native assets load with the game), then the game. Before it, a start beside a
        /// stand-alone Meltatix (Pantheon is skipped, so its Awake does not run, and so is the boss plug-in that needs
        /// it) and a start of Oathfall beside an older Pantheon are recorded for the tests of the Chainloader's rules.
        /// </summary>
        internal static void Shared()
        {
            if (failure != null) throw new InvalidOperationException("The shared game start failed.", failure);
            if (started) return;
            started = true;
            try { StartShared(); }
            catch (Exception e) { failure = e; throw; }
        }

        static void StartShared()
        {
            NewFolder();
            Chainloader.LoadPlugins(new[] { Plugin, typeof(Game).Assembly, typeof(PrismantlePlugin).Assembly });
            IncompatibleStartLog = Log;
            NewFolder();
            Chainloader.LoadPlugins(new[] { typeof(Game).Assembly, typeof(OathfallPlugin).Assembly });
            OlderPantheonStartLog = Log;
            NewFolder();
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigPath(Zenlelin.Pantheon.Plugin.Guid), "[Survivors]\nEnable VOID = false\n");
            File.WriteAllText(ConfigPath(OathfallPlugin.Guid), "[Stage]\nEnabledFirstStage = true\n");
            Chainloader.LoadPlugins(RunnerPlugins.Select(Assembly.Load));
            RoR2Application.LoadGame();
            // The other tests' runs start on the vanilla first stage.
            OathfallFirstStage = false;
        }

        // An empty world and a fresh game folder.
        static void NewFolder()
        {
            HostLoop.Reset();
            Root = Path.Combine(Path.GetTempPath(), "zenlelin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Paths.GameRootPath = Root;
        }

        /// <summary>Oathfall's first-stage switch in its config.</summary>
        internal static bool OathfallFirstStage
        {
            set
            {
                Chainloader.PluginInfos[OathfallPlugin.Guid].Instance.Config.TryGetEntry("Stage", "EnabledFirstStage", out ConfigEntry<bool> entry);
                entry.Value = value;
            }
        }

        /// <summary>Leaves the session (and its run) for the title screen.</summary>
        internal static void Leave()
        {
            NetworkManagerSystem.singleton.desiredHost = HostDescription.none;
            Step(2);
        }

        /// <summary>Leaves the session and hosts a new one-player game, up to its lobby.</summary>
        internal static void Host()
        {
            Leave();
            NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
            for (int i = 0; i < 100 && !(PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0); i++) Step();
        }

        /// <summary>
        /// Hosts a new game and starts a run with the survivor (null: the default one), as the character select
        /// screen does; stagesCleared stands for the stages the run has already cleared when it picks its first.
        /// </summary>
        internal static Run NewRun(SurvivorDef survivor, int stagesCleared = 0)
        {
            Host();
            if (survivor) NetworkUser.readOnlyLocalPlayersList[0].SetSurvivorPreferenceClient(survivor);
            typeof(PreGameController).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
            Run.instance.stageClearCount = stagesCleared;
            Step();
            return Run.instance;
        }

        static CharacterBody LocalBody => NetworkUser.readOnlyLocalPlayersList.Count > 0 && NetworkUser.readOnlyLocalPlayersList[0].master ? NetworkUser.readOnlyLocalPlayersList[0].master.GetBody() : null;

        /// <summary>The player of a run as Zariel on a flat stage; the run starts if none is going.</summary>
        internal static CharacterBody Player
        {
            get
            {
                if (LocalBody && LocalBody.name.StartsWith("ZenlelinPantheonZarielBody")) return LocalBody;
                NewRun(SurvivorCatalog.allSurvivorDefs.First(s => s.name == "ZenlelinPantheonZariel"));
                for (int i = 0; i < 100 && !LocalBody; i++) Step();
                var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
                ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
                ground.transform.position = Vector3.down * 2f;
                TeleportHelper.TeleportBody(LocalBody, Vector3.zero);
                Step(10);
                return LocalBody;
            }
        }

        internal static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) HostLoop.Step();
        }

        internal static string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        /// <summary>Spawns a body of the prefab standing at the position on the team.</summary>
        internal static CharacterBody Spawn(GameObject bodyPrefab, Vector3 position, TeamIndex team)
        {
            var body = UnityEngine.Object.Instantiate(bodyPrefab, position, Quaternion.identity).GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = team;
            NetworkServer.Spawn(body.gameObject);
            Step();
            return body;
        }

        /// <summary>
        /// Runs stubs/GameRunner in a fresh game folder with the launch flags (the boss harnesses write to its prismantle
        /// folder); returns its output and the folder.
        /// </summary>
        internal static (string output, string folder) Runner(params string[] args)
        {
            string folder = Path.Combine(Path.GetTempPath(), "zenlelin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["PRISMANTLE_OUTPUT"] = Path.Combine(folder, "prismantle");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameRunner.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (output, folder);
        }
    }
}
