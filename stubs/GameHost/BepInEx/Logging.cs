// Stand-in for BepInEx's logging: a log source writes each line to the console and to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub has only three levels, while BepInEx's LogLevel is a flags enum that also has
    /// None, Fatal, Message, Debug and All.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    public partial class ManualLogSource
    {
        readonly string sourceName;

        internal ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        void Log(LogLevel level, object data)
        {
            string line = Line(level, sourceName, data);
            if (level == LogLevel.Info) Console.Out.WriteLine(line);
            else Console.Error.WriteLine(line);
            WriteToDisk(line);
        }

        internal static string Line(LogLevel level, string source, object data) => "[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + data;

        internal static string DiskLogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        internal static void WriteToDisk(string line)
        {
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(DiskLogPath, line + Environment.NewLine);
        }
    }
}
