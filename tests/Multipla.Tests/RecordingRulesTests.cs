using System;
using System.IO;
using System.Linq;
using Multipla.Recordings;
using Xunit;

namespace Multipla.Tests;

public class RecordingRulesTests
{
    // Only "nagrania" is ours; a bad number lists rather than plays.
    [Theory]
    [InlineData("", null, 0)]
    [InlineData("help", null, 0)]
    [InlineData("NAGRANIA", "List", 0)]
    [InlineData("nagrania STOP", "Stop", 0)]
    [InlineData("nagrania strona", "WebPage", 0)]
    [InlineData("nagrania 3 x", "Play", 3)]
    [InlineData("nagrania 0", "List", 0)]
    [InlineData("nagrania x 2", "List", 0)]
    public void ParseCommand(string typed, string? action, int number)
    {
        var command = RecordingRules.ParseCommand(typed.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(action, command?.Action.ToString());
        Assert.Equal(number, command?.Number ?? 0);
    }

    // The last frame at or before a moment; the death frame is 2 s before the end.
    [Fact]
    public void FramesSeekAndClock()
    {
        Assert.Equal(new[] { -1, 1, 2 }, new[] { -1, 50, 80 }.Select(ms => RecordingRules.FrameAt([0, 40, 80], ms)));
        Assert.Equal(-1, RecordingRules.FrameAt([], 10));
        Assert.Null(RecordingRules.DeathFrame([], 5000));
        Assert.Equal(1, RecordingRules.DeathFrame([0, 7000, 9000], 10000));
        Assert.Equal(0, RecordingRules.DeathFrame([500, 900], 1000));   // death before the first frame

        Assert.Equal(24, RecordingRules.FramesPerSecond(Enumerable.Range(0, 25).Select(i => i * 1000 / 24).ToList()));
        Assert.Equal(0, RecordingRules.FramesPerSecond([40]));
        Assert.Equal(0, RecordingRules.FramesPerSecond([40, 40]));

        Assert.Equal(0, RecordingRules.Seek(3000, -5000, 10000));
        Assert.Equal(10000, RecordingRules.Seek(8000, 5000, 10000));
        Assert.Equal(8000, RecordingRules.Seek(3000, 5000, 10000));

        Assert.Equal("1:23", RecordingRules.Clock(83500));
        Assert.Equal("0:00", RecordingRules.Clock(999));
        Assert.Equal("61:01", RecordingRules.Clock(3661000));
    }

    // Oldest by file name (the recording time) go first, across folders; the newest stays
    // even alone over the limit; 0 is no limit.
    [Fact]
    public void OldestOverLimit()
    {
        (string, long)[] files = [("b/20260103-x.lckrec", 50), ("a/20260101-x.lckrec", 50), ("c/20260102-x.lckrec", 50), ("a/20260102-x.lckrec", 50)];
        Assert.Equal(new[] { "a/20260101-x.lckrec", "a/20260102-x.lckrec" }, RecordingRules.OldestOverLimit(files, 100));
        Assert.Empty(RecordingRules.OldestOverLimit(files, 0));
        Assert.Empty(RecordingRules.OldestOverLimit(files, 200));
        Assert.Equal(new[] { "a/20260101-x.lckrec" }, RecordingRules.OldestOverLimit([("a/20260101-x.lckrec", 5), ("b/20260109-x.lckrec", 500)], 10));
    }

    // The file name starts with the UTC time and keeps a safe, short player name.
    [Fact]
    public void FileName()
    {
        var at = new DateTime(2026, 5, 6, 7, 8, 9, 12, DateTimeKind.Utc);
        Assert.Equal("20260506-070809-012-a_b_c_d_e_f.lckrec",
            RecordingRules.FileName(new RecordingInfo("a/b\\c:d\te?f", "M", 1, "C", at)));
        Assert.Equal("20260506-070809-012-" + new string('x', 32) + ".lckrec",
            RecordingRules.FileName(new RecordingInfo(new string('x', 40), "M", 1, "C", at)));
    }

    // Find gives a path only for a file of that size inside the folder itself.
    [Fact]
    public void FolderFindStaysInside()
    {
        var root = Path.Combine(Path.GetTempPath(), "multipla-find-" + Guid.NewGuid().ToString("N"));
        try
        {
            var own = Path.Combine(root, "Moje");
            Directory.CreateDirectory(own);
            Directory.CreateDirectory(own + "2");
            foreach (var path in new[] { Path.Combine(own, "a.lckrec"), Path.Combine(root, "b.lckrec"), Path.Combine(own + "2", "c.lckrec") })
                File.WriteAllBytes(path, new byte[3]);

            var folder = new RecordingFolder(own);
            Assert.Equal(Path.Combine(own, "a.lckrec"), folder.Find("a.lckrec", 3));
            Assert.Null(folder.Find("a.lckrec", 4));
            Assert.Null(folder.Find("../b.lckrec", 3));
            Assert.Null(folder.Find("../Moje2/c.lckrec", 3));
            Assert.Null(folder.Find(Path.Combine(root, "b.lckrec"), 3));
            Assert.Null(folder.Find("missing.lckrec", 3));
        }
        finally { Directory.Delete(root, true); }
    }
}
