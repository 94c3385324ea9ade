// Stand-in for BepInEx's Paths: the game's folders, all under the game root the host sets (the current directory by default).
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        // Stand-in entry: the host (the runner, a test) says where the game lives.
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // The folder of the game's managed assemblies: here, where the host's assemblies were loaded from.
        public static string ManagedPath => Path.GetDirectoryName(typeof(Paths).Assembly.Location);
    }
}
