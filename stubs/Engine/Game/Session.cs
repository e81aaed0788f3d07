// Stand-in for the game's GameNetworkManager (the session: save file name, host flag, local player) and for its
// save system ES3 (Easy Save 3): key=value lines in files under Application.persistentDataPath.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public string currentSaveFileName = "SaveFile1";
    public bool isHostingGame;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;

    /// <summary>The crew was fired: the save file's progress starts over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        if (!isHostingGame) return;
        ES3.Save("DaysSpent", 0, currentSaveFileName);
        Console.Out.WriteLine($"[Game] ResetSavedGameValues: {currentSaveFileName} starts over.");
    }
}

public static class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        var path = System.IO.Path.Combine(Application.persistentDataPath, filePath);
        System.IO.File.AppendAllText(path, $"{key}={value}\n");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeleteFile(string filePath)
    {
        var path = System.IO.Path.Combine(Application.persistentDataPath, filePath);
        bool existed = System.IO.File.Exists(path);
        if (existed) System.IO.File.Delete(path);
        Console.Out.WriteLine(existed ? $"[Game] ES3.DeleteFile: {filePath} deleted." : $"[Game] ES3.DeleteFile: there is no {filePath}.");
    }
}
