// The game runner: does the game's part for the three plug-ins. It loads them through the stand-in Chainloader,
// starts the game, optionally starts a run as the player would, steps frames and says what was registered and what ran.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameRunner
{
    public static class Program
    {
        static readonly string[] PlugIns = { "Zenlelin", "Oathfall", "PrismantleBoss" };

        public static int Main(string[] args)
        {
            int frames = 600;
            string survivorName = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--frames") frames = int.Parse(args[i + 1]);
                else if (args[i] == "--survivor") survivorName = args[i + 1];
            }

            // The game's folders and launch mode; the plug-ins read the flags themselves.
            Paths.GameRootPath = Directory.GetCurrentDirectory();
            Application.isBatchMode = args.Contains("-batchmode");

            Chainloader.LoadPlugins(PlugIns.Select(Assembly.Load));
            RoR2Application.LoadGame();

            SurvivorDef survivor = null;
            if (survivorName != null)
            {
                survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && (Is(s.name, survivorName) || s.bodyPrefab && Is(s.bodyPrefab.name, survivorName)));
                if (!survivor)
                {
                    Console.Error.WriteLine("No survivor " + survivorName + "; registered: " + string.Join(", ", SurvivorCatalog.allSurvivorDefs.Select(s => s.name)));
                    return 1;
                }
                // The player's part: host a one-player game that does not listen for others.
                NetworkManagerSystem.singleton.desiredHost = new HostDescription(new HostDescription.HostingParameters { listen = false, maxPlayers = 1 });
            }

            bool runStarted = false;
            int frame = 0;
            for (; frame < frames && !Application.QuitRequested; frame++)
            {
                // Once the lobby is up, choose the survivor and start the run, as the character select screen does.
                if (survivor && !runStarted && PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0)
                {
                    NetworkUser.readOnlyLocalPlayersList[0].SetSurvivorPreferenceClient(survivor);
                    typeof(PreGameController).GetMethod("StartRun", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(PreGameController.instance, null);
                    runStarted = true;
                }
                HostLoop.Step();
            }

            Report(frame, survivor, runStarted);
            return 0;
        }

        static bool Is(string name, string wanted) => string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase);

        static void Report(int frames, SurvivorDef survivor, bool runStarted)
        {
            Console.WriteLine();
            Console.WriteLine("Plug-ins loaded: " + Chainloader.PluginInfos.Count);
            foreach (var info in Chainloader.PluginInfos.Values)
                Console.WriteLine("  " + info.Metadata.GUID + " " + info.Metadata.Version + (info.Instance ? "" : " (not running)"));
            Console.WriteLine("Survivors: " + Names(HostContent.survivorDefs.Select(s => s.name)));
            Console.WriteLine("Bodies: " + Names(HostContent.bodyPrefabs.Select(b => b.name)));
            Console.WriteLine("Masters: " + Names(HostContent.masterPrefabs.Select(m => m.name)));
            Console.WriteLine("Skills: " + Names(HostContent.skillDefs.Select(s => s.name)));
            Console.WriteLine("Entity states: " + HostContent.entityStateTypes.Count);
            Console.WriteLine("Projectiles: " + HostContent.projectilePrefabs.Count + ", effects: " + HostContent.effectPrefabs.Count + ", buffs: " + HostContent.buffDefs.Count
                + ", unlockables: " + HostContent.unlockableDefs.Count + ", language tokens: " + HostContent.languageTokens.Count);
            Console.WriteLine("Scenes: " + Names(HostContent.sceneDefs.Select(s => s.cachedName)));
            Console.WriteLine("Frames run: " + frames + (Application.QuitRequested ? " (the game quit)" : ""));
            Console.WriteLine("Active scene: " + SceneManager.GetActiveScene().name);
            if (survivor)
                Console.WriteLine("Run with " + survivor.name + ": " + (!runStarted ? "not started" : Run.instance ? "running, stage " + (SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : "none") : "ended"));
            Console.WriteLine("Bodies alive: " + Names(CharacterBody.readOnlyInstancesList.Where(b => b).Select(b => b.name)));
            // Config files, the log and whatever the plug-ins wrote there.
            if (Directory.Exists(Paths.BepInExRootPath))
                foreach (string file in Directory.GetFiles(Paths.BepInExRootPath, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    Console.WriteLine("Wrote " + Path.GetRelativePath(Paths.GameRootPath, file));
        }

        static string Names(System.Collections.Generic.IEnumerable<string> names)
        {
            var list = names.ToList();
            return list.Count + (list.Count > 0 ? " (" + string.Join(", ", list) + ")" : "");
        }
    }
}
