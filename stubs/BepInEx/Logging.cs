// Stand-in for the mod loader's logging: each line goes to the console with its level and source.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        void Log(string level, object data) => Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
