using System.Linq;
using Multipla.PortableMap;
using Xunit;

namespace Multipla.Tests;

public class PortableMapRulesTests
{
    // valid: one letter per radar target, T valid, F not.
    [Theory]
    [InlineData("TFTT", 0, 1, 2)]    // forward skips an invalid target
    [InlineData("TFTF", 0, -1, 2)]   // backward wraps past the first
    [InlineData("TFTF", 2, 1, 0)]    // forward wraps past the last
    [InlineData("FTF", 1, 1, 1)]     // the only valid one is the current one
    [InlineData("FFF", 0, 1, -1)]    // none valid
    [InlineData("", -1, 1, -1)]      // no targets at all
    [InlineData("FTT", -1, 1, 1)]    // no target yet: forward lands on the first valid
    [InlineData("TTF", -1, -1, 1)]   // no target yet: backward lands on the last valid
    public void NextTarget(string valid, int current, int step, int expected) =>
        Assert.Equal(expected, PortableMapRules.NextTarget(valid.Select(c => c == 'T').ToList(), current, step));

    // Where the target is decides the clip planes; the contour follows players outside and
    // other targets above the interior.
    [Fact]
    public void LocateClipPlanesAndContour()
    {
        Assert.Equal(TargetLocation.Inside, PortableMapRules.Locate(false, true, false));
        Assert.Equal(TargetLocation.Inside, PortableMapRules.Locate(true, false, true));
        Assert.Equal(TargetLocation.Outside, PortableMapRules.Locate(true, false, false));
        Assert.Equal(TargetLocation.Ship, PortableMapRules.Locate(true, true, true));

        Assert.Equal((-0.96f, 7.52f), PortableMapRules.ClipPlanes(TargetLocation.Ship, 1f, 50f));
        Assert.Equal((-17f, 68f), PortableMapRules.ClipPlanes(TargetLocation.Outside, 1f, 50f));
        Assert.Equal((1f, 50f), PortableMapRules.ClipPlanes(TargetLocation.Inside, 1f, 50f));

        Assert.True(PortableMapRules.ShowsContour(true, false, -200f));
        Assert.False(PortableMapRules.ShowsContour(true, true, 10f));
        Assert.True(PortableMapRules.ShowsContour(false, true, -79f));
        Assert.False(PortableMapRules.ShowsContour(false, false, -80f));

        Assert.Equal(0f, PortableMapRules.FrameInterval(0));
        Assert.Equal(1f / 15, PortableMapRules.FrameInterval(15));
    }
}

[Collection(GameCollection.Name)]
public class PortableMapGameTests
{
    // One map's line of the `map` command, and its render count.
    internal static (string Line, int Renders) Map(string maps, int owner)
    {
        var line = maps.Split('\n').Single(l => l.StartsWith($"Map {owner} "));
        return (line, int.Parse(line[(line.LastIndexOf(' ') + 1)..]));
    }

    static (string Line, int Renders) Mine() => Map(Game.Run("map"), 0);

    // The Mapper is sold last at the configured price with its icon and borrowed sounds; the
    // held map switched on shows the holder from CameraHeight above with the planes of where
    // the target is, 15 renders a second, and the radar's exit line and contour are put back;
    // Q/E cycle the valid targets (the other slots are not controlled).
    [Fact]
    public void ShopScreenAndTargets()
    {
        Game.Fresh();
        var items = StartOfRound.Instance.allItemsList.itemsList;
        var mapper = items.First(i => i.name == "MapDevice");
        Assert.Same(mapper, UnityEngine.Object.FindObjectOfType<Terminal>().buyableItemsList[^1]);
        Assert.Contains("Mapper for $200", Game.Run("terminal buy mapper"));
        Assert.NotNull(mapper.itemIcon);
        Assert.Same(items.First(i => i.name == "ProFlashlight").pocketSFX, mapper.pocketSFX);

        Game.Run("grab map");
        Game.Run("use");
        var before = Mine().Renders;
        Game.Frames(60);
        Assert.Equal("Cel: Player #0 [Q/E]", HUDManager.Instance.controlTipLines[2]);
        var ship = Mine();
        Assert.Contains("holder Player #0, on, battery 100%, camera (0.00, 3.64, 0.00) near -0.96 far 7.52, target Player #0,", ship.Line);
        Assert.InRange(ship.Renders - before, 15, 16);
        Assert.False(StartOfRound.Instance.mapScreen.lineFromRadarTargetToExit.forceRenderingOff);
        var contour = UnityEngine.GameObject.FindGameObjectWithTag("TerrainContourMap");
        Assert.Equal((true, 0f), (contour.activeSelf, contour.transform.position.y));

        Assert.Contains("Cel: Radar booster [Q/E]", Game.Run("e"));
        Game.Frames(5);
        Assert.Contains("camera (30.00, 3.64, 20.00) near -2.47 far 7.52, target Radar booster,", Mine().Line);
        Assert.Contains("Cel: Player #0 [Q/E]", Game.Run("q"));
        Game.Run("goto outside");
        Game.Frames(5);
        Assert.Contains("camera (60.00, 3.64, 40.00) near -20.47 far 25.52, target Player #0,", Mine().Line);
    }

    // Pocketing switches the map off; the battery lasts BatterySeconds of use.
    [Fact]
    public void PocketAndBattery()
    {
        var battery = GameFixture.Setting<float>("PortableMap", "BatterySeconds");
        try
        {
            Game.Fresh();
            battery.Value = 30f;
            Multipla.PortableMap.PortableMapState.ResetToLocal();
            Game.Run("grab map");
            Game.Run("use");
            Assert.Contains("(pocketed, off", Game.Run("pocket"));
            Game.Run("pocket");
            Assert.Contains("holder Player #0, off", Mine().Line);

            Game.Run("use");
            Game.Frames(60 * 29);
            Assert.Contains("holder Player #0, on", Mine().Line);
            Game.Frames(60 * 2);
            Assert.Contains("holder Player #0, off, battery 0%", Mine().Line);
        }
        finally
        {
            battery.Value = 600f;
            Multipla.PortableMap.PortableMapState.ResetToLocal();
        }
    }

    // Another player's copy of a map follows the target its holder chose: a client's choice
    // reaches the other client through the host, the host's reaches every client; a player
    // with ShowOthers off renders no one else's map.
    [Fact]
    public void OthersFollowTheChosenTarget()
    {
        int port = Temp.Port();
        using var host = new GameProcess("host", port, "[PortableMap]\nShowOthers = false\n");
        host.WaitFor("[Game] Hosting");
        using var bob = new GameProcess("join", port, "", "--name", "Bob");
        bob.WaitFor("This client controls");
        using var carol = new GameProcess("join", port, "", "--name", "Carol");
        carol.Run("wait 0.5", "Waited");

        bob.Run("grab map\nuse\ne\ne", "Cel: Radar booster [Q/E]");
        host.Run("grab map\nuse\ne", "Cel: Bob [Q/E]");
        host.Run("wait 0.5", "Waited");

        var maps = carol.Run("wait 0.5\nmap", "Map 3");
        var seen = Map(maps, 1);
        Assert.Contains("holder Bob, on", seen.Line);
        Assert.Contains("target Radar booster,", seen.Line);
        Assert.True(seen.Renders > 0);
        Assert.Contains("target Bob,", Map(maps, 0).Line);
        Assert.Contains("target Bob,", Map(bob.Run("map", "Map 3"), 0).Line);
        Assert.Matches("holder Bob, on.*renders 0$", Map(host.Run("map", "Map 3"), 1).Line);
    }
}
