using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Multipla.Tests;

// Every test that touches the plugin or Unity statics shares one loaded plugin.
[CollectionDefinition(Name)]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
    public const string Name = "Game";
}

// The stand-in game hosting in this process, started once: the plugin patches once.
public sealed class GameFixture : IDisposable
{
    public string Data { get; } = Temp.Folder("host");
    // What was printed while the plugin loaded.
    public string StartLog { get; }

    public GameFixture()
    {
        // The game wraps Console.Out in its capturing writer, here one that keeps only the start.
        var start = new StringWriter();
        var recorder = new Recorder(start);
        Console.SetOut(recorder);
        GameProcess.WriteConfig(Data, "");
        StandInGame.Start("host", "--data", Data, "--port", Temp.Port().ToString());
        recorder.On = false;
        StartLog = start.ToString();
    }

    sealed class Recorder(TextWriter into) : TextWriter
    {
        public volatile bool On = true;
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { if (On) lock (into) into.Write(value); }
    }

    // A setting of the loaded plugin (Bind returns the entry already bound).
    public static ConfigEntry<T> Setting<T>(string section, string key) =>
        Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Bind(section, key, default(T));

    public void Dispose() => Temp.Delete(Data);
}

// The in-process game: typed commands and frames stepped at once.
static class Game
{
    public static string Run(string command) => StandInGame.Run(command);

    public static void Frames(int count) => StandInGame.Frames(count);

    // Steps frames, giving thread-pool work time, until the condition holds.
    public static void Until(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("Timed out waiting for " + what);
            Frames(1);
            Thread.Sleep(5);
        }
    }

    // The local player alive in the ship, holding nothing, maps off and charged, meter full.
    public static void Fresh()
    {
        Run("sprint off");
        Run("talk off");
        if (!Run("status").Contains("held nothing"))
        {
            // Dying drops what is held; its recording finishes meanwhile.
            Run("revive");
            Run("die");
            Frames(130);
        }
        Run("revive");
        Run("goto ship");
        foreach (var map in UnityEngine.Object.FindObjectsOfType<MapDevice>())
        {
            map.isBeingUsed = false;
            map.insertedBattery = new Battery(false, 1f);
        }
        Frames(600);
    }
}

static class Temp
{
    public static string Folder(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"multipla-{name}-{Guid.NewGuid():N}")).FullName;

    public static int Port()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void Delete(string path)
    {
        try { Directory.Delete(path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

// The stand-in game in its own process, fed commands on standard input.
sealed class GameProcess : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();
    int mark;
    public string Data { get; } 

    // config: the plugin's .cfg lines, e.g. "[Stamina]\nEnabled = false\n".
    public GameProcess(string role, int port, string config = "", params string[] args)
    {
        Data = Temp.Folder(role);
        WriteConfig(Data, config);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { GameDll(), role, "--port", port.ToString(), "--data", Data }.Concat(args)) start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        DataReceivedEventHandler add = (_, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
        process.OutputDataReceived += add;
        process.ErrorDataReceived += add;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    // Written before start; a free port for the recordings web page unless the config names one.
    public static void WriteConfig(string data, string config)
    {
        if (!config.Contains("WebPagePort")) config = $"[Recordings]\nWebPagePort = {Temp.Port()}\n" + config;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config")).FullName, Plugin.Guid + ".cfg"), config);
    }

    // stubs/Game's build, found from the repository root above this test's output.
    static string GameDll()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var built = Path.Combine(dir.FullName, "stubs", "Game", "bin", configuration, "net10.0", "Game.dll");
        return File.Exists(built) ? built : Path.Combine(AppContext.BaseDirectory, "Game.dll");
    }

    public string All { get { lock (output) return output.ToString(); } }

    // Sends commands (lines queued together run one frame apart) and waits for `until`.
    public string Run(string commands, string until)
    {
        lock (output) mark = output.Length;
        process.StandardInput.WriteLine(commands);
        process.StandardInput.Flush();
        return WaitFor(until);
    }

    // Waits for text printed since the last command; returns all printed since then.
    public string WaitFor(string text)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            string since;
            lock (output) since = output.ToString(mark, output.Length - mark);
            if (since.Contains(text)) return since;
            if (DateTime.UtcNow > deadline || process.HasExited)
                throw new Xunit.Sdk.XunitException($"\"{text}\" not printed. Output:\n{All}");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); process.WaitForExit(5000); }
        catch (InvalidOperationException) { }
        process.Dispose();
        Temp.Delete(Data);
    }
}
