/*
 * Drives the in-process game and separate game processes through death scenarios and checks the
 * recording files that land on disk. The `Save` and `Own` paths name the two folders that each
 * death is expected to fill, and `Die` is the shared step that triggers a death and waits for both
 * copies. The tests then read the files back with `RecordingFile`, compare the copies byte for
 * byte, and check the terminal, the local web page, the on/off setting, the size limit and the
 * upload from a joined player.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Multipla.Recordings;
using Xunit;

namespace Multipla.Tests;

// Death recordings in the in-process host (single player).
[Collection(GameCollection.Name)]
public class RecordingTests
{
    static string Save => Path.Combine(RecordingLibrary.Root, "SaveFile1");
    static string Own => Path.Combine(RecordingLibrary.Root, RecordingRules.OwnFolder);
    /// <summary>
    /// Returns an empty array for a missing folder, so before/after comparisons work before
    /// anything has been recorded and after a save's folder is deleted.
    /// </summary>
    static string[] Files(string folder) => Directory.Exists(folder) ? Directory.GetFiles(folder, "*.lckrec") : [];

    // Dies and waits until the recording is in the save's folder and in Moje; returns its name.
    internal static string Die(string cause)
    {
        // The snapshot taken before dying lets the new recording be picked out by set difference,
        // even if earlier tests left files in the folder.
        var before = Files(Save);
        Game.Run("die " + cause);
        string name = null;
        // The assignment inside the lambda captures the new file's name on each poll; the wait
        // ends only once that same name also exists in Moje.
        Game.Until(() => (name = Files(Save).Except(before).Select(Path.GetFileName).FirstOrDefault()) != null
                         && File.Exists(Path.Combine(Own, name)), "the death recording");
        return name;
    }

    // On death the last seconds (picture, game sound and voice) go to Moje and to the save's
    // folder; the terminal lists it; being fired or deleting the save removes the save's copy.
    [Fact]
    public void DeathIsRecordedAndKeptPerSave()
    {
        Game.Fresh();
        Game.Run("talk on");
        // Running frames with talk on before dying fills the buffered seconds with voice, so the
        // voice check below finds non-zero samples.
        Game.Frames(120);
        var name = Die("Mauling");
        Game.Run("talk off");
        Game.Run("revive");

        var bytes = File.ReadAllBytes(Path.Combine(Save, name));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Own, name)));
        var recording = RecordingFile.Read(bytes);
        // The recording time is taken from the file itself, because only the other fields have
        // known expected values.
        Assert.Equal(new RecordingInfo("Player #0", "Stand-in Moon", StartOfRound.Instance.gameStats.daysSpent + 1, "Mauling", recording.Info.RecordedAtUtc), recording.Info);
        // At 16000 samples per second, this range is 2 to 22 seconds of game sound.
        Assert.InRange(recording.GameSound.Length, 16000 * 2, 16000 * 22);
        Assert.Contains(recording.GameSound, s => s != 0);
        Assert.Contains(recording.Voice, s => s != 0);
        Assert.NotEmpty(recording.Frames);
        Assert.Equal(recording.Frames.Select(f => f.TimeMs).Order(), recording.Frames.Select(f => f.TimeMs));
        Assert.Contains("Stand-in Moon, dzień", Game.Run("terminal nagrania"));

        Game.Run("fired");
        Assert.False(Directory.Exists(Save));
        Assert.True(File.Exists(Path.Combine(Own, name)));
        // Moje still holds the file, so this message shows that the terminal lists only the
        // current save's recordings.
        Assert.Contains("Brak nagrań.", Game.Run("terminal nagrania"));

        // The save's folder and file are recreated by hand so that `delete save` is checked
        // separately from being fired.
        Directory.CreateDirectory(Save);
        File.Copy(Path.Combine(Own, name), Path.Combine(Save, name));
        Game.Run("delete save SaveFile1");
        Assert.False(Directory.Exists(Save));
    }

    // `nagrania strona` opens the local web page: the address the game opened serves the page
    // and lists the recording this game just made.
    [Fact]
    public async Task WebPageOpensOnTheGamesRecordings()
    {
        Game.Fresh();
        var name = Die("Crushing");
        Game.Run("revive");
        var shown = Game.Run("terminal nagrania strona");
        var address = Regex.Match(shown, @"Application\.OpenURL: (\S+)").Groups[1].Value;
        // The terminal shows each line of the message indented by two spaces, so the expected text
        // is rebuilt the same way before it is searched for.
        Assert.Contains(string.Join("\n  ", RecordingTexts.WebPageOpened(address).Trim('\n').Split('\n')), shown);

        using var http = new HttpClient();
        Assert.Contains("<title>Nagrania</title>", await http.GetStringAsync(address));
        using var list = JsonDocument.Parse(await http.GetStringAsync(address + "recordings"));
        // Formatting with the invariant culture to millisecond precision and a trailing Z gives
        // the `recordedAt` string that identifies this game's recording in the JSON list.
        var made = RecordingFile.Read(File.ReadAllBytes(Path.Combine(Own, name))).Info.RecordedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        var item = Assert.Single(list.RootElement.EnumerateArray(), r => r.GetProperty("recordedAt").GetString() == made);
        Assert.Equal("Crushing", item.GetProperty("cause").GetString());
    }

    // RecordMyDeaths off: dying records nothing.
    [Fact]
    public void NothingRecordedWhenOff()
    {
        var record = GameFixture.Setting<bool>("Recordings", "RecordMyDeaths");
        try
        {
            Game.Fresh();
            record.Value = false;
            // The frames let the changed setting take effect before the death.
            Game.Frames(2);
            Directory.CreateDirectory(RecordingLibrary.Root);
            var before = Directory.GetFiles(RecordingLibrary.Root, "*.lckrec", SearchOption.AllDirectories);
            Game.Run("die");
            Game.Frames(180);
            // The extra frames and the short sleep give any background write time to finish, so an
            // empty comparison means that nothing was written.
            System.Threading.Thread.Sleep(300);
            Game.Frames(5);
            Assert.Equal(before, Directory.GetFiles(RecordingLibrary.Root, "*.lckrec", SearchOption.AllDirectories));
        }
        finally
        {
            record.Value = true;
            Game.Run("revive");
        }
    }

    /// <summary>
    /// Each file holds a 600,000-byte frame, so any two of them exceed a 1-megabyte limit and only
    /// one can be kept.
    /// </summary>
    static byte[] Big(int year) => RecordingFile.Write(new Recording(
        new RecordingInfo("Limit", "M", 1, "C", new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc)),
        [new VideoFrame(0, new byte[600_000])], 16000, [], []));

    // Over MaxMegabytes the oldest recordings go, the newest stays, and a save whose own
    // file is the oldest reports that nothing was kept.
    [Fact]
    public void LimitRemovesOldestEvenTheOneJustSaved()
    {
        var limit = GameFixture.Setting<int>("Recordings", "MaxMegabytes");
        string kept = null;
        try
        {
            limit.Value = 1;
            var newer = RecordingLibrary.Save(RecordingLibrary.Others, Big(2090));
            Assert.NotNull(newer);
            // The 2080 file is older than the kept 2090 one, so it is the one the limit removes,
            // and `Save` returns null for it.
            Assert.Null(RecordingLibrary.Save(RecordingLibrary.Others, Big(2080)));
            Assert.Equal(new[] { newer.Value.Path }, Files(Path.GetDirectoryName(newer.Value.Path)));

            // The 2095 file is newest, so the 2090 file is removed this time.
            var newest = RecordingLibrary.Save(RecordingLibrary.Others, Big(2095));
            kept = newest?.Path;
            Assert.NotNull(newest);
            Assert.Equal(new[] { kept }, RecordingLibrary.Others.Files.Select(f => f.Path));
            Assert.Equal(new[] { kept }, Files(Path.GetDirectoryName(kept)));
        }
        finally
        {
            limit.Value = 2000;
            // `Forget` drops the deleted path from the library's list, so other tests do not see a
            // file that no longer exists.
            if (kept != null) { File.Delete(kept); RecordingLibrary.Others.Forget(kept); }
        }
    }

    // A joined player's recording (with the cause-of-death plugin's cause) stays with it and goes to the host
    // in pieces; the host keeps the same file in the save's folder and lists it.
    [Fact]
    public void ClientUploadsItsRecording()
    {
        int port = Temp.Port();
        using var host = new GameProcess("host", port);
        host.WaitFor("[Game] Hosting");
        // The small width and low JPEG quality keep the uploaded file small.
        using var bob = new GameProcess("join", port, "[Recordings]\nWidth = 128\nJpegQuality = 20\n",
            "--name", "Bob", "--plugins", DeathCause.CoronerGuid);
        bob.WaitFor("This client controls");
        // `Run` returns once the client logs that the upload finished.
        bob.Run("wait 1\ndie Zjedzony przez psa", "Recording sent to the host");
        host.WaitFor("Saved recording of Bob");

        var name = Path.GetFileName(Assert.Single(Files(Path.Combine(host.Data, "Multipla", "Recordings", "SaveFile1"))));
        var bytes = File.ReadAllBytes(Path.Combine(host.Data, "Multipla", "Recordings", "SaveFile1", name));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(bob.Data, "Multipla", "Recordings", RecordingRules.OwnFolder, name)));
        var recording = RecordingFile.Read(bytes);
        Assert.Equal(("Bob", "Zjedzony przez psa"), (recording.Info.Player, recording.Info.Cause));
        var times = recording.Frames.Select(f => f.TimeMs).ToList();
        Assert.InRange(RecordingRules.FramesPerSecond(times), 20, 28);
        // The last frame falls no more than 300 ms before the recording's end, so the picture runs
        // right up to the death.
        Assert.InRange(times[^1], recording.DurationMs - 300, recording.DurationMs);
        Assert.Contains("1. Bob, Stand-in Moon, dzień 1: Zjedzony przez psa", host.Run("terminal nagrania", "Terminal:"));
    }
}
