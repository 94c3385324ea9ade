// Stand-in for UnityEngine's Application: the running program's facts; Quit only asks the host runner to stop.
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        // Set by Quit; the runner stops stepping frames once it is set.
        public static bool QuitRequested { get; private set; }
        // The exit code the last Quit asked for.
        public static int QuitExitCode { get; private set; }

        public static bool isBatchMode { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        // The host program's own version, and this stand-in library's in place of the engine's.
        public static string version => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
        public static string unityVersion => typeof(Application).Assembly.GetName().Version?.ToString() ?? "0.0.0";

        public static string streamingAssetsPath => Path.Combine(Directory.GetCurrentDirectory(), "StreamingAssets");

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            QuitExitCode = exitCode;
            QuitRequested = true;
        }

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }
}
