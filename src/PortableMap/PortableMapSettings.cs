using BepInEx.Configuration;

namespace Multipla.PortableMap;

/// <summary>
/// The price and battery life of the portable map.
/// </summary>
internal readonly record struct PortableMapSettings(int Price, float BatterySeconds)
{
    /// <summary>
    /// 200 credits and 600 seconds of battery. Active holds these until Bind runs.
    /// </summary>
    public static readonly PortableMapSettings Default = new(200, 600f);
}
