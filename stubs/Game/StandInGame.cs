// The stand-in game: loads the plugin the way BepInEx's chainloader does, hosts or joins a lobby over the stand-in
// transport, builds the ship scene, runs frames at 60 a second and carries out typed commands between frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StandInGame
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static double nextFrame;
    internal static Options Settings;
    internal static Scene Scene;
    internal static bool Left, Quitting;

    public static int Main(string[] args)
    {
        try
        {
            Start(args);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }

        // Standard input is read on its own thread; its commands run on the main thread between frames.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.In.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true, Name = "stdin" }.Start();

        while (!Quitting)
        {
            if (lines.TryTake(out var line)) Run(line);
            else if (lines.IsCompleted) Run("quit");
            if (!Quitting) PacedFrame();
        }
        Console.Out.Flush();
        Environment.Exit(0);
        return 0;
    }

    /// <summary>Loads the plugin, hosts or joins, and builds the scene. Once per process.</summary>
    public static void Start(params string[] args)
    {
        if (Settings != null) throw new InvalidOperationException("The stand-in game starts once per process.");
        var options = Options.Parse(args);
        Settings = options;
        var data = Path.GetFullPath(options.Data ?? "data-" + (options.Name ?? (options.Host ? "host" : "join")));
        Directory.CreateDirectory(data);
        Application.persistentDataPath = data;
        Paths.ConfigPath = Path.Combine(data, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);

        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Object.DontDestroyOnLoad(network.gameObject);
        network.Port = options.Port;
        Chainloader.Start(options.Vanilla ? null : Path.Combine(AppContext.BaseDirectory, "Multipla.dll"), options.Plugins);

        if (!(options.Host ? network.StartHost() : network.StartClient()))
            throw new InvalidOperationException($"Could not {(options.Host ? "host" : "join")} on port {options.Port}.");
        if (network.LocalClientId > 3) throw new InvalidOperationException("The lobby is full (4 players).");
        network.CustomMessagingManager.RegisterNamedMessageHandler(StateSync.Message, StateSync.Receive);
        // A client whose host is gone is out of the lobby, as the game returns to its menu.
        if (!options.Host)
            network.OnClientDisconnectCallback += id => { if (id == NetworkManager.ServerClientId && !Left) Commands.LeaveScene("The host is gone; you are out of the lobby."); };
        if (options.Host && !File.Exists(Path.Combine(data, options.Save))) ES3.Save("DaysSpent", 0, options.Save);

        Scene = Scene.Build(options, network.LocalClientId);
        Console.Out.WriteLine($"[Game] {(options.Host ? "Hosting" : "Joined")} on 127.0.0.1:{options.Port} as {Scene.Local.playerUsername} " +
                              $"(client {network.LocalClientId}{(options.Vanilla ? ", without the plugin" : "")}); data in {data}.");
        Frames(1);
        Scene.Local.ConnectClientToPlayerObject();
        EngineLoop.AfterFrame += StateSync.AfterFrame;
    }

    /// <summary>Runs one typed command; returns everything printed meanwhile (the plugin's logs included).</summary>
    public static string Run(string command)
    {
        var console = Console.Out;
        var tee = new Tee(console);
        Console.SetOut(tee);
        try
        {
            Console.Out.WriteLine("> " + command);
            Commands.Execute(command.Trim());
        }
        catch (Exception error)
        {
            Console.Out.WriteLine($"[Game] The command failed: {error}");
        }
        finally
        {
            Console.SetOut(console);
        }
        return tee.Captured;
    }

    /// <summary>Steps frames of 1/60 s as fast as possible.</summary>
    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.Frame();
    }

    /// <summary>One frame at the pace of 60 a second of real time.</summary>
    internal static void PacedFrame()
    {
        double now = Clock.Elapsed.TotalSeconds;
        if (nextFrame > now) Thread.Sleep(TimeSpan.FromSeconds(nextFrame - now));
        else if (now - nextFrame > 0.25) nextFrame = now;
        nextFrame += 1.0 / 60;
        EngineLoop.Frame();
    }

    /// <summary>Console output that is also kept, whichever thread writes it.</summary>
    private sealed class Tee(TextWriter inner) : TextWriter
    {
        private readonly StringBuilder capture = new();

        public override Encoding Encoding => inner.Encoding;

        public string Captured
        {
            get { lock (this) return capture.ToString(); }
        }

        public override void Write(char value) => Write(value.ToString());

        public override void Write(string value)
        {
            lock (this)
            {
                inner.Write(value);
                capture.Append(value);
            }
        }

        public override void Write(char[] buffer, int index, int count) => Write(new string(buffer, index, count));
        public override void WriteLine(string value) => Write(value + NewLine);
        public override void Flush() => inner.Flush();
    }
}

/// <summary>The command line: host|join [--port 7777] [--name NAME] [--data DIR] [--plugins GUID,GUID] [--save SaveFile1] [--vanilla].</summary>
internal sealed class Options
{
    public bool Host;
    public int Port = 7777;
    public string Name, Data;
    public string Save = "SaveFile1";
    public bool Vanilla;
    public List<string> Plugins = new();

    public static Options Parse(string[] args)
    {
        const string usage = "Usage: host|join [--port 7777] [--name NAME] [--data DIR] [--plugins GUID,GUID] [--save SaveFile1] [--vanilla]";
        if (args.Length == 0 || args[0] is not ("host" or "join")) throw new ArgumentException(usage);
        var options = new Options { Host = args[0] == "host" };
        for (int i = 1; i < args.Length; i++)
        {
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value. {usage}");
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(Value()); break;
                case "--name": options.Name = Value(); break;
                case "--data": options.Data = Value(); break;
                case "--save": options.Save = Value(); break;
                case "--plugins": options.Plugins.AddRange(Value().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); break;
                case "--vanilla": options.Vanilla = true; break;
                default: throw new ArgumentException($"Unknown option {args[i]}. {usage}");
            }
        }
        return options;
    }
}
