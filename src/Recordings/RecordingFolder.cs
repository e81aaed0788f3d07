namespace Multipla.Recordings;

using System;
using System.Collections.Generic;
using System.IO;

internal sealed class RecordingFolder
{
    private readonly string folder;
    private List<Entry>? entries;

    public RecordingFolder(string folder)
    {
        // Kept as a full path. IsInside compares prefixes against it, and entry paths built from
        // it must equal the FileInfo.FullName paths RecordingLibrary deletes and forgets by.
        this.folder = Path.GetFullPath(folder);
    }

    public IReadOnlyList<Entry> Files => Entries;

    // The folder is read once, on first use; files that have gone since are not noticed.
    private List<Entry> Entries => entries ??= Load();

    public Entry? Save(byte[] file)
    {
        try
        {
            using var stream = new MemoryStream(file);
            // Reading the header first keeps anything that is not a valid recording off the disk;
            // its InvalidDataException lands in the catch below.
            var info = RecordingFile.ReadInfo(stream);

            Directory.CreateDirectory(this.folder);
            var path = Path.Combine(this.folder, RecordingRules.FileName(info));
            File.WriteAllBytes(path, file);

            var entry = new Entry(path, info, file.Length);
            // A file with the same name was just overwritten, so its old entry is removed before
            // the new one is added.
            Entries.RemoveAll(e => e.Path == path);
            Entries.Add(entry);
            // Ordinal order by file name matches the order Load gives, so numbers stay the same
            // after a reload.
            Entries.Sort((a, b) => string.CompareOrdinal(Path.GetFileName(a.Path), Path.GetFileName(b.Path)));

            Plugin.Log.LogInfo($"Saved recording of {info.Player} ({file.Length / 1024} KB) to {path}");
            return entry;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Plugin.Log.LogError($"Could not save a recording in {this.folder}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Numbers start at 1, as in the labels; anything outside the list gives null.
    /// </summary>
    public Entry? At(int number) =>
        number >= 1 && number <= Entries.Count ? Entries[number - 1] : null;

    // The path it is under in this folder, when it is.
    public string? Find(string fileName, int bytes)
    {
        // GetFullPath resolves "..", and a rooted fileName replaces the folder in Combine. Either
        // way the prefix check catches names that lead out of the folder.
        var path = Path.GetFullPath(Path.Combine(folder, fileName));
        if (!IsInside(path)) return null;
        var info = new FileInfo(path);
        return info.Exists && info.Length == bytes ? path : null;
    }

    private bool IsInside(string path)
    {
        // The trailing separator keeps a sibling folder whose name begins with this one's from
        // counting as inside.
        var prefix = folder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? folder
            : folder + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only a list already loaded needs changing; an unloaded one reads the disk when first used.
    /// </summary>
    public bool Forget(string path) => entries?.RemoveAll(e => e.Path == path) > 0;

    public void Delete()
    {
        // The list is emptied first, so it is empty even when the folder is missing or cannot be
        // deleted.
        entries = new List<Entry>();
        if (!Directory.Exists(folder)) return;

        try
        {
            Directory.Delete(folder, true);
            Plugin.Log.LogInfo($"Deleted the recordings in {folder}.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Plugin.Log.LogError($"Could not delete the recordings in {folder}: {e.Message}");
        }
    }

    // Sorted by the file's name rather than taken in the order the system hands it, so numbering the recordings is the same in every game.
    private List<Entry> Load()
    {
        var result = new List<Entry>();
        if (!Directory.Exists(folder)) return result;

        var names = Directory.GetFiles(folder, "*" + RecordingFile.Extension);
        Array.Sort(names, StringComparer.Ordinal);

        foreach (var path in names)
        {
            try
            {
                using var stream = File.OpenRead(path);
                result.Add(new Entry(path, RecordingFile.ReadInfo(stream), (int)stream.Length));
            }
            // A half-written file belongs to the game writing it, and one of an unknown version to another version of the mod: the others are still listed.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Plugin.Log.LogWarning($"Recording {path} is left out of the list: {e.Message}");
            }
        }
        return result;
    }

    // Bytes is the file's length on disk, which tells a recording from another one of the same name.
    public readonly record struct Entry(string Path, RecordingInfo Info, int Bytes);
}
