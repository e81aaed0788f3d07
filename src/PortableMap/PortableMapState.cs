/*
 * Holds the portable map's config entries and the settings in effect now. Bind must run before any
 * property that reads a config entry, because it creates those entries; it also sets Active from
 * the local price and battery values. After that, ApplyHostSettings replaces Active with the
 * host's values and ResetToLocal puts the local ones back. Both raise Changed so that subscribers,
 * such as the Mapper's item settings, apply the new values.
 */
using System;
using BepInEx.Configuration;

namespace Multipla.PortableMap;

/// <summary>Process-wide portable map state: config values and the settings in use.</summary>
internal static class PortableMapState
{
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<int> price;
    private static ConfigEntry<float> batterySeconds;
    private static ConfigEntry<int> framesPerSecond;
    private static ConfigEntry<int> width;
    private static ConfigEntry<bool> showOthers;

    /// <summary>
    /// Rebuilt from the config on every read, so a later ResetToLocal picks up values edited since
    /// then.
    /// </summary>
    public static PortableMapSettings Local => new(price.Value, batterySeconds.Value);
    /// <summary>
    /// Holds the defaults until Bind runs. After that it changes only through Bind,
    /// ApplyHostSettings or ResetToLocal, not when config values are edited.
    /// </summary>
    public static PortableMapSettings Active { get; private set; } = PortableMapSettings.Default;
    public static bool Enabled => enabled.Value;
    public static int FramesPerSecond => framesPerSecond.Value;
    public static int Width => width.Value;
    public static bool ShowOthers => showOthers.Value;

    /// <summary>Raised when the settings in use change.</summary>
    public static event Action Changed;

    /// <summary>
    /// The range validators keep Price within 0–2000, BatterySeconds within 30–3600,
    /// FramesPerSecond within 0–60 (0 renders every frame) and Width within 128–1024 pixels.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        enabled = config.Bind("PortableMap", "Enabled", true,
            "Przenośna mapa w sklepie terminala. Zmiana działa po ponownym uruchomieniu gry. Ustaw tak samo u wszystkich graczy: sklep wysyła do hosta numery przedmiotów z listy, więc listy muszą się zgadzać.");
        price = config.Bind("PortableMap", "Price", PortableMapSettings.Default.Price,
            new ConfigDescription("Cena przenośnej mapy w sklepie. W grze wieloosobowej obowiązuje ustawienie hosta.", new AcceptableValueRange<int>(0, 2000)));
        batterySeconds = config.Bind("PortableMap", "BatterySeconds", PortableMapSettings.Default.BatterySeconds,
            new ConfigDescription("Ile sekund działa włączona mapa na pełnej baterii. Obowiązuje ustawienie hosta.", new AcceptableValueRange<float>(30f, 3600f)));
        framesPerSecond = config.Bind("PortableMap", "FramesPerSecond", 15,
            new ConfigDescription("Ile razy na sekundę odświeża się ekran mapy. Mniej to lepsza wydajność, 0 to każda klatka gry.", new AcceptableValueRange<int>(0, 60)));
        width = config.Bind("PortableMap", "Width", 512,
            new ConfigDescription("Szerokość obrazu mapy w pikselach. Wysokość wynika z proporcji ekranu z gry.", new AcceptableValueRange<int>(128, 1024)));
        showOthers = config.Bind("PortableMap", "ShowOthers", true,
            "Pokazuje obraz na mapach, które trzymają inni gracze. Wyłącz, gdy brakuje klatek: wtedy obraz widać tylko na własnej mapie.");
        Active = Local;
    }

    public static void ApplyHostSettings(PortableMapSettings settings)
    {
        Active = settings;
        // Changed may have no subscribers, for example when the feature is off and Install returns
        // before subscribing, so it is null-checked.
        Changed?.Invoke();
    }

    public static void ResetToLocal()
    {
        Active = Local;
        Changed?.Invoke();
    }
}
