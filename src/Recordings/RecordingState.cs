/*
 * Holds every recordings setting as a BepInEx config entry and exposes typed, derived views of
 * them. Bind must run before any property is read, because each property dereferences an entry
 * that is null until then. Properties read the entry's Value on every access. Enabled, WebPage and
 * WebPagePort are also read once by Install to decide what gets set up, which is why their
 * descriptions ask for a restart.
 */
using BepInEx.Configuration;

namespace Multipla.Recordings;

static class RecordingState
{
    /// <summary>
    /// Each entry is assigned only in Bind.
    /// </summary>
    static ConfigEntry<bool> enabled;
    static ConfigEntry<bool> recordMyDeaths;
    static ConfigEntry<int> secondsBeforeDeath;
    static ConfigEntry<int> framesPerSecond;
    static ConfigEntry<int> width;
    static ConfigEntry<int> jpegQuality;
    static ConfigEntry<bool> keepOwnCopies;
    static ConfigEntry<bool> keepOthersRecordings;
    static ConfigEntry<int> maxMegabytes;
    static ConfigEntry<float> playbackVolume;
    static ConfigEntry<int> seekSeconds;
    static ConfigEntry<bool> webPage;
    static ConfigEntry<int> webPagePort;

    /// <summary>
    /// Install checks this once; after that, turning it off does not remove patches or components.
    /// </summary>
    public static bool Enabled => enabled.Value;
    public static bool RecordMyDeaths => recordMyDeaths.Value;
    /// <summary>
    /// Adds the fixed tail after death to the configured lead time: the default 20 gives 22
    /// seconds, and the maximum 120 gives 122, which equals MaxKeptSeconds.
    /// </summary>
    public static float KeptSeconds => secondsBeforeDeath.Value + RecordingRules.SecondsAfterDeath;
    public static int FramesPerSecond => framesPerSecond.Value;
    public static int Width => width.Value;
    public static int JpegQuality => jpegQuality.Value;
    public static bool KeepOwnCopies => keepOwnCopies.Value;
    public static bool KeepOthersRecordings => keepOthersRecordings.Value;
    /// <summary>
    /// The 1024L factors force long arithmetic. The allowed 100000 MB is about 1.05e11 bytes, far
    /// past int range. A value of 0 means no limit, because OldestOverLimit returns nothing for a
    /// zero limit.
    /// </summary>
    public static long MaxBytes => maxMegabytes.Value * 1024L * 1024L;
    public static float PlaybackVolume => playbackVolume.Value;
    /// <summary>
    /// Converts whole seconds to milliseconds (default 5 becomes 5000). The seek code and the help
    /// texts both use this value.
    /// </summary>
    public static int SeekStepMs => seekSeconds.Value * 1000;
    public static bool WebPage => webPage.Value;
    /// <summary>
    /// Read when the server starts and for the port-in-use message.
    /// </summary>
    public static int WebPagePort => webPagePort.Value;

