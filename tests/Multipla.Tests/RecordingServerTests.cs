/*
 * Tests the recording web server against a temporary folder tree, plus the JSON writer it uses.
 * Each test owns a fresh root folder, which Dispose deletes, and a warnings list that the server
 * receives as its warning callback. Save lays recording files out under root. The main test writes
 * one recording into two folders and a broken file into a third. It then checks the listing,
 * frames, thumbnail, sound and not-found answers over HTTP. Another test shows that an occupied
 * port makes Start return false with a single warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Multipla.Recordings;
using Multipla.Recordings.Web;
using Xunit;

namespace Multipla.Tests;

public class RecordingServerTests : IDisposable
{
    /// <summary>
    /// One client is shared by all tests; the server address carries the port, so no per-test state
    /// is needed.
    /// </summary>
    static readonly HttpClient Http = new();
    readonly string root = Temp.Folder("web");
    readonly List<string> warnings = new();

    public void Dispose() => Temp.Delete(root);

    // A JPEG's start and an 8x6 start-of-frame, then n so frames differ.
    static byte[] Jpeg(int n) => [0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0, 6, 0, 8, 1, 1, 0x11, 0, 0xFF, 0xD9, (byte)n];

    void Save(string folder, string name, byte[] file)
    {
        Directory.CreateDirectory(Path.Combine(root, folder));
        File.WriteAllBytes(Path.Combine(root, folder, name), file);
    }

    [Fact]
    public async Task ServesARecordingKeptInTwoFoldersOnce()
    {
        var info = new RecordingInfo("Ala", "Moon", 3, "Spadła", new DateTime(2025, 3, 1, 18, 5, 9, DateTimeKind.Utc));
        // Frames sit at 0, 500 and 1000 ms, and each gets distinct bytes through its index.
        var frames = Enumerable.Range(0, 3).Select(i => new VideoFrame(i * 500, Jpeg(i))).ToArray();
        var file = RecordingFile.Write(new Recording(info, frames, 16000, new short[16000], []));
        // The same bytes saved in two folders must appear once in the listing, with two sources.
        Save(RecordingRules.OwnFolder, RecordingRules.FileName(info), file);
        Save("SaveFile1", RecordingRules.FileName(info), file);
        // A three-byte file with the recording extension cannot be read, so it should produce a
        // warning naming it rather than a listing entry.
        Save(RecordingRules.OthersFolder, "zepsute" + RecordingFile.Extension, [1, 2, 3]);

        using var server = new RecordingServer(root, Temp.Port(), warnings.Add);
        Assert.True(server.Start());
        using var list = JsonDocument.Parse(await Http.GetStringAsync(server.Address + "recordings"));

        var item = Assert.Single(list.RootElement.EnumerateArray());
        var id = item.GetProperty("id").GetString();
        Assert.Equal("Ala", item.GetProperty("player").GetString());
        // Duration runs from the first frame to the last, 1000 minus 0; frames 500 ms apart give 2
        // per second.
        Assert.Equal(1000, item.GetProperty("durationMs").GetInt32());
        Assert.Equal(2, item.GetProperty("framesPerSecond").GetInt32());
        // Width 8 and height 6 come from the start-of-frame bytes in Jpeg.
        Assert.Equal((8, 6), (item.GetProperty("width").GetInt32(), item.GetProperty("height").GetInt32()));
        Assert.Equal(new[] { 0, 500, 1000 }, item.GetProperty("frameTimesMs").EnumerateArray().Select(t => t.GetInt32()));
        Assert.Equal(new[] { "Own Moje", "Save SaveFile1" }, item.GetProperty("sources").EnumerateArray()
            .Select(s => s.GetProperty("kind").GetString() + " " + s.GetProperty("name").GetString()));
        Assert.Contains(warnings, w => w.Contains("zepsute"));

        Assert.Equal(Jpeg(2), await Http.GetByteArrayAsync(server.Address + "frame/" + id + "/2"));
        // The death is 2 s before the end, which is before the first frame, so frame 0.
        Assert.Equal(Jpeg(0), await Http.GetByteArrayAsync(server.Address + "thumbnail/" + id));
        var wav = await Http.GetByteArrayAsync(server.Address + "sound/" + id);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // 16000 samples of 16-bit sound are 32000 data bytes after a 44-byte WAV header.
        Assert.Equal(44 + 32000, wav.Length);
        // An unknown route, frame index 3 past the last frame (indices 0 to 2) and an unknown id
        // all answer 404.
        foreach (var path in new[] { "nothing", "frame/" + id + "/3", "sound/other" })
        {
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(server.Address + path)).StatusCode);
        }
    }

    [Fact]
    public void TakenPortMakesStartFail()
    {
        // Port 0 lets the system pick a free port; the listener then holds it so the server cannot
        // bind there.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        using (var server = new RecordingServer(root, ((IPEndPoint)taken.LocalEndpoint).Port, warnings.Add))
        {
            Assert.False(server.Start());
        }

        taken.Stop();
        // The failed start reports exactly one warning instead of throwing.
        Assert.Single(warnings);
    }

    [Fact]
    public void JsonWriterEscapesAndSeparates()
    {
        var json = new JsonWriter().StartObject().Property("a", "q\"\\\n\u0001").Name("b").StartArray()
            .Value(1).StartObject().EndObject().Value(-2).EndArray().Property("c", 0).EndObject();
        Assert.Equal("{\"a\":\"q\\\"\\\\\\n\\u0001\",\"b\":[1,{},-2],\"c\":0}", json.ToString());
    }
}
