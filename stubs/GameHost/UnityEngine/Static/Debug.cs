// Stand-in for UnityEngine's Debug: log calls print to the console and reach Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine(text);
            Application.RaiseLogMessage(text, Environment.StackTrace, type);
        }
    }

    /// <summary>
    /// Unity also defines Assert = 1, which this stub leaves out.
    /// </summary>
    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }
}
