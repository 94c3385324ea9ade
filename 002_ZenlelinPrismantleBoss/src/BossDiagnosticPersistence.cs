using System;
using System.IO;
using UnityEngine;

namespace Zenlelin.PrismantleBoss
{
    /// <summary>
    /// Keeps a diagnostic run's engine warnings, errors and exceptions: while PRISMANTLE_OUTPUT
    /// names an output folder, each one is appended to diagnostics.log there as it is logged, so
    /// the record survives a run that ends by quit, timeout or crash.
    /// </summary>
    internal static class BossDiagnosticPersistence
    {
        static string path;

        internal static void Install()
        {
            // Installed once per process; an ordinary launch has no output folder and keeps
            // nothing.
            if (path != null) return;
            string output = Environment.GetEnvironmentVariable("PRISMANTLE_OUTPUT");
            if (string.IsNullOrEmpty(output)) return;
            Directory.CreateDirectory(output);
            path = Path.Combine(output, "diagnostics.log");
            Application.logMessageReceived += Persist;
        }

        static void Persist(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Log) return;
            // A line that cannot be written is dropped rather than logged again, which would
            // come straight back here.
            try
            {
                File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + type + " " + condition +
                    (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace.TrimEnd()) + "\n");
            }
            catch (IOException) { }
        }
    }
}
