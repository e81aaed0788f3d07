// Stand-in for BepInEx's ManualLogSource: prints `[Level  : Source] text` lines to the console.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    // Shared by every stand-in that prints, as logs also come from thread-pool threads.
    internal static readonly object ConsoleLock = new();

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data)
    {
        var line = $"[{level,-7}: {SourceName}] {data}";
        lock (ConsoleLock) Console.Out.WriteLine(line);
    }
}
