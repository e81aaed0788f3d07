using System;
using System.IO;
using System.Text.RegularExpressions;
using Multipla.Networking;
using Unity.Netcode;
using Xunit;

namespace Multipla.Tests;

[Collection(GameCollection.Name)]
public class NetworkTests
{
    // A message of another protocol version is refused with the warning; a matching one
    // leaves the reader at its payload.
    [Fact]
    public void OtherProtocolVersionIsIgnoredWithWarning()
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Assert.False(NamedMessages.VersionMatches(new FastBufferReader([3, 7, 0, 0, 0]), 4, "settings", 5));
            var reader = new FastBufferReader([4, 7, 0, 0, 0]);
            Assert.True(NamedMessages.VersionMatches(reader, 4, "settings", 5));
            reader.ReadValueSafe(out int payload);
            Assert.Equal(7, payload);
        }
        finally { Console.SetOut(console); }
        Assert.Contains("[Warning: Multipla] Player 5 uses settings protocol 3, this player uses 4.", log.ToString());
    }

    // A joining player runs the host's stamina, prop navmesh and map settings: a sprint lasts
    // 3 × sprintTime, the shop asks 300, and the prop placer's rebuilds block as the host has it.
    [Fact]
    public void ClientRunsTheHostsSettings()
    {
        int port = Temp.Port();
        using var host = new GameProcess("host", port,
            "[Stamina]\nDurationMultiplier = 3\n[PortableMap]\nPrice = 300\n[Performance]\nAsyncJllPropNavMesh = false\n");
        host.WaitFor("[Game] Hosting");
        using var client = new GameProcess("join", port, "", "--name", "Bob", "--plugins", Multipla.Performance.JllPropNavMesh.JllGuid);
        var joined = client.WaitFor("Using host settings:");
        Assert.Contains("DurationMultiplier = 3,", joined);
        Assert.Contains("AsyncJllPropNavMesh False", joined);
        Assert.Contains("Price = 300,", joined);

        Assert.Contains("Mapper for $300", client.Run("terminal buy mapper", "CONFIRM"));
        client.Run("land", "props placed");
        // The landing's background build is finished blocking by the prop placer, not swapped in later.
        var navmesh = client.Run("wait 0.6\nnavmesh", "bakedNavMesh");
        Assert.Matches(@"Navmesh OutsideAINode: data #\d+, builds 1, pending 0", navmesh);
        Assert.Matches(@"Navmesh CustomNavMesh: data #\d+, builds 1, pending 0", navmesh);

        client.Run("sprint on", "sprint key");
        client.Run("wait 7", "Waited 7 s.");
        var meter = StaminaGameTests.Read(client.Run("status", "held"));
        Assert.True(meter.Sprinting);
        Assert.InRange(meter.Stamina, 0.45f, 0.6f);     // 1 - 7/15; the default 1.5 × would be empty
    }

    // A host without the plug-in answers nothing: the client keeps its own settings and the
    // terminal says that the host sent no list.
    [Fact]
    public void HostWithoutThePlugin()
    {
        int port = Temp.Port();
        using var host = new GameProcess("host", port, "", "--vanilla");
        host.WaitFor("[Game] Hosting");
        using var client = new GameProcess("join", port);
        client.WaitFor("This client controls");
        Assert.Contains("Host nie przysłał listy nagrań.", client.Run("terminal nagrania", "Terminal:"));
        host.WaitFor("Multipla.ConfigRequest");
        Assert.DoesNotContain("Using host settings", client.All);
    }
}
