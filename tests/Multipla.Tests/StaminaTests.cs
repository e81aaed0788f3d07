using Multipla.Stamina;
using Xunit;

namespace Multipla.Tests;

public class StaminaRulesTests
{
    static StaminaSettings On(float rest = 1.5f) => new(true, 1.5f, 0.5f, rest);

    // The start threshold: vanilla when off, blocked while resting, empty otherwise.
    [Theory]
    [InlineData(false, 1.5f, 0f, 0.3f)]
    [InlineData(true, 1.5f, 1f, float.PositiveInfinity)]
    [InlineData(true, 1.5f, 1.5f, 0.1f)]
    public void StartThresholdRestsOnlyWhenEnabled(bool enabled, float rest, float sinceEmpty, float expected)
    {
        var settings = On(rest) with { Enabled = enabled };
        Assert.Equal(expected, StaminaRules.StartThreshold(settings, sinceEmpty));
        Assert.Equal(enabled && sinceEmpty < rest, StaminaRules.IsResting(settings, sinceEmpty));
    }

    // Recovery, drain and jump: vanilla values when off, the multipliers when on.
    [Fact]
    public void OffIsVanillaOnAppliesMultipliers()
    {
        var off = On() with { Enabled = false, DurationMultiplier = 3f, JumpCostMultiplier = 2f };
        Assert.Equal(0.2f, StaminaRules.RecoverThreshold(off));
        Assert.Equal(5f, StaminaRules.DrainTime(5f, off));
        Assert.Equal(0.08f, StaminaRules.JumpCost(off));

        Assert.Equal(0.1f, StaminaRules.RecoverThreshold(On()));
        Assert.Equal(7.5f, StaminaRules.DrainTime(5f, On()), 4);
        Assert.Equal(0.04f, StaminaRules.JumpCost(On()), 5);
        Assert.Equal(0f, StaminaRules.JumpCost(On() with { JumpCostMultiplier = 0f }));
    }

    // The visible meter maps onto the vanilla bar span and never draws past either end.
    [Theory]
    [InlineData(0.55f, 0.604335f)]
    [InlineData(0f, 0.29767f)]
    [InlineData(1.4f, 0.911f)]
    public void HudFillSpansTheWholeBar(float meter, float fill) =>
        Assert.Equal(fill, StaminaRules.HudFill(meter), 4);
}

[Collection(GameCollection.Name)]
public class StaminaGameTests
{
    internal const string Red = "RGBA(0.900, 0.100, 0.000, 1.000)";

    internal record Meter(float Stamina, float Fill, string Colour, bool Exhausted, bool Sprinting);

    internal static Meter Read(string status)
    {
        var m = System.Text.RegularExpressions.Regex.Match(status,
            @"stamina ([\d.]+), bar fill ([\d.]+) colour (RGBA\([^)]*\)), exhausted (\w+), sprinting (\w+)");
        Assert.True(m.Success, status);
        float F(int i) => float.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
        return new(F(1), F(2), m.Groups[3].Value, m.Groups[4].Value == "yes", m.Groups[5].Value == "yes");
    }

    static Meter After(int frames) { Game.Frames(frames); return Read(Game.Run("status")); }

    // Default settings: a jump costs 0.04; a sprint from full lasts 1.5 × sprintTime
    // (7.5 s to empty instead of 5, so 6.75 s above 0.1); after it runs out the bar is red
    // and sprint waits 1.5 s, then restarts below the vanilla 0.3; the bar spans the meter.
    [Fact]
    public void SprintLastsLongerJumpsCostLessAndRestAfterEmpty()
    {
        Game.Fresh();
        Assert.Contains("stamina 1.000 -> 0.960", Game.Run("jump"));
        Game.Frames(120);
        Assert.Equal(0.911f, Read(Game.Run("status")).Fill, 3);

        Game.Run("sprint on");
        var late = After(390);                          // 6.5 s
        Assert.True(late.Sprinting, late.ToString());
        Assert.InRange(late.Stamina, 0.12f, 0.145f);
        Assert.Equal(0.29767f + 0.61333f * (late.Stamina - 0.1f) / 0.9f, late.Fill, 2);
        Assert.NotEqual(Red, late.Colour);

        var empty = After(30);                          // 7 s: ran out at 6.75 s
        Assert.False(empty.Sprinting);
        Assert.False(empty.Exhausted);                  // recovered above 0.1, not 0.2
        Assert.Equal(Red, empty.Colour);
        var resting = After(60);                        // 1.25 s since empty
        Assert.False(resting.Sprinting);
        Assert.Equal(Red, resting.Colour);

        var again = After(30);                          // 1.75 s since empty
        Assert.True(again.Sprinting, again.ToString());
        Assert.InRange(again.Stamina, 0.15f, 0.29f);
        Assert.NotEqual(Red, again.Colour);
        Game.Run("sprint off");
    }
}
