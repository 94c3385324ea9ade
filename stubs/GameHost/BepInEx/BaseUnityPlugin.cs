// Stand-in for BepInEx's BaseUnityPlugin and PluginInfo: a plug-in is a MonoBehaviour with its own logger, config file and load record.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null) throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info);
            // A plug-in made outside LoadPlugins gets a null Info in this stub, while BepInEx
            // builds a PluginInfo for it instead.
            Info = info;
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }

        public PluginInfo Info { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public string Location { get; internal set; }
    }
}
