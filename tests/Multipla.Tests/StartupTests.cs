using System.IO;
using Xunit;

namespace Multipla.Tests;

[Collection(GameCollection.Name)]
public class StartupTests(GameFixture game)
{
    // The plugin loads in the stand-in game without errors, and its config holds every section.
    [Fact]
    public void PluginLoadsAndWritesItsConfig()
    {
        Assert.Contains("[Info   : Multipla] Multipla 0.5.0 loaded.", game.StartLog);
        Assert.DoesNotContain("[Error", game.StartLog);
        var config = File.ReadAllText(Path.Combine(game.Data, "BepInEx", "config", "drarara.Multipla.cfg"));
        foreach (var section in new[] { "[Stamina]", "[Performance]", "[PortableMap]", "[Recordings]", "[Diagnostics]" })
            Assert.Contains(section, config);
    }

    // Switched off at startup, or with the other mapper plugin loaded, each feature leaves the game's
    // own behaviour: vanilla stamina (0.08 a jump, 5 s drain, exhausted until 0.2, the game's bar), the
    // blocking outdoor navmesh build, and the stock Mapper, not in the shop.
    [Fact]
    public void FeaturesStandDownAtStartup()
    {
        using var host = new GameProcess("host", Temp.Port(),
            "[Stamina]\nEnabled = false\n[Performance]\nAsyncOutsideNavMesh = false\n",
            "--plugins", Multipla.PortableMap.PortableMapPatches.RestoreMapperGuid);
        Assert.Contains("changes the same Mapper item; the portable map stays off", host.WaitFor("[Game] Hosting"));

        // Queued together, the commands run one frame apart.
        var sprint = host.Run("jump\nsprint on\nwait 4.3\nstatus", "held");
        Assert.Contains("stamina 1.000 -> 0.920", sprint);
        var meter = StaminaGameTests.Read(sprint);
        Assert.True(meter.Exhausted, sprint);
        Assert.InRange(meter.Stamina, 0.1f, 0.2f);
        Assert.Equal(0.29767f + 0.61333f * meter.Stamina, meter.Fill, 2);   // the game's bar spans the whole meter

        Assert.Contains("done, bakedNavMesh True", host.Run("land", "done"));
        Assert.Contains("not for sale", host.Run("terminal buy mapper", "Terminal:"));
        Assert.Contains("Mapper (stock)", host.Run("grab map\nuse", "You use"));
    }
}
