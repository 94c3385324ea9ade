using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall
{
    /// <summary>
    /// Keeps the stage's own diagnostic lines that go through Unity's log (those starting "OATHFALL")
    /// in a file of their own, BepInEx/OathfallDiagnostics.log, written through line by line so a
    /// failed or killed session keeps them. Each game start begins the file anew.
    /// </summary>
    internal static class OathfallDiagnosticPersistence
    {
        private static string path;
        internal static void Install()
        {
            path = Path.Combine(Paths.BepInExRootPath, "OathfallDiagnostics.log");
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.WriteAllText(path, "");
            // Subscribed once, however often the plug-in starts.
            Application.logMessageReceived -= Persist;
            Application.logMessageReceived += Persist;
        }
        private static void Persist(string condition, string stackTrace, LogType type)
        {
            if (condition == null || !condition.StartsWith("OATHFALL", StringComparison.Ordinal)) return;
            string line = DateTime.UtcNow.ToString("o") + " " + type + " " + condition + Environment.NewLine;
            if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) line += stackTrace + Environment.NewLine;
            // A diagnostic that can't be written is dropped; it never disturbs the game.
            try { File.AppendAllText(path, line); } catch (IOException) { }
        }
    }
}
