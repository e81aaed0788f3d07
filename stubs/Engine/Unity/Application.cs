// Stand-in for Unity's Time and Application: frame time advanced by the EngineLoop, the data folder the stand-in game
// sets, quitting, and OpenURL printing the address instead of opening a browser.
using System;

namespace UnityEngine;

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime => deltaTime;
    public static int frameCount { get; private set; }

    internal static void Advance(float delta)
    {
        deltaTime = delta;
        time += delta;
        frameCount++;
    }
}

public static class Application
{
    /// <summary>Settable here: the stand-in game points it at its --data folder.</summary>
    public static string persistentDataPath { get; set; } = ".";

    public static event Action quitting;

    public static void OpenURL(string url) => Console.Out.WriteLine($"Application.OpenURL: {url}");

    public static void Quit() => quitting?.Invoke();
}
