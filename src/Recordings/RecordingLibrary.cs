/*
 * Keeps the folders that recordings go to under one root in the game's persistent data path: one
 * for the player's own recordings, one for other players' recordings, and one per save file for
 * the current lobby. Saving goes through here so that the total size on disk stays within
 * RecordingState.MaxBytes across all of these folders. Each folder's cached list then drops what
 * was deleted, and listeners hear when the lobby's list changed. Load must run before Lobby is
 * used.
 */
namespace Multipla.Recordings;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class RecordingLibrary
{
    public static readonly string Root = RecordingRules.Root(UnityEngine.Application.persistentDataPath);
    public static readonly RecordingFolder Own = new(Path.Combine(Root, RecordingRules.OwnFolder));
    public static readonly RecordingFolder Others = new(Path.Combine(Root, RecordingRules.OthersFolder));

    private static RecordingFolder? lobby;
    public static RecordingFolder Lobby => lobby ?? throw new InvalidOperationException(
        "The lobby's recordings were used before the host's lobby started.");

    // Raised after the lobby's own list changed.
    public static event Action? Changed;

    public static void Load()
    {
        // A new folder object reads its list from disk again the first time it is used.
        lobby = new RecordingFolder(SaveFolder(GameNetworkManager.Instance.currentSaveFileName));
        Changed?.Invoke();
    }

    // What went in is returned only while it is still kept.
    public static RecordingFolder.Entry? Save(RecordingFolder folder, byte[] file)
    {
        var saved = folder.Save(file);
        // Only a save into the lobby's folder changes the lobby's list.
        var current = saved is not null && ReferenceEquals(folder, lobby);

        // Recordings past the limit are deleted wherever they were kept, the one that just went in included.
        var deleted = KeepWithinLimit();
        foreach (var path in deleted)
        {
            // Each folder drops the path from its list, and only if it has already read one.
            Own.Forget(path);
            Others.Forget(path);
            if (lobby?.Forget(path) == true) current = true;
        }

        if (current) Changed?.Invoke();
        return saved is { } kept && !deleted.Contains(kept.Path) ? kept : null;
    }

    /// <summary>
    /// Labels are numbered from 1, the same numbers RecordingFolder.At takes.
    /// </summary>
    public static List<string> LobbyLabels() =>
        Lobby.Files.Select((file, i) => RecordingRules.Label(i + 1, file.Info)).ToList();

    /// <summary>
    /// Own is searched first, and a file counts only when both its name and its byte length match.
    /// </summary>
    public static string? FindLocal(string fileName, int bytes) =>
        new[] { Own, Others }.Select(folder => folder.Find(fileName, bytes)).FirstOrDefault(path => path is not null);

    public static void DeleteFor(string saveFileName)
    {
        // The save's folder is deleted through a fresh object, so when it belongs to the current
        // lobby, Load replaces the lobby folder to drop its stale list.
        new RecordingFolder(SaveFolder(saveFileName)).Delete();

        if (lobby is not null && GameNetworkManager.Instance != null &&
            GameNetworkManager.Instance.currentSaveFileName == saveFileName) Load();
    }

    private static string SaveFolder(string saveFileName) => Path.Combine(Root, saveFileName);

    private static List<string> KeepWithinLimit()
    {
        var deleted = new List<string>();
        if (!Directory.Exists(Root)) return deleted;

        // Every recording under the root counts, in every subfolder;
        // RecordingRules.OldestOverLimit picks the paths to delete from their full paths and
        // lengths.
        foreach (var path in RecordingRules.OldestOverLimit(Directory.GetFiles(Root, "*" + RecordingFile.Extension, SearchOption.AllDirectories)
                                                                      .Select(path => new FileInfo(path))
                                                                      .Select(file => (file.FullName, file.Length)),
                     RecordingState.MaxBytes))
        {
            try
            {
                File.Delete(path);
                deleted.Add(path);
                Plugin.Log.LogInfo($"Deleted the oldest recording {path} to keep all recordings within {RecordingState.MaxBytes / 1024 / 1024} MB.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file that could not be deleted is not returned, so it stays in the folders'
                // lists.
                Plugin.Log.LogWarning($"Could not delete the old recording {path}: {e.Message}");
            }
        }
        return deleted;
    }
}
