using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Multipla.Recordings;

readonly record struct TerminalCommand(TerminalAction Action, int Number = 0);

static class RecordingRules
{
    /// <summary>
    /// Command words are player-facing and compared case-insensitively.
    /// </summary>
    public const string TerminalWord = "nagrania";
    public const string StopWord = "stop";
    public const string WebPageWord = "strona";
    public const string OwnFolder = "Moje";        // recordings of your own deaths
    public const string OthersFolder = "Od innych"; // recordings of other players' deaths
    public const float SecondsAfterDeath = 2;
    public const int DefaultSecondsBeforeDeath = 20;
    public const int MaxSecondsBeforeDeath = 120;
    /// <summary>
    /// 120 + 2 = 122 seconds, the longest any recording can be.
    /// </summary>
    public const float MaxKeptSeconds = MaxSecondsBeforeDeath + SecondsAfterDeath;
    public const int AudioSampleRate = 16000;
    const string ForbiddenInFileNames = "\\/:*?\"<>|";
    const int MaxPlayerNameInFileName = 32;

    /// <summary>
    /// Terminal words, after the verb word itself. The terminal tokenises the typed phrase into
    /// words, so the number is words[1]; "nagrania x 2" is read as the list, and "nagrania 0"
    /// stays the list too: recordings are numbered from 1.
    /// </summary>
    public static TerminalCommand? ParseCommand(IReadOnlyList<string> words)
    {
        if (words.Count == 0 || !string.Equals(words[0], TerminalWord, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (words.Count == 1)
        {
            return new TerminalCommand(TerminalAction.List);
        }

        if (string.Equals(words[1], StopWord, StringComparison.OrdinalIgnoreCase))
        {
            return new TerminalCommand(TerminalAction.Stop);
        }

        if (string.Equals(words[1], WebPageWord, StringComparison.OrdinalIgnoreCase))
        {
            return new TerminalCommand(TerminalAction.WebPage);
        }

        // Zero, negative or non-numeric arguments fall back to the list. For example, "nagrania
        // -3" lists.
        return int.TryParse(words[1], out int number) && number > 0
            ? new TerminalCommand(TerminalAction.Play, number)
            : new TerminalCommand(TerminalAction.List);
    }

    public static string Root(string gameDataFolder) => Path.Combine(gameDataFolder, "Multipla", "Recordings");

    /// <summary>The moment of death within a recording: the kept seconds after it are cut off the end.</summary>
    public static int DeathMs(int durationMs) => Math.Max(0, durationMs - (int)(SecondsAfterDeath * 1000));

    /// <summary>
    /// The last frame at or before ms, -1 before the first; binary search.
    /// </summary>
    public static int FrameAt(IReadOnlyList<int> frameTimesMs, int ms)
    {
        // Requires frame times in ascending order. For times [0, 40, 80] and ms 50, the result is
        // 1. For ms -1, it is -1.
        int lo = 0, hi = frameTimesMs.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (frameTimesMs[mid] <= ms)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return found;
    }

    /// <summary>What the frame buffer shows on playback: exactly what was on screen at death. Null when empty.</summary>
    public static int? DeathFrame(IReadOnlyList<int> frameTimesMs, int durationMs)
    {
        // A death before the first frame still shows frame 0 rather than -1.
        return frameTimesMs.Count == 0 ? null : Math.Max(0, FrameAt(frameTimesMs, DeathMs(durationMs)));
    }

    public static int FramesPerSecond(IReadOnlyList<int> frameTimesMs)
    {
        // 25 frames spanning 1000 ms give 24 fps. A single frame or a zero span gives 0, which
        // avoids dividing by zero.
        int span = frameTimesMs.Count < 2 ? 0 : frameTimesMs[^1] - frameTimesMs[0];
        return span > 0 ? (int)Math.Round((frameTimesMs.Count - 1) * 1000.0 / span) : 0;
    }

    public static IReadOnlyList<string> OldestOverLimit(IEnumerable<(string Path, long Bytes)> files,
                                                        long limitBytes)
    {
        // A limit of 0 means unlimited, so nothing is removed.
        if (limitBytes == 0)
        {
            return Array.Empty<string>();
        }

        // File names start with the UTC time of recording, so ordinal name order is oldest first.
        // The full path breaks ties between folders.
        var sorted = files.OrderBy(file => Path.GetFileName(file.Path), StringComparer.Ordinal)
                          .ThenBy(file => file.Path, StringComparer.Ordinal)
                          .ToList();
        long total = sorted.Sum(file => file.Bytes);

        var removed = new List<string>();
        // The loop stops before the last file, so the newest recording is always kept, even if it
        // alone exceeds the limit.
        for (int i = 0; i < sorted.Count - 1 && total > limitBytes; i++)
        {
            removed.Add(sorted[i].Path);
            total -= sorted[i].Bytes;
        }

        return removed;
    }

    public static string FileName(RecordingInfo info)
    {
        // Control characters and characters invalid in Windows file names become '_'. Only the
        // first 32 characters of the name are kept.
        string player = new(info.Player.Select(
            c => c < ' ' || ForbiddenInFileNames.IndexOf(c) >= 0 ? '_' : c).ToArray());
        if (player.Length > MaxPlayerNameInFileName)
        {
            player = player[..MaxPlayerNameInFileName];
        }

        return string.Format("{0:yyyyMMdd-HHmmss-fff}-{1}{2}", info.RecordedAtUtc, player, RecordingFile.Extension);
    }

    public static int Seek(int positionMs, int deltaMs, int durationMs)
    {
        // Clamps the position to [0, durationMs]. For example, 3000 - 5000 gives 0.
        return Math.Max(0, Math.Min(durationMs, positionMs + deltaMs));
    }

    /// <summary>
    /// 83500 ms gives "1:23". Minutes are not wrapped into hours.
    /// </summary>
    public static string Clock(int ms) => string.Format("{0}:{1:00}", ms / 60000, (ms / 1000) % 60);

    public static string Label(int number, RecordingInfo info)
    {
        return string.Format("{0}. {1}, {2}, dzień {3}: {4}", number, info.Player, info.Moon, info.Day, info.Cause);
    }
}
