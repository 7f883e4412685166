// Stand-in for BepInEx's logging: a named log source printing to the console as BepInEx formats it.
using System;

namespace BepInEx.Logging {
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Prints "[Info   :   BepInEx] text": the level padded to 7, the source right-aligned to 10.</summary>
        public void Log(LogLevel level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
