// Stand-in for BepInEx's logging: ManualLogSource writes "[Level  :Source] message" lines to standard output.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel also has None, Fatal, Message and All; this stub has only these four.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => System.Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