    public static void Bind(ConfigFile config)
    {
        // All entries share the Recordings section. The Polish description strings are the text
        // shown beside each entry in the config file.
        enabled = config.Bind("Recordings", "Enabled", true,
                              "Nagrania w ogóle: nagrywanie, polecenie nagrania w terminalu i odtwarzanie na monitorze "
                              + "statku. Zmiana działa po ponownym uruchomieniu gry. Wyłączone u hosta: gracze nie mają "
                              + "gdzie wysłać nagrań i nie ma listy w terminalu.");
        recordMyDeaths = config.Bind("Recordings", "RecordMyDeaths", true,
                                     "Nagrywa chwile przed Twoją śmiercią (obraz, dźwięk gry i Twój głos, gdy go nadajesz) "
                                     + "i wysyła je do hosta. Wyłączone: Twoje śmierci nie są nagrywane, nagrania innych dalej "
                                     + "można oglądać.");
        // MaxKeptSeconds depends on the upper bound.
        secondsBeforeDeath = config.Bind("Recordings", "SecondsBeforeDeath", RecordingRules.DefaultSecondsBeforeDeath,
                                         new ConfigDescription(
                                             "Ile sekund przed śmiercią obejmuje nagranie. Dłuższe nagranie dłużej się wysyła: "
                                             + "przy 24 kl./s minuta to ok. 11 MB, przy 30 kl./s ok. 12 MB. Nagranie większe niż 64 MB "
                                             + "nie jest wysyłane innym graczom.",
                                             new AcceptableValueRange<int>(10, RecordingRules.MaxSecondsBeforeDeath)));
        // Range 2 to 30 gives ScreenCapture a capture interval between 0.5 s and about 33 ms.
        framesPerSecond = config.Bind("Recordings", "FramesPerSecond", 24,
                                      new ConfigDescription("Ile klatek obrazu na sekundę trafia do nagrania.",
                                                            new AcceptableValueRange<int>(2, 30)));
        // Only the width is set. ScreenCapture derives the height from the player's screen aspect
        // ratio, never below 2 pixels.
        width = config.Bind("Recordings", "Width", 256,
                            new ConfigDescription(
                                "Szerokość obrazu nagrania w pikselach. Wysokość wynika z proporcji ekranu.",
                                new AcceptableValueRange<int>(128, 512)));
        // Passed unchanged to the JPEG encoder for each frame.
        jpegQuality = config.Bind("Recordings", "JpegQuality", 50,
                                  new ConfigDescription("Jakość klatek (JPEG). Więcej to lepszy obraz i większe nagranie.",
                                                        new AcceptableValueRange<int>(20, 90)));
        keepOwnCopies = config.Bind("Recordings", "KeepOwnCopies", true,
                                    "Zapisuje u Ciebie kopię nagrania każdej Twojej śmierci (folder Moje).");
        keepOthersRecordings = config.Bind("Recordings", "KeepOthersRecordings", true,
                                           "Pobiera w tle i zapisuje u Ciebie nagrania śmierci innych graczy (folder Od innych), "
                                           + "gdy tylko trafią do hosta. Wyłączone: nagranie innego gracza pobiera się dopiero do "
                                           + "odtworzenia na monitorze i nie zostaje na dysku.");
        // Covers the whole Recordings folder. Zero disables deleting; values above 100000 are
        // outside the accepted range.
        maxMegabytes = config.Bind("Recordings", "MaxMegabytes", 2000,
                                   new ConfigDescription(
                                       "Ile miejsca na dysku mogą zająć wszystkie nagrania razem (cały folder "
                                       + "Recordings: nagrania zapisów gry u hosta, Moje i Od innych). Po "
                                       + "przekroczeniu znikają najstarsze według czasu śmierci, najnowsze "
                                       + "zostaje. 0 to bez limitu, nic nie jest kasowane.",
                                       new AcceptableValueRange<int>(0, 100000)));
        // Limited to 0..1.
        playbackVolume = config.Bind("Recordings", "PlaybackVolume", 1f,
                                     new ConfigDescription("Głośność odtwarzanego nagrania przy monitorze statku.",
                                                           new AcceptableValueRange<float>(0f, 1f)));
        // Range 1 to 30 seconds; SeekStepMs turns it into milliseconds for both seeking and the
        // hint texts.
        seekSeconds = config.Bind("Recordings", "SeekSeconds", 5,
                                  new ConfigDescription(
                                      "O ile sekund przewijają strzałki w lewo i w prawo przy monitorze.",
                                      new AcceptableValueRange<int>(1, 30)));
        webPage = config.Bind("Recordings", "WebPage", true,
                              "Strona w przeglądarce ze wszystkimi nagraniami z tego komputera, dostępna tylko na nim "
                              + "(polecenie nagrania strona w terminalu). Zmiana działa po ponownym uruchomieniu gry.");
        // The accepted range starts at 1024, so privileged ports cannot be chosen. A busy port
        // shows up as a start failure, reported by WebPageFailed.
        webPagePort = config.Bind("Recordings", "WebPagePort", 47815,
                                  new ConfigDescription(
                                      "Port strony z nagraniami (adres http://127.0.0.1:port/). Zmień, gdy inny program "
                                      + "już go używa. Zmiana działa po ponownym uruchomieniu gry.",
                                      new AcceptableValueRange<int>(1024, 65535)));
    }
}
