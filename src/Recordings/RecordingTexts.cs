/*
 * Builds the Polish texts shown in the terminal and on the ship monitor. Terminal replies start
 * with a newline and end with a blank line, so they sit apart from the prompt. The monitor strings
 * (MonitorTitle, Downloading, WaitingForPlayers, Controls) have no such padding. Command hints are
 * assembled from the RecordingRules words and the current seek step, so changing a command word or
 * SeekSeconds updates the help without edits here.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Multipla.Recordings;

static class RecordingTexts
{
    public const string NoListFromHost =
        "\nHost nie przysłał listy nagrań. Nagrania działają tylko wtedy, gdy host też ma Multiplę.\n\n";
    public const string AskedToStop = "\nPoproszono hosta o zatrzymanie nagrania.\n\n";
    public const string Stopped = "\nNagranie zatrzymane.\n\n";
    public const string NothingPlaying = "\nNic nie jest teraz odtwarzane.\n\n";

    public const string MonitorTitle = "Nagranie na monitorze";
    public const string WebPageOff =
        "\nStrona z nagraniami jest wyłączona w ustawieniach (Recordings.WebPage). Zmiana ustawienia działa po ponownym uruchomieniu gry.\n\n";

    /// <summary>
    /// Labels arrive already numbered, for example from RecordingRules.Label. An empty list still
    /// prints the header and the usage lines below it.
    /// </summary>
    public static string List(IReadOnlyList<string> labels)
    {
        var text = new StringBuilder("\nNAGRANIA: chwile przed śmiercią\n\n");
        if (labels.Count == 0)
        {
            text.Append("Brak nagrań.\n");
        }

        foreach (string line in labels)
        {
            text.Append("* ").Append(line).Append('\n');
        }

        text.Append("\nOdtwarzanie na monitorze statku: ").Append(RecordingRules.TerminalWord)
            .Append(" <numer>\nZatrzymanie: ").Append(RecordingRules.TerminalWord).Append(' ')
            .Append(RecordingRules.StopWord)
            .Append($"\nPrzy monitorze strzałki: lewo i prawo {RecordingState.SeekStepMs / 1000} s, dół pauza, góra koniec.\n");
        // Depends only on the setting, so the hint also appears when the server failed to start;
        // the command then explains the failure.
        if (RecordingState.WebPage)
        {
            text.Append("Wszystkie nagrania z tego komputera w przeglądarce: ").Append(RecordingRules.TerminalWord)
                .Append(' ').Append(RecordingRules.WebPageWord).Append('\n');
        }

        return text.Append('\n').ToString();
    }

    public static string WebPageOpened(string address)
    {
        return "\nStrona z nagraniami otwiera się w przeglądarce. Gdyby się nie otworzyła, wpisz w niej adres:\n"
               + address + "\n\n";
    }

    public static string WebPageFailed(int port)
    {
        return "\nStrona z nagraniami nie działa: port " + port
               + " jest zajęty przez inny program. Zmień Recordings.WebPagePort w ustawieniach i uruchom grę ponownie.\n\n";
    }

    public static string NoSuchRecording(int number)
    {
        return "\nNie ma nagrania numer " + number + ". Lista: " + RecordingRules.TerminalWord + "\n\n";
    }

    public static string AskedToPlay(int number)
    {
        return "\nPoproszono hosta o odtworzenie nagrania " + number + " na monitorze statku.\n\n";
    }

    public static string Preparing(int number)
    {
        return "\nNagranie " + number
               + " ruszy na monitorze statku, gdy wszyscy gracze będą je mieli. Brakujące pliki właśnie się wysyłają.\n\n";
    }

    public static string CannotRead(int number, string reason)
    {
        return "\nNie da się odczytać nagrania " + number + ": " + reason + "\n\n";
    }

    /// <summary>
    /// Progress is a fraction of 1; 0.42 is shown as 42%.
    /// </summary>
    public static string Downloading(float progress) => "Nagranie: pobieranie " + Mathf.RoundToInt(progress * 100) + "%";

    /// <summary>
    /// Null means the counts are not known, and a plain waiting text is shown; (2, 3) is shown as
    /// "(2/3)".
    /// </summary>
    public static string WaitingForPlayers((int Ready, int Total)? waiting) =>
        waiting is { } w ? "Nagranie: czekam na graczy (" + w.Ready + "/" + w.Total + ")" : "Nagranie: czekam na graczy";

    /// <summary>
    /// Clock prints minutes and zero-padded seconds, so 65000 of 125000 ms reads "1:05 / 2:05". The
    /// down-key label offers pause while playing and continue while paused.
    /// </summary>
    public static string Controls(int positionMs, int durationMs, bool playing)
    {
        return RecordingRules.Clock(positionMs) + " / " + RecordingRules.Clock(durationMs) + "\n[Lewo/Prawo] "
               + RecordingState.SeekStepMs / 1000 + " s  [Dół] " + (playing ? "pauza" : "dalej") + "  [Góra] koniec";
    }
}
