// Stand-in for BepInEx's logging (not BepInEx's code): written from NorsaVel's calls; History is stand-in only, for tests.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [System.Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// Goes straight to the console and History; BepInEx instead raises a log event that its
        /// registered listeners handle.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Logger.History) Logger.History.Add(line);
            System.Console.WriteLine(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static List<string> History { get; } = new List<string>();
    }
}
