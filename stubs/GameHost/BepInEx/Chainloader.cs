// Stand-in for BepInEx's Chainloader: finds the plug-in classes in the given assemblies, orders them by dependency,
// skips (and logs) what can't load, and starts each on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2.ContentManagement;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static bool listening;

        sealed class Candidate
        {
            internal Type type;
            internal BepInPlugin metadata;
            internal BepInDependency[] dependencies;
            internal BepInIncompatibility[] incompatibilities;
        }

        // Stand-in entry: one call is one game start. The runner and the tests hand it the plug-in assemblies.
        public static void LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            PluginInfos.Clear();
            HostContent.Clear();
            // The game's own content is there before any plug-in.
            Vanilla.Load();
            if (File.Exists(ManualLogSource.DiskLogPath)) File.Delete(ManualLogSource.DiskLogPath);
            if (!listening)
            {
                // As in the game, what goes through Unity's log also lands in LogOutput.log.
                Application.logMessageReceived += (condition, stackTrace, type) => ManualLogSource.WriteToDisk(ManualLogSource.Line(
                    type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, "Unity Log", condition));
                listening = true;
            }
            var found = new List<Candidate>();
            foreach (var assembly in assemblies)
                foreach (var type in LoadableTypes(assembly))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (metadata == null)
                    {
                        log.LogWarning("Skipping over type [" + type.FullName + "] as no metadata attribute is specified");
                        continue;
                    }
                    if (found.Any(c => c.metadata.GUID == metadata.GUID))
                    {
                        log.LogWarning("Skipping [" + type.FullName + "] because a plug-in with GUID " + metadata.GUID + " was already found");
                        continue;
                    }
                    // BepInProcess filters are not read in this stub, so a plug-in limited to
                    // other processes still loads, while BepInEx skips it.
                    found.Add(new Candidate
                    {
                        type = type,
                        metadata = metadata,
                        dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency)),
                        incompatibilities = (BepInIncompatibility[])Attribute.GetCustomAttributes(type, typeof(BepInIncompatibility))
                    });
                }
            log.LogInfo(found.Count + " plugins to load");
            var present = new HashSet<string>(found.Select(c => c.metadata.GUID));
            foreach (var candidate in DependencyOrder(found))
            {
                string name = candidate.metadata.Name + " " + candidate.metadata.Version;
                string reason = WhyNot(candidate, present);
                if (reason != null)
                {
                    log.LogError("Could not load [" + name + "] because " + reason);
                    continue;
                }
                log.LogInfo("Loading [" + name + "]");
                var info = new PluginInfo { Metadata = candidate.metadata, Location = candidate.type.Assembly.Location };
                PluginInfos[candidate.metadata.GUID] = info;
                // In this stub each plug-in gets its own GameObject named by its GUID, while
                // BepInEx adds every plug-in as a component of one shared manager object.
                var host = new GameObject(candidate.metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                try
                {
                    info.Instance = (BaseUnityPlugin)host.AddComponent(candidate.type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(candidate.metadata.GUID);
                    log.LogError("Error loading [" + name + "]: " + e);
                }
            }
            log.LogInfo("Chainloader startup complete");
        }

        static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        // Dependencies first; otherwise in the order found.
        static List<Candidate> DependencyOrder(List<Candidate> found)
        {
            var ordered = new List<Candidate>();
            var visited = new HashSet<Candidate>();
            void Visit(Candidate candidate)
            {
                if (!visited.Add(candidate)) return;
                foreach (var dependency in candidate.dependencies)
                {
                    var other = found.FirstOrDefault(c => c.metadata.GUID == dependency.DependencyGUID);
                    if (other != null) Visit(other);
                }
                ordered.Add(candidate);
            }
            foreach (var candidate in found) Visit(candidate);
            return ordered;
        }

        // Why a plug-in can't load now, or null. The stand-in R2API (GUIDs com.bepis.r2api.*) is always loaded.
        static string WhyNot(Candidate candidate, HashSet<string> present)
        {
            foreach (var incompatibility in candidate.incompatibilities)
                if (present.Contains(incompatibility.IncompatibilityGUID))
                    return "it is incompatible with " + incompatibility.IncompatibilityGUID;
            foreach (var dependency in candidate.dependencies)
            {
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                string guid = dependency.DependencyGUID;
                // In this stub, hard dependencies on these GUIDs pass even when no such plug-in
                // was found, while BepInEx makes no exception for any GUID.
                if (guid == "com.bepis.r2api" || guid.StartsWith("com.bepis.r2api.", StringComparison.Ordinal)) continue;
                if (!PluginInfos.TryGetValue(guid, out var loaded))
                    return "its dependency " + guid + " is missing";
                if (dependency.MinimumVersion != null && (loaded.Metadata.Version == null || loaded.Metadata.Version < dependency.MinimumVersion))
                    return "it needs " + guid + " v" + dependency.MinimumVersion + " or newer, but v" + loaded.Metadata.Version + " is loaded";
            }
            return null;
        }
    }
}
