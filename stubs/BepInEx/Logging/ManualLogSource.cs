// Stand-in for BepInEx's ManualLogSource: writes "[Level:Source] message" lines to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// Prints directly; BepInEx raises LogEvent for registered listeners instead.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level}:{SourceName}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
