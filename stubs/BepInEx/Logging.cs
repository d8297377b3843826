// Stand-in for the mod loader (BepInEx): log sources that print to the console.
using System;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

public class ManualLogSource
{
    public string SourceName { get; }
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    // Through the engine's Say, so tests see the log as a player's console would.
    public void Log(LogLevel level, object data) => StandIn.Engine.Say($"[{level}: {SourceName}] {data}");
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}
