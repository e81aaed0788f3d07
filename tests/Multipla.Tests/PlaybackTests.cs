using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Multipla.Recordings;
using UnityEngine;
using Xunit;

namespace Multipla.Tests;

// Recordings in the terminal and on the ship monitor.
[Collection(GameCollection.Name)]
public class PlaybackTests
{
    // The cursor tip: seconds played, of how many, and whether it plays.
    static (int At, int Length, bool Playing) Tip()
    {
        var m = Regex.Match(Game.Run("tip"), @"0:(\d\d) / 0:(\d\d)\n\[Lewo/Prawo\] 5 s  \[Dół\] (pauza|dalej)");
        Assert.True(m.Success);
        return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Value == "pauza");
    }

    // A lobby recording plays on the ship monitor and its speaker; looking at the monitor the
    // tip shows the time and keys: left and right seek 5 s, down pauses (the other keys are
    // played between players below).
    [Fact]
    public void PlaysOnTheMonitorWithArrowKeys()
    {
        Game.Fresh();
        Game.Frames(300);
        RecordingTests.Die("Crushing");
        Game.Run("revive");
        var number = Regex.Matches(Game.Run("terminal nagrania"), @"\* \d+\. ").Count;
        Assert.Contains($"Nagranie {number} ruszy", Game.Run($"terminal nagrania {number}"));
        Game.Frames(2);

        var speaker = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "Multipla.RecordingSpeaker");
        Assert.True(speaker.isPlaying);

        Game.Run("look monitor");
        Game.Frames(60);
        var (at, length, playing) = Tip();
        Assert.True(playing);
        Assert.InRange(at, 1, 2);
        Assert.InRange(length, 8, 22);

        // The tip is written before the keys are read, so it shows a key's effect a frame later.
        int Key(string key) { Game.Run("key " + key); Game.Frames(2); return Tip().At; }
        Assert.InRange(Key("right"), at + 4, at + 6);
        Assert.InRange(Key("left"), at - 1, at + 1);
        Game.Run("key down");
        Game.Frames(2);
        Assert.False(speaker.isPlaying);
        Assert.Contains("Nagranie zatrzymane.", Game.Run("terminal nagrania stop"));
        Game.Run("look away");
    }

    // A damaged file answers CannotRead; a number past the list, NoSuchRecording.
    [Fact]
    public void TerminalReportsDamagedAndMissing()
    {
        var entry = RecordingLibrary.Save(RecordingLibrary.Lobby, RecordingFile.Write(RecordingFileTests.Sample())[..^3]).Value;
        try
        {
            var number = RecordingLibrary.Lobby.Files.ToList().IndexOf(entry) + 1;
            Assert.Contains($"Nie da się odczytać nagrania {number}: Recording is cut off.", Game.Run($"terminal nagrania {number}"));
            Assert.Contains("Nie ma nagrania numer 99.", Game.Run("terminal nagrania 99"));
        }
        finally
        {
            File.Delete(entry.Path);
            RecordingLibrary.Lobby.Forget(entry.Path);
        }
    }


    static string Others(GameProcess game) => Path.Combine(game.Data, "Multipla", "Recordings", RecordingRules.OthersFolder);

    // The monitor's picture saved by `monitor`: a recorded frame with the bar along one edge.
    static void ShowsRecordedFrame(GameProcess game)
    {
        var path = Path.Combine(game.Data, "monitor.png");
        Assert.Contains("(Texture2D 256x144)", game.Run("monitor " + path, "Saved the ship monitor"));
        var image = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(path), StbImageSharp.ColorComponents.RedGreenBlue);
        bool Bar(int row) => Enumerable.Range(0, image.Width).All(x => image.Data[(row * image.Width + x) * 3] is 220 or 60);
        Assert.True(Bar(0) || Bar(image.Height - 1));
    }

    // With two players joined: both list the host's recordings; one asks to play, the one
    // without a copy downloads it, the other already received it in the background (and the
    // one not keeping others' recordings keeps nothing); it plays on every monitor; keys at
    // one monitor pause and stop it for all.
    [Fact]
    public void PlaysForEveryPlayer()
    {
        int port = Temp.Port();
        using var host = new GameProcess("host", port);
        host.WaitFor("[Game] Hosting");
        using var bob = new GameProcess("join", port, "", "--name", "Bob");
        bob.WaitFor("This client controls");
        using var carol = new GameProcess("join", port, "[Recordings]\nKeepOthersRecordings = false\n", "--name", "Carol");
        carol.WaitFor("This client controls");

        host.Run("wait 0.5\ndie", "SaveFile1");
        host.Run("revive", "alive again");
        bob.WaitFor("Od innych");
        Assert.Contains("* 1. Player #0, Stand-in Moon, dzień 1: Unknown", carol.Run("terminal nagrania", "Terminal:"));
        Assert.Contains("Nie ma nagrania numer 2.", bob.Run("terminal nagrania 2", "Terminal:"));

        Assert.Contains("Poproszono hosta o odtworzenie nagrania 1", carol.Run("terminal nagrania 1", "Terminal:"));
        carol.Run("look monitor", "You look");
        string tip = "";
        for (int i = 0; i < 50 && !tip.Contains("[Dół] pauza"); i++) tip = carol.Run("wait 0.1\ntip", "Cursor tip");
        Assert.Contains("[Dół] pauza", tip);
        foreach (var game in new[] { host, bob, carol }) ShowsRecordedFrame(game);
        Assert.Single(Directory.GetFiles(Others(bob)));
        Assert.False(Directory.Exists(Others(carol)) && Directory.GetFiles(Others(carol)).Length > 0);

        host.Run("look monitor", "You look");
        carol.Run("key down", "down arrow");
        Assert.Contains("[Dół] dalej", host.Run("wait 0.3\ntip", "Cursor tip"));
        carol.Run("key up", "up arrow");
        Assert.Contains("(RenderTexture 1024x768)", bob.Run("wait 0.3\nmonitor " + Path.Combine(bob.Data, "own.png"), "Saved the ship monitor"));
        Assert.Contains("Nic nie jest teraz odtwarzane.", host.Run("terminal nagrania stop", "Terminal:"));
    }
}
